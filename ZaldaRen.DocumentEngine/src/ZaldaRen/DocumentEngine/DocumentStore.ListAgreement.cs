using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore
{
    private const string ListOnPageExplanation = "Each field held to a list, on its confirmed answers, by the export measure (AnswerComparison.SameValue). Read is what the product delivered with no lesson in force. Held back is the validation and test slices, which taught nothing. Spoke is the step as if every reading had failed, on the test slice. Unlisted is confirmed answers not on the list; a right reading of one it replaced is in turnedWrong.";

    /// <summary>
    /// The job's list-keyed text fields: each one whose lookup is keyed from other fields of its
    /// type and delivers a list (<see cref="ListNamesOf"/>), judged by the export measure on
    /// the confirmed answers themselves (<see cref="ListAgreementLearning.Judge"/>): what the
    /// lookup keys from the shipped source readings, beside what is delivered and what is confirmed.
    /// </summary>
    internal static IReadOnlyList<ListAgreementVerdict> MeasureListAgreement(
        BarrageEvidence evidence,
        LookupPlan? lookups,
        IReadOnlyDictionary<string, LearningSlice> slices)
    {
        // With no lookup plan no field can be keyed or delivered, so the answer is an empty list
        // rather than null.
        List<ListAgreementVerdict> verdicts = [];
        if (lookups is null)
        {
            return verdicts;
        }

        // Ordered case-insensitively by type, then field, so verdicts come out in the same order
        // on every run.
        foreach (KeyValuePair<(string Document, string Field), List<SearchExample>> entry in evidence.Examples
            .OrderBy(item => item.Key.Item1, StringComparer.OrdinalIgnoreCase)
            .ThenBy(item => item.Key.Item2, StringComparer.OrdinalIgnoreCase))
        {
            ((string docType, string field), List<SearchExample> examples) = entry;
            // What the shipped configuration delivers, reader alone with the list; a field
            // with no list (and no lookup), or named by no rule, holds no verdict.
            string kind = evidence.Fields.FirstOrDefault(item => item.Type == docType && item.Field == field).Kind
                ?? "text";
            if (!kind.Equals("text", StringComparison.OrdinalIgnoreCase))
            {
                // A list bound to a non-text field held no product answer, so none is taxed to it.
                continue;
            }

            // Types marked "removed" are never matched, so their fields are skipped here.
            JobDocumentTypeDefinition? schema = evidence.Job.DocumentTypes
                .FirstOrDefault(item => item.Status != "removed" && item.Name == docType);
            JobFieldDefinition? definition = schema?.Fields
                .FirstOrDefault(item => item.Name == field);
            if (schema is null || definition is null)
            {
                continue;
            }

            // A null delivery means no list reading can be produced for this field, so it gets no
            // verdict.
            Func<string, string?>? deliver = LookupDelivery(lookups, evidence.Job, docType, field);
            if (deliver is null)
            {
                continue;
            }

            // The other fields of the type the lookup is keyed from.
            List<JobFieldDefinition> sources = [.. LookupApplication.Assignments(definition)
                .Select(assignment => assignment.SourceFieldId)
                .Where(id => !string.IsNullOrWhiteSpace(id) && id != definition.Id)
                .Select(id => schema.Fields.FirstOrDefault(item => item.Id == id))
                .OfType<JobFieldDefinition>()
                .Distinct()];
            if (sources.Count == 0)
            {
                continue;
            }

            ListNames names = ListNamesOf(lookups, evidence.Job, docType, field);
            if (names.Count == 0)
            {
                continue;
            }

            // Each source's shipped reading, by document.
            Dictionary<JobFieldDefinition, Dictionary<string, string?>> shipped = sources.ToDictionary(
                source => source,
                source => evidence.Examples.GetValueOrDefault((docType, source.Name))
                    ?.ToDictionary(example => example.Original, example => example.Predicted ?? example.Delivered, StringComparer.Ordinal)
                    ?? new Dictionary<string, string?>(StringComparer.Ordinal));

            List<ListAgreementAnswer> answers = [];
            // Only documents placed in the learning split are measured; any other example is
            // ignored.
            foreach (SearchExample example in examples.Where(example => slices.ContainsKey(example.Original)))
            {
                // A source with no reading for this document is left out rather than passed as an
                // empty value, and every kept reading is given confidence 1.
                List<FieldResult> read = [.. sources
                    .Select(source => shipped[source].GetValueOrDefault(example.Original) is { } value
                        ? new FieldResult(source.Name, value, 1d, "reader", false, 1, null, null, "unparsed", null, false, null, null, null, null, null, null, null, null, null, null, null, null) { FieldId = source.Id }
                        : null)
                    .OfType<FieldResult>()];
                // When no source has a reading there is nothing to key from, so the keyed value is
                // null.
                string? keyed = read.Count == 0 ? null : LookupApplication.Keyed(lookups, definition, read)?.Value;
                // With no model reading, a fixed example delivers nothing (null) and any other
                // keeps its recorded delivery. A blank model reading delivers "" without
                // consulting the list. Otherwise the list's delivery for the reading is used.
                string? delivered = example.Model is null ? (example.Fixed ? null : example.Delivered)
                    : example.Model.Trim().Length == 0 ? ""
                    : deliver(example.Model);
                answers.Add(new ListAgreementAnswer(
                    example.Original,
                    slices[example.Original],
                    example.Answer.Trim(),
                    delivered,
                    keyed,
                    example.AllPages));
            }

            // The sources are listed by name in assignment order, for example "Country, Region".
            verdicts.Add(ListAgreementLearning.Judge(
                docType,
                field,
                string.Join(", ", sources.Select(source => source.Name)),
                answers,
                names,
                (value, truth) => truth.Length != 0
                    ? value is not null && AnswerComparison.SameValue(value, truth, kind, true)
                    : (value ?? "").Trim().Length == 0));
        }

        return verdicts;
    }

    /// <summary>
    /// Records the verdicts and keeps the history honest: a field whose newest row is
    /// "adopted" and which is no longer in force gets one row onto "retired", so the record
    /// reads truthfully instead of claiming an agreement that is gone.
    /// </summary>
    private void RecordListAgreement(string jobId, IReadOnlyList<ListAgreementVerdict> verdicts)
    {
        using Guard _ = Enter(nameof(RecordListAgreement));

        // Holds only each field's newest row for this job, since the query keeps rows whose
        // adopted_at is the maximum for that field.
        Dictionary<(string DocumentType, string Field), ListAgreementRow> latest = ListAgreementRows(_connection, null, jobId);
        Dictionary<(string DocumentType, string Field), ListAgreementVerdict> inForce = verdicts
            .ToDictionary(verdict => (verdict.DocumentType, verdict.Field));

        List<(string Type, string Field, string State, ListAgreementVerdict? Verdict)> pending = [];
        // Fields for which an inherited lesson in job_list_agreement_tuning answers on this job;
        // they shape which adopted rows get retired.
        HashSet<(string Type, string Field)> answered = InheritedLessonKeys(_connection, null, "job_list_agreement_tuning", "document_type", "field_name", jobId);

        foreach (ListAgreementVerdict verdict in verdicts)
        {
            ListAgreementRow? latestOf = latest.GetValueOrDefault((verdict.DocumentType, verdict.Field));
            if (verdict.InForce)
            {
                // Worth a row whenever it is not what the newest row already says: a field
                // whose list has changed since this job's last run is re-adopted (newest
                // row wins); a retired one (no list, or one that stopped agreeing) comes
                // back into force.
                if (latestOf?.State != "adopted" || latestOf.Mode != verdict.Mode
                    || latestOf.PlaceJson != PlaceJson(verdict.Place))
                {
                    pending.Add((verdict.DocumentType, verdict.Field, "adopted", verdict));
                }
            }
            else
            {
                // Only a field whose newest row is "adopted" can be retired; one already retired,
                // or never recorded, gets no new row.
                if (latestOf?.State != "adopted")
                {
                    continue;
                }

                // An adopted field that no longer agrees is retired, unless an inherited
                // lesson answers for it and does no harm on it.
                if (!answered.Contains((verdict.DocumentType, verdict.Field))
                    || JobTemplates.InheritedLessonHarms(verdict.TurnedWrong, verdict.PutRight + verdict.Swapped))
                {
                    pending.Add((verdict.DocumentType, verdict.Field, "retired", verdict));
                }
            }
        }

        // A field whose whole mechanism left (type removed, field removed): nothing is in
        // force about it any more, so its adopted row is retired, unless an inherited lesson
        // answers for it.
        foreach (KeyValuePair<(string DocumentType, string Field), ListAgreementRow> row in latest)
        {
            (string documentType, string field) = row.Key;
            // A field recorded as adopted but absent from this run's verdicts has no verdict to
            // weigh. It is retired with null details unless an inherited lesson answers for it.
            if (row.Value.State == "adopted"
                && !inForce.ContainsKey((documentType, field))
                && !answered.Contains((documentType, field)))
            {
                pending.Add((documentType, field, "retired", null));
            }
        }

        // Nothing changed, so no transaction is opened and nothing is logged.
        if (pending.Count == 0)
        {
            return;
        }

        using SqliteTransaction transaction = _connection.BeginTransaction();
        foreach ((string documentType, string field, string state, ListAgreementVerdict? verdict) in pending)
        {
            using SqliteCommand insert = _connection.CreateCommand();
            insert.Transaction = transaction;
            // A row that conflicts with an existing one is silently skipped, and the rest of the
            // batch still commits.
            insert.CommandText = """
                INSERT INTO job_list_agreement_tuning(job_id, document_type, field_name, adopted_at, state, mode, confidence, place_json, answers_measured, put_right, turned_wrong, summary)
                VALUES($job, $type, $field, $at, $state, $mode, $confidence, $place, $answers, $right, $wrong, $summary)
                ON CONFLICT DO NOTHING;
                """;
            insert.Parameters.AddWithValue("$job", jobId);
            insert.Parameters.AddWithValue("$type", documentType);
            insert.Parameters.AddWithValue("$field", field);
            // Round-trip UTC text sorts in time order as a string, which the MAX(adopted_at) in
            // ListAgreementRows depends on.
            insert.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
            insert.Parameters.AddWithValue("$state", state);
            // Retired rows store an empty mode and "[]" place, so they never compare equal to an
            // adoption.
            insert.Parameters.AddWithValue("$mode", state == "adopted" ? verdict?.Mode ?? "" : "");
            insert.Parameters.AddWithValue("$confidence", verdict?.Confidence ?? 0.0);
            insert.Parameters.AddWithValue("$place", state == "adopted" && verdict is not null ? PlaceJson(verdict.Place) : "[]");
            insert.Parameters.AddWithValue("$answers", verdict?.Answers ?? 0);
            insert.Parameters.AddWithValue("$right", verdict?.PutRight ?? 0);
            insert.Parameters.AddWithValue("$wrong", verdict?.TurnedWrong ?? 0);
            // A row retired with no verdict records zeros and this fixed summary.
            insert.Parameters.AddWithValue("$summary", verdict?.Decision ?? "It no longer answers for this field on the job's confirmed documents.");
            insert.ExecuteNonQuery();
        }

        transaction.Commit();
        // Logged only after the commit, so each line matches a row actually sent to the store.
        foreach ((string documentType, string field, string state, ListAgreementVerdict? verdict) in pending)
        {
            EngineLog.Write($"List agreement job={EngineLogTerm.Word(jobId)} type={EngineLogTerm.Word(documentType)} field={EngineLogTerm.Word(field)} state={EngineLogTerm.Word(state)}"
                + $" mode={EngineLogTerm.Word(verdict?.Mode is { Length: > 0 } mode ? mode : "none")} answers={verdict?.Answers ?? 0} disagree={verdict?.Disagree ?? 0}"
                + $" put_right={verdict?.PutRight ?? 0} turned_wrong={verdict?.TurnedWrong ?? 0}");
        }
    }

    /// <summary>The cell set as recorded: page and band pairs, in order.</summary>
    private static string PlaceJson(IReadOnlySet<(int Page, int Band)> place)
    {
        // Sorted by page, then band, so the same cell set always yields the same JSON. The
        // adoption check compares that text directly; for example {(2,1),(1,3)} becomes
        // [[1,3],[2,1]].
        return JsonSerializer.Serialize(place
            .OrderBy(cell => cell.Page)
            .ThenBy(cell => cell.Band)
            .Select(cell => new[] { cell.Page, cell.Band }));
    }

    /// <summary>The recorded cell set decoded; a cell that is not a page and band pair is skipped.</summary>
    private static IReadOnlySet<(int Page, int Band)> PlaceOf(string json)
    {
        // A stored "null" decodes to an empty set; duplicate pairs collapse into one cell.
        return (JsonSerializer.Deserialize<int[][]>(json) ?? Array.Empty<int[]>())
            .Where(cell => cell.Length == 2)
            .Select(cell => (cell[0], cell[1]))
            .ToHashSet();
    }

    private static Dictionary<(string DocumentType, string Field), ListAgreementRow> ListAgreementRows(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        string jobId)
    {
        using SqliteCommand latest = connection.CreateCommand();
        latest.Transaction = transaction;
        latest.CommandText = """
            SELECT t.document_type, t.field_name, t.state, t.mode, t.confidence, t.place_json FROM job_list_agreement_tuning t
            WHERE t.job_id=$job AND t.adopted_at=(SELECT MAX(n.adopted_at) FROM job_list_agreement_tuning n
                WHERE n.job_id=t.job_id AND n.document_type=t.document_type AND n.field_name=t.field_name);
            """;
        latest.Parameters.AddWithValue("$job", jobId);
        using SqliteDataReader reader = latest.ExecuteReader();
        Dictionary<(string DocumentType, string Field), ListAgreementRow> result = [];
        while (reader.Read())
        {
            // Columns are read as non-null, so every row must hold a mode and a place_json;
            // retired rows write "" and "[]" for this reason.
            result[(reader.GetString(0), reader.GetString(1))] = new ListAgreementRow(
                reader.GetString(2), reader.GetString(3), reader.GetDouble(4), reader.GetString(5));
        }

        return result;
    }

    /// <summary>
    /// Every text field held to a list, judged on its confirmed answers by the export measure
    /// (<see cref="ListOnPageLearning.Judge"/>), and the verdicts recorded; the list agreement
    /// is measured and recorded after them.
    /// </summary>
    internal ListOnPageMeasurement MeasureListOnPage(string jobId)
    {
        BarrageEvidence evidence = LoadBarrageEvidence(jobId);
        // The list-on-page verdicts are measured and recorded first, and the agreement is measured
        // and recorded after them on the same evidence.
        return MeasureAndRecordListOnPage(jobId, evidence) with
        {
            // After the list-on-page write.
            Agreement = MeasureAndRecordListAgreement(jobId, evidence),
        };
    }

    /// <summary>
    /// Measures the job's list-on-page verdicts on its learning split and records them with
    /// their lessons.
    /// </summary>
    private ListOnPageMeasurement MeasureAndRecordListOnPage(string jobId, BarrageEvidence evidence)
    {
        using LookupPlan? lookups = OpenLookupSnapshotPlanQuietly(jobId);
        // An example with no Source is grouped on its own as "document:" plus its Original, so it
        // is split apart from every other document.
        IReadOnlyDictionary<string, LearningSlice> slices = LearningSplitFor(jobId, evidence.Examples
            .SelectMany(pair => pair.Value.Select(example => new LearningSplit.Member(
                example.Original, example.Source ?? $"document:{example.Original}", pair.Key.Item1))));
        ListOnPageMeasurement result = MeasureListOnPage(evidence, lookups, slices, out Dictionary<(string DocumentType, string Field), ListOnPageField> lessons);
        RecordListOnPage(jobId, result, lessons);
        return result;
    }

    /// <summary>
    /// The pure heart of the measure, without the store. <paramref name="slices"/> is the
    /// evidence's own learning split; <paramref name="lessons"/> gets one entry per field whose
    /// verdict is in force.
    /// </summary>
    /// <param name="lessons">For each field whose list is in force: the list, its learned place,
    /// its reach, its fuzzy names, its confidence, the job's picture and the kept pairs of its
    /// confirmed truths.</param>
    internal static ListOnPageMeasurement MeasureListOnPage(
        BarrageEvidence evidence,
        LookupPlan? lookups,
        IReadOnlyDictionary<string, LearningSlice> slices,
        out Dictionary<(string DocumentType, string Field), ListOnPageField> lessons)
    {
        lessons = [];
        List<ListOnPageVerdict> verdicts = [];
        if (lookups is null)
        {
            // The measurement still reports the document count when no lookup plan is open, with
            // no verdicts and no lessons.
            return new ListOnPageMeasurement(evidence.Documents.Count, verdicts, ListOnPageExplanation);
        }

        // The picture is learned from page one of each document only; a document with no pages
        // adds an empty layout.
        JobPicture picture = JobPicture.Learn(evidence.Documents.Values.Select(document =>
        {
            // The layout the product reads: a document's page one, and only those bands.
            IReadOnlyList<CasePage> pages = document.Pages.Count == 0
                ? []
                : [CasePages.Of(document.Pages[0])];
            return new CaseDocument(document.Id, pages);
        }));
        foreach (KeyValuePair<(string Document, string Field), List<SearchExample>> entry in evidence.Examples
            .OrderBy(item => item.Key.Item1, StringComparer.OrdinalIgnoreCase)
            .ThenBy(item => item.Key.Item2, StringComparer.OrdinalIgnoreCase))
        {
            ((string docType, string field), List<SearchExample> examples) = entry;
            string kind = evidence.Fields.FirstOrDefault(item => item.Type == docType && item.Field == field).Kind
                ?? "text";
            if (!kind.Equals("text", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // A field the lookup delivers nothing for binds no list reading.
            Func<string, string>? deliver = LookupDelivery(lookups, evidence.Job, docType, field);
            if (deliver is null)
            {
                continue;
            }

            ListNames names = ListNamesOf(lookups, evidence.Job, docType, field);
            if (names.Count == 0)
            {
                continue;
            }

            // Assignments in force are keyed in upper case, so type and field are upper-cased
            // before the lookup.
            AdoptedFieldRules? inForce = evidence.InForce.TryGetValue((docType.ToUpperInvariant(), field.ToUpperInvariant()), out AdoptedFieldRules? rules) ? rules : null;
            // One answer per confirmed case, measured on what the rules in force deliver, as the
            // own-name measure reads it.
            List<OwnNameAnswer> answers = [.. examples
                .Where(example => slices.ContainsKey(example.Original))
                .Select(example => new OwnNameAnswer(
                    example.Original,
                    slices[example.Original],
                    example.Answer.Trim(),
                    example.Fixed ? null : RuleSearch.Delivers(inForce, example, kind, deliver).Value,
                    CasePages.Of(example.Page).Lines))];

            ListOnPageVerdict verdict = ListOnPageLearning.Judge(
                docType,
                field,
                answers,
                names,
                picture,
                (value, truth) => AnswerComparison.SameValue(value, truth, kind, true));
            verdicts.Add(verdict);
            if (verdict.InForce)
            {
                // Held-back answers (validation and test) are judged but never taught from, so the
                // learned place and fuzzy names come only from the rest.
                List<OwnNameAnswer> used = [.. answers.Where(answer => !answer.HeldBack)];
                (HashSet<(int Page, int Band)> place, HashSet<string> fuzzy) = ListOnPageLearning.Learn(
                    used, names, (value, truth) => AnswerComparison.SameValue(value, truth, kind, true), verdict.Fuzzy);
                lessons[(docType, field)] = new ListOnPageField(
                    names,
                    place,
                    verdict.Reach,
                    verdict.Fuzzy,
                    fuzzy,
                    verdict.Confidence,
                    picture,
                    OwnNameLearning.KeptPairs(used.Select(answer => answer.Truth).Where(truth => truth.Length > 0), picture));
            }
        }

        return new ListOnPageMeasurement(evidence.Documents.Count, verdicts, ListOnPageExplanation);
    }

    /// <summary>
    /// The names a field's list delivers: its rows and every way any of them is known to be
    /// referred to (its alternatives, and a name ladder's long and short forms), each trimmed
    /// the way the product reads them.
    /// </summary>
    private static ListNames ListNamesOf(LookupPlan lookups, JobDefinition job, string type, string field)
    {
        // A type found only as removed, or not at all, passes a null id, and the list is then
        // looked up by name alone.
        string? typeId = job.DocumentTypes
            .FirstOrDefault(item => item.Status != "removed" && item.Name == type)
            ?.Id;
        return new ListNames(lookups.ListRows(typeId, type, field), lookups.NameLadder(typeId, type, field));
    }
}
