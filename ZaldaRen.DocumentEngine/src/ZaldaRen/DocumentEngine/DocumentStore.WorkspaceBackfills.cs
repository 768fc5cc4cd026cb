/*
 * Rebuilds and maintains derived tables from stored batch results and correction events, mostly at
 * startup. Batch backfills select the batches whose derived rows are missing and decode them with
 * ReadStartupBatches. They then pass each (job, result) pair to BackfillStartupBatches with an
 * indexing callback. Correction backfills build a query with StartupAnswers and replay the events
 * in time order through ReplayStartupCorrectionEvents. The workspace projection writes one
 * batch_documents row per document and one batch_pages row per page, and schema matching compares
 * normalized field contract strings, the same strings stored as each row's field contract
 * signature.
 */
using ZaldaRen.CloudSemanticProtocol;
using Microsoft.Data.Sqlite;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    private (List<(string JobId, ProcessResult Result)> Batches, long Version)
        BackfillDocumentTypeObservations(
            IReadOnlyCollection<(string Job, string Batch)>? only = null,
            IReadOnlyDictionary<string, HashSet<string>>? partial = null)
    {
        using (var version = _connection.CreateCommand())
        {
            version.CommandText = "PRAGMA data_version;";
            // SQLite changes data_version when another connection commits to the database file, so
            // this read is a baseline taken before the backfill writes anything.
            long before = Convert.ToInt64(version.ExecuteScalar());
            if (MigrationCompleted(ThresholdsOnlyMigrationKey))
            {
                // With only null, every key from StoredBatchKeys is visited. The partial filter is
                // looked up by batch id alone, and a batch with no entry passes null as its
                // document filter.
                foreach (var item in only ?? StoredBatchKeys())
                    BackfillStartupBatches("type-observations",
                        ReadStartupBatch("type-observations", item.Batch,
                            partial?.GetValueOrDefault(item.Batch)),
                        IndexDocumentTypeObservations);
                // On this path no combined batch list is built, so Batches is null and only the
                // version is meaningful to the caller.
                return (null!, before);
            }
            using var command = _connection.CreateCommand();
            command.CommandText = """
SELECT job_id, result_json
FROM batches
WHERE $only IS NULL OR batch_id IN (SELECT value FROM json_each($only))
""";
            // The SQL treats a NULL $only as no filter; otherwise it expects a JSON array of batch
            // ids for json_each.
            command.Parameters.AddWithValue("$only",
                StartupBatchFilter(only));
            // Rows are decoded once, and the same list is both indexed and returned.
            var processed = ReadStartupBatches("type-observations", command, false);
            BackfillStartupBatches("type-observations", processed,
                IndexDocumentTypeObservations);
            return (processed, before);
        }
    }

    /// <summary>
    /// Reads the stored rows for one batch id, under whichever job holds it, and decodes them with
    /// the same reader the bulk queries use, passing documents through as the document filter.
    /// </summary>
    private List<(string JobId, ProcessResult Result)> ReadStartupBatch(string phase, string batchId,
        IReadOnlyCollection<string>? documents = null)
    {
        using var command = _connection.CreateCommand();
        command.CommandText = "SELECT job_id, result_json FROM batches WHERE batch_id=$batchId;";
        command.Parameters.AddWithValue("$batchId", batchId);
        return ReadStartupBatches(phase, command, false, documents);
    }

    /// <summary>
    /// Builds but does not run the query that yields correction events of the given kinds in replay
    /// order; the caller owns and disposes the command. kinds is spliced into the SQL text as a
    /// ready-made list of quoted literals. In answers, a key with a null set asks for all of that
    /// job's events, and a key with a set asks only for events on the listed documents.
    /// </summary>
    private SqliteCommand StartupAnswers(string kinds,
        IReadOnlyDictionary<string, HashSet<string>>? answers)
    {
        var command = _connection.CreateCommand();
        // With no answers, every matching event in learning_correction_events is returned oldest
        // first, with rowid breaking ties between equal timestamps.
        if (answers is null)
        {
            command.CommandText = $"""
SELECT job_id, batch_id, occurred_at, kind, target_id, before_json, after_json, metadata_json FROM learning_correction_events WHERE kind IN ({kinds}) ORDER BY occurred_at, rowid;
""";
            return command;
        }
        // UNION ALL joins two branches: whole-job events matched through $jobs, and per-document
        // events matched by joining each [job, document] pair through the document key index.
        // Events listed in learning_retired_events are dropped, and the saved rowid, named
        // arrived, orders events that share an occurred_at.
        command.CommandText = $"""
SELECT job_id, batch_id, occurred_at, kind, target_id, before_json, after_json, metadata_json FROM (
    SELECT e.*, e.rowid AS arrived FROM correction_events AS e
    WHERE e.job_id IN (SELECT value FROM json_each($jobs)) AND e.kind IN ({kinds})
    UNION ALL
    SELECT e.*, e.rowid FROM json_each($pairs) AS pair
    CROSS JOIN correction_events AS e INDEXED BY ix_corrections_document_key
      ON {CorrectionDocument("e")} = json_extract(pair.value, '$[1]') AND e.job_id = json_extract(pair.value, '$[0]')
    WHERE e.kind IN ({kinds})
) AS answer
WHERE NOT EXISTS (SELECT 1 FROM learning_retired_events r WHERE r.event_id = answer.event_id)
ORDER BY occurred_at, arrived;
""";
        // Keys whose value is null go to $jobs as a plain JSON array of job ids.
        command.Parameters.AddWithValue("$jobs", JsonSerializer.Serialize(
            answers.Where(job => job.Value is null).Select(job => job.Key)));
        // The remaining keys and their document sets become the $pairs JSON through
        // JobDocumentPairs; the query reads each element as [job id, document key].
        command.Parameters.AddWithValue("$pairs", JobDocumentPairs(
            answers.Where(job => job.Value is not null).ToDictionary(job => job.Key, job => job.Value,
                StringComparer.Ordinal)));
        return command;
    }

    /// <summary>
    /// Replays document-type correction and verification events through
    /// ApplyDocumentTypeVerification, scoped by answers as StartupAnswers describes, and passes
    /// turn on to the replay.
    /// </summary>
    private void BackfillDocumentTypeVerifications(
        IReadOnlyDictionary<string, HashSet<string>>? answers = null,
        Func<Action, (long Before, long After)>? turn = null)
    {
        // A non-null empty map asks for nothing, so no query runs; only a null map replays every
        // event.
        if (answers is not null && answers.Count == 0)
            return;
        using var command = StartupAnswers("'document-type-correction', 'document-type-verified'",
            answers);
        ReplayStartupCorrectionEvents("type-verifications", command, turn,
            (transaction, jobId, batchId, correction, occurredAt) =>
                ApplyDocumentTypeVerification(transaction, jobId, batchId, correction, occurredAt,
                    true, true, null));
    }

    /// <summary>
    /// Fills field value observations for batches that have none yet. It marks the backfill
    /// migration complete only when no batch was skipped, so a later run retries the skipped
    /// batches.
    /// </summary>
    private void BackfillFieldValueObservations()
    {
        if (MigrationCompleted(FieldObservationsBackfillKey))
            return;
        // The skipped-batch list is swapped for a fresh one for this run and restored in finally.
        // The completion check therefore sees only this run's skips, and an enclosing run keeps
        // its own list.
        var previousSkipped = _startupSkippedBatches;
        _startupSkippedBatches = [];
        try
        {
            using var command = _connection.CreateCommand();
            // A batch counts as done once any observation row exists for its job and batch, so a
            // partly indexed batch is not selected again.
            command.CommandText = """
SELECT job_id, result_json
FROM batches
WHERE NOT EXISTS (
    SELECT 1 FROM field_value_observations
    WHERE field_value_observations.job_id = batches.job_id
      AND field_value_observations.batch_id = batches.batch_id
);
""";
            BackfillStartupBatches("field-observations",
                ReadStartupBatches("field-observations", command, false), IndexFieldValueObservations);
            if (_startupSkippedBatches.Count == 0)
                MarkMigrationCompleted(FieldObservationsBackfillKey);
        }
        finally { _startupSkippedBatches = previousSkipped; }
    }

    // Replays field recordings for documents first indexed before the value-memory ledger existed.
    private void BackfillFieldValueVerifications(
        IReadOnlyDictionary<string, HashSet<string>>? answers = null,
        Func<Action, (long Before, long After)>? turn = null)
    {
        // An empty non-null map asks for nothing and returns before any query is built.
        if (answers is not null && answers.Count == 0)
            return;
        using var command = StartupAnswers("'field-value-correction', 'field-value-verified'",
            answers);
        ReplayStartupCorrectionEvents("field-verifications", command, turn,
            (transaction, jobId, batchId, correction, occurredAt) =>
            {
                // A correction for which AnswersRemovedField returns true is dropped, and the
                // replay moves on to the next event.
                if (AnswersRemovedField(transaction, jobId, batchId, correction))
                    return;
                ApplyFieldValueVerification(transaction, jobId, batchId, correction, occurredAt, true);
            });
    }

    /// <summary>
    /// Repairs the workspace projection for batches whose summary columns were never filled or that
    /// have no batch_documents rows. It rewrites the summary from the stored result and rebuilds
    /// the document rows. No migration flag guards it; the WHERE clause alone decides which batches
    /// still need work.
    /// </summary>
    private void BackfillBatchWorkspaceProjection()
    {
        using var command = _connection.CreateCommand();
        command.CommandText = """
SELECT job_id, result_json
FROM batches
WHERE document_count IS NULL
   OR page_count IS NULL
   OR started_at IS NULL
   OR warnings_json IS NULL
   OR NOT EXISTS (
        SELECT 1
        FROM batch_documents
        WHERE batch_documents.batch_id = batches.batch_id
   );
""";
        BackfillStartupBatches("workspace-projection",
            ReadStartupBatches("workspace-projection", command, false),
            (transaction, jobId, result) =>
            {
                var (projectedJobId, storedResult) = (jobId, result);
                using var update = _connection.CreateCommand();
                update.Transaction = transaction;
                update.CommandText = """
UPDATE batches
SET started_at = $startedAt,
    document_count = $documentCount,
    page_count = $pageCount,
    warnings_json = $warnings,
    timings_json = $timings
WHERE batch_id = $batchId;
""";
                // The round-trip "O" format keeps fractional seconds and the offset or kind
                // information.
                update.Parameters.AddWithValue("$startedAt",
                    storedResult.StartedAt.ToString("O"));
                update.Parameters.AddWithValue("$documentCount", storedResult.Documents.Count);
                // Page count sums pages over all documents; documents with 3 and 2 pages give 5.
                update.Parameters.AddWithValue("$pageCount",
                    storedResult.Documents.Sum(document => document.Pages.Count));
                update.Parameters.AddWithValue("$warnings",
                    JsonSerializer.Serialize(storedResult.Warnings, _json));
                // Missing timings are stored as SQL NULL rather than as JSON text.
                update.Parameters.AddWithValue("$timings",
                    storedResult.Timings is null ? DBNull.Value : JsonSerializer.Serialize(storedResult.Timings, _json));
                // The row is matched by the BatchId inside the decoded result.
                update.Parameters.AddWithValue("$batchId", storedResult.BatchId);
                update.ExecuteNonQuery();
                // The active document rows are rebuilt in the same transaction as the summary
                // update.
                IndexBatchWorkspace(transaction, projectedJobId, storedResult);
            });
    }

    private bool CanBackfillBatch(SqliteTransaction transaction, string jobId, string batchId)
    {
        // A startup or lazy backfill must never resurrect deleted work: absent,
        // tombstoned, and mismatched parents all stop before projection rows.
        if (!JobExists(transaction, jobId) || IsDeletedJob(transaction, jobId))
            return false;
        // A batch filed under a different job fails this lookup even when its batch id exists.
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
SELECT 1 FROM batches
WHERE batch_id=$batchId AND job_id=$jobId
LIMIT 1;
""";
        command.Parameters.AddWithValue("$batchId", batchId);
        command.Parameters.AddWithValue("$jobId", jobId);
        return command.ExecuteScalar() is not null;
    }

    /// <summary>
    /// Indexes every document of a decoded result under the result's own BatchId.
    /// </summary>
    private void IndexPages(SqliteTransaction transaction, string jobId,
        ProcessResult result) =>
        IndexPages(transaction, jobId, result.BatchId, result.Documents);

    /// <summary>
    /// Adds one page_search row per page of each document, and right after each one a
    /// page_search_rowids row tying that document to the search row just written. Both commands are
    /// prepared once, and only their changing parameter values are reset per document and page.
    /// Documents without pages add nothing.
    /// </summary>
    private void IndexPages(SqliteTransaction transaction, string jobId, string batchId,
        IReadOnlyList<DocumentResult> documents)
    {
        using var statement = _connection.CreateCommand();
        statement.Transaction = transaction;
        statement.CommandText = """
INSERT INTO page_search(batch_id, job_id, document_id, source_name, page_number, page_text)
VALUES ($batchId, $jobId, $documentId, $sourceName, $pageNumber, $pageText);
""";
        statement.Parameters.AddWithValue("$batchId", batchId);
        statement.Parameters.AddWithValue("$jobId", jobId);
        // These placeholders fix the parameter set; the loops assign the real values.
        var documentParameter = statement.Parameters.AddWithValue("$documentId", "");
        var sourceParameter = statement.Parameters.AddWithValue("$sourceName", "");
        var numberParameter = statement.Parameters.AddWithValue("$pageNumber", 0);
        var textParameter = statement.Parameters.AddWithValue("$pageText", "");
        using var mapping = _connection.CreateCommand();
        mapping.Transaction = transaction;
        // last_insert_rowid() reads the rowid of the most recent insert on this connection, so the
        // mapping must run immediately after its page_search insert. OR IGNORE leaves in place any
        // existing row that would clash with the table's constraints.
        mapping.CommandText = """
INSERT OR IGNORE INTO page_search_rowids(batch_id, document_id, search_rowid, job_id)
VALUES ($batchId, $documentId, last_insert_rowid(), $jobId);
""";
        mapping.Parameters.AddWithValue("$batchId", batchId);
        mapping.Parameters.AddWithValue("$jobId", jobId);
        var mappedDocument = mapping.Parameters.AddWithValue("$documentId", "");
        foreach (var document in documents)
        {
            documentParameter.Value = document.Id;
            mappedDocument.Value = document.Id;
            sourceParameter.Value = document.SourceName;
            foreach (var page in document.Pages)
            {
                numberParameter.Value = page.Number;
                textParameter.Value = page.Text;
                statement.ExecuteNonQuery();
                mapping.ExecuteNonQuery();
            }
        }
    }

    /// <summary>
    /// Rebuilds a batch's projection by removing its active batch_documents rows and then inserting
    /// every document at its list position. Rows in any other workflow_state are kept.
    /// </summary>
    private void IndexBatchWorkspace(SqliteTransaction transaction, string jobId,
        ProcessResult result)
    {
        using var delete = _connection.CreateCommand();
        delete.Transaction = transaction;
        delete.CommandText = "DELETE FROM batch_documents WHERE batch_id = $batchId AND workflow_state = 'active';";
        delete.Parameters.AddWithValue("$batchId", result.BatchId);
        delete.ExecuteNonQuery();
        // The job is read once under the transaction and shared by every document insert for the
        // readiness check.
        var job = ReadJob(transaction, jobId)!;
        for (var position = 0; position < result.Documents.Count; position++)
            InsertWorkspaceDocument(transaction, jobId, result.BatchId,
                result.Documents[position], position, job);
    }

    // An upstream PATCH names the documents it wrote, so maintaining the
    // workspace projection need not rebuild the whole batch.
    private void IndexBatchWorkspaceRows(SqliteTransaction transaction, string jobId,
        ProcessResult result, IReadOnlyList<int> positions)
    {
        var job = ReadJob(transaction, jobId)!;
        // Each entry indexes result.Documents and is stored as that row's position, so documents
        // not named keep their rows untouched.
        foreach (var position in positions)
        {
            var document = result.Documents[position];
            using var remove = _connection.CreateCommand();
            remove.Transaction = transaction;
            // Renamed or refiled documents must not leave their old lanes behind.
            remove.CommandText = "DELETE FROM batch_documents WHERE batch_id = $batchId AND document_id = $documentId AND workflow_state = 'active';";
            remove.Parameters.AddWithValue("$batchId", result.BatchId);
            remove.Parameters.AddWithValue("$documentId", document.Id);
            remove.ExecuteNonQuery();
            InsertWorkspaceDocument(transaction, jobId, result.BatchId, document,
                position, job);
        }
    }

    /// <summary>
    /// Writes one batch_documents row for a document and one batch_pages row per page, then records
    /// boundary improvement and lesson uses for each page. GatePhases.MarkCurrent receives a named
    /// marker after each step.
    /// </summary>
    private void InsertWorkspaceDocument(SqliteTransaction transaction, string jobId, string batchId,
        DocumentResult document, int documentPosition, JobDefinition job)
    {
        GatePhases.MarkCurrent("workspace-before");
        // The refreshed copy replaces the parameter, so readiness, the contract signature, the
        // stored JSON and the page rows all see the re-attached citations.
        document = document with
        {
            // Publish-time attach is a no-op the pipeline already applied;
            // priors recorded before the word layer may name a page that held
            // no words, so refresh heals them here.
            Fields = FieldWordCitation.Attach(document.Fields, document.Pages)
        };
        GatePhases.MarkCurrent("workspace-citations");
        // Readiness is computed once here and stored in the ready column.
        var ready = IsDocumentReady(document, job);
        GatePhases.MarkCurrent("workspace-ready");
        using (var statement = _connection.CreateCommand())
        {
            statement.Transaction = transaction;
            statement.CommandText = """
INSERT INTO batch_documents(
    batch_id, job_id, document_id, position, source_name,
    document_type, document_type_id, document_type_source, document_type_schema_version,
    field_contract_signature,
    document_type_confidence,
    document_type_verified, needs_review, needs_teaching, ready, page_count,
    line_item_count, validation_error_count, document_json)
VALUES(
    $batchId, $jobId, $documentId, $position, $sourceName,
    $documentType, $documentTypeId, $documentTypeSource, $documentTypeSchemaVersion,
    $fieldContractSignature,
    $documentTypeConfidence,
    $documentTypeVerified, $needsReview, $needsTeaching, $ready, $pageCount,
    $lineItemCount, $validationErrorCount, $documentJson);
""";
            statement.Parameters.AddWithValue("$batchId", batchId);
            statement.Parameters.AddWithValue("$jobId", jobId);
            statement.Parameters.AddWithValue("$documentId", document.Id);
            statement.Parameters.AddWithValue("$position", documentPosition);
            statement.Parameters.AddWithValue("$sourceName", document.SourceName);
            statement.Parameters.AddWithValue("$documentType", document.DocumentType);
            // A null type id is stored as SQL NULL, while a null type source becomes an empty
            // string.
            statement.Parameters.AddWithValue("$documentTypeId",
                (object?)document.DocumentTypeId ?? DBNull.Value);
            statement.Parameters.AddWithValue("$documentTypeSource",
                document.DocumentTypeSource ?? "");
            statement.Parameters.AddWithValue("$documentTypeSchemaVersion",
                document.DocumentTypeSchemaVersion);
            // Stores the same normalized contract string ContractOf builds, so rows can be
            // compared with schema contracts.
            statement.Parameters.AddWithValue("$fieldContractSignature",
                FieldContractSignature(document.Fields));
            statement.Parameters.AddWithValue("$documentTypeConfidence",
                document.DocumentTypeConfidence);
            // Each flag stores 0 only for false; true, and null if the property is nullable, store
            // 1.
            statement.Parameters.AddWithValue("$documentTypeVerified",
                document.DocumentTypeVerified == false ? 0 : 1);
            statement.Parameters.AddWithValue("$needsReview",
                document.NeedsReview == false ? 0 : 1);
            statement.Parameters.AddWithValue("$needsTeaching",
                document.NeedsTeaching == false ? 0 : 1);
            statement.Parameters.AddWithValue("$ready", ready ? 1 : 0);
            statement.Parameters.AddWithValue("$pageCount", document.Pages.Count);
            statement.Parameters.AddWithValue("$lineItemCount", document.LineItems.Count);
            // Only findings whose Severity is exactly "error", compared case-sensitively, are
            // counted.
            statement.Parameters.AddWithValue("$validationErrorCount",
                document.ValidationFindings.Count(finding => finding.Severity == "error"));
            var json = JsonSerializer.Serialize(document, _json);
            GatePhases.MarkCurrent("workspace-json");
            statement.Parameters.AddWithValue("$documentJson", json);
            statement.ExecuteNonQuery();
            GatePhases.MarkCurrent("workspace-document-row");
        }

        using var pages = _connection.CreateCommand();
        pages.Transaction = transaction;
        for (var pagePosition = 0; pagePosition < document.Pages.Count; pagePosition++)
        {
            var page = document.Pages[pagePosition];
            // One command serves every page: each pass clears its parameters, resets its text and
            // refills them.
            pages.Parameters.Clear();
            pages.CommandText = """
INSERT INTO batch_pages(
    batch_id, document_id, document_position, page_position,
    page_number, preview_path, source_path, source_page_number, source_occurrence_id,
    starts_new_document,
    boundary_confidence, boundary_reasons_json,
    pixel_width, pixel_height, dpi_x, dpi_y, teaching_source_hash)
VALUES(
    $batchId, $documentId, $documentPosition, $pagePosition,
    $pageNumber, $previewPath, $sourcePath, $sourcePageNumber, $sourceOccurrenceId,
    $startsNewDocument,
    $boundaryConfidence, $boundaryReasons,
    $pixelWidth, $pixelHeight, $dpiX, $dpiY, $teachingSourceHash);
""";
            pages.Parameters.AddWithValue("$batchId", batchId);
            pages.Parameters.AddWithValue("$documentId", document.Id);
            pages.Parameters.AddWithValue("$documentPosition", documentPosition);
            // page_position is the 0-based index within this document, page_number is the page's
            // own number, and document_position repeats the document's place in the batch.
            pages.Parameters.AddWithValue("$pagePosition", pagePosition);
            pages.Parameters.AddWithValue("$pageNumber", page.Number);
            pages.Parameters.AddWithValue("$previewPath", page.PreviewPath);
            pages.Parameters.AddWithValue("$sourcePath", (object?)page.SourcePath ?? DBNull.Value);
            pages.Parameters.AddWithValue("$sourcePageNumber", page.SourcePageNumber);
            pages.Parameters.AddWithValue("$teachingSourceHash",
                (object?)page.TeachingSourceHash ?? DBNull.Value);
            pages.Parameters.AddWithValue("$sourceOccurrenceId",
                (object?)page.SourceOccurrenceId ?? DBNull.Value);
            pages.Parameters.AddWithValue("$startsNewDocument", page.StartsNewDocument ? 1 : 0);
            pages.Parameters.AddWithValue("$boundaryConfidence", page.BoundaryConfidence);
            // Boundary reasons are stored in the form BoundaryReasonsRecord.Write produces with
            // the shared JSON options.
            pages.Parameters.AddWithValue("$boundaryReasons", BoundaryReasonsRecord.Write(
                page.BoundaryReasons, _json));
            pages.Parameters.AddWithValue("$pixelWidth", page.PixelWidth);
            pages.Parameters.AddWithValue("$pixelHeight", page.PixelHeight);
            pages.Parameters.AddWithValue("$dpiX", page.DpiX);
            pages.Parameters.AddWithValue("$dpiY", page.DpiY);
            pages.ExecuteNonQuery();
            GatePhases.MarkCurrent("workspace-page-rows");
            // Boundary uses are recorded after the page row exists, inside the same transaction.
            RecordBoundaryImprovementUse(transaction, jobId, batchId, document.Id, page);
            RecordBoundaryLessonUse(transaction, jobId, batchId, document.Id, page);
            GatePhases.MarkCurrent("workspace-boundary-uses");
        }
    }

    // Signals are engine-owned and explanations store the exact schema; reuse
    // cannot change extraction evidence or bless a similarly named document.
    internal static DocumentResult? RelabelMatchingSchema(DocumentResult document,
        DocumentTypeSchema schema)
    {
        // Returns null unless the schema has a non-blank id equal, case-sensitively, to the
        // document's type id and the two field contracts are equal; a type id "inv" against schema
        // id "INV" gives null. A match returns a copy carrying the schema's name and schema
        // version, with every other member unchanged.
        if (string.IsNullOrWhiteSpace(schema.Id)
            || !string.Equals(document.DocumentTypeId, schema.Id, StringComparison.Ordinal)
            || !string.Equals(ContractOf(document.Fields), ContractOf(schema.Fields), StringComparison.Ordinal))
            return null;
        return document with
        {
            DocumentType = schema.Name,
            DocumentTypeSchemaVersion = schema.SchemaVersion
        };
    }

    // Identity and the identifying fields' names and kinds decide; tolerances, anchors,
    // allowed values, and appearances may have been hand-tuned on the imported copy, and
    // that tuning is a policy choice the user made, not a defect to erase.
    internal static bool MatchesSchemaContract(DocumentResult document, DocumentTypeSchema schema)
    {
        // Null ids on either side count as empty, so a document and a schema that both lack an id
        // pass this check.
        if (!string.Equals(document.DocumentTypeId ?? "", schema.Id ?? "", StringComparison.Ordinal))
            return false;
        // Match the label case-insensitively: a genuine rename arrives as a changed job contract.
        if (!string.Equals(document.DocumentType ?? "", schema.Name ?? "", StringComparison.OrdinalIgnoreCase))
            return false;
        // Contracts are compared as whole strings, so the same fields in a different order do not
        // match.
        return string.Equals(ContractOf(document.Fields), ContractOf(schema.Fields),
            StringComparison.Ordinal);
    }

    private static string ContractOf(IReadOnlyList<FieldResult> fields) =>
        Contract(fields.Select(field => (field.FieldId, field.Name, field.FieldKind)));

    private static string ContractOf(IReadOnlyList<FieldSchema> fields) =>
        Contract(fields.Select(field => (field.Id, field.Name, field.Kind)));

    /// <summary>
    /// Fields named "Document type" in any case and fields of kind line-items are left out. Each
    /// remaining field becomes its trimmed, lower-cased id, name and kind joined by U+001E, with a
    /// null id as empty and a null kind as "text". Fields are joined by U+001F in their given
    /// order, so (" INV-1 ", "Total", null) becomes inv-1, total and text joined by U+001E.
    /// </summary>
    private static string Contract(IEnumerable<(string Id, string Name, string Kind)> fields) =>
        string.Join('\u001F', fields
            .Where(field => !field.Name.Equals("Document type", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(field.Kind ?? "", "line-items", StringComparison.OrdinalIgnoreCase))
            .Select(field => string.Join('\u001e',
                (field.Id ?? "").Trim().ToLowerInvariant(),
                field.Name.Trim().ToLowerInvariant(),
                (field.Kind ?? "text").Trim().ToLowerInvariant())));

    /// <summary>
    /// The signature stored on batch_documents is exactly the document's contract string.
    /// </summary>
    private static string FieldContractSignature(IReadOnlyList<FieldResult> fields) =>
        ContractOf(fields);

    /// <summary>
    /// Reads and deserializes a job definition, then completes it with WithFilingUse; it returns
    /// null when no row is visible.
    /// </summary>
    private JobDefinition? ReadJob(string jobId)
    {
        using var guard = Enter("ReadJob");
        using var command = _connection.CreateCommand();
        // A job listed in _activeJobImports is read directly; any other job stays hidden while it
        // has a job_imports row.
        command.CommandText = _activeJobImports.Contains(jobId)
            ? "SELECT definition_json FROM jobs WHERE job_id=$jobId LIMIT 1;"
            : """
SELECT definition_json FROM jobs
WHERE job_id=$jobId AND NOT EXISTS (
    SELECT 1 FROM job_imports importing
    WHERE importing.job_id=jobs.job_id)
LIMIT 1;
""";
        command.Parameters.AddWithValue("$jobId", jobId);
        // The filing use is read under the transaction the connection has open, as the job was.
        return command.ExecuteScalar() is string json
            ? WithFilingUse(_connection, command.Transaction!,
                JsonSerializer.Deserialize<JobDefinition>(json, _json)!)
            : null;
    }

    /// <summary>
    /// A document is ready when it was flagged after export and no longer needs review. Otherwise
    /// it is ready when ReviewState.Settle reports that no review is needed, given the job's type,
    /// review policy and filing and whether the type is missing from the job. The first test
    /// short-circuits, so Settle runs only when that test fails.
    /// </summary>
    private static bool IsDocumentReady(DocumentResult document, JobDefinition? job) =>
        (document?.FlaggedAfterExport is not null && !document.NeedsReview)
            || !ReviewState.Settle(document!, false, TypeOf(job, document),
                true, job?.ReviewPolicy, false,
                false, false, true,
                job?.Filing,
                // The concede index treats a missing schema as a type never in the job. This
                // readiness twin must agree, or an opted-in item the grid concedes away still
                // withholds Complete on a type gone from the contract.
                NamesTypeNotInJob(job, document)).NeedsReview;
}
