/*
 * Prepares the readers for a performance run and drives one batch of files from page preparation
 * to its finished result. PrepareBenchmarkReadersAsync waits, under one time limit, for OCR and
 * the semantic runtime, and warms the CPU field and table readers when the profile is "faster".
 * ProcessBatchAsync builds a schema signature and a DocumentSessionContext that its local
 * functions close over. It may also set up a speculative overlap reader or a streamed
 * understanding, then prepares pages, offering each prepared set to whichever of the two is
 * active, and finishes the batch from the session. ReadWithFastReadersAfterTimeoutAsync records a
 * fallback and marks a timed-out document for review.
 */
using System.Diagnostics;
using ZaldaRen.DocumentEngine.Core;
using SkiaSharp;
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

sealed partial class DocumentPipeline : IDisposable
{
    /// <summary>
    /// Returns a one-element list holding true once the readers are ready; if the semantic runtime
    /// is not ready in time, it throws instead of returning false.
    /// </summary>
    async Task<IReadOnlyList<bool>> PrepareBenchmarkReadersAsync(string extractionPreference, CancellationToken cancellationToken)
    {
        // The linked source lets either the caller's token or the 115-second cap stop preparation,
        // and that one budget covers the OCR wait, the runtime wait and the warm-up together.
        using var preparation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        preparation.CancelAfter(TimeSpan.FromSeconds(115));
        await _ocr.Ready.WaitAsync(preparation.Token);
        // The runtime wait has its own 115-second limit as well; a false result is turned into an
        // exception.
        if (!await _semantic.WaitForRuntimeAsync(TimeSpan.FromSeconds(115), preparation.Token))
            throw new InvalidOperationException("The local reader could not prepare for the performance test.");
        // The profile comes from a benchmark context with no ids and the caller's preference
        // string.
        var extractionProfile = ResolveExtractionProfile(new SemanticWorkContext(SemanticExecutionOrigin.Benchmark, null, null, 0, ProcessingModePreference.Read(extractionPreference)));
        if (extractionProfile == "faster")
        {
            EngineLog.Write($"Performance preparation: warming CPU field and table readers.");
            // A missing supplemental reader becomes a completed task, so WhenAll still waits for
            // the scalar readers alone.
            await Task.WhenAll(
                FastScalar.PrepareAsync(preparation.Token),
                _supplemental?.PrepareTablesAsync(preparation.Token) ?? Task.CompletedTask);
        }
        EngineLog.Write($"Performance readers ready; extraction profile={EngineLogTerm.Word(extractionProfile)}.");
        return [true];
    }

    /// <summary>
    /// Runs one batch, returning the ProcessResult built by the session once pages are prepared and
    /// understood.
    /// </summary>
    async Task<ProcessResult> ProcessBatchAsync(
        IWaveJournal? journal,
        string[] files,
        IReadOnlyList<FileSource> fileSources,
        BoundaryTuning boundaryTuning,
        string separationMode,
        string separationBarcodeText,
        IReadOnlyList<BoundaryOpeningProfile> boundaryOpeningProfiles,
        IReadOnlyList<BoundaryContinuationProfile> boundaryContinuationProfiles,
        IReadOnlyList<DocumentTypeSchema> documentTypes,
        int? maxDocumentsToUnderstand,
        CancellationToken stopBeforeNextDocument,
        LayoutIndex layouts,
        IReadOnlyDictionary<string, LayoutLineItemDescriptionMapper.DescriptionMap> layoutLineItemDescriptionMaps,
        Func<DocumentResult, DocumentTypeSuggestion> earnedType,
        IReadOnlyDictionary<string, IReadOnlyList<LayoutFieldMap>> layoutFieldMaps,
        IntakeRules intakeRules,
        IReadOnlyDictionary<string, LayoutNumericTableMapper.NumericMap> layoutNumericTableMaps,
        IReadOnlyDictionary<string, LayoutTableMapper.TableMap> layoutTableMaps,
        LookupPlan lookups,
        IReadOnlyList<ReviewedReprocessSource>? reprocessSources,
        CancellationToken cancellationToken,
        IReadOnlyCollection<string> truthSuppliedFiles,
        SemanticWorkContext? semanticContext,
        bool learningFramesOnly,
        Action<string>? claimWorkRoot,
        Action<string>? releaseWorkRoot,
        bool firstBatchOfJob,
        Action<PipelineProgress>? progress)
    {
        // The linked source exists only when the stop token can be cancelled; it limits page
        // preparation alone, and later stages use cancellationToken.
        using var stopLinked = stopBeforeNextDocument.CanBeCanceled
            ? CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, stopBeforeNextDocument)
            : null;
        var truthSupplied = TruthSuppliedSources(truthSuppliedFiles);
        var semanticScope = ResolveProcessingMode(semanticContext ?? SemanticWorkContext.ComputerDefault(), null);
        ValidateLearningFrameSelection(learningFramesOnly, reprocessSources, semanticScope);
        // Claim and release must be given together or not at all; either one alone throws.
        if (claimWorkRoot is null != (releaseWorkRoot is null))
            throw new ArgumentException("Page-work ownership requires both claim and release callbacks.");
        // The non-short-circuit | evaluates both sides; the wait scope opens when there are no
        // document types or this is the job's first batch, and a null LocalOcr leaves nothing to
        // dispose.
        using var operatorWait = documentTypes.Count == 0 | firstBatchOfJob ? LocalOcr?.WhileOperatorWaits() : null;
        var totalTimer = Stopwatch.StartNew();
        using var readingReport = BatchReadingReport.Begin();

        // Barcode reading is turned on if any field of any document type asks for it.
        bool readBarcodes = documentTypes.SelectMany(type => type.Fields).Any(field => field.ReadBarcode);
        var schemaSignature = WaveKeys.SchemaSignature(documentTypes, separationMode, separationBarcodeText);
        // The OCR profile, semantic reader identity and fast-extraction identity are appended, so
        // changing any of them changes the signature.
        if (semanticScope.OcrProfile == "enhanced")
            schemaSignature += ":selmetec-enhanced-reader-v5:enhanced-reading-context-v2";
        schemaSignature += "|semantic-reader:" + _semantic.ReaderIdentity;
        if (semanticScope.ExtractionPreference == "faster")
            schemaSignature += "|fast-extraction:aaecfe45db1d828c963717054ccb868e8ad1f1d5:" + FastTableMapper.ReaderIdentity
                + (LayoutFieldReader.IsEnabled ? ":dravobex/layoutlm-document-reader@v1docqa-synthetic-17500-2026-10-16:onnx-opset17-dynamic-int8" : "");

        // Homogeneous waves are requested only when the variable is exactly "1"; the counts decide
        // the rest.
        bool homogeneousLabRequested = ShouldUseHomogeneousUnderstandingWaves(
            Environment.GetEnvironmentVariable("ZALDAREN_LAB_HOMOGENEOUS_UNDERSTANDING_WAVES") == "1",
            documentTypes.Count,
            _helpers?.Count ?? 0);
        // Overlap is never eligible with the enhanced OCR profile; otherwise IsEligible decides
        // from the variable, counts and providers.
        bool overlapEligible = semanticScope.OcrProfile != "enhanced" && LabCpuOcrSemanticOverlap.IsEligible(
            Environment.GetEnvironmentVariable("ZALDAREN_LAB_STREAM_CPU_OCR_TO_SEMANTIC"),
            documentTypes.Count,
            reprocessSources != null,
            _helpers?.Count ?? 0,
            OcrContract.RequestedProvider,
            _semantic.RequestedProvider,
            homogeneousLabRequested);
        // The batch's settings and the values its understanding reads, held for the local
        // functions below (the closure the speculative and streamed reads share).
        var session = new DocumentSessionContext
        {
            schemaSignature = schemaSignature,
            semanticScope = semanticScope,
            totalTimer = totalTimer,
            truthSupplied = truthSupplied,
            homogeneousLabRequested = homogeneousLabRequested,
            readingReport = readingReport,
            RunContext = new DocumentRunContext
            {
                journal = journal, Pipeline = this, files = files, fileSources = fileSources, boundaryTuning = boundaryTuning,
                separationMode = separationMode, separationBarcodeText = separationBarcodeText,
                boundaryOpeningProfiles = boundaryOpeningProfiles, boundaryContinuationProfiles = boundaryContinuationProfiles,
                documentTypes = documentTypes, maxDocumentsToUnderstand = maxDocumentsToUnderstand,
                stopBeforeNextDocument = stopBeforeNextDocument, layouts = layouts,
                layoutLineItemDescriptionMaps = layoutLineItemDescriptionMaps, earnedType = earnedType,
                layoutFieldMaps = layoutFieldMaps, intakeRules = intakeRules, layoutNumericTableMaps = layoutNumericTableMaps,
                layoutTableMaps = layoutTableMaps, lookups = lookups, reprocessSources = reprocessSources!,
            },
        };
        LabCpuOcrSemanticOverlap? speculativeUnderstanding = null;
        if (overlapEligible)
        {
            // Uses the planned concurrency when the semantic reader is available, otherwise its
            // maximum.
            int concurrency = _semantic.IsAvailable ? _semantic.PlannedConcurrency : _semantic.MaxConcurrency;
            speculativeUnderstanding = new LabCpuOcrSemanticOverlap(schemaSignature, PlanUnderstandingUnitConcurrency(concurrency), DiscoverSpeculativelyAsync, cancellationToken);
        }
        session.speculativeUnderstanding = speculativeUnderstanding;

        var pending = journal?.Pending;
        // Resume progress is reported only when the journal holds pending pages or documents.
        if (pending is not null && pending.Any)
        {
            progress?.Invoke(new PipelineProgress(
                "preparing", 0, files.Length, null, pending.Pages, 0, pending.Documents, null, 0, 0,
                totalTimer.ElapsedMilliseconds, 0,
                new PipelineActivity(
                    "wave:resume", "resume", "started",
                    "Picking up where the last run stopped",
                    Plural(pending.Pages, "page") + " already read and " + Plural(pending.Documents, "document")
                        + " already understood were kept when this run was interrupted. They will not be read again.",
                    0, null, null, null, null, 0, 0, 0, null, 0, 0, null, null, null),
                null, 0, false, null, false, null, 0, 0));
        }

        // Pages go first to the speculative reader; if streaming is chosen below, offerPages is
        // replaced, so only one consumer receives them.
        Action<IReadOnlyList<PreparedPage>>? offerPages = null;
        if (speculativeUnderstanding is not null)
            offerPages = speculativeUnderstanding.Offer;

        // Streaming is used only when StreamsUnderstanding allows it, and it is told whether
        // speculative or homogeneous work is in play; await using disposes it on every path.
        await using var streamed = StreamsUnderstanding(
            files.Length,
            documentTypes.Count,
            maxDocumentsToUnderstand,
            journal,
            reprocessSources != null,
            learningFramesOnly,
            semanticScope,
            speculativeUnderstanding != null | homogeneousLabRequested,
            truthSupplied.Count,
            separationMode,
            separationBarcodeText)
            ? new StreamedUnderstanding(journal, UnderstandStreamAsync, cancellationToken)
            : null;
        if (streamed is not null)
            offerPages = streamed.Offer;

        PreparedPageStream prepared;
        try
        {
            prepared = await PreparePagesAsync(files, stopLinked?.Token ?? cancellationToken, progress, journal, claimWorkRoot, releaseWorkRoot, reprocessSources, false, false, null, semanticScope, learningFramesOnly, offerPages, readBarcodes);
            // Timings kept by the journal are combined ahead of this batch's own timings.
            if (journal is IPreparationTimingsJournal timingsJournal && timingsJournal.PreparationTimings() is { } preparationTimings)
                prepared = prepared with { Timings = PipelineTimings.Combine(preparationTimings, prepared.Timings) };
            // FinishAsync sits inside the try, so if it fails the speculative reader is still
            // disposed.
            if (streamed is not null)
                await streamed.FinishAsync();
        }
        catch
        {
            // The finally below is not reached from here, so the speculative reader is disposed
            // before the exception is rethrown.
            if (speculativeUnderstanding is not null)
                await speculativeUnderstanding.DisposeAsync();
            throw;
        }

        try
        {
            // With streaming, the finish uses the streamed final journal and pass; without it, the
            // original journal and a null pass.
            return await FinishBatchAsync(prepared, streamed?.FinalJournal ?? journal, progress, streamed?.Final, cancellationToken);
        }
        finally
        {
            // Release runs in its own try so that a failing release callback still lets the
            // speculative reader be disposed.
            try
            {
                releaseWorkRoot?.Invoke(prepared.BatchId);
            }
            finally
            {
                if (speculativeUnderstanding is not null)
                {
                    await speculativeUnderstanding.DisposeAsync();
                    // Counts are read after disposal, so they reflect every offer made during the
                    // batch.
                    var (offered, reused, refused) = speculativeUnderstanding.Snapshot();
                    EngineLog.Write($"Lab CPU-OCR semantic overlap offered {offered}, reused {reused}, and refused {refused} speculative source read(s).");
                }
            }
        }

        // A prepared page read ahead of the whole batch is discovered under its own document scope.
        Task<SemanticDiscoveryResult> DiscoverSpeculativelyAsync(IReadOnlyList<PageResult> pages, CancellationToken token) =>
            session.DiscoverDocument(pages, token);

        // A streamed prefix is understood as a batch of its own, reporting no progress.
        Task UnderstandStreamAsync(PreparedPageStream prefix, IWaveJournal prefixJournal, StreamedUnderstanding.Pass pass, CancellationToken token) =>
            session.ProcessStreamedPrefix(prefix, prefixJournal, pass, token);

        Task<ProcessResult> FinishBatchAsync(PreparedPageStream preparation, IWaveJournal? batchJournal, Action<PipelineProgress>? batchProgress, StreamedUnderstanding.Pass? pass, CancellationToken token) =>
            session.ProcessPreparedAsync(preparation, batchJournal, batchProgress, pass, token);
    }

    /// <summary>
    /// Called when the processor reader timed out: logs and registers the fallback, reads with the
    /// fast readers, and appends a review warning to their result.
    /// </summary>
    static async Task<SemanticExtractionResult> ReadWithFastReadersAfterTimeoutAsync(int pages, Exception error, Func<Task<SemanticExtractionResult>> readFaster)
    {
        EngineLog.Write($"The document reader on the processor gave a {pages}-page document no answer in its time limit ({EngineLogTerm.Kind(error)}); the fast readers read it and it goes to review.");
        FallbackRegister.Take("processor-model-fast-readers", "document-reader", error);
        var result = await readFaster();
        // Null warnings from the fast read count as empty, and the review warning is always added
        // last.
        return result with
        {
            Warnings =
            [
                .. result.Warnings ?? Array.Empty<string>(),
                "The document reader on the processor did not answer in its time limit; this document was read by the fast readers. Check its fields against the page."
            ]
        };
    }
}
