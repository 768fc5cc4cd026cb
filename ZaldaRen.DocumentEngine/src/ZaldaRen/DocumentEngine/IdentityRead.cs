using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ZaldaRen.DocumentEngine;

/// <summary>The identifiers learned for a field, each naming one answer.</summary>
internal sealed record IdentityReadSpec(IReadOnlyList<IdentityEntry> Map);

/// <summary>
/// The answer the sender's printed identifiers name: an identifier (a run of five or more letters
/// and digits holding a digit, kept under its upper-case key) names the answer most training
/// documents printing it gave, while that answer is supported twice and at least four times as
/// often as the others, less one (the price <see cref="ValueConvention"/> uses).
/// </summary>
internal static partial class IdentityRead
{
    [GeneratedRegex(@"(?<![\p{L}\p{N}])(?=[\p{L}\p{N}-]*\d)[\p{L}\p{N}][\p{L}\p{N}-]{3,}[\p{L}\p{N}](?![\p{L}\p{N}])", RegexOptions.CultureInvariant)]
    private static partial Regex Identifier();

    private const int Price = 4;

    private static HashSet<string> IdentifiersOn(IEnumerable<PageResult> pages) =>
        pages.SelectMany(page => page.Lines)
            .SelectMany(line => Identifier().Matches(line.Text ?? "").Select(match => match.Value.ToUpperInvariant()))
            .ToHashSet(StringComparer.Ordinal);

    /// <summary>The identifiers that name an answer; null when none does or dates are asked.</summary>
    internal static IdentityReadSpec? Learn(IReadOnlyList<SearchExample> train, string kind)
    {
        if (DateReading.Applies(kind))
            return null;
        var seen = new Dictionary<string, Dictionary<string, int>>(StringComparer.Ordinal);
        foreach (var example in train)
        {
            var answer = example.Answer.Trim();
            if (answer.Length == 0) continue;
            foreach (var identifier in IdentifiersOn(example.AllPages))
            {
                if (!seen.TryGetValue(identifier, out var answers))
                    seen[identifier] = answers = new Dictionary<string, int>(StringComparer.Ordinal);
                answers[answer] = answers.GetValueOrDefault(answer) + 1;
            }
        }
        var map = (
                from pair in seen
                let best = pair.Value.OrderByDescending(item => item.Value).ThenBy(item => item.Key, StringComparer.Ordinal).First()
                select new IdentityEntry(pair.Key, best.Key, best.Value, pair.Value.Values.Sum() - best.Value))
            .Where(entry => Stands(entry.Support, entry.Against))
            .OrderBy(entry => entry.Key, StringComparer.Ordinal)
            .ToList();
        return map.Count == 0 ? null : new IdentityReadSpec(map);
    }

    /// <summary>
    /// The one answer the identifiers on the pages name, with the held-out example's own vote
    /// taken back; null when none or several answers are named.
    /// </summary>
    internal static string? Execute(IdentityReadSpec spec, IReadOnlyList<PageResult> pages, SearchExample? leaveOut)
    {
        var printed = IdentifiersOn(pages);
        var own = leaveOut is null ? null : IdentifiersOn(leaveOut.AllPages);
        var answer = leaveOut?.Answer.Trim();
        var named = spec.Map
            .Where(entry => printed.Contains(entry.Key))
            .Where(entry => own is null || !own.Contains(entry.Key) || answer!.Length == 0
                ? Stands(entry.Support, entry.Against)
                : entry.Answer == answer ? Stands(entry.Support - 1, entry.Against) : Stands(entry.Support, entry.Against - 1))
            .Select(entry => entry.Answer)
            .Distinct(StringComparer.Ordinal)
            .ToList();
        return named.Count == 1 ? named[0] : null;
    }

    private static bool Stands(int support, int against) => support >= 2 && support - 1 >= Price * Math.Max(0, against);

    /// <summary>A short content stamp for the frozen map.</summary>
    internal static string Stamp(IdentityReadSpec spec) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            string.Join("\u001E", spec.Map.Select(entry => $"{entry.Key}\u001F{entry.Answer}\u001F{entry.Support}\u001F{entry.Against}"))))).Substring(0, 16);
}
