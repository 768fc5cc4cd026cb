namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline
{
    /// <summary>
    /// What one reading of a document comes to under its type: the header fields, the line items and
    /// the findings the checks raised on them.
    /// </summary>
    internal sealed record SchemaExtraction(
        IReadOnlyList<FieldResult> Fields,
        IReadOnlyList<LineItemRow> LineItems,
        IReadOnlyList<ValidationFinding> Findings);
}
