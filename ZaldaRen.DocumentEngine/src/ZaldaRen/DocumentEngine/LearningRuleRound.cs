/*
 * Records each proposal round and its attempts; an attempt pairs an instruction with the training
 * readings it produced, plus an optional table reading plan.
 */
namespace ZaldaRen.DocumentEngine;

internal sealed record LearningRuleRound(string ModelIdentity, string Contract,
    IReadOnlyList<LearningRuleProposal> Candidates, IReadOnlyList<LearningRuleAttempt> Attempts)
{
    public int VisualPagesReviewed { get; init; }
    public int VisualPagesReused { get; init; }
}

internal sealed record LearningRuleAttempt(string Instruction, IReadOnlyList<LearningRuleReading> TrainingReadings)
{
    public TableReadingPlan? TableReadingPlan { get; init; }
}
