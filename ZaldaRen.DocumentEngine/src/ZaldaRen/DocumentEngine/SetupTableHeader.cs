namespace ZaldaRen.DocumentEngine;

/// <summary>Finds the printed column header row shared by a set of sample
/// documents. Each document contributes the first header row found on its
/// pages; the row that most documents agree on is kept, provided at least
/// half of them show it.</summary>
internal static class SetupTableHeader
{
    /// <summary>The header cells, left to right, common to the documents, or
    /// empty when no row is shared by at least half of them.</summary>
    internal static IReadOnlyList<string> Columns(
        IReadOnlyList<IReadOnlyList<PageResult>> documents)
    {
        if (documents.Count == 0) return Array.Empty<string>();
        var labels = SetupLabelMiner.RecurringLabelLines(documents);
        var rows = documents
            .Select(pages => pages
                .Select(SetupFieldKinds.PrintedLines)
                .Select(lines => Row(lines, labels))
                .FirstOrDefault(row => row.Count >= 2))
            .OfType<IReadOnlyList<string>>()
            .ToList();
        if (rows.Count == 0) return Array.Empty<string>();
        // The commonest row, provided at least half of the documents that have a
        // header row show it; ties go to the row with more cells.
        var (chosen, kept) = rows
            .Select(row => (row, support: rows.Count(other => Same(row, other))))
            .OrderByDescending(item => item.support)
            .ThenByDescending(item => item.row.Count)
            .First();
        // Support of 2 out of 5 rows fails since 4 < 5; 3 out of 5 or 2 out of 4 keep the row.
        // Rows count only documents that yielded a header.
        return kept * 2 < rows.Count ? Array.Empty<string>() : chosen;
    }

    /// <summary>The header row of one page: the group of headings on one line
    /// that holds the most headings, the topmost on a tie, read left to right.
    /// Empty when no line holds at least two.</summary>
    internal static IReadOnlyList<string> Row(
        IReadOnlyList<SetupFieldKinds.PrintedLine> lines,
        IReadOnlySet<SetupFieldKinds.PrintedLine> labels)
    {
        var heads = SetupTableColumns.Headings(lines, labels).Where(line => IsHeading(line.Text)).ToList();
        var (best, _) = heads
            .Select(head => RowOf(head, lines))
            .Select(row => (row, cells: heads.Count(row.Contains)))
            .Where(item => item.cells >= 2)
            .OrderByDescending(item => item.cells)
            .ThenBy(item => item.row.Min(cell => cell.Top))
            .FirstOrDefault();
        if (best is null) return Array.Empty<string>();
        return [.. best
            .OrderBy(cell => cell.Left)
            .Select(cell => cell.Text.Trim().TrimStart('.', ',', ' '))];
    }

    /// <summary>The heading together with every heading-like line on the same
    /// row, grown until no more join.</summary>
    private static HashSet<SetupFieldKinds.PrintedLine> RowOf(
        SetupFieldKinds.PrintedLine head,
        IReadOnlyList<SetupFieldKinds.PrintedLine> lines)
    {
        var row = new HashSet<SetupFieldKinds.PrintedLine> { head };
        // Joining is transitive: a line on the same row as any cell already taken joins, so a
        // chain of neighbours forms one row; the loop ends once a pass adds nothing.
        while (true)
        {
            var grew = lines
                .Where(line => !row.Contains(line) && IsHeading(line.Text)
                    && row.Any(cell => SetupTableColumns.SameRow(line, cell)))
                .ToList();
            row.UnionWith(grew);
            if (grew.Count == 0) return row;
        }
    }

    /// <summary>A label rather than a value: at least two letters, more than
    /// twice as many letters as digits, and no dollar sign.</summary>
    private static bool IsHeading(string text) =>
        text.Count(char.IsLetter) >= 2
        && text.Count(char.IsLetter) > 2 * text.Count(char.IsDigit)
        && !text.Contains('$');

    /// <summary>Two rows match when they have as many cells and each pair of
    /// folded cells is within the edit tolerance for the longer of the two.</summary>
    private static bool Same(IReadOnlyList<string> left, IReadOnlyList<string> right) =>
        left.Count == right.Count
        && left.Zip(right).All(pair =>
        {
            var a = SetupPrintedLabels.Fold(pair.First);
            var b = SetupPrintedLabels.Fold(pair.Second);
            // Cells are compared after folding, allowing an edit distance set by the longer cell's
            // length.
            return SetupPrintedLabels.Distance(a, b)
                   <= SetupPrintedLabels.Tolerance(Math.Max(a.Length, b.Length));
        });
}
