using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore
{
    /// <summary>
    /// Replays a job's confirmed documents in the order they arrived: the rules searched from the
    /// first <paramref name="teach"/> documents (within <paramref name="seconds"/>) are put in force,
    /// and every later document is scored as it first arrived against what the user confirmed.
    /// </summary>
    internal OfflineReplayReport OfflineReplay(string jobId, int seconds, int teach)
    {
        System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
        Dictionary<string, CorrectionRules.TablePair> tables = ReadTablePairsByDocument(jobId);
        JobDefinition job = ReadJob(jobId) ?? throw new InvalidDataException("The job does not exist.");
        List<OfflineDocument> documents = ReadOfflineDocuments(jobId, tables);
        // The search always gets at least one second, even when seconds is zero or negative. A
        // negative teach teaches from nothing and scores every document; a teach beyond the count
        // teaches from all and scores none.
        Dictionary<(string Type, string Field), AdoptedFieldRules> rules =
            OfflineSearch(documents.Take(teach).ToList(), job, Math.Max(1, seconds));

        List<OfflineArrival> arrivals = [];
        int compared = 0, wrong = 0, tablesScored = 0, tablesRight = 0;
        // Only documents after the teaching ones are scored, so no document is judged by rules
        // searched from itself.
        foreach (OfflineDocument document in documents.Skip(teach))
        {
            JobDocumentTypeDefinition? schema = job.DocumentTypes.FirstOrDefault(item => item.Name.Equals(document.Type, StringComparison.OrdinalIgnoreCase));
            DocumentResult arriving = ArrivalOf(document, schema);
            arriving = arriving with { Fields = [.. arriving.Fields.Select(field => InForce(rules, document, field))] };
            var (count, changed, isTable, tableRight) = Score(arriving, document, schema);
            compared += count;
            wrong += changed.Count;
            if (isTable) { tablesScored++; if (tableRight) tablesRight++; }
            // Two missing types compare equal, so they count as right.
            bool typeRight = string.Equals(document.PredictedType, document.Type, StringComparison.OrdinalIgnoreCase);
            // Arrival numbers start at 1. A document counts as all right only when no field
            // changed, the table matched and the type matched.
            arrivals.Add(new OfflineArrival(arrivals.Count + 1, document.Source, document.Type,
                changed.Count == 0 && tableRight && typeRight, changed, tableRight,
                tableRight ? null : TableDifference(arriving.LineItems, document.TruthRows))
            { TypeRight = typeRight });
        }

        // With nothing compared the rates are 0, not NaN. For example, 200 fields compared with 7
        // wrong gives (200 - 7) / 200 = 0.965.
        return new OfflineReplayReport(
            arrivals.Count,
            arrivals.Count(item => item.AllRight),
            compared == 0 ? 0 : Math.Round(1d * (compared - wrong) / compared, 4),
            tablesScored == 0 ? 0 : Math.Round(1d * tablesRight / tablesScored, 4),
            Math.Round(stopwatch.Elapsed.TotalSeconds, 1),
            arrivals,
            [.. rules.SelectMany(pair => pair.Value.Rules.Select(rule => $"{pair.Key.Type}/{pair.Key.Field}: {rule.Description}"))]);
    }

    /// <summary>The field as the rules in force for its type deliver it; the reader's value where none answer.</summary>
    private static FieldResult InForce(Dictionary<(string Type, string Field), AdoptedFieldRules> rules, OfflineDocument document, FieldResult field)
    {
        OfflineField? offline = document.Fields.FirstOrDefault(item => item.Name.Equals(field.Name, StringComparison.OrdinalIgnoreCase));
        // The reader's value stands when there is no reader evidence, no confirmed type, no page,
        // or no rule for the upper-cased type and field.
        if (offline?.Reader is null || document.Type is null || document.Final is not { Pages.Count: > 0 } final ||
            !rules.TryGetValue((document.Type.ToUpperInvariant(), field.Name.ToUpperInvariant()), out AdoptedFieldRules? inForce))
            return field;
        // A field with no confirmed value is scored against an empty string.
        SearchExample example = new(document.Id, final.Pages[0], offline.Verified ?? "", final.RecognisedLayoutId ?? "unrecognised")
        {
            Pages = final.Pages, Model = offline.Reader, Predicted = offline.Predicted,
        };
        return field with { Value = RuleSearch.Delivers(inForce, example, offline.Kind, null).Value };
    }

    /// <summary>The job's active documents in arrival order, each with its predicted and confirmed answers.</summary>
    private List<OfflineDocument> ReadOfflineDocuments(string jobId, IReadOnlyDictionary<string, CorrectionRules.TablePair> tables)
    {
        using var guard = Enter("ReadOfflineDocuments");
        List<(string Id, string? Source, DocumentResult Final, string? Type, string? PredictedType, double Confidence)> rows = [];
        using (SqliteCommand command = _connection.CreateCommand())
        {
            // The confirmed type wins over the stored one, and the stored type and a confidence of
            // 0 fill in for a missing observation. Rowid order is taken as arrival order, and only
            // active documents are read.
            command.CommandText = """
            SELECT d.document_id, d.source_name, d.document_json, COALESCE(o.verified_type, d.document_type),
              COALESCE(o.predicted_type, d.document_type), COALESCE(o.predicted_confidence, d.document_type_confidence, 0)
            FROM batch_documents d
            LEFT JOIN document_type_observations o ON o.job_id = d.job_id AND o.batch_id = d.batch_id AND o.document_id = d.document_id
            WHERE d.job_id = $j AND d.workflow_state = 'active'
            ORDER BY d.rowid;
            """;
            command.Parameters.AddWithValue("$j", jobId);
            using SqliteDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                // A document whose saved result does not parse cannot be replayed and is skipped.
                DocumentResult? final;
                try { final = JsonSerializer.Deserialize<DocumentResult>(reader.GetString(2), _json); }
                catch (JsonException) { continue; }
                if (final is null) continue;
                rows.Add((reader.GetString(0), reader.IsDBNull(1) ? null : reader.GetString(1), final,
                    reader.IsDBNull(3) ? null : reader.GetString(3), reader.IsDBNull(4) ? null : reader.GetString(4),
                    Convert.ToDouble(reader.GetValue(5))));
            }
        }

        Dictionary<string, List<(string Name, string? Predicted, double Confidence, string? Verified)>> observed = new(StringComparer.Ordinal);
        using (SqliteCommand command = _connection.CreateCommand())
        {
            command.CommandText = """
            SELECT document_id, field_name, predicted_value, COALESCE(predicted_confidence, 0), verified_value
            FROM field_value_observations WHERE job_id = $j ORDER BY rowid;
            """;
            command.Parameters.AddWithValue("$j", jobId);
            using SqliteDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                string documentId = reader.GetString(0);
                if (!observed.TryGetValue(documentId, out var list)) observed[documentId] = list = [];
                list.Add((reader.GetString(1), reader.IsDBNull(2) ? null : reader.GetString(2),
                    Convert.ToDouble(reader.GetValue(3)), reader.IsDBNull(4) ? null : reader.GetString(4)));
            }
        }

        // Positions start at 1 and count only documents whose saved result parsed.
        return [.. rows.Select((row, index) =>
        {
            // Without a table pair, the saved line items serve as the prediction.
            tables.TryGetValue(row.Id, out CorrectionRules.TablePair? table);
            // A document with no field observations gets no fields, so none of its fields is
            // compared.
            List<OfflineField> fields = [.. (observed.GetValueOrDefault(row.Id) ?? []).Select(item =>
            {
                FieldResult? read = row.Final.Fields.FirstOrDefault(field => field.Name.Equals(item.Name, StringComparison.OrdinalIgnoreCase));
                return new OfflineField(item.Name, item.Predicted, item.Confidence, read?.Source ?? "Local document evidence",
                    read?.ReaderEvidence?.Value!, null, item.Verified!, read?.FieldKind ?? "text", read?.ReaderCheck);
            })];
            return new OfflineDocument(row.Id, index + 1, row.Source, row.Final, row.Type, row.PredictedType, row.Confidence,
                fields, table?.Predicted ?? row.Final.LineItems, table?.Answer!);
        })];
    }
}
