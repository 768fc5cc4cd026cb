/*
 * Manages a pool of OCR worker lanes, each owning one child process, and leases a whole lane to
 * each page read. A lease first admits the page's memory, then waits on the `_availableWorkers`
 * semaphore and takes a worker from `_idleWorkers`; `ReturnWorkerToPoolOrQuarantine` puts it back
 * or takes it out of service for good. Two shared failure records, the resource-handoff poison and
 * the first child-tracking failure, are checked after every await and turn any later lease or
 * rescue into that same exception. A page that fails on a possibly graphics-capable child can be
 * retried on a separate, lazily created processor-only rescue worker. The nested worker type also
 * keeps per-stage timing, card-retest scheduling and the published runtime identity of its current
 * child.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Spawns one Python worker per usable lane and leases whole-page work to idle workers.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed partial class PaddleOcrClient : ILocalPageReader, IPageReader, IPageReaderStatus, IDisposable
{
    /// <summary>
    /// Ends a lease: a poolable worker is queued again and its permit released, and any other
    /// worker is quarantined exactly once. When the quarantine count reaches the number of lanes,
    /// lease waiters are woken through `_allWorkersQuarantined`.
    /// </summary>
    private void ReturnWorkerToPoolOrQuarantine(
        PaddleOcrWorker worker,
        Exception? knownOwnershipFailure = null)
    {
        // Only card pools are narrowed here. `RetireAfterFocusedUse` is called last, so it runs
        // only when the gate is set, the lane is poolable, has a child, and more lanes are running
        // than the gate allows.
        if (_cardPool)
        {
            // A card lane still running once the gate allows fewer lanes than
            // have started goes now, between pages, while no read is riding on it.
            if (_controlledWidth is { } gate
                && worker.CanReturnToPool && worker.HasChild
                && CardLanesStarted > gate.Allowed
                && worker.RetireAfterFocusedUse(out _))
            {
                EngineLog.Write($"Card OCR lane stopped: {CardLanesStarted} lane(s) still running for a width of {gate.Allowed}.");
            }
        }
        if (worker.CanReturnToPool)
        {
            // The worker is queued before the permit is released, so a waiter that gets the permit
            // finds a worker in the queue.
            _idleWorkers.Enqueue(worker);
            try
            {
                // A disposed semaphore means the client is shutting down; the worker stays queued
                // and the error is ignored.
                _availableWorkers.Release();
            }
            catch (ObjectDisposedException)
            {
            }
            return;
        }

        // Unconfirmed shutdown outranks rejected tracking. A worker in either state cannot return
        // to the pool, and the handoff case poisons the whole client.
        if (worker.ShutdownUnconfirmed)
        {
            // A handoff exception passed in by the caller is reused as it is, so every later
            // caller sees the same instance.
            var failure = knownOwnershipFailure as FocusedOcrResourceHandoffException ?? new FocusedOcrResourceHandoffException(
                "A local OCR child could not be confirmed stopped, so the complete OCR client is unavailable until the document engine restarts.",
                worker.ProcessId,
                knownOwnershipFailure);
            PublishResourceHandoffPoison(failure);
        }
        else if (worker.TrackingRejected)
        {
            OcrChildTrackingException tracking = knownOwnershipFailure as OcrChildTrackingException
                ?? worker.ChildTrackingFailure
                ?? new OcrChildTrackingException(
                    "A local OCR child could not be assigned to the engine process-lifetime job and its lane was removed.",
                    worker.ProcessId,
                    knownOwnershipFailure);
            // Only the first tracking failure is kept; later ones leave it unchanged.
            Interlocked.CompareExchange(ref _trackingFailure, tracking, null);
        }

        // The quarantine flag can be set only once per worker, so a second return of the same
        // worker does not count it twice.
        if (!worker.TryMarkPoolQuarantined())
        {
            return;
        }

        int quarantined = Interlocked.Increment(ref _quarantinedWorkers);
        // A lane that never came back frees what it was holding: the remaining
        // lanes keep the floor, and the refused lease leaves the queue.
        ReleaseCourtesyPermitsAbove(Math.Max(0, UsableWorkerCapacity - 1));
        // Example: with three lanes, the third quarantine cancels the token, and every pending
        // `_availableWorkers.WaitAsync` ends in `ThrowAllWorkersUnavailable`.
        if (quarantined >= _workers.Length)
        {
            try
            {
                _allWorkersQuarantined.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }

    private void PublishResourceHandoffPoison(FocusedOcrResourceHandoffException failure)
    {
        // First publisher wins. A later failure is dropped and does not cancel the token again.
        if (Interlocked.CompareExchange(ref _resourceHandoffFailure, failure, null) is not null)
        {
            return;
        }

        try
        {
            // Cancelling this token wakes lease and rescue waits that are linked to it. The catch
            // covers a source that has already been disposed.
            _resourceHandoffPoison.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    private void ThrowIfResourceHandoffPoisoned()
    {
        FocusedOcrResourceHandoffException? failure = Volatile.Read(ref _resourceHandoffFailure);
        if (failure is null)
        {
            return;
        }

        // Rethrows the stored instance with its original stack trace kept, so each poisoned call
        // surfaces the same exception.
        ExceptionDispatchInfo.Capture(failure).Throw();
    }

    /// <summary>
    /// Picks the most specific reason for an empty pool: handoff poison first, then the recorded
    /// tracking failure, and only then a generic error that wraps the cancellation that ended the
    /// wait.
    /// </summary>
    private void ThrowAllWorkersUnavailable(Exception? innerException = null)
    {
        ThrowIfResourceHandoffPoisoned();
        OcrChildTrackingException? tracking = Volatile.Read(ref _trackingFailure);
        if (tracking is not null)
        {
            ExceptionDispatchInfo.Capture(tracking).Throw();
        }

        throw new InvalidOperationException(
            "Every local OCR lane is unavailable, so no safely owned worker can read this page.",
            innerException);
    }

    /// <summary>
    /// On success the caller owns both the worker and the memory admission and must dispose the
    /// admission. If the lane lease fails, the admission is released here before the exception goes
    /// on.
    /// </summary>
    private async Task<(PaddleOcrWorker Worker, IDisposable Memory)> LeaseWorkerWithMemoryAsync(
        string imagePath,
        CancellationToken cancellationToken)
    {
        // Counted across the memory wait too, not just the lane wait: a page
        // queued on the region's credit is exactly what the gate waits for
        // before it tries a grant of its own.
        Interlocked.Increment(ref _leasesEntering);
        try
        {
            // Admit the page's memory before a lane is leased, so a page waiting
            // on memory does not hold a lane the other readers could use.
            IDisposable memory = await OcrMemoryAdmission.Shared.EnterAsync(imagePath, cancellationToken);
            try
            {
                PaddleOcrWorker worker = await LeaseWorkerAsync(cancellationToken);
                return (worker, memory);
            }
            catch
            {
                memory.Dispose();
                throw;
            }
        }
        finally
        {
            Interlocked.Decrement(ref _leasesEntering);
        }
    }

    /// <summary>
    /// Keeps `_leasesEntering` raised for the whole lane wait, including warmup and waking rested
    /// lanes. The finally lowers it on success, failure and cancellation alike.
    /// </summary>
    private async Task<PaddleOcrWorker> LeaseWorkerAsync(CancellationToken cancellationToken)
    {
        Interlocked.Increment(ref _leasesEntering);
        try
        {
            return await LeaseCountedWorkerAsync(cancellationToken);
        }
        finally
        {
            Interlocked.Decrement(ref _leasesEntering);
        }
    }

    /// <summary>
    /// Order matters: availability, demand time, warmup, waking rested lanes, then the permit wait.
    /// Poison is rechecked after each await because it may be published while this call waits.
    /// </summary>
    private async Task<PaddleOcrWorker> LeaseCountedWorkerAsync(CancellationToken cancellationToken)
    {
        if (!IsAvailable)
        {
            throw new PageNotReadException(
                "The packaged PP-OCRv6 runtime is unavailable. ZaldaRen cannot read this page.", 0);
        }

        // Demand, not completion: a page that had to WAIT for a lane still
        // counts; only an idle engine gets called asleep.
        Volatile.Write(ref _lastPageTicks, DateTime.UtcNow.Ticks);
        ThrowIfResourceHandoffPoisoned();
        try
        {
            // `WaitAsync` cancels only this caller's wait; the shared warmup keeps running for
            // other callers.
            await _warmupTask.WaitAsync(cancellationToken);
        }
        catch
        {
            // If poison was published meanwhile, it replaces the warmup's or cancellation's
            // exception.
            ThrowIfResourceHandoffPoisoned();
            throw;
        }

        ThrowIfResourceHandoffPoisoned();
        try
        {
            // Rested lanes are woken before any lease waits.
            await WakeRestedLanes().WaitAsync(cancellationToken);
        }
        catch
        {
            ThrowIfResourceHandoffPoisoned();
            throw;
        }

        ThrowIfResourceHandoffPoisoned();
        // Any one of three tokens ends the wait: caller cancellation, every lane quarantined, or
        // handoff poison.
        CancellationToken[] tokens = [cancellationToken, _allWorkersQuarantined.Token, _resourceHandoffPoison.Token];
        using var leaseCancellation = CancellationTokenSource.CreateLinkedTokenSource(tokens);
        // `_pagesWaiting` counts only the permit wait, not the warmup or waking steps before it.
        Interlocked.Increment(ref _pagesWaiting);
        try
        {
            await _availableWorkers.WaitAsync(leaseCancellation.Token);
        }
        catch (OperationCanceledException problem)
        {
            ThrowIfResourceHandoffPoisoned();
            // The waits for all lanes quarantined and for caller cancellation both end in
            // `OperationCanceledException`; only the quarantine token turns it into the
            // all-unavailable error.
            if (_allWorkersQuarantined.IsCancellationRequested)
            {
                ThrowAllWorkersUnavailable(problem);
            }
            throw;
        }
        finally
        {
            Interlocked.Decrement(ref _pagesWaiting);
        }

        try
        {
            ThrowIfResourceHandoffPoisoned();
        }
        catch
        {
            // The permit was taken but no worker was dequeued, so it is given back to keep the
            // permit count equal to the idle queue.
            _availableWorkers.Release();
            throw;
        }

        // Card pools prefer lanes that have already started; other pools take workers first-in
        // first-out.
        if ((_cardPool ? TryDequeueStartedFirst(out PaddleOcrWorker? worker) : _idleWorkers.TryDequeue(out worker)) && worker is not null)
        {
            try
            {
                ThrowIfResourceHandoffPoisoned();
                return worker;
            }
            catch
            {
                // The worker is already dequeued, so it goes through the normal return path
                // instead of being dropped.
                ReturnWorkerToPoolOrQuarantine(worker);
                throw;
            }
        }

        // A permit without a queued worker breaks the pool's invariant. The permit is restored and
        // the lease fails rather than hand out nothing.
        _availableWorkers.Release();
        throw new InvalidOperationException("The PP-OCRv6 worker pool lost an available worker.");
    }

    /// <summary>
    /// A GPU lane that is not forced onto the processor gets one attempt, and every other lane gets
    /// two. Example: (true, false) gives 1; (false, false), (false, true) and (true, true) give 2.
    /// </summary>
    internal static int PageAttemptsOnCurrentDevice(bool currentDeviceUsesGpu, bool forceProcessor)
    {
        return !currentDeviceUsesGpu || forceProcessor ? 2 : 1;
    }

    /// <summary>
    /// Rescue only when the caller has not cancelled and the failed child may have been on
    /// graphics; a processor child that failed is not retried on the processor again.
    /// </summary>
    internal static bool ShouldRescueOnProcessor(bool failedChildMayBeGraphics, bool cancellationRequested)
    {
        return !cancellationRequested && failedChildMayBeGraphics;
    }

    /// <summary>
    /// Retries a page on one shared processor-only worker. The worker is created and warmed on the
    /// first rescue, then kept for later ones, and access to it goes through `_rescueGate`.
    /// </summary>
    private async Task<OcrPageResult> RescueOnProcessorAsync(
        string imagePath,
        int? detectionSideLength,
        OcrBox? region,
        int? scale,
        int? medianKernel,
        CancellationToken cancellationToken,
        bool boxedField = false)
    {
        ThrowIfResourceHandoffPoisoned();
        // The gate wait is linked to the poison token so that poisoning wakes queued rescues; the
        // recognition itself uses only the caller's token.
        using var rescueCancellation = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            _resourceHandoffPoison.Token);
        try
        {
            await _rescueGate.WaitAsync(rescueCancellation.Token);
        }
        catch (OperationCanceledException)
        {
            ThrowIfResourceHandoffPoisoned();
            throw;
        }

        try
        {
            ThrowIfResourceHandoffPoisoned();
            if (_rescueWorker is null)
            {
                _rescueWorker = new PaddleOcrWorker(
                    _pythonPath,
                    _workerPath,
                    _budget,
                    "cpu",
                    true,
                    _refuseForcedProcessStopForTesting,
                    _refuseChildTrackingForTesting);
                await _rescueWorker.WarmupAsync();
            }

            OcrPageResult result = await _rescueWorker.RecognizeAsync(
                imagePath,
                detectionSideLength,
                region,
                scale,
                medianKernel,
                cancellationToken,
                boxedField);
            // Only a successful rescue is counted and its device recorded.
            Interlocked.Increment(ref _processorRescues);
            RecordDevice(result.Engine.Device);
            return result;
        }
        catch (FocusedOcrResourceHandoffException problem)
        {
            // A handoff failure from the rescue child poisons the whole client, not just this
            // page.
            PublishResourceHandoffPoison(problem);
            throw;
        }
        finally
        {
            // Released on every path, including a failed creation or warmup, so later rescues are
            // not blocked.
            _rescueGate.Release();
        }
    }

    /// <summary>Counts a page on the device weighed against the upgrade.</summary>
    /// <remarks>
    /// The lane's device is stored only as a lowercase token.
    /// </remarks>
    private void RecordDevice(string device)
    {
        // Blank device names are not sampled.
        if (string.IsNullOrWhiteSpace(device))
        {
            return;
        }

        // Example: " CUDA " is stored as "cuda". The loop below drops the oldest entries until at
        // most `RecentPageSample` remain, though concurrent callers may briefly overshoot.
        _recentDevices.Enqueue(device.Trim().ToLowerInvariant());
        while (_recentDevices.Count > RecentPageSample)
        {
            _recentDevices.TryDequeue(out _);
        }
    }

    /// <summary>
    /// Turns one line of lane standard error into the shared unit surface and
    /// says whether lane-health telemetry accounted for it.
    /// </summary>
    internal static bool LogLaneCompaction(string line)
    {
        // Three patterns are tried in order: compaction, spill, then a plain note. The first one
        // that matches is logged, and a line that matches none returns false so the caller can
        // handle it.
        Match match = LaneCompacted.Match(line);
        if (match.Success)
        {
            EngineLog.Write($"OCR lane compacted between pages ({EngineLogTerm.Word(match.Groups[1].Value)}): {EngineLogTerm.Word(match.Groups[2].Value)} -> {EngineLogTerm.Word(match.Groups[3].Value)} MiB, card free {EngineLogTerm.Word(match.Groups[4].Value)} MiB, {EngineLogTerm.Word(match.Groups[5].Value)} ms.");
            return true;
        }
        Match spill = LaneSpilled.Match(line);
        if (spill.Success)
        {
            // Group 3 counts spills, including this one, so the number not logged is one less.
            // Example: 5 logs "4 similar not logged", and 0 is clamped to 0.
            int loggedSpills = int.Parse(spill.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture);
            EngineLog.Write($"OCR lane spilled into system memory: {EngineLogTerm.Word(spill.Groups[1].Value)} MiB shared (usually {EngineLogTerm.Word(spill.Groups[2].Value)} MiB); {Math.Max(0, loggedSpills - 1)} similar not logged.");
            return true;
        }
        Match note = LaneCompactionNote.Match(line);
        if (!note.Success)
        {
            return false;
        }

        EngineLog.Write($"OCR lane compaction: {EngineLogTerm.Word(note.Groups[1].Value)}.");
        // This note also records a fallback entry, so the missing lane size is counted and not
        // only logged.
        if (note.Groups[1].Value == "lane-size-unavailable")
        {
            FallbackRegister.Take("ocr-lane-size-planned", "ocr-worker", "counter-unread");
        }
        return true;
    }

    /// <summary>
    /// The code of a runtime's reason for not inspecting a page's orientation (the
    /// worker's closed vocabulary); null when the runtime offered no reason, which
    /// reads as unknown rather than as opposition.
    /// </summary>
    internal static string? OrientationUncheckedCode(string? worker)
    {
        // Example: null or "" gives null; "load-failed" is passed through; any other text, such as
        // "timeout", becomes "unknown".
        return worker switch
        {
            null or "" => null,
            "missing-file" or "load-failed" or "read-failed" => worker,
            _ => "unknown",
        };
    }

    /// <summary>
    /// Balances one increment of the owner's `_awaited`. The exchange makes `Dispose` idempotent,
    /// so the count drops at most once per hold.
    /// </summary>
    private sealed class HandoffHold : IDisposable
    {
        private PaddleOcrClient owner;
        private int _released;

        public HandoffHold(PaddleOcrClient owner)
        {
            this.owner = owner;
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _released, 1) == 0)
            {
                Interlocked.Decrement(ref owner._awaited);
            }
        }
    }

    /// <summary>
    /// Ends a courtesy suspension: the machine-wide lease is released first, then the owner's
    /// `_awaited` count is lowered.
    /// </summary>
    private sealed class CourtesySuspension : IDisposable
    {
        private PaddleOcrClient owner;
        private IDisposable machineWideLease;

        public CourtesySuspension(PaddleOcrClient owner, IDisposable machineWide)
        {
            this.owner = owner;
            machineWideLease = machineWide;
        }

        public void Dispose()
        {
            machineWideLease.Dispose();
            int remaining = Interlocked.Decrement(ref owner._awaited);
            // Only the call that brings the count to zero logs the restoration, so the logged
            // count there is always 0.
            if (remaining == 0)
            {
                EngineLog.Write($"Courtesy restored: {remaining} run(s) being waited on, the machine is shared again.");
            }
        }
    }

    private sealed partial class PaddleOcrWorker : IDisposable
    {
        /// <summary>
        /// The timing window and the two dictionaries below are guarded by `_timingSync`. Pages
        /// count only responses that carried timings.
        /// </summary>
        private int _timingPages;
        private double _timingElapsed;

        private const string Prefix = "@@ZALDAREN@@";
        private readonly string _pythonPath;
        private readonly string _workerPath;
        private readonly ResourceBudget _budget;
        private readonly Func<Process, bool>? _refuseForcedProcessStopForTesting;
        private readonly Func<Process, bool>? _refuseChildTrackingForTesting;
        private Process? _process;
        private int? _lastExitCode;
        private int _restarts;
        private bool _shutdownUnconfirmed;
        private bool _trackingRejected;
        private OcrChildTrackingException? _childTrackingFailure;
        /// <summary>
        /// An int rather than a bool, so `Interlocked.Exchange` can set it once atomically.
        /// </summary>
        private int _poolQuarantined;
        private bool _resting;
        private WorkerRuntime? _runtime;
        internal const int MaxAttempts = 2;
        private string _requestedProvider;
        private string? _card;
        private bool _forceProcessor;
        private bool _processorPinnedAfterCudaAdmissionFailure;
        /// <summary>
        /// Zero means no card retest is owed. Any positive value is the tick at which the retest
        /// becomes due.
        /// </summary>
        private long _cardRetestDueTicks;
        private int _cardFailuresInRow;
        private long _onCardSinceTicks;
        /// <summary>
        /// Zero means nothing reported since the last `TakeReportedSize`.
        /// </summary>
        private int _reportedSizeMiB;
        private bool _childPinnedToProcessor;
        private string? _childProvedDevice;

        /// <summary>Takes the per-stage timing accumulated since the last call, as a snapshot summed over every page in the window.</summary>
        internal (int Pages, double ElapsedMilliseconds, Dictionary<string, double> Totals, Dictionary<string, int> Coverage) DrainTiming()
        {
            // Copy and reset happen under one lock, so a page is counted in exactly one drain.
            // Coverage counts the pages that reported each key, so a stage's mean is its total
            // divided by its coverage, e.g. 300 ms over 3 pages gives 100 ms.
            lock (_timingSync)
            {
                var drained = (
                    _timingPages, _timingElapsed,
                    new Dictionary<string, double>(_timingTotals, StringComparer.Ordinal),
                    new Dictionary<string, int>(_timingCoverage, StringComparer.Ordinal));
                _timingPages = 0;
                _timingElapsed = 0;
                _timingTotals.Clear();
                _timingCoverage.Clear();
                return drained;
            }
        }

        /// <summary>True once the lane has taken its idle rest.</summary>
        internal bool IsResting => _resting;
        /// <summary>
        /// A worker whose shutdown is unconfirmed or whose tracking was rejected can never rejoin
        /// the pool.
        /// </summary>
        internal bool CanReturnToPool => !_shutdownUnconfirmed && !_trackingRejected;
        internal bool HasChild => _process is not null;
        internal bool ShutdownUnconfirmed => _shutdownUnconfirmed;
        internal bool ChildIsGone
        {
            get
            {
                Process? process = _process;
                // Null counts as gone, the same as an exited child.
                return process is null || HasExited(process);
            }
        }

        internal bool TrackingRejected => _trackingRejected;
        internal OcrChildTrackingException? ChildTrackingFailure => _childTrackingFailure;

        internal int? ProcessId
        {
            get
            {
                try
                {
                    // Reading `Id` throws `InvalidOperationException` when the process has no id,
                    // for example if it was never started; that reads as null.
                    return _process?.Id;
                }
                catch (InvalidOperationException)
                {
                    return null;
                }
            }
        }

        internal string? Card => _card;
        internal bool PoolQuarantined => Volatile.Read(ref _poolQuarantined) != 0;

        internal bool TryMarkPoolQuarantined()
        {
            // Only the first caller gets true. This is what keeps the client's quarantine count
            // from double counting.
            return Interlocked.Exchange(ref _poolQuarantined, 1) == 0;
        }

        internal void NoLongerResting() => _resting = false;

        internal bool EnhancedReaderReady { get; private set; }

        /// <summary>
        /// Leaves the active reader profile and clears its cached identity. A
        /// release that cannot confirm the profile's child gone leaves memory
        /// nobody owns, so it aborts rather than loading a second engine.
        /// </summary>
        private void UseReaderProfile(string profile)
        {
            // Staying on the same profile keeps the current child. Switching always stops it
            // first.
            if (_readerProfile == profile)
            {
                return;
            }
            // If the stop is unconfirmed, the profile and runtime stay unchanged and the switch
            // throws, so no second engine is loaded next to the first.
            if (!StopProcess())
            {
                throw ResourceHandoffFailure(
                    "OCR profile switch could not confirm the previous reader stopped.",
                    null);
            }
            _readerProfile = profile;
            // Clearing the runtime makes `EngineInfo` and `Health` null until the next child
            // publishes.
            Volatile.Write(ref _runtime, null);
        }

        public OcrEngineInfo? EngineInfo => Volatile.Read(ref _runtime)?.CurrentEngineInfo;
        public OcrWorkerHealth? Health => Volatile.Read(ref _runtime)?.StartupHealth;

        internal int Restarts => Volatile.Read(ref _restarts);

        internal int? IsolatedCpuThreads { get; set; }
        internal bool ProcessorPinnedAfterCudaAdmissionFailure => _processorPinnedAfterCudaAdmissionFailure;

        /// <summary>True while this lane still owes a card retest.</summary>
        internal bool OwedCardRetest => Volatile.Read(ref _cardRetestDueTicks) > 0L;

        /// <summary>
        /// Example: due at tick 1000, asked at 1200 and not resting gives true. A resting lane, or
        /// a due value of 0, gives false.
        /// </summary>
        internal bool CardRetestDue(long nowTicks) =>
            !_resting && OwedCardRetest && nowTicks >= Volatile.Read(ref _cardRetestDueTicks);

        /// <summary>
        /// Records a processor finish as a contact with the card and schedules
        /// the next retest. An escalating failure disables the retest outright
        /// (ComponentFailureCause).
        /// </summary>
        private void OweCardRetest(long nowTicks, Exception? failure = null)
        {
            // `prior` is the failure streak as `OcrLaneRetest` judges it from the previous count
            // and how long the lane was on the card. The new streak is one more.
            int prior = OcrLaneRetest.FailuresBefore(_cardFailuresInRow, _onCardSinceTicks, nowTicks);
            _cardFailuresInRow = prior + 1;
            _onCardSinceTicks = 0;
            // Setting the due value to 0 clears `OwedCardRetest`, so an escalating failure ends
            // retests instead of scheduling another.
            if (ComponentFailureCause.Of(failure, _lastExitCode, null) is not null)
            {
                Volatile.Write(ref _cardRetestDueTicks, 0L);
                return;
            }
            // Otherwise the wait grows with the streak before this failure, as
            // `OcrLaneRetest.WaitAfter` decides.
            Volatile.Write(ref _cardRetestDueTicks, nowTicks + OcrLaneRetest.WaitAfter(prior).Ticks);
        }

        /// <summary>Takes (and clears) the controlled CUDA size this lane last reported, in MiB.</summary>
        internal int? TakeReportedSize()
        {
            // The exchange makes each report readable once; values of 0 or below give null.
            int size = Interlocked.Exchange(ref _reportedSizeMiB, 0);
            return size > 0 ? size : null;
        }

        /// <summary>
        /// True when the child whose failure aborted the last page attempt may
        /// have been graphics-capable, so a processor rescue is worth making.
        /// </summary>
        internal bool LastFailedChildMayBeGraphics { get; private set; }
        /// <summary>
        /// A forced-processor lane is never graphics. A CUDA request always may be. Otherwise the
        /// child may be graphics unless it was pinned to the processor or has proved a device that
        /// `OcrDevices` does not count as graphics.
        /// </summary>
        private bool CurrentChildMayBeGraphics =>
            !_forceProcessor
            && (_requestedProvider.Equals("cuda", StringComparison.OrdinalIgnoreCase)
                || !_childPinnedToProcessor
                && (_childProvedDevice is null || OcrDevices.IsGraphics(_childProvedDevice)));

        private void ProvedByCurrentChild(string? device)
        {
            // A blank report keeps the device proved earlier.
            if (!string.IsNullOrWhiteSpace(device))
            {
                _childProvedDevice = device;
            }
        }
        private readonly object _timingSync = new();
        private readonly Dictionary<string, double> _timingTotals = new(StringComparer.Ordinal);
        private readonly Dictionary<string, int> _timingCoverage = new(StringComparer.Ordinal);
        private readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web);
        private readonly ChildProcessLifetime _processLifetime = new();
        private readonly CancellationTokenSource _lifetimeCancellation = new();
        private readonly ConcurrentQueue<string> _standardErrorTail = new();
        /// <summary>
        /// Starts on "standard". `UseReaderProfile` changes it only after the previous child is
        /// confirmed stopped.
        /// </summary>
        private string _readerProfile = "standard";
        public PaddleOcrWorker(
            string pythonPath,
            string workerPath,
            ResourceBudget budget,
            string requestedProvider,
            bool forceProcessor = false,
            Func<Process, bool>? refuseForcedProcessStopForTesting = null,
            Func<Process, bool>? refuseChildTrackingForTesting = null,
            string? card = null)
        {
            _pythonPath = pythonPath;
            _workerPath = workerPath;
            _budget = budget;
            _requestedProvider = requestedProvider;
            _forceProcessor = forceProcessor;
            _card = card;
            _refuseForcedProcessStopForTesting = refuseForcedProcessStopForTesting;
            _refuseChildTrackingForTesting = refuseChildTrackingForTesting;
        }

        internal bool WarmupAttempted { get; private set; }

        private void ValidateRequestedDevice(OcrWorkerHealth health)
        {
            // Only "cuda" and "cpu" requests are checked, case-insensitively; any other requested
            // provider accepts whatever device the lane started on.
            if (_requestedProvider.Equals("cuda", StringComparison.OrdinalIgnoreCase) &&
                !health.Device.Equals("cuda", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    $"CUDA page recognition was required, but the lane initialized on '{health.Device}'.");
            }

            if (_requestedProvider.Equals("cpu", StringComparison.OrdinalIgnoreCase) &&
                !health.Device.Equals("cpu", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    $"Processor page recognition was required, but the lane initialized on '{health.Device}'.");
            }
        }

        public async Task<OcrPageResult> RecognizeAsync(string imagePath, int? detectionSideLength, OcrBox? region, int? scale, int? medianKernel, CancellationToken cancellationToken, bool boxedField = false)
        {
            // Switching back from the enhanced profile stops that child before this page is sent.
            UseReaderProfile("standard");
            OcrPageWireResult response = await ExecuteWithRestartAsync<OcrPageWireResult>(
                new { command = "ocr", imagePath, detectionSideLength, region, scale, medianKernel, boxedField },
                RecognitionTimeout,
                cancellationToken,
                null,
                true,
                true);
            PublishPageRuntime(response.Engine);

            // Only the listed stage keys are summed. Missing, non-finite or negative values are
            // skipped without counting toward that key's coverage.
            IReadOnlyDictionary<string, double>? timings = response.TimingMilliseconds;
            if (timings is not null)
            {
                lock (_timingSync)
                {
                    _timingPages++;
                    _timingElapsed += response.ElapsedMilliseconds;
                    foreach (var key in new[] { "decode", "readerDecode", "primaryReader", "recoveryReader", "screenedAnalysis", "pageAnalysis", "formatting", "detection", "classification", "recognition" })
                    {
                        if (timings.TryGetValue(key, out double milliseconds)
                            && double.IsFinite(milliseconds) && milliseconds >= 0)
                        {
                            _timingTotals[key] = _timingTotals.GetValueOrDefault(key) + milliseconds;
                            _timingCoverage[key] = _timingCoverage.GetValueOrDefault(key) + 1;
                        }
                    }
                }
            }

            return response.ToPageResult();
        }

        internal async Task<EnhancedOcrEvidence> RecognizeEnhancedEvidenceAsync(string imagePath, CancellationToken cancellationToken, OcrBox? region = null)
        {
            UseReaderProfile("enhanced");
            // The timeout sent to the worker is 120 seconds, and the wait here is five seconds
            // longer.
            EnhancedOcrEvidence evidence = await ExecuteWithRestartAsync<EnhancedOcrEvidence>(
                new { command = "ocr-enhanced", imagePath, timeoutSeconds = 120, region },
                TimeSpan.FromSeconds(125),
                cancellationToken,
                1,
                false,
                true);
            evidence.Validate();
            // Evidence for a region other than the one requested is rejected, a null request
            // included, before the reader is marked ready.
            if (evidence.SearchRegion != region)
            {
                throw new InvalidDataException("Enhanced OCR returned evidence for a different region.");
            }
            // Set only after a validated result for the requested region.
            EnhancedReaderReady = true;
            return evidence;
        }

        private void PublishStartupRuntime(OcrWorkerHealth health)
        {
            ProvedByCurrentChild(health.Device);
            // A fresh runtime replaces any earlier one, so the startup health comes from this
            // child.
            Volatile.Write(ref _runtime, new WorkerRuntime(health, health.ToEngineInfo()));
        }

        private void PublishPageRuntime(OcrWorkerHealth current)
        {
            // Each page updates the engine info but keeps the startup health already published. If
            // no runtime exists yet, the page's health stands in as startup health.
            ProvedByCurrentChild(current.Device);
            WorkerRuntime? observed;
            WorkerRuntime updated;
            do
            {
                observed = Volatile.Read(ref _runtime);
                updated = new WorkerRuntime(observed?.StartupHealth ?? current, current.ToEngineInfo());
            }
            while (!ReferenceEquals(Interlocked.CompareExchange(ref _runtime, updated, observed), observed));
        }
    }
}
