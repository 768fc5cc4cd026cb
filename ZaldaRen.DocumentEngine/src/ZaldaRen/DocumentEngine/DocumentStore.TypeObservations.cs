/*
 * Backfills document-type observations in slices without overwriting newer live changes, and holds
 * small predicate objects used by related repair paths. Each slice drops documents that live
 * writes touched since the recorded journal head. It indexes the rest in one transaction and
 * records its own journal range, so its own writes are not later mistaken for live changes.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore
{
    private sealed class TypeObservationBackfill
    {
        public Dictionary<string, string>? stored; public DocumentStore? store; public long head; public List<(long First, long Last)>? own; public string? jobId; public ProcessResult result = null!; public Func<DocumentResult, (string JobId, string DocumentId)>? toKey;

        /// <summary>
        /// True when no feature JSON is stored for the document or the stored JSON differs from a
        /// fresh build.
        /// </summary>
        internal bool FeaturesChanged(DocumentResult document) => !stored!.TryGetValue(document.Id, out var phrase) || phrase != DocumentTypeSuggestionEngine.BuildFeaturesJson(document, store!._json);

        internal (string, string) KeyOf(DocumentResult document) => (jobId!, document.Id);
    }
    private sealed class TypeObservationSlice { public DocumentResult[] slice = null!; public bool gone; public TypeObservationBackfill? backfill; internal void IndexCurrentSlice()
        {
            // The journal head is read before writing, so the recorded own range covers this
            // slice's writes.
            var after = backfill!.store!.LedgerJournalHead();
            var touched = backfill!.store!.TouchedSince(backfill!.head, backfill.own!, false);
            // If live changes touched everything or this whole job, nothing in the slice is
            // indexed; otherwise only the untouched documents remain.
            var current = touched.Everything || touched.Jobs.Contains(backfill.jobId!) ? [] : slice.Where(document => !touched.Keys.Contains(ReplayKey(backfill!.jobId!, document.Id))).ToList();
            // Skipped documents are added, under a lock, to the store's left-to-live set when that
            // set exists.
            if (current.Count < slice.Length)
            { var leftToLive = backfill!.store!._startupLeftToLive; if (leftToLive != null) lock (leftToLive) leftToLive.UnionWith(slice.Where(document => !current.Contains(document)).Select(document => (backfill.jobId!, document.Id))); EngineLog.Write($"Store deferred startup phase=type-observations left {slice.Length - current.Count} documents to newer live changes"); }
            if (current.Count == 0) return;
            using (var transaction = backfill!.store!._connection.BeginTransaction())
            {
                // When the batch can no longer be backfilled, gone is set and the method returns
                // without committing.
                if (!backfill!.store!.CanBackfillBatch(transaction, backfill!.jobId!, backfill!.result.BatchId)) { gone = true; return; }
                backfill!.store!.IndexDocumentTypeObservations(transaction, backfill!.jobId!, backfill!.result.BatchId, current);
                transaction.Commit();
            }
            // Adding this range means later TouchedSince calls treat these writes as the
            // backfill's own.
            backfill!.own!.Add((after, backfill!.store!.LedgerJournalHead()));
        } }
    private sealed class LegacyBatchResettle
    {
        public DocumentStore? store;
        public string jobId = null!;
        public ProcessResult result = null!;

        internal void Resettle() => store!.ResettleLegacyBatchPreservingConfirmation(jobId, result.BatchId, null);
    }
    /// <summary>
    /// AnswersDiffer compares the (document, field) answer pairs as sets, so order and duplicates
    /// do not matter. IsUnanswered is true when validation has no answer for that document and
    /// field.
    /// </summary>
    private sealed class BarcodeVerdictCheck { public BarcodeExperimentResult result = null!; public HashSet<(string, string)>? searchAnswers; public BarcodeReplayMeasurement? validation; public string fieldId = null!; internal bool IsWinner(BarcodeCandidateMeasurement measured) => measured.Candidate == result.Winner; internal bool AnswersDiffer(BarcodeCandidateMeasurement measured) => !searchAnswers!.SetEquals(measured.Measurement.Answers.Select(answer => (answer.DocumentId, answer.FieldId))); internal bool IsUnanswered(string id) => validation!.Answers.Any(answer => answer.DocumentId == id && answer.FieldId == fieldId) == false; }
    private sealed class DocumentRestore { public DocumentStore? store; public HashSet<string>? sentBack; public HashSet<string>? restored; public Func<DocumentResult, bool>? restoredFilter; internal Guard EnterRestore() => store!.Enter("RestoreDocuments"); internal bool NotSentBack(string id) => !sentBack!.Contains(id); internal bool NotRestored(DocumentResult document) => !restored!.Contains(document.Id); internal bool IsRestored(DocumentResult document) => restored!.Contains(document.Id); }
    /// <summary>
    /// The comparison is strict, so a document starting on the same first page does not count as
    /// later.
    /// </summary>
    private sealed class LaterThanFirst { public int first; internal bool IsLater(DocumentResult other) => FirstPageNumber(other) > first; }
}
