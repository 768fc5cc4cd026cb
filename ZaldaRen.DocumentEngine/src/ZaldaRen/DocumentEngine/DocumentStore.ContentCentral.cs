/*
 * Stores Content Central destination connections and job destination bindings in SQLite, and turns
 * a binding into the snapshot an export is built from. EnsureFileSystemBinding and
 * BuildDestinationSnapshot work inside a caller's transaction, while the public methods first
 * enter a Guard named after themselves. The write paths check their input first and then open a
 * transaction. They guard each update with the credential reference or remote connection id they
 * expect, re-read the row, and commit only if every step succeeded. Pinning a remote connection id
 * also copies earlier Apply keys into the idempotency ledger in that same transaction. Credential
 * references that are no longer used are listed for cleanup over a separate maintenance
 * connection.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore
{
    /// <summary>
    /// Switches a job's binding to the filesystem inside the caller's transaction and returns the
    /// stored row. A binding that is already filesystem comes back unchanged, so its revision is
    /// not bumped. Otherwise the row for the job is upserted and its remote fields are cleared. For
    /// example, a content-central binding at revision 3 becomes a filesystem binding at revision 4
    /// that keeps the same binding id.
    /// </summary>
    private JobDestinationBinding EnsureFileSystemBinding(
        SqliteTransaction transaction,
        string jobId)
    {
        JobDestinationBinding? existing = ReadJobDestinationBinding(transaction, jobId);
        if (existing is not null && existing.DestinationKind == "filesystem")
            return existing;
        // An existing binding's id is reused because the ON CONFLICT(job_id) update does not
        // change binding_id. The DELETE statements below must match the id that stays on the row.
        // A new id is generated only when the job has no binding at all.
        string bindingId = existing?.BindingId ?? $"bind_{Guid.NewGuid():N}";
        // Timestamps are stored as round-trip ISO 8601 text.
        string now = DateTimeOffset.UtcNow.ToString("O");
        using SqliteCommand command = _connection.CreateCommand();
        command.Transaction = transaction;
        // The three DELETE statements run in the same command and transaction. They remove the
        // type bindings, field bindings and unsent local fields that belonged to the remote
        // mapping, so none of them survive the switch to filesystem.
        command.CommandText = """
            INSERT INTO job_destination_bindings(
                binding_id,job_id,destination_kind,connection_id,remote_catalog_id,
                remote_catalog_name_snapshot,server_instance_id,schema_authority,filing_authority,
                remote_delivery_schema_revision,remote_filing_revision_observed,binding_revision,status,created_at,updated_at)
            VALUES($id,$jobId,'filesystem',NULL,NULL,NULL,NULL,'zaldaRen','zaldaRen',NULL,NULL,1,'connected',$now,$now)
            ON CONFLICT(job_id) DO UPDATE SET destination_kind='filesystem',connection_id=NULL,
                remote_catalog_id=NULL,remote_catalog_name_snapshot=NULL,server_instance_id=NULL,
                schema_authority='zaldaRen',filing_authority='zaldaRen',
                remote_delivery_schema_revision=NULL,remote_filing_revision_observed=NULL,
                binding_revision=job_destination_bindings.binding_revision+1,status='connected',updated_at=$now;
            DELETE FROM job_destination_unsent_local_fields WHERE binding_id=$id;
            DELETE FROM job_destination_field_bindings WHERE binding_id=$id;
            DELETE FROM job_destination_type_bindings WHERE binding_id=$id;
            """;
        command.Parameters.AddWithValue("$id", bindingId);
        command.Parameters.AddWithValue("$jobId", jobId);
        command.Parameters.AddWithValue("$now", now);
        command.ExecuteNonQuery();
        // The row is read back so the caller sees the incremented binding_revision. Missing data
        // here is an error, not a null.
        return ReadJobDestinationBinding(transaction, jobId)
            ?? throw new InvalidOperationException("The filesystem destination binding could not be created.");
    }

    /// <summary>
    /// With no binding, or a filesystem binding, this returns a filesystem snapshot with pdf,
    /// metadata-json and ocr-text artifacts. A null binding gets the id "legacy-filesystem" and
    /// revision 1. Any other binding must map the document type to a remote type. Its snapshot
    /// carries only the fields marked for delivery, asks for the pdf artifact only, and includes
    /// remoteConnectionId.
    /// </summary>
    private static ExportDestinationSnapshot BuildDestinationSnapshot(
        JobDestinationBinding? binding,
        JobDocumentTypeDefinition documentType,
        string? remoteConnectionId = null)
    {
        if (binding is null || binding.DestinationKind == "filesystem")
        {
            return new ExportDestinationSnapshot(
                "filesystem", binding?.BindingId ?? "legacy-filesystem", binding?.BindingRevision ?? 1,
                null, null, null, null, null, null, null, "zaldaRen",
                ["pdf", "metadata-json", "ocr-text"]);
        }
        // An unmapped type throws InvalidDataException. If two type bindings name the same local
        // type, SingleOrDefault throws InvalidOperationException instead.
        DestinationTypeBinding? typeBinding = binding.DocumentTypes.SingleOrDefault(
            value => value.LocalDocumentTypeId == documentType.Id)
            ?? throw new InvalidDataException($"{documentType.Name} is not mapped to Content Central.");
        // Fields with DeliverValue false are left out. The map is keyed by local field id with
        // ordinal comparison, so two delivered fields with the same local id make ToDictionary
        // throw.
        Dictionary<string, ExportFieldProjection> fields = typeBinding.Fields
            .Where(value => value.DeliverValue)
            .ToDictionary(
                value => value.LocalFieldId,
                value => new ExportFieldProjection(
                    value.RemoteFieldId, value.RemoteValueType, value.IsLineItem,
                    value.LineItemOrder, value.Multiple && !value.IsLineItem && value.RemoteValueType == "text"),
                StringComparer.Ordinal);
        // The remote field map and the connection and revision values are copied from the binding
        // as they stand at this moment.
        return new ExportDestinationSnapshot(
            binding.DestinationKind,
            binding.BindingId,
            binding.BindingRevision,
            binding.ConnectionId,
            binding.ServerInstanceId,
            binding.RemoteCatalogId,
            typeBinding.RemoteDocumentTypeId,
            fields,
            binding.RemoteDeliverySchemaRevision,
            binding.RemoteFilingRevisionObserved,
            binding.FilingAuthority,
            ["pdf"],
            remoteConnectionId);
    }

    /// <summary>
    /// Lists every stored connection ordered by display name and then connection id, so equal names
    /// still come out in a stable order. The SELECT column order has to match what ReadConnection
    /// reads.
    /// </summary>
    public IReadOnlyList<DestinationConnection> ListDestinationConnections()
    {
        using Guard guard = Enter("ListDestinationConnections");
        using SqliteCommand command = _connection.CreateCommand();
        command.CommandText = """
            SELECT connection_id,kind,display_name,base_url,server_instance_id,protocol_version,
                   credential_reference,redacted_key_prefix,capability_json,last_success_at,
                   last_failure_code,created_at,updated_at,remote_connection_id,
                   last_failure_category,last_failure_message,last_failure_detail
            FROM destination_connections ORDER BY display_name,connection_id;
            """;
        // An empty table yields an empty list, not null.
        var values = new List<DestinationConnection>();
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
            values.Add(ReadConnection(reader));
        return values;
    }

    /// <summary>
    /// Returns the credential references held by all connections, compared ordinally, so two
    /// connections that share a reference count once.
    /// </summary>
    public IReadOnlySet<string> ListDestinationCredentialReferences()
    {
        using Guard guard = Enter("ListDestinationCredentialReferences");
        using SqliteCommand command = _connection.CreateCommand();
        command.CommandText = "SELECT credential_reference FROM destination_connections;";
        var references = new HashSet<string>(StringComparer.Ordinal);
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
            references.Add(reader.GetString(0));
        return references;
    }

    /// <summary>
    /// Runs the lookup under the guard without a transaction. It returns null when no active
    /// binding points at the catalog.
    /// </summary>
    public (string JobId, string JobName)? FindJobBoundToCatalog(
        string serverInstanceId,
        string catalogId)
    {
        using Guard guard = Enter("FindJobBoundToCatalog");
        return FindJobBoundToCatalogCore(null, serverInstanceId, catalogId);
    }

    /// <summary>
    /// Shares the query between this wrapper and callers that already hold a transaction, which
    /// they pass in.
    /// </summary>
    private (string JobId, string JobName)? FindJobBoundToCatalogCore(
        SqliteTransaction? transaction,
        string serverInstanceId,
        string catalogId)
    {
        using SqliteCommand command = _connection.CreateCommand();
        command.Transaction = transaction;
        // Both ids are compared case-insensitively and bindings with status 'disconnected' are
        // skipped. When several jobs match, the earliest-created job wins, with job_id breaking
        // ties.
        command.CommandText = """
            SELECT jobs.job_id,jobs.name
            FROM job_destination_bindings
            JOIN jobs ON jobs.job_id=job_destination_bindings.job_id
            WHERE lower(server_instance_id)=lower($server) AND lower(remote_catalog_id)=lower($catalog)
              AND job_destination_bindings.status <> 'disconnected'
            ORDER BY jobs.created_at,jobs.job_id LIMIT 1;
            """;
        command.Parameters.AddWithValue("$server", serverInstanceId);
        command.Parameters.AddWithValue("$catalog", catalogId);
        using SqliteDataReader reader = command.ExecuteReader();
        return reader.Read() ? (reader.GetString(0), reader.GetString(1)) : null;
    }

    /// <summary>
    /// Returns the full binding of each job tied to the connection, in job_id order.
    /// </summary>
    public IReadOnlyList<JobDestinationBinding> ListJobDestinationBindings(string connectionId)
    {
        using Guard guard = Enter("ListJobDestinationBindings");
        using SqliteCommand command = _connection.CreateCommand();
        command.CommandText = "SELECT job_id FROM job_destination_bindings WHERE connection_id=$connection ORDER BY job_id;";
        command.Parameters.AddWithValue("$connection", connectionId);
        var jobIds = new List<string>();
        // The job ids are collected and the reader closed before GetJobDestinationBinding runs for
        // each job.
        using (SqliteDataReader reader = command.ExecuteReader())
            while (reader.Read())
                jobIds.Add(reader.GetString(0));
        // OfType drops any job whose lookup returns null, so the result can be shorter than the id
        // list.
        return jobIds.Select(jobId => GetJobDestinationBinding(jobId)).OfType<JobDestinationBinding>().ToList();
    }

    /// <summary>
    /// Validates a requested connection, then inserts it or updates it by connection id in one
    /// transaction and returns the stored row. Every check runs before the transaction opens.
    /// </summary>
    public DestinationConnection SaveDestinationConnection(DestinationConnection requested)
    {
        using Guard guard = Enter("SaveDestinationConnection");
        if (requested.Kind != "content-central")
            throw new InvalidDataException("The destination connection kind is not supported.");
        // The origin policy must accept the address, and the canonical URI may have no query,
        // fragment or user info. The stored value is still requested.BaseUrl exactly as given.
        if (!ContentCentralOriginPolicy.TryCreateAllowedOrigin(requested.BaseUrl, out Uri? canonicalUri)
            || !string.IsNullOrEmpty(canonicalUri.Query)
            || !string.IsNullOrEmpty(canonicalUri.Fragment)
            || !string.IsNullOrEmpty(canonicalUri.UserInfo))
        {
            throw new InvalidDataException(
                "Content Central needs a plain HTTPS server address. HTTP is allowed only for direct localhost development.");
        }
        if (!Guid.TryParse(requested.ServerInstanceId, out _))
            throw new InvalidDataException("Content Central did not return a valid server identity.");
        // A remote connection id is optional, but when present it must parse as a non-empty GUID.
        if (requested.RemoteConnectionId is not null
            && (!Guid.TryParse(requested.RemoteConnectionId, out Guid remoteConnectionId)
                || remoteConnectionId == Guid.Empty))
        {
            throw new InvalidDataException("Content Central did not return a valid API connection identity.");
        }
        // Credential references must start with "cred_" and be at most 80 characters long.
        if (!requested.CredentialReference.StartsWith("cred_", StringComparison.Ordinal)
            || requested.CredentialReference.Length > 80)
        {
            throw new InvalidDataException("The protected credential reference is invalid.");
        }
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // A blank ConnectionId always creates a new row. A given id goes through the upsert below.
        string id = string.IsNullOrWhiteSpace(requested.ConnectionId) ? $"conn_{Guid.NewGuid():N}" : requested.ConnectionId;
        using SqliteTransaction transaction = _connection.BeginTransaction();
        // Runs in the same transaction before the row is written, so it commits or rolls back
        // together with the save.
        PreserveCredentialForAdoption(transaction, requested.CredentialReference);
        using SqliteCommand command = _connection.CreateCommand();
        command.Transaction = transaction;
        // On update, kind and created_at keep their stored values. remote_connection_id is never
        // replaced once set, because COALESCE keeps the old value. The WHERE clause skips the
        // update when both the stored and incoming remote ids are set and differ
        // case-insensitively. For example, a stored id with an incoming null updates the row and
        // keeps the stored id.
        command.CommandText = """
            INSERT INTO destination_connections(
                connection_id,kind,display_name,base_url,server_instance_id,protocol_version,
                credential_reference,redacted_key_prefix,capability_json,last_success_at,
                last_failure_code,created_at,updated_at,remote_connection_id,
                last_failure_category,last_failure_message,last_failure_detail)
            VALUES($id,$kind,$name,$url,$server,$protocol,$credential,$prefix,$capabilities,
                $success,$failure,$created,$updated,$remoteConnection,
                $failureCategory,$failureMessage,$failureDetail)
            ON CONFLICT(connection_id) DO UPDATE SET
                display_name=excluded.display_name,base_url=excluded.base_url,
                server_instance_id=excluded.server_instance_id,protocol_version=excluded.protocol_version,
                credential_reference=excluded.credential_reference,redacted_key_prefix=excluded.redacted_key_prefix,
                capability_json=excluded.capability_json,last_success_at=excluded.last_success_at,
                last_failure_code=excluded.last_failure_code,updated_at=excluded.updated_at,
                last_failure_category=excluded.last_failure_category,
                last_failure_message=excluded.last_failure_message,
                last_failure_detail=excluded.last_failure_detail,
                remote_connection_id=COALESCE(destination_connections.remote_connection_id,excluded.remote_connection_id)
            WHERE destination_connections.remote_connection_id IS NULL
               OR excluded.remote_connection_id IS NULL
               OR lower(destination_connections.remote_connection_id)=lower(excluded.remote_connection_id);
            """;
        command.Parameters.AddWithValue("$id", id);
        command.Parameters.AddWithValue("$kind", requested.Kind);
        // The display name is stored trimmed, while the URL and ids are stored as given.
        command.Parameters.AddWithValue("$name", requested.DisplayName.Trim());
        command.Parameters.AddWithValue("$url", requested.BaseUrl);
        command.Parameters.AddWithValue("$server", requested.ServerInstanceId);
        command.Parameters.AddWithValue("$protocol", requested.ProtocolVersion);
        command.Parameters.AddWithValue("$credential", requested.CredentialReference);
        command.Parameters.AddWithValue("$prefix", requested.RedactedKeyPrefix);
        // Capabilities are stored as JSON using the store's shared serializer options.
        command.Parameters.AddWithValue("$capabilities", JsonSerializer.Serialize(requested.Capabilities, _json));
        // Null values are bound as DBNull.Value so they become SQL NULL.
        command.Parameters.AddWithValue("$success", requested.LastSuccessAt?.ToString("O") ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$failure", requested.LastFailureCode ?? (object)DBNull.Value);
        // A default CreatedAt is replaced with the current time. On the update path created_at is
        // not written, so this only affects inserts.
        command.Parameters.AddWithValue(
            "$created",
            requested.CreatedAt == default ? now.ToString("O") : requested.CreatedAt.ToString("O"));
        command.Parameters.AddWithValue("$updated", now.ToString("O"));
        command.Parameters.AddWithValue("$remoteConnection", requested.RemoteConnectionId ?? (object)DBNull.Value);
        // Category, message and detail are kept only when a failure code is present. Without a
        // code all three are stored as NULL, clearing any old details.
        bool failed = requested.LastFailureCode is not null;
        AddConnectionFailureParameters(
            command,
            failed ? requested.LastFailureCategory : null,
            failed ? requested.LastFailureMessage : null,
            failed ? requested.LastFailureDetail : null);
        // One row means an insert or an allowed update. Zero means the WHERE clause blocked a
        // change of remote connection id.
        if (command.ExecuteNonQuery() != 1)
            throw new InvalidDataException("The saved Content Central API connection identity cannot be changed.");
        // The row is re-read inside the transaction before commit, so the returned value is what
        // will be committed.
        DestinationConnection saved = ReadDestinationConnection(transaction, id)
            ?? throw new InvalidOperationException("The destination connection could not be saved.");
        transaction.Commit();
        return saved;
    }

    /// <summary>
    /// Swaps a connection's credential reference only if the stored reference still equals
    /// expectedCredentialReference and the stored remote connection id matches. It also clears the
    /// failure fields and sets updated_at to succeededAt. The old reference is queued for cleanup
    /// in the same transaction.
    /// </summary>
    public DestinationConnection ReplaceDestinationCredential(
        string connectionId,
        string expectedCredentialReference,
        string credentialReference,
        string redactedKeyPrefix,
        string remoteConnectionId,
        IReadOnlyList<string> capabilities,
        DateTimeOffset succeededAt)
    {
        using Guard guard = Enter("ReplaceDestinationCredential");
        using SqliteTransaction transaction = _connection.BeginTransaction();
        // This runs before any check, but a failed check throws before Commit, so it is rolled
        // back with the rest.
        PreserveCredentialForAdoption(transaction, credentialReference);
        string oldReference;
        string savedRemoteConnectionId;
        using (SqliteCommand read = _connection.CreateCommand())
        {
            read.Transaction = transaction;
            read.CommandText = """
                SELECT credential_reference,remote_connection_id FROM destination_connections WHERE connection_id=$id;
                """;
            read.Parameters.AddWithValue("$id", connectionId);
            using SqliteDataReader reader = read.ExecuteReader();
            if (!reader.Read())
                throw new InvalidDataException("That Content Central connection no longer exists.");
            oldReference = reader.GetString(0);
            // A NULL remote id becomes an empty string, so the check below rejects connections
            // that have not been pinned yet.
            savedRemoteConnectionId = reader.IsDBNull(1)
                ? string.Empty
                : reader.GetString(1);
        }
        // The reference is compared ordinally. Any change since the caller observed it aborts the
        // swap.
        if (!oldReference.Equals(expectedCredentialReference, StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "The Content Central key changed while the replacement was being checked. Review the current connection and try again.");
        }
        // Remote ids are compared ignoring case, matching the lower() comparison in the UPDATE.
        if (string.IsNullOrWhiteSpace(savedRemoteConnectionId)
            || !savedRemoteConnectionId.Equals(remoteConnectionId, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The replacement key belongs to a different Content Central API connection.");
        }
        using (SqliteCommand command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            // The WHERE clause repeats both conditions, so the update touches no row if either has
            // changed since the read.
            command.CommandText = """
                UPDATE destination_connections
                SET credential_reference=$credential,redacted_key_prefix=$prefix,
                    capability_json=$capabilities,last_success_at=$success,last_failure_code=NULL,
                    last_failure_category=NULL,last_failure_message=NULL,last_failure_detail=NULL,
                    updated_at=$success
                WHERE connection_id=$id
                  AND credential_reference=$expectedCredential
                  AND lower(remote_connection_id)=lower($remoteConnection);
                """;
            command.Parameters.AddWithValue("$credential", credentialReference);
            command.Parameters.AddWithValue("$expectedCredential", expectedCredentialReference);
            command.Parameters.AddWithValue("$prefix", redactedKeyPrefix);
            command.Parameters.AddWithValue("$capabilities", JsonSerializer.Serialize(capabilities, _json));
            command.Parameters.AddWithValue("$success", succeededAt.ToString("O"));
            command.Parameters.AddWithValue("$remoteConnection", remoteConnectionId);
            command.Parameters.AddWithValue("$id", connectionId);
            // Zero affected rows means the read-time conditions no longer hold, and the same
            // message as the earlier check is raised.
            if (command.ExecuteNonQuery() != 1)
            {
                throw new InvalidDataException(
                    "The Content Central key changed while the replacement was being checked. Review the current connection and try again.");
            }
        }
        // Cleanup is queued only when the reference actually changes, so resubmitting the current
        // reference never queues it for removal.
        if (!oldReference.Equals(credentialReference, StringComparison.Ordinal))
            QueueCredentialCleanup(transaction, oldReference);
        DestinationConnection saved = ReadDestinationConnection(transaction, connectionId)
            ?? throw new InvalidOperationException("The replacement credential was not saved.");
        transaction.Commit();
        return saved;
    }

    /// <summary>
    /// Records the server's remote connection id on a connection whose credential reference is
    /// still expectedCredentialReference, then backfills the idempotency ledger. Both steps commit
    /// together or not at all.
    /// </summary>
    public DestinationConnection PinDestinationRemoteConnection(
        string connectionId,
        string expectedCredentialReference,
        string remoteConnectionId)
    {
        // Arguments are checked before the guard and the transaction are entered.
        if (string.IsNullOrWhiteSpace(expectedCredentialReference))
            throw new ArgumentException("The observed credential reference is required.", nameof(expectedCredentialReference));
        if (!Guid.TryParse(remoteConnectionId, out Guid observed)
            || observed == Guid.Empty)
        {
            throw new InvalidDataException("Content Central returned an invalid API connection identity.");
        }
        // Any accepted GUID spelling is stored in the lowercase hyphenated "D" form, the same form
        // the ledger rows use.
        string normalized = observed.ToString("D");
        using Guard guard = Enter("PinDestinationRemoteConnection");
        using SqliteTransaction transaction = _connection.BeginTransaction();
        using (SqliteCommand command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            // COALESCE keeps an already pinned id. The WHERE clause allows only an unpinned row or
            // the same id ignoring case, and requires the exact credential reference.
            command.CommandText = """
                UPDATE destination_connections
                SET remote_connection_id=COALESCE(remote_connection_id,$remote),updated_at=$now
                WHERE connection_id=$id
                  AND credential_reference=$credential
                  AND (remote_connection_id IS NULL OR lower(remote_connection_id)=lower($remote));
                """;
            command.Parameters.AddWithValue("$id", connectionId);
            command.Parameters.AddWithValue("$credential", expectedCredentialReference);
            command.Parameters.AddWithValue("$remote", normalized);
            command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
            // Zero rows covers a missing connection, a changed credential reference or a different
            // pinned id. All of them get the same message.
            if (command.ExecuteNonQuery() != 1)
            {
                throw new InvalidDataException(
                    "That address is authenticated as a different Content Central API connection.");
            }
            DestinationConnection saved = ReadDestinationConnection(transaction, connectionId)
                ?? throw new InvalidDataException("That Content Central connection no longer exists.");
            // The backfill needs the pinned remote id just read back. If it throws, the pin is
            // rolled back as well.
            BackfillContentCentralIdempotencyLedger(transaction, saved);
            transaction.Commit();
            return saved;
        }
    }

    /// <summary>
    /// Copies the Apply idempotency keys this connection has used into the ledger keyed by server
    /// and remote connection id. It checks that each key ends up owned by the same job and local
    /// connection.
    /// </summary>
    private void BackfillContentCentralIdempotencyLedger(
        SqliteTransaction transaction,
        DestinationConnection connection)
    {
        // Both ids must be non-empty GUIDs, since they form part of each ledger row.
        if (!Guid.TryParse(connection.ServerInstanceId, out Guid server)
            || server == Guid.Empty
            || !Guid.TryParse(connection.RemoteConnectionId, out Guid remote)
            || remote == Guid.Empty)
        {
            throw new InvalidDataException("The Content Central connection identity is incomplete for Apply recovery.");
        }
        var rows = new List<(string Job, string Local, string Key, string AcceptedAt)>();
        using (SqliteCommand read = _connection.CreateCommand())
        {
            read.Transaction = transaction;
            // Pending proposals count only when they have a key, and their accepted time falls
            // back to updated_at. Every provisioning history row for the connection counts.
            read.CommandText = """
                SELECT job_id,connection_id,apply_idempotency_key,
                       COALESCE(apply_accepted_at,updated_at)
                FROM content_central_pending_proposals
                WHERE connection_id=$connection AND apply_idempotency_key IS NOT NULL
                UNION ALL
                SELECT job_id,connection_id,apply_idempotency_key,accepted_at
                FROM content_central_provisioning_history
                WHERE connection_id=$connection;
                """;
            read.Parameters.AddWithValue("$connection", connection.ConnectionId);
            using SqliteDataReader reader = read.ExecuteReader();
            while (reader.Read())
                rows.Add((reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3)));
        }
        // A key may appear only once across both sources. The same key in a pending proposal and
        // in history throws, even for the same job.
        var observedKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach ((string job, string local, string key, string acceptedAt) in rows)
        {
            if (!observedKeys.Add(key))
            {
                throw new InvalidDataException(
                    "A legacy Content Central Apply identity appears in more than one accepted operation on this API connection.");
            }
            using (SqliteCommand insert = _connection.CreateCommand())
            {
                insert.Transaction = transaction;
                // INSERT OR IGNORE can leave an existing row in place, so ownership is checked by
                // the query that follows rather than by the insert result.
                insert.CommandText = """
                    INSERT OR IGNORE INTO content_central_idempotency_ledger(
                        server_instance_id,remote_connection_id,apply_idempotency_key,
                        job_id,connection_id,accepted_at)
                    VALUES($server,$remote,$key,$job,$connection,$acceptedAt);
                    """;
                // The ids are written in "D" form so they match rows keyed from normalized pins.
                insert.Parameters.AddWithValue("$server", server.ToString("D"));
                insert.Parameters.AddWithValue("$remote", remote.ToString("D"));
                insert.Parameters.AddWithValue("$key", key);
                insert.Parameters.AddWithValue("$job", job);
                insert.Parameters.AddWithValue("$connection", local);
                insert.Parameters.AddWithValue("$acceptedAt", acceptedAt);
                insert.ExecuteNonQuery();
                using SqliteCommand verify = _connection.CreateCommand();
                verify.Transaction = transaction;
                verify.CommandText = """
                    SELECT job_id,connection_id
                    FROM content_central_idempotency_ledger
                    WHERE server_instance_id=$server AND remote_connection_id=$remote
                      AND apply_idempotency_key=$key;
                    """;
                verify.Parameters.AddWithValue("$server", server.ToString("D"));
                verify.Parameters.AddWithValue("$remote", remote.ToString("D"));
                verify.Parameters.AddWithValue("$key", key);
                using SqliteDataReader owner = verify.ExecuteReader();
                // The check passes only if exactly one ledger row exists and it names the same job
                // and local connection. For example, if key K is already recorded for another job,
                // the insert is ignored, the names differ, and the pin is rolled back. The second
                // Read rejects a duplicate row.
                if (!owner.Read()
                    || !owner.GetString(0).Equals(job, StringComparison.Ordinal)
                    || !owner.GetString(1).Equals(local, StringComparison.Ordinal)
                    || owner.Read())
                {
                    throw new InvalidDataException(
                        "A legacy Content Central Apply identity conflicts with an operation already accepted on this API connection.");
                }
            }
        }
    }

    /// <summary>
    /// Lists queued credential references that no connection still uses, over a separate
    /// maintenance connection and without a transaction. The test hook runs before the guard is
    /// entered.
    /// </summary>
    public IReadOnlyList<string> ListCredentialCleanup(int limit = 100)
    {
        BeforeListCredentialCleanupForTests?.Invoke();
        using Guard guard = Enter("ListCredentialCleanup");
        using SqliteConnection maintenance = OpenCredentialCleanupConnection(100);
        using SqliteCommand command = maintenance.CreateCommand();
        // Unclaimed entries come first, then those with fewer attempts, then older ones, with the
        // reference as the final tie-break.
        command.CommandText = """
            SELECT cleanup.credential_reference
            FROM credential_cleanup_queue cleanup
            WHERE NOT EXISTS(
                SELECT 1 FROM destination_connections connection
                WHERE connection.credential_reference=cleanup.credential_reference)
            ORDER BY CASE WHEN cleanup.owner_claim_token IS NULL THEN 0 ELSE 1 END,
                     cleanup.attempt_count,cleanup.queued_at,
                     cleanup.credential_reference LIMIT $limit;
            """;
        // The limit is clamped to 1 through 1000, so 0 asks for 1 row and 5000 asks for 1000.
        command.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 1_000));
        using SqliteDataReader reader = command.ExecuteReader();
        var values = new List<string>();
        while (reader.Read())
            values.Add(reader.GetString(0));
        return values;
    }

    /// <summary>
    /// The reference is validated before the guard is entered, then queued through the
    /// transactional overload in a transaction of its own.
    /// </summary>
    public void QueueCredentialCleanup(string reference)
    {
        ValidateCredentialCleanupReference(reference);
        using Guard guard = Enter("QueueCredentialCleanup");
        using SqliteTransaction transaction = _connection.BeginTransaction();
        QueueCredentialCleanup(transaction, reference);
        transaction.Commit();
    }
}
