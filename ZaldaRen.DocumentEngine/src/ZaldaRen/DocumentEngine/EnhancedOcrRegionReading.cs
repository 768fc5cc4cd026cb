/*
 * Immutable record with value equality that groups one reading's text, source, confidence, integer
 * region list and geometry kind.
 */
using ZaldaRen.DocumentEngine;

namespace ZaldaRen.DocumentEngine;

internal sealed record EnhancedOcrRegionReading(
    string Source,
    string Text,
    double Confidence,
    IReadOnlyList<int> Region,
    string GeometryKind);
