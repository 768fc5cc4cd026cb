/*
 * Runs background learning attempts for job ids on one worker task, while a sweeper task re-queues
 * every id the optional jobs source lists at each interval. Queue adds an id to a shared
 * de-duplicating set and releases a semaphore. The worker waits for that signal, waits the settle
 * delay, polls while busy or held, and then drains the whole set as one batch. Each attempt is
 * bracketed by the optional hold's TryAdmit and Finished, and a "yielded" outcome queues the id
 * again. Dispose cancels the shared token, waits up to ten seconds for each task, and then
 * disposes the token source and the semaphore.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed class LayoutReaderLearningCoordinator : IDisposable
{
    /// <summary>
    /// Default pause after a signal, so ids queued close together end up in one batch.
    /// </summary>
    private static readonly TimeSpan Settle = TimeSpan.FromSeconds(30);
    internal static readonly TimeSpan SweepInterval = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan BusyPoll = TimeSpan.FromSeconds(10);
    private readonly Func<string, CancellationToken, Task<string>> _attempt;
    private readonly Func<bool> _busy;
    private readonly Func<IEnumerable<string>>? _jobs;
    private readonly BackgroundLearningHold? _hold;
    private readonly TimeSpan _settle;
    private readonly TimeSpan _busyPoll;
    /// <summary>
    /// Guarded by locking on itself; an id queued twice before the worker drains the set yields one
    /// attempt.
    /// </summary>
    private readonly HashSet<string> _queued = new(StringComparer.Ordinal);
    /// <summary>
    /// Starts at zero and gains one count per newly added id; since each wake drains every id,
    /// leftover counts can wake the worker for an empty batch.
    /// </summary>
    private readonly SemaphoreSlim _signal = new(0);
    private readonly CancellationTokenSource _stopping = new();
    private readonly Task _worker;
    private readonly Task _sweeper;

    internal LayoutReaderLearningCoordinator(
        LayoutReaderTuner tuner,
        Func<bool> busy,
        Func<IEnumerable<string>>? jobs = null,
        BackgroundLearningHold? hold = null)
        : this(
            async (jobId, token) => (await tuner.RunAsync(jobId, false, token)).Outcome,
            busy,
            jobs,
            hold)
    {
    }

    internal LayoutReaderLearningCoordinator(
        Func<string, CancellationToken, Task<string>> attempt,
        Func<bool> busy,
        Func<IEnumerable<string>>? jobs,
        BackgroundLearningHold? hold,
        TimeSpan? settle = null,
        TimeSpan? busyPoll = null)
    {
        _attempt = attempt;
        _busy = busy;
        _jobs = jobs;
        _hold = hold;
        _settle = settle ?? Settle;
        _busyPoll = busyPoll ?? BusyPoll;
        _worker = Task.Run(RunAsync);
        _sweeper = Task.Run(SweepAsync);
    }

    internal const string BackgroundVariable = "ZALDAREN_LAYOUT_READER_LEARNING";

    /// <summary>
    /// The second check runs only when the first reports no queued work.
    /// </summary>
    internal static Func<bool> YieldsWhen(Func<bool> queuedWork, Func<bool> learningSessionWorking)
        => () => queuedWork() || learningSessionWorking();

    /// <summary>
    /// Background learning is on unless the host sets the variable to
    /// "off".
    /// </summary>
    internal static bool BackgroundEnabled
        => !string.Equals(
            Environment.GetEnvironmentVariable(BackgroundVariable)?.Trim(),
            "off", StringComparison.OrdinalIgnoreCase);

    internal void Queue(string jobId)
    {
        // Blank ids, ids arriving after stopping begins, and every id while field reading or
        // background learning is off are dropped.
        if (string.IsNullOrWhiteSpace(jobId) || _stopping.IsCancellationRequested
            || !LayoutFieldReader.IsEnabled || !BackgroundEnabled) return;
        lock (_queued)
        {
            if (!_queued.Add(jobId)) return;
        }

        try
        {
            // Release throws once Dispose has disposed the semaphore; swallowing it lets late
            // calls from the worker or sweeper pass quietly.
            _signal.Release();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    private async Task RunAsync()
    {
        var stopping = _stopping.Token;
        try
        {
            while (true)
            {
                await _signal.WaitAsync(stopping);

                await Task.Delay(_settle, stopping);

                // Attempts wait while other work is running or the hold is on.
                while (_busy() || (_hold?.Held ?? false)) await Task.Delay(_busyPoll, stopping);

                string[] batch;
                lock (_queued)
                {
                    // Snapshot and clear under the lock, so ids queued during the attempts land in
                    // the next batch.
                    batch = _queued.ToArray();
                    _queued.Clear();
                }

                for (var i = 0; i < batch.Length; i++)
                {
                    // A refused admit sends batch[i..] back; for example, a five-id batch refused
                    // at i = 2 re-queues ids 2, 3 and 4, and that re-queue also signals the worker
                    // again.
                    if (_hold is not null && !_hold.TryAdmit())
                    {
                        // These were never attempted; they go back on the queue.
                        foreach (var unstarted in batch[i..]) Queue(unstarted);
                        break;
                    }

                    var jobId = batch[i];
                    try
                    {
                        try
                        {
                            // Cancellation is not caught here and reaches the outer handler, which
                            // ends the worker.
                            var outcome = await _attempt(jobId, stopping);
                            // An attempt that yielded is queued again rather
                            // than lost.
                            if (outcome == "yielded") Queue(jobId);
                        }
                        catch (InvalidDataException)
                        {
                        }
                        catch (Exception ex) when (ex is not OperationCanceledException)
                        {
                            // Any other failure leaves the models in force;
                            // the miss is logged.
                            EngineLog.Write(
                                $"Layout reader learning for {EngineLogTerm.Word(jobId)} declined after {EngineLogTerm.Kind(ex)}; the models in force keep answering.");
                        }
                    }
                    finally
                    {
                        // Runs for every admitted id, including failed ones, pairing each
                        // successful TryAdmit with one Finished.
                        _hold?.Finished();
                    }
                }
            }
        }
        catch (OperationCanceledException) when (stopping.IsCancellationRequested)
        {
        }
    }

    // The sweep queues every job on file again at each interval, so jobs
    // that were left behind are collected.
    private async Task SweepAsync()
    {
        // Without a jobs source the sweeper ends at once, and only outside Queue calls feed the
        // worker.
        if (_jobs is null) return;
        var stopping = _stopping.Token;
        try
        {
            while (true)
            {
                IEnumerable<string> jobs;
                try
                {
                    var batch = new List<string>();
                    // Copying inside the try means source errors surface here, so a failing sweep
                    // queues nothing that round.
                    batch.AddRange(_jobs());
                    jobs = batch;
                }
                catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException or SqliteException)
                {
                    jobs = Array.Empty<string>();
                }

                foreach (var jobId in jobs) Queue(jobId);
                // The first sweep runs at startup, before any delay.
                await Task.Delay(SweepInterval, stopping);
            }
        }
        catch (OperationCanceledException) when (stopping.IsCancellationRequested)
        {
        }
    }

    public void Dispose()
    {
        _stopping.Cancel();
        // A timeout returns without throwing, so disposal continues even if a task is still
        // running.
        try { _worker.Wait(TimeSpan.FromSeconds(10)); }
        catch (AggregateException) { }

        try { _sweeper.Wait(TimeSpan.FromSeconds(10)); }
        catch (AggregateException) { }

        _stopping.Dispose();
        _signal.Dispose();
    }
}
