/*
 * Runs the store's deferred startup repairs and deletes documents at a person's request.
 * RunDeferredStartupRepairs opens a second store on the snapshot read database and plans which
 * batches to repair. It then walks them through ordered phases: type observations, type
 * verifications, settled-arithmetic resettles, field observations and verifications, and finally
 * marks. EachBatch reads each batch from the snapshot under its guard, passes the result to a
 * repair callback, and records a failing batch as skipped instead of stopping the run. Deletion
 * happens in one transaction: DeleteDocuments checks the job and the Autopilot rule, and
 * DeleteInTransaction moves each eligible row to 'deleted' and records what DeleteTeaching says
 * the delete teaches.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZaldaRen.CloudSemanticProtocol;
using ZaldaRen.SemanticReader;
using Microsoft.Data.Sqlite;
using SkiaSharp;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Returns at once when nothing is pending. StartupRepairsPending is cleared only after every
    /// phase completes, because the write sits after the try/finally. A cancellation or an escaping
    /// exception therefore leaves repairs pending for a later run.
    /// </summary>
    internal void RunDeferredStartupRepairs(CancellationToken cancellationToken)
    {
        if (!StartupRepairsPending) return;
        // Kept in a field so RepairTypeObservations can check for cancellation between slices,
        // inside callbacks that receive no token.
        _deferredRepairsStopping = cancellationToken;
        var clock = Stopwatch.StartNew();
        long phaseStarted = 0;
        // Logs the time since the previous phase mark, then moves the mark forward. For example,
        // phases ending at 120 ms and 450 ms log 120 and 330.
        void Timed(string phase)
        {
            EngineLog.Write($"Store deferred startup phase={EngineLogTerm.Word(phase)} elapsed_ms={clock.ElapsedMilliseconds - phaseStarted}");
            phaseStarted = clock.ElapsedMilliseconds;
        }
        _repairHeldMs = 0; _repairWaitedMs = 0; _repairLongestHoldMs = 0;
        // Every batch read in the phases below comes from this second store over the snapshot data
        // source, while the repair writes go through this store's RepairTurn calls. It is disposed
        // when the method returns.
        using var snapshot = new DocumentStore(_json, new SqliteConnectionStringBuilder(_snapshotReadConnectionString).DataSource, repairsOnOpen: true, readOnly: false, deferRepairs: true, hostFilingUse: _hostFilingUse, diagnostics: Diagnostics, companyTimeZone: CompanyTimeZone);
        // Boundary verifications run before planning, and the flag is cleared only once they have
        // finished, so a throw here retries them next time.
        if (_boundaryReplayDeferred)
        {
            BackfillBoundaryVerifications(work => RepairTurn(work, "boundary-verifications"));
            _boundaryReplayDeferred = false;
            Timed("boundary-verifications");
        }
        // Fresh per-run sets are created here; the finally block nulls them again whether the run
        // succeeds or fails.
        var knownBatches = snapshot.StoredBatchKeys();
        _startupSkippedBatches = new HashSet<string>();
        _startupLeftToLive = new HashSet<(string, string)>();
        var plan = PlanStartupRepairs(snapshot, knownBatches);
        var batches = plan.Repair;
        // Batches listed in plan.Partial count only the documents named for them, and every other
        // batch counts its stored document_count. For example, full batches of 10 and 5 plus a
        // partial batch naming 3 documents log 18.
        var documents = snapshot.StoredDocumentCount(batches.Where(batch => !plan.Partial.ContainsKey(batch.Item2)).ToList())
            + plan.Partial.Values.Sum(answers => (long)answers.Count);
        EngineLog.Write($"Store deferred startup plan batches={batches.Count} documents={documents} unchanged_batches={plan.Unchanged}");
        Timed("plan");
        try
        {
            // Each batch is read together with its stored type features and the journal head in
            // one transaction. When plan.Partial has an entry for the batch, only its listed
            // documents are read.
            EachBatch<TypeRepairRead>(snapshot, batches, cancellationToken, "type-observations",
                (reader, job, batch) => ReadForTypeRepair(reader, job, batch, plan.Partial.GetValueOrDefault(batch)),
                read => read.Result.Documents.Count,
                RepairTypeObservations);
            Timed("type-observations");
            // The planned answers are passed only when plan.Marks is set; otherwise the
            // verification backfill receives null.
            BackfillDocumentTypeVerifications(plan.Marks ? plan.Answers : null, work => RepairTurn(work, "type-verifications"));
            Timed("type-verifications");
            // StoredBatch can return null despite the suppression operator, and EachBatch then
            // skips the resettle for that batch.
            EachBatch<ProcessResult>(snapshot, batches, cancellationToken, "settled-arithmetic",
                (reader, job, batch) => reader.StoredBatch(batch, null, plan.Partial.GetValueOrDefault(batch))!, result => result.Documents.Count,
                ResettleIfStale);
            Timed("settled-arithmetic");
            RepairTurn(BackfillFieldValueObservations, "field-observations");
            BackfillFieldValueVerifications(plan.Marks ? plan.Answers : null, work => RepairTurn(work, "field-verifications"));
            Timed("field-observations-and-verifications");
            HashSet<string> skip;
            // The skipped set is copied under its lock, so the marks step works from a fixed set.
            // Batches that failed in any phase are excluded from marking.
            lock (_startupSkippedBatches) skip = [.. _startupSkippedBatches];
            MarkStartupRepaired(snapshot, plan!, skip);
            Timed("marks");
        }
        finally { _ownStartupWrites = null; _startupSkippedBatches = null; _startupLeftToLive = null; }
        Volatile.Write(ref _startupRepairsPending, false);
    }

    /// <summary>
    /// Sums the stored document_count of the given batches through json_each; only batch ids are
    /// matched, not job ids. An empty list returns 0 without a query, and COALESCE turns "no
    /// matching rows" into 0.
    /// </summary>
    private long StoredDocumentCount(List<(string JobId, string BatchId)> batches)
    {
        if (batches.Count == 0) return 0;
        using var guard = Enter("StoredDocumentCount");
        using var command = _connection.CreateCommand();
        command.CommandText = "SELECT COALESCE(SUM(document_count), 0) FROM batches WHERE batch_id IN (SELECT value FROM json_each($batches));";
        command.Parameters.AddWithValue("$batches", JsonSerializer.Serialize(batches.Select(batch => batch.BatchId)));
        return Convert.ToInt64(command.ExecuteScalar());
    }

    /// <summary>
    /// Returns every stored batch key in rowid order, and the repair phases visit batches in this
    /// same order.
    /// </summary>
    private List<(string JobId, string BatchId)> StoredBatchKeys()
    {
        using var guard = Enter("StoredBatchKeys");
        using var command = _connection.CreateCommand();
        command.CommandText = "SELECT job_id, batch_id FROM batches ORDER BY rowid;";
        using var reader = command.ExecuteReader();
        var keys = new List<(string JobId, string BatchId)>();
        while (reader.Read()) keys.Add((reader.GetString(0), reader.GetString(1)));
        return keys;
    }

    /// <summary>
    /// Convenience overload that reads whole batches, with no document filter, and counts their
    /// documents for the slow-batch log.
    /// </summary>
    private void EachBatch(DocumentStore snapshot, List<(string JobId, string BatchId)> batches, CancellationToken cancellationToken,
        string phase, Action<DocumentStore, string, ProcessResult> repair)
    {
        EachBatch(snapshot, batches, cancellationToken, phase, static (reader, _, batchId) => reader.StoredBatch(batchId)!,
            static result => result.Documents.Count, repair);
    }

    /// <summary>
    /// Runs one phase over all batches in order. A read returning null means there is nothing to
    /// repair. Most exceptions only mark the batch as skipped, so one bad batch does not stop the
    /// phase.
    /// </summary>
    private void EachBatch<T>(DocumentStore snapshot, List<(string JobId, string BatchId)> batches, CancellationToken cancellationToken,
        string phase, Func<DocumentStore, string, string, T> read, Func<T, int> documents, Action<DocumentStore, string, T> repair) where T : class
    {
        foreach (var (jobId, batchId) in batches)
        {
            // Checked before each batch. OperationCanceledException is excluded from the catch
            // below, so cancellation ends the whole run.
            cancellationToken.ThrowIfCancellationRequested();
            var started = Stopwatch.StartNew();
            T? result = null;
            try
            {
                // The snapshot guard is held only for the read; the repair callback runs after it
                // is released.
                using (snapshot.Enter("EachBatch"))
                    result = read(snapshot, jobId, batchId);
                if (result is not null) repair(snapshot, jobId, result);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException and not OperationCanceledException and not ObjectDisposedException)
            {
                // Out-of-memory, cancellation and disposal exceptions still propagate. Anything
                // else records this batch under the phase name, and the loop moves on.
                StartupBatchSkipped(phase, batchId, exception);
            }
            // Only batches taking at least one second are logged. A batch whose read returned null
            // or threw logs 0 documents.
            if (started.ElapsedMilliseconds >= 1000)
                EngineLog.Write($"Store deferred startup batch={EngineLogTerm.Word(batchId)} documents={(result is null ? 0 : documents(result))} elapsed_ms={started.ElapsedMilliseconds}");
            // The hook fires after every batch, including skipped ones and ones with nothing to
            // repair.
            Diagnostics.AfterStartupBatch?.Invoke(phase, batchId);
        }
    }

    /// <summary>
    /// Reads the batch's result_json inside a deferred transaction and returns null when there is
    /// no row or the column is not text. Without a filter, HydrateBatch fills the result, falling
    /// back to the bare deserialized result when it returns null. With a filter, only the listed
    /// documents are hydrated. The within callback runs in the same transaction, so its extra reads
    /// see the same database state as the batch.
    /// </summary>
    private ProcessResult? StoredBatch(string batchId, Action<SqliteTransaction>? within = null, IReadOnlyCollection<string>? only = null)
    {
        using var transaction = _connection.BeginTransaction(deferred: true);
        ProcessResult? result;
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "SELECT result_json FROM batches WHERE batch_id=$batchId;";
            command.Parameters.AddWithValue("$batchId", batchId);
            if (command.ExecuteScalar() is not string json) return null;
            result = JsonSerializer.Deserialize<ProcessResult>(json, _json);
        }
        result = result is null ? null : (only is null ? HydrateBatch(result, _connection, transaction) ?? result
            : HydrateDocuments(result, transaction, only));
        if (result is not null && within is not null) within(transaction);
        if (result is not null) Diagnostics.StartupBatchRead?.Invoke(result);
        return result;
    }

    /// <summary>
    /// features and head are filled inside StoredBatch's transaction, so the journal head matches
    /// the state the batch was read from. A missing batch yields null, which EachBatch treats as
    /// nothing to repair.
    /// </summary>
    private static TypeRepairRead ReadForTypeRepair(DocumentStore snapshot, string jobId, string batchId, IReadOnlyCollection<string>? only)
    {
        var features = new Dictionary<string, string>();
        var head = 0L;
        var result = snapshot.StoredBatch(batchId, transaction =>
        {
            features = snapshot.StoredTypeFeatures(jobId, batchId, transaction, only);
            head = snapshot.LedgerJournalHead(transaction);
        }, only);
        return result is null ? null! : new TypeRepairRead(result, features, head);
    }

    private void RepairTypeObservations(DocumentStore snapshot, string jobId, TypeRepairRead read)
    {
        var (result, stored, head) = read;
        // TypeObservationBackfill and TypeObservationSlice (DocumentStore.TypeObservations.cs)
        // carry the pass: only documents whose stored features differ from a fresh build are
        // rewritten, and a slice leaves to newer live changes what the journal shows was touched
        // since the batch was read, this pass's own writes aside.
        var backfill = new TypeObservationBackfill { stored = stored, store = this, head = head, own = [], jobId = jobId, result = result };
        // Work is done in slices of 200 changed documents, each in its own RepairTurn. For
        // example, 450 changed documents run as slices of 200, 200 and 50.
        foreach (var slice in result.Documents.Where(backfill.FeaturesChanged).Chunk(200))
        {
            _deferredRepairsStopping.ThrowIfCancellationRequested();
            var turn = new TypeObservationSlice { slice = slice, backfill = backfill };
            RepairTurn(turn.IndexCurrentSlice, "RepairTypeObservations");
            // Once a slice reports gone, the remaining slices of this batch are dropped.
            if (turn.gone) return;
        }
    }

    /// <summary>
    /// Maps document id to stored features JSON using ordinal keys and must run in the caller's
    /// transaction. With a filter, the join over json_each limits rows to the listed ids, and
    /// listed ids without a row are simply absent.
    /// </summary>
    private Dictionary<string, string> StoredTypeFeatures(string jobId, string batchId, SqliteTransaction transaction,
        IReadOnlyCollection<string>? only)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = only is null
            ? "SELECT document_id, features_json FROM document_type_observations\nWHERE job_id=$jobId AND batch_id=$batchId;"
            : "SELECT o.document_id, o.features_json\nFROM json_each($documents) AS wanted\nCROSS JOIN document_type_observations AS o\n  ON o.job_id=$jobId AND o.batch_id=$batchId AND o.document_id=wanted.value;";
        if (only is not null) command.Parameters.AddWithValue("$documents", JsonSerializer.Serialize(only));
        command.Parameters.AddWithValue("$jobId", jobId);
        command.Parameters.AddWithValue("$batchId", batchId);
        using var reader = command.ExecuteReader();
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        while (reader.Read()) result[reader.GetString(0)] = reader.GetString(1);
        return result;
    }

    /// <summary>
    /// Resettles a batch when the snapshot finds it stale, or when a sliced resettle was left under
    /// way. It skips the work when the batch's fingerprint still equals the mark from its last
    /// resettle, so a batch that stays different is not resettled again on every run.
    /// </summary>
    private void ResettleIfStale(DocumentStore snapshot, string jobId, ProcessResult result)
    {
        string? why;
        using (snapshot.Enter("ResettleIfStale"))
        {
            why = snapshot.LegacyBatchStaleness(jobId, result)
                ?? (Diagnostics.NeverConverges?.Invoke() == true ? "nothing" : null);
            DuringDeferredSettleCheckForTests?.Invoke();
        }
        var intended = ResettleMark(result.BatchId);
        // An under-way mark counts only when resettling happens outside the writer gate. In that
        // case the batch is resettled even if it no longer looks stale.
        var underWay = RefreshOutsideWriterGate && intended == ResettleUnderWay;
        if (why is null && !underWay) return;
        why ??= "an-interrupted-resettle";
        // An unchanged fingerprint means the last resettle already produced this exact batch, so
        // repeating it would give the same result.
        if (!underWay && intended == ResettleFingerprint(snapshot, jobId, result))
        {
            EngineLog.Write($"Store deferred resettle skipped batch={EngineLogTerm.Word(result.BatchId)} documents={result.Documents.Count} unchanged since its last resettle; differs in {EngineLogTerm.Word(why)}");
            return;
        }
        var settleMs = 0L;
        var waitedMs = 0L;
        var turns = 1;
        var longestMs = 0L;
        // Outside the writer gate the resettle runs as several sliced turns; otherwise it runs as
        // one RepairTurn, whose time is also the longest turn.
        if (RefreshOutsideWriterGate)
        {
            (turns, settleMs, waitedMs, longestMs) = ResettleInSlices(snapshot, jobId, result);
        }
        else
        {
            (waitedMs, settleMs) = RepairTurn(
                () => ResettleLegacyBatchPreservingConfirmation(jobId, result.BatchId, null), "ResettleIfStale");
            longestMs = settleMs;
        }
        ProcessResult? settled;
        using (snapshot.Enter("ResettleIfStale"))
            settled = snapshot.StoredBatch(result.BatchId);
        // The fingerprint is recomputed from the freshly read, resettled batch and stored as
        // finished, which is what the equality check above compares on the next run. If the batch
        // is gone, no mark is written.
        if (settled is not null) MarkResettled(result.BatchId, ResettleFingerprint(snapshot, jobId, settled), finished: true);
        EngineLog.Write($"Store deferred resettle batch={EngineLogTerm.Word(result.BatchId)} documents={result.Documents.Count} writer_gate_ms={settleMs} writer_gate_wait_ms={waitedMs} turns={turns} longest_turn_ms={longestMs}; differs in {EngineLogTerm.Word(why)}");
    }
    /// <summary>
    /// The whole delete runs in one transaction and commits only if nothing throws. A missing job
    /// or an Autopilot refusal changes nothing.
    /// </summary>
    internal DocumentDeletionResult DeleteDocuments(string jobId, string batchId, IReadOnlyList<string> documentIds)
    {
        using var guard = Enter("DeleteDocuments");
        using var transaction = _connection.BeginTransaction();
        var job = ReadJob(transaction, jobId) ?? throw new InvalidOperationException("That job no longer exists, so nothing was deleted.");
        var sent = DeletableExceptionsSends(transaction, job.Id, batchId, documentIds);
        // On Autopilot, every requested id must be a deletable exceptions send or one already
        // deleted. For example, ids a (sent) and b (already deleted) pass, but adding c throws
        // before any row changes.
        if (job.ReviewPolicy?.OnAutopilot() == true && documentIds.Except(sent).Except(DeletedExceptionsSends(transaction, job.Id, batchId, documentIds)).Any())
            throw new InvalidOperationException("Delete is for jobs on Manual: on Autopilot every document leaves on its own.");
        // deletedBy "person" is the only value for which DeleteInTransaction works out a teaching.
        var result = DeleteInTransaction(transaction, job, batchId, documentIds, deletedBy: "person", shapeId: null, sentToExceptions: sent);
        transaction.Commit();
        return result;
    }

    // The documents of this batch that were sent to the exceptions route and verified as exported
    // there for one of the exception reasons below; those may still be deleted.
    private HashSet<string> DeletableExceptionsSends(SqliteTransaction transaction, string jobId,
        string batchId, IReadOnlyList<string> documentIds)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        // Ids outside documentIds never match, and unknown ids simply return nothing.
        command.CommandText = "SELECT d.document_id FROM batch_documents AS d\nJOIN document_exports AS e ON e.export_id = d.export_id AND e.job_id = d.job_id\nWHERE d.job_id = $jobId AND d.batch_id = $batchId AND d.workflow_state = 'exported'\n  AND d.document_id IN (SELECT value FROM json_each($ids))\n  AND e.route = $route AND e.state IN ('exported','purged') AND e.verified_at IS NOT NULL\n  AND json_valid(d.document_json)\n  AND json_extract(d.document_json, '$.exceptionRoute.reason') IN ($noType, $notAnswered, $notADocument);";
        command.Parameters.AddWithValue("$jobId", jobId);
        command.Parameters.AddWithValue("$batchId", batchId);
        command.Parameters.AddWithValue("$ids", JsonSerializer.Serialize(documentIds));
        command.Parameters.AddWithValue("$route", ExceptionsExportRoute);
        command.Parameters.AddWithValue("$noType", "no-type");
        command.Parameters.AddWithValue("$notAnswered", "ai-check-not-answered");
        command.Parameters.AddWithValue("$notADocument", "not-a-document");
        using var reader = command.ExecuteReader();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        while (reader.Read()) ids.Add(reader.GetString(0));
        return ids;
    }

    /// <summary>
    /// The caller owns the transaction and its commit. Each distinct id ends up either in deleted
    /// or in refusals with a reason: not-found, deleted or exported.
    /// </summary>
    private DocumentDeletionResult DeleteInTransaction(
        SqliteTransaction transaction,
        JobDefinition job,
        string batchId,
        IReadOnlyList<string> documentIds,
        string deletedBy,
        string? shapeId,
        IReadOnlySet<string>? sentToExceptions = null)
    {
        var deleted = new List<string>();
        var refusals = new List<DocumentDeletionRefusal>();
        // Both lookups are made once before the loop and reused for every id.
        var exportedOrFrozen = ExportedOrFrozenDocumentIds(transaction, batchId);
        var aiSaidNotADocument = AiAnswersNotADocument(transaction, job.Id, documentIds);
        // One timestamp is shared by every deletion record from this call.
        var now = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture);
        // Duplicate ids collapse under ordinal comparison, so repeating an id neither refuses nor
        // deletes it twice.
        foreach (var documentId in documentIds.Distinct(StringComparer.Ordinal))
        {
            var existing = ReadDocumentRow(transaction, job.Id, batchId, documentId);
            if (existing is null)
                refusals.Add(new DocumentDeletionRefusal(documentId, "not-found"));
            else if (existing.Value.State == DeletedState)
                refusals.Add(new DocumentDeletionRefusal(documentId, DeletedState));
            else
            {
                // Exceptions sends skip the exported-or-frozen refusal, because their rows are
                // expected to be 'exported' already.
                var isSent = sentToExceptions?.Contains(documentId) == true;
                if (!isSent && (existing.Value.State != "active"
                    || exportedOrFrozen.Contains(documentId)))
                {
                    refusals.Add(new DocumentDeletionRefusal(documentId, "exported"));
                    continue;
                }

                // Only a person's delete works out a teaching; any other deletedBy records
                // "nothing" with no kind.
                var (teaches, kind) = deletedBy == "person"
                    ? DeleteTeaching(job, existing.Value.Document, aiSaidNotADocument.Contains(documentId))
                    : ("nothing", null);
                using (var command = _connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    // An exceptions-batch copy's own row is already 'exported'; any other document
                    // must still be 'active'. The deletion record below is the same on both paths.
                    command.CommandText = isSent
                        ? """
                        UPDATE batch_documents SET workflow_state = 'deleted'
                        WHERE job_id = $jobId AND batch_id = $batchId AND document_id = $documentId AND workflow_state = 'exported';
                        """
                        : """
                        UPDATE batch_documents
                        SET workflow_state = 'deleted',
                            position = MIN(COALESCE((
                                SELECT MIN(terminal.position) FROM batch_documents AS terminal
                                WHERE terminal.batch_id = $batchId AND terminal.workflow_state <> 'active'), 0), 0) - 1
                        WHERE job_id = $jobId AND batch_id = $batchId AND document_id = $documentId AND workflow_state = 'active';
                        """;
                    // For an active row, the new position is one below the lowest non-active
                    // position in the batch, capped at 0 first. For example, non-active rows at -3
                    // and 5 give -4; no non-active rows, or only positive positions, give -1.
                    command.Parameters.AddWithValue("$jobId", job.Id);
                    command.Parameters.AddWithValue("$batchId", batchId);
                    command.Parameters.AddWithValue("$documentId", documentId);
                    // The state condition in each WHERE clause means a row whose state differs
                    // from what was expected updates nothing. It is refused as not-found, with no
                    // deletion record written.
                    if (command.ExecuteNonQuery() != 1)
                    {
                        refusals.Add(new DocumentDeletionRefusal(documentId, "not-found"));
                        continue;
                    }
                }
                using (var command = _connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    command.CommandText = """
                    INSERT INTO document_deletions(job_id, batch_id, document_id, deleted_at, deleted_by, teaches, kind_name, shape_id)
                    VALUES($jobId, $batchId, $documentId, $at, $by, $teaches, $kind, $shape);
                    """;
                    command.Parameters.AddWithValue("$jobId", job.Id);
                    command.Parameters.AddWithValue("$batchId", batchId);
                    command.Parameters.AddWithValue("$documentId", documentId);
                    command.Parameters.AddWithValue("$at", now);
                    command.Parameters.AddWithValue("$by", deletedBy);
                    command.Parameters.AddWithValue("$teaches", teaches);
                    // A missing kind or shape id is stored as SQL NULL.
                    command.Parameters.AddWithValue("$kind", (object?)kind ?? DBNull.Value);
                    command.Parameters.AddWithValue("$shape", (object?)shapeId ?? DBNull.Value);
                    command.ExecuteNonQuery();
                }
                deleted.Add(documentId);
            }
        }
        // Batch counts and the suggestion evidence revision are touched only when at least one row
        // was actually deleted.
        if (deleted.Count > 0)
        {
            UpdateActiveBatchCounts(transaction, batchId);
            BumpSuggestionEvidenceRevision(transaction, job.Id);
        }
        return new DocumentDeletionResult(deleted, refusals);
    }

    // A type name that answers nothing: blank, or the unclassified document the pipeline hands back.
    private static bool IsNonAnswerTypeName(string? name) => DocumentPipeline.IsUnclassifiedBootstrapType(name);

    // What a person's delete teaches, and the kind it names.
    internal static (string Teaches, string? Kind) DeleteTeaching(JobDefinition job, DocumentResult document, bool aiSaidNotADocument)
    {
        var classification = document.DocumentType?.Trim();
        var hasAnswer = !string.IsNullOrWhiteSpace(classification) && !IsNonAnswerTypeName(classification);
        // A verified real answer wins over every other rule, including the removed-type and junk
        // checks below.
        if (document.DocumentTypeVerified && hasAnswer) return ("not-for-this-job", classification);
        // The removed-type rule is checked before the junk rule, so such a document teaches
        // "not-for-this-job" even when the AI called it not a document.
        if (HasRemovedTypeSource(document))
        {
            // Without an answer, the kind is the original prediction, and only when the job has removed that type.
            var kind = hasAnswer ? classification : document.DocumentTypeOriginalPrediction?.Trim();
            return ("not-for-this-job", kind is { Length: > 0 } && (hasAnswer || IsRemovedTypeName(job, kind)) ? kind : null);
        }
        if (aiSaidNotADocument || document.ExceptionRoute?.Reason == "not-a-document")
            return ("junk", null);
        if (hasAnswer)
            return ("not-for-this-job", classification);
        // With no classification answer, the reader's type name serves as the kind. For example, a
        // blank type with reader type "Invoice" teaches not-for-this-job with kind Invoice.
        var shape = document.ReaderTypeName?.Trim();
        if (shape is { Length: > 0 } && !IsNonAnswerTypeName(shape))
            return ("not-for-this-job", shape);
        // Junk applies only when neither the document nor any page has a not-read reason.
        if (string.IsNullOrWhiteSpace(document.NotReadReason)
            && !document.Pages.Any(page => !string.IsNullOrWhiteSpace(page.NotReadReason)))
            return ("junk", null);
        // The reader refused this document, so deleting it teaches nothing.
        return ("nothing", null);
    }

    /// <summary>
    /// A null source is false; otherwise the source must match a RemovedTypeSources entry exactly
    /// (ordinal).
    /// </summary>
    internal static bool HasRemovedTypeSource(DocumentResult document) => document.DocumentTypeSource is string source
        && RemovedTypeSources.Contains(source, StringComparer.Ordinal);

    /// <summary>
    /// Returns the ids with any not-a-document attempt for the job. Batch is not filtered, so an
    /// attempt recorded under another batch of the same job also counts.
    /// </summary>
    private HashSet<string> AiAnswersNotADocument(SqliteTransaction transaction, string jobId, IReadOnlyList<string> documentIds)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT document_id FROM ai_review_attempts
            WHERE job_id = $jobId AND outcome = $outcome AND document_id IN (SELECT value FROM json_each($ids));
            """;
        command.Parameters.AddWithValue("$jobId", jobId);
        command.Parameters.AddWithValue("$outcome", "not-a-document");
        command.Parameters.AddWithValue("$ids", JsonSerializer.Serialize(documentIds));
        using var reader = command.ExecuteReader();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        while (reader.Read()) ids.Add(reader.GetString(0));
        return ids;
    }
    /// <summary>
    /// Returns null when there is no row or the stored JSON deserializes to null. Otherwise it
    /// returns the row's workflow state with its parsed document.
    /// </summary>
    private (string State, DocumentResult Document)? ReadDocumentRow(SqliteTransaction transaction, string jobId, string batchId, string documentId)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
        SELECT workflow_state, document_json FROM batch_documents
        WHERE job_id = $jobId AND batch_id = $batchId AND document_id = $documentId;
        """;
        command.Parameters.AddWithValue("$jobId", jobId);
        command.Parameters.AddWithValue("$batchId", batchId);
        command.Parameters.AddWithValue("$documentId", documentId);
        using var reader = command.ExecuteReader();
        return !reader.Read() || JsonSerializer.Deserialize<DocumentResult>(reader.GetString(1), _json) is not { } document
            ? null : (reader.GetString(0), document);
    }
}
