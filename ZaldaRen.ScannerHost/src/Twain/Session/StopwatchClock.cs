using System.Diagnostics;

namespace ZaldaRen.ScannerHost.Twain.Session;

/// <summary>
/// Monotonic time since the clock was made, against which a page's duration and the first-page wait are measured.
/// </summary>
public sealed class StopwatchClock : IScanClock
{
    /// <summary>
    /// Started when the clock is made, so the first reading is near zero and only differences
    /// between readings mean anything.
    /// </summary>
    private readonly Stopwatch watch = Stopwatch.StartNew();

    public TimeSpan Elapsed => watch.Elapsed;
}
