namespace ZaldaRen.ScannerHost.Twain.Session;

/// The source we picked, for logs (§4.3.3, §4.7.3).
public sealed record TwainSourceInfo(
    string Name,
    string Manufacturer,
    string Family,
    string Protocol,
    string Version);
