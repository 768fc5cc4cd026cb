namespace ZaldaRen.DocumentEngine;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

/// <summary>A human answer that is a table's items rather than one value — the rows every
/// value list in the source has always been.</summary>
/// <param name="Rows">The items, in the order the asker enumerated them.</param>
/// <param name="Description">How the user described the list — SAVED as the OUTCOME ROW's
/// sentence, on the across-the-source call: a source that never wrote one down has nothing to
/// cite, and the provenance that says a list was disclosed must carry the words it was
/// disclosed in. Null on a source-read list, which has a passage of its own.</param>
internal sealed record IntakeTableAnswer(
    IReadOnlyList<SemanticLineItem> Rows,
    string? Description);

/// <summary>The user's answer for ONE list field, as <see cref="AnswerAndCheckList"/> returned it
/// — the human side of a field that needed one, sorted the way a batch split needs it. Built on
/// the caller's thread because it does the prompting; the lists are in the manifest's order,
/// which is what keeps the parallel prompts from jumbling the user's answering order.</summary>
/// <param name="Answered">Fields the human answered, with their rows and their description of
/// how the list was enumerated — the rows are then READ back once, before continuing.</param>
/// <param name="Declined">Fields resolved somewhere other than here — the SOURCE has now made
/// truer than it read, and the asker has been (re)run over everything still unresolved; or, on
/// the within-the-source leg, raw text the recovery somewhere else turns out to hold. Either way
/// the field needs no human answer and no follow-the-better — there is no second workbook value
/// to follow.</param>
/// <param name="Disagreed">Fields whose SOURCE has no table at all but whose WORKBOOK cell is one
/// — the within-the-source call does not apply and the human was asked. Empty on the across-
/// the-source calls, whose only wrong reads are right digits in the wrong order.</param>
/// <param name="CheckFailed">Fields on which the two sides collided but the disagreement
/// re-derivation could not be judged (empty, or NOT the value disagreement) — the conflict has
/// had no resolution, so the mismatch count already owns these: under -ci the run stops rather
/// than ship the workbook's value or an unjudged source parse.</param>
internal sealed record IntakeFieldOutcome(
    IReadOnlyList<FieldResult> Answered,
    IReadOnlyList<string> Declined,
    IReadOnlyList<string> Disagreed,
    IReadOnlyList<string> CheckFailed)
{
    /// <summary>The outcome of a call that had nothing to do — what every badly-shaped manifest
    /// gets, so a caller never branches on null.</summary>
    internal static IntakeFieldOutcome None { get; } = new(
        Array.Empty<FieldResult>(),
        Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>());
}
