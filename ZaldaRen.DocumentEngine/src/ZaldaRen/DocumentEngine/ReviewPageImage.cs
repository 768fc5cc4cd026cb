/*
 * Turns a PNG page into a data URL for review, shrinking it only when needed. Capped reads the
 * size from the PNG header, returns the original bytes when the long side already fits, and
 * otherwise decodes, resizes with Mitchell cubic sampling to an opaque RGBA bitmap, and re-encodes
 * while holding a PageImageBudget lease.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using SkiaSharp;
namespace ZaldaRen.DocumentEngine;
/// <summary>
/// Produces the page image for review as a PNG data URL, scaled down so that its
/// long side is at most LongSide pixels.
/// </summary>
internal static class ReviewPageImage
{
    internal const int LongSide = 2200;
    internal static Page Read(string path) => Capped(FilingAdvisorClient.TrainingPagePngBytes(path));
    internal static Page Capped(byte[] png)
    {
        var (width, height) = Size(png);
        if (Math.Max(width, height) <= LongSide) return new Page(Url(png), width, height);
        // Both sides share one scale, so a 4400×3000 page gets 0.5 and becomes 2200×1500; Math.Max
        // keeps a very thin page from rounding a side to zero.
        double scale = LongSide / (double)Math.Max(width, height);
        int nextWidth = Math.Max(1, (int)Math.Round(width * scale));
        int nextHeight = Math.Max(1, (int)Math.Round(height * scale));
        // Inside the decoded-image lease.
        using var image = PageImageBudget.Admit(png, 1.25);
        using var decoded = SKBitmap.Decode(png) ?? throw new InvalidDataException("The page image could not be decoded.");
        using var resized = decoded.Resize(new SKImageInfo(nextWidth, nextHeight, SKColorType.Rgba8888, SKAlphaType.Opaque),
                new SKSamplingOptions(SKCubicResampler.Mitchell))
            ?? throw new InvalidDataException("The page image could not be scaled.");
        using var encoded = resized.Encode(SKEncodedImageFormat.Png, 100)
            ?? throw new InvalidDataException("The page image could not be encoded.");
        return new Page(Url(encoded.ToArray()), nextWidth, nextHeight);
    }
    /// <summary>
    /// Width and height sit big-endian at bytes 16–19 and 20–23 of the IHDR chunk, so the input
    /// must be a PNG of at least 24 bytes.
    /// </summary>
    static (int Width, int Height) Size(byte[] png)
        => (BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16, 4)),
            BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20, 4)));
    static string Url(byte[] png) => "data:image/png;base64," + Convert.ToBase64String(png);
    internal sealed record Page(string DataUrl, int Width, int Height);
}
