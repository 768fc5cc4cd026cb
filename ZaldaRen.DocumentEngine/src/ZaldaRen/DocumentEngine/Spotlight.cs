using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The words a source evidences its own answers with. Learnt, capped, per-source
/// state: unlike the bag of words of the whole corpus, these are this source's
/// words, discovered from its questions and its answers.
/// </summary>
internal sealed class Spotlight
{
    private readonly string[] _signals;
    private readonly Dictionary<string, int> _index;
    private Spotlight(string[] signals)
    {
        _signals = signals;
        _index = new Dictionary<string, int>(StringComparer.Ordinal);
        // A duplicate signal would keep its last position; Choose removes duplicates before
        // construction.
        for (var i = 0; i < signals.Length; i++) _index[signals[i]] = i;
    }

    public IReadOnlyList<string> Signals => _signals;

    internal void Save(BinaryWriter writer) => CaseFile.Strings(writer, _signals);
    internal static Spotlight Load(BinaryReader reader) => new(CaseFile.Strings(reader).ToArray());

    /// <summary>
    /// Balanced mutual information between each sufficiently frequent word and
    /// the case's outcome, keeping up to <paramref name="size"/> of them.
    /// </summary>
    public static Spotlight Choose(IReadOnlyList<List<string>> documents,
        int[] labels, int k, int size, IEnumerable<string>? forced = null)
    {
        var folds = new int[k];
        // Each label indexes the array, so labels must lie in 0..k-1; this holds the case count
        // per label.
        foreach (var label in labels) folds[label]++;
        var present = new Dictionary<string, int[]>(StringComparer.Ordinal);
        for (var at = 0; at < documents.Count; at++)
            foreach (var word in documents[at].Distinct(StringComparer.Ordinal))
            {
                // Each word counts once per document, so the counts are documents containing it
                // per label.
                if (!present.TryGetValue(word, out var counts)) present[word] = counts = new int[k];
                counts[labels[at]]++;
            }

        var scored = new List<(string Word, double Mi)>();
        foreach (var (word, counts) in present)
        {
            // Words seen in fewer than three documents are too rare to score.
            if (counts.Sum() < 3) continue;
            double overall = 0; var rate = new double[k];
            for (var fold = 0; fold < k; fold++)
            {
                // Rates are per label, so a small label weighs as much as a large one; an empty
                // label rates zero.
                rate[fold] = folds[fold] == 0 ? 0 : (double)counts[fold] / folds[fold];
                overall += rate[fold] / k;
            }
            // A word present in every document or none carries no information and would divide by
            // zero in the logs.
            if (overall <= 0 || overall >= 1) continue;
            var mi = 0.0;
            for (var fold = 0; fold < k; fold++)
            {
                // The guards skip the zero terms, since 0 times log 0 counts as zero.
                if (rate[fold] > 0) mi += rate[fold] / k * double.Log(rate[fold] / overall);
                if (rate[fold] < 1) mi += (1 - rate[fold]) / k * double.Log((1 - rate[fold]) / (1 - overall));
            }
            scored.Add((word, mi));
        }

        // Forced words come first and are not counted against size, so the result can exceed size.
        return new((forced ?? []).Concat(scored.OrderByDescending(item => item.Mi)
            .ThenBy(item => item.Word, StringComparer.Ordinal).Take(size).Select(item => item.Word))
            .Distinct(StringComparer.Ordinal).ToArray());
    }

    /// <summary>The case's facts with one column per signal this case mentions.
    /// Counting, not boolean: a question that repeats its subject's name twice
    /// is saying it twice.</summary>
    public double[] With(double[] facts, List<string> tokens)
    {
        var row = new double[facts.Length + _signals.Length];
        facts.CopyTo(row, 0);
        foreach (var word in tokens)
            if (_index.TryGetValue(word, out var at)) row[facts.Length + at]++;
        return row;
    }
}
