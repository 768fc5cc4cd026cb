using System.Text.Json.Serialization;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// One inverted boundary lesson, observed the way the rest of the stack is taught to see
/// learning: as a before and an after. <paramref name="Kind"/> says WHICH way the operator
/// corrected the earlier batch's draft — <c>Joined</c> (separate documents became one: a
/// boundary was restored) or <c>Split</c> (one document became several: a boundary was taken
/// away). <paramref name="PagesBefore"/> are the earlier batch's draft groups as applied;
/// <paramref name="PagesAfter"/> are that SAME batch's SAVED effective draft now — the operator's
/// correction read back as outcome rather than inferred.
/// </summary>
internal sealed record BoundaryLessonRegrouping(
    string BatchId,
    string CandidateId,
    string DecisionId,
    string Kind,
    IReadOnlyList<IReadOnlyList<int>> PagesBefore,
    IReadOnlyList<IReadOnlyList<int>> PagesAfter,
    string AppliedAt,
    string Outcome,
    string OutcomeAt);

/// <summary>
/// Boundaries a batch carried at 100% certainty and then lost, read from the signed base
/// record rather than the receipt: these were the analyser's near-perfect verdicts, so a
/// user deletion is that verdict contradicted — and, being signed, a trustworthy label for
/// one of the shapes the machine sees constantly. Pages are 0-indexed;
/// <paramref name="SeparateElsewhere"/> counts the draft's other boundaries at 100%.
/// </summary>
public sealed record BoundaryLookalikes(
    IReadOnlyList<int> Pages,
    int SeparateElsewhere);
