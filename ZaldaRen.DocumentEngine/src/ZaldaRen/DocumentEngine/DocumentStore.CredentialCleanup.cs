/*
 * Manages the SQLite queue that retires protected credentials no longer referenced by any
 * destination connection, along with destination-connection removal and Content Central proposal
 * intents. A credential is queued by QueueCredentialCleanup when its connection is deleted. A
 * worker then takes it with TryClaimCredentialCleanup, which stamps the row with process id,
 * process start ticks and a random token. The worker finishes with CompleteCredentialCleanup or
 * RecordCredentialCleanupFailure, and both act only while all four claim values still match.
 * Failures that cannot be written at shutdown are kept in an in-memory map under its own lock
 * until TakeCredentialCleanupFailuresForManager drains it.
 */
using System.Threading;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore
{
    /// <summary>
    /// Test hook that runs inside the open transaction, just before each claim's failure update.
    /// </summary>
    internal Action<CredentialCleanupClaim>? BeforeCredentialCleanupFailureForTests { get; set; }
    /// <summary>
    /// Test hook that runs for each claim only after the failure transaction has committed.
    /// </summary>
    internal Action<CredentialCleanupClaim>? AfterCredentialCleanupFailureForTests { get; set; }
    internal Action? BeforeListCredentialCleanupForTests { get; set; }
    /// <summary>
    /// Test hook that runs after the dedicated connection opens and before its claim transaction
    /// begins, with the reference being claimed.
    /// </summary>
    internal Action<string>? BeforeCredentialCleanupClaimTransactionForTests { get; set; }
    /// <summary>Atomically copies failed shutdown work to manager-owned immutable records.</summary>
    internal void RetainCredentialCleanupFailuresForNextManager(
        IReadOnlyList<CredentialCleanupFailure> failures)
    {
        // The handoff map is keyed by credential reference, so one reference can hold at most one
        // pending failure.
        lock (_credentialCleanupHandoffGate)
        {
            foreach (var failure in failures)
            {
                // A reference already held is accepted again only if the new failure compares
                // equal to the stored one. Equal entries are skipped, and any different entry
                // throws.
                if (_credentialCleanupHandoff.TryGetValue(
                        failure.Claim.CredentialReference,
                        out var existing))
                {
                    if (existing != failure)
                        throw new InvalidOperationException(
                            "A different exact protected credential cleanup claim is already awaiting manager handoff.");
                    continue;
                }
                // The limit is checked before each new key is added, so 100 distinct references
                // fit and the 101st throws.
                if (_credentialCleanupHandoff.Count >= 100)
                    throw new InvalidOperationException(
                        "The protected credential cleanup manager handoff bound was exceeded.");
                _credentialCleanupHandoff.Add(failure.Claim.CredentialReference, failure);
            }
        }
    }
    internal IReadOnlyList<CredentialCleanupFailure>
        TakeCredentialCleanupFailuresForManager()
    {
        lock (_credentialCleanupHandoffGate)
        {
            // The snapshot and the clear happen under the same lock, so each retained failure goes
            // to exactly one caller.
            var taken = _credentialCleanupHandoff.Values.ToList();
            _credentialCleanupHandoff.Clear();
            return taken;
        }
    }
    /// <summary>
    /// Runs on the store's main connection inside the caller's transaction, so the queue row
    /// commits or rolls back with the caller's other changes.
    /// </summary>
    private void QueueCredentialCleanup(SqliteTransaction transaction,
        string reference)
    {
        using var c = _connection.CreateCommand();
        c.Transaction = transaction;
        // Nothing is inserted while any connection still uses the reference. A reference that is
        // already queued keeps its original queued_at and any owner columns it has.
        c.CommandText =
            @"INSERT INTO credential_cleanup_queue(credential_reference,queued_at)
SELECT $reference,$now
WHERE NOT EXISTS(
    SELECT 1 FROM destination_connections
    WHERE credential_reference=$reference)
ON CONFLICT(credential_reference) DO NOTHING;";
        c.Parameters.AddWithValue("$reference", reference);
        c.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        c.ExecuteNonQuery();
    }
    /// <summary>Claims an unreferenced protected credential queued for
    /// cleanup, unless a live process instance already owns it.</summary>
    public CredentialCleanupClaim? TryClaimCredentialCleanup(string reference)
    {
        // Validation runs before the guard and the connection are acquired, so a malformed
        // reference fails without touching the database.
        ValidateCredentialCleanupReference(reference);
        using var guard = Enter("TryClaimCredentialCleanup");
        // Uses a fresh connection with a 100 ms busy timeout instead of the shared connection, so
        // a locked database surfaces quickly as a SQLite error.
        using var connection = OpenCredentialCleanupConnection();
        BeforeCredentialCleanupClaimTransactionForTests?.Invoke(reference);
        using var transaction = connection.BeginTransaction();
        int? pid = null; long? started = null; string? token = null;
        // Reads the current owner. The same NOT EXISTS filter hides a queued row whose credential
        // has been referenced again by a connection.
        using (var read = connection.CreateCommand())
        {
            read.Transaction = transaction;
            read.CommandText =
                @"SELECT owner_process_id,owner_process_started_utc_ticks,owner_claim_token
FROM credential_cleanup_queue cleanup
WHERE cleanup.credential_reference=$reference
  AND NOT EXISTS(
      SELECT 1 FROM destination_connections connection
      WHERE connection.credential_reference=cleanup.credential_reference);";
            read.Parameters.AddWithValue("$reference", reference);
            using var row = read.ExecuteReader();
            // No row means the reference is not queued or is in use again. The empty read
            // transaction is committed and null is returned.
            if (!row.Read())
            {
                transaction.Commit();
                return null;
            }
            pid = row.IsDBNull(0) ? null : row.GetInt32(0);
            started = row.IsDBNull(1) ? null : row.GetInt64(1);
            token = row.IsDBNull(2) ? null : row.GetString(2);
        }
        // The owner columns must be either all null or all set with a non-blank token. Any mix,
        // such as a pid without a token, is treated as corrupt data.
        if ((pid is not null || started is not null || token is not null) &&
            (pid is null || started is null || string.IsNullOrWhiteSpace(token)))
            throw new InvalidDataException(
                "The protected credential cleanup claim is incomplete. Restart after repairing the local data store.");
        // A row whose owner process is still running stays with that owner. An unowned row, or a
        // row whose owner is no longer alive, falls through and is taken over.
        if (pid is int ownerPid && started is long ownerStarted &&
            IsProcessInstanceAlive(ownerPid, ownerStarted,
                "credential-cleanup"))
        {
            transaction.Commit();
            return null;
        }
        // The new claim records this process's identity and a fresh 32-hex-digit token, so a later
        // claim by the same process still differs from this one.
        var claim = new CredentialCleanupClaim(reference,
            WorkOwnerProcessId, WorkOwnerProcessStartedUtcTicks,
            Guid.NewGuid().ToString("N"));
        using var claimCommand = connection.CreateCommand();
        claimCommand.Transaction = transaction;
        // Compare-and-swap update. The row is taken only if its owner columns still equal the
        // values just read, either all null or the exact dead owner. Example: if pid 4120 was read
        // and another process reclaimed the row first, the WHERE clause matches 0 rows.
        claimCommand.CommandText =
            @"UPDATE credential_cleanup_queue
SET owner_process_id=$pid,owner_process_started_utc_ticks=$started,
    owner_claim_token=$token,claimed_at=$now
WHERE credential_reference=$reference
  AND NOT EXISTS(
      SELECT 1 FROM destination_connections connection
      WHERE connection.credential_reference=credential_cleanup_queue.credential_reference)
  AND (($priorToken IS NULL AND owner_process_id IS NULL
        AND owner_process_started_utc_ticks IS NULL AND owner_claim_token IS NULL)
       OR (owner_process_id=$priorPid
           AND owner_process_started_utc_ticks=$priorStarted
           AND owner_claim_token=$priorToken));";
        claimCommand.Parameters.AddWithValue("$pid", claim.OwnerProcessId);
        claimCommand.Parameters.AddWithValue("$started", claim.OwnerProcessStartedUtcTicks);
        claimCommand.Parameters.AddWithValue("$token", claim.ClaimToken);
        claimCommand.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        claimCommand.Parameters.AddWithValue("$reference", reference);
        // Null prior values are bound as DBNull, which makes $priorToken IS NULL true and selects
        // the unowned branch of the WHERE clause.
        claimCommand.Parameters.AddWithValue("$priorPid", (object?)pid ?? DBNull.Value);
        claimCommand.Parameters.AddWithValue("$priorStarted", (object?)started ?? DBNull.Value);
        claimCommand.Parameters.AddWithValue("$priorToken", (object?)token ?? DBNull.Value);
        // Only an update of exactly one row counts as winning. Losing still commits and returns
        // null, so the caller simply skips this reference.
        var won = claimCommand.ExecuteNonQuery() == 1;
        transaction.Commit();
        return won ? claim : null;
    }

    /// <summary>Removes the queue row only while this exact claim still
    /// owns it and no connection references the credential.</summary>
    public bool CompleteCredentialCleanup(CredentialCleanupClaim claim)
    {
        // Returns false when the claim has been superseded: the row was re-claimed after this
        // process was judged dead, a failure record released it, or a connection references the
        // credential again.
        using var guard = Enter("CompleteCredentialCleanup");
        using var connection = OpenCredentialCleanupConnection();
        using var transaction = connection.BeginTransaction();
        using var c = connection.CreateCommand();
        c.Transaction = transaction;
        c.CommandText =
            @"DELETE FROM credential_cleanup_queue
WHERE credential_reference=$reference AND owner_process_id=$pid
  AND owner_process_started_utc_ticks=$started AND owner_claim_token=$token
  AND NOT EXISTS(
      SELECT 1 FROM destination_connections connection
      WHERE connection.credential_reference=credential_cleanup_queue.credential_reference);";
        BindCredentialCleanupClaim(c, claim);
        var removed = c.ExecuteNonQuery() == 1;
        transaction.Commit();
        return removed;
    }

    /// <summary>
    /// Returns false when the claim no longer owns the row, and in that case attempt_count and
    /// last_error stay unchanged.
    /// </summary>
    public bool RecordCredentialCleanupFailure(
        CredentialCleanupClaim claim, string errorCode)
    {
        using var guard = Enter("RecordCredentialCleanupFailure");
        using var connection = OpenCredentialCleanupConnection();
        using var transaction = connection.BeginTransaction();
        // The before-hook runs after the transaction begins and the after-hook runs only after
        // commit, so tests can act inside or outside the write.
        BeforeCredentialCleanupFailureForTests?.Invoke(claim);
        var recorded = RecordCredentialCleanupFailure(
            connection, transaction, claim, errorCode);
        transaction.Commit();
        AfterCredentialCleanupFailureForTests?.Invoke(claim);
        return recorded;
    }

    /// <summary>Records failed cleanup claims during shutdown without
    /// waiting longer than the given budget for the store gate. Callers
    /// must treat false as work that was not recorded.</summary>
    internal bool TryRecordCredentialCleanupFailuresForShutdown(
        IReadOnlyList<CredentialCleanupFailure> failures,
        TimeSpan gateWaitBudget,
        int busyTimeoutMilliseconds)
    {
        // An empty list returns true at once, before either argument is validated.
        if (failures.Count == 0) return true;
        if (gateWaitBudget <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(gateWaitBudget));
        // The busy timeout must be 1 to 1000 ms, which keeps the SQLite wait as bounded as the
        // gate wait.
        if (busyTimeoutMilliseconds is < 1 or > 1_000)
            throw new ArgumentOutOfRangeException(nameof(busyTimeoutMilliseconds));

        // Takes _gate directly with a bounded wait. Giving up returns false, and the caller keeps
        // the failures, for example through RetainCredentialCleanupFailuresForNextManager.
        if (!Monitor.TryEnter(_gate, gateWaitBudget)) return false;
        try
        {
            using var connection = OpenCredentialCleanupConnection(
                busyTimeoutMilliseconds);
            using var transaction = connection.BeginTransaction();
            // All failures are written in one transaction. A claim that no longer owns its row
            // updates nothing, and the method still returns true for it.
            foreach (var failure in failures)
            {
                BeforeCredentialCleanupFailureForTests?.Invoke(failure.Claim);
                RecordCredentialCleanupFailure(
                    connection, transaction, failure.Claim, failure.ErrorCode);
            }
            transaction.Commit();
            // After-hooks fire only once every failure has committed together.
            foreach (var failure in failures)
                AfterCredentialCleanupFailureForTests?.Invoke(failure.Claim);
            return true;
        }
        catch (SqliteException ex)
            when (ex.SqliteErrorCode is 5 or 6) // BUSY or LOCKED
        {
            return false;
        }
        finally { Monitor.Exit(_gate); }
    }

    private bool RecordCredentialCleanupFailure(SqliteConnection connection,
        SqliteTransaction transaction, CredentialCleanupClaim claim, string errorCode)
    {
        using var c = connection.CreateCommand();
        c.Transaction = transaction;
        // Increments the attempt count and clears all four owner columns. This returns the row to
        // the all-null state that TryClaimCredentialCleanup can claim again.
        c.CommandText =
            @"UPDATE credential_cleanup_queue
SET attempt_count=attempt_count+1,last_error=$error,
    owner_process_id=NULL,owner_process_started_utc_ticks=NULL,
    owner_claim_token=NULL,claimed_at=NULL
WHERE credential_reference=$reference AND owner_process_id=$pid
  AND owner_process_started_utc_ticks=$started AND owner_claim_token=$token
  AND NOT EXISTS(
      SELECT 1 FROM destination_connections connection
      WHERE connection.credential_reference=credential_cleanup_queue.credential_reference);";
        BindCredentialCleanupClaim(c, claim);
        // Error codes are cut to their first 80 characters, so a 95-character code is stored as
        // characters 0 to 79.
        c.Parameters.AddWithValue("$error", errorCode.Length <= 80
            ? errorCode : errorCode[..80]);
        return c.ExecuteNonQuery() == 1;
    }

    /// <summary>
    /// Binds the four claim parameters shared by the delete and the failure update. Their names
    /// must match the $reference, $pid, $started and $token placeholders.
    /// </summary>
    private static void BindCredentialCleanupClaim(
        SqliteCommand command, CredentialCleanupClaim claim)
    {
        command.Parameters.AddWithValue("$reference", claim.CredentialReference);
        command.Parameters.AddWithValue("$pid", claim.OwnerProcessId);
        command.Parameters.AddWithValue("$started", claim.OwnerProcessStartedUtcTicks);
        command.Parameters.AddWithValue("$token", claim.ClaimToken);
    }

    /// <summary>
    /// Each call opens a new connection, and the caller owns and disposes it.
    /// </summary>
    private SqliteConnection OpenCredentialCleanupConnection(
        int busyTimeoutMilliseconds = 100)
    {
        var connection = new SqliteConnection(_credentialCleanupConnectionString);
        try
        {
            connection.Open();
            using var c = connection.CreateCommand();
            // busy_timeout makes SQLite retry a locked database for up to this many milliseconds
            // before reporting BUSY.
            c.CommandText = $"PRAGMA busy_timeout = {busyTimeoutMilliseconds};";
            c.ExecuteNonQuery();
            return connection;
        }
        catch
        {
            connection.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Runs inside the caller's transaction on the main connection. It takes a credential back out
    /// of the cleanup queue so it can be reused, but refuses while a claim holds the row.
    /// </summary>
    private void PreserveCredentialForAdoption(
        SqliteTransaction transaction, string reference)
    {
        using (var read = _connection.CreateCommand())
        {
            read.Transaction = transaction;
            read.CommandText =
                @"SELECT CASE WHEN owner_process_id IS NULL
                  AND owner_process_started_utc_ticks IS NULL
                  AND owner_claim_token IS NULL
            THEN 0 ELSE 1 END
FROM credential_cleanup_queue WHERE credential_reference=$reference;";
            read.Parameters.AddWithValue("$reference", reference);
            // SQLite returns the CASE result as a long. A missing row yields null, which fails the
            // pattern, so the next delete becomes a no-op.
            if (read.ExecuteScalar() is long busy and not 0)
                throw new InvalidDataException(
                    "That protected credential is being retired by another engine process. Create a new credential handoff and try again.");
        }
        using var c = _connection.CreateCommand();
        c.Transaction = transaction;
        c.CommandText =
            @"DELETE FROM credential_cleanup_queue
WHERE credential_reference=$reference AND owner_process_id IS NULL
  AND owner_process_started_utc_ticks IS NULL AND owner_claim_token IS NULL;";
        c.Parameters.AddWithValue("$reference", reference);
        c.ExecuteNonQuery();
    }
    private static void ValidateCredentialCleanupReference(string reference)
    {
        // Requires a non-blank value that starts with "cred_" (ordinal comparison) and is at most
        // 80 characters long. For example, "cred_" alone is accepted.
        if (string.IsNullOrWhiteSpace(reference) ||
            !reference.StartsWith("cred_", StringComparison.Ordinal) ||
            reference.Length > 80)
            throw new InvalidDataException("The protected credential reference is invalid.");
    }

    /// <summary>
    /// Reads outside any explicit transaction on the shared connection. The selected column order
    /// is what ReadConnection receives, so this query and the one below must change together.
    /// </summary>
    public DestinationConnection? GetDestinationConnection(string connectionId)
    {
        using var guard = Enter("GetDestinationConnection");
        using var command = _connection.CreateCommand();
        command.CommandText =
            @"SELECT connection_id,kind,display_name,base_url,server_instance_id,protocol_version,
       credential_reference,redacted_key_prefix,capability_json,last_success_at,
       last_failure_code,created_at,updated_at,remote_connection_id,
       last_failure_category,last_failure_message,last_failure_detail
FROM destination_connections WHERE connection_id=$id;";
        command.Parameters.AddWithValue("$id", connectionId);
        using var row = command.ExecuteReader();
        return row.Read() ? ReadConnection(row) : null;
    }

    /// <summary>
    /// The same read as GetDestinationConnection, but inside the caller's transaction, so it sees
    /// that transaction's uncommitted changes.
    /// </summary>
    private DestinationConnection? ReadDestinationConnection(
        SqliteTransaction transaction, string connectionId)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            @"SELECT connection_id,kind,display_name,base_url,server_instance_id,protocol_version,
       credential_reference,redacted_key_prefix,capability_json,last_success_at,
       last_failure_code,created_at,updated_at,remote_connection_id,
       last_failure_category,last_failure_message,last_failure_detail
FROM destination_connections WHERE connection_id=$id;";
        command.Parameters.AddWithValue("$id", connectionId);
        using var row = command.ExecuteReader();
        return row.Read() ? ReadConnection(row) : null;
    }

    /// <summary>Removes the connection and disables only bindings that point
    /// at it; unrelated Content Central bindings remain usable.</summary>
    public int RemoveDestinationConnection(string connectionId)
    {
        using var guard = Enter("RemoveDestinationConnection");
        using var transaction = _connection.BeginTransaction();
        string reference;
        using (var lookup = _connection.CreateCommand())
        {
            lookup.Transaction = transaction;
            lookup.CommandText =
                "SELECT credential_reference FROM destination_connections WHERE connection_id=$id;";
            lookup.Parameters.AddWithValue("$id", connectionId);
            // A missing connection and a null credential_reference both fail the string cast and
            // raise the same "no longer exists" error.
            reference = lookup.ExecuteScalar() as string ??
                throw new InvalidDataException(
                    "That Content Central connection no longer exists.");
        }
        using (var active = _connection.CreateCommand())
        {
            active.Transaction = transaction;
            // Counts delivery effects for this connection that are not verified, failed or
            // canceled. Pending effects that never started are excluded when their export is
            // canceled, or failed for any reason other than disk-full with zero attempts. AND
            // binds tighter than OR here, so a never-attempted disk-full failure still blocks
            // removal.
            active.CommandText =
                @"SELECT COUNT(*) FROM export_effects effect
WHERE effect.connection_id_snapshot=$id AND effect.effect_kind='contentCentralDelivery'
  AND effect.state NOT IN ('verified','failed','canceled')
  AND NOT (effect.state='pending' AND effect.outcome_known=1
      AND effect.operation_id IS NULL AND effect.receipt_json IS NULL
      AND effect.reconciliation_token IS NULL
      AND EXISTS(SELECT 1 FROM document_exports export
          WHERE export.export_id=effect.export_id AND (export.state='canceled'
              OR export.state='failed' AND NOT (export.attempt_count=0
                  AND COALESCE(export.failure_code,'') = 'disk-full'))));";
            active.Parameters.AddWithValue("$id", connectionId);
            if (Convert.ToInt32(active.ExecuteScalar(),
                    System.Globalization.CultureInfo.InvariantCulture) > 0)
                throw new InvalidDataException(
                    "This connection is still finishing documents. Wait for delivery or reconciliation before removing it.");
        }
        using (var pending = _connection.CreateCommand())
        {
            pending.Transaction = transaction;
            // Any proposal for this connection that already carries an apply idempotency key
            // blocks removal, because that key must be continued or dismissed first.
            pending.CommandText =
                @"SELECT COUNT(*) FROM content_central_pending_proposals
WHERE connection_id=$id AND apply_idempotency_key IS NOT NULL;";
            pending.Parameters.AddWithValue("$id", connectionId);
            if (Convert.ToInt32(pending.ExecuteScalar(),
                    System.Globalization.CultureInfo.InvariantCulture) > 0)
                throw new InvalidDataException(
                    "This connection still owns an accepted catalog setup. Continue or safely dismiss that setup before removing the connection.");
        }

        int disabled;
        using var countCommand = _connection.CreateCommand();
        countCommand.Transaction = transaction;
        // The binding count is read before the bindings are disconnected, and it becomes the
        // return value.
        countCommand.CommandText =
            "SELECT COUNT(*) FROM job_destination_bindings WHERE connection_id=$id;";
        countCommand.Parameters.AddWithValue("$id", connectionId);
        disabled = Convert.ToInt32(
            countCommand.ExecuteScalar(),
            System.Globalization.CultureInfo.InvariantCulture);

        using var c = _connection.CreateCommand();
        c.Transaction = transaction;
        // The settings update must run first, because its subquery finds jobs through bindings
        // that still hold connection_id. Bindings are then disconnected with a revision bump, and
        // the connection row is deleted.
        c.CommandText =
            @"UPDATE job_export_settings
SET enabled=0,updated_at=$now,settings_revision=settings_revision+1
WHERE job_id IN (SELECT job_id FROM job_destination_bindings WHERE connection_id=$id);
UPDATE job_destination_bindings SET connection_id=NULL,status='disconnected',
    binding_revision=binding_revision+1,updated_at=$now WHERE connection_id=$id;
DELETE FROM destination_connections WHERE connection_id=$id;";
        c.Parameters.AddWithValue("$id", connectionId);
        c.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        c.ExecuteNonQuery();
        // Queued after the delete, so the NOT EXISTS check in QueueCredentialCleanup no longer
        // sees this connection. Everything commits in one transaction.
        QueueCredentialCleanup(transaction, reference);
        transaction.Commit();
        return disabled;
    }

    /// <summary>Durably reserves the single opaque operation accepted for one
    /// Job and rejects stale or canceled proposal requests.</summary>
    public void BeginContentCentralProposalIntent(string jobId,
        string connectionId, string proposalIntentId)
    {
        // The intent must parse as a non-empty GUID. Formatting it with "D" gives one canonical
        // lowercase hyphenated form, so braced or hyphen-free inputs map to the same value.
        if (!Guid.TryParse(proposalIntentId, out var parsedIntent) ||
            parsedIntent == Guid.Empty)
            throw new InvalidDataException(
                "The Content Central proposal request identity is invalid.");
        var canonicalIntent = parsedIntent.ToString("D");
        using var guard = Enter("BeginContentCentralProposalIntent");
        using var transaction = _connection.BeginTransaction();
        // The job and connection are checked inside the transaction, so both still exist when the
        // intent is written.
        if (ReadJob(transaction, jobId) is null)
            throw new InvalidDataException("That job no longer exists.");
        if (ReadDestinationConnection(transaction, connectionId) is null)
            throw new InvalidDataException(
                "That Content Central connection no longer exists.");
        using (var canceled = _connection.CreateCommand())
        {
            canceled.Transaction = transaction;
            // Intent ids are compared with lower() on both sides, so a canceled intent is matched
            // however its case was stored.
            canceled.CommandText =
                @"SELECT COUNT(*) FROM content_central_canceled_proposal_intents
WHERE job_id=$jobId AND connection_id=$connection
  AND lower(intent_id)=lower($intent);";
            canceled.Parameters.AddWithValue("$jobId", jobId);
            canceled.Parameters.AddWithValue("$connection", connectionId);
            canceled.Parameters.AddWithValue("$intent", canonicalIntent);
            if (Convert.ToInt32(
                    canceled.ExecuteScalar(),
                    System.Globalization.CultureInfo.InvariantCulture) > 0)
                throw new InvalidDataException(
                    "This Content Central proposal request was canceled before it started.");
        }
        // Idempotency intentionally survives ordinary catalog invalidation.
        // This fail-closed ownership check prevents a second independent
        // request from destroying an accepted-setup key before prepare.
        using (var accepted = _connection.CreateCommand())
        {
            accepted.Transaction = transaction;
            // Checked by job alone across all connections. A key accepted on any connection blocks
            // a new intent for the job.
            accepted.CommandText =
                @"SELECT COUNT(*) FROM content_central_pending_proposals
WHERE job_id=$jobId AND apply_idempotency_key IS NOT NULL;";
            accepted.Parameters.AddWithValue("$jobId", jobId);
            if (Convert.ToInt32(
                    accepted.ExecuteScalar(),
                    System.Globalization.CultureInfo.InvariantCulture) > 0)
                throw new InvalidDataException(
                    "This job already has an accepted Content Central setup. Continue or safely dismiss that setup before preparing another proposal.");
        }
        using var c = _connection.CreateCommand();
        c.Transaction = transaction;
        // One intent row per job. A new request replaces the previous connection and intent, and
        // then discards that job's pending proposals that were never accepted.
        c.CommandText =
            @"INSERT INTO content_central_proposal_intents(job_id,connection_id,intent_id,updated_at)
VALUES($jobId,$connection,$intent,$now)
ON CONFLICT(job_id) DO UPDATE SET connection_id=excluded.connection_id,
    intent_id=excluded.intent_id,updated_at=excluded.updated_at;
DELETE FROM content_central_pending_proposals
WHERE job_id=$jobId AND apply_idempotency_key IS NULL;";
        c.Parameters.AddWithValue("$jobId", jobId);
        c.Parameters.AddWithValue("$connection", connectionId);
        c.Parameters.AddWithValue("$intent", canonicalIntent);
        c.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        c.ExecuteNonQuery();
        transaction.Commit();
    }

    /// <summary>Remembers a requested cancellation even when Prepare loses
    /// its first/second write race, and removes a local proposal that has no
    /// Content Central-accepted outcome. A preserved accepted outcome must be
    /// continued or safely dismissed by its intent-guarded APIs.</summary>
    public bool CancelContentCentralProposalIntent(string jobId,
        string connectionId, string proposalIntentId)
    {
        if (!Guid.TryParse(proposalIntentId, out var parsedIntent) ||
            parsedIntent == Guid.Empty)
            throw new InvalidDataException(
                "The Content Central proposal request identity is invalid.");
        var canonicalIntent = parsedIntent.ToString("D");
        using var guard = Enter("CancelContentCentralProposalIntent");
        using var transaction = _connection.BeginTransaction();
        var changed = 0;
        using (var remember = _connection.CreateCommand())
        {
            remember.Transaction = transaction;
            // The cancellation is recorded only when the job and the connection both exist. A
            // repeat cancel of the same intent inserts nothing. A recorded cancel also makes a
            // later BeginContentCentralProposalIntent with that intent throw.
            remember.CommandText =
                @"INSERT INTO content_central_canceled_proposal_intents(
    intent_id,job_id,connection_id,canceled_at)
SELECT $intent,$jobId,$connection,$now
WHERE EXISTS(SELECT 1 FROM jobs WHERE job_id=$jobId)
  AND EXISTS(SELECT 1 FROM destination_connections
             WHERE connection_id=$connection)
ON CONFLICT(intent_id) DO NOTHING;";
            remember.Parameters.AddWithValue("$intent", canonicalIntent);
            remember.Parameters.AddWithValue("$jobId", jobId);
            remember.Parameters.AddWithValue("$connection", connectionId);
            remember.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
            changed += remember.ExecuteNonQuery();
        }
        using (var pending = _connection.CreateCommand())
        {
            pending.Transaction = transaction;
            // Only a pending proposal without an apply idempotency key is removed. An accepted one
            // is left for its own continue or dismiss path.
            pending.CommandText =
                @"DELETE FROM content_central_pending_proposals
WHERE job_id=$jobId AND connection_id=$connection
  AND lower(proposal_intent_id)=lower($intent)
  AND apply_idempotency_key IS NULL;";
            pending.Parameters.AddWithValue("$jobId", jobId);
            pending.Parameters.AddWithValue("$connection", connectionId);
            pending.Parameters.AddWithValue("$intent", canonicalIntent);
            changed += pending.ExecuteNonQuery();
        }
        using (var c = _connection.CreateCommand())
        {
            c.Transaction = transaction;
            // The intent row is kept while an accepted pending proposal still exists for this job
            // and intent.
            c.CommandText =
                @"DELETE FROM content_central_proposal_intents
WHERE job_id=$jobId AND connection_id=$connection
  AND lower(intent_id)=lower($intent)
  AND NOT EXISTS(
      SELECT 1 FROM content_central_pending_proposals pending
      WHERE pending.job_id=$jobId
        AND lower(pending.proposal_intent_id)=lower($intent)
        AND pending.apply_idempotency_key IS NOT NULL);";
            c.Parameters.AddWithValue("$jobId", jobId);
            c.Parameters.AddWithValue("$connection", connectionId);
            c.Parameters.AddWithValue("$intent", canonicalIntent);
            changed += c.ExecuteNonQuery();
        }
        transaction.Commit();
        // Returns true if any of the three statements changed a row. A second identical cancel
        // with nothing left to remove returns false.
        return changed > 0;
    }
}
