namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Judges, for one list field, whether the field's own reading should be kept over the value the
/// list keys from its source fields (<see cref="ListDelivery.OwnMode"/>): measured on the
/// confirmed answers where the two disagree, it is in force only when it puts answers right, loses
/// none, and pays on the held-back answers.
/// </summary>
internal static class ListAgreementLearning
{
    /// <summary>The fewest confirmed answers a lesson is judged on.</summary>
    private const int AnswersNeeded = 4;

    /// <summary>The mode of a field whose keyed value stands.</summary>
    internal const string KeyedMode = "keyed";

    internal static ListAgreementVerdict Judge(string type, string field, string source,
        IReadOnlyList<ListAgreementAnswer> answers, ListNames names, Func<string?, string, bool> same)
    {
        int disagree = 0, ownRight = 0, keyedRight = 0, putRight = 0, swapped = 0, turnedWrong = 0;
        int heldPutRight = 0, heldLost = 0, testRight = 0, testWrong = 0;
        List<string> misses = [];
        foreach (var answer in answers)
        {
            // Where the two agree, keeping the own reading changes nothing.
            if (string.Equals(answer.Own, answer.Keyed, StringComparison.Ordinal)) continue;
            disagree++;
            bool own = same(answer.Own, answer.Truth);
            bool keyed = same(answer.Keyed, answer.Truth);
            if (own) ownRight++;
            if (keyed) keyedRight++;
            if (own && !keyed)
            {
                putRight++;
                if (answer.HeldBack) heldPutRight++;
            }
            else if (keyed && !own)
            {
                turnedWrong++;
                misses.Add(answer.Document);
                if (answer.HeldBack) heldLost++;
            }
            else if (!own)
            {
                swapped++;
                if (answer.HeldBack) heldLost++;
            }
            if (answer.Slice == LearningSlice.Test)
            {
                if (own) testRight++;
                else testWrong++;
            }
        }
        string decision = answers.Count < AnswersNeeded ? $"Held: confirmed answers: {answers.Count}. A lesson needs {AnswersNeeded}."
            : turnedWrong > 0 ? $"Held: the field's own reading would lose {turnedWrong} right answer(s)."
            : putRight <= swapped ? "Held: it does not pay on the replay."
            : heldPutRight <= heldLost ? "Held: it changes nothing that pays on the held-back answers."
            : "";
        bool inForce = decision.Length == 0;
        return new ListAgreementVerdict(type, field, source, inForce, inForce ? ListDelivery.OwnMode : KeyedMode,
            answers.Count, disagree, ownRight, keyedRight, putRight, swapped, turnedWrong, testRight, testWrong,
            (testRight + 1d) / (testRight + testWrong + 2d),
            inForce ? $"In force: on {answers.Count} confirmed answers the field's own reading put {putRight} right and lost none." : decision,
            [])
        {
            Misses = misses,
        };
    }
}
