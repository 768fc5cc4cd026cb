/*
 * Records a document's untouched machine table reading as an observation and later judges it
 * against the rows an operator confirmed. It then groups those judgments by reader route to decide
 * whether a route may export without an operator. IndexTablePredictionObservations writes
 * observations inside the caller's transaction. ReadTablePredictionJudgments reads them back and
 * drops any whose document, schema, contract or source pages have since changed, and
 * MeasureTablePredictionRoutes turns the surviving judgments into route authorizations. The rest
 * supports table-rule learning: a capped cache of prepared pages, lazy creation of the rule table,
 * and readers for training examples and unconfirmed documents.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Does nothing when the job cannot be read. A single existence query is built once, and only
    /// its document id parameter changes on each pass through the loop.
    /// </summary>
    private void IndexTablePredictionObservations(SqliteTransaction transaction, string jobId, string batchId,
        IReadOnlyList<DocumentResult> documents)
    {
        var job = ReadJob(transaction, jobId);
        if (job is null) return;
        using var exists = _connection.CreateCommand();
        exists.Transaction = transaction;
        exists.CommandText = "SELECT 1 FROM table_prediction_observations WHERE job_id=$j AND batch_id=$b AND document_id=$d;";
        exists.Parameters.AddWithValue("$j", jobId);
        exists.Parameters.AddWithValue("$b", batchId);
        // The value bound here is only a placeholder; each document's id replaces it before the
        // query runs.
        var documentId = exists.Parameters.AddWithValue("$d", "");
        foreach (var document in documents)
        {
            documentId.Value = document.Id;
            // Only a clean first reading is kept. A document is skipped if it was already observed
            // in this batch, has no pages or rows, carries any verified type, row or field, or has
            // a not-read reason on itself or any page.
            if (exists.ExecuteScalar() is not null || document.Pages.Count == 0 || document.LineItems.Count == 0
                || document.DocumentTypeVerified
                || document.LineItems.Any(row => row.Verified)
                || document.Fields.Any(field => field.Verified)
                || !string.IsNullOrWhiteSpace(document.NotReadReason)
                || document.Pages.Any(static page => !string.IsNullOrWhiteSpace(page.NotReadReason)))
                continue;
            var type = TypeOf(job, document);
            var lineItemFields = type?.Fields.Where(field => field.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase)).ToList();
            // The observation records one field id, so a type with no line-items field, several of
            // them, or a blank id is skipped.
            if (type is null || lineItemFields is not { Count: 1 }
                || string.IsNullOrWhiteSpace(lineItemFields[0].Id))
                continue;
            using var write = _connection.CreateCommand();
            write.Transaction = transaction;
            // OR IGNORE stops a second insert of the same observation, and NOT EXISTS stops the
            // insert once any correction targets the document. A correction targets it when its id
            // equals the document id or starts with the id plus a colon: for "d1", "d1" and
            // "d1:row3" match but "d10:x" does not, because substr of length 3 gives "d10".
            write.CommandText = """
INSERT OR IGNORE INTO table_prediction_observations (
    job_id,batch_id,document_id,type_id,field_id,schema_version,
    field_contract,observer_version,page_evidence_hash,predicted_rows_json,observed_at,original_pages_json)
SELECT $j,$b,$d,$t,$f,$s,$contract,$version,$pages,$rows,$at,$originals
WHERE NOT EXISTS (
    SELECT 1 FROM correction_events
    WHERE job_id=$j AND batch_id=$b
      AND (target_id=$d OR substr(target_id,1,length($d)+1)=$d || ':'));
""";
            write.Parameters.AddWithValue("$j", jobId);
            write.Parameters.AddWithValue("$b", batchId);
            write.Parameters.AddWithValue("$d", document.Id);
            write.Parameters.AddWithValue("$t", type.Id);
            write.Parameters.AddWithValue("$f", lineItemFields[0].Id);
            write.Parameters.AddWithValue("$s", document.DocumentTypeSchemaVersion);
            write.Parameters.AddWithValue("$contract", document.FieldContractSignature ?? "");
            write.Parameters.AddWithValue("$version", TableObservationVersion);
            // Page evidence is an uppercase hex SHA-256 of the JSON for each page's text, lines,
            // OCR engine, OCR profile and teaching source hash, taken in page order.
            write.Parameters.AddWithValue("$pages", Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                JsonSerializer.SerializeToUtf8Bytes(document.Pages.Select(page => new
                {
                    page.Text,
                    page.Lines,
                    page.OcrEngine,
                    page.OcrProfile,
                    page.TeachingSourceHash
                }), _json))));
            write.Parameters.AddWithValue("$rows", JsonSerializer.Serialize(document.LineItems, _json));
            // Null is stored when the pages lack valid source references, and the judgment query
            // filters those rows out, so such observations are never judged.
            var origin = TableOriginalPages(document.Pages);
            write.Parameters.AddWithValue("$originals", origin is null ? DBNull.Value : JsonSerializer.Serialize(origin, _json));
            // Round-trip "O" format keeps the UTC offset and full precision.
            write.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O"));
            write.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Builds one "HASH:page" entry per page, in order, with the hash in uppercase so ordinal
    /// comparison ignores its original case. A 64-hex hash on source page 3 becomes "AB…:3".
    /// Returns null for no pages or when any page has a source number below 1 or a hash that is not
    /// exactly 64 hex digits.
    /// </summary>
    internal static IReadOnlyList<string>? TableOriginalPages(IReadOnlyList<PageResult> pages)
    {
        if (pages.Count == 0 || pages.Any(page => page.SourcePageNumber < 1
            || page.TeachingSourceHash is not { Length: 64 } hash || !hash.All(Uri.IsHexDigit))) return null;
        return pages.Select(page => page.TeachingSourceHash!.ToUpperInvariant() + ":" +
            page.SourcePageNumber.ToString(System.Globalization.CultureInfo.InvariantCulture)).ToArray();
    }

    /// <summary>
    /// Joins each observation with the document's current stored JSON and judges only documents
    /// that have confirmed rows. Each judgment carries the distinct routes of the predicted rows
    /// and whether the prediction matched the confirmed answer.
    /// </summary>
    internal IReadOnlyList<TablePredictionJudgment> ReadTablePredictionJudgments(string jobId)
    {
        using var _ = Enter("ReadTablePredictionJudgments");
        var job = ReadJob(jobId);
        if (job is null) return [];
        var confirmedRows = ConfirmedTableRowsByDocument(jobId, null);
        var output = new List<TablePredictionJudgment>();
        using var command = _connection.CreateCommand();
        command.CommandText = """
SELECT p.document_id,p.type_id,p.field_id,p.schema_version,p.field_contract,
       p.original_pages_json,p.predicted_rows_json,d.document_json
FROM table_prediction_observations p
JOIN batch_documents d ON d.job_id=p.job_id AND d.batch_id=p.batch_id
    AND d.document_id=p.document_id
WHERE p.job_id=$j AND p.original_pages_json IS NOT NULL;
""";
        command.Parameters.AddWithValue("$j", jobId);
        using var rows = command.ExecuteReader();
        while (rows.Read())
        {
            // A document without confirmed rows has no answer to judge against.
            if (!confirmedRows.TryGetValue(rows.GetString(0), out var answerRows)) continue;
            try
            {
                var document = JsonSerializer.Deserialize<DocumentResult>(rows.GetString(7), _json);
                var predicted = JsonSerializer.Deserialize<List<LineItemRow>>(rows.GetString(6), _json);
                var pages = JsonSerializer.Deserialize<List<string>>(rows.GetString(5), _json);
                var origin = TableOriginalPages(document?.Pages ?? []);
                // The observation is judged only if the stored document still has the same schema
                // version, field contract and ordered original pages it had when observed.
                if (document is null || predicted is not { Count: > 0 } || pages is not { Count: > 0 }
                    || document.DocumentTypeSchemaVersion != rows.GetInt32(3)
                    || (document.FieldContractSignature ?? "") != rows.GetString(4)
                    || origin is null || !pages.SequenceEqual(origin, StringComparer.Ordinal)) continue;
                var type = TypeOf(job, document);
                var fields = type?.Fields.Where(f => f.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase)).ToArray();
                // A type or line-items field that has since changed, or that no longer resolves to
                // exactly one field, invalidates the observation.
                if (type?.Id != rows.GetString(1) || fields is not { Length: 1 }
                    || fields[0].Id != rows.GetString(2)) continue;
                output.Add(new TablePredictionJudgment(document.Id, type.Id, fields[0].Id,
                    rows.GetString(4), pages, predicted.Select(ExportReadinessEvaluator.RouteForLineItem).Distinct(StringComparer.Ordinal).ToArray(),
                    SameTablePrediction(predicted, answerRows)));
            }
            catch (JsonException)
            {
                // A damaged observation is skipped.
            }
        }
        return output;
    }

    /// <summary>
    /// A prediction matches only with the same nonzero row count and the same values in the same
    /// order, so swapped rows fail. Descriptions compare after normalising and ignoring case;
    /// quantity, unit price, amount and page number must be exactly equal.
    /// </summary>
    internal static bool SameTablePrediction(IReadOnlyList<LineItemRow> predicted, IReadOnlyList<LineItemRow> answers)
    {
        return predicted.Count > 0 && predicted.Count == answers.Count && predicted.Zip(answers).All(pair =>
            TableDescriptionAnswer(pair.First.Description).Equals(TableDescriptionAnswer(pair.Second.Description), StringComparison.OrdinalIgnoreCase)
            && pair.First.Quantity == pair.Second.Quantity
            && pair.First.UnitPrice == pair.Second.UnitPrice
            && pair.First.Amount == pair.Second.Amount
            && pair.First.PageNumber == pair.Second.PageNumber);
    }

    /// <summary>
    /// Collapses each whitespace run to one space, trims the ends, and turns a spaced en or em dash
    /// into a hyphen. "Widget  —\tblue" becomes "Widget - blue", while an unspaced "A—B" is left as
    /// it is.
    /// </summary>
    private static string TableDescriptionAnswer(string value)
    {
        return string.Join(" ", value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            .Replace(" – ", " - ", StringComparison.Ordinal)
            .Replace(" — ", " - ", StringComparison.Ordinal);
    }

    /// <summary>
    /// A judgment counts when it has exactly one route or is wrong. A wrong reading therefore
    /// counts against every reader route it used, while a right one only earns credit for a route
    /// it used alone. Only routes starting "semantic-reader" and containing ":reader:" are
    /// measured, grouped by type, field, contract and route.
    /// </summary>
    internal static IReadOnlyList<ExportRouteAuthorization> MeasureTablePredictionRoutes(string jobId,
        IReadOnlyList<TablePredictionJudgment> judgments, DateTimeOffset measuredAt)
    {
        var authorizations = new List<ExportRouteAuthorization>();
        foreach (var scopedReaderJudgments in judgments.Where(j => j.Routes.Count == 1 || !j.Right)
                     .SelectMany(j => j.Routes.Where(route => route.StartsWith("semantic-reader", StringComparison.Ordinal)
                                                             && route.Contains(":reader:", StringComparison.Ordinal))
                         .Select(route => (Judgment: j, Route: route)))
                     .GroupBy(item => (item.Judgment.TypeId, item.Judgment.FieldId,
                         item.Judgment.FieldContract, item.Route)))
        {
            var items = scopedReaderJudgments.Select(item => item.Judgment).ToList();
            // Pages shared by a failed reader and a later recognition pass are one body of
            // evidence for the exact independence rule used by automatic export.
            var components = new List<(HashSet<string> Pages, bool AllRight)>();
            // Judgments with no original pages join no component and are not counted.
            foreach (var item in items.Where(static item => item.OriginalPages.Count > 0))
            {
                var pages = item.OriginalPages.ToHashSet(StringComparer.Ordinal);
                var allRight = item.Right;
                // When the item overlaps a component, the two merge, the component is removed, and
                // the index resets so the scan restarts from the end, because the grown set may
                // now overlap a component already passed. With components {P1} and {P2} and an
                // item with {P1,P2}, both merge into one. A merged component is right only if all
                // of its judgments were.
                for (var index = components.Count - 1; index >= 0; index--)
                {
                    if (components[index].Pages.Overlaps(pages))
                    {
                        pages.UnionWith(components[index].Pages);
                        allRight &= components[index].AllRight;
                        components.RemoveAt(index);
                        index = components.Count;
                    }
                }
                components.Add((pages, allRight));
            }
            // Each component counts once, however many documents it holds. The route is authorized
            // only with at least 8 components and none wrong: 9 components with one wrong are
            // refused.
            var right = components.Count(component => component.AllRight);
            var wrong = components.Count - right;
            authorizations.Add(new ExportRouteAuthorization(jobId,
                "line-items", scopedReaderJudgments.Key.Route, scopedReaderJudgments.Key.FieldId, components.Count,
                right, wrong, components.Count, components.Count >= 8 && wrong == 0,
                measuredAt, $"table-pre-operator-reading:{scopedReaderJudgments.Key.TypeId}:{components.Count}-independent-originals"));
        }
        return authorizations;
    }

    /// <summary>
    /// The job's counter is created on first request, so an unseen job reports whatever an empty
    /// counter's snapshot holds.
    /// </summary>
    internal IReadOnlyDictionary<string, int> TableRuleUse(string jobId) =>
        _tableRuleUse.GetOrAdd(jobId, static _ => new TableRuleUseCounter()).Snapshot();

    /// <summary>
    /// The flag skips the statement after the first successful run in this store, and IF NOT EXISTS
    /// makes a repeat harmless. The flag is set only after the statement succeeds, so a failure is
    /// retried on the next call.
    /// </summary>
    private void EnsureTableRuleSchema()
    {
        if (_tableRuleSchemaReady) return;
        using var command = _connection.CreateCommand();
        command.CommandText = """
CREATE TABLE IF NOT EXISTS table_barrage_rules (
    job_id TEXT NOT NULL REFERENCES jobs(job_id) ON DELETE CASCADE,
    type_id TEXT NOT NULL,
    type_name TEXT NOT NULL,
    rules_json TEXT NOT NULL,
    report_json TEXT NOT NULL,
    evidence_key TEXT NOT NULL,
    learned_at TEXT NOT NULL,
    PRIMARY KEY(job_id, type_id)
);
""";
        command.ExecuteNonQuery();
        _tableRuleSchemaReady = true;
    }

    internal int PreparedTablePagesKeptForTests => _preparedTablePages.Count;

    /// <summary>
    /// The cache key joins the document id with each page's number, word count and text length, as
    /// in "d1:1/120/840,2/95/610". When the cache is full and the key is new, the whole cache is
    /// cleared rather than evicting single entries.
    /// </summary>
    internal IReadOnlyList<TablePage> PreparedTablePages(string documentId, IReadOnlyList<PageResult> pages)
    {
        var key = documentId + ":" + string.Join(",", pages.Select(page => page.Number + "/" + page.Words.Count + "/" + page.Text.Length));
        if (_preparedTablePages.Count >= PreparedTablePagesLimit && !_preparedTablePages.ContainsKey(key))
            _preparedTablePages.Clear();
        return _preparedTablePages.GetOrAdd(key, _ => pages.Select(TablePage.Prepare).ToArray());
    }

    /// <summary>
    /// Reads the repair evidence, each document's recognised layout and the type's earlier table
    /// readings in one snapshot. Returns null when no repair evidence exists.
    /// </summary>
    private (JobDocumentTypeDefinition Type, List<TableExample> Examples, int HeldBack, string EvidenceKey)?
        ReadTableExamples(string jobId, string typeId)
    {
        var layouts = new Dictionary<string, string?>(StringComparer.Ordinal);
        var model = new Dictionary<string, IReadOnlyList<LineItemRow>>(StringComparer.Ordinal);
        var snapshot = ReadSnapshot((connection, transaction) =>
        {
            var evidence = ReadTableRepairEvidence(transaction, jobId, typeId);
            if (evidence is null) return null;
            using (var layoutsFor = connection.CreateCommand())
            {
                layoutsFor.Transaction = transaction;
                // json_extract yields null when the document has no recognised layout, and that
                // null is kept.
                layoutsFor.CommandText = "SELECT document_id, json_extract(document_json, '$.recognisedLayoutId') FROM batch_documents WHERE job_id = $j;";
                layoutsFor.Parameters.AddWithValue("$j", jobId);
                using var rows = layoutsFor.ExecuteReader();
                while (rows.Read())
                    layouts[rows.GetString(0)] = rows.IsDBNull(1) ? null : rows.GetString(1);
            }
            using (var rowsFor = connection.CreateCommand())
            {
                rowsFor.Transaction = transaction;
                rowsFor.CommandText = "SELECT document_id, predicted_rows_json FROM table_prediction_observations WHERE job_id = $j AND type_id = $t;";
                rowsFor.Parameters.AddWithValue("$j", jobId);
                rowsFor.Parameters.AddWithValue("$t", typeId);
                using var rows = rowsFor.ExecuteReader();
                while (rows.Read())
                {
                    try
                    {
                        var readerRows = JsonSerializer.Deserialize<List<LineItemRow>>(rows.GetString(1), _json) ?? [];
                        // Repair consumes the first pre-operator table reading only. A reading
                        // that used an earlier rule or layout must not teach a wider rule.
                        if (readerRows.Any(row => (row.Source ?? "").StartsWith("table-rule:", StringComparison.Ordinal)
                            || (row.Source ?? "").StartsWith("layout-", StringComparison.Ordinal))) continue;
                        // TryAdd keeps the first accepted reading per document and ignores later
                        // ones.
                        model.TryAdd(rows.GetString(0), readerRows);
                    }
                    catch (JsonException) { /* A damaged reading is no proposal, never an example. */ }
                }
            }
            return evidence;
        });
        if (snapshot is null) return null;
        // An example takes the layout "unrecognised" when none was found, an empty string for a
        // missing description, and null model rows when no usable reading exists.
        var examples = snapshot.Documents.Select(document => new TableExample(document.DocumentId, PreparedTablePages(document.DocumentId, document.Originals),
            layouts.GetValueOrDefault(document.DocumentId) ?? "unrecognised",
            document.Truth.Rows.Select(row => row with { Description = row.Description ?? "" }).ToArray(),
            model.GetValueOrDefault(document.DocumentId))).ToList();
        // The key names every example's layout, answer and prior prediction, plus the held-back documents.
        var evidenceKey = TableEvidenceHash(examples.Select(example => TableEvidencePiece(example.DocumentId, example.Layout,
            TableTruthJson(example.Truth), example.ModelRows?.Count ?? -1)), snapshot.HeldDocumentIds);
        // Model rows are counted as -1 when absent, so a missing reading and a zero-row reading
        // give different evidence keys.
        return (snapshot.Type, examples, snapshot.HeldDocumentIds.Count, evidenceKey);
    }

    /// <summary>
    /// Newest documents come first, matched on type name regardless of case and on a type id that
    /// is either empty or this type's id. Documents already confirmed, confirmed as a whole,
    /// without pages or with unreadable JSON are skipped, so fewer than the limit (30 by default)
    /// may come back.
    /// </summary>
    private List<TableUnconfirmed> ReadUnconfirmedTables(string jobId, JobDocumentTypeDefinition type,
        IReadOnlySet<string> confirmed, int limit = 30)
    {
        var output = new List<TableUnconfirmed>();
        using var _ = Enter("ReadUnconfirmedTables");
        using var command = _connection.CreateCommand();
        // Newest first. Twice the limit is fetched, because confirmed documents are skipped.
        command.CommandText = """
SELECT document_id, document_json FROM batch_documents
WHERE job_id = $j AND workflow_state IN ('active','frozen','training') AND page_count > 0
  AND json_extract(document_json, '$.documentType') = $t COLLATE NOCASE
  AND COALESCE(document_type_id, '') IN ('', $id)
ORDER BY rowid DESC LIMIT $n;
""";
        command.Parameters.AddWithValue("$j", jobId);
        command.Parameters.AddWithValue("$t", type.Name);
        command.Parameters.AddWithValue("$id", type.Id);
        command.Parameters.AddWithValue("$n", limit * 2);
        using var rows = command.ExecuteReader();
        // Reading stops once the limit is reached, even if more rows were fetched.
        while (rows.Read() && output.Count < limit)
        {
            if (confirmed.Contains(rows.GetString(0))) continue;
            try
            {
                var document = JsonSerializer.Deserialize<DocumentResult>(rows.GetString(1), _json);
                if (document is not { Pages.Count: > 0 } || document.ConfirmedAsWhole) continue;
                output.Add(new TableUnconfirmed(document.Id, PreparedTablePages(document.Id, document.Pages), document.RecognisedLayoutId ?? "unrecognised"));
            }
            catch (JsonException) { continue; /* A damaged keeper is no proposal. */ }
        }
        return output;
    }

    /// <summary>
    /// Forwards to the overload and discards its last output.
    /// </summary>
    private TableRuleSet? ReadTableRuleSet(string jobId, string typeId, out string evidenceKey)
        => ReadTableRuleSet(jobId, typeId, out evidenceKey, out _);
}
