using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore
{
    /// <summary>
    /// One wake of the held-work re-judge (<see cref="RejudgeHeldWork"/>): its cause, the snapshots taken
    /// before anything moved, and its ordered steps, each run in the store's own pass.
    /// </summary>
    private sealed class HeldWorkRejudge
    {
        public required DocumentStore Store { get; init; }
        public required string JobId { get; init; }
        public bool SettingsMoved { get; set; }
        public string Cause { get; set; } = ReleasedByConfirmations;
        public string Watermark { get; set; } = "";
        public Dictionary<(string Batch, string Document), IReadOnlyList<string>> Before { get; set; } = [];
        public HashSet<(string Batch, string Document)> ReleasedBefore { get; set; } = [];
        public bool ReleasesRecorded { get; set; }
        public bool PulledBackMarked { get; set; }

        /// <summary>Brings the peer evidence the judge reads up to date.</summary>
        public int PrepareHeldWork() => Store.RefreshFieldPeerEvidence(JobId);

        /// <summary>Settles the waiting work's types from what the job's corrections taught; the releases it
        /// causes are recorded with this wake's cause, once.</summary>
        public int ApplyCorrections() => Store.SettleTypesFromLearning(JobId);

        /// <summary>Re-scores the agreement marks stamped on the job's reader- and learning-typed pages.</summary>
        public int RewriteLearnedMarks() => Store.RefreshTypeShapeAgreement(JobId, entry: nameof(RejudgeHeldWork));

        /// <summary>Writes the releases this wake caused, then marks what it pulled back; returns the releases.</summary>
        public int RecordReleases()
        {
            ReleasesRecorded = true;
            var released = Store.RecordHeldWorkReleases(JobId, Cause, Before, Watermark);
            MarkPulledBack();
            return released;
        }

        public void MarkPulledBack()
        {
            PulledBackMarked = true;
            Store.MarkPulledBack(JobId, ReleasedBefore, Watermark);
        }

        /// <summary>
        /// Leaves the job unjudged so a later wake repeats the work: a settings move stays noted for it,
        /// and members still owed count as grown. Returns <paramref name="released"/>.
        /// </summary>
        public int Unjudged(int released)
        {
            lock (Store._heldWorkJudged)
            {
                Store._heldWorkJudged.Remove(JobId);
                if (SettingsMoved) Store._heldWorkReviewSettingsMoved.Add(JobId);
            }
            Store.GrowOwedForUnfinishedPass(JobId);
            return released;
        }
    }

    /// <summary>
    /// Settles the job's held documents and the <paramref name="owed"/> members again, <see cref="ResettleChunk"/>
    /// at a time; a document a person has open is deferred. Members settled leave <paramref name="owed"/>, so
    /// the caller puts back only what is unfinished. Stops early, unfinished, when asked to yield.
    /// </summary>
    private int ResettleHeldWork(string jobId, Func<bool>? shouldYield, out bool finished,
        HashSet<(string Batch, string Document)> owed)
    {
        var keys = new HashSet<(string Batch, string Document)>(HeldWork(jobId).Keys);
        keys.UnionWith(owed);
        var deferred = new List<string>();
        try
        {
            (var resettled, finished) = ResettleInChunks(jobId, keys, shouldYield, deferred, settledKey => owed.Remove(settledKey));
            return resettled;
        }
        finally
        {
            NoteDeferredOpen(jobId, DeferredByHeldWorkRepairs, deferred);
        }
    }

    /// <summary>
    /// Settles again the documents whose filing answer moved since the last settled pass (the host's filing
    /// use or the job's filing plan changed): fields the plan still needs are marked, and a document waits
    /// for them or stops waiting. <paramref name="settled"/> is false when the pass yielded part way.
    /// </summary>
    private int ResettleFilingHolds(string jobId, Func<bool>? shouldYield, out bool settled)
    {
        settled = true;
        var moves = HostFilingUseMoves(jobId);
        var keys = new HashSet<(string Batch, string Document)>();
        long revision;
        using (Enter(nameof(ResettleFilingHolds)))
        using (var transaction = _connection.BeginTransaction())
        {
            var job = WithFilingUse(_connection, transaction, ReadJob(transaction, jobId));
            if (job is null || IsDeletedJob(transaction, jobId)) return 0;
            revision = job.Filing.Revision;
            lock (_filingHoldsSettled)
            {
                if (_filingHoldsSettled.TryGetValue(jobId, out var last) && last == (moves, revision)) return 0;
            }
            var withoutPerson = job.ReviewPolicy?.IsFullAuto == true;
            foreach (var batchId in BatchIdsOf(transaction, jobId))
            {
                if (ReadBatch(transaction, jobId, batchId) is not { } batch) continue;
                var terminal = ExportedOrFrozenDocumentIds(transaction, batchId);
                foreach (var document in batch.Documents)
                {
                    if (terminal.Contains(document.Id)) continue;
                    var type = TypeOf(job, document);
                    if (type is not null && FilingAnswerMoved(document, job.Filing.Unsettled(type, document), withoutPerson))
                        keys.Add((batchId, document.Id));
                }
            }
            // Only read here; the settling below writes in its own turns.
            transaction.Rollback();
        }

        var deferred = new List<string>();
        try
        {
            (var resettled, settled) = ResettleInChunks(jobId, keys, shouldYield, deferred, null);
            if (settled)
            {
                lock (_filingHoldsSettled) _filingHoldsSettled[jobId] = (moves, revision);
            }
            return resettled;
        }
        finally
        {
            NoteDeferredOpen(jobId, DeferredByFilingHolds, deferred);
        }
    }

    // Settles the keys batch by batch in chunks, in the store's own pass, deferring documents open for
    // review. Returns the count settled, and false when a yield cut the run short.
    private (int Resettled, bool Finished) ResettleInChunks(string jobId, IEnumerable<(string Batch, string Document)> keys,
        Func<bool>? shouldYield, List<string> deferred, Action<(string Batch, string Document)>? settledKey)
    {
        var resettled = 0;
        foreach (var batch in keys.GroupBy(key => key.Batch, StringComparer.Ordinal))
        {
            var ids = new List<string>();
            foreach (var (_, documentId) in batch)
            {
                if (IsOpenForReview(jobId, documentId)) deferred.Add(documentId);
                else ids.Add(documentId);
            }
            foreach (var chunk in ids.Order(StringComparer.Ordinal).Chunk(ResettleChunk))
            {
                if (shouldYield?.Invoke() == true) return (resettled, false);
                // The writer gate is held for one chunk at a time, so foreground writes get in between.
                using (Enter(nameof(ResettleInChunks)))
                    InOwnPass(() => ResettleLegacyBatchPreservingConfirmation(
                        jobId, batch.Key, chunk.ToHashSet(StringComparer.Ordinal)));
                Interlocked.Add(ref _lastResettleHydrated, chunk.Length);
                foreach (var id in chunk) settledKey?.Invoke((batch.Key, id));
                resettled += chunk.Length;
            }
        }
        return (resettled, true);
    }
}
