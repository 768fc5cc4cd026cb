/*
 * Selects, reads, repairs and re-seals durable export rows across the document_exports,
 * export_effects and export_attempts tables. RecoverableExportsCommand builds the query for
 * exports a worker may resume, and ReadRecoverableExports runs it. Each row becomes a
 * StoredExport, unless its snapshot, artifacts or times cannot be read; those rows go to
 * QuarantineCorruptRecoverableExports, which marks them failed with a code that the same query
 * then excludes. The public methods read one export by id, backfill a remote connection id into a
 * legacy Content Central snapshot, seal a staged artifact set, and swap a sealed set during an
 * authorized build. Most writes are compare-and-set updates against values read earlier in the
 * same transaction, so a concurrent change leaves zero rows affected and the method throws or
 * skips instead of overwriting.
 */
using Microsoft.Data.Sqlite;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Builds, but does not run, the query for exports eligible for resumption, optionally narrowed
    /// to one exportId and capped at limit rows; the command is returned undisposed to the caller.
    /// Rows in frozen, building or delivering qualify with no delay test, and uncertain or failed
    /// rows qualify through one of four branches. With ignoreRetryDelay the age and attempt tests
    /// become 1=1. Even then, a row with any effect whose retry_after is still in the future is
    /// excluded, and rows quarantined as invalid-export-snapshot are never returned.
    /// </summary>
    private SqliteCommand RecoverableExportsCommand(
        string columns,
        string? exportId,
        bool ignoreRetryDelay,
        int limit,
        SqliteConnection? connection = null)
    {
        // The columns text is inserted unchanged into the SELECT. Of the uncertain/failed
        // branches, the first needs verified destination and localRecovery effects with known
        // outcomes and has no delay test. The second needs a verified destination and a
        // localRecovery still in progress, and is delay-tested. The last two need no failed or
        // canceled contentCentralDelivery effect; for failed rows the one-hour age test does not
        // count for invalid-export-data or unsupported-artifact-profile.
        var command = (connection ?? _connection).CreateCommand();
        // Aggregate work cannot safely poll an
        // ambiguous Content Central response inside a short shutdown window; it waits
        // for explicit retry or startup reconciliation. An uncertain export that has
        // already reached its cumulative retry limit remains startup-reconciled, but
        // no longer ties one worker to repeated one-second polls until retirement.
        command.CommandText = $"""
            SELECT {columns}
            FROM document_exports
            WHERE COALESCE(failure_code,'') <> 'invalid-export-snapshot'
              AND (state IN ('frozen', 'building', 'delivering')
                   OR (state IN ('uncertain','failed')
                       AND EXISTS (
                           SELECT 1 FROM export_effects destination_done
                           WHERE destination_done.export_id=document_exports.export_id
                             AND destination_done.effect_kind IN (
                                 'filesystemDelivery','contentCentralDelivery')
                             AND destination_done.state='verified'
                             AND destination_done.outcome_known=1)
                        AND EXISTS (
                            SELECT 1 FROM export_effects local_done
                            WHERE local_done.export_id=document_exports.export_id
                              AND local_done.effect_kind='localRecovery'
                              AND local_done.state='verified'
                              AND local_done.outcome_known=1))
                   OR (state IN ('uncertain','failed')
                       AND EXISTS (
                           SELECT 1 FROM export_effects destination_done
                           WHERE destination_done.export_id=document_exports.export_id
                             AND destination_done.effect_kind IN (
                                 'filesystemDelivery','contentCentralDelivery')
                             AND destination_done.state='verified'
                             AND destination_done.outcome_known=1)
                       AND EXISTS (
                           SELECT 1 FROM export_effects local_progress
                           WHERE local_progress.export_id=document_exports.export_id
                             AND local_progress.effect_kind='localRecovery'
                             AND local_progress.state NOT IN ('verified','failed','canceled'))
                       AND ({(ignoreRetryDelay ? "1=1" : """
                            COALESCE(failure_code,'') = 'disk-full' OR attempt_count < 3 OR updated_at <= $uncertainRetryBefore
                            """)}))
                   OR (state = 'uncertain'
                         AND ({(ignoreRetryDelay ? "1=1" : """
                              COALESCE(failure_code,'') = 'disk-full' OR attempt_count < 3 OR updated_at <= $uncertainRetryBefore OR EXISTS (SELECT 1 FROM export_effects rate_retry WHERE rate_retry.export_id=document_exports.export_id AND rate_retry.safe_failure_code IN ('request_rate_limited','authentication_rate_limited') AND rate_retry.retry_after IS NOT NULL AND rate_retry.retry_after <= $now)
                              """)})
                        AND NOT EXISTS (
                           SELECT 1 FROM export_effects terminal
                           WHERE terminal.export_id=document_exports.export_id
                             AND terminal.effect_kind='contentCentralDelivery'
                             AND terminal.state IN ('failed','canceled')))
                   OR (state = 'failed' AND ({(ignoreRetryDelay ? "1=1" : """
                       COALESCE(failure_code,'') = 'disk-full' OR attempt_count < 3 OR (updated_at <= $uncertainRetryBefore AND COALESCE(failure_code,'') NOT IN ('invalid-export-data','unsupported-artifact-profile')) OR EXISTS (SELECT 1 FROM export_effects rate_retry WHERE rate_retry.export_id=document_exports.export_id AND rate_retry.safe_failure_code IN ('request_rate_limited','authentication_rate_limited') AND rate_retry.retry_after IS NOT NULL AND rate_retry.retry_after <= $now)
                       """)})
                    AND NOT EXISTS (
                       SELECT 1 FROM export_effects terminal
                       WHERE terminal.export_id=document_exports.export_id
                         AND terminal.effect_kind='contentCentralDelivery'
                          AND terminal.state IN ('failed','canceled'))))
              AND NOT EXISTS (SELECT 1 FROM export_effects retry_hold
                  WHERE retry_hold.export_id=document_exports.export_id
                    AND retry_hold.retry_after > $now)
               {(exportId == null ? "" : "AND export_id = $exportId")}
            ORDER BY CASE WHEN COALESCE(failure_code,'') = '{"disk-full"}' THEN attempt_count ELSE 0 END,
                     frozen_at, export_id
            LIMIT $limit;
            """;
        // Bound only when the text above carries the AND export_id = $exportId filter.
        if (exportId != null) command.Parameters.AddWithValue("$exportId", exportId);
        // Bound only when the delay tests are present, because ignoreRetryDelay replaces the text
        // that uses it with 1=1. It holds one hour before now in round-trip ISO form and is
        // compared as text with updated_at. Example: an uncertain row with no failure_code,
        // attempt_count 3, updated 30 minutes ago and no rate-limit effect fails every delay test
        // and is skipped; once updated_at is over an hour old, it is returned.
        if (!ignoreRetryDelay) command.Parameters.AddWithValue(
            "$uncertainRetryBefore",
            DateTimeOffset.UtcNow.Subtract(TimeSpan.FromHours(1)).ToString("O"));
        // Always bound, because the retry_hold exclusion uses it even when delays are ignored. The
        // rate-limit clauses also compare it with an effect's retry_after, so a row whose
        // rate-limited effect has reached its retry_after qualifies before the hour passes.
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        // LIMIT applies after ordering: disk-full rows sort by attempt_count and all others by 0,
        // then by frozen_at and export_id. Example: a disk-full row with attempt_count 2 sorts
        // after every non-disk-full row, while one with attempt_count 0 falls among them by
        // frozen_at.
        command.Parameters.AddWithValue("$limit", limit);
        return command;
    }

    /// <summary>
    /// Runs a command from RecoverableExportsCommand and returns the readable exports, quarantining
    /// unreadable ones on the way. The columns must put the ten fields of GetStoredExport's select
    /// order at indexes 0–9, plus four non-null text columns at 10–13 that fill the row's first
    /// four fields. Indexes 2–7 may be NULL. Rows that fail parsing are left out, so the result can
    /// be shorter than the query's row count.
    /// </summary>
    private IReadOnlyList<StoredExport> ReadRecoverableExports(
        SqliteCommand command)
    {
        var rows = new List<RecoverableExportRow>();
        // All rows are buffered and the reader is disposed before any parsing, so the quarantine
        // writes never run while this reader is open.
        using (var reader = command.ExecuteReader())
        {
            while (reader.Read())
            {
                rows.Add(new RecoverableExportRow(
                    reader.GetString(10), reader.GetString(11), reader.GetString(12),
                    reader.GetString(13), reader.GetString(0), reader.GetString(1),
                    reader.IsDBNull(2) ? null : reader.GetString(2),
                    reader.IsDBNull(3) ? null : reader.GetString(3),
                    reader.IsDBNull(4) ? null : reader.GetString(4),
                    reader.IsDBNull(5) ? null : reader.GetString(5),
                    reader.IsDBNull(6) ? null : reader.GetString(6),
                    reader.IsDBNull(7) ? null : reader.GetString(7),
                    reader.GetString(8), reader.GetInt32(9)));
            }
        }

        var exports = new List<StoredExport>(rows.Count);
        var corruptRows = new List<(RecoverableExportRow Row, Exception Error)>();
        // Each row is checked on its own; a failure moves only that row to corruptRows, and the
        // loop goes on with the next.
        foreach (var row in rows)
        {
            try
            {
                // Deserialize yields null for a JSON null literal, and that case is turned into
                // InvalidDataException so it is quarantined like malformed JSON.
                var snapshot = JsonSerializer.Deserialize<ExportSnapshot>(row.SnapshotJson, _json)
                    ?? throw new InvalidDataException("An export snapshot is unreadable.");
                // Every worker refuses mismatched identities; detect all such
                // rows before quarantining so one damaged row does not block
                // an unrelated same-job, same-title or same-document export.
                if (!string.Equals(snapshot.ExportId, row.ExportId, StringComparison.Ordinal)
                    || !string.Equals(snapshot.JobId, row.JobId, StringComparison.Ordinal)
                    || !string.Equals(snapshot.BatchId, row.BatchId, StringComparison.Ordinal)
                    || !string.Equals(snapshot.DocumentId, row.DocumentId, StringComparison.Ordinal))
                    throw new InvalidDataException(
                        "An export snapshot does not match its durable row identity.");
                // Artifact history is part of the frozen export record. Never
                // invent an empty sealed set on read, or a reloaded package
                // could later look like a snapshot without a package.
                var artifacts = JsonSerializer.Deserialize<List<ExportArtifact>>(row.ArtifactsJson, _json)
                    ?? throw new InvalidDataException("Export artifact history is unreadable.");
                // Both optional times go through ParseRecoverableTime, whose InvalidDataException
                // lands in the catch below, so a bad timestamp quarantines the row just as bad
                // JSON does.
                exports.Add(new StoredExport(snapshot, row.State,
                    ParseRecoverableTime(row.VerifiedAt, "verified time"),
                    row.DestinationLocator, row.LocalPackagePath,
                    ParseRecoverableTime(row.PurgeEligibleAt, "retention time"),
                    row.FailureCode, row.FailureMessage, artifacts, row.AttemptCount));
            }
            catch (Exception e) when (e is System.Text.Json.JsonException
                                      or NotSupportedException
                                      or InvalidDataException
                                      or FormatException
                                      or ArgumentException
                                      or OverflowException)
            {
                // Only the filtered exception types reach here. Any other exception leaves the
                // method, and rows already collected are then neither returned nor quarantined.
                corruptRows.Add((row, e));
            }
        }
        // Quarantine runs once for the whole batch, in one transaction, after every row has been
        // checked.
        if (corruptRows.Count > 0) QuarantineCorruptRecoverableExports(corruptRows);
        return exports;
    }

    /// <summary>
    /// Returns null for a NULL column. Otherwise it parses with the invariant culture and
    /// round-trip styles and converts to UTC, so a value stored with a +02:00 offset comes back as
    /// the same instant at offset zero. An unparseable value throws InvalidDataException naming
    /// label.
    /// </summary>
    private static DateTimeOffset? ParseRecoverableTime(string? value, string label) => value == null ? null :
        DateTimeOffset.TryParse(value, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind, out var parsed)
        ? parsed.ToUniversalTime()
        : throw new InvalidDataException($"The export {label} is invalid.");

    /// <summary>
    /// Marks each corrupt row failed with failure_code invalid-export-snapshot, which
    /// RecoverableExportsCommand excludes, and closes that export's open attempts, all in one
    /// transaction begun with deferred: false. Failures are logged only after commit, and only for
    /// rows the update matched. If any statement throws, the transaction is disposed uncommitted
    /// and no row changes.
    /// </summary>
    private void QuarantineCorruptRecoverableExports(
        IReadOnlyList<(RecoverableExportRow Row, Exception Error)> rows)
    {
        // One timestamp serves the whole batch, so every quarantined row and closed attempt
        // records the same time.
        var quarantinedAt = DateTimeOffset.UtcNow.ToString("O");
        var quarantined = new List<(RecoverableExportRow Row, Exception Error)>();
        using var transaction = _connection.BeginTransaction(deferred: false);
        foreach (var item in rows)
        {
            var row = item.Row;
            // The exact frozen row is the only authority. Its identity columns
            // and JSON remain intact so an operator can preserve the evidence,
            // while the distinct terminal code prevents autonomous retry.
            using var quarantine = _connection.CreateCommand();
            quarantine.Transaction = transaction;
            // The WHERE clause repeats every value read earlier, both JSON texts, state and
            // attempt_count included, so a row changed since the read matches nothing. Exported,
            // purged and canceled rows are never rewritten.
            quarantine.CommandText = """
                UPDATE document_exports
                SET state='failed',failure_code='invalid-export-snapshot',
                    failure_message=$message,updated_at=$now
                WHERE export_id=$exportId AND job_id=$job AND batch_id=$batch
                  AND document_id=$document AND snapshot_json=$snapshot
                  AND artifacts_json=$artifacts AND state=$state
                  AND attempt_count=$attempt
                  AND state NOT IN ('exported','purged','canceled');
                """;
            quarantine.Parameters.AddWithValue("$message", EngineText.ProductName +
                " cannot safely resume this document because its frozen export details are invalid. Its files were left untouched; contact support.");
            quarantine.Parameters.AddWithValue("$now", quarantinedAt);
            quarantine.Parameters.AddWithValue("$exportId", row.ExportId);
            quarantine.Parameters.AddWithValue("$job", row.JobId);
            quarantine.Parameters.AddWithValue("$batch", row.BatchId);
            quarantine.Parameters.AddWithValue("$document", row.DocumentId);
            quarantine.Parameters.AddWithValue("$snapshot", row.SnapshotJson);
            quarantine.Parameters.AddWithValue("$artifacts", row.ArtifactsJson);
            quarantine.Parameters.AddWithValue("$state", row.State);
            quarantine.Parameters.AddWithValue("$attempt", row.AttemptCount);
            // Zero affected rows means the row moved on after it was read; it is then left alone,
            // its attempts stay open and nothing is logged for it.
            if (quarantine.ExecuteNonQuery() != 1) continue;
            quarantined.Add(item);

            // Closes every attempt of this export that lacks completed_at, without checking how
            // many there are; zero matches is accepted.
            using var closeAttempt = _connection.CreateCommand();
            closeAttempt.Transaction = transaction;
            closeAttempt.CommandText = """
                UPDATE export_attempts
                SET completed_at=$now,outcome='failed',detail=$detail
                WHERE export_id=$exportId AND completed_at IS NULL;
                """;
            closeAttempt.Parameters.AddWithValue("$now", quarantinedAt);
            closeAttempt.Parameters.AddWithValue("$detail", "The frozen export details are invalid and require support review.");
            closeAttempt.Parameters.AddWithValue("$exportId", row.ExportId);
            closeAttempt.ExecuteNonQuery();
        }
        // Commit precedes logging so the log reports only quarantines that are durable.
        transaction.Commit();
        foreach (var (row, error) in quarantined)
            EngineFailureLog.ExportSnapshotQuarantined(error, row.State, row.AttemptCount);
    }

    /// <summary>
    /// Returns the summary for one export, or null when no row has that id; LIMIT 1 keeps
    /// SingleOrDefault from ever seeing a second row.
    /// </summary>
    public ExportDocumentSummary? GetExportDocument(string exportId)
    {
        using var _ = Enter(nameof(GetExportDocument));
        using var command = _connection.CreateCommand();
        command.CommandText = """
            SELECT snapshot_json, state, verified_at, destination_locator,
                   local_package_path, purge_eligible_at, failure_code, failure_message,
                   artifacts_json, attempt_count
            FROM document_exports WHERE export_id = $exportId LIMIT 1;
            """;
        command.Parameters.AddWithValue("$exportId", exportId);
        return ReadStoredExports(command).Select(ToSummary).SingleOrDefault();
    }

    /// <summary>
    /// Same query as GetExportDocument, but returns the full StoredExport, or null when the id is
    /// absent.
    /// </summary>
    public StoredExport? GetStoredExport(string exportId)
    {
        using var _ = Enter(nameof(GetStoredExport));
        using var command = _connection.CreateCommand();
        command.CommandText = """
            SELECT snapshot_json, state, verified_at, destination_locator,
                   local_package_path, purge_eligible_at, failure_code, failure_message,
                   artifacts_json, attempt_count
            FROM document_exports WHERE export_id=$exportId LIMIT 1;
            """;
        command.Parameters.AddWithValue("$exportId", exportId);
        // Delivery attempts use the same authority that recovery uses: the
        // exact snapshot frozen in the same history row as this state.
        return ReadStoredExports(command).SingleOrDefault();
    }

    /// <summary>
    /// Backfills remoteConnectionId into the frozen snapshot of a legacy Content Central export and
    /// returns the resulting snapshot. The saved destination connection must already hold the same
    /// id, and the snapshot must predate schema version 4 and name the same connection and server
    /// instance. Repeating the call with the id already stored returns the snapshot without
    /// writing. Any mismatch throws, and because Commit is then never reached, the transaction is
    /// disposed with no change.
    /// </summary>
    public ExportSnapshot PinLegacyExportRemoteConnection(string exportId, string connectionId,
        string serverInstanceId, string remoteConnectionId)
    {
        // Checked before the transaction opens: the value must parse as a GUID other than
        // Guid.Empty, so a malformed id never reaches the database.
        if (!Guid.TryParse(remoteConnectionId, out var parsedId) || parsedId == Guid.Empty)
            throw new InvalidDataException("Content Central returned an invalid API connection identity.");
        using var _ = Enter(nameof(PinLegacyExportRemoteConnection));
        using var transaction = _connection.BeginTransaction();

        // Trust only the atomically approved connection. The destination is saved
        // in a connection transaction before its existing key is proven, so its
        // approval status alone is not identity proof. A concurrent re-approval
        // may change the surrogate id; retry can then fail closed against changed
        // configuration rather than write an unproved legacy identity.
        using (var connectionCommand = _connection.CreateCommand())
        {
            connectionCommand.Transaction = transaction;
            connectionCommand.CommandText = """
                SELECT remote_connection_id FROM destination_connections
                WHERE connection_id=$connectionId LIMIT 1;
                """;
            connectionCommand.Parameters.AddWithValue("$connectionId", connectionId);
            // The stored id is compared ignoring case, so GUID text in either case matches; a
            // missing row, NULL, blank value or different id throws.
            if (connectionCommand.ExecuteScalar() is not string currentId
                || string.IsNullOrWhiteSpace(currentId)
                || !currentId.Equals(remoteConnectionId, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(
                    "The saved Content Central connection has not pinned this API identity.");
        }

        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT snapshot_json FROM document_exports WHERE export_id=$exportId LIMIT 1;
            """;
        command.Parameters.AddWithValue("$exportId", exportId);
        // ExecuteScalar yields null for a missing row, which is reported as a vanished export.
        var snapshotJson = command.ExecuteScalar() as string
            ?? throw new InvalidDataException("The frozen export no longer exists.");
        var snapshot = JsonSerializer.Deserialize<ExportSnapshot>(snapshotJson, _json)
            ?? throw new InvalidDataException("The frozen export snapshot is unreadable.");
        // A null Destination makes the Kind test below true and the method throws, so destination
        // is non-null past that check.
        var destination = snapshot.Destination;
        // Only a true legacy snapshot can receive this backfill. A known API id,
        // another connection, or another installation is tampering or a mismatch.
        if (snapshot.SchemaVersion >= 4
            || destination?.Kind != "content-central"
            || !string.Equals(destination.ConnectionId, connectionId, StringComparison.Ordinal)
            || !string.Equals(destination.ServerInstanceId, serverInstanceId,
                StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(
                "Only a legacy frozen Content Central export can receive an API identity backfill.");
        // A stored id must equal the incoming one ignoring case; when it does, nothing is written,
        // the transaction commits unchanged and the stored snapshot is returned.
        if (!string.IsNullOrWhiteSpace(destination.RemoteConnectionId))
        {
            // Repair a committed write whose response omitted this field. No durable
            // change has occurred in that repeated case.
            if (!destination.RemoteConnectionId.Equals(
                remoteConnectionId, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(
                    "The frozen export belongs to a different Content Central API connection.");
            transaction.Commit();
            return snapshot;
        }

        // Additively backfill the existing snapshot without changing its
        // execution schema version, the recorded mapping or file identity.
        // Compare-and-set the exact authority observed just above, so another
        // process cannot overwrite a frozen export between read and update.
        var migrated = snapshot with
        {
            Destination = destination with { RemoteConnectionId = remoteConnectionId }
        };
        using (var update = _connection.CreateCommand())
        {
            update.Transaction = transaction;
            update.CommandText = """
                UPDATE document_exports SET snapshot_json=$snapshot,updated_at=$now
                WHERE export_id=$exportId AND snapshot_json=$previous;
                """;
            // The migrated record differs from the read snapshot only in
            // Destination.RemoteConnectionId and is serialized with the same _json options used to
            // read it.
            update.Parameters.AddWithValue("$snapshot", JsonSerializer.Serialize(migrated, _json));
            update.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
            update.Parameters.AddWithValue("$exportId", exportId);
            update.Parameters.AddWithValue("$previous", snapshotJson);
            // Zero rows throws InvalidOperationException rather than InvalidDataException, and the
            // transaction is then disposed uncommitted.
            if (update.ExecuteNonQuery() != 1) throw new InvalidOperationException(
                "The frozen export changed during its legacy identity migration.");
        }
        transaction.Commit();
        return migrated;
    }
    /// <summary>
    /// Records the staged artifact set for an export not yet exported, purged or canceled. The set
    /// must pass IsCompleteArtifactSet before any database work. An empty stored set is replaced
    /// through a compare-and-set. A non-empty one is left untouched and must match by
    /// SameArtifactIdentities, or the call throws.
    /// </summary>
    public void SealExportArtifacts(
        string exportId,
        IReadOnlyList<ExportArtifact> artifacts)
    {
        if (!ExportArtifactBuilder.IsCompleteArtifactSet(artifacts))
            throw new InvalidDataException(
                "A complete export package must contain its three distinct artifacts, or its PDF alone.");
        using var _ = Enter(nameof(SealExportArtifacts));
        using var transaction = _connection.BeginTransaction();
        string previousJson;
        using (var load = _connection.CreateCommand())
        {
            load.Transaction = transaction;
            // A Content Central driver atomically authorizes artifact
            // replacement while a half-written file can still be in a bounded
            // fail-closed termination drain. Package sealing accepts that same
            // non-terminal delivery state. Its delivery-effect authorizations are
            // atomic with the same building state, and complete terminal states
            // remain rejected through verification and local finalization.
            load.CommandText = """
                SELECT artifacts_json FROM document_exports
                WHERE export_id=$exportId AND state NOT IN ('exported','purged','canceled') LIMIT 1;
                """;
            load.Parameters.AddWithValue("$exportId", exportId);
            // A missing row and a row in a terminal state both yield null here and are reported
            // the same way.
            previousJson = load.ExecuteScalar() as string
                ?? throw new InvalidDataException("The export can no longer seal a staged package.");
        }
        // A stored JSON null is treated as an empty list and so takes the sealing branch below.
        var previous = JsonSerializer.Deserialize<List<ExportArtifact>>(previousJson, _json) ?? new();
        // The plan can be created before a completed package's file identity
        // exists. Older builds therefore sealed only the remote PDF. A later
        // identical replay must be able to add the derived files; anything else
        // remains an immutable-artifact conflict handled by the builder later.
        if (previous.Count == 0)
        {
            using var seal = _connection.CreateCommand();
            seal.Transaction = transaction;
            seal.CommandText = """
                UPDATE document_exports SET artifacts_json=$artifacts,updated_at=$now
                WHERE export_id=$exportId AND artifacts_json=$previous
                  AND state NOT IN ('exported','purged','canceled');
                """;
            seal.Parameters.AddWithValue("$artifacts", JsonSerializer.Serialize(artifacts, _json));
            seal.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
            seal.Parameters.AddWithValue("$exportId", exportId);
            seal.Parameters.AddWithValue("$previous", previousJson);
            // Fails if another writer replaced the stored JSON, or moved the row to a terminal
            // state, after the load.
            if (seal.ExecuteNonQuery() != 1) throw new InvalidOperationException(
                "The export package identity changed while it was being sealed.");
        }
        else if (!SameArtifactIdentities(previous, artifacts))
            throw new InvalidDataException(
                "The staged package does not match the artifact identities sealed for this export.");
        // On the matching path nothing was written, and the commit only ends the transaction.
        transaction.Commit();
    }

    /// <summary>
    /// Swaps one sealed artifact set for another of the same size. The export must be building, and
    /// its current attempt must hold an artifact-reseal-authorized grant with untouched delivery
    /// and recovery effects. The grant is used up in the same transaction by rewriting the
    /// attempt's detail to artifact-reseal-complete, so a second call for that attempt is rejected.
    /// </summary>
    public void ReplaceSealedExportArtifactsBeforeFirstDelivery(
        string exportId,
        IReadOnlyList<ExportArtifact> expectedArtifacts,
        IReadOnlyList<ExportArtifact> replacementArtifacts)
    {
        if (!ExportArtifactBuilder.IsCompleteArtifactSet(expectedArtifacts)
            || !ExportArtifactBuilder.IsCompleteArtifactSet(replacementArtifacts)
            || expectedArtifacts.Count != replacementArtifacts.Count)
            throw new InvalidDataException(
                "A complete export package must contain its three distinct artifacts, or its PDF alone.");
        using var _ = Enter(nameof(ReplaceSealedExportArtifactsBeforeFirstDelivery));
        using var transaction = _connection.BeginTransaction(deferred: false);
        string previousJson;
        int attemptNumber;
        string state;
        using (var load = _connection.CreateCommand())
        {
            load.Transaction = transaction;
            load.CommandText = """
                SELECT artifacts_json,attempt_count,state
                FROM document_exports WHERE export_id=$exportId LIMIT 1;
                """;
            load.Parameters.AddWithValue("$exportId", exportId);
            using var reader = load.ExecuteReader();
            // The reader closes with this block before the next command runs; attempt_count is
            // later matched against export_attempts.attempt_number to find the current attempt.
            if (!reader.Read()) throw new InvalidDataException("That export no longer exists.");
            previousJson = reader.GetString(0);
            attemptNumber = reader.GetInt32(1);
            state = reader.GetString(2);
        }
        var persisted = JsonSerializer.Deserialize<List<ExportArtifact>>(previousJson, _json)
            ?? new List<ExportArtifact>();
        // Defensive equality, not trust: callers pass only an in-memory seal.
        if (!SameArtifactIdentities(persisted, expectedArtifacts))
            throw new InvalidDataException(
                "The sealed package changed before its safe repair could be committed.");
        // Any state other than building rejects the repair, including delivering and every
        // terminal state.
        if (state is not "building")
            throw new InvalidDataException(
                "A sealed package can be repaired only during its authorized build phase.");
        // Complete atomic authorization: this repair is scoped only to the
        // current authorized build before it has written any destination-side identity.
        using (var authorized = _connection.CreateCommand())
        {
            authorized.Transaction = transaction;
            authorized.CommandText = """
                SELECT
                    EXISTS(
                        SELECT 1 FROM export_attempts
                        WHERE export_id=$exportId AND attempt_number=$attempt
                          AND outcome='running' AND detail='artifact-reseal-authorized'),
                    EXISTS(
                        SELECT 1 FROM export_effects
                        WHERE export_id=$exportId
                          AND effect_kind IN ('filesystemDelivery','contentCentralDelivery')
                          AND state='pending' AND attempt_count=0 AND outcome_known=1
                          AND operation_id IS NULL AND request_fingerprint IS NULL
                          AND reconciliation_token IS NULL AND receipt_json IS NULL),
                    (SELECT COUNT(*) FROM export_effects
                     WHERE export_id=$exportId
                       AND effect_kind IN ('filesystemDelivery','contentCentralDelivery')),
                    EXISTS(
                        SELECT 1 FROM export_effects
                        WHERE export_id=$exportId AND effect_kind='localRecovery'
                          AND state='pending' AND attempt_count=0 AND outcome_known=1
                          AND operation_id IS NULL AND request_fingerprint IS NULL
                          AND reconciliation_token IS NULL AND receipt_json IS NULL),
                    (SELECT COUNT(*) FROM export_effects
                     WHERE export_id=$exportId AND effect_kind='localRecovery');
                """;
            authorized.Parameters.AddWithValue("$exportId", exportId);
            authorized.Parameters.AddWithValue("$attempt", attemptNumber);
            using var reader = authorized.ExecuteReader();
            // All five values must be 1: the authorized running attempt, a pristine pending
            // destination effect, exactly one destination effect, a pristine pending localRecovery
            // effect, and exactly one localRecovery effect. Pristine means no attempts, a known
            // outcome, and no operation id, fingerprint, token or receipt. Example: two pristine
            // destination effects yield a count of 2, so the repair is rejected.
            if (!reader.Read() || reader.GetInt32(0) != 1 || reader.GetInt32(1) != 1
                || reader.GetInt32(2) != 1 || reader.GetInt32(3) != 1
                || reader.GetInt32(4) != 1)
                throw new InvalidDataException(
                    "The existing package may already identify a destination effect and cannot be replaced.");
        }
        using (var replace = _connection.CreateCommand())
        {
            replace.Transaction = transaction;
            replace.CommandText = """
                UPDATE document_exports SET artifacts_json=$replacement,updated_at=$now
                WHERE export_id=$exportId AND artifacts_json=$expected AND state='building';
                """;
            replace.Parameters.AddWithValue("$replacement", JsonSerializer.Serialize(
                replacementArtifacts, _json));
            replace.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
            replace.Parameters.AddWithValue("$exportId", exportId);
            replace.Parameters.AddWithValue("$expected", previousJson);
            // The update repeats artifacts_json and state as a compare-and-set, so a concurrent
            // seal or state change makes it affect no row.
            if (replace.ExecuteNonQuery() != 1) throw new InvalidOperationException(
                "The export package changed while its safe repair was being committed.");
        }
        // The grant is used up inside the same transaction, so the replacement and the end of the
        // authorization commit together or not at all.
        using (var completeAuthorization = _connection.CreateCommand())
        {
            completeAuthorization.Transaction = transaction;
            completeAuthorization.CommandText = """
                UPDATE export_attempts SET detail='artifact-reseal-complete'
                WHERE export_id=$exportId AND attempt_number=$attempt
                  AND outcome='running' AND detail='artifact-reseal-authorized';
                """;
            completeAuthorization.Parameters.AddWithValue("$exportId", exportId);
            completeAuthorization.Parameters.AddWithValue("$attempt", attemptNumber);
            if (completeAuthorization.ExecuteNonQuery() != 1)
                throw new InvalidOperationException(
                    "The export package repair authorization changed unexpectedly.");
        }
        transaction.Commit();
    }
}
