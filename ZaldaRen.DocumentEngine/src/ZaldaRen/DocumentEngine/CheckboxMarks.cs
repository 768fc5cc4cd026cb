namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Reads the marks in a choice's boxes from the ink inside each: one inked box is the mark, no inked box is no mark, and several inked boxes are several marks.
/// </summary>
internal static class CheckboxMarks
{
    /// <summary>Interior ink below this is an empty box.</summary>
    internal const double EmptyInk = 0.04;

    /// <summary>When every box of a choice carries at least this much ink, the most inked one reads only as a faint mark.</summary>
    internal const double InkedBaseline = 0.1;

    /// <summary>The lift above the choice's least inked box that a whole mark needs; half of it reads as a faint mark.</summary>
    internal const double MarkInk = 0.07;

    /// <summary>The gap between the two most inked boxes at which a reading is fully sure.</summary>
    internal const double ClearSeparation = 0.18;

    /// <summary>The highest confidence a reading gets.</summary>
    internal const double Ceiling = 0.98;

    /// <summary>The review floor: a reading below it is a warning that a reader sees.</summary>
    internal const double Sure = 0.85;

    /// <summary>The ink inside a box, its outline left out by a margin of a fifth of its size and at least two pixels; a box too small for an interior reads none.</summary>
    public static double InkInside(InkImage image, MarkBox box)
    {
        ArgumentNullException.ThrowIfNull(image);
        ArgumentNullException.ThrowIfNull(box);
        var margin = Math.Max(2, (int)Math.Round(box.Size * 0.2));
        // Size 10 gives a margin of 2 and a 6-pixel interior; below size 6 the interior is under 2
        // pixels and reads 0.
        return box.Size - 2 * margin >= 2 ? image.AreaInk(box.X + margin, box.Y + margin, box.Right - margin, box.Bottom - margin) : 0;
    }

    /// <summary>Decides one box's reading from its interior ink readings.</summary>
    public static MarkReading Decide(IReadOnlyList<double> inks)
    {
        ArgumentNullException.ThrowIfNull(inks);
        if (inks.Count is 0)
        {
            return new(null, 0, MarkReading.None, inks);
        }

        var ranked = inks.Select((ink, index) => (Ink: ink, Index: index)).OrderByDescending(item => item.Ink).ToArray();
        var floor = inks.Min();
        var top = ranked[0];
        var second = ranked.Length > 1 ? ranked[1].Ink : floor;
        // A lone box is measured against the empty threshold, as it has no sibling floor to
        // compare with.
        var baseline = inks.Count > 1 ? floor : EmptyInk;
        var lift = top.Ink - baseline;
        // With one box of ink 0.05, the lift is 0.01, under half of 0.07, so it reads as no mark.
        if (top.Ink < EmptyInk || lift < MarkInk / 2)
        {
            return new(null, Math.Round(Math.Clamp(1 - top.Ink / MarkInk, 0, 1) * 0.5, 3), MarkReading.None, inks);
        }

        var gap = top.Ink - second;
        // A second box well above the floor and at least half the top's ink reads as several
        // marks, not a choice of one.
        if (ranked.Length > 1 && second - floor >= MarkInk && second >= 0.5 * top.Ink)
        {
            return new(null, Math.Round(0.5 * Math.Clamp(gap / ClearSeparation, 0, 1), 3), MarkReading.Several, inks);
        }

        // A gap of 0.09 gives 0.5 plus 0.25, so 0.75; the confidence never passes 0.98.
        var confidence = Math.Round(Math.Min(Ceiling, 0.5 + 0.5 * Math.Clamp(gap / ClearSeparation, 0, 1)), 3);
        // All boxes inked at 0.1 or more suggests a dark scan, so the top one is only faint.
        var verdict = lift < MarkInk || inks.Count > 1 && floor >= InkedBaseline ? MarkReading.Faint : MarkReading.One;
        // A faint reading is held just below 0.8.
        return new(top.Index, verdict == MarkReading.Faint ? Math.Min(confidence, 0.7999999999999999) : confidence, verdict, inks);
    }
}

internal sealed record MarkReading(int? Marked, double Confidence, string Verdict, IReadOnlyList<double> Inks)
{
    public const string One = "one-mark";

    public const string None = "no-mark";

    public const string Several = "several-marks";

    public const string Faint = "faint-mark";
}
