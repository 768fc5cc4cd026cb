/*
 * Keeps per-job state in the SQLite store: host holds on single documents, job definitions and
 * their date order, and ownership of page-work directories under the data root's work folder. Each
 * write runs inside the guard from Enter and an immediate transaction: it reads the current rows,
 * writes, and commits before it logs or touches in-memory maps. Work-root claims tie a directory
 * name to a job and to an owner process, identified by process id, start ticks and a random token.
 * A release records the claim as completed and then clears the owner, and claims left by dead
 * processes are cleared by ReleaseStaleJobWorkRootClaims. Only an unowned row can be moved into
 * the cleanup queue and deleted.
 */
using ZaldaRen.SemanticReader;

using Microsoft.Data.Sqlite;

using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    public DocumentResult HoldDocumentForHost(
        string jobId, string batchId, string documentId, string cause)
    {
        // The cause is checked before the guard or a transaction is taken, so a cause IsHostHold
        // refuses fails without touching the database.
        if (!IsHostHold(cause)) throw new InvalidDataException(
            "That cause is not one a host may hold a document with.");
        using var guard = Enter(nameof(HoldDocumentForHost));
        DocumentResult updated;
        // With deferred set to false, Microsoft.Data.Sqlite begins an immediate transaction, so
        // the write lock is held from the read through the write.
        using (var transaction = _connection.BeginTransaction(deferred: false))
        {
            var job = ReadJob(transaction, jobId);
            // A missing job, or a document that is not active, returns null despite the non-null
            // return type, and nothing is written.
            if (job is null
                || ReadActiveDocument(transaction, jobId, batchId, documentId) is not ({ } document, var packageId))
                return null!;
            // A document already confirmed as a whole comes back unchanged and is never held.
            if (document.ConfirmedAsWhole) return document;
            // The record keeps the reason and cause the document had before any host hold, so
            // holding twice keeps the first record. Example: a document not read for cause X is
            // held with cause Y, giving the record (time, reason X, X); a second hold with cause Z
            // reuses that record, so a release still restores X.
            var record = IsHostHold(document.NotReadCause) && document.HostHold is not null
                ? document.HostHold
                : new DocumentHostHold(
                    DateTimeOffset.UtcNow.ToString("O"),
                    document.NotReadReason, document.NotReadCause);
            updated = SettleStored(
                job,
                document with
                {
                    NotReadReason = HostHoldReason,
                    NotReadCause = cause,
                    HostHold = record
                },
                packageId);
            WriteSettledDocument(transaction, job, jobId, batchId, documentId, updated);
            transaction.Commit();
        }
        // The log runs only after commit and carries the cause word, not document identifiers.
        EngineLog.Write($"A host held one document as Not read ({EngineLogTerm.Word(cause)}).");
        return updated;
    }

    public DocumentResult ReleaseHostHold(string jobId, string batchId, string documentId)
    {
        using var guard = Enter(nameof(ReleaseHostHold));
        DocumentResult updated;
        using (var transaction = _connection.BeginTransaction(deferred: false))
        {
            var job = ReadJob(transaction, jobId);
            if (job is null
                || ReadActiveDocument(transaction, jobId, batchId, documentId) is not ({ } document, var packageId))
                return null!;
            // A document whose cause is not a host hold comes back as stored with nothing written,
            // so releasing twice is harmless.
            if (!IsHostHold(document.NotReadCause)) return document;
            var prior = document.HostHold;
            // The prior cause is restored only when a prior reason exists; a document held while
            // it had no not-read reason, or one with no hold record, ends with both reason and
            // cause null.
            updated = SettleStored(
                job,
                document with
                {
                    NotReadReason = prior?.PriorReason,
                    NotReadCause = prior?.PriorReason is null ? null : prior.PriorCause,
                    HostHold = null
                },
                packageId);
            WriteSettledDocument(transaction, job, jobId, batchId, documentId, updated);
            transaction.Commit();
        }
        EngineLog.Write($"A host released its hold on one document.");
        return updated;
    }

    /// <summary>
    /// One TableRuleUseCounter per job id is kept in _tableRuleUse and shared by every intake built
    /// for that job.
    /// </summary>
    private IIntakeTableRules ReadIntakeTableRules(string jobId) =>
        new TableRuleIntake(this, jobId,
            _tableRuleUse.GetOrAdd(jobId, _ => new TableRuleUseCounter()));

    /// <summary>
    /// True only when the job row exists and the job is not marked deleted.
    /// </summary>
    private bool JobMayBeWritten(SqliteTransaction? transaction, string jobId)
    {
        return JobExists(transaction, jobId) && !IsDeletedJob(transaction, jobId);
    }

    public JobDefinition JobById(string jobId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(jobId);
        // The result is whatever ReadJob gives inside a snapshot, so an unknown id can yield null
        // rather than throwing.
        return ReadSnapshot((_, transaction) => ReadJob(transaction, jobId));
    }

    internal JobDefinition GetJob(string jobId) => ReadJob(jobId);

    /// <summary>
    /// Stated values win part by part over the stored ones. With a blank job id only the stated
    /// values are used, and when both order and zone are stated no read is made. Otherwise a
    /// callback reads the stored order; a stated order with a null zone takes its zone from the
    /// job.
    /// </summary>
    internal IDisposable JobDates(
        string jobId, DateOrder? statedOrder = null, string? statedTimeZoneId = null)
    {
        if (string.IsNullOrWhiteSpace(jobId))
            return JobDateOrder.Use(statedOrder, statedTimeZoneId);
        if (statedOrder is not null && statedTimeZoneId is not null)
            return JobDateOrder.Use(statedOrder, statedTimeZoneId);
        return JobDateOrder.Use(() =>
        {
            var stored = ReadJobDateOrder(jobId);
            return (statedOrder ?? stored.Order, statedTimeZoneId ?? stored.TimeZoneId);
        });
    }

    private (DateOrder? Order, string? TimeZoneId) ReadJobDateOrder(string jobId)
    {
        // After the connections are disposed no read is tried, and both parts come back null.
        if (Volatile.Read(ref _connectionsDisposed) != 0) return (null, null);
        try
        {
            // Each successful read overwrites the cached value, so the fallback below is always
            // the latest order read.
            return _lastJobDateOrders[jobId] = ReadStoredJobDateOrder(jobId);
        }
        catch (Exception ex) when (ex is SqliteException or JsonException or IOException)
        {
            // On a database, JSON or I/O failure, the last order read for this job is used. When
            // none exists, (null, null) is returned and the log says the process culture applies.
            if (_lastJobDateOrders.TryGetValue(jobId, out var lastKnown))
            {
                EngineLog.Write(
                    $"A job's date order could not be read ({EngineLogTerm.Kind(ex)}); its dates read by the order last read.");
                return lastKnown;
            }
            EngineLog.Write(
                $"A job's date order could not be read ({EngineLogTerm.Kind(ex)}); its dates read by the process culture.");
            return (null, null);
        }
    }

    public IReadOnlyList<JobDefinition> ListJobs(IReadOnlyCollection<string> jobIds)
    {
        ArgumentNullException.ThrowIfNull(jobIds);
        // Blank and duplicate ids are dropped with ordinal comparison; if none remain, an empty
        // list is returned without opening a snapshot.
        var wanted = jobIds.Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.Ordinal).ToArray();
        return wanted.Length == 0 ? []
            : ReadSnapshot((_, transaction) => wanted.Select(id => ReadJob(transaction, id))
                .OfType<JobDefinition>().OrderByDescending(job => job.UpdatedAt)
                .ThenBy(job => job.Name, StringComparer.OrdinalIgnoreCase).ToList());
    }

    public IReadOnlyList<JobDefinition> ListJobs()
    {
        return ReadSnapshot<IReadOnlyList<JobDefinition>>((connection, transaction) =>
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // Jobs with any row in job_imports are left out, and rows whose JSON deserializes to
            // null are skipped.
            command.CommandText = """
                SELECT definition_json FROM jobs
                WHERE NOT EXISTS (
                    SELECT 1 FROM job_imports importing
                    WHERE importing.job_id=jobs.job_id)
                ORDER BY updated_at DESC, name COLLATE NOCASE;
                """;
            using var reader = command.ExecuteReader();
            var jobs = new List<JobDefinition>();
            while (reader.Read()) if (JsonSerializer.Deserialize<JobDefinition>(reader.GetString(0), _json) is { } job) jobs.Add(job);
            return jobs;
        });
    }

    public JobDefinition SaveJob(JobDefinition requested)
    {
        using var guard = Enter(nameof(SaveJob));
        ValidateJob(requested);
        using var transaction = _connection.BeginTransaction(deferred: false);
        // The importing check is skipped when this process is the one running that job's import,
        // so the import itself can save the job.
        if (!_activeJobImports.Contains(requested.Id) && IsImportingJob(transaction, requested.Id))
            throw new InvalidOperationException(
                "That job setup is still being imported and cannot be changed yet.");
        var priorSaved = ReadJob(transaction, requested.Id);
        // The zone is checked only when it differs from the saved one, so a job whose stored zone
        // this computer no longer knows can still be saved unchanged. A blank zone that differs is
        // refused.
        if (requested.TimeZoneId is { } timeZone
            && !string.Equals(timeZone, priorSaved?.TimeZoneId, StringComparison.Ordinal)
            && (string.IsNullOrWhiteSpace(timeZone) || DocumentFacts.KnownZone(timeZone) is null))
            throw new InvalidDataException(
                $"\"{timeZone}\" is not a time zone this computer knows. " +
                "Use an id such as America/New_York.");
        RefuseNewSharedTypeName(priorSaved, requested);
        // When the destination binding names the destination as schema authority, document types
        // and fields must keep the saved shape; other settings may still change.
        if (priorSaved is not null &&
            ReadJobDestinationBinding(
                transaction, requested.Id)?.SchemaAuthority == "destination" &&
            !DestinationOwnedSchemaMatches(priorSaved, requested))
            throw new InvalidDataException(
                "Content Central owns this job's document types and fields. Change recognition and review settings here, or reconcile schema from the destination.");
        var job = SaveJobCore(transaction, requested);
        // This runs before commit and compares the saved job with the one just written in the same
        // transaction.
        RestartDerivationsIfTeachingChanged(transaction, priorSaved, job);
        transaction.Commit();
        // Scalar recipe readings are refreshed only once the save is committed.
        RefreshScalarRecipeReadingsAfterCommit(job.Id);
        return job;
    }

    // Whether AI-reviewed answers teach is read into every derived part; a save that flips it
    // makes the job's derivations start over.
    private void RestartDerivationsIfTeachingChanged(SqliteTransaction transaction, JobDefinition? prior, JobDefinition saved)
    {
        // For a new job the prior value is null, so only a saved job with a stop time set forces a
        // restart.
        if (prior?.LearningStance?.AiReviewTeachingStoppedAt == saved.LearningStance?.AiReviewTeachingStoppedAt) return;
        ForgetDerivations(_documentDerivations, key => key.Job == saved.Id);
    }

    private void RejectUnresolvedAcceptedContentCentralJobShapeChange(
        SqliteTransaction transaction,
        JobDefinition requested)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        // Only proposals with an apply idempotency key are looked at, and only the first row
        // returned is read; with no row the change is allowed.
        command.CommandText = """
            SELECT source_job_fingerprint,
                   json_extract(source_provisioning_request_json,'$.mode'),
                   source_filing_plan_json
            FROM content_central_pending_proposals
            WHERE job_id=$jobId AND apply_idempotency_key IS NOT NULL;
            """;
        command.Parameters.AddWithValue("$jobId", requested.Id);
        using var reader = command.ExecuteReader();
        if (!reader.Read()) return;
        // A null fingerprint means the accepted setup is still being resolved, so every change is
        // refused until it is.
        if (reader.IsDBNull(0))
            throw new InvalidDataException(
                "Content Central is still resolving the accepted setup. Reopen Export to finish it before changing this job.");
        var fingerprint = reader.GetString(0);
        // A missing mode is read as "create-new" and a missing filing plan as null; a plan that
        // deserializes to null throws.
        var mode = reader.IsDBNull(1) ? "create-new" : reader.GetString(1);
        var proposal = reader.IsDBNull(2) ? null
            : JsonSerializer.Deserialize<FilingPlan>(reader.GetString(2), _json)
                ?? throw new InvalidDataException("The accepted Content Central filing proposal is unreadable.");
        // The fingerprint is recomputed from the requested job, so any change to what it covers
        // (name, document types, fields) makes it differ and is refused; the comparison ignores
        // case.
        if (!fingerprint.Equals(ContentCentralIntegrationManager.ProvisioningSourceFingerprint(
                ContentCentralView(transaction, requested), mode, proposal), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(
                "Content Central is still resolving the accepted setup. Finish it before changing the job name, document types, or fields.");
    }

    /// <summary>
    /// Blank terms are dropped and the rest trimmed, lower-cased, deduplicated and sorted
    /// ordinally. Example: [" Tax ", "tax", "", "Audit"] gives ["audit", "tax"].
    /// </summary>
    private static List<string> NormalizedProfileTerms(IReadOnlyList<string> terms) =>
        terms.Where(term => !string.IsNullOrWhiteSpace(term))
            .Select(term => term.Trim().ToLowerInvariant())
            .Distinct(StringComparer.Ordinal).OrderBy(term => term, StringComparer.Ordinal).ToList();

    /// <summary>
    /// Types and fields are matched by id, so their order may differ. Only name and status of
    /// types, and name, kind, required and multiple of fields, are compared; other properties may
    /// change. SingleOrDefault throws if the requested job repeats an id.
    /// </summary>
    private static bool DestinationOwnedSchemaMatches(JobDefinition existing, JobDefinition requested)
    {
        if (existing.DocumentTypes.Count != requested.DocumentTypes.Count) return false;
        foreach (var type in existing.DocumentTypes)
        {
            var candidate = requested.DocumentTypes.SingleOrDefault(value => value.Id == type.Id);
            if (candidate is null || candidate.Name != type.Name || candidate.Status != type.Status ||
                candidate.Fields.Count != type.Fields.Count) return false;
            foreach (var field in type.Fields)
            {
                var requestedField = candidate.Fields.SingleOrDefault(value => value.Id == field.Id);
                if (requestedField is null || requestedField.Name != field.Name || requestedField.Kind != field.Kind ||
                    requestedField.Required != field.Required || requestedField.Multiple != field.Multiple)
                    return false;
            }
        }
        return true;
    }

    public void ClaimJobWorkRoot(string jobId, string rootName)
    {
        ValidateJobWorkRootName(rootName);
        // A fresh token per claim lets later removals tell this claim apart from an older or newer
        // one for the same key.
        var claimToken = Guid.NewGuid().ToString("N");
        var localKey = JobWorkClaimKey(jobId, rootName);
        using var guard = Enter(nameof(ClaimJobWorkRoot));
        using var transaction = _connection.BeginTransaction(deferred: false);
        if (!JobExists(transaction, jobId) || IsDeletedJob(transaction, jobId))
            throw new InvalidOperationException(
                "That job was permanently deleted, so new page work cannot start.");
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        // A new root is inserted. An existing row is taken over only when it belongs to the same
        // job and has no owner; otherwise the WHERE on DO UPDATE stops the update, no row changes,
        // and the claim is refused below.
        command.CommandText = """
            INSERT INTO job_work_roots(
                root_name,job_id,owner_process_id,owner_process_started_utc_ticks,
                owner_claim_token,claimed_at,released_at)
            VALUES($root,$jobId,$pid,$started,$token,$now,NULL)
            ON CONFLICT(root_name) DO UPDATE SET
                owner_process_id=excluded.owner_process_id,
                owner_process_started_utc_ticks=excluded.owner_process_started_utc_ticks,
                owner_claim_token=excluded.owner_claim_token,
                claimed_at=excluded.claimed_at,released_at=NULL
            WHERE job_work_roots.job_id=excluded.job_id
              AND job_work_roots.owner_process_id IS NULL;
            """;
        command.Parameters.AddWithValue("$root", rootName);
        command.Parameters.AddWithValue("$jobId", jobId);
        command.Parameters.AddWithValue("$pid", WorkOwnerProcessId);
        command.Parameters.AddWithValue("$started", WorkOwnerProcessStartedUtcTicks);
        command.Parameters.AddWithValue("$token", claimToken);
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        if (command.ExecuteNonQuery() != 1)
            throw new InvalidOperationException(
                "That page-work directory is already owned by another active operation.");
        transaction.Commit();
        // After commit, any completed-claim record left for this key is dropped and the new token
        // recorded as owned.
        CompletedJobWorkClaims.TryRemove(localKey, out _);
        _ownedJobWorkClaims[localKey] = claimToken;
    }

    /// <summary>
    /// Gives up this process's claim on a page-work root. The claim is recorded as completed
    /// first, so a release the database refuses now is finished by a later pass.
    /// </summary>
    public void ReleaseJobWorkRoot(string jobId, string rootName)
    {
        ValidateJobWorkRootName(rootName);
        var localKey = JobWorkClaimKey(jobId, rootName);
        // Nothing happens when this process holds no token for the key, such as a root it never
        // claimed or already released.
        if (!_ownedJobWorkClaims.TryGetValue(localKey, out var claimToken))
            return;
        CompletedJobWorkClaims[localKey] = new CompletedJobWorkClaim(_dataRoot, jobId, rootName, claimToken);
        using var guard = Enter(nameof(ReleaseJobWorkRoot));
        using var transaction = _connection.BeginTransaction(deferred: false);
        // Every completed claim recorded so far is released in this pass, not only the one just
        // added.
        ReleaseCompletedJobWorkRootClaims(transaction);
        transaction.Commit();
    }

    public void DiscardReleasedJobWorkRoot(string jobId, string rootName)
    {
        ValidateJobWorkRootName(rootName);
        using var guard = Enter(nameof(DiscardReleasedJobWorkRoot));
        using (var transaction = _connection.BeginTransaction(deferred: false))
        {
            using (var owner = _connection.CreateCommand())
            {
                owner.Transaction = transaction;
                owner.CommandText = """
                    SELECT owner_process_id FROM job_work_roots
                    WHERE root_name=$root AND job_id=$jobId;
                    """;
                owner.Parameters.AddWithValue("$root", rootName);
                owner.Parameters.AddWithValue("$jobId", jobId);
                // A row that still has an owner blocks the discard; a missing row makes
                // ExecuteScalar return null and passes.
                if (owner.ExecuteScalar() is not null and not DBNull)
                    throw new InvalidOperationException(
                        "The page-work directory is still active and cannot be discarded.");
            }
            using (var command = _connection.CreateCommand())
            {
                command.Transaction = transaction;
                // The queue keys entries by batch_id, which takes the root name. A row is copied
                // only while it is unowned; on conflict the queue time is refreshed and last_error
                // cleared, but attempt_count is kept.
                command.CommandText = """
                    INSERT INTO job_work_cleanup_queue(
                        batch_id,job_id,queued_at,attempt_count,last_error)
                    SELECT root_name,job_id,$now,0,NULL
                    FROM job_work_roots
                    WHERE root_name=$root AND job_id=$jobId
                      AND owner_process_id IS NULL
                    ON CONFLICT(batch_id) DO UPDATE SET
                        job_id=excluded.job_id,queued_at=excluded.queued_at,last_error=NULL;
                    """;
                command.Parameters.AddWithValue("$root", rootName);
                command.Parameters.AddWithValue("$jobId", jobId);
                command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
                // No row copied means the work-root row is gone. That is accepted only when a
                // queue entry for this root and job already exists, as with a discard repeated
                // after the row was deleted.
                if (command.ExecuteNonQuery() != 1)
                {
                    using var existing = _connection.CreateCommand();
                    existing.Transaction = transaction;
                    existing.CommandText = """
                        SELECT 1 FROM job_work_cleanup_queue
                        WHERE batch_id=$root AND job_id=$jobId;
                        """;
                    existing.Parameters.AddWithValue("$root", rootName);
                    existing.Parameters.AddWithValue("$jobId", jobId);
                    if (existing.ExecuteScalar() is null)
                        throw new InvalidOperationException(
                            "The released page-work ownership could not be transferred to cleanup.");
                }
            }
            using (var delete = _connection.CreateCommand())
            {
                delete.Transaction = transaction;
                delete.CommandText = """
                    DELETE FROM job_work_roots
                    WHERE root_name=$root AND job_id=$jobId
                      AND owner_process_id IS NULL;
                    """;
                delete.Parameters.AddWithValue("$root", rootName);
                delete.Parameters.AddWithValue("$jobId", jobId);
                _ = delete.ExecuteNonQuery();
            }
            transaction.Commit();
        }
        // Cleanup is tried only after the queue entry and the deletion are committed.
        TryCompleteJobWorkCleanup(rootName);
    }

    private string JobWorkClaimKey(string jobId, string rootName) =>
        string.Join('\u001f', _dataRoot.ToUpperInvariant(), jobId, rootName);

    private void RemoveOwnedJobWorkClaim(string localKey, string claimToken) =>
        ((ICollection<KeyValuePair<string, string>>)_ownedJobWorkClaims)
            .Remove(new(localKey, claimToken));

    private static void RemoveCompletedJobWorkClaim(
        string localKey, CompletedJobWorkClaim completedClaim) =>
        ((ICollection<KeyValuePair<string, CompletedJobWorkClaim>>)
            CompletedJobWorkClaims).Remove(new(localKey, completedClaim));

    private static void ValidateJobWorkRootName(string? rootName)
    {
        // A valid name has 1 to 100 characters, all letters, digits, dot, underscore or hyphen,
        // and is not "." or "..". Example: "batch-01" passes, "a/b" fails.
        if (string.IsNullOrWhiteSpace(rootName) || rootName.Length > 100
            || rootName is "." or ".."
            || !Regex.IsMatch(rootName, "^[a-zA-Z0-9._-]+$"))
            throw new InvalidDataException("The page-work directory identity is invalid.");
    }

    private string? TryJobWorkRootName(string previewPath)
    {
        // Relative paths are resolved each time and not cached. Results for full paths, null ones
        // included, are cached, and the whole cache is cleared once it passes 200,000 entries.
        if (!Path.IsPathFullyQualified(previewPath))
            return ReadJobWorkRootName(previewPath);
        if (_workRootNames.TryGetValue(previewPath, out var cached)) return cached;
        if (_workRootNames.Count > 200_000) _workRootNames.Clear();
        return _workRootNames[previewPath] = ReadJobWorkRootName(previewPath);
    }

    private string? ReadJobWorkRootName(string previewPath)
    {
        try
        {
            // The path must resolve inside the data root's work folder; its first segment below
            // that folder is the root name.
            var workRoot = Path.GetFullPath(Path.Combine(_dataRoot, "work"))
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var fullPath = Path.GetFullPath(previewPath);
            var relative = Path.GetRelativePath(workRoot, fullPath);
            if (Path.IsPathRooted(relative) || relative == ".." ||
                relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) ||
                relative.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal))
                return null;
            var separator = relative.IndexOfAny([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar]);
            // A separator is required after the first segment, so a path naming the root directory
            // itself yields null. Example: work/batch-7/page1.png gives "batch-7", while
            // work/batch-7 gives null.
            if (separator <= 0) return null;
            var rootName = relative[..separator];
            // Only names starting with "batch-", ignoring case, are page-work roots; names that
            // fail validation throw and become null through the catch below.
            if (!rootName.StartsWith("batch-", StringComparison.OrdinalIgnoreCase))
                return null;
            ValidateJobWorkRootName(rootName);
            return rootName;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException
            or PathTooLongException or InvalidDataException)
        {
            return null;
        }
    }

    private void ReleaseStaleJobWorkRootClaims(SqliteTransaction? transaction = null)
    {
        // Completed claims are released first, then owners are collected before any row is
        // updated.
        ReleaseCompletedJobWorkRootClaims(transaction);
        var owners = new List<(int ProcessId, long StartedUtcTicks)>();
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = """
                SELECT DISTINCT owner_process_id,owner_process_started_utc_ticks
                FROM job_work_roots WHERE owner_process_id IS NOT NULL;
                """;
            using var reader = command.ExecuteReader();
            while (reader.Read()) owners.Add((reader.GetInt32(0), reader.GetInt64(1)));
        }
        foreach (var owner in owners)
        {
            // An owner whose process instance is alive for that id and start time keeps all its
            // claims.
            if (IsProcessInstanceAlive(
                owner.ProcessId, owner.StartedUtcTicks, "job-work-root"))
                continue;
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            // Every row owned by a dead process instance loses its owner and token; released_at
            // keeps its first value through COALESCE.
            command.CommandText = """
                UPDATE job_work_roots
                SET owner_process_id=NULL,owner_process_started_utc_ticks=NULL,
                    owner_claim_token=NULL,released_at=COALESCE(released_at,$now)
                WHERE owner_process_id=$pid AND owner_process_started_utc_ticks=$started;
                """;
            command.Parameters.AddWithValue("$pid", owner.ProcessId);
            command.Parameters.AddWithValue("$started", owner.StartedUtcTicks);
            command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
            _ = command.ExecuteNonQuery();
        }
    }
}
