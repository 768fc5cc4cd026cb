/*
 * Persists the export decisions that come after a Content Central or cloud-routed package exists,
 * and works out which routes a job's documents reach. Each store-changing method takes the store's
 * scope through Enter and then does its reads, checks and writes inside one SQLite transaction.
 * Nothing is committed unless every check passes, and disposing an uncommitted transaction
 * discards its work. Receipt-bound metadata replacement and the return of failed exports to work
 * both guard their writes with conditions in the SQL, so a row changed since it was read is
 * refused rather than overwritten. The snapshot-revision triggers bump a per-batch counter
 * whenever rows in the export snapshot tables change. The route helpers resolve each document's
 * type to a route through the job's export settings and deduplicate the results by route key.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZaldaRen.SemanticReader;
using SkiaSharp;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    // The metadata file may change only while the store still believes the
    // receipt authorized its exact current sealed identity.
    public void ReplaceSealedContentCentralMetadataAfterVerifiedReceipt(
        string exportId,
        IReadOnlyList<ExportArtifact> expectedArtifacts,
        IReadOnlyList<ExportArtifact> replacementArtifacts,
        string expectedReceiptJson)
    {
        // Each list must hold exactly three artifacts with three distinct roles, and the receipt
        // text must be non-blank and at most 1,000,000 characters before any dictionary is built.
        if (expectedArtifacts.Count != 3 || replacementArtifacts.Count != 3 ||
            expectedArtifacts.Select(value => value.Role).Distinct(StringComparer.Ordinal).Count() != 3 ||
            replacementArtifacts.Select(value => value.Role).Distinct(StringComparer.Ordinal).Count() != 3 ||
            string.IsNullOrWhiteSpace(expectedReceiptJson) || expectedReceiptJson.Length > 1_000_000)
            throw new InvalidDataException("A verified Content Central metadata seal is incomplete.");
        // Roles are known to be distinct here, so ToDictionary cannot throw on a duplicate key.
        var expected = expectedArtifacts.ToDictionary(value => value.Role, StringComparer.Ordinal);
        var replacement = replacementArtifacts.ToDictionary(value => value.Role, StringComparer.Ordinal);
        // The roles must be exactly primary-document, document-ocr and document-metadata. The
        // primary document and OCR must keep their full identity. The metadata artifact keeps its
        // file name, media type and profile, so only its bytes and hash may differ.
        if (expected.Count != 3 || replacement.Count != 3 ||
            !expected.Keys.ToHashSet(StringComparer.Ordinal).SetEquals(
                ["primary-document", "document-ocr", "document-metadata"]) ||
            !replacement.Keys.ToHashSet(StringComparer.Ordinal).SetEquals(expected.Keys) ||
            !SameArtifactIdentities([expected["primary-document"], expected["document-ocr"]],
                [replacement["primary-document"], replacement["document-ocr"]]) ||
            expected["document-metadata"].FileName != replacement["document-metadata"].FileName ||
            expected["document-metadata"].MediaType != replacement["document-metadata"].MediaType ||
            expected["document-metadata"].Profile != replacement["document-metadata"].Profile)
        {
            throw new InvalidDataException(
                "Only receipt-bound Content Central metadata may change after delivery.");
        }
        using var _ = Enter(nameof(ReplaceSealedContentCentralMetadataAfterVerifiedReceipt));
        // deferred: false starts an immediate transaction, which takes the write lock before the
        // reads, so no other writer can act between the checks and the update.
        using var transaction = _connection.BeginTransaction(deferred: false);
        string? currentJson;
        string state;
        using (var read = _connection.CreateCommand())
        {
            read.Transaction = transaction;
            read.CommandText =
                "SELECT artifacts_json,state FROM document_exports WHERE export_id=$exportId LIMIT 1;";
            read.Parameters.AddWithValue("$exportId", exportId);
            using var reader = read.ExecuteReader();
            if (!reader.Read()) throw new InvalidDataException("That export no longer exists.");
            currentJson = reader.GetString(0);
            state = reader.GetString(1);
        }
        // Terminal exports keep their artifact identity even when a matching receipt exists.
        if (state is "exported" or "purged" or "canceled")
            throw new InvalidDataException(
                "A terminal export cannot change its receipt metadata identity.");
        using (var receipt = _connection.CreateCommand())
        {
            receipt.Transaction = transaction;
            receipt.CommandText =
                """
                SELECT COUNT(*) FROM export_effects
                WHERE export_id=$exportId AND effect_kind='contentCentralDelivery'
                  AND state='verified' AND outcome_known=1
                  AND operation_id IS NOT NULL AND request_fingerprint IS NOT NULL
                  AND receipt_json=$receipt;
                """;
            receipt.Parameters.AddWithValue("$exportId", exportId);
            receipt.Parameters.AddWithValue("$receipt", expectedReceiptJson);
            // Exactly one verified delivery effect must carry this exact receipt text, together
            // with an operation id and a request fingerprint. Zero matches or several matches both
            // fail.
            if (Convert.ToInt32(receipt.ExecuteScalar(), CultureInfo.InvariantCulture) != 1)
                throw new InvalidDataException(
                    "The Content Central receipt does not authorize this metadata identity.");
        }
        var currentArtifacts =
            JsonSerializer.Deserialize<List<ExportArtifact>>(currentJson!, _json) ?? [];
        // If the replacement is already stored, the call is treated as a repeat that succeeded. It
        // commits without writing, so retrying after a lost response is harmless.
        if (SameArtifactIdentities(currentArtifacts, replacementArtifacts))
        {
            transaction.Commit();
            return;
        }
        // Otherwise the stored package must still equal the identity the caller verified against
        // the receipt.
        if (!SameArtifactIdentities(currentArtifacts, expectedArtifacts))
            throw new InvalidDataException(
                "The sealed package changed before its verified receipt metadata could be committed.");
        using (var update = _connection.CreateCommand())
        {
            update.Transaction = transaction;
            // The WHERE clause compares against the exact JSON text read above and repeats the
            // terminal-state filter. A row rewritten since the read therefore updates zero rows
            // and throws instead of being overwritten.
            update.CommandText =
                """
                UPDATE document_exports SET artifacts_json=$replacement,updated_at=$now
                WHERE export_id=$exportId AND artifacts_json=$expected
                  AND state NOT IN ('exported','purged','canceled');
                """;
            update.Parameters.AddWithValue("$replacement",
                JsonSerializer.Serialize((IReadOnlyList<ExportArtifact>)replacementArtifacts, _json));
            update.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
            update.Parameters.AddWithValue("$exportId", exportId);
            update.Parameters.AddWithValue("$expected", currentJson!);
            if (update.ExecuteNonQuery() != 1)
                throw new InvalidOperationException(
                    "The export package changed while its verified receipt metadata was being committed.");
        }
        transaction.Commit();
    }

    /// <summary>
    /// Compares artifacts as sets keyed by role, ignoring order. Hashes match case-insensitively,
    /// so "AB12" equals "ab12". The other fields must match exactly. A duplicate role in left
    /// throws from ToDictionary.
    /// </summary>
    private static bool SameArtifactIdentities(
        IReadOnlyList<ExportArtifact> left,
        IReadOnlyList<ExportArtifact> right)
    {
        // Different counts can never match, which also keeps a shorter right list from passing the
        // All check.
        if (left.Count != right.Count) return false;
        var expected = left.ToDictionary(value => value.Role, StringComparer.Ordinal);
        return right.All(value => expected.TryGetValue(value.Role, out var current) &&
            current.FileName == value.FileName && current.MediaType == value.MediaType &&
            current.Bytes == value.Bytes &&
            current.Sha256.Equals(value.Sha256, StringComparison.OrdinalIgnoreCase) &&
            current.Profile == value.Profile);
    }

    // A failed export leaves a failed export row and a frozen document.
    // Returning one document to work restores that same document in one
    // transaction instead of dismissing the export or requiring a new
    // import. The old row becomes canceled under a returned document id,
    // so a later export can never inherit it.
    public bool ReturnFailedExportToWork(string exportId)
    {
        using var _ = Enter(nameof(ReturnFailedExportToWork));
        using var transaction = _connection.BeginTransaction();
        ExportSnapshot snapshot;
        var nothingSent = false;
        using (var read = _connection.CreateCommand())
        {
            read.Transaction = transaction;
            // Column 1 is true when a Content Central delivery is known to have failed or been
            // canceled, with no receipt and no idempotency conflict. Column 2 is true only when
            // the export has exactly two effects: one untouched pending destination delivery and
            // one pending local recovery. No row is returned unless the export is in the failed
            // state.
            read.CommandText =
                """
                SELECT e.snapshot_json,
                    EXISTS(SELECT 1 FROM export_effects effect
                        WHERE effect.export_id=e.export_id
                          AND effect.effect_kind='contentCentralDelivery'
                          AND effect.state IN ('failed','canceled') AND effect.outcome_known=1
                          AND COALESCE(effect.safe_failure_code,'') <> 'idempotency_conflict'
                          AND effect.receipt_json IS NULL),
                    (SELECT COUNT(*) FROM export_effects pristine
                        WHERE pristine.export_id=e.export_id
                          AND pristine.effect_kind=$destinationEffect
                          AND pristine.state='pending' AND pristine.outcome_known=1
                          AND pristine.operation_id IS NULL AND pristine.receipt_json IS NULL
                          AND pristine.reconciliation_token IS NULL)=1
                    AND (SELECT COUNT(*) FROM export_effects pristine
                        WHERE pristine.export_id=e.export_id
                          AND pristine.effect_kind='localRecovery'
                          AND pristine.state='pending' AND pristine.outcome_known=1)=1
                    AND (SELECT COUNT(*) FROM export_effects every
                        WHERE every.export_id=e.export_id)=2
                FROM document_exports e
                WHERE e.export_id=$exportId AND e.state='failed';
                """;
            read.Parameters.AddWithValue("$exportId", exportId);
            read.Parameters.AddWithValue("$destinationEffect", string.Empty);
            string? failedSnapshot = null;
            var contentCentralUnknown = false;
            // The first read only fetches the snapshot, because the destination effect kind bound
            // into the query depends on that snapshot.
            using (var reader = read.ExecuteReader())
                if (reader.Read())
                {
                    failedSnapshot = reader.IsDBNull(0) ? null : reader.GetString(0);
                }
            // A missing or non-failed export, or one with a null snapshot, is reported as false
            // rather than thrown.
            if (failedSnapshot is null) return false;
            snapshot = JsonSerializer.Deserialize<ExportSnapshot>(
                failedSnapshot, _json) ?? throw new InvalidDataException(
                "The failed export snapshot is unreadable.");
            // The same command is rerun with the effect kind that matches the snapshot's
            // destination, and both flags are read from that second result.
            var contentCentral = snapshot.Destination?.Kind == "content-central";
            read.Parameters["$destinationEffect"].Value = contentCentral
                ? "contentCentralDelivery" : "filesystemDelivery";
            using (var reader = read.ExecuteReader())
            {
                if (!reader.Read()) return false;
                contentCentralUnknown = reader.GetInt64(1) == 1;
                nothingSent = reader.GetInt64(2) == 1;
            }
            // Neither proof holds, so the destination may have received the document and the
            // export stays failed.
            if (!contentCentralUnknown && !nothingSent) return false;
            // A Content Central no-commit proof on an export whose destination is not Content
            // Central is inconsistent data, so it throws instead of returning false.
            if (contentCentralUnknown && !contentCentral) throw new InvalidDataException(
                "Only a proved no-effect Content Central export can return to work.");
            // When both proofs hold, the Content Central one decides which message is written
            // below.
            nothingSent = !contentCentralUnknown;
        }
        using (var restore = _connection.CreateCommand())
        {
            restore.Transaction = transaction;
            // The document re-enters at the tail of the batch's active
            // queue, never at its original stored queue position.
            restore.CommandText =
                """
                UPDATE batch_documents SET workflow_state='active',export_id=NULL,
                    position=COALESCE((SELECT MAX(position)+1 FROM batch_documents active
                        WHERE active.batch_id=$batchId AND active.workflow_state='active'),0)
                WHERE batch_id=$batchId AND document_id=$documentId
                  AND workflow_state='frozen' AND export_id=$exportId;
                """;
            restore.Parameters.AddWithValue("$batchId", snapshot.BatchId);
            restore.Parameters.AddWithValue("$documentId", snapshot.DocumentId);
            restore.Parameters.AddWithValue("$exportId", exportId);
            if (restore.ExecuteNonQuery() != 1) throw new InvalidOperationException(
                "The failed document is no longer available to return to work.");
        }
        using (var retire = _connection.CreateCommand())
        {
            retire.Transaction = transaction;
            // Moving document_id to "returned:" plus the export id frees the real document id, so
            // for export "x7" it becomes "returned:x7". Deleting the name reservations releases
            // the names the export had claimed.
            retire.CommandText =
                """
                UPDATE document_exports SET state='canceled',document_id='returned:' || export_id,
                    failure_code='returned-to-work',
                    failure_message=$message,
                    updated_at=$now WHERE export_id=$exportId AND state='failed';
                DELETE FROM export_name_reservations WHERE export_id=$exportId;
                """;
            retire.Parameters.AddWithValue("$message", nothingSent
                ? "Returned to the active workspace. Nothing had been sent to the destination."
                : "Returned to the active workspace after Content Central proved no document was committed.");
            retire.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
            retire.Parameters.AddWithValue("$exportId", exportId);
            retire.ExecuteNonQuery();
        }
        // Remember only that document and its failed export.
        using (var hold = _connection.CreateCommand())
        {
            hold.Transaction = transaction;
            // The upsert keeps one hold for each batch and document. Returning the same document
            // again replaces the held export id and time.
            hold.CommandText =
                """
                INSERT INTO export_return_holds(batch_id,document_id,export_id,held_at)
                VALUES($batchId,$documentId,$exportId,$now)
                ON CONFLICT(batch_id,document_id) DO UPDATE SET
                    export_id=excluded.export_id,held_at=excluded.held_at;
                """;
            hold.Parameters.AddWithValue("$batchId", snapshot.BatchId);
            hold.Parameters.AddWithValue("$documentId", snapshot.DocumentId);
            hold.Parameters.AddWithValue("$exportId", exportId);
            hold.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
            hold.ExecuteNonQuery();
        }
        // These run on the same transaction, so their writes commit or roll back together with the
        // restore above.
        EnqueueStagingCleanup(transaction, snapshot, DateTimeOffset.UtcNow);
        UpdateActiveBatchCounts(transaction, snapshot.BatchId);
        // A returned document filed under a removed type is unfiled again.
        // No-op for every job with nothing removed.
        var job = ReadJob(transaction, snapshot.JobId);
        if (job?.RemovedDocumentTypes is { Count: > 0 })
        {
            var batch = ReadBatch(transaction, snapshot.JobId, snapshot.BatchId);
            if (batch is not null)
            {
                var (restored, warnings) = UnfileRemovedTypeDocuments(
                    job, batch, [snapshot.DocumentId], skeletons: null);
                // A new batch object signals that documents were unfiled. The same instance means
                // nothing changed, and no save is needed.
                if (!ReferenceEquals(restored, batch))
                    SaveBatch(transaction, snapshot.JobId, restored, warnings);
            }
        }
        transaction.Commit();
        return true;
    }

    /// <summary>
    /// Installs, for each export snapshot table, triggers that raise a per-batch revision whenever
    /// a row belonging to that batch is inserted, deleted, replaced or changed. Readers can then
    /// compare revisions to notice a batch changed.
    /// </summary>
    private void EnsureExportSnapshotRevisions()
    {
        // The first bump for a batch inserts revision 1, and later bumps add 1. A null batch id is
        // skipped.
        const string Bump =
            """
            INSERT INTO export_batch_snapshot_revisions(batch_id,revision)
                SELECT {0}.batch_id,1 WHERE {0}.batch_id IS NOT NULL
                ON CONFLICT(batch_id) DO UPDATE SET revision=revision+1;
            """;
        // The table creation, the seeding and the rebuild of every trigger happen in one immediate
        // transaction, so no write can slip between the dropped and the recreated triggers.
        using var transaction = _connection.BeginTransaction(deferred: false);
        using (var create = _connection.CreateCommand())
        {
            create.Transaction = transaction;
            // Existing batches are seeded at revision 0 and are never reset, because OR IGNORE
            // keeps any counter already stored.
            create.CommandText =
                """
                CREATE TABLE IF NOT EXISTS export_batch_snapshot_revisions (
                    batch_id TEXT PRIMARY KEY NOT NULL,
                    revision INTEGER NOT NULL CHECK(typeof(revision)='integer' AND revision>=0)
                );
                INSERT OR IGNORE INTO export_batch_snapshot_revisions(batch_id,revision)
                    SELECT batch_id,0 FROM batches;
                """;
            create.ExecuteNonQuery();
        }
        foreach (var table in ExportSnapshotTables)
        {
            var columns = new List<string>();
            using (var info = _connection.CreateCommand())
            {
                info.Transaction = transaction;
                info.CommandText =
                    $"PRAGMA table_info(\"{table}\");";
                using var reader = info.ExecuteReader();
                while (reader.Read()) columns.Add(reader.GetString(1));
            }
            // Every trigger below keys on batch_id, so a table without that column is refused
            // before any trigger is created.
            if (!columns.Contains("batch_id", StringComparer.Ordinal))
                throw new InvalidDataException(
                    "An export snapshot table has no batch identity.");
            // COLLATE BINARY with IS NOT detects any byte-level difference, including case-only
            // changes and changes to or from NULL, in any column.
            var changed = string.Join(" OR ", columns.Select(column =>
                $"OLD.{Quoted(column)} COLLATE BINARY IS NOT NEW.{Quoted(column)} COLLATE BINARY"));
            var unique = new List<string>();
            using (var indexes = _connection.CreateCommand())
            {
                indexes.Transaction = transaction;
                indexes.CommandText = $"PRAGMA index_list({Quoted(table)});";
                using var indexReader = indexes.ExecuteReader();
                // Column 2 of index_list is the unique flag and column 1 is the index name.
                while (indexReader.Read())
                    if (indexReader.GetInt32(2) == 1) unique.Add(indexReader.GetString(1));
            }
            // A row replaced through a unique index without batch identity
            // also bumps the former row's batch when it differs.
            var existingOwners = new List<string>
            {
                "existing.rowid=NEW.rowid",
            };
            foreach (var index in unique)
            {
                var keys = new List<string>();
                using var keyCommand = _connection.CreateCommand();
                keyCommand.Transaction = transaction;
                keyCommand.CommandText = $"PRAGMA index_info({Quoted(index)});";
                using var keyReader = keyCommand.ExecuteReader();
                while (keyReader.Read())
                {
                    // index_info gives a NULL column name for an expression key, and such a key
                    // cannot be compared column by column.
                    if (keyReader.IsDBNull(2))
                        throw new InvalidDataException(
                            "An export snapshot unique index has an unsupported expression.");
                    keys.Add(keyReader.GetString(2));
                }
                if (!keys.Contains("batch_id", StringComparer.Ordinal))
                    existingOwners.Add("(" + string.Join(" AND ", keys.Select(key =>
                        $"existing.{Quoted(key)}=NEW.{Quoted(key)}")) + ")");
            }
            using var drop = _connection.CreateCommand();
            drop.Transaction = transaction;
            // The BEFORE INSERT trigger bumps each other batch whose row the insert is about to
            // replace. The AFTER triggers bump the row's own batch. An update that changes nothing
            // does not fire the bump. Moving a row from batch A to batch B bumps both A and B
            // once.
            drop.CommandText =
                $"""
                DROP TRIGGER IF EXISTS export_snapshot_{table}_insert;
                DROP TRIGGER IF EXISTS export_snapshot_{table}_delete;
                DROP TRIGGER IF EXISTS export_snapshot_{table}_update;
                DROP TRIGGER IF EXISTS export_snapshot_{table}_replace;
                CREATE TRIGGER export_snapshot_{table}_replace BEFORE INSERT ON "{table}"
                BEGIN
                    INSERT INTO export_batch_snapshot_revisions(batch_id,revision)
                        SELECT DISTINCT existing.batch_id,1 FROM "{table}" existing
                        WHERE existing.batch_id IS NOT NULL AND existing.batch_id IS NOT NEW.batch_id
                          AND ({string.Join(" OR ", existingOwners)})
                        ON CONFLICT(batch_id) DO UPDATE SET revision=revision+1;
                END;
                CREATE TRIGGER export_snapshot_{table}_insert AFTER INSERT ON "{table}"
                BEGIN {Bump.Replace("{0}", "NEW")} END;
                CREATE TRIGGER export_snapshot_{table}_delete AFTER DELETE ON "{table}"
                BEGIN {Bump.Replace("{0}", "OLD")} END;
                CREATE TRIGGER export_snapshot_{table}_update AFTER UPDATE ON "{table}"
                WHEN OLD.rowid IS NOT NEW.rowid OR {changed}
                BEGIN
                    {Bump.Replace("{0}", "OLD")}
                    INSERT INTO export_batch_snapshot_revisions(batch_id,revision)
                        SELECT NEW.batch_id,1 WHERE NEW.batch_id IS NOT NULL AND OLD.batch_id IS NOT NEW.batch_id
                        ON CONFLICT(batch_id) DO UPDATE SET revision=revision+1;
                END;
                """;
            drop.ExecuteNonQuery();
        }
        transaction.Commit();
    }

    /// <summary>
    /// The kinds may match directly. A filesystem job also accepts a Content Central binding, but
    /// only while at least one type route sends documents to Content Central.
    /// </summary>
    internal static bool BindingFitsSettings(ExportJobSettings settings, JobDestinationBinding binding) =>
        binding.DestinationKind == settings.DestinationKind ||
        settings.DestinationKind == "filesystem" && binding.DestinationKind == "content-central" &&
        ExportTypeRoutes.RoutesAnyToContentCentral(settings);

    internal JobDefinition? ContentCentralView(JobDefinition? job) =>
        job is null ? null : ExportTypeRoutes.ContentCentralView(job, GetExportSettings(job.Id));

    private JobDefinition? ContentCentralView(SqliteTransaction transaction, JobDefinition? job) =>
        job is null
            ? null
            : ExportTypeRoutes.ContentCentralView(job, ReadExportSettings(_connection, transaction, job.Id));

    internal static bool UsesContentCentral(ExportJobSettings settings) =>
        settings.DestinationKind == "content-central" ||
        ExportTypeRoutes.RoutesAnyToContentCentral(settings);

    /// <summary>
    /// Staging sits beside the default exported store directory, under one folder for each job and
    /// cloud destination.
    /// </summary>
    internal string CloudRouteStagingRoot(string jobId, string cloudDestinationId) =>
        Path.Combine(
            Path.GetDirectoryName(Path.GetFullPath(DefaultExportedStoreRoot()))!,
            CloudStagingDirectoryName,
            RouteSafeSegment(jobId),
            RouteSafeSegment(cloudDestinationId));

    /// <summary>
    /// Anything other than a letter, digit, hyphen or underscore becomes an underscore, so "job
    /// 1/a" becomes "job_1_a" and stays within one path segment.
    /// </summary>
    private static string RouteSafeSegment(string value) =>
        string.Concat(value.Select(character =>
            char.IsLetterOrDigit(character) || character is '-' or '_' ? character : '_'));

    /// <summary>
    /// Filesystem routes name against their destination root, or an empty string when none is set.
    /// Cloud routes use their staging root. Every other kind falls back to the local store root,
    /// and then to the default.
    /// </summary>
    private string RouteNameRoot(ExportJobSettings settings, ExportResolvedRoute route, string jobId) =>
        route.Kind switch
        {
            "filesystem" => route.DestinationRoot ?? "",
            "cloud" => CloudRouteStagingRoot(jobId, route.CloudDestinationId ?? ""),
            _ => settings.LocalStoreRoot ?? DefaultExportedStoreRoot(),
        };

    internal static string ContentCentralNotConnectedBlocker(string typeName) =>
        $"Connect Content Central to this job in Export to send {typeName} there.";

    internal static string RouteFolderMissingBlocker(string typeName, string kind) =>
        kind == "cloud"
            ? $"Choose a cloud folder for {typeName} in Export."
            : $"Choose a folder for {typeName} in Export.";

    // The job's own routes in play: one per routing group reached by the
    // latest batch's active documents.
    internal IReadOnlyList<ExportResolvedRoute> RoutesInPlay(
        string jobId,
        IReadOnlyCollection<string>? documentIds)
    {
        // A missing settings row yields no routes. A missing job yields the single route chosen
        // for no type.
        using var _ = Enter(nameof(RoutesInPlay));
        var settings = ReadExportSettings(_connection, transaction: null, jobId);
        if (settings is null) return [];
        var job = ReadJob(jobId);
        if (job is null) return [settings.RouteFor(null)];
        // Start the manifest and document searches from one table revision, not
        // from two unrelated statement epochs.
        using var transaction = _connection.BeginTransaction(deferred: true);
        var batchId = LatestBatchId(transaction, jobId);
        if (batchId is null) return [];
        // A null documentIds means every active document counts. Otherwise only the listed ids are
        // considered.
        HashSet<string>? active = documentIds is null
            ? null : documentIds.ToHashSet(StringComparer.Ordinal);
        var groups = new Dictionary<string, ExportResolvedRoute>(StringComparer.Ordinal);
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            """
            SELECT document_id, document_type_id, document_type,
                   CASE WHEN json_valid(document_json) THEN json_extract(document_json, '$.exceptionRoute') END
            FROM batch_documents
            WHERE batch_id = $batchId AND workflow_state = 'active';
            """;
        command.Parameters.AddWithValue("$batchId", batchId);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            if (active is not null && !active.Contains(reader.GetString(0))) continue;
            // When the job routes to exceptions, documents carrying a valid exceptionRoute value
            // in their JSON are left out of the regular routes.
            if (RoutesToExceptions(job) && !reader.IsDBNull(3)) continue;
            var typeId = reader.IsDBNull(1) ? null : reader.GetString(1);
            var typeName = reader.IsDBNull(2) ? "" : reader.GetString(2);
            // The type is matched by id first, then by name ignoring case. A document with no
            // match takes the route for no type.
            var type = job.DocumentTypes.FirstOrDefault(value =>
                           !string.IsNullOrWhiteSpace(typeId) &&
                           value.Id.Equals(typeId, StringComparison.Ordinal)) ??
                       job.DocumentTypes.FirstOrDefault(value =>
                           value.Name.Equals(typeName, StringComparison.OrdinalIgnoreCase));
            var route = settings.RouteFor(type?.Id);
            // TryAdd keeps the first route seen for each key. Ten documents of two types that
            // share a route key therefore produce one route.
            groups.TryAdd(route.Key, route);
        }
        return groups.Values.ToArray();
    }

    // Cloud-staged delivery is read from outside this store, one export
    // id at a time.
    public Func<string, CloudRouteDelivery?>? CloudRouteDeliveries { get; set; }

    // An exported cloud-routed package not yet reported delivered is still
    // waiting on this computer.
    private string? CloudRouteWaiting(StoredExport export)
    {
        // Only exported packages that carry a cloud destination id can be waiting. Any other
        // export reports no waiting message.
        if (export.Snapshot.Destination?.CloudDestinationId is null ||
            export.State != "exported") return null;
        CloudRouteDelivery? delivery;
        // A failing delivery callback is treated as no report, so the package still shows as
        // waiting. Only OutOfMemoryException propagates.
        try { delivery = CloudRouteDeliveries?.Invoke(export.Snapshot.ExportId); }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        { delivery = null; }
        // A report marked delivered clears the waiting state. Otherwise the callback's message is
        // used, or the default sentence when there is no message or no callback.
        return delivery is { Delivered: true } ? null : delivery?.Message ??
            CloudRouteWaitingSentence;
    }

    internal void NoteRouteHolds(string jobId, long settingsRevision,
        IReadOnlyList<ExportRouteHold> holds)
    {
        // An empty list clears the job's holds rather than storing an empty entry.
        if (holds.Count == 0)
        {
            _routeHolds.TryRemove(jobId, out _);
            return;
        }
        var settings = GetExportSettings(jobId);
        var job = ReadJob(jobId);
        // Hold route keys are recomputed from current settings by the hold's first type; a type
        // the job no longer has takes the route for no type. Without settings or a job the holds
        // are stored as given.
        if (settings is not null && job is not null)
            holds = [.. holds.Select(hold =>
            {
                // Holds without type ids keep the route key they arrived with.
                if (hold.DocumentTypeIds is not { Count: > 0 } typeIds) return hold;
                var type = job.DocumentTypes.FirstOrDefault(value => value.Id == typeIds[0]);
                return hold with
                {
                    RouteKey = settings.RouteFor(type?.Id).Key,
                };
            })];
        // The settings revision is stored alongside the holds, so readers can tell which settings
        // the route keys were computed from.
        _routeHolds[jobId] = (settingsRevision, holds);
    }
}
