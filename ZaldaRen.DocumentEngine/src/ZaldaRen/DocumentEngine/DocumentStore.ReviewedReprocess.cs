using System.Security.Cryptography;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// SQLite persistence for jobs, batches, and the rendered-page cache.
/// All methods are synchronous and safe to call from any thread.
/// </summary>
internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Durable, atomic preservation of one supplied reviewed read. Unsupported history aborts the
    /// write and leaves the original batch and corrections untouched.
    /// </summary>
    private ProcessResult PreserveReviewedStateCore(
        string jobId,
        ProcessResult previous,
        ProcessResult reprocessed,
        ProjectedPreservationSnapshot? projectedSnapshot,
        bool forOperator = false)
    {
        if (projectedSnapshot is null)
        {
            // Payload replacement first resolves the refresh gate: discarding pending changes is a recovery privilege,
            // while making them correctable is the cross-profile mutation being refused. A warm saved result is reused
            // only after SaveBatch has proved this exact revision was refreshed from its ledger.
            WarmSaveReadings(jobId, [previous.BatchId], forOperator);
        }

        // The batch hash is taken only when the batch is re-read from storage below. In the
        // projected branch it stays empty, and the revision number is compared instead.
        var previousHash = projectedSnapshot is null
            ? SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(previous, _json))
            : [];
        byte[] confirmedHash;
        JobDefinition? confirmationJob;
        BatchCorrectionProtection? protection;
        IReadOnlyDictionary<string, string>? confirmationFingerprints;
        if (projectedSnapshot is not null)
        {
            // A persisted, non-stale scan ledger that contains operator changes is the authoritative row source
            // in this branch. Compare the caller's decoded reviewed active work to the exact payload that produced
            // that ledger, then seal the durable projection against the active batch revision and effective stamp.
            // The caller-supplied reprocessed snapshot must be that same payload under the transition's committed policy.
            confirmationJob = projectedSnapshot.Job;
            protection = projectedSnapshot.Protection;
            confirmationFingerprints = projectedSnapshot.Fingerprints;
            confirmedHash = SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(confirmationJob, _json));
        }
        else
        {
            using var opening = Enter(nameof(PreserveReviewedStateCore));
            using var transaction = _connection.BeginTransaction();
            confirmationJob = ReadJob(transaction, jobId)
                ?? throw new InvalidDataException("That job no longer exists.");
            var openedBatch = ReadBatch(transaction, jobId, previous.BatchId)
                ?? throw new InvalidDataException("That batch no longer exists.");
            var openedHash = SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(openedBatch, _json));
            // The caller's prior result must serialize to the same bytes as the stored batch. Any
            // divergence means another writer got in first, so nothing is preserved.
            if (!CryptographicOperations.FixedTimeEquals(previousHash, openedHash))
            {
                throw new BatchChangedWhilePreservingException("The batch changed before its reviewed state could be preserved. Try again.");
            }
            protection = ReadBatchCorrectionProtection(jobId, previous.BatchId, transaction);
            confirmationFingerprints = ReadDocumentConfirmationFingerprints(jobId, previous.BatchId, transaction);
            confirmedHash = SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(confirmationJob, _json));
            // This deliberately aborts rather than committing a preservation query.
            transaction.Rollback();
        }
        // Page keys must be unique across the prior read. Otherwise two documents compete for one
        // set of pages, and matching a reprocessed document to its prior work would depend on
        // iteration order.
        var previousByPages = new Dictionary<string, DocumentResult>(StringComparer.Ordinal);
        foreach (var document in previous.Documents)
        {
            if (!previousByPages.TryAdd(DocumentPageKey(document), document))
            {
                throw new InvalidDataException("Two documents in this batch claim the same pages, so the work already done on it cannot be matched up. Reopen the job and separate the batch again before reprocessing.");
            }
        }
        var matchedPages = new HashSet<string>(StringComparer.Ordinal);
        var sealedRevisions = new Dictionary<string, DocumentResult>(StringComparer.Ordinal);
        var restorer = new ConfirmedRevisionRestorer
        {
            previousByPages = previousByPages, matchedPages = matchedPages, confirmationFingerprints = confirmationFingerprints!,
            sealedRevisions = sealedRevisions, protection = protection!, confirmationJob = confirmationJob!, store = this,
        };
        // Every reprocessed document is matched to the prior read by its page key. A match keeps
        // the prior Id and Owner, what the operator reviewed on it, and the preserved rulings.
        // Without a match the document gets a fresh Id and no owner, so it can never inherit
        // reviewed work.
        var readDocuments = reprocessed.Documents.Select(current =>
        {
            var matched = previousByPages.TryGetValue(DocumentPageKey(current), out var candidate);
            if (matched && candidate is not null)
            {
                matchedPages.Add(DocumentPageKey(candidate));
            }
            var preserved = matched ? PreserveReadRulings(candidate!, restorer.RestoreReviewedDocument(current)) : current;
            var revision = preserved with
            {
                Id = matched ? candidate!.Id : Guid.NewGuid().ToString("N"),
                Owner = matched ? candidate!.Owner : null,
                ReviewedRowsSealed = preserved.RulingsPreserved
            };
            // A sealed revision is remembered only when both the new revision and its prior
            // counterpart are sealed. This lets the proof loop below restore the exact prior
            // record.
            if (revision.ReviewedRowsSealed && candidate?.ReviewedRowsSealed == true)
            {
                sealedRevisions[revision.Id] = candidate;
            }
            return revision;
        }).ToList();
        // Corrected documents in the prior read whose pages no longer match any reprocessed
        // document would be silently dropped. Refusing here keeps operator corrections from
        // disappearing when the page separation changes.
        var removedCorrected = previous.Documents
            .Where(document => !matchedPages.Contains(DocumentPageKey(document)) && DocumentArtifactCount(document) > 0)
            .ToList();
        if (removedCorrected.Count > 0)
        {
            throw new InvalidDataException(
                $"Reading this batch again would separate its pages differently, and {removedCorrected.Count} document{(removedCorrected.Count == 1 ? " that has been corrected" : "s that have been corrected")} would no longer exist. Undo the separation change, or clear the corrections on those documents, before reprocessing.");
        }
        var confirmationProofList = new List<DocumentConfirmationProof>();
        try
        {
            for (var index = 0; index < readDocuments.Count; index++)
            {
                var revision = readDocuments[index];
                // Only documents with a stored confirmation fingerprint need a proof. Documents
                // without one pass through with no proof captured.
                if (!confirmationFingerprints!.TryGetValue(revision.Id, out var expected))
                {
                    continue;
                }
                // Older unchanged rows may prove the immediately prior revision. Generic workstation or owner
                // assignment updates that revision's hash before this engine can replay through both proofs.
                if (sealedRevisions.TryGetValue(revision.Id, out var prior)
                    && TryCaptureDocumentConfirmationProof(confirmationJob, prior, false) is { } priorProof)
                {
                    // When the prior sealed revision still satisfies the stored fingerprint, it
                    // replaces the new revision outright. This keeps the confirmed identity
                    // instead of one whose hash no longer matches.
                    if (priorProof.Seals(expected))
                    {
                        readDocuments[index] = prior;
                        confirmationProofList.Add(priorProof);
                        continue;
                    }
                    // A prior proof that fails to seal is released immediately. The current
                    // revision is then tried in its place.
                    priorProof.Dispose();
                }
                if (TryCaptureDocumentConfirmationProof(confirmationJob, revision, false) is { } currentProof)
                {
                    confirmationProofList.Add(currentProof);
                }
            }
        }
        catch
        {
            // Proofs captured before a failure are owned by this method until the proof set takes
            // them. They must be disposed here or they leak.
            foreach (var proof in confirmationProofList)
            {
                proof.Dispose();
            }
            throw;
        }
        using var confirmationProofs = new DocumentConfirmationProofSet(confirmationProofList);
        restorer.confirmationProofs = confirmationProofs;
        // Each document is then confirmed as a whole again only where its confirmation proof still
        // matches it and seals the recorded confirmation.
        readDocuments = readDocuments.Select(document =>
        {
            var matched = previousByPages.TryGetValue(DocumentPageKey(document), out var prior);
            // A document whose processed output, source or acquisition fingerprint differs from
            // its prior match loses its seal, its sealed job hash and its reviewed rows. Reviewed
            // rows only describe the content they were made against.
            var contentChanged = matched
                && (document.ProcessedSha256 != prior!.ProcessedSha256
                    || document.SourceSha256 != prior.SourceSha256
                    || document.AcquisitionFingerprint != prior.AcquisitionFingerprint);
            return document with
            {
                ReviewedRowsSealed = document.ReviewedRowsSealed && !contentChanged,
                ReviewedRowsSealedForJobHash = document.ReviewedRowsSealed && !contentChanged ? document.ReviewedRowsSealedForJobHash : null,
                ReviewedRows = document.ReviewedRowsSealed && !contentChanged ? document.ReviewedRows : null
            };
        }).Select(restorer.ApplyConfirmationSeal).ToList();
        var confirmed = reprocessed with { BatchId = previous.BatchId, Documents = readDocuments };
        string[]? readFailed = null;
        // The failure list is computed only when Ids and page keys line up one-to-one and in the
        // same order with the prior read. Otherwise readFailed stays null and is passed to
        // SaveBatch that way.
        if (previous.Documents.Select(document => document.Id).SequenceEqual(readDocuments.Select(document => document.Id))
            && previous.Documents.Zip(readDocuments).All(pair => DocumentPageKey(pair.First) == DocumentPageKey(pair.Second)))
        {
            // Reprocessing may repair a transient read failure. A reused revision keeps that current
            // truth instead of carrying forward the exact same failure into the restored screen.
            readFailed = previous.Documents.Zip(readDocuments)
                .Where(pair => pair.Second.ProcessedSha256 != pair.First.ProcessedSha256
                    || pair.Second.SourceSha256 != pair.First.SourceSha256
                    || pair.Second.AcquisitionFingerprint != pair.First.AcquisitionFingerprint)
                .Select(pair => pair.Second.Id)
                .ToArray();
        }

        // The write lock is taken only after all proofs are captured. This keeps the exclusive
        // section short, and every check below re-reads state under it.
        using (var locked = EnterWarmed(jobId, [previous.BatchId], () => Enter(nameof(PreserveReviewedStateCore)), forOperator, skipWarm: true))
        // The committing write deliberately derives its immutable manifest while this exclusive
        // transaction is open. That keeps manifest-before-response aligned with the returned
        // reviewed storage.
        {
            using var writing = _connection.BeginTransaction(deferred: false);
            // Re-read every current decision with the final decisions under the same write lock that
            // commits them. Deriving confirmed rows from a snapshot opened before the attempt can
            // roll back corrections another operator saved while reprocessing was running.
            var currentJob = ReadJob(writing, jobId)
                ?? throw new InvalidDataException("That job no longer exists.");
            // The job hash must still equal the one captured before proving. Any job change since
            // then invalidates the proofs, even if the batch itself is unchanged.
            var freshJobHash = SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(currentJob, _json));
            var freshHash = projectedSnapshot is null
                ? SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(
                    ReadBatch(writing, jobId, previous.BatchId) ?? throw new InvalidDataException("That batch no longer exists."), _json))
                : Array.Empty<byte>();
            var freshProjectedRevision = projectedSnapshot is null ? -1L : ReadProjectedBatchRevision(writing, previous.BatchId);
            // A committed projection stamps an exact correction predicate. When it differs from the authorized
            // snapshot, fall back to complete equality so an unrelated correction or a legitimate no-op save can
            // proceed, and a concurrent decision removes work from this batch still rolls back the attempt.
            var freshProjectedStamp = projectedSnapshot?.CorrectionStamp;
            // A correction stamp match is a cheap proof that no correction changed. Without it,
            // both the protection paths and the confirmation fingerprints must compare equal in
            // full before the save may proceed.
            var correctionStampMatches = freshProjectedStamp is not null && freshProjectedStamp == ReadCorrectionStamp(writing, jobId, previous.BatchId);
            if (!CryptographicOperations.FixedTimeEquals(confirmedHash, freshJobHash)
                || (projectedSnapshot is not null
                    ? freshProjectedRevision != projectedSnapshot.Revision
                    : !CryptographicOperations.FixedTimeEquals(previousHash, freshHash))
                || (!correctionStampMatches
                    && (!SameBatchCorrectionProtection(protection!, ReadBatchCorrectionProtection(jobId, previous.BatchId, writing))
                        || !SameConfirmationFingerprints(confirmationFingerprints!, ReadDocumentConfirmationFingerprints(jobId, previous.BatchId, writing)))))
            {
                throw new BatchChangedWhilePreservingException("The job, batch, or its corrections changed while reviewed pages were being proved. Try again.");
            }
            ProcessResult saved = SaveBatch(
                writing,
                jobId,
                confirmed,
                readFailed,
                null,
                null,
                projectedSnapshot is not null,
                null,
                false);
            // The commit happens before the result is built. The returned documents therefore
            // always reflect rows that are already durable.
            writing.Commit();
            // Rows whose only durable change was the compact revision token were not normalized by
            // SaveBatch's complete-content comparison. Stamp the committed identities explicitly so
            // those intentionally preserved rows remain current in every open cross-revision scope.
            var writtenById = saved.Documents.ToDictionary(document => document.Id, StringComparer.Ordinal);
            // Saved documents replace confirmed ones by Id. Confirmed documents that SaveBatch did
            // not return are kept unchanged.
            return confirmed with
            {
                Documents = [.. confirmed.Documents.Select(document => writtenById.TryGetValue(document.Id, out var written) ? written : document)]
            };
        }
    }

    /// <summary>
    /// Classifies one batch's durable frames by comparing every discovered source-page number to
    /// the import cursor. Current terminal and operator-removed states occur only after that cursor;
    /// a baseline-only batch has no cursor truth and therefore gets none.
    /// </summary>
    public ReviewedReprocessPlan PlanReviewedReprocess(string jobId, ProcessResult openingSnapshot)
    {
        using var locked = Enter(nameof(PlanReviewedReprocess));
        if (GetBatch(jobId, openingSnapshot.BatchId) is null)
        {
            throw new InvalidDataException("The active batch was closed before its documents could be read again.");
        }
        if (openingSnapshot.Documents.Count == 0)
        {
            throw new InvalidDataException(NothingLeftToReadAgainMessage);
        }
        var activeFrames = ReadStoredReprocessPages(openingSnapshot.BatchId);
        var removedFrames = ReadCurrentlyRemovedReprocessPages(jobId, openingSnapshot.BatchId);
        var activePages = openingSnapshot.Documents.SelectMany(document => document.Pages).ToList();
        var hasCurrentFrameTruth = activeFrames.Any(frame => frame.Frame is not null);
        var hasRemovedFrames = removedFrames.Count > 0;
        // A page number that is zero or negative anywhere means the batch predates durable page
        // numbering. A full read of every input file is allowed only when no frame state or
        // removal would then be ignored.
        if (!activePages.All(page => page.Number > 0)
            || !activeFrames.All(frame => frame.PageNumber > 0)
            || !removedFrames.All(frame => frame.PageNumber > 0))
        {
            if (hasCurrentFrameTruth || hasRemovedFrames)
            {
                throw new InvalidDataException("This older batch does not retain enough page-source history to exclude pages that already left active work.");
            }
            // A baseline-only batch deliberately owns no line-number cursor. Do not infer scope from
            // narrower earlier output pages, which are not a durable proof of source-line numbering.
            var fullRead = openingSnapshot.Documents.SelectMany(document => document.SourcePaths ?? [document.SourcePath])
                .Where(path => !string.IsNullOrWhiteSpace(path)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            return new ReviewedReprocessPlan(fullRead, null);
        }
        var frames = AssignReprocessOccurrenceIds(activeFrames.Concat(removedFrames));
        // A persisted frame number is the cursor identity the ordering recovery relies on. Refuse a
        // duplicate rather than letting an indeterminate dictionary overwrite open the wrong source pages.
        if (frames.Any(frame => frame.PageNumber <= 0)
            || frames.Select(frame => frame.PageNumber).Distinct().Count() != frames.Count)
        {
            throw new InvalidDataException("The stored batch has duplicate or invalid durable page numbers and cannot be read again safely.");
        }
        var framesByPage = frames.ToDictionary(frame => frame.PageNumber);
        var includedActivePageNumbers = new HashSet<int>();
        foreach (var page in activePages)
        {
            // The current committed page result is one of the ledger frames. Count it as an active
            // cursor boundary directly so a saved snapshot can never be outside its own proof.
            var frame = RequiredReprocessFrame(page);
            // Each active page must appear once, exist in the ledger and match its stored frame
            // exactly. A removed stored frame means the page left active work after the snapshot
            // was taken.
            if (!includedActivePageNumbers.Add(page.Number)
                || !framesByPage.TryGetValue(page.Number, out var stored)
                || stored.Frame != frame)
            {
                throw new InvalidDataException("A stored page changed before the re-read plan could be made. Retry against the current batch.");
            }
            if (stored.State == ReprocessFrameState.Removed)
            {
                throw new InvalidDataException("A page was removed before the re-read plan could be made. Retry against the current batch.");
            }
        }
        var importGroups = new List<(string SourcePath, string SourceOccurrenceId, string CurrentSourcePath, int FirstIngestionSequence, bool SameSourceAsPrevious, List<StoredReprocessPage> Frames)>();
        (string SourcePath, string SourceOccurrenceId, string CurrentSourcePath, int FirstIngestionSequence, bool SameSourceAsPrevious, List<StoredReprocessPage> Frames)? openGroup = null;
        string? previousSourcePath = null;
        string? previousSourceOccurrenceId = null;
        var previousSourcePage = 0;
        foreach (var stored in frames)
        {
            var frame = stored.Frame!.Value;
            // SQLite RETURNING does not guarantee the requested tuple order, so retain and use the
            // committed ascending occurrence sequence as the resume ordering contract below.
            var sourceOccurrenceId = stored.SourceOccurrenceId;
            // A new resume boundary opens exactly once. The initial group is "new" too; giving it a
            // merge flag prevents a condition that illegally mixes nullable bool values.
            if (openGroup is null
                || !frame.SourcePath.Equals(previousSourcePath, StringComparison.Ordinal)
                || !sourceOccurrenceId.Equals(previousSourceOccurrenceId, StringComparison.Ordinal)
                || frame.SourcePageNumber <= previousSourcePage)
            {
                // A group is flagged as following the same source path only when a previous group
                // exists. The first group therefore never counts as continuing one.
                var sameSourceAsPrevious = openGroup is not null
                    && frame.SourcePath.Equals(previousSourcePath, StringComparison.Ordinal);
                openGroup = (frame.SourcePath, sourceOccurrenceId, stored.SourcePath, importGroups.Count, sameSourceAsPrevious, new List<StoredReprocessPage>());
                importGroups.Add(openGroup.Value);
            }
            openGroup.Value.Frames.Add(stored);
            previousSourcePath = frame.SourcePath;
            previousSourceOccurrenceId = sourceOccurrenceId;
            previousSourcePage = frame.SourcePageNumber;
        }
        // Every group must carry its own occurrence identity. A reused identity would merge two
        // physical imports into one resume boundary.
        if (importGroups.Select(group => group.SourceOccurrenceId).Distinct(StringComparer.Ordinal).Count() != importGroups.Count)
        {
            throw new InvalidDataException("A stored source-occurrence identity is reused by more than one physical import.");
        }
        // Compute every physical import's frames before exposing any source to controllers. A
        // wholly outside import may be skipped, but terminal/removed restoration of pages that
        // still exist in the source is never evidence of an unsupported split or a new import.
        var sources = new List<ReviewedReprocessSource>();
        var priorInImmediatelyAdjacentScopedFrame = false;
        foreach (var group in importGroups)
        {
            var reprocessFrames = new List<ReviewedReprocessFrame>(group.Frames.Count);
            var firstActiveInImmediatelyAdjacentScopedFrame = false;
            foreach (var stored in group.Frames)
            {
                var inScope = includedActivePageNumbers.Contains(stored.PageNumber);
                var state = stored.State switch
                {
                    ReprocessFrameState.Terminal => ReviewedReprocessFrameState.Terminal,
                    ReprocessFrameState.Removed => ReviewedReprocessFrameState.Removed,
                    _ => inScope ? ReviewedReprocessFrameState.Active : ReviewedReprocessFrameState.OutsideScope,
                };
                var carriesPageOverlap = false;
                if (state == ReviewedReprocessFrameState.Active)
                {
                    // An active frame carries page overlap when a terminal or out-of-scope frame
                    // came just before it. The first active frame of a group that continues the
                    // same source also carries it.
                    carriesPageOverlap = priorInImmediatelyAdjacentScopedFrame
                        || (!firstActiveInImmediatelyAdjacentScopedFrame && group.SameSourceAsPrevious);
                    firstActiveInImmediatelyAdjacentScopedFrame = true;
                    priorInImmediatelyAdjacentScopedFrame = false;
                }
                else if (state is ReviewedReprocessFrameState.Terminal or ReviewedReprocessFrameState.OutsideScope)
                {
                    priorInImmediatelyAdjacentScopedFrame = true;
                }
                reprocessFrames.Add(new ReviewedReprocessFrame(stored.Frame!.Value.SourcePageNumber, stored.PageNumber, state, carriesPageOverlap));
            }
            // A group with no active frame adds no source. Its frames still update the adjacency
            // flag, which carries across groups.
            if (reprocessFrames.Any(frame => frame.State == ReviewedReprocessFrameState.Active))
            {
                sources.Add(new ReviewedReprocessSource(group.CurrentSourcePath, group.FirstIngestionSequence, group.SourceOccurrenceId, reprocessFrames));
            }
        }
        var plan = new ReviewedReprocessPlan(
            sources.Select(source => source.SourcePath).ToList(),
            sources);
        return plan;
    }

    /// <summary>
    /// Preserves a normal import's reviewed batch without changing processed output identities.
    /// The caller supplies the result it authorized to publish and compares its still-current
    /// committed hash against that snapshot. That deliberately permits a background import
    /// projection while refusing a manual edit already durable before the attempt.
    /// </summary>
    // The review work a document carries: its confirmed type, each confirmed field and row, and a
    // whole-document confirmation.
    private static int DocumentArtifactCount(DocumentResult document) =>
        (document.DocumentTypeVerified ? 1 : 0) + (document.ConfirmedAsWhole ? 1 : 0)
        + document.Fields.Count(field => field.Verified) + document.LineItems.Count(row => row.Verified);

    // Preserves reviewed work with no projected snapshot: the batch is read and proved as it stands.
    private ProcessResult PreserveReviewedState(string jobId, ProcessResult previous, ProcessResult reprocessed,
        bool forOperator = false) =>
        PreserveReviewedStateCore(jobId, previous, reprocessed, null, forOperator);

    /// <summary>
    /// The batch's corrections as one stamp: how many there are and the newest row, so a
    /// correction recorded or taken away changes it.
    /// </summary>
    private static string ReadCorrectionStamp(Microsoft.Data.Sqlite.SqliteTransaction transaction, string jobId, string batchId)
    {
        using var command = transaction.Connection!.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT COUNT(*), COALESCE(MAX(rowid), 0) FROM correction_events WHERE job_id = $job AND batch_id = $batch;";
        command.Parameters.AddWithValue("$job", jobId);
        command.Parameters.AddWithValue("$batch", batchId);
        using var reader = command.ExecuteReader();
        reader.Read();
        return $"{reader.GetInt64(0)}:{reader.GetInt64(1)}";
    }

    public ProcessResult PreserveReviewedReprocessState(string jobId, ProcessResult openingSnapshot, ProcessResult reprocessedSnapshot, bool forOperator = false)
    {
        // The save readings are warmed before preparation. Preparation and the preserving write
        // then work from refreshed state.
        WarmSaveReadings(jobId, [openingSnapshot.BatchId], forOperator);
        var (current, confirmed) = PrepareReviewedReprocessState(jobId, openingSnapshot, reprocessedSnapshot);
        return PreserveReviewedState(jobId, current, confirmed, forOperator);
    }

    /// <summary>
    /// A reread takes over its prior read's rulings (the sealed reviewed rows and the job hash
    /// they were sealed under) only when it was read from the same content; otherwise it stands
    /// as read.
    /// </summary>
    private static DocumentResult PreserveReadRulings(DocumentResult prior, DocumentResult current) =>
        prior.ReviewedRowsSealed
            && prior.ProcessedSha256 == current.ProcessedSha256
            && prior.SourceSha256 == current.SourceSha256
            && prior.AcquisitionFingerprint == current.AcquisitionFingerprint
            ? current with
            {
                ReviewedRows = prior.ReviewedRows,
                ReviewedRowsSealedForJobHash = prior.ReviewedRowsSealedForJobHash,
                RulingsPreserved = true
            }
            : current;
}
