using System;
using System.Collections.Generic;

namespace ZaldaRen.ScannerHost.Twain.Session;

/// <summary>
/// The conversation with a TWAIN data source manager and the source it opened.
/// </summary>
public interface IDsm : IDisposable
{
    TwainReply OpenManager();
    void CloseManager();
    IReadOnlyList<TwainSourceInfo> Sources();
    TwainReply OpenSource(string name);
    void CloseSource();
    /// <summary>
    /// Get's reading may be null even on success; callers check both.
    /// </summary>
    TwainReply Get(ushort cap, out CapReading reading);
    TwainReply Set(ushort cap, ushort itemType, double value);
    TwainReply Enable(bool showUi);
    TwainReply Disable();
    DsEvent WaitForEvent(TimeSpan wait);
    TwainReply Transfer(TransferMechanism mechanism, out TwainImage image);
    TwainReply EndTransfer(out int pending);
    TwainReply StopFeeder(out int pending);
    TwainReply ResetTransfers();

    /// <summary>Which side of the sheet the last page was; unknown by default.</summary>
    public PageSide ReadPageSide() => PageSide.Unknown;
}
