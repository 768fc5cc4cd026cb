namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Whether cloud delivery is paused, and why: the answer to the delivery-paused question.
/// </summary>
internal sealed record PauseStatus<TPaused, TReason>(TPaused Paused, TReason Reason);
