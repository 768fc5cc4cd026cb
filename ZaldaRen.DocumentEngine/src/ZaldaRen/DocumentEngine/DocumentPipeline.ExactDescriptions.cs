/*
 * Repairs at most one extracted line-item amount by checking the displayed rows against the
 * printed page layout. The OCR lines on each page are bounded and validated, levelled into reading
 * order and grouped into physical bands, each with a document-wide order. A single whole SUBTOTAL
 * label and the amount cell right next to it fix the amount column. Each band above it with one
 * amount in that column is then bound, by position, to a displayed row. The repair is returned
 * only when exactly one row conflicts, its neighbours are balanced witnesses and the printed
 * amounts sum exactly to the printed subtotal.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldaRen.DocumentEngine;

sealed partial class DocumentPipeline
{
    /// <summary>
    /// Returns the original rows with a null index whenever any check fails; on success returns a
    /// new list with one row replaced, plus that row's index.
    /// </summary>
    internal static UniqueSubtotalAmountBandRepairResult ApplyUniqueSubtotalAmountBandRepair(
        IReadOnlyList<LineItemRow> rows,
        IReadOnlyList<PageResult> pages,
        IReadOnlySet<int>? protectedIndexes = null)
    {
        // This repair requires 4..256 displayed rows, at most 256 pages and
        // unique page numbers. The caller supplies the protected row indexes.
        if (rows.Count is < 4 or > 256 || pages.Count == 0 || pages.Count > 256 || pages.GroupBy(page => page.Number).Any(group => group.Count() != 1))
            return Unrepaired();

        // A null set means that no row is protected.
        IReadOnlySet<int> protectedIndexSet = protectedIndexes ?? new HashSet<int>();
        if (protectedIndexSet.Count != protectedIndexSet.Distinct().Count() || protectedIndexSet.Any(index => index < 0 || index >= rows.Count))
            return Unrepaired();

        // Cap OCR at 4,096 lines per page and 8,192 lines per document, and
        // bound the source text per line, per page and per document.
        var physicalBands = new List<SubtotalAmountPhysicalBand>();
        // This counter is never reset between pages, so the 8,192 test below caps lines across the
        // whole document, not per page.
        int sourceLinesBeforeCurrentPage = 0;
        int sourceCharactersBeforeCurrentDocument = 0;
        // Gives every band a running order across pages sorted by number, so later code can
        // compare bands on different pages with one integer.
        int printedBandOrder = 0;
        foreach (PageResult source in pages.OrderBy(page => page.Number))
        {
            // One page with more than 4,096 OCR lines rejects the whole document.
            if (source.Lines.Count > 4096)
                return Unrepaired();
            int sourceCharactersOnCurrentPage = 0;
            foreach (OcrLine sourceLine in source.Lines)
            {
                // The character tests subtract the new line's length from the cap instead of
                // adding it to the running total, so the comparison itself cannot overflow int.
                if (sourceLine.Text.Length > 4096 ||
                    sourceLinesBeforeCurrentPage == 8192 ||
                    sourceCharactersOnCurrentPage > ExactDescriptionMaximumSourceCharactersPerPage - sourceLine.Text.Length ||
                    sourceCharactersBeforeCurrentDocument > ExactDescriptionMaximumSourceCharactersPerDocument - sourceLine.Text.Length)
                {
                    return Unrepaired();
                }

                // Counting happens before the whitespace skip, so blank lines still use up the
                // line and character budgets.
                sourceLinesBeforeCurrentPage++;
                sourceCharactersOnCurrentPage += sourceLine.Text.Length;
                sourceCharactersBeforeCurrentDocument += sourceLine.Text.Length;
                // Preserve whitespace-only lines as boundaries, but never
                // promote them as witnesses.
                if (string.IsNullOrWhiteSpace(sourceLine.Text))
                    continue;
                // Every non-blank line needs a polygon with at least four points. Its bounding box
                // must have a positive width and height, or the document is rejected.
                if (sourceLine.Polygon.Count < 4)
                    return Unrepaired();

                int visualLeft = sourceLine.Polygon.Min(point => point.X);
                int visualRight = sourceLine.Polygon.Max(point => point.X);
                int visualTop = sourceLine.Polygon.Min(point => point.Y);
                int visualBottom = sourceLine.Polygon.Max(point => point.Y);
                if (visualRight <= visualLeft || visualBottom <= visualTop)
                    return Unrepaired();
            }

            PageResult printedPage = PageReadingOrder.Levelled(source);
            IReadOnlyList<int> printedToSource = PageReadingOrder.LevelledLineSourceIndexes(source);

            // Require the levelled reading order to be a 0..N-1 bijection over
            // the page's source lines.
            if (printedToSource.Count != printedPage.Lines.Count ||
                printedToSource.Any(index => index < 0 || index >= source.Lines.Count) ||
                printedToSource.Distinct().Count() != source.Lines.Count)
            {
                return Unrepaired();
            }

            // Each positioned line keeps its source index through the levelled order, so that cell
            // evidence can later refer to the original OCR lines.
            IReadOnlyList<PositionedOcrLine> positioned = PositionOcrLines(printedPage.Lines, printedToSource);
            // Reuse the production banding policy.
            List<List<PositionedOcrLine>> bands = BandIntoPrintedRows(positioned);
            for (int bandIndex = 0; bandIndex < bands.Count; bandIndex++)
            {
                // Lines inside a band are sorted left to right, so a line's index within the band
                // is its horizontal position among its neighbours.
                physicalBands.Add(new SubtotalAmountPhysicalBand(
                    source.Number,
                    bandIndex,
                    printedBandOrder++,
                    bands[bandIndex].OrderBy(line => line.Left).ToList()));
            }
        }

        // A document that yields no bands at all cannot hold a subtotal, so it is left unrepaired.
        if (physicalBands.Count == 0)
            return Unrepaired();

        // Find exactly one whole SUBTOTAL word cell. Do not parse a datum for
        // a partial label and do not look outside its printed band.
        List<(SubtotalAmountPhysicalBand Band, PositionedOcrLine Line, int LineIndex)> subtotalLabels = physicalBands
            .SelectMany(band => band.Lines.Select((line, index) => (band, line, index)))
            .Where(candidate => candidate.line.Text.Trim().Equals("SUBTOTAL", StringComparison.OrdinalIgnoreCase))
            .ToList();
        // Zero labels, or two or more SUBTOTAL cells anywhere in the document, reject the repair
        // rather than choosing one.
        if (subtotalLabels.Count != 1)
            return Unrepaired();
        (SubtotalAmountPhysicalBand subtotalBand, PositionedOcrLine subtotalLabel, int subtotalLabelIndex) subtotalLabel = subtotalLabels[0];

        // The value must be the very next cell to the label's right in the sorted band, must parse
        // as an amount, and must come from a different source line than the label.
        List<(PositionedOcrLine Line, int LineIndex, decimal? Value)> subtotalValues = subtotalLabel.subtotalBand.Lines
            .Select((line, index) => (line, index, Value: LayoutTableMapper.AsAmount(line.Text)))
            .Where(candidate => candidate.Value is not null && candidate.index == subtotalLabel.subtotalLabelIndex + 1 && candidate.line.SourceIndex >= 0 && subtotalLabel.subtotalLabel.SourceIndex >= 0 && candidate.line.SourceIndex != subtotalLabel.subtotalLabel.SourceIndex && candidate.line.CenterX > subtotalLabel.subtotalLabel.CenterX)
            .ToList();
        if (subtotalValues.Count != 1 ||
            subtotalValues[0].LineIndex != subtotalLabel.subtotalLabelIndex + 1 ||
            subtotalValues[0].Line.SourceIndex < 0 ||
            subtotalLabel.subtotalLabel.SourceIndex < 0 ||
            subtotalValues[0].Line.SourceIndex == subtotalLabel.subtotalLabel.SourceIndex ||
            subtotalValues[0].Line.CenterX <= subtotalLabel.subtotalLabel.CenterX)
            return Unrepaired();
        var (valueLine, _, subtotalValue) = subtotalValues[0];
        PositionedOcrLine subtotalValueCell = valueLine!;
        // Same printed physical/model-reading-order line, in the same table,
        // with no wide blank gap. This avoids OCR column guesses or another row.
        if (subtotalValueCell.Left - (subtotalLabel.subtotalLabel.Left + subtotalLabel.subtotalLabel.Width) >
            4 * Math.Max(subtotalLabel.subtotalLabel.Width, subtotalValueCell.Width))
            return Unrepaired();
        decimal printedSubtotal = subtotalValue!.Value;

        // Only bands printed earlier in document order than the subtotal band can hold line-item
        // amounts, even when they are on earlier pages.
        var subtotalBands = physicalBands.Where(band => band.DocumentOrder < subtotalLabel.subtotalBand.DocumentOrder).ToList();
        List<(SubtotalAmountPhysicalBand Band, PositionedOcrLine Line, decimal Amount)> bandAmount = new();
        foreach (var band in subtotalBands)
        {
            // Amounts are found only in cells that overlap the subtotal value's column, so
            // quantity and price cells elsewhere in the band are ignored here.
            List<(PositionedOcrLine Line, decimal? Amount)> amountCandidates = band.Lines
                .Select(line => (Line: line, Amount: SubtotalAmountCellValue(line.Text)))
                .Where(candidate => candidate.Amount is not null && SameSubtotalAmountColumn(candidate.Line, subtotalValueCell))
                .ToList();
            // A band with no amount in the column, such as a header, is skipped. A band with two
            // such amounts is ambiguous and rejects the repair.
            if (amountCandidates.Count == 0) continue;
            if (amountCandidates.Count != 1)
                return Unrepaired();
            bandAmount.Add((band, amountCandidates[0].Line, amountCandidates[0].Amount!.Value));
        }
        // Rows and amount bands are paired by position: row i binds to the i-th band with an
        // amount, so the two counts must be equal.
        if (bandAmount.Count != rows.Count)
            return Unrepaired();

        var bound = new List<SubtotalAmountBoundRow>(rows.Count);
        for (int row = 0; row < rows.Count; row++)
        {
            LineItemRow displayed = rows[row];
            (SubtotalAmountPhysicalBand band, PositionedOcrLine amount, decimal printedAmount) physical = bandAmount[row];
            if (displayed.Amount is null)
                return Unrepaired();
            if (!TryNormalizeExactDescription(displayed.Description, out string exactDescription))
                return Unrepaired();
            // Collects the distinct source lines in the band whose collapsed text equals the row's
            // normalized description, in ascending order.
            var descriptions = physical.band.Lines
                .Where(line => line.SourceIndex >= 0 && CollapseForAgreement(line.Text) == exactDescription)
                .Select(line => line.SourceIndex)
                .Distinct()
                .Order()
                .ToList();
            var numericCandidates = physical.band.Lines
                .Select(line => (Line: line, Value: LayoutTableMapper.AsAmount(line.Text)))
                .Where(candidate => candidate.Value is not null && candidate.Line.SourceIndex >= 0)
                .Select(candidate => (Line: candidate.Line, Value: candidate.Value!.Value))
                .ToList();
            // Crosses every quantity match with every unit-price match. Each pair must run
            // quantity, then unit price, then amount from left to right, on three distinct source
            // lines.
            List<(PositionedOcrLine Quantity, PositionedOcrLine UnitPrice)> taxCandidates = displayed.Quantity is null || displayed.UnitPrice is null
                ? []
                : numericCandidates
                    .Where(quantityCandidate => quantityCandidate.Value == displayed.Quantity.Value &&
                        quantityCandidate.Line.SourceIndex != physical.amount.SourceIndex &&
                        quantityCandidate.Line.CenterX < physical.amount.CenterX)
                    .SelectMany(quantityCandidate => numericCandidates, (quantityCandidate, unitPriceCandidate) => (quantityCandidate, unitPriceCandidate))
                    .Where(candidate => candidate.unitPriceCandidate.Value == displayed.UnitPrice.Value &&
                        candidate.unitPriceCandidate.Line.SourceIndex != physical.amount.SourceIndex &&
                        candidate.unitPriceCandidate.Line.SourceIndex != candidate.quantityCandidate.Line.SourceIndex &&
                        candidate.quantityCandidate.Line.CenterX < candidate.unitPriceCandidate.Line.CenterX &&
                        candidate.unitPriceCandidate.Line.CenterX < physical.amount.CenterX)
                    .Select(candidate => (Quantity: candidate.quantityCandidate.Line, UnitPrice: candidate.unitPriceCandidate.Line))
                    .ToList();
            // Accept only one complete non-overlapping quantity/rate witness.
            // Absence stays absent; duplicates are rejected rather than ranked.
            (PositionedOcrLine Quantity, PositionedOcrLine UnitPrice) optionalTaxPair = taxCandidates.Count == 1 ? taxCandidates[0] : default;

            // A complete witness has one description, one quantity/unit-price
            // pair and a printed amount that balances exactly.
            bool fullyWitnessed = descriptions.Count == 1 &&
                taxCandidates.Count == 1 &&
                StrictPrintedLineItemBalancesWithoutOverflow(displayed.Quantity.Value, displayed.UnitPrice.Value, physical.printedAmount);
            // Exact equality with the printed amount in the bound band.
            bool subtotalWitness = displayed.Amount.Value == physical.printedAmount;
            // If the displayed amount appears in any numeric cell of the band, the row is not
            // treated as a conflict, even when that cell is not in the amount column.
            bool duplicateAmountCandidate = numericCandidates.Any(candidate => candidate.Value == displayed.Amount.Value);
            // Only a displayed amount that is absent from its band, does not
            // balance, is unverified, unprotected and comes from the semantic
            // reader may be repaired. Every other row must match its band.
            bool boundedExactConflict = !subtotalWitness &&
                !duplicateAmountCandidate &&
                !LineItemBalances(displayed.Quantity, displayed.UnitPrice, displayed.Amount) &&
                !displayed.Verified &&
                !protectedIndexSet.Contains(row) &&
                (string.IsNullOrWhiteSpace(displayed.Source) || displayed.Source.Equals("semantic-reader", StringComparison.Ordinal));
            // A row that neither matches its printed amount nor qualifies as a repairable conflict
            // rejects the whole document.
            if (!subtotalWitness && !boundedExactConflict)
                return Unrepaired();
            bound.Add(new SubtotalAmountBoundRow(
                physical.band.PageNumber,
                physical.band.BandIndex,
                physical.band.DocumentOrder,
                descriptions,
                taxCandidates.Count == 1 ? optionalTaxPair.Quantity : null,
                taxCandidates.Count == 1 ? optionalTaxPair.UnitPrice : null,
                physical.amount,
                physical.printedAmount,
                boundedExactConflict,
                fullyWitnessed));
        }

        // This repair deliberately covers exactly one conflicting row. It must
        // lie in the contiguous run of bands on the subtotal page that ends
        // directly above the subtotal label; every row in that run needs one
        // description and at least three other rows must be complete witnesses.
        List<(SubtotalAmountBoundRow row, int index)> conflicts = bound
            .Select((row, index) => (row, index))
            .Where(candidate => candidate.row.IsConflict)
            .ToList();
        // Zero conflicts leave nothing to repair, and two or more are not repaired.
        if (conflicts.Count != 1)
            return Unrepaired();
        // The last bound row must sit on the subtotal's page, in the band directly above the
        // SUBTOTAL band.
        SubtotalAmountBoundRow subtotalSegmentEnd = bound[bound.Count - 1];
        if (subtotalSegmentEnd.PageNumber != subtotalLabel.subtotalBand.PageNumber ||
            subtotalSegmentEnd.BandIndex + 1 != subtotalLabel.subtotalBand.BandIndex)
            return Unrepaired();
        // Walks backwards while the previous bound row is on the same page with a band index
        // exactly one lower. Example: with bands 3, 4 and 5 on page 2 and the subtotal in band 6,
        // the segment starts at band 3. A gap at band 2 stops the walk.
        int subtotalSegmentStart = bound.Count - 1;
        while (subtotalSegmentStart > 0 &&
            bound[subtotalSegmentStart - 1].PageNumber == subtotalSegmentEnd.PageNumber &&
            bound[subtotalSegmentStart - 1].BandIndex + 1 == bound[subtotalSegmentStart].BandIndex)
        {
            subtotalSegmentStart--;
        }

        (SubtotalAmountBoundRow row, int index) conflict = conflicts[0];
        List<SubtotalAmountBoundRow> subtotalSegment = bound.Skip(subtotalSegmentStart).ToList();
        if (conflict.index < subtotalSegmentStart ||
            subtotalSegment.Any(row => row.DescriptionLineIndexes.Count != 1) ||
            !conflict.row.IsCompleteBalancedWitness ||
            subtotalSegment.Count(row => !row.IsConflict && row.IsCompleteBalancedWitness) < 3)
        {
            return Unrepaired();
        }

        // The printed amounts must add up exactly to the printed subtotal.
        try
        {
            // The sum covers every bound row, including those outside the segment. Decimal
            // addition throws OverflowException when it overflows, and that also leaves the rows
            // unrepaired.
            decimal bandSum = 0m;
            foreach (SubtotalAmountBoundRow row in bound)
                bandSum += row.PrintedAmount;
            if (bandSum != printedSubtotal)
                return Unrepaired();
        }
        catch (OverflowException)
        {
            return Unrepaired();
        }

        LineItemRow original = rows[conflict.index];
        // IsCompleteBalancedWitness was checked for this row, and it requires exactly one quantity
        // and unit-price pair. So both cells below were stored as non-null.
        SubtotalAmountBoundRow physicalWitness = conflict.row;
        // Keep the displayed description, quantity and unit price; take the
        // amount, page and cell evidence from the printed band.
        PositionedOcrLine physicalQuantity = physicalWitness.Quantity!;
        PositionedOcrLine physicalUnitPrice = physicalWitness.UnitPrice!;
        // The evidence list merges the description, quantity, unit-price and amount source lines
        // without duplicates, in ascending order.
        List<int> physicalEvidence = physicalWitness.DescriptionLineIndexes
            .Append(physicalQuantity.SourceIndex)
            .Append(physicalUnitPrice.SourceIndex)
            .Append(physicalWitness.Amount.SourceIndex)
            .Distinct()
            .Order()
            .ToList();
        // The with expression builds a new record. Description, quantity, unit price and every
        // field not named here are carried over from the original row.
        LineItemRow repaired = original with
        {
            Amount = physicalWitness.PrintedAmount,
            ArithmeticValidated = true,
            Source = "Exact printed subtotal column",
            PageNumber = physicalWitness.PageNumber,
            EvidenceLineIndexes = physicalEvidence,
            CellEvidence = new LineItemCellEvidence(
                physicalWitness.PageNumber,
                physicalWitness.DescriptionLineIndexes,
                [physicalQuantity.SourceIndex],
                [physicalUnitPrice.SourceIndex],
                [physicalWitness.Amount.SourceIndex])
        };
        // Copies the list, so the caller's rows stay untouched and only the copy gets the
        // replacement.
        var repairedRows = rows.ToList();
        repairedRows[conflict.index] = repaired;
        return new UniqueSubtotalAmountBandRepairResult(repairedRows, conflict.index);
        // Every failure path returns the caller's rows with no repaired index.
        UniqueSubtotalAmountBandRepairResult Unrepaired() => new(rows, null);
    }

    private static bool SameSubtotalAmountColumn(PositionedOcrLine candidate, PositionedOcrLine subtotal)
    {
        // Horizontal overlap of the two cells, clamped at zero. Example: a candidate at Left 500,
        // Width 60 and a subtotal at Left 520, Width 80 overlap by min(560, 600) − max(500, 520) =
        // 40.
        int overlap = Math.Max(0, Math.Min(candidate.Left + candidate.Width, subtotal.Left + subtotal.Width) - Math.Max(candidate.Left, subtotal.Left));
        // The overlap must cover half the narrower width: 40 ≥ 0.5 × 60 passes. The Max with 1
        // keeps a zero-width cell from matching with no overlap at all.
        int width = Math.Max(1, Math.Min(candidate.Width, subtotal.Width));
        return overlap >= 0.5 * width;
    }

    private static decimal? SubtotalAmountCellValue(string value)
    {
        // A cell that parses directly is accepted as is. The repair below is tried only for text
        // that fails to parse.
        decimal? exact = LayoutTableMapper.AsAmount(value);
        if (exact is not null)
            return exact;

        // Accept an amount with two decimal digits followed by a stray
        // terminal point, for example "101.90.". The checked sum still
        // rejects any other missing or altered cell.
        string trimmed = value.Trim();
        // Text shorter than four characters, or not ending in a point, is rejected.
        if (trimmed is not { Length: >= 4 } || trimmed[trimmed.Length - 1] != '.')
            return null;

        string withoutTerminalPoint = trimmed[..^1];
        int lastDecimalSeparator = withoutTerminalPoint.LastIndexOf('.');
        // Example: "101.90." becomes "101.90". Its last point is at index 3, and 6 − 3 − 1 = 2
        // digits follow, so it is parsed again. "1.5." leaves one digit and returns null.
        if (lastDecimalSeparator < 0 ||
            withoutTerminalPoint.Length - lastDecimalSeparator - 1 != 2)
        {
            return null;
        }
        return LayoutTableMapper.AsAmount(withoutTerminalPoint);
    }
}
