using Microsoft.Data.Sqlite;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>Records that `documentId` now has a reviewer's screen open, so the wave view reloading into that
    /// position can be answered with that document rather than the first fresh one. A blank `documentId` clears
    /// the record. Naming a document is never an error, so the call always succeeds.</summary>
    public bool NoteOpenForReview(string jobId, string documentId)
    {
        // A whitespace-only id clears the record just as an empty or null one does.
        if (string.IsNullOrWhiteSpace(documentId))
        {
            _openForReview.TryRemove(jobId, out _);
            return true;
        }

        // One open document per job: naming another replaces the first, and naming the same one
        // again restarts its lease from now.
        _openForReview[jobId] = (documentId, DateTimeOffset.UtcNow);
        return true;
    }

    internal bool IsOpenForReview(string jobId, string documentId) =>
        _openForReview.TryGetValue(jobId, out var open) &&
        open.DocumentId == documentId &&
        DateTimeOffset.UtcNow - open.SinceUtc < OpenForReviewLease;

    /// <summary>Active, released documents not confirmed as whole that have never left the engine (no export of their own): the only release that can be taken back after the fact.</summary>
    private HashSet<(string Batch, string Document)> ReleasedWork(string jobId)
    {
        using var openGuard = EnterRead();

        using var command = _readConnection.CreateCommand();
        command.CommandText = """
            SELECT d.batch_id, d.document_id FROM batch_documents AS d
            WHERE d.job_id = $j AND d.workflow_state = 'active' AND d.needs_review = 0
              AND COALESCE(json_extract(d.document_json, '$.confirmedAsWhole'), 0) = 0
              AND NOT EXISTS (SELECT 1 FROM document_exports AS e
                  WHERE e.batch_id = d.batch_id AND e.document_id = d.document_id);
            """;
        command.Parameters.AddWithValue("$j", jobId);

        var released = new HashSet<(string Batch, string Document)>();
        using var reader = command.ExecuteReader();
        while (reader.Read()) released.Add((reader.GetString(0), reader.GetString(1)));
        return released;
    }

    /// <summary>Marks each document that was released before the judge's re-look, and that the re-look's judge
    /// now holds again on evidence, as pulled back. A document touched by hand since the re-look began
    /// (`watermark`), or exported or frozen meanwhile, is left alone. Returns how many were marked.</summary>
    private int MarkPulledBack(string jobId, IReadOnlySet<(string Batch, string Document)> releasedBefore, string watermark)
    {
        // An empty release set or no candidates returns before the save consultation is entered or
        // a transaction is opened.
        if (releasedBefore.Count == 0) return 0;

        // One judge across the whole set, read once before the marking begins.
        var heldReasons = HeldWork(jobId);
        // Candidates are the intersection of the earlier release set with the current held set,
        // taken from one read of the judge's results.
        var candidates = heldReasons
            .Where(item => releasedBefore.Contains(item.Key) &&
                // A candidate is held again for at least one reason beyond those that never pull a release back.
                item.Value.Any(reason => !NotPulledBackByEvidence.Contains(reason)))
            .Select(item => item.Key)
            .ToList();
        if (candidates.Count == 0) return 0;

        // The marking runs under the job's save consultation and in one transaction across all batches,
        // once the job is found still there.
        using var beside = EnterBesideConfirmations(jobId, null, nameof(MarkPulledBack));
        // The job may have been removed while the consultation was awaited. Returning 0 then
        // writes nothing.
        if (ReadJob(jobId) is null) return 0;

        var transaction = _connection.BeginTransaction();
        try
        {
            var documents = TouchedByHandSince(transaction, jobId, watermark);
            // Hand edits since `watermark` win over the re-judge, so those documents drop out
            // before anything is written.
            candidates.RemoveAll(key => TouchedByHand(documents, key.Document));
            if (candidates.Count == 0) return 0;

            // One release id and one timestamp are shared by every row this pass writes, so the
            // pass's records can be read back together.
            var releaseId = Guid.NewGuid().ToString("N");
            var at = DateTimeOffset.UtcNow.ToString("O");
            int count = 0;
            foreach (var batch in candidates.GroupBy(key => key.Batch))
            {
                var ids = batch.Select(key => key.Document).ToHashSet(StringComparer.Ordinal);
                // A document exported or frozen while this waited is left out, as a correction of it would be refused.
                ids.ExceptWith(ExportedOrFrozenDocumentIds(transaction, batch.Key));
                if (ids.Count == 0) continue;
                var job = ReadBatchForCorrections(transaction, jobId, batch.Key, ids, out var partial, out _);
                if (job is null) continue;
                var touched = new HashSet<string>(StringComparer.Ordinal);
                var updated = job.Documents.Select(document =>
                {
                    // Only documents the judge now holds again (NeedsReview) and not yet marked
                    // are changed. Confirmed-whole documents are skipped, which makes a rerun over
                    // the same set mark nothing new.
                    if (!ids.Contains(document.Id) || document.ConfirmedAsWhole || !document.NeedsReview ||
                        document.PulledBackForReview == true)
                    {
                        return document;
                    }

                    touched.Add(document.Id);
                    return document with { PulledBackForReview = true };
                }).ToList();
                if (touched.Count == 0) continue;

                SaveBatch(transaction, jobId, job with { Documents = updated }, touched,
                    null, partial ? job.Documents.Where(item => !ids.Contains(item.Id)).Select(item => item.Id).ToArray() : null,
                    false, null, false);
                foreach (var documentId in touched)
                {
                    // One release row per batch and document, with the reasons it now waits for.
                    using var release = _connection.CreateCommand();
                    release.Transaction = transaction;
                    release.CommandText = """
                        INSERT OR IGNORE INTO held_work_releases(release_id, job_id, batch_id, document_id, released_at, cause, waited_for_json)
                        VALUES($r, $j, $b, $d, $at, $cause, $waited);
                        """;
                    release.Parameters.AddWithValue("$r", releaseId);
                    release.Parameters.AddWithValue("$j", jobId);
                    release.Parameters.AddWithValue("$b", batch.Key);
                    release.Parameters.AddWithValue("$d", documentId);
                    release.Parameters.AddWithValue("$at", at);
                    release.Parameters.AddWithValue("$cause", PulledBack);
                    // Every touched document comes from a heldReasons key, so this lookup always
                    // finds its entry.
                    release.Parameters.AddWithValue("$waited", JsonSerializer.Serialize(heldReasons[(batch.Key, documentId)], _json));
                    release.ExecuteNonQuery();
                }
                count += touched.Count;
            }
            // Nothing is committed unless every batch succeeds. Any throw leaves the transaction
            // to be rolled back by the dispose below.
            transaction.Commit();
            return count;
        }
        finally
        {
            // Disposing an uncommitted transaction rolls it back when the marking throws.
            transaction?.Dispose();
        }
    }

    /// <summary>Backfill: active documents held by the reviewer's own change mark while an AI review left them
    /// unsettled are settled again, and each one the settle changes gets a release record.
    /// Runs once per job per store; a row that fails is logged and skipped.</summary>
    private void RepairReviewerChangeMarks(string jobId)
    {
        lock (_reviewerMarksRepaired)
        {
            // HashSet.Add returns false on a second call, so each job is repaired at most once per
            // store. The mark is taken before the work, so a pass that fails part way is not
            // retried.
            if (!_reviewerMarksRepaired.Add(jobId)) return;
        }

        var found = new List<(string Batch, string Document, string Reasons)>();
        using (var guard = EnterRead())
        using (var command = _readConnection.CreateCommand())
        {
            // json_valid is spelled out: json_extract reports malformed data by erroring rather than returning
            // nothing, so a corrupt row would otherwise abort the whole query.
            command.CommandText = """
                SELECT batch_id, document_id, json_extract(document_json, '$.aiReviewUnsettled')
                FROM batch_documents
                WHERE job_id = $j AND workflow_state = 'active' AND needs_review = 1 AND json_valid(document_json)
                  AND COALESCE(json_extract(document_json, '$.changedInReview'), 0) = 1
                  AND COALESCE(json_extract(document_json, '$.confirmedAsWhole'), 0) = 0
                  AND json_array_length(COALESCE(json_extract(document_json, '$.aiReviewUnsettled'), '[]')) > 0;
                """;
            command.Parameters.AddWithValue("$j", jobId);
            using var reader = command.ExecuteReader();
            while (reader.Read()) found.Add((reader.GetString(0), reader.GetString(1), reader.GetString(2)));
        }

        if (found.Count == 0) return;
        var releaseId = Guid.NewGuid().ToString("N");
        var repaired = 0;
        foreach (var (batchId, documentId, reasons) in found)
        {
            try
            {
                // A JSON null array is treated as no unsettled reasons.
                var unsettled = JsonSerializer.Deserialize<string[]>(reasons, _json) ?? [];
                // A document the settle leaves unchanged gets no release record.
                if (!MarkAiReviewUnsettled(jobId, batchId, documentId, unsettled)) continue;
                RecordAiReviewRelease(jobId, releaseId, batchId, documentId);
                repaired++;
            }
            catch (Exception error) when (error is not OperationCanceledException and not OutOfMemoryException)
            {
                // One failing row does not stop the others.
                EngineLog.Write($"AI review: a stored document was skipped when its change mark was repaired, after {EngineLogTerm.Kind(error)}; the job's other documents are still settled.");
            }
        }
        // `found` counts candidates and `repaired` counts those that got a release record. The two
        // differ when a settle changed nothing or a row failed.
        EngineLog.Write($"AI review: {found.Count} unsettled document(s) held by the reviewer's own change mark were settled again; {repaired} re-settled.");
    }

    /// <summary>Records an AI-review release for a document that is still active and released. Idempotent, and a
    /// document held again or gone meanwhile gets no record. `releaseId` groups the records of one pass.</summary>
    internal void RecordAiReviewRelease(string jobId, string releaseId, string batchId, string documentId)
    {
        using var guard = Enter(nameof(RecordAiReviewRelease));
        using var command = _connection.CreateCommand();
        command.CommandText = """
            INSERT OR IGNORE INTO held_work_releases(release_id, job_id, batch_id, document_id, released_at, cause, waited_for_json)
            SELECT $r, $j, $b, $d, $at, $cause, '[]'
            WHERE EXISTS (SELECT 1 FROM batch_documents WHERE batch_id = $b AND document_id = $d
                AND workflow_state = 'active' AND needs_review = 0);
            """;
        command.Parameters.AddWithValue("$r", releaseId);
        command.Parameters.AddWithValue("$j", jobId);
        command.Parameters.AddWithValue("$b", batchId);
        command.Parameters.AddWithValue("$d", documentId);
        command.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("$cause", ReleasedByAiReview);
        command.ExecuteNonQuery();
    }

    /// <summary>Serializes the review settings held documents are judged under: the review policy and each type's
    /// fields' review lines, so a change to either shows as a different string.</summary>
    private string HeldWorkReviewSettings(JobDefinition job) =>
        JsonSerializer.Serialize(new
        {
            policy = job.ReviewPolicy,
            fields = job.DocumentTypes.SelectMany(type => type.Fields.Select(field => new { type = type.Id, field = field.Id, reviewBelow = field.ReviewBelow })),
        }, _json);

    /// <summary>Records that the job's review settings changed, for the held-work judge.</summary>
    private void NoteReviewSettingsMoved(string jobId) { lock (_heldWorkJudged) _heldWorkReviewSettingsMoved.Add(jobId); }

    /// <summary>Creates the release table and its index if this store's database predates them.</summary>
    private void EnsureHeldWorkReleaseSchema()
    {
        using var command = _connection.CreateCommand();
        command.CommandText = """
            CREATE TABLE IF NOT EXISTS held_work_releases (
                release_id TEXT NOT NULL,
                job_id TEXT NOT NULL,
                batch_id TEXT NOT NULL,
                document_id TEXT NOT NULL,
                released_at TEXT NOT NULL,
                cause TEXT NOT NULL,
                waited_for_json TEXT,
                reopened_at TEXT,
                PRIMARY KEY(release_id, document_id)
            );
            CREATE INDEX IF NOT EXISTS ix_held_work_releases_job ON held_work_releases(job_id, released_at);
            """;
        command.ExecuteNonQuery();
    }

    /// <summary>Documents the last owed-resettle pass hydrated (for tests).</summary>
    internal int LastResettleHydratedForTests => Volatile.Read(in _lastResettleHydrated);

    /// <summary>Queues `batchId`'s `documentIds` for the owed resettle pass, as another owner's write would (for tests).</summary>
    internal void NoteOwedResettleForTests(string jobId, string batchId, IEnumerable<string> documentIds) =>
        NoteOwedResettle(jobId, batchId, documentIds);

    /// <summary>Members whose re-settle was deferred and not yet finished (for tests).</summary>
    internal int OwedResettleCountForTests(string jobId)
    {
        lock (_heldWorkOwed) return _heldWorkOwed.TryGetValue(jobId, out var owed) ? owed.Ids.Count : 0;
    }

    /// <summary>The owed members' document ids, batch-blind (for tests).</summary>
    internal IReadOnlySet<string> OwedResettleIdsForTests(string jobId)
    {
        lock (_heldWorkOwed)
            return _heldWorkOwed.TryGetValue(jobId, out var owed)
                ? owed.Ids.Select(key => key.DocumentId).ToHashSet(StringComparer.Ordinal)
                : new HashSet<string>(StringComparer.Ordinal);
    }

    private void NoteOwedResettle(string jobId, string batchId, IEnumerable<string> documentIds)
    {
        lock (_heldWorkOwed)
        {
            if (!_heldWorkOwed.TryGetValue(jobId, out var owed)) _heldWorkOwed[jobId] = owed = new OwedResettle();
            var changed = false;
            foreach (var id in documentIds) changed |= owed.Ids.Add((batchId, id));
            // Only a write from outside the pass counts as growth; the pass's own markers are not news.
            if (changed && !_owedFromOwnPass) owed.Growths++;
        }
    }

    private HashSet<string> HeldAmong(SqliteTransaction transaction, string batchId, IEnumerable<string> documentIds)
    {
        var ids = documentIds.ToArray();
        var held = new HashSet<string>(StringComparer.Ordinal);
        // No ids means no query and an empty result.
        if (ids.Length == 0) return held;
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT d.document_id FROM batch_documents AS d
            WHERE d.batch_id = $b AND d.workflow_state = 'active' AND d.needs_review = 1
              AND d.document_id IN (SELECT value FROM json_each($ids));
            """;
        command.Parameters.AddWithValue("$b", batchId);
        // The ids go as a single JSON array parameter expanded by json_each, so any number of ids
        // uses one parameter.
        command.Parameters.AddWithValue("$ids", JsonSerializer.Serialize(ids));
        using var reader = command.ExecuteReader();
        while (reader.Read()) held.Add(reader.GetString(0));
        return held;
    }

    // Documents a rewrite replaced: compared by position and reference when the counts agree, otherwise all of them.
    private static IEnumerable<string> RewrittenDocumentIds(IReadOnlyList<DocumentResult> before, IReadOnlyList<DocumentResult> after)
    {
        if (before.Count == after.Count)
            return after.Where((document, index) => !ReferenceEquals(document, before[index])).Select(document => document.Id);
        return after.Select(document => document.Id);
    }

    private HashSet<(string Batch, string Document)> TakeOwedResettle(string jobId)
    {
        lock (_heldWorkOwed)
        {
            if (!_heldWorkOwed.TryGetValue(jobId, out var owed) || owed.Ids.Count == 0) return [];
            var set = owed.Ids;
            // The caller takes ownership of the returned set. Writes that arrive during the pass
            // go into the fresh empty set instead of mutating it.
            owed.Ids = [];
            return set;
        }
    }

    private void PutBackOwedResettle(string jobId, IEnumerable<(string Batch, string DocumentId)> unfinished)
    {
        lock (_heldWorkOwed)
        {
            if (!_heldWorkOwed.TryGetValue(jobId, out var owed)) _heldWorkOwed[jobId] = owed = new OwedResettle();
            // Unfinished members merge back with anything noted meanwhile, so none are lost.
            // Growths is left as it is here.
            owed.Ids.UnionWith(unfinished);
        }
    }

    /// <summary>Counts an unfinished pass as growth of the job's owed members, when any are still owed.</summary>
    private void GrowOwedForUnfinishedPass(string jobId)
    {
        lock (_heldWorkOwed)
            if (_heldWorkOwed.TryGetValue(jobId, out var owed) && owed.Ids.Count > 0) owed.Growths++;
    }

    /// <summary>Test-only hook for the owed resettle pass.</summary>
    internal Action<string> OwnPassHookForTests { get; set; }

    /// <summary>A copy of the members still owed, left in place.</summary>
    private HashSet<(string Batch, string DocumentId)> PeekOwedResettle(string jobId)
    {
        lock (_heldWorkOwed)
            return _heldWorkOwed.TryGetValue(jobId, out var owed)
                ? new HashSet<(string, string)>(owed.Ids)
                : [];
    }

    private long OwedResettleGrowths(string jobId)
    {
        lock (_heldWorkOwed)
            return _heldWorkOwed.TryGetValue(jobId, out var owed) ? owed.Growths : 0;
    }

    private T InOwnPass<T>(Func<T> judge)
    {
        var previous = _owedFromOwnPass;
        _owedFromOwnPass = true;
        // The previous value is restored rather than cleared, so a nested call does not end the
        // outer pass's own-pass mode early.
        try { return judge(); } finally { _owedFromOwnPass = previous; }
    }

    // The document a person has open for review in `batch` while the lease holds; otherwise null.
    private string OpenDocumentIn(string jobId, ProcessResult batch)
    {
        // The recorded document counts only while its lease holds and only if it belongs to this
        // batch. A document open in another batch of the same job gives null.
        if (!_openForReview.TryGetValue(jobId, out var open) || !IsOpenForReview(jobId, open.DocumentId) ||
            !batch.Documents.Any(document => document.Id == open.DocumentId))
        {
            return null;
        }

        return open.DocumentId;
    }

    /// <summary>Records which documents one resettle deferred because a person had them open; an empty set
    /// clears that resettle's record.</summary>
    private void NoteDeferredOpen(string jobId, string resettle, IReadOnlyCollection<string> documentIds)
    {
        lock (_deferredOpen)
        {
            if (documentIds.Count == 0)
            {
                // The job's entry is dropped once its last resettle clears, so DeferredOpenStamp
                // returns null and adds no deferred part to the stamp.
                if (_deferredOpen.TryGetValue(jobId, out var empty) && empty.Remove(resettle) && empty.Count == 0)
                    _deferredOpen.Remove(jobId);
                return;
            }
            if (!_deferredOpen.TryGetValue(jobId, out var perResettle))
                _deferredOpen[jobId] = perResettle = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            // Stored as a copy, so later changes to the caller's collection do not alter the
            // record.
            perResettle[resettle] = [.. documentIds];
        }
    }

    private string DeferredOpenStamp(string jobId)
    {
        lock (_deferredOpen)
        {
            if (!_deferredOpen.TryGetValue(jobId, out var perResettle)) return null;
            // Ids are de-duplicated and sorted ordinally, so the same deferred set always gives
            // the same string whatever order the resettles recorded it in. Each id's open/due flag
            // flips once its lease lapses, which moves the stamp with no row changing.
            return string.Join(",", perResettle.Values.SelectMany(ids => ids).Distinct(StringComparer.Ordinal)
                .Order(StringComparer.Ordinal).Select(id => $"{id}:{(IsOpenForReview(jobId, id) ? "open" : "due")}"));
        }
    }

    /// <summary>A stamp of what the held-work judge reads, taken in one query so it is one committed view.
    /// Deferred opens, owed growth and the host's filing use are appended.</summary>
    internal string HeldWorkJudgeStamp(string jobId)
    {
        using var guard = EnterRead();
        using var command = _readConnection.CreateCommand();
        // All parts come from one statement, so they reflect one committed view. Every part is
        // COALESCEd or IFNULLed, because a NULL anywhere would make the whole concatenation NULL.
        command.CommandText = """
            SELECT
              (SELECT COALESCE(MAX(schema_version), 0) || ':' || COALESCE(MAX(updated_at), '') FROM jobs WHERE job_id = $j) || '/' ||
              (SELECT COUNT(*) || ':' || IFNULL(MAX(occurred_at), '') FROM correction_events WHERE job_id = $j) || '/' ||
              (SELECT COUNT(*) FROM document_type_observations WHERE job_id = $j AND verified_type IS NOT NULL) || '/' ||
              (SELECT COUNT(*) || ':' || IFNULL(MAX(searched_at), '') FROM searched_rules WHERE job_id = $j) || '/' ||
              (SELECT COUNT(*) FROM job_type_tuning WHERE job_id = $j) || '/' ||
              (SELECT COUNT(*) FROM job_layout_tuning WHERE job_id = $j) || '/' ||
              (SELECT COALESCE(MAX(settings_revision * (2 * enabled - 1)), 0) FROM job_export_settings WHERE job_id = $j) || '/' ||
              (SELECT IFNULL(MAX(built_at), '') FROM layout_index_cache WHERE job_id = $j) || '/' ||
              (SELECT COUNT(*) FROM batch_documents WHERE job_id = $j AND workflow_state = 'active') || '/' ||
              (SELECT COUNT(*) FROM batch_documents WHERE job_id = $j AND workflow_state = 'active' AND needs_review = 1);
            """;
        command.Parameters.AddWithValue("$j", jobId);
        // The ?? "" still yields a string if the scalar comes back as something other than text.
        var head = command.ExecuteScalar() as string ?? "";
        var deferred = DeferredOpenStamp(jobId);
        if (deferred != null) head += "/deferred-open:" + deferred;
        {
            // Owed growth joins the stamp, so a write that left members owed moves it even when the rows above don't.
            var owed = OwedResettleGrowths(jobId);
            if (owed > 0) head += "/owed:" + owed;
        }
        // The host filing part is appended only when a host filing use is set, so stores without
        // one keep the shorter stamp.
        return _hostFilingUse == null ? head : head + "/" + HostFilingUseMoves(jobId);
    }

    /// <summary>Active held documents, not confirmed as whole and never exported, with the reasons they wait for
    /// (none when unrecorded or unreadable).</summary>
    private Dictionary<(string Batch, string Document), IReadOnlyList<string>> HeldWork(string jobId)
    {
        using var openGuard = EnterRead();

        using var command = _readConnection.CreateCommand();
        // Confirmed-whole documents are finished, and a document with an export record is filed work, not held work.
        command.CommandText = """
            SELECT d.batch_id, d.document_id, json_extract(d.document_json, '$.waitReasons')
            FROM batch_documents AS d
            WHERE d.job_id = $j AND d.workflow_state = 'active' AND d.needs_review = 1
              -- A stored document that can't be read is not held work (it can't be judged): left out, so one bad
              -- row never fails the re-judge (as the layout corpus leaves one out).
              AND json_valid(d.document_json)
              AND COALESCE(json_extract(d.document_json, '$.confirmedAsWhole'), 0) = 0
              AND NOT EXISTS (SELECT 1 FROM document_exports AS e
                  WHERE e.batch_id = d.batch_id AND e.document_id = d.document_id);
            """;
        command.Parameters.AddWithValue("$j", jobId);

        var held = new Dictionary<(string Batch, string Document), IReadOnlyList<string>>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            IReadOnlyList<string> reasons = [];
            if (!reader.IsDBNull(2))
            {
                // A JSON null or a malformed reasons value both leave the document held with no
                // reasons, so one bad value does not fail the whole read.
                try { reasons = JsonSerializer.Deserialize<List<string>>(reader.GetString(2), _json) ?? []; }
                catch (JsonException) { }
            }
            held[(reader.GetString(0), reader.GetString(1))] = reasons;
        }
        return held;
    }

    internal int LastHeldAmongKeysForTests => Volatile.Read(in _lastHeldAmongKeys);

    internal int LastHeldKeysUnderGateForTests => Volatile.Read(in _lastHeldKeysUnderGate);
}
