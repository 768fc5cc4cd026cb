/*
 * Holds the state and callbacks that DocumentStore's case-learning code passes to queries, LINQ
 * and dictionary lookups as method groups. The scorer predicates compare a candidate reading with
 * a row's truth, and FieldJudgeChoice decides field by field whether a trained judge beats today's
 * reading on validation rows. Other classes recheck and publish a discovered route, build an
 * acceptance scorecard and its readers and judges, match job definitions, and flag documents held
 * for review. Their public fields are set by the caller before any method runs and are read, not
 * reassigned, by these methods.
 */
using System.Collections.Concurrent;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    private sealed partial class CaseFieldScorer
    {
        /// <summary>
        /// Takes the first item of the better answer, passes it through Given and the learner's
        /// list, and falls back to today's value when that gives null before comparing with the
        /// truth.
        /// </summary>
        internal bool BetterAnswerRight(CaseFieldExample row) =>
            @field.Same(@field.Through(Given(better.Answer(learner.GetCaseDocument(row.Example), row.Example.Predicted).Item1),
                learner.listed) ?? row.Today, row.Truth);

        /// <summary>
        /// Same fallback as BetterAnswerRight, but the candidate comes from mapping the predicted
        /// value directly, with no document read.
        /// </summary>
        internal bool BetterMappedRight(CaseFieldExample row) =>
            @field.Same(@field.Through(better.Mapped(row.Example.Predicted), learner.listed) ?? row.Today, row.Truth);

        /// <summary>
        /// Pairs the row with its sender reading so SenderRight and SenderWrong can judge both
        /// together.
        /// </summary>
        internal (CaseFieldExample, string?) SenderReading(CaseFieldExample row) =>
            (row, ReadSender(betterSender, learner.GetCaseDocument(row.Example), row.Today, ThroughListed));

        internal string? ThroughListed(string value) => @field.Through(value, learner.listed);

        internal bool SenderRight((CaseFieldExample, string?) item) =>
            @field.Same(item.Item2, item.Item1.Truth);

        /// <summary>
        /// Counts as wrong only when the reading differs from the truth and is non-empty; a null or
        /// blank reading is neither right nor wrong here.
        /// </summary>
        internal bool SenderWrong((CaseFieldExample, string?) item) =>
            !@field.Same(item.Item2, item.Item1.Truth) && (item.Item2 ?? "").Length > 0;

        /// <summary>
        /// Same rule as SenderWrong, applied to today's value.
        /// </summary>
        internal bool TodayWrong(CaseFieldExample row) =>
            !@field.Same(row.Today, row.Truth) && (row.Today ?? "").Length > 0;
    }

    private sealed class FieldJudgeChoice
    {
        /// <summary>
        /// Cache of built documents keyed by each example's Original, shared across calls so each
        /// document is built once.
        /// </summary>
        public ConcurrentDictionary<string, CaseDocument> pages;
        public IReadOnlyList<CaseFieldEvidence> fields;
        public HashSet<string> listed;
        public IReadOnlyDictionary<(string, string), CaseFieldJudge>? inherited;
        public ConcurrentDictionary<(string, string), InheritedFieldMeasure>? verdicts;
        public bool final;
        /// <summary>
        /// One slot per field index; JudgeField writes only slot f and leaves it null when the
        /// field is skipped.
        /// </summary>
        public (CaseJudgeToday, CaseFieldJudge?)?[] each;

        internal CaseDocument DocumentOf(SearchExample example) =>
            pages.GetOrAdd(example.Original, _ =>
                new CaseDocument(example.Original, [.. example.AllPages.Select(CasePages.Of)]));

        internal CaseDocument DocumentOfRow(CaseFieldExample row) => DocumentOf(row.Example);

        /// <summary>
        /// Fields with fewer than 20 training rows that have a truth, no validation rows, or mostly
        /// non-digit truths are skipped. For example, 30 filled training rows need at least 15 with
        /// a digit.
        /// </summary>
        internal void JudgeField(int f)
        {
            var evidence = fields[f];
            var examples = evidence.Examples;
            var train = examples.Where(row => row.Slice == LearningSlice.Train).ToList();
            var validation = examples.Where(row => row.Slice == LearningSlice.Validation).ToList();
            var test = examples.Where(row => row.Slice == LearningSlice.Test).ToList();
            if (train.Count(row => row.Truth.Length > 0) < 20 || validation.Count == 0)
                return;
            if (train.Count(row => row.Truth.Any(char.IsDigit)) * 2 < train.Count(row => row.Truth.Length > 0))
                return;

            // A blank answer where the truth is printed scores nothing; a right one 1, a wrong one -4.
            int Score(Func<CaseFieldExample, string?> said) => validation.Sum(row =>
                said(row) is "" && row.Truth.Length > 0 ? 0
                : evidence.Same(said(row), row.Truth) ? 1 : -4);

            // A refused decision becomes the blank string, which Score treats as an abstention
            // worth 0 rather than a wrong answer worth -4.
            string? Decided(CaseFieldJudge judge, CaseFieldExample row)
            {
                var (value, refused) = judge.Decide(DocumentOf(row.Example), row.Today);
                if (refused)
                    return "";
                return evidence.Through(value, listed) ?? row.Today;
            }

            CaseFieldJudge Train(List<CaseFieldExample> from) => CaseFieldJudge.Train(
                from.Select(DocumentOfRow).ToList(),
                from.Select(row => row.Truth).ToList(),
                7,
                from.Select(row => row.Today).ToList(),
                (value, truth) => evidence.Same(value, truth),
                null, null, null);

            var today = Score(row => row.Today);
            CaseFieldJudge? carried = null;
            // Scores the inherited judge for this type and field on the same validation rows, so
            // Record can compare it with the other scores.
            int? heir = inherited != null && inherited.TryGetValue((evidence.Type, evidence.Field), out carried)
                ? Score(row => Decided(carried!, row))
                : null;

            // Writes a verdict only when an inherited judge was scored and a verdict dictionary
            // was supplied.
            void Record(bool used, int own)
            {
                if (heir is { } inheritedScore && verdicts != null)
                    verdicts[(evidence.Type, evidence.Field)] =
                        InheritedFieldMeasure.Of(used, own, inheritedScore, today, validation.Count);
            }

            // Each validation row scores at most 1, so the best possible score is the row count.
            // If today's score plus the margin of 8 already exceeds that, no judge can reach the
            // threshold. With 30 rows and a today score of 25, 33 > 30, so training is skipped.
            if (final && today + 8 > validation.Count)
            {
                Record(false, today);
                each[f] = (new CaseJudgeToday(evidence.Type, evidence.Field, false, 0, 0, test.Count, 0, 0, 0), null);
                return;
            }

            var first = Train(train);
            // Allowing blanks first shows which validation rows the judge would refuse to answer.
            first.MayBlank = true;
            var refusedRows = validation.Where(row => first.Decide(DocumentOf(row.Example), row.Today).Item2).ToList();
            var wrongToday = refusedRows.Count(row => !evidence.Same(row.Today, row.Truth));
            // Blanking stays on only if at least one refused row has a wrong today value and wrong
            // values are at least twice the right ones. With 4 wrong and 2 right, 4 < 4 fails, so
            // blanking stays on; with 3 wrong and 2 right it is turned off.
            var mayBlank = wrongToday > 0 && !(wrongToday < 2 * (refusedRows.Count - wrongToday));
            first.MayBlank = mayBlank;
            var judged = Score(row => Decided(first, row));
            // The judge must beat today by at least 8 points to be used.
            var used = judged >= today + 8;
            Record(used, used ? judged : today);

            if (final)
            {
                CaseFieldJudge? full = null;
                if (used)
                {
                    // In final mode the used judge is retrained on every slice, test rows
                    // included, and carries over the blanking choice from validation.
                    full = Train(examples.ToList());
                    full.MayBlank = mayBlank;
                }
                each[f] = (new CaseJudgeToday(evidence.Type, evidence.Field, used, 0, 0, test.Count, 0, 0, 0), full);
                return;
            }

            // Outside final mode the judge trains on train and validation only, so the counts
            // below measure it on unseen test rows. They are today right, judge right, total,
            // judge blank where the truth is printed, today wrong and non-empty, and judge wrong
            // and non-empty.
            var better = Train([.. train, .. validation]);
            better.MayBlank = mayBlank;
            each[f] = (new CaseJudgeToday(evidence.Type, evidence.Field, used,
                test.Count(row => evidence.Same(row.Today, row.Truth)),
                test.Count(row => evidence.Same(Decided(better, row), row.Truth)),
                test.Count,
                test.Count(row => row.Truth.Length > 0 && Decided(better, row) is ""),
                test.Count(row => !evidence.Same(row.Today, row.Truth) && (row.Today ?? "").Length > 0),
                test.Count(row => !evidence.Same(Decided(better, row), row.Truth) && Decided(better, row) is { Length: > 0 })),
                used ? better : null);
        }
    }

    private sealed class CaseRouteHeaderRead
    {
        public string jobId;
        public DocumentStore store;

        internal CaseFileHeader ReadHeader() => CaseFile.ReadHeader(store.CaseRoutePath(jobId));
    }

    private sealed class RouteDiscovery
    {
        public List<CaseDocument> documents;
        public List<string> labels;
        public CaseGapLearner gapLearner;
        public CaseRoute trained;
        public List<string> reads;
        public List<string> senders;
        public JobPicture picture;
        public DocumentStore store;
        public string jobId;
        public string stamp;
        public long firstRoute;
        public CaseRouteTimes times;

        internal CaseRoute Discover() => CaseDiscoveredRoute(documents, labels, gapLearner, trained.Fields,
            trained.Judges, trained.Held, reads, senders, picture, trained.InheritedOnJob);

        /// <summary>
        /// The route is current only if the job is live, the held route still carries this stamp
        /// and the stored stamp read in a snapshot matches. Because of the &amp;&amp; order, later
        /// checks run only when earlier ones pass.
        /// </summary>
        internal bool StillCurrent() =>
            store.CaseRouteJobLive(jobId)
            && store.CaseRouteHeldFor(jobId, false)?.Stamp == stamp
            && store.ReadSnapshot((connection, transaction) => CaseRouteStamp(connection, transaction, jobId)) == stamp;

        internal string StampOf(SqliteConnection connection, SqliteTransaction transaction) =>
            CaseRouteStamp(connection, transaction, jobId);
    }

    private sealed class RoutePublication
    {
        public CaseRoute better;
        public RouteDiscovery discovery;

        /// <summary>
        /// The earned value passed with the route comes from the route, the gap learner, the first
        /// route value and the recorded gap changes.
        /// </summary>
        internal bool Publish() => discovery.store.PublishCaseRoute(discovery.jobId, discovery.stamp, better,
            EarnedOf(better, discovery.gapLearner, discovery.firstRoute, discovery.times.GapChanges));
    }

    private sealed class AcceptanceRun
    {
        public DocumentStore store;
        public string jobId;
        public LookupPlan lookups;
        public List<CaseFieldEvidence> fields;
        public List<string> lists;
        public CaseRoute? inherited;
        public ConcurrentDictionary<(string, string), InheritedFieldMeasure> readerVerdicts;
        public JobDefinition? definition;
        public List<(CaseFieldEvidence, IReadOnlyList<string>)> pooled;
        public Dictionary<(string, string), (CaseValueLearner, bool)> readers;
        public ConcurrentDictionary<(string, string), InheritedFieldMeasure> judgeVerdicts;
        public IReadOnlySet<string> listed;

        internal AcceptanceScorecard ReadScorecard() => store.ReadSnapshot<AcceptanceScorecard>(Score);

        internal AcceptanceScorecard Score(SqliteConnection connection, SqliteTransaction transaction) =>
            ScoreAcceptance(connection, transaction, store.LoadBarrageEvidence(connection, transaction, jobId),
                lookups, null, null, fields, true);

        /// <summary>
        /// Fields without a reader are dropped; the flag is true when the reader was chosen as the
        /// operator's mapping. ToDictionary throws if two entries share a type and field.
        /// </summary>
        internal Dictionary<(string, string), (CaseValueLearner, bool)> ChosenReaders() =>
            ChooseFieldReaders(fields, lists, true, inherited?.Fields, readerVerdicts)
                .Where(item => item.Item2 != null)
                .ToDictionary(item => (item.Item1.Type, item.Item1.Field),
                    item => (item.Item2, item.Item1.Chosen == "operator's mapping"));

        internal JobDefinition ReadDefinition(SqliteConnection connection, SqliteTransaction transaction) =>
            store.ReadJob(transaction, jobId);

        /// <summary>
        /// Returns null when there is no definition, no non-removed type of that name or no field
        /// of that name.
        /// </summary>
        internal string? KindOf(string type, string fieldName) =>
            definition?.DocumentTypes.FirstOrDefault(item => item.Status != "removed" && item.Name == type)
                ?.Fields.FirstOrDefault(item => item.Name == fieldName)?.Kind;

        /// <summary>
        /// Readers are chosen over the pooled evidence without inherited readers or verdicts. Each
        /// reader is then registered for every type listed with the first pooled entry of the same
        /// field name. TryAdd keeps any reader already stored for that type and field. The return
        /// value is always 0.
        /// </summary>
        internal int PoolReaders()
        {
            var chosen = ChooseFieldReaders([.. pooled.Select(item => item.Item1)], lists, true, null, null);
            for (var i = 0; i < chosen.Count; i++)
            {
                var reader = chosen[i].Item2;
                if (reader == null)
                    continue;
                foreach (var type in pooled.First(item => item.Item1.Field == chosen[i].Item1.Field).Item2)
                    readers.TryAdd((type, chosen[i].Item1.Field),
                        (reader, chosen[i].Item1.Chosen == "operator's mapping"));
            }
            return 0;
        }

        internal Dictionary<(string, string), CaseFieldJudge> ChosenJudges() =>
            ChooseFieldJudges(fields, lists, true, inherited?.Judges, judgeVerdicts)
                .Where(item => item.Item2 != null)
                .ToDictionary(item => (item.Item1.Type, item.Item1.Field), item => item.Item2);

        internal (IReadOnlySet<string>, Func<string, string>) Delivery(CaseFieldEvidence evidence) =>
            (listed, evidence.Deliver);
    }

    private sealed class DefinitionMatch
    {
        public string type;
        public string fieldName;

        /// <summary>
        /// Applies the same tests KindOf uses: a type must not be removed and must match by name.
        /// </summary>
        internal bool IsType(JobDocumentTypeDefinition item) => item.Status != "removed" && item.Name == type;

        internal bool IsField(JobFieldDefinition item) => item.Name == fieldName;
    }

    private sealed class ReviewHold
    {
        public DocumentStore store;
        public SqliteTransaction transaction;
        public string jobId;
        public ProcessResult result;
        public HashSet<string> held;

        /// <summary>
        /// Checks stored state inside the caller's transaction, scoped to this result's batch.
        /// </summary>
        internal bool WaitsForPerson(string id) =>
            store.StoredWaitsForPerson(transaction, jobId, result.BatchId, id);

        /// <summary>
        /// Returns the same record unless the document is held and not already marked; otherwise it
        /// returns a copy with ChangedInReview set.
        /// </summary>
        internal DocumentResult MarkHeld(DocumentResult document) =>
            held.Contains(document.Id) && document.ChangedInReview != true
                ? document with { ChangedInReview = true }
                : document;
    }

    private sealed partial class JobTransactionScope
    {
        public DocumentStore store;
        public SqliteTransaction transaction;
        public JobDefinition job;
    }
}
