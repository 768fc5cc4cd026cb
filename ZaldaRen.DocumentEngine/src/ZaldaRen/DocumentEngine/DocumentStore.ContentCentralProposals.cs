/*
 * Keeps one pending Content Central setup proposal per job in SQLite, and covers three steps:
 * saving a reviewed proposal, claiming the right to dispatch its accepted Apply, and reading it
 * back. Saving validates the optional source snapshots. It then ensures a proposal intent id
 * exists and, in one transaction, confirms that intent is still recorded, refuses jobs that
 * already carry an Apply idempotency key, and upserts the row with its Apply columns reset.
 * Claiming only succeeds on a row already in the 'starting' state whose plan id, fingerprint and
 * key match, and it takes a token lease that expires. Reading re-validates every stored snapshot,
 * drops expired rows that were never accepted, and returns a fingerprint computed over the raw
 * stored text.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Formats.Tar;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using ZaldaRen.CloudSemanticProtocol;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
/// <summary>
/// Validation runs in a fixed order before any write: filing plan, fingerprint, provisioning
/// request, destination binding, then the cross-checks between request, binding and filing plan.
/// Any failure throws InvalidDataException before the transaction opens, so nothing is stored.
/// </summary>
public void SavePendingContentCentralProposal(
        string jobId,
        string connectionId,
        ContentCentralProvisioningPlan plan,
        FilingPlan? sourceFilingPlan = null,
        string? sourceJobFingerprint = null,
        IntegrationProvisioningRequest? sourceProvisioningRequest = null,
        JobDestinationBinding? sourceDestinationBinding = null,
        string? proposalIntentId = null)
    {
        // The whole save, including the intent registration below, runs inside the scope returned
        // by Enter.
        using (Enter("SavePendingContentCentralProposal"))
        {
            if (sourceFilingPlan is not null)
            {
                // This package contract may be constructed outside the daemon's
                // public-boundary admission helper. Persisting it reparses and
                // evaluates the filing predicate tree immediately, so the
                // stored shape must satisfy the same invariants as a peer
                // request before SQLite can retain it.
                FilingPlanEvaluator.ValidateInputBounds(sourceFilingPlan);
                // A filing plan is only accepted together with the job fingerprint it came from.
                // Supplying a plan with a null fingerprint is rejected even though the plan itself
                // passed its bounds check.
                if (sourceJobFingerprint is null)
                    throw new InvalidDataException("A Content Central filing proposal must retain the job identity it was prepared from.");
            }

            // The fingerprint must be exactly 64 ASCII hex digits in either case. A 63-character
            // value or one containing 'g' is rejected.
            if (sourceJobFingerprint is not null &&
                (sourceJobFingerprint.Length != 64 ||
                 !sourceJobFingerprint.All(char.IsAsciiHexDigit)))
            {
                throw new InvalidDataException("The Content Central proposal source identity is invalid.");
            }

            if (sourceProvisioningRequest is not null)
            {
                // Like the filing plan, a provisioning request cannot be stored without the job
                // fingerprint.
                if (sourceJobFingerprint is null)
                    throw new InvalidDataException("A Content Central provisioning request must retain the job identity it was prepared from.");
                ContentCentralIntegrationManager.ValidateStoredProvisioningRequest(sourceProvisioningRequest);
            }

            // PendingSourceBindingMatches returns false when the request is null, so a binding
            // supplied without a provisioning request is always rejected here.
            if (sourceDestinationBinding is not null &&
                !PendingSourceBindingMatches(jobId, connectionId, sourceProvisioningRequest, sourceDestinationBinding))
            {
                throw new InvalidDataException("The reviewed Content Central destination mapping is invalid.");
            }

            // The remaining cross-checks need both the request and the binding; with only one of
            // them present, they are skipped.
            if (sourceProvisioningRequest is not null && sourceDestinationBinding is not null)
            {
                ContentCentralIntegrationManager.ValidateReviewedDestinationBinding(
                    sourceProvisioningRequest, sourceDestinationBinding);

                // A create-new proposal must carry its reviewed filing plan,
                // and that plan must match the request and destination mapping.
                if (sourceProvisioningRequest.Mode == "create-new")
                {
                    // For "create-new" the filing plan is mandatory, and it must agree with both
                    // the request and the binding.
                    if (sourceFilingPlan is null)
                        throw new InvalidDataException("A create-new Content Central proposal must retain its reviewed filing plan.");
                    ContentCentralIntegrationManager.ValidateCreateSourcePlanMatchesRequest(
                        sourceFilingPlan, sourceProvisioningRequest, sourceDestinationBinding);
                }
            }

            // With no caller-supplied intent, a fresh hyphenated GUID is generated and passed to
            // BeginContentCentralProposalIntent before the transaction opens. The check inside the
            // transaction still requires exactly one matching intent row.
            if (proposalIntentId is null)
            {
                proposalIntentId = Guid.NewGuid().ToString("D");
                BeginContentCentralProposalIntent(jobId, connectionId, proposalIntentId);
            }
            // A caller-supplied intent must parse as a GUID and must not be the all-zero GUID.
            if (!Guid.TryParse(proposalIntentId, out var intentId) || intentId == Guid.Empty)
                throw new InvalidDataException("The Content Central proposal request identity is invalid.");
            // The "D" format gives the lowercase hyphenated form. The SQL also compares with
            // lower() on both sides, so an uppercase id supplied by a caller still matches.
            var intentText = intentId.ToString("D");
            // If any step below throws before Commit, disposing the uncommitted transaction rolls
            // back every change made within it.
            using var transaction = _connection.BeginTransaction();

            using (var intentCheck = _connection.CreateCommand())
            {
                intentCheck.Transaction = transaction;
                intentCheck.CommandText = """
SELECT COUNT(*) FROM content_central_proposal_intents
WHERE job_id=$jobId AND connection_id=$connection
  AND lower(intent_id)=lower($intent);
""";
                intentCheck.Parameters.AddWithValue("$jobId", jobId);
                intentCheck.Parameters.AddWithValue("$connection", connectionId);
                intentCheck.Parameters.AddWithValue("$intent", intentText);
                // The count must equal 1. Zero matching intent rows, or more than one, aborts the
                // save.
                if (Convert.ToInt32(intentCheck.ExecuteScalar(), CultureInfo.InvariantCulture) != 1)
                    throw new InvalidDataException("This Content Central proposal request was superseded or canceled before it finished.");
            }

            using (var liveOutcomeGuard = _connection.CreateCommand())
            {
                liveOutcomeGuard.Transaction = transaction;
                liveOutcomeGuard.CommandText = """
SELECT COUNT(*) FROM content_central_pending_proposals
WHERE job_id=$jobId AND apply_idempotency_key IS NOT NULL;
""";
                liveOutcomeGuard.Parameters.AddWithValue("$jobId", jobId);
                // Any existing row for this job with a non-null idempotency key blocks the save,
                // whatever its connection. The same rule is enforced again by the upsert's WHERE
                // clause.
                if (Convert.ToInt32(liveOutcomeGuard.ExecuteScalar(), CultureInfo.InvariantCulture) > 0)
                {
                    throw new InvalidDataException(
                        "This job already has an accepted Content Central setup. Continue or safely dismiss that setup before preparing another proposal.");
                }
            }

            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            // On a conflict over job_id the row is overwritten and every Apply column is cleared,
            // with the dispatch count set back to 0. The WHERE clause applies the update only
            // while the stored key is null and the intent still exists. Otherwise the statement
            // changes no row, which the row-count check below turns into an error.
            command.CommandText = """
INSERT INTO content_central_pending_proposals(
    job_id,connection_id,proposal_intent_id,plan_json,source_provisioning_request_json,
    source_destination_binding_json,
    source_filing_plan_json,source_job_fingerprint,
    expires_at,apply_operation_id,apply_state,
    apply_idempotency_key,apply_dispatch_token,apply_dispatch_lease_until,
    apply_dispatch_count,updated_at)
VALUES($jobId,$connection,$intent,$plan,$sourceRequest,$sourceBinding,$sourceFilingPlan,$sourceJobFingerprint,$expires,NULL,NULL,NULL,NULL,NULL,0,$now)
ON CONFLICT(job_id) DO UPDATE SET connection_id=excluded.connection_id,
    proposal_intent_id=excluded.proposal_intent_id,
    plan_json=excluded.plan_json,
    source_provisioning_request_json=excluded.source_provisioning_request_json,
    source_destination_binding_json=excluded.source_destination_binding_json,
    source_filing_plan_json=excluded.source_filing_plan_json,
    source_job_fingerprint=excluded.source_job_fingerprint,
    expires_at=excluded.expires_at,
    apply_operation_id=NULL,apply_state=NULL,apply_idempotency_key=NULL,
    apply_dispatch_token=NULL,apply_dispatch_lease_until=NULL,apply_dispatch_count=0,
    apply_outcome_known=0,apply_error_code=NULL,apply_error_message=NULL,
    apply_accepted_at=NULL,apply_result_json=NULL,
    updated_at=excluded.updated_at
WHERE content_central_pending_proposals.apply_idempotency_key IS NULL
  AND EXISTS(
      SELECT 1 FROM content_central_proposal_intents intent
      WHERE intent.job_id=$jobId AND intent.connection_id=$connection
        AND lower(intent.intent_id)=lower($intent));
""";
            command.Parameters.AddWithValue("$jobId", jobId);
            command.Parameters.AddWithValue("$connection", connectionId);
            command.Parameters.AddWithValue("$intent", intentText);
            // The plan and each source snapshot are stored as JSON serialized with _json. Null
            // snapshots become SQL NULL rather than the text "null".
            command.Parameters.AddWithValue("$plan", JsonSerializer.Serialize(plan, _json));
            command.Parameters.AddWithValue(
                "$sourceRequest",
                sourceProvisioningRequest is null ? DBNull.Value : JsonSerializer.Serialize(sourceProvisioningRequest, _json));
            command.Parameters.AddWithValue(
                "$sourceBinding",
                sourceDestinationBinding is null ? DBNull.Value : JsonSerializer.Serialize(sourceDestinationBinding, _json));
            command.Parameters.AddWithValue(
                "$sourceFilingPlan",
                sourceFilingPlan is null ? DBNull.Value : JsonSerializer.Serialize(sourceFilingPlan, _json));
            command.Parameters.AddWithValue(
                "$sourceJobFingerprint",
                sourceJobFingerprint is null ? DBNull.Value : sourceJobFingerprint);
            // Expiry is stored in round-trip "O" format, and GetPendingContentCentralProposal
            // parses it back with DateTimeOffset.Parse.
            command.Parameters.AddWithValue("$expires", plan.ExpiresAtUtc.ToString("O"));
            command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
            // A valid superseding proposal emits one row. Zero rows is the
            // protected one-job case where an accepted result still owns it.
            if (command.ExecuteNonQuery() != 1)
            {
                throw new InvalidDataException(
                    "This job already has an accepted Content Central setup. Continue or safely resolve that setup before preparing another proposal.");
            }
            // Commit runs only after exactly one row was inserted or updated.
            transaction.Commit();
        }
    }

    /// <summary>Durably claims the right to emit this exact accepted Apply
    /// command. The returned token belongs to one process instance; a crash
    /// before the handshake lets a later instance reclaim after the bounded
    /// lease. The idempotency key remains the remote deduplication authority.</summary>
    public string? TryClaimPendingContentCentralApplyDispatch(
        string jobId,
        string connectionId,
        string planId,
        string planFingerprint,
        string idempotencyKey,
        DateTimeOffset now,
        TimeSpan leaseDuration)
    {
        // Converting to UTC makes every "O" timestamp end in +00:00, so the text comparison of
        // lease times in SQL orders them correctly. For example, a lease taken at T for 5 minutes
        // stores T+5m. A claim at T+4m fails, and a claim at T+5m succeeds.
        now = now.ToUniversalTime();
        // All inputs are checked before Enter. The plan id must be a non-empty GUID and the
        // fingerprint 64 hex digits. The key must be 1 to 160 characters drawn from ASCII letters,
        // digits, '-', '.' and '_'. The lease must be longer than zero and at most 15 minutes.
        if (!Guid.TryParse(planId, out var parsedPlanId) || parsedPlanId == Guid.Empty ||
            string.IsNullOrWhiteSpace(planFingerprint) || planFingerprint.Length != 64 ||
            !planFingerprint.All(char.IsAsciiHexDigit) ||
            string.IsNullOrWhiteSpace(idempotencyKey) || idempotencyKey.Length > 160 ||
            idempotencyKey.Any(character => !char.IsAsciiLetterOrDigit(character) &&
                character is not '-' and not '.' and not '_') ||
            leaseDuration <= TimeSpan.Zero || leaseDuration > TimeSpan.FromMinutes(15))
        {
            throw new InvalidDataException("The Content Central Apply dispatch claim is invalid.");
        }

        using (Enter("TryClaimPendingContentCentralApplyDispatch"))
        {
            using var transaction = _connection.BeginTransaction();
            // The "N" format produces 32 hex digits without hyphens. Each call generates a new
            // token, even when the claim fails.
            var token = Guid.NewGuid().ToString("N");
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            // The row must match on job, connection, plan id and plan fingerprint (both read from
            // plan_json, case-insensitively) and on the exact idempotency key. It must be in the
            // 'starting' state with no known outcome, operation id or result. A token is only
            // taken over when no lease exists or the lease has already ended.
            command.CommandText = """
UPDATE content_central_pending_proposals
SET apply_dispatch_token=$token,apply_dispatch_lease_until=$lease,
    apply_dispatch_count=apply_dispatch_count+1,updated_at=$now
WHERE job_id=$jobId AND connection_id=$connection
  AND lower(json_extract(plan_json,'$.planId'))=lower($planId)
  AND lower(json_extract(plan_json,'$.planFingerprint'))=lower($fingerprint)
  AND apply_idempotency_key=$key
  AND apply_state='starting' AND apply_outcome_known=0
  AND apply_operation_id IS NULL AND apply_result_json IS NULL
  AND (apply_dispatch_token IS NULL OR apply_dispatch_lease_until IS NULL
       OR apply_dispatch_lease_until <= $now);
""";
            command.Parameters.AddWithValue("$token", token);
            command.Parameters.AddWithValue("$lease", now.Add(leaseDuration).ToString("O"));
            command.Parameters.AddWithValue("$now", now.ToString("O"));
            command.Parameters.AddWithValue("$jobId", jobId);
            command.Parameters.AddWithValue("$connection", connectionId);
            command.Parameters.AddWithValue("$planId", planId);
            command.Parameters.AddWithValue("$fingerprint", planFingerprint);
            command.Parameters.AddWithValue("$key", idempotencyKey);
            // Exactly one updated row means this call now holds the lease; each successful claim
            // also increments apply_dispatch_count.
            var claimed = command.ExecuteNonQuery() == 1;
            // The transaction is committed even when no row matched; in that case it simply writes
            // nothing.
            transaction.Commit();
            // A null return means no claim was made, because the row is absent, in another state,
            // or leased to a live token.
            return claimed ? token : null;
        }
    }

    /// <summary>
    /// Returns null when no row exists, or when an expired row without an idempotency key is
    /// deleted. Otherwise it throws if any stored snapshot fails to deserialize or validate.
    /// </summary>
    public PendingContentCentralProposal?
        GetPendingContentCentralProposal(string jobId)
    {
        using (Enter("GetPendingContentCentralProposal"))
        {
            using var command = _connection.CreateCommand();
            command.CommandText = """
SELECT connection_id,plan_json,expires_at,apply_operation_id,apply_state,apply_idempotency_key,
       apply_outcome_known,apply_error_code,apply_error_message,
       source_filing_plan_json,source_job_fingerprint,source_provisioning_request_json,
       source_destination_binding_json,apply_result_json
FROM content_central_pending_proposals WHERE job_id=$jobId;
""";
            command.Parameters.AddWithValue("$jobId", jobId);
            using var reader = command.ExecuteReader();
            // Column indices used below follow the SELECT order: 0 connection, 1 plan, 2 expiry, 3
            // to 8 Apply fields, 9 to 13 source snapshots and result.
            if (!reader.Read()) return null;
            // Proposal expiry protects an unacknowledged preview only. Once
            // Keep Local or its independently deadline-ordered completion has
            // recorded a live/settled Apply idempotency key, expiry is not
            // authority to erase that fact or the Pending Review source
            // snapshot. Terminal recovery owns removal after an authoritative
            // not-applied probe; the process-local Apply worker owns a keyed
            // row until its ordered terminal receipt/probe path completes.
            var expiresAt = DateTimeOffset.Parse(
                reader.GetString(2), CultureInfo.InvariantCulture);
            // Only rows that are both expired and still lack an idempotency key are treated as
            // lost. A keyed row is returned even after its expiry.
            var proposalAcceptanceLost = expiresAt <= DateTimeOffset.UtcNow &&
                reader.IsDBNull(5);
            if (proposalAcceptanceLost)
            {
                // The reader is closed before the delete is issued on the same connection.
                reader.Close();
                DeleteExpiredPendingContentCentralProposal(jobId);
                return null;
            }
            var planJson = reader.GetString(1);
            // Fail closed if the stored predicate metadata has been corrupted;
            // never silently replace an accepted filing predicate with a
            // fallback filing. This is deliberately NOT bounds validation:
            // creation governs newly emitted content; a reviewed predicate is
            // then execution authority and must still deserialize if a future
            // producer intentionally exceeds those limits.
            var plan = JsonSerializer.Deserialize<ContentCentralProvisioningPlan>(
                    planJson, _json)
                ?? throw new InvalidDataException("The saved Content Central proposal is unreadable.");
            // A null filing-plan column yields null. A column holding JSON "null" throws, because
            // Deserialize returns null.
            var sourceFilingJson = reader.IsDBNull(9) ? null : reader.GetString(9);
            var sourceFilingPlan = sourceFilingJson is null
                ? null
                : JsonSerializer.Deserialize<FilingPlan>(sourceFilingJson, _json)
                    ?? throw new InvalidDataException("The saved Content Central filing proposal is unreadable.");
            if (sourceFilingPlan is not null)
            {
                // A FilingPlan envelope has a tighter boundary than the provisioning
                // plan. Validate it independently so a stored catalog envelope cannot
                // reintroduce an oversized filing rule through this field.
                FilingPlanEvaluator.ValidateInputBounds(sourceFilingPlan);
            }
            // The stored fingerprint gets the same 64-hex-digit check as on save.
            var sourceFingerprint = reader.IsDBNull(10)
                ? null
                : reader.GetString(10);
            if (sourceFingerprint is not null &&
                (sourceFingerprint.Length != 64 ||
                 !sourceFingerprint.All(char.IsAsciiHexDigit)))
            {
                throw new InvalidDataException("The saved Content Central proposal source identity is invalid.");
            }
            var sourceRequestJson = reader.IsDBNull(11)
                ? null
                : reader.GetString(11);
            var sourceProvisioningRequest = sourceRequestJson is null
                ? null
                : JsonSerializer.Deserialize<IntegrationProvisioningRequest>(
                    sourceRequestJson, _json)
                    ?? throw new InvalidDataException("The saved Content Central provisioning request is unreadable.");
            // Catalog names may be larger than creation-time envelope limits;
            // execution metadata validates only ownership and closed identity.
            if (sourceProvisioningRequest is not null)
            {
                ContentCentralIntegrationManager.ValidateStoredProvisioningRequest(
                    sourceProvisioningRequest);
            }
            var sourceBindingJson = reader.IsDBNull(12)
                ? null
                : reader.GetString(12);
            var sourceDestinationBinding = sourceBindingJson is null
                ? null
                : JsonSerializer.Deserialize<JobDestinationBinding>(
                    sourceBindingJson, _json)
                    ?? throw new InvalidDataException("The saved Content Central destination mapping is unreadable.");
            // The binding is re-checked against the stored connection id. As on save, a binding
            // stored without a request fails this check.
            if (sourceDestinationBinding is not null && !PendingSourceBindingMatches(
                jobId, reader.GetString(0), sourceProvisioningRequest,
                    sourceDestinationBinding))
            {
                throw new InvalidDataException("The saved Content Central destination mapping is invalid.");
            }

            if (sourceProvisioningRequest is not null && sourceDestinationBinding is not null)
            {
                ContentCentralIntegrationManager.ValidateReviewedDestinationBinding(
                    sourceProvisioningRequest, sourceDestinationBinding);

                // The inseparable create source-plan predicate is creation
                // evidence only.  Its reviewed filing payload remains bound
                // by the artifact appendix, while Push Keep Local and create
                // Apply do not require Pipeline to re-evaluate it at execution.
                if (sourceProvisioningRequest.Mode == "create-new")
                {
                    if (sourceFilingPlan is null)
                        throw new InvalidDataException("The saved create-new Content Central proposal is missing its filing plan.");
                    ContentCentralIntegrationManager.ValidateCreateSourcePlanMatchesRequest(
                        sourceFilingPlan, sourceProvisioningRequest, sourceDestinationBinding);
                }
            }
            // A stored Apply result must both deserialize and pass ValidateProvisioningResult
            // before it is returned.
            var resultJson = reader.IsDBNull(13) ? null : reader.GetString(13);
            var applyResult = resultJson is null
                ? null
                : JsonSerializer.Deserialize<ContentCentralProvisioningResult>(
                    resultJson, _json)
                    ?? throw new InvalidDataException("The saved Content Central setup result is unreadable.");
            if (applyResult is not null)
                ContentCentralIntegrationManager.ValidateProvisioningResult(applyResult);
            // Nullable Apply columns map to null, and apply_outcome_known becomes true for any
            // non-zero value. The acceptance fingerprint is computed from the raw stored JSON
            // strings, not re-serialized objects, so any textual change to a stored column changes
            // it.
            return new PendingContentCentralProposal(
                reader.GetString(0),
                plan,
                reader.IsDBNull(3) ? null : reader.GetString(3),
                reader.IsDBNull(4) ? null : reader.GetString(4),
                reader.IsDBNull(5) ? null : reader.GetString(5),
                reader.GetInt32(6) != 0,
                reader.IsDBNull(7) ? null : reader.GetString(7),
                reader.IsDBNull(8) ? null : reader.GetString(8),
                sourceFilingPlan,
                sourceFingerprint,
                sourceProvisioningRequest,
                sourceDestinationBinding,
                ProposalAcceptanceFingerprint(
                    planJson, sourceRequestJson, sourceBindingJson,
                    sourceFilingJson, sourceFingerprint),
                applyResult);
        }
    }

    /// <summary>Hashes stored inputs without changing their values. Length
    /// prefixes distinguish null, empty, and adjacency; no canonicalization
    /// or decoding side effect can make a changed predicate compare equal.</summary>
    private static string ProposalAcceptanceFingerprint(
        params string?[] values)
    {
        // Each value contributes an 8-byte little-endian length followed by its UTF-8 bytes. Null
        // is written as length -1 with no bytes, and an empty string as length 0. So ("ab","") and
        // ("a","b") hash differently, and so do null and "". The result is 64 lowercase hex
        // digits, and argument order matters.
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        Span<byte> length = stackalloc byte[8];
        foreach (var value in values)
        {
            var bytes = value is null ? [] : Encoding.UTF8.GetBytes(value);
            BinaryPrimitives.WriteInt64LittleEndian(length,
                value is null ? -1L : bytes.Length);
            hash.AppendData(length);
            if (bytes.Length > 0) hash.AppendData(bytes);
        }
        return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
    }

    /// <summary>
    /// Requires a non-null request, an ordinal match on job and connection, the fixed kind and
    /// authority values, and a non-blank server instance id. Then, for "bind-existing", the status
    /// must be "connected" and the remote catalog id must equal the request's, ignoring case. For
    /// "create-new", the status must be "proposed", catalog id and both revisions must be null, and
    /// the catalog name must match exactly. Any other combination, such as "bind-existing" with
    /// status "proposed", returns false.
    /// </summary>
    private static bool PendingSourceBindingMatches(
        string jobId,
        string connectionId,
        IntegrationProvisioningRequest? request,
        JobDestinationBinding binding)
    {
        // Only reviewable Bind/Create results are eligible. A hardening,
        // attention, or reconnect-owned destination has no complete catalog
        // setup proposal to resume. Holding a migrated local binding alone
        // never recreates this in-memory request.
        return request is not null
            && binding.JobId.Equals(jobId, StringComparison.Ordinal)
            && string.Equals(
                binding.ConnectionId, connectionId, StringComparison.Ordinal)
            && binding.DestinationKind == "content-central"
            && binding.SchemaAuthority == "destination"
            && binding.FilingAuthority == "destination"
            && !string.IsNullOrWhiteSpace(binding.ServerInstanceId)
            && (request.Mode, binding.RemoteCatalogId, binding.RemoteCatalogName,
                    binding.RemoteDeliverySchemaRevision,
                    binding.RemoteFilingRevisionObserved, binding.Status) switch
            {
                ("bind-existing", _, _, _, _, "connected") =>
                    string.Equals(
                        binding.RemoteCatalogId,
                        request.CatalogId,
                        StringComparison.OrdinalIgnoreCase),
                ("create-new", null, _, null, null, "proposed") =>
                    string.Equals(
                        binding.RemoteCatalogName,
                        request.CatalogName,
                        StringComparison.Ordinal),
                _ => false
            };
    }
}
