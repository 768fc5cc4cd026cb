namespace ZaldaRen.DocumentEngine;

/// <summary>One GPU lane's sequential hold and a monotonic retest moment.</summary>
internal sealed class TableCardLaneState(TableCardLane lane, SupplementalEvidenceClient client)
{
    private int _busy;
    private int _failures;
    private long _retestAtTicks;
    internal TableCardLane Lane { get; } = lane;
    internal SupplementalEvidenceClient Client { get; } = client;

    /// <summary>Starts only when the lane is warm and safely idle.</summary>
    internal bool TryTake(DateTimeOffset now)
    {
        // A retest moment still in the future refuses the lane before the busy flag is touched, so
        // a backed-off lane is never marked busy.
        if (now.UtcTicks < Interlocked.Read(in _retestAtTicks)) return false;
        // Only the caller that flips 0 to 1 owns the lane; concurrent callers see 1 and get false.
        return Interlocked.CompareExchange(ref _busy, 1, 0) == 0;
    }

    /// <summary>Reserves an idle lane before its capacity is established.</summary>
    internal bool TryHold() => Interlocked.CompareExchange(ref _busy, 1, 0) == 0;

    /// <summary>Frees the sequential lane after its single attempted batch.</summary>
    internal void Release() => Volatile.Write(ref _busy, 0);

    /// <summary>Proves capacity, so no accidental crosstalk delays healthy work.</summary>
    internal void Answered() => Interlocked.Exchange(ref _failures, 0);

    /// <summary>Backs off a faulted lane without reporting upstream blindness.</summary>
    internal TimeSpan Faulted(DateTimeOffset now)
    {
        // The failure count grows with each fault until Answered resets it, so the delay is chosen
        // from the consecutive-fault count.
        var delay = TableCardLanes.RetestDelay(Interlocked.Increment(ref _failures));
        // Stored as UTC ticks so TryTake compares moments regardless of the offset each caller
        // passes.
        Interlocked.Exchange(ref _retestAtTicks, (now + delay).UtcTicks);
        return delay;
    }
}
