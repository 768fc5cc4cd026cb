/*
 * Builds repair plans for two-page documents by checking the semantic line items against the
 * positioned OCR text of each page. The one-gap planner sorts the pages by number and finds an
 * amount-anchored table window on each page. It requires the printed amounts to sum to a single
 * post-table subtotal, then searches for the one position where skipping a printed amount lines
 * the model's amounts up with the printed ones. The window finder serves both pages but checks
 * different footer evidence on each, while the continuation planner applies the same gates and
 * hands the later page to FindFocusedContinuationLineItemPlan. Any failed check returns null.
 */
using System.Collections.Concurrent;
using System.Buffers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using ZaldaRen.CloudSemanticProtocol;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline : IDisposable
{
    // Camera documents can repeat the printed column headings after a page break.
    // Use the table's own footer markers and continuation phrases as separate
    // proof for those silent-macro pages; this remains fully local OCR and is
    // bound back to the parser-approved line items before any repair is staged.
    internal static FocusedTwoPageOneGapLineItemPlan? SelectFocusedTwoPageOneGapLineItemRetryPlan(
        IReadOnlyList<PageResult> pages,
        IReadOnlyList<DocumentTypeSchema> documentTypes,
        SemanticExtractionResult first)
    {
        var semanticRows = first.Extraction.LineItems;
        // The gates require exactly two distinct page numbers, no earlier recovery or read issue,
        // and 3 to 95 model rows. Every row needs a description and an amount, because the gap
        // search compares amounts one for one.
        if (pages.Count != 2
            || pages.Select(page => page.Number).Distinct().Count() != pages.Count
            || first.LineItemRecovery is not null
            || first.LineItemReadIssue is not null
            || semanticRows.Count is < 3 or >= 96
            || semanticRows.Any(row => string.IsNullOrWhiteSpace(row.Description) || row.Amount is null))
        {
            return null;
        }
        // The schema is matched to the extracted document type by name, ignoring case, and must
        // declare a line-items field.
        var type = documentTypes.FirstOrDefault(type =>
            type.Name.Equals(first.Extraction.DocumentType.Value, StringComparison.OrdinalIgnoreCase));
        if (type is null || !type.Fields.Any(field =>
                field.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase)))
        {
            return null;
        }

        // Sorting by page number makes index 0 the page that must carry the continuation footer,
        // whatever order the caller passed.
        var orderedPages = pages.OrderBy(page => page.Number).ToList();
        var firstWindow = FindAmountAnchoredTwoPageGapWindow(orderedPages[0], isFirstPage: true);
        var second = FindAmountAnchoredTwoPageGapWindow(orderedPages[1], isFirstPage: false);
        if (firstWindow is null
            || second is null
            || firstWindow.Window.BodyRows.Count < 3
            || second.Window.BodyRows.Count < 3)
        {
            return null;
        }
        var windows = new[] { firstWindow.Window, second.Window };
        var physicalAmounts = firstWindow.Amounts
            .Concat(second.Amounts)
            .Select(cell => cell.Number)
            .ToList();
        // The printed amounts must all parse and outnumber the model rows by exactly one; for
        // example, 12 printed cells for 11 model rows.
        if (physicalAmounts.Any(value => value is null)
            || physicalAmounts.Count != semanticRows.Count + 1
            || physicalAmounts.Count > 96)
        {
            return null;
        }

        // Printed checkout pages often bracket the whole item table with one
        // parenthesized Sub Total. The marker proves amount cells end, but only
        // the exact physical-minus-model difference may change meaning.
        if (!TryReadUniquePostTableSubtotal(second.Window, out var postTableSubtotal)
            || !TrySumDirectPrintedAmounts(firstWindow.Amounts.Concat(second.Amounts).ToList(), out var physicalTotal)
            || physicalTotal != postTableSubtotal)
        {
            return null;
        }

        var semanticAmounts = semanticRows.Select(row => row.Amount!.Value).ToList();
        // Candidate gaps run from 1 to the first page's body row count minus 2, so the lost row
        // must lie strictly inside the first page's body. For a given gap, model row i compares
        // with printed row i before the gap and with printed row i+1 from the gap onward. For
        // example, printed 5, 7, 9, 11 and model 5, 9, 11 with three first-page rows test only gap
        // 1, which matches, so the lost amount is 7.
        var gaps = Enumerable.Range(1, firstWindow.Window.BodyRows.Count - 2)
            .Where(gap => Enumerable.Range(0, semanticAmounts.Count)
                .All(index =>
                {
                    var physicalIndex = index < gap ? index : index + 1;
                    return semanticAmounts[index] == physicalAmounts[physicalIndex].GetValueOrDefault()
                        && physicalAmounts[physicalIndex] is not null;
                }))
            .ToList();
        // No matching gap, or several matches (as with repeated equal amounts), leaves the
        // position ambiguous, so no plan is made.
        if (gaps.Count != 1)
        {
            return null;
        }
        var missingIndex = gaps[0];
        var missingAmount = physicalAmounts[missingIndex]!.Value;
        // The lost amount must not equal any model amount, so the unmatched printed row cannot be
        // confused with one the model already read.
        if (semanticAmounts.Contains(missingAmount))
        {
            return null;
        }

        // Each printed row maps to its model row index, with null at the gap; the example above
        // yields 0, null, 1, 2.
        var mapping = Enumerable.Range(0, physicalAmounts.Count)
            .Select(index => index == missingIndex ? (int?)null
                : index < missingIndex ? index : index - 1)
            .ToList();
        // The gap gets a placeholder row that is all nulls with a 0 amount, while every other
        // printed position keeps its model row.
        var reviewedRows = mapping.Select(index => index is null
            ? new SemanticLineItem(null, null, null, null, 0d, null, null)
            : semanticRows[index.Value])
            .ToList();
        return new FocusedTwoPageOneGapLineItemPlan(
            windows, reviewedRows, mapping, missingIndex);
    }

    private static AmountAnchoredFocusedPage? FindAmountAnchoredTwoPageGapWindow(
        PageResult page,
        bool isFirstPage)
    {
        // Only upright pages with an existing preview image file are considered.
        if (page.OrientationDegrees != 0
            || string.IsNullOrWhiteSpace(page.PreviewPath)
            || !File.Exists(page.PreviewPath))
        {
            return null;
        }
        var positioned = PositionOcrLines(page.Lines, null);
        if (positioned.Count == 0)
        {
            return null;
        }
        // The OCR lines are grouped into printed row bands, and exactly one band may look like the
        // line-item header.
        var bands = BandIntoPrintedRows(positioned);
        var headers = bands
            .Select((row, index) => (Row: row, Index: index, Header: FindFocusedLineItemHeader(row)))
            .Where(entry => entry.Header is not null)
            .ToList();
        if (headers.Count != 1)
        {
            return null;
        }
        var (headerRow, headerIndex, header) = headers[0];
        int footerIndex;
        if (isFirstPage)
        {
            // On the first page, exactly one band below the header must reduce to the key
            // "continuedonnextpage". No band after it may look like a header or a table body, so
            // the table cannot resume below the footer.
            var footers = bands
                .Select((row, index) => (Row: row, Index: index))
                .Where(entry => entry.Index > headerIndex
                    && ExactFooterProofKey(string.Join(' ',
                        entry.Row.Select(line => line.Text))) is "continuedonnextpage")
                .ToList();
            if (footers.Count != 1)
            {
                return null;
            }
            footerIndex = footers[0].Index;
            var after = bands.Skip(footerIndex + 1);
            if (after.Any(row => FindFocusedLineItemHeader(row) is not null
                || LooksLikePrintedTableBody(row, header)))
            {
                return null;
            }
        }
        else
        {
            // On the second page, exactly one fragment above the header must reduce to the key
            // "pocontd". Exactly one band below the header must read as the post-table subtotal,
            // and that band serves as the footer.
            var footerFragments = bands
                .Take(headerIndex)
                .SelectMany(row => row)
                .Where(fragment => ExactFooterProofKey(fragment.Text) is "pocontd")
                .ToList();
            if (footerFragments.Count != 1)
            {
                return null;
            }
            var continuations = bands
                .Select((row, index) => (Row: row, Index: index))
                .Where(entry => entry.Index > headerIndex
                    && TryReadExactPostTableSubtotalBand(entry.Row, header, out _))
                .ToList();
            if (continuations.Count != 1)
            {
                return null;
            }
            footerIndex = continuations[0].Index;
        }
        // At least one band must lie between the header and the footer.
        if (footerIndex <= headerIndex + 1)
        {
            return null;
        }

        var rows = new List<(int Index, IReadOnlyList<PositionedOcrLine> Row, DirectPrintedCell Amount)>();
        // Bands without an amount cell are skipped, unless they look like table body; a body row
        // with no amount rejects the whole page.
        for (var index = headerIndex + 1; index < footerIndex; index++)
        {
            var row = bands[index];
            var amount = DirectNumberCell(row, page.Lines, header, FocusedColumn.Amount);
            if (amount is null)
            {
                if (LooksLikePrintedTableBody(row, header))
                {
                    return null;
                }
                continue;
            }
            rows.Add((index, row, amount));
        }
        // At least three amount rows are needed, and the last one must sit directly above the
        // footer.
        if (rows.Count < 3 || rows[^1].Index + 1 != footerIndex)
        {
            return null;
        }

        var body = rows.Select(entry => entry.Row).ToList();
        var topRows = headerRow.Concat(body.SelectMany(row => row)).ToList();
        var bottomRows = body.SelectMany(row => row).ToList();
        // When the page has no pixel size, the width and height fall back to the OCR extents plus
        // one.
        var width = page.PixelWidth > 0
            ? page.PixelWidth
            : positioned.Max(line => line.Left + line.Width) + 1;
        var height = page.PixelHeight > 0
            ? page.PixelHeight
            : positioned.Max(line => (int)Math.Ceiling(line.CenterY + line.Height / 2d)) + 1;
        // The top region spans the header and body rows with padding 18, and the bottom region
        // spans only the body with padding 6.
        var window = new FocusedLineItemWindow(
            page,
            BoundingRegion(topRows, width, height, 18),
            BoundingRegion(bottomRows, width, height, 6),
            header,
            body,
            null,
            true);

        // The second camera page must disclose the subtotal before its table
        // footer; that same relationship is what makes a one-row OCR loss into
        // a deterministic missing line rather than a guessed continuation.
        if (!isFirstPage && !TryReadUniquePostTableSubtotal(window, out _))
        {
            return null;
        }
        return new AmountAnchoredFocusedPage(
            window,
            rows.Select(entry => entry.Amount).ToList());
    }

    private static bool TrySumDirectPrintedAmounts(
        IReadOnlyList<DirectPrintedCell> amounts,
        out decimal sum)
    {
        // An empty list returns true with a sum of 0. A cell with no number returns false, and a
        // decimal overflow returns false and resets the sum to 0.
        sum = 0;
        try
        {
            foreach (var amount in amounts)
            {
                if (amount.Number is not { } value)
                {
                    return false;
                }
                sum += value;
            }
            return true;
        }
        catch (OverflowException)
        {
            sum = 0;
            return false;
        }
    }

    internal static FocusedContinuationLineItemPlan? SelectFocusedContinuationLineItemRetryPlan(
        IReadOnlyList<PageResult> pages,
        IReadOnlyList<DocumentTypeSchema> documentTypes,
        SemanticExtractionResult first)
    {
        // These are the same gates as the one-gap planner, except that any count from 1 to 95 rows
        // is allowed and rows need no description or amount.
        if (pages.Count != 2
            || pages.Select(page => page.Number).Distinct().Count() != pages.Count
            || first.LineItemRecovery is not null
            || first.LineItemReadIssue is not null
            || first.Extraction.LineItems.Count is >= 96 or 0)
        {
            return null;
        }

        var type = documentTypes.FirstOrDefault(type =>
            type.Name.Equals(first.Extraction.DocumentType.Value, StringComparison.OrdinalIgnoreCase));
        if (type is null || !type.Fields.Any(field =>
                field.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase)))
        {
            return null;
        }

        var orderedPages = pages.OrderBy(page => page.Number).ToList();
        // With two pages, Skip(1) leaves only the higher-numbered page, which must carry a
        // continuation marker.
        var continuationPages = orderedPages.Skip(1)
            .Where(CarriesTableContinuationMarker)
            .ToList();
        if (continuationPages.Count != 1
            || continuationPages[0].Number != orderedPages[^1].Number)
        {
            return null;
        }

        // The continuation page and the model rows are handed on, and the plan is built from that
        // result.
        return FindFocusedContinuationLineItemPlan(
            continuationPages[0], first.Extraction.LineItems);
    }
}
