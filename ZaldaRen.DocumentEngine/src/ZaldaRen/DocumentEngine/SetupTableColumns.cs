/*
 * Finds table headings among a page's printed lines by geometry. A heading shares its row with at
 * least two other lines and has at least three mostly short cells stacked below it before a
 * recurring label interrupts. Headings and BodyAndHeadings apply that test per page, and
 * BodyAndHeadings also collects the column cells and, optionally, whole body rows. IsHeading asks
 * whether a label acts as a heading on at least half the pages where it appears.
 */
namespace ZaldaRen.DocumentEngine;

internal static class SetupTableColumns
{
    private static readonly HashSet<string> TotalWords = new HashSet<string>(StringComparer.Ordinal) { "total", "subtotal", "tax", "balance", "freight", "due", "advance", "credit", "discount", "shipping" };

    internal static HashSet<SetupFieldKinds.PrintedLine> BodyAndHeadings(
        IReadOnlyList<SetupFieldKinds.PrintedLine> lines,
        IReadOnlySet<SetupFieldKinds.PrintedLine> labels,
        bool rows = false)
    {
        HashSet<SetupFieldKinds.PrintedLine> found = new HashSet<SetupFieldKinds.PrintedLine>();

        foreach (SetupFieldKinds.PrintedLine line in lines)
        {
            // RowCells counts the line itself, so 3 means the heading plus two neighbours.
            if (RowCells(line, lines) >= 3)
            {
                List<SetupFieldKinds.PrintedLine> column = Column(line, lines, labels);
                if (IsTable(column))
                {
                    found.Add(line);
                    found.UnionWith(column);
                    // Rows are gathered only when the heading is itself a recurring label; the
                    // other labels on its row are kept as fellow headings.
                    if (rows && labels.Contains(line))
                    {
                        found.UnionWith(from other in lines
                                        where SameRow(other, line) && labels.Contains(other)
                                        select other);
                        foreach (SetupFieldKinds.PrintedLine cell in column)
                        {
                            List<SetupFieldKinds.PrintedLine> row = (from other in lines
                                                                     where SameRow(other, cell)
                                                                     select other).ToList();
                            // A cell's row is kept when it has at least three lines, at least one
                            // line with no letters (such as an amount), and no label holding a
                            // total word. This keeps a labelled subtotal or balance row out of the
                            // body.
                            if (((row.Count >= 3) && row.Any((SetupFieldKinds.PrintedLine other) => !other.Text.Any(char.IsLetter))) && !row.Any((SetupFieldKinds.PrintedLine other) => (labels.Contains(other) && SetupSchemaAlignment.Words(other.Text).Any(TotalWords.Contains))))
                            {
                                found.UnionWith(row);
                            }
                        }
                    }
                }
            }
        }

        return found;
    }

    internal static bool SameRow(SetupFieldKinds.PrintedLine other, SetupFieldKinds.PrintedLine line)
    {
        // Overlap must reach half of the shorter of the two heights, each at least 1, so the test
        // is symmetric, unlike RowCells.
        return (Math.Min(other.Bottom, line.Bottom) - Math.Max(other.Top, line.Top) >= 0.5 * Math.Min(Math.Max(1d, line.Bottom - line.Top), Math.Max(1d, other.Bottom - other.Top)));
    }

    internal static IEnumerable<SetupFieldKinds.PrintedLine> Headings(
        IReadOnlyList<SetupFieldKinds.PrintedLine> lines,
        IReadOnlySet<SetupFieldKinds.PrintedLine> labels)
    {
        return lines.Where((SetupFieldKinds.PrintedLine line) => (RowCells(line, lines) >= 3) && IsTable(Column(line, lines, labels)));
    }

    internal static bool IsHeading(string label, IReadOnlyList<IReadOnlyList<PageResult>> documents)
    {
        string target = SetupPrintedLabels.Fold(label);
        IReadOnlySet<SetupFieldKinds.PrintedLine> labels = SetupLabelMiner.RecurringLabelLines(documents);
        int tableHits = 0;
        int hits = 0;
        // Pages of all documents are pooled, so hits and tableHits count pages.
        foreach (IReadOnlyList<SetupFieldKinds.PrintedLine> lines in documents.SelectMany((IReadOnlyList<PageResult> pages) => pages).Select(SetupFieldKinds.PrintedLines))
        {
            List<SetupFieldKinds.PrintedLine> matches = lines.Where((SetupFieldKinds.PrintedLine line) => (SetupPrintedLabels.Match(line.Text, target) != null)).ToList();
            if (matches.Count != 0)
            {
                hits++;
                if (matches.Any((SetupFieldKinds.PrintedLine line) => (RowCells(line, lines) >= 3) && IsTable(Column(line, lines, labels))))
                {
                    tableHits++;
                }
            }
        }
        // Example: a label found on 5 pages that is a heading on 3 gives 6 >= 5, which is true; on
        // 2 it gives 4 >= 5, which is false.
        return (hits > 0) && (tableHits * 2 >= hits);
    }

    private static bool IsTable(IReadOnlyList<SetupFieldKinds.PrintedLine> column)
    {
        if (column.Count < 3)
        {
            return false;
        }
        // Example: 1 cell of 4 with more than eight words passes (2 < 4), while 2 of 4 fail.
        return (column.Count((SetupFieldKinds.PrintedLine line) => (line.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length > 8)) * 2 < column.Count);
    }

    private static int RowCells(SetupFieldKinds.PrintedLine line, IReadOnlyList<SetupFieldKinds.PrintedLine> lines)
    {
        double height = Math.Max(1d, line.Bottom - line.Top);
        return lines.Count((SetupFieldKinds.PrintedLine other) => (Math.Min(other.Bottom, line.Bottom) - Math.Max(other.Top, line.Top) >= 0.5 * height));
    }

    private static List<SetupFieldKinds.PrintedLine> Column(
        SetupFieldKinds.PrintedLine head,
        IReadOnlyList<SetupFieldKinds.PrintedLine> lines,
        IReadOnlySet<SetupFieldKinds.PrintedLine> labels)
    {
        List<SetupFieldKinds.PrintedLine> column = new List<SetupFieldKinds.PrintedLine>();
        SetupFieldKinds.PrintedLine last = head;
        while (true)
        {
            double height = Math.Max(1d, last.Bottom - last.Top);
            // The next cell is the topmost unused line that overlaps the heading horizontally and
            // whose top lies within a window below the previous line. With a previous bottom of
            // 100 and a height of 10, that top must fall in [97.5, 125).
            SetupFieldKinds.PrintedLine c = lines.Where((SetupFieldKinds.PrintedLine other) => !column.Contains(other) && other != head && other.Top >= last.Bottom - 0.25 * height && other.Top - last.Bottom < 2.5 * height && (Math.Min(other.Right, head.Right) - Math.Max(other.Left, head.Left)) > 0d).OrderBy((SetupFieldKinds.PrintedLine other) => other.Top).FirstOrDefault();
            // A recurring label ends the column, so the next section is not pulled into this
            // table.
            if (c == null || labels.Contains(c))
            {
                break;
            }
            column.Add(c);
            last = c;
        }
        return column;
    }
}
