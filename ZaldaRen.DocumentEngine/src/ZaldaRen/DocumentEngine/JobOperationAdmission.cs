using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Admits operations on jobs and keeps count of those running. Work the user requested is counted as
/// foreground, so background work can yield between units while other operations are active. A job can be
/// paused, which cancels its running work, or deleted, which waits for its admitted operations to leave and
/// refuses new ones. While an update is being prepared, no new work is admitted.
/// </summary>
internal sealed class JobOperationAdmission
{
    /// <summary>
    /// The number of operations admitted but not yet finished.
    /// </summary>
    private int _activeOperations;

    /// <summary>The number of admitted operations that follow work the user asked for.</summary>
    private int _foregroundOperations;
    private readonly object _gate = new();
    private readonly Dictionary<string, JobState> _jobs = new(StringComparer.Ordinal);
    private readonly HashSet<string> _paused = new(StringComparer.Ordinal);
    private readonly Dictionary<string, long> _pauseCounts = new(StringComparer.Ordinal);
    /// <summary>The number of update activities in progress. An update hold cannot be taken while any run.</summary>
    private int _updateActivities;
    /// <summary>The sequence of the update preparation holding the engine; while set, new work is refused.</summary>
    private long? _updateHold;
    /// <summary>The instant until which foreground work is declared imminent, on <see cref="Stopwatch"/>
    /// timestamps; zero when none is.</summary>
    private long _foregroundHeldUntil;
    /// <summary>Whether any operation is admitted and not yet finished.</summary>
    internal bool HasActiveOperations => Volatile.Read(ref _activeOperations) > 0;
    /// <summary>Whether admitted work follows a foreground request, which lets lower-priority jobs wait.</summary>
    internal bool HasForegroundOperations => Volatile.Read(ref _foregroundOperations) > 0 || ForegroundHeld;
    /// <summary>Whether foreground work has been declared imminent and its hold has not yet passed.</summary>
    internal bool ForegroundHeld => Stopwatch.GetTimestamp() < Volatile.Read(ref _foregroundHeldUntil);

    /// <summary>
    /// Declares that foreground work is about to be admitted, so that background work treats it as present
    /// for the given span.
    /// </summary>
    /// <param name="span">The time to hold for, measured from now.</param>
    internal void HoldForeground(TimeSpan span)
        => Volatile.Write(ref _foregroundHeldUntil,
            Stopwatch.GetTimestamp() + (long)(span.TotalSeconds * Stopwatch.Frequency));

    /// <summary>Ends the declared hold at once, for a request that did not arrive.</summary>
    internal void ReleaseForegroundHold() => Volatile.Write(ref _foregroundHeldUntil, 0);

    /// <summary>The number of admitted operations not yet finished.</summary>
    internal int ActiveOperationCount => Volatile.Read(ref _activeOperations);

    internal bool TryHoldForUpdate(long sequence)
    {
        lock (_gate)
        {
            // Asking again with the sequence that already holds succeeds, so a repeated request is
            // harmless. Any other sequence is refused while the hold stands.
            if (_updateHold.HasValue)
            {
                return _updateHold.Value == sequence;
            }

            // A hold is granted only when nothing is admitted, no update activity runs, and no
            // deletion is in progress, so it never starts under running work.
            if (_activeOperations != 0 || _updateActivities != 0 ||
                _jobs.Values.Any(static state => state.Deleting))
            {
                return false;
            }

            _updateHold = sequence;
            return true;
        }
    }

    internal void ReleaseUpdateHold(long sequence)
    {
        lock (_gate)
        {
            if (_updateHold == sequence)
            {
                _updateHold = null;
            }
        }
    }

    internal IDisposable EnterUpdateActivity()
    {
        lock (_gate)
        {
            // An activity may not start once a hold is taken, mirroring how new job work is
            // refused.
            if (_updateHold.HasValue)
            {
                throw new UpdatePreparationHeldException();
            }

            // While this count is non-zero, TryHoldForUpdate refuses a hold. The returned lease
            // lowers the count once, when disposed.
            _updateActivities++;
            return new UpdateActivityLease(this);
        }
    }

    /// <summary>
    /// Lets a running operation give way to others: while another operation is active, it waits one interval
    /// at a time, at most <paramref name="maximumChecks"/> times. When nothing else is running it does not wait.
    /// </summary>
    /// <param name="caller">The lease of the yielding operation, which must have been issued by this admission.</param>
    /// <param name="maximumChecks">How many intervals to wait at most; zero does not wait.</param>
    internal async Task YieldWhileOtherOperationsRunAsync(OperationLease caller, int maximumChecks,
        TimeSpan interval)
    {
        if (!caller.BelongsTo(this))
        {
            throw new InvalidOperationException("The operation lease does not belong to this admission lane.");
        }

        // The caller's own lease counts as one active operation, so only a count above one means
        // other work is running. With maximumChecks 3 and a 100 ms interval, the wait is at most
        // about 300 ms.
        for (var check = 0;
             check < maximumChecks && Volatile.Read(ref _activeOperations) > 1;
             check++)
        {
            await Task.Delay(interval).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Waits until no operation has been active for at least <paramref name="quiet"/>. Returns <c>false</c>
    /// when the job is paused meanwhile.
    /// </summary>
    /// <param name="limit">How long to wait at most.</param>
    /// <param name="startAtLimit">Whether to report success when the limit expires without quiet, provided
    /// the job is not paused.</param>
    internal async Task<bool> YieldUntilQuietAsync(string jobId, TimeSpan quiet, TimeSpan limit,
        TimeSpan interval, bool startAtLimit = true)
    {
        var clock = Stopwatch.StartNew();
        TimeSpan? quietSince = null;
        while (clock.Elapsed < limit)
        {
            if (IsPaused(jobId))
            {
                return false;
            }

            if (Volatile.Read(ref _activeOperations) > 0)
            {
                quietSince = null;
            }
            else if ((quietSince ??= clock.Elapsed) is var since && clock.Elapsed - since >= quiet)
            {
                return true;
            }

            await Task.Delay(interval).ConfigureAwait(false);
        }

        // When the limit runs out, the result depends on startAtLimit, and a pause still wins.
        return startAtLimit && !IsPaused(jobId);
    }

    internal bool IsPaused(string jobId)
    {
        lock (_gate)
        {
            return _paused.Contains(jobId);
        }
    }

    /// <summary>
    /// The job's current pause generation. <see cref="IsPaused"/> is one sample, but pausing-and-resuming work can
    /// run in less than one sample interval, so waiters that must see every pause need this count.
    /// </summary>
    internal long PauseCount(string jobId)
    {
        lock (_gate)
        {
            return _pauseCounts.GetValueOrDefault(jobId);
        }
    }

    /// <summary>
    /// Returns whether another pause occurred since <paramref name="pauseCount"/> was observed.
    /// </summary>
    internal bool PausedSince(string jobId, long pauseCount)
    {
        lock (_gate)
        {
            return _pauseCounts.GetValueOrDefault(jobId) != pauseCount;
        }
    }

    /// <summary>
    /// Clears a pause only while it is still the observed generation, so a later pause is not erased.
    /// </summary>
    internal bool ResumeWork(string jobId, long pauseCount)
    {
        lock (_gate)
        {
            // If the count moved from the observed value, a newer pause exists, and clearing the
            // pause set would erase it.
            if (_pauseCounts.GetValueOrDefault(jobId) != pauseCount)
            {
                return false;
            }

            _paused.Remove(jobId);
            return true;
        }
    }

    internal async ValueTask<OperationLease> EnterAsync(string jobId, bool foreground = true,
        CancellationToken cancellationToken = default, bool discardable = false,
        [CallerMemberName] string caller = "")
    {
        // Job identities are compared ordinally, and blank ones are refused before the gate is
        // taken.
        if (string.IsNullOrWhiteSpace(jobId))
        {
            throw new ArgumentException("A job identity is required.", nameof(jobId));
        }

        while (true)
        {
            Task<bool> waitForDeletion;
            lock (_gate)
            {
                if (_updateHold.HasValue)
                {
                    throw new InvalidOperationException(
                        $"{EngineText.ProductName} is preparing an update; no new job work was started.");
                }
                // Admission creates the job's state on demand. Leave and FinishDeleteLocked drop
                // it again once it is idle.
                var state = StateFor(jobId);
                if (state.Deleted)
                {
                    throw new JobOperationClosedException(jobId);
                }

                if (!state.Deleting)
                {
                    state.Active++;
                    if (discardable)
                    {
                        state.Discardable++;
                    }

                    // The counters are updated with Interlocked even under the gate, because the
                    // properties read them without taking the gate.
                    Interlocked.Increment(ref _activeOperations);
                    if (foreground)
                    {
                        Interlocked.Increment(ref _foregroundOperations);
                    }
                    var admitted = new OperationLease(this, jobId, state, foreground, caller, discardable);
                    state.Leases.Add(admitted);
                    return admitted;
                }

                // While a deletion is in progress, new work is neither admitted nor refused; it
                // waits, outside the gate, for the deletion's outcome.
                var signal = state.DeleteOutcome?.Task ??
                             throw new InvalidOperationException("The job deletion lane has no outcome signal.");
                waitForDeletion = signal;
            }

            // A true outcome means the job was deleted, so admission is refused. A false outcome
            // means the deletion was abandoned, so the loop goes back and tries to admit again
            // under the gate.
            if (await waitForDeletion.WaitAsync(cancellationToken).ConfigureAwait(false))
            {
                throw new JobOperationClosedException(jobId);
            }
        }
    }

    internal DeletionLease BeginDelete(string jobId)
    {
        if (string.IsNullOrWhiteSpace(jobId))
        {
            throw new ArgumentException("A job identity is required.", nameof(jobId));
        }

        CancellationTokenSource stopping;
        CancellationTokenSource pausing;
        DeletionLease lease;
        lock (_gate)
        {
            if (_updateHold.HasValue)
            {
                throw new InvalidOperationException(
                    $"{EngineText.ProductName} is preparing an update; the job was not deleted.");
            }
            var state = StateFor(jobId);
            if (state.Deleted)
            {
                throw new JobOperationClosedException(jobId);
            }

            if (state.Deleting)
            {
                throw new InvalidOperationException("Deletion is already in progress for this job.");
            }

            state.Deleting = true;
            state.Drained = Signal();
            state.DeleteOutcome = Signal<bool>();
            // When only discardable operations, or none, are admitted, nothing blocks the
            // deletion, so Ready completes at once.
            if (state.Waited == 0)
            {
                state.Drained.TrySetResult();
            }

            stopping = state.Stop;
            pausing = state.Deletion;
            lease = new DeletionLease(this, jobId, state, state.Drained.Task);
        }

        // Cancellation callbacks run synchronously inside Cancel, so these are cancelled only
        // after the gate is released. A callback that re-enters this admission then cannot run
        // while the gate is held.
        stopping.Cancel();
        pausing.Cancel();
        return lease;
    }

    /// <summary>
    /// This pauses the job and at once cancels its running work. It returns whether any running
    /// work was there to cancel.
    /// </summary>
    internal bool StopRunningWork(string jobId) => BeginPause(jobId).Cancel();

    internal PendingPause BeginPause(string jobId)
    {
        if (string.IsNullOrWhiteSpace(jobId))
        {
            throw new ArgumentException("A job identity is required.", nameof(jobId));
        }

        lock (_gate)
        {
            // A pause is recorded for any job not yet deleted, including one with no state entry.
            // Each pause raises the generation, so a waiter that saw count 3 will see 4 and can
            // tell it paused again.
            if (!_jobs.TryGetValue(jobId, out var existing) || !existing.Deleted)
            {
                _paused.Add(jobId);
                _pauseCounts[jobId] = _pauseCounts.GetValueOrDefault(jobId) + 1;
            }

            // Pausing cancels nothing when no work is running, or while a deletion is in progress,
            // since deletion already cancels Stop itself.
            if (!_jobs.TryGetValue(jobId, out var state) || state.Active == 0 || state.Deleting || state.Deleted)
            {
                return new PendingPause(null);
            }

            // Running operations keep the token of the old source, and work admitted later gets a
            // token from the fresh one. The old source is handed back and cancelled by the caller
            // outside the gate.
            var stopping = state.Stop;
            state.Stop = new CancellationTokenSource();
            return new PendingPause(stopping);
        }
    }

    private JobState StateFor(string jobId)
    {
        if (!_jobs.TryGetValue(jobId, out var state))
        {
            _jobs[jobId] = state = new JobState();
        }

        return state;
    }

    /// <summary>The non-discardable operations currently admitted for a job, earliest admitted first: the
    /// caller's description, whether each followed work the user requested, and how long each has been
    /// running.</summary>
    internal IReadOnlyList<(string Caller, bool Foreground, TimeSpan Running)> HoldersOf(string jobId)
    {
        lock (_gate)
        {
            if (!_jobs.TryGetValue(jobId, out var state))
            {
                return [];
            }

            var holders = new List<(string, bool, TimeSpan)>();
            // Ordered by admission timestamp, so the longest-running holder comes first.
            holders.AddRange(state.Leases
                .Where(static lease => !lease.Discardable)
                .OrderBy(static lease => lease.TakenAt)
                .Select(static lease => (lease.Caller, lease.Foreground, Elapsed: Stopwatch.GetElapsedTime(lease.TakenAt))));
            return holders;
        }
    }

    private void Leave(string jobId, JobState expected, bool foreground, OperationLease lease)
    {
        lock (_gate)
        {
            // A second release, or a release against a replaced state, would corrupt the counts,
            // so it throws instead.
            if (!_jobs.TryGetValue(jobId, out var state) || !ReferenceEquals(state, expected) || state.Active <= 0)
            {
                throw new InvalidOperationException("The job operation lane was released more than once.");
            }

            state.Leases.Remove(lease);
            state.Active--;
            if (lease.Discardable)
            {
                state.Discardable--;
            }

            Interlocked.Decrement(ref _activeOperations);
            if (foreground)
            {
                Interlocked.Decrement(ref _foregroundOperations);
            }

            // Once the last waited-on operation has left, a pending deletion may proceed.
            if (state.Waited == 0 && state.Deleting)
            {
                state.Drained?.TrySetResult();
            }

            // Idle job states are dropped so the map does not grow. Pauses are kept in separate
            // collections, so they outlive this removal.
            if (state.Active == 0 && !state.Deleting && !state.Deleted)
            {
                _jobs.Remove(jobId);
            }
        }
    }

    /// <summary>
    /// Raised after a job's deletion finishes — with whether it deleted — and outside the admission gate.
    /// A failed handler does not unwind the deletion, which has already stood.
    /// </summary>
    internal event Action<string, bool>? DeletionFinished;

    internal bool IsDeletingOrDeleted(string jobId)
    {
        lock (_gate)
        {
            return _jobs.TryGetValue(jobId, out var state) && (state.Deleting || state.Deleted);
        }
    }

    internal bool IsDeleted(string jobId)
    {
        lock (_gate)
        {
            return _jobs.TryGetValue(jobId, out var state) && state.Deleted;
        }
    }

    private void FinishDelete(string jobId, JobState expected, bool deleted)
    {
        FinishDeleteLocked(jobId, expected, deleted);
        try
        {
            // Handlers run outside the gate, so they may call back into this admission.
            DeletionFinished?.Invoke(jobId, deleted);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            EngineLog.Write($"A job deletion's follow-up failed after {EngineLogTerm.Kind(exception)}; the deletion stands.");
        }
    }

    private void FinishDeleteLocked(string jobId, JobState expected, bool deleted)
    {
        lock (_gate)
        {
            // The reference check makes sure a state dropped and recreated for the same job is not
            // finished by a stale lease.
            if (!_jobs.TryGetValue(jobId, out var state) || !ReferenceEquals(state, expected) || !state.Deleting)
            {
                throw new InvalidOperationException("The job deletion lane is no longer active.");
            }

            // A completed deletion requires that no waited-on work remains. Abandoning a deletion
            // is allowed at any time.
            if (deleted && state.Waited != 0)
            {
                throw new InvalidOperationException("A job deletion cannot finish while admitted work is still running.");
            }

            state.Deleting = false;
            state.Deleted = deleted;
            // An abandoned deletion has cancelled both sources. Fresh ones are needed here, or
            // operations admitted later would start with tokens that are already cancelled.
            if (!deleted && state.Stop.IsCancellationRequested)
            {
                state.Stop = new CancellationTokenSource();
            }

            if (!deleted && state.Deletion.IsCancellationRequested)
            {
                state.Deletion = new CancellationTokenSource();
            }

            // Only a completed deletion drops the pause record. After an abandoned one, the job
            // keeps its pause generation.
            if (deleted)
            {
                _paused.Remove(jobId);
                _pauseCounts.Remove(jobId);
            }

            state.DeleteOutcome?.TrySetResult(deleted);
            state.Drained = null;
            state.DeleteOutcome = null;

            // With no operations left, an undeleted job needs no entry. A deleted job keeps its
            // entry, so later admissions see Deleted and are refused.
            if (!deleted && state.Active == 0)
            {
                _jobs.Remove(jobId);
            }
        }
    }

    /// <summary>
    /// Signals the admission gate completes while holding its lock. Their continuations are
    /// forced asynchronous, so the awaiting job resumes off the releasing call's stack rather than joining it.
    /// </summary>
    private static TaskCompletionSource Signal() =>
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    private static TaskCompletionSource<T> Signal<T>() =>
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    private sealed class UpdateActivityLease : IDisposable
    {
        private JobOperationAdmission? _owner;

        public UpdateActivityLease(JobOperationAdmission owner)
        {
            _owner = owner;
        }

        public void Dispose()
        {
            // The exchange lets the activity count drop only once, however many times Dispose is
            // called.
            if (Interlocked.Exchange(ref _owner, null) is { } owner)
            {
                lock (owner._gate)
                {
                    owner._updateActivities--;
                }
            }
        }
    }

    /// <summary>
    /// Holds the cancellation of a job's running work until the caller applies it, at most once.
    /// </summary>
    internal sealed class PendingPause
    {
        private CancellationTokenSource? _stopping;

        public PendingPause(CancellationTokenSource? stopping)
        {
            _stopping = stopping;
            StopsRunningWork = stopping != null;
        }

        internal bool StopsRunningWork { get; }

        internal bool Cancel()
        {
            // The exchange cancels at most once. The return value still tells later callers
            // whether running work was being stopped.
            Interlocked.Exchange(ref _stopping, null)?.Cancel();
            return StopsRunningWork;
        }
    }

    /// <summary>
    /// One job's admission state: its admitted operations, and whether it is being or has been deleted.
    /// </summary>
    internal sealed class JobState
    {
        /// <summary>
        /// The number of admitted operations not yet finished, discardable ones included.
        /// </summary>
        internal int Active;

        /// <summary>How many of the job's admitted operations are discardable, which deletion does not wait for.</summary>
        internal int Discardable;

        /// <summary>
        /// Whether a deletion is in progress. New operations wait for its outcome instead of being admitted.
        /// </summary>
        internal bool Deleting;

        /// <summary>Every operation admitted but not yet finished.</summary>
        internal readonly List<OperationLease> Leases = [];
        /// <summary>A deleted job rejects new admissions.</summary>
        internal bool Deleted;
        /// <summary>Completes once no waited-on operation remains while a deletion is in progress.</summary>
        internal TaskCompletionSource? Drained;

        /// <summary>Deletion reports through this rather than leaving waiters to poll for the closed state.</summary>
        internal TaskCompletionSource<bool>? DeleteOutcome;

        /// <summary>The operations deletion waits for: the admitted ones that are not discardable.</summary>
        internal int Waited => Active - Discardable;
        /// <summary>Cancels the job's running work without deleting it.</summary>
        internal CancellationTokenSource Stop = new();
        /// <summary>Cancelled when the job's deletion begins.</summary>
        internal CancellationTokenSource Deletion = new();
    }

    internal sealed class OperationLease : IDisposable
    {
        private JobOperationAdmission? _owner;
        private readonly string _jobId;
        private readonly JobState _state;
        private bool _foreground;

        internal OperationLease(JobOperationAdmission owner, string jobId, JobState state, bool foreground,
            string caller = "", bool discardable = false)
        {
            _owner = owner;
            _jobId = jobId;
            _state = state;
            _foreground = foreground;
            Caller = caller;
            Discardable = discardable;
            TakenAt = Stopwatch.GetTimestamp();
            // Tokens are taken at admission, so a lease sees cancellations of the sources current
            // when it was admitted.
            StopToken = state.Stop.Token;
            DeletionToken = state.Deletion.Token;
        }

        internal string Caller { get; }

        /// <summary>When the operation was admitted, on <see cref="Stopwatch"/> timestamps.</summary>
        internal long TakenAt { get; }

        /// <summary>Whether the operation follows work the user requested.</summary>
        internal bool Foreground => _foreground;

        /// <summary>Whether the caller may discard the outcome of this call, so deletion does not wait for it
        /// and it is not reported among a job's holders.</summary>
        internal bool Discardable { get; }

        /// <summary>Marks an operation that started as background work as serving the user's own request.</summary>
        internal void MarkForeground()
        {
            var owner = Volatile.Read(ref _owner) ??
                        throw new ObjectDisposedException(nameof(OperationLease));
            lock (owner._gate)
            {
                // Checked again under the gate, because Dispose may have cleared the owner after
                // the first read.
                if (_owner == null)
                {
                    throw new ObjectDisposedException(nameof(OperationLease));
                }

                if (_foreground)
                {
                    return;
                }

                _foreground = true;
                // The lease and the shared count stay in step, so Leave later decrements exactly
                // what was added.
                Interlocked.Increment(ref owner._foregroundOperations);
            }
        }

        public void Dispose()
        {
            var owner = Volatile.Read(ref _owner);
            if (owner == null)
            {
                return;
            }

            lock (owner._gate)
            {
                // Two Dispose calls racing past the first check are settled here, so only one of
                // them calls Leave.
                if (_owner == null)
                {
                    return;
                }

                _owner = null;
                // Leave takes the same gate again. Monitor locks are re-entrant, so this does not
                // block.
                owner.Leave(_jobId, _state, _foreground, this);
            }
        }

        internal bool BelongsTo(JobOperationAdmission owner)
        {
            return ReferenceEquals(Volatile.Read(ref _owner), owner);
        }

        internal bool Holds(JobOperationAdmission owner, string jobId)
        {
            return BelongsTo(owner) && string.Equals(_jobId, jobId, StringComparison.Ordinal);
        }

        internal CancellationToken StopToken { get; }
        internal CancellationToken DeletionToken { get; }
    }

    internal sealed class DeletionLease
    {
        private JobOperationAdmission? _owner;
        private readonly string _jobId;
        private readonly JobState _state;

        internal DeletionLease(JobOperationAdmission owner, string jobId, JobState state, Task ready)
        {
            _owner = owner;
            _jobId = jobId;
            _state = state;
            Ready = ready;
        }

        internal Task Ready { get; }

        internal void Finish(bool deleted)
        {
            // A second Finish throws rather than finishing the deletion twice.
            var owner = Interlocked.Exchange(ref _owner, null) ??
                        throw new InvalidOperationException("The job deletion lane was finished more than once.");
            owner.FinishDelete(_jobId, _state, deleted);
        }
    }
}

internal sealed class JobOperationClosedException : InvalidOperationException
{
    public JobOperationClosedException(string jobId)
        : base($"Job '{jobId}' was deleted; this operation can no longer publish changes.")
    {
    }
}

internal sealed class UpdatePreparationHeldException : InvalidOperationException
{
    public UpdatePreparationHeldException()
        : base($"{EngineText.ProductName} is preparing an update; no new work was started.")
    {
    }
}
