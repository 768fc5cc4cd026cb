using System.Collections.Concurrent;

namespace ZaldaRen.DocumentEngine;

// An experiment's working state and its reservation. Begin opens a window, and everything an experiment does
// between it and Clear - including its cached reads - belongs to that window and no other.
internal sealed class FrozenExperiment
{
    internal string? Key { get; private set; }
    internal string? Reservation { get; private set; }
    internal object? State { get; private set; }
    internal bool Sealed => Reservation is not null;

    internal bool Begin(string key)
    {
        // Only the same, already sealed experiment keeps its window; any other start clears the previous
        // reservation and cached reads first.
        if (Sealed && Key == key)
            return true;
        // Clearing before setting Key drops the old reservation, state and cached reads, so
        // nothing from the previous window leaks into this one.
        Clear();
        Key = key;
        return false;
    }

    /// <summary>
    /// Requires Begin first; sealing again on the same key overwrites the reservation and replaces
    /// State, passing null when none is given.
    /// </summary>
    internal void Seal(string reservation, object? state = null)
    {
        if (Key is null)
            throw new InvalidOperationException("An experiment must begin before it is sealed.");
        Reservation = reservation;
        State = state;
    }

    internal void Clear()
    {
        Key = null;
        Reservation = null;
        State = null;
        _reads.Clear();
        _window++;
    }

    // Identical reads inside ONE experiment window run once.
    internal async Task<T> ReadAsync<T>(string read, Func<CancellationToken, Task<T>> run, CancellationToken token)
    {
        // Checked before the cache is consulted: cancelling must not hand back the last result as if the work
        // had been done, and must not be remembered either - the next caller may carry a live token.
        token.ThrowIfCancellationRequested();
        // Without a window nothing is cached: every read runs its work.
        if (Key is null)
            return await run(token);
        // The cast assumes one read name always carries one result type within a window; a
        // different T under the same name throws.
        if (_reads.TryGetValue(read, out var cached))
            return (T)cached!;
        var window = _window;
        var result = await run(token);
        // A result that finishes after cancellation is not cached, so a later caller never
        // receives work done for a cancelled token.
        token.ThrowIfCancellationRequested();
        // A result whose window was cleared or replaced while it ran belongs to no current window.
        if (window == _window)
            _reads[read] = result;
        return result;
    }

    private readonly Dictionary<string, object?> _reads = new(StringComparer.Ordinal);
    private int _window;
}
