/*
 * Saves one user correction against a job's batch inside a single immediate SQLite transaction,
 * and rebuilds the correction ledgers that later reads draw on. SaveCorrection and
 * SavePageCorrection both run SaveCorrectionCore, then wake layout catch-up when the correction
 * kind leaves layout evidence debt. For a "document-confirmed" correction, the core first compares
 * tokens and takes digests in a read-only preflight that is rolled back. It captures a proof
 * outside the write lock, then recomputes the digests inside the write transaction. Only if they
 * still match does it save the batch, seal the proof's fingerprint into the metadata, append the
 * event and verifications, and commit.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Builds the inherited fast-reader evidence for one job from two tables, read in the caller's
    /// transaction. Rows from both tables are collected before the result is chosen.
    /// </summary>
    private FastReaderTrackRecord.InheritedEvidence InheritedFastReaderEvidence(SqliteTransaction transaction, string jobId)
    {
        var counts = new List<FastReaderTrackRecord.ShapeCount>();
        var confirmed = new List<FastReaderTrackRecord.ConfirmedShape>();
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "SELECT source, document_type, field_name, shape, right_count, answers\nFROM inherited_fast_reader_readings WHERE job_id = $j;";
            command.Parameters.AddWithValue("$j", jobId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // A count row is kept only when 0 <= right <= answers <= 1,000,000, which keeps
                // both values within int range for the casts. For example, right=3 with answers=2
                // is skipped, and so is answers=2,000,000.
                var right = reader.GetInt64(4); var answers = reader.GetInt64(5);
                if (answers <= 1_000_000 && right >= 0 && right <= answers)
                    counts.Add(new(reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3), (int)right, (int)answers));
            }
        }
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "SELECT document_type, field_name, shape FROM inherited_confirmed_shapes WHERE job_id = $j;";
            command.Parameters.AddWithValue("$j", jobId);
            using var reader = command.ExecuteReader();
            while (reader.Read()) confirmed.Add(new(reader.GetString(0), reader.GetString(1), reader.GetString(2)));
        }
        // When neither table has rows for the job, the shared None value is returned instead of an
        // instance holding two empty lists.
        return counts.Count == 0 && confirmed.Count == 0 ? FastReaderTrackRecord.InheritedEvidence.None : new(counts, confirmed);
    }
    /// <summary>
    /// Context string is the schema version, a colon, then the uppercase hex SHA-256 of the
    /// serialized document types. Changing either the version or any document type yields a
    /// different string.
    /// </summary>
    private string LedgerContext(JobDefinition job) => job.SchemaVersion + ":" + Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(job.DocumentTypes, _json)));
    /// <summary>
    /// Per-document answer ledger derived under the "answer-ledger" name and the job's ledger
    /// context. LoadLedgerParts does the loading for the ids it is given.
    /// </summary>
    internal DocumentParts<AnswerLedgerPart> AnswerLedgerParts(SqliteTransaction? transaction, JobDefinition job) =>
        DeriveByDocument(
            transaction,
            job.Id,
            "answer-ledger",
            LedgerContext(job),
            ids => LoadLedgerParts(transaction!, job, ids),
            LedgerSources);

    /// <summary>
    /// Flattens every part's rows and sorts them with AnswerOrder.Comparer. The resulting pair
    /// order therefore comes from the rows themselves, not from the order of the Parts dictionary.
    /// </summary>
    private static List<CorrectionRules.Pair> CorrectionPairs(DocumentParts<AnswerLedgerPart> answers) => answers.Parts.Values
        .SelectMany(part => part.Rows)
        .OrderBy(row => row.Order, AnswerOrder.Comparer)
        .Select(row => row.Pair)
        .ToList();

    /// <summary>
    /// Shares the answer ledger's context string but derives under "table-pairs", and passes no
    /// sources argument.
    /// </summary>
    internal DocumentParts<TablePairPart> TablePairParts(SqliteTransaction? transaction, JobDefinition job) =>
        DeriveByDocument(
            transaction,
            job.Id,
            "table-pairs",
            LedgerContext(job),
            ids => LoadTablePairs(transaction!, job, ids));

    /// <summary>
    /// Table pairs are ordered by the batch they were observed in, then by document key, both
    /// ordinal, which gives a stable order independent of culture and dictionary order.
    /// </summary>
    private static List<CorrectionRules.TablePair> TablePairs(DocumentParts<TablePairPart> tables) => tables.Parts
        .SelectMany(part => part.Value.Pairs.Select(pair => (Batch: pair.Row, part.Key, Pair: pair.Pair)))
        .OrderBy(item => item.Batch, StringComparer.Ordinal)
        .ThenBy(item => item.Key, StringComparer.Ordinal)
        .Select(item => item.Pair)
        .ToList();

    /// <summary>
    /// Test read of both ledgers under the store guard with no transaction. It throws when the job
    /// is gone rather than returning empty lists.
    /// </summary>
    internal (List<CorrectionRules.Pair> Pairs, List<CorrectionRules.TablePair> TablePairs) ReadCorrectionLedgerForTests(string jobId)
    {
        using var guard = Enter();
        var job = ReadJob(jobId) ?? throw new InvalidDataException("That job no longer exists.");
        return (CorrectionPairs(AnswerLedgerParts(null, job)), TablePairs(TablePairParts(null, job)));
    }

    /// <summary>
    /// Public entry point. It disallows page-mutation corrections and forwards the caller's changed
    /// ids and durable batch to the core.
    /// </summary>
    public ProcessResult SaveCorrection(string jobId, ProcessResult result, CorrectionInput correction, IReadOnlyCollection<string>? changedDocumentIds = null, ProcessResult? durableBatch = null)
    {
        var saved = SaveCorrectionCore(jobId, result, correction, changedDocumentIds, false, null, null, null, null, durableBatch);
        // Confirming a page's evidence debt makes the page contributable to a recipe, and a
        // skeleton corrected a second time retracts its edge in a page already sealed. Either
        // way the worker is woken to move the page now rather than when the app restarts.
        var (becameContributable, retractedSealedEdge) = LayoutEvidenceDebtFor(correction.Kind);
        // Debt flags come from the correction kind alone. Catch-up is queued only after the save
        // has returned, so it is never queued for a correction that failed.
        if (becameContributable || retractedSealedEdge) QueueLayoutCatchUpForConfirmation(jobId);
        if (retractedSealedEdge) FieldEvidenceChanged?.Invoke(jobId);
        return saved;
    }

    /// <summary>
    /// Same follow-up as SaveCorrection, but page-mutation corrections are allowed and no changed
    /// document ids or durable batch are passed.
    /// </summary>
    private ProcessResult SavePageCorrection(string jobId, ProcessResult result, CorrectionInput correction)
    {
        var saved = SaveCorrectionCore(jobId, result, correction, null, true, null, null, null, null, null);
        var (becameContributable, retractedSealedEdge) = LayoutEvidenceDebtFor(correction.Kind);
        if (becameContributable || retractedSealedEdge) QueueLayoutCatchUpForConfirmation(jobId);
        if (retractedSealedEdge) FieldEvidenceChanged?.Invoke(jobId);
        return saved;
    }

    /// <summary>
    /// Order matters throughout. Validation and type reconciliation run first, then the
    /// confirmation preflight and proof, then one write transaction holding the digest recheck,
    /// batch save, event and verifications, and finally post-commit upkeep.
    /// </summary>
    private ProcessResult SaveCorrectionCore(string jobId, ProcessResult result, CorrectionInput correction, IReadOnlyCollection<string>? changedDocumentIds, bool allowPageMutationCorrection, IReadOnlyCollection<string>? skeletonDocumentIds = null, DocumentResult? authoritativeDocument = null, DocumentResult? expectedDocument = null, int? expectedJobSchemaVersion = null, ProcessResult? durableBatch = null)
    {
        // Engine-owned kinds are rejected before anything is read. Table confirmations are refused
        // here as well, since they have their own operation.
        RejectEngineOwnedCorrection(correction, allowPageMutationCorrection);
        if (correction.Kind == "table-confirmed")
            throw new InvalidDataException("Table confirmation requires the revision-fenced document correction operation.");
        if (authoritativeDocument is not null)
        { // Targeted single-document/table confirmation cannot overwrite a concurrent
          // whole-revision review edit. No document-type submission is admitted here.
            if (IsStructuralBoundaryCorrection(correction) || correction.Kind.Equals("document-confirmed", StringComparison.Ordinal) ||
                changedDocumentIds is not { Count: 1 } || !changedDocumentIds.Contains(authoritativeDocument.Id))
                throw new InvalidDataException("A targeted correction must name its authoritative document.");
            // Only the authoritative document is reconciled against the correction. Every other
            // submitted document passes through unchanged.
            result = result with { Documents = [.. result.Documents.Select(document => document.Id.Equals(authoritativeDocument.Id, StringComparison.Ordinal) ? ReconcileSubmittedDocumentTypeAuthority(authoritativeDocument, document, [correction], false, TypeIdentitiesOf(jobId)) : document)] };
        }
        else
            result = ReconcileSubmittedDocumentTypeAuthority(jobId, result, correction, changedDocumentIds, durableBatch);
        // Debt is read from the kind as submitted, before sealing rewrites the correction's
        // metadata.
        var layoutEvidenceDebt = LayoutEvidenceDebtFor(correction.Kind);
        var wholeDocumentConfirmation = correction.Kind.Equals("document-confirmed", StringComparison.Ordinal);
        // A whole-document confirmation needs exactly one changed id, and it must equal the
        // target. For example, changed ids {"d1","d2"} with target "d1" throw.
        if (wholeDocumentConfirmation && (changedDocumentIds is not { Count: 1 } || !changedDocumentIds.Contains(correction.TargetId, StringComparer.Ordinal)))
            throw new InvalidDataException("A whole-document confirmation must name the one document being saved.");
        // Both tokens are taken from the batch as the client submitted it, before
        // PrepareWholeDocumentConfirmation alters the target. The preflight can then compare them
        // with what is stored.
        var submittedEnvelopeToken = wholeDocumentConfirmation ? ConfirmationBatchEnvelopeToken(result) : null;
        var submittedConfirmationToken = wholeDocumentConfirmation
            ? ConfirmationDocumentToken(result.Documents.Single(document => document.Id.Equals(correction.TargetId, StringComparison.Ordinal)))
            : null;
        result = PrepareWholeDocumentConfirmation(result, correction, changedDocumentIds);

        DocumentConfirmationProof? confirmationProof = null;
        byte[]? confirmationJobDigest = null;
        byte[]? confirmationBatchDigest = null;
        // Readings are warmed for this batch before any guard or transaction is opened.
        WarmSaveReadings(jobId, [result.BatchId], true, false);
        // Confirmation marker for this job. It is disposed explicitly right after commit, and by
        // the using when the save throws.
        using var confirmation = wholeDocumentConfirmation ? ConfirmationUnderWay(jobId) : null;
        try
        {
            JobDefinition? confirmationJob = null;
            if (wholeDocumentConfirmation)
            {
                // Preflight holds the guard only while it reads. Its transaction is rolled back,
                // so the slower proof capture below runs without the lock.
                using (var preflight = Enter())
                {
                    using var reader = _connection.BeginTransaction();
                    confirmationJob = ReadJob(reader, jobId) ?? throw new InvalidDataException("The job changed before its confirmation could be sealed.");
                    var batch = ReadBatch(reader, jobId, result.BatchId) ?? throw new InvalidDataException("The batch changed before its confirmation could be sealed.");
                    // Digests of the job and batch as seen here. The write transaction recomputes
                    // them and refuses to save if either has moved in between.
                    confirmationJobDigest = SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(confirmationJob, _json));
                    confirmationBatchDigest = SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(batch, _json));
                    var current = batch.Documents.SingleOrDefault(document => document.Id.Equals(correction.TargetId, StringComparison.Ordinal))
                        ?? throw new InvalidOperationException("The document changed before its confirmation could be proved. Reopen it and try again.");
                    // A null token also throws. FixedTimeEquals returns false when lengths differ,
                    // so a shorter or longer stored token counts as a mismatch.
                    if (submittedEnvelopeToken is null || !CryptographicOperations.FixedTimeEquals(submittedEnvelopeToken, ConfirmationBatchEnvelopeToken(batch)))
                        throw new InvalidOperationException("The submitted document confirmation was based on an older batch. Reopen the document and try again.");
                    if (submittedConfirmationToken is null || !CryptographicOperations.FixedTimeEquals(submittedConfirmationToken, ConfirmationDocumentToken(current)))
                        throw new InvalidOperationException("The submitted confirmation was based on an older document. Reopen the document and try again.");
                    reader.Rollback();
                }
                // The target is looked up again in the submitted, already prepared batch, not in
                // the stored one.
                var candidateDocument = result.Documents.SingleOrDefault(document => document.Id.Equals(correction.TargetId, StringComparison.Ordinal)) ?? throw new InvalidDataException("The document changed before its confirmation could be sealed.");
                var proofDocumentIndex = result.Documents.ToList().FindIndex(document => document.Id.Equals(correction.TargetId, StringComparison.Ordinal));
                var readDocument = ReadTypedDatesAsSaved(candidateDocument, TypeOf(confirmationJob!, candidateDocument));
                // The batch is rebuilt only when date reading produced a new instance. The
                // document at the target's index is swapped and all others are kept.
                if (!ReferenceEquals(readDocument, candidateDocument)) result = result with { Documents = [.. result.Documents.Select((document, index) => index == proofDocumentIndex ? readDocument : document)] };
                // The settled copy is used only for the proof; result keeps the unsettled
                // document. A target at index 0 is treated as opening the batch.
                candidateDocument = SettlePreparedConfirmationDocument(confirmationJob!, readDocument, proofDocumentIndex == 0);
                // Proof capture happens outside any guard. The proof is disposed in the finally
                // block whether or not the save commits.
                confirmationProof = TryCaptureDocumentConfirmationProof(confirmationJob!, candidateDocument, true);
                AfterConfirmationSaveProofsCapturedForTests?.Invoke(jobId);
            }
            JobDefinition? jobBeforeCorrection = null;
            // With deferred set to false, the transaction takes SQLite's write lock when it begins
            // rather than at its first write.
            using var guard = EnterWarmed(jobId, [result.BatchId], () => Enter(), true, true);
            using var transaction = _connection.BeginTransaction(deferred: false);
            if (wholeDocumentConfirmation)
            {
                // The job read here is kept as jobBeforeCorrection for the line-item step, because
                // it is the version the digests just proved.
                var freshJob = ReadJob(transaction, jobId) ?? throw new InvalidDataException("The job changed before its confirmation could be sealed.");
                jobBeforeCorrection = freshJob;
                var freshBatch = ReadBatch(transaction, jobId, result.BatchId);
                if (freshBatch is null)
                    throw new InvalidDataException("The batch changed before its confirmation could be sealed.");
                var currentJobDigest = SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(freshJob, _json));
                var currentBatchDigest = SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(freshBatch, _json));
                // Any change to the job or batch between the preflight and this point aborts the
                // save. The uncommitted transaction is rolled back when it is disposed.
                if (confirmationJobDigest is null || confirmationBatchDigest is null || !CryptographicOperations.FixedTimeEquals(confirmationJobDigest, currentJobDigest)
                    || !CryptographicOperations.FixedTimeEquals(confirmationBatchDigest, currentBatchDigest))
                    throw new InvalidOperationException("The job or batch changed while its document confirmation was being proved. Try again.");
            }
            // The revision fence passes only when the expected document is the target, its active
            // row still exists, and an expected schema version was given and equals the current
            // job's. Both documents must also serialize identically after AsRead; otherwise the
            // stored work is left untouched.
            if (expectedDocument is not null)
            {
                using var current = _connection.CreateCommand();
                current.Transaction = transaction;
                current.CommandText = "SELECT document_json FROM batch_documents WHERE job_id=$job AND batch_id=$batch AND document_id=$document AND workflow_state='active';";
                current.Parameters.AddWithValue("$job", jobId);
                current.Parameters.AddWithValue("$batch", result.BatchId);
                current.Parameters.AddWithValue("$document", expectedDocument.Id);
                var storedJson = current.ExecuteScalar() as string;
                var stored = storedJson is null ? null : JsonSerializer.Deserialize<DocumentResult>(storedJson, _json);
                if (!(expectedDocument.Id == correction.TargetId && stored is not null && expectedJobSchemaVersion is { } expectedSchema
                    && ReadJob(transaction, jobId) is { } freshAcceptedJob && freshAcceptedJob.SchemaVersion == expectedSchema
                    && JsonSerializer.Serialize(AsRead(stored), _json) == JsonSerializer.Serialize(AsRead(expectedDocument), _json)))
                    throw new InvalidOperationException("The document or job changed while its fields were being read. The newer work was preserved.");
            }
            // Export holds are cleared only for the changed ids. With no changed ids, none are
            // cleared.
            ClearReturnedExportHolds(transaction, result.BatchId, changedDocumentIds ?? []);
            // Confirmations skip the in-review marking; the pending-confirmation set passed to
            // SaveBatch covers them instead.
            if (!wholeDocumentConfirmation) result = MarkChangedInReview(transaction, jobId, result, correction, changedDocumentIds);
            // The active row has to be read before SaveBatch overwrites it. Otherwise the waited
            // flag would describe the confirmed document rather than the one under review.
            var confirmationWaited = correction.Kind == "document-confirmed"
                ? ReadWaitedBeforeConfirmation(transaction, jobId, result.BatchId, correction.TargetId)
                : null;
            SaveBatch(transaction, jobId, result, changedDocumentIds, null, skeletonDocumentIds,
                pendingWholeConfirmations: wholeDocumentConfirmation
                    ? new HashSet<string>(StringComparer.Ordinal) { correction.TargetId }
                    : null);
            // One timestamp is shared by the event row, the verifications, and the line items
            // appended for this correction.
            var savedAt = DateTimeOffset.UtcNow;
            // No written document or job is passed, so the seal checks only that the proof exists
            // and names the target. From here on, correction carries the sealed metadata.
            correction = SealWholeDocumentConfirmation(
                transaction,
                jobId,
                result.BatchId,
                correction,
                confirmationProof,
                confirmationWaited);
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "INSERT INTO correction_events(event_id, job_id, batch_id, occurred_at, kind, target_id, before_json, after_json, metadata_json)\nVALUES ($eventId, $jobId, $batchId, $occurredAt, $kind, $targetId, $before, $after, $metadata);";
            // Each event gets a fresh GUID in "N" form, 32 hex digits with no hyphens. The
            // timestamp uses the round-trip "O" format.
            command.Parameters.AddWithValue("$eventId", Guid.NewGuid().ToString("N"));
            command.Parameters.AddWithValue("$jobId", jobId);
            command.Parameters.AddWithValue("$batchId", result.BatchId);
            command.Parameters.AddWithValue("$occurredAt", savedAt.ToString("O"));
            command.Parameters.AddWithValue("$kind", correction.Kind);
            command.Parameters.AddWithValue("$targetId", correction.TargetId);
            // Absent before, after and metadata values are stored as SQL NULL, not as empty
            // strings.
            command.Parameters.AddWithValue("$before", (object?)correction.BeforeJson ?? DBNull.Value);
            command.Parameters.AddWithValue("$after", (object?)correction.AfterJson ?? DBNull.Value);
            command.Parameters.AddWithValue("$metadata", (object?)correction.MetadataJson ?? DBNull.Value);
            command.ExecuteNonQuery();
            // All three verification steps receive the sealed correction. They are applied after
            // the event row so that each reads the same kind and metadata.
            ApplyBoundaryVerification(transaction, jobId, result.BatchId, correction, savedAt);
            ApplyDocumentTypeVerification(transaction, jobId, result.BatchId, correction, savedAt);
            ApplyFieldValueVerification(transaction, jobId, result.BatchId, correction, savedAt);
            if (correction.Kind.Equals("document-confirmed", StringComparison.Ordinal))
            {
                // jobBeforeCorrection is set only by the confirmation branch, and this block runs
                // only for confirmations. The confirmer is read from the sealed metadata.
                AppendConfirmedLineItems(transaction, jobBeforeCorrection ?? throw new InvalidOperationException("The confirmed document lost its job definition."), jobId, result.BatchId, result.Documents.Single(document => document.Id.Equals(correction.TargetId, StringComparison.Ordinal)), savedAt, true, ReadJsonString(correction.MetadataJson, "confirmedBy"));
                AppendConfirmedBlankFieldValues(transaction, jobId, result.BatchId, result.Documents.Single(document => document.Id.Equals(correction.TargetId, StringComparison.Ordinal)), savedAt, ReadJsonString(correction.MetadataJson, "confirmedBy"));
            }
            // Boundary teaching is refreshed for confirmations, boundary edits, and field
            // verifications flagged confirmedWithDocument, like those
            // AppendConfirmedBlankFieldValues writes.
            if (correction.Kind is "document-confirmed" or "boundary-verified" or "boundary-split" or "boundary-merge" or "boundary-undo" || ReadMetadataBoolean(correction.MetadataJson, "confirmedWithDocument")) RefreshBoundaryTeaching(transaction, jobId, result.BatchId);
            if (layoutEvidenceDebt.Membership || layoutEvidenceDebt.Maps) MarkLayoutEvidenceDirty(transaction, jobId, result.BatchId, layoutEvidenceDebt.Membership, layoutEvidenceDebt.Maps);
            BeforeCorrectionCommitForTests?.Invoke(jobId);
            // The marker release, journal pruning and readings refresh all run after commit,
            // outside the transaction. A failure in them cannot undo the saved correction.
            transaction.Commit();
            confirmation?.Dispose();
            PruneLedgerJournalIfGrown();
            RefreshScalarRecipeReadingsAfterCommit(jobId);
            return result;
        }
        finally { confirmationProof?.Dispose(); }
    }

    // The submitted batch with its whole-document confirmation target prepared as confirmed.
    private ProcessResult PrepareWholeDocumentConfirmation(ProcessResult result, CorrectionInput correction,
        IReadOnlyCollection<string>? changedDocumentIds)
    {
        // Only a "document-confirmed" correction changes the batch. When changedDocumentIds is
        // null, the comparison with false still lets the target be prepared.
        if (!correction.Kind.Equals("document-confirmed", StringComparison.Ordinal)) return result;
        return result with { Documents = [.. result.Documents.Select(document =>
            document.Id.Equals(correction.TargetId, StringComparison.Ordinal)
            && changedDocumentIds?.Contains(document.Id, StringComparer.Ordinal) != false
                ? PrepareConfirmedDocument(document) : document)] };
    }

    // A prepared confirmation as the save will settle it: a confirmed document takes no standing
    // repairs and no teaching checkpoints, so its proof measures the document that is stored.
    private static DocumentResult SettlePreparedConfirmationDocument(JobDefinition job, DocumentResult document,
        bool opensTheBatch) =>
        ReviewState.Settle(document, opensTheBatch, TypeOf(job, document), true, job.ReviewPolicy,
            false, false, false, true, job.Filing, NamesTypeNotInJob(job, document));

    // A whole-document confirmation carries the fingerprint its proof measured, and whether the
    // document waited for review before it; that is what ConfirmationsOnRecord reads back. When
    // the written document is given, the proof must still match it.
    private CorrectionInput SealWholeDocumentConfirmation(SqliteTransaction transaction, string jobId, string batchId,
        CorrectionInput correction, DocumentConfirmationProof? proof, bool? waited,
        DocumentResult? written = null, JobDefinition? job = null)
    {
        // Other kinds pass through untouched. A confirmation without a proof, or with a proof for
        // another document, throws.
        if (!correction.Kind.Equals("document-confirmed", StringComparison.Ordinal)) return correction;
        // Matching against the written document is checked only when both written and job are
        // supplied.
        if (proof is null || !proof.DocumentId.Equals(correction.TargetId, StringComparison.Ordinal)
            || written is not null && job is not null && !proof.Matches(job, written, _json))
            throw new InvalidDataException("The document changed before its confirmation could be sealed.");
        // Blank metadata, or JSON whose root is not an object, starts from an empty object.
        // Existing keys are kept and the fingerprint is added or overwritten.
        var metadata = (string.IsNullOrWhiteSpace(correction.MetadataJson)
            ? null
            : System.Text.Json.Nodes.JsonNode.Parse(correction.MetadataJson) as System.Text.Json.Nodes.JsonObject)
            ?? new System.Text.Json.Nodes.JsonObject();
        metadata["confirmedDocumentFingerprint"] = proof.Fingerprint;
        // When the waited state could not be read, the waitedForReview key is left out instead of
        // being written as false.
        if (waited is { } wasWaiting) metadata["waitedForReview"] = wasWaiting;
        return correction with { MetadataJson = metadata.ToJsonString() };
    }

    // A whole-document confirmation also confirms the fields it left blank: each is recorded as a
    // verified blank answer, attributed to the confirmer.
    private void AppendConfirmedBlankFieldValues(SqliteTransaction transaction, string jobId, string batchId,
        DocumentResult document, DateTimeOffset confirmedAt, string? confirmedBy)
    {
        // Only blank or whitespace values count. Names are deduplicated case-insensitively with
        // the first field kept, so "Total" and "total" yield one event.
        foreach (var field in document.Fields.Where(field => string.IsNullOrWhiteSpace(field.Value))
                     .DistinctBy(field => field.Name, StringComparer.OrdinalIgnoreCase))
        {
            // Target id joins document and field, e.g. document "d1" and field "Total" give
            // "d1:Total". The after JSON stores an empty value with a null canonical value and
            // null status.
            var verified = new CorrectionInput(
                "field-value-verified",
                document.Id + ":" + field.Name,
                null,
                JsonSerializer.Serialize(new
                {
                    documentId = document.Id,
                    fieldName = field.Name,
                    field = new { value = "", canonicalValue = (string?)null, validationStatus = (string?)null, fieldId = field.FieldId }
                }),
                JsonSerializer.Serialize(new { confirmedBy, confirmedWithDocument = true }));
            // Each blank field gets its own event row and verification, using the confirmation's
            // timestamp.
            InsertCorrectionEvent(transaction, jobId, batchId, confirmedAt, verified);
            ApplyFieldValueVerification(transaction, jobId, batchId, verified, confirmedAt);
        }
    }

    /// <summary>
    /// Returns null when there is no active row or the JSON deserializes to null. Otherwise it
    /// returns true only for a document that needed review and was not already confirmed as a
    /// whole.
    /// </summary>
    private bool? ReadWaitedBeforeConfirmation(SqliteTransaction transaction, string jobId, string batchId, string documentId)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT document_json FROM batch_documents
            WHERE job_id=$job AND batch_id=$batch AND document_id=$document AND workflow_state='active'
            LIMIT 1;
            """;
        command.Parameters.AddWithValue("$job", jobId);
        command.Parameters.AddWithValue("$batch", batchId);
        command.Parameters.AddWithValue("$document", documentId);
        if (command.ExecuteScalar() is not string json) return null;
        return JsonSerializer.Deserialize<DocumentResult>(json, _json) is { } document
            ? document.NeedsReview && !document.ConfirmedAsWhole
            : (bool?)null;
    }
    /// <summary>
    /// Two documents count as the same revision when they serialize identically once the review,
    /// teaching, wait and validation state has been cleared.
    /// </summary>
    internal bool SameStoredRevision(DocumentResult stored, DocumentResult expected) =>
        JsonSerializer.Serialize(StoredRevisionContent(stored), _json) == JsonSerializer.Serialize(StoredRevisionContent(expected), _json);

    /// <summary>
    /// Clears more than AsRead does: NeedsReview, NeedsTeaching, WaitReasons and ValidationFindings
    /// are reset too.
    /// </summary>
    private static DocumentResult StoredRevisionContent(DocumentResult document) => WithoutReadModel(document) with
    {
        ConfirmedAsWhole = false,
        NeedsReview = false,
        NeedsTeaching = false,
        FieldTeachingRequested = false,
        TableTeachingRequested = false,
        BoundaryTeachingRequested = false,
        WaitReasons = null,
        ValidationFindings = []
    };

    /// <summary>
    /// Unlike StoredRevisionContent, this keeps NeedsReview, NeedsTeaching, WaitReasons and
    /// ValidationFindings, so the revision fence in SaveCorrectionCore still compares them.
    /// </summary>
    internal static DocumentResult AsRead(DocumentResult document) => WithoutReadModel(document) with
    {
        ConfirmedAsWhole = false,
        FieldTeachingRequested = false,
        TableTeachingRequested = false,
        BoundaryTeachingRequested = false
    };
}
