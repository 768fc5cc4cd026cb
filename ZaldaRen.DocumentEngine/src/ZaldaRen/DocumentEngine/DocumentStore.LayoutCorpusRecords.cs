/*
 * Declares the private records DocumentStore uses to read a layout corpus and plan field, table,
 * numeric and description maps, plus a signal that lets callers await layout publication outcomes.
 * Capture hands out the pending task, and Pulse completes it with an outcome after installing a
 * fresh source, so each waiter receives the first outcome pulsed after its capture.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Text.Json;
using Microsoft.Data.Sqlite;
namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    private sealed partial record LayoutFieldEvidence(
        string LayoutId,
        string FieldName,
        IReadOnlyList<(PageResult Page, string Layout, IReadOnlyList<int> Pages)> Examples);

    private sealed record LayoutMapPlan(
        IReadOnlyList<LayoutFieldMap> FieldMaps,
        ConfirmedTableTruthReplay TableTruth,
        IReadOnlyList<LayoutTableMapper.TableMap> TableMaps,
        IReadOnlyList<LayoutNumericTableMapper.NumericMap> NumericMaps,
        IReadOnlyList<LearnedDescriptionMap> DescriptionMaps);

    private sealed record LayoutCorpusRead(
        LedgerCursor Cursor,
        List<(string DocumentId, string Layout, PageResult Page, bool Verified, string Source)> Corpus,
        List<(string DocumentIdOrdinal, string StoredType, bool NoPages, string PageHex)> Entries,
        List<((long Ordinal, string DocumentId) Key, StoredCorpusPage? Value)> Stored,
        string CorpusKey);
    private readonly record struct StoredCorpusPage(
        string DocumentId,
        string StoredType,
        string TypeId,
        PageResult FirstPage,
        bool StoredVerified,
        string Source,
        byte[] FirstPageDigest);

    private sealed partial class LayoutPublicationSignal
    {
        public Task<LayoutPublicationOutcome> Capture()
        {
            lock (_gate) return _next.Task;
        }

        public void Pulse(LayoutPublicationOutcome outcome)
        {
            TaskCompletionSource<LayoutPublicationOutcome> toComplete;
            lock (_gate)
            {
                toComplete = _next;
                // Swapping before completing means any caller that captures from here on waits for
                // the next pulse instead of seeing this outcome.
                _next = NewSource();
            }
            // Completed outside the lock; RunContinuationsAsynchronously (set in NewSource) keeps
            // awaiting continuations off the pulsing thread.
            toComplete.TrySetResult(outcome);
        }

        private static TaskCompletionSource<LayoutPublicationOutcome> NewSource() =>
            new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>
    /// Source falls back to "operator" when the caller omits it.
    /// </summary>
    internal sealed record LayoutNameRow(
        string NameId,
        string Name,
        IReadOnlyList<string> Anchors,
        string NamedAt,
        string Source = "operator");
}
