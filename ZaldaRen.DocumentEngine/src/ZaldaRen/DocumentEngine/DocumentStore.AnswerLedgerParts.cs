/*
 * Builds, for each document, the ledger of verified field answers and the pairs of predicted and
 * verified line-item tables, with every query joined to the caller's SQLite transaction.
 * LoadLedgerParts reads verified field observations along with their document's verified type. It
 * unpacks extra evidence from each observation's features JSON, sorts each document's rows by
 * AnswerOrder, and turns every row into a correction pair plus optional reader records.
 * LoadTablePairs runs four queries in sequence and pairs a predicted table only when the earlier
 * steps found both a verified type and a verified table for its document.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Returns one AnswerLedgerPart per document that has at least one verified observation whose
    /// document also has a verified type.
    /// </summary>
    private Dictionary<string, AnswerLedgerPart> LoadLedgerParts(SqliteTransaction transaction, JobDefinition job, IReadOnlyCollection<string>? documents)
    {
        // Raw rows are collected per document first, because AnswerOrder sorting and the per-field
        // answer map need all of a document's rows together.
        var pending = new Dictionary<string, List<(AnswerOrder Order, string Type, string Field, string Predicted, string Original, string Verified, string OriginalPage, bool SetAside, string? AnswerSource, string? OtherSource, string? OtherValue, bool PersonAnswered)>>(StringComparer.Ordinal);
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            // The by_person column is 1 unless the JSON is valid and the source matches one of the
            // three labels or names another reading; only then does the PersonAnsweredField
            // expression decide.
            command.CommandText = $"""
SELECT o.document_id, o.field_name, o.predicted_value, o.verified_value, o.features_json, t.verified_type,
       o.verified_at, o.rowid, t.rowid,
       CASE WHEN json_valid(o.features_json)
             AND (json_extract(o.features_json, '$.source') IN ($fastProvisional, $fastLayout, $fastLayoutBefore31)
                  OR json_extract(o.features_json, '$.otherReading.source') IS NOT NULL)
            THEN {PersonAnsweredField("o", "$j")} ELSE 1 END AS by_person
FROM {DrivenBy(documents)} field_value_observations o {IndexedBy(documents, "ix_field_value_observations_document_key")}
{DrivenJoin(documents)}{TypeByDocumentJoin}
WHERE o.job_id = $j AND o.verified_value IS NOT NULL AND t.verified_type IS NOT NULL
  AND {DrivenMatch(documents, "o.document_id")};
""";
            // $documents is bound to DBNull when DocumentFilter returns null.
            command.Parameters.AddWithValue("$j", job.Id);
            command.Parameters.AddWithValue("$documents", (object?)DocumentFilter(documents) ?? DBNull.Value);
            // These three fixed source labels are matched exactly against the JSON source inside
            // the SQL.
            command.Parameters.AddWithValue("$fastProvisional", "GLiNER 2.5 Multi · confirm this initial reading");
            command.Parameters.AddWithValue("$fastLayout", "Selmetec Extract 3.1 · confirm this initial reading");
            command.Parameters.AddWithValue("$fastLayoutBefore31", "LayoutLM document reader · confirm this initial reading");
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // The defaults apply when the features carry no override: the original value is
                // the prediction, the page is the document id, and the row is not set aside.
                var document = reader.GetString(0); var predicted = reader.GetString(2); var original = predicted; var originalPage = document; string? declaredType = null; string? answerSource = null; string? otherSource = null; string? otherValue = null; var setAside = false;
                // If the features JSON fails to parse, the whole observation is skipped rather
                // than kept with its defaults.
                try
                {
                    using var features = System.Text.Json.JsonDocument.Parse(reader.GetString(4));
                    var root = features.RootElement;
                    // Reader evidence, when present, replaces the prediction as the original value
                    // used for correction rules.
                    if (root.TryGetProperty("readerEvidence", out var evidence) && evidence.ValueKind == System.Text.Json.JsonValueKind.Object && evidence.TryGetProperty("value", out var evidenceValue) && evidenceValue.ValueKind == System.Text.Json.JsonValueKind.String) original = evidenceValue.GetString()!;
                    // This check runs after the reader-evidence check, so a set-aside value
                    // overrides reader evidence and marks the row set aside.
                    if (root.TryGetProperty("setAsideValue", out var setAsideValue) && setAsideValue.ValueKind == System.Text.Json.JsonValueKind.String) { original = setAsideValue.GetString()!; setAside = true; }
                    if (root.TryGetProperty("source", out var source) && source.ValueKind == System.Text.Json.JsonValueKind.String)
                    {
                        answerSource = source.GetString();
                        // A source starting with "learned rule" and containing "set aside" also
                        // marks the row set aside, even without a setAsideValue.
                        if ((answerSource ?? "").StartsWith("learned rule", StringComparison.Ordinal) && (answerSource ?? "").Contains("set aside", StringComparison.Ordinal)) setAside = true;
                    }
                    if (root.TryGetProperty("documentType", out var originalType) && originalType.ValueKind == System.Text.Json.JsonValueKind.String) declaredType = originalType.GetString();
                    // The other reading's value is read only when that reading has a string
                    // source, so otherValue stays null otherwise.
                    if (root.TryGetProperty("otherReading", out var other) && other.ValueKind == System.Text.Json.JsonValueKind.Object && other.TryGetProperty("source", out var otherSourceValue) && otherSourceValue.ValueKind == System.Text.Json.JsonValueKind.String)
                    { otherSource = otherSourceValue.GetString(); if (other.TryGetProperty("value", out var otherValueValue) && otherValueValue.ValueKind == System.Text.Json.JsonValueKind.String) otherValue = otherValueValue.GetString(); }
                    // Page ids are joined with commas, so ["a","b"] becomes "a,b"; an empty array
                    // keeps the document id.
                    if (root.TryGetProperty("originalPages", out var pages) && pages.ValueKind == System.Text.Json.JsonValueKind.Array && pages.GetArrayLength() > 0)
                        originalPage = string.Join(",", pages.EnumerateArray().Select(item => item.GetString()));
                }
                catch (System.Text.Json.JsonException) { continue; }
                var type = reader.GetString(5);
                // An observation recorded under a different document type than the verified one is
                // dropped, with case ignored, so answers from a superseded type do not enter the
                // ledger.
                if (declaredType is not null && !declaredType.Equals(type, StringComparison.OrdinalIgnoreCase)) continue;
                if (!pending.TryGetValue(document, out var rows)) pending[document] = rows = new();
                // Field, type and value strings are passed through KeptStrings before they are
                // stored in the tuple.
                var field = KeptStrings.Intern(reader.GetString(1));
                // The order key combines the field name, verified_at (or null), the observation
                // rowid and the type rowid, and any nonzero by_person counts as answered by a
                // person.
                rows.Add((new AnswerOrder(field, reader.IsDBNull(6) ? null : KeptStrings.Intern(reader.GetString(6)), reader.GetInt64(7), reader.GetInt64(8)), KeptStrings.Intern(type), field, KeptStrings.Intern(predicted), KeptStrings.Intern(original), KeptStrings.Intern(reader.GetString(3)), KeptStrings.Share(originalPage), setAside, KeptStrings.InternOrNull(answerSource), KeptStrings.InternOrNull(otherSource), otherValue, reader.GetInt64(9) != 0));
            }
        }

        var parts = new Dictionary<string, AnswerLedgerPart>(StringComparer.Ordinal);
        foreach (var (document, sorted) in pending)
        {
            // The sort happens before the answer map is built, so Last() in that map picks the row
            // that AnswerOrder places last.
            sorted.Sort((left, right) => AnswerOrder.Comparer.Compare(left.Order, right.Order));
            // The field key ignores case. If "Total" is verified as "10" and a later-ordered
            // "total" as "12", the map holds "12" under the first-seen spelling "Total".
            var answers = sorted.GroupBy(row => row.Field, StringComparer.OrdinalIgnoreCase).ToDictionary(field => field.Key, field => field.Last().Verified, StringComparer.OrdinalIgnoreCase);
            parts[document] = new AnswerLedgerPart([.. sorted.Select(row =>
            {
                // The field kind comes from the job's type and field definitions, and falls back
                // to "text" when either name is not found.
                var kind = job.DocumentTypes.FirstOrDefault(item => item.Name.Equals(row.Type, StringComparison.OrdinalIgnoreCase))?.Fields.FirstOrDefault(item => item.Name.Equals(row.Field, StringComparison.OrdinalIgnoreCase))?.Kind ?? "text";
                // A fast-reader Reading is made only for rows answered by a person whose source is
                // a fast reader, and it records whether the prediction matched the verified answer
                // for that kind.
                return new AnswerLedgerRow(
                    row.Order,
                    new CorrectionRules.Pair(row.Type, row.Field, kind, row.Original, row.Verified, row.OriginalPage, answers, row.SetAside),
                    (row.Type, row.Field, row.Verified),
                    row.PersonAnswered && FastReaderTrackRecord.IsFastReaderSource(row.AnswerSource)
                        ? new FastReaderTrackRecord.Reading(row.Type, row.Field, row.Predicted,
                            AnswerComparison.SameAnswer(row.Predicted, row.Verified, kind),
                            row.AnswerSource) : null)
                {
                    // Two readers answered one question and the person confirmed the answer.
                    ReaderPair = !row.PersonAnswered ? null
                        : ReaderComparison.IsHeavySource(row.AnswerSource) && ReaderComparison.IsLayoutSource(row.OtherSource)
                            ? new ReaderComparison.Pair(row.Type, row.Field, row.Predicted, row.OtherValue, row.Verified, kind)
                            : ReaderComparison.IsLayoutSource(row.AnswerSource) && ReaderComparison.IsHeavySource(row.OtherSource)
                                ? new ReaderComparison.Pair(row.Type, row.Field, row.OtherValue, row.Predicted, row.Verified, kind)
                                : null,
                };
            })]);
        }
        return parts;
    }

    /// <summary>
    /// Returns one TablePairPart per document that has a verified type, a verified table and at
    /// least one readable predicted table.
    /// </summary>
    private Dictionary<string, TablePairPart> LoadTablePairs(SqliteTransaction transaction, JobDefinition job, IReadOnlyCollection<string>? documents)
    {
        // The same filter value is bound in the type, correction and prediction queries.
        var documentFilter = (object?)DocumentFilter(documents) ?? DBNull.Value;
        var types = new Dictionary<string, (string Type, string? VerifiedAt, long RowId)>(StringComparer.Ordinal);
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = $"SELECT document_id, verified_type, verified_at, rowid FROM document_type_observations {IndexedBy(documents, "ix_document_type_observations_job_document")}\nWHERE job_id = $j AND verified_type IS NOT NULL\n  AND {OnlyDocuments(documents, "document_id", false)};";
            command.Parameters.AddWithValue("$j", job.Id);
            command.Parameters.AddWithValue("$documents", documentFilter);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var row = (reader.GetString(1), reader.IsDBNull(2) ? null : reader.GetString(2), reader.GetInt64(3));
                // When a document has several rows, the one that AnswerOrder.Comparer ranks higher
                // is kept, with the type in the field slot and 0 as the last key; on a tie the
                // first row read stays.
                if (!types.TryGetValue(reader.GetString(0), out var newest) || AnswerOrder.Comparer.Compare(new AnswerOrder(newest.Item1, newest.Item2, newest.Item3, 0), new AnswerOrder(row.Item1, row.Item2, row.Item3, 0)) < 0)
                    types[reader.GetString(0)] = row;
            }
        }
        var tables = new Dictionary<string, IReadOnlyList<LineItemRow>>(StringComparer.Ordinal);
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            // Rows come back by occurred_at and then rowid, so a later verified table for the same
            // document overwrites an earlier one.
            command.CommandText = $"SELECT target_id, after_json FROM correction_events {IndexedBy(documents, "ix_corrections_document_key")}\nWHERE job_id = $j AND kind = $table\n  AND {OnlyDocuments(documents, "target_id", false)} AND {OnlyCorrectionDocuments(documents)}\nORDER BY occurred_at, rowid;";
            command.Parameters.AddWithValue("$j", job.Id);
            command.Parameters.AddWithValue("$table", "line-items-verified");
            command.Parameters.AddWithValue("$documents", documentFilter);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Bad JSON or a null payload leaves any table already stored for the document
                // unchanged.
                try { if (JsonSerializer.Deserialize<VerifiedRowsPayload>(reader.GetString(1), KeptJson) is { } payload) tables[reader.GetString(0)] = payload.Rows; }
                catch (JsonException) { }
            }
        }
        // The currency values each document with a verified table shows.
        var currencies = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            // Only documents with a verified table are looked up, with their ids passed as a JSON
            // array for json_each.
            command.CommandText = "SELECT document_id, document_json FROM batch_documents INDEXED BY ix_batch_documents_document_key\nWHERE job_id = $j AND (document_id || '') IN (SELECT value FROM json_each($ids)) ORDER BY batch_id, document_id;";
            command.Parameters.AddWithValue("$j", job.Id);
            command.Parameters.AddWithValue("$ids", JsonSerializer.Serialize(tables.Keys));
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Entries are keyed by the Id inside the document JSON, and rows come in batch
                // order, so a later batch replaces an earlier one for the same id.
                try { if (JsonSerializer.Deserialize<DocumentResult>(reader.GetString(1), _json) is { } document) currencies[document.Id] = [.. AnswerComparison.CurrencyValues(document)]; }
                catch (JsonException) { }
            }
        }
        // Each document can collect one prediction per batch row, tagged with its batch id.
        var pending = new Dictionary<string, List<(string Batch, CorrectionRules.TablePair Pair)>>(StringComparer.Ordinal);
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = $"""
SELECT batch_id, document_id, predicted_rows_json, original_pages_json
FROM table_prediction_observations WHERE job_id = $j
  AND {OnlyDocuments(documents, "document_id", false)}
ORDER BY batch_id, document_id;
""";
            command.Parameters.AddWithValue("$j", job.Id);
            command.Parameters.AddWithValue("$documents", documentFilter);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var document = reader.GetString(1);
                // Predictions are skipped for documents that lack a verified table or a verified
                // type.
                if (!tables.TryGetValue(document, out var rows) || !types.TryGetValue(document, out var finalType)) continue;
                try
                {
                    var predicted = JsonSerializer.Deserialize<List<LineItemRow>>(reader.GetString(2), KeptJson) ?? [];
                    if (!pending.TryGetValue(document, out var observations)) pending[document] = observations = [];
                    // A null original_pages_json falls back to the document id, and a document
                    // with no currency entry gets an empty Amounts list.
                    observations.Add((
                        reader.GetString(0),
                        new CorrectionRules.TablePair(finalType.Type, predicted, rows, reader.IsDBNull(3) ? document : reader.GetString(3)) { Amounts = currencies.GetValueOrDefault(document) ?? [] }));
                }
                catch (JsonException) { }
            }
        }
        // Only documents that gained at least one prediction appear in the result.
        return pending.ToDictionary(pair => pair.Key, pair => new TablePairPart(pair.Value), StringComparer.Ordinal);
    }
}
