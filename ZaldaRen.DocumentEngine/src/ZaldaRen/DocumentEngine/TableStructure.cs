using System.Text.RegularExpressions;

namespace ZaldaRen.DocumentEngine;

public static class TableStructure
{
    /// <summary>
    /// Words join one grid row when their vertical centres sit within this fraction of the
    /// median glyph height — the band a human reads as one line. Measured against the line
    /// height rather than a fixed pixel count so the tolerance holds at any scan resolution.
    /// </summary>
    private const double RowTolerance = 0.6;

    /// <summary>
    /// Consecutive columns that no text may cross for a gap to count as a column boundary.
    /// One word space is not that gap however wide it reads: tables are measured at the
    /// width of their text, so a space between two words a column holds is always the
    /// narrowest gap in the table. 1.8 character-widths is the fullest natural space,
    /// short of which the gap does not clear the text rows above and below it.
    /// </summary>
    private const double ColumnGap = 1.8;

    private const int RowsNeeded = 3;

    public static TableGrid Read(PageResult source)
    {
        // Reading order first: columns found as gaps are found in reading order, and a
        // two-column page would otherwise fuse the two columns' text into one row.
        var page = PageReadingOrder.Levelled(source);

        // Fewer than 12 words cannot fill the minimum table of a header candidate plus three body
        // rows across three columns.
        if (page.Words.Count < 12)
        {
            return null;
        }

        var lines = GroupIntoLines(page.Words);
        if (lines.Count < 4)
        {
            return null;
        }

        var bands = FindColumnBands(lines);
        if (bands.Count < 3)
        {
            return null;
        }

        // Cells settle against the final bands rather than growing with the columns, so an
        // early line cannot be assigned to a band found only on a later one.
        var rows = lines
            .Select(line => (line, cells: CellsFor(line, bands)))
            .ToList();

        // The header is the table's shape, and it is allowed to be a single line: text-table
        // PDFs reproduce in OCR reading order, where an OCR line can cover only part of the
        // row that holds a cell to its right. A candidate qualifies once the lines below it
        // agree on what each of its own columns holds — agreement, not adjacency, because
        // cell text can reproduce out of row order, so the shape shows up across the block.
        // A genuine header spans its columns, so its words anchor those columns; an opener
        // sparse as a letterhead, and text scattered across a page, never do.
        var header = rows
            .Select((row, index) => (row, index))
            .Where(candidate => candidate.row.cells.Count(cell => cell.Length > 0) >= 3 &&
                candidate.row.cells.All(cell => cell.Length == 0 || !cell.Any(char.IsDigit)))
            .Where(candidate =>
            {
                var below = rows.Skip(candidate.index + 1).Take(6).ToList();
                if (below.Count < 3)
                {
                    return false;
                }

                // Anchored header words punch through rows that carry no value in this
                // column (a total row showing a figure in one column only), so the votes
                // ask whether a row agrees this column holds currency — not whether it has
                // a value there.
                return Enumerable.Range(0, bands.Count)
                    .Count(column => candidate.row.cells[column].Length > 0 &&
                        below.Count(row => LooksLikeMoney(row.cells[column])) >= 2) >= 2;
            })
            .Select(candidate => candidate.row)
            .LastOrDefault();

        // Body rows: everything below the header that carries at least two cells. A row
        // with a single stray cell is a letterhead or page number read within the limits,
        // not a record.
        var body = rows
            .Where(row => header.line is null || row.line[0].Box.Y > header.line[0].Box.Y)
            .Select(row => row.cells)
            .Where(cells => cells.Count(cell => cell.Length > 0) >= 2)
            .ToList();

        if (body.Count < 3)
        {
            return null;
        }

        // When no header qualifies, the tuple is default and cells is null, so every heading is
        // null.
        var headings = header.cells;
        var columns = bands
            .Select((band, index) =>
            {
                var values = body
                    .Select(row => row[index])
                    .Where(value => value.Length > 0)
                    .ToList();

                // Each column keeps up to four sample values in row order, alongside the count of
                // non-empty values.
                return new TableColumn(
                    headings is null || headings[index].Length == 0 ? null : headings[index],
                    band.Start,
                    band.End,
                    ShapeOf(values),
                    values.Count,
                    values.Take(4).ToList());
            })
            .ToList();

        // Page and body are passed through unchanged. The body keeps one cell per band, with an
        // empty string where a row had no word.
        return new TableGrid(page.Number, columns, body, Fingerprint(columns));
    }

    /// <summary>
    /// What two grids must agree on to be one table. The headings when they are mostly
    /// readable — a heading OCRs torn or is simply absent on a continuation page, and one
    /// torn heading must not split a table the shapes say is one. Otherwise the ordered
    /// column shapes.
    /// </summary>
    private static string Fingerprint(IReadOnlyList<TableColumn> columns)
    {
        var named = columns.Count(column => column.Heading is not null);
        // Headings are the fingerprint once all columns but one are named, with a floor of two.
        // For 4 columns that means 3 named; for 3 columns, 2. An unnamed column falls back to its
        // shape so that the column count stays the same.
        return named >= Math.Max(2, columns.Count - 1)
            ? "headings:" + string.Join("|", columns.Select(column => (column.Heading ?? column.Shape).Trim().ToLowerInvariant()))
            : "shapes:" + string.Join("|", columns.Select(column => column.Shape));
    }

    private static List<List<OcrWord>> GroupIntoLines(IReadOnlyList<OcrWord> words)
    {
        var height = Median(words.Select(word => (double)word.Box.Height).ToList());
        var lines = new List<List<OcrWord>>();

        foreach (var word in words.OrderBy(word => word.Box.Y).ThenBy(word => word.Box.X))
        {
            var centre = word.Box.Y + word.Box.Height / 2.0;
            // Each word is matched against the first word of every line, which is the topmost word
            // because of the Y ordering. A line therefore cannot drift downward as tall words are
            // added. The scan is quadratic in the number of lines.
            var line = lines.FirstOrDefault(candidate =>
                Math.Abs(candidate[0].Box.Y + candidate[0].Box.Height / 2.0 - centre) <= height * RowTolerance);

            if (line is null)
            {
                lines.Add([word]);
            }
            else
            {
                line.Add(word);
            }
        }

        foreach (var line in lines)
        {
            line.Sort((left, right) => left.Box.X.CompareTo(right.Box.X));
        }

        // Lines are reordered by their first word after the X sort, which is the leftmost word and
        // not always the topmost.
        return lines.OrderBy(line => line[0].Box.Y).ToList();
    }

    /// <summary>
    /// Column seams from the vertical projection profile rather than from any one row:
    /// a column boundary is a run of consecutive image columns that too few lines cross,
    /// wide enough that OCR jitter cannot open it.
    /// </summary>
    private static List<(int Start, int End)> FindColumnBands(List<List<OcrWord>> lines)
    {
        var words = lines.SelectMany(line => line).ToList();
        if (words.Count == 0)
        {
            return [];
        }

        var left = words.Min(word => word.Box.X);
        var right = words.Max(word => word.Box.X + word.Box.Width);
        if (right <= left)
        {
            return [];
        }

        var density = new int[right - left + 1];
        foreach (var line in lines)
        {
            var covered = new bool[density.Length];
            foreach (var word in line)
            {
                // Word right edges are inclusive, so a word of width w covers w + 1 columns, which
                // narrows gaps by one pixel.
                for (var x = Math.Max(left, word.Box.X); x <= Math.Min(right, word.Box.X + word.Box.Width); x++)
                {
                    covered[x - left] = true;
                }
            }

            for (var i = 0; i < density.Length; i++)
            {
                if (covered[i])
                {
                    density[i]++;
                }
            }
        }

        var charWidth = Median(words.Where(word => word.Text.Length > 0)
            .Select(word => (double)word.Box.Width / word.Text.Length).ToList());

        // The gap width scales with the median character width but never drops below 5 pixels.
        // With 10-pixel characters this gives 18 pixels; with 2-pixel characters it gives 5.
        var gapNeeded = Math.Max(5, (int)(charWidth * ColumnGap));
        // A seam needs fewer than 18% of lines crossing it, rounded up. With 20 lines, an image
        // column that 4 lines cover still counts as a gap, because 4 is under the floor of
        // ceil(3.6) = 4; 4 lines make it text.
        var gapFloor = Math.Max(1, (int)Math.Ceiling(lines.Count * 0.18));
        var bands = new List<(int Start, int End)>();
        int? bandStart = null;
        var gap = 0;

        for (var i = 0; i < density.Length; i++)
        {
            if (density[i] >= gapFloor)
            {
                bandStart ??= i;
                gap = 0;
                continue;
            }

            if (bandStart is null)
            {
                continue;
            }

            gap++;
            if (gap < gapNeeded)
            {
                continue;
            }

            // The band ends where the gap began: i has moved gap steps past the last covered
            // column. The loop has already consumed gapNeeded empty columns, so the next band
            // starts fresh.
            bands.Add((left + (int)bandStart, left + (i - gap)));
            bandStart = null;
            gap = 0;
        }

        if (bandStart is not null)
        {
            // A band still open at the right edge runs to the rightmost word edge, since no
            // closing gap follows it.
            bands.Add((left + (int)bandStart, right));
        }

        // A band must hold real text, not a stray mark, and must be wide enough that
        // an OCR line break inside one cell cannot read as a column edge.
        return bands.Where(band => band.End - band.Start >= Math.Max(4.0, charWidth)).ToList();
    }

    /// <summary>
    /// Each word owns the column its centre falls inside; a centre falling in a gap
    /// between bands settles to the nearer band rather than inventing a column.
    /// </summary>
    private static List<string> CellsFor(List<OcrWord> line, List<(int Start, int End)> bands)
    {
        var cells = bands.Select(_ => new List<string>()).ToList();

        foreach (var word in line)
        {
            var centre = word.Box.X + word.Box.Width / 2.0;
            var index = bands.FindIndex(band => centre >= band.Start && centre <= band.End);
            if (index < 0)
            {
                // Ties in distance go to the earlier band, because OrderBy keeps input order.
                // Bands is never empty here, because Read has already required at least three.
                index = bands
                    .Select((band, position) => (position,
                        distance: Math.Min(Math.Abs(centre - band.Start), Math.Abs(centre - band.End))))
                    .OrderBy(candidate => candidate.distance)
                    .First().position;
            }

            cells[index].Add(word.Text);
        }

        return cells.Select(cell => string.Join(" ", cell)).ToList();
    }

    private static string ShapeOf(IReadOnlyList<string> values)
    {
        if (values.Count == 0)
        {
            return "empty";
        }

        var shapes = values.Select(value =>
        {
            var trimmed = value.Trim();
            if (trimmed.Length == 0)
            {
                return "empty";
            }

            // Two decimal places define money whether or not a currency mark is present, so
            // "1,234.50" and "$1,234.50" both count. The number test that follows only sees values
            // without exactly two decimals.
            if (Regex.IsMatch(trimmed, @"^[$€£¥(]?\s*-?[\d,]+\.\d{2}\)?$"))
            {
                // OCR drops the currency mark on a cell it is reading, and that must
                // not turn a money column into a new kind of column.
                return "money";
            }

            if (Regex.IsMatch(trimmed, @"^-?[\d,]+(\.\d+)?$"))
            {
                return "number";
            }

            if (Regex.IsMatch(trimmed, @"^\d{4}-\d{2}-\d{2}$|^\d{1,2}/\d{1,2}/\d{2,4}$"))
            {
                return "date";
            }

            if (trimmed.Length <= 24 && !trimmed.Contains(' ') &&
                Regex.IsMatch(trimmed, @"^[\p{L}\p{N}][\p{L}\p{N}._/-]*$") &&
                (trimmed.Any(char.IsDigit) && trimmed.Any(char.IsLetter) || trimmed.Contains('-')))
            {
                return "code";
            }

            return "text";
        }).ToList();

        var dominant = shapes.Where(shape => shape != "empty")
            .GroupBy(shape => shape)
            .OrderByDescending(group => group.Count())
            .FirstOrDefault();

        if (dominant is null)
        {
            return "empty";
        }

        // A column takes its dominant shape only when that shape holds at least 70% of the
        // non-empty values and appears at least twice. With 10 values, 7 money and 3 text gives
        // "money", while 6 and 4 gives "mixed". A single value is always "mixed" or "empty".
        return dominant.Count() >= Math.Max(2, shapes.Count(shape => shape != "empty") * 0.7)
            ? dominant.Key
            : "mixed";
    }

    private static double Median(List<double> values)
    {
        if (values.Count == 0)
        {
            return 1;
        }

        var ordered = values.OrderBy(value => value).ToList();
        // For an even count this takes the upper middle value rather than averaging the two middle
        // values. An empty list gives 1, so the scale-based tolerances stay positive.
        return ordered[ordered.Count / 2];
    }

    /// <summary>
    /// Unlike ShapeOf, any number of decimals, or none at all, passes, so plain integers count as
    /// currency votes.
    /// </summary>
    internal static bool LooksLikeMoney(string cell) =>
        cell.Length > 0 && Regex.IsMatch(cell.Trim(), @"^[$€£¥(]?\s*-?[\d,]+(\.\d+)?\)?$");
}
