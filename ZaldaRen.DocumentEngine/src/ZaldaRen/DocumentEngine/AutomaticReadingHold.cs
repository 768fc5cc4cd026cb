namespace ZaldaRen.DocumentEngine;

/// <summary>Keeps automatic reading (the not-read retries) from starting new work while held;
/// work already under way finishes.</summary>
internal sealed class AutomaticReadingHold
{
    private volatile bool _held;

    /// <summary>Whether automatic reading should wait.</summary>
    internal bool Held => _held;

    /// <summary>Changes whether automatic reading may start, and reports the state it is now in.</summary>
    internal AutomaticReadingHoldState Set(bool held)
    {
        _held = held;
        return new AutomaticReadingHoldState(held);
    }
}

/// <summary>Whether automatic reading is held.</summary>
internal sealed record AutomaticReadingHoldState(bool Held);
