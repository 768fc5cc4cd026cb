/*
 * Keeps the folder rename from exported-documents to backup-copies recoverable, and reads, tunes
 * and edits stored batches and jobs. A rename mark row in startup_repair_marks records an
 * unfinished rename. MoveStoredPathsAndClearMark renames the folder, then repoints stored rows and
 * deletes the mark in one transaction. An empty backup-copies folder that was set aside is put
 * back if the rename fails and removed once it succeeds. The batch reads run inside ReadSnapshot:
 * a header from batches is read first, then its documents, with a test hook between the two
 * queries. AutoTuneReviewBars and DismissBatchWarning read stored rows and write back only when
 * something changed.
 */
using System.Buffers;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Restores a folder that an earlier start set aside, if it still exists. If current is
    /// missing, the folder is moved back into place. Otherwise it is deleted, which works only
    /// while it holds nothing but empty folders. Failures are logged and never thrown, so a start
    /// is not blocked.
    /// </summary>
    private static void RecoverEmptyFolderSetAside(string aside, string current)
    {
        if (!Directory.Exists(aside)) return;
        try
        {
            if (!Directory.Exists(current))
            {
                Directory.Move(aside, current);
                return;
            }

            // If a file is found, DeleteEmptyTree throws after it has already removed any empty
            // subfolders beneath, so only part of the tree may be gone.
            DeleteEmptyTree(aside);
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException)
        {
            EngineLog.Write($"Backup copy folder: an empty backup-copies set aside by an earlier start could not be put back or removed ({EngineLogTerm.Kind(exc)}).");
        }
    }

    /// <summary>
    /// A null setAside means nothing was set aside. A failed move is logged and not thrown; this
    /// includes a move that fails because current already exists.
    /// </summary>
    private static void PutBackSetAside(string? setAside, string current)
    {
        if (setAside is null) return;
        try
        {
            Directory.Move(setAside, current);
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException)
        {
            EngineLog.Write($"Backup copy folder: the empty backup-copies set aside could not be put back ({EngineLogTerm.Kind(exc)}); the next start puts it back.");
        }
    }

    /// <summary>
    /// Runs only after a committed rename; a folder that still holds a file makes DeleteEmptyTree
    /// throw, and the failure is only logged.
    /// </summary>
    private static void RemoveSetAside(string? setAside)
    {
        if (setAside is null) return;
        try
        {
            DeleteEmptyTree(setAside);
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException)
        {
            EngineLog.Write($"Backup copy folder: the empty backup-copies set aside could not be removed ({EngineLogTerm.Kind(exc)}); a later start removes it.");
        }
    }

    // True only when the folder is no link and every entry below it is itself such an empty folder;
    // a folder that cannot be read counts as holding files.
    private static bool HoldsNoFiles(string folder)
    {
        try
        {
            // Assumed as for DeleteEmptyTree: the OS-reported reparse-point attribute is the reliable link test.
            if (new DirectoryInfo(folder).Attributes.HasFlag(FileAttributes.ReparsePoint)) return false;
            // AttributesToSkip = None makes hidden and system entries count, since the default
            // options skip them. IgnoreInaccessible = false makes an unreadable entry throw, and
            // the catch turns that into false.
            foreach (var entry in new DirectoryInfo(folder).EnumerateFileSystemInfos("*", new EnumerationOptions { AttributesToSkip = FileAttributes.None, IgnoreInaccessible = false }))
            {
                // The first file, or the first subfolder that is not empty, ends the walk. A
                // linked subfolder also returns false through the reparse-point check at the top.
                if (entry is not DirectoryInfo directory || !HoldsNoFiles(directory.FullName))
                    return false;
            }
            return true;
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    // Deletes the folder only when every entry below it is itself an empty folder, so nothing but
    // empty folders is ever discarded. A folder still holding a file survives.
    private static void DeleteEmptyTree(string folder)
    {
        // The walk goes depth-first, so empty leaf folders are deleted before their parents.
        var info = new DirectoryInfo(folder);
        // Assumed: the OS-reported reparse-point attribute is the reliable link test; the managed
        // link surface (LinkTarget/ResolveLinkTarget) varies by runtime.
        if (info.Attributes.HasFlag(FileAttributes.ReparsePoint))
            throw new IOException("A link is never deleted through.");
        // These are the same options as in HoldsNoFiles, so hidden and system subfolders are
        // visited and an unreadable one throws.
        foreach (var directory in info.EnumerateDirectories("*", new EnumerationOptions { AttributesToSkip = FileAttributes.None, IgnoreInaccessible = false }))
        {
            // A nested link is left in place rather than followed. It then keeps this folder
            // non-empty, so the non-recursive delete below throws IOException.
            if (!directory.Attributes.HasFlag(FileAttributes.ReparsePoint))
                DeleteEmptyTree(directory.FullName);
        }
        // A non-recursive delete throws IOException on any remaining entry. The exception reaches
        // the caller, and every caller in this file catches and logs it.
        Directory.Delete(folder, recursive: false);
    }

    // Renames the folder when asked, then moves every stored row that links into the former folder
    // and clears the rename mark in one transaction.
    private void MoveStoredPathsAndClearMark(string former, string current, bool rename, string? setAside = null)
    {
        if (rename)
        {
            // A non-null MoveFolderForRename is called in place of Directory.Move; the arguments
            // are the same either way.
            try
            {
                (MoveFolderForRename ?? Directory.Move)(former, current);
            }
            catch (Exception exc) when (exc is IOException or UnauthorizedAccessException)
            {
                // On a failed move the mark is deleted in autocommit, with no transaction, and the
                // set-aside folder is returned to current. Stored rows still point into former,
                // which stays the folder in use.
                ClearRenameMark();
                PutBackSetAside(setAside, current);
                EngineLog.Write($"Backup copy folder: exported-documents could not be renamed backup-copies ({EngineLogTerm.Kind(exc)}); exported-documents stays the backup copy folder and the rename is tried again at the next start.");
                return;
            }
        }

        // Moving the rows and deleting the mark share one transaction. After a crash, either both
        // are done or the mark still shows the rename as unfinished.
        using var transaction = _connection.BeginTransaction();
        // The former folder is passed as a one-item array. The first item of the returned tuple is
        // the count of rows moved, which the log line reports.
        var updated = MoveStoredPathsInTransaction(_connection, transaction, [former], current).Item1;
        DeleteRenameMark(transaction);
        transaction.Commit();
        // The set-aside folder is removed only after the commit, so a failed commit throws before
        // anything is deleted.
        RemoveSetAside(setAside);
        EngineLog.Write($"Backup copy folder renamed exported-documents to backup-copies: {updated} stored row(s) moved with it.");
    }

    /// <summary>
    /// EXISTS yields an integer 0 or 1, and Convert.ToInt64 reads it whatever boxed integer type
    /// the provider returns.
    /// </summary>
    private bool HasRenameMark()
    {
        using var check = _connection.CreateCommand();
        check.CommandText = "SELECT EXISTS(SELECT 1 FROM startup_repair_marks WHERE scope = $scope);";
        check.Parameters.AddWithValue("$scope", RenameMarkScope);
        return Convert.ToInt64(check.ExecuteScalar(), CultureInfo.InvariantCulture) != 0;
    }

    private void WriteRenameMark()
    {
        using var mark = _connection.CreateCommand();
        // The upsert keeps a single row per scope. Writing the mark again refreshes marked_at with
        // a round-trip ("O") UTC timestamp instead of failing on the key.
        mark.CommandText = """
            INSERT INTO startup_repair_marks(scope, fingerprint, marked_at) VALUES($scope, 'renaming', $at)
            ON CONFLICT(scope) DO UPDATE SET fingerprint = excluded.fingerprint, marked_at = excluded.marked_at;
            """;
        mark.Parameters.AddWithValue("$scope", RenameMarkScope);
        mark.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        mark.ExecuteNonQuery();
    }

    private void ClearRenameMark()
    {
        DeleteRenameMark(null);
    }

    /// <summary>
    /// With a null transaction the delete commits on its own. With a transaction it commits or
    /// rolls back together with the other work in it.
    /// </summary>
    private void DeleteRenameMark(SqliteTransaction? transaction)
    {
        using var delete = _connection.CreateCommand();
        delete.CommandText = "DELETE FROM startup_repair_marks WHERE scope = $scope;";
        delete.Parameters.AddWithValue("$scope", RenameMarkScope);
        delete.Transaction = transaction;
        delete.ExecuteNonQuery();
    }

    public ProcessResult? GetLatestBatch(string jobId) => ReadSnapshot((connection, transaction) =>
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT result_json FROM batches WHERE job_id = $jobId ORDER BY completed_at DESC LIMIT 1;";
        command.Parameters.AddWithValue("$jobId", jobId);
        // When no batch exists ExecuteScalar returns null, and the cast leaves json null, so the
        // method returns null.
        var json = command.ExecuteScalar() as string;
        // The test seam fires only when the snapshot itself is active (the transaction is non-null):
        // that is the single-transaction read whose consistency it exercises.
        if (transaction is not null) AfterLatestBatchHeaderReadForTests?.Invoke();
        return json is null ? null : HydrateBatch(JsonSerializer.Deserialize<ProcessResult>(json, _json)!, connection, transaction);
    });

    // Tunes one job's review bars from its review-impact profile. The profile is read first; a job
    // that needs no change has its transaction rolled back and is returned as stored.
    public JobDefinition? AutoTuneReviewBars(string jobId)
    {
        // The profile is read before the guard and the transaction are entered. A job with no
        // profile returns null without opening a transaction.
        var profile = GetReviewImpactProfile(jobId);
        if (profile is null) return null;
        // Profile fields with an empty or null id are dropped. ToDictionary throws if two fields
        // share an id.
        var byField = profile.Fields.Where(field => !string.IsNullOrEmpty(field.FieldId)).ToDictionary(field => field.FieldId!, field => field.Documents, StringComparer.Ordinal);
        using var guard = Enter(nameof(AutoTuneReviewBars));
        using var transaction = _connection.BeginTransaction();
        var definition = ReadJob(transaction, jobId);
        if (definition is null) { transaction.Rollback(); return null; }
        double[] candidates = [0.85, 0.80, 0.75, 0.70];
        var touched = false;
        var descriptors = definition.DocumentTypes.Select(documentType =>
        {
            var fields = documentType.Fields.ToArray();
            for (var i = 0; i < fields.Length; i++)
            {
                // Only fields that have a profile histogram and a machine-set review bar are
                // candidates. Each histogram index is a score bucket in hundredths.
                if (!byField.TryGetValue(fields[i].Name, out var histogram) || !IsMachineSetReviewBar(fields[i])) continue;
                // The band runs from the job's field bar to the field's machine-set bar; the extra
                // 0.001 puts the bucket that equals the field's bar into the band instead of the
                // auto side.
                var high = fields[i].ReviewBelow!.Value + 0.001;
                var low = definition.ReviewPolicy?.Fields ?? ReviewPolicy.DefaultFields;
                // For example, with low 0.70 and a field bar of 0.85, high is 0.851. Buckets 70 to
                // 85 fall in the band and buckets 86 and up go to auto.
                var toBand = histogram.Where((_, bucket) => bucket / 100d >= low && bucket / 100d < high).Sum();
                var toAuto = histogram.Where((_, bucket) => bucket / 100d >= high).Sum();
                // This drops the machine-set bar when too few items reach the band while the
                // operator still confirms the field. For example, with 5 in the band and 100 auto,
                // the limit is the larger of 10 and 105/4, so 5 passes the test.
                if (toBand < Math.Max(10, (toBand + toAuto) / 4) && UserConfirms(transaction, jobId, fields[i].Name) > 0)
                {
                    fields[i] = fields[i] with { ReviewBelow = null, ReviewBelowSource = null };
                    touched = true;
                }
            }
            // Each document type is rebuilt with its field array even when nothing changed.
            // Nothing is saved unless touched is set.
            return documentType with { Fields = fields.ToList() };
        }).ToList();
        // With no stored policy, these defaults apply, with the boundary bar at ReviewPolicy.DefaultBoundary, so
        // that a job with no policy is still eligible for the boundary tuning below.
        var review = definition.ReviewPolicy ?? new ReviewPolicy(0.70, 0.5, ReviewPolicy.DefaultBoundary, true, true, true, true, true);
        var boundaryTotal = profile.Boundary.Sum();
        // Boundary tuning needs at least 200 boundary observations and a boundary still at the
        // default, within 0.001, so a boundary already tuned away is left alone.
        if (boundaryTotal >= 200 && Math.Abs(review.Boundary - ReviewPolicy.DefaultBoundary) < 0.001)
        {
            var (settled, corrected) = ReadBoundaryOutcomes(transaction, jobId);
            // Candidates are tried from 0.85 down, and the first one SnapPolicy accepts wins.
            // FirstOrDefault returns 0 when none qualifies, and the next line treats that 0 as no
            // change.
            var lower = candidates.FirstOrDefault(candidate => SnapPolicy.Qualified(boundaryTotal, settled, corrected, candidate));
            if (lower != 0 && Math.Abs(lower - review.Boundary) > 0.001) { touched = true; review = review with { Boundary = lower }; }
        }
        // With no change, the rollback leaves the stored job untouched and the definition comes
        // back exactly as read.
        if (!touched) { transaction.Rollback(); return definition; }
        // The save joins the same transaction as the read, so the job cannot change between
        // ReadJob and the write.
        var result = SaveJobCore(transaction, definition with { DocumentTypes = descriptors, ReviewPolicy = review });
        transaction.Commit();
        return result;
    }

    public ProcessResult? GetLatestBatchProjection(string jobId, int threshold, string? batchId = null) =>
        ReadSnapshot((connection, transaction) =>
        {
            // One header query reads the batch id (the latest when none is named) and the summary
            // fields together.
            DateTimeOffset startedAt;
            DateTimeOffset completedAt;
            long documentCount;
            int? unmatchedPages;
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = """
                    SELECT batch_id, started_at, completed_at, document_count, blank_pages_removed
                    FROM batches WHERE job_id = $jobId AND ($batchId IS NULL OR batch_id = $batchId)
                    ORDER BY completed_at DESC LIMIT 1;
                    """;
                command.Parameters.AddWithValue("$jobId", jobId);
                // DBNull makes "$batchId IS NULL" true, so the query picks the latest batch by
                // completed_at.
                command.Parameters.AddWithValue("$batchId", (object?)batchId ?? DBNull.Value);
                using var reader = command.ExecuteReader();
                if (!reader.Read()) return null;
                // The id found here replaces the parameter, so the skeleton read below targets
                // that batch even when the latest one was chosen.
                batchId = reader.GetString(0);
                completedAt = DateTimeOffset.Parse(reader.GetString(2), CultureInfo.InvariantCulture);
                // A missing started_at falls back to completed_at.
                startedAt = reader.IsDBNull(1) ? completedAt : DateTimeOffset.Parse(reader.GetString(1), CultureInfo.InvariantCulture);
                // A missing document_count becomes -1. That skips the early threshold check, so
                // the count of rows actually read decides.
                documentCount = reader.IsDBNull(3) ? -1 : reader.GetInt64(3);
                unmatchedPages = reader.IsDBNull(4) ? null : (int)reader.GetInt64(4);
            }
            // For example, with threshold 50 and a stored count of 30, null is returned without
            // reading any document rows.
            if (documentCount >= 0 && documentCount <= threshold) return null;
            // Seam fires only under the snapshot transaction (non-null): between the header read and the
            // page query a test can mutate the batch, which a single snapshot transaction must not see.
            if (transaction is not null) AfterLatestBatchHeaderReadForTests?.Invoke();
            var documents = ReadDocumentSkeletons(connection, transaction, batchId);
            // This checks again against the rows actually read, which covers an unknown count or a
            // stored count that differs from the rows.
            if (documents.Count <= threshold) return null;
            // The projection carries the document skeletons and header times, empty lists, nulls
            // and the "paged" value, with blank_pages_removed passed through last.
            return new ProcessResult(
                batchId,
                startedAt,
                completedAt,
                documents,
                Array.Empty<string>(),
                null,
                null,
                null,
                null,
                "paged",
                Array.Empty<string>(),
                null,
                unmatchedPages);
        });

    public bool BatchExists(string jobId, string batchId)
    {
        // Unlike the snapshot reads, this runs under the Enter guard on the shared connection with
        // no transaction.
        using var guard = Enter(nameof(BatchExists));
        using var command = _connection.CreateCommand();
        command.CommandText = "SELECT 1 FROM batches WHERE job_id = $jobId AND batch_id = $batchId LIMIT 1;";
        command.Parameters.AddWithValue("$jobId", jobId);
        command.Parameters.AddWithValue("$batchId", batchId);
        return command.ExecuteScalar() is not null;
    }

    public ProcessResult? GetBatch(string jobId, string batchId) => ReadSnapshot((connection, transaction) =>
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT result_json FROM batches WHERE job_id = $jobId AND batch_id = $batchId LIMIT 1;";
        command.Parameters.AddWithValue("$jobId", jobId);
        command.Parameters.AddWithValue("$batchId", batchId);
        var json = command.ExecuteScalar() as string;
        return json is null ? null : HydrateBatch(JsonSerializer.Deserialize<ProcessResult>(json, _json)!, connection, transaction);
    });

    private ProcessResult? GetBatchForBoundaryReplay(string jobId, string batchId)
    {
        // The header and the documents are read with no transaction. HydrateHistoricalBatch
        // receives a null transaction and ForBoundaryReplay as its trimming step.
        using var guard = Enter(nameof(GetBatchForBoundaryReplay));
        ProcessResult? header;
        using (var read = _connection.CreateCommand())
        {
            read.CommandText = "SELECT result_json FROM batches WHERE job_id = $jobId AND batch_id = $batchId LIMIT 1;";
            read.Parameters.AddWithValue("$jobId", jobId);
            read.Parameters.AddWithValue("$batchId", batchId);
            var json = read.ExecuteScalar() as string;
            header = json is null ? null : JsonSerializer.Deserialize<ProcessResult>(json, _json);
        }
        return header is null ? null : HydrateHistoricalBatch(header, _connection, null, ForBoundaryReplay);
    }

    // The boundary reconsideration reads a stored batch's per-document custody, the OCR words the
    // header and footer evidence reads, and the firing documents' pages: never the line items or
    // the field candidates, a large part of the payload it would otherwise carry.
    internal static DocumentResult ForBoundaryReplay(DocumentResult document) => document with
    {
        Fields = Array.Empty<FieldResult>(),
        LineItems = Array.Empty<LineItemRow>(),
        Pages = document.Pages.ToList()
    };

    /// <summary>
    /// Documents come from batch_documents in position order, and rows that deserialize to null are
    /// skipped. If no rows exist, the documents embedded in the header are used instead, and keep
    /// is still applied to them.
    /// </summary>
    private ProcessResult HydrateHistoricalBatch(ProcessResult header, SqliteConnection connection, SqliteTransaction? transaction, Func<DocumentResult, DocumentResult>? keep = null)
    {
        var documents = new List<DocumentResult>();
        using (var command = connection.CreateCommand())
        {
            if (transaction is not null) command.Transaction = transaction;
            command.CommandText = "SELECT document_json FROM batch_documents WHERE batch_id = $batchId ORDER BY position;";
            command.Parameters.AddWithValue("$batchId", header.BatchId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var document = JsonSerializer.Deserialize<DocumentResult>(reader.GetString(0), _json);
                if (document is not null) documents.Add(keep is null ? document : keep(document));
            }
        }
        // For example, with no batch_documents rows and keep set, every header document is passed
        // through keep; with keep null, the header list is returned as it is.
        return header with { Documents = documents.Count > 0 ? documents : keep is null ? header.Documents : header.Documents.Select(keep).ToList() };
    }

    public BatchWorkspaceOverview? GetLatestBatchOverview(string jobId) => ReadSnapshot((connection, transaction) =>
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT batch_id FROM batches WHERE job_id = $jobId ORDER BY completed_at DESC LIMIT 1;";
        command.Parameters.AddWithValue("$jobId", jobId);
        // A missing batch makes the cast yield null, and the method returns null before the
        // overview query runs.
        var batchId = command.ExecuteScalar() as string;
        if (batchId is null) return null;
        // Seam between the latest-batch id read and the overview query (snapshot only).
        if (transaction is not null) AfterLatestBatchHeaderReadForTests?.Invoke();
        return ReadBatchOverview(connection, transaction, jobId, batchId);
    }
    );

    public BatchWorkspaceOverview? GetBatchOverview(string jobId, string batchId) => ReadSnapshot((connection, transaction) => ReadBatchOverview(connection, transaction, jobId, batchId)
    );

    /// <summary>
    /// The LEFT JOIN still yields a row for a batch with no active documents, and COALESCE turns
    /// its counts into 0. Only workflow_state 'active' rows are counted, and rows whose ready is
    /// neither 1 nor 0 fall into neither count.
    /// </summary>
    private BatchWorkspaceOverview? ReadBatchOverview(SqliteConnection connection, SqliteTransaction? transaction, string jobId, string batchId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT b.started_at, b.completed_at, b.document_count, b.page_count,
                   b.warnings_json, b.timings_json,
                   COALESCE(SUM(CASE WHEN d.ready = 1 THEN 1 ELSE 0 END), 0),
                   COALESCE(SUM(CASE WHEN d.ready = 0 THEN 1 ELSE 0 END), 0)
            FROM batches AS b
            LEFT JOIN batch_documents AS d ON d.batch_id = b.batch_id AND d.workflow_state = 'active'
            WHERE b.job_id = $jobId AND b.batch_id = $batchId
            GROUP BY b.batch_id;
            """;
        command.Parameters.AddWithValue("$jobId", jobId);
        command.Parameters.AddWithValue("$batchId", batchId);
        using var reader = command.ExecuteReader();
        if (!reader.Read()) return null;

        // A null started_at falls back to completed_at, the same rule as in the projection.
        var startedAt = reader.IsDBNull(0)
            ? DateTimeOffset.Parse(reader.GetString(1), CultureInfo.InvariantCulture)
            : DateTimeOffset.Parse(reader.GetString(0), CultureInfo.InvariantCulture);
        // A null column, or JSON that deserializes to null, gives an empty warning list.
        var warnings = reader.IsDBNull(4)
            ? Array.Empty<string>()
            : JsonSerializer.Deserialize<IReadOnlyList<string>>(reader.GetString(4), _json) ?? Array.Empty<string>();
        var timings = reader.IsDBNull(5) ? null : JsonSerializer.Deserialize<PipelineTimings>(reader.GetString(5), _json);
        return new BatchWorkspaceOverview(
            batchId,
            startedAt,
            DateTimeOffset.Parse(reader.GetString(1), CultureInfo.InvariantCulture),
            reader.IsDBNull(2) ? 0 : reader.GetInt32(2),
            reader.IsDBNull(3) ? 0 : reader.GetInt32(3),
            reader.GetInt32(6),
            reader.GetInt32(7),
            warnings,
            timings);
    }

    // Removes one warning from a stored batch without a reprocess. Returns the remaining warnings.
    public IReadOnlyList<string> DismissBatchWarning(string jobId, string batchId, string warning)
    {
        // The read runs under the guard but outside the write transaction.
        using var guard = Enter(nameof(DismissBatchWarning));
        ProcessResult? stored;
        using (var read = _connection.CreateCommand())
        {
            read.CommandText = "SELECT result_json FROM batches WHERE job_id = $jobId AND batch_id = $batchId LIMIT 1;";
            read.Parameters.AddWithValue("$jobId", jobId);
            read.Parameters.AddWithValue("$batchId", batchId);
            var existing = read.ExecuteScalar() as string;
            stored = existing is null
                ? null
                : JsonSerializer.Deserialize<ProcessResult>(existing, _json);
        }
        // A missing batch throws instead of returning an empty list.
        if (stored is null)
            throw new InvalidDataException("That batch no longer exists.");

        // Ordinal equality removes every copy of the exact text, so duplicate warnings go
        // together.
        var remaining = stored.Warnings.Where(item => !string.Equals(item, warning, StringComparison.Ordinal)).ToList();
        // If nothing matched, nothing is written and the unchanged list comes back.
        if (remaining.Count == stored.Warnings.Count)
            return remaining;

        // Both warnings_json and the warnings inside result_json are rewritten in one transaction,
        // so the two copies agree.
        var resultJson = JsonSerializer.Serialize(stored with { Warnings = remaining }, _json);
        var batchTransaction = _connection.BeginTransaction();
        try
        {
            using var update = _connection.CreateCommand();
            update.Transaction = batchTransaction;
            update.CommandText = """
                UPDATE batches
                SET warnings_json = $warnings,
                    result_json = $result
                WHERE job_id = $jobId AND batch_id = $batchId;
                """;
            update.Parameters.AddWithValue("$warnings", JsonSerializer.Serialize(remaining, _json));
            update.Parameters.AddWithValue("$result", resultJson);
            update.Parameters.AddWithValue("$jobId", jobId);
            update.Parameters.AddWithValue("$batchId", batchId);
            update.ExecuteNonQuery();
            batchTransaction.Commit();
            return remaining;
        }
        finally
        {
            // Disposing a transaction that never committed rolls it back. If the update throws,
            // neither column changes.
            batchTransaction?.Dispose();
        }
    }
}
