namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Machine-measured render rate: pages per minute over a number of pages, with the time of
/// measurement and its source.
/// </summary>
public sealed record MeasuredRate(
    double PagesPerMinute,
    int Pages,
    DateTimeOffset MeasuredAt,
    string Source);
