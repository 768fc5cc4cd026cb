/*
 * Keeps job definitions in SQLite and clears queued per-batch job-work folders. SaveJobCore is the
 * write path: it normalises a requested job against the stored copy, returns early when the
 * fingerprints match, and otherwise upserts the jobs row, rewrites the type and field rows and
 * appends a schema-version history row, all on the caller's transaction. The read helpers hide
 * jobs that still have a job_imports row, except for an import's own reads.
 * ActivateTypesOfActiveJobs re-saves qualifying jobs one transaction at a time. Cleanup removes a
 * work folder and then its queue row, or records the failure against that row.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using Microsoft.Data.Sqlite;
using System.Runtime.InteropServices;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Returns true only after the folder is gone and its queue row is deleted. If the folder is
    /// already missing, the row is still deleted. Any failure other than OutOfMemoryException is
    /// logged, counted on the queue row and reported as false, so the row stays queued.
    /// </summary>
    private bool TryCompleteJobWorkCleanup(string batchId)
    {
        try
        {
            // Trailing separators are trimmed so that adding exactly one separator gives a strict
            // prefix. With root "/data/work", a batchId of "../x" resolves to "/data/x" and is
            // refused. A batchId of "." resolves to the root itself, which lacks the trailing
            // separator, so it is refused too.
            var workRoot = Path.GetFullPath(Path.Combine(_dataRoot, "work"))
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var location = Path.GetFullPath(Path.Combine(workRoot, batchId));
            // The prefix test ignores case, so a location that differs from the root only in
            // letter case is still accepted as inside it.
            if (string.IsNullOrWhiteSpace(batchId) || !location.StartsWith(workRoot + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("A queued job-work path resolved outside ZaldaRen storage.");
            // A folder that no longer exists is not an error. Control goes straight to removing
            // the queue row.
            if (Directory.Exists(location))
            {
                // Refuse linked contents before Delete(recursive) can
                // traverse them.
                RejectReparseTree(location);
                Directory.Delete(location, true);
            }
            // The Enter scope covers only the queue-row delete, so the filesystem walk and
            // deletion above run outside it.
            using var __ = Enter("TryCompleteJobWorkCleanup");
            using var command = _connection.CreateCommand();
            command.CommandText = "DELETE FROM job_work_cleanup_queue WHERE batch_id=$batchId;";
            command.Parameters.AddWithValue("$batchId", batchId);
            command.ExecuteNonQuery();
            return true;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // The failure is logged before the queue row is updated, so the log entry exists even
            // if the update below also fails.
            EngineFailureLog.Handled(EngineFailureSite.JobWorkCleanup, exception);
            // This inner attempt swallows its own failures so the method still returns false. If
            // no queue row matches batchId, the UPDATE changes nothing.
            try
            {
                using var __ = Enter("TryCompleteJobWorkCleanup");
                using var command = _connection.CreateCommand();
                command.CommandText = """
                                      UPDATE job_work_cleanup_queue
                                      SET attempt_count=attempt_count+1,last_error=$error
                                      WHERE batch_id=$batchId;
                                      """;
                command.Parameters.AddWithValue("$batchId", batchId);
                // The type is diagnostic and safe. Native messages often name
                // the local path that Windows refused to remove.
                command.Parameters.AddWithValue("$error", exception.GetType().Name);
                command.ExecuteNonQuery();
            }
            catch { }
            return false;
        }
    }
    /// <summary>
    /// Checks the root through the adapter, then walks the tree depth-first with an explicit stack.
    /// It throws at the first entry that carries the ReparsePoint attribute. A linked directory
    /// throws before it is pushed, so the walk never descends through a link.
    /// </summary>
    private static void RejectReparseTree(string root)
    {
        FileSystemExportAdapter.RejectReparsePoints(root);
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.Count > 0)
            foreach (var path in Directory.EnumerateFileSystemEntries(pending.Pop(), "*",
                SearchOption.TopDirectoryOnly))
            {
                var attributes = File.GetAttributes(path);
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("ZaldaRen job-work cleanup cannot traverse a linked file or folder.");
                // Only plain directories reach this push. A directory that is also a reparse point
                // has already thrown.
                if ((attributes & FileAttributes.Directory) != 0) pending.Push(path);
            }
    }

    /// <summary>
    /// Must run inside the caller's transaction. When nothing differs from the stored copy, it
    /// returns that copy unchanged. Otherwise it returns the saved definition with filing use
    /// attached. Throws if the identity was permanently deleted, and throws on a constraint failure
    /// while writing the jobs row.
    /// </summary>
    private JobDefinition SaveJobCore(SqliteTransaction transaction, JobDefinition requested,
        string? historyReason = null, IReadOnlyList<RemovedDocumentType>? removedDocumentTypes = null)
    {
        var current = ReadJob(transaction, requested.Id);
        // The deleted-identity check runs only when no live row exists, so a deleted id cannot
        // come back through a save.
        if (current is null && IsDeletedJob(transaction, requested.Id))
            throw new InvalidOperationException("That job was permanently deleted. Create a new job with a new identity instead.");
        IReadOnlyList<RemovedDocumentType>? removedEarlier = null;
        // With no explicit removal list, types the stored job already records as removed are
        // dropped from the request. If stored removals hold "invoice" and the request sends
        // "invoice" and "receipt", only "receipt" is kept.
        if (removedDocumentTypes is null)
        {
            removedEarlier = current?.RemovedDocumentTypes;
            if (removedEarlier is not null && removedEarlier.Count > 0 &&
                requested.DocumentTypes.Any(type => removedEarlier.Any(removed => removed.Id == type.Id)))
                requested = requested with { DocumentTypes = [.. requested.DocumentTypes.Where(type =>
                    !removedEarlier.Any(removed => removed.Id == type.Id))] };
        }
        var now = DateTimeOffset.UtcNow;
        // A new job gets version 1 and a stored version 4 becomes 5. The bump is discarded when
        // the fingerprint comparison below returns the stored job.
        var schemaVersion = (current?.SchemaVersion ?? 0) + 1;
        // Types are activated only when the job's status normalises to "active" and no destination
        // binding claims "destination" schema authority. A missing binding compares as null, so it
        // allows activation. An empty type list makes the default status "provisional".
        var activatesTypes = NormalizeStatus(requested.Status,
            requested.DocumentTypes.Count == 0 ? "provisional" : "active") == "active"
            && ReadJobDestinationBinding(transaction, requested.Id)?.SchemaAuthority != "destination";
        // Each type is normalised against its stored copy (TypeNormalization): trimmed text, dense
        // positions, provisional types activated when the job activates them, and its own schema
        // version kept unless the type itself changed.
        var normalization = new TypeNormalization { store = this, current = current, activatesTypes = activatesTypes };
        // Types are normalised in Position order. The resulting list is also stored on the
        // normalization object before StaysRemoved filters the removal records.
        var normalizedTypes = normalization.normalizedTypes =
            requested.DocumentTypes.OrderBy(type => type.Position).Select(normalization.NormalizeType).ToList();
        // Selective removal is history. Keep the persisted record so retained
        // files still reveal why later fields are absent.
        var removedForSave = (removedDocumentTypes ?? current?.RemovedDocumentTypes ?? Array.Empty<RemovedDocumentType>())
            .Where(normalization.StaysRemoved).ToList();
        // An explicit removal list takes priority over the stored one, and an empty result is
        // stored as null. Status is defaulted from the normalised type count. CreatedAt comes from
        // the stored row first, then from the request, and falls back to now when the request
        // leaves it at its default.
        var normalized = requested with
        {
            RemovedDocumentTypes = removedForSave.Count == 0 ? null : removedForSave,
            // Stored calibration persists even when a client saves an older
            // contract without editing it.
            LearningStance = current is null ? requested.LearningStance
                : WithStoredCalibration(requested.LearningStance, current.LearningStance),
            Name = requested.Name.Trim(),
            Description = requested.Description.Trim(),
            Accent = NormalizeAccent(requested.Accent),
            BootstrapMode = NormalizeBootstrapMode(requested.BootstrapMode),
            SeparationMode = NormalizeSeparationMode(requested.SeparationMode),
            SeparationBarcodeText = NullIfWhiteSpace(requested.SeparationBarcodeText),
            Status = NormalizeStatus(requested.Status, normalizedTypes.Count == 0 ? "provisional" : "active"),
            SchemaVersion = schemaVersion,
            CreatedAt = current?.CreatedAt ?? (requested.CreatedAt == default ? now : requested.CreatedAt),
            UpdatedAt = now,
            DocumentTypes = normalizedTypes
        };
        // This happens after normalization and before comparing with current,
        // so no existing identity can bypass the check.
        if (current is not null) RejectUnresolvedAcceptedContentCentralJobShapeChange(transaction, normalized);
        // Equal fingerprints mean no write at all. No history row is added, UpdatedAt is not moved
        // and the version bump is lost.
        if (current is not null && JobFingerprint(current) == JobFingerprint(normalized))
        {
            return current;
        }
        // Legacy seals are upgraded only for an existing job, and only once a real change is
        // known.
        if (current is not null)
            UpgradeLegacySealsBeforeJobSave(transaction, current);
        // Runs before any row is written, so a throw here leaves no partial job rows within the
        // transaction.
        RefuseSecondFieldOfOneName(current, normalizedTypes);
        // The same JSON text goes into both the jobs row and the history row, so the two stay
        // identical for this version.
        var json = JsonSerializer.Serialize(normalized, _json);
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            // created_at is left out of the update set, so on conflict the row keeps its original
            // creation time.
            command.CommandText = """
            INSERT INTO jobs(job_id, name, description, accent, bootstrap_mode, status, schema_version, created_at, updated_at, definition_json)
            VALUES ($jobId, $name, $description, $accent, $bootstrapMode, $status, $schemaVersion, $createdAt, $updatedAt, $definition)
            ON CONFLICT(job_id) DO UPDATE SET
                name = excluded.name,
                description = excluded.description,
                accent = excluded.accent,
                bootstrap_mode = excluded.bootstrap_mode,
                status = excluded.status,
                schema_version = excluded.schema_version,
                updated_at = excluded.updated_at,
                definition_json = excluded.definition_json;
            """;
            command.Parameters.AddWithValue("$jobId", normalized.Id);
            command.Parameters.AddWithValue("$name", normalized.Name);
            command.Parameters.AddWithValue("$description", normalized.Description);
            command.Parameters.AddWithValue("$accent", normalized.Accent);
            command.Parameters.AddWithValue("$bootstrapMode", normalized.BootstrapMode);
            command.Parameters.AddWithValue("$status", normalized.Status);
            command.Parameters.AddWithValue("$schemaVersion", normalized.SchemaVersion);
            command.Parameters.AddWithValue("$createdAt", normalized.CreatedAt.ToString("O"));
            command.Parameters.AddWithValue("$updatedAt", normalized.UpdatedAt.ToString("O"));
            command.Parameters.AddWithValue("$definition", json);
            // Any SQLite constraint failure on this upsert is reported as a duplicate job name,
            // with the SQLite exception kept as the inner exception.
            try { command.ExecuteNonQuery(); }
            catch (SqliteException exception) when (exception.SqliteErrorCode == SQLitePCL.raw.SQLITE_CONSTRAINT)
            {
                throw new InvalidDataException($"A job named \"{normalized.Name}\" already exists.", exception);
            }
        }
        // The job's type rows are deleted and then reinserted in normalised order, rather than
        // updated one by one.
        using (var deleteTypes = _connection.CreateCommand())
        {
            deleteTypes.Transaction = transaction;
            deleteTypes.CommandText = "DELETE FROM job_document_types WHERE job_id = $jobId;";
            deleteTypes.Parameters.AddWithValue("$jobId", normalized.Id);
            deleteTypes.ExecuteNonQuery();
        }
        foreach (var type in normalized.DocumentTypes)
        {
            InsertJobType(transaction, normalized.Id, type);
            foreach (var field in type.Fields) InsertJobField(transaction, normalized.Id, type.Id, field);
        }
        // Each saved version adds one history row. Its created_at is UpdatedAt, so the history
        // timestamp matches the jobs row.
        using (var history = _connection.CreateCommand())
        {
            history.Transaction = transaction;
            history.CommandText = """
            INSERT INTO job_schema_versions(job_id, schema_version, created_at, reason, definition_json)
            VALUES ($jobId, $schemaVersion, $createdAt, $reason, $definition);
            """;
            history.Parameters.AddWithValue("$jobId", normalized.Id);
            history.Parameters.AddWithValue("$schemaVersion", normalized.SchemaVersion);
            history.Parameters.AddWithValue("$createdAt", normalized.UpdatedAt.ToString("O"));
            // A caller-supplied reason wins. Otherwise the reason is "job-created" or
            // "job-updated", depending on whether a stored copy existed.
            history.Parameters.AddWithValue("$reason", historyReason ?? (current is null ? "job-created" : "job-updated"));
            history.Parameters.AddWithValue("$definition", json);
            history.ExecuteNonQuery();
        }
        // Field moves are computed from the old and new definitions. Learning and naming are then
        // carried along those moves, and a naming carry-over also flags moved review settings.
        if (current is not null)
        {
            var moves = FieldMoves(transaction, current, normalized);
            CarryFieldLearning(transaction, current, normalized, moves);
            if (CarryFieldNaming(transaction, normalized.Id, moves))
                NoteReviewSettingsMoved(normalized.Id);
        }
        // Every real update of an existing job bumps the suggestion evidence revision. Brand-new
        // jobs skip this step.
        if (current is not null)
            BumpSuggestionEvidenceRevision(transaction, normalized.Id);
        // Review settings are also flagged as moved when the held-work review settings differ
        // between the two versions.
        if (current is not null && HeldWorkReviewSettings(current) != HeldWorkReviewSettings(normalized))
            NoteReviewSettingsMoved(normalized.Id);
        return WithFilingUse(_connection, transaction, normalized);
    }

    /// <summary>
    /// Returns null when there is no row or when the row is hidden by an unfinished import. Filing
    /// use is read through the transaction's connection when there is one, and through _connection
    /// otherwise.
    /// </summary>
    private JobDefinition? ReadJob(SqliteTransaction? transaction, string jobId)
    {
        var reservationDatabase = transaction?.Connection ?? _connection;
        var json = ReadJobJson(transaction, jobId);
        return json is null ? null : WithFilingUse(reservationDatabase, transaction,
            JsonSerializer.Deserialize<JobDefinition>(json, _json)!);
    }

    /// <summary>
    /// All three conditions must hold to see an importing job: the writer connection, _gate held by
    /// this thread, and the id listed in _activeJobImports. Any other read filters out jobs that
    /// have a job_imports row.
    /// </summary>
    private string? ReadJobJson(SqliteTransaction? transaction, string jobId)
    {
        var connection = transaction?.Connection ?? _connection;
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // An unfinished import is not a finished job. The import's own reads
        // on the writer connection are the deliberate exception.
        command.CommandText = ReferenceEquals(connection, _writerConnection) && Monitor.IsEntered(_gate)
                && _activeJobImports.Contains(jobId)
            ? "SELECT definition_json FROM jobs WHERE job_id=$jobId;"
            : """
              SELECT definition_json FROM jobs
              WHERE job_id=$jobId AND NOT EXISTS (
                  SELECT 1 FROM job_imports importing
                  WHERE importing.job_id=jobs.job_id);
              """;
        command.Parameters.AddWithValue("$jobId", jobId);
        return command.ExecuteScalar() as string;
    }

    /// <summary>
    /// Unlike ReadJobJson, the filter is skipped whenever the id is listed in _activeJobImports,
    /// whatever the connection or lock state.
    /// </summary>
    private bool JobExists(SqliteTransaction? transaction, string jobId)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = _activeJobImports.Contains(jobId)
            ? "SELECT 1 FROM jobs WHERE job_id=$jobId LIMIT 1;"
            : """
              SELECT 1 FROM jobs
              WHERE job_id=$jobId AND NOT EXISTS (
                  SELECT 1 FROM job_imports importing
                  WHERE importing.job_id=jobs.job_id)
              LIMIT 1;
              """;
        command.Parameters.AddWithValue("$jobId", jobId);
        return command.ExecuteScalar() is not null;
    }

    /// <summary>
    /// True when the id appears in deleted_jobs. SaveJobCore uses this to refuse reusing a
    /// permanently deleted identity.
    /// </summary>
    private bool IsDeletedJob(SqliteTransaction? transaction, string jobId)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT 1 FROM deleted_jobs WHERE job_id=$jobId LIMIT 1;";
        command.Parameters.AddWithValue("$jobId", jobId);
        return command.ExecuteScalar() is not null;
    }

    /// <summary>
    /// True while a job_imports row exists for the id, regardless of _activeJobImports.
    /// </summary>
    private bool IsImportingJob(SqliteTransaction? transaction, string jobId)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT 1 FROM job_imports WHERE job_id=$jobId LIMIT 1;";
        command.Parameters.AddWithValue("$jobId", jobId);
        return command.ExecuteScalar() is not null;
    }

    /// <summary>
    /// Optional SemanticId and Description are written as DBNull when they are null.
    /// </summary>
    private void InsertJobType(SqliteTransaction transaction, string jobId, JobDocumentTypeDefinition type)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
        INSERT INTO job_document_types(job_id, type_id, name, semantic_id, description, status, schema_version, position)
        VALUES ($jobId, $typeId, $name, $semanticId, $description, $status, $schemaVersion, $position);
        """;
        command.Parameters.AddWithValue("$jobId", jobId);
        command.Parameters.AddWithValue("$typeId", type.Id);
        command.Parameters.AddWithValue("$name", type.Name);
        command.Parameters.AddWithValue("$semanticId", (object?)type.SemanticId ?? DBNull.Value);
        command.Parameters.AddWithValue("$description", (object?)type.Description ?? DBNull.Value);
        command.Parameters.AddWithValue("$status", type.Status);
        command.Parameters.AddWithValue("$schemaVersion", type.SchemaVersion);
        command.Parameters.AddWithValue("$position", type.Position);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Booleans are stored as 1 or 0. The four optional barcode and format strings become NULL when
    /// they are blank. Lookups are stored as JSON only when there is at least one; a null or empty
    /// list becomes NULL.
    /// </summary>
    private void InsertJobField(SqliteTransaction transaction, string jobId, string typeId, JobFieldDefinition field)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
        INSERT INTO job_fields(job_id, type_id, field_id, name, semantic_id, kind, required, read_text, read_barcode, barcode_symbology, barcode_value_prefix, value_pattern, format_example, default_value, learned_from_count, shift_line_item_columns, description, multiple, position, lookups_json)
        VALUES ($jobId, $typeId, $fieldId, $name, $semanticId, $kind, $required, $readText, $readBarcode, $barcodeSymbology, $barcodeValuePrefix, $valuePattern, $formatExample, $defaultValue, $learnedFromCount, $shiftLineItemColumns, $description, $multiple, $position, $lookups);
        """;
        command.Parameters.AddWithValue("$jobId", jobId);
        command.Parameters.AddWithValue("$typeId", typeId);
        command.Parameters.AddWithValue("$fieldId", field.Id);
        command.Parameters.AddWithValue("$name", field.Name);
        command.Parameters.AddWithValue("$semanticId", (object?)field.SemanticId ?? DBNull.Value);
        command.Parameters.AddWithValue("$kind", field.Kind);
        command.Parameters.AddWithValue("$required", field.Required ? 1 : 0);
        command.Parameters.AddWithValue("$readText", field.ReadText ? 1 : 0);
        command.Parameters.AddWithValue("$readBarcode", field.ReadBarcode ? 1 : 0);
        command.Parameters.AddWithValue("$barcodeSymbology", (object?)NullIfWhiteSpace(field.BarcodeSymbology) ?? DBNull.Value);
        command.Parameters.AddWithValue("$barcodeValuePrefix", (object?)NullIfWhiteSpace(field.BarcodeValuePrefix) ?? DBNull.Value);
        command.Parameters.AddWithValue("$valuePattern", (object?)NullIfWhiteSpace(field.ValuePattern) ?? DBNull.Value);
        command.Parameters.AddWithValue("$formatExample", (object?)NullIfWhiteSpace(field.FormatExample) ?? DBNull.Value);
        command.Parameters.AddWithValue("$defaultValue", (object?)field.DefaultValue ?? DBNull.Value);
        command.Parameters.AddWithValue("$learnedFromCount", field.LearnedFromCount);
        command.Parameters.AddWithValue("$shiftLineItemColumns", field.ShiftLineItemColumns ? 1 : 0);
        command.Parameters.AddWithValue("$description", (object?)field.Description ?? DBNull.Value);
        command.Parameters.AddWithValue("$multiple", field.Multiple ? 1 : 0);
        command.Parameters.AddWithValue("$position", field.Position);
        command.Parameters.AddWithValue("$lookups", field.Lookups is { Count: > 0 } lookups
            ? (object)JsonSerializer.Serialize(lookups, _json)
            : DBNull.Value);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Drops assignments with a blank rule id, trims rule ids and keeps the first assignment for
    /// each (rule, source) pair. A null source groups with an empty source. Two entries ("r1",
    /// null) and (" r1 ", null) collapse to one, and the first one's no-match behaviour wins.
    /// Returns null when nothing is left.
    /// </summary>
    private static IReadOnlyList<FieldLookupAssignment>? NormalizeLookups(JobFieldDefinition field)
    {
        var normalized = (field.Lookups ?? Array.Empty<FieldLookupAssignment>())
            .Where(assignment => !string.IsNullOrWhiteSpace(assignment.RuleId))
            .Select(assignment => new FieldLookupAssignment(
                assignment.RuleId.Trim(),
                NullIfWhiteSpace(assignment.SourceFieldId),
                NormalizeNoMatchBehaviour(assignment.NoMatchBehaviour)))
            .GroupBy(assignment => (assignment.RuleId, Source: assignment.SourceFieldId ?? string.Empty))
            .Select(group => group.First())
            .ToList();
        return normalized.Count == 0 ? null : normalized;
    }

    /// <summary>
    /// Matching ignores case and surrounding spaces, so " Review " gives "review". Null or any
    /// unknown value falls back to "keep".
    /// </summary>
    private static string NormalizeNoMatchBehaviour(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        "blank" => "blank",
        "review" => "review",
        _ => "keep"
    };
    /// <summary>Re-saves active jobs that still hold provisional document types, unless a destination owns their schema.</summary>
    private void ActivateTypesOfActiveJobs()
    {
        // All job ids are read and the reader is closed before any per-job transaction begins.
        var jobIds = new List<string>();
        using (var command = _connection.CreateCommand())
        {
            command.CommandText = "SELECT job_id FROM jobs;";
            using var reader = command.ExecuteReader();
            while (reader.Read()) jobIds.Add(reader.GetString(0));
        }

        // Each job gets its own transaction. A skipped job disposes its transaction without
        // committing, and a failure stops the loop without undoing jobs already committed.
        foreach (var jobId in jobIds)
        {
            using var transaction = _connection.BeginTransaction();
            var job = ReadJob(transaction, jobId);
            // A job qualifies only if it exists, is "active", has at least one "provisional" type
            // and has no destination-owned schema.
            if (job is null || job.Status != "active" || job.DocumentTypes.All(type => type.Status != "provisional") ||
                ReadJobDestinationBinding(transaction, jobId)?.SchemaAuthority == "destination") continue;
            // SaveJobCore sees an active status and no destination authority, so the provisional
            // types are activated and the history row is tagged "types-activated".
            SaveJobCore(transaction, job, "types-activated");
            transaction.Commit();
        }
    }

    /// <summary>
    /// SchemaVersion is zeroed before serialising, so two copies of a type that differ only in
    /// version produce the same fingerprint.
    /// </summary>
    private string TypeFingerprint(JobDocumentTypeDefinition type) =>
        JsonSerializer.Serialize(type with { SchemaVersion = 0 }, _json);
}
