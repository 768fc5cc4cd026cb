namespace ZaldaRen.DocumentEngine;

/// <summary>A case the learner got wrong: what was confirmed, what the learner said, how sure it was,
/// and its own words for why.</summary>
internal sealed record CaseDisagreement(string DocumentId, string Confirmed, string Said,
    double Sure, IReadOnlyList<string> Why);
