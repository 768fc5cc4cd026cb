using System.Collections.ObjectModel;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore
{
    /// <summary>A per-document map handed out by DeriveKept: the parts, the revision they were
    /// derived at, and the kept steps (from revision, to revision, changed documents) that led there.</summary>
    internal sealed record DocumentParts<T>(
        Dictionary<string, T> Parts, long Revision, IReadOnlyList<(long From, long To, IReadOnlySet<string> Changed)>? History)
    {
        /// <summary>The documents changed since <paramref name="revision"/>; null when the kept
        /// history cannot tell, so the caller must rebuild whole.</summary>
        internal IReadOnlySet<string>? ChangedSince(long revision)
        {
            if (revision == Revision)
                return new HashSet<string>(StringComparer.Ordinal);
            if (History is null)
                return null;
            var changed = new HashSet<string>(StringComparer.Ordinal);
            var at = revision;
            foreach (var step in History)
            {
                if (step.From != at)
                    continue;
                changed.UnionWith(step.Changed);
                at = step.To;
            }
            return at == Revision ? changed : null;
        }
    }

    /// <summary>One kept derivation of a job: the map by document, the ledger cursor and the
    /// context it was built under, and its recent history of patches.</summary>
    private sealed class DocumentDerivation
    {
        public required string Context { get; init; }
        public LedgerCursor Cursor { get; set; }
        public long Revision { get; set; }
        public required object ByDocument { get; init; }
        public IReadOnlyCollection<string>? Sources { get; init; }
        public bool RowMoves { get; init; }
        public List<(long From, long To, IReadOnlySet<string> Changed)> History { get; } = [];
    }

    private sealed class ReadOnlyArray<T>(T[] items) : ReadOnlyCollection<T>(items);

    /// <summary>Whether the store's committed ledger has moved past <paramref name="cursor"/>.</summary>
    private bool StoreCursorChangedSince(LedgerCursor cursor)
    {
        using var probe = OpenReadSnapshotConnection("ledger-cursor");
        return CurrentLedgerCursor(probe, null!) != cursor;
    }
}
