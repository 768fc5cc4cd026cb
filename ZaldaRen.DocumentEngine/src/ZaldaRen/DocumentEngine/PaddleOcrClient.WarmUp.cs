/*
 * Warms the OCR lanes at start and then, for as long as the engine runs, rests spare lanes while
 * someone uses the workstation. WarmUpAsync starts one WarmUpOneAsync task for each lane it picks.
 * A shared semaphore gates how many warm at once, and a cancellation source stops the lanes still
 * queued once a resource handoff fails. MaintainWorkstationCourtesyAsync waits for _warmupTask
 * before doing anything. It then rests lanes by taking permits from _availableWorkers and counting
 * them in _permitsResting, and hands them back when the target drops. It stops through a token
 * linked to shutdown and to _resourceHandoffPoison.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dravobex.Selmetec.BarVision;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class PaddleOcrClient : ILocalPageReader, IPageReader, IPageReaderStatus, IDisposable
{
    internal enum CardCheck { None, Guard, CompactPinnedCards, CompactOneCard }

    /// <summary>
    /// Warms up to the initial number of lanes that no caller is holding, at
    /// most four at a time. A resource-handoff failure on any lane stops the
    /// remaining admissions and is rethrown at once; otherwise the outcome is
    /// logged and never fatal, except when CUDA was required or no tracked lane
    /// remains.
    /// </summary>
    private async Task WarmUpAsync()
    {
        // The gate is sized from all workers, not from the lanes picked: six workers allow four at
        // once, two workers allow two.
        SemaphoreSlim admission = new SemaphoreSlim(Math.Min(_workers.Length, 4));
        CancellationTokenSource stopAdmission = new CancellationTokenSource();
        PaddleOcrWorker[] usableWorkers;
        // _guardHeld is shared with other threads, so the lanes are picked under its lock to get
        // one consistent view.
        lock (_guardHeld)
        {
            // With five workers, one of them guard-held, and _initialWarmupLanes of 3, this picks
            // the first three of the other four.
            usableWorkers = _workers.Where(worker => !_guardHeld.Contains(worker)).Take(_initialWarmupLanes).ToArray();
        }

        // Every task starts at once; each one queues at the admission gate inside WarmUpOneAsync.
        List<Task<(PaddleOcrWorker Worker, Exception? Error, bool Quarantined)>> started = usableWorkers.Select(worker => WarmUpOneAsync(worker, admission, stopAdmission.Token)).ToList();
        List<(PaddleOcrWorker Worker, Exception? Error, bool Quarantined)> outcomes = new List<(PaddleOcrWorker Worker, Exception? Error, bool Quarantined)>(usableWorkers.Length);
        // A working copy that shrinks as tasks settle, so WhenAny only ever sees pending attempts.
        List<Task<(PaddleOcrWorker Worker, Exception? Error, bool Quarantined)>> attempts = new List<Task<(PaddleOcrWorker Worker, Exception? Error, bool Quarantined)>>(started);

        while (attempts.Count > 0)
        {
            // Outcomes are taken in completion order, so a handoff failure acts as soon as it
            // settles and not after every lane has finished.
            Task<(PaddleOcrWorker Worker, Exception? Error, bool Quarantined)> settled = await Task.WhenAny(attempts).ConfigureAwait(false);
            attempts.Remove(settled);
            (PaddleOcrWorker Worker, Exception? Error, bool Quarantined) outcome = await settled.ConfigureAwait(false);
            // Outcomes flagged as quarantined are left out of every tally below.
            if (!outcome.Quarantined)
            {
                outcomes.Add(outcome);
            }

            if (outcome.Error is FocusedOcrResourceHandoffException handoff)
            {
                PublishResourceHandoffPoison(handoff);
                // Cancelling makes lanes still queued at the gate give up, but lanes already
                // admitted keep warming.
                stopAdmission.Cancel();
                // The semaphore and token source are disposed only after the remaining attempts
                // settle, because those attempts still release the one and wait on the other.
                _ = Task.WhenAll(attempts).ContinueWith(_ =>
                {
                    admission.Dispose();
                    stopAdmission.Dispose();
                }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
                // Rethrows with the original stack trace intact.
                ExceptionDispatchInfo.Capture(handoff).Throw();
            }
        }

        // All attempts have settled here, so nothing still uses the gate.
        admission.Dispose();
        stopAdmission.Dispose();
        if (_disposed)
        {
            return;
        }

        List<(PaddleOcrWorker Worker, Exception? Error, bool Quarantined)> handoffs = outcomes.Where(outcome => outcome.Error is FocusedOcrResourceHandoffException).ToList();
        // Lanes whose child could not be tracked are counted apart; they reduce capacity instead
        // of counting as warm-up failures.
        List<(PaddleOcrWorker Worker, Exception? Error, bool Quarantined)> untrackableChildren = outcomes.Where(outcome => outcome.Error is OcrChildTrackingException).ToList();
        if (handoffs.Count > 0)
        {
            ExceptionDispatchInfo.Capture(handoffs[0].Error!).Throw();
        }

        int usableCapacity = UsableWorkerCapacity;
        // Lost tracking is fatal only when no usable lane is left.
        if (usableCapacity == 0 && untrackableChildren.Count > 0)
        {
            ExceptionDispatchInfo.Capture(untrackableChildren[0].Error!).Throw();
        }

        if (untrackableChildren.Count > 0)
        {
            EngineLog.Write($"Local page recognition quarantined {untrackableChildren.Count} lane(s) whose child could not be assigned to the engine lifetime job; {usableCapacity} safely tracked lane(s) remain available.");
        }

        // Successes show as null. For example, outcomes of success, a timeout and a tracking fault
        // give [null, timeout], so warmedOut is 1 of 2.
        Exception?[] warmupFailures = outcomes
            .Where(outcome => outcome.Error is not OcrChildTrackingException)
            .Select(outcome => outcome.Error).ToArray();
        int warmedOut = warmupFailures.Count(failure => failure == null);
        // A required CUDA provider that declines is named and not quietly
        // replaced by the other provider.
        if (_requestedProvider.Equals("cuda", StringComparison.OrdinalIgnoreCase) && warmupFailures.Any(failure => failure != null))
        {
            Exception declined = warmupFailures.First(failure => failure != null)!;
            throw new PageNotReadException(
                $"CUDA page recognition was required, but a lane could not complete its real inference check ({EngineLogTerm.Kind(declined)}).",
                1,
                declined);
        }

        if (warmedOut == 0)
        {
            Exception? failure = warmupFailures.FirstOrDefault(failure => failure != null);
            if (failure != null)
                EngineLog.Write($"No local OCR lane finished the initial warm-up ({EngineLogTerm.Kind(failure)}); pages will now use their own concurrent clean-start attempts and retain page-level diagnostics.");
            else
                EngineLog.Write($"No local OCR lane was warmed at start ({untrackableChildren.Count} quarantined for job tracking); the {usableCapacity} remaining lane(s) start on their first page.");
        }

        // This log only covers a partial warm-up; when every lane warmed, nothing more is logged.
        if (warmedOut > 0 && warmedOut < warmupFailures.Length)
            EngineLog.Write($"Local OCR initially warmed {warmedOut} of {warmupFailures.Length} lane(s) it started ({usableCapacity} usable); the others will make a bounded clean start on their first page.");
    }

    /// <summary>
    /// Warms one lane once the admission gate lets it in, and reports how it
    /// went instead of throwing.
    /// </summary>
    private async Task<(PaddleOcrWorker Worker, Exception? Error, bool Quarantined)> WarmUpOneAsync(PaddleOcrWorker worker, SemaphoreSlim admission, CancellationToken stopAdmission)
    {
        if (_afterWorkerBegunForTesting is { } announceWarmup)
        {
            // The test hook runs before the admission wait, so it sees every lane begin, including
            // lanes still queued.
            await announceWarmup(worker.Index).ConfigureAwait(false);
        }

        // Timed from before the gate, so the logged time includes time spent queued.
        Stopwatch waited = Stopwatch.StartNew();
        bool admitted = false;
        try
        {
            await admission.WaitAsync(stopAdmission).ConfigureAwait(false);
            // The flag is set only after a permit is really held, so a lane cancelled while queued
            // never releases a permit it did not take.
            admitted = true;
            // Uses no token, so cancelling admission does not interrupt a lane that is already
            // warming.
            await worker.WarmupAsync(default).ConfigureAwait(false);
            EngineLog.Write($"Local page recognition is ready on lane {worker.Index}"
                + $" (started, checked against the real model and turned its first page in {waited.Elapsed}).");
            return (worker, null, false);
        }
        catch (Exception fault)
        {
            // When a cancellation wraps an underlying cause, the log names that cause instead.
            EngineLog.Write($"{(fault is OperationCanceledException && fault.InnerException != null ? EngineLogTerm.Kind(fault.InnerException) : EngineLogTerm.Kind(fault))} when warming up local page recognition on lane {worker.Index}");
            return (worker, fault, false);
        }
        finally
        {
            if (admitted)
            {
                admission.Release();
            }
        }
    }

    /// <summary>
    /// After the warm-up, checks every two seconds whether someone is using the
    /// workstation while no page waits, and rests spare lanes until it goes
    /// quiet. Stops on shutdown or resource-handoff poison.
    /// </summary>
    private async Task MaintainWorkstationCourtesyAsync(CancellationToken stop)
    {
        // Remembers whether the last check was sharing; this feeds ShouldShare and makes each log
        // line appear once per change.
        bool sharing = false;
        using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(stop, _resourceHandoffPoison.Token);
        CancellationToken token = linked.Token;
        try
        {
            // Nothing rests until warm-up ends. If warm-up faulted, this throws, and the catch
            // filter ends the loop quietly.
            await _warmupTask.WaitAsync(token).ConfigureAwait(false);
            while (!token.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(2), token).ConfigureAwait(false);
                if (_resourceHandoffPoison.IsCancellationRequested)
                {
                    return;
                }

                // Lanes rest only while no page is awaited, so waiting work always has every lane.
                bool shouldRest = Volatile.Read(ref _awaited) == 0
                    && WorkstationCourtesy.ShouldShare(_budget.Profile, WorkstationCourtesy.SinceLastInput(), sharing);
                int capacity = UsableWorkerCapacity;
                int target = RestingTarget(capacity, shouldRest);
                // Permits above the new target go back first, so a drop in target frees lanes
                // before any more are taken.
                ReleaseCourtesyPermitsAbove(target);
                if (target > 0)
                {
                    // Wait(0) takes a free permit without blocking; when no lane is idle, resting
                    // waits for the next round.
                    while (!token.IsCancellationRequested
                           && Volatile.Read(ref _permitsResting) < target
                           && _availableWorkers.Wait(0))
                    {
                        _afterCourtesyPermitTakenForTesting?.Invoke();
                        Interlocked.Increment(ref _permitsResting);

                        // A quarantine during this loop shrinks the camp, so the
                        // resting credit is trimmed again after each permit.
                        int currentCapacity = UsableWorkerCapacity;
                        int currentTarget = RestingTarget(currentCapacity, shouldRest);
                        ReleaseCourtesyPermitsAbove(currentTarget);
                    }
                }

                // Logs only on a change between sharing and full speed.
                if (shouldRest)
                {
                    if (!sharing)
                    {
                        sharing = true;
                        EngineLog.Write($"Reading pages is sharing the machine: someone is using this workstation, so {_permitsResting} of {capacity} usable OCR lanes rest until it goes quiet.");
                    }
                }
                else if (sharing)
                {
                    int restedForLog = Volatile.Read(ref _permitsResting);
                    sharing = false;
                    EngineLog.Write($"Reading pages returned to full speed: the workstation has been quiet, so {restedForLog} rested OCR lane(s) are back.");
                }
            }
        }
        catch (Exception fault) when (fault is OperationCanceledException || fault is ObjectDisposedException || _warmupTask.IsFaulted)
        {
        }
    }
}
