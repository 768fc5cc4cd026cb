/*
 * Builds and reads a focused re-read plan for a one-page document whose numeric table map lines up
 * with the model's line items, but whose printed header has no quantity label.
 * SelectNumericMapFocusedPlan checks the page, the map's grid and the OCR bands against the model
 * rows. If every check passes, it returns a plan whose focused window holds the printed detail
 * bands as body rows. ReadNumericMapFocusedCandidate takes a focused OCR candidate page, finds its
 * single ordered header band, sorts fragments into the plan's body rows by height and reads each
 * row's numbers from the header's column centers. MergeNumericMapFocusedIdentity folds a group of
 * such candidates into one, cell by cell. Each failed check returns null instead of a partial
 * result.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.InteropServices;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline : IDisposable
{
    /// <summary>
    /// Returns a plan only when every gate below holds, and null at the first one that fails. The
    /// checks run in order: page shape, grid alignment, column geometry, footer-anchored detail
    /// bands, description match, numeric agreement, then the partial header band.
    /// </summary>
    static NumericMapFocusedPlan? SelectNumericMapFocusedPlan(
        LayoutNumericTableMapper.NumericMap map,
        IReadOnlyList<PageResult> pages,
        IReadOnlyList<SemanticLineItem> modelRows,
        bool descriptionsOnlyBootstrap = false)
    {
        // At least three model rows are needed, and the bootstrap branch below needs three as
        // well: two fully shared rows plus one with a shared null quantity.
        if (pages.Count != 1 || modelRows.Count < 3) return null;
        var page = pages[0];
        // A rotated page, a missing preview image or a page that already yields focused windows
        // leaves this path to other readers.
        if (page.OrientationDegrees != 0 ||
            string.IsNullOrWhiteSpace(page.PreviewPath) ||
            !File.Exists(page.PreviewPath) ||
            FindFocusedLineItemWindows(page).Count > 0)
        {
            return null;
        }
        var grid = LayoutNumericTableMapper.ReadGrid(map, page);
        var printedRows = grid is null ? null :
            LayoutNumericTableMapper.TryAlignPrintedRows(map, grid, modelRows);
        // Fewer than four grid columns is rejected before any index is derived from the right
        // edge.
        if (grid is null || printedRows is null || grid.Columns.Count < 4) return null;
        // Indexes count from the right edge. For example, with 6 columns and QuantityFromRight 3
        // the quantity column is index 3. Out-of-range or coinciding indexes return null just
        // below.
        var quantityIndex = grid.Columns.Count - map.QuantityFromRight;
        var unitPriceIndex = grid.Columns.Count - map.UnitPriceFromRight;
        var amountIndex = grid.Columns.Count - map.AmountFromRight;
        if (quantityIndex < 0 || unitPriceIndex < 0 || amountIndex < 0 ||
            quantityIndex >= grid.Columns.Count || unitPriceIndex >= grid.Columns.Count ||
            amountIndex >= grid.Columns.Count || quantityIndex == unitPriceIndex ||
            quantityIndex == amountIndex || unitPriceIndex == amountIndex)
        {
            return null;
        }
        var quantityColumn = grid.Columns[quantityIndex];
        var unitPriceColumn = grid.Columns[unitPriceIndex];
        var amountColumn = grid.Columns[amountIndex];
        var header = new PrintedLineItemHeader(
            ColumnCenter(quantityColumn),
            ColumnCenter(unitPriceColumn),
            ColumnCenter(amountColumn));
        // Centers must rise by more than 20 from quantity to unit price to amount. For example, a
        // quantity center of 400 with a unit price center of 415 is rejected.
        if (header.Quantity + 20 >= header.UnitPrice || header.UnitPrice + 20 >= header.Amount) return null;
        var positionedLines = PositionOcrLines(page.Lines);
        if (positionedLines.Count == 0) return null;
        var bandedRows = BandIntoPrintedRows(positionedLines);
        // A footer band is one holding exactly one fragment whose normalized text equals the map's
        // footer anchor. Exactly one such band must exist on the page.
        var footerRows = bandedRows.Select((band, index) => (Band: band, Index: index))
            .Where(entry => entry.Band.Count(fragment =>
                LayoutNumericTableMapper.NormalizeForMatching(fragment.Text).Equals(map.FooterAnchor, StringComparison.Ordinal)) == 1)
            .ToList();
        if (footerRows.Count != 1) return null;
        // The detail rows are taken as the bands just above the footer, one per model row. With
        // the footer at band 10 and 4 model rows, bands 6 to 9 are details. The index must be at
        // least 1 so that band 5 is left to serve as the header checked further down.
        var firstDetailRowIndex = footerRows[0].Index - modelRows.Count;
        if (firstDetailRowIndex < 1) return null;
        var detailBands = bandedRows.Skip(firstDetailRowIndex).Take(modelRows.Count).ToList();
        if (detailBands.Count != modelRows.Count) return null;
        var printedCandidates = new List<PrintedLineItemCandidate>(detailBands.Count);
        for (var index = 0; index < detailBands.Count; index++)
        {
            // Each band must parse against the printed header, and its normalized description must
            // equal the aligned grid row's description at the same position.
            var candidate = ReadPrintedLineItem(detailBands[index], header);
            if (candidate is null ||
                !LayoutNumericTableMapper.NormalizeForMatching(candidate.Description)
                    .Equals(printedRows[index].Description, StringComparison.Ordinal))
            {
                return null;
            }
            printedCandidates.Add(candidate);
        }
        var pairs = modelRows.Zip(printedCandidates).ToList();
        // In bootstrap mode every pair must agree on all three values. At least two rows must be
        // complete and satisfy quantity times unit price equals amount, and at least one row must
        // have a null quantity on both sides with matching unit price and amount.
        if (descriptionsOnlyBootstrap)
        {
            var sharedNullCount = pairs.Count(pair =>
                pair.First.Quantity is not null &&
                pair.Second.Quantity is not null &&
                pair.Second.UnitPrice is not null && pair.Second.Amount is not null &&
                pair.First.Quantity == pair.Second.Quantity &&
                pair.First.UnitPrice == pair.Second.UnitPrice &&
                pair.First.Amount == pair.Second.Amount &&
                pair.Second.Quantity * pair.Second.UnitPrice == pair.Second.Amount);
            var sharedUnitNullCount = pairs.Count(pair =>
                pair.First.Quantity is null &&
                pair.Second.Quantity is null &&
                pair.First.UnitPrice is not null &&
                pair.Second.UnitPrice is not null &&
                pair.First.UnitPrice == pair.Second.UnitPrice &&
                pair.First.Amount is not null && pair.Second.Amount is not null &&
                pair.First.Amount == pair.Second.Amount);
            if (!pairs.All(pair => pair.First.Quantity == pair.Second.Quantity &&
                    pair.First.UnitPrice == pair.Second.UnitPrice &&
                    pair.First.Amount == pair.Second.Amount) ||
                sharedNullCount < 2 || sharedUnitNullCount < 1)
            {
                return null;
            }
        }
        else
        {
            // Outside bootstrap, the plan needs at least one duplicated semantic value filling a
            // geometry hole, or else exactly one shared null-quantity hole.
            var duplicatedSemanticValueCount = pairs.Count(pair => DuplicatedSemanticValueFillsGeometryHole(pair.First, pair.Second));
            var sharedNullGeometryCount = pairs.Count(pair => SharedNullQuantityGeometryHole(pair.First, pair.Second));
            if (duplicatedSemanticValueCount == 0 && sharedNullGeometryCount != 1) return null;
        }
        // The band directly above the first detail row must look like a header that labels unit
        // price and amount or credit, but not quantity.
        var quantityHeaderLines = bandedRows[firstDetailRowIndex - 1];
        if (!IsExpectedPartialNumericHeader(
            quantityHeaderLines, quantityColumn, unitPriceColumn, amountColumn))
        {
            return null;
        }
        var detailRows = detailBands;
        // When the page reports no pixel size, it falls back to the farthest OCR right or bottom
        // edge plus one.
        var pageWidth = page.PixelWidth > 0
            ? page.PixelWidth
            : positionedLines.Max(line => line.Left + line.Width) + 1;
        var pageHeight = page.PixelHeight > 0
            ? page.PixelHeight
            : positionedLines.Max(line => (int)Math.Ceiling(line.CenterY + line.Height / 2d)) + 1;
        // The header text takes in the detail rows too, so the header region runs from the header
        // band down through the body. The header region is padded by 12 and the body region by 6.
        var headerText = quantityHeaderLines.Concat(detailRows.SelectMany(row => row)).ToList();
        var preservedBodyText = detailRows.SelectMany(row => row).ToList();
        var headerRegion = BoundingRegion(headerText, pageWidth, pageHeight, 12);
        var bodyRegion = BoundingRegion(preservedBodyText, pageWidth, pageHeight, 6);
        // The gap between quantity and unit price sets the synthetic spacing, with a floor of 24.
        // For example, quantity 400 and unit price 500 give a gap of 100, so the description slot
        // sits at 300 and the item slot at 250.
        var missingDividerX = header.UnitPrice - header.Quantity;
        var missingQuantity = header.Quantity - Math.Max(24, missingDividerX);
        var missingUnit = missingQuantity - Math.Max(24, missingDividerX / 2);
        // The synthetic columns stand in the item and description slots of the focused header;
        // the printed quantity, unit price and amount columns keep their own slots.
        var focusedHeader = new FocusedLineItemHeader(
            missingUnit,
            missingQuantity,
            header.Quantity,
            header.UnitPrice,
            header.Amount);
        var window = new FocusedLineItemWindow(
            page,
            headerRegion,
            bodyRegion,
            focusedHeader,
            detailRows,
            null,
            false);
        return new NumericMapFocusedPlan(
            window,
            header,
            printedRows,
            quantityHeaderLines,
            quantityColumn,
            unitPriceColumn,
            amountColumn);
    }

    /// <summary>
    /// The header is accepted when no quantity label is found and a unit price label is found.
    /// Exactly one of an amount or a credit label must be present. The unit price and total centers
    /// must fall inside their grid columns, and no fragment inside the quantity column may parse as
    /// an amount.
    /// </summary>
    static bool IsExpectedPartialNumericHeader(
        IReadOnlyList<PositionedOcrLine> row,
        TableColumn quantity,
        TableColumn unitPrice,
        TableColumn amount)
    {
        var lines = row.OrderBy(line => line.Left).ToList();
        var quantityCenter = HeaderCenter(lines, ["qty", "qry", "quantity"]);
        var unitPriceCenter = HeaderCenter(lines, ["unitprice", "unittprice", "unitpr", "unitcost", "priceeach", "rate"]);
        var amountCenter = HeaderCenter(lines, ["amount", "amoun", "extended", "extendedamount", "extamount", "lineamount", "extendedprice", "extprice"]);
        var creditCenter = HeaderCenter(lines, ["credit"]);
        var totalCenter = amountCenter ?? creditCenter;
        return quantityCenter is null && unitPriceCenter is { } unitCenter &&
            (amountCenter is null) != (creditCenter is null) &&
            totalCenter is { } totalColumnCenter &&
            CenterBelongsToColumn(unitCenter, unitPrice) &&
            CenterBelongsToColumn(totalColumnCenter, amount) &&
            row.All(fragment => !CenterBelongsToColumn(fragment.CenterX, quantity) ||
                LayoutTableMapper.AsAmount(fragment.Text) is null);
    }

    /// <summary>
    /// Reads one focused OCR candidate against a plan. The candidate is rejected unless its page
    /// has exactly one usable header band, at least three distinct header lines, and three numbers
    /// in every body row.
    /// </summary>
    static NumericMapFocusedCandidate? ReadNumericMapFocusedCandidate(
        NumericMapFocusedPlan plan, FocusedOcrCandidate candidate)
    {
        var fragments = PositionOcrLines(candidate.Page.Lines);
        if (fragments.Count == 0) return null;
        var headerRows = BandIntoPrintedRows(fragments)
            .Select(band => (Band: band,
                Header: FindPrintedLineItemHeader(band)))
            .Where(entry => entry.Header is not null && IsUsableNumericMapHeader(entry.Header))
            .ToList();
        if (headerRows.Count != 1) return null;
        var (headerBand, printedHeader) = headerRows[0];
        // Fragments starting with "$" are left out of the header evidence. Duplicate combined
        // lines are removed before the three-line minimum is checked.
        var headerLines = headerBand
            .Where(fragment => !fragment.Text.Trim().StartsWith("$", StringComparison.Ordinal))
            .Select(fragment => CombineEvidenceLine(fragment.Text, [fragment], candidate.Page.Lines))
            .Distinct()
            .ToList();
        if (headerLines.Count < 3) return null;
        // Each plan body row is represented by the mean CenterY of its fragments, and the
        // candidate's fragments are sorted against these centers.
        var bodyCenters = plan.Window.BodyRows.Select(row => row.Average(fragment => fragment.CenterY)).ToList();
        var preservedRows = bodyCenters.Select(_ => new List<PositionedOcrLine>()).ToList();
        foreach (var line in fragments)
        {
            // Each fragment goes to the nearest row center. On equal distance the lower index
            // wins, because OrderBy is stable.
            var nearestRowIndex = bodyCenters
                .Select((center, index) => (Index: index, Distance: Math.Abs(line.CenterY - center)))
                .OrderBy(entry => entry.Distance)
                .First().Index;
            // A row spans from the midpoint with its upper neighbor to the midpoint with its lower
            // neighbor. The first and last rows are capped by the body region. For example,
            // centers 100, 130 and 160 with the region at Y 90 and height 80 give spans [90,115),
            // [115,145) and [145,170), so a fragment at 175 is dropped.
            var rowTop = nearestRowIndex == 0
                ? plan.Window.BodyRegion.Y
                : (bodyCenters[nearestRowIndex - 1] + bodyCenters[nearestRowIndex]) / 2;
            var rowBottom = nearestRowIndex == bodyCenters.Count - 1
                ? plan.Window.BodyRegion.Y + plan.Window.BodyRegion.Height
                : (bodyCenters[nearestRowIndex] + bodyCenters[nearestRowIndex + 1]) / 2;
            if (line.CenterY >= rowTop && line.CenterY < rowBottom)
                preservedRows[nearestRowIndex].Add(line);
        }
        // As in the plan, synthetic item and description columns lie left of the printed
        // quantity, here spaced by the quantity to unit price gap and 1.5 times it.
        var numericHeader = new FocusedLineItemHeader(
            printedHeader!.Quantity - (printedHeader.UnitPrice - printedHeader.Quantity) * 1.5,
            printedHeader.Quantity - (printedHeader.UnitPrice - printedHeader.Quantity),
            printedHeader.Quantity,
            printedHeader.UnitPrice,
            printedHeader.Amount);
        // Rows are read by column position alone. The candidate fails if any row lacks a quantity,
        // unit price or amount.
        var rows = preservedRows.Select(row => ReadHeaderlessFocusedRow(row, candidate.Page.Lines, numericHeader)).ToList();
        if (!rows.All(IsUsableNumericMapFocusedRow)) return null;
        return new NumericMapFocusedCandidate(candidate, headerLines, rows);
    }

    /// <summary>A header the numeric map can place its columns by: quantity, unit price and amount from left to right.</summary>
    static bool IsUsableNumericMapHeader(PrintedLineItemHeader header) =>
        header.Quantity < header.UnitPrice && header.UnitPrice < header.Amount;

    /// <summary>One focused row read by the header's column positions alone, with no printed header row of its own.</summary>
    static FocusedPrintedRow ReadHeaderlessFocusedRow(
        IReadOnlyList<PositionedOcrLine> row, IReadOnlyList<OcrLine> source, FocusedLineItemHeader header) =>
        new(DirectTextCell(row, source, header, FocusedColumn.Item),
            DirectTextCell(row, source, header, FocusedColumn.Description),
            DirectNumberCell(row, source, header, FocusedColumn.Quantity),
            DirectNumberCell(row, source, header, FocusedColumn.UnitPrice),
            DirectNumberCell(row, source, header, FocusedColumn.Amount)!);

    /// <summary>A focused row the numeric map can use: it gives all three numbers.</summary>
    static bool IsUsableNumericMapFocusedRow(FocusedPrintedRow row) =>
        row.Quantity?.Number is not null && row.UnitPrice?.Number is not null && row.Amount?.Number is not null;

    /// <summary>
    /// Merges a group of candidates into one, and fails when the group is empty, when row counts
    /// differ, or when any numeric cell cannot be merged.
    /// </summary>
    static NumericMapFocusedCandidate? MergeNumericMapFocusedIdentity(
        IGrouping<string, NumericMapFocusedCandidate> group)
    {
        var candidates = group.ToList();
        if (candidates.Count == 0) return null;
        var rowCount = candidates[0].Rows.Count;
        if (candidates.Any(candidate => candidate.Rows.Count != rowCount)) return null;
        var mergedRows = new List<FocusedPrintedRow>(rowCount);
        for (var rowIndex = 0; rowIndex < rowCount; rowIndex++)
        {
            var quantity = MergeNumericMapFocusedCell(candidates, rowIndex, row => row.Quantity);
            var unitPrice = MergeNumericMapFocusedCell(candidates, rowIndex, row => row.UnitPrice);
            var amount = MergeNumericMapFocusedCell(candidates, rowIndex, row => row.Amount);
            if (quantity is null || unitPrice is null || amount is null) return null;
            // Item and description cells are dropped from merged rows, so only the three numbers
            // carry over.
            mergedRows.Add(new FocusedPrintedRow(null, null, quantity, unitPrice, amount));
        }
        // The kept candidate is the one whose weakest header line has the highest confidence, with
        // ties going to the earliest in the group. Its rows are then replaced by the merged ones.
        return candidates.OrderByDescending(candidate => candidate.HeaderLines.Min(line => line.Confidence))
            .First() with { Rows = mergedRows };
    }
}
