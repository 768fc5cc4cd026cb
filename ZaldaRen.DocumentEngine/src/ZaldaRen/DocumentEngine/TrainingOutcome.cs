using System.Collections.Generic;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The frozen candidate and the accounting of the training stage that produced it.
/// </summary>
/// <param name="Best">The frozen candidate.</param>
/// <param name="State">Every decision this stage retained — accepted and rejected both.</param>
/// <param name="Stop">Why the stage stopped; <c>yielded</c> names a stop this stage cannot own.</param>
/// <param name="Steps">Completed rounds this invocation.</param>
/// <param name="CandidatesTried">Candidates generated this invocation.</param>
/// <param name="Seconds">Wall time this invocation.</param>
internal sealed record TrainingOutcome(
    IReadOnlyList<SearchedRule> Best,
    FieldSearchState State,
    string Stop,
    int Steps,
    long CandidatesTried,
    double Seconds)
{
    /// <summary>The training split.</summary>
    public RuleTally Train { get; init; } = RuleTally.Zero;

    /// <summary>The validation split.</summary>
    public RuleTally Validation { get; init; } = RuleTally.Zero;

    /// <summary>Diagnostic only — never a training signal.</summary>
    public IReadOnlyDictionary<string, int> Errors { get; init; } = new Dictionary<string, int>();

    public bool Yielded => Stop == "yielded";

    /// <summary>
    /// Model judgments consumed this invocation.
    /// </summary>
    public long Judgments { get; init; }

    /// <summary>
    /// Definitions already settled and remembered by this process.
    /// </summary>
    public long Remembered { get; init; }
}

/// <summary>
/// A field's training <i>and release</i> outcome.
/// <para>
/// A field gate makes a change to <i>one</i> field eligible without weakening a whole-master answer.
/// </para>
/// </summary>
/// <param name="Documents">Number of documents measured.</param>
/// <param name="PutRight">Facts the candidate put right. This is its only gain.</param>
/// <param name="TurnedWrong">Facts it turned wrong.</param>
/// <param name="OtherChanges">Changes outside this field's own target.</param>
/// <param name="Unknown">Scorer abstentions.</param>
/// <param name="Rule">This field's rules, on the same splits.</param>
/// <param name="InForce">This candidate's rules over the other fields' in-force rules.</param>
/// <param name="Delivered">The whole delivered rule set — in-force plus the candidate.</param>
/// <param name="Gain">This field's own gain.</param>
/// <param name="Licensed">Whether the change may ship.</param>
/// <param name="Reason">Why the gate decided as it did.</param>
internal sealed record FieldGate(
    int Documents,
    int PutRight,
    int TurnedWrong,
    int OtherChanges,
    int Unknown,
    RuleTally Rule,
    RuleTally InForce,
    RuleTally Delivered,
    int Gain,
    bool Licensed,
    string Reason)
{
    /// <summary>Scorer abstentions that would have counted as wrong.</summary>
    public int UnknownWrong { get; init; }
}

internal sealed record FieldTrainingDecision(
    BarrageOutcome Outcome,
    TrainingOutcome Training,
    FieldGate Gate,
    int Train,
    int Validation,
    int Test);
