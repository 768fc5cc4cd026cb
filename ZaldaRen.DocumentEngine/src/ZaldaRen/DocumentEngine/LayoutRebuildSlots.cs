using System;
using System.Collections.Concurrent;
using System.Threading;

namespace ZaldaRen.DocumentEngine;

/// <summary>One layout-rebuild slot per physical plan: a job whose plan is already rebuilding
/// debounces instead of running a redundant concurrent pass.</summary>
internal sealed class LayoutRebuildSlots
{
    private readonly ConcurrentDictionary<string, byte> _inFlight = new(StringComparer.Ordinal);
    private readonly object _gate = new();
    private readonly ManualResetEventSlim _idle = new(initialState: true);
    private readonly ConcurrentDictionary<string, byte> _fullOwed = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, byte> _retryAttempted = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, long> _owed = new(StringComparer.Ordinal);
    private bool _closing;

    public int Running
    {
        get { return _inFlight.Count; }
    }

    public bool IsRunning(string jobId)
    {
        return _inFlight.ContainsKey(jobId);
    }

    public bool IsIdle
    {
        get { return _idle.IsSet; }
    }

    public bool TryBegin(
        string jobId,
        bool forceFull,
        out bool effectiveForceFull,
        bool coalesceIfBusy = false,
        long coalescedThroughGeneration = 0)
    {
        lock (_gate)
        {
            effectiveForceFull = forceFull;
            if (_closing)
            {
                return false;
            }
            if (!_inFlight.TryAdd(jobId, 0))
            {
                // A busy incremental request with coalescing off is dropped without recording a
                // generation.
                if (coalesceIfBusy || forceFull)
                {
                    // Latest plan revision covered by the running pass. Manual coalesce can
                    // record an older generation when events kept arriving while run_id stayed
                    // constant; accepted-document recovery must not discard that revision.
                    _owed.AddOrUpdate(
                        jobId,
                        coalescedThroughGeneration,
                        (_, current) => Math.Max(current, coalescedThroughGeneration));
                }

                if (forceFull)
                {
                    _fullOwed[jobId] = 1;
                }
                return false;
            }
            var fullWasOwed = _fullOwed.TryRemove(jobId, out _);
            // A full rebuild recorded while the job was busy is claimed by the next pass that
            // starts, even if that caller asked for an incremental one.
            effectiveForceFull = forceFull || fullWasOwed;
            // Reset happens under the same gate as every Set, so idle cannot be signalled while a
            // slot is claimed.
            _idle.Reset();
            return true;
        }
    }

    public bool ContinueIfOwed(string jobId, long completedThroughGeneration, out bool forceFull)
    {
        lock (_gate)
        {
            forceFull = _fullOwed.TryRemove(jobId, out _);
            // Taking the owed generation here consumes it even when it is not newer, so a stale
            // record never triggers a later pass. Example: owed 7, completed through 9 gives no
            // continuation.
            var hasNewerPlanRevision =
                _owed.TryRemove(jobId, out var coalescedGeneration) &&
                coalescedGeneration > completedThroughGeneration;
            // On true the slot stays claimed and the caller runs another pass; a closing instance
            // always falls through and releases.
            if (!_closing && (forceFull || hasNewerPlanRevision))
            {
                return true;
            }
            // Repeated removals cover a generation that was owed but not newer and a close that
            // overrode owed work, so a released job leaves no stale state.
            _owed.TryRemove(jobId, out _);
            _fullOwed.TryRemove(jobId, out _);
            _retryAttempted.TryRemove(jobId, out _);
            _inFlight.TryRemove(jobId, out _);
            if (_inFlight.IsEmpty)
            {
                _idle.Set();
            }
            return false;
        }
    }

    /// <summary>Removes a slot the caller never ran (a queued entry reclaimed at shutdown) and
    /// ages out any owed follow-up: nothing will run it.</summary>
    public void Abandon(string jobId)
    {
        lock (_gate)
        {
            _retryAttempted.TryRemove(jobId, out _);
            AbandonUnlocked(jobId);
        }
    }

    /// <summary>Releases a claim without aging out racing rebuilds, preserving a full rebuild if
    /// the failed worker explicitly owes one.</summary>
    public void ReleaseKeepingOwed(string jobId, bool owesFullSearch)
    {
        lock (_gate)
        {
            if (owesFullSearch)
            {
                _fullOwed[jobId] = 1;
            }
            _retryAttempted.TryRemove(jobId, out _);
            _inFlight.TryRemove(jobId, out _);
            if (_inFlight.IsEmpty)
            {
                _idle.Set();
            }
        }
    }

    public bool FullSearchOwed(string jobId)
    {
        return _fullOwed.ContainsKey(jobId);
    }

    /// <summary>Drops catch-up work owed for a file while its quiet-window worker runs: the
    /// caller remembered it and will, once that work finally completes, re-queue a catch-up
    /// rebuild of its own.</summary>
    public void DropOwed(string jobId)
    {
        lock (_gate)
        {
            _fullOwed.TryRemove(jobId, out _);
            _owed.TryRemove(jobId, out _);
            _retryAttempted.TryRemove(jobId, out _);
        }
    }

    public bool ReleaseFailed(string jobId, bool retryFullRebuild, Action released)
    {
        lock (_gate)
        {
            var ownsImmediateRetry = false;
            // A failed worker may have started after a full rebuild was already recorded as owed;
            // keep that requirement as well.
            var ownsFullRetry = retryFullRebuild || _fullOwed.ContainsKey(jobId);
            // Owed state is cleared and then only the full requirement is put back; an owed
            // generation does not survive a failure.
            AbandonUnlocked(jobId);
            if (ownsFullRetry)
            {
                _fullOwed[jobId] = 1;
                // Only the first failure since the last clean release returns true, which permits
                // one immediate retry. The marker is cleared by a clean release,
                // ReleaseKeepingOwed, DropOwed or Abandon.
                ownsImmediateRetry = _retryAttempted.TryAdd(jobId, 0);
            }
            // The callback runs under the gate, so no TryBegin can claim the slot before it
            // finishes.
            released();
            return ownsImmediateRetry;
        }
    }

    public void Close(Action closed)
    {
        lock (_gate)
        {
            // A pass already running is not stopped; its ContinueIfOwed refuses to continue, so it
            // drains to idle.
            _closing = true;
            // The callback runs under the gate, so no TryBegin can succeed once it has started.
            closed();
        }
    }

    public bool WaitIdle(TimeSpan timeout)
    {
        return _idle.Wait(timeout);
    }

    public void WaitIdle()
    {
        _idle.Wait();
    }

    public void DisposeIdleSignal()
    {
        // The gate keeps disposal from interleaving with a Set or Reset in progress.
        lock (_gate)
        {
            _idle.Dispose();
        }
    }

    private void AbandonUnlocked(string jobId)
    {
        _fullOwed.TryRemove(jobId, out _);
        _owed.TryRemove(jobId, out _);
        _inFlight.TryRemove(jobId, out _);
        if (_inFlight.IsEmpty)
        {
            _idle.Set();
        }
    }
}
