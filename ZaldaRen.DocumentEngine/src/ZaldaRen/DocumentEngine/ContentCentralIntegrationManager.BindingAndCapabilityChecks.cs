/*
 * Checks Content Central data and turns a reviewed create-new catalog request into local mapping
 * records. A reviewed request becomes a proposed destination binding. Gate methods reject remote
 * fields that cannot take captured values. Name heuristics map remote fields to local kinds and
 * line-item columns. Server capability reports and catalog definitions are checked against fixed
 * bounds and their own advertised limits. The pinned checks build on each other: the workflow and
 * recovery variants call ValidatePinnedConnectionIdentity, which calls ValidateCapabilities first.
 * The async methods store the server's connection id the first time it is seen. Failures surface
 * as InvalidDataException with text meant for the user.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class ContentCentralIntegrationManager : IDisposable
{
    /// <summary>
    /// Builds a "proposed" binding that ties every non-archived local document type and field to
    /// its entry in the reviewed request. Settings carried over from an earlier binding are kept,
    /// such as its id, revision, creation time and which fields stay unsent. Nothing is written
    /// here; the snapshot is only returned.
    /// </summary>
    static JobDestinationBinding BuildCreateCatalogBindingSnapshot(
        JobDefinition job,
        DestinationConnection connection,
        IntegrationProvisioningRequest request,
        JobDestinationBinding? previous)
    {
        // Only a create-new request with no existing catalog id and a non-blank catalog name can
        // be mapped this way. Any other request is rejected before any work is done.
        if (request.Mode != "create-new" || request.CatalogId != null || string.IsNullOrWhiteSpace(request.CatalogName)) throw new InvalidDataException("The reviewed Content Central catalog request cannot produce a local mapping snapshot.");
        var documentTypes = new List<DestinationTypeBinding>();
        // Archived types get no binding. A request that proposes types beyond the ones matched
        // here is not rejected by this loop.
        foreach (var localType in job.DocumentTypes.Where(value => value.Status != "archived"))
        {
            // Type and field ids are derived from the job id and local ids, so the same job and
            // type always yield the same external id. Matching is done on that derived value
            // rather than on names.
            var typeExternalId = StableGuid($"{job.Id}:type:{localType.Id}");
            // SingleOrDefault throws if two proposed types share the id. A missing type becomes an
            // InvalidDataException.
            var proposedType = request.DocumentTypes.SingleOrDefault(value => value.ExternalId.Equals(typeExternalId, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidDataException("The reviewed Content Central request is missing one local document type.");
            // The previous binding is looked up by local type id so that per-field delivery
            // choices made earlier survive a rebuild.
            var previousType = previous?.DocumentTypes.SingleOrDefault(value => value.LocalDocumentTypeId == localType.Id);
            var fields = new List<DestinationFieldBinding>();
            var unsent = new List<string>();
            // The document-type field and the line-items field are not bound as ordinary fields;
            // the line-items field is expanded into columns further down.
            foreach (var localField in localType.Fields.Where(value => value.Kind is not ("document-type" or "line-items")))
            {
                var externalId = StableGuid($"{job.Id}:field:{localType.Id}:{localField.Id}");
                var proposedField = proposedType.Fields.SingleOrDefault(value => value.ExternalId.Equals(externalId, StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidDataException("The reviewed Content Central request is missing one local field.");
                // A field stays unsent if the earlier binding either listed it among the unsent
                // ids or bound it with delivery turned off. Either signal alone is enough.
                var skip = previousType?.UnsentLocalFieldIds?.Contains(localField.Id, StringComparer.Ordinal) == true
                    || (previousType?.Fields.Any(value => value.LocalFieldId == localField.Id && !value.DeliverValue) ?? false);
                if (skip)
                {
                    // A field marked Required locally cannot be left unsent, so the whole snapshot
                    // fails instead of silently dropping it.
                    if (localField.Required) throw new InvalidDataException($"{localType.Name} · {localField.Name} is required in ZaldaRen and cannot be left unsent.");
                    unsent.Add(localField.Id);
                }
                // The binding is built from the proposed remote field's type and limits, not the
                // local field's. Decimal places are fixed by value type: 0 for integer, 2 for
                // decimal, none otherwise. The last argument is false when the field was skipped.
                fields.Add(new DestinationFieldBinding(
                    localType.Id,
                    localField.Id,
                    proposedField.ExternalId,
                    proposedField.ValueType,
                    "zaldaren",
                    false,
                    null,
                    proposedField.Required,
                    proposedField.Multiple,
                    proposedField.MaximumLength,
                    proposedField.ValueType == "integer" ? 0 : proposedField.ValueType == "decimal" ? 2 : null,
                    proposedField.Choices,
                    !skip));
            }
            // SingleOrDefault allows at most one line-items field per local type; a second one
            // throws.
            var lineItems = localType.Fields.SingleOrDefault(value => value.Kind == "line-items");
            if (lineItems != null)
            {
                // Each line-items field always expands into these four columns, whatever columns
                // the local field defines. Each column is always bound with delivery on.
                foreach (var column in new[] { "description", "quantity", "unitprice", "amount" })
                {
                    // The column's local id joins the line-items field id and the column name. For
                    // example, line-items field "li" gives "li:quantity", which then feeds the
                    // same derived-id scheme as plain fields.
                    var name = $"{lineItems.Id}:{column}";
                    var externalId = StableGuid($"{job.Id}:field:{localType.Id}:{name}");
                    var proposedField = proposedType.Fields.SingleOrDefault(value => value.ExternalId.Equals(externalId, StringComparison.OrdinalIgnoreCase))
                        ?? throw new InvalidDataException("The reviewed Content Central request is missing one local line-item column.");
                    fields.Add(new DestinationFieldBinding(
                        localType.Id,
                        name,
                        proposedField.ExternalId,
                        proposedField.ValueType,
                        "zaldaren",
                        true,
                        proposedField.LineItemOrder,
                        proposedField.Required,
                        proposedField.Multiple,
                        proposedField.MaximumLength,
                        proposedField.ValueType == "integer" ? 0 : proposedField.ValueType == "decimal" ? 2 : null,
                        proposedField.Choices,
                        true));
                }
            }
            // The unsent list records skipped field ids next to the field bindings. It is the list
            // that the next rebuild reads back through UnsentLocalFieldIds.
            documentTypes.Add(new DestinationTypeBinding(localType.Id, proposedType.ExternalId, proposedType.Name, fields, unsent, null));
        }
        // One timestamp is used for both the creation time of a new binding and the update time,
        // so the two match on first creation.
        var now = DateTimeOffset.UtcNow;
        // Without a previous binding the id is empty and the revision is 0. Otherwise both are
        // copied forward along with CreatedAt.
        return new JobDestinationBinding(
            previous?.BindingId ?? "",
            job.Id,
            "content-central",
            connection.ConnectionId,
            null,
            request.CatalogName,
            connection.ServerInstanceId,
            "destination",
            "destination",
            null,
            null,
            previous?.BindingRevision ?? 0,
            "proposed",
            documentTypes,
            previous?.CreatedAt ?? now,
            now);
    }

    /// <summary>
    /// Gate for a single remote field before a captured value is mapped to it. Any failed rule
    /// throws with the type and field names in the message.
    /// </summary>
    static void EnsureSupportedCaptureField(ContentCentralDocumentTypeDefinition documentType, ContentCentralFieldDefinition field)
    {
        // A field must be extractable and owned by ZaldaRen (case-insensitive) to receive a
        // captured value.
        if (!field.Extractable || !field.ValueOwner.Equals("zaldaren", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"{documentType.Name} · {field.Name} is controlled by Content Central and cannot receive a captured value.");
        // Several values are accepted only in a plain text field outside any line-item group. The
        // message says "table" for a grouped field and the value type otherwise.
        if (field.Multiple && (field.ValueType != "text" || field.LineItemGroupId != null))
            throw new InvalidDataException($"{documentType.Name} · {field.Name} takes several {(field.LineItemGroupId == null ? field.ValueType : "table")} values, which Content Central can only receive in a text field.");
        // Any remote warning at all blocks the field. Only the first warning is quoted to the
        // user.
        if (field.Warnings.Count > 0)
            throw new InvalidDataException($"{documentType.Name} · {field.Name} has Content Central behavior this ZaldaRen release cannot validate safely: {field.Warnings[0]}");
    }

    /// <summary>
    /// Checks the fields of one document type that take part in line-item mapping. An empty list
    /// passes both checks.
    /// </summary>
    static void EnsureSingleCaptureLineItemGroup(ContentCentralDocumentTypeDefinition documentType, IReadOnlyList<ContentCentralFieldDefinition> fields)
    {
        // Fields with no group id are ignored here. Skip(1).Any() is true once two or more
        // distinct group ids exist, compared case-insensitively.
        if (fields.Select(value => value.LineItemGroupId).Where(value => value != null).Distinct(StringComparer.OrdinalIgnoreCase).Skip(1).Any())
            throw new InvalidDataException($"{documentType.Name} has more than one ZaldaRen-owned line-item table. This ZaldaRen release can safely map one table per document type.");
        // Every field needs an order and no two may share one. For example, orders 1, 2, 2 give 2
        // distinct values against 3 fields, so the check throws.
        if (fields.Any(value => !value.LineItemOrder.HasValue) || fields.Select(value => value.LineItemOrder!.Value).Distinct().Count() != fields.Count)
            throw new InvalidDataException($"{documentType.Name} has missing or duplicate line-item column order values. Give every ZaldaRen-owned column one unique order before mapping it.");
    }

    /// <summary>
    /// Matching is case-sensitive. Only the description column takes text; quantity, unit price and
    /// amount all need decimal, so an integer quantity field is rejected.
    /// </summary>
    static void EnsureCompatibleLineItemValueType(ContentCentralDocumentTypeDefinition documentType, ContentCentralFieldDefinition field, string column)
    {
        var expected = column == "description" ? "text" : "decimal";
        if (!string.Equals(field.ValueType, expected, StringComparison.Ordinal))
            throw new InvalidDataException($"{documentType.Name} · {field.Name} must be {expected} to map to ZaldaRen's {column} line-item column.");
    }

    /// <summary>
    /// Keeps only letters and digits, lower-cased, so "Invoice No." becomes "invoiceno" and
    /// differences in spacing or punctuation stop mattering.
    /// </summary>
    static string NormalizeName(string value) => new(value.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

    /// <summary>
    /// The value type wins when it is date, integer or decimal. Otherwise the field's name decides
    /// between identifier and text.
    /// </summary>
    static string LocalFieldKind(ContentCentralFieldDefinition field)
    {
        if (field.ValueType.Equals("date", StringComparison.OrdinalIgnoreCase)) return "date";
        if (field.ValueType.Equals("integer", StringComparison.OrdinalIgnoreCase)) return "integer";
        if (field.ValueType.Equals("decimal", StringComparison.OrdinalIgnoreCase)) return "decimal";
        // "Invoice Number" and "Customer ID" both become "identifier": the first contains "number"
        // and the second ends in " id". "Paid" stays "text" because the space before "id" is
        // required.
        var normalized = field.Name.ToLowerInvariant();
        return normalized.Contains("number", StringComparison.Ordinal) || normalized.EndsWith(" id", StringComparison.Ordinal) ? "identifier" : "text";
    }

    /// <summary>
    /// Builds a short hint from the length limit and choice list, or returns null when the field
    /// has neither.
    /// </summary>
    static string? DescribeConstraints(ContentCentralFieldDefinition field)
    {
        var parts = new List<string>();
        if (field.MaximumLength is { } limit) parts.Add($"Up to {limit} characters.");
        // At most 12 choices are listed. For 15 choices the text ends with ", …" and the full
        // stop, while exactly 12 choices get no ellipsis.
        if (field.Choices.Count > 0) parts.Add("Content Central accepts: " + string.Join(", ", field.Choices.Take(12)) + (field.Choices.Count > 12 ? ", …" : "") + ".");
        return parts.Count == 0 ? null : string.Join(" ", parts);
    }

    /// <summary>
    /// Maps a remote column name to one of the four local line-item columns by a fixed list of
    /// aliases. It returns null for any other name.
    /// </summary>
    static string? LineItemColumn(string name)
    {
        // Uses the same normalization as NormalizeName, so "Unit Price" becomes "unitprice" and
        // "Qty." becomes "qty" before the alias match.
        var normalized = new string(name.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
        if (normalized is "description" or "itemdescription" or "lineitemdescription" or "item") return "description";
        if (normalized is "quantity" or "qty") return "quantity";
        if (normalized is "unitprice" or "price" or "rate") return "unitprice";
        if (normalized is "amount" or "lineamount" or "extendedamount" or "total") return "amount";
        return null;
    }

    /// <summary>
    /// Turns a connection missing from the store into a user-facing error instead of a null.
    /// </summary>
    DestinationConnection RequireConnection(string connectionId)
        => _store.GetDestinationConnection(connectionId) ?? throw new InvalidDataException("That Content Central connection no longer exists.");

    /// <summary>
    /// Structural check of a capabilities reply. Ids must be non-empty GUIDs, counts and string
    /// lengths are bounded, and each numeric limit must fall in its range.
    /// </summary>
    internal static void ValidateCapabilities(ContentCentralCapabilities capabilities)
    {
        // The conditions rely on || stopping early: every null check comes before the Any and
        // SequenceEqual calls that would dereference the same collection.
        if (capabilities.Connection is null
            || capabilities.Connection.Scopes is null
            || capabilities.Connection.Scopes.Count > 100
            || !Guid.TryParse(capabilities.Connection.Id, out var connectionId)
            || connectionId == Guid.Empty
            || !Guid.TryParse(capabilities.ServerInstanceId, out var serverInstanceId)
            || serverInstanceId == Guid.Empty
            || capabilities.Capabilities is null
            || capabilities.Capabilities.Count > 100
            || capabilities.Limits is null
            || capabilities.Limits.MaximumUploadBytes is < 1 or > 1_073_741_824
            || capabilities.Limits.MaximumPendingDocumentExports < 1
            || capabilities.Limits.MaximumPendingDocumentExportBytes < 1
            || capabilities.Limits.MaximumRetainedDocumentExports < 1
            || capabilities.Limits.MaximumRetainedDocumentExportRequestBytes < 1
            || capabilities.Limits.MaximumPageSize is < 1 or > 200
            || capabilities.Limits.MaximumCatalogDocumentTypes is < 1 or > 1000
            || capabilities.Limits.MaximumCatalogFields is < 1 or > MaximumSupportedCatalogImportChoices
            || capabilities.Limits.MaximumCatalogChoices is < 0 or > 1_000_000
            || capabilities.Limits.MaximumCatalogChoiceCharacters is < 0 or > 100_000_000
            || capabilities.Limits.MaximumProvisioningPlanRequestBytes < 1
            || capabilities.Limits.MaximumProvisioningProposalTextCharacters < 1
            || capabilities.Limits.MaximumOutstandingProvisioningPlans < 1
            || capabilities.Limits.MaximumRetainedProvisioningPlans < 1
            || capabilities.Limits.MaximumRetainedProvisioningPlanBytes < 1
            || capabilities.Limits.ProvisioningPlanRetentionDays < 1
            || capabilities.Limits.PdfProfiles is null
            || capabilities.Limits.PdfProfiles.Count > 20
            || capabilities.Limits.DigestAlgorithms is null
            || capabilities.Limits.DigestAlgorithms.Count is < 1 or > 20
            || capabilities.Capabilities.Any(string.IsNullOrWhiteSpace)
            || capabilities.Capabilities.Any(value => value.Length > 100)
            || capabilities.Connection.Scopes.Any(string.IsNullOrWhiteSpace)
            || capabilities.Connection.Scopes.Any(value => value.Length > 100)
            || capabilities.Limits.PdfProfiles.Any(value => string.IsNullOrWhiteSpace(value) || value.Length > 40)
            || !capabilities.Limits.DigestAlgorithms.SequenceEqual(["sha-256"], StringComparer.Ordinal))
        {
            throw new InvalidDataException("Content Central returned invalid capability limits.");
        }
    }

    /// <summary>
    /// Expects input that already passed ValidateCapabilities, since Capabilities and
    /// Connection.Scopes are read without null checks. Every required capability and scope must be
    /// present, matched case-sensitively.
    /// </summary>
    internal static void RequireWorkflowCapabilities(ContentCentralCapabilities capabilities)
    {
        if (RequiredWorkflowCapabilities.Any(value => !capabilities.Capabilities.Contains(value, StringComparer.Ordinal))
            || RequiredWorkflowScopes.Any(value => !capabilities.Connection.Scopes.Contains(value, StringComparer.Ordinal)))
        {
            throw new InvalidDataException("This Content Central connection does not have the capabilities and scopes required for document delivery.");
        }
    }

    /// <summary>
    /// The check for normal delivery: the connection must match the pinned server, then carry the
    /// workflow capabilities and scopes.
    /// </summary>
    internal static void ValidatePinnedCapabilities(ContentCentralCapabilities capabilities, string expectedServerInstanceId, string? expectedRemoteConnectionId = null)
    {
        ValidatePinnedConnectionIdentity(capabilities, expectedServerInstanceId, expectedRemoteConnectionId);
        RequireWorkflowCapabilities(capabilities);
    }

    /// <summary>
    /// Same identity check as ValidatePinnedCapabilities, but it requires the recovery capability
    /// and scope sets instead of the workflow ones.
    /// </summary>
    internal static void ValidatePinnedRecoveryCapabilities(ContentCentralCapabilities capabilities, string expectedServerInstanceId, string? expectedRemoteConnectionId = null)
    {
        ValidatePinnedConnectionIdentity(capabilities, expectedServerInstanceId, expectedRemoteConnectionId);
        if (RequiredRecoveryCapabilities.Any(value => !capabilities.Capabilities.Contains(value, StringComparer.Ordinal))
            || RequiredRecoveryScopes.Any(value => !capabilities.Connection.Scopes.Contains(value, StringComparer.Ordinal)))
        {
            throw new InvalidDataException("This Content Central connection no longer has permission to reconcile its existing document operations.");
        }
    }

    /// <summary>
    /// Runs ValidateCapabilities first, so the identity comparisons below can dereference the reply
    /// safely.
    /// </summary>
    static void ValidatePinnedConnectionIdentity(ContentCentralCapabilities capabilities, string expectedServerInstanceId, string? expectedRemoteConnectionId)
    {
        ValidateCapabilities(capabilities);
        // Contract id and protocol version must match exactly; any other value is treated as a
        // server that needs updating.
        if (!string.Equals(capabilities.ContractId, "zaldaren.contentcentral.v1", StringComparison.Ordinal)
            || !string.Equals(capabilities.ProtocolVersion, "1.0", StringComparison.Ordinal))
        {
            throw new InvalidDataException("This Content Central server needs an update before the connection can continue.");
        }
        // The server instance id is compared case-insensitively against the one saved with the
        // connection.
        if (!capabilities.ServerInstanceId.Equals(expectedServerInstanceId, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("That address now belongs to a different Content Central server. Reconnect before continuing.");
        }
        // A blank expected id skips the connection-id comparison. The legacy pinning path depends
        // on this, because it has no id yet.
        if (!string.IsNullOrWhiteSpace(expectedRemoteConnectionId)
            && !capabilities.Connection.Id.Equals(expectedRemoteConnectionId, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("That key belongs to a different Content Central API connection.");
        }
    }

    /// <summary>
    /// Fetches capabilities and validates them against the saved identity. On the first successful
    /// call, when no remote connection id is stored yet, it pins the id the server reports.
    /// </summary>
    async Task<ContentCentralCapabilities> RequirePinnedServerAsync(DestinationConnection connection, ContentCentralClient client, CancellationToken cancellationToken)
    {
        var capabilities = await client.GetCapabilitiesAsync(cancellationToken);
        ValidatePinnedCapabilities(capabilities, connection.ServerInstanceId, connection.RemoteConnectionId);
        // The stored connection object is not updated here; later reads must go back to the store
        // to see the pinned id.
        if (string.IsNullOrWhiteSpace(connection.RemoteConnectionId))
            _store.PinDestinationRemoteConnection(connection.ConnectionId, connection.CredentialReference, capabilities.Connection.Id);
        return capabilities;
    }

    /// <summary>
    /// The two Establish wrappers share one core and differ only in the failure text shown to the
    /// user.
    /// </summary>
    async Task<DestinationConnection> EstablishLegacyConnectionIdentityAsync(DestinationConnection connection, CancellationToken cancellationToken)
    {
        return await EstablishLegacyConnectionIdentityCoreAsync(
            connection,
            cancellationToken,
            "ZaldaRen cannot replace this legacy key until the saved key proves the original Content Central API connection identity. Reconnect it as a new connection instead.");
    }

    async Task<DestinationConnection> EstablishLegacyConnectionIdentityForApplyRecoveryAsync(DestinationConnection connection, CancellationToken cancellationToken)
    {
        return await EstablishLegacyConnectionIdentityCoreAsync(
            connection,
            cancellationToken,
            "ZaldaRen cannot recover this accepted catalog setup until the saved key proves the original Content Central API connection identity. Recheck the connection and continue the same setup.");
    }

    /// <summary>
    /// Proves a connection saved before remote ids were pinned by calling the server with the saved
    /// credential. It then records the reported connection id and returns the updated connection
    /// from the store.
    /// </summary>
    async Task<DestinationConnection> EstablishLegacyConnectionIdentityCoreAsync(DestinationConnection connection, CancellationToken cancellationToken, string failureMessage)
    {
        var credential = _credentials.Read(connection.CredentialReference, connection.BaseUrl);
        try
        {
            // Each attempt builds its own client with a 45-second timeout and disposes it when the
            // block ends.
            using var client = _clientFactory(connection.BaseUrl, credential, TimeSpan.FromSeconds(45));
            var capabilities = await client.GetCapabilitiesAsync(cancellationToken);
            // No expected remote id is passed, because this call is what first establishes it.
            ValidatePinnedCapabilities(capabilities, connection.ServerInstanceId);
            return _store.PinDestinationRemoteConnection(connection.ConnectionId, connection.CredentialReference, capabilities.Connection.Id);
        }
        catch (OperationCanceledException)
        {
            // Cancellation passes through unwrapped, so callers can tell it apart from a failed
            // identity check.
            throw;
        }
        catch (Exception exception) when (exception is ContentCentralApiException or HttpRequestException or InvalidDataException)
        {
            // API, HTTP and validation failures are rewrapped with the caller's message, keeping
            // the cause as the inner exception. Other exception types propagate unchanged.
            throw new InvalidDataException(failureMessage, exception);
        }
        finally
        {
            // The local credential variable is reset whether the block returned or threw.
            credential = string.Empty;
        }
    }

    /// <summary>
    /// Validates a fetched catalog definition, then checks its totals against the limits the server
    /// advertised.
    /// </summary>
    internal static void ValidateCatalogDefinition(ContentCentralCatalogDefinition definition, ContentCentralLimits limits)
    {
        if (definition.Catalog is null
            || definition.DocumentTypes is null
            || definition.DocumentTypes.Count > limits.MaximumCatalogDocumentTypes
            || definition.Catalog.DocumentTypeCount != definition.DocumentTypes.Count)
        {
            throw new InvalidDataException("Content Central returned an invalid catalog definition.");
        }
        ValidateCatalogSummary(definition.Catalog, true);
        // Totals are kept in long and checked only after every type has been visited, so the size
        // limits apply to the catalog as a whole.
        long fields = 0;
        long choices = 0;
        long choiceCharacters = 0;
        long warningCharacters = 0;
        // One set holds both document type and field ids. A field whose id repeats any type or
        // field id in the catalog is rejected as a duplicate.
        var remoteIds = new HashSet<Guid>();
        foreach (var documentType in definition.DocumentTypes)
        {
            if (documentType is null
                || !Guid.TryParse(documentType.Id, out var documentTypeId)
                || documentTypeId == Guid.Empty
                || !remoteIds.Add(documentTypeId)
                || !ContentCentralRemoteText.IsRequired(documentType.Name, 50)
                || documentType.Fields is null
                || documentType.Fields.Count > 1000
                || documentType.Warnings is null
                || documentType.Warnings.Count > 100
                || documentType.Filing is null
                || documentType.Filing.FolderItems is null
                || documentType.Filing.FileItems is null
                || documentType.Filing.FolderItems.Count > 100
                || documentType.Filing.FileItems.Count > 100
                || !ContentCentralRemoteText.IsSafe(documentType.Filing.EmptyFieldText, 50)
                || !ValidReplacement(documentType.Filing.InvalidCharacterReplacement))
            {
                throw new InvalidDataException("Content Central returned an invalid document type definition.");
            }
            // The warning total is passed by reference through every type and field, so the
            // 200_000 cap covers all warning text in the catalog.
            if (!ContentCentralRemoteText.TryAccumulateRequired(documentType.Warnings, 2000, ref warningCharacters, 200_000))
                throw new InvalidDataException("Content Central returned invalid document type warning text.");
            // Folder and file items are checked one by one, and any invalid item throws from
            // ValidateFilingItem.
            foreach (var item in documentType.Filing.FolderItems.Concat(documentType.Filing.FileItems)) ValidateFilingItem(item);
            fields += documentType.Fields.Count;
            foreach (var field in documentType.Fields)
            {
                // Value types and owners must come from fixed lists. An optional length must be at
                // least 1, and an optional line-item group id must be a non-empty GUID. Every
                // choice must pass the remote-text check.
                if (field is null
                    || !Guid.TryParse(field.Id, out var fieldId)
                    || fieldId == Guid.Empty
                    || !remoteIds.Add(fieldId)
                    || !ContentCentralRemoteText.IsRequired(field.Name, 50)
                    || field.ValueType is not ("text" or "date" or "decimal" or "integer")
                    || field.ValueOwner is not ("zaldaren" or "content-central" or "operator" or "external")
                    || field.MaximumLength is < 1
                    || field.DecimalPlaces is < 0 or > 28
                    || field.Choices is null
                    || field.Choices.Count > 1000
                    || field.Warnings is null
                    || field.Warnings.Count > 100
                    || field.LineItemGroupId is not null && (!Guid.TryParse(field.LineItemGroupId, out var lineGroupId) || lineGroupId == Guid.Empty)
                    || field.LineItemOrder is < 0
                    || field.Choices.Any(value => !ContentCentralRemoteText.IsRequired(value, 100)))
                {
                    throw new InvalidDataException("Content Central returned an invalid field definition.");
                }
                if (!ContentCentralRemoteText.TryAccumulateRequired(field.Warnings, 2000, ref warningCharacters, 200_000))
                    throw new InvalidDataException("Content Central returned invalid field warning text.");
                // Choice counts and characters are summed only for fields that passed every check
                // above.
                choices += field.Choices.Count;
                choiceCharacters += field.Choices.Sum(value => (long)value.Length);
            }
        }
        // Any total above the advertised limit fails the whole catalog. A negative character total
        // is also rejected.
        if (fields > limits.MaximumCatalogFields || choices > limits.MaximumCatalogChoices || choiceCharacters < 0 || choiceCharacters > limits.MaximumCatalogChoiceCharacters)
            throw new InvalidDataException("Content Central returned a catalog larger than its advertised limits.");
    }
}
