/*
 * Derives per-document teaching views for a job from the SQLite store: the earliest table
 * prediction, verified scalar field answers, and a per-batch projection of each stored document
 * JSON. Each is built through DeriveByDocument, which receives a derivation name and a callback
 * that queries only the documents it is handed. Project turns one document's JSON into a
 * TeachingProjection and decides whether its line-item table may be taught. Layout lists and
 * document-to-layout membership are cached per job in _teachingLayouts and _teachingMemberships. A
 * layout recompute replaces the list and drops the job's membership entry, and a membership map is
 * reused only while it was built from the same list instance.
 */
using System.Collections;
using System.Data.Common;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Channels;
using ZaldaRen.CloudSemanticProtocol;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Keeps, per document, the earliest stored prediction (by observed_at, then rowid) whose JSON
    /// parses to a non-null row array; a document with no usable prediction gets no entry in the
    /// callback's result.
    /// </summary>
    private DocumentParts<IReadOnlyList<LineItemRow>?> FirstTablePredictionParts(
        string jobId,
        SqliteTransaction? transaction)
    {
        return DeriveByDocument<IReadOnlyList<LineItemRow>?>(
            transaction,
            jobId,
            "table-predictions",
            "",
            documents =>
            {
                var result = new Dictionary<string, IReadOnlyList<LineItemRow>?>(StringComparer.Ordinal);
                using var command = _connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText =
                    "SELECT document_id,predicted_rows_json FROM table_prediction_observations\n" +
                    "WHERE job_id=$job AND " + OnlyDocuments(documents, "document_id") + "\n" +
                    "ORDER BY observed_at, rowid;";
                command.Parameters.AddWithValue("$job", jobId);
                // Bound to DBNull when DocumentFilter yields null, so the parameter is defined
                // whatever the filter clause refers to.
                command.Parameters.AddWithValue("$documents", (object?)DocumentFilter(documents) ?? DBNull.Value);
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    // A malformed row is ignored and reading continues, so a later observation for
                    // the same document can still supply it.
                    try
                    {
                        var rows = JsonSerializer.Deserialize<LineItemRow[]>(reader.GetString(1), KeptJson);
                        // Because rows arrive oldest first, TryAdd keeps the first success and
                        // never lets a later observation replace it; a JSON null deserializes to
                        // null and is skipped.
                        if (rows is { }) result.TryAdd(reader.GetString(0), rows);
                    }
                    catch (JsonException) { }
                }

                return result;
            });
    }

    /// <summary>
    /// Returns, per document, the verified (type, field, batch) triples usable as scalar teaching
    /// answers; .Parts keeps only the document map from the derivation result.
    /// </summary>
    private IReadOnlyDictionary<string, IReadOnlyList<(string Type, string Field, string Batch)>>
        ScalarTeachingAnswers(
            string jobId,
            SqliteTransaction? transaction)
    {
        return DeriveByDocument<IReadOnlyList<(string Type, string Field, string Batch)>>(
            transaction,
            jobId,
            "scalar-teaching-answers",
            "",
            documents =>
            {
                var grouped = new Dictionary<string,
                    List<(string Type, string Field, string Batch)>>(
                    StringComparer.Ordinal);
                using var command = _connection.CreateCommand();
                command.Transaction = transaction;
                // Pairs each verified, non-blank field value with the same batch's verified
                // document type, both from a correction or an explicit verification, and requires
                // at least one page for the document in that batch. The document is also excluded
                // when any batch of the job holds a verified type that differs after trimming,
                // ignoring case, so a document verified as INVOICE in one batch and RECEIPT in
                // another yields nothing.
                command.CommandText =
                    "SELECT TRIM(t.verified_type),f.field_name,f.document_id,f.batch_id\n" +
                    $"FROM {DrivenBy(documents)} field_value_observations f " +
                    $"{IndexedBy(documents, "ix_field_value_observations_document_key")} " +
                    $"{DrivenJoin(documents)}" +
                    "JOIN document_type_observations t\n" +
                    "  ON t.job_id=f.job_id AND t.batch_id=f.batch_id AND t.document_id=f.document_id\n" +
                    "WHERE f.job_id=$job\n" +
                    "  AND " + DrivenMatch(documents, "f.document_id") + "\n" +
                    "  AND f.verified_at IS NOT NULL AND TRIM(f.verified_value)<>''\n" +
                    "  AND " + TeachesField("f", "$job") + "\n" +
                    "  AND f.verification_source IN ($fc,$fv) AND t.verified_at IS NOT NULL\n" +
                    "  AND t.verification_source IN ($tc,$tv)\n" +
                    "  AND EXISTS (SELECT 1 FROM batch_documents d WHERE d.job_id=f.job_id\n" +
                    "    AND d.batch_id=f.batch_id AND d.document_id=f.document_id AND d.page_count>0)\n" +
                    "  AND NOT EXISTS (SELECT 1 FROM document_type_observations c\n" +
                    "    WHERE c.job_id=t.job_id AND c.document_id=t.document_id AND c.verified_at IS NOT NULL\n" +
                    "    AND c.verification_source IN ($tc,$tv)\n" +
                    "    AND TRIM(c.verified_type)<>TRIM(t.verified_type) COLLATE NOCASE);";
                command.Parameters.AddWithValue("$job", jobId);
                command.Parameters.AddWithValue("$documents", (object?)DocumentFilter(documents) ?? DBNull.Value);
                command.Parameters.AddWithValue("$fc", "field-value-correction");
                command.Parameters.AddWithValue("$fv", "field-value-verified");
                command.Parameters.AddWithValue("$tc", "document-type-correction");
                command.Parameters.AddWithValue("$tv", "document-type-verified");
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    // The query has no ORDER BY, so rows are grouped here by document id (column
                    // 2) and sorted below.
                    if (!grouped.TryGetValue(reader.GetString(2), out var rows))
                        grouped[reader.GetString(2)] = rows = [];
                    // Type and field are upper-cased, so 'invoice'/'Total' and 'INVOICE'/'TOTAL'
                    // become identical triples; duplicates are kept, not merged.
                    rows.Add((reader.GetString(0).ToUpperInvariant(), reader.GetString(1).ToUpperInvariant(), reader.GetString(3)));
                }

                return grouped.ToDictionary(
                    pair => pair.Key,
                    pair =>
                    {
                        var values = new List<(string Type, string Field, string Batch)>();
                        // The ordinal sort by type, field, then batch makes each list independent
                        // of query order, e.g. (INVOICE,TOTAL,b2) before (INVOICE,TOTAL,b9) before
                        // (RECEIPT,DATE,b1).
                        values.AddRange(pair.Value.OrderBy(row => row.Type, StringComparer.Ordinal)
                            .ThenBy(row => row.Field, StringComparer.Ordinal).ThenBy(row => row.Batch, StringComparer.Ordinal));
                        return (IReadOnlyList<(string Type, string Field, string Batch)>)values;
                    }, StringComparer.Ordinal);
            }).Parts;
    }

    /// <summary>
    /// Builds one TeachingProjection per document of a single batch; the batch id is part of the
    /// derivation name, so each batch is derived separately.
    /// </summary>
    private IReadOnlyDictionary<string, TeachingProjection> TeachingProjections(
        string jobId,
        string batchId,
        SqliteTransaction? transaction)
    {
        return DeriveByDocument<TeachingProjection>(
            transaction,
            jobId,
            $"teaching-projection:{batchId}",
            "",
            documents =>
            {
                var projections = new Dictionary<string, TeachingProjection>(StringComparer.Ordinal);
                using var command = _connection.CreateCommand();
                command.Transaction = transaction;
                // The comparison with 'active' returns 1 or 0. The subquery takes the page number
                // at position 0 of the document, or NULL when there is no such page, and a NULL
                // later rules out table teaching.
                command.CommandText =
                    "SELECT d.document_id, d.workflow_state='active', d.page_count, d.line_item_count, d.document_json,\n" +
                    "  (SELECT p.page_number FROM batch_pages p WHERE p.batch_id=d.batch_id AND p.document_id=d.document_id AND p.page_position=0)\n" +
                    "FROM batch_documents d\n" +
                    "WHERE d.job_id=$job AND d.batch_id=$batch\n" +
                    "  AND " + OnlyDocuments(documents, "d.document_id") + ";";
                command.Parameters.AddWithValue("$job", jobId);
                command.Parameters.AddWithValue("$batch", batchId);
                command.Parameters.AddWithValue("$documents", (object?)DocumentFilter(documents) ?? DBNull.Value);
                using var reader = command.ExecuteReader();
                // A repeated document id overwrites the earlier projection.
                while (reader.Read())
                    projections[reader.GetString(0)] = Project(
                        reader.GetInt64(1) == 1,
                        reader.GetInt64(2),
                        reader.GetInt64(3),
                        reader.GetString(4),
                        reader.IsDBNull(5) ? null : reader.GetInt64(5));
                return projections;
            }).Parts;
    }

    /// <summary>
    /// Builds the teaching view of one stored document JSON. A *TeachingRequested property is
    /// left out of the JSON when false (DocumentResult writes it only when set).
    /// </summary>
    private TeachingProjection Project(
        bool active,
        long pageCount,
        long lineItemCount,
        string documentJson,
        long? firstPage)
    {
        // JsonDocument.Parse throws JsonException on invalid JSON, and nothing in this method
        // catches it.
        using var document = JsonDocument.Parse(documentJson);
        var root = document.RootElement;
        // Fields are rebuilt keeping only name, value, confidence, source, review flag,
        // verification and confidence basis, with fixed values (1, "unparsed", nulls) in the other
        // slots. A missing "fields" property gives null, while a JSON null gives an empty array.
        var fields = root.TryGetProperty("fields", out var fieldElement)
            ? (JsonSerializer.Deserialize<FieldResult[]>(fieldElement.GetRawText(), KeptJson) ?? Array.Empty<FieldResult>()).Select(static field =>
                new FieldResult(
                    field.Name,
                    field.Value,
                    field.Confidence,
                    field.Source,
                    field.NeedsReview,
                    1,
                    null,
                    null,
                    "unparsed",
                    null,
                    field.Verified,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    field.ConfidenceBasis,
                    null,
                    null,
                    null)).ToArray()
            : null;
        // The layout id becomes text: a string as is, true/false as "1"/"0", and anything else as
        // its raw JSON, so the number 42 becomes "42" and null becomes "null".
        var layout = root.TryGetProperty("recognisedLayoutId", out var layoutElement)
            ? layoutElement.ValueKind switch
            {
                JsonValueKind.String => layoutElement.GetString(),
                JsonValueKind.True => "1",
                JsonValueKind.False => "0",
                _ => layoutElement.GetRawText()
            }
            : null;
        // A table is teachable only for a one-page document with a known first page and at least
        // two line items, and only if every item's evidence points at that page. With firstPage 3,
        // pageCount 1 and lineItemCount 2, items with pageNumber 3 and with no pageNumber allow
        // it, while an item with pageNumber 4 blocks it. An absent or scalar lineItems property
        // does not block it.
        var tableAllowed = firstPage is { } page
            && pageCount == 1
            && lineItemCount >= 2
            && (!root.TryGetProperty("lineItems", out var ambiguousItems)
                || ambiguousItems.ValueKind is not (JsonValueKind.Object or JsonValueKind.Array)
                || (ambiguousItems.ValueKind is JsonValueKind.Array
                    ? (IEnumerable<JsonElement>)ambiguousItems.EnumerateArray()
                    : ambiguousItems.EnumerateObject().Select(static member => member.Value)).All(LineItemEvidenceOnPage));
        // Line items are read only when the table is allowed; unparseable items leave lineItems
        // null while tableAllowed stays true.
        LineItemRow[]? lineItems = null;
        if (tableAllowed &&
            root.TryGetProperty("lineItems", out var lineElement))
            try
            {
                lineItems = JsonSerializer.Deserialize<LineItemRow[]>(lineElement.GetRawText(), KeptJson);
            }
            catch (JsonException) { }
        // Non-string entries are dropped, and a missing or non-array waitReasons gives null rather
        // than an empty array.
        var waitReasons = root.TryGetProperty("waitReasons", out var reasons) && reasons.ValueKind is JsonValueKind.Array
            ? reasons.EnumerateArray().Where(static reason => reason.ValueKind is JsonValueKind.String).Select(static reason =>
                reason.GetString()!).ToArray()
            : null;
        var documentTypeSource = root.TryGetProperty("documentTypeSource", out var sourceElement) && sourceElement.ValueKind is JsonValueKind.String
            ? sourceElement.GetString()
            : null;
        return new TeachingProjection(
            active,
            fields,
            layout,
            tableAllowed,
            lineItems,
            Requested("fieldTeachingRequested"),
            Requested("tableTeachingRequested"),
            Requested("boundaryTeachingRequested"),
            ReviewState.HeldOnlyAsUncertain(waitReasons, documentTypeSource));

        // A missing property reads as false; a present one is read with GetBoolean.
        bool Requested(string name) => root.TryGetProperty(name, out var flag) && flag.GetBoolean();

        // Uses page from the tableAllowed pattern; it is called only after firstPage proved
        // non-null, so page is assigned.
        bool LineItemEvidenceOnPage(JsonElement item) => EmptyLineItemEvidencePage(item, page);
    }

    /// <summary>
    /// With incremental derivations on, the cache is checked against a key read through the
    /// caller's own connection and transaction, without entering the read gate. Otherwise, or on a
    /// miss, the published state is read under the read gate.
    /// </summary>
    private IReadOnlyList<LayoutSnapshotEntry>? TeachingLayouts(
        string jobId,
        SqliteTransaction? transaction)
    {
        if (IncrementalDerivations)
        {
            var key = LayoutIndexKey(_connection, transaction, jobId);
            lock (_teachingLayouts)
                if (_teachingLayouts.TryGetValue(jobId, out var cached) && cached.Key == key)
                    return cached.Layouts;
        }

        using var guard = EnterRead();
        return PublishedTeachingLayoutsUnderReadGate(jobId);
    }

    private IReadOnlyList<LayoutSnapshotEntry>? PublishedTeachingLayoutsUnderReadGate(string jobId)
    {
        // The key is read again on the read connection, whose published state may differ from what
        // the caller's transaction sees, and the cache is checked against that key.
        var key = LayoutIndexKey(_readConnection, null, jobId);
        lock (_teachingLayouts)
            if (IncrementalDerivations && _teachingLayouts.TryGetValue(jobId, out var cached) && cached.Key == key)
                return cached.Layouts;

        var loaded = LoadLayoutIndexCacheUnlocked(jobId, LayoutIndexParts.List);
        // Only id, document type and a copy of the member list are carried over, and the other
        // entry slots stay empty; a missing snapshot yields null, which is cached as well.
        var computed = loaded?.Snapshot is { } snapshot
            ? snapshot.Layouts.Select(static layout => new LayoutSnapshotEntry(
                layout.Id,
                layout.DocumentType,
                [],
                [],
                layout.Members is null ? null : layout.Members.ToList(),
                null,
                null,
                null,
                null,
                null,
                null,
                null)).ToList()
            : null;
        // The result is stored even with incremental derivations off, though it is read back only
        // when they are on. Replacing the list also drops the job's membership map, which was
        // built from the old list.
        lock (_teachingLayouts)
            _teachingLayouts[jobId] = (key, computed);
        lock (_teachingMemberships)
            _teachingMemberships.Remove(jobId);

        return computed;
    }

    /// <summary>Cache key for a job's layout index: the latest journal token, the pruned journal floor,
    /// and the cached index's confirmations key and build time.</summary>
    private static string LayoutIndexKey(SqliteConnection connection, SqliteTransaction? transaction, string jobId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // With journal sequence 12, token t, pruned floor 5 and no cache row this yields
        // "12:t/5/none", and no journal entry gives an empty first part. If ledger_journal_pruned
        // has no row, its NULL makes the whole concatenation NULL and the method returns "".
        command.CommandText =
            "SELECT IFNULL((SELECT sequence || ':' || token FROM ledger_journal WHERE job_id=$job AND document_id=$document\n" +
            "  ORDER BY sequence DESC LIMIT 1), '') || '/' || (SELECT through FROM ledger_journal_pruned)\n" +
            "  || '/' || IFNULL((SELECT confirmations_key || ':' || built_at FROM layout_index_cache WHERE job_id=$job), 'none');";
        command.Parameters.AddWithValue("$job", jobId);
        // The layout index's journal entries are looked up under LayoutIndexJournalKey in the
        // document_id column.
        command.Parameters.AddWithValue("$document", DocumentStore.LayoutIndexJournalKey);
        return command.ExecuteScalar() as string ?? "";
    }

    /// <summary>
    /// Maps each document id to its layout only when exactly one distinct layout lists it; null
    /// means there is no layout index.
    /// </summary>
    private IReadOnlyDictionary<string, string>? TeachingLayoutMembership(
        string jobId,
        SqliteTransaction? transaction)
    {
        var layouts = TeachingLayouts(jobId, transaction);
        if (layouts is null)
            return null;
        var reference = layouts;
        // The cached map is reused only while it was built from this exact list instance, and
        // TeachingLayouts hands out a new list whenever it recomputes.
        lock (_teachingMemberships)
            if (_teachingMemberships.TryGetValue(jobId, out var cached) && ReferenceEquals(cached.Layouts, reference))
                return cached.Membership;

        // For example, layouts A{d1,d2} and B{d2,d3} give d1→A and d3→B, and d2 is dropped; a
        // document listed twice by the same layout is kept.
        var membership = layouts.SelectMany(layout => (layout.Members ?? []).Select(id => (Id: id,
                Layout: layout.Id)))
            .GroupBy(item => item.Id, StringComparer.Ordinal).Where(group =>
                group.Select(item => item.Layout).Distinct(StringComparer.Ordinal).Count() == 1).ToDictionary(
                group => group.Key, group => group.First().Layout, StringComparer.Ordinal);
        lock (_teachingMemberships)
            _teachingMemberships[jobId] = (reference, membership);
        return membership;
    }

    /// <summary>
    /// Exposes only the per-document map of the source-page derivation.
    /// </summary>
    private IReadOnlyDictionary<string, SourcePagesPart> TeachingSourcePages(
        string jobId,
        SqliteTransaction? transaction) => TeachingSourcePageParts(jobId, transaction).Parts;

    // A line item's evidence is on the page when it names no page (or page 0) or names that page.
    private static bool EmptyLineItemEvidencePage(JsonElement item, long page) =>
        item.ValueKind != JsonValueKind.Object
        || !item.TryGetProperty("pageNumber", out var number)
        || number.ValueKind == JsonValueKind.Null
        || (number.TryGetInt64(out var value) && (value == 0 || value == page));
}
