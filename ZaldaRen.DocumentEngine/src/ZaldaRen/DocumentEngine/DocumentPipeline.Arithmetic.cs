using System.Globalization;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline
{
    /// <summary>What a printed discount leaves of the price ("less 10%" leaves 0.9); nothing without one.</summary>
    internal static decimal? PrintedDiscountFactor(string? description) =>
        description is not null && PrintedDiscount.Match(description) is { Success: true } match
        && decimal.TryParse(match.Groups["p"].Value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var percent)
            ? 1 - percent / 100
            : null;

    /// <summary>
    /// A row balances as printed, or, when its description prints a discount, once that discount is
    /// taken from the price.
    /// </summary>
    internal static bool LineItemBalances(decimal? quantity, decimal? unitPrice, decimal? amount, string? description) =>
        LineItemBalances(quantity, unitPrice, amount)
        || (PrintedDiscountFactor(description) is { } factor && LineItemBalances(quantity, unitPrice * factor, amount));

    /// <summary>
    /// The lean of an OCR line's box: the mean slope of its top and bottom edges (a four-point box,
    /// corners clockwise from the top left); nothing for any other outline or an edge with no width.
    /// </summary>
    private static double? MeasureBoxSlope(IReadOnlyList<OcrPoint> polygon)
    {
        if (polygon.Count != 4) return null;
        double topWidth = polygon[1].X - polygon[0].X, bottomWidth = polygon[2].X - polygon[3].X;
        if (topWidth <= 0 || bottomWidth <= 0) return null;
        return ((polygon[1].Y - polygon[0].Y) / topWidth + (polygon[2].Y - polygon[3].Y) / bottomWidth) / 2;
    }
}
