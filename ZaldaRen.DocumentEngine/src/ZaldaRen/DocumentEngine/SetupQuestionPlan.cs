/*
 * Builds the ordered list of step names for the setup model exchanges.
 */
using System.Collections.Generic;

namespace ZaldaRen.DocumentEngine;

/// <summary>Names the setup model exchanges in order.</summary>
internal static class SetupQuestionPlan
{
    public static readonly string[] Default = Stages(true, true, true);

    /// <summary>
    /// A design step replaces the whole plan with itself plus challenge. Otherwise discover-schema
    /// runs twice when coverage is on and field-kinds always ends the list, so Default has ten
    /// steps.
    /// </summary>
    public static string[] Stages(bool review, bool coverage, bool shortlist, string? designStep = null)
    {
        if (designStep is not null) return [designStep, "challenge"];
        var stages = new List<string> { "discover-schema" };
        if (coverage) stages.Add("discover-schema");
        if (review)
        {
            if (shortlist) stages.Add("shortlist");
            stages.AddRange(["match", "check", "verify", "coverage", "coverage-verify", "critical"]);
        }
        stages.Add("field-kinds");
        return stages.ToArray();
    }
}
