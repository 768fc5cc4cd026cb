/*
 * Decides which junk page layouts to adopt and which to retire, from a job's answers: each answer
 * is a document's pages of marks, marked junk or not, with its time and whether the AI check gave
 * it. Discover turns every page of the junk answers into a keyed member and keeps each
 * LayoutFingerprint layout of two or more pages as a shape, named by a hash of its member keys.
 * Measure first scores the shapes in force on all answers, then scores the discovered shapes that
 * are not already in force. Both passes share a covered set holding the answers deleted by shapes
 * kept or adopted, so each later shape is scored only on the answers that are left.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Learns junk page layouts ("shapes") from the job's recorded answers: a person's junk deletes and the AI
/// check's "not a document" answers on one side, confirmed and restored documents on the other. New shapes are
/// searched on the oldest two thirds of the answers and confirmed on the newest third; shapes in force are
/// measured again and retired when they delete documents a person kept or restored, or lose their support.
/// </summary>
internal static class JunkShapeLearning
{
    /// <summary>
    /// Measure refuses every candidate unless there are at least this many answers in all; below
    /// it, the split into search and held-back slices is too small to show a failure.
    /// </summary>
    internal const int MinimumAnswers = 8;
    /// <summary>
    /// Kinds are counted with a case-insensitive compare, so "Junk" and "junk" count as one kind.
    /// </summary>
    internal const int MinimumKinds = 2;
    /// <summary>
    /// The least number of counted junk answers a new shape must delete in the search slice, and a
    /// non-inherited shape in force must still delete overall.
    /// </summary>
    internal const int MinimumShapeSupport = 3;
    internal const int ContrastCap = 400;
    internal const string JunkKind = "junk";
    internal const string RestoredKind = "restored";
    internal const string Adopted = "adopted";
    internal const string Retired = "retired";
    /// <summary>
    /// Put in front of a retired shape's reason in its outcome; RetiredBecause strips it off again.
    /// </summary>
    private const string RetiredPrefix = "retired: ";
    internal const string InheritedPrefix = "junk-setup-";

    internal const string Scope = "Measured on the job's answers: a person's junk deletes and the AI check's \"not a document\" answers (junk), and the newest confirmed documents' first pages and every Restore of an automatic delete (documents). The AI check's answers count for a shape only when its junk answers also hold a person's Delete. The search is the oldest two thirds of all the answers, junk and documents: its junk answers make the shapes, and a shape is scored on the search in sample, only on the answers no shape in force already deletes; the newest third is held back and never seen by the search. A document is deleted only when one shape recognises every page; a page with too little stable text is never recognised. A shape in force is measured again on its own and retired when it deletes a document answer or fewer junk answers than the support bar (one a setup file brought, measured on its origin's answers: only when it deletes a document answer). A person's delete of a typed document, of one the reader named, or of a removed type's document teaches no junk, and neither does the AI check's \"not a document\" about a removed type's document, one whose type a person confirmed, or one whose newest delete or Restore was a person's (the person's answer decides); the learner's own deletes are no answer. Nothing is adopted until the job is established (Calibration ended by itself, or its ready measure passes): a new job's deletes are kept and count from then on.";

    internal static bool IsInherited(string shapeId)
    {
        // Shapes with this prefix are retired only when they delete a document answer; the AI-only
        // and support checks in Measure skip them.
        return shapeId.StartsWith(InheritedPrefix, StringComparison.Ordinal);
    }

    internal static LayoutIndex IndexOf(Shape shape)
    {
        // Every member page is labelled with the junk kind, so a match is accepted only when it
        // names this one shape and that kind.
        IReadOnlyList<string> kinds = [.. shape.Members.Select(_ => JunkKind)];
        return new LayoutIndex([(shape.Id, JunkKind, kinds, shape.Members)], null, null, null);
    }

    internal static bool Recognises(LayoutIndex index, string shapeId, HashSet<string> marks)
    {
        LayoutMatch match = index.MatchMarks(marks);
        return match.LayoutId == shapeId && match.DocumentType == JunkKind;
    }

    internal static bool Deletes(LayoutIndex index, string shapeId, IReadOnlyList<HashSet<string>> pages)
    {
        // All() is true for an empty list, so a document with no pages is never deleted.
        return pages.Count > 0 && pages.All(marks => Recognises(index, shapeId, marks));
    }

    internal static string ShapeId(IEnumerable<string> memberKeys)
    {
        // Keys are sorted first, so the same member set gives the same id in any order; for
        // example "b/2#0" and "a/1#1" always join as "a/1#1\nb/2#0". This lets a rediscovered
        // shape match its key in the in-force map.
        string joined = string.Join("\n", memberKeys.Order(StringComparer.Ordinal));
        // The id is "junk-" and then the first 12 hex digits of the SHA-256 of the joined keys, in
        // lower case.
        return "junk-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(joined))).Substring(0, 12).ToLowerInvariant();
    }

    internal static IReadOnlyList<Shape> Discover(IReadOnlyList<JunkAnswer> junk)
    {
        var pages = new List<(string, string, PageResult)>();
        foreach (JunkAnswer answer in junk)
        {
            for (int page = 0; page < answer.Pages.Count; page++)
            {
                // The key is batch/document#page index, so two pages of one answer are distinct
                // members.
                pages.Add(($"{answer.BatchId}/{answer.DocumentId}#{page}", JunkKind, answer.Pages[page]));
            }
        }
        // With fewer than two pages no layout can reach the two-member minimum below.
        if (pages.Count < 2)
        {
            return [];
        }
        // Layouts with a single member page are dropped; each kept layout's member keys make the
        // id, and its member marks become the shape's pages.
        return
        [
            .. LayoutFingerprint.Learn(pages, null, null, null)
                .Where(layout => layout.Members.Count >= 2)
                .Select(layout => new Shape(
                    ShapeId(layout.Members.Select(member => member.Item1)),
                    [.. layout.Members.Select(member => member.Item2)]))
        ];
    }

    internal static (IReadOnlyList<JunkShapeCandidate>, IReadOnlyList<JunkShapeInForce>, IReadOnlyList<Shape>, IReadOnlyList<string>) Measure(
        IReadOnlyList<JunkAnswer> answers,
        IReadOnlyDictionary<string, Shape> inForce,
        IReadOnlyDictionary<string, HashSet<string>> restoredOwn,
        string? notEstablished = null)
    {
        // Answers are ordered by time, then ordinally by batch and document, so ties give the same
        // slices on every run.
        JunkAnswer[] ordered = answers
            .OrderBy(answer => answer.At)
            .ThenBy(answer => answer.BatchId, StringComparer.Ordinal)
            .ThenBy(answer => answer.DocumentId, StringComparer.Ordinal)
            .ToArray();
        // The held-back slice is the newest third, rounded up. For 10 answers: 10/3 is 3, so 6 are
        // searched and 4 held back. For 8: 8/3 is 2, so 4 and 4.
        int heldBackCount = ordered.Length - 2 * (ordered.Length / 3);
        JunkAnswer[] search = ordered.Take(ordered.Length - heldBackCount).ToArray();
        JunkAnswer[] heldBack = ordered.Skip(ordered.Length - heldBackCount).ToArray();
        int kinds = ordered.Select(answer => answer.Kind).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        // A measure can fail only when there are enough answers, at least two kinds, and both junk
        // and non-junk answers.
        bool canFail = ordered.Length >= MinimumAnswers
            && kinds >= MinimumKinds
            && ordered.Any(answer => answer.Junk)
            && ordered.Any(answer => !answer.Junk);

        HashSet<JunkAnswer> Hits(Shape shape)
        {
            LayoutIndex index = IndexOf(shape);
            // Hits are taken over all answers, held-back ones included. Reference equality keeps
            // two records with equal values as separate answers.
            return new HashSet<JunkAnswer>(ordered.Where(answer => Deletes(index, shape.Id, answer.Marks)), ReferenceEqualityComparer.Instance);
        }

        bool PersonBacked(HashSet<JunkAnswer> hits, IEnumerable<JunkAnswer> support)
        {
            // True when at least one junk answer in the given answers is a person's (not the AI
            // check's) and the shape deletes it.
            return support.Any(answer => answer.Junk && !answer.FromAi && hits.Contains(answer));
        }

        Func<JunkAnswer, bool> CountsFor(bool personBacked)
        {
            // Without a person's junk answer, every AI-given answer is ignored, junk or not; with
            // one, all answers count.
            return answer => personBacked || !answer.FromAi;
        }

        string Plural(int count, string word)
        {
            return $"{count} {word}{(count == 1 ? "" : "s")}";
        }

        // Counts the restored documents listed for this shape that are not already charged as
        // non-junk hits, so no document counts twice. Example: restored {a/1, a/2} with a/1 a
        // non-junk hit gives 1.
        int RestoredOwnUnseen(string shapeId, HashSet<JunkAnswer> hits)
        {
            if (!restoredOwn.TryGetValue(shapeId, out HashSet<string>? restored) || restored.Count == 0)
            {
                return 0;
            }
            HashSet<string> charged = hits
                .Where(answer => !answer.Junk)
                .Select(answer => answer.BatchId + "/" + answer.DocumentId)
                .ToHashSet(StringComparer.Ordinal);
            return restored.Count(document => !charged.Contains(document));
        }

        var inForceResults = new List<JunkShapeInForce>();
        var retiredIds = new List<string>();
        // Holds the hits of every shape kept or adopted so far; ScoreSlice skips them, so each
        // candidate is scored only on answers no earlier shape deletes.
        var covered = new HashSet<JunkAnswer>(ReferenceEqualityComparer.Instance);

        // Shapes are taken in ordinal id order, so the reasons and the covered set are the same on
        // every run.
        foreach (var (id, shape) in inForce.OrderBy(entry => entry.Key, StringComparer.Ordinal))
        {
            HashSet<JunkAnswer> hits = Hits(shape);
            bool personBacked = PersonBacked(hits, ordered);
            JunkShapeSliceScore score = ScoreSlice(hits, ordered, CountsFor(personBacked));
            int restored = RestoredOwnUnseen(id, hits);
            int wrong = score.Wrong + restored;
            string? cut;
            // Wrong deletes retire any shape, inherited ones too. The AI-only and support checks
            // apply only to shapes that were not inherited.
            if (wrong > 0)
            {
                cut = JoinReasons(
                    score.Wrong > 0 ? "it deletes " + Plural(score.Wrong, "document") + " a person kept" : null,
                    restored > 0 ? "a person restored " + Plural(restored, "document") + " it deleted" : null);
            }
            else if (!IsInherited(id) && !personBacked && hits.Any(answer => answer.Junk && answer.FromAi))
            {
                cut = "its junk answers are only the AI check's \"not a document\" now (needs a person's Delete among them)";
            }
            else if (!IsInherited(id) && score.Right < MinimumShapeSupport)
            {
                cut = $"it deletes {Plural(score.Right, "junk answer")} now (needs {MinimumShapeSupport})";
            }
            else
            {
                cut = null;
            }

            if (cut == null)
            {
                // Only kept shapes add their hits to covered; a retired shape's deletes are left
                // open for the new candidates.
                covered.UnionWith(hits);
            }
            else
            {
                retiredIds.Add(id);
            }
            inForceResults.Add(new JunkShapeInForce(id, shape.Members.Count, score, wrong, cut == null ? "in force" : RetiredPrefix + cut));
        }

        var candidates = new List<JunkShapeCandidate>();
        var adopted = new List<Shape>();
        // Candidates come only from the search slice's junk answers; the held-back slice is never
        // used to make a shape.
        List<JunkAnswer> gap = [.. search.Where(answer => answer.Junk)];

        // Larger shapes go first, so an adopted large shape covers its answers before a smaller,
        // overlapping shape is scored.
        foreach (Shape shape in Discover(gap)
                     .OrderByDescending(shape => shape.Members.Count)
                     .ThenBy(shape => shape.Id, StringComparer.Ordinal))
        {
            // This skips every id in the map, including shapes retired above, so a retired shape
            // is not adopted again in the same run.
            if (inForce.ContainsKey(shape.Id))
            {
                continue;
            }
            HashSet<JunkAnswer> hits = Hits(shape);
            bool personBacked = PersonBacked(hits, search);
            Func<JunkAnswer, bool> counts = CountsFor(personBacked);
            int support = search.Count(answer => answer.Junk && hits.Contains(answer) && counts(answer));
            bool aiOnly = !personBacked && search.Any(answer => answer.Junk && answer.FromAi && hits.Contains(answer));
            JunkShapeSliceScore searchScore = ScoreSlice(hits, search, counts, covered);
            JunkShapeSliceScore heldBackScore = ScoreSlice(hits, heldBack, counts, covered);
            // Non-junk hits are counted on all answers, covered or not and counted or not, so any
            // kept document it would delete blocks the shape.
            int notJunk = ordered.Count(answer => !answer.Junk && hits.Contains(answer));
            int restored = RestoredOwnUnseen(shape.Id, hits);
            int wrong = notJunk + restored;
            string baseline = covered.Count == 0 ? "deleting nothing" : "the shapes in force";

            // The first failing check gives the reason. The not-established check comes last, so
            // the other reasons show first.
            string? refused = null;
            if (!canFail)
            {
                refused = $"the evidence cannot express failure: {ordered.Length} answers of {kinds} kinds (needs {MinimumAnswers} answers, junk and documents, of {MinimumKinds} kinds)";
            }
            else if (aiOnly)
            {
                refused = "only the AI check's \"not a document\" supports it: a person's Delete must be among its junk answers";
            }
            else if (support < MinimumShapeSupport)
            {
                refused = $"too few junk documents of this shape ({support} of {MinimumShapeSupport})";
            }
            else if (searchScore.Score <= 0)
            {
                refused = $"not better than {baseline} on the search answers ({searchScore.Score} against 0)";
            }
            else if (wrong > 0)
            {
                string? notJunkReason = notJunk <= 0
                    ? null
                    : $"it would delete {Plural(notJunk, "document")} that {(notJunk == 1 ? "is" : "are")} not junk";
                refused = JoinReasons(
                    notJunkReason,
                    restored > 0 ? "a person restored " + Plural(restored, "document") + " it deleted while it was in force" : null);
            }
            else if (heldBackScore.Score <= 0)
            {
                refused = $"not better than {baseline} on the held-back answers ({heldBackScore.Score} against 0)";
            }
            else if (notEstablished != null)
            {
                refused = notEstablished;
            }

            candidates.Add(new JunkShapeCandidate(shape.Id, shape.Members.Count, support, searchScore, heldBackScore, wrong, refused, Words(shape)));
            if (refused == null)
            {
                adopted.Add(shape);
                // An adopted shape joins covered, so smaller candidates after it are scored
                // without its deletes.
                covered.UnionWith(hits);
            }
        }

        return (candidates, inForceResults, adopted, retiredIds);
    }

    internal static string RetiredBecause(JunkShapeInForce shape)
    {
        // An outcome of "in force" has no prefix and is returned unchanged.
        if (!shape.Outcome.StartsWith(RetiredPrefix, StringComparison.Ordinal))
        {
            return shape.Outcome;
        }
        return shape.Outcome.Substring(RetiredPrefix.Length);
    }

    private static IReadOnlyList<string> Words(Shape shape)
    {
        if (shape.Members.Count == 0)
        {
            return [];
        }
        // Keeps only the marks that every member page shares, starting from a copy of the first
        // page's set.
        HashSet<string> shared = shape.Members
            .Skip(1)
            .Aggregate(new HashSet<string>(shape.Members[0], StringComparer.Ordinal), (common, marks) =>
            {
                common.IntersectWith(marks);
                return common;
            });
        return
        [
            .. shared
                .Select(mark => mark.Substring(mark.IndexOf(':') + 1))
                .Distinct(StringComparer.Ordinal)
                .Order(StringComparer.Ordinal)
                .Take(8)
        ];
    }

    /// <summary>
    /// An answer is scored only when the shape deletes it, it is not covered and the counts filter
    /// passes; junk adds to right and any other answer to wrong. The slice's size and its junk
    /// count go into the score as well.
    /// </summary>
    internal static JunkShapeSliceScore ScoreSlice(HashSet<JunkAnswer> hits, IReadOnlyList<JunkAnswer> slice, Func<JunkAnswer, bool> counts, HashSet<JunkAnswer>? covered = null)
    {
        int right = 0;
        int wrong = 0;
        foreach (JunkAnswer answer in slice)
        {
            if (!hits.Contains(answer) || covered?.Contains(answer) == true || !counts(answer))
            {
                continue;
            }
            if (answer.Junk)
            {
                right++;
            }
            else
            {
                wrong++;
            }
        }
        return new JunkShapeSliceScore(slice.Count, slice.Count(answer => answer.Junk), right, wrong);
    }

    internal static string? JoinReasons(string? kept, string? restored)
    {
        if (kept == null)
        {
            return restored;
        }
        // With both reasons the result is "kept, and restored"; with neither it is null.
        return restored != null ? kept + ", and " + restored : kept;
    }

    /// <summary>A learned junk layout: its id and the marks of each member page it was learned from.</summary>
    internal sealed record Shape(string Id, IReadOnlyList<HashSet<string>> Members);
}
