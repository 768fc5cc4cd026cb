using System.Globalization;
using System.Text.RegularExpressions;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// How values are written for Content Central and described to the person fixing them: a
/// multiple-value field holds its values joined with "; " and is sent comma-separated; a value is
/// quoted (and shortened) when a message shows it; a typed value is "certain" only when it reads
/// one way (a date whose day and month could swap, or an amount whose one separator could be a
/// thousands mark, is not).
/// </summary>
internal static partial class ContentCentralValueForms
{
    private const int QuotedCharacters = 60;

    /// <summary>The values of a multiple-value field, trimmed, blanks left out.</summary>
    internal static IReadOnlyList<string> SplitMultiple(string raw) =>
        (raw ?? string.Empty).Split(';').Select(part => part.Trim()).Where(part => part.Length > 0).ToArray();

    /// <summary>The values of a multiple-value field as Content Central takes them: comma-separated.</summary>
    internal static string JoinMultiple(string raw) => string.Join(", ", SplitMultiple(raw));

    /// <summary>A value as a message shows it: on one line, shortened, in quotation marks.</summary>
    internal static string Quote(string value)
    {
        string line = string.Join(" ", (value ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        if (line.Length > QuotedCharacters)
        {
            line = line[..(QuotedCharacters - 1)] + "…";
        }
        return "\u201C" + line + "\u201D";
    }

    /// <summary>What a Content Central value type takes, in words.</summary>
    internal static string Describe(string? remoteValueType) => (remoteValueType ?? "text").ToLowerInvariant() switch
    {
        "date" => "a date",
        "decimal" => "a number",
        "integer" => "a whole number",
        "boolean" => "yes or no",
        _ => "text",
    };

    /// <summary>Whether a value that was read as its type reads only one way.</summary>
    internal static bool IsCertainTypedValue(string value, string? remoteValueType, object? typed)
    {
        string text = (value ?? string.Empty).Trim();
        switch ((remoteValueType ?? "text").ToLowerInvariant())
        {
            case "date":
                var numeric = NumericDate().Match(text);
                if (!numeric.Success)
                {
                    return true;
                }
                int first = int.Parse(numeric.Groups[1].Value, CultureInfo.InvariantCulture);
                int second = int.Parse(numeric.Groups[2].Value, CultureInfo.InvariantCulture);
                // Day and month could swap only when both are 12 or less and they differ.
                return first > 12 || second > 12 || first == second;
            case "decimal":
            case "integer":
                // One separator before exactly three digits is a thousands mark in some places and
                // a decimal point in others.
                return !AmbiguousSeparator().IsMatch(text);
            default:
                return typed is not null || text.Length > 0;
        }
    }

    [GeneratedRegex(@"^(\d{1,2})[/.\-](\d{1,2})[/.\-](\d{2}|\d{4})$")]
    private static partial Regex NumericDate();

    [GeneratedRegex(@"^[^\d]*-?\d{1,3}[.,]\d{3}[^\d.,]*$")]
    private static partial Regex AmbiguousSeparator();
}
