/*
 * Gathers, inside the caller's transaction, the evidence for learning one job's field values:
 * verified field observations, the stored batch documents, dated facts per document, and the
 * fields that each active document type defines. BuildBarrageEvidence reads observations first and
 * documents second, then calls DocumentFactsOf. For each known type and field it keeps each
 * document's newest observation and turns it into SearchExample records, with SiblingValues and
 * the facts attached. DocumentFactsOf dates each document from capture rows, batch dates and
 * imported-truth corrections. Every query uses the same connection and transaction and is filtered
 * on the job id.
 */
using System.Text.Json;

using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Builds the evidence in three passes: parse every verified observation into a tuple, load
    /// each document that has at least one page, then group the tuples by known type and field into
    /// examples, confirmed truths and change stamps.
    /// </summary>
    private static BarrageEvidence BuildBarrageEvidence(SqliteConnection connection, SqliteTransaction transaction,
        JobDefinition job, IReadOnlyDictionary<(string Type, string Field), AdoptedFieldRules> inForce,
        JsonSerializerOptions json, TimeZoneInfo zone)
    {
        var jobId = job.Id;
        var jsonOptions = json;
        var documentIds = new List<string>();
        // One entry per observation row, in query order. The model-side members are null when the
        // row is resolved, meaning its features could not be trusted.
        var values = new List<(string DocumentId, string SourceType, string Field,
            string Truth, string? Derived, string ObservedAt, string? Predicted, string? Assessed, bool FromSearch, bool Lookup)>();
        var documents = new Dictionary<string, DocumentResult>(StringComparer.Ordinal);
        // batchOf maps a document id to its verified type and is handed to BarrageEvidence.
        // documentBatch maps a document id to its batch id and is what DocumentFactsOf receives as
        // its batchOf.
        var batchOf = new Dictionary<string, string>(StringComparer.Ordinal);
        var documentBatch = new Dictionary<string, string>(StringComparer.Ordinal);
        // Observations are saved as the reviewer leaves a document or its type changes, so
        // one document can carry several rows for a field — the deliberate correction rather
        // than the first attempt. Oldest first, truth settled and not a line.
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // The ORDER BY matters: grouping later takes each document's last row, which is only
            // its newest because rows arrive by verified_at.
            command.CommandText = $@"SELECT o.document_id, o.field_name, o.verified_value, t.verified_type, o.predicted_value, o.features_json,
    o.verified_at
FROM field_value_observations o
{TypeByDocumentJoin}
WHERE o.job_id = $j AND o.verified_value IS NOT NULL AND t.verified_type IS NOT NULL
  AND {TeachesField("o", "$j")}
ORDER BY o.verified_at, o.document_id;";
            command.Parameters.AddWithValue("$j", jobId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Column 3 is the verified type from the join, which the WHERE clause keeps
                // non-null.
                var sourceType = reader.GetString(3);
                string? source = null;
                string? reading = null;
                string? check = null;
                string? delivered = null;
                string? delivery = null;
                var searched = false;
                var resolved = false;
                try
                {
                    using var features = JsonDocument.Parse(reader.GetString(5));
                    if (features.RootElement.TryGetProperty("source", out var value) && value.ValueKind == JsonValueKind.String)
                        source = value.GetString();
                    if (features.RootElement.TryGetProperty("readerEvidence", out var evidence)
                        && evidence.ValueKind == JsonValueKind.Object
                        && evidence.TryGetProperty("value", out var readValue) && readValue.ValueKind == JsonValueKind.String)
                        reading = readValue.GetString();
                    if (features.RootElement.TryGetProperty("readerCheck", out var checkValue) && checkValue.ValueKind == JsonValueKind.String)
                        check = checkValue.GetString();
                    if (features.RootElement.TryGetProperty("formRead", out var formValue) && formValue.ValueKind == JsonValueKind.String)
                        delivery = formValue.GetString();
                    // Matching is case-insensitive and a null source gives false. For example, a
                    // source of "Lookup:vendor" or "scan-barcode" counts as searched.
                    searched = source?.StartsWith("lookup", StringComparison.OrdinalIgnoreCase) == true
                        || (source?.Contains("barcode", StringComparison.OrdinalIgnoreCase) ?? false);
                    if (features.RootElement.TryGetProperty("documentType", out var typeValue) && typeValue.ValueKind == JsonValueKind.String)
                        delivered = typeValue.GetString();
                }
                catch (JsonException)
                {
                    delivered = null;
                    delivery = null;
                    check = null;
                    reading = null;
                    source = null;
                    searched = false;
                    // Unparseable features mark the row resolved, so every model-side value is
                    // dropped and only the verified truth is kept.
                    resolved = true;
                }
                // A prediction made while the document was typed differently does not teach this
                // type. If the features say "Invoice" but the verified type is "Receipt", the row
                // becomes resolved.
                resolved |= delivered is not null && !delivered.Equals(sourceType, StringComparison.OrdinalIgnoreCase);
                var route = resolved ? null : AnswerComparison.FieldRoute(source, false, false, false);
                var predicted = resolved || reader.IsDBNull(4) ? null : reader.GetString(4);
                // The formRead value takes precedence over the stored prediction.
                var assessed = resolved ? null : delivery ?? predicted;
                // On the "reader" route the derived value is the assessed one, or an empty string
                // if there is none. Otherwise it is the reader evidence value, falling back to
                // readerCheck. For example, with route "reader", no formRead and a prediction of
                // "42", the derived value is "42".
                var derived = resolved ? null : route == "reader" ? assessed ?? "" : reading ?? check;
                // ObservedAt becomes an empty string when verified_at is null. FromSearch uses a
                // case-sensitive match on SearchedSourcePrefix, unlike the case-insensitive Lookup
                // test above.
                values.Add((reader.GetString(0), sourceType, reader.GetString(1), reader.GetString(2),
                    derived, reader.IsDBNull(6) ? "" : reader.GetString(6),
                    predicted,
                    resolved ? null : assessed, !resolved && source?.StartsWith(SearchedSourcePrefix, StringComparison.Ordinal) == true,
                    !resolved && searched));
                // Later rows overwrite earlier ones, so a document's most recently read verified
                // type wins.
                batchOf[reader.GetString(0)] = sourceType;
            }
        }
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // The ordering by batch and then position fixes the order of documentIds.
            command.CommandText = "SELECT document_id, document_json, batch_id FROM batch_documents WHERE job_id = $j ORDER BY batch_id, position;";
            command.Parameters.AddWithValue("$j", jobId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                try
                {
                    var document = JsonSerializer.Deserialize<DocumentResult>(reader.GetString(1), jsonOptions);
                    // Documents without pages are skipped, so the later Pages[0] accesses always
                    // find a page.
                    if (document is not { Pages.Count: > 0 })
                        continue;
                    documents[document.Id] = document;
                    documentIds.Add(document.Id);
                    documentBatch[document.Id] = reader.GetString(2);
                }
                catch (JsonException)
                {
                    // A document saved through an older contract cannot teach anything.
                }
            }
        }
        // documentBatch is passed as the batch lookup, so arrival dates come from each document's
        // batch.
        var facts = DocumentFactsOf(connection, transaction, jobId, documents, documentBatch, DocumentFacts.ZoneFor(job.TimeZoneId, zone));
        var captureStamp = CaptureStamp(connection, transaction, jobId);
        // Removed types are excluded, and so are fields of kind line-items, compared
        // case-insensitively.
        var known = job.DocumentTypes.Where(type => type.Status != "removed")
            .SelectMany(type => type.Fields.Where(field => !field.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase))
                .Select(field => (Type: type.Name, Field: field.Name, field.Kind))).ToList();
        var observationStamps = new Dictionary<(string Type, string Field), string>();
        var matchExamples = new Dictionary<(string Type, string Field), List<SearchExample>>();
        var confirmed = new Dictionary<(string Type, string Field), List<(IReadOnlyList<PageResult> Pages, string Value)>>();
        foreach (var (type, field, _) in known)
        {
            // The newest row for each document counts once.
            var sample = values.Where(item => item.SourceType.Equals(type, StringComparison.OrdinalIgnoreCase)
                && item.Field.Equals(field, StringComparison.OrdinalIgnoreCase) && documents.ContainsKey(item.DocumentId))
                .GroupBy(item => item.DocumentId).Select(group => group.Last()).OrderBy(item => item.ObservedAt, StringComparer.Ordinal).ToList();
            if (sample.Count > 0)
                observationStamps[(type, field)] = $"{sample.Count}:{sample[^1].ObservedAt}{captureStamp}";
            var corrected = sample.Select(item =>
            {
                var document = documents[item.DocumentId];
                // The first page stands in as the example page. A missing layout id becomes
                // "unrecognised", and Delivered is left null for values that came from a search.
                return new SearchExample(item.DocumentId, document.Pages[0], item.Truth,
                    document.RecognisedLayoutId ?? "unrecognised")
                {
                    Pages = document.Pages, Model = item.Derived, Source = LearningSplit.SourceKey(document),
                    Predicted = item.Predicted, Delivered = item.FromSearch ? null : item.Assessed, Fixed = item.Lookup,
                    Siblings = SiblingValues(document, field),
                    Facts = facts.GetValueOrDefault(item.DocumentId)
                };
            }).ToList();
            // Keys are only added when there are samples, so an absent key means that type and
            // field has no evidence.
            if (corrected.Count > 0)
                matchExamples[(type, field)] = corrected;
            if (sample.Count > 0)
                confirmed[(type, field)] = sample.Select(item => (documents[item.DocumentId].Pages, item.Truth)).ToList();
        }
        return new BarrageEvidence(job, inForce, documents, documentIds, batchOf, known, matchExamples)
        {
            Stamps = observationStamps, Confirmed = confirmed, Facts = facts
        };
    }

    // The facts known for each document: a captured date where one was recorded,
    // otherwise the batch date for documents that arrived live.
    private static Dictionary<string, DocumentFacts> DocumentFactsOf(SqliteConnection connection, SqliteTransaction transaction,
        string jobId, IReadOnlyDictionary<string, DocumentResult> documents,
        IReadOnlyDictionary<string, string> batchOf, TimeZoneInfo zone)
    {
        var batchDate = new Dictionary<string, string>(StringComparer.Ordinal);
        // A captured date, when present, takes priority over every other source.
        var capture = ReadDocumentCaptures(connection, transaction, jobId);
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // Uses the batch start time, falling back to the completion time. Batches with neither
            // are left out, so their documents get no arrival date.
            command.CommandText =
                "SELECT batch_id, COALESCE(started_at, completed_at) FROM batches WHERE job_id = $j;";
            command.Parameters.AddWithValue("$j", jobId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
                if (!reader.IsDBNull(1)) batchDate[reader.GetString(0)] = reader.GetString(1);
        }
        // Documents whose truth was imported.
        var corrected = new HashSet<string>(StringComparer.Ordinal);
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // Keeps the part of target_id before the first colon, so "doc7:Total" yields "doc7".
            // The document counts as corrected if its metadata records importedTruth.
            command.CommandText = @"SELECT DISTINCT CASE WHEN instr(target_id, ':') > 0 THEN substr(target_id, 1, instr(target_id, ':') - 1) ELSE target_id END
FROM correction_events WHERE job_id = $j AND json_valid(metadata_json) AND json_extract(metadata_json, '$.importedTruth') IS NOT NULL;";
            command.Parameters.AddWithValue("$j", jobId);
            using var reader = command.ExecuteReader();
            while (reader.Read()) corrected.Add(reader.GetString(0));
        }
        var dates = new Dictionary<string, DocumentFacts>(StringComparer.Ordinal);
        foreach (var (id, document) in documents)
        {
            // The name comes from the pages; failing that, it is the file-name part of SourceName,
            // or null when that is blank.
            var name = DocumentFacts.NameOf(document.Pages)
                ?? (string.IsNullOrWhiteSpace(document.SourceName) ? null : Path.GetFileName(document.SourceName));
            if (capture.TryGetValue(id, out var row))
            {
                dates[id] = new DocumentFacts(DocumentFacts.ParseDate(row.On, zone), row.Source, name, false);
                continue;
            }
            // Imported and legacy documents carry no date; live arrivals take their batch's date.
            if (corrected.Contains(id) || SourceSeparation.NormalizeKind(document.Pages[0].SourceKind) == "legacy")
                dates[id] = new DocumentFacts(null, null, name, false);
            else if (DocumentFacts.ArrivedLive(document.Pages))
                dates[id] = new DocumentFacts(batchOf.TryGetValue(id, out var arrived) && batchDate.TryGetValue(arrived, out var on)
                    ? DocumentFacts.ParseDate(on, zone) : null, "arrival", name, Live: true);
            else dates[id] = new DocumentFacts(null, null, name, false);
        }
        return dates;
    }

    // The other values a document carries, by name; the field itself and the
    // document type are left out.
    private static IReadOnlyDictionary<string, string> SiblingValues(DocumentResult document, string field) =>
        document.Fields.Where(item => !item.Name.Equals(field, StringComparison.OrdinalIgnoreCase)
                && !item.Name.Equals("Document type", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(item.Value))
            .GroupBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First().Value, StringComparer.OrdinalIgnoreCase);

}
