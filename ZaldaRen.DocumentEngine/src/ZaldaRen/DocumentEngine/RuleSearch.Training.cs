/*
 * Searches for a chain of extraction rules for one field kind, and can resume from a saved state
 * and report one. It first scores the rules carried from an earlier run or incumbent, learned
 * label reads and learned heuristics. It then loops step by step. Each step picks failing examples
 * as seeds and untried parents, grows and mutates candidates, and measures them on more and more
 * examples. Candidates that answer something right join a pool, from which the frontier and the
 * best chain are rebuilt. The loop ends on plateau, budget, convergence or a yield request, and
 * the persisted state records seeds and parents already spent.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

internal static partial class RuleSearch
{
    /// <summary>
    /// Returns the best chain with its training, validation and error summaries; resume is dropped
    /// when stale, budget caps this run's candidates and time, and yield is polled through a
    /// YieldWatch so the search can stop early and save its progress.
    /// </summary>
    internal static TrainingOutcome Train(IReadOnlyList<SearchExample> train, IReadOnlyList<SearchExample> validation,
        string kind, FieldSearchState? resume, TrainingBudget budget, Func<bool>? yield = null,
        IReadOnlyList<SearchedRule>? incumbent = null)
    {
        // Measures this run only: it is checked against budget.Time each step and reported as the
        // elapsed seconds.
        Stopwatch clock = Stopwatch.StartNew();
        // Stamps the training and validation examples; a resumed anchor and plateau count are
        // reused only when the saved stamp matches it.
        string evidence = EvidenceStamp(train, validation);
        // A search written by an older build, or for another kind or algorithm, is not resumed.
        if (resume is not null && (resume.Version != 1
            || !string.Equals(resume.Kind, kind, StringComparison.OrdinalIgnoreCase)
            || resume.Algorithm != AlgorithmFor(kind)))
        {
            // With resume null, every later resume?. read falls back to a fresh default.
            resume = null;
        }

        // Verdict arrays below are indexed by example position from 0 to n - 1.
        int n = train.Count;
        // Needs at least two non-blank answers: with one answered example and three blank ones, no
        // search runs and no rules are returned.
        if (train.Count(example => example.Answer.Trim().Length > 0) < 2)
        {
            FieldSearchState thin = new()
            {
                Kind = kind, Algorithm = AlgorithmFor(kind), Stopped = "too-few-answers",
                Evidence = evidence,
                Step = resume?.Step ?? 0, CandidatesTried = resume?.CandidatesTried ?? 0,
                Curve = resume?.Curve ?? Array.Empty<TrainingPoint>()
            };
            // Nothing is charged, and the step count is whatever the resumed state carried.
            return new TrainingOutcome(Array.Empty<SearchedRule>(), thin, "too-few-answers",
                thin.Step, 0, clock.Elapsed.TotalSeconds);
        }

        // Judgments are remembered only when they were formed under the same teaching.
        string judgedOn = JudgedStamp(train, kind);
        // Saved judgments are keyed by candidate key; where a key appears twice, the later entry
        // wins.
        Dictionary<string, JudgedCandidate> remembered = resume is not null && resume.JudgedOn == judgedOn
            ? resume.Judged.GroupBy(memo => memo.Key, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.Last(), StringComparer.Ordinal)
            : new Dictionary<string, JudgedCandidate>(StringComparer.Ordinal);
        // Kept before the Unstarted check, so a yield that makes no step can re-save the state it
        // was handed.
        FieldSearchState? yielded = resume;
        // A state saved before its step started is not resumed.
        if (resume is not null && resume.Unstarted) resume = null;
        // Counts judgments made and reused; it is read with Interlocked at the end because
        // settling runs in parallel.
        JudgmentTally tally = new();
        YieldWatch watch = new(yield);

        // What a value must look like comes only from the answers given.
        AnswerForm form = AnswerForm.Learn(train.Select(example => example.Answer), kind);
        var shapes = SharedShapes(train.Select(example => example.Answer));
        // Uses a quarter of the processors, but at least one: 16 gives 4, and 2 gives 1.
        ParallelOptions parallel = new() { MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount / 4) };

        // byKey maps each key to its scored candidate, and seen holds every key already tried so
        // no candidate is generated twice.
        Dictionary<string, Scored> byKey = new(StringComparer.Ordinal);
        HashSet<string> seen = new(StringComparer.Ordinal);
        var pool = new List<Scored>();

        // Both closures share remembered, tally and watch with every caller, including the
        // parallel ones.
        Func<Candidate, Scored> score = candidate =>
            Score(candidate, train, validation, kind, form, shapes, remembered, tally, watch);
        Action<Scored> settle = scored => Settle(scored, train, validation, kind, form, remembered, tally, watch);

        // The rules carried over from an earlier run and the incumbent are scored first.
        List<Scored> carried = new IReadOnlyList<SearchedRule>[]
        {
            resume?.Pool ?? Array.Empty<SearchedRule>(),
            resume?.Frontier ?? Array.Empty<SearchedRule>(),
            resume?.Best ?? Array.Empty<SearchedRule>(),
            incumbent ?? Array.Empty<SearchedRule>()
        }.SelectMany(rules => rules)
            .Where(rule => rule?.Recipe is not null)
            .Select(FromRule)
            .DistinctBy(candidate => candidate.Key)
            .ToList()
            .Select(score).ToList();
        // Scoring ran in sequence above; only settling runs in parallel, and the results are
        // entered once all have finished.
        Parallel.ForEach(carried, parallel, settle);
        foreach (Scored scored in carried)
        {
            byKey[scored.Candidate.Key] = scored;
            seen.Add(scored.Candidate.Key);
            pool.Add(scored);
        }
        // The teachings the values come from, so the pages of the learned kind can be weighed.
        List<(IReadOnlyList<PageResult> Pages, string Value)> bias =
            new(train.Select(example => (example.AllPages, example.Answer)));
        // Null when no page kind can be learned, which skips the second label read.
        FieldPagePrior? kindPrior = FieldPageEvidence.LearnKind(bias, kind);
        LabelReadSpec?[] reads =
        [
            LabelRead.Learn(train, kind, null),
            // and the same read scored against the pages of the learned kind
            kindPrior is null ? null : LabelRead.Learn(train, kind, kindPrior)
        ];
        foreach (LabelReadSpec? spec in reads)
        {
            if (spec is null) continue;
            // Anchors on the first learned label, reads what follows within the box, and trims it.
            ScalarReadingRecipe recipe = Recipe(new ScalarRecipeSource("value", "anchor-tail",
                new ScalarRecipeBox(-1, -1, 1, 1), spec.Labels[0], Everything,
                [new ScalarRecipeOperation("trim", null, null, 0, 0)]));
            Candidate candidate = new(recipe,
                spec.Kind is { } prior
                    ? $"the value after or below any of {spec.Labels.Count} learned label(s) on " +
                      (prior.Occurrence == "any" ? "pages of the learned kind" : $"the {prior.Occurrence} page of the learned kind")
                    : $"the value after or below any of {spec.Labels.Count} learned label(s)", null)
            { LabelRead = spec };
            // A read whose key is already in byKey, for example one carried from an earlier run,
            // is not scored again.
            if (!byKey.ContainsKey(candidate.Key))
            {
                Scored scored = score(candidate);
                settle(scored);
                byKey[candidate.Key] = scored;
                seen.Add(candidate.Key);
                pool.Add(scored);
            }
        }
        var heuristic = new List<Candidate>();
        IdentityReadSpec? identity = IdentityRead.Learn(train, kind);
        if (identity is not null)
        {
            heuristic.Add(new Candidate(Recipe(new ScalarRecipeSource("value", "block",
                    new ScalarRecipeBox(0, 0, 1, 1), null, null, Array.Empty<ScalarRecipeOperation>())),
                $"the answer the sender's printed identifiers name ({identity.Map.Count} identifier(s) learned)", null)
            { Identity = identity });
        }
        foreach (BlankSpec blank in BlankRule.Learn(train))
            heuristic.Add(new Candidate(Recipe(new ScalarRecipeSource("value", "block",
                    new ScalarRecipeBox(0, 0, 1, 1), null, null, Array.Empty<ScalarRecipeOperation>())),
                BlankRule.Describe(blank), null) { Blank = blank });
        foreach (DocumentFactSpec fact in DocumentFactRule.Learn(train, kind))
            heuristic.Add(new Candidate(Recipe(new ScalarRecipeSource("value", "block",
                    new ScalarRecipeBox(0, 0, 1, 1), null, null, Array.Empty<ScalarRecipeOperation>())),
                DocumentFactRule.Describe(fact), null) { Fact = fact });
        // Heuristics whose keys were already seen are skipped rather than rescored.
        foreach (Candidate candidate in heuristic.Where(candidate => !seen.Contains(candidate.Key)))
        {
            Scored scored = score(candidate);
            settle(scored);
            byKey[candidate.Key] = scored;
            seen.Add(candidate.Key);
            pool.Add(scored);
        }
        // When true, the first measuring stage of each step also folds candidates into columnar
        // variants.
        bool count = NameMap.Applies(kind) || DateReading.Applies(kind) || ValueConvention.Applies(kind);
        // Whether the validation answers can score the finder at all.
        bool monitorValidation = validation.Any(example => example.Answer.Trim().Length > 0);
        Func<List<Scored>, (int Score, IReadOnlyList<Verdict> Verdicts)> assess = scored =>
            Assess(scored, train, validation, kind, form, monitorValidation);

        // The frontier starts from the resumed frontier if one is non-empty, otherwise from the
        // incumbent, and is then improved from the pool.
        List<Scored> frontier = Improve(Submit(resume?.Frontier is { Count: > 0 } retained ? retained : incumbent, score, settle),
            pool, train, kind);
        // The best chain is seeded the same way from the resumed best or the incumbent.
        List<Scored> best = Submit(resume?.Best is { Count: > 0 } kept ? kept : incumbent, score, settle);
        (int bestScore, IReadOnlyList<Verdict> bestVerdicts) = assess(best);
        int bestTrain = ChainScore(best, n, kind);
        (best, bestScore, bestVerdicts, bestTrain) = RecordBest(frontier, best, bestScore, bestVerdicts, bestTrain, assess, n, kind);

        // With matching evidence, the anchor can only fall: a saved anchor of 10 with a current
        // best of 8 gives 8.
        int anchor = resume?.Evidence == evidence ? Math.Min(resume.Anchor, bestScore) : bestScore;
        // The plateau count carries over only under the same evidence; otherwise patience restarts
        // from zero.
        int sincePlateau = resume?.Evidence == evidence ? resume.StepsSinceProgress : 0;
        HashSet<string> used = new(resume?.UsedSeeds ?? Array.Empty<string>(), StringComparer.Ordinal);
        HashSet<string> mutated = new(resume?.MutatedParents ?? Array.Empty<string>(), StringComparer.Ordinal);
        int step = resume?.Step ?? 0;
        int resumedFrom = step;
        // tried accumulates across runs, while charged counts only this run and is what
        // budget.Candidates limits.
        long tried = resume?.CandidatesTried ?? 0;
        long charged = 0;
        List<TrainingPoint> curve = new(resume?.Curve ?? Array.Empty<TrainingPoint>());
        List<Scored> asking = new();
        // Left unchanged only when the loop ends through its plateau condition.
        string outcome = "plateau";
        // Assigned at the end of every completed step, before the loop condition reads it.
        double noise;

        do
        {
            // The budget and the yield request are checked only at the start of a step and at the
            // points marked inside it.
            if (charged >= budget.Candidates) { outcome = "budget-candidates"; break; }
            if (clock.Elapsed >= budget.Time) { outcome = "budget-time"; break; }
            if (watch.Now()) { outcome = "yielded"; break; }

            Verdict[] current = ChainVerdicts(frontier, n, kind).Item1;
            // Wrong examples come first, then declined ones.
            List<int> wrong = Enumerable.Range(0, n).Where(label => current[label] == Verdict.Wrong)
                .Concat(Enumerable.Range(0, n).Where(label => current[label] == Verdict.Declined)).ToList();
            // Up to six failing examples not yet used as seeds.
            List<int> seeds = wrong.Where(label => !used.Contains(SeedKey(train[label]))).Take(6).ToList();
            // When fewer than six seeds remain, declined examples top them up without the
            // used-seed check.
            if (seeds.Count < 6) seeds.AddRange(Enumerable.Range(0, n).Where(label => current[label] == Verdict.Declined)
                .Take(6 - seeds.Count));
            // Parents come from the best chain, then the frontier, then the pool ordered by score
            // and fewer declines; those already mutated in this or an earlier run are skipped.
            List<Scored> parents = best.Concat(frontier).Concat(
                    pool.OrderByDescending(item => item.Score).ThenBy(item => item.Declined))
                .Distinct()
                .Where(parent => !mutated.Contains(ShortHash(parent.Candidate.Key)))
                .Take(ParentsPerStep).ToList();
            // Nothing left to seed or mutate ends the search.
            if (seeds.Count == 0 && parents.Count == 0) { outcome = "converged"; break; }
            // Label-read parents go only through seeded mutation; every candidate already seen is
            // dropped.
            List<Candidate> mutations = Mutate([.. parents.Where(parent => parent.Candidate.LabelRead is null)], train, kind)
                .Concat(parents.SelectMany(parent => MutateSeeded(parent, train, kind)))
                .Where(candidate => !seen.Contains(candidate.Key)).DistinctBy(candidate => candidate.Key).ToList();
            HashSet<string> mutationKeys = mutations.Select(candidate => candidate.Key).ToHashSet(StringComparer.Ordinal);

            // Candidates grown from each seed, apart from those already seen or already mutations.
            List<Candidate> wide = seeds.SelectMany(label => AddSeed(label, train, kind))
                .Where(candidate => !seen.Contains(candidate.Key) && !mutationKeys.Contains(candidate.Key))
                .DistinctBy(candidate => candidate.Key).ToList();
            bool yielding = false;
            // Mutations are scored and fully settled before the seeded candidates are measured.
            List<Scored> scoredMutations = mutations.Select(score).ToList();
            SettleAll(scoredMutations, settle, parallel, watch);
            if (watch.Stopped || watch.Now()) yielding = true;
            // Seeds first, then the other failing examples, then the rest.
            List<int> order = seeds.Concat(wrong.Except(seeds))
                .Concat(Enumerable.Range(0, n).Except(wrong)).Distinct().ToList();
            // Seeded candidates are measured in stages below, along the order above, rather than
            // settled at once.
            List<Scored> reach = wide.Select(score).ToList();
            int measured = 0;
            // At least three examples for the first stage: 2 seeds give 3, and 5 seeds give 5.
            int cap = Math.Max(3, seeds.Count);
            List<Scored> columnar = new();
            // Three widening stages, each measuring the survivors of the last on more examples.
            foreach ((int width, int limit) in new[] { (cap, JudgedLimit), (Math.Max(CheapStage, cap), PoolLimit), (n, int.MaxValue) })
            {
                if (yielding || reach.Count == 0) break;
                // Each stage measures only the examples from the previous end up to this one, so
                // with n = 40 and cap 3 the first stage covers order[0..3) and the last runs to
                // 40.
                int upTo = Math.Min(width, n);
                int from = measured;
                SettleAll(reach, scored => Measure(scored, order, from, upTo, train, validation, kind, form, remembered, tally),
                    parallel, watch);
                if (watch.Stopped) { yielding = true; break; }
                measured = upTo;
                // Folding happens once per step, on the first stage, for candidates whose own seed
                // example got a value.
                if (from == 0 & count)
                {
                    columnar = reach.Where(scored => scored.Candidate.Seed >= 0 && scored.Raw[scored.Candidate.Seed] is not null)
                        .GroupBy(scored => scored.Candidate.Seed)
                        .SelectMany(group => FoldColumns(group, order, from, upTo, train, validation, kind, form)).ToList();
                }
                if (measured >= n) break;
                if (watch.Now()) { yielding = true; break; }
                // Survivors need at least one right answer or seed, and a score of at least -4;
                // they are ranked by score plus seeds, then fewer declines, then rank, and are cut
                // to the stage limit.
                reach = reach.Where(scored => scored.Right + scored.Seeds > 0 && scored.Score >= -4)
                    .OrderByDescending(scored => scored.Score + scored.Seeds).ThenBy(scored => scored.Declined)
                    .ThenBy(scored => scored.Candidate.Rank).Take(limit).ToList();
            }
            // The columnar variants are settled, and their seeded mutations join this step's
            // mutations if still unseen.
            if (!yielding && columnar.Count > 0)
            {
                SettleAll(columnar, settle, parallel, watch);
                List<Scored> replicas = watch.Stopped ? new List<Scored>() : columnar
                    .SelectMany(scored => MutateSeeded(scored, train, kind))
                    .Select(score)
                    .Where(scored => !seen.Contains(scored.Candidate.Key) && !mutationKeys.Contains(scored.Candidate.Key))
                    .DistinctBy(scored => scored.Candidate.Key).ToList();
                SettleAll(replicas, settle, parallel, watch);
                scoredMutations.AddRange(replicas);
                mutations.AddRange(replicas.Select(scored => scored.Candidate));
                if (watch.Stopped || watch.Now()) yielding = true;
            }
            // A yield discards the step: seen, used, pool and step stay unchanged, and only the
            // judgments gathered in asking are saved.
            if (yielding)
            {
                asking = [.. scoredMutations, .. columnar, .. reach];
                outcome = "yielded";
                break;
            }

            // Every generated key is marked seen, even for candidates cut in an early stage.
            foreach (Candidate candidate in mutations.Concat(wide)) seen.Add(candidate.Key);
            // Only mutations that got at least one example right enter the pool.
            foreach (Scored scored in scoredMutations.Where(scored => scored.Right > 0))
            {
                byKey.TryAdd(scored.Candidate.Key, scored);
                pool.Add(scored);
            }
            // Seeded candidates join the pool only if they were measured on every example.
            if (measured >= n)
            {
                foreach (Scored scored in reach.Where(scored => scored.Right > 0))
                {
                    byKey.TryAdd(scored.Candidate.Key, scored);
                    pool.Add(scored);
                }
            }

            // Every seed and parent of this step is spent, so resuming does not repeat it.
            foreach (int label in seeds) used.Add(SeedKey(train[label]));
            // Parents are remembered by a short hash of their key.
            foreach (Scored parent in parents) mutated.Add(ShortHash(parent.Candidate.Key));

            tried += mutations.Count + wide.Count;
            charged += mutations.Count + wide.Count;

            frontier = Improve(frontier, pool, train, kind);
            // The pool is cut to PoolLimit by score, and the frontier and best are added back so
            // they always stay available as parents.
            pool = pool.OrderByDescending(scored => scored.Score).ThenBy(scored => scored.Declined).Take(PoolLimit)
                .Concat(frontier).Concat(best).Distinct().ToList();
            step++;
            (best, bestScore, bestVerdicts, bestTrain) = RecordBest(frontier, best, bestScore, bestVerdicts, bestTrain, assess, n, kind);
            // Progress counts only if the best gains at least max(1, noise) over the anchor: with
            // anchor 10, best 12 and noise 1.5, the anchor moves to 12 and the plateau count
            // resets.
            noise = Noise(bestVerdicts);
            if (bestScore - anchor >= Math.Max(1, noise)) { anchor = bestScore; sincePlateau = 0; }
            else sincePlateau++;
            // Each point records the step, the total tried, the frontier's training and assessed
            // scores, and the best score.
            curve.Add(new TrainingPoint(step, tried, ChainScore(frontier, n, kind), assess(frontier).Score, bestScore));
        }
        while (sincePlateau < Patience(noise) || budget.IgnorePlateau);

        FieldSearchState state = new()
        {
            Kind = kind, Algorithm = AlgorithmFor(kind), Step = step, CandidatesTried = tried,
            UsedSeeds = used.Order(StringComparer.Ordinal).ToList(),
            MutatedParents = mutated.Order(StringComparer.Ordinal).ToList(),
            Pool = pool.OrderByDescending(scored => scored.Score).ThenBy(scored => scored.Declined)
                .Take(PersistedPool).Select(ToRule).ToList(),
            Frontier = frontier.Select(ToRule).ToList(),
            Best = best.Select(ToRule).ToList(),
            BestValidation = bestScore, BestTrain = bestTrain, Anchor = anchor, StepsSinceProgress = sincePlateau,
            Curve = curve, Stopped = outcome, Evidence = evidence
        };
        if (outcome == "yielded")
        {
            // Judgments are kept most-covered first; those covering no examples are dropped, and
            // only the first is kept for each key.
            List<JudgedCandidate> keep = asking.Distinct()
                .Select(scored => (Scored: scored, Count: JudgedCount(scored, n)))
                .Where(item => item.Count > 0)
                .OrderByDescending(item => item.Count)
                .Select(item => item.Scored.Judgments())
                .DistinctBy(memo => memo.Key).ToList();
            // A run that made no step keeps the remembered judgments it did not cover.
            if (step == resumedFrom) keep.AddRange(remembered.Values.Where(memo => !keep.Any(item => item.Key == memo.Key)));
            // Capped at JudgedLimit. When nothing was resumed, a fresh state marked Unstarted is
            // saved, so the next run skips its search state but still reuses these judgments.
            List<JudgedCandidate> both = [.. keep.Take(JudgedLimit)];
            // A run that made no step saves the state it started from, with the judgments added.
            state = step != resumedFrom ? state with { Judged = both, JudgedOn = judgedOn }
                : (yielded ?? new FieldSearchState { Kind = kind, Algorithm = AlgorithmFor(kind),
                    Evidence = evidence, Unstarted = true }) with { Stopped = outcome,
                    Judged = both, JudgedOn = judgedOn };
        }

        List<SearchedRule> bestRules = best.Select(ToRule).ToList();
        // Item1 is the training summary, and Item2 holds one verdict per example.
        var verdicts = Evaluate(bestRules, train, kind, null, false, form);
        Dictionary<string, int> errors = new(StringComparer.Ordinal);
        // Each wrong training example is answered again so its error can be classified and counted
        // by type.
        for (int label = 0; label < n; label++)
        {
            if (verdicts.Item2[label] != Verdict.Wrong) continue;
            IntakeAnswer? found = Answer(bestRules, train[label].AllPages, train[label].Layout, kind,
                null, false, out _, form, false, null);
            // A missing answer is classified as an empty value.
            string type = ClassifyError(found?.Value ?? "", train[label], kind, found?.Rule.Page).Item1;
            errors[type] = errors.GetValueOrDefault(type) + 1;
        }

        // The tally counters are read atomically because parallel settling updated them.
        return new TrainingOutcome(bestRules, state, outcome, step, charged, clock.Elapsed.TotalSeconds)
        {
            Train = verdicts.Item1, Validation = Evaluate(bestRules, validation, kind, null, false, form).Item1, Errors = errors,
            Judgments = Interlocked.Read(in tally.Judged), Remembered = Interlocked.Read(in tally.Remembered)
        };
    }
}
