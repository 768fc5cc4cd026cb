/*
 * Reads and updates export records in the SQLite store. It pages through a job's exported
 * documents with optional filters and summary counts, selects retained packages whose purge time
 * has come, queues a deleting job's retained packages for purge, and marks a package purged.
 * Timestamps are bound as round-trip "O" strings and compared as text in SQL. The remaining
 * members are helpers used by the class's other parts: LIKE escaping, folder overlap checks,
 * schedule validation, batch count refresh, filing plan storage, and reading a job's export
 * settings, type routes and route authorizations. Public members run inside ReadSnapshot or under
 * the Enter lock, while the private ones use _connection or the connection and transaction they
 * are given.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Builds one WHERE clause from the filters and runs it twice as counts, once as a page query,
    /// plus one job-wide count, all in the same snapshot transaction. The result carries the page
    /// rows, the clamped offset and limit, the filtered total, the filtered active count and the
    /// attention count.
    /// </summary>
    public ExportDocumentPage ListExportedDocuments(
        string jobId,
        int offset,
        int limit,
        string? query = null,
        string? documentType = null,
        string? state = null,
        DateTimeOffset? exportedFromUtc = null,
        DateTimeOffset? exportedToUtc = null,
        bool includeExceptions = true,
        string? cloudDestinationId = null) => ReadSnapshot(
            (connection, transaction) =>
            {
                // Out-of-range limits are clamped rather than rejected: 500 becomes 100 and 0
                // becomes 1, while an offset of -5 becomes 0.
                var boundedLimit = Math.Clamp(limit, 1, 100);
                var boundedOffset = Math.Max(0, offset);
                // Every predicate is a fixed SQL fragment joined with AND, and user values only
                // reach SQL through bound parameters.
                var predicates = new List<string> { "e.job_id = $jobId" };
                if (!includeExceptions)
                {
                    // IS NOT is used instead of <> so that rows with a NULL route still match; <>
                    // would yield NULL for them and drop them.
                    predicates.Add("e.route IS NOT 'exceptions'");
                }
                if (cloudDestinationId is not null)
                {
                    // The json_valid guard turns malformed snapshot JSON into NULL. Such rows
                    // never equal a destination id.
                    predicates.Add(
                        "CASE WHEN json_valid(e.snapshot_json) THEN json_extract(e.snapshot_json, '$.destination.cloudDestinationId') END = $cloudDestinationId");
                }
                else if (!includeExceptions)
                {
                    // With exceptions hidden and no destination given, only rows without a cloud
                    // destination id are listed. That includes rows whose snapshot JSON is not
                    // valid.
                    predicates.Add(
                        "CASE WHEN json_valid(e.snapshot_json) THEN json_extract(e.snapshot_json, '$.destination.cloudDestinationId') END IS NULL");
                }
                if (!string.IsNullOrWhiteSpace(query))
                {
                    // The value bound to $query is the escaped text wrapped in %, so this is a
                    // substring match. A NULL search_text is treated as empty, so it never matches
                    // a nonblank query.
                    predicates.Add("COALESCE(e.search_text, '') LIKE $query ESCAPE '\\'");
                }
                if (!string.IsNullOrWhiteSpace(documentType))
                {
                    predicates.Add(
                        "CASE WHEN json_valid(e.snapshot_json) THEN json_extract(e.snapshot_json, '$.documentType.name') END = $documentType");
                }
                // "failed" is widened to also cover exports whose maintenance entry is quarantined
                // or last failed with InvalidDataException. It binds no $state, which is why the
                // parameter helper skips "failed".
                if (state == "failed")
                {
                    predicates.Add("(e.state='failed' OR EXISTS(\n    SELECT 1 FROM export_maintenance_queue maintenance\n    WHERE maintenance.export_id=e.export_id\n      AND (maintenance.quarantined_at IS NOT NULL\n           OR maintenance.last_error='InvalidDataException')))");
                }
                else if (!string.IsNullOrWhiteSpace(state))
                {
                    predicates.Add("e.state = $state");
                }
                if (exportedFromUtc is not null)
                {
                    // The date filter is half-open, from inclusive and to exclusive, and uses
                    // verified_at when present, otherwise frozen_at.
                    predicates.Add("COALESCE(e.verified_at, e.frozen_at) >= $from");
                }
                if (exportedToUtc is not null)
                {
                    predicates.Add("COALESCE(e.verified_at, e.frozen_at) < $to");
                }
                var whereClause = string.Join(" AND ", predicates);

                // total applies every filter, so it matches the page query without LIMIT and
                // OFFSET.
                int total;
                using (var countCommand = connection.CreateCommand())
                {
                    countCommand.Transaction = transaction;
                    countCommand.CommandText =
                        "SELECT COUNT(*) FROM document_exports e WHERE " + whereClause + ";";
                    // Each placeholder in whereClause needs a value. The parameter helper and the
                    // cloud destination check mirror the conditions that added those placeholders.
                    countCommand.Parameters.AddWithValue("$jobId", jobId);
                    AddExportDocumentFilterParameters(
                        countCommand, query, documentType, state, exportedFromUtc, exportedToUtc);
                    if (cloudDestinationId is not null)
                    {
                        countCommand.Parameters.AddWithValue("$cloudDestinationId", cloudDestinationId);
                    }
                    total = Convert.ToInt32(
                        countCommand.ExecuteScalar() ?? 0L, CultureInfo.InvariantCulture);
                }

                // active reuses the filtered clause and narrows it to the four in-progress states,
                // so it never exceeds total.
                int active;
                using (var countCommand = connection.CreateCommand())
                {
                    countCommand.Transaction = transaction;
                    countCommand.CommandText =
                        "SELECT COUNT(*) FROM document_exports e WHERE " + whereClause
                            + " AND e.state IN ('frozen','building','delivering','uncertain');";
                    countCommand.Parameters.AddWithValue("$jobId", jobId);
                    AddExportDocumentFilterParameters(
                        countCommand, query, documentType, state, exportedFromUtc, exportedToUtc);
                    if (cloudDestinationId is not null)
                    {
                        countCommand.Parameters.AddWithValue("$cloudDestinationId", cloudDestinationId);
                    }
                    active = Convert.ToInt32(
                        countCommand.ExecuteScalar() ?? 0L, CultureInfo.InvariantCulture);
                }

                using var command = connection.CreateCommand();
                int attentionCount;
                // attentionCount ignores every filter except the job. It counts failed exports
                // that have no verified filesystem or content delivery effect.
                using (var attentionCommand = connection.CreateCommand())
                {
                    attentionCommand.Transaction = transaction;
                    attentionCommand.CommandText =
                        """
                        SELECT COUNT(*) FROM document_exports e
                        WHERE e.job_id = $jobId AND e.state='failed'
                          AND NOT EXISTS(
                              SELECT 1 FROM export_effects delivered
                              WHERE delivered.export_id=e.export_id
                                AND delivered.effect_kind IN ('filesystemDelivery','contentCentralDelivery')
                                AND delivered.state='verified');
                        """;
                    attentionCommand.Parameters.AddWithValue("$jobId", jobId);
                    attentionCount = Convert.ToInt32(
                        attentionCommand.ExecuteScalar() ?? 0L, CultureInfo.InvariantCulture);
                }
                command.Transaction = transaction;
                // Rows sort by urgency: uncertain first, then failed, delivering, building,
                // frozen, then any other state. Within each state the newest frozen_at comes
                // first, and LIMIT and OFFSET page through that order.
                command.CommandText =
                    "SELECT e.export_id,e.job_id,\n       COALESCE((SELECT name FROM jobs WHERE job_id=e.job_id),'Unavailable job'),\n       e.batch_id,e.document_id,e.frozen_at,\n       e.snapshot_json,e.state,e.verified_at,e.destination_locator,\n       e.local_package_path,e.purge_eligible_at,e.failure_code,e.failure_message,\n       e.artifacts_json,e.attempt_count\nFROM document_exports e\nWHERE " + whereClause + "\nORDER BY CASE e.state\n    WHEN 'uncertain' THEN 0\n    WHEN 'failed' THEN 1\n    WHEN 'delivering' THEN 2\n    WHEN 'building' THEN 3\n    WHEN 'frozen' THEN 4\n    ELSE 5 END, frozen_at DESC LIMIT $limit OFFSET $offset;";
                command.Parameters.AddWithValue("$jobId", jobId);
                command.Parameters.AddWithValue("$limit", boundedLimit);
                command.Parameters.AddWithValue("$offset", boundedOffset);
                AddExportDocumentFilterParameters(
                    command, query, documentType, state, exportedFromUtc, exportedToUtc);
                if (cloudDestinationId is not null)
                {
                    command.Parameters.AddWithValue("$cloudDestinationId", cloudDestinationId);
                }
                return new ExportDocumentPage(
                    ReadExportSummaries(command), boundedOffset, boundedLimit, total,
                    active, attentionCount);
            });

    /// <summary>
    /// Binds the optional filter values using the same tests ListExportedDocuments uses to add
    /// predicates, so each command gets exactly the parameters its clause names. Blank strings bind
    /// nothing.
    /// </summary>
    private static void AddExportDocumentFilterParameters(
        SqliteCommand command,
        string? query,
        string? documentType,
        string? state,
        DateTimeOffset? from,
        DateTimeOffset? to)
    {
        if (!string.IsNullOrWhiteSpace(query))
        {
            // For example, the query "50%_a" is bound as "%50\%\_a%", so % and _ are matched
            // literally.
            command.Parameters.AddWithValue("$query", "%" + EscapeLike(query) + "%");
        }
        if (!string.IsNullOrWhiteSpace(documentType))
        {
            command.Parameters.AddWithValue("$documentType", documentType);
        }
        // "failed" has its own predicate with no $state placeholder, so it is left unbound here.
        if (!string.IsNullOrWhiteSpace(state) && state != "failed")
        {
            command.Parameters.AddWithValue("$state", state);
        }
        if (from is not null)
        {
            // The "O" format gives ISO 8601 text with the offset, and the SQL compares it with the
            // stored timestamp strings.
            command.Parameters.AddWithValue("$from", from.Value.ToString("O"));
        }
        if (to is not null)
        {
            command.Parameters.AddWithValue("$to", to.Value.ToString("O"));
        }
    }

    /// <summary>
    /// Returns up to limit exported packages that still have a local path and whose purge time is
    /// at or before now. The oldest purge time comes first, and export_id breaks ties so the order
    /// is stable across calls.
    /// </summary>
    public IReadOnlyList<StoredExport> PurgeEligibleExports(DateTimeOffset now, int limit = 100)
    {
        using var sync = Enter("PurgeEligibleExports");
        using var command = _connection.CreateCommand();
        command.CommandText =
            "SELECT snapshot_json, state, verified_at, destination_locator,\n       local_package_path, purge_eligible_at, failure_code, failure_message,\n       artifacts_json, attempt_count\nFROM document_exports\nWHERE state = 'exported' AND purge_eligible_at IS NOT NULL\n  AND purge_eligible_at <= $now AND local_package_path IS NOT NULL\nORDER BY purge_eligible_at,export_id\nLIMIT $limit;";
        command.Parameters.AddWithValue("$now", now.ToString("O"));
        // The caller's limit is kept between 1 and 1000, so 0 still returns one row.
        command.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 1000));
        return ReadStoredExports(command);
    }

    /// <summary>
    /// Applies the same eligibility test as PurgeEligibleExports to a single export. It returns
    /// null when the export is missing, not exported, not yet due, or already has no local path.
    /// </summary>
    public StoredExport? GetPurgeEligibleExport(string exportId, DateTimeOffset now)
    {
        using var sync = Enter("GetPurgeEligibleExport");
        using var command = _connection.CreateCommand();
        command.CommandText =
            "SELECT snapshot_json, state, verified_at, destination_locator,\n       local_package_path, purge_eligible_at, failure_code, failure_message,\n       artifacts_json, attempt_count\nFROM document_exports\nWHERE export_id=$exportId AND state='exported'\n  AND purge_eligible_at IS NOT NULL AND purge_eligible_at <= $now\n  AND local_package_path IS NOT NULL\nLIMIT 1;";
        command.Parameters.AddWithValue("$exportId", exportId);
        command.Parameters.AddWithValue("$now", now.ToString("O"));
        // export_id is used as a single-row key here, and SingleOrDefault throws if more than one
        // row comes back.
        return ReadStoredExports(command).SingleOrDefault();
    }

    /// <summary>
    /// Makes every retained local package of a job due for purge now, before the job is deleted. It
    /// returns the number of retained exports found, including any skipped because a purge worker
    /// currently holds their lease.
    /// </summary>
    private int QueueRetainedExportsForJobDeletion(
        string jobId,
        string confirmationName)
    {
        using var command = _connection.CreateCommand();
        // The candidate list is read before the transaction opens. Each later update re-checks
        // state and path, so a row that changed in between makes the whole operation fail.
        command.CommandText =
            "SELECT snapshot_json, state, verified_at, destination_locator,\n       local_package_path, purge_eligible_at, failure_code, failure_message,\n       artifacts_json, attempt_count\nFROM document_exports\nWHERE job_id=$jobId AND state='exported' AND local_package_path IS NOT NULL\nORDER BY frozen_at;";
        command.Parameters.AddWithValue("$jobId", jobId);
        List<StoredExport> exports = ReadStoredExports(command);
        // With nothing retained, no transaction is opened and the job name is not checked.
        if (exports.Count == 0)
        {
            return 0;
        }
        var now = DateTimeOffset.UtcNow;
        using var transaction = _connection.BeginTransaction();
        using (var nameCommand = _connection.CreateCommand())
        {
            nameCommand.Transaction = transaction;
            nameCommand.CommandText =
                "SELECT name FROM jobs WHERE job_id=$jobId;";
            nameCommand.Parameters.AddWithValue("$jobId", jobId);
            // The job name must still equal, ordinal and case-sensitive, the name the caller
            // confirmed. A missing job or a renamed one throws, and disposing the uncommitted
            // transaction rolls everything back.
            if (nameCommand.ExecuteScalar() is not string currentName
                || !currentName.Equals(confirmationName, StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    "The job name changed after deletion began. Confirm its current name and try again.");
            }
        }
        foreach (StoredExport storedExport in exports)
        {
            bool leased;
            using (var leaseCommand = _connection.CreateCommand())
            {
                leaseCommand.Transaction = transaction;
                // A lease counts as live only while it has a token and its expiry is still after
                // now. An expired lease does not block the export.
                leaseCommand.CommandText =
                    "SELECT EXISTS(\n    SELECT 1 FROM export_maintenance_queue\n    WHERE kind='retention-purge' AND export_id=$exportId\n      AND lease_token IS NOT NULL AND lease_expires_at > $now);";
                leaseCommand.Parameters.AddWithValue("$exportId", storedExport.Snapshot.ExportId);
                leaseCommand.Parameters.AddWithValue("$now", now.ToString("O"));
                leased = Convert.ToInt32(
                    leaseCommand.ExecuteScalar() ?? 0L,
                    CultureInfo.InvariantCulture) == 1;
            }
            // Leased exports are left alone so that a purge worker already holding one is not
            // disturbed.
            if (!leased)
            {
                using (var exportCommand = _connection.CreateCommand())
                {
                    exportCommand.Transaction = transaction;
                    // The purge time is only ever moved earlier, to now, and never later. Matching
                    // on job, state and the path read earlier makes sure the row is still the one
                    // that was read.
                    exportCommand.CommandText =
                        "UPDATE document_exports\nSET purge_eligible_at=CASE\n        WHEN purge_eligible_at IS NULL OR purge_eligible_at > $now THEN $now\n        ELSE purge_eligible_at END,\n    updated_at=$now\nWHERE export_id=$exportId AND job_id=$jobId AND state='exported'\n  AND local_package_path=$path;";
                    exportCommand.Parameters.AddWithValue("$now", now.ToString("O"));
                    exportCommand.Parameters.AddWithValue("$exportId", storedExport.Snapshot.ExportId);
                    exportCommand.Parameters.AddWithValue("$jobId", jobId);
                    exportCommand.Parameters.AddWithValue("$path", storedExport.LocalPackagePath!);
                    // Anything other than exactly one updated row means the export changed since
                    // it was read. The throw discards every change made so far in this
                    // transaction.
                    if (exportCommand.ExecuteNonQuery() != 1)
                    {
                        throw new InvalidOperationException(
                            "An exported document changed while the job was being deleted.");
                    }
                }
                // After the queue entry is enqueued, the following update makes it due
                // immediately. Quarantined entries keep their next attempt time, and only expired
                // leases are cleared.
                EnqueueRetentionPurge(transaction, storedExport.Snapshot, now);
                using var queueCommand = _connection.CreateCommand();
                queueCommand.Transaction = transaction;
                queueCommand.CommandText =
                    "UPDATE export_maintenance_queue\nSET due_at=CASE WHEN due_at > $now THEN $now ELSE due_at END,\n    next_attempt_at=CASE\n        WHEN quarantined_at IS NULL AND next_attempt_at > $now THEN $now\n        ELSE next_attempt_at END,\n    lease_token=CASE WHEN lease_expires_at <= $now THEN NULL ELSE lease_token END,\n    lease_expires_at=CASE WHEN lease_expires_at <= $now THEN NULL ELSE lease_expires_at END,\n    updated_at=$now\nWHERE kind='retention-purge' AND export_id=$exportId\n  AND (lease_token IS NULL OR lease_expires_at <= $now);";
                queueCommand.Parameters.AddWithValue("$now", now.ToString("O"));
                queueCommand.Parameters.AddWithValue("$exportId", storedExport.Snapshot.ExportId);
                // The update needs exactly one unleased retention-purge entry for the export; a
                // missing entry or one leased in the meantime aborts the deletion.
                if (queueCommand.ExecuteNonQuery() != 1)
                {
                    throw new InvalidOperationException(
                        "The retained package maintenance request changed while job deletion was prepared.");
                }
            }
        }
        transaction.Commit();
        return exports.Count;
    }

    /// <summary>
    /// Moves an exported package to purged and clears its local path. Calling it again for an
    /// export that is already purged, or that no longer exists, returns without error.
    /// </summary>
    public void MarkExportPurged(string exportId)
    {
        using var sync = Enter("MarkExportPurged");
        using var transaction = _connection.BeginTransaction();
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText =
                "UPDATE document_exports\nSET state = 'purged', local_package_path = NULL, updated_at = $updated\nWHERE export_id = $exportId AND state = 'exported';";
            command.Parameters.AddWithValue("$exportId", exportId);
            command.Parameters.AddWithValue("$updated", DateTimeOffset.UtcNow.ToString("O"));
            // Only after the export row changes are the queue's unleased retention-purge entries
            // for it removed. A leased entry stays so its worker can finish.
            if (command.ExecuteNonQuery() == 1)
            {
                using var deleteCommand = _connection.CreateCommand();
                deleteCommand.Transaction = transaction;
                deleteCommand.CommandText =
                    "DELETE FROM export_maintenance_queue\nWHERE kind='retention-purge' AND export_id=$exportId\n  AND lease_token IS NULL;";
                deleteCommand.Parameters.AddWithValue("$exportId", exportId);
                deleteCommand.ExecuteNonQuery();
                transaction.Commit();
                return;
            }
        }
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "SELECT state FROM document_exports WHERE export_id=$exportId;";
            command.Parameters.AddWithValue("$exportId", exportId);
            // No row, or a row already purged, counts as done. Any other state means the export
            // was never eligible.
            if (command.ExecuteScalar() as string is null or "purged")
            {
                transaction.Commit();
                return;
            }
        }
        // The transaction is committed even though nothing was changed, and then the error is
        // thrown.
        transaction.Commit();
        throw new InvalidOperationException("That exported document is not eligible to be marked purged.");
    }

    /// <summary>
    /// Backslash is escaped first so the backslashes added for % and _ are not doubled. This pairs
    /// with ESCAPE '\' in the search predicate.
    /// </summary>
    private static string EscapeLike(string value) =>
        value.Replace("\\", "\\\\")
            .Replace("%", "\\%")
            .Replace("_", "\\_");

    /// <summary>
    /// Reports whether either folder is the other or lies inside it, ignoring case. The trailing
    /// separator keeps sibling names apart: "C:\a\" is not a prefix of "C:\ab\", but it is a prefix
    /// of "C:\a\b\".
    /// </summary>
    private static bool PathsOverlap(string left, string right)
    {
        static string Boundary(string value) =>
            Path.GetFullPath(value).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                + Path.DirectorySeparatorChar;

        var normalizedLeft = Boundary(left);
        var normalizedRight = Boundary(right);
        return normalizedLeft.StartsWith(normalizedRight, StringComparison.OrdinalIgnoreCase)
            || normalizedRight.StartsWith(normalizedLeft, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the current and the former backup copy folders under the data root as full paths
    /// without a trailing separator.
    /// </summary>
    private string[] DefaultBackupCopyFolders()
    {
        var dataRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(_dataRoot));
        return [
            Path.Combine(dataRoot, "backup-copies"),
            Path.Combine(dataRoot, FormerBackupCopyDirectoryName),
        ];
    }

    /// <summary>
    /// Throws when folder is one of the backup copy folders or lies inside one. It lets through a
    /// folder that equals the saved value and lies within the default exported store root.
    /// </summary>
    private void RejectInsideDefaultBackupCopyFolder(string folder, string folderName, string? saved)
    {
        static string Boundary(string value) =>
            Path.GetFullPath(value).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                + Path.DirectorySeparatorChar;
        // This check is one-directional: it tests whether inner lies within outer, and a folder
        // that merely contains a backup copy folder passes.
        static bool Within(string inner, string outer) =>
            Boundary(inner).StartsWith(Boundary(outer), StringComparison.OrdinalIgnoreCase);

        if (saved is not null && SameStoreFolder(folder, saved) && Within(folder, DefaultExportedStoreRoot()))
        {
            return;
        }
        foreach (var root in DefaultBackupCopyFolders())
        {
            if (Within(folder, root))
            {
                // The message says "can't be X" when the folder is the backup folder itself and
                // "can't be in X" when it is nested inside it.
                throw new InvalidDataException(
                    $"The {folderName} can't be {(SameStoreFolder(folder, root) ? "" : "in ")}{root}: that's {EngineText.ProductName}'s own backup copy folder. Choose a folder outside it.");
            }
        }
    }

    /// <summary>
    /// Only scheduled jobs are checked. The time must parse with the exact "HH:mm" pattern, and the
    /// time zone must be nonblank and known to this machine.
    /// </summary>
    private static void ValidateSchedule(ExportJobSettings settings)
    {
        if (settings.TriggerMode != "scheduled")
        {
            return;
        }
        if (!TimeOnly.TryParseExact(
                settings.ScheduleLocalTime, "HH:mm", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out _))
        {
            throw new InvalidDataException("Choose a valid daily export time.");
        }
        if (string.IsNullOrWhiteSpace(settings.ScheduleTimeZone))
        {
            throw new InvalidDataException("Choose a time zone for scheduled export.");
        }
        try
        {
            TimeZoneInfo.FindSystemTimeZoneById(settings.ScheduleTimeZone);
        }
        catch (Exception exception) when (
            exception is TimeZoneNotFoundException or InvalidTimeZoneException)
        {
            throw new InvalidDataException(
                "The scheduled export time zone is not available on this workstation.", exception);
        }
    }

    /// <summary>
    /// Recomputes the batch's document and page totals from its active documents only, inside the
    /// caller's transaction. With no active documents both become 0, because COALESCE turns the
    /// NULL sum into 0.
    /// </summary>
    private void UpdateActiveBatchCounts(SqliteTransaction transaction, string batchId)
    {
        using var update = _connection.CreateCommand();
        update.Transaction = transaction;
        update.CommandText =
            "UPDATE batches\nSET document_count = (\n        SELECT COUNT(*) FROM batch_documents\n        WHERE batch_id = $batchId AND workflow_state = 'active'),\n    page_count = (\n        SELECT COALESCE(SUM(page_count), 0) FROM batch_documents\n        WHERE batch_id = $batchId AND workflow_state = 'active')\nWHERE batch_id = $batchId;";
        update.Parameters.AddWithValue("$batchId", batchId);
        update.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns each document id that has any export row in the batch, whatever its state. The
    /// ordinal set collapses repeated ids.
    /// </summary>
    private HashSet<string> ExportedOrFrozenDocumentIds(
        SqliteTransaction transaction, string batchId)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT document_id FROM document_exports WHERE batch_id = $batchId;";
        command.Parameters.AddWithValue("$batchId", batchId);
        using var reader = command.ExecuteReader();
        var result = new HashSet<string>(StringComparer.Ordinal);
        while (reader.Read()) result.Add(reader.GetString(0));
        return result;
    }

    private void StoreFilingPlan(
        SqliteTransaction transaction, ExportJobSettings settings, FilingPlan plan)
    {
        // The stored version is one past the version in the settings passed in, for example 3
        // becomes 4. settings_revision is also bumped. If the job has no settings row, nothing is
        // updated and no error is raised.
        plan = plan with { Version = settings.FilingPlan.Version + 1 };
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            "UPDATE job_export_settings\nSET filing_plan_json=$plan, filing_plan_version=$version,\n    settings_revision=settings_revision+1, updated_at=$now\nWHERE job_id=$job;";
        command.Parameters.AddWithValue(
            "$plan", JsonSerializer.Serialize(plan, _json));
        command.Parameters.AddWithValue("$version", plan.Version);
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("$job", settings.JobId);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns null when the job has no export settings row. Columns are read by position, so the
    /// column order in the SELECT must match the index used for each value.
    /// </summary>
    private ExportJobSettings? ReadExportSettings(
        SqliteConnection connection, SqliteTransaction? transaction, string jobId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            "SELECT destination_root, trigger_mode, pdf_profile, retention_days,\n       filing_plan_json, updated_at, schedule_local_time,\n       schedule_time_zone, enabled, local_store_root,destination_kind,destination_binding_id,\n       settings_revision, exceptions_root, export_files, type_routes\nFROM job_export_settings WHERE job_id = $jobId;";
        command.Parameters.AddWithValue("$jobId", jobId);
        using var reader = command.ExecuteReader();
        if (!reader.Read()) return null;

        // A stored filing plan that deserializes to null is treated as corrupt and throws rather
        // than yielding settings without a plan.
        var filingPlan = JsonSerializer.Deserialize<FilingPlan>(reader.GetString(4), _json)
            ?? throw new InvalidDataException("The job's filing plan is unreadable.");
        // A NULL routes column is read as an empty list, so ReadTypeRoutes returns the settings
        // unchanged.
        var routesJson = reader.IsDBNull(15) ? "[]" : reader.GetString(15);
        var settings = new ExportJobSettings(
            jobId,
            reader.GetString(0),
            reader.GetString(1),
            reader.GetString(2),
            reader.IsDBNull(3) ? null : reader.GetInt32(3),
            filingPlan,
            DateTimeOffset.Parse(reader.GetString(5), CultureInfo.InvariantCulture),
            reader.IsDBNull(6) ? null : reader.GetString(6),
            reader.IsDBNull(7) ? null : reader.GetString(7),
            reader.GetInt32(8) == 1,
            reader.IsDBNull(9) ? null : reader.GetString(9),
            reader.IsDBNull(10) ? "filesystem" : reader.GetString(10),
            reader.IsDBNull(11) ? null : reader.GetString(11),
            reader.GetInt64(12),
            null,
            null,
            reader.IsDBNull(13) ? null : reader.GetString(13),
            reader.IsDBNull(14) ? "pdf-data-text" : reader.GetString(14));
        return ReadTypeRoutes(connection, transaction, jobId, routesJson, settings);
    }

    // An empty routes document keeps the settings as they are; otherwise only
    // routes naming a document type that is not archived are kept.
    private ExportJobSettings ReadTypeRoutes(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        string jobId,
        string routesJson,
        ExportJobSettings settings)
    {
        if (routesJson is "[]" or "")
        {
            return settings;
        }
        var routes = JsonSerializer.Deserialize<List<ExportTypeRoute>>(routesJson, _json) ?? [];
        if (routes.Count == 0)
        {
            return settings;
        }
        var active = new HashSet<string>(StringComparer.Ordinal);
        using (var typeCommand = connection.CreateCommand())
        {
            typeCommand.Transaction = transaction;
            // Lists the ids of the job's document types. A type with no status is treated as
            // active, because COALESCE turns its missing status into an empty string, which is not
            // 'archived'.
            typeCommand.CommandText =
                """
                SELECT json_extract(type.value, '$.id') FROM jobs, json_each(jobs.definition_json, '$.documentTypes') AS type
                WHERE jobs.job_id = $jobId AND COALESCE(json_extract(type.value, '$.status'), '') <> 'archived';
                """;
            typeCommand.Parameters.AddWithValue("$jobId", jobId);
            using var reader = typeCommand.ExecuteReader();
            while (reader.Read())
            {
                if (!reader.IsDBNull(0)) active.Add(reader.GetString(0));
            }
        }
        return settings with
        {
            TypeRoutes = [.. routes.Where(route => route is not null && active.Contains(route.DocumentTypeId))],
        };
    }

    /// Every stored route authorization for the job; empty when none exist.
    private IReadOnlyList<ExportRouteAuthorization> ReadExportRouteAuthorizations(
        SqliteConnection connection, SqliteTransaction? transaction, string jobId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The ORDER BY gives the list a stable order by area, route and scope.
        command.CommandText =
            """
            SELECT area, route, scope_id, judged, right_count, wrong_count,
                   reach, authorized, measured_at, evidence
            FROM export_route_authorizations WHERE job_id = $jobId
            ORDER BY area, route, scope_id;
            """;
        command.Parameters.AddWithValue("$jobId", jobId);
        using var reader = command.ExecuteReader();
        var result = new List<ExportRouteAuthorization>();
        while (reader.Read())
        {
            result.Add(new ExportRouteAuthorization(
                jobId,
                reader.GetString(0),
                reader.GetString(1),
                reader.GetString(2) is { Length: > 0 } scopeId
                    ? scopeId : null,
                reader.GetInt32(3),
                reader.GetInt32(4),
                reader.GetInt32(5),
                reader.GetInt32(6),
                reader.GetInt32(7) == 1,
                DateTimeOffset.Parse(reader.GetString(8), CultureInfo.InvariantCulture),
                reader.GetString(9)));
        }
        return result;
    }

    /// <summary>
    /// Returns the batch with the latest completed_at, or null when the job has no batches. SQLite
    /// sorts NULL lowest, so with DESC a batch without completed_at is chosen only if no batch has
    /// one.
    /// </summary>
    private static string? LatestBatchId(SqliteTransaction transaction, string jobId)
    {
        using var command = transaction.Connection!.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            "SELECT batch_id FROM batches WHERE job_id = $jobId ORDER BY completed_at DESC LIMIT 1;";
        command.Parameters.AddWithValue("$jobId", jobId);
        return command.ExecuteScalar() as string;
    }
}
