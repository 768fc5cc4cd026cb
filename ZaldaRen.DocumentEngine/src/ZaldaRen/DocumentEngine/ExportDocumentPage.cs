namespace ZaldaRen.DocumentEngine;

/// <summary>
/// One page of export-document summaries.
/// </summary>
public sealed record ExportDocumentPage(
    IReadOnlyList<ExportDocumentSummary> Documents,
    int Offset,
    int Limit,
    int Total,
    int ActiveTotal,
    int NeedsAttentionTotal);
