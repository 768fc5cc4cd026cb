using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Recognises a page's layout from the fingerprints already learned, without
/// reading the text's meaning.
/// 
/// A layout carries <b>furniture</b>: marks present on most of its own pages.
/// The furniture scores every page placed against it, weighted by the inverted
/// document frequency of each mark, so a mark shared across every layout
/// contributes little. Marks a layout never carries but other layouts do count
/// against it. The highest score claims the layout, and a runner-up of another
/// kind within a small margin leaves it unclaimed. Where layouts have learned
/// ink, a coarse grid over the page is compared block by block with each
/// layout's mean ink, and the words settle what the ink leaves tied.
/// </summary>
public sealed class LayoutIndex
{
    private readonly LayoutTuning _bars;

    /// <summary>A page with fewer marks than this carries too little stable text to recognise.</summary>
    internal const int MarksNeeded = 8;

    /// <summary>A block is marked where four in five of its documents agree with the mean ink.</summary>
    private const int InkQuorumFifths = 4;
    private const float Inked = 0.0175f;
    /// <summary>
    /// Learning asks documents to sit within this of the mean, a tighter band than InkTolerance
    /// allows a page being matched.
    /// </summary>
    private const float InkAgrees = 0.05f;
    private const float InkTolerance = 0.1f;

    /// <summary>A page must agree with a layout's ink on this share of its marked blocks.</summary>
    private const double InkFloor = 0.65;

    /// <summary>
    /// The score layout rule scopes run from: a claim below it runs the layout-neutral
    /// rules alone, a claim at or above it the rule scope of the layout won.
    /// </summary>
    internal const double LayoutRuleScoreFloor = 0.8;
    /// <summary>
    /// Compared against differences in agreement share, so 0.70 against 0.67 counts as a tie.
    /// </summary>
    private const double InkMargin = 0.05;
    private bool _sealedForRuntime;

    internal LayoutImprovementReceipt ImprovementReceipt { get; set; }

    internal void SealForRuntime() => _sealedForRuntime = true;

    /// <summary>Signatures taken over from layouts outside the seed, keyed by inherited layout id.</summary>
    internal IReadOnlyDictionary<string, string> TakenOverInherited { get; set; } =
        new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>Every printed title the seed knows, and how much of the corpus can show it.</summary>
    internal IReadOnlyDictionary<string, LayoutPrintedTitle> PrintedTitles { get; set; } =
        new Dictionary<string, LayoutPrintedTitle>(StringComparer.OrdinalIgnoreCase);
    private readonly List<Signature> _signatures = [];
    private readonly Dictionary<string, double> _weights;

    /// <summary>
    /// Families whose members differ by marks the rest never show: a mark only
    /// one family member carries strikes the other members down the moment it
    /// appears.
    /// </summary>
    private readonly List<List<Signature>> _families = [];

    /// <summary>The refusal given when a page carries none of the marks that name its layout's type.</summary>
    private const string NoNamingMark =
        "this page carries none of the words that tell this layout's kind from the others confirmed in this job, " +
        "so the layout is claimed but the type is not settled";

    /// <summary>
    /// Builds the index from remembered layouts: each one's id, the document
    /// type it was created for, the documents' types — when there are at least
    /// two and all are alike, that type names the layout — and its pages' mark
    /// sets.
    /// </summary>
    /// <param name="naming">
    /// Per layout, the marks its naming rules settle the type by, keyed by
    /// layout id. They decide only the type a page is filed as, never the score.
    /// </param>
    public LayoutIndex(
        IReadOnlyList<(string LayoutId, string DocumentType, IReadOnlyList<string> DocumentTypes,
                       IReadOnlyList<HashSet<string>> PageMarks)> layouts,
        IReadOnlyDictionary<string, LayoutSplit> splits = null,
        IReadOnlyDictionary<string, LayoutNaming> naming = null,
        LayoutTuning tuning = null)
    {
        _bars = tuning ?? LayoutTuning.InForce;

        // One weighting for the whole capture, so a mark carried by every
        // layout scores nowhere while marks proper weigh equally for each.
        var allPages = layouts.SelectMany(layout => layout.PageMarks).ToList();
        // Weights are taken over every page of every layout together, so scores from different
        // layouts can be compared.
        _weights = LayoutFingerprint.WeighByDocument(allPages);

        // How many layouts carry each mark on any of their pages.
        var documentsCarrying = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var layout in layouts)
        {
            var carried = new HashSet<string>(StringComparer.Ordinal);
            foreach (var marks in layout.PageMarks) carried.UnionWith(marks);
            foreach (var mark in carried)
                documentsCarrying[mark] = documentsCarrying.TryGetValue(mark, out var count) ? count + 1 : 1;
        }

        foreach (var (layoutId, documentType, documentTypes, pageMarks) in layouts)
        {
            // A layout without pages gets no signature; its pages add nothing to the weights
            // either.
            if (pageMarks.Count == 0) continue;

            // A layout needs at least two documents, all of one type, ignoring case, before it may
            // name a type; a one-document layout keeps its creation type but never names it.
            var typeIsUnanimous = documentTypes.Count >= 2 &&
                                  documentTypes.Distinct(StringComparer.OrdinalIgnoreCase).Count() == 1;
            var typeReading = typeIsUnanimous ? documentTypes[0] : documentType;

            // Furniture is what a layout's own pages share. It is calculated
            // from those pages alone.
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var marks in pageMarks)
                foreach (var mark in marks)
                    counts[mark] = counts.TryGetValue(mark, out var n) ? n + 1 : 1;

            // A mark is furniture when it is on at least the tuned share of the
            // layout's pages; a layout of one page keeps every mark.
            var furniture = new Dictionary<string, double>(StringComparer.Ordinal);
            foreach (var (mark, times) in counts)
            {
                var share = (double)times / pageMarks.Count;
                // With one page every share is 1.0, so every mark becomes furniture whatever the
                // tuned share.
                if (pageMarks.Count <= 1 || share >= _bars.Furniture)
                    furniture[mark] = share;
            }

            // Marks the layout never carries but at least two layouts do count
            // against it, by the share of layouts carrying them.
            var separating = new Dictionary<string, double>(StringComparer.Ordinal);
            foreach (var (mark, carriers) in documentsCarrying)
            {
                // The share is taken over every layout passed in, including those skipped for
                // having no pages. A mark on 3 of 10 layouts counts 0.3 against each layout
                // lacking it. A mark carried by only one layout never counts against the others.
                if (!counts.ContainsKey(mark) && carriers >= 2)
                    separating[mark] = (double)carriers / layouts.Count;
            }

            // The layout's split family and separating marks, and the marks of
            // its naming rules, where the seed reasoning has them.
            var evidence = splits is not null && splits.TryGetValue(layoutId, out var split) ? split : null;
            var named = naming is not null && naming.TryGetValue(layoutId, out var name) ? name : null;
            _signatures.Add(new Signature(
                layoutId, typeReading, typeIsUnanimous,
                furniture, separating, new Dictionary<int, float>(), pageMarks.Count,
                evidence?.Family ?? layoutId,
                evidence is null ? new HashSet<string>() : new HashSet<string>(evidence.Marks, StringComparer.Ordinal),
                named?.HasContrast == true,
                named is null ? new HashSet<string>() : new HashSet<string>(named.Marks, StringComparer.Ordinal)));
        }

        // Families whose members vary: each returns the others the instant a
        // signature named by the page appears. Singleton families have nothing
        // to fall back on and keep the ordinary rules.
        foreach (var family in _signatures.Where(signature => signature.Separating.Count > 0)
                                          .GroupBy(signature => signature.Family, StringComparer.Ordinal))
        {
            // Only members that have split marks join a family, and a family of one is dropped, so
            // RuledOutBy never strikes on its behalf.
            if (family.Count() > 1) _families.Add(family.ToList());
        }
    }

    /// <summary>
    /// Layouts struck out for the page: within a family, when exactly one
    /// member's separating marks appear on the page, the other members are
    /// struck.
    /// </summary>
    private HashSet<string> RuledOutBy(HashSet<string> marks)
    {
        // Null means nothing is struck; Struck treats null as an empty set.
        if (_families.Count == 0 || marks.Count == 0) return null;
        HashSet<string> struck = null;

        foreach (var family in _families)
        {
            Signature naming = null;
            var tied = false;
            foreach (var signature in family)
            {
                if (!signature.Separating.Overlaps(marks)) continue;
                // When two members of a family both show their marks, that family strikes nothing.
                if (naming is not null) { tied = true; break; }
                naming = signature;
            }

            if (tied || naming is null) continue;
            struck ??= new HashSet<string>(StringComparer.Ordinal);
            foreach (var signature in family)
                if (!ReferenceEquals(signature, naming)) struck.Add(signature.LayoutId);
        }

        return struck;
    }

    private static bool Struck(HashSet<string> struck, Signature signature)
        => struck is not null && struck.Contains(signature.LayoutId);

    /// <summary>
    /// Whether a layout may name the page's type: a layout with naming marks
    /// requires a page with enough marks to carry at least one of them.
    /// </summary>
    private static bool MayName(Signature signature, HashSet<string> marks)
        => !signature.HasContrast
           || signature.Distinguishing.Count == 0
           || marks.Count < MarksNeeded
           || signature.Distinguishing.Overlaps(marks);

    /// <summary>How far a layout seen N times is trusted: 0.55 up to two examples, rising by 0.075 for each further one to full trust.</summary>
    private static double ConfidenceIn(int examples) => Math.Min(1, 0.55 + 0.075 * Math.Max(0, examples - 2));

    /// <summary>The score a layout earns for a page, discounted for evidence the corpus has not yet repeated.</summary>
    private static double Claimable(double score, int examples) => score * ConfidenceIn(examples);

    /// <summary>
    /// Uses the raw score, not the discounted one, to decide whether layout-scoped rules run.
    /// </summary>
    private static bool LayoutRulesMayApply(double score) => score >= LayoutRuleScoreFloor;

    /// <summary>
    /// Learns what each layout's pages look like as a whole from their
    /// downsampled ink. A block is marked where the mean ink reaches the inked
    /// threshold and four in five documents agree with that mean; the value is
    /// the mean. A layout whose grids differ in size is left without ink.
    /// </summary>
    public void LearnInk(IReadOnlyDictionary<string, IReadOnlyList<float[]>> pagesByLayout)
    {
        // Once sealed, ink can no longer be learned, so RuleScopeKey stays stable for a published
        // index.
        if (_sealedForRuntime) throw new InvalidOperationException("A published runtime layout index is immutable.");
        for (var slot = 0; slot < _signatures.Count; slot++)
        {
            var signature = _signatures[slot];
            if (!pagesByLayout.TryGetValue(signature.LayoutId, out var grids) || grids.Count == 0) continue;

            var size = grids[0].Length;
            // A layout whose grids differ in length keeps the empty ink it was built with, so
            // Match treats it as inkless.
            if (grids.Any(grid => grid.Length != size)) continue;

            var mean = new double[size];
            foreach (var grid in grids)
                for (var cell = 0; cell < size; cell++) mean[cell] += grid[cell];
            for (var cell = 0; cell < size; cell++) mean[cell] /= grids.Count;

            var ink = new Dictionary<int, float>();
            for (var cell = 0; cell < size; cell++)
            {
                if (mean[cell] < Inked) continue;
                var agreeing = grids.Count(grid => Math.Abs(mean[cell] - grid[cell]) <= InkAgrees);
                // Integer form of four in five. With 5 grids, 4 must agree; with 3 grids all 3
                // must, since 2 × 5 = 10 < 12; a single grid always agrees with itself.
                if (agreeing * 5 >= grids.Count * InkQuorumFifths) ink[cell] = (float)mean[cell];
            }

            // Signatures are records, so the slot is replaced with a copy carrying the new ink.
            _signatures[slot] = signature with { Ink = ink };
        }
    }

    /// <summary>
    /// Whether the page's words name, clearly enough to claim, a layout that
    /// has no ink to read the page with.
    /// </summary>
    private bool WordsNameALayoutInkCannotSee(HashSet<string> marks, HashSet<string> struck)
    {
        if (marks.Count < MarksNeeded) return false;

        var authority = TextWinner(marks, struck);
        // A words winner that has learned ink is left to the ink path; only an inkless winner can
        // override the ink.
        if (authority is null || authority.Ink is null || authority.Ink.Count != 0) return false;

        // The same discounted floor as MatchText, so words override the ink only when they would
        // claim on their own.
        return Claimable(Score(marks, authority), authority.Examples) >= _bars.ScoreFloor;
    }

    private Signature TextWinner(HashSet<string> marks, HashSet<string> struck)
    {
        Signature best = null;
        var bestScore = double.NegativeInfinity;
        foreach (var signature in _signatures)
        {
            if (Struck(struck, signature)) continue;

            var score = Score(marks, signature);
            if (score > bestScore) { bestScore = score; best = signature; }
        }

        return best;
    }

    /// <summary>Matches a page by downsampling its ink at its recorded skew.</summary>
    public LayoutMatch Match(PageResult page) => Match(page, null);

    /// <summary>Whether any layout here has learned ink.</summary>
    internal bool UsesInk => _signatures.Any(signature => signature.Ink.Count > 0);

    /// <summary>
    /// Identifies the exact rule corpus selected for a layout. The key changes
    /// when any of the tuning cutoffs changes; prose, diagnostics, memory state,
    /// and runtime paths are deliberately absent.
    /// </summary>
    internal string RuleScopeKey(string layoutId)
    {
        // Layout ids are expected to be unique; SingleOrDefault throws if two signatures share
        // one.
        var signature = _signatures.SingleOrDefault(s => s.LayoutId == layoutId);
        if (signature is null) return null;
        // Every collection is sorted and the anonymous members keep their declared order, so equal
        // inputs always serialise to the same JSON. Renaming or reordering a member changes every
        // key.
        var payload = JsonSerializer.Serialize(new
        {
            schema = "layout-rule-scope-v1",
            tuning = _bars,
            typeIsUnanimous = signature.TypeIsUnanimous,
            confidence = ConfidenceIn(signature.Examples),
            furniture = signature.Furniture.OrderBy(p => p.Key, StringComparer.Ordinal),
            against = signature.Against.OrderBy(p => p.Key, StringComparer.Ordinal),
            ink = signature.Ink.OrderBy(p => p.Key),
            hasContrast = signature.HasContrast,
            separating = signature.Separating.Order(StringComparer.Ordinal),
            distinguishing = signature.Distinguishing.Order(StringComparer.Ordinal),
            weights = signature.Furniture.Keys.Concat(signature.Against.Keys).Distinct()
                .Order(StringComparer.Ordinal).Select(mark => new { mark, weight = WeightOf(mark) })
        });
        // The key is the SHA-256 of the UTF-8 payload as 64 uppercase hex characters.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(payload)));
    }

    /// <param name="inkOf">
    /// The grid to read the page against at the page's own skew, raw or
    /// render-calibrated as the caller decides.
    /// </param>
    public LayoutMatch Match(PageResult page, Func<PageResult, float[]> inkOf)
    {
        var read = (HashSet<string>)null;
        // The page's marks are read at most once per Match and only when a branch needs them;
        // every later marks() call returns the same set.
        var marks = () => read ??= LayoutFingerprint.Marks(page, _bars.Marks);
        // Family strikes are settled before the ink is read, so a struck layout can win neither by
        // ink nor by words. With any family present this forces the marks to be read even when ink
        // alone decides.
        var struck = _families.Count == 0 ? null : RuledOutBy(marks());

        // The ink decides unless the words clearly name a layout that has no
        // ink of its own; an index without ink matches on text alone.
        var noInkCore = !_signatures.Any(signature => signature.Ink.Count == 0 && !Struck(struck, signature));
        if (_signatures.Any(signature => signature.Ink.Count > 0) &&
            (noInkCore || !WordsNameALayoutInkCannotSee(marks(), struck)))
        {
            // The page's grid, read at its recorded skew unless the caller supplies one.
            var grid = inkOf is null
                ? PageInkGrid.Read(page.PreviewPath, PageInkGrid.SkewOf(page))
                : inkOf(page);
            // Without a readable grid the ink path is left and the page is matched on text alone.
            if (grid is not null)
            {
                var agreement = _signatures
                    .Where(signature => signature.Ink.Count > 0 && !Struck(struck, signature))
                    .Select(signature =>
                        (Signature: signature,
                         Agreement: (double)signature.Ink.Count(block => block.Key < grid.Length &&
                                                                         Math.Abs(grid[block.Key] - block.Value) <= InkTolerance) /
                                    signature.Ink.Count))
                    .ToList();

                if (agreement.Count > 0)
                {
                    var (closest, closestScore) = agreement.MaxBy(entry => entry.Agreement);
                    // FirstOrDefault on doubles gives 0 when there is no second entry, but that
                    // value is only used when there are two or more entries.
                    var inkSecond = agreement.Where(entry => !ReferenceEquals(entry.Signature, closest))
                                             .Select(entry => entry.Agreement)
                                             .OrderByDescending(value => value)
                                             .FirstOrDefault();
                    // With a single inked candidate the gap is its own agreement; for example, 0.8
                    // with no rival gives a gap of 0.8.
                    var inkGap = agreement.Count > 1 ? closestScore - inkSecond : closestScore;

                    // A poor ink match refuses outright and never falls back to the words.
                    if (closestScore < InkFloor)
                    {
                        return new LayoutMatch(null, null, closestScore, inkGap,
                            "this page does not match any layout well enough",
                            LayoutRulesMayApply: false);
                    }

                    // A near tie refuses only when the rival is of another kind. Two layouts whose
                    // documents are all of the same type may sit within the margin, and the higher
                    // one is kept.
                    if (inkGap < InkMargin &&
                        agreement.Any(entry => !entry.Signature.LayoutId.Equals(closest.LayoutId, StringComparison.Ordinal) &&
                                               closestScore - entry.Agreement < InkMargin &&
                                               (!closest.TypeIsUnanimous || !entry.Signature.TypeIsUnanimous ||
                                                !entry.Signature.DocumentType.Equals(closest.DocumentType, StringComparison.OrdinalIgnoreCase))))
                    {
                        // Two layouts read this page equally. The words settle
                        // it only when the page carries enough of its own text
                        // to see which layout it belongs to.
                        var tieMarks = marks();
                        var byWordsTie = tieMarks.Count >= MarksNeeded
                            ? TextWinner(tieMarks, struck)
                            : null;
                        // The words' winner is accepted only if it is itself among the near-tied
                        // ink entries; a words winner the ink put well behind settles nothing.
                        var wordsPick = byWordsTie is null
                            ? default
                            : agreement.FirstOrDefault(entry =>
                                entry.Signature.LayoutId.Equals(byWordsTie.LayoutId, StringComparison.Ordinal) &&
                                closestScore - entry.Agreement < InkMargin);

                        if (wordsPick.Signature is null)
                        {
                            return new LayoutMatch(null, null, closestScore, inkGap,
                                "two layouts match this page equally, so neither is claimed",
                                LayoutRulesMayApply: false);
                        }

                        // The words' pick wins only when no near-tied layout of
                        // another kind scores within the margin on words.
                        var pickWords = Score(tieMarks, wordsPick.Signature);
                        var runnerWords = agreement.Any(entry =>
                            !entry.Signature.LayoutId.Equals(wordsPick.Signature.LayoutId, StringComparison.Ordinal) &&
                            closestScore - entry.Agreement < InkMargin &&
                            (!entry.Signature.TypeIsUnanimous || !wordsPick.Signature.TypeIsUnanimous ||
                             !entry.Signature.DocumentType.Equals(wordsPick.Signature.DocumentType,
                                 StringComparison.OrdinalIgnoreCase)) &&
                            Score(tieMarks, entry.Signature) > pickWords - _bars.Margin);
                        if (runnerWords)
                        {
                            return new LayoutMatch(wordsPick.Signature.LayoutId, null, wordsPick.Agreement, inkGap,
                                "twins of different kinds read this page alike, so the layout is claimed but the type is not settled",
                                LayoutRulesMayApply: false);
                        }

                        (closest, closestScore) = wordsPick;
                    }

                    // A page nothing read has no words to settle its type.
                    if (!string.IsNullOrWhiteSpace(page.NotReadReason))
                    {
                        return new LayoutMatch(closest.LayoutId, null, closestScore, inkGap,
                            "nothing read this page, so its ink may name the layout but no word can settle the type",
                            LayoutRulesMayApply: false);
                    }

                    var recited = marks();
                    if (recited.Count >= MarksNeeded)
                    {
                        var wordsLayout = TextWinner(recited, struck);
                        if (wordsLayout is not null &&
                            !wordsLayout.LayoutId.Equals(closest.LayoutId, StringComparison.Ordinal))
                        {
                            // When the ink and the words name layouts of
                            // different types, the type is not settled.
                            if (!wordsLayout.TypeIsUnanimous || !closest.TypeIsUnanimous ||
                                !wordsLayout.DocumentType.Equals(closest.DocumentType,
                                    StringComparison.OrdinalIgnoreCase))
                            {
                                return new LayoutMatch(closest.LayoutId, null, closestScore, inkGap,
                                    "the ink and the words read this page as different layouts, so the type is not settled",
                                    LayoutRulesMayApply: false);
                            }
                        }
                    }

                    var inkTypeIsClear = closest.TypeIsUnanimous && MayName(closest, marks());
                    return new LayoutMatch(closest.LayoutId, inkTypeIsClear ? closest.DocumentType : null, closestScore, inkGap,
                        inkTypeIsClear ? null : closest.TypeIsUnanimous
                            ? NoNamingMark
                            : "the layout is recognised, but its documents are not all of one kind, so it cannot settle the type",
                        LayoutRulesMayApply(closestScore));
                }
            }
        }

        return MatchText(marks(), struck);
    }

    /// <summary>
    /// A page whose heard title names a type other than the one matched keeps
    /// its layout but loses its type, unless the title is one the corpus cannot
    /// decide on, or the matched layout's furniture on the page prints that
    /// title.
    /// </summary>
    internal LayoutMatch HeardTitle(LayoutMatch match, PageResult page, string title)
    {
        if (match.DocumentType is null || match.LayoutId is null ||
            match.DocumentType.Equals(title, StringComparison.OrdinalIgnoreCase))
        {
            return match;
        }

        // A title the corpus cannot decide on leaves the match as it is.
        if (PrintedTitles.TryGetValue(title, out var printed) && !printed.Decides) return match;

        var signature = _signatures.FirstOrDefault(entry => entry.LayoutId.Equals(match.LayoutId, StringComparison.Ordinal));
        // A title such as "Tax Return" becomes ["tax", "return"]. The page keeps its type when
        // both words appear among the furniture marks' text, or when "taxreturn" does.
        var words = title.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Each mark's text after its first colon is compared; a mark without a colon is compared
        // whole.
        var printedHere = signature is null
            ? new HashSet<string>()
            : LayoutFingerprint.Marks(page, _bars.Marks)
                .Where(signature.Furniture.ContainsKey)
                .Select(mark => mark[(mark.IndexOf(':') + 1)..])
                .ToHashSet(StringComparer.Ordinal);
        if (words.All(printedHere.Contains) || printedHere.Contains(string.Concat(words)))
            return match;

        return match with
        {
            DocumentType = null,
            Refusal = "this page prints another type's name as its title, so the layout is claimed but the type is not settled",
            LayoutRulesMayApply = false,
        };
    }

    /// <summary>Scores a page's marks against each layout's furniture.</summary>
    internal LayoutMatch MatchMarks(HashSet<string> marks)
        => MatchText(marks, _families.Count == 0 ? null : RuledOutBy(marks));

    /// <summary>
    /// Scores a page's marks against each layout's furniture, ruling out
    /// layouts a signature has struck down.
    /// </summary>
    private LayoutMatch MatchText(HashSet<string> marks, HashSet<string> struck)
    {
        if (marks.Count < MarksNeeded)
        {
            return new LayoutMatch(null, null, 0, 0, "the page carries too little stable text to recognise", LayoutRulesMayApply: false);
        }

        if (_signatures.Count == 0)
        {
            return new LayoutMatch(null, null, 0, 0, "no layouts have been learned yet", LayoutRulesMayApply: false);
        }

        var scores = new List<(Signature Signature, double Score)>();
        foreach (var signature in _signatures)
        {
            if (Struck(struck, signature)) continue;
            scores.Add((signature, Score(marks, signature)));
        }

        if (scores.Count == 0)
        {
            return new LayoutMatch(null, null, 0, 0, "no layout scored at all", LayoutRulesMayApply: false);
        }

        var (best, bestScore) = scores.MaxBy(entry => entry.Score);
        var second = scores.Where(entry => !ReferenceEquals(entry.Signature, best))
                           .Select(entry => entry.Score)
                           .OrderByDescending(value => value)
                           .DefaultIfEmpty(double.NegativeInfinity)
                           .Max();
        // With only one layout standing, the gap equals the best score.
        var gap = double.IsNegativeInfinity(second) ? bestScore : bestScore - second;

        // The floor is tested on the discounted score, while the gap and the rule-scope floor use
        // the raw score. A 0.9 score on a layout seen three times claims at 0.5625.
        if (Claimable(bestScore, best.Examples) < _bars.ScoreFloor)
        {
            return new LayoutMatch(null, null, bestScore, gap,
                "this page does not match any layout well enough", LayoutRulesMayApply: false);
        }

        if (gap < _bars.Margin &&
            scores.Any(entry => !entry.Signature.LayoutId.Equals(best.LayoutId, StringComparison.Ordinal) &&
                                bestScore - entry.Score < _bars.Margin &&
                                (!best.TypeIsUnanimous || !entry.Signature.TypeIsUnanimous ||
                                 !entry.Signature.DocumentType.Equals(best.DocumentType, StringComparison.OrdinalIgnoreCase))))
        {
            return new LayoutMatch(null, null, bestScore, gap,
                "two layouts match this page equally, so neither is claimed", LayoutRulesMayApply: false);
        }

        // A layout can be claimed yet still too unproven to name a type: TypeFloor is applied to
        // the same discounted score.
        var confident = Claimable(bestScore, best.Examples) >= _bars.TypeFloor;
        var mayName = best.TypeIsUnanimous && confident && MayName(best, marks);
        return new LayoutMatch(best.LayoutId, mayName ? best.DocumentType : null, bestScore, gap,
            mayName ? null : !best.TypeIsUnanimous
                ? "the layout is recognised, but its documents are not all of one kind, so it cannot settle the type"
                : confident ? NoNamingMark : "the layout is recognised, but not clearly enough to settle the document type",
            LayoutRulesMayApply(bestScore));
    }

    private double Score(HashSet<string> marks, Signature signature)
    {
        var present = 0.0;
        var possible = 0.0;
        foreach (var (mark, share) in signature.Furniture)
        {
            // A mark's weight is scaled by how often the layout's own pages carry it, so a mark on
            // 60% of pages counts for 0.6 of its weight.
            var weight = WeightOf(mark) * share;
            possible += weight;
            if (marks.Contains(mark)) present += weight;
        }

        // A layout with no furniture scores 0 and avoids dividing by zero.
        if (possible == 0) return 0;

        // Marks the layout never prints count against it in proportion to
        // their weight and their share of the layouts carrying them.
        var absent = 0.0;
        foreach (var (mark, share) in signature.Against)
            if (marks.Contains(mark)) absent += WeightOf(mark) * share;

        // For example, furniture weights totalling 2.0 with 1.5 present and 0.3 of against-marks
        // present give (1.5 − 0.3) / 2.0 = 0.6. The result can fall below zero.
        return (present - absent) / possible;
    }

    private double WeightOf(string mark) => _weights.TryGetValue(mark, out var weight) ? weight : LayoutFingerprint.DefaultMarkWeight;

    private sealed record Signature(
        string LayoutId,
        string DocumentType,
        bool TypeIsUnanimous,
        Dictionary<string, double> Furniture,
        Dictionary<string, double> Against,
        Dictionary<int, float> Ink,
        int Examples,
        // The layout's own split family, and the marks that separate it from
        // its siblings.
        string Family,
        HashSet<string> Separating,
        // Whether the layout's naming rule has a contrast to go by, and the
        // marks that rule settles the type by.
        bool HasContrast,
        HashSet<string> Distinguishing);
}
