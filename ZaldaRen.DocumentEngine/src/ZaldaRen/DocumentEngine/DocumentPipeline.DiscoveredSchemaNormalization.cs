/*
 * Turns the document types and fields found by a local read into a provisional job schema, and
 * rewrites each document to fit it. NormalizeDiscoveredSchemas settles each document's type name
 * and groups documents by that name. For each group it keeps the fields that enough documents
 * filled and adds a line-items table where tables are common. It then projects each document onto
 * its group's field list. InferWorkflow picks a workflow profile from the resulting type names,
 * and SameOrFoldTargetTypeName compares names using the same single-argument
 * NormalizeDiscoveredType folding.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using ZaldaRen.CloudSemanticProtocol;
using ZaldaRen.SemanticReader;

namespace ZaldaRen.DocumentEngine;

sealed partial class DocumentPipeline : IDisposable
{
    /// <summary>
    /// Returns the rewritten documents, in input order, together with the proposal. The proposal
    /// holds one provisional type per classified name, plus field-kind evidence, workflow and
    /// first-seen positions. Documents typed UnclassifiedDocumentType keep that type and get no
    /// schema.
    /// </summary>
    internal static ValueTuple<List<DocumentResult>, JobBootstrapProposal> NormalizeDiscoveredSchemas(
        IReadOnlyList<DocumentResult> discovered,
        int documentsAvailable = 0,
        IReadOnlyDictionary<string, IReadOnlySet<string>>? compactFieldsByType = null,
        IReadOnlySet<string>? preserveReadingsForDocuments = null,
        IReadOnlyDictionary<string, IReadOnlyList<string>>? lineItemColumnsByType = null)
    {
        // A printed name folds the reader's type together with first-page text. Index i here
        // matches discovered[i], and the two later lookups rely on that.
        List<string> printedNames = discovered.Select(document => NormalizeDiscoveredType(document.DocumentType, FirstPageText(document))).ToList();
        // A printed name counts as attested when SameDocumentKindName accepts it against the
        // reader's own type for that document.
        HashSet<string> attested = new(discovered
            .Select((document, index) => (document.DocumentType, PrintedName: printedNames[index]))
            .Where(pair => SameDocumentKindName(pair.DocumentType, pair.PrintedName))
            .Select(pair => pair.PrintedName), StringComparer.OrdinalIgnoreCase);
        List<DocumentResult> normalized = discovered.Select((document, index) =>
        {
            string printedName = printedNames[index];
            // Folding without page text gives the name the reader's type maps to by itself.
            string normalizedName = NormalizeDiscoveredType(document.DocumentType);
            // Prefer the normalized name when another document attests it.
            string operativeName = (!printedName.Equals(normalizedName, StringComparison.OrdinalIgnoreCase)
                && attested.Contains(normalizedName))
                ? normalizedName
                : printedName;
            // The copy clears the reader's example support, cues and trust, so none of them stays
            // attached to a possibly renamed type.
            DocumentResult copy = document with { DocumentType = operativeName, DocumentTypeExampleSupport = 0, DocumentTypeMatchingCues = null, DocumentTypeTrust = DocumentTypeTrustLevel.Unspecified };
            return RecoverExplicitInvoiceFields(RecoverExplicitExpenseReportOutcomes(copy));
        }).ToList();
        // Keys are compared by reference, so each copy maps back to the type the reader originally
        // assigned, even when two copies hold equal values.
        Dictionary<DocumentResult, string> readerTypes = new(ReferenceEqualityComparer.Instance);
        for (int index = 0; index < normalized.Count; index++)
            readerTypes[normalized[index]] = discovered[index].DocumentType;
        List<JobDocumentTypeDefinition> types = [];
        List<BootstrapFieldKindEvidence> fieldKindEvidence = [];
        // Groups are case-insensitive and ordered by size, then by name. The index in that order
        // is passed on to the type definition. GroupBy buffers its source, so replacing entries of
        // normalized inside the loop does not change the groups.
        foreach (var (group, firstPosition) in normalized
            .Where(document => !document.DocumentType.Equals(UnclassifiedDocumentType, StringComparison.OrdinalIgnoreCase))
            .GroupBy(document => document.DocumentType, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(group => group.Count())
            .ThenBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
            .Select((group, index) => (Group: group, Index: index)))
        {
            string identifier = Guid.NewGuid().ToString("N");
            string slug = Slug(group.Key);
            string[] readerNames = group
                .Select(document => readerTypes[document])
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // Null means no filtering. A set is used only when a setting exists for at least one
            // of the group's reader type names, and the sets found are merged.
            IReadOnlySet<string>? compactFields = null;
            if (compactFieldsByType is not null)
            {
                IReadOnlySet<string>[] byName = readerNames
                    .Select(key => SetupSettingFor(compactFieldsByType, key))
                    .OfType<IReadOnlySet<string>>()
                    .ToArray();
                if (byName.Length > 0) compactFields = byName.SelectMany(set => set).ToHashSet(StringComparer.Ordinal);
            }
            // Readings are pooled by semantic id. Each id gets a count of non-blank values, its
            // smallest position and a representative reading, preferring a non-blank one. Kind
            // votes use a key of documentPosition*100+position, so document 2 position 7 gives
            // 207. The threshold is 1 for a single document, otherwise max(2, ceil(0.4·n)): n=2
            // needs 2, n=5 needs 2, n=6 needs 3. An id that is blank everywhere has count 0 and is
            // dropped.
            var fields = group
                .SelectMany((document, documentPosition) => SelectDocumentSemanticAliases(document).Fields
                    .Select(item => new ValueTuple<FieldResult, int, string, int>(item.Field, item.Position, item.SemanticId, documentPosition * 100 + item.Position)))
                .GroupBy(item => item.Item3, StringComparer.Ordinal)
                .Select(items => new ValueTuple<string, int, int, FieldResult, IReadOnlyList<BootstrapFieldKindVote>>(
                    items.Key,
                    items.Count(item => !string.IsNullOrWhiteSpace(item.Item1.Value)),
                    items.Min(item => item.Item2),
                    items.OrderByDescending(item => !string.IsNullOrWhiteSpace(item.Item1.Value)).First().Item1,
                    CountDiscoveredFieldKinds(items.Select(item => (item.Item1, item.Item4)))))
                .Where(item => compactFields is null || compactFields.Contains(item.Item1))
                .OrderByDescending(item => item.Item2).ThenBy(item => item.Item3)
                .Where(item => item.Item2 >= (group.Count() == 1 ? 1 : Math.Max(2, (int)Math.Ceiling(group.Count() * 0.40))))
                .ToArray();
            // Evidence is kept only for fields that passed the threshold, and it is keyed by the
            // type's slug.
            foreach (var item in fields)
                fieldKindEvidence.Add(new BootstrapFieldKindEvidence(slug, item.Item1, item.Item5));
            // Field order follows the ordering above, so the field with the most values becomes
            // position 0. The barcode flag is set only when the voted kind is barcode.
            List<JobFieldDefinition> projected = [.. fields.Select((item, position) =>
                new JobFieldDefinition(
                    Guid.NewGuid().ToString("N"),
                    NormalizeDiscoveredFieldName(item.Item4.Name, item.Item1),
                    item.Item1,
                    SelectDiscoveredFieldKind(item.Item5),
                    false,
                    true,
                    SelectDiscoveredFieldKind(item.Item5).Equals("barcode", StringComparison.OrdinalIgnoreCase),
                    null,
                    false,
                    position,
                    null, null, null, null, null, 0, false, null, false, null, null, null, null))];
            // Column settings are used only from the first reader type name that has them.
            IReadOnlyList<string>? itemColumns = lineItemColumnsByType is null ? null :
                readerNames.Select(key => SetupSettingFor(lineItemColumnsByType, key)).FirstOrDefault(columns => columns is not null);
            // Uses the same threshold as the fields, counting documents that have at least one
            // line item.
            bool observedItemsAreCommon = group.Count(document => document.LineItems.Count > 0) >=
                (group.Count() == 1 ? 1 : Math.Max(2, (int)Math.Ceiling(group.Count() * 0.40)));
            if (CommonTableDocumentTypes.Contains(group.Key) || observedItemsAreCommon)
            {
                // A table field is inserted only when no field already has the line-items kind. A
                // field carrying the line-items semantic id but a different kind is replaced in
                // place, keeping its position. Otherwise the table is appended at the end.
                if (projected.All(field => !field.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase)))
                {
                    int existingIndex = projected.FindIndex(field => string.Equals(field.SemanticId, "line-items", StringComparison.Ordinal));
                    JobFieldDefinition table = new(
                        Guid.NewGuid().ToString("N"),
                        "Line Items",
                        "line-items",
                        "line-items",
                        false,
                        true,
                        false,
                        itemColumns is { Count: >= 2 }
                            ? FastTableMapper.DesignedColumns.Describe(itemColumns)
                            : "Itemized rows expected for this document type",
                        true,
                        existingIndex >= 0 ? existingIndex : projected.Count,
                        null, null, null, null, null, 0, false, null, false, null, null, null, null);
                    if (existingIndex >= 0) projected[existingIndex] = table;
                    else projected.Add(table);
                }
            }
            // Semantic ids are unique here because fields came from a group-by, and the table
            // either replaced the existing line-items id or was added when none existed.
            var fieldBySemanticId = projected.ToDictionary(field => field.SemanticId, StringComparer.Ordinal);
            types.Add(new(identifier, group.Key, slug, $"Discovered from {group.Count()} document{(group.Count() == 1 ? "" : "s")} in this job.", "provisional", 0, firstPosition, projected));
            foreach (DocumentResult document in group)
            {
                // The distilled field definition remains provisional until a
                // human confirms it. Produce the read-local side of the same
                // contract so the reviewed output shows the value that this
                // read observed instead of an all-empty newly assigned schema.
                DocumentSemanticAliases aliases = SelectDocumentSemanticAliases(document);
                Dictionary<string, FieldResult> observed = aliases.Fields
                    .ToDictionary(item => item.SemanticId, item => item.Field, StringComparer.Ordinal);
                // Fields this document lacks get an empty placeholder on its first page. The
                // reason is NoFieldsReturned when HeaderObservationCount finds nothing among its
                // readings, and NotObservedInDocument otherwise.
                var documentFields = projected.Select(field => observed.GetValueOrDefault(field.SemanticId) is { } value
                    ? ProjectDiscoveredField(value, field)
                    // Fields this document did not yield stay explicitly absent.
                    : new FieldResult(field.Name, "", 0, HeaderObservationCount(observed.Keys) == 0 ? NoFieldsReturned : NotObservedInDocument, false, document.Pages[0].Number,
                        Array.Empty<int>(), null, "unparsed", null, false, null, field.Id, field.Kind,
                        null, null, null, null, null, null, null, null, null)).ToList();
                // Readings outside the schema are kept as local unassigned
                // readings for these documents. They are not promoted into the
                // shared definition.
                if (preserveReadingsForDocuments is not null && preserveReadingsForDocuments.Contains(document.Id))
                    documentFields.AddRange(aliases.Fields
                        .Where(item => !fieldBySemanticId.ContainsKey(item.SemanticId) && !string.IsNullOrWhiteSpace(item.Field.Value))
                        .Select(item => item.Field with { FieldId = null, NeedsReview = item.Field.NeedsReview || !item.Field.Verified }));
                // Readings outside the schema go to exactly one place. Preserved documents get
                // them as unassigned fields, marked for review unless verified. Every other
                // document gets them as unclaimed readings, keeping its previous list when none
                // remain.
                List<FieldResult> discovery = preserveReadingsForDocuments is not null && preserveReadingsForDocuments.Contains(document.Id)
                    ? []
                    : aliases.Fields
                        .Where(item => !fieldBySemanticId.ContainsKey(item.SemanticId) && !string.IsNullOrWhiteSpace(item.Field.Value))
                        .Select(item => item.Field).ToList();
                // Looks up the entry by Id, because the group holds the copy made before this loop
                // and the list slot is replaced.
                int index = normalized.FindIndex(item => item.Id == document.Id);
                // The type name becomes the group key, so case variants of one name end up spelled
                // alike. The type id is tied to this group's new identifier.
                normalized[index] = document with
                {
                    DocumentType = group.Key, DocumentTypeId = identifier, DocumentTypeSchemaVersion = 0,
                    DocumentTypeExampleSupport = 0, DocumentTypeMatchingCues = null,
                    DocumentTypeTrust = DocumentTypeTrustLevel.Unspecified, Fields = documentFields,
                    ValidationFindings = MergeValidationFindings(document.ValidationFindings, aliases.Findings),
                    UnclaimedReadings = discovery.Count == 0 ? document.UnclaimedReadings : discovery
                };
            }
        }
        // Sees only the provisional types built above, so unclassified documents never influence
        // the workflow choice.
        WorkflowProfile? workflow = InferWorkflow(types);
        HashSet<string> seenTargetTypes = new(StringComparer.OrdinalIgnoreCase);
        List<TypeDiscovery> observations = [];
        // Records each type once, at the 1-based position of its first document in input order.
        for (int index = 0; index < normalized.Count; index++)
        {
            string documentType = normalized[index].DocumentType;
            if (documentType.Equals(UnclassifiedDocumentType, StringComparison.OrdinalIgnoreCase)) continue;
            if (seenTargetTypes.Add(documentType))
                observations.Add(new TypeDiscovery(documentType, index + 1));
        }
        // The available count is never lower than the number of documents actually returned.
        JobBootstrapProposal proposal = new(
            types,
            new[] { "Provisional types and fields were inferred locally. Review corrections improve this job." },
            workflow?.Name,
            workflow?.ExpectedTypes,
            Math.Max(documentsAvailable, normalized.Count),
            normalized.Count,
            observations,
            fieldKindEvidence,
            null);
        return (normalized, proposal);
    }

    /// <summary>
    /// Scores each profile by how many of its cue types appear among the names, ignoring case. It
    /// keeps profiles that reach their minimum, picks the one with the most matches, and breaks
    /// ties by ordinal profile name. It returns null when no profile qualifies.
    /// </summary>
    static WorkflowProfile? InferWorkflow(IReadOnlyList<JobDocumentTypeDefinition> types)
    {
        HashSet<string> names = types.Select(type => type.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return WorkflowProfiles.Select(profile => new { Profile = profile, Matches = profile.CueTypes.Count(names.Contains) })
            .Where(candidate => candidate.Matches >= candidate.Profile.MinimumCueMatches)
            .OrderByDescending(candidate => candidate.Matches).ThenBy(candidate => candidate.Profile.Name, StringComparer.Ordinal)
            .Select(candidate => candidate.Profile).FirstOrDefault();
    }

    /// <summary>
    /// True when the names match ignoring case, or when the existing name matches the proposed name
    /// after single-argument folding. The fold applies only to the proposed side.
    /// </summary>
    internal static bool SameOrFoldTargetTypeName(string existingName, string proposedName) =>
        existingName.Equals(proposedName, StringComparison.OrdinalIgnoreCase) ||
        existingName.Equals(NormalizeDiscoveredType(proposedName), StringComparison.OrdinalIgnoreCase);
}
