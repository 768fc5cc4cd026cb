/*
 * Keeps the export maintenance queue in SQLite, joined to document_exports, with two kinds of
 * work: staging-cleanup and retention-purge, at most one row per kind and export given the ON
 * CONFLICT(kind,export_id) inserts. A worker holding a lease token reads, extends, completes,
 * releases, fails or quarantines a row, and each of those statements matches work id, token, an
 * unexpired lease and no quarantine, so a lost lease yields null or false rather than an error. A
 * second set of methods works on unleased staging-cleanup rows by export id. Legacy
 * export_cleanup_queue rows are moved in under one transaction. The Enqueue and Prune methods run
 * inside the caller's transaction.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using SkiaSharp;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Returns null when no row has this work id and token with a lease still in the future and no
    /// quarantine. Otherwise it checks the joined export against the queue row and throws
    /// InvalidDataException on any mismatch. The export id inside the snapshot must equal the
    /// queue's. The stored root must equal the root derived from the snapshot. Staging cleanup
    /// needs a terminal export state. A retention purge needs the exported state, a purge time
    /// equal to the due time, and a package path equal to the one located from the snapshot.
    /// </summary>
    public ExportMaintenanceWorkItem? GetClaimedExportMaintenance(
        string workId,
        string leaseToken,
        DateTimeOffset now)
    {
        ValidateMaintenanceWorkId(workId);
        ValidateMaintenanceLeaseToken(leaseToken);
        using var __ = Enter("GetClaimedExportMaintenance");
        // Every time this file writes uses round-trip "O" text in UTC, so each one ends in +00:00
        // and has the same width. That lets the SQL compare those times as plain strings.
        var nowUtc = now.ToUniversalTime();
        using var command = _connection.CreateCommand();
        command.CommandText =
            """
            SELECT queued.kind,queued.export_id,queued.root_path,queued.due_at,
                   queued.attempt_count,queued.lease_expires_at,
                   exports.snapshot_json,exports.state,exports.local_package_path,
                   exports.purge_eligible_at,exports.artifacts_json
            FROM export_maintenance_queue queued
            JOIN document_exports exports ON exports.export_id=queued.export_id
            WHERE queued.work_id=$workId AND queued.lease_token=$leaseToken
              AND queued.lease_expires_at > $now AND queued.quarantined_at IS NULL
            LIMIT 1;
            """;
        command.Parameters.AddWithValue("$workId", workId);
        command.Parameters.AddWithValue("$leaseToken", leaseToken);
        command.Parameters.AddWithValue("$now", nowUtc.ToString("O"));
        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            return null;
        }
        var kind = reader.GetString(0);
        var exportId = reader.GetString(1);
        var rootPath = reader.GetString(2);
        // Unparseable stored times are handed to ParseMaintenanceTime along with a label naming
        // the field.
        var dueAt = ParseMaintenanceTime(reader.GetString(3), "due time");
        var attemptCount = reader.GetInt32(4);
        var leaseExpiry = ParseMaintenanceTime(reader.GetString(5), "lease expiry");
        var snapshot = JsonSerializer.Deserialize<ExportSnapshot>(
                reader.GetString(6), _json)
            ?? throw new InvalidDataException("The claimed export maintenance snapshot is unreadable.");
        var state = reader.GetString(7);
        // Only retention purges need a package path, and purge_eligible_at may also be NULL, so
        // both are read as nullable.
        var packagePath = reader.IsDBNull(8) ? null : reader.GetString(8);
        var retentionDue = reader.IsDBNull(9)
            ? (DateTimeOffset?)null
            : ParseMaintenanceTime(reader.GetString(9), "retention due time");
        var artifacts = JsonSerializer.Deserialize<IReadOnlyList<ExportArtifact>>(
                reader.GetString(10), _json)
            ?? throw new InvalidDataException("The claimed export maintenance artifacts are unreadable.");
        // Kind and export id are checked only after the row is read, so a malformed row throws
        // here before the root or state checks run.
        ValidateMaintenanceKind(kind);
        ValidateMaintenanceExportId(exportId);
        if (!snapshot.ExportId.Equals(exportId, StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "The claimed export maintenance identity does not match its immutable snapshot.");
        }
        // The root is derived again from the immutable snapshot. Both paths are canonicalised
        // before an ordinal, case-insensitive comparison, so a difference in letter case alone
        // does not fail the claim.
        var expectedRoot = ExpectedMaintenanceRoot(kind, snapshot);
        var normalizedRoot = CanonicalMaintenancePath(rootPath, "queue root");
        if (!normalizedRoot.Equals(expectedRoot,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                "The claimed export maintenance root does not match its immutable snapshot.");
        }
        if (kind == "staging-cleanup")
        {
            if (state is not ("exported" or "canceled" or "purged"))
            {
                throw new InvalidDataException(
                    "The claimed staging cleanup no longer belongs to a terminal export.");
            }
        }
        else
        {
            // retentionDue is nullable, so a NULL purge_eligible_at never equals dueAt and fails
            // the claim. A purge time moved away from the queued due time, even by one tick, fails
            // it too.
            if (state != "exported" || retentionDue != dueAt)
            {
                throw new InvalidDataException(
                    "The claimed retained package is not due in the exact exported state.");
            }
            if (string.IsNullOrWhiteSpace(packagePath))
            {
                throw new InvalidDataException(
                    "The claimed retained package has no durable path.");
            }
            var normalizedPackage = CanonicalMaintenancePath(
                packagePath, "retained package");
            // The expected package location comes from
            // FileSystemExportAdapter.RetainedPackageLocator, using the snapshot and the root. A
            // path stored in the row that points anywhere else is rejected.
            var frozenPackage = CanonicalMaintenancePath(
                FileSystemExportAdapter.RetainedPackageLocator(snapshot, expectedRoot),
                "frozen retained package");
            if (!normalizedPackage.Equals(
                    frozenPackage, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    "The claimed retained package does not match its frozen document identity.");
            }
            // The canonical package path is the one returned. For staging cleanup the path is
            // returned as read and may be null.
            packagePath = normalizedPackage;
        }
        // Artifact sizes are summed, and the total stops at long.MaxValue instead of wrapping. For
        // example, if plannedBytes is long.MaxValue - 10 and an artifact has 20 bytes, then 20 >
        // 10 and the total becomes long.MaxValue. Negative sizes are rejected first, so the
        // subtraction in the check cannot overflow.
        var plannedBytes = 0L;
        foreach (var artifact in artifacts)
        {
            if (artifact.Bytes < 0)
            {
                throw new InvalidDataException("A claimed export artifact has a negative size.");
            }
            plannedBytes = artifact.Bytes > long.MaxValue - plannedBytes
                ? long.MaxValue
                : plannedBytes + artifact.Bytes;
        }
        // The work item carries the canonical root, not the raw root_path text from the row.
        return new ExportMaintenanceWorkItem(
            new ExportMaintenanceClaim(
                workId, kind, exportId, leaseToken, attemptCount,
                plannedBytes, leaseExpiry),
            snapshot,
            state,
            normalizedRoot,
            packagePath,
            dueAt,
            artifacts);
    }

    /// <summary>
    /// Deletes the row only while the lease is live and the export has reached the state its kind
    /// needs: any terminal state for staging-cleanup, only purged for retention-purge. Returns true
    /// when exactly one row was deleted. False covers a wrong or expired token, a quarantined row,
    /// or an export not yet in that state; in that case the row stays queued.
    /// </summary>
    public bool CompleteExportMaintenance(
        string workId,
        string leaseToken,
        DateTimeOffset? now = null)
    {
        ValidateMaintenanceWorkId(workId);
        ValidateMaintenanceLeaseToken(leaseToken);
        using var __ = Enter("CompleteExportMaintenance");
        using var command = _connection.CreateCommand();
        command.CommandText = """
            DELETE FROM export_maintenance_queue
            WHERE work_id=$workId AND lease_token=$leaseToken
              AND lease_expires_at > $now AND quarantined_at IS NULL
              AND (
                  (kind='staging-cleanup' AND EXISTS(
                      SELECT 1 FROM document_exports exports
                      WHERE exports.export_id=export_maintenance_queue.export_id
                        AND exports.state IN ('exported','canceled','purged')))
                  OR
                  (kind='retention-purge' AND EXISTS(
                      SELECT 1 FROM document_exports exports
                      WHERE exports.export_id=export_maintenance_queue.export_id
                        AND exports.state='purged'))
              );
            """;
        command.Parameters.AddWithValue("$workId", workId);
        command.Parameters.AddWithValue("$leaseToken", leaseToken);
        command.Parameters.AddWithValue(
            "$now", (now ?? DateTimeOffset.UtcNow).ToUniversalTime().ToString("O"));
        return command.ExecuteNonQuery() == 1;
    }

    /// <summary>
    /// Both checks run in UTC. For example, with now at 10:00, a new expiry of 09:59 or 10:00 plus
    /// 25 hours throws before the database is touched.
    /// </summary>
    public bool ExtendExportMaintenanceLease(
        string workId,
        string leaseToken,
        DateTimeOffset currentNow,
        DateTimeOffset newExpiry)
    {
        ValidateMaintenanceWorkId(workId);
        ValidateMaintenanceLeaseToken(leaseToken);
        var now = currentNow.ToUniversalTime();
        var expiry = newExpiry.ToUniversalTime();
        // An extension must move the expiry forward and be at most 24 hours ahead of
        // now, as the message says.
        if (expiry <= now || expiry - now > TimeSpan.FromHours(24))
        {
            throw new ArgumentOutOfRangeException(
                nameof(newExpiry),
                "An export maintenance lease extension must be forward and no longer than 24 hours.");
        }
        using var __ = Enter("ExtendExportMaintenanceLease");
        using var command = _connection.CreateCommand();
        // In SQL the current expiry must still be in the future and strictly earlier than the new
        // one. A call that would shorten the lease, or keep it the same, updates nothing and
        // returns false.
        command.CommandText =
            """
            UPDATE export_maintenance_queue
            SET lease_expires_at=$newExpiry,updated_at=$now
            WHERE work_id=$workId AND lease_token=$leaseToken
              AND lease_expires_at > $now AND lease_expires_at < $newExpiry
              AND quarantined_at IS NULL;
            """;
        command.Parameters.AddWithValue("$workId", workId);
        command.Parameters.AddWithValue("$leaseToken", leaseToken);
        command.Parameters.AddWithValue("$now", now.ToString("O"));
        command.Parameters.AddWithValue("$newExpiry", expiry.ToString("O"));
        return command.ExecuteNonQuery() == 1;
    }

    /// <summary>
    /// Stores the sanitized error text and schedules the next attempt. nextAttemptAt is passed
    /// through unchanged, so a time earlier than now throws in the core method. This path does not
    /// change attempt_count.
    /// </summary>
    public bool FailExportMaintenance(
        string workId,
        string leaseToken,
        string error,
        DateTimeOffset nextAttemptAt,
        DateTimeOffset? now = null)
        => ReleaseExportMaintenanceCore(
            workId,
            leaseToken,
            nextAttemptAt,
            SanitizeMaintenanceError(error),
            now ?? DateTimeOffset.UtcNow);

    /// <summary>
    /// Clears the lease and stamps quarantined_at with fixed attention and error values. Every
    /// leased and unleased statement in this file filters on quarantined_at IS NULL, so a
    /// quarantined row is no longer claimed, listed, completed or retried here. The lease must
    /// still be live for this to return true.
    /// </summary>
    public bool QuarantineClaimedExportMaintenance(
        string workId,
        string leaseToken,
        DateTimeOffset? now = null)
    {
        ValidateMaintenanceWorkId(workId);
        ValidateMaintenanceLeaseToken(leaseToken);
        var timestamp = (now ?? DateTimeOffset.UtcNow).ToUniversalTime();
        using var __ = Enter("QuarantineClaimedExportMaintenance");
        using var command = _connection.CreateCommand();
        command.CommandText =
            """
            UPDATE export_maintenance_queue
            SET quarantined_at=$now,
                attention_code='invalid-export-maintenance-claim',
                last_error='InvalidDataException',
                lease_token=NULL,lease_expires_at=NULL,updated_at=$now
            WHERE work_id=$workId AND lease_token=$leaseToken
              AND lease_expires_at > $now AND quarantined_at IS NULL;
            """;
        command.Parameters.AddWithValue("$now", timestamp.ToString("O"));
        command.Parameters.AddWithValue("$workId", workId);
        command.Parameters.AddWithValue("$leaseToken", leaseToken);
        return command.ExecuteNonQuery() == 1;
    }

    /// <summary>
    /// If nextAttemptAt is omitted, the retry is due at once. The past-time clamp applies only when
    /// now is also omitted. For example, with the clock at 12:00 and nextAttemptAt at 11:50, the
    /// retry becomes 12:00. If the caller passes now, an earlier nextAttemptAt reaches the core
    /// method and throws.
    /// </summary>
    public bool ReleaseExportMaintenance(
        string workId,
        string leaseToken,
        DateTimeOffset? nextAttemptAt = null,
        DateTimeOffset? now = null)
    {
        var timestamp = (now ?? DateTimeOffset.UtcNow).ToUniversalTime();
        var nextAttempt = (nextAttemptAt ?? timestamp).ToUniversalTime();
        if (now is null && nextAttempt < timestamp)
        {
            nextAttempt = timestamp;
        }
        // A null error is written as SQL NULL, which clears any earlier last_error on the row.
        return ReleaseExportMaintenanceCore(
            workId, leaseToken, nextAttempt, error: null, timestamp);
    }

    /// <summary>
    /// Shared by release and failure. It checks the ids, rejects a next attempt earlier than now,
    /// and then drops the lease and writes the retry time and error in a single UPDATE. The update
    /// applies only while the caller's lease is still live.
    /// </summary>
    private bool ReleaseExportMaintenanceCore(
        string workId,
        string leaseToken,
        DateTimeOffset nextAttemptAt,
        string? error,
        DateTimeOffset now)
    {
        ValidateMaintenanceWorkId(workId);
        ValidateMaintenanceLeaseToken(leaseToken);
        var timestamp = now.ToUniversalTime();
        var nextAttempt = nextAttemptAt.ToUniversalTime();
        if (nextAttempt < timestamp)
        {
            throw new ArgumentOutOfRangeException(
                nameof(nextAttemptAt),
                "The next export maintenance attempt cannot precede its release.");
        }
        using var __ = Enter("ReleaseExportMaintenanceCore");
        using var command = _connection.CreateCommand();
        command.CommandText =
            """
            UPDATE export_maintenance_queue
            SET lease_token=NULL,lease_expires_at=NULL,next_attempt_at=$next,
                last_error=$error,updated_at=$now
            WHERE work_id=$workId AND lease_token=$leaseToken
              AND lease_expires_at > $now AND quarantined_at IS NULL;
            """;
        command.Parameters.AddWithValue("$next", nextAttempt.ToString("O"));
        // AddWithValue cannot take a null value, so DBNull.Value stands in for a missing error.
        command.Parameters.AddWithValue("$error", (object?)error ?? DBNull.Value);
        command.Parameters.AddWithValue("$now", timestamp.ToString("O"));
        command.Parameters.AddWithValue("$workId", workId);
        command.Parameters.AddWithValue("$leaseToken", leaseToken);
        return command.ExecuteNonQuery() == 1;
    }

    /// <summary>
    /// Lists snapshots for unleased, unquarantined staging-cleanup rows. The fewest attempts come
    /// first, then the earliest next attempt, then work id as a stable tie-break. next_attempt_at
    /// is used only for ordering and is not compared with the clock, so rows not yet due are listed
    /// too.
    /// </summary>
    public IReadOnlyList<ExportSnapshot> ListPendingExportCleanup(int limit = 100)
    {
        using var __ = Enter("ListPendingExportCleanup");
        using var command = _connection.CreateCommand();
        command.CommandText = """
            SELECT exports.snapshot_json
            FROM export_maintenance_queue queued
            JOIN document_exports exports ON exports.export_id=queued.export_id
            WHERE queued.kind='staging-cleanup' AND queued.lease_token IS NULL
              AND queued.quarantined_at IS NULL
            ORDER BY queued.attempt_count,queued.next_attempt_at,queued.work_id
            LIMIT $limit;
            """;
        // The limit is kept between 1 and 1000. For example, 0 becomes 1 and 5000 becomes 1000.
        command.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 1000));
        var results = new List<ExportSnapshot>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            results.Add(JsonSerializer.Deserialize<ExportSnapshot>(
                    reader.GetString(0), _json)
                ?? throw new InvalidDataException(
                    "A queued export cleanup snapshot is unreadable."));
        }
        return results;
    }

    /// <summary>
    /// Finds the unleased, unquarantined staging-cleanup row for one export. The snapshot is read
    /// through ExecuteScalar, so no row, or a non-text value, gives null. A row whose JSON
    /// deserializes to null throws instead.
    /// </summary>
    public ExportSnapshot? GetPendingExportCleanup(string exportId)
    {
        using var __ = Enter("GetPendingExportCleanup");
        using var command = _connection.CreateCommand();
        command.CommandText = """
            SELECT exports.snapshot_json
            FROM export_maintenance_queue queued
            JOIN document_exports exports ON exports.export_id=queued.export_id
            WHERE queued.kind='staging-cleanup' AND queued.export_id=$exportId
              AND queued.lease_token IS NULL AND queued.quarantined_at IS NULL
            LIMIT 1;
            """;
        command.Parameters.AddWithValue("$exportId", exportId);
        return command.ExecuteScalar() is string json
            ? JsonSerializer.Deserialize<ExportSnapshot>(json, _json)
                ?? throw new InvalidDataException(
                    "A queued export cleanup snapshot is unreadable.")
            : null;
    }

    /// <summary>
    /// Deletes only an unleased, unquarantined row for this export. A row currently leased by a
    /// worker is left in place, and the row count is not reported.
    /// </summary>
    public void CompleteExportCleanup(string exportId)
    {
        using var __ = Enter("CompleteExportCleanup");
        using var command = _connection.CreateCommand();
        command.CommandText = """
            DELETE FROM export_maintenance_queue
            WHERE kind='staging-cleanup' AND export_id=$exportId AND lease_token IS NULL
              AND quarantined_at IS NULL;
            """;
        command.Parameters.AddWithValue("$exportId", exportId);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Counts the failure and stores the sanitized error. The higher attempt_count moves the row
    /// later in ListPendingExportCleanup. next_attempt_at is set to the current time, so no retry
    /// delay is added.
    /// </summary>
    public void RecordExportCleanupFailure(string exportId, string error)
    {
        using var __ = Enter("RecordExportCleanupFailure");
        using var command = _connection.CreateCommand();
        command.CommandText = """
            UPDATE export_maintenance_queue
            SET attempt_count=attempt_count+1,last_error=$error,
                next_attempt_at=$now,updated_at=$now
            WHERE kind='staging-cleanup' AND export_id=$exportId AND lease_token IS NULL
              AND quarantined_at IS NULL;
            """;
        command.Parameters.AddWithValue("$exportId", exportId);
        command.Parameters.AddWithValue("$error", SanitizeMaintenanceError(error));
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Runs the migration in a transaction that is not deferred, so both inserts and the delete
    /// commit together. If an exception escapes before Commit, disposing the transaction rolls back
    /// all three statements.
    /// </summary>
    private void MigrateLegacyExportCleanupQueue(int limit)
    {
        using var transaction = _connection.BeginTransaction(deferred: false);
        MigrateLegacyExportCleanupQueue(transaction, Math.Clamp(limit, 1, 1000));

        transaction.Commit();
    }

    /// <summary>
    /// Moves up to limit malformed rows and up to limit valid rows per call, so as many as 2 ×
    /// limit rows, and returns how many were inserted. Legacy rows whose export is not in a
    /// terminal state, or has no document_exports row, are neither moved nor deleted.
    /// </summary>
    private int MigrateLegacyExportCleanupQueue(
        SqliteTransaction transaction,
        int limit)
    {
        var boundedLimit = Math.Clamp(limit, 1, 1000);
        var migrated = 0;
        using (var populate = _connection.CreateCommand())
        {
            populate.Transaction = transaction;
            // Malformed legacy rows are inserted already quarantined, with the default root,
            // attempt_count 0 and fixed error and attention values. A row counts as malformed for
            // invalid JSON, an attempt count that is not an integer or is outside 0 to 2147483646,
            // a snapshot differing from the export's, a wrong or missing exportId, or a root that
            // cannot be derived. The WHERE 1=1 before ON CONFLICT is there because SQLite's parser
            // needs a WHERE clause in an INSERT…SELECT that has an upsert.
            populate.CommandText = """
                INSERT INTO export_maintenance_queue(
                    work_id,kind,export_id,root_path,due_at,next_attempt_at,
                    attempt_count,lease_token,lease_expires_at,last_error,
                    quarantined_at,attention_code,created_at,updated_at)
                SELECT 'emw_' || lower(hex(randomblob(15))) || '01', 'staging-cleanup',
                       candidate.export_id,$defaultRoot,candidate.queued_at,candidate.queued_at,
                       0,NULL,NULL,'malformed-legacy-cleanup-row',
                       $now,'invalid-export-cleanup',candidate.queued_at,$now
                FROM (
                    SELECT legacy.export_id,legacy.queued_at,legacy.attempt_count
                    FROM export_cleanup_queue legacy
                    JOIN document_exports exports ON exports.export_id=legacy.export_id
                    WHERE exports.state IN ('exported','canceled','purged')
                      AND NOT EXISTS(
                          SELECT 1 FROM export_maintenance_queue queued
                          WHERE queued.kind='staging-cleanup'
                            AND queued.export_id=legacy.export_id)
                      AND (
                          NOT json_valid(legacy.snapshot_json)
                          OR typeof(legacy.attempt_count)<>'integer'
                          OR legacy.attempt_count<0
                          OR legacy.attempt_count>=2147483647
                          OR exports.snapshot_json<>legacy.snapshot_json
                          OR CASE WHEN json_valid(legacy.snapshot_json)
                              THEN COALESCE(json_extract(
                                  legacy.snapshot_json,'$.exportId'),'')
                              ELSE '' END<>legacy.export_id
                          OR CASE WHEN json_valid(legacy.snapshot_json) THEN
                              CASE
                                  WHEN json_extract(legacy.snapshot_json,'$.destination.kind')='content-central'
                                  THEN COALESCE(NULLIF(json_extract(legacy.snapshot_json,'$.localStoreRoot'),''),$defaultRoot)
                                  ELSE NULLIF(json_extract(legacy.snapshot_json,'$.destinationRoot'),'')
                              END
                              ELSE NULL END IS NULL)
                    ORDER BY legacy.queued_at,legacy.export_id
                    LIMIT $limit
                ) candidate
                WHERE 1=1
                ON CONFLICT(kind,export_id) DO NOTHING;
                """;
            populate.Parameters.AddWithValue(
                "$defaultRoot", DefaultExportedStoreRoot());
            populate.Parameters.AddWithValue(
                "$now", DateTimeOffset.UtcNow.ToString("O"));
            populate.Parameters.AddWithValue("$limit", boundedLimit);
            // Rows skipped by ON CONFLICT DO NOTHING are not counted by ExecuteNonQuery.
            migrated += populate.ExecuteNonQuery();
        }
        using var populateValid = _connection.CreateCommand();
        populateValid.Transaction = transaction;
        // Valid rows keep their attempt count and last error, and use queued_at as both due and
        // next-attempt time. The root uses the same rule as the malformed check: a content-central
        // destination takes localStoreRoot, or the default root when that is blank. Any other
        // destination takes a non-blank destinationRoot.
        populateValid.CommandText = """
            INSERT INTO export_maintenance_queue(
                work_id,kind,export_id,root_path,due_at,next_attempt_at,
                attempt_count,lease_token,lease_expires_at,last_error,created_at,updated_at)
            SELECT 'emw_' || lower(hex(randomblob(15))) || '01', 'staging-cleanup',
                   candidate.export_id,
                   CASE
                       WHEN json_extract(candidate.snapshot_json,'$.destination.kind')='content-central'
                       THEN COALESCE(NULLIF(json_extract(candidate.snapshot_json,'$.localStoreRoot'),''),$defaultRoot)
                       ELSE NULLIF(json_extract(candidate.snapshot_json,'$.destinationRoot'),'')
                   END,
                   candidate.queued_at,candidate.queued_at,candidate.attempt_count,
                   NULL,NULL,candidate.last_error,candidate.queued_at,$now
            FROM (
                SELECT legacy.export_id,legacy.snapshot_json,legacy.queued_at,
                       legacy.attempt_count,legacy.last_error
                FROM export_cleanup_queue legacy
                JOIN document_exports exports ON exports.export_id=legacy.export_id
                WHERE exports.state IN ('exported','canceled','purged')
                  AND exports.snapshot_json=legacy.snapshot_json
                  AND typeof(legacy.attempt_count)='integer'
                  AND legacy.attempt_count>=0
                  AND legacy.attempt_count<2147483647
                  AND json_valid(legacy.snapshot_json)
                  AND json_extract(legacy.snapshot_json,'$.exportId')=legacy.export_id
                  AND CASE
                          WHEN json_extract(legacy.snapshot_json,'$.destination.kind')='content-central'
                          THEN COALESCE(NULLIF(json_extract(legacy.snapshot_json,'$.localStoreRoot'),''),$defaultRoot)
                          ELSE NULLIF(json_extract(legacy.snapshot_json,'$.destinationRoot'),'')
                      END IS NOT NULL
                  AND NOT EXISTS(
                      SELECT 1 FROM export_maintenance_queue queued
                      WHERE queued.kind='staging-cleanup'
                        AND queued.export_id=legacy.export_id)
                ORDER BY legacy.queued_at,legacy.export_id
                LIMIT $limit
            ) candidate
            WHERE 1=1
            ON CONFLICT(kind,export_id) DO NOTHING;
            """;
        populateValid.Parameters.AddWithValue(
            "$defaultRoot", DefaultExportedStoreRoot());
        populateValid.Parameters.AddWithValue(
            "$now", DateTimeOffset.UtcNow.ToString("O"));
        populateValid.Parameters.AddWithValue("$limit", boundedLimit);
        migrated += populateValid.ExecuteNonQuery();
        // Every legacy row whose export now has a staging-cleanup row is deleted, including one
        // that already had a queue row before this call. Legacy rows beyond the limit stay for a
        // later call.
        using var removeBounded = _connection.CreateCommand();
        removeBounded.Transaction = transaction;
        removeBounded.CommandText = """
            DELETE FROM export_cleanup_queue
            WHERE EXISTS(
                SELECT 1 FROM export_maintenance_queue queued
                WHERE queued.kind='staging-cleanup'
                  AND queued.export_id=export_cleanup_queue.export_id);
            """;
        removeBounded.ExecuteNonQuery();
        return migrated;
    }

    /// <summary>
    /// The root comes from ExpectedMaintenanceRoot, the same function the claim check uses, so a
    /// row enqueued here has a root that matches at claim time for the same snapshot.
    /// </summary>
    private void EnqueueStagingCleanup(
        SqliteTransaction transaction,
        ExportSnapshot snapshot,
        DateTimeOffset dueAt)
    {
        var root = ExpectedMaintenanceRoot("staging-cleanup", snapshot);
        EnqueueExportMaintenance(
            transaction, "staging-cleanup", snapshot.ExportId, root, dueAt);
    }

    private void EnqueueRetentionPurge(
        SqliteTransaction transaction,
        ExportSnapshot snapshot,
        DateTimeOffset dueAt)
    {
        var root = ExpectedMaintenanceRoot("retention-purge", snapshot);
        EnqueueExportMaintenance(
            transaction, "retention-purge", snapshot.ExportId, root, dueAt);
    }

    /// <summary>
    /// Writes the row inside the caller's transaction, with next_attempt_at equal to the due time.
    /// Because of ON CONFLICT(kind,export_id) DO NOTHING, enqueuing the same kind and export again
    /// is silently ignored. The existing row then keeps its due time, attempts, lease and any
    /// quarantine.
    /// </summary>
    private void EnqueueExportMaintenance(
        SqliteTransaction transaction,
        string kind,
        string exportId,
        string root,
        DateTimeOffset dueAt)
    {
        ValidateMaintenanceKind(kind);
        if (string.IsNullOrWhiteSpace(exportId))
        {
            throw new InvalidDataException(
                "An export maintenance item requires an export identity.");
        }
        // The due time is stored in UTC "O" form, so it compares correctly as text with the other
        // times in the queue.
        var due = dueAt.ToUniversalTime();
        var now = DateTimeOffset.UtcNow;
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT INTO export_maintenance_queue(
                work_id,kind,export_id,root_path,due_at,next_attempt_at,
                attempt_count,lease_token,lease_expires_at,last_error,created_at,updated_at)
            VALUES('emw_' || lower(hex(randomblob(15))) || '01',$kind,$exportId,$root,$due,$due,
                   0,NULL,NULL,NULL,$now,$now)
            ON CONFLICT(kind,export_id) DO NOTHING;
            """;
        command.Parameters.AddWithValue("$kind", kind);
        command.Parameters.AddWithValue("$exportId", exportId);
        command.Parameters.AddWithValue("$root", root);
        command.Parameters.AddWithValue("$due", due.ToString("O"));
        command.Parameters.AddWithValue("$now", now.ToString("O"));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Deletes retention-purge rows for purged exports whether or not a lease is held. If a worker
    /// still holds such a row, its later CompleteExportMaintenance finds nothing and returns false.
    /// Staging-cleanup rows are not touched.
    /// </summary>
    private void PruneCompletedExportMaintenance(SqliteTransaction transaction)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            DELETE FROM export_maintenance_queue
            WHERE kind='retention-purge'
              AND EXISTS(
                  SELECT 1 FROM document_exports exports
                  WHERE exports.export_id=export_maintenance_queue.export_id
                    AND exports.state='purged');
            """;
        command.ExecuteNonQuery();
    }
}
