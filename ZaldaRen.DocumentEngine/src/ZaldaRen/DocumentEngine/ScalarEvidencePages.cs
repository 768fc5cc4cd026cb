/*
 * Trims a list of page images by dropping prose pages, meaning pages whose OCR text holds fewer
 * than two value-shaped tokens such as amounts, dates or long codes. ImagesFor finds those pages
 * through ProsePages, which counts tokens with ValueShapedTokens. It then keeps the other pages,
 * plus any prose page named in the evidence list, in their original order.
 */
namespace ZaldaRen.DocumentEngine;

using System.Text.RegularExpressions;

internal static partial class ScalarEvidencePages
{
    internal const int ProseBelow = 2;

    /// <summary>
    /// For example, "Total 1,250.00 due 03/15/2024" yields two matches, so its page is not prose.
    /// </summary>
    [GeneratedRegex(@"(?<![\w.])(\d{1,3}(,\d{3})+(\.\d{2})?|\d+\.\d{2}|\d{1,2}[/.-]\d{1,2}[/.-]\d{2,4}|\d{4}-\d{2}-\d{2}|[A-Za-z]{0,6}-?\d{3,}[A-Za-z0-9-]*)(?![\w])")]
    private static partial Regex ValueShaped();

    internal static int ValueShapedTokens(string pageText) =>
        string.IsNullOrWhiteSpace(pageText) ? 0 : ValueShaped().Count(pageText);

    internal static IReadOnlySet<int> ProsePages(
        IReadOnlyList<string> pageTexts)
    {
        ArgumentNullException.ThrowIfNull(pageTexts);
        var prose = Enumerable.Range(0, pageTexts.Count)
            .Where(index => ValueShapedTokens(pageTexts[index]) < ProseBelow)
            .ToHashSet();
        // When every page counts as prose, an empty set is returned so that no page is dropped.
        return prose.Count == pageTexts.Count
            ? new HashSet<int>()
            : prose;
    }

    internal static IReadOnlyList<string> ImagesFor(
        IReadOnlyList<string> imagePaths,
        IReadOnlyList<string>? pageOcrTexts,
        int fit,
        IReadOnlyList<string>? evidence = null)
    {
        ArgumentNullException.ThrowIfNull(imagePaths);
        // Nothing is trimmed when the images already fit, or when OCR text is missing or does not
        // line up one-to-one with the images.
        if (imagePaths.Count <= fit ||
            pageOcrTexts is null ||
            pageOcrTexts.Count != imagePaths.Count)
        {
            return imagePaths;
        }

        var prose = ProsePages(pageOcrTexts);
        var kept = evidence is { Count: > 0 }
            ? evidence.ToHashSet(StringComparer.OrdinalIgnoreCase)
            : null;
        if (prose.Count == 0)
        {
            return imagePaths;
        }

        var paths = new List<string>();
        // Evidence paths are matched ignoring case, and a null evidence set keeps no prose page.
        paths.AddRange(
            imagePaths.Where((path, index) => !prose.Contains(index) ||
                (kept?.Contains(path) ?? false)));
        return paths;
    }
}
