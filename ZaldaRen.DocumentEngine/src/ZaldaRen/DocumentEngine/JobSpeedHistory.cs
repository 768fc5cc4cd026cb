
namespace ZaldaRen.DocumentEngine;
/// <summary>
/// One job's measurement history — the rate of each completed batch, in the order
/// the run completed them.
/// </summary>
public sealed record JobSpeedHistory(
    string JobId,
    bool EnoughToTrend,
    IReadOnlyList<JobSpeedPoint> Batches);

/// <summary>
/// Every completed batch's measured rate, split by the stage that measured it.
/// A rate is the work a stage did over the time it spent doing it.
/// </summary>
public sealed record RecordedStageRates(
    RecordedStageRate Rasterization,
    RecordedStageRate Recognition,
    RecordedStageRate BarcodeAcrossLanes,
    RecordedStageRate Extraction);

/// <summary>
/// One completed batch's measured rate, kept apart from every other rate.
/// </summary>
public sealed record RecordedStageRate(
    string BatchId,
    DateTimeOffset CompletedAt,
    int Pages,
    double PagesPerMinute)
{
    /// <summary>
    /// Converts this batch's rate into a MeasuredRate tagged with the caller's source label. The
    /// arguments are positional, so their order must follow MeasuredRate's constructor: rate, then
    /// pages, then completion time, then source. Swapping Pages and PagesPerMinute would still
    /// compile if the parameter types allow it, but would silently mix up page counts and speeds.
    /// </summary>
    public MeasuredRate ToMeasured(string source) =>
        new(PagesPerMinute, Pages, CompletedAt, source);
}

/// <summary>
/// The measurement a processing run makes of its own speed — work per moment of
/// paced time, its pacing breaks taken out. This is the value the run reports at
/// its end and the value the next run of the same job is planned against.
/// </summary>
public sealed record JobSpeedMeasurement(
    string JobId,
    int Pages,
    int Documents,
    double PagesPerMinute,
    int RecognisedWithoutReader,
    double RecognisedShare,
    double ElapsedSeconds);
