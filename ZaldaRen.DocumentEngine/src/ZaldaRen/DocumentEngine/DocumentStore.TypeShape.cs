using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore
{
    /// <summary>
    /// A document waits while it needs review and no one has confirmed it whole, as a confirmation
    /// snapshots it.
    /// </summary>
    private static bool IsWaitingDocument(DocumentResult document) =>
        document.NeedsReview && !document.ConfirmedAsWhole;

    /// <summary>The remove is the person's call; a wave already filed stands untouched.</summary>
    private static (ProcessResult Result, IReadOnlyCollection<string>? Changed) UnfileRemovedTypeDocuments(
        JobDefinition job, ProcessResult result, IReadOnlyCollection<string>? changed, IReadOnlyCollection<string>? skeletons)
    {
        // A skeleton set passed in as a set is used directly; any other collection is copied into
        // an ordinal set so lookups stay constant-time.
        var skeletonIds = skeletons is null
            ? null
            : skeletons as IReadOnlySet<string> ?? skeletons.ToHashSet(StringComparer.Ordinal);
        List<string>? unfiled = null;
        var documents = result.Documents.Select(document =>
        {
            // A document is unfiled only when it is not waiting, its type is removed, it appears
            // in the skeleton ids, and it is still active; with no skeleton ids nothing is
            // unfiled.
            if (IsWaitingDocument(document) || !IsRemovedTypeName(job, document.DocumentType)
                || skeletonIds is null || document.Id is null || !skeletonIds.Contains(document.Id)
                || document.WorkflowState != DocumentWorkflow.Active)
                return document;
            (unfiled ??= []).Add(document.Id);
            return UnfileRemovedTypeDocument(document);
        }).ToList();
        // Removed types are also dropped from the bootstrap proposal, so an unfiled page cannot be
        // offered its removed type again.
        var types = result.BootstrapProposal;
        if (types?.DocumentTypes.Any(type => IsRemovedTypeName(job, type.Name)) == true)
        {
            types = types with { DocumentTypes = types.DocumentTypes.Where(type =>
                !IsRemovedTypeName(job, type.Name)).ToList() };
        }
        // When nothing was unfiled and the proposal kept its reference, the original result and
        // change set come back unchanged, so callers can tell by reference that nothing moved.
        if (unfiled is null && types == result.BootstrapProposal) return (result, changed);
        var adjusted = result with
        {
            Documents = unfiled is null ? result.Documents : documents,
            BootstrapProposal = types
        };
        IReadOnlyCollection<string>? written = changed;
        // Unfiled ids join the change set only when the caller tracks changes; a null change set
        // stays null.
        if (unfiled is not null && changed is not null)
            written = changed.Concat(unfiled).Distinct(StringComparer.Ordinal).ToList();
        return (adjusted, written);
    }

    /// <summary>
    /// A name the operator has removed from the living standard, matched bare or by the standard's own
    /// normalisation of it, and only while the running standard no longer defines it.
    /// </summary>
    internal static bool IsRemovedTypeName(JobDefinition? job, string? name)
    {
        var removed = job?.RemovedDocumentTypes;
        if (removed is not { Count: > 0 } || string.IsNullOrWhiteSpace(name)) return false;
        // A name the running standard still defines is never treated as removed, even when it also
        // sits on the removed list.
        if (job!.DocumentTypes.Any(type => SameTypeName(type.Name, name))) return false;
        // Each removed entry matches both as written and after the pipeline's normalisation, so a
        // discovered spelling of a removed type is caught too.
        return removed.Any(entry =>
            SameTypeName(entry.Name, name)
            || SameTypeName(DocumentPipeline.NormalizeDiscoveredType(entry.Name, null), name));
    }

    /// <summary>
    /// Null never matches, not even another null; comparison ignores case and surrounding
    /// whitespace.
    /// </summary>
    private static bool SameTypeName(string? left, string? right) =>
        left is not null && right is not null && left.Trim().Equals(right.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The agreement rate's bound (1 − RuleSearch.ErrorBound(disagree, peers)), tighter as peers accrue.
    /// </summary>
    internal static double ShapeAgreementConfidence(int agree, int peers) =>
        Math.Round(1 - RuleSearch.ErrorBound(peers - agree, peers), 4);

    /// <summary>
    /// Where the person's recorded judgements disagree with the reader, or a new job waits for its type
    /// record, the lower of the shape's and the record's confidence counts; otherwise the shape's alone.
    /// </summary>
    internal static double TypeConfidence(TypeShapeAgreement evidence)
    {
        // A record with no answers does not lower the confidence; one with at least one reader
        // miss, or the new-job flag, makes the lower of the two bounds count.
        if ((evidence.RecordAnswers != 0 && evidence.RecordRight < evidence.RecordAnswers) || NewJobWaitsForTypeRecord)
        {
            return Math.Min(
                ShapeAgreementConfidence(evidence.Agree, evidence.Peers),
                ShapeAgreementConfidence(evidence.RecordRight, evidence.RecordAnswers));
        }
        return ShapeAgreementConfidence(evidence.Agree, evidence.Peers);
    }

    /// <summary>
    /// A static switch shared by every store in the process.
    /// </summary>
    internal static bool NewJobWaitsForTypeRecord { get; set; }

    /// <summary>
    /// Reader-typed means no person or learned source has set the type and the page was read;
    /// placeholder and non-answer type names do not count.
    /// </summary>
    internal static bool IsReaderTypedForAgreement(DocumentResult document) =>
        !document.DocumentTypeVerified
        && !document.ConfirmedAsWhole
        && document.DocumentTypeTrust != DocumentTypeTrustLevel.AuthorizedLearned
        && string.IsNullOrWhiteSpace(document.DocumentTypeSource)
        && string.IsNullOrWhiteSpace(document.NotReadReason)
        && !string.IsNullOrWhiteSpace(document.DocumentType)
        && !document.DocumentType.Equals("Unclassified document", StringComparison.OrdinalIgnoreCase)
        && !IsNonAnswerTypeName(document.DocumentType);

    /// <summary>
    /// Pages typed from confirmed examples count only when the shape count describes the type, so a
    /// learned type is compared on the same footing as a reader's.
    /// </summary>
    internal static bool IsLearnedSameTypeForAgreement(DocumentResult document) =>
        !document.DocumentTypeVerified
        && !document.ConfirmedAsWhole
        && document.DocumentTypeSource == "confirmed-examples"
        && DocumentPipeline.ShapeCountDescribesType(document)
        && string.IsNullOrWhiteSpace(document.NotReadReason)
        && !string.IsNullOrWhiteSpace(document.DocumentType)
        && !document.DocumentType.Equals("Unclassified document", StringComparison.OrdinalIgnoreCase)
        && !IsNonAnswerTypeName(document.DocumentType);

    internal IReadOnlyDictionary<string, TypeShapeAgreement> MeasureTypeShapeAgreement(string jobId) =>
        MeasureTypeShapeAgreement(jobId, null, "MeasureTypeShapeAgreement");

    private IReadOnlyDictionary<string, TypeShapeAgreement> MeasureTypeShapeAgreement(
        string jobId, Dictionary<string, (int Right, int Answers)>? known, string entry)
    {
        // Passing false here leaves out pages the whole-job helper would otherwise include; the
        // measure uses the narrower corpus.
        var corpus = FirstPagesWithVerdictSlimKeyedOfUnlocked(jobId, false);
        var verdicts = corpus.Rows;
        var agreement = new Dictionary<string, TypeShapeAgreement>(StringComparer.Ordinal);
        // An empty corpus returns early, before the record read and the whole-job learn run.
        if (verdicts.Count == 0) return agreement;
        known ??= ReaderTypeRecord(jobId);
        var learned = LearnWholeJob(jobId, "RefreshTypeShapeAgreement:" + entry, corpus,
            LayoutTuningFor(jobId), CloseToken);
        var groups = learned.Result.Layouts;
        var siblings = learned.Corpus.Rows;
        var typeOf = new Dictionary<string, string>(StringComparer.Ordinal);
        // Pages whose type came from the configured default are left out, as are legacy pages
        // unless whole, so they neither vote nor get scored.
        foreach (var page in siblings.Where(page => page.Head != StoredFirstConfiguredTypeSource
            && (!page.DocumentId.StartsWith("legacy:", StringComparison.Ordinal) || page.Accepted)))
            typeOf[page.DocumentId] = page.Cr;
        foreach (var layout in groups)
        {
            var members = layout.Members
                .Select(member => typeOf.TryGetValue(member.DocumentId, out var type)
                    ? (member.DocumentId, Type: type) : (member.DocumentId, Type: ""))
                .Where(member => !string.IsNullOrWhiteSpace(member.Type)
                    && !IsNonAnswerTypeName(member.Type)
                    && !member.Type.Equals("Unclassified document", StringComparison.OrdinalIgnoreCase))
                .ToList();
            // Each member's peers are the other counted members of its layout. A lone member has
            // zero peers, and the bound then decides its confidence.
            foreach (var member in members)
            {
                var peers = members.Count - 1;
                // Agreement is counted by document id, so a document id that appears twice in a
                // layout never counts as its own peer.
                var agree = members.Count(other => other.DocumentId != member.DocumentId
                    && other.Type.Equals(member.Type, StringComparison.OrdinalIgnoreCase));
                // For example, four members typed A, A, A, B give each A agree 2 of 3 peers and
                // the B agree 0 of 3.
                agreement[member.DocumentId] = WithRecord(new TypeShapeAgreement(agree, peers, 0, 0), member.Type, known);
            }
        }
        return agreement;
    }

    /// <summary>Each page's shape group index in the job's whole-job learn.</summary>
    internal Dictionary<string, int> ShapeGroupsOf(string jobId)
    {
        var corpus = FirstPagesWithVerdictSlimKeyedOfUnlocked(jobId);
        var groups = new Dictionary<string, int>(StringComparer.Ordinal);
        if (corpus.Rows.Count == 0) return groups;
        var groupsNow = LearnWholeJob(jobId, "ShapeGroupsOf", corpus, LayoutTuningFor(jobId), CloseToken);
        var layouts = groupsNow.Result.Layouts;
        for (var index = 0; index < layouts.Count; index++)
            foreach (var member in layouts[index].Members)
                groups.TryAdd(member.DocumentId, index);
        return groups;
    }

    /// <summary>Per type the reader predicted in this job: how many person-answered observations there were,
    /// and how many of them agreed with the reader.</summary>
    private Dictionary<string, (int Right, int Answers)> ReaderTypeRecord(string jobId)
    {
        using var guard = EnterRead();
        using var command = _readConnection.CreateCommand();
        // Predicted and verified types are trimmed and lower-cased on both sides so the count
        // lines up with the case-insensitive lookup in WithRecord.
        command.CommandText =
            @"SELECT LOWER(TRIM(d.predicted_type)), COUNT(*),
       COALESCE(SUM(CASE WHEN LOWER(TRIM(d.verified_type)) = LOWER(TRIM(d.predicted_type)) THEN 1 ELSE 0 END), 0)
FROM document_type_observations d
WHERE d.job_id = $jobId AND d.verified_type IS NOT NULL AND TRIM(d.verified_type) <> ''
  AND " + PersonAnsweredType("d", "$jobId") + @"
GROUP BY LOWER(TRIM(d.predicted_type));";
        command.Parameters.AddWithValue("$jobId", jobId);
        var record = new Dictionary<string, (int Right, int Answers)>(StringComparer.OrdinalIgnoreCase);
        using var reader = command.ExecuteReader();
        while (reader.Read()) record[reader.GetString(0)] = (reader.GetInt32(2), reader.GetInt32(1));
        return record;
    }

    private static TypeShapeAgreement WithRecord(
        TypeShapeAgreement shape, string? type,
        IReadOnlyDictionary<string, (int Right, int Answers)> record) =>
        record.TryGetValue((type ?? "").Trim(), out var recorded)
            ? shape with { RecordRight = recorded.Right, RecordAnswers = recorded.Answers }
            : shape with { RecordRight = 0, RecordAnswers = 0 };

    /// <summary>
    /// Re-scores the type-shape agreement stamped on the job's open reader-typed pages and returns how many
    /// pages were re-scored.
    /// </summary>
    public int RefreshTypeShapeAgreement(
        string jobId, bool recordReleases = false, IReadOnlySet<string>? scope = null, string entry = "other")
    {
        using (var guard = Enter(nameof(RefreshTypeShapeAgreement)))
        using (var command = _connection.CreateCommand())
        {
            // No page is reader-typed → nothing to supply; don't even read the named types
            command.CommandText =
                @"SELECT EXISTS(SELECT 1 FROM batch_documents
WHERE job_id = $jobId AND document_type_verified = 0
  AND (COALESCE(document_type_source, '') = '' OR document_type_source = $learned)
  AND workflow_state = 'active');";
            command.Parameters.AddWithValue("$jobId", jobId);
            command.Parameters.AddWithValue("$learned", "confirmed-examples");
            // Returning here skips the record read, the whole-job learn and the batch scan.
            if (Convert.ToInt64(command.ExecuteScalar()) == 0) return 0;
        }
        var record = ReaderTypeRecord(jobId);
        var agreement = MeasureTypeShapeAgreement(jobId, record, entry);
        var planned = new List<(string BatchId, HashSet<string> Candidates)>();
        var rescore = new TypeShapeRescore
        {
            jobId = jobId, record = record, agreement = agreement, planned = planned, store = this,
            recordReleases = recordReleases,
        };
        if (RefreshOutsideWriterGate)
        {
            var batchIds = BatchIdsOfLivingJob(jobId);
            if (batchIds is null) return 0;
            // Outside the gate a page a wave just exported may have been read here: filter each
            // batch by its own transaction under the gate.
            foreach (var plan in ScanBatchesOutsideGate(batchIds, (onConnection, transaction, batchId) =>
                rescore.ChangedCandidates(onConnection, transaction, batchId)))
            {
                var batchId = plan.BatchId;
                var candidates = plan.Candidates;
                using (var freshness = Enter(nameof(RefreshTypeShapeAgreement)))
                using (var freshTransaction = _connection.BeginTransaction())
                {
                    // The export check runs in a short transaction that is only read and then
                    // rolled back, so it sees what was committed after the unguarded scan.
                    candidates.ExceptWith(ExportedOrFrozenDocumentIds(freshTransaction, batchId));
                    freshTransaction.Rollback();
                }
                if (scope is not null) candidates.IntersectWith(scope);
                if (candidates.Count == 0) continue;
                planned.Add((batchId, candidates));
            }
            // Save readings are warmed only for batches that still have candidates, before the
            // rescore that saves them.
            WarmSaveReadings(jobId, [.. planned.Select(batch => batch.BatchId)], forOperator: false, everyBatch: false);
        }
        else
        {
            using var guard = Enter(nameof(RefreshTypeShapeAgreement));
            // The Enter above waited out any in-flight settle/diagnostic budget; recheck the defining read after that wait.
            if (ReadJob(jobId) is null) return 0;
            using var scanTransaction = _connection.BeginTransaction();
            foreach (var batchId in BatchIdsOf(scanTransaction, jobId))
            {
                var candidates = rescore.ChangedCandidates(_connection, scanTransaction, batchId);
                candidates.ExceptWith(ExportedOrFrozenDocumentIds(scanTransaction, batchId));
                if (scope is not null) candidates.IntersectWith(scope);
                if (candidates.Count == 0) continue;
                planned.Add((batchId, candidates));
            }
            // The scan transaction only reads, so it is rolled back rather than committed.
            scanTransaction.Rollback();
        }
        var rescored = 0;
        var now = DateTimeOffset.UtcNow.ToString("O");
        // One reader for all batches: the rescore slices are built once, not per batch.
        var slices = new RescoreSlices(this);
        var deferredOpen = new List<string>();
        try
        {
            rescore.now = now;
            rescore.slices = slices;
            rescore.deferredOpen = deferredOpen;
            rescore.Rescore();
            rescored = rescore.rescored;
        }
        finally
        {
            // Deferred opens are reported even when the rescore throws part way through.
            NoteDeferredOpen(jobId, DeferredByTypeAgreement, deferredOpen);
        }
        return rescored;
    }

    /// <summary>
    /// Re-scores every job's type-shape agreement at start, against the reader's record as it
    /// stands now; returns how many pages were re-scored. One job's failure leaves the others to run.
    /// </summary>
    internal int RejudgeLayoutReaderTypeAgreement()
    {
        var rescored = 0;
        foreach (var job in ListJobs())
        {
            if (_closing) break;
            try
            {
                rescored += RefreshTypeShapeAgreement(job.Id, entry: nameof(RejudgeLayoutReaderTypeAgreement));
            }
            catch (Exception error) when (_closing && error is not OutOfMemoryException) { break; }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                EngineFailureLog.Handled(EngineFailureSite.WaveRescore, error);
            }
        }
        return rescored;
    }

    /// <summary>
    /// Refreshes the job's type-shape and field-peer evidence after a committed wave, and returns the batch
    /// re-read when anything was re-scored.
    /// </summary>
    internal ProcessResult RescoredAfterCommittedWave(string jobId, ProcessResult saved)
    {
        var rescored = 0;
        try
        {
            rescored = RefreshTypeShapeAgreement(jobId, entry: "RescoredAfterCommittedWave");
            RejudgePointForTests?.Invoke("type shapes re-scored");
            rescored += RefreshFieldPeerEvidence(jobId);
            NoteRescoreSucceeded(jobId);
        }
        catch (Exception error) when (_closing && error is not OutOfMemoryException) { }
        catch (Exception error)
        {
            EngineFailureLog.Handled(EngineFailureSite.WaveRescore, error);
            NoteRescoreFailed(jobId, error);
        }
        // The returned save must carry what the re-score stamped, by the same read the caller uses.
        if (rescored == 0 || _closing) return saved;
        try
        {
            // If the batch re-read finds nothing, the save passed in is returned instead.
            return GetBatch(jobId, saved.BatchId) ?? saved;
        }
        catch (Exception error) { EngineFailureLog.Handled(EngineFailureSite.WaveRescore, error); return saved; }
    }

    /// <summary>The job's batches, read on a snapshot of their own outside the writer gate; null when the job is gone.</summary>
    private List<string>? BatchIdsOfLivingJob(string jobId)
    {
        using var connection = OpenReadSnapshotConnection(nameof(BatchIdsOfLivingJob));
        using var transaction = connection.BeginTransaction(deferred: true);
        using (var job = connection.CreateCommand())
        {
            job.Transaction = transaction;
            job.CommandText = "SELECT EXISTS(SELECT 1 FROM jobs WHERE job_id = $jobId);";
            job.Parameters.AddWithValue("$jobId", jobId);
            if (Convert.ToInt64(job.ExecuteScalar()) == 0) return null;
        }
        List<string> ids = [];
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT batch_id FROM batches WHERE job_id = $jobId;";
        command.Parameters.AddWithValue("$jobId", jobId);
        using var reader = command.ExecuteReader();
        while (reader.Read()) ids.Add(reader.GetString(0));
        return ids;
    }

    /// <summary>Scans each batch on a snapshot of its own, outside the writer gate, one batch at a time.</summary>
    private IEnumerable<(string BatchId, HashSet<string> Candidates)> ScanBatchesOutsideGate(
        IReadOnlyList<string> batchIds, Func<SqliteConnection, SqliteTransaction, string, HashSet<string>> scan)
    {
        foreach (var batchId in batchIds)
        {
            HashSet<string> candidates;
            using (var connection = OpenReadSnapshotConnection(nameof(ScanBatchesOutsideGate)))
            using (var transaction = connection.BeginTransaction(deferred: true))
                candidates = scan(connection, transaction, batchId);
            yield return (batchId, candidates);
        }
    }

    /// <summary>The open review pages of one batch that carry no wait reasons.</summary>
    private static HashSet<string> UnstampedWaitingDocuments(SqliteConnection connection, SqliteTransaction transaction, string jobId, string batchId)
    {
        var candidates = new HashSet<string>(StringComparer.Ordinal);
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            @"SELECT document_id FROM batch_documents
WHERE job_id=$jobId AND batch_id=$batchId AND needs_review=1 AND workflow_state='active'
  AND json_type(document_json, '$.waitReasons') IS NULL;";
        command.Parameters.AddWithValue("$jobId", jobId);
        command.Parameters.AddWithValue("$batchId", batchId);
        using var reader = command.ExecuteReader();
        while (reader.Read()) candidates.Add(reader.GetString(0));
        return candidates;
    }

    /// <summary>
    /// <see cref="StampMissingWaitReasons"/> outside the writer gate: the batches are scanned on
    /// snapshots of their own, and the pages are stamped slice by slice, each slice under the gate.
    /// </summary>
    private int StampMissingWaitReasonsInSlices(string jobId)
    {
        var batchIds = BatchIdsOfLivingJob(jobId);
        if (batchIds is null) return 0;
        var planned = ScanBatchesOutsideGate(batchIds, (connection, transaction, batchId) =>
            UnstampedWaitingDocuments(connection, transaction, jobId, batchId)).Where(plan => plan.Candidates.Count > 0).ToList();
        var stamped = 0;
        var slices = new RescoreSlices(this);
        foreach (var (batchId, found) in planned)
            foreach (var chunk in slices.Of(found))
            {
                using var guard = EnterWarmed(jobId, [batchId]);
                using var hold = slices.Hold();
                // The job may have gone while the gate was awaited.
                if (ReadJob(jobId) is null) return stamped;
                using var transaction = _connection.BeginTransaction();
                // What the scan found is checked again under the gate: a page stamped, closed or
                // exported since is left alone.
                var candidates = UnstampedWaitingDocuments(_connection, transaction, jobId, batchId);
                candidates.IntersectWith(chunk);
                candidates.ExceptWith(ExportedOrFrozenDocumentIds(transaction, batchId));
                if (candidates.Count == 0) { transaction.Rollback(); continue; }
                var batch = ReadBatchForCorrections(transaction, jobId, batchId, candidates, out var readWhole, out _);
                if (batch is null) { transaction.Rollback(); continue; }
                IReadOnlyCollection<string>? untouched = readWhole
                    ? batch.Documents.Where(item => !candidates.Contains(item.Id!)).Select(item => item.Id!).ToArray()
                    : null;
                SaveBatch(transaction, jobId, batch, candidates, null, untouched, false, null, false);
                NoteOwedResettle(jobId, batchId, candidates);
                transaction.Commit();
                stamped += candidates.Count;
            }
        return stamped;
    }

    /// <summary>Stamps wait reasons on the job's open review pages that carry none; returns how many pages were stamped.</summary>
    public int StampMissingWaitReasons(string jobId)
    {
        if (RefreshOutsideWriterGate) return StampMissingWaitReasonsInSlices(jobId);
        using var guard = Enter(nameof(StampMissingWaitReasons));
        var stamped = 0;
        using var transaction = _connection.BeginTransaction();
        foreach (var batchId in BatchIdsOf(transaction, jobId))
        {
            var candidates = new HashSet<string>(StringComparer.Ordinal);
            using (var command = _connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText =
                    @"SELECT document_id FROM batch_documents
WHERE job_id=$jobId AND batch_id=$batchId AND needs_review=1 AND workflow_state='active'
  AND json_type(document_json, '$.waitReasons') IS NULL;";
                command.Parameters.AddWithValue("$jobId", jobId);
                command.Parameters.AddWithValue("$batchId", batchId);
                using var reader = command.ExecuteReader();
                while (reader.Read()) candidates.Add(reader.GetString(0));
            }
            candidates.ExceptWith(ExportedOrFrozenDocumentIds(transaction, batchId));
            if (candidates.Count == 0) continue;
            var batch = ReadBatchForCorrections(transaction, jobId, batchId, candidates, out var readWhole, out _);
            if (batch is null) continue;
            // When the whole batch was read, the other pages are named as untouched so the save
            // does not treat them as changed.
            IReadOnlyCollection<string>? untouched = readWhole
                ? batch.Documents.Where(item => !candidates.Contains(item.Id!)).Select(item => item.Id!).ToArray()
                : null;
            SaveBatch(transaction, jobId, batch, candidates, null, untouched, false, null, false);
            // Stamped pages are flagged as owing a resettle.
            NoteOwedResettle(jobId, batchId, candidates);
            stamped += candidates.Count;
        }
        transaction.Commit();
        return stamped;
    }
}
