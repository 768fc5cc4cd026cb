namespace ZaldaRen.DocumentEngine;

/// <summary>
/// One helper's boundary decisions for a window of pages.
/// </summary>
internal sealed record HelperBoundaryResponse(
    bool Ok,
    string? UnitId = null,
    IReadOnlyList<SemanticBoundaryDecision>? Decisions = null,
    HelperExtractError? Error = null);
