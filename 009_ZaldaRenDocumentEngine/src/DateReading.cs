using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// A field's own date reading, learned from its confirmed answers: the order the document writes
/// a numeric date's parts in ("MDY", "DMY" or "YMD") and the format the answers deliver it in.
/// An order stands only while it reads the answers' dates at least four times as often as it
/// reads another date (the price <see cref="ValueConvention"/> uses).
/// </summary>
internal static partial class DateReading
{
    private const int Price = 4;

    /// <summary>The part orders a numeric date can be read in.</summary>
    internal static IReadOnlyList<string> AllOrders { get; } = ["MDY", "DMY", "YMD"];

    /// <summary>The ways a confirmed answer may write its date down, most common first.</summary>
    private static readonly string[] Formats =
    [
        "yyyy-MM-dd", "MM/dd/yyyy", "M/d/yyyy", "dd/MM/yyyy", "d/M/yyyy", "dd.MM.yyyy", "d.M.yyyy",
        "MM-dd-yyyy", "dd-MM-yyyy", "yyyy/MM/dd", "MM/dd/yy", "dd/MM/yy", "M/d/yy", "d/M/yy",
        "MMMM d, yyyy", "MMM d, yyyy", "d MMMM yyyy", "d MMM yyyy", "dd MMM yyyy", "dd-MMM-yyyy"
    ];

    /// <summary>Numeric dates (any separator) and dates with a month name.</summary>
    [GeneratedRegex(@"(?<![\p{L}\p{N}])(?:\d{1,4}[/.-]\d{1,2}[/.-]\d{1,4}|\p{L}{3,9}\.? \d{1,2},? \d{4}|\d{1,2}[ -]\p{L}{3,9}\.?[ -]\d{2,4})(?![\p{L}\p{N}])", RegexOptions.CultureInvariant)]
    private static partial Regex Token();

    internal static bool Applies(string kind) => kind.Trim().Equals("date", StringComparison.OrdinalIgnoreCase);

    internal static MatchCollection Tokens(string? text) => Token().Matches(text ?? "");

    /// <summary>
    /// The date one token writes, its numeric parts read in <paramref name="order"/>; a month
    /// named in words needs no order. Two-digit years pivot at 70, as <see cref="FormRewrite"/>'s do.
    /// </summary>
    internal static DateOnly? Parse(string token, string order)
    {
        var text = token.Trim();
        foreach (var named in new[] { "MMMM d, yyyy", "MMM d, yyyy", "MMM. d, yyyy", "MMMM d yyyy", "MMM d yyyy",
                     "d MMMM yyyy", "d MMM yyyy", "d-MMM-yyyy", "d-MMM-yy", "d MMM yy" })
        {
            if (DateOnly.TryParseExact(text, named, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                return date;
        }
        var parts = text.Split(['/', '.', '-']);
        if (parts.Length != 3 || order.Length != 3 || parts.Any(part => part.Length == 0 || !part.All(char.IsAsciiDigit)))
            return null;
        int day = 0, month = 0, year = 0;
        for (var index = 0; index < 3; index++)
        {
            var value = int.Parse(parts[index], CultureInfo.InvariantCulture);
            switch (order[index])
            {
                case 'D': day = value; break;
                case 'M': month = value; break;
                case 'Y':
                    if (parts[index].Length is not (2 or 4)) return null;
                    year = parts[index].Length == 2 ? (value < 70 ? 2000 : 1900) + value : value;
                    break;
            }
        }
        return year is >= 1 and <= 9999 && month is >= 1 and <= 12 && day >= 1 && day <= DateTime.DaysInMonth(year, month)
            ? new DateOnly(year, month, day)
            : null;
    }

    /// <summary>The one date a text holds when read in <paramref name="order"/>; null when it holds none or several.</summary>
    internal static DateOnly? Within(string? text, string order)
    {
        var dates = Tokens(text).Select(token => Parse(token.Value, order)).OfType<DateOnly>().Distinct().ToList();
        return dates.Count == 1 ? dates[0] : null;
    }

    /// <summary>The date an answer states beyond doubt: every order that reads a date reads the same one.</summary>
    internal static DateOnly? Confirmed(string? answer)
    {
        var dates = AllOrders.Select(order => Within(answer, order)).OfType<DateOnly>().Distinct().ToList();
        return dates.Count == 1 ? dates[0] : null;
    }

    /// <summary>Whether the token, in some order, writes the date the target states.</summary>
    internal static bool AnyOrder(string token, string target) =>
        Confirmed(target) is { } date && AllOrders.Any(order => Parse(token, order) == date);

    /// <summary>The formats that write <paramref name="date"/> exactly as the answer does.</summary>
    internal static IEnumerable<string> WrittenForms(DateOnly date, string answer) =>
        Formats.Where(format => date.ToString(format, CultureInfo.InvariantCulture) == answer.Trim());

    /// <summary>
    /// The field's date reading, or null when no order earns its place. Each order is scored on
    /// the readings whose answers state a date: support where it reads that date, against where
    /// it reads another. The delivery format is the one most answers are written in.
    /// </summary>
    internal static DateReadingSpec? Learn(IReadOnlyList<SearchExample> train, IReadOnlyList<string> readings)
    {
        var support = AllOrders.ToDictionary(order => order, _ => 0);
        var against = AllOrders.ToDictionary(order => order, _ => 0);
        var formats = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var index = 0; index < train.Count && index < readings.Count; index++)
        {
            if (Confirmed(train[index].Answer) is not { } date || readings[index] is not { Length: > 0 } reading)
                continue;
            foreach (var format in WrittenForms(date, train[index].Answer).Take(1))
                formats[format] = formats.GetValueOrDefault(format) + 1;
            foreach (var order in AllOrders)
            {
                if (Within(reading, order) is not { } read) continue;
                if (read == date) support[order]++;
                else against[order]++;
            }
        }
        var orders = AllOrders
            .Where(order => support[order] >= 2 && support[order] - 1 >= Price * against[order])
            .Select(order => new DateOrderEntry(order, support[order], against[order]))
            .OrderByDescending(entry => entry.Support).ThenBy(entry => entry.Against)
            .ToList();
        if (orders.Count == 0 || formats.Count == 0)
            return null;
        var output = formats.OrderByDescending(pair => pair.Value).ThenBy(pair => Array.IndexOf(Formats, pair.Key)).First().Key;
        return new DateReadingSpec(orders, output);
    }

    /// <summary>
    /// The reading's date written in the delivery format, read in the first order that still
    /// stands with the held-out example's own vote taken back; null when none reads a date.
    /// </summary>
    internal static string? Apply(DateReadingSpec spec, string reading, IReadOnlyList<PageResult>? pages,
        SearchExample? leaveOut = null, ICollection<string>? log = null)
    {
        var own = leaveOut is null ? null : Confirmed(leaveOut.Answer);
        foreach (var entry in spec.Orders)
        {
            var read = Within(reading, entry.Order);
            var support = entry.Support;
            var against = entry.Against;
            if (own is { } held && read is { } mine)
            {
                if (mine == held) support--;
                else against--;
            }
            if (support < 1 || support < Price * Math.Max(0, against) || read is not { } date)
                continue;
            log?.Add($"read {entry.Order}, written {spec.Output}");
            return date.ToString(spec.Output, CultureInfo.InvariantCulture);
        }
        return null;
    }

    internal static string Describe(DateReadingSpec spec) =>
        $"dates read {spec.Orders[0].Order} and written {spec.Output}";

    /// <summary>A short content stamp for the frozen reading.</summary>
    internal static string Stamp(DateReadingSpec spec) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            string.Join("\u001E", spec.Orders.Select(entry => $"{entry.Order}\u001F{entry.Support}\u001F{entry.Against}"))
            + "\u001E" + spec.Output))).Substring(0, 16);
}
