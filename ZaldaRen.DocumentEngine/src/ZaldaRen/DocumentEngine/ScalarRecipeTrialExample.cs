/*
 * Pairs a trial page with its truth and baseline value; InScope defaults to true.
 */
namespace ZaldaRen.DocumentEngine;

internal sealed record ScalarRecipeTrialExample(
    string Original, PageResult Page, string Truth, string BaselineValue, bool BaselineAccepted)
{
    public bool InScope { get; init; } = true;
}
