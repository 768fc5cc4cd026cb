namespace ZaldaRen.DocumentEngine;

/// <summary>Whether delivery is paused, and why, as the desktop asks for it.</summary>
internal sealed record PauseStatus<TPaused, TReason>(TPaused Paused, TReason Reason);
