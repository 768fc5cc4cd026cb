using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    internal static bool SealWithPathsForTests { get; set; }

    /// <summary>
    /// Adds a missing migration-owned column. The engine owns its local SQLite
    /// schema and intentionally upgrades document stores in place.
    /// </summary>
    private void EnsureColumn(string table, string column, string definition)
    {
        // The check and the ALTER share one transaction, so the column test and the schema change
        // happen as one step.
        using var migration = _connection.BeginTransaction();
        using (var schema = _connection.CreateCommand())
        {
            schema.Transaction = migration;
            schema.CommandText =
                $"PRAGMA table_info('{table.Replace("'","''",StringComparison.Ordinal)}');";
            using var reader = schema.ExecuteReader();
            while (reader.Read())
            {
                if (reader.GetString(1).Equals(
                    column,
                    StringComparison.OrdinalIgnoreCase))
                {
                    // The column already exists, so the empty transaction is committed and nothing
                    // is altered.
                    migration.Commit();
                    return;
                }
            }
        }
        // The reader was disposed when the block above ended, so the connection is free for the
        // ALTER that follows.
        using var command = _connection.CreateCommand();
        command.Transaction = migration;
        // Identifiers are double-quoted with embedded quotes doubled; definition is appended
        // unchanged as the column type and constraints.
        command.CommandText =
            $"ALTER TABLE \"{table.Replace("\"","\"\"",StringComparison.Ordinal)}\" " +
            $"ADD COLUMN \"{column.Replace("\"","\"\"",StringComparison.Ordinal)}\" {definition};";
        command.ExecuteNonQuery();
        migration.Commit();
    }
    private void BackfillDocumentTypeSources()
    {
        using var migration = _connection.BeginTransaction();
        using var command = _connection.CreateCommand();
        command.Transaction = migration;
        // Only NULL rows are touched, so running this again changes nothing. Invalid JSON and a
        // missing documentTypeSource property both give '', because json_extract returns NULL and
        // COALESCE replaces it.
        command.CommandText =
            @"UPDATE batch_documents
SET document_type_source = CASE
    WHEN json_valid(document_json)
        THEN COALESCE(json_extract(document_json, '$.documentTypeSource'), '')
    ELSE ''
END
WHERE document_type_source IS NULL;";
        command.ExecuteNonQuery();
        migration.Commit();
    }
    private void MigrateContentCentralApplyDispatchJournal()
    {
        // This first check runs without a lock, so a store that already has all three columns
        // returns without taking the writer.
        var tokenMissing = !HasColumn(
            "content_central_pending_proposals",
            "apply_dispatch_token");
        var leaseMissing = !HasColumn(
            "content_central_pending_proposals",
            "apply_dispatch_lease_until");
        var countMissing = !HasColumn(
            "content_central_pending_proposals",
            "apply_dispatch_count");
        if (!tokenMissing && !leaseMissing && !countMissing) return;

        // BEGIN IMMEDIATE takes the write lock before the columns are checked again, so no other
        // writer can add them between the check and the ALTER.
        using (var begin = _connection.CreateCommand())
        {
            begin.CommandText = "BEGIN IMMEDIATE;";
            begin.ExecuteNonQuery();
        }
        try
        {
            // The columns are checked again under the lock, because another connection may have
            // added some of them after the unlocked check.
            tokenMissing = !HasColumn(
                "content_central_pending_proposals",
                "apply_dispatch_token");
            leaseMissing = !HasColumn(
                "content_central_pending_proposals",
                "apply_dispatch_lease_until");
            countMissing = !HasColumn(
                "content_central_pending_proposals",
                "apply_dispatch_count");
            if (tokenMissing)
            {
                ExecuteSchemaStatement(
                    """
                    ALTER TABLE content_central_pending_proposals
                    ADD COLUMN apply_dispatch_token TEXT;
                    """);
            }
            if (leaseMissing)
            {
                ExecuteSchemaStatement(
                    """
                    ALTER TABLE content_central_pending_proposals
                    ADD COLUMN apply_dispatch_lease_until TEXT;
                    """);
            }
            if (countMissing)
            {
                // The statements run through ExecuteSchemaStatement with no Transaction object,
                // since the transaction was opened with SQL text.
                ExecuteSchemaStatement(
                    """
                    ALTER TABLE content_central_pending_proposals
                    ADD COLUMN apply_dispatch_count INTEGER NOT NULL DEFAULT 0;
                    """);
                // Rows that already hold an Apply key count as one dispatch.
                ExecuteSchemaStatement(
                    """
                    UPDATE content_central_pending_proposals
                    SET apply_dispatch_count=1
                    WHERE apply_idempotency_key IS NOT NULL;
                    """);
            }
            ExecuteSchemaStatement("COMMIT;");
        }
        catch
        {
            // A failed ROLLBACK is ignored so that `throw;` rethrows the original error with its
            // stack.
            try { ExecuteSchemaStatement("ROLLBACK;"); } catch { }
            throw;
        }
    }
    private void BackfillAcceptedContentCentralIdempotencyLedger()
    {
        // Every insert and check below shares this transaction. Any exception leaves it
        // uncommitted, so disposing it rolls back the whole backfill.
        using var migration = _connection.BeginTransaction();
        // All rows are read into memory first so the reader is closed before the insert and verify
        // commands run on the same connection.
        var existing = new List<(
            string ServerId,
            string RemoteConnectionId,
            string Key,
            string JobId,
            string ConnectionId,
            string AcceptedAt)>();
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = migration;
            // Apply identities come from pending proposals that carry a key and from archived
            // history. Each row is joined to its connection and kept only when the connection has
            // a remote id, and a pending row with no apply_accepted_at uses updated_at instead.
            command.CommandText =
                """
                SELECT connections.server_instance_id,connections.remote_connection_id,
                       pending.apply_idempotency_key,pending.job_id,pending.connection_id,
                       COALESCE(pending.apply_accepted_at,pending.updated_at)
                FROM content_central_pending_proposals pending
                JOIN destination_connections connections
                  ON connections.connection_id=pending.connection_id
                WHERE pending.apply_idempotency_key IS NOT NULL
                  AND connections.remote_connection_id IS NOT NULL
                UNION ALL
                SELECT connections.server_instance_id,connections.remote_connection_id,
                       history.apply_idempotency_key,history.job_id,history.connection_id,
                       history.accepted_at
                FROM content_central_provisioning_history history
                JOIN destination_connections connections
                  ON connections.connection_id=history.connection_id
                WHERE connections.remote_connection_id IS NOT NULL;
                """;
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                existing.Add((
                    reader.GetString(0),reader.GetString(1),reader.GetString(2),
                    reader.GetString(3),reader.GetString(4),reader.GetString(5)));
            }
        }
        // This set finds the same (server, remote, key) twice within this run. The key is compared
        // ordinally, so "Key" and "key" are two different entries.
        var proposalIdentities = new HashSet<(string ServerId,string RemoteId,string Key)>();
        foreach (var row in existing)
        {
            // A row is refused unless both ids parse as non-empty GUIDs, the key is non-blank and
            // at most 160 characters, and the job and connection ids are non-blank.
            if (!Guid.TryParse(row.ServerId,out var server)
                || server == Guid.Empty
                || !Guid.TryParse(row.RemoteConnectionId,out var remote)
                || remote == Guid.Empty
                || string.IsNullOrWhiteSpace(row.Key)
                || row.Key.Length > 160
                || string.IsNullOrWhiteSpace(row.JobId)
                || string.IsNullOrWhiteSpace(row.ConnectionId))
            {
                throw new InvalidDataException(
                    "A legacy Content Central Apply identity is incomplete or invalid.");
            }
            // Format "D" gives lowercase hyphenated GUIDs, so "{AB12…}" and "ab12…" collapse to
            // one key in the set and in the ledger.
            var serverKey = server.ToString("D");
            var remoteKey = remote.ToString("D");
            // Add returns false for a repeat. Two accepted operations on one server and remote
            // connection that share a key stop the migration instead of being merged.
            if (!proposalIdentities.Add((serverKey,remoteKey,row.Key)))
            {
                throw new InvalidDataException(
                    "A legacy Content Central Apply identity appears in more than one " +
                    "accepted operation on the same API connection.");
            }
            using (var insert = _connection.CreateCommand())
            {
                insert.Transaction = migration;
                // INSERT OR IGNORE lets a rerun, or a ledger row that already exists, pass without
                // error; the check that follows decides whether the stored row agrees.
                insert.CommandText =
                    """
                    INSERT OR IGNORE INTO content_central_idempotency_ledger(
                        server_instance_id,remote_connection_id,apply_idempotency_key,
                        job_id,connection_id,accepted_at)
                    VALUES($server,$remote,$key,$job,$connection,$acceptedAt);
                    """;
                insert.Parameters.AddWithValue("$server",serverKey);
                insert.Parameters.AddWithValue("$remote",remoteKey);
                insert.Parameters.AddWithValue("$key",row.Key);
                insert.Parameters.AddWithValue("$job",row.JobId);
                insert.Parameters.AddWithValue("$connection",row.ConnectionId);
                insert.Parameters.AddWithValue("$acceptedAt",row.AcceptedAt);
                insert.ExecuteNonQuery();
            }
            using var verify = _connection.CreateCommand();
            verify.Transaction = migration;
            // lower() on both sides matches ledger rows that were stored with differently cased
            // GUIDs.
            verify.CommandText =
                """
                SELECT job_id,connection_id
                FROM content_central_idempotency_ledger
                WHERE lower(server_instance_id)=lower($server)
                  AND lower(remote_connection_id)=lower($remote)
                  AND apply_idempotency_key=$key;
                """;
            verify.Parameters.AddWithValue("$server",serverKey);
            verify.Parameters.AddWithValue("$remote",remoteKey);
            verify.Parameters.AddWithValue("$key",row.Key);
            using var identity = verify.ExecuteReader();
            // This passes only when exactly one ledger row matches and it holds the same job_id
            // and connection_id. A missing row, a different job or connection, or a second row all
            // throw.
            if (!identity.Read()
                || !identity.GetString(0).Equals(
                    row.JobId,
                    StringComparison.Ordinal)
                || !identity.GetString(1).Equals(
                    row.ConnectionId,
                    StringComparison.Ordinal)
                || identity.Read())
            {
                throw new InvalidDataException(
                    "A legacy Content Central Apply identity conflicts with another " +
                    "accepted operation on the same API connection.");
            }
        }
        // The ledger rows are kept only if every legacy row passed validation.
        migration.Commit();
    }
    private void MigrateLegacyContentCentralReserveJournal()
    {
        // The flag column marks that this repair has run, so a store that has it skips the whole
        // method without taking a lock.
        if (HasColumn("export_effects","legacy_reserve_uncertain")) return;
        using (var begin = _connection.CreateCommand())
        {
            // The write lock is taken before the second check so that two processes cannot both
            // add the column and flag rows.
            begin.CommandText = "BEGIN IMMEDIATE;";
            begin.ExecuteNonQuery();
        }
        try
        {
            if (!HasColumn("export_effects","legacy_reserve_uncertain"))
            {
                ExecuteSchemaStatement(
                    """
                    ALTER TABLE export_effects
                    ADD COLUMN legacy_reserve_uncertain INTEGER NOT NULL DEFAULT 0;
                    """);
                // This update runs only when the column is first added, so each matching row is
                // marked once. It matches pending delivery effects that have no attempts and no
                // operation, fingerprint, token or receipt, but whose export is already delivering
                // with at least one attempt. Those rows become uncertain with an attempt count of
                // at least 1 (0 becomes 1) and the flag set.
                ExecuteSchemaStatement(
                    """
                    UPDATE export_effects
                    SET state='uncertain',
                        outcome_known=0,
                        attempt_count=MAX(attempt_count,1),
                        legacy_reserve_uncertain=1,
                        safe_failure_code='content-central-legacy-reserve-uncertain',
                        updated_at=strftime('%Y-%m-%dT%H:%M:%fZ','now')
                    WHERE effect_kind='contentCentralDelivery'
                      AND state='pending'
                      AND attempt_count=0
                      AND outcome_known=1
                      AND operation_id IS NULL
                      AND request_fingerprint IS NULL
                      AND reconciliation_token IS NULL
                      AND receipt_json IS NULL
                      AND EXISTS (
                          SELECT 1 FROM document_exports exported
                          WHERE exported.export_id=export_effects.export_id
                            AND exported.state='delivering'
                            AND exported.attempt_count > 0);
                    """);
            }
            ExecuteSchemaStatement("COMMIT;");
        }
        catch
        {
            try { ExecuteSchemaStatement("ROLLBACK;"); } catch { }
            throw;
        }
    }
    /// <summary>
    /// Runs sql on the connection with no Transaction object. Callers use it inside transactions
    /// they opened with BEGIN text.
    /// </summary>
    private void ExecuteSchemaStatement(string sql)
    {
        using var command = _connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }
    private void RepairExportDispatchStateForeignKey()
    {
        using (var schemaCommand = _connection.CreateCommand())
        {
            // The stored CREATE TABLE text is searched for the old reference; a missing table or
            // DDL without "REFERENCES jobs(id)" returns before any change.
            schemaCommand.CommandText =
                """
                SELECT sql FROM sqlite_master
                WHERE type = 'table' AND name = 'export_dispatch_state';
                """;
            var sql = schemaCommand.ExecuteScalar() as string;
            if (sql is null || !sql.Contains("REFERENCES jobs(id)", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
        }

        using (var disable = _connection.CreateCommand())
        {
            disable.CommandText = "PRAGMA foreign_keys = OFF;";
            disable.ExecuteNonQuery();
        }
        try
        {
            using var repair = _connection.CreateCommand();
            // One command runs the whole script, so the rename, new table, copy and drop either
            // all commit or are undone by the catch below.
            repair.CommandText =
                """
                BEGIN IMMEDIATE;
                ALTER TABLE export_dispatch_state
                    RENAME TO export_dispatch_state_invalid_fk;
                CREATE TABLE export_dispatch_state (
                    job_id TEXT PRIMARY KEY,
                    last_scheduled_local_date TEXT,
                    last_attempt_at TEXT,
                    FOREIGN KEY(job_id) REFERENCES jobs(job_id) ON DELETE CASCADE
                );
                INSERT INTO export_dispatch_state(job_id, last_scheduled_local_date, last_attempt_at)
                SELECT job_id, last_scheduled_local_date, last_attempt_at
                FROM export_dispatch_state_invalid_fk;
                DROP TABLE export_dispatch_state_invalid_fk;
                COMMIT;
                """;
            repair.ExecuteNonQuery();
        }
        catch
        {
            using var rollback = _connection.CreateCommand();
            rollback.CommandText = "ROLLBACK;";
            try { rollback.ExecuteNonQuery(); }
            catch { }
            throw;
        }
        finally
        {
            // This runs on success and on failure, after any rollback, so the connection does not
            // stay without foreign-key enforcement.
            using var enable = _connection.CreateCommand();
            enable.CommandText = "PRAGMA foreign_keys = ON;";
            enable.ExecuteNonQuery();
        }
    }
    private void RepairDestinationConnectionAliasConstraint()
    {
        // Check once without holding the database's reserved writer lock.
        if (!HasLegacyDestinationConnectionOriginConstraint())
            return;
        // The hook runs, when one is set, just before the writer is reserved, tagged with the name
        // of this repair.
        Diagnostics.BeforeConstraintRepairWriterReservation?.Invoke(
            "destination-alias");
        using (var disable = _connection.CreateCommand())
        {
            disable.CommandText = "PRAGMA foreign_keys = OFF;";
            disable.ExecuteNonQuery();
        }
        try
        {
            // This using ends with the try block, so the transaction is committed or disposed
            // before the finally block turns foreign keys back on.
            using var migration = _connection.BeginTransaction();
            // The check is repeated inside the transaction in case another connection rebuilt the
            // table since the unlocked check; if it did, the empty transaction is simply
            // committed.
            if (HasLegacyDestinationConnectionOriginConstraint(migration))
            {
                // A leftover staging table means an earlier rebuild did not
                // finish; refuse to continue rather than overwrite it.
                using (var checkStaging = _connection.CreateCommand())
                {
                    checkStaging.Transaction = migration;
                    checkStaging.CommandText =
                        """
                        SELECT 1 FROM sqlite_master
                        WHERE type='table'
                          AND name='destination_connections_without_origin_unique'
                        LIMIT 1;
                        """;
                    if (checkStaging.ExecuteScalar() is not null)
                    {
                        throw new InvalidDataException(
                            "The destination-connection schema migration has an unexpected staging table.");
                    }
                }
                using (var copy = _connection.CreateCommand())
                {
                    copy.Transaction = migration;
                    // The new table has no unique constraint on kind, base_url and
                    // server_instance_id, so two connections to the same origin may now both
                    // exist. Only the listed columns are copied.
                    copy.CommandText =
                        """
                        CREATE TABLE destination_connections_without_origin_unique (
                            connection_id TEXT PRIMARY KEY,
                            kind TEXT NOT NULL,
                            display_name TEXT NOT NULL,
                            base_url TEXT NOT NULL,
                            server_instance_id TEXT NOT NULL,
                            remote_connection_id TEXT,
                            protocol_version TEXT NOT NULL,
                            credential_reference TEXT NOT NULL,
                            redacted_key_prefix TEXT NOT NULL,
                            capability_json TEXT NOT NULL,
                            last_success_at TEXT,
                            last_failure_code TEXT,
                            created_at TEXT NOT NULL,
                            updated_at TEXT NOT NULL
                        );
                        INSERT INTO destination_connections_without_origin_unique(
                            connection_id,kind,display_name,base_url,server_instance_id,
                            remote_connection_id,protocol_version,credential_reference,
                            redacted_key_prefix,capability_json,last_success_at,last_failure_code,
                            created_at,updated_at)
                        SELECT connection_id,kind,display_name,base_url,server_instance_id,
                               remote_connection_id,protocol_version,credential_reference,
                               redacted_key_prefix,capability_json,last_success_at,last_failure_code,
                               created_at,updated_at
                        FROM destination_connections;
                        DROP TABLE destination_connections;
                        ALTER TABLE destination_connections_without_origin_unique
                            RENAME TO destination_connections;
                        """;
                    copy.ExecuteNonQuery();
                }
                using var check = _connection.CreateCommand();
                check.Transaction = migration;
                // With enforcement off, the rebuild is not checked on the way; foreign_key_check
                // reports every row whose reference no longer resolves. Any row found throws, and
                // the transaction is rolled back.
                check.CommandText = "PRAGMA foreign_key_check;";
                using var reader = check.ExecuteReader();
                if (reader.Read())
                {
                    throw new InvalidDataException(
                        "The destination-connection schema migration would break an existing reference.");
                }
            }
            migration.Commit();
        }
        finally
        {
            // Always restore foreign-key enforcement, including after a
            // conditional constraint migration that may raise an exception.
            using var enable = _connection.CreateCommand();
            enable.CommandText = "PRAGMA foreign_keys = ON;";
            enable.ExecuteNonQuery();
        }
        using var foreignKeys = _connection.CreateCommand();
        foreignKeys.CommandText = "PRAGMA foreign_keys;";
        if (Convert.ToInt32(
                foreignKeys.ExecuteScalar(),
                CultureInfo.InvariantCulture) != 1)
        {
            throw new InvalidOperationException(
                "SQLite foreign-key enforcement was not restored after destination migration.");
        }
    }

    /// <summary>
    /// The legacy constraint is a non-partial unique index over exactly these three columns in this
    /// order; an index over the same columns in another order does not match.
    /// </summary>
    private bool HasLegacyDestinationConnectionOriginConstraint(
        SqliteTransaction? transaction = null) => HasUniqueIndex(
        "destination_connections",
        ["kind", "base_url", "server_instance_id"],
        transaction);
    private void RepairProvisioningHistoryIdempotencyConstraint()
    {
        // Check before reserving the database writer for this migration.
        if (!HasUniqueIndex(
            "content_central_provisioning_history",
            ["job_id","apply_idempotency_key"],
            null)) return;
        Diagnostics.BeforeConstraintRepairWriterReservation?.Invoke(
            "provisioning-history");
        // The check is repeated under the transaction; if another connection already rebuilt the
        // table, the empty transaction is committed and nothing changes.
        using var migration = _connection.BeginTransaction();
        if (!HasUniqueIndex(
            "content_central_provisioning_history",
            ["job_id","apply_idempotency_key"],
            migration))
        {
            migration.Commit();
            return;
        }
        using (var check = _connection.CreateCommand())
        {
            check.Transaction = migration;
            check.CommandText =
                """
                SELECT 1 FROM sqlite_master
                WHERE type='table' AND name='content_central_provisioning_history_remote_scoped'
                LIMIT 1;
                """;
            // A staging table left from an earlier attempt stops the repair instead of being
            // overwritten.
            if (check.ExecuteScalar() is not null)
            {
                throw new InvalidDataException(
                    "The Content Central history schema migration has an unexpected staging table.");
            }
        }
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = migration;
            // The new key adds connection_id, so a key can repeat across connections of one job.
            // Because every old unique pair stays unique under the wider key, the copy cannot hit
            // a conflict.
            command.CommandText =
                """
                CREATE TABLE content_central_provisioning_history_remote_scoped (
                    history_id TEXT PRIMARY KEY,
                    job_id TEXT NOT NULL,
                    connection_id TEXT NOT NULL,
                    plan_json TEXT NOT NULL,
                    source_provisioning_request_json TEXT,
                    source_destination_binding_json TEXT,
                    source_filing_plan_json TEXT,
                    source_job_fingerprint TEXT,
                    apply_operation_id TEXT,
                    apply_state TEXT NOT NULL,
                    apply_idempotency_key TEXT NOT NULL,
                    apply_outcome_known INTEGER NOT NULL,
                    apply_error_code TEXT,
                    apply_error_message TEXT,
                    apply_accepted_at TEXT,
                    apply_result_json TEXT,
                    committed_binding_id TEXT,
                    committed_binding_revision INTEGER,
                    committed_settings_revision INTEGER,
                    accepted_at TEXT NOT NULL,
                    archived_at TEXT NOT NULL,
                    resolution TEXT NOT NULL,
                    UNIQUE(job_id,connection_id,apply_idempotency_key)
                );
                INSERT INTO content_central_provisioning_history_remote_scoped(
                    history_id,job_id,connection_id,plan_json,
                    source_provisioning_request_json,source_destination_binding_json,
                    source_filing_plan_json,source_job_fingerprint,apply_operation_id,
                    apply_state,apply_idempotency_key,apply_outcome_known,
                    apply_error_code,apply_error_message,apply_accepted_at,
                    apply_result_json,committed_binding_id,committed_binding_revision,
                    committed_settings_revision,accepted_at,archived_at,resolution)
                SELECT history_id,job_id,connection_id,plan_json,
                       source_provisioning_request_json,source_destination_binding_json,
                       source_filing_plan_json,source_job_fingerprint,apply_operation_id,
                       apply_state,apply_idempotency_key,apply_outcome_known,
                       apply_error_code,apply_error_message,apply_accepted_at,
                       apply_result_json,committed_binding_id,committed_binding_revision,
                       committed_settings_revision,accepted_at,archived_at,resolution
                FROM content_central_provisioning_history;
                DROP TABLE content_central_provisioning_history;
                ALTER TABLE content_central_provisioning_history_remote_scoped
                    RENAME TO content_central_provisioning_history;
                """;
            command.ExecuteNonQuery();
        }
        migration.Commit();
    }
    private void RepairExportNameReservationScopeConstraint()
    {
        // The primary-key columns decide whether the table needs rebuilding.
        var expected = new[]{
            "reservation_scope_key","folder_key","resolved_key"};
        if (HasPrimaryKey("export_name_reservations",expected)) return;
        using var migration = _connection.BeginTransaction();
        // The key is checked again inside the transaction; if another connection rebuilt the table
        // meanwhile, the empty transaction is committed and nothing else happens.
        if (HasPrimaryKey("export_name_reservations",expected,migration))
        {
            migration.Commit();
            return;
        }
        using (var stale = _connection.CreateCommand())
        {
            stale.Transaction = migration;
            stale.CommandText =
                """
                SELECT 1 FROM sqlite_master
                WHERE type='table' AND name='export_name_reservations_scoped'
                LIMIT 1;
                """;
            if (stale.ExecuteScalar() is not null)
            {
                throw new InvalidDataException(
                    "The export-name reservation schema migration has an unexpected staging table.");
            }
        }
        // Refuse conflicting existing reservations instead of discarding any.
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = migration;
            // Any group with more than one row would break the new primary key during the copy.
            // For example, two rows with the same scope, folder_key and resolved_key make the
            // migration throw.
            command.CommandText =
                """
                SELECT 1
                FROM export_name_reservations
                GROUP BY reservation_scope_key,folder_key,resolved_key
                HAVING COUNT(*) <> 1
                LIMIT 1;
                """;
            if (command.ExecuteScalar() is not null)
            {
                throw new InvalidDataException(
                    "Existing exports contain conflicting filename reservations for one destination.");
            }
        }
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = migration;
            // The rebuilt table keeps its foreign keys to jobs and document_exports and its unique
            // export_id. All rows are copied before the old table is dropped and the copy is
            // renamed.
            command.CommandText =
                """
                CREATE TABLE export_name_reservations_scoped (
                    reservation_scope_key TEXT NOT NULL,
                    job_id TEXT NOT NULL,
                    folder_key TEXT NOT NULL,
                    preferred_key TEXT NOT NULL,
                    resolved_key TEXT NOT NULL,
                    disambiguator TEXT,
                    export_id TEXT NOT NULL UNIQUE,
                    reserved_at TEXT NOT NULL,
                    PRIMARY KEY(reservation_scope_key,folder_key,resolved_key),
                    FOREIGN KEY(job_id) REFERENCES jobs(job_id) ON DELETE CASCADE,
                    FOREIGN KEY(export_id) REFERENCES document_exports(export_id) ON DELETE CASCADE
                );
                INSERT INTO export_name_reservations_scoped(
                    reservation_scope_key,job_id,folder_key,preferred_key,
                    resolved_key,disambiguator,export_id,reserved_at)
                SELECT reservation_scope_key,job_id,folder_key,preferred_key,
                       resolved_key,disambiguator,export_id,reserved_at
                FROM export_name_reservations;
                DROP TABLE export_name_reservations;
                ALTER TABLE export_name_reservations_scoped
                    RENAME TO export_name_reservations;
                """;
            command.ExecuteNonQuery();
        }
        migration.Commit();
    }
    /// <summary>
    /// Returns true when the table has a non-partial unique index whose columns, in key order,
    /// equal expectedColumns, ignoring case.
    /// </summary>
    private bool HasUniqueIndex(
        string table,
        IReadOnlyList<string> expectedColumns,
        SqliteTransaction? transaction = null)
    {
        using var indexes = _connection.CreateCommand();
        // A command used while a BeginTransaction transaction is open must carry it, so callers
        // pass their transaction and pass null before one exists.
        indexes.Transaction = transaction;
        indexes.CommandText =
            $"PRAGMA index_list('{table.Replace("'","''",StringComparison.Ordinal)}');";
        var names = new List<string>();
        using (var reader = indexes.ExecuteReader())
        {
            while (reader.Read())
            {
                // In index_list rows, ordinal 2 is the unique flag and ordinal 4 the partial flag.
                // Rows without a fifth column count as non-partial, and the automatic indexes
                // behind UNIQUE constraints are included.
                if (reader.GetInt32(2)==1 &&
                    (reader.FieldCount <= 4 || reader.GetInt32(4)==0))
                    names.Add(reader.GetString(1));
            }
        }
        // Names are collected first so the index_list reader is closed before each index_info
        // command runs.
        foreach (var name in names)
        {
            using var columns = _connection.CreateCommand();
            columns.Transaction = transaction;
            columns.CommandText =
                $"PRAGMA index_info('{name.Replace("'","''",StringComparison.Ordinal)}');";
            var actual = new List<string>();
            using var reader = columns.ExecuteReader();
            while (reader.Read()) actual.Add(reader.GetString(2));
            if (actual.SequenceEqual(expectedColumns,StringComparer.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Returns true when the table's primary-key columns, sorted by their position in the key,
    /// equal expectedColumns, ignoring case. A missing table yields no columns and matches only an
    /// empty list.
    /// </summary>
    private bool HasPrimaryKey(
        string table,
        IReadOnlyList<string> expectedColumns,
        SqliteTransaction? transaction = null)
    {
        // Collect the primary-key columns with their position in the key.
        using var metadata = _connection.CreateCommand();
        metadata.Transaction = transaction;
        metadata.CommandText =
            $"PRAGMA table_info('{table.Replace("'","''",StringComparison.Ordinal)}');";
        var primaryKeyColumns = new List<(int ordinal,string name)>();
        using (var reader = metadata.ExecuteReader())
        {
            while (reader.Read())
            {
                // Ordinal 5 of table_info is the column's 1-based position in the primary key, or
                // 0 if the column is not part of it.
                var ordinal = reader.GetInt32(5);
                if (ordinal > 0)
                    primaryKeyColumns.Add((ordinal,reader.GetString(1)));
            }
        }
        // Sorting by key position makes declaration order irrelevant. A table declaring
        // (folder_key, reservation_scope_key, resolved_key) as its key gives that order and does
        // not match the expected key.
        return primaryKeyColumns
            .OrderBy(value => value.ordinal)
            .Select(value => value.name)
            .SequenceEqual(expectedColumns,StringComparer.OrdinalIgnoreCase);
    }
}
