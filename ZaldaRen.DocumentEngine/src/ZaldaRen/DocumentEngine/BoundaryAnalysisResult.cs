using System.Collections.Generic;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Bounded boundary-analysis payload (ARCH-1 / ADR 0023).
/// </summary>
/// <param name="StartPages">0-based page indexes that begin a new document.</param>
/// <param name="Decisions">Per-seam boundary decisions (DOC-9 schema-driven).</param>
/// <param name="Starts">Per-start details for the detected document starts.</param>
public sealed record BoundaryAnalysisResult(
    IReadOnlyList<int> StartPages,
    IReadOnlyList<SemanticBoundaryDecision> Decisions,
    IReadOnlyList<BoundaryAnalysisStart> Starts);
