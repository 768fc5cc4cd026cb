using System.Text.RegularExpressions;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The original files a document's pages were read from, as the store keeps them: which are gone,
/// where they are, and the numbers printed on them that tell one paper from another.
/// </summary>
internal static partial class RetainedOriginals
{
    /// <summary>How many of the pages' original files are no longer on this computer; a page
    /// that names no file counts as one gone.</summary>
    internal static int Missing(IEnumerable<PageResult> pages) =>
        pages.Select(page => page.SourcePath)
            .Where(path => string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();

    /// <summary>Each original file once, in page order, in the form <paramref name="normalize" /> gives it.</summary>
    internal static string[] Paths(IEnumerable<PageResult> pages, Func<string, string> normalize) =>
        [.. pages.Select(page => page.SourcePath).OfType<string>().Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(normalize).Distinct(StringComparer.OrdinalIgnoreCase)];

    /// <summary>The numbers printed on the pages (a run of letters and digits holding at least
    /// four digits, written without its separators); null when there are none.</summary>
    internal static IReadOnlySet<string>? PrintedNumbers(IEnumerable<PageResult> pages)
    {
        var numbers = pages.SelectMany(page => PrintedNumber().Matches(page.Text ?? ""))
            .Select(match => Regex.Replace(match.Value, @"[\-/.]", "").ToUpperInvariant())
            .Where(number => number.Count(char.IsAsciiDigit) >= 4)
            .ToHashSet(StringComparer.Ordinal);
        return numbers.Count == 0 ? null : numbers;
    }

    /// <summary>The printed numbers that stand on more than one document.</summary>
    internal static IReadOnlySet<string> CommonNumbers(IEnumerable<(string Id, IReadOnlyList<PageResult> Pages)> documents)
    {
        var seen = new Dictionary<string, string>(StringComparer.Ordinal);
        var common = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (id, pages) in documents.DistinctBy(document => document.Id))
            foreach (var number in PrintedNumbers(pages) ?? new HashSet<string>())
                if (!seen.TryAdd(number, id) && seen[number] != id) common.Add(number);
        return common;
    }

    /// <summary>Whether the pages are the fenced paper: they carry one of its printed numbers, or
    /// one of its confirmed values.</summary>
    internal static bool Matches(this SpentFinalFence fence, IReadOnlyList<PageResult> pages)
    {
        if (fence.Numbers is { } numbers && PrintedNumbers(pages) is { } printed && printed.Overlaps(numbers)) return true;
        var text = string.Join("\n", pages.Select(page => page.Text ?? ""));
        return fence.Values.Any(value => !string.IsNullOrWhiteSpace(value) &&
            text.Contains(value.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    [GeneratedRegex(@"[\p{L}\d][\p{L}\d\-/.]*\d[\p{L}\d\-/.]*")]
    private static partial Regex PrintedNumber();
}
