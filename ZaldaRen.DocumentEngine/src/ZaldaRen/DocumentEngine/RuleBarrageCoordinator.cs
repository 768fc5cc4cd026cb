using ZaldaRen.CloudSemanticProtocol;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

/// <summary>The rule barrage's off-ramp. Rule searches run for minutes on large fields; while
/// the operator is busy those CPU seconds belong to him - every running search asks the busy
/// check as it goes and stops early when it answers true, and the interrupted job goes back
/// to the queue.</summary>
internal sealed class RuleBarrageCoordinator : IDisposable
{
    private readonly DocumentStore _store;
    private readonly Func<bool> _busy;
    private readonly int _budgetSeconds;
    private readonly TimeSpan _settle;
    private readonly Task _worker;
    private readonly Task _sweeper;
    private readonly Func<IEnumerable<string>>? _jobs;
    private readonly HashSet<string> _queued = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _signal = new(0);
    private readonly CancellationTokenSource _stopping = new();

    /// <summary>How long the worker waits after a wake-up before it starts, so that a burst of
    /// requests is taken together.</summary>
    private static readonly TimeSpan DefaultSettle = TimeSpan.FromSeconds(5);

    internal RuleBarrageCoordinator(
        DocumentStore store,
        Func<bool> busy,
        int budgetSeconds = 60,
        TimeSpan? settle = null,
        Func<IEnumerable<string>>? jobs = null)
    {
        _store = store;
        _busy = busy;
        _budgetSeconds = budgetSeconds;
        _settle = settle ?? DefaultSettle;
        _jobs = jobs;
        _worker = Task.Run(RunAsync);
        _sweeper = Task.Run(SweepAsync);
    }

    /// <summary>How often the job source is asked again for the searches still due.</summary>
    internal static readonly TimeSpan SweepInterval = TimeSpan.FromMinutes(30);

    /// <summary>Queues every job the job source names, then again at each sweep interval.</summary>
    private async Task SweepAsync()
    {
        if (_jobs is null)
        {
            return;
        }

        var token = _stopping.Token;

        try
        {
            while (true)
            {
                string[] jobs;

                try
                {
                    // A failing job source gives an empty sweep and the loop keeps going until the
                    // next interval.
                    jobs = _jobs().ToArray();
                }
                catch (Exception exception) when (exception is InvalidDataException
                    or InvalidOperationException
                    or SqliteException)
                {
                    jobs = [];
                }

                foreach (var jobId in jobs)
                {
                    Queue(jobId);
                }

                await Task.Delay(SweepInterval, token);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
    }

    /// <summary>Ask for a search (or OCR rule run) keyed jobId; safe to call repeatedly and from
    /// every catalog-changing path, including rule-only corrections that write no text.</summary>
    internal void Queue(string jobId)
    {
        if (string.IsNullOrWhiteSpace(jobId) || _stopping.IsCancellationRequested)
        {
            return;
        }

        lock (_queued)
        {
            // A job already waiting is not queued again, so repeated requests give a single
            // signal.
            if (!_queued.Add(jobId))
            {
                return;
            }
        }

        try
        {
            // Queue can be called after Dispose has freed the semaphore; that release is dropped.
            _signal.Release();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    private async Task RunAsync()
    {
        var token = _stopping.Token;

        try
        {
            while (true)
            {
                await _signal.WaitAsync(token);
                // The pause lets a burst of Queue calls gather in the set before it is taken.
                await Task.Delay(_settle, token);

                while (_busy())
                {
                    await Task.Delay(TimeSpan.FromSeconds(3), token);
                }

                string[] jobs;

                lock (_queued)
                {
                    // Snapshot and clear happen under one lock, so a job queued during the run
                    // starts a new pass instead of being lost.
                    jobs = _queued.ToArray();
                    _queued.Clear();
                }

                for (var index = 0; index < jobs.Length; index++)
                {
                    if (token.IsCancellationRequested || _busy())
                    {
                        // The job in hand and all after it go back to the queue before the
                        // cancellation exits.
                        foreach (var remaining in jobs[index..])
                        {
                            Queue(remaining);
                        }

                        token.ThrowIfCancellationRequested();
                        break;
                    }

                    var jobId = jobs[index];

                    try
                    {
                        var yielded = false;

                        // The dates scope is disposed before the job may be queued again.
                        using (_store.JobDates(jobId, null, null))
                        {
                            var reports = _store.SearchRules(
                                jobId,
                                _budgetSeconds,
                                () =>
                                {
                                    if (!_busy() && !token.IsCancellationRequested)
                                    {
                                        return false;
                                    }

                                    // Recording that the search gave way lets an unfinished job be
                                    // queued again even when it made no progress.
                                    yielded = true;
                                    return true;
                                },
                                out var unfinished,
                                out var mined);

                            var progressed = mined > 0 || reports.Any(report => report.CandidatesTried > 0);

                            // An unfinished search that made no progress and was not interrupted
                            // is not queued again, so it cannot loop forever.
                            if (unfinished && (progressed || yielded || _busy()))
                            {
                                Queue(jobId);
                            }
                        }
                    }
                    catch (InvalidDataException)
                    {
                    }
                    catch (Exception exception) when (exception is not OperationCanceledException)
                    {
                        EngineLog.Write($"Rule barrage for {EngineLogTerm.Word(jobId)} declined after {EngineLogTerm.Kind(exception)}; the rules in force keep answering.");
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
        // Cancel first so both loops leave their waits; each is given up to ten seconds before the
        // token and semaphore are freed.
        _stopping.Cancel();

        try
        {
            _worker.Wait(TimeSpan.FromSeconds(10));
        }
        catch (AggregateException)
        {
        }

        try
        {
            _sweeper.Wait(TimeSpan.FromSeconds(10));
        }
        catch (AggregateException)
        {
        }

        _stopping.Dispose();
        _signal.Dispose();
    }
}
