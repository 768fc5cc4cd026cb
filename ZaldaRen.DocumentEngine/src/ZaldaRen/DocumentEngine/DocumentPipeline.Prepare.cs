/*
 * Turns a list of source files into recognized pages for one batch. It first checks the caller's
 * options. It then draws every source into page images in a per-batch work folder, reusing
 * journalled or stored images where it may, straightens the pages it can, and reads text and
 * barcodes on each page through a helper dispatch. The result is returned as a PreparedPageStream.
 * The claim and release callbacks bracket the work folder, and any failure releases a taken claim
 * before it is rethrown. A journal, when given, seals drawn sources and successful readings so a
 * later call can reuse them. A reviewed re-read filters and renumbers pages against its frozen
 * frame plan. Enhanced OCR capacity acquired here is ended in the outer finally.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline
{
    /// <summary>
    /// Validation runs before any folder, timer or callback is touched, so a rejected call leaves
    /// nothing behind. The returned stream carries pages in source order, warning lines, timings, a
    /// dispatch report, and counts of dropped and recoverably dropped sources.
    /// </summary>
    public async Task<PreparedPageStream> PreparePagesAsync(
        string[] files,
        CancellationToken cancellationToken,
        Action<PipelineProgress>? progress = null,
        IWaveJournal? journal = null,
        Action<string>? claimWorkRoot = null,
        Action<string>? releaseWorkRoot = null,
        IReadOnlyList<ReviewedReprocessSource>? reprocessSources = null,
        bool requireJournalImages = false,
        bool journalImagesOnly = false,
        string? preparationOwner = null,
        SemanticWorkContext? semanticContext = null,
        bool learningFramesOnly = false,
        Action<IReadOnlyList<PreparedPage>>? recognizedSource = null,
        bool thoroughBarcodes = false)
    {
        // A missing context falls back to the computer default before the mode is resolved against
        // the owner. Every later step reads this resolved context, not the argument.
        semanticContext = ResolveProcessingMode(semanticContext ?? SemanticWorkContext.ComputerDefault(), preparationOwner);
        // Checked before the OCR profile is read, so an invalid learning-frame request fails
        // before any OCR ownership question is raised.
        ValidateLearningFrameSelection(learningFramesOnly, reprocessSources, semanticContext);
        var ocrProfile = semanticContext.OcrProfile;
        // Only the exact profile string selects the enhanced path; any other profile reads through
        // the standard helpers. This flag can still be lowered after capacity is acquired below.
        bool enhancedOcr = ocrProfile == "enhanced";
        // Set only once this call has acquired its own enhanced OCR phase. The outer finally ends
        // a phase only when this holds an operation id.
        string? ownedEnhancedOperation = null;
        try
        {
            // A caller that already owns the shared worker also owns finite OCR
            // readiness. Acquiring it again would nest first-use ownership.
            if (enhancedOcr && !journalImagesOnly && preparationOwner is not null &&
                (!_finiteEnhancedOcr || preparationOwner != _finiteOcrGroup))
            {
                // Reached when an owner asks for enhanced OCR while finite enhanced OCR is off, or
                // when that owner is not the finite OCR group. Nothing has been created at this
                // point.
                throw new InvalidOperationException("Enhanced OCR does not own an exclusive graphics phase.");
            }

            // Lookahead mode only draws and straightens images into the journal and returns no
            // pages, so it needs a journal to seal into.
            if (journalImagesOnly)
            {
                if (journal is null || reprocessSources is not null ||
                    recognizedSource is not null)
                {
                    // A reviewed plan or a per-source callback would have no pages to act on in
                    // this mode, so both are refused.
                    throw new ArgumentException("Image lookahead requires an operational journal and cannot change reviewed or callback preparation.");
                }
            }

            // A downstream recognition wave may begin only from images that the
            // journal has already sealed.
            if (requireJournalImages && (journal is null || journalImagesOnly ||
                reprocessSources is not null))
            {
                // The lookahead mode itself is refused here too, because it returns no pages for a
                // recognition wave to read.
                throw new ArgumentException("A prepared-image recognition wave requires its operational journal.");
            }

            // The callbacks are paired: a one-sided pair would hold the work root
            // without ever letting go of it.
            if ((claimWorkRoot is null) != (releaseWorkRoot is null))
            {
                throw new ArgumentException("Page-work ownership requires both claim and release callbacks.");
            }

            // A re-read filters and renumbers its pages against the plan, so per-source spans
            // built from the drawn order would not describe the pages the caller finally gets.
            if (recognizedSource is not null && reprocessSources is not null)
            {
                throw new ArgumentException(
                    "Incremental source recognition is not available during a reviewed re-read.",
                    nameof(recognizedSource));
            }

            if (reprocessSources is not null)
            {
                if (journal is not null)
                {
                    // A re-read takes its earlier work from the plan's stored images and readings,
                    // never from an acquisition journal.
                    throw new InvalidDataException("A reviewed re-read cannot share an acquisition recovery journal.");
                }

                // The plan is matched to the files by position, so both lists must have the same
                // length.
                if (reprocessSources.Count != files.Length)
                {
                    throw new InvalidDataException("The reviewed re-read source plan no longer matches its source list.");
                }

                // Occurrence ids key page identity and reservations later, so each must be
                // non-blank and distinct under ordinal comparison. For example, two entries both
                // holding "x" are rejected.
                if (reprocessSources.Any(static source => string.IsNullOrWhiteSpace(source.SourceOccurrenceId)) ||
                    reprocessSources.Select(static source => source.SourceOccurrenceId).Distinct(StringComparer.Ordinal).Count() != reprocessSources.Count)
                {
                    throw new InvalidDataException("The reviewed re-read source plan contains a missing or duplicate occurrence identity.");
                }

                // The caller's source list must agree with the frozen plan before
                // any page is prepared.
                for (var orderIndex = 0; orderIndex < files.Length; orderIndex++)
                {
                    // Full paths are compared without regard to case, so a relative name and its
                    // absolute form pass when they resolve to the same file. A reordered list
                    // fails at the first index that differs.
                    if (!string.Equals(
                        Path.GetFullPath(files[orderIndex]),
                        Path.GetFullPath(reprocessSources[orderIndex].SourcePath),
                        StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException("The reviewed re-read source order changed before its pages were prepared.");
                    }
                }
            }

            // Runs across every stage, drawing and recognition included; it supplies the total in
            // each progress report and in the timings.
            var totalTimer = Stopwatch.StartNew();
            var documentStarted = DateTimeOffset.UtcNow;

            // The id is cut to 31 characters. "batch-" plus the 15-character timestamp and a dash
            // take 22, which leaves the first 9 hex digits of the Guid, for example
            // batch-20240101-120000-1a2b3c4d5.
            var batchId = $"batch-{documentStarted:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}"[..31];
            // A blank configured root counts as none, so the configured-or-desktop default is
            // used.
            var dataRoot = ZaldaRenPaths.ConfiguredOrDesktopDataRoot(
                string.IsNullOrWhiteSpace(_dataRoot) ? null : _dataRoot);
            // Each batch draws into its own folder under work, named after the batch id, so
            // concurrent batches do not share image files.
            var workRoot = Path.Combine(dataRoot, "work", batchId);

            // Every exit past the claim must release it, including the
            // cancellation and validation throws below.
            var workRootClaimed = false;
            try
            {
                // The claim is taken before the folder exists, and the flag is set only after the
                // callback returns. A claim callback that throws is therefore never released.
                if (claimWorkRoot is not null)
                {
                    claimWorkRoot(batchId);
                    workRootClaimed = true;
                }

                Directory.CreateDirectory(workRoot);

                // Despite its name this collects user-facing warning lines for the returned
                // stream: dropped-source notices and the summaries added after recognition.
                var rawPaths = new List<string>();
                var pageInputs = new List<RasterizedPage>();
                var rasterizationTimer = Stopwatch.StartNew();
                // One entry per source that gave pages: its path, its zero-based first index into
                // pageInputs, its page count, and whether the journal supplied it.
                var sourceSpans = new List<(string Source, int FirstPage, int Pages, bool Reused)>();
                // Zero-based indices of pages taken from the journal or from stored images. These
                // pages are left out of the drawn-page count and the OCR and barcode time sums.
                var reusedPageIndices = new HashSet<int>();
                // Both drop counters are raised with Interlocked, because sources may be drawn in
                // parallel.
                var droppedSources = 0;
                var recoverableDrops = 0;
                // First report: zero of files.Length sources prepared, before any drawing starts.
                progress?.Invoke(new PipelineProgress(
                    "preparing",
                    0,
                    files.Length,
                    null,
                    0,
                    0,
                    0,
                    null,
                    0,
                    0,
                    0));

                // The upper bound is at least 1, so an empty file list still gives a valid width.
                // For example, a limit of 4 with 2 files gives 2, and a limit of 0 gives 1.
                var prepareConcurrency = Math.Clamp(
                    _raster.MaxConcurrentSources,
                    1,
                    Math.Max(1, files.Length));

                // Each draw writes only its own slot, and results are read after every draw has
                // ended. A slot stays null only when its draw did not finish.
                var drawnSources = new DrawnSource[files.Length];
                var drawnPages = 0;
                var journalGate = new object();

                // One instance serves the stored-image check, the restored readings and the new
                // readings, so all three read source hashes through the same object.
                var teachingSourceHashes = new TeachingSourceHashes();

                var storedImageSources = 0;
                // Each reason a source was drawn instead of copied from stored images is tallied
                // here for the log written near the end.
                var storedImageRefusals = new StoredPageImages.Refusals();

                // Draws one source into its own folder: the pages this acquisition's journal prepared
                // earlier are taken as they were, a reviewed re-read takes the batch's stored page
                // images while the source is unchanged, and any other source is rasterized. A source
                // that cannot be opened is left out with a warning; one that may open on another try
                // (missing, locked or unreadable for now) counts as a recoverable drop.
                async Task DrawPagesFromFileAsync(int sourceIndex)
                {
                    // The file is indexed by position, so the slot, the folder number and the
                    // occurrence index all agree.
                    var file = files[sourceIndex];
                    cancellationToken.ThrowIfCancellationRequested();
                    // The journal is used only when it lists at least one page and every listed
                    // image still exists. One missing image makes the whole source draw again.
                    // Reused pages keep their journalled straightening angle.
                    if (journal?.PreparedSource(file) is { Count: > 0 } journalled
                        && journalled.All(static page => File.Exists(page.PagePath)))
                    {
                        // Marked as reused, so the journal is not asked to seal this source a
                        // second time.
                        drawnSources[sourceIndex] = new DrawnSource(
                            journalled.Select(static page => (page.PagePath, page.DeskewDegrees)).ToList(), true, null!);
                        Interlocked.Add(ref drawnPages, journalled.Count);
                        return;
                    }

                    // Folders are numbered from one with four digits, so index 0 draws into
                    // source-0001.
                    var sourceRoot = Path.Combine(workRoot, $"source-{sourceIndex + 1:0000}");
                    Directory.CreateDirectory(sourceRoot);
                    var reprocessSource = reprocessSources?[sourceIndex];
                    // Only a reviewed re-read entry can carry stored images; every other source
                    // skips straight to rasterizing.
                    if (reprocessSource?.StoredImages is { } images)
                    {
                        var unchanged = await StoredPageImages.SourceUnchangedAsync(
                            teachingSourceHashes, file, images, cancellationToken);
                        // The images are copied only when the source hash is unchanged. A null
                        // result means no copy was made, so the source is drawn afresh.
                        var copies = unchanged ? StoredPageImages.CopyInto(images, sourceRoot) : null;
                        if (copies is not null)
                        {
                            // Stored, not reused: these pages join the reused indices, but the
                            // journal would still seal them since the reused flag is off.
                            drawnSources[sourceIndex] = new DrawnSource(copies, false, null!, Stored: true);
                            Interlocked.Increment(ref storedImageSources);
                            Interlocked.Add(ref drawnPages, copies.Count);
                            return;
                        }
                        // Tells apart a source that changed from one that was unchanged but whose
                        // copy failed.
                        storedImageRefusals.Add(unchanged ? StoredPageImages.CopyFailed : StoredPageImages.SourceHashDiffers);
                    }
                    else if (reprocessSource?.StoredImagesRefused is { } refused)
                    {
                        // A refusal the plan already decided is counted as well, and then the
                        // source is rasterized.
                        storedImageRefusals.Add(refused);
                    }

                    // Checked before the try so that the catch can tell a missing file from a file
                    // that failed while being read.
                    var missing = !File.Exists(file);
                    try
                    {
                        // Throwing into its own catch sends a missing file down the same drop path
                        // as any other failure.
                        if (missing) throw new FileNotFoundException("The source file is missing.", file);
                        // Drawing runs on the thread pool with the batch token. Freshly drawn
                        // pages start with a zero straightening angle.
                        var paths = await Task.Run(() => RasterizeSource(_raster, file, sourceRoot, cancellationToken),
                            cancellationToken);
                        drawnSources[sourceIndex] = new DrawnSource(paths.Select(static path => (path, 0d)).ToList(), false, null!);
                        Interlocked.Add(ref drawnPages, paths.Count);
                    }
                    catch (Exception failure) when (failure is not OperationCanceledException and not OutOfMemoryException)
                    {
                        var dropped = Interlocked.Increment(ref droppedSources);
                        // A missing file, an IO failure such as a locked file, and a denied access
                        // count as recoverable, because another try may open them.
                        if (missing || failure is IOException or UnauthorizedAccessException)
                            Interlocked.Increment(ref recoverableDrops);
                        // A missing file passes no exception to the log; the drop number and the
                        // file total are passed either way.
                        EngineFailureLog.SourceDropped(missing ? null : failure, dropped, files.Length);
                        // A dropped source leaves an empty page list with a warning, so it adds a
                        // line to the warnings and no pages.
                        drawnSources[sourceIndex] = new DrawnSource([], false,
                            $"{Path.GetFileName(file)} could not be opened, so its pages were left out of this batch.");
                    }
                }

                // With a width of one the sources are drawn one after another in order, without
                // the parallel loop.
                if (prepareConcurrency == 1)
                {
                    for (var sourceIndex = 0; sourceIndex < files.Length; sourceIndex++)
                    {
                        await DrawPagesFromFileAsync(sourceIndex);
                    }
                }
                else
                {
                    // The per-item token is not used, because each draw already checks the batch
                    // token that is given here as well.
                    await Parallel.ForEachAsync(
                        Enumerable.Range(0, files.Length),
                        new ParallelOptions
                        {
                            MaxDegreeOfParallelism = prepareConcurrency,
                            CancellationToken = cancellationToken,
                        },
                        async (sourceIndex, _) => await DrawPagesFromFileAsync(sourceIndex));
                }

                // Concatenate in source order, so the derived numbering is independent
                // of which source happened to finish drawing first.
                for (var sourceIndex = 0; sourceIndex < files.Length; sourceIndex++)
                {
                    var drawn = drawnSources[sourceIndex];
                    // A slot whose draw did not finish contributes nothing.
                    if (drawn is null)
                    {
                        continue;
                    }

                    if (drawn.Warning is not null)
                    {
                        // Warnings land in source order, whatever order the draws ended in.
                        rawPaths.Add(drawn.Warning);
                    }

                    if (drawn.Pages.Count == 0)
                    {
                        continue;
                    }

                    var file = files[sourceIndex];

                    // Outside a re-read the id is the batch id plus the zero-based source index,
                    // so the third file becomes "<batchId>:2". A re-read keeps the plan's durable
                    // ids.
                    var sourceOccurrenceId = reprocessSources is null
                        ? $"{batchId}:{sourceIndex}"
                        : reprocessSources[sourceIndex].SourceOccurrenceId;
                    // The offset is the number of pages already collected. If source 0 gave 3
                    // pages, source 1's two pages get batch numbers 4 and 5 and source page
                    // numbers 1 and 2.
                    var batchPageOffset = pageInputs.Count;
                    // The source index is stored as the occurrence index, which the re-read plan
                    // is later matched against.
                    pageInputs.AddRange(drawn.Pages.Select((page, index) => new RasterizedPage(
                        file,
                        Path.GetFileName(file),
                        index + 1,
                        page.ImagePath,
                        batchPageOffset + index + 1,
                        page.DeskewDegrees,
                        sourceIndex,
                        SourceOccurrenceId: sourceOccurrenceId)));

                    // Copied source pages remain eligible for incremental recognition.
                    if (drawn.Reused || drawn.Stored)
                    {
                        for (var index = 0; index < drawn.Pages.Count; index++)
                        {
                            reusedPageIndices.Add(batchPageOffset + index);
                        }
                    }

                    // FirstPage here is the zero-based index into pageInputs, which later slices
                    // the journal seal and the per-source completion spans.
                    sourceSpans.Add((file, batchPageOffset, drawn.Pages.Count, drawn.Reused));
                }

                var rasterizationMs = rasterizationTimer.Elapsed.TotalMilliseconds;
                // The drop total is logged once, after every source has been tried.
                EngineFailureLog.SourcesDropped(droppedSources, files.Length);
                List<IReadOnlyDictionary<int, ReviewedReprocessFrame>>? reprocessFrames = null;
                if (reprocessSources is not null)
                {
                    // One dictionary per plan entry, keyed by source page number, kept in the same
                    // order as the files.
                    var frames = new List<IReadOnlyDictionary<int, ReviewedReprocessFrame>>(
                        reprocessSources.Count);
                    foreach (var source in reprocessSources)
                    {
                        var pages = new Dictionary<int, ReviewedReprocessFrame>();
                        foreach (var frame in source.Frames)
                        {
                            // A source page number of zero or less, or one that repeats within an
                            // occurrence, rejects the whole plan.
                            if (frame.SourcePageNumber <= 0 || !pages.TryAdd(frame.SourcePageNumber, frame))
                            {
                                throw new InvalidDataException("A reviewed re-read source occurrence contains duplicate or invalid source pages.");
                            }
                        }
                        frames.Add(pages);
                    }
                    reprocessFrames = frames;
                    // The pairing index equals each page's SourceOccurrenceIndex, because both
                    // come from the file position.
                    foreach (var (sourcePages, occurrenceIndex) in reprocessFrames.Select(static (value, index) => (value, index)))
                    {
                        // Every planned page must have been drawn. A plan that names page 5 of a
                        // source that now draws 4 pages is rejected.
                        var available = pageInputs.Where(page => page.SourceOccurrenceIndex == occurrenceIndex)
                            .Select(static page => page.SourcePageNumber)
                            .ToHashSet();
                        if (sourcePages.Keys.Any(sourcePage => !available.Contains(sourcePage)))
                        {
                            throw new InvalidDataException("A reviewed re-read source has fewer pages than its durable batch occurrence.");
                        }
                    }

                    // Keeps only the pages the plan names and renumbers them from one in the kept
                    // order. For example, if pages 1 to 4 are drawn and pages 2 and 4 are planned,
                    // those two become batch pages 1 and 2.
                    pageInputs = pageInputs
                        .Select(page => page with { BatchPageNumber = pageInputs.IndexOf(page) + 1 })
                        .Where(page => page.SourceOccurrenceIndex >= 0 &&
                            reprocessFrames![page.SourceOccurrenceIndex]
                                .ContainsKey(page.SourcePageNumber))
                        .Select((page, index) => page with { BatchPageNumber = index + 1 })
                        .ToList();
                }

                // Straightening is timed apart from drawing, so the log can report both.
                var deskewTimer = Stopwatch.StartNew();
                var deskewPageCount = 0;

                // Turn every page whose photo is crooked before anything is read.
                // A tilted page is read wrong rather than not at all.
                if (PageDeskew.Enabled && pageInputs.Count > 0)
                {
                    // Reported only when straightening can run; with deskew disabled or no pages,
                    // no straightening activity appears.
                    progress?.Invoke(new PipelineProgress(
                        "preparing", files.Length, files.Length, null,
                        pageInputs.Count, 0, 0, null, 0, 0, totalTimer.ElapsedMilliseconds,
                        rasterizationTimer.ElapsedMilliseconds,
                        new PipelineActivity(
                            "straighten", "straighten",
                            "started",
                            $"Checking {pageInputs.Count} page{(pageInputs.Count == 1 ? "" : "s")} for skew",
                            "A page read crooked is read wrong, so any tilt is corrected before it is read")));
                    // Seeded with each page's current angle, so journalled angles survive for
                    // pages that are not straightened again.
                    var straightened = new double[pageInputs.Count];
                    // Only pages whose analysis matched a fingerprint are tried. Their count is
                    // what the log reports as straightened pages.
                    var pagesToStraighten = Enumerable.Range(0, pageInputs.Count)
                        .Where(index => pageInputs[index].Analysis!.FingerprintMatched)
                        .ToArray();
                    deskewPageCount = pagesToStraighten.Length;
                    for (var index = 0; index < pageInputs.Count; index++)
                    {
                        straightened[index] = pageInputs[index].DeskewDegrees;
                    }

                    // Each body writes only its own index in pageInputs and in the angle array,
                    // and concurrency is capped at the barcode width.
                    Parallel.ForEach(
                        pagesToStraighten,
                        new ParallelOptions
                        {
                            MaxDegreeOfParallelism = _barcodeConcurrency,
                            CancellationToken = cancellationToken,
                        },
                        index =>
                    {
                        var input = pageInputs[index];
                        // The page gets its one-based position and its eligible barcode boxes; the
                        // straightened image is written under the batch work folder.
                        var (path, degrees) = PageDeskew.Straighten(
                            input.PagePath,
                            workRoot,
                            index + 1,
                            input.Analysis!.EligibleBarcodeBoxes);
                        // Keep the original when nothing was done.
                        if (path != input.PagePath)
                        {
                            pageInputs[index] = input with { PagePath = path, DeskewDegrees = degrees };
                            straightened[index] = degrees;
                        }
                    });

                    // Counts every page with a non-zero angle, including angles carried over from
                    // the journal, not only those straightened just now.
                    var straightenedCount = straightened.Count(degrees => degrees != 0d);

                    // Every page takes its final angle, so pages that were not tried keep the
                    // seeded value.
                    for (var index = 0; index < pageInputs.Count; index++)
                    {
                        pageInputs[index] = pageInputs[index] with { DeskewDegrees = straightened[index] };
                    }

                    // The completed message reports how many pages ended with a non-zero angle out
                    // of all pages.
                    progress?.Invoke(new PipelineProgress(
                        "preparing", files.Length, files.Length, null,
                        pageInputs.Count, 0, 0, null, 0, 0, totalTimer.ElapsedMilliseconds,
                        rasterizationTimer.ElapsedMilliseconds,
                        new PipelineActivity(
                            "straighten", "straighten",
                            "completed",
                            straightenedCount == 0
                                ? "Every page was already straight"
                                : $"Straightened {straightenedCount} of {pageInputs.Count} page{(pageInputs.Count == 1 ? "" : "s")}",
                            "A page read crooked is read wrong, so any tilt is corrected before it is read")));
                }

                var deskewMs = deskewTimer.Elapsed.TotalMilliseconds;

                // Seal the draw now, before any recognition reports progress.
                if (journal is not null)
                {
                    // Sources the journal supplied are not sealed again. Slicing by span offsets
                    // needs pageInputs in draw order, and a re-read, the only case that filters
                    // the list, never has a journal.
                    foreach (var span in sourceSpans.Where(static span => !span.Reused))
                    {
                        TryCheckpoint("source", () => journal.RecordPreparedSource(
                            span.Source,
                            pageInputs.Skip(span.FirstPage).Take(span.Pages)
                                .Select(static page => new JournalledPage(page.PagePath, page.DeskewDegrees)).ToList()));
                    }
                }

                // The drawing timer was never stopped, so this figure covers drawing, plan
                // filtering, straightening and sealing.
                var timelineTimer = rasterizationTimer.Elapsed;
                // Pages from the journal and from stored images are not counted as drawn.
                var rasterizedPagesCount = pageInputs.Count - reusedPageIndices.Count;

                // Lookahead stops once images are sealed. Its receipt counts distinct sources by
                // full path, ignoring case, along with the pages prepared.
                if (journalImagesOnly)
                {
                    EngineLog.Write(
                        $"Page stage: drawn {rasterizedPagesCount} pages from {files.Length} files in {Math.Round(rasterizationMs / 1000, 1)} s " +
                        $"({prepareConcurrency} at once); straightened {deskewPageCount} pages in {Math.Round(deskewMs / 1000, 1)} s; " +
                        $"{reusedPageIndices.Count} pages prepared earlier in this acquisition; read in the next pass.");

                    return new PreparedPageStream(
                        batchId,
                        documentStarted,
                        DateTimeOffset.UtcNow,
                        Array.Empty<PreparedPage>(),
                        rawPaths,
                        new PipelineTimings(
                            timelineTimer.TotalMilliseconds,
                            0,
                            0,
                            0,
                            0,
                            totalTimer.Elapsed.TotalMilliseconds,
                            0,
                            rasterizedPagesCount,
                            0,
                            0,
                            0),
                        null,
                        new PageImagePreparationReceipt(
                            sourceSpans.Select(static span => Path.GetFullPath(span.Source))
                                .Distinct(StringComparer.OrdinalIgnoreCase)
                                .Count(),
                            pageInputs.Count),
                        droppedSources,
                        recoverableDrops);
                }

                // With no pages at all, the stream still carries the warnings and drop counts, and
                // it has no dispatch report or receipt.
                if (pageInputs.Count == 0)
                {
                    return new PreparedPageStream(
                        batchId,
                        documentStarted,
                        DateTimeOffset.UtcNow,
                        Array.Empty<PreparedPage>(),
                        rawPaths,
                        new PipelineTimings(
                            timelineTimer.TotalMilliseconds,
                            0,
                            0,
                            0,
                            0,
                            totalTimer.Elapsed.TotalMilliseconds,
                            0,
                            0,
                            0,
                            0,
                            0),
                        null,
                        null,
                        droppedSources,
                        recoverableDrops);
                }

                // A cold enhanced worker must not share a CPU/GPU window with
                // rasterization. Capacity is obtained only when enhanced
                // recognition actually remains to be done.
                // Triage: a page the journal already holds a reading of that this profile may reuse
                // needs no enhanced recognition.
                PageResult? SourcePageTriage(RasterizedPage input, string profile) =>
                    journal?.RecognizedPage(input.SourcePath, input.SourcePageNumber) is { } known
                    && OcrReadingProfile.CanReuse(known, profile) ? known : null;
                // One slot per page. A slot holds a journalled reading this profile may reuse;
                // null means the page still needs enhanced reading.
                PageResult?[]? enhancedRecovery = enhancedOcr
                    ? pageInputs.Select(input => SourcePageTriage(input, ocrProfile)).ToArray()
                    : null;
                // Capacity is acquired only when this call owns no phase and at least one page
                // lacks a reusable reading. If every page is journalled, no phase is started.
                if (enhancedOcr && preparationOwner is null && enhancedRecovery!.Any(static page => page is null))
                {
                    // A fresh Guid keeps each acquisition's operation id unique, so ending it
                    // cannot end another call's phase.
                    var operation = $"{RequestScopedEnhancedDirectOwner}{Guid.NewGuid():N}";
                    using (ProgressStream.Phase("Starting the page reader"))
                    {
                        await BeginProcessingOcrCapacityAsync(
                            operation,
                            cancellationToken,
                            false,
                            null,
                            semanticContext,
                            files.Length == 1);
                    }
                    // Recorded only after the acquisition returns, so the finally never ends a
                    // phase that did not start.
                    ownedEnhancedOperation = operation;

                    // Resolve the actual acquire-time runtime, which can downgrade.
                    enhancedOcr = _finiteEnhancedOcr;
                    // The profile and context follow the runtime actually granted, so helper
                    // selection and reuse checks see the same profile.
                    ocrProfile = enhancedOcr ? "enhanced" : "standard";

                    semanticContext = semanticContext with
                    {
                        OcrProfile = ocrProfile,
                    };
                    if (!enhancedOcr)
                    {
                        // After a downgrade the triage array is dropped, and pages go through the
                        // ordinary journal, stored and shared reuse checks.
                        enhancedRecovery = null;
                    }
                }

                var pageResults = new PageResult[pageInputs.Count];

                // Pages from these sources hold images the journal supplied; one that must be read
                // again first goes through PageRotation.Restore.
                var reusedSourcePaths = sourceSpans
                    .Where(static span => span.Reused)
                    .Select(static span => Path.GetFullPath(span.Source))
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

                // Built only when the caller wants pages source by source. The spans mirror
                // sourceSpans, so a source completes when its last page finishes.
                SourceRecognitionCompletion? sourceCompletion = recognizedSource is null
                    ? null
                    : new SourceRecognitionCompletion(
                        pageInputs.Count,
                        sourceSpans.Select(static span => new SourceRecognitionSpan(span.FirstPage, span.Pages)).ToArray());

                var recognitionTimer = Stopwatch.StartNew();
                // These lab counters feed only the optional timing log; the text and barcode times
                // are summed across pages, not measured as wall time.
                long labTextMs = 0;
                long labBarcodeMs = 0;
                var labPagesRead = 0;
                var recognizedPages = 0;

                // Marks only pages actually read in this call, never restored ones; the final log
                // counts these.
                var readHere = new bool[pageInputs.Count];
                var sharedReadings = new SharedPageReading(OwnsLocalReaders, null);
                var storedReadings = new StoredPageReading();

                var decodedBarcodes = 0;

                // A page that OCR cannot read is a proof of nothing. Its whole
                // document goes to review and the page is marked Not Read.
                var tripwire = new NotReadTripwire();
                // A separate tripwire for barcode upgrades of restored pages, so their failures do
                // not count against the page reader.
                var barcodeUpgradeTripwire = new NotReadTripwire();
                var unreadRunNoted = 0;
                // Counters are snapshotted so the summaries report only this batch. For example, 3
                // restarts before and 5 after are reported as 2.
                var localOcrRestartsBefore = LocalOcrRestarts;
                var localProcessorRescuesBefore = LocalOcrProcessorRescues;
                var barcodeDecoderRestartsBefore = BarcodeDecoderRestarts;

                progress?.Invoke(new PipelineProgress(
                    "recognizing",
                    0,
                    pageInputs.Count,
                    null,
                    pageInputs.Count,
                    0,
                    0,
                    null,
                    0,
                    0,
                    totalTimer.ElapsedMilliseconds));
                // Enhanced OCR passes no helpers, so its pages are read locally. The unit timeout
                // starts from the OCR contract's page timeout and can be overridden from the
                // environment. Disposal runs when the method leaves this scope.
                using var ocrDispatch = new HelperDispatch(
                    enhancedOcr ? null : HelpersForExecution(_helpers, semanticContext),
                    _helperTransport,
                    OcrDispatchWidth(LocalOcr?.LanesThisWave, _ocr.MaxConcurrency, _barcodeConcurrency),
                    HelperDispatch.UnitTimeoutFor(OcrContract.PageTimeout,
                        "ZALDAREN_HELPER_PAGE_TIMEOUT_SECONDS"),
                    HelperWorkKind.Ocr);

                // Checked again once the dispatch exists, since the finite group may have moved on
                // while the earlier steps ran.
                if (preparationOwner is not null && preparationOwner != _finiteOcrGroup)
                {
                    throw new InvalidOperationException("This preparation does not own finite OCR readiness.");
                }

                // Holds the first exception any page threw; later standard text reads rethrow it
                // instead of starting.
                Exception? pageFailure = null;

                // A page is finished once; when it is the last of its source, the source's pages go
                // on to the caller that reads sources as they are recognized.
                void FinishPage(int index)
                {
                    // CompletePage yields a span only for the last page of a source. The callback
                    // then gets that source's pages, built from inputs and results, on the
                    // finishing page's thread.
                    if (sourceCompletion?.CompletePage(index) is { } span)
                        recognizedSource!(Enumerable.Range(span.Start, span.Count)
                            .Select(page => Prepared(pageInputs[page], pageResults[page])).ToList());
                }

                // A tripwire that crossed its threshold stops the wave: the pages already in flight
                // finish and no new page is started.
                void Tripped(string cause, NotReadTripwire tripped) =>
                    EngineLog.Write($"The {EngineLogTerm.Word(cause)} failed {tripped.NotRead} page(s), {NotReadTripwire.ConsecutiveFailuresToStop} in a row with none read in between; this batch stops reading pages.");

                // One step of one page, reported with the batch's counts as they stand.
                void ReportActivity(PipelineActivity activity, string sourceName) =>
                    progress?.Invoke(new PipelineProgress("recognizing", Volatile.Read(ref recognizedPages), pageInputs.Count,
                        sourceName, pageInputs.Count, Volatile.Read(ref decodedBarcodes), 0, null, 0, 0,
                        totalTimer.ElapsedMilliseconds, recognitionTimer.ElapsedMilliseconds, activity));

                // How the text step of a read page ended: not read, blank, or read.
                static (string Lane, string Detail) TextLaneActivity(PageResult page, int sourcePageNumber) =>
                    !string.IsNullOrWhiteSpace(page.NotReadReason)
                        ? ("failed", $"Page {sourcePageNumber} was NOT READ: {page.NotReadReason}")
                        : page.Blank
                            ? ("completed", $"Page {sourcePageNumber} is blank")
                            : ("completed", $"Text read on page {sourcePageNumber}");

                // Starts the work and adds its wall time, in milliseconds, to the given total once it ends.
                static async Task<T> TimedTask<T>(Func<Task<T>> start, Action<long> elapsed)
                {
                    // The finally adds elapsed time even when the work throws, so failed reads
                    // still count toward the lab totals.
                    var timer = Stopwatch.StartNew();
                    try { return await start(); }
                    finally { elapsed(timer.ElapsedMilliseconds); }
                }

                // A page is admitted to the reader only while the wave goes on; once the page
                // reader's tripwire stops it, the pages not yet started are left to the stop below.
                Task AdmitReaderUnitThenRecognizeAsync(int index, CancellationToken token) =>
                    tripwire.StopsWave ? Task.CompletedTask : ProcessPageAsync(index, token);

                async Task ProcessPageAsync(int index, CancellationToken token)
                {
                    try
                    {
                        // Activity ids are keyed by batch page number, so the ocr and barcode
                        // lanes of one page share a prefix.
                        var input = pageInputs[index]; var pageOperation = $"page:{input.BatchPageNumber}";
                        bool readEarlier = false;
                        // Under enhanced OCR the triage result is the only earlier reading;
                        // otherwise the journal is asked directly.
                        var journalled = enhancedRecovery != null ? enhancedRecovery[index] : journal?.RecognizedPage(input.SourcePath, input.SourcePageNumber);
                        if (journalled == null || !OcrReadingProfile.CanReuse(journalled, ocrProfile))
                        {
                            // Only pages from journal-supplied sources are restored, and only when
                            // they have no reusable reading.
                            if (reusedSourcePaths.Contains(input.SourcePath)) PageRotation.Restore(input.PagePath);
                        }
                        bool rereadHere = false;
                        // Stored readings are tried only in a re-read, outside enhanced OCR, and
                        // only when the journal gave nothing.
                        if (journalled == null && enhancedRecovery == null && reprocessSources != null && input.SourceOccurrenceIndex >= 0)
                        {
                            var earlier = storedReadings.Find(reprocessSources[input.SourceOccurrenceIndex],
                                input.SourcePageNumber, input.PagePath, ocrProfile);
                            if (earlier != null)
                            {
                                // The earlier reading takes this batch's image path and occurrence
                                // id, so its provenance points at the current draw.
                                journalled = earlier with { PreviewPath = input.PagePath, SourceOccurrenceId = input.SourceOccurrenceId };
                                readEarlier = true;
                                rereadHere = true;
                            }
                        }
                        // Readings from another unsaved reading of the job are tried last, and
                        // only outside enhanced OCR.
                        if (journalled == null && enhancedRecovery == null)
                        {
                            var shared = sharedReadings.Find(journal, input.SourcePath, input.SourcePageNumber, input.PagePath);
                            if (shared != null && OcrReadingProfile.CanReuse(shared, ocrProfile))
                            {
                                journalled = shared with { PreviewPath = input.PagePath, SourceOccurrenceId = input.SourceOccurrenceId };
                                readEarlier = true;
                                // A reusable shared reading is journalled at once, so an
                                // interrupted batch can take it from the journal next time.
                                TryCheckpoint("page", () => journal?.RecordRecognizedPage(input.SourcePath, input.SourcePageNumber, journalled));
                            }
                        }
                        // Every reuse path ends here: the page is restored, its barcode policy may
                        // be upgraded, it is reported as completed, and it never reaches the
                        // reader.
                        if (journalled != null && OcrReadingProfile.CanReuse(journalled, ocrProfile))
                        {
                            // Recorded on the page-reader tripwire before any barcode upgrade is
                            // attempted.
                            tripwire.RecordReadEarlier();
                            var restored = RestoreJournalledPageForCurrentSource(journalled, input.BatchPageNumber, input.DeskewDegrees, input.SourcePath, input.SourcePageNumber, input.SourceOccurrenceId);
                            var journalOccurrence = string.IsNullOrWhiteSpace(journalled.SourceOccurrenceId)
                                ? input.SourceOccurrenceId : journalled.SourceOccurrenceId;
                            // A restored reading that lacks a source hash gets one before its
                            // barcode policy is checked.
                            restored = await teachingSourceHashes.RestoreMissingAsync(restored, input.SourcePath, token);
                            // Any re-read of barcodes is thorough, and a changed reading is
                            // written back to the journal for the same source page.
                            pageResults[index] = await UpgradeJournalledBarcodePolicyAsync(restored, thoroughBarcodes,
                                () => ReadBarcodesAsync(input.PagePath, true, token),
                                read => journal?.RecordRecognizedPage(input.SourcePath, input.SourcePageNumber, read));
                            var restoredResult = pageResults[index];
                            bool upgradeFailed = !string.IsNullOrWhiteSpace(restoredResult.NotReadReason);
                            // Only an upgrade that failed or changed thoroughness counts on the
                            // barcode tripwire; an untouched restore records nothing.
                            if (upgradeFailed || restoredResult.BarcodeReadThorough != journalled.BarcodeReadThorough)
                            {
                                if (barcodeUpgradeTripwire.Record(!upgradeFailed, restoredResult.NotReadCause ?? "barcode-reader"))
                                    Tripped("barcode-reader", barcodeUpgradeTripwire);
                            }
                            var decodedSoFar = Interlocked.Add(ref decodedBarcodes, restoredResult.Barcodes.Count);
                            var recognizedSoFar = Interlocked.Increment(ref recognizedPages);
                            // The reason reflects where the reading came from: the batch's stored
                            // reading, a setup reading, or the journal.
                            string restoredReason = rereadHere ? $"Page {input.SourcePageNumber} keeps the batch's reading of it and is not being read again"
                                : readEarlier ? $"Page {input.SourcePageNumber} was already read during setup and is not being read again"
                                : $"Page {input.SourcePageNumber} was already read before the interruption and is not being read again";
                            progress?.Invoke(new PipelineProgress("recognizing", recognizedSoFar, pageInputs.Count, input.SourceName,
                                pageInputs.Count, decodedSoFar, 0, null, 0, 0, totalTimer.ElapsedMilliseconds, recognitionTimer.ElapsedMilliseconds,
                                new PipelineActivity(pageOperation, "page",
                                    upgradeFailed ? "failed" : "completed", input.SourceName,
                                    upgradeFailed ? $"Page {input.SourcePageNumber} was NOT READ and is marked for a re-read" : restoredReason,
                                    input.BatchPageNumber, input.PagePath, SourcePageNumber: input.SourcePageNumber)));
                            FinishPage(index);
                            return;
                        }

                        bool pageReserved = false;
                        // A page is reserved only when a reservation hook exists, the page has an
                        // occurrence id, and its source page number is positive.
                        if (ReservePageBeforeReading is { } reservePage
                            && !string.IsNullOrWhiteSpace(input.SourceOccurrenceId) && input.SourcePageNumber > 0)
                        {
                            var reservation = reservePage(input.SourceOccurrenceId, input.SourcePageNumber);
                            pageReserved = reservation == PageReservation.Reserved;
                            // A used-up allowance or an overdue check-in gives a placeholder
                            // result with a waiting reason instead of a reading. Either reason
                            // stops the batch after the wave.
                            if (reservation is PageReservation.AllowanceUsed or PageReservation.CheckinOverdue)
                            {
                                pageResults[index] = new(input.BatchPageNumber, input.PagePath, "", 0, NothingReadThisPage,
                                    0, 0, [], [], [], false, 0, null, 0, 0, 0, false,
                                    reservation == PageReservation.CheckinOverdue
                                        ? "Waiting for pages. ZaldaRen must check in with Dravobex before it reads more pages; this document is read automatically after the check-in."
                                        : "Waiting for pages. This plan's pages are used up; this document is read automatically after you buy pages or the allowance resets.",
                                    0, 0, 0, 0, 300, 300)
                                { SourcePath = input.SourcePath, SourcePageNumber = input.SourcePageNumber, SourceOccurrenceId = input.SourceOccurrenceId,
                                  DeskewDegrees = input.DeskewDegrees };
                                // A waiting page still counts as finished, so progress totals and
                                // source completion stay whole.
                                var recognizedSoFar = Interlocked.Increment(ref recognizedPages);
                                progress?.Invoke(new PipelineProgress("recognizing", recognizedSoFar, pageInputs.Count,
                                    input.SourceName, pageInputs.Count, Volatile.Read(ref decodedBarcodes), 0, null, 0, 0,
                                    totalTimer.ElapsedMilliseconds, recognitionTimer.ElapsedMilliseconds,
                                    new PipelineActivity(pageOperation, "page", "failed", input.SourceName,
                                        $"Page {input.SourcePageNumber} waits for pages and was not read", input.BatchPageNumber,
                                        input.PagePath, SourcePageNumber: input.SourcePageNumber)));
                                FinishPage(index);
                                return;
                            }
                        }

                        // Three started activities are sent: the page, its text lane and its
                        // barcode lane.
                        ReportActivity(new PipelineActivity(pageOperation, "page", "started", input.SourceName,
                            $"Page {input.SourcePageNumber} entered processing", input.BatchPageNumber, input.PagePath,
                            SourcePageNumber: input.SourcePageNumber), input.SourceName);
                        ReportActivity(new PipelineActivity(pageOperation + ":ocr", "ocr", "started", input.SourceName,
                            $"Reading text on page {input.SourcePageNumber}", input.BatchPageNumber, input.PagePath,
                            SourcePageNumber: input.SourcePageNumber), input.SourceName);
                        ReportActivity(new PipelineActivity(pageOperation + ":barcode", "barcode", "started", input.SourceName,
                            $"Scanning page {input.SourcePageNumber} for barcodes", input.BatchPageNumber, input.PagePath,
                            SourcePageNumber: input.SourcePageNumber), input.SourceName);
                        // Counts every page that reaches the reader, whether or not it is read.
                        Interlocked.Increment(ref labPagesRead);
                        PageResult page;
                        try
                        {
                            // Text and barcodes are read as two timed tasks within one dispatched
                            // unit, and the result is then turned and verified against a text
                            // re-read. The last callback clears pageReserved, so once it has run
                            // the reservation release below is skipped.
                            page = await ReadThenTurnKeepingChargeAsync(
                                () => ocrDispatch.RecognizePageAsync(
                                    input.BatchPageNumber,
                                    input.PagePath,
                                    thoroughBarcodes,
                                    inner => ReadPageAsync(input.BatchPageNumber, input.PagePath,
                                        TimedTask(() => ReadTextAsync(inner), ms => Interlocked.Add(ref labTextMs, ms)),
                                        TimedTask(() => ReadBarcodesAsync(input.PagePath, thoroughBarcodes, inner),
                                            ms => Interlocked.Add(ref labBarcodeMs, ms)),
                                        inner),
                                    token),
                                read => TurnAndVerifyAsync(
                                    read with { DeskewDegrees = input.DeskewDegrees }, input.PagePath, input.DeskewDegrees,
                                    () => RereadTextAsync(read, input.PagePath)),
                                () => pageReserved = false);
                        }
                        catch
                        {
                            // Both lanes report failure before the exception goes up to the outer
                            // catch, which keeps it as the page failure.
                            ReportActivity(new PipelineActivity(pageOperation + ":ocr", "ocr", "failed", input.SourceName,
                                "Text recognition needs attention", input.BatchPageNumber, input.PagePath,
                                SourcePageNumber: input.SourcePageNumber), input.SourceName);
                            ReportActivity(new PipelineActivity(pageOperation + ":barcode", "barcode", "failed", input.SourceName,
                                "Barcode scan needs attention", input.BatchPageNumber, input.PagePath,
                                SourcePageNumber: input.SourcePageNumber), input.SourceName);
                            throw;
                        }
                        // Provenance comes from the input, not from the reader's result, and the
                        // source hash is read for the page.
                        page = page with
                        {
                            SourcePath = input.SourcePath,
                            SourcePageNumber = input.SourcePageNumber,
                            SourceOccurrenceId = input.SourceOccurrenceId,
                            TeachingSourceHash = await teachingSourceHashes.ReadAsync(input.SourcePath, token)
                        };
                        page = page with { BarcodeReadThorough = thoroughBarcodes };
                        // Turn lessons are looked up only when the context carries a non-empty job
                        // id; otherwise null lessons are passed.
                        page = await OperatorPageTurn.ApplyLessonsAsync(page, input.PagePath,
                            semanticContext?.JobId is { Length: > 0 } lessonJobId
                                ? PageTurnLessonsFor?.Invoke(lessonJobId) : null,
                            () => TurnAndVerifyAsync(page, input.PagePath, 0, () => RereadTextAsync(page, input.PagePath)));
                        // A reservation still held is given back when the page was not read or is
                        // blank.
                        if (pageReserved && (!string.IsNullOrWhiteSpace(page.NotReadReason) || page.Blank))
                            ReleasePageReservation?.Invoke(input.SourceOccurrenceId!, input.SourcePageNumber);
                        pageResults[index] = page;
                        // Only successful readings are journalled, so a failed page is read again
                        // on the next run.
                        if (string.IsNullOrWhiteSpace(page.NotReadReason))
                            TryCheckpoint("page", () => journal?.RecordRecognizedPage(input.SourcePath, input.SourcePageNumber, page));
                        bool failed = !string.IsNullOrWhiteSpace(page.NotReadReason);
                        readHere[index] = true;
                        // A failed reading records its cause; crossing the threshold logs the
                        // stop.
                        if (tripwire.Record(!failed, page.NotReadCause))
                            Tripped("page-reader", tripwire);
                        // Symbologies are de-duplicated and sorted without regard to case. For
                        // example, QR, qr and Code128 give Code128 and QR.
                        var barcodeSymbologies = page.Barcodes.Select(barcode => barcode.Symbology).Where(symbology => !string.IsNullOrWhiteSpace(symbology))
                            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(symbology => symbology, StringComparer.OrdinalIgnoreCase).ToList();
                        var (textLane, textDetail) = TextLaneActivity(page, input.SourcePageNumber);
                        ReportActivity(new PipelineActivity(pageOperation + ":ocr", "ocr", textLane,
                            input.SourceName, textDetail, input.BatchPageNumber, input.PagePath,
                            SourcePageNumber: input.SourcePageNumber), input.SourceName);
                        ReportActivity(new PipelineActivity(pageOperation + ":barcode", "barcode", "completed", input.SourceName,
                            page.Barcodes.Count == 0 ? "Barcode scan complete" : BarcodeActivityDetail(page.Barcodes, barcodeSymbologies),
                            input.BatchPageNumber, input.PagePath, barcodeSymbologies, SourcePageNumber: input.SourcePageNumber), input.SourceName);
                        var decodedBarcodeCount = Interlocked.Add(ref decodedBarcodes, page.Barcodes.Count);
                        var recognizedCount = Interlocked.Increment(ref recognizedPages);
                        // The engine-wide read counter advances only for pages read here, not for
                        // restored pages.
                        EngineProgress.PageRead();
                        progress?.Invoke(new PipelineProgress("recognizing", recognizedCount, pageInputs.Count, input.SourceName,
                            pageInputs.Count, decodedBarcodeCount, 0, null, 0, 0, totalTimer.ElapsedMilliseconds, recognitionTimer.ElapsedMilliseconds,
                            new PipelineActivity(pageOperation, "page", textLane,
                                input.SourceName, failed ? $"Page {input.SourcePageNumber} was NOT READ and is marked for a re-read"
                                    : $"Page {input.SourcePageNumber} text and barcodes complete", input.BatchPageNumber,
                                page.PreviewPath, SourcePageNumber: input.SourcePageNumber,
                                Evidence: failed ? null : PageRecognitionEvidence.FromPage(page))));
                        FinishPage(index);

                        // Resolved per call, so a profile downgraded after acquisition is
                        // respected.
                        async Task<OcrPageResult> ReadTextAsync(CancellationToken inner)
                            => await (enhancedOcr ? ReadEnhancedTextAsync(inner) : ReadTextLayerOrOcrAsync(inner));

                        Task<OcrPageResult> ReadEnhancedTextAsync(CancellationToken inner)
                        {
                            // With no unavailability reason, the preference path reads OCR and
                            // reports failures through NoteEnhancedOcrFailure; otherwise OCR is
                            // called directly.
                            if (EnhancedOcrUnavailableReason == null)
                            {
                                return ProcessingModePreference.ReadOcrAsync(
                                    _ => _ocr.RecognizeAsync(input.PagePath, _),
                                    _ => _ocr.RecognizeAsync(input.PagePath, _),
                                    NoteEnhancedOcrFailure,
                                    inner);
                            }
                            return _ocr.RecognizeAsync(input.PagePath, inner);
                        }

                        Task<OcrPageResult> ReadTextLayerOrOcrAsync(CancellationToken inner)
                        {
                            inner.ThrowIfCancellationRequested();
                            // Once any page has failed, the standard path rethrows that failure
                            // with its original stack instead of starting another read.
                            var earlierFailure = Volatile.Read(ref pageFailure);
                            if (earlierFailure != null) ExceptionDispatchInfo.Capture(earlierFailure).Throw();
                            // An image that carries its own text layer uses that text, and OCR is
                            // not run.
                            var textLayer = PageTextLayer.TryRead(input.PagePath);
                            if (textLayer != null) return Task.FromResult(textLayer);
                            return _ocr.RecognizeAsync(input.PagePath, inner);
                        }
                    }
                    catch (Exception failure)
                    {
                        // Only the first failure is kept; the exception still propagates to the
                        // dispatch.
                        Interlocked.CompareExchange(ref pageFailure, failure, null);
                        throw;
                    }
                }

                using (ProgressStream.Phase("Starting the page reader"))
                {
                    // The dispatch is prepared before any unit runs, under a progress phase of its
                    // own.
                    await ocrDispatch.PrepareAsync(cancellationToken);
                }

                // One unit per page. A crashed worker fails that one page and
                // lets the remaining pages continue.
                await ocrDispatch.RunUnitsAsync(
                    pageInputs.Count,
                    (index, unitCancellation) => AdmitReaderUnitThenRecognizeAsync(index, unitCancellation),
                    index => pageResults[index] is not null || tripwire.StopsWave || barcodeUpgradeTripwire.StopsWave,
                    cancellationToken);

                // A stopped page reader throws, so no pages are returned. The message appends the
                // first not-read reason found.
                if (tripwire.StopsWave)
                {
                    throw new UnreadPagesStopException(
                        "The local page recogniser failed 6 pages in a row with none read in between, " +
                        "so this batch stopped rather than filling itself with pages nothing looked at. No pages were kept and nothing was written; run it again once the recogniser is working. " +
                        pageResults.Select(page => page.NotReadReason).FirstOrDefault(reason => !string.IsNullOrWhiteSpace(reason)),
                        "page-reader",
                        tripwire.NotRead,
                        tripwire.NotRead,
                        tripwire.DominantCause);
                }

                // The barcode stop throws only when the page-reader tripwire saw no page read.
                if (barcodeUpgradeTripwire.StopsWave && !tripwire.AnyRead)
                {
                    throw new UnreadPagesStopException(
                        "The barcode reader failed 6 pages in a row with none decoded in between, " +
                        "so this batch stopped rather than filling itself with pages nothing looked at. No pages were kept and nothing was written; run it again once the barcode reader is working. The barcode reader failed on this page every time it was tried, so the page is held as not read rather than passed on without its barcodes. If it does this every time, re-scan or remove this page.",
                        "barcode-reader",
                        barcodeUpgradeTripwire.NotRead,
                        barcodeUpgradeTripwire.NotRead,
                        barcodeUpgradeTripwire.DominantCause);
                }

                // A page that waits for its allowance stops the batch with that
                // page's reason.
                var ocrOutage = pageResults.FirstOrDefault(page =>
                    string.Equals(page.NotReadReason, "Waiting for pages. This plan's pages are used up; this document is read automatically after you buy pages or the allowance resets.", StringComparison.Ordinal) ||
                    string.Equals(page.NotReadReason, "Waiting for pages. ZaldaRen must check in with Dravobex before it reads more pages; this document is read automatically after the check-in.", StringComparison.Ordinal));
                // The first page found with either waiting reason stops the batch, with that
                // page's reason as the message.
                if (ocrOutage is not null)
                {
                    throw new InvalidOperationException(ocrOutage.NotReadReason);
                }

                var recognitionMilliseconds = recognitionTimer.Elapsed.TotalMilliseconds;

                // The lab timing log is written only when its environment switch is exactly "1".
                if (Environment.GetEnvironmentVariable("ZALDAREN_LAB_PAGE_TIMING") == "1")
                {
                    EngineLog.Write(
                        $"Lab page reading: {Volatile.Read(ref labPagesRead)} page(s) read here in " +
                        $"{(long)recognitionMilliseconds} ms wall; text {Volatile.Read(ref labTextMs)} ms " +
                        $"and barcodes {Volatile.Read(ref labBarcodeMs)} ms summed over pages; " +
                        $"dispatch width {OcrDispatchWidth(LocalOcr?.LanesThisWave, _ocr.MaxConcurrency, _barcodeConcurrency)}, lanes {_ocr.MaxConcurrency}.");
                }

                // Not-read pages from both tripwires are summed, and their page numbers are listed
                // in the warning.
                var notRead = tripwire.NotRead + barcodeUpgradeTripwire.NotRead;
                if (notRead > 0)
                {
                    // Names what happened to the pages and why this matters.
                    var sufferer = pageResults.Where(page => !string.IsNullOrWhiteSpace(page.NotReadReason))
                        .Select(page => page.Number).ToList();

                    rawPaths.Add(
                        $"{notRead} of {pageInputs.Count} page{(pageInputs.Count == 1 ? "" : "s")} " +
                        $"{(notRead == 1 ? "was" : "were")} NOT READ: {ExtractionBudget.DescribePages(sufferer)}. " +
                        "Every one is kept and marked, and the documents holding them are held in review - their missing text is a hole, not a blank page, and must not be exported or corrected as one. " +
                        "Read those documents again once the recogniser is working.");
                }

                // The restart warning also states how many pages the page reader lost, if any.
                var restarts = LocalOcrRestarts - localOcrRestartsBefore;
                if (restarts > 0)
                {
                    rawPaths.Add(
                        $"The local page recogniser restarted {restarts} time{(restarts == 1 ? "" : "s")} while this batch ran. " +
                        $"All {LocalOcrLanes} recognition lane{(LocalOcrLanes == 1 ? "" : "s")} were kept, " +
                        $"{(tripwire.NotRead > 0 ? $"but {tripwire.NotRead} page{(tripwire.NotRead == 1 ? " was" : "s were")} lost to it and named above. " : "so no page was lost to it. ")}" +
                        "A recogniser that keeps dying reads slower and can come back on the processor. Check This computer if this batch felt slow.");
                }

                // Counts only pages that fell back to the processor during this batch.
                var processorRescues = LocalOcrProcessorRescues - localProcessorRescuesBefore;
                if (processorRescues > 0)
                {
                    rawPaths.Add(
                        $"{processorRescues} page{(processorRescues == 1 ? " was" : "s were")} read on the processor because the graphics card " +
                        $"refused {(processorRescues == 1 ? "it" : "them")}. Nothing was lost and the text is complete, but those pages " +
                        "were read the slow way. If this keeps happening, the graphics driver or the card itself is the thing to look at.");
                }

                // Barcode decoding runs in its own subprocess, which the supervisor
                // replaces after a crash.
                var decoderRestarts = BarcodeDecoderRestarts - barcodeDecoderRestartsBefore;
                if (decoderRestarts > 0)
                {
                    rawPaths.Add(
                        $"A barcode decoder crashed and was replaced {decoderRestarts} time{(decoderRestarts == 1 ? "" : "s")} while this batch ran. " +
                        "Barcode decoding runs outside the engine, so a crash cost a retry rather than the batch, and every page here was decoded. " +
                        "If this warning keeps appearing, one of these sources carries a page image that breaks a decoder library, and support should hear about it.");
                }

                // Captured before the re-read rebuild removes pages, so the dispatch report
                // matches the units actually run.
                var preOcclusionPageCount = pageInputs.Count;
                if (reprocessFrames is not null)
                {
                    // The rebuild walks pages in order and renumbers survivors from one, keeping
                    // the durable batch page number from the frame.
                    var rebuiltInputs = new List<RasterizedPage>(pageInputs.Count);
                    var rebuiltResults = new List<PageResult>(pageResults.Length);
                    var emittedOccurrences = new HashSet<int>();
                    for (var index = 0; index < pageInputs.Count; index++)
                    {
                        var input = pageInputs[index];
                        var previous = pageResults[index];
                        ReviewedReprocessFrame? frame = null;
                        if (input.SourceOccurrenceIndex >= 0 && input.SourceOccurrenceIndex < reprocessFrames.Count)
                        {
                            reprocessFrames[input.SourceOccurrenceIndex]
                                .TryGetValue(input.SourcePageNumber, out frame);
                        }

                        // A page outside the plan may only be blank, and it is dropped. A
                        // non-blank one means the source gained content since the plan was frozen.
                        if (frame is null)
                        {
                            if (!previous.Blank)
                            {
                                throw new InvalidDataException(
                                    $"{input.SourceName} now contains source page {input.SourcePageNumber}, which was not part of this batch when the re-read began.");
                            }

                            continue;
                        }

                        // The plan filter kept only listed pages, so a listed page that is not
                        // active is rejected.
                        if (frame.State is not ReviewedReprocessFrameState.Active)
                        {
                            throw new InvalidDataException("An excluded source page reached reviewed re-read recognition.");
                        }

                        // The first page emitted for a PDF occurrence starts a new document when
                        // it is past page 1. For example, if pages 3 to 5 are kept, page 3 starts
                        // a document with confidence 1.
                        var firstEmitted = emittedOccurrences.Add(input.SourceOccurrenceIndex);
                        var forceStart = frame.ForceDocumentStart ||
                            (firstEmitted && input.SourcePageNumber > 1 &&
                             Path.GetExtension(input.SourcePath).Equals(".pdf", StringComparison.OrdinalIgnoreCase));
                        var rebuiltResult = previous with
                        {
                            // The rebuilt sequence is the output order; the accepted
                            // source page is carried for provenance.
                            Number = rebuiltResults.Count + 1,
                            SourcePath = input.SourcePath,
                            SourcePageNumber = input.SourcePageNumber,
                            StartsNewDocument = forceStart || previous.StartsNewDocument,
                            BoundaryConfidence = forceStart ? 1 : previous.BoundaryConfidence,
                            BoundaryReasons = forceStart
                                ? ["Active work resumes after pages that already left this source occurrence"]
                                : previous.BoundaryReasons,
                        };
                        // The input is renumbered with the result, so inputs and results stay
                        // aligned by index.
                        rebuiltInputs.Add(input with
                        {
                            BatchPageNumber = rebuiltResults.Count + 1,
                            DurableBatchPageNumber = frame.BatchPageNumber,
                            ForceDocumentStart = forceStart,
                        });
                        rebuiltResults.Add(rebuiltResult);
                    }

                    pageInputs = rebuiltInputs;
                    pageResults = rebuiltResults.ToArray();
                }

                var markerTimer = Stopwatch.StartNew();
                using (ProgressStream.Phase("Checking pages for missing page markers"))
                {
                    // Results are updated in place against image paths taken in the same order,
                    // and new warnings are appended.
                    await RereadForMissingPageMarkersAsync(
                        pageResults,
                        [.. pageInputs.Select(static input => input.PagePath)],
                        rawPaths,
                        cancellationToken);
                }

                // Marker re-reading counts as recognition time in the timings and the log.
                recognitionMilliseconds += markerTimer.Elapsed.TotalMilliseconds;

                var dispatchReport = ocrDispatch.Report(
                    preOcclusionPageCount,
                    preOcclusionPageCount,
                    recognitionTimer.Elapsed);
                // Indices here are positions after any rebuild, checked against the reused set
                // built during drawing.
                var recognizedPageCount = pageResults
                    .Where((_, index) => !reusedPageIndices.Contains(index))
                    .Count();
                var pagesReadHere = readHere.Count(static read => read);

                // The stage summary is skipped only when nothing was drawn, straightened or read
                // and pages exist.
                if (rasterizedPagesCount > 0 || deskewPageCount > 0 ||
                    pagesReadHere > 0 || pageInputs.Count == 0)
                {
                    EngineLog.Write(
                        $"Page stage: drawn {rasterizedPagesCount} pages from {files.Length} files in {Math.Round(rasterizationMs / 1000, 1)} s " +
                        $"({prepareConcurrency} at once), {reusedPageIndices.Count} pages prepared earlier in this acquisition; " +
                        $"straightened {deskewPageCount} pages in {Math.Round(deskewMs / 1000, 1)} s; " +
                        $"recognised {pagesReadHere} pages in {Math.Round(recognitionMilliseconds / 1000, 1)} s.");
                }

                // Logged only when some shared reading was taken or refused.
                if (sharedReadings.Reused + sharedReadings.Refused > 0)
                {
                    EngineLog.Write(
                        $"Page stage: {sharedReadings.Reused} page(s) taken from another unsaved reading of this job (its setup), {sharedReadings.Refused} read again because the page image differs.");
                }

                if (storedImageSources > 0 || storedImageRefusals.Total > 0)
                {
                    EngineLog.Write(
                        $"Page stage: {storedImageSources} of {files.Length} source(s) took the batch's stored page images, unchanged by source hash; the rest were drawn.");
                }

                // Every reason a source was drawn instead of copied is logged.
                if (storedImageRefusals.Total > 0)
                {
                    var refusals = storedImageRefusals;
                    EngineLog.Write(
                        $"Page stage: {refusals.Total} source(s) drew instead of taking stored page images: " +
                        $"no stored reading {refusals.Count("no stored reading")}, " +
                        $"page numbering {refusals.Count("page numbering")}, " +
                        $"missing image {refusals.Count("missing image")}, " +
                        $"source hash missing {refusals.Count("source hash missing")}, " +
                        $"source hash differs {refusals.Count("source hash differs")}, " +
                        $"seal not proved {refusals.Count("seal not proved")}, " +
                        $"copy failed {refusals.Count("copy failed")}.");
                }

                // Logged only when some stored reading was kept or refused.
                if (storedReadings.Reused + storedReadings.Refused > 0)
                {
                    EngineLog.Write(
                        $"Page stage: {storedReadings.Reused} page(s) kept the batch's stored reading, {storedReadings.Refused} read again because the page image differs.");
                }

                // A forced document start already stands on the page itself (StartsNewDocument).
                var prepared = pageInputs.Select((input, index) => Prepared(input, pageResults[index])).ToList();

                // OCR and barcode time sums skip reused indices, so restored pages add no reading
                // time.
                return new PreparedPageStream(
                    batchId,
                    documentStarted,
                    DateTimeOffset.UtcNow,
                    prepared,
                    rawPaths,
                    new PipelineTimings(
                        timelineTimer.TotalMilliseconds,
                        recognitionMilliseconds,
                        pageResults.Where((_, index) => !reusedPageIndices.Contains(index))
                            .Sum(static page => page.OcrElapsedMilliseconds),
                        0,
                        0,
                        totalTimer.Elapsed.TotalMilliseconds,
                        pageResults.Where((_, index) => !reusedPageIndices.Contains(index))
                            .Sum(static page => page.BarcodeElapsedMilliseconds),
                        rasterizedPagesCount,
                        recognizedPageCount,
                        recognizedPageCount,
                        0),
                    dispatchReport,
                    null,
                    droppedSources,
                    recoverableDrops);
            }
            catch
            {
                // Only a claim this call took is released; the original exception is then
                // rethrown.
                if (workRootClaimed)
                {
                    // Best effort. A failed release must not replace the real
                    // exception.
                    try { releaseWorkRoot!(batchId); }
                    catch (Exception releaseFailure) when (
                        releaseFailure is not OperationCanceledException) { }
                }

                throw;
            }
        }
        finally
        {
            // Runs on success and failure alike; CancellationToken.None lets the phase end even
            // after the batch was cancelled.
            if (ownedEnhancedOperation is not null)
            {
                await EndFiniteOcrPhaseAsync(ownedEnhancedOperation, CancellationToken.None);
            }
        }
    }
}
