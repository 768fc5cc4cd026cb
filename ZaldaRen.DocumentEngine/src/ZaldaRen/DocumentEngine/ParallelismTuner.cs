namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Keeps the parallelism profile settled for this machine: it says why the profile would be retuned,
/// gives way to operator work (any operator request cancels a run under way), and judges whether a
/// read request may come from a person at this computer.
/// </summary>
internal sealed class ParallelismTuner : IDisposable
{
    private readonly Func<bool> _yieldNow;
    private CancellationTokenSource _run = new();
    private int _cancelled;
    private int _disposed;

    internal ParallelismTuner(Func<bool> yieldNow) => _yieldNow = yieldNow;

    /// <summary>A person may be behind a read unless this computer shows nobody has touched it lately;
    /// where input cannot be seen, a read may always be a person's.</summary>
    internal static bool ReadMayBeAPerson() => !WorkstationCourtesy.NoOperatorHere
        && (WorkstationCourtesy.SinceLastInput() is not { } since || since < WorkstationCourtesy.PersonHereWithin);

    /// <summary>Why the active profile would be retuned on this machine, or null when it holds.</summary>
    internal static string? RetuneReason() => ParallelismProfileStore.Current.RetuneReason(
        MachineFingerprint.Detect(), ParallelismProfileStore.RuntimeIdentity(), DateTimeOffset.UtcNow);

    /// <summary>True while operator work is under way, so tuning waits.</summary>
    internal bool GivesWay => _yieldNow();

    /// <summary>How many runs operator work has cancelled.</summary>
    internal int Cancelled => Volatile.Read(ref _cancelled);

    /// <summary>The token a run goes by; it is cancelled when operator work arrives.</summary>
    internal CancellationToken RunToken => Volatile.Read(ref _run).Token;

    /// <summary>Stops a run under way; the next run starts with a fresh token.</summary>
    internal void Cancel()
    {
        if (Volatile.Read(ref _disposed) != 0) return;
        var ended = Interlocked.Exchange(ref _run, new CancellationTokenSource());
        Interlocked.Increment(ref _cancelled);
        ended.Cancel();
        ended.Dispose();
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _run.Cancel();
        _run.Dispose();
    }
}
