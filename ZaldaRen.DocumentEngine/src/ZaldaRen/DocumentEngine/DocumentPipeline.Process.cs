namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline
{
    /// <summary>
    /// Reads one batch of files into documents: the batch's pages are prepared (rasterized, read,
    /// their barcodes decoded), split into documents and understood against the given types and the
    /// job's learned routes. Absent lists are empty; the separation mode defaults to automatic.
    /// </summary>
    internal Task<ProcessResult> ProcessAsync(
        IReadOnlyList<string> files,
        IReadOnlyList<DocumentTypeSchema> documentTypes,
        CancellationToken cancellationToken,
        string? separationMode = null,
        string? separationBarcodeText = null,
        Action<PipelineProgress>? progress = null,
        IReadOnlyList<BoundaryOpeningProfile>? boundaryOpeningProfiles = null,
        IReadOnlyList<BoundaryContinuationProfile>? boundaryContinuationProfiles = null,
        int? maxDocumentsToUnderstand = null,
        LookupPlan? lookups = null,
        LayoutIndex? layouts = null,
        IReadOnlyDictionary<string, IReadOnlyList<LayoutFieldMap>>? layoutFields = null,
        IReadOnlyDictionary<string, LayoutTableMapper.TableMap>? layoutTable = null,
        IReadOnlyDictionary<string, LayoutNumericTableMapper.NumericMap>? layoutNumeric = null,
        IReadOnlyDictionary<string, LayoutLineItemDescriptionMapper.DescriptionMap>? layoutDescriptions = null,
        IWaveJournal? waveJournal = null,
        BoundaryTuning? boundaryTuning = null,
        Action<string>? workRootClaim = null,
        Action<string>? workRootRelease = null,
        SemanticWorkContext? semanticContext = null,
        IntakeRules? intake = null,
        IReadOnlyList<FileSource>? fileSources = null,
        IReadOnlyCollection<string>? truthSuppliedFiles = null,
        Func<DocumentResult, DocumentTypeSuggestion?>? earnedTypeFor = null,
        IReadOnlyList<ReviewedReprocessSource>? reprocessSources = null,
        CancellationToken stopBeforeNextDocument = default,
        bool learningFramesOnly = false,
        bool firstBatchOfJob = false)
        => ProcessBatchAsync(
            waveJournal, [.. files], fileSources ?? [], boundaryTuning!,
            separationMode ?? "automatic", separationBarcodeText!,
            boundaryOpeningProfiles ?? [], boundaryContinuationProfiles ?? [],
            documentTypes ?? [], maxDocumentsToUnderstand, stopBeforeNextDocument,
            layouts!, layoutDescriptions!, earnedTypeFor!, layoutFields!, intake!, layoutNumeric!, layoutTable!,
            lookups!, reprocessSources, cancellationToken, truthSuppliedFiles ?? [], semanticContext,
            learningFramesOnly, workRootClaim, workRootRelease, firstBatchOfJob, progress);

    /// <summary>
    /// The measuring run's form: the work roots it creates are reported as they are made
    /// (<paramref name="ephemeralWorkRootCreated"/>) and released through <paramref name="releaseWorkRoot"/>.
    /// </summary>
    internal Task<ProcessResult> ProcessAsync(
        IReadOnlyList<string> files,
        IReadOnlyList<DocumentTypeSchema> documentTypes,
        CancellationToken cancellationToken,
        string? separationMode,
        string? separationBarcodeText,
        Action<PipelineProgress>? progress,
        IReadOnlyList<BoundaryOpeningProfile>? boundaryOpeningProfiles,
        IReadOnlyList<BoundaryContinuationProfile>? boundaryContinuationProfiles,
        LookupPlan? lookups,
        LayoutIndex? layout,
        IReadOnlyDictionary<string, IReadOnlyList<LayoutFieldMap>>? layoutFieldMaps,
        IReadOnlyDictionary<string, LayoutTableMapper.TableMap>? layoutTableMaps,
        IReadOnlyDictionary<string, LayoutNumericTableMapper.NumericMap>? layoutNumericMaps,
        IReadOnlyDictionary<string, LayoutLineItemDescriptionMapper.DescriptionMap>? layoutLineItemDescriptionMaps,
        BoundaryTuning? boundaryTuning,
        Action<string>? ephemeralWorkRootCreated,
        Action<string>? releaseWorkRoot,
        SemanticWorkContext? semanticContext,
        IntakeRules? intakeRules)
        => ProcessAsync(files, documentTypes, cancellationToken, separationMode, separationBarcodeText, progress,
            boundaryOpeningProfiles, boundaryContinuationProfiles, lookups: lookups, layouts: layout,
            layoutFields: layoutFieldMaps, layoutTable: layoutTableMaps, layoutNumeric: layoutNumericMaps,
            layoutDescriptions: layoutLineItemDescriptionMaps, boundaryTuning: boundaryTuning,
            workRootClaim: ephemeralWorkRootCreated, workRootRelease: releaseWorkRoot,
            semanticContext: semanticContext, intake: intakeRules);

    /// <summary>
    /// The learning replay's form: the pages of the selected sources are read as production reads
    /// them, under the given execution. The work roots it makes are reported to
    /// <paramref name="OnLayoutMutation"/>; the caller releases them itself when it is done.
    /// </summary>
    internal Task<ProcessResult> ProcessAsync(
        IReadOnlyList<string> files,
        IReadOnlyList<DocumentTypeSchema> documentTypes,
        CancellationToken cancellationToken,
        string? separationMode,
        string? separationBarcodeText,
        Action<PipelineProgress>? progress,
        IReadOnlyList<BoundaryOpeningProfile>? boundaryOpeningProfiles,
        IReadOnlyList<BoundaryContinuationProfile>? boundaryContinuationProfiles,
        LookupPlan? LookupPlan,
        LayoutIndex? Layout,
        IReadOnlyDictionary<string, IReadOnlyList<LayoutFieldMap>>? Fields,
        IReadOnlyDictionary<string, LayoutTableMapper.TableMap>? Tables,
        IReadOnlyDictionary<string, LayoutNumericTableMapper.NumericMap>? Numeric,
        IReadOnlyDictionary<string, LayoutLineItemDescriptionMapper.DescriptionMap>? Descriptions,
        BoundaryTuning? BoundaryTuningSnapshot,
        IReadOnlyList<ReviewedReprocessSource>? SourceSelections,
        Action<string> OnLayoutMutation,
        Action<PipelineProgress>? Notify,
        SemanticWorkContext? Execution)
        => ProcessAsync(files, documentTypes, cancellationToken, separationMode, separationBarcodeText,
            progress ?? Notify, boundaryOpeningProfiles, boundaryContinuationProfiles,
            lookups: LookupPlan, layouts: Layout, layoutFields: Fields, layoutTable: Tables, layoutNumeric: Numeric,
            layoutDescriptions: Descriptions, boundaryTuning: BoundaryTuningSnapshot, reprocessSources: SourceSelections,
            workRootClaim: OnLayoutMutation, workRootRelease: static _ => { }, semanticContext: Execution);
}
