namespace ZaldaRen.DocumentEngine;

/// <summary>Keeps optional teaching work from consuming local recognition time.</summary>
internal sealed class BackgroundLearningHold
{
    private readonly object _gate = new();
    private bool _held;
    private int _running;

    /// <summary>Whether new teaching work should wait behind scan recognition.</summary>
    internal bool Held { get { lock (_gate) return _held; } }

    /// <summary>Changes whether new teaching work may start.</summary>
    internal BackgroundLearningHoldState Set(bool held)
    {
        lock (_gate)
        {
            _held = held;
            return new(_held, _running);
        }
    }

    /// <summary>Admits learning work only when no user scan is reading pixels.</summary>
    internal bool TryAdmit()
    {
        lock (_gate)
        {
            // Existing admitted work is not cancelled by a hold; only new work is refused, so
            // Running can stay above zero while held.
            if (_held) return false;
            _running++;
            return true;
        }
    }

    /// <summary>Marks already-admitted learning work complete.</summary>
    internal void Finished()
    {
        // Clamped at zero so an unmatched Finished call cannot drive the count negative.
        lock (_gate) { if (_running > 0) _running--; }
    }
}

/// <summary>Current teaching-admission state and active work count.</summary>
internal sealed record BackgroundLearningHoldState(bool Held, int Running);
