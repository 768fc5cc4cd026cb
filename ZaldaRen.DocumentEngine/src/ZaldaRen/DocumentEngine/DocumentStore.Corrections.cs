/*
 * Saves a batch of document corrections in two passes. A read pass uses a rolled-back transaction
 * to capture the job, the batch and several stamps. Each entry is then checked and prepared in
 * memory, and confirmation proofs are captured outside the write gate. A write pass takes the gate
 * and an immediate transaction, rereads everything, and throws if any stamp or requested document
 * differs from what was proved. Only then does it save the batch, write the answer ledger through
 * WriteAnswerLedger, refresh boundary teaching and layout debt, and commit, with follow-up work
 * run after the commit.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore
{
    /// <summary>
    /// A copy of the exact proved document result with the optional local read
    /// model withdrawn.
    /// </summary>
    internal static DocumentResult WithoutReadModel(DocumentResult document)
        => document.Capture is null ? document : document with { Capture = null };

    /// <summary>
    /// Returns the number of prepared entries and the ids of entries whose document was not found
    /// in the batch; those entries are skipped, not treated as errors. An entry that carries
    /// document-confirmed or table-confirmed is checked against the stored document and gets a
    /// proof. Other entries are saved as submitted, after their page content and type authority are
    /// reconciled, with ConfirmedAsWhole cleared. Every check runs before the write transaction, so
    /// a failed check leaves the store untouched.
    /// </summary>
    public CorrectionBatchResult SaveDocumentCorrections(
        string jobId,
        string batchId,
        IReadOnlyList<DocumentCorrectionBatchEntry> entries,
        IReadOnlyDictionary<string, DocumentResult>? expectedDocuments = null,
        int? expectedJobSchemaVersion = null,
        bool forOperator = false)
    {
        // Runs before warming or any read, so if RejectEngineOwnedCorrection throws, nothing has
        // been read or written yet.
        foreach (var correction in entries.SelectMany(entry => entry.Corrections))
        {
            RejectEngineOwnedCorrection(correction);
        }
        // One LayoutEvidenceDebtFor result per correction in the request; only its Membership and
        // Maps flags are used below.
        var layoutDebt = entries
            .SelectMany(entry => entry.Corrections)
            .Select(correction => LayoutEvidenceDebtFor(correction.Kind))
            .ToList();
        // The layout flags are worked out from the request alone and are only acted on after the
        // write. Membership from any correction raises the floor, and Maps from any correction
        // marks anchors as changed.
        var layoutDebtFloor = layoutDebt.Any(debt => debt.Membership);
        var changedLayoutAnchors = layoutDebt.Any(debt => debt.Maps);
        // Ordinal set of the document ids the entries name, with duplicates collapsed. It decides
        // which documents the batch reads load in full, which ones are hashed for the proof check,
        // and which ones count as skeletons.
        var requestedIds = entries.Select(entry => entry.Document.Id).ToHashSet(StringComparer.Ordinal);
        // Diagnosis only (ZALDAREN_TRACE_CALLS).
        Stopwatch? confirmationClock = Environment.GetEnvironmentVariable("ZALDAREN_TRACE_CALLS") == "1"
            ? Stopwatch.StartNew()
            : null;
        // Warms the readings for this batch before any gate is entered; EnterWarmed later takes
        // the same job, batch and forOperator values.
        WarmSaveReadings(jobId, [batchId], forOperator);
        Trace("warm");
        // Disposed explicitly right after the commit; the using also releases it if anything
        // throws before then.
        using var confirmationUnderWay = ConfirmationUnderWay(jobId);
        // Declared outside the read block so that its values outlive the read transaction and can
        // be compared in the write pass.
        JobDefinition proofJob;
        ProcessResult current;
        bool readPartial;
        byte[] readBatchToken;
        long readEvidenceRevision;
        long readDataVersion;
        byte[] readJobToken;
        // The read pass holds the guard only while reading and then rolls back. The slower
        // preparation and proof capture below therefore run without the guard.
        using (var guard = Enter())
        using (var readTransaction = _connection.BeginTransaction())
        using (GatePhases.Begin(this, "confirm-read"))
        {
            GatePhases.NoteCurrent("requested_documents", requestedIds.Count);
            proofJob = ReadJob(readTransaction, jobId)
                ?? throw new InvalidDataException("That job no longer exists.");
            GatePhases.MarkCurrent("read-job");
            // Reads the requested documents in full. readPartial tells whether other documents
            // were left as skeletons, and readBatchToken is the stamp that the write pass compares
            // against.
            current = ReadBatchForCorrections(readTransaction, jobId, batchId, requestedIds, out readPartial, out readBatchToken)
                ?? throw new InvalidDataException("That batch no longer exists.");
            GatePhases.MarkCurrent("read-batch-rest");
            readEvidenceRevision = ReadSuggestionEvidenceRevision(readTransaction, jobId);
            readDataVersion = ReadCorrectionDataVersion(readTransaction);
            GatePhases.MarkCurrent("stamps");
            // The job stamp is the SHA-256 of the job serialized with _json. The write pass
            // computes it the same way, so any change to the job's serialized form aborts the
            // save.
            readJobToken = SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(proofJob, _json));
            // Nothing was written here; the rollback only ends the read transaction.
            readTransaction.Rollback();
            GatePhases.MarkCurrent("job-token");
        }
        Trace("read");
        // A null expectedJobSchemaVersion skips this check; any other value must equal the stored
        // job's SchemaVersion.
        if (expectedJobSchemaVersion is int expectedSchemaVersion && proofJob.SchemaVersion != expectedSchemaVersion)
        {
            throw new InvalidOperationException(StoredRevisionChangedMessage);
        }
        // Each expected document must still exist in the batch as read and must pass
        // SameStoredRevision; a null dictionary checks nothing.
        foreach (var (documentId, expected) in expectedDocuments ?? new Dictionary<string, DocumentResult>())
        {
            var stored = current.Documents.FirstOrDefault(document => document.Id == documentId);
            if (stored is null || !SameStoredRevision(stored, expected))
            {
                throw new InvalidOperationException(StoredRevisionChangedMessage);
            }
        }
        // Baseline hashes of the requested documents as stored at the read pass; ChangedSinceProof
        // compares the write pass's copies against them.
        var expectedDocumentTokens = current.Documents
            .Where(IsRequestedDocument)
            .ToDictionary(document => document.Id, ConfirmationTokenOf, StringComparer.Ordinal);
        // Working copy of the batch. Each prepared document replaces its stored one here, so a
        // later entry for the same id is compared with the earlier entry's result in the token
        // check.
        var currentDocuments = current.Documents.ToList();
        var indexById = new Dictionary<string, int>(StringComparer.Ordinal);
        // If an id occurs more than once in the batch, the last index wins.
        for (var index = 0; index < currentDocuments.Count; index++)
        {
            indexById[currentDocuments[index].Id] = index;
        }
        LearnedTypeNames? proofTypeNames = null;
        var missingIds = new List<string>();
        var preparedEntries = new List<DocumentCorrectionBatchEntry>();
        foreach (var entry in entries)
        {
            // An entry whose document is not in the batch is recorded and skipped rather than
            // rejected; its id comes back in the result.
            if (!indexById.TryGetValue(entry.Document.Id, out var index))
            {
                missingIds.Add(entry.Document.Id);
                continue;
            }
            // Both flags test ordinally, since == on strings is also an ordinal comparison.
            var confirmsWhole = entry.Corrections.Any(correction => correction.Kind
                .Equals("document-confirmed", StringComparison.Ordinal));
            var confirmsTable = entry.Corrections.Any(correction => correction.Kind == "table-confirmed");
            // A table confirmation must be the entry's only correction and must target the entry's
            // own document. The stored document must have pages and a type with exactly one
            // line-items field. For example, an entry holding table-confirmed plus one field
            // correction has a count of 2 and throws.
            if (confirmsTable
                && (entry.Corrections.Count != 1
                    || entry.Corrections[0].TargetId != entry.Document.Id
                    || currentDocuments[index].Pages.Count == 0
                    || TypeOf(proofJob, currentDocuments[index]) is not { } tableType
                    || tableType.Fields.Count(field => field.Kind == "line-items") != 1))
            {
                throw new InvalidDataException("Table confirmation must name one document with one configured table.");
            }
            // Starts from the submitted document but lets PreserveAuthoritativePageContent keep
            // the stored page content. The flag says whether any correction in the entry is a
            // boundary review.
            var document = PreserveAuthoritativePageContent(
                currentDocuments[index],
                entry.Document,
                entry.Corrections.Any(IsBoundaryReviewCorrection));
            // Reconciles type authority against the stored document. The learned type names are
            // passed as a function, so they are only worked out if reconciliation asks for them.
            document = ReconcileSubmittedDocumentTypeAuthority(
                currentDocuments[index],
                document,
                entry.Corrections,
                false,
                LearnedTypeNamesForProof);
            // For a confirmation, the reconciled document must hash the same under
            // ConfirmationDocumentToken as the working copy. A confirmation built on an older view
            // therefore throws instead of saving over newer content.
            if ((confirmsWhole || confirmsTable)
                && !CryptographicOperations.FixedTimeEquals(
                    ConfirmationDocumentToken(document),
                    ConfirmationDocumentToken(currentDocuments[index])))
            {
                throw new InvalidOperationException(
                    "The submitted confirmation was based on an older document. Reopen the document and try again.");
            }
            // This second guard compares reviewed values against the document as read, not the
            // working copy, and gets every entry of the request.
            if ((confirmsWhole || confirmsTable)
                && !ReviewedValuesMatchStored(current.Documents[index], document, entries))
            {
                throw new InvalidOperationException(
                    "The submitted confirmation was based on an older document. Reopen the document and try again.");
            }
            DocumentCorrectionBatchEntry prepared;
            // A whole-document confirmation is rebuilt by PrepareConfirmedDocument, then its typed
            // dates are reread as saved, using the type resolved for the reconciled document.
            if (confirmsWhole)
            {
                prepared = entry with
                {
                    Document = ReadTypedDatesAsSaved(PrepareConfirmedDocument(document), TypeOf(proofJob, document)),
                };
            }
            else if (confirmsTable)
            {
                // A table confirmation marks every row Verified but leaves the document
                // unconfirmed as a whole.
                prepared = entry with
                {
                    Document = document with
                    {
                        LineItems = [.. document.LineItems.Select(row => row with { Verified = true })],
                        ConfirmedAsWhole = false,
                    },
                };
            }
            else
            {
                // A plain correction never confirms the whole document, whatever flag was
                // submitted.
                prepared = entry with { Document = document with { ConfirmedAsWhole = false } };
            }
            // Checked on the prepared entry: a document-confirmed correction aimed at any other id
            // throws. Nothing has been written at this point, so any earlier prepared entries are
            // discarded too.
            if (prepared.Corrections.Any(correction =>
                correction.Kind.Equals("document-confirmed", StringComparison.Ordinal)
                && !correction.TargetId.Equals(prepared.Document.Id, StringComparison.Ordinal)))
            {
                throw new InvalidDataException("A whole-document confirmation must name its saved document.");
            }
            // Later entries for the same id are checked against this version.
            currentDocuments[index] = prepared.Document;
            preparedEntries.Add(prepared);
        }
        // No entry matched a document: the method returns before any proof, gate or write,
        // reporting only the missing ids.
        if (preparedEntries.Count == 0)
        {
            return new CorrectionBatchResult(0, missingIds);
        }
        // Proofs hold resources until they are disposed. If a later capture throws, the catch
        // disposes the proofs already built; once the set exists, the finally disposes it.
        var proofBuilders = new List<DocumentConfirmationProof>();
        try
        {
            // Only entries carrying a document or table confirmation are proved. Each one is
            // settled first and told whether its document sits at the batch's first index.
            foreach (var entry in preparedEntries.Where(entry => entry.Corrections.Any(correction => correction.Kind
                is "document-confirmed" or "table-confirmed")))
            {
                var settled = SettlePreparedConfirmationDocument(
                    proofJob,
                    entry.Document,
                    indexById[entry.Document.Id] == 0);
                proofBuilders.Add(TryCaptureDocumentConfirmationProof(proofJob, settled, true));
            }
        }
        catch
        {
            foreach (var proof in proofBuilders)
            {
                proof.Dispose();
            }
            throw;
        }
        // From here the set owns every proof, and the finally below disposes it on every path.
        var proofs = new DocumentConfirmationProofSet(proofBuilders);
        try
        {
            // Test hook that runs after the proofs exist and before the write gate. Any change
            // made to the job or batch at this point is caught by the stamp comparison below.
            AfterConfirmationSaveProofsCapturedForTests?.Invoke(jobId);
            Trace("prepare-and-prove");
            // Enters the write gate using the readings warmed earlier; Enter is handed over as a
            // delegate for the gate to call.
            using (var operatorGate = EnterWarmed(jobId, [batchId], () => Enter(), forOperator, true))
            {
                Trace("gate");
                using (GatePhases.Begin(this, "confirm-write"))
                {
                    GatePhases.NoteCurrent("requested_documents", requestedIds.Count);
                    // deferred: false begins the transaction at once, so SQLite takes the write
                    // lock before the reread and no other writer can slip in before the commit.
                    using var transaction = _connection.BeginTransaction(deferred: false);
                    var job = ReadJob(transaction, jobId)
                        ?? throw new InvalidDataException("That job no longer exists.");
                    GatePhases.MarkCurrent("read-job");
                    // Makes the same partial read as the read pass with the same requested ids, so
                    // its token and partial flag can be compared directly.
                    var durableCurrent = ReadBatchForCorrections(transaction, jobId, batchId, requestedIds, out var durablePartial, out var durableBatchToken)
                        ?? throw new InvalidDataException("That batch no longer exists.");
                    GatePhases.MarkCurrent("read-batch-rest");
                    var durableJobToken = SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(job, _json));
                    // Any difference here throws: the job hash, the batch token, the partial flag,
                    // the evidence revision, the data version, or the hash of any requested
                    // document. The proofs may then describe stale data, and the uncommitted
                    // transaction is rolled back when it is disposed.
                    if (!CryptographicOperations.FixedTimeEquals(readJobToken, durableJobToken)
                        || !CryptographicOperations.FixedTimeEquals(readBatchToken, durableBatchToken)
                        || readPartial != durablePartial
                        || readEvidenceRevision != ReadSuggestionEvidenceRevision(transaction, jobId)
                        || readDataVersion != ReadCorrectionDataVersion(transaction)
                        || durableCurrent.Documents.Where(WasProved).Any(ChangedSinceProof))
                    {
                        throw new InvalidOperationException(
                            "The job or batch changed while its document confirmations were being proved. Try again.");
                    }
                    GatePhases.MarkCurrent("stamps");
                    Trace("durable-read");
                    // Export holds are cleared for every prepared document, whether or not it was
                    // confirmed.
                    ClearReturnedExportHolds(
                        transaction,
                        batchId,
                        preparedEntries.Select(entry => entry.Document.Id));
                    GatePhases.MarkCurrent("clear-holds");
                    // If an id has several entries, the last entry's document is applied. Each
                    // entry was prepared from the previous one's result, so it carries all of
                    // their changes.
                    var appliedById = preparedEntries.GroupBy(entry => entry.Document.Id, StringComparer.Ordinal)
                        .ToDictionary(group => group.Key, group => group.Last().Document, StringComparer.Ordinal);
                    // Ids with a whole-document confirmation in this request.
                    var confirmedHere = preparedEntries
                        .Where(entry => entry.Corrections.Any(correction => correction.Kind
                            .Equals("document-confirmed", StringComparison.Ordinal)))
                        .Select(entry => entry.Document.Id)
                        .ToHashSet(StringComparer.Ordinal);
                    // Only documents that are both confirmed whole and carry a line-item
                    // correction are flagged. A line-item edit without a whole confirmation leaves
                    // ChangedInReview as it is.
                    foreach (var documentId in preparedEntries
                        .Where(entry => entry.Corrections.Any(correction => correction.Kind is "line-item-added"
                            or "line-item-verified" or "line-item-changed" or "line-item-removed" or "line-item-questioned"))
                        .Select(entry => entry.Document.Id)
                        .Where(confirmedHere.Contains)
                        .ToHashSet(StringComparer.Ordinal))
                    {
                        if (appliedById[documentId].ChangedInReview != true)
                        {
                            // This pass is a reviewable change: mark it before the
                            // document's record is rebuilt.
                            appliedById[documentId] = appliedById[documentId] with { ChangedInReview = true };
                        }
                    }
                    // Snapshotted before the rebuild below replaces those rows.
                    var waitedBeforeConfirmation = durableCurrent.Documents
                        .Where(document => document.Id is not null && confirmedHere.Contains(document.Id))
                        .GroupBy(document => document.Id!, StringComparer.Ordinal)
                        .ToDictionary(group => group.Key, group => group.Any(document =>
                            document.NeedsReview && !document.ConfirmedAsWhole), StringComparer.Ordinal);
                    // Stored documents keep their stored order, with each applied document swapped
                    // in by id; documents that were not requested pass through unchanged.
                    var documents = durableCurrent.Documents
                        .Select(document =>
                            document.Id is not null && appliedById.TryGetValue(document.Id, out var applied) ? applied : document)
                        .ToList();
                    // Boundaries are replaced if any correction is a whole confirmation or one of
                    // the boundary kinds, or if its metadata sets confirmedWithDocument.
                    var replaceBoundaries = preparedEntries.SelectMany(entry => entry.Corrections).Any(correction => correction.Kind
                        is "document-confirmed"
                        or "boundary-verified"
                        or "boundary-split"
                        or "boundary-merge"
                        or "boundary-undo"
                        || ReadMetadataBoolean(correction.MetadataJson, "confirmedWithDocument"));
                    // The durable read, with only the documents list replaced.
                    var snapshot = durableCurrent with { Documents = documents };
                    // The skeleton ids, the documents not requested, are passed only when the batch
                    // was read partially. A full read passes null.
                    IReadOnlyCollection<string>? skeletonDocumentIds = durablePartial
                        ? durableCurrent.Documents.Where(IsSkeleton).Select(document => document.Id).ToList()
                        : null;
                    // The same ids as confirmedHere, handed to SaveBatch as the documents whose
                    // existing content is protected.
                    var protectExistingContentIds = preparedEntries
                        .Where(entry => entry.Corrections.Any(correction => correction.Kind == "document-confirmed"))
                        .Select(entry => entry.Document.Id)
                        .ToHashSet(StringComparer.Ordinal);
                    // Writes the snapshot for the prepared ids in the same transaction as the
                    // ledger events that follow, so either both persist or neither does.
                    SaveBatch(
                        transaction,
                        jobId,
                        snapshot,
                        preparedEntries.Select(entry => entry.Document.Id).ToList(),
                        null,
                        skeletonDocumentIds,
                        false,
                        protectExistingContentIds,
                        replaceBoundaries);
                    GatePhases.MarkCurrent("save-rest");
                    Trace("save");

                    // Every event written for this request shares one timestamp. No written map is
                    // passed, so each correction is sealed without a confirmed document or job.
                    WriteAnswerLedger(
                        transaction,
                        job,
                        jobId,
                        batchId,
                        preparedEntries,
                        proofs.Proofs,
                        waitedBeforeConfirmation,
                        DateTimeOffset.UtcNow);
                    GatePhases.MarkCurrent("answer-ledger");
                    Trace("ledger");
                    // Boundary teaching is refreshed only when boundaries were replaced above.
                    if (replaceBoundaries)
                    {
                        RefreshBoundaryTeaching(transaction, jobId, batchId);
                    }
                    GatePhases.MarkCurrent("boundary-teaching");
                    Trace("teaching");
                    // The layout evidence is marked dirty inside the transaction; the catch-up
                    // work is queued only after the commit.
                    if (changedLayoutAnchors || layoutDebtFloor)
                    {
                        MarkLayoutEvidenceDirty(
                            transaction,
                            jobId,
                            batchId,
                            layoutDebtFloor,
                            changedLayoutAnchors);
                    }
                    GatePhases.MarkCurrent("layout-debt");

                    // Test hook at the last point before the commit.
                    BeforeCorrectionCommitForTests?.Invoke(jobId);
                    transaction.Commit();
                    // Released right after the commit rather than at the end of the method, so the
                    // after-commit work below runs with the confirmation no longer under way.
                    confirmationUnderWay.Dispose();
                    GatePhases.MarkCurrent("commit");
                    Trace("commit");
                    // Everything from here runs after the commit, so an exception below leaves the
                    // saved corrections in place.
                    PruneLedgerJournalIfGrown();
                    if (changedLayoutAnchors || layoutDebtFloor)
                    {
                        QueueLayoutCatchUpForConfirmation(jobId);
                    }
                    if (changedLayoutAnchors)
                    {
                        // Raised only when anchors changed; a membership-only debt queues catch-up
                        // work but raises no event.
                        FieldEvidenceChanged?.Invoke(jobId);
                    }
                    RefreshScalarRecipeReadingsAfterCommit(jobId);
                    Trace("after-commit");
                    // Counts prepared entries, so two entries for the same document count twice.
                    return new CorrectionBatchResult(preparedEntries.Count, missingIds);
                }
            }
        }
        finally
        {
            // Disposes the proofs whether the save committed or threw.
            proofs.Dispose();
        }

        // Logs the phase and the milliseconds since the previous phase, then restarts the clock,
        // so each figure is that phase's own duration. For example, calls at 40 ms and then 95 ms
        // of total time log 40 and 55.
        void Trace(string phase)
        {
            if (confirmationClock is null)
                return;
            EngineLog.Write($"@@CONFIRMATION-PHASE@@ phase={EngineLogTerm.Word(phase)} duration_ms={confirmationClock.ElapsedMilliseconds}");
            confirmationClock.Restart();
        }

        bool IsRequestedDocument(DocumentResult document) => requestedIds.Contains(document.Id);

        // Uses the same test as IsRequestedDocument: the documents hashed at the read pass are
        // exactly the ones the write pass rechecks.
        bool WasProved(DocumentResult document) => requestedIds.Contains(document.Id);

        // Skeletons are the rest of a partial read, the documents not requested.
        bool IsSkeleton(DocumentResult document) => !requestedIds.Contains(document.Id);

        // The token is the SHA-256 of the document serialized with the store's _json options, so
        // any change to the serialized shape or to those options changes every token.
        byte[] ConfirmationTokenOf(DocumentResult document) =>
            SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(document, _json));

        // A document with no expected token counts as changed. The hash uses the same options as
        // ConfirmationTokenOf, or every comparison would differ.
        bool ChangedSinceProof(DocumentResult document) =>
            !expectedDocumentTokens.TryGetValue(document.Id, out var expected)
            || !CryptographicOperations.FixedTimeEquals(expected, ConfirmationTokenOf(document));

        // Computed once and kept; a null result is not kept, so it is looked up again.
        LearnedTypeNames LearnedTypeNamesForProof() => proofTypeNames ??= LearnedTypeNamesOf(proofJob);
    }

    /// <summary>
    /// Works through each correction in order. It seals the correction, inserts its event, then
    /// applies boundary, document-type and field-value verification from the sealed form. The proof
    /// and the waited flag are looked up by document id and are null when absent. A written map,
    /// when given, supplies the confirmed document and passes the job to sealing;
    /// SaveDocumentCorrections passes none.
    /// </summary>
    private void WriteAnswerLedger(
        SqliteTransaction transaction,
        JobDefinition job,
        string jobId,
        string batchId,
        IReadOnlyList<DocumentCorrectionBatchEntry> applied,
        IReadOnlyDictionary<string, DocumentConfirmationProof> proofs,
        IReadOnlyDictionary<string, bool> waitedBeforeConfirmation,
        DateTimeOffset occurredAt,
        IReadOnlyDictionary<string, DocumentResult>? written = null)
    {
        foreach (var entry in applied)
        {
            foreach (var correction in entry.Corrections)
            {
                // Looked up for each correction, although the result depends only on the entry's
                // document.
                proofs.TryGetValue(entry.Document.Id, out var proof);
                bool? waited = waitedBeforeConfirmation.TryGetValue(entry.Document.Id, out var wasWaiting)
                    ? wasWaiting
                    : null;
                // Every later step uses the sealed correction, not the submitted one, so its Kind
                // decides the branch below.
                var structuredCorrection = SealWholeDocumentConfirmation(
                    transaction,
                    jobId,
                    batchId,
                    correction,
                    proof,
                    waited,
                    written is not null && written.TryGetValue(entry.Document.Id, out var confirmed)
                        ? confirmed
                        : null,
                    written is null ? null : job);
                InsertCorrectionEvent(transaction, jobId, batchId, occurredAt, structuredCorrection);
                ApplyBoundaryVerification(transaction, jobId, batchId, structuredCorrection, occurredAt);
                ApplyDocumentTypeVerification(
                    transaction,
                    jobId,
                    batchId,
                    structuredCorrection,
                    occurredAt,
                    written: written is not null && written.TryGetValue(entry.Document.Id, out var typedCorrection)
                        ? typedCorrection
                        : null);
                ApplyFieldValueVerification(transaction, jobId, batchId, structuredCorrection, occurredAt);

                // A whole confirmation also records the table, with every visible row verified,
                // and the confirmed blank field values. Both are attributed to the confirmedBy
                // value read from the sealed correction's metadata.
                if (structuredCorrection.Kind.Equals("document-confirmed", StringComparison.Ordinal))
                {
                    var confirmedBy = ReadJsonString(structuredCorrection.MetadataJson, "confirmedBy");
                    AppendConfirmedLineItems(
                        transaction,
                        job,
                        jobId,
                        batchId,
                        entry.Document,
                        occurredAt,
                        structurallyVerifyVisibleRows: true,
                        confirmedBy: confirmedBy);
                    AppendConfirmedBlankFieldValues(
                        transaction,
                        jobId,
                        batchId,
                        entry.Document,
                        occurredAt,
                        confirmedBy);
                }
                else if (structuredCorrection.Kind == "table-confirmed")
                {
                    // A table confirmation with no proof for its document throws, which discards
                    // everything the caller's transaction has written so far.
                    if (proof is null)
                    {
                        throw new InvalidDataException("Table confirmation lost its page proof.");
                    }
                    // Rows are recorded as confirmed, each keeping its own Verified flag, with no
                    // confirmedBy.
                    AppendConfirmedLineItems(
                        transaction,
                        job,
                        jobId,
                        batchId,
                        entry.Document,
                        occurredAt,
                        structurallyVerifyVisibleRows: false,
                        confirmedBy: null);
                }
            }
        }
    }
    /// <summary>
    /// Records a confirmed document's table as the person's answer: one line-items-verified event
    /// holding the rows as they stand, the form the table truth replays. A document whose type
    /// has no table records none. A whole-document confirmation verifies every visible row; a
    /// table confirmation records the rows as the person confirmed them.
    /// </summary>
    private void AppendConfirmedLineItems(SqliteTransaction transaction, JobDefinition job, string jobId,
        string batchId, DocumentResult document, DateTimeOffset occurredAt,
        bool structurallyVerifyVisibleRows, string? confirmedBy)
    {
        // Field kinds are matched ignoring case here. A document whose type cannot be resolved, or
        // whose type has no line-items field, records nothing.
        if (TypeOf(job, document) is not { } type
            || !type.Fields.Any(field => field.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase)))
            return;
        // A whole confirmation copies the rows with Verified set; otherwise the document's row
        // list is used as is.
        IReadOnlyList<LineItemRow> rows = structurallyVerifyVisibleRows
            ? [.. document.LineItems.Select(row => row with { Verified = true })]
            : document.LineItems;
        // Metadata stays null unless confirmedBy is given, in which case it is a JSON object with
        // that single key.
        var metadata = confirmedBy is null
            ? null
            : new System.Text.Json.Nodes.JsonObject { ["confirmedBy"] = confirmedBy }.ToJsonString();
        // The event targets the document id, and its payload holds the document id and rows
        // serialized with the store's _json options.
        InsertCorrectionEvent(transaction, jobId, batchId, occurredAt, new CorrectionInput(
            "line-items-verified", document.Id, null,
            JsonSerializer.Serialize(new VerifiedRowsPayload(document.Id, rows), _json), metadata));
    }
}
