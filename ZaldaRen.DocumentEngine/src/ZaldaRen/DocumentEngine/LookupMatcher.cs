using System.Buffers;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The match ladder of REQ-LOOKUP-APPLY-MATCH-LADDER, run against one reading.
/// </summary>
/// <remarks>
/// <para>
/// The rungs fire in order, and the first one to return an answer — any answer, including an
/// ambiguous one — ends the climb. A weaker rung never outranks a stronger one and overrules
/// it: a reading that matches one row exactly is never reported as ambiguous because another
/// row bears a similar name.
/// </para>
/// <para>
/// Fuzzy scoring is the one part of this climb that reads every row value rather than looking
/// a reading up, so it is the cost REQ-LOOKUP-DECLARE-ENABLE-FLAG deliberately asks a table
/// author to opt into.
/// </para>
/// </remarks>
internal static class LookupMatcher
{
    /// <summary>The Value Kind a structured code is read as.</summary>
    public const string ValueKindCode = "code";

    /// <summary>The Value Kind a person's name is read as.</summary>
    public const string ValueKindName = "name";

    /// <summary>No rung answered.</summary>
    public const string RungNone = "none";

    /// <summary>The reading matched a row's Find value exactly.</summary>
    public const string RungExact = "exact";

    /// <summary>The reading matched once the confusable characters were allowed to match alike.</summary>
    public const string RungCharacterConfusion = "character-confusion";

    /// <summary>The closest row's score on the Jaro-Winkler scale is at or above the threshold.</summary>
    public const string RungFuzzy = "fuzzy";

    /// <summary>A row's values were applied.</summary>
    public const string OutcomeMatched = "matched";

    /// <summary>More than one row matched equally well, so nothing is applied.</summary>
    public const string OutcomeAmbiguous = "ambiguous";

    /// <summary>No row matched well enough.</summary>
    public const string OutcomeUnmatched = "unmatched";

    /// <summary>REQ-LOOKUP-APPLY-MATCH-LADDER gives an exact match a score of 1.0.</summary>
    public const double ScoreExact = 1.0;

    /// <summary>REQ-LOOKUP-APPLY-MATCH-LADDER scales a character-confusion match at 0.8.</summary>
    public const double ScoreCharacterConfusion = 0.8;

    /// <summary>The attempts given to reading a column whose rows are being replaced.</summary>
    /// <remarks>
    /// Four is the same figure <see cref="LookupBag"/> gives the OCR route, and for the same
    /// reason: a re-read is expected at most once a document, so this bounds a millisecond
    /// indexed scan as tightly as it bounds an OCR pass.
    /// </remarks>
    private const int GenerationAttempts = 4;

    /// <summary>
    /// How many candidate rows a "Needs Review" result carries for transparency
    /// (REQ-LOOKUP-EXPLAIN-AMBIGUOUS).
    /// </summary>
    /// <remarks>
    /// Exposed at this granularity so the flag-level tests still pin it; the first-class
    /// <see cref="MatchCandidatesDefaults.MaxCandidatesHeld"/> mirrors this value for the
    /// unified candidate model (REQ-LOOKUP-MATCH-CANDIDATES-PERSIST, wood:
    /// decision/lookup-match-candidates-persist).
    /// </remarks>
    internal const int MostCandidateRows = 8;

    /// <summary>Matches one reading against a column, index-agnostic.</summary>
    /// <param name="index">The column's index; <see cref="ReadTableSnapshot"/> for an unchanged document.</param>
    /// <param name="readValue">The reading as OCR produced it, or whatever the reference step read.</param>
    /// <param name="ladder">Which rungs REQ-LOOKUP-DECLARE-SETTINGS-TABLE switched on.</param>
    /// <remarks>
    /// The indexed rungs and the fuzzy rung answer from two places, and that is the whole
    /// point. A column with no enabled fuzzy rung never reads a single row value, so the
    /// common case stays a handful of keyed probes rather than a per-reading pass over every
    /// row; a column that does enable it pays a pass on only the readings no indexed rung
    /// could place. That cost is paid once for the column, however its readings arrive, and
    /// only by a document whose deterministic rungs failed — REQ-LOOKUP-APPLY-MATCH-LADDER's
    /// statement that the expensive rung is reached last and only where something asked it to
    /// run.
    /// </remarks>
    /// <returns>The match, which is never <c>null</c>.</returns>
    public static LookupMatch Match(ILookupColumnIndex index, string readValue, MatchLadderSettings ladder)
    {
        LookupLadderStep deterministic = ClimbIndexedRungs(index, readValue, ladder);
        // Only a step with no answer reaches the fuzzy scan, and the climb leaves it without one
        // only when the column's confined ladder enables the fuzzy rung and the reading left a
        // non-empty exact key.
        return deterministic.Answer ?? index.FuzzyScan().Match(deterministic.ExactKey, deterministic.Settings);
    }

    /// <summary>
    /// Runs the indexed half of the climb — exact, then character confusion — and stops
    /// (REQ-LOOKUP-APPLY-MATCH-LADDER).
    /// </summary>
    /// <remarks>
    /// <para>
    /// It stops at the first rung that answers, ambiguous included. Whether the rung runs at
    /// all is the settings table's doing: an exact match runs when the ladder enables it, and a
    /// character-confusion match never runs unless REQ-LOOKUP-DECLARE-CHAR-CONFUSION-FLAG
    /// enabled it.
    /// </para>
    /// <para>
    /// The settings are confined to what the column's Value Kind can use first, so a code
    /// column's threshold cannot be reported as in force when no scoring ran under it.
    /// </para>
    /// <para>
    /// The climb reads <see cref="ILookupColumnIndex.Generation"/> before and after each
    /// attempt. A document that finds the generation unchanged matched against one table
    /// throughout — REQ-LOOKUP-TABLE-CONCURRENCY's "old or the new table, never a mixture".
    /// One whose table was replaced mid-climb tries again; after four attempts it is reported
    /// as unmatched rather than retried further.
    /// </para>
    /// </remarks>
    public static LookupLadderStep ClimbIndexedRungs(ILookupColumnIndex index, string readValue, MatchLadderSettings ladder)
    {
        // Confined once, outside the retry loop, so the step that reports a replaced table carries
        // the same settings as one that finished normally.
        var settings = ConfineToLadder(ladder, LookupKeys.NormalizeValueKind(index.ValueKind));
        for (var attempt = 1; ; attempt++)
        {
            // The generation is read before the climb and compared after it; an unchanged value
            // means every probe in this attempt read the same table.
            var before = index.Generation;
            var step = ClimbOnce(index, readValue, ladder);

            if (index.Generation == before)
            {
                return step;
            }

            // The attempt count is checked only after a changed generation, so a stable table
            // always returns on the first pass, and the fourth replacement in a row gives up.
            if (attempt >= GenerationAttempts)
            {
                var answer = new LookupMatch(
                    OutcomeUnmatched,
                    RungNone,
                    "The table this lookup reads was replaced while this document was being matched.");

                // An empty exact key marks this as an answer with nothing to score, and the
                // non-null answer keeps the fuzzy scan from running after a replacement.
                return new LookupLadderStep(answer, string.Empty, settings);
            }
        }
    }

    private static LookupLadderStep ClimbOnce(ILookupColumnIndex index, string readValue, MatchLadderSettings ladder)
    {
        var valueKind = LookupKeys.NormalizeValueKind(index.ValueKind);
        // The confined settings, not the raw ladder, decide which rungs run, so a code column
        // never reaches the fuzzy rung and a name column never runs character confusion.
        var settings = ConfineToLadder(ladder, valueKind);

        // Null, empty and whitespace-only readings stop here, before any key is built, so no index
        // is ever probed with them.
        if (string.IsNullOrWhiteSpace(readValue))
        {
            return new LookupLadderStep(
                new LookupMatch(OutcomeUnmatched, RungNone, "There was no value to look up."),
                string.Empty,
                settings);
        }

        var exactKey = LookupKeys.ExactKey(readValue, valueKind, ladder);

        // A reading can be non-blank yet normalise to nothing; it is answered as unmatched here,
        // which is why a step without an answer always has a non-empty exact key.
        if (exactKey.Length == 0)
        {
            return new LookupLadderStep(
                new LookupMatch(OutcomeUnmatched, RungNone, "The value held nothing that could be matched."),
                string.Empty,
                settings);
        }

        // The strict key is used only to settle ties among several answer groups and never as a
        // probe key.
        var literalKey = LookupKeys.StrictKey(readValue, valueKind);

        if (settings.Exact)
        {
            // A null result means no row was hit, so the climb falls through to the next rung; an
            // ambiguous result is not null and ends the climb.
            var exact = Resolve(index, index.MatchExact(exactKey), RungExact, "matched exactly", ScoreExact, literalKey, valueKind);

            if (exact is not null)
            {
                return new LookupLadderStep(exact, exactKey, settings);
            }
        }

        if (settings.CharacterConfusion)
        {
            // The confusion key is built only when this rung runs, so a code column never builds
            // it.
            var confusionKey = LookupKeys.ConfusionKey(readValue, valueKind);
            var hits = index.MatchConfusion(confusionKey);
            var confusion = Resolve(
                index,
                hits,
                RungCharacterConfusion,
                "matched after allowing for characters OCR confuses",
                ScoreCharacterConfusion,
                literalKey,
                valueKind);

            if (confusion is not null)
            {
                return new LookupLadderStep(confusion, exactKey, settings);
            }
        }

        // Returning a step with no answer hands the reading on to the fuzzy rung; this is the only
        // path that leaves the answer null.
        if (settings.Fuzzy)
        {
            return new LookupLadderStep(null, exactKey, settings);
        }

        return new LookupLadderStep(
            new LookupMatch(OutcomeUnmatched, RungNone, "No row in the table matched this value."),
            exactKey,
            settings);
    }

    /// <summary>
    /// Limits <paramref name="ladder"/> to the rungs the column's <paramref name="valueKind"/> can use
    /// (REQ-LOOKUP-APPLY-MATCH-LADDER).
    /// </summary>
    /// <remarks>
    /// A code column never runs the fuzzy rung, so a stored threshold it cannot use is not part of
    /// its configuration — the diagnostics summary, which records several ladders per report, then
    /// cannot show a fuzzy threshold no scoring ran under.
    /// </remarks>
    /// <param name="ladder">The configured ladder.</param>
    /// <param name="valueKind">The column's Value Kind.</param>
    /// <returns>The ladder restricted to what <paramref name="valueKind"/> can use.</returns>
    public static MatchLadderSettings ConfineToLadder(MatchLadderSettings ladder, string valueKind)
    {
        // Every non-code kind, names included, loses the character-confusion rung, and a code
        // column loses only the fuzzy rung.
        return LookupKeys.NormalizeValueKind(valueKind) == ValueKindCode
            ? ladder with { Fuzzy = false }
            : ladder with { CharacterConfusion = false };
    }

    /// <summary>
    /// Turns an index's hits into a result: the single hit's row, or the one set of rows they equal.
    /// </summary>
    /// <remarks>
    /// The one route into a <see cref="LookupMatch"/> from an indexed rung, shared with
    /// <c>ScanTableSnapshot</c> by REQ-LOOKUP-TABLE-CACHE-COMPATIBLE — a differential test pins
    /// that the two agree, so this exists to be agreed with rather than copied.
    /// </remarks>
    /// <returns>The match, or <c>null</c> when no row was hit.</returns>
    private static LookupMatch Resolve(
        ILookupColumnIndex index,
        IReadOnlyList<LookupCandidate> hits,
        string rung,
        string explanation,
        double score,
        string literalKey,
        string valueKind)
    {
        if (hits.Count == 0)
        {
            return null;
        }

        // Hits whose row projects to no value at all are set aside, so a blank row cannot make a
        // real answer look ambiguous.
        var distinct = hits
            .Select(hit => (Hit: hit, Returned: Project(index, hit.RowNumber)))
            .Where(pair => pair.Returned.Any(value => value is not null))
            .ToList();

        // When no hit row holds any return value, the earliest hit is still recorded: the rung and
        // score are the answer, and the blank values travel with it (REQ-LOOKUP-MATCH-NO-RETURNS).
        if (distinct.Count == 0)
        {
            // With only blank rows hit, the lowest row number is chosen so the answer does not
            // depend on the order of the hits.
            var hit = hits.OrderBy(hit => hit.RowNumber).First();
            return new LookupMatch(
                OutcomeMatched,
                rung,
                explanation,
                null,
                hit.RawValue,
                hit.RowNumber,
                score,
                0,
                null,
                Returned(index, Project(index, hit.RowNumber)));
        }

        // Rows with the same projected returns merge into one answer, so two rows repeating the
        // same values are not a tie. Ordering groups by their earliest row keeps the tie list in
        // document order. The comparison ignores case, so values that differ only in letter case
        // also count as one answer.
        var groups = distinct
            .GroupBy(pair => ProjectionKey(pair.Returned), StringComparer.OrdinalIgnoreCase)
            .OrderBy(group => group.Min(pair => pair.Hit.RowNumber))
            .ToList();

        if (groups.Count > 1)
        {
            // REQ-LOOKUP-APPLY-MATCH-LADDER: a unique strict key settles a tie before the loose key
            // is compared against other rows — a reading whose Find key equals a stored one exactly
            // is its own row, and another row's look-alike is not even a candidate. A strict key
            // several rows share is the staff having put the same name down in two places, so it
            // does nothing to break the tie: those are exactly the rows to review.
            if (literalKey.Length > 0)
            {
                var distinctRowsSeparately = groups
                    .Where(group => group.Any(pair => LookupKeys.StrictKey(pair.Hit.RawValue, valueKind).Equals(literalKey, StringComparison.Ordinal)))
                    .ToList();

                // The tie is narrowed only when exactly one group holds the strict key; if none or
                // several do, every group stays tied.
                if (distinctRowsSeparately.Count == 1)
                {
                    groups = distinctRowsSeparately;
                }
            }

            if (groups.Count > 1)
            {
                // REQ-LOOKUP-EXPLAIN-AMBIGUOUS: the answer is still "Needs Review" (nothing is
                // applied), but the rows that tied travel with it so the transparency surface can
                // show what they were, in document order.
                var tied = groups.Select(Describe).Take(MostCandidateRows).ToList();
                // Each tied group is shown by its earliest row, and at most MostCandidateRows
                // groups are carried, while the message still counts every group.
                var candidates = groups
                    .Select(group => group.OrderBy(pair => pair.Hit.RowNumber).First())
                    .Take(MostCandidateRows)
                    .Select(pair => new LookupCandidateRow(pair.Hit.RowNumber, pair.Hit.RawValue, Returned(index, pair.Returned)))
                    .ToList();

                return new LookupMatch(
                    OutcomeAmbiguous,
                    rung,
                    $"{groups.Count} different rows matched this value, so nothing was filled in.",
                    null,
                    null,
                    null,
                    0,
                    0,
                    tied,
                    null,
                    candidates);
            }
        }

        // With one group left, its earliest row supplies the row number and raw value, and the
        // first Return's value becomes the primary value.
        var target = groups[0].OrderBy(pair => pair.Hit.RowNumber).First();
        var returned = Returned(index, target.Returned);

        return new LookupMatch(
            OutcomeMatched,
            rung,
            explanation,
            returned[0].Value,
            target.Hit.RawValue,
            target.Hit.RowNumber,
            score,
            0,
            null,
            returned);
    }

    /// <summary>
    /// One row's return values, one slot per declared Return, in declared order — <c>null</c> where
    /// the row's value for that Return is missing (REQ-LOOKUP-MULTI-COLUMN-RETURN).
    /// </summary>
    /// <remarks>
    /// The index already holds the row as the author filled it, ragged sheet row and all, so this is a
    /// rectangle over whatever the longest retained row was. A blank cell is no answer: applying it
    /// would be the author telling a document there is a value here while putting no value in, so a
    /// Return whose column the matched row does not reach records nothing at that position.
    /// </remarks>
    internal static IReadOnlyList<string> Project(ILookupColumnIndex index, int rowNumber)
    {
        var values = index.ReturnValues(rowNumber);
        var projected = new string[index.Returns.Count];

        for (var position = 0; position < projected.Length; position++)
        {
            // A row shorter than the declared Returns leaves the missing positions null, and
            // whitespace-only cells become null too, so "  " and a missing cell project alike.
            var value = position < values.Count ? values[position]?.Trim() : null;
            projected[position] = string.IsNullOrEmpty(value) ? null : value;
        }

        return projected;
    }

    /// <summary>
    /// Rows projecting to the same returns, blank positions included, are one answer
    /// (REQ-LOOKUP-MULTI-COLUMN-RETURN, REQ-LOOKUP-APPLY-MATCH-LADDER).
    /// </summary>
    internal static string ProjectionKey(IReadOnlyList<string> row)
    {
        // A null is written as U+0000 and values are joined with U+001F, so a null slot and an
        // empty string cannot share a key, and split values such as "a,b" vs "a","b" cannot
        // collide unless a value contains those characters.
        return string.Join((char)0x1F, row.Select(value => value ?? "\u0000"));
    }

    /// <summary>
    /// Pairs every declared Return with the value the matched row holds for it, in declared order.
    /// </summary>
    /// <remarks>
    /// The one place the Return list, meaning the row, and the projection meet, so an answer can
    /// never pair a Return with another Return's value no matter how the settings were enumerated.
    /// </remarks>
    internal static IReadOnlyList<LookupReturnValue> Returned(IReadOnlyList<LookupReturn> returns, IReadOnlyList<string> row)
    {
        // Values are picked by position, so the row must hold at least as many values as there are
        // Returns; Project always gives exactly Returns.Count.
        return returns
            .Select((entry, position) => new LookupReturnValue(entry.Column, entry.FieldName, row[position]))
            .ToList();
    }

    /// <summary>Pairs the index's declared Returns with a row's projected values.</summary>
    private static IReadOnlyList<LookupReturnValue> Returned(ILookupColumnIndex index, IReadOnlyList<string> row)
    {
        return Returned(index.Returns, row);
    }

    /// <summary>
    /// One row's values in column order, empties omitted — enough to tell two tied rows apart for
    /// no-silent-choice (REQ-LOOKUP-APPLY-MATCH-LADDER).
    /// </summary>
    internal static string Describe(IReadOnlyList<string> row)
    {
        return string.Join(" · ", row.Where(value => value is not null));
    }

    private static string Describe(IGrouping<string, (LookupCandidate Hit, IReadOnlyList<string> Returned)> group)
    {
        // Every row in a group projects to the same returns, so the first one describes the whole
        // group.
        return Describe(group.First().Returned);
    }

    /// <summary>
    /// The Jaro-Winkler similarity of two strings, 0.0 to 1.0, compared case-sensitively
    /// (REQ-LOOKUP-APPLY-MATCH-LADDER: "no case fold").
    /// The Jaro similarity, then the Winkler prefix bonus over up to the first four shared
    /// characters. Deterministic, so two enterprises replaying one table produce identical scores.
    /// </summary>
    /// <param name="left">One value, already in its verbatim key form.</param>
    /// <param name="right">The other.</param>
    public static double JaroWinkler(string left, string right)
    {
        return JaroWinkler(
            left,
            right,
            new bool[left.Length],
            new bool[right.Length]);
    }

    /// <summary>
    /// <see cref="JaroWinkler(string, string)"/>, over flag buffers the caller owns
    /// (REQ-LOOKUP-BOUND-FUZZY-COST, wood: decision/lookup-fuzzy-cache).
    /// </summary>
    /// <param name="left">One value, already in its verbatim key form.</param>
    /// <param name="right">The other.</param>
    /// <param name="leftMatched">Which characters of <paramref name="left"/> the pairing used.</param>
    /// <param name="rightMatched">Which characters of <paramref name="right"/> were spoken for.</param>
    /// <remarks>
    /// At least <c>max(left.Length, right.Length)</c> long, so a score run over
    /// <see cref="ArrayPool{T}.Shared"/> buffers is allocation-free and stays
    /// bit-for-bit the same as the allocating form: only the set flags are read,
    /// and the flags are always zeroed before the pairing reads any of them.
    /// </remarks>
    internal static double JaroWinkler(string left, string right, Span<bool> leftMatched, Span<bool> rightMatched)
    {
        // Two empty strings score 1.0; one empty against a non-empty string scores 0.0.
        if (left.Length == 0 || right.Length == 0)
        {
            return left.Length == right.Length ? 1.0 : 0.0;
        }

        if (string.Equals(left, right, StringComparison.Ordinal))
        {
            return 1.0;
        }

        // The Jaro match window: characters more than half the longer string apart are not
        // counted as the same character.
        var window = Math.Max(left.Length, right.Length) / 2 - 1;

        // Strings of length one give a window of -1, which is raised to 0 so only the same
        // position can pair.
        if (window < 0)
        {
            window = 0;
        }

        // Reused buffers are cleared rather than reallocated: a score runs per novel
        // reading (REQ-LOOKUP-BOUND-FUZZY-COST), each previous score's flags must not
        // survive into the next, and every read below is already bounded by the
        // respective length — so shrinking to the live prefix is only a clean start.
        leftMatched = leftMatched[..left.Length];
        rightMatched = rightMatched[..right.Length];
        leftMatched.Clear();
        rightMatched.Clear();

        var matches = 0;

        for (var i = 0; i < left.Length; i++)
        {
            var first = Math.Max(0, i - window);
            var last = Math.Min(i + window + 1, right.Length);

            // The first unused character of the right string within the window is paired, scanning
            // left to right; the break keeps each left character to at most one pairing.
            for (var j = first; j < last; j++)
            {
                if (!rightMatched[j] && left[i] == right[j])
                {
                    leftMatched[i] = true;
                    rightMatched[j] = true;
                    matches++;
                    break;
                }
            }
        }

        if (matches == 0)
        {
            return 0.0;
        }

        // Half the matched characters that are out of order.
        var transpositions = 0;
        var rightIndex = 0;

        for (var i = 0; i < left.Length; i++)
        {
            if (!leftMatched[i])
            {
                continue;
            }

            // The matched flags on each side count the same number of characters, so this scan
            // never runs past the right string.
            while (!rightMatched[rightIndex])
            {
                rightIndex++;
            }

            if (left[i] != right[rightIndex])
            {
                transpositions++;
            }

            rightIndex++;
        }

        // For example "MARTHA" and "MARHTA": 6 matches and 2 out-of-order pairs give 1
        // transposition, so the Jaro score is (1 + 1 + 5/6) / 3 ≈ 0.944.
        var jaro = ((double)matches / left.Length
            + (double)matches / right.Length
            + (matches - transpositions / 2.0) / matches) / 3.0;

        // The prefix bonus: up to four leading characters in common.
        var prefix = 0;
        var limit = Math.Min(4, Math.Min(left.Length, right.Length));

        while (prefix < limit && left[prefix] == right[prefix])
        {
            prefix++;
        }

        // With the 0.1 scale and at most four characters, the bonus never raises the score above
        // 1.0. The example above shares the prefix "MAR", so it scores 0.944 + 3 × 0.1 × 0.056 ≈
        // 0.961.
        return jaro + prefix * 0.1 * (1.0 - jaro);
    }
}
