/*
 * Decides whether parsed line-item rows need help from a supplemental table reading, and then
 * checks a returned proposal row by row, accepting new numbers only where they trace back to OCR
 * words on the page and balance arithmetically. NeedsStructureHelp flags unresolved rows.
 * TablePages narrows the pages sent with a request. Evaluate later accepts a proposal scoped
 * either to every page or to that narrowed set. Rows are paired by index, and each unresolved row
 * passes identity, page binding, cell trace, overlap, decimal and balance checks in that order.
 * Accepted rows replace entries in a copy of the current list, and Apply returns only that
 * recovery or null.
 */
namespace ZaldaRen.DocumentEngine;

internal static class SupplementalTableGate
{
    /// <summary>
    /// Number of pages added on each side of the span the rows occupy, counted by position in the
    /// page list.
    /// </summary>
    internal const int TableNeighbourPages = 1;
    /// <summary>
    /// Minimum count of letters and digits a normalized current description needs before it can
    /// identify a row.
    /// </summary>
    private const int DescriptionAnchorMinimum = 4;
    /// <summary>
    /// Notes that a proposed description may carry after the current one; they are stored in
    /// NormalizeIdentity form so the normalized suffix can be looked up directly.
    /// </summary>
    private static readonly HashSet<string> AllowedAppendOnlyNotes =
        new(new[]
        {
            "Backordered from prior release",
            "Contract price - do not adjust",
            "Includes environmental fee",
            "Per master agreement 2024-117",
            "Serial numbers on packing list",
            "Substituted per buyer approval"
        }.Select(NormalizeIdentity), StringComparer.Ordinal);

    /// <summary>
    /// True when at least one row is unverified and also lacks arithmetic validation or any of
    /// quantity, unit price or amount; this is the same test Evaluate uses to count a row as
    /// eligible.
    /// </summary>
    internal static bool NeedsStructureHelp(
        IReadOnlyList<LineItemRow> rows) =>
        rows.Count > 0 && rows.Any(row =>
            !row.Verified &&
            (!row.ArithmeticValidated || !row.Quantity.HasValue ||
             !row.UnitPrice.HasValue || !row.Amount.HasValue));

    /// The pages a supplemental request carries: the pages the parsed
    /// rows were found on, widened by one neighbouring page each side.
    ///
    /// Returns `pages` unchanged when the bound cannot be given (rows
    /// without text evidence, or with an unknown page number).
    internal static IReadOnlyList<PageResult> TablePages(
        IReadOnlyList<PageResult> pages, IReadOnlyList<LineItemRow> rows)
    {
        // With nothing to bound, the full page list is the scope.
        if (rows.Count == 0 || pages.Count == 0)
        {
            return pages;
        }
        // These hold the lowest and highest positions in the page list, not page numbers.
        var first = int.MaxValue;
        var last = -1;
        foreach (var row in rows)
        {
            // A row with neither line evidence nor cell evidence gives no reason to trust its
            // page, so no narrowing is done.
            if (row.EvidenceLineIndexes.Count == 0 && row.CellEvidence is null)
            {
                return pages;
            }

            // Linear search by page number, taking the first match if numbers repeat.
            var position = -1;
            for (var i = 0; i < pages.Count; i++)
            {
                if (pages[i].Number == row.PageNumber)
                {
                    position = i;
                    break;
                }
            }
            if (position < 0)
            {
                return pages;
            }
            first = Math.Min(first, position);
            last = Math.Max(last, position);
        }

        // Example: rows at positions 2 and 3 of six pages give from 1 and through 4, so positions
        // 1 to 4 are returned; a span that reaches both ends returns the original list.
        var from = Math.Max(0, first - TableNeighbourPages);
        var through = Math.Min(pages.Count - 1, last + TableNeighbourPages);
        return from == 0 && through == pages.Count - 1
            ? pages
            : pages.Skip(from).Take(through - from + 1).ToList();
    }

    internal static SupplementalTableRecovery? Apply(
        IReadOnlyList<LineItemRow> currentRows,
        SupplementalTableResult? proposal,
        IReadOnlyList<PageResult> pages) =>
        Evaluate(currentRows, proposal, pages).Recovery;

    internal static SupplementalTableDecision Evaluate(
        IReadOnlyList<LineItemRow> currentRows,
        SupplementalTableResult? proposal,
        IReadOnlyList<PageResult> pages)
    {
        if (proposal is null)
        {
            // Refused is a local function declared further down and reports zero eligible and zero
            // refused rows.
            return Refused("proposal-missing");
        }
        if (currentRows.Count == 0)
        {
            return Refused("current-rows-empty");
        }
        // Rows are compared by index, so the two lists must be the same length.
        if (currentRows.Count != proposal.Rows.Count)
        {
            return Refused("row-count-mismatch");
        }
        if (pages.Count == 0)
        {
            return Refused("pages-empty");
        }
        // The proposal scopes either every page or the pages TablePages
        // carries for the parsed rows.
        if (!proposal.SourcePageNumbers.SequenceEqual(pages.Select(page => page.Number)))
        {
            // The proposal did not cover every page, so it must match exactly the pages TablePages
            // would have sent for these rows.
            var carried = TablePages(pages, currentRows);
            if (!proposal.SourcePageNumbers.SequenceEqual(carried.Select(page => page.Number)))
            {
                return Refused("source-page-set-mismatch");
            }
            // From here on, page lookups are limited to the carried pages.
            pages = carried;
        }
        // Repeated page numbers would make the dictionary below throw, so they are refused here.
        if (pages.Select(page => page.Number).Distinct().Count() != pages.Count)
        {
            return Refused("page-numbers-not-unique");
        }

        var pageByNumber = pages.ToDictionary(page => page.Number);
        // Accepted rows are written into this copy; currentRows itself is not modified.
        var next = currentRows.ToArray();
        var recovered = 0;
        var eligible = 0;
        var refused = 0;
        // Only the first rejection reason and its row index are kept, while refused counts every
        // rejection.
        string? firstRejection = null;
        int? firstRejectedRow = null;

        SupplementalTableDecision Refused(string reason) =>
            new(null, reason, null, currentRows.Count,
                proposal?.Rows.Count ?? 0, 0, 0);

        void Reject(string reason, int rowIndex)
        {
            firstRejection ??= reason;
            firstRejectedRow ??= rowIndex;
            refused++;
        }

        for (var index = 0; index < currentRows.Count; index++)
        {
            var current = currentRows[index];
            var source = proposal.Rows[index];
            // Rows that are already resolved are skipped and are not counted as eligible.
            if (current.Verified || (current.ArithmeticValidated &&
                current.Quantity.HasValue && current.UnitPrice.HasValue &&
                current.Amount.HasValue))
            {
                continue;
            }
            eligible++;
            if (!UniqueRowIdentity(currentRows, proposal.Rows, index))
            {
                Reject("row-identity-refused", index);
                continue;
            }
            // The row's page must be among the pages in scope.
            if (!pageByNumber.TryGetValue(current.PageNumber, out var page))
            {
                Reject("row-page-binding-refused", index);
                continue;
            }
            // Existing cell evidence must point to the same page as the row.
            if (current.CellEvidence is { } evidenceForPage &&
                evidenceForPage.PageNumber != current.PageNumber)
            {
                Reject("row-page-binding-refused", index);
                continue;
            }
            // All four proposed cells must rebuild from OCR words on that page. The description is
            // compared as text and the other three as numbers. The out lists are all assigned when
            // every check passes.
            if (!TryValidateCell(source.Description, page, false,
                    out var descriptionLines) ||
                !TryValidateCell(source.Quantity, page, true,
                    out var quantityLines) ||
                !TryValidateCell(source.UnitPrice, page, true,
                    out var unitPriceLines) ||
                !TryValidateCell(source.Amount, page, true,
                    out var amountLines))
            {
                Reject("row-cell-trace-refused", index);
                continue;
            }
            if (!CellsAreDistinct(source))
            {
                Reject("row-cell-overlap-refused", index);
                continue;
            }
            // The cell text is parsed here; TryValidateCell has already shown that it equals the
            // joined words.
            if (ParseDecimal(source.Quantity.Text) is not { } quantity ||
                ParseDecimal(source.UnitPrice.Text) is not { } unitPrice ||
                ParseDecimal(source.Amount.Text) is not { } amount)
            {
                Reject("row-decimal-refused", index);
                continue;
            }
            if (!Balances(quantity, unitPrice, amount))
            {
                Reject("row-balance-refused", index);
                continue;
            }

            var cellEvidence = new LineItemCellEvidence(
                current.PageNumber, descriptionLines, quantityLines,
                unitPriceLines, amountLines);
            // Line indexes from all four cells are merged, deduplicated and sorted ascending.
            var combined = quantityLines
                .Concat(unitPriceLines)
                .Concat(amountLines)
                .Concat(descriptionLines)
                .Distinct()
                .OrderBy(value => value)
                .ToList();
            var updated = current with
            {
                Quantity = quantity,
                UnitPrice = unitPrice,
                Amount = amount,
                ArithmeticValidated = true,
                EvidenceLineIndexes = combined,
                Source = "supplemental-table-numeric:tableformer",
                CellEvidence = cellEvidence
            };
            // Record equality decides whether anything changed; an unchanged row counts as
            // refused.
            if (updated == current)
            {
                Reject("row-no-change", index);
                continue;
            }
            next[index] = updated;
            recovered++;
        }

        // Recovery stays null when no row was accepted, even if rows were eligible.
        var recovery = recovered == 0
            ? null
            : new SupplementalTableRecovery(next, recovered);
        // With no eligible rows, the decision carries the no-eligible-rows reason instead of a
        // rejection.
        if (eligible == 0)
        {
            return new SupplementalTableDecision(
                null, "no-eligible-rows", null,
                currentRows.Count, proposal.Rows.Count, 0, 0);
        }
        return new SupplementalTableDecision(
            recovery, firstRejection, firstRejectedRow, currentRows.Count,
            proposal.Rows.Count, eligible, refused);
    }

    /// <summary>
    /// The paired descriptions must be compatible. The current description must match exactly one
    /// proposed row, and the proposed description exactly one current row. For example, two current
    /// rows both reading "widget" give rowMatches 2 and are refused.
    /// </summary>
    private static bool UniqueRowIdentity(
        IReadOnlyList<LineItemRow> current,
        IReadOnlyList<SupplementalTableRow> proposed,
        int index)
    {
        var currentDescription = current[index].Description;
        var proposedDescription = proposed[index].Description.Text;
        if (!DescriptionCompatible(currentDescription, proposedDescription))
        {
            return false;
        }

        // This count includes the paired row itself, so a value of 1 means no other proposed row
        // matches.
        var sourceMatches = proposed.Count(row =>
            DescriptionCompatible(currentDescription, row.Description.Text));
        var rowMatches = current.Count(row =>
            DescriptionCompatible(row.Description, proposedDescription));
        return sourceMatches == 1 && rowMatches == 1;
    }

    private static bool DescriptionCompatible(
        string currentValue, string proposedValue)
    {
        var current = NormalizeIdentity(currentValue);
        var proposed = NormalizeIdentity(proposedValue);
        var anchorLength = current.Count(char.IsLetterOrDigit);
        // For example, "12" or "1234" fails, because an anchor needs at least four letters or
        // digits and at least one letter.
        if (current.Length == 0 || proposed.Length == 0 ||
            anchorLength < DescriptionAnchorMinimum ||
            !current.Any(char.IsLetter))
        {
            return false;
        }
        if (current.Equals(proposed, StringComparison.Ordinal))
        {
            return true;
        }
        // Both strings are single-spaced after normalization, so a note must follow after exactly
        // one space.
        if (!proposed.StartsWith(current + " ", StringComparison.Ordinal))
        {
            return false;
        }
        // Example: current "bolt m8" and proposed "bolt m8 includes environmental fee" leave the
        // suffix "includes environmental fee", which is in the set.
        return AllowedAppendOnlyNotes.Contains(
            proposed[(current.Length + 1)..]);
    }

    private static bool TryValidateCell(
        SupplementalTableCell cell,
        PageResult page,
        bool numeric,
        out IReadOnlyList<int> lineIndexes)
    {
        // The out list is set to empty first so every failure path returns it empty.
        lineIndexes = Array.Empty<int>();
        if (cell.PageNumber != page.Number ||
            string.IsNullOrWhiteSpace(cell.Text) ||
            !ValidBox(cell.Box, page) ||
            cell.RetainedWordIndexes.Count == 0 ||
            cell.RetainedWordIndexes.Distinct().Count() !=
                cell.RetainedWordIndexes.Count)
        {
            return false;
        }
        // The word's original index is kept to break ties in reading order.
        var words = new List<(OcrWord Word, int Index)>();
        foreach (var index in cell.RetainedWordIndexes)
        {
            if (index < 0 || index >= page.Words.Count)
            {
                return false;
            }
            var word = page.Words[index];
            // Each word must sit on a known line, have a box on the page and have its centre
            // inside the cell box.
            if (word.LineIndex < 0 || word.LineIndex >= page.Lines.Count ||
                !ValidBox(word.Box, page) || !CenterInside(word.Box, cell.Box))
            {
                return false;
            }
            words.Add((word, index));
        }
        // Words are joined in reading order: by line, then left edge, then index.
        var ordered = words
            .OrderBy(item => item.Word.LineIndex)
            .ThenBy(item => item.Word.Box.X)
            .ThenBy(item => item.Index)
            .Select(item => item.Word.Text);
        var source = string.Join(' ', ordered);
        // Numeric cells compare parsed values, so "1,000.00" and "1000" agree. Text that does not
        // parse fails.
        var equal = numeric
            ? ParseDecimal(cell.Text) is { } expected &&
              ParseDecimal(source) == expected
            : NormalizeStrict(cell.Text).Equals(
                NormalizeStrict(source), StringComparison.Ordinal);
        if (!equal)
        {
            return false;
        }
        lineIndexes = words
            .Select(item => item.Word.LineIndex)
            .Distinct()
            .Order()
            .ToList();
        // Because RetainedWordIndexes was non-empty, at least one line index is present here.
        return lineIndexes.Count > 0;
    }

    private static bool CellsAreDistinct(SupplementalTableRow row)
    {
        var cells = new[]
        {
            row.Description, row.Quantity, row.UnitPrice, row.Amount
        };
        // Two cells sharing the same page and box geometry are refused.
        if (cells
            .Select(cell => $"{cell.PageNumber}:{cell.Box.X}:{cell.Box.Y}:" +
                            $"{cell.Box.Width}:{cell.Box.Height}")
            .Distinct(StringComparer.Ordinal)
            .Count() != cells.Length)
        {
            return false;
        }
        // A word index on a page may belong to only one of the four cells.
        var words = new HashSet<string>(StringComparer.Ordinal);
        foreach (var cell in cells)
        {
            foreach (var index in cell.RetainedWordIndexes)
            {
                if (!words.Add($"{cell.PageNumber}:{index}"))
                {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Sums are widened to long so that a large X plus Width cannot overflow int.
    /// </summary>
    private static bool ValidBox(OcrBox box, PageResult page) =>
        box.X >= 0 && box.Y >= 0 && box.Width > 0 && box.Height > 0 &&
        page.PixelWidth > 0 && page.PixelHeight > 0 &&
        (long)box.X + box.Width <= page.PixelWidth &&
        (long)box.Y + box.Height <= page.PixelHeight;

    private static bool CenterInside(OcrBox word, OcrBox cell)
    {
        // Doubled coordinates keep the centre an integer: X 10 with Width 5 gives 25, standing for
        // 12.5, which is compared with the doubled cell edges.
        var centerX = (long)word.X * 2 + word.Width;
        var centerY = (long)word.Y * 2 + word.Height;
        return centerX >= (long)cell.X * 2 &&
               centerX <= ((long)cell.X + cell.Width) * 2 &&
               centerY >= (long)cell.Y * 2 &&
               centerY <= ((long)cell.Y + cell.Height) * 2;
    }

    private static decimal? ParseDecimal(string value)
    {
        // FormKC folds compatibility characters such as full-width digits to their ASCII forms.
        var text = value.Normalize(System.Text.NormalizationForm.FormKC).Trim();
        if (text.Length == 0 || !text.Any(char.IsAsciiDigit))
        {
            return null;
        }
        // A pair of parentheses anywhere marks the value as negative.
        var negative = text.Contains('(') && text.Contains(')');
        // Only digits, separators and signs are kept, so currency symbols and letters are dropped.
        var digits = new string(text.Where(character =>
            char.IsAsciiDigit(character) ||
            character is ',' or '.' or '+' or '-').ToArray());
        if (digits.Length == 0)
        {
            return null;
        }
        // A leading minus also makes the value negative; after that, all signs are removed.
        negative = negative || digits.StartsWith("-", StringComparison.Ordinal);
        digits = digits.Replace("+", string.Empty, StringComparison.Ordinal)
            .Replace("-", string.Empty, StringComparison.Ordinal);
        if (digits.Length == 0)
        {
            return null;
        }

        var comma = digits.LastIndexOf(',');
        var dot = digits.LastIndexOf('.');
        // If both separators appear, the later one is the decimal point. A lone comma is decimal
        // only when 1 or 2 digits follow it, and a lone dot is always decimal. So "1.234,5" gives
        // 1234.5, "1,234" gives 1234 and "1.234" gives 1.234.
        char? decimalSeparator = comma >= 0 && dot >= 0
            ? (comma > dot ? ',' : '.')
            : comma >= 0 && digits.Length - comma - 1 is 1 or 2
                ? ','
                : dot >= 0
                    ? '.'
                    : null;
        string integer;
        string fraction;
        if (decimalSeparator is { } separator)
        {
            var index = digits.LastIndexOf(separator);
            integer = digits[..index];
            fraction = digits[(index + 1)..];
        }
        else
        {
            integer = digits;
            fraction = string.Empty;
        }
        // Any separators left in the integer part are thousands grouping and are removed.
        integer = integer.Replace(",", string.Empty, StringComparison.Ordinal)
            .Replace(".", string.Empty, StringComparison.Ordinal);
        fraction = fraction.Replace(",", string.Empty, StringComparison.Ordinal)
            .Replace(".", string.Empty, StringComparison.Ordinal);
        // A value such as ".5" has an empty integer part, which becomes "0.5".
        if (integer.Length == 0)
        {
            integer = "0";
        }
        // The fraction is capped at 28 digits, the largest scale decimal supports.
        if (!integer.All(char.IsAsciiDigit) ||
            (fraction.Length > 0 && !fraction.All(char.IsAsciiDigit)) ||
            fraction.Length > 28)
        {
            return null;
        }
        var signedText = fraction.Length == 0 ? integer : integer + "." + fraction;
        // Only a decimal point is allowed here because the sign has already been handled
        // separately.
        if (!decimal.TryParse(signedText,
                System.Globalization.NumberStyles.AllowDecimalPoint,
                System.Globalization.CultureInfo.InvariantCulture,
                out var parsed))
        {
            return null;
        }
        return negative ? -parsed : parsed;
    }

    private static bool Balances(
        decimal quantity, decimal unitPrice, decimal amount)
    {
        // Multiplying can overflow decimal, and that case counts as not balancing.
        try
        {
            // Both sides are rounded to cents, away from zero. For example, 3 × 1.333 = 3.999
            // rounds to 4.00 and matches an amount of 4.00.
            return decimal.Round(
                    quantity * unitPrice, 2, MidpointRounding.AwayFromZero) ==
                decimal.Round(amount, 2, MidpointRounding.AwayFromZero);
        }
        catch (OverflowException)
        {
            return false;
        }
    }

    /// <summary>
    /// The text is folded with FormKC, trimmed and lowercased, and each run of whitespace becomes
    /// one space, because splitting with a null separator array splits on whitespace.
    /// </summary>
    private static string NormalizeStrict(string value) =>
        string.Join(' ', value.Normalize(System.Text.NormalizationForm.FormKC)
            .Trim().ToLowerInvariant()
            .Split(default(char[])!, StringSplitOptions.RemoveEmptyEntries));

    private static string NormalizeIdentity(string value)
    {
        // Dash variants become a hyphen. Then every run of characters that are not letters or
        // digits becomes a single space between tokens, so "Bolt, M8 – zinc" gives "bolt m8 zinc".
        var normalized = NormalizeStrict(value)
            .Replace('‐', '-').Replace('‑', '-').Replace('‒', '-')
            .Replace('–', '-').Replace('—', '-').Replace('―', '-');
        var output = new System.Text.StringBuilder(normalized.Length);
        var needsSpace = false;
        foreach (var character in normalized)
        {
            if (char.IsLetterOrDigit(character))
            {
                // The length check stops a leading space, and because a space is only added before
                // a letter or digit, no trailing space is added.
                if (needsSpace && output.Length > 0)
                {
                    output.Append(' ');
                }
                output.Append(character);
                needsSpace = false;
            }
            else
            {
                needsSpace = true;
            }
        }
        return output.ToString();
    }
}
