/*
 * Removes a document type from a job and separately records which type-evidence lessons a job
 * adopts or retires. PreviewDocumentTypeRemoval and RemoveDocumentType both build a
 * TypeRemovalPlan inside a transaction while holding the learning start gate. The removal then
 * retires the type's learning, drops it from the export setup, saves the job without it and writes
 * one document_type_removal_pending row per document to unfile, all in one commit. Unfiling then
 * drains those rows in chunks of up to 250 documents from one batch, each chunk in its own
 * transaction: first on the caller's thread for a time budget, then as queued background work.
 * Because that table is the only shared record of what is left, ResumeDocumentTypeRemovals can
 * restart unfinished work in a new process.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using SkiaSharp;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore
{
    /// <summary>
    /// Compares the measured verdicts with the job's stored states and collects state changes. An
    /// in-force verdict that is not already adopted becomes adopted. An adopted pair that is out of
    /// force, or missing from the measurement, becomes retired, with the limits for inherited
    /// lessons noted below. The changes are written in one transaction and then logged.
    /// </summary>
    private void RecordTypeEvidence(
        string jobId, TypeEvidenceMeasurement measurement, TimeSpan took)
    {
        using var _ = Enter(nameof(RecordTypeEvidence));
        var before = TypeEvidenceStates(jobId);
        // Lookup used to find adopted pairs the measurement no longer mentions. ToDictionary
        // throws if two verdicts share the same (Signal, DocumentType) pair.
        var byKey = measurement.Verdicts.ToDictionary(
            verdict => (verdict.Signal, verdict.DocumentType), verdict => verdict);
        var changes = new List<(TypeEvidenceVerdict? Verdict, string Signal, string DocumentType, string State)>();
        // Lessons this job inherited stay adopted unless they are shown to do harm on this job's
        // own confirmed documents.
        var inheritedLifeLines = InheritedLessonKeys(
            _connection, transaction: null, "job_type_evidence_tuning", "signal", "document_type", jobId);
        foreach (var verdict in measurement.Verdicts)
        {
            // State is null for a pair with no recorded row. An in-force verdict for a new pair is
            // therefore adopted, and an out-of-force one is ignored.
            var state = before.GetValueOrDefault((verdict.Signal, verdict.DocumentType));
            if (verdict.InForce && state != "adopted")
                changes.Add((verdict, verdict.Signal, verdict.DocumentType, "adopted"));
            // An inherited line is retired only when it turns more answers wrong than it puts right.
            else if (!verdict.InForce && state == "adopted"
                && (!inheritedLifeLines.Contains((verdict.Signal, verdict.DocumentType))
                    || JobTemplates.InheritedLessonHarms(verdict.TurnedWrong, verdict.PutRight)))
                changes.Add((verdict, verdict.Signal, verdict.DocumentType, "retired"));
        }
        // A pair that is still adopted but has no verdict this time is retired with a null
        // verdict. Its row then carries zero counts and the fixed summary. Inherited pairs are
        // left alone here, because there is no evidence of harm.
        foreach (var ((signal, type), state) in before)
            if (state == "adopted" && !byKey.ContainsKey((signal, type))
                && !inheritedLifeLines.Contains((signal, type)))
                changes.Add((null, signal, type, "retired"));

        // When nothing changed, no transaction is opened and nothing is written.
        if (changes.Count > 0)
        {
            using var transaction = _connection.BeginTransaction();
            foreach (var change in changes)
            {
                using var command = _connection.CreateCommand();
                command.Transaction = transaction;
                // Each change is a new row, not an update. An insert that collides with an
                // existing row under the table's constraints is skipped silently, and the rest of
                // the transaction still commits.
                command.CommandText = """
                    INSERT INTO job_type_evidence_tuning(job_id, signal, document_type, adopted_at, state, field_name,
                        answers_measured, put_right, turned_wrong, other_changes, summary)
                    VALUES($job, $signal, $type, $at, $state, $field, $answers, $right, $wrong, $other, $summary)
                    ON CONFLICT DO NOTHING;
                    """;
                command.Parameters.AddWithValue("$job", jobId);
                command.Parameters.AddWithValue("$signal", change.Signal);
                command.Parameters.AddWithValue("$type", change.DocumentType);
                // adopted_at is a UTC round-trip ISO 8601 string formatted with the invariant
                // culture, so it sorts and parses the same way on every machine.
                command.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
                command.Parameters.AddWithValue("$state", change.State);
                // A retirement without a verdict stores NULL for the field and 0 for every count.
                command.Parameters.AddWithValue("$field", (object?)change.Verdict?.Field ?? DBNull.Value);
                command.Parameters.AddWithValue("$answers", change.Verdict?.Answers ?? 0);
                command.Parameters.AddWithValue("$right", change.Verdict?.PutRight ?? 0);
                command.Parameters.AddWithValue("$wrong", change.Verdict?.TurnedWrong ?? 0);
                command.Parameters.AddWithValue("$other", change.Verdict?.OtherChanges ?? 0);
                // Example: 40 confirmed documents, PutRight 5, TurnedWrong 1, OtherChanges 2,
                // Answers 30 gives "Replayed on 40 confirmed documents … 5 changed answers put
                // right, 1 turned wrong, 2 swapped one wrong type for another, of 30 it named this
                // type for." followed by the held-back counts.
                command.Parameters.AddWithValue(
                    "$summary",
                    change.Verdict == null
                        ? "It no longer answers for this type on the job's confirmed documents."
                        : $"Replayed on {measurement.ConfirmedDocuments} confirmed documents in the order they were confirmed: {change.Verdict.PutRight} changed answers put right, {change.Verdict.TurnedWrong} turned wrong, {change.Verdict.OtherChanges} "
                          + $"swapped one wrong type for another, of {change.Verdict.Answers} it named this type for. "
                          + $"On senders it never saw: {change.Verdict.HeldBackPutRight} put right, "
                          + $"{change.Verdict.HeldBackTurnedWrong} turned wrong.");
                command.ExecuteNonQuery();
            }
            transaction.Commit();
        }
        // Logging runs only after the commit, so each logged change has been written.
        foreach (var change in changes)
        {
            EngineLog.Write($"Type evidence job={EngineLogTerm.Word(jobId)} signal={EngineLogTerm.Word(change.Signal)} "
                + $"type={EngineLogTerm.Word(change.DocumentType)} state={EngineLogTerm.Word(change.State)} "
                + $"put_right={change.Verdict?.PutRight ?? 0} turned_wrong={change.Verdict?.TurnedWrong ?? 0} "
                + $"other_changes={change.Verdict?.OtherChanges ?? 0} answers={change.Verdict?.Answers ?? 0} "
                + $"confirmed={measurement.ConfirmedDocuments} field={EngineLogTerm.Word(change.Verdict?.Field ?? "none")}");
        }
        // Measurements that changed nothing are logged only when they were slow.
        if (changes.Count > 0 || took > TimeSpan.FromSeconds(2))
            EngineLog.Write($"Type evidence measured job={EngineLogTerm.Word(jobId)} confirmed={measurement.ConfirmedDocuments} in_force={measurement.Verdicts.Count(verdict => verdict.InForce)} combined_put_right={measurement.CombinedPutRight} combined_turned_wrong={measurement.CombinedTurnedWrong} took={took}");
    }
    /// <summary>
    /// How long RemoveDocumentType keeps unfiling on the caller's thread before it hands the rest
    /// to background work. The budget is checked before each chunk, so the last chunk can run past
    /// it.
    /// </summary>
    internal static TimeSpan TypeRemovalForegroundBudget { get; set; } = TimeSpan.FromSeconds(2);

    /// <summary>
    /// What removing a type will do, worked out inside the removal's transaction: the type's
    /// documents (whose learning retires), the active ones not yet exported by batch (which are
    /// unfiled and move to Review), and the counts the operator confirms. A type whose name
    /// another type shares is blocked, as for Reset learning: its name-keyed learning would
    /// reach the other type.
    /// </summary>
    private TypeRemovalPlan PlanTypeRemoval(SqliteTransaction transaction, JobDefinition job,
        JobDocumentTypeDefinition type)
    {
        // The type's documents are selected by both id and name. This set also decides which
        // learning evidence RetireRemovedTypeLearning retires.
        var documents = SelectTypeDocuments(transaction, job.Id, type.Id, type.Name);
        var activeByBatch = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        // confirmed counts every active document with a verified type, exported or not. toRepick
        // counts only the unexported ones among them. withValues counts unexported documents with
        // at least one verified field value.
        int toReview = 0, exported = 0, confirmed = 0, toRepick = 0, withValues = 0;
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            // json_each expands the JSON array of document ids, so one parameter carries the whole
            // set. Only active documents of this job are read. Columns 2 to 4 come back as
            // integers (0 or 1).
            command.CommandText = """
                SELECT d.batch_id, d.document_id, COALESCE(d.document_type_verified, 0),
                       EXISTS (SELECT 1 FROM document_exports e
                               WHERE e.batch_id = d.batch_id AND e.document_id = d.document_id),
                       EXISTS (SELECT 1 FROM field_value_observations o
                               WHERE o.job_id = d.job_id AND o.document_id = d.document_id
                                 AND o.verified_value IS NOT NULL)
                FROM batch_documents d
                WHERE d.job_id = $job AND d.workflow_state = 'active'
                  AND d.document_id IN (SELECT value FROM json_each($documents));
                """;
            command.Parameters.AddWithValue("$job", job.Id);
            command.Parameters.AddWithValue("$documents", JsonSerializer.Serialize(documents));
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var typeConfirmed = reader.GetInt64(2) != 0;
                if (typeConfirmed) confirmed++;
                // An exported document keeps its type: what left the job is not filed again.
                if (reader.GetInt64(3) != 0)
                {
                    exported++;
                    continue;
                }
                toReview++;
                if (typeConfirmed) toRepick++;
                if (reader.GetInt64(4) != 0) withValues++;
                // Only documents that were not exported are grouped by batch. Example: d1 and d2
                // in batch A, d3 in batch B and an exported d4 in B give {A:{d1,d2}, B:{d3}}, with
                // toReview 3 and exported 1.
                if (!activeByBatch.TryGetValue(reader.GetString(0), out var batch))
                    activeByBatch[reader.GetString(0)] = batch = new HashSet<string>(StringComparer.Ordinal);
                batch.Add(reader.GetString(1));
            }
        }
        // The impact also records whether this is the job's last type (exactly one type left).
        // SharedTypeNameReason supplies a blocked reason when another type shares the name;
        // RemoveDocumentType refuses to continue in that case.
        return new TypeRemovalPlan(
            new DocumentTypeRemovalImpact(type.Id, type.Name, job.SchemaVersion, toReview, exported, confirmed,
                job.DocumentTypes.Count == 1, SharedTypeNameReason(job, type), toRepick, withValues),
            documents, activeByBatch);
    }

    /// <summary>
    /// Retires what the removed type taught, under type-removal resets: its documents' type
    /// answers, each field's answers and its tables, and the suggestions, routes and learned rows
    /// built on them.
    /// </summary>
    private void RetireRemovedTypeLearning(SqliteTransaction transaction, JobDefinition job,
        JobDocumentTypeDefinition type, HashSet<string> documents)
    {
        // One timestamp is shared by every reset row written for this removal.
        var now = DateTimeOffset.UtcNow.ToString("O");
        // One reset covers the type answers. The loop below adds one reset per field, so each
        // field's retired evidence is tied to its own reset id.
        var resetId = InsertTypeRemovalReset("document-type", null, transaction, job, type, now);
        RetireSelectedLearningEvidence(transaction, resetId, job.Id, "document-type", "", documents);
        foreach (var field in type.Fields)
        {
            // A kind of "line-items" is matched ignoring case. Every other kind is treated as a
            // plain field, and only plain fields pass their definition into the reset and into
            // Forget.
            var scope = field.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase) ? "line-items" : "field";
            var fieldReset = InsertTypeRemovalReset(scope, scope == "field" ? field : null, transaction, job, type, now);
            RetireSelectedLearningEvidence(transaction, fieldReset, job.Id, scope, field.Name, documents);
            Forget(transaction, job.Id, scope, type, scope == "field" ? field : null);
        }
        // Suggestions and routes are retired for the whole type, not per field. That is why this
        // runs once after the loop.
        RetireLearningSuggestions(transaction, resetId, job.Id, type, "document-type", null, wholeType: true);
        RetireLearningRoutes(transaction, job.Id, type, "document-type", null, wholeType: true);
    }

    /// <summary>The export setup forgets the removed type: its filing rule, its route and its destination binding.</summary>
    private void RemoveTypeFromExportSetup(SqliteTransaction transaction, string jobId, string typeId)
    {
        // The settings are saved only when a filing rule or route names the type, so jobs that
        // never referenced it are not re-saved. The with-expressions copy the settings with only
        // the filtered lists replaced.
        if (ReadExportSettings(_connection, transaction, jobId) is { } settings
            && (settings.FilingPlan.Rules.Any(rule => rule.DocumentTypeId == typeId)
                || settings.TypeRoutes.Any(route => route.DocumentTypeId == typeId)))
        {
            SaveExportSettingsCore(transaction, settings with
            {
                FilingPlan = settings.FilingPlan with
                {
                    Rules = [.. settings.FilingPlan.Rules.Where(rule => rule.DocumentTypeId != typeId)],
                },
                TypeRoutes = [.. settings.TypeRoutes.Where(route => route.DocumentTypeId != typeId)],
            });
        }
        // The destination binding follows the same rule: it is rewritten only when one of its
        // bound types points at the removed type id.
        if (ReadJobDestinationBinding(transaction, jobId) is { } binding
            && binding.DocumentTypes.Any(bound => bound.LocalDocumentTypeId == typeId))
        {
            SaveJobDestinationBindingCore(transaction, binding with
            {
                DocumentTypes = [.. binding.DocumentTypes.Where(bound => bound.LocalDocumentTypeId != typeId)],
            });
        }
    }

    /// <summary>
    /// Unfiles one pending chunk of a removed type's documents in a batch. A document a person has
    /// since filed under a live type, or that carries another type than the one removed, stays.
    /// </summary>
    private int UnfileRemovalChunk(SqliteTransaction transaction, JobDefinition job, string batchId,
        IReadOnlyList<string> documentIds, IReadOnlyDictionary<string, string> documentTypeIds)
    {
        // Returns how many documents were actually unfiled, which can be fewer than
        // documentIds.Count. The caller still clears every id in the chunk from the pending rows.
        var unfiled = 0;
        foreach (var documentId in documentIds)
        {
            // Documents that are no longer active are skipped. The row position is kept so the
            // settled document is written back at the same place.
            if (ReadActiveDocument(transaction, job.Id, batchId, documentId) is not { Document: { } document, ActiveRowPosition: var position })
                continue;
            // A document is left alone if it resolves to a type still in the job, or if it has a
            // non-empty type id that differs from the removed type id recorded for it. A document
            // with an empty type id is still unfiled.
            if (TypeOf(job, document) is not null
                || document.DocumentTypeId is { Length: > 0 } typeId && typeId != documentTypeIds.GetValueOrDefault(documentId))
                continue;
            WriteSettledDocument(transaction, job, job.Id, batchId, documentId,
                SettleStored(job, UnfileRemovedTypeDocument(document), position));
            unfiled++;
        }
        return unfiled;
    }

    // The job a type is removed from, read inside the removal's transaction.
    private JobDefinition ReadJobForTypeRemoval(SqliteTransaction transaction, string jobId) =>
        ReadJob(transaction, jobId) ?? throw new InvalidDataException("That job no longer exists.");

    /// <summary>
    /// Works out the same plan the removal would, but in a deferred transaction that is disposed
    /// without a commit, so nothing is written. The impact includes job.SchemaVersion.
    /// RemoveDocumentType refuses a request whose ExpectedSchemaVersion no longer matches the job.
    /// </summary>
    internal DocumentTypeRemovalImpact PreviewDocumentTypeRemoval(string jobId, string typeId)
    {
        lock (_learningStartGate)
        {
            using var _ = Enter(nameof(PreviewDocumentTypeRemoval));
            using var transaction = _connection.BeginTransaction(deferred: true);
            var job = ReadJobForTypeRemoval(transaction, jobId);
            var type = job.DocumentTypes.SingleOrDefault(value => value.Id == typeId)
                ?? throw new InvalidDataException("That document type is no longer in this job.");
            return PlanTypeRemoval(transaction, job, type).Impact;
        }
    }

    /// <summary>
    /// Runs in two stages. Under the learning start gate, one transaction takes the type out of the
    /// job and records every document still to unfile. Outside the gate, the documents are unfiled
    /// in chunks, and whatever is left after the foreground budget is queued for background work.
    /// </summary>
    internal DocumentTypeRemovalResult RemoveDocumentType(
        string jobId, DocumentTypeRemovalRequest request)
    {
        if (!request.Confirmed)
            throw new InvalidDataException("Confirm Remove type before continuing.");
        var clock = Stopwatch.StartNew();
        DocumentTypeRemovalResult result;
        // Removal holds the learning start gate, so no learning session starts while the type
        // and its learning are being taken out of the job.
        lock (_learningStartGate)
        {
            // Interrupted learning sessions are recovered before the removal's transaction begins.
            RecoverInterruptedLearningSessions();
            using var _ = Enter(nameof(RemoveDocumentType));
            EnsureTableRuleSchema();
            using var transaction = _connection.BeginTransaction();
            phase("gate");
            var job = ReadJobForTypeRemoval(transaction, jobId);
            // If the job was saved after the operator previewed, the confirmed counts may be
            // stale, so the removal stops and asks for a new preview.
            if (job.SchemaVersion != request.ExpectedSchemaVersion)
                throw new InvalidDataException("The job setup changed. Open Remove type again and check what it will do.");
            var type = job.DocumentTypes.SingleOrDefault(value => value.Id == request.TypeId)
                ?? throw new InvalidDataException("That document type is no longer in this job.");

            // The plan is rebuilt inside this transaction, so what gets retired and queued matches
            // the data at commit time, not at preview time.
            var plan = PlanTypeRemoval(transaction, job, type);
            if (plan.Impact.BlockedReason is { } blockReason)
                throw new InvalidDataException(blockReason);
            phase("plan");
            RetireRemovedTypeLearning(transaction, job, type, plan.Documents);
            phase("retire");
            RemoveTypeFromExportSetup(transaction, jobId, type.Id);
            // Earlier removed entries with the same id, or with a name SameTypeName treats as
            // equal, are dropped before this one is appended. The list then holds one entry for
            // this id and name, with the name trimmed.
            var removed = (job.RemovedDocumentTypes ?? Array.Empty<RemovedDocumentType>())
                .Where(entry => entry.Id != type.Id
                    && !SameTypeName(entry.Name, type.Name))
                .Append(new RemovedDocumentType(type.Id, type.Name.Trim(), DateTimeOffset.UtcNow))
                .ToList();
            // The job setup is saved before any document is unfiled; unfiling continues in
            // chunks after the commit.
            var saved = SaveJobCore(
                transaction, job with { DocumentTypes = [.. job.DocumentTypes.Where(value => value.Id != type.Id)] },
                $"document-type-removed:{type.Id}", removed);
            // The pending rows are written in the same commit as the job save. If the process
            // stops after the commit, ResumeDocumentTypeRemovals can still find the documents left
            // to unfile.
            RecordPendingUnfiling(transaction, jobId, type.Id, plan.ActiveByBatch);
            MarkLayoutEvidenceDirty(transaction, jobId, "", true, true);
            BumpSuggestionEvidenceRevision(transaction, jobId);
            // After this commit the type is gone from the job, even though its documents may not
            // be unfiled yet.
            transaction.Commit();
            phase("commit");
            result = new DocumentTypeRemovalResult(saved, plan.Impact);
        }
        var remaining = 0;
        try
        {
            // The foreground pass runs outside the gate, each chunk in its own transaction, until
            // the budget is spent or nothing is pending.
            ContinueDocumentTypeRemoval(
                jobId, budget: TypeRemovalForegroundBudget, forOperator: true);
            remaining = PendingUnfilingCount(jobId);
        }
        catch (Exception failure) when (failure is not OutOfMemoryException)
        {
            EngineFailureLog.Handled(EngineFailureSite.TypeRemovalUnfiling, failure);
            try { remaining = PendingUnfilingCount(jobId); }
            catch (Exception countFailure) when (countFailure is not OutOfMemoryException)
            { remaining = 1; }
        }
        if (remaining > 0)
            QueueDocumentTypeRemovalContinuation(jobId);
        // DocumentsStillMoving counts pending rows, not batches.
        result = result with { DocumentsStillMoving = remaining };
        phase("unfile");
        // The remaining follow-up work is queued rather than awaited, so the operator gets the
        // result without waiting for it.
        QueueLayoutCatchUpForConfirmation(jobId);
        FieldEvidenceChanged?.Invoke(jobId);
        QueueScalarRecipeRecheck(jobId);
        phase("queued");
        return result;

        // Reports the elapsed milliseconds at each named step when the test hook is set; otherwise
        // it does nothing.
        void phase(string name) => TypeRemovalPhaseForTests?.Invoke(name, clock.ElapsedMilliseconds);
    }

    internal Action<string, long>? TypeRemovalPhaseForTests { get; set; }

    /// <summary>
    /// Unfiles pending chunks until the store is closing, the budget is spent, maxChunks is reached
    /// or nothing is pending. Returns the number of documents unfiled, not the number of rows
    /// cleared.
    /// </summary>
    internal int ContinueDocumentTypeRemoval(
        string jobId, TimeSpan? budget = null, int? maxChunks = null,
        IReadOnlyCollection<string>? skippedBatches = null,
        Action<string>? chunkStarted = null,
        bool forOperator = false)
    {
        int unfiled = 0, chunks = 0;
        var clock = Stopwatch.StartNew();
        // chunks++ is evaluated only when maxChunks is set. With maxChunks 1, the first test is 0
        // < 1, which runs one chunk; the second is 1 < 1, which stops the loop.
        while (!_closing && (budget == null || clock.Elapsed < budget)
               && (maxChunks == null || chunks++ < maxChunks))
        {
            // The next batch is warmed before the chunk's transaction is taken.
            using var _ = EnterWarmed(
                jobId,
                NextPendingUnfilingBatchOutsideGate(jobId, skippedBatches),
                () => Enter(nameof(ContinueDocumentTypeRemoval)), forOperator,
                skipWarm: true);
            var gateClock = Stopwatch.StartNew();
            using var transaction = _connection.BeginTransaction();
            // The next chunk is read again inside this chunk's own transaction, so the rows it
            // unfiles and deletes are the rows it read.
            var next = NextPendingUnfiling(transaction, jobId, skippedBatches);
            // Nothing left outside the skipped batches: the empty transaction is committed and the
            // loop ends.
            if (next == null) { transaction.Commit(); break; }
            // Reported before any work, so a caller that catches an exception knows which batch
            // the chunk was on.
            chunkStarted?.Invoke(next.Value.BatchId);
            var job = ReadJob(transaction, jobId);
            // If the job no longer exists, nothing is unfiled, but the chunk's pending rows are
            // still deleted below.
            var done = job == null ? 0 : UnfileRemovalChunk(
                transaction, job, next.Value.BatchId, next.Value.DocumentIds, next.Value.DocumentTypeIds);
            unfiled += done;
            // Every id in the chunk is cleared, including documents UnfileRemovalChunk skipped, so
            // skipped documents are not picked again.
            using (var delete = _connection.CreateCommand())
            {
                delete.Transaction = transaction;
                delete.CommandText = """
                    DELETE FROM document_type_removal_pending
                    WHERE job_id=$job AND batch_id=$batch AND document_id IN (SELECT value FROM json_each($documents));
                    """;
                delete.Parameters.AddWithValue("$job", jobId);
                delete.Parameters.AddWithValue("$batch", next.Value.BatchId);
                delete.Parameters.AddWithValue("$documents", JsonSerializer.Serialize(next.Value.DocumentIds));
                delete.ExecuteNonQuery();
            }
            transaction.Commit();
            TypeRemovalChunkForTests?.Invoke(next.Value.DocumentIds.Count, gateClock.ElapsedMilliseconds);
            // Automatic reading is requested only when documents were actually unfiled and the job
            // still has types to read them into.
            if (done > 0 && job?.DocumentTypes is { Count: > 0 })
                AutomaticReadWanted?.Invoke(jobId);
        }
        return unfiled;
    }

    /// <summary>
    /// Counts pending rows, not batches. Rows in skipped batches are left out; a null skip list is
    /// sent as an empty JSON array, so nothing is excluded.
    /// </summary>
    private int PendingUnfilingCount(
        string jobId, IReadOnlyCollection<string>? skippedBatches = null)
    {
        using var _ = Enter(nameof(PendingUnfilingCount));
        using var command = _connection.CreateCommand();
        command.CommandText = """
            SELECT COUNT(*) FROM document_type_removal_pending
            WHERE job_id=$job AND batch_id NOT IN (SELECT value FROM json_each($skipped));
            """;
        command.Parameters.AddWithValue("$job", jobId);
        command.Parameters.AddWithValue("$skipped", JsonSerializer.Serialize(
            skippedBatches ?? Array.Empty<string>()));
        return Convert.ToInt32(command.ExecuteScalar());
    }
    /// <summary>
    /// The pause before the next background round after a failed chunk. Successful chunks go
    /// straight on without it.
    /// </summary>
    internal static TimeSpan TypeRemovalRetryDelay { get; set; } = TimeSpan.FromSeconds(2);

    internal Action<int, long>? TypeRemovalChunkForTests { get; set; }

    // Resumes every removal that still has documents pending, such as one that outlived the
    // previous process.
    internal void ResumeDocumentTypeRemovals()
    {
        // The job ids are gathered first, so the reader and the Enter scope are released before
        // any background work is queued.
        var jobs = new List<string>();
        using (var _ = Enter(nameof(ResumeDocumentTypeRemovals)))
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "SELECT DISTINCT job_id FROM document_type_removal_pending;";
            using var reader = command.ExecuteReader();
            while (reader.Read()) jobs.Add(reader.GetString(0));
        }
        foreach (var jobId in jobs) QueueDocumentTypeRemovalContinuation(jobId);
    }

    /// <summary>
    /// Queues a background loop that runs one chunk per round until only rows in skipped batches
    /// are left, the store closes, or three chunks in a row fail before naming a batch.
    /// </summary>
    private void QueueDocumentTypeRemovalContinuation(string jobId)
    {
        // Each chunk is its own transaction.
        QueueTypeRemovalBackgroundWork(jobId, "unfiling", async () =>
        {
            // A batch that keeps failing is set aside after three failures so the other batches
            // carry on; its rows stay pending.
            var failures = new Dictionary<string, int>(StringComparer.Ordinal);
            var skipped = new HashSet<string>(StringComparer.Ordinal);
            var unstarted = 0;
            // The loop ends when every remaining row is in a skipped batch. Those rows stay in the
            // table for a later resume.
            while (!_closing && PendingUnfilingCount(jobId, skipped) > 0)
            {
                // Give way to the operator's foreground work for up to ten seconds.
                var waited = 0;
                while ((JobOperations?.HasForegroundOperations ?? false) && waited++ < 100 && !_closing)
                    await Task.Delay(100);
                string? batchId = null;
                try
                {
                    // One chunk per round, so the wait for foreground work is checked again
                    // between chunks.
                    ContinueDocumentTypeRemoval(
                        jobId, maxChunks: 1, skippedBatches: skipped,
                        chunkStarted: id => batchId = id);
                    // A success clears that batch's failure count and the unstarted count, so only
                    // consecutive failures lead to a batch being skipped.
                    if (batchId != null) failures.Remove(batchId);
                    unstarted = 0;
                    continue;
                }
                catch (Exception failure) when (failure is not OutOfMemoryException
                    and not ObjectDisposedException and not JobOperationClosedException)
                {
                    EngineFailureLog.Handled(EngineFailureSite.TypeRemovalUnfiling, failure);
                    // A chunk that never started names no batch, so it cannot be skipped by
                    // name: a few round trips is the bound. One that started names the batch
                    // it failed on, and that batch is set aside after three rounds.
                    if (batchId == null)
                    {
                        if (++unstarted >= 3) break;
                    }
                    else if ((failures[batchId] = failures.GetValueOrDefault(batchId) + 1) >= 3)
                    {
                        // Example: a batch that fails three rounds in a row reaches a count of 3
                        // here. It is then skipped by both NextPendingUnfiling and
                        // PendingUnfilingCount for the rest of this loop.
                        skipped.Add(batchId);
                    }
                }
                // Reached only after a failure; a successful round goes straight to the next one.
                if (!_closing) await Task.Delay(TypeRemovalRetryDelay);
            }
        });
    }

    // Re-reads the job's scalar recipe fields in the background after the type is removed.
    private void QueueScalarRecipeRecheck(string jobId)
    {
        // The delegate runs synchronously inside Task.Run and returns a completed task.
        QueueTypeRemovalBackgroundWork(jobId, "recipe-re-check", () =>
        {
            RefreshScalarRecipeReadings(jobId, null, null);
            return Task.CompletedTask;
        });
    }

    /// <summary>
    /// Runs work on the thread pool while holding an update activity, which is disposed once the
    /// work ends. If the activity cannot be entered because update preparation holds it, the work
    /// is not queued at all, and any pending rows wait for a later resume.
    /// </summary>
    private void QueueTypeRemovalBackgroundWork(
        string jobId, string what, Func<Task> work)
    {
        IDisposable? updateActivity;
        try { updateActivity = JobOperations?.EnterUpdateActivity(); }
        catch (UpdatePreparationHeldException) { return; }

        // Fire and forget: other failures are logged, but out-of-memory, disposed-object and
        // closed-operation exceptions are not caught here.
        _ = Task.Run(async () =>
        {
            try { await work(); }
            catch (Exception failure) when (failure is not OutOfMemoryException
                and not ObjectDisposedException and not JobOperationClosedException)
            {
                EngineFailureLog.Handled(EngineFailureSite.TypeRemovalUnfiling, failure);
            }
            finally { updateActivity?.Dispose(); }
        });
    }

    /// <summary>
    /// One command is reused for every batch, with only the batch and document parameters changed.
    /// INSERT OR IGNORE keeps any row that is already pending instead of failing the removal.
    /// </summary>
    private void RecordPendingUnfiling(
        SqliteTransaction transaction, string jobId,
        string typeId, IReadOnlyDictionary<string, HashSet<string>> activeByBatch)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT OR IGNORE INTO document_type_removal_pending(job_id,batch_id,document_id,type_id)
            SELECT $job, $batch, value, $type FROM json_each($documents);
            """;
        command.Parameters.AddWithValue("$job", jobId);
        command.Parameters.AddWithValue("$type", typeId);
        var batch = command.Parameters.Add("$batch", SqliteType.Text);
        var documents = command.Parameters.Add("$documents", SqliteType.Text);
        foreach (var (batchId, documentIds) in activeByBatch)
        {
            batch.Value = batchId;
            documents.Value = JsonSerializer.Serialize(documentIds);
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Picks the smallest batch id, by string order, that is not skipped, and returns up to 250 of
    /// its pending documents in document_id order. Returns null when none are left. Example: 600
    /// pending documents in one batch are drained as 250, 250 and 100.
    /// </summary>
    private (string BatchId, IReadOnlyList<string> DocumentIds,
        IReadOnlyDictionary<string, string> DocumentTypeIds)? NextPendingUnfiling(
        SqliteTransaction transaction, string jobId,
        IReadOnlyCollection<string>? skippedBatches = null)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT batch_id, document_id, type_id FROM document_type_removal_pending
            WHERE job_id=$job AND batch_id=(SELECT MIN(batch_id) FROM document_type_removal_pending
                WHERE job_id=$job AND batch_id NOT IN (SELECT value FROM json_each($skipped)))
            ORDER BY document_id LIMIT $limit;
            """;
        command.Parameters.AddWithValue("$job", jobId);
        command.Parameters.AddWithValue("$skipped", JsonSerializer.Serialize(
            skippedBatches ?? Array.Empty<string>()));
        command.Parameters.AddWithValue("$limit", 250);
        using var reader = command.ExecuteReader();
        string? batchId = null;
        var documentIds = new List<string>();
        var documentTypeIds = new Dictionary<string, string>(StringComparer.Ordinal);
        while (reader.Read())
        {
            batchId = reader.GetString(0);
            documentIds.Add(reader.GetString(1));
            // Each document maps to the type id stored when it was queued. UnfileRemovalChunk
            // compares this against the document's current type.
            documentTypeIds[reader.GetString(1)] = reader.GetString(2);
        }
        return batchId == null ? null : (batchId, documentIds, documentTypeIds);
    }
}
