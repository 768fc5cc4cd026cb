using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The course of a learning job, with the held-back slice looked at last.
/// </summary>
public sealed record LearningRun(
    string JobId, DateTimeOffset StartedAt, DateTimeOffset CompletedAt, int Rounds,
    int LabelsAvailable, int LabelsMeasured,
    CandidateScore Champion, IReadOnlyList<LearningCandidate> Candidates,
    IReadOnlyList<string> LabelDisagreements, string Outcome);

/// <summary>
/// A user correcting what the service read a document as is the most direct
/// feedback a system of this kind is ever given. What is kept on the machine is
/// read back, in chronological order, and the candidate settings handed in are
/// measured against it. Every changed setting is an ordinary
/// <see cref="TypeProfileTuning"/>, so what the user may not touch still cannot
/// change.
///
/// The promotion discipline is strict on both counts. A candidate must beat what
/// is in force, and it must answer nothing wrongly that what is in force gets
/// right. And it is decided on a slice it never saw — answers held back from the
/// whole search. Found by moving a dial to fit the answers it was asked, a setting
/// is a parameter rather than a theory.
/// </summary>
public static class LearningSession
{
    private const double ValidationShare = 0.25;
    private const double PromotionMargin = 0.02;
    private const double WrongAnswerCost = 4.0;

    // Taken from the start of each type's own run, so with the newest first the
    // held-back answers are the recent ones: a candidate is measured on what the
    // service meets next, not on the corrections it will still be changed by.
    internal static HashSet<int> TypeValidationIndexes(IReadOnlyList<string> newestFirstTypes)
        => newestFirstTypes
            .Select((type, index) => (type, index))
            .GroupBy(item => item.type, StringComparer.OrdinalIgnoreCase)
            .SelectMany(group => group
                .Take(Math.Max(1, (int)Math.Ceiling(group.Count() * ValidationShare))))
            .Select(item => item.index)
            .ToHashSet();

    /// <summary>
    /// <paramref name="labels"/> is (normalised text, confirmed type, its cue
    /// terms), oldest first, as re-read from the store at that moment.
    /// </summary>
    public static LearningRun Run(
        string jobId,
        IReadOnlyList<(string Text, string Type, HashSet<string> Terms)> labels,
        IReadOnlyList<DocumentTypeExample> examples,
        JsonSerializerOptions json,
        IReadOnlyList<TypeProfileTuning> candidates,
        DateTimeOffset startedAt,
        DateTimeOffset completedAt,
        TypeProfileTuning? inForce = null)
    {
        // With no setting passed in, the candidates are measured against
        // TypeProfileTuning.InForce.
        var champion = inForce ?? TypeProfileTuning.InForce;

        // Chronological, with at most 120 labels per type: hundreds of receipts of
        // one report agree with one another, and counting every one of them would
        // let a single type drown out the rest.
        var perType = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var window = new List<(string Text, string Type, HashSet<string> Terms)>();
        var windowAt = new List<int>();
        for (var i = 0; i < labels.Count; i++)
        {
            var perTypeSoFar = perType.GetValueOrDefault(labels[i].Type);
            // The cap keeps the first 120 labels of each type in list order, so later labels of a
            // type that is already full are left out of both slices.
            if (perTypeSoFar >= 120) continue;
            perType[labels[i].Type] = perTypeSoFar + 1;
            window.Add(labels[i]);
            windowAt.Add(i);
        }

        // Positions here index the window, not the caller's list; windowAt maps them back when the
        // original position matters.
        var validationIndexes = TypeValidationIndexes(window.Select(label => label.Type).Reverse().ToArray())
            .Select(index => window.Count - 1 - index).ToHashSet();
        var measure = window.Where((_, index) => !validationIndexes.Contains(index)).ToList();
        var validation = window.Where((_, index) => validationIndexes.Contains(index)).ToList();

        var championMeasured = Score(champion, measure, examples, json);
        var championValidation = Score(champion, validation, examples, json);
        // The champion's reported score covers both slices together, while the decisions above use
        // each slice separately.
        var championForReport = Combine(championMeasured, championValidation);

        var rows = new List<LearningCandidate>();
        var counter = 0;
        foreach (var tuning in candidates)
        {
            counter++;
            var measured = Score(tuning, measure, examples, json);
            // Regression is checked across the whole window, the held-back slice included. A
            // candidate that breaks a single known-right answer anywhere is refused before its
            // held-back score is looked at.
            var regresses = RegressesAnything(champion, tuning, window, examples, json);
            // The margin is absolute fitness, not relative. Against a champion at 0.50, a
            // candidate needs more than 0.52 on the measured slice.
            var beats = measured.Fitness > championMeasured.Fitness + PromotionMargin;
            // The held-back slice is scored only for a candidate that both beats the setting in
            // force and breaks nothing. So Validation stays null on every other row, and the
            // non-null assertion below is reached only when beats is true and regresses is false.
            var held = beats && !regresses ? Score(tuning, validation, examples, json) : null;

            var verdict = regresses ? "refused · would break an answer it gets right now"
                : !beats ? "no better than what is in force"
                : held!.Fitness <= championValidation.Fitness ? "refused · won the search and lost the held-back slice"
                : "promotable";

            rows.Add(new LearningCandidate(counter, "document type", tuning.Describe(), Explain(tuning, champion),
                measured, held, regresses, verdict, tuning));
        }

        // THE VALIDATION SET DECIDES. Ranking the candidates by the slice the search
        // was run against and then "promoting" the best of them puts the very thing
        // the held-back slice exists to guard against straight back into the engine:
        // a setting found by being fitted to the answers it was then asked.
        var best = rows.Where(item => item.Verdict == "promotable")
            .OrderByDescending(item => item.Validation!.Fitness)
            .FirstOrDefault();

        return new LearningRun(jobId, startedAt, completedAt,
            Rounds: counter, LabelsAvailable: labels.Count, LabelsMeasured: window.Count,
            Champion: championForReport, Candidates: rows,
            LabelDisagreements: Disagreements(window, windowAt, labels),
            Outcome: best == null
                ? $"Nothing beat what is in force. {counter} settings tried against {measure.Count} answers, {validation.Count} held back to confirm."
                : $"Found a better setting: " + best.Summary);
    }

    private static CandidateScore Combine(CandidateScore left, CandidateScore right)
    {
        var answered = left.Answered + right.Answered;
        var rightTotal = left.Right + right.Right;
        var wrong = left.Wrong + right.Wrong;
        var declined = left.Declined + right.Declined;
        var handled = answered + declined;
        // The sums are recomputed from the raw counts rather than averaging the two ratios, so the
        // slices weigh by their size. This uses the same formulas as Score, with handled in place
        // of the label count.
        return new CandidateScore(answered, rightTotal, wrong, declined,
            answered == 0 ? 0 : (double)rightTotal / answered,
            handled == 0 ? 0 : (double)answered / handled,
            handled == 0 ? 0 : (rightTotal - wrong * WrongAnswerCost) / handled);
    }

    private static CandidateScore Score(
        TypeProfileTuning tuning,
        IReadOnlyList<(string Text, string Type, HashSet<string> Terms)> labels,
        IReadOnlyList<DocumentTypeExample> examples, JsonSerializerOptions json)
    {
        int right = 0, wrong = 0, declined = 0;
        foreach (var label in labels)
        {
            var suggestion = DocumentTypeSuggestionEngine.Suggest(label.Terms, label.Text, examples, json, tuning);
            if (suggestion == null)
                declined++;
            else if (suggestion.SuggestedType.Equals(label.Type, StringComparison.OrdinalIgnoreCase))
                right++;
            else
                wrong++;
        }

        var answered = right + wrong;
        var accuracy = answered == 0 ? 0 : (double)right / answered;
        var coverage = labels.Count == 0 ? 0 : (double)answered / labels.Count;
        // Each wrong answer costs four right ones, and a declined label adds nothing but still
        // counts in the denominator. For example, 8 right, 1 wrong and 1 declined give (8 - 4) /
        // 10 = 0.4. Fitness can go negative, and an empty slice scores 0.
        var fitness = labels.Count == 0 ? 0 : (right - wrong * WrongAnswerCost) / labels.Count;
        return new CandidateScore(answered, right, wrong, declined, accuracy, coverage, fitness);
    }

    /// <summary>
    /// A setting that answers wrongly a single label the setting in force gets
    /// right, at any slice, is refused outright no matter how much it improves
    /// elsewhere. Declining such a label is not counted against it.
    /// </summary>
    private static bool RegressesAnything(
        TypeProfileTuning champion, TypeProfileTuning challenger,
        IReadOnlyList<(string Text, string Type, HashSet<string> Terms)> labels,
        IReadOnlyList<DocumentTypeExample> examples, JsonSerializerOptions json)
    {
        foreach (var label in labels)
        {
            var before = DocumentTypeSuggestionEngine.Suggest(label.Terms, label.Text, examples, json, champion);
            if (before == null || !before.SuggestedType.Equals(label.Type, StringComparison.OrdinalIgnoreCase))
                continue;

            var after = DocumentTypeSuggestionEngine.Suggest(label.Terms, label.Text, examples, json, challenger);
            // Declining is not counted as breaking an answer. Only a different confident type is.
            if (after != null && !after.SuggestedType.Equals(label.Type, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    private static string Explain(TypeProfileTuning candidate, TypeProfileTuning champion)
    {
        var changed = new List<string>();
        if (candidate.ExamplesNeeded != champion.ExamplesNeeded)
            changed.Add($"wants {candidate.ExamplesNeeded} examples of a type rather than {champion.ExamplesNeeded}");
        // Fractional settings are compared with a tolerance, so tiny floating-point differences
        // are not reported as a change.
        if (Math.Abs(candidate.StabilityShare - champion.StabilityShare) > 1e-9)
            changed.Add($"a cue must appear in {candidate.StabilityShare:P0} of a type's documents rather than {champion.StabilityShare:P0}");
        if (Math.Abs(candidate.DistinguishingShare - champion.DistinguishingShare) > 1e-9)
            changed.Add($"a cue may appear in {candidate.DistinguishingShare:P0} of other types rather than {champion.DistinguishingShare:P0}");
        if (candidate.MatchingCuesNeeded != champion.MatchingCuesNeeded)
            changed.Add($"needs {candidate.MatchingCuesNeeded} shared cues rather than {champion.MatchingCuesNeeded}");
        if (Math.Abs(candidate.CoverageFloor - champion.CoverageFloor) > 1e-9)
            changed.Add($"a document must carry {candidate.CoverageFloor:P0} of the cues rather than {champion.CoverageFloor:P0}");
        if (Math.Abs(candidate.WinningMargin - champion.WinningMargin) > 1e-9)
            changed.Add($"the winning type must lead by {candidate.WinningMargin:0.##} rather than {champion.WinningMargin:0.##}");

        // A candidate identical to the champion is described as the setting in force.
        return changed.Count == 0 ? "the setting in force" : string.Join("; ", changed);
    }

    /// <summary>
    /// A document read one way here and the other way on a near-identical one is a
    /// boundary this engine cannot draw — in either direction. It is shown rather
    /// than silently weighted away: a corrections history with no explanation of why
    /// learning stopped improving is indistinguishable, from the outside, from one
    /// that is being ignored.
    /// </summary>
    private static IReadOnlyList<string> Disagreements(
        IReadOnlyList<(string Text, string Type, HashSet<string> Terms)> window, IReadOnlyList<int> windowAt,
        IReadOnlyList<(string Text, string Type, HashSet<string> Terms)> all)
    {
        var rows = new List<string>();
        var windowIndexes = new HashSet<int>(windowAt);
        for (var i = 0; i < window.Count; i++)
        {
            var original = windowAt[i];
            for (var j = 0; j < all.Count; j++)
            {
                if (j == original) continue;
                // Each label in the window is paired with every label in the caller's list. An
                // earlier label that is also in the window has already been paired with this one
                // as its own i, so skipping it avoids listing the same pair twice. Labels dropped
                // by the per-type cap are still compared against.
                if (j < original && windowIndexes.Contains(j)) continue;
                if (window[i].Type.Equals(all[j].Type, StringComparison.OrdinalIgnoreCase)) continue;
                var left = window[i].Terms;
                var right = all[j].Terms;
                // A label with no cues would divide by zero, so it is never reported.
                if (left.Count == 0 || right.Count == 0) continue;
                // Overlap is measured against the smaller cue set, so a short document wholly
                // contained in a longer one scores 1.0. For example, 9 of 10 cues shared with a
                // 40-cue document gives 0.90, which is reported.
                var shared = left.Count(term => right.Contains(term)) / (double)Math.Min(left.Count, right.Count);
                if (shared < 0.90) continue;

                // Only the first 8 characters of each text are shown. Math.Min keeps shorter texts
                // from throwing.
                rows.Add($"{window[i].Text[..Math.Min(8, window[i].Text.Length)]} and {all[j].Text[..Math.Min(8, all[j].Text.Length)]} " +
                         $"read almost identically ({shared:P0} of cues shared) but were confirmed as {window[i].Type} and {all[j].Type}. " +
                         "No setting can tell them apart.");
                // The list stops at 12 rows, so the report stays short however many conflicting
                // pairs there are.
                if (rows.Count >= 12) return rows;
            }
        }

        return rows;
    }
}
