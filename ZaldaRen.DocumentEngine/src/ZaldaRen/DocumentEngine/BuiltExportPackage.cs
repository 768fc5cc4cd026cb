namespace ZaldaRen.DocumentEngine;

/// <summary>Files written for one exported document.</summary>
/// <param name="Directory">Package directory.</param>
/// <param name="PdfPath">Exported PDF path.</param>
/// <param name="OcrPath">Exported OCR JSON path.</param>
/// <param name="MetadataPath">Exported metadata path.</param>
/// <param name="Artifacts">Every artifact in the package.</param>
internal sealed record BuiltExportPackage(
    string Directory,
    string PdfPath,
    string OcrPath,
    string MetadataPath,
    IReadOnlyList<ExportArtifact> Artifacts);
