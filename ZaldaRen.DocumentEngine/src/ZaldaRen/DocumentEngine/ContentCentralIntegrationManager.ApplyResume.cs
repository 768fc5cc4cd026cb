/*
 * Carries a reviewed catalog setup through to a saved export configuration, whether it is a first
 * apply or a resume after an interruption. It first checks the saved proposal against the caller's
 * identifiers, the job and the saved request. It then records the apply and gets an operation in
 * one of three ways: it adopts a stored completed result, follows a recorded operation, or claims
 * a dispatch lease and sends the plan. Every observed operation state is written to the store
 * before the next remote call, and a running operation is polled with bounded delays. A completed
 * result is checked against the remote catalog and turned into a destination binding and export
 * settings, which are saved together. If that local step fails validation, it is marked
 * reconciliation-needed so a later call can retry it.
 */
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class ContentCentralIntegrationManager : IDisposable
{
    /// <summary>
    /// Resumes a durable local apply. If ZaldaRen died after Content Central returned an operation, that same operation is polled and adopted; no replacement setup is requested for already
    /// accepted work.
    /// </summary>
    public async Task<ExportConfigurationResult> ResumeAcceptedPlanApplyAsync(
        string jobId,
        string connectionId,
        string planId,
        string planFingerprint,
        string idempotencyKey,
        CancellationToken cancellationToken)
    {
        // Checked before any store access, so a call that is already cancelled leaves no
        // pending-apply record behind.
        cancellationToken.ThrowIfCancellationRequested();
        // The proposal is found by job id alone. Connection, plan id and fingerprint are compared
        // against it below rather than used in the lookup.
        PendingContentCentralProposal proposal = _store.GetPendingContentCentralProposal(jobId)
            ?? throw new InvalidDataException(
                "That Content Central proposal expired or is no longer available. Prepare it again before applying.");
        // The flag is true once an idempotency key was stored, meaning an apply already started.
        // The same check serves both first applies and recoveries.
        ValidateProvisioningPlan(proposal.Plan, proposal.ApplyIdempotencyKey is not null);
        // The connection id is compared case-sensitively, while plan id and fingerprint ignore
        // case. Any mismatch means the caller reviewed a different proposal.
        if (!proposal.ConnectionId.Equals(connectionId, StringComparison.Ordinal)
            || !proposal.Plan.PlanId.Equals(planId, StringComparison.OrdinalIgnoreCase)
            || !proposal.Plan.PlanFingerprint.Equals(planFingerprint, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                "The Content Central proposal no longer matches the reviewed setup. Prepare and review it again.");
        }
        // Blockers and a missing saved request or binding stop only a first apply. Once an
        // idempotency key exists, work may already be accepted remotely, so recovery continues
        // with whatever was saved.
        if (proposal.ApplyIdempotencyKey is null && proposal.Plan.Blockers.Count > 0)
        {
            throw new InvalidDataException(
                "Content Central reported blockers in this setup proposal. Resolve them and prepare the proposal again before applying it.");
        }
        if (proposal.ApplyIdempotencyKey is null
            && (proposal.SourceProvisioningRequest is null || proposal.SourceDestinationBinding is null))
        {
            throw new InvalidDataException(
                "This setup proposal was prepared by an older ZaldaRen version. Prepare and review it again before applying.");
        }

        // The ?? applies to the result of ContentCentralView, not to the lookup. SingleOrDefault
        // throws if more than one job has this id.
        JobDefinition job = _store.ContentCentralView(_store.ListJobs().SingleOrDefault(candidate => candidate.Id == jobId))
            ?? throw new InvalidDataException("That job no longer exists.");
        // The saved request must belong to this installation and to this job, whose id is compared
        // through StableGuid("job:" + id). A filing plan must be absent exactly when the mode is
        // "bind-existing". Example: "create-new" with a null plan gives true != false, which
        // throws.
        if (proposal.SourceProvisioningRequest is { } sourceRequest)
        {
            if (!sourceRequest.InstallationId.Equals(_store.GetInstallationId(), StringComparison.OrdinalIgnoreCase)
                || !sourceRequest.JobId.Equals(StableGuid("job:" + job.Id), StringComparison.OrdinalIgnoreCase)
                || (proposal.SourceFilingPlan is null) != sourceRequest.Mode.Equals("bind-existing", StringComparison.Ordinal))
            {
                throw new InvalidDataException("The saved Content Central request no longer matches this job's reviewed proposal. Prepare it again before applying.");
            }
        }
        // Plan and binding are checked against the saved request on every call. Comparing against
        // the live job and recompiling the request happen only before any apply has started.
        if (proposal.SourceProvisioningRequest is { } savedRequest
            && proposal.SourceDestinationBinding is { } savedDestination)
        {
            ValidateProvisioningPlanForRequest(proposal.Plan, savedRequest, proposal.ApplyIdempotencyKey is not null);
            ValidateReviewedDestinationBinding(savedRequest, savedDestination);
            if (proposal.ApplyIdempotencyKey is null)
            {
                ValidateReviewedDestinationBindingAgainstJob(job, savedRequest, savedDestination);
                if (savedRequest.Mode == "create-new")
                {
                    FilingPlan plan = proposal.SourceFilingPlan
                        ?? throw new InvalidDataException("The saved Content Central catalog request is missing its reviewed filing plan.");
                    // Recompiling from the current job and the saved filing plan must reproduce
                    // the saved request exactly. This proves that the request sent remotely is
                    // what this job yields now.
                    if (!SameCompiledProvisioningRequest(CompileProvisioningRequest(job, plan), savedRequest))
                    {
                        throw new InvalidDataException("The saved Content Central catalog request was not compiled from this job. Prepare and review it again.");
                    }
                }
            }
        }
        if (proposal.ApplyIdempotencyKey is null)
        {
            if (proposal.SourceJobFingerprint is null)
            {
                throw new InvalidDataException(
                    "This setup proposal was prepared by an older ZaldaRen version. Prepare it again before applying.");
            }
            // The fingerprint covers the job, the mode and the filing plan. The ! is safe to rely
            // on because the check at 37 already threw when the request was null and no key was
            // stored.
            if (!proposal.SourceJobFingerprint.Equals(
                ProvisioningSourceFingerprint(
                    job,
                    proposal.SourceProvisioningRequest!.Mode,
                    proposal.SourceFilingPlan),
                StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    "This job changed after the Content Central setup was prepared. Prepare and review the proposal again.");
            }
        }

        ContentCentralOperation? operation;
        // Stays null unless this call wins the dispatch claim. It is then passed to the rejection
        // record and to the first store update.
        string? reservedDispatchClaimId = null;
        cancellationToken.ThrowIfCancellationRequested();
        // Recovery only: a connection without a remote connection id gets one established before
        // the saved operation is contacted.
        if (proposal.ApplyIdempotencyKey is not null)
        {
            DestinationConnection recoveryConnection = RequireConnection(connectionId);
            if (string.IsNullOrWhiteSpace(recoveryConnection.RemoteConnectionId))
            {
                await EstablishLegacyConnectionIdentityForApplyRecoveryAsync(
                    recoveryConnection,
                    cancellationToken).ConfigureAwait(false);
            }
        }
        // Records the apply under the caller's idempotency key before any remote call. The
        // proposal is reread because the stored operation id, state and result decide which branch
        // runs next.
        _store.BeginPendingContentCentralApply(
            jobId,
            connectionId,
            planId,
            planFingerprint,
            idempotencyKey,
            proposal.SourceJobFingerprint,
            null,
            proposal.AcceptancePayloadFingerprint);
        proposal = _store.GetPendingContentCentralProposal(jobId)
            ?? throw new InvalidDataException(
                "That Content Central proposal is no longer available.");
        // True when an operation id was already recorded. It later decides whether the same plan
        // is resent to advance a running or needs-attention operation; a fresh dispatch leaves it
        // false.
        bool outcomeMayExist = proposal.ApplyOperationId is not null;
        // A stored result with a known outcome is rebuilt locally as a completed operation with no
        // error fields. Reconciliation then reruns without contacting the remote service.
        if (proposal.ApplyOperationId is { } operationId
            && proposal.ApplyResult is { } appliedResult
            && proposal.ApplyOutcomeKnown
            && proposal.ApplyState is "completed" or "reconciliation-needed")
        {
            var now = DateTimeOffset.UtcNow;
            operation = new ContentCentralOperation(
                operationId,
                "provisioning",
                "completed",
                true,
                appliedResult,
                null,
                null,
                now,
                now);
        }
        else if (proposal.ApplyOperationId is { } resumedOperationId)
        {
            // The recorded operation is fetched again and must carry the same id.
            operation = await GetProvisioningOperationAsync(connectionId, resumedOperationId, cancellationToken)
                .ConfigureAwait(false);
            ValidateProvisioningOperation(operation, resumedOperationId);
        }
        else
        {
            // No operation recorded yet, so a dispatch lease is claimed from _utcNow() for
            // _applyDispatchLease. Only the holder of the lease sends the plan.
            reservedDispatchClaimId = _store.TryClaimPendingContentCentralApplyDispatch(
                jobId,
                connectionId,
                planId,
                planFingerprint,
                idempotencyKey,
                _utcNow(),
                _applyDispatchLease);
            // Claim refused: the proposal is reread to learn what the other claimant reached. The
            // call then adopts a completed result, follows its operation, reports its definite
            // rejection, or reports a retryable in-progress state.
            if (reservedDispatchClaimId is null)
            {
                proposal = _store.GetPendingContentCentralProposal(jobId)
                    ?? throw new InvalidDataException(
                        "That Content Central proposal is no longer available.");
                if (proposal.ApplyOperationId is { } raceOperationId
                    && proposal.ApplyResult is { } raceResult
                    && proposal.ApplyOutcomeKnown
                    && proposal.ApplyState is "completed" or "reconciliation-needed")
                {
                    DateTimeOffset now = _utcNow();
                    operation = new ContentCentralOperation(
                        raceOperationId,
                        "provisioning",
                        "completed",
                        true,
                        raceResult,
                        null,
                        null,
                        now,
                        now);
                }
                else if (proposal.ApplyOperationId is { } claimedOperationId)
                {
                    // The operation came from another dispatch, so it may still need the same plan
                    // resent below.
                    outcomeMayExist = true;
                    operation = await GetProvisioningOperationAsync(
                        connectionId,
                        claimedOperationId,
                        cancellationToken).ConfigureAwait(false);
                    ValidateProvisioningOperation(operation, claimedOperationId);
                }
                else if (proposal.ApplyState == "needs-attention" && proposal.ApplyOutcomeKnown)
                {
                    // A rejection stored with a known outcome is final. It is reported as
                    // non-retryable with the stored code made safe.
                    throw new ContentCentralDeliveryException(
                        ContentCentralClient.SafeCode(proposal.ApplyErrorCode),
                        proposal.ApplyErrorMessage
                            ?? "Content Central rejected this setup before creating an operation.",
                        retryable: false,
                        outcomeKnown: true);
                }
                else
                {
                    // There is neither an operation nor a final rejection, so the other claimant's
                    // dispatch is unresolved. The caller should retry later.
                    throw new ContentCentralDeliveryException(
                        "content-central-provisioning-in-progress",
                        "Another ZaldaRen process is dispatching this saved Content Central setup. Continue shortly to check the same operation.",
                        retryable: true,
                        outcomeKnown: false);
                }
            }
            else
            {
                try
                {
                    // Only this branch performs a first dispatch, and it runs while holding the
                    // claim.
                    operation = await ApplyPlanAsync(connectionId, planId, planFingerprint, idempotencyKey, cancellationToken)
                        .ConfigureAwait(false);
                }
                catch (ContentCentralApiException definiteRejection)
                    when (!definiteRejection.Retryable && definiteRejection.ProvesNoRemoteEffect)
                {
                    string safeCode = ContentCentralClient.SafeCode(definiteRejection.Code);
                    // The store records the rejection only when it accepts it for this claim. If
                    // it refuses, an earlier dispatch may have reached the remote side, so the
                    // error becomes retryable with an unknown outcome.
                    if (_store.RejectPendingContentCentralApplyBeforeEffect(
                        jobId,
                        connectionId,
                        planId,
                        planFingerprint,
                        idempotencyKey,
                        reservedDispatchClaimId,
                        safeCode,
                        "Content Central rejected this setup before creating an operation. Review the connection or prepare the setup again."))
                    {
                        throw new ContentCentralDeliveryException(
                            safeCode,
                            "Content Central rejected this setup before creating an operation. Review the connection or prepare the setup again.",
                            retryable: false,
                            outcomeKnown: true,
                            definiteRejection);
                    }
                    throw new ContentCentralDeliveryException(
                        "content-central-apply-outcome-uncertain",
                        "An earlier dispatch may already have reached Content Central. Continue this exact saved setup to reconcile it safely.",
                        retryable: true,
                        outcomeKnown: false,
                        definiteRejection);
                }
                // A null expected id accepts whatever id a new operation has. The update below
                // then records that id.
                ValidateProvisioningOperation(operation, expectedOperationId: null);
            }
        }

        // Every branch above assigns an operation or throws, so this guards against a null coming
        // back from the client calls.
        if (operation is null)
        {
            throw new InvalidDataException("The accepted Content Central setup has no recoverable operation.");
        }
        // Writes the operation id before any further wait, so a crash after this point resumes
        // that operation instead of dispatching again. The result is stored as JSON, and the claim
        // id is passed only on this update.
        _store.UpdatePendingContentCentralApply(
            jobId,
            connectionId,
            planId,
            planFingerprint,
            idempotencyKey,
            operation.OperationId,
            operation.State,
            operation.OutcomeKnown,
            operation.ErrorCode,
            operation.ErrorMessage,
            operation.Result is null ? null : JsonSerializer.Serialize(operation.Result),
            reservedDispatchClaimId);

        // We preserve the exact remote operation, apply only bounded local delays, and reuse the same idempotency key.
        if (outcomeMayExist && operation.State is "running" or "needs-attention")
        {
            // Resends the same plan and key for an operation that existed before this call. The
            // response must name the same operation id, or validation throws.
            ContentCentralOperation resumed = await ApplyPlanAsync(
                connectionId,
                planId,
                planFingerprint,
                idempotencyKey,
                cancellationToken).ConfigureAwait(false);
            ValidateProvisioningOperation(resumed, operation.OperationId);
            operation = resumed;
            _store.UpdatePendingContentCentralApply(
                jobId,
                connectionId,
                planId,
                planFingerprint,
                idempotencyKey,
                operation.OperationId,
                operation.State,
                operation.OutcomeKnown,
                operation.ErrorCode,
                operation.ErrorMessage,
                operation.Result is null ? null : JsonSerializer.Serialize(operation.Result));
        }

        int[] settlementDelaysMilliseconds = [250, MaximumSupportedCatalogImportDocumentTypes, 1000, 2000, 4000];
        // Polls only while the state is running, at most once per array entry, waiting that
        // entry's delay first. Each observation is saved before the next wait, so an interrupted
        // call resumes from the latest state; cancellation during a wait throws.
        for (int poll = 0;
            operation.State == "running" && poll < settlementDelaysMilliseconds.Length;
            poll++)
        {
            await Task.Delay(settlementDelaysMilliseconds[poll], cancellationToken).ConfigureAwait(false);
            string polledOperationId = operation.OperationId;
            ContentCentralOperation observed = await GetProvisioningOperationAsync(
                connectionId,
                polledOperationId,
                cancellationToken).ConfigureAwait(false);
            ValidateProvisioningOperation(observed, polledOperationId);
            operation = observed;
            _store.UpdatePendingContentCentralApply(
                jobId,
                connectionId,
                planId,
                planFingerprint,
                idempotencyKey,
                operation.OperationId,
                operation.State,
                operation.OutcomeKnown,
                operation.ErrorCode,
                operation.ErrorMessage,
                operation.Result is null ? null : JsonSerializer.Serialize(operation.Result));
        }
        // Still running after the last poll: the operation id is saved, so the next call resumes
        // polling it.
        if (operation.State == "running")
        {
            throw new ContentCentralDeliveryException(
                "content-central-provisioning-in-progress",
                "Content Central is still building the accepted setup. Reopen Export to continue checking the same operation.",
                retryable: true,
                outcomeKnown: false);
        }
        // Any other state, or completed without a result, is final for this call. outcomeKnown is
        // taken from the operation, and a default code is used when the operation has none.
        if (operation.State != "completed" || operation.Result is null)
        {
            throw new ContentCentralDeliveryException(
                ContentCentralClient.SafeCode(operation.ErrorCode ?? "content-central-provisioning-needs-attention"),
                "Content Central needs attention before it can finish the catalog setup.",
                retryable: false,
                outcomeKnown: operation.OutcomeKnown);
        }

        // An InvalidDataException from here on is recorded as reconciliation-needed with the
        // completed result. A later call can then adopt that stored result at 119 and retry only
        // this local step.
        try
        {
        // The job is reread because the remote wait may have been long, and the current job is
        // what every later step uses.
        JobDefinition currentJob = _store.ContentCentralView(
            _store.ListJobs().SingleOrDefault(candidate => candidate.Id == jobId))
            ?? throw new InvalidDataException("That job no longer exists.");
        ContentCentralCatalogDefinition remote = await ReadCatalogWithinDeadlineAsync(
            connectionId,
            operation.Result.CatalogId,
            cancellationToken).ConfigureAwait(false);
        DestinationConnection currentConnection = RequireConnection(connectionId);
        // The catalog read back must match both revisions in the operation result exactly.
        if (!remote.Catalog.SchemaRevision.Equals(operation.Result.SchemaRevision, StringComparison.Ordinal)
            || !remote.Catalog.FilingRevision.Equals(operation.Result.FilingRevision, StringComparison.Ordinal))
        {
            throw new InvalidDataException("Content Central returned catalog revisions that do not match the completed setup.");
        }
        // A proposal without a saved request recompiles one from the current job when a filing
        // plan exists. With neither, the mode is null and the legacy check against the current job
        // runs.
        IntegrationProvisioningRequest? provisioningRequest = proposal.SourceProvisioningRequest
            ?? (proposal.SourceFilingPlan is { } plan
                ? CompileProvisioningRequest(currentJob, plan)
                : null);
        if (provisioningRequest?.Mode == "create-new")
        {
            ValidateAcceptedProvisionedSchema(
                provisioningRequest,
                remote,
                operation.Result.Bindings);
            if (proposal.SourceDestinationBinding is null)
            {
                throw new InvalidDataException("The accepted catalog setup is missing its reviewed local destination mapping.");
            }
        }
        else if (provisioningRequest?.Mode == "bind-existing")
        {
            if (proposal.SourceDestinationBinding is null)
            {
                throw new InvalidDataException("The accepted existing-catalog setup is missing its reviewed destination mapping.");
            }
            ValidateAcceptedExistingSchema(
                    provisioningRequest,
                    proposal.SourceDestinationBinding,
                    remote,
                    operation.Result.Bindings);
        }
        else
        {
            ValidateLegacyProvisionedSchemaAgainstCurrentJob(
                currentJob,
                _store.GetInstallationId(),
                remote,
                operation.Result.Bindings);
        }
        // A reviewed binding is reconciled for the two known modes. The checks above throw when
        // that binding is missing, so the fallback runs only for a null or other mode and builds
        // from the result and the job's stored binding.
        JobDestinationBinding binding = (provisioningRequest?.Mode, proposal.SourceDestinationBinding) switch
        {
            ("bind-existing", { } source) => ReconcileAcceptedExistingBinding(
                currentJob,
                currentConnection,
                remote,
                source),
            ("create-new", { } source) => ReconcileAcceptedProvisionedBinding(
                currentJob,
                currentConnection,
                remote,
                source,
                operation.Result.Bindings),
            _ => BuildProvisionedCatalogBinding(
                currentJob,
                currentConnection,
                remote,
                operation.Result.Bindings,
                _store.GetJobDestinationBinding(currentJob.Id))
        };
        ExportJobSettings? current = _store.GetExportSettings(currentJob.Id);
        // Without settings, new ones target content-central with an empty root and the proposal's
        // filing plan, or a starter plan. Existing filesystem settings that route any type there
        // keep their kind and root; all others switch to content-central with an empty root and a
        // cleared binding id.
        ExportJobSettings settings = current is null
            ? new ExportJobSettings(
                currentJob.Id,
                "",
                "manual",
                "searchable-pdf",
                null,
                proposal.SourceFilingPlan
                    ?? FilingPlanEvaluator.StarterPlan(currentJob),
                DateTimeOffset.UtcNow,
                DestinationKind: "content-central")
            : current with
            {
                DestinationRoot = current.DestinationKind == "filesystem"
                    && ExportTypeRoutes.RoutesAnyToContentCentral(current)
                        ? current.DestinationRoot
                        : "",
                DestinationKind = current.DestinationKind == "filesystem"
                    && ExportTypeRoutes.RoutesAnyToContentCentral(current)
                        ? current.DestinationKind
                        : "content-central",
                DestinationBindingId = null
            };
        // This is the last cancellation point; once the save below runs, the call returns its
        // result.
        cancellationToken.ThrowIfCancellationRequested();
        // Settings and binding are saved in one call together with the apply's identifiers.
        ExportConfigurationResult result = _store.SaveAcceptedContentCentralApplyConfiguration(
            settings,
            binding,
            connectionId,
            planId,
            planFingerprint,
            idempotencyKey);
        return result;
        }
        catch (InvalidDataException validationFailure)
        {
            // Operation.Result is non-null here because of the check at 317. The message is capped
            // at 2000 characters, so a 2500-character message keeps its first 2000; the rethrow
            // preserves the original exception.
            _store.UpdatePendingContentCentralApply(
                jobId,
                connectionId,
                planId,
                planFingerprint,
                idempotencyKey,
                operation.OperationId,
                "reconciliation-needed",
                true,
                "zaldaren-reconciliation-failed",
                validationFailure.Message.Length <= 2000
                    ? validationFailure.Message
                    : validationFailure.Message[..2000],
                JsonSerializer.Serialize(operation.Result));
            throw;
        }
    }
}
