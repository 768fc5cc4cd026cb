using System.Globalization;

namespace ZaldaRen.CloudExport.Storage;

/// <summary>One line of a destination's field map: a job's field and the repository field it goes to. An empty target leaves the field out.</summary>
public sealed record FieldMapping(string Field, string Target);

/// <summary>The rules of a field map, shared by saving a destination and by filing into it.</summary>
public static class FieldMap
{
    public const int MaxLines = 200;
    public const int MaxName = 255;

    /// <summary>What is wrong with a map as given, or null when it can be saved.</summary>
    public static string? Check(IReadOnlyList<FieldMapping>? map)
    {
        if (map is null)
        {
            return null;
        }
        if (map.Count > MaxLines)
        {
            return $"A field map has at most {MaxLines} lines.";
        }
        if (map.Any(m => string.IsNullOrWhiteSpace(m?.Field)))
        {
            return "Each line of the field map names a field.";
        }
        if (map.Any(m => m.Field.Trim().Length > MaxName || (m.Target?.Trim().Length ?? 0) > MaxName))
        {
            return "A field name in the field map is too long.";
        }
        var twice = map.GroupBy(m => m.Field.Trim(), StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1);
        return twice is null ? null : $"{twice.Key} is in the field map twice.";
    }

    /// <summary>The map as it is stored: names trimmed, lines without a field dropped, one line a field (the first).</summary>
    public static IReadOnlyList<FieldMapping> Normalise(IReadOnlyList<FieldMapping>? map) =>
        (map ?? [])
            .Where(m => m is not null && !string.IsNullOrWhiteSpace(m.Field))
            .Select(m => new FieldMapping(m.Field.Trim(), m.Target?.Trim() ?? string.Empty))
            .DistinctBy(m => m.Field, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>The first target the map names that is not among <paramref name="names"/>, or null.</summary>
    public static string? MissingTarget(IReadOnlyList<FieldMapping>? map, IEnumerable<string> names)
    {
        var known = names.ToHashSet(StringComparer.OrdinalIgnoreCase);
        return Normalise(map).Select(m => m.Target).FirstOrDefault(t => t.Length > 0 && !known.Contains(t));
    }

    /// <summary>The values under the names they are filed by: a mapped field under its target, a field whose line has no target left out, any other field under its own name.</summary>
    public static IEnumerable<KeyValuePair<string, string>> Apply(IReadOnlyList<KeyValuePair<string, string>> fields, IReadOnlyList<FieldMapping>? map)
    {
        var lines = Normalise(map).ToDictionary(m => m.Field, m => m.Target, StringComparer.OrdinalIgnoreCase);
        foreach (var (name, value) in fields)
        {
            if (!lines.TryGetValue(name.Trim(), out var target))
            {
                yield return KeyValuePair.Create(name, value);
            }
            else if (target.Length > 0)
            {
                yield return KeyValuePair.Create(target, value);
            }
        }
    }
}

/// <summary>An exported value read as the kind of value a repository field holds.</summary>
public static class ExportValues
{
    public static bool TryIsoDate(string value, out string date)
    {
        date = FilingDates.TryParse(value, out var day) ? day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : string.Empty;
        return date.Length > 0;
    }

    /// <summary>A number as printed: currency signs and spaces dropped, a thousands separator told from a decimal one.</summary>
    public static bool TryNumber(string value, out decimal number)
    {
        var text = new string(value.Where(c => !char.IsWhiteSpace(c) && char.GetUnicodeCategory(c) != UnicodeCategory.CurrencySymbol).ToArray());
        var negative = text.StartsWith('(') && text.EndsWith(')');
        if (negative)
        {
            text = text[1..^1];
        }
        var comma = text.LastIndexOf(',');
        var dot = text.LastIndexOf('.');
        // "1.234,50" and "12,50" use the comma for decimals; "1,234.50" and "1,234" use it for thousands.
        text = comma > dot && (dot >= 0 || text.Length - comma - 1 != 3)
            ? text.Replace(".", string.Empty, StringComparison.Ordinal).Replace(',', '.')
            : text.Replace(",", string.Empty, StringComparison.Ordinal);
        var ok = decimal.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out number);
        number = negative ? -number : number;
        return ok && text.Length > 0;
    }

    public static string Invariant(decimal number) => number.ToString(CultureInfo.InvariantCulture);

    public static bool TryBool(string value, out bool flag)
    {
        switch (value.Trim().ToLowerInvariant())
        {
            case "yes" or "y" or "true" or "1" or "on" or "x" or "checked":
                flag = true;
                return true;
            case "no" or "n" or "false" or "0" or "off" or "unchecked":
                flag = false;
                return true;
            default:
                flag = false;
                return false;
        }
    }
}

/// <summary>A date as a filing path or a date column takes it: a day, whatever form it was printed in.</summary>
public static class FilingDates
{
    private static readonly string[] Exact = ["yyyy-MM-dd", "yyyy/MM/dd", "yyyyMMdd", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ssK"];

    /// <summary>ISO forms first; then the invariant culture's reading, month before day where digits alone could be either.</summary>
    public static bool TryParse(string value, out DateTime date)
    {
        var text = value?.Trim() ?? string.Empty;
        if (DateTime.TryParseExact(text, Exact, CultureInfo.InvariantCulture, DateTimeStyles.None, out date)
            || DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out date))
        {
            date = date.Date;
            return true;
        }
        return false;
    }
}
