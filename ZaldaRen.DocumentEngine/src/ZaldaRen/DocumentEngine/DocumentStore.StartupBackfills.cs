using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Everything since each batch's recorded seam checking pass: orders
    /// the boundary backfill chains, and scopes its job-level reads to
    /// the rows that exist now.
    /// </summary>
    private void BackfillBoundaryObservations()
    {
        var marks = StartupRepairMarks(BoundarySeamMarkScope);
        var pending = ReadPendingRepairs();
        var logic = (Diagnostics.StartupRepairLogic ?? StartupRepairLogic) + "\u001fboundary-observations";
        // What backfilling would record per job that is not file-per-document -
        // its mode and logic cannot change without one of these two - so a
        // job whose mark is current is not reread.
        var recording = new Dictionary<string, string>(StringComparer.Ordinal);
        using (var jobs = _connection.CreateCommand()) {
            jobs.CommandText = "SELECT job_id, IFNULL(json_extract(definition_json, '$.separationMode'), '') FROM jobs;";
            using var reader = jobs.ExecuteReader();
            while (reader.Read()) {
                // File-per-document jobs have no page boundaries to observe, so they get no
                // fingerprint and count as gone for mark cleanup.
                if (!SeparationMode.IsFilePerDocument(reader.GetString(1)))
                    recording[reader.GetString(0)] = Fingerprint(logic, reader.GetString(1));
            }
        }
        var everyMark = Diagnostics.StartupRepairMarksOff;
        // A marked job that no longer exists, or has become file-per-document, would otherwise
        // keep a mark forever; its marks are dropped in one transaction before any backfill.
        var deleted = marks.Keys.Where(job => !recording.ContainsKey(job)).ToList();
        if (deleted.Count > 0) {
            using var cleanup = _connection.BeginTransaction();
            foreach (var job in deleted) DeleteStartupRepairMark(cleanup, BoundarySeamMarkScope + job);
            cleanup.Commit();
        }
        // A job is read whole when marks are off, when everything or this job is pending, or when
        // its stored fingerprint differs from the current mode and logic; a job with no mark
        // compares null against its fingerprint and so is always read.
        var whole = recording
            .Where(job => everyMark || pending.Everything || pending.Jobs.Contains(job.Key)
                || marks.GetValueOrDefault(job.Key) != job.Value)
            .Select(job => job.Key)
            .ToHashSet(StringComparer.Ordinal);
        // Jobs already read whole are left out here, so their documents are not read a second time
        // as pairs.
        var parts = pending.Documents
            .Where(job => recording.ContainsKey(job.Key) && !whole.Contains(job.Key))
            .ToDictionary(job => job.Key, job => job.Value, StringComparer.Ordinal);
        // Only pages that follow another page and still lack an
        // observation are read and chained.
        string Missing(string job, string batch, string page) => $"EXISTS (SELECT 1 FROM batch_pages AS below WHERE below.batch_id = {batch} AND below.page_number < {page})\n"
            + $"AND NOT EXISTS (SELECT 1 FROM boundary_observations AS observation\n    WHERE observation.job_id = {job} AND observation.batch_id = {batch} AND observation.right_page_number = {page})";
        // Nothing pending and every mark current: the store is unchanged for this check and no
        // query runs.
        if (whole.Count == 0 && parts.Count == 0) return;
        using var command = _connection.CreateCommand();
        // The beside step adds, for each pending page, the next page number in its batch, because
        // a changed page can leave the seam to its right missing too; MIN over no later page is
        // NULL and is filtered out.
        command.CommandText = $"WITH pending_pages(job_id, batch_id, page_number) AS (\n    SELECT d.job_id, d.batch_id, p.page_number\n    FROM json_each($pairs) AS pair\n    CROSS JOIN batch_documents AS d INDEXED BY ix_batch_documents_job_identity_type\n      ON d.job_id = json_extract(pair.value, '$[0]') AND d.document_id = json_extract(pair.value, '$[1]')\n    CROSS JOIN batch_pages AS p ON p.batch_id = d.batch_id AND p.document_id = d.document_id\n),\nbeside(job_id, batch_id, page_number) AS (\n    SELECT job_id, batch_id, page_number FROM pending_pages\n    UNION\n    SELECT job_id, batch_id, (SELECT MIN(after.page_number) FROM batch_pages AS after\n        WHERE after.batch_id = pending_pages.batch_id AND after.page_number > pending_pages.page_number)\n    FROM pending_pages\n)\nSELECT job_id, result_json FROM batches\nWHERE batch_id IN (\n    SELECT batch_id FROM beside WHERE page_number IS NOT NULL AND {Missing("beside.job_id", "beside.batch_id", "beside.page_number")}\n    UNION\n    SELECT batch.batch_id FROM batches AS batch\n    JOIN batch_pages AS page ON page.batch_id = batch.batch_id\n    WHERE batch.job_id IN (SELECT value FROM json_each($whole))\n      AND {Missing("batch.job_id", "batch.batch_id", "page.page_number")});";
        command.Parameters.AddWithValue("$pairs", JobDocumentPairs(parts));
        command.Parameters.AddWithValue("$whole", JsonSerializer.Serialize(whole));
        var skipped = _startupSkippedBatches;
        // The field is swapped for a fresh set so this pass collects only its own skips; the
        // finally restores the caller's set even when the backfill throws.
        _startupSkippedBatches = new HashSet<string>();
        try {
            // Each seam the backfill records is owed under the observation
            // transaction itself, so the insert and its debt commit together.
            BackfillStartupBatches(
                "boundary-observations",
                ReadStartupBatches("boundary-observations", command, true),
                (transaction, jobId, result) => OweRecordedSeams(transaction,
                    () => IndexBoundaryObservations(transaction, jobId, result)));
            // With marks switched off nothing is written or removed, and every job is treated as
            // unmarked on each open.
            if (everyMark) return;
            // Any batch skipped by this pass means the store is not fully repaired, so no job may
            // keep or gain a mark that would let the next open skip it.
            var survived = _startupSkippedBatches.Count > 0;
            using var scope = _connection.BeginTransaction();
            var settled = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture);
            foreach (var job in whole.Concat(parts.Keys))
            {
                // The stale mark is removed rather than left in place, so a survivor forces a
                // whole reread of its job next time.
                if (survived) DeleteStartupRepairMark(scope, BoundarySeamMarkScope + job);
                else if (whole.Contains(job))
                    WriteStartupRepairMark(scope, BoundarySeamMarkScope + job, recording[job], settled);
                // Partial jobs keep no marks: new pages change the check.
            }
            scope.Commit();
        } finally {
            _startupSkippedBatches = skipped;
        }
    }

    /// <summary>
    /// Everything <paramref name="record"/> indexes is seam checking
    /// <paramref name="transaction"/> still owes, and the insert carries
    /// that debt atomically.
    /// </summary>
    private void OweRecordedSeams(SqliteTransaction transaction, Action record)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        // Rows inserted by record() get rowids above the current maximum, so remembering it before
        // the call isolates exactly the observations this record added; an empty table starts from
        // 0.
        command.CommandText = "SELECT IFNULL(MAX(rowid), 0) FROM boundary_observations;";
        var before = Convert.ToInt64(command.ExecuteScalar());
        record();
        // The NOT EXISTS keeps one owed row per seam even when an observation is recorded again
        // for a page already owed.
        command.CommandText = "INSERT INTO startup_boundary_owed(batch_id, page_number)\n  SELECT o.batch_id, o.right_page_number FROM boundary_observations o\n  WHERE o.rowid > $before AND NOT EXISTS (SELECT 1 FROM startup_boundary_owed p\n        WHERE p.batch_id = o.batch_id AND p.page_number = o.right_page_number);";
        command.Parameters.AddWithValue("$before", before);
        command.ExecuteNonQuery();
    }

    private void DeleteStartupRepairMark(SqliteTransaction transaction, string scope)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "DELETE FROM startup_repair_marks WHERE scope = $scope;";
        command.Parameters.AddWithValue("$scope", scope);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Re-settles stored batches whose documents the current pipeline
    /// settles differently, logging what differs; a batch whose check or
    /// re-settle fails is skipped. Without a startup read, batches are
    /// read one at a time (only those named, when named).
    /// </summary>
    private void BackfillSettledArithmetic(
        (List<(string JobId, ProcessResult Batch)> Stale, long Writer) startup,
        IReadOnlyCollection<(string JobId, string BatchId)>? only = null,
        IReadOnlyDictionary<string, HashSet<string>>? partial = null)
    {
        // A null Stale list means no startup read was taken, so there is no data_version to
        // compare against.
        if (startup.Stale is null)
        {
            // One connection, no reader held across a write.
            foreach (var pair in only ?? StoredBatchKeys())
            {
                var batchId = pair.BatchId;
                var listed = partial is not null ? partial.GetValueOrDefault(batchId) : null;
                // A listed batch whose settle check is not owed is not read.
                foreach (var (jobId, batch) in listed is not null && !WholeSettleCheckOwed(batchId, listed) ? new List<(string, ProcessResult)>() : ReadStartupBatch("settled-arithmetic", batchId))
                {
                    try {
                        var difference = LegacyBatchStaleness(jobId, batch);
                        if (difference is not null) {
                            var watch = Stopwatch.StartNew();
                            ResettleLegacyBatchPreservingConfirmation(jobId, batch.BatchId);
                            EngineLog.Write($"Store startup resettle batch={EngineLogTerm.Word(batch.BatchId)} documents={batch.Documents.Count} ms={watch.ElapsedMilliseconds}; differs in {EngineLogTerm.Word(difference)}");
                        }
                    } catch (Exception exception) when (exception is not OutOfMemoryException) {
                        StartupBatchSkipped("settled-arithmetic", batch.BatchId, exception);
                    }
                }
                // The hook fires once per batch key, including batches that were not read or were
                // skipped.
                Diagnostics.AfterStartupBatch?.Invoke("settled-arithmetic", batchId);
            }
            return;
        }
        using var freshness = _connection.CreateCommand();
        freshness.CommandText = "PRAGMA data_version;";
        var stillFresh = Convert.ToInt64(freshness.ExecuteScalar()) == startup.Writer;
        // Unchanged since the startup read (same data_version): the batches
        // read then are still current and are not read again.
        var stale = stillFresh ? startup.Stale : new();
        if (!stillFresh)
        {
            using var second = _connection.CreateCommand();
            // A null $only reads every batch; otherwise only the named ids are read.
            second.CommandText = "SELECT job_id, result_json FROM batches WHERE $only IS NULL OR batch_id IN (SELECT value FROM json_each($only));";
            second.Parameters.AddWithValue("$only", StartupBatchFilter(only));
            stale = ReadStartupBatches("settled-arithmetic", second);
        }
        // All checks finish before any re-settle, so a re-settle write never runs while the list
        // is still being judged.
        var needsResettle = new List<(string JobId, ProcessResult Batch, string Difference)>();
        foreach (var (jobId, batch) in stale)
        {
            // A batch whose check fails is skipped, never re-settled.
            try {
                var difference = LegacyBatchStaleness(jobId, batch);
                if (difference is not null) needsResettle.Add((jobId, batch, difference));
            } catch (Exception exception) when (exception is not OutOfMemoryException) {
                StartupBatchSkipped("settled-arithmetic", batch.BatchId, exception);
            }
        }
        foreach (var (jobId, batch, difference) in needsResettle)
        {
            try {
                var watch = Stopwatch.StartNew();
                ResettleLegacyBatchPreservingConfirmation(jobId, batch.BatchId);
                EngineLog.Write($"Store startup resettle batch={EngineLogTerm.Word(batch.BatchId)} documents={batch.Documents.Count} ms={watch.ElapsedMilliseconds}; differs in {EngineLogTerm.Word(difference)}");
            } catch (Exception exception) when (exception is not OutOfMemoryException) {
                StartupBatchSkipped("settled-arithmetic", batch.BatchId, exception);
            }
            Diagnostics.AfterStartupBatch?.Invoke("settled-arithmetic", batch.BatchId);
        }
    }

    /// <summary>
    /// Whether re-settling this legacy batch would change any document,
    /// WITHOUT writing anything.
    /// </summary>
    private bool LegacyBatchNeedsResettling(string jobId, ProcessResult batch)
        => LegacyBatchStaleness(jobId, batch) is not null;

    /// <summary>
    /// Whether any of a batch's listed documents owes a whole settle
    /// check; a batch whose read fails is skipped and owes nothing.
    /// </summary>
    private bool WholeSettleCheckOwed(string batchId, IReadOnlyCollection<string> listed)
    {
        try {
            return ReadStartupBatch("settled-arithmetic", batchId, listed)
                .Any(batch => ListedReviewStateStale(batch.Item1, batch.Item2, listed));
        } catch (Exception exception) when (exception is not OutOfMemoryException) {
            StartupBatchSkipped("settled-arithmetic", batchId, exception);
            // A failed read counts as nothing owed, so the batch is skipped rather than re-settled
            // blindly.
            return false;
        }
    }

    /// <summary>
    /// The first field (or table) whose re-settlement would differ from what
    /// the batch stores, or null when the current settlement changes nothing.
    /// </summary>
    private string? LegacyBatchStaleness(string jobId, ProcessResult batch)
    {
        using var transaction = _connection.BeginTransaction();
        var job = ReadJob(transaction, jobId);
        // A missing or deleted job means nothing is re-settled, so the batch is never reported
        // stale.
        if (job is null || IsDeletedJob(transaction, jobId)) return null;
        // Exported or frozen documents are not re-settled, so they never
        // make a batch stale.
        var terminal = ExportedOrFrozenDocumentIds(transaction, batch.BatchId);
        var documents = batch.Documents.Where(document => !terminal.Contains(document.Id)).ToArray();
        // With every document exported or frozen there is nothing to re-settle.
        if (documents.Length == 0) return null;
        var confirmationsElsewhere = TypeConfirmationsElsewhere(transaction, jobId, batch.BatchId);
        var copyPositions = ConfirmedCopyPositions(transaction, jobId, batch.BatchId, documents);
        var typeCheckpoints = TypeCheckpoints([.. documents.Select(document => (document.DocumentType ?? "", document.DocumentTypeVerified))], confirmationsElsewhere, copyPositions);
        // The checkpoints are computed over the filtered documents, so positions match the index
        // used below.
        var (fieldCheckpoints, tableCheckpoints, seamCheckpoints) = EvidenceTeachingCheckpoints(transaction, job, batch with { Documents = documents });
        for (var index = 0; index < documents.Length; index++)
        {
            var document = documents[index];
            // index 0 is the first document after exported and frozen ones are removed, which is
            // the one that takes the ordinal flags.
            var settled = ReviewState.Settle(
                document, index == 0,
                TypeOf(job, document), typeCheckpoints.Contains(index),
                job.ReviewPolicy,
                fieldCheckpoint: fieldCheckpoints.Contains(index),
                tableCheckpoint: tableCheckpoints.Contains(index),
                boundaryCheckpoint: seamCheckpoints.Contains(index),
                stampMissingReasons: false,
                job.Filing, typeNotInJob: NamesTypeNotInJob(job, document));
            // Settle hands back the same instance when nothing changes.
            if (!ReferenceEquals(settled, document)) return SettleDifference(document, settled);
        }
        return null;
    }

    /// <summary>
    /// Whether the batch holds a listed document whose settle-relevant
    /// state is not what the current pipeline would store for it. The
    /// batch's first active, unexported document is read even when it is
    /// not listed, because ordinal flags settle by position.
    /// </summary>
    private bool ListedReviewStateStale(string jobId, ProcessResult listed, IReadOnlyCollection<string> documents)
    {
        using (var transaction = _connection.BeginTransaction())
        {
        var job = ReadJob(transaction, jobId);
        if (job is null || IsDeletedJob(transaction, jobId)) return false;
        // The ordinal document is the first active one not already
        // exported.
        using var ordinalProbe = _connection.CreateCommand();
        ordinalProbe.Transaction = transaction;
        ordinalProbe.CommandText = "SELECT d.document_id FROM batch_documents AS d\nWHERE d.batch_id = $batchId AND d.workflow_state = 'active'\n  AND NOT EXISTS (SELECT 1 FROM document_exports AS e WHERE e.batch_id = d.batch_id AND e.document_id = d.document_id)\nORDER BY d.position LIMIT 1;";
        ordinalProbe.Parameters.AddWithValue("$batchId", listed.BatchId);
        var ordinalId = ordinalProbe.ExecuteScalar() as string;
        var candidates = listed.Documents.ToList();
        // The ordinal document is added only when it is not already listed, so it is never checked
        // twice.
        if (ordinalId is not null && !documents.Contains(ordinalId))
            candidates.AddRange(
                HydrateDocuments(
                    listed with { Documents = Array.Empty<DocumentResult>() },
                    transaction, new[] { ordinalId }).Documents);
        using var export = _connection.CreateCommand();
        export.Transaction = transaction;
        export.CommandText = "SELECT 1 FROM document_exports WHERE batch_id = $batchId AND document_id = $documentId LIMIT 1;";
        export.Parameters.AddWithValue("$batchId", listed.BatchId);
        // One command is reused for every candidate; only the document id parameter changes.
        var exportDocument = export.Parameters.AddWithValue("$documentId", "");
        foreach (var document in candidates)
        {
            bool Settled(bool typeCheckpoint) => ReferenceEquals(
                document,
                ReviewState.Settle(
                    document, document.Id == ordinalId,
                    TypeOf(job, document), typeCheckpoint, job.ReviewPolicy,
                    fieldCheckpoint: document.FieldTeachingRequested,
                    tableCheckpoint: document.TableTeachingRequested,
                    boundaryCheckpoint: document.BoundaryTeachingRequested,
                    stampMissingReasons: false, job.Filing, typeNotInJob: NamesTypeNotInJob(job, document)));
            exportDocument.Value = document.Id;
            // Exported documents are never stale; a document counts as stale only when settling
            // with and without a type checkpoint both change it, since the checkpoint is not
            // recomputed here.
            if (export.ExecuteScalar() is null && !Settled(false) && !Settled(true))
                return true;
        }
        return false;
        }
    }

    /// <summary>
    /// The settle-relevant fields that differ between the batch's stored
    /// document and its re-settling — what puts a batch on the startup re-settle
    /// list, for attribution of the repair log. Covers the fields the settler
    /// actually sets; "nothing" when none of them differ.
    /// </summary>
    internal static string? SettleDifference(DocumentResult before, DocumentResult after)
    {
        var reasons = new List<string>();
        // Reference-first: a settle pass that changed nothing hands back
        // the same collections, so the sequence comparison only runs
        // when a change could have hidden behind a new element.
        if (!ReferenceEquals(before.Fields, after.Fields) && !before.Fields.SequenceEqual(after.Fields)) reasons.Add("fields");
        if (!before.ValidationFindings.SequenceEqual(after.ValidationFindings)) reasons.Add("findings");
        if (before.NeedsReview != after.NeedsReview) reasons.Add("needs-review");
        if (before.NeedsTeaching != after.NeedsTeaching) reasons.Add("needs-teaching");
        if (before.FieldTeachingRequested != after.FieldTeachingRequested) reasons.Add("field-teaching");
        if (before.TableTeachingRequested != after.TableTeachingRequested) reasons.Add("table-teaching");
        if (before.BoundaryTeachingRequested != after.BoundaryTeachingRequested) reasons.Add("boundary-teaching");
        if (!(before.WaitReasons ?? [])
                .SequenceEqual(after.WaitReasons ?? [], StringComparer.Ordinal)) reasons.Add("wait-reasons");
        // Callers only call this for a changed document, so "nothing" means the change lies in a
        // field not listed here.
        return reasons.Count == 0 ? "nothing" : string.Join("+", reasons);
    }

    /// <summary>
    /// One-time repair: an unverified document type call with positive
    /// example support is marked provisional and sent back to review, in
    /// both the batch results and the stored documents. The migration is
    /// recorded so it runs once.
    /// </summary>
    private void BackfillProvisionalDocumentTypeTrust()
    {
        // An immediate transaction takes the write lock before the completion check, so two
        // openers cannot both run the migration.
        using var transaction = _connection.BeginTransaction(deferred: false);
        using (var completedCheck = _connection.CreateCommand())
        {
            completedCheck.Transaction = transaction;
            completedCheck.CommandText = "SELECT 1 FROM engine_migrations WHERE migration_key=$key LIMIT 1;";
            completedCheck.Parameters.AddWithValue("$key", "document-type-trust-v2");
            if (completedCheck.ExecuteScalar() is not null)
            {
                // Already recorded as done: nothing is changed.
                transaction.Rollback();
                return;
            }
        }

        const int documentTypeUnspecified = 0;
        const int documentTypeTrustAuthorized = 2;
        const int provisional = 1;

        var batches = new List<(string BatchId, JsonObject Result)>();
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = """
SELECT batch_id, result_json
FROM batches
WHERE json_valid(result_json)
  AND json_array_length(result_json, '$.documents') > 0;
""";
            using var reader = command.ExecuteReader();
            while (reader.Read())
                if (JsonNode.Parse(reader.GetString(1)) is JsonObject resultJson)
                    batches.Add((reader.GetString(0), resultJson));
        }

        foreach (var (batchId, result) in batches)
        {
            var repaired = false;
            var unverifiedIds = new List<string>();
            if (result["documents"] is JsonArray documents)
            {
                foreach (var documentNode in documents)
                {
                    if (documentNode is not JsonObject document) continue;
                    var verified = document["documentTypeVerified"] is JsonValue verifiedValue
                                   && verifiedValue.TryGetValue<bool>(out var verifiedBool) && verifiedBool;
                    var support = document["documentTypeExampleSupport"] is JsonValue supportValue
                                  && supportValue.TryGetValue<double>(out var supportDouble)
                        ? supportDouble
                        : 0;
                    var authorized = document["documentTypeTrust"] is JsonValue trustValue
                                     && trustValue.TryGetValue<int>(out var trustInt)
                                     && trustInt == documentTypeTrustAuthorized;
                    // A verified call, one with no positive example support (a missing or
                    // non-numeric value counts as 0), or one whose trust is already authorized,
                    // is left alone.
                    if (verified || support <= 0 || authorized) continue;

                    if (document["id"] is JsonValue idValue
                        && idValue.TryGetValue<string>(out var documentId)
                        && !string.IsNullOrWhiteSpace(documentId))
                        unverifiedIds.Add(documentId);
                    // A document without a usable id is still repaired in the batch result, but
                    // has no stored-document row to update.
                    repaired = true;
                    document["documentTypeTrust"] = provisional;
                    document["needsReview"] = true;
                }

                if (repaired)
                {
                    using var update = _connection.CreateCommand();
                    update.Transaction = transaction;
                    update.CommandText = "UPDATE batches SET result_json=$result WHERE batch_id=$batchId;";
                    update.Parameters.AddWithValue("$result", result.ToJsonString(_json));
                    update.Parameters.AddWithValue("$batchId", batchId);
                    update.ExecuteNonQuery();
                }
            }

            foreach (var documentId in unverifiedIds)
            {
                using var update = _connection.CreateCommand();
                update.Transaction = transaction;
                update.CommandText = """
UPDATE batch_documents
SET document_json = json_set(
        document_json,
        '$.documentTypeTrust', $provisional,
        '$.needsReview', json('true')),
    needs_review = 1,
    ready = 0
WHERE batch_id = $batchId
  AND document_id = $documentId
  AND document_type_verified = 0
  AND json_valid(document_json)
  AND COALESCE(json_extract(document_json, '$.documentTypeTrust'), $unspecified) <> $authorized;
""";
                update.Parameters.AddWithValue("$provisional", provisional);
                update.Parameters.AddWithValue("$unspecified", documentTypeUnspecified);
                update.Parameters.AddWithValue("$authorized", documentTypeTrustAuthorized);
                update.Parameters.AddWithValue("$batchId", batchId);
                update.Parameters.AddWithValue("$documentId", documentId);
                update.ExecuteNonQuery();
            }
        }

        // This pass also covers stored documents whose batch result lacked them or was unparsable;
        // a trust already authorized is kept, and a missing trust counts as unspecified.
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = """
UPDATE batch_documents
SET document_json = json_set(
        document_json,
        '$.documentTypeTrust', $provisional,
        '$.needsReview', json('true')),
    needs_review = 1,
    ready = 0
WHERE document_type_verified = 0
  AND json_valid(document_json)
  AND COALESCE(json_extract(document_json, '$.documentTypeExampleSupport'), 0) > 0
  AND COALESCE(json_extract(document_json, '$.documentTypeTrust'), $unspecified) <> $authorized;
""";
            command.Parameters.AddWithValue("$provisional", provisional);
            command.Parameters.AddWithValue("$unspecified", documentTypeUnspecified);
            command.Parameters.AddWithValue("$authorized", documentTypeTrustAuthorized);
            command.ExecuteNonQuery();
        }

        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = """
INSERT INTO engine_migrations(migration_key, completed_at)
VALUES($key, $completedAt);
""";
            command.Parameters.AddWithValue("$key", "document-type-trust-v2");
            command.Parameters.AddWithValue("$completedAt", DateTimeOffset.UtcNow.ToString("O"));
            command.ExecuteNonQuery();
        }

        transaction.Commit();
    }

}
