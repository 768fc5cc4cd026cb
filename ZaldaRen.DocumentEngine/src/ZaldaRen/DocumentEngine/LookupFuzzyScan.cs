namespace ZaldaRen.DocumentEngine;

/// <summary>
/// A one-pass lookup index. A table here is read for its values and never for the
/// relationship between them: there is no declared key, and the rows arrive in no
/// order the matcher may rely on. Each candidate is scored on its own. The scan
/// records the generation of the index it was built from.
/// </summary>
internal sealed class LookupFuzzyScan
{
    /// <summary>
    /// Parallel arrays indexed by slot; every one has exactly one entry per kept candidate, so they
    /// must always be appended together.
    /// </summary>
    private readonly string[] _normalized;
    private readonly string[] _rawValues;
    private readonly int[] _rowNumbers;
    private readonly int[] _groups;
    /// <summary>
    /// One entry per distinct projection; `_groups[slot]` indexes into it.
    /// </summary>
    private readonly IReadOnlyList<string>[] _returnedRows;
    private readonly IReadOnlyList<LookupReturn> _returns;
    /// <summary>
    /// Sizes the shared scratch buffer in Match so any stored value fits without reallocation.
    /// </summary>
    private readonly int _longestValue;

    private LookupFuzzyScan(string[] normalized, string[] rawValues, int[] rowNumbers,
        int[] groups, IReadOnlyList<string>[] returnedRows, IReadOnlyList<LookupReturn> returns,
        int longestValue, long generation)
    {
        _normalized = normalized;
        _rawValues = rawValues;
        _rowNumbers = rowNumbers;
        _groups = groups;
        _returnedRows = returnedRows;
        _returns = returns;
        _longestValue = longestValue;
        Generation = generation;
    }

    public long Generation { get; }
    public int RowCount => _normalized.Length;

    public static LookupFuzzyScan Build(ILookupColumnIndex index)
    {
        var generation = index.Generation;
        var normalized = new List<string>();
        var rawValues = new List<string>();
        var rowNumbers = new List<int>();
        var groups = new List<int>();
        var returnedRows = new List<IReadOnlyList<string>>();
        // Rows whose projections differ only in case share one group and therefore count as one
        // answer.
        var byProjection = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var longest = 0;

        foreach (var candidate in index.Stream())
        {
            // A value that normalizes to nothing would score against every input alike, so it
            // never enters the scan.
            if (candidate.NormalizedValue.Length == 0)
                continue;
            var returned = LookupMatcher.Project(index, candidate.RowNumber);
            // A row that returns nothing cannot fill a field, so it is never offered as a
            // candidate.
            if (returned.All(value => value is null))
                continue;
            var projectionKey = LookupMatcher.ProjectionKey(returned);
            if (!byProjection.TryGetValue(projectionKey, out var group))
            {
                // Group numbers are assigned in stream order, starting at 0, one per new
                // projection key.
                group = returnedRows.Count;
                byProjection[projectionKey] = group;
                returnedRows.Add(returned);
            }
            normalized.Add(candidate.NormalizedValue);
            rawValues.Add(candidate.RawValue);
            rowNumbers.Add(candidate.RowNumber);
            groups.Add(group);
            if (candidate.NormalizedValue.Length > longest)
                longest = candidate.NormalizedValue.Length;
        }

        return new LookupFuzzyScan(normalized.ToArray(), rawValues.ToArray(), rowNumbers.ToArray(),
            groups.ToArray(), returnedRows.ToArray(), index.Returns, longest, generation);
    }

    /// <summary>
    /// Scores every candidate across its full length so that the crossover between two
    /// rows can be seen rather than declared. Values that agree on a returned row are one
    /// answer, not two.
    /// </summary>
    public LookupMatch Match(string normalized, MatchLadderSettings settings)
    {
        const string rule = "fuzzy";
        if (_normalized.Length == 0)
            return new LookupMatch("unmatched", "none", "No row in the table matched this value.", null, null, null, 0, 0, null, null, null);

        // Scratch buffers are allocated once per call and reused for every candidate instead of
        // once per comparison.
        var aMatched = new bool[normalized.Length];
        var bMatched = new bool[_longestValue];
        var best = Ranked.None;
        var next = Ranked.None;

        // No sort is needed for the decision, and a sort would be the first thing a reader
        // had to trust. The two best are found and compared, and ties go to the earlier row.
        for (var slot = 0; slot < _normalized.Length; slot++)
        {
            // Every slot is scored; there is no early exit, so the cost is linear in RowCount.
            var candidate = new Ranked(_groups[slot],
                LookupMatcher.JaroWinkler(normalized, _normalized[slot], aMatched, bMatched),
                _rowNumbers[slot], slot);

            // Invariant: best and next always hold different groups, so a better row of the
            // leading group never pushes the runner-up out.
            if (candidate.Group == best.Group)
            {
                if (Beats(candidate, best))
                    best = candidate;
                continue;
            }

            // The runner-up's group improved, and it may now overtake best; the swap keeps the
            // groups distinct.
            if (candidate.Group == next.Group)
            {
                if (Beats(candidate, next))
                {
                    next = candidate;
                    if (Beats(next, best))
                        (best, next) = (next, best);
                }
                continue;
            }

            // A group not yet held displaces next, or best and then next, as a rank of two.
            if (Beats(candidate, best))
            {
                next = best;
                best = candidate;
            }
            else if (Beats(candidate, next))
                next = candidate;
        }

        // With only one group seen, the margin is measured against 0, so a lone group at or above
        // MinimumScore is accepted outright.
        var runnerUp = next.Group < 0 ? 0d : next.Score;
        if (best.Score < settings.MinimumScore)
            return new LookupMatch("unmatched", rule, "The closest row was not close enough to trust.", null, null, null, best.Score, runnerUp, null, null, null);

        // For example, best 0.93 and runner-up 0.91 give a margin of 0.02; with RunnerUpMargin
        // 0.05 the result is ambiguous and nothing is filled.
        if (best.Score - runnerUp < settings.RunnerUpMargin)
        {
            // Only one group exists here when best.Score is itself below the margin.
            var candidates = next.Group < 0
                ? (IReadOnlyList<string>)new[] { LookupMatcher.Describe(_returnedRows[best.Group]) }
                : new[] { LookupMatcher.Describe(_returnedRows[best.Group]), LookupMatcher.Describe(_returnedRows[next.Group]) };
            var examples = next.Group < 0
                ? (IReadOnlyList<LookupCandidateRow>)new[] { CandidateRow(best) }
                : new[] { CandidateRow(best), CandidateRow(next) };
            return new LookupMatch("ambiguous", rule,
                "Two rows were about equally close, so nothing was filled in.",
                null, null, null, best.Score, runnerUp, candidates, null, examples);
        }

        var returned = LookupMatcher.Returned(_returns, _returnedRows[best.Group]);
        return new LookupMatch("matched", rule, "matched approximately",
            returned[0].Value, _rawValues[best.Slot], _rowNumbers[best.Slot], best.Score, runnerUp, null, returned, null);
    }

    /// <summary>
    /// On equal scores the lower row number wins, which makes the result independent of stream
    /// order.
    /// </summary>
    private static bool Beats(in Ranked candidate, in Ranked holder)
        => candidate.Score > holder.Score || (candidate.Score == holder.Score && candidate.Row < holder.Row);

    private LookupCandidateRow CandidateRow(in Ranked ranked)
        => new(ranked.Row, _rawValues[ranked.Slot], LookupMatcher.Returned(_returns, _returnedRows[ranked.Group]));

    private readonly record struct Ranked(int Group, double Score, int Row, int Slot)
    {
        /// <summary>
        /// Score -1 loses to any real score, Row int.MaxValue loses every tie, and Group -1 never
        /// equals a real group.
        /// </summary>
        public static Ranked None => new(-1, -1, int.MaxValue, -1);
    }
}
