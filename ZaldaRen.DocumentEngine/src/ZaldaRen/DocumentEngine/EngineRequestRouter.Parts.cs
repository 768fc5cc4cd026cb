using System.Diagnostics;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Values the packet host needs after the runtime has finished synchronous startup for one operating mode.
/// </summary>
sealed class EngineRequestRouterParts
{
    public required System.Text.Json.JsonSerializerOptions Json { get; init; }
    public required DocumentStore Store { get; init; }
    public required DocumentPipeline Pipeline { get; init; }
    public required JobOperationAdmission JobOperations { get; init; }
    public required EngineActivity Activity { get; init; }
    public required TextWriter Output { get; init; }
    public string? DataRoot { get; init; }
    public Action<string>? DiagnosticLine { get; init; }
    public IEngineOperatorMachineCommands? OperatorMachineCommands { get; init; }
    public bool ChoiceConfirmationsOnlyWhereAChoiceIsPossible { get; init; }
    public IChoiceJudge? ChoiceJudge { get; init; }
    public int? HeavyCommandsAtOnce { get; init; }
    public bool SessionBatches { get; init; }
    public BackgroundEngineReplacement? BackgroundReplacement { get; init; }
    public BackgroundLearningHold? BackgroundLearningHold { get; init; }
    public AutomaticReadingHold? AutomaticReadingHold { get; init; }
    public TableRuleLearner? TableRuleLearner { get; init; }
    public HeldWorkRejudger? HeldWorkRejudger { get; init; }
    public LayoutNamingCoordinator? LayoutNaming { get; init; }
    public AiReviewCoordinator? AiReviewCoordinator { get; init; }
    public ParallelismTuner? ParallelismTuner { get; init; }
    public ContentCentralIntegrationManager? ContentCentral { get; init; }
    public ExportCoordinator? Exporter { get; init; }
    public ExportScheduler? ExportScheduler { get; init; }
    public FilingAdvisorClient? FilingAdvisor { get; init; }
    public ICloudExportCommands? CloudExports { get; init; }
    /// <summary>
    /// Defaults to ending the process, and can be replaced so the process does not end.
    /// </summary>
    public Action<int> ExitProcess { get; init; } = System.Environment.Exit;
}

/// <summary>
/// Counters are public fields so callers can update them with Interlocked or Volatile.
/// LastOperatorRequestTicks holds UTC ticks.
/// </summary>
sealed class EngineActivity
{
    public int ForegroundRuntimeOperations;
    public int RequestsInFlight;
    public long LastOperatorRequestTicks;

    public bool OperatorActiveWithin(TimeSpan window)
    {
        // The volatile read gives the latest ticks written by another thread. A window of zero or
        // less is never active.
        long last = Volatile.Read(in LastOperatorRequestTicks);
        return DateTime.UtcNow.Ticks - last < window.Ticks;
    }
}

internal sealed partial class EngineRequestRouter : IDisposable
{
    /// <summary>
    /// Warms the card lanes for a known run.
    /// Warming is an optimisation, so a failure here is only logged and the lanes start on their first read.
    /// </summary>
    async Task WarmCardLanesForKnownRunAsync()
    {
        try
        {
            await pipeline.WarmCardLanesForKnownRunAsync(CancellationToken.None);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            EngineLog.Write($"Card lane warm-up for a known run failed ({EngineLogTerm.Kind(exception)}); lanes start on their first read.");
        }
    }

    /// <summary>
    /// Starts the whole-document reader replicas after the OCR phase for a known run of <paramref name="documents"/>.
    /// Best effort: a failure is only logged and the replicas start on demand.
    /// </summary>
    async Task WarmReadersForKnownRunAsync(int documents)
    {
        try
        {
            int started = await pipeline.StartReadersAfterOcrAsync(documents, CancellationToken.None);
            EngineLog.Write($"Document reader replicas: {started} started after the OCR phase for a known run of {documents} document(s).");
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            EngineLog.Write($"Document reader replicas: the start after the OCR phase failed ({EngineLogTerm.Kind(exception)}); they start on demand.");
        }
    }

    /// <summary>
    /// Reads checkboxes after the whole pipeline. A failure is confined to the checkbox reading:
    /// the result already in hand is returned unchanged.
    /// </summary>
    async Task<ProcessResult> WithChoiceFieldsAsync(string jobId, ProcessResult result, CancellationToken cancellationToken)
    {
        // Only the exact value "off" turns checkbox reading off. Any other value, or no value at
        // all, leaves it on.
        if (Environment.GetEnvironmentVariable("ZALDAREN_CHOICE_FIELDS") == "off")
            return result;
        try
        {
            return await new ChoiceFields(store, System.TimeProvider.System)
            {
                ConfirmationsOnlyWhereAChoiceIsPossible = parts.ChoiceConfirmationsOnlyWhereAChoiceIsPossible,
                Judge = parts.ChoiceJudge
            }
                .ApplyAsync(jobId, result, path => File.Exists(path) ? path : null, cancellationToken);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException && !cancellationToken.IsCancellationRequested)
        {
            EngineLog.Write($"Checkbox reading skipped for this wave ({EngineLogTerm.Kind(exception)}).");
            return result;
        }
    }

    /// <summary>
    /// Reads a batch's documents again for changed fields and files the results as the batch's
    /// reviewed state. With format checks only, just the format checks are recomputed.
    /// </summary>
    async Task<ProcessResult> RefreshBatchSchemaCoreAsync(EngineRequest request, CancellationToken cancellationToken)
    {
        SemanticWorkContext semanticContext = SemanticContextFor(request);
        ProcessResult active = store.GetBatch(request.JobId, request.BatchId)
            ?? throw new InvalidDataException("The active batch could not be found. Reopen the job before refreshing its fields.");
        // The request's schema for a document: the one with its type id, else the one with its type's name.
        DocumentTypeSchema? SchemaOf(DocumentResult document) => (request.DocumentTypes ?? []).FirstOrDefault(schema =>
            document.DocumentTypeId is { Length: > 0 } id ? schema.Id == id : schema.Name.Equals(document.DocumentType, StringComparison.OrdinalIgnoreCase));
        // The format-checks-only path does not read anything again: each document keeps its
        // content and only its stored field values are checked again against the formats of the
        // request's schema for its type.
        if (request.FormatChecksOnly)
        {
            ProcessResult checkedOnly = active with
            {
                Documents = active.Documents.Select(document => SchemaOf(document) is { } schema
                    ? DocumentPipeline.RecheckStoredFieldFormats(document, schema)
                    : document).ToList()
            };
            return store.PreserveSchemaRefreshState(request.JobId, active, checkedOnly);
        }
        using var lookups = store.OpenLookupPlan(request.JobId);
        var runtimeRoutes = store.ReadLayoutRuntimeRoutes(request.JobId);
        IReadOnlyDictionary<string, LayoutLineItemDescriptionMapper.DescriptionMap> descriptionMaps = runtimeRoutes.Descriptions;
        var adoptedRoutes = PreparedDocumentCommands.AdoptedRoutesFor(store, request.JobId);
        var passStarted = Stopwatch.StartNew();
        // A document whose type the request carries no schema for keeps its reading; the others
        // are read again for the schema's fields, their rows and type kept. The pass stops taking
        // documents once its read budget is spent; the rest read on the next pass.
        SchemaRefreshReread.Outcome refresh = await SchemaRefreshReread.RunAsync(
            active.Documents,
            document => SchemaOf(document) is null ? document : null,
            document => pipeline.ReextractPreparedDocumentAsync(
                document, SchemaOf(document)!, cancellationToken,
                verifyType: document.DocumentTypeVerified,
                typeConfidence: document.DocumentTypeConfidence,
                lookups: lookups,
                semanticContext: semanticContext,
                adoptedRoutes: adoptedRoutes),
            cancellationToken,
            () => passStarted.Elapsed >= SchemaRefreshReread.ReadBudget);
        ProcessResult refreshed = FinalLineItemDescriptionProjection.Apply(active with { Documents = refresh.Documents.ToArray() }, descriptionMaps);
        ProcessResult preserved = store.PreserveSchemaRefreshState(request.JobId, active, refreshed);
        // SchemaRefreshRemaining is set only when some documents were deferred, so a full pass
        // leaves the preserved value as it was.
        if (refresh.Deferred > 0) preserved = preserved with { SchemaRefreshRemaining = refresh.Deferred };
        // The failure warning is added only when at least one document failed, and the wording has
        // a singular form for exactly one.
        return refresh.Failed == 0
            ? preserved
            : preserved with
            {
                Warnings = preserved.Warnings.Concat(new[]
                {
                    refresh.Failed == 1
                        ? "1 document could not be read again for the changed fields and was left as it was."
                        : $"{refresh.Failed} documents could not be read again for the changed fields and were left as they were."
                }).ToArray()
            };
    }

    /// <summary>
    /// Works one batch's stored source files through the pipeline again and files the result as the
    /// batch's reviewed state. A re-read told to stop stops before its next document, and the batch
    /// keeps what the documents read before that point proved; the rest are kept as they were.
    /// </summary>
    async Task<ProcessResult> HandleRefreshBatchSchemaAsync(
        EngineRequest request,
        System.Action<PipelineProgress>? progress,
        CancellationToken cancellationToken,
        CancellationToken stopBeforeNextDocument)
    {
        SemanticWorkContext semanticContext = SemanticContextFor(request);
        ProcessResult active = store.GetBatch(request.JobId, request.BatchId)
            ?? throw new InvalidDataException("The active batch could not be found. Reopen the job before refreshing it.");
        ReviewedReprocessPlan plan = store.PlanReviewedReprocess(request.JobId, active);
        string[] files = plan.Files.ToArray();
        // Without stored source files the batch cannot be worked through the pipeline again, so
        // the request is refused instead of filing an empty result.
        if (files.Length == 0)
            throw new InvalidDataException("The stored batch no longer contains its source-file provenance, so it cannot be re-read safely.");
        using var lookups = store.OpenLookupPlan(request.JobId);
        var runtimeRoutes = store.ReadLayoutRuntimeRoutes(request.JobId);
        IReadOnlyDictionary<string, LayoutLineItemDescriptionMapper.DescriptionMap> descriptionMaps = runtimeRoutes.Descriptions;
        IntakeRules intakeRules = store.ReadIntakeRules(request.JobId);
        ProcessResult result = await pipeline.ProcessAsync(
            files,
            request.DocumentTypes ?? Array.Empty<DocumentTypeSchema>(),
            cancellationToken,
            request.SeparationMode,
            request.SeparationBarcodeText,
            progress,
            request.BoundaryOpeningProfiles,
            request.BoundaryContinuationProfiles,
            lookups: lookups,
            layouts: runtimeRoutes.Index,
            layoutFields: runtimeRoutes.Fields,
            layoutTable: runtimeRoutes.Tables,
            layoutNumeric: runtimeRoutes.NumericTables,
            layoutDescriptions: descriptionMaps,
            boundaryTuning: await store.RuntimeBoundaryTuningForReadingAsync(request.JobId, cancellationToken),
            reprocessSources: StoredPageImages.Attach(StoredPageReading.Attach(plan.Sources, active), active,
                StoredPageImages.On ? store.SealsHoldOnStoredPages(request.JobId, active) : _ => false),
            workRootClaim: WorkRootClaimFor(request.JobId),
            workRootRelease: WorkRootReleaseFor(request.JobId),
            semanticContext: semanticContext,
            intake: intakeRules,

            fileSources: request.FileSources ?? StoredFileSources(active, files),
            stopBeforeNextDocument: stopBeforeNextDocument);

        // Documents the pipeline marked as stopped are split off here, so the later passes below
        // work only on documents that were really read again.
        List<DocumentResult> review = result.Documents.Where(RereadStop.IsStopped).ToList();
        if (review.Count > 0)
        {
            result = result with { Documents = result.Documents.Where(document => !RereadStop.IsStopped(document)).ToList() };
        }

        result = await ApplyConfirmedTypeExamplesAsync(request.JobId, result, request.DocumentTypes ?? Array.Empty<DocumentTypeSchema>(), cancellationToken, lookups, semanticContext: semanticContext);
        result = FinalLineItemDescriptionProjection.Apply(result, descriptionMaps);
        result = await WithChoiceFieldsAsync(request.JobId, result, cancellationToken);
        // The stop is checked after the extra passes, so the documents read before the stop still
        // get confirmed type examples, line item descriptions and checkbox readings.
        if (stopBeforeNextDocument.IsCancellationRequested)
        {
            // Only ids from the batch as it was at the start count, so documents added to the
            // stored batch during the re-read are not drawn into the partial result.
            HashSet<string> inScope = active.Documents.Select(document => document.Id).ToHashSet(StringComparer.Ordinal);
            // The batch is read from the store again here because it may have changed while the
            // re-read ran; if it is gone, the starting copy stands in.
            List<DocumentResult> existing = (store.GetBatch(request.JobId, request.BatchId) ?? active).Documents.Where(document => inScope.Contains(document.Id)).ToList();
            (List<DocumentResult> Documents, RereadStopped Stopped) stopped = review.Count > 0
                ? RereadStop.KeepOpeningWhereStopped(result.Documents, review, existing)
                : (result.Documents.ToList(), new RereadStopped(result.Documents.Count, 0));
            EngineLog.Write($"A whole-batch re-read was told to stop: {stopped.Stopped.DocumentsReadAgain} document(s) read again, {stopped.Stopped.DocumentsKeptAsTheyWere} kept as they were.");
            ProcessResult partial = result with { Documents = stopped.Documents };
            ProcessResult route = store.PreserveReviewedReprocessState(request.JobId, active, partial) with { RereadStopped = stopped.Stopped };
            return route;
        }
        return store.PreserveReviewedReprocessState(request.JobId, active, result);
    }
}
