/*
 * Stores and changes Content Central proposal, apply-proof and destination-binding rows in SQLite
 * through the shared _connection. Deleting a reviewed proposal, expiring unapplied proposals and
 * refreshing a binding observation each run as one transaction, so history, intent and pending
 * rows change together or not at all. The reviewed-proposal statements share one identity filter
 * bound by BindReviewedPendingProposal, so the select, archive and delete steps all target the
 * same row. Binding writes are checked against an observation token's binding id, revision and
 * connection identity, and each write bumps binding_revision, so a token read before the change no
 * longer matches.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Deletes a pending proposal only if it still matches every reviewed field. Returns true when
    /// the row is deleted. Returns false when nothing matched and the job has no pending rows at
    /// all. Throws when some other pending row exists for the job. Applies whose outcome is known
    /// are copied into history before the delete. When the row carried a proposal intent, that
    /// intent is recorded as canceled and removed from the active intents.
    /// </summary>
    public bool DeletePendingContentCentralProposal(
        PendingContentCentralProposalDecision expected)
    {
        // Identity checks: job and connection ids must be non-blank and at most 100 characters,
        // and the plan id must parse as a GUID. The fingerprint must be 64 hex characters, which
        // is SHA-256's 32 bytes times two. The apply key and apply state must be both null or both
        // set, and an operation id is allowed only alongside a key.
        if (string.IsNullOrWhiteSpace(expected.JobId) ||
            expected.JobId.Length > 100 ||
            string.IsNullOrWhiteSpace(expected.ConnectionId) ||
            expected.ConnectionId.Length > 100 ||
            !Guid.TryParse(expected.PlanId, out Guid _) ||
            string.IsNullOrWhiteSpace(expected.PlanFingerprint) ||
            expected.PlanFingerprint.Length != SHA256.HashSizeInBytes * 2 ||
            !expected.PlanFingerprint.All(char.IsAsciiHexDigit) ||
            ((expected.ApplyIdempotencyKey == null) !=
             (expected.ApplyState == null)) ||
            (expected.ApplyIdempotencyKey == null &&
             expected.ApplyOperationId != null))
        {
            throw new InvalidDataException(
                "The reviewed Content Central proposal identity is invalid.");
        }

        // A present key must be 1 to 160 characters, each an ASCII letter, digit, '-', '.' or '_'.
        // For example, "run-1.a_b" passes and "run 1" fails on the space.
        string? key = expected.ApplyIdempotencyKey;
        if (key != null && (key.Length is < 1 or > 160 ||
            key.Any(character => !(char.IsAsciiLetterOrDigit(character) ||
                character is '-' or '.' or '_'))))
        {
            throw new InvalidDataException(
                "The reviewed Content Central proposal identity is invalid.");
        }
        // A present state must be one of these five values, so the SQL comparisons below only ever
        // see a known state.
        if (expected.ApplyState != null &&
            expected.ApplyState is not ("starting" or "running"
                or "needs-attention" or "completed" or
                "reconciliation-needed"))
        {
            throw new InvalidDataException(
                "The reviewed Content Central proposal identity is invalid.");
        }
        // A present operation id must parse as a GUID.
        if (expected.ApplyOperationId != null &&
            !Guid.TryParse(expected.ApplyOperationId, out Guid _))
        {
            throw new InvalidDataException(
                "The reviewed Content Central proposal identity is invalid.");
        }

        using Guard guard = Enter(nameof(DeletePendingContentCentralProposal));
        // All later steps share this transaction. If the archive check throws, the transaction is
        // disposed without a commit and nothing is written.
        using var transaction = _connection.BeginTransaction();
        string? intent;
        // The intent id is read before the delete because it cannot be read once the row is gone.
        // `IS` makes a null parameter match only a NULL column, so a reviewed proposal with no key
        // matches only a row with no key. Plan id and fingerprint are compared case-insensitively.
        using (var select = _connection.CreateCommand())
        {
            select.Transaction = transaction;
            select.CommandText = """
                SELECT proposal_intent_id FROM content_central_pending_proposals
                WHERE job_id=$jobId AND connection_id=$connection
                  AND lower(json_extract(plan_json,'$.planId'))=lower($planId)
                  AND lower(json_extract(plan_json,'$.planFingerprint'))=lower($fingerprint)
                  AND apply_idempotency_key IS $key
                  AND apply_state IS $state
                  AND apply_operation_id IS $operation;
                """;
            BindReviewedPendingProposal(select, expected);
            // ExecuteScalar returns null when no row matches, and a NULL column comes back as
            // DBNull. Both end up as null through `as string`.
            intent = select.ExecuteScalar() as string;
        }
        // Archives the row only when the apply outcome is known: needs-attention with a known
        // outcome, or reconciliation-needed with the reconciliation-failed code and a stored
        // result. Each history row gets a fresh 32-hex-character random id. accepted_at falls back
        // to updated_at when the apply was never accepted, and resolution records which dismissal
        // case applied.
        using (var preserve = _connection.CreateCommand())
        {
            preserve.Transaction = transaction;
            preserve.CommandText = """
                INSERT INTO content_central_provisioning_history(
                    history_id,job_id,connection_id,plan_json,source_provisioning_request_json,
                    source_destination_binding_json,
                    source_filing_plan_json,
                    source_job_fingerprint,apply_operation_id,apply_state,
                    apply_idempotency_key,apply_outcome_known,apply_error_code,apply_error_message,
                    apply_accepted_at,apply_result_json,accepted_at,archived_at,resolution)
                SELECT lower(hex(randomblob(16))),job_id,connection_id,plan_json,
                    source_provisioning_request_json,source_destination_binding_json,
                    source_filing_plan_json,
                    source_job_fingerprint,apply_operation_id,
                    COALESCE(apply_state,'needs-attention'),apply_idempotency_key,apply_outcome_known,
                    apply_error_code,apply_error_message,apply_accepted_at,apply_result_json,
                    COALESCE(apply_accepted_at,updated_at),$now,
                    CASE WHEN apply_state='reconciliation-needed'
                         THEN 'dismissed-completed-reconciliation'
                         ELSE 'dismissed-known-outcome' END
                FROM content_central_pending_proposals
                WHERE job_id=$jobId AND connection_id=$connection
                  AND lower(json_extract(plan_json,'$.planId'))=lower($planId)
                  AND lower(json_extract(plan_json,'$.planFingerprint'))=lower($fingerprint)
                  AND apply_idempotency_key IS $key
                  AND apply_state IS $state
                  AND apply_operation_id IS $operation
                  AND apply_idempotency_key IS NOT NULL
                  AND ((apply_state='needs-attention' AND apply_outcome_known=1)
                    OR (apply_state='reconciliation-needed' AND apply_outcome_known=1
                        AND apply_error_code='zaldaren-reconciliation-failed'
                        AND apply_result_json IS NOT NULL));
                """;
            BindReviewedPendingProposal(preserve, expected);
            preserve.Parameters.AddWithValue(
                "$now", DateTimeOffset.UtcNow.ToString("O"));
            int preserved = preserve.ExecuteNonQuery();
            // This computes whether the reviewed values could satisfy the archive filter; `is`
            // binds to both state strings. For example, key "k1" with state "needs-attention"
            // expects exactly one archived row. State "running" expects none. Any other count
            // means the row changed between review and now.
            bool expectedMatch = expected.ApplyIdempotencyKey != null &&
                expected.ApplyState is "needs-attention" or
                    "reconciliation-needed";
            if (preserved != (expectedMatch ? 1 : 0))
            {
                throw new InvalidDataException(
                    "The Content Central proposal changed before its audit history was preserved. Reopen and review the current proposal.");
            }
        }
        // Deletes the row only when it was never applied (no key) or is in one of the
        // known-outcome states that were just archived. Rows that are starting, running or
        // completed are left in place.
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            DELETE FROM content_central_pending_proposals
            WHERE job_id=$jobId AND connection_id=$connection
              AND lower(json_extract(plan_json,'$.planId'))=lower($planId)
              AND lower(json_extract(plan_json,'$.planFingerprint'))=lower($fingerprint)
              AND apply_idempotency_key IS $key
              AND apply_state IS $state
              AND apply_operation_id IS $operation
              AND (apply_idempotency_key IS NULL
                OR (apply_state='needs-attention' AND apply_outcome_known=1)
                OR (apply_state='reconciliation-needed' AND apply_outcome_known=1
                    AND apply_error_code='zaldaren-reconciliation-failed'
                    AND apply_result_json IS NOT NULL));
            """;
        BindReviewedPendingProposal(command, expected);
        // Nothing was deleted, so this checks whether any pending row still exists for the job on
        // any connection. If one exists, it differs from the reviewed one and the method throws.
        // If none exists, the proposal is already gone and the method returns false.
        if (command.ExecuteNonQuery() == 0)
        {
            using var verify = _connection.CreateCommand();
            verify.Transaction = transaction;
            verify.CommandText = "SELECT COUNT(*) FROM content_central_pending_proposals WHERE job_id=$jobId;";
            verify.Parameters.AddWithValue("$jobId", expected.JobId);
            var changed = Convert.ToInt32(
                verify.ExecuteScalar(), CultureInfo.InvariantCulture) != 0;
            transaction.Commit();
            if (changed)
            {
                throw new InvalidDataException(
                    "The Content Central proposal changed after it was reviewed. Reopen and review the current proposal.");
            }
            return false;
        }
        // Records the intent as canceled (INSERT OR IGNORE skips a row that violates a constraint)
        // and then drops it from the active intents. Both steps use the same transaction as the
        // delete.
        if (intent != null)
        {
            using (var cancel = _connection.CreateCommand())
            {
                cancel.Transaction = transaction;
                cancel.CommandText = """
                    INSERT OR IGNORE INTO content_central_canceled_proposal_intents(
                        intent_id,job_id,connection_id,canceled_at)
                    VALUES($intent,$jobId,$connection,$now);
                    """;
                cancel.Parameters.AddWithValue("$intent", intent);
                cancel.Parameters.AddWithValue("$jobId", expected.JobId);
                cancel.Parameters.AddWithValue(
                    "$connection", expected.ConnectionId);
                cancel.Parameters.AddWithValue(
                    "$now", DateTimeOffset.UtcNow.ToString("O"));
                cancel.ExecuteNonQuery();
            }
            using var forget = _connection.CreateCommand();
            forget.Transaction = transaction;
            forget.CommandText = """
                DELETE FROM content_central_proposal_intents
                WHERE job_id=$jobId AND connection_id=$connection
                  AND lower(intent_id)=lower($intent);
                """;
            forget.Parameters.AddWithValue("$jobId", expected.JobId);
            forget.Parameters.AddWithValue("$connection", expected.ConnectionId);
            forget.Parameters.AddWithValue("$intent", intent);
            forget.ExecuteNonQuery();
        }
        transaction.Commit();
        return true;
    }

    /// <summary>
    /// Returns the source filing plan and source job fingerprint of the job's pending proposal, or
    /// null when GetPendingContentCentralProposal finds none.
    /// </summary>
    public ContentCentralProposalProof? GetPendingContentCentralProposalProof(
        string jobId)
    {
        var pending = GetPendingContentCentralProposal(jobId);
        return pending == null
            ? null
            : new ContentCentralProposalProof(
                pending.SourceFilingPlan,
                pending.SourceJobFingerprint);
    }

    /// <summary>
    /// Returns proof that a specific apply completed and that its committed binding and settings
    /// are still current. Returns null when no such history row exists or when the row belongs to
    /// another plan. Throws on malformed input or stored data.
    /// </summary>
    public ContentCentralApplyCommitProof? GetCompletedContentCentralApplyProof(
        string jobId,
        string connectionId,
        string planId,
        string planFingerprint,
        string idempotencyKey)
    {
        // Unlike the reviewed-proposal checks, the empty GUID is rejected here. The key rules
        // match the reviewed ones: non-blank, at most 160 characters, limited to letters, digits,
        // '-', '.' and '_'.
        if (!Guid.TryParse(planId, out Guid requestedPlan) ||
            requestedPlan == Guid.Empty ||
            string.IsNullOrWhiteSpace(planFingerprint) ||
            planFingerprint.Length != 64 ||
            !planFingerprint.All(char.IsAsciiHexDigit) ||
            string.IsNullOrWhiteSpace(idempotencyKey) ||
            idempotencyKey.Length > 160 ||
            idempotencyKey.Any(character =>
                !(char.IsAsciiLetterOrDigit(character) ||
                    character is '-' or '.' or '_')))
        {
            throw new InvalidDataException(
                "The completed Content Central setup proof request is invalid.");
        }

        using Guard guard = Enter(nameof(GetCompletedContentCentralApplyProof));
        using var command = _connection.CreateCommand();
        // The joins require the binding and export settings that this apply committed to still be
        // in force. The binding must be connected on the same connection, its id and revision must
        // equal the committed values, and the settings revision must match. Once
        // SetJobDestinationBindingStatus bumps the revision, for example from 4 to 5, a history
        // row committed at 4 no longer joins and the method returns null.
        command.CommandText = """
            SELECT history.apply_operation_id,binding.binding_id,binding.binding_revision,
                   binding.remote_catalog_id,history.plan_json,history.apply_result_json
            FROM content_central_provisioning_history history
            JOIN job_destination_bindings binding ON binding.job_id=history.job_id
              AND binding.destination_kind='content-central'
              AND binding.connection_id=history.connection_id
              AND binding.status='connected'
              AND binding.binding_id=history.committed_binding_id
              AND binding.binding_revision=history.committed_binding_revision
            JOIN job_export_settings settings ON settings.job_id=history.job_id
              AND settings.destination_kind='content-central'
              AND settings.destination_binding_id=binding.binding_id
              AND settings.settings_revision=history.committed_settings_revision
            WHERE history.job_id=$jobId AND history.connection_id=$connection
              AND history.apply_idempotency_key=$key
              AND history.apply_state='completed' AND history.apply_outcome_known=1
              AND history.apply_result_json IS NOT NULL AND history.resolution='completed';
            """;
        command.Parameters.AddWithValue("$jobId", jobId);
        command.Parameters.AddWithValue("$connection", connectionId);
        command.Parameters.AddWithValue("$key", idempotencyKey);
        using var reader = command.ExecuteReader();
        // No completed, resolved history row for this key yields null rather than an error.
        if (!reader.Read())
        {
            return null;
        }

        // Column indexes follow the SELECT order: operation, binding id, binding revision,
        // catalog, plan JSON, result JSON.
        string operationId = reader.GetString(0);
        string bindingId = reader.GetString(1);
        int bindingRevision = reader.GetInt32(2);
        string catalogId = reader.GetString(3);
        ContentCentralProvisioningPlan plan;
        ContentCentralProvisioningResult result;
        try
        {
            // A JSON literal null deserializes to null. It is turned into a JsonException so it is
            // reported like any other unreadable proof.
            plan = JsonSerializer.Deserialize<ContentCentralProvisioningPlan>(
                reader.GetString(4), _json) ?? throw new JsonException();
            result = JsonSerializer.Deserialize<ContentCentralProvisioningResult>(
                reader.GetString(5), _json) ?? throw new JsonException();
        }
        catch (JsonException error)
        {
            throw new InvalidDataException(
                "The completed Content Central setup proof is unreadable.", error);
        }
        // A second row for the same key makes the proof ambiguous. Operation, catalog and plan ids
        // must be non-empty GUIDs, and the catalog in the apply result must equal the binding's
        // committed catalog.
        if (reader.Read() || !Guid.TryParse(operationId, out Guid operation) ||
            operation == Guid.Empty || !Guid.TryParse(
                catalogId, out Guid committedCatalog) ||
            committedCatalog == Guid.Empty ||
            !Guid.TryParse(plan.PlanId, out Guid committedPlan) ||
            committedPlan == Guid.Empty ||
            !Guid.TryParse(result.CatalogId, out Guid resultCatalog) ||
            resultCatalog != committedCatalog)
        {
            throw new InvalidDataException(
                "The completed Content Central setup proof is ambiguous or malformed.");
        }
        // A well-formed row for a different plan or fingerprint is not this request's apply, so
        // the method returns null instead of throwing. The fingerprint is compared ignoring case.
        if (committedPlan != requestedPlan ||
            !string.Equals(plan.PlanFingerprint, planFingerprint,
                StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        // Ids are normalised to lowercase hyphenated GUID text and the fingerprint to lowercase.
        // For example, "ABCDEF…" becomes "abcdef…" and the plan GUID comes out as
        // xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx.
        return new ContentCentralApplyCommitProof(
            jobId,
            connectionId,
            committedPlan.ToString("D"),
            planFingerprint.ToLowerInvariant(),
            idempotencyKey,
            operation.ToString("D"),
            bindingId,
            bindingRevision,
            committedCatalog.ToString("D"));
    }

    /// <summary>
    /// Binds the seven parameters that the select, archive and delete statements share. Null key,
    /// state and operation become DBNull so that `IS $param` compares against SQL NULL. Callers add
    /// any extra parameters, such as $now, afterwards.
    /// </summary>
    private static void BindReviewedPendingProposal(
        SqliteCommand command,
        PendingContentCentralProposalDecision expected)
    {
        command.Parameters.AddWithValue("$jobId", expected.JobId);
        command.Parameters.AddWithValue("$connection", expected.ConnectionId);
        command.Parameters.AddWithValue("$planId", expected.PlanId);
        command.Parameters.AddWithValue("$fingerprint", expected.PlanFingerprint);
        command.Parameters.AddWithValue(
            "$key", (object?)expected.ApplyIdempotencyKey ?? DBNull.Value);
        command.Parameters.AddWithValue(
            "$state", (object?)expected.ApplyState ?? DBNull.Value);
        command.Parameters.AddWithValue(
            "$operation", (object?)expected.ApplyOperationId ?? DBNull.Value);
    }

    /// <summary>
    /// Expires proposals that were never applied (key is NULL) and whose expires_at is at or before
    /// now. Their intents are canceled and released first, because both of those statements locate
    /// intents through the pending rows that the final delete removes.
    /// </summary>
    private void DeleteExpiredPendingContentCentralProposal(
        string jobId)
    {
        using Guard guard =
            Enter(nameof(DeleteExpiredPendingContentCentralProposal));
        using var transaction = _connection.BeginTransaction();
        // One timestamp is shared by all three statements, so they use the same cutoff. expires_at
        // is compared as text against this round-trip UTC string.
        string now = DateTimeOffset.UtcNow.ToString("O");
        using (var cancel = _connection.CreateCommand())
        {
            cancel.Transaction = transaction;
            // Pending rows without an intent id are skipped. An intent that is already recorded as
            // canceled is ignored rather than failing the transaction.
            cancel.CommandText = """
                INSERT OR IGNORE INTO content_central_canceled_proposal_intents(
                    intent_id,job_id,connection_id,canceled_at)
                SELECT proposal_intent_id,job_id,connection_id,$now
                FROM content_central_pending_proposals
                WHERE job_id=$jobId AND apply_idempotency_key IS NULL
                  AND expires_at <= $now AND proposal_intent_id IS NOT NULL;
                """;
            cancel.Parameters.AddWithValue("$jobId", jobId);
            cancel.Parameters.AddWithValue("$now", now);
            cancel.ExecuteNonQuery();
        }
        using (var release = _connection.CreateCommand())
        {
            release.Transaction = transaction;
            // Removes the active intents belonging to the expiring rows, matching intent ids
            // case-insensitively.
            release.CommandText = """
                DELETE FROM content_central_proposal_intents
                WHERE job_id=$jobId AND EXISTS(
                    SELECT 1 FROM content_central_pending_proposals pending
                    WHERE pending.job_id=$jobId
                      AND pending.apply_idempotency_key IS NULL
                      AND pending.expires_at <= $now
                      AND lower(pending.proposal_intent_id)=
                          lower(content_central_proposal_intents.intent_id));
                """;
            release.Parameters.AddWithValue("$jobId", jobId);
            release.Parameters.AddWithValue("$now", now);
            release.ExecuteNonQuery();
        }
        using var expire = _connection.CreateCommand();
        expire.Transaction = transaction;
        expire.CommandText = """
            DELETE FROM content_central_pending_proposals
            WHERE job_id=$jobId AND apply_idempotency_key IS NULL AND expires_at <= $now;
            """;
        expire.Parameters.AddWithValue("$jobId", jobId);
        expire.Parameters.AddWithValue("$now", now);
        expire.ExecuteNonQuery();
        transaction.Commit();
    }

    /// <summary>
    /// A null failureCode records success: last_success_at is set to now and the failure columns
    /// become NULL, with any description ignored. A failure code sets last_success_at to NULL and
    /// stores the code and description. The update applies only while the connection still has the
    /// expected credential reference. The method returns true only when exactly one row changed, so
    /// a missing connection or a changed credential gives false.
    /// </summary>
    public bool RecordDestinationConnectionHealth(
        string connectionId,
        string expectedCredentialReference,
        string? failureCode,
        ContentCentralFailureDescription? failure = null)
    {
        // The credential reference is part of the WHERE clause, so a blank one is rejected before
        // the database is touched.
        if (string.IsNullOrWhiteSpace(expectedCredentialReference))
        {
            throw new ArgumentException(
                "The observed credential reference is required.",
                nameof(expectedCredentialReference));
        }

        using Guard guard = Enter(nameof(RecordDestinationConnectionHealth));
        using var command = _connection.CreateCommand();
        command.CommandText = """
            UPDATE destination_connections
            SET last_success_at=$success,last_failure_code=$failure,
                last_failure_category=$failureCategory,last_failure_message=$failureMessage,
                last_failure_detail=$failureDetail,updated_at=$now
            WHERE connection_id=$id AND credential_reference=$credential;
            """;
        string now = DateTimeOffset.UtcNow.ToString("O");
        command.Parameters.AddWithValue(
            "$success", failureCode == null ? now : DBNull.Value);
        command.Parameters.AddWithValue(
            "$failure", (object?)failureCode ?? DBNull.Value);
        ContentCentralFailureDescription? description = failureCode == null
            ? null
            : failure;
        AddConnectionFailureParameters(
            command, description?.Category, description?.Message, description?.Detail);
        command.Parameters.AddWithValue("$now", now);
        command.Parameters.AddWithValue("$id", connectionId);
        command.Parameters.AddWithValue("$credential", expectedCredentialReference);
        return command.ExecuteNonQuery() == 1;
    }

    /// <summary>
    /// Binds the three failure text fields through TrimmedOrDbNull with these limits: 32 for
    /// category, 600 for message and 400 for detail.
    /// </summary>
    private static void AddConnectionFailureParameters(
        SqliteCommand command,
        string? category,
        string? message,
        string? detail)
    {
        command.Parameters.AddWithValue(
            "$failureCategory",
            TrimmedOrDbNull(category!, 32));
        command.Parameters.AddWithValue(
            "$failureMessage",
            TrimmedOrDbNull(message!, 600));
        command.Parameters.AddWithValue(
            "$failureDetail",
            TrimmedOrDbNull(detail!, 400));
    }

    /// <summary>
    /// Sets the status of whatever binding the job has, with no token check. The revision is still
    /// bumped, so observation tokens and apply proofs tied to the old revision stop matching.
    /// </summary>
    public void SetJobDestinationBindingStatus(string jobId, string status)
    {
        using Guard guard = Enter(nameof(SetJobDestinationBindingStatus));
        using var command = _connection.CreateCommand();
        command.CommandText = """
            UPDATE job_destination_bindings
            SET status=$status,binding_revision=binding_revision+1,updated_at=$now
            WHERE job_id=$jobId;
            """;
        command.Parameters.AddWithValue("$status", status);
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("$jobId", jobId);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Changes the status only when the binding and its connection still match the token. The
    /// binding must have the same id, revision, kind, connection, catalog and server instance. The
    /// connection must have the same server instance and credential, and its remote connection id
    /// must be both-NULL or equal ignoring case. The explicit NULL branch exists because
    /// lower(NULL)=lower(NULL) is not true in SQL. Returns true only when one row changed.
    /// </summary>
    public bool TrySetJobDestinationBindingStatus(
        ContentCentralBindingObservationToken expected,
        string status)
    {
        using Guard guard = Enter(nameof(TrySetJobDestinationBindingStatus));
        using var command = _connection.CreateCommand();
        command.CommandText = """
            UPDATE job_destination_bindings
            SET status=$status,binding_revision=binding_revision+1,updated_at=$now
            WHERE job_id=$jobId AND binding_id=$bindingId
              AND binding_revision=$bindingRevision
              AND destination_kind='content-central'
              AND connection_id=$connectionId
              AND lower(remote_catalog_id)=lower($catalogId)
              AND lower(server_instance_id)=lower($serverInstanceId)
              AND EXISTS (
                  SELECT 1 FROM destination_connections connection
                  WHERE connection.connection_id=$connectionId
                    AND lower(connection.server_instance_id)=lower($serverInstanceId)
                    AND connection.credential_reference=$credentialReference
                    AND (($remoteConnectionId IS NULL AND connection.remote_connection_id IS NULL)
                         OR lower(connection.remote_connection_id)=lower($remoteConnectionId)));
            """;
        command.Parameters.AddWithValue("$status", status);
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        AddContentCentralBindingObservationParameters(command, expected);
        return command.ExecuteNonQuery() == 1;
    }

    public JobDestinationBinding? TryRefreshJobDestinationObservation(
        ContentCentralBindingObservationToken expected,
        ContentCentralCatalogDefinition catalog,
        string status,
        IReadOnlyDictionary<string, string>? blockedTypes = null)
    {
        // A missing map becomes an empty ordinal dictionary, so the hold-reason lookups below
        // receive a non-null map.
        blockedTypes ??= new Dictionary<string, string>(StringComparer.Ordinal);
        // The catalog identity is checked before any database work. For example, a token for
        // catalog A with a returned catalog B throws rather than writing B's name over A's
        // binding.
        if (!catalog.Catalog.Id.Equals(expected.CatalogId,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                "Content Central returned a different catalog identity.");
        }

        using Guard guard = Enter(nameof(TryRefreshJobDestinationObservation));
        using var transaction = _connection.BeginTransaction();
        var observed = ReadJobDestinationBinding(transaction, expected.JobId);
        var connection = ReadDestinationConnection(
            transaction, expected.ConnectionId);
        // The token is checked in code against the binding and connection read inside the
        // transaction. A mismatch rolls back and returns null.
        if (!MatchesContentCentralBindingObservationToken(
                observed, connection, expected))
        {
            transaction.Rollback();
            return null;
        }
        // Returning the stored binding unchanged keeps its revision, so the caller's token and any
        // apply proof at that revision remain valid.
        if (MatchesContentCentralCatalogObservation(
                observed, catalog, status, blockedTypes))
        {
            // Every field already matches; do not restamp the revision.
            transaction.Commit();
            return observed;
        }

        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        // Repeats the token conditions in SQL, so the update applies only to the row that was just
        // checked.
        command.CommandText = """
            UPDATE job_destination_bindings
            SET remote_catalog_name_snapshot=$catalogName,
                remote_delivery_schema_revision=$schema,
                remote_filing_revision_observed=$filing,status=$status,
                binding_revision=binding_revision+1,updated_at=$now
            WHERE job_id=$jobId AND binding_id=$bindingId
              AND binding_revision=$bindingRevision
              AND destination_kind='content-central'
              AND connection_id=$connectionId
              AND lower(remote_catalog_id)=lower($catalogId)
              AND lower(server_instance_id)=lower($serverInstanceId)
              AND EXISTS (
                  SELECT 1 FROM destination_connections connection
                  WHERE connection.connection_id=$connectionId
                    AND lower(connection.server_instance_id)=lower($serverInstanceId)
                    AND connection.credential_reference=$credentialReference
                    AND (($remoteConnectionId IS NULL AND connection.remote_connection_id IS NULL)
                         OR lower(connection.remote_connection_id)=lower($remoteConnectionId)));
            """;
        command.Parameters.AddWithValue("$catalogName", catalog.Catalog.Name);
        command.Parameters.AddWithValue(
            "$schema", catalog.Catalog.SchemaRevision);
        command.Parameters.AddWithValue(
            "$filing", catalog.Catalog.FilingRevision);
        command.Parameters.AddWithValue("$status", status);
        command.Parameters.AddWithValue(
            "$now", DateTimeOffset.UtcNow.ToString("O"));
        AddContentCentralBindingObservationParameters(command, expected);
        // If no row was updated, the binding changed, so the method rolls back and returns null.
        if (command.ExecuteNonQuery() != 1)
        {
            transaction.Rollback();
            return null;
        }

        // Refreshes the name snapshot for each remote type, matching remote ids
        // case-insensitively. Only rows whose snapshot differs are written, and catalog types with
        // no binding row change nothing.
        foreach (var type in catalog.DocumentTypes)
        {
            using var update = _connection.CreateCommand();
            update.Transaction = transaction;
            update.CommandText = """
                UPDATE job_destination_type_bindings SET remote_name_snapshot=$name
                WHERE binding_id=$bindingId
                  AND lower(remote_document_type_id)=lower($remoteId)
                  AND remote_name_snapshot<>$name;
                """;
            update.Parameters.AddWithValue("$name", type.Name);
            update.Parameters.AddWithValue("$bindingId", expected.BindingId);
            update.Parameters.AddWithValue("$remoteId", type.Id);
            update.ExecuteNonQuery();
        }
        // Sets hold_reason for each local type of the binding as it was before this update. A null
        // reason is stored as NULL, so holds from an earlier observation are replaced. These
        // type-row writes do not change binding_revision.
        foreach (var type in observed.DocumentTypes)
        {
            using var hold = _connection.CreateCommand();
            hold.Transaction = transaction;
            hold.CommandText = """
                UPDATE job_destination_type_bindings SET hold_reason=$reason
                WHERE binding_id=$bindingId AND local_document_type_id=$localId;
                """;
            hold.Parameters.AddWithValue(
                "$reason",
                (object?)HoldReasonFor(blockedTypes, type.LocalDocumentTypeId) ??
                    DBNull.Value);
            hold.Parameters.AddWithValue("$bindingId", expected.BindingId);
            hold.Parameters.AddWithValue(
                "$localId", type.LocalDocumentTypeId);
            hold.ExecuteNonQuery();
        }
        // Rereads the binding to confirm that exactly one revision step happened. For example,
        // expected revision 7 must now read as 8. Otherwise the method throws and the uncommitted
        // transaction is rolled back when it is disposed.
        var committed = ReadJobDestinationBinding(transaction, expected.JobId);
        if (committed == null ||
            !committed.BindingId.Equals(
                expected.BindingId, StringComparison.Ordinal) ||
            committed.BindingRevision != expected.BindingRevision + 1)
        {
            throw new InvalidOperationException(
                "The Content Central destination observation was not saved atomically.");
        }
        transaction.Commit();
        return committed;
    }

    /// <summary>
    /// Checks in code the same conditions the SQL guard applies. Job, binding and connection ids
    /// and the credential are compared exactly. Catalog, server instance and remote connection ids
    /// are compared ignoring case. Two null remote connection ids count as equal.
    /// </summary>
    private static bool MatchesContentCentralBindingObservationToken(
        JobDestinationBinding? binding,
        DestinationConnection? connection,
        ContentCentralBindingObservationToken expected)
    {
        return binding != null && connection != null &&
            binding.JobId.Equals(expected.JobId, StringComparison.Ordinal) &&
            binding.BindingId.Equals(
                expected.BindingId, StringComparison.Ordinal) &&
            binding.BindingRevision == expected.BindingRevision &&
            binding.DestinationKind == "content-central" &&
            string.Equals(binding.ConnectionId, expected.ConnectionId,
                StringComparison.Ordinal) &&
            string.Equals(binding.RemoteCatalogId, expected.CatalogId,
                StringComparison.OrdinalIgnoreCase) &&
            string.Equals(binding.ServerInstanceId, expected.ServerInstanceId,
                StringComparison.OrdinalIgnoreCase) &&
            connection.ConnectionId.Equals(
                expected.ConnectionId, StringComparison.Ordinal) &&
            connection.CredentialReference.Equals(
                expected.CredentialReference, StringComparison.Ordinal) &&
            connection.ServerInstanceId.Equals(expected.ServerInstanceId,
                StringComparison.OrdinalIgnoreCase) &&
            string.Equals(connection.RemoteConnectionId,
                expected.RemoteConnectionId, StringComparison.OrdinalIgnoreCase);
    }
}
