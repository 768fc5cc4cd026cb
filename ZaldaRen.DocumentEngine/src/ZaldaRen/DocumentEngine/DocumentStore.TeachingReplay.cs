namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore
{
    /// <summary>Steps per slab of the teaching curve: the replay is cut into ten slabs.</summary>
    private const int TeachingCurveSlabs = 10;

    /// <summary>
    /// The teaching race for one job under the tuning in force: each confirmed answer, oldest
    /// first, is put to the learner knowing only the answers before it (and the unconfirmed
    /// documents as background), and the learner's verdict is set beside the model's.
    /// </summary>
    public TeachingReplayReport ReplayTeachingCurve(string jobId)
    {
        var (examples, tuning) = ReadTypeHintSnapshot(jobId, 5000);
        // Unconfirmed documents are never replayed. They only sit in what the learner knows, from
        // the first step on.
        var background = examples.Where(example => string.IsNullOrWhiteSpace(example.VerifiedType)).ToList();
        var confirmed = examples.Where(example => !string.IsNullOrWhiteSpace(example.VerifiedType)).ToList();
        // A confirmed answer with no confirmation time cannot be placed in the order. It is only
        // counted, and is neither replayed nor known to the learner.
        var undated = confirmed.Count(example => example.VerifiedAt is null);
        // Ties in confirmation time are broken by the ordinal document key, so two runs over the
        // same data replay in the same order.
        var dated = confirmed.Where(example => example.VerifiedAt is not null)
            .OrderBy(example => example.VerifiedAt)
            .ThenBy(example => TypeEvidenceLearning.KeyOf(example.BatchId, example.DocumentId), StringComparer.Ordinal)
            .ToList();
        // Only the newest RecentWindow answers are replayed. For example, with 130 dated answers
        // and a window of 100, the first 30 go straight into what the learner knows and the last
        // 100 are replayed. With 100 or fewer, nothing is held back.
        var beyondWindow = Math.Max(0, dated.Count - TypeEvidenceLearning.RecentWindow);
        var known = new List<DocumentTypeExample>(background);
        // Answers beyond the window are not replayed, but they are what the learner knew first.
        known.AddRange(dated.Take(beyondWindow));
        var quorum = tuning.ExamplesNeeded;
        var steps = new List<TeachingReplayStep>();
        var skippedNoTerms = 0;
        int belowShared = 0, belowSingleton = 0, belowUnattributed = 0, pastQuorum = 0;
        foreach (var answer in dated.Skip(beyondWindow))
        {
            var terms = DocumentTypeSuggestionEngine.TermsOf(answer.FeaturesJson, _json);
            var kind = answer.VerifiedType.Trim();
            // An answer with no terms makes no step, but it still joins what later answers know.
            if (terms.Count == 0)
            {
                skippedNoTerms++;
                known.Add(answer);
                continue;
            }
            // Kinds match after trimming and ignoring case, and only earlier answers are counted,
            // so the first answer of a kind sees zero.
            var sameKind = known.Where(example => !string.IsNullOrWhiteSpace(example.VerifiedType)
                && example.VerifiedType.Trim().Equals(kind, StringComparison.OrdinalIgnoreCase)).ToList();
            // The order of the tests matters: past quorum first, then no earlier example at all,
            // and only then whether another kind shares a term.
            if (sameKind.Count >= quorum)
                pastQuorum++;
            else if (sameKind.Count == 0)
                belowUnattributed++;
            else if (known.Any(example => !string.IsNullOrWhiteSpace(example.VerifiedType)
                && !example.VerifiedType.Trim().Equals(kind, StringComparison.OrdinalIgnoreCase)
                && DocumentTypeSuggestionEngine.TermsOf(example.FeaturesJson, _json).Overlaps(terms)))
                belowShared++;
            else
                belowSingleton++;
            // The learner is asked before this answer joins what it knows, so it never sees its
            // own answer. No suggestion counts as declined.
            var said = DocumentTypeSuggestionEngine.Suggest(terms, answer.DocumentId, known, _json, tuning)?.SuggestedType ?? "";
            // Steps are numbered from 1 over replayed answers only; skipped answers take no
            // number.
            steps.Add(new TeachingReplayStep(steps.Count + 1, answer.DocumentId, kind, sameKind.Count, said,
                VerdictOf(said, kind), VerdictOf(answer.PredictedType, kind), answer.VerificationSource,
                answer.VerifiedAt!.Value));
            known.Add(answer);
        }

        // The slab size is the step count divided by ten, rounded up, and at least 1. For example,
        // 23 steps make slabs of 3, so the curve has 8 tranches. 0 steps give an empty curve.
        var slab = Math.Max(1, (steps.Count + TeachingCurveSlabs - 1) / TeachingCurveSlabs);
        var curve = steps.Chunk(slab).Select(part => new TeachingReplayTranche(part[0].Step, part[^1].Step,
            part.Count(step => step.LearnerVerdict == "right"), part.Count(step => step.LearnerVerdict == "wrong"),
            part.Count(step => step.LearnerVerdict == "declined"), 0,
            part.Count(step => step.ModelVerdict == "right"), part.Count(step => step.ModelVerdict == "wrong"),
            part.Count(step => step.ModelVerdict == "declined"))).ToList();
        // Kinds are grouped over every replayed answer, including those skipped for having no
        // terms, so a kind's answer count can exceed its step count.
        var kinds = dated.Skip(beyondWindow)
            .GroupBy(answer => answer.VerifiedType.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(group =>
            {
                var kindSteps = steps.Where(step => step.Kind.Equals(group.Key, StringComparison.OrdinalIgnoreCase)).ToList();
                return new TeachingReplayKind(group.Key, group.Count(), kindSteps.Count, quorum,
                    kindSteps.Any(step => step.KindExamplesBefore >= quorum),
                    kindSteps.FirstOrDefault(step => step.LearnerVerdict == "right")?.Step,
                    kindSteps.Count(step => step.LearnerVerdict == "right"),
                    kindSteps.Count(step => step.LearnerVerdict == "wrong"),
                    kindSteps.Count(step => step.LearnerVerdict == "declined"),
                    kindSteps.Count(step => step.ModelVerdict == "right"));
            })
            .OrderBy(kind => kind.Kind, StringComparer.OrdinalIgnoreCase)
            .ToList();
        int learnerRight = steps.Count(step => step.LearnerVerdict == "right");
        // The learner's rate is 0 when no step was replayed, rather than a division by zero.
        return new TeachingReplayReport(jobId, confirmed.Count, steps.Count, beyondWindow, undated, skippedNoTerms,
            background.Count, tuning.Describe(),
            learnerRight, steps.Count(step => step.LearnerVerdict == "wrong"),
            steps.Count(step => step.LearnerVerdict == "declined"),
            steps.Count(step => step.ModelVerdict == "right"), steps.Count(step => step.ModelVerdict == "wrong"),
            steps.Count(step => step.ModelVerdict == "declined"),
            belowShared + belowSingleton + belowUnattributed, belowShared, belowSingleton, belowUnattributed, pastQuorum,
            steps.Count == 0 ? 0 : (double)learnerRight / steps.Count,
            curve, kinds, steps,
            "Each confirmed answer replayed in the order it was confirmed, the learner knowing only the answers "
            + "before it; the model's verdict is the type it predicted when the document was read.");
    }

    /// <summary>right, wrong, or declined when nothing was said.</summary>
    private static string VerdictOf(string? said, string kind) =>
        string.IsNullOrWhiteSpace(said) ? "declined"
        : said.Trim().Equals(kind, StringComparison.OrdinalIgnoreCase) ? "right" : "wrong";
}
