/*
 * Removes jobs, and whatever interrupted work left behind for jobs, from the SQLite store.
 * DeleteJob waits for the job's learning to stop and then calls DeleteJobRecords. DeleteJobRecords
 * runs its guards once without a transaction and again inside an immediate one, then queues every
 * work folder name, clears the job's rows from fixed table lists, writes a deleted_jobs tombstone
 * and removes the jobs row, all in one commit. The folder names it returns are cleaned up after
 * the commit. The remaining methods sweep up abandoned imports, queued folder cleanups, and the
 * field rules and layout reader folders of tombstoned jobs.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using ZaldaRen.SemanticReader;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Clears the owner columns of the database row for each completed work claim that belongs to
    /// this store's data root, inside the caller's transaction. A row is released only when process
    /// id, process start ticks and claim token all match. A row that another process instance or a
    /// newer claim has taken over is therefore left alone. Claims for other data roots are skipped
    /// and stay in the map.
    /// </summary>
    private void ReleaseCompletedJobWorkRootClaims(SqliteTransaction transaction)
    {
        // Iterates over a snapshot, because entries are removed from CompletedJobWorkClaims inside
        // the loop.
        foreach (var claim in CompletedJobWorkClaims.ToArray())
        {
            var value = claim.Value;
            // Data roots are compared without regard to case, so the same folder written in a
            // different case still counts as this store's root.
            if (!value.DataRoot.Equals(
                    _dataRoot,
                    StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            using (var command = _connection.CreateCommand())
            {
                command.Transaction = transaction;
                // COALESCE keeps the first released_at value, so releasing the same row again does
                // not move its timestamp.
                command.CommandText = """
                    UPDATE job_work_roots
                    SET owner_process_id=NULL,owner_process_started_utc_ticks=NULL,
                        owner_claim_token=NULL,released_at=COALESCE(released_at,$now)
                    WHERE root_name=$root AND job_id=$jobId
                      AND owner_process_id=$pid
                      AND owner_process_started_utc_ticks=$started
                      AND owner_claim_token=$token;
                    """;
                command.Parameters.AddWithValue("$root", value.RootName);
                command.Parameters.AddWithValue("$jobId", value.JobId);
                command.Parameters.AddWithValue("$pid", WorkOwnerProcessId);
                command.Parameters.AddWithValue(
                    "$started",
                    WorkOwnerProcessStartedUtcTicks);
                command.Parameters.AddWithValue(
                    "$token",
                    value.ClaimToken);
                command.Parameters.AddWithValue(
                    "$now",
                    DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
                // One updated row means this process instance still owned the row. The completed
                // claim is dropped, and so is the owned claim, but only while it still carries the
                // same token, so a newer claim on the same key survives.
                if (command.ExecuteNonQuery() == 1)
                {
                    RemoveCompletedJobWorkClaim(claim.Key, value);
                    if (_ownedJobWorkClaims.TryGetValue(claim.Key, out var ownedClaim)
                        && ownedClaim.Equals(
                            value.ClaimToken,
                            StringComparison.Ordinal))
                    {
                        RemoveOwnedJobWorkClaim(claim.Key, value.ClaimToken);
                    }
                    continue;
                }
            }

            // Reached only when the update changed nothing. If no row still matches this owner and
            // token, there is nothing left to release and the completed claim is dropped from
            // memory. Otherwise the entry stays for a later pass.
            using var database = _connection.CreateCommand();
            database.Transaction = transaction;
            database.CommandText = """
                SELECT 1 FROM job_work_roots
                WHERE root_name=$root AND job_id=$jobId
                  AND owner_process_id=$pid
                  AND owner_process_started_utc_ticks=$started
                  AND owner_claim_token=$token;
                """;
            database.Parameters.AddWithValue("$root", value.RootName);
            database.Parameters.AddWithValue("$jobId", value.JobId);
            database.Parameters.AddWithValue("$pid", WorkOwnerProcessId);
            database.Parameters.AddWithValue(
                "$started",
                WorkOwnerProcessStartedUtcTicks);
            database.Parameters.AddWithValue(
                "$token",
                value.ClaimToken);
            if (database.ExecuteScalar() is null)
            {
                RemoveCompletedJobWorkClaim(claim.Key, value);
            }
        }
    }

    /// <summary>
    /// Delegates to OwnerProcessLiveness.IsAlive and passes the claim label through unchanged. The
    /// callers in this file pass "job-import".
    /// </summary>
    private static bool IsProcessInstanceAlive(
        int processId,
        long startedAtUtcTicks,
        string claim)
        => OwnerProcessLiveness.IsAlive(processId, startedAtUtcTicks, claim);

    /// <summary>
    /// Undoes job setup imports whose owning process instance is no longer alive. Candidates are
    /// gathered in a first read without a transaction. Each one is then rechecked and removed in
    /// its own immediate transaction, so a job whose import row changed, or whose owner is alive
    /// again, is left untouched.
    /// </summary>
    private void DiscardAbandonedJobImports()
    {
        var pending = new List<(string JobId, string Token, int ProcessId, long StartedTicks)>();
        using (var command = _connection.CreateCommand())
        {
            command.CommandText =
                """
                SELECT job_id,import_token,owner_process_id,owner_process_started_utc_ticks
                FROM job_imports;
                """;
            // The reader is fully drained and disposed before any transaction is started below.
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var candidate = (
                    reader.GetString(0),
                    reader.GetString(1),
                    reader.GetInt32(2),
                    reader.GetInt64(3));
                if (!IsProcessInstanceAlive(
                        candidate.Item3,
                        candidate.Item4,
                        "job-import"))
                {
                    pending.Add(candidate);
                }
            }
        }

        foreach (var candidate in pending)
        {
            // deferred: false starts an immediate transaction, which takes SQLite's write lock at
            // once, so the recheck and the deletes that follow see the same state.
            using var transaction = _connection.BeginTransaction(deferred: false);
            using (var verify = _connection.CreateCommand())
            {
                verify.Transaction = transaction;
                verify.CommandText =
                    """
                    SELECT owner_process_id,owner_process_started_utc_ticks
                    FROM job_imports
                    WHERE job_id=$jobId AND import_token=$token;
                    """;
                verify.Parameters.AddWithValue("$jobId", candidate.JobId);
                verify.Parameters.AddWithValue("$token", candidate.Token);
                using var reader = verify.ExecuteReader();
                // The import row is gone, so the import has already finished or been removed
                // elsewhere. The empty transaction is committed and nothing is deleted.
                if (!reader.Read())
                {
                    transaction.Commit();
                    continue;
                }
                var processId = reader.GetInt32(0);
                var startedTicks = reader.GetInt64(1);
                // A different process id or start tick means the import was claimed again, and a
                // live owner means it is still running. In both cases nothing is deleted for this
                // candidate.
                if (processId != candidate.ProcessId
                    || startedTicks != candidate.StartedTicks
                    || IsProcessInstanceAlive(processId, startedTicks, "job-import"))
                {
                    transaction.Commit();
                    continue;
                }
            }

            // Clears the rows that an import may have written for this job. The interpolated table
            // names come only from this fixed array.
            foreach (var table in new[]
                     {
                         "inherited_layout_field_maps",
                         "inherited_layout_table_maps",
                         "inherited_layout_numeric_table_maps",
                         "layout_line_item_description_maps",
                         "inherited_layouts",
                         "inherited_fast_reader_readings",
                         "inherited_reader_comparisons",
                         "inherited_confirmed_shapes",
                         "searched_rules",
                         "lookup_rules",
                         "data_tables"
                     })
            {
                using var command = _connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = $"DELETE FROM {table} WHERE job_id=$jobId;";
                command.Parameters.AddWithValue("$jobId", candidate.JobId);
                command.ExecuteNonQuery();
            }
            // ON CONFLICT DO NOTHING keeps the first deletion time when the job is already
            // tombstoned.
            using (var tombstone = _connection.CreateCommand())
            {
                tombstone.Transaction = transaction;
                tombstone.CommandText =
                    """
                    INSERT INTO deleted_jobs(job_id,deleted_at)
                    VALUES($jobId,$now)
                    ON CONFLICT(job_id) DO NOTHING;
                    """;
                tombstone.Parameters.AddWithValue("$jobId", candidate.JobId);
                tombstone.Parameters.AddWithValue(
                    "$now",
                    DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
                tombstone.ExecuteNonQuery();
            }
            using (var cleanup = _connection.CreateCommand())
            {
                cleanup.Transaction = transaction;
                // The jobs row is deleted only while the same import row still matches token,
                // process id and start ticks, checked again within this transaction.
                cleanup.CommandText =
                    """
                    DELETE FROM jobs
                    WHERE job_id=$jobId AND EXISTS (
                        SELECT 1 FROM job_imports importing
                        WHERE importing.job_id=jobs.job_id
                          AND importing.import_token=$token
                          AND importing.owner_process_id=$pid
                          AND importing.owner_process_started_utc_ticks=$started);
                    """;
                cleanup.Parameters.AddWithValue("$jobId", candidate.JobId);
                cleanup.Parameters.AddWithValue("$token", candidate.Token);
                cleanup.Parameters.AddWithValue("$pid", candidate.ProcessId);
                cleanup.Parameters.AddWithValue("$started", candidate.StartedTicks);
                // Any count other than one throws before Commit. Disposing the uncommitted
                // transaction then rolls back the table deletes and the tombstone above. The
                // exception also ends the loop, so later candidates wait for the next call.
                if (cleanup.ExecuteNonQuery() != 1)
                {
                    throw new InvalidOperationException(
                        "The abandoned job setup import changed before cleanup completed.");
                }
            }
            transaction.Commit();
        }
    }

    /// <summary>
    /// Deletes a job once its exact current name is confirmed. Learning must stop within one
    /// minute, or nothing is deleted. The steps after DeleteJobRecords run only when it returns
    /// without throwing: each returned work folder name is cleaned up, and the job's layout reader
    /// models, case route and readings are dropped.
    /// </summary>
    public void DeleteJob(string jobId, string confirmationName)
    {
        if (!_learning.StopAndWait(jobId, TimeSpan.FromMinutes(1)))
        {
            throw new InvalidOperationException(
                "Learning for this job did not stop, so the job was not deleted. Stop learning and try again.");
        }
        // Each returned name was also written to job_work_cleanup_queue in the same commit. If a
        // cleanup below fails while the entry stays queued, DrainJobWorkCleanupQueue can pick it
        // up again.
        var abandonedWorkRoots = DeleteJobRecords(jobId, confirmationName);
        _learnedLayoutsForStatus.Remove(jobId);
        foreach (var batchId in abandonedWorkRoots)
        {
            TryCompleteJobWorkCleanup(batchId);
        }

        // The boolean result is ignored, because failures are already logged.
        // DrainDeletedJobLayoutReaderModels later revisits folders of tombstoned jobs.
        TryRemoveDeletedJobLayoutReaderModels(jobId);
        ForgetCaseRoute(jobId);
        ForgetJobReadings(jobId);
    }

    /// <summary>
    /// Returns normally only when no export of the job is in flight, and otherwise always throws.
    /// An export counts as in flight when its state is not exported, purged or canceled, when it
    /// has a legacy cleanup entry, when it has a staging-cleanup maintenance entry, or when a
    /// retention-purge entry holds a lease that has not expired. Pass null as the transaction to
    /// check outside one.
    /// </summary>
    private void ThrowIfJobExportsInFlight(
        SqliteTransaction transaction,
        string jobId)
    {
        long inFlight;
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText =
                """
                SELECT COUNT(*) FROM document_exports
                WHERE job_id = $jobId AND (
                    state NOT IN ('exported', 'purged', 'canceled')
                    OR EXISTS(
                        SELECT 1 FROM export_cleanup_queue legacy_cleanup
                        WHERE legacy_cleanup.export_id=document_exports.export_id)
                    OR EXISTS(
                        SELECT 1 FROM export_maintenance_queue maintenance
                        WHERE maintenance.export_id = document_exports.export_id
                          AND (
                              maintenance.kind='staging-cleanup'
                              OR (maintenance.kind='retention-purge'
                                  AND maintenance.lease_token IS NOT NULL
                                  AND maintenance.lease_expires_at > $maintenanceNow)))
                );
                """;
            command.Parameters.AddWithValue("$jobId", jobId);
            // The current UTC time in round-trip format is compared as text with lease_expires_at,
            // so an expired retention-purge lease no longer blocks deletion.
            command.Parameters.AddWithValue(
                "$maintenanceNow",
                DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
            // A null scalar is treated as zero, and a zero count returns at once without running
            // the second query.
            if ((long)(command.ExecuteScalar() ?? 0L) == 0L) return;
        }
        // The second query repeats the in-flight count without the leased retention-purge
        // condition. It also counts exported exports that still hold a local package. This tells
        // apart the case where only backup removal is still holding the job.
        long retainedCleanup;
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText =
                """
                SELECT
                    (SELECT COUNT(*) FROM document_exports
                     WHERE job_id = $jobId AND (
                         state NOT IN ('exported', 'purged', 'canceled')
                         OR EXISTS(
                             SELECT 1 FROM export_cleanup_queue legacy_cleanup
                             WHERE legacy_cleanup.export_id=document_exports.export_id)
                         OR EXISTS(
                             SELECT 1 FROM export_maintenance_queue maintenance
                             WHERE maintenance.export_id = document_exports.export_id
                               AND maintenance.kind='staging-cleanup'))),
                    (SELECT COUNT(*) FROM document_exports
                     WHERE job_id=$jobId AND state='exported' AND local_package_path IS NOT NULL);
                """;
            command.Parameters.AddWithValue("$jobId", jobId);
            using var reader = command.ExecuteReader();
            // The result of Read is not checked, because a SELECT made only of scalar subqueries
            // always yields exactly one row.
            reader.Read();
            inFlight = reader.GetInt64(0);
            retainedCleanup = reader.GetInt64(1);
        }
        // Example: one exported export with a local package path and a leased retention purge
        // gives inFlight 0 and retainedCleanup 1, so the caller gets
        // JobBackupCopiesBeingRemovedException with count 1. An export in any other state gives
        // inFlight 1 and the general message below.
        if (inFlight == 0 && retainedCleanup > 0)
        {
            throw new JobBackupCopiesBeingRemovedException(
                (int)retainedCleanup,
                $"{EngineText.ProductName} is removing this job's backup copies " +
                $"({retainedCleanup} left). Keep it open and try again in a moment.");
        }
        throw new InvalidOperationException(
            "This job still has an export being delivered, reconciled, or cleaned up. Let it finish before deleting the job.");
    }

    /// <summary>
    /// Does the database side of deletion and returns every work folder name it queued for cleanup.
    /// The guards run first without a transaction, so blockers are reported without holding the
    /// write lock. They run again inside an immediate transaction, because imports, page work,
    /// exports or a rename can start between the two passes. Any throw after the transaction begins
    /// disposes it uncommitted, so no row is deleted.
    /// </summary>
    private IReadOnlyList<string> DeleteJobRecords(string jobId, string confirmationName)
    {
        using var guard = Enter("DeleteJobRecords");
        using var phases = GatePhases.Begin(this, "delete-job-records");
        if (string.IsNullOrWhiteSpace(jobId)) throw new InvalidDataException("A job identity is required.");
        // The importing check is skipped for a job listed in _activeJobImports, so only imports
        // not listed there block deletion.
        if (!_activeJobImports.Contains(jobId) && IsImportingJob(null, jobId))
        {
            throw new InvalidOperationException("That job setup is still being imported and cannot be deleted yet.");
        }
        // Called with null here and again with the transaction below, so each active work-root
        // count that follows is taken after this call.
        ReleaseStaleJobWorkRootClaims(null);
        using (var verify = _connection.CreateCommand())
        {
            verify.CommandText = "SELECT name FROM jobs WHERE job_id = $jobId;";
            verify.Parameters.AddWithValue("$jobId", jobId);
            // The name is compared ordinally, so it must match character for character, including
            // case.
            var name = verify.ExecuteScalar() as string ?? throw new InvalidDataException("That job no longer exists.");
            if (!name.Equals(confirmationName, StringComparison.Ordinal))
            {
                throw new InvalidDataException("The confirmation must exactly match the job name.");
            }
        }
        ThrowIfJobExportsInFlight(null, jobId);
        using (var command = _connection.CreateCommand())
        {
            command.CommandText =
                """
                SELECT COUNT(*) FROM content_central_pending_proposals
                WHERE job_id=$jobId AND apply_idempotency_key IS NOT NULL;
                """;
            command.Parameters.AddWithValue("$jobId", jobId);
            // Any pending proposal for the job that carries an apply idempotency key blocks
            // deletion.
            if ((long)(command.ExecuteScalar() ?? 0L) > 0)
            {
                throw new InvalidOperationException(
                    "This job still has an accepted Content Central setup. Continue or safely dismiss it before deleting the job.");
            }
        }

        using (var active = _connection.CreateCommand())
        {
            active.CommandText =
                """
                SELECT COUNT(*) FROM job_work_roots
                WHERE job_id=$jobId AND owner_process_id IS NOT NULL;
                """;
            active.Parameters.AddWithValue("$jobId", jobId);
            // A non-null owner_process_id marks a work root that is still claimed, and any such
            // root blocks deletion.
            if ((long)(active.ExecuteScalar() ?? 0L) > 0)
            {
                throw new InvalidOperationException(
                    "This job is still preparing or reading pages. Let that work finish before deleting the job.");
            }
        }

        GatePhases.MarkCurrent("guards");
        // A non-zero count stops deletion with JobBackupCopiesBeingRemovedException. A count of 1
        // uses singular wording, and 3 gives "removing this job's 3 backup copies".
        var queuedRetained = QueueRetainedExportsForJobDeletion(jobId, confirmationName);
        GatePhases.MarkCurrent("queue-retained");
        if (queuedRetained > 0)
        {
            throw new JobBackupCopiesBeingRemovedException(
                queuedRetained,
                queuedRetained == 1
                    ? EngineText.ProductName +
                      " is removing this job's backup copy. Keep it open and try again in a moment."
                    : $"{EngineText.ProductName} is removing this job's {queuedRetained} backup copies. " +
                      "Keep it open and try again in a moment.");
        }
        // Test hook invoked between the two guard passes; it is skipped when null.
        BeforeDeleteJobFinalChecksForTests?.Invoke(jobId);

        // Immediate transaction: the write lock is held from here on, so nothing can change
        // between the rechecks and the deletes.
        using var transaction = _connection.BeginTransaction(deferred: false);
        GatePhases.MarkCurrent("begin-transaction");
        // Repeated inside the transaction before the same guards run again under the write lock.
        ReleaseStaleJobWorkRootClaims(transaction);
        if (!_activeJobImports.Contains(jobId) && IsImportingJob(transaction, jobId))
        {
            throw new InvalidOperationException(
                "That job setup began importing while deletion was being prepared.");
        }
        using (var verify = _connection.CreateCommand())
        {
            verify.Transaction = transaction;
            verify.CommandText = "SELECT name FROM jobs WHERE job_id = $jobId;";
            verify.Parameters.AddWithValue("$jobId", jobId);
            var name = verify.ExecuteScalar() as string
                ?? throw new InvalidDataException("That job no longer exists.");
            // A mismatch here means the job was renamed after the first check, which gets its own
            // message.
            if (!name.Equals(confirmationName, StringComparison.Ordinal))
            {
                throw new InvalidDataException("The job name changed after deletion began. Confirm its current name and try again.");
            }
        }
        // The export check runs again inside the transaction, and a throw here disposes the
        // transaction without committing.
        ThrowIfJobExportsInFlight(transaction, jobId);
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText =
                """
                SELECT COUNT(*) FROM content_central_pending_proposals
                WHERE job_id=$jobId AND apply_idempotency_key IS NOT NULL;
                """;
            command.Parameters.AddWithValue("$jobId", jobId);
            if ((long)(command.ExecuteScalar() ?? 0L) > 0)
            {
                throw new InvalidOperationException(
                    "This job still has an accepted Content Central setup. Continue or safely resolve it before deleting the job.");
            }
        }

        using (var active = _connection.CreateCommand())
        {
            active.Transaction = transaction;
            active.CommandText =
                """
                SELECT COUNT(*) FROM job_work_roots
                WHERE job_id=$jobId AND owner_process_id IS NOT NULL;
                """;
            active.Parameters.AddWithValue("$jobId", jobId);
            if ((long)(active.ExecuteScalar() ?? 0L) > 0)
            {
                throw new InvalidOperationException(
                    "Page processing began while this job was being deleted. Let it finish and try again.");
            }
        }

        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText =
                """
                SELECT COUNT(*) FROM document_exports
                WHERE job_id=$jobId AND state='exported' AND local_package_path IS NOT NULL;
                """;
            command.Parameters.AddWithValue("$jobId", jobId);
            // Exported exports that still have a local package pass ThrowIfJobExportsInFlight when
            // no lease covers them. This separate count stops deletion if any exist at this point.
            if ((long)(command.ExecuteScalar() ?? 0L) > 0)
            {
                throw new InvalidOperationException(
                    "Another export completed while this job was being deleted. Try deleting the job again.");
            }
        }
        GatePhases.MarkCurrent("final-guards");

        // Case-insensitive set, so a folder name found through a batch row, a work-root row and a
        // preview path is queued only once. For example, "B1" and "b1" collapse into one entry.
        var batchIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "SELECT batch_id FROM batches WHERE job_id = $jobId;";
            command.Parameters.AddWithValue("$jobId", jobId);
            using var reader = command.ExecuteReader();
            while (reader.Read()) batchIds.Add(reader.GetString(0));
        }

        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText =
                "SELECT root_name FROM job_work_roots WHERE job_id=$jobId;";
            command.Parameters.AddWithValue("$jobId", jobId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var root = reader.GetString(0);
                // Each registered root name is passed to ValidateJobWorkRootName before it is
                // added.
                ValidateJobWorkRootName(root);
                batchIds.Add(root);
            }
        }

        // Jobs without a registered root are covered through the work folders
        // named by their page previews.
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText =
                """
                SELECT pages.preview_path
                FROM batch_pages AS pages
                JOIN batches ON batches.batch_id=pages.batch_id
                WHERE batches.job_id=$jobId;
                """;
            command.Parameters.AddWithValue("$jobId", jobId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Preview paths that TryJobWorkRootName maps to null are skipped.
                var root = TryJobWorkRootName(reader.GetString(0));
                if (root is not null) batchIds.Add(root);
            }
        }
        GatePhases.MarkCurrent("preview-paths");
        GatePhases.NoteCurrent("work_roots", batchIds.Count);

        // Remove cache entries for every batch being deleted before the batch
        // rows are removed.
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText =
                """
                DELETE FROM page_ink_cache
                WHERE preview_path IN (
                    SELECT pages.preview_path
                    FROM batch_pages AS pages
                    JOIN batches ON batches.batch_id=pages.batch_id
                    WHERE batches.job_id=$jobId);
                """;
            command.Parameters.AddWithValue("$jobId", jobId);
            command.ExecuteNonQuery();
        }

        GatePhases.MarkCurrent("page-ink-cache");
        foreach (var batchId in batchIds)
        {
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            // A name that is already queued is pointed at this job with a fresh time and a cleared
            // error. attempt_count is not reset, so a name that has been retried before still
            // sorts after names with fewer attempts in DrainJobWorkCleanupQueue.
            command.CommandText =
                """
                INSERT INTO job_work_cleanup_queue(
                    batch_id,job_id,queued_at,attempt_count,last_error)
                VALUES($batchId,$jobId,$at,0,NULL)
                ON CONFLICT(batch_id) DO UPDATE SET
                    job_id=excluded.job_id,queued_at=excluded.queued_at,last_error=NULL;
                """;
            command.Parameters.AddWithValue("$batchId", batchId);
            command.Parameters.AddWithValue("$jobId", jobId);
            // The "O" round-trip format gives the same text under every culture.
            command.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O"));
            command.ExecuteNonQuery();
        }
        GatePhases.MarkCurrent("queue-work-cleanup");

        // Each table listed here, plus each name from LegacyCloudTablesDeletedWithJob, is cleared
        // by job_id. The interpolated names come from this list and not from any argument.
        var deletionTables = new[]
        {
            "page_search",
            "page_search_rowids",
            "page_search_mapped_batches",
            "wave_journal",
            "acquisition_sources",
            "acquisition_commits",
            "acquisition_wave_holds",
            "correction_events",
            "boundary_observations",
            "learning_retired_pages",
            "boundary_lesson_regroupings",
            "document_type_observations",
            "field_value_observations",
            "table_prediction_observations",
            "batches",
            "lookup_rules",
            "data_tables",
            "layout_index_cache",
            "layout_index_layouts",
            "layout_index_members",
            "layout_index_ink",
            "layout_learning_state",
            "searched_rules",
            "scalar_recipe_uses",
            "scalar_recipe_attempts",
            "scalar_recipe_lessons",
            "layout_field_maps",
            "layout_table_maps",
            "layout_numeric_table_maps",
            "layout_line_item_description_maps",
            "inherited_layouts",
            "inherited_layout_field_maps",
            "inherited_layout_table_maps",
            "inherited_layout_numeric_table_maps",
            "inherited_fast_reader_readings",
            "inherited_reader_comparisons",
            "inherited_confirmed_shapes",
            "held_work_releases",
            "review_rule_change_holds"
        }.Concat(LegacyCloudTablesDeletedWithJob());
        foreach (var table in deletionTables)
        {
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = $"DELETE FROM {table} WHERE job_id = $jobId;";
            command.Parameters.AddWithValue("$jobId", jobId);
            command.ExecuteNonQuery();
            GatePhases.MarkCurrent("delete-" + table);
        }

        // The tombstone is written in the same transaction that removes the jobs row.
        // DiscardDeletedJobsFieldRules and DrainDeletedJobLayoutReaderModels look for exactly this
        // pair: a deleted_jobs row with no jobs row.
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText =
                """
                INSERT INTO deleted_jobs(job_id,deleted_at)
                VALUES ($jobId,$deletedAt)
                ON CONFLICT(job_id) DO NOTHING;
                """;
            command.Parameters.AddWithValue("$jobId", jobId);
            command.Parameters.AddWithValue("$deletedAt", DateTimeOffset.UtcNow.ToString("O"));
            command.ExecuteNonQuery();
        }

        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "DELETE FROM jobs WHERE job_id = $jobId;";
            command.Parameters.AddWithValue("$jobId", jobId);
            // Zero rows means the job disappeared despite the checks. Throwing here rolls back
            // every delete and insert above.
            if (command.ExecuteNonQuery() != 1) throw new InvalidDataException("That job no longer exists.");
        }
        GatePhases.MarkCurrent("delete-jobs");

        // Runs inside the same transaction, so it commits or rolls back together with the deletes.
        DiscardDeletedJobStartupRepairs(transaction, jobId);
        GatePhases.MarkCurrent("startup-repairs");
        transaction.Commit();
        GatePhases.MarkCurrent("commit");
        // Returns a list copied from the set. Its order is not defined.
        return batchIds.ToList();
    }

    /// <summary>
    /// Retries every queued work folder cleanup, fewest attempts first and oldest first among
    /// equals. All names are read and the reader is closed before any cleanup runs.
    /// </summary>
    private void DrainJobWorkCleanupQueue()
    {
        var pending = new List<string>();
        using (var command = _connection.CreateCommand())
        {
            command.CommandText =
                """
                SELECT batch_id FROM job_work_cleanup_queue
                ORDER BY attempt_count,queued_at;
                """;
            using var reader = command.ExecuteReader();
            while (reader.Read()) pending.Add(reader.GetString(0));
        }

        foreach (var batchId in pending) TryCompleteJobWorkCleanup(batchId);
    }

    /// <summary>
    /// Deletes field rules whose job id has a tombstone but no jobs row. Rules of a tombstoned id
    /// that still has a jobs row are kept. Only a positive count is logged.
    /// </summary>
    private void DiscardDeletedJobsFieldRules()
    {
        using var command = _connection.CreateCommand();
        command.CommandText =
            """
            DELETE FROM searched_rules
            WHERE EXISTS(SELECT 1 FROM deleted_jobs WHERE deleted_jobs.job_id=searched_rules.job_id)
              AND NOT EXISTS(SELECT 1 FROM jobs WHERE jobs.job_id=searched_rules.job_id);
            """;
        var removed = command.ExecuteNonQuery();
        if (removed > 0)
        {
            EngineLog.Write($"Store removed {removed} field rule(s) left behind by deleted jobs");
        }
    }

    /// <summary>
    /// Walks the per-job folders under learning/layout-reader and removes each one named after a
    /// tombstoned job that has no jobs row. TryRemoveDeletedJobLayoutReaderModels catches its own
    /// failures, so only an enumeration or query error stops the walk. That error is logged, and
    /// the remaining folders wait for the next call.
    /// </summary>
    private void DrainDeletedJobLayoutReaderModels()
    {
        try
        {
            var root = Path.Combine(_dataRoot, "learning", "layout-reader");
            if (!Directory.Exists(root)) return;
            foreach (var directory in Directory.GetDirectories(root))
            {
                var jobId = Path.GetFileName(directory);
                using var command = _connection.CreateCommand();
                command.CommandText =
                    """
                    SELECT EXISTS(SELECT 1 FROM deleted_jobs WHERE job_id=$jobId)
                       AND NOT EXISTS(SELECT 1 FROM jobs WHERE job_id=$jobId);
                    """;
                command.Parameters.AddWithValue("$jobId", jobId);
                // Convert.ToInt64 turns the SQLite integer result into a long. Zero means the job
                // still exists or was never tombstoned, so its folder is kept.
                if (Convert.ToInt64(command.ExecuteScalar() ?? 0L) == 0) continue;
                TryRemoveDeletedJobLayoutReaderModels(jobId);
            }
        }
        catch (Exception expected) when (expected is not OutOfMemoryException)
        {
            EngineFailureLog.Handled(EngineFailureSite.LayoutReaderModelCleanup, expected);
        }
    }

    /// <summary>
    /// Deletes one job's layout reader model folder. It returns true when the folder is gone or
    /// never existed, and false after a failure, which is logged. The resolved folder must lie
    /// strictly inside learning/layout-reader. For example, root\learning\layout-reader\job1
    /// passes, while a path that resolves to root\learning\other throws and returns false.
    /// </summary>
    private bool TryRemoveDeletedJobLayoutReaderModels(string jobId)
    {
        try
        {
            var root = Path.GetFullPath(Path.Combine(_dataRoot, "learning", "layout-reader"))
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var directory = Path.GetFullPath(LayoutReaderModelsRoot(jobId));
            if (!directory.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    "A deleted job's layout reader folder resolved outside ZaldaRen storage.");
            }
            if (!Directory.Exists(directory)) return true;

            // RejectReparseTree is called on the folder before Directory.Delete removes it
            // together with all its contents.
            RejectReparseTree(directory);
            Directory.Delete(directory, recursive: true);
            return true;
        }
        catch (Exception expected) when (expected is not OutOfMemoryException)
        {
            EngineFailureLog.Handled(EngineFailureSite.LayoutReaderModelCleanup, expected);
            return false;
        }
    }
}
