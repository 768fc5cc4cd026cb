/*
 * Keeps a pool of local PP-OCRv6 worker processes behind two pieces of shared state, a permit
 * semaphore (_availableWorkers) and a queue of idle workers (_idleWorkers), and a worker is taken
 * or returned together with its permit. Each read path leases a worker with a memory ticket, may
 * take a cold-start gate for a worker that is not warm yet, runs the read, and then passes the
 * worker to ReturnWorkerToPoolOrQuarantine. A FocusedOcrResourceHandoffException also publishes a
 * client-wide poison, which later wakes check before they do anything. Once the last page is old
 * enough, idle lanes can be rested, and one shared wake task starts them again. Status properties
 * build lane counts, device names and readiness text from the state of the workers.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Text.Json;
using SkiaSharp;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class PaddleOcrClient : ILocalPageReader, IPageReader, IPageReaderStatus, IDisposable
{
    /// <summary>
    /// Takes back the permit that was queued with a warm-up worker and removes that worker from the
    /// idle queue, so the worker can be quarantined outside the pool.
    /// </summary>
    private void RemovePreEnqueuedWarmupWorkerAndQuarantine(PaddleOcrWorker worker, Exception ownershipFailure)
    {
        // Wait(0) does not block. If no permit is free, the queued worker's permit cannot be
        // taken, and the method throws before it changes the queue.
        if (!_availableWorkers.Wait(0)) throw new InvalidOperationException("A fatal PP-OCRv6 warm-up could not take its pre-enqueued permit for quarantine.");
        var remaining = new List<PaddleOcrWorker>(_workers.Length);
        var removed = false;
        // Drains the whole queue, skipping only the first entry that is the same instance. The
        // other workers are enqueued again in their original order.
        while (_idleWorkers.TryDequeue(out var checkedOut))
        {
            if (!removed && ReferenceEquals(checkedOut, worker)) removed = true; else remaining.Add(checkedOut);
        }
        foreach (var checkedIn in remaining) _idleWorkers.Enqueue(checkedIn);
        // When the worker is not found, the permit taken above is released so the permit count
        // matches the queue again.
        if (!removed) { _availableWorkers.Release(); throw new InvalidOperationException("A fatal PP-OCRv6 warm-up worker was not present in its initial queue for quarantine."); }
        ReturnWorkerToPoolOrQuarantine(worker, ownershipFailure);
    }

    public bool IsAvailable => _pythonPath is not null && _workerPath is not null;
    public Task Ready => _warmupTask;

    /// <summary>
    /// Without a card pool the controlled width is ignored. Example: capacity 4 with 2 allowed
    /// gives 2, and capacity 0 gives 1 because the floor is one pass.
    /// </summary>
    public int MaxConcurrency
    {
        get
        {
            const int minimumPackageShippedPasses = 1;
            var controlledWidth = _cardPool ? _controlledWidth : null;
            var controlledReadWidth = controlledWidth is null
                ? UsableWorkerCapacity
                : Math.Min(UsableWorkerCapacity, controlledWidth.Allowed);
            return Math.Max(minimumPackageShippedPasses, controlledReadWidth);
        }
    }

    /// <summary>
    /// Returns the first non-null health among workers that can still return to the pool, or null
    /// when there is none.
    /// </summary>
    public OcrWorkerHealth? WorkerHealth => _workers.Where(worker => worker.CanReturnToPool).Select(worker => worker.Health).FirstOrDefault(health => health is not null);
    public static string RequestedProvider => OcrContract.RequestedProvider;
    public int Lanes => UsableWorkerCapacity;
    /// <summary>
    /// Counts every worker minus the quarantined ones, clamped so the result is never negative.
    /// </summary>
    public int LanesThisWave => Math.Max(0, _workers.Length - QuarantinedWorkers);

    public ResourceBudget.OcrLanePlan StartupLanePlan => _budget.PlanOcrLanes();
    /// <summary>
    /// Computed on the first read and cached in the field, so later changes to the paths do not
    /// change the key.
    /// </summary>
    public string SpeedBoostConfigurationKey
        => _speedBoostConfigurationKey ??= WorkstationHealthCheck.ConfigurationKey(_requestedProvider, [_pythonPath!, _workerPath!]);

    /// <summary>
    /// Counts the usable workers that fell back to the processor after a failed CUDA admission.
    /// </summary>
    internal int AdmissionProcessorFallbacks
        => _workers.Count(worker => worker.CanReturnToPool && worker.ProcessorPinnedAfterCudaAdmissionFailure);

    /// <summary>
    /// Holds one entry per usable worker, in pool order, and the entry is null while that worker
    /// has no engine info.
    /// </summary>
    internal IReadOnlyList<string?> AdmissionLaneDevices => _workers.Where(worker => worker.CanReturnToPool).Select(worker => worker.EngineInfo?.Device).ToArray();
    public int ProcessorRescues => Volatile.Read(ref _processorRescues);
    // The recent pages and the device that read most of them.
    public OcrRecentPages RecentPages
    {
        get
        {
            // Takes a snapshot so the grouping below works on a fixed set of devices.
            var recent = _recentDevices.ToArray();
            if (recent.Length == 0)
                return new OcrRecentPages(0, 0, null);
            // Devices are grouped ignoring case. The stable sort keeps the earliest group on a
            // tie, and the key is the spelling seen first. Example: cuda, CUDA, cpu gives 3 pages,
            // 2 of them read on cuda.
            var latest = recent.GroupBy(device => device, StringComparer.OrdinalIgnoreCase).OrderByDescending(group => group.Count()).First();
            return new OcrRecentPages(recent.Length, latest.Count(), latest.Key);
        }
    }
    /// <summary>
    /// Uses the first worker that has engine info, or passes null when no worker has reported yet.
    /// </summary>
    public string RecognizerIdentity => ComposeRecognizerIdentity(_workers.Select(worker => worker.EngineInfo).FirstOrDefault(info => info is not null));
    internal static string ComposeRecognizerIdentity(OcrEngineInfo? engine) => OcrContract.ComposeRecognizerIdentity(engine);
    public string Detail => DetailFor(StartedLanes);
    public OcrLaneState LaneState
    {
        get
        {
            // The first test that matches wins, so resting comes before warming. Example:
            // installed, capacity 4, nothing resting, warm-up done and 2 lanes started gives
            // "partial".
            var started = StartedLanes;
            return new OcrLaneState(
                !IsAvailable ? "not-installed" :
                UsableWorkerCapacity == 0 ? "unavailable" :
                LanesResting > 0 ? "resting" :
                !_warmupTask.IsCompletedSuccessfully ? "warming" :
                started == 0 ? "not-started" :
                started < UsableWorkerCapacity ? "partial" : "ready",
                UsableWorkerCapacity, started, _budget.PlanOcrLanesAtFullCapability().Lanes);
        }
    }

    /// <summary>
    /// Checks the cases in the same order as LaneState, so the text and the state name agree.
    /// </summary>
    private string DetailFor(int startedLanes)
    {
        if (!IsAvailable)
            return "The pinned PP-OCRv6 runtime is not built. Run npm run native:paddle.";
        if (UsableWorkerCapacity == 0)
            return "Local OCR is unavailable because no safely owned recognition lane remains; restart ZaldaRen before reading more pages";
        var resting = LanesResting;
        if (resting > 0)
            return $"Local OCR is resting: {resting} of {UsableWorkerCapacity} usable lanes were handed back after {IdleRestAfter.TotalMinutes:0} idle minutes with no page to read, and the next page starts them again" +
                   (startedLanes < UsableWorkerCapacity ? $" ({UsableWorkerCapacity - startedLanes} of them have not finished starting)" : string.Empty);
        if (!_warmupTask.IsCompletedSuccessfully)
            return "Local OCR warming in background";
        if (startedLanes == 0)
            return "Local OCR did not finish starting on any lane; incoming pages will make bounded clean starts and report any page they cannot read";
        if (startedLanes >= UsableWorkerCapacity)
        {
            // Reports CUDA if any usable worker runs on cuda, otherwise DirectML if any runs on
            // it, otherwise CPU.
            var device = _workers.Any(worker => worker.CanReturnToPool && (worker.EngineInfo?.Device.Equals("cuda", StringComparison.OrdinalIgnoreCase) ?? false)) ? "CUDA"
                : _workers.Any(worker => worker.CanReturnToPool && OcrDevices.IsDirectMl(worker.EngineInfo?.Device)) ? "DirectML"
                : "CPU";
            return $"Local OCR ready ({device}); {_budget.Profile} profile uses {UsableWorkerCapacity} adaptive processing lanes of {_budget.PlanOcrLanesAtFullCapability().Lanes} this machine can run";
        }
        // Reached only when between one lane and one lane short of full capacity has started.
        return $"Local OCR ready on {startedLanes} of {UsableWorkerCapacity} usable lanes; {UsableWorkerCapacity - startedLanes} have not finished starting and will start on their first page";
    }
    public int WorkerRestarts => _workers.Sum(worker => worker.Restarts);

    internal static string? ResolvePython() => FindPython();
    internal static string? ResolveWorker() => FindWorker();

    /// <summary>
    /// The environment variable is tried first, then the install-relative and working-directory
    /// layouts, then the provisioned pack, and the first file that exists wins.
    /// </summary>
    private static string? FindPython() => FirstExisting(
        Environment.GetEnvironmentVariable("ZALDAREN_PADDLE_PYTHON"),
        Path.Combine(AppContext.BaseDirectory, "paddle-runtime", "python.exe"),
        Path.Combine(Environment.CurrentDirectory, ".native", "ocr-env", "python.exe"),
        Path.Combine(AppContext.BaseDirectory, "paddle-runtime", "Scripts", "python.exe"),
        Path.Combine(Environment.CurrentDirectory, ".native", "ocr-env", "Scripts", "python.exe"),
        ProvisionedPacks.PaddlePython);

    private static string? FindWorker() => FirstExisting(
        Environment.GetEnvironmentVariable("ZALDAREN_PADDLE_WORKER"),
        Path.Combine(AppContext.BaseDirectory, "paddle-worker", "worker.py"),
        Path.Combine(Environment.CurrentDirectory, "services", "paddle-worker", "worker.py"));

    /// <summary>
    /// Null and blank candidates are skipped, and the result is null when no candidate exists on
    /// disk.
    /// </summary>
    private static string? FirstExisting(params string?[] candidates)
        => candidates.FirstOrDefault(candidate => !string.IsNullOrWhiteSpace(candidate) && File.Exists(candidate));

    /// <summary>
    /// Sets _disposed first, then stops timers and cancels tokens before it disposes workers,
    /// semaphores and token sources.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        // The continuation runs only when warm-up faulted, and reading Exception marks that fault
        // as observed.
        _warmupTask.ContinueWith(warmup => warmup.Exception, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.NotOnRanToCompletion, TaskScheduler.Default);
        _idleWatch?.Dispose();
        _cardGuardTimer?.Dispose();
        // The guard stop source may already be disposed, and that case is ignored.
        try { _guardStop.Cancel(); }
        catch (ObjectDisposedException) { }
        _courtesyStop.Cancel();
        foreach (var worker in _workers) worker.Dispose();
        _rescueWorker?.Dispose();
        _resourceHandoffPoison.Cancel();
        _allWorkersQuarantined.Cancel();
        _availableWorkers.Dispose();
        _coldWorkerStartGate.Dispose();
        _semanticHandoffGate.Dispose();
        _resourceHandoffPoison.Dispose();
        _allWorkersQuarantined.Dispose();
        _courtesyStop.Dispose();
    }

    /// <summary>
    /// Disposes the client and waits a bounded time for every recognition child to exit.
    /// </summary>
    public bool DisposeAndConfirmEveryChildExited()
    {
        Dispose();
        var wait = Stopwatch.StartNew();
        // Polls every 25 ms, on the calling thread, until every worker's child and the rescue
        // child are gone. A missing rescue worker counts as gone.
        while (!_workers.All(worker => worker.ChildIsGone) || !(_rescueWorker?.ChildIsGone ?? true))
        {
            // Returns false once AbandonedChildExitLimit has passed with a child still present.
            if (wait.Elapsed > AbandonedChildExitLimit) return false;
            Thread.Sleep(25);
        }
        return true;
    }

    // The policy as a pure function, so it is exercisable without a worker: only once the idle bar is met,
    // never on an instance that has not yet run its own warmup.
    internal static bool MayRest(TimeSpan idleFor, TimeSpan after, bool born)
        => after > TimeSpan.Zero && born && idleFor >= after;

    /// <summary>
    /// A quick check against the last page time. RestIdleLanes checks the policy again itself.
    /// </summary>
    private void RestIfIdle()
    {
        var idleFor = new TimeSpan(DateTime.UtcNow.Ticks - Volatile.Read(ref _lastPageTicks));
        if (idleFor < IdleRestAfter)
            return;
        RestIdleLanes(IdleRestAfter);
    }

    // Returns how many lanes it handed back.
    internal int RestIdleLanes(TimeSpan after)
    {
        // Returns zero without touching the pool when the runtime is missing, there are no
        // workers, the client is poisoned, or the policy says no.
        if (!IsAvailable || _workers.Length == 0)
            return 0;
        if (_resourceHandoffPoison.IsCancellationRequested)
            return 0;
        if (!MayRest(IdleFor(), after, _warmupTask.IsCompleted))
            return 0;

        var held = new List<PaddleOcrWorker>(_workers.Length);
        var rested = 0;
        try
        {
            // Takes every idle worker with its permit without waiting. A permit that has no queued
            // worker is given back and the loop stops. Workers leased at this moment are left
            // alone.
            while (held.Count < _workers.Length && _availableWorkers.Wait(0))
            {
                if (!_idleWorkers.TryDequeue(out var worker)) { _availableWorkers.Release(); break; }
                held.Add(worker);
            }
            // The page may have arrived while the lanes were being taken — asking to rest after that would
            // stop the lane it had just taken back.
            if (!MayRest(IdleFor(), after, _warmupTask.IsCompleted))
                return 0;
            // Only workers whose Rest returns true are counted.
            foreach (var worker in held)
                if (worker.Rest())
                {
                    rested++;
                    Interlocked.Increment(ref _lanesRested);
                }
            var rescueHandedBack = false;
            // The rescue worker is touched only if its gate is free right now. Otherwise it is
            // skipped this round.
            if (_rescueGate.Wait(0))
            {
                try
                {
                    if (_rescueWorker?.Rest() ?? false)
                    {
                        rescueHandedBack = true;
                        Interlocked.Increment(ref _lanesRested);
                    }
                    else if (_rescueWorker?.ShutdownUnconfirmed ?? false)
                    {
                        // A rescue child that could not be confirmed stopped poisons the client
                        // instead of counting as handed back.
                        PublishResourceHandoffPoison(new FocusedOcrResourceHandoffException(
                            "The processor rescue OCR child could not be confirmed stopped while handing the idle machine back.",
                            _rescueWorker.ProcessId,
                            null));
                    }
                }
                finally { _rescueGate.Release(); }
            }
            // Nothing stopped, so the method returns zero and writes no log line.
            if (rested == 0 && !rescueHandedBack)
                return 0;
            if (rested > 0)
                EngineLog.Write(EngineLogLines.ResumedWork($"Local page recognition handed the machine back: {rested} of {_workers.Length} reading lane(s) were stopped after {after} with no page to read, and the next page starts them again."));
            if (rescueHandedBack)
                EngineLog.Write(EngineLogLines.ResumedWork($"The processor lane that rescued a crashed page was stopped too, after {after} with no page to read."));
            // Example: 3 of 4 lanes rested plus the rescue worker gives 4.
            return rested + (rescueHandedBack ? 1 : 0);
        }
        catch (ObjectDisposedException)
        {
            // The client was disposed part way through, so the method reports what it had already
            // stopped and writes no log line.
            return rested;
        }
        catch (Exception ex)
        {
            // The idle rest is best-effort; every lane left in the pool is still a usable recognition lane.
            EngineLog.Write(EngineLogLines.ResumedWork($"Local page recognition could not hand back its idle reading lanes: {EngineLogTerm.Kind(ex)}. They are still reading."));
            return rested;
        }
        finally
        {
            // Runs on every exit, including the early return after the second policy check. Every
            // held worker, rested or not, goes back with no failure, which restores its permit.
            foreach (var worker in held) ReturnWorkerToPoolOrQuarantine(worker, null);
        }
    }

    /// <summary>
    /// Uses the same idle computation as RestIfIdle.
    /// </summary>
    private TimeSpan IdleFor() => new(DateTime.UtcNow.Ticks - Volatile.Read(ref _lastPageTicks));

    // Starts one shared wake of the resting lanes. Returns at once when nothing is resting.
    private Task WakeRestedLanes()
    {
        // A poisoned client throws here even when no lane is resting.
        ThrowIfResourceHandoffPoisoned();
        if (!_workers.Any(worker => worker.IsResting)) return Task.CompletedTask;
        // Under the lock, a finished wake task is cleared so that a new one can start, and callers
        // that arrive while a wake is running share the same task.
        lock (_wakeSync)
        {
            var wake = _wakeTask;
            if (wake is not null && wake.IsCompleted) { _wakeTask = null; }
            var current = _wakeTask;
            if (current is null)
            {
                current = _wakeTask = Task.Run(WakeRestedLanesAsync);
            }
            return current;
        }
    }

    private async Task WakeRestedLanesAsync()
    {
        // Each idle worker is taken out of the pool with its permit before it is woken, and is
        // handed back by WakeHeldLaneAsync.
        var held = new List<PaddleOcrWorker>(_workers.Length);
        while (held.Count < _workers.Length && _availableWorkers.Wait(0))
        {
            if (!_idleWorkers.TryDequeue(out var idle)) { _availableWorkers.Release(); break; }
            held.Add(idle);
        }
        // Wakes the held workers one after another. The tuple result of each wake is discarded,
        // and workers leased elsewhere are not woken here.
        foreach (var worker in held)
            await WakeHeldLaneAsync(worker).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns whether the worker was woken and any error. Errors from warm-up are returned rather
    /// than thrown.
    /// </summary>
    private async Task<(bool, Exception?)> WakeHeldLaneAsync(PaddleOcrWorker worker)
    {
        Exception? ownershipFailure = null;
        try
        {
            ThrowIfResourceHandoffPoisoned();
            // A worker that is not resting goes back unchanged.
            if (!worker.IsResting) return (false, null);
            await worker.WarmupAsync(default).ConfigureAwait(false);
            return (true, null);
        }
        catch (FocusedOcrResourceHandoffException exception)
        {
            // A handoff failure poisons the client and is also passed on as the worker's ownership
            // failure.
            ownershipFailure = exception;
            PublishResourceHandoffPoison(exception);
            return (false, exception);
        }
        catch (OcrChildTrackingException exception)
        {
            // A child-tracking failure is passed on as the ownership failure but does not poison
            // the client.
            ownershipFailure = exception;
            return (false, exception);
        }
        catch (Exception exception) { return (false, exception); }
        finally
        {
            // The resting flag is cleared whatever the outcome, before the worker returns to the
            // pool.
            worker.NoLongerResting();
            ReturnWorkerToPoolOrQuarantine(worker, ownershipFailure);
        }
    }

    /// <summary>
    /// The explicit interface members forward to the internal methods of the same name.
    /// </summary>
    Task<OcrPageResult> IPageReader.RecognizeFocusedRegionAsync(string imagePath, OcrBox region, CancellationToken cancellationToken)
        => RecognizeFocusedRegionAsync(imagePath, region, cancellationToken);

    Task<OcrPageResult> IPageReader.RecognizeBoxedFieldAsync(string imagePath, OcrBox region, CancellationToken cancellationToken)
        => RecognizeBoxedFieldAsync(imagePath, region, cancellationToken);

    Task<IReadOnlyList<FocusedOcrCandidate>> IPageReader.RecognizeFocusedRegionCandidatesAsync(
        string imagePath,
        OcrBox region,
        Func<IReadOnlyList<FocusedOcrCandidate>, FocusedScale4Decision>? decideScale4,
        CancellationToken cancellationToken)
        => RecognizeFocusedRegionCandidatesAsync(imagePath, region, decideScale4, cancellationToken);

    Task<EnhancedOcrEvidence> IPageReader.RecognizeEnhancedEvidenceAsync(string imagePath, CancellationToken cancellationToken, OcrBox? region)
        => RecognizeEnhancedEvidenceAsync(imagePath, cancellationToken, region);

    public async Task<OcrPageResult> RecognizeAsync(string imagePath, CancellationToken cancellationToken, int? detectionSideLength = null)
        => await RecognizeAsync(imagePath, cancellationToken, detectionSideLength, null, null, null, false);

    /// <summary>
    /// Reads a focused region with a 4096 detection side, scale 2 and median kernel 3.
    /// </summary>
    internal async Task<OcrPageResult> RecognizeFocusedRegionAsync(string imagePath, OcrBox region, CancellationToken cancellationToken)
        => await RecognizeAsync(imagePath, cancellationToken, 4096, region, 2, 3);

    // Reads one already-detected field box.
    internal Task<OcrPageResult> RecognizeBoxedFieldAsync(string imagePath, OcrBox region, CancellationToken cancellationToken)
        => RecognizeAsync(imagePath, cancellationToken, null, region, 1, null, boxedField: true);

    internal async Task<IReadOnlyList<FocusedOcrCandidate>> RecognizeFocusedRegionCandidatesAsync(
        string imagePath,
        OcrBox region,
        CancellationToken cancellationToken)
        => await RecognizeFocusedRegionCandidatesAsync(imagePath, region, null, cancellationToken);

    internal async Task<IReadOnlyList<FocusedOcrCandidate>> RecognizeFocusedRegionCandidatesAsync(
        string imagePath,
        OcrBox region,
        Func<IReadOnlyList<FocusedOcrCandidate>, FocusedScale4Decision>? decideScale4,
        CancellationToken cancellationToken)
    {
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            IDisposable? memoryTicket;
            (var worker, memoryTicket) = await LeaseWorkerWithMemoryAsync(imagePath, cancellationToken);
            using (memoryTicket)
            {
                FocusedOcrResourceHandoffException? ownershipFailure = null;
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Passes 8 MiB plus 32 MiB, so 40 MiB in all, as the decode working set.
                    // Warm-up is requested only for a worker that has not warmed.
                    const long decodeWorkingSetBytes = 8L * 1024L * 1024L /* BGR8 row */ + 32L * 1024L * 1024L /* replacement TIFF spike */;
                    var coldStart = await WarmupConcurrency.EnterCompositeReadyAsync(
                        this,
                        decodeWorkingSetBytes,
                        cancellationToken,
                        requiresWarmup: !worker.HasWarmed);
                    FocusedOcrResult first;
                    try
                    {
                        first = await worker.RecognizeFocusedRegionCandidatesAsync(imagePath, region, 2, 3, cancellationToken);
                    }
                    finally
                    {
                        // The cold-start slot covers only the first pass and is released even if
                        // that pass fails.
                        coldStart?.Dispose();
                    }
                    var firstWidth = FocusedOcrResultInspector.RecognizedWidth(first);
                    var firstEvidence = HttpOcrClient.CloneCandidates(first.FocusedCandidates, imagePath, [], firstWidth);
                    var secondCandidates = firstEvidence;
                    // A null decider counts as ProvenRedundant. In that case the scale-4 pass is
                    // skipped and the first candidates are merged with themselves.
                    var decision = decideScale4?.Invoke(firstEvidence) ?? FocusedScale4Decision.ProvenRedundant;
                    if (decision == FocusedScale4Decision.Required)
                    {
                        // The second pass runs at scale 4 with median 3, on the same leased
                        // worker, only when the decider returns Required.
                        var second = await worker.RecognizeFocusedRegionCandidatesAsync(imagePath, region, 4, 3, cancellationToken, OcrEntryKind.FocusedScale4);
                        secondCandidates = HttpOcrClient.CloneCandidates(second.FocusedCandidates, imagePath, firstEvidence, 0);
                    }
                    return HttpOcrClient.MergeFocusedCandidates(imagePath, firstEvidence, secondCandidates);
                }
                catch (FocusedOcrResourceHandoffException exception)
                {
                    // Publishes the poison, then passes the exception as the ownership failure so
                    // that ReturnWorkerToPoolOrQuarantine sees it, and rethrows.
                    ownershipFailure = exception;
                    PublishResourceHandoffPoison(exception);
                    throw;
                }
                finally { ReturnWorkerToPoolOrQuarantine(worker, ownershipFailure); }
            }
        }
    }

    /// <summary>
    /// Example: no GPU, one thread per lane, provider not cuda and a CPU budget of 12 gives 8. A
    /// budget of 4 gives 4. Any other plan gives 1.
    /// </summary>
    private int IsolatedCpuRetryThreads()
    {
        var plan = _budget.PlanOcrLanes();
        // Only one CPU lane with no GPU request may escalate its threads.
        if (plan.UsesGpu || plan.ThreadsPerLane != 1 || _requestedProvider.Equals("cuda", StringComparison.OrdinalIgnoreCase))
            return 1;
        // Never more than eight threads.
        return Math.Min(8, _budget.CpuBudget);
    }

    public async Task<OcrPageResult> RecognizeIsolatedCpuRetryAsync(
        string imagePath,
        CancellationToken cancellationToken,
        int detectionSideLength,
        int concurrentRetries = 1)
    {
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            IDisposable? memoryTicket;
            (var worker, memoryTicket) = await LeaseWorkerWithMemoryAsync(imagePath, cancellationToken);
            using (memoryTicket)
            {
                FocusedOcrResourceHandoffException? ownershipFailure = null;
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    bool coldStartPermit = false;
                    try
                    {
                        // Only a worker that has not warmed waits for the cold-start gate, and the
                        // finally below releases the slot only if it was taken.
                        if (!worker.HasWarmed)
                        {
                            await _coldWorkerStartGate.WaitAsync(cancellationToken).ConfigureAwait(false);
                            coldStartPermit = true;
                        }
                        return await worker.RecognizeIsolatedCpuOriginalAsync(
                            imagePath,
                            detectionSideLength,
                            IsolatedCpuRetryThreads(),
                            concurrentRetries,
                            cancellationToken);
                    }
                    finally
                    {
                        if (coldStartPermit) _coldWorkerStartGate.Release();
                    }
                }
                catch (FocusedOcrResourceHandoffException exception)
                {
                    ownershipFailure = exception;
                    PublishResourceHandoffPoison(exception);
                    throw;
                }
                finally { ReturnWorkerToPoolOrQuarantine(worker, ownershipFailure); }
            }
        }
    }

    internal async Task<EnhancedOcrEvidence> RecognizeEnhancedEvidenceAsync(
        string imagePath,
        CancellationToken cancellationToken,
        OcrBox? region = null)
    {
        // A region needs a non-negative origin, a positive size and at most 1,000,000 pixels. The
        // area is multiplied as long so it cannot overflow. Example: 1000 x 1000 passes, 1001 x
        // 1000 throws.
        if (region is not null && (region.X < 0 || region.Y < 0 || region.Width <= 0 || region.Height <= 0 ||
                                   (long)region.Width * region.Height > 1000000L))
            throw new ArgumentOutOfRangeException(nameof(region));
        IDisposable? memoryTicket;
        (var worker, memoryTicket) = await LeaseWorkerWithMemoryAsync(imagePath, cancellationToken);
        using (memoryTicket)
        {
            // The worker pool already serializes access to any recognition worker.
            FocusedOcrResourceHandoffException? ownershipFailure = null;
            bool coldStartPermit = false;
            try
            {
                // The gate is taken when the worker's enhanced reader is not ready, not when the
                // worker is cold.
                if (!worker.EnhancedReaderReady)
                {
                    await _coldWorkerStartGate.WaitAsync(cancellationToken).ConfigureAwait(false);
                    coldStartPermit = true;
                }
                return await worker.RecognizeEnhancedEvidenceAsync(imagePath, cancellationToken, region);
            }
            catch (FocusedOcrResourceHandoffException exception)
            {
                ownershipFailure = exception;
                PublishResourceHandoffPoison(exception);
                throw;
            }
            finally
            {
                // The gate is released before the worker goes back to the pool.
                if (coldStartPermit) _coldWorkerStartGate.Release();
                ReturnWorkerToPoolOrQuarantine(worker, ownershipFailure);
            }
        }
    }

    /// <summary>
    /// A shared path for page, focused and boxed reads. It leases a worker, reads, and returns or
    /// quarantines the worker in the same way as the other read paths.
    /// </summary>
    private async Task<OcrPageResult> RecognizeAsync(
        string imagePath,
        CancellationToken cancellationToken,
        int? detectionSideLength,
        OcrBox? region,
        int? scale,
        int? medianKernel,
        bool boxedField = false)
    {
        IDisposable? memoryTicket;
        (var worker, memoryTicket) = await LeaseWorkerWithMemoryAsync(imagePath, cancellationToken);
        using (memoryTicket)
        {
            FocusedOcrResourceHandoffException? ownershipFailure = null;
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                return await RecognizeOnLeasedWorkerAsync(
                    worker,
                    imagePath,
                    detectionSideLength,
                    region,
                    scale,
                    medianKernel,
                    cancellationToken,
                    boxedField);
            }
            catch (FocusedOcrResourceHandoffException exception)
            {
                ownershipFailure = exception;
                PublishResourceHandoffPoison(exception);
                throw;
            }
            finally { ReturnWorkerToPoolOrQuarantine(worker, ownershipFailure); }
        }
    }

    /// <summary>
    /// Under _cardLeaseSync, goes through the queue once, bounded by the count taken at the start,
    /// looking for a worker whose child is running. Workers checked and passed over go to the back
    /// of the queue.
    /// </summary>
    private bool TryDequeueStartedFirst(out PaddleOcrWorker worker)
    {
        lock (_cardLeaseSync)
        {
            var checkedBehind = _idleWorkers.Count;
            for (var checkedThisWave = 0; checkedThisWave < checkedBehind && _idleWorkers.TryDequeue(out var candidate); checkedThisWave++)
            {
                if (candidate.HasChild) { worker = candidate; return true; }
                _idleWorkers.Enqueue(candidate);
            }
            // When no started worker was found, takes whatever is at the head of the queue, which
            // after a full pass is the original head. Returns false only when the queue is empty.
            return _idleWorkers.TryDequeue(out worker!);
        }
    }

    /// <summary>
    /// Counts the workers that currently have a child process.
    /// </summary>
    private int CardLanesStarted => _workers.Count(candidate => candidate.HasChild);
}
