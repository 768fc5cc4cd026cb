using System.Diagnostics;
using System.IO;
namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline : IDisposable
{
    internal ProcessingModeResolver Mode => _mode ??= new(new ProcessingModeResolver.Inputs(
        () => _semantic.RequestedProvider,
        () => _semantic.UsesGpu,
        () => _semantic.IsAvailable,
        survey => WorkstationHealthCheck.ExtractionDevice(_semantic, survey, null!).Verdict,
        () => (_helpers?.EndpointsFor(HelperWorkKind.Extract) ?? Array.Empty<HelperEndpoint>())
            .Any(endpoint => endpoint.CeilingFor(HelperWorkKind.Extract) > 0),
        usesGpu => _helpers?.RecordOwnSemanticBackend(usesGpu),
        () => _sharedOcr.IsAvailable,
        () => EnhancedOcrUnavailableReason,
        null,
        () => ReaderOnProcessor,
        OwnsLocalReaders ? null : () => _hostEnhancedProfileWaves));

    // The enhanced profile needs the higher-accuracy preference, shared OCR, a provider other than
    // the CPU, and a usable card.
    internal static bool EnhancedProfileSupported(string preference, bool sharedOcrAvailable, Func<bool> anyUsableCard)
        => preference == "higher-accuracy"
           && sharedOcrAvailable
           && OcrContract.RequestedProvider != "cpu"
           && ResourceBudget.EnhancedOcrCanUseCard
           && anyUsableCard();

    // Within a claimed processing session, automatic reading starts with Selmetec Fast on the Processor.
    internal SemanticWorkContext ResolveProcessingMode(SemanticWorkContext? context, string? preparationOwner = null)
        => _finiteProcessingMode?.Apply(preparationOwner, context) is { } managed
            ? Mode.KeepAutomaticReadingFastOnProcessor(managed, surveyHardware: true)
            : Mode.Resolve(context);

    internal SemanticWorkContext KeepAutomaticReadingFastOnProcessor(SemanticWorkContext context, bool surveyHardware)
        => Mode.KeepAutomaticReadingFastOnProcessor(context, surveyHardware);

    // The mode for a one-document reading step.
    internal SemanticWorkContext? ResolveForOneRead(SemanticWorkContext? context)
        => context is { IsExplicit: true, ProcessingModeResolved: false } ? ResolveProcessingMode(context)
            : context is { ProcessingModeResolved: true } ? KeepAutomaticReadingFastOnProcessor(context, surveyHardware: false)
            : context;

    internal bool ProcessorModelTimedOut(Exception error, CancellationToken token)
        => ProcessorModelTimedOut(error, token, ReaderRunsOnProcessor);

    /// <summary>
    /// A timeout caused by the caller's own cancellation does not count, and neither does one from
    /// a reader that does not run on the processor.
    /// </summary>
    internal static bool ProcessorModelTimedOut(Exception error, CancellationToken token, bool readerRunsOnProcessor)
        => error is TimeoutException && !token.IsCancellationRequested && readerRunsOnProcessor;

    internal void LogReaderChoice(SemanticWorkContext? context, string step, int pages)
    {
        var (reader, reason) = Mode.ReaderChoice(context);
        EngineLog.Write($"Reader choice: {EngineLogTerm.Word(step)} of a {pages}-page document reads with the {EngineLogTerm.Word(reader)}, reason {EngineLogTerm.Word(reason)}.");
    }

    // Reader replicas start with a known run only when pages are read beside the readers.
    internal Task<int> StartReadersForKnownRunAsync(int documents, CancellationToken token)
        => PageReadingBesideReaders ? _semantic.StartReplicasForKnownRunAsync(documents, token) : Task.FromResult(0);

    internal async Task WarmCardLanesForKnownRunAsync(CancellationToken token)
    {
        var started = Stopwatch.StartNew();
        var warmed = await LayoutFieldReaders.WarmCardLanesAsync(token);
        // Nothing is logged when no lane warmed.
        if (warmed > 0) EngineLog.Write($"Selmetec Extract card lanes warmed for a known run: {warmed} in {started.ElapsedMilliseconds} ms.");
    }

    internal Task<int> StartReadersAfterOcrAsync(int documents, CancellationToken token)
        => _semantic.StartReplicasForKnownRunAsync(documents, token);

    internal async Task BeginProcessingOcrCapacityAsync(string owner, CancellationToken token, bool preferExclusive, IReadOnlyList<FiniteOcrCapture> captures, SemanticWorkContext context, bool oneDocument = false)
    {
        // A context asking for the enhanced profile is downgraded before borrowing when an
        // unavailability reason is already known.
        var enhanced = context.OcrProfile == "enhanced"
                       && EnhancedOcrUnavailableReason is null;
        try
        {
            // Enhanced reading always asks for exclusive use, whatever the caller preferred.
            await PrepareFiniteOcrAsync(owner, enhanced, enhanced || preferExclusive, oneDocument, token);
        }
        catch (Exception error) when (enhanced && _finiteOcrGroup is null && ProcessingModePreference.CanFallBack(error))
        {
            EngineLog.Write($"Processing mode: enhanced reading unavailable; using standard reading ({EngineLogTerm.Kind(error)}).");
            FallbackRegister.Take("enhanced-ocr-standard", "enhanced-ocr", error);
            await PrepareFiniteOcrAsync(owner, false, false, false, token);
        }
        // This is recorded after the borrow succeeds, so it reflects whether enhanced OCR was
        // actually granted rather than what the context asked for.
        _finiteProcessingMode = new(owner, context.ExtractionPreference, _finiteEnhancedOcr ? "enhanced" : "standard", context.ExtractionPreferenceAutomatic);
    }

    /// <summary>
    /// Only an owner starting with the escalation prefix is an escalation owner; a null owner
    /// counts as direct.
    /// </summary>
    private static string RequestScopedOwnerKind(string? owner)
        => owner?.StartsWith(RequestScopedEnhancedEscalationOwner, StringComparison.Ordinal) == true
            ? "enhanced-escalation"
            : "enhanced-direct";

    internal string ResolveExtractionProfile(SemanticWorkContext? context)
        => Mode.ResolveExtractionProfile(context);

    internal static bool StaysInReaderRequest(FieldResult answered, bool fasterSpanReader)
        => StaysInReaderRequestCore(answered, fasterSpanReader);

    // The reader is asked only for what is still unanswered. When non-table fields remain, layout-map
    // answers (and, for the faster reader, rule answers) stay in the request; the count is the rule
    // answers left outside it.
    internal static (DocumentTypeSchema Request, int RuleAnswersOutside) ReaderRequestAfterAnswers(DocumentTypeSchema schema, IReadOnlyList<FieldResult> answered, bool faster, bool layoutReader)
    {
        var reduced = ReduceSchemaForPrecomputedFields(schema, answered);
        var keepsLabels = faster && !layoutReader;
        // When every remaining field is a line-items field, the fully reduced schema is used.
        // Otherwise the schema is reduced again with layout-map answers (and, for the faster
        // reader without a layout reader, rule answers) left out, so those fields are asked of the
        // reader once more.
        var request = !reduced.Fields.Any(field => !field.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase))
            ? reduced
            : ReduceSchemaForPrecomputedFields(schema, [.. answered.Where(field => !StaysInReaderRequest(field, keepsLabels))]);
        // Counts rule answers whose field is not in the final request. For example, with three
        // rule answers and one of them kept in the request, the count is 2.
        return (request, answered.Count(field => IntakeRuleStep.IsRuleAnswer(field) && !request.Fields.Any(item => SameField(item, field))));
    }

    private static bool StaysInReaderRequestCore(FieldResult answered, bool fasterSpanReader)
        => answered.Source.StartsWith("layout map", StringComparison.OrdinalIgnoreCase)
           || fasterSpanReader && IntakeRuleStep.IsRuleAnswer(answered);

    internal static DocumentTypeSchema ReduceSchemaForPrecomputedFields(DocumentTypeSchema schema, IReadOnlyList<FieldResult> precomputedFields)
        => schema with { Fields = [.. schema.Fields.Where(field => !precomputedFields.Any(answer => SameField(field, answer)))] };

    /// <summary>
    /// Fields are matched by id only when both sides have one; if either id is blank, the names are
    /// compared without case.
    /// </summary>
    private static bool SameField(FieldSchema field, FieldResult answer)
        => string.IsNullOrWhiteSpace(field.Id) || string.IsNullOrWhiteSpace(answer.FieldId)
            ? field.Name.Equals(answer.Name, StringComparison.OrdinalIgnoreCase)
            : field.Id.Equals(answer.FieldId, StringComparison.OrdinalIgnoreCase);

    internal static List<FieldResult> UnreadDocumentFields(IReadOnlyList<DocumentTypeSchema> documentTypes, string source, IReadOnlyList<PageResult> pages)
    {
        // pages must hold at least one page; the first page's number is stamped on every
        // placeholder field.
        var firstPage = pages[0].Number;
        // Line-items fields get no placeholder. Names shared by several document types appear
        // once, compared without case, and each has an empty value with zero confidence.
        var fields = documentTypes.SelectMany(type => type.Fields)
            .Where(field => !field.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase))
            .Select(field => field.Name).Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(name => new FieldResult(name, string.Empty, 0, source, true, firstPage)).ToList();
        // The document type field is always first, ahead of the field placeholders.
        fields.Insert(0, new FieldResult("Document type", "Unclassified document", 0, source, true, firstPage));
        return fields;
    }

    // An earned type is one more signal reading what the document already said — never a reason
    // to start; with nothing read there is nothing to type.
    internal static (DocumentTypeSchema Type, DocumentTypeSuggestion Suggestion)? EarnedTypeBeforeReader(
        Func<DocumentResult, DocumentTypeSuggestion?>? earnedType, string sourceName, IReadOnlyList<string> sourcePaths,
        IReadOnlyList<PageResult> pages, string? recognisedLayoutId, IReadOnlyList<DocumentTypeSchema> documentTypes)
    {
        // Without a type callback or without pages, no type is suggested.
        if (earnedType is null || pages.Count == 0) return null;
        var suggestion = earnedType(UntypedDocumentWithNoFields(sourceName, sourcePaths, pages, readerTypeName: null, recognisedLayoutId));
        if (suggestion is null) return null;
        // A suggestion counts only when it names one of the known document types, compared without
        // case.
        var match = documentTypes.FirstOrDefault(type => type.Name.Equals(suggestion.SuggestedType, StringComparison.OrdinalIgnoreCase));
        return match is null ? null : (match, suggestion);
    }

    private static bool EarnedTypeNamed(DocumentTypeSuggestion? earned, string documentTypeName)
        => earned is not null && earned.SuggestedType.Equals(documentTypeName, StringComparison.OrdinalIgnoreCase);

    // The full paths of the sources whose truth was supplied.
    internal static IReadOnlySet<string> TruthSuppliedSources(IReadOnlyCollection<string>? files)
        => files is { Count: > 0 }
            ? new HashSet<string>(files.Where(file => !string.IsNullOrWhiteSpace(file)).Select(Path.GetFullPath), StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>();
    internal static DocumentResult UntypedDocumentWithNoFields(string sourceName, IReadOnlyList<string> sourcePaths, IReadOnlyList<PageResult> pages, string? readerTypeName, string? recognisedLayoutId)
    {
        // pages and sourcePaths must each be non-empty; the first source path becomes the
        // document's primary path.
        List<FieldResult> fields = [new FieldResult("Document type", "Unclassified document", 0, "Local document evidence", true, pages[0].Number)];
        var findings = new List<ValidationFinding>();
        var notRead = pages.Where(page => !string.IsNullOrWhiteSpace(page.NotReadReason)).ToList();
        if (notRead is { Count: > 0 }) findings.Add(PageNotReadFinding(notRead));
        // A reader could still have declared a type even though no field answered; that is the
        // member's operation, and it rides out on the document.
        return new DocumentResult(
            Guid.NewGuid().ToString("N"), sourceName, sourcePaths[0], "Unclassified document", 0, pages,
            fields, [], findings,
            NeedsReview: true, SourcePaths: sourcePaths, NotReadReason: DocumentNotReadReason(null, pages),
            RecognisedLayoutId: recognisedLayoutId) { ReaderTypeName = readerTypeName };
    }

    // A reviewed re-read gives its documents' pages back their durable batch page numbers.
    internal static List<DocumentResult> RemapReviewedReprocessPages(IReadOnlyList<DocumentResult> documents, IReadOnlyList<PreparedPage> preparedPages)
    {
        // Maps each page's transient number to its durable batch number. A page with no durable
        // number, a number of zero or less, or a transient number seen twice stops the remap,
        // because renumbering would otherwise leave pages on the wrong batch page.
        var durableByTransient = new Dictionary<int, int>();
        var renumberer = new DocumentRenumberer { durableByTransient = durableByTransient };
        foreach (var page in preparedPages)
            if (page.DurableBatchPageNumber is { } durableNumber && durableNumber > 0 && durableByTransient.TryAdd(page.Page.Number, durableNumber))
                continue;
            else throw new InvalidDataException("The reviewed re-read lost or duplicated its durable page mapping.");
        // Each durable page number may belong to one page only.
        if (durableByTransient.Values.Distinct().Count() != durableByTransient.Count)
            throw new InvalidDataException("The reviewed re-read mapped two pages to the same durable batch page.");
        // The renumberer shares the map filled above, so it has to be complete and checked before
        // any document is renumbered.
        return documents.Select(renumberer.RenumberDocumentPages).ToList();
    }

    internal static DocumentResult WithNotReadSentencesFor(DocumentResult document, IReadOnlyList<PageResult> pages)
    {
        // A document with no unread pages is returned unchanged.
        var holes = pages.Where(page => !string.IsNullOrWhiteSpace(page.NotReadReason)).ToList();
        if (holes.Count == 0) return document;
        // The not-read reason is replaced only when it still equals the sentence generated from
        // the document's own pages, so a custom reason is kept. Each page_not_read finding takes
        // the new wording but keeps its original page numbers.
        var retagged = document with
        {
            NotReadReason = document.NotReadReason is { } reason && reason == PagesNotReadReason(document.Pages) ? PagesNotReadReason(pages) : document.NotReadReason,
            ValidationFindings = [.. document.ValidationFindings.Select(finding =>
                finding.Code != "page_not_read" ? finding
                : PageNotReadFinding(holes) with { PageNumbers = finding.PageNumbers })]
        };
        return retagged;
    }
}
