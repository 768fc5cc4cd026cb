using System.Collections.Concurrent;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// How often, and for how long, the system keeps asking the person to improve a document name when a suggestion
/// stays waiting without an answer.
///
/// A suggestion that stays waiting through a polling cycle is counted as silent, and the same unanswered question
/// is asked again only at a back-off, not as steady state; the whole episode is bounded by
/// <see cref="MaximumSilentAsks"/>.
///
/// Per suggestion, not a client-wide streak: that unanswered documents needing a name is normal and must not stop new
/// documents from being asked about, and a document the person did deal with — answered, or refused by name — settles
/// the entry, after which it is not asked about again.
/// </summary>
internal sealed class SuggestionNameUpgradeLedger
{
    /// <summary>
    /// Back-off between a silent cycle and the next request: one minute, then five, then fifteen, then nothing.
    /// </summary>
    private static readonly long[] WaitMilliseconds = [60_000, 300_000, 900_000];

    /// <summary>
    /// At most four unanswered requests end-to-end, and then nothing again for the life of the suggestion, because
    /// a document nobody needs named yet is not a reason to keep asking. This type never expires an entry itself.
    /// </summary>
    internal const int MaximumSilentAsks = 4;

    private readonly Func<long> _clock;
    private readonly ConcurrentDictionary<string, Entry> _entries;

    public SuggestionNameUpgradeLedger(Func<long>? clock = null)
    {
        // Defaults to TickCount64, which is monotonic, so changes to the wall clock cannot bring a
        // request due early or hold it back.
        _clock = clock ?? (static () => Environment.TickCount64);
        _entries = new ConcurrentDictionary<string, Entry>(StringComparer.Ordinal);
    }

    /// <summary>
    /// True on the first reading, and whenever a recorded wait has elapsed without an answer settling it, while
    /// fewer than <see cref="MaximumSilentAsks"/> requests went unanswered.
    /// </summary>
    internal bool IsDue(string suggestionId) =>
        !_entries.TryGetValue(suggestionId, out var entry)
        || (!entry.Settled && entry.SilentAsks < MaximumSilentAsks && _clock() >= entry.NextAskAt);

    /// <summary>The document is no longer unresolved: its entry is settled and it is not asked about again.</summary>
    internal void RecordSettled(string suggestionId) =>
        _entries[suggestionId] = new Entry(Settled: true, SilentAsks: 0, NextAskAt: 0);

    /// <summary>A cycle passed with the suggestion still waiting; returns its new count and whether it reached the limit.</summary>
    internal (int SilentAsks, bool DismissedByObjectiveTell) RecordSilent(string suggestionId)
    {
        var entry = _entries.AddOrUpdate(
            suggestionId,
            _ => new Entry(Settled: false, SilentAsks: 1, NextAskAt: _clock() + WaitMilliseconds[0]),
            (_, before) => before.Settled
                ? before
                : new Entry(
                    Settled: false,
                    SilentAsks: before.SilentAsks + 1,
                    NextAskAt: _clock() + WaitMilliseconds[Math.Min(before.SilentAsks, WaitMilliseconds.Length - 1)]));
        // Reports true from the fourth silent cycle on, and IsDue returns false for that id from
        // then on.
        return (entry.SilentAsks, !entry.Settled && entry.SilentAsks >= MaximumSilentAsks);
    }

    private sealed record Entry(bool Settled, int SilentAsks, long NextAskAt);
}
