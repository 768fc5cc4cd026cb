namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Reads the caption a form prints beside one of its marking boxes.
/// </summary>
/// <remarks>
/// What is read is only what lies on the box's own line and not beyond the
/// next mark on either side.
/// </remarks>
internal static class CaptionReader
{
    /// <summary>The glyphs a marking box is itself made of, skipped over when choosing a caption.</summary>
    private static readonly char[] BoxGlyphs = ['□', '☐', '☑', '☒', '■', '▢', '○', '●', '•', '◯', '口', ' '];

    /// <summary>
    /// The words beside a box, run to the page's right or to its left, or
    /// <see langword="null"/> if nothing there reads as a caption.
    /// </summary>
    /// <remarks>
    /// The nearer of the two runs is taken; a run with fewer than two letters
    /// gives way to the other one when that has at least two.
    /// <paramref name="boxes"/> is every mark on the page, so a neighbour's box
    /// ends a run rather than being read as a word.
    /// </remarks>
    public static BoxedCaption? Read(
        MarkBox box,
        IReadOnlyList<OcrWord> words,
        IReadOnlyList<MarkBox> boxes,
        int height,
        int side = 0)
    {
        ArgumentNullException.ThrowIfNull(box);
        var row = Row(box, words);
        // A negative side reads only leftward, a positive one only rightward, zero both.
        var right = side < 0 ? new List<OcrWord>() : Run(box, row, boxes, height, toRight: true);
        var left = side > 0 ? new List<OcrWord>() : Run(box, row, boxes, height, toRight: false);

        // With runs on both sides, the left one wins only when strictly nearer; a tie goes to the
        // right.
        var run = right is { Count: > 0 }
            ? left is { Count: > 0 } && Gap(box, left[0].Box, false) < Gap(box, right[0].Box, true) ? left : right
            : left;

        var other = ReferenceEquals(run, right) ? left : right;
        // A run with fewer than two letters yields to the other side when that side has at least
        // two.
        if (run.Sum(word => word.Text.Count(char.IsLetter)) < 2 && other.Sum(word => word.Text.Count(char.IsLetter)) >= 2)
        {
            run = other;
        }

        if (run.Count is 0)
        {
            return null;
        }

        var ordered = run.OrderBy(word => word.Box.X).ToArray();
        // A typed box's words lose their leading mark token before joining.
        var names = ordered.Select(word => (box.Typed ? TypedMarks.StripLeadingToken(word.Text) : word.Text).Trim()).ToList();

        // A single letter just before a caption read to the right opens it.
        if (run == right)
        {
            var prefix = Prefix(box, words, ordered[0]);
            if (prefix is not null)
            {
                names.Insert(0, prefix);
            }
        }

        // Box glyphs at the start are removed so a misread box does not open the caption.
        var text = string.Join(' ', names).TrimStart(BoxGlyphs);
        text = Trim(text);
        if (text.Count(char.IsLetter) < 2)
        {
            return null;
        }

        // A typed box's caption is only trusted when every word read well.
        if (box.Typed && ordered.Any(word => word.Confidence < 0.8))
        {
            return null;
        }

        return new BoxedCaption(box, text, [.. ordered.Select(word => word.LineIndex).Distinct().Order()]);
    }

    /// <summary>
    /// Which side of a typed mark the text belongs to; -1 left, 1 right.
    /// </summary>
    /// <remarks>
    /// The text is on the left only when nothing follows the rightmost mark of
    /// the row and something precedes the leftmost one.
    /// </remarks>
    public static int TypedSide(
        MarkBox box,
        IReadOnlyList<OcrWord> words,
        IReadOnlyList<MarkBox> boxes,
        int height)
    {
        var row = boxes
            .Where(other => Math.Abs(other.CenterY - box.CenterY) < box.Size)
            .OrderBy(other => other.X).ToArray();

        // The box itself is in the row, since its centre distance is zero, so the row is never
        // empty.
        var left = row[0];
        var right = row[^1];
        var rightRun = Run(right, Row(right, words), boxes, height, toRight: true);
        var leftRun = Run(left, Row(left, words), boxes, height, toRight: false);

        // Defaults to the right whenever the row has text after its rightmost mark, or none before
        // its leftmost.
        return rightRun.Count is 0 && leftRun.Count > 0 ? -1 : 1;
    }

    /// <summary>
    /// The single letter directly before the caption's first word on the same
    /// line, centred no further left than one box size before the box and not
    /// past its right edge; letters easily misread for a box are ignored.
    /// </summary>
    private static string? Prefix(
        MarkBox box,
        IReadOnlyList<OcrWord> words,
        OcrWord first)
    {
        int index = -1;
        for (var position = 0; position < words.Count; position++)
        {
            if (ReferenceEquals(words[position], first))
            {
                index = position;
                break;
            }
        }

        // The word must directly precede the first caption word in reading order and be on the
        // same line.
        if (index < 1
            || words[index - 1] is not { } word
            || word.LineIndex != first.LineIndex
            || word.Box.X + word.Box.Width / 2d is var across && (across < box.X - box.Size || across > box.Right))
        {
            return null;
        }

        var text = word.Text.Trim().TrimStart(BoxGlyphs);
        // These letters are dropped because they are easily misread for a box outline.
        return text.Length is 1 && char.IsLetter(text[0]) && "OoDIl".IndexOf(text[0], StringComparison.Ordinal) < 0 ? text : null;
    }

    /// <summary>The words on the box's line whose centre lies outside the box.</summary>
    private static OcrWord[] Row(
        MarkBox box,
        IReadOnlyList<OcrWord> words) =>
        [.. words.Where(word => OnRow(box, word.Box)
            && word.Box.X + word.Box.Width / 2d is var across && (across < box.X || across > box.Right))];

    private static List<OcrWord> Run(
        MarkBox box,
        IReadOnlyList<OcrWord> row,
        IReadOnlyList<MarkBox> boxes,
        int height,
        bool toRight)
    {
        // A typed mark's caption is centred on the mark at letter height, so the
        // word a run begins with can sit no more than the box's own size short
        // of the edge the run starts from.
        var before = box.Typed ? box.Size + 4 : 2;
        // Rightward, a word must end past the box's right edge; leftward, it must start left of
        // the box and not reach past it.
        var run = row
            .Where(word => toRight ? word.Box.X >= box.X - before && End(word.Box) > box.Right + 2 : word.Box.X < box.X - 2 && !(End(word.Box) > box.Right + 2))
            .OrderBy(word => toRight ? word.Box.X : -(word.Box.X + word.Box.Width))
            .ToList();

        var kept = new List<OcrWord>();
        foreach (var word in run)
        {
            // The gap is measured from the box for the first word and from the last kept word
            // afterwards.
            var edge = kept.Count is 0 ? toRight ? box.Right : box.X : toRight ? End(kept[^1].Box) : kept[^1].Box.X;
            var gap = Math.Max(0, toRight ? word.Box.X - edge : edge - End(word.Box));

            // The first word may stand further off the box than later words
            // stand from each other.
            var allowed = kept.Count is 0 ? (box.Typed ? 2d : 1.2) * height : height;

            if (box.Typed && TypedMarks.IsToken(word.Text))
            {
                // The mark's own token is skipped when it opens the run close to
                // the box, and ends the run anywhere else.
                if (kept.Count is not 0
                    || Math.Abs(toRight ? word.Box.X - box.Right : box.X - End(word.Box)) > 2 * box.Size)
                {
                    break;
                }

                continue;
            }

            if (gap > allowed)
            {
                break;
            }

            // Another box on the line between the run and the word ends the run.
            if (boxes.Any(other => other != box
                    && Math.Abs(other.CenterY - box.CenterY) < box.Size
                    && (Between(other, edge, toRight ? word.Box.X : End(word.Box)) || Covers(word.Box, other))))
            {
                break;
            }

            // Rightward, a finished sentence or an opening bracket ends the caption.
            if (toRight && kept.Count > 0
                && (EndsSentence(kept[^1].Text) || word.Text.TrimStart().StartsWith('(')))
            {
                break;
            }

            kept.Add(word);

            // Reading leftward, a word that ends a sentence belongs to the text before the caption.
            if (!toRight && kept.Count > 1 && EndsSentence(word.Text))
            {
                kept.RemoveAt(kept.Count - 1);
                break;
            }
        }

        return kept;
    }

    /// <summary>
    /// Whether a word sits on the box's line: their vertical extents overlap by
    /// at least half the smaller of the two heights.
    /// </summary>
    private static bool OnRow(
        MarkBox box,
        OcrBox word)
    {
        var top = Math.Max(box.Y, word.Y);
        // Both extents are inclusive, hence the added one.
        return Math.Min(box.Bottom, word.Y + word.Height - 1) - top + 1 >= 0.5 * Math.Min(box.Size, word.Height);
    }

    /// <summary>Whether a word covers its neighbour's box, not merely ends against it.</summary>
    private static bool Covers(
        OcrBox word,
        MarkBox other) =>
        other.Typed
            ? word.X <= other.X && End(word) >= other.Right
            : word.X <= other.Right && End(word) >= other.X;

    private static bool Between(
        MarkBox other,
        int from,
        int to) =>
        other.CenterX > Math.Min(from, to) && other.CenterX < Math.Max(from, to);

    /// <summary>
    /// The last pixel column the word covers, inclusive.
    /// </summary>
    private static int End(OcrBox word) => word.X + word.Width - 1;

    /// <summary>The distance from the box's edge to a word on the given side.</summary>
    private static double Gap(MarkBox box, OcrBox word, bool toRight) =>
        toRight ? word.X - box.Right : box.X - End(word);

    /// <summary>Whether a caption already reads as a finished sentence, so a word after it belongs to something else.</summary>
    private static bool EndsSentence(string text) =>
        text.TrimEnd().EndsWith('.') || text.TrimEnd().EndsWith(':');

    private static string Trim(string caption) => caption.Trim().TrimEnd('.', ':', ';', ',').Trim();
}
