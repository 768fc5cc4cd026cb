namespace ZaldaRen.ScannerHost.Twain.Session;

/// <summary>
/// Pixel types a scan negotiates against: black-and-white, gray and color.
/// </summary>
public enum PixelKind
{
    /// <summary>
    /// Order matches TwainValue pixel codes 0, 1 and 2, so a cast converts directly.
    /// </summary>
    BlackWhite,
    Gray,
    Rgb,
}
