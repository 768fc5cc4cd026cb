/*
 * Reads a document's table rows through a text model and picks one of several routes. If the
 * single line-items field has a learned table plan, each page is read with a planned prompt and
 * format. When the plan asks for it, an ordinary reading runs first and wins unless the planned
 * reading is safer. Without a plan, the route depends on whether the reader takes images, how many
 * text regions exist, and whether an image cross-check applies. Separate helpers trim page images
 * to fit a 16384-token slot, and retire a runtime generation under the startup gate and runtime
 * lock.
 */
using System.Text.Json;
using ZaldaRen.CloudSemanticProtocol;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Sends bounded field-reading requests to the configured text model.
///
/// This client does not know document vocabulary. Callers pass a field
/// schema and already-read evidence; normalization stays deterministic.
/// </summary>
sealed partial class SemanticExtractionClient : IDisposable
{
    /// <summary>
    /// Returns one LineItemAnswer whose FilledBound tells whether some reading hit the row bound.
    /// Exceptions from the planned route propagate unless an ordinary reading already exists to
    /// fall back on.
    /// </summary>
    public async Task<LineItemAnswer> ExtractAllLineItemsAsync(
        IReadOnlyList<string> imagePaths,
        DocumentTypeSchema documentType,
        IReadOnlyList<string> regions,
        IReadOnlyList<string>? pageOcrTexts,
        bool evidenceIsComplete,
        CancellationToken cancellationToken,
        SemanticWorkContext? workContext = null)
    {
        // Single throws unless exactly one field has kind "line-items", so a schema with none or
        // two fails here before any model call.
        var planningField = documentType.Fields.Single(field =>
            field.Kind == "line-items");
        if (planningField.TableReadingPlan is { } plan)
        {
            plan.Validate();
            // Stays null unless the plan preserves rows and numbers. The catch filter and the
            // final merge test this to tell whether a fallback exists.
            LineItemAnswer? generic = null;
            if (plan.PreserveRowsAndNumbers)
            {
                // The ordinary reading uses a copy of the schema whose line-items field has no
                // plan or reading instruction, so the model reads the table without the learned
                // guidance.
                var schema = documentType with
                {
                    Fields = documentType.Fields.Select(field =>
                            field.Kind != "line-items"
                                ? field
                                : field with
                                {
                                    TableReadingPlan = null,
                                    ReadingInstruction = null
                                })
                        .ToArray()
                };
                generic = await ExtractLineItemsAsync(
                    schema, regions, imagePaths,
                    evidenceIsComplete, cancellationToken, workContext,
                    pageOcrTexts);
                // A reading that reached the row bound is returned as is, and no planned reading
                // is attempted.
                if (generic.FilledBound)
                {
                    return generic;
                }
            }
            var rows = new List<LineItemAnswer>();
            // Per-page OCR text is preferred; the regions are used only when that list is null or
            // empty. Page indexes then refer to whichever list was chosen.
            var texts = pageOcrTexts is { Count: > 0 } pageTexts
                ? pageTexts
                : regions;
            LineItemAnswer tableAnswer;
            try
            {
                // Only pages with meaningful text are read. For example, with texts ["a", blank,
                // "c"], toRead is [0, 2].
                var toRead = Enumerable.Range(0, texts.Count)
                    .Where(page => HasMeaning(texts[page]))
                    .ToArray();
                // Fails when no page has text, or when an image-and-ocr plan lacks one image per
                // text. For example, 3 texts and 2 images throws even if only page 0 would be
                // read.
                if (toRead.Length == 0 ||
                    plan.Source == "image-and-ocr" &&
                        imagePaths.Count != texts.Count)
                {
                    throw new InvalidDataException(
                        "The learned table plan needs complete matching page evidence.");
                }
                foreach (var page in toRead)
                {
                    // Only an image-and-ocr plan sends the page image; any other source sends the
                    // text alone.
                    var images = plan.Source == "image-and-ocr"
                        ? await PrepareGraniteImagesAsync(
                                [imagePaths[page]], cancellationToken)
                        : Array.Empty<HeavySemanticImageInput>();
                    var planned = await CompleteExtractionResponseAsync<
                            RawLineItemExtraction>(
                        HeavySemanticOperation.ExtractLineItems,
                        images,
                        BuildPlannedTablePrompt(documentType, texts[page]),
                        BuildPlannedTableFormat(plan),
                        cancellationToken,
                        workContext);
                    // The trace logs a SHA-256 of the joined descriptions rather than the
                    // descriptions themselves, so runs can be compared without writing row text to
                    // the log.
                    if (TraceCalls)
                    {
                        EngineLog.Write(
                            $"Planned table model result rows={planned.LineItems.Count} " +
                            $"descriptions_sha256=" +
                            $"{EngineLogTerm.Word(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                                System.Text.Encoding.UTF8.GetBytes(string.Join(
                                    "\n",
                                    planned.LineItems.Select(row =>
                                        row.Description ?? ""))))))}");
                    }
                    rows.Add(ToLineItemAnswer(
                        planned.LineItems,
                        LineItemAnswerBound,
                        planned.Truncated));
                }
                // Page answers are flattened in page order and empty rows are dropped. The result
                // is marked filled if any single page reached the bound.
                var rawRows = rows
                    .SelectMany(answer => answer.Rows)
                    .Where(HasContent)
                    .ToArray();
                // The catch below applies only when a fallback exists, the caller did not cancel,
                // and the model is reachable. Otherwise the exception reaches the caller.
                tableAnswer = new LineItemAnswer(rawRows,
                    rows.Any(answer => answer.FilledBound));
            }
            catch (Exception ex) when (
                generic is not null &&
                !(ex is OperationCanceledException &&
                    cancellationToken.IsCancellationRequested) &&
                ModelReachability.WhyUnreachable(ex) is null)
            {
                EngineLog.Write(
                    $"The learned table plan could not read this document " +
                    $"({EngineLogTerm.Kind(ex)}); the ordinary table reading " +
                    $"was kept.");
                return generic;
            }
            // With no ordinary reading, the planned rows are the result.
            if (generic is null)
            {
                return tableAnswer;
            }
            // If the planned reading hit the bound, the ordinary rows are kept. Otherwise the
            // planned descriptions are transferred onto the ordinary rows, and the ordinary
            // MissedPages carry over while FilledBound is cleared.
            return tableAnswer.FilledBound
                ? generic
                : new LineItemAnswer(
                    TransferPlannedDescriptions(
                        generic.Rows, tableAnswer.Rows, texts),
                    false)
                {
                    MissedPages = generic.MissedPages
                };
        }
        // Without a plan, an image reader with images reads page by page from images, and text
        // regions are not used on this path.
        if (IsImageReader && imagePaths.Count > 0)
        {
            return await ReadTablePagesAsync(
                imagePaths.Count,
                (page, _, token) => ExtractImageLineItemsAsync(
                    imagePaths[page], documentType, token, workContext,
                    LineItemAnswerBound),
                cancellationToken);
        }
        // Chunks are read in parallel (each a separate model call).
        if (regions.Count > 1)
        {
            var answers = await Task.WhenAll(regions.Select(chunk =>
                ExtractLineItemsAsync(
                    documentType, chunk, evidenceIsComplete,
                    cancellationToken, workContext, LineItemAnswerBound)));
            // Rows from all regions are merged into one list, and the answer counts as filled if
            // any region reached the bound.
            return new LineItemAnswer(
                MergeRegionRows([.. answers.Select(answer => answer.Rows)]),
                answers.Any(answer => answer.FilledBound));
        }
        // With zero regions the text read still runs, on an empty string.
        var region = regions.Count == 0 ? string.Empty : regions[0];
        if (TraceCalls)
        {
            Console.Error.WriteLine(
                $"TABLE_IMAGE_ROUTE enabled={TableImageCrossCheckEnabled} images={imagePaths.Count} regions={regions.Count} " +
                $"pages={workContext?.PageCount ?? 0}");
        }
        // The cross-check needs the feature flag, active vision, and a GPU on both the client and
        // the active runtime, along with the image, region and page counts.
        if (ShouldUseTableImageCrossCheck(
                TableImageCrossCheckEnabled,
                _visionActive,
                UsesGpu == true && _activeRuntime?.UsesGpu == true,
                imagePaths.Count,
                regions.Count,
                workContext?.PageCount ?? 0))
        {
            // The image read is passed first and the text read second. The single region goes
            // along so the chooser can compare against it.
            return await PreferImageTableAnswerFirstAsync(
                token => ReadTablePagesAsync(
                    imagePaths.Count,
                    (page, _, pageToken) => ExtractImageLineItemsAsync(
                        imagePaths[page], documentType, pageToken,
                        workContext, LineItemAnswerBound),
                    token),
                token => ExtractLineItemsAsync(
                    documentType, region, evidenceIsComplete, token,
                    workContext, LineItemAnswerBound),
                cancellationToken,
                region);
        }
        return await ExtractLineItemsAsync(
            documentType, region, evidenceIsComplete, cancellationToken,
            workContext, LineItemAnswerBound);
    }

    /// <summary>
    /// Keeps only the page images that fit the reader's token slot beside
    /// the ask's text, preferring the pages the job's learned field
    /// evidence names, then the first and last pages.
    /// </summary>
    async Task<IReadOnlyList<HeavySemanticImageInput>> FitImagesToTokenSlotAsync(
        HeavySemanticOperation operation,
        IReadOnlyList<HeavySemanticImageInput> images,
        string prompt,
        JsonElement legacyFormat,
        CloudSemanticInput? question,
        SemanticWorkContext? workContext,
        CancellationToken cancellationToken)
    {
        // The slot is fixed here, not read from the runtime.
        var tokenSlot = 16384;
        // With a question, the text is measured as the attempt-2 execution plan would build it.
        // Without one, it is the legacy prompt plus the retry wording and legacy format.
        var attempt = question is null
            ? null
            : SharedSemanticReader.WithAttempt(question, 2);
        var enhanced = workContext?.OcrProfile == "enhanced" &&
            attempt is not null &&
            attempt.Focus.ReaderVariant == CloudSemanticReaderVariant.GraniteLineItems;
        var executionPlan = attempt is null
            ? null
            : SharedSemanticReader.Build(operation, attempt, true, enhanced);
        var text = ZaldaRen.SemanticReader.GraniteModelTransport.ModelFacingText(
            executionPlan?.Prompt ?? prompt + RetryWording,
            executionPlan?.ResponseFormat ?? legacyFormat,
            true);
        // The cheap ceiling estimate is tried first, so the token-counting call runs only when the
        // estimate says not all pages fit.
        var estimate = ExtractionBudget.CeilingTokens(text);
        var priority = PriorityOf(images);
        var fitting = PageImagesThatFit(
            estimate, images.Count, tokenSlot, priority);
        if (fitting.Count == images.Count)
        {
            return images;
        }
        // A failed or empty count falls back to the estimate.
        var counted = (await CountTokensAsync(text, cancellationToken))
            .GetValueOrDefault(estimate);
        fitting = PageImagesThatFit(
            counted, images.Count, tokenSlot, priority);
        if (fitting.Count == images.Count)
        {
            return images;
        }
        // Counts how many kept pages came from the learned-evidence priority set. This only
        // chooses the wording of the log line.
        var learned = priority is null
            ? 0
            : fitting.Count(page => priority.Contains(page));
        if (learned > 0)
        {
            EngineLog.Write(
                $"A {EngineLogTerm.Word(operation.ToString())} ask of {images.Count} " +
                $"page images beside {counted} text tokens would not fit the " +
                $"reader's {tokenSlot}-token slot: it reads {fitting.Count} of " +
                $"them, {learned} chosen by the job's learned field evidence, " +
                $"then first and last pages.");
        }
        else
        {
            EngineLog.Write(
                $"A {EngineLogTerm.Word(operation.ToString())} ask of {images.Count} " +
                $"page images beside {counted} text tokens would not fit the " +
                $"reader's {tokenSlot}-token slot: it reads {fitting.Count} of " +
                $"them, first and last pages first.");
        }
        // Returns the kept images in the order PageImagesThatFit lists them, not necessarily page
        // order.
        return [.. fitting.Select(page => images[page])];
    }

    /// <summary>
    /// Stops the given runtime generation if it is still the active one,
    /// before a replacement is admitted.
    /// </summary>
    async Task RetireRuntimeGenerationAsync(
        RuntimeGeneration generation,
        bool stalled)
    {
        // Waiting on the startup gate keeps a new runtime from starting while this one is being
        // stopped. The finally releases it even if stopping throws.
        await _startupGate.WaitAsync();
        try
        {
            var retired = false;
            var processId = -1;
            lock (_runtimeSync)
            {
                // The generation is stopped only if it, its process and its transport are all
                // still the current ones. A generation already replaced is left alone and nothing
                // is logged.
                if (ReferenceEquals(_runtimeGeneration, generation) &&
                    ReferenceEquals(_process, generation.Process) &&
                    ReferenceEquals(_http, generation.Transport))
                {
                    // The process id is read before stopping so the log line can still name it.
                    processId = generation.Process.Id;
                    StopRuntimeUnlocked(generation.UsesGpu);
                    retired = true;
                }
            }
            // Logging happens outside the runtime lock. The stalled flag only picks which recovery
            // path the message names.
            if (retired)
            {
                if (stalled)
                {
                    EngineLog.Write(
                        $"Stalled-runtime recovery retired runtime generation {generation.Number} " +
                        $"(pid {processId}) before admitting its replacement.");
                }
                else
                {
                    EngineLog.Write(
                        $"Lab semantic timeout retired runtime generation {generation.Number} " +
                        $"(pid {processId}) before admitting its replacement.");
                }
            }
        }
        finally
        {
            _startupGate.Release();
        }
    }
}
