namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The resolution a PDF page is drawn at: 250 dpi, except that a page larger than a 12 x 18 in
/// sheet is drawn at that sheet's pixels, and never under 100 dpi.
/// </summary>
internal static class PdfPageResolution
{
    internal const int Standard = 250;
    internal const int Least = 100;
    private const double ShortSideInches = 12;
    private const double LongSideInches = 18;

    /// <summary>The dpi for a page of the given size in points (72 a inch).</summary>
    internal static int For(double widthPoints, double heightPoints)
    {
        var shortInches = Math.Min(widthPoints, heightPoints) / 72d;
        var longInches = Math.Max(widthPoints, heightPoints) / 72d;
        if (shortInches <= 0 || longInches <= 0) return Standard;
        // For example a 24 x 36 in drawing fits the sheet at half scale: 125 dpi.
        var scale = Math.Min(1d, Math.Min(ShortSideInches / shortInches, LongSideInches / longInches));
        return Math.Max(Least, (int)Math.Floor(Standard * scale));
    }
}
