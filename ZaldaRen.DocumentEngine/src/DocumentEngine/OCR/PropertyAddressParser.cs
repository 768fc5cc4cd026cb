/*
 * Defines two source-generated regexes, one for a numbered street line and one for a state code
 * followed by a ZIP.
 */
using System.Text.RegularExpressions;

namespace DocumentEngine.OCR;

/// <summary>Extracts the primary subject property site address from OCR plain text.</summary>
public static partial class PropertyAddressParser
{
    /// <summary>
    /// ^ anchors at the input start, so match one line at a time. For example, "12 Oak Ridge Rd"
    /// matches with number 12 and name Oak.
    /// </summary>
    [GeneratedRegex(
        @"^\s*(?<number>\d{1,6})\s+(?<name>[A-Za-z0-9]+)\b.*\b(?:st|street|ave|avenue|rd|road|blvd|boulevard|dr|drive|way|ln|lane|pkwy|parkway|hwy|highway|ct|court|pl|place|cir|circle|ter|terrace)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex StreetLineRegex();

    /// <summary>
    /// Case-sensitive, so the state must be two capital letters. A +4 suffix is allowed, but only
    /// the five-digit ZIP is captured.
    /// </summary>
    [GeneratedRegex(
        @"\b[A-Z]{2}\s+(?<zip>\d{5})(?:-\d{4})?\b",
        RegexOptions.CultureInvariant)]
    private static partial Regex StateZipRegex();
}
