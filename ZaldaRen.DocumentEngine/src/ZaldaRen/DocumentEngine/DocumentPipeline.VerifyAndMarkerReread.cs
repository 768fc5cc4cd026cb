using System.Globalization;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline : IDisposable
{
    /// <summary>
    /// Turns a page the reader found sideways or upside down, then reads it again to confirm the turn. When the
    /// confirming read does not come back upright, the original file is put back.
    /// </summary>
    internal static async Task<PageResult> TurnAndVerifyAsync(
        PageResult page,
        string pagePath,
        double deskewDegrees,
        Func<Task<PageResult>> rereadAsync)
    {
        if (PageRotation.Enabled)
        {
            var turn = PageReadingOrder.TurnOf(page);
            // Only a turn whose direction the reading order confirms is applied through this
            // route; an unconfirmed turn falls through to the half-turn check below.
            if (turn.Degrees != 0 && turn.DirectionConfirmed)
            {
                int applied = PageRotation.Turn(pagePath, turn.Degrees);
                if (applied != 0)
                {
                    var turned = await VerificationReadAsync(pagePath, rereadAsync);
                    // The confirming read must show no further turn by reading order, and the
                    // reader's own orientation must either carry no confidence or say upright.
                    if (turned is not null &&
                        PageReadingOrder.TurnOf(turned).Degrees == 0 &&
                        (turned.OrientationConfidence == 0 || turned.OrientationDegrees == 0))
                    {
                        return turned with { DeskewDegrees = deskewDegrees, RotationDegrees = applied };
                    }
                    // A turned page that does not confirm is put back and the original reading
                    // returned, so the half-turn route below is not tried on the same page.
                    PageRotation.Restore(pagePath);
                    return page;
                }
            }
        }

        // This second route trusts the reader's reported orientation alone, and needs only that
        // the confirming read comes back upright.
        if (PageRotation.HalfTurnEnabled &&
            page.OrientationDegrees is 90 or 180 or 270 &&
            page.OrientationConfidence > 0)
        {
            int applied = PageRotation.Turn(pagePath, page.OrientationDegrees);
            if (applied != 0)
            {
                var turned = await VerificationReadAsync(pagePath, rereadAsync);
                if (turned is not null && turned.OrientationDegrees == 0)
                {
                    page = turned with { DeskewDegrees = deskewDegrees, RotationDegrees = applied };
                }
                else
                {
                    PageRotation.Restore(pagePath);
                }
            }
        }
        return page;
    }

    private static async Task<PageResult?> VerificationReadAsync(string pagePath, Func<Task<PageResult>> rereadAsync)
    {
        PageResult page;
        try
        {
            page = await rereadAsync();
        }
        catch
        {
            // A full read of the rotated file produced nothing to trust — put the original back.
            PageRotation.Restore(pagePath);
            // Restoring before rethrowing keeps the file on disk matching the page result the
            // caller still holds.
            throw;
        }
        // A reading with a not-read reason does not count as confirmation; null makes the caller
        // restore the original file.
        if (string.IsNullOrWhiteSpace(page.NotReadReason))
        {
            return page;
        }

        EngineFailureLog.PageTurnUnverified(page.ReadAttempts);
        return null;
    }

    internal static PageResult RestoreJournalledPageForCurrentSource(
        PageResult page,
        int batchPageNumber,
        double deskewDegrees,
        string sourcePath,
        int sourcePageNumber,
        string sourceOccurrenceId) =>
        page with
        {
            Number = batchPageNumber,
            DeskewDegrees = deskewDegrees,
            SourcePath = sourcePath,
            SourcePageNumber = sourcePageNumber,
            SourceOccurrenceId = sourceOccurrenceId,
        };

    /// <summary>
    /// Moves a durable document payload from its original batch coordinates into the one the current source group
    /// uses.
    /// </summary>
    internal static DocumentResult RestoreJournalledDocumentForCurrentGroup(
        DocumentResult document,
        IReadOnlyList<PageResult> pages)
    {
        // Both lists must be the same non-empty size, so each recovered page maps to exactly one
        // current page and none are left over.
        if (document.Pages.Count != pages.Count || pages.Count == 0)
        {
            throw new InvalidDataException("A recovered document no longer has the same physical page set.");
        }
        var pageByPath = new Dictionary<string, PageResult>(StringComparer.OrdinalIgnoreCase);
        foreach (var page in pages)
        {
            // Current pages are keyed by full preview path, case-insensitively; a blank or
            // repeated path would make the lookup ambiguous, so the whole restore is refused.
            if (string.IsNullOrWhiteSpace(page.PreviewPath) ||
                !pageByPath.TryAdd(Path.GetFullPath(page.PreviewPath), page))
            {
                throw new InvalidDataException("The current document group has an ambiguous recovered page identity.");
            }
        }
        var pageNumberMap = new Dictionary<int, int>();
        var consumedByCurrentPage = new HashSet<int>();
        var restoredByCurrentNumber = new Dictionary<int, PageResult>();
        foreach (var recoveredPage in document.Pages)
        {
            PageResult? current = null;
            if (!string.IsNullOrWhiteSpace(recoveredPage.PreviewPath))
            {
                pageByPath.TryGetValue(Path.GetFullPath(recoveredPage.PreviewPath), out current);
            }
            // When the preview path no longer resolves, the page is matched by source file and
            // source page number, and only when exactly one current page matches.
            if (current is null)
            {
                var evidenceMatches = pages
                    .Where(candidate => !string.IsNullOrWhiteSpace(recoveredPage.SourcePath) &&
                        !string.IsNullOrWhiteSpace(candidate.SourcePath) &&
                        Path.GetFullPath(recoveredPage.SourcePath).Equals(
                            Path.GetFullPath(candidate.SourcePath),
                            StringComparison.OrdinalIgnoreCase) &&
                        recoveredPage.SourcePageNumber == candidate.SourcePageNumber)
                    .ToList();
                if (evidenceMatches.Count == 1)
                {
                    current = evidenceMatches[0];
                }
            }
            // Each recovered page number may map once and each current page may be taken once; a
            // second claim on either means the two page sets are no longer one-to-one.
            if (current is null ||
                !pageNumberMap.TryAdd(recoveredPage.Number, current.Number) ||
                !consumedByCurrentPage.Add(current.Number))
            {
                throw new InvalidDataException("A recovered document's pages no longer match the current source group exactly.");
            }
            restoredByCurrentNumber[current.Number] = recoveredPage with
            {
                Number = current.Number,
                PreviewPath = current.PreviewPath,
                SourcePath = current.SourcePath,
                SourcePageNumber = current.SourcePageNumber,
                SourceOccurrenceId = current.SourceOccurrenceId,
                DeskewDegrees = current.DeskewDegrees,
                TeachingSourceHash = current.TeachingSourceHash,
                // Boundary provenance is page-scoped. It must follow the same page remap as every other copied
                // page identity; never leave an old pass's flag behind a new boundary grouping.
                StartsNewDocument = current.StartsNewDocument,
                BoundaryConfidence = current.BoundaryConfidence,
                BoundaryReasons = current.BoundaryReasons,
                BreakSheet = current.BreakSheet,
                BoundaryImprovementReceipt = current.BoundaryImprovementReceipt,
                BoundaryLessonReceipts = current.BoundaryLessonReceipts,
                DetectedByRulesOnly = current.DetectedByRulesOnly,
            };
        }
        // Checks that every current page was taken, not only that each recovered page found one.
        if (consumedByCurrentPage.Count != pages.Count)
        {
            throw new InvalidDataException("A recovered document no longer covers the current source group exactly.");
        }
        // Fields, line items and findings are renumbered through the same map as the pages; a page
        // number not present in the recovered pages throws here instead of being carried over
        // stale.
        var renumbering = new PageRenumberingContext { pageNumberMap = pageNumberMap, restoredByCurrentNumber = restoredByCurrentNumber, document = document };
        return document with
        {
            Pages = [.. document.Pages.Select(page => restoredByCurrentNumber[pageNumberMap[page.Number]])],
            Fields = [.. document.Fields.Select(renumbering.RemapField)],
            LineItems = [.. document.LineItems.Select(renumbering.RemapLineItem)],
            ValidationFindings = [.. document.ValidationFindings.Select(renumbering.RenumberFinding)],
        };
    }

    /// <summary>
    /// Binds a retained scalar route proof to the document stamp chosen by this run. The parser selects elements
    /// only by a field path minted inside the same opaque document, so a stale stamp from the preliminary reader
    /// digest must not survive assembly as the production extraction's authorization.
    /// </summary>
    internal static FieldResult RebindLearnedScalarRouteUse(FieldResult field, string documentId)
    {
        var routeUse = field.LearnedScalarRouteUse;
        return routeUse is null
            ? field
            : field with { LearnedScalarRouteUse = routeUse with { DocumentId = documentId } };
    }

    /// <summary>
    /// A marker re-read is worth making only when the page reader reported its first-read detection size and the
    /// re-read would detect at a larger one.
    /// </summary>
    internal static bool MarkerRereadLooksCloser(
        int? firstReadDetectionSideLength) =>
        firstReadDetectionSideLength is > 0
        && RereadDetectionSideLength > firstReadDetectionSideLength;

    /// <summary>
    /// The indexes of pages worth reading again for a marker: unmarked pages within two of a marked one. The
    /// layout often puts the marker at the foot of one sheet and the head of the next, so a page two away can
    /// still be the head of the same document.
    /// </summary>
    internal static IReadOnlyList<int> PagesToRereadForMarkers(IReadOnlyList<PageResult> pages)
    {
        // A single page has no neighbour to share a marker with.
        if (pages.Count < 2) return [];
        var marked = new bool[pages.Count];
        for (int i = 0; i < pages.Count; i++)
        {
            marked[i] = BoundaryCascade.PrintsAPageMarker(pages[i]);
        }
        if (!marked.Any(page => page))
        {
            // Nothing on the batch carries a marker, so re-reading costs time and reveals nothing.
            return [];
        }
        const int neighbourWindow = 2;
        var candidates = new List<int>();
        for (int i = 0; i < pages.Count; i++)
        {
            if (marked[i]) continue;
            bool nearAMarker = false;
            // Looks up to two pages either way and stops at the first marked neighbour; indexes
            // off either end of the batch are skipped.
            for (int offset = -neighbourWindow; offset <= neighbourWindow && !nearAMarker; offset++)
            {
                int neighbour = i + offset;
                if (offset == 0 || neighbour < 0 || neighbour >= pages.Count) continue;
                nearAMarker = marked[neighbour];
            }
            if (nearAMarker) candidates.Add(i);
        }
        return candidates;
    }

    /// <summary>
    /// Page markers are a few characters in one corner. Only unmarked pages sitting within two of a marked one are
    /// read again, and only when the page reader reports a first-read detection size smaller than the re-read's;
    /// when the reader reports nothing the re-read is skipped. Returns the number of pages that now carry one.
    /// </summary>
    private async Task<int> RereadForMissingPageMarkersAsync(
        PageResult[] pageResults,
        IReadOnlyList<string> pagePaths,
        List<string> warnings,
        CancellationToken token)
    {
        // When no local page reader reports a detection size, the check below fails and no re-read
        // is made.
        var detectionSideLength = LocalOcr?.WorkerHealth?.DetectionSideLength;
        if (!MarkerRereadLooksCloser(detectionSideLength))
        {
            if (detectionSideLength is { } first)
            {
                EngineLog.Write($"Page markers: no re-read; it would detect at {RereadDetectionSideLength}, not larger than the first read ({first}).");
            }
            else
            {
                EngineLog.Write($"Page markers: no re-read; the page reader did not report its first-read detection size.");
            }
            return 0;
        }
        var candidates = PagesToRereadForMarkers(pageResults);
        EngineLog.Write($"Page markers: {pageResults.Count(BoundaryCascade.PrintsAPageMarker)} of {pageResults.Length} pages carried one; {candidates.Count} markerless page(s) sit within {2} of one and will be read again at {RereadDetectionSideLength}.");
        if (candidates.Count == 0)
        {
            return 0;
        }
        var recovered = await RereadMarkerCandidatesAsync(
            pageResults,
            pagePaths,
            candidates,
            _ocr.MaxConcurrency,
            (_, pagePath, rereadToken) => LocalOcr is not null
                ? LocalOcr.RecognizeIsolatedCpuRetryAsync(pagePath, rereadToken, RereadDetectionSideLength, Math.Min(candidates.Count, _ocr.MaxConcurrency))
                : _ocr.RecognizeAsync(pagePath, rereadToken, RereadDetectionSideLength),
            token);
        EngineLog.Write($"Page markers: {recovered} of {candidates.Count} re-read page(s) gave up a marker.");
        if (recovered > 0)
        {
            warnings.Add(
                $"{recovered} page{(recovered == 1 ? "" : "s")} had their printed page number read on a second, closer " +
                "look. Those pages are less likely to be split off from the document they belong to.");
        }
        return recovered;
    }

    internal static int OcrDispatchWidth(
        int? lanesThisWave,
        int lanesInService,
        int barcodeConcurrency) =>
        Math.Max(1, Math.Max(lanesThisWave ?? 0, Math.Max(lanesInService, barcodeConcurrency)));

    internal static async Task<int> RereadMarkerCandidatesAsync(
        PageResult[] pageResults,
        IReadOnlyList<string> pagePaths,
        IReadOnlyList<int> candidates,
        int maxConcurrency,
        Func<int, string, CancellationToken, Task<OcrPageResult>> read,
        CancellationToken token)
    {
        int recovered = 0;
        // Each candidate is a whole page read again at a larger target, so the reads run side by side up to the
        // given width. Every candidate is judged on its own the moment it returns, and an index belongs to exactly
        // one result, so no two readings ever write the same slot.
        await Parallel.ForEachAsync(candidates, new ParallelOptions
        {
            MaxDegreeOfParallelism = maxConcurrency,
            CancellationToken = token,
        },
            async (index, rereadToken) =>
            {
                rereadToken.ThrowIfCancellationRequested();
                var page = pageResults[index];
                // A candidate with no usable path is skipped and keeps its first reading.
                var pagePath = index < pagePaths.Count ? pagePaths[index] : null;
                if (string.IsNullOrWhiteSpace(pagePath) || !File.Exists(pagePath))
                {
                    return;
                }
                try
                {
                    var reread = await read(index, pagePath, rereadToken);
                    var merged = page with
                    {
                        Text = reread.Text,
                        Lines = [.. reread.Lines],
                        Words = [.. reread.Words],
                        OcrElapsedMilliseconds = page.OcrElapsedMilliseconds + reread.ElapsedMilliseconds,
                    };
                    // The re-read replaces the page only when it actually yields a marker;
                    // otherwise the first reading stands unchanged, though its elapsed time would
                    // have included both reads.
                    if (!BoundaryCascade.PrintsAPageMarker(merged))
                    {
                        return;
                    }
                    pageResults[index] = merged;
                    // Several reads may finish at once, so the count is raised atomically.
                    Interlocked.Increment(ref recovered);
                }
                catch (PageNotReadException)
                {
                    // stays left unread
                }
                catch (Exception ex) when (ex is not OperationCanceledException and not FocusedOcrResourceHandoffException)
                {
                    EngineFailureLog.Handled(EngineFailureSite.PageMarkerReread, ex);
                    // The candidate already had its original reading; a failed second attempt (OOM, tile
                    // cap) must neither abort the page nor the batch lose a record of what it attempted.
                    // Shutdown and a deliberate repair handoff remain expected interruptions.
                }
            });
        return recovered;
    }

    private static PipelineTimings ToTimings(
        PreparedPageStream preparation,
        double boundaryMilliseconds,
        double extractionMilliseconds,
        int extractedPages,
        double totalMilliseconds)
    {
        var timings = preparation.Timings;
        return new PipelineTimings(
            timings?.RasterizationMilliseconds ?? 0,
            timings?.RecognitionWallMilliseconds ?? 0,
            timings?.OcrComputeMilliseconds ?? preparation.Pages.Sum(page => page.Page.OcrElapsedMilliseconds),
            boundaryMilliseconds,
            extractionMilliseconds,
            totalMilliseconds,
            timings?.BarcodeComputeMilliseconds ?? preparation.Pages.Sum(page => page.Page.BarcodeElapsedMilliseconds),
            timings?.RasterizedPages,
            timings?.RecognizedPages,
            timings?.BarcodeDecodedPages,
            extractedPages);
    }

    public async Task<BoundaryAnalysisResult> AnalyzeBoundariesAsync(
        ProcessResult batch,
        IReadOnlyList<DocumentTypeSchema> documentTypes,
        CancellationToken cancellationToken)
    {
        // Pages are flattened across documents and sorted by number so boundary analysis sees the
        // batch in its printed order regardless of how it was grouped before.
        var pages = batch.Documents
            .SelectMany(static document => document.Pages)
            .OrderBy(static page => page.Number)
            .ToList();
        return await AnalyzeBoundariesAsync(pages, documentTypes, cancellationToken);
    }

    /// <summary>
    /// Analyzes ordered OCR pages and returns the ordered pages where engine-owned assembly would start a new
    /// document. This intentionally calls the same boundary parser/assembler as the production pipeline.
    /// </summary>
    public async Task<BoundaryAnalysisResult> AnalyzeBoundariesAsync(
        IReadOnlyList<PageResult> pages,
        IReadOnlyList<DocumentTypeSchema> documentTypes,
        CancellationToken cancellationToken)
    {
        var decisions = await _semantic.AnalyzeBoundariesAsync(pages, documentTypes, cancellationToken);
        var groups = DocumentBoundaryDetector.Group(pages, decisions);
        // Each group's first page number is where a new document starts, so the list holds one
        // entry per document in page order.
        var starts = groups
            .Select(static group => group.Pages[0].Number)
            .ToList();
        return new BoundaryAnalysisResult(
            starts,
            decisions,
            groups.Select(static group => new BoundaryAnalysisStart(
                group.Pages[0].Number,
                group.BoundaryConfidence,
                group.BoundaryReasons)).ToList());
    }

    /// <summary>
    /// Accepts one bare printed figure per line: an optional leading minus or opening parenthesis,
    /// an optional currency sign, either comma-grouped thousands or plain digits, up to four
    /// decimal places, then an optional closing parenthesis or trailing minus. The sign is matched
    /// but not kept, so every value parsed is non-negative.
    /// </summary>
    [GeneratedRegex(@"^[-(]?\s*[$£€]?\s*(?<n>\d{1,3}(?:,\d{3})+(?:\.\d{1,4})?|\d+(?:\.\d{1,4})?)\s*\)?-?$")]
    private static partial Regex PrintedNumberLine();

    private static decimal? PrintedNumber(string text)
    {
        var match = PrintedNumberLine().Match(text.Trim());
        // Thousands separators are removed before parsing, so "1,234.50" becomes 1234.50 under the
        // invariant culture.
        return match.Success &&
            decimal.TryParse(match.Groups["n"].Value.Replace(",", ""),
                NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;
    }

    /// <summary>
    /// Rebuilds an omitted quantity and unit price from two numbers already printed near the row whose product is
    /// the row's own amount. It never computes a gross amount or trusts a product without printed support.
    /// </summary>
    internal static IReadOnlyList<LineItemRow> RecoverPrintedQuantityAndPrice(
        IReadOnlyList<LineItemRow> rows,
        IReadOnlyList<PageResult> pages,
        IReadOnlySet<int>? protectedIndexes = null)
    {
        if (rows.Count == 0)
        {
            return rows;
        }
        // Nearest-line search must not draw a number that another row on the same page already names as its
        // evidence.
        var claimed = rows
            .Select((row, index) => (row, index))
            .GroupBy(static item => item.row.PageNumber)
            .ToDictionary(
                static group => group.Key,
                static group => group.Select(static item => (item.row, item.index)).ToList());
        return rows.Select((row, index) =>
        {
            // A row is left alone when protected by the caller, already verified, without a
            // non-zero amount, already carrying both quantity and unit price, or without evidence
            // lines to search near.
            if ((protectedIndexes?.Contains(index) ?? false) ||
                row.Verified || row.Amount is not { } amount || amount == 0 ||
                row.Quantity is not null && row.UnitPrice is not null ||
                row.EvidenceLineIndexes.Count == 0)
            {
                return row;
            }
            var page = pages.FirstOrDefault(candidate => candidate.Number == row.PageNumber);
            if (page is null)
            {
                return row;
            }
            // Evidence lines are widened by two on each side so a quantity or price printed just
            // above or below the row is still found; a row whose evidence spans more than ten
            // lines after widening is skipped, since the window would hold too many unrelated
            // figures.
            var first = Math.Max(0, row.EvidenceLineIndexes.Min() - 2);
            var last = Math.Min(page.Lines.Count - 1, row.EvidenceLineIndexes.Max() + 2);
            if (last - first > 10)
            {
                return row;
            }
            // Lines claimed by other rows on the same page are excluded by reference, so a row
            // never excludes its own evidence lines even when another row holds equal values.
            var rowClaims = claimed[row.PageNumber]
                .Where(item => !ReferenceEquals(item.row, row))
                .SelectMany(static item => item.row.EvidenceLineIndexes)
                .ToHashSet();
            var numbers = new List<(int Line, decimal Value)>();
            for (int current = first; current <= last; current++)
            {
                if (rowClaims.Contains(current))
                {
                    continue;
                }
                var number = PrintedNumber(page.Lines[current].Text);
                if (number is { } value)
                {
                    numbers.Add((current, value));
                }
            }
            var target = Math.Abs(amount);
            var fits = new List<(decimal Quantity, decimal UnitPrice)>();
            foreach (var left in numbers)
            {
                foreach (var right in numbers)
                {
                    // A pair is skipped when both numbers come from the same line, when either is
                    // zero or negative, or when it disagrees with a quantity or unit price the row
                    // already carries, so a half-filled row only ever gets its missing side
                    // filled. A row carrying neither side takes the quantity from the earlier
                    // printed line, so one printed pair is not counted in both orders.
                    if (left.Line == right.Line || left.Value <= 0 || right.Value <= 0 ||
                        row.Quantity is null && row.UnitPrice is null && left.Line > right.Line ||
                        row.Quantity is { } existingQuantity && existingQuantity != left.Value ||
                        row.UnitPrice is { } existingUnitPrice && existingUnitPrice != right.Value)
                    {
                        continue;
                    }
                    // A price equal to the gross itself counts only when the gross is printed at least twice.
                    if (right.Value == target &&
                        numbers.Count(number => number.Value == target) < 2)
                    {
                        continue;
                    }
                    // The product must match the amount to within half a cent; for example 3 ×
                    // 12.50 = 37.50 fits an amount of 37.50 or -37.50, since the target is the
                    // absolute amount.
                    if (Math.Abs(left.Value * right.Value - target) <= 0.005m &&
                        !fits.Contains((left.Value, right.Value)))
                    {
                        fits.Add((left.Value, right.Value));
                    }
                }
            }
            // Quantities in a goods schedule are counted, not weighed: among printed pairs whose product is the
            // gross, a single whole-number quantity is the unambiguous reading. When more than one pair remains,
            // no value is written. Never invented.
            var wholeCounts = fits.Where(fit => fit.Quantity == Math.Truncate(fit.Quantity)).ToList();
            // Whole-number quantities win only when exactly one such pair exists; for example fits
            // (2, 15) and (1.5, 20) for 30 resolve to (2, 15), but (2, 15) and (3, 10) leave the
            // row as it was.
            var chosen = wholeCounts.Count == 1 ? wholeCounts : fits;
            if (chosen.Count != 1)
            {
                return row;
            }
            var (quantity, unitPrice) = chosen[0];
            // The rebuilt triple is marked as validated only when it balances on its own.
            return row with { Quantity = quantity, UnitPrice = unitPrice,
                ArithmeticValidated = LineItemBalances(quantity, unitPrice, amount, row.Description) };
        }).ToList();
    }

}
