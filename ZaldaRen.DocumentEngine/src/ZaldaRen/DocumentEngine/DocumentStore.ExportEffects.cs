/*
 * Keeps a durable SQLite journal of export side effects, mainly the export_effects row with
 * effect_kind 'contentCentralDelivery', together with its document_exports and export_attempts
 * rows, and an in-memory table of automatic export holds per job. Every state change is a single
 * UPDATE whose WHERE clause restates the states, identities, fingerprint and receipt it expects.
 * The number of affected rows is the answer: the Try methods return it as a bool, and the other
 * methods throw when it is not 1. A reserve is pinned from 'pending' to 'running' with a request
 * fingerprint, and each later side effect asks the store again whether the row still matches.
 * Cancellation, uncertainty and terminal no-commit outcomes move the row away from 'running', and
 * a verified receipt can only be replaced by compare-and-swap. Hold metadata recorded against a
 * settings revision is attached to job settings only while that revision is still current.
 */
using System.IO;
using System.Collections.Concurrent;
using Microsoft.Data.Sqlite;
using Microsoft.Win32.SafeHandles;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Content Central reconciliation has finalized its own exact no-commit
    /// outcome. A stale generic Preview fence cannot prove that this exact
    /// operation and request body commit later; never overwrite such a fence.
    /// </summary>
    public void CompleteContentCentralNoCommitOutcome(
        string exportId, string effectState, string operationId,
        string requestFingerprint, string failureCode, string failureMessage)
    {
        // Any state other than 'canceled' or 'failed' is rejected before the store is entered or a
        // transaction opened, so a bad argument writes nothing.
        if (effectState is not ("canceled" or "failed"))
            throw new ArgumentOutOfRangeException(nameof(effectState),
                "Only a proved canceled or failed Content Central operation can be finalized here.");
        // The Guid is only a format check; the SQL below binds the raw operationId string, so the
        // stored operation_id must match it as stored text.
        if (!Guid.TryParse(operationId, out var operation) || operation == Guid.Empty)
            throw new InvalidDataException("A terminal Content Central outcome requires its exact operation identity.");

        using var _ = Enter(nameof(CompleteContentCentralNoCommitOutcome));
        // All three updates share this transaction. If a row-count check throws, the transaction
        // is disposed without Commit and Microsoft.Data.Sqlite rolls it back, so the export row
        // never changes without its effect row.
        using var transaction = _connection.BeginTransaction();
        // One round-trip ("O") UTC timestamp is reused by every statement so the export, effect
        // and attempt rows carry the same updated/completed time.
        var now = DateTimeOffset.UtcNow.ToString("O");

        using (var export = _connection.CreateCommand())
        {
            export.Transaction = transaction;
            // 'failed' is not in the excluded list, so calling again for an export that is already
            // failed matches again and rewrites its failure code and message. A missing row, or
            // one that is exported, purged or canceled, matches nothing and aborts the whole
            // transaction.
            export.CommandText = """
                UPDATE document_exports
                SET state='failed',failure_code=$failure,failure_message=$message,updated_at=$now
                WHERE export_id=$exportId AND state NOT IN ('exported','purged','canceled');
                """;
            export.Parameters.AddWithValue("$failure", failureCode);
            export.Parameters.AddWithValue("$message", failureMessage);
            export.Parameters.AddWithValue("$now", now);
            export.Parameters.AddWithValue("$exportId", exportId);
            if (export.ExecuteNonQuery() != 1)
                throw new InvalidOperationException(
                    "The document export is already committed or no longer exists.");
        }

        using (var effect = _connection.CreateCommand())
        {
            effect.Transaction = transaction;
            // This only matches a row already bound to this exact operation_id that has no receipt
            // and is not verified. request_fingerprint is filled only when it was null, so an
            // existing fingerprint is kept. The reconciliation token becomes the operation id and
            // attempt_count goes up by one.
            effect.CommandText = """
                UPDATE export_effects
                SET state=$state,attempt_count=attempt_count+1,operation_id=$operationId,
                    request_fingerprint=COALESCE(request_fingerprint,$fingerprint),outcome_known=1,
                    reconciliation_token=$operationId,safe_failure_code=$failure,updated_at=$now
                WHERE export_id=$exportId AND effect_kind='contentCentralDelivery'
                  AND operation_id=$operationId AND receipt_json IS NULL AND state<>'verified';
                """;
            effect.Parameters.AddWithValue("$state", effectState);
            effect.Parameters.AddWithValue("$operationId", operationId);
            effect.Parameters.AddWithValue("$fingerprint", requestFingerprint);
            effect.Parameters.AddWithValue("$failure", failureCode);
            effect.Parameters.AddWithValue("$now", now);
            effect.Parameters.AddWithValue("$exportId", exportId);
            if (effect.ExecuteNonQuery() != 1)
                throw new InvalidOperationException(
                    "The exact Content Central effect is already committed or no longer exists.");
        }

        using (var attempt = _connection.CreateCommand())
        {
            attempt.Transaction = transaction;
            // Closes only the open attempt whose number equals the export's attempt_count. The row
            // count is not checked, so an export with no open attempt still commits.
            attempt.CommandText = """
                UPDATE export_attempts SET completed_at=$now,outcome='failed',detail=$message
                WHERE export_id=$exportId AND completed_at IS NULL
                  AND attempt_number=(SELECT attempt_count FROM document_exports WHERE export_id=$exportId);
                """;
            attempt.Parameters.AddWithValue("$now", now);
            attempt.Parameters.AddWithValue("$message", failureMessage);
            attempt.Parameters.AddWithValue("$exportId", exportId);
            attempt.ExecuteNonQuery();
        }

        // Commit is reached only after both guarded updates changed exactly one row each.
        transaction.Commit();
    }

    /// <summary>
    /// Repair a known proof split left by a previous executable after
    /// Content Central had already decided an exact no-commit outcome.
    /// The owning effect and timestamp always win; the repair itself is
    /// idempotent and never changes verified-committed work.
    /// </summary>
    private void RepairTerminalContentCentralOutcomeSplits()
    {
        // Runs as one transaction so the export-row repair and the attempt closing below either
        // both apply or neither does.
        using var transaction = _connection.BeginTransaction();
        var now = DateTimeOffset.UtcNow.ToString("O");
        using (var export = _connection.CreateCommand())
        {
            export.Transaction = transaction;
            // The CTE selects unfinished exports whose delivery effect is known to have ended
            // canceled or failed without a receipt. The desired code falls back to
            // 'content-central-export-failed' when the effect has none. Rows already failed with
            // the same code and message are skipped, and COALESCE(...,'') lets a null stored value
            // compare as different. Example: an export in 'running' whose effect is 'canceled'
            // with safe_failure_code null becomes 'failed' with the fallback code and the canceled
            // message, and a second run changes nothing.
            export.CommandText = """
                WITH terminal AS (
                    SELECT exported.export_id,
                           COALESCE(effect.safe_failure_code, 'content-central-export-failed') AS desired_code,
                           CASE WHEN effect.state='canceled'
                                THEN 'Content Central confirmed that the uncommitted document operation was canceled.'
                                ELSE 'Content Central reports that the exact document operation failed.' END AS desired_message
                    FROM document_exports exported
                    JOIN export_effects effect ON effect.export_id=exported.export_id
                    WHERE exported.state NOT IN ('exported','purged','canceled')
                      AND effect.effect_kind='contentCentralDelivery'
                      AND effect.state IN ('canceled','failed') AND effect.outcome_known=1
                      AND effect.receipt_json IS NULL
                )
                UPDATE document_exports
                SET state='failed',
                    failure_code=(SELECT desired_code FROM terminal WHERE terminal.export_id=document_exports.export_id),
                    failure_message=(SELECT desired_message FROM terminal WHERE terminal.export_id=document_exports.export_id),
                    updated_at=$now
                WHERE export_id IN (SELECT export_id FROM terminal)
                  AND (state<>'failed'
                       OR COALESCE(failure_code,'')<>(
                           SELECT desired_code FROM terminal WHERE terminal.export_id=document_exports.export_id)
                       OR COALESCE(failure_message,'')<>(
                           SELECT desired_message FROM terminal WHERE terminal.export_id=document_exports.export_id));
                """;
            export.Parameters.AddWithValue("$now", now);
            export.ExecuteNonQuery();
        }
        using (var attempt = _connection.CreateCommand())
        {
            attempt.Transaction = transaction;
            // Runs after the export update inside the same transaction, so it sees exports that
            // were just set to 'failed'. Unlike the exact completion path, it closes every open
            // attempt of such an export, not only the one numbered by attempt_count.
            attempt.CommandText = """
                UPDATE export_attempts SET completed_at=$now,outcome='failed',
                    detail='Content Central reached a terminal no-commit outcome.'
                WHERE completed_at IS NULL AND EXISTS (
                    SELECT 1 FROM document_exports exported
                    JOIN export_effects effect ON effect.export_id=exported.export_id
                    WHERE exported.export_id=export_attempts.export_id AND exported.state='failed'
                      AND effect.effect_kind='contentCentralDelivery'
                      AND effect.state IN ('canceled','failed') AND effect.outcome_known=1
                      AND effect.receipt_json IS NULL);
                """;
            // Open attempts whose export is not failed, or whose effect lacks a known
            // canceled/failed outcome, are left open.
            attempt.Parameters.AddWithValue("$now", now);
            attempt.ExecuteNonQuery();
        }
        transaction.Commit();
    }

    /// <summary>
    /// Reads the journal row for one export and effect kind. With no row it throws instead of
    /// returning null, so callers can assume the row exists.
    /// </summary>
    public StoredExportEffect GetExportEffect(string exportId, string effectKind)
    {
        using var _ = Enter(nameof(GetExportEffect));
        using var command = _connection.CreateCommand();
        command.CommandText = """
            SELECT effect_id,export_id,effect_kind,destination_binding_id,state,attempt_count,
                   operation_id,request_fingerprint,outcome_known,retry_after,reconciliation_token,
                   safe_failure_code,receipt_json
            FROM export_effects WHERE export_id=$exportId AND effect_kind=$kind;
            """;
        command.Parameters.AddWithValue("$exportId", exportId);
        command.Parameters.AddWithValue("$kind", effectKind);
        using var reader = command.ExecuteReader();
        // Only the first row the reader returns is used.
        if (!reader.Read()) throw new InvalidDataException("The export effect journal is missing.");
        // Nullable columns 6, 7 and 9 through 12 become null. outcome_known maps to true only for
        // the stored value 1; any other integer reads as false.
        return new StoredExportEffect(
            reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3),
            reader.GetString(4), reader.GetInt32(5),
            reader.IsDBNull(6) ? null : reader.GetString(6),
            reader.IsDBNull(7) ? null : reader.GetString(7),
            reader.GetInt32(8) == 1,
            reader.IsDBNull(9) ? null : reader.GetString(9),
            reader.IsDBNull(10) ? null : reader.GetString(10),
            reader.IsDBNull(11) ? null : reader.GetString(11),
            reader.IsDBNull(12) ? null : reader.GetString(12));
    }

    /// <summary>
    /// Record that a newly issued close-batch credential is the exact outer
    /// delivery boundary. The secret remains ephemeral; only its HMAC
    /// fingerprint is durable. This alone is checkpoint and does not
    /// authorize the next Content Central API effect; callers must
    /// separately obtain a write-through exact side-effect authorization.
    /// </summary>
    public bool TryPinContentCentralExportReserve(
        string exportId,
        string requestFingerprint)
    {
        // Accepts exactly 64 lowercase hex characters, the text form of 32 bytes. Uppercase
        // letters or any other length are rejected before the store is entered. For example, 63
        // characters or "ABC…" both throw.
        if (requestFingerprint.Length != 64 ||
            !requestFingerprint.All(character =>
                (character is >= 'a' and <= 'f') ||
                (character is >= '0' and <= '9')))
            throw new InvalidDataException("The Content Central request fingerprint is invalid.");

        using var _ = Enter(nameof(TryPinContentCentralExportReserve));
        // The hand-off label names the state being written, 'running'.
        using var __ = DurableHandOff("export-effect:running");
        using var command = _connection.CreateCommand();
        // Only a fresh reserve can be pinned: pending, outcome known, no operation, receipt or
        // reconciliation token, and either no fingerprint or the same one. The row moves to
        // 'running' with outcome_known=0 and loses any old token, failure code and retry time. A
        // second call for the same export finds 'running' rather than 'pending' and returns false.
        command.CommandText = """
            UPDATE export_effects
            SET state='running',attempt_count=attempt_count+1,outcome_known=0,
                request_fingerprint=$fingerprint,reconciliation_token=NULL,
                safe_failure_code=NULL,retry_after=NULL,updated_at=$now
            WHERE export_id=$exportId AND effect_kind='contentCentralDelivery'
              AND state='pending' AND outcome_known=1 AND operation_id IS NULL
              AND receipt_json IS NULL AND reconciliation_token IS NULL
              AND (request_fingerprint IS NULL OR request_fingerprint=$fingerprint);
            """;
        command.Parameters.AddWithValue("$exportId", exportId);
        command.Parameters.AddWithValue("$fingerprint", requestFingerprint);
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        return command.ExecuteNonQuery() == 1;
    }

    /// <summary>
    /// Upgrade a durable legacy reserve fence after the archived request
    /// matches its finalized exact batch. The fence still carries no
    /// operation identity or successor authorization.
    /// </summary>
    public bool TryPinLegacyContentCentralReserveFingerprint(
        string exportId,
        string requestFingerprint)
    {
        // Same 64-character lowercase hex rule as the reserve pin.
        if (requestFingerprint.Length != 64 ||
            !requestFingerprint.All(character =>
                (character is >= 'a' and <= 'f') ||
                (character is >= '0' and <= '9')))
            throw new InvalidDataException("The Content Central request fingerprint is invalid.");

        using var _ = Enter(nameof(TryPinLegacyContentCentralReserveFingerprint));
        using var command = _connection.CreateCommand();
        // Matches only the legacy uncertain fence carrying its exact failure code and no
        // fingerprint yet. State stays 'uncertain' and only the fingerprint is set, so a repeat
        // call returns false because the fingerprint is no longer null.
        command.CommandText = """
            UPDATE export_effects
            SET request_fingerprint=$fingerprint,updated_at=$now
            WHERE export_id=$exportId AND effect_kind='contentCentralDelivery'
              AND legacy_reserve_uncertain=1
              AND state='uncertain' AND outcome_known=0
              AND operation_id IS NULL AND request_fingerprint IS NULL
              AND reconciliation_token IS NULL AND receipt_json IS NULL
              AND safe_failure_code='content-central-legacy-reserve-uncertain';
            """;
        command.Parameters.AddWithValue("$exportId", exportId);
        command.Parameters.AddWithValue("$fingerprint", requestFingerprint);
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        return command.ExecuteNonQuery() == 1;
    }

    /// <summary>
    /// General journal write used for any effect kind. Null optional arguments mean different
    /// things per column: operation id, fingerprint and receipt keep their stored values, while
    /// reconciliation token, retry time and failure code are cleared.
    /// </summary>
    public void UpdateExportEffect(string exportId, string effectKind, string state,
        string? operationId = null, string? requestFingerprint = null,
        bool outcomeKnown = true, string? reconciliationToken = null,
        string? failureCode = null, string? receiptJson = null, DateTimeOffset? retryAfterUtc = null)
    {
        using var _ = Enter(nameof(UpdateExportEffect));
        // The hand-off label carries the requested state, for example "export-effect:uncertain".
        using var __ = DurableHandOff("export-effect:" + state);
        using var command = _connection.CreateCommand();
        // Terminal states accept only a rewrite to the same state. 'canceling' may only move to
        // 'canceling' or a terminal state. When both the argument and the stored value are
        // present, operation ids must match ignoring case and fingerprints must match exactly.
        // attempt_count increases on every matching write, including same-state rewrites.
        command.CommandText = """
            UPDATE export_effects SET state=$state,attempt_count=attempt_count+1,
                operation_id=COALESCE($operationId,operation_id),
                request_fingerprint=COALESCE($fingerprint,request_fingerprint),
                outcome_known=$known,reconciliation_token=$reconciliation,
                retry_after=$retryAfter,safe_failure_code=$failure,
                receipt_json=COALESCE($receipt,receipt_json),updated_at=$now
            WHERE export_id=$exportId AND effect_kind=$kind
              AND (state NOT IN ('verified','canceled','failed') OR state=$state)
              AND (state<>'canceling' OR $state IN ('canceling','verified','canceled','failed'))
              AND ($operationId IS NULL OR operation_id IS NULL
                   OR lower(operation_id)=lower($operationId))
              AND ($fingerprint IS NULL OR request_fingerprint IS NULL
                   OR request_fingerprint=$fingerprint);
            """;
        command.Parameters.AddWithValue("$state", state);
        command.Parameters.AddWithValue("$operationId", (object?)operationId ?? DBNull.Value);
        command.Parameters.AddWithValue("$fingerprint", (object?)requestFingerprint ?? DBNull.Value);
        command.Parameters.AddWithValue("$known", outcomeKnown ? 1 : 0);
        command.Parameters.AddWithValue("$reconciliation", (object?)reconciliationToken ?? DBNull.Value);
        // A retry time given with any offset is stored as its UTC round-trip string, so stored
        // values compare in one time zone.
        command.Parameters.AddWithValue("$retryAfter", retryAfterUtc is null
            ? DBNull.Value : retryAfterUtc.Value.ToUniversalTime().ToString("O"));
        command.Parameters.AddWithValue("$failure", (object?)failureCode ?? DBNull.Value);
        command.Parameters.AddWithValue("$receipt", (object?)receiptJson ?? DBNull.Value);
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("$exportId", exportId);
        command.Parameters.AddWithValue("$kind", effectKind);
        // Exactly one changed row is success. Zero rows means the row is missing or fenced out by
        // the guards above.
        if (command.ExecuteNonQuery() == 1) return;
        // True when a delivery effect was asked to enter a non-cancellation state. Only then may
        // an existing cancellation request explain the rejected write.
        var canceling = effectKind == "contentCentralDelivery" &&
            state is not ("canceling" or "verified" or "canceled" or "failed");
        if (canceling)
        {
            using var alreadyRequested = _connection.CreateCommand();
            alreadyRequested.CommandText = """
                SELECT COUNT(*) FROM export_effects
                WHERE export_id=$exportId AND effect_kind='contentCentralDelivery'
                  AND state='canceling';
                """;
            alreadyRequested.Parameters.AddWithValue("$exportId", exportId);
            // If the row is already 'canceling', the ordinary update lost to the cancellation and
            // returns quietly. Example: state 'running' requested against a 'canceling' row
            // updates 0 rows, counts 1, and returns without error.
            if (Convert.ToInt32(alreadyRequested.ExecuteScalar(),
                    CultureInfo.InvariantCulture) == 1) return;
        }
        // A verified journal row and its proof-bearing attempt are one
        // export decision. Do not allow this ordinary fenced row update to
        // strand that proof as an active session; fail closed at the store
        // boundary so every legacy caller shares the coordinator's exact
        // authenticated receipt settlement proof.
        throw new InvalidDataException("The export effect journal is missing.");
    }

    /// <summary>
    /// Authorize a legacy Preview fence to perform its one outer Content
    /// Central batch request. A running or uncertain effect is the durable
    /// authorization; the caller supplies the newly issued credential's
    /// ephemeral HMAC fingerprint. The fence remains operation-less, so a
    /// later process can only surface existing legacy reconciliation
    /// evidence; it cannot prove that a lost reserve response committed or
    /// authorize a replacement reserve.
    /// </summary>
    public bool TryAuthorizeContentCentralReserveSideEffect(
        string exportId,
        string requestFingerprint)
    {
        if (requestFingerprint.Length != 64 ||
            !requestFingerprint.All(character =>
                (character is >= 'a' and <= 'f') ||
                (character is >= '0' and <= '9')))
            throw new InvalidDataException("The Content Central request fingerprint is invalid.");

        using var _ = Enter(nameof(TryAuthorizeContentCentralReserveSideEffect));
        using var command = _connection.CreateCommand();
        command.CommandText = """
            UPDATE export_effects SET state='running',updated_at=$now
            WHERE export_id=$exportId AND effect_kind='contentCentralDelivery'
              AND state IN ('running','uncertain') AND outcome_known=0
              AND operation_id IS NULL AND reconciliation_token IS NULL
              AND request_fingerprint=$fingerprint AND receipt_json IS NULL;
            """;
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("$exportId", exportId);
        command.Parameters.AddWithValue("$fingerprint", requestFingerprint);
        return command.ExecuteNonQuery() == 1;
    }

    /// <summary>
    /// Authorize a new general Content Central API side effect for the
    /// exact operation and frozen request bound in the durable journal.
    /// The write is fenced by the current running state and identity so
    /// a close fence, cancellation, mismatch, rewind, or timing change
    /// cannot surface through.
    /// </summary>
    public bool TryAuthorizeContentCentralDeliverySideEffect(
        string exportId, string operationId, string requestFingerprint)
    {
        if (!Guid.TryParse(operationId, out var operation) || operation == Guid.Empty)
            throw new InvalidDataException("A Content Central side effect requires its exact operation identity.");
        if (requestFingerprint.Length != 64 ||
            !requestFingerprint.All(character =>
                (character is >= 'a' and <= 'f') ||
                (character is >= '0' and <= '9')))
            throw new InvalidDataException("The Content Central request fingerprint is invalid.");

        using var _ = Enter(nameof(TryAuthorizeContentCentralDeliverySideEffect));
        using var command = _connection.CreateCommand();
        command.CommandText = """
            UPDATE export_effects SET updated_at=$now
            WHERE export_id=$exportId AND effect_kind='contentCentralDelivery'
              AND state='running' AND lower(operation_id)=lower($operationId)
              AND request_fingerprint=$fingerprint AND receipt_json IS NULL;
            """;
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("$exportId", exportId);
        command.Parameters.AddWithValue("$operationId", operationId);
        command.Parameters.AddWithValue("$fingerprint", requestFingerprint);
        return command.ExecuteNonQuery() == 1;
    }

    /// <summary>
    /// Persist an already-verified Content Central receipt for the
    /// existing exact operation. This is not a second logical receipt and
    /// cannot be a delivery side-effect authorization. Settlement uses
    /// the supplied immutable checkpoint so replacement custody evidence
    /// cannot race through as a returned value.
    /// </summary>
    public bool TryRefreshVerifiedContentCentralReceipt(
        string exportId, string operationId, string requestFingerprint,
        string expectedReceiptJson, string refreshedReceiptJson)
    {
        using var _ = Enter(nameof(TryRefreshVerifiedContentCentralReceipt));
        using var command = _connection.CreateCommand();
        command.CommandText = """
            UPDATE export_effects
            SET receipt_json=$refreshed,updated_at=$now
            WHERE export_id=$exportId AND effect_kind='contentCentralDelivery'
              AND state='verified' AND outcome_known=1
              AND operation_id=$operationId AND request_fingerprint=$fingerprint
              AND receipt_json=$expected;
            """;
        command.Parameters.AddWithValue("$exportId", exportId);
        command.Parameters.AddWithValue("$operationId", operationId);
        command.Parameters.AddWithValue("$fingerprint", requestFingerprint);
        command.Parameters.AddWithValue("$expected", expectedReceiptJson);
        command.Parameters.AddWithValue("$refreshed", refreshedReceiptJson);
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        return command.ExecuteNonQuery() == 1;
    }

    public bool RequestContentCentralExportCancellation(string exportId)
    {
        using var _ = Enter(nameof(RequestContentCentralExportCancellation));
        // The operation read and the canceling write share one transaction, so the write can be
        // limited to the operation that was read.
        using var transaction = _connection.BeginTransaction();
        string operation;
        using (var current = _connection.CreateCommand())
        {
            current.Transaction = transaction;
            // Finds the active delivery effect that is not yet canceling or terminal and has no
            // receipt.
            current.CommandText = """
                SELECT operation_id
                FROM export_effects
                WHERE export_id=$exportId AND effect_kind='contentCentralDelivery'
                  AND state NOT IN ('canceling','verified','canceled','failed')
                  AND receipt_json IS NULL;
                """;
            current.Parameters.AddWithValue("$exportId", exportId);
            // No row gives null and a null operation_id gives DBNull; both become an empty string
            // here.
            operation = current.ExecuteScalar() as string ?? string.Empty;
        }
        // An empty, unparsable or all-zero operation id means there is nothing bound to cancel.
        // The method returns false and the transaction is disposed with no writes.
        if (!Guid.TryParse(operation, out var parsed) || parsed == Guid.Empty)
            return false;

        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        // Repeats the state guards and adds operation_id equality, so only the row inspected above
        // moves to 'canceling' with outcome_known=0 and the cancel-requested code.
        command.CommandText = """
            UPDATE export_effects
            SET state='canceling',outcome_known=0,
                safe_failure_code='content-central-cancel-requested',updated_at=$now
            WHERE export_id=$exportId AND effect_kind='contentCentralDelivery'
              AND state NOT IN ('canceling','verified','canceled','failed')
              AND receipt_json IS NULL AND operation_id=$operationId;
            """;
        command.Parameters.AddWithValue("$exportId", exportId);
        command.Parameters.AddWithValue("$operationId", operation);
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        var accepted = command.ExecuteNonQuery() == 1;
        // Commits only when exactly one row changed; otherwise disposal rolls the transaction
        // back.
        if (accepted) transaction.Commit();
        return accepted;
    }

    /// <summary>
    /// Marks the delivery effect 'uncertain' with outcome_known=0 unless it is canceling, canceled
    /// or verified. A supplied operation id replaces the stored one and also becomes the
    /// reconciliation token, while a supplied fingerprint is written only when none is stored.
    /// </summary>
    public void PreserveCanceledAttemptUncertainty(
        string exportId, string? operationId, string? requestFingerprint, string failureCode)
    {
        using var _ = Enter(nameof(PreserveCanceledAttemptUncertainty));
        using var command = _connection.CreateCommand();
        command.CommandText = """
            UPDATE export_effects
            SET state='uncertain',operation_id=COALESCE($operationId,operation_id),
                request_fingerprint=COALESCE(request_fingerprint,$fingerprint),outcome_known=0,
                reconciliation_token=COALESCE($operationId,reconciliation_token),
                safe_failure_code=$failure,updated_at=$now
            WHERE export_id=$exportId AND effect_kind='contentCentralDelivery'
              AND state NOT IN ('canceling','canceled','verified');
            """;
        command.Parameters.AddWithValue("$exportId", exportId);
        command.Parameters.AddWithValue("$operationId", (object?)operationId ?? DBNull.Value);
        command.Parameters.AddWithValue("$fingerprint", (object?)requestFingerprint ?? DBNull.Value);
        command.Parameters.AddWithValue("$failure", failureCode);
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        // The row count is ignored. A missing or excluded row leaves the journal unchanged without
        // error.
        command.ExecuteNonQuery();
    }

    internal void NoteAutomaticExportHold(
        string jobId,
        long settingsRevision,
        Exception error)
    {
        // When DiskSpace.Hides returns true for the error and the data root, a fixed 'disk-full'
        // hold with FullDiskHoldMessage is used. Otherwise the error goes through
        // DescribeAutomaticExportHold, which may return null.
        ExportAutomaticHold? disclosure = DiskSpace.Hides(error, _dataRoot)
            ? new ExportAutomaticHold(
                "disk-full",
                FullDiskHoldMessage,
                DateTimeOffset.UtcNow)
            : DescribeAutomaticExportHold(error);
        // An error with no disclosure records nothing and leaves any earlier hold for this job in
        // place.
        if (disclosure is null) return;

        // Stores the hold with the settings revision it was observed under, replacing any earlier
        // hold for the same job.
        _automaticExportHolds[jobId] = (
            settingsRevision,
            disclosure);
    }

    /// <summary>
    /// Removing a job that has no hold does nothing.
    /// </summary>
    internal void ClearAutomaticExportHold(string jobId) =>
        _automaticExportHolds.TryRemove(jobId, out _);

    /// <summary>
    /// Translate only manager-proved user/configuration gates into
    /// revision-bound safe hold metadata. Generic programming or
    /// database faults retain the mandatory periodic reason and must
    /// never masquerade as a specific user gate on this machine.
    /// </summary>
    internal static ExportAutomaticHold? DescribeAutomaticExportHold(Exception error)
    {
        // Arms are tried in order and the first match wins. Content Central delivery/API errors
        // come first and yield null even if they also match a later type arm. An
        // InvalidDataException wrapping the other-account credential error gets that specific
        // reason, and file-in-use is tested before the generic invalid-data reason. Exceptions
        // that fit no arm yield null.
        string? reason = error switch
        {
            ContentCentralDeliveryException or ContentCentralApiException =>
                    null,
            ContentCentralCredentialForAnotherAccountException => "content-central-key-other-account",
            InvalidDataException { InnerException:
                ContentCentralCredentialForAnotherAccountException } =>
                "content-central-key-other-account",
            InvalidDataException invalidData when ExportCoordinator
                .IsFileHeldByAnotherProgram(invalidData) =>
                "export-file-in-use",
            InvalidDataException => "invalid-export-data",
            UnauthorizedAccessException => "destination-access-denied",
            IOException => "destination-io-failure",
            NotSupportedException => "unsupported-artifact-profile",
            _ => null,
        };
        // The message is trimmed before use.
        string? message = error.Message?.Trim();
        // A mapped reason with a null or blank message still yields no hold.
        if (reason is null || string.IsNullOrEmpty(message)) return null;
        // Longer messages keep only their first MaximumAutomaticHoldMessageLength characters.
        if (message.Length > MaximumAutomaticHoldMessageLength)
            message = message[..MaximumAutomaticHoldMessageLength];
        return new ExportAutomaticHold(reason, message, DateTimeOffset.UtcNow);
    }

    private ExportJobSettings? WithAutomaticExportHold(ExportJobSettings? settings)
    {
        // Null settings, a job with no recorded hold, or a hold recorded under another revision
        // return the settings unchanged. Otherwise a copy is returned with AutomaticHold set, and
        // the passed-in settings are not modified.
        if (settings is null ||
            !_automaticExportHolds.TryGetValue(
                settings.JobId,
                out var record) ||
            record.Revision != settings.Revision)
            return settings;
        // The disclosure belongs to this exact persisted revision only.
        // A missing or changed revision exposes no global job disclosure.
        return settings with { AutomaticHold = record.Hold };
    }
}
