/*
 * Limits training by how many candidates it tries and by elapsed time, using MaxValue to mark a
 * limit as unbounded.
 */
namespace ZaldaRen.DocumentEngine;

internal sealed record TrainingBudget(long Candidates, TimeSpan Time)
{
    internal static TrainingBudget OfTime(TimeSpan time) => new(long.MaxValue, time);

    internal static TrainingBudget OfCandidates(long candidates) => new(candidates, TimeSpan.MaxValue);

    internal bool IgnorePlateau { get; init; }

    internal static TrainingBudget Unlimited { get; } = new(long.MaxValue, TimeSpan.MaxValue);
}
