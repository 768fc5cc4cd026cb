using System.Text.Json.Serialization;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Where on a page one field's value reads, learned as page-relative evidence the same way
/// <see cref="PageHypotheses"/> learns it — but about one field, not the document as a whole.
///
/// Measured on held-back long documents: PutRight is the evidence order's reads of the value's
/// page that the head and tail order missed; TurnedWrong is the reads it missed that head and
/// tail made; BothRead is the documents both orders read. <see cref="Adopted"/> needs
/// HeldBack ≥ 3 with PutRight − 4 × TurnedWrong ≥ 1; <see cref="Decision"/> and
/// <see cref="Summary"/> say which way it went and why.
/// </summary>
internal sealed record FieldPagePrior
{
    public IReadOnlyList<string> Words { get; init; } = [];
    public IReadOnlyList<string> Labels { get; init; } = [];
    /// <summary>The value's shapes (numeric, currency, ordinal, email...) on the pages it read.</summary>
    public IReadOnlyList<string> Shapes { get; init; } = [];
    public string Occurrence { get; init; } = "any";
    /// <summary>Examples of this field found on train.</summary>
    public int Examples { get; init; }
    public int Answers { get; init; }
    /// <summary>Answers that cited their own page.</summary>
    public int Cited { get; init; }

    public int HeldBack { get; init; }
    public int PutRight { get; init; }
    public int TurnedWrong { get; init; }
    public int BothRead { get; init; }

    /// <summary>The run the numbers were measured in.</summary>
    public string LearnedAt { get; init; } = "";

    /// <summary>Adopted when the evidence order is net better over enough held-back long documents.</summary>
    [JsonIgnore]
    public bool Adopted =>
        HeldBack >= 3
        && PutRight - 4 * TurnedWrong >= 1;

    /// <summary>One line carrying the numbers the adoption line is computed from.</summary>
    [JsonIgnore]
    public string Decision
    {
        get
        {
            // With no words or labels there is nothing to order pages by, so the counts shown are
            // only the training ones and the held-back numbers are left out.
            if (Words.Count == 0 && Labels.Count == 0)
                return $"nothing learned: {Answers} answer(s), {Cited} citing their page, {Examples} found on train; no words or labels set this field's pages apart";
            // Each miss costs four gains, so adopting needs four times as many rescued documents
            // as lost ones; for example, 5 put right against 1 turned wrong gives a net of 1,
            // which is enough.
            var net = PutRight - 4 * TurnedWrong;
            var gate = $"{PutRight} put right − {4}×{TurnedWrong} turned wrong = {net}, needs ≥ 1";
            // The net gate only decides the outcome once at least three held-back documents were
            // measured, which matches Adopted.
            if (HeldBack >= 3)
                return $"{(Adopted ? "adopted" : "held")}: {gate}, on {HeldBack} held-back long documents";
            // Below three held-back documents the rule stays held whatever the net, and the gate
            // is still shown for context.
            return $"held: {HeldBack} held-back long document(s), needs ≥ {3} ({gate})";
        }
    }

    /// <summary>
    /// Reads the same counts as Decision, phrased for a person; BothRead has no part in adoption.
    /// </summary>
    [JsonIgnore]
    public string Summary => $"{(Adopted ? "adopted" : "held")}: on {HeldBack} held-back long documents the evidence order read the " +
        $"value's page first on {PutRight} that head and tail missed, missed {TurnedWrong} it read, and both read {BothRead}";
}

internal sealed record FieldPageExample(
    IReadOnlyList<PageResult> Pages, string Answer, int? CitedPage, LearningSlice Slice);
