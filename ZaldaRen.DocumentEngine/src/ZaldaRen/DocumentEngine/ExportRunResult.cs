namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Result for one resumable export invocation.
/// </summary>
public sealed record ExportRunResult(
    int Considered,
    int Frozen,
    int Exported,
    int Held,
    int Failed,
    IReadOnlyList<string> Blockers,
    IReadOnlyList<ExportDocumentSummary>? Documents = null)
{
    /// <summary>The documents the run reports on; empty when it reached none.</summary>
    public IReadOnlyList<ExportDocumentSummary> Documents { get; init; } = Documents ?? [];
}
