/*
 * Reduces a plan's answers to one per source fingerprint and rebuilds the plan from them through
 * DedicatedFieldExperiment.Create, copying the original SchemaKey onto the result, or returns null
 * when that call gives nothing.
 */
using System.Collections.Generic;
namespace ZaldaRen.DocumentEngine;

/// <summary>Changes examples, never the verified answers.</summary>
internal static class ReadingSourcePlan
{
    internal static DedicatedFieldPlan? Create(
        string jobId,
        DedicatedFieldPlan plan,
        IReadOnlyDictionary<string, string> fingerprints,
        IReadOnlySet<string>? excludedSources = null)
    {
        // Uses Observations when set, else Training, Search and Validation together. Answers
        // without a fingerprint, excluded sources and sources whose trimmed verified values
        // disagree are dropped, and each kept source gives its earliest verified answer, with ties
        // broken by document id.
        var answers = (plan.Observations ?? [..plan.Training, ..plan.Search, ..plan.Validation])
            .Where(answer => fingerprints.ContainsKey(answer.DocumentId))
            .GroupBy(answer => fingerprints[answer.DocumentId], StringComparer.OrdinalIgnoreCase)
            .Where(group => excludedSources is not { } excluded || !excluded.Contains(group.Key))
            .Where(group => group.Select(answer => answer.VerifiedValue?.Trim()).Distinct(StringComparer.Ordinal).Count() == 1)
            .Select(group => group.OrderBy(answer => answer.VerifiedAt).ThenBy(answer => answer.DocumentId, StringComparer.Ordinal).First())
            .ToArray();
        return DedicatedFieldExperiment.Create(
            jobId,
            plan.DocumentType,
            plan.Field,
            plan.Kind,
            plan.BaselineInstruction,
            answers) is { } replacement
                ? replacement with { SchemaKey = plan.SchemaKey }
                : null;
    }
}
