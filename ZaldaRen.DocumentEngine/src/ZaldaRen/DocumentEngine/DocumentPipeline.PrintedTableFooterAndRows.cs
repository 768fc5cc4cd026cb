/*
 * Locates a printed line-item table on an OCR page and reads its rows column by column. Header
 * detection fixes five horizontal column positions (item, description, quantity, unit price,
 * amount), and every later test measures fragment positions against them, mostly against a numeric
 * floor placed half the quantity-to-unit-price gap left of the quantity column. Footer tests tell
 * body rows from summary rows, and the prelude proof checks that a footer amount plus the
 * following tax, shipping or handling bands adds up exactly to a total band. Row builders assign
 * lines from the supplied OCR result (closer) to the window's body rows by nearest median centre,
 * then read each cell. The separator-repair builder runs only on pages written with comma
 * thousands and dot decimals.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ZaldaRen.CloudSemanticProtocol;
using ZaldaRen.SemanticReader;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline : IDisposable
{
    /// <summary>
    /// Builds a header only when item, description and the printed numeric headers all exist and
    /// sit strictly left to right with gaps over 20 units; for example item 40, description 55
    /// fails because 40 + 20 &gt;= 55. Any missing or out-of-order column returns null.
    /// </summary>
    private static FocusedLineItemHeader FindFocusedLineItemHeader(
        IReadOnlyList<PositionedOcrLine> row)
    {
        // HeaderCenter receives the fragments sorted by Left, while FindPrintedLineItemHeader
        // receives the row as given.
        var lines = row.OrderBy(line => line.Left).ToList();
        var item = HeaderCenter(lines, "item", "itemno", "code", "sku", "partno");
        var description = HeaderCenter(
            lines,
            "description",
            "details",
            "descriptionofgoodsservice",
            "descriptionofgoodsservices",
            "descriptionofgoods");
        var printedHeader = FindPrintedLineItemHeader(row);
        if (!item.HasValue || !description.HasValue || printedHeader is null
            || item.Value + 20 >= description.Value
            || description.Value + 20 >= printedHeader.Quantity)
        {
            return null;
        }

        return new FocusedLineItemHeader(
            item.Value, description.Value,
            printedHeader.Quantity, printedHeader.UnitPrice, printedHeader.Amount);
    }

    /// <summary>
    /// Matches by substring on the collapsed text of the whole row, so a marker found anywhere in
    /// the row, inside a longer word or split across fragments, flags it as a footer.
    /// </summary>
    private static bool IsPrintedTableFooter(IReadOnlyList<PositionedOcrLine> row)
    {
        var collapsed = CollapseForAgreement(
            string.Join(' ', row.Select(line => line.Text)));
        var markers = new[]
        {
            "subtotal", "totaldue", "invoicetotal", "grandtotal", "freight",
            "shipping", "handling", "tax", "balance", "remitto", "questions"
        };
        return markers.Any(marker => collapsed.Contains(marker, StringComparison.Ordinal));
    }

    /// <summary>
    /// A footer is proved only when the row is not body-like, some fragment at or right of the
    /// numeric floor is an exact footer label, and nothing left of the floor carries text except
    /// keys starting with remitto or questions. When allowExactTermsConditionsMetadata is set, a
    /// key of exactly termsconditions is also tolerated there.
    /// </summary>
    private static bool IsProvedFocusedTableFooter(IReadOnlyList<PositionedOcrLine> row,
        FocusedLineItemHeader header, bool allowExactTermsConditionsMetadata = false)
    {
        if (LooksLikePrintedTableBody(row, header))
        {
            return false;
        }

        // With Quantity 500 and UnitPrice 600, the floor is 500 - 100 / 2 = 450.
        var numericFloor = header.Quantity - (header.UnitPrice - header.Quantity) / 2d;
        bool IsExactFooterLabelFragment(PositionedOcrLine fragment)
        {
            return fragment.Left >= numericFloor && ExactFooterProofKey(fragment.Text) is
                "subtotal" or "totaldue" or "shipping" or "handling" or "invoicetotal"
                or "grandtotal" or "freight" or "balance" or "tax";
        }

        if (!row.Any(IsExactFooterLabelFragment))
        {
            return false;
        }

        var prefixKeys = row
            .Where(fragment => fragment.Left < numericFloor)
            .Select(fragment => CollapseForAgreement(fragment.Text))
            .ToList();
        return !prefixKeys.Any(key => key.Length > 0 && !key.StartsWith("remitto",
            StringComparison.Ordinal) && !key.StartsWith("questions",
                StringComparison.Ordinal)
            && (!allowExactTermsConditionsMetadata || key != "termsconditions"));
    }

    /// <summary>
    /// Proves that the band at footerIndex begins a summary ledger: it must hold exactly one
    /// parsable amount right of the unit/amount midpoint, and the following bands must add up to a
    /// matching total.
    /// </summary>
    private static bool IsProvedFocusedTableFooterPrelude(
        IReadOnlyList<List<PositionedOcrLine>> bands, int footerIndex,
        FocusedLineItemHeader header)
    {
        var row = bands[footerIndex];
        var unitAmountBoundary = (header.UnitPrice + header.Amount) / 2d;
        var amountCells = row.Where(line => line.Left >= unitAmountBoundary).ToList();
        if (amountCells.Count != 1)
        {
            return false;
        }

        var amountCell = amountCells[0];
        // The single amount cell must parse as an amount; if AsAmount returns null here, the
        // prelude is not proved.
        var parsedAmount = LayoutTableMapper.AsAmount(amountCell.Text);
        if (parsedAmount is null)
        {
            return false;
        }

        var amountValue = parsedAmount.Value;
        // Exactly two fragments may reach the unit price column: one starting left of it and one
        // starting at or right of it that is at least max(80, twice the amount cell's height)
        // tall. No fragment other than the amount cell may be centred at or right of the midpoint.
        var qualifyingBands = row.Where(line => line.Left + line.Width >= header.UnitPrice)
            .ToList();
        var labelBands = qualifyingBands
            .Where(line => line.Left < header.UnitPrice).ToList();
        var ruleBands = qualifyingBands.Where(line => line.Left >= header.UnitPrice).ToList();
        if (qualifyingBands.Count != 2 || labelBands.Count != 1 || ruleBands.Count != 1
            || ruleBands[0].Height < Math.Max(80d, amountCell.Height * 2d)
            || row.Any(line => line.CenterX >= unitAmountBoundary && line != amountCell))
        {
            return false;
        }

        var ledgerTotal = amountValue;
        var additiveCount = 0;
        // Scans at most the five bands after the footer, stopping at the last band of the list.
        for (int index = footerIndex + 1, last = Math.Min(bands.Count - 1, footerIndex + 5);
             index <= last; index++)
        {
            if (!TryReadFocusedFooterLedgerBand(bands[index], header,
                    out var amount, out var isTotal))
            {
                return false;
            }

            if (isTotal)
            {
                // The total must follow at least one additive band and equal the running sum
                // exactly; e.g. 100.00 + 8.00 tax + 12.00 shipping proves only against a total of
                // 120.00. The remaining bands in the window must then carry no ledger marker.
                var proofEnds = additiveCount > 0 && ledgerTotal == amount;
                return proofEnds
                    && Enumerable.Range(index + 1, last - index)
                        .All(remaining => !HasFocusedFooterLedgerMarker(
                            bands[remaining], header));
            }

            // Decimal addition throws OverflowException instead of wrapping, so an oversized
            // ledger fails the proof rather than throwing.
            try
            {
                ledgerTotal += amount;
            }
            catch (OverflowException)
            {
                return false;
            }

            additiveCount++;
        }

        // Reached when the window ends without a total band, or when the list holds no band after
        // the footer.
        return false;
    }

    /// <summary>
    /// Looks only at fragments at or right of the numeric floor; keys such as tax, tax1 or tax2
    /// count, along with the fixed total and charge labels.
    /// </summary>
    private static bool HasFocusedFooterLedgerMarker(IReadOnlyList<PositionedOcrLine> row,
        FocusedLineItemHeader header)
    {
        var numericFloor = header.Quantity - (header.UnitPrice - header.Quantity) / 2d;
        bool IsFooterLedgerMarker(PositionedOcrLine fragment)
        {
            if (fragment.Left < numericFloor)
            {
                return false;
            }

            var key = CollapseForAgreement(fragment.Text);
            return key is "freight" or "balance" or "shipping" or "handling"
                or "totaldue" or "invoicetotal" or "grandtotal"
                || Regex.IsMatch(key, @"^tax\d*$", RegexOptions.CultureInvariant);
        }

        return row.Any(IsFooterLedgerMarker);
    }

    /// <summary>
    /// Reads one ledger band: exactly one parsable cell in the amount column, and labels only from
    /// the eight known keys left of the numeric floor. The band is a total when it has one total
    /// label and no charge label, and additive when it has one charge label and no total label. A
    /// band with no label, or with both kinds, fails.
    /// </summary>
    private static bool TryReadFocusedFooterLedgerBand(IReadOnlyList<PositionedOcrLine> row,
        FocusedLineItemHeader header, out decimal amount, out bool isTotal)
    {
        amount = default;
        isTotal = false;
        var amountCells = row
            .Where(line => StartsInFocusedAmountColumn(line, header)).ToList();
        if (amountCells.Count != 1)
        {
            return false;
        }

        var parsedAmount = LayoutTableMapper.AsAmount(amountCells[0].Text);
        if (parsedAmount is null)
        {
            return false;
        }

        // amount keeps the parsed value even when the label checks below then return false.
        amount = parsedAmount.Value;
        var numericFloor = header.Quantity - (header.UnitPrice - header.Quantity) / 2d;
        var labels = row.Where(fragment => fragment.Left < numericFloor)
            .Select(fragment => (Fragment: fragment, Key: CollapseForAgreement(fragment.Text)))
            .Where(item => item.Key.Length > 0).ToList();
        var additive = labels.Where(item => item.Key is "tax" or "shipping" or "handling").ToList();
        var totals = labels.Where(item => item.Key is "freight" or "balance" or "totaldue"
            or "invoicetotal" or "grandtotal").ToList();
        if (!labels.All(item => item.Key is "tax" or "shipping" or "handling" or "freight"
            or "balance" or "totaldue" or "invoicetotal" or "grandtotal"))
        {
            return false;
        }

        if (totals.Count == 1 && additive.Count == 0)
        {
            isTotal = true;
            return true;
        }

        return totals.Count == 0 && additive.Count == 1;
    }

    /// <summary>
    /// A fragment counts as an amount cell when its centre lies at or past the unit/amount midpoint
    /// and its left edge is no more than a guard width before it. With UnitPrice 600 and Amount
    /// 700, the midpoint is 650 and the guard max(4, 10) = 10, so Left &gt;= 640 and CenterX &gt;=
    /// 650 are required.
    /// </summary>
    private static bool StartsInFocusedAmountColumn(PositionedOcrLine fragment,
        FocusedLineItemHeader header)
    {
        var boundary = (header.UnitPrice + header.Amount) / 2d;
        var guard = Math.Max(4d, (header.Amount - header.UnitPrice) / 10d);
        return fragment.Left >= boundary - guard && fragment.CenterX >= boundary;
    }

    /// <summary>
    /// A row reads as body when it has text between the item/description midpoint and the numeric
    /// floor, numeric-side text, and at least two numeric tokens.
    /// </summary>
    private static bool LooksLikePrintedTableBody(IReadOnlyList<PositionedOcrLine> row,
        FocusedLineItemHeader header)
    {
        var numericFloor = header.Quantity - (header.UnitPrice - header.Quantity) / 2d;
        // Tokens come from fragments centred in the numeric columns, or from wide fragments that
        // start before the description column and run past the unit price column. "1,234.50"
        // counts as one token, so a row reading "2" and "14.50" gives two.
        var numericTokenCount = Regex.Matches(string.Join(' ',
                row.Where(fragment => fragment.CenterX >= numericFloor
                    || (fragment.Left < header.Description
                        && fragment.Left + fragment.Width > header.UnitPrice))
                    .Select(fragment => fragment.Text)), @"\d[\d,]*(?:\.\d+)?",
            RegexOptions.CultureInvariant).Count;
        var hasDescriptionText = row.Any(fragment => fragment.CenterX >
                (header.Item + header.Description) / 2d
            && fragment.CenterX < numericFloor);
        var hasNumericText = row.Any(fragment => fragment.CenterX >= numericFloor)
            || row.Any(fragment => fragment.Left < header.Description
                && fragment.Left + fragment.Width > header.UnitPrice);
        return hasDescriptionText && hasNumericText && numericTokenCount >= 2;
    }

    /// <summary>
    /// Pads the union of the lines' boxes, clamps it to the page, and keeps width and height at
    /// least 1. Top and bottom come from CenterY plus or minus half the height, rounded outward.
    /// </summary>
    private static OcrBox BoundingRegion(IReadOnlyList<PositionedOcrLine> lines,
        int pageWidth, int pageHeight, int padding)
    {
        var left = Math.Max(0, lines.Min(line => line.Left) - padding);
        var top = Math.Max(0,
            (int)Math.Floor(lines.Min(line => line.CenterY - line.Height / 2d)) - padding);
        var right = Math.Min(pageWidth, lines.Max(line => line.Left + line.Width) + padding);
        var bottom = Math.Min(pageHeight,
            (int)Math.Ceiling(lines.Max(line => line.CenterY + line.Height / 2d)) + padding);
        return new OcrBox(left, top, Math.Max(1, right - left), Math.Max(1, bottom - top));
    }

    /// <summary>
    /// Returns one row per window body row, in the same order. Each cell comes first from lines
    /// regrouped from closer; if that is null and allowOriginalFallback is set, it comes from the
    /// original body row read against the page's own lines.
    /// </summary>
    internal static IReadOnlyList<FocusedPrintedRow> BuildDirectPrintedRows(
        FocusedLineItemWindow window,
        OcrPageResult closer, bool allowOriginalFallback = true)
    {
        var lines = PositionOcrLines(closer.Lines);
        // Each body row's vertical centre is the median CenterY of its lines.
        var centers = window.BodyRows.Select(row =>
                Median(row.Select(line => line.CenterY)))
            .ToList();
        var groups = centers.Select(_ => new List<PositionedOcrLine>()).ToList();
        foreach (var line in lines)
        {
            // The nearest centre wins, and OrderBy is stable, so on equal distance the lower row
            // index is chosen.
            var closest = centers.Select((center, index) => (Index: index,
                Distance: Math.Abs(center - line.CenterY))).OrderBy(item => item.Distance)
                .First();
            // The line is kept only inside its row's band: from the midpoint with the previous
            // centre to the midpoint with the next, with the body region's top and bottom closing
            // the first and last bands. With centres 100, 140 and 180, a line at 119 joins row 0
            // and one at 121 joins row 1; lines outside the body region are dropped.
            var boundaryBefore = closest.Index == 0
                ? window.BodyRegion.Y
                : (centers[closest.Index - 1] + centers[closest.Index]) / 2;
            var boundaryAfter = closest.Index == centers.Count - 1
                ? window.BodyRegion.Y + window.BodyRegion.Height
                : (centers[closest.Index] + centers[closest.Index + 1]) / 2;
            if (line.CenterY >= boundaryBefore && line.CenterY < boundaryAfter)
            {
                groups[closest.Index].Add(line);
            }
        }

        var rows = new List<FocusedPrintedRow>(centers.Count);
        for (var index = 0; index < centers.Count; index++)
        {
            var directRow = groups[index];
            var originalRow = window.BodyRows[index];
            var item = DirectTextCell(directRow, closer.Lines, window.Header,
                    FocusedColumn.Item)
                ?? (allowOriginalFallback
                    ? DirectTextCell(originalRow, window.Page.Lines, window.Header,
                        FocusedColumn.Item)
                    : null);
            var description = DirectTextCell(directRow, closer.Lines, window.Header,
                    FocusedColumn.Description)
                ?? (allowOriginalFallback
                    ? DirectTextCell(originalRow, window.Page.Lines, window.Header,
                        FocusedColumn.Description)
                    : null);
            var quantity = DirectNumberCell(directRow, closer.Lines, window.Header,
                    FocusedColumn.Quantity)
                ?? (allowOriginalFallback
                    ? DirectNumberCell(originalRow, window.Page.Lines, window.Header,
                        FocusedColumn.Quantity)
                    : null);
            var unit = DirectNumberCell(directRow, closer.Lines, window.Header,
                    FocusedColumn.UnitPrice)
                ?? (allowOriginalFallback
                    ? DirectNumberCell(originalRow, window.Page.Lines, window.Header,
                        FocusedColumn.UnitPrice)
                    : null);
            var amount = DirectNumberCell(directRow, closer.Lines, window.Header,
                    FocusedColumn.Amount)
                ?? (allowOriginalFallback
                    ? DirectNumberCell(originalRow, window.Page.Lines, window.Header,
                        FocusedColumn.Amount)
                    : null);
            rows.Add(new FocusedPrintedRow(item, description, quantity, unit, amount));
        }

        return rows;
    }

    /// <summary>
    /// Fills only quantity, unit price and amount; item and description stay null in every row.
    /// When the page does not use comma thousands with dot decimals, all-null rows matching the
    /// body row count are returned.
    /// </summary>
    private static IReadOnlyList<FocusedPrintedRow> BuildSeparatorRepairRows(
        FocusedLineItemWindow window, OcrPageResult closer)
    {
        var rows = Enumerable.Range(0, window.BodyRows.Count).Select(_ =>
                new FocusedPrintedRow(null, null, null, null, null))
            .ToList();
        if (!UsesCommaThousandsDotDecimalConvention(closer.Lines))
        {
            return rows;
        }

        var lines = PositionOcrLines(closer.Lines);
        var centers = window.BodyRows.Select(row =>
                Median(row.Select(line => line.CenterY)))
            .ToList();
        // Guards the nearest-centre search below, whose First() would throw on an empty centre
        // list.
        if (centers.Count == 0)
        {
            return rows;
        }

        var groups = centers.Select(_ => new List<PositionedOcrLine>()).ToList();
        foreach (var line in lines)
        {
            var closest = centers.Select((center, index) => (Index: index,
                Distance: Math.Abs(center - line.CenterY))).OrderBy(item => item.Distance)
                .First();
            var boundaryBefore = closest.Index == 0
                ? window.BodyRegion.Y
                : (centers[closest.Index - 1] + centers[closest.Index]) / 2;
            var boundaryAfter = closest.Index == centers.Count - 1
                ? window.BodyRegion.Y + window.BodyRegion.Height
                : (centers[closest.Index] + centers[closest.Index + 1]) / 2;
            if (line.CenterY >= boundaryBefore && line.CenterY < boundaryAfter)
            {
                groups[closest.Index].Add(line);
            }
        }

        return groups.Select(row => new FocusedPrintedRow(
                null, null,
                DirectSeparatorRepairCell(row, closer.Lines, window.Header,
                    FocusedColumn.Quantity),
                DirectSeparatorRepairCell(row, closer.Lines, window.Header,
                    FocusedColumn.UnitPrice),
                DirectSeparatorRepairCell(row, closer.Lines, window.Header,
                    FocusedColumn.Amount)))
            .ToList();
    }

    /// <summary>
    /// A token counts as comma style only with at least one thousands group, so "12.50" matches
    /// neither pattern. At least two comma-style amounts, such as "1,250.00" and "12,400.75", and
    /// no dot-style amount like "1.250,00" are required.
    /// </summary>
    private static bool UsesCommaThousandsDotDecimalConvention(
        IReadOnlyList<OcrLine> lines)
    {
        var comma = 0;
        var dot = 0;
        foreach (var line in lines)
        {
            var token = AccountingToken(line.Text);
            if (Regex.IsMatch(token, @"^\d{1,3}(?:,\d{3})+\.\d{2}$",
                    RegexOptions.CultureInvariant))
            {
                comma++;
            }

            if (Regex.IsMatch(token, @"^\d{1,3}(?:\.\d{3})+,\d{2}$",
                    RegexOptions.CultureInvariant))
            {
                dot++;
            }
        }

        return comma >= 2 && dot == 0;
    }
}
