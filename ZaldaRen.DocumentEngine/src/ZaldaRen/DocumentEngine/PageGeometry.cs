using System.Text.Json;
using SkiaSharp;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// A page image's printed size in points (1/72 inch), kept beside the image as
/// <c>&lt;image&gt;.geometry.json</c>. Its pixel size always comes from the image itself.
/// </summary>
internal static class PageGeometry
{
    private sealed record Stored(double PointWidth, double PointHeight);

    internal static string SidecarPath(string imagePath) => imagePath + ".geometry.json";

    /// <summary>Records the page's size from the resolution it was drawn or scanned at.</summary>
    internal static void Write(string imagePath, float horizontalDpi, float verticalDpi)
    {
        var (pixelX, pixelY) = PixelSize(imagePath);
        // A missing resolution counts as one point a pixel.
        Write(imagePath, horizontalDpi > 0 ? pixelX * 72.0 / horizontalDpi : pixelX,
            verticalDpi > 0 ? pixelY * 72.0 / verticalDpi : pixelY);
    }

    /// <summary>Records the page's size in points.</summary>
    internal static void Write(string imagePath, double pointWidth, double pointHeight) =>
        WholeFile.Write(SidecarPath(imagePath), unfinished =>
            File.WriteAllText(unfinished, JsonSerializer.Serialize(new Stored(pointWidth, pointHeight))));

    /// <summary>The pixel size and the recorded point size; a page with no record counts one point a pixel.</summary>
    internal static (int PixelX, int PixelY, double PointWidth, double PointHeight) Read(string imagePath)
    {
        var (pixelX, pixelY) = PixelSize(imagePath);
        var sidecar = SidecarPath(imagePath);
        var stored = File.Exists(sidecar) ? JsonSerializer.Deserialize<Stored>(File.ReadAllText(sidecar)) : null;
        return stored is { PointWidth: > 0, PointHeight: > 0 }
            ? (pixelX, pixelY, stored.PointWidth, stored.PointHeight)
            : (pixelX, pixelY, pixelX, pixelY);
    }

    /// <summary>Moves the record of <paramref name="fromImage"/> over that of <paramref name="toImage"/>;
    /// without one, the old record of <paramref name="toImage"/> goes.</summary>
    internal static void MoveOver(string fromImage, string toImage)
    {
        var from = SidecarPath(fromImage);
        if (File.Exists(from)) File.Move(from, SidecarPath(toImage), overwrite: true);
        else File.Delete(SidecarPath(toImage));
    }

    /// <summary>The image's pixel size, which its page's word boxes are measured in; none when it is no image.</summary>
    internal static (int Width, int Height) PixelSizeOrNone(string imagePath)
    {
        using var codec = File.Exists(imagePath) ? SKCodec.Create(imagePath) : null;
        return codec is null ? (0, 0) : (codec.Info.Width, codec.Info.Height);
    }

    private static (int Width, int Height) PixelSize(string imagePath)
    {
        using var codec = SKCodec.Create(imagePath)
            ?? throw new IOException("The page image could not be opened.");
        return (codec.Info.Width, codec.Info.Height);
    }
}
