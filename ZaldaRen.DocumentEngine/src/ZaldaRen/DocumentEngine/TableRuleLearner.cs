/*
 * Queues job ids and rebuilds each job's learned table rules on a background loop, and only while
 * the busy check reports false. Notify adds an id to a set and releases a semaphore. The loop
 * wakes, waits out busy periods in 500 ms steps, and takes one id at a time. It then calls the
 * store's learner with a time budget and a stop callback, and requeues the job if the rebuild was
 * partial. Status reports whether a job is queued, rebuilding or current, and queues it when it is
 * none of these.
 */
namespace ZaldaRen.DocumentEngine;

// Waits for table-rule recordings, then rebuilds the learned-table format from them - and only while
// the engine is idle, so learning never competes for the one intelligence lock. A busy machine is the normal
// case, so the rebuild resumes in small slices. Fire-and-forget off the Learn call, like RulesSuggester.
internal sealed partial class TableRuleLearner : IDisposable
{
    private readonly DocumentStore _store;
    private readonly Func<bool> _busy;
    private readonly Task _loop;
    private volatile string? _running;
    /// <summary>
    /// A set, so repeated notifications for one job collapse into one entry; every access locks on
    /// the set itself.
    /// </summary>
    private readonly HashSet<string> _pending = new(StringComparer.Ordinal);
    /// <summary>
    /// Released once per Notify, so the loop can wake for an id already taken; an empty set then
    /// breaks back to waiting.
    /// </summary>
    private readonly SemaphoreSlim _signal = new(0);
    private readonly CancellationTokenSource _stop = new();
    internal double BudgetSeconds { get; init; } = 20;

    internal TableRuleLearner(DocumentStore store, Func<bool> busy)
    {
        _store = store;
        _busy = busy;
        _loop = Task.Run(RunAsync);
    }

    internal void Notify(string jobId)
    {
        if (string.IsNullOrWhiteSpace(jobId)) return;
        lock (_pending) _pending.Add(jobId);
        _signal.Release();
    }

    internal object Status(string jobId)
    {
        bool queued;
        lock (_pending) queued = _pending.Contains(jobId);
        var rebuilding = _running == jobId;
        var current = !queued && !rebuilding && _store.TableRulesCurrent(jobId);
        // Asking for status queues learning for any job that is not queued, not rebuilding and not
        // current.
        if (!queued && !rebuilding && !current) { Notify(jobId); queued = true; }
        return new { queued, rebuilding, current };
    }

    private async Task RunAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            try { await _signal.WaitAsync(_stop.Token).ConfigureAwait(false); } catch (OperationCanceledException) { return; }
            while (!_stop.IsCancellationRequested)
            {
                while (_busy() && !_stop.IsCancellationRequested)
                    try { await Task.Delay(500, _stop.Token).ConfigureAwait(false); } catch (OperationCanceledException) { return; }
                string? jobId;
                lock (_pending)
                {
                    jobId = _pending.FirstOrDefault();
                    if (jobId is not null) _pending.Remove(jobId);
                }
                if (jobId is null) break;
                _running = jobId;
                try
                {
                    using var dates = _store.JobDates(jobId);
                    // The callback ends the slice early once the engine turns busy or shutdown
                    // starts; partial then reports that work remains.
                    _store.LearnTableRules(jobId, BudgetSeconds, () => _busy() || _stop.IsCancellationRequested, false, out var partial);
                    // Requeue so the rest runs in later slices after the next idle wait.
                    if (partial) Notify(jobId);
                }
                catch (Exception e) when (e is not OutOfMemoryException) { EngineLog.Write($"Table rule learning could not run: {EngineLogTerm.Kind(e)}."); }
                finally { _running = null; }
            }
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        // Shutdown waits at most five seconds for the loop to observe cancellation.
        try { _loop.Wait(TimeSpan.FromSeconds(5)); } catch { /* abandoned on shutdown */ }
        _stop.Dispose(); _signal.Dispose();
    }
}
