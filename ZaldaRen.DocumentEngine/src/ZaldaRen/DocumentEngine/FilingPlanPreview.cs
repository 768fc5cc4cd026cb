
namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Batch-level collision-free filing preview.
/// </summary>
public sealed record FilingPlanPreview(
    int Documents,
    int Valid,
    int Invalid,
    int ExactCollisions,
    IReadOnlyList<FilingPlanPreviewItem> Examples,
    IReadOnlyList<FilingDiagnostic> Diagnostics);

/// <summary>
/// One selected filing plan preview.
/// </summary>
public sealed record FilingPlanPreviewItem(
    string DocumentId,
    string DocumentType,
    IReadOnlyList<string> Folders,
    string PreferredBaseName,
    IReadOnlyList<FilingDiagnostic> Diagnostics);

/// <summary>
/// Geometry declaration written beside a compatibility PDF.
/// </summary>
public sealed record PageExportGeometry(
    int PixelWidth,
    int PixelHeight,
    double DpiX,
    double DpiY,
    IReadOnlyList<double> SourceToPdf);
