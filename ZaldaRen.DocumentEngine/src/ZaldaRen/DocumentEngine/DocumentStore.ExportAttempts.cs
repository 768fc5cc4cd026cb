/*
 * Builds read-only export summaries from SQLite and drives each export attempt from start to
 * completion or failure. A summary combines the export row, its delivery and local-recovery effect
 * journal rows, a queued maintenance row, and batch document states, then derives flags and the
 * next recovery action. StartExportAttemptCore opens an attempt and can grant an artifact reseal
 * while the effect journal is untouched. CompleteExport later checks, in one transaction, that the
 * attempt, the sealed artifacts, both verified effects and both locators match the frozen snapshot
 * before it marks everything exported. The failure paths go through FailExportCore, and the state
 * updates here skip rows already in exported, purged or canceled.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Turns a stored export into the display summary, reading effect, maintenance and batch rows
    /// on the way. It never throws for an unreadable effect row or cloud receipt: those read as
    /// null.
    /// </summary>
    private ExportDocumentSummary ToSummary(StoredExport export)
    {
        // A non-null route problem replaces both the shown state, as "delivering", and the failure
        // message in the summary below.
        var effectRouteProblem = CloudRouteWaiting(export);
        // An export frozen with no destination is treated as a filesystem export, so it reads the
        // filesystemDelivery effect.
        var destinationKind = export.Snapshot.Destination?.Kind ?? "filesystem";
        var deliveryEffect = destinationKind == "content-central"
            ? TryGetExportEffect(export.Snapshot.ExportId, "contentCentralDelivery")
            : TryGetExportEffect(export.Snapshot.ExportId, "filesystemDelivery");
        var localRecoveryEffect = TryGetExportEffect(export.Snapshot.ExportId, "localRecovery");
        var maintenance = TryGetExportMaintenanceSummary(export.Snapshot.ExportId);
        // The receipt is only parsed for the content-central kind. A malformed receipt is
        // swallowed, so the cloud document fields stay null instead of breaking the whole listing.
        ContentCentralDocumentReceipt? cloudReceiptValue = null;
        if (destinationKind == "content-central" &&
            deliveryEffect?.ReceiptJson is { } receiptJson)
        {
            try { cloudReceiptValue = JsonSerializer.Deserialize<ContentCentralDocumentReceipt>(receiptJson, _json); }
            catch (JsonException) { }
        }
        // A request counts as committed only when the effect holds an operation id that parses as
        // a non-empty Guid. A null, non-Guid or Guid.Empty value means nothing was sent under a
        // durable identity.
        var cloudRequestCommitted = deliveryEffect is not null &&
            Guid.TryParse(deliveryEffect.OperationId, out var committedRequestId) &&
            committedRequestId != Guid.Empty;
        // A cancellation is in progress when the effect is in the canceling state, or when it
        // failed with either cancel failure code.
        var cloudCancellationRequested = deliveryEffect?.State == "canceling" ||
                                         deliveryEffect?.FailureCode is "content-central-cancel-requested"
                                             or "content-central-cancel-outcome-uncertain";
        var cloudIdentityChanged = deliveryEffect?.FailureCode == "content-central-request-identity-changed";
        // True when the delivery effect has reached failed, canceled or verified, so no
        // reconciliation is pending.
        var cloudResult = deliveryEffect?.State is "failed" or "canceled" or "verified";
        // The cloud request was committed and is still running or uncertain with no receipt, and
        // no cancel, identity change or final result overrides it. This is the window in which the
        // remote outcome must be reconciled.
        var cloudReconciliationWaiting = destinationKind == "content-central" &&
                                         !cloudCancellationRequested &&
                                         !cloudIdentityChanged &&
                                         !cloudResult &&
                                         cloudRequestCommitted &&
                                         deliveryEffect is
                                         {
                                             State: "running" or "uncertain",
                                             ReceiptJson: null
                                         };
        // Tells the summary that a committed request still has no remote document id to show.
        var cloudReceiptNeedsRecovery = cloudReconciliationWaiting && cloudReceiptValue?.DocumentId is null;
        // Both effects are pending with a known outcome, and delivery never recorded an operation
        // id, receipt or reconciliation token. That proves nothing reached the destination before
        // the export failed.
        var effectPreCommitUncertainty = deliveryEffect is
        {
            State: "pending",
            OutcomeKnown: true,
            OperationId: null,
            ReceiptJson: null,
            ReconciliationToken: null
        } &&
        localRecoveryEffect is { State: "pending", OutcomeKnown: true };
        // A failed export can be returned for review when nothing was committed, or when a cloud
        // delivery ended failed or canceled with a known outcome and no receipt (except an
        // idempotency_conflict). In both cases its batch document must still be frozen for this
        // export.
        var returnable = export.State == "failed" &&
                         (effectPreCommitUncertainty ||
                          (destinationKind == "content-central" &&
                           deliveryEffect is
                           {
                               State: "failed" or "canceled",
                               OutcomeKnown: true,
                               ReceiptJson: null
                           } &&
                           deliveryEffect.FailureCode != "idempotency_conflict")) &&
                         HasReturnableFrozenDocument(export.Snapshot);
        // The branches are tried in order and the first match wins. For example, a running cloud
        // effect with a committed Guid and no receipt document id yields "cancel". A verified
        // delivery whose local recovery is still pending on a failed export yields
        // "complete-local-recovery".
        string? deliveryRecoveryAction;
        if (destinationKind != "content-central")
        {
            deliveryRecoveryAction = null;
        }
        else if (cloudIdentityChanged || deliveryEffect?.State is "failed" or "canceled")
        {
            deliveryRecoveryAction = null;
        }
        else if (cloudCancellationRequested && cloudRequestCommitted && cloudReceiptValue?.DocumentId is null)
        {
            deliveryRecoveryAction = "reconcile-cancellation";
        }
        else if (deliveryEffect?.State == "verified" && localRecoveryEffect?.State != "verified" &&
                 export.State is not ("exported" or "purged"))
        {
            deliveryRecoveryAction = "complete-local-recovery";
        }
        else if (deliveryEffect?.State == "running" &&
                 cloudRequestCommitted && cloudReceiptValue?.DocumentId is null)
        {
            deliveryRecoveryAction = "cancel";
        }
        else
        {
            // The fallback offers a delivery retry only for exports that are failed or uncertain.
            deliveryRecoveryAction = export.State is "failed" or "uncertain" ? "retry-delivery" : null;
        }
        // The failure code falls back to the maintenance attention code. The exception route,
        // reason and deleted flag are filled only for exception snapshots. The destination root is
        // exposed only when the snapshot has neither an exception nor a cloud destination id.
        return new ExportDocumentSummary(
            export.Snapshot.ExportId,
            export.Snapshot.JobId,
            export.Snapshot.JobName,
            export.Snapshot.BatchId,
            export.Snapshot.DocumentId,
            export.Snapshot.DocumentType.Name,
            effectRouteProblem is null ? export.State : "delivering",
            export.Snapshot.Name.PreferredBaseName,
            export.Snapshot.Name.ResolvedBaseName,
            export.Snapshot.Name.LogicalFolders,
            export.Snapshot.FrozenAtUtc,
            export.VerifiedAtUtc,
            export.DestinationLocator,
            export.LocalPackagePath,
            export.PurgeEligibleAtUtc,
            export.FailureCode ?? maintenance?.AttentionCode,
            effectRouteProblem ?? export.FailureMessage,
            export.Artifacts,
            destinationKind,
            cloudReceiptValue?.DocumentId,
            cloudReceiptValue?.Filename,
            cloudReceiptValue?.LogicalFolders,
            cloudReceiptValue?.DisplayFilename,
            cloudReceiptValue?.IndexingState,
            cloudReceiptValue?.WorkflowState,
            deliveryEffect?.State,
            localRecoveryEffect?.State,
            deliveryEffect?.OutcomeKnown,
            cloudReceiptNeedsRecovery,
            returnable,
            deliveryRecoveryAction,
            maintenance?.State,
            maintenance?.Kind,
            maintenance?.Message,
            maintenance?.AttemptCount,
            maintenance?.NextAttemptAtUtc,
            export.Snapshot.Exception is null ? null : ExceptionsExportRoute,
            export.Snapshot.Exception?.Reason,
            export.Snapshot.Exception?.ReasonText,
            export.Snapshot.Exception?.TeachId,
            export.Snapshot.Exception is null
                ? null
                : IsExportedDocumentDeleted(export.Snapshot),
            export.Snapshot.Exception is null && export.Snapshot.Destination?.CloudDestinationId is null
                ? export.Snapshot.DestinationRoot
                : null,
            export.Snapshot.Destination?.CloudDestinationId);
    }

    /// <summary>
    /// True when the batch document for this job, batch and document is in the 'deleted' workflow
    /// state. EXISTS yields 0 or 1, so any non-zero value means deleted.
    /// </summary>
    private bool IsExportedDocumentDeleted(ExportSnapshot snapshot)
    {
        using var gate = Enter(nameof(IsExportedDocumentDeleted));
        using var command = _connection.CreateCommand();
        command.CommandText = """
SELECT EXISTS(SELECT 1 FROM batch_documents
    WHERE job_id = $jobId AND batch_id = $batchId AND document_id = $documentId AND workflow_state = 'deleted');
""";
        command.Parameters.AddWithValue("$jobId", snapshot.JobId);
        command.Parameters.AddWithValue("$batchId", snapshot.BatchId);
        command.Parameters.AddWithValue("$documentId", snapshot.DocumentId);
        return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture) != 0;
    }

    /// <summary>
    /// True only while the batch document is still frozen and still linked to this export id. Once
    /// it is exported or relinked, the export is no longer returnable.
    /// </summary>
    private bool HasReturnableFrozenDocument(ExportSnapshot snapshot)
    {
        using var command = _connection.CreateCommand();
        command.CommandText = """
SELECT EXISTS(
    SELECT 1 FROM batch_documents
    WHERE batch_id=$batchId AND document_id=$documentId
      AND workflow_state='frozen' AND export_id=$exportId);
""";
        command.Parameters.AddWithValue("$batchId", snapshot.BatchId);
        command.Parameters.AddWithValue("$documentId", snapshot.DocumentId);
        command.Parameters.AddWithValue("$exportId", snapshot.ExportId);
        // EXISTS yields a 0 or 1 long, and a null scalar is read as 0, so the method returns true
        // only for 1.
        return Convert.ToInt32((long)(command.ExecuteScalar() ?? 0L), CultureInfo.InvariantCulture) == 1;
    }

    /// <summary>
    /// Only InvalidDataException from GetExportEffect is mapped to null. Any other exception still
    /// propagates to the summary caller.
    /// </summary>
    private StoredExportEffect? TryGetExportEffect(string exportId, string effectKind)
    {
        try { return GetExportEffect(exportId, effectKind); }
        catch (InvalidDataException) { return null; }
    }

    /// <summary>
    /// The export's latest queued cleanup or purge, as a summary shows it: quarantined work needs
    /// attention, leased work is running, other work is scheduled. Null when none is queued or
    /// the row cannot be read.
    /// </summary>
    private ExportMaintenanceSummary? TryGetExportMaintenanceSummary(string exportId)
    {
        using var _ = Enter(nameof(TryGetExportMaintenanceSummary));
        using var command = _connection.CreateCommand();
        // "quarantined_at IS NULL" sorts quarantined rows (0) ahead of unquarantined ones (1),
        // then newest rowid first. For example, a quarantined row with rowid 3 beats a fresh row
        // with rowid 7.
        command.CommandText = """
            SELECT kind, attempt_count, next_attempt_at, quarantined_at, attention_code, lease_token, lease_expires_at
            FROM export_maintenance_queue WHERE export_id=$exportId
            ORDER BY quarantined_at IS NULL, rowid DESC LIMIT 1;
            """;
        command.Parameters.AddWithValue("$exportId", exportId);
        try
        {
            using var reader = command.ExecuteReader();
            if (!reader.Read()) return null;
            var kind = reader.IsDBNull(0) ? null : reader.GetString(0);
            // A null attempt count reads as zero attempts.
            var attempts = reader.IsDBNull(1) ? 0 : reader.GetInt32(1);
            // Timestamps are parsed with the invariant culture. An unparseable value raises
            // FormatException, which the catch below turns into a null summary.
            DateTimeOffset? next = reader.IsDBNull(2) ? null : DateTimeOffset.Parse(reader.GetString(2), CultureInfo.InvariantCulture);
            var code = reader.IsDBNull(4) ? null : reader.GetString(4);
            // Only the "retention-purge" kind gets the backup-copy wording. Every other kind,
            // including a null kind, is described as export cleanup.
            var what = kind == "retention-purge" ? "Removing the retained backup copy" : "Export cleanup";
            // Quarantined work reports its attention code (or "stopped") and no next attempt time,
            // because it will not be retried on its own.
            if (!reader.IsDBNull(3))
                return new ExportMaintenanceSummary("needs-attention", kind, code,
                    $"{what} needs attention ({code ?? "stopped"}).", attempts, null);
            // Work counts as running only when a lease token exists and its expiry is still in the
            // future. An expired lease shows as scheduled again.
            var leased = !reader.IsDBNull(5) && !reader.IsDBNull(6)
                && DateTimeOffset.Parse(reader.GetString(6), CultureInfo.InvariantCulture) > DateTimeOffset.UtcNow;
            return leased
                ? new ExportMaintenanceSummary("running", kind, null, $"{what} is running.", attempts, next)
                : new ExportMaintenanceSummary("scheduled", kind, null, $"{what} is scheduled.", attempts, next);
        }
        catch (Exception exception) when (exception is FormatException or InvalidCastException)
        {
            // A row with bad timestamps or column types is reported the same way as no queued
            // work.
            return null;
        }
    }

    /// <summary>
    /// Collects every document id in the batch that has a return hold, read inside the caller's
    /// transaction so it sees that transaction's uncommitted writes. The ordinal set collapses
    /// duplicate hold rows.
    /// </summary>
    private HashSet<string> ReturnedForReviewDocumentIds(SqliteTransaction transaction, string batchId)
    {
        using var command = transaction.Connection!.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT document_id FROM export_return_holds WHERE batch_id=$batchId;";
        command.Parameters.AddWithValue("$batchId", batchId);
        var result = new HashSet<string>(StringComparer.Ordinal);
        using var reader = command.ExecuteReader();
        while (reader.Read()) result.Add(reader.GetString(0));
        return result;
    }

    /// <summary>
    /// An export frozen without a generator identity and never packaged takes the installed PDF
    /// builder's identity before its first package, so a later rebuild uses the same generator.
    /// </summary>
    internal StoredExport AdoptInstalledPdfBuilderBeforeFirstPackage(StoredExport item)
    {
        // Nothing is adopted once a generator is recorded or any artifact exists, because a
        // packaged export must keep the identity it was built with.
        if (item.Snapshot.Generator is not null || item.Artifacts.Count > 0) return item;
        var snapshot = item.Snapshot with { Generator = new ExportGeneratorSnapshot(
            DocumentPipeline.ProductVersion, ExportArtifactBuilder.CurrentBuilderVersion) };
        using var gate = Enter(nameof(AdoptInstalledPdfBuilderBeforeFirstPackage));
        using var command = _connection.CreateCommand();
        // The guard re-checks in SQL that the stored snapshot still lacks a generator and the
        // export is not terminal. A concurrent writer or a finished export therefore leaves the
        // row unchanged.
        command.CommandText = """
UPDATE document_exports SET snapshot_json=$snapshot,updated_at=$now
WHERE export_id=$exportId AND json_valid(snapshot_json)
  AND json_extract(snapshot_json,'$.generator') IS NULL
  AND state NOT IN ('exported','purged','canceled');
""";
        command.Parameters.AddWithValue("$snapshot", JsonSerializer.Serialize(snapshot, _json));
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("$exportId", snapshot.ExportId);
        // The caller gets the new snapshot only when exactly one row was rewritten. Otherwise it
        // keeps the original item, which still matches what is stored.
        return command.ExecuteNonQuery() == 1 ? item with { Snapshot = snapshot } : item;
    }

    /// <summary>
    /// Opens a "building" attempt and returns whether this call was granted authority to reseal the
    /// export's artifacts.
    /// </summary>
    public bool StartExportArtifactBuildAttempt(string exportId, int attemptNumber)
        => StartExportAttemptCore(exportId, attemptNumber, "building", authorizeArtifactReseal: true);

    /// <summary>
    /// Opens an attempt in the caller's state with no reseal request, so the core always returns
    /// false and the result is dropped.
    /// </summary>
    public void StartExportAttempt(string exportId, int attemptNumber, string state)
        => StartExportAttemptCore(exportId, attemptNumber, state, authorizeArtifactReseal: false);

    /// <summary>
    /// Records the attempt and moves the export into the given state in one transaction. It returns
    /// the reseal authority, which is granted only to a build start and only under the checks
    /// below.
    /// </summary>
    private bool StartExportAttemptCore(string exportId, int attemptNumber, string state,
        bool authorizeArtifactReseal)
    {
        using var gate = Enter(nameof(StartExportAttemptCore));
        using var transaction = _connection.BeginTransaction();
        var resealAuthorized = false;
        if (authorizeArtifactReseal)
        {
            using var authority = _connection.CreateCommand();
            authority.Transaction = transaction;
            // Counts, for this export, all delivery effects and those still pristine (pending,
            // never attempted, known outcome, no ids, fingerprint, token or receipt). It does the
            // same for localRecovery.
            authority.CommandText = """
SELECT exported.state,exported.failure_code,
       (SELECT COUNT(*) FROM export_effects effect
        WHERE effect.export_id=exported.export_id
          AND effect.effect_kind IN ('filesystemDelivery','contentCentralDelivery')),
       (SELECT COUNT(*) FROM export_effects effect
        WHERE effect.export_id=exported.export_id
          AND effect.effect_kind IN ('filesystemDelivery','contentCentralDelivery')
          AND effect.state='pending' AND effect.attempt_count=0
          AND effect.outcome_known=1 AND effect.operation_id IS NULL
          AND effect.request_fingerprint IS NULL
          AND effect.reconciliation_token IS NULL
          AND effect.receipt_json IS NULL),
       (SELECT COUNT(*) FROM export_effects effect
        WHERE effect.export_id=exported.export_id
          AND effect.effect_kind='localRecovery'),
       (SELECT COUNT(*) FROM export_effects effect
        WHERE effect.export_id=exported.export_id
          AND effect.effect_kind='localRecovery'
          AND effect.state='pending' AND effect.attempt_count=0
          AND effect.outcome_known=1 AND effect.operation_id IS NULL
          AND effect.request_fingerprint IS NULL
          AND effect.reconciliation_token IS NULL
          AND effect.receipt_json IS NULL)
FROM document_exports exported
WHERE exported.export_id=$exportId LIMIT 1;
""";
            authority.Parameters.AddWithValue("$exportId", exportId);
            using var reader = authority.ExecuteReader();
            // A missing export row means no journal to check, and it stops the attempt before
            // anything is written.
            if (!reader.Read())
                throw new InvalidDataException("The export effect journal is missing.");
            var exportState = reader.GetString(0);
            var failureCode = reader.IsDBNull(1) ? null : reader.GetString(1);
            // A reseal is allowed only before delivery could have started: the export is frozen or
            // building, or it failed with one of the two data or profile codes.
            var terminalEffectFailure = exportState is "frozen" or "building" ||
                ( exportState == "failed" &&
                    failureCode is "invalid-export-data" or "unsupported-artifact-profile");
            // Each count must be exactly 1. For example, counts 1,1,1,0 mean the recovery effect
            // was already touched, so the reseal is refused.
            resealAuthorized = terminalEffectFailure &&
                reader.GetInt32(2) == 1 && reader.GetInt32(3) == 1 &&
                reader.GetInt32(4) == 1 && reader.GetInt32(5) == 1;
        }
        using (var insert = _connection.CreateCommand())
        {
            insert.Transaction = transaction;
            // INSERT OR IGNORE makes repeating the same attempt number harmless. The detail column
            // records that this attempt was granted a reseal.
            insert.CommandText = """
INSERT OR IGNORE INTO export_attempts(export_id, attempt_number, started_at, outcome, detail)
VALUES($exportId, $attempt, $started, 'running', $detail);
""";
            insert.Parameters.AddWithValue("$exportId", exportId);
            insert.Parameters.AddWithValue("$attempt", attemptNumber);
            insert.Parameters.AddWithValue("$started", DateTimeOffset.UtcNow.ToString("O"));
            insert.Parameters.AddWithValue("$detail",
                resealAuthorized ? "artifact-reseal-authorized" : DBNull.Value);
            var inserted = insert.ExecuteNonQuery();
            // When the attempt row already existed, the reseal is withdrawn, so only the call that
            // created the attempt can hold that authority. The state update below still runs.
            if (authorizeArtifactReseal && inserted != 1)
                resealAuthorized = false;
        }
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        // MAX keeps attempt_count from moving backwards on an older attempt number, and stale
        // failure details are cleared for the new attempt.
        command.CommandText = """
UPDATE document_exports
SET state = $state, attempt_count = MAX(attempt_count, $attempt),
    failure_code = NULL, failure_message = NULL, updated_at = $updated
WHERE export_id = $exportId AND state NOT IN ('exported', 'purged', 'canceled');
""";
        command.Parameters.AddWithValue("$state", state);
        command.Parameters.AddWithValue("$attempt", attemptNumber);
        command.Parameters.AddWithValue("$updated", DateTimeOffset.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("$exportId", exportId);
        // A terminal or missing export throws before Commit. Disposing the uncommitted transaction
        // rolls back the attempt row inserted above.
        if (command.ExecuteNonQuery() != 1)
            throw new InvalidOperationException("That export is already terminal or no longer exists.");
        transaction.Commit();
        return resealAuthorized;
    }

    /// <summary>
    /// Marks an export as exported after a delivery attempt. It accepts only the current delivering
    /// attempt and rejects any mismatch with the frozen snapshot before it writes.
    /// </summary>
    public void CompleteExport(string exportId, int attemptNumber, string destinationLocator,
        string localPackagePath, IReadOnlyList<ExportArtifact> artifacts,
        DateTimeOffset? purgeEligibleAtUtc)
    {
        if (attemptNumber <= 0) throw new ArgumentOutOfRangeException(nameof(attemptNumber));
        // The artifact set is checked before the gate or transaction is taken, so a malformed call
        // fails without touching the database.
        if (!ExportArtifactBuilder.IsCompleteArtifactSet(artifacts))
            throw new InvalidDataException("A completed export must publish its exact sealed artifacts.");
        var installationId = GetInstallationId();
        using var gate = Enter(nameof(CompleteExport));
        using var handOff = DurableHandOff("export-complete");
        using var transaction = _connection.BeginTransaction();
        var completedUtc = DateTimeOffset.UtcNow;
        ExportSnapshot snapshot;
        string artifactsJson;
        using (var authority = _connection.CreateCommand())
        {
            authority.Transaction = transaction;
            // Reads the snapshot and sealed artifacts only for the export in 'delivering' whose
            // attempt_count equals this attempt. A stale or newer attempt cannot complete it.
            authority.CommandText = """
SELECT snapshot_json,artifacts_json
FROM document_exports
WHERE export_id=$exportId AND state='delivering'
  AND attempt_count=$attempt
LIMIT 1;
""";
            authority.Parameters.AddWithValue("$exportId", exportId);
            authority.Parameters.AddWithValue("$attempt", attemptNumber);
            using var reader = authority.ExecuteReader();
            if (!reader.Read())
                throw new InvalidOperationException(
                    "Only the exact current delivery attempt can complete this export.");
            snapshot = JsonSerializer.Deserialize<ExportSnapshot>(reader.GetString(0), _json) ??
                       throw new InvalidDataException(
                           "The completed export snapshot is unreadable.");
            artifactsJson = reader.GetString(1);
        }
        // A null artifacts document becomes an empty list, so the count check below decides
        // whether that is acceptable.
        var expectedArtifacts = JsonSerializer.Deserialize<List<ExportArtifact>>(
            artifactsJson, _json) ?? [];
        // The published artifacts must match the sealed ones both in the expected count for this
        // snapshot and in identity.
        if (expectedArtifacts.Count != ExportArtifactBuilder.ExpectedArtifactCount(snapshot) ||
            !SameArtifactIdentities(expectedArtifacts, artifacts))
            throw new InvalidDataException(
                "The completed package does not match the artifact identities sealed for this export.");
        var destinationKind = snapshot.Destination?.Kind ?? "filesystem";
        // The destination kind fixes which delivery effect must be verified. Any kind other than
        // the two known ones is rejected.
        var deliveryEffectKind = destinationKind switch
        {
            "filesystem" => "filesystemDelivery",
            "content-central" => "contentCentralDelivery",
            _ => throw new InvalidDataException("The frozen export has an unsupported destination kind.")
        };
        var effects = new List<StoredExportEffect>();
        using (var effectsCommand = _connection.CreateCommand())
        {
            effectsCommand.Transaction = transaction;
            effectsCommand.CommandText = """
SELECT effect_id,export_id,effect_kind,destination_binding_id,state,attempt_count,
       operation_id,request_fingerprint,outcome_known,retry_after,reconciliation_token,
       safe_failure_code,receipt_json
FROM export_effects
WHERE export_id=$exportId
  AND effect_kind IN (
      'filesystemDelivery','contentCentralDelivery','localRecovery')
ORDER BY effect_kind;
""";
            effectsCommand.Parameters.AddWithValue("$exportId", exportId);
            using var reader = effectsCommand.ExecuteReader();
            while (reader.Read())
            {
                effects.Add(new StoredExportEffect(
                    reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3),
                    reader.GetString(4), reader.GetInt32(5),
                    reader.IsDBNull(6) ? null : reader.GetString(6),
                    reader.IsDBNull(7) ? null : reader.GetString(7),
                    reader.GetInt32(8) == 1,
                    reader.IsDBNull(9) ? null : reader.GetString(9),
                    reader.IsDBNull(10) ? null : reader.GetString(10),
                    reader.IsDBNull(11) ? null : reader.GetString(11),
                    reader.IsDBNull(12) ? null : reader.GetString(12)));
            }
        }
        var deliveryEffects = effects.Where(value => value.EffectKind is
            "filesystemDelivery" or "contentCentralDelivery").ToList();
        var recoveryEffects = effects.Where(value => value.EffectKind == "localRecovery").ToList();
        // Completion needs exactly one delivery effect of the frozen kind and one local recovery
        // effect, both verified with a known outcome. A duplicate, a missing row or any pending
        // state throws.
        if (deliveryEffects.Count != 1 || recoveryEffects.Count != 1 ||
            deliveryEffects[0].EffectKind != deliveryEffectKind ||
            deliveryEffects[0] is not { State: "verified", OutcomeKnown: true } ||
            recoveryEffects[0] is not { State: "verified", OutcomeKnown: true })
            throw new InvalidOperationException(
                "The frozen destination and local recovery effects must both be durably verified before completion.");
        // A snapshot with no destination binding expects its effects under "legacy-filesystem".
        var expectedDestinationBindingId = snapshot.Destination?.BindingId ??
            "legacy-filesystem";
        if (!string.Equals(deliveryEffects[0].DestinationBindingId,
                expectedDestinationBindingId, StringComparison.Ordinal) ||
            !string.Equals(recoveryEffects[0].DestinationBindingId,
                expectedDestinationBindingId, StringComparison.Ordinal))
            throw new InvalidDataException(
                "The verified export effects do not belong to the frozen destination binding.");
        if (destinationKind == "content-central")
        {
            // The cloud receipt must validate against the snapshot, the sealed artifacts and this
            // installation.
            var verified = ContentCentralExportAdapter.ValidateVerifiedReceiptForCompletion(
                snapshot, expectedArtifacts, deliveryEffects[0], installationId, _json) ??
                throw new InvalidDataException(
                    "The verified Content Central effect has no complete committed receipt proof.");
            // For example, a receipt document id D42 requires the locator "content-central:D42",
            // compared ordinally.
            var expectedLocator = "content-central:" + verified.Receipt.DocumentId;
            if (!string.Equals(destinationLocator, expectedLocator, StringComparison.Ordinal))
                throw new InvalidDataException("The completed Content Central locator does not match its verified receipt.");
        }
        else if (!string.IsNullOrWhiteSpace(snapshot.DestinationRoot))
        {
            // Preserve the immutable business shape from the frozen snapshot.
            // Do not revalidate today's editable settings on crash recovery.
            var expectedLocator = FileSystemExportAdapter.DeliveryLocator(
                snapshot, snapshot.DestinationRoot);
            if (!SameCanonicalExportPath(destinationLocator, expectedLocator))
                throw new InvalidDataException(
                    "The completed filesystem locator does not match the frozen destination.");
        }
        // A snapshot with no local store root uses the default retained store root to build the
        // expected package path.
        var localRoot = snapshot.LocalStoreRoot ?? DefaultExportedStoreRoot();
        var expectedLocalPackagePath = FileSystemExportAdapter.RetainedPackageLocator(
            snapshot, localRoot);
        if (!SameCanonicalExportPath(localPackagePath, expectedLocalPackagePath))
            throw new InvalidDataException(
                "The completed local recovery locator does not match the frozen storage root.");
        using (var attempt = _connection.CreateCommand())
        {
            attempt.Transaction = transaction;
            // The attempt row must still be running and open. If it already finished, the method
            // throws and nothing in this transaction is committed.
            attempt.CommandText = """
UPDATE export_attempts
SET completed_at=$completed,outcome='exported',detail=NULL
WHERE export_id=$exportId AND attempt_number=$attempt
  AND outcome='running' AND completed_at IS NULL;
""";
            attempt.Parameters.AddWithValue("$completed", completedUtc.ToString("O"));
            attempt.Parameters.AddWithValue("$exportId", exportId);
            attempt.Parameters.AddWithValue("$attempt", attemptNumber);
            if (attempt.ExecuteNonQuery() != 1)
                throw new InvalidOperationException(
                    "The exact current export attempt is no longer running.");
        }
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            // Repeating the delivering, attempt and exact artifacts_json checks inside the UPDATE
            // makes a change made after the reads above fail the update.
            command.CommandText = """
UPDATE document_exports
SET state = 'exported', verified_at = $verified,
    destination_locator = $locator, local_package_path = $local,
    purge_eligible_at = $purge,
    failure_code = NULL, failure_message = NULL, updated_at = $verified
WHERE export_id = $exportId AND state='delivering'
  AND attempt_count=$attempt AND artifacts_json=$artifacts;
""";
            command.Parameters.AddWithValue("$verified", completedUtc.ToString("O"));
            command.Parameters.AddWithValue("$locator", destinationLocator);
            command.Parameters.AddWithValue("$local", localPackagePath);
            command.Parameters.AddWithValue("$purge", (object?)purgeEligibleAtUtc?.ToString("O") ?? DBNull.Value);
            command.Parameters.AddWithValue("$attempt", attemptNumber);
            command.Parameters.AddWithValue("$artifacts", artifactsJson);
            command.Parameters.AddWithValue("$exportId", exportId);
            if (command.ExecuteNonQuery() != 1)
                throw new InvalidOperationException(
                    "The current delivery or sealed package changed before export completion.");
        }
        using (var review = _connection.CreateCommand())
        {
            review.Transaction = transaction;
            // Exactly one frozen batch document must move to 'exported' with the export. Zero rows
            // means the document was unlinked or already changed.
            review.CommandText = """
UPDATE batch_documents SET workflow_state = 'exported'
WHERE export_id = $exportId AND workflow_state = 'frozen';
""";
            review.Parameters.AddWithValue("$exportId", exportId);
            if (review.ExecuteNonQuery() != 1)
                throw new InvalidOperationException("The frozen document no longer belongs to that export.");
        }
        // Cleanup and the optional retention purge are queued in the same transaction, so they
        // commit only together with the exported state.
        EnqueueStagingCleanup(transaction, snapshot, completedUtc);
        if (purgeEligibleAtUtc is { } retentionDateUtc)
            EnqueueRetentionPurge(transaction, snapshot, retentionDateUtc);
        transaction.Commit();
    }

    /// <summary>
    /// Compares two absolute paths after normalising them and trimming trailing separators,
    /// ignoring case. For example, "C:\Out\A\" and "c:\out\a" match. Any empty, blank or relative
    /// path never matches.
    /// </summary>
    private static bool SameCanonicalExportPath(string left, string right)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right) ||
            !Path.IsPathFullyQualified(left) || !Path.IsPathFullyQualified(right)) return false;
        var canonicalLeft = Path.GetFullPath(left).TrimEnd(
            Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var canonicalRight = Path.GetFullPath(right).TrimEnd(
            Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return canonicalLeft.Equals(canonicalRight, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Ends an attempt as failed, or as uncertain when the caller says the outcome is unknown.
    /// </summary>
    public void FailExport(string exportId, int attemptNumber, string code, string message, bool uncertain)
    {
        using var gate = Enter(nameof(FailExport));
        using var transaction = _connection.BeginTransaction();
        // Commits only when the export row changed. For a terminal or missing export, the
        // transaction is dropped and nothing is recorded.
        if (FailExportCore(transaction, exportId, attemptNumber, code, message, uncertain))
            transaction.Commit();
    }

    /// <summary>
    /// Ends an attempt with the uncertainty worked out from the journaled effects instead of the
    /// caller's judgement.
    /// </summary>
    public void FailExportFromDurableEffectState(string exportId, int attemptNumber,
        string code, string message)
    {
        using var gate = Enter(nameof(FailExportFromDurableEffectState));
        using var transaction = _connection.BeginTransaction();
        var effectCount = 0;
        var uncertain = false;
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = """
SELECT state,outcome_known
FROM export_effects
WHERE export_id=$exportId
  AND effect_kind IN (
      'filesystemDelivery','contentCentralDelivery','localRecovery')
ORDER BY effect_kind;
""";
            command.Parameters.AddWithValue("$exportId", exportId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                effectCount++;
                var state = reader.GetString(0);
                // Any effect whose outcome is not known, or whose state is uncertain, makes the
                // whole failure uncertain.
                if (reader.GetInt32(1) != 1 || state == "uncertain") uncertain = true;
            }
        }
        // A complete journal has exactly two rows, one delivery and one local recovery. For
        // example, only a delivery row gives a count of 1 and is treated as uncertain.
        if (effectCount != 2) uncertain = true;
        if (FailExportCore(transaction, exportId, attemptNumber, code, message, uncertain))
            transaction.Commit();
    }

    private bool FailExportCore(SqliteTransaction transaction, string exportId,
        int attemptNumber, string code, string message, bool uncertain)
    {
        // The same word is written to the export state and to the attempt record.
        var state = uncertain ? "uncertain" : "failed";
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = """
UPDATE document_exports
SET state = $state, failure_code = $code, failure_message = $message,
    updated_at = $updated
WHERE export_id = $exportId AND state NOT IN ('exported', 'purged', 'canceled');
""";
            command.Parameters.AddWithValue("$state", state);
            command.Parameters.AddWithValue("$code", code);
            command.Parameters.AddWithValue("$message", message);
            command.Parameters.AddWithValue("$updated", DateTimeOffset.UtcNow.ToString("O"));
            command.Parameters.AddWithValue("$exportId", exportId);
            // A terminal or missing export returns false instead of throwing, and the attempt row
            // is left as it was.
            if (command.ExecuteNonQuery() != 1) return false;
        }
        // The attempt is closed with the same state and message inside the caller's transaction,
        // so it commits or rolls back together with the export row.
        FinishAttempt(transaction, exportId, attemptNumber, state, message);
        return true;
    }
}
