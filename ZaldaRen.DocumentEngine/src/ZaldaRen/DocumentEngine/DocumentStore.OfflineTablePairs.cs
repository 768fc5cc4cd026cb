/*
 * Builds an offline evaluation of a job's verified documents. It turns stored documents into pairs
 * of what was read and what was confirmed, and searches for per-field rules within a time budget.
 * It scores an arriving result against confirmed fields and tables, and reads confirmed tables
 * back from SQLite. It then measures, for each text field, how confirmed answers compare with what
 * was read when no lesson was in force, and records that measurement.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Durable SQLite store for jobs, documents, pages, fields, gate results and correction events.
/// </summary>
internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Only fields with a confirmed value count toward Compared, and a field missing from the
    /// arriving result is compared as an empty string. Table and TableCompared come out true when
    /// the document has no confirmed rows or the schema has no line-items field.
    /// </summary>
    private static (int Compared, List<string> Changed, bool Table, bool TableCompared) Score(DocumentResult arriving, DocumentStore.OfflineDocument document, JobDocumentTypeDefinition? schema)
    {
        List<string> changed = [];
        int compared = 0;
        foreach (OfflineField field in document.Fields.Where(item => item.Verified is not null))
        {
            FieldResult? got = arriving.Fields.FirstOrDefault(item => item.Name.Equals(field.Name, StringComparison.OrdinalIgnoreCase));
            compared++;
            // A field name is added to Changed once for each confirmed entry that disagrees, so a
            // repeated confirmed name can appear more than once.
            if (!AnswerComparison.SameAnswer(got?.Value ?? "", field.Verified!, field.Kind)) changed.Add(field.Name);
        }
        // The table is scored only when confirmed rows exist and the schema declares a line-items
        // field; a null schema makes this false.
        bool isTable = document.TruthRows is not null && schema?.Fields.Any(item => item.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase)) == true;
        bool table = !isTable || AnswerComparison.SameTable(arriving.LineItems, document.TruthRows!);
        return (compared, changed, isTable, !isTable || table);
    }

    /// <summary>
    /// Returns a short text for the first difference between two tables. For example, 3 rows
    /// against 4 gives "rows 3 vs 4". Otherwise it names the first row, counted from 1, that fails
    /// SameTable on its own.
    /// </summary>
    private static string TableDifference(IReadOnlyList<LineItemRow> got, IReadOnlyList<LineItemRow> want)
    {
        if (got.Count != want.Count) return $"rows {got.Count} vs {want.Count}";
        for (int line = 0; line < got.Count; line++)
            if (!AnswerComparison.SameTable([got[line]], [want[line]]))
                return $"row {line + 1}: [{got[line].Description} | {got[line].Quantity} | {got[line].UnitPrice} | {got[line].Amount}] vs [{want[line].Description} | {want[line].Quantity} | {want[line].UnitPrice} | {want[line].Amount}]";
        // Reached when counts match and every single row passes alone, so the difference only
        // shows when whole tables are compared.
        return "?";
    }

    /// <summary>
    /// Rebuilds the result as it stood before verification. The type and its confidence come from
    /// the prediction, and every flag marking something as verified or confirmed is cleared. Line
    /// items are the predicted rows, or none when there are none. Each field carries its predicted
    /// value at confidence 0.5.
    /// </summary>
    private static DocumentResult ArrivalOf(DocumentStore.OfflineDocument document, JobDocumentTypeDefinition? schema)
    {
        return document.Final with
        {
            DocumentType = document.Type,
            DocumentTypeVerified = false,
            DocumentTypeConfidence = document.TypeConfidence,
            DocumentTypeSource = null,
            DocumentTypeOriginalPrediction = document.PredictedType,
            DocumentTypeOriginalConfidence = document.TypeConfidence,
            LineItems = [.. (document.PredictedRows ?? []).Select(row => row with { Verified = false })],
            ConfirmedAsWhole = false,
            Fields = [.. document.Fields.Select(field => new FieldResult(field.Name, field.Predicted, 0.5, field.Source, false, FieldKind: field.Kind))],
        };
    }

    /// <summary>
    /// Makes one pair per confirmed field. The value read is the set-aside value if there is one,
    /// then the reader's value, then the prediction.
    /// </summary>
    private static List<CorrectionRules.Pair> OfflinePairs(IReadOnlyList<DocumentStore.OfflineDocument> documents) =>
        documents.SelectMany(document =>
        {
            // Field-name lookup of confirmed answers, ignoring case, where the last entry wins for
            // repeated names. All pairs from one document share this dictionary.
            Dictionary<string, string> answers = document.Fields
                .Where(field => field.Verified is not null)
                .GroupBy(field => field.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.Last().Verified!, StringComparer.OrdinalIgnoreCase);
            return document.Fields.Where(field => field.Verified is not null).Select(field => new CorrectionRules.Pair(document.Type, field.Name, field.Kind, field.SetAside ?? field.Reader ?? field.Predicted, field.Verified, document.Id, answers, field.SetAside is not null));
        }).ToList();

    /// <summary>
    /// Keeps only documents that have both predicted and confirmed rows.
    /// </summary>
    private static List<CorrectionRules.TablePair> OfflineTablePairs(IReadOnlyList<DocumentStore.OfflineDocument> documents) =>
        documents.Where(document => document.PredictedRows is not null && document.TruthRows is not null).Select(document => new CorrectionRules.TablePair(document.Type, document.PredictedRows!, document.TruthRows!, document.Id)).ToList();

    /// <summary>
    /// Searches for correction rules for each type and field, within a budget of seconds. Only
    /// results that Barrage adopts are returned, keyed by upper-case type and field.
    /// </summary>
    private static Dictionary<(string Type, string Field), AdoptedFieldRules> OfflineSearch(IReadOnlyList<DocumentStore.OfflineDocument> documents, JobDefinition job, int seconds)
    {
        System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
        Dictionary<(string Type, string Field), AdoptedFieldRules> adopted = [];
        // Examples come only from typed documents that have pages, and only from fields whose
        // reader value differs from the prediction. Groups for fields declared in the job's schema
        // come first, then larger groups. Grouping and the schema match are case-sensitive.
        var groups = documents
            .Where(document => document.Final is { Pages.Count: > 0 } && document.Type is not null)
            .SelectMany(document => document.Fields
                .Where(field => field.Verified is not null && field.Reader is not null && field.Predicted is not null && field.Reader != field.Predicted)
                .Select(field => (
                    Type: document.Type!,
                    Field: field.Name,
                    field.Kind,
                    Example: new SearchExample(document.Id, document.Final!.Pages[0], field.Verified!,
                        document.Final.RecognisedLayoutId ?? "unrecognised")
                    {
                        Pages = document.Final.Pages, Model = field.Reader, Predicted = field.Predicted,
                    })))
            .GroupBy(item => (item.Type, item.Field))
            .OrderByDescending(group => job.DocumentTypes.FirstOrDefault(definition => definition.Name == group.Key.Type)?.Fields.Any(definition => definition.Name == group.Key.Field) == true ? 1 : 0)
            .ThenByDescending(group => group.Count())
            .ToArray();

        foreach (var group in groups)
        {
            // The budget is checked before each group, so the group that is running can go over it
            // by up to its own time limit.
            if (stopwatch.Elapsed.TotalSeconds > seconds) break;
            // The newest 80 examples are used, in document order, and a group needs at least two.
            List<SearchExample> examples = group.TakeLast(80).Select(item => item.Example).ToList();
            if (examples.Count < 2) continue;
            // Each search gets a tenth of the budget, with at least 2 seconds. A budget of 60
            // gives 6 seconds, and a budget of 10 gives 2.
            BarrageOutcome outcome = RuleSearch.Barrage(examples, group.First().Kind, null, TimeSpan.FromSeconds(Math.Max(2d, seconds / 10d)), candidateBudget: 1500);
            // The challenger is used only for the trace line; only adopted rules are kept.
            AdoptedFieldRules? seen = outcome.Adopted ?? outcome.Challenger;
            string? trace = Environment.GetEnvironmentVariable("ZALDAREN_OFFLINE_TRACE");
            // Tracing is on when the variable is "*" or a comma-separated list that holds this
            // field's name, ignoring case. Lines are appended to a log in the temp folder.
            if (!string.IsNullOrEmpty(trace) && (trace == "*" || trace.Split(',').Contains(group.Key.Field, StringComparer.OrdinalIgnoreCase)))
                File.AppendAllText(Path.Combine(Path.GetTempPath(), "zaldaren-offline-trace.log"), $"{documents.Count} t={stopwatch.Elapsed.TotalSeconds:0.0} {group.Key.Type}/{group.Key.Field}: examples {outcome.Examples} {outcome.Decision} tried {outcome.CandidatesTried}; {string.Join(" | ", (seen?.Rules ?? Array.Empty<SearchedRule>()).Select(rule => $"{rule.Description}[{rule.Right}/{rule.Wrong}]"))}; answers {string.Join(",", examples.Take(6).Select(item => item.Answer))}{Environment.NewLine}");
            if (outcome.Adopted is { } rules) adopted[(group.Key.Type.ToUpperInvariant(), group.Key.Field.ToUpperInvariant())] = rules;
        }

        return adopted;
    }

    /// <summary>
    /// Maps each document id to its predicted rows paired with the most recently confirmed rows.
    /// </summary>
    private Dictionary<string, CorrectionRules.TablePair> ReadTablePairsByDocument(string jobId)
    {
        ReadJob(jobId);
        Dictionary<string, CorrectionRules.TablePair> result = new(StringComparer.Ordinal);
        using SqliteCommand command = _connection.CreateCommand();
        // The subquery picks the latest line-items-verified event for each observed document by
        // occurred_at. Documents with no such event return NULL there.
        command.CommandText = """
        SELECT p.document_id, p.predicted_rows_json,
          (SELECT after_json FROM correction_events e WHERE e.job_id = p.job_id AND e.kind = $table AND e.target_id = p.document_id
           ORDER BY occurred_at DESC LIMIT 1)
        FROM table_prediction_observations p WHERE p.job_id = $j;
        """;
        command.Parameters.AddWithValue("$j", jobId);
        command.Parameters.AddWithValue("$table", "line-items-verified");
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Documents whose table was never confirmed are skipped.
            if (reader.IsDBNull(2)) continue;
            try
            {
                // A JSON null for the predicted rows becomes an empty list.
                List<LineItemRow> predicted = JsonSerializer.Deserialize<List<LineItemRow>>(reader.GetString(1), _json) ?? [];
                var verified = JsonSerializer.Deserialize<VerifiedRowsPayload>(reader.GetString(2), _json);
                // Type is left empty because the query does not read it. If a document has several
                // observations, the last one read replaces the earlier ones.
                if (verified is not null)
                    result[reader.GetString(0)] = new CorrectionRules.TablePair("", predicted, verified.Rows, reader.GetString(0));
            }
            catch (JsonException) { }
        }
        return result;
    }

    /// <summary>
    /// Measure the field each name a company has really written, out of nothing else.
    /// </summary>
    internal OwnNameMeasurement MeasureOwnNames(string jobId) => MeasureAndRecordOwnNames(jobId, LoadBarrageEvidence(jobId));

    /// <summary>
    /// Measures each text field's own names from the evidence already read, and records the measurement.
    /// </summary>
    private OwnNameMeasurement MeasureAndRecordOwnNames(string jobId, BarrageEvidence evidence)
    {
        using LookupPlan lookups = OpenLookupSnapshotPlanQuietly(jobId);
        List<string> lists = ReadSnapshot((connection, transaction) => ReadCaseLists(connection, transaction, jobId));
        // Each example becomes a split member under its source, or "document:" plus its original
        // id when it has none. Only examples given a slice are measured below.
        IReadOnlyDictionary<string, LearningSlice> slices = LearningSplitFor(
            jobId,
            evidence.Examples.SelectMany(pair => pair.Value.Select(example => new LearningSplit.Member(example.Original, example.Source ?? $"document:{example.Original}", pair.Key.Type))));
        OwnNameMeasurement measurement = MeasureOwnNames(evidence, lookups, lists, slices);
        // The measurement is recorded before it is returned.
        RecordOwnNames(jobId, measurement);
        return measurement;
    }

    /// <summary>
    /// The measurement, read against an evidence already in hand.
    /// </summary>
    internal static OwnNameMeasurement MeasureOwnNames(BarrageEvidence evidence, LookupPlan lookups, IReadOnlyList<string> lists, IReadOnlyDictionary<string, LearningSlice> slices)
    {
        // The picture of the job is learned from each document's first page only; a document with
        // no pages adds no page.
        JobPicture picture = JobPicture.Learn(evidence.Documents.Values.Select(document => new CaseDocument(
            document.Id,
            document.Pages.Count == 0 ? Array.Empty<CasePage>() : [CasePages.Of(document.Pages[0])])));
        List<OwnNameVerdict> verdicts = [];
        // Ordering by type and then field, ignoring case, keeps the verdicts in a stable order.
        foreach ((var (type, field), List<SearchExample> examples) in evidence.Examples.OrderBy(item => item.Key.Type, StringComparer.OrdinalIgnoreCase).ThenBy(item => item.Key.Field, StringComparer.OrdinalIgnoreCase))
        {
            // A field with no recorded kind is treated as text.
            string kind = evidence.Fields.FirstOrDefault(item => item.Type == type && item.Field == field).Kind ?? "text";
            // The lines only a text field reads, and a table is filled another way.
            if (!kind.Equals("text", StringComparison.OrdinalIgnoreCase)) continue;
            Func<string, string>? deliver = LookupDelivery(lookups, evidence.Job, type, field);
            // Rules in force are looked up by upper-case type and field, the same key form
            // OfflineSearch produces.
            AdoptedFieldRules? inForce = evidence.InForce.TryGetValue((type.ToUpperInvariant(), field.ToUpperInvariant()), out AdoptedFieldRules? rules) ? rules : null;
            // One answer per confirmed case, measured on the read that ran with no learning
            // behind it, and the lesson each one taught.
            List<OwnNameAnswer> answers = [.. examples
                .Where(example => slices.ContainsKey(example.Original))
                .Select(example => new OwnNameAnswer(
                    example.Original,
                    slices[example.Original],
                    example.Answer.Trim(),
                    example.Fixed ? null : RuleSearch.Delivers(inForce, example, kind, deliver).Value,
                    CasePages.Of(example.Page).Lines))];
            // The check treats an empty confirmed answer as right only when the value is null or
            // blank. Any other answer needs a value that matches SameValue, which is also told
            // whether a lookup delivers this field. Case lists are offered only when such a lookup
            // exists.
            verdicts.Add(OwnNameLearning.Judge(
                type,
                field,
                answers,
                picture,
                (value, truth) => truth.Length == 0
                    ? (value ?? "").Trim().Length == 0
                    : value is not null && AnswerComparison.SameValue(value, truth, kind, deliver is not null),
                deliver is null ? Array.Empty<string>() : lists,
                deliver));
        }
        // The constant lines are sorted in ordinal order so the recorded measurement is the same
        // from run to run.
        return new OwnNameMeasurement(
            evidence.Documents.Count,
            [.. picture.Constant.Order(StringComparer.Ordinal)],
            verdicts,
            "Each text field's confirmed answers, by the export measure (AnswerComparison.SameValue). Read is what the product delivered with no lesson in force. Held back is the validation and test slices, which taught nothing: the pairs a field keeps and the names it knows come from the train slice alone. putRight, leftBlank and swapped are wrong values replaced by the right one, by nothing, and by another wrong one; rightBlanked and turnedWrong are right answers lost.");
    }
}
