/*
 * Small private helper classes nested in the partial DocumentStore. Each one holds its inputs in
 * public fields and exposes predicates, projections or short routines over documents, pages,
 * corrections, teaching candidates and startup timing. The fields must be set before any method is
 * called, because most methods dereference them with no null check. Some scopes are chained:
 * TeachingKeyScope and FieldTeachingScope read through to a TeachingCheckpointScope, and
 * TableReplayScope reads through TableKeyScope to a TableTruthBatchScope. Through these chains
 * they share candidate lookups, cached source pages, spent sets and the job transaction.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Security.Cryptography;
using System.IO.Compression;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Matches documents by Id with C# string equality, which is ordinal and case-sensitive. A null
    /// documentId matches only documents whose Id is also null.
    /// </summary>
    private sealed class DocumentIdFilter
    {
        public string documentId;

        public DocumentIdFilter()
        {
        }

        internal bool Matches(DocumentResult document)
        {
            return document.Id == documentId;
        }
    }

    /// <summary>
    /// Selects "document-confirmed" corrections whose target is a document other than the prepared
    /// entry's document. Both checks are ordinal and case-sensitive.
    /// </summary>
    private sealed class ConfirmationElsewhereFilter
    {
        public DocumentCorrectionBatchEntry? prepared;

        public ConfirmationElsewhereFilter()
        {
        }

        internal bool ConfirmsOtherDocument(CorrectionInput correction)
        {
            // The kind is tested first, so prepared is only dereferenced for confirmation
            // corrections. Other corrections return false even if prepared is null.
            return correction.Kind.Equals(
                "document-confirmed", StringComparison.Ordinal) &&
                !correction.TargetId.Equals(prepared.Document.Id, StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Reads one stored document together with its job and its confirmation fingerprint, keyed by
    /// job, batch and document id.
    /// </summary>
    private sealed class DedicatedDocumentRead
    {
        public DocumentStore? store;
        public string? jobId;
        public string? batchId;
        public string? documentId;

        public DedicatedDocumentRead()
        {
        }

        internal (JobDefinition, DocumentResult, string)? Read()
        {
            // Runs ReadWithin through the store's ReadSnapshot, so store must be set. The result
            // is null whenever ReadWithin finds nothing.
            return store!.ReadSnapshot<(JobDefinition, DocumentResult, string)?>(ReadWithin);
        }

        /// <summary>
        /// Uses the caller's snapshot transaction when one is given. Otherwise it opens its own
        /// transaction so the document, job and fingerprint reads all see the same data. It returns
        /// null when no row matches, when the JSON does not deserialize to a document, or when the
        /// job is missing.
        /// </summary>
        internal (JobDefinition, DocumentResult, string)? ReadWithin(SqliteConnection connection, SqliteTransaction? snapshot)
        {
            // The using declaration disposes the owned transaction on every early return.
            // Disposing an uncommitted transaction rolls it back, so this path never commits
            // anything.
            using var owned = snapshot is null ? connection.BeginTransaction() : null;
            var transaction = snapshot ?? owned!;
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // Only rows in the listed workflow states with at least one page count. A document in
            // any other state, or with page_count 0, reads as absent. LIMIT 1 keeps the scalar
            // read to a single row.
            command.CommandText = "SELECT document_json FROM batch_documents\nWHERE job_id=$job AND batch_id=$batch AND document_id=$document\n  AND workflow_state IN ('active','frozen','exported','deleted','training') AND page_count>0\nLIMIT 1;";
            command.Parameters.AddWithValue("$job", jobId);
            command.Parameters.AddWithValue("$batch", batchId);
            command.Parameters.AddWithValue("$document", documentId);
            // ExecuteScalar yields null when no row matches and DBNull for a NULL column. Neither
            // is a string, so both cases return null.
            if (command.ExecuteScalar() is not string json ||
                JsonSerializer.Deserialize<DocumentResult>(json, store!._json) is not { } document)
                return null;
            // The job and the fingerprint are read on the same transaction as the document, so all
            // three come from one consistent view.
            var job = store.ReadJob(transaction, jobId);
            if (job is null)
                return null;
            var fingerprint = store.ReadDocumentConfirmationFingerprint(transaction, jobId, batchId, documentId);
            // Only a transaction this method opened is rolled back here. A snapshot supplied by
            // the caller stays open for the caller to finish.
            owned?.Rollback();
            return (job, document, fingerprint);
        }
    }

    private sealed class ConfirmedCarryScope
    {
        public IReadOnlyList<DocumentResult> documents;
        public IReadOnlySet<string> beingConfirmed;
        public int[] confirmed;

        public ConfirmedCarryScope()
        {
        }

        /// <summary>
        /// Counts as carried when the document is confirmed as a whole and is not among those being
        /// confirmed now. When beingConfirmed is null, the ?. yields null, which is not true, so
        /// every whole-confirmed document counts as carried.
        /// </summary>
        internal bool IsCarriedConfirmation(int index)
        {
            return documents[index].ConfirmedAsWhole &&
                beingConfirmed?.Contains(documents[index].Id) != true;
        }

        /// <summary>
        /// Works on a copy of planned, so the caller's set is not changed. Each confirmed index is
        /// added when carried holds and removed when it does not, and indices outside confirmed
        /// keep their planned state. Example: planned {1,4}, confirmed [4,6], carried true only for
        /// document 6, gives {1,6}.
        /// </summary>
        internal HashSet<int> Replan(IReadOnlySet<int> planned, Func<DocumentResult, bool> carried)
        {
            var replan = planned.ToHashSet();
            foreach (int index in confirmed)
                if (carried(documents[index]))
                    replan.Add(index);
                else
                    replan.Remove(index);
            return replan;
        }
    }

    /// <summary>
    /// Chooses how the type authority of each submitted document is reconciled against its stored
    /// version for a single correction.
    /// </summary>
    private sealed class TypeAuthorityReconcile
    {
        public CorrectionInput correction;
        public Dictionary<string, DocumentResult> storedById;
        public bool structural;
        public HashSet<string> structuralTargets;
        public Func<LearnedTypeNames> typeIdentities;

        public TypeAuthorityReconcile()
        {
        }

        internal DocumentResult ReconcileUnowned(DocumentResult document)
        {
            // The correction is passed on only when it targets this document; every other document
            // gets an empty list.
            return ReconcileUnownedDocumentTypeAuthority(
                document,
                correction.TargetId.Equals(document.Id, StringComparison.Ordinal) ? [correction] : []);
        }

        internal DocumentResult Reconcile(DocumentResult document)
        {
            // A document with no stored version loses its type trust across the boundary when the
            // change is structural. Otherwise it is handled like ReconcileUnowned.
            if (!storedById.TryGetValue(document.Id, out var stored))
                return structural
                    ? ClearDocumentTypeTrustForBoundary(document, null)
                    : ReconcileUnownedDocumentTypeAuthority(
                        document,
                        correction.TargetId.Equals(document.Id, StringComparison.Ordinal) ? [correction] : []);
            // blendChanged can only be true for structural changes. A non-null structuralTargets
            // alone decides. Without it, the document counts as changed if the correction targets
            // it or its page-number sequence differs. Example: stored pages 1,2,3 against
            // submitted 1,2 gives true.
            bool blendChanged = structural && (structuralTargets?.Contains(document.Id)
                ?? (correction.TargetId.Equals(document.Id, StringComparison.Ordinal) ||
                    !stored.Pages.Select(page => page.Number).SequenceEqual(
                        document.Pages.Select(page => page.Number))));
            // A structural correction is never passed as a direct correction here; it reaches
            // reconciliation only through blendChanged.
            return ReconcileSubmittedDocumentTypeAuthority(
                stored, document,
                correction.TargetId.Equals(document.Id, StringComparison.Ordinal) && !structural
                    ? [correction] : [],
                blendChanged, typeIdentities);
        }
    }

    /// <summary>
    /// Picks corrections aimed at the submitted document. The target id is compared ordinally,
    /// while the correction kind is compared ignoring case.
    /// </summary>
    private sealed class SubmittedTypeCorrections
    {
        public DocumentResult? submitted;

        public SubmittedTypeCorrections()
        {
        }

        internal bool IsTypeCorrection(CorrectionInput correction)
        {
            return correction.TargetId.Equals(
                submitted.Id, StringComparison.Ordinal) && correction.Kind.Equals(
                "document-type-correction", StringComparison.OrdinalIgnoreCase);
        }

        internal bool IsTypeVerification(CorrectionInput correction)
        {
            return correction.TargetId.Equals(
                submitted.Id, StringComparison.Ordinal) && correction.Kind.Equals(
                "document-type-verified", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Rebuilds a row so that it keeps its export reader identity and learning experiment id only
    /// if its row number is unique and it still equals the original row with that number.
    /// </summary>
    private sealed class RowIdentityScope
    {
        public HashSet<int> unique;
        public Dictionary<int, LineItemRow> originals;

        public RowIdentityScope()
        {
        }

        internal LineItemRow ScopeIdentity(LineItemRow row)
        {
            // A row matches its original only if page, source, description, quantity, unit price
            // and amount are all equal. Any edit to one of them, a duplicate row number, or a
            // missing original sets the identity to null.
            LineItemRow identityScoped = row with
            {
                ExportReaderIdentity = unique.Contains(row.RowNumber) &&
                    originals.TryGetValue(row.RowNumber, out var original) &&
                    original.PageNumber == row.PageNumber &&
                    original.Source == row.Source &&
                    original.Description == row.Description &&
                    original.Quantity == row.Quantity &&
                    original.UnitPrice == row.UnitPrice &&
                    original.Amount == row.Amount
                        ? original.ExportReaderIdentity
                        : null
            };
            // The same test decides the experiment id, so both values are kept or dropped
            // together.
            return identityScoped with
            {
                LearningExperimentId = unique.Contains(row.RowNumber) &&
                    originals.TryGetValue(row.RowNumber, out var owner) &&
                    owner.PageNumber == row.PageNumber &&
                    owner.Source == row.Source &&
                    owner.Description == row.Description &&
                    owner.Quantity == row.Quantity &&
                    owner.UnitPrice == row.UnitPrice &&
                    owner.Amount == row.Amount
                        ? owner.LearningExperimentId
                        : null
            };
        }
    }

    /// <summary>
    /// Holds the inputs for saving a boundary mutation. Several lists are read by the same index,
    /// so they must stay aligned position for position.
    /// </summary>
    private sealed class BoundaryMutationScope
    {
        public DocumentStore? store;
        public int position;
        public IReadOnlyList<string>? removedDocumentIds;
        public HashSet<string>? outsideIds;
        public List<DocumentResult>? replacedDocuments;
        public IReadOnlyList<DocumentResult>? expectedDocuments;
        public HashSet<string>? replacementIdSet;
        public IReadOnlyList<DocumentResult>? settled;

        public BoundaryMutationScope()
        {
        }

        internal Guard EnterSave()
        {
            // Takes the store's guard under the name "SaveBoundaryMutation".
            return store!.Enter("SaveBoundaryMutation");
        }

        /// <summary>
        /// Only the index decides. Indices in [position, position + removed count) are inside;
        /// example: position 2 with 3 removed ids puts 2, 3 and 4 inside and everything else
        /// outside.
        /// </summary>
        internal bool IsOutsideRemoved(DocumentResult a, int index)
        {
            return index < position || index >= position + removedDocumentIds!.Count;
        }

        internal bool IsOutside(DocumentResult document)
        {
            return outsideIds!.Contains(document.Id);
        }

        internal bool IdDiffers(string id, int index)
        {
            // Compares the id, ordinally, with the replaced document at the same index.
            return !string.Equals(id, replacedDocuments![index].Id, StringComparison.Ordinal);
        }

        internal bool RevisionDiffers(DocumentResult stored, int index)
        {
            // FixedTimeEquals returns false when the two tokens differ in length or in any byte,
            // and its running time does not depend on where they differ.
            return !CryptographicOperations.FixedTimeEquals(
                store!.BoundaryRevisionToken(stored), store.BoundaryRevisionToken(expectedDocuments![index]));
        }

        internal IEnumerable<string> RevisionDifferences(DocumentResult stored, int index)
        {
            // Lists the differences for the same stored/expected pair whose tokens RevisionDiffers
            // compares.
            return store!.BoundaryRevisionDifferences(stored, expectedDocuments![index]);
        }

        internal bool IsNotReplacement(DocumentResult document)
        {
            return !replacementIdSet!.Contains(document.Id);
        }

        internal DocumentResult Settled(DocumentResult replacement)
        {
            // Prefers the settled document with the same id, otherwise returns the replacement as
            // it is.
            return settled!
                .FirstOrDefault(candidate => candidate.Id.Equals(replacement.Id, StringComparison.Ordinal))
                ?? replacement;
        }
    }

    private sealed class ReviewChangeMarker
    {
        public HashSet<string>? replacementIds;

        public ReviewChangeMarker()
        {
        }

        internal DocumentResult MarkChanged(DocumentResult document)
        {
            // Documents whose ChangedInReview is already true are returned as the same instance,
            // so no copy is made. A null or false value becomes true only for replacement ids.
            return replacementIds.Contains(document.Id) && document.ChangedInReview != true
                ? document with { ChangedInReview = true }
                : document;
        }
    }

    private sealed class DedicatedFieldScope
    {
        public DedicatedFieldPlan? plan;
        public DocumentStore? store;
        public string? jobId;

        public DedicatedFieldScope()
        {
        }

        /// <summary>
        /// Two plans count as the same when both their evidence key and schema key are equal.
        /// </summary>
        internal bool SamePlan(DedicatedFieldPlan current)
        {
            return current.EvidenceKey == plan.EvidenceKey && current.SchemaKey == plan.SchemaKey;
        }

        internal DocumentResult ReadDocument(FieldValueExample answer)
        {
            // Reads the document named by the answer's batch and document id within this scope's
            // job.
            return store!.ReadDedicatedFieldDocument(jobId, answer.BatchId, answer.DocumentId);
        }

        /// <summary>
        /// Type and field names are matched with ==, which is case-sensitive.
        /// </summary>
        internal bool IsPlanType(JobDocumentTypeDefinition type)
        {
            return type.Name == plan.DocumentType;
        }

        internal bool IsPlanField(JobFieldDefinition field)
        {
            return field.Name == plan.Field;
        }
    }

    /// <summary>
    /// Holds the target document id, the page number to drop and the rebuilt document used while
    /// removing a page.
    /// </summary>
    private sealed class PageRemoval
    {
        public DocumentStore? store;
        public string? documentId;
        public int pageNumber;
        public DocumentResult? replacement;

        public PageRemoval()
        {
        }

        internal Guard Enter()
        {
            // Takes the store's guard under the name "RemovePage".
            return store!.Enter("RemovePage");
        }

        internal bool IsDocument(DocumentResult item)
        {
            return item.Id.Equals(documentId, StringComparison.Ordinal);
        }

        internal bool IsPage(PageResult item)
        {
            return item.Number == pageNumber;
        }

        internal bool IsOtherPage(PageResult item)
        {
            // The complement of IsPage, used to keep every page except the one being removed.
            return item.Number != pageNumber;
        }

        internal DocumentResult Replace(DocumentResult item)
        {
            // Swaps only the target document for replacement; every other document passes through
            // unchanged.
            return item.Id.Equals(documentId, StringComparison.Ordinal) ? replacement : item;
        }

        internal bool IsTarget(DocumentResult candidate)
        {
            return candidate.Id.Equals(documentId, StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Holds the target document, the page being restored and the rebuilt document used while
    /// restoring a page.
    /// </summary>
    private sealed class PageRestore
    {
        public DocumentStore? store;
        public string? documentId;
        public PageResult? page;
        public PageResult? restoredPage;
        public DocumentResult? replacement;
        public Func<PageResult, bool>? samePageFilter;

        public PageRestore()
        {
        }

        internal Guard Enter()
        {
            return store!.Enter("RestorePage");
        }

        internal bool IsDocument(DocumentResult item)
        {
            return item.Id.Equals(documentId, StringComparison.Ordinal);
        }

        internal bool IsPage(PageResult item)
        {
            return item.Number == page!.Number;
        }

        internal bool HoldsPage(DocumentResult item)
        {
            // Caches the IsSamePage delegate in samePageFilter on the first call, so later calls
            // reuse one delegate instance.
            return item.Pages.Any(samePageFilter ??= IsSamePage);
        }

        internal bool IsSamePage(PageResult other)
        {
            return other.Number == page!.Number;
        }

        internal bool IsTargetDocument(DocumentResult item)
        {
            return item.Id.Equals(documentId, StringComparison.Ordinal);
        }

        internal bool IsRestoredPage(PageResult item)
        {
            // Matches on restoredPage rather than page, so restoredPage must be set before this is
            // used.
            return item.Number == restoredPage!.Number;
        }

        internal DocumentResult Replace(DocumentResult item)
        {
            return item.Id.Equals(documentId, StringComparison.Ordinal) ? replacement! : item;
        }

        internal bool IsTarget(DocumentResult candidate)
        {
            return candidate.Id.Equals(documentId, StringComparison.Ordinal);
        }
    }

    private sealed class TeachingCheckpointScope
    {
        public Stopwatch? phaseClock;
        public Dictionary<string, TeachingCandidate>? current;
        public DocumentStore.DedicatedTeachingBase? basis;
        public IReadOnlyDictionary<string, DocumentStore.SourcePagesPart>? allSourcePages;
        public DocumentStore? store;
        public string? jobId;
        public SqliteTransaction? transaction;
        public HashSet<(string, string, string)>? spent;
        public Func<string, IEnumerable<string>>? sourcePagesOfCache;
        public Func<string, TeachingCandidate?>? candidateOfCache;

        public TeachingCheckpointScope()
        {
        }

        /// <summary>
        /// With no clock this does nothing. Otherwise it logs the milliseconds since the last
        /// restart for the area and restarts, so each phase is timed on its own.
        /// </summary>
        internal void Phase(string area)
        {
            if (phaseClock is null) return;
            EngineLog.Write($"@@TEACHING-CHECKPOINT-PHASE@@ area={EngineLogTerm.Word(area)} duration_ms={phaseClock.ElapsedMilliseconds}");
            phaseClock.Restart();
        }

        internal TeachingCandidate? CurrentOrOriginal(string id)
        {
            // A current candidate takes precedence over the basis original; the result is null
            // when neither has the id.
            return current!.TryGetValue(id, out var candidate) ? candidate : basis!.Originals.GetValueOrDefault(id);
        }

        internal bool PagesMoved(KeyValuePair<string, TeachingCandidate> pair)
        {
            // Only source ids are considered; they count as moved when SamePages says the current
            // pages differ from the original ones.
            return basis!.SourceIds.Contains(pair.Key) &&
                !SamePages(pair.Value, basis.Originals.GetValueOrDefault(pair.Key));
        }

        internal IEnumerable<string> SourcePagesOf(string id)
        {
            return CurrentOrOriginal(id)?.SourcePages ?? [];
        }

        internal TeachingCandidate? CandidateOf(string id)
        {
            // When no current or original candidate exists, this falls back to the job's teaching
            // source pages. That lookup runs at most once per scope and is cached in
            // allSourcePages.
            return CurrentOrOriginal(id) ?? (allSourcePages ??= store!.TeachingSourcePages(jobId!, transaction!)).GetValueOrDefault(id)?.Candidate;
        }
    }

    private sealed class TeachingKeyScope
    {
        public ValueTuple<string, string> key;
        public TeachingCheckpointScope? checkpoint;

        public TeachingKeyScope()
        {
        }

        /// <summary>
        /// Matches every (key, key, id) triple under this key whatever its id.
        /// </summary>
        internal bool MatchesKey((string, string, string) item)
        {
            return item.Item1 == key.Item1 && item.Item2 == key.Item2;
        }
    }

    private sealed class FieldTeachingScope
    {
        public HashSet<string>? usedPages;
        public Func<string, TeachingCandidate?>? originalOf;
        public HashSet<string>? known;
        public HashSet<string>? tableFinal;
        public HashSet<string>? tableFinalPages;
        public TeachingKeyScope? keyScope;

        public FieldTeachingScope()
        {
        }

        internal bool UsesPages(string id)
        {
            // False when the candidate is missing, has no source pages, or uses none of usedPages.
            return keyScope!.checkpoint!.CurrentOrOriginal(id)?.SourcePages?.Any(usedPages!.Contains) == true;
        }

        internal IEnumerable<string> OriginalPagesOf(string id)
        {
            return originalOf!(id)?.SourcePages ?? [];
        }

        internal bool IsFresh(string id)
        {
            // An id is fresh only if it is not known, not spent under this key, and not
            // table-final. If table-final pages exist, its original candidate must use none of
            // them. Example: table-final pages {"p3"} and candidate pages ["p2","p3"] make it not
            // fresh; an unknown candidate passes that last test.
            return !known!.Contains(id) &&
                !keyScope!.checkpoint!.spent!.Contains((keyScope.key.Item1, keyScope.key.Item2, id)) &&
                !tableFinal!.Contains(id) &&
                (tableFinalPages!.Count == 0 || originalOf!(id)?.SourcePages?.Any(tableFinalPages.Contains) != true);
        }
    }

    private sealed class TableTruthBatchScope
    {
        public IReadOnlySet<string>? inBatch;
        public Func<string, TeachingCandidate?>? original;
        public DocumentStore? store;
        public string? jobId;
        public SqliteTransaction? transaction;
        public Func<FieldValueExample, bool>? inBatchFilter;

        public TableTruthBatchScope()
        {
        }

        internal bool IsInBatch(FieldValueExample answer)
        {
            // Answers are matched by document id alone.
            return inBatch!.Contains(answer.DocumentId);
        }
    }

    private sealed class TableKeyScope
    {
        public ValueTuple<string, string> key;
        public TableTruthBatchScope? tableScope;

        public TableKeyScope()
        {
        }

        internal bool MatchesKey((string, string, string) item)
        {
            return item.Item1 == key.Item1 && item.Item2 == key.Item2;
        }
    }

    private sealed class TableReplayScope
    {
        public ConfirmedTableTruthReplay? truth;
        public IReadOnlyDictionary<string, DocumentStore.SourcePagesPart>? sourcePages;
        public Func<string, TeachingCandidate?>? originalOf;
        public HashSet<string>? fieldSpent;
        public HashSet<string>? tableFinalPages;
        public TableKeyScope? keyScope;

        public TableReplayScope()
        {
        }

        internal bool HasTruthRows(string id)
        {
            // A document with an empty row list counts as having no truth rows.
            return truth!.RowsByDocument.TryGetValue(id, out var rows) && rows.Count > 0;
        }

        internal bool IsTruthAnswer(FieldValueExample answer)
        {
            // A truth answer needs truth rows for its document and a document that is not held.
            return HasTruthRows(answer.DocumentId) && !truth!.HeldDocumentIds.Contains(answer.DocumentId);
        }

        internal TeachingCandidate? CandidateOf(string id)
        {
            // Same lazy fallback as the checkpoint scope: the job's source pages are loaded once
            // and cached in sourcePages.
            return keyScope!.tableScope!.original!(id) ?? (sourcePages ??= keyScope.tableScope!.store!.TeachingSourcePages(keyScope.tableScope.jobId, keyScope.tableScope.transaction!)).GetValueOrDefault(id)?.Candidate;
        }

        internal IEnumerable<string> OriginalPagesOf(string id)
        {
            return originalOf!(id)?.SourcePages ?? [];
        }

        internal bool IsUnheld(string id)
        {
            // Picks in-batch documents that have neither truth rows nor a hold and are not
            // field-spent. The same table-final page rule as IsFresh then applies.
            return keyScope!.tableScope!.inBatch!.Contains(id) &&
                !HasTruthRows(id) &&
                !truth!.HeldDocumentIds.Contains(id) &&
                !fieldSpent!.Contains(id) &&
                (tableFinalPages!.Count == 0 || originalOf!(id)?.SourcePages?.Any(tableFinalPages.Contains) != true);
        }
    }

    private sealed class StartupClock
    {
        public DocumentStore? store;
        public Stopwatch? startupTimer;
        public long startupPhaseStarted;
        public long startupStepStarted;

        public StartupClock()
        {
        }

        /// <summary>
        /// Logs time since the phase started plus the total, and adds row count and skipped flag
        /// only when rows is given. It then resets both the phase and the step start, so the next
        /// step is timed from here.
        /// </summary>
        internal void Phase(string phase, long? rows = null, bool skippedUnchanged = false)
        {
            var now = startupTimer.ElapsedMilliseconds;
            if (rows is { } count) EngineLog.Write($"Store startup phase={EngineLogTerm.Word(phase)} elapsed_ms={now - startupPhaseStarted} total_ms={now} rows={count} skipped_unchanged={(skippedUnchanged ? 1 : 0)}");
            else EngineLog.Write($"Store startup phase={EngineLogTerm.Word(phase)} elapsed_ms={now - startupPhaseStarted} total_ms={now}");
            startupPhaseStarted = startupStepStarted = now;
        }

        internal void Step(string step)
        {
            var now = startupTimer.ElapsedMilliseconds;
            // Only steps taking 50 ms or more are logged, but the start always resets. Example:
            // step start 100 and now 130 logs nothing and moves the start to 130.
            if (now - startupStepStarted >= 50) EngineLog.Write($"Store startup step={EngineLogTerm.Word(step)} elapsed_ms={now - startupStepStarted} total_ms={now}");
            startupStepStarted = now;
        }
    }

    private sealed partial class DeferredBackfills
    {
        public List<ValueTuple<string, string>>? startupOnly;
        public StartupRepairPlan? startupPlan;
        public Dictionary<string, HashSet<string>>? startupAnswers;
        /// <summary>
        /// The clock that times startup phases and steps for the deferred backfills.
        /// </summary>
        public StartupClock? clock;

        public DeferredBackfills()
        {
        }
    }
}
