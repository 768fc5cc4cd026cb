using System.Data.Common;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Carries the stored source-complete mark onto the documents of this save that do not
    /// state one themselves and still hold the stored page count.
    /// </summary>
    private ProcessResult CarrySourceComplete(SqliteTransaction transaction, ProcessResult result, IReadOnlyCollection<string> skeletonDocumentIds)
    {
        var skeletons = skeletonDocumentIds is { Count: > 0 } ? skeletonDocumentIds.ToHashSet(StringComparer.Ordinal) : null;
        // With no skeleton list, or an empty one, every document that does not state a mark is a
        // candidate. Otherwise only skeleton documents are. Ids are compared ordinally and
        // deduplicated before the query.
        var wanted = result.Documents.Where(document => !document.SourceComplete && (skeletons is null || skeletons.Contains(document.Id))).Select(document => document.Id).Distinct(StringComparer.Ordinal).ToArray();
        if (wanted.Length == 0)
        {
            return result;
        }
        var stored = new Dictionary<string, int>(StringComparer.Ordinal);
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            // The wanted ids travel as one JSON array and json_each expands it, so the lookup is a
            // single round trip whatever the number of documents. Only rows whose stored document
            // already says sourceComplete = 1 come back.
            command.CommandText =
                """
                SELECT d.document_id, d.page_count FROM json_each($documents) AS wanted
                CROSS JOIN batch_documents d ON d.batch_id=$batchId AND d.document_id=wanted.value
                WHERE json_extract(d.document_json, '$.sourceComplete')=1;
                """;
            command.Parameters.AddWithValue("$batchId", result.BatchId);
            command.Parameters.AddWithValue("$documents", JsonSerializer.Serialize(wanted));
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                stored[reader.GetString(0)] = reader.GetInt32(1);
            }
        }
        if (stored.Count == 0)
        {
            return result;
        }
        return result with { Documents = result.Documents.Select(document =>
        {
            // The mark is carried only when the page count is unchanged. With a stored count of 4,
            // a document that now has 5 pages keeps a null mark.
            if (document.SourceComplete || !stored.TryGetValue(document.Id, out var expectedPageCount) || document.Pages.Count != expectedPageCount)
            {
                return document;
            }
            return document with { SourceComplete = true };
        }).ToList() };
    }

    private ProcessResult SaveBatch(SqliteTransaction transaction, string jobId, ProcessResult result, IReadOnlyCollection<string>? changedDocumentIds = null, int? firstNewPageNumber = null, IReadOnlyCollection<string>? skeletonDocumentIds = null, bool allowEmptyTargetedSave = false, IReadOnlySet<string>? pendingWholeConfirmations = null, bool teachingSettledAfter = false)
    {
        var saveClock = Stopwatch.StartNew();
        // The environment is read on every save, so tracing can be switched without restarting.
        var traceSave = Environment.GetEnvironmentVariable("ZALDAREN_TRACE_CALLS") == "1";
        long previousPhase = 0;
        // Each delta is measured from the previous mark truncated to whole milliseconds, so deltas
        // can carry a fraction of a millisecond more than the true gap.
        void Phase(string name, int count) { if (traceSave) { var now = saveClock.Elapsed.TotalMilliseconds; EngineLog.Write($$"""@@SAVE-PHASE@@ {{EngineLogTerm.Word(name)}} count={{count}} delta={{now - previousPhase}} total={{now}}"""); previousPhase = (long)now; } }
        var settlingJob = ReadJob(transaction, jobId);
        // A CANCELLED JOB MUST NEVER RECEIVE A FINISHING BATCH OUT OF THE BLUE. The settling job
        // is read FRESH in this save's own transaction, and a permanently deleted job refuses the
        // result outright, so no half-settled batch of a deleted job can come to exist.
        if (settlingJob is null || IsDeletedJob(transaction, jobId))
        {
            throw new InvalidOperationException("That job was permanently deleted, so this processing result was not saved.");
        }
        // A BATCH IS EXCLUSIVE TO ITS OWN JOB: a batch that already exists under a DIFFERENT
        // job is refused here, one statement before the UPSERT below.
        var batchOwner = BatchOwnerJob(transaction, result.BatchId);
        // Batch ids are compared ordinally, so ids that differ only in case count as different
        // jobs.
        if (batchOwner is not null && !string.Equals(batchOwner, jobId, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("That batch belongs to a different job, so this processing result was not saved.");
        }
        Phase("job-read", -1);
        RegisterReferencedJobWorkRoots(transaction, jobId, result);
        Phase("work-root-registration", -1);
        var terminalDocumentIds = ExportedOrFrozenDocumentIds(transaction, result.BatchId);
        terminalDocumentIds.UnionWith(DeletedDocumentIds(transaction, result.BatchId));
        Phase("terminal-documents", terminalDocumentIds.Count);
        if (terminalDocumentIds.Count > 0)
        {
            // Exported, frozen and deleted documents are dropped from both the documents and the
            // changed set. That way they are neither planned, settled nor rewritten, and the
            // header counts leave them out.
            result = result with { Documents = result.Documents.Where(document => !terminalDocumentIds.Contains(document.Id)).ToList() };
            changedDocumentIds = changedDocumentIds?.Where(id => !terminalDocumentIds.Contains(id)).ToArray();
        }
        // This runs after the terminal filter so no query is spent on documents that are about to
        // be dropped.
        result = CarrySourceComplete(transaction, result, skeletonDocumentIds);
        // A JOB THAT HAS REMOVED DOCUMENT TYPES unfiles the documents of those types before
        // anything below plans or settles the save.
        if (settlingJob.RemovedDocumentTypes is { Count: > 0 })
        {
            (result, changedDocumentIds) = UnfileRemovedTypeDocuments(settlingJob, result, changedDocumentIds, skeletonDocumentIds);
        }
        var skeletonSet = skeletonDocumentIds is not null
            ? skeletonDocumentIds.ToHashSet(StringComparer.Ordinal)
            : null;
        // CONFIRMED ORIGINALS HAVE THEIR COPY FACTORED OUT before any save plan is computed.
        // Documents with no factored copy are returned by identity.
        var confirmedAsWhole = result.Documents
            .Where(document => document.ConfirmedAsWhole)
            .Select(document => document.Id)
            .ToHashSet(StringComparer.Ordinal);
        if (confirmedAsWhole.Count > 0)
        {
            var originals = ConfirmedOriginals(transaction, jobId, result.BatchId, result.Documents, confirmedAsWhole, skeletonSet);
            if (originals is { Count: > 0 })
            {
                result = result with { Documents = result.Documents
                    .Select(document => originals.TryGetValue(document.Id, out var factored) ? factored : document)
                    .ToList() };
            }
        }
        Phase("confirmed-copies", confirmedAsWhole.Count);
        var typeConfirmationsElsewhere = TypeConfirmationsElsewhere(transaction, jobId, result.BatchId);
        Phase("type-confirmations-elsewhere", -1);
        var confirmedCopyPositions = ConfirmedCopyPositions(transaction, jobId, result.BatchId, result.Documents);
        Phase("confirmed-copy-positions", -1);
        // Type, field, table and boundary checkpoints are sets of positions in result.Documents.
        // Every step from here to the settle keeps that list's order and length. It replaces
        // entries in place but never filters or reorders them, so a change to that would point the
        // checkpoints at the wrong documents.
        var checkpoint = TypeCheckpoints([.. result.Documents.Select(document => (document.DocumentType ?? "", document.DocumentTypeVerified))], typeConfirmationsElsewhere, confirmedCopyPositions);
        Phase("type-checkpoints", result.Documents.Count);
        // TEACHING CHECKPOINTS: a save whose teaching was settled afterwards takes the standing
        // requests; every other save derives them from the evidence.
        var (fieldCheckpoint, tableCheckpoint, boundaryCheckpoint) = teachingSettledAfter
            ? StandingTeachingRequests(transaction, jobId, result)
            : EvidenceTeachingCheckpoints(transaction, settlingJob, result, skeletonDocumentIds);
        Phase("evidence-checkpoints", result.Documents.Count);
        // A WHOLE-DOCUMENT CONFIRMATION still pending drops the field, table and boundary
        // checkpoints of the confirmed documents.
        if (pendingWholeConfirmations is { Count: > 0 })
        {
            // Out-of-range positions are kept as they are; only in-range positions whose document
            // awaits a whole confirmation are dropped.
            fieldCheckpoint = fieldCheckpoint.Where(index =>
                index < 0 || index >= result.Documents.Count || !pendingWholeConfirmations.Contains(result.Documents[index].Id)).ToHashSet();
            tableCheckpoint = tableCheckpoint.Where(index =>
                index < 0 || index >= result.Documents.Count || !pendingWholeConfirmations.Contains(result.Documents[index].Id)).ToHashSet();
            boundaryCheckpoint = boundaryCheckpoint.Where(index =>
                index < 0 || index >= result.Documents.Count
                || !pendingWholeConfirmations.Contains(result.Documents[index].Id)).ToHashSet();
        }
        Phase("terminal-filter-and-checkpoints", result.Documents.Count);
        var targeted = changedDocumentIds is not null
            ? PlanTargetedSave(transaction, jobId, result, changedDocumentIds, checkpoint, typeConfirmationsElsewhere, settlingJob?.SchemaVersion ?? -1, firstNewPageNumber, note => {}, allowEmptyTargetedSave, skeletonDocumentIds)
            : null;
        if (targeted is not null)
        {
            var standing = TeachingProjections(jobId, result.BatchId, transaction);
            // Documents carrying table or field requests, or whose pages differ from the standing
            // teaching projection, are added to the targeted rows. The merged list is deduplicated
            // and sorted, so [3,1] plus [1,5] gives [1,3,5].
            targeted = targeted.Concat(result.Documents.Select((document, index) => (document, index))
                .Where(item => item.document.TableTeachingRequested || item.document.FieldTeachingRequested
                    || BoundariesDifferFromProjection(item.document, standing.GetValueOrDefault(item.document.Id)))
                .Select(item => item.index)).Distinct().Order().ToArray();
        }
        // This is recorded before any write, so it reflects the plan even if a later step throws.
        _lastSaveWasRowTargeted = targeted is not null;
        if (targeted is not null)
        {
            // SAVED WITH ITS VINTAGE: the rows this save just wrote owe no reprocess.
            NoteOwedResettle(jobId, result.BatchId,
                targeted.Select(index => result.Documents[index].Id).Where(id => skeletonSet is null || !skeletonSet.Contains(id)));
        }
        else if (allowEmptyTargetedSave)
        {
            NoteOwedResettle(jobId, result.BatchId, result.Documents
                .Where(document => !document.ConfirmedAsWhole)
                .Select(document => document.Id));
        }
        else
        {
            // A FULL SAVE notes only the documents whose settle incorporates their standing
            // user teaching.
            var standing = TeachingProjections(jobId, result.BatchId, transaction);
            if (standing.Count > 0)
            {
                NoteOwedResettle(jobId, result.BatchId, result.Documents.Select((document, index) => (document, index))
                    .Where(item => standing.TryGetValue(item.document.Id, out var projected)
                        && IncorporatesUserTeaching(projected, item.document))
                    .Select(item => item.document.Id)
                    .Where(id => skeletonSet is null || !skeletonSet.Contains(id)));
            }
        }
        if (changedDocumentIds is null)
        {
            GatePhases.NoteCurrent("full_save", 1);
            if (traceSave)
            {
                EngineLog.Write($"@@SAVE-BATCH-PLAN@@ mode=full reason=no-changed-document-set");
            }
        }
        Phase(targeted is null ? "plan-full" : "plan-targeted", targeted?.Count ?? result.Documents.Count);
        if (skeletonDocumentIds is { Count: > 0 })
        {
            // A SKELETON'S IN-MEMORY DOCUMENT MUST CARRY ITS STORED ROW before it is settled.
            result = FillSkeletonDocuments(transaction, result, skeletonDocumentIds, targeted, firstNewPageNumber);
        }
        Phase("fill-skeletons", -1);
        var keptRequests = KeepConfirmedTeachingRequests(result.Documents, fieldCheckpoint, tableCheckpoint, boundaryCheckpoint, pendingWholeConfirmations ?? new HashSet<string>());
        (fieldCheckpoint, tableCheckpoint, boundaryCheckpoint) = keptRequests;
        var rules = CorrectionRulesFor(transaction, settlingJob);
        var fastReader = FastReaderTrackRecordFor(transaction, settlingJob);
        if (targeted is null)
        {
            // In a full save, every document is settled, and only the first position gets the
            // first-document flag.
            result = result with { Documents = result.Documents.Select((document, index) => ReviewState.Settle(StandingRepairs(document, TypeOf(settlingJob, document), rules, fastReader, settlingJob?.BoundaryOpeningProfiles), index == 0, TypeOf(settlingJob, document), checkpoint.Contains(index), settlingJob?.ReviewPolicy, fieldCheckpoint.Contains(index), tableCheckpoint.Contains(index), boundaryCheckpoint.Contains(index), true, settlingJob?.Filing, NamesTypeNotInJob(settlingJob, document))).ToList() };
        }
        else
        {
            var settledDocuments = result.Documents.ToList();
            foreach (var index in targeted)
            {
                // Only the targeted positions are settled; all other documents pass through as
                // they were loaded. The filing argument is passed as true here.
                settledDocuments[index] = ReviewState.Settle(StandingRepairs(settledDocuments[index], TypeOf(settlingJob, settledDocuments[index]), rules, fastReader, settlingJob?.BoundaryOpeningProfiles), index == 0, TypeOf(settlingJob, settledDocuments[index]), checkpoint.Contains(index), settlingJob?.ReviewPolicy, fieldCheckpoint.Contains(index), tableCheckpoint.Contains(index), boundaryCheckpoint.Contains(index), true, settlingJob?.Filing, NamesTypeNotInJob(settlingJob, settledDocuments[index]));
            }
            result = result with { Documents = settledDocuments };
        }
        Phase("settle", targeted?.Count ?? result.Documents.Count);
        // EVERY WRITE OF THIS BATCH PASSES THE RELEASE LEDGER, when the session has one.
        result = _releaseLedger?.KeepReleased(transaction, jobId, result) ?? result;
        // Existence has to be read before the upsert, since afterwards the row is always there.
        // The full path uses it to skip deleting search rows on a batch's first write.
        bool existingBatch;
        using (var exists = _connection.CreateCommand())
        {
            exists.Transaction = transaction;
            exists.CommandText = "SELECT 1 FROM batches WHERE batch_id = $batchId LIMIT 1;";
            exists.Parameters.AddWithValue("$batchId", result.BatchId);
            existingBatch = exists.ExecuteScalar() is not null;
        }
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            """
            INSERT INTO batches(
                batch_id, job_id, started_at, completed_at, document_count,
                page_count, warnings_json, timings_json, result_json, settled_schema_version,
                blank_pages_removed)
            VALUES (
                $batchId, $jobId, $startedAt, $completedAt, $documentCount,
                $pageCount, $warnings, $timings, $result, $settledSchema,
                $blankPagesRemoved)
            ON CONFLICT(batch_id) DO UPDATE SET
                started_at = excluded.started_at,
                completed_at = excluded.completed_at,
                document_count = excluded.document_count,
                page_count = excluded.page_count,
                warnings_json = excluded.warnings_json,
                timings_json = excluded.timings_json,
                result_json = excluded.result_json,
                settled_schema_version = excluded.settled_schema_version,
                blank_pages_removed = excluded.blank_pages_removed;
            """;
        command.Parameters.AddWithValue("$batchId", result.BatchId);
        // A missing count is stored as SQL NULL rather than zero, so "not measured" stays distinct
        // from "none removed".
        command.Parameters.AddWithValue("$blankPagesRemoved", result.BlankPagesRemoved.HasValue ? result.BlankPagesRemoved.Value : DBNull.Value);
        // RECORDED SCHEMA OF THE SETTLE THAT WROTE THIS BATCH; -1 when the job has none.
        command.Parameters.AddWithValue("$settledSchema", settlingJob?.SchemaVersion ?? -1);
        command.Parameters.AddWithValue("$jobId", jobId);
        // The round-trip "O" format keeps the offset and sub-second precision, so the text reads
        // back to the same instant.
        command.Parameters.AddWithValue("$startedAt", result.StartedAt.ToString("O"));
        command.Parameters.AddWithValue("$completedAt", result.CompletedAt.ToString("O"));
        command.Parameters.AddWithValue("$documentCount", result.Documents.Count);
        // The page count is the sum over the documents that are kept. For documents of 2 and 3
        // pages it is 5, and dropped terminal documents are not counted.
        command.Parameters.AddWithValue("$pageCount", result.Documents.Sum(document => document.Pages.Count));
        command.Parameters.AddWithValue("$warnings", JsonSerializer.Serialize(result.Warnings, _json));
        // HEADER JSON CARRIES NO DOCUMENTS: they are stored in their own rows.
        command.Parameters.AddWithValue("$timings", result.Timings is not null ? JsonSerializer.Serialize(result.Timings, _json) : DBNull.Value);
        // Documents are blanked only in the serialized copy; the returned result still carries
        // them.
        command.Parameters.AddWithValue("$result", JsonSerializer.Serialize(result with { Documents = [] }, _json));
        command.ExecuteNonQuery();
        UnnoteEmptyBatchReadings(jobId, result.BatchId);
        SaveRemovedBoundaryContext(transaction, result);
        BumpSuggestionEvidenceRevision(transaction, jobId);
        Phase("header-and-evidence-revision", -1);
        if (EngineHostDefaults.PageLedger)
        {
            RecordReadPages(transaction, result, changedDocumentIds, skeletonDocumentIds);
        }
        Phase("page-ledger", -1);
        if (targeted is null)
        {
            IndexBatchWorkspace(transaction, jobId, result);
            RecordLayoutImprovementUses(transaction, jobId, result.BatchId, result.Documents);
            Phase("workspace-full", result.Documents.Count);
            // A FIRST write has nothing to delete.
            if (existingBatch)
            {
                DeleteSearchRows(transaction, result.BatchId, batchExisted: true, documentIds: null);
                Phase("search-delete-full", -1);
            }
            IndexPages(transaction, jobId, result.BatchId, result.Documents);
            MarkSearchRowsMapped(transaction, jobId, result.BatchId);
            Phase("pages-full", -1);
            IndexBoundaryObservations(transaction, jobId, result, firstNewPageNumber);
            Phase("boundary-observations", -1);
            IndexDocumentTypeObservations(transaction, jobId, result.BatchId, result.Documents);
            Phase("type-observations", -1);
            IndexFieldValueObservations(transaction, jobId, result.BatchId, result.Documents);
            IndexTablePredictionObservations(transaction, jobId, result.BatchId, result.Documents);
            Phase("field-observations", -1);
        }
        else
        {
            IndexBatchWorkspaceRows(transaction, jobId, result, targeted);
            Phase("workspace-targeted", targeted.Count);
            var changedDocuments = targeted.Select(index => result.Documents[index]).ToList();
            RecordLayoutImprovementUses(transaction, jobId, result.BatchId, changedDocuments);
            GatePhases.MarkCurrent("layout-uses");
            // With a first new page, only the changed documents holding pages from the page
            // before it on shed their search rows.
            var postDeleteAdded = firstNewPageNumber is { } firstAdded
                ? changedDocuments.Where(document => document.Pages.Any(page => page.Number >= firstAdded - 1)).ToList()
                : changedDocuments;
            GatePhases.NoteCurrent("search_deletes", postDeleteAdded.Count);
            if (postDeleteAdded.Count > 0)
            {
                // row-targeted: the probe does not apply; partial sets can match 0 rows
                DeleteSearchRows(transaction, result.BatchId, existingBatch, [.. postDeleteAdded.Select(document => document.Id)]);
            }
            Phase("search-delete-targeted", changedDocuments.Count);
            IndexPages(transaction, jobId, result.BatchId, changedDocuments);
            Phase("pages-targeted", changedDocuments.Count);
            if (firstNewPageNumber is not null)
            {
                IndexBoundaryObservations(transaction, jobId, result, firstNewPageNumber);
            }
            Phase("boundary-observations", -1);
            IndexDocumentTypeObservations(transaction, jobId, result.BatchId, changedDocuments);
            Phase("type-observations", -1);
            IndexFieldValueObservations(transaction, jobId, result.BatchId, changedDocuments);
            IndexTablePredictionObservations(transaction, jobId, result.BatchId, changedDocuments);
            Phase("field-observations", -1);
            // COUNT INVARIANT: A ROW-TARGETED SAVE NEVER LEAVES PROMISED ROWS MISSING — THIS RUNS
            // INSIDE THE SAVING TRANSACTION BEFORE COMMIT, AND A MISMATCH REFUSES THE SAVE.
            using var rowCheck = _connection.CreateCommand();
            rowCheck.Transaction = transaction;
            rowCheck.CommandText = "SELECT COUNT(*) FROM batch_documents WHERE batch_id = $batchId AND workflow_state = 'active';";
            rowCheck.Parameters.AddWithValue("$batchId", result.BatchId);
            // Microsoft.Data.Sqlite returns COUNT(*) as a long. Anything else becomes null, which
            // never equals the document count, so the save is refused.
            var rowCount = rowCheck.ExecuteScalar() as long?;
            // The count is checked against every document in the result, not the targeted ones. So
            // the rows left untouched by this save plus the rows it wrote must add up to the
            // header's document_count. With 10 documents and 2 targeted, 10 active rows must
            // exist.
            if (rowCount != result.Documents.Count)
            {
                throw new InvalidDataException($"A row-targeted save would leave batch {result.BatchId} with {rowCount?.ToString() ?? "unreadable"} document rows where its header promises {result.Documents.Count}. The save was refused.");
            }
            Phase("row-count-verification", -1);
        }
        return result;
    }

    /// <summary>
    /// Replaces each skeleton document this save writes with its stored row. A targeted save
    /// fills only the skeletons among its rows and those holding pages from the page before
    /// the first new page on.
    /// </summary>
    private ProcessResult FillSkeletonDocuments(SqliteTransaction transaction, ProcessResult result, IReadOnlyCollection<string> skeletonDocumentIds, IReadOnlyList<int>? targeted, int? firstNewPageNumber)
    {
        // Skeleton ids are compared ordinally, the same way as everywhere else in this save.
        var skeletonSet = skeletonDocumentIds.ToHashSet(StringComparer.Ordinal);
        var targetedSet = targeted is null ? null : new HashSet<int>(targeted);
        var ownerIndices = new List<int>();
        for (var index = 0; index < result.Documents.Count; index++)
        {
            var document = result.Documents[index];
            if (!skeletonSet.Contains(document.Id))
            {
                continue;
            }
            // A skeleton outside the targeted rows is still filled when any of its pages is
            // numbered at or after the page before the first new page. With first new page 7, a
            // skeleton holding pages 5 and 6 is filled, because page 6 counts. This matches the
            // search-row cut in SaveBatch.
            if (targetedSet is not null && !targetedSet.Contains(index) && !(firstNewPageNumber is { } firstAdded && document.Pages.Any(page => page.Number >= firstAdded - 1)))
            {
                continue;
            }
            ownerIndices.Add(index);
        }
        if (ownerIndices.Count == 0)
        {
            return result;
        }

        // The copy is edited so the incoming result's list is never changed in place.
        var documents = result.Documents.ToList();
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT document_json FROM batch_documents WHERE batch_id = $batchId AND document_id = $documentId;";
        command.Parameters.AddWithValue("$batchId", result.BatchId);
        // One command is reused across all fills, with only the id parameter rebound for each
        // document.
        var idParameter = command.Parameters.AddWithValue("$documentId", "");
        foreach (var index in ownerIndices)
        {
            idParameter.Value = documents[index].Id;
            // A skeleton without a readable stored row has nothing to fill; the save is refused.
            if (command.ExecuteScalar() is not string storedJson
                || JsonSerializer.Deserialize<DocumentResult>(storedJson, _json) is not { } storedDocument)
            {
                // Throwing here aborts the whole transaction, so no header is written for a batch
                // whose skeleton rows are unreadable.
                throw new InvalidDataException($"Batch {result.BatchId} has no readable row for a document this save must write. The save was refused.");
            }
            // The stored row replaces the in-memory document entirely, pages and mark included, at
            // the same position, so the checkpoint positions stay valid.
            documents[index] = storedDocument;
        }
        return result with { Documents = documents };
    }

    // A document whose boundary teaching differs from its stored projection, or that has none
    // stored, changed its rows: a targeted save writes it.
    private static bool BoundariesDifferFromProjection(DocumentResult document, TeachingProjection? projected) =>
        projected is null || projected.BoundaryTeachingRequested != document.BoundaryTeachingRequested;

    // The stored projection holds standing user teaching the settle reads: a teaching request or
    // a confirmed field on an active document.
    private static bool IncorporatesUserTeaching(TeachingProjection projected, DocumentResult document) =>
        projected.Active && (projected.FieldTeachingRequested || projected.TableTeachingRequested
            || projected.BoundaryTeachingRequested || projected.Fields.Any(field => field.Verified));

    // Records, per document the layout read under an adopted layout improvement of this job, the
    // use of that adoption; ReadLayoutImprovementUse counts them. A document read otherwise drops
    // any use recorded for it before.
    private void RecordLayoutImprovementUses(SqliteTransaction transaction, string jobId, string batchId,
        IEnumerable<DocumentResult> documents)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            DELETE FROM learning_layout_improvement_uses WHERE job_id=$job AND batch_id=$batch AND document_id=$document;
            INSERT INTO learning_layout_improvement_uses(job_id,batch_id,document_id,document_type,layout_id,adopted_at)
            SELECT $job,$batch,$document,$type,$layout,$adopted WHERE $adopted IS NOT NULL;
            """;
        command.Parameters.AddWithValue("$job", jobId);
        command.Parameters.AddWithValue("$batch", batchId);
        var document = command.Parameters.Add("$document", SqliteType.Text);
        var type = command.Parameters.Add("$type", SqliteType.Text);
        var layout = command.Parameters.Add("$layout", SqliteType.Text);
        var adopted = command.Parameters.Add("$adopted", SqliteType.Text);
        foreach (var item in documents)
        {
            var receipt = item.LayoutImprovementReceipt;
            var used = receipt is not null && receipt.JobId == jobId && item.RecognisedLayoutId is not null;
            document.Value = item.Id;
            type.Value = (object?)item.DocumentType ?? DBNull.Value;
            layout.Value = (object?)item.RecognisedLayoutId ?? DBNull.Value;
            adopted.Value = used ? receipt!.AdoptedAt : DBNull.Value;
            command.ExecuteNonQuery();
        }
    }
}
