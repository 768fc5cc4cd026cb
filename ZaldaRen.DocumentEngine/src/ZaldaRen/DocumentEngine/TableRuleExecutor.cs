/*
 * Turns bands of positioned words on one or more pages into line-item rows, following a declared
 * table rule, and then grades those rows. Execute finds each page's start and end bands and splits
 * every band between them into cells through Cells. Keyed bands become drafts, unkeyed wrap lines
 * are folded into a nearby draft, and each draft's description parts are put in reading order. The
 * rows then go to Check for row arithmetic, missing cells and a sum against a closing band or
 * total hints, and Execute adds its own layout flags. Across pages, one call carries the open
 * flag, the last header band and the latest closing band.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Runs one declared <see cref="TableRule"/> over parsed ink. Numbers are read only through
/// <see cref="TableNumbers"/> and arithmetic is decimal. Rows that fail their checks are
/// returned together with the reasons found.
/// </summary>
internal static class TableRuleExecutor
{
    /// <summary>Marks a <see cref="FinalAnswer"/> field as produced by this path.</summary>
    internal const string SourcePrefix = "table-rule:";

    /// <summary>
    /// A fraction of the page's height. It is the largest spread allowed between the starts of
    /// descriptions on one page. It is also the row gap used when a page has too few rows to
    /// measure one.
    /// </summary>
    internal const double RaggedTolerance = 0.03d;

    /// <summary>
    /// Order matters: RolesOf yields the roles present in this order.
    /// </summary>
    private static readonly string[] NumericRoles = ["quantity", "unitPrice", "amount"];

    internal static TableRuleResult Execute(TableRule rule, IReadOnlyList<TablePage> pages, string? layout,
        IReadOnlyList<decimal>? totalHints = null)
    {
        // A rule bound to a layout declines when the layout differs; a null layout is compared as
        // "unrecognised", so such a rule never runs on it.
        if (rule.Layout is not null && rule.Layout != (layout ?? "unrecognised"))
        {
            return Decline("layout");
        }

        var drafts = new List<Draft>();
        // Overwritten by each page that finds an end band, so the last closing band seen is the
        // one checked against the sum.
        TableBand? rowsClosing = null;
        // Carried forward so a continuation page without its own start band still has a header for
        // header-mode columns.
        TableBand? lastHeader = null;
        var rowsOpened = false;
        var cutOff = false;

        foreach (var page in pages)
        {
            var bands = page.Bands;
            int startIndex;
            bool started;
            if (rule.StartText.Length > 0)
            {
                startIndex = -1;
                for (var b = 0; b < bands.Count; b++)
                {
                    // An exact start compares the band key with its first and last characters
                    // dropped.
                    if (rule.StartExact
                        ? bands[b].Key[1..^1].AsSpan().SequenceEqual(rule.StartText.AsSpan())
                        : TableRuleText.Contains(bands[b], rule.StartText))
                    {
                        startIndex = b;
                        break;
                    }
                }

                started = startIndex >= 0;
            }
            else
            {
                // Without start text, only the first page that gets here starts; later pages can
                // only continue.
                started = !rowsOpened;
                // Rows begin after the bands whose Mid lies above StartY. For example, three such
                // bands give startIndex 2 and rows from band 3; none gives -1 and rows from band
                // 0.
                startIndex = started ? bands.Count(band => band.Mid < rule.StartY) - 1 : -1;
            }

            if (!started)
            {
                // A page without its own start only continues a table that is already open.
                if (!rowsOpened || !rule.ContinueFromTop)
                {
                    continue;
                }

                startIndex = -1;
            }

            var headerBand = startIndex >= 0 ? bands[startIndex] : lastHeader;
            lastHeader = headerBand;
            var endIndex = bands.Count;
            var sawNumbers = false;
            for (var b = startIndex + 1; b < bands.Count; b++)
            {
                var band = bands[b];
                // End texts are only tested once an earlier band carried a digit, so a heading
                // that repeats an end word cannot close an empty table. A band is tested before
                // its own digits are counted. With no end texts, the first band below EndY closes
                // the table from the first row on.
                if (sawNumbers || rule.EndTexts.Count == 0)
                {
                    if (rule.EndTexts.Count > 0
                        ? rule.EndTexts.Any(text => TableRuleText.Contains(band, text))
                        : band.Mid > rule.EndY)
                    {
                        endIndex = b;
                        break;
                    }
                }

                sawNumbers |= band.Words.Any(w => w.Text.Any(char.IsDigit));
            }

            // Set even when no rows follow, so a later empty result declines as "no-rows" rather
            // than "no-start".
            rowsOpened = true;
            if (endIndex < bands.Count)
            {
                rowsClosing = bands[endIndex];
            }

            var marked = new List<(TableBand Band, BandCells Cells, bool Keyed)>();
            for (var b = startIndex + 1; b < endIndex; b++)
            {
                var band = bands[b];
                // Skipped bands are dropped before keying, so they neither make rows nor merge as
                // wraps.
                if (rule.SkipTexts.Any(text => TableRuleText.Contains(band, text)))
                {
                    continue;
                }

                var cells = Cells(rule, band, headerBand);
                if (cells is null)
                {
                    // One band whose columns cannot be resolved declines the whole table, not just
                    // that row.
                    return Decline("column");
                }

                cutOff |= cells.Cut;
                // In line mode any band with words is a row; otherwise a band is a row only when
                // its key role read as a number.
                marked.Add((band, cells, rule.RowMode == "line"
                    ? band.Words.Count > 0
                    : cells.Numbers.ContainsKey(rule.KeyRole)));
            }

            var rows = new List<(int Index, Draft Draft)>();
            foreach (var ((band, cells, keyed), index) in marked.Select((item, index) => (item, index)))
            {
                if (!keyed)
                {
                    continue;
                }

                var draft = new Draft(page.Number, band.Mid);
                foreach (var (role, value) in cells.Numbers)
                {
                    draft.Numbers[role] = value;
                }

                draft.PriceUnits = cells.PriceUnits;
                Deductions(draft, band, cells);
                // The description words are found back on the band by their text, so the
                // description's horizontal extent is known. Without any match it defaults to the
                // full width, 0 to 1.
                var described = cells.Description.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.Ordinal);
                var text = band.Words.Where(w => described.Contains(w.Text)).ToList();
                draft.DescriptionLeft = text.Count > 0 ? text.Min(w => w.Left) : 0d;
                draft.DescriptionRight = text.Count > 0 ? text.Max(w => w.Right) : 1d;
                // Wrap lines merged later get their text added to Parts, so Description itself is
                // only built after merging.
                var line = Describe(rule, cells.Description);
                if (line.Length > 0 && !TableRuleText.IsNote(rule, line))
                {
                    draft.Parts.Add((band.Mid, draft.DescriptionLeft, line));
                    var first = line.Split(' ', 2)[0];
                    // A first word that was shortened by prefix stripping is still found by its
                    // ending. Begins feeds the ragged-description check.
                    draft.Begins = text.Where(w => w.Text == first || w.Text.EndsWith(first, StringComparison.Ordinal)).Select(w => (double?)w.Left).FirstOrDefault();
                }

                rows.Add((index, draft));
            }

            // At this point LastMid is still each row's own band Mid, because no wraps have merged
            // yet.
            var gaps = rows.Zip(rows.Skip(1), (a, b) => b.Draft.LastMid - a.Draft.LastMid)
                .Where(d => d > 0).Order().ToList();
            // The upper median gap becomes the row pitch. For example, gaps 0.02, 0.025 and 0.05
            // give index 1, so 0.025; a pitch of 0.08 would clamp to 0.06.
            var tolerance = gaps.Count > 0 ? Math.Clamp(gaps[gaps.Count / 2], 0.012d, 0.06d) : RaggedTolerance;
            if (rule.MergeWraps && rows.Count > 0)
            {
                foreach (var (item, index) in marked.Select((item, index) => (item, index)))
                {
                    if (item.Keyed)
                    {
                        continue;
                    }

                    // When no row lies on a side, the tuple default has a null Draft, which the
                    // owner choice and the null check below handle.
                    var previous = rows.LastOrDefault(row => row.Index < index);
                    var next = rows.FirstOrDefault(row => row.Index > index);
                    // "above" gives a wrap to the row below it, "nearest" picks the closer row by
                    // Mid with ties going to the row above, and any other mode gives it to the row
                    // above.
                    var owner = rule.WrapMode switch
                    {
                        "above" => next.Draft,
                        "nearest" => previous.Draft is null ? next.Draft
                            : next.Draft is null || (item.Band.Mid - previous.Draft.LastMid) <= (next.Draft.LastMid - item.Band.Mid) ? previous.Draft : next.Draft,
                        _ => previous.Draft,
                    };
                    // With a pitch of 0.025 the reach is 1.6 × 0.025 + 0.004 = 0.044 of the page
                    // height.
                    if (owner is null || Math.Abs(item.Band.Mid - owner.LastMid) > 1.6d * tolerance + 0.004d)
                    {
                        continue; // A wrap belongs to the adjacent row; a distant one is not a wrap.
                    }
                    // Only words within the owner's description span are kept, with 0.012 of slack
                    // on the left and 0.08 on the right. When the band itself read numbers, words
                    // that read as numbers are dropped so figures do not join the text.
                    var acc = item.Band.Words.Where(w => w.Left >= owner.DescriptionLeft - 0.012d
                        && w.Center <= owner.DescriptionRight + 0.08d
                        && (item.Cells.Numbers.Count == 0
                            || TableNumbers.Read(w.Text, "number", false) is null)).ToList();
                    // Continuation lines are cleaned without the leading-word drop and prefix
                    // strip that only suit a row's first line.
                    var add = Describe(rule with { DropLeadingWords = 0, StripPrefix = null }, string.Join(' ', acc.Select(w => w.Text)));
                    if (add.Length > 0 && item.Cells.Description.Length > 0 && !TableRuleText.IsNote(rule, add))
                    {
                        owner.Parts.Add((item.Band.Mid, acc.Count > 0 ? acc.Min(w => w.Left) : 0d, add));
                        // LastMid tracks the lowest merged band, so a further wrap is measured
                        // from the last line it would follow.
                        owner.LastMid = item.Band.Mid > owner.LastMid ? item.Band.Mid : owner.LastMid;
                    }
                    foreach (var (role, value) in item.Cells.Numbers)
                    {
                        // TryAdd keeps the row's own figures; a wrap only fills roles the row
                        // lacked.
                        owner.Numbers.TryAdd(role, value);
                    }

                    // Deductions printed on a wrap line count for its owner even when its text was
                    // not added.
                    Deductions(owner, item.Band, item.Cells);
                }
            }

            foreach (var (_, draft) in rows)
            {
                // Parts read top to bottom; two parts on the same line read left to right.
                var parts = draft.Parts.OrderBy(part => part.Mid).ToList();
                for (var index = 1; index < parts.Count; index++)
                {
                    // A single pass of adjacent swaps: parts within 0.009 of each other in height
                    // count as one line.
                    if (Math.Abs(parts[index].Mid - parts[index - 1].Mid) < 0.009d
                        && parts[index].Left < parts[index - 1].Left)
                    {
                        (parts[index - 1], parts[index]) = (parts[index], parts[index - 1]);
                    }
                }

                draft.Description = string.Join(' ', parts.Select(part => part.Text));
                drafts.Add(draft);
            }
        }

        if (drafts.Count == 0)
        {
            // Declines only when no page produced a single row.
            return Decline(rowsOpened ? "no-rows" : "no-start");
        }

        var result = new List<LineItemRow>(drafts.Count);
        // Kept in draft order, so entry i matches result row i for the arithmetic and sum checks.
        var explained = drafts.Select(row => (row.PriceUnits, (IReadOnlyList<decimal>)row.Deductions)).ToArray();
        foreach (var (draft, index) in drafts.Select((d, i) => (d, i)))
        {
            // Collapses runs of spaces left by empty parts.
            var description = string.Join(' ', draft.Description.Split(' ', StringSplitOptions.RemoveEmptyEntries));
            result.Add(new LineItemRow(
                index + 1, description,
                Number("quantity"), Number("unitPrice"), Number("amount"),
                0.9d, false, draft.Page, [], false, SourcePrefix, null));
            continue;

            // Figures for roles the rule does not declare are read but left out of the row.
            decimal? Number(string role) => rule.Roles.Contains(role) && draft.Numbers.TryGetValue(role, out var value) ? value : null;
        }

        var (failed, authorized) = Check(result, rowsClosing, totalHints, explained);
        if (cutOff)
        {
            failed = [.. failed, "cut-text"];
        }

        if (rule.ColumnMode != "gaps")
        {
            // In gaps mode descriptions come from separate cells, so their start positions are not
            // compared.
            foreach (var page in drafts.Where(d => d.Begins is not null).GroupBy(d => d.Page))
            {
                // For example, starts at 0.10 and 0.14 on one page differ by 0.04, which exceeds
                // 0.03 and flags the table once.
                if (page.Count() >= 2 && page.Max(d => d.Begins!.Value) - page.Min(d => d.Begins!.Value) > RaggedTolerance)
                {
                    failed = [.. failed, "ragged-description"];
                    break;
                }
            }
        }

        if (rule.WordDescriptions && result.Any(row => TableRuleText.IsBareCode(row.Description)))
        {
            failed = [.. failed, "code-description"];
        }

        if (rule.CodeStarts is { } marker && result.Any(row => TableRuleText.CodeStart(row.Description) is { } code && !marker.Contains(code)))
        {
            failed = [.. failed, "code-start"];
        }

        // Flags a declared numeric column that no row filled, but only when some description is a
        // bare code, a sign that columns were misassigned.
        if (rule.Roles.FirstOrDefault(role => role != "description"
            && result.All(row => role switch
            {
                "quantity" => !row.Quantity.HasValue,
                "unitPrice" => !row.UnitPrice.HasValue,
                "amount" => !row.Amount.HasValue,
                _ => false,
            })) is not null && result.Any(row => TableRuleText.IsBareCode(row.Description)))
        {
            failed = [.. failed, "missing-column"];
        }

        // A table whose total was not confirmed and whose last row lies before the final page may
        // continue on pages that were never read.
        if (!SumChecked(failed, rowsClosing, totalHints) && drafts[^1].Page != pages[^1].Number)
        {
            failed = [.. failed, "unclosed"];
        }

        return new TableRuleResult(result, null, failed, authorized);
    }

    /// <summary>
    /// A decline carries no rows, one reason, no failures and no authorizations.
    /// </summary>
    private static TableRuleResult Decline(string why) => new(null, why, Array.Empty<string>(), 0);

    /// <summary>
    /// True when the sum check did not fail and there was something to check it against: a
    /// total hint, or a money figure on the closing band.
    /// </summary>
    private static bool SumChecked(IReadOnlyList<string> failed, TableBand? closing, IReadOnlyList<decimal>? hints)
    {
        return !failed.Contains("sum-to-subtotal")
            && (hints is { Count: > 0 } || closing is not null && closing.Words.Any(w => TableNumbers.Read(w.Text, "money", false) is not null));
    }

    /// <summary>
    /// priceUnits changes only when a unitPrice is read, so other roles leave the caller's value as
    /// it was.
    /// </summary>
    private static decimal? CellValue(TableRule rule, string role, string text, ref int priceUnits)
    {
        if (TableNumbers.Read(text, ShapeFor(rule, role), rule.RepairLookAlikes) is not { } value)
        {
            return null;
        }

        if (role == "unitPrice")
        {
            priceUnits = TableNumbers.PriceUnits(text);
        }

        // A printed negative is only honoured when the rule is signed; otherwise its magnitude is
        // kept.
        return rule.Signed && TableNumbers.PrintedNegative(text) ? -value : value;
    }

    /// <summary>
    /// Without a declared shape, quantity reads as a plain number and every other role reads as
    /// money.
    /// </summary>
    private static string ShapeFor(TableRule rule, string role)
        => rule.Shapes.TryGetValue(role, out var shape) ? shape : role == "quantity" ? "number" : "money";

    /// <summary>
    /// One band's cells. Ranges and header modes read the declared columns; the numbers and gaps
    /// modes read a grid with no cell borders and take the numbers from the right-hand edge.
    /// </summary>
    private static BandCells? Cells(TableRule rule, TableBand band, TableBand? header)
    {
        var numbers = new Dictionary<string, decimal>(StringComparer.Ordinal);
        switch (rule.ColumnMode)
        {
            // Column edges here are fractions of page width, the same scale as word positions.
            case "ranges" or "header":
            {
                var columns = rule.Columns;
                if (rule.ColumnMode == "header")
                {
                    // Each declared column is anchored to the header word that names it; a column
                    // whose label is not printed declines the band.
                    if (header is null)
                    {
                        return null;
                    }

                    var anchored = new List<TableRuleColumn>(columns.Count);
                    foreach (var column in columns)
                    {
                        if (LabelLeft(header, column.HeaderLabel) is not { } left)
                        {
                            return null;
                        }

                        // Header columns store offsets from the label's left edge. For example, a
                        // label at 0.40 with Left -0.02 and Right 0.08 gives 0.38 to 0.48.
                        anchored.Add(column with { Left = left + column.Left, Right = left + column.Right });
                    }

                    columns = anchored;
                }

                var parts = new List<string>();
                var texts = new Dictionary<string, StringBuilder>(StringComparer.Ordinal);
                // NaN when no column is a description; every comparison with it is then false, so
                // leftmost falls back to 1 and no word is ever marked cut.
                var describedFrom = columns.Where(c => c.Role == "description").Select(c => c.Left).DefaultIfEmpty(double.NaN).First();
                var leftmost = columns.Where(c => c.Role != "description" && c.Left > describedFrom).Select(c => c.Left).DefaultIfEmpty(1d).Min();
                var cut = false;
                foreach (var word in band.Words)
                {
                    // Number columns are matched first by word center. A description column needs
                    // the word's left edge at most 0.004 before its start and its center inside
                    // its end.
                    var column = columns.FirstOrDefault(c => c.Role != "description" && word.Center >= c.Left && word.Center <= c.Right)
                        ?? columns.FirstOrDefault(c => c.Role == "description" && word.Left >= c.Left - 0.004d && word.Center <= c.Right);
                    // A word with letters that falls in no column, left of the number columns and
                    // past the start of the description, is text the grid cut off.
                    if (column is null
                        && word.Text.Any(char.IsLetter)
                        && word.Center < leftmost
                        && (word.Left >= describedFrom || word.Right > describedFrom + 0.004d))
                    {
                        cut = true;
                    }

                    if (column is null)
                    {
                        continue;
                    }

                    if (column.Role == "description")
                    {
                        parts.Add(word.Text);
                    }
                    else
                    {
                        if (!texts.TryGetValue(column.Role, out var text))
                        {
                            text = new StringBuilder();
                            texts[column.Role] = text;
                        }

                        // Number column words are joined without spaces, so a figure split into
                        // separate words reads as one number.
                        text.Append(word.Text);
                    }
                }

                var priceUnits = 1;
                // A cell that does not read as its shape is left out, not stored as null.
                foreach (var (role, text) in texts)
                {
                    if (CellValue(rule, role, text.ToString(), ref priceUnits) is { } value)
                    {
                        numbers[role] = value;
                    }
                }

                return new BandCells(string.Join(' ', parts), numbers) { PriceUnits = priceUnits, Cut = cut };
            }

            case "numbers":
            {
                var words = band.Words;
                // Reads figures from the right-hand end: NumberRoles[0] names the rightmost
                // figure, NumberRoles[1] the next one to its left, and so on.
                var index = words.Count - 1;
                var taken = 0;
                var boundary = words.Count;
                var priceUnits = 1;
                while (index >= 0 && taken < rule.NumberRoles.Count)
                {
                    var role = rule.NumberRoles[taken];
                    if (CellValue(rule, role, words[index].Text, ref priceUnits) is { } value)
                    {
                        numbers[role] = value;
                        taken++;
                        boundary = index;
                    }
                    else if (numbers.Count == 0
                        || index <= 0 || words[index].Text.Length > 4 || words[index].Text.Any(char.IsDigit))
                    {
                        // Only a short word without digits between the figures is skipped.
                        break;
                    }

                    index--;
                }

                // The description is every word left of the leftmost figure read, including any
                // short word skipped there, or the whole band when no figure was read.
                return new BandCells(string.Join(' ', words.Take(numbers.Count == 0 ? words.Count : boundary).Select(w => w.Text)), numbers) { PriceUnits = priceUnits };
            }

            case "gaps":
            {
                var cells = new List<List<TableWord>>();
                foreach (var word in band.Words)
                {
                    // A new cell starts wherever the horizontal gap from the previous word's right
                    // edge exceeds rule.Gap.
                    if (cells.Count == 0 || word.Left - cells[^1][^1].Right > rule.Gap)
                    {
                        cells.Add([word]);
                    }
                    else
                    {
                        cells[^1].Add(word);
                    }
                }

                var taken = 0;
                var at = 1;
                var boundary = cells.Count;
                for (var index = cells.Count - 1; index >= 0 && taken < rule.NumberRoles.Count; index--)
                {
                    var role = rule.NumberRoles[taken];
                    // Cell words are joined without spaces before reading, as in ranges mode.
                    var text = string.Concat(cells[index].Select(w => w.Text));
                    if (CellValue(rule, role, text, ref at) is { } value)
                    {
                        numbers[role] = value;
                        taken++;
                        boundary = index;
                    }
                    else if (numbers.Count > 0 && text.Length <= 4 && !text.Any(char.IsDigit))
                    {
                        continue;
                    }
                    else
                    {
                        break;
                    }
                }

                // The description segment is counted among the cells left of the numbers read.
                var cellsScanned = cells.Take(numbers.Count == 0 ? cells.Count : boundary).ToList();
                // A negative segment counts from the right of the scanned cells. For example, -1
                // with four cells picks cell 3; out of range gives an empty description.
                var nth = rule.DescriptionSegment >= 0 ? rule.DescriptionSegment : cellsScanned.Count + rule.DescriptionSegment;
                return new BandCells(nth >= 0 && nth < cellsScanned.Count
                    ? string.Join(' ', cellsScanned[nth].Select(w => w.Text)) : "", numbers) { PriceUnits = at };
            }

            default:
                // An unknown column mode declines, which Execute reports as "column".
                return null;
        }
    }

    private static void Deductions(Draft draft, TableBand band, BandCells cells)
    {
        foreach (var word in band.Words)
        {
            // A deduction whose size equals a figure already read from a cell is that figure, not
            // a separate deduction.
            if (TableNumbers.PrintedDeduction(word.Text) is not { } deduction
                || cells.Numbers.Values.Any(value => Math.Abs(value) == deduction))
            {
                continue;
            }

            draft.Deductions.Add(deduction);
        }
    }

    /// <summary>
    /// Returns the left edge of the first run of header words whose keys match the label's
    /// space-separated parts in order, or null when none matches or the label is empty.
    /// </summary>
    private static double? LabelLeft(TableBand header, string label)
    {
        if (string.IsNullOrEmpty(label))
        {
            return null;
        }

        var parts = label.Split(' ');
        var words = header.Words;
        for (var index = 0; index + parts.Length <= words.Count; index++)
        {
            var match = true;
            for (var p = 0; p < parts.Length && match; p++)
            {
                match = TableRuleText.Key(words[index + p].Text) == parts[p];
            }

            if (match)
            {
                return words[index].Left;
            }
        }

        return null;
    }

    internal static string Describe(TableRule rule, string raw)
    {
        var text = raw.Trim();
        if (rule.DropLeadingWords > 0)
        {
            text = string.Join(' ', text.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Skip(rule.DropLeadingWords));
        }

        if (rule.StripPrefix is { Length: > 0 } strip)
        {
            // The prefix and suffix are regex fragments. Grouping them keeps the anchor on every
            // alternative.
            text = SafeReplace(text, "^(?:" + strip + ")", "");
        }

        if (rule.StripSuffix is { Length: > 0 } strip2)
        {
            text = SafeReplace(text, "(?:" + strip2 + ")$", "");
        }

        foreach (var pair in rule.Replace)
        {
            if (pair.Length == 2 && pair[0].Length > 0)
            {
                // Replacements match whole words only, judged by Unicode letters and digits.
                text = SafeReplace(text, @"(?<![\p{L}\p{N}])" + Regex.Escape(pair[0]) + @"(?![\p{L}\p{N}])",
                    pair[1].Replace("$", "$$"));
            }
        }

        // Also collapses spaces and trims stray separators left at either end after stripping.
        return string.Join(' ', text.Split(' ', StringSplitOptions.RemoveEmptyEntries)).Trim([' ', '|', ':', ';', ',']);
    }

    private static string SafeReplace(string text, string pattern, string replacement)
    {
        try
        {
            // A pattern that fails to parse or runs past 50 ms leaves the text unchanged instead
            // of throwing.
            return Regex.Replace(text, pattern, replacement, RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50));
        }
        catch (Exception exception) when (exception is RegexMatchTimeoutException or ArgumentException)
        {
            return text;
        }
    }

    /// <summary>
    /// Does quantity × price equal the printed amount, and do the amounts sum to the closing
    /// subtotal (with cents tolerance)? Reports missing cells too.
    /// </summary>
    internal static (IReadOnlyList<string> Failed, int Authorized) Check(IReadOnlyList<LineItemRow> rows, TableBand? closing, IReadOnlyList<decimal>? totalHints,
        IReadOnlyList<(int PriceUnits, IReadOnlyList<decimal> Deductions)>? explained = null)
    {
        var failed = new List<string>();
        var authorized = 0;
        for (var r = 0; r < rows.Count; r++)
        {
            var row = rows[r];
            // Rows missing any of the three figures are not checked for arithmetic.
            if (row is not { Quantity: { } q, UnitPrice: { } p, Amount: { } a })
            {
                continue;
            }

            var (priceUnits, deductions) = explained is not null && r < explained.Count
                ? explained[r] : (1, Array.Empty<decimal>());
            // priceUnits divides the product. For example, quantity 200 at price 5.00 with
            // priceUnits 100 gives 10.00.
            var extended = Math.Abs(q * p) / priceUnits;
            // A row agrees when quantity × price per price unit matches the amount, or does so
            // once a printed deduction is taken off.
            if (Math.Abs(extended - Math.Abs(a)) <= 0.011m || deductions.Any(d => Math.Abs(extended - d - Math.Abs(a)) <= 0.011m))
            {
                authorized++;
            }
            else
            {
                failed.Add("row-arithmetic");
                // The first disagreeing row stops the scan; only rows before it count as
                // authorized.
                break;
            }
        }

        Func<LineItemRow, decimal?>[] cells = [row => row.Quantity, row => row.UnitPrice, row => row.Amount];
        foreach (var cell in cells)
        {
            // A column that is filled on some rows and empty on others is reported once as a
            // missing cell.
            if (rows.Any(row => cell(row) is null) && rows.Any(row => cell(row) is not null))
            {
                failed.Add("missing-cell");
                break;
            }
        }

        if (!failed.Contains("missing-cell"))
        {
            if (rows.Any(row => string.IsNullOrWhiteSpace(row.Description)) && rows.Any(row => !string.IsNullOrWhiteSpace(row.Description)))
            {
                failed.Add("missing-cell");
            }
        }

        var sum = rows.Sum(row => row.Amount ?? 0m);
        var closes = new List<decimal>();
        if (closing is not null)
        {
            // Only the rightmost money figure on the closing band is taken.
            foreach (var word in closing.Words.Reverse())
            {
                if (TableNumbers.Read(word.Text, "money", false) is { } total)
                {
                    closes.Add(total);
                    break;
                }
            }
        }

        if (totalHints is not null)
        {
            closes.AddRange(totalHints);
        }

        // The sum is only checked when every row has an amount; otherwise neither pass nor failure
        // is recorded.
        if (closes.Count > 0 && rows.All(row => row.Amount.HasValue))
        {
            // Plain amounts must close tightly; otherwise the tolerance grows with the row count.
            var plainAmounts = rows.All(row => row is { Quantity: null, UnitPrice: null })
                && (explained is null || explained.All(row => row is { PriceUnits: 1, Deductions.Count: 0 }));
            // For example, five rows that carry quantities give a tolerance of 0.055, while five
            // plain amounts keep 0.011.
            var tolerance = plainAmounts ? 0.011m : 0.011m * Math.Max(1, rows.Count);
            // Signs are ignored on both sides, so a credit total matches its positive sum.
            if (!closes.Any(target => Math.Abs(Math.Abs(target) - Math.Abs(sum)) <= tolerance))
            {
                failed.Add("sum-to-subtotal");
            }
            else
            {
                authorized++;
            }
        }

        return (failed, authorized);
    }

    /// <summary>
    /// Lists the numeric roles that at least one row fills.
    /// </summary>
    internal static IEnumerable<string> RolesOf(IReadOnlyList<LineItemRow> truth)
        => NumericRoles.Where(role => truth.Any(row => role switch
        {
            "quantity" => row.Quantity.HasValue,
            "unitPrice" => row.UnitPrice.HasValue,
            "amount" => row.Amount.HasValue,
            _ => false,
        }));

    /// <summary>
    /// The mutable row being assembled while one page is read; wrap lines can add parts, figures
    /// and deductions to it before it becomes a line item.
    /// </summary>
    private sealed class Draft
    {
        public Draft(int page, double mid)
        {
            Page = page;
            LastMid = mid;
        }

        public int Page { get; }

        /// <summary>
        /// Mid of the lowest band merged so far, used for row gaps and wrap distance.
        /// </summary>
        public double LastMid { get; set; }

        public string Description { get; set; } = "";

        /// <summary>
        /// Description pieces with their height and left edge, ordered before being joined into
        /// Description.
        /// </summary>
        public List<(double Mid, double Left, string Text)> Parts { get; } = [];

        public double DescriptionLeft { get; set; }

        public double DescriptionRight { get; set; } = 1d;

        public Dictionary<string, decimal> Numbers { get; } = new(StringComparer.Ordinal);

        public int PriceUnits { get; set; } = 1;

        /// <summary>
        /// Left edge of the first description word, or null when the row has no description.
        /// </summary>
        public double? Begins { get; set; }

        /// <summary>
        /// Printed deductions that can explain a shortfall between quantity × price and the amount.
        /// </summary>
        public List<decimal> Deductions { get; } = [];
    }

    private sealed record BandCells(string Description, Dictionary<string, decimal> Numbers)
    {
        public int PriceUnits { get; init; } = 1;

        /// <summary>
        /// True when a word with letters fell between the description start and the number columns
        /// without landing in any column.
        /// </summary>
        public bool Cut { get; init; }
    }
}
