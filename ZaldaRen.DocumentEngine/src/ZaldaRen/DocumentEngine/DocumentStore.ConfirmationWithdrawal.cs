/*
 * Builds a read-only release preview for a job's latest batch and withdraws single type or
 * line-item confirmations. It also keeps in-memory "stuck" marks for the rule search and runs rule
 * searches one at a time per job. The preview reads inside a transaction that is always rolled
 * back, assesses each document twice and tallies counts, reasons and confidence histograms.
 * Withdrawal runs in a fixed order: it checks for learning work, validates against the caller's
 * snapshot, writes a reset and an audit event, retires evidence, saves the batch, commits and only
 * then queues layout catch-up.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;
using System.Linq;
using System.Text.Json;
using System.Security.Cryptography;
using System.Globalization;

namespace ZaldaRen.DocumentEngine;

/// <summary>Writes looked-at batches as auditable JSON plus searchable extracted values, plus simple corrections.
/// Every store and model boundary may throw database/IO exceptions; returned totals, samples, and lists are finite.</summary>
internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>The single review release gesture: reads the job's latest batch fresh, builds the same release document set
    /// as the reader's primary action, and reports both the confidence-settled portion and the grouped queue.
    /// This never creates a batch, changes workflow state, exports a file, or writes audit activity.</summary>
    internal (ReviewReleasePreview Preview, IReadOnlyList<(DocumentResult Document, ReviewState.Assessment Assessment)> Documents)? PreviewReviewReleaseDocuments(string jobId, JobDefinition? draft = null, bool aiReviewAvailable = true)
    {
        // The scope returned by Enter is held until the method returns, so it covers the whole
        // transaction below.
        using var _ = Enter();
        // The transaction only gives the reads one consistent view; the finally block rolls it
        // back, so any change made through it is discarded.
        using var tx = _connection.BeginTransaction();
        try
        {
            var stored = ReadJob(tx, jobId);
            // A missing or deleted job yields null rather than an empty preview.
            if (stored is null || IsDeletedJob(tx, jobId)) return null;
            // A draft is used only when its id matches ordinally. Its ReviewPolicy replaces the
            // stored one even when null, and only ReviewBelow is copied, per field matched by Id.
            // Example: a stored field with ReviewBelow 0.6 and a drafted 0.8 is previewed at 0.8,
            // while types or fields that exist only in the draft are ignored.
            var job = draft is not null && draft.Id.Equals(jobId, StringComparison.Ordinal)
                ? stored with { ReviewPolicy = draft.ReviewPolicy, DocumentTypes = [.. stored.DocumentTypes.Select(type => draft.DocumentTypes.FirstOrDefault(item => item.Id == type.Id) is { } drafted ? type with { Fields = [.. type.Fields.Select(field => drafted.Fields.FirstOrDefault(item => item.Id == field.Id) is { } cue ? field with { ReviewBelow = cue.ReviewBelow } : field)] } : type)] }
                : stored;
            using var latest = _connection.CreateCommand();
            latest.Transaction = tx;
            // Picks the batch with the greatest completed_at, so the preview always describes the
            // newest batch only.
            latest.CommandText = "SELECT result_json FROM batches WHERE job_id = $jobId ORDER BY completed_at DESC LIMIT 1;";
            latest.Parameters.AddWithValue("$jobId", jobId);
            // No batch, or a NULL result_json, yields null.
            if (latest.ExecuteScalar() is not string latestJson) return null;
            var latestResult = HydrateBatch(JsonSerializer.Deserialize<ProcessResult>(latestJson, _json), _connection, tx);
            if (latestResult is null) return null;
            // The 0.7/0.5 fallback policy here is read only for its ProcessingMode.
            var cap = job.ReviewPolicy ?? new ReviewPolicy(0.7d, 0.5d, ReviewPolicy.DefaultBoundary);
            // Correction rules and track record come from the stored job, not the draft overlay.
            var taught = CorrectionRulesFor(tx, stored);
            var tracking = FastReaderTrackRecordFor(tx, stored);
            var effectiveMode = AiReviewWorkstation.EffectiveMode(cap.ProcessingMode, aiReviewAvailable);
            // Any effective mode other than these two is reported as human-reviewed.
            var processingMode = effectiveMode is "straight-through" or "ai-reviewed"
                ? effectiveMode : "human-reviewed";
            var heldOut = ExportedOrFrozenDocumentIds(tx, latestResult.BatchId);
            // Exported or frozen documents are dropped before anything else. Every index used
            // below, including index 0 as the first document, refers to this filtered array.
            var documents = latestResult.Documents.Where(document => !heldOut.Contains(document.Id)).ToArray();
            var typedElsewhere = TypeConfirmationsElsewhere(tx, jobId, latestResult.BatchId);
            // Null document types are passed as an empty string. Checkpoints come back as
            // positions in the filtered array.
            var typeCheckpoints = TypeCheckpoints([.. documents.Select(document => (document.DocumentType ?? "", document.DocumentTypeVerified))], typedElsewhere, ConfirmedCopyPositions(tx, jobId, latestResult.BatchId, documents));
            // Evidence checkpoints are computed over the filtered documents, keeping their indexes
            // aligned with the loop.
            var (evidenceRoutes, possibleStartDocuments, observedOrderDocuments) = EvidenceTeachingCheckpoints(tx, job, latestResult with { Documents = documents });
            var total = 0;
            var cleared = 0;
            var queued = 0;
            var flagged = 0;
            var standingHeld = 0;
            var notReadQueued = 0;
            var noTypeHeld = 0;
            var exceptionsQueued = 0;
            var typeSettled = 0;
            var fieldRequirements = 0;
            var startChecks = 0;
            var missingRequired = 0;
            var lineArithmetic = 0;
            // Each histogram has 101 buckets, one per hundredth of confidence from 0 to 100.
            var standardDeviationHistogram = new int[101];
            var averageHistogram = new int[101];
            var fieldDecisionHistogram = new int[101];
            var lowFieldHistogram = new int[101];
            // Forces every check on and human-reviewed mode, so the second assessment reports
            // every reason a check could raise, whatever the job's own switches say.
            var preview = (job.ReviewPolicy ?? new ReviewPolicy(0.7d, 0.5d, ReviewPolicy.DefaultBoundary)) with
            {
                DocumentTypeEnabled = true,
                FieldsEnabled = true,
                BoundaryEnabled = true,
                LineItemArithmeticEnabled = true,
                ProcessingMode = "human-reviewed"
            };
            var assessments = new List<(DocumentResult, ReviewState.Assessment)>();
            var reasonCounts = new Dictionary<string, int>(StringComparer.Ordinal);
            for (var index = 0; index < documents.Length; index++)
            {
                var document = documents[index];
                // Documents confirmed as a whole are not assessed. They count only in
                // standingHeld, not in total, and are returned with a null assessment that callers
                // must expect.
                if (document.ConfirmedAsWhole)
                {
                    standingHeld++;
                    assessments.Add((document, null!));
                    continue;
                }
                var standing = StandingRepairs(document, TypeOf(job, document), taught, tracking);
                // In the AI or straight-through modes, a null AiReviewUnsettled becomes an empty
                // list before assessment.
                if (processingMode is "ai-reviewed" or "straight-through")
                    standing = standing with { AiReviewUnsettled = standing.AiReviewUnsettled ?? [] };
                // This assessment uses the job's real policy and the checkpoint sets, and it
                // decides queueing, flags and exceptions.
                var assessment = ReviewState.Assess(standing, index == 0,
                    TypeOf(job, standing), typeCheckpoints.Contains(index),
                    job.ReviewPolicy, evidenceRoutes.Contains(index),
                    possibleStartDocuments.Contains(index), observedOrderDocuments.Contains(index), true, job.Filing,
                    NamesTypeNotInJob(job, standing));
                total++;
                assessments.Add((document, assessment));
                // An exception-routed document stays in total and in the returned list but skips
                // every other counter.
                if (assessment.Document.ExceptionRoute is not null) { exceptionsQueued++; continue; }
                // When both not-read and no-type are present, the document is counted as not-read.
                var notReadDocument = assessment.Document.NeedsReview
                    && assessment.Reasons.Any(reason => reason is "not-read" or "no-type");
                if (notReadDocument)
                {
                    if (assessment.Reasons.Contains("not-read")) notReadQueued++;
                    else noTypeHeld++;
                }
                // The second assessment uses the all-checks preview policy with the evidence
                // checkpoints off. Only its reasons feed the check counts below.
                var fieldReasons = ReviewState.Assess(standing, index == 0, TypeOf(job, standing), true,
                    preview, false, false, false, true, job.Filing, NamesTypeNotInJob(job, standing)).Reasons;
                var fieldSettledQueue = fieldReasons.Contains("field-confidence")
                    || fieldReasons.Contains("field-problem");
                if (fieldReasons.Contains("type-confidence")) typeSettled++;
                if (fieldSettledQueue) fieldRequirements++;
                if (fieldReasons.Contains("start")) startChecks++;
                if (fieldReasons.Contains("missing-required")) missingRequired++;
                // Counts documents, not reasons: a document with both arithmetic and table-total
                // adds one.
                if (fieldReasons.Contains("arithmetic") || fieldReasons.Contains("table-total")
                    || fieldReasons.Contains("line-page")) lineArithmetic++;
                // Checked values are product evidence, not write control; status and the saved review left stay untouched.
                // A not-looked document has no measurement, so it adds nothing to the histograms it states.
                if (!assessment.Reasons.Contains("not-read")
                    && !assessment.Reasons.Contains("no-type"))
                {
                    // Histograms are filled only for documents that were actually read and typed.
                    var (standardDeviation, average, lowest) = ReviewState.CheckedConfidences(standing,
                        index == 0, TypeOf(job, standing), preview);
                    // The bucket is floor(confidence×100) with a tiny nudge, clamped to 0..100.
                    // For example, 0.29×100 evaluates to 28.999999999999996 and the nudge lands it
                    // in bucket 29; 0.734 lands in 73. Null confidences are skipped.
                    void Count(int[] histogram, double? confidence)
                    { if (confidence is { } value) histogram[Math.Clamp((int)Math.Floor(value * 100d + 1e-09d), 0, 100)]++; }
                    Count(standardDeviationHistogram, standardDeviation);
                    Count(averageHistogram, average);
                    // This histogram holds the average confidence of only those documents the
                    // preview queues for field reasons.
                    if (fieldSettledQueue) Count(fieldDecisionHistogram, average);
                    Count(lowFieldHistogram, lowest);
                }
                // Unread and untyped documents stay out of queued, cleared and flagged, and their
                // reasons are not tallied.
                if (!notReadDocument)
                {
                    if (assessment.Document.NeedsReview) queued++;
                    else cleared++;
                    if (assessment.Flagged)
                    {
                        flagged++;
                        foreach (var reason in assessment.Reasons) reasonCounts[reason] = reasonCounts.GetValueOrDefault(reason) + 1;
                    }
                }
            }
            // Orders reasons by count descending, with ties broken by ordinal name, so the list is
            // deterministic.
            var reasonCountsResult = reasonCounts.OrderByDescending(item => item.Value)
                .ThenBy(item => item.Key, StringComparer.Ordinal)
                .Select(item => new ReviewReasonCount(item.Key, item.Value)).ToArray();
            var result = new ReviewReleasePreview(
                processingMode, total, cleared, queued, flagged, standingHeld,
                reasonCountsResult, new ReviewCheckCounts(typeSettled, fieldRequirements,
                startChecks, missingRequired, lineArithmetic, standardDeviationHistogram,
                averageHistogram, lowFieldHistogram, fieldDecisionHistogram),
                notReadQueued, noTypeHeld, exceptionsQueued, SentToExceptionsOf(tx, jobId, latestResult.BatchId),
                DeletedAutomaticallyOf(tx, jobId, latestResult.BatchId));
            // The list holds every non-held-out document in batch order, including whole-confirmed
            // ones with a null assessment and exception-routed ones.
            return (result, assessments);
        }
        finally { tx.Rollback(); }
    }

    /// <summary>Documents this same batch has already sent to the exceptions route.</summary>
    private int SentToExceptionsOf(SqliteTransaction transaction, string jobId, string batchId)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        // Counts export rows of this batch on the exceptions route whose state is anything but
        // canceled.
        command.CommandText = """
            SELECT COUNT(*) FROM document_exports
            WHERE job_id = $jobId AND batch_id = $batchId AND state <> 'canceled' AND route = $route;
            """;
        command.Parameters.AddWithValue("$jobId", jobId);
        command.Parameters.AddWithValue("$batchId", batchId);
        command.Parameters.AddWithValue("$route", ExceptionsExportRoute);
        // A null scalar becomes 0.
        return Convert.ToInt32(command.ExecuteScalar() ?? 0L, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Documents of the current batch whose latest deletion was made automatically, under the taught junk rule.</summary>
    private int DeletedAutomaticallyOf(SqliteTransaction transaction, string jobId, string batchId)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        // Only each document's newest deletion row is considered. It must be unrestored and made
        // by learned-junk, and the document must still be in the deleted workflow state.
        command.CommandText = """
            SELECT COUNT(*) FROM batch_documents AS d
            JOIN document_deletions AS x ON x.batch_id = d.batch_id AND x.document_id = d.document_id
                AND x.restored_at IS NULL
                AND x.deleted_at = (SELECT MAX(n.deleted_at) FROM document_deletions AS n
                    WHERE n.batch_id = d.batch_id AND n.document_id = d.document_id)
            WHERE d.job_id = $jobId AND d.batch_id = $batchId AND d.workflow_state = 'deleted' AND x.deleted_by = $by;
            """;
        command.Parameters.AddWithValue("$jobId", jobId);
        command.Parameters.AddWithValue("$batchId", batchId);
        command.Parameters.AddWithValue("$by", "learned-junk");
        return Convert.ToInt32(command.ExecuteScalar() ?? 0L, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Withdraws the confirmation of one line item row of a document.</summary>
    internal DocumentResult WithdrawRowConfirmation(string jobId, string batchId, DocumentResult expected, int rowNumber, int expectedSchemaVersion) =>
        WithdrawConfirmation(jobId, batchId, expected, rowNumber, expectedSchemaVersion);

    /// <summary>Withdraws the confirmation of a document's type.</summary>
    internal DocumentResult WithdrawTypeConfirmation(string jobId, string batchId, DocumentResult expected, int expectedSchemaVersion) =>
        WithdrawConfirmation(jobId, batchId, expected, null, expectedSchemaVersion);

    /// <summary>
    /// Shared by both public withdrawals: a non-null rowNumber withdraws one line-item row, and
    /// null withdraws the type confirmation.
    /// </summary>
    private DocumentResult WithdrawConfirmation(string jobId, string batchId, DocumentResult expected, int? rowNumber, int expectedSchemaVersion)
    {
        // The cheap early check avoids warming readings when learning is already busy.
        if (_learning.HasActiveWork(jobId))
            throw new InvalidOperationException("Learning is updating this job. Try undoing the confirmation again shortly.");
        WarmSaveReadings(jobId, new HashSet<string> { batchId }, true, false);
        // The gate is rechecked inside the lock because learning may have started during warming;
        // holding the gate also keeps new learning work from starting midway.
        lock (_learningStartGate)
        {
            if (_learning.HasActiveWork(jobId))
                throw new InvalidOperationException("Learning is updating this job. Try undoing the confirmation again shortly.");
            RecoverInterruptedLearningSessions();
            using var _ = EnterWarmed(jobId, new HashSet<string> { batchId },
                () => Enter(), true, true);
            using var tx = _connection.BeginTransaction();
            var latest = ReadJob(tx, jobId);
            if (latest is null) throw new InvalidDataException("That job no longer exists.");
            // A schema version that differs from the one the caller opened means the setup
            // changed, so the withdrawal is refused.
            if (latest.SchemaVersion != expectedSchemaVersion || IsDeletedJob(tx, jobId))
                throw new InvalidOperationException("The job setup changed. Reopen the document before undoing its confirmation.");
            var document = ReadSingleStoredDocument(jobId, batchId, expected.Id, tx)
                ?? throw new InvalidDataException("That document is no longer available for review.");
            if (ExportedOrFrozenDocumentIds(tx, batchId).Contains(document.Id))
                throw new InvalidOperationException("Export has already started for this document.");
            var type = TypeOf(latest, document) ?? throw new InvalidDataException("That document type no longer exists.");
            // Stays empty when rowNumber is null.
            var matches = document.LineItems.Where(row => rowNumber is not null && row.RowNumber == rowNumber).ToArray();
            // A row withdrawal needs a positive row number matching exactly one row that is
            // verified. A type withdrawal needs both the stored and the expected document to be
            // type-verified.
            if (rowNumber is { } row
                ? row < 1 || matches.Length != 1 || !matches[0].Verified
                : !document.DocumentTypeVerified || !expected.DocumentTypeVerified)
                throw new InvalidOperationException("That document changed. Its newer answers were preserved.");
            // Serializes only the type, its verified flag and the line items. Any difference from
            // the caller's snapshot rejects the withdrawal, so newer answers are never
            // overwritten.
            static string answerAdds(DocumentResult document) => JsonSerializer.Serialize(new { document.DocumentType, document.DocumentTypeVerified, document.LineItems });
            if (answerAdds(document) != answerAdds(expected))
                throw new InvalidOperationException("That document changed. Its newer answers were preserved.");
            using (var active = _connection.CreateCommand())
            {
                active.Transaction = tx;
                // Also refuses when any learning session row for the job is running, resting or
                // stopping inside this transaction.
                active.CommandText = "SELECT COUNT(*) FROM learning_sessions WHERE job_id=$job AND state IN ('running','resting','stopping');";
                active.Parameters.AddWithValue("$job", jobId);
                if (Convert.ToInt64(active.ExecuteScalar()) != 0)
                    throw new InvalidOperationException("Learning is updating this job. Try undoing the confirmation again shortly.");
            }
            // One reset id links the learning_resets row, the event metadata and the evidence
            // retired below.
            var reset = Guid.NewGuid().ToString("N");
            var at = DateTimeOffset.UtcNow.ToString("O");
            var scope = rowNumber is null ? "document-type" : "line-items";
            using (var insert = _connection.CreateCommand())
            {
                insert.Transaction = tx;
                insert.CommandText = """
                    INSERT INTO learning_resets(reset_id,job_id,type_id,scope,field_id,created_at,scope_name,origin)
                    VALUES($reset,$job,$type,$scope,NULL,$at,$name,'withdrawal');
                    INSERT INTO correction_events(event_id,job_id,batch_id,occurred_at,kind,target_id,before_json,after_json,metadata_json)
                    VALUES($event,$job,$batch,$at,'confirmation-withdrawn',$document,$before,$after,$metadata);
                    """;
                insert.Parameters.AddWithValue("$reset", reset);
                insert.Parameters.AddWithValue("$event", Guid.NewGuid().ToString("N"));
                insert.Parameters.AddWithValue("$job", jobId);
                insert.Parameters.AddWithValue("$type", type.Id);
                insert.Parameters.AddWithValue("$scope", scope);
                insert.Parameters.AddWithValue("$at", at);
                insert.Parameters.AddWithValue("$name", rowNumber is null ? type.Name : $"{type.Name}: line {rowNumber}");
                insert.Parameters.AddWithValue("$batch", batchId);
                insert.Parameters.AddWithValue("$document", document.Id);
                insert.Parameters.AddWithValue("$before", answerAdds(document));
                // For a type withdrawal, the after-image clears DocumentTypeVerified and keeps the
                // rows. For a row withdrawal, it keeps the type flag and unverifies only the
                // matching row.
                insert.Parameters.AddWithValue("$after", answerAdds(document with
                {
                    DocumentTypeVerified = rowNumber is not null && document.DocumentTypeVerified,
                    LineItems = rowNumber is null
                        ? document.LineItems
                        : [.. document.LineItems.Select(row => row.RowNumber == rowNumber ? row with { Verified = false } : row)]
                }));
                insert.Parameters.AddWithValue("$metadata", JsonSerializer.Serialize(new { scope, rowNumber, resetId = reset }, _json));
                insert.ExecuteNonQuery();
            }
            RetireSelectedLearningEvidence(tx, reset, jobId, scope, null,
                new HashSet<string>(StringComparer.Ordinal) { document.Id },
                rowNumber);
            // Withdrawn routes are retired within the same transaction, so they are committed or
            // discarded together with the reset.
            RetireWithdrawnRoutes(tx, jobId, type, scope, null);
            var updated = document with
            {
                DocumentTypeVerified = rowNumber is not null && document.DocumentTypeVerified,
                LineItems = rowNumber is null
                    ? document.LineItems
                    : [.. document.LineItems.Select(row => row.RowNumber == rowNumber ? row with { Verified = false } : row)]
            };
            // ConfirmedAsWhole is cleared for either kind of withdrawal, although it is not part
            // of the audit images.
            updated = updated with { ConfirmedAsWhole = false };
            var read = ReadBatch(tx, jobId, batchId)
                ?? throw new InvalidDataException("That batch no longer exists.");
            // Rereads the batch inside the transaction and swaps in only this document. All other
            // documents are saved as read.
            SaveBatch(tx, jobId, read with { Documents = [.. read.Documents.Select(incoming => incoming.Id == document.Id ? updated : incoming)] },
                new HashSet<string>(StringComparer.Ordinal) { document.Id });
            MarkLayoutEvidenceDirty(tx, jobId, batchId, rowNumber is null, true);
            BumpSuggestionEvidenceRevision(tx, jobId);
            // If anything throws before commit, disposing the uncommitted transaction rolls back
            // every write above, and no layout catch-up is queued.
            tx.Commit();
            QueueLayoutCatchUpForConfirmation(jobId);
            // The result is reread after commit, outside any transaction, so it reflects what was
            // actually stored.
            return ReadSingleStoredDocument(jobId, batchId, document.Id, null);
        }
    }

    /// <summary>The id of the last output a (job, type|field) search found nothing from, or 0; LIVE state, never persisted.</summary>
    internal long StuckSince(string jobId, string type, string field)
    {
        // Keys are upper-cased invariantly, so type and field match case-insensitively. An unknown
        // key returns 0.
        lock (_barrageStuck) return _barrageStuck.GetValueOrDefault((jobId, type.ToUpperInvariant(), field.ToUpperInvariant()));
    }

    /// <summary>Stamps or clears the search-miss mark; only from the barrage search.</summary>
    private void MarkStuck(string jobId, string type, string field, bool stuck, string? why = null)
    {
        // Builds the key exactly as StuckSince does so that lookups find these marks.
        var key = (jobId, type.ToUpperInvariant(), field.ToUpperInvariant());
        bool fresh;
        lock (_barrageStuck)
        {
            // Fresh is true only for a key not already marked, so the log line appears once per
            // stuck spell.
            fresh = stuck && !_barrageStuck.ContainsKey(key);
            // Every stamp takes the next counter value. Restamping an already stuck key moves it
            // later, giving larger ids to more recent misses.
            if (stuck) _barrageStuck[key] = ++_barrageStuckCount;
            else _barrageStuck.Remove(key);
        }
        // Spaces in type and field become underscores in the log terms.
        if (fresh) EngineLog.Write($"Rule search for {EngineLogTerm.Word(jobId)} made no progress on type={EngineLogTerm.Word(type.Replace(' ', '_'))} "
            + $"field={EngineLogTerm.Word(field.Replace(' ', '_'))} ({EngineLogTerm.Word(why ?? "unknown")}): it is searched after the job's other fields until it does.");
    }

    /// <summary>Searches for the rules this job is missing; one search per job runs at a time.</summary>
    public IReadOnlyList<RuleSearchReport> SearchRules(string jobId, int budgetSeconds = 60, Func<bool>? yield = null)
        => SearchRules(jobId, budgetSeconds, yield, out _);

    /// <summary>
    /// Overload that drops the count of fields marked searched.
    /// </summary>
    internal IReadOnlyList<RuleSearchReport> SearchRules(string jobId, int budgetSeconds, Func<bool>? yield, out bool unfinished)
        => SearchRules(jobId, budgetSeconds, yield, out unfinished, out _);

    /// <summary>
    /// Overload that also reports whether the search stopped unfinished and how many fields were
    /// marked searched.
    /// </summary>
    internal IReadOnlyList<RuleSearchReport> SearchRules(string jobId, int budgetSeconds, Func<bool>? yield,
        out bool unfinished, out int markedSearched)
    {
        // One search per job; a second press waits behind the first.
        object gate;
        // The dictionary lock is held only to find or create the job's gate object.
        lock (_barrageGates) if (!_barrageGates.TryGetValue(jobId, out gate!)) _barrageGates[jobId] = gate = new object();
        // The job's gate is held for the whole search, so searches for different jobs can still
        // run in parallel.
        lock (gate) return SearchRulesUnderGate(jobId, budgetSeconds, yield, out unfinished, out markedSearched);
    }
}
