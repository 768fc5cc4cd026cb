/*
 * Groups candidate readings for one OCR line index, optionally naming related lines.
 */
namespace ZaldaRen.DocumentEngine;

public sealed record OcrAlternativeGroup(
    int LineIndex,
    IReadOnlyList<OcrAlternative> Readings,
    IReadOnlyList<int>? RelatedLineIndexes = null);
