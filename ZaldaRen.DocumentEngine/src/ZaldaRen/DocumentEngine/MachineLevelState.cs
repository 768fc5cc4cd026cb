namespace ZaldaRen.DocumentEngine;

/// <summary>
/// What the machine-sharing decision is right now: the lean, whether a person is here,
/// the processor percent, the lane percent, why, and what the ceiling is seeing.
/// </summary>
public sealed record MachineLevelState(
    string Lean,
    bool PersonHere,
    double Percent,
    double LanePercent,
    string Why,
    double? WakeMilliseconds,
    double? WindowMilliseconds,
    double? ComposeMilliseconds,
    double TreePercent,
    double? PagesPerMinute,
    IReadOnlyList<string>? NotRead = null);
