using System.Text.RegularExpressions;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Check marks typed as text rather than drawn: "[ ]", "[X]", "( )", "☐", "☒" and the like. The
/// text layer reads them as tokens beside their captions; on the image they show as the two
/// upright strokes of the brackets, or a box glyph, about one text line high.
/// </summary>
internal static partial class TypedMarks
{
    [GeneratedRegex(@"^(?:[\[\(][ xX✓✔✗×/]?[\]\)]|[☐☑☒□■▢◻◼])", RegexOptions.CultureInvariant)]
    private static partial Regex LeadingToken();

    /// <summary>Whether the word is a typed mark and nothing else.</summary>
    internal static bool IsToken(string text)
    {
        var trimmed = text.Trim();
        return LeadingToken().Match(trimmed) is { Success: true } match && match.Length == trimmed.Length;
    }

    /// <summary>The word without the typed mark it opens with.</summary>
    internal static string StripLeadingToken(string text)
        => LeadingToken().Replace(text.TrimStart(), "", 1);

    /// <summary>A typed box for each word that is, or opens with, a typed mark: a square one text line
    /// high on the word's left, inside the image.</summary>
    internal static IEnumerable<MarkBox> FindBoxes(InkImage image, IReadOnlyList<OcrWord> words, int height, CheckboxWork? work = null)
    {
        foreach (var word in words)
        {
            var trimmed = word.Text.Trim();
            if (trimmed.Length == 0 || !LeadingToken().IsMatch(trimmed))
                continue;
            if (work is not null && !work.Spend(CheckboxWork.HitCost))
                yield break;
            var size = Math.Max(2, height > 0 ? height : word.Box.Height);
            // A word that is the mark alone centres the box on it; a mark run into its caption sits at
            // the word's left edge.
            var x = IsToken(trimmed) ? word.Box.X + (word.Box.Width - size) / 2 : word.Box.X;
            var y = word.Box.Y + (word.Box.Height - size) / 2;
            if (x < 0 || y < 0 || x + size > image.Width || y + size > image.Height)
                continue;
            yield return new MarkBox(x, y, size, Typed: true);
        }
    }

    /// <summary>The typed marks of one size found on the image inside the area, each read by the
    /// upright strokes on its two sides, the best-scoring claiming its place over those it
    /// overlaps. Stops when the work allowed is spent.</summary>
    internal static IEnumerable<MarkBox> Search(InkImage image, int x0, int y0, int x1, int y1, int size, CheckboxWork? work = null)
    {
        var hits = new List<(MarkBox Box, double Score)>();
        size = Math.Max(3, size);
        for (var y = Math.Max(1, y0); y + size < Math.Min(image.Height - 1, y1 + 1); y++)
            for (var x = Math.Max(1, x0); x + size < Math.Min(image.Width - 1, x1 + 1); x++)
            {
                if (work is not null && !work.Spend(CheckboxWork.MeasureCost))
                    return Kept(hits);
                var box = new MarkBox(x, y, size, Typed: true);
                var strokes = Math.Min(
                    Math.Max(image.ColumnInk(box.X, box.Y, box.Bottom), image.ColumnInk(box.X + 1, box.Y, box.Bottom)),
                    Math.Max(image.ColumnInk(box.Right, box.Y, box.Bottom), image.ColumnInk(box.Right - 1, box.Y, box.Bottom)));
                if (strokes >= CheckboxDetector.EdgeInk && CheckboxDetector.OutsideScore(image, box) <= CheckboxDetector.OutsideInk)
                    hits.Add((box, strokes));
            }
        return Kept(hits);
    }

    private static List<MarkBox> Kept(List<(MarkBox Box, double Score)> hits)
    {
        var kept = new List<MarkBox>();
        foreach (var (box, _) in hits.OrderByDescending(hit => hit.Score))
            if (kept.All(other => other.Overlap(box) < 0.25))
                kept.Add(box);
        return kept;
    }
}
