/*
 * Reconciles several focused OCR rereads of a table's quantity, unit price and amount columns
 * against each other and against a first extraction. A cell is used only when independent
 * acquisitions report the same number, and the highest-confidence agreeing cell supplies the
 * evidence. The evidence-page builder merges a window's header and body fragments with those
 * chosen cells into one OCR page. The partial recovery walks readings in order, mapping each
 * reading's rows onto consecutive extracted rows, and updates only rows flagged as exact original
 * identities. Each changed cell is recorded as a recovery page, and a separator repair is applied
 * only when one column alone proposes it and the rebuilt row still balances.
 */
using System.Globalization;
using System.Security.Cryptography;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline : IDisposable
{
    /// <summary>
    /// Returns the highest-confidence numbered cell when every acquisition that has a number in
    /// this row agrees on it. Rows are indexed directly, so each acquisition must hold at least
    /// rowIndex + 1 rows.
    /// </summary>
    private static DirectPrintedCell? MergeNumericMapFocusedCell(IReadOnlyList<NumericMapFocusedCandidate> acquisitions, int rowIndex, Func<FocusedPrintedRow, DirectPrintedCell?> select)
    {
        var cells = acquisitions.Select(acquisition => acquisition.Rows[rowIndex]).Select(select).Where(cell => cell?.Number is not null).Cast<DirectPrintedCell>().ToList();
        // An empty list has zero distinct values, so a row with no numbers yields null instead of
        // reaching First.
        return cells.Select(cell => cell.Number!.Value).Distinct().Count() == 1 ? cells.OrderByDescending(cell => cell.Evidence.Confidence).First() : null;
    }

    /// <summary>
    /// True only when every candidate has exactly rowCount rows and each row's three numeric
    /// columns are present in every candidate with one shared value. With no candidates this is
    /// false for any positive rowCount; with rowCount zero it is true.
    /// </summary>
    private static bool NumericMapFocusedCandidatesAgree(IReadOnlyList<NumericMapFocusedCandidate> candidates, int rowCount)
    {
        if (candidates.Any(candidate => candidate.Rows.Count != rowCount)) return false;
        for (var row = 0; row < rowCount; row++)
        {
            Func<FocusedPrintedRow, DirectPrintedCell?>[] selectors = [item => item.Quantity, item => item.UnitPrice, item => item.Amount];
            foreach (var select in selectors)
            {
                var values = candidates.Select(candidate => select(candidate.Rows[row])?.Number).ToList();
                // One missing number in any candidate rejects the whole set; agreement among only
                // some candidates is not enough here.
                if (values.Any(value => value is null) || values.Select(value => value!.Value).Distinct().Count() != 1) return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Needs, for every body row and each numeric column, at least one candidate with a number
    /// there, or the First in the column loop throws; each candidate must also hold as many rows as
    /// the window has body rows.
    /// </summary>
    private static OcrPageResult BuildNumericMapFocusedEvidencePage(NumericMapFocusedPlan plan, IReadOnlyList<NumericMapFocusedCandidate> candidates)
    {
        var selected = candidates.OrderByDescending(candidate => candidate.Candidate.Page.Confidence).First();
        var lines = new List<OcrLine>(selected.HeaderLines);
        // The floor sits half the Quantity-to-UnitPrice header gap left of the Quantity header.
        // Example: Quantity at 400 and UnitPrice at 500 give 400 − 50 = 350, so a numeric fragment
        // starting at 340 is dropped and one at 360 is kept.
        var numericFloor = plan.PrintedHeader.Quantity - ((plan.PrintedHeader.UnitPrice - plan.PrintedHeader.Quantity) / 2d);
        for (var rowIndex = 0; rowIndex < plan.Window.BodyRows.Count; rowIndex++)
        {
            // Non-numeric fragments are kept; a numeric fragment survives only if it starts at or
            // right of the floor.
            lines.AddRange(plan.Window.BodyRows[rowIndex]
                .Where(item => LayoutTableMapper.AsAmount(AccountingToken(item.Text)) is null || item.Left >= numericFloor)
                .Select(item => CombineEvidenceLine(item.Text, [item], plan.Window.Page.Lines)));
            foreach (var select in new Func<FocusedPrintedRow, DirectPrintedCell?>[] { item => item.Quantity, item => item.UnitPrice, item => item.Amount })
            {
                // The highest-confidence numbered cell across candidates supplies each column's
                // evidence; this step does not check that candidates agree on the value.
                var cell = candidates.Select(candidate => select(candidate.Rows[rowIndex])).Where(cell => cell?.Number is not null).Cast<DirectPrintedCell>()
                    .OrderByDescending(cell => cell.Evidence.Confidence).First();
                lines.Add(cell.Evidence);
            }
        }
        // Distinct drops lines added twice, by the line type's equality, and the sort puts the
        // rest in reading order by evidence region, top to bottom then left to right.
        lines = lines.Distinct().OrderBy(line => FocusedCellEvidenceRegion(line).Y).ThenBy(line => FocusedCellEvidenceRegion(line).X).ToList();
        // Each word reuses its line's text, confidence and region, and its index is the line's
        // position after sorting.
        var words = lines.Select((line, index) => new OcrWord(line.Text, line.Confidence, index, FocusedCellEvidenceRegion(line))).ToList();
        // Only these properties are replaced; everything else comes from the selected candidate's
        // page. Elapsed time sums every candidate, not just the selected one, and confidence is
        // zero when there are no lines.
        return selected.Candidate.Page with
        {
            Text = string.Join('\n', lines.Select(line => line.Text)),
            Confidence = lines.Count == 0 ? 0 : lines.Average(line => line.Confidence),
            Lines = lines,
            Words = words,
            ElapsedMilliseconds = candidates.Sum(candidate => candidate.Candidate.Page.ElapsedMilliseconds)
        };
    }

    private static double ColumnCenter(TableColumn column) => (column.Left + column.Right) / 2d;

    /// <summary>
    /// Tolerance is three quarters of the column width but never under 24. Example: Left 100 and
    /// Right 140 give a width of 40 and a tolerance of 30, so centres from 70 to 170 belong.
    /// </summary>
    private static bool CenterBelongsToColumn(double center, TableColumn column)
    {
        var tolerance = Math.Max(24, (column.Right - column.Left) * 0.75);
        return center >= column.Left - tolerance && center <= column.Right + tolerance;
    }

    /// <summary>
    /// Each reading covers the next reading.Printed.Count rows, so the readings' printed rows must
    /// add up to expectedRows exactly. An overrun, an identity list of the wrong length, a
    /// shortfall or zero changed cells returns false with recovered left as first.
    /// </summary>
    private static bool TryBuildPartialFocusedNumericRecovery(SemanticExtractionResult first, IReadOnlyList<FocusedWindowReading> readings, int expectedRows, out SemanticExtractionResult recovered)
    {
        recovered = first;
        if (first.Extraction.LineItems.Count != expectedRows) return false;
        var rows = first.Extraction.LineItems.ToList();
        var recoveryPages = new List<LineItemRecoveryPageEvidence>();
        var offset = 0;
        var changedCells = 0;
        var separatorRepairs = 0;
        foreach (var reading in readings)
        {
            // Reset for each reading; ApplyFocusedCell sets it once that reading's first cell is
            // kept.
            var chargedElapsed = false;
            for (var rowIndex = 0; rowIndex < reading.Printed.Count; rowIndex++)
            {
                var globalRow = offset + rowIndex;
                if (globalRow >= rows.Count) return false;
                var next = rows[globalRow];
                if (reading.ExactOriginalRowIdentities.Count != reading.Printed.Count) return false;

                // The locals start from the extracted row, and the apply lambdas assign into them.
                // The separator step therefore sees values already changed by the partial step.
                var quantity = next.Quantity;
                var unitPrice = next.UnitPrice;
                var amount = next.Amount;
                // Rows without an exact identity keep all their values, but their count still
                // advances the offset.
                if (reading.ExactOriginalRowIdentities[rowIndex])
                {
                    var row = rowIndex;
                    // Partial cells compare against the extracted row's original values, not the
                    // locals.
                    ApplyFocusedCell(SelectConflictFreePartialNumericCell(reading, row, item => item.Quantity, next.Quantity), value => quantity = value, ref changedCells, ref chargedElapsed, reading, recoveryPages, expectedRows);
                    ApplyFocusedCell(SelectConflictFreePartialNumericCell(reading, row, item => item.UnitPrice, next.UnitPrice), value => unitPrice = value, ref changedCells, ref chargedElapsed, reading, recoveryPages, expectedRows);
                    ApplyFocusedCell(SelectConflictFreePartialNumericCell(reading, row, item => item.Amount, next.Amount), value => amount = value, ref changedCells, ref chargedElapsed, reading, recoveryPages, expectedRows);
                    var separatorCandidates = new List<(FocusedColumn Column, DirectPrintedCell Cell)>();
                    void appendSeparatorCandidate(FocusedColumn column, Func<FocusedPrintedRow, DirectPrintedCell?> select, decimal? current)
                    {
                        var cell = SelectConflictFreeSeparatorRepairCell(reading, row, select, current);
                        if (cell?.Number is not null) separatorCandidates.Add((column, cell));
                    }
                    // Each column's proposal is checked against its value after the partial step,
                    // so a column just set to the agreed value is not proposed again.
                    appendSeparatorCandidate(FocusedColumn.Quantity, item => item.Quantity, quantity);
                    appendSeparatorCandidate(FocusedColumn.UnitPrice, item => item.UnitPrice, unitPrice);
                    appendSeparatorCandidate(FocusedColumn.Amount, item => item.Amount, amount);
                    // Exactly one proposing column is required; a row where two or more columns
                    // propose a repair gets none.
                    if (separatorCandidates.Count == 1)
                    {
                        var (column, cell) = separatorCandidates[0];
                        var value = cell.Number!.Value;
                        var changedQuantity = column == FocusedColumn.Quantity ? (decimal?)value : quantity;
                        var changedUnitPrice = column == FocusedColumn.UnitPrice ? (decimal?)value : unitPrice;
                        var changedAmount = column == FocusedColumn.Amount ? (decimal?)value : amount;
                        // Example: quantity 2, unit price 12.50 and a proposed amount of 25.00
                        // pass the balance, while a proposed 250 fails it and the row keeps its
                        // values.
                        if (changedQuantity is not null && changedUnitPrice is not null && changedAmount is not null &&
                            AcceptFocusedColumnReading(reading, changedQuantity.Value, changedUnitPrice.Value, changedAmount.Value, column, rowIndex) &&
                            StrictPrintedLineItemBalances(changedQuantity.Value, changedUnitPrice.Value, changedAmount.Value))
                        {
                            var acceptedCell = cell;
                            Action<decimal> apply = column switch
                            {
                                FocusedColumn.Quantity => value => quantity = value,
                                FocusedColumn.UnitPrice => value => unitPrice = value,
                                FocusedColumn.Amount => value => amount = value,
                                _ => throw new InvalidOperationException("Only numeric focused columns can be repaired.")
                            };
                            ApplyFocusedCell(acceptedCell, apply, ref changedCells, ref chargedElapsed, reading, recoveryPages, expectedRows);
                            separatorRepairs++;
                        }
                    }
                    // Only exact-identity rows are written back; if nothing changed, the record
                    // equals the original.
                    rows[globalRow] = next with { Quantity = quantity, UnitPrice = unitPrice, Amount = amount };
                }
            }
            offset += reading.Printed.Count;
        }
        if (offset != expectedRows || recoveryPages.Count == 0) return false;
        // The first recorded cell page becomes the primary recovery evidence, and the remaining
        // pages are attached after it.
        var sourcePage = recoveryPages[0];
        recovered = first with
        {
            Extraction = first.Extraction with { LineItems = rows },
            LineItemRecovery = new LineItemRecoveryEvidence(sourcePage.PageNumber, sourcePage.BodyRegion, sourcePage.Page, sourcePage.PrintedRowCount, recoveryPages.Skip(1).ToList()),
            LineItemReadIssue = LineItemReadIssueMessage
        };
        EngineLog.Write($"Focused table reread retained {expectedRows} original rows and repaired {changedCells} independently agreed numeric cell(s), including {separatorRepairs} strictly validated separator repair(s); unresolved or conflicting cells kept their original values and evidence for review.");
        return true;
    }

    /// <summary>
    /// Returns a cell only when the focused reading printed a number that differs from the original
    /// and every agreeing acquisition reads that same number. The highest-confidence agreeing cell
    /// is returned.
    /// </summary>
    private static DirectPrintedCell? SelectConflictFreePartialNumericCell(FocusedWindowReading reading, int rowIndex, Func<FocusedPrintedRow, DirectPrintedCell?> select, decimal? original)
    {
        if (rowIndex >= reading.Printed.Count) return null;
        var current = select(reading.Printed[rowIndex])?.Number;
        if (current is null || current == original) return null;
        var acquisitions = reading.DirectCandidates
            .Where(candidate => candidate.Rows.Count > rowIndex)
            .Select(candidate => (candidate.Identity, Cell: select(candidate.Rows[rowIndex])))
            .Where(item => item.Cell?.Number is not null)
            .ToList();
        // At least two distinct identities are needed, compared ordinally, and repeated
        // acquisitions under one identity count once.
        if (acquisitions.Select(item => item.Identity).Distinct(StringComparer.Ordinal).Count() < 2) return null;
        var values = acquisitions.Select(item => item.Cell!.Number!.Value).Distinct().ToList();
        if (values.Count != 1 || values[0] != current) return null;
        return acquisitions.OrderByDescending(item => item.Cell!.Evidence.Confidence).Select(item => item.Cell!).First();
    }


    /// <summary>
    /// Unlike the partial selector, this ignores the focused printed row and needs the agreed value
    /// to differ from the current one. It then re-parses every candidate's raw evidence text and
    /// rejects the proposal if any parsed value is other than the proposal or its negation.
    /// Example: a proposal of 125 is blocked by a candidate whose text reads "12.50".
    /// </summary>
    private static DirectPrintedCell? SelectConflictFreeSeparatorRepairCell(FocusedWindowReading reading, int rowIndex, Func<FocusedPrintedRow, DirectPrintedCell?> select, decimal? current)
    {
        var acquisitions = reading.DirectCandidates
            .Where(candidate => candidate.Rows.Count > rowIndex)
            .Select(candidate => (candidate.Identity, Cell: select(candidate.Rows[rowIndex])))
            .Where(item => item.Cell?.Number is not null)
            .ToList();
        if (acquisitions.Select(item => item.Identity).Distinct(StringComparer.Ordinal).Count() < 2) return null;
        var values = acquisitions.Select(item => item.Cell!.Number!.Value).Distinct().ToList();
        if (values.Count != 1 || values[0] == current) return null;
        var proposed = values[0];
        // Cells whose Number is null still take part here through their text, and text that fails
        // to parse is ignored.
        if (reading.DirectCandidates
            .Where(candidate => candidate.Rows.Count > rowIndex)
            .Select(candidate => select(candidate.Rows[rowIndex]) is { } cell &&
                decimal.TryParse(LooseRepeatedNumericLimitCorrection.ParseableDigits(cell.Evidence.Text), NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed) ? parsed : (decimal?)null)
            .Where(value => value.HasValue)
            .Select(value => value!.Value)
            .Distinct()
            .ToList()
            .Any(value => value != proposed && value != -proposed)) return null;
        return acquisitions.OrderByDescending(item => item.Cell!.Evidence.Confidence).Select(item => item.Cell!).First();
    }

    /// <summary>
    /// Applies one agreed cell: the value goes into the row, the change is counted, and the cell's
    /// own evidence line is kept as a recovery page. The reading's OCR time is charged to its first
    /// kept cell only.
    /// </summary>
    private static void ApplyFocusedCell(
        DirectPrintedCell? cell, Action<decimal> apply, ref int changedCells, ref bool chargedElapsed,
        FocusedWindowReading reading, List<LineItemRecoveryPageEvidence> recoveryPages, int expectedRows)
    {
        // A null cell or a cell without a number changes nothing and adds no recovery page.
        if (cell?.Number is not { } value) return;
        apply(value);
        changedCells++;
        recoveryPages.Add(new LineItemRecoveryPageEvidence(
            reading.Window.Page.Number,
            FocusedCellEvidenceRegion(cell.Evidence),
            BuildFocusedCellEvidencePage(reading.Selected.Page, cell, !chargedElapsed),
            expectedRows));
        chargedElapsed = true;
    }

    /// <summary>
    /// The column check of a separator repair: the focused reading must have printed the row's two
    /// other columns as the rebuilt row holds them, so only the repaired column changes.
    /// </summary>
    private static bool AcceptFocusedColumnReading(
        FocusedWindowReading reading, decimal quantity, decimal unitPrice, decimal amount, FocusedColumn column, int rowIndex)
    {
        // A row beyond the printed reading cannot confirm the other columns, so the repair is
        // refused.
        if (rowIndex >= reading.Printed.Count) return false;
        var printed = reading.Printed[rowIndex];
        // A missing printed number never equals a decimal, so a blank in another column rejects
        // the repair.
        return (column == FocusedColumn.Quantity || printed.Quantity?.Number == quantity)
            && (column == FocusedColumn.UnitPrice || printed.UnitPrice?.Number == unitPrice)
            && (column == FocusedColumn.Amount || printed.Amount?.Number == amount);
    }

    private static class LooseRepeatedNumericLimitCorrection
    {
        /// <summary>A cell's text cut to what a number parses from: digits, separators and a minus sign.</summary>
        internal static string ParseableDigits(string text) =>
            new(text.Where(character => char.IsAsciiDigit(character) || character is '.' or ',' or '-').ToArray());
    }

    /// <summary>
    /// Rounds the product to two decimals, midpoint away from zero, and accepts the amount or its
    /// negation. Example: 3 × 1.335 = 4.005 rounds to 4.01, so an amount of 4.01 or −4.01 balances
    /// and 4.00 does not.
    /// </summary>
    private static bool StrictPrintedLineItemBalances(decimal quantity, decimal unitPrice, decimal amount)
    {
        var product = decimal.Round(quantity * unitPrice, 2, MidpointRounding.AwayFromZero);
        return product == amount || (product != 0 && product == -amount);
    }
}
