/*
 * Computes review-impact data for a job from SQLite batch documents and correction events.
 * ReadReviewImpactParts runs inside a caller's transaction and gathers, per document of one batch,
 * bucketed confidences for the document type, the weakest field, each field and the first-page
 * boundary. A test helper counts the same signals into 101-slot histograms for the job's most
 * recently completed batch, applying the same field filters. GetReviewOutcomes and GetReviewWeek
 * each run one aggregate query through ReadSnapshot, counting operator confirmations and how many
 * of those documents were changed by a correction not confirmed by the AI reviewer; both queries
 * define a changed document the same way.
 */
using Microsoft.Data.Sqlite;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Returns one ReviewImpactPart per document id seen in either batch_documents or the
    /// first-page rows of batchId, narrowed to documents by the helpers that build the FROM, index
    /// hint and match clauses. It must run on the given connection and transaction. Ids seen only
    /// on a first page get Loaded false, -1 values and no fields.
    /// </summary>
    private Dictionary<string, ReviewImpactPart> ReadReviewImpactParts(
        SqliteConnection connection, SqliteTransaction transaction,
        string batchId, IReadOnlyCollection<string> documents)
    {
        CountPanelPartsLoaded("read:review-impact", documents);
        // Accumulator keyed by document id with ordinal comparison; -1 marks a value the document
        // did not supply.
        var parts = new Dictionary<string, (bool Loaded, int DocumentType, int DocumentLowest,
            List<(string Key, string Id, string Name, int Confidence)> Fields)>(StringComparer.Ordinal);
        // Interns field names and ids: each string maps to the first equal instance seen, so a
        // name repeated across many documents shares one string object in the result. Names and
        // ids share this table, which is harmless because every entry maps to an equal string.
        var columns = new Dictionary<string, string>(StringComparer.Ordinal);
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText =
                $"""
                SELECT d.document_id, d.document_json, d.document_type_confidence, d.document_type_verified
                FROM {DrivenBy(documents)} batch_documents AS d {IndexedBy(documents, "ix_batch_documents_document_key")}
                WHERE d.batch_id = $batchId AND {DrivenMatch(documents, "d.document_id")};
                """;
            command.Parameters.AddWithValue("$batchId", batchId);
            // The document filter travels as a parameter, or as DBNull when DocumentFilter gives
            // null.
            command.Parameters.AddWithValue("$documents", (object?)DocumentFilter(documents) ?? DBNull.Value);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var fields = new List<(string Key, string Id, string Name, int Confidence)>();
                // These stay -1 when the JSON fails to parse, deserializes to null, or when no
                // field passes the filters below.
                var documentType = -1;
                var documentLowest = -1;
                DocumentResult document = null;
                // Malformed JSON is swallowed; the row is still recorded below with Loaded true,
                // -1 values and no fields.
                try { document = JsonSerializer.Deserialize<DocumentResult>(reader.GetString(1), _json); }
                catch (JsonException) { }
                // The document-type confidence is bucketed only when document_type_verified is
                // false and the type source does not start with "layout"; otherwise documentType
                // stays -1.
                if (document is not null)
                {
                    // Documents type by the layout's class where it has one: the model's reply is then re-derived
                    // before the review contract reads it, and relocating the boundaries it kept first disproves the
                    // kind it read from them.
                    if (!reader.GetBoolean(3)
                        && !(document.DocumentTypeSource ?? "").StartsWith("layout", StringComparison.Ordinal))
                        documentType = ReviewImpactBucket(reader.GetDouble(2));
                    // double.MaxValue is a sentinel: if no field survives the filters it remains,
                    // and documentLowest stays -1.
                    var lowest = double.MaxValue;
                    foreach (var field in document.Fields)
                    {
                        // Skips the document-type pseudo-field (compared ignoring case), fields
                        // already verified and blank values; none of these count toward the lowest
                        // confidence either.
                        if (field.Name.Equals("Document type", StringComparison.OrdinalIgnoreCase)
                            || field.Verified || string.IsNullOrWhiteSpace(field.Value))
                            continue;
                        // The operator's own answer to a question the automation could not settle is
                        // withheld from that automation's training (U77): it had resolved it once already.
                        if ((field.Source ?? "").StartsWith(CalibrationEndedByOperator, StringComparison.OrdinalIgnoreCase))
                            continue;
                        if (!columns.TryGetValue(field.Name, out var column))
                            columns[field.Name] = column = field.Name;
                        // A field with a FieldId is keyed by the interned id; one without is keyed
                        // by its name and carries a null Id.
                        var id = field.FieldId != null
                            ? columns.TryGetValue(field.FieldId, out var known) ? known : columns[field.FieldId] = field.FieldId
                            : null;
                        // Each entry holds the bucket of this field's own confidence, not the
                        // document minimum.
                        fields.Add((id ?? column, id, column, ReviewImpactBucket(field.Confidence)));
                        lowest = Math.Min(lowest, field.Confidence);
                    }
                    // Example: fields at 0.92 and 0.41 leave lowest at 0.41, which is bucketed
                    // once here.
                    if (lowest != double.MaxValue) documentLowest = ReviewImpactBucket(lowest);
                }
                // A later row with the same document id overwrites the earlier entry.
                parts[reader.GetString(0)] = (true, documentType, documentLowest, fields);
            }
        }
        // Only page_position 0 is read, giving one bucketed boundary confidence per document.
        var firstPage = new Dictionary<string, int>(StringComparer.Ordinal);
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText =
                $"""
                SELECT p.document_id, p.boundary_confidence
                FROM {DrivenBy(documents)} batch_pages AS p {IndexedBy(documents, "ix_batch_pages_document_key")}
                WHERE p.batch_id = $batchId AND p.page_position = 0 AND {DrivenMatch(documents, "p.document_id")};
                """;
            command.Parameters.AddWithValue("$batchId", batchId);
            command.Parameters.AddWithValue("$documents", (object?)DocumentFilter(documents) ?? DBNull.Value);
            using var reader = command.ExecuteReader();
            while (reader.Read()) firstPage[reader.GetString(0)] = ReviewImpactBucket(reader.GetDouble(1));
        }
        var result = new Dictionary<string, ReviewImpactPart>(StringComparer.Ordinal);
        // Remove takes each matched first page out of firstPage, so the next loop sees only pages
        // whose document had no batch_documents row.
        foreach (var (documentId, part) in parts)
            result[documentId] = new(part.Loaded, part.DocumentType, part.DocumentLowest,
                firstPage.Remove(documentId, out var boundary) ? boundary : -1, part.Fields);
        // Example: a documents row for A plus first pages for A and B yield A with its boundary
        // and B as not loaded with only a boundary bucket.
        foreach (var (documentId, boundary) in firstPage)
            result[documentId] = new(false, -1, -1, boundary, Array.Empty<(string, string, string, int)>());
        return result;
    }
    /// <summary>
    /// Counts the same signals as ReadReviewImpactParts into 101-slot arrays for the job's batch
    /// with the latest completed_at, returning null when the job has no batch. It holds the read
    /// guard and uses the shared read connection without a transaction.
    /// </summary>
    internal ReviewImpactProfile GetReviewImpactHistogramsBySweepForTests(string jobId)
    {
        // Maps a confidence to slot 0..100: 0.874 rounds to 87, 1.3 clamps to 100 and -0.2 clamps
        // to 0.
        int Bucket(double confidence) => Math.Clamp((int)Math.Round(confidence * 100), 0, 100);
        using var guard = EnterRead();
        using var batchCommand = _readConnection.CreateCommand();
        batchCommand.CommandText = "SELECT batch_id FROM batches WHERE job_id = $jobId ORDER BY completed_at DESC LIMIT 1;";
        batchCommand.Parameters.AddWithValue("$jobId", jobId);
        // ExecuteScalar yields null when no batch row exists, so the type pattern fails and null
        // is returned.
        if (batchCommand.ExecuteScalar() is not string batchId) return null;
        var documentTypeLow = new int[101];
        var documentLow = new int[101];
        // Field histograms are keyed by FieldId or else name, compared ignoring case, unlike the
        // ordinal keys in ReadReviewImpactParts.
        var histograms = new Dictionary<string, (string FieldId, string FieldName, int[] Counts)>(StringComparer.OrdinalIgnoreCase);
        var documents = 0;
        // (U83/U77): a prior human answer is not a reviewable uncertainty, so it is
        // excluded from both the training signal and the document's readiness (matching Assess).
        string originalDocumentId = null;
        using (var documentCommand = _readConnection.CreateCommand())
        {
            documentCommand.CommandText =
                """
                SELECT document_id, document_json, document_type_confidence, document_type_verified, position
                FROM batch_documents WHERE batch_id = $batchId ORDER BY position;
                """;
            documentCommand.Parameters.AddWithValue("$batchId", batchId);
            using var reader = documentCommand.ExecuteReader();
            while (reader.Read())
            {
                // Counted before parsing, so documents includes rows whose JSON is malformed or
                // null.
                documents++;
                // The position-0 document is remembered so its first-page boundary is left out of
                // firstPageLow below.
                if (reader.GetInt32(4) == 0) originalDocumentId = reader.GetString(0);
                DocumentResult document;
                // Rows that fail to parse contribute only to the document count.
                try { document = JsonSerializer.Deserialize<DocumentResult>(reader.GetString(1), _json); }
                catch (JsonException) { continue; }
                if (document is null) continue;
                if (!reader.GetBoolean(3)
                    && !(document.DocumentTypeSource ?? "").StartsWith("layout", StringComparison.Ordinal))
                    documentTypeLow[Bucket(reader.GetDouble(2))]++;
                var lowest = double.MaxValue;
                foreach (var field in document.Fields)
                {
                    if (field.Name.Equals("Document type", StringComparison.OrdinalIgnoreCase)
                        || field.Verified || string.IsNullOrWhiteSpace(field.Value))
                        continue;
                    if ((field.Source ?? "").StartsWith(CalibrationEndedByOperator, StringComparison.OrdinalIgnoreCase))
                        continue;
                    // Example: a field with no FieldId named Total at 0.66 adds one to
                    // histograms["Total"].Counts[66].
                    var key = field.FieldId ?? field.Name;
                    if (!histograms.TryGetValue(key, out var histogram))
                        histograms[key] = histogram = (field.FieldId, field.Name, new int[101]);
                    histogram.Counts[Bucket(field.Confidence)]++;
                    lowest = Math.Min(lowest, field.Confidence);
                }
                // One count per document, in the slot of its weakest qualifying field.
                if (lowest != double.MaxValue) documentLow[Bucket(lowest)]++;
            }
        }
        var firstPageLow = new int[101];
        using (var boundaryCommand = _readConnection.CreateCommand())
        {
            boundaryCommand.CommandText =
                """
                SELECT document_id, boundary_confidence FROM batch_pages
                WHERE batch_id = $batchId AND page_position = 0;
                """;
            boundaryCommand.Parameters.AddWithValue("$batchId", batchId);
            using var reader = boundaryCommand.ExecuteReader();
            // When no position-0 document was read, originalDocumentId is null and every first
            // page is counted.
            while (reader.Read())
                if (reader.GetString(0) != originalDocumentId)
                    firstPageLow[Bucket(reader.GetDouble(1))]++;
        }
        // The field list follows the dictionary's enumeration order.
        return new(documents, documentTypeLow, firstPageLow, documentLow,
            histograms.Values.Select(entry => new FieldImpactHistogram(entry.FieldId, entry.FieldName, entry.Counts)).ToList());
    }
    /// <summary>
    /// Returns four counts for the job: documents confirmed in the seven days before now with
    /// waitedForReview true; those among them with no change; the newest copies of up to 100 recent
    /// documents; and how many of those were changed.
    /// </summary>
    public ReviewOutcomes GetReviewOutcomes(string jobId, DateTimeOffset now) => ReadSnapshot<ReviewOutcomes>((connection, transaction) =>
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // changed takes the document id before the first ':' of each listed correction's target,
        // plus, for each split or merge, ids present after the event whose id and pages pair was
        // absent before it. Example: before [{A,[1]},{B,[2]}] and after [{A,[1,2]}] yields A,
        // because its pages differ. Events whose before JSON has no documents array add nothing
        // through that branch, and invalid JSON is read as '{}'. IS NOT 'ai-reviewer' keeps rows
        // whose confirmedBy is missing or whose metadata is invalid.
        command.CommandText =
            """
            WITH boundary_records AS (
                SELECT rowid AS event,
                       CASE WHEN json_valid(after_json) THEN after_json ELSE '{}' END AS after,
                       CASE WHEN json_valid(before_json) THEN before_json ELSE '{}' END AS before
                FROM correction_events
                WHERE job_id=$job AND kind IN ('boundary-split','boundary-merge')
                  AND (CASE WHEN json_valid(metadata_json) THEN json_extract(metadata_json, '$.confirmedBy') END) IS NOT 'ai-reviewer'
            ), changed AS (
                -- Targets are the document, or the document then ':' and a field, row, page or boundary.
                SELECT CASE WHEN instr(target_id, ':') > 0
                    THEN substr(target_id, 1, instr(target_id, ':') - 1) ELSE target_id END AS document_id
                FROM correction_events
                WHERE job_id=$job AND kind IN ('field-value-correction','document-type-correction',
                    'line-item-correction','line-item-added','line-item-deleted',
                    'boundary-split','boundary-merge','page-removed','page-turned')
                  AND (CASE WHEN json_valid(metadata_json) THEN json_extract(metadata_json, '$.confirmedBy') END) IS NOT 'ai-reviewer'
                UNION
                -- Each record's documents after it, less those it held before with the same pages: a set difference
                -- per record (EXCEPT), not every document after checked against every document before. That pairwise
                -- check made the documents list's tips take a minute on a job with hundreds of joins of a 300-document
                -- batch, and the window asks for them every half minute (RMT, 2026-11-02: 53 s a call).
                SELECT id FROM (
                    SELECT boundary.event, json_extract(a.value, '$.id') AS id, json_extract(a.value, '$.pages') AS pages
                    FROM boundary_records boundary, json_each(boundary.after, '$.documents') a
                    WHERE a.type = 'object' AND json_type(boundary.before, '$.documents') = 'array'
                    EXCEPT
                    SELECT boundary.event, json_extract(b.value, '$.id'), json_extract(b.value, '$.pages')
                    FROM boundary_records boundary, json_each(boundary.before, '$.documents') b
                    WHERE b.type = 'object' AND json_type(boundary.before, '$.documents') = 'array'
                )
                WHERE id IS NOT NULL
            ), confirmed AS (
                SELECT c.target_id AS document_id,
                    MAX(CASE WHEN json_extract(c.metadata_json, '$.waitedForReview') = 1 THEN 1 ELSE 0 END) AS waited
                FROM correction_events c
                WHERE c.job_id=$job AND c.kind='document-confirmed' AND c.occurred_at >= $since AND (CASE WHEN json_valid(metadata_json) THEN json_extract(metadata_json, '$.confirmedBy') END) IS NOT 'ai-reviewer'
                  AND json_valid(c.metadata_json)
                  AND json_type(c.metadata_json, '$.waitedForReview') IN ('true','false')
                  AND NOT EXISTS (SELECT 1 FROM correction_events w
                      WHERE w.job_id=c.job_id AND w.kind='confirmation-withdrawn'
                        AND w.target_id=c.target_id AND w.occurred_at > c.occurred_at)
                GROUP BY c.target_id
            ), ranked AS (
                -- Older batches can keep a copy of the same stable document; count it once.
                SELECT d.document_id, b.completed_at, b.rowid AS batch_row, d.position,
                    ROW_NUMBER() OVER (PARTITION BY d.document_id ORDER BY b.completed_at DESC, b.rowid DESC) AS revision
                FROM batch_documents d
                JOIN batches b ON b.batch_id=d.batch_id AND b.job_id=d.job_id
                WHERE d.job_id=$job
            ), recent AS (
                SELECT document_id FROM ranked WHERE revision=1
                ORDER BY completed_at DESC, batch_row DESC, position DESC
                LIMIT $recent
            )
            SELECT
              (SELECT COUNT(*) FROM confirmed WHERE waited=1),
              (SELECT COUNT(*) FROM confirmed WHERE waited=1 AND document_id NOT IN (SELECT document_id FROM changed)),
              (SELECT COUNT(*) FROM recent),
              (SELECT COUNT(*) FROM recent WHERE document_id IN (SELECT document_id FROM changed));
            """;
        // confirmed keeps document-confirmed events with valid metadata holding a boolean
        // waitedForReview, not confirmed by the AI reviewer and with no later
        // confirmation-withdrawn for the same target; waited is 1 when any kept event had
        // waitedForReview true, which json_extract returns as 1.
        command.Parameters.AddWithValue("$job", jobId);
        // Seven days before now in UTC round-trip text; occurred_at is compared to it as text, so
        // ordering holds when occurred_at is written in that same form.
        command.Parameters.AddWithValue("$since", now.ToUniversalTime().AddDays(-7).ToString("O"));
        // ranked keeps each document's newest copy across batches (latest completed_at, then
        // higher batch rowid), and recent takes the 100 newest of those by batch, then by position
        // descending.
        command.Parameters.AddWithValue("$recent", 100);
        using var reader = command.ExecuteReader();
        // The outer SELECT is all scalar subqueries, so it always returns exactly one row.
        reader.Read();
        return new(reader.GetInt32(0), reader.GetInt32(1), reader.GetInt32(2), reader.GetInt32(3));
    });
    /// <summary>
    /// Uses the same changed definition as GetReviewOutcomes, but confirmed is the distinct set of
    /// documents with a confirmation not by the AI reviewer and not later withdrawn, inside the
    /// window, with no waitedForReview requirement. Returns that count and the count of those never
    /// changed.
    /// </summary>
    public ReviewWeek GetReviewWeek(string jobId, DateTimeOffset fromUtc, DateTimeOffset untilUtc) => ReadSnapshot<ReviewWeek>((connection, transaction) =>
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            """
            WITH boundary_records AS (
                SELECT rowid AS event,
                       CASE WHEN json_valid(after_json) THEN after_json ELSE '{}' END AS after,
                       CASE WHEN json_valid(before_json) THEN before_json ELSE '{}' END AS before
                FROM correction_events
                WHERE job_id=$job AND kind IN ('boundary-split','boundary-merge')
                  AND (CASE WHEN json_valid(metadata_json) THEN json_extract(metadata_json, '$.confirmedBy') END) IS NOT 'ai-reviewer'
            ), changed AS (
                -- Targets are the document, or the document then ':' and a field, row, page or boundary.
                SELECT CASE WHEN instr(target_id, ':') > 0
                    THEN substr(target_id, 1, instr(target_id, ':') - 1) ELSE target_id END AS document_id
                FROM correction_events
                WHERE job_id=$job AND kind IN ('field-value-correction','document-type-correction',
                    'line-item-correction','line-item-added','line-item-deleted',
                    'boundary-split','boundary-merge','page-removed','page-turned')
                  AND (CASE WHEN json_valid(metadata_json) THEN json_extract(metadata_json, '$.confirmedBy') END) IS NOT 'ai-reviewer'
                UNION
                -- Each record's documents after it, less those it held before with the same pages: a set difference
                -- per record (EXCEPT), not every document after checked against every document before. That pairwise
                -- check made the documents list's tips take a minute on a job with hundreds of joins of a 300-document
                -- batch, and the window asks for them every half minute (RMT, 2026-11-02: 53 s a call).
                SELECT id FROM (
                    SELECT boundary.event, json_extract(a.value, '$.id') AS id, json_extract(a.value, '$.pages') AS pages
                    FROM boundary_records boundary, json_each(boundary.after, '$.documents') a
                    WHERE a.type = 'object' AND json_type(boundary.before, '$.documents') = 'array'
                    EXCEPT
                    SELECT boundary.event, json_extract(b.value, '$.id'), json_extract(b.value, '$.pages')
                    FROM boundary_records boundary, json_each(boundary.before, '$.documents') b
                    WHERE b.type = 'object' AND json_type(boundary.before, '$.documents') = 'array'
                )
                WHERE id IS NOT NULL
            ), confirmed AS (
                SELECT DISTINCT c.target_id AS document_id
                FROM correction_events c
                WHERE c.job_id=$job AND c.kind='document-confirmed' AND (CASE WHEN json_valid(metadata_json) THEN json_extract(metadata_json, '$.confirmedBy') END) IS NOT 'ai-reviewer'
                  AND c.occurred_at >= $from AND c.occurred_at < $until
                  AND NOT EXISTS (SELECT 1 FROM correction_events w
                      WHERE w.job_id=c.job_id AND w.kind='confirmation-withdrawn'
                        AND w.target_id=c.target_id AND w.occurred_at > c.occurred_at)
            )
            SELECT
              (SELECT COUNT(*) FROM confirmed),
              (SELECT COUNT(*) FROM confirmed WHERE document_id NOT IN (SELECT document_id FROM changed));
            """;
        command.Parameters.AddWithValue("$job", jobId);
        // The window is half-open: fromUtc is included and untilUtc excluded, both as UTC
        // round-trip text.
        command.Parameters.AddWithValue("$from", fromUtc.ToUniversalTime().ToString("O"));
        command.Parameters.AddWithValue("$until", untilUtc.ToUniversalTime().ToString("O"));
        using var reader = command.ExecuteReader();
        reader.Read();
        return new(reader.GetInt32(0), reader.GetInt32(1));
    });
    /// <summary>
    /// Returns the Preview of PreviewReviewReleaseDocuments, or null when that call returns null.
    /// </summary>
    public ReviewReleasePreview PreviewReviewRelease(string jobId, JobDefinition draft = null, bool aiReviewAvailable = true) =>
        PreviewReviewReleaseDocuments(jobId, draft, aiReviewAvailable)?.Preview;
}
