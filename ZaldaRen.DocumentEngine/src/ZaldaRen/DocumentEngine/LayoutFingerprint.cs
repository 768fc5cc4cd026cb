/*
 * Recognises recurring page layouts by turning each OCR page into a set of grid-positioned words
 * (marks), weighing marks by rarity, linking pages whose weighted overlap reaches the link bar,
 * and greedily growing clusters that stay cohesive. Learn drives the pipeline: read marks, drop
 * thin pages, keep one page per source, cluster once with document weights and again with layout
 * weights from the first clusters, then repair, split by confirmed kind, name and optionally
 * consolidate each cluster. Duplicate scans set aside at the start rejoin their kept copy's layout
 * at the end. BuildPairLinks, LinkSet and IndexedPairMarks build the page graph Cluster walks, and
 * TightnessPrefix lets Cluster test each candidate incrementally.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Recognises internal layouts without any ledger naming them. Each page is
/// reduced to a set of positioned words (its marks); pages whose marks agree
/// are grouped into layouts, and confirmed document types name, split and
/// consolidate those layouts.
/// </summary>
public static partial class LayoutFingerprint
{
    /// <summary>
    /// Smallest cluster Learn turns into a layout; first-pass clusters below it are ignored when
    /// weighing by layout, and a split part below it cancels the split.
    /// </summary>
    private const int DocumentsNeeded = 2;
    /// <summary>
    /// Grid size for both band and column; positions are clamped to 0..Bands-1.
    /// </summary>
    private const int Bands = 3;
    /// <summary>
    /// Pages with fewer marks are dropped by Learn and refused by MayJoin, so they never belong to
    /// any layout.
    /// </summary>
    private const int MarksNeeded = 8;

    /// <summary>
    /// The weight a mark carries when the supplied weights do not know it:
    /// 1 + ln(2).
    /// </summary>
    private const double UnknownMarkWeight = 1.693147180559945;
    /// <summary>
    /// Each confirmed kind inside one cluster needs at least this many settled members before
    /// SplitByKind will separate the kinds.
    /// </summary>
    private const int SplitSupport = 4;
    /// <summary>
    /// Tightness bar shared by Cluster, Repair, MayJoin, SplitByKind and ConsolidateFragments; a
    /// group scoring below it is treated as loose.
    /// </summary>
    private const double Recognises = 0.5;
    /// <summary>
    /// Groups smaller than this skip the tightness test everywhere: Repair returns them unchanged
    /// and Cluster and MayJoin accept them on links alone.
    /// </summary>
    private const int TestableFrom = 4;

    /// <summary>The page's marks under the shipped reading.</summary>
    public static HashSet<string> Marks(PageResult page) => Marks(page, LayoutMarks.Shipped);

    /// <summary>
    /// Each word of three to twenty-eight letters, lower-cased and prefixed by
    /// the band and column it sits in on a three-by-three grid. The table-aware
    /// reading drops rows carrying two or more money amounts and places every
    /// word below the first such row in the bottom band.
    /// </summary>
    public static HashSet<string> Marks(PageResult page, LayoutMarks kind)
    {
        // Ordinal comparison is enough because every mark text is lower-cased before it is added.
        var marks = new HashSet<string>(StringComparer.Ordinal);
        if (page.Words.Count == 0) return marks;
        // Page extent is taken from the farthest word edges, not from any page size, so the grid
        // stretches over the area words actually cover.
        var width = page.Words.Max(word => word.Box.X + word.Box.Width);
        var height = page.Words.Max(word => word.Box.Y + word.Box.Height);
        // An empty page or a zero extent yields an empty set, which Learn then drops for having
        // too few marks.
        if (width <= 0 || height <= 0) return marks;

        var tableAware = kind == LayoutMarks.TableAware;
        HashSet<OcrWord>? tableWords = null;
        var tableTop = 0;
        if (tableAware)
        {
            // Table words are tracked by object reference, so only the exact word instances found
            // in table rows are excluded later.
            tableWords = new HashSet<OcrWord>(ReferenceEqualityComparer.Instance);
            var rows = new List<List<OcrWord>>();
            // Words are visited by vertical middle; each joins the newest row when its middle lies
            // within max(4, half the smaller height) of that row's first word, otherwise it starts
            // a row. Example: a row's first word at Y=100, height 20 has middle 110; a word at
            // Y=104, height 18 has middle 113, tolerance max(4, 9)=9, difference 3, so it joins.
            foreach (var word in page.Words.OrderBy(word => word.Box.Y + word.Box.Height / 2))
            {
                var middle = word.Box.Y + word.Box.Height / 2;
                var row = rows.LastOrDefault();
                if (row is not null && Math.Abs(middle - (row[0].Box.Y + row[0].Box.Height / 2))
                    <= Math.Max(4, Math.Min(row[0].Box.Height, word.Box.Height) / 2))
                    row.Add(word);
                else rows.Add([word]);
            }
            // A row holding two or more money-like tokens, such as "1,234.56" and "$12.00", counts
            // as a table row and all its words are excluded from marks.
            foreach (var row in rows.Where(row => row.Count(word => MoneyAmount().IsMatch(word.Text.Trim())) >= 2))
                tableWords.UnionWith(row);
            // tableTop is the top edge of the highest table-row word; with no table rows it stays
            // 0 and normal banding applies.
            if (tableWords.Count > 0) tableTop = tableWords.Min(word => word.Box.Y);
        }

        foreach (var word in page.Words)
        {
            // Text is trimmed and lower-cased before the length test, so "Invoice" and "INVOICE"
            // give the same mark.
            var text = word.Text.Trim().ToLowerInvariant();
            if (text.Length < 3 || text.Length > 28) continue;
            // Any digit disqualifies the word, and the rest must match WordLike: a leading letter
            // followed only by letters or . & / ' -.
            if (text.Any(char.IsDigit) || !WordLike().IsMatch(text)) continue;
            if (tableAware && tableWords!.Contains(word)) continue;
            // Column is X*3/width clamped to 2; for example X=600 on a width of 900 gives
            // 1800/900, the right-hand column 2.
            var column = Math.Min(Bands - 1, word.Box.X * Bands / Math.Max(1, width));
            var band = Math.Min(Bands - 1, word.Box.Y * Bands / Math.Max(1, height));
            // Once a table is found the bands are redrawn: everything at or below tableTop is band
            // 2, and words above it split into bands 0 and 1 by Y*2/tableTop. Example with
            // tableTop=600: Y=150 gives 300/600, band 0; Y=450 gives 900/600, band 1.
            if (tableAware && tableWords!.Count > 0)
                band = word.Box.Y >= tableTop ? 2 : Math.Min(1, word.Box.Y * 2 / Math.Max(1, tableTop));
            // A mark reads band then column then the word, e.g. "02:invoice" for top-right;
            // repeats of a word in the same cell collapse into one mark.
            marks.Add($"{band}{column}:{text}");
        }
        return marks;
    }

    /// <summary>What a mark weighs when no evidence weighs it: 1 + ln(2).</summary>
    public static double DefaultMarkWeight => UnknownMarkWeight;

    /// <summary>
    /// Prominence by document: each mark weighs 1 + ln(n/k), where k of the n
    /// pages carry it.
    /// </summary>
    public static Dictionary<string, double> WeighByDocument(IReadOnlyList<HashSet<string>> pages)
    {
        // Each page is a set, so a mark is counted at most once per page and the count is the
        // number of pages carrying it.
        var seen = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var mark in pages.SelectMany(page => page))
            seen[mark] = seen.TryGetValue(mark, out var count) ? count + 1 : 1;
        // Example: 10 pages, a mark on 5 weighs 1 + ln(10/5) ≈ 1.693, and a mark on all 10 weighs
        // exactly 1, so the rarer a mark the heavier it is.
        return Smooth(seen, pages.Count);
    }

    /// <summary>1 + ln(total/count) for every mark.</summary>
    private static Dictionary<string, double> Smooth(Dictionary<string, int> frequency, int total)
    {
        var weights = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var (mark, count) in frequency)
            weights[mark] = 1 + Math.Log((double)total / count);
        return weights;
    }

    /// <summary>
    /// Prominence by layout: each cluster counts a mark once, and every mark
    /// takes 1 + ln(layouts/layouts bearing it).
    /// </summary>
    public static Dictionary<string, double> WeighByLayout(
        IReadOnlyList<List<int>> clusters, IReadOnlyList<HashSet<string>> pages)
    {
        var layoutsBearing = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var cluster in clusters)
        {
            // Marks are pooled per cluster first, so a mark on many pages of one cluster still
            // counts that cluster once.
            var present = new HashSet<string>(StringComparer.Ordinal);
            foreach (var page in cluster) present.UnionWith(pages[page]);
            foreach (var mark in present)
                layoutsBearing[mark] = layoutsBearing.TryGetValue(mark, out var count) ? count + 1 : 1;
        }
        // With no clusters the frequency table is empty and the guard only keeps the total
        // positive; marks unseen here fall back to UnknownMarkWeight.
        return Smooth(layoutsBearing, Math.Max(1, clusters.Count));
    }

    /// <summary>A mark absent from the supplied weights weighs
    /// <see cref="UnknownMarkWeight"/>.</summary>
    private static double WeightOf(Dictionary<string, double> weights, string mark) =>
        weights.TryGetValue(mark, out var weight) ? weight : DefaultMarkWeight;

    /// <summary>
    /// Weight of the marks two pages share, as a fraction of the weight of
    /// the union of their marks.
    /// </summary>
    public static double Agreement(
        HashSet<string> left, HashSet<string> right, Dictionary<string, double> weights)
    {
        // Weighted overlap over the union of both sets. Example with all weights 1: left {a,b,c},
        // right {b,c,d} share 2 of a 4-mark union, giving 0.5. The result is symmetric and stays
        // within 0..1.
        double shared = 0, unionWeight = 0;
        foreach (var mark in left)
        {
            var weight = WeightOf(weights, mark);
            unionWeight += weight;
            if (right.Contains(mark)) shared += weight;
        }
        // Marks only on the right are added to the union here; marks in both were already counted
        // in the first loop.
        foreach (var mark in right)
            if (!left.Contains(mark)) unionWeight += WeightOf(weights, mark);
        // Two empty sets give 0 rather than dividing by zero.
        return unionWeight == 0 ? 0 : shared / unionWeight;
    }

    /// <summary>
    /// The common case: learns layouts from the documents and summarises each
    /// by its distinct sources, shared words and first members.
    /// </summary>
    public static IReadOnlyList<DocumentLayout> Group(
        IReadOnlyList<(string DocumentId, string Content, PageResult Page)> documents,
        IReadOnlyCollection<string>? confirmedDocumentIds = null,
        LayoutTuning? tuning = null) =>
        Learn(documents, null, confirmedDocumentIds, tuning).Select(layout => new DocumentLayout(
            layout.Id,
            layout.DocumentType,
            DistinctSources(layout, documents),
            layout.Shared.OrderBy(mark => mark, StringComparer.Ordinal)
                .Select(mark => mark[(mark.IndexOf(':') + 1)..])
                .Distinct(StringComparer.Ordinal)
                .Take(10)
                .ToArray(),
            layout.Members.Take(3).Select(member => member.DocumentId).ToArray())).ToArray();

    /// <summary>
    /// A recognised internal layout: its members' marks, the marks every member
    /// carries, the split it came from when confirmed types separated it, its
    /// naming evidence, and the ids of duplicate scans folded into it.
    /// </summary>
    public sealed record LearnedLayout(string Id, string? DocumentType,
        IReadOnlyList<(string DocumentId, HashSet<string> Marks)> Members, HashSet<string> Shared,
        LayoutSplit? Split = null, LayoutNaming? Naming = null,
        IReadOnlySet<string>? Copies = null);

    /// <summary>
    /// Marks read once for a set of pages, so repeated learning passes over
    /// the same pages need not read them again.
    /// </summary>
    internal sealed class PreparedMarks
    {
        /// <summary>
        /// Pages not prepared in advance are read on demand with this same kind.
        /// </summary>
        private readonly LayoutMarks _kind;
        /// <summary>
        /// Pages are keyed by reference, so two page records with equal content are still prepared
        /// separately.
        /// </summary>
        private readonly Dictionary<PageResult, HashSet<string>> _marks =
            new(ReferenceEqualityComparer.Instance);

        internal PreparedMarks(IEnumerable<PageResult> pages, LayoutMarks kind = LayoutMarks.Shipped)
        {
            _kind = kind;
            // TryAdd keeps the first reading when the same page object is listed twice.
            foreach (var page in pages) _marks.TryAdd(page, Marks(page, kind));
        }

        /// <summary>
        /// Each read hands out a fresh copy, so a caller changing its set never alters the cached
        /// marks; unprepared pages are read but not cached.
        /// </summary>
        internal HashSet<string> Read(PageResult page) =>
            _marks.TryGetValue(page, out var prepared)
                ? new HashSet<string>(prepared, StringComparer.Ordinal)
                : Marks(page, _kind);

        /// <summary>Total number of retained marks over all pages.</summary>
        internal long MarkCount => _marks.Sum(static item => (long)item.Value.Count);

        /// <summary>Moves a page's retained marks to another page record.</summary>
        internal void Rebind(PageResult from, PageResult to)
        {
            // Does nothing when the source page was never prepared, and replaces any marks already
            // held for the target page.
            if (_marks.Remove(from, out var prepared)) _marks[to] = prepared;
        }
    }

    /// <summary>
    /// Groups documents whose marks agree, and within each group repairs the
    /// few pages the sequential pass could not place.
    /// </summary>
    public static IReadOnlyList<LearnedLayout> Learn(
        IReadOnlyList<(string DocumentId, string Content, PageResult Page)> documents,
        IReadOnlyCollection<string>? seedDocumentIds = null,
        IReadOnlyCollection<string>? confirmedDocumentIds = null,
        LayoutTuning? tuning = null,
        CancellationToken cancellation = default) =>
        Learn(documents, seedDocumentIds, confirmedDocumentIds, tuning,
            out _, out _, null, null, cancellation);

    /// <summary>
    /// Same learning pass, also returning the link weights (by layout, or by document when the
    /// first pass found no cluster) and the test weights (by document) that the final clustering
    /// used.
    /// </summary>
    public static IReadOnlyList<LearnedLayout> Learn(
        IReadOnlyList<(string DocumentId, string Content, PageResult Page)> documents,
        IReadOnlyCollection<string>? seedDocumentIds,
        IReadOnlyCollection<string>? confirmedDocumentIds,
        LayoutTuning? tuning,
        out Dictionary<string, double> linkWeights,
        out Dictionary<string, double> testWeights) =>
        Learn(documents, seedDocumentIds, confirmedDocumentIds, tuning,
            out linkWeights, out testWeights, null);

    internal static IReadOnlyList<LearnedLayout> Learn(
        IReadOnlyList<(string DocumentId, string Content, PageResult Page)> documents,
        IReadOnlyCollection<string>? seedDocumentIds,
        IReadOnlyCollection<string>? confirmedDocumentIds,
        LayoutTuning? tuning,
        out Dictionary<string, double> linkWeights,
        out Dictionary<string, double> testWeights,
        PreparedMarks? preparedMarks,
        int? pairLanes = null,
        CancellationToken cancellation = default)
    {
        // Without explicit tuning the tuning in force supplies link bar, furniture share, mark
        // kind and the consolidate switch.
        var bars = tuning ?? LayoutTuning.InForce;
        cancellation.ThrowIfCancellationRequested();
        // The out weights are set before any early return, so an input with no usable pages still
        // leaves both tables empty rather than unassigned.
        linkWeights = new();
        testWeights = new();
        var usable = new List<(string DocumentId, string Content,
            HashSet<string> Marks, PageResult Page)>();
        foreach (var (id, content, page) in documents)
        {
            // Prepared marks are used as they were read; otherwise the page is read with the
            // tuning's mark kind.
            var marks = preparedMarks?.Read(page) ?? Marks(page, bars.Marks);
            // Pages below MarksNeeded are dropped here and appear in no layout, not even as
            // copies.
            if (marks.Count >= MarksNeeded) usable.Add((id, content, marks, page));
        }
        if (usable.Count == 0) return [];

        (usable, var copiesOf) = OnePerSource(usable, seedDocumentIds, confirmedDocumentIds);

        List<int>? seedExclusions = null;
        // Seeds are translated into positions in the deduplicated list; a seed that was set aside
        // as a copy or dropped as thin finds no position, and with none left Cluster starts purely
        // by link degree.
        if (seedDocumentIds is { Count: > 0 })
        {
            var seeded = new HashSet<string>(seedDocumentIds, StringComparer.Ordinal);
            seedExclusions = [];
            for (var index = 0; index < usable.Count; index++)
                if (seeded.Contains(usable[index].DocumentId)) seedExclusions.Add(index);
            if (seedExclusions.Count == 0) seedExclusions = null;
        }

        // pages[i] always belongs to usable[i]; every later index refers to both lists.
        var pages = usable.Select(entry => entry.Marks).ToList();
        // First pass: document weights both link pages and test tightness. Clusters of at least
        // two pages then define which marks are common across layouts.
        var pass1Weights = WeighByDocument(pages);
        var shape = Cluster(pages, pass1Weights, pass1Weights, bars, seedExclusions, pairLanes, cancellation)
            .Where(c => c.Count >= DocumentsNeeded).ToList();
        // Second pass re-links with layout weights, so a mark common to many layouts counts less
        // even if few pages carry it, while tightness keeps using document weights. Marks only on
        // unclustered pages get the default weight.
        var pass2Weights = shape.Count > 0
            ? WeighByLayout(shape, pages) : pass1Weights;
        var clusters = Cluster(pages, pass2Weights, pass1Weights, bars, seedExclusions, pairLanes, cancellation);
        linkWeights = pass2Weights;
        testWeights = pass1Weights;

        // Only confirmed ids count as settled; seeds steer clustering but carry no type evidence.
        var settled = new HashSet<string>(StringComparer.Ordinal);
        if (confirmedDocumentIds is { Count: > 0 })
            settled.UnionWith(confirmedDocumentIds);
        var (confirmedKinds, kindsCarrying) = KindsOfConfirmed(usable, settled);

        var layouts = new List<LearnedLayout>();
        // Larger clusters are handled first, so they receive the lower numbers in layout ids and
        // split family names.
        foreach (var cluster in clusters.Where(c => c.Count >= DocumentsNeeded).OrderByDescending(c => c.Count))
        {
            cancellation.ThrowIfCancellationRequested();
            // Repair returns null for a cluster that cannot be made tight, and such a cluster is
            // dropped entirely.
            var members = Repair(cluster, pages, pass1Weights, bars.Furniture);
            if (members is null) continue;
            // The split family name is numbered from the layouts made so far, e.g. "split-03" when
            // two layouts already exist.
            foreach (var (part, claimedKind, split) in SplitByKind(members, pages, usable,
                settled, pass1Weights,
                $"split-{layouts.Count + 1:00}", bars))
            {
                // Without a split-claimed kind, the kind is the most frequent Content among the
                // part's members, grouped case-insensitively; the sort is stable, so on a tie the
                // value met first wins.
                var kind = claimedKind ?? part.Select(index => usable[index].Content)
                    .GroupBy(type => type, StringComparer.OrdinalIgnoreCase)
                    .OrderByDescending(group => group.Count()).First().Key;
                // Shared holds the marks carried by every member of the part, found by
                // intersecting from the first member's set.
                var shared = new HashSet<string>(pages[part[0]], StringComparer.Ordinal);
                foreach (var index in part.Skip(1)) shared.IntersectWith(pages[index]);
                var claimed = part.Where(index => settled.Contains(usable[index].DocumentId)
                        && !string.IsNullOrWhiteSpace(usable[index].Content))
                    .Select(index => usable[index].Content).ToList();
                // Naming prefers the confirmed type when at least two settled members agree on it
                // case-insensitively, otherwise it falls back to the majority kind.
                var namingKind = claimed.Count >= 2
                    && claimed.Distinct(StringComparer.OrdinalIgnoreCase).Count() == 1
                    ? claimed[0] : kind;
                // With nothing confirmed there is no naming evidence. Otherwise the naming records
                // whether any other confirmed kind exists and which marks separate this part from
                // settled documents of other kinds.
                var naming = settled.Count == 0 ? null : new LayoutNaming(
                    confirmedKinds.Any(other => !string.Equals(other, namingKind, StringComparison.OrdinalIgnoreCase)),
                    DistinguishingMarks(
                        [.. part.Select(index => pages[index])],
                        namingKind, kindsCarrying, bars.Furniture));
                // The id joins a slug of the kind with a running two-digit number, e.g. kind
                // "Invoice" as the third layout gives "invoice-03".
                layouts.Add(new(
                    $"{Slug(kind)}-{layouts.Count + 1:00}",
                    kind,
                    [.. part.Select(index => (usable[index].DocumentId, usable[index].Marks))],
                    shared, split, naming));
            }
        }

        // Consolidation runs on the discovered layouts before copies rejoin, so it only ever sees
        // kept pages.
        IReadOnlyList<LearnedLayout> result = bars.Consolidate
            ? ConsolidateFragments(layouts, usable, settled,
                pass1Weights, confirmedKinds, kindsCarrying, bars)
            : layouts;
        // With no duplicate scans set aside, the layouts are returned as they stand.
        if (copiesOf.Count == 0) return result;

        // Duplicate scans of one source were set aside before clustering;
        // they rejoin whichever layout their kept copy was placed in.
        return [.. result.Select(layout => !layout.Members.Any(member => copiesOf.ContainsKey(member.DocumentId))
            ? layout
            : layout with
            {
                Members = [.. layout.Members.SelectMany(WithCopies)],
                Copies = layout.Members.Where(member => copiesOf.ContainsKey(member.DocumentId))
                    .SelectMany(member => copiesOf[member.DocumentId].Select(copy => copy.DocumentId))
                    .ToHashSet(StringComparer.Ordinal),
            })];

        // Yields the kept member followed by every copy set aside under its id, keeping the copies
        // next to their original.
        IEnumerable<(string DocumentId, HashSet<string> Marks)> WithCopies(
            (string DocumentId, HashSet<string> Marks) member) =>
            copiesOf.TryGetValue(member.DocumentId, out var copies)
                ? [member, .. copies.Select(copy => (copy.DocumentId, copy.Marks))]
                : [member];
    }

    /// <summary>
    /// Joins layouts whose settled members all confirm the same type, when
    /// the joined pages are still tight and the joined layout would not
    /// claim any settled page of another type.
    /// </summary>
    private static IReadOnlyList<LearnedLayout> ConsolidateFragments(
        List<LearnedLayout> discovered,
        IReadOnlyList<(string DocumentId, string Content, HashSet<string> Marks, PageResult Page)> usable,
        HashSet<string> settled,
        Dictionary<string, double> weights,
        HashSet<string> confirmedKinds,
        Dictionary<string, HashSet<string>> kindsCarrying,
        LayoutTuning bars)
    {
        // Works on a copy, so the caller's list keeps the discovered layouts unchanged.
        var layouts = new List<LearnedLayout>(discovered);
        // Document ids in usable must be distinct, since ToDictionary throws on a repeated key.
        var entryOf = usable.ToDictionary(entry => entry.DocumentId, StringComparer.Ordinal);
        // Each merge restarts the scan from the first layout; the loop ends when a full pass
        // merges nothing, and it terminates because every merge removes one layout.
        var changed = true;
        while (changed)
        {
            changed = false;
            for (var first = 0; first < layouts.Count && !changed; first++)
            {
                // Only layouts whose settled members agree on one type, with at least two
                // confirming it, can take part in a merge.
                var kind = SettledKindOf(layouts[first], entryOf, settled);
                if (kind is null) continue;
                for (var second = first + 1; second < layouts.Count; second++)
                {
                    var otherKind = SettledKindOf(layouts[second], entryOf, settled);
                    if (otherKind is null || !otherKind.Equals(kind, StringComparison.OrdinalIgnoreCase))
                        continue;

                    // The merged group is the union of both layouts' member ids, each counted
                    // once.
                    var memberIds = layouts[first].Members.Select(member => member.DocumentId)
                        .Concat(layouts[second].Members.Select(member => member.DocumentId))
                        .Distinct(StringComparer.Ordinal).ToList();
                    // Merges below TestableFrom members are never made, because their tightness
                    // could not be checked.
                    if (memberIds.Count < TestableFrom) continue;
                    var memberPages = memberIds.Select(id => entryOf[id]).ToList();

                    var pages = memberPages.Select(entry => entry.Marks).ToList();
                    // The merged pages, scored with document weights, must stay tight at
                    // Recognises or the pair is left apart.
                    if (Tightness(
                        [.. Enumerable.Range(0, pages.Count)],
                        pages, weights, bars.Furniture).Tight < Recognises) continue;
                    // The merged layout's shared marks are recomputed as the marks on every merged
                    // page.
                    var structural = new HashSet<string>(pages[0], StringComparer.Ordinal);
                    foreach (var marks in pages.Skip(1)) structural.IntersectWith(marks);
                    var naming = new LayoutNaming(
                        confirmedKinds.Any(type => !type.Equals(kind, StringComparison.OrdinalIgnoreCase)),
                        DistinguishingMarks(pages, kind, kindsCarrying, bars.Furniture));
                    // The merged layout keeps the first layout's id, takes the settled kind as its
                    // type and carries no split record.
                    var id = layouts[first].Id;
                    var carriedKind = kind;
                    var consolidatedMembers = memberPages.Select(entry => (entry.DocumentId, entry.Marks)).ToList();
                    var consolidated = new LearnedLayout(id, carriedKind,
                        [.. consolidatedMembers], structural, null, naming);

                    var settledTypes = memberPages.Where(entry => settled.Contains(entry.DocumentId))
                        .Select(entry => entry.Content)
                        .Where(type => !string.IsNullOrWhiteSpace(type)).ToList();
                    // A one-layout index built from the candidate is used to test it against every
                    // settled document of another type; if it would match any of them, the merge
                    // is refused.
                    var candidateIndex = new LayoutIndex(
                        [(consolidated.Id, consolidated.DocumentType!, settledTypes, pages)],
                        null,
                        new Dictionary<string, LayoutNaming>(StringComparer.Ordinal) { [consolidated.Id] = naming },
                        bars);
                    if (usable.Any(entry => settled.Contains(entry.DocumentId)
                        && !string.IsNullOrWhiteSpace(entry.Content)
                        && !entry.Content.Equals(kind, StringComparison.OrdinalIgnoreCase)
                        && candidateIndex.MatchMarks(entry.Marks).DocumentType is not null)) continue;

                    // The first layout is replaced in place and the second removed, then the break
                    // hands control back to the restart loop.
                    layouts[first] = consolidated;
                    layouts.RemoveAt(second);
                    changed = true;
                    break;
                }
            }
        }
        return layouts;
    }

    /// <summary>
    /// For each confirmed kind, the marks every member of that kind carries
    /// and no member of another kind carries.
    /// </summary>
    private static Dictionary<string, HashSet<string>> SeparatingMarks(
        IReadOnlyList<(string Kind, HashSet<string> Marks)> confirmed)
    {
        // Kinds are keyed case-insensitively, so "Invoice" and "invoice" are one kind. Example:
        // kind A members {x,y,z} and {x,y} have {x,y} in common; a kind B member {y,w} removes y,
        // leaving A with {x}.
        var separating = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var kind in confirmed.Select(member => member.Kind).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            HashSet<string>? common = null;
            foreach (var (memberKind, marks) in confirmed)
            {
                if (!string.Equals(memberKind, kind, StringComparison.OrdinalIgnoreCase)) continue;
                if (common is null) common = new HashSet<string>(marks, StringComparer.Ordinal);
                else common.IntersectWith(marks);
            }
            // A kind always has at least one member here because the kinds came from the same
            // list.
            if (common is null) continue;
            foreach (var (memberKind, marks) in confirmed)
                if (!string.Equals(memberKind, kind, StringComparison.OrdinalIgnoreCase))
                    common.ExceptWith(marks);
            // A kind may end with an empty set when other kinds carry all its common marks;
            // SplitByKind refuses to split in that case.
            separating[kind] = common;
        }
        return separating;
    }

    /// <summary>
    /// The kinds settled documents declare, and for each mark the distinct
    /// kinds whose settled documents carry it.
    /// </summary>
    private static (HashSet<string> Kinds, Dictionary<string, HashSet<string>> KindsCarrying) KindsOfConfirmed(
        IReadOnlyList<(string DocumentId, string Content, HashSet<string> Marks, PageResult Page)> usable,
        HashSet<string> settled)
    {
        // Pages with no settled id or a blank Content contribute neither a kind nor carriers.
        var kinds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var carrying = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        foreach (var (documentId, content, marks, _) in usable)
        {
            if (!settled.Contains(documentId) || string.IsNullOrWhiteSpace(content)) continue;
            kinds.Add(content);
            foreach (var mark in marks)
            {
                // For every mark, the set of distinct confirmed kinds whose settled pages carry
                // it, compared case-insensitively.
                if (!carrying.TryGetValue(mark, out var carriers))
                    carrying[mark] = carriers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                carriers.Add(content);
            }
        }
        return (kinds, carrying);
    }

    /// <summary>
    /// The one type at least two settled members of the layout confirm, or
    /// null when fewer confirm it or they disagree.
    /// </summary>
    private static string? SettledKindOf(
        LearnedLayout layout,
        Dictionary<string, (string DocumentId, string Content, HashSet<string> Marks, PageResult Page)> entryOf,
        HashSet<string> settled)
    {
        // Blank types are ignored; the casing of the first agreeing settled member is returned.
        var own = layout.Members.Where(member => settled.Contains(member.DocumentId))
            .Select(member => entryOf[member.DocumentId].Content)
            .Where(type => !string.IsNullOrWhiteSpace(type)).ToList();
        return own.Count >= 2 && own.Distinct(StringComparer.OrdinalIgnoreCase).Count() == 1
            ? own[0] : null;
    }

    /// <summary>
    /// Marks on at least the furniture share of the layout's pages that no
    /// settled document of another kind carries.
    /// </summary>
    private static HashSet<string> DistinguishingMarks(
        IReadOnlyList<HashSet<string>> memberPages, string? kind,
        Dictionary<string, HashSet<string>> kindsCarrying, double furniture)
    {
        // Counts how many member pages carry each mark; pages are sets, so each page adds at most
        // one.
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var marks in memberPages)
            foreach (var mark in marks)
                counts[mark] = counts.TryGetValue(mark, out var count) ? count + 1 : 1;
        var result = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (mark, count) in counts)
        {
            // With more than one page a mark must reach the furniture share; as an example, at a
            // share of 0.8 a mark on 7 of 10 pages is skipped. A single page keeps all its marks.
            if (memberPages.Count > 1 && (double)count / memberPages.Count < furniture) continue;
            // A mark carried by any settled document of a different kind is excluded; with a null
            // kind, every carrier counts as different.
            if (kindsCarrying.TryGetValue(mark, out var carriers)
                && carriers.Any(carrier => !carrier.Equals(kind, StringComparison.OrdinalIgnoreCase)))
                continue;
            result.Add(mark);
        }
        return result;
    }

    /// <summary>
    /// Sorts one proposed layout's documents by confirmed kind when every kind
    /// has enough settled members, each kind has marks of its own, every page
    /// matches exactly one kind's marks and every part stays tight. Otherwise
    /// the proposed layout's documents stay together.
    /// </summary>
    private static List<(List<int> Part, string? ClaimedKind, LayoutSplit? Split)> SplitByKind(List<int> cluster,
        IReadOnlyList<HashSet<string>> pages,
        IReadOnlyList<(string DocumentId, string Content, HashSet<string> Marks, PageResult Page)> usable,
        HashSet<string> settled,
        Dictionary<string, double> weights,
        string family,
        LayoutTuning bars)
    {
        // The fallback answer: the whole cluster as one part with no claimed kind and no split.
        var unsplit = new List<(List<int>, string?, LayoutSplit?)> { (cluster, null, null) };
        if (settled.Count == 0) return unsplit;
        var settledMembers = new List<(string Kind, HashSet<string> Marks)>();
        var kindCount = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Only settled members with a non-blank Content supply kind evidence; other members are
        // sorted later by marks alone.
        foreach (var index in cluster)
        {
            var (id, content) = (usable[index].DocumentId, usable[index].Content);
            if (!settled.Contains(id) || string.IsNullOrWhiteSpace(content)) continue;
            settledMembers.Add((content, pages[index]));
            kindCount[content] = kindCount.GetValueOrDefault(content) + 1;
        }
        // Splitting needs at least two confirmed kinds, each backed by SplitSupport settled
        // members.
        if (kindCount.Count < 2) return unsplit;
        if (kindCount.Values.Any(count => count < SplitSupport)) return unsplit;

        var separating = SeparatingMarks(settledMembers);
        // Every kind needs its own non-empty set of separating marks, or the cluster stays whole.
        if (separating.Count != kindCount.Count) return unsplit;
        if (separating.Values.Any(marks => marks.Count == 0)) return unsplit;

        var parts = kindCount.Keys.ToDictionary(
            kind => kind, _ => new List<int>(), StringComparer.OrdinalIgnoreCase);
        // Every member, settled or not, must touch the separating marks of exactly one kind; a
        // page matching none or several cancels the whole split.
        foreach (var index in cluster)
        {
            string? kind = null;
            foreach (var (candidate, marks) in separating)
            {
                if (!marks.Overlaps(pages[index])) continue;
                if (kind is not null) return unsplit;
                kind = candidate;
            }
            if (kind is null) return unsplit;
            parts[kind].Add(index);
        }

        // Each part needs DocumentsNeeded pages, and parts large enough to test must still be
        // tight under document weights.
        foreach (var part in parts.Values)
        {
            if (part.Count < DocumentsNeeded) return unsplit;
            if (part.Count < TestableFrom) continue;
            if (Tightness(part, pages, weights, bars.Furniture).Tight < Recognises) return unsplit;
        }
        // Parts come largest first, ties ordered by kind name; each records the family name and
        // its own separating marks.
        return parts.OrderByDescending(part => part.Value.Count).ThenBy(part => part.Key, StringComparer.Ordinal)
            .Select(part => (part.Value, part.Key, new LayoutSplit(family, separating[part.Key]))).ToList();
    }

    /// <summary>
    /// Removes the loosest member, up to a third of the group, until the group
    /// is tight; null when it never becomes tight.
    /// </summary>
    private static List<int>? Repair(List<int> proposed,
        IReadOnlyList<HashSet<string>> pages,
        Dictionary<string, double> weights,
        double furniture)
    {
        // Groups too small to test are accepted as proposed.
        if (proposed.Count < TestableFrom) return proposed;
        var members = new List<int>(proposed);

        var (score, worst) = Tightness(members, pages, weights, furniture);
        if (score >= Recognises) return members;

        // At most a third of the original group may be removed, and never below three members.
        // Example: 9 members allow 3 removals, leaving 6; 4 members allow 1 removal, leaving 3,
        // which is returned untested.
        var maximum = proposed.Count / 3;
        for (var removed = 0; removed < maximum && members.Count > 3; removed++)
        {
            members.RemoveAt(worst);
            // Once removals bring the group under TestableFrom it is returned without another
            // test.
            if (members.Count < TestableFrom) return members;
            (score, worst) = Tightness(members, pages, weights, furniture);
            if (score >= Recognises) return members;
        }
        // Still loose after the allowed removals, the group is rejected and Learn drops it.
        return null;
    }

    /// <summary>
    /// Running mark counts for a growing group, so a candidate can be tested
    /// against it without recounting, and the last page appended can be
    /// taken back.
    /// </summary>
    internal sealed class TightnessPrefix
    {
        /// <summary>
        /// How many appended pages carry each mark.
        /// </summary>
        internal Dictionary<string, int> Counts { get; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Marks in the order they first appeared, so Tightness visits furniture marks in a stable
        /// order.
        /// </summary>
        internal List<string> Order { get; } = [];
        /// <summary>
        /// One entry per append, recording the page and how many marks it brought in for the first
        /// time, so the last append can be undone exactly.
        /// </summary>
        private readonly Stack<(HashSet<string> Page, int Added)> _appends = new();

        internal void Append(HashSet<string> page)
        {
            var added = 0;
            foreach (var mark in page)
            {
                if (Counts.TryGetValue(mark, out var count)) Counts[mark] = count + 1;
                else { Counts.Add(mark, 1); Order.Add(mark); added++; }
            }
            _appends.Push((page, added));
        }

        internal void RejectLast()
        {
            // Undoes only the most recent append; calling it with nothing appended makes the stack
            // pop throw.
            var (page, added) = _appends.Pop();
            foreach (var mark in page)
                if (Counts[mark] == 1) Counts.Remove(mark);
                else Counts[mark]--;
            // Marks new with the last page sit at the tail of Order, so dropping that many from
            // the end removes exactly them.
            if (added > 0) Order.RemoveRange(Order.Count - added, added);
        }
    }

    /// <summary>
    /// How cohesive a group is: the smallest weighted fraction of the group's
    /// common marks any one member carries, and that member's position in
    /// <paramref name="members"/>. Identical pages are scored once.
    /// </summary>
    internal static (double Tight, int Worst) Tightness(List<int> members,
        IReadOnlyList<HashSet<string>> pages,
        Dictionary<string, double> weights,
        double furniture,
        bool reuseEquivalentPages = true,
        TightnessPrefix? prefix = null,
        int[]? equivalentPageIds = null)
    {
        // Shares are taken over the other members, so the denominator is one less than the group
        // size.
        var count = members.Count - 1;
        // A group of one or none has no others to compare with and scores 0.
        if (count <= 0) return (0, 0);
        // With a prefix, its counts must describe exactly the pages in members; Cluster keeps the
        // two in step.
        var occurrences = prefix?.Counts
            ?? new Dictionary<string, int>(StringComparer.Ordinal);
        if (prefix is null)
            foreach (var member in members)
                foreach (var mark in pages[member])
                    occurrences[mark] = occurrences.TryGetValue(mark, out var seen) ? seen + 1 : 1;

        // Candidate furniture marks reach the furniture share of n-1; a mark on all n members
        // gives n/(n-1), above 1.
        var furnitureMarks = new List<string>();
        foreach (var mark in prefix?.Order ?? (IEnumerable<string>)occurrences.Keys)
            if ((double)occurrences[mark] / count >= furniture)
                furnitureMarks.Add(mark);

        double tight = double.PositiveInfinity;
        var worst = 0;
        // Members with equal mark sets share one score: by precomputed page ids when given,
        // otherwise by set equality when every set compares ordinally.
        var byPage = reuseEquivalentPages && equivalentPageIds is not null
            ? new Dictionary<int, double>() : null;
        var byShape = reuseEquivalentPages && equivalentPageIds is null
            && members.All(member => pages[member].Comparer.Equals(StringComparer.Ordinal)
                || pages[member].Comparer.Equals(EqualityComparer<string>.Default))
            ? new Dictionary<HashSet<string>, double>(HashSet<string>.CreateSetComparer()) : null;
        for (var index = 0; index < members.Count; index++)
        {
            var marks = pages[members[index]];
            if (byPage is not null && byPage.TryGetValue(equivalentPageIds![members[index]], out var fraction)
                || byShape is not null && byShape.TryGetValue(marks, out fraction))
            {
                if (fraction < tight) { tight = fraction; worst = index; }
                continue;
            }

            // Each furniture mark is re-weighed per member by its share among the others. Example
            // with 5 members, count 4 and a furniture share of 0.75: a mark on 4 of them gives its
            // carriers 3/4 and still counts; the member lacking it sees 4/4, adding weight to its
            // total but nothing to shared.
            var shared = 0.0;
            var total = 0.0;
            foreach (var mark in furnitureMarks)
            {
                var present = marks.Contains(mark);
                // The member's own copy of a mark does not count towards its share.
                var share = (double)(occurrences[mark] - (present ? 1 : 0)) / count;
                if (share < furniture) continue;
                var weight = WeightOf(weights, mark) * share;
                total += weight;
                if (present) shared += weight;
            }
            // A member with no qualifying furniture marks scores 0, which makes it the loosest.
            var sharedFraction = total == 0 ? 0 : shared / total;
            byShape?.Add(marks, sharedFraction);
            if (byPage is not null) byPage[equivalentPageIds![members[index]]] = sharedFraction;
            // Strictly lower scores replace the worst, so on a tie the earliest member is
            // reported.
            if (sharedFraction < tight) { tight = sharedFraction; worst = index; }
        }
        // The loop always runs for two or more members, so the infinity fallback only guards the
        // result.
        return (double.IsPositiveInfinity(tight) ? 0 : tight, worst);
    }

    internal static int[]? EquivalentPageIds(IReadOnlyList<HashSet<string>> pages)
    {
        // Set equality between pages is only relied on when every set compares ordinally.
        if (pages.Any(page => !page.Comparer.Equals(StringComparer.Ordinal)
            && !page.Comparer.Equals(EqualityComparer<string>.Default))) return null;
        // Ids are dense and given in first-appearance order; pages A, B, A' where A' equals A get
        // 0, 1, 0.
        var shapeIds = new Dictionary<HashSet<string>, int>(HashSet<string>.CreateSetComparer());
        var result = new int[pages.Count];
        for (var page = 0; page < pages.Count; page++)
        {
            if (!shapeIds.TryGetValue(pages[page], out var shape))
            {
                shape = shapeIds.Count;
                shapeIds.Add(pages[page], shape);
            }
            result[page] = shape;
        }
        return result;
    }

    /// <summary>
    /// Whether a candidate page may join a group: it must agree with every
    /// member at the link bar, and the joined group must stay tight.
    /// </summary>
    public static bool MayJoin(
        HashSet<string> candidate,
        IReadOnlyList<HashSet<string>> members,
        Dictionary<string, double> linkWeights,
        Dictionary<string, double> testWeights,
        LayoutTuning? tuning = null)
    {
        // A candidate with too few marks, or an empty group, is refused outright.
        var bars = tuning ?? LayoutTuning.InForce;
        if (candidate.Count < MarksNeeded || members.Count == 0) return false;
        // The candidate must reach the link bar with every member under link weights, the same
        // condition Cluster applies.
        foreach (var member in members)
            if (Agreement(candidate, member, linkWeights) < bars.LinkBar) return false;
        var joined = new List<HashSet<string>>(members) { candidate };
        // The candidate is tested as the last member; groups under TestableFrom join on links
        // alone.
        return joined.Count < TestableFrom
            || Tightness(
                [.. Enumerable.Range(0, joined.Count)],
                joined, testWeights, bars.Furniture).Tight >= Recognises;
    }

    /// <summary>
    /// One lane is left for the rest of the process, capped at four: 8 processors give 4, 2 give 1,
    /// 1 gives 1.
    /// </summary>
    internal static int PairLaneLimit(int processors) =>
        Math.Min(4, Math.Max(1, processors - 1));

    /// <summary>
    /// Every pair of pages agreeing at the link bar. Small families are
    /// scanned on one lane; large ones on up to four, with identical page
    /// shapes compared once. The timing log carries counts and elapsed time
    /// only.
    /// </summary>
    internal static PairLinks BuildPairLinks(
        IReadOnlyList<HashSet<string>> pages,
        Dictionary<string, double> weights,
        double linkBar,
        int? requestedLanes = null,
        bool reuseIdenticalShapes = true,
        bool useIndexedMarks = true,
        CancellationToken cancellation = default)
    {
        cancellation.ThrowIfCancellationRequested();
        var timing = Stopwatch.StartNew();
        var size = pages.Count;
        // Each page first records links only to pages with a higher index, one slot per page, so
        // parallel scans never write the same slot.
        var higher = new LinkSet[size];
        // A requested lane count is clamped to between 1 and the processor-based limit;
        // unrequested, pages under 128 get one lane.
        var lanes = Math.Clamp(requestedLanes
                ?? (size < 128 ? 1 : PairLaneLimit(Environment.ProcessorCount)),
            1, PairLaneLimit(Environment.ProcessorCount));
        var options = new ParallelOptions { MaxDegreeOfParallelism = lanes, CancellationToken = cancellation };
        // active and peak track how many scans run at once, reported as PeakWorkers.
        var active = 0;
        var peak = 0;
        LinkSet[]? shapeLinks = null;
        int[]? shapeOf = null;
        var shapeCount = 0;
        // Default count is the upper triangle, e.g. 200 pages give 19,900 agreement evaluations.
        var agreementEvaluations = (long)size * (size - 1) / 2;
        var ordinarySets = pages.All(page => page.Comparer.Equals(StringComparer.Ordinal)
            || page.Comparer.Equals(EqualityComparer<string>.Default));

        // Pages whose marks enumerate identically share one comparison row.
        if (reuseIdenticalShapes && size >= 128 && ordinarySets)
        {
            // Shapes are keyed by each set's enumeration order; equal sets that enumerate
            // differently become separate shapes, which costs extra comparisons but not wrong
            // links.
            var representativeByShape = new Dictionary<string[], int>(new OrderedMarksComparer());
            var representatives = new List<int>();
            var shapeOfCandidate = new int[size];
            for (var page = 0; page < size; page++)
            {
                // Cancellation is checked every 256 pages to keep the check cheap.
                if ((page & 255) == 0) cancellation.ThrowIfCancellationRequested();
                var ordered = pages[page].ToArray();
                if (!representativeByShape.TryGetValue(ordered, out var representative))
                {
                    representative = representatives.Count;
                    representativeByShape.Add(ordered, representative);
                    representatives.Add(page);
                }
                shapeOfCandidate[page] = representative;
            }
            shapeCount = representatives.Count;
            // Past half unique, the full triangle is used instead.
            if (representatives.Count <= size / 2)
            {
                var capturedLinks = new LinkSet[shapeCount];
                // Each shape row compares against every shape, itself included, so the matrix
                // costs shape-count squared evaluations, e.g. 120 shapes give 14,400.
                void captureShape(int left)
                {
                    var members = new List<int>();
                    for (var right = 0; right < representatives.Count; right++)
                        if (Agreement(pages[representatives[left]], pages[representatives[right]],
                            weights) >= linkBar) members.Add(right);
                    // Rows are built in ascending shape order, as FromAscending requires.
                    capturedLinks[left] = LinkSet.FromAscending(members, shapeCount);
                }
                shapeLinks = capturedLinks;
                shapeOf = shapeOfCandidate;
                if (lanes == 1)
                {
                    for (var left = 0; left < shapeCount; left++)
                    {
                        cancellation.ThrowIfCancellationRequested();
                        captureShape(left);
                    }
                }
                else Parallel.For(0, shapeCount, options, captureShape);
                // With too many unique shapes this block is skipped and the default count and
                // triangle scan stand.
                agreementEvaluations = (long)shapeCount * shapeCount;
            }
        }

        // Integer-indexed marks are used only when shape sharing did not happen, for 128 or more
        // pages, with ordinal sets.
        var indexed = shapeLinks is null && useIndexedMarks && size >= 128 && ordinarySets
            ? IndexedPairMarks.Create(pages, weights) : null;
        void scan(int left)
        {
            // Raises peak to the current concurrency with a compare-and-swap loop, retrying
            // whenever another lane changed peak first.
            var now = Interlocked.Increment(ref active);
            int observed;
            do observed = Volatile.Read(in peak);
            while (now > observed && Interlocked.CompareExchange(ref peak, now, observed) != observed);
            try
            {
                List<int>? links = null;
                ulong[]? representativeLinks = null;
                // The page's shape row is expanded into a bitmap over shapes, so each right-hand
                // page becomes a single bit test.
                if (shapeLinks is not null)
                {
                    representativeLinks = new ulong[(shapeCount + 63) >> 6];
                    foreach (var representative in shapeLinks[shapeOf![left]].Ascending())
                        representativeLinks[representative >> 6] |= 1UL << (representative & 63);
                }
                // Only higher pages are scanned; the matching lower-to-higher direction is filled
                // in later.
                for (var right = left + 1; right < size; right++)
                {
                    if ((right & 1023) == 0) cancellation.ThrowIfCancellationRequested();
                    // A link comes from the shape bitmap when present, else from indexed
                    // agreement, else from string-set agreement; all use the same weighted
                    // overlap.
                    var linked = representativeLinks is not null
                        ? (representativeLinks[shapeOf![right] >> 6]
                            & (1UL << (shapeOf[right] & 63))) != 0
                        : (indexed?.Agreement(left, right)
                            ?? Agreement(pages[left], pages[right], weights)) >= linkBar;
                    if (linked)
                        (links ??= []).Add(right);
                }
                // Pages with no higher links share the single Empty set.
                higher[left] = links is null ? LinkSet.Empty
                    : LinkSet.FromAscending(links, size);
            }
            finally { Interlocked.Decrement(ref active); }
        }
        if (lanes == 1)
        {
            for (var left = 0; left < size; left++)
            {
                cancellation.ThrowIfCancellationRequested();
                scan(left);
            }
        }
        else Parallel.For(0, size, options, scan);

        // Degree counts a page's higher links plus one for every lower page that linked to it.
        var degree = new int[size];
        var endpoints = new List<int>();
        for (var page = 0; page < size; page++)
        {
            if ((page & 255) == 0) cancellation.ThrowIfCancellationRequested();
            var row = higher[page];
            degree[page] += row.Count;
            endpoints.Clear();
            row.AppendAscending(endpoints);
            foreach (var other in endpoints) degree[other]++;
        }
        // Filling in page order keeps every neighbour row ascending.
        var neighbours = new LinkSet[size];
        for (var page = 0; page < size; page++)
            neighbours[page] = LinkSet.Allocate(degree[page], size);
        // Visiting pages in ascending order appends lower neighbours before higher ones, which
        // keeps list-backed rows ascending as binary search needs.
        for (var page = 0; page < size; page++)
        {
            if ((page & 255) == 0) cancellation.ThrowIfCancellationRequested();
            endpoints.Clear();
            higher[page].AppendAscending(endpoints);
            foreach (var other in endpoints)
            {
                neighbours[other].Add(page);
                neighbours[page].Add(other);
            }
            // The higher-only rows are released once copied into both directions.
            higher[page] = LinkSet.Empty;
        }
        var result = new PairLinks(
            neighbours, degree, peak, lanes, agreementEvaluations, indexed is not null);
        // Only large runs are logged; ordered_shapes is -1 when shape grouping was never
        // attempted.
        if (size >= 128)
            EngineLog.Write($"Layout pair matrix pages={size} ordered_shapes={(shapeCount == 0 ? -1 : shapeCount)}"
                + $" agreement_evaluations={agreementEvaluations} links={result.Links}"
                + $" indexed_marks={indexed is not null} elapsed_ms={timing.ElapsedMilliseconds}");
        return result;
    }

    /// <summary>The source page a page was scanned from, by teaching hash or
    /// path; null when neither is known.</summary>
    internal static string? Source(PageResult page)
    {
        // A teaching hash is preferred over a path; the page number is part of the key, so
        // different pages of one source file stay distinct.
        if (!string.IsNullOrWhiteSpace(page.TeachingSourceHash))
            return $"hash:{page.TeachingSourceHash}:{page.SourcePageNumber}";
        return string.IsNullOrWhiteSpace(page.SourcePath)
            ? null
            : $"path:{page.SourcePath}:{page.SourcePageNumber}";
    }

    /// <summary>How many distinct sources a layout's members came from.</summary>
    internal static int DistinctSources(LearnedLayout layout,
        IReadOnlyList<(string DocumentId, string Content, PageResult Page)> documents)
    {
        // Only the first page of each document id is used to find its source.
        var pages = documents.GroupBy(document => document.DocumentId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First().Page, StringComparer.Ordinal);
        // A member with no known source counts as its own source, and sources are compared
        // case-insensitively.
        return layout.Members
            .Select(member => pages.TryGetValue(member.DocumentId, out var page) && Source(page) is { } source
                ? source
                : "document:" + member.DocumentId)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();
    }

    /// <summary>
    /// Keeps one page per source. A seeded or confirmed duplicate replaces an
    /// unconfirmed kept page; the set-aside duplicates are returned by the id
    /// of the page kept for their source.
    /// </summary>
    private static (List<(string DocumentId, string Content, HashSet<string> Marks, PageResult Page)> Kept,
        Dictionary<string, List<(string DocumentId, string Content, HashSet<string> Marks, PageResult Page)>> CopiesOf)
        OnePerSource(
            List<(string DocumentId, string Content, HashSet<string> Marks, PageResult Page)> usable,
            IReadOnlyCollection<string>? seeds,
            IReadOnlyCollection<string>? confirmed)
    {
        // Confirmed and seeded ids are equally preferred when choosing which scan of a source to
        // keep.
        var preferred = new HashSet<string>(StringComparer.Ordinal);
        if (confirmed is not null) preferred.UnionWith(confirmed);
        if (seeds is not null) preferred.UnionWith(seeds);
        // Source keys compare case-insensitively, matching DistinctSources.
        var slotOf = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var kept = new List<(string DocumentId, string Content, HashSet<string> Marks, PageResult Page)>();
        var copiesBySource = new Dictionary<string,
            List<(string DocumentId, string Content, HashSet<string> Marks, PageResult Page)>>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in usable)
        {
            var source = Source(entry.Page);
            // Pages without a source are never treated as duplicates and are always kept.
            if (source is null)
            {
                kept.Add(entry);
                continue;
            }
            // The first page seen for a source takes a slot in the kept list.
            if (!slotOf.TryGetValue(source, out var slot))
            {
                slotOf[source] = kept.Count;
                kept.Add(entry);
                continue;
            }
            if (!copiesBySource.TryGetValue(source, out var copies))
                copiesBySource[source] = copies = [];
            // A preferred later page replaces an unpreferred kept one, and the displaced page
            // becomes a copy; otherwise the first page stays and the later one is set aside.
            if (preferred.Contains(entry.DocumentId) && !preferred.Contains(kept[slot].DocumentId))
            {
                copies.Add(kept[slot]);
                kept[slot] = entry;
            }
            else copies.Add(entry);
        }
        var copiesOf = new Dictionary<string,
            List<(string DocumentId, string Content, HashSet<string> Marks, PageResult Page)>>(StringComparer.Ordinal);
        // Copies are filed under the id of the page finally kept for their source, since a
        // replacement may have changed it.
        foreach (var (source, copies) in copiesBySource)
            copiesOf[kept[slotOf[source]].DocumentId] = copies;
        return (kept, copiesOf);
    }

    /// <summary>
    /// Greedy clustering: starting from each seed, then from the unclaimed page
    /// with most links, neighbours are taken closest first while they link to
    /// every member and keep the group tight.
    /// </summary>
    internal static List<List<int>> Cluster(
        IReadOnlyList<HashSet<string>> pages,
        Dictionary<string, double> linkWeights,
        Dictionary<string, double> testWeights,
        LayoutTuning bars,
        IReadOnlyList<int>? seeds = null,
        int? pairLanes = null,
        CancellationToken cancellation = default)
    {
        var size = pages.Count;
        // Links are built with the link weights at the tuning's link bar.
        var links = BuildPairLinks(pages, linkWeights, bars.LinkBar, pairLanes, cancellation: cancellation);
        var neighbours = links.Neighbours;
        // Degrees are cloned because they are lowered as pages get claimed, leaving the link
        // record intact.
        var degree = (int[])links.Degree.Clone();
        // Equivalent page ids let Tightness score identical pages once.
        var equivalent = EquivalentPageIds(pages);
        var claimed = new bool[size];
        var clusters = new List<List<int>>();
        var closeness = new double[size];
        var candidates = new List<int>();
        var adjacent = new List<int>();
        var seedOrder = seeds ?? [];
        var nextSeed = 0;
        while (true)
        {
            cancellation.ThrowIfCancellationRequested();
            var start = -1;
            // Seeds are tried in order; out-of-range or already claimed seeds are skipped.
            while (nextSeed < seedOrder.Count)
            {
                var seed = seedOrder[nextSeed++];
                if (seed >= 0 && seed < size && !claimed[seed])
                {
                    start = seed;
                    break;
                }
            }
            if (start < 0)
            {
                var best = -1;
                // Without a seed, the unclaimed page with most remaining links starts the cluster,
                // lowest index on a tie; best starts at -1, so pages with no links still start
                // clusters of their own.
                for (var page = 0; page < size; page++)
                    if (!claimed[page] && degree[page] > best)
                    {
                        start = page;
                        best = degree[page];
                    }
                // Every page is claimed by some cluster before the loop ends; single-page clusters
                // are filtered out by callers.
                if (start < 0) break;
            }

            var cluster = new List<int> { start };
            var prefix = new TightnessPrefix();
            prefix.Append(pages[start]);
            candidates.Clear();
            adjacent.Clear();
            // Candidates are the start's unclaimed neighbours, ranked by agreement with the start
            // under link weights.
            neighbours[start].AppendAscending(adjacent);
            foreach (var other in adjacent)
            {
                if (claimed[other]) continue;
                closeness[other] = Agreement(pages[start], pages[other], linkWeights);
                candidates.Add(other);
            }
            // Closest first, with lower page index breaking ties so the result does not depend on
            // sort stability.
            candidates.Sort((left, right) =>
            {
                var order = closeness[right].CompareTo(closeness[left]);
                return order == 0 ? left.CompareTo(right) : order;
            });
            var tested = 0;
            foreach (var candidate in candidates)
            {
                if ((++tested & 255) == 0) cancellation.ThrowIfCancellationRequested();
                // A candidate must link to every current member, so each cluster is a clique in
                // the link graph.
                if (!links.Neighbours[candidate].ContainsAll(cluster)) continue;
                cluster.Add(candidate);
                prefix.Append(pages[candidate]);
                // From TestableFrom members on, each addition is tested with the running prefix; a
                // candidate that makes the group loose is removed and its counts undone.
                if (cluster.Count >= TestableFrom
                    && Tightness(cluster, pages, testWeights, bars.Furniture, true, prefix, equivalent).Tight < Recognises)
                {
                    cluster.RemoveAt(cluster.Count - 1);
                    prefix.RejectLast();
                }
            }
            foreach (var member in cluster)
            {
                claimed[member] = true;
                // Claimed pages lower their neighbours' degrees, so later starts favour pages with
                // most links still open.
                neighbours[member].LowerDegrees(degree);
            }
            clusters.Add(cluster);
        }
        return clusters;
    }

    /// <summary>Up to twelve lower-case letters and digits of a type name;
    /// "layout" when it has none.</summary>
    private static string Slug(string value)
    {
        // Example: "Purchase Order #2" keeps "purchaseorder2" and is cut to "purchaseorde"; a name
        // with no letters or digits becomes "layout".
        var letters = new string(value.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
        return letters.Length == 0 ? "layout" : letters[..Math.Min(12, letters.Length)];
    }

    /// <summary>
    /// Accepts words such as "o'brien" or "a/c"; a leading punctuation mark or a digit anywhere
    /// fails.
    /// </summary>
    [GeneratedRegex(@"^[\p{L}][\p{L}.&/'-]*$")]
    private static partial Regex WordLike();

    /// <summary>
    /// Requires exactly two decimals, optional dollar sign and optional thousands groups:
    /// "1,234.56", "$99.00" and "1234.56" match, "12.5" does not.
    /// </summary>
    [GeneratedRegex(@"^\$?\d{1,3}(?:,\d{3})*\.\d{2}$|^\$?\d+\.\d{2}$", RegexOptions.CultureInvariant)]
    private static partial Regex MoneyAmount();

    /// <summary>Largest packed page-to-mark table, in bytes, before indexed
    /// marks fall back to sorted search.</summary>
    internal static long PairMarkBitsLimit { get; set; } = 33_554_432L;

    internal sealed record PairLinks(
        LinkSet[] Neighbours,
        int[] Degree,
        int PeakWorkers,
        int LaneLimit,
        long AgreementEvaluations,
        bool IndexedMarks)
    {
        /// <summary>
        /// Each link sits in both of its pages' rows, hence the halving.
        /// </summary>
        internal long Links => Neighbours.Sum(row => (long)row.Count) / 2L;
        internal bool Linked(int page, int other) => Neighbours[page].Contains(other);
        internal IEnumerable<int> NeighboursOf(int page) => Neighbours[page].Ascending();
        /// <summary>
        /// Two link records match when every page has the same neighbours, whatever storage each
        /// row uses.
        /// </summary>
        internal bool SameLinks(PairLinks other) => Neighbours.Length == other.Neighbours.Length
            && Neighbours.Zip(other.Neighbours).All(pair => pair.First.SameMembers(pair.Second));
    }

    /// <summary>
    /// Pages' marks as integer indexes, with either a packed membership bit
    /// table or sorted index arrays when the table would exceed
    /// <see cref="PairMarkBitsLimit"/>, so pair agreement avoids string-set
    /// lookups.
    /// </summary>
    private sealed class IndexedPairMarks
    {
        /// <summary>
        /// Per page, the mark indexes in the set's enumeration order.
        /// </summary>
        private readonly int[][] _order;
        /// <summary>
        /// Exactly one of membership and sorted is set, depending on the size limit.
        /// </summary>
        private readonly ulong[][]? _membership;
        private readonly int[][]? _sorted;
        /// <summary>
        /// Weight per mark index, taken from the supplied weights with the default for unknown
        /// marks.
        /// </summary>
        private readonly double[] _weights;

        public IndexedPairMarks(int[][] order, ulong[][]? membership, int[][]? sorted,
            double[] weights)
        {
            _order = order;
            _membership = membership;
            _sorted = sorted;
            _weights = weights;
        }

        public static IndexedPairMarks Create(
            IReadOnlyList<HashSet<string>> pages, Dictionary<string, double> weights)
        {
            // Marks get dense indexes in first-seen order across all pages.
            var indexes = new Dictionary<string, int>(StringComparer.Ordinal);
            var order = new int[pages.Count][];
            for (var page = 0; page < pages.Count; page++)
            {
                order[page] = new int[pages[page].Count];
                var at = 0;
                foreach (var mark in pages[page])
                {
                    if (!indexes.TryGetValue(mark, out var index))
                    {
                        index = indexes.Count;
                        indexes.Add(mark, index);
                    }
                    order[page][at++] = index;
                }
            }

            // Each page's bit table needs one 64-bit word per 64 distinct marks, rounded up.
            var words = (indexes.Count + 63L) / 64L;
            var wordsByPage = new double[indexes.Count];
            foreach (var (mark, index) in indexes) wordsByPage[index] = WeightOf(weights, mark);
            // Table size is words × pages × 8 bytes; e.g. 10,000 marks need 157 words, and 2,000
            // pages then take 2,512,000 bytes. Above the limit, sorted arrays with binary search
            // are used instead.
            if (words * pages.Count * 8L > PairMarkBitsLimit)
                return new(
                    order,
                    null,
                    order.Select(marks =>
                    {
                        var sorted = marks.ToArray();
                        Array.Sort(sorted);
                        return sorted;
                    }).ToArray(),
                    wordsByPage);

            var membership = new ulong[pages.Count][];
            for (var page = 0; page < pages.Count; page++)
            {
                membership[page] = new ulong[words];
                foreach (var mark in order[page])
                    membership[page][mark >> 6] |= 1UL << (mark & 63);
            }
            return new(order, membership, null, wordsByPage);
        }

        /// <summary>
        /// Same weighted overlap as the string-set Agreement, using bit tests in place of set
        /// lookups.
        /// </summary>
        public double Agreement(int left, int right)
        {
            if (_membership is null) return AgreementBySearch(left, right);
            double shared = 0, unionWeight = 0;
            var rightMembership = _membership[right];
            foreach (var mark in _order[left])
            {
                var weight = _weights[mark];
                unionWeight += weight;
                if ((rightMembership[mark >> 6] & (1UL << (mark & 63))) != 0)
                    shared += weight;
            }

            var leftMembership = _membership[left];
            foreach (var mark in _order[right])
                if ((leftMembership[mark >> 6] & (1UL << (mark & 63))) == 0)
                    unionWeight += _weights[mark];
            return unionWeight == 0 ? 0 : shared / unionWeight;
        }

        /// <summary>
        /// Fallback when no bit table exists: membership is found by binary search in the other
        /// page's sorted indexes.
        /// </summary>
        private double AgreementBySearch(int left, int right)
        {
            double shared = 0, unionWeight = 0;
            var sortedRight = _sorted![right];
            foreach (var mark in _order[left])
            {
                var weight = _weights[mark];
                unionWeight += weight;
                if (Array.BinarySearch(sortedRight, mark) >= 0) shared += weight;
            }

            var sortedLeft = _sorted[left];
            foreach (var mark in _order[right])
                if (Array.BinarySearch(sortedLeft, mark) < 0)
                    unionWeight += _weights[mark];
            return unionWeight == 0 ? 0 : shared / unionWeight;
        }
    }

    private sealed class OrderedMarksComparer : IEqualityComparer<string[]>
    {
        /// <summary>
        /// Sequences match element by element with ordinal string equality, consistent with the
        /// ordinal hash below.
        /// </summary>
        public bool Equals(string[]? left, string[]? right) =>
            left == right || left is not null && right is not null
                && left.AsSpan().SequenceEqual(right);

        public int GetHashCode(string[] marks)
        {
            var hash = new HashCode();
            foreach (var mark in marks) hash.Add(mark, StringComparer.Ordinal);
            return hash.ToHashCode();
        }
    }

    /// <summary>
    /// One page's neighbours, held as a sorted array or, when dense, as a bit
    /// set. Members are added in ascending order into storage sized to its
    /// exact count, and are always enumerated in ascending order.
    /// </summary>
    internal sealed class LinkSet
    {
        /// <summary>
        /// The shared empty set is list-backed with no elements.
        /// </summary>
        internal static readonly LinkSet Empty = new([], null, 0);
        private readonly int[]? _list;
        private readonly ulong[]? _bits;
        /// <summary>
        /// Next free slot in list mode; Add calls must not exceed Count.
        /// </summary>
        private int _filled;
        private LinkSet(int[]? list, ulong[]? bits, int count)
        {
            _list = list;
            _bits = bits;
            Count = count;
        }
        internal int Count { get; }

        /// <summary>
        /// A bit set is chosen when a list of ints would take more bytes than the bits. Example:
        /// size 1000 needs 16 words, 128 bytes, so a set of more than 32 members uses bits.
        /// </summary>
        internal static LinkSet Allocate(int count, int size)
        {
            if (count == 0) return Empty;
            var words = (size + 63L) >> 6;
            return 4L * count > 8L * words
                ? new(null, new ulong[words], count) : new(new int[count], null, count);
        }

        /// <summary>Builds a set from members already in ascending order.</summary>
        internal static LinkSet FromAscending(List<int> members, int size)
        {
            var result = Allocate(members.Count, size);
            foreach (var member in members) result.Add(member);
            return result;
        }

        /// <summary>
        /// List mode needs members added in ascending order for later binary search; bit mode
        /// accepts any order.
        /// </summary>
        internal void Add(int member)
        {
            if (_list is not null) _list[_filled++] = member;
            else _bits![member >> 6] |= 1UL << (member & 63);
        }
        /// <summary>
        /// The bounds check lets a bit set answer false for members past its size rather than
        /// throwing.
        /// </summary>
        internal bool Contains(int member) => _list is not null
            ? Array.BinarySearch(_list, member) >= 0
            : _bits is not null && (uint)(member >> 6) < (uint)_bits.Length
            && (_bits[member >> 6] & (1UL << (member & 63))) != 0;
        internal bool ContainsAll(List<int> members)
        {
            if (_list is not null)
            {
                foreach (var member in members)
                    if (Array.BinarySearch(_list, member) < 0) return false;
                return true;
            }
            if (_bits is null) return members.Count == 0;
            foreach (var member in members)
                if ((uint)(member >> 6) >= (uint)_bits.Length
                    || (_bits[member >> 6] & (1UL << (member & 63))) == 0) return false;
            return true;
        }
        /// <summary>
        /// Bit mode yields members by clearing the lowest set bit of each word, so values come out
        /// ascending.
        /// </summary>
        internal IEnumerable<int> Ascending()
        {
            if (_list is not null)
            {
                foreach (var value in _list) yield return value;
                yield break;
            }
            if (_bits is null) yield break;
            for (var word = 0; word < _bits.Length; word++)
                for (var value = _bits[word]; value != 0; value &= value - 1)
                    yield return (word << 6) + System.Numerics.BitOperations.TrailingZeroCount(value);
        }
        internal void AppendAscending(List<int> into)
        {
            if (_list is not null)
            {
                into.AddRange(_list);
                return;
            }
            if (_bits is null) return;
            for (var word = 0; word < _bits.Length; word++)
                for (var value = _bits[word]; value != 0; value &= value - 1)
                    into.Add((word << 6) + System.Numerics.BitOperations.TrailingZeroCount(value));
        }
        /// <summary>Lowers the degree of every member.</summary>
        internal void LowerDegrees(int[] degree)
        {
            // Subtracts one from the degree of each member, used when a cluster claims this page.
            if (_list is not null)
            {
                foreach (var member in _list) degree[member]--;
                return;
            }
            if (_bits is null) return;
            for (var word = 0; word < _bits.Length; word++)
                for (var value = _bits[word]; value != 0; value &= value - 1)
                    degree[(word << 6) + System.Numerics.BitOperations.TrailingZeroCount(value)]--;
        }
        internal bool SameMembers(LinkSet other)
        {
            // Sets with different counts differ; same-kind storage is compared directly, and mixed
            // storage by ascending enumeration.
            if (Count != other.Count) return false;
            if (_list is not null && other._list is not null)
                return _list.AsSpan().SequenceEqual(other._list);
            if (_bits is not null && other._bits is not null && _bits.Length == other._bits.Length)
                return _bits.AsSpan().SequenceEqual(other._bits);
            return Ascending().SequenceEqual(other.Ascending());
        }
    }
}
