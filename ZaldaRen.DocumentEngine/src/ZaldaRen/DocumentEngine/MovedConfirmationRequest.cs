namespace ZaldaRen.DocumentEngine;

/// <summary>The confirmation request: the version root it judges, and whether the
/// judged confirmation commits.</summary>
public sealed record MovedConfirmationRequest(string OldRoot, bool Apply = false);
