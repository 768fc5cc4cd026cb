using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// One observation of whether a batch page (not) begins a document.
/// </summary>
internal sealed record BoundaryGapAnswer(
    string BatchId,
    int Page,
    bool IsStart,
    IReadOnlySet<string> Terms,
    IReadOnlySet<string> Before,
    bool? SharesNumber = null);

/// <summary>
/// A recurring page-before-page continuation that answers contradict. The profile a
/// crew can state it as, and the shape that makes it one.
/// </summary>
/// <remarks>
/// With <see cref="Before"/> the lesson is the two adjacent pages together; without
/// it, a past single-page run of the cluster's terms. <see cref="SharesNumber"/> is
/// the same shared number-token precondition the holdout measures. <see cref="Terms"/>
/// and <see cref="Before"/> are recurring wording over the matched pages, so
/// one document's stamp and signatories carry the descriptor a text span across the
/// boundary needs. Source document identity is no part of either.
/// </remarks>
internal sealed record BoundaryContinuationLesson(
    IReadOnlyList<string> Terms,
    IReadOnlyList<string>? Before,
    int Support,
    IReadOnlyList<BoundaryGapAnswer> Cluster,
    bool SharesNumber = false)
{
    /// <summary>
    /// Whether <paramref name="answer"/> continues across a declared boundary in
    /// the same way the lesson's own defining pages do — at least
    /// <paramref name="similarity"/> of this wording on its continuation page, on
    /// its preceding page too when the lesson is paired, and the shared number
    /// token where the lesson requires one.
    /// </summary>
    /// <remarks>
    /// The continuation runs' own answers are folded into the tree production reads
    /// its clusters from (<see cref="BoundaryContinuationRules.Profiles"/>), so the
    /// lesson contains them and this holds for every one of its defining pages while
    /// admitting a new batch's wording of the same run.
    /// </remarks>
    internal bool Covers(BoundaryGapAnswer answer, double similarity)
    {
        if (BoundaryContinuationLessons.Similarity(
                this.Terms.ToHashSet(StringComparer.Ordinal), answer.Terms) < similarity)
            return false;

        if (this.Before != null &&
            BoundaryContinuationLessons.Similarity(
                this.Before.ToHashSet(StringComparer.Ordinal), answer.Before) < similarity)
            return false;

        // Coverage is stricter than refutation: a lesson requiring a shared number covers only
        // answers that explicitly share one, while null does not count.
        return !this.SharesNumber || answer.SharesNumber == true;
    }

    /// <summary>
    /// Whether a learned start-of-document answer carries this lesson wording onto
    /// the continuation side of its own run. The lesson says the start reads as one
    /// of its cluster's continuation pages; the learned source says the same wording
    /// reads as a new document. The contradiction is the reporting: the source's
    /// production rule was never extended beyond what it observed.
    /// </summary>
    internal bool RefutedBy(BoundaryGapAnswer start)
    {
        if (BoundaryContinuationLessons.Similarity(
                this.Terms.ToHashSet(StringComparer.Ordinal), start.Terms) < BoundaryContinuationLessons.ConflictSimilarity)
            return false;

        // A start whose preceding page has fewer than twelve terms is not tested on that page, so
        // it can still refute a paired lesson on continuation wording alone; the same rule holds
        // in Find's Refuted.
        if (this.Before != null && start.Before.Count >= 12 &&
            BoundaryContinuationLessons.Similarity(
                this.Before.ToHashSet(StringComparer.Ordinal), start.Before) < BoundaryContinuationLessons.ConflictSimilarity)
            return false;

        // A start with unknown SharesNumber (null) still refutes a lesson that requires a shared
        // number; only an explicit false spares it.
        return !this.SharesNumber || start.SharesNumber != false;
    }

    internal string Fingerprint()
    {
        // The basis keeps Terms and Before in their stored order; Stable sorts both ordinally, so
        // the same wording always hashes the same. The section markers keep an unpaired lesson
        // from colliding with a paired one whose joined text reads alike.
        var basis = string.Join("\n", this.Terms) +
                    (this.Before == null ? "" : "\n\npreceded by\n" + string.Join("\n", this.Before)) +
                    (this.SharesNumber ? "\n\nsharing a number" : "");
        // Sixteen hex digits keep the first 64 bits of the SHA-256 digest, lowercased.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(basis)))[..16].ToLowerInvariant();
    }

    /// <summary>
    /// The lesson as the profile a crew holding it would state it as.
    /// </summary>
    /// <remarks>
    /// A lesson's whole purpose is to reach producers that do not share a runtime,
    /// so it states its production in the portable profile's form — this is only
    /// that restating, field for field: an unpaired lesson becomes the single-page
    /// form, a paired one the pair form, in the slot for a shared number token when
    /// the lesson requires one.
    /// </remarks>
    internal BoundaryContinuationProfile ToProfile(string id)
    {
        // Without Before the lesson becomes the single-page form and any SharesNumber flag is not
        // carried, though Find only sets that flag on paired lessons.
        if (this.Before == null)
            return new BoundaryContinuationProfile(id, [.. this.Terms], this.Support);

        // A paired lesson fills exactly one of the two pair slots: the second when a shared number
        // is required, the first otherwise.
        return this.SharesNumber
            ? new BoundaryContinuationProfile(id, [], this.Support,
                null, new BoundaryContinuationPair([.. this.Terms], [.. this.Before]))
            : new BoundaryContinuationProfile(id, [], this.Support,
                new BoundaryContinuationPair([.. this.Terms], [.. this.Before]), null);
    }
}

/// <summary>
/// The pure core of the batch verdict ladder's first rung: lessons induced from
/// boundary verdicts, checked against the caller's own answers before any producer
/// measures anything.
/// </summary>
/// <remarks>
/// A boundary verdict whose motive is <c>manual-split</c> or <c>paired-document</c>
/// declares that one document continuous across the declared line — a page
/// determination ("the operator said these two pages are one document"), not a
/// fact about either page. Pages that keep recurring among the verdict's
/// occurrences' neighbours express that statement in words, and a document phrase
/// that says the same at <see cref="ClusterSimilarity"/> is a <em>candidate</em>
/// production rule: nothing in a production result declares continuation, so a
/// producer that reads that phrase mid-run closes the document at exactly that
/// line, while producers that do not match it let it run on — and split-merge
/// agreement is the ladder's only proof that such an extension is safe.
///
/// The rule is promoted only by its own definition: the caller's answers at those
/// positions say those page contents are <em>not</em> a document start. If the
/// same wording over the same preceding page also reads as document starts
/// elsewhere in the batch, it is not a page-content property at all — that
/// wording is one template's variation over pages where the boundary is content —
/// and promoting it would discard the declared line at those exact positions.
/// That disagreement, not an aggregate rate, decides.
/// </remarks>
internal static class BoundaryContinuationLessons
{
    /// <summary>
    /// Two pages' terms agree as continuations at this Jaccard similarity
    /// (the OCR hold-out's own threshold): same stamp, same signatories —
    /// one batch's duplicate source on copier paper.
    /// </summary>
    internal const double ClusterSimilarity = 0.5;

    /// <summary>
    /// One production's generalisation of continued documents is not the same as
    /// the producers that already handle that run.
    /// </summary>
    internal const double ConflictSimilarity = 0.42;

    /// <summary>
    /// The lessons the recorded dispositions support; with
    /// <paramref name="narrowerToo"/>, also the narrower variants a broader lesson
    /// already stands for.
    /// </summary>
    internal static IReadOnlyList<BoundaryContinuationLesson> Find(
        IReadOnlyList<BoundaryGapAnswer> answers,
        bool narrowerToo = false)
    {
        var starts = answers.Where(answer => answer.IsStart).ToArray();
        var continuations = answers.Where(answer => !answer.IsStart).ToArray();
        var candidates = new List<BoundaryContinuationLesson>();

        var index = new TermSetIndex();
        var terms = continuations.Select(answer => index.Intern(answer.Terms)).ToArray();
        var befores = continuations.Select(answer => index.Intern(answer.Before)).ToArray();
        var distinctTerms = TermSetIndex.Distinct(terms);
        // Wording equal through normalization keeps one position, so rank order over
        // positions stays a threshold over wording for every comparison below.
        var wordingOf = distinctTerms
            .Select((wording, position) => (wording.Item1.Group, position))
            .ToDictionary(pair => pair.Group, pair => pair.position);
        // Starts with equal interned wording, preceding page and number flag are tested once;
        // duplicates cannot change the result of Any.
        var refuters = starts
            .Select(start => (Terms: index.Intern(start.Terms), Before: index.Intern(start.Before),
                SharesNumber: start.SharesNumber))
            .DistinctBy(start => (start.Terms.Group, start.Before.Group, start.SharesNumber))
            .ToArray();

        bool Refuted(BoundaryContinuationLesson lesson)
        {
            var terms = index.Intern(lesson.Terms);
            var before = lesson.Before == null ? null : index.Intern(lesson.Before);
            // Refutation uses ConflictSimilarity (0.42), below ClusterSimilarity (0.5), so a start
            // can overturn a lesson at wording looser than what formed the cluster.
            return refuters.Any(start => TermSetIndex.Similarity(terms, start.Terms) >= ConflictSimilarity &&
                                         (before == null || start.Before.Count < 12 ||
                                          TermSetIndex.Similarity(before, start.Before) >= ConflictSimilarity) &&
                                         (!lesson.SharesNumber || start.SharesNumber != false));
        }

        var expanded = new HashSet<(int, int, bool?)>();
        for (var seedAt = 0; seedAt < continuations.Length; seedAt++)
        {
            var seed = continuations[seedAt];
            // Seeds with wording, preceding page and number flag already expanded would rebuild
            // the same clusters, so they are skipped.
            if (!expanded.Add((terms[seedAt].Group, befores[seedAt].Group, seed.SharesNumber)))
                continue;

            // Continuations whose wording is within the similarity bar of the seed's.
            var near = distinctTerms.Select(wording => TermSetIndex.Similarity(terms[seedAt], wording.Item1) >= ClusterSimilarity).ToArray();
            // Nearness is computed once per distinct wording and looked up per continuation
            // through wordingOf, so every continuation with equal wording joins or leaves the
            // cluster together.
            var wide = Enumerable.Range(0, continuations.Length).Where(item => near[wordingOf[terms[item].Group]]).ToArray();
            var lesson = Lesson(index, continuations, terms, befores, wide, paired: false);
            if (lesson != null && !Refuted(lesson))
            {
                candidates.Add(lesson);
                // Once the wide lesson survives, narrower paired variants are built only when
                // narrowerToo asks for them; a refuted or absent wide lesson always falls through
                // to them.
                if (!narrowerToo) continue;
            }

            // The narrower cluster the seed's preceding page agrees across, and
            // within it the pages sharing the seed's number token.
            if (seed.Before.Count >= 12)
            {
                // The paired cluster is a subset of the wide one, restricted to pages whose
                // preceding page is similar to the seed's.
                var paired = wide.Where(item => TermSetIndex.Similarity(befores[seedAt], befores[item]) >= ClusterSimilarity).ToArray();
                var lessonFromPair = Lesson(index, continuations, terms, befores, paired, paired: true);
                if (lessonFromPair != null && !Refuted(lessonFromPair))
                    candidates.Add(lessonFromPair);
                // The number-sharing variant is tried only when the seed itself explicitly shares
                // a number token.
                if (seed.SharesNumber == true)
                {
                    // Built as a paired lesson and then marked as requiring a shared number, so
                    // its Fingerprint and profile differ from the plain paired lesson over the
                    // same pages.
                    var unpairedNarrow = Lesson(index, continuations, terms, befores,
                        [.. paired.Where(item => continuations[item].SharesNumber == true)], paired: true);
                    if (unpairedNarrow != null)
                    {
                        var narrower = unpairedNarrow with { SharesNumber = true };
                        if (!Refuted(narrower))
                            candidates.Add(narrower);
                    }
                }
            }
        }

        // Seeds of one cluster can yield the same lesson; keep each once.
        IReadOnlyList<BoundaryContinuationLesson> lessons = [.. candidates.DistinctBy(lesson => lesson.Fingerprint())];
        return lessons;
    }

    /// <summary>
    /// The cluster's recurring wording as candidate rule phrases, if it recurs
    /// across three distinct batch pages and holds a dozen matched terms.
    /// </summary>
    private static BoundaryContinuationLesson? Lesson(
        TermSetIndex index,
        BoundaryGapAnswer[] answers,
        TermSetIndex.Interned[] terms,
        TermSetIndex.Interned[] befores,
        IReadOnlyList<int> cluster,
        bool paired)
    {
        // Support counts distinct (batch, page) positions, not answers, so repeated verdicts on
        // one page cannot by themselves reach the three-position minimum.
        var batches = cluster.Select(item => (answers[item].BatchId, answers[item].Page)).Distinct().Count();
        if (batches < 3)
            return null;

        var main = Stable(index, cluster.Select(item => terms[item]), cluster.Count);
        if (main.Count < 12)
            return null;

        var all = cluster.Select(item => answers[item]).ToArray();
        if (!paired)
            return new BoundaryContinuationLesson(main, null, batches, all);

        var pair = Stable(index, cluster.Select(item => befores[item]), cluster.Count);
        return pair.Count >= 12 ? new BoundaryContinuationLesson(main, pair, batches, all) : null;
    }

    private static IReadOnlyList<string> Stable(
        TermSetIndex index,
        IEnumerable<TermSetIndex.Interned> pages,
        int count)
    {
        // A term is stable when it appears on at least 60% of the cluster's pages, rounded up: a
        // cluster of 5 pages needs 3 (ceil(3.0)), one of 4 needs 3 (ceil(2.4)). The count is page
        // occurrences, so a term interned once per page counts at most once per page.
        var minimum = (int)Math.Ceiling(count * 0.6);
        var counts = new int[index.Vocabulary];
        foreach (var page in pages)
            foreach (var id in page.Ids)
                counts[id]++;

        return Enumerable.Range(0, counts.Length)
            .Where(term => counts[term] > 0 && counts[term] >= minimum)
            .Select(index.Term)
            .Order(StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Lessons are invalidated on the <em>wording</em>: a continued document's
    /// later announcements (title repeats, incident statements) have the same
    /// stamp and signatories as its own start, so require the same core wording
    /// established for lesson promotion.
    /// </summary>
    internal static double Similarity(IReadOnlySet<string> left, IReadOnlySet<string> right)
    {
        // Sets under twelve terms score 0 rather than a ratio, so sparse pages never cluster or
        // refute; this matches the twelve-term floor a lesson's own wording must meet. Example: 9
        // common terms over sets of 12 and 15 give 9 / 18 = 0.5.
        if (left.Count < 12 || right.Count < 12)
            return 0;
        var common = left.Count(right.Contains);
        var union = left.Count + right.Count - common;
        return union == 0 ? 0 : (double)common / union;
    }
}
