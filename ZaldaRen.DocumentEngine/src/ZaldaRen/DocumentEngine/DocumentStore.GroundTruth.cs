/*
 * Settles the types of review-pending, unverified documents from what the type learner has shown
 * it predicts well, and scores boundary and type predictions against operator verdicts.
 * SettleTypesFromLearning replays verified examples through EvaluateTypeLearner and keeps the
 * types with full precision on enough samples. DecideSettlements then reads pending documents on a
 * separate read-only connection and builds per-batch decisions that carry each document's
 * ground-truth revision. Each slice of a batch is written by WriteSettlements in its own
 * transaction on the main connection, but only after the evidence version, job schema version and
 * confirmed-kinds check still hold; a decision whose revision has gone stale is passed over.
 */
using ZaldaRen.CloudSemanticProtocol;
using Microsoft.Data.Sqlite;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore
{
    /// <summary>
    /// Tallies a confusion matrix in which ExpectedStart is the truth and SaidStart the prediction;
    /// the source is materialized once so it is enumerated a single time. With 3 correct accepted,
    /// 1 false accepted and 2 false rejected, precision is 3/4 = 0.75, recall is 3/5 = 0.6 and F1
    /// is 2·0.75·0.6/1.35 ≈ 0.667.
    /// </summary>
    private static BoundaryReplaySlice ScoreBoundaryVerdicts(IEnumerable<BoundaryVerdict> source)
    {
        var verdicts = source.ToList();
        var boundaries = verdicts.Count(verdict => verdict.ExpectedStart);
        var unsuggestedBoundaries = verdicts.Count - boundaries;
        var correctAcceptedBoundaries = verdicts.Count(verdict => verdict.ExpectedStart && verdict.SaidStart);
        var correctUnsuggestedBoundaries = verdicts.Count(
            verdict => !verdict.ExpectedStart && !verdict.SaidStart);
        var falseAcceptedBoundaries = verdicts.Count(verdict => !verdict.ExpectedStart && verdict.SaidStart);
        var falseRejectedFormerBoundaries = verdicts.Count(
            verdict => verdict.ExpectedStart && !verdict.SaidStart);
        // Each ratio falls back to 0 when its denominator is zero, so an empty list, or one with
        // no predicted or expected starts, yields 0 rather than NaN.
        var precision = correctAcceptedBoundaries + falseAcceptedBoundaries == 0
            ? 0
            : (double)correctAcceptedBoundaries / (correctAcceptedBoundaries + falseAcceptedBoundaries);
        var recall = correctAcceptedBoundaries + falseRejectedFormerBoundaries == 0
            ? 0
            : (double)correctAcceptedBoundaries / (correctAcceptedBoundaries + falseRejectedFormerBoundaries);
        var f1 = precision + recall == 0
            ? 0
            : 2 * precision * recall / (precision + recall);
        // The final argument holds the keys of the verdicts the prediction got right, both
        // correctly accepted and correctly unsuggested boundaries.
        return new BoundaryReplaySlice(
            verdicts.Count,
            boundaries,
            unsuggestedBoundaries,
            correctAcceptedBoundaries,
            correctUnsuggestedBoundaries,
            falseAcceptedBoundaries,
            falseRejectedFormerBoundaries,
            precision,
            recall,
            f1,
            [.. verdicts.Where(verdict => verdict.ExpectedStart == verdict.SaidStart).Select(verdict => verdict.Key)]);
    }

    /// <summary>
    /// Replays up to 5000 stored examples of the job, reduced to independent ones, and tallies
    /// results per type. Claimed and Correct go to the verified type when a suggestion comes back,
    /// Missed goes to it when none does, and Answered goes to whichever type was suggested. Correct
    /// for a type thus counts right suggestions of that type, so it can be divided by either
    /// Answered or Claimed.
    /// </summary>
    public IReadOnlyList<TypeLearnerAccuracy> EvaluateTypeLearner(string jobId)
    {
        var independent = DocumentTypeSuggestionEngine.IndependentExamples(
            GetDocumentTypeExamples(jobId, 5000), _json);
        var tuning = TypeTuningFor(jobId);
        var counts = new Dictionary<string, (int Claimed, int Correct, int Missed, int Answered)>(
            StringComparer.OrdinalIgnoreCase);
        // Blank verified types are skipped, and each verified type, grouped case-insensitively,
        // contributes at most TypeReplayCap examples, so one common type cannot fill the replay.
        foreach (var example in independent
            .Where(example => !string.IsNullOrWhiteSpace(example.VerifiedType))
            .GroupBy(example => example.VerifiedType, StringComparer.OrdinalIgnoreCase)
            .SelectMany(group => group.Take(TypeReplayCap)))
        {
            var terms = DocumentTypeSuggestionEngine.TermsOf(example.FeaturesJson, _json);
            // An example with no extracted terms cannot be scored and is left out of every count
            // rather than counted as missed.
            if (terms.Count == 0)
            {
                continue;
            }

            var answer = example.VerifiedType;
            // The job's tuning from TypeTuningFor is applied to every replayed suggestion.
            var suggestion = DocumentTypeSuggestionEngine.Suggest(
                terms, example.DocumentId, independent, _json, tuning);
            if (suggestion is null)
            {
                // Count returns an all-zero tuple for a type not yet seen, so a first miss stores
                // (0, 0, 1, 0).
                var missed = Count(answer);
                counts[answer] = (missed.Claimed, missed.Correct, missed.Missed + 1, missed.Answered);
                continue;
            }

            // A wrong suggestion still counts as claimed for the verified type and as answered for
            // the suggested one. For example, verified Invoice with suggested Receipt adds Claimed
            // to Invoice and Answered to Receipt, and Correct to neither.
            var correct = suggestion.SuggestedType.Equals(answer, StringComparison.OrdinalIgnoreCase);
            var claimed = Count(answer);
            counts[answer] = (claimed.Claimed + 1, claimed.Correct + (correct ? 1 : 0), claimed.Missed, claimed.Answered);
            var offered = Count(suggestion.SuggestedType);
            counts[suggestion.SuggestedType] = (offered.Claimed, offered.Correct, offered.Missed, offered.Answered + 1);
        }

        return [.. counts.Select(entry =>
        {
            var (type, (claimed, correct, missed, answered)) = entry;
            // Both ratios stay null when their denominator is below 8, so a type with sparse
            // replay data reports no rate instead of a misleading 0 or 1. Rows are ordered by
            // Answered descending, then by type name.
            return new TypeLearnerAccuracy(
                type,
                claimed,
                correct,
                missed,
                answered,
                answered >= 8 ? (double)correct / answered : null,
                claimed >= 8 ? (double)correct / claimed : null);
        }).OrderByDescending(entry => entry.Answered)
        .ThenBy(entry => entry.Type, StringComparer.OrdinalIgnoreCase)];

        (int Claimed, int Correct, int Missed, int Answered) Count(string type) =>
            counts.TryGetValue(type, out var current) ? current : default;
    }

    /// <summary>
    /// Public entry point that discards the evidence version recorded after a complete run.
    /// </summary>
    public int SettleTypesFromLearning(string jobId) => SettleTypesFromLearning(jobId, out _);

    /// <summary>
    /// Returns the sum of the WriteSettlements counts of committed slices. evidenceAfterWrite stays
    /// null unless every batch and slice is processed without an early return.
    /// </summary>
    private int SettleTypesFromLearning(string jobId, out (int Version, int Count, long Ticks, TypeProfileTuning? Tuning)? evidenceAfterWrite)
    {
        evidenceAfterWrite = null;
        // Taken before any read, so evidence that changes while decisions are being scored is
        // caught by the per-slice comparison.
        var versionBeforeRead = LearningEvidenceVersion(jobId);
        // A quick existence check on a snapshot. If no document in the job is pending review with
        // an unverified type and no verified observation, nothing can be settled and the method
        // returns 0 before the costlier replay.
        if (!ReadSnapshot((connection, transaction) =>
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
                SELECT EXISTS(SELECT 1 FROM batch_documents AS document
                WHERE document.job_id = $jobId AND document.needs_review = 1
                  AND document.document_type_verified = 0
                  AND NOT EXISTS(SELECT 1 FROM document_type_observations AS observation
                    WHERE observation.job_id = $jobId
                      AND observation.document_id = document.document_id
                      AND observation.verified_type IS NOT NULL));
                """;
            command.Parameters.AddWithValue("$jobId", jobId);
            return Convert.ToInt64(command.ExecuteScalar()) != 0;
        }))
        {
            return 0;
        }

        // A type qualifies only with a Precision of at least 1.0 and at least 8 claimed and 8
        // answered examples.
        var trusted = EvaluateTypeLearner(jobId).Where(
            entry => entry.Precision >= 1.0 && entry.Claimed >= 8 && entry.Answered >= 8)
            .Select(entry => entry.Type).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var evidence = TypeEvidenceFor(jobId);
        // Settlement can proceed on type evidence alone or on qualifying types alone; only when
        // both are absent is there nothing to act on.
        if (trusted.Count == 0 && evidence is null)
        {
            return 0;
        }

        // DecideSettlements also returns the job it read, whose schema version each slice compares
        // against. A null job means the job is missing or has fewer than two confirmed document
        // kinds.
        var targets = DecideSettlements(jobId, trusted, evidence, out var job);
        if (job is null || targets.Count == 0)
        {
            return 0;
        }

        WarmSaveReadings(jobId, [.. targets.Keys]);
        var confirmedUnchanged = 0;
        foreach (var (batchId, decisions) in targets)
        {
            // Each batch gets a fresh RescoreSlices over its decided document ids. Every slice is
            // entered, checked and written on its own, so earlier slices stay committed when a
            // later check stops the run.
            var slices = new RescoreSlices(this);
            var sliceIndex = 0;
            foreach (var slice in slices.Of(decisions.Keys))
            {
                // The guard, the slice hold and the timer are disposed at the end of each slice
                // iteration, in reverse order of creation.
                using var guard = EnterWarmed(jobId, [batchId], () => EnterBesideConfirmations(
                    jobId, slices.Waits, "SettleTypesFromLearning"));
                using var _ = slices.Hold();
                using var sliceTimer = GatePhases.Begin(this, "settle-types-slice");
                GatePhases.NoteCurrent("slice_documents", slice.Length);
                GatePhases.NoteCurrent("slice_index", sliceIndex++);
                var versionNow = LearningEvidenceVersion(jobId);
                GatePhases.MarkCurrent("evidence-version");
                // Settlement stops as soon as the learning evidence differs from the snapshot
                // taken before the first read. That snapshot covers the confirmation and correction
                // counts, the evidence revision and the tuning. The count returned so far still
                // reflects slices that were already committed, so a partial run reports only what
                // it actually wrote.
                if (versionNow != versionBeforeRead)
                {
                    // A confirmation arrived while this batch was being scored.
                    return confirmedUnchanged;
                }

                // The job is reread for each slice; a deleted job, or a schema version that
                // differs from the one decisions were made under, stops settlement.
                var currentJob = ReadJob(jobId);
                GatePhases.MarkCurrent("read-job");
                if (currentJob is null || currentJob.SchemaVersion != job.SchemaVersion)
                {
                    return confirmedUnchanged;
                }

                // The two-kind requirement from DecideSettlements is rechecked against current
                // data before every write.
                var enoughKinds = HasConfirmedDocumentKinds(_connection, null, jobId, 2);
                GatePhases.MarkCurrent("confirmed-kinds");
                if (!enoughKinds)
                {
                    return confirmedUnchanged;
                }

                confirmedUnchanged += WriteSettlements(jobId, batchId, slice, decisions);
                AfterSettlementSliceForTests?.Invoke(jobId);
            }
        }

        // Reached only after every batch completes; each early return above leaves this null.
        evidenceAfterWrite = LearningEvidenceVersion(jobId);
        return confirmedUnchanged;
    }

    internal Action<string>? AfterSettlementSliceForTests { get; set; }

    /// <summary>
    /// Test helper that builds decisions by applying decide to the listed documents, with their
    /// current ground-truth revision, no tuning and Unchanged false, then writes them through the
    /// normal path.
    /// </summary>
    internal int WriteSettlementsForTests(string jobId, string batchId,
        IReadOnlyCollection<string> documentIds, Func<DocumentResult, DocumentResult> decide)
    {
        using var _ = Enter(nameof(WriteSettlementsForTests));
        var ids = documentIds.ToHashSet(StringComparer.Ordinal);
        var decisions = new Dictionary<string, SettlementDecision>(StringComparer.Ordinal);
        using (var transaction = _connection.BeginTransaction())
        {
            var batch = ReadBatchForCorrections(transaction, jobId, batchId, ids, out var _, out var _);
            if (batch is null)
            {
                throw new InvalidOperationException("The batch is not stored.");
            }

            foreach (var document in batch.Documents.Where(document => ids.Contains(document.Id)))
            {
                decisions[document.Id] = new SettlementDecision(
                    GroundTruthRevision(document), decide(document), TuningUse: null, Tuning: null, Unchanged: false);
            }

            // The read transaction only captures documents, and it must end before
            // WriteSettlements begins its own transaction on the same connection.
            transaction.Rollback();
        }

        return WriteSettlements(jobId, batchId, documentIds, decisions);
    }

    internal Action<int>? SettlementWritesForTests { get; set; }

    internal Action? SettlementUnchangedForTests { get; set; }

    /// <summary>
    /// Maps batch id to document id to decision for active, review-pending documents with
    /// unverified types and no verified observation, read in batch and position order. The job is
    /// handed back through job so that slices can detect schema changes later.
    /// </summary>
    private Dictionary<string, Dictionary<string, SettlementDecision>> DecideSettlements(
        string jobId, HashSet<string> trusted, TypeEvidence? evidence, out JobDefinition? job)
    {
        var targets = new Dictionary<string, Dictionary<string, SettlementDecision>>(StringComparer.Ordinal);

        var enoughKinds = false;
        // The job and the confirmed-kinds check are read in one snapshot so they agree; when no
        // transaction is supplied, a local deferred one is opened and disposed within the lambda.
        job = ReadSnapshot<JobDefinition?>((connection, transaction) =>
        {
            using var local = transaction is null ? connection.BeginTransaction(deferred: true) : null;
            var snapshot = transaction ?? local!;
            enoughKinds = HasConfirmedDocumentKinds(connection, snapshot, jobId, 2);
            return ReadJob(snapshot, jobId);
        });
        if (job is null || !enoughKinds)
        {
            job = null;
            return targets;
        }

        var (examples, tuning) = ReadTypeHintSnapshot(jobId, 5000);
        // Refuses to open a new connection once the store's connections have been disposed.
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _connectionsDisposed) != 0, this);
        // A private, non-pooled, read-only connection with a deferred transaction gives the
        // receipt read and the document scan one consistent view, apart from the main connection.
        var readerBuilder = new SqliteConnectionStringBuilder(_snapshotReadConnectionString)
        {
            Mode = SqliteOpenMode.ReadOnly,
            Cache = SqliteCacheMode.Private,
            Pooling = false,
        };
        using var reader = new SqliteConnection(readerBuilder.ConnectionString);
        reader.Open();
        using var decideTransaction = reader.BeginTransaction(deferred: true);
        var (monitorId, receipts) = ReadTuningReceipts(reader, decideTransaction, jobId, tuning);
        using var command = reader.CreateCommand();
        command.Transaction = decideTransaction;
        command.CommandText = """
            SELECT document.batch_id, document.document_json FROM batch_documents AS document
            WHERE document.job_id = $jobId AND document.needs_review = 1 AND document.document_type_verified = 0
              AND document.workflow_state = 'active'
              AND NOT EXISTS(SELECT 1 FROM document_type_observations AS observation
                WHERE observation.job_id = $jobId AND observation.document_id = document.document_id
                  AND observation.verified_type IS NOT NULL)
            ORDER BY document.batch_id, document.position;
            """;
        command.Parameters.AddWithValue("$jobId", jobId);
        using var rows = command.ExecuteReader();
        while (rows.Read())
        {
            var documentJson = rows.GetString(1);
            var document = JsonSerializer.Deserialize<DocumentResult>(documentJson, _json);
            // The stored JSON is rechecked because the columns and the serialized document could
            // disagree; only documents whose own flags still show pending review and an unverified
            // type go on.
            if (document is null || !document.NeedsReview || document.DocumentTypeVerified)
            {
                continue;
            }

            // Null means learning cannot settle this document, so it is skipped.
            var settled = SettledByLearning(job, document, trusted, evidence, examples, tuning, out var receipt);
            if (settled is null)
            {
                continue;
            }

            // Sameness is judged by comparing JSON serialized with the same options, so any field
            // difference counts as a change.
            var unchanged = JsonSerializer.Serialize(settled, _json) == JsonSerializer.Serialize(document, _json);
            var batchId = rows.GetString(0);
            // An unchanged document is still targeted when a tuning receipt applies and the stored
            // receipt for that batch and document is missing, was adopted under another monitor,
            // or names another type.
            var preSettledReceiptOwed = unchanged
                && receipt is not null
                && monitorId is not null
                && (!receipts.TryGetValue((batchId, document.Id), out var awarded)
                    || awarded.AdoptedAt != monitorId || awarded.DocumentType != receipt);
            if (unchanged && !preSettledReceiptOwed)
            {
                SettlementUnchangedForTests?.Invoke();
                continue;
            }

            if (!targets.TryGetValue(batchId, out var documents))
            {
                targets[batchId] = documents = new(StringComparer.Ordinal);
            }

            // The decision keeps the ground-truth revision from this read, so WriteSettlements can
            // pass over a document that was confirmed in the meantime.
            documents[document.Id] = new SettlementDecision(
                GroundTruthRevision(document), settled, receipt, tuning, unchanged);
        }

        return targets;
    }

    /// <summary>
    /// Writes one slice in a single transaction on the main connection. It returns how many
    /// documents that were pending review in the read batch have needs_review = 0 after the save.
    /// </summary>
    private int WriteSettlements(string jobId, string batchId, IReadOnlyCollection<string> slice,
        IReadOnlyDictionary<string, SettlementDecision> decisions)
    {
        using var transaction = _connection.BeginTransaction();

        var operatorTyped = new HashSet<string>(StringComparer.Ordinal);
        // Documents with a verified observation are excluded here even if they passed the earlier
        // filter. The slice ids go in as a JSON array that json_each expands.
        using (var feedback = _connection.CreateCommand())
        {
            feedback.Transaction = transaction;
            feedback.CommandText = """
                SELECT document_id FROM document_type_observations
                WHERE job_id = $jobId AND verified_type IS NOT NULL AND document_id IN (SELECT value FROM json_each($documents));
                """;
            feedback.Parameters.AddWithValue("$jobId", jobId);
            feedback.Parameters.AddWithValue("$documents", JsonSerializer.Serialize(slice, _json));
            using var reader = feedback.ExecuteReader();
            while (reader.Read())
            {
                operatorTyped.Add(reader.GetString(0));
            }
        }

        GatePhases.MarkCurrent("operator-typed");
        var candidates = slice.Where(id => !operatorTyped.Contains(id)).ToHashSet(StringComparer.Ordinal);
        if (candidates.Count == 0)
        {
            return 0;
        }

        // A null batch ends the slice with 0, and the transaction is disposed without commit.
        var batch = ReadBatchForCorrections(transaction, jobId, batchId, candidates, out var readPartially, out _);
        GatePhases.MarkCurrent("read-batch-rest");
        if (batch is null)
        {
            return 0;
        }

        GatePhases.NoteCurrent("batch_documents", batch.Documents.Count);
        var touched = new HashSet<string>(StringComparer.Ordinal);
        var tuningRecorded = false;
        var documents = batch.Documents.Select(document =>
        {
            // Documents outside the candidates, or no longer review-pending and unverified, pass
            // through as read.
            if (!candidates.Contains(document.Id) || !document.NeedsReview || document.DocumentTypeVerified)
            {
                return document;
            }

            // Indexing throws KeyNotFoundException for a candidate without a decision.
            var decision = decisions[document.Id];
            if (GroundTruthRevision(document) != decision.Revision)
            {
                // A confirmation landed while this batch was being scored.
                return document;
            }

            // The tuning use is recorded before the Unchanged check, so a receipt-only decision
            // still writes its receipt while leaving the document as it is.
            if (decision.TuningUse is { } use)
            {
                RecordTypeTuningUse(transaction, jobId, batchId, document.Id, use, decision.Tuning);
                tuningRecorded = true;
            }

            if (decision.Unchanged)
            {
                return document;
            }

            touched.Add(document.Id);
            return decision.Next;
        }).ToList();
        // With no documents to save, the transaction is committed only to keep recorded tuning
        // receipts, and never for a deleted job; otherwise disposal rolls it back.
        if (touched.Count == 0)
        {
            if (tuningRecorded && !IsDeletedJob(transaction, jobId))
            {
                transaction.Commit();
            }

            GatePhases.MarkCurrent("receipts");
            return 0;
        }

        SettlementWritesForTests?.Invoke(touched.Count);
        // The waiting set is taken from the documents as read, before settlement, so the count
        // below includes documents this save takes out of review.
        var waiting = batch.Documents.Where(item => item.NeedsReview).Select(item => item.Id).ToHashSet(StringComparer.Ordinal);
        var settledUpdate = batch with { Documents = documents };
        // When readPartially is set, the ids of non-candidate documents in the read batch are
        // passed to SaveBatch as untouched.
        IReadOnlyCollection<string>? untouchedIds = readPartially ? [.. batch.Documents
            .Where(item => !candidates.Contains(item.Id)).Select(item => item.Id)] : null;
        SaveBatch(transaction, jobId, settledUpdate, touched, null, untouchedIds, false, null, false);

        NoteOwedResettle(jobId, batchId, touched);
        GatePhases.MarkCurrent("save-rest");
        using var left = _connection.CreateCommand();
        left.Transaction = transaction;
        left.CommandText = "SELECT COUNT(*) FROM batch_documents WHERE batch_id = $batch AND needs_review = 0 AND document_id IN (SELECT value FROM json_each($waiting));";
        left.Parameters.AddWithValue("$batch", batchId);
        left.Parameters.AddWithValue("$waiting", JsonSerializer.Serialize(waiting, _json));
        // Counted inside the open transaction, so it sees this save before commit. For example, 5
        // waiting documents of which 2 were settled out of review and none otherwise changed gives
        // 2.
        var confirmedUnchanged = Convert.ToInt32(left.ExecuteScalar(), CultureInfo.InvariantCulture);
        GatePhases.MarkCurrent("left-count");
        transaction.Commit();
        return confirmedUnchanged;
    }
}
