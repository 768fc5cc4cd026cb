namespace ZaldaRen.ScannerHost.Twain.Session;

/// <summary>
/// Image transfer mechanism.
/// </summary>
public enum TransferMechanism
{
    /// <summary>
    /// Native is the zero default and matches TwainValue.XferNative; Memory maps to XferMemory,
    /// which is 2, not 1.
    /// </summary>
    Native,
    Memory,
}
