/*
 * Checks, after Content Central reports a finished setup, that the remote catalog and the
 * authoritative id bindings it returned match what was accepted, and throws InvalidDataException
 * when they differ. The create-new check compares a proposal with the catalog type by type and
 * field by field. It maps proposal line-item groups one-to-one onto remote groups, then uses that
 * group map to compare filing rules. The legacy check rebuilds a create-new proposal from the
 * current job definition and passes it to the create-new check. The existing-catalog check also
 * compares the catalog with the reviewed destination binding, and remaps both group and field ids
 * before comparing filing.
 */
namespace ZaldaRen.DocumentEngine;

internal sealed partial class ContentCentralIntegrationManager : IDisposable
{
    /// <summary>
    /// Returns normally only if each proposed type and field is bound to a distinct remote type or
    /// field that matches it attribute for attribute, the remote types hold no extra fields, filing
    /// rules agree after group remapping, and the binding keys are exactly the proposal's ids.
    /// </summary>
    internal static void ValidateAcceptedProvisionedSchema(IntegrationProvisioningRequest acceptedRequest,
        ContentCentralCatalogDefinition catalog,
        IReadOnlyDictionary<string,string> authoritativeBindings)
    {
        // The stored request's own checks run first, before any comparison with the catalog.
        ValidateStoredProvisioningRequest(acceptedRequest);
        // Equal counts, together with the distinct remote type ids enforced below, mean each
        // catalog type is claimed by one proposed type, so the catalog holds no type outside the
        // proposal. Names and descriptions compare ordinally, so a change of case counts as a
        // difference.
        if (!string.Equals(acceptedRequest.Mode, "create-new", StringComparison.Ordinal) ||
            acceptedRequest.DocumentTypes.Count != catalog.DocumentTypes.Count ||
            catalog.Catalog.DocumentTypeCount != catalog.DocumentTypes.Count ||
            !catalog.Catalog.CanAddDocuments ||
            !string.Equals(acceptedRequest.CatalogName, catalog.Catalog.Name, StringComparison.Ordinal) ||
            !string.Equals(acceptedRequest.CatalogDescription, catalog.Catalog.Description, StringComparison.Ordinal))
            throw new InvalidDataException("Content Central's completed setup does not match the accepted ZaldaRen catalog proposal.");
        // Collects every type and field external id met in the proposal, for the final comparison
        // with the binding keys.
        var proposalIdentityIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Holds the remote document type ids already claimed in this call, so two proposed types
        // bound to one remote type are rejected.
        var remoteFieldIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var proposedType in acceptedRequest.DocumentTypes)
        {
            proposalIdentityIds.Add(proposedType.ExternalId);
            var remoteTypeId = RequiredAuthoritativeBinding(authoritativeBindings, proposedType.ExternalId,
                proposedType.Name);
            if (!remoteFieldIds.Add(remoteTypeId))
                throw new InvalidDataException("Content Central's completed setup reused a document type from the accepted proposal.");
            // SingleOrDefault yields null when no catalog type has the id, and throws
            // InvalidOperationException if more than one does.
            var remoteType = catalog.DocumentTypes.SingleOrDefault(value => value.Id.Equals(remoteTypeId, StringComparison.OrdinalIgnoreCase));
            if (remoteType is null || !remoteType.CanAddDocuments || remoteType.Warnings.Count > 0 ||
                !string.Equals(proposedType.Name, remoteType.Name, StringComparison.Ordinal))
                throw new InvalidDataException("Content Central's completed setup changed a document type from the accepted proposal.");
            // Both are per type: the remote field ids already claimed, and the map from proposal
            // line-item group id to remote group id.
            var usedRemoteFields = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var groupMap = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
            foreach (var proposedField in proposedType.Fields)
            {
                proposalIdentityIds.Add(proposedField.ExternalId);
                var remoteFieldId = RequiredAuthoritativeBinding(authoritativeBindings, proposedField.ExternalId,
                    proposedType.Name + " · " + proposedField.Name);
                if (!usedRemoteFields.Add(remoteFieldId))
                    throw new InvalidDataException("Content Central's completed setup reused a field from the accepted proposal.");
                var remoteField = remoteType.Fields.SingleOrDefault(value => value.Id.Equals(remoteFieldId, StringComparison.OrdinalIgnoreCase));
                // Integer fields must report 0 decimal places and decimal fields 2, while any
                // other value type must report none (null); for example a decimal proposal fails
                // against a remote field with DecimalPlaces 4.
                var expectedDecimalPlaces = proposedField.ValueType == "integer" ? 0 : proposedField.ValueType == "decimal" ? 2 : (int?)null;
                // The last clause compares only whether each side has a line-item group, and
                // groupMap below checks which group it is. Choices compare in order, and a null
                // list counts as empty.
                if (remoteField is null || !remoteField.Extractable ||
                    !remoteField.ValueOwner.Equals("zaldaren", StringComparison.OrdinalIgnoreCase) ||
                    remoteField.Warnings.Count > 0 || !string.Equals(remoteField.Name, proposedField.Name, StringComparison.Ordinal) ||
                    !string.Equals(remoteField.ValueType, proposedField.ValueType, StringComparison.Ordinal) ||
                    remoteField.Required != proposedField.Required ||
                    remoteField.Multiple != proposedField.Multiple ||
                    remoteField.MaximumLength != proposedField.MaximumLength ||
                    remoteField.DecimalPlaces != expectedDecimalPlaces ||
                    !(remoteField.Choices ?? []).SequenceEqual(proposedField.Choices ?? [], StringComparer.Ordinal) ||
                    remoteField.Hidden != proposedField.Hidden ||
                    remoteField.LineItemOrder != proposedField.LineItemOrder ||
                    remoteField.LineItemGroupId != null != (proposedField.LineItemGroupId != null))
                    throw new InvalidDataException("Content Central's completed setup changed a field from the accepted proposal.");
                var proposalGroupId = proposedField.LineItemGroupId;
                if (proposalGroupId is not null)
                {
                    // The remote group is non-null here because the check above requires a remote
                    // group whenever the proposal field has one.
                    var currentGroupId = remoteField.LineItemGroupId!;
                    // groupMap must stay one-to-one. Example: proposal fields a and b in group P1,
                    // both bound into remote group R1, pass; if b sat in R2 the table was split;
                    // if a field of proposal group P2 also sat in R1 the tables were merged.
                    if (groupMap.TryGetValue(proposalGroupId, out var mappedGroupId))
                    {
                        if (!mappedGroupId.Equals(currentGroupId, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException("Content Central's completed setup split one accepted line-item table.");
                    }
                    else
                    {
                        if (groupMap.Values.Contains(currentGroupId, StringComparer.OrdinalIgnoreCase))
                            throw new InvalidDataException("Content Central's completed setup merged accepted line-item tables.");
                        groupMap[proposalGroupId] = currentGroupId;
                    }
                }
            }
            // Together with the per-field uniqueness above, this makes the remote type's field set
            // exactly the bound fields.
            if (remoteType.Fields.Any(value => !usedRemoteFields.Contains(value.Id)))
                throw new InvalidDataException("Content Central's completed setup added a field outside the accepted proposal.");
            // Group items in the proposal's filing name proposal group ids, so they are rewritten
            // to remote ids through groupMap before comparing. All other items, field items
            // included, are compared unchanged.
            var normalizedFiling = proposedType.Filing with
            {
                FolderItems = [.. proposedType.Filing.FolderItems.Select(item => item.Kind == "group"
                    ? item with { GroupId = groupMap[item.GroupId!] } : item)],
                FileItems = [.. proposedType.Filing.FileItems.Select(item => item.Kind == "group"
                    ? item with { GroupId = groupMap[item.GroupId!] } : item)]
            };
            // Item lists compare in order with the items' default equality, so reordering a folder
            // or file part counts as a change.
            if (remoteType.Filing.FolderBuildingEnabled != normalizedFiling.FolderBuildingEnabled ||
                remoteType.Filing.FileBuildingEnabled != normalizedFiling.FileBuildingEnabled ||
                !string.Equals(remoteType.Filing.EmptyFieldText, normalizedFiling.EmptyFieldText, StringComparison.Ordinal) ||
                !string.Equals(remoteType.Filing.InvalidCharacterReplacement, normalizedFiling.InvalidCharacterReplacement, StringComparison.Ordinal) ||
                !remoteType.Filing.FolderItems.SequenceEqual(normalizedFiling.FolderItems) ||
                !remoteType.Filing.FileItems.SequenceEqual(normalizedFiling.FileItems))
                throw new InvalidDataException("Content Central's completed setup changed filing rules from the accepted proposal.");
        }
        // The binding key set must equal the proposal ids, ignoring case, so a binding for any id
        // outside the proposal fails here.
        if (!authoritativeBindings.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(proposalIdentityIds))
            throw new InvalidDataException("Content Central's completed setup returned bindings outside the accepted proposal.");
    }

    /// <summary>
    /// Rebuilds the create-new proposal for the job's current non-archived types, reusing each
    /// remote type's own filing, and validates the catalog against it through
    /// ValidateAcceptedProvisionedSchema.
    /// </summary>
    internal static void ValidateLegacyProvisionedSchemaAgainstCurrentJob(JobDefinition job,
        string installationId, ContentCentralCatalogDefinition catalog,
        IReadOnlyDictionary<string, string> authoritativeBindings)
    {
        var proposedTypes = new List<IntegrationProposedDocumentType>();
        // Archived types are skipped. Because the create-new check compares counts, the catalog
        // must hold exactly as many types as the job has non-archived ones.
        foreach (var sourceType in job.DocumentTypes.Where(value => value.Status != "archived"))
        {
            // Proposal external ids are recomputed with StableGuid from job, type and field ids.
            // They must equal the keys the bindings carry for the checks to pass.
            var proposedTypeId = StableGuid(job.Id + ":type:" + sourceType.Id);
            var remoteTypeId = RequiredAuthoritativeBinding(authoritativeBindings, proposedTypeId,
                sourceType.Name);
            // A missing remote type throws here; its other attributes are checked later by the
            // create-new check.
            var remoteType = catalog.DocumentTypes.SingleOrDefault(value =>
                value.Id.Equals(remoteTypeId, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidDataException("The legacy accepted setup no longer contains one stable document type.");
            var proposedFields = new List<IntegrationProposedField>();
            // Every field except the document-type and line-items kinds becomes a top-level
            // proposal field. Text and identifier fields get a maximum length of 500 and others
            // none. None of them has choices, a group or an order, and none is hidden.
            foreach (var sourceField in sourceType.Fields.Where(value => value.Kind is not ("document-type" or "line-items")))
                proposedFields.Add(new IntegrationProposedField(StableGuid($"{job.Id}:field:{sourceType.Id}:{sourceField.Id}"),
                    null, sourceField.Name, RemoteValueType(sourceField.Kind), sourceField.Required,
                    sourceField.Multiple, (sourceField.Kind is "text" or "identifier") ? 500 : null,
                    [], null, null, false));
            // SingleOrDefault throws InvalidOperationException if a type has two line-items
            // fields.
            var lineItemField = sourceType.Fields.SingleOrDefault(value => value.Kind == "line-items");
            string? proposalGroupId = null;
            if (lineItemField is not null)
            {
                // All four child fields below share this one proposal group, so the remote type
                // must hold them in a single line-item table.
                proposalGroupId = StableGuid($"{job.Id}:line-group:{sourceType.Id}:{lineItemField.Id}");
                var childFields = new[]
                {
                    new { Name = "Description", ValueType = "text" },
                    new { Name = "Quantity", ValueType = "decimal" },
                    new { Name = "Unit Price", ValueType = "decimal" },
                    new { Name = "Amount", ValueType = "decimal" }
                };
                // Children get line-item orders 0 to 3 in the listed order.
                var order = 0;
                foreach (var childField in childFields)
                {
                    // Example: a line-items field with id li and the child Unit Price give
                    // li:unitprice, which feeds the child's StableGuid.
                    var childStableId = lineItemField.Id + ":" + childField.Name.ToLowerInvariant().Replace(" ", "");
                    proposedFields.Add(new IntegrationProposedField(
                        StableGuid($"{job.Id}:field:{sourceType.Id}:{childStableId}"),
                        null, childField.Name, childField.ValueType, false,
                        false, childField.ValueType == "text" ? 500 : null,
                        [], proposalGroupId, order++, false));
                }
            }
            var remoteByExternal = new Dictionary<Guid, string>();
            foreach (var proposedField in proposedFields)
            {
                var remoteId = RequiredAuthoritativeBinding(authoritativeBindings, proposedField.ExternalId,
                    sourceType.Name + " · " + proposedField.Name);
                // Guid.Parse throws FormatException for a remote id that is not a GUID. TryAdd
                // fails when two fields of this type bind to the same GUID. The dictionary is not
                // read afterwards.
                if (!remoteByExternal.TryAdd(Guid.Parse(remoteId), proposedField.ExternalId))
                    throw new InvalidDataException("The legacy accepted setup reused one remote field identity.");
            }
            // Filing is taken from the remote type itself, with group ids replaced by the type's
            // proposal line-item group id. The create-new check maps them forward again through
            // its groupMap.
            var filing = remoteType.Filing with
            {
                FolderItems = [.. remoteType.Filing.FolderItems.Select(item => item.Kind == "group"
                    ? item with { GroupId = proposalGroupId ?? item.GroupId } : item)],
                FileItems = [.. remoteType.Filing.FileItems.Select(item => item.Kind == "group"
                    ? item with { GroupId = proposalGroupId ?? item.GroupId } : item)]
            };
            proposedTypes.Add(new IntegrationProposedDocumentType(proposedTypeId, null, sourceType.Name,
                proposedFields, filing, SyntheticProvisioningExamples(proposedFields)));
        }
        // A blank job description becomes Created from plus the job name plus in ZaldaRen, which
        // the create-new check compares ordinally with the catalog description.
        var proposedDescription = string.IsNullOrWhiteSpace(job.Description)
            ? "Created from " + job.Name + " in ZaldaRen." : job.Description;
        // The rebuilt request uses create-new mode and the job name as the catalog name, so the
        // remote catalog must still carry that exact name and description.
        ValidateAcceptedProvisionedSchema(new IntegrationProvisioningRequest(installationId, StableGuid("job:" + job.Id),
            "create-new", null, job.Name, proposedDescription, null, proposedTypes),
            catalog, authoritativeBindings);
    }

    /// <summary>
    /// Validates a bind-existing setup against both the accepted request and the reviewed
    /// destination binding. Each remote type must keep its reviewed name and complete field set,
    /// each reviewed field its reviewed attributes and each delivered field its proposal. Filing
    /// must match once group and field ids are mapped to remote ids.
    /// </summary>
    internal static void ValidateAcceptedExistingSchema(IntegrationProvisioningRequest acceptedRequest,
        JobDestinationBinding acceptedBinding, ContentCentralCatalogDefinition catalog,
        IReadOnlyDictionary<string,string> authoritativeBindings)
    {
        ValidateStoredProvisioningRequest(acceptedRequest);
        ValidateReviewedDestinationBinding(acceptedRequest, acceptedBinding);
        // Unlike the create-new check, type counts and the catalog name are not compared, but the
        // schema revision must be exactly the one the request expected.
        if (acceptedRequest.Mode != "bind-existing" || !catalog.Catalog.CanAddDocuments ||
            acceptedBinding.DestinationKind != "content-central" ||
            !string.Equals(acceptedBinding.RemoteCatalogId, acceptedRequest.CatalogId, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(acceptedRequest.CatalogId, catalog.Catalog.Id, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(acceptedRequest.ExpectedSchemaRevision, catalog.Catalog.SchemaRevision, StringComparison.Ordinal))
            throw new InvalidDataException("Content Central's completed setup does not match the accepted existing-catalog proposal.");
        var proposalIdentityIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var proposedType in acceptedRequest.DocumentTypes)
        {
            proposalIdentityIds.Add(proposedType.ExternalId);
            var remoteTypeId = RequiredAuthoritativeBinding(authoritativeBindings, proposedType.ExternalId, proposedType.Name);
            // The binding must return the same remote type the proposal already named, ignoring
            // case.
            if (!remoteTypeId.Equals(proposedType.RemoteId, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Content Central remapped a document type from the accepted existing-catalog proposal.");
            var remoteType = catalog.DocumentTypes.SingleOrDefault(value => value.Id.Equals(remoteTypeId, StringComparison.OrdinalIgnoreCase));
            if (remoteType is null || !remoteType.CanAddDocuments)
                throw new InvalidDataException("Content Central changed a document type from the accepted existing-catalog proposal.");
            // The reviewed mapping is looked up by remote type id, so it needs an entry for each
            // proposed type.
            var acceptedType = acceptedBinding.DocumentTypes.SingleOrDefault(value => value.RemoteDocumentTypeId.Equals(remoteTypeId, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidDataException("The reviewed existing-catalog mapping is missing a document type.");
            // The reviewed field ids and the remote field ids must be the same set, ignoring case,
            // so no field was added or removed remotely.
            if (!string.Equals(acceptedType.RemoteName, remoteType.Name, StringComparison.Ordinal) ||
                !acceptedType.Fields.Select(value => value.RemoteFieldId).ToHashSet(StringComparer.OrdinalIgnoreCase)
                    .SetEquals(remoteType.Fields.Select(value => value.Id)))
                throw new InvalidDataException("Content Central changed the reviewed document type or its complete field set.");
            foreach (var acceptedField in acceptedType.Fields)
            {
                // A match is sure to exist because the set comparison above proved every reviewed
                // id is present; Single throws only if the remote type repeats an id.
                var remoteField = remoteType.Fields.Single(value => value.Id.Equals(acceptedField.RemoteFieldId, StringComparison.OrdinalIgnoreCase));
                // Extractability and warnings matter only for fields whose value is delivered.
                // Other reviewed fields need only keep their structural attributes.
                if (remoteField.ValueType != acceptedField.RemoteValueType ||
                    !remoteField.ValueOwner.Equals(acceptedField.ValueOwnership, StringComparison.OrdinalIgnoreCase) ||
                    remoteField.Required != acceptedField.Required || remoteField.Multiple != acceptedField.Multiple ||
                    remoteField.MaximumLength != acceptedField.MaximumLength || remoteField.DecimalPlaces != acceptedField.DecimalPlaces ||
                    (remoteField.LineItemGroupId is not null) != acceptedField.IsLineItem ||
                    !(remoteField.Choices ?? []).SequenceEqual(acceptedField.Choices ?? [], StringComparer.Ordinal) ||
                    remoteField.LineItemOrder != acceptedField.LineItemOrder ||
                    (acceptedField.DeliverValue && (!remoteField.Extractable || remoteField.Warnings.Count > 0)))
                    throw new InvalidDataException("Content Central changed a field from the complete reviewed mapping snapshot.");
            }
            // Per type: proposal field external id to bound remote id for the filing remap, the
            // remote ids bound so far, and proposal to remote line-item groups.
            var externalToRemote = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var usedRemoteFields = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var groupMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var proposal in proposedType.Fields)
            {
                proposalIdentityIds.Add(proposal.ExternalId);
                var remoteFieldId = RequiredAuthoritativeBinding(authoritativeBindings, proposal.ExternalId,
                    proposedType.Name + " · " + proposal.Name);
                if (!remoteFieldId.Equals(proposal.RemoteId, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Content Central remapped a field from the accepted existing-catalog proposal.");
                externalToRemote[proposal.ExternalId] = remoteFieldId;
                // Unlike the create-new check, a repeated remote id is not rejected here. The set
                // comparison after the loop checks the bound fields against the delivered ones.
                usedRemoteFields.Add(remoteFieldId);
                var remoteField = remoteType.Fields.SingleOrDefault(value => value.Id.Equals(remoteFieldId, StringComparison.OrdinalIgnoreCase));
                // The bound remote field must be a delivered field of the reviewed mapping. The
                // remote field must report that mapping's decimal places, not a value derived from
                // the value type.
                var mapped = acceptedType.Fields.SingleOrDefault(value =>
                    value.DeliverValue && value.RemoteFieldId.Equals(remoteFieldId, StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidDataException("The reviewed existing-catalog mapping is missing a delivered field.");
                if (remoteField is null || !remoteField.Extractable ||
                    !remoteField.ValueOwner.Equals("zaldaren", StringComparison.OrdinalIgnoreCase) ||
                    remoteField.Warnings.Count > 0 || !string.Equals(remoteField.Name, proposal.Name, StringComparison.Ordinal) ||
                    !string.Equals(remoteField.ValueType, proposal.ValueType, StringComparison.Ordinal) ||
                    remoteField.Required != proposal.Required || remoteField.Multiple != proposal.Multiple ||
                    remoteField.MaximumLength != proposal.MaximumLength || remoteField.DecimalPlaces != mapped.DecimalPlaces ||
                    !(remoteField.Choices ?? []).SequenceEqual(proposal.Choices ?? [], StringComparer.Ordinal) ||
                    remoteField.Hidden != proposal.Hidden || remoteField.LineItemOrder != proposal.LineItemOrder ||
                    remoteField.LineItemGroupId != null != (proposal.LineItemGroupId != null))
                    throw new InvalidDataException("Content Central changed a field from the accepted existing-catalog proposal.");
                var proposalGroup = proposal.LineItemGroupId;
                if (proposalGroup is not null)
                {
                    var currentGroup = remoteField.LineItemGroupId!;
                    // The same one-to-one rule as the create-new check: the first test catches a
                    // split, the second a merge, and storing an already mapped pair again changes
                    // nothing.
                    if (groupMap.TryGetValue(proposalGroup, out var mappedGroup) &&
                        !mappedGroup.Equals(currentGroup, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Content Central split a line-item table from the accepted existing-catalog proposal.");
                    if (!groupMap.ContainsKey(proposalGroup) && groupMap.Values.Contains(currentGroup, StringComparer.OrdinalIgnoreCase))
                        throw new InvalidDataException("Content Central merged line-item tables from the accepted existing-catalog proposal.");
                    groupMap[proposalGroup] = currentGroup;
                }
            }
            // The delivered reviewed fields and the bound remote fields must be the same set, so
            // every delivered field has a proposal field bound to it.
            if (!acceptedType.Fields.Where(value => value.DeliverValue)
                    .Select(value => value.RemoteFieldId).ToHashSet(StringComparer.OrdinalIgnoreCase)
                    .SetEquals(usedRemoteFields))
                throw new InvalidDataException("The reviewed existing-catalog mapping does not match its exact delivered fields.");
            // As in the create-new check, a group item with no mapped group throws
            // KeyNotFoundException. A delivered field's item names its proposal id, so it is
            // compared under the remote field id it was bound to.
            ContentCentralFilingItem Remote(ContentCentralFilingItem item) => item.Kind == "group"
                ? item with { GroupId = groupMap[item.GroupId!] }
                : item.FieldId is not null && externalToRemote.TryGetValue(item.FieldId, out var remoteId)
                    ? item with { FieldId = remoteId } : item;
            // Field items whose id is not in externalToRemote, and items without a field id, are
            // compared unchanged.
            var normalizedFiling = proposedType.Filing with
            {
                FolderItems = [.. proposedType.Filing.FolderItems.Select(Remote)],
                FileItems = [.. proposedType.Filing.FileItems.Select(Remote)]
            };
            // As in the create-new check, item order matters and items compare by default
            // equality.
            if (remoteType.Filing.FolderBuildingEnabled != normalizedFiling.FolderBuildingEnabled ||
                remoteType.Filing.FileBuildingEnabled != normalizedFiling.FileBuildingEnabled ||
                !string.Equals(remoteType.Filing.EmptyFieldText, normalizedFiling.EmptyFieldText, StringComparison.Ordinal) ||
                !string.Equals(remoteType.Filing.InvalidCharacterReplacement, normalizedFiling.InvalidCharacterReplacement, StringComparison.Ordinal) ||
                !remoteType.Filing.FolderItems.SequenceEqual(normalizedFiling.FolderItems) ||
                !remoteType.Filing.FileItems.SequenceEqual(normalizedFiling.FileItems))
                throw new InvalidDataException("Content Central changed filing rules from the accepted existing-catalog proposal.");
        }
        // The binding keys must be exactly the proposal's type and field ids, ignoring case.
        if (!authoritativeBindings.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(proposalIdentityIds))
            throw new InvalidDataException("Content Central returned bindings outside the accepted existing-catalog proposal.");
    }
}
