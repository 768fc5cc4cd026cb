using System.Collections.Generic;
using System.Linq;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The validation protocol, isolated from the engine, so that every caller computes
/// the held-out score by the same code.
/// </summary>
public static class HeldOut
{
    /// <summary>
    /// Split an ordered answer set into its adapt-on prefix and held-out suffix, or
    /// null when there are not enough answers to hold any out: the empty split
    /// carries no claim, so the caller must say it had nothing rather than score it.
    /// </summary>
    /// <remarks>
    /// The suffix is a quarter of each set with a floor of <paramref name="minimumHeldOut"/>.
    /// The floor keeps the suffix worth scoring.
    ///
    /// The order must be stable across runs: this takes the prefix and the suffix, so
    /// which answers are held out is decided by the answer set's order alone.
    /// </remarks>
    public static (IReadOnlyList<T> Adapt, IReadOnlyList<T> HeldOut)? Split<T>(IReadOnlyList<T> answers, int minimumHeldOut)
    {
        // A quarter of the answers, rounded down, with a floor. For 20 answers and a floor of 3,
        // five are held out and 15 adapt.
        var heldOutCount = System.Math.Max(minimumHeldOut, answers.Count / 4);
        // Null also when the held-out part would take every answer, leaving nothing to adapt on.
        return answers.Count <= heldOutCount
            ? null
            : ([.. answers.Take(answers.Count - heldOutCount)],
               [.. answers.Skip(answers.Count - heldOutCount)]);
    }
}
