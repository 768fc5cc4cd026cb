using System.Text.RegularExpressions;

namespace ZaldaRen.DocumentEngine.Core.Classifiers;

/// <summary>
/// Shared regex patterns for text analysis.
/// </summary>
public static partial class RegexPatterns
{
    // Capture both short-year (9/8/69) and full (2024-01-15) dates
    [GeneratedRegex(@"(?<![\d/.-])(\d{1,2}[/.-]\d{1,2}[/.-]\d{2,4}|\d{4}-\d{1,2}-\d{1,2})(?![\d/.-])")]
    public static partial Regex Date();

    [GeneratedRegex(@"[A-Za-z0-9][A-Za-z0-9/.-]*")]
    public static partial Regex Token();

    /// <summary>
    /// Compact dotless "day month year" occurring mid-line as a caption
    /// segment, e.g. "28 12 14" produced by OCR of a printout date header.
    /// Distinct from Date() (which needs slash, dot or dash separators)
    /// and from DateWithTrailingTime() (<c>$</c>-anchored).
    /// Requires a 1-4 digit and a 2-4 digit term around 1-2 digits, separated
    /// by whitespace, with a non-word boundary on both sides, so it won't match
    /// range patterns like "1.0-1.5 (1.17 - 1.47)" or clock times "06.03.55".
    /// </summary>
    [GeneratedRegex(@"(?<![\w/.-])\d{1,4}\s+\d{1,2}\s+\d{2,4}(?![\w/-])", RegexOptions.CultureInvariant)]
    public static partial Regex DateCompactDotless();

    [GeneratedRegex(@"[\sT]+\d{1,2}:\d{2}(?::\d{2})?(?:\s*[AaPp]\.?[Mm]\.?)?$", RegexOptions.CultureInvariant)]
    public static partial Regex DateWithTrailingTime();

    [GeneratedRegex(@"^(?<a>\d{1,4}|[A-Za-z]{3,9}\.?)[\s/.,-]+(?<b>\d{1,4}|[A-Za-z]{3,9}\.?)[\s/.,-]+(?<c>\d{2,4})$", RegexOptions.CultureInvariant)]
    public static partial Regex SplitAcrossCaptionDate();
}
