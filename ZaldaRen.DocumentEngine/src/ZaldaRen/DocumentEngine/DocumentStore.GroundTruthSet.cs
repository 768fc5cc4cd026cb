/*
 * Applies one reviewer ground-truth set to one batch: boundary changes that replace runs of
 * documents, and answers that correct or wholly confirm single documents. A first guarded read
 * transaction takes the job, the batch order and the involved rows, then rolls back. The set is
 * then checked against stored revisions and built into an in-memory working copy, and whole
 * confirmations are proved in parallel. A second, immediate write transaction re-reads the same
 * state and refuses on any difference. It then saves the batch, correction events, the answer
 * ledger and layout flags, and commits together. FinishGroundTruthSet is meant to follow once
 * every chunk of the set has saved.
 */
namespace ZaldaRen.DocumentEngine;

using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Data.Sqlite;

internal sealed partial class DocumentStore
{
    // The whole-set counterpart to ApplyDocumentCorrectionBatch: one write transaction, refusals
    // reported entry by entry.
    public GroundTruthSetResult ApplyGroundTruthSet(
        string jobId, string batchId, GroundTruthSet set, bool forOperator = false)
    {
        // A null list becomes empty, so a set may carry only boundary changes or only answers.
        var boundaries = set.Boundaries ?? [];
        var answers = set.Answers ?? [];
        // Each boundary contributes its own correction followed by the ones it supersedes. This
        // flat list is used only to work out the layout evidence debt.
        var allCorrections = boundaries
            .SelectMany(static change => (change.Superseded ?? []).Prepend(change.Correction))
            .Concat(answers.SelectMany(static entry => entry.Corrections))
            .ToList();

        // Answer corrections are screened before anything is read, so a refused kind fails the set
        // without touching the store; boundary corrections are checked in the loop below instead.
        foreach (var entry in answers.SelectMany(static entry => entry.Corrections))
        {
            RejectEngineOwnedCorrection(entry);
        }

        foreach (var change in boundaries)
        {
            if (!IsStructuralBoundaryCorrection(change.Correction))
            {
                throw new InvalidDataException("A boundary mutation must carry a split, merge, or undo correction.");
            }

            // Empty lists are refused here, which also keeps the later RemovedDocumentIds[0]
            // lookup in range.
            if (change.RemovedDocumentIds.Count == 0 || change.Documents.Count == 0)
            {
                throw new InvalidDataException("A boundary change must replace at least one document.");
            }
        }

        // Membership debt means page barriers changed and Maps debt means layout labels changed.
        // Both flags are written by MarkLayoutEvidenceDirty inside the save transaction.
        var layoutEvidenceDebt = allCorrections
            .Select(static correction => LayoutEvidenceDebtFor(correction.Kind)).ToList();
        var pageBarrierChanged = layoutEvidenceDebt.Any(static debt => debt.Membership);
        var layoutLabelsChanged = layoutEvidenceDebt.Any(static debt => debt.Maps);
        // Read twice: once at readsMilliseconds after the schema check, and once for the skeleton
        // time, which is the remainder up to the proofs.
        var reads = Stopwatch.StartNew();
        // Ordinal ids of every row to read; the same set is read again in the write transaction to
        // detect concurrent changes.
        var involved = new HashSet<string>(
            boundaries.SelectMany(static change => change.RemovedDocumentIds),
            StringComparer.Ordinal);

        // A boundary change names the documents it removes; an answer names one by id.
        involved.UnionWith(answers.Select(static entry => entry.Document.Id));
        WarmSaveReadings(jobId, [batchId], forOperator);

        JobDefinition job;
        List<string> batchOrder;
        Dictionary<string, string> rows;

        // The first guarded phase only reads. The guard is released before parsing and proving,
        // and drift is caught by the re-read in the second phase.
        var guard = Enter("ApplyGroundTruthSet");
        try
        {
            using var transaction = _connection.BeginTransaction();
            job = ReadJob(transaction, jobId) ?? throw new InvalidDataException("That job no longer exists.");
            batchOrder = ReadActiveDocumentOrder(transaction, batchId);

            // Every document between the first and the last one a boundary change removes is read
            // as well, so a concurrent write anywhere in that range is seen by the checks below.
            var removed = boundaries.SelectMany(static change => change.RemovedDocumentIds)
                .ToHashSet(StringComparer.Ordinal);
            // Example: order [a,b,c,d,e] with b and d removed gives first 1 and last 3, so b, c
            // and d are all read. With no removed id in the order, first is -1 and nothing is
            // added.
            var first = batchOrder.FindIndex(removed.Contains);
            var last = batchOrder.FindLastIndex(removed.Contains);
            if (first >= 0)
            {
                involved.UnionWith(batchOrder.GetRange(first, last - first + 1));
            }

            rows = ReadActiveDocumentRows(transaction, jobId, batchId, involved);
            // Nothing was written; the transaction only gave the three reads one consistent view.
            transaction.Rollback();
        }
        finally
        {
            guard.Dispose();
        }

        // Checked only when the set carries an expected version. A mismatch uses the same message
        // as a revision change.
        if (set.ExpectedJobSchemaVersion is int expectedSchemaVersion &&
            job.SchemaVersion != expectedSchemaVersion)
        {
            throw new InvalidOperationException(StoredRevisionChangedMessage);
        }

        var readsMilliseconds = reads.ElapsedMilliseconds;

        // Copied to an array so Parallel.For can index it. Each slot of storedDocuments is written
        // by exactly one index, so no lock is needed.
        var parsed = rows.ToArray();
        var storedDocuments = new DocumentResult[parsed.Length];
        Parallel.For(0, parsed.Length, ProofParallelism, index =>
        {
            storedDocuments[index] = AttachLocalConfirmation(parsed[index].Key, parsed[index].Value);
        });
        // Row keys are unique, and AttachLocalConfirmation insists each parsed id equals its key,
        // so this dictionary cannot meet duplicates.
        var stored = storedDocuments.ToDictionary(
            static document => document.Id,
            StringComparer.Ordinal);

        // A set without revisions skips the staleness check entirely.
        if (set.Revisions is not { } revisionInputs)
        {
            revisionInputs = new Dictionary<string, string>();
        }

        var moved = new ConcurrentBag<string>();
        Parallel.ForEach(revisionInputs, ProofParallelism, pair =>
        {
            var (id, revision) = pair;
            // Revisions for ids that were not read are ignored, not refused.
            if (!stored.TryGetValue(id, out var english))
            {
                return;
            }

            // A difference means the row changed after the reviewer read it (the revision is the
            // digest of the stored truth). The entire set is refused, not just that entry,
            // because the answers were built against the older state.
            if (GroundTruthRevision(english) != revision)
            {
                moved.Add(id);
            }
        });

        // One changed row is enough to refuse the whole set; the log records how many moved.
        if (!moved.IsEmpty)
        {
            EngineLog.Write(
                $"A truth set chunk was built from {moved.Count} rows since changed; it is built again from the rows as they are.");
            throw new InvalidOperationException(StoredRevisionChangedMessage);
        }

        // What this set changes about what stands, then one save for all of it. A row that has
        // gone is a skipped answer, not a fatal error - the set as a whole still applies.
        var working = new Dictionary<string, DocumentResult>(stored, StringComparer.Ordinal);
        // A mutable copy that boundary changes splice. batchOrder itself stays unchanged for the
        // later order comparison and for MakeRoomForChunk.
        var order = batchOrder.ToList();
        var boundaryResults = new List<IReadOnlyList<DocumentResult>>(boundaries.Count);
        var changedByBoundary = new List<DocumentResult>();
        foreach (var change in boundaries)
        {
            // The removed ids must appear as one contiguous run, in the same order, in the current
            // working order. Example: order [a,b,c] with removed [b,c] gives index 1 and a
            // matching range; removed [c,b] fails. Changes apply in sequence, so a later change
            // sees the ids placed by an earlier one.
            var index = order.IndexOf(change.RemovedDocumentIds[0]);
            if (index < 0 ||
                index + change.RemovedDocumentIds.Count > order.Count ||
                !order.GetRange(index, change.RemovedDocumentIds.Count).SequenceEqual(change.RemovedDocumentIds, StringComparer.Ordinal))
            {
                throw new InvalidDataException("The documents around this boundary changed. Reload them before trying again.");
            }

            var replaced = change.RemovedDocumentIds.Select(id => working[id]).ToList();
            var replacements = NormalizedBoundaryReplacements(replaced, change.Documents, change.Correction);
            // If any replaced document was waiting for a person, every replacement is marked
            // ChangedInReview.
            var waited = replaced.Any(WaitsForPerson);
            var shaped = replacements.Select(document =>
            {
                // Passes the replaced document with the same id, or null when the replacement has
                // a new identity.
                var cleared = ClearDocumentTypeTrustForBoundary(
                    document,
                    replaced.FirstOrDefault(item => item.Id == document.Id));
                return waited && cleared.ChangedInReview != true
                    ? cleared with { ChangedInReview = true }
                    : cleared;
            }).ToList();
            foreach (var id in change.RemovedDocumentIds)
            {
                working.Remove(id);
            }

            foreach (var document in shaped)
            {
                // The removed ids are already gone from working, so a replacement may reuse one of
                // them. It may not reuse any other id still present in working or in the order.
                if (working.ContainsKey(document.Id) ||
                    order.Contains(document.Id) && !change.RemovedDocumentIds.Contains(document.Id))
                {
                    throw new InvalidDataException("A boundary change reused an unrelated document identity.");
                }

                working[document.Id] = document;
            }

            // Splicing at the same index keeps every document outside the run in its relative
            // place.
            order.RemoveRange(index, change.RemovedDocumentIds.Count);
            order.InsertRange(index, shaped.Select(static document => document.Id));
            changedByBoundary.AddRange(shaped);
            boundaryResults.Add(replaced);
        }

        // Learned type names are loaded lazily, at most once, through the callback's ??=.
        LearnedTypeNames? names = null;
        var applied = new List<DocumentCorrectionBatchEntry>(answers.Count);
        List<string> chunkSkipped = [];
        foreach (var entry in answers)
        {
            var id = entry.Document.Id;
            // An answer whose row is gone, or was replaced by a boundary change, is skipped and
            // reported rather than failing the set.
            if (!working.TryGetValue(id, out var document))
            {
                chunkSkipped.Add(id);
                continue;
            }

            var confirmed = PreserveAuthoritativePageContent(
                document,
                entry.Document,
                entry.Corrections.Any(IsBoundaryReviewCorrection));
            // structuralMutation is false here because answers never change boundaries; the name
            // lookup runs only when the reconciliation calls it.
            confirmed = ReconcileSubmittedDocumentTypeAuthority(
                document, confirmed, entry.Corrections, structuralMutation: false, () => names ??= LearnedTypeNamesOf(jobId, _connection));
            var wholeKinds = entry.Corrections
                .Where(static correction => correction.Kind.Equals("document-confirmed", StringComparison.Ordinal))
                .ToList();
            if (wholeKinds.Any(correction => !correction.TargetId.Equals(id, StringComparison.Ordinal)))
            {
                throw new InvalidDataException("A whole-document confirmation must name its saved document.");
            }

            // Without a document-confirmed correction, the flag is forced off. With one, every
            // field and row is marked verified, then typed dates are read as the save stores them.
            var candidate = wholeKinds.Count == 0
                ? confirmed with { ConfirmedAsWhole = false }
                : ReadTypedDatesAsSaved(PrepareConfirmedDocument(confirmed), TypeOf(job, confirmed));
            // Written back so a later answer for the same id builds on this candidate; each such
            // answer adds its own entry to applied.
            working[id] = candidate;
            applied.Add(new DocumentCorrectionBatchEntry(candidate, entry.Corrections));
        }

        // Positions come from the final order; the settle step needs to know whether a document is
        // first in the batch.
        var positions = new Dictionary<string, int>(order.Count, StringComparer.Ordinal);
        for (var index = 0; index < order.Count; index++)
        {
            positions[order[index]] = index;
        }

        // Both arrays are indexed by applied index, so parallel proofs never write the same slot.
        var proofs = new DocumentConfirmationProof?[applied.Count];
        var refusals = new string?[applied.Count];
        var band = Enumerable.Range(0, applied.Count)
            .Where(index => applied[index].Corrections.Any(IsWholeConfirmation))
            .ToList();
        // Only entries that carry a whole confirmation are proved, each as the save will settle it.
        // A failed proof is recorded against its own entry and does not stop the others.
        Parallel.ForEach(band, ProofParallelism, index =>
        {
            var batch = applied[index];
            var id = batch.Document.Id;
            try
            {
                // Only InvalidDataException becomes a refusal. Any other exception escapes
                // Parallel.ForEach as an AggregateException and fails the set.
                proofs[index] = PrepareConfirmationProof(job, SettlePreparedConfirmationDocument(job, working[id], positions[id] == 0), batch.Corrections);
            }
            catch (InvalidDataException ex)
            {
                refusals[index] = ex.Message;
            }
        });

        // A refused entry is downgraded rather than dropped. It loses ConfirmedAsWhole and its
        // whole-confirmation corrections, while its other corrections still save, and it is listed
        // in refusedWithWork.
        var refusedWithWork = new List<GroundTruthSetRefusal>();
        foreach (var index in band)
        {
            if (refusals[index] is not { } refusedMessage)
            {
                continue;
            }

            var entry = applied[index];
            var cleared = entry.Document with { ConfirmedAsWhole = false };
            working[cleared.Id] = cleared;
            applied[index] = new DocumentCorrectionBatchEntry(
                cleared,
                [.. entry.Corrections.Where(static correction => !IsWholeConfirmation(correction))]);
            refusedWithWork.Add(new(cleared.Id, refusedMessage));
        }

        // Holds only the proofs that succeeded; it is disposed when the method returns.
        using var confirmationProofs = new DocumentConfirmationProofSet(
            [.. proofs.Where(static proof => proof is not null).Select(static proof => proof!)]);

        AfterConfirmationSaveProofsCapturedForTests?.Invoke(jobId);
        var skeletonMilliseconds = reads.ElapsedMilliseconds - readsMilliseconds;

        // Room for the chunk's own target positions when it ends up with more documents than it
        // started with.
        if (order.Count > batchOrder.Count)
        {
            MakeRoomForChunk(
                jobId,
                batchId,
                batchOrder,
                order,
                boundaries.SelectMany(static change => change.RemovedDocumentIds).ToHashSet(StringComparer.Ordinal));
        }

        bool wholeSaveRowTargeted;
        long serializationMilliseconds;
        long saveMilliseconds;

        // The transaction is not deferred, so under SQLite it takes the write lock at once. This
        // keeps the re-read and the save atomic against other writers.
        guard = EnterWarmed(jobId, [batchId], () => Enter("ApplyGroundTruthSet"), forOperator, true);
        try
        {
            var serializationStarted = Stopwatch.StartNew();
            using var serializationTransaction = _connection.BeginTransaction(deferred: false);

            var currentJob = ReadJob(serializationTransaction, jobId) ?? throw new InvalidDataException("That job no longer exists.");
            // Passed an empty id set. The targeted flag it returns decides below whether untouched
            // documents are saved as skeletons.
            var currentBatch = ReadBatchForCorrections(
                serializationTransaction,
                jobId,
                batchId,
                new HashSet<string>(StringComparer.Ordinal),
                out var targeted,
                out _) ?? throw new InvalidDataException("That batch no longer exists.");
            var durableRows = ReadActiveDocumentRows(serializationTransaction, jobId, batchId, involved);
            // Any drift since the first read refuses the set: the job, compared as serialized
            // JSON; the active order; or the involved rows, by count or by value. Example: a row
            // deleted after the first read changes the count and reports "rows".
            var movedReason =
                JsonSerializer.Serialize(currentJob, _json) != JsonSerializer.Serialize(job, _json) ? "job" :
                !currentBatch.Documents.Select(static document => document.Id).SequenceEqual(batchOrder, StringComparer.Ordinal) ? "order" :
                durableRows.Count != rows.Count || rows.Any(row => !durableRows.TryGetValue(row.Key, out var current) || current != row.Value) ? "rows" : null;
            if (movedReason is not null)
            {
                EngineLog.Write(
                    $"A truth set chunk met a newer write ({EngineLogTerm.Word(movedReason)}); it is built again from the rows as they are.");
                throw new InvalidOperationException(
                    "The job or batch changed while its document confirmations were being proved. Try again.");
            }

            // Export holds are cleared for every document the set reaches, including boundary
            // replacements.
            ClearReturnedExportHolds(serializationTransaction, batchId, working.Keys);

            var confirmedHere = applied.Where(static entry => entry.Corrections.Any(IsWholeConfirmation))
                .Select(static entry => entry.Document.Id).ToHashSet(StringComparer.Ordinal);

            // A document that was waiting for a person and is not wholly confirmed here is marked
            // ChangedInReview when one of its corrections holds until confirmation.
            foreach (var entry in applied)
            {
                var id = entry.Document.Id;
                if (confirmedHere.Contains(id) ||
                    !stored.TryGetValue(id, out var before) || !WaitsForPerson(before))
                {
                    continue;
                }

                if (entry.Corrections.Any(correction => HoldsUntilConfirmed(correction.Kind, correction.MetadataJson)))
                {
                    var held = working[id];
                    if (held.ChangedInReview is not true)
                    {
                        working[id] = held with { ChangedInReview = true };
                    }
                }
            }

            // Documents this set does not reach are saved from the batch as it is stored now.
            var skeletons = currentBatch.Documents.ToDictionary(static document => document.Id, StringComparer.Ordinal);

            // Each position takes the working version if there is one and otherwise the current
            // stored document. Every id in the order comes from one of these two sources.
            var currentDocuments = order.Select(id => working.GetValueOrDefault(id) ?? skeletons[id]).ToList();
            // Read as skeletons, the documents this set does not reach stay skeletons in the save.
            IReadOnlyCollection<string>? skeletonIds = targeted
                ? [.. order.Where(id => !working.ContainsKey(id))]
                : null;
            var result = SaveBatch(
                serializationTransaction,
                jobId,
                currentBatch with { Documents = currentDocuments },
                [.. working.Keys],
                null,
                skeletonIds,
                false,
                confirmedHere,
                true);
            // Captured immediately after SaveBatch, because the field reflects only the most
            // recent save.
            wholeSaveRowTargeted = _lastSaveWasRowTargeted;
            saveMilliseconds = serializationStarted.ElapsedMilliseconds;

            // Persist each boundary's correction row and operator state in the SAME
            // transaction as the document rows it proves.
            var createdAt = DateTimeOffset.UtcNow;

            foreach (var change in boundaries)
            {
                InsertCorrectionEvent(
                    serializationTransaction, jobId, batchId, createdAt, change.Correction);
                ApplyBoundaryVerification(
                    serializationTransaction,
                    jobId,
                    batchId,
                    change.Correction,
                    occurredAt: createdAt);
                foreach (var superseded in change.Superseded ?? [])
                {
                    InsertCorrectionEvent(serializationTransaction, jobId, batchId, createdAt, superseded);
                }
            }

            // Computed from the stored state before this set: for each document confirmed here,
            // whether it needed review and was not already confirmed as a whole.
            var ownedState = stored.Values
                .Where(document => confirmedHere.Contains(document.Id))
                .ToDictionary(
                    static document => document.Id,
                    static document => document.NeedsReview && !document.ConfirmedAsWhole,
                    StringComparer.Ordinal);
            // Only saved documents that have an applied entry are passed as written.
            WriteAnswerLedger(
                serializationTransaction, currentJob, jobId, batchId, applied, confirmationProofs.Proofs, ownedState, createdAt,
                written: result.Documents
                    .Where(document => applied.Any(entry => entry.Document.Id == document.Id))
                    .ToDictionary(static document => document.Id, StringComparer.Ordinal));

            // MarkLayoutEvidenceDirty runs only if at least one correction carried layout debt.
            if (layoutEvidenceDebt.Any(static debt => debt.Membership || debt.Maps))
            {
                MarkLayoutEvidenceDirty(
                    serializationTransaction,
                    jobId,
                    batchId,
                    pageBarrierChanged,
                    layoutLabelsChanged);
            }

            // Rows, events, ledger and layout flags all become visible together, or none do.
            serializationTransaction.Commit();
            // Recorded only after this correction has committed.
            if (changedByBoundary.Count > 0)
            {
                RecordVisiblePagesBefore(jobId, batchId, changedByBoundary);
            }

            serializationMilliseconds = serializationStarted.ElapsedMilliseconds;
            PruneLedgerJournalIfGrown();
        }
        finally
        {
            guard.Dispose();
        }

        // Ids of refused confirmations. Every applied entry with such an id is reported unsealed.
        var unsealed = refusedWithWork.Select(static item => item.DocumentId)
            .ToHashSet(StringComparer.Ordinal);

        return new GroundTruthSetResult(
            [.. applied.Select(entry => new GroundTruthSetDocument(entry.Document.Id, !unsealed.Contains(entry.Document.Id)))],
            chunkSkipped,
            refusedWithWork,
            [.. changedByBoundary.Select(static document => document.Id)],
            wholeSaveRowTargeted,
            readsMilliseconds,
            skeletonMilliseconds,
            serializationMilliseconds,
            saveMilliseconds);
    }

    /// <summary>
    /// The ordinal kind test that decides which entries are proved and which appear in
    /// confirmedHere.
    /// </summary>
    private static bool IsWholeConfirmation(CorrectionInput correction) => correction.Kind.Equals("document-confirmed", StringComparison.Ordinal);

    // Runs only after the complete set has saved: boundary teaching for every batch the set
    // touched is refreshed in one write transaction, then the follow-up learning is requested.
    public void FinishGroundTruthSet(string jobId, IReadOnlyList<string> batchIds, bool forOperator = false)
    {
        // Teaching for all listed batches is refreshed in one write transaction. The follow-up
        // requests run only after it commits and the guard is released.
        using (var _ = EnterWarmed(jobId, batchIds, () => Enter("FinishGroundTruthSet"), forOperator: forOperator))
        using (var transaction = _connection.BeginTransaction(deferred: false))
        {
            foreach (var batchId in batchIds)
            {
                RefreshBoundaryTeaching(transaction, jobId, batchId);
            }

            transaction.Commit();
        }

        QueueLayoutCatchUpForConfirmation(jobId);
        FieldEvidenceChanged?.Invoke(jobId);
        RefreshScalarRecipeReadingsAfterCommit(jobId);
        RequestBoundaryLearning(jobId);
    }

    /// <summary>Proofs and row parses of one truth set run side by side, one a processor.</summary>
    private static readonly ParallelOptions ProofParallelism = new() { MaxDegreeOfParallelism = Environment.ProcessorCount };

    /// <summary>The batch's active documents, in position order.</summary>
    private List<string> ReadActiveDocumentOrder(SqliteTransaction transaction, string batchId)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        // Position order is what the contiguity check and the splice in ApplyGroundTruthSet rely
        // on.
        command.CommandText = "SELECT document_id FROM batch_documents WHERE batch_id=$batch AND workflow_state='active' ORDER BY position;";
        command.Parameters.AddWithValue("$batch", batchId);
        using var reader = command.ExecuteReader();
        var order = new List<string>();
        while (reader.Read()) order.Add(reader.GetString(0));
        return order;
    }

    /// <summary>The stored JSON of the named active documents of a batch, by document id.</summary>
    private Dictionary<string, string> ReadActiveDocumentRows(SqliteTransaction transaction, string jobId, string batchId,
        IReadOnlyCollection<string> documentIds)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT document_id, document_json FROM batch_documents
            WHERE job_id=$job AND batch_id=$batch AND workflow_state='active'
              AND document_id IN (SELECT value FROM json_each($documents));
            """;
        command.Parameters.AddWithValue("$job", jobId);
        command.Parameters.AddWithValue("$batch", batchId);
        command.Parameters.AddWithValue("$documents", JsonSerializer.Serialize(documentIds));
        using var reader = command.ExecuteReader();
        var rows = new Dictionary<string, string>(StringComparer.Ordinal);
        while (reader.Read()) rows[reader.GetString(0)] = reader.GetString(1);
        return rows;
    }

    /// <summary>One stored row as its document; a row that no longer parses, or parses to another
    /// document, refuses the set.</summary>
    private DocumentResult AttachLocalConfirmation(string documentId, string json)
    {
        // A row holding JSON null, or parsing to a different id, refuses the set through the same
        // exception.
        var document = JsonSerializer.Deserialize<DocumentResult>(json, _json);
        return document is not null && document.Id == documentId
            ? document
            : throw new InvalidDataException("A stored document of this truth set could not be read.");
    }

    /// <summary>
    /// The document as a whole confirmation saves it: confirmed as a whole, its type verified,
    /// every field and row verified, and nothing left for review.
    /// </summary>
    private static DocumentResult PrepareConfirmedDocument(DocumentResult document) => document with
    {
        ConfirmedAsWhole = true,
        NeedsReview = false,
        DocumentTypeVerified = true,
        Fields = [.. document.Fields.Select(field => field with { Verified = true, NeedsReview = false })],
        LineItems = [.. document.LineItems.Select(row => row with { Verified = true })],
    };

    /// <summary>The proof a whole confirmation carries; a document without a type refuses it.</summary>
    private DocumentConfirmationProof? PrepareConfirmationProof(JobDefinition job, DocumentResult document,
        IReadOnlyList<CorrectionInput> corrections)
        => corrections.Any(IsWholeConfirmation) ? TryCaptureDocumentConfirmationProof(job, document, true) : null;

    /// <summary>
    /// Frees the positions a chunk grows into: every active document stored after the chunk's
    /// last removed one moves down by the growth, last first, so each write lands on a free slot.
    /// </summary>
    private void MakeRoomForChunk(string jobId, string batchId, IReadOnlyList<string> before,
        IReadOnlyList<string> after, IReadOnlySet<string> removed)
    {
        // Growth is the net number of documents added. last is the final removed id in stored
        // order; with no growth or no such id, nothing moves.
        var growth = after.Count - before.Count;
        var last = before.LastOrDefault(removed.Contains);
        if (growth <= 0 || last is null) return;
        using var guard = Enter(nameof(MakeRoomForChunk));
        using var transaction = _connection.BeginTransaction(deferred: false);
        var moves = new List<(string DocumentId, long Position)>();
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            // Rows are read highest position first. Moving them in that order means each target
            // slot has already been vacated.
            command.CommandText = """
                SELECT document_id, position FROM batch_documents
                WHERE job_id=$job AND batch_id=$batch AND workflow_state='active'
                  AND position > (SELECT position FROM batch_documents
                      WHERE batch_id=$batch AND document_id=$last AND workflow_state='active')
                ORDER BY position DESC;
                """;
            command.Parameters.AddWithValue("$job", jobId);
            command.Parameters.AddWithValue("$batch", batchId);
            command.Parameters.AddWithValue("$last", last);
            using var reader = command.ExecuteReader();
            while (reader.Read()) moves.Add((reader.GetString(0), reader.GetInt64(1) + growth));
        }
        MoveDocumentRows(transaction, batchId, moves);
        transaction.Commit();
    }
}
