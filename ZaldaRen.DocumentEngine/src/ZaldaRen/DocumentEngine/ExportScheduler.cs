using System.Collections.Concurrent;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Recovers and automatically runs export jobs while the Document Engine is open.
/// Jobs run at most four at a time.
/// </summary>
internal sealed class ExportScheduler : IDisposable
{
    // The scheduler never starts more than four export workers at once.
    private const int MaximumConcurrentJobs = 4;
    // Dispose waits this long for running work, then leaves it for process exit.
    private static readonly TimeSpan ShutdownWait = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan DefaultPollingInterval = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan RefusedRunLongestWait = TimeSpan.FromMinutes(30);
    private readonly DocumentStore _store;
    private readonly ExportCoordinator _coordinator;
    private readonly Func<CancellationToken, IReadOnlyList<ExportDocumentSummary>> _recover;
    private readonly Action<CancellationToken> _drainCleanup;
    private readonly Action<CancellationToken> _purgeRetention;
    private readonly Func<string, string, long, CancellationToken, JobOperationAdmission.OperationLease, ExportRunResult> _dispatch;
    private readonly Func<IReadOnlyList<ExportJobSettings>> _listEnabledSettings;
    private readonly Action<string, ExportJobSettings, CancellationToken, JobOperationAdmission.OperationLease> _sendExceptions;
    private readonly JobOperationAdmission? _jobOperations;
    private readonly TimeSpan _pollingInterval;
    private readonly Func<DateTimeOffset> _utcNow;
    private readonly CancellationTokenSource _stop = new();
    private readonly SemaphoreSlim _dispatchSlots = new(MaximumConcurrentJobs, MaximumConcurrentJobs);
    private readonly ConcurrentDictionary<string, Task> _dispatches = new(StringComparer.Ordinal);
    private readonly object _lifecycleGate = new();
    private Task? _loop;
    private Task? _recovery;
    private Task? _cleanup;
    private Task? _retention;
    private bool _disposing;
    private long? _updateHold;
    private long _lastUpdateSequence;
    private long _cancelledUpdateSequence;
    private readonly ConcurrentDictionary<string, DateOnly> _catchUpLogged =
        new(StringComparer.Ordinal);
    // A refused run is remembered per job and settings revision, so the
    // scheduler backs off instead of retrying the same run on every poll.
    // A change of settings revision counts as a new run.
    private sealed record RefusedRun(long Revision, int Attempts, DateTimeOffset NotBefore);
    private readonly ConcurrentDictionary<string, RefusedRun> _refused = new(StringComparer.Ordinal);

    public ExportScheduler(
        DocumentStore store,
        ExportCoordinator coordinator,
        Func<CancellationToken, IReadOnlyList<ExportDocumentSummary>>? recover = null,
        Func<string, string, long, CancellationToken, ExportRunResult>? dispatch = null,
        Func<IReadOnlyList<ExportJobSettings>>? listEnabledSettings = null,
        TimeSpan? pollingInterval = null,
        JobOperationAdmission? jobOperations = null,
        Action<CancellationToken>? drainCleanup = null,
        Action<CancellationToken>? purgeRetention = null,
        Func<DateTimeOffset>? utcNow = null,
        Action<string, ExportJobSettings, CancellationToken>? sendExceptions = null)
    {
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
        _store = store;
        _coordinator = coordinator;
        _recover = recover ?? coordinator.Recover;
        _drainCleanup = drainCleanup ?? coordinator.DrainReturnedExportCleanup;
        _purgeRetention = purgeRetention ?? ((CancellationToken token) =>
            coordinator.PurgeEligible(DateTimeOffset.UtcNow, token));
        _dispatch = dispatch is null
            ? (jobId, trigger, settingsRevision, token, heldJobOperation) =>
                coordinator.Run(jobId, trigger, cancellationToken: token,
                    expectedAutomaticSettingsRevision: settingsRevision, heldJobOperation: heldJobOperation)
            : (jobId, trigger, settingsRevision, token, _) =>
                dispatch(jobId, trigger, settingsRevision, token);
        // The poll reads only the enabled settings rows, not every job.
        _listEnabledSettings = listEnabledSettings ?? store.ListEnabledExportSettings;
        _sendExceptions = sendExceptions is null
            ? (jobId, settings, token, heldJobOperation) =>
                coordinator.SendExceptions(jobId, settings, token, heldJobOperation)
            : (jobId, settings, token, _) => sendExceptions(jobId, settings, token);
        _jobOperations = jobOperations;
        _pollingInterval = pollingInterval ?? DefaultPollingInterval;
        // A zero or negative interval would make the poll spin or throw inside Task.Delay, so it
        // is refused here.
        if (_pollingInterval <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(pollingInterval),
                "The export scheduler polling interval must be positive.");
        }
    }

    /// <summary>
    /// Arms this process for exactly one update helper. It is refused while
    /// export work is running or once the scheduler is disposing.
    /// </summary>
    internal bool TryPrepareUpdate(long sequence)
    {
        if (sequence <= 0) throw new ArgumentOutOfRangeException(nameof(sequence));
        lock (_lifecycleGate)
        {
            // Sequences only move forward: anything at or below the last cancelled one, or below
            // the last seen one, is refused.
            if (_disposing || sequence <= _cancelledUpdateSequence ||
                sequence < _lastUpdateSequence)
            {
                return false;
            }
            // The sequence is recorded even when the hold is then refused, so older sequences stay
            // refused on later calls.
            _lastUpdateSequence = sequence;
            // A repeated call with the held sequence succeeds again; any other sequence is refused
            // while a hold exists.
            if (_updateHold is { } existing) return existing == sequence;
            // Running export work must finish first; a later call may try again.
            if (_dispatches.Values.Any(static task => !task.IsCompleted)) return false;
            if (_recovery is { IsCompleted: false } || _cleanup is { IsCompleted: false } ||
                _retention is { IsCompleted: false })
            {
                return false;
            }
            // The admission hold is taken last, after every local check, so a refusal here leaves
            // no scheduler state to undo.
            if (_jobOperations is not null && !_jobOperations.TryHoldForUpdate(sequence))
            {
                return false;
            }
            _updateHold = sequence;
            return true;
        }
    }

    /// <summary>Reports whether any export dispatch is still running.</summary>
    internal bool IsBusy
    {
        get
        {
            lock (_lifecycleGate)
            {
                return _dispatches.Values.Any(static task => !task.IsCompleted);
            }
        }
    }

    /// <summary>
    /// Withdraws a prepared update hold. Requests up to this sequence are refused
    /// afterwards; a caller with a different sequence leaves the hold alone.
    /// </summary>
    internal void CancelPreparedUpdate(long sequence)
    {
        if (sequence <= 0) throw new ArgumentOutOfRangeException(nameof(sequence));
        lock (_lifecycleGate)
        {
            // Cancellation raises the floor even when it does not match the current hold, so a
            // late prepare for that sequence is refused.
            _cancelledUpdateSequence = Math.Max(_cancelledUpdateSequence, sequence);
            if (_updateHold != sequence) return;
            _jobOperations?.ReleaseUpdateHold(sequence);
            _updateHold = null;
        }
    }

    /// <summary>Starts the automatic export loop at most once.</summary>
    public void Start()
    {
        lock (_lifecycleGate)
        {
            if (_disposing)
            {
                return; // A disposing scheduler starts no work.
            }
            // Repeated calls keep the first loop; the loop itself runs on the thread pool.
            _loop ??= Task.Run(LoopAsync);
        }
    }

    private async Task LoopAsync()
    {
        try
        {
            // Recovery is started before the first settings scan so interrupted exports are taken
            // up first.
            StartRecoveryIfIdle();
            while (!_stop.IsCancellationRequested)
            {
                try
                {
                    // Each poll starts a dispatch for every enabled job that is idle.
                    var settings = _listEnabledSettings();
                    foreach (var setting in settings)
                    {
                        StartDispatchIfIdle(setting.JobId, setting.Revision);
                    }
                }
                catch (OperationCanceledException) when (_stop.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception exception)
                {
                    EngineLog.Write($"Export settings scan held after {EngineLogTerm.Word(exception.GetType().Name)}; the scheduler will retry.");
                }
                StartRecoveryIfIdle();
                StartCleanupIfIdle();
                StartRetentionIfIdle();
                await Task.Delay(_pollingInterval, _stop.Token);
            }
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            EngineLog.Write($"Export scheduler stopped after {EngineLogTerm.Word(exception.GetType().Name)}.");
        }
    }

    private void StartDispatchIfIdle(string jobId, long revision)
    {
        lock (_lifecycleGate)
        {
            // While an update hold exists no new automatic work of any kind is started; running
            // work is left to finish.
            if (_disposing || _updateHold is not null || _stop.IsCancellationRequested)
            {
                return;
            }
            // A job gets at most one dispatch at a time; a finished task is simply replaced.
            if (_dispatches.TryGetValue(jobId, out var active) && !active.IsCompleted)
            {
                return;
            }
            if (_refused.TryGetValue(jobId, out var refused))
            {
                // The settings changed since the refusal: that's a new run.
                if (refused.Revision != revision)
                {
                    // Removing the stale entry lets this run start at once and count its attempts
                    // from zero.
                    _refused.TryRemove(jobId, out _);
                }
                else if (_utcNow() < refused.NotBefore)
                {
                    return; // Held by the backoff.
                }
            }
            // The whole run waits for one of the scheduler's four slots.
            _dispatches[jobId] = Task.Run(async () =>
            {
                var reservationRevision = (long?)null;
                // The slot is awaited inside the task, so a dispatch registered in the dictionary
                // may still be waiting; it counts as running for IsBusy and update preparation.
                await _dispatchSlots.WaitAsync(_stop.Token);
                try
                {
                    using var activityLease = _jobOperations is null ? null
                        : await _jobOperations.EnterAsync(jobId);
                    // Read the live settings only once this job owns a slot; a
                    // job that is gone or disabled is skipped.
                    using var jobDates = _store.JobDates(jobId);
                    var settings = _store.GetExportSettings(jobId);
                    if (settings is null || !settings.Enabled ||
                        settings.TriggerMode is not ("continuous" or "scheduled"))
                    {
                        // A job that is gone, disabled or in another trigger mode has any recorded
                        // hold cleared, so it does not linger.
                        _store.ClearAutomaticExportHold(jobId);
                        return;
                    }
                    // Continuous is immediate by definition. It does not plan a
                    // daily window.
                    if (settings.TriggerMode == "continuous")
                    {
                        // Setting the revision before the run lets a failure inside the run note a
                        // hold and back off.
                        reservationRevision = settings.Revision;
                        _dispatch(jobId, "continuous", settings.Revision, _stop.Token, activityLease);
                        _store.ClearAutomaticExportHold(jobId);
                        _refused.TryRemove(jobId, out _);
                        return;
                    }
                    // IsDue is the cheap local-time gate: most scans must not
                    // pay the markers-table round trip per enabled job. A job
                    // that is not due only sends its exceptions.
                    if (!IsDue(settings, _utcNow(),
                            _store.LastScheduledExportDate(jobId),
                            out var date, out var missed) ||
                        _store.ScheduledExportCompleted(jobId, date))
                    {
                        // Not due and already done both end here; no backoff entry is cleared, so
                        // an earlier refusal still holds its revision.
                        _sendExceptions(jobId, settings, _stop.Token, activityLease);
                        return;
                    }
                    reservationRevision = settings.Revision;
                    if (missed)
                    {
                        // The catch-up message is logged once per job and missed day even if that
                        // day's run fails and retries.
                        if (_catchUpLogged.TryGetValue(jobId, out var loggedDay) &&
                            loggedDay == date)
                        {
                            // The same catch-up is logged only once.
                        }
                        else
                        {
                            _catchUpLogged[jobId] = date;
                            EngineLog.Write($"Scheduled export for " +
                                $"{EngineLogTerm.Word(jobId)} is running now: " +
                                $"ZaldaRen was not open at its time on the day before.");
                        }
                    }
                    _dispatch(jobId, "scheduled", settings.Revision, _stop.Token, activityLease);
                    // A successful run clears the hold and any backoff.
                    _store.ClearAutomaticExportHold(jobId);
                    _refused.TryRemove(jobId, out _);
                    // The day is claimed only when the run was not cancelled.
                    _stop.Token.ThrowIfCancellationRequested();
                    // The claim happens after the hold is cleared; if it throws, the run counts as
                    // failed and backs off even though the export itself finished.
                    _store.ClaimScheduledExport(jobId, date);
                }
                catch (JobOperationClosedException)
                {
                }
                catch (OperationCanceledException) when (_stop.IsCancellationRequested)
                {
                }
                catch (Exception exception)
                {
                    // A run that reached its settings notes the hold and backs
                    // off before the next automatic try.
                    var delay = TimeSpan.Zero;
                    // A failure before the settings were read (slot, lease or store errors)
                    // records no hold and no backoff, so the next poll may try again at once.
                    if (reservationRevision is { } held)
                    {
                        _store.NoteAutomaticExportHold(jobId, held, exception);
                        var fullDisk = DiskSpace.Caused(exception, _store.DataRootPath);
                        // Attempts only accumulate for the same settings revision; a failure under
                        // a new revision starts counting from one again.
                        var previous = _refused.TryGetValue(jobId, out var priorRefusal) &&
                            priorRefusal.Revision == held ? priorRefusal.Attempts : 0;
                        // A full-disk failure keeps the previous attempt count, so freeing space
                        // does not leave the job at a long doubled wait.
                        var attempts = fullDisk ? previous : previous + 1;
                        // Backoff doubles from the polling interval: with the 20 s default,
                        // attempt 1 waits 20 s, attempt 2 40 s, attempt 3 80 s, and the
                        // thirtieth-minute cap is reached from attempt 7 onward; the exponent is
                        // clamped so the power stays finite.
                        var target = _pollingInterval.Ticks *
                            Math.Pow(2, Math.Clamp(attempts - 1, 0, 30));
                        // A full disk retries at the full-disk probe interval
                        // without counting an attempt; other failures double the
                        // polling interval up to the longest wait.
                        delay = fullDisk
                            ? FullDiskHolds.HoldProbeInterval
                            : TimeSpan.FromTicks((long)Math.Min(
                                target, RefusedRunLongestWait.Ticks));
                        _refused[jobId] =
                            new RefusedRun(held, attempts, _utcNow() + delay);
                    }
                    if (delay > TimeSpan.Zero)
                    {
                        EngineLog.Write($"Export dispatch for {EngineLogTerm.Word(jobId)} held after " +
                            $"{EngineLogTerm.Word(exception.GetType().Name)}. " +
                            $"Next automatic try in {Math.Max(1, (int)Math.Round(delay.TotalSeconds))} s.");
                    }
                    else
                    {
                        EngineLog.Write($"Export dispatch for {EngineLogTerm.Word(jobId)} held after " +
                            $"{EngineLogTerm.Word(exception.GetType().Name)}.");
                    }
                }
                finally
                {
                    // This release is reached only after the slot was acquired, because a
                    // cancelled wait throws before the try block is entered.
                    _dispatchSlots.Release();
                }
            }, _stop.Token);
        }
    }

    private void StartRecoveryIfIdle()
    {
        lock (_lifecycleGate)
        {
            if (_disposing || _updateHold is not null || _stop.IsCancellationRequested ||
                _recovery is { IsCompleted: false })
            {
                return;
            }
            _recovery = Task.Run(() =>
            {
                try
                {
                    _recover(_stop.Token);
                }
                catch (OperationCanceledException) when (_stop.IsCancellationRequested)
                {
                }
                catch (Exception exception)
                {
                    EngineLog.Write($"Export recovery held after {EngineLogTerm.Word(exception.GetType().Name)}.");
                }
            }, _stop.Token);
        }
    }

    private void StartCleanupIfIdle()
    {
        lock (_lifecycleGate)
        {
            if (_disposing || _updateHold is not null || _stop.IsCancellationRequested ||
                _cleanup is { IsCompleted: false })
            {
                return;
            }
            _cleanup = Task.Run(() =>
            {
                try
                {
                    _drainCleanup(_stop.Token);
                }
                catch (OperationCanceledException) when (_stop.IsCancellationRequested)
                {
                }
                catch (Exception exception)
                {
                    EngineLog.Write($"Returned export cleanup held after {EngineLogTerm.Word(exception.GetType().Name)}.");
                }
            }, _stop.Token);
        }
    }

    /// <summary>
    /// Requests one retention pass once the scheduler has started. A pass that
    /// is already running is not started twice.
    /// </summary>
    public void RequestRetentionPass()
    {
        lock (_lifecycleGate)
        {
            // Before Start no retention pass is run, so requests at that point are dropped.
            if (_loop is null)
            {
                return; // Not started: no worker to run it.
            }
            StartRetentionIfIdle();
        }
    }

    /// <summary>
    /// Requests and then awaits one pass. If a pass was already running, the
    /// requested pass starts after it.
    /// </summary>
    public Task RetentionPassAsync()
    {
        lock (_lifecycleGate)
        {
            if (_loop is null)
            {
                return Task.CompletedTask;
            }
            var active = _retention;
            if (active is not null && !active.IsCompleted)
            {
                // The continuation starts a fresh pass after the running one, so a caller's
                // request is not satisfied by a pass that began earlier.
                return active.ContinueWith(
                        _ => StartedRetention(),
                        CancellationToken.None,
                        TaskContinuationOptions.None,
                        TaskScheduler.Default)
                    .Unwrap();
            }
            return StartedRetention();
        }
    }

    private Task StartedRetention()
    {
        lock (_lifecycleGate)
        {
            var previous = _retention;
            StartRetentionIfIdle();
            var next = _retention;
            // If no new pass could start (disposing, update hold, or another caller's pass already
            // running) the caller gets a completed task and does not wait.
            return next is not null && !ReferenceEquals(next, previous)
                ? next
                : Task.CompletedTask;
        }
    }

    private void StartRetentionIfIdle()
    {
        lock (_lifecycleGate)
        {
            if (_disposing || _updateHold is not null || _stop.IsCancellationRequested ||
                _retention is { IsCompleted: false })
            {
                return;
            }
            _retention = Task.Run(() =>
            {
                try
                {
                    _purgeRetention(_stop.Token);
                }
                catch (OperationCanceledException) when (_stop.IsCancellationRequested)
                {
                }
                catch (Exception exception)
                {
                    EngineLog.Write($"Export retention cleanup held after {EngineLogTerm.Word(exception.GetType().Name)}.");
                }
            }, _stop.Token);
        }
    }

    /// <summary>
    /// Decides whether a job is due. Pure — no database, no clock hidden away —
    /// so the date/hour rules and the catch-up edges can be tested directly.
    /// Once today's time has passed, today is due. Before it, yesterday is taken
    /// up as a missed day only when it was not completed and the schedule was
    /// already saved at yesterday's time. Only the latest missed day ever runs.
    /// </summary>
    internal static bool IsDue(
        ExportJobSettings settings, DateTimeOffset utcNow, DateOnly? lastCompleted,
        out DateOnly localDate, out bool missed)
    {
        missed = false;
        var zone = TimeZoneInfo.Local;
        if (!string.IsNullOrWhiteSpace(settings.ScheduleTimeZone))
        {
            try
            {
                zone = TimeZoneInfo.FindSystemTimeZoneById(settings.ScheduleTimeZone);
            }
            catch (TimeZoneNotFoundException)
            {
                // Local time remains more useful than disabling a user's export.
            }
            catch (InvalidTimeZoneException)
            {
                // Malformed time zone data also falls back to local time.
            }
        }
        var local = TimeZoneInfo.ConvertTime(utcNow, zone);
        localDate = DateOnly.FromDateTime(local.DateTime);
        // An unparsable time never makes the job due; localDate is still set because the out
        // parameter must be assigned.
        if (!TimeOnly.TryParse(settings.ScheduleLocalTime, out var time))
            return false;
        // Once the local clock reaches the scheduled time the current day is due; whether it
        // already ran is left to the completed-export check.
        if (TimeOnly.FromDateTime(local.DateTime) >= time)
            return true;
        var yesterday = localDate.AddDays(-1);
        // A completion dated yesterday or later means nothing is missed; with no completion
        // recorded at all, yesterday may be caught up.
        if (lastCompleted is { } done && done >= yesterday)
            return false;
        // A schedule saved after yesterday's time had no chance to run then, so
        // that day is not a miss. A time skipped by a DST spring-forward is moved
        // one hour later.
        var yesterdayWindow = yesterday.ToDateTime(time);
        // The spring-forward shift keeps the window a real local time so GetUtcOffset gives the
        // offset in force just after the gap.
        if (zone.IsInvalidTime(yesterdayWindow)) yesterdayWindow = yesterdayWindow.AddHours(1);
        // Example: time 09:00, schedule saved yesterday at 10:00 local; the window yesterday 09:00
        // is earlier than the save, so no catch-up runs.
        if (settings.UpdatedAt > new DateTimeOffset(
            yesterdayWindow, zone.GetUtcOffset(yesterdayWindow)))
            return false;
        // The catch-up claims yesterday's date, so today's own run still happens later once
        // today's time has passed.
        localDate = yesterday;
        missed = true;
        return true;
    }

    public void Dispose()
    {
        Task? loop;
        Task? recovery;
        Task? cleanup;
        Task? retention;
        Task[] dispatches;
        lock (_lifecycleGate)
        {
            if (_disposing)
            {
                return;
            }
            _disposing = true;
            loop = _loop;
            recovery = _recovery;
            cleanup = _cleanup;
            retention = _retention;
            dispatches = _dispatches.Values.ToArray();
        }

        // Cancellation is requested outside the lock so callbacks registered on the token cannot
        // deadlock against lifecycle calls.
        var cancellation = _stop.CancelAsync();
        var work = new[] { cancellation, loop, recovery, cleanup, retention }
            .OfType<Task>()
            .Concat(dispatches)
            .ToArray();
        if (work.Length == 0)
        {
            _dispatchSlots.Dispose();
            _stop.Dispose();
            return;
        }

        var completed = false;
        try
        {
            // The wait is bounded; work that ignores cancellation is abandoned rather than
            // blocking Dispose.
            completed = Task.WhenAll(work).Wait(ShutdownWait);
        }
        catch (AggregateException exception) when (
            exception.InnerExceptions.All(value => value is OperationCanceledException))
        {
            completed = true;
        }
        catch (AggregateException exception)
        {
            completed = true;
            EngineLog.Write($"Export scheduler shutdown observed " +
                $"{EngineLogTerm.Word(exception.GetBaseException().GetType().Name)}.");
        }

        // The semaphore and token source are disposed only when all work ended, because abandoned
        // work may still use them.
        if (completed)
        {
            _dispatchSlots.Dispose();
            _stop.Dispose();
        }
        else
        {
            EngineLog.Write($"Export scheduler shutdown left cancellation-resistant work for process exit.");
        }
    }
}
