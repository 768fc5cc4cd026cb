using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Durable writing handle.
/// </summary>
internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Quarantines at most one batch of malformed queue rows inside the caller's transaction, and
    /// only rows not already quarantined, so a second pass never overwrites an earlier attention
    /// code. Each quarantined row also loses its lease, so no worker keeps holding it.
    /// </summary>
    void QuarantineObviouslyMalformedExportMaintenance(
        SqliteTransaction transaction, DateTimeOffset now, int limit)
    {
        using var update = _connection.CreateCommand();
        update.Transaction = transaction;
        // The CASE picks one attention code per row in a fixed order, so a row with several faults
        // is labelled by the first that applies. It carries no time checks: a row whose only fault
        // is a bad due, next-attempt or lease-expiry time falls through to 'invalid-time', which
        // is why the WHERE list below holds those time tests while the CASE does not.
        update.CommandText = """
            UPDATE export_maintenance_queue
            SET quarantined_at=$now,
                attention_code=CASE
                    WHEN kind NOT IN ('staging-cleanup','retention-purge') THEN 'invalid-kind'
                    WHEN typeof(work_id)<>'text' OR length(work_id)<>36
                         OR substr(work_id,1,4)<>'emw_'
                         OR substr(work_id,5) GLOB '*[^0-9a-f]*'
                         OR substr(work_id,5)=printf('%032d',0) THEN 'invalid-work-id'
                    WHEN typeof(export_id)<>'text' OR length(export_id)<>36
                         OR substr(export_id,1,4)<>'exp_'
                         OR substr(export_id,5) GLOB '*[^0-9a-f]*'
                         OR substr(export_id,5)=printf('%032d',0) THEN 'invalid-export-id'
                    WHEN typeof(attempt_count)<>'integer' OR attempt_count<0
                         OR attempt_count>=2147483647 THEN 'invalid-attempt-count'
                    WHEN typeof(root_path)<>'text' OR trim(root_path)='' THEN 'invalid-root'
                    WHEN NOT EXISTS(
                         SELECT 1 FROM document_exports exports
                         WHERE exports.export_id=export_maintenance_queue.export_id) THEN 'orphan-export'
                    WHEN (lease_token IS NULL)<>(lease_expires_at IS NULL) THEN 'invalid-lease-pair'
                    WHEN lease_token IS NOT NULL AND (
                         typeof(lease_token)<>'text' OR length(lease_token)<>32
                         OR lease_token GLOB '*[^0-9a-f]*'
                         OR lease_token=printf('%032d',0)) THEN 'invalid-lease-token'
                    ELSE 'invalid-time'
                END,
                last_error='malformed-maintenance-queue-row',
                lease_token=NULL,lease_expires_at=NULL,updated_at=$now
            WHERE rowid IN (
                SELECT queued.rowid
                FROM export_maintenance_queue queued
                WHERE queued.quarantined_at IS NULL AND (
                    queued.kind NOT IN ('staging-cleanup','retention-purge')
                    OR typeof(queued.work_id)<>'text' OR length(queued.work_id)<>36
                    OR substr(queued.work_id,1,4)<>'emw_'
                    OR substr(queued.work_id,5) GLOB '*[^0-9a-f]*'
                    OR substr(queued.work_id,5)=printf('%032d',0)
                    OR typeof(queued.export_id)<>'text' OR length(queued.export_id)<>36
                    OR substr(queued.export_id,1,4)<>'exp_'
                    OR substr(queued.export_id,5) GLOB '*[^0-9a-f]*'
                    OR substr(queued.export_id,5)=printf('%032d',0)
                    OR typeof(queued.attempt_count)<>'integer' OR queued.attempt_count<0
                    OR queued.attempt_count>=2147483647
                    OR typeof(queued.root_path)<>'text' OR trim(queued.root_path)=''
                    OR NOT EXISTS(
                        SELECT 1 FROM document_exports exports
                        WHERE exports.export_id=queued.export_id)
                    OR typeof(queued.due_at)<>'text' OR length(queued.due_at)<>33
                    OR substr(queued.due_at,11,1)<>'T'
                    OR substr(queued.due_at,28,6)<>'+00:00'
                    OR julianday(queued.due_at) IS NULL
                    OR typeof(queued.next_attempt_at)<>'text' OR length(queued.next_attempt_at)<>33
                    OR substr(queued.next_attempt_at,11,1)<>'T'
                    OR substr(queued.next_attempt_at,28,6)<>'+00:00'
                    OR julianday(queued.next_attempt_at) IS NULL
                    OR (queued.lease_token IS NULL)<>(queued.lease_expires_at IS NULL)
                    OR (queued.lease_token IS NOT NULL AND (
                        typeof(queued.lease_token)<>'text' OR length(queued.lease_token)<>32
                        OR queued.lease_token GLOB '*[^0-9a-f]*'
                        OR queued.lease_token=printf('%032d',0)
                        OR typeof(queued.lease_expires_at)<>'text'
                        OR length(queued.lease_expires_at)<>33
                        OR substr(queued.lease_expires_at,11,1)<>'T'
                        OR substr(queued.lease_expires_at,28,6)<>'+00:00'
                        OR julianday(queued.lease_expires_at) IS NULL))
                )
                ORDER BY queued.rowid
                LIMIT $limit
            );
            """;
        update.Parameters.AddWithValue("$now", now.ToString("O"));
        // The batch size is held to 1 through 1000 whatever the caller asks, so a zero or negative
        // limit still quarantines one row and one pass never rewrites more than a thousand.
        update.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 1000));
        update.ExecuteNonQuery();
    }
    /// <summary>
    /// Returns the first structural fault of a queue row as an attention code, or null when the row
    /// is well formed. The checks run in a fixed order and the first failure decides the code.
    /// </summary>
    string ExportMaintenanceStructureError(
        string workId, string kind, string exportId, string rootPath, string dueAt,
        string nextAttemptAt, long attemptCount, string leaseToken, string leaseExpiry)
    {
        try { ValidateMaintenanceWorkId(workId); }
        catch (InvalidDataException) { return "invalid-work-id"; }
        try { ValidateMaintenanceKind(kind); }
        catch (InvalidDataException) { return "invalid-kind"; }
        try { ValidateMaintenanceExportId(exportId); }
        catch (InvalidDataException) { return "invalid-export-id"; }
        // The upper bound stops at int.MaxValue so the count still fits an int after one more
        // attempt; the SQL check uses the same bound, 2147483647.
        if (attemptCount is < 0 or >= int.MaxValue) return "invalid-attempt-count";
        try { CanonicalMaintenancePath(rootPath, "queue root"); }
        catch (InvalidDataException) { return "invalid-root"; }
        DateTimeOffset due;
        DateTimeOffset next;
        try
        {
            due = ParseMaintenanceTime(dueAt, "due time");
            next = ParseMaintenanceTime(nextAttemptAt, "next attempt time");
        }
        catch (InvalidDataException) { return "invalid-time"; }
        // A next attempt scheduled before the row's due time is refused as an ordering fault, a
        // check the bulk SQL pass does not make.
        if (next < due) return "invalid-time-order";
        if ((leaseToken is null) != (leaseExpiry is null)) return "invalid-lease-pair";
        if (leaseToken is not null)
        {
            try
            {
                ValidateMaintenanceLeaseToken(leaseToken);
                ParseMaintenanceTime(leaseExpiry, "lease expiry");
            }
            catch (InvalidDataException) { return "invalid-lease"; }
        }
        return null;
    }
    void QuarantineExportMaintenanceRow(
        SqliteTransaction transaction, long rowId, string attentionCode, DateTimeOffset now)
    {
        using var update = _connection.CreateCommand();
        update.Transaction = transaction;
        update.CommandText = """
            UPDATE export_maintenance_queue
            SET quarantined_at=$now,attention_code=$code,
                last_error='malformed-maintenance-queue-row',
                lease_token=NULL,lease_expires_at=NULL,updated_at=$now
            WHERE rowid=$rowId AND quarantined_at IS NULL;
            """;
        update.Parameters.AddWithValue("$now", now.ToString("O"));
        update.Parameters.AddWithValue("$code", attentionCode);
        update.Parameters.AddWithValue("$rowId", rowId);
        // The row must still be unquarantined when this runs; if another write got there first,
        // nothing is updated and the caller's transaction fails instead of going ahead.
        if (update.ExecuteNonQuery() != 1)
            throw new InvalidOperationException(
                "The malformed export maintenance row changed before quarantine.");
    }
    string ReadPreferredExportMaintenanceKind(SqliteTransaction transaction)
    {
        using var read = _connection.CreateCommand();
        read.Transaction = transaction;
        read.CommandText =
            "SELECT next_kind FROM export_maintenance_state WHERE singleton_id=1;";
        // A missing singleton row, or a non-text value, counts as damaged state rather than a
        // default, so the fairness order is never quietly reset.
        if (read.ExecuteScalar() is not string kind)
            throw new InvalidDataException(
                "The export maintenance fairness cursor is missing.");
        ValidateMaintenanceKind(kind);
        return kind;
    }

    void WriteNextExportMaintenanceKind(SqliteTransaction transaction, string kind)
    {
        ValidateMaintenanceKind(kind);
        using var write = _connection.CreateCommand();
        write.Transaction = transaction;
        write.CommandText =
            "UPDATE export_maintenance_state SET next_kind=$kind WHERE singleton_id=1;";
        write.Parameters.AddWithValue("$kind", kind);
        // Exactly one row must change; zero means the singleton row is gone.
        if (write.ExecuteNonQuery() != 1)
            throw new InvalidOperationException(
                "The export maintenance fairness cursor changed unexpectedly.");
    }

    /// <summary>
    /// Works out the storage root a maintenance kind should touch for a frozen export. A staging
    /// cleanup with no destination counts as a filesystem one, and a content-central destination
    /// cleans the default copy folder.
    /// </summary>
    string ExpectedMaintenanceRoot(string kind, ExportSnapshot snapshot)
    {
        var root = kind switch
        {
            "retention-purge" => snapshot.LocalStoreRoot ?? DefaultExportedStoreRoot(),
            "staging-cleanup" => (snapshot.Destination?.Kind ?? "filesystem") switch
            {
                "content-central" => DefaultExportedStoreRoot(),
                "filesystem" => snapshot.DestinationRoot,
                _ => throw new InvalidDataException(
                    "The frozen export has an unsupported staging-cleanup destination.")
            },
            _ => throw new InvalidDataException("The export maintenance kind is invalid.")
        };
        if (string.IsNullOrWhiteSpace(root))
            throw new InvalidDataException(
                "The frozen export has no storage root for its maintenance work.");
        return CanonicalMaintenancePath(root, "frozen storage root");
    }
    /// <summary>The folder for this data root's exported-document copies; this is the
    /// single place the rule lives.</summary>
    string DefaultExportedStoreRoot()
        => FileSystemExportAdapter.DefaultBackupCopyRoot(_dataRoot);

    /// <summary>
    /// The comparison ignores case and trailing separators, so "D:\Data\" and "d:\data" count as
    /// the same folder.
    /// </summary>
    static bool SameStoreFolder(string left, string right)
        => Path.TrimEndingDirectorySeparator(Path.GetFullPath(left))
            .Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(right)), StringComparison.OrdinalIgnoreCase);

    /// <summary>Keep backup-copy folders wherever this data root currently is.
    /// On a writing pass, rebinds every job's local store folder against the data roots
    /// this one was at before: a folder inside an earlier root moves within the current
    /// one, the earlier root's default copy folder becomes the current default, and a
    /// folder anywhere else keeps its place.</summary>
    void RebindExportedDocumentsFolders()
    {
        // Only the writing pass rebinds, so a read-only handle never changes stored paths.
        if (!_timesWriterGate)
            return;
        var currentRoot = Path.TrimEndingDirectorySeparator(
            Path.GetFullPath(_dataRoot));
        using (var setup = _connection.CreateCommand())
        {
            // Adding this table is an ordinary schema step: a database that predates it
            // gains it here.
            setup.CommandText =
                "CREATE TABLE IF NOT EXISTS store_location (\n" +
                "    id INTEGER PRIMARY KEY CHECK (id = 1),\n" +
                "    data_root TEXT NOT NULL,\n" +
                "    recorded_at TEXT NOT NULL\n" +
                ");";
            // This runs outside the transaction opened below, so the table exists even if the
            // rebinding later fails.
            setup.ExecuteNonQuery();
        }
        using var transaction = _connection.BeginTransaction();
        string recorded;
        using (var read = _connection.CreateCommand())
        {
            read.Transaction = transaction;
            read.CommandText = "SELECT data_root FROM store_location WHERE id = 1;";
            recorded = read.ExecuteScalar() as string;
        }
        // Earlier data roots: the recorded one and those the moved-from record names.
        var adopted = new List<string>();
        // The list is deduplicated and leaves out the current root, so a record that still names
        // where the store is now is not treated as a move.
        foreach (var root in (recorded is null ? Array.Empty<string>() : [recorded])
                     .Concat(MovedFromRoots(currentRoot, out _)))
        {
            if (!SameStoreFolder(root, currentRoot)
                && !adopted.Any(known => SameStoreFolder(known, root)))
                adopted.Add(root);
        }

        var rebound = new List<(string JobId, string LocalStoreRoot)>();
        using (var read = _connection.CreateCommand())
        {
            read.Transaction = transaction;
            read.CommandText =
                "SELECT job_id, local_store_root FROM job_export_settings WHERE local_store_root IS NOT NULL;";
            using var reader = read.ExecuteReader();
            while (reader.Read())
            {
                var job = reader.GetString(0);
                var stored = reader.GetString(1);
                // Changed rows are collected first and written only after the reader closes, so
                // the table is not updated while it is still being read.
                var rebinding = RebindLocalStoreRoot(stored, currentRoot, adopted);
                if (rebinding != stored)
                    rebound.Add((job, rebinding));
            }
        }
        foreach (var (job, path) in rebound)
        {
            using var update = _connection.CreateCommand();
            update.Transaction = transaction;
            update.CommandText =
                "UPDATE job_export_settings SET local_store_root = $root WHERE job_id = $jobId;";
            // A null result means the default copy folder and is stored as NULL, so that folder
            // follows the data root.
            update.Parameters.AddWithValue("$root", (object)path ?? DBNull.Value);
            update.Parameters.AddWithValue("$jobId", job);
            update.ExecuteNonQuery();
        }
        transaction.Commit();
        if (rebound.Count > 0)
            EngineLog.Write(
                $"Backup copy folders rebound to this data root: {rebound.Count} job(s).");
    }

    internal static string RebindLocalStoreRoot(
        string stored, string currentRoot, IReadOnlyList<string> earlierRoots)
    {
        string storedFull;
        // A stored path that cannot be resolved is returned as it is, with no attempt to move it.
        try { storedFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(stored)); }
        catch (Exception exception) when (
            exception is ArgumentException or NotSupportedException or PathTooLongException)
        { return stored; }   // an unresolvable folder names no place inside the old root
        currentRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(currentRoot));
        // The default copy folder belongs to the data root: it is stored as none, so it
        // follows the data root wherever it is.
        if (SameStoreFolder(storedFull, Path.Combine(currentRoot, FormerBackupCopyDirectoryName)) ||
            SameStoreFolder(storedFull, Path.Combine(currentRoot, "backup-copies")))
            return null;
        foreach (var earlier in earlierRoots)
        {
            var earlierRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(earlier));
            if (SameStoreFolder(earlierRoot, currentRoot))
                continue;   // the current root is not an earlier one
            // The same rule applies to an adopted earlier root.
            if (SameStoreFolder(storedFull, Path.Combine(earlierRoot, FormerBackupCopyDirectoryName)) ||
                SameStoreFolder(storedFull, Path.Combine(earlierRoot, "backup-copies")))
                return null;
            // Path.TrimEndingDirectorySeparator above keeps the filesystem root as
            // its own separator (e.g. "Z:\"), so append a separator only when one
            // is not already there.
            var prefix = Path.EndsInDirectorySeparator(earlierRoot)
                ? earlierRoot : $"{earlierRoot}{Path.DirectorySeparatorChar}";
            if (storedFull.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return Path.Combine(
                    currentRoot, storedFull[prefix.Length..]);
        }
        // A folder outside every earlier root keeps its place.
        return stored;
    }

    /// <summary>The data roots this data root moved from, as its moved-from record names
    /// them. A missing record reads as none; an unreadable one reads as none and sets
    /// <paramref name="unreadable"/>.</summary>
    internal static List<string> MovedFromRoots(string dataRoot, out bool unreadable)
    {
        var path = Path.Combine(dataRoot, "coordinator", "state", "moved-from.json");
        var roots = new List<string>();
        unreadable = false;
        try
        {
            // A missing file is the normal case for a root that never moved and is not reported.
            if (!File.Exists(path))
                return roots;
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            if (document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty("from", out var from) &&
                from.ValueKind == JsonValueKind.Array)
                foreach (var entry in from.EnumerateArray())
                    if (entry.ValueKind == JsonValueKind.String &&
                        entry.GetString() is { Length: > 0 } candidate &&
                        Path.IsPathFullyQualified(candidate))
                        roots.Add(candidate);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // Losing this file must never lose the root itself, but an operator has to
            // be able to see that backup copies could not be followed — so say so,
            // once, and treat the root as if it had never recorded a move.
            unreadable = true;
            roots.Clear();
            // The flag is claimed atomically, so the warning is written once even when several
            // threads hit the same damaged file.
            if (Interlocked.Exchange(ref _movedFromUnreadableReported, 1) == 0)
                EngineLog.Write(
                    $"The data root's moved-from record could not be read " +
                    $"({(exception is JsonException ? EngineLogTerm.Word("damaged") : EngineLogTerm.Kind(exception))}); " +
                    $"stored paths from the root it names move once it can be read.");
        }
        return roots;
    }

    /// <summary>The folder this data root's copies currently live in.</summary>
    internal string ExportedStoreRoot => DefaultExportedStoreRoot();

    static string CanonicalMaintenancePath(string path, string label)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new InvalidDataException($"The export maintenance {label} is empty.");
        try
        {
            if (!Path.IsPathFullyQualified(path))
                throw new InvalidDataException(
                    $"The export maintenance {label} is not fully qualified.");
            var full = Path.GetFullPath(path);
            var root = Path.GetPathRoot(full) ?? "";
            // A bare filesystem root such as "C:\" keeps its separator; any deeper path loses its
            // trailing separators, so the same folder always gives the same string.
            return full.Length > root.Length
                ? full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                : full;
        }
        catch (Exception exception) when (
            exception is ArgumentException or NotSupportedException
                or PathTooLongException)
        {
            throw new InvalidDataException(
                $"The export maintenance {label} is invalid.", exception);
        }
    }

    static void ValidateMaintenanceWorkId(string workId)
    {
        // Example: "emw_" followed by 32 lowercase hex digits is accepted, while the all-zero GUID
        // is refused. Guid parsing ignores case, so uppercase hex passes here even though the SQL
        // GLOB check rejects it.
        if (string.IsNullOrEmpty(workId) || workId.Length != 36 ||
            !workId.StartsWith("emw_", StringComparison.Ordinal) ||
            !Guid.TryParseExact(workId[4..], "N", out var guid) ||
            guid == Guid.Empty)
            throw new InvalidDataException(
                "The export maintenance work identity is invalid.");
    }

    static void ValidateMaintenanceLeaseToken(string leaseToken)
    {
        if (string.IsNullOrEmpty(leaseToken) ||
            !Guid.TryParseExact(leaseToken, "N", out var guid) || guid == Guid.Empty)
            throw new InvalidDataException("The export maintenance lease token is invalid.");
    }

    static void ValidateMaintenanceExportId(string exportId)
    {
        if (string.IsNullOrEmpty(exportId) || exportId.Length != 36 ||
            !exportId.StartsWith("exp_", StringComparison.Ordinal) ||
            !Guid.TryParseExact(exportId[4..], "N", out var guid) ||
            guid == Guid.Empty)
            throw new InvalidDataException(
                "The export maintenance export identity is invalid.");
    }

    static void ValidateMaintenanceKind(string kind)
    {
        if (string.IsNullOrEmpty(kind) ||
            (kind != "staging-cleanup" && kind != "retention-purge"))
            throw new InvalidDataException("The export maintenance kind is invalid.");
    }

    static DateTimeOffset ParseMaintenanceTime(string value, string label)
    {
        if (!DateTimeOffset.TryParseExact(
                value, "O", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind, out var parsed))
            throw new InvalidDataException(
                $"The export maintenance {label} is invalid.");
        // Times are compared in UTC, whatever offset they were written with.
        return parsed.ToUniversalTime();
    }

    static string SanitizeMaintenanceError(string error)
    {
        var sanitized = string.Concat((error ?? "").Select(
            character => char.IsControl(character) ? ' ' : character)).Trim();
        if (sanitized.Length == 0)
            sanitized = "maintenance-held";
        // Control characters become spaces and the text is cut to 240 characters. Blank input
        // becomes "maintenance-held", so the stored error is never empty.
        return sanitized.Length <= 240 ? sanitized : sanitized[..240];
    }

    /// <summary>Test hook: the suppression window, or null to keep the production
    /// time. A test sets this around the specific suppression scenarios; nothing
    /// sets it in production.</summary>
    internal TimeSpan? NothingReadyLongestForTests { get; set; }

    /// <summary>Everything the complete-page gate's answer rests on, in one textual
    /// comparison — the newest batch and its frozen revision, every correction hold
    /// and rebase on it, the current spelling of each of the job's rows, and the job's
    /// evidence revision.</summary>
    string NothingReadyStoreStamp(SqliteTransaction transaction, string jobId)
    {
        // The stamp is digested immediately: hashing keeps the memo small without
        // weakening the comparison. Rows are included verbatim until digest time, so
        // any change to them changes the hash even when no version column exists.
        using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Every query is fed into one running hash in a fixed order; changing the order or the set
        // of queries changes every stamp and drops all remembered answers.
        void Rows(string sql)
            => AppendFreezeRows(digest, transaction, sql, ("$job", jobId));
        Rows(
            "SELECT b.batch_id, r.revision FROM batches b " +
            "LEFT JOIN export_batch_snapshot_revisions r ON r.batch_id=b.batch_id " +
            "WHERE b.batch_id=(SELECT batch_id FROM batches WHERE job_id=$job " +
            "ORDER BY completed_at DESC LIMIT 1);");
        Rows("SELECT * FROM review_rule_change_holds WHERE batch_id=(SELECT batch_id " +
             "FROM batches WHERE job_id=$job ORDER BY completed_at DESC LIMIT 1) " +
             "ORDER BY rowid;");
        Rows("SELECT * FROM confirmation_review_rebases WHERE batch_id=(SELECT batch_id " +
             "FROM batches WHERE job_id=$job ORDER BY completed_at DESC LIMIT 1) " +
             "ORDER BY rowid;");
        Rows("SELECT * FROM jobs WHERE job_id=$job ORDER BY rowid;");
        Rows("SELECT * FROM job_imports WHERE job_id=$job ORDER BY rowid;");
        Rows("SELECT * FROM job_document_types WHERE job_id=$job ORDER BY rowid;");
        Rows("SELECT * FROM job_fields WHERE job_id=$job ORDER BY rowid;");
        Rows("SELECT * FROM job_export_settings WHERE job_id=$job ORDER BY rowid;");
        Rows("SELECT * FROM job_destination_bindings WHERE job_id=$job ORDER BY rowid;");
        Rows("SELECT * FROM job_destination_type_bindings WHERE binding_id IN ("
            + "SELECT binding_id FROM job_destination_bindings WHERE job_id=$job) "
            + "ORDER BY rowid;");
        Rows("SELECT * FROM job_destination_field_bindings WHERE binding_id IN ("
            + "SELECT binding_id FROM job_destination_bindings WHERE job_id=$job) "
            + "ORDER BY rowid;");
        Rows("SELECT * FROM job_destination_unsent_local_fields WHERE binding_id IN ("
            + "SELECT binding_id FROM job_destination_bindings WHERE job_id=$job) "
            + "ORDER BY rowid;");
        Rows("SELECT revision FROM suggestion_evidence_state WHERE job_id=$job;");
        var stamp = Convert.ToHexString(digest.GetHashAndReset()).ToLowerInvariant();
        // The way dates are stored and the host-filing use are added outside the hash, so changing
        // either also misses the cache.
        if (Diagnostics.StoreTypedDatesAsSent)
            stamp += "/dates-as-sent";
        // The host-filing use is part of the stamp too, so an answer remembered under
        // one use does not stand for another.
        return _hostFilingUse is null
            ? stamp : $"{stamp}/{HostFilingUseMoves(jobId)}";
    }

    /// <summary>For a job on autopilot, whether a reviewer is here; for any other job,
    /// null, so the question stays out of the cache key.</summary>
    static bool? NothingReadyReviewer(JobDefinition job)
        => job.ReviewPolicy?.OnAutopilot() == true ? AiReviewWorkstation.ReviewerHere() : null;

    /// <summary>The answer a recent read of this exact state gave, if any — or null when the
    /// state moved, the window ended, or there was nothing worth remembering.</summary>
    LocalExportEligibility KnownNothingReady(string jobId, string storeStamp)
    {
        (NothingReadyStamp stamp, long at, LocalExportEligibility answer) remembered;
        lock (_nothingReady)
        {
            if (!_nothingReady.TryGetValue(jobId, out remembered))
                return null;
        }
        var longest = NothingReadyLongestForTests ?? NothingReadyLongest;
        // A host holding reviews must keep rechecking (see RememberNothingReady): while a
        // release is still refused, nothing in the stored data changes but the reason it is
        // refused does, and the answer remembered earlier must not stand in for it now.
        if (ReviewState.HostWaitReasons is null &&
            string.Equals(remembered.stamp.Store, storeStamp, StringComparison.Ordinal) &&
            Environment.TickCount64 - remembered.at < (long)longest.TotalMilliseconds &&
            // An answer decided with a reviewer present (or absent) must not stand once
            // that has changed.
            (remembered.stamp.ReviewerHere is null ||
             remembered.stamp.ReviewerHere == AiReviewWorkstation.ReviewerHere()))
            return remembered.answer;
        return null;
    }

    void RememberNothingReady(
        string jobId, string stampBefore, NothingReadyStamp seen, LocalExportEligibility answer)
    {
        // Only an answer with nothing eligible is remembered, and only for the state it was
        // read from: a state that moved while the answer was being read is not remembered,
        // because the stamp that would answer for it was computed before the move.
        if (seen is null || answer.Eligible > 0 || answer.EligibleDocumentIds.Count > 0 ||
            !string.Equals(seen.Store, stampBefore, StringComparison.Ordinal) ||
            // A holder still waiting on a release may see a different answer when its next
            // write is admitted, and that is not part of the store stamp. Remembering
            // "not ready" would short-circuit the very recheck the worker performs on its
            // next pass, so a host that holds reviews remembers nothing.
            ReviewState.HostWaitReasons is not null)
        {
            lock (_nothingReady)
                _nothingReady.Remove(jobId);
            return;
        }
        using var guard = Enter("RememberNothingReady");
        lock (_nothingReady)
        {
            // The writability check and the store both happen under the cache lock, so a job that
            // cannot be written is never left with a remembered answer.
            if (!JobMayBeWritten(null, jobId))
                _nothingReady.Remove(jobId);
            else
                _nothingReady[jobId] = (seen, Environment.TickCount64, answer);
        }
    }

    /// <summary>Exports a previous owner left unfinished, with the serialized snapshot still
    /// attached so recovery never has to guess how a document looks. Rows still in their
    /// retry delay are omitted unless ignoreRetryDelay is set.</summary>
    public IReadOnlyList<StoredExport> ListRecoverableExports(
        string exportId = null, int limit = 100, bool ignoreRetryDelay = false)
    {
        using var guard = Enter();
        using var command = RecoverableExportsCommand(
            "snapshot_json, state, verified_at, destination_locator,\n"
            + "local_package_path, purge_eligible_at, failure_code, failure_message,\n"
            + "artifacts_json, attempt_count, export_id, job_id, batch_id, document_id",
            exportId, ignoreRetryDelay, Math.Clamp(limit, 1, 1000));
        return ReadRecoverableExports(command);
    }
    internal IReadOnlyList<(string ExportId, int AttemptCount)> ListRecoverableExportQueue()
    {
        using var guard = EnterRead();
        using var command = RecoverableExportsCommand(
            "export_id, attempt_count", exportId: null, ignoreRetryDelay: false,
            limit: -1, connection: _readConnection);

        using var reader = command.ExecuteReader();
        var queue = new List<(string, int)>();
        while (reader.Read())
            queue.Add((reader.GetString(0), reader.GetInt32(1)));
        return queue;
    }

    internal void MarkExportWaitingForRoom(string exportId, string message)
    {
        using var guard = Enter();
        using var command = _connection.CreateCommand();
        // This only takes an export that is still frozen and has never been attempted, so an
        // export already retried or finished is left alone.
        command.CommandText = """
            UPDATE document_exports
            SET state = $failed, failure_code = 'disk-full', failure_message = $message, updated_at = $updated
            WHERE export_id = $exportId AND state = $frozen AND attempt_count = 0;
            """;
        command.Parameters.AddWithValue("$failed", "failed");
        command.Parameters.AddWithValue("$frozen", "frozen");
        command.Parameters.AddWithValue("$message", message);
        command.Parameters.AddWithValue("$updated", DateTimeOffset.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("$exportId", exportId);
        command.ExecuteNonQuery();
    }

    internal ExportSnapshot FindExportSnapshot(string exportId)
    {
        using var guard = EnterRead();
        using var command = _readConnection.CreateCommand();
        command.CommandText = "SELECT snapshot_json FROM document_exports WHERE export_id = $exportId;";
        command.Parameters.AddWithValue("$exportId", exportId);
        if (command.ExecuteScalar() is not string json)
            return null;
        // A snapshot that cannot be read returns null, the same as a missing export.
        try { return JsonSerializer.Deserialize<ExportSnapshot>(json, _json); }
        catch (JsonException) { return null; }
    }
}
