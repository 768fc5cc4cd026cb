namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Background learner for junk shapes. Notified once per finished job, it asks the store to learn that job's
/// recurring non-content shapes.
/// </summary>
/// <remarks>
/// Deliberately single-consumer: learning runs one job at a time while the queue decoupling keeps job processing
/// unblocked. Learning is best-effort — a failure on one job is logged and the next job proceeds.
/// </remarks>
internal sealed class JunkShapeLearner : IDisposable
{
    private readonly DocumentStore _store;
    // Jobs waiting to be learned. Learning is opportunistic: it runs only while the engine is quiet.
    private readonly HashSet<string> _pending = new(StringComparer.Ordinal);
    /// <summary>
    /// Counts notifications, not jobs, so the loop may wake with nothing pending; an empty set just
    /// ends the inner drain.
    /// </summary>
    private readonly SemaphoreSlim _signal = new(0);
    private readonly Func<bool> _busy;
    private readonly Task _loop;
    private readonly CancellationTokenSource _stop = new();

    internal JunkShapeLearner(DocumentStore store, Func<bool> busy)
    {
        _store = store;
        _busy = busy;
        _loop = Task.Run(RunAsync);
    }

    /// <summary>Mark a job as needing junk-shape (re)learning. Called after every receipt and upload.</summary>
    internal void Notify(string jobId)
    {
        if (string.IsNullOrWhiteSpace(jobId))
            return;
        // Remember the job, and wake the loop. Learning itself is deferred to a quiet moment below.
        lock (_pending)
            _pending.Add(jobId);
        _signal.Release();
    }

    private async Task RunAsync()
    {
        // Wait for a notification, then learn every pending job, each at a quiet moment.
        while (!_stop.IsCancellationRequested)
        {
            try { await _signal.WaitAsync(_stop.Token); }
            catch (OperationCanceledException) { break; }

            // Drains every pending job after one wake-up; leftover signal counts then cause
            // harmless empty passes.
            while (!_stop.IsCancellationRequested)
            {
                // Poll for a quiet moment to learn in.
                while (_busy() && !_stop.IsCancellationRequested)
                    try { await Task.Delay(500, _stop.Token); }
                    catch (OperationCanceledException) { return; }

                string? jobId;
                lock (_pending)
                {
                    // The set keeps no order, so jobs are learned in no particular sequence; a job
                    // notified twice before learning is learned once.
                    jobId = _pending.FirstOrDefault();
                    if (jobId is not null)
                        _pending.Remove(jobId);
                }
                if (jobId is null) break;

                // Runs outside the lock so Notify is never blocked while a job is learned.
                try { _store.LearnJunkShapes(jobId); }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    // Best-effort. A failure is only logged: the shape vocabulary is an optimisation.
                    EngineLog.Write($"Junk shape learning skipped ({EngineLogTerm.Kind(ex)}).");
                }
            }
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        // Waits at most five seconds; a learning call still running may outlive disposal.
        try { _loop.Wait(TimeSpan.FromSeconds(5)); } catch { /* best effort */ }
        _stop.Dispose();
        _signal.Dispose();
    }
}
