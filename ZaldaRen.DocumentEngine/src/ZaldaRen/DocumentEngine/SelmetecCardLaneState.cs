namespace ZaldaRen.DocumentEngine;

/// <summary>
/// One layout field reader lane on a graphics card: its sequential hold, the moment a faulted
/// lane is retested, and the moment a lane refused VRAM may try again.
/// </summary>
internal sealed class SelmetecCardLaneState(TableCardLane lane, LayoutFieldReaderClient client)
{
    private int _busy;
    private int _failures;
    private long _retestAtTicks;
    private long _restUntilTicks;
    internal TableCardLane Lane { get; } = lane;
    internal LayoutFieldReaderClient Client { get; } = client;

    /// <summary>True while a read holds the lane.</summary>
    internal bool Busy => Volatile.Read(ref _busy) == 1;

    /// <summary>True while a faulted lane waits for its retest moment.</summary>
    internal bool FaultResting(DateTimeOffset now) => now.UtcTicks < Interlocked.Read(ref _retestAtTicks);

    /// <summary>True when the lane is free, neither faulted nor resting after a refusal.</summary>
    internal bool CanTake(DateTimeOffset now) =>
        !Busy && !FaultResting(now) && now.UtcTicks >= Interlocked.Read(ref _restUntilTicks);

    /// <summary>Holds the lane when it can be taken now.</summary>
    internal bool TryTake(DateTimeOffset now) => CanTake(now) && TryHold();

    /// <summary>Reserves an idle lane whatever its rest.</summary>
    internal bool TryHold() => Interlocked.CompareExchange(ref _busy, 1, 0) == 0;

    /// <summary>Frees the lane after its read.</summary>
    internal void Release() => Volatile.Write(ref _busy, 0);

    /// <summary>Keeps the lane out of reads until the given moment (refused VRAM, not at fault).</summary>
    internal void Rest(DateTimeOffset until) => Interlocked.Exchange(ref _restUntilTicks, until.UtcTicks);

    /// <summary>A read answered: the fault count starts again.</summary>
    internal void Answered() => Interlocked.Exchange(ref _failures, 0);

    /// <summary>Backs a faulted lane off by its consecutive faults; returns the wait.</summary>
    internal TimeSpan Faulted(DateTimeOffset now)
    {
        var delay = TableCardLanes.RetestDelay(Interlocked.Increment(ref _failures));
        Interlocked.Exchange(ref _retestAtTicks, (now + delay).UtcTicks);
        return delay;
    }
}
