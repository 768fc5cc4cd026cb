namespace ZaldaRen.ScannerHost.Twain.Session;

/// <summary>
/// Closed set of terminal outcomes for a scan request.
/// </summary>
public enum ScanOutcome
{
    /// <summary>
    /// Completed is the zero value, so a default outcome reads as success; set it explicitly on
    /// failure paths.
    /// </summary>
    Completed,
    Cancelled,
    NoPaper,
    PaperJam,
    DoubleFeed,
    CoverOpen,
    Offline,
    Busy,
    NotFound,
    NoManager,
    StoppedByScanner,
    TimedOut,
    PageNotSaved,
    Failed,
    DriverCrashed,
    DriverHung,
}
