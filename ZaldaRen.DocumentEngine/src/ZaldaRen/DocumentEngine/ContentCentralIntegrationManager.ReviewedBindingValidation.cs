/*
 * Checks a reviewed Content Central destination mapping against the provisioning request it was
 * built from, then against the local job definition, and for create-new proposals against the
 * local filing plan. Every check throws InvalidDataException on the first mismatch and returns
 * nothing on success. ValidateReviewedDestinationBinding is the shared structural check, and the
 * two other validators call it before their own checks. Request-side identities are found by
 * passing the job id, a ":type:" or ":field:" tag and the local ids to StableGuid, then looking up
 * the result among request ExternalId values.
 */
namespace ZaldaRen.DocumentEngine;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using ZaldaRen.CloudSemanticProtocol;

internal sealed partial class ContentCentralIntegrationManager : IDisposable
{
    internal static void ValidateReviewedDestinationBinding(
        IntegrationProvisioningRequest request,
        JobDestinationBinding binding)
    {
        // Checks the request before the binding, so the request's DocumentTypes count can be
        // trusted in the structural check below.
        ValidateStoredProvisioningRequest(request);
        // Local type ids must be unique by ordinal comparison and remote type ids unique ignoring
        // case. The whole binding, serialized as web-default JSON, must stay within 16 MiB.
        if (string.IsNullOrWhiteSpace(binding.JobId) ||
            binding.JobId.Length > 256 ||
            string.IsNullOrWhiteSpace(binding.ConnectionId) ||
            binding.ConnectionId.Length > 256 ||
            string.IsNullOrWhiteSpace(binding.ServerInstanceId) ||
            binding.ServerInstanceId.Length > 256 ||
            binding.DestinationKind != "content-central" ||
            binding.SchemaAuthority != "destination" ||
            binding.FilingAuthority != "destination" ||
            binding.DocumentTypes is null ||
            binding.DocumentTypes.Count != request.DocumentTypes.Count ||
            binding.DocumentTypes.Count > 1000 ||
            binding.DocumentTypes.Any(value => value is null) ||
            JsonSerializer.SerializeToUtf8Bytes(
                binding,
                new JsonSerializerOptions(JsonSerializerDefaults.Web)).Length > 16 * 1024 * 1024L ||
            binding.DocumentTypes.Select(value => value.LocalDocumentTypeId)
                .Distinct(StringComparer.Ordinal)
                .Count() != binding.DocumentTypes.Count ||
            binding.DocumentTypes.Select(value => value.RemoteDocumentTypeId)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count() != binding.DocumentTypes.Count)
        {
            throw new InvalidDataException(
                "The reviewed Content Central destination mapping has an invalid structure.");
        }

        // A create-new mapping must name the requested catalog and have no remote catalog id, no
        // observed revisions and status "proposed". Any other mode must match the requested
        // catalog id, ignoring case, and be "connected".
        if (request.Mode == "create-new")
        {
            if (binding.RemoteCatalogId is not null ||
                !string.Equals(
                    binding.RemoteCatalogName,
                    request.CatalogName,
                    StringComparison.Ordinal) ||
                binding.RemoteDeliverySchemaRevision is not null ||
                binding.RemoteFilingRevisionObserved is not null ||
                binding.Status != "proposed")
            {
                throw new InvalidDataException(
                    "The reviewed create-new destination mapping has an invalid catalog identity.");
            }
        }
        else if (!string.Equals(
                     binding.RemoteCatalogId,
                     request.CatalogId,
                     StringComparison.OrdinalIgnoreCase) ||
                 binding.Status != "connected")
        {
            throw new InvalidDataException(
                "The reviewed existing-catalog destination mapping has an invalid catalog identity.");
        }

        var fieldCount = 0;
        // fieldCount totals fields across all types so the combined limit can be checked after the
        // loop, on top of the 10000-per-type cap.
        foreach (var typeBinding in binding.DocumentTypes)
        {
            // Remote type ids must parse as non-empty GUIDs. The Fields list must be present and
            // contain no null entries.
            if (string.IsNullOrWhiteSpace(typeBinding.LocalDocumentTypeId) ||
                typeBinding.LocalDocumentTypeId.Length > 256 ||
                !Guid.TryParse(
                    typeBinding.RemoteDocumentTypeId,
                    out var remoteTypeGuid) ||
                remoteTypeGuid == Guid.Empty ||
                string.IsNullOrWhiteSpace(typeBinding.RemoteName) ||
                typeBinding.RemoteName.Length > 500 ||
                typeBinding.Fields is null ||
                typeBinding.Fields.Count > 10000 ||
                typeBinding.Fields.Any(value => value is null))
            {
                throw new InvalidDataException(
                    "The reviewed Content Central mapping contains an invalid document type.");
            }

            // The request type is found only through the id derived from the binding's job id and
            // local type id, so a binding whose local id was renamed finds no request type and
            // fails here.
            var expectedTypeExternalId = StableGuid(
                binding.JobId + ":type:" + typeBinding.LocalDocumentTypeId);
            var requestDocumentType = request.DocumentTypes.SingleOrDefault(value =>
                value.ExternalId.Equals(
                    expectedTypeExternalId,
                    StringComparison.OrdinalIgnoreCase)) ??
                throw new InvalidDataException(
                    "The reviewed Content Central mapping changed a local document-type identity.");
            // For create-new the remote type id must equal the request type's ExternalId. For
            // other modes it must equal the request type's RemoteId.
            var expectedRemoteTypeId = request.Mode == "create-new"
                ? requestDocumentType.ExternalId
                : requestDocumentType.RemoteId;
            if (!typeBinding.RemoteDocumentTypeId.Equals(
                    expectedRemoteTypeId,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    "The reviewed Content Central mapping changed a document-type target.");
            }

            fieldCount += typeBinding.Fields.Count;
            // The three sets are rebuilt for each document type, so field ids only need to be
            // unique within a type.
            var localScalarIds = new HashSet<string>(StringComparer.Ordinal);
            var remoteFieldIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var representedRequestFields = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var unsentLocalFieldIds = (typeBinding.UnsentLocalFieldIds ?? Array.Empty<string>()).ToHashSet(StringComparer.Ordinal);
            // A duplicate in UnsentLocalFieldIds shrinks the set, so the counts differ. For
            // example, ["memo","memo"] gives a set of 1 against a list of 2, and the check throws.
            if (unsentLocalFieldIds.Count != (typeBinding.UnsentLocalFieldIds?.Count ?? 0) ||
                unsentLocalFieldIds.Any(value => string.IsNullOrWhiteSpace(value) || value.Length > 256))
            {
                throw new InvalidDataException(
                    "The reviewed Content Central mapping contains invalid unsent local fields.");
            }

            foreach (var field in typeBinding.Fields)
            {
                // Each field must name its owning type exactly. HashSet.Add returns false on a
                // repeat, which turns a duplicate local id (ordinal) or remote id (ignoring case)
                // into a rejection.
                if (string.IsNullOrWhiteSpace(field.LocalDocumentTypeId) ||
                    string.IsNullOrWhiteSpace(field.LocalFieldId) ||
                    string.IsNullOrWhiteSpace(field.RemoteFieldId) ||
                    string.IsNullOrWhiteSpace(field.RemoteValueType) ||
                    string.IsNullOrWhiteSpace(field.ValueOwnership) ||
                    !field.LocalDocumentTypeId.Equals(
                        typeBinding.LocalDocumentTypeId,
                        StringComparison.Ordinal) ||
                    field.LocalFieldId.Length > 512 ||
                    !Guid.TryParse(field.RemoteFieldId, out var remoteFieldGuid) ||
                    remoteFieldGuid == Guid.Empty ||
                    !localScalarIds.Add(field.LocalFieldId) ||
                    !remoteFieldIds.Add(field.RemoteFieldId))
                {
                    throw new InvalidDataException(
                        "The reviewed Content Central mapping contains an invalid or duplicate field.");
                }

                // A "remote:" local id marks a destination-owned field: it must not deliver a
                // value, its suffix must equal its remote field id, and it is rejected in
                // create-new mode. It is skipped before request matching, so it never counts
                // toward representedRequestFields.
                if (field.LocalFieldId.StartsWith("remote:", StringComparison.Ordinal))
                {
                    const string metadataPrefix = "remote:";
                    var remoteMetadataId = field.LocalFieldId[metadataPrefix.Length..];
                    if (field.DeliverValue ||
                        !remoteMetadataId.Equals(
                            field.RemoteFieldId,
                            StringComparison.OrdinalIgnoreCase) ||
                        request.Mode == "create-new")
                    {
                        throw new InvalidDataException(
                            "The reviewed Content Central mapping contains an invalid destination-owned field.");
                    }
                    continue;
                }

                // The field identity combines job id, local type id and local field id, so the
                // same local field id under another type derives a different request field.
                var expectedFieldExternalId = StableGuid(
                    $"{binding.JobId}:field:{typeBinding.LocalDocumentTypeId}:{field.LocalFieldId}");
                var requestField = requestDocumentType.Fields.SingleOrDefault(value =>
                    value.ExternalId.Equals(
                        expectedFieldExternalId,
                        StringComparison.OrdinalIgnoreCase)) ??
                    throw new InvalidDataException(
                        "The reviewed Content Central mapping changed a local field identity.");
                // Recorded so the check after the loop can confirm every request field for this
                // type was matched.
                representedRequestFields.Add(requestField.ExternalId);
                var expectedRemoteFieldId = request.Mode == "create-new"
                    ? requestField.ExternalId
                    : requestField.RemoteId;
                // Every constraint must match the request field exactly, and missing Choices count
                // as an empty list. In bind-existing every mapped field must deliver. In
                // create-new DeliverValue must be the opposite of being listed as unsent: a field
                // listed in UnsentLocalFieldIds must have DeliverValue false. Any delivering field
                // must have ownership "zaldaren", ignoring case.
                if (!field.RemoteFieldId.Equals(
                        expectedRemoteFieldId,
                        StringComparison.OrdinalIgnoreCase) ||
                    field.IsLineItem != (requestField.LineItemGroupId is not null) ||
                    field.LineItemOrder != requestField.LineItemOrder ||
                    field.RemoteValueType != requestField.ValueType ||
                    field.Required != requestField.Required ||
                    field.Multiple != requestField.Multiple ||
                    field.MaximumLength != requestField.MaximumLength ||
                    !(field.Choices ?? Array.Empty<string>()).SequenceEqual(
                        requestField.Choices ?? Array.Empty<string>(),
                        StringComparer.Ordinal) ||
                    (request.Mode == "bind-existing" && !field.DeliverValue) ||
                    (request.Mode == "create-new" &&
                     field.DeliverValue == unsentLocalFieldIds.Contains(field.LocalFieldId)) ||
                    (field.DeliverValue &&
                     !field.ValueOwnership.Equals("zaldaren", StringComparison.OrdinalIgnoreCase)))
                {
                    throw new InvalidDataException(
                        "The reviewed Content Central mapping changed a field target or constraint.");
                }
            }

            // The matched request fields must be exactly the request type's fields. In
            // bind-existing an unsent local id must not also derive a field that was mapped.
            if (!representedRequestFields.SetEquals(requestDocumentType.Fields.Select(value => value.ExternalId)) ||
                (request.Mode == "bind-existing" &&
                 unsentLocalFieldIds.Any(localId =>
                     representedRequestFields.Contains(
                         StableGuid($"{binding.JobId}:field:{typeBinding.LocalDocumentTypeId}:{localId}")))))
            {
                throw new InvalidDataException(
                    "The reviewed Content Central mapping does not match its exact requested fields.");
            }
        }
        if (fieldCount > 10000)
        {
            throw new InvalidDataException(
                "The reviewed Content Central destination mapping is too large.");
        }
    }

    /// <summary>
    /// Two requests count as the same only if their web-default JSON serializations are
    /// byte-for-byte identical.
    /// </summary>
    private static bool SameCompiledProvisioningRequest(
        IntegrationProvisioningRequest compiled,
        IntegrationProvisioningRequest reviewed)
    {
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        return JsonSerializer.SerializeToUtf8Bytes(compiled, options)
            .AsSpan()
            .SequenceEqual(JsonSerializer.SerializeToUtf8Bytes(reviewed, options));
    }
    /// <summary>
    /// Adds job-level checks on top of the structural check: the binding must belong to this job
    /// and cover exactly its non-archived document types and fields.
    /// </summary>
    internal static void ValidateReviewedDestinationBindingAgainstJob(
        JobDefinition job,
        IntegrationProvisioningRequest request,
        JobDestinationBinding binding)
    {
        ValidateReviewedDestinationBinding(request, binding);
        // Because JobId must equal job.Id by ordinal comparison, ids derived below from job.Id
        // match those derived from binding.JobId during the structural check.
        if (!binding.JobId.Equals(job.Id, StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "The reviewed Content Central mapping belongs to a different job.");
        }
        // Archived types are left out. Equal counts plus set equality mean each active type id
        // appears exactly once in the binding.
        var jobTypes = job.DocumentTypes.Where(value => value.Status != "archived").ToList();
        if (jobTypes.Count != binding.DocumentTypes.Count ||
            !jobTypes.Select(value => value.Id).ToHashSet(StringComparer.Ordinal)
                .SetEquals(binding.DocumentTypes.Select(value => value.LocalDocumentTypeId)))
        {
            throw new InvalidDataException(
                "The reviewed Content Central mapping does not contain this job's exact document types.");
        }

        foreach (var typeBinding in binding.DocumentTypes)
        {
            // Single cannot miss here, because the set check above proved this id is among the
            // active types.
            var localType = jobTypes.Single(value =>
                value.Id.Equals(typeBinding.LocalDocumentTypeId, StringComparison.Ordinal));
            var requestTypeId = StableGuid(job.Id + ":type:" + localType.Id);
            var requestType = request.DocumentTypes.SingleOrDefault(value =>
                value.ExternalId.Equals(requestTypeId, StringComparison.OrdinalIgnoreCase));
            // Besides existing, the request type must carry the local type's name exactly.
            if (requestType is null ||
                !requestType.Name.Equals(localType.Name, StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    "The reviewed Content Central request changed a local document type.");
            }

            // Scalar fields are every field except "document-type" and "line-items" kinds.
            // ToDictionary throws if two local fields share an id.
            var scalarFields = localType.Fields
                .Where(value => value.Kind is not "document-type" and not "line-items")
                .ToDictionary(value => value.Id, StringComparer.Ordinal);
            // At most one line-items table is accepted, because SingleOrDefault throws when more
            // than one matches.
            var tableField = localType.Fields.SingleOrDefault(value => value.Kind == "line-items");
            var localUnsentIds = (typeBinding.UnsentLocalFieldIds ?? Array.Empty<string>())
                .ToHashSet(StringComparer.Ordinal);
            // A field may be left unsent only if it is an existing, non-required scalar field.
            if (localUnsentIds.Any(localId =>
                    !scalarFields.TryGetValue(localId, out var localField) || localField.Required))
            {
                throw new InvalidDataException(
                    "The reviewed Content Central mapping changed which local fields may be left unsent.");
            }
            var representedScalarIds = new HashSet<string>(StringComparer.Ordinal);
            var representedTableColumns = new HashSet<string>(StringComparer.Ordinal);
            // Destination-owned "remote:" fields have no local counterpart, so they are excluded
            // from this check.
            foreach (var fieldBinding in typeBinding.Fields.Where(value =>
                         !value.LocalFieldId.StartsWith("remote:", StringComparison.Ordinal)))
            {
                string expectedValueType;
                string? localTableColumn = null;
                // A local multi-value field must map to a multi-value remote field. A single-value
                // local field may map to either kind.
                if (!fieldBinding.IsLineItem)
                {
                    if (!scalarFields.TryGetValue(fieldBinding.LocalFieldId, out var localField) ||
                        (localField.Multiple && !fieldBinding.Multiple) ||
                        !representedScalarIds.Add(localField.Id))
                    {
                        throw new InvalidDataException(
                            "The reviewed Content Central mapping changed a local field identity.");
                    }
                    expectedValueType = RemoteValueType(localField.Kind);
                }
                else
                {
                    // Line-item bindings must use the table's id followed by a colon as their
                    // local id prefix.
                    if (tableField is null || !fieldBinding.LocalFieldId.StartsWith(
                            tableField.Id + ":",
                            StringComparison.Ordinal))
                    {
                        throw new InvalidDataException(
                            "The reviewed Content Central mapping changed the local line-item table.");
                    }
                    // The column name is whatever follows that prefix. For example, table id
                    // "items" and local id "items:quantity" give "quantity", which expects
                    // "decimal".
                    localTableColumn = fieldBinding.LocalFieldId[(tableField.Id.Length + 1)..];
                    expectedValueType = localTableColumn switch
                    {
                        "description" => "text",
                        "quantity" or "unitprice" or "amount" => "decimal",
                        _ => throw new InvalidDataException(
                            "The reviewed Content Central mapping contains an unsupported local line-item column.")
                    };
                    if (!representedTableColumns.Add(localTableColumn))
                    {
                        throw new InvalidDataException(
                            "The reviewed Content Central mapping duplicates a local line-item column.");
                    }
                }
                var requestFieldId = StableGuid(
                    $"{job.Id}:field:{localType.Id}:{fieldBinding.LocalFieldId}");
                var requestField = requestType.Fields.SingleOrDefault(value =>
                    value.ExternalId.Equals(requestFieldId, StringComparison.OrdinalIgnoreCase));
                // The request field and the binding must both carry the value type the local kind
                // implies. For a line-item column, the request field's name must resolve through
                // LineItemColumn to the same column, and the column may be required only if the
                // local table is.
                if (requestField is null ||
                    requestField.ValueType != expectedValueType ||
                    fieldBinding.RemoteValueType != expectedValueType ||
                    (localTableColumn is not null &&
                     (LineItemColumn(requestField.Name) != localTableColumn ||
                      (requestField.Required && !tableField!.Required))))
                {
                    throw new InvalidDataException(
                        "The reviewed Content Central request changed a local field's value type.");
                }
            }
            // Because && binds tighter than ||, the first test applies only to bind-existing,
            // which must map every scalar except the unsent ones. Create-new must map every scalar
            // and, when a table exists, all four columns. With no table no columns are allowed.
            // Bind-existing with a table needs at least one column.
            if (!representedScalarIds.SetEquals(scalarFields.Keys.Except(localUnsentIds, StringComparer.Ordinal)) &&
                request.Mode == "bind-existing" ||
                (request.Mode == "create-new" && !representedScalarIds.SetEquals(scalarFields.Keys)) ||
                (tableField is null && representedTableColumns.Count != 0) ||
                (request.Mode == "create-new" && tableField is not null &&
                 !representedTableColumns.SetEquals(["description", "quantity", "unitprice", "amount"])) ||
                (request.Mode == "bind-existing" && tableField is not null && representedTableColumns.Count == 0))
            {
                throw new InvalidDataException(
                    "The reviewed Content Central mapping does not represent this job's exact fields.");
            }
        }
    }

    /// <summary>
    /// Recompiles each create-new type's filing definition from the local filing plan and requires
    /// the saved request's definition to match it exactly.
    /// </summary>
    internal static void ValidateCreateSourcePlanMatchesRequest(
        FilingPlan sourcePlan,
        IntegrationProvisioningRequest request,
        JobDestinationBinding sourceBinding)
    {
        if (request.Mode != "create-new")
        {
            throw new InvalidDataException(
                "Only create-new Content Central proposals have a local filing source plan.");
        }
        // The binding is checked first, so in create-new each RemoteDocumentTypeId is known to
        // equal a request type's ExternalId, and the Single lookup below finds exactly one match.
        ValidateReviewedDestinationBinding(request, sourceBinding);
        FilingPlanEvaluator.ValidateInputBounds(sourcePlan);
        // Duplicate rule type ids would make the ToDictionary call below throw, so they are
        // rejected here with a clearer message.
        if (sourcePlan.Rules.Select(value => value.DocumentTypeId)
            .Distinct(StringComparer.Ordinal)
            .Count() != sourcePlan.Rules.Count)
        {
            throw new InvalidDataException(
                "The reviewed filing plan contains duplicate document types.");
        }

        var rules = sourcePlan.Rules.ToDictionary(
            value => value.DocumentTypeId,
            StringComparer.Ordinal);
        foreach (var typeBinding in sourceBinding.DocumentTypes)
        {
            if (!rules.TryGetValue(typeBinding.LocalDocumentTypeId, out var rule))
            {
                throw new InvalidDataException(
                    "The reviewed filing plan is missing one local document type.");
            }
            var requestType = request.DocumentTypes.Single(value =>
                value.ExternalId.Equals(
                    typeBinding.RemoteDocumentTypeId,
                    StringComparison.OrdinalIgnoreCase));
            // The map from local to remote field ids feeds CompileFilingExpression.
            // Destination-owned entries are left out, and create-new bindings cannot contain them
            // anyway.
            var fieldBindings = typeBinding.Fields
                .Where(value => !value.LocalFieldId.StartsWith(
                    "remote:",
                    StringComparison.Ordinal))
                .ToDictionary(value => value.LocalFieldId, value => value.RemoteFieldId, StringComparer.Ordinal);
            var plannedFolderItems = new List<ContentCentralFilingItem>();
            // Segments are joined by "new-folder" items, with none before the first. For example,
            // segments [A, B] give items(A), new-folder, items(B).
            foreach (var segment in rule.FolderSegments)
            {
                if (plannedFolderItems.Count > 0)
                {
                    plannedFolderItems.Add(new ContentCentralFilingItem("new-folder"));
                }
                plannedFolderItems.AddRange(CompileFilingExpression(segment, fieldBindings));
            }
            var plannedFileItems = CompileFilingExpression(
                rule.PreferredBaseName,
                fieldBindings);
            // Each building flag is on only when it has items. The empty-field text "(empty)" and
            // replacement "_" are fixed values the saved request must also hold.
            var planned = new ContentCentralFilingDefinition(
                plannedFolderItems.Count > 0,
                plannedFileItems.Count > 0,
                "(empty)",
                "_",
                plannedFolderItems,
                plannedFileItems);
            // Item lists are compared in order, using the item type's default equality.
            if (requestType.Filing.FolderBuildingEnabled !=
                    planned.FolderBuildingEnabled ||
                requestType.Filing.FileBuildingEnabled !=
                    planned.FileBuildingEnabled ||
                requestType.Filing.EmptyFieldText !=
                    planned.EmptyFieldText ||
                requestType.Filing.InvalidCharacterReplacement !=
                    planned.InvalidCharacterReplacement ||
                !requestType.Filing.FolderItems.SequenceEqual(
                    planned.FolderItems,
                    EqualityComparer<ContentCentralFilingItem>.Default) ||
                !requestType.Filing.FileItems.SequenceEqual(
                    planned.FileItems,
                    EqualityComparer<ContentCentralFilingItem>.Default))
            {
                throw new InvalidDataException(
                    "The saved Content Central request does not match its reviewed filing plan.");
            }
        }
        // Every binding type has already found its rule, so a count mismatch can only mean the
        // plan holds rules for types outside the binding.
        if (rules.Count != sourceBinding.DocumentTypes.Count)
        {
            throw new InvalidDataException(
                "The reviewed filing plan contains an unexpected document type.");
        }
    }
}
