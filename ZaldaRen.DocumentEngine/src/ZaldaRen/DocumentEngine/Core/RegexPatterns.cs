using System.Text.RegularExpressions;

namespace ZaldaRen.DocumentEngine.Core;

/// <summary>
/// Source-generated <see cref="Regex"/> instances for text processing.
/// Each pattern is exposed as a singleton instance so call sites can use
/// <c>PatternName().IsMatch(input)</c>, <c>PatternName().Match(input)</c>, etc.
/// </summary>
public static partial class RegexPatterns
{
    /// <summary>
    /// Detects the start of a footer section by keyword (case-insensitive,
    /// whole words only).
    /// </summary>
    [GeneratedRegex(@"(?i)\b(?:subtotal|total\s*due|balance\s*due|amount\s*due|grand\s*total|total\s*amount|sales\s*tax|tax\s*rate|freight|sincerely|regards|yours\s*truly|thank\s*you|questions|please\s*remit|remit\s*to|make\s*checks?|payable\s*to|terms\s*and\s*conditions|authorized\s*signature|signature|date\s*signed|education|skills|references)\b")]
    public static partial Regex FooterSectionStart();

    /// <summary>
    /// Matches any non-whitespace token (word) for tokenization.
    /// </summary>
    [GeneratedRegex(@"\S+")]
    public static partial Regex SplitWords();

    /// <summary>
    /// Matches one or more consecutive decimal digits.
    /// </summary>
    [GeneratedRegex(@"\d+")]
    public static partial Regex Digits();

    /// <summary>
    /// Strict whitespace-separated numeric pair. Two capture groups; use
    /// <see cref="Regex.Match(string)"/> then read groups by index.
    /// </summary>
    [GeneratedRegex(@"(\d+)\s+(\d+)")]
    public static partial Regex NumericPair();

    /// <summary>
    /// Detects a PDF /ID entry.
    /// </summary>
    [GeneratedRegex(@"/ID\s*\[")]
    public static partial Regex TrailerId();
}
