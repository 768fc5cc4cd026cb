using System.Collections.Generic;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The per-document visual feature for pages that do NOT carry the embedded
/// watermark: the document's page read as a <see cref="PageInkGrid"/>,
/// de-skewed to upright and reduced to 60 rows x 46 columns of ink coverage,
/// together with the skew it was read at and whether the document's type is
/// verified.
/// </summary>
public sealed record DocumentInkGrid(
    string DocumentId,
    string DocumentType,
    bool Verified,
    double SkewDegrees,
    IReadOnlyList<float> Grid);
