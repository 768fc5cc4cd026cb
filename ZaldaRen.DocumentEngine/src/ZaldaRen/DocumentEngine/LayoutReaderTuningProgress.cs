using System.Collections.Concurrent;
using System.Globalization;

namespace ZaldaRen.DocumentEngine;

/// <summary>Live state of reported runs, by job id.</summary>
internal static class LayoutReaderTuningProgress
{
    /// <summary>
    /// Ordinal comparison means job ids match only on exact characters, so ids differing in case or
    /// culture-equivalent forms are tracked as separate runs.
    /// </summary>
    private static readonly ConcurrentDictionary<string, LayoutReaderRunState> Running = new(StringComparer.Ordinal);

    /// <summary>Reported state, if that key is being reported.</summary>
    internal static LayoutReaderRunState? For(string jobId) =>
        Running.TryGetValue(jobId, out var state) ? state : null;

    /// <summary>Change the state, creating it at its first write.</summary>
    internal static LayoutReaderRunState Update(string jobId, Func<LayoutReaderRunState, LayoutReaderRunState> change)
    {
        // One timestamp per call, so a new state gets equal StartedAt and UpdatedAt, and both stay
        // comparable as round-trip ISO 8601 strings.
        var now = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture);
        // AddOrUpdate may run the change delegate more than once under contention, so change must
        // have no side effects; UpdatedAt is set after it, overriding any value it writes.
        return Running.AddOrUpdate(
            jobId,
            _ => change(new LayoutReaderRunState("checking", now, now, 0, 0, 0, 0, 0, 0, null)) with { UpdatedAt = now },
            (_, current) => change(current) with { UpdatedAt = now });
    }

    /// <summary>Record yielding to normal work.</summary>
    internal static LayoutReaderRunState Yielded(string jobId) => Update(jobId, state => state with
    {
        Phase = "waiting",
        Yields = state.Yields + 1,
        LastYieldAt = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture),
    });

    /// <summary>Drop the key's live state once the run has ended.</summary>
    internal static void Finished(string jobId) => Running.TryRemove(jobId, out _);
}
