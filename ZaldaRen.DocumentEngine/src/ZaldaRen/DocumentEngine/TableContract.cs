/*
 * Checks table proposals from a table reader against OCR page results before they are used. A
 * proposal names its model and mode, lists its source pages in order, and holds per-page grids of
 * cells that cite OCR words by index. Validate checks the whole proposal first, then each table
 * and cell, and throws InvalidDataException at the first failing check.
 */
using System.Linq;

namespace ZaldaRen.DocumentEngine;

internal sealed record FastTableCell(
    string Text,
    int PageNumber,
    OcrBox Box,
    System.Collections.Generic.IReadOnlyList<int> RetainedWordIndexes,
    int RowStart,
    int RowEnd,
    int ColumnStart,
    int ColumnEnd,
    bool ColumnHeader,
    bool RowHeader);

internal sealed record FastTableGrid(
    int PageNumber,
    int TableNumber,
    System.Collections.Generic.IReadOnlyList<FastTableCell> Cells);

internal sealed record FastTableRegion(int PageNumber, OcrBox Box);

internal sealed record FastTableProposal(
    string Model,
    string Mode,
    System.Collections.Generic.IReadOnlyList<int> SourcePageNumbers,
    System.Collections.Generic.IReadOnlyList<FastTableGrid> Tables,
    System.Collections.Generic.IReadOnlyList<FastTableRegion>? Regions = null)
{
    internal const string TableFormerModel = "TableFormer", TableFormerMode = "accurate", TatrModel = "TATR", TatrMode = "crop";
    /// <summary>
    /// Any model other than TATR or PaddleOCR-VL is labelled "TableFormer ACCURATE".
    /// </summary>
    internal string ReaderName => Model == TatrModel ? TatrModel : Model == "PaddleOCR-VL" ? "PaddleOCR-VL" : "TableFormer ACCURATE";
    internal void Validate(System.Collections.Generic.IReadOnlyList<PageResult> pages)
    {
        // Three model and mode pairs are accepted: TableFormer with accurate, TATR with crop, and
        // PaddleOCR-VL with crop. Source pages must equal the page numbers in the same order, with
        // no repeats. Proposals are limited to 128 tables and 20000 cells in total, and (page,
        // table) pairs must be unique. Any regions must lie inside their page's pixels, and the
        // long sums keep these checks from overflowing.
        if (((Model != TableFormerModel || Mode != TableFormerMode) && ((Model != TatrModel || Mode != TatrMode) && (Model != "PaddleOCR-VL" || Mode != TatrMode)))
            || SourcePageNumbers == null || !SourcePageNumbers.SequenceEqual(pages.Select(p => p.Number)) || Tables == null || Tables.Count > 128 || pages.Select(p => p.Number).Distinct().Count() != pages.Count || Tables.Any(t => t == null || t.Cells == null)
            || Tables.Sum(t => (long)t.Cells.Count) > 20000 || Tables.Select(t => (t.PageNumber, t.TableNumber)).Distinct().Count() != Tables.Count || Regions != null && (Regions.Count > 128 || Regions.Any(r => r?.Box == null || pages.FirstOrDefault(p => p.Number == r.PageNumber) is not { } p || r.Box.X < 0 || r.Box.Y < 0 || r.Box.Width <= 0 || r.Box.Height <= 0 || (long)r.Box.X + r.Box.Width > p.PixelWidth || (long)r.Box.Y + r.Box.Height > p.PixelHeight))) throw new System.IO.InvalidDataException("Invalid table proposal identity or bounds.");
        foreach (var table in Tables)
        {
            if (pages.FirstOrDefault(p => p.Number == table.PageNumber) is not { } page || table.TableNumber < 1) throw new System.IO.InvalidDataException("Unknown table page.");
            foreach (var cell in table.Cells)
            {
                // Spans are half-open: RowStart 0 with RowEnd 1 covers a single row. Rows are
                // capped at 2000 and columns at 128, and word indexes must be distinct and within
                // page.Words.
                if (cell == null || cell.PageNumber != page.Number || cell.Box == null || cell.Text == null || cell.RowStart < 0 || cell.RowEnd <= cell.RowStart || cell.RowEnd > 2000 || cell.ColumnStart < 0 || cell.ColumnEnd <= cell.ColumnStart || cell.ColumnEnd > 128 || cell.Box.X < 0 || cell.Box.Y < 0 || cell.Box.Width <= 0 || cell.Box.Height <= 0 || (long)cell.Box.X + cell.Box.Width > page.PixelWidth || (long)cell.Box.Y + cell.Box.Height > page.PixelHeight || cell.RetainedWordIndexes == null || cell.RetainedWordIndexes.Distinct().Count() != cell.RetainedWordIndexes.Count || cell.RetainedWordIndexes.Any(i => i < 0 || i >= page.Words.Count)) throw new System.IO.InvalidDataException("Invalid table cell geometry or source indexes.");
                var words = cell.RetainedWordIndexes.Select(i => page.Words[i]).ToArray();
                // Text must equal the retained words joined by single spaces, in their listed
                // order. Each word's centre may lie up to 1 pixel outside the cell. For example, a
                // word at X 10 with width 4 has centre 12, which still passes for a cell starting
                // at X 13.
                if (string.Join(" ", words.Select(w => w.Text)) != cell.Text || words.Any(word => word.Box.X + word.Box.Width / 2.0 < cell.Box.X - 1 || word.Box.Y + word.Box.Height / 2.0 < cell.Box.Y - 1 || word.Box.X + word.Box.Width / 2.0 > (long)cell.Box.X + cell.Box.Width + 1L || word.Box.Y + word.Box.Height / 2.0 > (long)cell.Box.Y + cell.Box.Height + 1L)) throw new System.IO.InvalidDataException("Table cell does not reproduce its retained OCR evidence.");
            }
        }
    }
}
