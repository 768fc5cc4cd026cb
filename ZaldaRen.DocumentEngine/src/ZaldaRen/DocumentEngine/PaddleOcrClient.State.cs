using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The pool's state: its lanes, the permits that pair with the idle queue, the gates and the
/// counters the other pieces share, and the checks that run beside the pages.
/// </summary>
internal sealed partial class PaddleOcrClient
{
    /// <summary>Lanes with no page to read are handed back after this long.</summary>
    internal static readonly TimeSpan IdleRestAfter = TimeSpan.FromMinutes(10);
    private static TimeSpan PageTimeout => OcrContract.PageTimeout;
    private static readonly TimeSpan AbandonedChildExitLimit = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan OneCardAskEvery = TimeSpan.FromMinutes(1);
    private const int RecentPageSample = 50;
    private const string InputRefusedCode = "input-refused";
    private const int CooperativeStopConfirmationMilliseconds = 5000;
    private const int ForcedStopConfirmationMilliseconds = 5000;
    private const int ProcessExitObservationSliceMilliseconds = 250;

    // The lane-health lines a worker writes on standard error.
    private static readonly Regex LaneCompacted = new(@"^lane-compacted reason=(\S+) before=(\d+) after=(\d+) free=(\d+) ms=(\d+)$", RegexOptions.CultureInvariant);
    private static readonly Regex LaneSpilled = new(@"^lane-spilled shared=(\d+) usual=(\d+) count=(\d+)$", RegexOptions.CultureInvariant);
    private static readonly Regex LaneCompactionNote = new(@"^lane-compaction (\S+)$", RegexOptions.CultureInvariant);

    // Operators waiting on any pool of this engine: while one waits, no pool rests a lane.
    private static int _operatorsWaitingHere;

    private readonly ResourceBudget _budget;
    private readonly string _requestedProvider;
    private readonly string? _pythonPath;
    private readonly string? _workerPath;
    private readonly PaddleOcrWorker[] _workers;
    private readonly ConcurrentQueue<PaddleOcrWorker> _idleWorkers = new();
    private readonly SemaphoreSlim _availableWorkers;
    private readonly SemaphoreSlim _coldWorkerStartGate;
    private readonly SemaphoreSlim _semanticHandoffGate = new(1, 1);
    private readonly SemaphoreSlim _rescueGate = new(1, 1);
    private readonly CancellationTokenSource _resourceHandoffPoison = new();
    private readonly CancellationTokenSource _allWorkersQuarantined = new();
    private readonly CancellationTokenSource _guardStop = new();
    private readonly CancellationTokenSource _courtesyStop = new();
    private readonly ConcurrentQueue<string> _recentDevices = new();
    private readonly HashSet<PaddleOcrWorker> _guardHeld = new();
    private readonly Dictionary<string, int> _lastFree = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> _lastWithChild = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DateTimeOffset?> _aboveSince = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DateTimeOffset?> _belowSince = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DateTimeOffset> _laneStartedAt = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<(DateTimeOffset At, bool Light)>> _laneMoves = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _cardLeaseSync = new();
    private readonly object _wakeSync = new();
    private readonly bool _cardPool;
    private readonly StageGate? _controlledWidth;
    private readonly int _initialWarmupLanes;
    private readonly int _heldAtStart;
    private readonly Task _warmupTask;
    private readonly Timer? _idleWatch;
    private readonly Timer? _cardGuardTimer;
    private readonly Func<Process, bool>? _refuseForcedProcessStopForTesting;
    private readonly Func<Process, bool>? _refuseChildTrackingForTesting;
    private readonly Func<int, Task>? _afterWorkerBegunForTesting;
    private readonly Action? _afterCourtesyPermitTakenForTesting;
    private PaddleOcrWorker? _rescueWorker;
    private FocusedOcrResourceHandoffException? _resourceHandoffFailure;
    private OcrChildTrackingException? _trackingFailure;
    private Task? _wakeTask;
    private GraphicsCard? _oneCard;
    private bool _oneCardUnnamed;
    private DateTimeOffset _oneCardAskAfter;
    private DateTimeOffset _nextGuardSample;
    private string? _lentCard;
    private string? _speedBoostConfigurationKey;
    private volatile bool _disposed;
    private long _lastPageTicks = DateTime.UtcNow.Ticks;
    private int _quarantinedWorkers;
    private int _lentWorkers;
    private int _lendings;
    private int _pagesWaiting;
    private int _leasesEntering;
    private int _permitsResting;
    private int _awaited;
    private int _guarding;
    private int _guardStoppedByPoison;
    private int _laneRetesting;
    private int _lanesRested;
    private int _lanesWoken;
    private int _processorRescues;
    private int _semanticHandoffChildrenRetired;

    internal Action? BeforeLaneHeldForTesting { get; set; }
    internal bool CompactsProcessorLanesForTesting { get; init; }

    /// <summary>
    /// Opens one lane per planned OCR lane, each starting its own worker, and warms them in the
    /// background. Lanes the plan holds at start stay out of the pool until the card guard gives
    /// them back.
    /// </summary>
    internal PaddleOcrClient(
        ResourceBudget budget,
        string? requestedProvider = null,
        Func<Process, bool>? refuseForcedProcessStopForTesting = null,
        Func<Process, bool>? refuseChildTrackingForTesting = null,
        Func<int, Task>? afterWorkerBegunForTesting = null,
        Action? afterCourtesyPermitTakenForTesting = null)
    {
        _budget = budget;
        _requestedProvider = string.IsNullOrWhiteSpace(requestedProvider) ? RequestedProvider : requestedProvider.Trim().ToLowerInvariant();
        _pythonPath = FindPython();
        _workerPath = FindWorker();
        _refuseForcedProcessStopForTesting = refuseForcedProcessStopForTesting;
        _refuseChildTrackingForTesting = refuseChildTrackingForTesting;
        _afterWorkerBegunForTesting = afterWorkerBegunForTesting;
        _afterCourtesyPermitTakenForTesting = afterCourtesyPermitTakenForTesting;

        var plan = budget.PlanOcrLanes();
        _cardPool = plan.UsesGpu && plan.LaneCards is { Count: > 0 };
        _workers = Enumerable.Range(0, Math.Max(1, plan.Lanes))
            .Select(index => new PaddleOcrWorker(
                _pythonPath ?? string.Empty,
                _workerPath ?? string.Empty,
                budget,
                _requestedProvider,
                false,
                refuseForcedProcessStopForTesting,
                refuseChildTrackingForTesting,
                plan.CardForLane(index)) { Index = index })
            .ToArray();
        foreach (var (card, count) in plan.HeldAtStart ?? new Dictionary<string, int>())
        {
            foreach (var worker in _workers.Where(worker => OnCard(worker, card)).Take(count))
            {
                _guardHeld.Add(worker);
            }
        }
        _heldAtStart = _guardHeld.Count;
        _lentWorkers = _guardHeld.Count;
        foreach (var worker in _workers.Where(worker => !_guardHeld.Contains(worker)))
        {
            _idleWorkers.Enqueue(worker);
        }
        // One permit per queued worker: the pairing every lease relies on.
        _availableWorkers = new SemaphoreSlim(_idleWorkers.Count);
        _coldWorkerStartGate = new SemaphoreSlim(Math.Clamp(_workers.Length, 1, 4));
        _initialWarmupLanes = _idleWorkers.Count;
        if (_cardPool)
        {
            _controlledWidth = ParallelismController.Instance.Register("ocr-card-lanes", 1, _workers.Length, _workers.Length, card: true);
        }

        if (!IsAvailable)
        {
            _warmupTask = Task.CompletedTask;
            return;
        }
        _warmupTask = Task.Run(WarmUpAsync);
        _ = MaintainWorkstationCourtesyAsync(_courtesyStop.Token);
        if (IdleRestAfter > TimeSpan.Zero)
        {
            _idleWatch = new Timer(_ => RestIfIdle(), null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
        }
        // The card check, the lanes back from the reasoner and the due card retests share one tick.
        _cardGuardTimer = new Timer(_ => _ = RunCardCheckAsync(), null, CardLaneGuard.BusySample, CardLaneGuard.BusySample);
    }

    /// <summary>
    /// Which card check a pool runs: lanes laid across named cards are guarded lane by lane; a
    /// pool with a pinned reader card compacts the cards it stands on; otherwise the one card
    /// the visible devices name is checked.
    /// </summary>
    internal static CardCheck CardCheckFor(bool usesGpu, bool cardPool, bool readerPinned) =>
        !usesGpu ? CardCheck.None
        : cardPool ? CardCheck.Guard
        : readerPinned ? CardCheck.CompactPinnedCards
        : CardCheck.CompactOneCard;

    private async Task RunCardCheckAsync()
    {
        try
        {
            if (_disposed) return;
            AdmitLanesOffProbation();
            switch (CardCheckFor(_budget.PlanOcrLanes().UsesGpu, _cardPool, GraphicsPlacement.PinnedReaderCard() is not null))
            {
                case CardCheck.Guard: await RunCardGuardPassAsync(false).ConfigureAwait(false); break;
                case CardCheck.CompactPinnedCards: await WitnessReaderGrowth(false).ConfigureAwait(false); break;
                case CardCheck.CompactOneCard: await EnforceCardLaneFloorAsync(false).ConfigureAwait(false); break;
            }
            await RetestLaneAsync().ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is ObjectDisposedException or OperationCanceledException)
        {
        }
    }

    /// <summary>Lanes that can still take a page: not quarantined, not lent, not held by the guard, not on probation.</summary>
    private int UsableWorkerCapacity =>
        Math.Max(0, _workers.Length - Volatile.Read(ref _quarantinedWorkers) - Volatile.Read(ref _lentWorkers)
            - _workers.Count(worker => worker.OnProbation));

    /// <summary>
    /// A lane given back by the reasoner rejoins the pool once its card has room for a lane again
    /// (a lane with no card at once).
    /// </summary>
    private void AdmitLanesOffProbation()
    {
        foreach (var worker in _workers)
        {
            if (worker.OnProbation
                && (worker.Card is null || ResourceBudget.CardRoomReadForLane(worker.Card))
                && worker.TryEndProbation())
            {
                ReturnWorkerToPoolOrQuarantine(worker);
            }
        }
    }

    private int QuarantinedWorkers => Volatile.Read(ref _quarantinedWorkers);

    private int StartedLanes => _workers.Count(worker => worker.HasWarmed && worker.CanReturnToPool && !worker.PoolQuarantined);

    private int LanesResting => _workers.Count(worker => worker.IsResting);

    /// <summary>True while a usable lane is out of the pool on a page.</summary>
    public bool HasPagesInFlight =>
        _availableWorkers.CurrentCount + Volatile.Read(ref _permitsResting) < UsableWorkerCapacity;

    public Task RetireAllWorkersBeforeSemanticAsync(CancellationToken cancellationToken, bool afterFailedStart = false) =>
        RetireAllWorkersForSemanticHandoffAsync(cancellationToken, afterFailedStart);

    public Task<GraphicsPlacement.LentCardLanes?> LendCardLanesAsync(string card, CancellationToken cancellationToken) =>
        LendLanesForCardAsync(card, cancellationToken);

    public Task<int> CompactIdleLanesAsync() => CompactIdleLanesOnAsync(null);

    public Task<int> StopIdleLanesAsync() => RetireIdleLanesForDocumentUnderstandingAsync(CancellationToken.None);

    /// <summary>
    /// While an operator waits on this engine, every rested lane comes back and none rests again,
    /// on this pool and on every other pool of the engine.
    /// </summary>
    public IDisposable WhileOperatorWaits()
    {
        Interlocked.Increment(ref _awaited);
        ReleaseCourtesyPermitsAbove(0);
        Interlocked.Increment(ref _operatorsWaitingHere);
        return new CourtesySuspension(this, new OperatorWaitLease());
    }

    private IDisposable HoldCourtesyForHandoff()
    {
        Interlocked.Increment(ref _awaited);
        ReleaseCourtesyPermitsAbove(0);
        return new HandoffHold(this);
    }

    private sealed class OperatorWaitLease : IDisposable
    {
        private int _released;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _released, 1) == 0) Interlocked.Decrement(ref _operatorsWaitingHere);
        }
    }

    /// <summary>How many lanes rest while the machine is shared: all but one, and none while an operator waits.</summary>
    private static int RestingTarget(int capacity, bool shouldRest) =>
        shouldRest && Volatile.Read(ref _operatorsWaitingHere) == 0 ? Math.Max(0, capacity - 1) : 0;

    /// <summary>Gives back resting permits until no more than <paramref name="target"/> rest.</summary>
    private void ReleaseCourtesyPermitsAbove(int target)
    {
        while (true)
        {
            var resting = Volatile.Read(ref _permitsResting);
            if (resting <= Math.Max(0, target)) return;
            if (Interlocked.CompareExchange(ref _permitsResting, resting - 1, resting) != resting) continue;
            try { _availableWorkers.Release(); }
            catch (ObjectDisposedException) { return; }
        }
    }

    /// <summary>
    /// Takes one permit for an idle lane: a resting courtesy permit first (its lane is still in
    /// the queue), else a free one. Never waits.
    /// </summary>
    private bool TakePermitForCompaction(out bool ownedCourtesy)
    {
        while (true)
        {
            var resting = Volatile.Read(ref _permitsResting);
            if (resting <= 0) break;
            if (Interlocked.CompareExchange(ref _permitsResting, resting - 1, resting) == resting)
            {
                ownedCourtesy = true;
                return true;
            }
        }
        ownedCourtesy = false;
        return _availableWorkers.Wait(0);
    }

    private void GiveBackPermit(bool ownedCourtesy)
    {
        if (ownedCourtesy) Interlocked.Increment(ref _permitsResting);
        else _availableWorkers.Release();
    }

    private static bool OnCard(PaddleOcrWorker worker, string card) =>
        string.Equals(worker.Card, card, StringComparison.OrdinalIgnoreCase);

    private int InServiceOn(string card)
    {
        lock (_guardHeld)
        {
            return _workers.Count(worker => OnCard(worker, card) && worker.CanReturnToPool && !worker.PoolQuarantined && !_guardHeld.Contains(worker));
        }
    }

    private int HeldOn(string card)
    {
        lock (_guardHeld) return _guardHeld.Count(worker => OnCard(worker, card));
    }

    private int PoolInService() => UsableWorkerCapacity;

    private int LanesLentOnThisPool() => Volatile.Read(ref _lentWorkers);

    private bool LentToReasoner(string card) =>
        Volatile.Read(ref _lendings) > 0 && string.Equals(Volatile.Read(ref _lentCard), card, StringComparison.OrdinalIgnoreCase);

    /// <summary>Records a card lent to the reasoner (+1) or given back (-1).</summary>
    private void NoteLending(string? card, int change)
    {
        if (Interlocked.Add(ref _lendings, change) > 0)
        {
            if (card is not null) Volatile.Write(ref _lentCard, card);
        }
        else
        {
            Volatile.Write(ref _lentCard, null);
        }
    }

    private static bool PersonIsHere() =>
        WorkstationCourtesy.SinceLastInput() is { } since && since < WorkstationCourtesy.PersonHereWithin;

    private static DateTimeOffset GuardClock() => DateTimeOffset.UtcNow;

    private static long RetestClock() => DateTime.UtcNow.Ticks;

    /// <summary>
    /// Waits in slices for a process to be seen gone, up to <paramref name="milliseconds"/>; true
    /// once a slice sees it exit or it reads as exited.
    /// </summary>
    private static bool ObserveProcessExitWithin(Func<int, bool> waitSlice, Func<bool> hasExited, int milliseconds, int sliceMilliseconds)
    {
        var waited = Stopwatch.StartNew();
        while (true)
        {
            var left = milliseconds - (int)waited.ElapsedMilliseconds;
            if (left <= 0) return hasExited();
            if (waitSlice(Math.Min(left, Math.Max(1, sliceMilliseconds))) || hasExited()) return true;
        }
    }

    /// <summary>
    /// Counts a lane the guard retired (heavy) or gave back (light) on a card, and says so when the
    /// card keeps giving back lanes it has just retired.
    /// </summary>
    private void NoteLaneMove(string card, int cardIndex, bool retired, DateTimeOffset at)
    {
        lock (_laneMoves)
        {
            if (!_laneMoves.TryGetValue(card, out var moves)) _laneMoves[card] = moves = new();
            moves.Add((at, !retired));
            moves.RemoveAll(move => at - move.At > LaneCycling.Window);
            var (_, retiredTurns, unpaired) = LaneCycling.Count(moves);
            if (unpaired < LaneCycling.Threshold) return;
            EngineLog.Write($"Graphics card {cardIndex} keeps moving its OCR lanes: {retiredTurns} retired and {unpaired} given back again within {LaneCycling.Window}.");
            moves.Clear();
        }
    }

    private static void NoteKept(string card, int cardIndex, int kept, DateTimeOffset at) =>
        EngineLog.Write($"Graphics card {cardIndex} below its floor: compacting its idle OCR lanes left {kept} MiB free for the lanes it runs, so none was retired.");

    /// <summary>
    /// Asks the idle lanes with a running child (on one card, or on any when none is named) to
    /// hand back their card memory between pages. Returns how many compacted.
    /// </summary>
    private async Task<int> CompactIdleLanesOnAsync(string? card)
    {
        var guardToken = _guardStop.Token;
        if (!await _semanticHandoffGate.WaitAsync(0, guardToken).ConfigureAwait(false)) return 0;
        var seen = new List<PaddleOcrWorker>();
        var compacted = 0;
        try
        {
            if (Volatile.Read(ref _resourceHandoffFailure) is not null) return 0;
            for (var attempts = 0; attempts < _workers.Length; attempts++)
            {
                if (guardToken.IsCancellationRequested || !TakePermitForCompaction(out var ownedCourtesy)) break;
                if (!_idleWorkers.TryDequeue(out var idle))
                {
                    GiveBackPermit(ownedCourtesy);
                    throw new InvalidOperationException("The PP-OCRv6 worker pool exposed a permit without its stable worker while idle lanes were compacted.");
                }
                if (!idle.HasChild || !idle.CanReturnToPool || idle.PoolQuarantined || seen.Contains(idle)
                    || (card is not null && !OnCard(idle, card)))
                {
                    _idleWorkers.Enqueue(idle);
                    GiveBackPermit(ownedCourtesy);
                    continue;
                }
                seen.Add(idle);
                FocusedOcrResourceHandoffException? failure = null;
                try
                {
                    if (await idle.CompactAsync(guardToken).ConfigureAwait(false) is { Compacted: true }) compacted++;
                }
                catch (FocusedOcrResourceHandoffException exception)
                {
                    failure = exception;
                    PublishResourceHandoffPoison(exception);
                }
                if (failure is null && ownedCourtesy && idle.CanReturnToPool)
                {
                    _idleWorkers.Enqueue(idle);
                    GiveBackPermit(true);
                }
                else
                {
                    ReturnWorkerToPoolOrQuarantine(idle, failure);
                }
                if (failure is not null) throw failure;
            }
        }
        finally
        {
            _semanticHandoffGate.Release();
        }
        return compacted;
    }

    /// <summary>Gives one lane the guard holds on the card back to the pool.</summary>
    private async Task<bool> ReleaseOneHeldLaneAsync(string card)
    {
        await _semanticHandoffGate.WaitAsync(_guardStop.Token).ConfigureAwait(false);
        try
        {
            PaddleOcrWorker? released;
            lock (_guardHeld)
            {
                released = _guardHeld.FirstOrDefault(worker => OnCard(worker, card));
                if (released is not null) _guardHeld.Remove(released);
            }
            if (released is null) return false;
            Interlocked.Decrement(ref _lentWorkers);
            ReturnWorkerToPoolOrQuarantine(released);
            return true;
        }
        finally
        {
            _semanticHandoffGate.Release();
        }
    }

    /// <summary>
    /// Reads a page on a leased lane. A cold lane waits its turn to start; a page the lane could
    /// not read on a child that may have been on the card is rescued on the processor.
    /// </summary>
    private async Task<OcrPageResult> RecognizeOnLeasedWorkerAsync(
        PaddleOcrWorker worker,
        string imagePath,
        int? detectionSideLength,
        OcrBox? region,
        int? scale,
        int? medianKernel,
        CancellationToken cancellationToken,
        bool boxedField)
    {
        var coldStartPermit = false;
        try
        {
            if (!worker.HasWarmed)
            {
                await _coldWorkerStartGate.WaitAsync(cancellationToken).ConfigureAwait(false);
                coldStartPermit = true;
            }
            var result = await worker.RecognizeAsync(imagePath, detectionSideLength, region, scale, medianKernel, cancellationToken, boxedField);
            RecordDevice(result.Engine.Device);
            return result;
        }
        catch (PageNotReadException) when (ShouldRescueOnProcessor(worker.LastFailedChildMayBeGraphics, cancellationToken.IsCancellationRequested))
        {
            EngineLog.Write($"A page the card lane {worker.Index} could not read is read again on the processor.");
            return await RescueOnProcessorAsync(imagePath, detectionSideLength, region, scale, medianKernel, cancellationToken, boxedField);
        }
        finally
        {
            if (coldStartPermit) _coldWorkerStartGate.Release();
        }
    }

    private sealed partial class PaddleOcrWorker
    {
        /// <summary>The lane's place in the pool, for the log.</summary>
        internal int Index { get; init; }

        /// <summary>True once a warm-up was answered by this lane's current child.</summary>
        internal bool HasWarmed { get; private set; }

        internal bool IsAlive => _process is { } process && !HasExited(process);

        /// <summary>A lane that may run on a card: not forced onto the processor or asked for it.</summary>
        internal bool CanRunCards => !_forceProcessor && !_requestedProvider.Equals("cpu", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Starts the child (when none runs), asks it to load its models and checks the device it
        /// reports against the one this lane asked for.
        /// </summary>
        internal async Task WarmupAsync(CancellationToken cancellationToken = default)
        {
            WarmupAttempted = true;
            UseReaderProfile("standard");
            var health = await ExecuteWithRestartAsync<OcrWorkerHealth>(
                new { command = "warmup", initialize = true }, WarmupTimeout, cancellationToken);
            ValidateRequestedDevice(health);
            PublishStartupRuntime(health);
            HasWarmed = true;
        }

        private int _onProbation;

        /// <summary>True from the lane's return by the reasoner until the pool takes it back.</summary>
        internal bool OnProbation => Volatile.Read(ref _onProbation) != 0;

        /// <summary>
        /// A lane given back after it was lent waits off the pool until its card has room, and its
        /// next page starts a new child, which must warm again before the lane counts as started.
        /// </summary>
        internal void EnterProbation()
        {
            HasWarmed = false;
            _resting = false;
            Volatile.Write(ref _onProbation, 1);
        }

        /// <summary>Ends the probation once; false when it was already ended.</summary>
        internal bool TryEndProbation() => Interlocked.Exchange(ref _onProbation, 0) != 0;

        /// <summary>
        /// Reads the page on a child that runs on the processor with the given threads, then stops
        /// that child so the lane's next page starts with its own settings again.
        /// </summary>
        internal async Task<OcrPageResult> RecognizeIsolatedCpuOriginalAsync(
            string imagePath, int detectionSideLength, int threads, int concurrentRetries, CancellationToken cancellationToken)
        {
            if (!StopProcess())
                throw ResourceHandoffFailure("An OCR lane could not be confirmed stopped before its isolated processor retry.");
            IsolatedCpuThreads = Math.Max(1, threads);
            try
            {
                EngineLog.Write($"Isolated processor OCR retry on lane {Index}: {IsolatedCpuThreads ?? 1} thread(s), {concurrentRetries} retry(ies) at once.");
                return await RecognizeAsync(imagePath, detectionSideLength, null, null, null, cancellationToken);
            }
            finally
            {
                IsolatedCpuThreads = null;
                if (!StopProcess())
                    throw ResourceHandoffFailure("An OCR lane could not be confirmed stopped after its isolated processor retry.");
            }
        }
    }
}

/// <summary>Tags the engine's log lines by what they tell.</summary>
internal static class EngineLogLines
{
    /// <summary>A line about lanes handed back that start again with the next page.</summary>
    internal static EngineLogLine ResumedWork(EngineLogLine line)
    {
        var tagged = new EngineLogLine(16, 1);
        tagged.AppendLiteral("Resumed work: ");
        tagged.AppendLiteral(line.Text);
        return tagged;
    }
}
