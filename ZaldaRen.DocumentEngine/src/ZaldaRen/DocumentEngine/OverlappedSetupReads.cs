namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Setup's own reads that run beside a type design's reading.
///
/// Each read starts on the thread pool. It is charged to a shared lane count and watches one
/// stop token, which is linked to the caller's token. Setup can wait for every read started so
/// far. Disposing without that wait cancels the reads that have not finished and waits a
/// bounded time for them. It then reports each read's failure and logs how many were still
/// running. The lanes and the token are released only once every read has finished.
/// </summary>
internal sealed class OverlappedSetupReads : IAsyncDisposable
{
    private readonly SemaphoreSlim _lanes;
    private readonly CancellationTokenSource _stop;
    private readonly TimeSpan _stopWithin;
    private readonly List<Task> _started = new();
    private bool _joined;

    internal OverlappedSetupReads(
        int lanes,
        CancellationToken cancellationToken,
        TimeSpan? stopWithin = null)
    {
        // A lane count below one would let no read ever start, so it is raised to one.
        _lanes = new SemaphoreSlim(Math.Max(1, lanes));
        // Cancelling the caller's token stops every read too, while dispose can cancel the reads
        // without touching the caller's token.
        _stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _stopWithin = stopWithin ?? TimeSpan.FromSeconds(30);
    }

    /// <summary>The number of reads started so far.</summary>
    internal int Count
    {
        get
        {
            lock (_started)
            {
                return _started.Count;
            }
        }
    }

    /// <summary>
    /// Start one read for a sample, charged to the shared lane count. The wait for a lane
    /// checks the stop token, so a read held back by the cap never starts once dispose has
    /// cancelled.
    /// </summary>
    internal void Start(Func<CancellationToken, Task> read)
    {
        var token = _stop.Token;
        lock (_started)
        {
            // The token passed to Task.Run means a read whose stop token is already cancelled
            // never runs, and its task ends cancelled.
            _started.Add(Task.Run(async () =>
            {
                // A read cancelled while it waits for a lane never took one, so the release below
                // is reached only after a lane was taken.
                await _lanes.WaitAsync(token);
                try
                {
                    await read(token);
                }
                finally
                {
                    _lanes.Release();
                }
            }, token));
        }
    }

    /// <summary>
    /// Wait until every read started so far has finished. The wait has no time limit and
    /// cancels nothing.
    /// </summary>
    internal async Task WhenAllAsync()
    {
        Task[] snapshot;
        lock (_started)
        {
            snapshot = _started.ToArray();
        }

        await Task.WhenAll(snapshot);
        // This is set only when every read completed without a fault or cancellation, since a
        // failed WhenAll throws before this line.
        _joined = true;
    }

    /// <summary>Cancel the reads that have not finished, and wait for them for a bounded time.</summary>
    public async ValueTask DisposeAsync()
    {
        Task[] snapshot;
        lock (_started)
        {
            snapshot = _started.ToArray();
        }

        // After a full join nothing is still running, so the lanes and the token can be released
        // at once.
        var finished = _joined;
        if (!_joined)
        {
            try
            {
                _stop.Cancel();
            }
            catch
            {
                // A cancel callback that throws must not stop the bounded wait below.
            }

            // Reads started after the snapshot are neither awaited nor reported here.
            var all = Task.WhenAll(snapshot);
            try
            {
                await all.WaitAsync(_stopWithin);
            }
            catch
            {
                // A timeout or a failed read: both are handled below.
            }

            // A read that faulted still counts as finished, so only reads still running keep the
            // lanes and the token alive.
            finished = all.IsCompleted;
            foreach (var read in snapshot)
            {
                // A finished read is reported now. A read still running is reported when it ends.
                if (read.IsCompleted)
                {
                    Report(read);
                }
                else
                {
                    // The discard is deliberate, since the continuation only reports and nothing
                    // awaits it.
                    _ = read.ContinueWith(
                        static done => Report(done),
                        CancellationToken.None,
                        TaskContinuationOptions.ExecuteSynchronously,
                        TaskScheduler.Default);
                }
            }

            if (!finished)
            {
                EngineLog.Write(
                    $"{snapshot.Count(read => !read.IsCompleted)} of {snapshot.Length} "
                    + $"setup read(s) started beside a type design had not stopped "
                    + $"{_stopWithin} after setup left them.");
            }

            // A read's failure is recorded but never passed to the caller. Cancellation is not
            // reported.
            static void Report(Task read)
            {
                var cause = read.Exception?.GetBaseException();
                if (cause is not null and not OperationCanceledException)
                {
                    EngineFailureLog.Handled(EngineFailureSite.OverlappedSetupRead, cause);
                }
            }
        }

        // Reads still running keep the lanes and the token, so neither is disposed here.
        if (!finished)
        {
            // The lanes and the token are never disposed in this case, because a running read may
            // still release a lane or watch the token.
            return;
        }

        _lanes.Dispose();
        _stop.Dispose();
    }
}
