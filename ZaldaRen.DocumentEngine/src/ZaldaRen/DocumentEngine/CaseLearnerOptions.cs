// =============================================================================
// CaseLearnerOptions.cs — The knobs on the whole stack, one record.
// =============================================================================
namespace ZaldaRen.DocumentEngine;

/// <summary>The stack's knobs. <see cref="Default"/> holds the standard values.</summary>
/// <param name="Folds">K-fold stacking for every layer's training set.</param>
/// <param name="WordEpochs">Training epochs for each fold's word model.</param>
/// <param name="FactRounds">Training rounds for the fact model.</param>
/// <param name="JudgeRounds">Training rounds for the judge model.</param>
/// <param name="WrongCostsRight">How much a wrong answer weighs against a right one.</param>
/// <param name="SpotlightSize">How many of the biggest pairs get the joint Spotlight model.</param>
/// <param name="Seed">The layers' init seeds and the folds' shuffle.</param>
public sealed record CaseLearnerOptions(
    int Folds = 4,
    int WordEpochs = 10,
    int FactRounds = 80,
    int JudgeRounds = 50,
    double WrongCostsRight = 4.0,
    int SpotlightSize = 128,
    int Seed = 17)
{
    /// <summary>
    /// Built once and shared by every caller that takes the defaults; a record is immutable, so
    /// derive variants with a `with` expression rather than changing this instance, and each
    /// derived copy keeps every unspecified value from here, such as Seed 17 and four folds.
    /// </summary>
    public static readonly CaseLearnerOptions Default = new();
}
