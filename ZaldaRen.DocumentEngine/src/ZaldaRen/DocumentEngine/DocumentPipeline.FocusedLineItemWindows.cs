using System.Security.Cryptography;
using SkiaSharp;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline : IDisposable
{
    private static bool SameExplicitRowIdentity(SemanticLineItem semantic, string printedDescription)
    {
        if (string.IsNullOrWhiteSpace(semantic.Description) ||
            string.IsNullOrWhiteSpace(printedDescription))
        {
            return false;
        }

        var semanticDescription = CollapseForAgreement(semantic.Description);
        var printed = CollapseForAgreement(printedDescription);
        return semanticDescription.Length > 0 &&
               printed.Length > 0 &&
               semanticDescription == printed;
    }

    /// <summary>
    /// Compare description only by whitespace and case. Do not ignore punctuation:
    /// tables that vary only by part number must remain separate evidence streams.
    /// </summary>
    private static string ExactRowIdentityKey(string text)
        => string.Join(
                ' ',
                text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            .ToLowerInvariant();

    /// <summary>
    /// A semantic candidate may absorb a complete printed value when its own mapped
    /// cell was empty. It must never erase or overwrite a printed cell.
    /// </summary>
    private static bool SemanticMissesPrintedNumericCell(
        SemanticLineItem semantic,
        PrintedLineItemCandidate printed)
        => (semantic.Quantity is null && printed.Quantity is not null) ||
           (semantic.UnitPrice is null && printed.UnitPrice is not null) ||
           (semantic.Amount is null && printed.Amount is not null);

    /// <summary>
    /// Finite-corpus rule for one real consequence-engine scan defect.
    /// Semantic localization may repeat a value it has consumed into another ledger
    /// column to satisfy the document formula, while geometry captured that value
    /// only where it was printed. When the semantic numbers are exactly the printed
    /// ones with one copy consumed elsewhere, the union shows that nothing visible
    /// disagreed and fills only the empty printed column. This is contradiction by
    /// consequence, not a vendor, document, account, date, or source-file branch.
    /// </summary>
    private static bool DuplicatedSemanticValueFillsGeometryHole(
        SemanticLineItem semantic,
        PrintedLineItemCandidate printed)
    {
        decimal?[] semanticCells =
        [
            semantic.Quantity,
            semantic.UnitPrice,
            semantic.Amount
        ];
        decimal?[] printedCells =
        [
            printed.Quantity,
            printed.UnitPrice,
            printed.Amount
        ];
        // Proceed only if some cell is blank in the printed reading but filled in the semantic one
        // with a value that also appears in another semantic cell. Without such a duplicate there
        // is nothing consumed elsewhere to explain the gap.
        if (!Enumerable.Range(0, semanticCells.Length).Any(index =>
                printedCells[index] is null &&
                semanticCells[index] is not null &&
                semanticCells.Where((_, other) => other != index)
                    .Any(other => other == semanticCells[index])))
        {
            return false;
        }

        // Multiset of semantic values. Every printed value must consume one occurrence, so
        // semantic (2, 5, 5) against printed (2, null, 5) passes, while printed (2, 3, 5) fails
        // because 3 was never read semantically.
        var available = semanticCells
            .Where(value => value is not null)
            .Select(value => value!.Value)
            .GroupBy(value => value)
            .ToDictionary(group => group.Key, group => group.Count());
        foreach (var value in printedCells.Where(value => value is not null)
                     .Select(value => value!.Value))
        {
            // GetValueOrDefault gives 0 for a value the semantic reading never held, and also once
            // its copies are used up, so a printed value that appears twice needs two semantic
            // copies.
            if (available.GetValueOrDefault(value) == 0)
                return false;
            available[value]--;
        }

        return true;
    }

    /// <summary>
    /// Some printed rows omit an obvious ordered quantity of 1.00 while still
    /// presenting distinct unit-price and amount cells. When the semantic localizer
    /// has defaulted the quantity to 1.00 and copied the printed unit price into the
    /// amount, the printed cells are the more direct evidence. This is
    /// contradiction-by-consequence, not an account-number, filename, vendor, or
    /// date branch.
    /// </summary>
    private static bool SemanticDefaultsOneAndCopiesUnitPriceIntoAmount(
        SemanticLineItem semantic,
        PrintedLineItemCandidate printed)
    {
        // The printed unit price and amount must differ. If they were equal, a quantity of 1 would
        // be consistent, and the semantic reading would not contradict the printed cells.
        return printed.Quantity is null &&
               printed.UnitPrice is not null &&
               printed.Amount is not null &&
               printed.UnitPrice != printed.Amount &&
               semantic.Quantity == 1m &&
               semantic.UnitPrice == printed.UnitPrice &&
               semantic.Amount == printed.UnitPrice;
    }

    /// <summary>
    /// A finite-corpus consequence of two independent readers: a row whose printed
    /// quantity is missing carries a semantic amount that differs from the printed one,
    /// while another row with the same description holds that semantic amount in both
    /// readings. The semantic localizer copied the repeated description's amount into
    /// the quantity-less row. No field values, account, vendor, date, or grid identity
    /// is invented.
    /// </summary>
    private static bool RepeatedDescriptionCopiedAmountIntoMissingQuantityRow(
        IReadOnlyList<SemanticLineItem> semanticRows,
        IReadOnlyList<PrintedLineItemCandidate> printedRows)
    {
        // Rows are paired by index, so the two readings must have the same length before any row
        // can be compared with its counterpart.
        if (semanticRows.Count != printedRows.Count) return false;

        for (var repeated = 0; repeated < semanticRows.Count; repeated++)
        {
            var semanticRepeated = semanticRows[repeated];
            var printedRepeated = printedRows[repeated];
            // The row under suspicion: descriptions agree, the printed quantity is blank but the
            // semantic one is not, unit prices agree, and both amounts are present but differ.
            if (printedRepeated is null ||
                !SameExplicitRowIdentity(semanticRepeated, printedRepeated) ||
                printedRepeated.Quantity is not null ||
                semanticRepeated.Quantity is null ||
                printedRepeated.UnitPrice is null ||
                printedRepeated.UnitPrice != semanticRepeated.UnitPrice ||
                printedRepeated.Amount is null ||
                semanticRepeated.Amount is null ||
                semanticRepeated.Amount == printedRepeated.Amount)
            {
                continue;
            }

            var description = CollapseForAgreement(semanticRepeated.Description ?? string.Empty);
            // A description that collapses to nothing cannot tie two rows together, so it never
            // counts as a repeat.
            if (description.Length == 0) continue;

            for (var neighbour = 0; neighbour < semanticRows.Count; neighbour++)
            {
                if (neighbour == repeated) continue;

                var semanticNeighbour = semanticRows[neighbour];
                var printedNeighbour = printedRows[neighbour];
                // The witness row must have the same description and must hold the suspect's
                // semantic amount in both readings. A single agreeing reading would not show where
                // the copied value came from.
                if (printedNeighbour is null ||
                    !SameExplicitRowIdentity(semanticNeighbour, printedNeighbour) ||
                    CollapseForAgreement(semanticNeighbour.Description ?? string.Empty) != description ||
                    semanticNeighbour.Amount != semanticRepeated.Amount ||
                    printedNeighbour.Amount != semanticNeighbour.Amount)
                {
                    continue;
                }

                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A middle-amount unit cell is deliberately defensive against other blank holes:
    /// only a true price may fill it. But the semantic localizer can move the complete
    /// Quantity → Unit Price → Amount chain down one printed value while leaving the
    /// Quantity cell blank. The displaced unit is the quantity and the displaced amount
    /// is the true unit price, and the semantic chain must balance exactly.
    /// No fallback value is applied and unrelated holes remain conflicts.
    /// </summary>
    private static bool ShiftedSemanticChainFillsMissingPrintedQuantity(
        SemanticLineItem semantic,
        PrintedLineItemCandidate printed)
    {
        // The shift has to be exact: printed unit price equals semantic quantity and printed
        // amount equals semantic unit price. For example, printed (blank, 3, 4.50) against
        // semantic (3, 4.50, 13.50).
        if (printed.Quantity is not null ||
            printed.UnitPrice is null ||
            printed.Amount is null ||
            semantic.Quantity is null ||
            semantic.UnitPrice is null ||
            semantic.Amount is null ||
            printed.UnitPrice != semantic.Quantity ||
            printed.Amount != semantic.UnitPrice)
        {
            return false;
        }

        // Multiplying two large decimals can overflow. Such a row is treated as not balancing
        // rather than letting the exception escape.
        try
        {
            // Rounded to 2 places with midpoint away from zero. For example, 3 × 4.505 = 13.515,
            // which rounds to 13.52.
            return semantic.Amount.Value ==
                   decimal.Round(semantic.Quantity.Value * semantic.UnitPrice.Value, 2,
                       MidpointRounding.AwayFromZero);
        }
        catch (OverflowException)
        {
            return false;
        }
    }

    /// <summary>
    /// A hole is only shared when both independent localizations of a descriptionless
    /// row lack it. A zero or contradictory semantic value still conflicts.
    /// </summary>
    private static bool SharedNullQuantityGeometryHole(
        SemanticLineItem semantic,
        PrintedLineItemCandidate printed)
        => semantic.Quantity is null &&
           printed.Quantity is null &&
           semantic.UnitPrice is not null &&
           semantic.Amount is not null &&
           printed.UnitPrice == semantic.UnitPrice &&
           printed.Amount == semantic.Amount &&
           semantic.UnitPrice == semantic.Amount;

    /// <summary>
    /// The standard financial identity is an independent oracle when the row's amount
    /// was read with low confidence while its quantity and unit price were read with
    /// high confidence. The printed amount must not merely be swapped for the semantic
    /// chain's value; it must be read again in a higher-detail focused window. The
    /// oracle cannot substitute absent geometry.
    /// </summary>
    private static bool IsolatedLowConfidenceAmountNeedsFocusedRead(
        SemanticLineItem semantic,
        PrintedLineItemCandidate printed,
        IReadOnlyList<PageResult> pages)
    {
        // Quantity and unit price must agree across both readings, and each of the three printed
        // cells must come from exactly one OCR line, so its confidence can be read without
        // ambiguity.
        if (semantic.Quantity is null ||
            semantic.UnitPrice is null ||
            semantic.Amount is null ||
            printed.Quantity != semantic.Quantity ||
            printed.UnitPrice != semantic.UnitPrice ||
            printed.Amount is null ||
            printed.QuantityLineIndexes is not { Count: 1 } ||
            printed.UnitPriceLineIndexes is not { Count: 1 } ||
            printed.AmountLineIndexes is not { Count: 1 })
        {
            return false;
        }

        var matchingPages = pages.Where(page => page.Number == printed.PageNumber).ToList();
        // No page, or more than one page with the same number, leaves the cell's lines unresolved,
        // so no focused read is asked for.
        if (matchingPages.Count != 1) return false;

        var page = matchingPages[0];
        var quantityIndex = printed.QuantityLineIndexes[0];
        var priceIndex = printed.UnitPriceLineIndexes[0];
        var amountIndex = printed.AmountLineIndexes[0];
        if (quantityIndex < 0 || quantityIndex >= page.Lines.Count ||
            priceIndex < 0 || priceIndex >= page.Lines.Count ||
            amountIndex < 0 || amountIndex >= page.Lines.Count) return false;

        var quantityConfidence = page.Lines[quantityIndex].Confidence;
        var priceConfidence = page.Lines[priceIndex].Confidence;
        var amountConfidence = page.Lines[amountIndex].Confidence;
        // The amount must be weak both on its own terms and relative to its neighbours. For
        // example, amount 0.70 against quantity 0.96 and price 0.98 passes because 0.90 < 0.96,
        // while amount 0.74 against 0.95 fails.
        return quantityConfidence >= 0.95 &&
               priceConfidence >= 0.95 &&
               amountConfidence < 0.75 &&
               amountConfidence + 0.20 < Math.Min(quantityConfidence, priceConfidence) &&
               (printed.Amount != semantic.Amount ||
                   !LineItemBalances(semantic.Quantity, semantic.UnitPrice, semantic.Amount));
    }

    internal static IReadOnlyList<FocusedLineItemWindow> FindFocusedLineItemWindows(PageResult page)
        => FindFocusedLineItemWindows(page, false);

    private static IReadOnlyList<FocusedLineItemWindow> FindFocusedLineItemWindows(
        PageResult page,
        bool allowMissingDescription)
    {
        // Only upright pages with a preview image on disk can be cropped for a focused read.
        // Otherwise an empty list is returned, not null.
        if (page.OrientationDegrees != 0 ||
            string.IsNullOrWhiteSpace(page.PreviewPath) ||
            !File.Exists(page.PreviewPath))
        {
            return Array.Empty<FocusedLineItemWindow>();
        }

        // Use one local table coordinate system for every row. The detected frame may
        // be trusted or synthetic, but skewed artifact lines must be independently
        // measured instead of being unambiguously pinned to its parent's edge.
        var positioned = PositionFocusedTableLines(page);
        if (positioned.Count == 0) return Array.Empty<FocusedLineItemWindow>();

        var rows = BandIntoPrintedRows(positioned);
        var windows = new List<FocusedLineItemWindow>();
        for (var headerIndex = 0; headerIndex < rows.Count; headerIndex++)
        {
            var header = FindFocusedLineItemHeader(rows[headerIndex]);
            if (header is null) continue;

            var bodyRows = new List<IReadOnlyList<PositionedOcrLine>>();
            for (var rowIndex = headerIndex + 1;
                 rowIndex < rows.Count && bodyRows.Count < 96;
                 rowIndex++)
            {
                var row = rows[rowIndex];
                // The footer check comes before the body test, so a totals row that looks numeric
                // still ends the table.
                if (IsProvedFocusedTableFooter(row, header, false))
                {
                    break;
                }

                // A report schema may contain neighbouring content outside its
                // financial table. Continue to later header rows instead of
                // letting the first non-table line consume every window.
                var isDescriptionlessNumericChainRow =
                    allowMissingDescription &&
                    DirectNumberCell(row, page.Lines, header,
                        FocusedColumn.Quantity) is not null &&
                    DirectNumberCell(row, page.Lines, header,
                        FocusedColumn.UnitPrice) is not null &&
                    DirectNumberCell(row, page.Lines, header,
                        FocusedColumn.Amount) is not null;
                if (!LooksLikePrintedTableBody(row, header) &&
                    !isDescriptionlessNumericChainRow)
                {
                    // Skip leading non-table rows; stop at the first one after the body began.
                    if (bodyRows.Count > 0) break;
                    continue;
                }
                bodyRows.Add(row);
            }

            // A table with fewer than three body rows is left to the singleton path.
            if (bodyRows.Count < 3) continue;

            // When the page size is unknown, it is taken from the furthest line edge plus one
            // pixel, so the region is never clipped below the content.
            var pageWidth = page.PixelWidth > 0
                ? page.PixelWidth
                : positioned.Max(line => line.Left + line.Width) + 1;
            var pageHeight = page.PixelHeight > 0
                ? page.PixelHeight
                : positioned.Max(line => (int)Math.Ceiling(line.CenterY + line.Height / 2d)) + 1;

            // Give the small right-edge diagnostic read enough right margin for an
            // unusually spread AMOUNT heading; do not crop the full header or footer.
            var sentToOcr = BoundingRegion(
                rows[headerIndex].Concat(bodyRows.SelectMany(row => row)).ToList(),
                pageWidth,
                pageHeight,
                18);
            var authoredIdentity = BoundingRegion(
                bodyRows.SelectMany(row => row).ToList(),
                pageWidth,
                pageHeight,
                6);

            windows.Add(new FocusedLineItemWindow(
                page,
                sentToOcr,
                authoredIdentity,
                header,
                bodyRows,
                null,
                false));
        }
        return windows;
    }

    private static FocusedLineItemWindow? FindSingletonFocusedLineItemWindow(PageResult page)
    {
        if (page.OrientationDegrees != 0 ||
            string.IsNullOrWhiteSpace(page.PreviewPath) ||
            !File.Exists(page.PreviewPath))
        {
            return null;
        }

        var positioned = PositionOcrLines(page.Lines, null);
        if (positioned.Count == 0) return null;

        var rows = BandIntoPrintedRows(positioned);
        var windows = new List<FocusedLineItemWindow>();
        for (var headerIndex = 0; headerIndex < rows.Count; headerIndex++)
        {
            var header = FindFocusedLineItemHeader(rows[headerIndex]);
            // The singleton shape needs exactly a header, one body row and then a proved footer,
            // which means two more rows must exist after the header.
            if (header is null || headerIndex + 2 >= rows.Count) continue;

            var bodyRow = rows[headerIndex + 1];
            var footer = rows[headerIndex + 2];
            if (!IsProvedFocusedTableFooter(footer, header, true) ||
                !LooksLikePrintedTableBody(bodyRow, header))
            {
                continue;
            }

            IReadOnlyList<IReadOnlyList<PositionedOcrLine>> bodyRows = new[] { bodyRow };
            var pageWidth = page.PixelWidth > 0
                ? page.PixelWidth
                : positioned.Max(line => line.Left + line.Width) + 1;
            var pageHeight = page.PixelHeight > 0
                ? page.PixelHeight
                : positioned.Max(line => (int)Math.Ceiling(line.CenterY + line.Height / 2d)) + 1;
            var sentToOcr = BoundingRegion(rows[headerIndex].Concat(bodyRow).ToList(), pageWidth, pageHeight, 18);
            var authoredIdentity = BoundingRegion(bodyRow, pageWidth, pageHeight, 6);
            windows.Add(new FocusedLineItemWindow(
                page, sentToOcr, authoredIdentity, header, bodyRows, null, false));
            // More than one singleton table on a page is ambiguous, so no window is returned at
            // all.
            if (windows.Count > 1) return null;
        }

        return windows.Count == 1 ? windows[0] : null;
    }
}
