/*
 * Folds a second bootstrap pass into an earlier one and returns a single ProcessResult that holds
 * both samples. Each document type from the addition is either merged into a matching earlier
 * type, field by field with field kinds chosen again from pooled kind votes, or appended as a new
 * type. Earlier documents are projected again onto the merged types. Added documents are projected
 * too, and their page numbers and observation orders are shifted so they come after the earlier
 * ones. The mergedEvidence list is shared with MergeBootstrapType, which removes and adds entries
 * in it as fields merge.
 */
using ZaldaRen.CloudSemanticProtocol;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline : IDisposable
{
    /// <summary>
    /// Types and evidence are copied into fresh lists before any merging. The replacements, appends
    /// and removals below therefore act on those copies and not on the collections of either input
    /// proposal.
    /// </summary>
    internal static ProcessResult MergeBootstrapResults(
        ProcessResult previous,
        ProcessResult addition)
    {
        // previousTypes keeps its original count, and that count limits the name-based search to
        // types inherited from the earlier pass even after additions are appended to mergedTypes.
        var previousTypes = previous.BootstrapProposal?.DocumentTypes?.ToList() ?? [];
        var additionTypes = addition.BootstrapProposal?.DocumentTypes ?? [];
        var mergedTypes = previousTypes.ToList();
        // Maps each addition type id to the id of the type it became in mergedTypes. Added
        // documents are later projected through this map.
        var typeMap = new Dictionary<string, string>(StringComparer.Ordinal);
        // Holds entries only for addition types joined into an existing type, mapping the added
        // name to the surviving name. Discoveries are renamed through it. Lookups ignore case.
        var joinedNames = new Dictionary<string, string>(
            StringComparer.OrdinalIgnoreCase);
        // Each evidence record is cloned with its own Votes list, so the vote lists in the earlier
        // proposal are not shared with the merged result.
        var mergedEvidence = (previous.BootstrapProposal?.FieldKindEvidence
                ?? [])
            .Select(value => value with
            {
                Votes = value.Votes.ToList()
            })
            .ToList();
        // Observation orders step by 100 per document, so this offset places every added
        // observation after the earlier ones. With 3 earlier documents the offset is 300, and the
        // first added document observes at 300.
        var additionObservationOffset = previous.Documents.Count * 100;

        foreach (var proposed in additionTypes)
        {
            // Candidates with a blank semantic id never match. Types appended earlier in this loop
            // are searched here, so two added types with the same semantic id end up in one merged
            // type.
            var existingIndex = mergedTypes.FindIndex(candidate =>
                !string.IsNullOrWhiteSpace(candidate.SemanticId)
                && candidate.SemanticId.Equals(
                    proposed.SemanticId,
                    StringComparison.OrdinalIgnoreCase));
            if (existingIndex < 0)
            {
                // Search only the types inherited from the previous result
                // for a same-name identity; types added in this loop are not
                // folded together by name.
                existingIndex = mergedTypes.FindIndex(
                    0,
                    previousTypes.Count,
                    candidate => SameOrFoldTargetTypeName(
                        candidate.Name,
                        proposed.Name));
            }

            // A matched type keeps its Id, Name and Position. Only its fields are merged, and both
            // maps record where the added type went.
            if (existingIndex >= 0)
            {
                var merged = MergeBootstrapType(
                    mergedTypes[existingIndex],
                    proposed,
                    addition.BootstrapProposal?.FieldKindEvidence
                        ?? [],
                    previous.Documents,
                    addition.Documents,
                    additionObservationOffset,
                    mergedEvidence);
                mergedTypes[existingIndex] = merged;
                typeMap[proposed.Id] = merged.Id;
                joinedNames[proposed.Name] = merged.Name;
            }
            else
            {
                // An unmatched type is appended at the end, and its Position is reset to its new
                // index.
                var merged = proposed with
                {
                    Position = mergedTypes.Count
                };
                mergedTypes.Add(merged);
                typeMap[proposed.Id] = merged.Id;
                // Evidence for a new type is copied over with its first observations shifted. The
                // type is keyed by its semantic id, or by the slug of its name when it has none,
                // to match how evidence is keyed elsewhere.
                foreach (var addedEvidence in
                    (addition.BootstrapProposal?.FieldKindEvidence
                        ?? [])
                    .Where(value => value.DocumentTypeSemanticId.Equals(
                        proposed.SemanticId ?? Slug(proposed.Name),
                        StringComparison.OrdinalIgnoreCase)))
                {
                    mergedEvidence.Add(addedEvidence with
                    {
                        Votes = [.. addedEvidence.Votes.Select(
                            vote => vote with
                            {
                                FirstObservation = AddObservationOffset(
                                    vote.FirstObservation,
                                    additionObservationOffset)
                            })]
                    });
                }
            }
        }

        // Earlier documents are projected again because their types may have gained fields or
        // changed field kinds. They are flagged as read before that change.
        var projectedDocuments = previous.Documents
            .Select(document =>
            {
                var bootstrapType = FindBootstrapType(document, mergedTypes);
                return bootstrapType is null
                    ? document
                    : ProjectBootstrapDocument(
                        document,
                        bootstrapType,
                        readBeforeTypeChanged: true);
            })
            .ToList();
        // Added pages are numbered after the highest earlier page. DefaultIfEmpty makes this 0
        // when there are no earlier pages, which leaves added numbers unchanged.
        var pageOffset = previous.Documents
            .SelectMany(document => document.Pages)
            .Select(page => page.Number)
            .DefaultIfEmpty(0)
            .Max();
        var additionDocuments = addition.Documents
            .Select(document =>
            {
                // The document's type is resolved within the addition's own types first, by id and
                // then by normalized name, so that typeMap can translate it into the merged type.
                var sourceType = additionTypes.FirstOrDefault(candidate =>
                    candidate.Id == document.DocumentTypeId)
                    ?? additionTypes.FirstOrDefault(candidate =>
                        NormalizeDiscoveredType(
                            candidate.Name,
                            null).Equals(
                            NormalizeDiscoveredType(
                                document.DocumentType,
                                null),
                            StringComparison.OrdinalIgnoreCase));
                // If the source type was not found or has no entry in typeMap, this becomes null
                // and the fallback below takes over.
                var mappedType =
                    sourceType is not null
                    && typeMap.TryGetValue(sourceType.Id, out var mappedId)
                    ? mergedTypes.FirstOrDefault(type =>
                        type.Id == mappedId)
                    : null;
                // The fallback searches the merged types directly, by id and then by normalized
                // name. A document matched by neither is kept without projection.
                mappedType ??= FindBootstrapType(document, mergedTypes);
                var projected = mappedType is null
                    ? document
                    : ProjectBootstrapDocument(
                        document,
                        mappedType,
                        readBeforeTypeChanged: false);
                // Every page reference in fields, learned routes and line items is shifted by the
                // same pageOffset as the pages. Learned route uses are also pointed at the
                // projected document's id.
                return projected with
                {
                    Pages = projected.Pages.Select(page =>
                    {
                        // The Number == 1 tests read the page's original number. With pageOffset
                        // 7, added page 1 becomes 8 and is forced to start a document with
                        // confidence 1, while added page 2 becomes 9 and keeps its own boundary
                        // data.
                        var renumbered = page with
                        {
                            Number = page.Number + pageOffset,
                            StartsNewDocument =
                                page.Number == 1 || page.StartsNewDocument,
                            BoundaryConfidence =
                                page.Number == 1
                                    ? 1d
                                    : page.BoundaryConfidence,
                            BoundaryReasons =
                                page.Number == 1
                                    ? ["Additional representative sample", .. page.BoundaryReasons ?? []]
                                    : page.BoundaryReasons
                        };
                        return renumbered;
                    }).ToList(),
                    Fields = projected.Fields.Select(field =>
                        field with
                        {
                            EvidencePageNumber =
                                field.EvidencePageNumber + pageOffset,
                            LearnedScalarRouteUse =
                                field.LearnedScalarRouteUse is null
                                    ? null
                                    : field.LearnedScalarRouteUse with
                                    {
                                        DocumentId = projected.Id,
                                        PageNumber =
                                            field.LearnedScalarRouteUse
                                                .PageNumber + pageOffset
                                    }
                        }).ToList(),
                    LineItems = projected.LineItems.Select(row =>
                    {
                        // The row's page and its cell evidence page are shifted together so they
                        // keep pointing at the same page.
                        var renumbered = row with
                        {
                            PageNumber = row.PageNumber + pageOffset,
                            CellEvidence = row.CellEvidence is null
                                ? null
                                : row.CellEvidence with
                                {
                                    PageNumber = row.CellEvidence.PageNumber + pageOffset
                                }
                        };
                        return renumbered;
                    }).ToList(),
                    // Findings carry pages as numbers, and this document's
                    // pages just moved — without this the findings would
                    // cite wrong pages.
                    ValidationFindings =
                    [
                        .. projected.ValidationFindings.Select(finding =>
                            finding.WithPagesRenumbered(
                                number => number + pageOffset))
                    ]
                };
            })
            .ToList();

        // The workflow is inferred from the merged types. DocumentsAvailable takes the larger of
        // the two passes, while DocumentsRead adds them and falls back to each side's document
        // count; 4 read earlier and 3 now gives 7.
        var workflow = InferWorkflow(mergedTypes);
        // Everything not set here is kept from the previous result. Only the completion time
        // comes from the added sample.
        var combined = previous with
        {
            CompletedAt = addition.CompletedAt,
            Documents = [.. projectedDocuments, .. additionDocuments],
            Warnings = previous.Warnings
                .Concat(addition.Warnings)
                .Distinct(StringComparer.Ordinal)
                .ToList(),
            Timings = PipelineTimings.Combine(previous.Timings, addition.Timings),
            BootstrapProposal = new JobBootstrapProposal(
            mergedTypes,
            (previous.BootstrapProposal?.Notes ?? [])
            .Concat(addition.BootstrapProposal?.Notes ?? [])
            .Distinct(StringComparer.Ordinal)
            .ToList(),
            workflow?.Name,
            workflow?.ExpectedTypes,
            Math.Max(
                previous.BootstrapProposal?.DocumentsAvailable ?? 0,
                addition.BootstrapProposal?.DocumentsAvailable ?? 0),
            (previous.BootstrapProposal?.DocumentsRead
                ?? previous.Documents.Count)
            + (addition.BootstrapProposal?.DocumentsRead
                ?? addition.Documents.Count),
            (previous.BootstrapProposal?.Discoveries ?? [])
            .Concat((addition.BootstrapProposal?.Discoveries ?? [])
                .Select(discovery => discovery with
                {
                    TypeName = joinedNames.TryGetValue(
                        discovery.TypeName,
                        out var joined)
                        ? joined
                        : discovery.TypeName,
                    // Offset so the pass's timeline stays contiguous.
                    AfterDocumentsRead =
                        discovery.AfterDocumentsRead + previous.Documents.Count
                }))
            // One type can surface inside several documents; keep its
            // earliest moment.
            .GroupBy(
                discovery => discovery.TypeName,
                StringComparer.OrdinalIgnoreCase)
            .Select(group => group
                .OrderBy(discovery => discovery.AfterDocumentsRead)
                .First())
            .OrderBy(discovery => discovery.AfterDocumentsRead)
            .ToList(),
            mergedEvidence,
            null),
        };

        // Added discoveries are renamed to the type they joined, so grouping by name without
        // regard to case can collapse them with an earlier discovery. Only the lowest
        // AfterDocumentsRead per name is kept.
        return combined;
    }

    /// <summary>
    /// Merges each proposed field into the existing type's fields by semantic id, or by slug of the
    /// name when there is none. Non-table fields get a kind chosen from pooled votes, and the
    /// pooled votes are written back into mergedEvidence under the existing type's id. The existing
    /// type's identity and field order are kept, and new fields are appended.
    /// </summary>
    private static JobDocumentTypeDefinition MergeBootstrapType(
        JobDocumentTypeDefinition existing,
        JobDocumentTypeDefinition proposed,
        IReadOnlyList<BootstrapFieldKindEvidence> additionEvidence,
        IReadOnlyList<DocumentResult> previousDocuments,
        IReadOnlyList<DocumentResult> additionDocuments,
        int additionObservationOffset,
        List<BootstrapFieldKindEvidence> mergedEvidence)
    {
        // Evidence is read from the addition under the proposed type's id but stored under the
        // existing type's id. When the two ids differ, the votes are re-keyed to the surviving
        // type.
        var typeSemanticId = existing.SemanticId ?? Slug(existing.Name);
        var proposedTypeSemanticId = proposed.SemanticId ?? Slug(proposed.Name);
        var fields = existing.Fields.ToList();
        foreach (var proposedField in proposed.Fields)
        {
            var fieldSemanticId =
                proposedField.SemanticId ?? Slug(proposedField.Name);
            // Matching ignores case and falls back to the slug of each field's name when it has no
            // semantic id.
            var existingIndex = fields.FindIndex(field =>
                (field.SemanticId ?? Slug(field.Name)).Equals(
                    fieldSemanticId,
                    StringComparison.OrdinalIgnoreCase));
            // A table field on either side skips vote pooling. A new table field is appended, and
            // a table field that replaces a scalar one takes its slot. An existing table field is
            // left unchanged, whether the proposed field is a table or not.
            if (IsLineItemsKind(proposedField.Kind)
                || (existingIndex >= 0 && IsLineItemsKind(
                    fields[existingIndex].Kind)))
            {
                // Tabular columns are a method-specific byproduct of this one
                // document. Unioning them across a different sample multiplies
                // the type by column identity and empties every table cell.
                if (existingIndex < 0)
                {
                    fields.Add(proposedField with { Position = fields.Count });
                }
                else if (!IsLineItemsKind(fields[existingIndex].Kind))
                {
                    // The proposed table field replaces the scalar field but keeps the old Id and
                    // Position, so references to that field and the field order stay stable.
                    fields[existingIndex] = proposedField with
                    {
                        Id = fields[existingIndex].Id,
                        Position = fields[existingIndex].Position
                    };
                    // The old scalar kind votes no longer describe this field, so they are dropped
                    // rather than left to compete with a table.
                    mergedEvidence.RemoveAll(value =>
                        value.DocumentTypeSemanticId.Equals(
                            typeSemanticId,
                            StringComparison.OrdinalIgnoreCase)
                        && value.FieldSemanticId.Equals(
                            fieldSemanticId,
                            StringComparison.OrdinalIgnoreCase));
                }

                continue;
            }

            // Earlier votes come from mergedEvidence with no offset, since they are already on the
            // earlier timeline. With no record, they are inferred from earlier documents, or come
            // back empty when the field is new.
            var previousVotes = FindOrInferKindEvidence(
                mergedEvidence,
                typeSemanticId,
                fieldSemanticId,
                previousDocuments,
                existingIndex >= 0 ? fields[existingIndex] : null);
            // Added votes are shifted by the observation offset, so the earliest observation after
            // the merge favours the earlier pass.
            var additionVotes = FindOrInferKindEvidence(
                additionEvidence,
                proposedTypeSemanticId,
                fieldSemanticId,
                additionDocuments,
                proposedField,
                additionObservationOffset);
            var combinedVotes = MergeKindVotes(previousVotes, additionVotes);
            // No votes on either side leaves nothing to choose a kind from. A new field is
            // appended as proposed, and an existing field is left untouched.
            if (combinedVotes.Sum(vote => vote.Count) == 0)
            {
                if (existingIndex < 0)
                {
                    fields.Add(proposedField with { Position = fields.Count });
                }

                continue;
            }

            // The entry is removed and then added, so each type and field pair holds at most one
            // evidence record after this step.
            mergedEvidence.RemoveAll(value =>
                value.DocumentTypeSemanticId.Equals(
                    typeSemanticId,
                    StringComparison.OrdinalIgnoreCase)
                && value.FieldSemanticId.Equals(
                    fieldSemanticId,
                    StringComparison.OrdinalIgnoreCase));
            mergedEvidence.Add(new BootstrapFieldKindEvidence(
                typeSemanticId,
                fieldSemanticId,
                combinedVotes));
            var selectedKind = SelectDiscoveredFieldKind(combinedVotes);
            if (existingIndex >= 0)
            {
                // Only Kind changes on an existing field. Its Id, name, Position and other
                // settings stay.
                fields[existingIndex] = fields[existingIndex] with
                {
                    Kind = selectedKind
                };
            }
            else
            {
                fields.Add(proposedField with
                {
                    Kind = selectedKind,
                    Position = fields.Count
                });
            }
        }

        return existing with { Fields = fields };
    }

    /// <summary>
    /// A null kind compares unequal, so it returns false.
    /// </summary>
    private static bool IsLineItemsKind(string? kind) =>
        string.Equals(kind, "line-items", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Prefers recorded votes, shifted by observationOffset. Without them it counts kinds from the
    /// documents' extracted fields. It returns an empty list when nothing is recorded and there is
    /// no field to look for.
    /// </summary>
    private static IReadOnlyList<BootstrapFieldKindVote>
        FindOrInferKindEvidence(
            IReadOnlyList<BootstrapFieldKindEvidence> evidence,
            string typeSemanticId,
            string fieldSemanticId,
            IReadOnlyList<DocumentResult> documents,
            JobFieldDefinition? field,
            int observationOffset = 0)
    {
        var recorded = evidence.FirstOrDefault(value =>
            value.DocumentTypeSemanticId.Equals(
                typeSemanticId,
                StringComparison.OrdinalIgnoreCase)
            && value.FieldSemanticId.Equals(
                fieldSemanticId,
                StringComparison.OrdinalIgnoreCase));
        if (recorded is not null)
        {
            return recorded.Votes
                .Select(vote => vote with
                {
                    FirstObservation = AddObservationOffset(
                        vote.FirstObservation,
                        observationOffset)
                })
                .ToList();
        }

        if (field is null)
        {
            return [];
        }

        // Each document contributes at most one observation: its first field matching by id or by
        // name, ignoring case. Document 2 with offset 300 observes at 500.
        var observations = documents.SelectMany((document, documentPosition) =>
            document.Fields.Where(value =>
                    value.FieldId == field.Id
                    || value.Name.Equals(field.Name, StringComparison.OrdinalIgnoreCase))
                .Take(1)
                .Select(value => (
                    Field: value,
                    Order: AddObservationOffset(
                        documentPosition * 100,
                        observationOffset))));
        return CountDiscoveredFieldKinds(observations);
    }

    /// <summary>
    /// Votes are pooled by kind without regard to case, the kind is lower-cased, counts are summed
    /// and the earliest observation is kept. For example, Date with 2 votes at 0 and date with 1
    /// vote at 300 give date with 3 votes at 0.
    /// </summary>
    private static IReadOnlyList<BootstrapFieldKindVote> MergeKindVotes(
        IReadOnlyList<BootstrapFieldKindVote> previous,
        IReadOnlyList<BootstrapFieldKindVote> addition) =>
        previous.Concat(addition)
            .GroupBy(vote => vote.Kind, StringComparer.OrdinalIgnoreCase)
            .Select(group => new BootstrapFieldKindVote(
                group.First().Kind.ToLowerInvariant(),
                group.Sum(vote => vote.Count),
                group.Min(vote => vote.FirstObservation)))
            .ToList();

    /// <summary>
    /// Saturating add: a value already at int.MaxValue stays there, and a sum that would pass
    /// int.MaxValue is clamped to it instead of wrapping.
    /// </summary>
    private static int AddObservationOffset(int observation, int offset)
    {
        return observation == int.MaxValue
            || offset > int.MaxValue - observation
            ? int.MaxValue
            : observation + offset;
    }

    /// <summary>
    /// Matches by type id first. Only when no id matches does it compare normalized names, ignoring
    /// case. Returns null when neither matches.
    /// </summary>
    private static JobDocumentTypeDefinition? FindBootstrapType(
        DocumentResult document,
        IReadOnlyList<JobDocumentTypeDefinition> types) =>
        types.FirstOrDefault(type => type.Id == document.DocumentTypeId)
        ?? types.FirstOrDefault(type =>
            NormalizeDiscoveredType(type.Name, null).Equals(
                NormalizeDiscoveredType(document.DocumentType, null),
                StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Counts every id except an exact, case-sensitive "line-items", so an id such as "Line-Items"
    /// is still counted.
    /// </summary>
    private static int HeaderObservationCount(
        IEnumerable<string> observedSemanticIds) =>
        observedSemanticIds.Count(id =>
            !string.Equals(
                id,
                "line-items",
                StringComparison.Ordinal));

    /// <summary>
    /// When a projected field came out empty, values the reader observed
    /// that no field claimed are reported as a warning finding.
    /// </summary>
    private static IReadOnlyList<ValidationFinding> WithStrandedReadings(
        IReadOnlyList<ValidationFinding> findings,
        IReadOnlyDictionary<string, FieldResult> observed,
        HashSet<string> claimed,
        IReadOnlyList<FieldResult> projected)
    {
        // A stranded reading is reported only when at least one projected field is blank.
        // Otherwise the findings are returned as the same list.
        if (!projected.Any(field => string.IsNullOrWhiteSpace(field.Value)))
        {
            return findings;
        }

        // Named after what actually vanished.
        var stranded = observed
            .Where(entry => !claimed.Contains(entry.Key)
                && !string.IsNullOrWhiteSpace(entry.Value.Value))
            .Select(entry => entry.Value.Name.Trim())
            .Where(name => name.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(8)
            .ToList();
        // Nothing was left unclaimed with a value, so no warning is added.
        if (stranded.Count == 0)
        {
            return findings;
        }

        // A new list is returned with the warning appended. The count in the message is of the
        // names listed, which are capped at 8.
        return
        [
            .. findings,
            new ValidationFinding(
                "reading-had-no-field",
                "warning",
                $"The reader found {stranded.Count} value(s) this document " +
                $"type has no field for: {string.Join(", ", stranded)}. " +
                "They were read from the page and then dropped, " +
                "which is why fields above are empty.",
                null)
        ];
    }
}
