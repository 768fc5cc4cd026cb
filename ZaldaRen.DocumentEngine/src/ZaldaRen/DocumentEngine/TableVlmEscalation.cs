/*
 * Decides whether a provisional fast-table extraction fails its arithmetic, blank-column or
 * sub-total checks. If it does, and the shared page budget allows, it sends cropped page regions
 * as base64 PNG to a reader supplied by the caller. Whatever table markup comes back (HTML, the
 * `<nl>` grid or pipe rows) is parsed into occupancy grids, bound to the page's OCR words, and
 * mapped back into line items. The new rows replace the primary ones only when every read
 * succeeded and the rows pass the same checks; otherwise the primary result is returned as it was.
 * One Budget instance is shared across calls under a lock.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using SkiaSharp;

namespace ZaldaRen.DocumentEngine;

/// <summary>A second reader for one bounded table crop, used when the primary table fails its checks and a page budget allows it.</summary>
internal static partial class TableVlmEscalation
{
    /// <summary>
    /// Counts pages seen and pages escalated across calls. TryTake allows escalated pages up to 1 +
    /// floor(10% of seen); for example, after 25 pages seen the limit is 3, so a 2-page request
    /// with 2 already taken (2+2=4) is refused.
    /// </summary>
    internal sealed class Budget
    {
        private readonly object gate = new();
        private long seen, escalated;
        internal void See(int pages) { lock (gate) seen += pages; }
        internal bool TryTake(int pages)
        {
            lock (gate)
            {
                // The extra 1 lets an escalation through before enough pages are seen: with 1 page
                // seen, floor(0.1) is 0 and the limit is still 1.
                if (escalated + pages > 1 + (long)Math.Floor(0.10 * seen)) return false;
                escalated += pages;
                return true;
            }
        }
    }

    /// <summary>
    /// Default budget that EscalateAsync uses when the caller passes none.
    /// </summary>
    internal static readonly Budget Shared = new();
    internal const string EnabledVariable = "ZALDAREN_TABLE_VLM", ModelVariable = "ZALDAREN_TABLE_VLM_MODEL",
        ProjectorVariable = "ZALDAREN_TABLE_VLM_MMPROJ", ServerVariable = "ZALDAREN_TABLE_VLM_SERVER";
    internal const string Model = "PaddleOCR-VL", Mode = "crop";
    internal const double BudgetShare = 0.10;
    internal static readonly TimeSpan PageTimeout = TimeSpan.FromSeconds(180);

    /// <summary>
    /// The flag must be exactly "1", and both files must exist. A missing path becomes "", for
    /// which File.Exists returns false.
    /// </summary>
    internal static bool IsEnabled => Environment.GetEnvironmentVariable(EnabledVariable) == "1" &&
        File.Exists(Environment.GetEnvironmentVariable(ModelVariable) ?? "") && File.Exists(Environment.GetEnvironmentVariable(ProjectorVariable) ?? "");

    /// <summary>The failed primary checks that license this one escalation; empty is no trigger.</summary>
    internal static IReadOnlyList<string> FailedChecks(IReadOnlyList<SemanticLineItem> rows, bool priced, decimal? subtotal)
    {
        // No rows at all counts as a failure, so an empty table still qualifies for escalation.
        if (rows.Count == 0) return ["no-rows"];
        var failed = new List<string>();
        // A row fails only when the rounded quantity times unit price is more than 0.01 from both
        // the amount and its negation, so sign-flipped credit lines pass. Example: 2 × 3.335
        // rounds to 6.67, so 6.67 and -6.67 pass and 6.60 fails.
        if (rows.Any(r => r.Quantity is { } q && r.UnitPrice is { } u && r.Amount is { } a &&
            Math.Abs(Math.Round(q * u, 2) - a) > 0.01m && Math.Abs(Math.Round(q * u, 2) + a) > 0.01m))
            failed.Add("arithmetic");
        // && binds tighter than ||. This fails when no row has an amount, or, in a priced table,
        // when the whole quantity column or the whole unit-price column is blank while some
        // amounts exist.
        if (rows.All(r => r.Amount is null) || priced && (rows.All(r => r.Quantity is null) &&
            rows.Any(r => r.Amount is not null) || rows.All(r => r.UnitPrice is null) && rows.Any(r => r.Amount is not null)))
            failed.Add("blank-column");
        // The sum is only compared when every row has an amount, and it may match the printed
        // total with either sign. Example: 10 + 5.5 = 15.5 passes against 15.50 or -15.5.
        if (subtotal is { } total && rows.All(r => r.Amount is not null) &&
            Math.Abs(rows.Sum(r => r.Amount!.Value) - total) > 0.01m && Math.Abs(rows.Sum(r => r.Amount!.Value) + total) > 0.01m)
            failed.Add("subtotal");
        return failed;
    }

    /// <summary>A table's printed sub-total, under any of the names it is printed as.</summary>
    internal static decimal? PrintedSubtotal(IReadOnlyList<SemanticField> fields)
    {
        foreach (var field in fields)
        {
            // Letters and digits only, lower-cased, so "Sub-Total" and "SUB TOTAL" both become
            // "subtotal".
            var name = new string(field.Name.ToLowerInvariant().Where(char.IsAsciiLetterOrDigit).ToArray());
            if (name is not ("subtotal" or "creditsubtotal" or "lineitemtotal") || string.IsNullOrWhiteSpace(field.Value)) continue;
            // Same typed canonical the parse and verification use, so separators, units and credit signs agree.
            var interpretation = FieldValueInterpreter.Interpret("currency", field.Value);
            // The first field whose value interprets as valid currency wins; unparseable matches
            // are skipped, not returned as null.
            if (interpretation.Status == "valid" && decimal.TryParse(interpretation.CanonicalValue, NumberStyles.Number, CultureInfo.InvariantCulture, out var value))
                return value;
        }
        return null;
    }

    /// <summary>The printed sub-total, else the first other printed total that is not a tax.</summary>
    internal static decimal? PrintedTableTotal(IReadOnlyList<SemanticField> fields)
    {
        // If there is no sub-total, any name ending in "total" qualifies unless it contains "tax":
        // "Grand Total" is used, "Tax Total" is not.
        if (PrintedSubtotal(fields) is { } sub) return sub;
        foreach (var field in fields)
        {
            var name = new string(field.Name.ToLowerInvariant().Where(char.IsAsciiLetterOrDigit).ToArray());
            if (name.EndsWith("total", StringComparison.Ordinal) && !name.Contains("tax", StringComparison.Ordinal) &&
                !string.IsNullOrWhiteSpace(field.Value))
            {
                var interpretation = FieldValueInterpreter.Interpret("currency", field.Value);
                if (interpretation.Status == "valid" && decimal.TryParse(interpretation.CanonicalValue, NumberStyles.Number, CultureInfo.InvariantCulture, out var value))
                    return value;
            }
        }
        return null;
    }

    /// <summary>
    /// Lazy and single-line, so each table element is matched separately even across line breaks.
    /// </summary>
    [GeneratedRegex("<table.*?</table>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex HtmlTable();
    /// <summary>
    /// Group 1 is the closing slash, group 2 the tag name and group 3 the attribute text that Span
    /// reads.
    /// </summary>
    [GeneratedRegex("<(/?)(thead|tbody|tr|td|th)\\b([^>]*)>", RegexOptions.IgnoreCase)]
    private static partial Regex HtmlTag();
    /// <summary>
    /// Group 1 is the cell kind and group 2 the text that follows it, up to the next '&lt;'.
    /// </summary>
    [GeneratedRegex("<(fcel|ecel|lcel|ucel|xcel|ched|rhed|srow)>([^<]*)")]
    private static partial Regex OtslCell();

    /// <summary>
    /// RowEnd and ColumnEnd are exclusive, so a one-by-one cell at (2,3) has ends 3 and 4.
    /// </summary>
    internal sealed record GridCell(int Row, int RowEnd, int Column, int ColumnEnd, string Text, bool Header);

    /// <summary>Every table a reader wrote, as its occupancy grid; HTML, the <c>&lt;nl&gt;</c> dialect and pipe rows.</summary>
    internal static IReadOnlyList<IReadOnlyList<GridCell>> ParseTables(string text)
    {
        var tables = new List<IReadOnlyList<GridCell>>();
        foreach (Match table in HtmlTable().Matches(text))
        {
            var cells = new List<GridCell>();
            var occupied = new HashSet<(int, int)>();
            // Row starts at -1 so that the first <tr> brings it to 0.
            int row = -1, column = 0;
            bool inHead = false;
            var tags = HtmlTag().Matches(table.Value).ToArray();
            int index = 0;
            // Reads the attribute of the tag at the current loop index and clamps it to 1–50; a
            // missing or unmatched attribute gives 1.
            int Span(string name) { var m = Regex.Match(tags[index].Groups[3].Value, name + "\\s*=\\s*\"?(\\d+)"); return m.Success ? Math.Clamp(int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), 1, 50) : 1; }
            for (; index < tags.Length; index++)
            {
                var tag = tags[index];
                var name = tag.Groups[2].Value.ToLowerInvariant();
                var closing = tag.Groups[1].Value == "/";
                // Every cell between <thead> and </thead> is flagged as a header, as is any <th>.
                if (name == "thead") inHead = !closing;
                else if (name == "tr" && !closing) { row++; column = 0; }
                else if ((name == "td" || name == "th") && !closing)
                {
                    // Cells that come before any <tr> are placed in row 0.
                    if (row < 0) row = 0;
                    while (occupied.Contains((row, column))) column++;
                    int colspan = Span("colspan"), rowspan = Span("rowspan");
                    for (int r = row; r < row + rowspan; r++) for (int c = column; c < column + colspan; c++) occupied.Add((r, c));
                    // One cell's value is its own text up to the next tag — replacing markup by spaces would
                    // charge a blank cell with its neighbour's number.
                    var end = index + 1 < tags.Length ? tags[index + 1].Index : table.Value.Length;
                    // Only the tags matched by HtmlTag bound the slice; other inline markup such
                    // as <b> is removed on the next line.
                    var raw = table.Value[(tag.Index + tag.Length)..end];
                    var value = WebUtility.HtmlDecode(Regex.Replace(raw, "<[^>]+>", "")).Trim();
                    cells.Add(new GridCell(row, row + rowspan, column, column + colspan, value, inHead || name == "th"));
                    column += colspan;
                }
            }
            // Table elements that yield no cells are dropped.
            if (cells.Count > 0) tables.Add(cells);
        }
        // OTSL is the non-HTML grid: rows split on <nl>, spanning by cell tags (lcel and xcel merge left, ucel up).
        if (tables.Count == 0 && text.Contains("<nl>", StringComparison.Ordinal))
        {
            var cells = new List<GridCell>();
            int row = 0;
            // Strips the otsl wrapper and location tags before the text is split into rows.
            foreach (var line in Regex.Replace(text, @"</?otsl>|<loc_\d+>", "").Split("<nl>"))
            {
                var matches = OtslCell().Matches(line);
                if (matches.Count == 0) continue;
                int column = 0;
                foreach (Match m in matches)
                {
                    var kind = m.Groups[1].Value;
                    // lcel and xcel widen the previous cell in this row to cover the current
                    // column. Example: fcel "A" then lcel makes A span columns 0–1.
                    if (kind is "lcel" or "xcel" && cells.Count > 0 && cells[^1].Row == row) { cells[^1] = cells[^1] with { ColumnEnd = column + 1 }; }
                    else if (kind == "ucel")
                    {
                        // ucel extends the cell in the same column that ends at this row down by
                        // one more row; with no such cell, the tag is ignored.
                        var up = cells.FindLastIndex(c => c.Column == column && c.RowEnd == row);
                        if (up >= 0) cells[up] = cells[up] with { RowEnd = row + 1 };
                    }
                    else cells.Add(new GridCell(row, row + 1, column, column + 1, WebUtility.HtmlDecode(m.Groups[2].Value).Trim(), kind == "ched"));
                    // The column advances for merge tags too, so later cells keep their true
                    // positions.
                    column++;
                }
                row++;
            }
            if (cells.Count > 0) tables.Add(cells);
        }
        // Plain-text tables: pipe rows without separator rows, the first row the header.
        if (tables.Count == 0)
        {
            // Keeps only lines that begin with '|' and drops separator rows made of pipes, colons,
            // dashes and spaces.
            var piped = text.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith('|') && !Regex.IsMatch(l, @"^[\s|:\-]+$")).ToArray();
            // Row indices count only the kept lines, so the first kept line is the header. Empty
            // inner cells stay as empty-text cells.
            if (piped.Length > 0) tables.Add(piped.SelectMany((line, r) => line.Trim('|').Split('|').Select((cell, c) => new GridCell(r, r + 1, c, c + 1, cell.Trim(), r == 0))).ToList());
        }
        return tables;
    }

    /// <summary>
    /// Keeps Unicode letters and digits, so "$1,200.00" and "1200.00" both become "120000".
    /// </summary>
    private static string Key(string text) => new string(text.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

    /// <summary>Maps read cells onto the measured words of the region and builds a table grid from them.</summary>
    internal static FastTableGrid? Bind(IReadOnlyList<GridCell> cells, PageResult page, OcrBox region, int tableNumber)
    {
        // Keeps words whose box centre lies inside the region, edges included; the long casts keep
        // X+Width from overflowing int.
        var words = page.Words.Select((w, i) => (Word: w, Index: i))
            .Where(e => e.Word.Box.X + e.Word.Box.Width / 2.0 is var cx && cx >= region.X && cx <= (long)region.X + (long)region.Width)
            .Where(e => e.Word.Box.Y + e.Word.Box.Height / 2.0 is var cy && cy >= region.Y && cy <= (long)region.Y + (long)region.Height).ToArray();
        // Each OCR word can be bound to at most one cell.
        var used = new HashSet<int>();
        // Holds the vertical centre of the first word bound in each grid row; later tokens in that
        // row must lie within 0.9 of their own height of it.
        var rowMid = new Dictionary<int, double>();
        var tableCells = new List<FastTableCell>();
        // Ordering by row, then column, means the leftmost bound cell sets each row's centre.
        foreach (var grid in cells.OrderBy(c => c.Row).ThenBy(c => c.Column))
        {
            var selected = new List<(OcrWord Word, int Index)>();
            foreach (var token in grid.Text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Select(Key).Where(k => k.Length > 0))
            {
                var found = words.Where(e => !used.Contains(e.Index) && Key(e.Word.Text) == token).ToArray();
                if (rowMid.TryGetValue(grid.Row, out var mid)) found = found.Where(e => Math.Abs(e.Word.Box.Y + e.Word.Box.Height / 2.0 - mid) <= 0.9 * e.Word.Box.Height).ToArray();
                // Consecutive tokens of one cell must sit within 1.5 heights plus 40 px vertically
                // of the previous pick, which keeps wrapped text near its cell.
                if (selected.Count > 0) { var last = selected[^1].Word; found = found.Where(e => Math.Abs(e.Word.Box.Y - last.Box.Y) <= 1.5 * last.Box.Height + 40).ToArray(); }
                if (found.Length == 0) continue;
                // Among candidates, the topmost and then leftmost word is taken.
                var pick = found.OrderBy(e => e.Word.Box.Y).ThenBy(e => e.Word.Box.X).First();
                selected.Add(pick);
                used.Add(pick.Index);
                rowMid.TryAdd(grid.Row, pick.Word.Box.Y + pick.Word.Box.Height / 2.0);
            }
            // A cell with no matching word is dropped, so the bound grid can have gaps.
            if (selected.Count == 0) continue;
            // Text is rebuilt in OCR line and x order, not in the order the reader wrote it.
            var ordered = selected.OrderBy(e => e.Word.LineIndex).ThenBy(e => e.Word.Box.X).ThenBy(e => e.Index).ToArray();
            // The cell box is the union of its words, padded by 1 px and clipped to the page.
            int minX = Math.Max(0, selected.Min(e => e.Word.Box.X) - 1), minY = Math.Max(0, selected.Min(e => e.Word.Box.Y) - 1);
            int maxX = Math.Min(page.PixelWidth, selected.Max(e => e.Word.Box.X + e.Word.Box.Width) + 1);
            int maxY = Math.Min(page.PixelHeight, selected.Max(e => e.Word.Box.Y + e.Word.Box.Height) + 1);
            tableCells.Add(new FastTableCell(string.Join(" ", ordered.Select(e => e.Word.Text)), page.Number, new OcrBox(minX, minY, maxX - minX, maxY - minY),
                ordered.Select(e => e.Index).ToArray(), grid.Row, grid.RowEnd, grid.Column, grid.ColumnEnd, grid.Header, false));
        }
        // Returns null when no cell could be bound.
        return tableCells.Count == 0 ? null : new FastTableGrid(page.Number, tableNumber, tableCells);
    }

    /// <summary>Engine-owned escalation for one entry. The caller supplies the reader; everything else is fixed.</summary>
    internal static async Task<SemanticExtractionResult> EscalateAsync(IReadOnlyList<PageResult> pages, DocumentTypeSchema schema,
        SemanticExtractionResult primary, FastTableProposal? evidence, Func<string, CancellationToken, Task<string>> read, CancellationToken cancellationToken, Budget? budget = null)
    {
        budget ??= Shared;
        // Only schemas with a line-items field, a primary from the faster extraction, and a
        // reachable model are considered.
        if (!schema.Fields.Any(f => f.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase)) || primary.Engine.Provider != "ZaldaRen faster extraction" ||
            primary.ModelUnreachable is not null) return primary;
        // Pages are counted before the row checks, so every eligible document grows the 10% base
        // whether or not it escalates.
        budget.See(pages.Count);
        var rows = primary.Extraction.LineItems;
        // Any row that did not come from the provisional fast table leaves the result as it is.
        if (rows.Any(r => r.Source != "fast-table-provisional")) return primary;
        // Computed from the primary rows and reused for the second check, so both results are
        // judged against the same standard.
        var priced = rows.Any(r => r.Amount is not null);
        var subtotal = PrintedSubtotal(primary.Extraction.Fields);
        var failed = FailedChecks(rows, priced, subtotal);
        if (failed.Count == 0) return primary;
        if (!budget.TryTake(pages.Count))
        {
            var skippedLog = new EngineLogLine(49, 1);
            skippedLog.AppendLiteral("Table escalation skipped: page budget reached (");
            skippedLog.AppendFormatted(EngineLogTerm.Word(string.Join("+", failed)));
            skippedLog.AppendLiteral(").");
            EngineLog.Write(skippedLog);
            return primary;
        }
        var clock = Stopwatch.StartNew();
        var grids = new List<FastTableGrid>();
        bool readFailed = false;
        foreach (var page in pages)
        {
            // Uses the evidence regions on this page, or the whole page when there are none.
            var regions = evidence?.Regions?.Where(r => r.PageNumber == page.Number).Select(r => r.Box).ToArray();
            foreach (var region in regions is { Length: > 0 } ? regions : [new OcrBox(0, 0, page.PixelWidth, page.PixelHeight)])
            {
                string text;
                try
                {
                    // Each region gets its own 180-second bound, linked to the caller's token.
                    using var bounded = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    bounded.CancelAfter(PageTimeout);
                    text = await read(CropPng(page.PreviewPath, region), bounded.Token);
                }
                // A timeout on the operator's own deadline is cancellation; only an expiry of this bound is a read failure.
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { readFailed = true; continue; }
                catch (Exception ex) when (ex is IOException or HttpRequestException or InvalidOperationException or JsonException)
                {
                    // Only these four exception kinds are logged and marked as a failed read; any
                    // other exception propagates. An unreadable page or a region outside the image
                    // throws IOException from CropPng and lands here.
                    var failedLog = new EngineLogLine(31, 1);
                    failedLog.AppendLiteral("Table escalation read failed: ");
                    failedLog.AppendFormatted(EngineLogTerm.Kind(ex));
                    failedLog.AppendLiteral(".");
                    EngineLog.Write(failedLog);
                    readFailed = true;
                    continue;
                }
                foreach (var tableCells in ParseTables(text))
                {
                    // Table numbers count successfully bound grids across all pages, starting at
                    // 1.
                    var grid = Bind(tableCells, page, region, grids.Count + 1);
                    if (grid is not null) grids.Add(grid);
                }
            }
        }
        var proposal = new FastTableProposal(Model, Mode, pages.Select(p => p.Number).ToArray(), grids, null);
        IReadOnlyList<SemanticLineItem> completed;
        // A mapping failure leaves an empty row list, which then fails the checks as "no-rows".
        try { completed = FastTableMapper.CompleteTableArithmetic(FastTableMapper.Read(proposal, pages, FastTableMapper.DesignedColumns.For(schema)).Rows, null, PrintedTableTotal(primary.Extraction.Fields)); }
        catch (InvalidDataException) { completed = []; }
        var remaining = FailedChecks(completed, priced, subtotal);
        // Any failed read blocks adoption, even when the rows bound from the other regions pass
        // every check.
        bool adopted = !readFailed && remaining.Count == 0;
        var resultToken = adopted ? "adopted" : readFailed ? "kept-primary:read-failed" : "kept-primary";
        var log = new EngineLogLine(68, 4);
        log.AppendLiteral("Table escalation: primary failed ");
        log.AppendFormatted(EngineLogTerm.Word(string.Join("+", failed)));
        log.AppendLiteral("; PaddleOCR-VL read ");
        log.AppendFormatted(completed.Count);
        log.AppendLiteral(" rows in ");
        log.AppendFormatted(clock.ElapsedMilliseconds);
        log.AppendLiteral(" ms; ");
        log.AppendFormatted(EngineLogTerm.Word(resultToken));
        log.AppendLiteral(".");
        EngineLog.Write(log);
        // Writes a fixed-format marker line to standard error with page count, failed checks, row
        // count, adoption flag and elapsed time.
        Console.Error.WriteLine($"@@TABLEVLM@@ pages={pages.Count} failed={string.Join("+", failed)} rows={completed.Count} adopted={(adopted ? 1 : 0)} ms={clock.ElapsedMilliseconds}");
        if (!adopted) return primary;
        // The result is a copy with its extraction and time set, so the primary instance passed
        // in is not changed. Elapsed time adds the escalation's cost to the primary's.
        return primary with
        {
            Extraction = primary.Extraction with { LineItems = completed },
            ElapsedMilliseconds = primary.ElapsedMilliseconds + clock.Elapsed.TotalMilliseconds,
        };
    }

    /// <summary>Cuts the region out of the page image, clipped to the page, as a base64 PNG.</summary>
    private static string CropPng(string path, OcrBox region)
    {
        // The image budget admission stays held until the crop has been encoded and the method
        // returns.
        using var budget = PageImageBudget.Admit(path);
        using var bitmap = PageImageFile.Decode(path) ?? throw new IOException("The page image could not be read.");
        // X and Y are clamped to at least 0 and the size to what remains of the bitmap. Example:
        // on a 1000-px-wide page, X=900 with width 300 gives width 100. A size of zero or less
        // makes ExtractSubset fail.
        var rect = SKRectI.Create(Math.Max(0, region.X), Math.Max(0, region.Y),
            Math.Min(region.Width, bitmap.Width - Math.Max(0, region.X)), Math.Min(region.Height, bitmap.Height - Math.Max(0, region.Y)));
        using var crop = new SKBitmap();
        if (!bitmap.ExtractSubset(crop, rect)) throw new IOException("The table region is outside the page image.");
        using var image = SKImage.FromBitmap(crop);
        // PNG is lossless, so the quality argument does not change the pixels sent to the reader.
        using var encoded = image.Encode(SKEncodedImageFormat.Png, 100);
        return Convert.ToBase64String(encoded.ToArray());
    }
}
