namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The release gate the store asks of a learned set on the held-back test documents, and what
/// the product delivers for one example today.
/// </summary>
internal static partial class RuleSearch
{
    /// <summary>
    /// What is delivered for the example: the rules in force where they win and answer, else the
    /// reader's own value; run through the job's lookup when it has one. Ruled says the rules answered.
    /// </summary>
    internal static (string? Value, bool Ruled) Delivers(AdoptedFieldRules? inForce, SearchExample example, string kind,
        Func<string, string>? deliver)
    {
        var ruled = inForce is { Wins: true } ? Answer(inForce, example.AllPages, example.Layout, out _, example.Facts)?.Value : null;
        var value = ruled ?? example.Model;
        return (value is null || deliver is null ? value : deliver(value), ruled is not null);
    }

    /// <summary>
    /// The set against what answers today (the incumbent's rules where they are given, else the
    /// reader) on the held-back test documents: what it puts right, what it turns wrong, and its
    /// gain at <see cref="WrongCost"/> a wrong. It may ship when it loses nothing on net and its
    /// own rules score above nothing there.
    /// </summary>
    internal static FieldGate GateOnTest(AdoptedFieldRules set, AdoptedFieldRules? incumbent, IReadOnlyList<SearchExample> test,
        string kind, bool heldBackIncumbent = false, RuleTally? heldBackIncumbentCold = null)
    {
        var (rule, ruled, _) = Evaluate(set.Rules, test, kind, set.Shape, set.Repair, set.Form);
        var baseline = heldBackIncumbent && incumbent is not null
            ? Evaluate(incumbent.Rules, test, kind, incumbent.Shape, incumbent.Repair, incumbent.Form).Verdicts
            : [.. test.Select(example => example.Model is { } model && model.Trim().Length > 0
                ? example.VerdictOn(model, kind) : Verdict.Declined)];
        int putRight = 0, turnedWrong = 0, unknown = 0;
        var delivered = new Verdict[test.Count];
        for (var index = 0; index < test.Count; index++)
        {
            if (test[index].Answer.Trim().Length == 0) unknown++;
            delivered[index] = ruled[index] == Verdict.Declined ? baseline[index] : ruled[index];
            if (delivered[index] == Verdict.Right && baseline[index] != Verdict.Right) putRight++;
            else if (baseline[index] == Verdict.Right && delivered[index] != Verdict.Right) turnedWrong++;
        }
        var inForce = heldBackIncumbentCold ?? Tally(baseline);
        return Gated(test.Count, putRight, turnedWrong, unknown, rule, inForce, Tally(delivered));
    }

    /// <summary>
    /// Trains a field's rules on the train slice (validation judging them as they grow), then
    /// gates the challenger on the held-back test documents against the rules in force
    /// (<paramref name="heldBack"/>) or the reader's values, delivered through
    /// <paramref name="initial"/> when the job has a lookup. Adopted only when the gate licenses it.
    /// </summary>
    internal static FieldTrainingDecision TrainAndDecide(IReadOnlyList<SearchExample> examples,
        Func<SearchExample, LearningSlice> sliceOf, string kind, AdoptedFieldRules? heldBack = null,
        RuleTally? heldBackCold = null, TrainingBudget? budget = null, Func<bool>? yield = null,
        FieldSearchState? resume = null, Func<SearchExample, bool>? isTest = null, Func<string, string>? initial = null)
    {
        var (train, validation, holdout) = Slices(examples, sliceOf);
        if (isTest is not null)
        {
            holdout = [.. examples.Where(isTest)];
            train = [.. train.Where(example => !isTest(example))];
            validation = [.. validation.Where(example => !isTest(example))];
        }
        var training = Train(train, validation, kind, resume, budget ?? TrainingBudget.OfTime(TimeSpan.FromSeconds(20)),
            yield, heldBack?.Rules);
        var answers = train.Select(example => example.Answer).ToList();
        var challenger = training.Best.Count == 0 ? null : new AdoptedFieldRules(training.Best, kind)
        {
            Shape = FieldShape.Learn(answers), Form = AnswerForm.Learn(answers, kind),
            SearchedAt = DateTimeOffset.UtcNow.ToString("O"),
            Labels = FieldLabel.Learn(train.Select(example => (example.AllPages, example.Answer))),
            Examples = train.Count, Search = training.Train, HeldBack = training.Validation
        };
        var test = initial is null ? holdout
            : [.. holdout.Select(example => example.Model is { } model ? example with { Model = initial(model) } : example)];
        var gate = challenger is null
            ? Gated(test.Count, 0, 0, 0, RuleTally.Zero, RuleTally.Zero, RuleTally.Zero) with { Licensed = false, Reason = "no rule was learned" }
            : GateOnTest(challenger, heldBack, test, kind, heldBackIncumbent: heldBack is not null, heldBackCold);
        var adopted = challenger is not null && gate.Licensed ? challenger with { Gate = gate } : null;
        var outcome = new BarrageOutcome(adopted, challenger, adopted is not null ? "adopted" : gate.Reason, examples.Count,
            holdout.Count, training.Steps, (int)Math.Min(int.MaxValue, training.CandidatesTried), training.Seconds, training.Errors)
        { Yielded = training.Yielded };
        return new FieldTrainingDecision(outcome, training, gate, train.Count, validation.Count, holdout.Count);
    }

    /// <summary>The same, with the slices given by each example's original.</summary>
    internal static FieldTrainingDecision TrainAndDecide(IReadOnlyList<SearchExample> examples,
        IReadOnlyDictionary<string, LearningSlice> slices, string kind, AdoptedFieldRules? heldBack = null,
        TrainingBudget? budget = null, Func<string, string>? initial = null) =>
        TrainAndDecide(examples, example => slices.GetValueOrDefault(example.Original), kind, heldBack,
            budget: budget, initial: initial);

    /// <summary>One gate over several types' test documents together: their counts summed, judged once.</summary>
    internal static FieldGate PooledGate(List<FieldGate> gates, bool couldBeat)
    {
        var gate = Gated(gates.Sum(item => item.Documents), gates.Sum(item => item.PutRight), gates.Sum(item => item.TurnedWrong),
            gates.Sum(item => item.Unknown),
            gates.Aggregate(RuleTally.Zero, (sum, item) => sum + item.Rule),
            gates.Aggregate(RuleTally.Zero, (sum, item) => sum + item.InForce),
            gates.Aggregate(RuleTally.Zero, (sum, item) => sum + item.Delivered));
        // Against rules in force, the delivered answers must score at least what they did.
        return couldBeat && gate.Licensed && gate.Delivered.Score < gate.InForce.Score
            ? gate with { Licensed = false, Reason = "it delivers less than the rules in force" }
            : gate;
    }

    /// <summary>Values set against their examples' confirmed answers: right, wrong, or left blank.</summary>
    internal static OwnNameScore Score(IEnumerable<(string Value, SearchExample Example)> scored, string kind = "text")
    {
        int right = 0, wrong = 0, blank = 0;
        foreach (var (value, example) in scored)
        {
            if ((value ?? "").Trim().Length == 0) blank++;
            else if (example.Answers(value!, kind)) right++;
            else wrong++;
        }
        return new OwnNameScore(right, wrong, blank);
    }

    private static RuleTally Tally(IReadOnlyList<Verdict> verdicts) =>
        new(verdicts.Count(verdict => verdict == Verdict.Right), verdicts.Count(verdict => verdict == Verdict.Wrong),
            verdicts.Count(verdict => verdict is Verdict.Declined or Verdict.Seed));

    private static FieldGate Gated(int documents, int putRight, int turnedWrong, int unknown, RuleTally rule, RuleTally inForce,
        RuleTally delivered)
    {
        var gain = Score(putRight, turnedWrong);
        var reason = documents == 0 ? "no held-back test document"
            : gain < 0 ? $"a net loss on the test documents (gain {gain})"
            : rule.Score <= 0 ? "its rules score nothing above nothing on the test documents"
            : $"gain {gain} on {documents} test document(s)";
        return new FieldGate(documents, putRight, turnedWrong, 0, unknown, rule, inForce, delivered, gain,
            documents > 0 && gain >= 0 && rule.Score > 0, reason);
    }
}
