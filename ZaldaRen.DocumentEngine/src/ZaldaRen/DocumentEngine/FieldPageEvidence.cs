namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The order a field's pages are asked in: pages the job's learned evidence points at first,
/// then the rest from the ends inwards (first page, last page, second page, second-to-last, ...),
/// where a field's value is most often printed.
/// </summary>
internal static partial class FieldPageEvidence
{
    /// <summary>
    /// Every page index of a <paramref name="count"/>-page document in ask order: the evidence
    /// pages (valid, distinct, in the order given) first, then head and tail. Avoided pages are
    /// left out unless that would leave none.
    /// </summary>
    internal static IReadOnlyList<int> AskOrder(int count, IReadOnlyList<int>? evidence, IReadOnlySet<int>? avoid = null)
    {
        if (count <= 0)
        {
            return [];
        }
        bool Avoided(int index) => avoid is not null && avoid.Count < count && avoid.Contains(index);
        var order = new List<int>(count);
        var taken = new HashSet<int>();
        foreach (int index in evidence ?? [])
        {
            if (index >= 0 && index < count && !Avoided(index) && taken.Add(index))
            {
                order.Add(index);
            }
        }
        foreach (int index in HeadAndTail(count))
        {
            if (!Avoided(index) && taken.Add(index))
            {
                order.Add(index);
            }
        }
        return order;
    }

    /// <summary>The first <paramref name="take"/> pages of the ask order with the ranked pages as its
    /// evidence, in page order.</summary>
    internal static IReadOnlyList<int> FirstAsk(int count, IReadOnlyList<int> ranked, int take) =>
        AskOrder(count, ranked).Take(Math.Clamp(take, 0, Math.Max(count, 0))).Order().ToArray();

    private static IEnumerable<int> HeadAndTail(int count)
    {
        for (int head = 0, tail = count - 1; head <= tail; head++, tail--)
        {
            yield return head;
            if (tail != head)
            {
                yield return tail;
            }
        }
    }
}
