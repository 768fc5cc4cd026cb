/*
 * Keeps a SQLite-backed queue of export maintenance work. Due exported packages become
 * retention-purge rows, and workers lease rows under a random token, extend those leases, and
 * release them with a retry time or a refunded attempt. Enqueue and claim first look for work in a
 * read snapshot, then repeat their conditions inside a write transaction, so a row found in the
 * snapshot is written only if it still qualifies. Claims alternate between staging-cleanup and
 * retention-purge through a stored preferred kind. Every time is converted to UTC and passed to
 * SQL as a round-trip ("O") string, and the SQL compares those strings as text.
 */
using System.Diagnostics;
using System.Globalization;
using ZaldaRen.SemanticReader;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Returns at most two documents of one job and batch, ordered by start page with the highest
    /// first. A document's start is the largest first-page number among its stored JSON rows.
    /// Documents whose JSON has no first page number are dropped by the HAVING clause. With no such
    /// document the list is empty.
    /// </summary>
    private static IReadOnlyList<(string DocumentId, long FirstPage)>
        ReadLatestDurableStarts(
            SqliteTransaction transaction,
            string jobId,
            string batchId)
    {
        using SqliteCommand command = transaction.Connection!.CreateCommand();
        command.Transaction = transaction;
        // The JSON page number is cast to INTEGER so that MAX compares numbers rather than text.
        // Under a text comparison, "9" would rank above "10".
        command.CommandText =
            """
            SELECT document_id,
                   MAX(CAST(json_extract(document_json, '$.pages[0].number')
                        AS INTEGER)) AS first_page
            FROM batch_documents
            WHERE job_id = $jobId AND batch_id = $batchId
            GROUP BY document_id
            HAVING first_page IS NOT NULL
            ORDER BY first_page DESC
            LIMIT 2;
            """;
        command.Parameters.AddWithValue("$jobId", jobId);
        command.Parameters.AddWithValue("$batchId", batchId);
        using SqliteDataReader reader = command.ExecuteReader();
        // The capacity matches the LIMIT 2 in the query, so the list never grows past its initial
        // size.
        List<(string DocumentId, long FirstPage)> starts = new(2);
        while (reader.Read())
        {
            starts.Add((reader.GetString(0), reader.GetInt64(1)));
        }
        return starts;
    }

    /// <summary>
    /// True only when the document has at least one page and some other document in starts begins
    /// after the document's highest page number.
    /// </summary>
    private static bool HasDurableFollowingBoundary(
        IReadOnlyList<(string DocumentId, long FirstPage)> starts,
        DocumentResult document)
    {
        // Example: a document with pages 3 to 5, given starts [(B, 6), (A, 3)] where A is this
        // document, is true through B. With [(A, 3)] alone it is false, because the document's own
        // start is excluded by id. An empty page list returns false before Max is reached, and Max
        // would throw on an empty list.
        return document.Pages.Count > 0 && starts.Any(start =>
            start.DocumentId != document.Id &&
            start.FirstPage > document.Pages.Max(page => page.Number));
    }

    /// <summary>
    /// Returns how many rows were recovered. The count is the legacy rows migrated plus the
    /// retention-purge rows actually inserted. It can be zero even when the snapshot found work,
    /// because every insert re-checks its conditions.
    /// </summary>
    public int EnqueueDueExportMaintenance(DateTimeOffset now, int limit = 100)
    {
        // Example: a limit of 0 becomes 1, and 5000 becomes 1000. The same bound applies to each
        // snapshot query and to the legacy migration.
        int boundedLimit = Math.Clamp(limit, 1, 1000);
        DateTimeOffset utcNow = now.ToUniversalTime();
        // Candidates are gathered in a read snapshot before any write transaction begins. For that
        // reason the INSERT below repeats every filter.
        var enqueued = ReadSnapshot(
            (connection, transaction) => DueExportMaintenance(
                connection,
                transaction,
                utcNow,
                boundedLimit));
        // The test hook runs in the gap between the snapshot read and the write. A test can change
        // rows there to check that the re-checks in the INSERT hold.
        AfterExportMaintenanceFoundForTests?.Invoke();
        // Returns 0 without entering the write path when there is no due work, no legacy queue row
        // and no completed purge to prune.
        if (enqueued.Work.Count == 0 && !enqueued.Legacy && !enqueued.Completed)
        {
            return 0;
        }
        using var _ = Enter(nameof(EnqueueDueExportMaintenance));
        using var transaction = _connection.BeginTransaction();

        // Legacy rows are migrated only when the snapshot saw rows in export_cleanup_queue. The
        // migrated count becomes the starting value of the total.
        int recovered = enqueued.Legacy
            ? MigrateLegacyExportCleanupQueue(transaction, boundedLimit)
            : 0;
        if (enqueued.Completed)
        {
            PruneCompletedExportMaintenance(transaction);
        }

        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        // The work id is "emw_" followed by 30 lowercase hex characters from 15 random bytes, then
        // "01". Both due_at and next_attempt_at start at the export's purge_eligible_at. NOT
        // EXISTS and ON CONFLICT(kind, export_id) together mean a second enqueue of the same
        // export inserts nothing and adds 0.
        command.CommandText =
            """
            INSERT INTO export_maintenance_queue(
                work_id,kind,export_id,root_path,due_at,next_attempt_at,
                attempt_count,lease_token,lease_expires_at,last_error,
                quarantined_at,attention_code,created_at,updated_at)
            SELECT 'emw_' || lower(hex(randomblob(15))) || '01', 'retention-purge',
                   exports.export_id,$root,exports.purge_eligible_at,exports.purge_eligible_at,
                   0,NULL,NULL,$error,$quarantined,$attention,$now,$now
            FROM document_exports exports
            WHERE exports.export_id=$export
              AND exports.state='exported'
              AND exports.local_package_path IS NOT NULL
              AND exports.purge_eligible_at IS NOT NULL
              AND exports.purge_eligible_at <= $now
              AND NOT EXISTS(
                  SELECT 1 FROM export_maintenance_queue queued
                  WHERE queued.kind='retention-purge'
                    AND queued.export_id=exports.export_id)
            ON CONFLICT(kind,export_id) DO NOTHING;
            """;
        // Each candidate reuses one command. The parameters are cleared and rebound on every pass.
        // Each insert adds 1 when it writes a row and 0 when the export no longer qualifies or is
        // already queued.
        foreach (DueExportWork work in enqueued.Work)
        {
            command.Parameters.Clear();
            command.Parameters.AddWithValue("$export", work.ExportId);
            command.Parameters.AddWithValue("$root", work.Root);
            command.Parameters.AddWithValue("$now", utcNow.ToString("O"));
            // A row whose snapshot JSON is invalid is inserted already quarantined. It carries an
            // error text, a quarantine time and an attention code. A valid row gets NULL in all
            // three fields and can be claimed.
            command.Parameters.AddWithValue(
                "$error",
                work.Malformed ? "malformed-maintenance-queue-row" : DBNull.Value);
            command.Parameters.AddWithValue(
                "$quarantined",
                work.Malformed ? utcNow.ToString("O") : DBNull.Value);
            command.Parameters.AddWithValue(
                "$attention",
                work.Malformed ? "invalid-export-snapshot" : DBNull.Value);
            recovered += command.ExecuteNonQuery();
        }
        // The migration, the pruning and every insert commit together or not at all.
        transaction.Commit();
        return recovered;
    }

    /// <summary>
    /// Test-only callback. It is invoked once per enqueue call, after the snapshot read and before
    /// the early return or the write path.
    /// </summary>
    internal Action? AfterExportMaintenanceFoundForTests { get; set; }

    /// <summary>Test-only expiration of the in-memory housekeeping cadence.</summary>
    internal void ExpireExportMaintenanceHousekeepingForTests()
    {
        // Clearing the housekeeping stopwatch makes the next claim batch prune completed work, as
        // if the interval had already elapsed.
        using var _ = Enter(nameof(ExpireExportMaintenanceHousekeepingForTests));
        _exportMaintenanceHousekeeping = null;
    }

    /// <summary>
    /// Returns the due exports that are not yet queued as retention-purge work. It also returns two
    /// flags: whether the legacy cleanup queue has any row, and whether any retention-purge row
    /// points at an export already in the purged state.
    /// </summary>
    private (
        List<DueExportWork> Work,
        bool Legacy,
        bool Completed) DueExportMaintenance(
        SqliteConnection connection,
        SqliteTransaction transaction,
        DateTimeOffset now,
        int limit)
    {
        // The default root is used for malformed snapshots, which cannot be parsed. It is also
        // used for valid snapshots whose localStoreRoot is missing or is an empty string, which
        // NULLIF turns into NULL.
        string defaultRoot = DefaultExportedStoreRoot();
        List<DueExportWork> work = [];

        // Read-only candidates may need a canonical default-root fallback.
        void Find(bool malformed)
        {
            using SqliteCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            // The query is built in two shapes. The malformed shape keeps rows whose snapshot_json
            // fails json_valid and selects NULL as the root. The normal shape keeps valid JSON and
            // reads localStoreRoot. Both shapes order by eligibility time and then by export id,
            // so ties are broken the same way each time.
            command.CommandText =
                $"""
                SELECT exports.export_id,
                       {(malformed
                           ? "NULL"
                           : "NULLIF(json_extract(exports.snapshot_json,'$.localStoreRoot'),'')")}
                FROM document_exports exports
                WHERE exports.state='exported'
                  AND exports.local_package_path IS NOT NULL
                  AND exports.purge_eligible_at IS NOT NULL
                  AND exports.purge_eligible_at <= $now
                  AND NOT EXISTS(
                      SELECT 1 FROM export_maintenance_queue queued
                      WHERE queued.kind='retention-purge'
                        AND queued.export_id=exports.export_id)
                  AND {(malformed ? "NOT " : "")}json_valid(exports.snapshot_json)
                ORDER BY exports.purge_eligible_at,exports.export_id
                LIMIT $limit;
                """;
            command.Parameters.AddWithValue("$now", now.ToString("O"));
            command.Parameters.AddWithValue("$limit", limit);
            using SqliteDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Malformed rows are added to the list first. Each of the two passes is limited
                // separately, so the list can hold up to twice the limit.
                work.Add(new DueExportWork(
                    reader.GetString(0),
                    reader.IsDBNull(1) ? defaultRoot : reader.GetString(1),
                    malformed));
            }
        }

        bool Any(string sql)
        {
            using SqliteCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = sql;
            // SELECT EXISTS returns 0 or 1, so any non-zero value counts as true.
            return Convert.ToInt64(command.ExecuteScalar()) != 0;
        }

        Find(malformed: true);
        Find(malformed: false);
        return (
            work,
            Any("SELECT EXISTS(SELECT 1 FROM export_cleanup_queue);"),
            Any("""
                SELECT EXISTS(SELECT 1 FROM export_maintenance_queue queued
                    JOIN document_exports exports ON exports.export_id=queued.export_id
                    WHERE queued.kind='retention-purge' AND exports.state='purged');
                """));
    }

    // Leases one prepared or due row.
    public ExportMaintenanceClaim? ClaimExportMaintenance(
        DateTimeOffset now,
        TimeSpan leaseDuration)
        => ClaimExportMaintenance(now, now, leaseDuration);

    // Eligibility comes from eligibleThrough, and the lease point comes from
    // the separate leaseNow reading.
    internal ExportMaintenanceClaim? ClaimExportMaintenance(
        DateTimeOffset eligibleThrough,
        DateTimeOffset leaseNow,
        TimeSpan leaseDuration)
    {
        // Asks the batch claim for exactly one row and returns that row, or null when nothing
        // could be leased.
        return ClaimExportMaintenanceBatch(
            eligibleThrough,
            leaseNow,
            leaseDuration,
            1)?.First;
    }

    /// <summary>
    /// Leases one ready row under a fresh token, preferring the stored kind and falling back to the
    /// other kind. Rows whose stored fields fail the structure check are quarantined and the search
    /// goes on, for at most 100 rows per call. Returns null when nothing is ready.
    /// </summary>
    internal ExportMaintenanceBatch? ClaimExportMaintenanceBatch(
        DateTimeOffset eligibleThrough,
        DateTimeOffset leaseNow,
        TimeSpan leaseDuration,
        int maximumRows)
    {
        // A lease must be longer than zero and no longer than 24 hours. The row count must be from
        // 1 to 1000.
        if (leaseDuration <= TimeSpan.Zero || leaseDuration > TimeSpan.FromHours(24))
        {
            throw new ArgumentOutOfRangeException(
                nameof(leaseDuration),
                "The export maintenance lease must be between zero and 24 hours.");
        }
        if (maximumRows is < 1 or > 1000)
        {
            throw new ArgumentOutOfRangeException(
                nameof(maximumRows),
                "An export maintenance claim leases between 1 and 1000 rows.");
        }

        DateTimeOffset utcEligibleThrough = eligibleThrough.ToUniversalTime();
        DateTimeOffset utcLeaseNow = leaseNow.ToUniversalTime();
        // The stopwatch starts before the snapshot check and before Enter. Time spent there is
        // added to the lease end, so waiting does not shorten the lease.
        Stopwatch callCost = Stopwatch.StartNew();
        // The snapshot check answers false without a write transaction when the cached empty time
        // covers this call, or when no unquarantined row is due.
        if (!ReadSnapshot(
            (connection, transaction) => ExportMaintenanceBacklogReady(
                connection,
                transaction,
                utcEligibleThrough)))
        {
            return null;
        }
        using var _ = Enter(nameof(ClaimExportMaintenanceBatch));
        // Example: leaseNow is 12:00:00, 0.3 s has passed and the duration is 5 min. The lease
        // then ends at 12:05:00.3.
        DateTimeOffset leaseUntil = utcLeaseNow.Add(callCost.Elapsed)
            .Add(leaseDuration);
        // One token is shared by every row leased in this call. Extend, list and release later
        // match rows by this token.
        string leaseToken = Guid.NewGuid().ToString("N");
        using var transaction = _connection.BeginTransaction();
        try
        {
            // housekeepingRan stays null until pruning has run in this call. The value null lets
            // an empty search prune once and try again before giving up.
            bool? housekeepingRan = null;
            void RunHousekeeping()
            {
                PruneCompletedExportMaintenance(transaction);
                _exportMaintenanceHousekeeping = Stopwatch.StartNew();
                housekeepingRan = true;
            }
            // Pruning runs when the stopwatch is missing or stopped, or when the housekeeping
            // interval has passed since the last prune.
            if (_exportMaintenanceHousekeeping is not { IsRunning: true } ||
                _exportMaintenanceHousekeeping.Elapsed >=
                    ExportMaintenanceHousekeepingInterval)
            {
                RunHousekeeping();
            }
            // The preferred kind is the head of the fixed two-slot rotation.
            string preferredKind = ReadPreferredExportMaintenanceKind(transaction);
            // Each pass reads at most one ready row. A quarantine, or the single prune after an
            // empty read, uses up a pass. After 100 passes the call commits whatever quarantines
            // it wrote and returns null.
            for (int attempt = 0; attempt < 100; attempt++)
            {
                long rowId=0; string workId="",kind="",exportId="",rootPath="",dueAt="",nextAttemptAt="";
                long priorAttempts=0;
                string? leaseExpiresAt=null,error=null;
                using (var command=_connection.CreateCommand()) {
                    command.Transaction=transaction;
                    command.CommandText=ReadyExportMaintenanceSql;
                    command.Parameters.AddWithValue("$eligibleThrough",
                        utcEligibleThrough.ToString("O"));
                    command.Parameters.AddWithValue("$leaseNow",utcLeaseNow.ToString("O"));
                    // Any preferred kind other than staging-cleanup gets staging-cleanup as its
                    // alternate. The same command is run for each kind, and only the $kind value
                    // changes between the two runs.
                    string alternateKind=preferredKind=="staging-cleanup"
                        ?"retention-purge" :"staging-cleanup";
                    bool claimed=false;
                    SqliteParameter kindParameter=command.Parameters.AddWithValue(
                        "$kind",preferredKind);
                    foreach (string candidateKind in new[]{preferredKind,alternateKind}) {
                        kindParameter.Value=candidateKind;
                        using var reader=command.ExecuteReader();
                        if (!reader.Read()) {
                            continue;
                        }
                        rowId=reader.GetInt64(0);workId=reader.GetString(1);kind=reader.GetString(2);
                        exportId=reader.GetString(3);priorAttempts=reader.GetInt64(4);rootPath=reader.GetString(5);
                        dueAt=reader.GetString(6);nextAttemptAt=reader.GetString(7);
                        leaseExpiresAt=reader.IsDBNull(8)?null:reader.GetString(8);
                        error=reader.IsDBNull(9)?null:reader.GetString(9);
                        claimed=true;
                        break;
                    }
                    // When neither kind has a ready row, pruning runs once if it has not run yet
                    // in this call. Otherwise the transaction commits, the empty time is cached
                    // and the call returns null.
                    if (!claimed) {
                        if (housekeepingRan is null) {
                            RunHousekeeping();
                            continue;
                        }
                        transaction.Commit();
                        CacheEmptyExportMaintenanceBacklog(utcEligibleThrough);
                        return null;
                    }
                }
                // The row's stored fields are checked before the row is leased. A row that fails
                // the check is quarantined and never counted as an attempt.
                string? structureError=ExportMaintenanceStructureError(
                    workId,kind,exportId,rootPath,dueAt,nextAttemptAt,priorAttempts,
                    leaseExpiresAt,error);
                if (structureError is not null) {
                    // Containment cannot be proved, so size estimation and
                    // lease counting stay out of the path.
                    QuarantineExportMaintenanceRow(transaction,rowId,
                        structureError,utcLeaseNow);
                    continue;
                }
                // Only the first row gets a byte estimate. Rows added from the same root are
                // leased without one.
                var claims=new List<ExportMaintenanceClaim> {LeaseExportMaintenanceRow(
                    transaction,rowId,workId,kind,exportId,priorAttempts,leaseToken,
                    leaseUntil,utcEligibleThrough,utcLeaseNow,estimateBytes:true)};
                // A retention purge may fill the remaining budget from that
                // same root.
                if (kind=="retention-purge" && maximumRows>1) {
                    claims.AddRange(LeaseSameRootRetentionPurges(
                        transaction,rootPath,maximumRows-1,leaseToken,
                        leaseUntil,utcEligibleThrough,utcLeaseNow));
                }
                // The stored preference becomes the kind that was not just leased, so the next
                // claim starts with the other kind. Example: after a retention-purge lease, the
                // next claim tries staging-cleanup first.
                WriteNextExportMaintenanceKind(transaction,
                    kind=="staging-cleanup"
                        ?"retention-purge" :"staging-cleanup");
                transaction.Commit();
                // A successful lease clears the empty cache, so the next claim queries the queue
                // again.
                CacheRetainedExportMaintenanceBacklog();
                return new ExportMaintenanceBatch(claims);
            }
            transaction.Commit();
            CacheEmptyExportMaintenanceBacklog(utcEligibleThrough);
            return null;
        }
        finally { transaction.Dispose(); }
    }

    // The eligibility time through which the last full claim found nothing ready; null once a
    // claim leased work, or before any claim ran.
    private DateTimeOffset? _exportMaintenanceEmptyThrough;

    /// <summary>
    /// Records that nothing was ready through this time. A later snapshot check with an equal or
    /// earlier time then returns false without a query.
    /// </summary>
    private void CacheEmptyExportMaintenanceBacklog(DateTimeOffset eligibleThrough) =>
        _exportMaintenanceEmptyThrough = eligibleThrough;

    private void CacheRetainedExportMaintenanceBacklog() => _exportMaintenanceEmptyThrough = null;

    // Whether any unquarantined maintenance row is due through the given time. A claim at or
    // before the time the last claim found nothing through asks no further.
    private bool ExportMaintenanceBacklogReady(
        SqliteConnection connection, SqliteTransaction transaction, DateTimeOffset eligibleThrough)
    {
        // Example: an empty claim through 10:00 is cached. A check through 09:59 or through 10:00
        // returns false at once, while a check through 10:01 queries the table. The query does not
        // look at lease columns, so leased rows still count as ready here.
        if (_exportMaintenanceEmptyThrough is { } empty && eligibleThrough <= empty) return false;
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT EXISTS(SELECT 1 FROM export_maintenance_queue
            WHERE quarantined_at IS NULL AND due_at <= $through AND next_attempt_at <= $through);
            """;
        command.Parameters.AddWithValue("$through", eligibleThrough.ToString("O"));
        return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture) == 1;
    }

    // The remaining slots may name only purges on that exact root; malformed
    // rows cannot prove containment and are quarantined.
    private List<ExportMaintenanceClaim> LeaseSameRootRetentionPurges(
        SqliteTransaction transaction,
        string rootPath,
        int limit,
        string leaseToken,
        DateTimeOffset leaseUntil,
        DateTimeOffset utcEligibleThrough,
        DateTimeOffset utcLeaseNow)
    {
        // All rows are read, and the reader disposed, before any quarantine or lease command runs
        // on the same connection.
        var rows = new List<(long RowId,string WorkId,string Kind,string ExportId,
            long Attempts,string RootPath,string DueAt,string NextAttemptAt,
            string? LeaseExpiresAt,string? Error)>();
        using (var command=_connection.CreateCommand()) {
            command.Transaction=transaction;
            command.CommandText=SameRootRetentionPurgesSql;
            command.Parameters.AddWithValue("$root",rootPath);
            command.Parameters.AddWithValue("$eligibleThrough",
                utcEligibleThrough.ToString("O"));
            command.Parameters.AddWithValue("$leaseNow",utcLeaseNow.ToString("O"));
            command.Parameters.AddWithValue("$limit",limit);
            using var reader=command.ExecuteReader();
            while (reader.Read()) {
                rows.Add((reader.GetInt64(0),reader.GetString(1),reader.GetString(2),
                    reader.GetString(3),reader.GetInt64(4),reader.GetString(5),
                    reader.GetString(6),reader.GetString(7),
                    reader.IsDBNull(8)?null:reader.GetString(8),
                    reader.IsDBNull(9)?null:reader.GetString(9)));
            }
        }
        // Quarantined rows are not replaced by others. The list can therefore be shorter than the
        // limit, and it is empty when no row qualifies.
        var claims=new List<ExportMaintenanceClaim>(rows.Count);
        foreach (var row in rows) {
            string? structureError=ExportMaintenanceStructureError(row.WorkId,row.Kind,
                row.ExportId,row.RootPath,row.DueAt,row.NextAttemptAt,row.Attempts,
                row.LeaseExpiresAt,row.Error);
            if (structureError is not null) {
                QuarantineExportMaintenanceRow(transaction,row.RowId,
                    structureError,utcLeaseNow);
                continue;
            }
            claims.Add(LeaseExportMaintenanceRow(transaction,row.RowId,row.WorkId,
                row.Kind,row.ExportId,row.Attempts,leaseToken,leaseUntil,
                utcEligibleThrough,utcLeaseNow,estimateBytes:false));
        }
        return claims;
    }

    /// <summary>
    /// Leases one row through a guarded UPDATE and returns the claim with the attempt count after
    /// the increment. When estimateBytes is false, the estimate is 0.
    /// </summary>
    private ExportMaintenanceClaim LeaseExportMaintenanceRow(
        SqliteTransaction transaction,
        long rowId,
        string workId,
        string kind,
        string exportId,
        long priorAttempts,
        string leaseToken,
        DateTimeOffset leaseUntil,
        DateTimeOffset utcEligibleThrough,
        DateTimeOffset utcLeaseNow,
        bool estimateBytes)
    {
        long estimated=0;
        if (estimateBytes) {
            using var sizeCommand=_connection.CreateCommand();
            sizeCommand.Transaction=transaction;
            // The estimate adds each artifact's bytes value, counting only non-negative JSON
            // integers. Invalid artifact JSON gives 0. TOTAL returns a floating-point sum, so very
            // large sums are handled below.
            sizeCommand.CommandText=
                """
                SELECT CASE WHEN json_valid(exports.artifacts_json) THEN
                           COALESCE((
                               SELECT TOTAL(CASE
                                   WHEN json_type(artifact.value,'$.bytes')='integer'
                                        AND json_extract(artifact.value,'$.bytes') >= 0
                                   THEN json_extract(artifact.value,'$.bytes') ELSE 0 END)
                               FROM json_each(exports.artifacts_json) artifact),0)
                           ELSE 0 END
                FROM document_exports exports
                WHERE exports.export_id=$exportId;
                """;
            sizeCommand.Parameters.AddWithValue("$exportId",exportId);
            object? scalar=sizeCommand.ExecuteScalar();
            // A missing export row makes ExecuteScalar return null, and the estimate becomes 0.
            double estimatedBytes=scalar is null or DBNull?0:Convert.ToDouble(scalar,CultureInfo.InvariantCulture);
            // 9223372036854775808.0 is 2^63, one more than long.MaxValue. Example: a sum of 1e19
            // becomes long.MaxValue, and a sum of 1234.0 becomes 1234.
            estimated=!double.IsFinite(estimatedBytes) ||
                estimatedBytes>=9223372036854775808.0
                    ?long.MaxValue :Math.Max(0L,(long)estimatedBytes);
        }
        using var command=_connection.CreateCommand();
        try {
        command.Transaction=transaction;
        // The lease is taken only if the row is unquarantined, due through eligibleThrough, and
        // either unleased or holding a lease that ended at or before leaseNow. A successful lease
        // also increments attempt_count by one.
        command.CommandText=
            """
            UPDATE export_maintenance_queue
            SET lease_token=$token,lease_expires_at=$leaseUntil,
                attempt_count=attempt_count+1,updated_at=$leaseNow
            WHERE rowid=$rowId AND work_id=$workId AND kind=$kind AND export_id=$exportId
              AND attempt_count=$attempts AND quarantined_at IS NULL
              AND due_at <= $eligibleThrough AND next_attempt_at <= $eligibleThrough
              AND (lease_token IS NULL OR lease_expires_at <= $leaseNow);
            """;
        command.Parameters.AddWithValue("$token",leaseToken);
        command.Parameters.AddWithValue("$leaseUntil",leaseUntil.ToString("O"));
        command.Parameters.AddWithValue("$eligibleThrough",utcEligibleThrough.ToString("O"));
        command.Parameters.AddWithValue("$leaseNow",utcLeaseNow.ToString("O"));
        command.Parameters.AddWithValue("$rowId",rowId);
        command.Parameters.AddWithValue("$workId",workId);
        command.Parameters.AddWithValue("$kind",kind);
        command.Parameters.AddWithValue("$exportId",exportId);
        // Update by stable identity and the exact read count. The WHERE clause
        // is the compare-and-swap.
        command.Parameters.AddWithValue("$attempts",priorAttempts);
        // Any row count other than one throws. The exception leaves ClaimExportMaintenanceBatch
        // before Commit, so disposing the transaction rolls back every quarantine and lease
        // written in that call.
        if (command.ExecuteNonQuery()!=1) {
            throw new InvalidOperationException("The export maintenance claim changed before it was leased.");
        }
        // Exactly one caller can satisfy the guard.
        return new ExportMaintenanceClaim(workId,kind,exportId,leaseToken,
            checked((int)priorAttempts+1),estimated,leaseUntil);
        }
        finally { command.Dispose(); }
    }

    // Lists the work on the same root that is still leased under this token.
    internal IReadOnlyList<string> ListClaimedExportMaintenance(
        string workId,
        string leaseToken,
        DateTimeOffset now)
    {
        // Both values are validated before Enter is taken and before any SQL runs.
        ValidateMaintenanceWorkId(workId);
        ValidateMaintenanceLeaseToken(leaseToken);
        using var _ = Enter(nameof(ListClaimedExportMaintenance));
        using var command = _connection.CreateCommand();
        // The root is taken from the named work row and compared without regard to case. An
        // unknown work id makes the subquery NULL, so the list comes back empty. The named row
        // itself is included while its lease under this token is still live.
        command.CommandText =
            """
            SELECT queued.work_id
            FROM export_maintenance_queue queued
            WHERE queued.root_path COLLATE NOCASE = (
                      SELECT named.root_path FROM export_maintenance_queue named
                      WHERE named.work_id=$workId) COLLATE NOCASE
              AND queued.lease_token IS NOT NULL AND queued.quarantined_at IS NULL
              AND queued.lease_token=$leaseToken AND queued.lease_expires_at > $now
            ORDER BY queued.next_attempt_at,queued.due_at,queued.work_id
            LIMIT $limit;
            """;
        command.Parameters.AddWithValue("$workId", workId);
        command.Parameters.AddWithValue("$leaseToken", leaseToken);
        command.Parameters.AddWithValue("$now", now.ToUniversalTime().ToString("O"));
        // At most 1000 ids are returned, the same as the largest batch a claim can lease.
        command.Parameters.AddWithValue("$limit",1000);
        var workIds=new List<string>();
        using var reader=command.ExecuteReader();
        while (reader.Read()) { workIds.Add(reader.GetString(0)); }
        return workIds;
    }

    // Extends only live, unquarantined leases held under this token.
    internal int ExtendExportMaintenanceLease(
        IReadOnlyList<string> workIds,
        string leaseToken,
        DateTimeOffset currentNow,
        DateTimeOffset newExpiry)
    {
        foreach (string id in workIds) ValidateMaintenanceWorkId(id);
        ValidateMaintenanceLeaseToken(leaseToken);
        DateTimeOffset now=currentNow.ToUniversalTime();
        DateTimeOffset expiry=newExpiry.ToUniversalTime();
        // Example: with now at 12:00, a new expiry of 12:00 or 12:00 minus one second is rejected.
        // So is 12:00 plus 24 hours and 1 second. 12:30 is accepted.
        if (expiry<=now || expiry-now>TimeSpan.FromHours(24)) {
            throw new ArgumentOutOfRangeException(nameof(newExpiry),
                "An export maintenance lease extension must be forward and no longer than 24 hours.");
        }
        using var _=Enter(nameof(ExtendExportMaintenanceLease));
        // deferred:false starts an immediate transaction, so the write lock is taken before the
        // first update runs.
        using var transaction=_connection.BeginTransaction(deferred:false);
        using var command=_connection.CreateCommand();
        command.Transaction=transaction;
        // A lease is extended only while it is still live at now. The update only moves the expiry
        // later and never shortens it. A duplicate id in the list therefore adds 0 the second
        // time, because its expiry already equals the new one.
        command.CommandText=
            """
            UPDATE export_maintenance_queue
            SET lease_expires_at=$newExpiry,updated_at=$now
            WHERE work_id=$workId AND lease_token=$leaseToken
              AND lease_expires_at > $now AND lease_expires_at < $newExpiry
              AND quarantined_at IS NULL;
            """;
        command.Parameters.AddWithValue("$leaseToken",leaseToken);
        command.Parameters.AddWithValue("$now",now.ToString("O"));
        command.Parameters.AddWithValue("$newExpiry",expiry.ToString("O"));
        // One parameter object is rebound for each id. The return value counts only the rows
        // actually extended.
        SqliteParameter workId=command.Parameters.AddWithValue("$workId","");
        int extended=0;
        foreach (string id in workIds) {
            workId.Value=id;
            extended+=command.ExecuteNonQuery();
        }
        transaction.Commit();
        return extended;
    }

    // The first still-owned row keeps its attempt and records the retry time
    // and error; every other owned row is released with its attempt refunded.
    internal int ReleaseUnfinishedExportMaintenance(
        IReadOnlyList<string> workIds,
        string leaseToken,
        string? error,
        Func<int,DateTimeOffset>? retryAt,
        DateTimeOffset? now=null,
        bool hasCurrentRow=true)
    {
        foreach (string workId in workIds) ValidateMaintenanceWorkId(workId);
        ValidateMaintenanceLeaseToken(leaseToken);
        // When no time is given, the current UTC time is used. That time also serves as the
        // earliest allowed retry time.
        DateTimeOffset cleanedAt=(now??DateTimeOffset.UtcNow).ToUniversalTime();
        using var _=Enter(nameof(ReleaseUnfinishedExportMaintenance));
        using var transaction=_connection.BeginTransaction(deferred:false);
        int released=0;
        // When hasCurrentRow is false, every owned row is treated as an extra row and has its
        // attempt refunded.
        bool stillOwns=hasCurrentRow;
        foreach (string workId in workIds) {
            int attempt;
            using (var select=_connection.CreateCommand()) {
                select.Transaction=transaction;
                select.CommandText=
                    """
                    SELECT attempt_count FROM export_maintenance_queue
                    WHERE work_id=$workId AND lease_token=$leaseToken AND quarantined_at IS NULL;
                    """;
                select.Parameters.AddWithValue("$workId",workId);
                select.Parameters.AddWithValue("$leaseToken",leaseToken);
                // Rows that are no longer held under this token, or that are quarantined, are
                // skipped. Skipping such a row leaves stillOwns true, so the next owned row
                // becomes the current one. An attempt count beyond the int range throws
                // OverflowException.
                if (select.ExecuteScalar() is not long current) { continue; }
                attempt=checked((int)current);
            }
            using var command=_connection.CreateCommand();
            command.Transaction=transaction;
            if (stillOwns) {
                // The retry schedule is used only when both an error and retryAt are given.
                // Example: attempt 3 with retryAt(3) at 5 minutes from now waits 5 minutes. A
                // result already in the past is raised to cleanedAt, so the row is ready again at
                // once.
                DateTimeOffset next=error is not null && retryAt is not null?
                    retryAt(attempt).ToUniversalTime():cleanedAt;
                if (next<cleanedAt) { next=cleanedAt; }
                command.CommandText=
                    """
                    UPDATE export_maintenance_queue
                    SET lease_token=NULL,lease_expires_at=NULL,next_attempt_at=$next,
                        last_error=$error,updated_at=$now
                    WHERE work_id=$workId AND lease_token=$leaseToken;
                    """;
                command.Parameters.AddWithValue("$next",next.ToString("O"));
                command.Parameters.AddWithValue("$error",
                    error is null?DBNull.Value:SanitizeMaintenanceError(error));
                stillOwns=false;
            } else {
                // Extra rows lose their lease and get one attempt back, with a floor of 0.
                // Example: attempt_count 2 becomes 1, and 0 stays 0.
                command.CommandText=
                    """
                    UPDATE export_maintenance_queue
                    SET lease_token=NULL,lease_expires_at=NULL,
                        attempt_count=CASE WHEN attempt_count > 0 THEN attempt_count-1 ELSE 0 END,
                        updated_at=$now
                    WHERE work_id=$workId AND lease_token=$leaseToken;
                    """;
            }
            command.Parameters.AddWithValue("$now",cleanedAt.ToString("O"));
            command.Parameters.AddWithValue("$workId",workId);
            command.Parameters.AddWithValue("$leaseToken",leaseToken);
            // The return value counts the rows released in both branches. Skipped rows add
            // nothing.
            released+=command.ExecuteNonQuery();
        }
        transaction.Commit();
        return released;
    }
}
