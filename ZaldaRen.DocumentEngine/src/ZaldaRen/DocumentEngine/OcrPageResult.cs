/*
 * Carries one page's OCR output: engine, orientation, text, confidence, lines, words and timing.
 */
namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Optional members default to zero, false, the standard profile or null, so callers set only what
/// applies.
/// </summary>
public sealed record OcrPageResult(
    OcrEngineInfo Engine,
    int OrientationDegrees,
    string Text,
    double Confidence,
    IReadOnlyList<OcrLine> Lines,
    IReadOnlyList<OcrWord> Words,
    double ElapsedMilliseconds,
    double OrientationConfidence = 0,
    bool Blank = false,
    string OcrProfile = "standard",
    IReadOnlyList<OcrAlternativeGroup>? OcrAlternatives = null,
    IReadOnlyList<OcrRegionReading>? OcrRecovery = null,
    string? OrientationUnchecked = null);
