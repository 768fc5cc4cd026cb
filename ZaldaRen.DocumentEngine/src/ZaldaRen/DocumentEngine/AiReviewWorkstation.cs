namespace ZaldaRen.DocumentEngine;

// Whether this workstation can run the AI reviewer.
internal static class AiReviewWorkstation
{
    internal const string RefusedReason = "This computer has no graphics card strong enough for Autopilot's closer look, so documents go out as soon as they're read.";

    private static readonly AsyncLocal<Func<bool>?> Scoped = new();
    private static Func<bool> _reviewerHere = Capable;
    private static volatile bool _reviewerSeen;
    private static Func<bool> _reviewerStillPossible = () => true;

    // Once the reviewer has been seen, it still counts as here while it may
    // still be possible. The scoped override wins over both.
    internal static bool ReviewerHere()
    {
        // A scoped override from Scope always wins and skips the seen flag entirely, so tests
        // cannot mark the real reviewer as seen.
        if (Scoped.Value is { } here) return here();
        var reachable = _reviewerHere();
        if (reachable) _reviewerSeen = true;
        // Once the reviewer has answered, a later miss still counts as here while the installed
        // check holds, so one dropped call does not switch the mode.
        return reachable || (_reviewerSeen && _reviewerStillPossible());
    }
    internal static IDisposable Scope(Func<bool> here)
    {
        var before = Scoped.Value;
        Scoped.Value = here;
        // Disposing restores the value that was there before, so nested scopes unwind in order;
        // Restore runs this at most once.
        return new Restore(() => Scoped.Value = before);
    }

    internal static void UseReviewer(Func<bool> here, Func<bool> installed)
    {
        _reviewerHere = here;
        _reviewerStillPossible = installed;
        // A new reviewer starts unseen, so the fallback to the installed check only applies after
        // this reviewer has itself answered.
        _reviewerSeen = false;
    }

    // Keeps one answer for a while; a question that throws answers false.
    internal static Func<bool> KeptForAMinute(Func<bool> ask)
    {
        (bool Value, DateTimeOffset At)? kept = null;
        var gate = new object();
        return () =>
        {
            lock (gate)
            {
                var now = DateTimeOffset.UtcNow;
                // Within a minute the kept answer is returned without asking again, and that
                // includes a false that came from an exception.
                if (kept is { } held && now - held.At < Fresh) return held.Value;
                bool value;
                try { value = ask(); } catch { value = false; }
                kept = (value, now);
                return value;
            }
        };
    }

    internal static bool Capable()
        => CardCapable() || ProcessorReviewer.Chosen();

    // Whether a graphics card here can carry the reviewer, asked at most once
    // per freshness window.
    internal static bool CardCapable()
    {
        lock (Gate)
        {
            // This shares the one-minute window with the static cache below, so every caller sees
            // the same answer until it expires.
            if (_last is { } held && DateTimeOffset.UtcNow - held.At < Fresh) return held.Value;
            bool value;
            try
            {
                // If every card is disallowed the adapters are never detected, and any exception
                // counts as not capable.
                value = !GraphicsPlacement.EveryCardDisallowed()
                    && WorkstationHealthCheck.AiReviewCapable(GraphicsAdapters.Detect(false));
            }
            catch { value = false; }
            _last = (value, DateTimeOffset.UtcNow);
            return value;
        }
    }

    // "ai-reviewed" and "straight-through" follow what the workstation can do;
    // any other mode is kept as asked.
    internal static string EffectiveMode(string mode, bool capable)
    {
        // Only these two modes are adjusted; an unknown mode passes through unchanged, even when
        // the workstation is not capable.
        if (mode is not ("ai-reviewed" or "straight-through")) return mode;
        return capable ? "ai-reviewed" : "straight-through";
    }

    // How long one answer about the workstation holds before it is read again.
    private static readonly TimeSpan Fresh = TimeSpan.FromMinutes(1);
    private static readonly object Gate = new();
    private static (bool Value, DateTimeOffset At)? _last;

    private sealed class Restore(Action restore) : IDisposable
    {
        private int _done;
        public void Dispose()
        { if (Interlocked.Exchange(ref _done, 1) == 0) restore(); }
    }
}
