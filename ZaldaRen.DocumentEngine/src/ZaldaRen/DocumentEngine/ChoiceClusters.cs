namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Groups the boxed captions a choice question prints into the column or row of options one
/// caption belongs to: boxes of about the same size whose centres line up (within one box size)
/// and follow on from one another without a gap wider than the group's own spacing.
/// </summary>
internal static class ChoiceClusters
{
    /// <summary>The options printed in line with <paramref name="member"/> (itself included): the
    /// longer of its column and its row, the column on a tie.</summary>
    internal static IReadOnlyList<BoxedCaption> GroupOf(IReadOnlyList<BoxedCaption> found, BoxedCaption member)
    {
        var column = Run(found, member, vertical: true);
        var row = Run(found, member, vertical: false);
        return row.Count > column.Count ? row : column;
    }

    private static IReadOnlyList<BoxedCaption> Run(IReadOnlyList<BoxedCaption> found, BoxedCaption member, bool vertical)
    {
        double Across(BoxedCaption item) => vertical ? item.Box.CenterX : item.Box.CenterY;
        double Along(BoxedCaption item) => vertical ? item.Box.CenterY : item.Box.CenterX;
        double reach = Math.Max(1, member.Box.Size);
        // Aligned boxes of a like size, in reading order along the line.
        var aligned = found
            .Where(item => Math.Abs(Across(item) - Across(member)) <= reach
                && item.Box.Size <= member.Box.Size * 2 && member.Box.Size <= item.Box.Size * 2)
            .OrderBy(Along)
            .ToList();
        int at = aligned.IndexOf(member);
        if (at < 0)
        {
            return [member];
        }
        // The spacing between the member and its nearest neighbour sets the step; a gap more than
        // twice that step (or more than ten box sizes) ends the run.
        double step = aligned.Count < 2
            ? reach
            : Enumerable.Range(0, aligned.Count - 1).Select(index => Along(aligned[index + 1]) - Along(aligned[index]))
                .Where(gap => gap > 0).DefaultIfEmpty(reach).Min();
        double limit = Math.Min(Math.Max(step * 2, reach), reach * 10);
        int first = at, last = at;
        while (first > 0 && Along(aligned[first]) - Along(aligned[first - 1]) <= limit)
        {
            first--;
        }
        while (last < aligned.Count - 1 && Along(aligned[last + 1]) - Along(aligned[last]) <= limit)
        {
            last++;
        }
        return aligned.GetRange(first, last - first + 1);
    }
}
