using SkiaSharp;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Reads a stored page image from its file into a bitmap for the page passes.
/// </summary>
internal static class PageImageFile
{
    /// <summary>The page image decoded; null when the file is missing or is not an image.</summary>
    internal static SKBitmap? Decode(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        using var codec = SKCodec.Create(path);
        return codec is null ? null : SKBitmap.Decode(codec);
    }
}
