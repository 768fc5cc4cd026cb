/*
 * Reads stored batches back out of SQLite, scores how much of a job's checking people have done,
 * and picks which documents in a scan get their type checked. A stored batch's result_json is
 * deserialized and, when it carries no documents, filled from its active batch_documents rows and
 * checked against the batch's promised document_count. Lighter skeleton documents are built
 * straight from columns: pages are gathered per document first, then attached while the documents
 * are read in position order. TypeConfirmationsElsewhere supplies the per-type counts that
 * TypeCheckpoints adds to a scan's own. Methods given a transaction enlist every command in it;
 * the others use the shared connection directly.
 */
namespace ZaldaRen.DocumentEngine;

using Microsoft.Data.Sqlite;
using System.Text.Json;

/// <summary>
/// Saving a batch and loading it back into one of the engine's own results.
/// </summary>
internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// How much of each document type's checking the job has already done, read back now that a
    /// type keeps asking for attention. The first is reading what is on the page, which no answer
    /// counts. What is checked is only what a person said: the AI reviewer's claim to have read
    /// the sheet is an opinion, and grading the engine on it alone was the engine grading itself.
    /// Line items count whole documents while every other type counts page breaks, since the
    /// reader is never asked about a table's boundaries.
    /// </summary>
    private static IReadOnlyList<JobAreaAccuracy> ReadJobAccuracy(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string jobId)
    {
        // Runs one aggregate query whose single row holds seen, answered and right, in that order.
        // Accuracy stays null below 10 answers, and coverage is answered over seen. For example,
        // seen 40, answered 12 and right 9 give accuracy 0.75, coverage 0.3 and the text "9 of 12
        // checked … were already right · 28 never checked". Answered 4 gives a null accuracy and
        // the "too few to score" text.
        JobAreaAccuracy Tally(string area, string sql, string unit)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = sql;
            command.Parameters.AddWithValue("$jobId", jobId);
            using var reader = command.ExecuteReader();
            if (!reader.Read())
            {
                // An aggregate query without GROUP BY returns one row even over no rows, so this
                // branch only guards a query that returns nothing at all.
                return new JobAreaAccuracy(area, 0, 0, 0, null, 0, $"no {unit} read yet");
            }
            // COUNT(*) is never null, so only the two SUM columns need the null check.
            var seen = reader.GetInt32(0);
            // SUM over no rows is null.
            var answered = reader.IsDBNull(1) ? 0 : reader.GetInt32(1);
            var right = reader.IsDBNull(2) ? 0 : reader.GetInt32(2);
            // Coverage is 0 rather than a division by zero when nothing was seen.
            return new JobAreaAccuracy(area, seen, answered, right,
                answered < 10 ? null : (double)right / answered,
                seen == 0 ? 0 : (double)answered / seen,
                answered == 0 ? $"none of the {seen} {unit} has been checked"
                : answered < 10 ? $"only {answered} of {seen} {unit} checked · too few to score"
                : $"{right} of {answered} checked {unit} were already right · {seen - answered} never checked");
        }

        // The four tallies come back in a fixed order. Types and field values count an answer only
        // where a verified value exists and the person-answered expression for that row holds.
        // Breaks count any verified_start as an answer. Field values leave out readings of
        // line-items fields, matched by the fieldId in features_json, or by trimmed,
        // case-insensitive name when that id is absent. A reading is right when its verified value
        // equals its predicted one.
        return
        [
            Tally("Document type",
                $"""
                SELECT COUNT(*),
                       SUM(CASE WHEN answered THEN 1 ELSE 0 END),
                       SUM(CASE WHEN answered AND verified_type = predicted_type THEN 1 ELSE 0 END)
                FROM (SELECT d.verified_type, d.predicted_type,
                             CASE WHEN d.verified_type IS NULL THEN 0 ELSE {PersonAnsweredType("d", "$jobId")} END AS answered
                      FROM document_type_observations d WHERE d.job_id = $jobId);
                """,
                "documents"),
            Tally("Document breaks",
                """
                SELECT COUNT(*),
                       SUM(CASE WHEN verified_start IS NOT NULL THEN 1 ELSE 0 END),
                       SUM(CASE WHEN verified_start IS NOT NULL AND verified_start = predicted_start THEN 1 ELSE 0 END)
                FROM boundary_observations WHERE job_id = $jobId;
                """,
                "page breaks"),
            Tally("Field values",
                $"""
                SELECT COUNT(*),
                       SUM(CASE WHEN answered THEN 1 ELSE 0 END),
                       SUM(CASE WHEN answered AND verified_value = predicted_value THEN 1 ELSE 0 END)
                FROM (SELECT observation.verified_value, observation.predicted_value,
                             CASE WHEN observation.verified_value IS NULL THEN 0 ELSE {PersonAnsweredField("observation", "$jobId")} END AS answered
                FROM field_value_observations AS observation
                WHERE observation.job_id = $jobId
                  -- A line-items field is the table contract, not a scalar reading.
                  -- Counting it here made one table appear twice: once as an empty
                  -- field nobody could confirm and again in the Line items card.
                  AND NOT EXISTS (
                      SELECT 1
                      FROM job_fields AS configured
                      WHERE configured.job_id = observation.job_id
                        AND lower(trim(configured.kind)) = 'line-items'
                        AND (
                            json_extract(observation.features_json, '$.fieldId') = configured.field_id
                            OR (
                                json_extract(observation.features_json, '$.fieldId') IS NULL
                                AND lower(trim(configured.name)) = lower(trim(observation.field_name))
                            )
                        )
                  ));
                """,
                "readings"),
            Tally("Line items",
                $$"""
                WITH tables AS (
                    -- A line-items field is a contract on the configured document
                    -- type. Real extracted documents store rows separately and do
                    -- not carry a synthetic scalar FieldResult for that contract.
                    -- Derive the seen table from the document's configured type so
                    -- the Learning page can show the confirmations operators made.
                    SELECT DISTINCT document.batch_id, document.document_id
                    FROM batch_documents AS document
                    WHERE document.job_id = $jobId
                      AND EXISTS (
                          SELECT 1
                          FROM job_fields AS configured
                          JOIN job_document_types AS configured_type
                            ON configured_type.job_id = configured.job_id
                           AND configured_type.type_id = configured.type_id
                          WHERE configured.job_id = document.job_id
                            AND lower(trim(configured.kind)) = 'line-items'
                            AND (
                                document.document_type_id = configured.type_id
                                OR (
                                    document.document_type_id IS NULL
                                    AND lower(trim(configured_type.name)) = lower(trim(document.document_type))
                                )
                            )
                      )
                ),
                events AS (
                    SELECT correction.*,
                           CASE WHEN json_valid(correction.metadata_json) THEN correction.metadata_json ELSE json_object() END AS metadata
                    FROM correction_events AS correction
                    WHERE correction.job_id = $jobId
                ),
                answers AS (
                    SELECT correction.batch_id,
                           CASE
                               WHEN instr(correction.target_id, ':') > 0
                                   THEN substr(correction.target_id, 1, instr(correction.target_id, ':') - 1)
                               ELSE correction.target_id
                           END AS document_id,
                           MAX(CASE
                               -- The AI reviewer's own row edit grades the table reader only once a person confirmed the
                               -- document after it, as its answers do for types and values.
                               WHEN correction.kind IN ('line-item-added', 'line-item-deleted', 'line-item-correction')
                                 AND json_extract(correction.metadata, '$.confirmedBy') IS 'ai-reviewer'
                                 AND NOT {{PersonConfirmedDocumentAfter("(CASE WHEN instr(correction.target_id, ':') > 0 THEN substr(correction.target_id, 1, instr(correction.target_id, ':') - 1) ELSE correction.target_id END)", "correction.occurred_at", "$jobId")}} THEN 0
                               WHEN correction.kind IN ('line-item-added', 'line-item-deleted') THEN 1
                               WHEN correction.kind = 'line-item-correction' THEN CASE
                                   -- The renderer also writes this event when a row
                                   -- is merely confirmed. Verification, confidence,
                                   -- arithmetic and citation metadata are not edits
                                   -- to the captured values. Keep the ledger intact;
                                   -- compare its actual row values for this metric.
                                   WHEN COALESCE(json_valid(correction.before_json), 0) = 0
                                     OR COALESCE(json_valid(correction.after_json), 0) = 0 THEN 1
                                   WHEN json_type(correction.before_json, '$.row') IS NOT 'object'
                                     OR json_type(correction.after_json, '$.row') IS NOT 'object'
                                     OR json_extract(correction.before_json, '$.row.rowNumber') IS NULL
                                     OR json_extract(correction.after_json, '$.row.rowNumber') IS NULL THEN 1
                                   WHEN json_extract(correction.before_json, '$.documentId') IS NOT json_extract(correction.after_json, '$.documentId')
                                     OR json_extract(correction.before_json, '$.row.rowNumber') IS NOT json_extract(correction.after_json, '$.row.rowNumber')
                                     OR json_extract(correction.before_json, '$.row.description') IS NOT json_extract(correction.after_json, '$.row.description')
                                     OR json_extract(correction.before_json, '$.row.quantity') IS NOT json_extract(correction.after_json, '$.row.quantity')
                                     OR json_extract(correction.before_json, '$.row.unitPrice') IS NOT json_extract(correction.after_json, '$.row.unitPrice')
                                     OR json_extract(correction.before_json, '$.row.amount') IS NOT json_extract(correction.after_json, '$.row.amount') THEN 1
                                   ELSE 0 END
                               ELSE 0 END) AS changed,
                           -- Checked means a person checked it, as for types and values above: the AI reviewer
                           -- confirms a table only where its rows agree with the first reading, so only an untagged
                           -- whole-document answer counts. A person's confirmation carries confirmedWithDocument
                           -- whenever it came, so it counts the table after the reviewer's too.
                           MAX(json_extract(correction.metadata, '$.confirmedWithDocument') = 1
                               AND json_extract(correction.metadata, '$.confirmedBy') IS NOT 'ai-reviewer') AS confirmed
                    FROM events AS correction
                    GROUP BY correction.batch_id, document_id
                )
                SELECT COUNT(*),
                       SUM(CASE WHEN COALESCE(answers.confirmed, 0) = 1 OR COALESCE(answers.changed, 0) = 1 THEN 1 ELSE 0 END),
                       SUM(CASE WHEN COALESCE(answers.confirmed, 0) = 1 AND COALESCE(answers.changed, 0) = 0 THEN 1 ELSE 0 END)
                FROM tables
                LEFT JOIN answers
                  ON answers.batch_id = tables.batch_id AND answers.document_id = tables.document_id;
                """,
                "tables"),
        ];
    }

    /// <summary>
    /// Lists every batch id of the job in whatever order SQLite returns them, since there is no
    /// ORDER BY. Returns an empty list for an unknown job.
    /// </summary>
    private List<string> BatchIdsOfCore(string jobId)
    {
        var ids = new List<string>();
        using var command = _connection.CreateCommand();
        command.CommandText = "SELECT batch_id FROM batches WHERE job_id = $jobId;";
        command.Parameters.AddWithValue("$jobId", jobId);
        using var reader = command.ExecuteReader();
        while (reader.Read()) { ids.Add(reader.GetString(0)); }
        return ids;
    }

    /// <summary>
    /// Returns null when there is no matching row or its result_json is not text. A deserialized
    /// null also passes through HydrateBatch unchanged as null.
    /// </summary>
    private ProcessResult ReadBatchCore(string jobId, string batchId)
    {
        using var command = _connection.CreateCommand();
        command.CommandText = "SELECT result_json FROM batches WHERE job_id = $jobId AND batch_id = $batchId LIMIT 1;";
        command.Parameters.AddWithValue("$jobId", jobId);
        command.Parameters.AddWithValue("$batchId", batchId);
        // ExecuteScalar yields null for no row and DBNull for a NULL column, and both fail the
        // string pattern.
        return command.ExecuteScalar() is string json
            ? HydrateBatch(JsonSerializer.Deserialize<ProcessResult>(json, _json), _connection, null)
            : null;
    }

    /// <summary>
    /// Fills in documents only for a stored result that holds none; a result that already carries
    /// documents is returned as is. Active rows are read in position order, and any row that
    /// deserializes to null is skipped. After the count check, a batch with no readable rows is
    /// returned unchanged; otherwise `with` yields a new record with only Documents replaced.
    /// </summary>
    private ProcessResult HydrateBatch(
        ProcessResult batch,
        SqliteConnection connection,
        SqliteTransaction? transaction)
    {
        // A non-empty Documents list is trusted without reading rows or checking the promised
        // count.
        if (batch is null || batch.Documents.Count > 0)
        {
            return batch;
        }
        using var command = connection.CreateCommand();
        // Microsoft.Data.Sqlite rejects a command left without the connection's pending
        // transaction. Setting it also lets the read see the caller's uncommitted writes.
        if (transaction is not null)
        {
            command.Transaction = transaction;
        }
        command.CommandText = "SELECT document_json FROM batch_documents WHERE batch_id = $batchId AND workflow_state = 'active' ORDER BY position;";
        command.Parameters.AddWithValue("$batchId", batch.BatchId);
        var documents = new List<DocumentResult>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var document = JsonSerializer.Deserialize<DocumentResult>(reader.GetString(0), _json);
            if (document is not null)
            {
                documents.Add(document);
            }
        }
        // A diagnostics hook called with the batch id just before the count check; when it is
        // unset, the null-conditional call does nothing.
        Diagnostics.BeforePromisedCountCheck?.Invoke(batch.BatchId);
        // Throws when the active, readable rows supply a different number of documents than the
        // batch promises, instead of returning a shorter or longer list.
        VerifyPromisedDocumentCount(connection, transaction, batch.BatchId, documents.Count);
        return documents.Count == 0 ? batch : batch with { Documents = documents };
    }

    /// <summary>
    /// Skips the check when the batch row is missing, document_count is NULL or not an integer, or
    /// the count is 0 or less. Microsoft.Data.Sqlite returns INTEGER columns as long, which the
    /// pattern expects. For example, a promised 3 with 2 rows supplied throws InvalidDataException.
    /// </summary>
    private static void VerifyPromisedDocumentCount(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        string batchId,
        int supplied)
    {
        using var command = connection.CreateCommand();
        if (transaction is not null)
        {
            command.Transaction = transaction;
        }
        command.CommandText = "SELECT document_count FROM batches WHERE batch_id = $batchId;";
        command.Parameters.AddWithValue("$batchId", batchId);
        if (command.ExecuteScalar() is long expected
            && expected > 0
            && supplied != expected)
        {
            throw new InvalidDataException(
                $"Batch {batchId} promises {expected} documents but its rows supply {supplied}.");
        }
    }

    /// <summary>
    /// Drops the position and page count from each skeleton row, keeping the rows' position order.
    /// </summary>
    private List<DocumentResult> ReadDocumentSkeletons(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        string batchId) =>
        ReadDocumentSkeletonRows(connection, transaction, batchId).Select(row => row.Document).ToList();

    /// <summary>
    /// Builds lightweight documents from columns alone: text, fields, OCR output and engine details
    /// are left empty, zero or null. Only active documents are read, and `only`, when given,
    /// narrows both queries to those document ids. Each tuple carries the stored position and
    /// page_count alongside the document.
    /// </summary>
    private List<(long Position, DocumentResult Document, long AnalysePages)> ReadDocumentSkeletonRows(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        string batchId,
        IReadOnlyCollection<string>? only = null)
    {
        // Keys are compared ordinally, matching SQL's exact equality on document_id.
        var pagesByDocument = new Dictionary<string, List<PageResult>>(StringComparer.Ordinal);
        // A single blank engine record is shared by every page, since no engine details are read
        // here.
        var placeholderEngine = new OcrEngineInfo(
            "", "", "", "", "", "", false);
        using (var pageCommand = connection.CreateCommand())
        {
            if (transaction is not null)
            {
                pageCommand.Transaction = transaction;
            }
            // Ordering by document, then page_position, fills each document's list in page order.
            // The page query repeats the active-document and `only` filters so pages of inactive
            // documents never attach.
            pageCommand.CommandText =
                """
                SELECT document_id, page_number, preview_path, source_path, source_page_number,
                       source_occurrence_id, starts_new_document, boundary_confidence, boundary_reasons_json,
                       pixel_width, pixel_height, dpi_x, dpi_y, teaching_source_hash
                FROM batch_pages
                WHERE batch_id = $batchId
                  AND document_id IN (
                      SELECT document_id FROM batch_documents
                      WHERE batch_id = $batchId AND workflow_state = 'active')
                  AND ($only IS NULL OR document_id IN (SELECT value FROM json_each($only)))
                ORDER BY document_id, page_position;
                """;
            pageCommand.Parameters.AddWithValue("$batchId", batchId);
            // The filter is read by json_each as a JSON array. When DocumentFilter yields null,
            // DBNull makes `$only IS NULL` true and no filter applies.
            pageCommand.Parameters.AddWithValue("$only", DocumentFilter(only) ?? (object)DBNull.Value);
            using var reader = pageCommand.ExecuteReader();
            while (reader.Read())
            {
                var documentId = reader.GetString(0);
                var reasons = BoundaryReasonsRecord.Read(reader.GetString(8), _json);
                if (!pagesByDocument.TryGetValue(documentId, out var pages))
                {
                    // A list is created the first time a document's id appears and is then reused
                    // for its later pages.
                    pagesByDocument[documentId] = pages = [];
                }
                // Stored columns fill their positions in the record, and every other position
                // takes a blank, false or default value. starts_new_document is stored as an
                // integer and becomes true only when it equals 1. Nullable source path, occurrence
                // id and teaching hash are mapped to null.
                pages.Add(new PageResult(
                    reader.GetInt32(1), reader.GetString(2), string.Empty, 0, placeholderEngine, 0, 0,
                    [], [], [], reader.GetInt32(6) == 1, reader.GetDouble(7), reasons, 0, 0, 0,
                    false, null, 0, 0, reader.GetInt32(9), reader.GetInt32(10),
                    reader.GetDouble(11), reader.GetDouble(12), reader.IsDBNull(3) ? null : reader.GetString(3), reader.GetInt32(4),
                    reader.IsDBNull(5) ? null : reader.GetString(5), false, "standard", null, null, null,
                    reader.IsDBNull(13) ? null : reader.GetString(13)));
            }
        }
        var rows = new List<(long Position, DocumentResult Document, long AnalysePages)>();
        using var command = connection.CreateCommand();
        if (transaction is not null)
        {
            command.Transaction = transaction;
        }
        command.CommandText =
            """
            SELECT document_id, source_name, document_type, document_type_id,
                   document_type_schema_version, field_contract_signature,
                   document_type_confidence, document_type_verified, needs_review, needs_teaching, position, page_count
            FROM batch_documents WHERE batch_id = $batchId AND workflow_state = 'active'
              AND ($only IS NULL OR document_id IN (SELECT value FROM json_each($only)))
            ORDER BY position;
            """;
        command.Parameters.AddWithValue("$batchId", batchId);
        command.Parameters.AddWithValue("$only", DocumentFilter(only) ?? (object)DBNull.Value);
        // The page reader is disposed before this second reader opens, so every document row can
        // attach its complete page list.
        using var documents = command.ExecuteReader();
        while (documents.Read())
        {
            var documentId = documents.GetString(0);
            // Columns 10 and 11 give the tuple's position and page count. A document with no page
            // rows gets an empty list. needs_review and document_type_verified are true only at 1,
            // while needs_teaching is true for any non-zero value.
            rows.Add((
                documents.GetInt64(10),
                new DocumentResult(
                    documentId,
                    documents.GetString(1),
                    string.Empty,
                    documents.GetString(2),
                    documents.GetDouble(6),
                    (IReadOnlyList<PageResult>)(pagesByDocument.GetValueOrDefault(documentId) ?? []),
                    [],
                [],
                [],
                documents.GetInt32(8) == 1,
                [],
                documents.GetInt32(7) == 1,
                documents.IsDBNull(3) ? null : documents.GetString(3),
                documents.GetInt32(4),
                null,
                null,
                null,
                0,
                null,
                documents.IsDBNull(5) ? null : documents.GetString(5),
                null,
                null,
                false,
                DocumentTypeTrustLevel.Unspecified,
                documents.GetInt32(9) != 0),
                documents.GetInt64(11)));
        }
        return rows;
    }

    /// <summary>
    /// Which documents of one scan stop to have their type checked: for each type not yet confirmed
    /// past the end of the ramp, the unconfirmed document at which the type reaches its next rung
    /// (or its last document, if the scan holds fewer). A type is checked at most once per scan.
    /// </summary>
    internal static IReadOnlySet<int> TypeCheckpoints(
        IReadOnlyList<(string DocumentType, bool Strong)> documents,
        IReadOnlyDictionary<string, int>? confirmedElsewhere = null,
        IReadOnlySet<int>? copies = null)
    {
        // Both tallies are keyed case-insensitively, so "Invoice" and "invoice" count as one type.
        // total counts every document of a type, and confirmed counts only the strong ones.
        var confirmed = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var total = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var (type, strong) in documents)
        {
            total[type] = total.GetValueOrDefault(type) + 1;
            if (strong) { confirmed[type] = confirmed.GetValueOrDefault(type) + 1; }
        }
        // Confirmations from other batches are added to this scan's strong ones, so a type can
        // start partway up its ramp.
        if (confirmedElsewhere is not null)
        {
            foreach (var (type, count) in confirmedElsewhere) { confirmed[type] = confirmed.GetValueOrDefault(type) + count; }
        }
        var checkpoints = new HashSet<int>();
        var seen = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var checkpointed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // index is the 1-based occurrence of the type in the scan. It counts strong documents and
        // copies as well, even though neither can become a checkpoint.
        for (var position = 0; position < documents.Count; position++)
        {
            var (documentType, strong) = documents[position];
            var index = seen[documentType] = seen.GetValueOrDefault(documentType) + 1;
            // A document is checked once per type. The ladder counts confirmations, and a page repeated
            // in the same scan is one sheet that brought its own comparison: without this, copies of an
            // unconfirmed page promoted themselves up their own rung and engaged Ask-mode-only answers
            // without a single confirmation from anyone.
            if (!strong && !checkpointed.Contains(documentType) && copies?.Contains(position) != true)
            {
                // A type with at least as many confirmations as the ramp has entries is never
                // checked again. Otherwise the ramp entry at the confirmation count is capped at
                // the scan's total. For example, with 2 confirmations, 3 documents of the type and
                // a ramp entry of 5 there, needed is 3, so the third one stops if it is
                // unconfirmed and not a copy; if it is strong or a copy, the type gets no
                // checkpoint in this scan.
                var have = confirmed.GetValueOrDefault(documentType);
                if (have < TypeConfirmationRamp.Length)
                {
                    var needed = Math.Min(TypeConfirmationRamp[have], total.GetValueOrDefault(documentType));
                    // Marking the type means later documents of it are skipped, so each type
                    // contributes at most one position.
                    if (index >= needed) { checkpoints.Add(position); checkpointed.Add(documentType); }
                }
            }
        }
        return checkpoints;
    }

    /// <summary>
    /// Confirmations of each document type already earned by other batches, read back so a type
    /// keeps climbing its ladder batch by batch — a batch's first document otherwise always stays
    /// on the page. Only confirmations that stand: a document re-filed since the count excludes
    /// itself, likewise one whose reading was corrected toward another type, and a correction
    /// since a confirmation rescinds it.
    /// </summary>
    internal Dictionary<string, int> TypeConfirmationsElsewhere(
        SqliteTransaction transaction, string jobId, string batchId)
    {
        // Counts, per verified type, the verified observations in the job's other batches that
        // teach a type and came after the newest correction away from that type. against_newest
        // keeps the latest correction time for each predicted type. COALESCE to '' lets types with
        // no correction pass for any non-empty verified_at. Times are compared as text.
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            $$"""
            WITH against_newest AS MATERIALIZED (
                SELECT against.predicted_type AS kind, MAX(against.verified_at) AS disagreed_at
                FROM document_type_observations AS against
                WHERE against.job_id = $jobId
                  AND against.verification_source = $corrected AND {{TeachesType("against", "$jobId")}}
                GROUP BY against.predicted_type)
            SELECT agreed.verified_type, COUNT(*)
            FROM document_type_observations AS agreed
            LEFT JOIN against_newest ON against_newest.kind = agreed.verified_type
            WHERE agreed.job_id = $jobId
              AND agreed.batch_id <> $batchId
              AND agreed.verification_source = $verified
              AND agreed.verified_type IS NOT NULL AND {{TeachesType("agreed", "$jobId")}}
              AND agreed.verified_at > COALESCE(against_newest.disagreed_at, '')
            GROUP BY agreed.verified_type;
            """;
        command.Parameters.AddWithValue("$jobId", jobId);
        command.Parameters.AddWithValue("$batchId", batchId);
        command.Parameters.AddWithValue("$verified", "document-type-verified");
        command.Parameters.AddWithValue("$corrected", "document-type-correction");
        using var reader = command.ExecuteReader();
        // Counts are narrowed from SQLite's long to int and stored under case-insensitive keys.
        while (reader.Read()) { counts[reader.GetString(0)] = (int)reader.GetInt64(1); }
        return counts;
    }

    /// <summary>
    /// Claims, for this job, each distinct work-root directory named by a page's preview path.
    /// Paths that yield no root name are ignored. A new root is inserted with no owning process and
    /// with claimed_at and released_at both set to now. An existing row is left untouched by ON
    /// CONFLICT, so the read that follows decides.
    /// </summary>
    private void RegisterReferencedJobWorkRoots(
        SqliteTransaction transaction,
        string jobId,
        ProcessResult result)
    {
        // Roots are deduplicated case-insensitively, so differently cased paths make only one
        // insert and one check.
        foreach (var rootName in result.Documents
                     .SelectMany(document => document.Pages)
                     .Select(page => TryJobWorkRootName(page.PreviewPath))
                     .Where(rootName => rootName is not null)
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            using (var registered = _connection.CreateCommand())
            {
                registered.Transaction = transaction;
                registered.CommandText =
                    """
                    INSERT INTO job_work_roots(
                        root_name,job_id,owner_process_id,owner_process_started_utc_ticks,
                        claimed_at,released_at)
                    VALUES($root,$jobId,NULL,NULL,$now,$now)
                    ON CONFLICT(root_name) DO NOTHING;
                    """;
                registered.Parameters.AddWithValue("$root", rootName!);
                registered.Parameters.AddWithValue("$jobId", jobId);
                // The round-trip "O" format stores an ISO 8601 UTC timestamp with offset.
                registered.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
                registered.ExecuteNonQuery();
            }
            using var owner = _connection.CreateCommand();
            owner.Transaction = transaction;
            owner.CommandText = "SELECT job_id FROM job_work_roots WHERE root_name=$root LIMIT 1;";
            owner.Parameters.AddWithValue("$root", rootName!);
            // Throws, inside the caller's transaction, when the root's row is missing or belongs
            // to a different job; an exact ordinal match with this job passes.
            if (owner.ExecuteScalar() is not string existing || !existing.Equals(jobId, StringComparison.Ordinal))
            {
                throw new InvalidDataException("A page-work directory is already owned by a different job.");
            }
        }
    }

    /// <summary>
    /// Returns the job id that owns the batch, or null when there is no such batch or its job_id is
    /// not text. The command runs on the transaction's own connection and inside that transaction.
    /// </summary>
    private static string? BatchOwnerJob(SqliteTransaction transaction, string batchId)
    {
        using var command = transaction.Connection!.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT job_id FROM batches WHERE batch_id = $batchId LIMIT 1;";
        command.Parameters.AddWithValue("$batchId", batchId);
        return command.ExecuteScalar() as string;
    }
}
