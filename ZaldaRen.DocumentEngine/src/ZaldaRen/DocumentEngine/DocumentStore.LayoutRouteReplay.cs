/*
 * Reads a tuner's saved progress from a folder's state.json, decides whether a job's cached layout
 * search must be redone in full, and runs layout index rebuilds on a background loop. Each rebuild
 * holds an update activity until its last pass ends and goes on looping only while newer
 * confirmations are owed. The replay scores the layout route by leave-one-out: each held target
 * page is matched against layouts learned from every other page, and the answers are tallied into
 * counts, rates and a per-type table. Cached ink grids are read from and written to SQLite under
 * the engine guard, while the learning itself runs outside it.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Buffers.Binary;
using System.Text.Encodings.Web;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    // One value of the reader's saved state, or null when it is missing or of another kind.
    private static string? ReaderStateString(System.Text.Json.JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == System.Text.Json.JsonValueKind.String
            ? value.GetString() : null;
    /// <summary>
    /// A number that is not a whole value in Int32 range, such as 3.5 or 1e12, reads as null rather
    /// than being truncated.
    /// </summary>
    private static int? ReaderStateInt(System.Text.Json.JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == System.Text.Json.JsonValueKind.Number
            && value.TryGetInt32(out var number) ? number : null;
    /// <summary>
    /// Any JSON number is accepted here, integral or not.
    /// </summary>
    private static double? ReaderStateDouble(System.Text.Json.JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == System.Text.Json.JsonValueKind.Number
            ? value.GetDouble() : null;

    /// <summary>
    /// Yields null when the file is missing, its root is not an object, or reading or parsing fails
    /// with an IO, JSON or access error; a valid object with no frames still yields a state with an
    /// empty frame list.
    /// </summary>
    internal static LayoutReaderResumeState ReadLayoutReaderResume(string folder)
    {
        string path = System.IO.Path.Combine(folder, "state.json");
        if (!System.IO.File.Exists(path))
        {
            return null;
        }
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(System.IO.File.ReadAllText(path));
            System.Text.Json.JsonElement root = document.RootElement;
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object)
            {
                return null;
            }

            var frames = new List<LayoutReaderValidationPoint>();
            // A missing or non-array "frames" value leaves the list empty and the scalar fields
            // are still read.
            if (root.TryGetProperty("frames", out System.Text.Json.JsonElement frameValues)
                && frameValues.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                foreach (System.Text.Json.JsonElement frame in frameValues.EnumerateArray())
                {
                    // Each frame is turned back into one JSON line so the tuner's line parser can
                    // read it; a frame with no "kind" text anywhere gets an eval kind spliced in
                    // after its opening brace, so {"step":3} becomes {"kind":"eval","step":3}.
                    string line = System.Text.Json.JsonSerializer.Serialize(frame);
                    if (!line.Contains("\"kind\"", StringComparison.Ordinal))
                    {
                        line = "{\"kind\":\"eval\"," + line[1..];
                    }
                    ReaderEvaluation evaluation = LayoutReaderTuner.Evaluation(line);
                    // Frames the tuner cannot read as an evaluation are dropped instead of failing
                    // the whole state.
                    if (evaluation is not null)
                    {
                        // The score is rounded to four places, so 0.83456 is stored as 0.8346, and
                        // each type's hits and scored counts are copied into a tally.
                        frames.Add(new LayoutReaderValidationPoint(
                            evaluation.Step, evaluation.Epochs, evaluation.Seconds,
                            Math.Round(evaluation.Score, 4),
                            evaluation.Types.ToDictionary(pair => pair.Key, pair => new LayoutReaderValidationTally(pair.Value.Hits, pair.Value.Scored))));
                    }
                }
            }

            // A blank or whitespace-only phase is stored as null, the same as a missing one;
            // stoppedBy below follows the same rule.
            string phase = string.IsNullOrWhiteSpace(ReaderStateString(root, "phase"))
                ? null
                : ReaderStateString(root, "phase");
            int? step = ReaderStateInt(root, "step");
            int? bestStep = ReaderStateInt(root, "bestStep");
            string stoppedBy = string.IsNullOrWhiteSpace(ReaderStateString(root, "stoppedBy"))
                ? null
                : ReaderStateString(root, "stoppedBy");
            double? seconds = ReaderStateDouble(root, "seconds");
            double? searchSeconds = ReaderStateDouble(root, "searchSeconds");
            // The file's last write time is given in the round-trip "O" format with the invariant
            // culture, so it parses back exactly.
            return new LayoutReaderResumeState(
                phase, step, bestStep, stoppedBy, seconds, searchSeconds, frames,
                System.IO.File.GetLastWriteTimeUtc(path).ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        }
        catch (Exception exception) when (exception is System.IO.IOException or System.Text.Json.JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// A search is owed whenever the cached tuning differs from the job's current tuning; with
    /// matching tuning, a row in "full" mode is never owed, and any other row is owed when its
    /// full-build time is missing or unparseable or older than FullRebuildOwedAfter.
    /// </summary>
    private bool FullSearchIsOwed(
        string jobId,
        LayoutCacheHeader row,
        LayoutTuning cachedTuning)
    {
        if (!CachedLayoutTuningIsCurrent(jobId, cachedTuning))
        {
            return true;
        }
        return !string.Equals(row.Mode, "full", StringComparison.Ordinal)
            && (!DateTimeOffset.TryParse(
                    row.FullBuiltAt,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind,
                    out DateTimeOffset fullBuiltAt)
                || DateTimeOffset.UtcNow - fullBuiltAt > FullRebuildOwedAfter);
    }

    /// <summary>
    /// Compares the cached tuning with == against the tuning the job would use now.
    /// </summary>
    private bool CachedLayoutTuningIsCurrent(string jobId, LayoutTuning cachedTuning) =>
        cachedTuning == LayoutTuningFor(jobId);

    /// <summary>
    /// When update preparation is held the request is dropped without error. The activity entered
    /// here belongs to the background task once a rebuild starts; otherwise it is disposed here.
    /// </summary>
    private void QueueLayoutIndexRebuild(
        string jobId,
        string confirmationsKey,
        int documentCount,
        bool forceFull = false,
        bool coalesceIfBusy = false)
    {
        IDisposable updateActivity;
        try
        {
            updateActivity = JobOperations?.EnterUpdateActivity();
        }
        catch (UpdatePreparationHeldException)
        {
            return;
        }

        // Stays false if the queue attempt declines or throws, which is what hands disposal to the
        // finally block.
        bool started = false;
        try
        {
            started = TryQueueLayoutIndexRebuild(
                jobId,
                confirmationsKey,
                documentCount,
                forceFull,
                coalesceIfBusy,
                updateActivity);
        }
        finally
        {
            if (!started)
            {
                updateActivity?.Dispose();
            }
        }
    }

    // How long a queued rebuild waits before each pass, so confirmations arriving together are learned once.
    private const int LayoutThinkMilliseconds = 250;

    /// <summary>
    /// When coalescing, the job's current learning generation is read under the guard and handed to
    /// the rebuild slot so it can judge whether a running pass already covers it. Once admitted,
    /// the task waits, captures the learning state, builds, publishes, and then asks the slot
    /// whether newer work is owed before looping.
    /// </summary>
    private bool TryQueueLayoutIndexRebuild(
        string jobId,
        string confirmationsKey,
        int documentCount,
        bool forceFull,
        bool coalesceIfBusy,
        IDisposable updateActivity)
    {
        // Zero is passed as the generation when not coalescing.
        long generation = 0;
        if (coalesceIfBusy)
        {
            using Guard stateGuard = Enter(nameof(TryQueueLayoutIndexRebuild));
            generation = ReadLayoutLearningStateUnlocked(jobId, null).Generation;
        }
        if (!_layoutRebuilds.TryBegin(jobId, forceFull, out bool admittedForceFull, coalesceIfBusy, generation))
        {
            return false;
        }

        try
        {
            System.Threading.Tasks.Task.Run(async () =>
            {
                var released = false;
                try
                {
                    while (true)
                    {
                        // The wait comes before every pass, the first included.
                        await System.Threading.Tasks.Task
                            .Delay(TimeSpan.FromMilliseconds(LayoutThinkMilliseconds))
                            .ConfigureAwait(false);
                        LayoutLearningState capture;
                        // Only the state capture holds the guard; building and absorbing run
                        // without it.
                        using (Enter(nameof(TryQueueLayoutIndexRebuild) + "#background"))
                            capture = ReadLayoutLearningStateUnlocked(jobId, null);
                        // The generation seen before building; confirmations that arrive during
                        // the pass raise it, so ContinueIfOwed can tell that more work is owed.
                        var through = capture.Generation;
                        // A pass that need not be full first tries to absorb the new confirmations,
                        // as RebuildLayoutIndexNow does; the whole job is learned when it cannot.
                        // Like it, the pass then publishes the generations it caught up.
                        if (admittedForceFull || TryAbsorbConfirmations(jobId) is null)
                            BuildLayoutIndexNow(jobId, confirmationsKey, documentCount);
                        PublishLayoutLearningState(jobId, capture, capture.MembershipDue, capture.MembershipDue || capture.MapsDue);
                        // Another pass runs only while newer work is owed; declining releases the slot.
                        if (!_layoutRebuilds.ContinueIfOwed(jobId, through, out admittedForceFull))
                        {
                            released = true;
                            break;
                        }
                    }
                }
                catch (Exception exception)
                {
                    EngineLog.Write($"inference: layout build failed for {EngineLogTerm.Word(jobId)}: {EngineLogTerm.Kind(exception)}");
                }
                finally
                {
                    // The slot is abandoned only when the loop ended through an exception, since a
                    // declined continuation has already released it.
                    if (!released) _layoutRebuilds.Abandon(jobId);
                    // The update activity is disposed once when the task ends, however it ends.
                    updateActivity.Dispose();
                }
            });
            // True means the task was scheduled; its outcome reaches only the log, never the
            // caller.
            return true;
        }
        catch
        {
            // If scheduling itself fails the slot is freed and the caller, seeing no start,
            // disposes the activity.
            _layoutRebuilds.Abandon(jobId);
            throw;
        }
    }

    /// <summary>
    /// Labels the report "incremental" and fills it with the elapsed time and the absorb outcome's
    /// counts.
    /// </summary>
    private static LayoutIndexBuildReport IncrementalReport(
        Stopwatch timer,
        AbsorbOutcome absorbed,
        string note) =>
        new("incremental", timer.ElapsedMilliseconds, absorbed.Layouts, absorbed.Joined,
            absorbed.Answered, absorbed.Deferred, absorbed.Confirmations, absorbed.VerifyMilliseconds,
            note);

    /// <summary>
    /// Only one replay per job runs at a time; a second call returns at once with an all-zero
    /// report carrying a message instead of waiting. A null candidate replays the job's current
    /// tuning.
    /// </summary>
    public LayoutReplayReport ReplayLayoutRoute(
        string jobId,
        LayoutTuning candidate = null,
        CancellationToken cancellationToken = default,
        bool includeLegacyCandidates = false)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!_layoutReplaysInFlight.TryAdd(jobId, 0))
        {
            return new LayoutReplayReport(
                0, 0, 0, 0, 0, 0, 0, 0, 0, Array.Empty<LayoutReplayKind>(), Array.Empty<string>(),
                0, 0, 0, null, "a replay of this job is already running");
        }
        try
        {
            return ReplayLayoutRouteCore(
                jobId, candidate ?? LayoutTuningFor(jobId), cancellationToken, includeLegacyCandidates);
        }
        finally
        {
            // The slot is removed even after cancellation or failure, so a later replay of the job
            // can run.
            _layoutReplaysInFlight.TryRemove(jobId, out _);
        }
    }

    internal Action<string> LayoutPublishedForTests { get; set; }
    internal Action<string> BeforeLayoutRebuildStepForTests { get; set; }
    /// <summary>
    /// Reports whether the job's layout learning has caught up with its confirmations.
    /// </summary>
    internal bool LayoutLearningCaughtUpForTests(string jobId) =>
        ReadLayoutLearningState(jobId).IsCaughtUp;

    /// <summary>Test seam that overrides the hardware-fit decision for the held-out fold lanes; production leaves it null.</summary>
    internal int? LayoutReplayFoldLanesForTests { get; set; }

    /// <summary>
    /// Called with the fold index at the start of each held-out fold, before its cancellation
    /// check.
    /// </summary>
    internal Action<int> BeforeLayoutReplayFoldForTests { set; get; }
    /// <summary>
    /// Picks 1..4 held-out fold lanes: no more than half the CPU budget, the number of
    /// targets, and a quarter of the available memory divided by one lane's estimate.
    /// </summary>
    internal static int PlanLayoutReplayFoldLanes(
        int pageCount,
        int targetCount,
        int cpuBudget,
        long availableMemoryBytes,
        long markCount)
    {
        // Held-out fold memory is dominated by pairwise pages in a target's graph, with
        // a 1 GiB floor per lane.
        int safePageCount = Math.Max(0, pageCount);
        // One lane's estimate in bytes is 2·pages² + 128·marks + 4096·pages, raised to 1 GiB;
        // 10,000 pages with 1,000,000 marks give about 369 MB, so the 1 GiB floor applies.
        double markOnlyBudget = Math.Max(
            1_073_741_824d,
            (2d * safePageCount * safePageCount)
                + (Math.Max(0L, markCount) * 128d)
                + (safePageCount * 4096d));
        // Lanes are the smallest of half the CPU budget (at least one, at most four), the target
        // count, and a quarter of available memory over one lane's estimate, truncated and capped
        // at four; with 16 CPUs, 50 targets and 8 GiB free, 8 GiB/4 over 1 GiB gives 2 lanes, and
        // a memory share of 0 still yields 1.
        return Math.Max(1, Math.Min(
            Math.Min(4, Math.Max(1, cpuBudget / 2)),
            Math.Min(
                Math.Max(1, targetCount),
                (int)Math.Min(4d, Math.Max(0L, availableMemoryBytes) / 4L / markOnlyBudget))));
    }

    /// <summary>
    /// Takes a snapshot, reads cached ink, caps the held targets at 200, learns once from the whole
    /// corpus for a layout count, fills in missing ink for held pages, then runs one leave-one-out
    /// fold per held page and tallies the answers against the confirmed types.
    /// </summary>
    private LayoutReplayReport ReplayLayoutRouteCore(
        string jobId,
        LayoutTuning bars,
        CancellationToken cancellationToken,
        bool includeLegacyCandidates = false)
    {
        var timer = Stopwatch.StartNew();
        // The end of the last logged phase, so Phase can log each phase's own duration.
        long phaseStarted = 0;
        // The snapshot is taken without waiting for engine work; every heavy phase then
        // runs outside SQLite's serialization point.
        List<(string PreviewPath, string Type, PageResult Verdict, bool IsTarget, string GridKey)> pages
            = FirstPagesWithVerdictOfUnlocked(jobId, includeLegacyCandidates);
        var types = ConfiguredTypes(jobId);
        cancellationToken.ThrowIfCancellationRequested();
        Phase("read-snapshot", pages.Count);

        // Marks are prepared once from every page's verdict and shared by every learn call below,
        // the parallel folds included.
        var preparedMarks = new LayoutFingerprint.PreparedMarks(pages.Select(page => page.Verdict), bars.Marks);
        Phase("prepare-marks", pages.Count);
        InheritedLayouts? inherited;
        // Inherited layouts are read under the guard, which is released before any heavy work.
        using (Guard inheritanceGuard = Enter(nameof(ReplayLayoutRouteCore)))
        {
            inherited = InheritedLayoutsOf(jobId, null);
        }
        var gridOf = new Dictionary<string, float[]>(StringComparer.Ordinal);
        // Only cache hits are kept here; held pages still without a grid are computed later.
        foreach ((string previewPath, _, PageResult verdict, _, _) in pages)
        {
            cancellationToken.ThrowIfCancellationRequested();
            float[]? cached = InkGridFromCacheOnly(verdict);
            if (cached is not null)
            {
                gridOf[previewPath] = cached;
            }
        }
        // Learnable pages are targets whose confirmed type is non-blank and is not a non-answer
        // type.
        List<(string PreviewPath, string Type, PageResult Verdict, bool IsTarget, string GridKey)> learn = pages
            .Where(page => page.IsTarget && !string.IsNullOrWhiteSpace(page.Type)
                && !IsNonAnswerTypeName(page.Type))
            .ToList();
        // Only the first 200 learnable pages in snapshot order are held out; 350 learnable pages
        // give 150 excluded.
        int heldOutExcluded = learn.Count > 200 ? learn.Count - 200 : 0;
        List<(string PreviewPath, string Type, PageResult Verdict, bool IsTarget, string GridKey)> held =
            learn.Count > 200
                ? learn.Take(200).ToList()
                : learn;
        // Without inherited layouts, every page not held out loses its words and lines. The
        // prepared marks are rebound before the verdict is replaced so they follow the stripped
        // page. Each list element is a value tuple, so it is copied, changed and stored back.
        if (inherited is null)
        {
            // Without inherited layouts, pages outside the held targets keep no words or lines.
            HashSet<string> targets = held
                .Select(target => target.PreviewPath)
                .ToHashSet(StringComparer.Ordinal);
            for (int index = 0; index < pages.Count; index++)
            {
                if (!targets.Contains(pages[index].PreviewPath))
                {
                    PageResult stripped = pages[index].Verdict with
                    {
                        Words = Array.Empty<OcrWord>(),
                        Lines = Array.Empty<OcrLine>()
                    };
                    preparedMarks.Rebind(pages[index].Verdict, stripped);
                    var page = pages[index];
                    page.Verdict = stripped;
                    pages[index] = page;
                }
            }
            // Rebuilt from the stripped pages, still uncapped, so the labels cover every learnable
            // target and not only the held ones.
            learn = pages
                .Where(page => page.IsTarget && !string.IsNullOrWhiteSpace(page.Type)
                    && !IsNonAnswerTypeName(page.Type))
                .ToList();
        }
        Phase("read-ink-cache", pages.Count);
        Dictionary<string, string> labels = learn.ToDictionary(
            page => page.PreviewPath, page => page.Type, StringComparer.Ordinal);
        // The count of layouts learned from the whole corpus with every label, used only in the
        // report; zero when nothing is labelled.
        int foldLayouts = labels.Count == 0
            ? 0
            : LayoutFingerprint.Learn(
                pages.Select(page => (page.PreviewPath, page.Type, page.Verdict)).ToList(),
                labels.Keys, labels.Keys, bars, out _, out _, preparedMarks, null,
                cancellationToken).Count;
        Phase("full-corpus-learn", pages.Count);

        cancellationToken.ThrowIfCancellationRequested();
        // Grids computed below are gathered here so they can be saved in one guarded batch.
        var missingInk = new List<(string GridKey, double Skew, byte[] Grid)>();
        foreach ((string previewPath, string _, PageResult verdict, bool _, string _) in held)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!gridOf.ContainsKey(previewPath))
            {
                float[]? fresh = InkGridUnlocked(verdict, missingInk);
                if (fresh is not null)
                {
                    gridOf[previewPath] = fresh;
                }
            }
        }
        if (missingInk.Count > 0)
        {
            using (Guard persistGuard = Enter(nameof(ReplayLayoutRouteCore)))
            {
                PersistInkGridsForJob(jobId, missingInk);
            }
        }
        Phase("prepare-target-ink", held.Count);

        int matched = 0, mismatched = 0, abstained = 0;
        var confusion = new Dictionary<string, (int Total, int Right, int Wrong, int Abstained)>(StringComparer.OrdinalIgnoreCase);
        var misses = new List<string>();
        var rightProfiles = new List<string>();
        ResourceBudget replayMemory = ResourceBudget.Detect();
        GCMemoryInfo gcMemory = GC.GetGCMemoryInfo();
        // Free memory is the smaller of the detected budget and the GC's total available memory
        // less its current load, floored at zero.
        long availableMemory = Math.Max(0L, Math.Min(
            replayMemory.AvailableMemoryBytes,
            gcMemory.TotalAvailableMemoryBytes - gcMemory.MemoryLoadBytes));
        int foldLanes = PlanLayoutReplayFoldLanes(
            pages.Count,
            held.Count,
            replayMemory.CpuBudget,
            availableMemory,
            preparedMarks.MarkCount);
        // A test override is clamped to 1..4 lanes.
        if (LayoutReplayFoldLanesForTests is { } lanes)
        {
            foldLanes = Math.Clamp(lanes, 1, 4);
        }
        // The CPU budget is split across fold lanes for pair work; 16 CPUs and 2 fold lanes give 8
        // pair lanes each.
        int pairLanes = Math.Max(1, replayMemory.CpuBudget / foldLanes);
        int completedFolds = 0;
        EngineLog.Write($"Layout replay folds starting count={held.Count} fold_lanes={foldLanes} " +
            $"pair_lanes={pairLanes}");
        // The ?? applies to the whole sum, so a job with no progress entry starts at 1 and one
        // whose last replay was 3 gets 4.
        int replayOrdinal = 1 + _layoutReplayProgress.GetValueOrDefault(jobId)?.Replays ?? 1;
        _layoutReplayProgress[jobId] = new LayoutReplayProgress(replayOrdinal, 0, held.Count, DateTimeOffset.UtcNow);
        // Each fold writes only its own slot, so parallel folds never share a write and tallying
        // keeps held order.
        string[] answers = new string[held.Count];
        Parallel.For(0, held.Count, new ParallelOptions
        {
            MaxDegreeOfParallelism = foldLanes,
            CancellationToken = cancellationToken
        }, index =>
        {
            (string previewPath, _, PageResult heldPage, bool _, string _) = held[index];
            BeforeLayoutReplayFoldForTests?.Invoke(index);
            cancellationToken.ThrowIfCancellationRequested();
            // Leave-one-out: the held page's label is removed and its frame is left out of
            // training, so it cannot match a layout it helped build.
            Dictionary<string, string> trainingLabels = new(labels, StringComparer.Ordinal);
            trainingLabels.Remove(previewPath);
            IReadOnlyList<(string PreviewPath, string Type, PageResult Verdict)> trainingFrames =
                pages.Where(page => !string.Equals(
                        page.PreviewPath, previewPath, StringComparison.Ordinal))
                    .Select(page => (page.PreviewPath, page.Type, page.Verdict))
                    .ToList();
            // Each fold learns its layouts afresh with its share of pair lanes.
            IReadOnlyList<LayoutFingerprint.LearnedLayout> foldDecoys = LayoutFingerprint.Learn(
                trainingFrames, trainingLabels.Keys, trainingLabels.Keys, bars,
                out _, out _, preparedMarks, pairLanes, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            // The held page is matched against an index of this fold's layouts alone, each named by
            // its members' confirmed types, under the bars being replayed.
            var foldIndex = new LayoutIndex(
                [.. foldDecoys.Select(layout => (layout.Id, layout.DocumentType ?? "",
                    (IReadOnlyList<string>)[.. layout.Members
                        .Select(member => trainingLabels.GetValueOrDefault(member.DocumentId)).OfType<string>()],
                    (IReadOnlyList<HashSet<string>>)[.. layout.Members.Select(member => member.Marks)]))],
                foldDecoys.Where(layout => layout.Split is not null)
                    .ToDictionary(layout => layout.Id, layout => layout.Split!, StringComparer.Ordinal),
                foldDecoys.Where(layout => layout.Naming is not null)
                    .ToDictionary(layout => layout.Id, layout => layout.Naming!, StringComparer.Ordinal),
                bars);
            // No matched layout means the fold abstains, recorded as a null answer.
            var heldMatch = foldIndex.Match(heldPage);
            answers[index] = heldMatch.LayoutId is null ? null! : heldMatch.DocumentType;
            // The completed count is raised atomically because folds finish on several threads.
            Interlocked.Increment(ref completedFolds);
            _layoutReplayProgress[jobId] = new LayoutReplayProgress(replayOrdinal, completedFolds, held.Count, DateTimeOffset.UtcNow);
        });
        cancellationToken.ThrowIfCancellationRequested();
        Phase("heldout-learn-and-match", held.Count);

        for (int index = 0; index < held.Count; index++)
        {
            var target = held[index];
            string answer = answers[index];
            // Types are tallied case-insensitively; a new type starts from a zeroed tuple, which
            // is a copy and is written back after the update.
            var current = confusion.GetValueOrDefault(target.Type);
            current.Total++;
            if (answer is null)
            {
                abstained++;
                current.Abstained++;
            }
            else if (answer.Equals(target.Type, StringComparison.OrdinalIgnoreCase))
            {
                matched++;
                current.Right++;
                rightProfiles.Add(target.PreviewPath);
            }
            else
            {
                mismatched++;
                current.Wrong++;
                // At most 12 miss lines are kept, though every miss is counted.
                if (misses.Count < 12)
                {
                    // Miss ids are cut to 8 characters, or 19 for legacy paths,
                    // and never past the path's length.
                    string id = target.PreviewPath[..Math.Min(
                        target.PreviewPath.StartsWith("legacy:", StringComparison.Ordinal) ? 19 : 8,
                        target.PreviewPath.Length)];
                    misses.Add($"{id}: confirmed {target.Type}, the shape said {answer}");
                }
            }
            confusion[target.Type] = current;
        }

        // Answered is precision over attempts, coverage is attempts over held pages, and each
        // wrong answer costs four right ones; 150 right, 10 wrong and 40 abstained of 200 give
        // 0.9375, 0.8 and 0.55.
        int attempted = matched + mismatched;
        int backwardHeldOut = held.Count;
        double answered = attempted == 0 ? 0 : (double)matched / attempted;
        double coverage = backwardHeldOut == 0 ? 0 : (double)attempted / held.Count;
        double score = backwardHeldOut == 0 ? 0 : (matched - mismatched * 4d) / held.Count;
        long totalMilliseconds = timer.ElapsedMilliseconds;
        var kinds = new List<LayoutReplayKind>();
        // Kinds are listed by type name, ignoring case.
        kinds.AddRange(confusion
            .OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
            .Select(pair => new LayoutReplayKind(
                pair.Key, pair.Value.Total, pair.Value.Right, pair.Value.Wrong, pair.Value.Abstained)));
        return new LayoutReplayReport(
            backwardHeldOut, heldOutExcluded, matched, mismatched, abstained, answered,
            coverage, score, totalMilliseconds, new List<LayoutReplayKind>(kinds), misses,
            held.Count(page => page.IsTarget
                && IsNonAnswerTypeName(page.Type)
                && pages.IndexOf(page) < 200), inherited?.Entries.Count ?? 0,
            foldLayouts, rightProfiles, null);

        // Logs the time since the previous phase and the total so far, then moves the phase marker
        // to now.
        void Phase(string name, int count)
        {
            long now = timer.ElapsedMilliseconds;
            EngineLog.Write($"LayoutReplay: {EngineLogTerm.Word(name)} ms={now - phaseStarted} now_ms={now} count={count}");
            phaseStarted = now;
        }
    }
    // ---- layout route persistence (the frame-layout fingerprint) --------

    /// <summary>
    /// Reads a page's ink grid from the cache only, keyed by preview path and skew; null
    /// when nothing is stored.
    /// </summary>
    private float[]? InkGridFromCacheOnly(PageResult page)
    {
        // Rows are keyed by preview path and exact skew, and only rows whose columns and rows are
        // both zero are read.
        double skew = PageInkGrid.SkewOf(page);
        using (Guard readGuard = EnterRead())
        {
            using var command = _readConnection.CreateCommand();
            command.CommandText =
                "SELECT grid FROM page_ink_cache WHERE preview_path = $path " +
                "AND skew = $skew AND columns = 0 AND rows = 0;";
            command.Parameters.AddWithValue("$path", page.PreviewPath);
            command.Parameters.AddWithValue("$skew", skew);
            // No row, or a value that is not a blob, counts as not cached.
            if (command.ExecuteScalar() is not byte[] blob)
            {
                return null;
            }
            // The blob's bytes are copied directly into floats, four bytes each, in the machine's
            // byte order.
            var fresh = new float[blob.Length / sizeof(float)];
            Buffer.BlockCopy(blob, 0, fresh, 0, blob.Length);
            return fresh;
        }
    }
}
