using System.Globalization;
using System.Text.RegularExpressions;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// A learned date reading: which order (month-day-year, day-month-year or year-month-day) a
/// job's readings write their numeric dates in, learned from the answers people confirmed, and the
/// form the answers write dates in. Applying it reads a value's date in the learned order and
/// writes it in the answers' form. A date whose month is named reads the same in every order.
/// </summary>
internal static partial class DateReading
{
    /// <summary>The orders a numeric date can be read in.</summary>
    internal static readonly IReadOnlyList<string> AllOrders = ["MDY", "DMY", "YMD"];

    private static readonly string[] Forms =
    [
        "yyyy-MM-dd", "MM/dd/yyyy", "M/d/yyyy", "dd/MM/yyyy", "d/M/yyyy", "MM-dd-yyyy", "dd-MM-yyyy",
        "dd.MM.yyyy", "d.M.yyyy", "MM/dd/yy", "dd/MM/yy", "yyyy/MM/dd", "MMMM d, yyyy", "MMM d, yyyy",
        "d MMMM yyyy", "d MMM yyyy", "MMMM dd, yyyy", "MMM dd, yyyy", "dd MMM yyyy",
    ];

    /// <summary>A learned reading applies to date fields only.</summary>
    internal static bool Applies(string kind) => kind.Trim().Equals("date", StringComparison.OrdinalIgnoreCase);

    /// <summary>The date-shaped tokens of a text: numeric dates with two separators, and dates with a named month.</summary>
    internal static MatchCollection Tokens(string text) => DateToken().Matches(text ?? string.Empty);

    /// <summary>A token read as a date in the given order ("MDY", "DMY", "YMD"; "MD" and "DM" stand
    /// for the first two); a named month reads the same in every order.</summary>
    internal static DateOnly? Parse(string token, string order)
    {
        string text = (token ?? string.Empty).Trim().TrimEnd('.', ',');
        if (DateTime.TryParseExact(text, ["MMMM d, yyyy", "MMM d, yyyy", "MMMM d yyyy", "MMM d yyyy", "d MMMM yyyy", "d MMM yyyy", "d-MMM-yyyy", "dd-MMM-yyyy", "MMM. d, yyyy"],
                CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var named))
        {
            return DateOnly.FromDateTime(named);
        }
        var numeric = NumericDate().Match(text);
        if (!numeric.Success)
        {
            return null;
        }
        int a = int.Parse(numeric.Groups[1].Value, CultureInfo.InvariantCulture);
        int b = int.Parse(numeric.Groups[2].Value, CultureInfo.InvariantCulture);
        int c = int.Parse(numeric.Groups[3].Value, CultureInfo.InvariantCulture);
        bool yearFirst = numeric.Groups[1].Value.Length == 4;
        return (order.ToUpperInvariant(), yearFirst) switch
        {
            (_, true) => Make(a, b, c),
            ("YMD", false) => null,
            ("DMY" or "DM", false) => Make(Year(numeric.Groups[3].Value, c), b, a),
            _ => Make(Year(numeric.Groups[3].Value, c), a, b),
        };
    }

    /// <summary>Whether the token, read in some order, is the date the target states.</summary>
    internal static bool AnyOrder(string token, string target) =>
        Confirmed(target) is { } wanted && AllOrders.Any(order => Parse(token, order) == wanted);

    /// <summary>The date an answer states beyond doubt: every order that reads it gives the same day.</summary>
    internal static DateOnly? Confirmed(string? answer)
    {
        if (string.IsNullOrWhiteSpace(answer))
        {
            return null;
        }
        var readings = AllOrders.Select(order => Parse(answer, order)).OfType<DateOnly>().Distinct().ToArray();
        return readings.Length == 1 ? readings[0] : null;
    }

    /// <summary>The date a text holds when read in the order: the one day its date tokens give, or null
    /// when they give none or disagree.</summary>
    internal static DateOnly? Within(string? text, string order)
    {
        var dates = Tokens(text ?? string.Empty).Select(token => Parse(token.Value, order)).OfType<DateOnly>().Distinct().ToArray();
        return dates.Length == 1 ? dates[0] : null;
    }

    /// <summary>The formats that write <paramref name="date"/> exactly as <paramref name="answer"/> does.</summary>
    internal static IEnumerable<string> WrittenForms(DateOnly date, string answer)
    {
        string written = (answer ?? string.Empty).Trim();
        return Forms.Where(form => date.ToString(form, CultureInfo.InvariantCulture).Equals(written, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Learns the order the readings write dates in from the examples whose answer states a date:
    /// an order is supported where the reading read in it gives the answer's day, and against where
    /// it gives another. Null when nothing needs correcting or no order is supported twice.
    /// </summary>
    internal static DateReadingSpec? Learn(IReadOnlyList<SearchExample> train, IReadOnlyList<string> readings)
    {
        var support = AllOrders.ToDictionary(order => order, _ => 0);
        var against = AllOrders.ToDictionary(order => order, _ => 0);
        var outputs = new Dictionary<string, int>(StringComparer.Ordinal);
        bool genuine = false;
        for (int index = 0; index < train.Count && index < readings.Count; index++)
        {
            if (Confirmed(train[index].Answer) is not { } wanted || string.IsNullOrWhiteSpace(readings[index]))
            {
                continue;
            }
            if (!string.Equals(readings[index].Trim(), train[index].Answer.Trim(), StringComparison.Ordinal))
            {
                genuine = true;
            }
            foreach (var form in WrittenForms(wanted, train[index].Answer).Take(1))
            {
                outputs[form] = outputs.GetValueOrDefault(form) + 1;
            }
            foreach (var order in AllOrders)
            {
                if (Within(readings[index], order) is not { } read)
                {
                    continue;
                }
                if (read == wanted) support[order]++;
                else against[order]++;
            }
        }
        var orders = AllOrders
            .Where(order => support[order] >= 2 && support[order] > against[order])
            .Select(order => new DateOrderEntry(order, support[order], against[order]))
            .OrderByDescending(entry => entry.Support - entry.Against)
            .ToArray();
        if (!genuine || orders.Length == 0 || outputs.Count == 0)
        {
            return null;
        }
        string output = outputs.OrderByDescending(pair => pair.Value).ThenBy(pair => pair.Key, StringComparer.Ordinal).First().Key;
        return new DateReadingSpec(orders, output);
    }

    /// <summary>
    /// The value's date read in the learned order and written in the answers' form, or null when it
    /// holds no date that order reads. With <paramref name="leaveOut"/>, that example's own support
    /// is withheld, and an order left without its margin is not used. When the value's date is in
    /// doubt, the pages decide: the order whose reading is printed on a page wins.
    /// </summary>
    internal static string? Apply(DateReadingSpec spec, string value, IReadOnlyList<PageResult>? pages,
        SearchExample? leaveOut = null, Action<string>? log = null)
    {
        foreach (var entry in spec.Orders)
        {
            int support = entry.Support;
            if (leaveOut is not null && Confirmed(leaveOut.Answer) is { } left && Within(leaveOut.Original, entry.Order) == left)
            {
                support--;
            }
            if (support < 2 || support <= entry.Against)
            {
                continue;
            }
            if (Within(value, entry.Order) is not { } date)
            {
                continue;
            }
            // A reading the order would change is kept only when no page prints the other reading.
            if (pages is not null && AllOrders.Select(order => Within(value, order)).OfType<DateOnly>().Distinct().Count() > 1)
            {
                var printed = pages.SelectMany(page => Tokens(page.Text).Select(token => Parse(token.Value, entry.Order))).OfType<DateOnly>().ToHashSet();
                if (printed.Count > 0 && !printed.Contains(date))
                {
                    log?.Invoke($"date reading {entry.Order} not printed on the pages");
                    continue;
                }
            }
            return date.ToString(spec.Output, CultureInfo.InvariantCulture);
        }
        return null;
    }

    /// <summary>The reading in words, for the learning report.</summary>
    internal static string Describe(DateReadingSpec spec) =>
        $"dates read {string.Join(" or ", spec.Orders.Select(entry => $"{Name(entry.Order)} ({entry.Support} for, {entry.Against} against)"))}, written as {spec.Output}";

    /// <summary>A stable key of the reading, for caching and comparing learned rules.</summary>
    internal static string Stamp(DateReadingSpec spec) =>
        string.Join(";", spec.Orders.Select(entry => $"{entry.Order}:{entry.Support}:{entry.Against}")) + "|" + spec.Output
        + (spec.Senders is { Count: > 0 } senders ? "|" + string.Join(";", senders.Select(sender => $"{sender.Key}={sender.Order}")) : "");

    private static string Name(string order) => order switch
    {
        "MDY" => "month first",
        "DMY" => "day first",
        _ => "year first",
    };

    private static int Year(string text, int value) => text.Length == 2 ? (value < 70 ? 2000 : 1900) + value : value;

    private static DateOnly? Make(int year, int month, int day) =>
        year is >= 1 and <= 9999 && month is >= 1 and <= 12 && day >= 1 && day <= DateTime.DaysInMonth(year, month)
            ? new DateOnly(year, month, day)
            : null;

    [GeneratedRegex(@"(?<![\d/.\-])(?:\d{1,4}[/.\-]\d{1,2}[/.\-]\d{2,4}|(?:Jan|Feb|Mar|Apr|May|Jun|Jul|Aug|Sep|Sept|Oct|Nov|Dec)[a-z]*\.?\s+\d{1,2},?\s+\d{4}|\d{1,2}[\s\-](?:Jan|Feb|Mar|Apr|May|Jun|Jul|Aug|Sep|Sept|Oct|Nov|Dec)[a-z]*[\s\-]\d{4})(?![\d/.\-])", RegexOptions.IgnoreCase)]
    private static partial Regex DateToken();

    [GeneratedRegex(@"^(\d{1,4})[/.\-](\d{1,2})[/.\-](\d{2,4})$")]
    private static partial Regex NumericDate();
}
