namespace ZaldaRen.ScannerHost.Twain.Session;

/// <summary>
/// Side of the sheet a scanned page came from.
/// </summary>
public enum PageSide
{
    /// <summary>
    /// Unknown is the zero default, used when a source does not report a side.
    /// </summary>
    Unknown,
    Front,
    Back,
}
