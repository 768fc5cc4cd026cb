/*
 * Stops the OCR worker child processes so document understanding can use the resources, and starts
 * rested lanes again when a new page arrives. The full handoff takes every pool permit and its
 * idle worker under _semanticHandoffGate, logs the summed worker timing, retires each worker and
 * then returns it to the pool or quarantine. Idle-lane compaction tries the same gate without
 * waiting and retires only idle workers that still have a live child. The wake path takes free
 * permits without waiting and wakes up to four resting workers. Each permit in _availableWorkers
 * is paired with one worker in _idleWorkers, and a lane that cannot be confirmed stopped publishes
 * a poison failure that later calls check before they act.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class PaddleOcrClient : ILocalPageReader
{
    /// <summary>Stops every stable OCR lane so document understanding can start.</summary>
    internal async Task RetireAllWorkersForSemanticHandoffAsync(
        CancellationToken cancellationToken,
        bool afterFailedStart)
    {
        // Nothing is retired when the pool is unavailable or empty, and the gate is not taken in
        // that case.
        if (!IsAvailable || _workers.Length == 0)
        {
            return;
        }

        // The gate serialises the full handoff with idle-lane compaction; compaction gives up its
        // pass instead of waiting while this method holds the gate.
        await _semanticHandoffGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        // Disposed when the method exits, after the finally block has returned the workers and
        // released the gate.
        using var courtesyHold = HoldCourtesyForHandoff();
        var selectedWorkers = new List<PaddleOcrWorker>(_workers.Length);
        var faultsByWorker = new Dictionary<PaddleOcrWorker, FocusedOcrResourceHandoffException>();
        FocusedOcrResourceHandoffException? firstFailure = null;
        var retiredChildren = 0;
        try
        {
            ThrowIfResourceHandoffPoisoned();
            try
            {
                // Waiting for warmup first means UsableWorkerCapacity is read only after startup
                // has finished or failed.
                await _warmupTask.WaitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception error)
            {
                ThrowIfResourceHandoffPoisoned();
                // After a failed start, a warmup error is tolerated so the lanes that did start
                // can still be retired; handoff faults, child tracking faults and cancellation are
                // rethrown even then.
                if (!afterFailedStart
                    || error is FocusedOcrResourceHandoffException
                        or OcrChildTrackingException
                        or OperationCanceledException)
                {
                    throw;
                }
            }
            ThrowIfResourceHandoffPoisoned();
            cancellationToken.ThrowIfCancellationRequested();
            // Courtesy permits are released before permits are collected, and again on each retry,
            // so permits held as courtesy can be taken here.
            ReleaseCourtesyPermitsAbove(0);

            // Exactly this many permits must be taken, one per usable worker. With 3 usable
            // workers the loop ends holding three permits and three idle workers, so no lane is
            // reading a page when retirement starts.
            var startedCount = UsableWorkerCapacity;
            for (var failedCount = 0; failedCount < startedCount; failedCount++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Waits in one-second slices so poison, courtesy permits and a changed capacity
                // are checked again between tries instead of blocking indefinitely.
                while (!await _availableWorkers
                           .WaitAsync(TimeSpan.FromSeconds(1), cancellationToken)
                           .ConfigureAwait(false))
                {
                    ThrowIfResourceHandoffPoisoned();
                    ReleaseCourtesyPermitsAbove(0);
                    if (startedCount != UsableWorkerCapacity)
                    {
                        throw new InvalidOperationException("OCR capacity changed while preparing document understanding. Please retry the remaining import.");
                    }
                }
                // A permit without a queued worker breaks the pairing; the permit is released
                // before throwing so the count stays matched.
                if (!_idleWorkers.TryDequeue(out var worker))
                {
                    _availableWorkers.Release();
                    throw new InvalidOperationException("The PP-OCRv6 worker pool exposed a permit without its stable worker during the lab OCR-to-semantic handoff.");
                }
                selectedWorkers.Add(worker);
            }
            // Capacity is checked again after all waits, so the handoff goes ahead only if the
            // pool width stayed the same throughout.
            if (startedCount != UsableWorkerCapacity || selectedWorkers.Count != startedCount)
            {
                throw new InvalidOperationException("The usable OCR pool width changed during the lab OCR-to-semantic handoff. No OCR child was retired.");
            }

            var stageElapsed = new Dictionary<string, double>(StringComparer.Ordinal);
            var stagePages = new Dictionary<string, int>(StringComparer.Ordinal);
            var pages = 0;
            var workerElapsed = 0d;
            foreach (var worker in selectedWorkers)
            {
                // Sums pages, worker time, per-stage time and per-stage page counts across every
                // selected lane.
                var (workerPages, elapsed, stages, stageCounts) = worker.DrainTiming();
                pages += workerPages;
                workerElapsed += elapsed;
                foreach (var stage in stages)
                {
                    stageElapsed[stage.Key] = stageElapsed.GetValueOrDefault(stage.Key) + stage.Value;
                }
                foreach (var stage in stageCounts)
                {
                    stagePages[stage.Key] = stagePages.GetValueOrDefault(stage.Key) + stage.Value;
                }
            }
            if (pages > 0)
            {
                // readerDecode is added back, following the log note that reader wall time already
                // includes it. Example: worker 1000 ms, primaryReader 600, decode 150, formatting
                // 50, readerDecode 100 gives 1000 - 600 - 150 - 50 + 100 = 300 ms unassigned.
                var unassigned = workerElapsed
                    - stageElapsed.GetValueOrDefault("primaryReader")
                    - stageElapsed.GetValueOrDefault("recoveryReader")
                    - stageElapsed.GetValueOrDefault("screenedAnalysis")
                    - stageElapsed.GetValueOrDefault("pageAnalysis")
                    - stageElapsed.GetValueOrDefault("formatting")
                    - stageElapsed.GetValueOrDefault("decode")
                    + stageElapsed.GetValueOrDefault("readerDecode");
                EngineLog.Write($"OCR worker timing aggregate: pages={pages}, workerElapsedMs={workerElapsed}, unassignedMs={unassigned}. Reader wall INCLUDES readerDecode and det/cls/rec; sums are worker durations, not pipeline wall.");
                foreach (var stage in stageElapsed)
                {
                    EngineLog.Write($"OCR worker timing stage={EngineLogTerm.Word(stage.Key)}, elapsedMs={stage.Value}, measuredPages={stagePages[stage.Key]}.");
                }
            }

            foreach (var worker in selectedWorkers)
            {
                // A worker counts as retired only when it stopped and had a live child; one that
                // stopped with no live child adds nothing to either counter.
                var stopped = worker.RetireForSemanticHandoff(out var wasLive);
                if (stopped && wasLive)
                {
                    Interlocked.Increment(ref _semanticHandoffChildrenRetired);
                    retiredChildren++;
                }
                if (!stopped)
                {
                    // The failure is recorded rather than thrown, so every selected worker is
                    // still tried and returned; the poison is published at once so other paths see
                    // it.
                    var failure = new FocusedOcrResourceHandoffException(
                        "An OCR worker could not be confirmed stopped at the lab semantic handoff. Its lane was quarantined before document understanding could start.",
                        worker.ProcessId,
                        null);
                    faultsByWorker[worker] = failure;
                    firstFailure ??= failure;
                    PublishResourceHandoffPoison(failure);
                }
            }
        }
        finally
        {
            // Returns each worker taken so far, including those taken before an exception, passing
            // its recorded fault so a failed lane is quarantined instead of pooled.
            foreach (var worker in selectedWorkers)
            {
                faultsByWorker.TryGetValue(worker, out var fault);
                ReturnWorkerToPoolOrQuarantine(worker, fault);
            }
            _semanticHandoffGate.Release();
        }
        if (firstFailure is not null)
        {
            // The first failure is rethrown only after cleanup, keeping its original stack trace.
            ExceptionDispatchInfo.Capture(firstFailure).Throw();
        }
        EngineLog.Write($"Lab OCR-to-semantic handoff retired {retiredChildren} child process(es) across {selectedWorkers.Count} stable OCR lane(s); later OCR will start only its leased lane.");
    }

    /// <summary>Keeps semantic growth from waiting for another OCR page.</summary>
    private async Task<int> RetireIdleLanesForDocumentUnderstandingAsync(
        CancellationToken cancellationToken)
    {
        // Runs only for a GPU lane plan or the testing flag, and never when _cardPool is set;
        // otherwise it returns 0.
        if (IsAvailable
            && (StartupLanePlan.UsesGpu || CompactsProcessorLanesForTesting)
            && !_cardPool)
        {
            var guardToken = _guardStop.Token;
            // A zero timeout means a busy gate ends this pass with 0 instead of waiting; the wait
            // observes _guardStop.
            if (!await _semanticHandoffGate
                    .WaitAsync(0,
                        guardToken)
                    .ConfigureAwait(false))
            {
                return 0;
            }

            var retiredLanes = new List<PaddleOcrWorker>();
            var retiredChildren = 0;
            try
            {
                // Skips compaction while a handoff failure is published or warmup is still
                // running.
                if (Volatile.Read(ref _resourceHandoffFailure) is not null || !_warmupTask.IsCompleted)
                {
                    return 0;
                }

                // Attempts are capped at the worker count because skipped workers go back into the
                // queue and could be dequeued again.
                for (var attempts = 0; attempts < _workers.Length; attempts++)
                {
                    // ownedCourtesy tells whether the permit taken was a courtesy one, and the
                    // same flag is passed back when the permit is returned.
                    if (guardToken.IsCancellationRequested
                        || !TakePermitForCompaction(out var ownedCourtesy))
                    {
                        break;
                    }
                    if (!_idleWorkers.TryDequeue(out var idle))
                    {
                        GiveBackPermit(ownedCourtesy);
                        throw new InvalidOperationException("The PP-OCRv6 worker pool exposed a permit without its stable worker while idle lanes were stopped.");
                    }
                    // Lanes with no child, lanes that cannot return, quarantined lanes, and lanes
                    // already retired in this pass are put back untouched; the last check stops a
                    // requeued lane from being retired twice.
                    if (!idle.HasChild || !idle.CanReturnToPool
                        || idle.PoolQuarantined || retiredLanes.Contains(idle))
                    {
                        _idleWorkers.Enqueue(idle);
                        GiveBackPermit(ownedCourtesy);
                        continue;
                    }

                    retiredLanes.Add(idle);
                    FocusedOcrResourceHandoffException? retireFailure = null;
                    if (idle.RetireForSemanticHandoff(out var wasLive))
                    {
                        if (wasLive)
                        {
                            retiredChildren++;
                        }
                    }
                    else
                    {
                        retireFailure = new FocusedOcrResourceHandoffException(
                            "An idle OCR worker could not be confirmed stopped to make room beside the reader. Its lane was quarantined.",
                            idle.ProcessId,
                            null);
                        PublishResourceHandoffPoison(retireFailure);
                    }
                    // A cleanly retired lane held with a courtesy permit goes straight back with
                    // that permit; any other lane goes through ReturnWorkerToPoolOrQuarantine,
                    // which receives the failure if there is one.
                    if (retireFailure is null && ownedCourtesy && idle.CanReturnToPool)
                    {
                        _idleWorkers.Enqueue(idle);
                        GiveBackPermit(true);
                    }
                    else
                    {
                        ReturnWorkerToPoolOrQuarantine(idle, retireFailure);
                    }
                    // The failure is thrown only after the lane has been returned, and the finally
                    // block still releases the gate.
                    if (retireFailure is not null)
                    {
                        throw retireFailure;
                    }
                }
            }
            finally
            {
                _semanticHandoffGate.Release();
            }
            if (retiredChildren > 0)
            {
                EngineLog.Write($"Idle OCR lanes stopped to make room beside the reader: {retiredChildren} child process(es); each starts again on its next page.");
            }
            // Counts only live children stopped, so a pass that retired nothing returns 0.
            return retiredChildren;
        }
        return 0;
    }

    /// <summary>Starts rested reading lanes again for a page that just arrived.</summary>
    private async Task WakeRestedReadingLanesForNewPageAsync(CancellationToken cancellationToken)
    {
        // A published handoff failure stops waking before any permit is taken.
        ThrowIfResourceHandoffPoisoned();
        List<PaddleOcrWorker> started = new(UsableWorkerCapacity);
        try
        {
            try
            {
                var capacity = UsableWorkerCapacity;
                // Takes free permits without waiting, up to usable capacity; an empty queue puts
                // its permit back and ends the scan.
                while (started.Count < capacity && _availableWorkers.Wait(0))
                {
                    if (_idleWorkers.TryDequeue(out var worker))
                    {
                        started.Add(worker);
                    }
                    else
                    {
                        _availableWorkers.Release();
                        break;
                    }
                }
                // Only the first four resting workers, in dequeue order, are woken. If seven are
                // taken and five rest, four are woken and the fifth plus the two non-resting lanes
                // go straight back to the pool.
                var restedLanes = started.Where(worker => worker.IsResting)
                    .Take(4).ToList();
                var selectedSet = restedLanes.ToHashSet(ReferenceEqualityComparer.Instance);
                var deferred = started.Where(worker => !selectedSet.Contains(worker)).ToList();
                started = restedLanes;
                foreach (var worker in deferred)
                {
                    ReturnWorkerToPoolOrQuarantine(worker, null);
                }
                if (started.Count == 0)
                {
                    return;
                }
                // Clearing the list once the wake tasks exist means the finally block no longer
                // returns these workers.
                var wakes = started.Select(WakeHeldLaneAsync).ToList();
                started.Clear();
                var outcomes = new List<(bool Woken, Exception? Failure)>(started.Count);
                while (wakes.Count > 0)
                {
                    // Outcomes are read in completion order, so a handoff failure from any wake
                    // surfaces as soon as it finishes.
                    var finished = await Task.WhenAny(wakes).ConfigureAwait(false);
                    wakes.Remove(finished);
                    (bool Woken, Exception? Failure) outcome = await finished.ConfigureAwait(false);
                    outcomes.Add(outcome);
                    if (outcome.Failure is FocusedOcrResourceHandoffException handoffFailure)
                    {
                        PublishResourceHandoffPoison(handoffFailure);
                        // The remaining wakes are not awaited; the continuation reads their
                        // Exception so their faults are observed.
                        var remainder = Task.WhenAll(wakes);
                        _ = remainder.ContinueWith(
                            failed => failed.Exception,
                            CancellationToken.None,
                            TaskContinuationOptions.ExecuteSynchronously,
                            TaskScheduler.Default);
                        ExceptionDispatchInfo.Capture(handoffFailure).Throw();
                    }
                }
                var poisonFailure = outcomes.Select(outcome => outcome.Failure)
                    .OfType<FocusedOcrResourceHandoffException>().FirstOrDefault();
                if (poisonFailure is not null)
                {
                    ExceptionDispatchInfo.Capture(poisonFailure).Throw();
                }
                var trackingFailure = outcomes.Select(outcome => outcome.Failure)
                    .OfType<OcrChildTrackingException>().FirstOrDefault();
                // A child tracking failure is rethrown only when no usable capacity is left;
                // otherwise the other lanes carry on.
                if (trackingFailure is not null && UsableWorkerCapacity == 0)
                {
                    ExceptionDispatchInfo.Capture(trackingFailure).Throw();
                }
                var woken = outcomes.Count(outcome => outcome.Woken);
                if (woken > 0)
                {
                    // _lanesWoken keeps a running total across all calls.
                    Interlocked.Add(ref _lanesWoken, woken);
                    EngineLog.Write($"Local page recognition started {woken} rested reading lane(s) again for the page that just arrived.");
                }
            }
            catch (FocusedOcrResourceHandoffException)
            {
                throw;
            }
            catch (OcrChildTrackingException) when (UsableWorkerCapacity == 0)
            {
                throw;
            }
            catch (ObjectDisposedException)
            {
            }
            catch (Exception error)
            {
                // Any other failure is logged and not thrown, so the arriving page carries on
                // without the woken lanes.
                EngineLog.Write($"Local page recognition could not start its rested reading lanes: {EngineLogTerm.Kind(error)}. Each page now starts its own lane and says so if it cannot.");
            }
        }
        finally
        {
            // Returns workers still listed when an exception interrupts the method before the wake
            // tasks take them, such as a disposed semaphore while permits are being taken.
            foreach (var worker in started)
            {
                ReturnWorkerToPoolOrQuarantine(worker, null);
            }
        }
    }
}
