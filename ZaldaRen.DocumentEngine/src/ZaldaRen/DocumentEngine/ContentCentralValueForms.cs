using System.Globalization;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// How the engine's values read as Content Central's typed values: several values of one field
/// (which the engine joins with "; ") as the comma list the server takes, the words a kind of
/// value is named by, and whether a value that parses reads only one way.
/// </summary>
internal static class ContentCentralValueForms
{
    private const int QuotedAtMost = 80;

    internal static IReadOnlyList<string> SplitMultiple(string raw)
        => raw.Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

    internal static string JoinMultiple(string raw) => string.Join(", ", SplitMultiple(raw));

    /// <summary>A value as the operator is shown it, in quotes and cut to a readable length.</summary>
    internal static string Quote(string value)
    {
        var text = value.Trim();
        return "\u201C" + (text.Length > QuotedAtMost ? text[..QuotedAtMost] + "\u2026" : text) + "\u201D";
    }

    internal static string Describe(string remoteValueType) => remoteValueType switch
    {
        "date" => "a date",
        "decimal" => "a number",
        "integer" => "a whole number",
        _ => "text",
    };

    /// <summary>
    /// Whether a parsed value reads only one way: a date written year first (2026-03-05) or with a
    /// day past 12, and a number with no separator that could be a thousands or a decimal mark.
    /// </summary>
    internal static bool IsCertainTypedValue(string value, string remoteValueType, object? typed)
    {
        var text = value.Trim();
        switch (remoteValueType)
        {
            case "date":
                if (DateOnly.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                    return true;
                var parts = text.Split('/', '-', '.');
                return parts.Length == 3 && int.TryParse(parts[0], out var first) && int.TryParse(parts[1], out var second)
                    && (first > 12 || second > 12 || first == second);
            case "decimal":
                var commas = text.Count(c => c == ',');
                var points = text.Count(c => c == '.');
                // One mark of each, or a point alone, reads one way; a comma alone could be either.
                return commas == 0 || points == 1 && text.LastIndexOf('.') > text.LastIndexOf(',');
            default:
                return typed is not null;
        }
    }
}
