namespace ZaldaRen.DocumentEngine;

// A frozen read's plan together with its retained-original coverage counts - how many original words are
// checked, left out, or riding with something that is (ValueOnlyFinals) - so the two can never diverge.
internal sealed record FrozenReadingPlan(
    string Target,
    DedicatedFieldPlan? Plan,
    int Checked,
    int LeftOut,
    int UnidentifiedFinals,
    int FencedByValue,
    int ValueOnlyFinals,
    int UnfencedFinals
)
{
    /// <summary>
    /// A blank plan with every count zero and no target, for reads that have nothing planned.
    /// </summary>
    internal static readonly FrozenReadingPlan Empty =
        new("", null, 0, 0, 0, 0, 0, 0);

    internal static FrozenReadingPlan Of(string target, DedicatedFieldPlan? plan, RetainedOriginalCoverage coverage) =>
        new(target, plan, coverage.Checked, coverage.LeftOut, coverage.UnidentifiedFinals,
            coverage.FencedByValue, coverage.ValueOnlyFinals, coverage.UnfencedFinals);

    /// <summary>
    /// Overwrites all six coverage counts on the given object, restoring exactly the frozen
    /// snapshot rather than adding to existing values.
    /// </summary>
    internal void CopyTo(RetainedOriginalCoverage coverage)
    {
        coverage.Checked = Checked;
        coverage.LeftOut = LeftOut;
        coverage.UnidentifiedFinals = UnidentifiedFinals;
        coverage.FencedByValue = FencedByValue;
        coverage.ValueOnlyFinals = ValueOnlyFinals;
        coverage.UnfencedFinals = UnfencedFinals;
    }
}
