/*
 * Compares a job's non-archived local document types and fields with a Content Central catalog in
 * two ways. BuildMappingDecisions builds a preview, one decision per type and per header field,
 * that reports how each item would be matched and lists candidates instead of failing on
 * ambiguity. BuildExistingCatalogBinding applies similar matching strictly and returns a
 * JobDestinationBinding, throwing InvalidDataException on ambiguity, duplicate targets, value-type
 * or multiplicity mismatches and unmapped required remote fields. Both compare names through
 * NormalizeName and take operator choices keyed by local document type id, whose Fields map a
 * local field id to a remote field id, where a null remote id means the value is left unsent.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using ZaldaRen.CloudSemanticProtocol;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class ContentCentralIntegrationManager : IDisposable
{
    #region Catalog Support

    /// <summary>
    /// Builds mapping decisions without throwing for unresolved or ambiguous matches, so the caller
    /// can show conflicts and unmapped items to an operator.
    /// </summary>
    private static IReadOnlyList<ContentCentralMappingDecision> BuildMappingDecisions(
        JobDefinition job,
        ContentCentralCatalogDefinition catalog,
        JobDestinationBinding? binding,
        IReadOnlyList<ContentCentralMappingChoice>? choices)
    {
        var decisions = new List<ContentCentralMappingDecision>();
        // Archived local types get no decision at all.
        foreach (var localType in job.DocumentTypes.Where(value => value.Status != "archived"))
        {
            // Same-name candidates come from NormalizeName on both sides, so the match is only as
            // loose as that normalization.
            var candidates = catalog.DocumentTypes
                .Where(value => NormalizeName(value.Name) == NormalizeName(localType.Name))
                .ToList();
            // SingleOrDefault throws if the binding or the choices list the same local type id
            // twice.
            var mappedType = binding?.DocumentTypes.SingleOrDefault(value => value.LocalDocumentTypeId == localType.Id);
            var selectedTypeId = choices?.SingleOrDefault(value => value.LocalDocumentTypeId == localType.Id)?.RemoteDocumentTypeId;
            // The existing binding wins, then an operator choice, then a unique same-name
            // candidate. For example, with no binding, no choice and two catalog types whose names
            // normalize alike, the result is null and the status becomes "conflict". A bound
            // remote type must still exist in the catalog, because Single throws otherwise.
            var selectedType = mappedType is null
                ? selectedTypeId is null
                    ? candidates.Count == 1 ? candidates[0] : null
                    : catalog.DocumentTypes.SingleOrDefault(value => value.Id.Equals(selectedTypeId, StringComparison.OrdinalIgnoreCase))
                : catalog.DocumentTypes.Single(value => value.Id.Equals(mappedType.RemoteDocumentTypeId, StringComparison.OrdinalIgnoreCase));
            // Each type decision lists every catalog type as a candidate, tagging same-name ones,
            // and has no parent type id.
            decisions.Add(new ContentCentralMappingDecision(
                "document-type",
                localType.Id,
                localType.Name,
                selectedTypeId is not null ? "operator-selected" : mappedType is not null ? "exact" : candidates.Count > 1 ? "conflict" : "unmapped",
                selectedType?.Id,
                selectedType?.Name,
                mappedType is null && selectedTypeId is null ? candidates.Count > 1 ? "More than one Content Central document type has this name." : "Choose a matching Content Central document type." : null,
                [.. catalog.DocumentTypes.Select(value => new ContentCentralMappingCandidate(value.Id, value.Name, candidates.Any(candidate => candidate.Id == value.Id) ? "same-name" : "available"))],
                null));
            // Field decisions are only produced when a remote type was resolved, since field
            // candidates come from that type.
            if (selectedType is null) continue;

            // Field choices come from the same choice entry that supplied the remote type id.
            var fieldChoices = choices?.SingleOrDefault(value => value.LocalDocumentTypeId == localType.Id)?.Fields;
            // Document-type and line-items fields are left out of the preview. Line items are only
            // handled when the binding is built.
            foreach (var localField in localType.Fields.Where(value => value.Kind is not ("document-type" or "line-items")))
            {
                var mapped = mappedType?.Fields.SingleOrDefault(value => value.LocalFieldId == localField.Id);
                string? selectedId = null;
                // A key present with a null value still counts as selected and means "do not
                // send".
                var selected = fieldChoices?.TryGetValue(localField.Id, out selectedId) == true;
                // A binding's unsent list or a DeliverValue of false only excludes a field when
                // the operator made no choice for it.
                var excluded = !selected
                    && (mappedType?.UnsentLocalFieldIds?.Contains(localField.Id, StringComparer.Ordinal) == true
                    || (mapped is not null && !mapped.DeliverValue));
                // Only header fields, those without a line-item group, are considered as same-name
                // candidates.
                var fieldCandidates = selectedType.Fields
                    .Where(value => value.LineItemGroupId is null && NormalizeName(value.Name) == NormalizeName(localField.Name))
                    .ToList();
                // Precedence is operator choice, then exclusion, then the existing binding, then a
                // unique same-name field. A selected remote id missing from the type yields null
                // rather than an exception. A bound remote field must still exist, because Single
                // throws otherwise.
                var selectedField = selected
                    ? selectedId is null ? null : selectedType.Fields.SingleOrDefault(value => value.Id.Equals(selectedId, StringComparison.OrdinalIgnoreCase))
                    : excluded ? null : mapped is not null
                        ? selectedType.Fields.Single(value => value.Id.Equals(mapped.RemoteFieldId, StringComparison.OrdinalIgnoreCase))
                        : fieldCandidates.Count == 1 ? fieldCandidates[0] : null;
                // Field decisions carry the local type id as parent. Their candidate list is
                // narrower than the matching set: only extractable header fields owned by
                // "zaldaren" are offered.
                decisions.Add(new ContentCentralMappingDecision(
                    "field",
                    localField.Id,
                    localField.Name,
                    selected || excluded ? "operator-selected" : mapped is not null ? "exact" : fieldCandidates.Count > 1 ? "conflict" : "unmapped",
                    selectedField?.Id,
                    selectedField?.Name,
                    selected && selectedId is null || excluded ? "This value will not be sent." : mapped is null && fieldCandidates.Count > 1 ? "More than one Content Central field has this name. Choose the intended field." : mapped is null ? "Choose a compatible Content Central field or leave an optional value unsent." : null,
                    [.. selectedType.Fields
                        .Where(value => value.LineItemGroupId is null && value.Extractable && value.ValueOwner.Equals("zaldaren", StringComparison.OrdinalIgnoreCase))
                        .Select(value => new ContentCentralMappingCandidate(
                            value.Id,
                            value.Name,
                            NormalizeName(value.Name) == NormalizeName(localField.Name) ? "same-name" : "available"))],
                    localType.Id));
            }
        }
        return decisions;
    }

    /// <summary>
    /// Builds the binding stored for a job, failing with InvalidDataException at the first problem
    /// so that no partial binding is returned. Prior choices are carried forward from the previous
    /// binding where they still fit.
    /// </summary>
    private static JobDestinationBinding BuildExistingCatalogBinding(
        JobDefinition job,
        DestinationConnection connection,
        ContentCentralCatalogDefinition catalog,
        JobDestinationBinding? previous,
        IReadOnlyList<ContentCentralMappingChoice>? choices = null)
    {
        // The catalog must accept new documents and have both revisions, because they are copied
        // into the returned binding.
        if (!catalog.Catalog.CanAddDocuments || string.IsNullOrWhiteSpace(catalog.Catalog.SchemaRevision) || string.IsNullOrWhiteSpace(catalog.Catalog.FilingRevision))
            throw new InvalidDataException("That catalog is not available for document delivery.");

        var typeBindings = new List<DestinationTypeBinding>();
        // ToDictionary throws if two choices name the same local type id.
        var typeChoices = (choices ?? []).ToDictionary(value => value.LocalDocumentTypeId, StringComparer.Ordinal);
        var localTypes = job.DocumentTypes.Where(value => value.Status != "archived").ToList();
        // Choices naming an unknown or archived local type are rejected before anything is built.
        if (typeChoices.Keys.Except(localTypes.Select(value => value.Id), StringComparer.Ordinal).Any())
            throw new InvalidDataException("The Content Central mapping contains a document type that is not in this job.");
        // Tracks remote type ids case-insensitively so that two local types cannot target the same
        // remote type.
        var usedTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var localType in localTypes)
        {
            typeChoices.TryGetValue(localType.Id, out var choice);
            var previousType = previous?.DocumentTypes.SingleOrDefault(value => value.LocalDocumentTypeId == localType.Id);
            var sameName = catalog.DocumentTypes.Where(value => NormalizeName(value.Name) == NormalizeName(localType.Name)).ToList();
            // The previous binding does not pick the remote type here: only an explicit choice or
            // exactly one same-name type does. A chosen id absent from the catalog leads to the
            // throw below.
            var remoteType = choice is not null
                ? catalog.DocumentTypes.SingleOrDefault(value => value.Id.Equals(choice.RemoteDocumentTypeId, StringComparison.OrdinalIgnoreCase))
                : sameName.Count == 1 ? sameName[0] : null;
            if (remoteType is null)
                throw new InvalidDataException($"{localType.Name} does not have one unambiguous matching Content Central document type.");
            if (!usedTypes.Add(remoteType.Id))
                throw new InvalidDataException($"{remoteType.Name} cannot receive more than one ZaldaRen document type in the same mapping.");
            if (!remoteType.CanAddDocuments) throw new InvalidDataException($"This connection cannot add {remoteType.Name} documents.");

            var fields = new List<DestinationFieldBinding>();
            var localFields = localType.Fields.Where(value => value.Kind is not ("document-type" or "line-items")).ToList();
            // Field choices for ids that are not header fields of this local type are rejected.
            if (choice is not null && choice.Fields.Keys.Except(localFields.Select(value => value.Id), StringComparer.Ordinal).Any())
                throw new InvalidDataException($"The mapping for {localType.Name} contains a field that is not in this job.");
            // Tracks remote field ids case-insensitively so that two local fields cannot share one
            // remote field.
            var usedFields = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var unsentFieldIds = new List<string>();
            foreach (var localField in localFields)
            {
                string? selectedFieldId = null;
                var choseField = choice is not null && choice.Fields.TryGetValue(localField.Id, out selectedFieldId);
                // A previous header-field binding is only reused when the previous type pointed at
                // the same remote type. Line-item entries are ignored.
                var previousField = previousType?.RemoteDocumentTypeId.Equals(remoteType.Id, StringComparison.OrdinalIgnoreCase) == true
                        ? previousType.Fields.SingleOrDefault(value => value.LocalFieldId == localField.Id && !value.IsLineItem)
                        : null;
                // If the previously bound remote field is gone or now belongs to a line-item
                // group, this is null. The later remoteField check then throws instead of falling
                // back to a name match.
                var previousRemoteField = previousField is null
                    ? null
                    : remoteType.Fields.SingleOrDefault(value => value.Id.Equals(previousField.RemoteFieldId, StringComparison.OrdinalIgnoreCase) && value.LineItemGroupId is null);
                // A field counts as previously unsent if it was in the unsent list or bound with
                // DeliverValue false.
                var wasNotSent = previousType?.UnsentLocalFieldIds?.Contains(localField.Id, StringComparer.Ordinal) == true ||
                                 previousType?.Fields.Any(value => value.LocalFieldId == localField.Id && !value.DeliverValue) == true;
                // An explicit null choice leaves the field unsent, which is only allowed for
                // optional local fields.
                if (choseField && selectedFieldId is null)
                {
                    if (localField.Required) throw new InvalidDataException($"{localType.Name} · {localField.Name} is required in ZaldaRen and cannot be left unsent.");
                    unsentFieldIds.Add(localField.Id);
                    continue;
                }
                // When the operator is silent, a previous unsent status is kept, again only for
                // optional fields.
                if (!choseField && wasNotSent)
                {
                    if (localField.Required) throw new InvalidDataException($"{localType.Name} · {localField.Name} is required in ZaldaRen and cannot be left unsent.");
                    unsentFieldIds.Add(localField.Id);
                    continue;
                }
                var sameRemoteName = remoteType.Fields.Where(value => value.LineItemGroupId is null && NormalizeName(value.Name) == NormalizeName(localField.Name)).ToList();
                // Precedence is explicit choice, then the previous remote field, then a unique
                // same-name header field.
                var remoteField = choseField
                    ? remoteType.Fields.SingleOrDefault(value => value.Id.Equals(selectedFieldId, StringComparison.OrdinalIgnoreCase) && value.LineItemGroupId is null)
                    : previousField is not null ? previousRemoteField : sameRemoteName.Count == 1 ? sameRemoteName[0] : null;
                if (remoteField is null) throw new InvalidDataException($"{localType.Name} · {localField.Name} does not have one unambiguous matching Content Central field.");
                if (!usedFields.Add(remoteField.Id)) throw new InvalidDataException($"{remoteType.Name} · {remoteField.Name} cannot receive more than one ZaldaRen field.");
                EnsureSupportedCaptureField(remoteType, remoteField);
                // A multi-value local field needs a multi-value remote field. A single-value local
                // field may go to either kind.
                if (localField.Multiple && !remoteField.Multiple)
                    throw new InvalidDataException($"{localType.Name} · {localField.Name} keeps several values, but {remoteType.Name} · {remoteField.Name} takes one. Choose a Content Central field that takes several values, or turn off multiple values for {localField.Name}.");
                // The converted local kind must equal the remote ValueType exactly, with ordinal
                // comparison.
                if (!string.Equals(RemoteValueType(localField.Kind), remoteField.ValueType, StringComparison.Ordinal))
                    throw new InvalidDataException($"{localType.Name} · {localField.Name} is {RemoteValueType(localField.Kind)}, but {remoteType.Name} · {remoteField.Name} is {remoteField.ValueType}. Choose a field with the same value type.");
                // Header bindings are marked not line-item, have no line-item order, and are
                // delivered.
                fields.Add(new DestinationFieldBinding(
                    localType.Id,
                    localField.Id,
                    remoteField.Id,
                    remoteField.ValueType,
                    remoteField.ValueOwner,
                    false,
                    null,
                    remoteField.Required,
                    remoteField.Multiple,
                    remoteField.MaximumLength,
                    remoteField.DecimalPlaces,
                    remoteField.Choices,
                    DeliverValue: true));
            }

            // SingleOrDefault throws if the local type has more than one line-items field.
            var localLineItemField = localType.Fields.SingleOrDefault(value => value.Kind == "line-items");
            if (localLineItemField is not null)
            {
                var usedLineItemFields = new HashSet<string>(StringComparer.Ordinal);
                // Only extractable line-item columns owned by "zaldaren" are bound. Other
                // line-item columns get placeholder bindings later.
                var remoteLineItemFields = remoteType.Fields
                    .Where(value => value.LineItemGroupId is not null && value.Extractable && value.ValueOwner.Equals("zaldaren", StringComparison.OrdinalIgnoreCase))
                    .ToList();
                EnsureSingleCaptureLineItemGroup(remoteType, remoteLineItemFields);
                // An empty column set is rejected only after the group check has run.
                if (remoteLineItemFields.Count == 0)
                    throw new InvalidDataException($"{localType.Name} · {localLineItemField.Name} has no deliverable Content Central line-item columns. Add compatible columns there or remove this table from the mapping.");
                // An optional local table cannot feed required remote columns, since an empty
                // table would leave them without values.
                if (!localLineItemField.Required && remoteLineItemFields.Any(value => value.Required))
                    throw new InvalidDataException($"{localType.Name} · {localLineItemField.Name} must be required in ZaldaRen before it can map to required Content Central line-item columns. Turn on Require a value in Job setup, then prepare the mapping again.");

                foreach (var remoteField in remoteLineItemFields)
                {
                    EnsureSupportedCaptureField(remoteType, remoteField);
                    // Each remote column name must resolve to a known column key through
                    // LineItemColumn, or the whole binding fails.
                    var columnKey = LineItemColumn(remoteField.Name) ?? throw new InvalidDataException($"{remoteType.Name} has a line-item field ZaldaRen cannot map: {remoteField.Name}.");
                    EnsureCompatibleLineItemValueType(remoteType, remoteField, columnKey);
                    // Two remote columns resolving to the same key would be ambiguous, so the key
                    // set must stay unique.
                    if (!usedLineItemFields.Add(columnKey)) throw new InvalidDataException($"{remoteType.Name} has more than one line-item field that maps to {columnKey}. Rename or remove the duplicate in Content Central.");
                    // The local id joins the table field id and column key, so table t1 with
                    // column key k gives "t1:k". The remote line-item order is kept.
                    fields.Add(new DestinationFieldBinding(
                        localType.Id,
                        localLineItemField.Id + ":" + columnKey,
                        remoteField.Id,
                        remoteField.ValueType,
                        remoteField.ValueOwner,
                        true,
                        remoteField.LineItemOrder,
                        remoteField.Required,
                        remoteField.Multiple,
                        remoteField.MaximumLength,
                        remoteField.DecimalPlaces,
                        remoteField.Choices,
                        DeliverValue: true));
                }
            }
            // Only delivered bindings count toward remote requirements. Remote fields owned by
            // something other than zaldaren are not checked.
            var mapped = fields.Where(value => value.DeliverValue).Select(value => value.RemoteFieldId).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Only the first unmapped required field is reported, even when several are missing.
            var missingRequired = remoteType.Fields.FirstOrDefault(value => value.Required && value.ValueOwner.Equals("zaldaren", StringComparison.OrdinalIgnoreCase) && !mapped.Contains(value.Id));
            if (missingRequired is not null) throw new InvalidDataException($"{remoteType.Name} · {missingRequired.Name} is required but is not mapped.");
            // Every remote field still unrepresented gets a placeholder binding with local id
            // "remote:" plus its id, for example "remote:f9", and DeliverValue false. This way the
            // type binding covers the whole remote type without sending anything to those fields.
            var represented = fields.Select(value => value.RemoteFieldId).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var remoteField in remoteType.Fields.Where(value => !represented.Contains(value.Id)))
                fields.Add(new DestinationFieldBinding(localType.Id, "remote:" + remoteField.Id, remoteField.Id, remoteField.ValueType, remoteField.ValueOwner, remoteField.LineItemGroupId is not null, remoteField.LineItemOrder, remoteField.Required, remoteField.Multiple, remoteField.MaximumLength, remoteField.DecimalPlaces, remoteField.Choices, false));

            // The unsent local field ids are stored with the type binding, which is how a later
            // rebuild carries them forward.
            typeBindings.Add(new DestinationTypeBinding(localType.Id, remoteType.Id, remoteType.Name, fields, unsentFieldIds, null));
        }
        // One timestamp serves as the update time and, for a new binding, also as the creation
        // time.
        var now = DateTimeOffset.UtcNow;
        // Without a previous binding the id is empty and the revision is zero. With one, its id,
        // revision and creation time are kept.
        return new JobDestinationBinding(
            previous?.BindingId ?? string.Empty,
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
            typeBindings,
            previous?.CreatedAt ?? now,
            now);
    }
    #endregion
}
