using System;
using System.Collections.Generic;
using System.Linq;
using ZaldaRen.SemanticReader;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Finding one choice's answer on a scan: the mark beside each option, from the
/// words and the ink together. Position from the layout's boxes comes first;
/// the lines that name the options settle it when that is not sure.
/// </summary>
internal static class ChoiceReader
{
    /// <summary>The choice's answer from a page - or null when the page reads
    /// under none of its captions or boxes.</summary>
    public static ChoiceReading? Read(ChoiceGroup group, ChoicePage page, string? layoutId)
    {
        ArgumentNullException.ThrowIfNull(group);
        ArgumentNullException.ThrowIfNull(page);
        // A missing layout, or a layout with no boxes for this group, goes straight to reading by
        // caption.
        LayoutBoxes? layout = group.On(layoutId);
        ChoiceReading? byPosition = layout is null ? null : ByPosition(layout, page);
        // A placed reading is trusted where it is sure; otherwise the form's
        // captions settle it instead.
        if (byPosition is { Sure: true })
        {
            return byPosition;
        }

        return ByCaption(group, page);
    }

    /// <summary>The answer beside the captions that name its options. Each option
    /// takes the mark whose caption matches it best, unless another option has
    /// already taken that mark; null when fewer than two options are located.</summary>
    internal static ChoiceReading? ByCaption(ChoiceGroup group, ChoicePage page)
    {
        IReadOnlyList<BoxedCaption> found = page.Near(group.Options);
        string[] captions = found.Select(caption => caption.Caption).ToArray();
        var located = new List<(string Option, BoxedCaption Caption)>();
        foreach (string option in group.Options)
        {
            // Each option keeps its own best caption; when that mark is already taken the option
            // is dropped, not moved to its next best.
            int? at = CaptionMatch.Best(option, captions);
            if (at is { } index && located.All(item => item.Caption != found[index]))
            {
                located.Add((option, found[index]));
            }
        }

        // With one option there is nothing to weigh its mark against.
        if (located.Count < 2)
        {
            return null;
        }

        return Measure(page, located.Select(item => item.Option).ToList(),
            located.Select(item => item.Caption.Box).ToList(),
            located.Select(item => item.Caption.LineIndexes).ToList(),
            byPosition: false);
    }

    /// <summary>The answer where the layout places it: each option's box, moved
    /// to where its own mark sits. Every box must place - if one cannot, the
    /// result is null.</summary>
    internal static ChoiceReading? ByPosition(LayoutBoxes layout, ChoicePage page)
    {
        var placed = layout.Boxes.Select(box => Snap(page.Image,
            box.On(page.Image.Width, page.Image.Height), page.Height, page.Work)).ToArray();
        // One box that fails to place voids the whole reading, so scores never come from a partial
        // set of options.
        if (placed.Length < 2 || placed.Any(box => box is null))
        {
            return null;
        }

        // Each box's caption lines are read with the other placed boxes known.
        MarkBox[] placedBoxes = placed.Select(box => box!).ToArray();
        // Each caption is read with all placed boxes known, so a line beside a neighbouring box is
        // not claimed twice.
        var lines = placedBoxes.Select(box => CaptionReader.Read(box, page.Page.Words, placedBoxes, page.Height)
            ?.LineIndexes ?? System.Array.Empty<int>()).ToArray();
        return Measure(page, layout.Boxes.Select(box => box.Option).ToArray(), placedBoxes, lines, byPosition: true);
    }

    private static ChoiceReading Measure(ChoicePage page, IReadOnlyList<string> options, IReadOnlyList<MarkBox> boxes,
        IReadOnlyList<IReadOnlyList<int>> lines, bool byPosition)
    {
        var scores = new List<double>();
        scores.AddRange(boxes.Select(box => CheckboxMarks.InkInside(page.Image, box)));
        MarkReading marks = CheckboxMarks.Decide(scores);
        int? answered = marks.Marked;
        // Marked indexes the scores, and so the options list in the same order as the boxes.
        string? option = answered is { } at ? options[at] : null;
        return new ChoiceReading(option, marks, boxes, options, lines, byPosition);
    }

    /// <summary>The mark nearest <paramref name="expected"/> within reach of it and
    /// of about its size. Typed marks are searched with <paramref name="height"/>
    /// as their size when it is known; drawn boxes and rings are scored over
    /// nearby places and sizes. Null when nothing scores well enough or the
    /// work allowed is spent.</summary>
    internal static MarkBox? Snap(InkImage image, MarkBox expected, int height = 0,
        CheckboxWork? work = null)
    {
        // Reach is half the box size and at least 4 pixels; a 20-pixel box may move 10 pixels each
        // way.
        int reach = Math.Max(4, expected.Size / 2);
        if (work?.Stopped == true)
        {
            return null;
        }

        if (expected.Typed)
        {
            int size = height > 0 ? height : expected.Size;
            // Typed marks are searched across three sizes on each side and two above and below,
            // then held to reach and to a size within a quarter of the expected one, at least 2
            // pixels.
            return TypedMarks.Search(image, expected.X - 3 * size, expected.Y - 2 * size,
                    expected.Right + 3 * size, expected.Bottom + 2 * size, size, work)
                .Where(box => Math.Abs(box.CenterX - expected.CenterX) <= reach
                    && Math.Abs(box.CenterY - expected.CenterY) <= reach
                    && Math.Abs(box.Size - expected.Size) <= Math.Max(2, expected.Size / 4))
                .OrderBy(box => Math.Abs(box.CenterX - expected.CenterX) + Math.Abs(box.CenterY - expected.CenterY))
                .FirstOrDefault();
        }

        double Score(MarkBox box) => expected.Round ? CheckboxDetector.RingScore(image, box) : CheckboxDetector.EdgeScore(image, box);
        long window = 2L * reach + 1;
        // The cost is paid before any scoring: 5 sizes times the window squared times 8; at reach
        // 10 that is 5 × 21 × 21 × 8 = 17,640.
        if (work?.Spend(5L * window * window * 8L) == false) // every size, reach and window measured
        {
            return null;
        }

        (MarkBox? Box, double Score) best = (null, 0);
        for (int size = expected.Size - 2; size <= expected.Size + 2; size++)
        {
            for (int y = expected.Y - reach; y <= expected.Y + reach; y++)
            {
                for (int x = expected.X - reach; x <= expected.X + reach; x++)
                {
                    var box = new MarkBox(x, y, size, expected.Round, false);
                    double score = Score(box);
                    // Strictly better wins; a tie goes to the larger box, and
                    // only once some box has been taken.
                    if (score > best.Score + 1e-9 || (Math.Abs(score - best.Score) <= 1e-9 && best.Box is { } current && size > current.Size))
                    {
                        best = (box, score);
                    }
                }
            }
        }

        // Below 0.78 the best box is not taken as a mark at all.
        return best.Score >= 0.78 ? best.Box : null;
    }
}
