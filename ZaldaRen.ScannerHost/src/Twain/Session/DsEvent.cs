namespace ZaldaRen.ScannerHost.Twain.Session;

/// <summary>
/// Events reported by a data source during a session.
/// </summary>
public enum DsEvent
{
    /// <summary>
    /// None is the default value, so an uninitialized event reads as no event.
    /// </summary>
    None,
    XferReady,
    CloseDsRequest,
    CloseDsOk,
    DeviceEvent,
}
