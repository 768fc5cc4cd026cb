/*
 * Recognises printed item codes in OCR page text. It counts rows that look like line-item headers
 * once the page is put in levelled reading order, splits a line into a short code and its
 * description, and counts code stems that appear both bare and with hyphenated suffixes.
 */
using System.Text.RegularExpressions;
using ZaldaRen.CloudSemanticProtocol;
using Microsoft.Data.Sqlite;
using SkiaSharp;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline : IDisposable
{
    private static int PrintedLineItemHeaderCount(PageResult source)
    {
        PageResult levelled = PageReadingOrder.Levelled(source);
        IReadOnlyList<int> sourceIndexes = PageReadingOrder.LevelledLineSourceIndexes(source);
        // Returns 0 unless the levelled order maps one-to-one onto the source lines: the counts
        // match, every index is in range, and no index repeats.
        if (sourceIndexes.Count != levelled.Lines.Count
            || sourceIndexes.Any(index => index < 0 || index >= source.Lines.Count)
            || sourceIndexes.Distinct().Count() != source.Lines.Count)
            return 0;

        return BandIntoPrintedRows(PositionOcrLines(levelled.Lines, sourceIndexes))
            .Count(row => FindPrintedLineItemHeader(row) is not null);
    }

    private static bool TrySplitPrintedItemCode(string value, out string itemCode, out string description)
    {
        itemCode = string.Empty;
        description = string.Empty;
        if (string.IsNullOrWhiteSpace(value))
            return false;

        // A code is uppercase letters or digits in hyphen-joined groups. It is followed by a
        // separator (|, :, ·, •) or by whitespace, then by a description that starts with a
        // non-space character.
        var match = Regex.Match(
            value,
            @"^\s*(?<code>[\p{Lu}\p{Nd}]+(?:-[\p{Lu}\p{Nd}]+)*)(?:\s*[|:·•]\s*|\s+)(?<description>\S.*)\s*$",
            RegexOptions.CultureInvariant,
            TimeSpan.FromMilliseconds(100));
        if (!match.Success)
            return false;

        itemCode = match.Groups["code"].Value;
        description = match.Groups["description"].Value.Trim();
        // Hyphens are not counted, so "AB-12" has 4 characters and passes, while "A" and "ABCDEF"
        // fail.
        int characterCount = ItemCodeCharacterCount(itemCode);
        return characterCount >= 2 && characterCount <= 5 && description.Length > 0;
    }

    private static int ItemCodeCharacterCount(string itemCode) =>
        itemCode.Count(char.IsLetterOrDigit);

    /// <summary>
    /// A stem counts once only when the list holds both the bare stem and some hyphenated code on
    /// it. For example, "A1" with "A1-2" gives 1, but "A1-2" alone gives 0.
    /// </summary>
    private static int RecurringPrintedItemCodeFamilyCount(IReadOnlyList<string> itemCodes) =>
        itemCodes
            .Select(code => code.Split('-', 2, StringSplitOptions.None)[0])
            .Distinct(StringComparer.Ordinal)
            .Count(stem =>
                itemCodes.Any(code => code.Equals(stem, StringComparison.Ordinal))
                && itemCodes.Any(code => code.StartsWith(stem + "-", StringComparison.Ordinal)));
}
