using System.Diagnostics;

namespace ZaldaRen.DocumentEngine;

/// <summary>The loop. Specs are mutated, scored against the examples (the selected
/// annotations), and the best kept.</summary>
static partial class RuleSearch
{
    /// <summary>Searches for consistent, simple rules that get the examples right:
    /// the parents are mutated, the seeds' candidates are screened on a few examples
    /// before they are judged on all of them, and the chain of rules is kept.
    /// Diverse examples (a document's various styles) need several rules, so the
    /// result is a chain rather than a single rule.</summary>
    /// <param name="profile">How hard the search tries, and the loop's halting and
    /// constraints (<see cref="SearchProfile"/>); <see cref="SearchProfile.Default"/>
    /// when not stated.</param>
    internal static SearchOutcome Search(IReadOnlyList<SearchExample> examples, string kind,
                                         int candidateBudget = 60_000, int? maximumRounds = null,
                                         TimeSpan? budget = null,
                                         IReadOnlyList<SearchedRule>? incumbent = null,
                                         Func<bool>? yield = null, SearchProfile? profile = null)
    {
        profile ??= SearchProfile.Default;
        var maximumRounds_ = maximumRounds ?? profile.MaximumRounds;
        var clock = Stopwatch.StartNew();
        var limit = budget ?? TimeSpan.FromSeconds(20);
        var n = examples.Count;
        var form = AnswerForm.Learn(examples.Select(example => example.Answer), kind);
        var shapes = SharedShapes(examples.Select(example => example.Answer));
        // The judgment is embarrassingly parallel; the cap keeps a contended machine
        // usable, with a floor of one.
        var parallel = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount / 4) };
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var pool = new List<Scored>();
        var chain = new List<Scored>();
        var judged = 0;
        var rounds = 0;
        // The rules a search grew before are contenders here, judged by the same
        // judge as everything this search finds.
        foreach (var rule in incumbent ?? [])
        {
            var candidate = FromRule(rule);
            // The ordinal key in seen makes a duplicate incumbent count once.
            if (!seen.Add(candidate.Key)) continue;
            var scored = new Scored(candidate, n);
            Judge(scored);
            pool.Add(scored);
            chain.Add(scored);
        }

        chain = Improve(chain, pool, examples, kind);
        var usedSeeds = new HashSet<int>();
        var retriedSeeds = new HashSet<int>();
        // The candidates that have already been mutated are not parents again.
        var mutatedFrom = new HashSet<string>(StringComparer.Ordinal);
        var best = ChainScore(chain, n, kind);
        var stale = 0;
        while (rounds < maximumRounds_
               && judged < candidateBudget
               && !Expired()
               && stale < profile.StaleRounds)
        {
            // The chain's wrong answers on the selected examples come first, then the
            // ones it declines: the seeds the round learns from are the documents the
            // reading got wrong or left open.
            var (verdicts, _) = ChainVerdicts(chain, n, kind);
            var departures = Enumerable.Range(0, n).Where(i => examples[i].Selected && verdicts[i] == Verdict.Wrong)
                .Concat(Enumerable.Range(0, n).Where(i => examples[i].Selected && verdicts[i] == Verdict.Declined))
                .ToList();
            // retriedSeeds.Add filters and records at once, so a departure is a seed in at most
            // one round. Wrong answers are taken before declines, at most six.
            var seeds = departures
                .Where(retriedSeeds.Add)
                .Take(6)
                .ToList();
            // The profile may ask for seeds beyond the departures, up to the same six.
            if (profile.AlternativeSeeds && seeds.Count < 6)
                seeds.AddRange(Enumerable.Range(0, n).Where(i => usedSeeds.Add(i)).Take(6 - seeds.Count));
            // The parents are the chain's members, then the pool's best by score and
            // then by fewest declined.
            var parents = Enumerable.Concat(chain, pool.OrderByDescending(item => item.Score)
                        .ThenBy(item => item.Declined))
                    .Distinct().Where(item => !mutatedFrom.Contains(item.Candidate.Key))
                    .Take(profile.ParentsPerRound).ToList();
            foreach (var parent in parents) mutatedFrom.Add(parent.Candidate.Key);
            var mutated = Mutate(parents, examples, kind);
            // With no seed and no mutation left, further rounds could only repeat, so the loop
            // ends.
            if (seeds.Count == 0 && mutated.Count == 0) break;
            rounds++;
            var offspring = mutated
                .Where(candidate => seen.Add(candidate.Key))
                .Take(Math.Max(0, candidateBudget - judged)).Select(candidate => new Scored(candidate, n)).ToList();
            judged += offspring.Count;
            Parallel.ForEach(offspring, parallel, scored => Judge(scored));
            // Offspring with nothing right never enter the pool, so they are never parents or
            // chain contenders.
            pool.AddRange(offspring.Where(scored => scored.Right > 0));
            var candidates = Enumerable.SelectMany(seeds, id => parents.Count > 0 ? Mutate(parents[0].Candidate, examples, kind, id) : AddSeed(id, examples, kind))
                .Where(candidate => seen.Add(candidate.Key))
                .Take(Math.Max(0, candidateBudget - judged)).ToList();
            judged += candidates.Count;
            usedSeeds.UnionWith(seeds.Where(id => examples[id].Selected));
            if (candidates.Count == 0) NearMiss();
            else
            {
                // The seeds are judged first, then the other departures, then the rest.
                var order = seeds.Concat(departures.Except(seeds))
                    .Concat(Enumerable.Range(0, n).Except(departures)).Distinct().ToList();
                // Each rung judges only its own share of the examples and keeps the
                // best of what survived the one before; the last rung is the whole
                // corpus.
                var staged = candidates.Select(candidate => new Scored(candidate, n)).ToList();
                // Three rungs with a keep-limit each. The first judges max(3, seeds) examples and
                // keeps JudgedLimit. The second judges up to max(CheapStage, that) and keeps
                // PoolLimit. The last judges all n. With 4 seeds and 50 examples, the first rung
                // judges 4 examples.
                var rungs = new[] { (Math.Max(3, seeds.Count), JudgedLimit), (Math.Max(CheapStage, Math.Max(3, seeds.Count)), PoolLimit), (n, int.MaxValue) };
                var judgedUpTo = 0;
                var complete = false;
                var dropped = new List<Scored>();
                foreach (var (rung, ruleLimit) in rungs)
                {
                    var upTo = Math.Min(rung, n);
                    var from = judgedUpTo;
                    // Each rung judges only the examples from the previous rung's end up to its
                    // own, so the counts build up without judging an example twice.
                    Parallel.ForEach(staged, parallel, scored => Judge(scored, from, upTo));
                    judgedUpTo = upTo;
                    // Only reaching n sets complete, and only a complete pass adds survivors to
                    // the pool. A rung cut short by expiry or an empty survivor list adds nothing.
                    if (judgedUpTo >= n) { complete = true; break; }
                    if (Expired()) break;
                    // Survivors must have something right or seeded and a score of at least -4.
                    // Ties on score plus seeds go to fewer declines, then to lower rank.
                    var exact = staged.Where(scored => scored.Right + scored.Seeds > 0 && scored.Score >= -4)
                        .OrderByDescending(scored => scored.Score + scored.Seeds)
                        .ThenBy(scored => scored.Declined)
                        .ThenBy(scored => scored.Candidate.Rank).ToList();
                    dropped.AddRange(exact.Skip(ruleLimit));
                    staged = exact.Take(ruleLimit).ToList();
                    if (staged.Count == 0) break;
                }
                // Only what the whole corpus judged counts as reached.
                var reached = complete ? staged.Select(scored => scored.Candidate.Seed).ToHashSet() : [];
                // What a screen dropped may be derived again in a later round.
                var unjudged = dropped.Where(scored => scored.Candidate.Seed >= 0 && scored.Right == 0 && scored.Wrong == 0 && scored.Declined == 0).ToList();
                foreach (var scored in unjudged) seen.Remove(scored.Candidate.Key);
                var retry = unjudged.Select(scored => scored.Candidate.Seed).ToHashSet();
                retriedSeeds.UnionWith(retry);
                usedSeeds.UnionWith(seeds.Where(id => examples[id].Selected));
                if (complete)
                {
                    pool.AddRange(staged.Where(scored => scored.Right > 0));
                    NearMiss();
                    // The pool is trimmed to PoolLimit by score, then by fewest declines. Chain
                    // members are added back so the current chain stays in the pool.
                    pool = pool.OrderByDescending(scored => scored.Score).ThenBy(scored => scored.Declined).Take(PoolLimit).Concat(chain).Distinct().ToList();
                }
            }
        }

        var (verdicts_, disagreementCount) = ChainVerdicts(chain, n, kind);
        var errors = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var i = 0; i < n; i++)
            if (verdicts_[i] == Verdict.Wrong)
            {
                // The cause is charged to the first member holding a value for the example. With
                // none, an empty value is classified.
                var owner = chain.FirstOrDefault(item => item.Values[i] is not null);
                var cause = ClassifyError(owner?.Values[i] ?? "", examples[i], kind, owner?.Candidate.Page).Reason;
                errors[cause] = errors.GetValueOrDefault(cause) + 1;
            }

        // The declined total counts Seed verdicts as well as Declined. The separate Declined
        // property counts Declined alone.
        return new SearchOutcome(chain.Select(ToRule).ToList(), n,
            verdicts_.Count(v => v is Verdict.Declined or Verdict.Seed),
            rounds, judged)
        {
            Right = verdicts_.Count(v => v == Verdict.Right),
            Wrong = verdicts_.Count(v => v == Verdict.Wrong),
            Declined = verdicts_.Count(v => v == Verdict.Declined),
            Disagreed = disagreementCount,
            Errors = errors
        };

        // Judges a candidate on the examples from..upTo (all of them unless a rung says otherwise).
        void Judge(Scored scored, int from = 0, int upTo = int.MaxValue)
        {
            for (var i = from; i < Math.Min(upTo, n); i++)
                scored.Judge(i, examples[i], kind, form);
        }

        // The time budget is spent, or the caller wants the machine back.
        bool Expired() => clock.Elapsed >= limit || (yield?.Invoke() ?? false);

        // A round's pool re-ranks the chain; a round that does not raise its score counts
        // toward the profile's stale rounds.
        void NearMiss()
        {
            chain = Improve(chain, pool, examples, kind);
            var score = ChainScore(chain, n, kind);
            if (score > best) { best = score; stale = 0; }
            else stale++;
        }
    }

    private static SearchedRule ToRule(Scored scored) => new(scored.Candidate.Recipe,
        scored.Candidate.Description, scored.Right, scored.Wrong, scored.Declined, scored.Right,
        scored.Candidate.Layout)
    {
        Page = scored.Candidate.Page, Layouts = scored.Candidate.Layouts, NotLayouts = scored.Candidate.NotLayouts, Names = scored.Candidate.Names,
        LabelRead = scored.Candidate.LabelRead, Dates = scored.Candidate.Dates, Convention = scored.Candidate.Convention, Identity = scored.Candidate.Identity, Blank = scored.Candidate.Blank, Fact = scored.Candidate.Fact
    };

    private static Candidate FromRule(SearchedRule rule) => new(rule.Recipe, rule.Description,
        rule.Layout)
    {
        Page = rule.Page, Layouts = rule.Layouts, NotLayouts = rule.NotLayouts, Names = rule.Names,
        LabelRead = rule.LabelRead, Dates = rule.Dates, Convention = rule.Convention, Identity = rule.Identity, Blank = rule.Blank, Fact = rule.Fact
    };

    private static (Verdict[] Verdicts, int Disagreed) ChainVerdicts(IReadOnlyList<Scored> chain, int n, string kind)
    {
        var verdicts = new Verdict[n]; var disagreed = 0;
        for (var i = 0; i < n; i++)
        {
            verdicts[i] = Verdict.Declined;
            for (var member = 0; member < chain.Count; member++)
            {
                var verdict = chain[member].Verdicts[i] ?? Verdict.Declined;
                if (verdict != Verdict.Declined)
                {
                    // The first member that answers decides, unless the next member
                    // that answers disagrees with it; a historical member is not
                    // checked against the others.
                    for (var other = chain[member].Candidate.Historical ? chain.Count : member + 1; other < chain.Count; other++)
                        if ((chain[other].Verdicts[i] ?? Verdict.Declined) != Verdict.Declined)
                        {
                            // Only the next member that answers is compared. A mismatch turns the
                            // example into a decline and counts one disagreement.
                            if (!Same(chain[member].Values[i], chain[other].Values[i], kind, chain[member].Held))
                            { verdict = Verdict.Declined; disagreed++; }
                            break;
                        }
                    verdicts[i] = verdict; break;
                }
            }
        }
        return (verdicts, disagreed);
    }

    private static int ChainScore(IReadOnlyList<Scored> chain, int n, string kind)
    {
        var (verdicts, _) = ChainVerdicts(chain, n, kind);
        // A wrong answer costs four right ones. 10 right and 2 wrong score 10 - 8 = 2, and 3 right
        // with 1 wrong scores -1.
        return verdicts.Sum(v => v == Verdict.Wrong ? -4 : v == Verdict.Right ? 1 : 0);
    }

    /// <summary>Improves the chain pass by pass: removing a member, inserting a pool
    /// candidate at any position, or replacing a member with one, whichever scores
    /// best (then with fewer members), until no pass improves it.</summary>
    private static List<Scored> Improve(List<Scored> chain, List<Scored> pool, IReadOnlyList<SearchExample> examples, string kind)
    {
        var n = examples.Count;
        var current = chain.ToList();
        var best = ChainScore(current, n, kind);
        for (var pass = 0; pass < 32; pass++)
        {
            // A change is adopted only for a strictly better score, or an equal
            // score with fewer members.
            var (verdicts, _) = ChainVerdicts(current, n, kind);
            var open = Enumerable.Range(0, n).Where(i => verdicts[i] != Verdict.Wrong).ToList();
            // The contenders are the pool's best by score and the pool's best by a
            // second order, together.
            var novelties = pool.Where(scored => scored.Right > 0).OrderByDescending(item => item.Score).Take(PersistedPool);
            var overall = pool.Where(scored => scored.Right + scored.Seeds > 0 && !(scored.Score < -4)).OrderByDescending(scored => scored.Score + scored.Seeds).Take(80);
            var candidates = novelties.Concat(overall).Distinct().ToList();
            List<Scored>? winner = null; var winning = best;
            // Removal and insertion are one contest: the ladder adopts by score (then
            // by size) like every other decision.
            for (var i = 0; i < current.Count; i++)
            {
                var removed = current.Where((_, index) => index != i).ToList();
                var removedScore = ChainScore(removed, n, kind);
                // A removal that keeps the score is adopted, so a chain sheds members that add
                // nothing. Among equal scores the smaller chain wins.
                if (removedScore >= winning)
                {
                    if (winner is null || removedScore > winning
                        || removed.Count < winner.Count)
                    { winning = removedScore; winner = removed; }
                }
            }

            foreach (var candidate in candidates)
            {
                // A candidate is tried in every position, not only at the end.
                for (var at = 0; at <= current.Count && current.Count < 8; at++)
                {
                    var trial = current.ToList(); trial.Insert(at, candidate);
                    Adopt(trial);
                }
                for (var index = 0; index < current.Count; index++)
                {
                    var replaced = current.ToList();
                    replaced[index] = candidate;
                    Adopt(replaced);
                }
            }

            // A trial is adopted like a removal: a better score, or an equal one with fewer members.
            void Adopt(List<Scored> trial)
            {
                var score = ChainScore(trial, n, kind);
                if (score >= winning && (winner is null || score > winning || trial.Count < winner.Count))
                { winning = score; winner = trial; }
            }

            // Stops when no change beat the current chain, or when an equal score came without
            // fewer members. This also bounds the loop below its 32 passes.
            if (winner is null || winning < best || (winning == best && winner.Count >= current.Count)) break;
            current = winner; best = winning;
        }
        // A chain that scores nothing is declining, and declining is what nothing learned
        // means: the product reads nothing it cannot stand behind.
        return best > 0 ? current : [];
    }

    /// <summary>Reads a field from the document's pages with the rules, in order.</summary>
    internal static IntakeAnswer? Answer(IReadOnlyList<SearchedRule> rules, IReadOnlyList<PageResult> pages, string layout,
                                         string kind, FieldShape? shape, bool repair, out bool disagreed,
                                         AnswerForm? form = null, bool held = false,
                                         DocumentFacts? facts = null)
    {
        disagreed = false;
        IntakeAnswer? chosen = null;
        foreach (var rule in rules)
        {
            if (!rule.AppliesTo(layout) || pages.Count == 0) continue;
            // A last-page rule needs at least two pages, so a one-page document is not read as its
            // own last page.
            if (rule.Page == LastPage && pages.Count < 2) continue;
            var page = rule.Page == LastPage ? pages[^1] : pages[0];
            var (raw, spans) = Read(rule.Recipe, rule.LabelRead, rule.Identity, rule.Blank, rule.Page, pages, layout, null, rule.Fact, facts, kind);
            if (raw is null) continue;
            // A rule whose condition holds and whose recipe finds nothing declares
            // its value empty: a present condition with an absent token is an answer.
            if (raw.Length == 0)
            {
                // An empty answer after an earlier value is a conflict, so the field is withheld
                // rather than cleared.
                if (chosen is not null) { disagreed = true; return null; }
                return new IntakeAnswer("", rule, page, []);
            }
            var value = Write(raw, rule.Names, rule.Dates, rule.Convention, pages, null!, kind);
            if (repair && (shape is not null)) value = shape.Repair(value);
            // A value with no letter or digit is not an answer when every skeleton of
            // the field's shape asks for one.
            if (shape is not null && !value.Any(char.IsLetterOrDigit)
                && shape.Skeletons.All(skeleton => skeleton.Any(c => c is '9' or 'A'))) continue;
            // A value the learned form does not fit becomes null and the rule is passed over. A
            // fitting value is snapped to the form.
            var intake = new IntakeAnswer(form is null || form.Fits(value, kind) ? form?.Snap(value) ?? value : null!, rule, page, spans);
            if (intake.Value is null) continue;
            if (chosen is null)
            {
                chosen = intake;
                // A rule with an Identity answers alone, and no later rule is asked to confirm it.
                if (rule.Identity is not null) break;
            }
            else
            {
                // A second answer either confirms the first or makes the field
                // disagreed.
                if (Same(chosen.Value, intake.Value, kind, held)) break;
                disagreed = true; return null;
            }
        }
        return chosen;
    }

    internal static IntakeAnswer? Answer(AdoptedFieldRules set, IReadOnlyList<PageResult> pages, string layout, out bool disagreed, DocumentFacts? facts = null)
        => Answer(set.Rules, pages, layout, set.Kind, set.Shape, set.Repair, out disagreed, set.Form, set.Held, facts);

    /// <summary>Whether two answers describe the same field: held sets compare by
    /// value, the others as exports.</summary>
    internal static bool Same(string value, string other, string kind, bool held)
        => held ? AnswerComparison.SameValue(value, other, kind, true) : AnswerComparison.SameExport(value, other, kind);
}
