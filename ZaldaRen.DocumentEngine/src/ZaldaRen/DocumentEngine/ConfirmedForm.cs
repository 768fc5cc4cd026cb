namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Decides whether the operator's remembered corrections agree on one shape, behind two review
/// switches.
/// </summary>
internal static class ConfirmedForm
{
    // Fewer agreeing examples than this are too few to trust.
    private const int MinimumAgreeing = 3;

    internal const string AgreementSwitch = "Review__ConformAgreement";
    internal const string GuardSwitch = "Review__ConformGuard";

    // Both switches are off by default.
    internal static bool AgreementOn => ReviewSwitches.On(AgreementSwitch, fallback: false);

    /// <summary>
    /// Read on each access, so a change to the switch takes effect without restarting.
    /// </summary>
    internal static bool GuardOn => ReviewSwitches.On(GuardSwitch, fallback: false);

    /// <summary>The remembered corrections agree when at least three of them, and more than half, share one shape, and all read on the same number of lines and alike in holding a digit or not.</summary>
    internal static bool Agrees(IReadOnlyList<string> examples)
    {
        // Under three examples no shape can reach the minimum; returning early also keeps Max off
        // an empty group list.
        if (examples.Count < MinimumAgreeing)
            return false;

        // The size of the largest group of examples sharing one shape, e.g. shapes A, A, A, B
        // gives 3.
        var agreeing = examples.GroupBy(AnswerComparison.Shape, StringComparer.Ordinal).Max(group => group.Count());
        // With 3 of 5 agreeing, 6 > 5 passes; 3 of 6 gives 6 > 6 and fails, so a tie never agrees.
        return agreeing >= MinimumAgreeing
            && agreeing * 2 > examples.Count // a tie could not be remembered
            && examples.Select(Lines).Distinct().Count() == 1
            && examples.Select(example => example.Any(char.IsDigit)).Distinct().Count() == 1;
    }

    /// <summary>How many lines the answer reads on: every example must read the same number.</summary>
    private static int Lines(string value) => value.Trim().Split('\n').Length;
}
