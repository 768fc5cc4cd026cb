using ZaldaRen.SemanticReader;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The producer's own letters, learned as what the pages have in common.
/// Built from cleared cases; whatever repeats in at least a quarter of them is theirs
/// — pairs of words and the shape of the numbers they write.
/// </summary>
public sealed class JobPicture
{
    public const double ConstantShare = 0.25;
    readonly HashSet<string> _constant;

    /// <summary>The shapes the producer's numbers are written in, in ordinal order.</summary>
    public IReadOnlyList<string> UsualNumberShapes { get; }

    JobPicture(HashSet<string> constant, IReadOnlyList<string>? shapes = null)
    {
        _constant = constant;
        UsualNumberShapes = shapes ?? Array.Empty<string>();
    }

    public IReadOnlyCollection<string> Constant => _constant;

    public static JobPicture Learn(IEnumerable<CaseDocument> documents)
    {
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        var shapes = new Dictionary<string, int>(StringComparer.Ordinal);
        int documentsCount = 0;
        foreach (var document in documents)
        {
            documentsCount++;
            // A document with no pages still counts toward the total and so raises the threshold
            // for every pair.
            if (document.Pages.Count == 0) continue;
            // Word pairs are taken from the first page only, each counted once per document.
            var pairs = new HashSet<string>(StringComparer.Ordinal);
            foreach (var line in document.Pages[0].Lines)
            {
                var words = CaseSignals.Words(line.Text);
                for (int i = 0; i + 1 < words.Count; i++) pairs.Add($"{words[i]} {words[i + 1]}");
            }
            // Because the set is per document, a pair repeated on one page adds at most one, so a
            // count is the number of documents containing it.
            foreach (var pair in pairs) counts[pair] = counts.GetValueOrDefault(pair) + 1;

            // What our numbers look like, on the whole document.
            foreach (var shape in CaseSignals.NumberShapes(document))
                shapes[shape] = shapes.GetValueOrDefault(shape) + 1;
        }
        // Fewer than this and every phrase on the one page is "constant" — the
        // picture has learned nothing, and erasing can do damage instead.
        if (documentsCount < 20) return Empty;

        // The threshold is fractional, so with 30 documents a pair needs 7.5, which means at least
        // 8 occurrences; pairs and shapes share this cutoff.
        var threshold = ConstantShare * documentsCount;
        var constant = counts.Where(item => item.Value >= threshold)
            .Select(item => item.Key).ToHashSet(StringComparer.Ordinal);
        // Shapes are sorted ordinally so the same cases always give the same list and saved bytes.
        return new JobPicture(constant, [.. shapes.Where(item => item.Value >= threshold).Select(item => item.Key)
            .Order(StringComparer.Ordinal)]);
    }

    internal void Save(BinaryWriter writer)
    {
        CaseFile.Strings(writer, _constant);
        CaseFile.Strings(writer, UsualNumberShapes);
    }

    /// <summary>
    /// Reads in the order Save writes: constant pairs first, then shapes.
    /// </summary>
    internal static JobPicture Load(BinaryReader reader) =>
        new(CaseFile.Strings(reader).ToHashSet(StringComparer.Ordinal), CaseFile.Strings(reader));

    /// <summary>Whether any neighbouring pair of the words is one of the producer's own.</summary>
    public bool IsOurs(IReadOnlyList<string> words)
    {
        for (int i = 0; i + 1 < words.Count; i++)
            if (_constant.Contains($"{words[i]} {words[i + 1]}")) return true;
        return false;
    }

    internal static JobPicture Of(IEnumerable<string> pairs) =>
        new(pairs.ToHashSet(StringComparer.Ordinal));

    /// <summary>
    /// Built with no pairs, so IsOurs and IsOurName always return false for it.
    /// </summary>
    public static readonly JobPicture Empty = new(new(StringComparer.Ordinal));

    public static IEnumerable<string> PairsOf(IReadOnlyList<string> words)
    {
        for (int i = 0; i + 1 < words.Count; i++) yield return $"{words[i]} {words[i + 1]}";
    }

    /// <summary>Whether the words are one of the producer's own names — at least
    /// half of their neighbouring pairs are the producer's letters.
    /// <paramref name="kept"/> is what the pattern keeps anyway; pairs in it
    /// don't count as the producer's, so a name made only of what's kept is left alone.</summary>
    public bool IsOurName(IReadOnlyList<string> words, IReadOnlySet<string>? kept = null)
    {
        int pairs = 0, ours = 0;
        foreach (var pair in PairsOf(words))
        {
            pairs++;
            // A pair still counts toward the total when it is kept; it just cannot count as ours,
            // so kept pairs pull the share down.
            if (_constant.Contains(pair) && (kept == null || !kept.Contains(pair))) ours++;
        }
        // Ties count as ours: with 4 pairs, 2 matches is enough. Fewer than two words give no
        // pairs, so such a name is never ours.
        return pairs > 0 && ours * 2 >= pairs;
    }
}
