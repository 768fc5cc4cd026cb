/*
 * Measures a frozen scalar reading recipe against examples and decides whether it may be admitted.
 * Measure runs the recipe on each in-scope example, passes answered results to a caller-supplied
 * interpreter and records a before/after answer row for each one. The measurement's Safe, Gain and
 * Wins properties judge those rows. Evaluate takes four measurements (training, selection, final
 * and applicable truth), all taken on the same recipe hash. It returns the first rejection reason
 * it finds, or admission.
 */
using System.Text;

namespace ZaldaRen.DocumentEngine;

/// <summary>Reviewer-revised plain-text scalar recipe trial, measurement, and admission over one published layout snapshot.</summary>
internal sealed record ScalarRecipeTrialMeasurement(
    string RecipeHash,
    ScalarRecipeObjective Objective,
    IReadOnlyList<ScalarRecipeTrialAnswer> Answers)
{
    /// <summary>The authorized measurer's field instruction.</summary>
    public string Kind { get; init; } = "text";

    /// <summary>Runs that prove an honest found-element answer remains unchanged.</summary>
    public IReadOnlyList<ScalarRecipeTrialAnswer> CopyChecks { get; init; } = [];

    /// <summary>Whether every answer and copy check is free of wrong claims, regressions and conflicting truths.</summary>
    internal bool Safe => Answers.Count > 0
        && Answers.Select(a => a.Original).Distinct(StringComparer.OrdinalIgnoreCase).Count() == Answers.Count
        && Answers.Concat(CopyChecks).All(a => !a.AdverseDependentChange && (!a.Claimed || a.AfterRight)
            && (!a.BeforeRight || a.AfterRight) && (!a.BeforeAccepted || a.AfterAccepted))
        && CopyChecks.All(c => Answers.Any(a => a.Original.Equals(c.Original, StringComparison.OrdinalIgnoreCase)))
        && Answers.Concat(CopyChecks).GroupBy(a => a.Original, StringComparer.OrdinalIgnoreCase)
            .All(g => g.All(a => g.All(b => string.IsNullOrWhiteSpace(a.Truth)
                ? string.IsNullOrWhiteSpace(b.Truth)
                : FieldRules.SameInstructionContent(a.Truth, b.Truth, Kind))));

    /// <summary>The net change in right answers; outside the accuracy objective only accepted right answers count.</summary>
    internal int Gain => Objective != ScalarRecipeObjective.Accuracy
        ? Answers.Count(a => a.AfterRight && a.AfterAccepted) - Answers.Count(a => a.BeforeRight && a.BeforeAccepted)
        : Answers.Count(a => a.AfterRight) - Answers.Count(a => a.BeforeRight);

    /// <summary>Whether this is a useful safe change with at least one right claimed answer.</summary>
    internal bool Wins => Safe && Gain > 0 && Answers.Any(a => a.Claimed && a.AfterRight);
}

/// <summary>
/// Returned by the interpret callback in Measure; its value, acceptance and adverse-change flag
/// become the after side of an answer row.
/// </summary>
internal sealed record ScalarRecipeInterpretation(string? Value, bool Accepted, bool AdverseDependentChange);

/// <summary>Build-edge decision produced by executing the exact frozen recipe separately.</summary>
internal sealed record ScalarRecipeAdmission(bool Eligible, string Reason);

/// <summary>Measures a frozen recipe against examples and decides whether it may be admitted.</summary>
internal static class ScalarRecipeTrial
{
    internal const string Revision = "narrow-recipe-v1";

    /// <summary>
    /// A blank truth matches only a blank value, so null against "  " matches; otherwise the
    /// comparison is delegated with the field kind.
    /// </summary>
    internal static bool MatchesTruth(string? value, string? truth, string kind) => string.IsNullOrWhiteSpace(truth)
        ? string.IsNullOrWhiteSpace(value)
        : FieldRules.SameInstructionContent(value, truth, kind);

    internal static string Hash(ScalarReadingRecipe recipe)
    {
        // The hash covers the recipe's JSON serialization, so any change in a serialized field
        // gives a different 64-character uppercase hex hash.
        var hash = System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(recipe)));
        return Convert.ToHexString(hash);
    }

    internal static ScalarRecipeTrialMeasurement Measure(
        ScalarReadingRecipe recipe,
        ScalarRecipeObjective objective,
        string kind,
        IReadOnlyList<ScalarRecipeTrialExample> examples,
        Func<ScalarRecipeTrialExample, ScalarRecipeResult, ScalarRecipeInterpretation> interpret)
    {
        // Rejects integers cast to the enum that match no declared member.
        if (!Enum.IsDefined(objective))
            throw new InvalidDataException("Unknown recipe objective.");
        // Originals key the duplicate, copy-check and partition-overlap checks, so each example
        // needs one.
        if (examples.Any(e => string.IsNullOrWhiteSpace(e.Original)))
            throw new InvalidDataException("Recipe comparison requires original identity.");
        var rows = new List<ScalarRecipeTrialAnswer>();
        foreach (var example in examples)
        {
            bool Matches(string? value) => MatchesTruth(value, example.Truth, kind);
            // Out-of-scope examples are never executed; they get an empty result carrying the
            // outside-layout-scope marker.
            var result = example.InScope
                ? ScalarRecipeExecutor.Execute(recipe, example.Page)
                : new ScalarRecipeResult(null, null, [], [], "outside-layout-scope");
            // When the result did not answer, interpret is skipped and the baseline value and
            // acceptance carry over, so the row's before and after judgements are equal and cannot
            // count as gain or regression.
            var interpretation = result.Answered ? interpret(example, result) : new ScalarRecipeInterpretation(example.BaselineValue, example.BaselineAccepted, false);
            rows.Add(new ScalarRecipeTrialAnswer(
                example.Original, example.Truth, example.BaselineValue,
                result.Answered ? interpretation.Value : null, result.Branch,
                Matches(example.BaselineValue), example.BaselineAccepted, Matches(interpretation.Value), interpretation.Accepted,
                result.Answered, interpretation.AdverseDependentChange, result)
            {
                PageSnapshot = ScalarRecipeExecutor.Evidence(example.Page).Snapshot
            });
        }
        // Kind is stored so that Safe compares truths by the same kind and Evaluate can require
        // all measurements to agree on it.
        return new ScalarRecipeTrialMeasurement(Hash(recipe), objective, rows) { Kind = kind };
    }

    internal static ScalarRecipeAdmission Evaluate(
        ScalarReadingRecipe frozenRecipe,
        ScalarRecipeTrialMeasurement training,
        ScalarRecipeTrialMeasurement selection,
        ScalarRecipeTrialMeasurement final,
        ScalarRecipeTrialMeasurement applicableTruth)
    {
        var hash = Hash(frozenRecipe);
        // Every measurement must match the frozen recipe's current hash and share training's
        // objective and kind.
        if (new[] { training, selection, final, applicableTruth }.Any(m => m.RecipeHash != hash || m.Objective != training.Objective || m.Kind != training.Kind))
            return new(false, "recipe-or-objective-changed");
        // Training needs at least two answers, and selection and final at least one each;
        // applicable truth has no minimum here.
        if (training.Answers.Count < 2 || selection.Answers.Count < 1 || final.Answers.Count < 1)
            return new(false, "independent-teaching-shortage");
        var all = training.Answers.Concat(selection.Answers).Concat(final.Answers).ToArray();
        // Originals must not repeat across the three partitions, ignoring case; "A1" in training
        // and "a1" in final is rejected.
        if (all.Select(a => a.Original).Distinct(StringComparer.OrdinalIgnoreCase).Count() != all.Length)
            return new(false, "original-partitions-overlap");
        // Safe also requires applicable truth's originals to be distinct, so the dictionary built
        // below cannot hit a duplicate key.
        if (new[] { training, selection, final, applicableTruth }.Any(m => !m.Safe))
            return new(false, "wrong-claim-or-regression");
        if (!selection.Wins || !final.Wins)
            return new(false, "independent-gain-not-proved");
        var inventory = applicableTruth.Answers.ToDictionary(a => a.Original, StringComparer.OrdinalIgnoreCase);
        // Each partition answer must appear in the inventory with identical JSON, so a differing
        // field such as the page snapshot fails.
        if (all.Any(a => !inventory.TryGetValue(a.Original, out var truth)
            || System.Text.Json.JsonSerializer.Serialize(a) != System.Text.Json.JsonSerializer.Serialize(truth)))
            return new(false, "applicable-truth-incomplete-or-changed");
        // Each branch needs a claimed, right and accepted answer in both training and final; a
        // recipe with no branches skips this check.
        foreach (var branch in frozenRecipe.Branches)
        {
            bool Proof(ScalarRecipeTrialMeasurement m) => m.Answers.Any(a => a.Branch == branch.Id && a.Claimed && a.AfterRight && a.AfterAccepted);
            if (!Proof(training) || !Proof(final))
                return new(false, "branch-not-independently-proved");
        }
        return new(true, "independent-target-gain-proved");
    }
}
