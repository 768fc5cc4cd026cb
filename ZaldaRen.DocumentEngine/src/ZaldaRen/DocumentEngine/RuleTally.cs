namespace ZaldaRen.DocumentEngine;

/// <summary>
/// A rule's tally against the person's own answers: the readings it got right, got wrong
/// and declined, and the Score that weighs right against wrong.
/// </summary>
internal sealed record RuleTally(int Right, int Wrong, int Declined)
{
    /// <summary>
    /// The additive identity, so tallies can be summed starting from it.
    /// </summary>
    internal static RuleTally Zero { get; } = new(0, 0, 0);

    public int Score => RuleSearch.Score(Right, Wrong);

    public static RuleTally operator +(RuleTally a, RuleTally b) =>
        new(a.Right + b.Right, a.Wrong + b.Wrong, a.Declined + b.Declined);
}
