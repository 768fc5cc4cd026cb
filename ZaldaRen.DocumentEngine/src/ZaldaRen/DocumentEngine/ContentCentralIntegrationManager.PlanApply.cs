/*
 * Applies a reviewed Content Central setup plan, reads provisioning operations back, checks their
 * shape, and turns the server's binding map into local destination bindings. Remote calls share
 * one pattern: resolve the connection, read its credential, build a client with a fixed timeout,
 * await RequirePinnedServerAsync, then make the request. The server's bindings map stable external
 * GUIDs, derived from the job and local ids, to the server's own GUIDs. The reconcile and build
 * methods consume that map through RequiredAuthoritativeBinding and HasAuthoritativeBinding, and
 * reject duplicate, missing or unexpected entries before anything is persisted.
 * PrepareContentCentralFilingCandidate turns a requested filing plan into one whose rules Content
 * Central can accept, and records a warning for each rule it changes.
 */
using System.Buffers;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class ContentCentralIntegrationManager : IDisposable
{
    /// <summary>
    /// Runs the apply under _applyDeadline. Passing enforceDeadlineAtReturn false means a result
    /// that arrives just as the deadline fires is still returned rather than replaced by a
    /// TimeoutException.
    /// </summary>
    public Task<ContentCentralOperation> ApplyPlanAsync(
        string connectionId,
        string planId,
        string planFingerprint,
        string idempotencyKey,
        CancellationToken cancellationToken)
    {
        // The remote operation is idempotent and recoverable, so the caller can
        // open Export again after this protected deadline. The shared cancellation
        // source still propagates this caller's close or cancellation immediately.
        return RunWithinDeadlineAsync(_applyDeadline, cancellationToken,
            "Content Central did not answer before the protected setup deadline. Reopen Export to continue the same setup safely.", token =>
        ApplyPlanCoreAsync(connectionId, planId, planFingerprint, idempotencyKey, token),
            enforceDeadlineAtReturn: false);
    }

    /// <summary>
    /// The client is created with an 8-minute timeout and disposed when the call ends. The apply
    /// request is sent only after RequirePinnedServerAsync completes without throwing.
    /// </summary>
    private async Task<ContentCentralOperation> ApplyPlanCoreAsync(
        string connectionId,
        string planId,
        string planFingerprint,
        string idempotencyKey,
        CancellationToken cancellationToken)
    {
        var connection = RequireConnection(connectionId);
        var credential = _credentials.Read(connection.CredentialReference, connection.BaseUrl);
        try
        {
            using var client = _clientFactory(
                connection.BaseUrl, credential, TimeSpan.FromMinutes(8));
            await RequirePinnedServerAsync(
                connection, client, cancellationToken);
            return await client.ApplyPlanAsync(
                planId, planFingerprint, idempotencyKey, cancellationToken);
        }
        finally
        {
            credential = string.Empty;
        }
    }

    /// <summary>
    /// Links the caller's token with a deadline timer, so the operation sees one token that fires
    /// on whichever comes first.
    /// </summary>
    private static async Task<T> RunWithinDeadlineAsync<T>(
        TimeSpan deadline,
        CancellationToken cancellationToken,
        string timeoutMessage,
        Func<CancellationToken, Task<T>> operation,
        bool enforceDeadlineAtReturn = true)
    {
        // Keep transmission bounded even when code runs on the caller's
        // synchronous preparation prefix, but never convert a user close into
        // an error. Cancellation and deadline share one outgoing token.
        using var deadlineSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        try
        {
            // The timer starts here, after linking, so the full deadline is measured from this
            // point.
            deadlineSource.CancelAfter(deadline);
            // Any OperationCanceledException from the operation is turned into a TimeoutException
            // only while the caller's own token is not cancelled. That includes one the operation
            // raises for its own reasons, not just the deadline.
            var result = await operation(deadlineSource.Token);
            // When enforced, a deadline that fired during the final await discards the result.
            // ThrowIfCancellationRequested raises an OperationCanceledException, which the filter
            // below turns into a TimeoutException.
            if (enforceDeadlineAtReturn)
                deadlineSource.Token.ThrowIfCancellationRequested();
            return result;
        }
        catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            // The original cancellation is kept as the inner exception. A cancellation by the
            // caller is not caught and propagates unchanged.
            throw new TimeoutException(timeoutMessage, ex);
        }
    }

    /// <summary>
    /// Awaits an operation and hands its failure to the operator in plain words, naming the server's
    /// host; a cancellation by the caller passes through unchanged.
    /// </summary>
    private static async Task<T> WithOperatorFailureAsync<T>(
        Task<T> operation,
        Func<string?> host,
        CancellationToken cancellationToken)
    {
        // The filter catches every failure except an OperationCanceledException raised while the
        // caller's token is cancelled. A cancellation the caller did not request is therefore also
        // described for the operator.
        try
        {
            return await operation.ConfigureAwait(false);
        }
        catch (Exception error) when (error is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // The host delegate is evaluated only here, on failure, so it is never called for a
            // successful operation.
            var described = ContentCentralFailure.ToOperatorException(error, host());
            // When ToOperatorException hands back the same instance, the bare rethrow keeps the
            // original stack trace instead of resetting it.
            if (ReferenceEquals(described, error))
                throw;
            throw described;
        }
    }

    /// <summary>
    /// Refreshes a reviewed binding for a catalog that already existed remotely. Ownership is
    /// checked first: the job id and connection id must match exactly, and the catalog id must
    /// match ignoring case.
    /// </summary>
    private static JobDestinationBinding ReconcileAcceptedExistingBinding(
        JobDefinition job,
        DestinationConnection connection,
        ContentCentralCatalogDefinition catalog,
        JobDestinationBinding accepted)
    {
        if (!accepted.JobId.Equals(job.Id, StringComparison.Ordinal)
            || !string.Equals(accepted.ConnectionId, connection.ConnectionId, StringComparison.Ordinal)
            || !string.Equals(accepted.RemoteCatalogId, catalog.Catalog.Id, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The reviewed Content Central mapping no longer belongs to this job and catalog.");

        // Only each type's RemoteName is refreshed from the live catalog; the field bindings of
        // each type are carried over as accepted. If two live types share an id, SingleOrDefault
        // throws InvalidOperationException rather than the InvalidDataException used below.
        var document = accepted.DocumentTypes
            .Select(type =>
            {
                var liveType = catalog.DocumentTypes.SingleOrDefault(value =>
                        value.Id.Equals(type.RemoteDocumentTypeId, StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidDataException("The reviewed Content Central mapping contains a document type that is no longer available.");
                return type with { RemoteName = liveType.Name };
            })
            .ToList();

        // The with-expression keeps the accepted BindingId, revision and created time. It
        // overwrites the remote catalog metadata and the server instance id, and marks the binding
        // connected.
        return accepted with
        {
            ConnectionId = connection.ConnectionId,
            RemoteCatalogId = catalog.Catalog.Id,
            RemoteCatalogName = catalog.Catalog.Name,
            ServerInstanceId = connection.ServerInstanceId,
            RemoteDeliverySchemaRevision = catalog.Catalog.SchemaRevision,
            RemoteFilingRevisionObserved = catalog.Catalog.FilingRevision,
            Status = "connected",
            DocumentTypes = document,
            UpdatedAt = DateTimeOffset.UtcNow
        };
    }

    /// <summary>
    /// Finishes a reviewed binding for a catalog the server has just provisioned. The accepted
    /// binding must still have no remote catalog id and must be of kind content-central. Each
    /// accepted RemoteDocumentTypeId and RemoteFieldId is read as the stable external key into
    /// authoritativeBindings, and the server's mapped id replaces it.
    /// </summary>
    private static JobDestinationBinding ReconcileAcceptedProvisionedBinding(
        JobDefinition job,
        DestinationConnection connection,
        ContentCentralCatalogDefinition catalog,
        JobDestinationBinding accepted,
        IReadOnlyDictionary<string, string> authoritativeBindings)
    {
        if (!accepted.JobId.Equals(job.Id, StringComparison.Ordinal)
            || !string.Equals(accepted.ConnectionId, connection.ConnectionId, StringComparison.Ordinal)
            || accepted.RemoteCatalogId is not null
            || accepted.DestinationKind != "content-central")
            throw new InvalidDataException("The reviewed Content Central catalog mapping no longer belongs to this job and connection.");

        // Both sets live outside the Select, and ToList runs it once. A remote type or field id
        // may therefore appear only once across the whole binding, not just within one type.
        var usedRemoteTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var usedRemoteFields = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var document = accepted.DocumentTypes
            .Select(type =>
            {
                var remoteTypeId = RequiredAuthoritativeBinding(
                    authoritativeBindings, type.RemoteDocumentTypeId, type.RemoteName);
                if (!usedRemoteTypes.Add(remoteTypeId))
                    throw new InvalidDataException("Content Central returned the same document type for more than one reviewed local type.");
                var liveType = catalog.DocumentTypes.SingleOrDefault(value =>
                        value.Id.Equals(remoteTypeId, StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidDataException("Content Central did not return one reviewed document type.");
                var fields = new List<DestinationFieldBinding>();
                // Delivered fields go through BindProvisionedField, which also checks the field's
                // shape. Undelivered ones are recorded as remote-only entries with DeliverValue
                // false.
                foreach (var accepted in type.Fields)
                {
                    var remoteFieldId = RequiredAuthoritativeBinding(
                        authoritativeBindings, accepted.RemoteFieldId,
                        $"{type.RemoteName} · {accepted.LocalFieldId}");
                    if (!usedRemoteFields.Add(remoteFieldId))
                        throw new InvalidDataException("Content Central returned the same field for more than one reviewed local field.");
                    if (accepted.DeliverValue)
                    {
                        fields.Add(BindProvisionedField(
                            type.LocalDocumentTypeId, accepted.LocalFieldId, liveType, remoteFieldId, accepted.IsLineItem));
                        continue;
                    }

                    var remote = liveType.Fields.SingleOrDefault(value =>
                            value.Id.Equals(remoteFieldId, StringComparison.OrdinalIgnoreCase))
                        ?? throw new InvalidDataException("Content Central did not return one reviewed field.");
                    // An undelivered field loses its local id. It is stored as "remote:" plus the
                    // remote id, so a remote field with id abc becomes local id "remote:abc".
                    fields.Add(new DestinationFieldBinding(
                        type.LocalDocumentTypeId, "remote:" + remote.Id, remote.Id, remote.ValueType,
                        remote.ValueOwner, remote.LineItemGroupId is not null, remote.LineItemOrder,
                        remote.Required, remote.Multiple, remote.MaximumLength, remote.DecimalPlaces,
                        remote.Choices, false));
                }

                // Computed after the loop, so remote fields already bound above, delivered or not,
                // are not added a second time.
                var represented = fields.Select(value => value.RemoteFieldId)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Any live field the review never mentioned is kept as a remote-only,
                // non-delivered entry, so the binding covers every field of the remote type.
                foreach (var remote in liveType.Fields.Where(value => !represented.Contains(value.Id)))
                {
                    fields.Add(new DestinationFieldBinding(
                        type.LocalDocumentTypeId, "remote:" + remote.Id, remote.Id, remote.ValueType,
                        remote.ValueOwner, remote.LineItemGroupId is not null, remote.LineItemOrder,
                        remote.Required, remote.Multiple, remote.MaximumLength, remote.DecimalPlaces,
                        remote.Choices, false));
                }
                // UnsentLocalFieldIds is carried over unchanged from the reviewed type.
                return new DestinationTypeBinding(
                    type.LocalDocumentTypeId, liveType.Id, liveType.Name, fields,
                    type.UnsentLocalFieldIds);
            })
            .ToList();
        var now = DateTimeOffset.UtcNow;
        // Keep the protected local revision unchanged until apply succeeds.
        // The apply API reconciles against the same reviewed revision; the
        // indivisible local commit advances it exactly once afterward.

        return accepted with
        {
            ConnectionId = connection.ConnectionId,
            RemoteCatalogId = catalog.Catalog.Id,
            RemoteCatalogName = catalog.Catalog.Name,
            ServerInstanceId = connection.ServerInstanceId,
            RemoteDeliverySchemaRevision = catalog.Catalog.SchemaRevision,
            RemoteFilingRevisionObserved = catalog.Catalog.FilingRevision,
            Status = "connected",
            DocumentTypes = document,
            UpdatedAt = now
        };
    }

    /// <summary>
    /// Same connection and credential sequence as the apply path, but with a 45-second client
    /// timeout for this status read.
    /// </summary>
    private async Task<ContentCentralOperation> GetProvisioningOperationAsync(
        string connectionId, string operationId, CancellationToken cancellationToken)
    {
        var connection = RequireConnection(connectionId);
        var credential = _credentials.Read(connection.CredentialReference, connection.BaseUrl);
        try
        {
            using var client = _clientFactory(
                connection.BaseUrl, credential, TimeSpan.FromSeconds(45));
            await RequirePinnedServerAsync(
                connection, client, cancellationToken);
            return await client.GetOperationAsync(operationId, cancellationToken);
        }
        finally
        {
            credential = string.Empty;
        }
    }

    /// <summary>
    /// Throws InvalidDataException unless the operation is a well-formed provisioning operation.
    /// Its id must be a non-empty GUID, matched case-insensitively against expectedOperationId when
    /// one is given. Its state must be one of three values, and its timestamps must be set and not
    /// run backwards. A completed state requires a result and a known outcome, and any other state
    /// forbids a result. For example, "running" with a result, or "completed" with OutcomeKnown
    /// false, is rejected. The error texts are limited to 200 and 2000 characters.
    /// </summary>
    internal static void ValidateProvisioningOperation(
        ContentCentralOperation operation,
        string? expectedOperationId = null)
    {
        if (!Guid.TryParse(operation.OperationId, out var parsedOperationId)
            || parsedOperationId == Guid.Empty
            || expectedOperationId is not null
                && !operation.OperationId.Equals(expectedOperationId, StringComparison.OrdinalIgnoreCase)
            || operation.Kind != "provisioning"
            || operation.State is not ("running" or "needs-attention" or "completed")
            || operation.CreatedAtUtc == default
            || operation.UpdatedAtUtc == default
            || operation.UpdatedAtUtc < operation.CreatedAtUtc
            || operation.State == "completed"
                != (operation.Result is not null)
            || operation.State == "completed"
                && !operation.OutcomeKnown
            || !ContentCentralRemoteText.IsOptional(operation.ErrorCode, 200)
            || !ContentCentralRemoteText.IsOptional(operation.ErrorMessage, 2000))
            throw new InvalidDataException("Content Central returned an invalid provisioning operation.");
        // The result's contents are checked only when one is present, which the rules above allow
        // only for a completed operation.
        if (operation.Result is not null)
            ValidateProvisioningResult(operation.Result);
    }

    /// <summary>
    /// Every binding key and value must be a non-empty GUID, and there may be no more than
    /// MaximumSupportedCatalogImportChoices of them. The Guid.Parse in the last check cannot fail,
    /// because the Any before it has already rejected unparseable keys. Keys are compared after
    /// parsing, so two spellings of one GUID that differ only in case count as a duplicate: a
    /// Distinct count of 1 against a Count of 2 fails.
    /// </summary>
    internal static void ValidateProvisioningResult(ContentCentralProvisioningResult result)
    {
        if (result is null
            || !Guid.TryParse(result.CatalogId, out var parsedCatalogId)
            || parsedCatalogId == Guid.Empty
            || !ContentCentralRemoteText.IsRequired(result.SchemaRevision, 256)
            || !ContentCentralRemoteText.IsRequired(result.FilingRevision, 256)
            || result.Bindings is null
            || result.Bindings.Count > MaximumSupportedCatalogImportChoices
            || result.Bindings.Any(pair =>
                !Guid.TryParse(pair.Key, out var id) || id == Guid.Empty
                || !Guid.TryParse(pair.Value, out var remoteId) || remoteId == Guid.Empty)
            || result.Bindings.Keys.Select(Guid.Parse).Distinct().Count() != result.Bindings.Count)
            throw new InvalidDataException("Content Central returned invalid provisioning bindings.");
    }

    /// <summary>
    /// Builds the binding for a newly provisioned catalog from the local job definition, not from a
    /// reviewed binding. The previous binding, when given, only decides which fields stay unsent
    /// and supplies the id, revision and creation time.
    /// </summary>
    private static JobDestinationBinding BuildProvisionedCatalogBinding(
        JobDefinition job,
        DestinationConnection connection,
        ContentCentralCatalogDefinition catalog,
        IReadOnlyDictionary<string, string> authoritativeBindings,
        JobDestinationBinding? previous)
    {
        var types = new List<DestinationTypeBinding>();
        // Collects every external key this method looks up, so that any extra key the server
        // returned can be rejected at the end.
        var expectedExternalIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var usedRemoteTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var usedRemoteFields = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var localType in job.DocumentTypes.Where(value => value.Status != "archived"))
        {
            var previousType = previous?.DocumentTypes.SingleOrDefault(
                value => value.LocalDocumentTypeId == localType.Id);
            // The key for a type is derived from the job id and the local type id, and the keys
            // for fields below follow the same scheme. The server's map is expected to use these
            // same values.
            var expectedTypeExternalId = StableGuid(job.Id + ":type:" + localType.Id);
            expectedExternalIds.Add(expectedTypeExternalId);
            var remoteTypeId = RequiredAuthoritativeBinding(
                authoritativeBindings, expectedTypeExternalId, localType.Name);
            if (!usedRemoteTypes.Add(remoteTypeId))
                throw new InvalidDataException("Content Central returned the same document type for more than one accepted type.");
            var remoteType = catalog.DocumentTypes.SingleOrDefault(
                    value => value.Id.Equals(remoteTypeId, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidDataException(
                    $"Content Central did not return the created {localType.Name} document type.");
            var fields = new List<DestinationFieldBinding>();
            var unsentLocalFieldIds = new List<string>();
            // Document-type and line-items fields are skipped here; a line-items field is expanded
            // into its fixed sub-fields further down.
            foreach (var localField in localType.Fields.Where(value =>
                         value.Kind is not "document-type" and not "line-items"))
            {
                var localFieldExternalId = StableGuid($"{job.Id}:field:{localType.Id}:{localField.Id}");
                // A field that was unsent before stays unsent, whether it was listed in
                // UnsentLocalFieldIds or bound with DeliverValue false. A required field cannot
                // stay unsent.
                if ((previousType?.UnsentLocalFieldIds?.Contains(
                        localField.Id, StringComparer.Ordinal) ?? false)
                    || previousType?.Fields.Any(value =>
                        value.LocalFieldId == localField.Id && !value.DeliverValue) == true)
                {
                    if (localField.Required)
                        throw new InvalidDataException(
                            $"{localType.Name} · {localField.Name} is required in ZaldaRen and cannot be left unsent.");
                    // If the server still returned a binding for an unsent field, that binding is
                    // checked and counted as expected, so the final check does not flag it. The
                    // field is still not bound.
                    if (HasAuthoritativeBinding(authoritativeBindings, localFieldExternalId))
                    {
                        expectedExternalIds.Add(localFieldExternalId);
                        var unsentRemoteFieldId = RequiredAuthoritativeBinding(
                            authoritativeBindings, localFieldExternalId,
                            $"{localType.Name} · {localField.Name}");
                        if (!usedRemoteFields.Add(unsentRemoteFieldId))
                            throw new InvalidDataException("Content Central returned the same field for more than one accepted field.");
                        if (remoteType.Fields.All(value => !value.Id.Equals(
                                unsentRemoteFieldId, StringComparison.OrdinalIgnoreCase)))
                            throw new InvalidDataException(
                                $"Content Central did not return one accepted field on {remoteType.Name}.");
                    }
                    unsentLocalFieldIds.Add(localField.Id);
                    continue;
                }
                // A missing binding leaves an optional field unsent, but it is an error for a
                // required one.
                if (!HasAuthoritativeBinding(authoritativeBindings, localFieldExternalId))
                {
                    if (localField.Required)
                        throw new InvalidDataException(
                            $"Content Central did not return the required mapping for {localType.Name} · {localField.Name}.");
                    unsentLocalFieldIds.Add(localField.Id);
                    continue;
                }
                expectedExternalIds.Add(localFieldExternalId);
                var remoteFieldId = RequiredAuthoritativeBinding(
                    authoritativeBindings, localFieldExternalId,
                    $"{localType.Name} · {localField.Name}");
                if (!usedRemoteFields.Add(remoteFieldId))
                    throw new InvalidDataException("Content Central returned the same field for more than one accepted field.");
                fields.Add(BindProvisionedField(
                    localType.Id, localField.Id, remoteType, remoteFieldId, false));
            }
            // A single line-items field becomes four sub-fields, and each must have a binding. A
            // line-items field with id li yields local ids li:description, li:quantity,
            // li:unitprice and li:amount, all bound as line items. SingleOrDefault throws if a
            // type has two line-items fields.
            if (localType.Fields.SingleOrDefault(value => value.Kind == "line-items") is { } localItems)
                foreach (var item in new[] { "description", "quantity", "unitprice", "amount" })
                {
                    var localItemId = localItems.Id + ":" + item;
                    var localFieldExternalId = StableGuid(
                        $"{job.Id}:field:{localType.Id}:{localItemId}");
                    expectedExternalIds.Add(localFieldExternalId);
                    var remoteFieldId = RequiredAuthoritativeBinding(
                        authoritativeBindings, localFieldExternalId, localType.Name + " · " + item);
                    if (!usedRemoteFields.Add(remoteFieldId))
                        throw new InvalidDataException("Content Central returned the same field for more than one accepted field.");
                    fields.Add(BindProvisionedField(
                        localType.Id, localItemId, remoteType, remoteFieldId, true));
                }
            var mappedIds = fields.Select(value => value.RemoteFieldId)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // ZaldaRen never accepts an unrepresented machine-owned field.
            // The protected backend cannot infer that value for new material.
            var missingMachineField = remoteType.Fields.FirstOrDefault(value =>
                value.Required
                && value.ValueOwner.Equals("zaldaren", StringComparison.OrdinalIgnoreCase)
                && !mappedIds.Contains(value.Id));
            if (missingMachineField is not null)
                throw new InvalidDataException(
                    $"{remoteType.Name} · {missingMachineField.Name} is required but was not returned in the accepted setup bindings.");
            // Remote-only fields are preserved without broadening the reviewed
            // ZaldaRen type. They can be edited remotely; deliveries cannot
            // invent a value for a required remote-only field.
            foreach (var remoteField in remoteType.Fields.Where(value => !mappedIds.Contains(value.Id)))
                fields.Add(new DestinationFieldBinding(
                    localType.Id, "remote:" + remoteField.Id, remoteField.Id, remoteField.ValueType,
                    remoteField.ValueOwner, remoteField.LineItemGroupId is not null,
                    remoteField.LineItemOrder, remoteField.Required, remoteField.Multiple,
                    remoteField.MaximumLength, remoteField.DecimalPlaces, remoteField.Choices, false));
            types.Add(new DestinationTypeBinding(
                localType.Id, remoteType.Id, remoteType.Name, fields, unsentLocalFieldIds));
        }
        // Keys are compared here as strings ignoring case, not as parsed GUIDs, so a key written
        // in another GUID format counts as unexpected.
        if (authoritativeBindings.Keys.Any(key => !expectedExternalIds.Contains(key)))
            throw new InvalidDataException("Content Central returned an unexpected binding for the accepted setup.");

        var now = DateTimeOffset.UtcNow;
        // Keep the protected local revision unchanged until apply succeeds.
        // The apply API reconciles against the same reviewed revision; the
        // indivisible local commit advances it exactly once afterward.

        return new JobDestinationBinding(
            previous?.BindingId ?? "",
            job.Id,
            "content-central",
            connection.ConnectionId,
            catalog.Catalog.Id,
            catalog.Catalog.Name,
            connection.ServerInstanceId,
            "destination",
            "destination",
            catalog.Catalog.SchemaRevision,
            catalog.Catalog.FilingRevision,
            previous?.BindingRevision ?? 0,
            "connected",
            types,
            previous?.CreatedAt ?? now,
            now);
    }

    /// <summary>
    /// Finds the remote field by id ignoring case and builds a delivered binding (DeliverValue
    /// true). The remote field's type, ownership, limits and choices are copied from the catalog.
    /// </summary>
    private static DestinationFieldBinding BindProvisionedField(
        string localTypeId,
        string localFieldId,
        ContentCentralDocumentTypeDefinition remoteType,
        string remoteFieldId,
        bool isLineItem)
    {
        var match = remoteType.Fields.SingleOrDefault(value =>
                value.Id.Equals(remoteFieldId, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidDataException(
                $"Content Central did not return one accepted field on {remoteType.Name}.");

        // Reject a producer/schema mismatch before it is persisted as a local
        // binding.
        EnsureSupportedCaptureField(remoteType, match);
        // A field's line-item shape is decided by whether it has a line-item group. It must agree
        // with the caller's isLineItem; for example, a grouped remote field bound as a plain
        // header field is rejected.
        if ((match.LineItemGroupId is not null) != isLineItem)
            throw new InvalidDataException(
                $"Content Central returned {remoteType.Name} · {match.Name} with the wrong field shape.");
        return new DestinationFieldBinding(
            localTypeId,
            localFieldId,
            match.Id,
            match.ValueType,
            match.ValueOwner,
            isLineItem,
            match.LineItemOrder,
            match.Required,
            match.Multiple,
            match.MaximumLength,
            match.DecimalPlaces,
            match.Choices,
            true);
    }

    /// <summary>
    /// The external id must parse as a GUID. Keys are matched by parsed value, so case or format
    /// differences still match, but exactly one key may match. The mapped value must be a non-empty
    /// GUID and is returned in "D" form: 36 lowercase characters with hyphens, whatever its input
    /// spelling.
    /// </summary>
    private static string RequiredAuthoritativeBinding(
        IReadOnlyDictionary<string, string> bindings, string externalId, string displayName)
    {
        if (!Guid.TryParse(externalId, out var expected))
            throw new InvalidDataException("The stable Content Central identity for " + displayName + " is invalid.");
        var matches = bindings.Where(pair => Guid.TryParse(pair.Key, out var parsed) && parsed == expected).ToList();
        if (matches.Count != 1 || !Guid.TryParse(matches[0].Value, out var parsedRemote) || parsedRemote == Guid.Empty)
            throw new InvalidDataException("Content Central did not return the stable binding for " + displayName + ".");
        return parsedRemote.ToString("D");
    }

    /// <summary>
    /// Only says whether some key parses to the same non-empty GUID. It does not check the value or
    /// uniqueness, which RequiredAuthoritativeBinding does when the id is then read.
    /// </summary>
    private static bool HasAuthoritativeBinding(
        IReadOnlyDictionary<string, string> bindings, string externalId)
        => Guid.TryParse(externalId, out var expected) && expected != Guid.Empty
            && bindings.Keys.Any(key => Guid.TryParse(key, out var parsed) && parsed == expected);

    /// <summary>
    /// The order is fixed: input bounds, then naming suggestions, then plan validation, and any
    /// error-severity messages are joined into one exception. Rule adjustment for Content Central
    /// happens only after that.
    /// </summary>
    internal static ContentCentralFilingCandidate PrepareContentCentralFilingCandidate(
        JobDefinition job,
        FilingPlan requested)
    {
        // Reject excessive UI/server input before user-visible normalization or
        // storage access.
        FilingPlanEvaluator.ValidateInputBounds(requested);
        // Reassigning requested makes the suggested naming part of both what is validated and what
        // the returned candidate carries.
        requested = FilingPlanEvaluator.WithSuggestedNaming(requested, job);
        var errors = FilingPlanEvaluator.ValidatePlan(requested, job)
            .Where(value => value.Severity == "error")
            .Select(value => value.Message)
            .ToList();
        if (errors.Count > 0)
            throw new InvalidDataException(string.Join(" ", errors));

        // ToDictionary throws if two rules share a DocumentTypeId. The indexer below throws
        // KeyNotFoundException for any non-archived type that has no rule.
        var rules = requested.Rules.ToDictionary(value => value.DocumentTypeId, StringComparer.Ordinal);
        var safeRules = new List<DocumentFilingRule>();
        var limitations = new List<string>();
        foreach (var localType in job.DocumentTypes.Where(value => value.Status != "archived"))
        {
            var normalized = NormalizeContentCentralDates(
                rules[localType.Id], localType, out var simplifiedDate);
            var compatibility = ContentCentralFilingCompatibility(normalized, localType);
            // A compatible rule is kept after date normalization, with a warning only if dates
            // were simplified. An incompatible rule is replaced by the type's safe rule, with a
            // warning saying whether an optional field was the reason.
            if (compatibility.Compatible)
            {
                safeRules.Add(normalized);
                if (simplifiedDate)
                    limitations.Add(ContentCentralDateNormalizationWarning(localType.Name));
                continue;
            }
            safeRules.Add(ContentCentralSafeRule(localType));
            limitations.Add(ContentCentralCompatibilityWarning(
                localType.Name, compatibility.UsesOptionalField));
        }
        // Only Rules is replaced; every other setting of the requested plan is carried into the
        // candidate.
        var candidate = requested with { Rules = safeRules };
        // The assembled candidate is checked again as a whole after the substitutions, before it
        // is returned with its warnings.
        ValidateContentCentralFilingCompatibility(candidate, job);
        return new ContentCentralFilingCandidate(candidate, limitations);
    }
}
