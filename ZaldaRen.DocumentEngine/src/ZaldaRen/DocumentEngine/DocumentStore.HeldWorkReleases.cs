/*
 * Tracks "held work": active documents of a job that still need review and have no export row. It
 * records in the held_work_releases ledger each such document that stops being held during a
 * rescore, and lets a reviewer list those releases or reopen one. RejudgeHeldWork runs the wake.
 * It takes a correction watermark and a HeldWork snapshot first, then runs the passes and yield
 * checks, then records the before-minus-after difference, skipping documents the reviewer
 * corrected by hand after the mark. A per-job judged stamp in _heldWorkJudged lets a repeat wake
 * with an unchanged stamp return at once. The rest holds the writer-gate helper, acquisition
 * commits and host-hold listing.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    // Only the set of document ids that are actually held, read against
    // the batch_documents index — never the whole-batch hydration the
    // pass/fail listings need.
    private HashSet<(string BatchId, string DocumentId)> HeldKeysAmong(string jobId, IReadOnlyCollection<(string BatchId, string DocumentId)> keys)
    {
        // The key count is published before the empty check, so even an empty call overwrites the
        // previous value.
        Volatile.Write(ref _lastHeldAmongKeys, keys.Count);
        var held = new HashSet<(string, string)>();
        if (keys.Count == 0)
        {
            return held;
        }

        // Stores 1 when the calling thread holds the _gate monitor, else 0. This method takes no
        // guard of its own and queries the writer connection; its one shown caller runs it inside
        // Enter().
        Volatile.Write(ref _lastHeldKeysUnderGate, Monitor.IsEntered(_gate) ? 1 : 0);
        using var command = _connection.CreateCommand();
        // All keys travel as one JSON array parameter that json_each expands into rows, each
        // joined on its two elements. Held means active, needs_review = 1 and no document_exports
        // row; keys matching no row simply drop out.
        command.CommandText = """
            SELECT d.batch_id, d.document_id
            FROM json_each($keys) AS k
            CROSS JOIN batch_documents AS d
              ON d.batch_id = json_extract(k.value, '$[0]') AND d.document_id = json_extract(k.value, '$[1]')
            WHERE d.job_id = $j AND d.workflow_state = 'active' AND d.needs_review = 1
              AND NOT EXISTS (SELECT 1 FROM document_exports AS e
                  WHERE e.batch_id = d.batch_id AND e.document_id = d.document_id);
            """;
        command.Parameters.AddWithValue("$j", jobId);
        // For keys ("b1","d1") and ("b1","d2") this sends [["b1","d1"],["b1","d2"]], which the
        // query reads back with '$[0]' and '$[1]'. A duplicate key yields duplicate rows, which
        // the HashSet collapses.
        command.Parameters.AddWithValue("$keys", JsonSerializer.Serialize(keys.Select(key => new[] { key.BatchId, key.DocumentId })));
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            held.Add((reader.GetString(0), reader.GetString(1)));
        }

        return held;
    }

    /// <summary>
    /// Does the same held test as HeldKeysAmong but also drops documents confirmed as a whole or
    /// with invalid JSON, and returns each remaining key's waitReasons.
    /// </summary>
    private Dictionary<(string BatchId, string DocumentId), IReadOnlyList<string>> HeldWorkAmong(string jobId, IReadOnlyCollection<(string BatchId, string DocumentId)> keys, bool underWriterGate = false)
    {
        var held = new Dictionary<(string, string), IReadOnlyList<string>>();
        if (keys.Count == 0)
        {
            return held;
        }

        using IDisposable? guard = underWriterGate ? null : EnterRead();
        // With underWriterGate the caller already holds the writer gate, so the writer connection
        // is used without a read guard; otherwise the read connection is used under EnterRead.
        using var command = (underWriterGate ? _connection : _readConnection).CreateCommand();
        // A missing confirmedAsWhole counts as 0 through COALESCE. json_valid runs first in the
        // filter list so json_extract is meant to see only parseable text.
        command.CommandText = """
            SELECT d.batch_id, d.document_id, json_extract(d.document_json, '$.waitReasons')
            FROM json_each($keys) AS k
            CROSS JOIN batch_documents AS d
              ON d.batch_id = json_extract(k.value, '$[0]') AND d.document_id = json_extract(k.value, '$[1]')
            WHERE d.job_id = $j AND d.workflow_state = 'active' AND d.needs_review = 1
              AND json_valid(d.document_json)
              AND COALESCE(json_extract(d.document_json, '$.confirmedAsWhole'), 0) = 0
              AND NOT EXISTS (SELECT 1 FROM document_exports AS e
                  WHERE e.batch_id = d.batch_id AND e.document_id = d.document_id);
            """;
        command.Parameters.AddWithValue("$j", jobId);
        command.Parameters.AddWithValue("$keys", JsonSerializer.Serialize(keys.Select(key => new[] { key.BatchId, key.DocumentId })));
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // A missing waitReasons path comes back as NULL and leaves the list empty. Malformed
            // JSON is swallowed the same way, and a JSON null deserializes to null and becomes an
            // empty list.
            IReadOnlyList<string> waited = Array.Empty<string>();
            if (!reader.IsDBNull(2))
            {
                try
                {
                    waited = JsonSerializer.Deserialize<List<string>>(reader.GetString(2), _json) ?? [];
                }
                catch (JsonException)
                {
                }
            }

            // Indexer assignment, so duplicate rows for one key overwrite rather than throw.
            held[(reader.GetString(0), reader.GetString(1))] = waited;
        }

        return held;
    }

    // The high-water mark of the job's correction events, taken before a
    // wake pass so the corrections made after it can be told apart.
    private string CorrectionWatermark(string jobId)
    {
        // IFNULL returns an empty string when the job has no correction events at all.
        using var guard = EnterRead();
        using var command = _readConnection.CreateCommand();
        command.CommandText = "SELECT IFNULL(MAX(occurred_at), '') FROM correction_events WHERE job_id = $j;";
        command.Parameters.AddWithValue("$j", jobId);
        return command.ExecuteScalar() as string ?? "";
    }

    // What the reviewer did to this job after that mark: the targets of
    // their corrections. Bare targets cover a document's whole row.
    private HashSet<string> TouchedByHandSince(SqliteTransaction transaction, string jobId, string watermark)
    {
        // Runs on the writer connection inside the caller's transaction, so it sees the same state
        // the ledger insert will.
        var touched = new HashSet<string>(StringComparer.Ordinal);
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        // The comparison is strict, so an event stamped exactly at the watermark counts as before
        // the mark.
        command.CommandText = "SELECT target_id FROM correction_events WHERE job_id = $j AND occurred_at > $w;";
        command.Parameters.AddWithValue("$j", jobId);
        command.Parameters.AddWithValue("$w", watermark);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            touched.Add(reader.GetString(0));
        }

        return touched;
    }

    /// <summary>
    /// A target matches a document when it equals the id or starts with the id plus a colon. For
    /// "d7", both "d7" and "d7:line3" match, but "d70" does not, because the colon is required.
    /// </summary>
    private static bool TouchedByHand(HashSet<string> touchedByHand, string documentId) =>
        touchedByHand.Any(target => target == documentId || target.StartsWith(documentId + ":", StringComparison.Ordinal));

    // The ledger entries for the wait set difference: every key that was
    // held before the release and is no longer held afterwards. Documents
    // confirmed as a whole never write a row; hand-touched documents are
    // skipped.
    private int RecordHeldWorkReleases(string jobId, string cause, IReadOnlyDictionary<(string BatchId, string DocumentId), IReadOnlyList<string>> before, string watermark)
    {
        // An empty snapshot can release nothing, so no query runs.
        if (before.Count == 0)
        {
            return 0;
        }

        // The after snapshot is taken before the writer gate is entered. For before {A, B, C} and
        // after {B}, released is [A, C].
        var after = HeldWork(jobId);
        var released = before.Keys.Where(key => !after.ContainsKey(key)).ToList();
        if (released.Count == 0)
        {
            return 0;
        }

        // The job is re-read under the writer gate, and a job that no longer exists records
        // nothing.
        using var guard = Enter();
        if (ReadJob(jobId) is null)
        {
            return 0;
        }

        using var transaction = _connection.BeginTransaction();
        var touchedByHand = TouchedByHandSince(transaction, jobId, watermark);
        // One release id and one timestamp are shared by every row of this call;
        // ListHeldWorkReleases groups rows by that id.
        var releaseId = Guid.NewGuid().ToString("N");
        var at = DateTimeOffset.UtcNow.ToString("O");
        var recorded = 0;
        foreach (var (batchId, documentId) in released)
        {
            if (TouchedByHand(touchedByHand, documentId))
            {
                continue;
            }

            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            // The row is written only if the document is still active, now has needs_review = 0
            // and is not confirmed as a whole. A key that left the held set by being exported or
            // going inactive writes nothing. The statement counts 1 or 0, including when OR IGNORE
            // skips a conflicting row.
            command.CommandText = """
                INSERT OR IGNORE INTO held_work_releases(release_id, job_id, batch_id, document_id, released_at, cause, waited_for_json)
                SELECT $r, $j, $b, $d, $at, $cause, $waited
                WHERE EXISTS (SELECT 1 FROM batch_documents WHERE batch_id = $b AND document_id = $d
                    AND workflow_state = 'active' AND needs_review = 0
                    AND COALESCE(json_extract(document_json, '$.confirmedAsWhole'), 0) = 0);
                """;
            command.Parameters.AddWithValue("$r", releaseId);
            command.Parameters.AddWithValue("$j", jobId);
            command.Parameters.AddWithValue("$b", batchId);
            command.Parameters.AddWithValue("$d", documentId);
            command.Parameters.AddWithValue("$at", at);
            command.Parameters.AddWithValue("$cause", cause);
            // The stored wait reasons come from the before snapshot, because the document no
            // longer carries them once released.
            command.Parameters.AddWithValue("$waited", JsonSerializer.Serialize(before[(batchId, documentId)], _json));
            recorded += command.ExecuteNonQuery();
        }

        transaction.Commit();
        return recorded;
    }

    // The wake rescore: one coordinator for the whole deferred-resettle wake;
    // the writer gate is held only in brief steps, per transaction — the
    // wake's compute yields the moment a foreground request wants it. Ordered
    // passes, then the held-work and filing-hold resettles, then the job is
    // marked judged.
    public int RejudgeHeldWork(string jobId, Func<bool>? shouldYield = null)
    {
        // The pass object carries the cause, watermark, snapshots and done-flags between the steps
        // below and into the failure handler.
        var pass = new HeldWorkRejudge { Store = this, JobId = jobId };
        // These two run before the stamp is read, even when the job then turns out to be already
        // judged.
        RepairReviewerChangeMarks(jobId);
        RetryOwedRescore(jobId);
        var stamp = HeldWorkJudgeStamp(jobId);
        lock (_heldWorkJudged)
        {
            // Same stamp as the last full judgment: nothing has moved, so the wake ends with 0.
            if (_heldWorkJudged.TryGetValue(jobId, out var judged) && judged == stamp)
            {
                return 0;
            }
        }

        lock (_heldWorkJudged)
        {
            // Remove both reads and clears the settings-moved flag, so a later wake sees it only
            // if it is set again.
            pass.SettingsMoved = _heldWorkReviewSettingsMoved.Remove(jobId);
        }

        pass.Cause = pass.SettingsMoved ? ReleasedByReviewSettings : ReleasedByConfirmations;
        try
        {
            // If preparation fails, the job is marked unjudged and the exception is rethrown;
            // OutOfMemoryException skips that marking.
            InOwnPass(pass.PrepareHeldWork);
        }
        catch (Exception failure) when (failure is not OutOfMemoryException)
        {
            pass.Unjudged(0);
            throw;
        }

        // Watermark and snapshots are taken after preparation and before the corrections pass.
        // Releases are measured only against what that pass and the later ones change, and hand
        // corrections after this mark exclude a document.
        pass.Watermark = CorrectionWatermark(jobId);
        pass.Before = HeldWork(jobId);
        pass.ReleasedBefore = ReleasedWork(jobId);
        // With nothing held and nothing released, the only open duty is the owed-resettle set. The
        // first peek runs outside the gate, so the set is read again under it.
        if (pass.Before.Count == 0 && pass.ReleasedBefore.Count == 0)
        {
            if (PeekOwedResettle(jobId).Count > 0)
            {
                bool settled;
                using (Enter())
                {
                    var owed = PeekOwedResettle(jobId);
                    var owedHeld = HeldKeysAmong(jobId, owed);
                    // The index-only query first narrows the owed keys, then the JSON filters run
                    // on the writer connection the gate already covers. The owed set is taken only
                    // when none of those keys still holds work.
                    settled = HeldWorkAmong(jobId, owedHeld, underWriterGate: true).Count == 0;
                    if (settled)
                    {
                        TakeOwedResettle(jobId);
                    }
                }

                if (!settled)
                {
                    return pass.Unjudged(0);
                }
            }

            lock (_heldWorkJudged)
            {
                _heldWorkJudged[jobId] = stamp;
            }

            return 0;
        }

        // These flags tell the failure handler below whether releases were already recorded and
        // pull-backs marked, so neither step runs twice.
        pass.ReleasesRecorded = false;
        pass.PulledBackMarked = false;
        int released;
        try
        {
            // After each step, a yield request stops the wake early. It still records the releases
            // made so far and leaves the job unjudged, so a later wake resumes.
            InOwnPass(pass.ApplyCorrections);
            if (shouldYield?.Invoke() == true)
            {
                return pass.Unjudged(pass.RecordReleases());
            }

            InOwnPass(pass.RewriteLearnedMarks);
            if (shouldYield?.Invoke() == true)
            {
                return pass.Unjudged(pass.RecordReleases());
            }

            ResettleHeldWork(jobId, shouldYield, out var resettled);
            if (!resettled || shouldYield?.Invoke() == true)
            {
                return pass.Unjudged(pass.RecordReleases());
            }

            // Filing holds are the last step. Only its own finished flag is checked here; the
            // yield check after it comes further down.
            ResettleFilingHolds(jobId, shouldYield, out var filingSettled);
            if (!filingSettled)
            {
                return pass.Unjudged(pass.RecordReleases());
            }

            released = pass.RecordReleases();
        }
        catch (Exception failure) when (failure is not OutOfMemoryException)
        {
            // On failure, releases and pull-back marks are still attempted. Their own failures are
            // only logged so that the original exception is the one rethrown.
            if (!pass.ReleasesRecorded)
            {
                try
                {
                    RecordHeldWorkReleases(jobId, pass.Cause, pass.Before, pass.Watermark);
                }
                catch (Exception recordFailure) when (recordFailure is not OutOfMemoryException)
                {
                    EngineFailureLog.Handled(EngineFailureSite.HeldWorkReleaseRecord, recordFailure);
                }
            }

            if (!pass.PulledBackMarked)
            {
                try
                {
                    pass.MarkPulledBack();
                }
                catch (Exception markFailure) when (markFailure is not OutOfMemoryException)
                {
                    EngineFailureLog.Handled(EngineFailureSite.HeldWorkPulledBackMark, markFailure);
                }
            }

            pass.Unjudged(0);
            throw;
        }

        // A yield request arriving after everything finished still leaves the stamp unset, though
        // the released count is returned.
        if (shouldYield?.Invoke() == true)
        {
            pass.Unjudged(0);
        }
        else
        {
            lock (_heldWorkJudged)
            {
                _heldWorkJudged[jobId] = stamp;
            }
        }

        return released;
    }

    private int ResettleHeldWork(string jobId, Func<bool>? shouldYield, out bool finished)
    {
        // The counter is reset before the owed set is taken.
        Volatile.Write(ref _lastResettleHydrated, 0);
        var owed = TakeOwedResettle(jobId);
        try
        {
            // If owed is non-empty after the inner call returns or throws, it is put back so the
            // next resettle still sees those keys.
            return ResettleHeldWork(jobId, shouldYield, out finished, owed);
        }
        finally
        {
            if (owed.Count > 0)
            {
                PutBackOwedResettle(jobId, owed);
            }
        }
    }

    private int SettleTypesFromLearningRecorded(string jobId, out (int Applied, int Corrections, long Signature, TypeProfileTuning Tuning)? evidenceAfterWrite)
    {
        // The snapshot and watermark are taken before learning settles types, and the ledger is
        // written only when that pass settled something.
        var before = HeldWork(jobId);
        var watermark = CorrectionWatermark(jobId);
        var settled = SettleTypesFromLearning(jobId, out evidenceAfterWrite);
        if (settled > 0)
        {
            RecordHeldWorkReleases(jobId, ReleasedByLearnedTypes, before, watermark);
        }

        return settled;
    }

    public IReadOnlyList<HeldWorkRelease> ListHeldWorkReleases(string jobId, string? since = null, int limit = 20)
    {
        // The inner query picks the newest release ids, optionally only after since, ranked by
        // their latest released_at. The outer query returns every row of those releases. Rows of
        // one release share one timestamp, so the ordering keeps each release's rows adjacent.
        using var guard = EnterRead();
        using var command = _readConnection.CreateCommand();
        command.CommandText = """
            SELECT r.release_id, r.released_at, r.cause, r.batch_id, r.document_id, r.waited_for_json, r.reopened_at
            FROM held_work_releases AS r
            WHERE r.job_id = $j AND r.release_id IN (
                SELECT release_id FROM held_work_releases WHERE job_id = $j AND ($since IS NULL OR released_at > $since)
                GROUP BY release_id ORDER BY MAX(released_at) DESC LIMIT $limit)
            ORDER BY r.released_at DESC, r.release_id, r.rowid;
            """;
        command.Parameters.AddWithValue("$j", jobId);
        command.Parameters.AddWithValue("$since", (object?)since ?? DBNull.Value);
        // For limits 0 and 500 the query uses 1 and 200.
        command.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 200));
        var releases = new List<(string Id, string Released, string Cause, List<HeldWorkReleasedDocument> Documents)>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var id = reader.GetString(0);
            // A new release entry starts only when the id changes from the previous row, which
            // relies on the adjacency above.
            if (releases.Count == 0 || releases[^1].Id != id)
            {
                releases.Add((id, reader.GetString(1), reader.GetString(2), []));
            }

            IReadOnlyList<string> waited = Array.Empty<string>();
            if (!reader.IsDBNull(5))
            {
                try
                {
                    waited = JsonSerializer.Deserialize<List<string>>(reader.GetString(5), _json) ?? [];
                }
                catch (JsonException)
                {
                }
            }

            // A non-null reopened_at marks the document as reopened.
            releases[^1].Documents.Add(new HeldWorkReleasedDocument(reader.GetString(3), reader.GetString(4), waited, !reader.IsDBNull(6)));
        }

        return [.. releases.Select(release => new HeldWorkRelease(release.Id, release.Released, release.Cause, release.Documents, release.Documents.Count(document => document.Reopened)))];
    }

    // Held again for this release: the documents it recorded that are not
    // yet reopened, exported or frozen are marked reopened for review, and
    // their release rows are stamped. Documents confirmed as a whole are
    // never tagged.
    public int ReopenHeldWorkRelease(string jobId, string releaseId)
    {
        // The whole reopen runs under the writer gate in one transaction, and a missing job
        // reopens nothing.
        using var guard = Enter();
        if (ReadJob(jobId) is null)
        {
            return 0;
        }

        using var transaction = _connection.BeginTransaction();
        var byBatch = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        // Only rows not yet stamped as reopened are collected, grouped by batch.
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = """
                SELECT batch_id, document_id FROM held_work_releases
                WHERE job_id = $j AND release_id = $r AND reopened_at IS NULL;
                """;
            command.Parameters.AddWithValue("$j", jobId);
            command.Parameters.AddWithValue("$r", releaseId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                if (!byBatch.TryGetValue(reader.GetString(0), out var ids))
                {
                    byBatch[reader.GetString(0)] = ids = new HashSet<string>(StringComparer.Ordinal);
                }

                ids.Add(reader.GetString(1));
            }
        }

        var reopened = 0;
        var at = DateTimeOffset.UtcNow.ToString("O");
        foreach (var (batchId, ids) in byBatch)
        {
            // Exported or frozen documents are removed first, and a batch with none left is
            // skipped before any load.
            ids.ExceptWith(ExportedOrFrozenDocumentIds(transaction, batchId));
            if (ids.Count == 0)
            {
                continue;
            }

            var loaded = ReadBatchForCorrections(transaction, jobId, batchId, ids, out var completeHydration, out _);
            if (loaded is null)
            {
                continue;
            }

            var touched = new HashSet<string>(StringComparer.Ordinal);
            // Documents outside the release, confirmed as a whole, or already reopened are passed
            // through unchanged.
            var documents = loaded.Documents.Select(document =>
            {
                if (!ids.Contains(document.Id) || document.ConfirmedAsWhole || document.ReopenedForReview == true)
                {
                    return document;
                }

                touched.Add(document.Id);
                return document with { ReopenedForReview = true };
            }).ToList();
            if (touched.Count > 0)
            {
                // The last argument, the ids of this batch's other documents, is passed only when
                // hydration was complete; otherwise null is passed.
                SaveBatch(
                    transaction,
                    jobId,
                    loaded with { Documents = documents },
                    touched,
                    null,
                    completeHydration ? loaded.Documents.Where(item => !ids.Contains(item.Id)).Select(item => item.Id).ToArray() : null);
            }

            // Only documents actually changed get their release row stamped; the other rows keep
            // reopened_at null.
            foreach (var documentId in touched)
            {
                using var command = _connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = "UPDATE held_work_releases SET reopened_at = $at WHERE job_id = $j AND release_id = $r AND document_id = $d;";
                command.Parameters.AddWithValue("$at", at);
                command.Parameters.AddWithValue("$j", jobId);
                command.Parameters.AddWithValue("$r", releaseId);
                command.Parameters.AddWithValue("$d", documentId);
                command.ExecuteNonQuery();
            }

            reopened += touched.Count;
        }

        transaction.Commit();
        return reopened;
    }

    // The single-writer gate held across caller work, with an optional
    // durable hand-off around it. Used by callers that must make a check
    // and its mutation one atomic step.
    public T UnderWriterGate<T>(Func<SqliteConnection, T> work, string? durableSite = null)
    {
        // The gate is entered before phase timing and the hand-off begin. The hand-off is disposed
        // in finally while the gate is still held, whether the work returns or throws.
        ArgumentNullException.ThrowIfNull(work);
        using var guard = Enter();
        using var phases = GatePhases.Begin(this, "under-writer-gate");
        var handOff = durableSite is null ? null : DurableHandOff(durableSite);
        try
        {
            var result = work(_connection);
            phases.Mark("caller");
            return result;
        }
        finally
        {
            handOff?.Dispose();
            phases.Mark("durable-restore");
        }
    }

    public void PrepareForFiling(ProcessResult wave)
    {
        ArgumentNullException.ThrowIfNull(wave);
        // Passes every document of the wave with no cancellation.
        ReviewState.PrepareLineChecks(wave.Documents, CancellationToken.None);
    }

    public void RecordAcquisitions(string jobId, string batchId, IReadOnlyList<string> acquisitionIds)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(jobId);
        ArgumentException.ThrowIfNullOrWhiteSpace(batchId);
        ArgumentNullException.ThrowIfNull(acquisitionIds);
        // An empty list returns before the gate or any transaction is taken.
        if (acquisitionIds.Count == 0)
        {
            return;
        }

        using var guard = Enter();
        using var phases = GatePhases.Begin(this, "record-acquisitions");
        using var handOff = DurableHandOff("acquisition-commit");
        // deferred: false begins an immediate transaction, taking SQLite's write lock at the start
        // rather than at the first write. All acquisitions commit together or not at all.
        using var transaction = _connection.BeginTransaction(deferred: false);
        foreach (var acquisitionId in acquisitionIds)
        {
            CommitAcquisition(transaction, jobId, batchId, acquisitionId);
        }

        phases.Mark("acquisitions-rows");
        transaction.Commit();
        phases.Mark("acquisitions-commit");
    }

    /// <summary>
    /// Causes are matched ordinally and in full; only this one cause counts as a host hold.
    /// </summary>
    internal static IReadOnlySet<string> HostHoldCauses { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "report-export-dependency",
    };

    /// <summary>
    /// A null cause is reported as not a host hold rather than being passed to the set.
    /// </summary>
    internal static bool IsHostHold(string cause) => cause is not null && HostHoldCauses.Contains(cause);

    /// <summary>
    /// Active documents parked as not read, in store order and at most <paramref name="limit"/>:
    /// where each stands, its cause, and since when a host holds it (empty when none does).
    /// </summary>
    private IReadOnlyList<(string JobId, string BatchId, string DocumentId, string Cause, string HoldSince)>
        ListNotReadDocuments(int limit)
    {
        using var guard = EnterRead();
        using var command = _readConnection.CreateCommand();
        // notReadCause may be any JSON value, so it is converted to text with the invariant
        // culture. A missing hostHold.since becomes an empty string.
        command.CommandText = """
            SELECT job_id, batch_id, document_id, json_extract(document_json, '$.notReadCause'),
                   COALESCE(json_extract(document_json, '$.hostHold.since'), '')
            FROM batch_documents
            WHERE workflow_state = 'active' AND json_valid(document_json)
              AND json_extract(document_json, '$.notReadCause') IS NOT NULL
            ORDER BY rowid
            LIMIT $limit;
            """;
        command.Parameters.AddWithValue("$limit", limit);
        using var reader = command.ExecuteReader();
        var documents = new List<(string, string, string, string, string)>();
        while (reader.Read())
            documents.Add((reader.GetString(0), reader.GetString(1), reader.GetString(2),
                Convert.ToString(reader.GetValue(3), System.Globalization.CultureInfo.InvariantCulture)!, reader.GetString(4)));
        return documents;
    }

    /// <summary>
    /// Only the first 10000 not-read documents in store order are scanned. Those with a host-hold
    /// cause starting with the prefix are kept and sorted ordinally by HeldAt; OrderBy is stable,
    /// so ties keep store order.
    /// </summary>
    public IReadOnlyList<HostHoldEntry> ListHostHolds(string causePrefix) =>
        ListNotReadDocuments(10000)
            .Where(item => IsHostHold(item.Cause) && item.Cause.StartsWith(causePrefix, StringComparison.Ordinal))
            .Select(item => new HostHoldEntry(item.JobId, item.BatchId, item.DocumentId, item.Cause, item.HoldSince))
            .OrderBy(item => item.HeldAt, StringComparer.Ordinal)
            .ToList();
}
