/*
 * SQLite helpers for frozen document exports within DocumentStore. Writers take the caller's
 * transaction and insert a frozen snapshot row, its pending delivery and recovery effects and its
 * name reservation, and close export attempts. Readers rebuild StoredExport and
 * ExportDocumentSummary records from caller-built queries with fixed column positions. Three
 * migration routines open their own transactions: they add the route column, fill missing search
 * text and fill empty reservation scope keys. Snapshots round-trip as JSON through the shared
 * _json options, and timestamps are stored as round-trip "O" strings.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Collects the document ids of a batch whose workflow_state is 'active'. The set uses ordinal
    /// comparison, so ids that differ only in case stay separate. Microsoft.Data.Sqlite requires a
    /// command to carry the connection's open transaction, so the command's Transaction is assigned
    /// before it runs.
    /// </summary>
    private HashSet<string> ActiveDocumentIds(SqliteTransaction transaction, string batchId)
    {
        using SqliteCommand command = transaction.Connection!.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT document_id FROM batch_documents WHERE batch_id = $batchId AND workflow_state = 'active';";
        command.Parameters.AddWithValue("$batchId", batchId);
        using SqliteDataReader reader = command.ExecuteReader();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        while (reader.Read()) ids.Add(reader.GetString(0));
        return ids;
    }

    /// <summary>
    /// Builds the key that groups name reservations. Any kind other than "filesystem" is scoped per
    /// job, so "recovery:" plus the job id is returned and root is ignored. Filesystem roots are
    /// made absolute, stripped of trailing separators and uppercased. For example, "C:\Out\" and
    /// "c:\out" both give "filesystem:C:\OUT", so the two spellings share one reservation space.
    /// </summary>
    private static string NameReservationScope(string destinationKind, string jobId, string root)
    {
        if (destinationKind != "filesystem") return "recovery:" + jobId;
        string normalizedRoot = Path.GetFullPath(root)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            .ToUpperInvariant();
        return "filesystem:" + normalizedRoot;
    }

    /// <summary>
    /// Migration that gives scope keys to reservations stored with an empty key, deriving each key
    /// from its export's snapshot. If an unreadable snapshot throws, the transaction is disposed
    /// uncommitted, so no row changes and the index is not created.
    /// </summary>
    private void BackfillExportNameReservationScopes()
    {
        using SqliteTransaction transaction = _connection.BeginTransaction();
        using (SqliteCommand find = _connection.CreateCommand())
        {
            find.Transaction = transaction;
            find.CommandText =
                """
                SELECT reservation.export_id,reservation.job_id,exported.snapshot_json
                FROM export_name_reservations reservation
                JOIN document_exports exported ON exported.export_id=reservation.export_id
                WHERE reservation.reservation_scope_key='';
                """;
            // The reader is drained into this list first, and the updates run only after it is
            // disposed.
            var updates = new List<(string ExportId, string Scope)>();
            using (SqliteDataReader reader = find.ExecuteReader())
            while (reader.Read())
            {
                ExportSnapshot snapshot = JsonSerializer.Deserialize<ExportSnapshot>(reader.GetString(2), _json) ??
                    throw new InvalidDataException("A frozen export snapshot is unreadable during name migration.");
                // A blank DestinationRoot takes the non-filesystem branch, so the key becomes
                // "recovery:" plus the job id.
                string scope = string.IsNullOrWhiteSpace(snapshot.DestinationRoot)
                    ? NameReservationScope("content-central", reader.GetString(1), snapshot.LocalStoreRoot ?? DefaultExportedStoreRoot())
                    : NameReservationScope("filesystem", reader.GetString(1), snapshot.DestinationRoot!);
                updates.Add((reader.GetString(0), scope));
            }
            foreach ((string exportId, string scope) in updates)
            {
                using SqliteCommand update = _connection.CreateCommand();
                update.Transaction = transaction;
                // The reservation_scope_key='' guard means a rerun or an already filled row is
                // left unchanged.
                update.CommandText =
                    """
                    UPDATE export_name_reservations SET reservation_scope_key=$scope
                    WHERE export_id=$exportId AND reservation_scope_key='';
                    """;
                update.Parameters.AddWithValue("$scope", scope);
                update.Parameters.AddWithValue("$exportId", exportId);
                update.ExecuteNonQuery();
            }
        }
        using (SqliteCommand index = _connection.CreateCommand())
        {
            index.Transaction = transaction;
            // The index follows the column order of reservation lookups (scope, folder, resolved
            // name) and is created in the same transaction as the fill.
            index.CommandText =
                """
                CREATE INDEX IF NOT EXISTS ix_export_name_reservations_scope
                ON export_name_reservations(reservation_scope_key,folder_key,resolved_key);
                """;
            index.ExecuteNonQuery();
        }
        transaction.Commit();
    }

    /// <summary>
    /// A base name counts as taken when any one of its four sibling files (.pdf, .json, .txt,
    /// .ocr.json) already exists in the folder path resolved under root.
    /// </summary>
    private static bool DestinationNameExists(
        string root, IReadOnlyList<string> folders, string basename) =>
        new[] { $"{basename}.pdf", $"{basename}.json", $"{basename}.txt", $"{basename}.ocr.json" }
            .Any(file => File.Exists(FileSystemExportAdapter.ResolveContainedPath(
                root, folders, file)));

    /// <summary>
    /// Adds the nullable route column once and labels older exception exports. The cheap HasColumn
    /// check skips the transaction on every start after the first.
    /// </summary>
    private void EnsureExportRouteColumn()
    {
        if (HasColumn("document_exports", "route")) return;
        using SqliteTransaction transaction = _connection.BeginTransaction();
        using (SqliteCommand check = _connection.CreateCommand())
        {
            check.Transaction = transaction;
            check.CommandText =
                "SELECT EXISTS(SELECT 1 FROM pragma_table_info('document_exports') " +
                "WHERE name = 'route' COLLATE NOCASE);";
            // The column is checked again inside the transaction, case-insensitively, so that
            // ALTER TABLE never fails on a duplicate column that appeared after the first check.
            if (Convert.ToInt64(check.ExecuteScalar(), CultureInfo.InvariantCulture) != 0)
            {
                transaction.Commit();
                return;
            }
        }
        using (SqliteCommand alter = _connection.CreateCommand())
        {
            alter.Transaction = transaction;
            alter.CommandText = "ALTER TABLE document_exports ADD COLUMN route TEXT;";
            alter.ExecuteNonQuery();
        }
        using (SqliteCommand fill = _connection.CreateCommand())
        {
            fill.Transaction = transaction;
            // json_valid is tested first so that json_extract never sees malformed snapshot text.
            // Only snapshots with a non-null "exception" get the route, which matches how
            // InsertFrozenExport sets route for new rows.
            fill.CommandText =
                "UPDATE document_exports SET route = $route\n" +
                "WHERE route IS NULL AND json_valid(snapshot_json) AND " +
                "json_extract(snapshot_json, '$.exception') IS NOT NULL;";
            fill.Parameters.AddWithValue("$route", ExceptionsExportRoute);
            fill.ExecuteNonQuery();
        }
        transaction.Commit();
    }

    /// <summary>
    /// Writes the durable export row in state 'frozen' with an empty artifact list ('[]') and
    /// attempt_count 0. frozen_at and updated_at both take the snapshot's freeze time.
    /// </summary>
    private void InsertFrozenExport(SqliteTransaction transaction, ExportSnapshot snapshot)
    {
        using SqliteCommand command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
        INSERT INTO document_exports(
            export_id, job_id, batch_id, document_id, state, snapshot_json, search_text,
            artifacts_json, frozen_at, attempt_count, updated_at, route)
        VALUES($exportId, $jobId, $batchId, $documentId, 'frozen', $snapshot, $searchText,
               '[]', $frozen, 0, $frozen, $route);
        """;
        // The cast to object lets the conditional mix DBNull and a string. Exports without an
        // exception keep a NULL route.
        command.Parameters.AddWithValue(
            "$route", snapshot.Exception is null ? DBNull.Value : (object)ExceptionsExportRoute);
        command.Parameters.AddWithValue("$exportId", snapshot.ExportId);
        command.Parameters.AddWithValue("$jobId", snapshot.JobId);
        command.Parameters.AddWithValue("$batchId", snapshot.BatchId);
        command.Parameters.AddWithValue("$documentId", snapshot.DocumentId);
        command.Parameters.AddWithValue("$snapshot", JsonSerializer.Serialize(snapshot, _json));
        command.Parameters.AddWithValue("$searchText", ExportSearchText(snapshot));
        command.Parameters.AddWithValue("$frozen", snapshot.FrozenAtUtc.ToString("O"));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Migration that fills search_text for rows that lack it. Rows are read without a transaction,
    /// and all updates are then applied in one transaction.
    /// </summary>
    private void BackfillExportSearchText()
    {
        var snapshots = new List<(string ExportId, string SearchText)>();
        using (SqliteCommand query = _connection.CreateCommand())
        {
            query.CommandText = "SELECT export_id,snapshot_json FROM document_exports WHERE search_text IS NULL;";
            using SqliteDataReader reader = query.ExecuteReader();
            while (reader.Read())
            {
                string exportId = reader.GetString(0);
                try
                {
                    ExportSnapshot? snapshot = JsonSerializer.Deserialize<ExportSnapshot>(reader.GetString(1), _json);
                    // A null or unreadable snapshot gets an empty string rather than NULL, so the
                    // row is not picked up again on the next run.
                    snapshots.Add((exportId, snapshot is null ? string.Empty : ExportSearchText(snapshot)));
                }
                catch (JsonException)
                {
                    snapshots.Add((exportId, string.Empty));
                }
            }
        }
        // Returning here avoids opening an empty write transaction when nothing is missing.
        if (snapshots.Count == 0) return;
        using SqliteTransaction transaction = _connection.BeginTransaction();
        foreach ((string exportId, string searchText) in snapshots)
        {
            using SqliteCommand update = _connection.CreateCommand();
            update.Transaction = transaction;
            // Repeating search_text IS NULL keeps any value that was written since the read.
            update.CommandText = "UPDATE document_exports SET search_text=$searchText WHERE export_id=$exportId AND search_text IS NULL;";
            update.Parameters.AddWithValue("$searchText", searchText);
            update.Parameters.AddWithValue("$exportId", exportId);
            update.ExecuteNonQuery();
        }
        transaction.Commit();
    }

    /// <summary>
    /// Builds the newline-joined search text from the two name forms plus each field's value and
    /// canonical value.
    /// </summary>
    private static string ExportSearchText(ExportSnapshot snapshot)
    {
        List<string> values = [snapshot.Name.PreferredBaseName, snapshot.Name.ResolvedBaseName];
        foreach (FieldResult field in snapshot.Document.Fields)
        {
            if (!string.IsNullOrWhiteSpace(field.Value)) values.Add(field.Value);
            if (!string.IsNullOrWhiteSpace(field.CanonicalValue)) values.Add(field.CanonicalValue);
        }
        // Values are trimmed before the case-insensitive Distinct, so duplicates collapse to their
        // first spelling. For example, names "Invoice 42" and "invoice 42" with field value " ACME
        // " give "Invoice 42\nACME".
        return string.Join('\n', values.Where(static value => !string.IsNullOrWhiteSpace(value)).Select(static value => value.Trim()).Distinct(StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Queues exactly two 'pending' effects per export: one delivery effect and one localRecovery
    /// effect. Both use the freeze time for created_at and updated_at, and outcome_known is set to
    /// 1.
    /// </summary>
    private void InsertExportEffects(SqliteTransaction transaction, ExportSnapshot snapshot)
    {
        // A snapshot with no Destination gets the "legacy-filesystem" binding and, on the next
        // line, filesystem delivery. Only a Kind of exactly "content-central" selects content
        // delivery.
        string binding = snapshot.Destination?.BindingId ?? "legacy-filesystem";
        string deliveryKind = snapshot.Destination?.Kind == "content-central"
            ? "contentCentralDelivery"
            : "filesystemDelivery";
        foreach (string kind in new[] { deliveryKind, "localRecovery" })
        {
            using SqliteCommand command = _connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
            INSERT INTO export_effects(
                effect_id,export_id,effect_kind,destination_binding_id,state,
                attempt_count,outcome_known,connection_id_snapshot,created_at,updated_at)
            VALUES($id,$exportId,$kind,$binding,'pending',0,1,$connection,$now,$now);
            """;
            command.Parameters.AddWithValue("$id", $"effect_{Guid.NewGuid():N}");
            command.Parameters.AddWithValue("$exportId", snapshot.ExportId);
            command.Parameters.AddWithValue("$kind", kind);
            command.Parameters.AddWithValue("$binding", binding);
            // Only the contentCentralDelivery row records the destination's connection id. The
            // localRecovery row and filesystem rows always store NULL.
            command.Parameters.AddWithValue("$connection", kind == "contentCentralDelivery" ? snapshot.Destination?.ConnectionId ?? (object)DBNull.Value : DBNull.Value);
            command.Parameters.AddWithValue("$now", snapshot.FrozenAtUtc.ToString("O"));
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Records the name claimed by an export within a reservation scope. Keys are uppercased with
    /// the invariant culture, so reservations compare case-insensitively.
    /// </summary>
    private void AttachNameReservation(
        SqliteTransaction transaction, string jobId, string exportId, ExportName name,
        string reservationScope)
    {
        // Folder segments pass through the same sanitizer as filesystem export. If sanitizing
        // leaves them unchanged, folders ["Acme","Invoices"] become the key "ACME/INVOICES".
        var folders = name.LogicalFolders.Select(FileSystemExportAdapter.SanitizeSegment).ToList();
        using SqliteCommand command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
        INSERT INTO export_name_reservations(
            reservation_scope_key, job_id, folder_key, preferred_key, resolved_key,
            disambiguator, export_id, reserved_at)
        VALUES($scope, $jobId, $folder, $preferred, $resolved,
               $disambiguator, $exportId, $reserved);
        """;
        command.Parameters.AddWithValue("$scope", reservationScope);
        command.Parameters.AddWithValue("$jobId", jobId);
        command.Parameters.AddWithValue(
            "$folder", string.Join("/", folders).ToUpperInvariant());
        command.Parameters.AddWithValue(
            "$preferred", FileSystemExportAdapter.SanitizeBaseName(
                name.PreferredBaseName).ToUpperInvariant());
        // The resolved name is uppercased but not sanitized, unlike the preferred name above.
        command.Parameters.AddWithValue("$resolved", name.ResolvedBaseName.ToUpperInvariant());
        command.Parameters.AddWithValue(
            "$disambiguator", name.Disambiguator ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$exportId", exportId);
        // reserved_at is the current clock time, not the snapshot's freeze time.
        command.Parameters.AddWithValue("$reserved", DateTimeOffset.UtcNow.ToString("O"));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Encodes an ordinal of 2 or more as a bijective base-32 suffix over the given alphabet. 2 to
    /// 33 give one character ("2" to "1"), and 34 gives "22".
    /// </summary>
    internal static string ShortOrdinal(int ordinal)
    {
        if (ordinal < 2) throw new ArgumentOutOfRangeException(nameof(ordinal));
        const string alphabet = "23456789ABCDEFGHJKMNPQRSTVWXYZ01";
        // int.MaxValue needs at most seven characters in this numbering, so the eight-character
        // buffer never overflows.
        Span<char> value = stackalloc char[8];
        int position = value.Length;
        // Tracing 34: zeroBased starts at 33, the first pass uses index 32 % 32 = 0 and leaves 1,
        // the second pass uses index 0, and the result is "22".
        int zeroBased = ordinal - 1;
        do
        {
            zeroBased--;
            value[--position] = alphabet[zeroBased % alphabet.Length];
            zeroBased /= alphabet.Length;
        } while (zeroBased > 0);
        return new string(value[position..]);
    }

    /// <summary>
    /// Stamps the outcome, the optional detail and the current time on one export attempt. If no
    /// row matches the export id and attempt number, the update silently changes nothing.
    /// </summary>
    private void FinishAttempt(
        SqliteTransaction transaction, string exportId, int attemptNumber,
        string outcome, string? detail)
    {
        using SqliteCommand command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
        UPDATE export_attempts
        SET completed_at = $completed, outcome = $outcome, detail = $detail
        WHERE export_id = $exportId AND attempt_number = $attempt;
        """;
        command.Parameters.AddWithValue("$completed", DateTimeOffset.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("$outcome", outcome);
        command.Parameters.AddWithValue("$detail", detail ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$exportId", exportId);
        command.Parameters.AddWithValue("$attempt", attemptNumber);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Materializes full stored exports from a caller's query. The query must return columns in
    /// this order: snapshot JSON, state, three timestamp-or-text pairs, artifact JSON at 8 and
    /// attempt count at 9.
    /// </summary>
    private List<StoredExport> ReadStoredExports(SqliteCommand command)
    {
        using SqliteDataReader reader = command.ExecuteReader();
        var exports = new List<StoredExport>();
        while (reader.Read())
        {
            ExportSnapshot snapshot = JsonSerializer.Deserialize<ExportSnapshot>(
                reader.GetString(0), _json) ?? throw new InvalidDataException("An export snapshot is unreadable.");
            List<ExportArtifact> artifacts = JsonSerializer.Deserialize<List<ExportArtifact>>(
                reader.GetString(8), _json) ?? [];
            exports.Add(new StoredExport(
                snapshot,
                reader.GetString(1),
                reader.IsDBNull(2) ? null : DateTimeOffset.Parse(reader.GetString(2), CultureInfo.InvariantCulture),
                reader.IsDBNull(3) ? null : reader.GetString(3),
                reader.IsDBNull(4) ? null : reader.GetString(4),
                reader.IsDBNull(5) ? null : DateTimeOffset.Parse(reader.GetString(5), CultureInfo.InvariantCulture),
                reader.IsDBNull(6) ? null : reader.GetString(6),
                reader.IsDBNull(7) ? null : reader.GetString(7),
                artifacts,
                reader.GetInt32(9)));
        }
        return exports;
    }

    /// <summary>
    /// Builds history summaries from rows with a fixed layout: ids at 0 to 4, freeze time 5,
    /// snapshot 6, state 7, artifacts 14 and attempts 15. A row that fails checks becomes a
    /// placeholder summary, so one bad row does not hide the rest.
    /// </summary>
    private List<ExportDocumentSummary> ReadExportSummaries(SqliteCommand command)
    {
        using SqliteDataReader reader = command.ExecuteReader();
        var exports = new List<ExportDocumentSummary>();
        while (reader.Read())
        {
            string exportId = reader.GetString(0);
            string jobId = reader.GetString(1);
            string jobName = reader.GetString(2);
            string batchId = reader.GetString(3);
            string documentId = reader.GetString(4);
            // An unparsable or NULL freeze time falls back to the Unix epoch, so the summary still
            // has a sortable time.
            DateTimeOffset frozenAtUtc = TryParseExportHistoryTime(reader, 5) ?? DateTimeOffset.UnixEpoch;
            string state = reader.GetString(7);
            int attemptCount = reader.GetInt32(15);
            string? snapshotJson = null;
            try
            {
                snapshotJson = reader.GetString(6);
                ExportSnapshot snapshot = JsonSerializer.Deserialize<ExportSnapshot>(
                    snapshotJson, _json) ?? throw new InvalidDataException(
                        "An export snapshot is unreadable.");
                // The snapshot must carry names and a type, and its identity must match the row.
                // The one exception is a canceled row whose document id was replaced with
                // "returned:" plus the export id.
                if (snapshot.DocumentType is null || snapshot.Name is null ||
                    snapshot.Name.LogicalFolders is null ||
                    string.IsNullOrWhiteSpace(snapshot.DocumentType.Name) ||
                    string.IsNullOrWhiteSpace(snapshot.Name.PreferredBaseName) ||
                    string.IsNullOrWhiteSpace(snapshot.Name.ResolvedBaseName) ||
                    !string.Equals(snapshot.ExportId, exportId, StringComparison.Ordinal) ||
                    !string.Equals(snapshot.JobId, jobId, StringComparison.Ordinal) ||
                    !string.Equals(snapshot.BatchId, batchId, StringComparison.Ordinal) ||
                    (!string.Equals(snapshot.DocumentId, documentId, StringComparison.Ordinal) &&
                     !(string.Equals(state, "canceled", StringComparison.Ordinal) &&
                       string.Equals(documentId, "returned:" + exportId, StringComparison.Ordinal))))
                    throw new InvalidDataException(
                        "An export snapshot does not match its durable history identity.");
                string artifactJson = reader.GetString(14);
                List<ExportArtifact> artifacts =
                    JsonSerializer.Deserialize<List<ExportArtifact>>(artifactJson, _json) ??
                    throw new InvalidDataException(
                        "Export artifact history is unreadable.");
                exports.Add(ToSummary(new StoredExport(
                    snapshot,
                    state,
                    TryParseExportHistoryTime(reader, 8),
                    reader.IsDBNull(9) ? null : reader.GetString(9),
                    reader.IsDBNull(10) ? null : reader.GetString(10),
                    TryParseExportHistoryTime(reader, 11),
                    reader.IsDBNull(12) ? null : reader.GetString(12),
                    reader.IsDBNull(13) ? null : reader.GetString(13),
                    artifacts,
                    attemptCount)));
            }
            catch (Exception exception) when (
                exception is JsonException or NotSupportedException or InvalidDataException)
            {
                // The maintenance lookup runs only for invalid rows. If no summary comes back, the
                // row is reported as needing attention and uses the row's attempt count.
                ExportMaintenanceSummary? maintenance = TryGetExportMaintenanceSummary(exportId);
                exports.Add(new ExportDocumentSummary(
                    exportId,
                    jobId,
                    jobName,
                    batchId,
                    documentId,
                    "Document details unavailable",
                    state,
                    "Document details unavailable",
                    "Document details unavailable",
                    [],
                    frozenAtUtc,
                    TryParseExportHistoryTime(reader, 8),
                    reader.IsDBNull(9) ? null : reader.GetString(9),
                    reader.IsDBNull(10) ? null : reader.GetString(10),
                    TryParseExportHistoryTime(reader, 11),
                    "invalid-export-snapshot",
                    EngineText.ProductName + " cannot read this exported document's saved details. Its files were left untouched; contact support before removing its backup copy.",
                    [],
                    "filesystem",
                    MaintenanceState: maintenance?.State ?? "needs-attention",
                    MaintenanceKind: maintenance?.Kind,
                    MaintenanceMessage: maintenance?.Message ?? "Export cleanup needs attention because its saved document details are invalid.",
                    MaintenanceAttemptCount: maintenance?.AttemptCount ?? attemptCount,
                    MaintenanceNextAttemptAtUtc: maintenance?.NextAttemptAtUtc));
            }
        }
        return exports;
    }

    /// <summary>
    /// Reads a timestamp column leniently: NULL and unparsable values give null. RoundtripKind
    /// keeps the stored offset, and the result is converted to UTC. For example, a value with a
    /// +02:00 offset comes back as the same instant at +00:00.
    /// </summary>
    private static DateTimeOffset? TryParseExportHistoryTime(
        SqliteDataReader reader, int ordinal) =>
        !reader.IsDBNull(ordinal) &&
        DateTimeOffset.TryParse(
            reader.GetValue(ordinal)?.ToString(), CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind, out DateTimeOffset value)
            ? value.ToUniversalTime() : null;
}
