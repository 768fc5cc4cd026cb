using System.Collections.Concurrent;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Admits the first five failures under one key in any ten-minute window, every one of them
/// logged with its own message; repeats beyond that are only counted, and the count rides on
/// the next line that is admitted under that key.
/// </summary>
internal sealed class EngineFailureLimiter
{
    // Beyond this many keys, every new key shares one window.
    private const int MaximumKeys = 512;
    private sealed class Window { internal long Started; internal int Admitted; internal int Unlogged; }

    private readonly int _perWindow;
    private readonly long _windowMilliseconds;
    private readonly Func<long> _clock;
    private readonly ConcurrentDictionary<string, Window> _windows;

    public EngineFailureLimiter(int perWindow = 5, long windowMilliseconds = 600_000, Func<long>? clock = null)
    {
        _perWindow = perWindow;
        _windowMilliseconds = windowMilliseconds;
        _clock = clock ?? (() => Environment.TickCount64);
        _windows = new ConcurrentDictionary<string, Window>(StringComparer.Ordinal);
    }

    /// <summary>
    /// False for a repeat inside a window that is already full; <paramref name="unlogged"/>
    /// then rides on the next line that is logged.
    /// </summary>
    internal bool Admit(string key, out int unlogged)
    {
        unlogged = 0;
        // Once the table holds this many keys, any unseen key is folded into "(other)", so the
        // table stops growing; the check and the add are not atomic, so concurrent callers can
        // push it slightly past the cap.
        if (!_windows.ContainsKey(key) && _windows.Count >= MaximumKeys) key = "(other)";
        var window = _windows.GetOrAdd(key, _ => new Window { Started = _clock() });
        lock (window)
        {
            var now = _clock();
            // A window restarts only when a call arrives after it has run out; with the defaults,
            // five calls at 0 ms and a sixth at 600,000 ms admit the sixth as the first of a fresh
            // window.
            if (now - window.Started >= _windowMilliseconds)
            {
                window.Started = now;
                window.Admitted = 0;
            }
            if (window.Admitted >= _perWindow)
            {
                // Saturates instead of wrapping, so the count can never turn negative.
                if (window.Unlogged < int.MaxValue) window.Unlogged++;
                return false;
            }
            window.Admitted++;
            // The count of suppressed repeats is handed back once and then cleared, so each one is
            // reported a single time.
            unlogged = window.Unlogged;
            window.Unlogged = 0;
            return true;
        }
    }
}
