/*
 * Holds the state objects that DocumentStore's queries and LINQ pipelines close over, with the
 * methods those pipelines call as predicates and projections. These cover type and field
 * normalization, the review of boundary gaps near a joined page, start-question marks, layout
 * conflicts, ink grid lookups, layout evidence and reader model state. The leave-one-out layout
 * replay runs through three of them: LayoutReplay.Answer runs one fold per held page, ReplayFold
 * learns layouts from every other page, and ReplayFoldCredit turns those layouts into index
 * entries so the held page can be recognised. Folds share a completion counter that is updated
 * with Interlocked, and each fold writes only its own slot in answers.
 */
using System; using System.Collections.Concurrent; using System.Collections.Generic; using System.Data.Common; using System.Diagnostics; using System.Globalization; using System.IO; using System.Linq; using System.Security.Cryptography; using System.Text; using System.Text.Json; using System.Text.RegularExpressions; using System.Threading; using System.Threading.Tasks; using Microsoft.Data.Sqlite; using ZaldaRen.CloudSemanticProtocol; using ZaldaRen.DocumentEngine;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    private sealed partial class TypeNormalization
    {
        public DocumentStore store = null!;
        /// <summary>
        /// The job definition before this edit. When it is null, no type has a previous version, so
        /// every type gets schema version 1.
        /// </summary>
        public JobDefinition? current;
        /// <summary>
        /// When set, a type whose normalized status is provisional is promoted to active.
        /// </summary>
        public bool activatesTypes;
        /// <summary>
        /// The types after normalization. StaysRemoved checks removed entries against this list.
        /// </summary>
        public List<JobDocumentTypeDefinition> normalizedTypes = null!;

        internal JobDocumentTypeDefinition NormalizeType(JobDocumentTypeDefinition type, int typePosition)
        {
            // The earlier version of the type is found by ordinal Id. If several types share an
            // Id, the first one is used.
            var previous = current?.DocumentTypes.FirstOrDefault(item => item.Id.Equals(type.Id, StringComparison.Ordinal));
            // Fields are sorted by their stored Position and then renumbered from zero, so gaps
            // and ties collapse. For example, positions 3, 7, 7 become 0, 1, 2, and the two tied
            // fields keep their input order because OrderBy is stable.
            var fields = type.Fields
                .OrderBy(field => field.Position)
                .Select((field, fieldPosition) => field with
                {
                    Position = fieldPosition,
                    BarcodeSymbology = NullIfWhiteSpace(field.BarcodeSymbology),
                    BarcodeValuePrefix = NullIfWhiteSpace(field.BarcodeValuePrefix),
                    ValuePattern = NullIfWhiteSpace(field.ValuePattern),
                    FormatExample = NullIfWhiteSpace(field.FormatExample),
                    Lookups = NormalizeLookups(field),
                })
                .ToList();
            var status = NormalizeStatus(type.Status, "provisional");
            var normalized = type with
            {
                Name = type.Name.Trim(),
                Description = NullIfWhiteSpace(type.Description),
                SemanticId = NullIfWhiteSpace(type.SemanticId),
                Status = status == "provisional" && activatesTypes ? "active" : status,
                Position = typePosition,
                Fields = fields,
            };
            // The version stays the same when the fingerprint is unchanged and goes up by one when
            // it differs. For example, previous version 3 with a changed fingerprint gives 4, and
            // a new type gives 1. The fingerprint is computed only when a previous version exists.
            var schemaVersion = previous is not null && store.TypeFingerprint(previous) == store.TypeFingerprint(normalized)
                ? previous.SchemaVersion
                : (previous?.SchemaVersion ?? 0) + 1;
            return normalized with { SchemaVersion = schemaVersion };
        }

        /// <summary>
        /// A removed entry stays removed only while no normalized type's name matches it under
        /// SameTypeName.
        /// </summary>
        internal bool StaysRemoved(RemovedDocumentType entry) =>
            !normalizedTypes.Any(type => SameTypeName(type.Name, entry.Name));
    }

    private sealed class JoinedGapReview
    {
        public int joinedPage;
        /// <summary>
        /// Item2 and Item3 hold the page sets after and before the joined boundary. Resemblance
        /// compares them with the same parts of each other gap.
        /// </summary>
        public (BoundaryObservationRow, IReadOnlySet<string>, IReadOnlySet<string>) seed;
        public bool comparesBefore;
        /// <summary>
        /// Maps a right page number to the index of the document that opens there, in both
        /// documents and marked.
        /// </summary>
        public Dictionary<int, int> opening;
        public List<DocumentResult> documents;
        public DocumentStore store;
        public string jobId;
        public List<DocumentResult> marked;

        internal bool IsJoinedGap((BoundaryObservationRow, IReadOnlySet<string>, IReadOnlySet<string>) gap) =>
            gap.Item1.RightPageNumber == joinedPage;

        /// <summary>
        /// Returns null unless the after-sets reach 0.5 similarity. When comparesBefore is set, the
        /// before-sets must also reach 0.5 and the result is their mean. For example, 0.8 after and
        /// 0.6 before give 0.7, while 0.8 and 0.4 give null.
        /// </summary>
        internal double? Resemblance((BoundaryObservationRow, IReadOnlySet<string>, IReadOnlySet<string>) gap)
        {
            var after = BoundaryContinuationLessons.Similarity(seed.Item2, gap.Item2);
            if (after < 0.5)
                return null;
            if (!comparesBefore)
                return after;
            var before = BoundaryContinuationLessons.Similarity(seed.Item3, gap.Item3);
            return before < 0.5 ? null : (after + before) / 2d;
        }

        internal bool IsOtherGap((BoundaryObservationRow, IReadOnlySet<string>, IReadOnlySet<string>) gap) =>
            !(gap.Item1.RightPageNumber == joinedPage);

        internal (BoundaryObservationRow, double?) WithResemblance((BoundaryObservationRow, IReadOnlySet<string>, IReadOnlySet<string>) gap) =>
            (gap.Item1, Resemblance(gap));

        /// <summary>
        /// A gap counts as settled if its start is verified, or if the document it opens is already
        /// questioned by a join. The &amp;&amp; binds before the ||.
        /// </summary>
        internal bool IsSettled((BoundaryObservationRow, double?) gap) =>
            gap.Item1.VerifiedStart.HasValue
            || opening.TryGetValue(gap.Item1.RightPageNumber, out var index) && ReviewState.QuestionedByJoin(documents[index]);

        internal bool IsOpenUnverified((BoundaryObservationRow, double?) gap) =>
            !gap.Item1.VerifiedStart.HasValue && opening.ContainsKey(gap.Item1.RightPageNumber);

        /// <summary>
        /// Uses the indexer on opening, so it expects gaps that IsOpenUnverified has already
        /// admitted. Any other gap would throw.
        /// </summary>
        internal (int, double?, int) ToCandidate((BoundaryObservationRow, double?) gap) =>
            (gap.Item1.RightPageNumber, gap.Item2, opening[gap.Item1.RightPageNumber]);

        /// <summary>
        /// A candidate qualifies only if its document is not confirmed as whole, not questioned by
        /// a join, and not currently open for review.
        /// </summary>
        internal bool IsEligible((int, double?, int) gap)
        {
            var document = documents[gap.Item3];
            return document is not null
                && !document.ConfirmedAsWhole
                && !ReviewState.QuestionedByJoin(document)
                && !store.IsOpenForReview(jobId, document.Id);
        }

        internal bool NeedsReview((int, double?, int) gap) => documents[gap.Item3].NeedsReview;

        /// <summary>
        /// Reads marked at the document's index, so marked must stay aligned with documents.
        /// </summary>
        internal string MarkedId((int, double?, int) gap) => marked[gap.Item3].Id;

        internal bool IsClear((int, double?, int) gap) => !documents[gap.Item3].NeedsReview;
    }

    private sealed class StartQuestionRelease
    {
        public HashSet<int> openings;
        public List<string> released;

        /// <summary>
        /// A document whose question came from a page outside openings, or that has no question, is
        /// returned unchanged. Otherwise both question fields are cleared and the id is recorded in
        /// released.
        /// </summary>
        internal DocumentResult Release(DocumentResult document)
        {
            if (document.StartQuestionedBy is not int questionedBy || !openings.Contains(questionedBy))
                return document;
            released.Add(document.Id);
            return document with { StartQuestionedPage = null, StartQuestionedBy = null };
        }
    }

    private sealed class StartQuestionRestore
    {
        public Dictionary<string, (int?, int?, bool)> marks;

        /// <summary>
        /// Overwrites the question page, the questioning page and the confirmed-as-whole flag
        /// together, nulls included. Documents without a mark are returned unchanged.
        /// </summary>
        internal DocumentResult ApplyMarks(DocumentResult document)
        {
            if (!marks.TryGetValue(document.Id, out var mark))
                return document;
            return document with { StartQuestionedPage = mark.Item1, StartQuestionedBy = mark.Item2, ConfirmedAsWhole = mark.Item3 };
        }
    }

    private sealed class LayoutConflictCheck
    {
        public Dictionary<string, string> stamped;
        public DocumentStore store;
        public List<(string, double, byte[])> pendingGrids;
        public LayoutIndexSnapshot snapshot;
        public List<DocumentTypeSchema> types;

        internal bool IsUnstamped(ConfirmedDocument entry) => !stamped.ContainsKey(entry.DocumentId);

        internal float[] InkGrid(PageResult page) => store.InkGridUnlocked(page, pendingGrids);

        internal string LayoutId(int position) => snapshot.Layouts[position].Id;

        internal LayoutSnapshotEntry LayoutAt(int position) => snapshot.Layouts[position];

        /// <summary>
        /// Recognises each page on its own against the served index. The first page whose
        /// recognised type differs, ignoring case, from its confirmed type yields a message, for
        /// example "Invoice about d1, which is confirmed Receipt". A page with no recognised type
        /// is not a conflict, and if no page conflicts the result is null.
        /// </summary>
        internal string FirstConflict(LayoutIndex served, IEnumerable<(string, string, PageResult)> pages)
        {
            foreach (var (documentId, confirmedType, page) in pages)
            {
                var match = DocumentPipeline.RecogniseLayout(served, [page], types, InkGrid);
                if (match.DocumentType != null && !match.DocumentType.Equals(confirmedType, StringComparison.OrdinalIgnoreCase))
                    return $"{match.DocumentType} about {documentId}, which is confirmed {confirmedType}";
            }
            return null;
        }
    }

    private sealed class LayoutSlotFilter
    {
        public int target;
        public LayoutConflictCheck check;

        /// <summary>
        /// Keeps only slots that are not copies in the target layout. The members argument is not
        /// used.
        /// </summary>
        internal bool IsOriginalSlot(HashSet<string> members, int slot) =>
            !check.snapshot.Layouts[target].IsCopy(slot);
    }

    private sealed class PageInkCache
    {
        public Dictionary<string, PageResult> pages;
        public DocumentStore store;
        public SqliteTransaction transaction;
        public List<(string, double, byte[])> pendingGrids;

        internal bool IsMissing(string id) => !pages.ContainsKey(id);

        /// <summary>
        /// Looks for a cached grid by preview path and skew among rows with zero columns and rows,
        /// within the open transaction. Cached bytes are reinterpreted as 4-byte floats, so 400
        /// bytes give 100 values. On a miss the page is decoded. A null grid is returned without
        /// being queued. Otherwise the bytes are added to pendingGrids, and this method writes
        /// nothing to the table.
        /// </summary>
        internal float[] InkGrid(PageResult candidate)
        {
            var skew = PageInkGrid.SkewOf(candidate);
            using (var command = store._connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = "SELECT grid FROM page_ink_cache WHERE preview_path = $path AND skew = $skew AND columns = 0 AND rows = 0;";
                command.Parameters.AddWithValue("$path", candidate.PreviewPath);
                command.Parameters.AddWithValue("$skew", skew);
                if (command.ExecuteScalar() is byte[] cached)
                {
                    var cachedGrid = new float[cached.Length / 4];
                    Buffer.BlockCopy(cached, 0, cachedGrid, 0, cached.Length);
                    return cachedGrid;
                }
            }
            var grid = PageInkGrid.Read(candidate.PreviewPath, skew);
            if (grid == null)
                return null;
            var bytes = new byte[grid.Length * 4];
            Buffer.BlockCopy(grid, 0, bytes, 0, bytes.Length);
            pendingGrids.Add((candidate.PreviewPath, skew, bytes));
            return grid;
        }
    }

    private sealed class LayoutEvidenceSet
    {
        public Dictionary<string, string> confirmedType;
        public Dictionary<string, LayoutEvidenceDocument> documents;
        public Dictionary<string, PageResult> pageOf;
        public Dictionary<string, HashSet<string>> retiredFields;
        public HashSet<(string, string)> removedFields;

        internal bool IsConfirmed((string, HashSet<string>) member) => confirmedType.ContainsKey(member.Item1);

        /// <summary>
        /// Yields a null document when the id has none. HasPage filters such entries out before
        /// PageNumber and ToAnchor index pageOf.
        /// </summary>
        internal (string, LayoutEvidenceDocument) WithDocument((string, HashSet<string>) member) =>
            (member.Item1, documents.GetValueOrDefault(member.Item1));

        internal bool HasPage((string, LayoutEvidenceDocument) entry) =>
            entry.Item2 is not null && pageOf.ContainsKey(entry.Item1);

        internal int PageNumber((string, LayoutEvidenceDocument) entry) => pageOf[entry.Item1].Number;

        internal (PageResult, string, IReadOnlyList<int>) ToAnchor((string, FieldResult, IReadOnlyList<int>) entry) =>
            (pageOf[entry.Item1], entry.Item2.Value, entry.Item3);
    }

    private sealed class LayoutEvidenceFields
    {
        public Dictionary<string, int> firstPageNumbers;
        public LayoutEvidenceSet evidence;

        /// <summary>
        /// Keeps the fields that TeachesLayoutField admits, telling it whether the value is
        /// non-blank. It requires an entry in firstPageNumbers for every document it sees.
        /// </summary>
        internal IEnumerable<(string, FieldResult, IReadOnlyList<int>)> TeachingFields((string, LayoutEvidenceDocument) entry) =>
            entry.Item2.Fields
                .Where(field => TeachesLayoutField(entry.Item1, entry.Item2.DocumentTypeId, firstPageNumbers[entry.Item1], field.Verified, field.Name, field.FieldId, field.FieldKind, !string.IsNullOrWhiteSpace(field.Value), field.EvidencePageNumber, evidence.retiredFields, evidence.removedFields))
                .Select<FieldResult, (string, FieldResult, IReadOnlyList<int>)>(field => (entry.Item1, field, AnchorLines(evidence.pageOf[entry.Item1], field)));
    }

    private sealed class LayoutReaderStates
    {
        public IReadOnlyList<LayoutReaderModelRow> rows;
        public DocumentStore store;
        public string jobId;
        public Dictionary<string, LayoutReaderTypeVerdict> verdicts;

        /// <summary>
        /// The model in force is the row for this type, matched by name ignoring case, whose hash
        /// and directory equal the served model. Without one, the state reads "base". Earlier
        /// versions are the other rows adopted before it, by ordinal comparison of AdoptedAt. When
        /// nothing is in force, every row is listed.
        /// </summary>
        internal LayoutReaderTypeState StateOf(DocumentTypeSchema schema)
        {
            var typeRows = rows.Where(r => r.DocumentType.Equals(schema.Name, StringComparison.OrdinalIgnoreCase)).ToList();
            var served = store.LayoutReaderModelFor(jobId, schema.Name);
            var inForce = served is null
                ? null
                : typeRows.FirstOrDefault(r => r.ModelSha256 == served.Sha256 && r.ModelDirectory == served.Directory);
            return new LayoutReaderTypeState(
                schema.Name,
                inForce is null ? "base" : "fine-tuned",
                inForce is null ? null : ModelVersionOf(inForce),
                [.. typeRows.Where(r => r != inForce && (inForce is null || string.CompareOrdinal(r.AdoptedAt, inForce.AdoptedAt) < 0)).Select(ModelVersionOf)],
                verdicts.GetValueOrDefault(schema.Name));
        }
    }

    private sealed class ReaderTrainingSplit
    {
        public DocumentStore store;
        public string jobId;
        public HashSet<string> heldBack;

        internal object Describe(ReaderTrainingDocument document) =>
            new { Source = store.DocumentSourceNames(jobId, [document.Id]).FirstOrDefault(), document.Type };

        /// <summary>
        /// IsTraining and IsHeldBack are exact complements over the heldBack ids.
        /// </summary>
        internal bool IsTraining(ReaderTrainingDocument document) => !heldBack.Contains(document.Id);

        internal bool IsHeldBack(ReaderTrainingDocument document) => heldBack.Contains(document.Id);
    }

    private sealed class ConfirmationRefresh
    {
        public bool admittedForceFull;
        public DocumentStore store;
        public string jobId;
        public string confirmationsKey;
        public int documentCount;
        public bool coalesceIfBusy;
        public IDisposable updateActivity;
    }

    private sealed class LayoutReplay
    {
        public Stopwatch timer;
        /// <summary>
        /// ReportPhase measures from this mark and then moves it forward, so each phase's duration
        /// excludes the phases before it.
        /// </summary>
        public long phaseStarted;
        public CancellationToken cancellationToken;
        public DocumentStore store;
        public List<(string, string, PageResult, bool, string)> held;
        public List<(string, string, PageResult, bool, string)> pages;
        public InheritedLayouts inherited;
        public LayoutTuning bars;
        public LayoutFingerprint.PreparedMarks preparedMarks;
        public int pairLanes;
        public Dictionary<string, float[]> gridOf;
        public List<DocumentTypeSchema> types;
        /// <summary>
        /// Incremented with Interlocked so that folds running concurrently count correctly.
        /// </summary>
        public int completedFolds;
        public string jobId;
        public int replays;
        /// <summary>
        /// One slot per held page, at the same index as in held.
        /// </summary>
        public string[] answers;

        /// <summary>
        /// Writes a tagged line to standard error. For example, with phaseStarted at 1200 and the
        /// clock at 1500, it reports duration_ms=300 and elapsed_ms=1500.
        /// </summary>
        internal void ReportPhase(string phase, int count)
        {
            var now = timer.ElapsedMilliseconds;
            Console.Error.WriteLine($"@@LAYOUT-REPLAY-PHASE@@ phase={phase} count={count} duration_ms={now - phaseStarted} elapsed_ms={now}");
            phaseStarted = now;
        }

        internal string ReplayFold(int targetIndex)
        {
            var fold = new ReplayFold { replay = this };
            // Cancellation is checked on both sides of the test hook, so a cancellation raised
            // inside the hook stops the fold before any work.
            cancellationToken.ThrowIfCancellationRequested();
            var foldTimer = Stopwatch.StartNew();
            store.BeforeLayoutReplayFoldForTests?.Invoke(targetIndex);
            cancellationToken.ThrowIfCancellationRequested();
            fold.target = held[targetIndex];
            // Training draws from pages, not held, and drops every page whose id equals the
            // target's.
            var remaining = pages.Where(fold.IsTraining).ToList();
            fold.confirmedType = new Dictionary<string, string>(StringComparer.Ordinal);
            // Only confirmed pages with a non-blank type teach. A repeated id keeps the last type
            // seen.
            foreach (var page in remaining)
            {
                if (page.Item4 && !string.IsNullOrWhiteSpace(page.Item2))
                    fold.confirmedType[page.Item1] = page.Item2;
            }

            string answer = null;
            // With no confirmed pages and nothing inherited, recognition is skipped and the fold
            // answers null.
            if (fold.confirmedType.Count > 0 || inherited is not null)
            {
                var credit = new ReplayFoldCredit { fold = fold };
                // Learning is skipped when nothing is confirmed, leaving only inherited layouts to
                // match against.
                IReadOnlyList<LayoutFingerprint.LearnedLayout> learned = fold.confirmedType.Count <= 0
                    ? Array.Empty<LayoutFingerprint.LearnedLayout>()
                    : LayoutFingerprint.Learn(
                        [.. remaining.Select(page => (page.Item1, page.Item2, page.Item3))],
                        fold.confirmedType.Keys,
                        fold.confirmedType.Keys,
                        bars,
                        out _,
                        out _,
                        preparedMarks,
                        pairLanes,
                        cancellationToken);
                // Maps learned layout ids to the inherited layouts they corroborate. ToEntry reads
                // this map.
                credit.replayCredits = CreditsToInherited(
                    learned,
                    fold.confirmedType,
                    remaining.ToDictionary(page => page.Item1, page => page.Item3, StringComparer.Ordinal),
                    gridOf,
                    inherited,
                    bars);
                var layouts = learned.Select(credit.ToEntry).ToList();
                var inkOf = new Dictionary<string, List<float[]>>(StringComparer.Ordinal);
                // A layout keeps ink only when InkIsUsable accepts the number of decoded grids
                // relative to its member count. Members without a grid are dropped by OfType.
                foreach (var layout in learned)
                {
                    var grids = layout.Members.Select(GridOf).OfType<float[]>().ToList();
                    if (InkIsUsable(grids.Count, layout.Members.Count))
                        inkOf[layout.Id] = grids;
                }
                var snapshot = new LayoutIndexSnapshot(layouts, inkOf, null, null, 0d, 0d, bars, null, null);
                // The held page is recognised alone, and a null match gives a null answer.
                answer = DocumentPipeline.RecogniseLayout(IndexFrom(WithInherited(snapshot, inherited)), [fold.target.Item3], types, fold.InkOf)?.DocumentType;
            }

            cancellationToken.ThrowIfCancellationRequested();
            var completed = Interlocked.Increment(ref completedFolds);
            // Each fold overwrites the job's progress entry with the latest completed count.
            store._layoutReplayProgress[jobId] = new LayoutReplayProgress(replays, completed, held.Count, DateTimeOffset.UtcNow);
            EngineLog.Write($"Layout replay fold completed count={completed} total={held.Count} duration_ms={foldTimer.ElapsedMilliseconds}");
            return answer;
        }

        internal float[] GridOf((string, HashSet<string>) member) => gridOf.GetValueOrDefault(member.Item1);

        internal void Answer(int index)
        {
            // Each call writes a distinct index, so concurrent folds never write the same slot.
            answers[index] = ReplayFold(index);
        }

        internal bool HasGrid((string, string, PageResult, bool, string) target) => gridOf.ContainsKey(target.Item1);
    }

    /// <summary>One leave-one-out fold of the layout replay: the held page and the confirmed types
    /// of the pages it learns from.</summary>
    private sealed class ReplayFold
    {
        public LayoutReplay replay = null!;
        /// <summary>
        /// Set before IsTraining or InkOf runs, since both read its id.
        /// </summary>
        public (string, string, PageResult, bool, string) target;
        public Dictionary<string, string> confirmedType = null!;

        // Every page but the held one teaches the fold.
        internal bool IsTraining((string, string, PageResult, bool, string) page) =>
            !string.Equals(page.Item1, target.Item1, StringComparison.Ordinal);

        // The held page is matched on its own decoded ink.
        internal float[] InkOf(PageResult page) => replay.gridOf.GetValueOrDefault(target.Item1)!;
    }

    /// <summary>A fold's learned layouts as index entries, each crediting the inherited layout its
    /// members corroborate.</summary>
    private sealed class ReplayFoldCredit
    {
        public ReplayFold fold = null!;
        /// <summary>
        /// Keyed by learned layout id. A layout with no credit gets null.
        /// </summary>
        public Dictionary<string, string> replayCredits = null!;

        /// <summary>
        /// A member without a confirmed type is recorded as an empty string. Copies are sorted
        /// ordinally, and an empty or missing set becomes null.
        /// </summary>
        internal LayoutSnapshotEntry ToEntry(LayoutFingerprint.LearnedLayout layout) => new(
            layout.Id,
            layout.DocumentType,
            [.. layout.Members.Select(member => fold.confirmedType.GetValueOrDefault(member.DocumentId, ""))],
            [.. layout.Members.Select(member => member.Marks.ToList())],
            [.. layout.Members.Select(member => member.DocumentId)],
            layout.Split?.Family,
            layout.Split?.Marks.ToList(),
            layout.Naming?.Marks.ToList(),
            layout.Naming?.HasContrast,
            replayCredits.GetValueOrDefault(layout.Id),
            layout.Copies is { Count: > 0 } copies ? [.. copies.Order(StringComparer.Ordinal)] : null);
    }
}
