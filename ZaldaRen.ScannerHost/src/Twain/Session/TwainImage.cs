namespace ZaldaRen.ScannerHost.Twain.Session;

/// One scanned page: a BMP in file format and its geometry (§4.3.3).
public sealed record TwainImage(byte[] Bmp, int Width, int Height, int BitsPerPixel)
{
    /// <summary>
    /// Which side of the sheet this image is; defaults to the enum's zero value when not set.
    /// </summary>
    public PageSide Side { get; init; }
}
