/*
 * Runs a one-time review migration, answers whether a document stays held for a reviewer's first
 * look, and moves batch documents between the job's work and training, all through SQLite
 * transactions on the shared _connection. The migration reads and writes its marker inside one
 * transaction, so once a run commits, later runs are skipped. It removes error tolerance from job
 * definitions, clears machine-set review bars, and records a hold for each document the new rules
 * would release from review. Training moves read states, positions and export freezes first, then
 * compare-and-set each row and renumber positions; a move back into the work also reorders the
 * batch by first page.
 */
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Every step shares one transaction that commits only at the end, so an exception leaves the
    /// transaction uncommitted when it is disposed and nothing changes. The next run then starts
    /// over.
    /// </summary>
    private void MigrateToThresholdsOnlyReview(IReadOnlyList<(string JobId, ProcessResult Batch)> batches)
    {
        // deferred: false starts an immediate transaction, taking the write lock before the marker
        // is read, so no other writer can come between the check and the writes.
        using var transaction = _connection.BeginTransaction(deferred: false);
        using (var marker = _connection.CreateCommand())
        {
            marker.Transaction = transaction;
            marker.CommandText = "SELECT 1 FROM engine_migrations WHERE migration_key=$key LIMIT 1;";
            marker.Parameters.AddWithValue("$key", ThresholdsOnlyMigrationKey);
            // A marker means an earlier run committed, so this run rolls back and leaves the data
            // as it is.
            if (marker.ExecuteScalar() is not null) { transaction.Rollback(); return; }
        }

        // JSON definitions are the durable source. Remove the setting wherever it
        // holds a value, leaving invalid legacy rows and the rest of the rule or
        // format payload untouched.
        using (var update = _connection.CreateCommand())
        {
            update.Transaction = transaction;
            update.CommandText = """
UPDATE jobs SET definition_json = json_remove(definition_json, '$.reviewPolicy.errorTolerance')
WHERE json_valid(definition_json)
  AND json_type(definition_json, '$.reviewPolicy.errorTolerance') IS NOT NULL
  AND json_type(definition_json, '$.reviewPolicy.errorTolerance') <> 'null';
""";
            update.ExecuteNonQuery();
        }

        // Job ids are buffered first, so the reader is closed before each job is read and saved in
        // the loop.
        var holdings = new List<string>();
        using (var read = _connection.CreateCommand())
        {
            read.Transaction = transaction;
            read.CommandText = "SELECT job_id FROM jobs;";
            using var reader = read.ExecuteReader();
            while (reader.Read()) holdings.Add(reader.GetString(0));
        }
        foreach (var jobId in holdings)
        {
            // Jobs that cannot be read, or that have no machine-set bar, are skipped and not
            // saved, so they get no audit entry.
            var beforeJob = ReadJob(transaction, jobId);
            if (beforeJob?.DocumentTypes is not null
                && beforeJob.DocumentTypes.Any(type => type?.Fields is not null
                    && type.Fields.Any(field => field is not null && IsMachineSetReviewBar(field))))
            {
                // Clear only the two machine labels, with the audit side effects
                // of a normal job save. Users' rows and other bars are untouched.
                var afterJob = beforeJob with
                {
                    DocumentTypes = beforeJob.DocumentTypes.Select(type => type?.Fields is null ? type : type with
                    {
                        Fields = type.Fields.Select(field => field is not null && IsMachineSetReviewBar(field)
                            ? field with { ReviewBelow = null, ReviewBelowSource = null }
                            : field).ToList()
                    }).ToList()
                };
                SaveJobCore(transaction, afterJob, MachineReviewBarsClearedReason, null);
            }
        }

        // One timestamp in round-trip "O" format is shared by every hold row and the completion
        // marker.
        var now = DateTimeOffset.UtcNow.ToString("O");
        foreach (var (jobId, batch) in batches)
        {
            var job = ReadJob(transaction, jobId);
            if (job is null) continue;
            // Documents already exported or frozen by an export get no hold.
            var alreadyExported = ExportedOrFrozenDocumentIds(transaction, batch.BatchId);
            for (var position = 0; position < batch.Documents.Count; position++)
            {
                var document = batch.Documents[position];
                // Only documents still flagged for review and not confirmed as a whole are
                // re-settled.
                if (!document.NeedsReview || document.ConfirmedAsWhole || alreadyExported.Contains(document.Id)) continue;
                // position == 0 is true only for the batch's first document.
                var settled = ReviewState.Settle(document, position == 0, TypeOf(job, document),
                    true, job.ReviewPolicy, false, false, false,
                    true, job.Filing, NamesTypeNotInJob(job, document));
                // A document that still needs review under the new rules gets no hold. A hold is
                // recorded only where the rule change would release the document.
                if (settled.NeedsReview) continue;
                using var hold = _connection.CreateCommand();
                hold.Transaction = transaction;
                // OR IGNORE skips an insert that a constraint on the table would reject, instead
                // of failing the whole migration.
                hold.CommandText = "INSERT OR IGNORE INTO review_rule_change_holds(batch_id, document_id, job_id, held_at)\nVALUES($batchId, $documentId, $jobId, $heldAt);";
                hold.Parameters.AddWithValue("$batchId", batch.BatchId);
                hold.Parameters.AddWithValue("$documentId", document.Id);
                hold.Parameters.AddWithValue("$jobId", jobId);
                hold.Parameters.AddWithValue("$heldAt", now);
                hold.ExecuteNonQuery();
            }
        }

        // The marker is written last in the same transaction, so it commits only together with
        // every change above.
        using (var complete = _connection.CreateCommand())
        {
            complete.Transaction = transaction;
            complete.CommandText = "INSERT INTO engine_migrations(migration_key, completed_at) VALUES($key, $completedAt);";
            complete.Parameters.AddWithValue("$key", ThresholdsOnlyMigrationKey);
            complete.Parameters.AddWithValue("$completedAt", now);
            complete.ExecuteNonQuery();
        }
        transaction.Commit();
    }

    /// <summary>
    /// Returns the ids of documents held for the batch, compared ordinally. The set is empty when
    /// the batch has no holds.
    /// </summary>
    private HashSet<string> ReleasedByNewRulesDocumentIds(SqliteTransaction transaction, string batchId)
    {
        using var command = transaction.Connection!.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT document_id FROM review_rule_change_holds WHERE batch_id=$batchId;";
        command.Parameters.AddWithValue("$batchId", batchId);
        var ids = new HashSet<string>(StringComparer.Ordinal);
        using var reader = command.ExecuteReader();
        while (reader.Read()) ids.Add(reader.GetString(0));
        return ids;
    }

    /// <summary>A document released by a rules-only change stays held for the
    /// reviewer's first look, unless it was opened through the `manual` trigger.</summary>
    internal static bool HoldsForFirstLook(string? trigger, bool releasedByNewRules)
        => releasedByNewRules && trigger != "manual";

    /// <summary>
    /// The transaction only reads holds and is always rolled back, so the call writes nothing. A
    /// held document with a null trigger returns true, with "manual" it returns false, and a
    /// document with no hold returns false.
    /// </summary>
    internal bool HeldForFirstLookAfterRulesChange(string batchId, string documentId, string? trigger)
    {
        using var guard = Enter();
        using var transaction = _connection.BeginTransaction();
        try
        {
            return HoldsForFirstLook(trigger,
                ReleasedByNewRulesDocumentIds(transaction, batchId).Contains(documentId));
        }
        finally { transaction.Rollback(); }
    }

    /// <summary>Moves documents of a batch into training, out of the job's work, or
    /// back into the work. Documents are named directly, picked by their source
    /// files, or taken as every document standing where the move starts. A document
    /// not found, deleted, already on the other side, or — when moving into
    /// training — exported or frozen by an existing export is refused; the rest
    /// move together in one transaction.</summary>
    internal TrainingDocumentsResult MarkTrainingDocuments(string jobId, string? batchId,
        IReadOnlyList<string>? documentIds, bool training,
        IReadOnlyList<string>? sourcePaths = null, bool forOperator = false)
    {
        using var guard = EnterWarmed(jobId, [batchId], () => Enter(), forOperator, false);
        using var transaction = _connection.BeginTransaction(deferred: false);
        // A missing job throws before any row changes. The transaction is disposed without a
        // commit.
        if (ReadJob(transaction, jobId) is null)
            throw new InvalidOperationException("That job no longer exists, so no document was moved.");
        // What a document may be and still move either way: it must currently stand
        // where this call would take it from.
        var from = training ? "active" : TrainingState;
        // Only documents of this job and batch are in the map. Any other id is refused as
        // not-found.
        var states = ReadDocumentStates(transaction, jobId, batchId);
        // Explicit ids take precedence over source paths. File picks are limited to documents in
        // the map. With neither given, every document standing in the from state is requested,
        // such as all active documents when moving into training.
        var requested = documentIds?.ToList()
            ?? (sourcePaths is not null
                ? DocumentsFromFiles(transaction, batchId, sourcePaths).Where(states.ContainsKey).ToList()
                : states.Where(row => row.Value == from).Select(row => row.Key).ToList());
        var exported = ExportedOrFrozenDocumentIds(transaction, batchId);
        var eligible = new List<string>();
        var refused = new List<DocumentDeletionRefusal>();
        // Distinct keeps a repeated id from being moved or refused twice. Branch order decides the
        // reason. Moving in, an active document that was exported falls through to "exported".
        // Moving back, an active document gets "not-training".
        foreach (var id in requested.Distinct(StringComparer.Ordinal))
        {
            if (!states.TryGetValue(id, out var state))
                refused.Add(new DocumentDeletionRefusal(id, "not-found"));
            else if (state == from && (!training || !exported.Contains(id)))
                eligible.Add(id);
            else if (state == DeletedState)
                refused.Add(new DocumentDeletionRefusal(id, DeletedState));
            else if (state == TrainingState)
                refused.Add(new DocumentDeletionRefusal(id, TrainingState));
            else if (!training && state == "active")
                refused.Add(new DocumentDeletionRefusal(id, "not-training"));
            else
                // exported, or frozen by an existing export.
                refused.Add(new DocumentDeletionRefusal(id, "exported"));
        }
        // With nothing to move, the call returns the refusals and the unchanged training count.
        if (eligible.Count == 0)
        {
            transaction.Rollback();
            return new TrainingDocumentsResult([], refused, states.Count(row => row.Value == TrainingState));
        }
        var positions = ReadDocumentPositions(transaction, batchId);
        // Documents keep their existing relative order. Ids without a position sort last because
        // of long.MaxValue.
        var sorted = eligible.OrderBy(id => positions.GetValueOrDefault(id, long.MaxValue)).ToList();
        // Into training, above the top of what is already there; back into the work,
        // after the last of it.
        var inTrainingFloor = training
            ? Math.Min(positions.Where(row => states.GetValueOrDefault(row.Key) == TrainingState).Select(row => row.Value).DefaultIfEmpty(0).Min(), 0) - sorted.Count
            : positions.Where(row => states.GetValueOrDefault(row.Key) != TrainingState).Select(row => row.Value).DefaultIfEmpty(-1).Max() + 1;
        // Example of new positions: moving two documents into training when existing training
        // positions are 3 and -2 gives Min(-2, 0) - 2 = -4, so they take -4 and -3. With no
        // training documents they take -2 and -1. Moving back after a highest non-training
        // position of 7 gives 8 and 9.
        using (var move = _connection.CreateCommand())
        {
            move.Transaction = transaction;
            // Compare-and-set, and the check proves itself: a document that stopped
            // standing where the scan above read it is no longer the state this
            // changes, so nothing moves by a blind write.
            move.CommandText = """
UPDATE batch_documents SET workflow_state = $to, position = $position
WHERE job_id = $jobId AND batch_id = $batchId AND document_id = $documentId AND workflow_state = $from;
""";
            move.Parameters.AddWithValue("$jobId", jobId);
            move.Parameters.AddWithValue("$batchId", batchId);
            move.Parameters.AddWithValue("$to", training ? TrainingState : "active");
            move.Parameters.AddWithValue("$from", from);
            // Both parameters are created once and their values reset for each row, so one command
            // serves every document.
            var positionParameter = move.Parameters.Add("$position", SqliteType.Integer);
            var documentParameter = move.Parameters.Add("$documentId", SqliteType.Text);
            for (var index = 0; index < sorted.Count; index++)
            {
                positionParameter.Value = inTrainingFloor + index;
                documentParameter.Value = sorted[index];
                // Exactly one row must change. Zero means the document left the from state after
                // the scan. The exception leaves the transaction uncommitted, so rows already
                // updated in this call do not stay moved.
                if (move.ExecuteNonQuery() != 1)
                    throw new InvalidDataException("The batch changed while its documents were being moved. Try again.");
            }
        }
        // Batch counts and the suggestion evidence revision are refreshed in the same transaction,
        // after the rows have moved.
        UpdateActiveBatchCounts(transaction, batchId);
        BumpSuggestionEvidenceRevision(transaction, jobId);
        if (!training)
        {
            // Taken back into the work, a document returns to its place in the
            // batch's reading order.
            var moved = eligible.ToHashSet(StringComparer.Ordinal);
            // The batch is read after the updates, so it reflects the new states.
            var movedBatch = ReadBatch(transaction, jobId, batchId!)
                ?? throw new InvalidDataException("The batch of a document taken out of training could not be read.");
            // restored starts with the moved documents in batch order. Each other document is
            // inserted before the first entry whose first page is greater. With a moved document
            // starting at page 5 and others at 2 and 9, the order becomes 2, 5, 9. An equal first
            // page goes after the existing entry.
            var restored = movedBatch.Documents.Where(document => moved.Contains(document.Id)).ToList();
            foreach (var document in movedBatch.Documents.Where(document => !moved.Contains(document.Id))
                .OrderBy(FirstPageNumber))
            {
                var first = FirstPageNumber(document);
                var index = restored.FindIndex(inTask => FirstPageNumber(inTask) > first);
                restored.Insert(index < 0 ? restored.Count : index, document);
            }
            SaveBatch(transaction, jobId, movedBatch with { Documents = restored }, null, null, null, false, null, false);
        }
        // The count comes from the pre-move snapshot plus or minus the moved documents, not a
        // re-read. With 3 in training and 2 moved in, the count is 5.
        var inTraining = states.Count(row => row.Value == TrainingState) + (training ? eligible.Count : -eligible.Count);
        transaction.Commit();
        // Logging comes after the commit, so only committed moves are logged.
        if (training)
            EngineLog.Write($"Training documents: {eligible.Count} kept for learning, out of the job's work, {refused.Count} refused; {inTraining} in training in the batch.");
        else
            EngineLog.Write($"Training documents: {eligible.Count} back in the job's work, {refused.Count} refused; {inTraining} in training in the batch.");
        return new TrainingDocumentsResult(eligible, refused, inTraining);
    }

    /// <summary>
    /// Paths are trimmed, given forward slashes and lower-cased with the invariant culture, so "
    /// C:\Scans\A.PDF" matches "c:/scans/a.pdf". Blank paths are ignored.
    /// </summary>
    private List<string> DocumentsFromFiles(SqliteTransaction transaction, string batchId, IReadOnlyList<string> sourcePaths)
    {
        static string Key(string path) => path.Trim().Replace('\\', '/').ToLowerInvariant();
        var wanted = sourcePaths.Where(path => !string.IsNullOrWhiteSpace(path)).Select(Key).ToHashSet(StringComparer.Ordinal);
        // A document answers to the picked files only when every one of its pages
        // came from one of them.
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT document_id, source_path FROM batch_pages WHERE batch_id = $batchId AND document_id IS NOT NULL;";
        command.Parameters.AddWithValue("$batchId", batchId);
        using var reader = command.ExecuteReader();
        var candidates = new Dictionary<string, bool>(StringComparer.Ordinal);
        while (reader.Read())
        {
            var documentId = reader.GetString(0);
            var matches = !reader.IsDBNull(1) && reader.GetString(1) is { Length: > 0 } path
                && wanted.Contains(Key(path));
            // Each document's flag starts at true and is ANDed per page. One page with a null,
            // empty or unpicked source clears it for good. Pages from a.pdf and b.pdf with only
            // a.pdf picked leave the flag false.
            candidates[documentId] = candidates.GetValueOrDefault(documentId, true) && matches;
        }
        // Only documents with at least one page appear in the result.
        return candidates.Where(row => row.Value).Select(row => row.Key).ToList();
    }

    /// <summary>
    /// Covers every document row for the batch id, without a job filter. If an id repeats, the last
    /// row read wins.
    /// </summary>
    private Dictionary<string, long> ReadDocumentPositions(SqliteTransaction transaction, string batchId)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT document_id, position FROM batch_documents WHERE batch_id = $batchId;";
        command.Parameters.AddWithValue("$batchId", batchId);
        using var reader = command.ExecuteReader();
        var positions = new Dictionary<string, long>(StringComparer.Ordinal);
        while (reader.Read()) positions[reader.GetString(0)] = reader.GetInt64(1);
        return positions;
    }

    /// <summary>
    /// Maps document ids to workflow states for one job and batch, compared ordinally. The map is
    /// empty when the batch has no rows.
    /// </summary>
    private Dictionary<string, string> ReadDocumentStates(SqliteTransaction transaction, string jobId, string batchId)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT document_id, workflow_state FROM batch_documents WHERE job_id = $jobId AND batch_id = $batchId;";
        command.Parameters.AddWithValue("$jobId", jobId);
        command.Parameters.AddWithValue("$batchId", batchId);
        using var reader = command.ExecuteReader();
        var states = new Dictionary<string, string>(StringComparer.Ordinal);
        while (reader.Read()) states[reader.GetString(0)] = reader.GetString(1);
        return states;
    }
}
