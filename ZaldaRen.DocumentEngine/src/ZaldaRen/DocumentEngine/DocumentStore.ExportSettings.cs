/*
 * Stores and reads each job's export settings, scheduled-export dispatch state and Content Central
 * apply journal in SQLite, and previews how a filing plan would place a job's latest batch. Every
 * settings write goes through SaveExportSettingsCore inside a caller's transaction, after a
 * journal check. Plain saves are refused while any accepted apply for the job is unresolved. The
 * accepted-apply save instead requires its matching completed entry and archives it in the same
 * transaction. Scheduled exports are claimed once per job and local date by an upsert on
 * export_dispatch_state, and a claim can be released by clearing that date.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore
{
    /// <summary>
    /// Returns the settings of enabled jobs in job_id order. Jobs whose settings read comes back
    /// null are left out.
    /// </summary>
    public IReadOnlyList<ExportJobSettings> ListEnabledExportSettings()
    {
        using var guard = Enter("ListEnabledExportSettings");
        using var command = _connection.CreateCommand();
        command.CommandText = "SELECT job_id FROM job_export_settings WHERE enabled = 1 ORDER BY job_id;";
        var jobIds = new List<string>();
        // All ids are gathered and the reader is closed before ReadExportSettings runs on the same
        // connection.
        using (var reader = command.ExecuteReader())
        {
            while (reader.Read())
            {
                jobIds.Add(reader.GetString(0));
            }
        }
        var settings = new List<ExportJobSettings>(jobIds.Count);
        foreach (var jobId in jobIds)
        {
            // Settings that cannot be read are skipped so the other jobs still export.
            try
            {
                var exportSettings = ReadExportSettings(_connection, null, jobId);
                if (exportSettings is not null) settings.Add(exportSettings);
            }
            catch (Exception error) when (error is System.Text.Json.JsonException or FormatException or InvalidDataException or OverflowException)
            {
                // The log line carries the job id and the exception's type name, not its message.
                EngineLog.Write($"Export settings for {EngineLogTerm.Word(jobId)} were skipped after {EngineLogTerm.Word(error.GetType().Name)}.");
            }
        }
        return settings;
    }
    /// <summary>
    /// Returns false when there is no row, when the column is NULL (ExecuteScalar then gives
    /// DBNull, not a string), or when the stored text differs. The comparison is ordinal against
    /// the yyyy-MM-dd invariant form, so the claim methods must write that exact form.
    /// </summary>
    public bool ScheduledExportCompleted(string jobId, DateOnly localDate)
    {
        using var guard = EnterRead();
        using var command = _readConnection.CreateCommand();
        command.CommandText = "SELECT last_scheduled_local_date FROM export_dispatch_state WHERE job_id = $jobId;";
        command.Parameters.AddWithValue("$jobId", jobId);
        return command.ExecuteScalar() is string value && value.Equals(localDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal);
    }
    /// <summary>
    /// Gives null for a missing row, a NULL column, or text that is not exactly yyyy-MM-dd.
    /// </summary>
    internal DateOnly? LastScheduledExportDate(string jobId)
    {
        using var guard = EnterRead();
        using var command = _readConnection.CreateCommand();
        command.CommandText = "SELECT last_scheduled_local_date FROM export_dispatch_state WHERE job_id = $jobId;";
        command.Parameters.AddWithValue("$jobId", jobId);
        if (command.ExecuteScalar() is not string value || !DateOnly.TryParseExact(value, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var date)) return null;
        return date;
    }
    /// <summary>
    /// Returns true only for the call that stores a new date for the job. A first call for a date
    /// inserts or updates one row and returns true. A repeat call for the same date fails the
    /// upsert's WHERE and changes nothing, so it returns false. A call for the next day updates the
    /// row and returns true again.
    /// </summary>
    public bool ClaimScheduledExport(string jobId, DateOnly localDate)
    {
        using var guard = Enter("ClaimScheduledExport");
        using var transaction = _connection.BeginTransaction();
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        // Race-free claim: change exactly one row's date field to a new value.
        command.CommandText = """
INSERT INTO export_dispatch_state(job_id, last_scheduled_local_date, last_attempt_at)
VALUES($jobId, $date, $now)
ON CONFLICT(job_id) DO UPDATE SET
    last_scheduled_local_date = excluded.last_scheduled_local_date,
    last_attempt_at = excluded.last_attempt_at
WHERE export_dispatch_state.last_scheduled_local_date IS NULL
   OR export_dispatch_state.last_scheduled_local_date <> excluded.last_scheduled_local_date;
""";
        command.Parameters.AddWithValue("$jobId", jobId);
        command.Parameters.AddWithValue("$date", localDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)); command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        // The row count is 1 for both the insert and the allowed update. It is 0 when the WHERE
        // skips the update.
        var claimed = command.ExecuteNonQuery() == 1;
        // The commit also happens when nothing was claimed. In that case last_attempt_at keeps its
        // earlier value.
        transaction.Commit();
        return claimed;
    }
    /// <summary>
    /// Clears the date only while it still equals localDate, so a claim for a different date is
    /// left in place. Afterwards the IS NULL branch lets ClaimScheduledExport claim the same date
    /// again. The number of changed rows is not checked.
    /// </summary>
    public void ReleaseScheduledExportClaim(string jobId, DateOnly localDate)
    {
        using var guard = Enter("ReleaseScheduledExportClaim");
        using var command = _connection.CreateCommand();
        command.CommandText = """
UPDATE export_dispatch_state
SET last_scheduled_local_date = NULL, last_attempt_at = $now
WHERE job_id = $jobId AND last_scheduled_local_date = $date;
""";
        command.Parameters.AddWithValue("$jobId", jobId);
        command.Parameters.AddWithValue("$date", localDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)); command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O")); command.ExecuteNonQuery();
    }

    public FilingPlan BuildStarterFilingPlan(string jobId)
    {
        using var guard = Enter("BuildStarterFilingPlan");
        // A missing job raises InvalidDataException instead of building a plan from null.
        return FilingPlanEvaluator.StarterPlan(ReadJob(jobId) ?? throw new InvalidDataException("That job no longer exists."));
    }

    /// <summary>
    /// The journal check and the write share one transaction. If either throws, disposing the
    /// uncommitted transaction leaves nothing written.
    /// </summary>
    public ExportJobSettings SaveExportSettings(ExportJobSettings requested)
    {
        using var guard = Enter("SaveExportSettings");
        using var transaction = _connection.BeginTransaction();
        RejectUnresolvedAcceptedContentCentralApply(transaction, requested.JobId);
        var saved = SaveExportSettingsCore(transaction, requested);
        transaction.Commit();
        return saved;
    }

    // Writes a job's export settings in the open transaction, one row per job, under the next
    // settings revision, and returns them as stored.
    private ExportJobSettings SaveExportSettingsCore(SqliteTransaction transaction, ExportJobSettings requested)
    {
        // The job is re-checked inside the transaction so settings are never written for a job
        // that is gone.
        _ = ReadJob(transaction, requested.JobId) ?? throw new InvalidDataException("That job no longer exists.");
        // Revisions start at 0 and grow by one per save. A stored revision of 4 gives 5.
        var revision = ReadExportSettings(_connection, transaction, requested.JobId) is { } stored ? stored.Revision + 1 : 0L;
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        // The row is replaced by delete then insert. Any column not listed here takes its default
        // on the new row. The enabled column is the one ListEnabledExportSettings filters on.
        command.CommandText = """
            DELETE FROM job_export_settings WHERE job_id=$job;
            INSERT INTO job_export_settings(job_id,destination_root,trigger_mode,pdf_profile,retention_days,
                filing_plan_json,filing_plan_version,updated_at,schedule_local_time,schedule_time_zone,enabled,
                local_store_root,destination_kind,destination_binding_id,settings_revision,exceptions_root,
                export_files,type_routes)
            VALUES($job,$root,$trigger,$profile,$retention,$plan,$version,$now,$time,$zone,$enabled,
                $store,$kind,$binding,$revision,$exceptions,$files,$routes);
            """;
        command.Parameters.AddWithValue("$job", requested.JobId);
        command.Parameters.AddWithValue("$root", requested.DestinationRoot);
        command.Parameters.AddWithValue("$trigger", requested.TriggerMode);
        command.Parameters.AddWithValue("$profile", requested.PdfProfile);
        // Nullable values are sent as DBNull.Value so that SQL NULL is stored.
        command.Parameters.AddWithValue("$retention", (object?)requested.RetentionDays ?? DBNull.Value);
        // The plan is stored as JSON with the shared _json options. Its version also goes in its
        // own column.
        command.Parameters.AddWithValue("$plan", JsonSerializer.Serialize(requested.FilingPlan, _json));
        command.Parameters.AddWithValue("$version", requested.FilingPlan.Version);
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("$time", (object?)requested.ScheduleLocalTime ?? DBNull.Value);
        command.Parameters.AddWithValue("$zone", (object?)requested.ScheduleTimeZone ?? DBNull.Value);
        command.Parameters.AddWithValue("$enabled", requested.Enabled ? 1 : 0);
        command.Parameters.AddWithValue("$store", (object?)requested.LocalStoreRoot ?? DBNull.Value);
        command.Parameters.AddWithValue("$kind", requested.DestinationKind);
        command.Parameters.AddWithValue("$binding", (object?)requested.DestinationBindingId ?? DBNull.Value);
        command.Parameters.AddWithValue("$revision", revision);
        command.Parameters.AddWithValue("$exceptions", (object?)requested.ExceptionsRoot ?? DBNull.Value);
        command.Parameters.AddWithValue("$files", requested.Files);
        command.Parameters.AddWithValue("$routes", JsonSerializer.Serialize(requested.TypeRoutes, _json));
        command.ExecuteNonQuery();
        // Re-reading inside the transaction returns the stored form, including the new revision.
        // The row was just inserted, so the result is taken as non-null.
        return ReadExportSettings(_connection, transaction, requested.JobId)!;
    }

    /// <summary>Atomically saves an export configuration and the concrete destination binding it selects.</summary>
    public ExportConfigurationResult SaveExportConfiguration(ExportJobSettings requested, JobDestinationBinding requestedBinding)
    {
        // The binding is saved first so that its BindingId can be copied into the settings with a
        // with-expression. Both rows are committed together, or neither is if a step throws.
        using var guard = Enter("SaveExportConfiguration");
        using var transaction = _connection.BeginTransaction();
        RejectUnresolvedAcceptedContentCentralApply(transaction, requested.JobId);
        if (!requested.JobId.Equals(requestedBinding.JobId, StringComparison.Ordinal))
            throw new InvalidDataException("The destination binding belongs to a different job.");
        var binding = SaveJobDestinationBindingCore(transaction, requestedBinding, requested);
        var saved = SaveExportSettingsCore(transaction, requested with { DestinationBindingId = binding.BindingId });
        transaction.Commit();
        return new ExportConfigurationResult(saved, binding);
    }

    /// <summary>Atomically saves the configuration of a completed Content Central setup and archives its journal entry.</summary>
    internal ExportConfigurationResult SaveAcceptedContentCentralApplyConfiguration(
        ExportJobSettings requested,JobDestinationBinding requestedBinding,string connectionId,
        string planId,string planFingerprint,string idempotencyKey)
    {
        // RejectUnresolvedAcceptedContentCentralApply is not called here: the completed entry this
        // method requires has an idempotency key, so that check would always refuse. The steps run
        // in order: job match, completed-entry check, binding, settings, then archive with the
        // resulting revisions.
        using var guard = Enter("SaveAcceptedContentCentralApplyConfiguration");
        // BEGIN IMMEDIATE: take the write lock up front instead of upgrading a deferred reader.
        using var transaction=_connection.BeginTransaction(deferred:false);
        if(!requested.JobId.Equals(requestedBinding.JobId,StringComparison.Ordinal))
            throw new InvalidDataException("The destination binding belongs to a different job.");
        RequireCompletedAcceptedContentCentralApply(transaction,requested.JobId,connectionId,planId,
            planFingerprint,idempotencyKey);
        var binding=SaveJobDestinationBindingCore(transaction,requestedBinding,requested);
        var saved=SaveExportSettingsCore(transaction,requested with{DestinationBindingId=binding.BindingId});
        ArchiveCompletedContentCentralApply(transaction,requested.JobId,connectionId,planId,
            planFingerprint,idempotencyKey,binding.BindingId,binding.BindingRevision,saved.Revision);
        transaction.Commit();
        return new ExportConfigurationResult(saved,binding);
    }

    /// <summary>
    /// Copies the matching completed journal row into the history table, then deletes it. Each step
    /// must affect exactly one row or it throws, and the caller's transaction is then disposed
    /// without commit. The history row gets a new 32-hex-digit random id, the committed binding and
    /// settings revisions, archived_at set to now, and resolution 'completed'. accepted_at falls
    /// back to updated_at when no apply time was recorded.
    /// </summary>
    private void ArchiveCompletedContentCentralApply(
        Microsoft.Data.Sqlite.SqliteTransaction transaction,string jobId,string connectionId,
        string planId,string planFingerprint,string idempotencyKey,string bindingId,int bindingRevision,
        long settingsRevision)
    {
        using(var archive=_connection.CreateCommand())
        {
            archive.Transaction=transaction;
            // planId and planFingerprint are compared case-insensitively through lower() on the
            // values taken out of plan_json.
            archive.CommandText="""
INSERT INTO content_central_provisioning_history(
    history_id,job_id,connection_id,plan_json,source_provisioning_request_json,
    source_destination_binding_json,source_filing_plan_json,
    source_job_fingerprint,apply_operation_id,apply_state,
    apply_idempotency_key,apply_outcome_known,apply_error_code,apply_error_message,
    apply_accepted_at,apply_result_json,committed_binding_id,
    committed_binding_revision,committed_settings_revision,
    accepted_at,archived_at,resolution)
SELECT lower(hex(randomblob(16))),job_id,connection_id,plan_json,
    source_provisioning_request_json,source_destination_binding_json,
    source_filing_plan_json,source_job_fingerprint,apply_operation_id,
    apply_state,apply_idempotency_key,apply_outcome_known,
    apply_error_code,apply_error_message,apply_accepted_at,apply_result_json,
    $bindingId,$bindingRevision,$settingsRevision,
    COALESCE(apply_accepted_at,updated_at),$now,'completed'
FROM content_central_pending_proposals
WHERE job_id=$jobId AND connection_id=$connection
  AND lower(json_extract(plan_json,'$.planId'))=lower($planId)
  AND lower(json_extract(plan_json,'$.planFingerprint'))=lower($fingerprint)
  AND apply_idempotency_key=$key
  AND apply_state='completed' AND apply_outcome_known=1
  AND apply_result_json IS NOT NULL;
""";
            archive.Parameters.AddWithValue("$jobId",jobId);
            archive.Parameters.AddWithValue("$connection",connectionId);
            archive.Parameters.AddWithValue("$planId",planId);
            archive.Parameters.AddWithValue("$fingerprint",planFingerprint);
            archive.Parameters.AddWithValue("$key",idempotencyKey);
            archive.Parameters.AddWithValue("$bindingId",bindingId);
            archive.Parameters.AddWithValue("$bindingRevision",bindingRevision);
            archive.Parameters.AddWithValue("$settingsRevision",settingsRevision);
            archive.Parameters.AddWithValue("$now",DateTimeOffset.UtcNow.ToString("O"));
            // A count of 0 means no entry matched. A count above 1 means several rows matched the
            // same filters. Both abort.
            if(archive.ExecuteNonQuery()!=1)throw new InvalidDataException(
                "The completed Content Central setup could not be archived exactly once.");
        }
        using var delete=_connection.CreateCommand();
        delete.Transaction=transaction;
        // The delete leaves out the apply_result_json condition. Within this transaction the row
        // just copied still matches, so exactly one row is expected.
        delete.CommandText="""
DELETE FROM content_central_pending_proposals
WHERE job_id=$jobId AND connection_id=$connection
  AND lower(json_extract(plan_json,'$.planId'))=lower($planId)
  AND lower(json_extract(plan_json,'$.planFingerprint'))=lower($fingerprint)
  AND apply_idempotency_key=$key
  AND apply_state='completed' AND apply_outcome_known=1;
""";
        delete.Parameters.AddWithValue("$jobId",jobId);
        delete.Parameters.AddWithValue("$connection",connectionId);
        delete.Parameters.AddWithValue("$planId",planId);
        delete.Parameters.AddWithValue("$fingerprint",planFingerprint);
        delete.Parameters.AddWithValue("$key",idempotencyKey);
        if(delete.ExecuteNonQuery()!=1)throw new InvalidDataException(
            "The completed Content Central setup journal changed before local commit.");
    }

    /// <summary>
    /// Any pending proposal for the job with a non-null idempotency key blocks the save, whatever
    /// its connection or state.
    /// </summary>
    private void RejectUnresolvedAcceptedContentCentralApply(
        Microsoft.Data.Sqlite.SqliteTransaction transaction,string jobId)
    {
        using var command=_connection.CreateCommand();
        command.Transaction=transaction;
        command.CommandText="""
SELECT EXISTS(
    SELECT 1 FROM content_central_pending_proposals
    WHERE job_id=$jobId AND apply_idempotency_key IS NOT NULL);
""";
        command.Parameters.AddWithValue("$jobId",jobId);
        // EXISTS yields 0 or 1. It is converted with the invariant culture before comparing.
        if(Convert.ToInt32(command.ExecuteScalar(),System.Globalization.CultureInfo.InvariantCulture)!=0)
            throw new InvalidDataException(
                "Content Central is still resolving the accepted setup. Reopen Export to continue it before changing export settings.");
    }

    /// <summary>
    /// Uses the same filters as the archive insert, so a later archive step has exactly the kind of
    /// row it copies.
    /// </summary>
    private void RequireCompletedAcceptedContentCentralApply(
        Microsoft.Data.Sqlite.SqliteTransaction transaction,string jobId,string connectionId,
        string planId,string planFingerprint,string idempotencyKey)
    {
        using var command=_connection.CreateCommand();
        command.Transaction=transaction;
        command.CommandText="""
SELECT EXISTS(
    SELECT 1 FROM content_central_pending_proposals
    WHERE job_id=$jobId AND connection_id=$connection
      AND lower(json_extract(plan_json,'$.planId'))=lower($planId)
      AND lower(json_extract(plan_json,'$.planFingerprint'))=lower($fingerprint)
      AND apply_idempotency_key=$key
      AND apply_state='completed' AND apply_outcome_known=1
      AND apply_result_json IS NOT NULL);
""";
        command.Parameters.AddWithValue("$jobId",jobId);
        command.Parameters.AddWithValue("$connection",connectionId);
        command.Parameters.AddWithValue("$planId",planId);
        command.Parameters.AddWithValue("$fingerprint",planFingerprint);
        command.Parameters.AddWithValue("$key",idempotencyKey);
        if(Convert.ToInt32(command.ExecuteScalar(),System.Globalization.CultureInfo.InvariantCulture)==0)
            throw new InvalidDataException(
                "The Content Central setup has not reached the accepted completed operation this configuration belongs to.");
    }

    /// <summary>
    /// Checks each type route by kind and throws InvalidDataException with a user-facing message on
    /// the first bad one. Returns true only when the job's own destination is filesystem and some
    /// content-central route found a stored job binding of kind content-central. ToDictionary
    /// throws if the job types or the previous routes repeat an id.
    /// </summary>
    private bool ValidateTypeRoutes(
        Microsoft.Data.Sqlite.SqliteTransaction transaction,JobDefinition job,
        ExportJobSettings requested,IReadOnlyList<ExportTypeRoute> typeRoutes,
        ExportJobSettings? previous,string? localStoreRoot,string? exceptionsRoot)
    {
        var typeNames = job.DocumentTypes.ToDictionary(type => type.Id, type => type.Name, StringComparer.Ordinal);
        var old = (previous?.TypeRoutes ?? Array.Empty<ExportTypeRoute>()).ToDictionary(route => route.DocumentTypeId, StringComparer.Ordinal);
        var deferred = false;
        foreach (var route in typeRoutes)
        {
            // Messages use the type's name, or "this type" when the id is not among the job's
            // types.
            var name = typeNames.GetValueOrDefault(route.DocumentTypeId, "this type");
            old.TryGetValue(route.DocumentTypeId, out var previousRoute);
            // A null kind is looked up as an empty string.
            if (!ExportVocabulary.TypeRouteKinds.Contains(route.Kind ?? ""))
                throw new InvalidDataException("Choose where " + name + " goes: the job's destination, a folder, Content Central or a cloud folder.");
            switch (route.Kind)
            {
                case "filesystem":
                    if (string.IsNullOrWhiteSpace(route.DestinationRoot))
                    {
                        // A blank folder is kept only when the previous route for this type was
                        // also filesystem with no folder.
                        if (previousRoute is { Kind: "filesystem", DestinationRoot: null }) break;
                        throw new InvalidDataException("Choose a folder for " + name + ".");
                    }
                    var kindLabel = "folder for " + name;
                    // The folder must stay apart from the backup copy folder and, when one is set,
                    // from the exceptions folder. It then passes the default-backup-folder check,
                    // which is given the previous folder, and the adapter's root validation.
                    if (PathsOverlap(route.DestinationRoot, localStoreRoot!))
                        throw new InvalidDataException($"The {kindLabel} and {EngineText.ProductName}'s backup copy folder must be separate.");
                    if (exceptionsRoot is not null && PathsOverlap(route.DestinationRoot, exceptionsRoot))
                        throw new InvalidDataException($"The {kindLabel} and the folder for documents {EngineText.ProductName} can't file must be separate.");
                    RejectInsideDefaultBackupCopyFolder(route.DestinationRoot, kindLabel, previousRoute?.DestinationRoot);
                    FileSystemExportAdapter.ValidateRoot(route.DestinationRoot, kindLabel);
                    break;
                case "content-central":
                    // The stored job binding is read once for each content-central route.
                    var documentBinding = ReadJobDestinationBinding(transaction, requested.JobId);
                    if (documentBinding?.DestinationKind == "content-central")
                        deferred = true;
                    break;
                case "cloud":
                    // An empty cloud folder is accepted only when the earlier cloud route had none either.
                    if (string.IsNullOrWhiteSpace(route.CloudDestinationId) && (previousRoute?.Kind != "cloud" || previousRoute.CloudDestinationId is not null))
                        throw new InvalidDataException("Choose a cloud folder for " + name + ".");
                    break;
            }
        }
        return requested.DestinationKind == "filesystem" && deferred;
    }

    /// <summary>
    /// The path is checked and normalised before the guard is taken. GetFullPath resolves relative
    /// segments such as "..". Returns null when the job has no settings row, and then nothing is
    /// committed.
    /// </summary>
    public ExportJobSettings? AssignDefaultExceptionsFolder(string jobId, string exceptionsRoot)
    {
        if (string.IsNullOrWhiteSpace(exceptionsRoot) || !Path.IsPathFullyQualified(exceptionsRoot))
            throw new InvalidDataException("Choose an absolute folder for the documents " + EngineText.ProductName + " can't file.");
        var normalized = Path.GetFullPath(exceptionsRoot);
        using var guard = Enter("AssignDefaultExceptionsFolder");
        using var transaction = _connection.BeginTransaction();
        var current = ReadExportSettings(_connection, transaction, jobId);
        if (current is null) return null;
        // Only a job that has no exceptions folder yet gets the default one.
        if (current.ExceptionsRoot is null)
        {
            // The backup copy folder falls back to DefaultExportedStoreRoot when the job has none.
            // The destination is only compared when it is a filesystem one with a non-blank root.
            if (PathsOverlap(normalized, current.LocalStoreRoot ?? DefaultExportedStoreRoot()) ||
                current.DestinationKind == "filesystem" && !string.IsNullOrWhiteSpace(current.DestinationRoot) &&
                    PathsOverlap(normalized, current.DestinationRoot))
                throw new InvalidDataException("The folder for documents " + EngineText.ProductName + " can't file must be apart from the export folder and the backup copy folder.");
            RejectInsideDefaultBackupCopyFolder(normalized, "exceptions folder", null);
            FileSystemExportAdapter.ValidateRoot(normalized, "exceptions folder");
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            // The IS NULL condition keeps an existing folder from being overwritten.
            // settings_revision is not changed by this update.
            command.CommandText = "UPDATE job_export_settings SET exceptions_root = $root WHERE job_id = $jobId AND exceptions_root IS NULL;";
            command.Parameters.AddWithValue("$root", normalized);
            command.Parameters.AddWithValue("$jobId", jobId);
            command.ExecuteNonQuery();
            transaction.Commit();
        }
        // When the job already had an exceptions folder nothing is written, and the current
        // settings are returned unchanged.
        return GetExportSettings(jobId);
    }

    /// <summary>
    /// True when the binding needs attention, at least one type carries a hold reason and at least
    /// one does not. Types A held and B not gives true. Every type held gives false.
    /// </summary>
    private static bool HasOnlyPerTypeDestinationHolds(JobDestinationBinding binding) =>
        binding.Status=="needs-attention" && binding.DocumentTypes.Any(
                type=>!string.IsNullOrWhiteSpace(type.HoldReason)) &&
            binding.DocumentTypes.Any(type=>string.IsNullOrWhiteSpace(type.HoldReason));

    /// <summary>
    /// Evaluates the plan against the job's latest batch only. The transaction is never committed.
    /// Plan diagnostics are returned even when there is no batch to preview.
    /// </summary>
    public FilingPlanPreview PreviewFilingPlan(string jobId, FilingPlan plan, int limit=12, string? focusDocumentTypeId=null)
    {
        using var guard = Enter("PreviewFilingPlan");
        using var transaction = _connection.BeginTransaction();
        var job = ReadJob(transaction, jobId) ?? throw new InvalidDataException("That job no longer exists.");
        // A focus type must belong to the job; its examples are then taken in page order.
        if (focusDocumentTypeId is not null && job.DocumentTypes.All(type => !type.Id.Equals(focusDocumentTypeId, StringComparison.Ordinal)))
            throw new InvalidDataException("That document type is not part of this job.");
        var diagnostics = FilingPlanEvaluator.ValidatePlan(plan, job).ToList();
        var batchId = LatestBatchId(transaction, jobId);
        if (batchId is null)
        {
            transaction.Rollback();
            return new FilingPlanPreview(0, 0, 0, 0, Array.Empty<FilingPlanPreviewItem>(), diagnostics);
        }
        var batch = ReadBatch(transaction, jobId, batchId);
        if (batch is null)
        {
            transaction.Rollback();
            return new FilingPlanPreview(0, 0, 0, 0, Array.Empty<FilingPlanPreviewItem>(), diagnostics);
        }
        var previews = new List<FilingPlanPreviewItem>();
        // Collected apart from the collision count, which always covers every document.
        var examplesFocused = new List<FilingPlanPreviewItem>();
        var exampleByType = new Dictionary<string, FilingPlanPreviewItem>(StringComparer.Ordinal);
        // The example count is forced between 1 and 50, so a limit of 0 or
        // less still yields one example.
        var budget = Math.Clamp(limit, 1, 50); var allocated = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var valid = 0;
        foreach (var document in batch.Documents)
        {
            var type = TypeOf(job, document);
            // A document without a job type gets an error diagnostic and counts as invalid. It is
            // kept out of the collision map and the per-type examples but can still appear among
            // the first previews.
            var result = type is null ? new FilingResult(Array.Empty<string>(), "", new[] { new FilingDiagnostic("unknown-document-type", document.SourceName + " has no job document type.", "error") }) : FilingPlanEvaluator.Evaluate(plan, job, type, document, batch.StartedAt);
            // Collisions are judged after sanitising. The key is the sanitised folders joined by
            // '/', then a NUL separator, then the sanitised base name.
            if (result.Valid) valid++; var pathKey = string.Join('/', result.LogicalFolders.Select(value => FileSystemExportAdapter.SanitizeSegment(value))) + "\0" + FileSystemExportAdapter.SanitizeBaseName(result.PreferredBaseName);
            if (type is not null) allocated[pathKey] = allocated.GetValueOrDefault(pathKey) + 1;
            // previews holds the first budget documents in batch order. It is the only source for
            // filling examples beyond one per type.
            var item = new FilingPlanPreviewItem(document.Id, document.DocumentType, result.LogicalFolders, result.PreferredBaseName, result.Diagnostics); if (previews.Count < budget) previews.Add(item);
            // TryAdd keeps the first document seen for each type.
            if (type is not null) exampleByType.TryAdd(type.Id, item);
            if (focusDocumentTypeId is not null && examplesFocused.Count < budget && type?.Id.Equals(focusDocumentTypeId, StringComparison.Ordinal) == true) examplesFocused.Add(item);
        }
        List<FilingPlanPreviewItem> examples;
        if (focusDocumentTypeId is not null) examples = examplesFocused;
        else
        {
            // Each document type's first example comes first; the rest follow in page order.
            examples = job.DocumentTypes.Select(type => exampleByType.GetValueOrDefault(type.Id)).Where(example => example is not null).Cast<FilingPlanPreviewItem>().Take(budget).ToList();
            foreach (var example in previews)
            {
                if (examples.Count >= budget) break;
                if (examples.All(existing => existing.DocumentId != example.DocumentId)) examples.Add(example);
            }
        }
        transaction.Rollback();
        // The collision count is the sum of count minus one for each key. Keys seen 1, 3 and 2
        // times give 0 + 2 + 1 = 3.
        return new FilingPlanPreview(batch.Documents.Count, valid, batch.Documents.Count - valid, allocated.Values.Sum(count => Math.Max(0, count - 1)), examples, diagnostics);
    }

    public IReadOnlyList<ExportRouteAuthorization> ListExportRouteAuthorizations(string jobId)
    {
        using var guard = Enter("ListExportRouteAuthorizations");
        // Reads the route authorizations with no transaction while the guard is held.
        return ReadExportRouteAuthorizations(_connection,null,jobId);
    }
    public string GetExportTruthRevision(string jobId)
    {
        using var guard = Enter("GetExportTruthRevision");
        // Reads the export truth revision with no transaction while the guard is held.
        return ReadExportTruthRevision(_connection, null, jobId);
    }
}
