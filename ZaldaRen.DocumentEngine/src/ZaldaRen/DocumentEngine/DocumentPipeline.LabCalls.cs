/*
 * Holds the pipeline's capacity figures, the gates for lab-only reading paths, the release of
 * graphics-card lanes, and a set of lab commands that forward straight to the semantic client.
 * ReadBootstrapTableWithBoundedRegionsAsync asks ShouldUseBoundedBootstrapTableRegions whether to
 * try the bounded reader, and falls back to the whole-table delegate whenever that path is off,
 * finds too few regions or fails. ReleaseCardsAsync starts the reader, OCR, table and field
 * releases together under one shared limit, then folds their counts into a log line and an answer
 * object. Each lab command first requires ZALDAREN_LAB_HEADER_GROUP_CLASSIFICATION to be exactly
 * "1", and most members dereference _semantic or _ocr with the null-forgiving operator, so those
 * fields must be set before the members are used.
 */
using System.Diagnostics;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline : IDisposable
{
    /// <summary>
    /// Both capacity properties read _semantic through the null-forgiving operator, so reading them
    /// before the semantic client is set throws NullReferenceException rather than returning a
    /// default.
    /// </summary>
    internal int PlannedSemanticConcurrency => _semantic!.PlannedConcurrency;
    internal int SemanticReaderAdmissionWidth =>
        _semantic!.ReaderAdmissionWidth;

    /// <summary>How many independent document readings may run at once now: a slot of every reader that serves now.</summary>
    internal int IndependentReadingsAtOnce => SemanticReaderAdmissionWidth;

    /// <summary>
    /// Floors the figure at 1 so a zero or negative semantic concurrency still plans one unit: 0
    /// gives 1, -3 gives 1, 6 gives 6.
    /// </summary>
    internal static int PlanUnderstandingUnitConcurrency(int semanticConcurrency) =>
        Math.Max(1, semanticConcurrency);

    /// <summary>
    /// Returns 0 to mean no faster processor batching, otherwise a count of documents to read at
    /// once. An explicit integer in the environment variable wins and is clamped to 1..16, so "40"
    /// gives 16 and "0" gives 1; an unset or non-integer value falls back to SupplementalCapacity
    /// clamped to 1..4, so a capacity of 8 gives 4.
    /// </summary>
    private int FasterProcessorDocumentsAtOnce(
        int configuredTypes,
        SemanticWorkContext scope)
    {
        // The preference test is an ordinal, case-sensitive string comparison, so "Faster" or null
        // also returns 0. Any helper applying to this scope turns the batching off as well.
        if (scope.ExtractionPreference != "faster" ||
            !ReaderOnProcessor ||
            HelpersForExecution(_helpers, scope) is { Count: > 0 })
            return 0;
        if (int.TryParse(
            Environment.GetEnvironmentVariable(FasterDocumentsAtOnceVariable),
            out var configured))
            return Math.Clamp(configured, 1, 16);
        return Math.Clamp(SupplementalCapacity, 1, 4);
    }

    /// <summary>
    /// True only when the lab is on and nothing is configured; a single configured document type or
    /// helper is enough to turn the homogeneous waves off.
    /// </summary>
    internal static bool ShouldUseHomogeneousUnderstandingWaves(
        bool labEnabled,
        int configuredDocumentTypeCount,
        int configuredHelperCount) =>
        labEnabled &&
        configuredDocumentTypeCount == 0 &&
        configuredHelperCount == 0;

    /// <summary>
    /// Both readers must be available. Any configured value other than exactly "0", null included,
    /// keeps the retirement on, so only an explicit "0" disables it.
    /// </summary>
    internal static bool ShouldRetireOcrBeforeSemantic(
        bool ocrAvailable,
        bool semanticAvailable,
        string? configuredValue) =>
        ocrAvailable &&
        semanticAvailable &&
        configuredValue != "0";

    /// <summary>
    /// The suffix is added only for exactly "1"; any other value, null included, leaves the reader
    /// identity unchanged.
    /// </summary>
    internal static string BoundedBootstrapTableReaderIdentitySuffix(
        string? labValue) =>
        labValue == "1" ? " · lab bounded bootstrap tables" : "";

    /// <summary>
    /// All five conditions must hold. The page check comes last, so &amp;&amp; skips it whenever a
    /// cheaper flag already fails.
    /// </summary>
    internal static bool ShouldUseBoundedBootstrapTableRegions(
        string? labValue,
        bool freshBootstrap,
        bool hasLineItems,
        int configuredHelperCount,
        IReadOnlyList<PageResult>? pages) =>
        labValue == "1" &&
        freshBootstrap &&
        hasLineItems &&
        configuredHelperCount == 0 &&
        IsDenseMultiPageTableForBoundedAnswers(pages);

    /// <summary>
    /// Every route other than a successful bounded read ends in readWholeTable: the gate is off,
    /// building the evidence fails, the evidence has at most one region, or the bounded read fails.
    /// For example, evidence with three regions whose bounded read throws InvalidDataException logs
    /// the type name and returns the whole-table result.
    /// </summary>
    internal static async Task<IReadOnlyList<SemanticLineItem>>
        ReadBootstrapTableWithBoundedRegionsAsync(
            string? labValue,
            bool freshBootstrap,
            bool hasLineItems,
            int configuredHelperCount,
            IReadOnlyList<PageResult>? pages,
            Func<
                CancellationToken,
                Task<IReadOnlyList<SemanticLineItem>>> readWholeTable,
            Func<CancellationToken, Task<ExtractionEvidence>>
                buildBoundedEvidence,
            Func<
                ExtractionEvidence,
                CancellationToken,
                Task<IReadOnlyList<SemanticLineItem>>> readBoundedRegions,
            CancellationToken cancellationToken)
    {
        if (!ShouldUseBoundedBootstrapTableRegions(
            labValue,
            freshBootstrap,
            hasLineItems,
            configuredHelperCount,
            pages))
            return await readWholeTable(cancellationToken);
        ExtractionEvidence evidence;
        // The filter lets OperationCanceledException escape only when this method's own token was
        // cancelled. A cancellation raised by some other token inside the delegate counts as an
        // ordinary failure and falls back to the whole-table reader.
        try
        {
            evidence = await buildBoundedEvidence(cancellationToken);
        }
        catch (Exception exception) when (
            exception is not OperationCanceledException ||
            !cancellationToken.IsCancellationRequested)
        {
            // Only the exception's type name goes to standard error; the message and stack are not
            // written.
            Console.Error.WriteLine(
                $"Lab bounded bootstrap table reader declined after " +
                $"{exception.GetType().Name}; using the whole-table reader.");
            return await readWholeTable(cancellationToken);
        }
        // With zero or one region, splitting gains nothing over reading the whole table, so the
        // bounded reader is not called.
        if (evidence.Regions.Count <= 1)
            return await readWholeTable(cancellationToken);
        try
        {
            // If the bounded read throws, any rows it had produced are discarded and the whole
            // table is read again from the start.
            return await readBoundedRegions(evidence, cancellationToken);
        }
        catch (Exception exception) when (
            exception is not OperationCanceledException ||
            !cancellationToken.IsCancellationRequested)
        {
            Console.Error.WriteLine(
                $"Lab bounded bootstrap table reader declined after " +
                $"{exception.GetType().Name}; using the whole-table reader.");
            return await readWholeTable(cancellationToken);
        }
    }

    /// <summary>
    /// Releases the graphics cards held by the reader, OCR, table and
    /// field lanes, waiting up to the drain limit for lanes still busy.
    /// </summary>
    internal async Task<object> ReleaseCardsAsync(CancellationToken cancellationToken)
    {
        // All four release tasks are started before any is awaited and each gets the same limit,
        // so they drain side by side and the wait is bounded by roughly the slowest group, not by
        // the sum of all four.
        var timeout = CardReleaseDrainLimit;
        Task<IReadOnlyList<(string Lane, SemanticExtractionClient.CardRelease State)>> readers =
            _semantic!.ReleaseCardsAsync(timeout, cancellationToken);
        // OfType drops a null pool, and Distinct, under default equality, stops a pool only once
        // when both fields refer to the same object.
        var pools = new[] { _finiteOcr, LocalSharedOcr }
            .OfType<ILocalPageReader>()
            .Distinct();
        var ocr = Task.WhenAll(pools.Select(pool => StopOcrLanesWhenFreeAsync(
            pool.StopIdleLanesAsync,
            () => pool.HasPagesInFlight,
            timeout,
            cancellationToken)));
        // A missing supplemental pool reports (0, 0), so the summary always carries a count for
        // every lane group.
        var tables = _supplemental is { } sp
            ? sp.ReleaseCardLanesAsync(timeout, cancellationToken)
            : Task.FromResult((0, 0));
        // Volatile.Read takes one fresh read of a field another thread may set; the pattern
        // variable keeps that single value for the call.
        var fields = Volatile.Read(ref _layoutFieldReaderPool) is { } fp
            ? fp.ReleaseCardLanesAsync(timeout, cancellationToken)
            : Task.FromResult((0, 0));
        // Awaiting every task first means the .Result reads below never block. If any release
        // throws, the exception surfaces here and nothing is logged or returned.
        await Task.WhenAll(readers, ocr, tables, fields);
        var rs = readers.Result;
        (int Stopped, int Busy) u = tables.Result, f = fields.Result;
        // OCR stops are summed across the pools, while OCR busy is true if any single pool still
        // had pages in flight at its limit.
        int rStopped = rs.Count(one => one.State == SemanticExtractionClient.CardRelease.Stopped),
            rBusy = rs.Count(one => one.State == SemanticExtractionClient.CardRelease.Busy),
            oStopped = ocr.Result.Sum(pool => pool.Stopped);
        var oBusy = ocr.Result.Any(pool => pool.Busy);
        EngineLog.Write(
            $"Graphics cards released on request: {rStopped} reader(s) " +
            $"stopped ({rBusy} still reading), {oStopped} OCR lane(s) " +
            $"stopped (pages still being read: {oBusy}), {u.Stopped} " +
            $"table lane(s) stopped ({u.Busy} still reading), " +
            $"{f.Stopped} Selmetec Extract lane(s) stopped ({f.Busy} " +
            $"still reading). The next work starts them again.");
        // The anonymous object's property names are the field names a caller sees. For example,
        // zero busy readers, no busy OCR pool, one busy table lane and zero busy field lanes gives
        // busy = true.
        return new
        {
            readersStopped = rStopped,
            readersBusy = rBusy,
            ocrLanesStopped = oStopped,
            ocrBusy = oBusy,
            tableLanesStopped = u.Stopped,
            tableLanesBusy = u.Busy,
            fieldLanesStopped = f.Stopped,
            fieldLanesBusy = f.Busy,
            // Busy is the ONLY truth: a stopped reader or lane is
            // running again by the time a client asks, so no count of
            // stop could answer "has work begun?"
            busy = rBusy > 0 || oBusy || u.Busy > 0 || f.Busy > 0,
            placement = GraphicsPlacementDiagnostics.Describe(null)
        };
    }

    /// <summary>
    /// Stops the OCR pool's idle graphics-card lanes, repeating while
    /// pages are still being read until the pool is free or the limit
    /// lapses. A lane still busy at the limit is left running and the
    /// pool is reported as busy.
    /// </summary>


    internal static async Task<(int Stopped, bool Busy)> StopOcrLanesWhenFreeAsync(
        Func<Task<int>> stopIdleLanes,
        Func<bool> pagesInFlight,
        TimeSpan limit,
        CancellationToken cancellationToken)
    {
        // Stops idle lanes once straight away, then polls every 200 ms while pages are in flight
        // and the limit has not passed. With a 2 s limit and pages finishing at 450 ms, it stops
        // at 0, 200, 400 and 600 ms, sees the pool free, and does one final stop. The limit can be
        // overrun by at most one delay and one stop call.
        var clock = Stopwatch.StartNew();
        int stopped = await stopIdleLanes();
        while (pagesInFlight() && clock.Elapsed < limit)
        {
            // The delay honours the token, so cancellation ends the wait with
            // TaskCanceledException instead of returning counts.
            await Task.Delay(200, cancellationToken);
            stopped += await stopIdleLanes();
        }
        // Busy is checked again after the loop. The final stop runs only when the pool is free; a
        // pool still reading at the limit keeps its remaining lanes.
        var busy = pagesInFlight();
        if (!busy)
            stopped += await stopIdleLanes();
        return (stopped, busy);
    }

    /// <summary>
    /// Header-group classification in isolation (lab-only): one call per
    /// supplied header group, in parallel, each timed.
    /// </summary>
    internal async Task<IReadOnlyList<LabHeaderGroupNameResult>> ClassifyLabHeaderGroupsAsync(
        IReadOnlyList<string[]> groups,
        CancellationToken cancellationToken)
    {
        // The variable is read on every call, so the lab commands follow its current value without
        // a restart, and only the exact string "1" enables them. Because this method is async, the
        // refusal reaches the caller through the returned task.
        if (Environment.GetEnvironmentVariable(
            "ZALDAREN_LAB_HEADER_GROUP_CLASSIFICATION") != "1")
            throw new InvalidOperationException(
                "Header-group classification is a lab-only command.");
        // All group calls start together. Task.WhenAll keeps results in input order, and index + 1
        // gives each group a 1-based number. Each stopwatch starts inside its own lambda, so it
        // times that one call, including any queueing inside the client.
        return await Task.WhenAll(groups.Select(async (headers, index) =>
        {
            var stopwatch = Stopwatch.StartNew();
            // One failing call faults the whole WhenAll, and no partial list is returned.
            var name = await _semantic!.ClassifyDocumentGroupAsync(
                headers,
                cancellationToken);
            return new LabHeaderGroupNameResult(
                index + 1,
                name,
                stopwatch.Elapsed.TotalMilliseconds);
        }));
    }

    /// <summary>
    /// Document-list classification in isolation (lab-only).
    /// </summary>
    internal Task<IReadOnlyList<string>> ClassifyLabDocumentListAsync(
        IReadOnlyList<string> headers,
        CancellationToken cancellationToken)
    {
        if (Environment.GetEnvironmentVariable(
            "ZALDAREN_LAB_HEADER_GROUP_CLASSIFICATION") != "1")
            throw new InvalidOperationException(
                "Document-list classification is a lab-only command.");
        // The client's task is returned without await, so the lab gate above throws synchronously
        // at the call site rather than inside a returned task. The other non-async lab commands
        // below behave the same way.
        return _semantic!.ClassifyDocumentListAsync(
            headers,
            cancellationToken);
    }

    internal Task<IReadOnlyList<string>>
        DiscoverLabDocumentTypeVocabularyAsync(
            IReadOnlyList<string> headers,
            CancellationToken cancellationToken)
    {
        if (Environment.GetEnvironmentVariable(
            "ZALDAREN_LAB_HEADER_GROUP_CLASSIFICATION") != "1")
        {
            throw new InvalidOperationException(
                "Document-type vocabulary discovery is a lab-only " +
                "command.");
        }
        return _semantic!.DiscoverDocumentTypesFromListAsync(
            headers,
            cancellationToken);
    }

    /// <summary>
    /// Header-group classification in isolation (lab-only) that also
    /// returns a document-type noun for each group.
    /// </summary>
    internal async Task<IReadOnlyList<LabDetailedDocumentTypeResult>>
        ClassifyLabHeaderGroupsDetailedAsync(
            IReadOnlyList<string[]> groups,
            CancellationToken cancellationToken)
    {
        if (Environment.GetEnvironmentVariable(
            "ZALDAREN_LAB_HEADER_GROUP_CLASSIFICATION") != "1")
            throw new InvalidOperationException(
                "Detailed group classification is a lab-only command.");
        // Like the plain group classification, the calls run concurrently and results are numbered
        // from 1 in input order, here carrying the type and subtype separately.
        return await Task.WhenAll(groups.Select(async (headers, index) =>
        {
            var stopwatch = Stopwatch.StartNew();
            var result =
                await _semantic!.ClassifyDocumentGroupDetailedAsync(
                    headers,
                    cancellationToken);
            return new LabDetailedDocumentTypeResult(
                index + 1,
                result.Type,
                result.Subtype,
                stopwatch.Elapsed.TotalMilliseconds);
        }));
    }

    /// <summary>
    /// Batched document-type discovery (lab-only), one batch after
    /// another, followed by one consolidation of every batch's
    /// candidates; each step is timed.
    /// </summary>
    internal async Task<LabDocumentTypeVocabularyExperimentResult>
        DiscoverLabDocumentTypeVocabularyBatchesAsync(
            IReadOnlyList<string[]> batches,
            CancellationToken cancellationToken)
    {
        if (Environment.GetEnvironmentVariable(
            "ZALDAREN_LAB_HEADER_GROUP_CLASSIFICATION") != "1")
        {
            throw new InvalidOperationException(
                "Batched vocabulary discovery is a lab-only command.");
        }
        // The total stopwatch covers every batch and the consolidation, so it is at least the sum
        // of the per-batch times and the final time.
        var total = Stopwatch.StartNew();
        var batchResults = new List<LabDocumentTypeBatchResult>();
        // Batches run strictly one after another, each awaited before the next starts. Each result
        // records its 1-based number and how many headers it held.
        foreach (var entry in batches.Select(
            static (headers, index) => (Headers: headers, Index: index)))
        {
            var elapsed = Stopwatch.StartNew();
            var categories = await _semantic!
                .DiscoverDetailedDocumentTypesFromListAsync(
                    entry.Headers,
                    cancellationToken);
            batchResults.Add(new LabDocumentTypeBatchResult(
                entry.Index + 1,
                entry.Headers.Length,
                categories,
                elapsed.Elapsed.TotalMilliseconds));
        }
        var finalElapsed = Stopwatch.StartNew();
        // Candidates are flattened in batch order. Consolidation still runs once when there are no
        // batches, and then receives an empty array.
        var finalVocabulary =
            await _semantic!.ConsolidateDocumentTypeVocabularyAsync(
                batchResults.SelectMany(batch => batch.DocumentTypes)
                    .ToArray(),
                cancellationToken);
        // The third figure times only the consolidation step, not the batches.
        return new LabDocumentTypeVocabularyExperimentResult(
            batchResults,
            finalVocabulary,
            finalElapsed.Elapsed.TotalMilliseconds,
            total.Elapsed.TotalMilliseconds);
    }

    /// <summary>
    /// Vocabulary consolidation in isolation (lab-only): merges the
    /// candidate document types into the final vocabulary.
    /// </summary>
    internal Task<IReadOnlyList<string>>
        ConsolidateLabDocumentTypeVocabularyAsync(
            IReadOnlyList<LabDocumentTypeCandidate> candidates,
            CancellationToken cancellationToken)
    {
        if (Environment.GetEnvironmentVariable(
            "ZALDAREN_LAB_HEADER_GROUP_CLASSIFICATION") != "1")
        {
            throw new InvalidOperationException(
                "Vocabulary consolidation is a lab-only command.");
        }
        return _semantic!.ConsolidateDocumentTypeVocabularyAsync(
            candidates,
            cancellationToken);
    }

    internal Task<string> ClassifyLabKnownOrNewTypeAsync(
        LabKnownOrNewTypeRequest request,
        CancellationToken cancellationToken)
    {
        if (Environment.GetEnvironmentVariable(
            "ZALDAREN_LAB_HEADER_GROUP_CLASSIFICATION") != "1")
            throw new InvalidOperationException(
                "Known-or-new classification is a lab-only command.");
        // The header and known types from the request are passed through unchanged, and the
        // client's string is returned as is.
        return _semantic!.ClassifyKnownOrNewAsync(
            request.Header,
            request.KnownTypes,
            cancellationToken);
    }

    internal Task<IReadOnlyList<int?>> CountLabTokensAsync(
        IReadOnlyList<string> texts,
        CancellationToken cancellationToken)
    {
        if (Environment.GetEnvironmentVariable(
            "ZALDAREN_LAB_HEADER_GROUP_CLASSIFICATION") != "1")
            throw new InvalidOperationException(
                "Corpus token counting is a lab-only command.");
        // The client's list, with one nullable count per entry, is returned without changes.
        return _semantic!.CountTokensAsync(texts, cancellationToken);
    }

    /// <summary>
    /// Useful-field discovery in isolation (lab-only) over the request's
    /// example texts for one document type.
    /// </summary>
    internal Task<LabUsefulFieldDiscoveryResult> DiscoverLabUsefulFieldsAsync(
        LabUsefulFieldDiscoveryRequest request,
        CancellationToken cancellationToken)
    {
        if (Environment.GetEnvironmentVariable(
            "ZALDAREN_LAB_HEADER_GROUP_CLASSIFICATION") != "1")
            throw new InvalidOperationException(
                "Useful-field discovery is a lab-only command.");
        // Only the document type and examples come from the request; the last two arguments are
        // fixed at null and false for this command.
        return _semantic!.DiscoverUsefulFieldsFromExamplesAsync(
            request.DocumentType,
            request.Examples,
            cancellationToken,
            null,
            false);
    }

    /// <summary>
    /// Batched scalar extraction from OCR text in isolation (lab-only).
    /// </summary>
    internal Task<IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>>>
        ExtractLabBatchedScalarsAsync(
            LabBatchedScalarExtractionRequest request,
            CancellationToken cancellationToken)
    {
        if (Environment.GetEnvironmentVariable(
            "ZALDAREN_LAB_HEADER_GROUP_CLASSIFICATION") != "1")
            throw new InvalidOperationException(
                "Batched scalar extraction is a lab-only command.");
        return _semantic!.ExtractBatchedScalarsFromOcrAsync(
            request,
            cancellationToken);
    }

    internal Task<IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>>>
        ExtractLabParallelScalarsAsync(
            LabParallelScalarExtractionRequest request,
            CancellationToken cancellationToken)
    {
        if (Environment.GetEnvironmentVariable(
            "ZALDAREN_LAB_HEADER_GROUP_CLASSIFICATION") != "1")
            throw new InvalidOperationException(
                "Parallel scalar extraction is a lab-only command.");
        return _semantic!.ExtractParallelScalarsFromOcrAsync(
            request,
            cancellationToken);
    }

    /// <summary>
    /// The async body means the gate's refusal arrives through the returned task, unlike the
    /// non-async lab commands.
    /// </summary>
    internal async Task<IReadOnlyDictionary<string, IReadOnlyList<LabLineItemValue>>>
        ExtractLabParallelLineItemsAsync(
            LabParallelLineItemExtractionRequest request,
            CancellationToken cancellationToken)
    {
        if (Environment.GetEnvironmentVariable(
            "ZALDAREN_LAB_HEADER_GROUP_CLASSIFICATION") != "1")
            throw new InvalidOperationException(
                "Parallel line-item extraction is a lab-only command.");
        // Documents with pages are read from each page's line-item text
        // instead of their own OCR text.
        var prepared = request with
        {
            Documents = request.Documents.Select(document =>
                document.Pages is { Count: > 0 }
                    ? document with
                    {
                        OcrText = string.Join(
                            "\n\n",
                            document.Pages.Select((page, index) =>
                                $"--- DOCUMENT PAGE {index + 1} OF " +
                                $"{document.Pages.Count} ---\n" +
                                BuildLineItemText(page)))
                    }
                    : document).
                    ToArray()
        };
        // The prepared documents, not the originals, are sent, so paged documents are read from
        // the rebuilt page text. For two pages the text is "--- DOCUMENT PAGE 1 OF 2 ---\n" plus
        // the first page's line-item text, a blank line, then the same header with 2 for the
        // second page.
        var candidates = await _semantic!
            .ExtractParallelLineItemsFromOcrAsync(
                prepared,
                cancellationToken);
        // Ids are matched ordinally and case-sensitively. Two documents with the same Id make
        // ToDictionary throw ArgumentException before any result is built.
        var byId = prepared.Documents.ToDictionary(
            static document => document.Id,
            StringComparer.Ordinal);
        // Results for a known paged document go through ToLineItem with their index and pages,
        // using a fixed 0.5 as the fifth argument, and then through
        // ApplyProvedPrintedItemCodeDescriptions. The rows are rebuilt with the evidence text
        // taken by position from the original items, so ApplyProvedPrintedItemCodeDescriptions
        // must keep order and return no more rows than it received. Results for unknown ids or
        // documents without pages pass through unchanged.
        return candidates.ToDictionary(
            static entry => entry.Key,
            entry => byId.TryGetValue(entry.Key, out var document) &&
                document.Pages is { Count: > 0 }
                ? (IReadOnlyList<LabLineItemValue>)
                    ApplyProvedPrintedItemCodeDescriptions(
                        entry.Value.Select((item, index) =>
                            ToLineItem(
                                new SemanticLineItem(
                                    item.Description,
                                    item.Quantity,
                                    item.UnitPrice,
                                    item.Amount,
                                    0.5,
                                    item.EvidenceText),
                                index,
                                document.Pages)).ToArray(),
                        document.Pages)
                    .Select((row, index) => new LabLineItemValue(
                        row.Description,
                        row.Quantity,
                        row.UnitPrice,
                        row.Amount,
                        entry.Value[index].EvidenceText))
                    .ToArray()
                : entry.Value,
            StringComparer.Ordinal);
    }

    /// <summary>
    /// Field-candidate discovery in isolation (lab-only) over the
    /// request's example texts.
    /// </summary>
    internal Task<LabUsefulFieldDiscoveryResult>
        DiscoverLabFieldCandidatesAsync(
            LabUsefulFieldDiscoveryRequest request,
            CancellationToken cancellationToken)
    {
        if (Environment.GetEnvironmentVariable(
            "ZALDAREN_LAB_HEADER_GROUP_CLASSIFICATION") != "1")
            throw new InvalidOperationException(
                "Field-candidate discovery is a lab-only command.");
        // Unlike useful-field discovery, only the type, examples and token are passed here.
        return _semantic!.DiscoverFieldCandidatesFromExamplesAsync(
            request.DocumentType,
            request.Examples,
            cancellationToken);
    }

    internal Task<LabUsefulFieldDiscoveryResult> CurateLabUsefulFieldsAsync(
        LabUsefulFieldCurationRequest request,
        CancellationToken cancellationToken)
    {
        if (Environment.GetEnvironmentVariable(
            "ZALDAREN_LAB_HEADER_GROUP_CLASSIFICATION") != "1")
            throw new InvalidOperationException(
                "Useful-field curation is a lab-only command.");
        // The whole curation request is handed to the client, and its result is returned without
        // changes.
        return _semantic!.CurateUsefulFieldsAsync(request, cancellationToken);
    }

    internal Task<LabUsefulFieldDiscoveryResult> ReconcileLabUsefulFieldsAsync(
        LabUsefulFieldReconciliationRequest request,
        CancellationToken cancellationToken)
    {
        if (Environment.GetEnvironmentVariable(
            "ZALDAREN_LAB_HEADER_GROUP_CLASSIFICATION") != "1")
            throw new InvalidOperationException(
                "Useful-field reconciliation is a lab-only command.");
        // The whole reconciliation request is handed to the client in the same way as curation.
        return _semantic!.ReconcileUsefulFieldsAsync(request, cancellationToken);
    }

    /// <summary>
    /// Builds a fresh snapshot from the current state of the OCR reader, semantic client and
    /// workstation ceiling on every call. It needs _ocr and _semantic to be set, because both are
    /// dereferenced through the null-forgiving operator.
    /// </summary>
    public EngineHealth Health() =>
        new(
            EngineVersion,
            "Local OCR",
            "Local barcode recognition",
            _ocr!.IsAvailable,
            _ocr.Detail,
            "Local document understanding",
            _semantic!.IsAvailable,
            _semantic.PublicDetail,
            AdvertisedCommands,
            _semantic.ReaderIdentity,
            _ocr.RecognizerIdentity,
            _ocr.RecognizerIdentity,
            _ocr.LaneState,
            WorkstationCeiling.State);

    /// <summary>
    /// The TimeoutException from WaitAsync and any warm-up failure are swallowed, but cancellation
    /// and OutOfMemoryException propagate, so a cancelled caller gets an exception instead of a
    /// health answer.
    /// </summary>
    public async Task<EngineHealth> WaitForOcrReadyAsync(
        CancellationToken cancellationToken)
    {
        // Waits at most the warm-up limit; a timeout or a failed warm-up
        // still answers with the current health.
        try
        {
            await _ocr!.Ready.WaitAsync(OcrWarmupWaitLimit, cancellationToken);
        }
        catch (TimeoutException)
        {
        }
        catch (Exception exception) when (
            exception is not OperationCanceledException and
                not OutOfMemoryException)
        {
        }
        return Health();
    }

    /// <summary>
    /// Waits until the page reader that a background re-read's field reading rests on has warmed;
    /// a failed warm-up lets the re-read go on and meet its own failure.
    /// </summary>
    internal async Task FieldReaderReadyAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Unlike WaitForOcrReadyAsync, there is no time limit: this waits until warm-up ends
            // or the token is cancelled, and it returns at once when no OCR reader is set.
            if (_ocr is not null) await _ocr.Ready.WaitAsync(cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException and not OutOfMemoryException)
        {
        }
    }
}
