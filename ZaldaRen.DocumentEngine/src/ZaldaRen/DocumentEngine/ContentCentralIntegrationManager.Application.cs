/*
 * Checks a saved catalog provisioning request, checks the setup plan Content Central proposed for
 * it, and starts applying an accepted plan under a deadline. The request check covers shape, size
 * limits, identifier uniqueness and mode-specific rules. The plan check first re-runs plan and
 * request validation, then requires the plan's changes to match the request object for object, in
 * request order. Applying an accepted plan hands the job, connection, plan identity and
 * idempotency key to a resume routine, and RunWithinDeadlineAsync bounds that routine with
 * _applyDeadline.
 */
namespace ZaldaRen.DocumentEngine;

using System.Security.Cryptography;
using System.Text.Json;

internal sealed partial class ContentCentralIntegrationManager : IDisposable
{
    /// <summary>
    /// Throws InvalidDataException on any mismatch and returns nothing on success. It groups the
    /// plan's changes by ObjectKind, checks the counts and catalog identity, then checks set
    /// equality of identifiers, and finally walks the dependent objects in order.
    /// </summary>
    internal static void ValidateProvisioningPlanForRequest(
        ContentCentralProvisioningPlan plan,
        IntegrationProvisioningRequest request,
        bool allowExpired = false)
    {
        // These run first so that the later checks can rely on a well-formed plan and request, for
        // example non-null DocumentTypes and unique external identifiers.
        ValidateProvisioningPlan(plan, allowExpired);
        ValidateStoredProvisioningRequest(request);
        var catalogChanges = plan.Changes.Where(value => value.ObjectKind == "catalog").ToList();
        var permissionChanges = plan.Changes.Where(value => value.ObjectKind == "permission").ToList();
        var typeChanges = plan.Changes.Where(value => value.ObjectKind == "document-type").ToList();
        var fieldChanges = plan.Changes.Where(value => value.ObjectKind == "field").ToList();
        var filingChanges = plan.Changes.Where(value => value.ObjectKind == "filing-rule").ToList();
        // The catalogChanges.Count != 1 test short-circuits before catalogChanges[0] is read. The
        // catalog's ExternalId must parse to the same GUID as the job ID, so casing or brace
        // format does not matter. Counts must line up: with two types holding 3 and 2 fields, the
        // plan needs 2 type changes, 5 field changes, 2 filing rules and 2 previews.
        if (catalogChanges.Count != 1 ||
            permissionChanges.Count > 1 ||
            !Guid.TryParse(catalogChanges[0].ExternalId, out var catalogExternalId) ||
            !Guid.TryParse(request.JobId, out var requestJob) ||
            catalogExternalId != requestJob ||
            request.Mode == "create-new" &&
            (catalogChanges[0].Action != "create" ||
             catalogChanges[0].DisplayName != request.CatalogName ||
             catalogChanges[0].RemoteId is not null ||
             plan.TargetSchemaRevision is not null) ||
            request.Mode == "bind-existing" &&
            (catalogChanges[0].Action != "reuse" ||
             !string.Equals(
                catalogChanges[0].RemoteId,
                request.CatalogId,
                StringComparison.OrdinalIgnoreCase) ||
             !string.Equals(
                 plan.TargetSchemaRevision,
                 request.ExpectedSchemaRevision,
                 StringComparison.Ordinal)) ||
            request.Mode == "bind-existing" && permissionChanges.Count > 0 ||
            request.Mode == "create-new" &&
            permissionChanges.Any(permission =>
                permission.Action != "create" ||
                permission.RemoteId is not null ||
                !Guid.TryParse(permission.ExternalId, out var permissionJob) ||
                permissionJob != requestJob) ||
            typeChanges.Count != request.DocumentTypes.Count ||
            fieldChanges.Count != request.DocumentTypes.Sum(value => value.Fields.Count) ||
            filingChanges.Count != request.DocumentTypes.Count ||
            plan.Previews.Count != request.DocumentTypes.Count)
        {
            throw new InvalidDataException(
                "Content Central's setup proposal does not cover the exact requested catalog structure.");
        }
        // The stored-request check has already rejected duplicate identifiers, and the counts
        // above already match. So set equality here means each requested type and field appears
        // exactly once, and nothing else appears in its place.
        var typeIds = request.DocumentTypes
            .Select(value => value.ExternalId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var fieldIds = request.DocumentTypes.SelectMany(value => value.Fields)
            .Select(value => value.ExternalId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!typeChanges.Select(value => value.ExternalId)
                .ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(typeIds) ||
            !fieldChanges.Select(value => value.ExternalId)
                .ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(fieldIds) ||
            !filingChanges.Select(value => value.ExternalId)
                .ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(typeIds) ||
            !plan.Previews.Select(value => value.ExternalDocumentTypeId)
                .ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(typeIds))
        {
            throw new InvalidDataException(
                "Content Central's setup proposal substituted or omitted a requested object.");
        }
        // Catalog and permission changes are filtered out, so they may sit anywhere in the plan.
        // The dependent objects must follow a strict order: each type, then its fields in request
        // order, then its filing rule. The earlier counts guarantee planIndex never runs past the
        // list.
        var plannedDependentObjects = plan.Changes
            .Where(value => value.ObjectKind is "document-type" or "field" or "filing-rule").ToList();
        var planIndex = 0;
        foreach (var type in request.DocumentTypes)
        {
            // Example: type T1 with fields F1 and F2, then T2 with F3, must appear as T1, F1, F2,
            // T1 filing, T2, F3, T2 filing. planIndex ends at 7.
            var typeChange = plannedDependentObjects[planIndex++];
            if (typeChange.ObjectKind != "document-type" ||
                !typeChange.ExternalId.Equals(type.ExternalId, StringComparison.OrdinalIgnoreCase) ||
                typeChange.DisplayName != type.Name ||
                request.Mode == "create-new" &&
                (typeChange.Action != "create" || typeChange.RemoteId is not null) ||
                request.Mode == "bind-existing" &&
                (typeChange.Action != "reuse" ||
                 !string.Equals(typeChange.RemoteId, type.RemoteId, StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidDataException(
                    "Content Central reordered or changed a requested document type in the setup proposal.");
            }
            foreach (var field in type.Fields)
            {
                var fieldChange = plannedDependentObjects[planIndex++];
                if (fieldChange.ObjectKind != "field" ||
                    !fieldChange.ExternalId.Equals(field.ExternalId, StringComparison.OrdinalIgnoreCase) ||
                    fieldChange.DisplayName != field.Name ||
                    request.Mode == "create-new" &&
                    (fieldChange.Action != "create" || fieldChange.RemoteId is not null) ||
                    request.Mode == "bind-existing" &&
                    (fieldChange.Action != "reuse" ||
                     !string.Equals(fieldChange.RemoteId, field.RemoteId, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new InvalidDataException(
                        "Content Central reordered or changed a requested field in the setup proposal.");
                }
            }
            // A filing rule reuses its type's external ID and display name with " filing"
            // appended. When binding an existing catalog, it must be "unchanged" and carry the
            // type's own remote ID.
            var filingChange = plannedDependentObjects[planIndex++];
            if (filingChange.ObjectKind != "filing-rule" ||
                !filingChange.ExternalId.Equals(type.ExternalId, StringComparison.OrdinalIgnoreCase) ||
                filingChange.DisplayName != type.Name + " filing" ||
                request.Mode == "create-new" &&
                (filingChange.Action != "create" || filingChange.RemoteId is not null) ||
                request.Mode == "bind-existing" &&
                (filingChange.Action != "unchanged" ||
                 !string.Equals(filingChange.RemoteId, type.RemoteId, StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidDataException(
                    "Content Central reordered or changed a requested filing rule in the setup proposal.");
            }
        }
    }

    /// <summary>
    /// True only for exactly 64 ASCII hex digits in either case; null and any other length give
    /// false.
    /// </summary>
    private static bool IsSha256(string? value) =>
        value is not null && value.Length == 64 && value.All(character =>
            char.IsAsciiHexDigit(character));

    /// <summary>
    /// The resume routine receives the token that RunWithinDeadlineAsync supplies rather than the
    /// caller's token directly. If the deadline passes first, the message tells the user to reopen
    /// Export to continue the same setup.
    /// </summary>
    public Task<ExportConfigurationResult> ApplyCatalogForJobAsync(
        string jobId,
        string connectionId,
        string planId,
        string planFingerprint,
        string idempotencyKey,
        CancellationToken cancellationToken) =>
        RunWithinDeadlineAsync(
            _applyDeadline,
            cancellationToken,
            "Content Central did not answer before the protected setup deadline. Reopen Export to continue the same setup safely.",
            token => ResumeAcceptedPlanApplyAsync(
                jobId,
                connectionId,
                planId,
                planFingerprint,
                idempotencyKey,
                token));

    /// <summary>
    /// Rejects a stored request by throwing InvalidDataException with a message naming the failing
    /// level: request, catalog, document type, field, line items, filing or examples.
    /// </summary>
    internal static void ValidateStoredProvisioningRequest(
        IntegrationProvisioningRequest request)
    {
        // A null request short-circuits before any member is read. The serialized-size test runs
        // last because it is the costly one. It uses web defaults and caps the JSON at 16 MiB,
        // which is 16,777,216 bytes.
        if (request is null ||
            !Guid.TryParse(request.InstallationId, out var installationId) ||
            installationId == Guid.Empty ||
            !Guid.TryParse(request.JobId, out var jobIdValue) ||
            jobIdValue == Guid.Empty ||
            request.Mode is not ("create-new" or "bind-existing") ||
            request.DocumentTypes is null || request.DocumentTypes.Count is < 1 or > 1_000 ||
            JsonSerializer.SerializeToUtf8Bytes(
                request,
                new JsonSerializerOptions(JsonSerializerDefaults.Web))
                .Length > 16L * 1024 * 1024)
        {
            throw new InvalidDataException(
                "The saved Content Central provisioning request is invalid.");
        }
        // The two modes are exclusive. Create-new needs a name, allows an optional description,
        // and must have no catalog ID or schema revision. Bind-existing needs a non-empty catalog
        // GUID and a schema revision, and must have no name or description.
        if (request.Mode == "create-new")
        {
            if (request.CatalogId is not null ||
                !ContentCentralRemoteText.IsRequired(request.CatalogName, 50) ||
                !ContentCentralRemoteText.IsOptional(request.CatalogDescription, 128) ||
                request.ExpectedSchemaRevision is not null)
            {
                throw new InvalidDataException(
                    "The saved Content Central create-catalog request is invalid.");
            }
        }
        else if (!Guid.TryParse(request.CatalogId, out var catalogRemoteId) ||
                 catalogRemoteId == Guid.Empty ||
                 request.CatalogName is not null ||
                 request.CatalogDescription is not null ||
                 !ContentCentralRemoteText.IsRequired(request.ExpectedSchemaRevision, 256))
        {
            throw new InvalidDataException(
                "The saved Content Central existing-catalog request is invalid.");
        }
        // One set is shared by all types and fields, so an external ID may not repeat anywhere in
        // the request, ignoring case. fieldCount totals fields across every type for the final
        // size cap.
        var externalIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long fieldCount = 0;
        foreach (var type in request.DocumentTypes)
        {
            if (type is null ||
                !Guid.TryParse(type.ExternalId, out var typeExternalId) ||
                typeExternalId == Guid.Empty ||
                !externalIds.Add(type.ExternalId) ||
                !ContentCentralRemoteText.IsRequired(type.Name, 50) ||
                type.Fields is null || type.Fields.Count > 1_000 ||
                type.Filing is null || type.ExampleValues is null ||
                request.Mode == "create-new" && type.RemoteId is not null ||
                request.Mode == "bind-existing" &&
                (!Guid.TryParse(type.RemoteId, out var typeRemoteId) ||
                 typeRemoteId == Guid.Empty))
            {
                throw new InvalidDataException(
                    "The saved Content Central document-type request is invalid.");
            }
            fieldCount += type.Fields.Count;
            // This per-type set is used again below, to resolve filing references and to match
            // example values.
            var typeFieldIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var field in type.Fields)
            {
                // Comparing the two null tests with != makes the line-item group and the order go
                // together: both present or both absent. When present, the group must be a
                // non-empty GUID and the order must be 0 to 10,000. Remote IDs follow the mode, as
                // they do for types.
                if (field is null ||
                    !Guid.TryParse(field.ExternalId, out var fieldExternalId) ||
                    fieldExternalId == Guid.Empty ||
                    !externalIds.Add(field.ExternalId) ||
                    !typeFieldIds.Add(field.ExternalId) ||
                    !ContentCentralRemoteText.IsRequired(field.Name, 50) ||
                    field.ValueType is not ("text" or "date" or "decimal" or "integer") ||
                    field.MaximumLength is < 1 or > 100_000 ||
                    field.Choices is null ||
                    field.Choices.Count > 1_000 ||
                    field.Choices.Any(value =>
                        !ContentCentralRemoteText.IsSafe(value, 500)) ||
                    field.LineItemGroupId is null !=
                    field.LineItemOrder is null ||
                    field.LineItemGroupId is not null &&
                    (!Guid.TryParse(field.LineItemGroupId, out var lineGroup) ||
                     lineGroup == Guid.Empty) ||
                    field.LineItemOrder is < 0 or > 10_000 ||
                    request.Mode == "create-new" && field.RemoteId is not null ||
                    request.Mode == "bind-existing" &&
                    (!Guid.TryParse(field.RemoteId, out var fieldRemoteId) ||
                     fieldRemoteId == Guid.Empty))
                {
                    throw new InvalidDataException(
                        "The saved Content Central field request is invalid.");
                }
            }
            // A repeatable field is accepted only when binding an existing catalog, only for text,
            // and only outside a line-item table.
            if (type.Fields.Any(field =>
                    field.Multiple &&
                    (request.Mode != "bind-existing" || field.ValueType != "text" ||
                     field.LineItemGroupId is not null)))
            {
                throw new InvalidDataException(
                    "The saved Content Central request contains a repeatable field this ZaldaRen release cannot deliver.");
            }
            // A type may hold at most one line-item group, and orders within it must be distinct.
            // Orders 0, 1, 1 give two distinct values for three fields and are rejected.
            var lineFields = type.Fields.Where(field => field.LineItemGroupId is not null).ToList();
            if (lineFields.Select(field => field.LineItemGroupId!)
                    .Distinct(StringComparer.OrdinalIgnoreCase).Skip(1).Any() ||
                lineFields.Select(field => field.LineItemOrder!.Value).Distinct().Count() != lineFields.Count)
            {
                throw new InvalidDataException(
                    "The saved Content Central request contains an ambiguous line-item table.");
            }
            if (request.Mode == "create-new")
            {
                if (lineFields.Count > 0)
                {
                    // A create-new table must be exactly these four columns, matched by order with
                    // exact name and value type, and none may be required or repeatable. If an
                    // order is missing, field is null, so field?.Name differs from item.Name and
                    // the || stops before field is dereferenced.
                    var createNewColumns = new (int Order, string Name, string ValueType)[]
                    {
                        (0, "Description", "text"),
                        (1, "Quantity", "decimal"),
                        (2, "Unit Price", "decimal"),
                        (3, "Amount", "decimal")
                    };
                    if (lineFields.Count != createNewColumns.Length ||
                        createNewColumns.Any(item =>
                        {
                            var field = lineFields.SingleOrDefault(field =>
                                field.LineItemOrder == item.Order);
                            return field?.Name != item.Name ||
                                field.ValueType != item.ValueType ||
                                field.Required || field.Multiple;
                        }))
                    {
                        throw new InvalidDataException(
                            "The saved Content Central request contains unsupported create-new line-item columns.");
                    }
                }
            }
            else
            {
                // For an existing catalog, each line-item name must map through LineItemColumn to
                // a column. No column may be used twice, and "description" must be text while
                // every other column must be decimal. Not every column has to be present.
                var delivered = new HashSet<string>(StringComparer.Ordinal);
                foreach (var field in lineFields)
                {
                    var column = LineItemColumn(field.Name);
                    if (column is null || !delivered.Add(column) ||
                        field.ValueType != (column == "description" ? "text" : "decimal"))
                    {
                        throw new InvalidDataException(
                            "The saved Content Central request contains unsupported existing-catalog line-item columns.");
                    }
                }
            }
            // Folder and file item lists must exist and hold at most 100 items each. The
            // empty-field text and the replacement for invalid characters are checked too.
            if (type.Filing.FolderItems is null || type.Filing.FileItems is null ||
                type.Filing.FolderItems.Count > 100 ||
                type.Filing.FileItems.Count > 100 ||
                !ContentCentralRemoteText.IsSafe(type.Filing.EmptyFieldText, 50) ||
                !ValidReplacement(type.Filing.InvalidCharacterReplacement))
            {
                throw new InvalidDataException(
                    "The saved Content Central filing request is invalid.");
            }
            foreach (var item in type.Filing.FolderItems.Concat(type.Filing.FileItems))
            {
                ValidateFilingItem(item);
                // Field references are resolved against this type's fields only in create-new
                // mode. The FieldId! assertion relies on ValidateFilingItem having accepted a
                // field item.
                if (request.Mode == "create-new" && item.Kind == "field" &&
                    !typeFieldIds.Contains(item.FieldId!))
                {
                    throw new InvalidDataException(
                        "The saved Content Central filing request references an unknown field.");
                }
            }
            // There must be one example per field of this type: the count must equal the type's
            // field count, every key must name one of its fields, and each value must be required
            // text of up to 500 characters.
            if (type.ExampleValues.Count != typeFieldIds.Count ||
                type.ExampleValues.Any(pair => !typeFieldIds.Contains(pair.Key) ||
                    !ContentCentralRemoteText.IsRequired(pair.Value, 500)))
            {
                throw new InvalidDataException(
                    "The saved Content Central examples are invalid.");
            }
        }
        // The total is checked after the loop. Each type may hold 1,000 fields and the request up
        // to 1,000 types, but together they may not exceed 10,000 fields.
        if (fieldCount > 10_000)
        {
            throw new InvalidDataException(
                "The saved Content Central provisioning request is too large.");
        }
    }
}
