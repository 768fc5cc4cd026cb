namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Gives held work back for another judgement once the confirmations for a job
/// have settled. Each confirmation stamps the job; the job is due once
/// <see cref="Quiet"/> has passed since the last one, once <see cref="MaxWait"/>
/// has passed since the first, or right away once <see cref="EveryConfirmations"/>
/// have piled up.
/// </summary>
internal sealed partial class HeldWorkRejudger : IDisposable
{
    /// <summary>Pause until the queue has been quiet for this long since the last confirmation.</summary>
    internal TimeSpan Quiet { get; init; } = TimeSpan.FromSeconds(1.5);

    /// <summary>Release at most this long after a job was first queued, even if confirmations keep arriving.</summary>
    internal TimeSpan MaxWait { get; init; } = TimeSpan.FromSeconds(6);

    /// <summary>Release right away once this many confirmations have piled up, so a long queue is not waited on in full.</summary>
    internal int EveryConfirmations { get; init; } = 5;

    /// <summary>How often the loop sweeps when nothing is due.</summary>
    internal TimeSpan Sweep { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Held work is rejudged unless the variable is set to exactly "0"; unset or any other value
    /// leaves it on.
    /// </summary>
    internal static bool Enabled =>
        Environment.GetEnvironmentVariable("ZALDAREN_REJUDGE_HELD_WORK") != "0";

    private readonly DocumentStore _store;
    private readonly Func<bool> _busy;

    /// <summary>One record per judging job: when it was first queued, when the last confirmation landed, and how many have piled up since.</summary>
    private readonly Dictionary<string, (DateTimeOffset First, DateTimeOffset Last, int Confirmations)> _pending =
        new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _signal = new(0);
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _loop;

    /// <summary>
    /// Called with what each judgement released, for the document host's tally.
    /// </summary>
    internal Action<string, int>? Passed { get; set; }

    internal HeldWorkRejudger(DocumentStore store, Func<bool> busy)
    {
        _store = store;
        _busy = busy;
        _loop = Task.Run(RunAsync);
    }

    /// <summary>
    /// Stamps a job with one more confirmation and wakes the loop.
    /// </summary>
    internal void Notify(string jobId)
    {
        if (string.IsNullOrWhiteSpace(jobId)) return;
        var now = DateTimeOffset.UtcNow;
        lock (_pending)
        {
            // A job stamped with MinValue as its first time starts a fresh record, so that value
            // never counts as a real first confirmation.
            _pending[jobId] = _pending.TryGetValue(jobId, out var seen) && seen.First != DateTimeOffset.MinValue
                ? (seen.First, now, seen.Confirmations + 1)
                : (now, now, 1);
        }

        // One release per confirmation, so the loop may wake several times for a burst and find
        // some of those wakes have nothing new.
        _signal.Release();
    }

    private DateTimeOffset Due((DateTimeOffset First, DateTimeOffset Last, int Confirmations) pending)
    {
        if (pending.First == DateTimeOffset.MinValue) return DateTimeOffset.MinValue;
        // With enough confirmations piled up the job is due at its last stamp, which is already
        // past, so it goes on the next sweep.
        if (pending.Confirmations >= EveryConfirmations) return pending.Last;
        // Quiet and MaxWait race: with the defaults, a job first seen at 0s and last at 5.5s is
        // due at 6s, not 7s.
        return new[] { pending.Last + Quiet, pending.First + MaxWait }.Min();
    }

    public void Dispose()
    {
        _stop.Cancel();
        // Waits at most five seconds for the loop, then disposes the token source and signal
        // regardless.
        try { _loop.Wait(TimeSpan.FromSeconds(5)); } catch { /* shutting down anyway */ }
        _stop.Dispose();
        _signal.Dispose();
    }
}
