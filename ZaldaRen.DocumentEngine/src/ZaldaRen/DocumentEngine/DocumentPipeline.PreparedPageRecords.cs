/*
 * Declares immutable records that carry page and document data through the pipeline: rasterized
 * pages with their source position and deskew angle, reused or stored page drawings, OCR lines
 * with their geometry, a bootstrap field schema, and the classification state bundled with its OCR
 * inputs.
 */
namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline : IDisposable
{
    internal sealed record PreparedDiscoveryClassificationState(
        IReadOnlyList<PageResult> Pages,
        IReadOnlyList<string> ImagePaths,
        string OcrText,
        SemanticWorkContext Context,
        SemanticExtractionClient.DiscoveryClassificationState Classification);
    private sealed record FastBootstrapSchema(
        string DocumentType,
        IReadOnlyList<string> ScalarFields,
        IReadOnlyList<string> LineItemFields)
    {
        internal IReadOnlyDictionary<string, string>? FieldKinds { get; init; }
        internal IReadOnlyDictionary<string, string>? FieldDescriptions { get; init; }
        /// <summary>
        /// An explicit FieldKinds map is used alone, so a field missing from it becomes "text"
        /// rather than being inferred from its name; inference runs only when no map is set.
        /// </summary>
        internal string Kind(string field) => FieldKinds != null ? FieldKinds.GetValueOrDefault(field, "text") : InferFastBootstrapFieldKind(field);
    }

    private sealed record DrawnSource(
        IReadOnlyList<(string ImagePath, double DeskewDegrees)> Pages,
        bool Reused,
        string Warning,
        bool Stored = false);

    /// <summary>
    /// Analysis calls PageDeskew.Analyse on PagePath at every access and caches nothing, so
    /// repeated reads repeat the disk work.
    /// </summary>
    private sealed record RasterizedPage(
        string SourcePath,
        string SourceName,
        int SourcePageNumber,
        string PagePath,
        int BatchPageNumber,
        double DeskewDegrees = 0,
        int SourceOccurrenceIndex = -1,
        bool ForceDocumentStart = false,
        int? DurableBatchPageNumber = null,
        string SourceOccurrenceId = "")
    {
        /// <summary>The straightening look at the page as it now stands on disk.</summary>
        internal PageDeskew.PageAnalysis Analysis => PageDeskew.Analyse(PagePath);
    }

    internal sealed partial record PositionedOcrLine(
        string Text,
        int Left,
        double CenterX,
        double CenterY,
        int Height,
        int Width,
        double? BoxSlope,
        int SourceIndex = -1);
}
