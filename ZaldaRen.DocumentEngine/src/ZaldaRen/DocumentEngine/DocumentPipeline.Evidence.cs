using System.Globalization;
using System.Text.RegularExpressions;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline
{
    private static readonly Regex EvidenceToken = new(@"[\p{L}\p{N}]+", RegexOptions.Compiled);

    /// <summary>
    /// The text a document is classified from: its pages' text in order, each page under a
    /// "--- DOCUMENT PAGE n OF m ---" line when there is more than one.
    /// </summary>
    internal static string BuildClassificationText(IReadOnlyList<PageResult> pages) =>
        pages.Count == 1
            ? pages[0].Text ?? string.Empty
            : string.Join("\n\n", pages.Select((page, index) => $"--- DOCUMENT PAGE {index + 1} OF {pages.Count} ---\n{page.Text}"));

    /// <summary>The classification text is the whole document only when every page was read.</summary>
    internal static bool ClassificationEvidenceIsComplete(IReadOnlyList<PageResult> pages) =>
        NotReadPageNumbers(pages).Count == 0;

    /// <summary>A whole table's text is the whole document only when every page was read.</summary>
    internal static bool WholeTableTextEvidenceIsComplete(IReadOnlyList<PageResult> pages) =>
        NotReadPageNumbers(pages).Count == 0;

    /// <summary>How often each word or number occurs in a line, without regard to case.</summary>
    internal static Dictionary<string, int> TokenCounts(string text)
    {
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (Match token in EvidenceToken.Matches(text ?? string.Empty))
            counts[token.Value] = counts.GetValueOrDefault(token.Value) + 1;
        return counts;
    }

    /// <summary>
    /// The page and lines that print a reading: the reader's evidence text first, then each value,
    /// compared without whitespace; a number also matches a line printing the same amount
    /// ("1,234.50" for 1234.5). A reading printed nowhere falls back to the first page, citing no line.
    /// </summary>
    internal static (int PageNumber, IReadOnlyList<int> LineIndexes) FindEvidenceWithFallback(
        IReadOnlyList<PageResult> pages, string? evidenceText, params string?[] values)
    {
        foreach (var wanted in values.Prepend(evidenceText))
        {
            if (string.IsNullOrWhiteSpace(wanted))
                continue;
            var needle = NormalizeEvidence(wanted);
            bool numeric = decimal.TryParse(wanted, NumberStyles.Number, CultureInfo.InvariantCulture, out var amount);
            foreach (var page in pages)
            {
                var evidence = EvidencePage.Of(page);
                var lines = evidence.Lines
                    .Where((line, index) => evidence.Normalized[index].Contains(needle, StringComparison.OrdinalIgnoreCase))
                    .Select(line => line.Index)
                    .ToList();
                if (lines.Count == 0 && numeric)
                    lines = [.. evidence.NumericLines.Where(line => line.Values.Contains(amount)).Select(line => line.Index)];
                if (lines.Count > 0)
                    return (page.Number, lines);
            }
        }
        return (pages.FirstOrDefault()?.Number ?? 1, []);
    }
}
