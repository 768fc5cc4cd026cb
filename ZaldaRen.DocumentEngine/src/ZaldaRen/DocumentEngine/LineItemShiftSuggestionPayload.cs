namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The payload a confirmed line-item shift suggestion carries when it is what
/// put that job in <c>Rules/Disagreements/</c>: a row whose columns do not line
/// up with the table's header, so <c>LineItemShift.TryRepair</c> could not
/// place its trailing amounts. Recorded where that row was decided — the
/// extraction that produced the capture — so the shift applies only to the one
/// table that needs it.
/// </summary>
public sealed record LineItemShiftSuggestionPayload(
    string TypeId,
    string FieldId);
