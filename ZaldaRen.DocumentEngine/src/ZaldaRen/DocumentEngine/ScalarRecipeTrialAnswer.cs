/*
 * Holds one trial's outcome: truth, baseline and recipe values, correctness and acceptance before
 * and after, and the execution result.
 */
namespace ZaldaRen.DocumentEngine;

internal sealed record ScalarRecipeTrialAnswer(
    string Original, string Truth, string BaselineValue, string RecipeValue, string Branch,
    bool BeforeRight, bool BeforeAccepted, bool AfterRight, bool AfterAccepted, bool Claimed,
    bool AdverseDependentChange, ScalarRecipeResult Execution)
{
    public string PageSnapshot { get; init; } = "";
}
