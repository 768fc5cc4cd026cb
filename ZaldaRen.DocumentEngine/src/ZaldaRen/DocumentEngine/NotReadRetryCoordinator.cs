namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Reads again, in the background, the documents of each job's latest batch that were left not
/// read. A pass runs when woken (the store asks for an automatic read) or when idle; it gives way
/// to operator work and while automatic reading is held, and a job whose reread fails waits
/// longer before the next try.
/// </summary>
internal sealed class NotReadRetryCoordinator : IDisposable
{
    private static readonly TimeSpan Idle = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan FirstDelay = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan LongestDelay = TimeSpan.FromMinutes(30);

    private readonly DocumentStore _store;
    private readonly Func<string, string, string[], IReadOnlyList<DocumentTypeSchema>, CancellationToken, Task<ProcessResult>> _reread;
    private readonly Func<bool> _operatorWorkActive;
    private readonly Func<DateTimeOffset> _clock;
    private readonly Func<CancellationToken, Task>? _fieldReaderReady;
    private readonly Action<Exception>? _processReplacementRequired;
    private readonly Func<bool> _held;
    private readonly Dictionary<string, (int Failures, DateTimeOffset NotBefore)> _backoff = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _signal = new(0);
    private readonly CancellationTokenSource _stopping = new();
    private readonly Task _worker;
    private int _disposed;

    internal NotReadRetryCoordinator(DocumentStore store,
        Func<string, string, string[], IReadOnlyList<DocumentTypeSchema>, CancellationToken, Task<ProcessResult>> reread,
        Func<bool> operatorWorkActive, Func<DateTimeOffset>? clock = null,
        Func<CancellationToken, Task>? fieldReaderReady = null,
        Action<Exception>? processReplacementRequired = null, Func<bool>? held = null)
    {
        _store = store;
        _reread = reread;
        _operatorWorkActive = operatorWorkActive;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        _fieldReaderReady = fieldReaderReady;
        _processReplacementRequired = processReplacementRequired;
        _held = held ?? (() => false);
        _worker = Task.Run(RunAsync);
    }

    /// <summary>The wait after <paramref name="failures"/> failures in a row: doubling from 30 seconds,
    /// at most 30 minutes; none before the first failure.</summary>
    internal static TimeSpan DelayAfter(int failures) => failures <= 0
        ? TimeSpan.Zero
        : TimeSpan.FromTicks(Math.Min(LongestDelay.Ticks, FirstDelay.Ticks << Math.Min(failures - 1, 16)));

    /// <summary>Asks for a pass soon; after Dispose the wake is dropped.</summary>
    internal void Wake()
    {
        if (Volatile.Read(ref _disposed) == 0)
            _signal.Release();
    }

    private bool GivesWay() => _operatorWorkActive() || _held();

    private async Task RunAsync()
    {
        var stopping = _stopping.Token;
        try
        {
            while (true)
            {
                await _signal.WaitAsync(Idle, stopping);
                await PassAsync(stopping);
            }
        }
        catch (OperationCanceledException) when (stopping.IsCancellationRequested)
        {
        }
    }

    /// <summary>One pass over every job: the not-read documents of its latest batch are read again
    /// under the job's active types.</summary>
    internal async Task PassAsync(CancellationToken stopping)
    {
        if (GivesWay())
            return;
        IReadOnlyList<JobDefinition> jobs;
        try
        {
            jobs = _store.ListJobs();
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            EngineLog.Write($"Automatic reading pass declined after {EngineLogTerm.Kind(error)}; the next pass retries.");
            return;
        }
        foreach (var job in jobs)
        {
            if (GivesWay())
                return;
            if (_backoff.TryGetValue(job.Id, out var wait) && _clock() < wait.NotBefore)
                continue;
            var types = job.DocumentTypes.Where(type => type.Status == "active")
                .Select(DocumentStore.ToDocumentTypeSchema).ToArray();
            var batch = types.Length == 0 ? null : _store.GetLatestBatch(job.Id);
            var ids = batch?.Documents.Where(EngineRequestRouter.IsNotRead).Select(document => document.Id).ToArray();
            if (batch is null || ids is not { Length: > 0 })
                continue;
            try
            {
                if (_fieldReaderReady is not null)
                    await _fieldReaderReady(stopping);
                await _reread(job.Id, batch.BatchId, ids, types, stopping);
                _backoff.Remove(job.Id);
            }
            catch (OperationCanceledException) when (stopping.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception error)
            {
                var failures = wait.Failures + 1;
                _backoff[job.Id] = (failures, _clock() + DelayAfter(failures));
                EngineLog.Write($"Automatic reading of {ids.Length} not-read document(s) stopped after "
                    + $"{EngineLogTerm.Kind(error)}; it tries again in {(int)Math.Ceiling(DelayAfter(failures).TotalMinutes)} minute(s).");
                // A failure that only a fresh engine process can clear asks for one.
                if (EngineRestartPolicy.ReplacementFailureIn(error) is { } replacement)
                {
                    EngineFailureLog.BackgroundResourceHandoff("not-read-retry", replacement);
                    _processReplacementRequired?.Invoke(replacement);
                }
            }
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        _stopping.Cancel();
        try
        {
            _worker.Wait(TimeSpan.FromSeconds(10));
        }
        catch (AggregateException)
        {
        }
        _stopping.Dispose();
        _signal.Dispose();
    }
}
