namespace ZaldaRen.DocumentEngine;

/// <summary>
/// What the machine doing the reading can measure about itself.
/// </summary>
internal sealed record MachineFacts(int LogicalProcessors, int MemoryGiB, bool ScreenOnReadingCard, bool Service);

/// <summary>
/// One sample of how the machine is responding: three timings and three device
/// measures, each null where nothing was measured.
/// </summary>
internal sealed record ResponsivenessReading(
    double? WakeMilliseconds,
    double? WindowMilliseconds,
    double? ComposeMilliseconds,
    double? PagesInPerSecond = null,
    double? DpcPercent = null,
    double? DiskMilliseconds = null,
    bool Silent = false);
