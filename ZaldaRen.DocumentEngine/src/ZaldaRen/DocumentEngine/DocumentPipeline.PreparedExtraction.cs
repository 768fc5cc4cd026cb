using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Runs a processed document through the three values a reading owes: what kind of document
/// it is, what each configured field holds, and what each table line holds. Every answer the
/// reader gives travels with the evidence behind it, so the operator can be shown where a
/// value came from rather than being handed it.
/// </summary>
internal sealed partial class DocumentPipeline : IDisposable
{
    /// <summary>
    /// Reads prepared pages with the Faster readers. A single offered type is used as given;
    /// among several, the document is classified first and read under the type it was given.
    /// </summary>
    private async Task<SemanticExtractionResult> ReadFasterPreparedAsync(
        IReadOnlyList<PageResult> pages,
        IReadOnlyList<DocumentTypeSchema> schemas,
        SemanticWorkContext context,
        CancellationToken cancellationToken,
        bool scalarsFullyMapped = false,
        IReadOnlyList<SemanticLineItem> mappedRows = null,
        bool typeMayBeUnknown = false,
        bool classifyOneType = false)
    {
        // A lone type is taken as given unless the caller asked to classify it and allowed an
        // unknown answer; only then does even a single type go through classification, so a
        // document that is none of them can be reported as such.
        DocumentTypeSchema selected = schemas.Count == 1 && !(classifyOneType && typeMayBeUnknown)
            ? schemas[0] : null;
        SemanticValue type;
        if (selected is null)
        {
            if (context.Origin == SemanticExecutionOrigin.Benchmark)
                EngineLog.Write($"Performance CPU reading: classifying among {schemas.Count} document types.");
            var classification = await ClassifyPreparedDocumentAsync(
                pages, [.. schemas.Select(schema => schema with { Fields = [] })],
                cancellationToken, context, typeMayBeUnknown);
            type = classification.Extraction.DocumentType;
            // The classifier's answer is matched to a schema by name, ignoring case; a name no
            // schema carries leaves selected null.
            selected = schemas.FirstOrDefault(schema =>
                schema.Name.Equals(type.Value, StringComparison.OrdinalIgnoreCase));
            // An unknown type is a legitimate answer here: the classification is returned with no
            // fields and no rows instead of reading fields against a type the document is not.
            if (selected is null && typeMayBeUnknown)
            {
                return classification with
                {
                    Extraction = classification.Extraction with
                    {
                        Fields = [],
                        LineItems = [],
                    },
                };
            }
            // Without permission for an unknown type there is nothing to read the configured
            // fields against, so the reading stops.
            if (selected is null) throw new InvalidOperationException(
                "Choose a document type before Faster extraction can read its configured fields.");
        }
        else
        {
            // A type taken without classification carries the doubted confidence and says it was
            // not confirmed, so it is never shown as operator-verified.
            type = new(selected.Name, DoubtedValueConfidence,
                "Configured document type; not operator confirmed");
        }
        if (context.Origin == SemanticExecutionOrigin.Benchmark)
            EngineLog.Write($"Performance CPU reading: starting field and table readers.");
        // This job's layout reader model, or null when none was ordered or the job has no id.
        // The reader asks below capture this job's model on the way in.
        LayoutQaModel layoutModel = LayoutFieldReader.IsEnabled && !string.IsNullOrEmpty(context.JobId)
            ? LayoutReaderModelFor?.Invoke(context.JobId, selected.Name)
            : null;
        var mappedColumns = FastTableMapper.DesignedColumns.For(selected);
        Func<IReadOnlyList<PageResult>, CancellationToken, Task<FastTableProposal>> tableRead =
            (input, token) => _tables.ProposeFullTableAsync(input, token, mappedColumns);
        Func<LayoutQaRequest, CancellationToken, Task<LayoutQaResult>> layoutRead =
            LayoutFieldReader.IsEnabled
                ? (request, token) => LayoutFieldReaders.ReadAsync(request with { Model = layoutModel }, token)
                : null;
        // Within the reader processor's own worker, coincident work in this job is read
        // once through the reading memo. Remote readers keep the plain calls.
        if (ReaderOnProcessor && FasterReadingMemo.Enabled)
        {
            tableRead = FasterReadingMemo.TableReads(tableRead, mappedColumns);
            if (layoutRead is not null)
            {
                var memo = FasterReadingMemo.Layouts(
                    (request, token) => LayoutFieldReaders.ReadAsync(request, token));
                // The memo wraps a reader without the model; the job's model is set on each
                // request before the memo sees it, so every job's reads still use that job's
                // fine-tune.
                layoutRead = (request, token) => memo(request with { Model = layoutModel }, token);
            }
        }
        var reader = new FastExtractionReader(
            (text, fields, token) => FastScalar.ExtractAsync(text, fields, token),
            tableRead, layoutRead,
            token => FastScalar.ProbeAsync(token));
        // Table rows come from the designed table reader.
        var result = await reader.ExtractAsync(pages, selected,
            type with { Value = selected.Name },
            scalarsFullyMapped: scalarsFullyMapped, mappedRows: mappedRows,
            cancellationToken: cancellationToken);
        if (layoutModel is not null)
            EngineLog.Write($"Faster extraction read with this job's layout reader fine-tune.");

        EngineLog.Write($"Faster extraction: {pages.Count} page(s); layout reader supplied " +
                        $"{result.LayoutValues} value(s); GLiNER asked for {result.GlinerAsked} " +
                        $"field(s), supplied {result.GlinerValues}; table reader called " +
                        $"{result.TableEvidence is not null}.");
        // The same counts land in the live output, without opening the log file.
        Console.Error.WriteLine(
            $"@@READERS@@ layout={result.LayoutValues} " +
            $"glinerAsked={result.GlinerAsked} glinerSupplied={result.GlinerValues} " +
            $"table={(result.TableEvidence is not null ? 1 : 0)} " +
            $"layoutMissing={(result.LayoutUnavailable is not null ? 1 : 0)}");
        // FasterReadingMemo shares work here too: two jobs recovering the same plan
        // (same page artifacts) ask once and each records the answer.
        var completed = await TryFocusedRecoveryAsync(
            pages, selected, result,
            async (plan, token) => await FasterReadingMemo.OcrAsync(
                ReaderOnProcessor && FasterReadingMemo.Enabled, "focused-table",
                plan.Window.Page.PreviewPath, plan.Window.OcrRegion,
                () => PageReaderCalls.RecognizeFocusedRegionCandidatesAsync(
                    _ocr, plan.Window.Page.PreviewPath, plan.Window.OcrRegion, token)) ?? [],
            _focusedRecoveryAdmission, cancellationToken);

        // VLM table overlay: the completed reading is escalated to the table VLM when it is
        // enabled; otherwise the completed reading stands.
        if (TableVlmEscalation.IsEnabled)
        {
            return await TableVlmEscalation.EscalateAsync(
                pages, selected, completed, result.TableEvidence,
                (png, token) => _tableVlm.Value.ReadAsync(png, token),
                cancellationToken);
        }

        return completed;
    }

    /// <summary>Reads prepared pages against the configured document types: through the
    /// Faster readers when that is the chosen preference, otherwise through the semantic
    /// reader with the pages' scalar and table evidence.</summary>
    public async Task<SemanticExtractionResult> ExtractPreparedDocumentAsync(
        IReadOnlyList<PageResult> pages,
        IReadOnlyList<DocumentTypeSchema> documentTypes,
        CancellationToken cancellationToken,
        SemanticWorkContext semanticContext = null)
    {
        // The context is resolved before the checks, so the preference tested below is the
        // resolved one, not the caller's raw value.
        semanticContext = ResolveForOneRead(semanticContext);
        if (pages.Count == 0)
            throw new InvalidDataException("At least one prepared page is required.");
        if (documentTypes.Count == 0)
            throw new InvalidDataException("At least one configured document type is required.");
        // Only the Faster path allows an unknown type; the semantic path below always reads
        // against the configured types.
        if (semanticContext?.ExtractionPreference == "faster")
            return await ReadFasterPreparedAsync(pages, documentTypes, semanticContext,
                cancellationToken, typeMayBeUnknown: true);

        var evidence = await BuildScalarEvidenceAsync(
            pages, documentTypes, _semantic, cancellationToken);
        var tableEvidence = await BuildTableEvidenceAsync(
            pages, documentTypes, _semantic, cancellationToken);
        var context = (semanticContext ?? SemanticWorkContext.UnspecifiedLocalOnly).ForDocument(pages);
        return await _semantic.ExtractAsync(
            pages.Select(page => page.PreviewPath).ToList(),
            documentTypes, evidence.Text, cancellationToken, evidence.IsComplete,
            documentTypes.Count == 1, false, tableEvidence.Text, false, null,
            evidence.Regions, tableEvidence.Regions, tableEvidence.IsComplete, context,
            [.. pages.Select(page => EnhancedOcrEvidence.ReadingContext(page, null))]);
    }

    /// <summary>Table repair's reading: the champion schema read blind of barcodes, with the
    /// pages carrying any line-item recovery evidence, and the supplemental table analysis
    /// run only when the preparation would need it and supplements are available.</summary>
    internal Task<TableRepairExperiment.Reading> ReadTableRepairEvidenceAsync(
        DocumentStore store,
        string jobId,
        IReadOnlyList<PageResult> originals,
        DocumentTypeSchema champion,
        LookupPlan lookups,
        Func<IReadOnlyList<PageResult>, LayoutLineItemDescriptionMapper.DescriptionMap> resolveDescriptionMap,
        CancellationToken token)
    {
        return BarcodeBlindReader.ReadWithEvidenceAsync(this, store, jobId, originals, champion,
            async (raw, frozen, cancellation) =>
    {
        // Recovery evidence is laid onto the pages first; the description map, the supplement
        // decision and the supplement itself all work from these adjusted pages.
        var pages = ApplyLineItemRecoveryEvidence(raw.Pages, raw.Answer.LineItemRecovery);
        var descriptionMap = resolveDescriptionMap(pages);
        bool needsSupplement = TableRepairSupplementNeeds(pages, frozen, raw.Answer, lookups, descriptionMap);
        SupplementalTableResult supplement = null;
        // The supplemental table analysis is costly, so it runs only when preparation would need
        // it, supplements are available, and the reading's provider allows legacy supplements.
        if (needsSupplement && SupplementalAvailable && FastExtractionReader.AllowsLegacySupplements(raw.Answer.Engine.Provider))
            supplement = await _tables.AnalyzeTableAsync(pages, cancellation);
        return new TableRepairExperiment.Reading(raw with { Pages = pages }, lookups, supplement, descriptionMap);
    }, token);
    }

    // Would the preparation of this reading need a supplemental table? Decided by trying it
    // under every combination of the line-item field's column shift and quantity repair
    // flags; any combination that needs one counts. False whenever the reading's provider
    // allows no legacy supplements.
    internal static bool TableRepairSupplementNeeds(
        IReadOnlyList<PageResult> pages,
        DocumentTypeSchema champion,
        SemanticExtractionResult raw,
        LookupPlan lookups = null,
        LayoutLineItemDescriptionMapper.DescriptionMap descriptionMap = null)
    {
        // Checked first so a provider that allows no legacy supplements skips all four trial
        // preparations.
        if (!FastExtractionReader.AllowsLegacySupplements(raw.Engine.Provider)) return false;
        bool needs = false;
        // Four preparations are tried (shift off/on by quantity repair off/on); needs is OR-ed, so
        // one combination wanting a supplement is enough.
        foreach (bool shift in (bool[])[false, true])
        {
            foreach (bool quantity in (bool[])[false, true])
            {
                var adjusted = champion with
                {
                    Fields = [.. champion.Fields.Select(field => field.Kind.Equals(
                        "line-items", StringComparison.OrdinalIgnoreCase)
                        ? field with { ShiftLineItemColumns = shift, RepairUnbalancedQuantity = quantity }
                        : field)],
                };
                var prepared = BuildSchemaExtraction(
                    pages, adjusted, raw, lookups: lookups, layoutLineItemDescriptionMap: descriptionMap);
                needs |= SupplementalTableNeeded(adjusted, prepared);
            }
        }
        return needs;
    }

    /// <summary>The table evidence as the reader saw it: marked as read page by page when the
    /// reading was Faster or the semantic reader reads table pages one by one, and left as it
    /// is otherwise.</summary>
    private ExtractionEvidence ReadAsTheReaderSawIt(ExtractionEvidence tableEvidence, bool faster)
    {
        // Faster readings are always treated as read page by page; semantic readings only when
        // that reader works page by page.
        if (!faster && !_semantic.ReadsTablePagesOneByOne) return tableEvidence;
        return tableEvidence.AsReadPageByPage();
    }

    /// <summary>Reads a document that has already been processed. The fields and line items
    /// are rewritten in place, so the pages and anything the operator has entered survive;
    /// only this document is touched, the rest of the job keeps running.</summary>
    public async Task<DocumentResult> ReextractPreparedDocumentAsync(
        DocumentResult original,
        DocumentTypeSchema schema,
        CancellationToken cancellationToken,
        bool verifyType = true,
        double? typeConfidence = null,
        bool preserveExistingLineItems = true,
        LookupPlan lookups = null,
        SemanticWorkContext semanticContext = null,
        AdoptedRoutes adoptedRoutes = null)
    {
        semanticContext = ResolveForOneRead(semanticContext);
        if (semanticContext is not null) LogReaderChoice(semanticContext, "re-read", original.Pages.Count);
        if (original.Pages.Count == 0)
            throw new InvalidDataException("The document has no prepared pages.");
        // A document whose table was deferred during setup has no saved rows worth keeping, so
        // line-item preservation is turned off for it whatever the caller asked.
        preserveExistingLineItems &= !IsSetupTableDeferredReason(original.NotReadReason);
        bool faster = semanticContext?.ExtractionPreference == "faster";

        // The adopted routes decide which schema the reader reads this document under;
        // without an adopted reader schema the filed schema is read.
        var adopted = AdoptedRouteStep.ForReread(
            adoptedRoutes, schema, original,
            faster, DocumentFacts.ZoneHere(CompanyTimeZone));
        // The reader may read under an adopted schema, but the document is still filed under the
        // schema passed in.
        var readerSchema = adopted?.ReaderSchema ?? schema;
        var (barcodeMarkedPageNumbers, evidenceScope) = WithPageEvidence(
            original.Pages, [readerSchema], adoptedRoutes?.Rules,
            semanticContext ?? SemanticWorkContext.UnspecifiedLocalOnly);
        var evidence = await BuildScalarEvidenceAsync(
            original.Pages, [readerSchema], _semantic, cancellationToken,
            evidencePages: barcodeMarkedPageNumbers);
        var tableEvidence = await BuildTableEvidenceAsync(
            original.Pages, [readerSchema], _semantic, cancellationToken);
        var context = evidenceScope.ForDocument(original.Pages);
        SemanticExtractionResult semantic;
        if (faster)
        {
            semantic = await ReadFasterAsync();
        }
        else
        {
            try { semantic = await ReadProcessorAsync(); }
            catch (Exception error) when (ProcessorModelTimedOut(error, cancellationToken))
            {
                // Set before the fallback so table evidence below is marked as read page by page,
                // matching the reader that actually answered.
                faster = true;
                semantic = await ReadWithFastReadersAfterTimeoutAsync(original.Pages.Count, error, ReadFasterAsync);
            }
        }
        // Off-task line-item recovery runs only when saved rows will not be kept and the rows did
        // not come from Faster extraction.
        if (!preserveExistingLineItems
            && semantic.Engine.Provider != "ZaldaRen faster extraction")
        {
            semantic = await RecoverGrosslyOffTaskLineItemsAsync(
                original.Pages, [readerSchema], semantic, cancellationToken,
                context);
        }
        return BuildReextractedDocument(
            original, schema, semantic, verifyType, typeConfidence,
            preserveExistingLineItems, lookups, evidence,
            ReadAsTheReaderSawIt(tableEvidence, faster), adopted);

        Task<SemanticExtractionResult> ReadFasterAsync() =>
            ReadFasterPreparedAsync(original.Pages, [readerSchema],
                context, cancellationToken);
        Task<SemanticExtractionResult> ReadProcessorAsync() =>
            _semantic.ExtractAsync(
                original.Pages.Select(page => page.PreviewPath).ToList(),
                [readerSchema], evidence.Text, cancellationToken, evidence.IsComplete,
                true, false, tableEvidence.Text, false, null,
                evidence.Regions, tableEvidence.Regions, tableEvidence.IsComplete, context,
                [.. original.Pages.Select(page => EnhancedOcrEvidence.ReadingContext(page, null))]);
    }

    /// <summary>
    /// The adopted reading's fields after delivery has laid the learned lookups and intake
    /// rule answers over them, in the schema's authored field order.
    /// </summary>
    private static List<FieldResult> AdoptedFieldsChecked(
        IReadOnlyList<FieldResult> fields,
        DocumentTypeSchema schema,
        IReadOnlyList<PageResult> pages,
        IReadOnlyList<FieldResult> adoptedFields,
        string documentId,
        IntakeRules rules = null,
        LookupPlan lookups = null)
    {
        var recorded = ListDelivery.Deliver(lookups, schema.Id, schema.Name, fields,
            IntakeRuleStep.PourReaderAnswers(
                IntakeRuleStep.ReviewFailedChecks(fields, schema, pages), rules, schema.Name, pages),
            pages, rules?.OwnNames?.Agreement);

        // Fields follow the schema's authored order; a field the schema does not name
        // goes ahead of them.
        if (adoptedFields is null)
            return [.. recorded];
        // Duplicate field names keep their first position, ignoring case, so the dictionary build
        // cannot fail on a repeated name.
        var authoredOrder = schema.Fields
            .Select((field, position) => (field.Name, position))
            .GroupBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First().position, StringComparer.OrdinalIgnoreCase);
        // Unnamed fields get -1 and sort ahead of all authored ones; OrderBy is stable, so they
        // keep their delivered order among themselves.
        return [.. recorded.OrderBy(field => authoredOrder.TryGetValue(
                field.Name, out int position) ? position : -1)
            .Select(field => RebindLearnedScalarRouteUse(field, documentId))];
    }

    /// <summary>Applies a processed re-read to a document's stored result, without disturbing
    /// the pages or anything the operator has entered. The pipeline never learns about stored
    /// values or operator verification state; that belongs here, where the result is saved.</summary>
    internal static DocumentResult BuildReextractedDocument(
        DocumentResult original,
        DocumentTypeSchema schema,
        SemanticExtractionResult semantic,
        bool verifyType = true,
        double? typeConfidence = null,
        bool preserveExistingLineItems = true,
        LookupPlan lookups = null,
        ExtractionEvidence scalarEvidence = null,
        ExtractionEvidence tableEvidence = null,
        AdoptedRouteStep.Answers adopted = null)
    {
        var pages = ApplyLineItemRecoveryEvidence(original.Pages, semantic.LineItemRecovery);
        // Pages may change once recovery evidence is applied; the remapper carries evidence
        // indexes from the old pages to the new ones for everything kept from the original.
        var remap = EvidenceIndexRemapper.Between(original.Pages, pages);

        // The operator's corrections win over whatever the reader thinks.
        var fields = original.Fields
            .Where(field => field.Verified && !field.Name.Equals(
                "Document type", StringComparison.OrdinalIgnoreCase))
            .Select(remap.Remap)
            .ToList();

        // The reader's values for an adoption resolve on the adopted reader schema, with the
        // adopted fields' evidence remapped onto the current pages.
        var readerSchema = adopted?.ReaderSchema ?? schema;
        // Adopted fields are remapped only when there is at least one; otherwise null tells later
        // steps there is nothing to lay over.
        var filledFields = (adopted is not { Fields: { Count: > 0 } adoptedFields })
            ? null
            : RemapFieldEvidence(original.Pages, pages, adopted.Fields);
        var schemaExtraction = BuildSchemaExtraction(
            pages, readerSchema, semantic, schema.Name, lookups, fields, adopted?.UnreducedSchema, filledFields);
        bool taskHasTable = schema.Fields.FirstOrDefault(field => field.Kind.Equals(
            "line-items", StringComparison.OrdinalIgnoreCase)) is not null;
        // Coverage honesty needs both kinds of evidence; if either is missing the extraction is
        // left unadjusted.
        if (scalarEvidence is not null && tableEvidence is not null)
        {
            schemaExtraction = ApplyCoverageHonesty(
                schemaExtraction, scalarEvidence, tableEvidence, readerSchema, taskHasTable);
        }
        if (adopted is not null)
            schemaExtraction = schemaExtraction with
            {
                Fields = AdoptedFieldsChecked(
                    schemaExtraction.Fields, schema, pages, filledFields, original.Id, adopted.Rules, lookups),
            };
        var extractionFields = FieldReaderProvenance.Bind(schemaExtraction.Fields, readerSchema, pages,
            semantic.CompletedReaderIdentity).ToList();
        // An unverified type is forced to the filed schema name, unverified and needing review,
        // with the given or earlier confidence.
        if (!verifyType)
        {
            extractionFields = [.. extractionFields.Select(field => field.Name.Equals(
                "Document type", StringComparison.OrdinalIgnoreCase)
                ? field with { Value = schema.Name, Verified = false, NeedsReview = true,
                    Confidence = typeConfidence ?? original.DocumentTypeConfidence,
                    Source = "Local document evidence" }
                : field)];
        }

        // Tables: re-read only documents of a type expected to have one. A re-read that
        // preserves line items keeps those already saved; otherwise the reading's rows stand.
        var hasTable = taskHasTable;
        // A type without a line-items field always gets no rows; saved rows are kept only when
        // preserving and at least one exists, so an empty saved table takes the reading's rows.
        var lineItems = !hasTable ? (IReadOnlyList<LineItemRow>)[]
            : preserveExistingLineItems && original.LineItems.Count > 0
                ? original.LineItems.Select(remap.Remap).ToList()
                : schemaExtraction.LineItems;

        // The arithmetic finding is dropped and recomputed for the rows actually kept, so a stale
        // finding cannot outlive preserved or replaced rows.
        var findings = schemaExtraction.Findings
            .Where(finding => !finding.Code.Equals("line_item_arithmetic", StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (lineItems.Any(row => row.Quantity is not null && row.UnitPrice is not null
            && row.Amount is not null && !row.ArithmeticValidated))
        {
            findings.Add(new("line_item_arithmetic", "warning",
                "One or more line-item amounts do not equal quantity × unit price."));
        }

        var document = original with
        {
            DocumentType = schema.Name,
            DocumentTypeConfidence = typeConfidence ?? (verifyType ? 1.0 : original.DocumentTypeConfidence),
            DocumentTypeVerified = verifyType,
            // The document is filed under the schema it was re-read with; the earlier
            // routing details no longer apply.
            DocumentTypeId = schema.Id,
            DocumentTypeSchemaVersion = schema.SchemaVersion,
            DocumentTypeSource = null,
            ReaderTypeName = null,
            DocumentTypeExampleSupport = 0,
            DocumentTypeMatchingCues = null,
            DocumentTypeTrust = DocumentTypeTrustLevel.Unspecified,

            Pages = pages,
            Fields = extractionFields,
            LineItems = lineItems,
            ValidationFindings = findings,
            NotReadReason = DocumentNotReadReason(semantic.ModelUnreachable, pages),
            NotReadCause = NotReadCauseOf(semantic),

            NeedsReview = true,
        };
        return ReviewState.Settle(document, false, null);
    }
}
