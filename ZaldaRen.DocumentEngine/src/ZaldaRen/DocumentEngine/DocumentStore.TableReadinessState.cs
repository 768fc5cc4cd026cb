namespace ZaldaRen.DocumentEngine;

// One job's document store. The job's configuration snapshot is copied into
// its own self-contained SQLite database beside the working directory, and the
// whole session stands on that database alone: configuration it doesn't hold
// can't be reached by the scan, learning, or correction. The snapshot is
// taken once, at the job's first ingest; after it the database is the source
// of truth, so the original working directory is only ever read to draw that
// snapshot. Nothing is removed when the working directory is gone.
//
// Outputs and source PDFs stay in the working directory; only their paths are
// recorded here, as plain text with forward slashes.
// One SQLite connection, so the committing worker serialises every call
// against the captured DataHandler's reads on the calling thread.
internal sealed partial class DocumentStore : IDisposable
{
    // A table source's condition, and the key it's filed under. Every member
    // of a source carries the same condition: what the key says, as any release
    // reader who never sees the database would say it. The key's own suffix,
    // the position apart, is how its member is told from its sibling across
    // pages; it says nothing about whether the source is withdrawn.
    private sealed partial record TableSourceRow;

    // The batch-wide decision each gated table phase stands on, made once per
    // snapshot. Grouped by shape set with the same comparer that files a
    // source (ordinal over the shapes' own order); a source has equal shapes
    // for the same key under any type, so the set decides the group.
    private sealed class TableReadiness
    {
        /// <summary>
        /// Keyed by source key; Duplicates holds keys that must be handled apart from the
        /// single-shape sources.
        /// </summary>
        public required Dictionary<string, TableSourceShape> Sources { get; init; }
        public required HashSet<string> Duplicates { get; init; }
        public required IReadOnlyList<TableCohort> Cohorts { get; init; }
        // Each table source's extracted draft pages, joined with its model's
        // recorded pages, and the pages each used model actually chose.
        public required IReadOnlyDictionary<string, SourcePagesPart> Pages { get; init; }
        /// <summary>
        /// Called per key at use time, not precomputed, so its result reflects the pages as they
        /// are when the phase asks.
        /// </summary>
        public required Func<string, HashSet<string>> UsedPages { get; init; }
    }

    private sealed class TableReadinessState
    {
        /// <summary>
        /// The three counters are settable and start at zero; the two strings and the layout list
        /// are required, so every state must be built with them set, even when they are null.
        /// </summary>
        public long Truth { get; set; }
        public long Sources { get; set; }
        public long Pages { get; set; }
        // Present while a key shares its shapes with other imported layouts:
        // the one thing a direct certification can still deny.
        public required string? Fixed { get; init; }
        /// <summary>
        /// Unlike Fixed, this can change after construction.
        /// </summary>
        public required string? Withdrawn { get; set; }
        public required IReadOnlyList<LayoutSnapshotEntry> Layouts { get; init; }
        /// <summary>
        /// Null until a readiness decision has been made for this state.
        /// </summary>
        public TableReadiness? Basis { get; set; }
        /// <summary>
        /// Filed with an ordinal comparer, so layout keys that differ only in case are kept as
        /// separate entries.
        /// </summary>
        public Dictionary<string, TableCohort> ByLayout { get; } =
            new(StringComparer.Ordinal);
        // Layouts per key, inside each condition group: the member's page set
        // comes from here, never from anything it contains.
        public Dictionary<string, List<LayoutSnapshotEntry>> LayoutsOf { get; } =
            new(StringComparer.Ordinal);
        // Per model, per layout: how many extracted tables that model has on
        // it. Nothing flows if the set was split any other way.
        public Dictionary<string, Dictionary<string, int>> PageCounts { get; } =
            new(StringComparer.OrdinalIgnoreCase);
        // A layout's extracted pages, read once.
        public Dictionary<string, IReadOnlyList<string>> CountedPages { get; } =
            new(StringComparer.Ordinal);
        // Pages each model's certified examples actually use, per key shared
        // with another layout: the provenance cap. Null where no model
        // certified an example on that key.
        public Dictionary<string, HashSet<string>?> UsedPages { get; } =
            new(StringComparer.OrdinalIgnoreCase);
    }

    // A plain document observation, as the engine sees it.
    private sealed record SkeletonPart(
        long Position, DocumentResult Skeleton, byte[] Shape, long PageCount);
    // What a working directory's database goes toward.
    private sealed record CarriedLearning(int Layouts, int FieldMaps, int TableMaps,
        int NumericMaps);

    // A restored job's single training-set provenance fact.
    private sealed record RestoredProvenance(
        string Identity, string SourceKey,
        IReadOnlyList<JobTrainingSetOrigin> Origins);
    // A backup's settled territory, per document: type, keys, and arriving
    // and scanned files in original order; collation recounts the rest.
    private sealed record ImportedRow(string State, string Document, string Batch, bool Saved);
    // Built once, at the start of matching, from the routing-relevant settled
    // outcomes of the open questions. A set present in every available
    // container certifies the route for the match, without reading any BLOB.
    internal sealed record CapabilityRouteProof(
        IReadOnlySet<string> Types, IReadOnlySet<string> Fields,
        bool PageBreaks, string Key)
    {
        /// <summary>
        /// An empty type never matches, even if the set holds an empty entry, so an untyped
        /// document gets no route proof.
        /// </summary>
        public bool Type(string type) => type != "" && Types.Contains(type);
        /// <summary>
        /// Same empty-type rule as Type; the field name itself is not checked for empty.
        /// </summary>
        public bool Field(string type, string field) =>
            type != "" && Fields.Contains(FieldKey(type, field));

        /// <summary>
        /// Keys are upper-cased with the invariant culture, so lookups ignore case in a
        /// culture-independent way; "Invoice" and "Total" give "INVOICE / TOTAL". Both the built
        /// set and every lookup must go through this method or they stop agreeing.
        /// </summary>
        internal static string FieldKey(string type, string field) =>
            (type + " / " + field).ToUpperInvariant();
    }

    internal sealed partial record InterruptedLearning(
        string JobId, string SessionId, bool Settled, LearningResume? Resume);
}
