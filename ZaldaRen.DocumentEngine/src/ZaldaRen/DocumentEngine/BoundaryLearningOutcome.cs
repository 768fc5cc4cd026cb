namespace ZaldaRen.DocumentEngine;

/// <summary>
/// What one boundary-profile learning run came to: its outcome, the experiment behind it, the
/// cascade comparison when a validated winner was compared, and the counts of confirmed
/// boundaries checked and batches skipped.
/// </summary>
internal sealed record BoundaryLearningOutcome(
    string Outcome,
    BoundaryDocumentExperimentResult Experiment,
    BoundaryConfigurationMeasurement? Comparison = null)
{
    public string? EvidenceKey { get; init; }
    public BoundaryLessonOpenWork? OpenWork { get; init; }
    public int CheckedConfirmed { get; init; }
    public int SkippedBatches { get; init; }
    public int SkippedConfirmed { get; init; }
}
