using System.Text;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Measures whether a lookup rule's matching settings recover the values OCR reads
/// back wrongly, and -- just as importantly -- whether they are admitting wrong rows.
/// <para>
/// Whether a row answered a reading is decided by <see cref="LookupMatcher"/>, the same
/// matcher the runtime uses.
/// </para>
/// <para>
/// Which rungs may run when a result is measured is decided by
/// <see cref="LookupMatcher.ConfineToLadder"/> for the value kind, whatever the caller
/// enabled.
/// </para>
/// <para>
/// A reading counts as altered only when the simulation really changed it -- some values
/// contain no glyph OCR confuses -- and a match counts as wrong when it returned
/// something other than the source row's own values.
/// </para>
/// </summary>
internal static class LookupSelfValidation
{
    /// <summary>
    /// The seed a report is stamped with when the caller did not choose one, so a bare
    /// report is still worth diffing against the next run.
    /// </summary>
    public const int DefaultSeed = 20260727;

    /// <summary>
    /// How many values a measurement samples when the caller does not choose. Large
    /// enough that a one-in-a-hundred failure mode shows up; small enough that a lookup
    /// table with a hundred thousand rows does not stall the run.
    /// </summary>
    public const int DefaultSampleSize = 250;

    /// <summary>
    /// Each sampled value is read this many times, each with its own random misreadings.
    /// </summary>
    public const int ReadingsPerValue = 3;

    /// <summary>
    /// Chance that each confusable position is misread in one simulated reading.
    /// </summary>
    public const double GlyphConfusionRate = 0.15;

    /// <summary>
    /// Above this many usable rows, a default-size run samples at most 50 values.
    /// </summary>
    private const int LargeTableRowCount = 20_000;

    /// <summary>
    /// Letters and digits outside every confusion class, used to build absent codes that no
    /// confusion can turn back into a held one.
    /// </summary>
    private static readonly char[] UnconfusableDigits = ['3', '4', '7', '9'];
    private static readonly char[] UnconfusableLetters = ['K', 'Q', 'W', 'X'];

    public static LookupValidationReport Validate(
        ILookupColumnIndex index,
        string dataTableId,
        string findColumn,
        IReadOnlyList<string> returnColumns,
        MatchLadderSettings ladder,
        int? requestedSampleSize = null,
        int? requestedSeed = null)
    {
        var (report, running) = Measure(index, dataTableId, findColumn, returnColumns, ladder, requestedSampleSize, requestedSeed);
        // Sentences are built from the finished report plus the running flags, which the report
        // record does not itself carry.
        return report with { Sentences = Describe(report, running) };
    }

    /// <summary>
    /// The rungs of matching, upstream to downstream, each with the settings it is
    /// measured with and whether the rule's settings put the rung up at all.
    /// <para>
    /// Exact read-back is measured with character confusion and fuzzy off. For a code the
    /// second rung is character confusion; for any other kind it is fuzzy. Each later rung
    /// keeps exact matching on, so its recovery includes what the rungs above it found.
    /// </para>
    /// </summary>
    public static IReadOnlyList<(string Rung, MatchLadderSettings Ladder, bool Running)> CumulativeLadders(string valueKind, MatchLadderSettings ladder)
    {
        var kind = LookupKeys.NormalizeValueKind(valueKind);
        // Confining to the kind's ladder first means rung settings never enable a step the runtime
        // would refuse for this kind.
        var configured = LookupMatcher.ConfineToLadder(ladder, kind);
        List<(string Rung, MatchLadderSettings Ladder, bool Running)> rungs =
        [("exact", configured with { Exact = true, CharacterConfusion = false, Fuzzy = false }, true)];

        if (kind == "code")
        {
            // The running flag reflects the rule's own settings, while the rung itself is always
            // measured, so the report can say what an unused rung would add.
            rungs.Add(("character-confusion", configured with
            {
                Exact = true,
                CharacterConfusion = true,
                Fuzzy = false,
            }, configured.CharacterConfusion));
        }
        else
        {
            rungs.Add(("fuzzy", configured with
            {
                Exact = true,
                CharacterConfusion = false,
                Fuzzy = true,
            }, configured.Fuzzy));
        }

        return rungs;
    }

    /// <summary>Whether <paramref name="rung"/> is a rung the rule actually takes.</summary>
    public static bool IsRunning(string rung, MatchLadderSettings ladder)
        => rung switch
        {
            "exact" => true,
            "character-confusion" => ladder.CharacterConfusion,
            _ => ladder.Fuzzy,
        };

    private static (LookupValidationReport Report, IReadOnlyList<bool> RungRunning) Measure(
        ILookupColumnIndex index,
        string dataTableId,
        string findColumn,
        IReadOnlyList<string> returnColumns,
        MatchLadderSettings ladder,
        int? requestedSampleSize,
        int? requestedSeed)
    {
        var valueKind = LookupKeys.NormalizeValueKind(index.ValueKind);
        var seed = requestedSeed ?? DefaultSeed;

        var notes = new List<string>();
        var population = index.Stream()
            .Where(candidate => candidate.NormalizedValue.Length > 0)
            .Where(candidate => Answer(index, candidate.RowNumber) is not null)
            .ToList();
        if (population.Count == 0)
        {
            // An empty report with no rungs; Describe then returns just this note.
            return (new LookupValidationReport(
                dataTableId,
                findColumn,
                returnColumns,
                valueKind,
                SampledValueCount: 0,
                SimulatedReadingCount: 0,
                AlteredReadingCount: 0,
                Seed: seed,
                Rungs: [],
                Notes: ["No row in this table has both a value to find and anything to return."]), []);
        }

        // Clamps to at least 1 and at most the usable rows, so a zero or negative request still
        // samples one value.
        var sampleSize = Math.Clamp(requestedSampleSize ?? DefaultSampleSize, 1, population.Count);
        // The cap of 50 applies only when the caller did not choose a size; an explicit request is
        // honoured up to the population count.
        if (population.Count > LargeTableRowCount
            && requestedSampleSize is null)
        {
            sampleSize = Math.Min(sampleSize, 50);
            notes.Add($"This table has {population.Count:N0} usable rows, so {sampleSize} values were sampled to keep the check quick.");
        }

        var stride = (double)population.Count / sampleSize;
        var sample = Enumerable.Range(0, sampleSize)
            .Select(position => population[Math.Min(population.Count - 1, (int)(position * stride))])
            .DistinctBy(candidate => candidate.RowNumber)
            .ToList();

        var random = new Random(seed);
        var readings = new List<(string Reading, string? ExpectedReturn)>(sample.Count * ReadingsPerValue);
        var altered = 0;
        var unconfusable = 0;
        foreach (var candidate in sample)
        {
            var expected = Answer(index, candidate.RowNumber);
            // Counted only for the note; such values still add ReadingsPerValue readings that
            // always come back intact.
            if (!CanBeConfused(candidate.RawValue))
            {
                unconfusable++;
            }

            for (var reading = 0; reading < ReadingsPerValue; reading++)
            {
                var simulated = SimulateReading(candidate.RawValue, random);
                // Ordinal comparison means only a real change counts as altered; a confusion that
                // swaps in the same glyph would not count.
                if (!string.Equals(simulated, candidate.RawValue, StringComparison.Ordinal))
                {
                    altered++;
                }

                readings.Add((simulated, expected));
            }
        }

        var totalReadings = readings.Count;
        notes.Add($"Each glyph OCR confuses was misread {GlyphConfusionRate:P0} of the time; {altered:N0} of {totalReadings:N0} readings came back altered.");
        if (unconfusable > 0)
        {
            notes.Add($"{unconfusable} of {sample.Count} sampled values contain no character OCR confuses, so they always read back intact.");
        }

        // Called after all OCR readings, so the random sequence, and with it the report for a
        // given seed, depends on this order.
        var trapReadings = AbsentReadings(index, sample, valueKind, ladder, random);
        foreach (var trapReading in trapReadings)
        {
            readings.Add((trapReading, null));
        }

        if (trapReadings.Count > 0)
        {
            notes.Add(
                $"{trapReadings.Count:N0} readings of codes this table does not hold were put up the ladder as well: one glyph taken away, " +
                "or one replaced by a glyph no confusion class contains. Any row a rung answers those with is a document filed against a row that is not its own, so each of them counts as a wrong match.");
        }

        var rungSettings = CumulativeLadders(valueKind, ladder);
        var rungs = new List<LookupValidationRungReport>();
        foreach (var (rung, settings, _) in rungSettings)
        {
            var recovered = 0;
            var wrong = 0;
            foreach (var (simulated, expectedReturn) in readings)
            {
                var outcome = LookupMatcher.Match(index, simulated, settings);
                if (outcome.Outcome != "matched")
                {
                    continue;
                }

                // A match with no expected return, meaning a trap reading, always counts as wrong;
                // so does one whose joined returns differ from the source row's, compared
                // case-insensitively.
                if (expectedReturn is not null
                    && outcome.Returns is { } returned
                    && string.Equals(Key(returned), expectedReturn, StringComparison.OrdinalIgnoreCase))
                {
                    recovered++;
                }
                else
                {
                    wrong++;
                }
            }

            rungs.Add(new LookupValidationRungReport(
                rung,
                Recovered: recovered,
                WrongMatch: wrong,
                Refused: readings.Count - recovered - wrong,
                RecoveryRate: Math.Round((double)recovered / totalReadings, 4),
                WrongMatchRate: Math.Round((double)wrong / readings.Count, 4)));
        }

        return (new LookupValidationReport(
            dataTableId,
            findColumn,
            returnColumns,
            valueKind,
            SampledValueCount: sample.Count,
            SimulatedReadingCount: readings.Count,
            AlteredReadingCount: altered,
            Seed: seed,
            Rungs: rungs,
            Notes: notes), rungSettings.Select(entry => entry.Running).ToList());
    }

    /// <summary>The return columns' values joined the way the index joins its projection.</summary>
    private static string? Answer(ILookupColumnIndex index, int rowNumber)
    {
        var projection = LookupMatcher.Project(index, rowNumber);
        return projection.All(value => value is null) ? null : LookupMatcher.ProjectionKey(projection);
    }

    private static string? Key(IReadOnlyList<LookupReturnValue> returned)
        => LookupMatcher.ProjectionKey([.. returned.Select(entry => entry.Value)]);

    /// <remarks>
    /// Only codes get absent readings; any other kind gets none. For each sampled code
    /// one glyph is taken away and one is replaced by a glyph no confusion class
    /// contains, and a reading is kept only when its exact key is new and lands on no
    /// row the table holds.
    /// </remarks>
    private static List<string> AbsentReadings(
        ILookupColumnIndex index,
        IReadOnlyList<LookupCandidate> sample,
        string valueKind,
        MatchLadderSettings ladder,
        Random random)
    {
        var readings = new List<string>();
        if (valueKind != "code")
        {
            return readings;
        }

        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var candidate in sample)
        {
            foreach (var neighbour in Neighbours(candidate.RawValue, random))
            {
                var key = LookupKeys.ExactKey(neighbour, valueKind, ladder);
                // A reading is dropped when its key is empty, repeats one already queued, or
                // exactly hits a held row; only codes truly absent from the table can count as
                // traps.
                if (key.Length == 0 || !seen.Add(key) || index.MatchExact(key).Count > 0)
                {
                    continue;
                }

                readings.Add(neighbour);
            }
        }

        return readings;
    }

    private static IEnumerable<string> Neighbours(string value, Random random)
    {
        List<int> positions = [];
        for (var position = 0; position < value.Length; position++)
        {
            if (char.IsLetterOrDigit(value[position]))
            {
                positions.Add(position);
            }
        }

        // A value with no letters or digits yields no neighbours.
        if (positions.Count == 0)
        {
            yield break;
        }

        var removed = positions[random.Next(positions.Count)];
        // The deletion comes first and the substitution second, each drawing one random number in
        // that fixed order.
        yield return value.Remove(removed, 1);

        var substituted = positions[random.Next(positions.Count)];
        var original = value[substituted];

        var pool = char.IsDigit(original) ? UnconfusableDigits : UnconfusableLetters;
        var upper = char.ToUpperInvariant(original);
        // The replacement is the first pool glyph unless that equals the original, then the
        // second, so it always differs from the original and belongs to no confusion class.
        var replacement = pool[0] == upper ? pool[1] : pool[0];
        if (char.IsLower(original))
        {
            replacement = char.ToLowerInvariant(replacement);
        }

        yield return value[..substituted] + replacement + value[(substituted + 1)..];
    }

    /// <summary>
    /// True when at least one simulated reading of <paramref name="value"/> could come
    /// back altered, i.e. the value contains a glyph OCR confuses.
    /// </summary>
    public static bool CanBeConfused(string value)
        => PossibleConfusions(value).Count > 0;

    /// <summary>
    /// One simulated OCR reading of <paramref name="value"/>: working from the end, each
    /// position with possible confusions is misread with <see cref="GlyphConfusionRate"/>,
    /// unless its confusion would overlap a change already made.
    /// </summary>
    public static string SimulateReading(string value, Random random)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }

        var reading = value;
        var lastChanged = int.MaxValue;
        foreach (var group in PossibleConfusions(value)
                     .GroupBy(option => option.Position)
                     .OrderByDescending(group => group.Key))
        {
            var options = group.ToList();
            // Skips a position whose longest confusion would reach past the start of the last
            // change. For "RNM", changing M at 2 rules out RN at 1..2, while the single-glyph
            // change at 1 still fits.
            if (group.Key + options.Max(option => option.Consumed) > lastChanged)
            {
                continue;
            }

            if (random.NextDouble() >= GlyphConfusionRate)
            {
                continue;
            }

            var chosen = options[random.Next(options.Count)];
            // Positions are visited from the end, so a replacement of a different length (M for
            // RN, or RN for M) shifts only text after the earlier positions still to be visited,
            // and their indices stay valid.
            reading = reading[..chosen.Position] + chosen.Replacement + reading[(chosen.Position + chosen.Consumed)..];
            lastChanged = chosen.Position;
        }

        return reading;
    }

    private static List<(int Position, int Consumed, string Replacement)> PossibleConfusions(string value)
    {
        bool Matches(string candidate, int index, string form)
            => index + form.Length <= candidate.Length
               && candidate.AsSpan(index, form.Length).Equals(form, StringComparison.OrdinalIgnoreCase);

        string Cased(string form, char first)
            => char.IsLower(first) ? form.ToLowerInvariant() : form.ToUpperInvariant();

        var options = new List<(int Position, int Consumed, string Replacement)>();
        for (var position = 0; position < value.Length; position++)
        {
            var first = value[position];

            const string rn = "RN";
            const string m = "M";
            // M and RN are offered as confusions in both directions, with the replacement cased
            // after the first glyph read.
            if (Matches(value, position, m))
            {
                options.Add((position, m.Length, Cased(rn, first)));
            }

            if (Matches(value, position, rn))
            {
                options.Add((position, rn.Length, Cased(m, first)));
            }

            var upper = char.ToUpperInvariant(first);
            foreach (var glyphClass in LookupKeys.ConfusionClasses)
            {
                // Class members are compared upper-cased, so a glyph matches its class regardless
                // of case, and the replacement takes the original's case.
                var classMembers = glyphClass.Select(char.ToUpperInvariant).Distinct().ToArray();
                if (!classMembers.Contains(upper))
                {
                    continue;
                }

                foreach (var member in classMembers.Where(member => member != upper))
                {
                    options.Add((position, 1, (char.IsLower(first) ? char.ToLowerInvariant(member) : member).ToString()));
                }
            }
        }

        return options;
    }

    /// <summary>
    /// Plain-language sentences for a report: each rung's recovery, what it adds over the
    /// rung before, whether it is switched on, and its wrong matches, followed by the
    /// notes carried on the report.
    /// </summary>
    public static IReadOnlyList<string> Describe(LookupValidationReport report, IReadOnlyList<bool> running)
    {
        // With no readings the report carries only its notes, so no rate sentences are built.
        if (report.SimulatedReadingCount == 0)
        {
            return report.Notes;
        }

        var sentences = new List<string>();
        double previous = 0;
        for (var position = 0; position < report.Rungs.Count; position++)
        {
            var rung = report.Rungs[position];
            var label = rung.Rung switch
            {
                "exact" => "Exact matching",
                "character-confusion" => "Character-confusion matching",
                _ => "Fuzzy matching",
            };

            // Rungs with no running flag are treated as switched on; the early-return report
            // passes an empty list.
            var active = position >= running.Count || running[position];
            var sentence = new StringBuilder();
            sentence.Append(rung.Rung == "exact"
                ? $"{label} recovers {rung.RecoveryRate:P0} of simulated readings"
                : active
                    ? $"{label} recovers {rung.RecoveryRate:P0}, adding {rung.RecoveryRate - previous:P0}"
                    : $"{label} is not switched on for this rule; it would recover {rung.RecoveryRate:P0}, adding {rung.RecoveryRate - previous:P0}");
            sentence.Append(rung.WrongMatch switch
            {
                0 => " with no wrong matches.",
                1 => active ? " and produces 1 wrong match." : " and would produce 1 wrong match.",
                _ => active ? $" and produces {rung.WrongMatch} wrong matches." : $" and would produce {rung.WrongMatch} wrong matches.",
            });
            // Each rung's gain is measured against the rung before it, which is valid because
            // every later rung keeps exact matching on.
            previous = rung.RecoveryRate;
            sentences.Add(sentence.ToString());
        }

        sentences.AddRange(report.Notes);
        return sentences;
    }
}
