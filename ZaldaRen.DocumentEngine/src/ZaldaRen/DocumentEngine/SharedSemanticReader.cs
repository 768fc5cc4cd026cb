/*
 * Builds and validates inputs for semantic-reader requests: each public factory turns OCR text and
 * schema types into a CloudSemanticInput. Most factories then pass it through CloudSafe, which
 * returns null when the protocol validator rejects it. CloudSafe and Build both wrap an input with
 * an operation through PlanRequest. Build turns that request into an execution plan for either the
 * local reader or the Granite reader. Each reader has a fixed identity made at type initialization
 * from SHA-256 digests, and every validation is checked against the local identity's digest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using ZaldaRen.CloudSemanticProtocol;
using ZaldaRen.SemanticReader;

namespace ZaldaRen.DocumentEngine;

internal static class SharedSemanticReader
{
    /// <summary>
    /// Two shared builders, one per reader family; Build picks between them from its granite flag.
    /// </summary>
    private static readonly ZaldaRenSemanticReaderBuilder Builder = new();
    private static readonly GraniteSemanticReaderBuilder GraniteBuilder = new();
    /// <summary>
    /// Base Granite identity, made from two digests of constant strings. Build reuses its container
    /// and runtime hashes to derive the OCR-assisted table and indexed-description identities.
    /// </summary>
    private static readonly CloudReaderIdentity GranitePlanIdentity = GraniteSemanticReaderBuilder.CreateIdentity(
        Digest("zaldaren-local-granite-reader-plan"),
        Digest("llama.cpp-b10901-local-plan"));
    /// <summary>
    /// Identity of the local reader. PlanRequest stamps its digest on every request, so CloudSafe
    /// validates even Granite-bound inputs against it.
    /// </summary>
    private static readonly CloudReaderIdentity LocalPlanIdentity = ZaldaRenSemanticReaderBuilder.CreateIdentity(
        Digest("zaldaren-local-semantic-reader-plan"),
        Digest("llama.cpp-b10091-local-plan"));

    /// <summary>
    /// Recomputed on each access from the fixed local identity, so it always returns the same
    /// digest string.
    /// </summary>
    internal static string LocalPlanIdentityDigest => CloudReaderIdentityDigest.Compute(LocalPlanIdentity);

    /// <summary>
    /// Builds the request first, then picks the builder and identity. Granite paths replace the
    /// request's expected identity digest with the digest of the identity they pass, so the two
    /// agree. The local path keeps the digest PlanRequest already set.
    /// </summary>
    internal static CloudSemanticExecutionPlan Build(
        HeavySemanticOperation operation,
        CloudSemanticInput input,
        bool granite = false,
        bool enhancedOcrTable = false)
    {
        CloudSemanticRequest request = PlanRequest(operation, input);
        if (enhancedOcrTable)
        {
            // OCR-assisted tables are only allowed on the Granite line-item variant; any other
            // combination throws rather than falling back.
            if (!granite || input.Focus.ReaderVariant != CloudSemanticReaderVariant.GraniteLineItems)
                throw new InvalidOperationException("Enhanced OCR assistance requires the image table reader.");
            CloudReaderIdentity identity = GraniteSemanticReaderBuilder.CreateOcrAssistedTableIdentity(
                GranitePlanIdentity.ContainerSha256,
                GranitePlanIdentity.RuntimeSha256);
            return GraniteBuilder.Build(
                request with { ExpectedReaderIdentityDigest = CloudReaderIdentityDigest.Compute(identity) },
                identity);
        }

        // Indexed description inputs (see IndexedLineItemDescriptions) get their own Granite
        // identity. Without granite=true they fall through to the local builder below.
        if (granite && input.Focus.ReaderVariant == CloudSemanticReaderVariant.GraniteIndexedLineItemDescriptions)
        {
            CloudReaderIdentity identity = GraniteSemanticReaderBuilder.CreateIndexedDescriptionIdentity(
                GranitePlanIdentity.ContainerSha256,
                GranitePlanIdentity.RuntimeSha256);
            return GraniteBuilder.Build(
                request with { ExpectedReaderIdentityDigest = CloudReaderIdentityDigest.Compute(identity) },
                identity);
        }

        if (!granite)
            return Builder.Build(request, LocalPlanIdentity);

        // Every other Granite variant uses the base Granite identity.
        return GraniteBuilder.Build(
            request with { ExpectedReaderIdentityDigest = CloudReaderIdentityDigest.Compute(GranitePlanIdentity) },
            GranitePlanIdentity);
    }

    /// <summary>
    /// Classification input for the Granite reader: the OCR text is sent as page 1, and each type
    /// carries only its name and description, without fields. The page count is clamped to at least
    /// 1. The final flag forwards forceConfigured, and null comes back if validation fails.
    /// </summary>
    internal static CloudSemanticInput GraniteClassification(
        IReadOnlyList<DocumentTypeSchema> types,
        bool forceConfigured,
        int pages,
        string ocrText) =>
        CloudSafe(HeavySemanticOperation.ClassifyAmong, new CloudSemanticInput(
            Math.Max(1, pages),
            false,
            CloudEvidenceRendering.OcrText,
            new[] { new CloudEvidencePage(1, ocrText, Array.Empty<CloudEvidenceLine>()) },
            types.Select(type => new CloudDocumentType(type.Name, type.Description, Array.Empty<CloudField>())).ToArray(),
            new CloudSemanticFocus(
                CloudSemanticReaderVariant.GraniteConfiguredClassification,
                1,
                null,
                types.Select(type => type.Name).ToArray(),
                Array.Empty<string>(),
                null,
                null,
                false,
                forceConfigured)));

    /// <summary>
    /// Turns the scalar template into a Granite-specific form. The template's fields come from
    /// ToCloudType over the same list in the same order, so index i of the template matches
    /// fields[i].
    /// </summary>
    internal static CloudSemanticInput GraniteScalars(
        IReadOnlyList<FieldSchema> fields,
        IReadOnlyDictionary<string, string>? wireNames,
        int pages,
        string ocrText)
    {
        // ScalarTemplate is null when the page count exceeds the complete-evidence limit or
        // validation fails.
        CloudSemanticInput? template = ScalarTemplate(ocrText, fields, pages);
        if (template is null)
            return null;
        // Renames each field to its wire name when a map is given. Name, description and reading
        // instruction are folded into one description, with blank parts skipped: name "Total", no
        // description and instruction "Include tax" give "Total. Include tax". The separate
        // instruction is then cleared.
        CloudDocumentType configured = template.DocumentTypes[0] with
        {
            Fields = template.DocumentTypes[0].Fields
                .Select((field, index) => field with
                {
                    Name = wireNames?[fields[index].Name] ?? fields[index].Name,
                    Description = string.Join(". ", new[]
                    {
                        fields[index].Name,
                        fields[index].Description,
                        fields[index].ReadingInstruction
                    }.Where(value => !string.IsNullOrWhiteSpace(value))),
                    ReadingInstruction = null
                })
                .ToArray()
        };
        // The requested field names are taken from the renamed fields, so they match the wire
        // names rather than the schema names.
        return CloudSafe(HeavySemanticOperation.ExtractConfiguredScalars, template with
        {
            DocumentTypes = new[] { configured },
            Focus = template.Focus with
            {
                ReaderVariant = CloudSemanticReaderVariant.GraniteScalarTemplate,
                RequestedFieldNames = configured.Fields.Select(field => field.Name).ToArray()
            }
        });
    }

    /// <summary>
    /// Line-item input for Granite. It always declares one page with complete evidence, so only the
    /// page-count limits of LineItems apply. It is null when the type has no line-items field.
    /// </summary>
    internal static CloudSemanticInput? GraniteLineItems(DocumentTypeSchema type, string ocrText)
    {
        CloudSemanticInput? input = LineItems(ocrText, type, true, declaredPageCount: 1);
        return input is null
            ? null
            : CloudSafe(
                HeavySemanticOperation.ExtractLineItems,
                input with { Focus = input.Focus with { ReaderVariant = CloudSemanticReaderVariant.GraniteLineItems } });
    }

    /// <summary>
    /// One-to-one mapping between the two operation enums; an unmapped value throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    internal static CloudSemanticOperation ToCloudOperation(HeavySemanticOperation operation) =>
        operation switch
        {
            HeavySemanticOperation.ClassifyOpen => CloudSemanticOperation.ClassifyOpen,
            HeavySemanticOperation.ClassifyAmong => CloudSemanticOperation.ClassifyAmong,
            HeavySemanticOperation.DiscoverFields => CloudSemanticOperation.DiscoverFields,
            HeavySemanticOperation.UnderstandConfiguredDocument => CloudSemanticOperation.UnderstandConfiguredDocument,
            HeavySemanticOperation.ExtractConfiguredScalars => CloudSemanticOperation.ExtractConfiguredScalars,
            HeavySemanticOperation.ExtractLineItems => CloudSemanticOperation.ExtractLineItems,
            HeavySemanticOperation.RetryFocusedLineItems => CloudSemanticOperation.RetryFocusedLineItems,
            HeavySemanticOperation.ExtractLineItemDescriptions => CloudSemanticOperation.ExtractLineItemDescriptions,
            _ => throw new ArgumentOutOfRangeException(nameof(operation))
        };

    /// <summary>
    /// Only page 1 evidence is built, because Pages is called with incomplete evidence. pageCount
    /// is passed through without the Math.Max(1, …) clamp used elsewhere.
    /// </summary>
    internal static CloudSemanticInput Classification(
        string text,
        IReadOnlyList<string>? candidates = null,
        int attempt = 1,
        int pageCount = 1)
    {
        // A null candidate list becomes empty, which selects open classification below; any
        // candidates select classification among them.
        var names = candidates ?? Array.Empty<string>();
        var input = new CloudSemanticInput(
            pageCount,
            false,
            CloudEvidenceRendering.OcrText,
            Pages(text, 1, false),
            names.Select(name => new CloudDocumentType(name, null, Array.Empty<CloudField>())).ToList(),
            new CloudSemanticFocus(
                CloudSemanticReaderVariant.Classification,
                attempt,
                null,
                names,
                Array.Empty<string>()));
        return CloudSafe(names.Count == 0
            ? HeavySemanticOperation.ClassifyOpen
            : HeavySemanticOperation.ClassifyAmong, input);
    }

    /// <summary>
    /// Open classification that offers known type names as candidates, using a variant that allows
    /// answering with one of them or a new type.
    /// </summary>
    internal static CloudSemanticInput? ClassificationKnownOrNew(
        string text,
        IReadOnlyList<string> knownTypes,
        int pageCount = 1) =>
        CloudSafe(HeavySemanticOperation.ClassifyOpen, new CloudSemanticInput(
            pageCount,
            false,
            CloudEvidenceRendering.OcrText,
            Pages(text, 1, false),
            knownTypes.Select(name => new CloudDocumentType(name, null, Array.Empty<CloudField>())).ToArray(),
            new CloudSemanticFocus(
                CloudSemanticReaderVariant.ClassificationKnownOrNew,
                1,
                null,
                knownTypes,
                Array.Empty<string>())));

    /// <summary>
    /// Builds one evidence page per example text, numbered from 1, so the declared page count
    /// equals the number of examples. Without a document type, no types, candidates or column
    /// fields are sent.
    /// </summary>
    internal static CloudSemanticInput Examples(
        CloudSemanticReaderVariant variant,
        IReadOnlyList<string> examples,
        string? documentType = null,
        IReadOnlyList<string>? columns = null,
        bool sparseRetry = false)
    {
        var fields = columns ?? Array.Empty<string>();
        // For a document-type survey, each example is cut to its first 500 characters: an
        // 800-character text sends characters 0–499 and a 300-character text is sent whole.
        // Columns become optional text fields on the single type. sparseRetry adds the
        // "sparse-schema-v1" tag.
        var input = new CloudSemanticInput(
            examples.Count,
            false,
            CloudEvidenceRendering.OcrText,
            examples.Select((text, index) => new CloudEvidencePage(
                index + 1,
                variant == CloudSemanticReaderVariant.DocumentTypeSurvey && text.Length > 500 ? text[..500] : text,
                Array.Empty<CloudEvidenceLine>())).ToArray(),
            documentType is null
                ? Array.Empty<CloudDocumentType>()
                : new[] { new CloudDocumentType(documentType, null, fields.Select(name => new CloudField(name, "text", false, true, false, false, null, null, null, null, null, null, Array.Empty<CloudTableColumn>())).ToArray()) },
            new CloudSemanticFocus(
                variant,
                1,
                documentType,
                documentType is null ? Array.Empty<string>() : new[] { documentType },
                fields,
                null,
                sparseRetry ? "sparse-schema-v1" : null,
                documentType is not null));
        // A survey is validated as open classification; every other variant is validated as field
        // discovery.
        return CloudSafe(variant == CloudSemanticReaderVariant.DocumentTypeSurvey
            ? HeavySemanticOperation.ClassifyOpen
            : HeavySemanticOperation.DiscoverFields, input);
    }

    /// <summary>
    /// Sends no pages and zero declared pages; the only payload is the document type and subtype
    /// pairs set on TypeCandidates.
    /// </summary>
    internal static CloudSemanticInput? Vocabulary(IReadOnlyList<LabDocumentTypeCandidate> candidates) =>
        CloudSafe(HeavySemanticOperation.ClassifyOpen, new CloudSemanticInput(
            0,
            false,
            CloudEvidenceRendering.OcrText,
            Array.Empty<CloudEvidencePage>(),
            Array.Empty<CloudDocumentType>(),
            new CloudSemanticFocus(
                CloudSemanticReaderVariant.ConsolidateTypeVocabulary,
                1,
                null,
                Array.Empty<string>(),
                Array.Empty<string>()))
        {
            TypeCandidates = candidates
                .Select(candidate => new CloudDocumentTypeCandidate(candidate.DocumentType, candidate.DocumentSubtype))
                .ToArray()
        });

    /// <summary>
    /// Field discovery with no schema. It returns null when the page count cannot be represented or
    /// validation fails. With incomplete evidence, only page 1 is sent.
    /// </summary>
    internal static CloudSemanticInput? Discovery(
        string text,
        bool evidenceComplete,
        int declaredPageCount,
        int attempt = 1)
    {
        if (!CanRepresentPages(evidenceComplete, declaredPageCount))
            return null;
        CloudSemanticInput input = new(
            Math.Max(1, declaredPageCount),
            evidenceComplete,
            CloudEvidenceRendering.OcrText,
            Pages(text, declaredPageCount, evidenceComplete),
            Array.Empty<CloudDocumentType>(),
            new CloudSemanticFocus(CloudSemanticReaderVariant.Discovery, attempt, null, Array.Empty<string>(), Array.Empty<string>()));
        return CloudSafe(HeavySemanticOperation.DiscoverFields, input);
    }

    /// <summary>
    /// Validates the focus, checks the page limits, then validates the input built by
    /// ResidualDiscoveryInput.
    /// </summary>
    internal static CloudSemanticInput? ResidualDiscovery(
        string text,
        bool evidenceComplete,
        int declaredPageCount,
        ResidualDiscoveryFocus focus,
        int attempt = 1)
    {
        ZaldaRen.DocumentEngine.ResidualDiscovery.Validate(focus);
        if (!CanRepresentPages(evidenceComplete, declaredPageCount))
            return null;
        return CloudSafe(
            HeavySemanticOperation.DiscoverFields,
            ResidualDiscoveryInput(text, evidenceComplete, declaredPageCount, focus, attempt));
    }

    /// <summary>
    /// Builds without the CloudSafe check, so the result is not protocol-validated here. Callers
    /// that need validation go through ResidualDiscovery.
    /// </summary>
    internal static CloudSemanticInput ResidualDiscoveryInput(
        string text,
        bool evidenceComplete,
        int declaredPageCount,
        ResidualDiscoveryFocus focus,
        int attempt = 1)
    {
        ZaldaRen.DocumentEngine.ResidualDiscovery.Validate(focus);
        // Synthetic type whose fields are the exclusions, each an optional text field with its
        // semantic role. The type therefore lists what discovery should already treat as known.
        DocumentTypeSchema packageType = new(
            focus.DocumentType,
            focus.Exclusions
                .Select(exclusion => new FieldSchema(
                    exclusion.Name,
                    "text",
                    false,
                    true,
                    false,
                    exclusion.SemanticRole))
                .ToList());
        // Tagged "residual-fields-v1" with the type marked as known.
        return new CloudSemanticInput(
            Math.Max(1, declaredPageCount),
            evidenceComplete,
            CloudEvidenceRendering.OcrText,
            Pages(text, declaredPageCount, evidenceComplete),
            [ToCloudType(packageType)],
            new CloudSemanticFocus(
                CloudSemanticReaderVariant.Discovery,
                attempt,
                focus.DocumentType,
                [focus.DocumentType],
                focus.Exclusions.Select(exclusion => exclusion.Name).ToList(),
                null,
                "residual-fields-v1",
                true,
                false,
                false,
                true));
    }

    /// <summary>
    /// Input for full understanding of a configured document. A known type must come with exactly
    /// one schema; otherwise null is returned before anything is built.
    /// </summary>
    internal static CloudSemanticInput? Configured(
        string text,
        IReadOnlyList<DocumentTypeSchema> documentTypes,
        bool evidenceComplete,
        bool documentTypeIsKnown,
        bool forceConfiguredDocumentType,
        bool suppressFields,
        bool suppressLineItems,
        int declaredPageCount,
        int attempt = 1)
    {
        if (!CanRepresentPages(evidenceComplete, declaredPageCount) || (documentTypeIsKnown && documentTypes.Count != 1))
            return null;
        // The evidence rendering follows a global flag on SemanticExtractionClient: spatial rows
        // when it is set, plain OCR text otherwise.
        CloudSemanticInput input = new(
            Math.Max(1, declaredPageCount),
            evidenceComplete,
            SemanticExtractionClient.GapAlignedLineItemText ? CloudEvidenceRendering.SpatialRows : CloudEvidenceRendering.OcrText,
            Pages(text, declaredPageCount, evidenceComplete),
            documentTypes.Select(ToCloudType).ToList(),
            new CloudSemanticFocus(
                CloudSemanticReaderVariant.ConfiguredDocument,
                attempt,
                documentTypeIsKnown ? documentTypes.Single().Name : null,
                documentTypes.Select(type => type.Name).ToList(),
                Array.Empty<string>(),
                null,
                null,
                documentTypeIsKnown,
                forceConfiguredDocumentType,
                suppressFields,
                suppressLineItems));
        return CloudSafe(HeavySemanticOperation.UnderstandConfiguredDocument, input);
    }

    /// <summary>
    /// Scalar extraction against an ad hoc type named "Configured Document" holding the given
    /// fields. Evidence is always treated as complete, so more than 32 declared pages gives null.
    /// </summary>
    internal static CloudSemanticInput? ScalarTemplate(
        string text,
        IReadOnlyList<FieldSchema> fields,
        int declaredPageCount,
        int attempt = 1)
    {
        if (!CanRepresentPages(true, declaredPageCount))
            return null;
        DocumentTypeSchema type = new("Configured Document", fields.ToList());
        CloudSemanticInput input = new(
            Math.Max(1, declaredPageCount),
            true,
            CloudEvidenceRendering.OcrText,
            Pages(text, declaredPageCount, true),
            [ToCloudType(type)],
            new CloudSemanticFocus(
                CloudSemanticReaderVariant.ScalarTemplate,
                attempt,
                type.Name,
                [type.Name],
                fields.Select(field => field.Name).ToList(),
                null,
                null,
                true));
        return CloudSafe(HeavySemanticOperation.ExtractConfiguredScalars, input);
    }

    /// <summary>
    /// Has no page-limit check. The text always goes as a single page 1, whatever declaredPageCount
    /// says.
    /// </summary>
    internal static CloudSemanticInput? CompactScalars(
        string text,
        string documentType,
        IReadOnlyList<string> fields,
        IReadOnlyDictionary<string, string>? instructions,
        int declaredPageCount)
    {
        // Each field is an optional text field. Its instruction is the mapped value when the name
        // is present, an empty string when the mapped value is null, and null when the name is
        // absent or no map is given.
        CloudSemanticInput input = new(
            Math.Max(1, declaredPageCount),
            false,
            CloudEvidenceRendering.OcrText,
            [new CloudEvidencePage(1, text, Array.Empty<CloudEvidenceLine>())],
            [new(
                documentType,
                null,
                Array.ConvertAll(
                    fields.ToArray(),
                    name => new CloudField(
                        name,
                        "text",
                        false,
                        true,
                        false,
                        false,
                        null,
                        instructions?.TryGetValue(name, out var instruction) == true ? instruction ?? "" : null,
                        null,
                        null,
                        null,
                        null,
                        Array.Empty<CloudTableColumn>())))],
            new CloudSemanticFocus(
                CloudSemanticReaderVariant.CompactScalars,
                1,
                documentType,
                new[] { documentType },
                fields,
                null,
                null,
                true));
        return CloudSafe(HeavySemanticOperation.ExtractConfiguredScalars, input);
    }

    /// <summary>
    /// Returns null unless the page count fits and the type has a field of kind "line-items",
    /// compared case-insensitively. Only the first such field is targeted. Evidence is rendered as
    /// spatial rows, and maximumRows (96 by default) is passed as the row limit.
    /// </summary>
    internal static CloudSemanticInput? LineItems(
        string text,
        DocumentTypeSchema documentType,
        bool evidenceComplete,
        int declaredPageCount,
        int maximumRows = 96,
        bool focusedRetry = false,
        int attempt = 1)
    {
        if (!CanRepresentPages(evidenceComplete, declaredPageCount)
            || !documentType.Fields.Any(field => field.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase)))
            return null;
        CloudSemanticInput input = new(
            Math.Max(1, declaredPageCount),
            evidenceComplete,
            CloudEvidenceRendering.SpatialRows,
            Pages(text, declaredPageCount, evidenceComplete),
            [ToCloudLineItemType(documentType)],
            new CloudSemanticFocus(
                focusedRetry
                    ? CloudSemanticReaderVariant.FocusedLineItems
                    : CloudSemanticReaderVariant.LineItems,
                attempt,
                documentType.Name,
                [documentType.Name],
                Array.Empty<string>(),
                documentType.Fields.First(field => field.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase)).Name,
                focusedRetry ? "validation-retry" : null,
                true,
                false,
                false,
                false,
                maximumRows));
        // A focused retry changes the variant, adds the "validation-retry" tag and switches the
        // operation to the retry operation.
        return CloudSafe(focusedRetry ? HeavySemanticOperation.RetryFocusedLineItems : HeavySemanticOperation.ExtractLineItems, input);
    }

    /// <summary>
    /// Asks only for row descriptions of a table whose row count is already known. exactRowCount
    /// must be 1–96, and evidence is always complete, so the 32-page limit applies.
    /// </summary>
    internal static CloudSemanticInput? LineItemDescriptions(
        string text,
        DocumentTypeSchema documentType,
        int exactRowCount,
        int declaredPageCount,
        int attempt = 1)
    {
        if (exactRowCount < 1 || exactRowCount > 96 || !CanRepresentPages(true, declaredPageCount)
            || !documentType.Fields.Any(field => field.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase)))
            return null;
        // The first line-items field is the table the descriptions belong to, the same choice
        // LineItems makes.
        FieldSchema table = documentType.Fields.First(field => field.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase));
        CloudSemanticInput input = new(
            Math.Max(1, declaredPageCount),
            true,
            CloudEvidenceRendering.SpatialRows,
            Pages(text, declaredPageCount, true),
            [ToCloudLineItemDescriptionType(documentType)],
            new CloudSemanticFocus(
                CloudSemanticReaderVariant.LineItemDescriptions,
                attempt,
                documentType.Name,
                [documentType.Name],
                Array.Empty<string>(),
                table.Name,
                null,
                true,
                false,
                false,
                false,
                exactRowCount));
        return CloudSafe(HeavySemanticOperation.ExtractLineItemDescriptions, input);
    }

    /// <summary>
    /// The row count comes from expectedRowIds.Count, so an empty list or more than 96 ids gives
    /// null. The base input is validated, then the input with the ids and the Granite indexed
    /// variant is validated again.
    /// </summary>
    internal static CloudSemanticInput? IndexedLineItemDescriptions(
        string text,
        DocumentTypeSchema documentType,
        IReadOnlyList<string> expectedRowIds,
        int declaredPageCount) =>
        LineItemDescriptions(text, documentType, expectedRowIds.Count, declaredPageCount) is { } input
            ? CloudSafe(
                HeavySemanticOperation.ExtractLineItemDescriptions,
                input with
                {
                    Focus = input.Focus with
                    {
                        ReaderVariant = CloudSemanticReaderVariant.GraniteIndexedLineItemDescriptions,
                        ExpectedRowIds = expectedRowIds.ToArray()
                    }
                })
            : null;

    /// <summary>
    /// Copies the input with only the focus attempt number changed; nothing is revalidated.
    /// </summary>
    internal static CloudSemanticInput WithAttempt(CloudSemanticInput input, int attempt) =>
        input with { Focus = input.Focus with { Attempt = attempt } };

    /// <summary>
    /// Converts every field of the schema in order; GraniteScalars relies on this order.
    /// </summary>
    internal static CloudDocumentType ToCloudType(DocumentTypeSchema type) =>
        new(type.Name, type.Description, type.Fields.Select(ToCloudField).ToList());

    /// <summary>
    /// Keeps only line-items fields, so the type has no scalars.
    /// </summary>
    private static CloudDocumentType ToCloudLineItemType(DocumentTypeSchema type) =>
        new(type.Name, type.Description, type.Fields
            .Where(field => field.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase))
            .Select(ToCloudField)
            .ToList());

    /// <summary>
    /// Same as the line-item type, but each table field's four default columns are replaced by a
    /// single Description text column.
    /// </summary>
    private static CloudDocumentType ToCloudLineItemDescriptionType(DocumentTypeSchema type)
    {
        CloudDocumentType lineItems = ToCloudLineItemType(type);
        return lineItems with
        {
            Fields = lineItems.Fields
                .Select(field => field with
                {
                    TableColumns = new[]
                    {
                        new CloudTableColumn("Description", "text")
                    }
                })
                .ToList()
        };
    }

    /// <summary>
    /// Line-items fields are never marked Multiple, and they get four fixed columns: Description,
    /// Quantity, Unit Price and Amount. Other fields get no columns and keep their own Multiple
    /// setting.
    /// </summary>
    private static CloudField ToCloudField(FieldSchema field) =>
        new(
            field.Name,
            NormalizeKind(field.Kind),
            field.Required,
            field.ReadText,
            field.ReadBarcode,
            !field.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase) && field.Multiple,
            field.Description,
            field.ReadingInstruction,
            field.BarcodeSymbology,
            field.BarcodeValuePrefix,
            field.ValuePattern,
            field.FormatExample,
            field.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase)
                ? new[]
                {
                    new CloudTableColumn("Description", "text"),
                    new CloudTableColumn("Quantity", "decimal"),
                    new CloudTableColumn("Unit Price", "currency"),
                    new CloudTableColumn("Amount", "currency")
                }
                : Array.Empty<CloudTableColumn>());

    /// <summary>
    /// Trims and lower-cases the kind, then maps two aliases: " Money " becomes "currency",
    /// "String" becomes "text", and "Date" becomes "date".
    /// </summary>
    private static string NormalizeKind(string value) => value.Trim().ToLowerInvariant() switch
    {
        "string" => "text",
        "money" => "currency",
        var kind => kind
    };

    /// <summary>
    /// The count is clamped to at least 1, capped at 10,000, and capped at 32 when evidence is
    /// complete. For example, 0 counts as 1 and passes, 40 pages pass with incomplete evidence, and
    /// 40 pages fail with complete evidence. These caps match the first two bounds used in
    /// CloudSafe.
    /// </summary>
    private static bool CanRepresentPages(bool evidenceComplete, int declaredPageCount)
    {
        int pages = Math.Max(1, declaredPageCount);
        return pages <= 10_000 && (!evidenceComplete || pages <= 32);
    }

    /// <summary>
    /// With complete evidence there is one page per declared page, but only page 1 carries the
    /// text; for 3 pages this gives page 1 with the text and pages 2–3 empty. Incomplete evidence
    /// gives page 1 alone.
    /// </summary>
    private static IReadOnlyList<CloudEvidencePage> Pages(string text, int declaredPageCount, bool evidenceComplete)
    {
        int pages = Math.Max(1, declaredPageCount);
        int retained = evidenceComplete ? pages : 1;
        return Enumerable.Range(1, retained)
            .Select(number => new CloudEvidencePage(
                number,
                number == 1 ? text : string.Empty,
                Array.Empty<CloudEvidenceLine>()))
            .ToList();
    }

    /// <summary>
    /// Runs the validator on a plan request with fixed bounds and the local identity digest. It
    /// returns the same input on success and null on CloudProtocolException; any other exception
    /// propagates.
    /// </summary>
    private static CloudSemanticInput? CloudSafe(HeavySemanticOperation operation, CloudSemanticInput input)
    {
        try
        {
            ProtocolValidation.Validate(
                PlanRequest(operation, input),
                new CloudSemanticProtocolBounds(32, 750_000, 10_000, 128_000),
                CloudReaderIdentityDigest.Compute(LocalPlanIdentity));
            return input;
        }
        catch (CloudProtocolException)
        {
            return null;
        }
    }

    /// <summary>
    /// Wraps an input in a version-1 request with fixed ids and hash fields and the local identity
    /// digest. Build overrides that digest for Granite plans.
    /// </summary>
    private static CloudSemanticRequest PlanRequest(
        HeavySemanticOperation operation,
        CloudSemanticInput input)
    {
        string identityDigest = CloudReaderIdentityDigest.Compute(LocalPlanIdentity);
        return new(
            1,
            "00000000-0000-4000-8000-000000000000",
            "00000000-0000-4000-8000-000000000001",
            ToCloudOperation(operation),
            new string('0', 64),
            new string('0', 64),
            identityDigest,
            input);
    }

    /// <summary>
    /// Lower-case hex SHA-256 of the UTF-8 bytes, always 64 characters.
    /// </summary>
    private static string Digest(string value) =>
        Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
}
