/*
 * Records the acceptance and progress of applying a Content Central pending proposal, kept in
 * SQLite rows of content_central_pending_proposals. BeginPendingContentCentralApply checks the
 * caller's plan identity against the stored row and reserves the idempotency key in a ledger keyed
 * by server instance and remote connection, then marks the proposal as starting; a repeat call
 * with the stored key only confirms that the ledger entry is its own.
 * UpdatePendingContentCentralApply stores later progress reports, refusing any that swap the
 * operation id, alter a stored result or move a completed setup backward.
 * RejectPendingContentCentralApplyBeforeEffect records a rejection reported before the remote call
 * took effect, with the outcome chosen by the dispatch count. Each method runs inside the Enter
 * guard and one transaction, which it commits only on success.
 */
using System.Data.Common;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Acceptance has two paths, chosen by whether the row already holds an idempotency key. With
    /// no key, it runs the expiry, payload and source checks, blocks keys held by rows whose
    /// connection has no remote id, writes a ledger row and stamps the key on the proposal. With a
    /// stored key equal to the caller's, it only confirms that the ledger entry belongs to this job
    /// and connection, then commits without writing. Any mismatch throws InvalidDataException
    /// before Commit, so nothing from the call is kept.
    /// </summary>
    public void BeginPendingContentCentralApply(
        string jobId,
        string connectionId,
        string planId,
        string planFingerprint,
        string idempotencyKey,
        string? expectedSourceJobFingerprint = null,
        Action? afterSourceValidated = null,
        string? expectedAcceptancePayloadFingerprint = null)
    {
        using var guard = Enter(nameof(BeginPendingContentCentralApply));
        // The ledger insert and the proposal update share this transaction, so if the later update
        // fails, the disposed, uncommitted transaction also drops the ledger row.
        using var transaction = _connection.BeginTransaction();
        // These locals are filled inside the reader block below, so that reader is disposed before
        // the transaction runs any other command.
        string savedConnectionId, savedPlanId, savedFingerprint;
        DateTimeOffset expiresAt;
        string? existingKey, sourceJobFingerprint, provisionMode,
            sourceFilingPlanJson, planJson, requestJson, bindingJson;
        FilingPlan? savedSourceFilingPlan;
        using (var find = _connection.CreateCommand())
        {
            find.Transaction = transaction;
            // The plan id and plan fingerprint come from plan_json through SQLite json_extract,
            // and the provisioning mode comes from the request JSON; the raw JSON columns are read
            // too for the acceptance fingerprint.
            find.CommandText = """
                SELECT connection_id,json_extract(plan_json,'$.planId'),
                       json_extract(plan_json,'$.planFingerprint'),apply_idempotency_key,
                       source_job_fingerprint,expires_at,
                       json_extract(source_provisioning_request_json,'$.mode'),
                       source_filing_plan_json,plan_json,
                       source_provisioning_request_json,source_destination_binding_json
                FROM content_central_pending_proposals WHERE job_id=$jobId;
                """;
            find.Parameters.AddWithValue("$jobId", jobId);
            using var read = find.ExecuteReader();
            // No row for the job means the proposal was removed, so expiry and removal share one
            // message.
            if (!read.Read())
            {
                throw new InvalidDataException(
                    "That Content Central proposal expired or is no longer available.");
            }
            savedConnectionId = read.GetString(0);
            savedPlanId = read.GetString(1);
            savedFingerprint = read.GetString(2);
            existingKey = read.IsDBNull(3) ? null : read.GetString(3);
            sourceJobFingerprint = read.IsDBNull(4) ? null : read.GetString(4);
            // expires_at is parsed with the invariant culture; a value that does not parse throws
            // FormatException rather than InvalidDataException.
            expiresAt = DateTimeOffset.Parse(
                read.GetString(5), CultureInfo.InvariantCulture);
            provisionMode = read.IsDBNull(6) ? null : read.GetString(6);
            sourceFilingPlanJson = read.IsDBNull(7) ? null : read.GetString(7);
            // The filing plan is deserialized here because the source fingerprint check below
            // needs it as an object; stored JSON that deserializes to null throws instead of
            // passing a null plan on.
            savedSourceFilingPlan = sourceFilingPlanJson is null
                ? null
                : JsonSerializer.Deserialize<FilingPlan>(
                    sourceFilingPlanJson, _json)
                    ?? throw new InvalidDataException(
                        "The saved Content Central filing proposal is unreadable.");
            planJson = read.GetString(8);
            requestJson = read.IsDBNull(9) ? null : read.GetString(9);
            bindingJson = read.IsDBNull(10) ? null : read.GetString(10);
        }
        // Connection and key compare ordinally, while plan id and fingerprint ignore case. Expiry
        // counts only while no key is stored: with stored key "k1", an expired row still accepts a
        // retry with "k1" but refuses "k2".
        if (!savedConnectionId.Equals(connectionId, StringComparison.Ordinal) ||
            !savedPlanId.Equals(planId, StringComparison.OrdinalIgnoreCase) ||
            !savedFingerprint.Equals(planFingerprint, StringComparison.OrdinalIgnoreCase) ||
            ((existingKey is null &&
              expiresAt <= DateTimeOffset.UtcNow) ||
             (existingKey is not null &&
              !existingKey.Equals(idempotencyKey, StringComparison.Ordinal))))
        {
            throw new InvalidDataException(
                "The Content Central Apply operation does not match the reviewed proposal.");
        }
        // Checked only on first acceptance and only when the caller passes a fingerprint. The five
        // stored values go in a fixed order, nulls included, so the caller must have computed its
        // value from the same five values in the same order.
        if (existingKey is null && expectedAcceptancePayloadFingerprint is not null &&
            !expectedAcceptancePayloadFingerprint.Equals(
                ProposalAcceptanceFingerprint(new[]
                {
                    planJson,
                    requestJson,
                    bindingJson,
                    sourceFilingPlanJson,
                    sourceJobFingerprint
                }),
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                "The Content Central proposal changed after it was reviewed. Reopen and review the current proposal.");
        }
        // Source checks also run only on first acceptance: the stored source fingerprint must
        // equal the expected one, and then the fingerprint recomputed from the current job must
        // equal it too.
        if (existingKey is null && expectedSourceJobFingerprint is not null)
        {
            if (!string.Equals(
                    sourceJobFingerprint,
                    expectedSourceJobFingerprint,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    "The saved Content Central proposal no longer matches its source job.");
            }
            // The job is read inside this transaction, so the recomputed fingerprint reflects the
            // same database state that the ledger insert will commit against.
            var currentJob = ContentCentralView(transaction, ReadJob(transaction, jobId))
                ?? throw new InvalidDataException("That job no longer exists.");
            // A missing or null mode in the saved request is treated as "create-new" when the
            // fingerprint is recomputed.
            var expected = ContentCentralIntegrationManager
                .ProvisioningSourceFingerprint(
                    currentJob,
                    provisionMode ?? "create-new",
                    savedSourceFilingPlan);
            if (!expectedSourceJobFingerprint.Equals(expected, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    "This job changed after the Content Central setup was prepared. Prepare and review the proposal again.");
            }
            // The callback runs only after both source checks pass and before the ledger write,
            // still inside the guard and the open transaction; an exception it throws aborts the
            // acceptance.
            afterSourceValidated?.Invoke();
        }
        if (existingKey is null)
        {
            // Counts pending and history rows that already use this key and whose connection is
            // missing or has no remote id. Such rows cannot be matched to a ledger entry by remote
            // identity, so any one of them blocks the key.
            using (var duplicate = _connection.CreateCommand())
            {
                duplicate.Transaction = transaction;
                duplicate.CommandText = """
                    SELECT COUNT(*) FROM (
                        SELECT pending.job_id,pending.connection_id
                        FROM content_central_pending_proposals pending
                        LEFT JOIN destination_connections connection
                          ON connection.connection_id=pending.connection_id
                        WHERE pending.apply_idempotency_key=$key
                          AND (connection.connection_id IS NULL
                               OR connection.remote_connection_id IS NULL)
                        UNION ALL
                        SELECT history.job_id,history.connection_id
                        FROM content_central_provisioning_history history
                        LEFT JOIN destination_connections connection
                          ON connection.connection_id=history.connection_id
                        WHERE history.apply_idempotency_key=$key
                          AND (connection.connection_id IS NULL
                               OR connection.remote_connection_id IS NULL)
                    );
                    """;
                duplicate.Parameters.AddWithValue("$key", idempotencyKey);
                // SQLite returns COUNT(*) as a 64-bit value, which Convert turns into an int for
                // the zero test.
                if (Convert.ToInt32(
                        duplicate.ExecuteScalar(),
                        CultureInfo.InvariantCulture) != 0)
                {
                    throw new InvalidDataException(
                        "That Content Central Apply identity is held by an accepted legacy operation whose API connection must be rechecked first.");
                }
            }
            string serverInstanceId; string remoteIdentity;
            using (var identity = _connection.CreateCommand())
            {
                identity.Transaction = transaction;
                identity.CommandText = """
                    SELECT server_instance_id,remote_connection_id
                    FROM destination_connections WHERE connection_id=$connection;
                    """;
                identity.Parameters.AddWithValue("$connection", connectionId);
                using var read = identity.ExecuteReader();
                // The connection must exist, have a remote id, and both stored ids must parse as
                // GUIDs; otherwise no ledger identity can be formed.
                if (!read.Read() || read.IsDBNull(1) ||
                    !Guid.TryParse(read.GetString(0), out var server) ||
                    !Guid.TryParse(read.GetString(1), out var remote))
                {
                    throw new InvalidDataException(
                        "Recheck this Content Central connection before accepting the setup.");
                }
                // Formatting with "D" gives lowercase hyphenated text, so a stored value with
                // braces or capital letters is written to the ledger in a single form.
                serverInstanceId = server.ToString("D");
                remoteIdentity = remote.ToString("D");
            }
            using var ledger = _connection.CreateCommand();
            ledger.Transaction = transaction;
            // INSERT OR IGNORE skips a row that conflicts with an existing entry instead of
            // raising, so ExecuteNonQuery returns 0 and the check below reports the key as already
            // used on this remote connection.
            ledger.CommandText = """
                INSERT OR IGNORE INTO content_central_idempotency_ledger(
                    server_instance_id,remote_connection_id,apply_idempotency_key,
                    job_id,connection_id,accepted_at)
                VALUES($server,$remote,$key,$jobId,$connection,$now);
                """;
            ledger.Parameters.AddWithValue("$server", serverInstanceId);
            ledger.Parameters.AddWithValue("$remote", remoteIdentity);
            ledger.Parameters.AddWithValue("$key", idempotencyKey);
            ledger.Parameters.AddWithValue("$jobId", jobId);
            ledger.Parameters.AddWithValue("$connection", connectionId);
            ledger.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
            if (ledger.ExecuteNonQuery() != 1)
            {
                throw new InvalidDataException(
                    "That Content Central Apply identity was already used on this API connection. Prepare the current proposal again.");
            }
        }
        else
        {
            // Repeat acceptance path. The ledger is joined through the connection's server and
            // remote ids, compared without case, because ledger rows hold normalised GUID text
            // while the connection row may not.
            using var existing = _connection.CreateCommand();
            existing.Transaction = transaction;
            existing.CommandText = """
                SELECT ledger.job_id,ledger.connection_id
                FROM destination_connections connection
                JOIN content_central_idempotency_ledger ledger
                  ON lower(ledger.server_instance_id)=lower(connection.server_instance_id)
                 AND lower(ledger.remote_connection_id)=lower(connection.remote_connection_id)
                WHERE connection.connection_id=$connection
                  AND connection.remote_connection_id IS NOT NULL
                  AND ledger.apply_idempotency_key=$key;
                """;
            existing.Parameters.AddWithValue("$connection", connectionId);
            existing.Parameters.AddWithValue("$key", idempotencyKey);
            using var read = existing.ExecuteReader();
            // The trailing Read returning true means a second ledger row matched, which is refused
            // as well, so exactly one row naming this job and connection must exist.
            if (!read.Read() ||
                !read.GetString(0).Equals(jobId, StringComparison.Ordinal) ||
                !read.GetString(1).Equals(connectionId, StringComparison.Ordinal) ||
                read.Read())
            {
                throw new InvalidDataException(
                    "That Content Central Apply identity belongs to a different accepted operation. Prepare the current proposal again.");
            }
            // Committing here leaves the proposal row untouched, so a retry does not reset
            // apply_state, the outcome flag or the error fields.
            transaction.Commit();
            return;
        }
        using var pending = _connection.CreateCommand();
        pending.Transaction = transaction;
        // COALESCE keeps any apply_state or apply_accepted_at already present and otherwise sets
        // 'starting' and the current time; the outcome flag and error fields are reset for the new
        // attempt.
        pending.CommandText = """
            UPDATE content_central_pending_proposals
            SET apply_state=COALESCE(apply_state,'starting'),apply_idempotency_key=$key,
                apply_outcome_known=0,apply_error_code=NULL,apply_error_message=NULL,updated_at=$now
                ,apply_accepted_at=COALESCE(apply_accepted_at,$now)
            WHERE job_id=$jobId;
            """;
        pending.Parameters.AddWithValue("$key", idempotencyKey);
        pending.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        pending.Parameters.AddWithValue("$jobId", jobId);
        // If the row disappeared after the first read, this throws and the ledger row inserted
        // above is discarded with the transaction.
        if (pending.ExecuteNonQuery() != 1)
        {
            throw new InvalidDataException(
                "That Content Central proposal is no longer available.");
        }
        transaction.Commit();
    }

    /// <summary>
    /// Stores one progress report. The row is first read under the same identity filter the update
    /// uses, so the operation, result and completion rules can be checked before anything is
    /// written. The update itself only matches when the caller holds the current dispatch token,
    /// or, without a token, when the row already records the same operation id.
    /// </summary>
    public void UpdatePendingContentCentralApply(
        string jobId,
        string connectionId,
        string planId,
        string planFingerprint,
        string idempotencyKey,
        string operationId,
        string state,
        bool outcomeKnown,
        string? errorCode = null,
        string? errorMessage = null,
        string? resultJson = null,
        string? dispatchToken = null)
    {
        // A null token is allowed; any other value must be exactly 32 ASCII hex characters, the
        // same shape the rejection method requires.
        if (dispatchToken is not null &&
            (dispatchToken.Length != 32 ||
             !dispatchToken.All(character => char.IsAsciiHexDigit(character))))
        {
            throw new InvalidDataException(
                "The Content Central Apply dispatch identity is invalid.");
        }
        using var guard = Enter(nameof(UpdatePendingContentCentralApply));
        using var transaction = _connection.BeginTransaction();
        using var current = _connection.CreateCommand();
        current.Transaction = transaction;
        // A row whose idempotency key is still NULL also matches, as does one holding the caller's
        // key; a row holding a different key does not.
        current.CommandText = """
            SELECT apply_operation_id,apply_result_json,apply_state
            FROM content_central_pending_proposals
            WHERE job_id=$jobId AND connection_id=$connection
              AND lower(json_extract(plan_json,'$.planId'))=lower($planId)
              AND lower(json_extract(plan_json,'$.planFingerprint'))=lower($fingerprint)
              AND (apply_idempotency_key IS NULL OR apply_idempotency_key=$key);
            """;
        current.Parameters.AddWithValue("$jobId", jobId);
        current.Parameters.AddWithValue("$connection", connectionId);
        current.Parameters.AddWithValue("$planId", planId);
        current.Parameters.AddWithValue("$fingerprint", planFingerprint);
        current.Parameters.AddWithValue("$key", idempotencyKey);
        using (var reader = current.ExecuteReader())
        {
            if (!reader.Read())
            {
                throw new InvalidDataException(
                    "That Content Central proposal is no longer available.");
            }
            var storedOperation = reader.IsDBNull(0) ? null : reader.GetString(0);
            var storedResult = reader.IsDBNull(1) ? null : reader.GetString(1);
            var storedState = reader.IsDBNull(2) ? null : reader.GetString(2);
            // The first operation id stored stays fixed because the update uses COALESCE, so every
            // later report must name it, ignoring case.
            if (storedOperation is not null &&
                !storedOperation.Equals(operationId, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    "Content Central returned a different operation than the accepted setup journal.");
            }
            // Results are compared by value through ProvisioningResultsEqual rather than as text,
            // so differences in GUID casing or formatting are not treated as changes.
            if (storedResult is not null && resultJson is not null &&
                !ProvisioningResultsEqual(storedResult, resultJson))
            {
                throw new InvalidDataException(
                    "Content Central changed the completed result of the accepted setup operation.");
            }
            // Once a result is stored or the state is completed, the only updates accepted are
            // another completed report, or a reconciliation-needed report with the
            // zaldaren-reconciliation-failed code. Both must carry a known outcome and a result.
            // Anything else would turn a finished setup back into an unfinished one.
            if ((storedResult is not null || storedState == "completed") &&
                !((state == "completed" ||
                   (state == "reconciliation-needed" &&
                    errorCode == "zaldaren-reconciliation-failed")) &&
                  outcomeKnown && resultJson is not null))
            {
                // This refuses the report and leaves the stored state untouched.
                throw new InvalidDataException(
                    "Content Central regressed a completed accepted setup operation.");
            }
        }
        using var update = _connection.CreateCommand();
        update.Transaction = transaction;
        // Error fields and state are overwritten on each report, so a report without an error
        // clears an earlier one. The dispatch token and lease are cleared here, so after a first
        // report with token T and operation O, later reports must come without a token and name O;
        // a second report still carrying T matches nothing.
        update.CommandText = """
            UPDATE content_central_pending_proposals
            SET apply_operation_id=COALESCE(apply_operation_id,$operation),apply_state=$state,
                apply_idempotency_key=$key,apply_outcome_known=$known,
                apply_error_code=$errorCode,apply_error_message=$errorMessage,
                apply_result_json=COALESCE(apply_result_json,$result),
                apply_dispatch_token=NULL,apply_dispatch_lease_until=NULL,updated_at=$now
            WHERE job_id=$jobId AND connection_id=$connection
              AND lower(json_extract(plan_json,'$.planId'))=lower($planId)
              AND lower(json_extract(plan_json,'$.planFingerprint'))=lower($fingerprint)
              AND (apply_idempotency_key IS NULL OR apply_idempotency_key=$key)
              AND (($dispatch IS NOT NULL AND apply_dispatch_token=$dispatch)
                   OR ($dispatch IS NULL AND apply_operation_id IS NOT NULL
                       AND lower(apply_operation_id)=lower($operation)));
            """;
        update.Parameters.AddWithValue("$operation", operationId);
        update.Parameters.AddWithValue("$state", state);
        update.Parameters.AddWithValue("$key", idempotencyKey);
        update.Parameters.AddWithValue("$known", outcomeKnown ? 1 : 0);
        // Null optional values are sent as DBNull so SQLite stores NULL, and with NULL for $result
        // the COALESCE keeps any stored result.
        update.Parameters.AddWithValue("$errorCode", (object?)errorCode ?? DBNull.Value);
        update.Parameters.AddWithValue("$errorMessage", (object?)errorMessage ?? DBNull.Value);
        update.Parameters.AddWithValue("$result", (object?)resultJson ?? DBNull.Value);
        update.Parameters.AddWithValue("$dispatch", (object?)dispatchToken ?? DBNull.Value);
        update.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        update.Parameters.AddWithValue("$jobId", jobId);
        update.Parameters.AddWithValue("$connection", connectionId);
        update.Parameters.AddWithValue("$planId", planId);
        update.Parameters.AddWithValue("$fingerprint", planFingerprint);
        // Zero affected rows also covers a token that no longer matches or an operation id not yet
        // stored, and both end in this same message.
        if (update.ExecuteNonQuery() != 1)
        {
            throw new InvalidDataException(
                "That Content Central proposal is no longer available.");
        }
        transaction.Commit();
    }

    /// <summary>
    /// Claims one dispatch-not-attempted rejection for its exact owned
    /// identity.
    /// </summary>
    public bool RejectPendingContentCentralApplyBeforeEffect(
        string jobId,
        string connectionId,
        string planId,
        string planFingerprint,
        string idempotencyKey,
        string dispatchToken,
        string errorCode,
        string errorMessage)
    {
        // The guard is taken before validation here, unlike the update method, which checks its
        // token first.
        using var guard = Enter(nameof(RejectPendingContentCentralApplyBeforeEffect));
        // Every input is checked before the database is touched: a non-empty GUID plan id, a
        // 64-character hex fingerprint, a key of at most 160 letters, digits, '-', '.' or '_', a
        // 32-character hex token, an error code of at most 80 letters, digits, '-' or '_', and a
        // message of 1 to 2000 characters.
        if (!Guid.TryParse(planId, out var parsedPlanId) ||
            parsedPlanId == Guid.Empty ||
            string.IsNullOrWhiteSpace(planFingerprint) ||
            planFingerprint.Length != 64 ||
            !planFingerprint.All(character => char.IsAsciiHexDigit(character)) ||
            string.IsNullOrWhiteSpace(idempotencyKey) ||
            idempotencyKey.Length > 160 ||
            idempotencyKey.Any(character =>
                !char.IsAsciiLetterOrDigit(character) &&
                character is not '-' and not '.' and not '_') ||
            dispatchToken.Length != 32 ||
            !dispatchToken.All(character => char.IsAsciiHexDigit(character)) ||
            string.IsNullOrWhiteSpace(errorCode) ||
            errorCode.Length > 80 ||
            errorCode.Any(character =>
                !char.IsAsciiLetterOrDigit(character) &&
                character is not '-' and not '_') ||
            string.IsNullOrWhiteSpace(errorMessage) ||
            errorMessage.Length > 2000)
        {
            throw new InvalidDataException(
                "The rejected Content Central Apply identity is invalid.");
        }
        // Three outcomes follow: true when the rejection is recorded, false when the outcome is
        // marked uncertain, and false or an exception when neither update matches.
        using var transaction = _connection.BeginTransaction();
        using (var claim = _connection.CreateCommand())
        {
            claim.Transaction = transaction;
            // The rejection is recorded as a known outcome only when this token drove the single
            // dispatch so far and nothing came back: still 'starting', outcome unknown, no
            // operation id and no result.
            claim.CommandText = """
                UPDATE content_central_pending_proposals
                SET apply_state='needs-attention',apply_outcome_known=1,
                    apply_error_code=$errorCode,apply_error_message=$errorMessage,
                    apply_dispatch_token=NULL,apply_dispatch_lease_until=NULL,updated_at=$now
                WHERE job_id=$jobId AND connection_id=$connection
                  AND lower(json_extract(plan_json,'$.planId'))=lower($planId)
                  AND lower(json_extract(plan_json,'$.planFingerprint'))=lower($fingerprint)
                  AND apply_idempotency_key=$key
                  AND apply_dispatch_token=$dispatch AND apply_dispatch_count=1
                  AND apply_state='starting' AND apply_outcome_known=0
                  AND apply_operation_id IS NULL AND apply_result_json IS NULL;
                """;
            claim.Parameters.AddWithValue("$errorCode", errorCode);
            claim.Parameters.AddWithValue("$errorMessage", errorMessage);
            claim.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
            claim.Parameters.AddWithValue("$jobId", jobId);
            claim.Parameters.AddWithValue("$connection", connectionId);
            claim.Parameters.AddWithValue("$planId", planId);
            claim.Parameters.AddWithValue("$fingerprint", planFingerprint);
            claim.Parameters.AddWithValue("$key", idempotencyKey);
            claim.Parameters.AddWithValue("$dispatch", dispatchToken);
            if (claim.ExecuteNonQuery() == 1)
            {
                transaction.Commit();
                return true;
            }
        }
        // With more than one dispatch, an earlier attempt may have reached the service, so the row
        // stays 'starting' with the outcome unknown and is flagged as uncertain; the token and
        // lease are still cleared.
        using (var uncertain = _connection.CreateCommand())
        {
            uncertain.Transaction = transaction;
            uncertain.CommandText = """
                UPDATE content_central_pending_proposals
                SET apply_state='starting',apply_outcome_known=0,
                    apply_error_code='content-central-apply-outcome-uncertain',
                    apply_error_message=$uncertain,
                    apply_dispatch_token=NULL,apply_dispatch_lease_until=NULL,updated_at=$now
                WHERE job_id=$jobId AND connection_id=$connection
                  AND lower(json_extract(plan_json,'$.planId'))=lower($planId)
                  AND lower(json_extract(plan_json,'$.planFingerprint'))=lower($fingerprint)
                  AND apply_idempotency_key=$key
                  AND apply_dispatch_token=$dispatch AND apply_dispatch_count>1
                  AND apply_state='starting' AND apply_outcome_known=0
                  AND apply_operation_id IS NULL AND apply_result_json IS NULL;
                """;
            uncertain.Parameters.AddWithValue(
                "$uncertain",
                "A prior dispatch may already have reached Content Central. Continue this exact saved setup to reconcile it safely.");
            uncertain.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
            uncertain.Parameters.AddWithValue("$jobId", jobId);
            uncertain.Parameters.AddWithValue("$connection", connectionId);
            uncertain.Parameters.AddWithValue("$planId", planId);
            uncertain.Parameters.AddWithValue("$fingerprint", planFingerprint);
            uncertain.Parameters.AddWithValue("$key", idempotencyKey);
            uncertain.Parameters.AddWithValue("$dispatch", dispatchToken);
            if (uncertain.ExecuteNonQuery() == 1)
            {
                transaction.Commit();
                return false;
            }
        }
        // Neither update matched, for example because the token was already cleared or the state
        // moved on. Nothing has been written, so the commit below changes nothing; a row that
        // still matches by identity and key gives false, and anything else throws.
        using var match = _connection.CreateCommand();
        match.Transaction = transaction;
        match.CommandText = """
            SELECT COUNT(*) FROM content_central_pending_proposals
            WHERE job_id=$jobId AND connection_id=$connection
              AND lower(json_extract(plan_json,'$.planId'))=lower($planId)
              AND lower(json_extract(plan_json,'$.planFingerprint'))=lower($fingerprint)
              AND apply_idempotency_key=$key;
            """;
        match.Parameters.AddWithValue("$jobId", jobId);
        match.Parameters.AddWithValue("$connection", connectionId);
        match.Parameters.AddWithValue("$planId", planId);
        match.Parameters.AddWithValue("$fingerprint", planFingerprint);
        match.Parameters.AddWithValue("$key", idempotencyKey);
        // Exactly one matching row counts as a match, so zero rows leads to the exception below.
        var matches = Convert.ToInt32(match.ExecuteScalar(), CultureInfo.InvariantCulture) == 1;
        transaction.Commit();
        if (!matches)
        {
            throw new InvalidDataException(
                "The rejected Content Central Apply no longer matches its exact acceptance journal.");
        }
        return false;
    }

    /// <summary>
    /// Two results are equal when their catalog ids are the same GUID, their revisions are
    /// ordinally equal, and both binding maps hold the same GUID pairs. A missing binding map on
    /// either side returns false, while JSON that deserializes to null throws, with a message
    /// naming which side was unreadable.
    /// </summary>
    private bool ProvisioningResultsEqual(string firstJson, string secondJson)
    {
        // If either side does not parse, the answer is false, so two identical catalog ids that
        // are not GUIDs still compare unequal.
        bool SameGuid(string left, string right) =>
            Guid.TryParse(left, out var leftGuid) &&
            Guid.TryParse(right, out var rightGuid) && leftGuid == rightGuid;
        var first = JsonSerializer.Deserialize<ContentCentralProvisioningResult>(
                firstJson, _json)
            ?? throw new InvalidDataException(
                "The saved Content Central setup result is unreadable.");
        var second = JsonSerializer.Deserialize<ContentCentralProvisioningResult>(
                secondJson, _json)
            ?? throw new InvalidDataException(
                "Content Central returned an unreadable setup result.");
        if (!SameGuid(first.CatalogId, second.CatalogId) ||
            !string.Equals(first.SchemaRevision, second.SchemaRevision, StringComparison.Ordinal) ||
            !string.Equals(first.FilingRevision, second.FilingRevision, StringComparison.Ordinal) ||
            first.Bindings is null || second.Bindings is null ||
            first.Bindings.Count != second.Bindings.Count)
        {
            return false;
        }
        // Entries that do not parse are dropped here, and the count check below then returns
        // false. If two keys parse to the same GUID, for example the same id in upper and lower
        // case, ToDictionary throws ArgumentException.
        var secondBindings = second.Bindings
            .Where(pair => Guid.TryParse(pair.Key, out _) &&
                           Guid.TryParse(pair.Value, out _))
            .ToDictionary(pair => Guid.Parse(pair.Key), pair => Guid.Parse(pair.Value));
        // Because the counts are already equal and every first pair must find its own GUID key
        // with an equal value, a first map {A→B} and a second {a→b} in lower case compare equal,
        // while {A→B} against {A→C} does not.
        return secondBindings.Count == second.Bindings.Count &&
            first.Bindings.All(pair =>
                Guid.TryParse(pair.Key, out var definitionId) &&
                Guid.TryParse(pair.Value, out var collectionId) &&
                secondBindings.TryGetValue(definitionId, out var mappedCollectionId) &&
                mappedCollectionId == collectionId);
    }
}
