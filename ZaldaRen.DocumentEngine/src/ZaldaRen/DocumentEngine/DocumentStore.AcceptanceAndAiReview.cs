/*
 * Scores a job's acceptance on the test slice of its learning split. Fields, document types and
 * page breaks are each measured against the confirmed answers. The same reading optionally fills
 * the case learner's evidence lists. The file also records which source paths an acquisition
 * brought in and reports acquisitions' export state. It picks documents for AI review and records
 * each attempt with its outcome. It builds SQL predicate fragments that decide whether an answer
 * confirmed by the AI reviewer may teach the learners, which depends on whether the job's stance
 * records a teaching stop.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// ReadAcceptanceRows supplies the split, types and breaks, and fills confirmedDocuments and
    /// confirmedGaps as a side effect. Each (type, field) group of examples is then visited in
    /// case-insensitive type-then-field order. When forRoute is set, fields stays empty and only
    /// the case evidence is gathered. Types and breaks are still counted either way.
    /// </summary>
    private static AcceptanceScorecard ScoreAcceptance(SqliteConnection connection, SqliteTransaction? transaction, DocumentStore.BarrageEvidence evidence, LookupPlan? lookups, Dictionary<string, (string FirstReading, bool Changed)>? confirmedDocuments = null, List<CaseConfirmedGap>? confirmedGaps = null, List<CaseFieldEvidence>? fieldEvidence = null, bool forRoute = false)
    {
        var jobId = evidence.Job.Id;
        var (slices, typeRows, breakRows) = ReadAcceptanceRows(connection, transaction, evidence, jobId, confirmedDocuments, confirmedGaps, forRoute);
        var fields = new List<AcceptanceField>();
        foreach (var ((type, field), examples) in evidence.Examples
            .OrderBy(item => item.Key.Item1, StringComparer.OrdinalIgnoreCase)
            .ThenBy(item => item.Key.Item2, StringComparer.OrdinalIgnoreCase))
        {
            // With no matching evidence row, FirstOrDefault yields the default tuple whose Item3
            // is null, so the kind falls back to "text".
            var kind = evidence.Fields.FirstOrDefault(row => IsAcceptanceField(row, type, field)).Item3 ?? "text";
            var deliver = LookupDelivery(lookups, evidence.Job, type, field);
            // InForce is keyed by upper-cased type and field; a missing key leaves inForce null,
            // and Delivers then runs with no adopted rules.
            evidence.InForce.TryGetValue((type.ToUpperInvariant(), field.ToUpperInvariant()), out var inForce);
            // Only examples whose original document sits in the Test slice are scored; train and
            // validation examples are left for the learner.
            var test = examples.Where(example => IsTestExample(slices, example)).ToList();
            if (fieldEvidence != null)
            {
                // The case evidence takes every example in the split, not just the test ones. It
                // carries a comparison delegate that captures this field's kind and lookup, so
                // later checks compare exactly as the scorecard does.
                fieldEvidence.Add(new CaseFieldEvidence(
                    type,
                    field,
                    [.. examples
                        .Where(example => IsCaseExample(slices, example))
                        .Select(example => ToCaseFieldExample(example, kind, deliver, inForce))],
                    (expected, actual) => SameAcceptanceValue(kind, deliver, expected, actual),
                    deliver));
            }
            if (!forRoute)
            {
                // Two tallies over the same test examples: the first is the intake's Predicted
                // value, the second is what today's rules deliver. A field with a lookup is
                // flagged by deliver being non-null.
                fields.Add(new AcceptanceField(
                    type,
                    field,
                    kind,
                    deliver != null,
                    ScoreReadings(test, kind, deliver, example => example.Predicted),
                    ScoreReadings(test, kind, deliver, example => ReadToday(example, kind, inForce))));
            }
        }

        // A type is right when the first reading equals the confirmed type, ignoring case. Misses
        // are grouped by (confirmed, first reading), with a missing reading shown as "(none)", and
        // the 20 largest are kept. For example, three test documents confirmed Invoice but first
        // read as Receipt make one confusion of 3.
        var testTypes = typeRows.Where(row => IsTestDocument(slices, row.Item1)).ToList();
        var types = new AcceptanceTypes(
            testTypes.Count(row => string.Equals(row.Item2, row.Item3, StringComparison.OrdinalIgnoreCase)),
            testTypes.Count,
            [.. testTypes
                .Where(row => !string.Equals(row.Item2, row.Item3, StringComparison.OrdinalIgnoreCase))
                .GroupBy(row => (row.Item3, row.Item2 ?? "(none)"))
                .Select(group => new AcceptanceConfusion(group.Key.Item1, group.Key.Item2, group.Count()))
                .OrderByDescending(item => item.Documents)
                .Take(20)]);

        // The counts in order: agreements, all test gaps, confirmed breaks the first reading
        // missed, and breaks it predicted that were not confirmed.
        var testBreaks = breakRows.Where(row => IsTestDocument(slices, row.Item1)).ToList();
        var breaks = new AcceptanceBreaks(
            testBreaks.Count(row => row.Item2 == row.Item3),
            testBreaks.Count,
            testBreaks.Count(row => row.Item3 && !row.Item2),
            testBreaks.Count(row => !row.Item3 && row.Item2));

        List<string> notes =
        [
            "Test slice only: the documents no learner trains or chooses on (job_learning_split).",
            "Fields: firstReading is what intake delivered before anyone confirmed it; today is what the rules in force deliver now on the same pages. Right and wrong as the export compares (same value, through the job's lookup lists); needsReview is a value its kind cannot read, which waits for a person.",
            "Types and page breaks are the first reading against the confirmed answer. learnedToday is the case learner on the same test slice, trained only on the train and validation answers; it is a shadow and changes nothing."
        ];
        // A null lookup plan leaves deliver null for every field, so values are compared as read;
        // this note tells the reader.
        if (lookups == null)
            notes.Add("The job's lookup lists could not be opened: values are scored as read.");

        // The three counts are the documents in the test, train and validation slices, in that
        // order.
        return new AcceptanceScorecard(
            jobId,
            "export (AnswerComparison.SameValue)",
            slices.Values.Count(slice => slice == LearningSlice.Test),
            slices.Values.Count(slice => slice == LearningSlice.Train),
            slices.Values.Count(slice => slice == LearningSlice.Validation),
            fields,
            types,
            breaks,
            notes,
            null);
        // A confirmed answer as the case learner reads it: its slice, the answer, and what the
        // rules in force deliver for it today.
        CaseFieldExample ToCaseFieldExample(SearchExample example, string kind, Func<string, string>? deliver,
            AdoptedFieldRules? inForce) =>
            new(example, slices.GetValueOrDefault(example.Original), example.Answer,
                RuleSearch.Delivers(inForce, example, kind, deliver).Value ?? "");
    }

    // What the rules in force deliver for an example now, before the job's lookup.
    private static string? ReadToday(SearchExample example, string kind, AdoptedFieldRules? inForce) =>
        RuleSearch.Delivers(inForce, example, kind, null).Value;

    // An evidence field row (type, field, kind) of the given type and field.
    private static bool IsAcceptanceField((string, string, string) row, string type, string field) =>
        string.Equals(row.Item1, type, StringComparison.OrdinalIgnoreCase)
        && string.Equals(row.Item2, field, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A document missing from the split map is never treated as test.
    /// </summary>
    private static bool IsTestDocument(IReadOnlyDictionary<string, LearningSlice> slices, string documentId) =>
        slices.TryGetValue(documentId, out var slice) && slice == LearningSlice.Test;

    private static bool IsTestExample(IReadOnlyDictionary<string, LearningSlice> slices, SearchExample example) =>
        IsTestDocument(slices, example.Original);

    // Every example in the split is a case: the learner trains on train and validation and is
    // shown against the test slice.
    private static bool IsCaseExample(IReadOnlyDictionary<string, LearningSlice> slices, SearchExample example) =>
        slices.ContainsKey(example.Original);

    // The export's comparison: the same value, through the job's lookup list where there is one.
    private static bool SameAcceptanceValue(string kind, Func<string, string>? deliver, string expected, string actual) =>
        AnswerComparison.SameValue(actual, expected, kind, deliver is not null);

    // A reading scored against each example's confirmed answer: no reading is unknown, a value its
    // kind cannot read waits for a person, else right or wrong as the export compares.
    private static AcceptanceTally ScoreReadings(IReadOnlyList<SearchExample> examples, string kind,
        Func<string, string>? deliver, Func<SearchExample, string?> reading)
    {
        // For example, four examples whose readings are null, a value its kind holds for a person,
        // a matching value and a different value tally 1 right, 1 wrong, 1 needsReview, 1 unknown
        // out of 4.
        int right = 0, wrong = 0, needsReview = 0, unknown = 0;
        foreach (var example in examples)
        {
            var value = reading(example);
            if (value is null) unknown++;
            else if (AnswerComparison.HeldForForm(value, kind)) needsReview++;
            else if (SameAcceptanceValue(kind, deliver, example.Answer, deliver is null ? value : deliver(value))) right++;
            else wrong++;
        }
        return new AcceptanceTally(right, wrong, needsReview, unknown, examples.Count);
    }

    // The split of the job's documents, and the first readings of their confirmed types and page
    // breaks; read only, so an unrecorded source takes the slice it would be assigned. The case
    // route's confirmed documents and breaks are gathered alongside when asked for.
    private static (Dictionary<string, LearningSlice> Slices, List<(string DocumentId, string? FirstReading, string Confirmed)> Types,
        List<(string DocumentId, bool FirstReading, bool Confirmed)> Breaks) ReadAcceptanceRows(
        SqliteConnection connection, SqliteTransaction? transaction, DocumentStore.BarrageEvidence evidence, string jobId,
        Dictionary<string, (string FirstReading, bool Changed)>? confirmedDocuments, List<CaseConfirmedGap>? confirmedGaps,
        bool forRoute)
    {
        // Every evidence document joins the split. So does each example whose original document is
        // not among them, keyed by its own source or "document:" plus its id and typed by the
        // example's type. DistinctBy keeps the first entry per id, so a document row wins over an
        // example for the same id.
        var members = evidence.Documents.Values
            .Select(document => new LearningSplit.Member(document.Id, LearningSplit.SourceKey(document), document.DocumentType ?? ""))
            .Concat(evidence.Examples.SelectMany(pair => pair.Value
                .Where(example => !evidence.Documents.ContainsKey(example.Original))
                .Select(example => new LearningSplit.Member(example.Original, example.Source ?? "document:" + example.Original, pair.Key.Item1))))
            .DistinctBy(member => member.DocumentId, StringComparer.Ordinal)
            .ToList();
        // The result maps document id to slice; all test, train and validation decisions in this
        // file look up this map.
        var slices = LearningSplit.ResolveDocuments(connection, transaction!, jobId, members, false);
        var types = new List<(string, string?, string)>();
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // Only confirmed types with a confirmation time count, ordered by that time. A
            // document observed twice therefore leaves its latest confirmation in
            // confirmedDocuments. Both rows still go into the type list.
            command.CommandText = """
                SELECT document_id, predicted_type, verified_type FROM learning_document_type_observations
                WHERE job_id=$job AND verified_type IS NOT NULL AND verified_at IS NOT NULL
                ORDER BY verified_at, document_id;
                """;
            command.Parameters.AddWithValue("$job", jobId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // The confirmed type is trimmed but the first reading is kept as stored, so a
                // reading that differs only by surrounding spaces counts as a miss.
                var row = (reader.GetString(0), reader.IsDBNull(1) ? null : reader.GetString(1), reader.GetString(2).Trim());
                types.Add(row);
                if (confirmedDocuments is not null)
                    confirmedDocuments[row.Item1] = (row.Item3, IsTestDocument(slices, row.Item1));
            }
        }
        var breaks = new List<(string, bool, bool)>();
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // Each observation describes the gap before right_page_number. Joining the page on
            // that side gives the document the gap is charged to, and only confirmed gaps are
            // read.
            command.CommandText = """
                SELECT o.batch_id, o.right_page_number, p.document_id, o.predicted_start, o.verified_start
                FROM boundary_observations o
                JOIN batch_pages p ON p.batch_id=o.batch_id AND p.page_number=o.right_page_number
                WHERE o.job_id=$job AND o.verified_start IS NOT NULL
                ORDER BY o.batch_id, o.right_page_number;
                """;
            command.Parameters.AddWithValue("$job", jobId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // A null predicted_start counts as no predicted break, as does 0.
                var predicted = !reader.IsDBNull(3) && reader.GetInt64(3) != 0;
                var confirmed = reader.GetInt64(4) != 0;
                var documentId = reader.GetString(2);
                breaks.Add((documentId, predicted, confirmed));
                // The gap is kept with its batch, right page number, confirmed flag, test-slice
                // flag and first reading, in batch and page order.
                confirmedGaps?.Add(new CaseConfirmedGap(reader.GetString(0), reader.GetInt64(1), confirmed,
                    IsTestDocument(slices, documentId), predicted));
            }
        }
        return (slices, types, breaks);
    }

    /// <summary>
    /// Does nothing without an acquisition id or without any source paths. With firstNewPageNumber
    /// set, only pages from that number on are counted, so pages that were already there before
    /// this acquisition are not credited to it.
    /// </summary>
    private void RecordAcquisitionSources(SqliteTransaction? transaction, string jobId, string? acquisitionId, ProcessResult result, int? firstNewPageNumber)
    {
        if (string.IsNullOrWhiteSpace(acquisitionId)) return;

        var sources = result.Documents
            .SelectMany(document => document.Pages)
            .Where(page => firstNewPageNumber == null || page.Number >= firstNewPageNumber)
            .Select(page => page.SourcePath)
            .Where(source => !string.IsNullOrWhiteSpace(source))
            .Distinct(StringComparer.Ordinal)
            .ToList();
        if (sources.Count == 0) return;

        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        // A row is written only when the acquisition's commit for this job already exists. A
        // repeated source path is ignored by the conflict clause, so calling this twice adds
        // nothing.
        command.CommandText = """
            INSERT INTO acquisition_sources(acquisition_id, job_id, source_path)
            SELECT $acquisitionId, $jobId, $source
            WHERE EXISTS(SELECT 1 FROM acquisition_commits WHERE acquisition_id=$acquisitionId AND job_id=$jobId)
            ON CONFLICT(acquisition_id, source_path) DO NOTHING;
            """;
        command.Parameters.AddWithValue("$acquisitionId", acquisitionId);
        command.Parameters.AddWithValue("$jobId", jobId);
        // One prepared command is reused: only the source parameter's value changes for each path.
        var source = command.Parameters.AddWithValue("$source", "");
        foreach (var value in sources)
        {
            source.Value = value;
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Answers in the order asked, one state per id, repeats included, all read within one
    /// snapshot. More than 500 ids throw before any read.
    /// </summary>
    public IReadOnlyList<AcquisitionExportState> GetAcquisitionExportState(string jobId, IReadOnlyList<string> acquisitionIds)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(jobId);
        ArgumentNullException.ThrowIfNull(acquisitionIds);
        if (acquisitionIds.Count > 500)
            throw new ArgumentException("Ask about at most 500 acquisitions at once.", nameof(acquisitionIds));
        return ReadSnapshot(
            (connection, transaction) =>
            {
                var view = new AcquisitionExportView(connection, transaction, jobId);
                var result = new List<AcquisitionExportState>(acquisitionIds.Count);
                foreach (var acquisitionId in acquisitionIds)
                    result.Add(string.IsNullOrWhiteSpace(acquisitionId) || acquisitionId.Length > 200
                        ? new AcquisitionExportState(acquisitionId ?? "", "not-committed", 0, 0, null)
                        : view.StateOf(acquisitionId));
                return result;
            });
    }

    /// <summary>
    /// Reuses the caller's command, clearing its parameters and replacing its text, so the caller
    /// must not rely on either afterwards. True when the batch has any correction event for the
    /// job, or any confirmed boundary, type or field observation.
    /// </summary>
    private static bool BatchHoldsLearningEvidence(SqliteCommand command, string jobId, string batchId)
    {
        command.Parameters.Clear();
        command.Parameters.AddWithValue("$job", jobId);
        command.Parameters.AddWithValue("$batch", batchId);
        command.CommandText = """
            SELECT EXISTS(SELECT 1 FROM correction_events WHERE job_id=$job AND batch_id=$batch)
                OR EXISTS(SELECT 1 FROM boundary_observations WHERE job_id=$job AND batch_id=$batch AND verified_at IS NOT NULL)
                OR EXISTS(SELECT 1 FROM document_type_observations WHERE job_id=$job AND batch_id=$batch AND verified_at IS NOT NULL)
                OR EXISTS(SELECT 1 FROM field_value_observations WHERE job_id=$job AND batch_id=$batch AND verified_at IS NOT NULL);
            """;
        // SQLite returns the OR of the EXISTS tests as an integer 0 or 1.
        return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture) != 0;
    }

    internal IReadOnlyList<JobDefinition> ListAiReviewJobs()
    {
        // A job with no review policy is left out, as is any job whose policy is not on autopilot.
        return ListJobs()
            .Where(job => job.ReviewPolicy?.OnAutopilot() == true)
            .ToList();
    }

    internal IReadOnlyList<AiReviewCandidate> ListAiReviewCandidates(string jobId, int limit = 50)
    {
        using var _g = Enter(nameof(ListAiReviewCandidates));
        using var command = _connection.CreateCommand();
        // A candidate is an active document of the job that needs review. It must not have been
        // changed in review, and must not be an unverified, not-confirmed-as-whole document whose
        // type was removed. It must have no not-read reason on itself or any page, no earlier
        // attempt, and no ask-ai wait reason. Each JSON test yields 0 for invalid JSON, so a
        // document with unreadable JSON passes those filters. Oldest rows come first, up to the
        // limit.
        command.CommandText = """
            SELECT d.batch_id, d.document_id
            FROM batch_documents d
            WHERE d.job_id = $jobId AND d.workflow_state = 'active' AND d.needs_review = 1
              AND CASE WHEN json_valid(d.document_json)
                       THEN COALESCE(json_extract(d.document_json, '$.changedInReview'), 0) ELSE 0 END = 0
              AND CASE WHEN json_valid(d.document_json)
                       THEN json_extract(d.document_json, '$.documentTypeSource') IS $removedType
                            AND COALESCE(json_extract(d.document_json, '$.documentTypeVerified'), 0) = 0
                            AND COALESCE(json_extract(d.document_json, '$.confirmedAsWhole'), 0) = 0
                       ELSE 0 END = 0
              AND CASE WHEN json_valid(d.document_json)
                       THEN TRIM(COALESCE(json_extract(d.document_json, '$.notReadReason'), '')) <> ''
                            OR EXISTS (SELECT 1 FROM json_each(d.document_json, '$.pages') AS page
                                       WHERE TRIM(COALESCE(json_extract(page.value, '$.notReadReason'), '')) <> '')
                       ELSE 0 END = 0
              AND NOT EXISTS (SELECT 1 FROM ai_review_attempts a
                              WHERE a.job_id = d.job_id AND a.document_id = d.document_id)
              AND CASE WHEN json_valid(d.document_json)
                       THEN EXISTS (SELECT 1 FROM json_each(d.document_json, '$.waitReasons') AS reason WHERE reason.value = $askAi)
                       ELSE 0 END = 0
            ORDER BY d.rowid
            LIMIT $limit;
            """;
        command.Parameters.AddWithValue("$jobId", jobId);
        command.Parameters.AddWithValue("$askAi", "ask-ai");
        // IS compares without NULL tripping the test, so a missing documentTypeSource simply does
        // not match.
        command.Parameters.AddWithValue("$removedType", "document type removed");
        command.Parameters.AddWithValue("$limit", limit);
        using var reader = command.ExecuteReader();
        var result = new List<AiReviewCandidate>();
        while (reader.Read())
            result.Add(new AiReviewCandidate(reader.GetString(0), reader.GetString(1)));
        return result;
    }

    /// <summary>
    /// The unique key is job and document: a later attempt replaces the batch, outcome, detail and
    /// time of an earlier one. Any recorded attempt also keeps the document out of
    /// ListAiReviewCandidates.
    /// </summary>
    internal void RecordAiReviewAttempt(string jobId, string batchId, string documentId, string outcome, object detail)
    {
        using var _g = Enter(nameof(RecordAiReviewAttempt));
        WriteAiReviewAttempt(null, jobId, batchId, documentId, outcome, detail);
    }

    private void WriteAiReviewAttempt(SqliteTransaction? transaction, string jobId, string batchId, string documentId, string outcome, object detail)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT INTO ai_review_attempts(job_id, batch_id, document_id, outcome, detail_json, attempted_at)
            VALUES($jobId, $batchId, $documentId, $outcome, $detail, $at)
            ON CONFLICT(job_id, document_id) DO UPDATE SET
                batch_id = excluded.batch_id, outcome = excluded.outcome,
                detail_json = excluded.detail_json, attempted_at = excluded.attempted_at;
            """;
        command.Parameters.AddWithValue("$jobId", jobId);
        command.Parameters.AddWithValue("$batchId", batchId);
        command.Parameters.AddWithValue("$documentId", documentId);
        command.Parameters.AddWithValue("$outcome", outcome);
        // The detail is serialized with the store's JSON options, and the time is UTC in
        // round-trip ISO 8601 form.
        command.Parameters.AddWithValue("$detail", JsonSerializer.Serialize(detail, _json));
        command.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        command.ExecuteNonQuery();
    }

    internal IReadOnlyDictionary<string, int> AiReviewOutcomeCounts(string jobId)
    {
        using var _g = Enter(nameof(AiReviewOutcomeCounts));
        using var command = _connection.CreateCommand();
        command.CommandText = "SELECT outcome, COUNT(*) FROM ai_review_attempts WHERE job_id = $jobId GROUP BY outcome;";
        command.Parameters.AddWithValue("$jobId", jobId);
        using var reader = command.ExecuteReader();
        // Outcome names are matched exactly; a job with no attempts gives an empty map.
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        while (reader.Read())
            counts[reader.GetString(0)] = reader.GetInt32(1);
        return counts;
    }

    /// <summary>
    /// For each field, up to perField stored examples are read with the type trimmed, and a field
    /// with none is left out. A field whose adopted rule lists permitted values then has its
    /// examples replaced by those values. Keys match fields case-insensitively.
    /// </summary>
    internal AiReviewTeaching ReadAiReviewTeaching(
        string jobId,
        string typeName,
        IEnumerable<string> fieldNames,
        int perField = 6)
    {
        using var _g = Enter(nameof(ReadAiReviewTeaching));
        var explained = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);
        var names = fieldNames.ToList();
        foreach (var field in names)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = AiReviewTeachingExamplesSql;
            command.Parameters.AddWithValue("$jobId", jobId);
            command.Parameters.AddWithValue("$field", field);
            command.Parameters.AddWithValue("$type", typeName.Trim());
            command.Parameters.AddWithValue("$limit", perField);
            using var reader = command.ExecuteReader();
            var lesson = new List<string>();
            while (reader.Read()) lesson.Add(reader.GetString(0));
            if (lesson.Count > 0) explained[field] = lesson;
        }
        // Adopted rules are keyed by upper-cased trimmed type and upper-cased field, matching the
        // lookup below.
        var rules = ReadAdoptedFieldRules(null, jobId);
        foreach (var field in names)
        {
            if (!rules.TryGetValue((typeName.Trim().ToUpperInvariant(), field.ToUpperInvariant()), out var adopted))
                continue;
            var permitted = adopted.Form?.Values;
            if (permitted is { Count: > 0 }) explained[field] = new ListedValues(permitted);
        }
        return new AiReviewTeaching(explained);
    }

    /// <summary>
    /// The document part of a correction's target: NULL when blank, the text before the first colon
    /// when there is one, else the whole id. For example, "doc-7:amount" gives "doc-7".
    /// </summary>
    private static string CorrectionDocument(string alias) =>
        $"(CASE WHEN TRIM({alias}.target_id)='' THEN NULL WHEN instr({alias}.target_id,':')>0 THEN substr({alias}.target_id,1,instr({alias}.target_id,':')-1) ELSE {alias}.target_id END)";

    /// <summary>
    /// Builds a predicate that is true unless the newest matching correction for the observation's
    /// document was stamped by the AI reviewer and no person confirmed the document after it. Ties
    /// on time fall to the higher rowid. A document with no such correction passes. INDEXED BY pins
    /// the lookup to the document-key index, and the unary plus keeps SQLite from using an index on
    /// the observation's column.
    /// </summary>
    private static string NotAiReviewers(string observation, string kinds, string match, string job = "$jobId")
    {
        var anyCorrectionOfThisDocument = CorrectionDocument("e");
        var editorWasAReviewer = PersonConfirmedDocumentAfter(observation + ".document_id", "newest.at", job);
        return $"""
            NOT EXISTS (
                SELECT 1 FROM (
                    SELECT e.occurred_at AS at, e.metadata_json AS metadata
                    FROM correction_events e INDEXED BY ix_corrections_document_key
                    WHERE {anyCorrectionOfThisDocument} = +{observation}.document_id AND e.job_id = {job}
                      AND e.kind IN ({kinds}) {match}
                    ORDER BY e.occurred_at DESC, e.rowid DESC LIMIT 1) newest
                WHERE json_valid(newest.metadata) AND json_extract(newest.metadata, '$.confirmedBy') = 'ai-reviewer'
                  AND NOT {editorWasAReviewer})
            """;
    }

    /// <summary>
    /// Needs a document-confirmed event strictly after the given time. An event with unreadable
    /// metadata or no confirmedBy counts as a person, since NULL IS 'ai-reviewer' is false.
    /// </summary>
    internal static string PersonConfirmedDocumentAfter(string document, string at, string job) => $"""
        EXISTS (SELECT 1 FROM correction_events p INDEXED BY ix_corrections_document_key
            WHERE {CorrectionDocument("p")} = +{document} AND p.job_id = {job}
              AND p.kind = 'document-confirmed' AND p.occurred_at > {at}
              AND NOT (json_valid(p.metadata_json)
                       AND json_extract(p.metadata_json, '$.confirmedBy') IS 'ai-reviewer'))
        """;

    /// <summary>
    /// Field answers are matched on kind and on a case-insensitive field name from the event's
    /// after JSON.
    /// </summary>
    internal static string PersonAnsweredField(string observation, string job = "$jobId") =>
        NotAiReviewers(observation, "'field-value-correction','field-value-verified'", $"AND json_valid(e.after_json) AND json_extract(e.after_json, '$.fieldName') = {observation}.field_name COLLATE NOCASE", job);

    /// <summary>
    /// Type answers need no extra match beyond the document and the two kinds.
    /// </summary>
    internal static string PersonAnsweredType(string observation, string job = "$jobId") =>
        NotAiReviewers(observation, "'document-type-correction','document-type-verified'", "", job);

    // A learning stance whose reviewer-teaching stop is recorded cuts the
    // reviewer's answers out of everything that follows. The boundary asks
    // this predicate too.
    internal static string AiReviewAnswersTeach(string job) => $"""
        NOT EXISTS (SELECT 1 FROM jobs stance WHERE stance.job_id = {job}
            AND json_extract(stance.definition_json, '$.learningStance.aiReviewTeachingStoppedAt') IS NOT NULL)
        """;

    /// <summary>
    /// Teaches outright while no stop is recorded. After a stop it teaches only when a person, not
    /// the AI reviewer, gave the newest type answer, or confirmed the document later.
    /// </summary>
    internal static string TeachesType(string observation, string job = "$jobId")
        => $"(CASE WHEN {AiReviewAnswersTeach(job)} THEN 1 ELSE {PersonAnsweredType(observation, job)} END)";

    internal static string TeachesField(string observation, string job = "$jobId")
        => $"(CASE WHEN {AiReviewAnswersTeach(job)} THEN 1 ELSE {PersonAnsweredField(observation, job)} END)";

    /// <summary>
    /// An event teaches while no stop is recorded, or when it is not stamped by the AI reviewer;
    /// unreadable metadata counts as not stamped. Otherwise it teaches only when a person confirmed
    /// its document after it.
    /// </summary>
    internal static string TeachesEvent(string alias, string job = "$jobId") => $"""
        (CASE WHEN {AiReviewAnswersTeach(job)} THEN 1
              WHEN (CASE WHEN json_valid({alias}.metadata_json) THEN json_extract({alias}.metadata_json, '$.confirmedBy') END) IS NOT 'ai-reviewer' THEN 1
              ELSE {PersonConfirmedDocumentAfter(CorrectionDocument(alias), alias + ".occurred_at", job)} END)
        """;

    /// <summary>
    /// A boundary's stamp is found by matching batch, a time equal to verified_at and a kind equal
    /// to verification_source, not by document. Any AI-stamped event matching those keeps the
    /// boundary from teaching once a stop is recorded.
    /// </summary>
    internal static string TeachesBoundary(string observation, string job = "$jobId") => $"""
        (CASE WHEN {AiReviewAnswersTeach(job)} THEN 1
              ELSE NOT EXISTS (SELECT 1 FROM correction_events stamped
                  WHERE stamped.job_id = {job} AND stamped.batch_id = {observation}.batch_id
                    AND stamped.occurred_at = {observation}.verified_at AND stamped.kind = {observation}.verification_source
                    AND json_valid(stamped.metadata_json)
                    AND json_extract(stamped.metadata_json, '$.confirmedBy') IS 'ai-reviewer') END)
        """;

    /// <summary>
    /// Labels which rule is in force for the job: reviewer answers still teaching, or only people's
    /// answers.
    /// </summary>
    internal static string AiReviewTeachingStamp(string job = "$jobId") =>
        $"(CASE WHEN {AiReviewAnswersTeach(job)} THEN 'reviewer-teaches' ELSE 'people-teach' END)";
}
