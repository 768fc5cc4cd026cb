/*
 * Sizes the engine's work to the machine. It reads the processor count, the resource profile,
 * available memory, commit charge and free graphics memory, and turns them into worker counts, OCR
 * lane plans and the number of reader slots that share a graphics card. Free graphics memory comes
 * from a native library or the driver tool. Startup reads get retries, a recent good answer can
 * stand in for up to 60 seconds, and failure log lines are throttled. The reading can be narrowed
 * to a pinned card or to the card the operator named. ShareTheCard settles one process-wide
 * GpuShare under a lock, and SpreadAcrossCards may move OCR lanes onto other cards. Lane, table
 * and Selmetec starts pass admission methods that probe the card, subtract starts still in flight
 * and return IDisposable claims that release their counts when disposed.
 */
using System.Diagnostics;
using System.Globalization;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Snapshot of what Detect measured. Instance members plan from these values, while the card
/// accounting (share, in-flight starts, remembered answers) lives in static fields that every
/// budget instance shares.
/// </summary>
internal sealed record ResourceBudget(
    int LogicalProcessors,
    int CpuBudget,
    int WorkerThreads,
    int MaxWorkers,
    long AvailableMemoryBytes,
    string Profile)
{
    /// <summary>
    /// Guards _gpuShare, _unmeasuredShare and _readerAsked; every read or write of those three
    /// takes this lock.
    /// </summary>
    private static readonly object GpuShareSync = new();

    /// <summary>
    /// Settable so tests can replace the probe. A null reading means the commit room is unknown,
    /// and CpuReaderSlotsThatCommit then leaves the slot ceiling untouched.
    /// </summary>
    internal static Func<long?> AvailableCommitProbe { get; set; } = SystemMemory.AvailableCommitMegabytes;
    /// <summary>
    /// Supplies the commit limit and the commit still available, both in megabytes;
    /// ReplicaCommitRefusal treats a null pair as "no refusal".
    /// </summary>
    internal static Func<(long LimitMegabytes, long AvailableMegabytes)?> CommitProbe { get; set; } = SystemMemory.CommitMegabytes;

    /// <summary>
    /// Carries the numbers behind a refused replica start so the caller can report how far the
    /// commit charge fell short of the needed amount plus the margin.
    /// </summary>
    internal sealed record CommitRefusal(long LimitMegabytes, long AvailableMegabytes, long NeededMegabytes, long MarginMegabytes);

    /// <summary>
    /// Held around every admission decision so that a card probe and the in-flight counts below are
    /// read and updated as one step; claims take it again on dispose.
    /// </summary>
    private static readonly object GpuLaneAdmissionSync = new();
    /// <summary>
    /// Free-memory probe for the unpinned card used by AdmissionProbe(null); settable for tests,
    /// ProbeFreeVram by default.
    /// </summary>
    internal static Func<(int Megabytes, bool Measured)> GpuLaneProbe { get; set; } = ProbeFreeVram;
    /// <summary>
    /// Lane starts admitted on the unpinned card whose GpuLaneClaim has not yet been disposed; each
    /// one is charged a full lane price against the next admission.
    /// </summary>
    private static int _gpuLaneStartsInFlight;

    /// <summary>
    /// Megabytes promised to table and Selmetec tenants still starting, keyed by card UUID or
    /// OneCardKey, with case-insensitive keys to match the UUID comparisons elsewhere.
    /// </summary>
    private static readonly Dictionary<string, int> _tableMegabytesInFlight =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, int> _tableColdMegabytesInFlight =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Starts at half of long.MinValue so the first TickCount64 difference is huge without
    /// overflowing, which lets the first unread-lane line print.
    /// </summary>
    private static long _unreadLaneLineAt = long.MinValue / 2;

    /// <summary>
    /// Pause between the probe attempts in the admission loops; settable so tests need not wait.
    /// </summary>
    internal static int CardProbeRetryMilliseconds { get; set; } = 250;
    /// <summary>
    /// Per-card free-memory probe for pinned lanes, keyed by card UUID; settable for tests.
    /// </summary>
    internal static Func<string, (int Megabytes, bool Measured)> CardLaneProbe { get; set; } =
        GraphicsCards.FreeOn;
    /// <summary>
    /// Lane starts still in flight per pinned card, released by GpuLaneClaim.Dispose and floored at
    /// zero there.
    /// </summary>
    private static readonly Dictionary<string, int> _cardLaneStartsInFlight =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Plan for the OCR lanes: how many run, how many processor threads each gets and whether they
    /// run on a graphics card.
    /// </summary>
    internal sealed record OcrLanePlan(
        int Lanes,
        int ThreadsPerLane,
        bool UsesGpu)
    {
        /// <summary>
        /// Free graphics memory seen when the plan was made; ComputeOcrLanePlan leaves it null when
        /// the card was not measured.
        /// </summary>
        internal int? FreeGraphicsMemoryAtPlanningMib { get; init; }

        /// <summary>
        /// One entry per lane naming the card that lane runs on, in the interleaved order
        /// CardLanePlan builds; null when the plan is for a single card.
        /// </summary>
        internal IReadOnlyList<string>? LaneCards { get; init; }

        /// <summary>
        /// Lanes per card that were counted in the plan but do not fit the card's free memory right
        /// now; WithOtherCardsLanes subtracts them again.
        /// </summary>
        internal IReadOnlyDictionary<string, int>? HeldAtStart { get; init; }

        /// <summary>
        /// Maps any lane number onto the card list with a double modulo so negative numbers wrap as
        /// well; with 3 cards, lane 4 gives index 1 and lane -1 gives index 2.
        /// </summary>
        internal string? CardForLane(int lane)
        {
            var cards = LaneCards;
            if (cards is not { Count: > 0 }) return null;
            var index = ((lane % cards.Count) + cards.Count) % cards.Count;
            return cards[index];
        }

        /// <summary>
        /// Counts the lanes placed on the given card, matching UUIDs case-insensitively; without a
        /// card or a card list the whole lane count is returned.
        /// </summary>
        internal int LanesOn(string? card) =>
            card is not null && LaneCards is not null
                ? LaneCards.Count(lane => string.Equals(lane, card, StringComparison.OrdinalIgnoreCase))
                : Lanes;
    }

    /// <summary>
    /// Decides the reader's slots, the megabytes held back for it and the OCR plan together, so
    /// that lanes are sized around the reader's reserve.
    /// </summary>
    internal sealed record GpuShare(
        int ReaderSlots,
        int ReaderReserveMegabytes,
        OcrLanePlan OcrPlan);

    /// <summary>
    /// Per failure kind, the time the last log line was written and how many failures were
    /// swallowed since then.
    /// </summary>
    private static readonly Dictionary<string, (DateTimeOffset At, int Suppressed)> ProbeFailures = new();
    private static readonly object ProbeFailureGate = new();

    // Ten minutes keeps the outage visible across a long run
    // without turning a persistent toolkit fault into a log line per document.
    private static readonly TimeSpan ProbeFailureLineEvery = TimeSpan.FromMinutes(10);
    // Beyond sixty seconds the last reading no longer stands in for the card's state.
    internal static readonly TimeSpan LastCardAnswerGoodFor = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Last good free-memory answer per query text, with the tick it arrived at; LastCardAnswer
    /// hands it out for up to 60 seconds.
    /// </summary>
    private static readonly Dictionary<string, (string Answer, long AtTick)> CardAnswers = new();
    private static long _lastCardAnswerLineAt = long.MinValue / 2;

    /// <summary>
    /// Processors per reader slot on a CPU-only reader, used by CpuSemanticConcurrency once there
    /// are more than 16 processors.
    /// </summary>
    private const int ThreadsPerRequestSlot = 8;
    public const int MaxSemanticSlots = 4;
    internal const int ShippedReaderCardMaxSlots = 8;
    public const int SemanticContextPerSlot = 16 * 1024;
    /// <summary>
    /// Default room kept free beside a serving reader when ShippedReaderSlotsBesideLanes picks a
    /// width.
    /// </summary>
    internal const int ReaderKeptFreeWhileServingMegabytes = 2_048;
    internal const int ServingReaderShortMegabytes = 1_536;
    internal const int MaxLabReaderSlots = 16;
    /// <summary>
    /// The commit margin is the larger of this floor and a tenth of the commit limit; a 131,072 MB
    /// limit gives a 13,107 MB margin, and a 65,536 MB limit stays at the 8,192 floor.
    /// </summary>
    internal const long CommitMarginFloorMegabytes = 8_192;
    internal const long CommitMarginLimitDivisor = 10;
    /// <summary>
    /// Host commit that a replica needs beyond its card footprint, added in
    /// ReplicaHostCommitMegabytesFor.
    /// </summary>
    internal const int ReplicaHostCommitBeyondCardMegabytes = 1_664;
    /// <summary>
    /// Fixed commit of a CPU reader plus the commit that must stay free; both are taken off before
    /// counting how many 1,280 MB slots fit.
    /// </summary>
    internal const int CpuReaderFixedCommitMegabytes = 4_520;
    internal const int CpuReaderCommitLeftMegabytes = 2_187;
    /// <summary>
    /// Counts Detect calls and is read through Detections.
    /// </summary>
    private static int _detections;
    private const int SemanticSlotMegabytes = 1_280;
    /// <summary>
    /// Per-instance cache for PlanOcrLanes; ForExclusiveOcrPlan presets it so the copy never probes
    /// the card.
    /// </summary>
    private OcrLanePlan? _ocrLanePlan;

    /// <summary>
    /// Cap on lanes per card and per plan, used by the GPU lane planners and LanesBesideResident.
    /// </summary>
    private const int GpuLaneCeiling = 8;
    internal const int CardLaneMaximum = GpuLaneCeiling;
    internal const int EnhancedLaneMegabytes = 5_600;
    /// <summary>
    /// The share settled for the process; once set it is reused until a reset, and
    /// ReviseReaderShare may change its reader width.
    /// </summary>
    private static GpuShare? _gpuShare;
    /// <summary>
    /// A share planned while the driver tool did not answer, reused for up to 60 seconds for
    /// callers with the same readerAsking flag before the card is asked again.
    /// </summary>
    private static (GpuShare Decided, bool ReaderAsking, long TickCount)? _unmeasuredShare;
    private const long UnmeasuredShareAskedAgainAfterMilliseconds = 60_000;
    /// <summary>
    /// Sticky once any caller asks on the reader's behalf, so later shares planned for OCR alone
    /// still leave room for the reader.
    /// </summary>
    private static bool _readerAsked;

    internal const int FlashAttentionOffComputeExtraMegabytes = 600;

    /// <summary>
    /// Card footprint of a ready reader before its slots; each slot adds SemanticSlotMegabytes.
    /// </summary>
    internal const int ReaderReadyBaseMegabytes = 4_700;
    /// <summary>
    /// Replica footprint used when the shipped reader runs on CUDA: base plus 600 MB per slot.
    /// </summary>
    internal const int QwenReplicaBaseMegabytes = 3_700;
    internal const int QwenReplicaSlotMegabytes = 600;
    /// <summary>
    /// Ready base used instead of ReaderReadyBaseMegabytes when another adapter is selected by
    /// LUID.
    /// </summary>
    internal const int VulkanReaderReadyBaseMegabytes = 4_400;
    internal const int CardBaselineMegabytes = 1_536;
    internal const int ReaderFeedThreads = 2;
    internal const int CudaLaneFeedThreads = 4;
    internal const int UncappedLaneMegabytes = 3_900;
    internal const int DisplayMarginMegabytes = 1_024;
    internal const int CardSpillFloorMegabytes = 1_536;

    /// <summary>
    /// Environment names handed to an OCR lane by OcrLaneCompactionOptions: its memory ceiling, the
    /// card floor it must respect and which card it runs on.
    /// </summary>
    internal const string OcrLaneCeilingVariable = "ZALDAREN_OCR_LANE_CEILING_MB";
    internal const string OcrCardFloorVariable = "ZALDAREN_OCR_CARD_FLOOR_MB";
    internal const string OcrCardUuidVariable = "ZALDAREN_OCR_CARD_UUID";

    /// <summary>
    /// OCR lanes are told to stay this far under their planned price; LaneCeilingMegabytes
    /// subtracts it.
    /// </summary>
    internal const int LaneCeilingMarginMegabytes = 1_000;
    internal const int CardHeadroomMegabytes = 1_024;
    internal const int ReaderGrowthMegabytes = 1_280;
    internal const int ReaderDriftAfterReadyMegabytes = 256;
    /// <summary>
    /// Room that must remain after every starting lane plus the new one is charged, checked by
    /// AdmitsGpuLaneStart and LaneStartsBeside.
    /// </summary>
    internal const int LaneStartKeptFreeMegabytes = 1_280;
    internal const int TableLaneMegabytes = 1_024;
    internal const int TableLaneGrowthMegabytes = 256;
    /// <summary>
    /// Key used in the table dictionaries when no card is named.
    /// </summary>
    private const string OneCardKey = "";
    internal const int SelmetecLaneMegabytes = 2_560;
    internal const int SelmetecLaneGrowthMegabytes = 256;
    /// <summary>
    /// Reported as the free reading when the card could not be read after all attempts.
    /// </summary>
    internal const int CardNotRead = -1;
    /// <summary>
    /// One probe plus up to two retries, each retry after CardProbeRetryMilliseconds.
    /// </summary>
    private const int CardProbeAttempts = 3;

    /// <summary>
    /// Per-instance cache for PlanOcrLanesAtFullCapability.
    /// </summary>
    private OcrLanePlan? _ocrCapabilityPlan;

    internal const int GpuLaneMegabytes = 3_600;
    internal const int DirectMlLaneMegabytes = 3_800;

    /// <summary>
    /// Readers currently resident on the card, raised and lowered by ReaderResidency and kept at
    /// zero or above.
    /// </summary>
    private static int _readersOnCard;
    private const int CardKeptFreeMegabytes = 4_096;
    /// <summary>
    /// A free-memory rise at least this large counts as memory still being released in
    /// WaitForSettledReading.
    /// </summary>
    private const int ReclaimStillArrivingMegabytes = 256;

    /// <summary>
    /// Printed once per process, at the first card name that does not resolve.
    /// </summary>
    private static int _operatorCardUnresolvedLogged;

    private const string DriverTool = "nvidia-smi.exe";
    /// <summary>
    /// Tool path set through NvidiaSmiExecutable; while it is null the native library is asked
    /// before the tool is started.
    /// </summary>
    private static string? _nvidiaSmiPlanted;
    /// <summary>
    /// Counts every card query that actually reached the library or the tool; read through
    /// CardQueriesAsked.
    /// </summary>
    private static int _cardQueriesAsked;
    /// <summary>
    /// Timeout for a single probe after startup; startup probes share a 12-second budget of up to
    /// three tries, each capped at 10 seconds.
    /// </summary>
    private const int ProbeTimeoutMilliseconds = 3_000;
    internal const int StartupProbeBudgetMilliseconds = 12_000;
    private const int StartupProbeTimeoutMilliseconds = 10_000;
    private const int StartupProbeTries = 3;
    /// <summary>
    /// Set to 1 when the startup tries run out; later startup queries then take one ordinary probe
    /// instead of waiting again.
    /// </summary>
    private static int _startupPatienceSpent;

    /// <summary>
    /// Thread-static because RunNvidiaSmi sets it during a probe and AdmissionProbe reads it on the
    /// same thread right after, without other threads' probes mixing in.
    /// </summary>
    [ThreadStatic]
    private static bool _freeReadingStoodIn;

    internal static int Detections => Volatile.Read(ref _detections);

    internal static string ConfiguredProfile()
    {
        // Trimmed and lower-cased, so " Quiet " counts as quiet; any other value, or none, falls
        // back to balanced.
        var profile = Environment.GetEnvironmentVariable("ZALDAREN_RESOURCE_PROFILE")?.Trim().ToLowerInvariant();
        return profile is "quiet" or "performance" ? profile : "balanced";
    }

    /// <summary>
    /// Keeps some processors back for the rest of the machine, depending on the profile. For
    /// example, balanced on 12 processors keeps 3 back and budgets 9. ZALDAREN_CPU_THREADS
    /// overrides the budget, clamped to the processor count. Workers are limited to one per 8
    /// budget threads and one per 3 GiB of available memory.
    /// </summary>
    public static ResourceBudget Detect()
    {
        // Counted before anything is measured, so Detections also counts calls that later throw.
        Interlocked.Increment(ref _detections);
        var logicalProcessors = Math.Max(1, Environment.ProcessorCount);
        var profile = ConfiguredProfile();
        // Processors kept back per profile. Quiet on 8 processors keeps ceil(2.8) = 3. Performance
        // on 4 or fewer keeps 1. Balanced on 40 keeps max(6, ceil(6.0)) = 6.
        var reserved = profile switch
        {
            "quiet" => Math.Max(2, (int)Math.Ceiling(logicalProcessors * 0.35)),
            "performance" => logicalProcessors > 4
                ? Math.Max(2, (int)Math.Ceiling(logicalProcessors * 0.08))
                : 1,
            _ => logicalProcessors switch
            {
                > 32 => Math.Max(6, (int)Math.Ceiling(logicalProcessors * 0.15)),
                > 16 => 5,
                > 8 => 3,
                > 4 => 2,
                _ => 1
            }
        };

        var cpuBudget = Math.Max(1, logicalProcessors - reserved);
        // The override replaces the computed budget entirely, clamped between 1 and the processor
        // count; a value that does not parse is ignored.
        if (int.TryParse(Environment.GetEnvironmentVariable("ZALDAREN_CPU_THREADS"), out var configured))
            cpuBudget = Math.Clamp(configured, 1, logicalProcessors);

        // The memory the garbage collector considers available to the process, which can be a
        // container limit rather than the machine's physical memory.
        var availableMemory = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
        var workerThreads = Math.Min(8, cpuBudget);
        var byProcessor = Math.Max(1, cpuBudget / 8);
        // One worker per 3 GiB, between 1 and 8; 16 GiB gives 5. With a budget of 9, byProcessor
        // is 1, so MaxWorkers is 1 whatever the memory.
        var byMemory = Math.Max(1, (int)Math.Min(8L, availableMemory / (3L * 1024 * 1024 * 1024)));
        return new ResourceBudget(
            logicalProcessors,
            cpuBudget,
            workerThreads,
            Math.Min(byProcessor, byMemory),
            availableMemory,
            profile);
    }

    /// <summary>
    /// Picks the reader's thread count in order: an explicit semantic-thread setting on the CPU
    /// path; otherwise, without an explicit CPU-thread setting, a plan from the stored reader
    /// tuning, the physical core count and the budget; otherwise PlanSemanticWorkerThreads.
    /// </summary>
    public int SemanticWorkerThreads(bool usesGpu)
    {
        if (!usesGpu
            && int.TryParse(Environment.GetEnvironmentVariable("ZALDAREN_SEMANTIC_THREADS"), out var configured))
            return Math.Clamp(configured, 1, Math.Max(1, CpuBudget));

        var explicitlyConfigured = int.TryParse(
            Environment.GetEnvironmentVariable("ZALDAREN_CPU_THREADS"), out _);
        if (!usesGpu && !explicitlyConfigured)
            return ReaderThreadPlan.Threads(
                ParallelismProfileStore.For("reader"),
                MachineFingerprint.PhysicalCoreCount(),
                CpuBudget);

        return PlanSemanticWorkerThreads(usesGpu, CpuBudget, WorkerThreads, explicitlyConfigured);
    }

    /// <summary>
    /// On the CPU, an explicit setting lets the reader use the whole budget, otherwise at most 16
    /// threads; on a card it gets the feeder thread count, at least 1.
    /// </summary>
    internal static int PlanSemanticWorkerThreads(
        bool usesGpu,
        int cpuBudget,
        int gpuFeederThreads,
        bool explicitlyConfigured) =>
        !usesGpu
            ? Math.Max(1, explicitlyConfigured ? cpuBudget : Math.Min(cpuBudget, 16))
            : Math.Max(1, gpuFeederThreads);

    /// <summary>
    /// Writes the OCR lane plan into a child process's environment. Calling PlanOcrLanes here can
    /// probe the card and settle the shared plan if this budget has not planned yet.
    /// </summary>
    public void ApplyTo(ProcessStartInfo startInfo, bool forceProcessor = false)
    {
        var plan = PlanOcrLanes();
        // The provider is forced to the processor when the plan has no card lanes or the caller
        // asks for it; otherwise the provider setting is left as inherited.
        if (!plan.UsesGpu || forceProcessor)
            startInfo.Environment["ZALDAREN_OCR_PROVIDER"] = "cpu";

        // The same per-lane thread count goes to the engine and to OpenMP, MKL and OpenBLAS, and
        // OMP_DYNAMIC=FALSE stops OpenMP from shrinking its team below that count.
        var threads = plan.ThreadsPerLane.ToString(CultureInfo.InvariantCulture);
        startInfo.Environment["ZALDAREN_CPU_THREADS"] = threads;
        startInfo.Environment["OMP_NUM_THREADS"] = threads;
        startInfo.Environment["MKL_NUM_THREADS"] = threads;
        startInfo.Environment["OPENBLAS_NUM_THREADS"] = threads;
        startInfo.Environment["OMP_DYNAMIC"] = "FALSE";
    }

    /// <summary>
    /// True when no other adapter is selected by LUID and no custom model file is set, which allows
    /// the wider slot ceiling and the cheaper replica prices.
    /// </summary>
    internal static bool ShippedReaderOnCuda =>
        SelectedNonNvidiaAdapter() is null
        && string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("ZALDAREN_SEMANTIC_MODEL_FILE"));

    /// <summary>
    /// Eight slots for the shipped reader on CUDA, four otherwise.
    /// </summary>
    internal static int CardReaderMaxSlots =>
        ShippedReaderOnCuda ? ShippedReaderCardMaxSlots : MaxSemanticSlots;

    /// <summary>
    /// Tries the widest slot count first. Every candidate must leave the kept-free amount, one OCR
    /// lane, the display margin and, when Selmetec lanes run, one Selmetec lane. Returns 0 when not
    /// even one slot fits.
    /// </summary>
    internal static int ShippedReaderSlotsBesideLanes(
        int freeVramMegabytes,
        Func<int, int> price,
        int keptFreeMegabytes = ReaderKeptFreeWhileServingMegabytes)
    {
        // The Selmetec lane is charged only when Selmetec lanes are configured per card.
        var selmetec = SelmetecCardLanes.LanesPerCard > 0 ? SelmetecLaneMegabytes : 0;
        for (var slots = ShippedReaderCardMaxSlots; slots >= 1; slots--)
        {
            // Example with ReaderReadyMegabytesFor as the price, no other adapter and no Selmetec
            // lanes: each width needs 4,700 + 1,280 per slot + 2,048 + 3,600 + 1,024. On 16,000 MB
            // free, 4 slots need 16,492 and fail, and 3 slots need 15,212 and fit.
            var kept = price(slots) + keptFreeMegabytes + LaneMegabytes
                + DisplayMarginMegabytes + selmetec;
            if (kept <= freeVramMegabytes)
                return slots;
        }

        return 0;
    }

    public int SemanticConcurrency(bool usesGpu)
    {
        // A setting that does not parse is treated as absent rather than as an error.
        int? configured = int.TryParse(
                Environment.GetEnvironmentVariable("ZALDAREN_SEMANTIC_CONCURRENCY"),
                out var value)
            ? value
            : null;
        // The card share is asked for with readerAsking true so that the share, once settled,
        // holds room for the reader.
        return SemanticConcurrency(usesGpu, configured, () => ShareTheCard(readerAsking: true));
    }

    internal int SemanticConcurrency(
        bool usesGpu,
        int? configured,
        Func<GpuShare> gpuShare)
    {
        // On the CPU a configured value is clamped to 1..4; without one the slots come from
        // processors, memory, commit and profile.
        if (!usesGpu)
            return configured is { } cpu
                ? Math.Clamp(cpu, 1, MaxSemanticSlots)
                : CpuSemanticConcurrency();

        // The share is settled before the lab override is checked, so the card's reader reserve is
        // decided even when a lab width is used.
        var share = gpuShare();
        if (LabReaderSlots() is { } lab) return lab;
        // A configured width never exceeds what the share holds room for; configured 6 with a
        // share of 3 gives 3.
        return configured is { } slots
            ? Math.Min(Math.Clamp(slots, 1, CardReaderMaxSlots), share.ReaderSlots)
            : share.ReaderSlots;
    }

    internal int GpuSemanticSlotsFor(int freeVramMegabytes)
    {
        // Without the width review, 14,336 MB free gives 4 slots, 10,240 gives 2 and anything less
        // 1. With it, the thresholds follow the reader's ready size plus 2,048 kept free, which is
        // 11,868 for 4 and 9,308 for 2 when no other adapter is selected.
        var bySettledRoom = ReaderWidthReviewOn
            ? (freeVramMegabytes >= FourReaderSlotsFreeMegabytes ? 4
                : freeVramMegabytes >= TwoReaderSlotsFreeMegabytes ? 2 : 1)
            : freeVramMegabytes >= 14 * 1024 ? 4
                : freeVramMegabytes >= 10 * 1024 ? 2 : 1;

        // Only when the review is off, another adapter is selected, DirectML is requested and the
        // card class setting asks for it, the width is chosen by whether an OCR lane can still
        // start beside the reader.
        if (!ReaderWidthReviewOn
            && bySettledRoom >= 2
            && SelectedNonNvidiaAdapter() is not null
            && OcrContract.RequestedProvider == "directml"
            && CardClassSettings.ForVendorPath(CardClasses.VendorBackendCard).ReaderSlotsByLaneStart)
        {
            // Four slots stay only if a lane starts beside four, otherwise three if a lane starts
            // beside three, otherwise two.
            bySettledRoom = bySettledRoom == 4 && LaneStartsBeside(freeVramMegabytes, 4) ? 4
                : LaneStartsBeside(freeVramMegabytes, 3) ? 3 : 2;
        }

        // Quiet keeps one slot; the result is clamped to 1 and the card ceiling.
        var byProfile = Profile == "quiet" ? 1 : CardReaderMaxSlots;
        return Math.Clamp(Math.Min(bySettledRoom, byProfile), 1, CardReaderMaxSlots);
    }

    /// <summary>
    /// After the reader at this width and one lane, at least LaneStartKeptFreeMegabytes must
    /// remain.
    /// </summary>
    private static bool LaneStartsBeside(int freeVramMegabytes, int slots) =>
        freeVramMegabytes - ReaderReadyMegabytesFor(slots) - LaneMegabytes >= LaneStartKeptFreeMegabytes;

    internal static int FourReaderSlotsFreeMegabytes =>
        ReaderReadyMegabytesFor(4) + ReaderKeptFreeWhileServingMegabytes;

    internal static int TwoReaderSlotsFreeMegabytes =>
        ReaderReadyMegabytesFor(2) + ReaderKeptFreeWhileServingMegabytes;

    /// <summary>
    /// Turned on only by the value "on", compared case-insensitively after trimming.
    /// </summary>
    internal static bool ReaderWidthReviewOn => string.Equals(
        Environment.GetEnvironmentVariable("ZALDAREN_READER_WIDTH_REVIEW")?.Trim(),
        "on", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Lab widths bypass the card tables and are clamped to 1..16.
    /// </summary>
    internal static int? LabReaderSlots() =>
        int.TryParse(Environment.GetEnvironmentVariable("ZALDAREN_LAB_READER_SLOTS"), out var slots)
            ? Math.Clamp(slots, 1, MaxLabReaderSlots)
            : null;

    internal static int? LabReplicaSlots() =>
        int.TryParse(Environment.GetEnvironmentVariable("ZALDAREN_LAB_REPLICA_SLOTS"), out var slots)
            ? Math.Clamp(slots, 1, MaxLabReaderSlots)
            : null;

    internal int ReaderSlotCeiling()
    {
        // Quiet allows one slot; a configured concurrency can only lower the ceiling, after being
        // clamped to 1 and the card maximum.
        var ceiling = Profile == "quiet" ? 1 : CardReaderMaxSlots;
        return int.TryParse(
                Environment.GetEnvironmentVariable("ZALDAREN_SEMANTIC_CONCURRENCY"),
                out var configured)
            ? Math.Min(ceiling, Math.Clamp(configured, 1, CardReaderMaxSlots))
            : ceiling;
    }

    /// <summary>
    /// What a loaded reader is taken to hold on the card, 4,510 MB plus 1,280 MB per slot.
    /// </summary>
    internal static int ReaderResidentFloorMegabytesFor(int slots) =>
        4_510 + slots * SemanticSlotMegabytes;

    internal int ReaderSlotsSupportedBy(
        int freeVramMegabytes,
        int loadedSlots,
        int graphicsOcrLanes,
        int marginMegabytes = 0)
    {
        // Adds back what a loaded reader already holds so re-planning does not count the reader
        // against itself. Free 3,000 MB with 2 slots loaded gives 3,000 + 7,070 = 10,070; one lane
        // takes 3,600, leaving 6,470, which is 1 slot with the review off.
        var room = freeVramMegabytes
            + (loadedSlots > 0 ? ReaderResidentFloorMegabytesFor(loadedSlots) : 0)
            - Math.Max(0, graphicsOcrLanes) * LaneMegabytes
            - marginMegabytes;
        return Math.Min(GpuSemanticSlotsFor(room), ReaderSlotCeiling());
    }

    internal static void ReviseReaderShare(int slots)
    {
        // Only a settled share that holds a reader reserve is revised; the new width is clamped
        // and its reserve recomputed from the ready size.
        lock (GpuShareSync)
        {
            var share = _gpuShare;
            if (share is null || share.ReaderReserveMegabytes <= 0) return;
            slots = Math.Clamp(slots, 1, CardReaderMaxSlots);
            _gpuShare = share with
            {
                ReaderSlots = slots,
                ReaderReserveMegabytes = ReaderReadyMegabytesFor(slots)
            };
        }
    }

    internal static GpuShare? CurrentShare
    {
        get
        {
            lock (GpuShareSync) { return _gpuShare; }
        }
    }

    /// <summary>
    /// Up to 16 processors allow one slot, beyond that one per 8 (32 processors give 4). Memory
    /// allows one per 3 GiB; commit, profile and the four-slot maximum cap the result, which is at
    /// least 1.
    /// </summary>
    private int CpuSemanticConcurrency()
    {
        var processorCeiling = LogicalProcessors <= MaxLabReaderSlots
            ? 1
            : Math.Max(1, LogicalProcessors / ThreadsPerRequestSlot);
        var memoryCeiling = Math.Max(1, (int)(AvailableMemoryBytes / (3L * 1024 * 1024 * 1024)));
        var profileCeiling = Profile switch
        {
            "quiet" => 1,
            _ => MaxSemanticSlots
        };
        var commitMegabytes = AvailableCommitProbe();
        var commitCeiling = CpuReaderSlotsThatCommit(commitMegabytes, MaxSemanticSlots);
        return Math.Clamp(
            Math.Min(Math.Min(Math.Min(processorCeiling, memoryCeiling), commitCeiling), profileCeiling),
            1,
            MaxSemanticSlots);
    }

    internal static int CpuReaderSlotsThatCommit(long? availableCommitMegabytes, int ceiling)
    {
        // An unknown commit charge leaves the ceiling in force.
        if (availableCommitMegabytes is not long available) return ceiling;
        const long fixedCommit = CpuReaderFixedCommitMegabytes;
        const long commitLeftPerExtraSlot = CpuReaderCommitLeftMegabytes;
        const long slotClaim = SemanticSlotMegabytes;
        // Available commit 12,000 gives (12,000 - 4,520 - 2,187) / 1,280 = 4 slots; 7,000 gives 0,
        // which the clamp lifts to 1.
        return (int)Math.Clamp((available - fixedCommit - commitLeftPerExtraSlot) / slotClaim, 1, ceiling);
    }

    internal static CommitRefusal? ReplicaCommitRefusal((long LimitMegabytes, long AvailableMegabytes)? commit, int slots)
    {
        // With no commit reading there is nothing to refuse.
        if (commit is not { } value) return null;
        var (limitMegabytes, availableMegabytes) = value;
        var needed = ReplicaHostCommitMegabytesFor(slots);
        var margin = CommitMarginMegabytesFor(limitMegabytes);
        // Example: a 65,536 MB limit has an 8,192 margin; 2 shipped CUDA slots need 3,700 + 1,200
        // + 1,664 = 6,564; with 14,000 available only 7,436 would remain, so the start is refused.
        if (availableMegabytes - needed >= margin) return null;
        return new CommitRefusal(limitMegabytes, availableMegabytes, needed, margin);
    }

    internal static long CommitMarginMegabytesFor(long limitMegabytes) =>
        Math.Max(CommitMarginFloorMegabytes, limitMegabytes / CommitMarginLimitDivisor);

    internal static int ReplicaHostCommitMegabytesFor(int slots) =>
        ReplicaReadyMegabytesFor(slots) + ReplicaHostCommitBeyondCardMegabytes;

    /// <summary>
    /// Two thirds of available memory is what the lane planners divide among lanes.
    /// </summary>
    internal long SpendableMemoryBytes => (long)(AvailableMemoryBytes * 0.66);

    /// <summary>
    /// Cached on first use; the first call may probe the card and settle the process-wide share.
    /// </summary>
    public OcrLanePlan PlanOcrLanes() =>
        _ocrLanePlan ??= ComputeOcrLanePlan();

    internal OcrLanePlan? PlanExclusiveOcrLanes(
        int freeVramMegabytes,
        bool measured,
        bool enhanced = false)
    {
        // Enhanced lanes cost 5,600 MB each after 4,096 is kept free, at most 2 lanes of 4
        // threads; 16,000 MB free gives 11,904 / 5,600 = 2.
        if (enhanced)
        {
            var lanes = (freeVramMegabytes - CardKeptFreeMegabytes)
                / EnhancedLaneMegabytes;
            if (!measured || lanes <= 0) return null;
            return new OcrLanePlan(Math.Min(2, lanes), 4, true);
        }

        var provider = OcrContract.RequestedProvider;
        // Ordinary exclusive lanes need a measured card, a provider other than cpu with 3,072 MB
        // or more free, and room for one lane beside the kept-free amount; the lanes are then
        // planned with no reader reserve.
        if (!measured
            || !ShouldUseGpuOcrPlan(provider, freeVramMegabytes)
            || freeVramMegabytes < CardKeptFreeMegabytes + LaneMegabytes)
            return null;
        return PlanGpuLanes(freeVramMegabytes, 0);
    }

    internal OcrLanePlan? PlanEnhancedLanesBesideReaders(
        GraphicsPlacement? placement,
        IReadOnlyDictionary<string, int>? free,
        Func<string, bool> readerResidentOn,
        bool oneDocument = false)
    {
        // Enhanced lanes beside readers are planned only for a pinned placement that allows cards
        // and has per-card readings.
        if (placement is null
            || !placement.Pinned
            || placement.NoCardAllowed
            || free is null)
            return null;

        var eligible = new List<(string Card, int Lanes)>();
        foreach (var card in placement.Cards)
        {
            var uuid = card.Card.Uuid;
            var reader = string.Equals(uuid, placement.ReaderUuid,
                StringComparison.OrdinalIgnoreCase);
            var reasoner = string.Equals(uuid, placement.ReasonerUuid,
                StringComparison.OrdinalIgnoreCase);
            // A reasoner's card is skipped unless a single document runs with reader and reasoner
            // together on that same card.
            if (reasoner && !(oneDocument && !placement.Separate && reader))
                continue;
            if (placement.WorkerUuid is not null && !placement.IsWorker(uuid)) continue;
            // Cards that host the reader or a replica are used only once that reader is resident,
            // and cards without a reading are skipped.
            if ((reader || card.ReaderReplica) && !readerResidentOn(uuid)) continue;
            if (!free.TryGetValue(uuid, out var freeMegabytes)) continue;

            // The reader's card keeps 4,096 free and others 1,536, plus 1,024 when a display is
            // active; a plain card with 14,000 free gives (14,000 - 1,536) / 5,600 = 2 lanes.
            var floor = (reader
                ? CardKeptFreeMegabytes
                : CardBaselineMegabytes)
                + (card.Card.DisplayActive == true
                    ? DisplayMarginMegabytes
                    : 0);
            // A reasoner's card takes at most one enhanced lane, other cards at most two.
            var lanes = Math.Min(reasoner ? 1 : 2,
                Math.Max(0, freeMegabytes - floor) / EnhancedLaneMegabytes);
            if (lanes > 0) eligible.Add((uuid, lanes));
        }

        if (eligible.Count == 0) return null;
        // Ordering false before true lists the reader's card last, so the interleaved lanes go to
        // the other cards first.
        return CardLanePlan([.. eligible.OrderBy(card =>
            string.Equals(card.Card, placement.ReaderUuid,
                StringComparison.OrdinalIgnoreCase))]);
    }

    internal static OcrLanePlan? PlanEnhancedLaneBesideOneCardReader(
        int freeVramMegabytes,
        bool measured,
        bool readerResidentOnCard,
        bool? displayActive = null)
    {
        // One enhanced lane beside a single-card reader needs 4,096 + 1,024 + 5,600 = 10,720 MB
        // free, or 9,696 when the display is known to be off; an unknown display is charged the
        // margin.
        if (!(measured && readerResidentOnCard)
            || freeVramMegabytes < EnhancedBesideOneCardReaderMegabytes(displayActive))
            return null;
        return new OcrLanePlan(1, 4, true);
    }

    internal static int EnhancedBesideOneCardReaderMegabytes(bool? displayActive) =>
        CardKeptFreeMegabytes
        + (displayActive == false ? 0 : DisplayMarginMegabytes)
        + EnhancedLaneMegabytes;

    /// <summary>
    /// A copy with the plan preset, so its PlanOcrLanes and ApplyTo use that plan without probing
    /// the card.
    /// </summary>
    internal ResourceBudget ForExclusiveOcrPlan(OcrLanePlan plan) =>
        new(LogicalProcessors, CpuBudget, WorkerThreads, MaxWorkers, AvailableMemoryBytes, Profile)
        {
            _ocrLanePlan = plan
        };

    internal GpuShare ShareTheCard(bool readerAsking)
    {
        lock (GpuShareSync)
        {
            // Remembered for later callers that plan only for OCR.
            if (readerAsking)
                _readerAsked = true;

            var decided = _gpuShare;
            // A settled share is returned unless the reader now asks and that share was planned
            // without a reader reserve; then it is planned again.
            if (decided is not null && (!readerAsking || decided.ReaderReserveMegabytes != 0))
                return decided;

            // A share planned while the driver tool was silent is reused for up to a minute for
            // callers with the same readerAsking flag.
            if (_unmeasuredShare is { } unmeasured
                && unmeasured.ReaderAsking == readerAsking
                && Environment.TickCount64 - unmeasured.TickCount < UnmeasuredShareAskedAgainAfterMilliseconds)
                return unmeasured.Decided;

            // Uses the startup patience, so the first planning can wait for a slow driver tool.
            var (freeVramMegabytes, measured, unanswered) = DetectFreeNvidiaMemory(atStartup: true);
            var share = ComputeGpuShare(freeVramMegabytes, readerAsking || _readerAsked);
            // Lanes are spread over other cards only when the card was measured and a pinned
            // placement allows cards.
            if (measured && GraphicsPlacement.PinnedPlacement is { NoCardAllowed: false } placement)
                share = SpreadAcrossCards(share, placement);

            // A silent driver tool makes the share provisional: it is logged the first time and
            // kept aside instead of becoming the settled share.
            if (!measured && unanswered)
            {
                if (_unmeasuredShare is null)
                    EngineLog.Write($"The graphics card could not be measured when its share was planned (the driver tool did not answer); this plan leaves the card out and the card is asked again in a minute.");
                _unmeasuredShare = (share, readerAsking, Environment.TickCount64);
                return share;
            }

            // A measured share, or one where the card was absent rather than silent, becomes the
            // settled share and clears any provisional one.
            _unmeasuredShare = null;
            _gpuShare = share;
            return share;
        }
    }

    internal static void ResetCardAccountForTesting()
    {
        lock (GpuShareSync)
        {
            _gpuShare = null;
            _unmeasuredShare = null;
            _readerAsked = false;
        }

        // Also forgets the placement and the spent startup patience, so the next test probes as at
        // startup.
        GraphicsPlacement.Forget();
        Volatile.Write(ref _startupPatienceSpent, 0);
    }

    /// <summary>
    /// What the reader claims on the card, 5,500 plus the flash-attention extra plus 1,280 per
    /// slot; 2 slots without the extra claim 8,060.
    /// </summary>
    internal static int ReaderReserveMegabytesFor(int slots) =>
        5_500 + FlashAttentionOffExtraMegabytes() + slots * SemanticSlotMegabytes;

    /// <summary>
    /// A replica is given 1,024 MB beyond its ready size.
    /// </summary>
    internal static int ReplicaClaimMegabytesFor(int slots) =>
        ReplicaReadyMegabytesFor(slots) + 1_024;

    /// <summary>
    /// Tries the widest width first and returns 0 when not even one slot fits.
    /// </summary>
    internal static int WidestReplicaSlotsThatFit(int freeVramMegabytes)
    {
        for (var slots = CardReaderMaxSlots; slots >= 1; slots--)
        {
            if (ReplicaClaimMegabytesFor(slots) <= freeVramMegabytes)
                return slots;
        }

        return 0;
    }

    internal int ReplicaSlotsFor(int roomMegabytes)
    {
        // A lab replica width wins; without the shipped CUDA reader, or with a lab reader width,
        // the settled-room table decides.
        if (LabReplicaSlots() is { } lab) return lab;
        if (!ShippedReaderOnCuda || LabReaderSlots() is not null)
            return GpuSemanticSlotsFor(roomMegabytes);
        // For the shipped reader on CUDA, the wider of the table and the width that fits beside
        // lanes at replica prices with only 512 MB kept free, capped by the slot ceiling.
        return Math.Clamp(
            Math.Max(
                GpuSemanticSlotsFor(roomMegabytes),
                ShippedReaderSlotsBesideLanes(roomMegabytes, ReplicaReadyMegabytesFor, 512)),
            1,
            ReaderSlotCeiling());
    }

    /// <summary>
    /// Without another adapter, 4,700 plus 1,280 per slot (4 slots: 9,820); with one selected,
    /// 4,400 plus the flash-attention extra plus the same per-slot amount.
    /// </summary>
    internal static int ReaderReadyMegabytesFor(int slots) =>
        (SelectedNonNvidiaAdapter() is null
            ? ReaderReadyBaseMegabytes
            : VulkanReaderReadyBaseMegabytes + FlashAttentionOffExtraMegabytes())
        + slots * SemanticSlotMegabytes;

    /// <summary>
    /// 600 MB extra when flash attention is planned off, otherwise nothing.
    /// </summary>
    private static int FlashAttentionOffExtraMegabytes() =>
        SemanticExtractionClient.FlashAttentionOffPlanned
            ? FlashAttentionOffComputeExtraMegabytes
            : 0;

    /// <summary>
    /// The shipped reader's replica costs 3,700 plus 600 per slot (4 slots: 6,100); any other
    /// reader is priced as a ready reader.
    /// </summary>
    internal static int ReplicaReadyMegabytesFor(int slots) =>
        ShippedReaderOnCuda
            ? QwenReplicaBaseMegabytes + slots * QwenReplicaSlotMegabytes
            : ReaderReadyMegabytesFor(slots);

    internal static int WidestReaderSlotsThatFit(int freeVramMegabytes)
    {
        // Starts from the larger of the card ceiling and any lab width, so lab widths above the
        // card ceiling can be found; 12,000 MB free fits 5 slots at 5,500 + 1,280 per slot without
        // the extra.
        for (var slots = Math.Max(CardReaderMaxSlots, LabReaderSlots() ?? 0); slots >= 1; slots--)
        {
            if (ReaderReserveMegabytesFor(slots) <= freeVramMegabytes)
                return slots;
        }

        return 0;
    }

    internal IReadOnlyList<(int Slots, int FreeMegabytes)> ReaderWidthSteps()
    {
        var steps = new List<(int Slots, int FreeMegabytes)>();
        var widest = 0;
        var ceiling = ReaderSlotCeiling();
        // Scans free memory from 0 to 64 GiB in 1 MB steps and records the first amount at which
        // the allowed width grows, stopping once the ceiling is reached.
        for (var free = 0; free <= 65_536 && widest < ceiling; free++)
        {
            var fits = WidestReaderSlotsThatFit(free);
            // A width counts only if it both fits the reader's claim and is allowed by the
            // settled-room table and the ceiling.
            var slots = fits == 0 ? 0 : Math.Min(Math.Min(GpuSemanticSlotsFor(free), ceiling), fits);
            if (slots > widest)
            {
                steps.Add((slots, free));
                widest = slots;
            }
        }

        return steps;
    }

    internal static (int Megabytes, bool Measured) ProbeFreeVram()
    {
        // A test reading, when set, replaces the card probe here and in ProbeCardPresence.
        if (FreeVramReading is { } reading)
            return reading();
        // A runtime probe: one attempt with the 3-second timeout and no startup retries.
        var (megabytes, measured, _) = DetectFreeNvidiaMemory(atStartup: false);
        return (megabytes, measured);
    }

    internal static (bool Measured, bool Unanswered) ProbeCardPresence()
    {
        // The test reading reports whether the card was measured and never reports the driver as
        // silent.
        if (FreeVramReading is { } reading)
            return (reading().Measured, false);
        var (_, measured, unanswered) = DetectFreeNvidiaMemory(atStartup: true);
        return (measured, unanswered);
    }

    internal static Func<(int Megabytes, bool Measured)>? FreeVramReading { get; set; }

    internal GpuShare ComputeGpuShare(int freeVramMegabytes, bool readerPresent)
    {
        // Example with the review off and no other adapter: 16,000 MB free gives 4 slots and a
        // 9,820 ready size, so 10,844 stays free beside lanes and (16,000 - 10,844) / 3,600 = 1
        // card lane.
        var readerSlots = readerPresent ? GpuSemanticSlotsFor(freeVramMegabytes) : 0;
        // With the review on, a reader wider than two is narrowed to two when that is the
        // difference between no OCR lane and one OCR lane beside it.
        if (ReaderWidthReviewOn
            && readerSlots > 2
            && ShouldUseGpuOcrPlan(OcrContract.RequestedProvider, freeVramMegabytes)
            && freeVramMegabytes - KeptFreeBesideLanes(ReaderReadyMegabytesFor(readerSlots)) < LaneMegabytes
            && freeVramMegabytes - KeptFreeBesideLanes(ReaderReadyMegabytesFor(2)) >= LaneMegabytes)
            readerSlots = 2;

        var readerReserve = readerPresent ? ReaderReadyMegabytesFor(readerSlots) : 0;
        // Card lanes are planned only when at least one lane fits beside what is kept free;
        // otherwise the OCR plan falls back to the processor.
        var ocrPlan = freeVramMegabytes - KeptFreeBesideLanes(readerReserve) >= LaneMegabytes
            ? PlanGpuLanes(freeVramMegabytes, readerReserve)
            : PlanCpuLanes();
        return new GpuShare(readerSlots, readerReserve, ocrPlan);
    }

    /// <summary>
    /// No reader keeps 4,096 free; a reader keeps its ready size plus the larger of 1,024 and the
    /// gap between its claim and ready sizes, and at least 4,096.
    /// </summary>
    private static int KeptFreeBesideLanes(int readerReserveMegabytes) =>
        readerReserveMegabytes <= 0
            ? CardKeptFreeMegabytes
            : Math.Max(
                readerReserveMegabytes + Math.Max(1_024, ReaderClaimAboveReadyMegabytes()),
                CardKeptFreeMegabytes);

    private static int ReaderClaimAboveReadyMegabytes() =>
        ReaderReserveMegabytesFor(0) - ReaderReadyMegabytesFor(0);

    internal GpuShare SpreadAcrossCards(GpuShare share, GraphicsPlacement placement)
    {
        // Spreading applies only to the CUDA path with a measured card; a cpu or DirectML
        // provider, another adapter or an unmeasured placement leaves the share as it is.
        if (string.Equals(OcrContract.RequestedProvider?.Trim(), "cpu", StringComparison.OrdinalIgnoreCase)
            || OcrContract.RequestedProvider == "directml"
            || SelectedNonNvidiaAdapter() is not null
            || placement.MeasuredUuid is not { } measured)
            return share;

        var planned = share.OcrPlan.UsesGpu ? share.OcrPlan.Lanes : 0;
        // Other cards are taken without a display first, then by rank, and only worker cards when
        // workers are named.
        var others = placement.Cards
            .Where(card => !string.Equals(card.Card.Uuid, measured, StringComparison.OrdinalIgnoreCase))
            .Where(card => placement.WorkerUuid is null || placement.IsWorker(card.Card.Uuid))
            .OrderBy(card => card.Card.DisplayActive == true)
            .ThenBy(card => card.Rank)
            .Select(card =>
            {
                var display = card.Card.DisplayActive == true;
                // A replica's card keeps the replica's claim free, and its lanes now and at most
                // are the same number.
                if (card.ReaderReplica)
                {
                    var besideReplica = LanesBesideResident(
                        card.Card.FreeMiB,
                        ReplicaReadyMegabytesFor(card.ReplicaSlots) + 1_024,
                        display);
                    return (Card: card.Card.Uuid, Reasoner: card.Reasoner, Now: besideReplica, AtMost: besideReplica);
                }

                // A plain card's lanes now follow its current free memory; its lanes at most
                // follow its total less 1,536, unless a display is active, when only the current
                // figure counts.
                var now = LanesBesideResident(card.Card.FreeMiB, 0, display);
                var atMost = display
                    ? now
                    : Math.Max(now, LanesBesideResident(card.Card.TotalMiB - CardBaselineMegabytes, 0));
                return (Card: card.Card.Uuid, Reasoner: card.Reasoner, Now: now, AtMost: atMost);
            })
            .Where(card => card.AtMost > 0)
            .ToArray();

        // Each reader, the main one plus every replica, takes feeder threads away from the
        // processor share left for lanes.
        var readers = 1 + placement.Cards.Count(card => card.ReaderReplica);
        var fed = CudaLanesTheProcessorFeeds(readers);
        // With no other card that can take lanes, only the lane count is capped at what the
        // processor can feed, with threads spread over that count.
        if (others.Length == 0)
            return planned <= fed
                ? share
                : share with
                {
                    OcrPlan = share.OcrPlan with
                    {
                        Lanes = fed,
                        ThreadsPerLane = Math.Clamp(CpuBudget / fed, 1, 4)
                    }
                };

        // The total is capped by half the budget, 768 MB of spendable memory per lane, the profile
        // (2 when quiet, 8 per card otherwise) and what the processor feeds.
        var byProcessor = Math.Max(1, CpuBudget / 2);
        var byMemory = Math.Max(1, (int)(SpendableMemoryBytes / (768L * 1024 * 1024)));
        var byProfile = Profile == "quiet" ? 2 : GpuLaneCeiling * (others.Length + 1);
        var total = Math.Min(Math.Min(Math.Min(byProcessor, byMemory), byProfile), fed);
        // The reader's card keeps one lane, if any were planned, only without named workers and
        // when every other card is a reasoner or has no room now.
        var onReaderCard = placement.WorkerUuid is null
            && (others.All(card => card.Reasoner) || others.All(card => card.Now == 0))
                ? Math.Min(1, planned)
                : 0;
        var toSpread = Math.Max(0, total - onReaderCard);

        var counts = new int[others.Length];
        var spread = 0;
        var placed = true;
        // Hands out lanes one per card per round up to each card's maximum. With 5 to spread and
        // maxima [3, 1], the rounds give [1, 1], [2, 1], [3, 1], then nothing more fits, so 4 are
        // placed.
        while (placed && spread < toSpread)
        {
            placed = false;
            for (var index = 0; index < others.Length && spread < toSpread; index++)
            {
                if (counts[index] < others[index].AtMost)
                {
                    counts[index]++;
                    spread++;
                    placed = true;
                }
            }
        }

        // When no other card took a lane, the reader's card keeps its plan capped at the total.
        if (spread == 0)
            return planned <= total
                ? share
                : share with
                {
                    OcrPlan = share.OcrPlan with
                    {
                        Lanes = total,
                        ThreadsPerLane = Math.Clamp(CpuBudget / total, 1, 4)
                    }
                };

        // Lanes placed beyond what a card's free memory covers now, such as 3 placed where only 1
        // fits now, are recorded as held at start.
        var heldAtStart = others
            .Select((card, index) => (card.Card, Held: counts[index] - Math.Min(card.Now, counts[index])))
            .Where(card => card.Held > 0)
            .ToDictionary(card => card.Card, card => card.Held, StringComparer.OrdinalIgnoreCase);
        // Other cards come first in the interleaving and the measured card last, with only its
        // kept lane.
        var plan = CardLanePlan([
            .. others.Select((card, index) => (card.Card, counts[index])),
            (measured, onReaderCard)]);
        var spreadShare = share with
        {
            OcrPlan = heldAtStart.Count != 0 ? plan with { HeldAtStart = heldAtStart } : plan
        };
        // With lanes moved off the reader's card, the reader may widen on that card's current free
        // memory.
        return WidenBesideOtherCardsLanes(
            spreadShare,
            placement.Cards
                .FirstOrDefault(card => string.Equals(card.Card.Uuid, measured, StringComparison.OrdinalIgnoreCase))
                ?.Card.FreeMiB);
    }

    internal GpuShare WidenBesideOtherCardsLanes(GpuShare share, int? readerCardFreeMegabytes)
    {
        // Widening applies only to the shipped reader on CUDA with a reader share, a known free
        // figure and no lab width; it can grow the width but never shrink it.
        if (!ShippedReaderOnCuda
            || share.ReaderSlots <= 0
            || readerCardFreeMegabytes is not { } free
            || LabReaderSlots() is not null)
            return share;

        var widest = Math.Min(
            ShippedReaderSlotsBesideLanes(free, ReaderReadyMegabytesFor, ReaderKeptFreeWhileServingMegabytes),
            ReaderSlotCeiling());
        return widest <= share.ReaderSlots
            ? share
            : share with
            {
                ReaderSlots = widest,
                ReaderReserveMegabytes = ReaderReadyMegabytesFor(widest)
            };
    }

    internal int CudaLanesTheProcessorFeeds(int readers)
    {
        // A measured tuning for CUDA lanes decides the count outside quiet.
        if (Profile != "quiet"
            && ParallelismProfileStore.For("ocr-cuda") is { Source: "measured" } tuning)
            return Math.Max(1, tuning.Best.Workers);

        // Otherwise, 16 processors at the performance share with one reader give (16 - 2) / 4 = 3
        // lanes, while quiet gives 16 × 0.25 - 2 = 2, which the minimum lifts to 1.
        var machineShare = OcrShareOfMachine(Profile == "quiet" ? "quiet" : "performance");
        var feedable = LogicalProcessors * machineShare - ReaderFeedThreads * Math.Max(1, readers);
        return Math.Max(1, (int)(feedable / CudaLaneFeedThreads));
    }

    private OcrLanePlan CardLanePlan(IReadOnlyList<(string Card, int Lanes)> cards)
    {
        // Interleaves the cards one lane at a time: [(A, 2), (B, 1), (C, 0)] gives A, B, A.
        // Negative counts count as zero.
        var remaining = cards.Select(card => Math.Max(0, card.Lanes)).ToArray();
        var total = remaining.Sum();
        var laneCards = new List<string>(total);
        while (laneCards.Count < total)
        {
            for (var index = 0; index < cards.Count; index++)
            {
                if (remaining[index] > 0)
                {
                    laneCards.Add(cards[index].Card);
                    remaining[index]--;
                }
            }
        }

        var lanes = laneCards.Count;
        // Threads per lane are the budget divided by the lanes, between 1 and 4.
        return new OcrLanePlan(lanes, Math.Clamp(CpuBudget / Math.Max(1, lanes), 1, 4), true)
        {
            LaneCards = laneCards
        };
    }

    internal OcrLanePlan WithOtherCardsLanes(OcrLanePlan readerCardPlan)
    {
        // Merges a reader-card plan with the other cards' lanes from the settled share; without a
        // pinned, card-allowing placement with a measured card, a spread share or card lanes, the
        // plan is returned as is.
        if (GraphicsPlacement.PinnedPlacement is not { NoCardAllowed: false } placement
            || placement.MeasuredUuid is not { } measured
            || CurrentShare?.OcrPlan.LaneCards is not { } laneCards
            || !readerCardPlan.UsesGpu)
            return readerCardPlan;

        // Lanes held at start are left out, and cards left with no lanes are dropped.
        var others = laneCards
            .Where(card => !string.Equals(card, measured, StringComparison.OrdinalIgnoreCase))
            .GroupBy(card => card, StringComparer.OrdinalIgnoreCase)
            .Select(group => (Card: group.Key,
                Lanes: group.Count() - (CurrentShare?.OcrPlan.HeldAtStart?.GetValueOrDefault(group.Key) ?? 0)))
            .Where(card => card.Lanes > 0)
            .ToArray();
        if (others.Length == 0)
            return readerCardPlan;

        // Here the reader's card is listed first, and the free reading taken when the reader-card
        // plan was made is carried over.
        return CardLanePlan([(measured, readerCardPlan.Lanes), .. others]) with
        {
            FreeGraphicsMemoryAtPlanningMib = readerCardPlan.FreeGraphicsMemoryAtPlanningMib
        };
    }

    internal static int LanesBesideResident(int freeMegabytes, int residentMegabytes, bool displayActive = false)
    {
        // No lanes when the provider is cpu or the card has less than 3,072 MB free.
        if (!ShouldUseGpuOcrPlan(OcrContract.RequestedProvider, freeMegabytes))
            return 0;

        // A resident keeps its size plus 1,536, and at least 4,096, free; a card with nothing
        // resident keeps 1,536; a display adds 1,024.
        var keptFree = residentMegabytes > 0
            ? Math.Max(residentMegabytes + CardBaselineMegabytes, CardKeptFreeMegabytes)
            : CardBaselineMegabytes;
        if (displayActive)
            keptFree += DisplayMarginMegabytes;

        // Each lane is priced at 3,900 or more; 12,000 free on a plain card without a display
        // gives (12,000 - 1,536) / 3,900 = 2 lanes, at most 8.
        var lane = Math.Max(LaneMegabytes, UncappedLaneMegabytes);
        var room = freeMegabytes - keptFree;
        return room < lane ? 0 : Math.Min(GpuLaneCeiling, room / lane);
    }

    /// <summary>
    /// A 3,900 MB price gives a 2,900 ceiling and the enhanced 5,600 gives 4,600.
    /// </summary>
    internal static int LaneCeilingMegabytes(int priceMegabytes) =>
        priceMegabytes - LaneCeilingMarginMegabytes;

    /// <summary>
    /// The lane ceiling is always passed; the card UUID and the floor to respect on it are added
    /// only when the card is known.
    /// </summary>
    internal static IReadOnlyDictionary<string, string> OcrLaneCompactionOptions(GraphicsCard? card, bool enhanced)
    {
        var options = new Dictionary<string, string>
        {
            [OcrLaneCeilingVariable] = LaneCeilingMegabytes(enhanced ? EnhancedLaneMegabytes : UncappedLaneMegabytes)
                .ToString(CultureInfo.InvariantCulture)
        };
        if (card is null)
            return options;

        options[OcrCardUuidVariable] = card.Uuid;
        options[OcrCardFloorVariable] = CardLaneGuard.FloorMegabytes(false, card.DisplayActive == true)
            .ToString(CultureInfo.InvariantCulture);
        return options;
    }

    internal static GraphicsCard? UnpinnedOcrCard(
        IReadOnlyList<GraphicsCard>? inventory,
        string? visible,
        string? deviceOrder)
    {
        // Without a visible-devices setting, the card is known only when the inventory holds
        // exactly one.
        if (inventory is not { Count: > 0 })
            return null;
        if (string.IsNullOrWhiteSpace(visible))
            return inventory.Count == 1 ? inventory[0] : null;

        // Otherwise the operator's setting must resolve to one listed card.
        var (kind, uuid) = GraphicsCards.OperatorCard(inventory, visible, deviceOrder);
        if (kind != GraphicsCards.OperatorCardKind.Card)
            return null;
        return inventory.FirstOrDefault(card =>
            string.Equals(card.Uuid, uuid, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Every lane already starting and the new one are charged. 10,000 MB free with 1 starting
    /// leaves 10,000 - 7,200 = 2,800, which is above 1,280, so the start is admitted; an unmeasured
    /// card is never admitted here.
    /// </summary>
    internal static bool AdmitsGpuLaneStart(int freeVramMegabytes, bool measured, int lanesAlreadyStarting) =>
        measured
        && freeVramMegabytes - (Math.Max(0, lanesAlreadyStarting) + 1) * LaneMegabytes >= LaneStartKeptFreeMegabytes;

    internal static IDisposable? TryAdmitGpuLaneStart() =>
        TryAdmitGpuLaneStart(out _);

    internal static IDisposable? TryAdmitGpuLaneStart(out int freeVramMegabytes)
    {
        lock (GpuLaneAdmissionSync)
        {
            // The probe and its retries run under the admission lock, so other admissions wait up
            // to two retry pauses plus the probe times.
            var (free, measured, standIn) = AdmissionProbe(null);
            for (var attempt = 1; !measured && attempt < CardProbeAttempts; attempt++)
            {
                Thread.Sleep(CardProbeRetryMilliseconds);
                (free, measured, standIn) = AdmissionProbe(null);
            }

            freeVramMegabytes = measured ? free : CardNotRead;
            // Table and Selmetec megabytes still starting are taken off the reading before the
            // lane check; a null return means the start is refused.
            if (measured
                && !AdmitsGpuLaneStart(free - TableMegabytesStartingLocked(null, standIn), measured, _gpuLaneStartsInFlight))
                return null;
            // An unreadable card does not block the start: it is logged at most once a minute,
            // counted and admitted.
            if (!measured)
                NoteLaneStartedUnread();

            // The count stays raised until the returned claim is disposed, so callers must dispose
            // it once the lane has started or failed.
            _gpuLaneStartsInFlight++;
            return new GpuLaneClaim();
        }
    }

    internal static bool CardRoomReadForLane(string? card)
    {
        lock (GpuLaneAdmissionSync)
        {
            // Answers the same question as an admission without retries and without claiming; an
            // unmeasured card answers false.
            if (card is null)
            {
                var (free, measured, standIn) = AdmissionProbe(null);
                return AdmitsGpuLaneStart(
                    free - TableMegabytesStartingLocked(null, standIn),
                    measured,
                    _gpuLaneStartsInFlight);
            }

            var (cardFree, cardMeasured, cardStandIn) = AdmissionProbe(card);
            return cardMeasured
                && AdmitsPinnedLaneStart(card, cardFree, _cardLaneStartsInFlight.GetValueOrDefault(card), cardStandIn);
        }
    }

    private static bool AdmitsPinnedLaneStart(string card, int free, int starting, bool standIn)
    {
        // A pinned card other than the measured one is checked against its own lane price and
        // floor; the measured card, or no placement, uses the general rule.
        free -= TableMegabytesStartingLocked(card, standIn);
        var placement = GraphicsPlacement.PinnedPlacement;
        var cardPlan = placement is not null
            && !string.Equals(placement.MeasuredUuid, card, StringComparison.OrdinalIgnoreCase)
                ? placement.On(card)
                : null;
        if (cardPlan is not null)
            return free - (Math.Max(0, starting) + 1) * CardLaneGuard.LaneMegabytesOn(card)
                >= CardLaneGuard.FloorMegabytes(false, cardPlan.Card.DisplayActive == true);
        return AdmitsGpuLaneStart(free, true, starting);
    }

    internal static IDisposable? TryAdmitGpuLaneStart(string? card, out int freeVramMegabytes)
    {
        // Without a card this is the unpinned admission.
        if (card is null)
            return TryAdmitGpuLaneStart(out freeVramMegabytes);

        lock (GpuLaneAdmissionSync)
        {
            var (free, measured, standIn) = AdmissionProbe(card);
            for (var attempt = 1; !measured && attempt < CardProbeAttempts; attempt++)
            {
                Thread.Sleep(CardProbeRetryMilliseconds);
                (free, measured, standIn) = AdmissionProbe(card);
            }

            freeVramMegabytes = measured ? free : CardNotRead;
            // A card not yet in the dictionary counts as zero starts.
            _cardLaneStartsInFlight.TryGetValue(card, out var starting);
            if (measured && !AdmitsPinnedLaneStart(card, free, starting, standIn))
                return null;
            if (!measured)
                NoteLaneStartedUnread();

            // Each card counts its own starts, released by the claim's Dispose.
            _cardLaneStartsInFlight[card] = starting + 1;
            return new GpuLaneClaim(card);
        }
    }

    private static int TableMegabytesStartingLocked(string? card, bool standIn) =>
        (standIn ? _tableColdMegabytesInFlight : _tableMegabytesInFlight)
            .GetValueOrDefault(card ?? OneCardKey);

    /// <summary>
    /// Free 6,000 with 1,000 already starting, a 1,024 price and 1,536 kept free leaves 3,976, so
    /// the tenant fits.
    /// </summary>
    internal static bool TableLaneFits(int freeMegabytes, int keptFreeMegabytes, int priceMegabytes, int othersStartingMegabytes) =>
        freeMegabytes - Math.Max(0, othersStartingMegabytes) - priceMegabytes >= keptFreeMegabytes;

    /// <summary>
    /// On the reader's card the floor rises to 1,280 of reader growth, plus the whole reader
    /// reserve while the reader is not yet resident; a reserve of 9,820 then keeps 11,100 free.
    /// </summary>
    internal static int TableLaneKeptFreeMegabytes(bool readersCard, bool displayActive, bool readerResident, int readerReserveMegabytes) =>
        readersCard
            ? Math.Max(
                CardLaneGuard.FloorMegabytes(false, displayActive),
                ReaderGrowthMegabytes + (readerResident ? 0 : Math.Max(0, readerReserveMegabytes)))
            : CardLaneGuard.FloorMegabytes(false, displayActive);

    /// <summary>
    /// A warm tenant is charged only its 256 MB growth, a cold one the full 1,024; the cold price
    /// is always recorded in the cold dictionary.
    /// </summary>
    internal static IDisposable? TryAdmitTableLane(string? card, bool warm, bool readersCard, bool displayActive, out int freeMegabytes) =>
        TryAdmitCardTenant(card, warm ? TableLaneGrowthMegabytes : TableLaneMegabytes, TableLaneMegabytes,
            readersCard, displayActive, out freeMegabytes);

    internal static IDisposable? TryAdmitSelmetecLane(string? card, bool warm, bool readersCard, bool displayActive, out int freeMegabytes) =>
        TryAdmitCardTenant(card, warm ? SelmetecLaneGrowthMegabytes : SelmetecLaneMegabytes, SelmetecLaneMegabytes,
            readersCard, displayActive, out freeMegabytes);

    private static IDisposable? TryAdmitCardTenant(
        string? card,
        int price,
        int coldPrice,
        bool readersCard,
        bool displayActive,
        out int freeMegabytes)
    {
        // Read before taking the admission lock, so this method never holds the share lock and the
        // admission lock at once.
        var readerReserve = ReaderReserveMegabytes;
        lock (GpuLaneAdmissionSync)
        {
            var (free, measured, standIn) = AdmissionProbe(card);
            for (var attempt = 1; !measured && attempt < CardProbeAttempts; attempt++)
            {
                Thread.Sleep(CardProbeRetryMilliseconds);
                (free, measured, standIn) = AdmissionProbe(card);
            }

            freeMegabytes = measured ? free : CardNotRead;
            // Unlike lane starts, a tenant is refused when the card could not be read.
            if (!measured)
                return null;
            // A remembered reading charges the tenant at least its cold price.
            if (standIn)
                price = Math.Max(price, coldPrice);

            // Lanes starting on the same card are charged at their lane price along with the
            // tenants still starting.
            var lanesStarting = card is null
                ? _gpuLaneStartsInFlight * LaneMegabytes
                : _cardLaneStartsInFlight.GetValueOrDefault(card) * CardLaneGuard.LaneMegabytesOn(card);
            var keptFree = TableLaneKeptFreeMegabytes(readersCard, displayActive, ReaderOnCard, readerReserve);
            if (!TableLaneFits(free, keptFree, price, lanesStarting + TableMegabytesStartingLocked(card, standIn)))
                return null;

            var key = card ?? OneCardKey;
            // Both prices are recorded so later admissions subtract the one that matches their
            // kind of reading.
            _tableMegabytesInFlight[key] = _tableMegabytesInFlight.GetValueOrDefault(key) + price;
            _tableColdMegabytesInFlight[key] = _tableColdMegabytesInFlight.GetValueOrDefault(key) + coldPrice;
            return new TableLaneClaim(key, price, coldPrice);
        }
    }

    private static void NoteLaneStartedUnread()
    {
        // Callers hold the admission lock, so the throttle field is read and written under it; one
        // line per minute at most.
        if (Environment.TickCount64 - _unreadLaneLineAt < UnmeasuredShareAskedAgainAfterMilliseconds)
            return;

        _unreadLaneLineAt = Environment.TickCount64;
        EngineLog.Write($"The card's free memory could not be read; an OCR lane starts on the card as planned, and the lane guard judges it once the card answers.");
    }

    private OcrLanePlan ComputeOcrLanePlan()
    {
        var (freeVramMegabytes, measured, unanswered) = DetectFreeNvidiaMemory(atStartup: true);
        // int.MaxValue passes the memory threshold, so only the provider decides whether a silent
        // driver still gets one card lane.
        if (!measured && unanswered && ShouldUseGpuOcrPlan(OcrContract.RequestedProvider, int.MaxValue))
        {
            EngineLog.Write($"The graphics card did not answer when the OCR lanes were planned; one lane is planned on the card rather than a whole engine run on the processor.");
            // One lane, threads equal to the processors, at most 4.
            return new OcrLanePlan(1, Math.Clamp(LogicalProcessors, 1, 4), true);
        }

        return ComputeOcrLanePlan(freeVramMegabytes, measured);
    }

    internal OcrLanePlan ComputeOcrLanePlan(int freeVramMegabytes, bool measured)
    {
        // A card-capable reading takes the OCR plan from the share planned without the reader
        // asking; otherwise processor lanes are planned.
        var plan = ShouldUseGpuOcrPlan(OcrContract.RequestedProvider, freeVramMegabytes)
            ? ShareTheCard(false).OcrPlan
            : PlanCpuLanes();
        // A lane override replaces the count and drops HeldAtStart, since held lanes no longer
        // match the new count.
        if (int.TryParse(Environment.GetEnvironmentVariable("ZALDAREN_OCR_CONCURRENCY"), out var lanes))
            plan = plan with
            {
                Lanes = Math.Clamp(lanes, 1, Math.Max(1, LogicalProcessors)),
                HeldAtStart = null
            };
        if (int.TryParse(Environment.GetEnvironmentVariable("ZALDAREN_OCR_LANE_THREADS"), out var threads))
            plan = plan with { ThreadsPerLane = Math.Clamp(threads, 1, Math.Max(1, LogicalProcessors)) };

        // The free reading is recorded only when it was measured.
        return plan with { FreeGraphicsMemoryAtPlanningMib = measured ? freeVramMegabytes : null };
    }

    /// <summary>
    /// Any provider but cpu, compared after trimming and case-insensitively, with at least 3,072 MB
    /// free.
    /// </summary>
    internal static bool ShouldUseGpuOcrPlan(string? requestedProvider, long freeVramMegabytes) =>
        !string.Equals(requestedProvider?.Trim(), "cpu", StringComparison.OrdinalIgnoreCase)
        && freeVramMegabytes >= 3_072;

    private static double OcrShareOfMachine(string profile) => profile switch
    {
        "quiet" => 0.25,
        "performance" => 1d,
        _ => 0.6
    };

    internal OcrLanePlan PlanCpuLanes()
    {
        // Balanced on 12 processors with a budget of 9 gives round(7.2) = 7 lanes, within 1 and
        // the budget.
        var byShare = Math.Clamp(
            (int)Math.Round(LogicalProcessors * OcrShareOfMachine(Profile), MidpointRounding.AwayFromZero),
            1,
            Math.Max(1, CpuBudget));
        // One lane per 768 MB of spendable memory.
        var byMemory = Math.Max(1, (int)(SpendableMemoryBytes / (768L * 1024 * 1024)));

        // Outside quiet, a measured tuning decides: lanes come from its worker limit, capped by
        // memory divided by its peak memory per worker, and threads from its best run.
        if (Profile != "quiet"
            && ParallelismProfileStore.For("ocr") is { Source: "measured" } tuning)
        {
            var measuredByMemory = tuning.PeakMemoryBytes is long peak && peak > 0
                ? Math.Max(1, (int)(SpendableMemoryBytes / Math.Max(1L, peak / Math.Max(1, tuning.Best.Workers))))
                : byMemory;
            return new OcrLanePlan(
                Math.Clamp(Math.Min(tuning.MaxWorkers, measuredByMemory), 1, Math.Max(1, LogicalProcessors)),
                Math.Clamp(tuning.Best.Threads, 1, Math.Max(1, LogicalProcessors)),
                false);
        }

        // The untuned processor plan runs one thread per lane.
        return new OcrLanePlan(Math.Min(byShare, byMemory), 1, false);
    }

    public OcrLanePlan PlanOcrLanesAtFullCapability() =>
        _ocrCapabilityPlan ??= ComputeCapabilityPlan();

    /// <summary>
    /// DirectML lanes are priced at 3,800 MB, others at 3,600.
    /// </summary>
    internal static int LaneMegabytes =>
        OcrContract.RequestedProvider == "directml"
            ? DirectMlLaneMegabytes
            : GpuLaneMegabytes;

    internal static int? CardLaneCeiling
    {
        get
        {
            // Only values from 1 to 8 count; anything else means no per-card cap.
            return int.TryParse(
                Environment.GetEnvironmentVariable("ZALDAREN_OCR_CARD_LANES"),
                out var value) && value is >= 1 and <= GpuLaneCeiling
                    ? value
                    : null;
        }
    }

    internal static bool ReaderOnCard => Volatile.Read(ref _readersOnCard) > 0;

    /// <summary>
    /// A reader toggled its residency on the card (true) or back off (false).
    /// The counter must not drift below zero.
    /// </summary>
    internal static void ReaderResidency(bool resident)
    {
        if (resident)
        {
            Interlocked.Increment(ref _readersOnCard);
            return;
        }

        // A release without a matching residency would take the counter below zero, so it is reset
        // to zero.
        if (Interlocked.Decrement(ref _readersOnCard) < 0)
            Interlocked.Exchange(ref _readersOnCard, 0);
    }

    internal static int ReaderReserveMegabytes
    {
        get
        {
            // Zero until a share is settled or when the share has no reader.
            lock (GpuShareSync) { return _gpuShare?.ReaderReserveMegabytes ?? 0; }
        }
    }

    /// <summary>
    /// The new lane and 1,280 of reader growth must fit, plus the reader's reserve while it is not
    /// resident.
    /// </summary>
    internal static bool CardHasRoomForAnotherLane(int freeMegabytes, int laneMegabytes, bool readerOnCard, int readerReserveMegabytes) =>
        freeMegabytes - laneMegabytes - ReaderGrowthMegabytes
            - (readerOnCard ? 0 : Math.Max(0, readerReserveMegabytes)) >= 0;

    private OcrLanePlan ComputeCapabilityPlan()
    {
        // Plans for what the card could hold, not what is free now; the processor is used only
        // when both free and total are under 3,072.
        var free = DetectFreeNvidiaMemoryMegabytes();
        if (free < 3_072 && DetectTotalNvidiaMemoryMegabytes() < 3_072)
            return PlanCpuLanesAtFullCapability();

        var total = DetectTotalNvidiaMemoryMegabytes();
        // The larger of total and free sets the lanes, so a 24,576 MB card gives 24,576 / 3,600 =
        // 6 lanes, capped at 8.
        var lanes = Math.Clamp(
            Math.Min(Math.Max(1, Math.Max(total, free) / LaneMegabytes), GpuLaneCeiling),
            1,
            GpuLaneCeiling);
        return new OcrLanePlan(lanes, Math.Clamp(LogicalProcessors / Math.Max(1, lanes), 1, 4), true);
    }

    internal OcrLanePlan PlanCpuLanesAtFullCapability()
    {
        // Every processor gets a lane, capped by 768 MB of spendable memory per lane.
        var byMemory = Math.Max(1, (int)(SpendableMemoryBytes / (768L * 1024 * 1024)));
        return new OcrLanePlan(Math.Min(Math.Max(1, LogicalProcessors), byMemory), 1, false);
    }

    internal OcrLanePlan PlanGpuLanes(int freeVramMegabytes, int? readerReserveMegabytes = null)
    {
        var keptFree = KeptFreeBesideLanes(readerReserveMegabytes ?? 0);
        // At least one lane even when the card has less room than one lane; ComputeGpuShare checks
        // the room before calling.
        var byCard = Math.Max(1, (freeVramMegabytes - keptFree) / LaneMegabytes);
        var byProcessor = Math.Max(1, CpuBudget / 2);
        var byMemory = Math.Max(1, (int)(SpendableMemoryBytes / (768L * 1024 * 1024)));
        var byProfile = Profile == "quiet" ? 2 : GpuLaneCeiling;
        var lanes = Math.Clamp(
            Math.Min(Math.Min(byCard, byProfile), Math.Min(byProcessor, byMemory)),
            1,
            GpuLaneCeiling);
        // Threads are the budget divided by the lanes, between 1 and 4.
        var threads = Math.Clamp(CpuBudget / Math.Max(1, lanes), 1, 4);
        return new OcrLanePlan(lanes, threads, true);
    }

    public int OcrConcurrency() => PlanOcrLanes().Lanes;

    public int BarcodeConcurrency()
    {
        // A configured value is clamped to 1..16 and bypasses the profile.
        if (int.TryParse(Environment.GetEnvironmentVariable("ZALDAREN_BARCODE_CONCURRENCY"), out var configured))
            return Math.Clamp(configured, 1, 16);

        // One task per 4 budget threads, capped by the profile and 8; a budget of 9 on balanced
        // gives 2.
        var byProcessor = Math.Max(1, CpuBudget / 4);
        var byProfile = Profile switch
        {
            "quiet" => 1,
            "performance" => 8,
            _ => 4
        };
        return Math.Clamp(Math.Min(byProcessor, byProfile), 1, 8);
    }

    /// <summary>
    /// The latest reading from the free-memory detection, whether or not it was measured.
    /// </summary>
    internal static (int Megabytes, bool Measured) LastVramReading { get; private set; }

    internal static int WaitForSettledReading(
        Func<int?> readFreeMegabytes,
        Action pause,
        int maxPolls,
        int risingBy = ReclaimStillArrivingMegabytes)
    {
        // A failed first read returns 0.
        if (readFreeMegabytes() is not { } last)
            return 0;

        var quietPolls = 0;
        var rose = false;
        // Waits until the free figure has risen by the threshold at least once and then held for
        // two polls; readings 5,000, 6,000, 6,100, 6,150 return 6,150. A failed read returns the
        // last good figure, and without any rise every poll runs.
        for (var poll = 0; poll < maxPolls; poll++)
        {
            pause();
            if (readFreeMegabytes() is not { } next)
                return last;

            var rise = next - last;
            last = next;
            if (rise >= risingBy)
            {
                rose = true;
                quietPolls = 0;
            }
            else if (rose && ++quietPolls >= 2)
            {
                return last;
            }
        }

        return last;
    }

    /// <summary>
    /// Up to 20 polls 150 ms apart, each a runtime probe.
    /// </summary>
    internal static int WaitForReleasedVideoMemory() =>
        WaitForSettledReading(
            () =>
            {
                var (megabytes, measured, _) = DetectFreeNvidiaMemory(atStartup: false);
                return measured ? megabytes : (int?)null;
            },
            () => Thread.Sleep(150),
            20,
            ReclaimStillArrivingMegabytes);

    private static int DetectTotalNvidiaMemoryMegabytes()
    {
        if (CardQueriesOff)
            return 0;

        var output = RunNvidiaSmi("--query-gpu=memory.total");
        // When the driver tool gives nothing and another adapter is selected, that adapter's
        // dedicated memory is used.
        if (output is null && SelectedNonNvidiaAdapter() is { } luid)
            return (int)(AcceleratorSurvey.Detect().Devices
                .FirstOrDefault(device => device.Luid == luid)
                ?.DedicatedVideoMemoryMegabytes ?? 0L);

        // With several cards listed, the largest total is used.
        return output is null ? 0 : LargestMegabytesIn(output);
    }

    /// <summary>
    /// Lines that do not parse count as 0; empty output gives 0.
    /// </summary>
    private static int LargestMegabytesIn(string output) =>
        output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(value => int.TryParse(value.Trim(), out var megabytes) ? megabytes : 0)
            .DefaultIfEmpty(0)
            .Max();

    private static int DetectFreeNvidiaMemoryMegabytes() =>
        DetectFreeNvidiaMemory(atStartup: false).Megabytes;

    private static (int Megabytes, bool Measured, bool Unanswered) DetectFreeNvidiaMemory(bool atStartup)
    {
        // With card queries off, the card reads as a measured zero, which stays below the 3,072 MB
        // needed for card lanes.
        if (CardQueriesOff)
        {
            LastVramReading = (0, true);
            return (0, true, false);
        }

        // A pinned placement reads the free memory of its measured card.
        if (GraphicsPlacement.PinnedPlacement is { } pinned)
            return FreeOnPlacedCard(pinned, atStartup);

        string? output;
        bool unanswered;
        if (atStartup)
        {
            output = RunNvidiaSmiAtStartup("--query-gpu=memory.free", out unanswered);
        }
        else
        {
            output = RunNvidiaSmi("--query-gpu=memory.free", ProbeTimeoutMilliseconds, out var outcome);
            // At runtime, a timed-out or failed tool counts as unanswered; an absent tool does
            // not.
            unanswered = outcome is NvidiaSmiOutcome.Hung or NvidiaSmiOutcome.Failed;
        }

        var reading = FreeMegabytesIn(output);
        // When the operator set CUDA_VISIBLE_DEVICES, the reading follows the card that setting
        // names.
        if (reading.Measured
            && Environment.GetEnvironmentVariable("CUDA_VISIBLE_DEVICES") is { } visible
            && visible.Trim().Length > 0)
        {
            var operatorReading = FreeOnOperatorCard(visible, ReadingsIn(output), reading, atStartup);
            LastVramReading = operatorReading;
            return (operatorReading.Megabytes, operatorReading.Measured, unanswered && !operatorReading.Measured);
        }

        // With several cards listed, a placement may be decided now; if it pins a card, that
        // card's reading is used.
        if (reading.Measured
            && GraphicsPlacement.ShouldDecide(ReadingsIn(output))
            && GraphicsPlacement.Decide(atStartup) is { Pinned: true } placed)
            return FreeOnPlacedCard(placed, atStartup);

        // Two or more readings with no pinned placement count as unmeasured rather than taking the
        // first line.
        if (reading.Measured && ReadingsIn(output) >= 2 && GraphicsPlacement.PinnedPlacement is null)
            reading = (0, false);

        // A reading that is still unmeasured falls back to the selected adapter's free memory when
        // that can be read.
        if (!reading.Measured
            && SelectedNonNvidiaAdapter() is { } luid
            && AcceleratorSurvey.FreeVideoMemoryMegabytes(luid) is { } adapterFree)
            reading = (adapterFree, true);

        LastVramReading = reading;
        return (reading.Megabytes, reading.Measured, unanswered && !reading.Measured);
    }

    private static (int Megabytes, bool Measured, bool Unanswered) FreeOnPlacedCard(GraphicsPlacement placement, bool atStartup)
    {
        (int Megabytes, bool Measured) reading;
        var unanswered = false;
        var measuredCard = placement.MeasuredUuid;
        // A placement without a measured card reads as a measured zero.
        if (measuredCard is null)
        {
            reading = (0, true);
        }
        else
        {
            var free = GraphicsCards.FreeByCard(atStartup, out unanswered);
            reading = free is not null && free.TryGetValue(measuredCard, out var megabytes)
                ? (megabytes, true)
                : (0, false);
        }

        LastVramReading = reading;
        return (reading.Megabytes, reading.Measured, unanswered && !reading.Measured);
    }

    private static (int Megabytes, bool Measured) FreeOnOperatorCard(
        string visible,
        int cards,
        (int Megabytes, bool Measured) firstCard,
        bool atStartup)
    {
        // Only the first listed entry counts. With one card listed, a numeric index 0 gives that
        // card's reading, and any other index gives a measured zero.
        var first = visible.Split(',')[0].Trim();
        if (cards == 1
            && int.TryParse(first, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var index))
            return index == 0 ? firstCard : (0, true);

        var inventory = GraphicsCards.Read(atStartup, out _);
        if (inventory is null)
            return (0, false);

        var (kind, uuid) = GraphicsCards.OperatorCard(
            inventory, visible, Environment.GetEnvironmentVariable("CUDA_DEVICE_ORDER"));
        // An unresolved name is logged once per process.
        if (kind == GraphicsCards.OperatorCardKind.Unresolved
            && Interlocked.Exchange(ref _operatorCardUnresolvedLogged, 1) == 0)
            EngineLog.Write($"CUDA_VISIBLE_DEVICES does not name one card the driver lists ({inventory.Count} card(s); a CUDA index needs CUDA_DEVICE_ORDER=PCI_BUS_ID on mixed cards, or name the card by UUID), so graphics memory is unmeasured and no card lane starts.");

        switch (kind)
        {
            // A setting that names no card reads as a measured zero.
            case GraphicsCards.OperatorCardKind.NoCard:
                return (0, true);
            case GraphicsCards.OperatorCardKind.Card:
                // A resolved name with one card listed reuses the first reading instead of asking
                // again.
                if (inventory.Count == 1)
                    return firstCard;
                var free = GraphicsCards.FreeByCard(atStartup, out _);
                return free is not null && free.TryGetValue(uuid, out var megabytes)
                    ? (megabytes, true)
                    : (0, false);
            default:
                return (0, false);
        }
    }

    /// <summary>
    /// Counts lines that are plain digits after trimming; signs and separators do not count.
    /// </summary>
    private static int ReadingsIn(string? output) =>
        output is null
            ? 0
            : output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Count(value => int.TryParse(value.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out _));

    internal static string? RunNvidiaSmiQuery(string query, bool atStartup, out bool unanswered)
    {
        if (atStartup)
            return RunNvidiaSmiAtStartup(query, out unanswered);

        var output = RunNvidiaSmi(query, ProbeTimeoutMilliseconds, out var outcome);
        unanswered = outcome is NvidiaSmiOutcome.Hung or NvidiaSmiOutcome.Failed;
        return output;
    }

    /// <summary>
    /// Reads the first non-empty line as plain digits: "8123" followed by "4000" gives 8,123, and
    /// "8,123" is unmeasured.
    /// </summary>
    internal static (int Megabytes, bool Measured) FreeMegabytesIn(string? output)
    {
        if (output is null)
            return (0, false);

        var first = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(value => value.Trim())
            .FirstOrDefault(value => value.Length > 0);
        return first is not null
            && int.TryParse(first, NumberStyles.None, CultureInfo.InvariantCulture, out var megabytes)
                ? (megabytes, true)
                : (0, false);
    }

    /// <summary>
    /// The adapter's LUID comes from ZALDAREN_ACCELERATOR_LUID and is ignored while card queries
    /// are off.
    /// </summary>
    internal static long? SelectedNonNvidiaAdapter() =>
        !CardQueriesOff
        && long.TryParse(
            Environment.GetEnvironmentVariable("ZALDAREN_ACCELERATOR_LUID"),
            NumberStyles.Integer,
            CultureInfo.InvariantCulture,
            out var luid)
            ? luid
            : null;

    internal static bool EnhancedOcrCanUseCard =>
        SelectedNonNvidiaAdapter() is null
        && OcrContract.RequestedProvider is not ("directml" or "cpu");

    internal static string NvidiaSmiExecutable
    {
        get => _nvidiaSmiPlanted ?? DriverTool;
        set
        {
            // Setting the default name stores null, so the library is tried again; any change
            // clears remembered answers so an answer from the earlier source cannot stand in.
            _nvidiaSmiPlanted = value == DriverTool ? null : value;
            lock (CardAnswers)
            {
                CardAnswers.Clear();
            }
        }
    }

    internal static bool CardQueriesOff => GraphicsCards.NoneAllowed;

    internal static int CardQueriesAsked => Volatile.Read(ref _cardQueriesAsked);

    /// <summary>
    /// Writes one line per failure kind every 10 minutes and counts the rest; any exception while
    /// logging is swallowed so a probe does not fail because of its report.
    /// </summary>
    private static void ReportProbeFailure(string kind, int exitCode, int timeoutMilliseconds = ProbeTimeoutMilliseconds)
    {
        try
        {
            int suppressed;
            lock (ProbeFailureGate)
            {
                var now = DateTimeOffset.UtcNow;
                if (ProbeFailures.TryGetValue(kind, out var last) && now - last.At < ProbeFailureLineEvery)
                {
                    ProbeFailures[kind] = (last.At, last.Suppressed + 1);
                    return;
                }

                suppressed = last.Suppressed;
                ProbeFailures[kind] = (now, 0);
            }

            if (kind == "library-slow")
                EngineLog.Write($"The graphics driver library did not answer in time; the driver tool was not started beside it; the card is treated as unmeasured; {suppressed} similar not logged.");
            else if (kind == "hung")
                EngineLog.Write($"Graphics memory probe did not answer within {timeoutMilliseconds / 1000} seconds and was stopped; the card is treated as unmeasured; {suppressed} similar not logged.");
            else
                EngineLog.Write($"Graphics memory probe exited with code {exitCode}; the card is treated as unmeasured; {suppressed} similar not logged.");
        }
        catch
        {
        }
    }

    internal static void ResetProbeFailureReportsForTesting()
    {
        lock (ProbeFailureGate)
        {
            ProbeFailures.Clear();
        }
    }

    internal static string? RunNvidiaSmi(string query) =>
        RunNvidiaSmi(query, ProbeTimeoutMilliseconds, out _);

    internal static string? RunNvidiaSmiAtStartup(string query) =>
        RunNvidiaSmiAtStartup(query, out _);

    internal static string? RunNvidiaSmiAtStartup(string query, out bool unanswered)
    {
        unanswered = false;
        // Once startup patience is spent, a startup query is a single ordinary probe.
        if (Volatile.Read(ref _startupPatienceSpent) != 0)
        {
            var answer = RunNvidiaSmi(query, ProbeTimeoutMilliseconds, out var lastOutcome);
            unanswered = lastOutcome is NvidiaSmiOutcome.Hung or NvidiaSmiOutcome.Failed;
            return answer;
        }

        var clock = Stopwatch.StartNew();
        var hung = 0;
        var failed = 0;
        // Up to three tries within 12 seconds, each capped at 10 seconds and at the time left,
        // stopping when less than a second remains. A first try that hangs for its full 10
        // seconds, plus the 1-second pause, leaves about a second for the next.
        for (var attempt = 1; attempt <= StartupProbeTries; attempt++)
        {
            var left = StartupProbeBudgetMilliseconds - (int)clock.ElapsedMilliseconds;
            if (left < 1_000)
                break;

            var output = RunNvidiaSmi(query, Math.Min(StartupProbeTimeoutMilliseconds, left), out var outcome);
            // An absent tool ends the loop at once; only timeouts and failures are retried.
            if (outcome is NvidiaSmiOutcome.Answered or NvidiaSmiOutcome.Absent)
                return output;

            if (outcome == NvidiaSmiOutcome.Hung)
                hung++;
            else
                failed++;

            if (attempt < StartupProbeTries)
                Thread.Sleep(1_000);
        }

        // The patience is spent by the first caller that exhausts the tries, and only that caller
        // logs.
        unanswered = true;
        if (Interlocked.Exchange(ref _startupPatienceSpent, 1) == 0)
            EngineLog.Write($"The graphics driver tool did not answer at start ({hung} timed out, {failed} exited with an error, {(int)clock.ElapsedMilliseconds} ms); what this engine run decides now treats the card as unmeasured.");
        return null;
    }

    private static string? RunNvidiaSmi(string query, int timeoutMilliseconds, out NvidiaSmiOutcome outcome)
    {
        // With card queries off, nothing is started and the answer counts as absent.
        if (CardQueriesOff)
        {
            outcome = NvidiaSmiOutcome.Absent;
            return null;
        }

        Interlocked.Increment(ref _cardQueriesAsked);
        var freeQuery = query.Contains("memory.free", StringComparison.Ordinal);
        var librarySlow = false;
        if (_nvidiaSmiPlanted is null)
        {
            var answer = CardMemoryNative.Answer(query, out librarySlow);
            if (answer is not null)
            {
                outcome = NvidiaSmiOutcome.Answered;
                if (freeQuery)
                    RememberCardAnswer(query, answer);
                return answer;
            }
        }

        string? output;
        // A slow library means the tool is not started beside it; the outcome counts as hung and
        // is reported.
        if (librarySlow)
        {
            outcome = NvidiaSmiOutcome.Hung;
            ReportProbeFailure("library-slow", 0, ProbeTimeoutMilliseconds);
            output = null;
        }
        else
        {
            output = RunDriverTool(query, timeoutMilliseconds, out outcome);
        }

        if (!freeQuery)
            return output;

        if (outcome == NvidiaSmiOutcome.Answered)
        {
            // A tool answer is remembered only when the last column of its first line parses as a
            // free figure.
            if (FreeMegabytesIn(LastColumn(output)).Measured)
                RememberCardAnswer(query, output!);
            return output;
        }

        if (outcome is NvidiaSmiOutcome.Hung or NvidiaSmiOutcome.Failed
            && LastCardAnswer(query) is { } remembered)
        {
            outcome = NvidiaSmiOutcome.Answered;
            NoteFreeReadingStoodIn();
            return remembered;
        }

        return output;
    }

    internal static void NoteFreeReadingStoodIn() =>
        _freeReadingStoodIn = true;

    private static (int Megabytes, bool Measured, bool StandIn) AdmissionProbe(string? card)
    {
        _freeReadingStoodIn = false;
        var (megabytes, measured) = card is not null
            ? CardLaneProbe(card)
            : GpuLaneProbe();
        var standIn = measured && _freeReadingStoodIn;
        _freeReadingStoodIn = false;
        return (megabytes, measured, standIn);
    }

    private static string? LastColumn(string? output)
    {
        if (output is null)
            return null;

        var firstLine = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        if (firstLine is null)
            return null;

        // For "0, 8123" this returns "8123".
        var columns = firstLine.Split(',');
        return columns[^1].Trim();
    }

    private static void RememberCardAnswer(string query, string answer)
    {
        lock (CardAnswers)
        {
            CardAnswers[query] = (answer, Environment.TickCount64);
        }
    }

    private static string? LastCardAnswer(string query)
    {
        lock (CardAnswers)
        {
            if (!CardAnswers.TryGetValue(query, out var remembered))
                return null;

            var age = Environment.TickCount64 - remembered.AtTick;
            // An answer older than 60 seconds is no longer handed out.
            if (age > LastCardAnswerGoodFor.TotalMilliseconds)
                return null;

            if (Environment.TickCount64 - _lastCardAnswerLineAt >= UnmeasuredShareAskedAgainAfterMilliseconds)
            {
                _lastCardAnswerLineAt = Environment.TickCount64;
                EngineLog.Write($"The card's free memory could not be read; the reading from {age / 1000} s ago stands until it can.");
            }

            return remembered.Answer;
        }
    }

    private static string? RunDriverTool(string query, int timeoutMilliseconds, out NvidiaSmiOutcome outcome)
    {
        outcome = NvidiaSmiOutcome.Absent;
        try
        {
            // The query is asked as CSV without header or units, so each line holds bare numbers.
            using var process = Process.Start(new ProcessStartInfo(NvidiaSmiExecutable)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                ArgumentList = { query, "--format=csv,noheader,nounits" }
            });
            if (process is null)
                return null;

            // Marked hung before waiting, so a timeout returns Hung; a tool that cannot be started
            // leaves the outcome Absent.
            outcome = NvidiaSmiOutcome.Hung;
            // Both streams are drained asynchronously so a full pipe cannot stall the tool, and
            // the continuations observe any stream exception.
            var output = process.StandardOutput.ReadToEndAsync();
            _ = process.StandardError.ReadToEndAsync()
                .ContinueWith(task => task.Exception, TaskScheduler.Default);
            _ = output.ContinueWith(task => task.Exception, TaskScheduler.Default);

            if (!process.WaitForExit(timeoutMilliseconds))
            {
                try
                {
                    // Kills the whole process tree; a failure to kill is ignored.
                    process.Kill(true);
                }
                catch
                {
                }

                ReportProbeFailure("hung", 0, timeoutMilliseconds);
                return null;
            }

            if (process.ExitCode != 0)
            {
                outcome = NvidiaSmiOutcome.Failed;
                ReportProbeFailure("failed", process.ExitCode, ProbeTimeoutMilliseconds);
                return null;
            }

            // Output that has not completed within a second after a clean exit returns null with
            // the outcome still Hung.
            if (!output.Wait(1_000))
                return null;

            outcome = NvidiaSmiOutcome.Answered;
            return output.Result;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Releases a tenant's warm and cold megabytes from its card's totals once, under the admission
    /// lock, floored at zero.
    /// </summary>
    private sealed class TableLaneClaim : IDisposable
    {
        private readonly string _key;
        private readonly int _megabytes;
        private readonly int _coldMegabytes;
        private int _released;

        public TableLaneClaim(string key, int megabytes, int coldMegabytes)
        {
            _key = key;
            _megabytes = megabytes;
            _coldMegabytes = coldMegabytes;
        }

        public void Dispose()
        {
            // A second Dispose does nothing, so a claim can be released from more than one path.
            if (Interlocked.Exchange(ref _released, 1) != 0)
                return;

            lock (GpuLaneAdmissionSync)
            {
                _tableMegabytesInFlight[_key] =
                    Math.Max(0, _tableMegabytesInFlight.GetValueOrDefault(_key) - _megabytes);
                _tableColdMegabytesInFlight[_key] =
                    Math.Max(0, _tableColdMegabytesInFlight.GetValueOrDefault(_key) - _coldMegabytes);
            }
        }
    }

    /// <summary>
    /// Releases one in-flight lane start, for the unpinned card or for the named card, on the first
    /// Dispose only.
    /// </summary>
    private sealed class GpuLaneClaim : IDisposable
    {
        private readonly string? _card;
        private int _released;

        public GpuLaneClaim(string? card = null)
        {
            _card = card;
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _released, 1) != 0)
                return;

            lock (GpuLaneAdmissionSync)
            {
                if (_card is null)
                {
                    _gpuLaneStartsInFlight--;
                    return;
                }

                if (_cardLaneStartsInFlight.TryGetValue(_card, out var starting))
                    _cardLaneStartsInFlight[_card] = Math.Max(0, starting - 1);
            }
        }
    }

    /// <summary>
    /// Absent covers a tool that is missing or not queried and is not treated as unanswered; Hung
    /// and Failed are.
    /// </summary>
    internal enum NvidiaSmiOutcome
    {
        Answered = 0,
        Absent = 1,
        Hung = 2,
        Failed = 3,
    }
}
