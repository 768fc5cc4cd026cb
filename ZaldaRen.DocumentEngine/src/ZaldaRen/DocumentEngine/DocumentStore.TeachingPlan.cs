using System.Collections.Generic;

namespace ZaldaRen.DocumentEngine;

/// <summary>The teaching plan: the opportunities that have been identified and the concrete requests derived from them.</summary>
internal sealed partial class DocumentStore
{
    /// <summary>
    /// Record equality compares the two lists by reference, so equal contents in separate lists
    /// compare unequal.
    /// </summary>
    internal sealed record TeachingPlan(IReadOnlyList<TeachingOpportunity> Opportunities, IReadOnlyList<TeachingPlanRequest> Requests);

    /// <summary>One document the plan asks to be taught, at its position in the batch, with the opportunities it serves.</summary>
    internal sealed record TeachingPlanRequest(string DocumentId, int Position, IReadOnlyList<string> OpportunityIds);
}
