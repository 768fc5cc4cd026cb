/*
 * Defines the data shapes for dedicated teaching: a result projection, a bundle of source pages
 * with their candidate, an immutable base snapshot, and a mutable state keyed by candidate and
 * location. The base computes eligible answers for a key lazily and caches them. The state tracks
 * observations, known, spent and used-page sets plus per-key versions. KeysOfView presents a
 * dictionary's keys as a live read-only set.
 */
using System.Buffers;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Positional record; HeldOnlyAsUncertain defaults to false, so construction sites can leave it
    /// out.
    /// </summary>
    internal sealed record TeachingProjection(
        bool Active,
        IReadOnlyList<FieldResult> Fields,
        string? RecognisedLayoutId,
        bool TableSuitable,
        IReadOnlyList<LineItemRow> LineItems,
        bool FieldTeachingRequested,
        bool TableTeachingRequested,
        bool BoundaryTeachingRequested,
        bool HeldOnlyAsUncertain = false);

    /// <summary>
    /// Each page carries its text, a size and a digest string, together with the candidate the
    /// pages belong to.
    /// </summary>
    internal sealed record SourcePagesPart(IReadOnlyList<(string Text, int Size, string Digest)> Pages, TeachingCandidate Candidate);

    private sealed record DedicatedTeachingBase(
        IReadOnlyDictionary<(string CandidateId, string Location), List<FieldValueExample>> Observations,
        IReadOnlySet<string> SourceIds,
        IReadOnlyDictionary<string, TeachingCandidate> Originals,
        IReadOnlyDictionary<(string DocumentId, string LayoutId), HashSet<string>> Known,
        IReadOnlyDictionary<(string DocumentId, string LayoutId), HashSet<string>> Spent,
        IReadOnlyDictionary<(string DocumentId, string LayoutId), HashSet<string>> UsedPages,
        Dictionary<(string CandidateId, string Location), IReadOnlyList<FieldValueExample>> EligibleCache)
    {
        /// <summary>
        /// Computes eligible answers on the first request for a key and stores them in
        /// EligibleCache, so later calls return the same list. A key with no observations is
        /// treated as an empty list, and its result is cached too.
        /// </summary>
        internal IReadOnlyList<FieldValueExample> Eligible((string CandidateId, string Location) key)
            => EligibleCache.TryGetValue(key, out var eligible)
                ? eligible
                : EligibleCache[key] = DedicatedFieldExperiment.EligibleAnswers(key.Location, Observations.GetValueOrDefault(key) ?? []);
    }

    /// <summary>
    /// Spent and SpentByKey must be supplied at construction. Every other collection starts empty
    /// and Pages starts at zero.
    /// </summary>
    private sealed class DedicatedTeachingState
    {
        public required string Spent { get; init; }
        public long Pages { get; set; }
        public Dictionary<(string CandidateId, string Location), long> Versions { get; } = [];
        public Dictionary<(string CandidateId, string Location), List<FieldValueExample>> Observations { get; } = [];
        public Dictionary<(string CandidateId, string Location), HashSet<string>> Known { get; } = [];
        public required Dictionary<(string CandidateId, string Location), HashSet<string>> SpentByKey { get; init; }
        public Dictionary<(string CandidateId, string Location), HashSet<string>> UsedPages { get; } = [];
        /// <summary>
        /// Groups (CandidateId, Location) keys under an ordinally compared string; KeysOfView
        /// exposes these outer keys.
        /// </summary>
        public Dictionary<string, HashSet<(string CandidateId, string Location)>> KeysOf { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, TeachingCandidate> Originals { get; } = new(StringComparer.Ordinal);
        public Dictionary<(string CandidateId, string Location), IReadOnlyList<FieldValueExample>> Eligible { get; } = [];
        /// <summary>
        /// Null until a base snapshot is assigned.
        /// </summary>
        public DedicatedTeachingBase? Basis { get; set; }
    }

    /// <summary>
    /// Wraps the dictionary rather than copying it, so later additions or removals show through.
    /// Contains and Overlaps use the dictionary's own comparer.
    /// </summary>
    private sealed class KeysOfView(Dictionary<string, HashSet<(string CandidateId, string Location)>> keysOf) : IReadOnlySet<string>
    {
        public int Count => keysOf.Count;
        public bool Contains(string item) => keysOf.ContainsKey(item);
        public IEnumerator<string> GetEnumerator() => keysOf.Keys.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        /// <summary>
        /// Each set comparison copies the current keys into a new ordinal HashSet on every call.
        /// </summary>
        public bool IsProperSubsetOf(IEnumerable<string> other) => keysOf.Keys.ToHashSet(StringComparer.Ordinal).IsProperSubsetOf(other);
        public bool IsProperSupersetOf(IEnumerable<string> other) => keysOf.Keys.ToHashSet(StringComparer.Ordinal).IsProperSupersetOf(other);
        public bool IsSubsetOf(IEnumerable<string> other) => keysOf.Keys.ToHashSet(StringComparer.Ordinal).IsSubsetOf(other);
        public bool IsSupersetOf(IEnumerable<string> other) => keysOf.Keys.ToHashSet(StringComparer.Ordinal).IsSupersetOf(other);
        /// <summary>
        /// Stops at the first match; an empty sequence gives false.
        /// </summary>
        public bool Overlaps(IEnumerable<string> other) => other.Any(keysOf.ContainsKey);
        public bool SetEquals(IEnumerable<string> other) => keysOf.Keys.ToHashSet(StringComparer.Ordinal).SetEquals(other);
    }

    private sealed partial record TableSourceRow(
        (string DocumentId, string LayoutId, long Generation) Order,
        TableSourceShape Shape);
}
