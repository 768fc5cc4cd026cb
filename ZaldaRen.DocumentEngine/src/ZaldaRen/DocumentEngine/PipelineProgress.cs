/*
 * Holds one pipeline progress report as an immutable record; updating it means creating a new
 * instance, such as with a with-expression.
 */
namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Only Stage, Completed and Total must be given; every other field defaults to zero, null or
/// false.
/// </summary>
public sealed record PipelineProgress(
    string Stage,
    int Completed,
    int Total,
    string? SourceName = null,
    int PageCount = 0,
    int BarcodeCount = 0,
    int DocumentCount = 0,
    IReadOnlyList<string>? DocumentTypes = null,
    int FieldCount = 0,
    int LineItemCount = 0,
    long ElapsedMilliseconds = 0,
    long StageElapsedMilliseconds = 0,
    PipelineActivity? Activity = null,
    DocumentResult? CompletedDocument = null,
    int CompletedPageCount = 0,
    bool BenchmarkLocalCompletion = false,
    string? BenchmarkBatchId = null,
    bool Heartbeat = false,
    string? Phase = null,
    long PhaseElapsedMilliseconds = 0,
    long QuietMilliseconds = 0);
