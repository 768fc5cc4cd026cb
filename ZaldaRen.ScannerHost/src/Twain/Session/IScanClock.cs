using System;

namespace ZaldaRen.ScannerHost.Twain.Session;

/// <summary>
/// Monotonic elapsed-time source.
/// </summary>
public interface IScanClock
{
    /// <summary>
    /// Must never run backward, so timeouts measured as differences stay non-negative.
    /// </summary>
    TimeSpan Elapsed { get; }
}
