using System.IO;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline : IDisposable
{
    // A reclassified document is no longer claimed as read by the model the configuration names.
    internal static DocumentResult UntypedReclassifiedDocument(DocumentResult original, string readerTypeName)
    {
        var reclassifiedWithoutAType = original with
        {
            DocumentType = "Unclassified document",
            DocumentTypeId = null,
            DocumentTypeSchemaVersion = 0,
            DocumentTypeConfidence = 0,
            DocumentTypeVerified = false,
            DocumentTypeSource = null,
            ReaderTypeName = readerTypeName,
            // The `??` keeps the very first prediction across repeated reclassifications; only a
            // document with no earlier original records its current type as the original.
            DocumentTypeOriginalPrediction = original.DocumentTypeOriginalPrediction ?? original.DocumentType,
            // Same rule as the prediction: the first recorded confidence wins over later ones.
            DocumentTypeOriginalConfidence = original.DocumentTypeOriginalConfidence ?? original.DocumentTypeConfidence,
            DocumentTypeExampleSupport = 0,
            DocumentTypeMatchingCues = null,
            DocumentTypeTrust = DocumentTypeTrustLevel.Unspecified,
            TypeShapeAgreement = null,
            // A field survives if it is the type field, was verified, holds a value, or came from
            // something other than a failed read; only blank, unverified failed-read fields are
            // dropped. The type field itself is reset to unclassified and left for review.
            Fields = original.Fields
                .Where(field => field.Name.Equals("Document type", StringComparison.OrdinalIgnoreCase)
                    || field.Verified
                    || !string.IsNullOrWhiteSpace(field.Value)
                    || !IsFailedReadSource(field.Source))
                .Select(field => field.Name.Equals("Document type", StringComparison.OrdinalIgnoreCase)
                    ? field with
                    {
                        Value = "Unclassified document",
                        Confidence = 0,
                        Verified = false,
                        NeedsReview = true,
                        Source = IsFailedReadSource(field.Source) ? "Local document evidence" : field.Source
                    }
                    : field)
                .ToList(),
            // Findings that only reported the failed read are dropped, since the read they describe no
            // longer stands for this document.
            ValidationFindings = original.ValidationFindings
                .Where(finding => !FailedReadFindingCodes.Contains(finding.Code))
                .ToList(),
            // Stored pages carry no read-failure reason.
            NotReadReason = DocumentNotReadReason(readerModelUnreachable: null, original.Pages),
            NotReadCause = null,
            NeedsReview = true,
        };
        return reclassifiedWithoutAType;
    }

    private static bool IsFailedReadSource(string source) => source is NotReadSource or FailedReadSource;

    public async Task<DocumentResult> ReclassifyPreparedDocumentAsync(DocumentResult original, IReadOnlyList<DocumentTypeSchema> schemas, CancellationToken cancellationToken, LookupPlan? lookups = null, SemanticWorkContext? semanticContext = null, bool typeMayBeUnknown = false, bool askTheOneType = false, AdoptedRoutes? adoptedRoutes = null)
    {
        if (original.Pages.Count == 0) throw new InvalidDataException("The document has no prepared pages.");
        if (schemas.Count == 0) throw new InvalidDataException("At least one configured document type is required.");
        // A document whose type may be unknown is asked once more after the read speaks.
        var oneTypeAsked = typeMayBeUnknown && askTheOneType && schemas.Count == 1;
        var classificationText = BuildClassificationText(original.Pages);
        IReadOnlyList<DocumentTypeSchema> schemasForAsk = schemas;
        var context = (semanticContext ?? SemanticWorkContext.UnspecifiedLocalOnly).ForDocument(original.Pages);
        var imagePaths = original.Pages.Select(page => page.PreviewPath).ToArray();
        // A configured type whose own reader title is printed on this very document belongs on it.
        // The type follows what is printed, before any model is asked anything.
        if (schemas.Count > 1 && MatchFirstPrintedConfiguredType(original.Pages, schemas) is { } printedType)
        {
            schemasForAsk = [printedType];
        }
        else if (schemas.Count > 1 && !_semantic.SchemaFitsOneAsk(schemas))
        {
            // A large configuration is narrowed by its own words, measured against the same amount
            // of the document the ask itself sends.
            schemasForAsk = await NarrowLargeSchemaAsync(schemas, async (candidates, ct) =>
                await _semantic.ClassifyAmongAsync(string.Join("\n\n", original.Pages.Select(page => page.Text)), candidates, ct, context, imagePaths) ?? "",
                cancellationToken);
        }
        // Narrowing can still leave more types than one ask holds. The large-schema identification
        // then picks one type or gives up, and giving up returns the untyped document.
        if (schemasForAsk.Count > 1 && !_semantic.SchemaFitsOneAsk(schemasForAsk))
        {
            var (classified, readerTypeName) = await IdentifyLargeSchemaAsync(schemasForAsk, cancellationToken);
            if (classified is null) return UntypedReclassifiedDocument(original, readerTypeName);
            schemasForAsk = [classified];
        }
        var faster = context.ExtractionPreference == "faster";
        // Definitions adopted for THIS document's type are asked in place of the stored ones.
        var adopted = schemasForAsk.Count == 1 && !oneTypeAsked
            ? AdoptedRouteStep.ForReread(adoptedRoutes, schemasForAsk[0], original, faster, DocumentFacts.ZoneHere(CompanyTimeZone))
            : null;
        IReadOnlyList<DocumentTypeSchema> readerSchemas = adopted is null ? schemasForAsk : [adopted.ReaderSchema];
        var (readPages, evidenceScope) = WithPageEvidence(original.Pages, readerSchemas, adoptedRoutes?.Rules, context);
        var scalarEvidence = await BuildScalarEvidenceAsync(original.Pages, readerSchemas, _semantic, cancellationToken, null, readPages);
        var tableEvidence = await BuildTableEvidenceAsync(original.Pages, readerSchemas, _semantic, cancellationToken);
        var semantic = await RunSemanticAsync(cancellationToken);
        // The second identification runs only when the model actually answered (`ModelUnreachable`
        // is null) and its answer names none of the asked types. An unreachable model never
        // triggers a second ask.
        if (typeMayBeUnknown && (schemasForAsk.Count > 1 || oneTypeAsked) && semantic.ModelUnreachable is null && !schemasForAsk.Any(document => readTargetsType(semantic.Extraction, document)))
        {
            // The read names none of the types asked, and the type is identified once more.
            var second = await IdentifyLargeSchemaAsync(schemasForAsk, cancellationToken);
            if (second.ReaderDocumentType is null) return UntypedReclassifiedDocument(original, second.ReaderTypeName);
            schemasForAsk = [second.ReaderDocumentType];
            // Once a single type is identified, the one-type ask is settled, so adopted
            // definitions apply to the read that follows.
            oneTypeAsked = false;
            adopted = AdoptedRouteStep.ForReread(adoptedRoutes, second.ReaderDocumentType, original, faster, DocumentFacts.ZoneHere(CompanyTimeZone));
            readerSchemas = adopted is null ? schemasForAsk : [adopted.ReaderSchema];
            (readPages, evidenceScope) = WithPageEvidence(original.Pages, readerSchemas, adoptedRoutes?.Rules, context);
            // The custom definitions ride together with the read: evidence taken against the stored
            // definitions would let a readable body draw a reason a definition has since cleared.
            scalarEvidence = await BuildScalarEvidenceAsync(original.Pages, readerSchemas, _semantic, cancellationToken, null, readPages);
            tableEvidence = await BuildTableEvidenceAsync(original.Pages, readerSchemas, _semantic, cancellationToken);
            // Scalar evidence, table evidence and the semantic read are all redone together, so
            // nothing from the first pass mixes with the second.
            semantic = await RunSemanticAsync(cancellationToken);
        }

        return BuildReclassifiedDocument(original, schemas, semantic, lookups, scalarEvidence, ReadAsTheReaderSawIt(tableEvidence, faster), adopted);

        // The read under the types asked: the fast readers when chosen, else the document model,
        // and the fast readers after all when the model on the processor times out.
        async Task<SemanticExtractionResult> RunSemanticAsync(CancellationToken token)
        {
            if (faster)
                return await ReadFasterAsync(token);
            try
            {
                return await _semantic.ExtractAsync(
                    imagePaths, readerSchemas, scalarEvidence.Text, token, scalarEvidence.IsComplete,
                    documentTypeIsKnown: readerSchemas.Count == 1 && !oneTypeAsked,
                    forceConfiguredDocumentType: !typeMayBeUnknown,
                    tableEvidence.Text, false, null, scalarEvidence.Regions, tableEvidence.Regions, tableEvidence.IsComplete, evidenceScope,
                    [.. original.Pages.Select(page => EnhancedOcrEvidence.ReadingContext(page, null))]);
            }
            catch (Exception error) when (ProcessorModelTimedOut(error, token))
            {
                faster = true;
                return await ReadWithFastReadersAfterTimeoutAsync(original.Pages.Count, error, () => ReadFasterAsync(token));
            }
        }

        Task<SemanticExtractionResult> ReadFasterAsync(CancellationToken token) =>
            ReadFasterPreparedAsync(original.Pages, readerSchemas, evidenceScope, token, typeMayBeUnknown: typeMayBeUnknown, classifyOneType: oneTypeAsked);

        static bool readTargetsType(SemanticExtraction extraction, DocumentTypeSchema schema) =>
            schema.Name.Equals(extraction.DocumentType.Value, StringComparison.OrdinalIgnoreCase);

        // More types than one ask holds: the reader names the document's kind in its own words,
        // and the configured type of that name is the one read; none when no type carries it.
        async Task<(DocumentTypeSchema? ReaderDocumentType, string ReaderTypeName)> IdentifyLargeSchemaAsync(
            IReadOnlyList<DocumentTypeSchema> candidates, CancellationToken token)
        {
            var named = (await _semantic.ClassifyAsync(classificationText, token, context, imagePaths))?.Trim() ?? string.Empty;
            return (candidates.FirstOrDefault(schema => schema.Name.Equals(named, StringComparison.OrdinalIgnoreCase)), named);
        }
    }

    internal static DocumentResult BuildReclassifiedDocument(DocumentResult original, IReadOnlyList<DocumentTypeSchema> schemas, SemanticExtractionResult semantic, LookupPlan? lookups = null, ExtractionEvidence? scalarEvidence = null, ExtractionEvidence? tableEvidence = null, AdoptedRouteStep.Answers? adopted = null)
    {
        // The type is looked up in the full configured list, not the narrowed one. A name the read
        // returns that no configured type carries throws instead of producing a guess.
        var schema = schemas.FirstOrDefault(schema => schema.Name.Equals(semantic.Extraction.DocumentType.Value, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidDataException("The corrected document could not be matched to a configured type.");
        // The definitions that answered belong to THIS type; another type's extraction keeps its
        // own and never wears them.
        if (adopted is not null && !adopted.ReaderSchema.Name.Equals(schema.Name, StringComparison.OrdinalIgnoreCase))
        {
            // Adopted answers for a type other than the one read are discarded, so the stored
            // definitions are used instead.
            adopted = null;
        }
        var readSchema = adopted?.ReaderSchema ?? schema;
        // These pages are what the extraction saw; the remapping carries the verified fields to
        // where their text now reads.
        var reextractedPages = ApplyLineItemRecoveryEvidence(original.Pages, semantic.LineItemRecovery);
        var pageRemap = EvidenceIndexRemapper.Between(original.Pages, reextractedPages);
        var pageNumbers = reextractedPages.Select(page => page.Number).ToHashSet();
        // Verified values written to a surviving page remap to the matching reextracted page, so
        // what a person verified rides with the document.
        var verifiedFieldsForRecord = original.Fields
            .Where(field => field.Verified && !field.Name.Equals("Document type", StringComparison.OrdinalIgnoreCase) && pageNumbers.Contains(field.EvidencePageNumber))
            .Select(pageRemap.Remap)
            .ToList();
        var adoptedFieldEvidence = adopted?.Fields is { Count: > 0 } stepFields
            ? RemapFieldEvidence(original.Pages, reextractedPages, stepFields)
            : null;
        var extraction = BuildSchemaExtraction(
            reextractedPages,
            readSchema,
            semantic,
            schema.Name,
            lookups,
            verifiedFieldsForRecord,
            adopted?.UnreducedSchema,
            adoptedFieldEvidence);
        // Whether line items exist is decided by the configured type, not the adopted reader
        // schema.
        var typeHasLineItems = schema.Fields.Any(field => field.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase));
        // The coverage check needs both kinds of evidence; with either missing, the extraction
        // stands as read.
        if (scalarEvidence is not null && tableEvidence is not null)
        {
            extraction = ApplyCoverageHonesty(extraction, scalarEvidence, tableEvidence, readSchema, typeHasLineItems);
        }
        if (adopted is not null)
        {
            extraction = extraction with
            {
                Fields = AdoptedFieldsChecked(extraction.Fields, schema, reextractedPages, adoptedFieldEvidence, original.Id, adopted.Rules, lookups)
            };
        }
        var fields = FieldReaderProvenance
            .Bind(extraction.Fields, readSchema, reextractedPages, semantic.CompletedReaderIdentity)
            .ToList();
        // A type that defines no line items gets none; otherwise the rows the document already has
        // stand, remapped to the pages they were read from, or else the extraction's own rows.
        var lineItems = typeHasLineItems
            ? original.LineItems.Where(row => pageNumbers.Contains(row.PageNumber)).Select(pageRemap.Remap).ToList() is { Count: > 0 } remapped
                ? remapped
                : extraction.LineItems
            : Array.Empty<LineItemRow>();
        var findings = (extraction.Findings ?? [])
            .ToList();

        return original with
        {
            // Claims from the reading the new type came from are replaced by the ask: still
            // unverified, the question still the person's.
            DocumentType = schema.Name,
            DocumentTypeConfidence = semantic.Extraction.DocumentType.Confidence,
            DocumentTypeVerified = false,
            DocumentTypeId = schema.Id,
            DocumentTypeSchemaVersion = schema.SchemaVersion,
            // The trust record came from the type this read replaces; the new type evidences no
            // trust of its own. The original reading carries over.
            DocumentTypeSource = "boundary re-evaluation",
            DocumentTypeOriginalPrediction = original.DocumentTypeOriginalPrediction ?? original.DocumentType,
            DocumentTypeOriginalConfidence = original.DocumentTypeOriginalConfidence ?? original.DocumentTypeConfidence,
            DocumentTypeExampleSupport = 0,
            DocumentTypeMatchingCues = null,
            DocumentTypeTrust = DocumentTypeTrustLevel.Unspecified,
            TypeShapeAgreement = null,
            ReaderTypeName = null,
            Pages = reextractedPages,
            Fields = fields,
            LineItems = lineItems,
            ValidationFindings = findings,
            NotReadReason = DocumentNotReadReason(semantic.ModelUnreachable, reextractedPages),
            NotReadCause = NotReadCauseOf(semantic),
            NeedsReview = true
        };
    }

    // The verified rows survive, renamed to this type's field.
    private static List<FieldResult> RestoreVerifiedValues(List<FieldResult> fields, IReadOnlyList<FieldResult> verified)
    {
        // With nothing verified, the same list instance is returned unchanged.
        if (verified is null || verified.Count == 0) return fields;
        return fields.Select(field =>
        {
            // The first verified candidate that matches wins; later duplicates for the same field
            // are ignored.
            var kept = verified.FirstOrDefault(candidate => ReviewedFieldMatch.SameField(candidate, field));
            return kept is not null
                ? kept with { Name = field.Name, FieldId = field.FieldId, FieldKind = field.FieldKind }
                : field;
        }).ToList();
    }

    // Verified answers are MOVED to a different document type's same-meaning fields, never
    // discarded. Returns null when no answer has a place.
    internal static DocumentResult WithAnswersMovedTo(DocumentResult document, DocumentTypeSchema target, IReadOnlyList<DocumentTypeSchema> documentTypes)
    {
        var answered = document.Fields
            .Select((field, index) => (field, index))
            .Where(item => item.field.Verified && !item.field.Name.Equals("Document type", StringComparison.OrdinalIgnoreCase))
            .ToList();
        // No verified answers means nothing to move, so the document itself is returned, not null.
        // Null is reserved for answers that found no home.
        if (answered.Count == 0) return document;
        // The old type is matched by id when both the document and the type carry one, and
        // otherwise by case-insensitive name. An unmatched old type leaves the shapes to be taken
        // from the fields alone.
        var oldSchema = documentTypes.FirstOrDefault(type => !string.IsNullOrWhiteSpace(document.DocumentTypeId) && !string.IsNullOrWhiteSpace(type.Id)
            ? type.Id.Equals(document.DocumentTypeId, StringComparison.Ordinal)
            : type.Name.Equals(document.DocumentType, StringComparison.OrdinalIgnoreCase));
        var oldDefinitions = oldSchema is null ? null : ReviewedFieldMatch.ShapesOf(oldSchema.Fields);
        var targetShapes = ReviewedFieldMatch.ShapesOf(target.Fields);
        // The answer travels under the definition it was verified against, matched to its own slot on
        // the type the document was read as.
        var shapes = answered.Select(item => ReviewedFieldMatch.ShapeOf(item.field, oldDefinitions)).ToList();
        var rows = answered.Select((item, at) => (shape: shapes[at], value: item.field.Value)).ToList();
        // Homes are indexed in the same order as rows. A null result means at least one answer has
        // no slot on the target, and the whole move is refused.
        var homes = ReviewedFieldMatch.CrossTypeHomes(rows, targetShapes);
        if (homes is null) return null;
        // The array is a copy, so the source document's field list is left as it was; only
        // verified positions are overwritten.
        var fields = document.Fields.ToArray();
        for (var at = 0; at < answered.Count; at++)
        {
            fields[answered[at].index] = ReviewedFieldMatch.CarriedTo(answered[at].field, shapes[at].Kind, targetShapes[homes[at]]);
        }
        return document with { Fields = fields };
    }

    /// <summary>
    /// Applies what the operator confirmed before to a batch. A document whose type no person
    /// pinned takes the configured type its confirmed examples suggest (the job's type evidence
    /// first, then the examples' term profiles), unless a confident reading of a configured type
    /// holds against a suggestion that is not clearly more confident. The first
    /// <paramref name="reextractBudget"/> retyped documents are read again under their new type
    /// when <paramref name="reextractTypeChanges"/> asks it; the others are held for the new
    /// type's fields. The job's case route and own names are applied last.
    /// </summary>
    internal async Task<ProcessResult> ApplyConfirmedTypeExamplesAsync(
        ProcessResult batch,
        IReadOnlyList<DocumentTypeSchema> documentTypes,
        IReadOnlyList<DocumentTypeExample> examples,
        System.Text.Json.JsonSerializerOptions json,
        CancellationToken cancellationToken,
        LookupPlan? lookups,
        TypeProfileTuning tuning,
        bool reextractTypeChanges,
        SemanticWorkContext? semanticContext,
        int reextractBudget,
        AdoptedRoutes? adoptedRoutes,
        TypeEvidence? typeEvidence,
        CaseRoute? caseRoute,
        OwnNames? ownNames)
    {
        var documents = new List<DocumentResult>(batch.Documents.Count);
        foreach (var document in batch.Documents)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var suggestion = document.DocumentTypeVerified || !string.IsNullOrWhiteSpace(document.NotReadReason)
                ? null
                : typeEvidence?.Suggest(document, json) ?? DocumentTypeSuggestionEngine.Suggest(document, examples, json, tuning);
            var schema = suggestion is null ? null
                : documentTypes.FirstOrDefault(type => type.Name.Equals(suggestion.SuggestedType, StringComparison.OrdinalIgnoreCase));
            if (schema is null || schema.Name.Equals(document.DocumentType, StringComparison.OrdinalIgnoreCase)
                || HoldConfidentReaderTypeConflict(document, documentTypes, suggestion!.Confidence))
            {
                documents.Add(document);
                continue;
            }
            var held = HeldForTypeEvidenceRead(document, schema, suggestion, document.DocumentType, document.DocumentTypeConfidence);
            if (!reextractTypeChanges || reextractBudget <= 0)
            {
                documents.Add(held);
                continue;
            }
            reextractBudget--;
            var read = await ReextractPreparedDocumentAsync(document, schema, cancellationToken,
                verifyType: false, typeConfidence: suggestion.Confidence, preserveExistingLineItems: false,
                lookups: lookups, semanticContext: semanticContext, adoptedRoutes: adoptedRoutes);
            documents.Add(read with
            {
                DocumentTypeSource = held.DocumentTypeSource,
                DocumentTypeTrust = held.DocumentTypeTrust,
                DocumentTypeOriginalPrediction = held.DocumentTypeOriginalPrediction,
                DocumentTypeOriginalConfidence = held.DocumentTypeOriginalConfidence,
                DocumentTypeExampleSupport = held.DocumentTypeExampleSupport,
                DocumentTypeMatchingCues = held.DocumentTypeMatchingCues,
            });
        }
        return batch with { Documents = caseRoute is null ? documents : WithCaseRouteFields(documents, caseRoute, ownNames, lookups) };
    }

    // The routes are applied first, then the own names; a document they changed gets its
    // fields delivered again.
    internal static List<DocumentResult> WithCaseRouteFields(
        IReadOnlyList<DocumentResult> documents,
        CaseRoute? caseRoute,
        OwnNames? ownNames,
        LookupPlan? lookups)
    {
        var routed = documents.Select(caseRoute.WithFields).ToList();
        if (ownNames is not null)
        {
            routed = routed.Select(ownNames.Apply).ToList();
        }
        // A document that no route or own name changed is passed through as the same instance.
        // Only changed ones get their fields delivered again, with the pre-route fields as the
        // before state.
        return routed
            .Select((document, index) => ReferenceEquals(document, documents[index])
                ? document
                : document with { Fields = ListDelivery.Deliver(lookups, document.DocumentTypeId, document.DocumentType, documents[index].Fields, document.Fields, document.Pages, ownNames?.Agreement) })
            .ToList();
    }

    // The scan's view of a document the type-evidence read withheld: the type reads as a named
    // guess, and the document is held for the new type's fields.
    internal static DocumentResult HeldForTypeEvidenceRead(DocumentResult document, DocumentTypeSchema schema, DocumentTypeSuggestion suggestion, string originalType, double originalConfidence)
    {
        // Only an unverified type field is rewritten to the suggested type; a type a person
        // verified keeps its value.
        var blankedFields = document.Fields
            .Select(field => field.Name.Equals("Document type", StringComparison.OrdinalIgnoreCase) && !field.Verified
                ? field with { Value = schema.Name }
                : field)
            .ToList();
        var held = document with
        {
            DocumentType = schema.Name,
            DocumentTypeId = schema.Id,
            DocumentTypeSchemaVersion = schema.SchemaVersion,
            DocumentTypeConfidence = suggestion.Confidence,
            DocumentTypeVerified = false,
            DocumentTypeSource = "confirmed-examples",
            // The shape count counted cues of the former type; the new type earns its own from the
            // read this is waiting on.
            TypeShapeAgreement = null,
            DocumentTypeTrust = DocumentTypeTrustLevel.Provisional,
            DocumentTypeOriginalPrediction = originalType,
            DocumentTypeOriginalConfidence = originalConfidence,
            DocumentTypeExampleSupport = suggestion.SupportingExamples,
            DocumentTypeMatchingCues = suggestion.MatchingCues,
            NeedsReview = true,
            Fields = blankedFields
        };
        // The document is returned in its held form, waiting for the new type's fields.
        return DocumentStore.HoldForNewTypeFields(held, schema.Name);
    }

    // A confident reading of a configured type is not overruled by a suggestion that is not
    // clearly more confident, unless the type already came from confirmed examples.
    internal static bool HoldConfidentReaderTypeConflict(DocumentResult document, IReadOnlyList<DocumentTypeSchema> documentTypes, double suggestionConfidence)
        => document.DocumentTypeSource is not "confirmed-examples"
           && documentTypes.Any(type => type.Name.Equals(document.DocumentType, StringComparison.OrdinalIgnoreCase))
           && document.DocumentTypeConfidence >= 0.7
           && suggestionConfidence < document.DocumentTypeConfidence + 0.15;

    // A schema-free read's own type count describing the type prediction: no later source at
    // all, or a confirmed type that matches the original prediction.
    internal static bool ShapeCountDescribesType(DocumentResult document)
        => string.IsNullOrWhiteSpace(document.DocumentTypeSource)
           || document.DocumentTypeSource is "confirmed-examples" && string.Equals(document.DocumentTypeOriginalPrediction, document.DocumentType, StringComparison.OrdinalIgnoreCase);

    // The every-page-agrees gate: a name the type-defining pages do not all agree on is never held
    // from a schema-free read's own count.
    internal static bool HoldSameShapeTypeConflict(DocumentResult document, IEnumerable<string> configuredTypeNames)
    {
        if (ShapeCountDescribesType(document)
            && configuredTypeNames.Any(type => type.Equals(document.DocumentType, StringComparison.OrdinalIgnoreCase))
            && document.TypeShapeAgreement is { Peers: > 0 } agreement)
        {
            // Every peer page must agree; a single dissent releases the hold. Zero peers never
            // holds.
            return agreement.Agree == agreement.Peers;
        }
        return false;
    }

    // A type reading so low the projection of 0.5 alone could have chosen it: at that confidence the
    // value cannot be evidence of anything. Held unless the type was verified or trusted, or the
    // projection had a layout behind it.
    internal static bool HoldUncalibratedTypeConflict(DocumentResult document, IReadOnlyList<DocumentTypeSchema> documentTypes)
        => ProjectionMayRetype(document)
           && string.IsNullOrWhiteSpace(document.DocumentTypeSource)
           && document.DocumentTypeConfidence == 0.5
           && documentTypes.Any(type => type.Name.Equals(document.DocumentType, StringComparison.OrdinalIgnoreCase));

    // The one predicate consumers key the projection's ignorance on.
    internal static bool ProjectionMayRetype(DocumentResult document)
        => !document.DocumentTypeVerified
           && document.DocumentTypeTrust != DocumentTypeTrustLevel.AuthorizedLearned
           && !(document.DocumentTypeSource ?? "").StartsWith("layout", StringComparison.Ordinal);

    /// <summary>
    /// The result is null unless the recognised layout names this very type; a layout for another
    /// type yields no layout source.
    /// </summary>
    internal static string LayoutTypeSource(LayoutMatch? recognised, string documentTypeName)
        => recognised is { LayoutId: { } layout, DocumentType: { } documentType } && documentType.Equals(documentTypeName, StringComparison.OrdinalIgnoreCase)
            ? "layout " + layout
            : null;

    // A configured title printed on the document settles what the layout recognised before
    // it: only where the title matched nothing does the learned page stand in.
    internal static LayoutMatch RecogniseLayout(LayoutIndex layouts, IReadOnlyList<PageResult> pages, IReadOnlyList<DocumentTypeSchema> documentTypes, Func<PageResult, float[]>? inkOf = null)
    {
        // The first page alone decides, so pages must not be empty. A null index yields no match.
        var recognised = layouts?.Match(pages[0], inkOf);
        if (recognised?.DocumentType is not null && MatchFirstPrintedConfiguredType(pages, documentTypes) is { } printedType)
        {
            // The printed title replaces the learned layout's type only when the layout matched a
            // type at all.
            return layouts.HeardTitle(recognised, pages[0], printedType.Name);
        }
        return recognised;
    }

    private async Task<OcrPageResult?> ReadEnhancedEscalationAsync(string imagePath, CancellationToken cancellationToken)
    {
        return (await ReadEnhancedEvidenceEscalationAsync(imagePath, region: null, cancellationToken))?.ToPageResult();
    }

    private async Task<EnhancedOcrEvidence?> ReadEnhancedEvidenceEscalationAsync(string imagePath, OcrBox? region, CancellationToken cancellationToken)
    {
        // A host choice made at freeze time overrides all other checks, both ways.
        if (_hostEnhancedCloserReads is { } hostSelectedAtFreeze)
        {
            return hostSelectedAtFreeze ? await _sharedOcr.RecognizeEnhancedEvidenceAsync(imagePath, cancellationToken, region) : null;
        }

        // Without a host choice, nothing is read while enhanced OCR is unavailable or a finite OCR
        // group is already running.
        if (EnhancedOcrUnavailableReason is not null || _finiteOcrGroup is not null)
        {
            return null;
        }

        if (!EnhancedCardPresent())
        {
            return null;
        }

        // The closer read owns this scope under a per-request owner name.
        var owner = RequestScopedEnhancedEscalationOwner + Guid.NewGuid().ToString("N");
        try
        {
            try
            {
                // Capacity that cannot be taken is treated as "no closer read", not as an error.
                await PrepareFiniteOcrAsync(owner, true, true, true, cancellationToken);
            }
            catch (InvalidOperationException)
            {
                return null;
            }

            return await ReadEnhancedEvidenceUnderBorrowAsync(owner, imagePath, region, cancellationToken);
        }
        catch (OcrChildTrackingException exception) when (Volatile.Read(ref _finiteOcrGroup) != owner)
        {
            throw new PageNotReadException("Enhanced OCR could not start a worker it owns.", 1, exception);
        }
    }

    private bool EnhancedCardPresent()
    {
        if (_enhancedCardPresent is { } settled)
        {
            return settled;
        }

        // An outright miss is the settled answer and is captured.
        if (!ResourceBudget.EnhancedOcrCanUseCard)
        {
            // Only a definite absence is cached here.
            _enhancedCardPresent = false;
            return false;
        }

        var (present, sighting) = ResourceBudget.ProbeCardPresence();
        // A probe that reports a sighting is not cached, so the presence check runs again on the
        // next call.
        if (!sighting) _enhancedCardPresent = present;
        return present;
    }
}
