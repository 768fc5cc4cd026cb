/*
 * Selects operator-confirmed answers for one field, splits them by verification time into
 * training, search and validation sets that share no document, proposes alternative instructions
 * from the training set and measures them against the baseline instruction. EligibleAnswers feeds
 * Create, which builds the plan and its fingerprint. Propose and RunAsync both work from that
 * plan. RunAsync checks the plan again, scores every candidate on the search set, then measures a
 * single winner on the validation set. IndependentOriginals and AdditionalTeachingDocuments deal
 * with documents that share pages or were already spent.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

/// <summary>Plans and runs a held-out experiment that tries alternative instructions for one field against operator-confirmed answers.</summary>
internal static class DedicatedFieldExperiment
{
    internal const int TrainingMinimum = 4;
    internal const int ValidationMinimum = 4;
    /// <summary>
    /// Twelve is the sum of the three minimums, with the search minimum taken from TrainingMinimum.
    /// With exactly 12 answers Create makes 4 validation, 4 search and 4 training answers.
    /// </summary>
    internal const int MinimumDocuments = 12;
    internal const int CandidateLimit = 6;
    internal const int TrainingMaximum = 32;
    internal const int SearchMaximum = 8;
    internal const int EvidenceWindowMaximum = 44;
    /// <summary>
    /// Revision is part of the fingerprint, so changing it changes every evidence key.
    /// </summary>
    internal const string Revision = "field-experiment-v2-sparse-proposals";

    /// <summary>
    /// Answers whose documents resolve to the same page set count as one. The earliest answer of
    /// each group is kept, and any group whose trimmed values disagree is dropped. The returned set
    /// lists every kept answer whose group touches a spent document or a spent page.
    /// </summary>
    internal static (IReadOnlyList<FieldValueExample> Answers, IReadOnlySet<string> Documents) IndependentOriginals(
        IReadOnlyList<FieldValueExample> eligibleAnswers,
        Func<string, TeachingCandidate?> original,
        IReadOnlySet<string> spentDocumentIds)
    {
        // Spent ids are resolved together with the answers, so their pages are known for the
        // overlap check. Ids for which original returns null are filtered out by OfType.
        var pages = TeachingSelection.ResolvedPages(
            eligibleAnswers.Select(answer => answer.DocumentId)
                .Concat(spentDocumentIds)
                .Distinct(StringComparer.Ordinal)
                .Select(id => original(id) is { } candidate ? candidate with { DocumentId = id } : null!)
                .OfType<TeachingCandidate>());
        var spentPages = spentDocumentIds.SelectMany(id => pages.GetValueOrDefault(id) ?? Array.Empty<string>())
            .ToHashSet(StringComparer.Ordinal);
        var selected = new List<FieldValueExample>();
        var documents = new HashSet<string>(StringComparer.Ordinal);
        foreach (var group in eligibleAnswers.GroupBy(answer =>
        {
            // An answer with no resolved pages forms a group on its own, keyed by its document id.
            // The pages are sorted so that two documents listing the same pages in a different
            // order still match.
            var answerPages = pages.GetValueOrDefault(answer.DocumentId) ?? [];
            return answerPages.Length == 0
                ? $"document:{answer.DocumentId}"
                : $"pages:{string.Join('\u001E', answerPages.Order(StringComparer.Ordinal))}";
        }, StringComparer.Ordinal))
        {
            // A null value counts as a distinct value here, so a group holding one null and one
            // real value is skipped.
            if (group.Select(answer => answer.VerifiedValue?.Trim()).Distinct(StringComparer.Ordinal).Count() != 1)
                continue;
            var independent = group
                .OrderBy(answer => answer.VerifiedAt)
                .ThenBy(answer => answer.DocumentId, StringComparer.Ordinal)
                .First();
            selected.Add(independent);
            // A group is marked when one of its documents was spent, or shares a page with one.
            if (group.Any(answer => spentDocumentIds.Contains(answer.DocumentId)
                || pages.GetValueOrDefault(answer.DocumentId)?.Any(spentPages.Contains) == true))
                documents.Add(independent.DocumentId);
        }
        return (
            selected.OrderBy(answer => answer.VerifiedAt).ThenBy(answer => answer.DocumentId, StringComparer.Ordinal).ToArray(),
            documents);
    }

    /// <summary>
    /// Returns how many newer confirmed documents are needed before an experiment can run without
    /// reusing spent documents.
    /// </summary>
    internal static int AdditionalTeachingDocuments(
        IReadOnlyList<FieldValueExample> eligibleAnswers,
        IReadOnlySet<string> spentDocumentIds,
        bool entireExperiment = false)
    {
        // For a whole experiment, only unspent answers count toward the 12. For example, 10
        // answers with 3 spent gives 12 - 7 = 5.
        if (entireExperiment)
            return Math.Max(0, MinimumDocuments - eligibleAnswers.Count(answer => !spentDocumentIds.Contains(answer.DocumentId)));
        const int requiredValidation = ValidationMinimum;
        var evidence = eligibleAnswers.TakeLast(requiredValidation).ToArray();
        var additional = Math.Max(0, MinimumDocuments - eligibleAnswers.Count);
        // A spent answer at position i among the newest four leaves the validation window only
        // after i + 1 newer answers arrive. For example, 10 answers with the last one spent gives
        // max(2, 4) = 4.
        for (var index = 0; index < evidence.Length; index++)
        {
            if (spentDocumentIds.Contains(evidence[index].DocumentId))
                additional = Math.Max(additional, requiredValidation - evidence.Length + index + 1);
        }
        return additional;
    }

    /// <summary>
    /// The filter keeps confirmed answers for the field, compared case-insensitively. It drops
    /// documents whose trimmed values disagree and keeps the latest answer per document, with ties
    /// broken by batch. The result is in chronological order, so later slicing treats the newest
    /// answers as held out.
    /// </summary>
    internal static IReadOnlyList<FieldValueExample> EligibleAnswers(string field, IReadOnlyList<FieldValueExample> observations) =>
        observations.Where(answer =>
                answer.VerifiedAt.HasValue
                && !string.IsNullOrWhiteSpace(answer.DocumentId)
                && !string.IsNullOrWhiteSpace(answer.BatchId)
                && answer.VerificationSource is "field-value-correction" or "field-value-verified"
                && !string.IsNullOrWhiteSpace(answer.VerifiedValue)
                && answer.FieldName.Equals(field, StringComparison.OrdinalIgnoreCase))
            .GroupBy(answer => answer.DocumentId, StringComparer.Ordinal)
            .Where(group => group.Select(answer => answer.VerifiedValue!.Trim()).Distinct(StringComparer.Ordinal).Count() == 1)
            .Select(group => group.OrderByDescending(answer => answer.VerifiedAt).ThenBy(answer => answer.BatchId, StringComparer.Ordinal).First())
            .OrderBy(answer => answer.VerifiedAt)
            .ThenBy(answer => answer.DocumentId, StringComparer.Ordinal)
            .ToList();

    public static DedicatedFieldPlan? Create(
        string jobId, string type, string field, string kind, string baselineInstruction,
        IReadOnlyList<FieldValueExample> observations)
    {
        var evidence = EligibleAnswers(field, observations);
        // Returns null when there are too few documents for all three sets.
        if (evidence.Count < MinimumDocuments)
            return null;
        var validation = evidence.TakeLast(ValidationMinimum).ToArray();
        var earlier = evidence.Take(evidence.Count - ValidationMinimum).ToList();
        // Search takes up to 8 of the answers just before validation and always leaves 4 for
        // training. For example, 20 answers give 16 earlier answers, so 8 search and 8 training
        // answers.
        var searchCount = Math.Min(SearchMaximum, earlier.Count - TrainingMinimum);
        var search = earlier.TakeLast(searchCount).ToArray();
        var trainingPool = earlier.Take(earlier.Count - searchCount).ToList();
        // Answers whose prediction was wrong come first, up to 32 of the newest. Agreeing answers
        // then fill the remaining room.
        var trainingCorrections = trainingPool.Where(answer =>
            !FieldRules.SameInstructionContent(answer.PredictedValue, answer.VerifiedValue, kind)).TakeLast(TrainingMaximum).ToHashSet();
        var training = trainingCorrections.Concat(trainingPool.Except(trainingCorrections).TakeLast(TrainingMaximum - trainingCorrections.Count)).ToHashSet();
        // Filtering the pool rather than the set keeps the training answers in chronological
        // order.
        var evidenceAnswers = trainingPool.Where(training.Contains).ToArray();
        // The SHA-256 hash covers every eligible answer, not only the chosen ones. Any new,
        // changed or removed confirmation therefore yields a different evidence key.
        var fingerprint = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(
            new { Revision, jobId, type, field, kind, Answers = evidence.Select(answer => new { answer.DocumentId, answer.BatchId, answer.PredictedValue, answer.VerifiedValue, answer.VerifiedAt, answer.FeaturesJson }) }
        ))));
        return new DedicatedFieldPlan(
            fingerprint, field, kind, type, baselineInstruction, evidenceAnswers, search, validation, "", evidence.ToArray());
    }

    public static IReadOnlyList<string> Propose(DedicatedFieldPlan plan)
    {
        var corrections = plan.Training.Select(answer => (answer.DocumentId, plan.Field, answer.PredictedValue, answer.VerifiedValue)).ToList();
        var candidates = FieldRules.MineInstructionCandidates(corrections, plan.DocumentType).Select(candidate => candidate.Instruction).ToList();
        // Each mined fault gets an instruction built around the longest verified value for its
        // field.
        foreach (var fault in FieldRules.Mine(corrections))
        {
            var target = corrections.Where(answer => answer.Field == fault.Field).OrderByDescending(answer => answer.VerifiedValue.Length)
                .Select(answer => answer.VerifiedValue).FirstOrDefault();
            if (target != null && FieldRules.InstructionFor(fault, target) is { } instruction)
                candidates.Add(instruction);
        }
        // The generic fallback is added only when no rule produced a candidate and at least one
        // training prediction was wrong.
        if (candidates.Count == 0 && corrections.Any(answer => !FieldRules.SameInstructionContent(answer.PredictedValue, answer.VerifiedValue, plan.Kind)))
            candidates.Add($"Read {plan.Field} from the document's labels and context. Return the complete printed value; leave it blank only if it is absent.");
        // Mined candidates come first, so the cap of 6 keeps them ahead of fault-based ones.
        return candidates
            .Where(instruction => !string.Equals(instruction, plan.BaselineInstruction, StringComparison.Ordinal))
            .Distinct(StringComparer.Ordinal)
            .Take(CandidateLimit)
            .ToArray();
    }

    public static async Task<DedicatedFieldResult> RunAsync(
        DedicatedFieldPlan plan,
        IReadOnlyList<string> candidates,
        Func<FieldTrialDocument, string, CancellationToken, Task<string>> read,
        Func<string, string, CancellationToken, Task<bool>> reserveValidation,
        CancellationToken cancellationToken)
    {
        ValidatePlan(plan);
        // The caller's list is filtered again, so blanks, the baseline and duplicates never reach
        // a read.
        var frozenCandidates = candidates
            .Where(candidate => !string.IsNullOrWhiteSpace(candidate) && !string.Equals(candidate, plan.BaselineInstruction, StringComparison.Ordinal))
            .Distinct(StringComparer.Ordinal).Take(CandidateLimit).ToArray();
        var trials = new List<FieldTrialMeasurement>();
        var reads = 0;
        // A read counts as right when its result has the same content as the verified value.
        // Cancellation is checked before each read.
        async Task<bool> readAsync(FieldValueExample answer, string instruction)
        {
            cancellationToken.ThrowIfCancellationRequested();
            reads++;
            return FieldRules.SameInstructionContent(await read(new(answer.BatchId, answer.DocumentId), instruction, cancellationToken), answer.VerifiedValue, plan.Kind);
        }
        // With no candidates the method returns before any read is made, so the read count is
        // zero.
        if (frozenCandidates.Length == 0)
            return new(plan.EvidenceKey, "no-candidates", null, trials, null, reads, null);
        // The baseline is read once per search document and reused for every candidate. With 4
        // search documents and 2 candidates this makes 4 + 8 = 12 reads.
        var baseline = new Dictionary<string, bool>(StringComparer.Ordinal);
        foreach (var answer in plan.Search)
            baseline[answer.DocumentId] = await readAsync(answer, plan.BaselineInstruction);
        foreach (var candidate in frozenCandidates)
        {
            List<FieldTrialAnswer> rows = [];
            foreach (var answer in plan.Search)
                rows.Add(new(answer.DocumentId, baseline[answer.DocumentId], await readAsync(answer, candidate)));
            trials.Add(new(candidate, rows));
        }
        // Among passing trials, the winner is the one with the most right answers after the
        // change, then the shorter instruction, then ordinal order.
        var winner = trials.Where(trial => trial.Passes)
            .OrderByDescending(trial => trial.AfterRight).ThenBy(trial => trial.Instruction.Length)
            .ThenBy(trial => trial.Instruction, StringComparer.Ordinal).FirstOrDefault();
        if (winner == null)
            return new(plan.EvidenceKey, "search-held", null, trials, null, reads, null);
        cancellationToken.ThrowIfCancellationRequested();
        // Validation documents are read only after the reservation succeeds. A refusal returns the
        // winner with no measurement.
        if (!await reserveValidation(plan.EvidenceKey, winner.Instruction, cancellationToken))
            return new(plan.EvidenceKey, "validation-already-reserved", winner.Instruction, trials, null, reads, null);
        List<FieldTrialAnswer> validation = [];
        foreach (var answer in plan.Validation)
            validation.Add(new(answer.DocumentId, await readAsync(answer, plan.BaselineInstruction), await readAsync(answer, winner.Instruction)));
        var measurement = new FieldTrialMeasurement(winner.Instruction, validation);
        return new(plan.EvidenceKey, measurement.Passes ? "validated" : "validation-held", winner.Instruction, trials, measurement, reads, null);
    }

    internal static void ValidatePlan(DedicatedFieldPlan plan)
    {
        var all = plan.Training.Concat(plan.Search).Concat(plan.Validation).ToArray();
        // Search needs at least 4 answers and validation exactly 4. Every answer must meet the
        // same confirmation rules as EligibleAnswers.
        if (string.IsNullOrWhiteSpace(plan.EvidenceKey) || string.IsNullOrWhiteSpace(plan.DocumentType) || string.IsNullOrWhiteSpace(plan.Field)
            || plan.Training.Count < TrainingMinimum || plan.Search.Count < TrainingMinimum || plan.Validation.Count != ValidationMinimum
            || all.Any(answer => string.IsNullOrWhiteSpace(answer.DocumentId) || string.IsNullOrWhiteSpace(answer.BatchId)
                || answer.VerificationSource is not ("field-value-correction" or "field-value-verified")
                || string.IsNullOrWhiteSpace(answer.VerifiedValue) || !answer.VerifiedAt.HasValue
                || !answer.FieldName.Equals(plan.Field, StringComparison.OrdinalIgnoreCase))
            || all.Select(answer => answer.DocumentId).Distinct().Count() != all.Length)
            throw new InvalidOperationException("The field experiment requires disjoint operator-confirmed proposal, search and validation documents.");
    }
}
