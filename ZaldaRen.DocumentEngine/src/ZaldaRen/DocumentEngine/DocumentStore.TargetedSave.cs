/*
 * Decides which documents of a processed batch must be rewritten when a settle is saved into
 * SQLite, and records and reads per-acquisition wave journal entries. PlanTargetedSave compares
 * the stored active documents with the new result and either returns the indexes to rewrite or
 * falls back to every index, naming the reason. It uses RegroupedWindowOf to accept one contiguous
 * regrouped run of documents and MoveDocumentRows to renumber the documents that remain.
 * CommitAcquisition marks an acquisition committed and clears its journal in the caller's
 * transaction. RecordWaveEntry skips writing once that commit exists, and
 * ReadWaveJournalEntryElsewhere ignores other acquisitions that have committed.
 */
using Microsoft.Data.Sqlite;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Runs inside the caller's transaction and can already write: it deletes a regrouped window's
    /// search rows and document records and renumbers moved rows before returning. The result is a
    /// list of result-document indexes; a fallback returns all of them, so three documents give [0,
    /// 1, 2].
    /// </summary>
    private IReadOnlyList<int> PlanTargetedSave(
        SqliteTransaction transaction, string jobId,
        ProcessResult result, IReadOnlyCollection<string> changedDocumentIds,
        IReadOnlySet<int> checkpoint,
        IReadOnlyDictionary<string, int> confirmedElsewhere,
        int settlingSchemaVersion,
        int? firstNewPageNumber = null,
        Action<string>? traceFallback = null,
        bool allowEmptyTargetedSave = false,
        IReadOnlyCollection<string>? skeletonDocumentIds = null)
    {
        // Every fallback reports its reason and saves the whole batch.
        IReadOnlyList<int> Full(string reason)
        {
            traceFallback?.Invoke(reason);
            return Enumerable.Range(0, result.Documents.Count).ToArray();
        }
        // An empty changed set falls back to a full save unless the caller allows it.
        if (changedDocumentIds.Count == 0 && !allowEmptyTargetedSave)
            return Full("empty-changed-document-set");
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "SELECT settled_schema_version FROM batches WHERE batch_id = $batchId;";
            command.Parameters.AddWithValue("$batchId", result.BatchId);
            // A missing batch row or a NULL version fails the long pattern and falls back the same
            // way as a version mismatch.
            if (command.ExecuteScalar() is not long schemaVersion || schemaVersion != settlingSchemaVersion)
                return Full("settling-schema-mismatch");
        }
        var stored = KeptStoredOrder(transaction, jobId, result.BatchId);
        if (stored.Count == 0) return Full("no-active-prefix");
        var hasMoves = false;
        // A stored position may only sit at or above its index, since rows can only be pulled
        // down. Positions [0, 2, 3] pass and set hasMoves, while [1, 0] falls back at index 1.
        for (var index = 0; index < stored.Count; index++)
        {
            if (stored[index].Position < index)
                return Full("invalid-active-position");
            hasMoves |= stored[index].Position != index;
        }
        // The stored row at this index is still the same document with the same page count.
        bool PrefixUnchanged((string DocumentId, string Key, bool TypeConfirmed, int PageCount, int Position) row, int index) =>
            index < result.Documents.Count && row.DocumentId == result.Documents[index].Id
            && row.PageCount == result.Documents[index].Pages.Count;
        const string prefixMismatchReason = "prefix-page-count-mismatch";
        // Holds when the result still begins with every stored row, with matching ids and page
        // counts. Stored [A(2 pages), B(1)] against result [A(2), B(1), C] is true, which is the
        // plain append case.
        var samePrefix = stored.Count <= result.Documents.Count
            && stored.Select(PrefixUnchanged).All(same => same);
        RegroupedWindow? window = null;
        // When the stored prefix disagrees with the result, or the batch grew
        // without an append seam, try to plan a regrouped window instead.
        if (!samePrefix || result.Documents.Count > stored.Count && !firstNewPageNumber.HasValue)
        {
            // When the prefix still matches but no window can be planned, the reason is dropped
            // and the append checks below decide instead.
            var plan = RegroupedWindowOf(transaction, result, stored, changedDocumentIds,
                firstNewPageNumber, skeletonDocumentIds);
            window = plan.window;
            if (window is null && !samePrefix) return Full(plan.reason!);
        }
        // A planned window excludes the append path, so a save is either regrouped or appended,
        // never both.
        var appended = window is null && result.Documents.Count > stored.Count;
        if (appended)
        {
            if (!firstNewPageNumber.HasValue) return Full("missing-append-seam");
            // The stored pages must end exactly before the first new page.
            using var check = _connection.CreateCommand();
            check.Transaction = transaction;
            check.CommandText = "SELECT MAX(page_number) FROM batch_pages WHERE batch_id = $batchId;";
            check.Parameters.AddWithValue("$batchId", result.BatchId);
            // The seam must join exactly: if stored pages end at 12, the first new page must be
            // 13. An empty page table yields no long and falls back.
            if (check.ExecuteScalar() is not long maxStored
                || maxStored != firstNewPageNumber!.Value - 1)
                return Full("append-seam-mismatch");
            for (var index = 0; index < stored.Count; index++)
                if (stored[index].PageCount != result.Documents[index].Pages.Count)
                    return Full(prefixMismatchReason);
        }
        // Where a stored row lands in the result: unchanged before a regrouped window, nowhere
        // (-1) inside it, and moved by the window's shift after it.
        int ResultIndexForStored(int storedIndex) =>
            window is null || storedIndex < window.Start ? storedIndex
            : storedIndex < window.StoredEnd ? -1
            : storedIndex + window.Shift;
        // The document a stored row stands for in the result; a row the window replaced keeps its
        // stored id.
        string ResultDocumentId(int storedIndex) =>
            ResultIndexForStored(storedIndex) is >= 0 and var resultIndex && resultIndex < result.Documents.Count
                ? result.Documents[resultIndex].Id
                : stored[storedIndex].DocumentId;
        // Keep the result's document indexes as identities.
        var changedIndexes = new SortedSet<int>();
        // Ordinal and last-wins: if the result repeats an id, only its last index is kept.
        var documentIndex = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var index = 0; index < result.Documents.Count; index++)
            documentIndex[result.Documents[index].Id] = index;
        foreach (var id in changedDocumentIds)
        {
            if (!documentIndex.TryGetValue(id, out var index)) return Full("changed-document-absent");
            changedIndexes.Add(index);
        }
        // Maps a result index back to the stored row it came from. Window rows map to -1, so they
        // have no entry here and count as new documents below.
        var storedIndex = new Dictionary<int, int>();
        for (var index = 0; index < stored.Count; index++)
        {
            var resultIndex = ResultIndexForStored(index);
            if (resultIndex >= 0) storedIndex[resultIndex] = index;
        }
        // When appending, every document past the stored prefix must be named as changed.
        // Otherwise this loop starts at the end and does nothing.
        var identityStart = appended ? stored.Count : result.Documents.Count;
        for (var index = identityStart; index < result.Documents.Count; index++)
            if (!changedIndexes.Contains(index))
                return Full("unnamed-appended-document");
        foreach (var index in changedIndexes)
        {
            // Window documents were already checked page by page in RegroupedWindowOf.
            if (window is not null && index >= window.Start && index < window.SavedEnd) continue;
            var pages = new List<int>();
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
SELECT page_number FROM batch_pages
WHERE batch_id = $batchId AND document_id = $documentId
ORDER BY page_position;
""";
            command.Parameters.AddWithValue("$batchId", result.BatchId);
            command.Parameters.AddWithValue("$documentId", result.Documents[index].Id);
            using var reader = command.ExecuteReader();
            while (reader.Read())
                pages.Add((int)reader.GetInt64(0));
            // A stored document with pages [4, 5] must still list pages 4 and 5 in that order in
            // the result. A document with no stored row must have no pages already filed under its
            // id.
            if (storedIndex.ContainsKey(index))
            {
                // A changed stored document must keep its stored page identity.
                if (!pages.SequenceEqual(result.Documents[index].Pages.Select(p => p.Number)))
                    return Full("changed-page-identity-mismatch");
            }
            else if (pages.Count != 0)
            {
                return Full("appended-pages-already-stored");
            }
        }
        // Documents whose type confirmation differs from the checkpoint are rewritten too.
        var confirmedTypeKeys = TypeCheckpoints(
            [.. stored.Select(row => (row.Key, row.TypeConfirmed))], confirmedElsewhere)
            .Select(ResultDocumentId).ToHashSet(StringComparer.Ordinal);
        for (var index = 0; index < result.Documents.Count; index++)
            if (confirmedTypeKeys.Contains(result.Documents[index].Id) != checkpoint.Contains(index))
                changedIndexes.Add(index);
        if (window is not null)
        {
            // Removing the window's stored documents frees their positions before the surviving
            // rows are moved onto them.
            DeleteSearchRows(transaction, result.BatchId, batchExisted: true,
                documentIds: window.StoredIds);
            // Release the stored document records the regrouped window replaces.
            using var release = _connection.CreateCommand();
            release.Transaction = transaction;
            release.CommandText = "DELETE FROM batch_documents WHERE batch_id=$batchId AND document_id=$documentId AND workflow_state='active';";
            release.Parameters.AddWithValue("$batchId", result.BatchId);
            // One command is reused for the whole window; only the id parameter changes for each
            // delete.
            var documentIdParameter = release.Parameters.AddWithValue("$documentId", "");
            foreach (var releasedId in window.StoredIds)
            {
                documentIdParameter.Value = releasedId;
                release.ExecuteNonQuery();
            }
        }
        if (hasMoves || window is not null)
        {
            if (hasMoves)
            {
                // Index 0 is always part of the save whenever stored positions move.
                changedIndexes.Add(0);
                // Unconfirmed rows are rewritten while their key is within the
                // confirmation ramp, and once more on the first pass beyond it.
                var pass = TypeConfirmationRamp.Max();
                var rampCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                var rampClosed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                for (var index = 0; index < stored.Count; index++)
                {
                    var row = stored[index];
                    rampCounts[row.Key] = rampCounts.GetValueOrDefault(row.Key) + 1;
                    if (!row.TypeConfirmed && (rampCounts[row.Key] <= pass || rampClosed.Add(row.Key)))
                    {
                        var resultIndex = ResultIndexForStored(index);
                        if (resultIndex >= 0) changedIndexes.Add(resultIndex);
                    }
                }
            }
            // The active-document position is UNIQUE: documents moving down are
            // written from the last one first, then documents moving up in
            // ascending order, so each write lands on a slot already vacated.
            var rewrites = Enumerable.Range(0, stored.Count)
                .Select(index => (DocumentId: stored[index].DocumentId,
                    Position: stored[index].Position,
                    Target: ResultIndexForStored(index)))
                .Where(move => move.Target >= 0 && move.Position != move.Target)
                .ToList();
            MoveDocumentRows(transaction, result.BatchId, [..
                rewrites.Where(move => move.Target > move.Position).Reverse()
                    .Concat(rewrites.Where(move => move.Target < move.Position))
                    .Select(move => (move.DocumentId, (long)move.Target))]);
        }
        // SortedSet enumerates in ascending order, so the indexes come back sorted and without
        // duplicates.
        return [.. changedIndexes];
    }

    /// <summary>
    /// Moves each document's active record and all of its page rows to a new position, one document
    /// at a time in the order given. The caller must order the moves so that each target position
    /// is already free.
    /// </summary>
    private void MoveDocumentRows(SqliteTransaction transaction, string batchId,
        IReadOnlyList<(string DocumentId, long Position)> moves)
    {
        using var move = _connection.CreateCommand();
        move.Transaction = transaction;
        move.CommandText = "UPDATE batch_documents SET position=$position WHERE batch_id=$batchId AND document_id=$documentId AND workflow_state='active';";
        move.Parameters.AddWithValue("$batchId", batchId);
        var documentId = move.Parameters.AddWithValue("$documentId", "");
        var position = move.Parameters.AddWithValue("$position", (long)0);
        // Both statements are prepared once; only their bound values change for each move.
        move.Prepare();
        using var movePages = _connection.CreateCommand();
        movePages.Transaction = transaction;
        movePages.CommandText = "UPDATE batch_pages SET document_position=$position WHERE batch_id=$batchId AND document_id=$documentId;";
        movePages.Parameters.AddWithValue("$batchId", batchId);
        var pageDocumentId = movePages.Parameters.AddWithValue("$documentId", "");
        var pagePosition = movePages.Parameters.AddWithValue("$position", (long)0);
        movePages.Prepare();
        foreach (var (id, target) in moves)
        {
            // The document and its pages get the same id and position, so the two tables stay
            // aligned after every move.
            documentId.Value = pageDocumentId.Value = id;
            position.Value = pagePosition.Value = target;
            move.ExecuteNonQuery();
            movePages.ExecuteNonQuery();
        }
    }

    // The regrouped window of a settle: a single splice `old[a..b] -> new[a..c]`
    // between the common prefix and suffix, checked by page identity.
    private (RegroupedWindow? window, string? reason) RegroupedWindowOf(
        SqliteTransaction transaction, ProcessResult result,
        IReadOnlyList<(string DocumentId, string Key, bool TypeConfirmed, int PageCount, int Position)> stored,
        IReadOnlyCollection<string> changedDocumentIds, int? firstNewPageNumber,
        IReadOnlyCollection<string>? skeletonDocumentIds)
    {
        (RegroupedWindow?, string) Full(string reason) { return (null, reason); }
        // A regroup is only planned when nothing is being appended; the append seam path handles
        // growth.
        if (firstNewPageNumber.HasValue) return Full("regroup-with-append");
        var documents = result.Documents;
        // The stored row is still the same document, with the same page count, at this index.
        bool PrefixUnchanged((string DocumentId, string Key, bool TypeConfirmed, int PageCount, int Position) row, int index) =>
            row.DocumentId == documents[index].Id && row.PageCount == documents[index].Pages.Count;
        // Example: stored [A, B, C, D] against result [A, X, Y, Z, D] gives start 1 and suffix 1,
        // so storedEnd is 3 and endNew is 4. The window replaces B and C with X, Y and Z.
        var start = 0;
        while (start < stored.Count && start < documents.Count
            && PrefixUnchanged(stored[start], start)) start++;
        var suffix = 0;
        // The suffix count stops before it reaches the prefix, so a document is never counted on
        // both sides.
        while (suffix < stored.Count - start && suffix < documents.Count - start
            && PrefixUnchanged(stored[^(1 + suffix)], documents.Count - 1 - suffix)) suffix++;
        var storedEnd = stored.Count - suffix;
        var endNew = documents.Count - suffix;
        // This also rejects a result that only adds documents at the end, such as [A, B] to [A, B,
        // C], where start is 2 and storedEnd is 2. The caller then uses the append path.
        if (storedEnd <= start || endNew <= start)
            return Full("active-documents-removed");
        var changed = changedDocumentIds.ToHashSet(StringComparer.Ordinal);
        var skeletons = skeletonDocumentIds is null
            ? null : skeletonDocumentIds.ToHashSet(StringComparer.Ordinal);
        // The stored documents of the common prefix and suffix.
        var survivingStored = stored.Where((_, index) => index < start || index >= storedEnd)
            .Select(row => row.DocumentId).ToHashSet(StringComparer.Ordinal);
        // Each new window document must be named as changed, must not reuse the id of a surviving
        // prefix or suffix row, and must not be a skeleton.
        for (var index = start; index < endNew; index++)
        {
            var id = documents[index].Id;
            if (!changed.Contains(id)) return Full("unnamed-regrouped-document");
            if (survivingStored.Contains(id)) return Full("active-prefix-identity-mismatch");
            if (skeletons?.Contains(id) == true)
                return Full("regrouped-skeleton");
        }
        var regroupedIds = stored.Skip(start).Take(storedEnd - start).Select(row => row.DocumentId).ToList();
        // The window's stored pages, in document and page order.
        var storedPages = new List<long>();
        {
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
SELECT page.page_number FROM json_each($documents) AS wanted
CROSS JOIN batch_pages AS page ON page.batch_id = $batchId AND page.document_id = wanted.value
ORDER BY wanted.key, page.page_position;
""";
            command.Parameters.AddWithValue("$batchId", result.BatchId);
            command.Parameters.AddWithValue("$documents", JsonSerializer.Serialize(regroupedIds, _json));
            using var pages = command.ExecuteReader();
            while (pages.Read())
                storedPages.Add(pages.GetInt64(0));
        }
        // The pages are matched as one flat sequence, so documents may be split or merged inside
        // the window. B [7, 8] and C [9] match X [7], Y [8, 9] and Z [] but not any reordering of
        // those pages.
        if (!storedPages.SequenceEqual(documents.Skip(start).Take(endNew - start)
                .SelectMany(document => document.Pages).Select(page => (long)page.Number)))
            return Full("changed-page-identity-mismatch");
        return (new RegroupedWindow(start, storedEnd, endNew, regroupedIds), null);
    }

    /// <summary>
    /// Writes in the caller's transaction, so the commit marker and the journal cleanup take effect
    /// together or not at all. A blank acquisition id writes nothing.
    /// </summary>
    private void CommitAcquisition(SqliteTransaction transaction, string jobId, string batchId, string? acquisitionId)
    {
        if (string.IsNullOrWhiteSpace(acquisitionId)) return;
        const string sql = """
INSERT INTO acquisition_commits(acquisition_id, job_id, batch_id, committed_at)
VALUES ($acquisitionId, $jobId, $batchId, $committedAt)
ON CONFLICT(acquisition_id) DO NOTHING;
""";
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = sql;
            command.Parameters.AddWithValue("$acquisitionId", acquisitionId);
            command.Parameters.AddWithValue("$jobId", jobId);
            command.Parameters.AddWithValue("$batchId", batchId);
            command.Parameters.AddWithValue("$committedAt", DateTimeOffset.UtcNow.ToString("O"));
            command.ExecuteNonQuery();
        }
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            // Once the acquisition is committed, its wave journal entries are removed.
            command.CommandText = "DELETE FROM wave_journal WHERE job_id = $jobId AND acquisition_id = $acquisitionId;";
            command.Parameters.AddWithValue("$jobId", jobId);
            command.Parameters.AddWithValue("$acquisitionId", acquisitionId);
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Stores one serialized payload under (job, acquisition, kind, key) in its own transaction,
    /// with timing marks for each phase.
    /// </summary>
    public void RecordWaveEntry<T>(
        string jobId, string acquisitionId, string kind, string entryKey, T payload, bool replaceExisting = true)
    {
        using var gate = GatePhases.Begin(this, "record-wave-entry");
        // Serializing before Enter keeps the time marked "gate-wait" to the wait for the guard
        // alone.
        var json = JsonSerializer.Serialize(payload, _json);
        gate.Mark("serialize");
        GatePhases.NoteCurrent("payload_chars", json.Length);
        using var guard = Enter();
        gate.Mark("gate-wait");
        // Passing false starts a non-deferred transaction, so the write lock is taken before the
        // checks below read anything.
        using var transaction = _connection.BeginTransaction(false);
        // The deleted-job check and the insert are one transactional decision,
        // so a late checkpoint cannot resurrect rows of a deleted job.
        if (!JobExists(transaction, jobId) || IsDeletedJob(transaction, jobId))
            throw new InvalidOperationException("That job was permanently deleted, so this processing checkpoint was not saved.");
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = """
SELECT 1 FROM acquisition_commits
WHERE job_id = $jobId AND acquisition_id = $acquisitionId
LIMIT 1;
""";
            command.Parameters.AddWithValue("$jobId", jobId);
            command.Parameters.AddWithValue("$acquisitionId", acquisitionId);
            // The acquisition is already committed and its journal cleared, so the entry is
            // dropped and the empty transaction is committed.
            if (command.ExecuteScalar() is not null)
            {
                transaction.Commit();
                return;
            }
        }
        using var store = _connection.CreateCommand();
        store.Transaction = transaction;
        // With replaceExisting the newest payload and time overwrite the existing entry; without
        // it the first entry stored is kept.
        store.CommandText = replaceExisting
            ? """
INSERT INTO wave_journal(job_id, acquisition_id, kind, entry_key, payload_json, written_at)
VALUES ($jobId, $acquisitionId, $kind, $entryKey, $payload, $writtenAt)
ON CONFLICT(job_id, acquisition_id, kind, entry_key) DO UPDATE SET
    payload_json = excluded.payload_json,
    written_at = excluded.written_at;
"""
            : """
INSERT INTO wave_journal(job_id, acquisition_id, kind, entry_key, payload_json, written_at)
VALUES ($jobId, $acquisitionId, $kind, $entryKey, $payload, $writtenAt)
ON CONFLICT(job_id, acquisition_id, kind, entry_key) DO NOTHING;
""";
        store.Parameters.AddWithValue("$jobId", jobId);
        store.Parameters.AddWithValue("$acquisitionId", acquisitionId);
        store.Parameters.AddWithValue("$kind", kind);
        store.Parameters.AddWithValue("$entryKey", entryKey);
        store.Parameters.AddWithValue("$payload", json);
        store.Parameters.AddWithValue("$writtenAt", DateTimeOffset.UtcNow.ToString("O"));
        gate.Mark("checks");
        store.ExecuteNonQuery();
        gate.Mark("write");
        // If anything above throws, the transaction is disposed without this commit and nothing is
        // written.
        transaction.Commit();
        gate.Mark("commit");
    }

    public IWaveJournal OpenWaveJournal(string jobId, string acquisitionId)
    {
        // Both ids are checked here, once, rather than on every journal call.
        ArgumentException.ThrowIfNullOrWhiteSpace(jobId);
        ArgumentException.ThrowIfNullOrWhiteSpace(acquisitionId);
        return new StoreWaveJournal(this, jobId, acquisitionId);
    }

    public IReadOnlyList<(string Kind, string Key, string Payload)> ReadWaveJournal(string jobId, string acquisitionId)
    {
        using var guard = Enter();
        using var command = _connection.CreateCommand();
        // There is no ORDER BY, so entries come back in whatever order SQLite returns them.
        command.CommandText = """
SELECT kind, entry_key, payload_json FROM wave_journal
WHERE job_id = $jobId AND acquisition_id = $acquisitionId;
""";
        command.Parameters.AddWithValue("$jobId", jobId);
        command.Parameters.AddWithValue("$acquisitionId", acquisitionId);
        var entries = new List<(string, string, string)>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
            entries.Add((reader.GetString(0), reader.GetString(1), reader.GetString(2)));
        return entries;
    }

    /// <summary>
    /// Returns the newest payload for this kind and key that another, uncommitted acquisition of
    /// the same job wrote. It returns null when there is none.
    /// </summary>
    public string? ReadWaveJournalEntryElsewhere(
        string jobId, string? acquisitionId, string kind, string entryKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(jobId);
        return ReadSnapshot((connection, transaction) =>
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
SELECT journal.payload_json FROM wave_journal AS journal
WHERE journal.job_id = $jobId AND journal.kind = $kind AND journal.entry_key = $entryKey
  AND journal.acquisition_id <> $acquisitionId
  AND NOT EXISTS (
      SELECT 1 FROM acquisition_commits AS committed
      WHERE committed.job_id = journal.job_id AND committed.acquisition_id = journal.acquisition_id)
ORDER BY journal.written_at DESC
LIMIT 1;
""";
            command.Parameters.AddWithValue("$jobId", jobId);
            // A null acquisition is bound as text, because a NULL on either side of <> would match
            // no rows at all.
            command.Parameters.AddWithValue("$acquisitionId", acquisitionId ?? "");
            command.Parameters.AddWithValue("$kind", kind);
            command.Parameters.AddWithValue("$entryKey", entryKey);
            // The written_at values are round-trip UTC strings, so sorting them as text gives time
            // order.
            return command.ExecuteScalar() as string;
        });
    }
}
