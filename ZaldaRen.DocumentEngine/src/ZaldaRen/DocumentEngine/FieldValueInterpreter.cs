using System.Globalization;
using System.Text.RegularExpressions;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Reads a field's value as its kind says: a date becomes yyyy-MM-dd, an amount an invariant
/// decimal, a yes/no a boolean. A value that does not read as its kind keeps no canonical value
/// and gets a format warning; an empty value is "empty"; any other kind is taken as written.
/// Dates are read in the culture given, else the job's own date order (<see cref="JobDateOrder"/>).
/// </summary>
internal static partial class FieldValueInterpreter
{
    private const string NotOfKind = "Does not read as ";
    private const string NotExpectedFormat = "Does not match the expected format";

    private static readonly string[] MonthNames =
        ["january", "february", "march", "april", "may", "june", "july", "august", "september", "october", "november", "december"];

    internal static FieldInterpretation Interpret(string? kind, string? value) => Interpret(kind, value, null);

    internal static FieldInterpretation Interpret(string? kind, string? value, CultureInfo? culture)
    {
        string text = (value ?? string.Empty).Trim();
        if (text.Length == 0)
        {
            return new FieldInterpretation(null, "empty");
        }
        culture ??= JobDateOrder.Effective;
        switch ((kind ?? "text").Trim().ToLowerInvariant())
        {
            case "date":
                return ReadDate(text, culture) is { } day
                    ? Valid(day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))
                    : Invalid("a date");
            case "currency":
            case "money":
            case "amount":
                return ReadAmount(text, culture) is { } money
                    ? Valid(Scale(money) <= 2 ? money.ToString("0.00", CultureInfo.InvariantCulture) : Plain(money))
                    : Invalid("an amount");
            case "number":
            case "decimal":
            case "quantity":
                return ReadAmount(text, culture) is { } number
                    ? Valid(Plain(number))
                    : Invalid("a number");
            case "percentage":
            case "percent":
                return ReadAmount(text.Trim('%', ' '), culture) is { } percent && text.Count(c => c == '%') <= 1
                    ? Valid(Plain(percent))
                    : Invalid("a percentage");
            case "integer":
                return ReadAmount(text, culture) is { } whole && whole == decimal.Truncate(whole)
                    ? Valid(decimal.Truncate(whole).ToString(CultureInfo.InvariantCulture))
                    : Invalid("a whole number");
            case "boolean":
            case "checkbox":
                return ReadBoolean(text) is { } flag ? Valid(flag ? "true" : "false") : Invalid("yes or no");
            case "email":
                return EmailShape().IsMatch(text) ? Valid(text) : Invalid("an email address");
            default:
                return Valid(text);
        }
    }

    /// <summary>Whether a validation message is a verdict on the value's format (its kind or the
    /// field's expected format), which a restated valid value lifts.</summary>
    internal static bool IsFormatVerdict(string? message) =>
        message is not null
        && (message.StartsWith(NotOfKind, StringComparison.Ordinal)
            || message.StartsWith(NotExpectedFormat, StringComparison.Ordinal));

    /// <summary>Whether a written value falls outside a typed kind. No kind, an empty value or
    /// a kind that takes any text is never outside.</summary>
    internal static bool OutsideKind(string? kind, string? value) =>
        kind is not null && Interpret(kind, value).Status == "warning";

    /// <summary>Whether the whole value reads as one date.</summary>
    internal static bool IsWholeDate(string? value) => Interpret("date", value).Status == "valid";

    /// <summary>The spans of the month-name dates written in a text ("March 3, 2024", "3 Mar 2024").</summary>
    internal static IReadOnlyList<(int Start, int End)> MonthNameDatesIn(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return [];
        }
        return MonthNameDate().Matches(text)
            .Where(match => ReadDate(match.Value, CultureInfo.InvariantCulture) is not null)
            .Select(match => (match.Index, match.Index + match.Length))
            .ToList();
    }

    /// <summary>The span of the month-name date that takes in [start, end) of a line; the span
    /// itself where no such date covers it.</summary>
    internal static (int Start, int End) WholeMonthNameDate(string text, int start, int end)
    {
        foreach (var (from, to) in MonthNameDatesIn(text))
        {
            if (from <= start && end <= to && (from < start || to > end))
            {
                return (from, to);
            }
        }
        return (start, end);
    }

    private static FieldInterpretation Valid(string canonical) => new(canonical, "valid");

    private static FieldInterpretation Invalid(string what) => new(null, "warning", NotOfKind + what + ".");

    private static int Scale(decimal value) => (decimal.GetBits(value)[3] >> 16) & 0xFF;

    private static string Plain(decimal value) => (value / 1.0000000000000000000000000000m).ToString(CultureInfo.InvariantCulture);

    private static bool? ReadBoolean(string text) => text.ToLowerInvariant() switch
    {
        "true" or "yes" or "y" or "x" or "checked" or "on" or "1" => true,
        "false" or "no" or "n" or "unchecked" or "off" or "0" => false,
        _ => null,
    };

    /// <summary>An amount as printed: a currency sign or code, thousands separators, a sign
    /// before or after, or brackets for a negative. The culture's decimal separator decides
    /// where a single separator is ambiguous.</summary>
    private static decimal? ReadAmount(string text, CultureInfo culture)
    {
        string s = text.Trim();
        bool negative = false;
        if (s.StartsWith('(') && s.EndsWith(')'))
        {
            negative = true;
            s = s[1..^1].Trim();
        }
        s = CurrencyMark().Replace(s, string.Empty).Trim();
        if (s.EndsWith('-') || s.EndsWith("CR", StringComparison.OrdinalIgnoreCase))
        {
            negative = !negative;
            s = s.EndsWith('-') ? s[..^1].Trim() : s[..^2].Trim();
        }
        if (s.StartsWith('-') || s.StartsWith('−'))
        {
            negative = !negative;
            s = s[1..].Trim();
        }
        else if (s.StartsWith('+'))
        {
            s = s[1..].Trim();
        }
        // Spaces inside the digits are allowed only as thousands grouping ("1 234,50"), so
        // "25042 2 93" is not read as one number.
        s = CurrencyMark().Replace(s, string.Empty).Trim();
        if (SpacedDigits().IsMatch(s) && !SpaceGrouped().IsMatch(s))
        {
            return null;
        }
        s = s.Replace(" ", string.Empty).Replace("\u00a0", string.Empty).Replace("'", string.Empty);
        if (s.Length == 0 || !AmountShape().IsMatch(s))
        {
            return null;
        }
        int lastDot = s.LastIndexOf('.');
        int lastComma = s.LastIndexOf(',');
        char? decimalMark;
        if (lastDot >= 0 && lastComma >= 0)
        {
            decimalMark = lastDot > lastComma ? '.' : ',';
        }
        else if (lastDot < 0 && lastComma < 0)
        {
            decimalMark = null;
        }
        else
        {
            char mark = lastDot >= 0 ? '.' : ',';
            int count = s.Count(c => c == mark);
            int digitsAfter = s.Length - s.LastIndexOf(mark) - 1;
            // A mark that repeats, or stands before exactly three digits where the culture groups
            // with it, separates thousands; otherwise it is the decimal mark.
            decimalMark = count > 1 || (digitsAfter == 3 && culture.NumberFormat.NumberGroupSeparator == mark.ToString()
                                        && culture.NumberFormat.NumberDecimalSeparator != mark.ToString())
                ? null
                : mark;
        }
        string digits = decimalMark is { } d
            ? s.Replace(d == '.' ? "," : ".", string.Empty).Replace(d, '.')
            : s.Replace(",", string.Empty).Replace(".", string.Empty);
        if (digits.Count(c => c == '.') > 1
            || !decimal.TryParse(digits, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal amount))
        {
            return null;
        }
        return negative ? -amount : amount;
    }

    /// <summary>A date written with numbers in the culture's order, in ISO order, or with its
    /// month named.</summary>
    private static DateOnly? ReadDate(string text, CultureInfo culture)
    {
        string s = text.Trim().TrimEnd('.', ',');
        var iso = IsoDate().Match(s);
        if (iso.Success)
        {
            return Make(int.Parse(iso.Groups[1].Value, CultureInfo.InvariantCulture), int.Parse(iso.Groups[2].Value, CultureInfo.InvariantCulture),
                int.Parse(iso.Groups[3].Value, CultureInfo.InvariantCulture), culture);
        }
        var numeric = NumericDate().Match(s);
        if (numeric.Success)
        {
            int first = int.Parse(numeric.Groups[1].Value, CultureInfo.InvariantCulture);
            int second = int.Parse(numeric.Groups[2].Value, CultureInfo.InvariantCulture);
            int year = int.Parse(numeric.Groups[3].Value, CultureInfo.InvariantCulture);
            string pattern = culture.DateTimeFormat.ShortDatePattern;
            int day = pattern.IndexOf('d'), month = pattern.IndexOf('M'), yearAt = pattern.IndexOf('y');
            bool dayFirst = day >= 0 && month >= 0 && (day < month || (yearAt >= 0 && yearAt < month && yearAt < day && day < month));
            if (yearAt >= 0 && month >= 0 && yearAt < month)
            {
                dayFirst = false;
            }
            return dayFirst ? Make(year, second, first, culture) : Make(year, first, second, culture);
        }
        var named = MonthNameDate().Match(s);
        if (named.Success && named.Index == 0 && named.Length == s.Length)
        {
            string monthWord = named.Groups["m1"].Success ? named.Groups["m1"].Value : named.Groups["m2"].Value;
            int month = MonthOf(monthWord);
            string dayText = named.Groups["d1"].Success ? named.Groups["d1"].Value : named.Groups["d2"].Value;
            string yearText = named.Groups["y1"].Success ? named.Groups["y1"].Value : named.Groups["y2"].Value;
            if (month > 0)
            {
                return Make(int.Parse(yearText, CultureInfo.InvariantCulture), month, int.Parse(dayText, CultureInfo.InvariantCulture), culture);
            }
        }
        return null;
    }

    private static int MonthOf(string word)
    {
        string w = word.Trim('.').ToLowerInvariant();
        if (w == "sept")
        {
            w = "sep";
        }
        for (int i = 0; i < MonthNames.Length; i++)
        {
            if (w.Length >= 3 && MonthNames[i].StartsWith(w, StringComparison.Ordinal))
            {
                return i + 1;
            }
        }
        return 0;
    }

    private static DateOnly? Make(int year, int month, int day, CultureInfo culture)
    {
        if (year < 100)
        {
            year = culture.Calendar.ToFourDigitYear(year);
        }
        return year is >= 1 and <= 9999 && month is >= 1 and <= 12 && day >= 1 && day <= DateTime.DaysInMonth(year, month)
            ? new DateOnly(year, month, day)
            : null;
    }

    [GeneratedRegex(@"^(\d{4})[-/.](\d{1,2})[-/.](\d{1,2})$")]
    private static partial Regex IsoDate();

    [GeneratedRegex(@"^(\d{1,2})\s*[-/.]\s*(\d{1,2})\s*[-/.]\s*(\d{2}|\d{4})$")]
    private static partial Regex NumericDate();

    [GeneratedRegex(@"(?<![\p{L}\d])(?:(?<m1>[A-Za-z]{3,9}\.?)\s+(?<d1>\d{1,2})(?:st|nd|rd|th)?,?\s+(?<y1>\d{4})|(?<d2>\d{1,2})(?:st|nd|rd|th)?[\s-]+(?<m2>[A-Za-z]{3,9}\.?)[\s,-]+(?<y2>\d{4}))(?![\p{L}\d])")]
    private static partial Regex MonthNameDate();

    [GeneratedRegex(@"\d\s+\d")]
    private static partial Regex SpacedDigits();

    [GeneratedRegex(@"^\d{1,3}(?:[ \u00a0]\d{3})+(?:[.,]\d+)?$")]
    private static partial Regex SpaceGrouped();

    [GeneratedRegex(@"^\d[\d.,]*$")]
    private static partial Regex AmountShape();

    [GeneratedRegex(@"[\p{Sc}]|\b[A-Z]{3}\b")]
    private static partial Regex CurrencyMark();

    [GeneratedRegex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$")]
    private static partial Regex EmailShape();
}
