/*
 * Source-generated, case-insensitive regexes pull an account identifier or a box number out of
 * free text through named groups.
 */
#pragma warning disable CS1591

using System.Text.RegularExpressions;

namespace ZaldaRen.DocumentEngine.Core;

public static partial class DocumentCaseAssociatorV2
{
    /// <summary>
    /// Captures in "id" 4 to 20 letters, digits or hyphens after an account or customer label;
    /// "Cust No: AB-1234" yields "AB-1234".
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"\b(?:acct|account|customer|cust)\.?\s*(?:no|number|num|#|id)?\.?\s*[:#]?\s*(?<id>[A-Za-z0-9][A-Za-z0-9-]{3,19})\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial Regex AccountNoRegex();

    /// <summary>
    /// Captures in "box" 2 to 7 digits after a box label; "P.O. Box 4521" yields "4521".
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"\b(?:P\.?\s?O\.?\s*BOX|POST\s+OFFICE\s+BOX|LOCK\s?BOX|BOX)\s*#?\s*(?<box>\d{2,7})\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial Regex BoxNoRegex();

    /// <summary>
    /// Same pattern and options as BoxNoRegex, so both give identical matches.
    /// </summary>
    [GeneratedRegex(@"\b(?:P\.?\s?O\.?\s*BOX|POST\s+OFFICE\s+BOX|LOCK\s?BOX|BOX)\s*#?\s*(?<box>\d{2,7})\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex PoBoxRegex();
}

#pragma warning restore CS1591
