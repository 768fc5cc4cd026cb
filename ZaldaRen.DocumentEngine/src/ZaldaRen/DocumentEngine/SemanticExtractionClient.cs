/*
 * Finds where documents begin in a batch of scanned pages by asking a model about overlapping page
 * windows, then settles each page by vote. PlanBoundaryWindows cuts the pages into windows.
 * ReadBoundaryStreamAsync reads them one at a time or through a dispatcher, keeping each answer in
 * a slot indexed by window. CollectBoundaryVotes then turns those answers into per-page ballots,
 * ResolveDisputedPagesAsync asks again about contested pages, and MergeBoundaryVotes picks one
 * decision per page. Each window goes either to a host-supplied boundary reader, when
 * _understanding is set, or to the local runtime after its warmup and under a runtime gate.
 * Page-image fingerprints and token counts follow the same host-or-local split.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using ZaldaRen.SemanticReader;
using SkiaSharp;
namespace ZaldaRen.DocumentEngine;

internal sealed partial class SemanticExtractionClient : IDisposable
{
    /// <summary>
    /// Number of pages each window shares with the next one. PlanBoundaryWindows steps forward by
    /// the window's length minus this overlap, but always by at least one page.
    /// </summary>
    internal const int BoundaryWindowOverlap = 2;
    public static readonly TimeSpan BoundaryWindowTimeout;
    private const double LineItemEvidenceShareOfSlot = 0.33;
    /// <summary>
    /// Wording that asks for complete JSON and keeps every evidenceText short.
    /// </summary>
    private const string RetryWording = "\nThe previous response was malformed or truncated. Return complete valid JSON and keep every evidenceText as short as possible.";
    internal const int PageImageTokenCeiling = 1792;
    internal const int ImageAskReplyReserveTokens = 1024;
    /// <summary>
    /// Lower-case currency codes. The set uses the default case-sensitive string comparer, so a
    /// code must be lower-cased before it is looked up here.
    /// </summary>
    private static readonly HashSet<string> LabelCurrencyCodes = ["usd", "eur", "gbp", "chf", "cad", "aud", "nzd", "jpy", "cny", "inr", "sek", "nok", "dkk", "pln", "czk", "mxn", "brl", "zar"];
    private const int BoundaryPageTextChars = 900;
    /// <summary>
    /// Reason phrases for a page that starts a new document; ContinueReasons below holds the
    /// phrases for a page that carries on the current one.
    /// </summary>
    internal static readonly string[] StartReasons = ["new document heading", "new document number", "new sender or recipient", "page numbering restarts"];
    internal static readonly string[] ContinueReasons = ["same document continues", "page numbering continues", "table continues", "closing or signature page"];
    internal const int LineItemAnswerBound = 96;
    internal const double UncalibratedTypeConfidence = 0.5;
    private const int PartiesPageCharacters = 3000;
    private int _finiteOcrExclusive;
    private volatile Exception _finiteOcrOwnershipFailure;
    private Process _finiteOcrUnconfirmedChild;
    private int _finiteOcrUnconfirmedChildId;
    private DateTime? _finiteOcrUnconfirmedChildStarted;
    private Process _childStoppedByEngine;
    internal const string ModelFileName = "Qwen3.5-4B-Q4_K_M.gguf";
    internal const string MmprojFileName = "Qwen3.5-4B-mmproj-F16.gguf";
    private const string BundledModelDirectory = "qwen3.5-4b-vision";
    /// <summary>
    /// Built from the model file name, the projector file name, the bundled directory and
    /// ModelIdentity. ModelIdentity is a const, so its value is already fixed even though it is
    /// declared further down.
    /// </summary>
    private static readonly ImageReaderModel QwenReader = new(ModelFileName, MmprojFileName, BundledModelDirectory, ModelIdentity);
    private static readonly ImageReaderModel GraniteReader;
    public const string ModelIdentity = "Qwen 3.5 4B Q4_K_M";
    internal const int DefaultDiscoveryScalarFieldBound = 12;
    internal const int MaxExtractionAttempts = 2;
    internal const string RestartSemanticOnTimeoutLabVariable = "ZALDAREN_LAB_RESTART_SEMANTIC_ON_TIMEOUT";
    internal const int CardReaderFeederThreads = 1;
    internal const string LabReaderFeederThreadsVariable = "ZALDAREN_LAB_READER_FEEDER_THREADS";
    internal const string LabReaderPriorityVariable = "ZALDAREN_LAB_READER_PRIORITY";
    private static readonly int ImageMinTokens;
    internal static readonly bool TableImageCrossCheckEnabled;
    private static readonly string TemplateScalarLane;
    private static readonly string KvCacheType;
    internal const string LabFlashAttentionOffVariable = "ZALDAREN_LAB_READER_FLASH_ATTN_OFF";
    private int _setupAttentionScopes;
    private bool _startedWithFlashAttentionOff;
    internal const int CudaReaderHostPromptCacheMib = 0;
    internal static readonly bool GapAlignedLineItemText;
    internal const string DefaultReadingInstruction = "Before answering, check that this document actually prints a value for THIS field, under its own label or in the section that field belongs to. If it does not — no such line at all, or only something of a different kind nearby — the answer is null. Null is correct and expected here; the nearest thing on the page is a wrong answer, not a partial one.";
    internal static readonly bool VisionExtractionEnabled;
    private static readonly string ReasoningMode;
    private readonly IHeavySemanticExecutor _heavySemanticExecutor;
    private readonly IHeavySemanticExecutor _enhancedOcrTableExecutor;
    private IPageRaster _pageRaster;
    private readonly string _modelPath;
    private string _mmprojPath;
    private readonly VocabularyTokenCounter _vocabularyTokenCounter;
    private readonly RuntimeCandidate[] _runtimes;
    private readonly string _requestedProvider;
    private readonly bool _gpuRuntimeRepairPending;
    private readonly bool _usableGraphicsAtStart;
    private readonly bool _graphicsSurveyEnumeratedAtStart;
    private readonly bool _supportedGraphicsUnreachableAtStart;
    /// <summary>
    /// Lazy, so the first caller that reads Value starts the warmup and every later caller awaits
    /// that same task. Each local read awaits it before using the runtime.
    /// </summary>
    private readonly Lazy<Task> _warmupTask;
    private Process _process;
    /// <summary>
    /// HTTP client to the local runtime process; the local page fingerprint reads go through it.
    /// </summary>
    private HttpClient _http;
    private readonly string _replicaCard;
    private int _asksInFlight;
    private int _asksWaiting;
    private long _passOverUntilTicks;
    private int _replicaWarming;
    private int _heldForRoom;
    private bool _reclaimable;
    private DateTimeOffset? _roomSince;
    private DateTimeOffset? _shortSince;
    private IDisposable _roomStop;
    private Timer _roomWatch;
    private int _roomReviewing;
    private int _roomStopping;
    private long _lastRoutedTicks;
    private bool _givesBack;
    internal static readonly TimeSpan ReclaimReviewWhileAskedWithin;
    private long _idleRoomReviewTicks;
    private int _lentToReasoner;
    private double _serviceSeconds;
    private int _answeredSinceLoad;
    internal static readonly TimeSpan RecentAsksWindow;
    /// <summary>
    /// Shared by every instance of this class, so it is keyed by string rather than held per
    /// reader.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemanticExtractionClient> Readers = new();
    internal static readonly TimeSpan ReplicaDemandSustained;
    private long _replicaDemandSinceTicks;
    internal const int KnownRunDocumentsPerPrimarySlot = 2;
    private int _sharedContextTokens;
    private long _contextInFlight;
    private RuntimeGeneration _runtimeGeneration;
    private long _nextRuntimeGeneration;
    private RuntimeCandidate _activeRuntime;
    /// <summary>
    /// Tells whether the local runtime came up with its vision projector; FingerprintPagesAsync
    /// refuses to read page images without it.
    /// </summary>
    private bool _visionActive;
    /// <summary>
    /// Concurrency handed to the host's page fingerprint reader, while the local path uses
    /// _inferenceConcurrency.
    /// </summary>
    private int _plannedInferenceConcurrency;
    private Timer _idleWatch;
    private Task _idleMaintenanceTask;
    private bool _disposing;
    private int _ungatedRuntimeUses;
    private int _idleMaintenanceOwnsRuntime;
    private int _gpuRecoveryRequiresDemand;
    private long _processorOneSlotUntilTicks;
    internal static readonly TimeSpan ProcessorOneSlotFor;
    private Timer _widthWatch;
    private int _widthChangeInProgress;
    private readonly bool _gpuReaderPlanned;
    private Task _widthReviewTask;
    private ReaderWidthReview.State _widthReview;
    private int _widthAskedOfNextStart;
    internal static readonly TimeSpan ReaderWidthDrainLimit;
    private GpuRecoveryState _gpuRecoveryState;
    private int _standInReturning;
    internal const int GpuRecoveryFitProbesRequired = 2;
    internal const int GpuRecoveryMaximumBackoffLevel = 3;
    internal static readonly TimeSpan GpuRecoveryIdleAfter;
    internal static readonly TimeSpan GpuRecoveryProbeInterval;
    /// <summary>
    /// Uses the const DefaultIdleUnloadMinutes, whose value is already fixed despite being declared
    /// below, so this is fifteen minutes.
    /// </summary>
    internal static readonly TimeSpan IdleUnloadAfter = TimeSpan.FromMinutes(DefaultIdleUnloadMinutes);
    internal const int DefaultIdleUnloadMinutes = 15;
    private int _startupLinesNotKept;
    private const int StartupLogTailCap = 100;
    private int _runtimeReleasedForIdle;
    private string _refusedRuntimeReason;
    private bool _startupCaptureOpen;
    private volatile bool _runtimeReady;
    private int _startupLogsPersisted;
    private const int StartupLogLineCap = 600;
    internal const string GpuRuntimeRepairPendingVariable = "ZALDAREN_SEMANTIC_CUDA_REPAIR_PENDING";
    private string _speedBoostConfigurationKey;
    private long _projectorLookedAtTicks;
    internal static readonly TimeSpan ProjectorLookInterval;
    private int _countedOnCard;
    internal const string NoCandidateMatches = "None of these";
    private static readonly int ClassificationHeadCharacters = 2000;
    private static readonly bool LabUseDiscoveryTypeAuthority;
    internal const string TableReadingLimitReached = "One section of this table reached its safe reading limit. Repeated rows were removed, but some rows may be missing. Check the table against the page.";
    internal const string TemplateRetryUsed = "Template extraction was unavailable; product-shape retry used.";
    internal const string HybridCrossCheckUnavailable = "Hybrid cross-check was unavailable; this document's dates and amounts are an UNCHECKED page-image reading.";
    internal const string ReaderAnswerUnusable = "The document reader's answer could not be used; this document's fields were read by the other readers. Check them against the page.";
    internal const string ProcessorModelTimedOut = "The document reader on the processor did not answer in its time limit; this document was read by the fast readers. Check its fields against the page.";
    internal const string LineItemsUnavailable = "Line-item extraction was unavailable.";
    /// <summary>
    /// When set, boundary reading and page fingerprinting go to the host's boundary reader, and the
    /// local runtime is never warmed up or gated for them.
    /// </summary>
    private readonly IUnderstandingReader _understanding;
    internal const int VendorTimeoutReasks = 4;
    private static readonly Dictionary<string, SameImageTurn> SameImageTurns = new();
    internal const string SameImageHandOffVariable = "ZALDAREN_LAB_SAME_IMAGE_HANDOFF";
    internal const string ReaderStreamSwitch = "ZALDAREN_READER_STREAM";
    private static int _localRuntimeDemands;
    internal const int GpuStandInReturns = 5;
    private int _widening;
    internal static readonly TimeSpan ServingProbeGrace;
    private int _readerHeldCardThisRun;
    internal static readonly TimeSpan CrowdedCardWait;
    internal static readonly TimeSpan StartupOutputCatchUpLimit;
    internal static readonly TimeSpan ExitedOutputDrainLimit;
    /// <summary>
    /// Three minutes for the runtime to start.
    /// </summary>
    internal static readonly TimeSpan UsualRuntimeStartLimit = TimeSpan.FromMinutes(3);
    /// <summary>
    /// Two MiB, or 2,097,152 bytes.
    /// </summary>
    private const long StartupLogMaxBytes = 2097152L;
    internal const double TablePageRetryDeadlineScale = 2d;
    private const string GraniteNativeScalarTask = "granite-native-scalar-schema-v1";
    private static int _callsInFlight;
    /// <summary>
    /// Read once when the type initialises. Only the exact value "1" turns tracing on, and a later
    /// change to the variable has no effect.
    /// </summary>
    private static readonly bool TraceCalls = Environment.GetEnvironmentVariable("ZALDAREN_TRACE_CALLS") == "1";

    internal static IReadOnlyList<BoundaryWindow> PlanBoundaryWindows(
        IReadOnlyList<PageResult> pages, IReadOnlyList<DocumentTypeSchema> documentTypes)
    {
        // Windows are numbered by their position in this list. ReadBoundaryStreamAsync sizes its
        // answer array from the count and indexes it by window number.
        var windows = new List<BoundaryWindow>();
        // An empty batch gives no windows. Returning early also keeps TakeBoundaryWindow from
        // being asked for a page that does not exist.
        if (pages.Count == 0) return windows;
        var next = 0;
        while (next < pages.Count)
        {
            // TakeBoundaryWindow decides how many pages from index next go into this window.
            var pagesInWindow = TakeBoundaryWindow(pages, next, DefaultDiscoveryScalarFieldBound, documentTypes);
            windows.Add(new BoundaryWindow(windows.Count, pagesInWindow));
            // The next window re-reads the overlap pages of this one and always advances, so a
            // window of a single page still cannot hold the next one back.
            if (next + pagesInWindow.Count >= pages.Count) break;
            // If every window took five pages of a ten-page batch, they would start at indexes 0,
            // 3 and 6. The third covers indexes 6 to 9 and ends the loop.
            next += Math.Max(1, pagesInWindow.Count - BoundaryWindowOverlap);
        }
        return windows;
    }

    /// <summary>
    /// Asks one page window where documents begin.
    /// </summary>
    internal async Task<IReadOnlyList<SemanticBoundaryDecision>> AnalyzeBoundaryWindowAsync(
        IReadOnlyList<PageResult> window,
        IReadOnlyList<DocumentTypeSchema> documentTypes,
        CancellationToken cancellationToken)
    {
        // An empty window yields no decisions and reaches neither reader.
        if (window.Count == 0)
        {
            return [];
        }

        // The host reader path. The local runtime is neither warmed up nor gated here.
        if (_understanding is not null)
        {
            // A host that supplies understanding but no boundary reader cannot answer boundary
            // questions, so this fails at once instead of falling back to the local runtime.
            var reader = Boundaries ?? throw new InvalidOperationException(
                "This host supplied no boundary reader, so no model can be asked where documents start.");
            // The JSON format is serialized with _json before it is sent. If the host's reply
            // cannot be normalised to JSON, it becomes an InvalidDataException, which
            // ReadBoundaryWindowAsync sees like any other read failure.
            return await ReadBoundaryWindowAsync(window, documentTypes,
                async (prompt, format, maxTokens) => SemanticAnswerCodec.NormalizeJson(
                        await reader.AnswerAsync(new BoundaryQuestion(
                            prompt,
                            JsonSerializer.SerializeToElement(format, _json),
                            maxTokens), cancellationToken))
                    ?? throw new InvalidDataException("The boundary reader did not return JSON."));
        }

        // WaitAsync stops only this caller's wait when the token is cancelled; the shared warmup
        // keeps running for other callers.
        await _warmupTask.Value.WaitAsync(cancellationToken);
        // The gated use carries the runtime generation and a gate that must be released exactly
        // once, which the finally below does.
        var runtimeUse = await BeginGatedRuntimeUseAsync(cancellationToken);
        try
        {
            // Each prompt is pinned to the generation taken above and gets a two-minute limit for
            // its JSON completion.
            return await ReadBoundaryWindowAsync(window, documentTypes,
                (prompt, format, maxTokens) => CompleteJsonAsync(runtimeUse.Generation,
                    prompt, format, TimeSpan.FromMinutes(2), cancellationToken, maxTokens));
        }
        finally
        {
            // Released in finally, so a failed or cancelled window does not leave the gate held.
            runtimeUse.Gate.Release();
        }
    }

    /// <summary>
    /// Finds where documents begin in the batch. A page near a window edge answers more than once;
    /// pages whose windows disagree are settled by one more ask, and an even split keeps the first
    /// window's answer.
    /// </summary>
    public Task<IReadOnlyList<SemanticBoundaryDecision>> AnalyzeBoundariesAsync(
        IReadOnlyList<PageResult> pages,
        IReadOnlyList<DocumentTypeSchema> documentTypes,
        CancellationToken cancellationToken,
        IBoundaryWindowDispatcher dispatcher = null,
        Action<int, int> onWindowDone = null)
    {
        // Hands this instance's window reader to the static voting pipeline, which does not depend
        // on how a window is read.
        return ReadBoundaryStreamAsync(pages, documentTypes, AnalyzeBoundaryWindowAsync,
            dispatcher, cancellationToken, onWindowDone);
    }

    /// <summary>
    /// The boundary reading itself — windows, votes and the disputed pages' tie-breaks — run against
    /// whatever reads a window.
    /// </summary>
    internal static async Task<IReadOnlyList<SemanticBoundaryDecision>> ReadBoundaryStreamAsync(
        IReadOnlyList<PageResult> pages,
        IReadOnlyList<DocumentTypeSchema> documentTypes,
        Func<IReadOnlyList<PageResult>, IReadOnlyList<DocumentTypeSchema>, CancellationToken,
            Task<IReadOnlyList<SemanticBoundaryDecision>>> readHere,
        IBoundaryWindowDispatcher dispatcher,
        CancellationToken cancellationToken,
        Action<int, int> onWindowDone = null)
    {
        // An empty batch returns at once. MergeBoundaryVotes needs at least one page, because it
        // forces the first page to start a document.
        if (pages.Count == 0) return [];
        var windows = PlanBoundaryWindows(pages, documentTypes);
        // One slot per window. A slot stays null when its window never finished, which is
        // different from an empty answer.
        var answers = new IReadOnlyList<SemanticBoundaryDecision>[windows.Count];
        // Linked to the caller's token, so the batch can be abandoned internally while the
        // caller's cancellation still stops everything.
        using var giveUp = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var abandoned = 0;
        var windowsDone = 0;
        try
        {
            if (dispatcher is null)
            {
                // One window at a time, in index order, when there is no dispatcher. A window that
                // throws stops the loop, and the exception reaches the caller.
                await Parallel.ForEachAsync(Enumerable.Range(0, windows.Count),
                    new ParallelOptions { MaxDegreeOfParallelism = 1, CancellationToken = giveUp.Token },
                    async (index, _) =>
                    {
                        // The progress callback runs in finally, so failed windows count too. The
                        // callback gets (windows done so far, total windows).
                        try
                        {
                            answers[index] = await readHere(windows[index].Pages, documentTypes, giveUp.Token);
                        }
                        finally { onWindowDone?.Invoke(Interlocked.Increment(ref windowsDone), windows.Count); }
                    });
            }
            else
            {
                // The dispatcher gets the window count, the per-window read, and a check that
                // returns true when the remaining windows should be stopped.
                await dispatcher.RunWindowsAsync(windows.Count,
                    async (index, windowCancellation) =>
                    {
                        try
                        {
                            answers[index] = await readHere(windows[index].Pages, documentTypes,
                                windowCancellation);
                        }
                        finally { onWindowDone?.Invoke(Interlocked.Increment(ref windowsDone), windows.Count); }
                    },
                    _ =>
                    {
                        // Nothing came back from the first windows: the runtime is not reading, so stop the rest.
                        if (!FirstWindowsAllFailed(answers)) return false;
                        // The flag is set before the cancel, so the catch filter below already
                        // sees it when the cancellation surfaces.
                        Interlocked.Exchange(ref abandoned, 1);
                        giveUp.Cancel();
                        return true;
                    },
                    giveUp.Token);
            }
        }
        catch (OperationCanceledException) when (Volatile.Read(ref abandoned) == 1
                                                 && !cancellationToken.IsCancellationRequested)
        {
            // A cancellation caused by abandoning the batch becomes a data error. A cancellation
            // from the caller's own token is excluded by the filter and passes through unchanged.
            throw new InvalidDataException(
                "The local semantic runtime returned malformed boundary output for the first 3 page windows.");
        }
        // A dispatcher may return normally after its windows were cancelled, so the abandon flag
        // is checked a second time.
        if (Volatile.Read(ref abandoned) == 1)
        {
            throw new InvalidDataException(
                "The local semantic runtime returned malformed boundary output for the first 3 page windows.");
        }
        // A dead model ANSWERS every window as "no boundaries" — the parser is satisfied, so
        // the malformed-output path above never fires and the voting merge would quietly lay
        // one document over the whole batch (its first page invented as the document's start).
        // A batch in which no window produced a single answer says the reading is broken rather
        // than that every page continues a document; decline the same way.
        if (windows.Count > 0
            && answers.All(answer => answer is null or { Count: 0 }))
        {
            throw new InvalidDataException(
                $"The local semantic runtime returned malformed boundary output for all {windows.Count} page windows.");
        }

        // Ballots are collected from every window that answered, in window order.
        var votes = CollectBoundaryVotes(pages, windows, answers);
        // Tie-breaks use the caller's token, not the linked one, so they are asked even after the
        // window phase is over.
        var tieBreaks = await ResolveDisputedPagesAsync(pages, votes, documentTypes, readHere, cancellationToken);
        return MergeBoundaryVotes(pages, votes, tieBreaks);
    }

    /// <summary>
    /// True only when an empty answer arrived for each of the first three windows — one malformed
    /// window beside good answers is a per-window recovery, not a reason to throw the batch away.
    /// </summary>
    private static bool FirstWindowsAllFailed(
        IReadOnlyList<IReadOnlyList<SemanticBoundaryDecision>> answers)
        => answers.Count >= 3
           && answers.Take(3).All(answer => answer is { Count: 0 });

    /// <summary>
    /// Turns each answered window into a ballot per page it examined, in window order. A window
    /// that answered nothing casts no ballots.
    /// </summary>
    internal static IReadOnlyList<BoundaryVote> CollectBoundaryVotes(
        IReadOnlyList<PageResult> pages,
        IReadOnlyList<BoundaryWindow> windows,
        IReadOnlyList<IReadOnlyList<SemanticBoundaryDecision>> answers)
    {
        // One empty ballot list per page number. ToDictionary throws if two pages carry the same
        // number.
        var byPage = pages.ToDictionary(page => page.Number, _ => new List<SemanticBoundaryDecision>());
        // Window order matters: each page's first ballot comes from the earliest window, and
        // MergeBoundaryVotes keeps that ballot on an even split.
        foreach (var window in windows.OrderBy(window => window.Index))
        {
            var answer = answers[window.Index];
            // Both null and empty answers are skipped, so these windows cast no ballots.
            if (answer is null || answer.Count == 0) continue;
            foreach (var decision in answer)
            {
                // A decision for a page number outside this batch is dropped instead of adding a
                // new page.
                if (byPage.TryGetValue(decision.PageNumber, out var bucket)) bucket.Add(decision);
            }
        }
        
        // Every page gets a vote, in batch order, even when no window sent it a ballot.
        return pages.Select(page => new BoundaryVote(page.Number, byPage[page.Number])).ToList();
    }

    /// <summary>Splits ascending page numbers into runs of consecutive pages.</summary>
    private static IReadOnlyList<IReadOnlyList<int>> ContiguousRuns(IReadOnlyList<int> pageNumbers)
    {
        // For [3, 4, 5, 9, 10] this returns [[3, 4, 5], [9, 10]]. An empty input returns no runs.
        var runs = new List<IReadOnlyList<int>>();
        var current = new List<int>();
        foreach (var number in pageNumbers)
        {
            if (current.Count > 0 && number != current[^1] + 1)
            {
                runs.Add(current);
                // A fresh list is started, so the run just added is not changed by later pages.
                current = [];
            }

            current.Add(number);
        }

        if (current.Count > 0) runs.Add(current);
        return runs;
    }

    /// <summary>
    /// Composes the per-page answer list from the votes and the disputed pages' tie-breaks, with
    /// page 1 always opening the first document.
    /// </summary>
    internal static IReadOnlyList<SemanticBoundaryDecision> MergeBoundaryVotes(
        IReadOnlyList<PageResult> pages,
        IReadOnlyList<BoundaryVote> votes,
        IReadOnlyDictionary<int, SemanticBoundaryDecision> tieBreaks)
    {
        var decisions = new Dictionary<int, SemanticBoundaryDecision>();
        foreach (var vote in votes)
        {
            // A page without ballots gets no decision here and falls to the continue default at
            // the end.
            if (vote.Answers.Count == 0) continue;
            if (!vote.Disputed)
            {
                // An undisputed page takes its first ballot, which comes from the earliest window.
                decisions[vote.PageNumber] = vote.Answers[0];
                continue;
            }

            // The tie-break answer, when there is one, counts as one more ballot.
            var ballots = tieBreaks.TryGetValue(vote.PageNumber, out var tieBreak)
                ? [.. vote.Answers, tieBreak] : vote.Answers.ToList();
            var startsVotes = ballots.Count(answer => answer.StartsNewDocument);
            // Two ballots split one start and one continue, with no tie-break: 1 × 2 equals 2, so
            // the first window's answer wins. Add a tie-break that says start: 2 × 2 = 4 is more
            // than 3, so the page starts a document.
            var winner = startsVotes * 2 == ballots.Count ? vote.Answers[0].StartsNewDocument : startsVotes * 2 > ballots.Count;
            // The earliest ballot with the winning answer supplies the document type and the
            // reason. One always exists, because the winner is either a majority or the first
            // ballot's own answer.
            decisions[vote.PageNumber] = ballots.First(answer => answer.StartsNewDocument == winner);
        }
        
        // The first page always starts a document, whatever the votes said. It keeps the document
        // type its vote gave, if any.
        decisions[pages[0].Number] = new SemanticBoundaryDecision(
            pages[0].Number, true, decisions.GetValueOrDefault(pages[0].Number)?.DocumentType, "First page in batch");
        // Pages that no window answered continue the current document, with no type.
        return pages.Select(page => decisions.GetValueOrDefault(page.Number)
            ?? new SemanticBoundaryDecision(page.Number, false, null, "No automatic boundary signal")).ToList();
    }

    /// <summary>
    /// Reads one fingerprint per page image, through the host's boundary reader when one is
    /// supplied and otherwise through the local runtime.
    /// </summary>
    public async Task<IReadOnlyList<BoundaryCascade.PageFingerprint>> FingerprintPagesAsync(
        IReadOnlyList<string> pageImagePaths,
        IReadOnlySet<int> pageNumbersToRead,
        Action<int, string> onError,
        CancellationToken cancellationToken,
        Action onPageRead = null)
    {
        // No images means no fingerprints, and neither reader is touched.
        if (pageImagePaths.Count == 0) return [];
        // With a host reader, pages are rasterised through PageRaster and read at the planned
        // concurrency; the local runtime is left alone.
        if (_understanding is not null)
            return await PageFingerprintReader.ReadAsync(Boundaries
                ?? throw new InvalidOperationException(
                    "This host supplied no boundary reader, so no model can be asked what a page image looks like."),
                PageRaster, pageImagePaths, pageNumbersToRead, _plannedInferenceConcurrency,
                onError, cancellationToken, onPageRead);
        await _warmupTask.Value.WaitAsync(cancellationToken);
        // An ungated use, paired with EndUngatedRuntimeUse in the finally below.
        await BeginUngatedRuntimeUseAsync(cancellationToken);
        try
        {
            // Checked inside try, so the use is still ended when this throws.
            if (!_visionActive)
                throw new InvalidOperationException(
                    "The local runtime started without its vision projector, so page images cannot be read. Run npm run native:semantic:cuda to install it.");
            // Local fingerprints go over the runtime's HTTP client, at the runtime's own inference
            // concurrency.
            return await PageFingerprintReader.ReadAsync(_http, pageImagePaths, pageNumbersToRead, _inferenceConcurrency, onError, cancellationToken, onPageRead);
        }
        finally
        {
            EndUngatedRuntimeUse();
        }
    }

    /// <summary>
    /// Returns the single count, which is null when no count could be taken.
    /// </summary>
    public async Task<int?> CountTokensAsync(string text, CancellationToken cancellationToken)
        => (await CountOneAsync(text, cancellationToken)).Tokens;

    /// <summary>
    /// Token counts for a list of documents, taken from the setup token count.
    /// </summary>
    public async Task<IReadOnlyList<int?>> CountTokensAsync(IReadOnlyList<string> texts, CancellationToken cancellationToken)
        => (await CountSetupTokensAsync(texts, cancellationToken)).Counts;
}
