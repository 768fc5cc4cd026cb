/*
 * Splits confirmed examples into a search part and a held-back part, and runs a time-limited rule
 * search on the search part. It then judges the found set and any set already in force by their
 * held-back tallies, the heavy reader's tally on the same answers, and a pessimistic score bound.
 * Splitting hashes each page's text, so an example lands in the same part on every run. Evaluate
 * turns rule answers into right, wrong and declined verdicts. A Beta-quantile routine supplies the
 * pessimistic error rate that AssuredScore and ReaderOnAnswered use.
 */
namespace ZaldaRen.DocumentEngine;

using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

/// <summary>
/// Searches for the answer-finding steps over the collected ground truth.
/// </summary>
internal static partial class RuleSearch
{
    internal const int Algorithm = 2;

    internal const int DateAlgorithm = 3;
    internal const string LeadingSeparators = " \t:;.,#-–—*|>";
    internal const string TrailingSeparators = " \t:;,-–—*|";
    internal const int MaximumRules = 8;
    internal const int MinimumRight = 2;
    internal const int WrongCost = 4;
    internal const int MinimumHeldBackAnswered = 3;
    const int SeedsPerRound = 6;
    internal const int CandidatesPerSeed = 2500;
    internal const double AssuranceQuantile = 0.95;
    internal const int SmallLayoutFloor = 4;
    internal const int MinimumShapeSlots = 4;

    const int MaximumGap = 3;

    const int MaximumPattern = 512;
    const int PersistedPool = 120;
    const int ParentsPerStep = 12;
    const int PoolLimit = 400;
    const int CheapStage = 10;
    const int JudgedLimit = 2000;

    /// <summary>
    /// A trimmed kind of "date" in any letter case picks DateAlgorithm. Every other kind, including
    /// null, picks Algorithm, because Equals(null, "date") is false.
    /// </summary>
    internal static int AlgorithmFor(string kind)
    {
        return string.Equals(kind?.Trim(), "date", StringComparison.OrdinalIgnoreCase)
            ? DateAlgorithm
            : Algorithm;
    }

    /// <summary>
    /// Each wrong answer cancels WrongCost right ones. For example, 10 right and 2 wrong score 10 -
    /// 8 = 2, while 3 right and 1 wrong score -1.
    /// </summary>
    internal static int Score(int right, int wrong)
    {
        return right - WrongCost * wrong;
    }

    /// <summary>A lower confidence bound on the points scored.</summary>
    internal static double AssuredScore(RuleTally tally)
    {
        // The score is recomputed as if the error rate were its pessimistic bound. With no answers
        // there is nothing to bound, so the result is 0 rather than a division-free but
        // meaningless bound.
        var answered = tally.Right + tally.Wrong;
        if (answered == 0)
        {
            return 0;
        }

        var bound = ErrorBound(tally.Wrong, answered);
        return answered * (1 - bound) - WrongCost * answered * bound;
    }

    /// <summary>
    /// The error rate that 19 in 20 would sit at or below, given this many
    /// wrong in that many tried. The inverse of <see cref="RegularizedBeta"/>:
    /// bisection, since the function is monotone in its first argument.
    /// </summary>
    internal static double ErrorBound(int wrong, int answered)
    {
        // Results are cached per (wrong, answered) pair, so repeated tallies skip the bisection.
        return Bounds.GetOrAdd((wrong, answered), key =>
        {
            // The half added to each count keeps both shape parameters above zero even when wrong
            // is 0 or equals answered.
            var alpha = key.Wrong + 0.5;
            var beta = key.Answered - key.Wrong + 0.5;
            double low = 0;
            double high = 1;
            // Sixty halvings of [0, 1] narrow the bracket to about 2^-60, far below double
            // precision for rates in this range. The midpoint of the final bracket is returned.
            for (var step = 0; step < 60; step++)
            {
                var middle = (low + high) / 2;
                if (RegularizedBeta(middle, alpha, beta) < AssuranceQuantile)
                {
                    low = middle;
                }
                else
                {
                    high = middle;
                }
            }

            return (low + high) / 2;
        });
    }

    static double RegularizedBeta(double x, double a, double b)
    {
        // Outside (0, 1) the cumulative value is pinned to its limits, so the logarithms below
        // never see 0.
        if (x <= 0)
        {
            return 0;
        }

        if (x >= 1)
        {
            return 1;
        }

        // This is x^a (1-x)^b / B(a, b), computed in logs so large shape parameters do not
        // overflow.
        var factor = Math.Exp(LogGamma(a + b) - LogGamma(a) - LogGamma(b) + a * Math.Log(x) + b * Math.Log(1 - x));
        // Below (a+1)/(a+b+2) the continued fraction converges quickly as is. Above it, the
        // symmetry I_x(a,b) = 1 - I_{1-x}(b,a) swaps the arguments to keep convergence fast.
        return x < (a + 1) / (a + b + 2)
            ? factor * BetaFraction(x, a, b) / a
            : 1 - factor * BetaFraction(1 - x, b, a) / b;
    }

    /// <summary>Lentz's continued fraction for the incomplete beta function.</summary>
    static double BetaFraction(double x, double a, double b)
    {
        // Any denominator or c term that would fall under this value is replaced by it, so the
        // iteration never divides by zero.
        const double tiny = 1e-300;
        var c = 1.0;
        var d = 1 - (a + b) * x / (a + 1);
        d = 1 / (Math.Abs(d) < tiny ? tiny : d);
        var h = d;
        // Each step applies the even-numbered and then the odd-numbered coefficient of the
        // fraction. The loop stops when the last correction factor is within 1e-12 of 1, or after
        // 300 steps.
        for (var step = 1; step <= 300; step++)
        {
            var even = step * (b - step) * x / ((a + 2 * step - 1) * (a + 2 * step));
            d = 1 + even * d;
            d = 1 / (Math.Abs(d) < tiny ? tiny : d);
            c = 1 + even / c;
            if (Math.Abs(c) < tiny)
            {
                c = tiny;
            }

            h *= d * c;
            var odd = -(a + step) * (a + b + step) * x / ((a + 2 * step) * (a + 2 * step + 1));
            d = 1 + odd * d;
            d = 1 / (Math.Abs(d) < tiny ? tiny : d);
            c = 1 + odd / c;
            if (Math.Abs(c) < tiny)
            {
                c = tiny;
            }

            var delta = d * c;
            h *= delta;
            if (Math.Abs(delta - 1) < 1e-12)
            {
                break;
            }
        }

        return h;
    }

    static double LogGamma(double x)
    {
        double[] coefficients =
        {
            0.9999999999998099, 676.5203681218851, -1259.1392167224028,
            771.3234287776531, -176.6150291621406, 12.507343278686905,
            -0.13857109526572012, 9.984369578019572e-06, 1.5056327351493116e-07
        };
        // Below one half, the reflection formula Γ(x)Γ(1-x) = π / sin(πx) moves the argument into
        // the range where the series is accurate.
        if (x < 0.5)
        {
            return Math.Log(Math.PI / Math.Abs(Math.Sin(Math.PI * x))) - LogGamma(1 - x);
        }

        x -= 1;
        var sum = coefficients[0];
        for (var index = 1; index < coefficients.Length; index++)
        {
            sum += coefficients[index] / (x + index);
        }

        var step = x + 7.5;
        return 0.5 * Math.Log(2 * Math.PI) + (x + 0.5) * Math.Log(step) - step + Math.Log(sum);
    }

    /// <summary>
    /// (count + 2) / 4 holds back about a quarter, rounding to nearest. For example, 10 examples
    /// give 3, 5 give 1, and 1 gives 0.
    /// </summary>
    internal static HashSet<string> HeldBack(IReadOnlyList<SearchExample> examples)
    {
        return Spread(examples, (examples.Count + 2) / 4);
    }

    internal static (HashSet<string> Held, HashSet<string> Search) FixedHeldBack(
        IReadOnlyList<SearchExample> examples)
    {
        // Only examples whose text hash falls in the held-back bucket are eligible for random
        // holding back.
        var reserved = examples.Where(InHeldBackBucket).ToList();
        // A layout with at least SmallLayoutFloor examples but none in the bucket would never be
        // tested. Its fourth example in input order is forced into the held-back set.
        var ineligible = examples
            .GroupBy(example => example.Layout ?? "", StringComparer.Ordinal)
            .Where(family => family.Count() >= SmallLayoutFloor && !family.Any(InHeldBackBucket))
            .Select(family => family.ElementAt(SmallLayoutFloor - 1).Original)
            .ToList();
        // Forced examples use up part of the quarter target, and the rest are spread over the
        // bucket. For example, with 20 examples the target is 5. One forced example leaves 4,
        // taken from the bucket if it has at least 4.
        var held = Spread(
            reserved,
            Math.Min(reserved.Count, Math.Max(0, (examples.Count + 2) / 4 - ineligible.Count)));
        held.UnionWith(ineligible);
        // The second set holds the bucket examples that were not picked for holding back.
        return (held, reserved.Select(example => example.Original).Where(id => !held.Contains(id)).ToHashSet(StringComparer.Ordinal));
    }

    internal static bool InHeldBackBucket(SearchExample example)
    {
        // Only the top two bits of the mixed hash are tested. About one example in four lands in
        // the bucket, and the result depends only on the page text.
        return (Mix(ContentRank(example.Page.Text)) >> 62) == 0;
    }

    static ulong Mix(ulong value)
    {
        // Each round xors the value with its own upper bits and then multiplies, so a change in
        // any input bit spreads across all output bits.
        value = (value ^ (value >> 30)) * 0xBF58476D1CE4E5B9;
        value = (value ^ (value >> 27)) * 0x94D049BB133111EB;
        return value ^ (value >> 31);
    }

    static HashSet<string> Spread(IReadOnlyList<SearchExample> examples, int count)
    {
        return examples.Select((example, index) => (example.Original,
                Layout: example.Layout ?? "", Rank: ContentRank(example.Page.Text), Index: index))
            .GroupBy(item => item.Layout, StringComparer.Ordinal)
            .SelectMany(group =>
            {
                // Within a layout, items are ordered by text hash and then by input position. Each
                // gets a quantile (position + 0.5) / size, so the first pick from a small layout
                // ranks as early as that from a large one. For example, layout A with 2 items
                // gives 0.25 and 0.75, and layout B with 4 items gives 0.125, 0.375, 0.625 and
                // 0.875. Taking 3 yields B's first, A's first, then B's second.
                var ordered = group.OrderBy(item => item.Rank).ThenBy(item => item.Index).ToList();
                return ordered.Select((item, position) => (
                    item.Original, item.Rank, item.Index, Quantile: (position + 0.5) / ordered.Count));
            })
            .OrderBy(item => item.Quantile).ThenBy(item => item.Rank).ThenBy(item => item.Index)
            .Take(count).Select(item => item.Original).ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>A stable fingerprint of the rendered text.</summary>
    static ulong ContentRank(string text)
    {
        // Each UTF-16 character is xored in and the value is multiplied by a fixed constant.
        // Unlike string.GetHashCode, the result is the same in every process.
        const ulong prime = 0x100000001B3;
        var value = 0xCBF29CE484222325UL;
        foreach (var character in text)
        {
            value = (value ^ character) * prime;
        }

        return value;
    }

    /// <summary>
    /// Searches for an answering set from off-model answers, within a time budget.
    /// </summary>
    internal static BarrageOutcome Barrage(
        IReadOnlyList<SearchExample> examples, string kind, AdoptedFieldRules incumbent, TimeSpan budget,
        Func<bool> yield = null, int candidateBudget = 60000, SearchProfile profile = null)
    {
        var clock = Stopwatch.StartNew();
        var floor = profile?.MinimumHeldBackAnswered ?? MinimumHeldBackAnswered;
        var (held, unused) = FixedHeldBack(examples);
        var heldBack = examples.Where(example => held.Contains(example.Original)).ToList();
        var search = examples.Where(example => !held.Contains(example.Original)).ToList();
        var searchedAt = DateTimeOffset.UtcNow.ToString("O");
        // The set in force is only re-measured when it is current and has rules. MergeIncumbent
        // then adds its earlier held-back tallies.
        var inherited = incumbent is { Current: true, Rules: { Count: > 0 } } ? MergeIncumbent(incumbent) : null;
        // With fewer than two non-blank confirmed answers to search on, no search runs. A set in
        // force is kept only if it still passes its shootout.
        if (search.Count(example => example.Answer.Trim().Length > 0) < 2)
        {
            var kept = Safe(inherited) ? inherited : null;
            return new BarrageOutcome(
                kept, null, "too few confirmed answers to search", examples.Count,
                heldBack.Count, 0, 0, clock.Elapsed.TotalSeconds, new Dictionary<string, int>());
        }

        var spelled = FieldShape.Learn(search.Select(example => example.Answer));
        var form = AnswerForm.Learn(search.Select(example => example.Answer), kind);
        var yielded = false;
        // Without a caller's yield, Search gets a null stop and is not asked to give way.
        var stop = yield is null ? null : (Func<bool>)Yield;
        var found = Search(search, kind, candidateBudget, null, budget, inherited?.Rules, stop, profile);
        AdoptedFieldRules candidate = null;
        if (found.Rules.Count > 0)
        {
            var evidenced = false;
            // Repair is enabled only when it raises the search-part score strictly above the score
            // without it. A set without a learned shape never uses repair.
            if (spelled is not null)
            {
                var score = Evaluate(found.Rules, search, kind, spelled, false, form)
                    .Tally.Score;
                var raw = Evaluate(found.Rules, search, kind, spelled, true, form).Tally;
                evidenced = raw.Score > score;
            }

            candidate = MergeIncumbent(new AdoptedFieldRules(found.Rules, kind)
            {
                Shape = spelled, Form = form, Repair = evidenced, SearchedAt = searchedAt,
                Labels = FieldLabel.Learn(search.Select(
                    example => (example.AllPages, example.Answer)))
            });
        }

        var merged = profile?.TiesKeepIncumbent ?? true;
        // The set in force carries earlier tallies, so they are subtracted to compare it with the
        // candidate on this split's held-back answers alone.
        var inheritedScore = inherited is null ? 0 : inherited.HeldBack.Score - inherited.Inherited.Score;
        AdoptedFieldRules chosen;
        string reason;
        // The candidate wins when the set in force is not safe or scores lower on held-back
        // answers. A held-back tie goes to the candidate when TiesKeepIncumbent is false.
        // Otherwise, because && binds tighter than ||, a tie goes to the candidate only if it also
        // scores higher on the search part.
        if (Safe(candidate) && (!Safe(inherited)
                || candidate.HeldBack.Score > inheritedScore
                || (!merged ? candidate.HeldBack.Score == inheritedScore : false)
                || candidate.HeldBack.Score == inheritedScore
                && candidate.Search.Score > inherited.Search.Score))
        {
            chosen = candidate;
            reason = Safe(inherited) ? "a better set replaced the set in force" : "adopted";
        }
        else if (Safe(inherited))
        {
            chosen = inherited;
            reason = candidate is null ? "no new set; the set in force still wins" : "the set in force still wins";
        }
        else
        {
            chosen = null;
            // The reasons are checked in order: no candidate, too few held-back answers, a score
            // not above zero with checks included, a score below the heavy reader's, and no
            // assured margin over nothing. The last fallback names the comparison with the heavy
            // reader.
            reason = candidate is null ? "no rule scored above nothing"
                : candidate.HeldBack.Right + candidate.HeldBack.Wrong < floor
                    ? "too few held-back answers to judge"
                    : candidate.HeldBack.Score + candidate.ChecksScore <= 0
                        ? "the best set did not score above nothing on held-back answers"
                        : candidate.HeldBack.Score + candidate.ChecksScore < candidate.ModelOnAnswered.Score
                            ? "the heavy reader scored better on the same held-back answers"
                            : !candidate.AssuredOverNothing
                                ? "too few held-back answers to be sure the set scores above nothing"
                                : "too few held-back answers to be sure the set matches the heavy reader";
        }

        if (chosen is not null)
        {
            // Labels and spellings are relearned from every example, held-back ones included, only
            // after the choice has been made on the split.
            chosen = LearnedFromAll(chosen, examples.Select(example => (example.AllPages, example.Answer)));
        }

        return new BarrageOutcome(
            chosen, candidate, reason, examples.Count, heldBack.Count, found.Rounds,
            found.CandidatesTried, clock.Elapsed.TotalSeconds, found.Errors) { Yielded = yielded };

        // A set is kept only while it wins its shootout at the held-back floor.
        bool Safe(AdoptedFieldRules set) => set is not null && set.WinsWith(floor);

        // The caller's yield, remembered so the outcome says the search gave way.
        bool Yield()
        {
            if (!yield()) return false;
            yielded = true;
            return true;
        }

        // A set measured on this run's split: its search and held-back tallies and the heavy
        // reader's on the same held-back answers. The set in force also carries what it scored on
        // earlier periods (its held-back tallies then), so its evidence accumulates.
        AdoptedFieldRules MergeIncumbent(AdoptedFieldRules set)
        {
            // Earlier evidence is carried only when the set is the very incumbent object. A fresh
            // candidate starts from zero.
            var carried = ReferenceEquals(set, incumbent);
            var inherited = carried ? incumbent.HeldBack : RuleTally.Zero;
            var inheritedModel = carried ? incumbent.ModelOnAnswered : RuleTally.Zero;
            var (measured, verdicts, bounded) = Evaluate(set.Rules, heldBack, kind, set.Shape, set.Repair, set.Form);
            // The heavy reader is compared only on the held-back examples where this set gave an
            // answer.
            var answered = heldBack.Where((_, index) => verdicts[index] != Verdict.Declined);
            return set with
            {
                Examples = examples.Select(example => example.Original).Distinct(StringComparer.Ordinal).Count(),
                Search = Evaluate(set.Rules, search, kind, set.Shape, set.Repair, set.Form).Tally,
                HeldBack = measured + inherited,
                ModelOnAnswered = ReaderOnAnswered(answered, heldBack, kind, inheritedModel),
                ModelHeldBack = ModelTally(heldBack, kind),
                Disagreed = bounded,
                Inherited = inherited,
                InheritedModel = inheritedModel
            };
        }
    }

    /// <summary>
    /// Relearns a set's labels and spellings from all confirmed answers, so a wider
    /// answer set refines what the search learned from its split.
    /// </summary>
    internal static AdoptedFieldRules LearnedFromAll(
        AdoptedFieldRules set, IEnumerable<(IReadOnlyList<PageResult> Pages, string Answer)> confirmed)
    {
        // The sequence is materialised once because it feeds three learners.
        var answers = confirmed.ToList();
        return set with
        {
            Labels = FieldLabel.Learn(answers),
            Spellings = FieldSpelling.Learn(answers.Select(answer => answer.Answer), set.Kind),
            Spaced = FieldSpelling.LearnSpaced(answers.Select(answer => answer.Answer), set.Kind)
        };
    }

    /// <summary>
    /// The heavy reader's tally over the examples: an example it gave no
    /// answer for counts as declined, an answer matching a non-empty
    /// confirmed answer as right, and any other answer as wrong.
    /// </summary>
    internal static RuleTally ModelTally(IEnumerable<SearchExample> examples, string kind)
    {
        var right = 0;
        var wrong = 0;
        var declined = 0;
        foreach (var example in examples)
        {
            // A null or whitespace-only reader answer counts as declined. A reader answer against
            // a blank confirmed answer counts as wrong.
            var model = example.Model?.Trim() ?? "";
            if (model.Length == 0)
            {
                declined++;
            }
            else if (example.Answer.Trim().Length > 0
                && AnswerComparison.SameExport(model, example.Answer, kind))
            {
                right++;
            }
            else
            {
                wrong++;
            }
        }

        return new RuleTally(right, wrong, declined);
    }

    /// <summary>
    /// The reader's tally over the examples it answered, with the spot probe
    /// confirming its non-answers. The probe's sample is a subset of
    /// <paramref name="all"/>, so its rate — the reader's tally over that
    /// sample — stands in for those examples, rounded on each verdict.
    /// The splice is kept only when it lowers neither the score nor the
    /// assured score.
    /// </summary>
    internal static RuleTally ReaderOnAnswered(
        IEnumerable<SearchExample> answered, IReadOnlyList<SearchExample> all, string kind,
        RuleTally inherited = null)
    {
        var measured = answered.ToList();
        // Tallies from earlier periods are added before the splice, so the score check below
        // covers the accumulated evidence.
        var owed = ModelTally(measured, kind) + (inherited ?? RuleTally.Zero);
        // Only examples with no recorded reader answer at all (null, not empty) are filled in from
        // the probe.
        var held = measured
            .Where(example => example.Model is null)
            .ToList();
        if (held.Count == 0)
        {
            return owed;
        }

        var probed = ModelTally(all.Where(example => example.Model is not null), kind);
        var total = probed.Right + probed.Wrong + probed.Declined;
        if (total == 0)
        {
            return owed;
        }

        // The probe's rates are scaled to the missing count, and wrong is capped so right plus
        // wrong never exceeds it. For example, 4 missing against a probe of 6 right, 2 wrong and 2
        // declined give right = round(2.4) = 2 and wrong = round(0.8) = 1.
        var right = (int)Math.Round((double)held.Count * probed.Right / total, MidpointRounding.AwayFromZero);
        var wrong = Math.Min(held.Count - right,
            (int)Math.Round((double)held.Count * probed.Wrong / total, MidpointRounding.AwayFromZero));
        var spliced = new RuleTally(owed.Right + right, owed.Wrong + wrong, owed.Declined - right - wrong);
        // In that example the splice adds 2 right and 1 wrong, a net change of 2 - 4 = -2 points.
        // The lower score keeps the unspliced tally.
        if (spliced.Score < owed.Score || AssuredScore(spliced) < AssuredScore(owed))
        {
            return owed;
        }

        return spliced;
    }

    internal static (RuleTally Tally, Verdict[] Verdicts, int Bounded) Evaluate(
        IReadOnlyList<SearchedRule> rules, IReadOnlyList<SearchExample> examples,
        string kind, FieldShape shape, bool repair, AnswerForm form = null)
    {
        var verdicts = new Verdict[examples.Count];
        var bounded = 0;
        for (var index = 0; index < examples.Count; index++)
        {
            var example = examples[index];
            // wasBounded is counted across examples and returned as the third result, which
            // MergeIncumbent stores as Disagreed.
            var answer = Answer(rules, example.AllPages, example.Layout, kind, shape, repair,
                out var wasBounded, form, example.Held, example.Facts);
            if (wasBounded)
            {
                bounded++;
            }

            // A null answer is a decline. An empty answer is right only when the confirmed answer
            // is blank too, and any other answer is judged by the example's own verdict rule.
            verdicts[index] = answer is null ? Verdict.Declined
                : answer.Value.Length == 0 ? example.Answer.Trim().Length == 0 ? Verdict.Right : Verdict.Wrong
                : example.VerdictOn(answer.Value, kind);
        }

        var right = verdicts.Count(verdict => verdict == Verdict.Right);
        var wrong = verdicts.Count(verdict => verdict == Verdict.Wrong);
        return (new RuleTally(right, wrong, verdicts.Count(verdict => verdict == Verdict.Declined)), verdicts, bounded);
    }
}
