namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline
{
    internal sealed partial record PositionedOcrLine
    {
        /// <summary>The fragment's words, as its text separates them.</summary>
        internal IReadOnlyList<string> Words => Text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    }

    internal sealed partial record FocusedPrintedRow
    {
        /// <summary>
        /// Whether the row stands whole: a description, and a value in each of quantity, unit price and
        /// amount. The item code is optional.
        /// </summary>
        internal bool IsComplete =>
            Description is not null && Quantity?.Number is not null && UnitPrice?.Number is not null && Amount?.Number is not null;
    }

    /// <summary>
    /// The fragments of a printed row that stand under one column of the header: those whose centre
    /// lies between the midpoints to the neighbouring columns (the first and last columns are open to
    /// the page's edges).
    /// </summary>
    private static IEnumerable<PositionedOcrLine> CellFragments(
        IReadOnlyList<PositionedOcrLine> row, FocusedLineItemHeader header, FocusedColumn column)
    {
        double[] centers = [header.Item, header.Description, header.Quantity, header.UnitPrice, header.Amount];
        var index = (int)column;
        var left = index == 0 ? double.NegativeInfinity : (centers[index - 1] + centers[index]) / 2;
        var right = index == centers.Length - 1 ? double.PositiveInfinity : (centers[index] + centers[index + 1]) / 2;
        return row.Where(fragment => fragment.CenterX >= left && fragment.CenterX < right);
    }

    /// <summary>The text printed in one column of a row, left to right; nothing when the column is empty there.</summary>
    private static DirectPrintedCell? DirectTextCell(
        IReadOnlyList<PositionedOcrLine> row, IReadOnlyList<OcrLine> source, FocusedLineItemHeader header, FocusedColumn column)
    {
        var fragments = CellFragments(row, header, column).OrderBy(fragment => fragment.Left).ToList();
        if (fragments.Count == 0) return null;
        var text = string.Join(" ", fragments.Select(fragment => fragment.Text));
        return new DirectPrintedCell(text, null, CombineEvidenceLine(text, fragments, source));
    }

    /// <summary>The number printed in one column of a row; nothing when the column holds no value there.</summary>
    private static DirectPrintedCell? DirectNumberCell(
        IReadOnlyList<PositionedOcrLine> row, IReadOnlyList<OcrLine> source, FocusedLineItemHeader header, FocusedColumn column)
    {
        var cell = DirectTextCell(row, source, header, column);
        return cell is not null && LayoutTableMapper.AsAmount(AccountingToken(cell.Text)) is { } value
            ? cell with { Number = value }
            : null;
    }

    /// <summary>
    /// One OCR line standing for the given fragments: the cell's text, the weakest confidence of the
    /// lines they came from (none known reads as zero), and the box around them all.
    /// </summary>
    private static OcrLine CombineEvidenceLine(string text, IReadOnlyList<PositionedOcrLine> fragments, IReadOnlyList<OcrLine> source)
    {
        var confidence = fragments.Where(fragment => fragment.SourceIndex >= 0 && fragment.SourceIndex < source.Count)
            .Select(fragment => source[fragment.SourceIndex].Confidence).DefaultIfEmpty(0).Min();
        var left = fragments.Min(fragment => fragment.Left);
        var right = fragments.Max(fragment => fragment.Left + fragment.Width);
        var top = (int)Math.Floor(fragments.Min(fragment => fragment.CenterY - fragment.Height / 2d));
        var bottom = (int)Math.Ceiling(fragments.Max(fragment => fragment.CenterY + fragment.Height / 2d));
        return new OcrLine(text, confidence, [new(left, top), new(right, top), new(right, bottom), new(left, bottom)]);
    }
}
