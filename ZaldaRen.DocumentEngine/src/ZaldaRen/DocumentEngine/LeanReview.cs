using ZaldaRen.DocumentEngine;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The review pass's lean mode: a smaller prompt carrying a few example strings per field, under
/// <c>Review__Lean</c>. It also sets the budget a review read is given.
/// </summary>
internal static class LeanReview
{
    /// <summary>
    /// The switch that turns the lean pass off and restores the set-of-fields prompt whole.
    /// It applies per run and per setup, like every review switch.
    /// </summary>
    internal const string Switch = "Review__Lean";

    /// <summary>
    /// The switch for the lean pass's row tuples: each printed row comes back as description,
    /// quantity, unit price and amount.
    /// </summary>
    internal const string RowTupleSwitch = "Review__RowTuple";

    /// <summary>The most example strings a field can carry into the lean window.</summary>
    internal const int ExamplesPerField = 3;

    /// <summary>One side of the budget the vision encoder is meant around: one token per this many pixels.</summary>
    internal const int ImageTokenSide = 32;

    /// <summary>The fleet's decode rate for the reviewer, in tokens per second.</summary>
    internal const double DecodeTokensPerSecond = 15.0;

    /// <summary>The fleet's encode rate for the same reviews, in tokens per second.</summary>
    internal const double PrefillTokensPerSecond = 600.0;

    /// <summary>The one value every derived deadline is capped at.</summary>
    internal static readonly TimeSpan Ceiling = TimeSpan.FromMinutes(10);

    /// <summary>Whether the pass sends the lean prompt. It is on unless the switch says otherwise.</summary>
    internal static bool Enabled => ReviewSwitches.On(Switch, true);

    /// <summary>Whether the lean pass returns each printed row's description, quantity, unit price and amount.</summary>
    internal static bool RowTuple => Enabled && ReviewSwitches.On(RowTupleSwitch, true);

    /// <summary>
    /// The examples a pass reads this run. A field with nothing to show has no entry. The others
    /// keep at most three distinct, non-blank examples, taken in ordinal order, so the window holds
    /// the same examples from run to run.
    /// </summary>
    internal static IReadOnlyDictionary<string, IReadOnlyList<string>> Snapshot(IReadOnlyDictionary<string, IReadOnlyList<string>> examples) => examples
        .Where(pair => pair.Value.Count > 0)
        .ToDictionary(pair => pair.Key, pair => (IReadOnlyList<string>)pair.Value
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)
            .Take(ExamplesPerField)
            .ToList(), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The image tokens budgeted for an image of width×height: each side is rounded to its multiple
    /// of 32, and the two are multiplied.
    /// </summary>
    internal static int ImageTokens(int width, int height) => Side(width) * Side(height);

    /// <summary>
    /// One side rounded to the nearest multiple of <see cref="ImageTokenSide"/>, never below one, so
    /// a thin crop still costs a token's side.
    /// </summary>
    private static int Side(int pixels) => Math.Max(1, (int)Math.Round(pixels / (double)ImageTokenSide, MidpointRounding.AwayFromZero));

    /// <summary>
    /// The wall-clock deadline for a review read of this much text: 1.5 times the prefill and decode
    /// the pass is due, plus 30 seconds, capped at <see cref="Ceiling"/>. The rates are the fleet
    /// constants above, never any machine's own.
    /// </summary>
    internal static TimeSpan Deadline(int promptTokens, int maxTokens) =>
        TimeSpan.FromSeconds(Math.Min(1.5 * (promptTokens / PrefillTokensPerSecond + maxTokens / DecodeTokensPerSecond) + 30, Ceiling.TotalSeconds));
}

/// <summary>
/// One reading of a review switch from the environment. "true" (in any case) or "1" turns it on.
/// An absent or blank switch reads as its default.
/// </summary>
internal static class ReviewSwitches
{
    /// <summary>
    /// An unset or whitespace-only variable yields the fallback, but any other text reads as off
    /// unless it is "true" in any case or exactly "1", so "yes" or "on" turn a switch off.
    /// </summary>
    internal static bool On(string name, bool fallback)
    {
        // Trimming lets " 1 " or "TRUE\n" count as on.
        var text = Environment.GetEnvironmentVariable(name)?.Trim();
        return text is { Length: > 0 } ? text.Equals("true", StringComparison.OrdinalIgnoreCase) || text == "1" : fallback;
    }
}
