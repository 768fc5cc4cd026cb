using System.Diagnostics;

namespace ZaldaRen.DocumentEngine;

internal static partial class TableRuleSearch
{
    /// <summary>
    /// Run the bounded open-ended search. It returns an <c>Outcome</c> holding the resulting
    /// <c>TableRuleSet</c>; every candidate is scored by replaying the cached layout against the
    /// verified truth. <paramref name="incumbent"/> is the rule set being replaced — it is scored
    /// on the same held-back arithmetic as every candidate and stays in the running, so the search
    /// must beat what a shipped engine already decided. Search time and rounds are bounded by
    /// <paramref name="options"/>.
    /// </summary>
    internal static Outcome Search(
        IReadOnlyList<TableExample> examples,
        IReadOnlyList<TableUnconfirmed> unconfirmed,
        TableRuleSet incumbent,
        Options? options = null,
        Runner? sharedRunner = null)
    {
        options ??= new Options();
        var stopwatch = Stopwatch.StartNew();
        var runner = sharedRunner ?? new Runner();
        // Mixing in the example count gives a different random sequence whenever the training set
        // grows, while the same seed and examples replay the same search.
        var random = new Random(options.Seed + examples.Count);

        // Examples are split by DocumentId, so every example sharing an id with a held-back page
        // stays out of the search set.
        var held = HeldBack(examples);
        var heldIds = held.Select(example => example.DocumentId).ToHashSet(StringComparer.Ordinal);
        var search = examples.Where(example => !heldIds.Contains(example.DocumentId)).ToList();
        var context = SearchContext.Build(search);
        var report = new TableSearchReport { Examples = examples.Count, SearchExamples = search.Count, HeldBackExamples = held.Count, Unconfirmed = unconfirmed.Count };
        if (search.Count == 0)
        {
            // Nothing is left to search on once the held-back pages are set aside, so keep what
            // the incumbent already produces.
            return new Outcome(incumbent, Adopt: false, report with { Outcome = "no-truth", Seconds = stopwatch.Elapsed.TotalSeconds });
        }

        var pool = new List<(TableRule Rule, TableScore Score, int Check)>();
        // The working set starts from the incumbent's primary rules only; its alternates compete
        // through the pool instead.
        var set = new TableRuleSet(incumbent.Rules.ToArray(), Array.Empty<TableRule>());
        foreach (var rule in incumbent.Rules.Concat(incumbent.Alternates))
        {
            pool.Add((rule, ScoreRule(rule, runner, search), CheckScore(rule, runner, unconfirmed)));
        }

        var inspected = new Dictionary<string, int>(StringComparer.Ordinal);
        int rounds = 0, tried = 0, fresh = 0, mutations = 0, targeted = 0;
        var seededFrom = new HashSet<string>(StringComparer.Ordinal);
        // Seeding with the pool's keys means incumbent rules are never proposed again as new
        // candidates.
        var seen = new HashSet<string>(pool.Select(item => item.Rule.Key), StringComparer.Ordinal);
        while (rounds < options.MaximumRounds && stopwatch.Elapsed.TotalSeconds < options.BudgetSeconds)
        {
            if (options.Stop?.Invoke() == true)
            {
                // An interrupted search always hands back the incumbent unchanged, whatever the
                // pool holds by then.
                return new Outcome(incumbent, Adopt: false,
                    report with { Interrupted = true, Outcome = "interrupted", Seconds = stopwatch.Elapsed.TotalSeconds });
            }
            rounds++;

            var answered = search.Select(example => (Example: example, Lines: Answer(set, runner, example.DocumentId, example.Pages, example.Layout).Lines)).ToList();
            var judged = answered.Select(item => (item.Example, item.Lines, Score: Judge(item.Lines, item.Example.Truth))).ToList();
            // Targets are pages the current set gets no row right on. Pages read wrongly come
            // before pages only declined, then pages not yet used as seeds, then a random order.
            var targets = judged
                .Where(item => item.Score.Right == 0)
                .OrderBy(item => item.Score.Wrong <= 0 ? 1 : 0)
                .ThenBy(item => seededFrom.Contains(item.Example.DocumentId) ? 1 : 0)
                .ThenBy(item => random.Next())
                .ToList();
            // The first round always runs, so candidates are proposed even when the incumbent
            // already answers every page.
            if (targets.Count == 0 && rounds > 1)
            {
                break;
            }
            var seeds = Seeds(targets.Select(item => item.Example).ToList(), targets.Count(item => item.Score.Wrong > 0), seededFrom, context, rounds);

            var batch = new List<(TableRule Rule, string Source)>();
            // At most four targets with an answer are repaired per round; a declined page has no
            // lines to inspect.
            foreach (var target in targets.Where(item => item.Lines is not null).Take(4))
            {
                var answer = Answer(set, runner, target.Example.DocumentId, target.Example.Pages, target.Example.Layout).Rule;
                if (answer is null)
                {
                    continue;
                }
                foreach (var (key, repair) in RowProposals(answer, target.Example, target.Lines, context))
                {
                    // Counts how often each error class was targeted, for the report.
                    inspected[key] = inspected.GetValueOrDefault(key) + 1;
                    batch.Add((repair, "targeted"));
                }
            }
            // For example, 3000 candidates per round and five targets give 3000 / 3 = 1000 per
            // seed. The divisor stops at three and the result never drops below 500.
            var perSeed = Math.Max(500, options.CandidatesPerRound / Math.Max(1, Math.Min(3, targets.Count)));

            foreach (var seed in seeds)
            {
                seededFrom.Add(seed.DocumentId);
                batch.AddRange(Propose(seed, context, random, perSeed).Select(rule => (rule, "fresh")));
            }
            foreach (var item in pool.OrderByDescending(item => item.Score.Value).ThenByDescending(item => item.Score.CellValue).Take(10))
            {
                batch.AddRange(Mutate(item.Rule, context, search).Select(mutant => (mutant, "mutation")));
            }
            // seen.Add is false for keys met before, which drops duplicates within this batch and
            // from earlier rounds. A rule cut by the sampling below stays in seen and is not tried
            // again.
            batch = batch.Where(item => seen.Add(item.Rule.Key)).ToList();
            if (batch.Count > options.CandidatesPerRound * 2)
            {
                // The batch is capped at twice CandidatesPerRound by random sampling, not by
                // source, so targeted repairs can be cut too.
                batch = batch.OrderBy(item => random.Next()).Take(options.CandidatesPerRound * 2).ToList();
            }
            tried += batch.Count;
            fresh += batch.Count(item => item.Source == "fresh");
            mutations += batch.Count(item => item.Source == "mutation");
            targeted += batch.Count(item => item.Source == "targeted");
            if (batch.Count == 0)
            {
                // An empty batch still uses up a round.
                continue;
            }

            // Cheap breadth first: every new rule replayed on a few documents, then the survivors
            // on more, so the full read is spent on few candidates.
            var slice = seeds.Concat(targets.Select(item => item.Example).Where(example => !seeds.Contains(example)))
                .Concat(search.Where(example => !seeds.Contains(example) && !targets.Any(item => item.Example == example))).ToList();
            var deep = batch.Select(item => item.Rule).ToList();
            // Stage one replays on three pages, stage two on ten, and the last on the whole slice.
            // Each stage drops rules with neither a right row nor a right cell.
            foreach (var (documents, keep) in new[] { (3, StageOneKeep), (10, StageTwoKeep), (slice.Count, StageTwoKeep) })
            {
                var stage = slice.Take(Math.Min(documents, slice.Count)).ToList();
                deep = deep
                    .Select(rule => (Rule: rule, Score: ScoreRule(rule, runner, stage)))
                    .Where(item => item.Score.Right > 0 || item.Score.CellsRight > 0).OrderByDescending(item => item.Score.Value).ThenByDescending(item => item.Score.CellValue).Take(keep)
                    .Select(item => item.Rule).ToList();
                // The round may run past the budget, up to one and a half times it, before staging
                // stops. Rules ranked so far still go to the pool.
                if (stopwatch.Elapsed.TotalSeconds > options.BudgetSeconds * 1.5)
                {
                    break;
                }
            }
            foreach (var rule in deep)
            {
                // Pool kept on the whole search set so the next round mutates the best rules
                // overall; the deep stage above scores a subset only to spend time wisely.
                pool.Add((rule, ScoreRule(rule, runner, search), CheckScore(rule, runner, unconfirmed)));
            }
            // Duplicate keys keep their first entry, so an existing pool score wins over a newer
            // one.
            pool = Diverse(pool.GroupBy(item => item.Rule.Key)
                .Select(group => group.First()).ToList(), runner, search);
            // Greedy grows from the previous set, so each round builds on the last one's
            // selection.
            set = Greedy(set, pool.Select(item => item.Rule), runner, search);
        }

        // The chosen set against the model's own reading, on the examples both read: the model's
        // score, the set's score, the tables they read differently, and the examples whose checks
        // refused every rule.
        (TableScore ModelOnAnswered, TableScore ChosenOnModelRead, int Disagreements, int CheckRefusals) ScoreRules(TableRuleSet candidate)
        {
            TableScore model = TableScore.Zero, chosen = TableScore.Zero;
            int disagree = 0, refused = 0;
            foreach (var example in examples)
            {
                var (lines, _, route) = Answer(candidate, runner, example.DocumentId, example.Pages, example.Layout);
                if (route == "check") refused++;
                if (lines is null || example.ModelRows is null) continue;
                model += Judge(example.ModelRows, example.Truth);
                chosen += Judge(lines, example.Truth);
                if (!AnswerComparison.SameTable(lines, example.ModelRows)) disagree++;
            }
            return (model, chosen, disagree, refused);
        }

        // How a set reads one example: "+" right, "-" wrong, "." declined; the alternates take part
        // only when asked.
        string Marker(bool withAlternates, IReadOnlyList<TableRule> rules, IReadOnlyList<TableRule> alternates, string documentId)
        {
            var example = examples.First(item => item.DocumentId == documentId);
            var lines = Answer(new TableRuleSet(rules, withAlternates ? alternates : Array.Empty<TableRule>()), runner,
                example.DocumentId, example.Pages, example.Layout).Lines;
            var score = Judge(lines, example.Truth);
            return score.Right > 0 ? "+" : score.Wrong > 0 ? "-" : ".";
        }

        var finalists = new List<TableRuleSet>
        {
            // Greedy subsets are usually right on the search pages and can be built from a rule
            // that only ever exists as an alternate order. Scoring both keeps one ordering detail
            // from deciding the search.
            WithAlternates(set, pool, runner, search),
        };
        // The single best scorer on purpose. When alternates cost more than they gain it must
        // still be reachable, not hidden behind the greedy subset.
        var best = pool.OrderByDescending(item => item.Score.Value).ThenByDescending(item => item.Check).FirstOrDefault();
        // With an empty pool the default tuple has a null Rule.
        if (best.Rule is not null)
        {
            finalists.Add(WithAlternates(new TableRuleSet([best.Rule], Array.Empty<TableRule>()), pool, runner, search));
        }
        // An empty incumbent is not offered as a finalist.
        if (incumbent.Rules.Count > 0)
        {
            finalists.Add(incumbent);
        }
        // The held-back score is the test of generalising; the score over every example only
        // breaks ties.
        var chosen = finalists.Select(candidate => (Set: candidate, HeldBack: ScoreSet(candidate, runner, held), Search: ScoreSet(candidate, runner, examples)))
            .OrderByDescending(item => item.HeldBack.Value).ThenByDescending(item => item.Search.Value).First();
        var incumbentHeldBack = ScoreSet(incumbent, runner, held);
        var incumbentSearch = ScoreSet(incumbent, runner, examples);
        var (modelOnAnswered, modelOnChosen, disagreements, checkRefusals) = ScoreRules(chosen.Set);
        var adoptIdentical = chosen.Set.Rules.Select(rule => rule.Key).SequenceEqual(incumbent.Rules.Select(rule => rule.Key))
            && chosen.Set.Alternates.Select(rule => rule.Key).SequenceEqual(incumbent.Alternates.Select(rule => rule.Key));
        // The checks run in this order. An unchanged set reports incumbent-kept before any
        // positivity test, and a set with no held-back pages is refused even when it scores well.
        var outcome = chosen.Set.Rules.Count == 0 ? "no-rule"
            : adoptIdentical ? "incumbent-kept"
            : chosen.Search.Value <= 0 ? "refused-not-positive"
            : held.Count == 0 ? "refused-no-held-back"
            : chosen.HeldBack.Value <= 0 ? "refused-held-back"
            : chosen.HeldBack.Value < incumbentHeldBack.Value || chosen.Search.Value < incumbentSearch.Value ? "refused-incumbent-better"
            : modelOnChosen.Value < modelOnAnswered.Value ? "refused-model-better" : "adopted";
        var resulting = outcome == "adopted" ? chosen.Set : incumbent;
        // Retiring only happens when nothing was adopted and held-back pages exist to judge on.
        if (options.RetiresIncumbent && outcome != "adopted" && incumbent.Rules.Count > 0 && held.Count > 0)
        {
            // The incumbent is retired when it no longer earns its place: not positive overall,
            // not positive on the held-back pages, or read worse than the model's own answers.
            var (incumbentModel, incumbentChosen, _, _) = adoptIdentical ? (modelOnAnswered, modelOnChosen, disagreements, checkRefusals) : ScoreRules(incumbent);
            var retired = incumbentSearch.Value <= 0 ? "retired-not-positive"
                : incumbentHeldBack.Value <= 0 ? "retired-held-back"
                : incumbentChosen.Value < incumbentModel.Value ? "retired-model-better" : null;
            if (retired is not null)
            {
                resulting = TableRuleSet.Empty;
                outcome = retired;
            }
        }
        // Changed is true only on adoption; a retired incumbent is reported as unchanged even
        // though an empty set is returned.
        return new Outcome(resulting, outcome is "adopted", report with
        {
            Rounds = rounds,
            CandidatesTried = tried,
            FreshProposals = fresh,
            Mutations = mutations,
            ErrorTargeted = targeted,
            ErrorClasses = inspected,
            Chosen = chosen.Search,
            ChosenHeldBack = chosen.HeldBack,
            Incumbent = incumbentSearch,
            IncumbentHeldBack = incumbentHeldBack,
            ModelOnAnswered = modelOnAnswered,
            ChosenOnModelRead = modelOnChosen,
            Disagreements = disagreements,
            CheckRefusals = checkRefusals,
            Outcome = outcome,
            Seconds = stopwatch.Elapsed.TotalSeconds,
            Located = context.Maps.Count + held.Count(example => context.MapFor(example) is not null),
            BestDetail = pool.Count == 0 ? Array.Empty<string>()
                : examples.Select(example => $"{Marker(false, set.Rules, set.Alternates, example.DocumentId)} {example.DocumentId} {Describe(example.Truth)}").ToArray(),
            Best = pool.OrderByDescending(item => item.Score.Value).ThenByDescending(item => item.Score.CellValue).Take(5)
                .Select(item => $"{Describe(item.Rule)} | right {item.Score.Right} wrong {item.Score.Wrong} declined {item.Score.Declined} " +
                                 $"rows {item.Score.RowsRight}/{item.Score.RowsTotal} cells +{item.Score.CellsRight}/-{item.Score.CellsWrong} checks {item.Check}").ToArray(),
        });
    }
}
