/*
 * Records text read within one search region, with source, confidence and revision.
 */
namespace ZaldaRen.DocumentEngine;

public sealed record OcrRegionReading(
    string Source,
    string Text,
    double Confidence,
    OcrBox SearchRegion,
    string Revision);
