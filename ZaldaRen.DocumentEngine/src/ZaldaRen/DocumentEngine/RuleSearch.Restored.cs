namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The helpers the search and the training loop call that no piece of the class holds: the seeds'
/// proposals, the judging and settling of candidates, the chain's assessment and the best kept.
/// </summary>
internal static partial class RuleSearch
{
    /// <summary>
    /// A seed's candidates: the parent's source cut anew around the seed's answer, then what the
    /// seed's own pages propose, each marked with the seed and its rank.
    /// </summary>
    private static IEnumerable<Candidate> Mutate(Candidate parent, IReadOnlyList<SearchExample> examples, string kind, int seed)
    {
        var example = examples[seed];
        var recut = parent.Historical
            ? []
            : SelectedCuts(parent.Recipe.Branches[0].Sources[0], example, kind, parent.Page)
                .Select(cut => parent with
                {
                    Recipe = Recipe(parent.Recipe.Branches[0].Sources[0] with { Operations = cut.Operations }),
                    Description = $"{parent.Description}; {cut.Description}"
                });
        return Seeded(recut.Concat(AddSeed(seed, examples, kind)), seed);
    }

    /// <summary>What one example's pages propose: the value where it is printed, by its shape in a band and by its offset from a nearby line.</summary>
    private static IEnumerable<Candidate> AddSeed(int seed, IReadOnlyList<SearchExample> examples, string kind)
    {
        var answers = examples.Select(example => example.Answer).ToList();
        return Seeded(Propose(examples[seed], kind, SharedShapes(answers))
            .Concat(Move(examples[seed], kind, AnswerForm.Learn(answers, kind))), seed);
    }

    private static IEnumerable<Candidate> Seeded(IEnumerable<Candidate> candidates, int seed) =>
        candidates.Where(candidate => Valid(candidate.Recipe))
            .Take(CandidatesPerSeed)
            .Select((candidate, rank) => candidate with { Seed = seed, Rank = rank });

    /// <summary>A parent's source cut anew around each answer it still reads wrong or leaves open.</summary>
    private static IEnumerable<Candidate> MutateSeeded(Scored parent, IReadOnlyList<SearchExample> train, string kind)
    {
        if (parent.Candidate.Historical) return [];
        var source = parent.Candidate.Recipe.Branches[0].Sources[0];
        return Enumerable.Range(0, train.Count)
            .Where(index => parent.Verdicts[index] is Verdict.Wrong or Verdict.Declined && train[index].Selected)
            .SelectMany(index => Seeded(SelectedCuts(source, train[index], kind, parent.Candidate.Page)
                .Select(cut => parent.Candidate with
                {
                    Recipe = Recipe(source with { Operations = cut.Operations }),
                    Description = $"{parent.Candidate.Description}; {cut.Description}"
                }), index));
    }

    /// <summary>The teaching the judgments were formed under: the field's kind and its examples' answers.</summary>
    private static string JudgedStamp(IReadOnlyList<SearchExample> train, string kind) =>
        ShortHash(kind + "\u001E" + string.Join("\u001E", train.Select(SeedKey)));

    /// <summary>A candidate ready to be judged, with what an earlier run judged of it.</summary>
    private static Scored Score(Candidate candidate, IReadOnlyList<SearchExample> train, IReadOnlyList<SearchExample> validation,
        string kind, AnswerForm form, IReadOnlySet<string> shapes, Dictionary<string, JudgedCandidate> remembered,
        JudgmentTally tally, YieldWatch watch) =>
        new(candidate, train.Count)
        {
            Remembered = remembered.GetValueOrDefault(ShortHash(candidate.Key)),
            Tally = tally
        };

    /// <summary>Judges a candidate on every train example, stopping between examples when asked to yield.</summary>
    private static void Settle(Scored scored, IReadOnlyList<SearchExample> train, IReadOnlyList<SearchExample> validation,
        string kind, AnswerForm form, Dictionary<string, JudgedCandidate> remembered, JudgmentTally tally, YieldWatch watch)
    {
        for (var index = 0; index < train.Count; index++)
        {
            if (watch.Stopping()) return;
            scored.Judge(index, train[index], kind, form);
        }
    }

    /// <summary>Judges a candidate on the examples order[from..upTo).</summary>
    private static void Measure(Scored scored, IReadOnlyList<int> order, int from, int upTo,
        IReadOnlyList<SearchExample> train, IReadOnlyList<SearchExample> validation, string kind, AnswerForm form,
        Dictionary<string, JudgedCandidate> remembered, JudgmentTally tally)
    {
        for (var at = from; at < upTo && at < order.Count; at++)
            scored.Judge(order[at], train[order[at]], kind, form);
    }

    private static void SettleAll(List<Scored> scored, Action<Scored> settle, ParallelOptions parallel, YieldWatch watch) =>
        Parallel.ForEach(scored, parallel, (item, state) =>
        {
            if (watch.Stopping()) { state.Stop(); return; }
            settle(item);
        });

    /// <summary>A kept chain of rules, scored and settled.</summary>
    private static List<Scored> Submit(IReadOnlyList<SearchedRule>? rules, Func<Candidate, Scored> score, Action<Scored> settle)
    {
        var chain = (rules ?? []).Where(rule => rule?.Recipe is not null).Select(FromRule)
            .DistinctBy(candidate => candidate.Key).Select(score).ToList();
        foreach (var scored in chain) settle(scored);
        return chain;
    }

    /// <summary>A chain's score and verdicts on validation; on train when validation has no answers to judge by.</summary>
    private static (int Score, IReadOnlyList<Verdict> Verdicts) Assess(List<Scored> chain, IReadOnlyList<SearchExample> train,
        IReadOnlyList<SearchExample> validation, string kind, AnswerForm form, bool monitorValidation)
    {
        if (!monitorValidation)
        {
            var (verdicts, _) = ChainVerdicts(chain, train.Count, kind);
            return (ChainScore(chain, train.Count, kind), verdicts);
        }
        var (tally, judged, _) = Evaluate([.. chain.Select(ToRule)], validation, kind, null!, false, form);
        return (tally.Score, judged);
    }

    /// <summary>The frontier replaces the best when it assesses higher, or equal and higher on train.</summary>
    private static (List<Scored> Best, int Score, IReadOnlyList<Verdict> Verdicts, int Train) RecordBest(
        List<Scored> frontier, List<Scored> best, int bestScore, IReadOnlyList<Verdict> bestVerdicts, int bestTrain,
        Func<List<Scored>, (int Score, IReadOnlyList<Verdict> Verdicts)> assess, int n, string kind)
    {
        var (score, verdicts) = assess(frontier);
        var train = ChainScore(frontier, n, kind);
        return score > bestScore || (score == bestScore && train > bestTrain)
            ? ([.. frontier], score, verdicts, train)
            : (best, bestScore, bestVerdicts, bestTrain);
    }

    /// <summary>
    /// Each of a seed's candidates with the names, dates and conventions its readings on the
    /// measured examples teach, where any is learned: the column of its readings written the way
    /// the answers write it.
    /// </summary>
    private static IEnumerable<Scored> FoldColumns(IGrouping<int, Scored> group, IReadOnlyList<int> order, int from, int upTo,
        IReadOnlyList<SearchExample> train, IReadOnlyList<SearchExample> validation, string kind, AnswerForm form)
    {
        foreach (var scored in group)
        {
            var measured = order.Take(upTo).Where(index => scored.Raw[index] is not null).ToList();
            var examples = measured.Select(index => train[index]).ToList();
            var readings = measured.Select(index => scored.Raw[index]).ToList();
            var names = NameMap.Applies(kind) ? NameMap.Learn(examples, readings) : null;
            var dates = DateReading.Applies(kind) ? DateReading.Learn(examples, readings) : null;
            var convention = ValueConvention.Applies(kind) ? ValueConvention.Learn(examples, readings) : null;
            if (names is null && dates is null && convention is null) continue;
            yield return new Scored(scored.Candidate with
            {
                Names = names ?? scored.Candidate.Names,
                Dates = dates ?? scored.Candidate.Dates,
                Convention = convention ?? scored.Candidate.Convention,
                Description = $"{scored.Candidate.Description}, written as the answers write it"
            }, train.Count) { Tally = scored.Tally };
        }
    }

    /// <summary>How many examples a candidate has been judged on.</summary>
    private static int JudgedCount(Scored scored, int n) => scored.Verdicts.Take(n).Count(verdict => verdict is not null);
}
