using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    // A ceiling on how many replayed examples of each type the page-break learner is taught,
    // so that the cost of training a job does not keep rising as its correction history grows.
    internal const int TypeReplayCap = 120;
    // Tests observe exactly what a case job was taught: its pages in order, what the resolver
    // and the reason each says, and the senders it matched
    internal Action<CaseTrainingInputs>? CaseTrainingInputsForTests { get; set; }
    // The reach of what a case is taught
    internal int CaseTrainingLimit { get; set; } = 3000;
    private (CaseRoute Route, List<CaseDocument> Documents, List<string> Labels, CaseGapLearner? GapLearner, List<string> Reads, List<string> Senders, JobPicture Picture) TrainCaseRoute(
        string jobId, CaseRouteTimes times)
    {
        // Answers and documents are read in two separate snapshots, and the documents read is
        // limited to the answered ids and the confirmed gaps from the first.
        var (answers, stored) = times.InRead(() =>
        {
            var answers = ReadSnapshot(
                (connection, transaction) => ReadCaseAnswers(connection, transaction, jobId, CaseTrainingLimit));
            return (answers, ReadSnapshot((connection, transaction) => ReadCaseDocuments(connection, transaction, jobId,
                new HashSet<string>(answers.Answers.Keys), answers.Gaps, CaseTrainingLimit)));
        });
        var (types, confirmedGaps, firstReads) = answers;
        var documents = stored.Documents;
        // Every document read was one of the answered ids passed in, so its type is expected to be
        // present here.
        var labels = documents.Select(item => types[item.Key]).ToList();
        // What the resolver said of each answered document at the time; null where nothing
        // was recorded for it.
        var reads = documents.Select(item => firstReads.GetValueOrDefault(item.Key)).ToList();
        times.Documents = documents.Count;
        var senders = times.InEvidence(() => CaseSendersOf(jobId, documents));
        // With fewer than two distinct types there is nothing to tell apart, so no type learner is
        // trained and the picture below is null.
        var typeLearner = times.InTypes(() =>
            labels.Distinct(StringComparer.Ordinal).Count() >= 2
                ? CaseLearner.Train(documents.Select(item => item.Value).ToList(), labels, reads: reads, senders: senders)
                : null);
        // The pictures of this job's own documents, read once here and shared: judging what a
        // clue proves is otherwise re-read on every type's table of probabilities, and an
        // unanswered document's lines and picture are read nowhere else in training.
        var picture = typeLearner?.Picture;
        // The confirmed page breaks, each with what its stretch held so far, within the reach
        var known = WithDocumentSoFar(confirmedGaps, stored.Pages).TakeLast(CaseTrainingLimit).ToList();
        times.GapsTrainedOn = known.Count;
        CaseTrainingInputsForTests?.Invoke(new CaseTrainingInputs(documents, labels, reads, senders, known, stored.Lists));
        // The learner is trained only when the confirmed breaks hold both starts and non-starts;
        // one side alone leaves it null.
        var gapLearner = times.InGaps(() => known.Any(item => item.Start) && known.Any(item => !item.Start)
            ? CaseGapLearner.Train(
                known.Select(item => item.Gap).ToList(),
                known.Select(item => item.Start).ToList(),
                typeReplayCap: TypeReplayCap,
                reads: known.Select(item => item.ReadStart).ToList(),
                stackKeys: known.Select(item => item.StackKey).ToList())
            : null);
        times.GapChanges = gapLearner?.Changes;
        const double gapThreshold = 0.6;
        // The learned breaks are kept only if they earn at least 0.6; otherwise the route carries
        // no page-break learner of its own.
        var earnedGaps = gapLearner?.IfEarned(gapThreshold);
        // The held route is read before the field readers so they can be measured against it on
        // this job.
        var inherited = CaseRouteHeldFor(jobId, inherited: true)?.Route;
        // What the held route's readers and judges measure per field on this job, kept for
        // the log
        var inheritedMeasures = new ConcurrentDictionary<(string DocumentType, string Field), InheritedFieldMeasure>();
        var inheritedJudgeMeasures = new ConcurrentDictionary<(string DocumentType, string Field), InheritedFieldMeasure>();
        var (valueLearners, judges, fieldResolvers) = CaseFieldReaders(
            jobId, stored.Lists, times, inherited, inheritedMeasures, inheritedJudgeMeasures);
        // What the route held so far would serve on this job's own documents, with nothing
        // new taught anywhere: the type path measures the held trust on this job's answers,
        // the boundary path what the held page-break grammar earns over this job's
        // confirmed breaks
        var inheritedOnJob = inherited == null ? null : new CaseInheritedOnJob(
            inherited.TypeLearner?.TrustOn([.. documents.Select(item => item.Value)], labels),
            // The probe needs both sides to measure anything; without them it says nothing
            // rather than a figure for a gap it has never seen
            inherited.GapLearner is { } heldGaps
                && known.Any(item => item.Start) && known.Any(item => !item.Start)
                ? heldGaps.EarnedOn(
                    [.. known.Select(item => item.Gap)],
                    [.. known.Select(item => item.Start)],
                    [.. known.Select(item => item.ReadStart)])
                : null,
            inheritedMeasures, inheritedJudgeMeasures);
        // Nothing is logged when no route is held.
        if (inheritedOnJob != null)
            LogInheritedOnJob(jobId, typeLearner, earnedGaps, inheritedOnJob, inherited!);
        return (
            new CaseRoute(typeLearner, earnedGaps, documents.Count, valueLearners, judges, fieldResolvers)
            {
                InheritedOnJob = inheritedOnJob
            },
            [.. documents.Select(item => item.Value)], labels, earnedGaps, reads, senders, picture);
    }
    // Who sent each answered document, in the documents' order: the sender line its first page
    // prints, or the document itself where none stands out; the type learner folds by sender.
    private static List<string> CaseSendersOf(string jobId, IReadOnlyList<KeyValuePair<string, CaseDocument>> documents)
    {
        var picture = JobPicture.Learn(documents.Select(item => item.Value));
        return [.. documents.Select(item => CaseParties.Sender(item.Value, picture) ?? item.Key)];
    }

    // The route's field readers and judges, chosen on the job's scored field evidence against the
    // held route's, with readers pooled across the types that share a field name, and the list
    // delivery each listed field is held to.
    private (Dictionary<(string, string), (CaseValueLearner, bool)> Readers,
        Dictionary<(string, string), CaseFieldJudge> Judges,
        Dictionary<(string, string), (IReadOnlySet<string> Published, Func<string, string> Onto)> Held) CaseFieldReaders(
        string jobId, List<string> lists, CaseRouteTimes times, CaseRoute? inherited,
        ConcurrentDictionary<(string DocumentType, string Field), InheritedFieldMeasure> readerVerdicts,
        ConcurrentDictionary<(string DocumentType, string Field), InheritedFieldMeasure> judgeVerdicts)
    {
        var run = new AcceptanceRun
        {
            store = this, jobId = jobId, lookups = OpenLookupSnapshotPlanQuietly(jobId), fields = [], lists = lists,
            inherited = inherited, readerVerdicts = readerVerdicts, judgeVerdicts = judgeVerdicts,
            listed = lists.ToHashSet(StringComparer.Ordinal)
        };
        times.InEvidence(run.ReadScorecard);
        times.FieldsWeighed = run.fields.Count;
        run.definition = ReadSnapshot(run.ReadDefinition);
        run.readers = times.InReaders(run.ChosenReaders);
        // A field name several types share, none of them with a reader of its own, is read by one
        // reader trained on all their examples.
        run.pooled = [.. run.fields
            .Where(evidence => !run.readers.ContainsKey((evidence.Type, evidence.Field)))
            .GroupBy(evidence => (evidence.Field, Kind: run.KindOf(evidence.Type, evidence.Field)))
            .Where(group => group.Count() > 1)
            .Select(group => (new CaseFieldEvidence(group.First().Type, group.Key.Field,
                    [.. group.SelectMany(evidence => evidence.Examples)], group.First().Same, group.First().Deliver),
                (IReadOnlyList<string>)[.. group.Select(evidence => evidence.Type)]))];
        times.InReaders(run.PoolReaders);
        times.ReadersKept = run.readers.Count;
        var judges = times.InJudges(run.ChosenJudges);
        times.JudgesKept = judges.Count;
        var held = run.fields.Where(evidence => evidence.Deliver is not null)
            .ToDictionary(evidence => (evidence.Type, evidence.Field), run.Delivery);
        return (run.readers, judges, held);
    }

    // When a job holds a route from earlier work these lines say how that route serves this
    // job per type, for page breaks and per field, next to what the job earned on its own
    private static void LogInheritedOnJob(
        string jobId, CaseLearner? ownTypes, CaseGapLearner? ownGaps, CaseInheritedOnJob onJob, CaseRoute inherited)
    {
        // A held route with no type learner gives no type figures, so the loop runs over an empty
        // set.
        foreach (var (type, trust) in onJob.Types ?? new Dictionary<string, double>())
        {
            EngineLog.Write($"Case route inherited type job={EngineLogTerm.Word(jobId)}"
                + $" type={EngineLogTerm.Word(type.Replace(' ', '_'))}"
                + $" inherited_on_job={trust}"
                + $" inherited_earned={(inherited.TypeLearner is { } heldTypes && heldTypes.Types.Contains(type)
                    ? heldTypes.Trust(type)
                    : 0)}"
                + $" own={(ownTypes is { } learned && learned.Types.Contains(type)
                    ? learned.Trust(type) : 0)}");
        }
        if (inherited.GapLearner is { } heldGaps)
            EngineLog.Write($"Case route inherited page breaks job={EngineLogTerm.Word(jobId)}"
                + $" inherited_on_job={onJob.Gaps ?? -1}"
                + $" inherited_earned={heldGaps.Earned}"
                + $" own={ownGaps?.Earned ?? -1}");
        foreach (var (verb, measures) in new[] { ("reader", onJob.Fields), ("judge", onJob.Judges) })
            foreach (var ((type, field), measure) in measures)
                EngineLog.Write($"Case route inherited {EngineLogTerm.Word(verb)}"
                    + $" job={EngineLogTerm.Word(jobId)}"
                    + $" type={EngineLogTerm.Word(type.Replace(' ', '_'))}"
                    + $" field={EngineLogTerm.Word(field.Replace(' ', '_'))}"
                    + $" serves={EngineLogTerm.Word(measure.Verdict.ToString().ToLowerInvariant())}"
                    + $" own_pay={measure.OwnPay}"
                    + $" inherited_pay={measure.InheritedPay}"
                    + $" today_pay={measure.TodayPay}"
                    + $" rows={measure.Rows}");
    }
    // The reasons an observation recorded; none where nothing was recorded or it does not parse
    internal static IReadOnlyList<string> StoredReasons(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return Array.Empty<string>();
        try
        {
            // A JSON null parses to null and yields an empty list.
            return JsonSerializer.Deserialize<List<string>>(json) ?? [];
        }
        catch (JsonException)
        {
            return Array.Empty<string>();
        }
    }
    // Each stretch's own pages in order with its gap before it. A gap no longer on the page
    // means its stretch was re-split after, so nothing past it is said of that stretch.
    internal static List<(bool Start, CaseGap Gap, bool? ReadStart, string? StackKey)> WithDocumentSoFar(
        List<CaseConfirmedGap> gaps, Dictionary<(string BatchId, long PageNumber), CasePage> pages)
    {
        var known = new List<(bool Start, CaseGap Gap, bool? ReadStart, string? StackKey)>();
        foreach (var batch in gaps.GroupBy(gap => gap.Batch, StringComparer.Ordinal))
        {
            var so_far = new List<CasePage>();
            long previous = -1;
            // The last right page taken in this batch, or -1 when no gap has been taken yet or the
            // chain was broken; a gap only continues a stretch when its right page is exactly one
            // past this.
            foreach (var gap in batch.OrderBy(gap => gap.RightPage))
            {
                // A gap whose pages are no longer found drops everything gathered for its batch,
                // so the next gap starts a fresh stretch instead of carrying pages across the
                // missing one.
                if (GapAt(pages, gap) is not { } current)
                {
                    so_far.Clear();
                    previous = -1;
                    continue;
                }
                // The left page opens the stretch only where nothing else was said of it
                if (previous != gap.RightPage - 1) so_far = [current.Left];
                // SoFar gets a copy, since the running list is cleared or extended after this gap
                // is added.
                known.Add((gap.Start, current with { SoFar = [.. so_far] }, gap.ReadStart,
                    gap.Stack == null ? null : $"{gap.Batch}|{gap.Stack}"));
                // A confirmed start closes the stretch, so the pages after it begin a new one that
                // holds only this gap's right page.
                if (gap.Start) so_far.Clear();
                so_far.Add(current.Right);
                previous = gap.RightPage;
            }
        }
        return known;
    }


    private static (Dictionary<string, string> Answers, List<CaseConfirmedGap> Gaps, Dictionary<string, string> FirstReads) ReadCaseAnswers(
        SqliteConnection connection, SqliteTransaction transaction, string jobId, int cap = 6000)
    {
        var answers = new Dictionary<string, string>(StringComparer.Ordinal);
        var firstReads = new Dictionary<string, string>(StringComparer.Ordinal);
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText =
                "SELECT document_id, verified_type, predicted_type FROM document_type_observations WHERE job_id=$j "
                + "AND verified_type IS NOT NULL AND " + TeachesType("document_type_observations", "$j") + " "
                + "ORDER BY rowid DESC LIMIT $cap;";
            command.Parameters.AddWithValue("$cap", cap);
            command.Parameters.AddWithValue("$j", jobId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                answers.TryAdd(reader.GetString(0), reader.GetString(1));
                // Reading predicted_type as a string assumes it is never null for a verified row.
                firstReads[reader.GetString(0)] = reader.GetString(2);
            }
        }
        var gaps = new List<CaseConfirmedGap>();
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText =
                "SELECT batch_id, right_page_number, verified_start, predicted_start, "
                + "json_extract(features_json, '$.reasons'), json_extract(features_json, '$.source.file') FROM boundary_observations o\n"
                + "WHERE job_id=$j AND verified_start IS NOT NULL AND " + TeachesBoundary("o", "$j") + "\n"
                + "AND NOT EXISTS (SELECT 1 FROM json_each(o.features_json, '$.reasons') reason WHERE reason.value LIKE 'Source %' OR reason.value = 'New acquisition')\n"
                + // Newest first: taken before $cap, so once a job has more confirmed breaks
                  // than the cap the newest are what is kept, and the oldest are cut
                  "ORDER BY rowid DESC LIMIT $cap;";
            command.Parameters.AddWithValue("$cap", cap);
            command.Parameters.AddWithValue("$j", jobId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
                gaps.Add(new CaseConfirmedGap(reader.GetString(0), reader.GetInt64(1),
                    reader.GetInt64(2) != 0, false,
                    CaseRoute.ReadBefore(reader.GetInt64(3) != 0, StoredReasons(reader.IsDBNull(4) ? null : reader.GetString(4))),
                    reader.IsDBNull(5) ? null : reader.GetValue(5).ToString()));
        }
        return (answers, gaps, firstReads);
    }
    /// <summary>
    /// Every kind but these three holds a document, so a new kind of event holds by default.
    /// </summary>
    private static bool HoldsUntilConfirmed(string kind) => !(kind.Equals("document-confirmed", StringComparison.Ordinal)
        || kind.Equals("confirmation-withdrawn", StringComparison.Ordinal)
        || kind.Equals("line-items-verified", StringComparison.Ordinal));
    // Confirmation through chat is recorded as its source, which is only sometimes
    // human: what holds a document a person confirmed must not hold one the automated
    // reviewer confirmed
    private static bool HoldsUntilConfirmed(string kind, string metadataJson) =>
        HoldsUntilConfirmed(kind) && !ByAiReviewer(metadataJson);
    private static bool ByAiReviewer(string metadataJson)
    {
        // A cheap text check first skips parsing for the common case; only an object whose
        // confirmedBy is exactly "ai-reviewer" counts, and anything malformed counts as a person.
        if (string.IsNullOrWhiteSpace(metadataJson) || !metadataJson.Contains("ai-reviewer", StringComparison.Ordinal))
            return false;
        try
        {
            using var json = JsonDocument.Parse(metadataJson);
            return json.RootElement.ValueKind == JsonValueKind.Object
                && json.RootElement.TryGetProperty("confirmedBy", out var by)
                && by.ValueKind == JsonValueKind.String
                && by.GetString() == "ai-reviewer";
        }
        catch (JsonException)
        {
            return false;
        }
    }
    // A document whose handling was reached by a person and which still wants a person -- a
    // flag, or a change made by hand -- is the only kind that must outlive the run it was
    // asked of. Everything else a stale run wrote is work the current run will do itself.
    private static bool WaitsForPerson(DocumentResult stored) => stored
        is { NeedsReview: true, ConfirmedAsWhole: false }
        or { ChangedInReview: true };
}
