using System.Runtime.CompilerServices;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The words a document opens with, weighed against the words of pages that kept a document together.
/// </summary>
/// <remarks>
/// Idea 9b: knowing where one document begins is most of reading the rest (idea 1). A
/// document's first words are often the same from one to the next - "Dear Sir/Madam", "RFQ REF NO:".
/// <para>
/// Two kinds of page are kept while learning: one that began a document, and one that
/// kept a document together. A boundary is taken for a start only if the page right of it
/// looks like a known opening clearly more than like a known continuation, and the
/// document so far has already run as long as documents opening like it did.
/// </para>
/// </remarks>
internal sealed class CaseOpenings
{
    /// <summary>How similar two pages' words must be to be called the same.</summary>
    internal const double LooksLike = 0.5;
    /// <summary>How much nearer "begun a document" must look than "kept one together": To be told apart.</summary>
    private const double Clearly = 0.1;
    /// <summary>The most openings and continuations kept to compare a new boundary with.</summary>
    private const int MostLooks = 500;

    /// <summary>
    /// Each page's word set is worked out once and kept only as long as the page itself is alive,
    /// so repeated comparisons during learning and asking don't re-split its lines.
    /// </summary>
    private static readonly ConditionalWeakTable<CasePage, HashSet<string>> Read = [];
    /// <summary>The words a document has opened with, each with how many pages documents opening so ran for.</summary>
    private readonly List<(HashSet<string> Opening, int Length)> _openings = [];
    /// <summary>The words of pages that kept a document together. Bounded.</summary>
    private readonly List<HashSet<string>> _continuations = [];

    public CaseOpenings()
    {
    }

    /// <summary>
    /// Idea 9b: the openings of the documents seen, how long each ran, and the pages that
    /// kept documents together - leaving out any page in <paramref name="leaveOut" />.
    /// </summary>
    public static CaseOpenings Learn(IEnumerable<CaseGap> gaps, IEnumerable<bool> starts, IReadOnlySet<CasePage>? leaveOut = null)
    {
        var read = (CasePage page) => leaveOut?.Contains(page) != true;
        var learner = new CaseOpenings();
        foreach (var (gap, toStart) in gaps.Zip(starts))
        {
            var sofar = gap.SoFar;
            // The first page of the document so far, and how long it ran if it ends here.
            if (sofar is { Count: > 0 } && read(sofar[0]))
            {
                // A length is recorded only when the document ends here and none of its pages were
                // left out; otherwise 0 counts the opening without claiming how long such
                // documents run.
                learner.Opening(Words(sofar[0]), toStart && sofar.All(read) ? sofar.Count : 0);
            }

            if (read(gap.Right))
            {
                if (toStart)
                {
                    // A page right of a start is an opening with no known length yet; its length
                    // is learned when that document ends at a later boundary.
                    learner.Opening(Words(gap.Right), 0);
                }
                else if (Nearest(learner._continuations, Words(gap.Right)) < LooksLike
                    && learner._continuations.Count < MostLooks)
                {
                    // A page that kept the document together - remember it as a continuation.
                    learner._continuations.Add(Words(gap.Right));
                }
            }
        }

        return learner;
    }

    /// <summary>Count a page in with the opening it looks most like, or take it as one of our own.</summary>
    private void Opening(HashSet<string> words, int length)
    {
        var nearest = -1;
        // Starting best at LooksLike means a page below 0.5 similarity to every opening matches
        // none and is taken as a new one.
        var best = LooksLike;
        for (var i = 0; i < _openings.Count; i++)
        {
            var similar = Similar(_openings[i].Opening, words);
            if (similar >= best)
            {
                (best, nearest) = (similar, i);
            }
        }

        if (nearest >= 0)
        {
            // Matching an existing opening keeps the longest run seen, so a later shorter document
            // never lowers the length a boundary must reach.
            _openings[nearest] = (_openings[nearest].Opening, Math.Max(_openings[nearest].Length, length));
        }
        else if (_openings.Count < MostLooks)
        {
            // Past MostLooks a page that matches nothing is dropped, keeping comparison cost
            // bounded.
            _openings.Add((words, length));
        }
    }

    /// <summary>Whether some page has opened a document like the one right of the gap, and nothing has kept them together instead.</summary>
    public bool Says(CaseGap gap)
    {
        var sofar = gap.SoFar;
        if (sofar is not { Count: > 0 } || _openings.Count == 0)
        {
            return false;
        }

        var right = Words(gap.Right);
        var start = Nearest(_openings.Select(look => look.Opening), right);
        // The right page must look like an opening at least 0.5 and beat its nearest continuation
        // by 0.1: an opening score of 0.7 against a continuation score of 0.65 is refused.
        if (start < LooksLike || start < Nearest(_continuations, right) + Clearly)
        {
            return false;
        }

        // The longest run of documents that opened like this one did.
        var opens = Words(sofar[0]);
        // With no lengthed opening like the first page, DefaultIfEmpty gives 0, and the next line
        // then refuses the start.
        var length = _openings.Where(look => look.Length > 0 && Similar(look.Opening, opens) >= LooksLike).Select(look => look.Length).DefaultIfEmpty().Max();
        // A document of 3 pages so far whose like openings ran at most 4 is not yet ended; at 4 it
        // is.
        return length > 0 && sofar.Count >= length;
    }

    /// <remarks>
    /// Each way a document opens, as its words, with the number of pages documents
    /// opening so ran for; then the words of each continuation.
    /// </remarks>
    internal void Save(BinaryWriter writer)
    {
        // Load reads in this same order, so both must change together.
        writer.Write(_openings.Count);
        foreach (var (opening, length) in _openings)
        {
            CaseFile.Strings(writer, opening);
            writer.Write(length);
        }

        writer.Write(_continuations.Count);
        foreach (var words in _continuations)
        {
            CaseFile.Strings(writer, words);
        }
    }

    /// <summary>Reads back what <see cref="Save" /> wrote.</summary>
    internal static CaseOpenings Load(BinaryReader reader)
    {
        var learner = new CaseOpenings();
        for (var count = reader.ReadInt32(); count-- > 0;)
        {
            // The tuple's elements are evaluated left to right, so the words are read before the
            // length, matching Save.
            learner._openings.Add(([.. CaseFile.Strings(reader)], reader.ReadInt32()));
        }

        for (var count = reader.ReadInt32(); count-- > 0;)
        {
            learner._continuations.Add([.. CaseFile.Strings(reader)]);
        }

        return learner;
    }

    /// <summary>A page's words, read once and kept with it.</summary>
    private static HashSet<string> Words(CasePage page) => Read.GetValue(page, static key
        => key.Lines.SelectMany(line => CaseSignals.Words(line.Text)).ToHashSet(StringComparer.Ordinal));

    /// <summary>How like its most similar known page it is (0 if it looks like none).</summary>
    private static double Nearest(IEnumerable<HashSet<string>> looks, HashSet<string> words)
        => looks.Select(look => Similar(look, words)).DefaultIfEmpty().Max();

    /// <summary>The words two sets have in common, over the geometric mean of their sizes.</summary>
    private static double Similar(HashSet<string> a, HashSet<string> b)
        => a.Count == 0 || b.Count == 0 ? 0 : CaseGapLearner.Shared(a, b) / Math.Sqrt((double)a.Count * b.Count);
}
