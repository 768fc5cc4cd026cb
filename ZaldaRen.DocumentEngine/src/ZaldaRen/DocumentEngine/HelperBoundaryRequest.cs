namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Helper boundary-classification ask. The coordinator sends the
/// document-type schemas plus the page results of a filing and asks a helper
/// to classify the filing's boundaries.
///
/// UnitId ties a result to its request so a silent-then-late helper answer
/// cannot be attributed to the next filing.
/// </summary>
internal sealed record HelperBoundaryRequest(
    string UnitId,
    IReadOnlyList<DocumentTypeSchema> DocumentTypes,
    IReadOnlyList<PageResult> Pages);
