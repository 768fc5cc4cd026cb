/*
 * Moves OCR workers out of the shared idle pool in three ways: lending every card-capable lane to
 * the reasoner, borrowing several idle lanes so one worker reruns a page with their combined CPU
 * threads, and retesting one idle lane whose card is due. Each path takes a permit from
 * _availableWorkers before it dequeues from _idleWorkers, so a permit with no queued worker is
 * treated as a broken pool. Workers go back through ReturnWorkerToPoolOrQuarantine. When a stop
 * cannot be confirmed, the code publishes a resource-handoff poison, which
 * ThrowIfResourceHandoffPoisoned and the retest's poison check then observe.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class PaddleOcrClient : ILocalPageReader, IPageReader, IPageReaderStatus, IDisposable
{
    // Takes every card-capable idle lane off the pool for the reasoner's card and stops its child process.
    public async Task<GraphicsPlacement.LentCardLanes?> LendLanesForCardAsync(string card, CancellationToken cancellationToken = default)
    {
        // Returns null rather than throwing when the pool is unavailable or no worker can run
        // cards, so callers must handle a null lending.
        if (!IsAvailable || !_workers.Any(worker => worker.CanRunCards)) return null;

        // Exclusive cards queue on one gate.
        await _semanticHandoffGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        // attempts counts only stops where a process was observed stopping, and lentCounted
        // records whether _lentWorkers was raised, so the catch undoes only what was added.
        var held = new List<PaddleOcrWorker>();
        var attempts = 0;
        var lentCounted = false;
        try
        {
            ThrowIfResourceHandoffPoisoned();
            // A failed warmup does not stop the lending; caller cancellation and resource handoff failures propagate.
            try { await _warmupTask.WaitAsync(cancellationToken).ConfigureAwait(false); }
            catch (Exception error) when (error is not OperationCanceledException and not FocusedOcrResourceHandoffException)
            { /* The pool state after a failed warmup is handled elsewhere. */ }
            ReleaseCourtesyPermitsAbove(0); // a permit a courtesy deposit left goes, or the waits below stall
            // Every card-capable lane is collected before any child process is stopped.
            while (held.Count < _workers.Count(worker => worker.CanRunCards))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The one-second timeout keeps the wait from blocking indefinitely. On each
                // timeout the loop rechecks the poison and drops any courtesy permit before it
                // waits again.
                if (!await _availableWorkers.WaitAsync(TimeSpan.FromSeconds(1), cancellationToken).ConfigureAwait(false))
                {
                    ThrowIfResourceHandoffPoisoned();
                    ReleaseCourtesyPermitsAbove(0);
                    continue;
                }
                // The permit proves a stable worker is idle.
                if (!_idleWorkers.TryDequeue(out var worker))
                {
                    // The permit is handed back before throwing so the semaphore count is not
                    // lost.
                    _availableWorkers.Release();
                    throw new InvalidOperationException("The PP-OCRv6 worker pool exposed a permit without its stable worker while lending a card's lanes.");
                }

                // A worker that cannot run cards, or is already held, goes back to the pool with its permit.
                if (worker.CanRunCards && !held.Contains(worker))
                    held.Add(worker);
                else
                {
                    _idleWorkers.Enqueue(worker);
                    _availableWorkers.Release();
                    // A short delay lets other lanes come back before the next try.
                    await Task.Delay(25, cancellationToken).ConfigureAwait(false);
                }
            }

            // _lentWorkers rises by held.Count here. The catch subtracts the same count, and so
            // does the callback in the returned lanes.
            Interlocked.Add(ref _lentWorkers, held.Count);
            lentCounted = true;
            FocusedOcrResourceHandoffException? settlementFault = null;
            foreach (var worker in held)
            {
                // Every held worker is attempted even after a failure. ??= keeps the first fault,
                // which is published at once and thrown after the loop.
                if (worker.RetireForSemanticHandoff(out var stoppedProcessObserved))
                {
                    if (stoppedProcessObserved) attempts++;
                }
                else
                {
                    settlementFault ??= new FocusedOcrResourceHandoffException(
                        "An OCR worker could not be confirmed stopped before the reasoner took its card. Its lane was quarantined.",
                        worker.ProcessId);
                    PublishResourceHandoffPoison(settlementFault);
                }
            }
            if (settlementFault is not null) throw settlementFault;
        }
        catch
        {
            // Any failure, including cancellation while waiting for permits, returns the workers
            // collected so far and releases the gate, so the next card is not left queued.
            if (lentCounted) Interlocked.Add(ref _lentWorkers, -held.Count);
            foreach (var worker in held)
                ReturnWorkerToPoolOrQuarantine(worker);

            _semanticHandoffGate.Release();
            throw;
        }
        NoteLending(card, 1);
        // The callback undoes the lending note and count and puts each held worker on probation.
        // The gate is released only after this object is built, so one card's lending completes
        // before another begins.
        var lanes = new GraphicsPlacement.LentCardLanes(card, held.Count, attempts, () =>
        {
            NoteLending(null, -1);
            Interlocked.Add(ref _lentWorkers, -held.Count);
            foreach (var worker in held)
                worker.EnterProbation();
        }, deliberateSetAside: true);
        _semanticHandoffGate.Release();

        EngineLog.Write($"OCR lanes lent to the reasoner's card {EngineLogTerm.Word(card)}: {held.Count} lane(s), {attempts} child process(es) stopped; {UsableWorkerCapacity} lane(s) keep reading.");
        return lanes;
    }

    // Retries a page on one worker that runs with the CPU threads of several idle single-thread lanes;
    // when too few lanes are idle it falls back to the ordinary read.
    public async Task<OcrPageResult> RecognizeIsolatedCpuRetryAsync(string imagePath, int detectionSideLength, int concurrentRetries, CancellationToken cancellationToken)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(concurrentRetries, 1);
        // Example: IsolatedCpuRetryThreads() = 8, CpuBudget = 12, UsableWorkerCapacity = 6,
        // concurrentRetries = 2 gives min(12, 6) = 6, 6 / 2 = 3, max(1, 3) = 3, min(8, 3) = 3
        // lanes. With one retry, only the thread cap applies.
        var laneCount = concurrentRetries == 1
            ? IsolatedCpuRetryThreads()
            : Math.Min(IsolatedCpuRetryThreads(), Math.Max(1, Math.Min(_budget.CpuBudget, UsableWorkerCapacity) / concurrentRetries));
        // A single lane would add no threads, so the page takes the ordinary read.
        if (laneCount < 2)
            return await RecognizeAsync(imagePath, cancellationToken, detectionSideLength);

        await _warmupTask.WaitAsync(cancellationToken);
        ThrowIfResourceHandoffPoisoned();
        var borrowedWorkers = new List<PaddleOcrWorker>(laneCount);
        PaddleOcrWorker retryWorker = null!;
        try
        {
            try
            {
                // Wait(0) takes only permits free right now. If fewer than laneCount are gathered,
                // the finally returns them and the page falls back to RecognizeAsync below.
                while (borrowedWorkers.Count < laneCount && _availableWorkers.Wait(0))
                {
                    if (!_idleWorkers.TryDequeue(out var worker))
                    {
                        _availableWorkers.Release();
                        throw new InvalidOperationException("OCR retry found a permit without its worker.");
                    }
                    borrowedWorkers.Add(worker);
                }
                cancellationToken.ThrowIfCancellationRequested();
                if (borrowedWorkers.Count == laneCount)
                {
                    retryWorker = borrowedWorkers[0];
                    // Stopping the worker before the thread count is set means the read does not
                    // reuse a process that was already running. Stopping it again after the count
                    // is cleared ends the process that ran with the widened thread count.
                    EnsureWorkerRetired();
                    retryWorker.IsolatedCpuThreads = laneCount;
                    try
                    {
                        EngineLog.Write($"Isolated CPU OCR retry borrowed {laneCount} idle single-thread lanes for one worker.");
                        return await RecognizeOnLeasedWorkerAsync(retryWorker, imagePath, detectionSideLength, null, null, null, cancellationToken, false);
                    }
                    finally
                    {
                        retryWorker.IsolatedCpuThreads = null;
                        EnsureWorkerRetired();
                    }
                }
            }
            catch (FocusedOcrResourceHandoffException error)
            {
                // A failed stop poisons the pool before the rethrow. The outer finally still
                // returns every borrowed worker, including the retry worker.
                PublishResourceHandoffPoison(error);
                throw;
            }
        }
        finally
        {
            foreach (var worker in borrowedWorkers)
                ReturnWorkerToPoolOrQuarantine(worker, null);
        }
        return await RecognizeAsync(imagePath, cancellationToken, detectionSideLength);

        void EnsureWorkerRetired()
        {
            FocusedOcrResourceHandoffException failure;
            // A confirmed stop returns quietly. Otherwise the failure is published here and
            // thrown, and the outer catch publishes it again.
            if (retryWorker.RetireAfterFocusedUse(out _))
            {
                return;
            }

            failure = new FocusedOcrResourceHandoffException(
                "The isolated CPU retry worker could not be confirmed stopped.",
                retryWorker.ProcessId,
                null);
            PublishResourceHandoffPoison(failure);
            throw failure;
        }
    }

    // Retests one idle lane whose card is due, when no page needs the lane; one retest runs at a time.
    public async Task<bool> RetestLaneAsync()
    {
        var now = RetestClock();
        // The checks run in this order: availability and warmup, then whether any worker is due,
        // then MayTakeALane, and only then the retest flag.
        if (!IsAvailable || !_warmupTask.IsCompleted || _resourceHandoffPoison.IsCancellationRequested) return false;
        if (!_workers.Any(worker => worker.CardRetestDue(now))) return false;
        if (!OcrLaneRetest.MayTakeALane(PersonIsHere(), Volatile.Read(ref _pagesWaiting) + Volatile.Read(ref _leasesEntering), HasPagesInFlight, UsableWorkerCapacity, LanesLentOnThisPool())) return false;
        // Exchange sets the flag and returns nonzero when another retest already holds it. The
        // finally clears it.
        if (Interlocked.Exchange(ref _laneRetesting, 1) != 0) return false;

        PaddleOcrWorker? retestWorker = null;
        Exception? retestFault = null;
        try
        {
            // One permit is taken without waiting; if no lane is idle, no retest runs.
            if (!_availableWorkers.Wait(0)) return false;
            lock (_cardLeaseSync)
            {
                // The scan is bounded by the count read at the start, so each idle worker is
                // inspected at most once. Workers that are not due are re-enqueued at the back.
                var idleCount = _idleWorkers.Count;
                var checkedCount = 0;
                while (checkedCount < idleCount && _idleWorkers.TryDequeue(out var candidate))
                {
                    if (candidate.CardRetestDue(now))
                    {
                        retestWorker = candidate;
                        break;
                    }
                    _idleWorkers.Enqueue(candidate);
                    checkedCount++;
                }
            }
            if (retestWorker is null)
            {
                // No due worker was found, so the permit taken above is given back.
                _availableWorkers.Release();
                return false;
            }
            // When card room is not ready this returns false, and the finally hands the dequeued
            // worker back.
            if (!ResourceBudget.CardRoomReadForLane(retestWorker.Card)) return false;
            await retestWorker.RetestCardAsync(now).ConfigureAwait(false);
            return true;
        }
        catch (FocusedOcrResourceHandoffException error)
        {
            // The fault is passed to ReturnWorkerToPoolOrQuarantine in the finally. Returning true
            // reports that a retest was attempted.
            retestFault = error;
            PublishResourceHandoffPoison(error);
            return true;
        }
        catch (OcrChildTrackingException error)
        {
            retestFault = error;
            return true;
        }
        catch (ObjectDisposedException)
        {
            // Disposal during a retest counts as no retest.
            return false;
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // Other failures are logged and still report an attempt; OutOfMemoryException is left
            // to propagate.
            EngineLog.Write($"OCR lane re-test failed after {EngineLogTerm.Kind(error)}; the lane stays on the processor.");
            return true;
        }
        finally
        {
            if (retestWorker is not null)
                ReturnWorkerToPoolOrQuarantine(retestWorker, retestFault);
            Volatile.Write(ref _laneRetesting, 0);
        }
    }
}
