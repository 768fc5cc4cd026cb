/*
 * Runs a fast setup pass over a job's page groups and returns one discovery result per group
 * index, or null when setup cannot finish. PrepareFastBootstrapDiscoveriesAsync checks its inputs
 * and hands over to a FastBootstrapRun. RunAsync keeps its working state in instance fields, such
 * as schemas, assignments and the per-document answer arrays, and the callbacks it passes to the
 * schema and reading helpers share that state. The run first resumes or discovers a type for every
 * document, then restores or designs a field schema per type, then reads values. It ends on one of
 * three paths: reads overlapped on the processor, the "faster" profile's parallel read, or a full
 * scalar and table read followed by retries.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline : IDisposable
{
    // =====================================================================
    // The orchestrator: one job through semantic work.
    // =====================================================================
    internal async Task<IReadOnlyDictionary<int, SemanticDiscoveryResult>?> PrepareFastBootstrapDiscoveriesAsync(
        IReadOnlyList<PageGroup> groups, SemanticWorkContext semanticScope,
        IReadOnlyList<string?> workItemKeys, Action<PipelineActivity>? reportActivity,
        CancellationToken cancellationToken, Action<SetupSchemaDecisionReceipt>? recordSchemaDecision,
        ISetupJournal? setupJournal)
    {
        // Null, not an empty dictionary, is the answer for an empty job or an unavailable semantic
        // service, so callers must treat null as "no setup result".
        if (groups.Count == 0 || !_semantic.IsAvailable)
            return null;
        // Each call builds a fresh run object, so every field it fills belongs to this one job.
        return await new FastBootstrapRun(this, groups, semanticScope, workItemKeys, reportActivity,
            cancellationToken, recordSchemaDecision, setupJournal).RunAsync();
    }

    private sealed partial class FastBootstrapRun
    {
    /// <summary>
    /// Every early return yields null, and the arrays below are indexed by group position, so entry
    /// i always describes groups[i].
    /// </summary>
    internal async Task<IReadOnlyDictionary<int, SemanticDiscoveryResult>?> RunAsync()
    {
        // Type-keyed collections here all compare case-insensitively, so "Invoice" and "invoice"
        // land in the same bucket.
        receiptsByType = new Dictionary<string, List<SetupSchemaDecisionReceipt>>(StringComparer.OrdinalIgnoreCase);
        // Header-first bootstrap: build every compact evidence header before any
        // model read, then discover the vocabulary and type sets.
        await using IAsyncDisposable readyFlashAfter =
            await pipeline._semantic.KeepFlashAttentionForSetupAsync(cancellationToken);
        useSetupReasoner = UsesSetupReasoner();
        semanticConcurrency = pipeline._semantic.PlannedConcurrencyFor(semanticScope);
        timer = Stopwatch.StartNew();
        // One header per group, in group order, which keeps header indexes aligned with group
        // indexes.
        headers = groups.Select(group => BuildFastBootstrapHeader(group.Pages.Select(page => page.Text))).ToArray();
        // Outside the "faster" profile the survey uses the very same header array rather than a
        // reduced copy.
        surveyHeaders = semanticScope.ExtractionPreference == "faster"
            ? headers.Select(FasterBootstrapSurveyHeader).ToArray()
            : headers;
        // Math.Max keeps at least one classification slot even when the planned concurrency
        // reports zero.
        classificationConcurrency = Math.Max(1, pipeline._semantic.PlannedConcurrency);
        // A journaled plan is resumed only when it covers the work items; documents it does not
        // know are matched against its vocabulary.
        if (setupJournal is not null)
            LoadSavedPlan();
        // A null plan means nothing resumable matched these work items, so types are assigned from
        // scratch instead of reusing the saved vocabulary and identities.
        var existingPlan = SetupResume.Plan(savedPlan, workItemKeys);
        (List<string> Types, string[] Assignments, int FallbackCount)? bootstrap = existingPlan is { } resumed
            ? await ResumeTypeAssignmentsAsync(resumed.Vocabulary, resumed.Identities)
            : await AssignDocumentTypesAsync(cancellationToken);
        // A failed type assignment aborts the whole run before any schema work.
        if (bootstrap is null) return null;
        vocabulary = bootstrap.Value.Types; assignments = bootstrap.Value.Assignments; int plannedFallbackCount = bootstrap.Value.FallbackCount;
        // Every spelling that counts as unclassified is rewritten to the single
        // UnclassifiedDocumentType value, so later Distinct and dictionary lookups see only one
        // form.
        for (int index = 0; index < assignments.Length; index++)
            if (IsUnclassifiedBootstrapType(assignments[index]))
                assignments[index] = UnclassifiedDocumentType;
        // This check runs after normalization, so it matches exactly the documents rewritten
        // above.
        bool includesUnclassifiedType = assignments.Any(IsUnclassifiedBootstrapType);
        // Assigned types missing from the vocabulary are appended, which makes the vocabulary a
        // case-insensitive superset of the classified assignments.
        foreach (string type in assignments.Cast<string>())
            if (!IsUnclassifiedBootstrapType(type) && !vocabulary.Contains(type, StringComparer.OrdinalIgnoreCase))
                vocabulary.Add(type);
        // The plan is journaled only when every group has a non-null key and the key count matches
        // the group count, because resuming matches documents by key.
        if (workItemKeys.Count == groups.Count && workItemKeys.All(key => key is not null))
            WriteSetupJournal(RecordSetupPlan);

        schemas = new(StringComparer.OrdinalIgnoreCase);
        schemaCoverageCalls = 0;
        // Distinct keeps the first spelling seen; assignments ["Invoice", "invoice", "Receipt",
        // unclassified] give ["Invoice", "Receipt"].
        assignedTypes = [.. assignments
            .Where(type => !IsUnclassifiedBootstrapType(type))
            .Distinct(StringComparer.OrdinalIgnoreCase)];
        // Unclassified documents get a schema with no fields, so that type is never designed but
        // still has an entry in schemas.
        if (includesUnclassifiedType)
            schemas[UnclassifiedDocumentType] = new FastBootstrapSchema(
                UnclassifiedDocumentType,
                Array.Empty<string>(),
                Array.Empty<string>());

        // Setup journaling: a requeued job reads its journal back and does not
        // designate a type it already accepted.
        int totalSchemaTypes = assignedTypes.Length + (includesUnclassifiedType ? 1 : 0);
        restoredSchemaTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Saved schemas are restored only on a resumed plan; a freshly assigned plan designs every
        // type again.
        if (existingPlan is not null)
            foreach (string type in assignedTypes)
            {
                SetupSchemaEntry? saved = setupJournal?.SetupSchema(type);
                // A saved schema with neither scalar nor line-item fields is treated as absent,
                // and its type is designed again.
                if (saved is not null
                    && (saved.ScalarFields.Count != 0 || saved.LineItemFields.Count != 0))
                {
                    schemas[type] = new FastBootstrapSchema(type, saved.ScalarFields,
                        saved.LineItemFields)
                    {
                        FieldKinds = saved.FieldKinds,
                        FieldDescriptions = saved.FieldDescriptions
                    };
                    // Replaying the saved receipts lets the caller record the same schema
                    // decisions it would have seen from a fresh design.
                    foreach (SetupSchemaDecisionReceipt receipt in saved.Receipts)
                        recordSchemaDecision?.Invoke(receipt);
                    restoredSchemaTypes.Add(type);
                }
            }
        // This requires at least one assigned type, so an empty type list never counts as fully
        // restored and does not skip the reasoner on its own.
        allTypesRestored = assignedTypes.Length > 0
            && restoredSchemaTypes.Count == assignedTypes.Length;
        if (restoredSchemaTypes.Count > 0)
            EngineLog.Write($"Setup resumed from its journal: {restoredSchemaTypes.Count} of {assignedTypes.Length} type(s) keep their designed fields.");
        reportActivity?.Invoke(new PipelineActivity("bootstrap:named-types", "learning",
            "completed", "Document types identified",
            $"Preparing fields for {assignedTypes.Length} document types", 0,
            null, null, null, assignedTypes));
        // From here on, the per-run helpers for progress, timing, evidence and samples are created
        // once for all the phases that follow.
        schemaProgress = new BootstrapSchemaProgress(assignedTypes.Length);
        setupTimes = new SetupStepTimes(timer);
        setupEvidence = new Dictionary<string, IReadOnlyList<int?>>(StringComparer.OrdinalIgnoreCase);
        setupDesignDocuments = new Dictionary<string, IReadOnlyList<IReadOnlyList<PageResult>>>(StringComparer.OrdinalIgnoreCase);
        // A null entry means the document was not measured whole; without the setup reasoner every
        // entry stays null.
        wholeTokens = new int?[groups.Count];
        samples = new SetupSampleLedger(setupJournal, workItemKeys, [.. groups.Select(group => group.Pages)]);
        fasterQuestion = semanticScope.ExtractionPreference == "faster";

        IProgressSink? setupMeasuring = ProgressStream.Phase("Measuring the samples");
        if (useSetupReasoner)
        {
            foreach (string type in assignedTypes)
            {
                // Picks the documents of this type that still lack a whole-token measurement,
                // compared case-insensitively as elsewhere.
                int[] ofType = [.. Enumerable.Range(0, groups.Count)
                    .Where(index => string.Equals(assignments[index], type, StringComparison.OrdinalIgnoreCase)
                        && wholeTokens[index] is null)];
                if (ofType.Length == 0) continue;
                // The evidence helper receives only this type's pages, and its counts and
                // documents are stored under the type for the design step.
                SetupDesignEvidence evidence = await SetupDesignEvidenceAsync([.. ofType.Select(index => groups[index].Pages)], pipeline.CountSetupEvidenceTokensAsync, cancellationToken);
                setupEvidence[type] = evidence.Counts;
                setupDesignDocuments[type] = evidence.Documents;
                // The loop is bounded by both lengths, so a shorter evidence.Whole list leaves the
                // remaining documents unmeasured (null).
                for (int missingIndex = 0; missingIndex < ofType.Length && missingIndex < evidence.Whole.Count; missingIndex++)
                    wholeTokens[ofType[missingIndex]] = evidence.Whole[missingIndex];
            }
        }

        // One slot per group; null means the document's table read was not deferred.
        tableDeferred = new string[groups.Count];
        // Unmeasured documents are the ones whose tables setup reads only on their first pages, as
        // the log line states.
        int summarisedGroups = Enumerable.Range(0, groups.Count).Count(index => wholeTokens[index] is null);
        if (summarisedGroups > 0)
            EngineLog.Write($"Setup reads the tables of {summarisedGroups} long document(s) on their first {4} pages; the job reads them whole once its types are saved.");
        // The phase is disposed by hand so that measuring ends before the loading phase opens.
        setupMeasuring.Dispose();
        // A device is borrowed only when the reasoner is in use and some type still needs design;
        // enabling visual evidence makes the request larger.
        IProgressSink? setupLoading = ProgressStream.Phase("Loading the setup model");
        using IDisposable? setupReasonerDevice = useSetupReasoner && !allTypesRestored
            ? await pipeline.BorrowReasonerDeviceAsync(cancellationToken,
                SetupVisualEvidenceEnabled() ? 11 * 1024 : 10 * 1024)
            : null;
        // The session is stored both in the shared field and in a local held by await using, so it
        // is disposed at method exit even on paths that do not release it earlier.
        await using FilingAdvisorClient.SetupSchemaSession? ownedSetupReasoner = setupReasoner = useSetupReasoner && !allTypesRestored
            ? await FilingAdvisorClient.StartSetupSchemaSessionAsync(cancellationToken,
                pipeline._semantic.RecordDeviceBorrowerFailure,
                SetupVisualEvidenceEnabled(), pipeline.Reasoner, ReasonerUse.SetupDesign)
            : null;
        setupLoading.Dispose();
        SetupDesignMode setupDesignSetting = pipeline._semantic.SetupDesign;
        // The number of designs run side by side depends on the setting, on whether a reasoner is
        // present and on the type count; more than one turns on side-by-side design.
        designsAtOnce = SetupDesignsAtOnce(pipeline._semantic.SetupDesignsAtOnce,
            setupReasoner is not null && pipeline.Reasoner is not null, assignedTypes.Length);
        sideBySide = designsAtOnce > 1;
        sharedSetupReasoner = setupReasoner;
        if (setupReasoner is not null)
            pipeline.ConfigureSetupSession(setupReasoner, designsAtOnce);
        // Design progress is tracked only when a reasoner exists and design questions are enabled
        // for where it runs.
        design = setupReasoner is null || !SetupDesignQuestions.Enabled(!setupReasoner.OnGraphicsCard, setupDesignSetting)
            ? null : StartSetupDesignProgress(assignedTypes, designsAtOnce, schemaProgress,
                reportActivity);
        // The finalizer list, overlap flag and design-first helper are reset before the branches
        // below may set them.
        pendingSchemaFinalizers = [];
        overlapLocalSchemas = false;
        designFirst = null;
        if (setupReasoner is not null)
            EngineLog.Write($"Setup devices: reasoner={EngineLogTerm.Word(setupReasoner.DeviceWord)} recipe={EngineLogTerm.Word(setupReasoner.RecipeWord)} reader={EngineLogTerm.Word(!pipeline._semantic.PlannedOnProcessor ? ResourceBudget.SelectedNonNvidiaAdapter() is null ? "graphics-card" : "vulkan-card" : "processor")} ocr={EngineLogTerm.Word(OcrContract.RequestedProvider is { Length: > 0 } provider ? provider : "default")} profile={EngineLogTerm.Word(semanticScope.ExtractionPreference)} types={assignedTypes.Length} documents={groups.Count}");
        // Overlap on an AMD or Intel card is considered only for a single design at a time outside
        // the "faster" profile.
        if (setupReasoner is not null
            && setupReasoner.OnVendorCard
            && !sideBySide
            && semanticScope.ExtractionPreference != "faster")
        {
            // Free memory is measured while the reasoner is resident, so the plan judges what is
            // left for readers.
            var (residentFreeMiB, residentMeasured) = pipeline._freeCardMemory();
            // Readers running on the processor take no card slots, so they are counted as zero.
            int accountedReaders = pipeline._semantic.PlannedOnProcessor
                ? 0
                : ResourceBudget.Detect().SemanticConcurrency(usesGpu: true);
            AmdIntelSetupOnCard.OverlapPlan overlap = pipeline._semantic.PlannedOnProcessor
                ? new(0, false, residentFreeMiB)
                : AmdIntelSetupOnCard.Plan(
                    residentFreeMiB, residentMeasured, accountedReaders);
            overlapLocalSchemas = overlap.Overlaps;
            // Design-first needs both an overlap plan and the environment switch, which
            // DesignFirstEnabled judges.
            if (overlapLocalSchemas && AmdIntelSetupOnCard.DesignFirstEnabled(
                    Environment.GetEnvironmentVariable("ZALDAREN_LAB_AMDINTEL_DESIGN_FIRST")))
                designFirst = new AmdIntelSetupOnCard.DesignFirst();
            EngineLog.Write(
                $"Setup overlap decision (AMD/Intel card): {EngineLogTerm.Word(overlap.Overlaps
                    ? overlap.OcrLaneOnCard ? "reader-and-ocr-lane-beside-reasoner"
                        : "reader-beside-reasoner-ocr-on-processor"
                    : "serial-on-card")} reader_slots={overlap.ReaderSlots} (account {accountedReaders}) card_ocr_lane={overlap.OcrLaneOnCard} design_first={EngineLogTerm.Word(designFirst is null ? "off" : "one-read-while-designing")}; judged on {residentFreeMiB} MiB free" +
                $" with the reasoner resident (measured={residentMeasured}, reader on the card={!pipeline._semantic.PlannedOnProcessor}).");
            // The device lease is released early so readers can share the card while the reasoner
            // keeps designing.
            if (overlapLocalSchemas)
                setupReasonerDevice?.Dispose();
        }
        else if (setupReasoner is not null
            && !sideBySide
            && semanticScope.ExtractionPreference != "faster"
            && setupReasoner.OnGraphicsCard)
        {
            var (cardFreeMiB, cardMeasured) = pipeline._freeCardMemory();
            // A lease on its own card means the reasoner and the reader never share memory, so
            // overlap is allowed without a memory check.
            if (setupReasonerDevice is GraphicsPlacement.ReasonerCardLease lease)
            {
                overlapLocalSchemas = true;
                EngineLog.Write($"Setup on separate cards: the reasoner designs on {EngineLogTerm.Word(lease.Uuid)} while the reader reads each designed type on its own card ({cardFreeMiB} MiB free there, measured={cardMeasured}).");
            }
            else
            {
                // On a shared card, overlap depends on the measured free memory; when it is
                // allowed the lease is released as in the vendor branch.
                overlapLocalSchemas = GpuSetupScheduling.AdmitsReaderBesideReasoner(true, !pipeline._semantic.PlannedOnProcessor, cardFreeMiB, cardMeasured);
                if (overlapLocalSchemas)
                {
                    EngineLog.Write($"Setup overlap on the card: {cardFreeMiB} MiB free with the setup reasoner resident; each type's documents are read while the next type is designed.");
                    setupReasonerDevice?.Dispose();
                }
            }
        }
        overlapSchemas = overlapLocalSchemas;
        designsLeft = assignedTypes.Length;
        // Processor overlap needs a fast processor setup, no card overlap and the "faster"
        // profile; an unset environment variable counts as enabled, and only "0" turns it off.
        overlapProcessorReads = setupReasoner is { FastProcessorSetup: true }
            && !overlapSchemas
            && semanticScope.ExtractionPreference == "faster"
            && Environment.GetEnvironmentVariable("ZALDAREN_LAB_CPU_SETUP_OVERLAP") != "0";
        overlappedResults = [];
        // The field and the local point to the same reader pool, which is disposed when the method
        // exits.
        await using OverlappedSetupReads ownedOverlappedReads = overlappedReads = new(pipeline.SupplementalCapacity, cancellationToken);

        if (overlapProcessorReads)
            EngineLog.Write($"Setup overlap on the processor: each type's documents are read while the next type is designed.");
        // In the serial path every type is designed first, then the reasoner is released, then the
        // pending finalizers run in the order they were queued.
        if (!overlapSchemas)
        {
            await RunBootstrapSchemaWorkAsync(
                assignedTypes,
                useSetupReasoner ? designsAtOnce : semanticConcurrency,
                DesignSchemaAsync, cancellationToken);
            using (ProgressStream.Phase("Finishing the field lists"))
            {
                var releaseStarted = setupTimes.Now;
                // Releasing the reasoner before the finalizers frees its device before any reading
                // begins.
                if (setupReasoner is not null)
                    await setupReasoner.DisposeAsync();
                setupReasonerDevice?.Dispose();
                foreach (Func<ValueTask> finalizeSchema in pendingSchemaFinalizers)
                    await finalizeSchema();
                EngineLog.Write($"Setup step: reasoner released and {pendingSchemaFinalizers.Count} field lists finished in {setupTimes.Now - releaseStarted} s (serial: reading starts now).");
            }
            // Without the reasoner, every type, the unclassified one included, must have a schema;
            // one missing schema aborts the run.
            if (!useSetupReasoner && schemas.Count != totalSchemaTypes)
                return null;
            if (useSetupReasoner && !SettleDesignedTypes())
                return null;
        }

        // Reads started during design are awaited first; any group without a result is then read
        // here, and unclassified groups get an empty result without a read.
        if (overlapProcessorReads)
        {
            await overlappedReads.WhenAllAsync();
            foreach (int index in Enumerable.Range(0, groups.Count).Where(candidate => !overlappedResults.ContainsKey(candidate)))
            {
                string type = assignments[index];
                overlappedResults[index] = IsUnclassifiedBootstrapType(type)
                    ? new SemanticDiscoveryResult(type, type, Array.Empty<SemanticDiscoveryField>(), false, timer.Elapsed.TotalMilliseconds)
                    : await ReadFastDiscoveryAsync(index, cancellationToken);
            }
            return overlappedResults;
        }

        // In the "faster" profile every group is read in parallel, with at least one worker even
        // when capacity is zero.
        if (semanticScope.ExtractionPreference == "faster")
        {
            Dictionary<int, SemanticDiscoveryResult> fastResults = [];
            await Parallel.ForEachAsync(
                Enumerable.Range(0, groups.Count),
                new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, pipeline.SupplementalCapacity), CancellationToken = cancellationToken },
                (groupIndex, token) => ReadFastValuesAsync(fastResults, groupIndex, token));
            return fastResults;
        }

        // These per-document arrays must exist before any read phase writes into them by group
        // index.
        scalarAnswers = new IReadOnlyDictionary<string, string?>?[groups.Count];
        scalarReadCompleted = new bool[groups.Count];
        tableReadCompleted = new bool[groups.Count];
        scalarTruncated = new bool[groups.Count];
        tableTruncated = new bool[groups.Count];
        scalarDocumentsRead = 0; tableDocumentsRead = 0;
        // Under overlap the pipeline reads the tables itself; otherwise the candidates are
        // unmeasured documents whose schema declares line-item fields.
        tableIndexes = overlapSchemas
            ? Array.Empty<int>()
            : Enumerable.Range(0, groups.Count).Where(index =>
                wholeTokens[index] is null
                && schemas.TryGetValue(assignments[index], out var tableSchema)
                && tableSchema.LineItemFields.Count > 0)
                .ToArray();
        restoredCounted = new int[groups.Count];
        // Progress starts at zero only in the serial path; the overlap pipeline reports its own
        // progress.
        if (!overlapSchemas)
            ReportValuesProgress(0);
        tableAnswers = new IReadOnlyList<SemanticLineItem>?[groups.Count];
        tableRecoveryEvidence = new LineItemRecoveryEvidence?[groups.Count];
        tableRecoveryIssues = new string?[groups.Count];
        initialTableAnswers = new IReadOnlyList<SemanticLineItem>?[groups.Count];
        tableReadIssue = new string?[groups.Count];
        if (overlapSchemas)
        {
            // The unclassified type is appended when present so its documents flow through the
            // same pipeline; local overlap designs one type at a time.
            bool fastBootstrapSchemasComplete = await BootstrapSchemaPipeline.RunAsync(
                includesUnclassifiedType ? [.. assignedTypes, UnclassifiedDocumentType] : assignedTypes,
                [.. assignments.Cast<string>()],
                overlapLocalSchemas ? 1 : semanticConcurrency,
                DesignSchemaAsync,
                schemas.ContainsKey,
                TypeHasTables,
                ReadScalarsInTurnAsync,
                ReadTablesInTurnAsync,
                ReadRemainingTablesInTurnAsync,
                cancellationToken,
                LineCount,
                ReadDocumentInTurnAsync,
                useSetupReasoner);
            if (!fastBootstrapSchemasComplete)
                return null;
            if (!useSetupReasoner && schemas.Count != totalSchemaTypes)
                return null;
            if (useSetupReasoner)
            {
                if (!SettleDesignedTypes())
                    return null;
                // Unclassified documents the pipeline did not read get an empty answer set and are
                // marked complete, so they still appear in the result.
                for (int index = 0; index < groups.Count; index++)
                    if (IsUnclassifiedBootstrapType(assignments[index])
                        && !scalarReadCompleted[index])
                    {
                        scalarAnswers[index] = new Dictionary<string, string?>();
                        scalarReadCompleted[index] = true;
                    }
            }
        }
        else
        {
            // Scalar reads start for every group, and the table phase is started alongside them;
            // it is staggered only on the processor with a single worker.
            Task schemaFillTask = Parallel.ForEachAsync(
                Enumerable.Range(0, groups.Count),
                new ParallelOptions { MaxDegreeOfParallelism = semanticConcurrency, CancellationToken = cancellationToken },
                ReadScalarWorkAsync);
            bool staggerTableStart = pipeline._semantic.UsesGpu is false && semanticConcurrency <= 1;
            Task tablePhaseTask = StartBootstrapTablePhaseAsync(schemaFillTask, staggerTableStart, RunTableWork);
            await Task.WhenAll(schemaFillTask, tablePhaseTask);
        }

        // Retries run only with the setup reasoner, after every first read has finished.
        if (useSetupReasoner)
        {
            setupTimes.Summary(groups.Count, "first-reads-finished");
            // The safety net: a document the first reads left truncated or without
            // its declared provisions is read once more.
            using (ProgressStream.Phase("Reading the documents that did not finish"))
            {
                await RetryIncompleteSetupReadsAsync(groups.Count, semanticConcurrency,
                    ScalarsSettled,
                    TablesSettled,
                    ReadScalarsInTurnAsync,
                    ReadTablesFromStartAsync,
                    cancellationToken);
            }
        }
        EngineLog.Write($"Setup step: initial reading complete at {setupTimes.Now} s ({groups.Count} documents, {schemas.Count} types).");
        // groups[^1].Pages[0] relies on the last group having a page; the empty-job check at the
        // entry point guarantees that a last group exists.
        reportActivity?.Invoke(new PipelineActivity("bootstrap:values", "learning", "completed", "Initial reading complete", $"Preparing {groups.Count} documents for review", 0, groups[^1].Pages[0].PreviewPath));

        // Only documents whose scalar read completed get an entry, so the dictionary may hold
        // fewer keys than there are groups.
        var result = Enumerable.Range(0, groups.Count).Where(index => scalarReadCompleted[index]).ToDictionary(index => index, index =>
        {
            string type = assignments[index];
            schemas.TryGetValue(type, out FastBootstrapSchema? schema);
            var answers = scalarAnswers[index]!;
            // Rows count only when the table read completed and was not deferred; otherwise the
            // result carries no line items.
            IReadOnlyList<SemanticLineItem>? rows = tableReadCompleted[index] && tableDeferred[index] is null ? tableAnswers[index] : null;
            bool sawDocument = answers.Values.Any(value => !string.IsNullOrWhiteSpace(value));
            // This is false when the type has no schema; a schema with no scalar fields gives
            // true, because All holds on an empty list.
            bool designedFieldsComplete = schema?.ScalarFields.All(field => answers.TryGetValue(field, out string? cardAnswer) && !string.IsNullOrWhiteSpace(cardAnswer)) == true;
            bool sawLineItem = rows is { Count: > 0 };
            var fields = answers.Where(answer => !string.IsNullOrWhiteSpace(answer.Value)).Select(answer => new SemanticDiscoveryField(answer.Key, schema?.Kind(answer.Key) ?? "text", answer.Value!, answer.Value!)).ToArray();
            // A document with no values, no rows and no restored counted rows is only known to
            // exist, so it is flagged for attention.
            bool presenceOnly = fields.Length == 0 && !sawLineItem && restoredCounted[index] == 0;
            string sawSummary = sawDocument ? $", saw: {string.Join(", ", fields.Select(field => $"{field.Name.Replace("_", " ")} {field.Value}"))}" : "";
            string completedReadStatus = restoredCounted[index] > 0
                ? "restored counted rows"
                : "completed";
            // A line-item-only schema with no scalar fields would otherwise be invisible
            // in the results window: the table status alone carries its row count.
            if (fields.Length == 0 && sawLineItem)
                fields = [new SemanticDiscoveryField("line_item_table", "text", $"{rows!.Count} rows", "")];
            // For example, two fields, no deferral, a schema with line-item fields and five table
            // rows give "; line items extracted (5 rows)".
            string tableStatus = fields.Length == 0 ? "" : tableDeferred[index] is not null
                ? tableTruncated[index]
                    ? $"; {tableDeferred[index]} deferred: truncated from the scalar read"
                    : $"; {tableDeferred[index]} deferred: {tableReadIssue[index]}"
                : schema?.LineItemFields.Count > 0
                    ? tableAnswers[index] is { Count: > 0 } found
                        ? "; " + (tableDeferred[index] is not null && tableReadCompleted[index] ? "table: read in document order" : "line items extracted") + $" ({found.Count} rows)"
                        : tableTruncated[index]
                            ? "; table: truncated from the scalar read"
                            : tableDeferred[index] is not null
                                ? $"; table: {tableReadIssue[index]}"
                                : tableReadCompleted[index] is false
                                    ? "; table: read failed, not declared empty"
                                    : ""
                    : sawDocument ? "; table: none present" : "; line items not extracted this pass";
            // Presence-only and incomplete designed fields both map to "needs-attention"; only a
            // fully answered schema is "usable".
            string semanticStatus = presenceOnly ? "needs-attention" : designedFieldsComplete ? "usable" : "needs-attention";
            // A read with values but no rows and a deferred table is reported as a first read that
            // names the deferral reason.
            string answerStatus = fields.Length > 0 && !sawLineItem && tableDeferred[index] is not null
                ? $"first read; {tableDeferred[index]}: {(tableTruncated[index] ? "table truncated from the scalar read" : tableReadIssue[index])}{sawSummary}"
                : $"{completedReadStatus}; {fields.Length} field(s), {(sawLineItem ? $"{rows!.Count} line items" : "no line items")}{tableStatus}{sawSummary}";
            string fileStatus = semanticStatus == "needs-attention" ? "needs-attention" : "holding-for-review";
            // The result keeps the type, the status text, the non-blank fields and any rows, with
            // the elapsed time since setup began.
            return new SemanticDiscoveryResult(type, answerStatus, fields, false, timer.Elapsed.TotalMilliseconds, LineItems: rows);
        });
        if (samples.Progress.Restored > 0)
            EngineLog.Write($"Setup resumed from its journal: {samples.Progress.Restored} of {groups.Count} sample(s) kept their readings and were not read again.");
        // The planned vocabulary question count is one question per twenty documents, rounded up,
        // plus one; for example, 45 documents give 64 / 20 = 3, then 4.
        Console.Error.WriteLine($"@@FAST-BOOTSTRAP@@ documents={groups.Count} types={schemas.Count} planned_vocabulary_questions={(groups.Count + 19) / 20 + 1} type_fallback_documents={plannedFallbackCount} schemas_completed={schemas.Count} schema_coverage_questions={schemaCoverageCalls} scalar_documents_completed={scalarReadCompleted.Count(completed => completed)} table_documents_completed={tableReadCompleted.Count(completed => completed)} retained_documents={result.Count} actual_calls_source=request_attempt_traces elapsed_ms={timer.Elapsed.TotalMilliseconds:0.###}");

        // The keys are group indexes, matching the positions in groups that the caller passed in.
        return result;
    }
    }
}
