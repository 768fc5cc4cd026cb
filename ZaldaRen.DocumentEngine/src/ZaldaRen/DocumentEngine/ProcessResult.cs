namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Result of one batch run. The optional parameters default to null, so a run that skips a stage
/// leaves that part absent rather than empty or zero.
/// </summary>
public sealed record ProcessResult(
    string BatchId,
    DateTimeOffset StartedAt,
    DateTimeOffset CompletedAt,
    IReadOnlyList<DocumentResult> Documents,
    IReadOnlyList<string> Warnings,
    PipelineTimings? Timings = null,
    JobBootstrapProposal? BootstrapProposal = null,
    HelperDispatchReport? HelperDispatch = null,
    IReadOnlyList<HelperDispatchReport>? HelperStages = null,
    string? WorkspaceProjection = null,
    IReadOnlyList<string>? LoadedDocumentIds = null,
    WaveRecovery? Recovery = null,
    int? BlankPagesRemoved = null)
{
    /// <summary>
    /// Blank pages discarded at this run's document boundary and held for the
    /// next run. Internal: a non-document housekeeping concern, not emitted in
    /// any report.
    /// </summary>
    internal IReadOnlyList<PageResult>? RemovedBoundaryPages { get; init; }

    /// <summary>
    /// Null when the run did not count consumed sources, as distinct from zero counted.
    /// </summary>
    public int? ConsumedSourceCount { get; init; }

    /// <summary>
    /// Null when no refresh count was recorded for this run.
    /// </summary>
    public int? SchemaRefreshRemaining { get; init; }

    public RereadStopped? RereadStopped { get; init; }
}
