/*
 * Decides whether a semantic line item that carries a quantity or unit price can be rewritten as
 * an amount-only expense, by grounding it in OCR rows under a date, category, optional merchant,
 * description and amount header. The core validates every page, gathers the rows between headers
 * and the description bands on each page, and accepts only when exactly one header row matches and
 * the description-band matches agree with it. On success quantity and unit price are cleared and
 * cell evidence names the source lines used. The file also wraps off-task line-item recovery,
 * timing each focused reread under its own stage name.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics.X86;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using ZaldaRen.SemanticReader;
using ZaldaRen.CloudSemanticProtocol;
using PdfImage = UglyToad.PdfPig.Content.IPdfImage;
using System.Threading.Channels;
using System.Buffers.Binary;
using Microsoft.Data.Sqlite;
using SkiaSharp;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline : IDisposable
{
    /// <summary>
    /// Builds grounding from the pages with CancellationToken.None, so this entry point cannot be
    /// cancelled.
    /// </summary>
    internal static (SemanticLineItem Item, LineItemCellEvidence Evidence)? RemoveUnsupportedAmountOnlyExpenseCellsWithEvidence(
        SemanticLineItem item,
        IReadOnlyList<PageResult> pages) =>
        RemoveUnsupportedAmountOnlyExpenseCellsWithEvidence(
            item,
            LineItemGrounding.For(pages, CancellationToken.None));

    private static (SemanticLineItem Item, LineItemCellEvidence Evidence)? RemoveUnsupportedAmountOnlyExpenseCellsWithEvidence(
        SemanticLineItem item,
        LineItemGrounding grounding)
    {
        var pages = grounding.Pages;
        // Preconditions: the description must normalize, there must be at most 256 pages, the item
        // needs an amount and at least one of quantity or unit price (&& binds tighter than ||),
        // and page numbers must be unique.
        if (!TryNormalizeExactDescription(item.Description, out var expectedDescription) ||
            pages.Count > 256 ||
            item.Quantity is null && item.UnitPrice is null || item.Amount is null ||
            pages.GroupBy(page => page.Number).Any(group => group.Count() != 1))
            return null;
        // A cheap preflight over the grounding; if no page could hold this header kind, the
        // per-page work below is skipped.
        if (!ExactDescriptionScanPreflightAllows(grounding, HasPossibleAmountOnlyExpenseHeader,
                PossibleHeaderKind.AmountOnlyExpense))
            return null;
        var pageViews = new List<(int PageNumber, IReadOnlyList<IReadOnlyList<PositionedOcrLine>> Rows,
            IReadOnlyList<(int Index, AmountOnlyExpenseHeader Header)> Headers)>();
        for (var pageIndex = 0; pageIndex < pages.Count; pageIndex++)
        {
            grounding.ThrowIfCancelled(pageIndex);
            var page = pages[pageIndex];
            var evidencePage = grounding.Indexed[pageIndex];
            // One page with unplaced text or invalid source indexes rejects the whole item,
            // because its evidence could not be trusted to name source lines.
            if (evidencePage.HasUnplacedText || !evidencePage.SourceIndexesValid)
                return null;
            var positioned = evidencePage.Positioned;
            // A page with raw lines but no positioned ones cannot be grounded and rejects the
            // item; only a truly empty page is skipped.
            if (positioned.Count == 0)
            {
                if (page.Lines.Count > 0)
                    return null;
                continue;
            }

            pageViews.Add((evidencePage.Page.Number, evidencePage.Rows, evidencePage.AmountOnlyHeaders));
        }

        if (pageViews.All(page => page.Headers.Count == 0))
            return null;

        var matches = new List<AmountOnlyExpenseCandidate>();
        var descriptionMatches = new List<AmountOnlyExpenseCandidate>();
        foreach (var view in pageViews)
        {
            // A failed description-band search on any page aborts the item rather than skipping
            // that page.
            if (!TryFindExactDescriptionAmountBands(
                    view.Rows,
                    view.PageNumber,
                    expectedDescription,
                    item.Amount.Value,
                    out var descriptionBandMatches))
                return null;
            descriptionMatches.AddRange(descriptionBandMatches);
            var rows = view.Rows;
            var headers = view.Headers;
            for (var headerPosition = 0; headerPosition < headers.Count; headerPosition++)
            {
                var (headerRow, header) = headers[headerPosition];
                // Each header owns the rows up to the next header or the page end. With headers at
                // rows 2 and 7 on a 10-row page, the first scans rows 3 to 6 and the second rows 8
                // and 9.
                var nextHeaderRow = headerPosition + 1 < headers.Count ? headers[headerPosition + 1].Index : rows.Count;
                foreach (var row in rows.Skip(headerRow + 1).Take(nextHeaderRow - headerRow - 1))
                {
                    // The row reader returns page 0; the with expression sets the real page
                    // number.
                    if (ReadAmountOnlyExpenseRow(row, header, item.Amount.Value, expectedDescription) is { } match)
                        matches.Add(match with { PageNumber = view.PageNumber });
                }
            }
        }

        // Zero matches, or several that make the choice ambiguous, both reject.
        if (matches.Count != 1)
            return null;
        var selected = matches[0];
        // At least one description band must equal the selected row on page, description lines and
        // amount lines, and every other band must be a copy of the description that lies inside
        // the selected physical row.
        if (!descriptionMatches.Any(match => SameAmountOnlyExpenseBand(match, selected)) ||
            descriptionMatches.Any(match =>
                !SameAmountOnlyExpenseBand(match, selected) &&
                !IsDescriptionDuplicateInsideSelectedExpenseRow(match, selected)))
            return null;
        // The evidence lists description and amount source lines, with empty lists in the two
        // middle slots.
        var expenseItem = item with { Quantity = null, UnitPrice = null };
        return (expenseItem, new LineItemCellEvidence(
            selected.PageNumber,
            selected.DescriptionLineIndexes,
            Array.Empty<int>(),
            Array.Empty<int>(),
            selected.AmountLineIndexes));
    }

    /// <summary>
    /// Cells are ordered left to right; only 4 or 5 cells whose collapsed texts match the key
    /// sequence form a header, and "amountusd" counts as "amount".
    /// </summary>
    private static AmountOnlyExpenseHeader? FindAmountOnlyExpenseHeader(IReadOnlyList<PositionedOcrLine> row)
    {
        var cells = row.OrderBy(line => line.Left).ToList();
        if (cells.Count is not (4 or 5))
            return null;
        var expectedKeys = cells.Count switch
        {
            5 => new[] { "date", "category", "merchant", "description", "amount" },
            _ => new[] { "date", "category", "description", "amount" }
        };
        if (!cells.Select(line => CollapseForAgreement(line.Text))
                .Select(key => key == "amountusd" ? "amount" : key)
                .SequenceEqual(expectedKeys))
            return null;
        var centers = cells.Select(line => line.CenterX).ToArray();
        // Adjacent column centers must be more than 20 apart, or the midpoint boundaries used when
        // reading rows would be too tight.
        if (centers.Zip(centers.Skip(1), (left, right) => right - left).Any(gap => gap <= 20))
            return null;
        // Description and amount are always the last two centers; merchant exists only in the
        // 5-column form.
        return new AmountOnlyExpenseHeader(
            centers[0],
            centers[1],
            centers.Length == 5 ? centers[2] : null,
            centers[^2],
            centers[^1]);
    }

    private static AmountOnlyExpenseCandidate? ReadAmountOnlyExpenseRow(
        IReadOnlyList<PositionedOcrLine> row,
        AmountOnlyExpenseHeader header,
        decimal expectedAmount,
        string expectedDescription)
    {
        // Column boundaries are midpoints between header centers. With a 4-column header at 50,
        // 150, 300, 450: date ends at 100, category at 225, the merchant band collapses to nothing
        // because both its edges are 225, and description runs from 225 to 375.
        var dateCategory = (header.Date + header.Category) / 2;
        var categoryMerchant = (header.Category + (header.Merchant ?? header.Description)) / 2;
        var merchantDescription = header.Merchant is { } merchant
            ? (merchant + header.Description) / 2
            : categoryMerchant;
        var descriptionAmount = (header.Description + header.Amount) / 2;
        var date = row.Where(line => line.CenterX < dateCategory).ToList();
        var category = row
            .Where(line => line.CenterX >= dateCategory && line.CenterX < categoryMerchant)
            .ToList();
        var merchantOrDescription = row
            .Where(line => line.CenterX >= categoryMerchant && line.CenterX < merchantDescription)
            .ToList();
        var description = row
            .Where(line => line.CenterX >= merchantDescription && line.CenterX < descriptionAmount)
            .ToList();
        var amount = row.Where(line => line.CenterX >= descriptionAmount).ToList();
        // Date, category and description must be present, merchant too in the 5-column form, and
        // the 4-column form needs exactly one date and one category line. There must be exactly
        // one amount line equal to the expected amount, and no description line may parse as an
        // amount.
        if (date.Count == 0 || category.Count == 0 ||
            (header.Merchant is not null && merchantOrDescription.Count == 0) || description.Count == 0 ||
            (header.Merchant is null && (date.Count != 1 || category.Count != 1)) || amount.Count != 1 ||
            description.Any(line => LayoutTableMapper.AsAmount(line.Text) is not null) ||
            LayoutTableMapper.AsAmount(amount[0].Text) != expectedAmount)
            return null;

        // Description lines are joined left to right, collapsed, and compared ordinally with the
        // normalized expected description.
        if (CollapseForAgreement(
                string.Join(' ', description.OrderBy(line => line.Left).Select(line => line.Text)))
            .Equals(expectedDescription, StringComparison.Ordinal))
        {
            // Negative source indexes are dropped; at least one description index and a
            // non-negative amount index are required.
            var descriptionLineIndexes = description
                .Where(line => line.SourceIndex >= 0)
                .Select(line => line.SourceIndex)
                .Distinct()
                .OrderBy(index => index)
                .ToList();
            if (descriptionLineIndexes.Count == 0 || amount[0].SourceIndex < 0)
                return null;
            // Every source index in the row is kept as the physical row, which the later duplicate
            // check treats as the row's extent.
            var amountLineIndexes = row
                .Where(line => line.SourceIndex >= 0)
                .Select(line => line.SourceIndex)
                .Distinct()
                .OrderBy(index => index)
                .ToList();
            return new AmountOnlyExpenseCandidate(
                0,
                descriptionLineIndexes,
                new[] { amount[0].SourceIndex },
                amountLineIndexes);
        }
        return null;
    }

    /// <summary>
    /// Finds, for each exact description band on a page, the neighboring OCR
    /// lines that carry the expected amount. Matches are deduplicated on page
    /// and source-line identity.
    /// </summary>
    private static bool TryFindExactDescriptionAmountBands(
        IReadOnlyList<IReadOnlyList<PositionedOcrLine>> rows,
        int pageNumber,
        string expectedDescription,
        decimal expectedAmount,
        out IReadOnlyList<AmountOnlyExpenseCandidate> matches)
    {
        // Assigned first so the out value is empty when the description search fails.
        matches = Array.Empty<AmountOnlyExpenseCandidate>();
        if (!TryFindExactDescriptionBandMatches(rows, expectedDescription, out var descriptionMatches))
            return false;

        var candidates = new List<AmountOnlyExpenseCandidate>();
        foreach (var descriptionMatch in descriptionMatches)
        {
            // The band is widened by one row on each side and clamped to the page, so an amount on
            // the row just above or below still counts. A band on rows 4 to 5 scans rows 3 to 6; a
            // band starting at row 0 scans from row 0.
            var firstBand = Math.Max(0, descriptionMatch.FirstBandIndex - 1);
            var lastBand = Math.Min(rows.Count - 1, descriptionMatch.LastBandIndex + 1);
            var bandLines = rows.Skip(firstBand).Take(lastBand - firstBand + 1)
                .SelectMany(row => row).ToList();
            foreach (var line in bandLines)
            {
                // Skips lines without a source index, lines that are part of the description
                // itself, and lines whose parsed amount differs.
                if (line.SourceIndex < 0 ||
                    descriptionMatch.DescriptionLineIndexes.Contains(line.SourceIndex) ||
                    LayoutTableMapper.AsAmount(line.Text) != expectedAmount)
                    continue;
                candidates.Add(new AmountOnlyExpenseCandidate(
                    pageNumber,
                    descriptionMatch.DescriptionLineIndexes,
                    new[] { line.SourceIndex },
                    null));
            }
        }

        // Overlapping widened windows can find the same amount line twice, so candidates are
        // grouped on page plus the joined index lists and the first is kept.
        matches = candidates
            .GroupBy(match => (
                match.PageNumber,
                DescriptionLines: string.Join(',', match.DescriptionLineIndexes),
                AmountLines: string.Join(',', match.AmountLineIndexes)))
            .Select(group => group.First())
            .ToList();
        return true;
    }

    /// <summary>
    /// Order and repeated indexes are ignored when comparing both index lists.
    /// </summary>
    private static bool SameAmountOnlyExpenseBand(
        AmountOnlyExpenseCandidate left,
        AmountOnlyExpenseCandidate right) =>
        left.PageNumber == right.PageNumber &&
        left.DescriptionLineIndexes.Distinct().OrderBy(index => index)
            .SequenceEqual(right.DescriptionLineIndexes.Distinct().OrderBy(index => index)) &&
        left.AmountLineIndexes.Distinct().OrderBy(index => index)
            .SequenceEqual(right.AmountLineIndexes.Distinct().OrderBy(index => index));

    /// <summary>
    /// True only when the selected candidate has a physical row, the pages and amount lines agree,
    /// and every description line of the match lies inside that row. A match with no description
    /// lines is rejected.
    /// </summary>
    private static bool IsDescriptionDuplicateInsideSelectedExpenseRow(
        AmountOnlyExpenseCandidate match,
        AmountOnlyExpenseCandidate selected)
    {
        if (selected.PhysicalRowLineIndexes is not { Count: > 0 } physicalRow ||
            match.PageNumber != selected.PageNumber || match.DescriptionLineIndexes.Count == 0 ||
            !match.AmountLineIndexes.Distinct().OrderBy(index => index)
                .SequenceEqual(selected.AmountLineIndexes.Distinct().OrderBy(index => index)))
            return false;
        var rowAuthority = physicalRow.ToHashSet();
        return match.DescriptionLineIndexes.All(rowAuthority.Contains);
    }

    private async Task<SemanticExtractionResult> RecoverGrosslyOffTaskLineItemsAsync(
        IReadOnlyList<PageResult> pages,
        IReadOnlyList<DocumentTypeSchema> documentTypes,
        SemanticExtractionResult first,
        CancellationToken cancellationToken,
        SemanticWorkContext? semanticContext = null,
        IEnhancedTableJournal? tableJournal = null)
    {
        // Results from the faster extraction provider are returned unchanged.
        if (first.Engine.Provider == "ZaldaRen faster extraction")
            return first;

        // The clock and the escalation are disposed only after the awaited core finishes.
        using var recoveryClock = DocumentStageClock.Start("table-recovery");
        using var enhanced = new EnhancedTableEscalation(
            (documentPath, expectedRegion, token) =>
                ReadEnhancedEvidenceEscalationAsync(documentPath, expectedRegion, token),
            tableJournal);
        // Each callback is timed under its own phase name. The focused window read OCRs the region
        // first, then passes the result to the enhanced escalation to supplement.
        return await RecoverGrosslyOffTaskLineItemsAdaptiveCoreAsync(
            pages,
            documentTypes,
            first,
            new AdaptiveFocusedWindowReread((window, decideScale4, token) =>
                MeasureFocusedRecoveryReadAsync(
                    "focused-table-bounded",
                    async () => await enhanced.SupplementAsync(window.Page, window.OcrRegion,
                        await _ocr.RecognizeFocusedRegionCandidatesAsync(
                            window.Page.PreviewPath, window.OcrRegion, decideScale4, token), token))),
            (schema, printedRows, maximumRows, token) =>
                MeasureFocusedRecoveryReadAsync(
                    "focused-denominator-page",
                    () => _semantic.RetryFocusedLineItemsAsync(
                        schema, printedRows, maximumRows, token, semanticContext)),
            cancellationToken,
            (read, token) => MeasureFocusedRecoveryReadAsync(
                "whole-document-table-ledger", () => read(token)));
    }

    private static async Task<T> MeasureFocusedRecoveryReadAsync<T>(
        string phase, Func<Task<T>> read)
    {
        // The timestamp is taken before the read, and the finally block records the stage even
        // when the read throws or is cancelled.
        var clock = Stopwatch.GetTimestamp();
        try { return await read(); }
        finally { EmitDocumentStageEvidence("document-stage", phase, clock); }
    }

    /// <summary>
    /// Records one document stage's time from its start timestamp under the stage's name, and
    /// writes it to the log as that kind of evidence.
    /// </summary>
    private static void EmitDocumentStageEvidence(string kind, string phase, long started)
    {
        // The kind is upper-cased for the log tag, and the cast truncates the logged duration to
        // whole milliseconds, while the recorded value keeps its fraction.
        var milliseconds = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
        DocumentStageClock.Record(phase, milliseconds);
        EngineLog.Write($"@@{EngineLogTerm.Word(kind.ToUpperInvariant())}@@ phase={EngineLogTerm.Word(phase)} duration_ms={(long)milliseconds}");
    }
}
