using System.Globalization;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// A layout's table learned from its own pages: the anchor line printed just above the item rows
/// and the anchor line just below them. Between the two, every line of the page's spatial text
/// (cells joined by '|') is one item row: a description, then quantity, unit price and amount,
/// the three agreeing arithmetically. A map is learned only when every confirmed example shows its
/// confirmed rows, in order, between the same two anchors.
/// </summary>
public static class LayoutTableMapper
{
    /// <summary>The rendering of a plain map; a map with a description separator renders at <see cref="SeparatorRenderer"/>.</summary>
    internal const int PlainRenderer = DocumentPipeline.SpatialRenderVersion;
    internal const int SeparatorRenderer = 4;
    /// <summary>Added to the renderer version when the map names header variants.</summary>
    internal const int HeaderVariantsRenderer = 4000;
    /// <summary>A header may have this many variants at most.</summary>
    internal const int MaximumHeaderVariants = 8;

    // A product must equal its amount within a cent, with room for rounding.
    const decimal ArithmeticTolerance = 0.011m;

    public sealed record TableMap(string LayoutId, string HeaderAnchor, string FooterAnchor, int BuiltFromExamples)
    {
        /// <summary>The dash the confirmed descriptions use between their code and their text.</summary>
        public char? DescriptionSeparator { get; init; }

        /// <summary>Every header anchor the examples printed, when they printed more than one.</summary>
        public IReadOnlyList<string>? HeaderVariants { get; init; }

        /// <summary>The validated column rule a dedicated table experiment published for this layout; it reads the rows when set.</summary>
        internal DedicatedTableExperiment.Rule? ColumnRule { get; init; }

        /// <summary>The experiment that published <see cref="ColumnRule"/>, stamped on every row it reads.</summary>
        public string? ColumnExperimentId { get; init; }
    }

    public sealed record MappedRow(string Description, decimal? Quantity, decimal? UnitPrice, decimal? Amount)
    {
        /// <summary>The learning experiment a row came from, kept on the row until it is committed or withdrawn.</summary>
        public string? LearningExperimentId { get; init; }
    }

    /// <summary>The renderer version a map's rows were read under.</summary>
    internal static int RendererVersionFor(char? separator, bool headerVariants = false) =>
        (separator is null ? PlainRenderer : SeparatorRenderer) + (headerVariants ? HeaderVariantsRenderer : 0);

    /// <summary>
    /// A number as printed in a table cell: digits with thousands commas and a decimal point,
    /// an optional currency sign, and a minus sign or parentheses for a negative. Anything else,
    /// a percent or a date among them, is not an amount.
    /// </summary>
    internal static decimal? AsAmount(string? cell)
    {
        if (string.IsNullOrWhiteSpace(cell)) return null;
        var text = cell.Trim();
        var negative = false;
        if (text.Length > 2 && text[0] == '(' && text[^1] == ')')
        {
            negative = true;
            text = text[1..^1].Trim();
        }
        if (text.StartsWith('-') || text.EndsWith('-'))
        {
            if (negative) return null;
            negative = true;
            text = text.Trim('-').Trim();
        }
        text = text.TrimStart('$', '€', '£', '¥').Trim();
        if (text.Length == 0 || !char.IsAsciiDigit(text[0]) && text[0] != '.') return null;
        // Thousands commas must sit in threes before the point.
        var point = text.IndexOf('.');
        var whole = point < 0 ? text : text[..point];
        if (whole.Contains(',') && whole.Split(',') is var groups
            && (groups[0].Length is 0 or > 3 || groups.Skip(1).Any(group => group.Length != 3)))
            return null;
        if (!text.All(character => char.IsAsciiDigit(character) || character is ',' or '.'))
            return null;
        return decimal.TryParse(text, NumberStyles.AllowThousands | NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture, out var value)
            ? negative ? -value : value
            : null;
    }

    /// <summary>
    /// A line as an anchor: its text cells with their spacing collapsed, amounts left out, so the
    /// same printed line anchors every document of the layout whatever its figures.
    /// </summary>
    internal static string AnchorOf(string line) =>
        string.Join(" | ", Cells(line)
            .Where(cell => cell.Length > 0 && AsAmount(cell) is null)
            .Select(Collapse));

    /// <summary>
    /// One item row: a description, then quantity, unit price and amount in the last three cells,
    /// their product agreeing with the amount; null for any other line.
    /// </summary>
    internal static MappedRow? ParseRow(string line)
    {
        var cells = Cells(line).Where(cell => cell.Length > 0).ToArray();
        if (cells.Length < 4) return null;
        var quantity = AsAmount(cells[^3]);
        var unitPrice = AsAmount(cells[^2]);
        var amount = AsAmount(cells[^1]);
        if (quantity is null || unitPrice is null || amount is null) return null;
        var description = Collapse(string.Join(' ', cells[..^3]));
        if (!description.Any(char.IsLetter)) return null;
        try
        {
            if (Math.Abs(quantity.Value * unitPrice.Value - amount.Value) > ArithmeticTolerance) return null;
        }
        catch (OverflowException)
        {
            return null;
        }
        return new MappedRow(description, quantity, unitPrice, amount);
    }

    /// <summary>
    /// Learns the layout's map from at least two examples, each a page's spatial text and the rows
    /// confirmed on it. Null when an example does not show its rows between anchors, or the
    /// examples disagree on the footer.
    /// </summary>
    internal static TableMap? Learn(string layoutId, IReadOnlyList<(string Text, IReadOnlyList<MappedRow> Rows)> examples)
    {
        if (examples.Count < 2) return null;
        var headers = new List<string>();
        string? footer = null;
        char? separator = null;
        foreach (var (text, rows) in examples)
        {
            if (rows.Count < 2) return null;
            var lines = Lines(text);
            var found = FindRows(lines, rows);
            if (found is not { } start) return null;
            var end = start + rows.Count;
            if (start == 0 || end >= lines.Length) return null;
            var header = AnchorOf(lines[start - 1]);
            var below = AnchorOf(lines[end]);
            if (header.Length == 0 || below.Length == 0) return null;
            if (footer is null) footer = below;
            else if (!footer.Equals(below, StringComparison.OrdinalIgnoreCase)) return null;
            if (!headers.Contains(header, StringComparer.OrdinalIgnoreCase)) headers.Add(header);
            // The confirmed descriptions name the dash between code and text; it must be one dash.
            foreach (var row in rows)
                if (SpacedDash(row.Description) is { } dash)
                {
                    if (separator is { } known && known != dash) return null;
                    separator = dash;
                }
        }
        if (headers.Count > MaximumHeaderVariants) return null;
        return new TableMap(layoutId, headers[0], footer!, examples.Count)
        {
            DescriptionSeparator = separator,
            HeaderVariants = headers.Count > 1 ? headers : null
        };
    }

    /// <summary>
    /// The rows between the map's header and footer on this page, or null when the header is not
    /// printed exactly once, no footer follows, or a line between them is not an item row.
    /// </summary>
    internal static IReadOnlyList<MappedRow>? Extract(TableMap map, string text)
    {
        if (map.ColumnRule is { } rule)
            return DedicatedTableExperiment.Extract(rule, text)?
                .Select(row => row with { LearningExperimentId = map.ColumnExperimentId }).ToList();
        var lines = Lines(text);
        var headers = Enumerable.Range(0, lines.Length)
            .Where(index => IsHeader(map, AnchorOf(lines[index])))
            .ToArray();
        if (headers.Length != 1) return null;
        var rows = new List<MappedRow>();
        for (var index = headers[0] + 1; index < lines.Length; index++)
        {
            if (string.IsNullOrWhiteSpace(lines[index])) continue;
            if (AnchorOf(lines[index]).Equals(map.FooterAnchor, StringComparison.OrdinalIgnoreCase))
                return rows.Count > 0 ? rows : null;
            if (ParseRow(lines[index]) is not { } row) return null;
            rows.Add(map.DescriptionSeparator is { } separator
                ? row with { Description = WithSeparator(row.Description, separator) }
                : row);
        }
        return null;
    }

    /// <summary>Whether two readings of a table name the same rows, in order.</summary>
    internal static bool RowsAgree(IReadOnlyList<MappedRow> left, IReadOnlyList<MappedRow> right) =>
        left.Count == right.Count && left.Zip(right).All(pair => SameRow(pair.First, pair.Second));

    /// <summary>A header anchor, and every variant, is one non-empty line; variants include the header and repeat none.</summary>
    internal static bool ValidHeaders(string header, IReadOnlyList<string>? variants) =>
        !string.IsNullOrWhiteSpace(header) && !header.Contains('\n')
        && (variants is null
            || variants.Count is > 1 and <= MaximumHeaderVariants
            && variants.All(variant => !string.IsNullOrWhiteSpace(variant) && !variant.Contains('\n'))
            && variants.Contains(header, StringComparer.OrdinalIgnoreCase)
            && variants.Distinct(StringComparer.OrdinalIgnoreCase).Count() == variants.Count);

    /// <summary>The description with its one spaced dash written as <paramref name="separator"/>; unchanged without exactly one.</summary>
    internal static string WithSeparator(string description, char separator)
    {
        var dashes = SpacedDashes(description).ToList();
        return dashes.Count == 1
            ? description[..dashes[0]] + separator + description[(dashes[0] + 1)..]
            : description;
    }

    static bool IsHeader(TableMap map, string anchor) =>
        anchor.Equals(map.HeaderAnchor, StringComparison.OrdinalIgnoreCase)
        || map.HeaderVariants?.Contains(anchor, StringComparer.OrdinalIgnoreCase) == true;

    /// <summary>The first line from which the confirmed rows follow one another, in order.</summary>
    static int? FindRows(string[] lines, IReadOnlyList<MappedRow> rows)
    {
        int? found = null;
        for (var start = 0; start + rows.Count <= lines.Length; start++)
        {
            if (!rows.Select((row, offset) => ParseRow(lines[start + offset]) is { } printed && SameRow(printed, row)).All(match => match))
                continue;
            // Rows printed twice on one page cannot tell which run the table is.
            if (found is not null) return null;
            found = start;
        }
        return found;
    }

    static bool SameRow(MappedRow left, MappedRow right) =>
        DocumentPipeline.CollapseForAgreement(left.Description)
            .Equals(DocumentPipeline.CollapseForAgreement(right.Description), StringComparison.Ordinal)
        && left.Quantity == right.Quantity && left.UnitPrice == right.UnitPrice && left.Amount == right.Amount;

    static char? SpacedDash(string description)
    {
        var dashes = SpacedDashes(description).ToList();
        return dashes.Count == 1 ? description[dashes[0]] : null;
    }

    static IEnumerable<int> SpacedDashes(string text)
    {
        for (var position = 1; position < text.Length - 1; position++)
            if (text[position - 1] == ' ' && text[position + 1] == ' '
                && (text[position] == '-' || CharUnicodeInfo.GetUnicodeCategory(text[position]) == UnicodeCategory.DashPunctuation))
                yield return position;
    }

    static string[] Lines(string text) => text.Replace("\r", "").Split('\n');

    static string[] Cells(string line) => line.Split('|', StringSplitOptions.TrimEntries);

    static string Collapse(string text) => string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
}
