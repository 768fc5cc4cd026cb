/*
 * Builds a per-page map from line positions in one OCR pass to line positions in another, then
 * rewrites the evidence index lists of fields and line-item rows through that map. Between groups
 * both passes by page number and keeps only pages that appear exactly once in each. Pages sharing
 * the same object or line list get an identity map; otherwise BuildPageMap pairs lines first by
 * overlapping bounding boxes, then by unique normalized text. The Remap overloads read that shared
 * map and return the original object when nothing changes. Indexes on unmapped pages or lines are
 * dropped rather than carried over.
 */
using System.Text;

namespace ZaldaRen.DocumentEngine;

/// <summary>Moves evidence line indexes recorded against an earlier OCR pass onto a newer pass of the same pages.</summary>
internal sealed class EvidenceIndexRemapper
{
    /// <summary>
    /// Keyed by page number, then by older line index to newer line index; a page absent here has
    /// no mapping at all.
    /// </summary>
    private readonly IReadOnlyDictionary<int, IReadOnlyDictionary<int, int>> _lineIndexesByPage;

    private EvidenceIndexRemapper(IReadOnlyDictionary<int, IReadOnlyDictionary<int, int>> lineIndexesByPage)
    {
        _lineIndexesByPage = lineIndexesByPage;
    }

    /// <summary>Builds a remapper from the lines of <paramref name="olderPages"/> to the lines of <paramref name="newerPages"/>.</summary>
    /// <param name="olderPages">Pages the evidence was recorded against.</param>
    /// <param name="newerPages">Pages the evidence should point into.</param>
    /// <returns>A remapper covering every page number that occurs exactly once in both passes.</returns>
    internal static EvidenceIndexRemapper Between(IReadOnlyList<PageResult> olderPages, IReadOnlyList<PageResult> newerPages)
    {
        Dictionary<int, List<PageResult>> newerByNumber = newerPages
            .GroupBy(page => page.Number)
            .ToDictionary(group => group.Key, group => group.ToList());
        Dictionary<int, IReadOnlyDictionary<int, int>> lineIndexesByPage = [];
        foreach (IGrouping<int, PageResult> olderGroup in olderPages.GroupBy(page => page.Number))
        {
            // A page number repeated in either pass makes the pairing ambiguous, so that page is
            // skipped and its evidence later remaps to an empty list.
            if (olderGroup.Count() != 1
                || !newerByNumber.TryGetValue(olderGroup.Key, out List<PageResult>? newerGroup)
                || newerGroup.Count != 1)
            {
                continue;
            }

            PageResult older = olderGroup.Single();
            PageResult newer = newerGroup[0];
            // When the page object or its line list is shared, line positions cannot differ, so an
            // identity map over the older lines is used; three lines give 0→0, 1→1, 2→2.
            IReadOnlyDictionary<int, int> pageMap = !ReferenceEquals(older, newer) && !ReferenceEquals(older.Lines, newer.Lines)
                ? BuildPageMap(older.Lines, newer.Lines)
                : Enumerable.Range(0, older.Lines.Count).ToDictionary(index => index, index => index);
            lineIndexesByPage.Add(olderGroup.Key, pageMap);
        }

        return new EvidenceIndexRemapper(lineIndexesByPage);
    }

    /// <summary>Remaps the evidence line indexes of one field.</summary>
    /// <param name="field">Field with evidence from the older pass.</param>
    /// <returns>The same field when nothing changes, otherwise a copy with remapped indexes.</returns>
    internal FieldResult Remap(FieldResult field)
    {
        if (field.EvidenceLineIndexes is null)
        {
            return field;
        }

        IReadOnlyList<int> remapped = Remap(field.EvidencePageNumber, field.EvidenceLineIndexes);
        // An unchanged ordered list keeps the original instance; reordering or deduplication alone
        // still produces a copy.
        return field.EvidenceLineIndexes.SequenceEqual(remapped)
            ? field
            : field with { EvidenceLineIndexes = remapped };
    }

    /// <summary>Remaps the row and cell evidence line indexes of one line item.</summary>
    /// <param name="row">Line item with evidence from the older pass.</param>
    /// <returns>The same row when nothing changes, otherwise a copy with remapped indexes.</returns>
    internal LineItemRow Remap(LineItemRow row)
    {
        // Row indexes and cell indexes are each remapped against their own page number, which may
        // differ.
        IReadOnlyList<int> remapped = Remap(row.PageNumber, row.EvidenceLineIndexes);
        LineItemCellEvidence? cellEvidence = row.CellEvidence is null
            ? null
            : row.CellEvidence with
            {
                DescriptionLineIndexes = Remap(row.CellEvidence.PageNumber, row.CellEvidence.DescriptionLineIndexes),
                QuantityLineIndexes = Remap(row.CellEvidence.PageNumber, row.CellEvidence.QuantityLineIndexes),
                UnitPriceLineIndexes = Remap(row.CellEvidence.PageNumber, row.CellEvidence.UnitPriceLineIndexes),
                AmountLineIndexes = Remap(row.CellEvidence.PageNumber, row.CellEvidence.AmountLineIndexes)
            };

        if (!row.EvidenceLineIndexes.SequenceEqual(remapped) || !Equals(row.CellEvidence, cellEvidence))
        {
            return row with { EvidenceLineIndexes = remapped, CellEvidence = cellEvidence };
        }

        return row;
    }

    /// <summary>
    /// An unknown page yields an empty list, and indexes with no entry on the page are dropped. The
    /// result is distinct and ascending: [4, 2, 4] with map {2→5, 4→1} gives [1, 5].
    /// </summary>
    private IReadOnlyList<int> Remap(int pageNumber, IReadOnlyList<int> indexes)
    {
        if (!_lineIndexesByPage.TryGetValue(pageNumber, out IReadOnlyDictionary<int, int>? pageMap))
        {
            return [];
        }

        return indexes
            .Distinct()
            .Where(pageMap.ContainsKey)
            .Select(index => pageMap[index])
            .Distinct()
            .Order()
            .ToList();
    }

    private static IReadOnlyDictionary<int, int> BuildPageMap(IReadOnlyList<OcrLine> older, IReadOnlyList<OcrLine> newer)
    {
        // For each older line, collects every newer index whose box matches it; this compares
        // every pair, so cost grows with the product of the two line counts.
        List<List<int>> geometryCandidates = older
            .Select(oldLine => newer
                .Select((newLine, index) => (Line: newLine, Index: index))
                .Where(candidate => SamePhysicalLine(oldLine, candidate.Line))
                .Select(candidate => candidate.Index)
                .ToList())
            .ToList();
        // Inverse view listing, for each newer line, the older lines that matched it, used to
        // reject many-to-one matches.
        List<List<int>> reverseCandidates = Enumerable.Range(0, newer.Count)
            .Select(newIndex => geometryCandidates
                .Select((candidates, oldIndex) => (Candidates: candidates, Index: oldIndex))
                .Where(candidate => candidate.Candidates.Contains(newIndex))
                .Select(candidate => candidate.Index)
                .ToList())
            .ToList();

        Dictionary<int, int> map = [];
        HashSet<int> claimed = [];
        for (int oldIndex = 0; oldIndex < geometryCandidates.Count; oldIndex++)
        {
            List<int> candidates = geometryCandidates[oldIndex];
            // A geometry pair is taken only when it is unique in both directions, e.g. old 0
            // matches only new 3 and new 3 is matched only by old 0.
            if (candidates.Count == 1 && reverseCandidates[candidates[0]].Count == 1)
            {
                map.Add(oldIndex, candidates[0]);
                claimed.Add(candidates[0]);
            }
        }

        // Text is a fallback for lines that geometry could not place.
        Dictionary<string, List<int>> olderByText = IndexByText(older);
        Dictionary<string, List<int>> newerByText = IndexByText(newer);
        foreach ((string text, List<int> olderIndexes) in olderByText)
        {
            if (olderIndexes.Count != 1
                || !newerByText.TryGetValue(text, out List<int>? newerIndexes)
                || newerIndexes.Count != 1)
            {
                continue;
            }

            int oldIndex = olderIndexes[0];
            int newIndex = newerIndexes[0];
            // Text pairing applies only when the text occurs exactly once in each pass and neither
            // line had any geometry candidate, so lines with ambiguous overlaps stay unmapped
            // instead of being forced by text.
            if (!map.ContainsKey(oldIndex)
                && geometryCandidates[oldIndex].Count == 0
                && reverseCandidates[newIndex].Count == 0
                && claimed.Add(newIndex))
            {
                map.Add(oldIndex, newIndex);
            }
        }

        return map;

        // Lines whose normalized text is empty are left out, and keys compare ordinally.
        static Dictionary<string, List<int>> IndexByText(IReadOnlyList<OcrLine> lines) => lines
            .Select((line, index) => (Text: TextIdentity(line.Text), Index: index))
            .Where(item => item.Text.Length > 0)
            .GroupBy(item => item.Text, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.Select(item => item.Index).ToList(), StringComparer.Ordinal);
    }

    private static bool SamePhysicalLine(OcrLine left, OcrLine right)
    {
        if (!TryBounds(left, out LineBounds leftBounds) || !TryBounds(right, out LineBounds rightBounds))
        {
            return false;
        }

        // A negative or zero overlap on either axis means the boxes only touch or are apart.
        int overlapWidth = Math.Min(leftBounds.Right, rightBounds.Right) - Math.Max(leftBounds.Left, rightBounds.Left);
        int overlapHeight = Math.Min(leftBounds.Bottom, rightBounds.Bottom) - Math.Max(leftBounds.Top, rightBounds.Top);
        if (overlapWidth <= 0 || overlapHeight <= 0)
        {
            return false;
        }

        double overlapArea = (double)overlapWidth * overlapHeight;
        double largerArea = Math.Max(
            (double)leftBounds.Width * leftBounds.Height,
            (double)rightBounds.Width * rightBounds.Height);
        // Requires the overlap to cover at least half of the larger box: boxes 100×10 and 80×10
        // overlapping by 80×10 give 800 ≥ 500, a match.
        return overlapArea >= largerArea * 0.5;
    }

    /// <summary>
    /// Takes the axis-aligned bounds of the polygon; an empty polygon, or one with zero width or
    /// height, gives no bounds, so that line can never match by geometry.
    /// </summary>
    private static bool TryBounds(OcrLine line, out LineBounds bounds)
    {
        if (line.Polygon.Count == 0)
        {
            bounds = default;
            return false;
        }

        int left = line.Polygon.Min(point => point.X);
        int right = line.Polygon.Max(point => point.X);
        int top = line.Polygon.Min(point => point.Y);
        int bottom = line.Polygon.Max(point => point.Y);
        if (right <= left || bottom <= top)
        {
            bounds = default;
            return false;
        }

        bounds = new LineBounds(left, top, right, bottom);
        return true;
    }

    private static string TextIdentity(string text)
    {
        return string.Join(' ', text.Normalize(NormalizationForm.FormKC).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// Built only by TryBounds, which guarantees Width and Height are positive.
    /// </summary>
    private readonly record struct LineBounds(int Left, int Top, int Right, int Bottom)
    {
        internal int Width => Right - Left;

        internal int Height => Bottom - Top;
    }
}
