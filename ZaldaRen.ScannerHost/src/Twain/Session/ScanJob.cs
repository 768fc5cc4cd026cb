using System;

namespace ZaldaRen.ScannerHost.Twain.Session;

/// <summary>
/// What a scan asks of the source; null settings leave the source's own.
/// </summary>
public sealed record ScanJob(string Source, int Dpi, PixelKind? Pixel, bool? Feeder, bool Duplex)
{
    /// <summary>
    /// Null lets Negotiation pick by page size and switch to memory after the source's kept
    /// settings.
    /// </summary>
    public TransferMechanism? Mechanism { get; init; }

    public TimeSpan FirstPageWait { get; init; } = TimeSpan.FromMinutes(2);

    /// <summary>
    /// The longer wait applies when the driver's own window is shown and the user must act first.
    /// </summary>
    public TimeSpan FirstPageWaitWithDriverWindow { get; init; } = TimeSpan.FromMinutes(10);
}
