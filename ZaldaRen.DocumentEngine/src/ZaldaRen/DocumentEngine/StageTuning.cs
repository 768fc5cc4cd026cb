namespace ZaldaRen.DocumentEngine;

/// <summary>
/// One stage's tuning on this machine: the fastest shape, the shape a batch starts at, and the
/// trials behind them.
/// </summary>
internal sealed record StageTuning(
    string Stage,
    StageKnobs Best,
    StageKnobs Start,
    int RetuneAfterDocuments,
    string Unit,
    long? PeakMemoryBytes,
    double? CpuPercent,
    long? ProcessCommitPeakBytes,
    IReadOnlyList<StageTrial> Trials,
    string Source,
    string? DrillDownVia,
    DateTimeOffset? MeasuredAt)
{
    /// <summary>A stage always keeps one worker.</summary>
    internal int MinWorkers => 1;

    /// <summary>The widest the stage may run: its chosen shapes, or the widest exact trial.</summary>
    internal int MaxWorkers => Math.Max(Math.Max(Best.Workers, Start.Workers),
        Trials.Where(ParallelismSearch.Qualifies).Select(trial => trial.Workers).DefaultIfEmpty(1).Max());
}
