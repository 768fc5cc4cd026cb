using Microsoft.Data.Sqlite;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

/// <summary>Persists documents and relations. Every answer is keyed by the input it
/// answers, so resubmitting an input replaces its own answer and never mutates another
/// document.</summary>
internal sealed partial class DocumentStore : IDisposable
{
    // The wave held while the dedication questions are answered. The first answer's
    // commit and the question that opens the pause; present only until every dedication
    // is answered.
    private sealed record HeldWaveCommit(ProcessResult Committed, int ConsumedSourceCount, ProcessResult Answer);

    // The relation-time view of the lesson regroup's three gates: lessons with an
    // assessment answer, source pages whose record no question is becoming for, and the
    // source behind each record the conversation has committed. Absent entirely when the
    // relation pass arrives without its wave context.
    private sealed class LessonGates(IReadOnlySet<int> answered, IReadOnlySet<string> untouchable, IReadOnlyDictionary<int, string> sources)
    {
        /// <summary>
        /// Kept private so callers test membership only through MayChange and never read the set
        /// directly.
        /// </summary>
        private readonly IReadOnlySet<string> untouchable = untouchable;
        public IReadOnlySet<int> Answered { get; } = answered;
        public IReadOnlyDictionary<int, string> Sources { get; } = sources;

        /// <summary>
        /// Membership is by document Id alone. A document whose Id is in the set may not change,
        /// and every other Id may, including an Id the set has never seen.
        /// </summary>
        public bool MayChange(DocumentResult document) => !untouchable.Contains(document.Id);
    }

    /// <summary>
    /// Pages keeps its list order as given; nothing here sorts it or removes duplicate pages.
    /// </summary>
    private sealed record LessonGrouping(string Id, IReadOnlyList<int> Pages);

    // The stored windows on either side of a source document, the edge-local conflict
    // and presence proof behind removing that document.
    private sealed record LessonRegion(IReadOnlyList<DocumentResult> Before, IReadOnlyList<DocumentResult> After);

    // One person confirmation, in roster order, persisted so a relaunch restores
    // what was recorded.
    private sealed record PersonConfirmation(string DocumentId, string BatchId);

    // One table-headed source as the person named it: what it teaches and what it
    // should pass, each ticked against the table read from the source itself.
    private sealed record CapabilityTableAnswer(string Target, bool TaughtRows, bool ChecksTable, string FailedJson, bool FailedByPerson)
    {
        /// <summary>Reads the stored failures again so a decision that keeps the stored
        /// read also surfaces the failure the stored read carries; when the fresh read
        /// passes, an error saying so is returned instead.</summary>
        public Exception? FreshFailure()
        {
            // The parse result is thrown away. Only whether it throws matters, so any parse side
            // effects are the only other output.
            try { ParseCapabilityTable(FailedJson, FailedByPerson); }
            catch (Exception ex) when (ex is not OutOfMemoryException and not OperationCanceledException) { return ex; }
            // Reached only when ParseCapabilityTable returns normally. The method therefore never
            // returns null, and a caller always gets some exception to surface.
            return new InvalidOperationException("A table answer that failed to read read without error.");
        }
    }

    // The capability-table choice unit one page travels as: its taught words and
    // checked fields, plus the per-field and per-word answers the person has
    // already given.
    private sealed record CapabilityPart(
        List<string> TaughtTypes, List<string> TaughtFields,
        List<(string Field, bool? Accuracy)> CheckedFields, List<bool?> CheckedTypes,
        List<CapabilityTableAnswer> TableAnswers);

    /// <summary>One case in storage order, with the stored window it
    /// would regroup beside.</summary>
    private sealed partial record CaseRow(long Row, string Id, string? Batch, string? Stored, bool Wanted, bool Unanswered);
}
