using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// What the engine decided to repair on its own at start-up, together with the
    /// journal's length when detection finished and the job settings it was decided with.
    /// </summary>
    private sealed partial record StartupRepairPlan
    {
        public long JournalAtStart { get; init; }

        public int Unchanged { get; init; }

        public bool Marks { get; init; }

        public Dictionary<string, string> JobSettings { get; init; }

        /// <summary>
        /// The order of these out parameters sets the order of positional deconstruction, so
        /// callers break if it changes.
        /// </summary>
        public void Deconstruct(
            out List<(string JobId, string DocumentId)> Repair,
            out Dictionary<string, HashSet<string>> Partial,
            out Dictionary<string, HashSet<string>> Answers,
            out long JournalAtStart,
            out int Unchanged,
            out bool Marks,
            out Dictionary<string, string> JobSettings)
        {
            Repair = this.Repair;
            Partial = this.Partial;
            Answers = this.Answers;
            JournalAtStart = this.JournalAtStart;
            Unchanged = this.Unchanged;
            Marks = this.Marks;
            JobSettings = this.JobSettings;
        }
    }

    // Repairs still to be made: everything, the listed jobs, or the listed documents
    // keyed by job.
    private sealed record PendingRepairs(
        bool Everything,
        HashSet<string>? Jobs,
        Dictionary<string, HashSet<string>>? Documents);

    /// <summary>
    /// A layout route's doubted candidate, carried for downstream reporting.
    /// <c>AskTexts</c> are the per-document questions inside the group, in document order.
    /// </summary>
    public sealed record DoubtedLayoutCandidate(
        string LayoutKey,
        string FiledType,
        IReadOnlyList<string> MemberDocumentIds,
        IReadOnlyList<string> AskTexts);

    /// <summary>
    /// Packed marks compare and hash by their word content, not by array identity.
    /// </summary>
    private sealed class PackedMembersComparer : IEqualityComparer<ulong[]>
    {
        public static readonly PackedMembersComparer Instance = new();

        public bool Equals(ulong[]? left, ulong[]? right) =>
            left.AsSpan().SequenceEqual(right);

        public int GetHashCode(ulong[] words)
        {
            var hash = new HashCode();
            // Words are hashed in order, so the same words in a different order usually hash
            // differently, matching the order-sensitive Equals.
            foreach (var word in words) hash.Add(word);
            return hash.ToHashCode();
        }
    }

    /// <summary>
    /// One confirmed value read from a document, as a row of the mining export.
    /// </summary>
    private sealed record MiningFieldRow(
        string VerifiedAt, string BatchId, string DocumentId, string FieldName, string Value);

    /// <summary>
    /// Everything one read set holds for the mining export: its confirmed values, its
    /// documents and its named stranger rows.
    /// </summary>
    private sealed record MiningPart(
        IReadOnlyList<MiningFieldRow> Fields,
        IReadOnlyList<(string JobId, DocumentResult Result)> Documents,
        IReadOnlyList<(long Rowid, NamedStrangerRow Row)> Strangers)
    {
        /// <summary>
        /// Entries that could not be read, each with the exception that said why.
        /// </summary>
        public IReadOnlyList<(string ExportName, JsonException Cause)> Unreadable { get; init; }
            = Array.Empty<(string, JsonException)>();
    }

    /// <summary>
    /// Holds the per-job mining lock until released; a null job takes no lock.
    /// </summary>
    private sealed class MiningTurn : IDisposable
    {
        private object? _held;

        public MiningTurn(DocumentStore store, string? jobId)
        {
            if (jobId == null)
            {
                return;
            }

            object gate;
            lock (store._miningTurns)
            {
                if (!store._miningTurns.TryGetValue(jobId, out gate))
                {
                    // The first turn for a job creates its gate, and later turns for that job
                    // reuse the same object.
                    store._miningTurns[jobId] = gate = new object();
                }
            }

            // The job's gate is entered outside the dictionary lock, so a caller waiting on one
            // job never holds up callers for other jobs.
            Monitor.Enter(gate);
            _held = gate;
        }

        /// <summary>
        /// Safe to call more than once, including on a turn that took no lock.
        /// </summary>
        public void Release()
        {
            var gate = _held;
            if (gate != null)
            {
                // The gate is cleared before it is exited, so a second Release or Dispose does
                // nothing and does not exit the monitor twice.
                _held = null;
                // Monitor requires the exit to happen on the thread that entered, so a turn must
                // be released on the thread that created it.
                Monitor.Exit(gate);
            }
        }

        public void Dispose() => Release();
    }

    internal sealed class SuggestionSnapshotHandle
    {
        internal required object Snapshot { get; init; }
    }

    /// <summary>
    /// One rules-table row to restore for a document, with its arithmetic values and
    /// whether that arithmetic was validated.
    /// </summary>
    private sealed partial record RuleRowRestore(
        string BatchId, string DocumentId, int RowNumber,
        decimal? Quantity, decimal? UnitPrice, decimal? Amount, bool ArithmeticValidated);
}
