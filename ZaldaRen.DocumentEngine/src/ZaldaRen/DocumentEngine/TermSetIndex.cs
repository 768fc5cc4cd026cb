namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Interns term sets so that matching compares sorted integer arrays instead
/// of strings. Identical sets share one group number, which
/// <see cref="Distinct"/> uses to compare each distinct set once.
/// </summary>
internal sealed class TermSetIndex
{
    private readonly Dictionary<string, int> _numbers = new(StringComparer.Ordinal);
    private readonly List<string> _terms = [];
    /// <summary>
    /// Keyed by content through IdsComparer, so two sets with the same sorted ids map to one group
    /// whatever array instance carries them.
    /// </summary>
    private readonly Dictionary<int[], int> _groups = new(IdsComparer.Instance);

    internal Interned Intern(IEnumerable<string> terms)
    {
        var ids = new List<int>();
        foreach (var term in terms)
        {
            if (!_numbers.TryGetValue(term, out var number))
            {
                // Numbers are dense and assigned in first-seen order, so a term's number is also
                // its index in _terms.
                number = _terms.Count;
                _numbers[term] = number;
                _terms.Add(term);
            }

            // A repeated term adds its number again, so the array may hold duplicates and Count
            // counts them.
            ids.Add(number);
        }

        var sortedIds = ids.ToArray();
        // Sorting is what lets equal term lists in any order share a group and lets Similarity
        // merge in one pass.
        Array.Sort(sortedIds);
        if (!_groups.TryGetValue(sortedIds, out var group))
        {
            // Group numbers are dense too: the nth new distinct set gets n minus one.
            group = _groups.Count;
            _groups[sortedIds] = group;
        }

        return new Interned(sortedIds, group);
    }

    // Sets with fewer than twelve terms score zero; otherwise the shared ids
    // are counted by merging the two sorted arrays.
    internal static double Similarity(Interned left, Interned right)
    {
        // Below twelve terms the score is forced to zero, however much the sets overlap.
        if (left.Count < 12 || right.Count < 12)
        {
            return 0;
        }

        var inBoth = 0;
        var a = left.Ids;
        var b = right.Ids;
        for (int ia = 0, ib = 0; ia < a.Length && ib < b.Length;)
        {
            if (a[ia] < b[ib])
            {
                ia++;
            }
            else if (a[ia] > b[ib])
            {
                ib++;
            }
            else
            {
                inBoth++;
                ia++;
                ib++;
            }
        }

        // Jaccard ratio: 12 and 15 ids with 9 shared give 9 / 18 = 0.5.
        var union = left.Count + right.Count - inBoth;
        return union == 0 ? 0 : inBoth / (double)union;
    }

    /// <summary>
    /// The distinct sets in the pool, first occurrence kept, each with how
    /// many pool members share it.
    /// </summary>
    internal static List<(Interned Set, int Count)> Distinct(
        IEnumerable<Interned> sets)
    {
        var counts = new Dictionary<int, int>();
        var distinct = new List<Interned>();
        foreach (var set in sets)
        {
            // Grouping is by Group alone, so sets interned by different indexes must not be mixed
            // here.
            if (counts.TryGetValue(set.Group, out var n))
            {
                counts[set.Group] = n + 1;
                continue;
            }

            counts[set.Group] = 1;
            distinct.Add(set);
        }

        return distinct.Select(set => (set, counts[set.Group])).ToList();
    }

    internal string Term(int number) => _terms[number];

    internal int Vocabulary => _terms.Count;

    internal sealed record Interned(int[] Ids, int Group)
    {
        internal int Count => Ids.Length;
    }

    private sealed class IdsComparer : IEqualityComparer<int[]>
    {
        internal static readonly IdsComparer Instance = new();
        /// <summary>
        /// Null never equals anything, including another null.
        /// </summary>
        public bool Equals(int[]? left, int[]? right) =>
            left is not null && right is not null && left.AsSpan().SequenceEqual(right);

        public int GetHashCode(int[] ids)
        {
            var hash = new HashCode();
            foreach (var value in ids)
            {
                hash.Add(value);
            }

            return hash.ToHashCode();
        }
    }
}
