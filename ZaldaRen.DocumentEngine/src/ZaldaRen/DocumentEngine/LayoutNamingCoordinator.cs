using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Layout naming as a bystander rather than a participant. The queue and its
/// worker live for the processor's lifetime; callers queue a job whenever its
/// layouts may need names.
///
/// The worker waits for a quiet interval of length
/// <see cref="DefaultQuietBeforePass"/> (or the one passed in) before taking a
/// job. If operator work appears during that interval, or while a pass is
/// running, the language call is cancelled and the job is queued again after
/// a short delay.
/// </summary>
internal sealed class LayoutNamingCoordinator : IDisposable
{
    // Upper bound on the answers remembered across jobs before the memory is cleared.
    private const int AnswerMemory = 20000;

    /// <summary>
    /// The default quiet window before a naming pass.
    /// </summary>
    internal static readonly TimeSpan DefaultQuietBeforePass = TimeSpan.FromSeconds(20);

    private static readonly TimeSpan WorkPoll = TimeSpan.FromMilliseconds(250);

    // How often the worker re-checks paused jobs while any are waiting.
    // Settable so tests need not wait for it; it is not an operator setting.
    internal static TimeSpan PausedRecheck { get; set; } = TimeSpan.FromSeconds(30);

    // Thrown when a naming pass gave the processor back to operator work or to a
    // paused job, so the job is queued again instead of being finished.
    private sealed class LayoutNamingYieldedException : Exception
    {
        public LayoutNamingYieldedException() : base("Layout naming gave the processor back to someone's work.") { }
    }

    private readonly DocumentStore _store;
    private readonly Func<string, CancellationToken, Task<DocumentParties>> _identify;
    private readonly Func<bool> _operatorWorkActive;
    private readonly Func<string, bool> _paused;
    private readonly TimeSpan _quietBeforePass;

    private readonly ConcurrentDictionary<string, byte> _queued = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, byte> _waitingForResume = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _signal = new(0);
    private readonly Task _worker;
    private readonly CancellationTokenSource _stopping = new();
    private int _disposed;

    // Only ever touched from the worker thread.
    private readonly Dictionary<string, Dictionary<string, DocumentParties>> _answered =
        new(StringComparer.Ordinal);

    internal LayoutNamingCoordinator(
        DocumentStore store,
        Func<string, CancellationToken, Task<DocumentParties>> identify,
        Func<bool> operatorWorkActive,
        TimeSpan? quietBeforePass = null,
        Func<string, bool>? paused = null)
    {
        _store = store;
        _identify = identify;
        _operatorWorkActive = operatorWorkActive;
        // A paused job is held back until it resumes.
        _paused = paused ?? (_ => false);
        _quietBeforePass = quietBeforePass ?? DefaultQuietBeforePass;
        // The worker starts before leftover jobs are queued. Each Queue call releases the
        // semaphore, so the worker picks these jobs up once it runs.
        _worker = Task.Run(RunAsync);

        // Anything left from a previous run; the worker does the work.
        foreach (var jobId in _store.ListJobsWithLayoutIndex())
            Queue(jobId);
    }

    // True when the quiet window passed without operator work; false as soon
    // as operator work is seen.
    private async Task<bool> QuietAsync(CancellationToken cancellationToken)
    {
        var quiet = Stopwatch.StartNew();

        while (true)
        {
            if (_operatorWorkActive())
                return false;

            // Null means the quiet span has fully elapsed. Operator work is checked once more so
            // work that began during the last wait still counts.
            if (QuietWait(_quietBeforePass, quiet.Elapsed) is not { } wait)
                return !_operatorWorkActive();

            await Task.Delay(wait, cancellationToken);
        }
    }

    // How long the next pass must wait before re-checking operator work; null
    // when the quiet span is behind it. WorkPoll is the re-check interval, not
    // the quiet span.
    internal static TimeSpan? QuietWait(TimeSpan quietBeforePass, TimeSpan elapsed)
    {
        var remaining = quietBeforePass - elapsed;
        if (remaining <= TimeSpan.Zero)
            return null;

        // The wait is capped at WorkPoll so operator work is seen promptly. With a 20 s quiet span
        // and 19.9 s elapsed, the wait is 100 ms; with 5 s elapsed, it is 250 ms.
        return remaining < WorkPoll ? remaining : WorkPoll;
    }

    // Runs Identify, cancelling the language call when the pass must yield; a
    // cancellation caused by yielding surfaces as LayoutNamingYieldedException.
    private async Task<DocumentParties> IdentifyYieldingAsync(
        string text,
        Func<bool> yields,
        CancellationToken cancellationToken)
    {
        using var call = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var question = _identify(text, call.Token);

        while (!question.IsCompleted)
        {
            if (yields())
            {
                // Cancelling the linked source stops only this call. The worker's stopping token
                // is left untouched.
                call.Cancel();
                break;
            }

            // The delay bounds each wait to WorkPoll, so operator work or a pause is noticed
            // within about 250 ms even while the language call is still pending.
            await Task.WhenAny(question, Task.Delay(WorkPoll, cancellationToken));
        }

        try
        {
            return await question;
        }
        catch (OperationCanceledException) when (call.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            throw new LayoutNamingYieldedException();
        }
    }

    /// <summary>
    /// Queue a job to have its layouts named. Safe to call repeatedly,
    /// concurrently, and for jobs that turn out not to need it - the worker
    /// checks.
    /// </summary>
    internal void Queue(string jobId)
    {
        if (Volatile.Read(ref _disposed) != 0 || string.IsNullOrWhiteSpace(jobId))
            return;

        // TryAdd makes repeated calls for a queued job a no-op, so the semaphore is released once
        // per newly queued job, not once per call.
        if (_queued.TryAdd(jobId, 0))
            _signal.Release();
    }

    private async Task RunAsync()
    {
        var token = _stopping.Token;

        try
        {
            while (true)
            {
                // While anything is paused the wait is bounded, so paused jobs
                // are re-checked even without a new entry in the queue.
                var pausedAtWake = !_waitingForResume.IsEmpty;
                if (pausedAtWake)
                    await _signal.WaitAsync(PausedRecheck, token);
                else
                    await _signal.WaitAsync(token);

                // Paused jobs that have resumed go back into the queue.
                foreach (var jobId in _waitingForResume.Keys)
                    if (!_paused(jobId) && _waitingForResume.TryRemove(jobId, out _))
                        _queued.TryAdd(jobId, 0);

                // Ordinal ordering of a snapshot of the keys gives a fixed pass order. Jobs queued
                // after the snapshot wait for a later wake.
                foreach (var jobId in _queued.Keys.OrderBy(value => value, StringComparer.Ordinal))
                {
                    // The job is removed before work starts, so a Queue call made during the pass
                    // adds it again with a fresh signal instead of being lost.
                    if (!_queued.TryRemove(jobId, out _))
                        continue;

                    if (_paused(jobId))
                    {
                        // A paused job leaves the queue and returns only when a wake finds it no
                        // longer paused. While any job waits here, wakes happen at least every
                        // PausedRecheck.
                        _waitingForResume.TryAdd(jobId, 0);
                        continue;
                    }

                    var yielded = false;

                    try
                    {
                        // Operator work during the quiet window puts the job back
                        // in the queue for a later pass.
                        if (!await QuietAsync(token))
                        {
                            Queue(jobId);
                            await Task.Delay(TimeSpan.FromSeconds(3), token);
                            // Leaving the loop keeps the remaining jobs queued. They are picked up
                            // on the next wake, after this job's renewed signal or their own.
                            break;
                        }

                        // The answers this job has already been given, across passes.
                        if (!_answered.TryGetValue(jobId, out var known))
                        {
                            // The cap is checked only when a job gets a new entry. Exceeding it
                            // clears the remembered answers of every job, including ones still
                            // being named.
                            if (_answered.Values.Sum(known => known.Count) > AnswerMemory)
                                _answered.Clear();

                            _answered[jobId] = known = new Dictionary<string, DocumentParties>(StringComparer.Ordinal);
                        }

                        bool YieldsNow() => _operatorWorkActive() || _paused(jobId);

                        using var jobDates = _store.JobDates(jobId);
                        // -1 = the language pass was interrupted.
                        var named = await LayoutNamer.NameNewLayoutsAsync(
                            _store,
                            (text, cancellation) => IdentifyYieldingAsync(text, YieldsNow, cancellation),
                            jobId,
                            token,
                            YieldsNow,
                            known);

                        // NameNewLayoutsAsync reports an interrupted language pass as -1. Treating
                        // it as a yield puts the job back in the queue instead of logging a
                        // finished pass.
                        if (named == -1)
                            throw new LayoutNamingYieldedException();

                        if (named > 0)
                            EngineLog.Write($"Layout naming named {named} layout(s) for {EngineLogTerm.Word(jobId)}.");
                    }
                    catch (OperationCanceledException) when (token.IsCancellationRequested)
                    {
                        // Shutdown cancellation must reach the outer handler. Without this clause,
                        // the general catch below would log it as a declined naming and the loop
                        // would keep running.
                        throw;
                    }
                    catch (LayoutNamingYieldedException)
                    {
                        yielded = true;
                    }
                    catch (Exception ex)
                    {
                        // Naming never moves the document out of its state.
                        var (category, origin, position, line, parameter) = EngineFailureLog.Described(ex);
                        // Only the failure is logged. The job is not queued again, so it is
                        // retried only when a caller queues it.
                        EngineLog.Write($"Layout naming for {EngineLogTerm.Word(jobId)} declined after {category} at {origin}.{position} line {line} parameter {parameter}.");
                    }

                    // A pass that yielded is queued again for a later attempt.
                    if (yielded)
                    {
                        Queue(jobId);
                        await Task.Delay(TimeSpan.FromSeconds(3), token);
                        break;
                    }
                }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
    }

    public void Dispose()
    {
        // Exchange makes Dispose run only once. Setting the flag also makes later Queue calls
        // return without touching the semaphore.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        _stopping.Cancel();

        try
        {
            // The wait is bounded at 5 seconds, and a faulted worker's AggregateException is
            // swallowed, so Dispose always goes on to release the token source and semaphore.
            _worker.Wait(TimeSpan.FromSeconds(5));
        }
        catch (AggregateException)
        {
        }

        _stopping.Dispose();
        _signal.Dispose();
    }
}
