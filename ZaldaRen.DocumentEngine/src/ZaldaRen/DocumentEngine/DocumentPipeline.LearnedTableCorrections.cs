/*
 * Repairs extracted line-item cells and rows. It recovers amounts where the dots of a number are
 * read as both the thousands and the decimal separator, and it moves quantity, unit price and
 * amount values when the schema's line-items field enables it. It also derives a whole quantity
 * from amount divided by unit price, and replaces descriptions through a learned map or through
 * printed item-code evidence on the page. Each Apply pass takes the row list and skips indexes in
 * protectedIndexes. When a pass changes a row it sets ArithmeticValidated again, which
 * LearnedTableShiftMayRewrite then reads to keep the shift pass from moving that row again.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline : IDisposable
{
    /// <summary>
    /// Gets the cell's OCR fragments for this column, sorted left to right, and tries to read each
    /// one as a dotted thousands amount. Only when no single fragment qualifies does it try the
    /// fragments joined together. For example, "1.234" and ".56" join to "1.234.56", which reads as
    /// 1234.56. A result comes back only when exactly one reading exists.
    /// </summary>
    private static DirectPrintedCell? DirectSeparatorRepairCell(
        IReadOnlyList<PositionedOcrLine> positioned,
        IReadOnlyList<OcrLine> source,
        FocusedLineItemHeader header,
        FocusedColumn column)
    {
        var fragments = CellFragments(positioned, header, column)
            .OrderBy(fragment => fragment.Left)
            .ToList();
        // An empty cell or any fragment holding several words returns null, so only single-word
        // fragments are ever joined.
        if (fragments.Count == 0 || fragments.Any(fragment => fragment.Words.Count > 1))
        {
            return null;
        }

        var candidates = new List<(string Token, decimal Value, IReadOnlyList<PositionedOcrLine> Evidence)>();
        foreach (var fragment in fragments)
        {
            if (TryRepairCommaThousandsSeparator(fragment.Text, out var value))
            {
                candidates.Add((fragment.Text, value, [fragment]));
            }
        }

        if (candidates.Count == 0)
        {
            // Overlap can split a single comma reading into multiple
            // fragments. As a whole-cell recovery this is conservative: one complete
            // token or nothing, while the original OCR word remains the evidence.
            var wholeCell = string.Concat(fragments.Select(fragment => fragment.Text));
            if (TryRepairCommaThousandsSeparator(wholeCell, out var value))
            {
                candidates.Add((wholeCell, value, fragments));
            }
        }

        // If two fragments each parse on their own, the cell is ambiguous and no value is
        // returned.
        if (candidates.Count != 1)
        {
            return null;
        }

        var selected = candidates[0];
        // The evidence is the one fragment that matched, or every fragment when the joined text
        // matched, combined against the source lines.
        return new DirectPrintedCell(
            selected.Token,
            selected.Value,
            CombineEvidenceLine(selected.Token, selected.Evidence, source));
    }

    /// <summary>
    /// Accepts only tokens shaped lead digits (one to three), dot, three digits, dot, two digits,
    /// and reads them as a comma-thousands number. For example, "$1.234.56" becomes "1.234.56", is
    /// rebuilt as "1,234.56" and parses as 1234.56. Tokens in parentheses or containing a minus
    /// sign are rejected, as is anything AsAmount already reads, so amounts that parse normally are
    /// never reinterpreted. On failure value stays 0.
    /// </summary>
    private static bool TryRepairCommaThousandsSeparator(string token, out decimal value)
    {
        value = 0;
        var trimmed = token.Trim();
        if (trimmed.StartsWith('(') || trimmed.EndsWith(')') || trimmed.Contains('-', StringComparison.Ordinal))
        {
            return false;
        }

        var normalized = AccountingToken(token);
        if (LayoutTableMapper.AsAmount(normalized).HasValue)
        {
            return false;
        }

        var match = Regex.Match(
            normalized,
            @"^(?<lead>\d{1,3})\.(?<thousands>\d{3})\.(?<cents>\d{2})$",
            RegexOptions.CultureInvariant);
        return match.Success &&
               decimal.TryParse(
                   $"{match.Groups["lead"].Value},{match.Groups["thousands"].Value}.{match.Groups["cents"].Value}",
                   NumberStyles.Number,
                   CultureInfo.InvariantCulture,
                   out value);
    }

    /// <summary>
    /// Strips surrounding whitespace and leading dollar signs, so " $ 12.00" becomes "12.00".
    /// </summary>
    private static string AccountingToken(string value) => value.Trim().TrimStart('$').Trim();

    /// <summary>
    /// Does nothing, returning the same list, unless the first line-items field has
    /// ShiftLineItemColumns set; a null schema is treated the same way. Otherwise each eligible row
    /// is passed to Unshift, and a null result keeps the row. A non-null result replaces all three
    /// values and recomputes ArithmeticValidated, which includes the description.
    /// </summary>
    internal static IReadOnlyList<LineItemRow> ApplyLearnedTableShift(
        DocumentTypeSchema schema,
        IReadOnlyList<LineItemRow> rows,
        IReadOnlySet<int>? protectedIndexes = null)
    {
        // A +1 row is detectable only when its own balance remains broken after
        // shifting — sold-price notation (`12.99 S`) and OCR literals already
        // parse balanced, so balance failure is the right gate, not text shape.
        // Once the shifted arithmetic is VALIDATED the row is closed: no further
        // schema-driven move (e.g., the second +1 historical math would allow on
        // an already-validated print) may apply.
        if (schema?.Fields.FirstOrDefault(field =>
                field.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase)) is not { ShiftLineItemColumns: true })
        {
            return rows;
        }

        // The collection expression builds a new list even when no row changes, so callers cannot
        // use reference equality to detect a change here.
        return [.. rows.Select((row, index) =>
        {
            if (protectedIndexes?.Contains(index) == true || !LearnedTableShiftMayRewrite(row))
            {
                return row;
            }

            var shifted = LineItemColumns.Unshift(row.Quantity, row.UnitPrice, row.Amount);
            if (shifted is not var (quantity, unit, amount))
            {
                return row;
            }

            return row with
            {
                Quantity = quantity,
                UnitPrice = unit,
                Amount = amount,
                ArithmeticValidated = LineItemBalances(quantity, unit, amount, row.Description)
            };
        })];
    }

    /// <summary>
    /// Already validated rows and rows whose description carries a printed discount factor keep
    /// their columns.
    /// </summary>
    internal static bool LearnedTableShiftMayRewrite(LineItemRow row) =>
        !row.ArithmeticValidated && PrintedDiscountFactor(row.Description) is null;

    /// <summary>
    /// Gated on RepairUnbalancedQuantity. The pass needs quantity, unit price and amount all
    /// present and a nonzero unit price, which guards the division below. Rows that already balance
    /// or carry a printed discount are left alone.
    /// </summary>
    internal static IReadOnlyList<LineItemRow> ApplyLearnedQuantityBalance(
        DocumentTypeSchema schema,
        IReadOnlyList<LineItemRow> rows,
        IReadOnlySet<int>? protectedIndexes = null)
    {
        if (schema?.Fields.FirstOrDefault(field =>
                field.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase)) is not { RepairUnbalancedQuantity: true })
        {
            return rows;
        }

        return [.. rows.Select((row, index) =>
        {
            if (protectedIndexes?.Contains(index) == true ||
                row.Quantity is not { } protectedQuantity ||
                row.UnitPrice is not { } protectedUnitPrice ||
                row.Amount is not { } protectedAmount ||
                protectedUnitPrice == 0)
            {
                return row;
            }

            if (LineItemBalances(row.Quantity, row.UnitPrice, row.Amount))
            {
                return row;
            }

            // A line printed "qty@price less N%" has amount = qty·price·(1−N/100)
            // by design; its quantity is genuinely integral and correct.
            if (PrintedDiscountFactor(row.Description).HasValue)
            {
                return row;
            }

            decimal candidate;
            decimal rounded;
            // Decimal division throws when the quotient exceeds the decimal range, for example a
            // huge amount over a tiny unit price; such rows are kept as they are.
            try
            {
                candidate = protectedAmount / protectedUnitPrice;
                rounded = Math.Round(candidate);
            }
            catch (OverflowException)
            {
                return row;
            }

            // The quotient must be at least 1 and within 0.01 of a whole number. For example,
            // 29.97 / 9.99 = 3 gives quantity 3, but 25.00 / 9.99 ≈ 2.5025 rounds to 3, is off by
            // about 0.4975, and is rejected.
            if (rounded < 1 || Math.Abs(candidate - rounded) > 0.01m)
            {
                return row;
            }

            return row with
            {
                Quantity = rounded,
                ArithmeticValidated = LineItemBalances(rounded, row.UnitPrice, row.Amount, row.Description)
            };
        })];
    }

    /// <summary>
    /// Applies the learned description map row by row. If the map gives nothing, it falls back to
    /// the description lines the row cites on its page. The result list is created only at the
    /// first change, so when nothing applies the same list is returned. Each change is recorded in
    /// applications and appliedIndexes when those are supplied.
    /// </summary>
    internal static IReadOnlyList<LineItemRow> ApplyLearnedLineItemDescriptions(
        LayoutLineItemDescriptionMapper.DescriptionMap map,
        IReadOnlyList<LineItemRow> rows,
        ICollection<LayoutLineItemDescriptionMapper.Application>? applications = null,
        IReadOnlySet<int>? protectedIndexes = null,
        ICollection<int>? appliedIndexes = null,
        IReadOnlyList<PageResult>? pages = null)
    {
        if (map is null || rows.Count == 0)
        {
            return rows;
        }

        List<LineItemRow>? results = null;
        for (var index = 0; index < rows.Count; index++)
        {
            var row = rows[index];
            // Before any change, results is still null and protected rows are left to the Take
            // copy made at the first change; after that they are appended here.
            if (protectedIndexes?.Contains(index) == true)
            {
                results?.Add(row);
                continue;
            }
            var application = LayoutLineItemDescriptionMapper.Apply(map, row);
            if (application is null)
            {
                // A printed Item cell can contain [SKU, product text] as two OCR lines
                // even though the table layout provides exactly one Description cell.
                var citation = row.CellEvidence;
                if (pages is not null &&
                    citation?.DescriptionLineIndexes is { Count: > 0 } descriptionIndexes &&
                    citation.PageNumber == row.PageNumber)
                {
                    var matchingPages = pages.Where(page => page.Number == citation.PageNumber).ToList();
                    var indexes = citation.DescriptionLineIndexes;
                    // The cited lines are used only when exactly one page has that number and the
                    // indexes are distinct and in range. They must also not overlap the row's
                    // quantity, unit price or amount citations, and no other row may cite any of
                    // the same description lines.
                    if (matchingPages.Count == 1 &&
                        indexes.Distinct().Count() == indexes.Count &&
                        indexes.All(index => index >= 0 && index < matchingPages[0].Lines.Count) &&
                        !indexes.Intersect(citation.QuantityLineIndexes
                            .Concat(citation.UnitPriceLineIndexes)
                            .Concat(citation.AmountLineIndexes)).Any() &&
                        !rows.Where((_, rowIndex) => rowIndex != index)
                            .Any(other => other.CellEvidence?.PageNumber == citation.PageNumber &&
                                          other.CellEvidence.DescriptionLineIndexes
                                              .Intersect(indexes).Any()))
                    {
                        // The cited lines are joined with spaces in citation order. If the map
                        // rejects that text, the second cited line alone is tried as the
                        // description cell.
                        application = LayoutLineItemDescriptionMapper.ApplyPrinted(
                            map,
                            row,
                            string.Join(" ", indexes.Select(index => matchingPages[0].Lines[index].Text)));

                        // Typical thermal receipts put SKU and product on separate OCR
                        // lines even when the model treats both source lines as one cell.
                        application ??= SeparateCitedDescriptionCell(row, matchingPages[0], indexes) is { } separated
                            ? LayoutLineItemDescriptionMapper.ApplyPrinted(map, row, separated)
                            : null;
                    }
                }
                if (application is null)
                {
                    results?.Add(row);
                    continue;
                }
            }

            // At the first change, every earlier row is copied so the new list stays aligned with
            // the input indexes.
            results ??= rows.Take(index).ToList();
            results.Add(application.Row);
            applications?.Add(application);
            appliedIndexes?.Add(index);
        }

        return results ?? rows;
    }

    /// <summary>
    /// Returns the right-hand cited line as the description only when the two cited lines sit on
    /// one visual row on either side of an item-code/description column boundary. Exactly one
    /// header band must contain both an item-code heading and a description heading, with the item
    /// heading's center more than 20 left of the description heading's. The boundary is the
    /// midpoint of the two centers; with centers 100 and 300 it is 200. The code line must end
    /// before 200 and the description line must start after it.
    /// </summary>
    private static string? SeparateCitedDescriptionCell(
        LineItemRow row,
        PageResult source,
        IReadOnlyList<int> indexes)
    {
        if (indexes.Count != 2)
        {
            return null;
        }
        var page = LineItemGrounding.For([source]).Indexed[0];
        if (!page.SourceIndexesValid)
        {
            return null;
        }
        var bands = page.Rows;
        var location = bands
            .Select(band => new
            {
                Band = band,
                HeaderLeft = HeaderCenter(band.OrderBy(line => line.Left).ToList(),
                    ["item", "itemno", "itemnumber", "partno", "partnumber", "sku"]),
                HeaderRight = HeaderCenter(band.OrderBy(line => line.Left).ToList(), ["description"])
            })
            .Where(header => header.HeaderLeft.HasValue && header.HeaderRight.HasValue)
            .ToList();
        // No header band, several header bands, or headings that are too close or in reverse order
        // all reject the split.
        if (location.Count != 1 ||
            location[0].HeaderLeft!.Value + 20d >= location[0].HeaderRight!.Value)
        {
            return null;
        }
        var citedLines = bands
            .Where(band => indexes.All(index => band.Any(line => line.SourceIndex == index)))
            .Select(band => band.Where(line => indexes.Contains(line.SourceIndex))
                .OrderBy(line => line.Left)
                .ToList())
            .ToList();
        // Both cited lines must fall in the same band and be the only cited lines there; after
        // sorting by Left, the first is taken as the code.
        if (citedLines.Count != 1 || citedLines[0].Count != 2)
        {
            return null;
        }

        var code = citedLines[0][0];
        var description = citedLines[0][1];
        var boundary = (location[0].HeaderLeft!.Value + location[0].HeaderRight!.Value) / 2d;
        // The code line must lie below the header band's lowest edge. Removing the code from the
        // row's description must also leave text that matches the description line once both are
        // collapsed.
        if (code.CenterY <= location[0].Band.Max(line => line.CenterY + line.Height / 2d) ||
            code.Left + code.Width >= boundary ||
            description.Left <= boundary ||
            !TryRemovePrintedItemPrefix(row.Description, code.Text, description.Text, out var silverDescription) ||
            !CollapseForAgreement(silverDescription).Equals(
                CollapseForAgreement(description.Text), StringComparison.Ordinal))
        {
            return null;
        }
        return description.Text;
    }

    /// <summary>
    /// Strips a printed item code from descriptions, a whole page at a time. Only pages with at
    /// least eight cited rows are considered, and only when the page prints at most one line-item
    /// header, or no header but a dense cited body. One row that cannot be proved on a page cancels
    /// that whole page. Passing pages then face statistical gates before any description is
    /// rewritten.
    /// </summary>
    internal static IReadOnlyList<LineItemRow> ApplyProvedPrintedItemCodeDescriptions(
        IReadOnlyList<LineItemRow> rows,
        IReadOnlyList<PageResult> pages,
        IReadOnlySet<int>? protectedIndexes = null)
    {
        if (rows.Count < 8 || pages.Count == 0)
        {
            return rows;
        }

        var sourceByNumber = pages.GroupBy(page => page.Number)
            .Where(group => group.Count() == 1)
            .ToDictionary(group => group.Key, group => group.Single());
        // Duplicate page numbers are dropped from the dictionary, which leaves it smaller than
        // pages, and then nothing is changed.
        if (sourceByNumber.Count != pages.Count)
        {
            return rows;
        }

        LineItemRow[]? corrected = null;
        foreach (var page in rows.Select((row, index) => (Row: row, Index: index))
                     .GroupBy(entry => entry.Row.CellEvidence?.PageNumber ?? entry.Row.PageNumber))
        {
            var entries = page.ToList();
            if (entries.Count < 8 ||
                !sourceByNumber.TryGetValue(page.Key, out var source))
            {
                continue;
            }

            var headers = PrintedLineItemHeaderCount(source);
            if (headers > 1 || (headers == 0 && !HasDenseCitedLineItemBody(entries, source)))
            {
                continue;
            }

            var proposals = new List<(int Index, string SanitizedDescription)>(entries.Count);
            var intrinsicCodes = new List<string>(entries.Count);
            var balancedRows = 0;
            var factorRows = 0;
            var citedBodyIsAdmitted = true;
            foreach (var (row, index) in entries)
            {
                var citation = row.CellEvidence;
                var descriptionIndexes = citation?.DescriptionLineIndexes.Distinct().ToArray() ?? [];
                var amountIndexes = citation?.AmountLineIndexes.Distinct().ToArray() ?? [];
                // A row is admitted only when it is unprotected and unverified and cites one
                // in-range description line and at most one in-range amount line. It must also
                // have an amount, and its description and the cited line must both split into a
                // code and text that agree after collapsing.
                if ((protectedIndexes?.Contains(index) == true ||
                     row.Verified ||
                     citation?.PageNumber != source.Number ||
                     descriptionIndexes.Length != 1 ||
                     descriptionIndexes[0] < 0 ||
                     descriptionIndexes[0] >= source.Lines.Count ||
                     amountIndexes.Length > 1 ||
                     amountIndexes.Any(index => index < 0 || index >= source.Lines.Count) ||
                     row.Amount is null ||
                     !TrySplitPrintedItemCode(row.Description, out var printedCode, out var silverDescription) ||
                     !TrySplitPrintedItemCode(source.Lines[descriptionIndexes[0]].Text, out var cellCode, out var writtenDescription) ||
                     !CollapseForAgreement(printedCode).Equals(CollapseForAgreement(cellCode), StringComparison.Ordinal) ||
                     !CollapseForAgreement(silverDescription).Equals(CollapseForAgreement(writtenDescription), StringComparison.Ordinal)))
                {
                    citedBodyIsAdmitted = false;
                    break;
                }

                proposals.Add((index, silverDescription));
                intrinsicCodes.Add(printedCode);
                if (amountIndexes.Length == 1)
                {
                    factorRows++;
                }
                if (row.ArithmeticValidated)
                {
                    balancedRows++;
                }
            }
            if (!citedBodyIsAdmitted)
            {
                continue;
            }

            // The gates need at least six distinct codes and no code longer than five characters,
            // and at least three quarters of the codes must be four characters or fewer. There
            // must also be a recurring code family, at least four fifths of the rows must have one
            // amount line, and at least half must be arithmetically validated. With 10 rows this
            // means at least 8 short codes, 8 amount-cited rows and 5 balanced rows.
            var distinct = intrinsicCodes.Distinct(StringComparer.Ordinal).Count();
            var longCodes = intrinsicCodes.Count(code => ItemCodeCharacterCount(code) <= 4);
            if (distinct < 6 ||
                intrinsicCodes.Any(code => ItemCodeCharacterCount(code) > 5) ||
                longCodes * 4 < intrinsicCodes.Count * 3 ||
                RecurringPrintedItemCodeFamilyCount(intrinsicCodes) < 1 ||
                factorRows * 5 < entries.Count * 4 ||
                balancedRows * 2 < entries.Count)
            {
                continue;
            }

            // A single copy is shared by every page that passes, and it is made only when the
            // first page passes.
            corrected ??= rows.ToArray();
            foreach (var proposal in proposals)
            {
                corrected[proposal.Index] = corrected[proposal.Index] with
                {
                    Description = proposal.SanitizedDescription
                };
            }
        }

        return corrected ?? rows;
    }

    private static bool HasDenseCitedLineItemBody(
        IReadOnlyList<(LineItemRow Row, int Index)> entries,
        PageResult page)
    {
        if (entries.Count < 8)
        {
            return false;
        }

        var descriptionStarts = new List<int>(entries.Count);
        var completeRows = 0;
        foreach (var (row, _) in entries)
        {
            if (row.CellEvidence is not { } citation ||
                citation.PageNumber != page.Number)
            {
                return false;
            }

            var description = citation.DescriptionLineIndexes.Distinct().ToArray();
            if (description.Length != 1 || description[0] < 0 || description[0] >= page.Lines.Count)
            {
                return false;
            }
            descriptionStarts.Add(description[0]);

            var quantity = citation.QuantityLineIndexes.Distinct().ToArray();
            var unitPrice = citation.UnitPriceLineIndexes.Distinct().ToArray();
            var amount = citation.AmountLineIndexes.Distinct().ToArray();
            if (quantity.Length == 1 &&
                unitPrice.Length == 1 &&
                amount.Length == 1 &&
                quantity[0] == description[0] + 1 &&
                unitPrice[0] == description[0] + 2 &&
                amount[0] == description[0] + 3)
            {
                completeRows++;
            }
        }

        // The stride is checked in row order, so rows out of order, or a skipped or repeated line,
        // fail the check.
        var repeatedCellOrder =
            descriptionStarts.Zip(descriptionStarts.Skip(1), (left, right) => right - left)
                .All(stride => stride == 4);
        return repeatedCellOrder && completeRows * 5 >= entries.Count * 4;
    }
}
