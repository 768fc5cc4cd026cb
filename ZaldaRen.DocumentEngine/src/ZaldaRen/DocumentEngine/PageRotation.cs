using System;
using System.IO;
using System.Runtime.InteropServices;
using SkiaSharp;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Page-rotation support: lossless 90°, 180° and 270° turns of a page bitmap, and the original-state files
/// that go with them.
///
/// <para>The first rotation of a page preserves the scan as <c>&lt;page&gt;.as-scanned&lt;ext&gt;</c>, and a
/// rotated page can be cut back to that original.</para>
///
/// <para>Opted in via <c>ZALDAREN_PAGE_ROTATION=on</c>.</para>
/// </summary>
public static class PageRotation
{
    /// <summary>Suffix of the preserved original scan, written next to the page.</summary>
    private const string AsScannedSuffix = ".as-scanned";

    /// <summary>Share of the weighted votes the 180° decision needs.</summary>
    public const double HalfTurnAgreement = 0.8;

    /// <summary>True when this session is permitted to rotate a page — opt-in, default off.</summary>
    public static bool Enabled =>
        Environment.GetEnvironmentVariable("ZALDAREN_PAGE_ROTATION")?.Trim().ToLowerInvariant()
            is "on" or "true" or "yes";

    /// <summary>
    /// True unless the 180° stage is switched off via <c>ZALDAREN_PAGE_ROTATION=off</c> (or <c>false</c>,
    /// <c>no</c>).
    /// </summary>
    public static bool HalfTurnEnabled =>
        Environment.GetEnvironmentVariable("ZALDAREN_PAGE_ROTATION")?.Trim().ToLowerInvariant()
            is not ("off" or "false" or "no");

    /// <summary>The path of the preserved original scan beside the page.</summary>
    public static string AsScannedPathFor(string imagePath) =>
        Path.Combine(Path.GetDirectoryName(imagePath) ?? string.Empty,
            Path.GetFileNameWithoutExtension(imagePath) + AsScannedSuffix + Path.GetExtension(imagePath));

    /// <summary>True when the page currently on disk is rotated relative to the preserved original.</summary>
    public static bool WasTurned(string imagePath) => File.Exists(AsScannedPathFor(imagePath));

    /// <summary>
    /// Turns the page on disk by <paramref name="degrees"/> (90, 180 or 270). The first turn keeps the scan
    /// as the as-scanned original, with its geometry record; the turned page's point size swaps at a quarter
    /// turn. The degrees applied, or 0 when the angle is no quarter turn or the page could not be turned,
    /// the page then left as it was.
    /// </summary>
    public static int Turn(string imagePath, int degrees)
    {
        degrees = (degrees % 360 + 360) % 360;
        if (degrees is not (90 or 180 or 270) || string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath)) { return 0; }
        try
        {
            using var original = SKBitmap.Decode(imagePath);
            using var turned = original is null ? null : Rotate(original, degrees);
            var format = Path.GetExtension(imagePath).ToLowerInvariant() is ".jpg" or ".jpeg"
                ? SKEncodedImageFormat.Jpeg : SKEncodedImageFormat.Png;
            using var encoded = turned?.Encode(format, 100);
            if (encoded is null) { return 0; }
            var asScanned = AsScannedPathFor(imagePath);
            var sidecar = PageGeometry.SidecarPath(imagePath);
            if (!File.Exists(asScanned))
            {
                File.Copy(imagePath, asScanned);
                if (File.Exists(sidecar)) { File.Copy(sidecar, PageGeometry.SidecarPath(asScanned), overwrite: true); }
            }
            var (_, _, pointWidth, pointHeight) = PageGeometry.Read(imagePath);
            WholeFile.Write(imagePath, unfinished => { using var output = File.Create(unfinished); encoded.SaveTo(output); });
            if (File.Exists(sidecar) && degrees != 180) { PageGeometry.Write(imagePath, pointHeight, pointWidth); }
            return degrees;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return 0; }
    }

    /// <summary>
    /// Cuts a rotated page back to its preserved original and discards the copy. <c>false</c> when
    /// there is nothing to restore.
    /// </summary>
    public static bool Restore(string imagePath)
    {
        if (string.IsNullOrWhiteSpace(imagePath)) { return false; }
        var asScanned = AsScannedPathFor(imagePath);
        if (!File.Exists(asScanned)) { return false; }
        try
        {
            // The original replaces the rotated page in one move, which also removes the preserved
            // copy.
            File.Move(asScanned, imagePath, overwrite: true);
            // Geometry is moved on a best-effort basis; an I/O or access failure here still counts
            // as a successful restore.
            try { PageGeometry.MoveOver(asScanned, imagePath); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            return true;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return false; }
    }

    /// <summary>
    /// A copy of <paramref name="source"/> rotated 90°, 180° or 270° (dimensions swapped for a quarter turn),
    /// every pixel carried over whole; <c>null</c> for any other angle.
    /// </summary>
    internal static SKBitmap? Rotate(SKBitmap source, int degrees)
    {
        // A half turn keeps the dimensions, so it is handled separately from the axis-swapping
        // quarter turns.
        if (degrees == 180) { return HalfTurn(source); }
        if (degrees != 90 && degrees != 270) { return null; }
        int w = source.Width, h = source.Height, bpp = source.BytesPerPixel;
        // A colour type with no bytes per pixel cannot be copied byte-wise, so such a bitmap is
        // declined.
        if (bpp <= 0) { return null; }
        // Width and height are passed swapped; colour and alpha types are kept so bytes copy
        // across unchanged.
        var result = new SKBitmap(new SKImageInfo(h, w, source.ColorType, source.AlphaType));
        var src = source.GetPixelSpan();
        if (src.Length == 0 || result.ByteCount <= 0) { return null; }
        int srcRow = source.RowBytes, dstRow = result.RowBytes;
        var buf = new byte[result.ByteCount];
        for (int x = 0; x < w; x++)
        {
            // A quarter turn swaps the axes, so source column x becomes destination row x; a 3×2
            // source yields a 2×3 result.
            int dy = x * dstRow;
            for (int y = 0; y < h; y++)
            {
                int sx, sy;
                // Worked case for 90° with h=2: destination (y=0) reads source row 1, so the
                // bottom-left pixel lands at top-left.
                if (degrees == 90) { sx = x; sy = h - 1 - y; }       // clockwise: top-left → top-right
                else { sx = w - 1 - x; sy = y; }                     // counter-clockwise: top-left → bottom-left
                // Offsets use RowBytes, not Width*bpp, so any row padding in either bitmap is
                // honoured.
                int s = sy * srcRow + sx * bpp, d = dy + y * bpp;
                // Pixels whose offsets fall outside either buffer are skipped and leave zero bytes
                // in the result rather than throwing.
                if (s < 0 || s + bpp > src.Length || d + bpp > buf.Length) { continue; }
                src.Slice(s, bpp).CopyTo(buf.AsSpan(d, bpp));
            }
        }
        // The whole buffer, padding included, is copied in one call; buf is sized to
        // result.ByteCount so the lengths match.
        Marshal.Copy(buf, 0, result.GetPixels(), buf.Length);
        return result;
    }

    /// <summary>A copy of <paramref name="source"/> turned 180°, same dimensions — rows and columns both reversed.</summary>
    private static SKBitmap? HalfTurn(SKBitmap source)
    {
        int w = source.Width, h = source.Height, bpp = source.BytesPerPixel;
        if (bpp <= 0) { return null; }
        var result = new SKBitmap(new SKImageInfo(w, h, source.ColorType, source.AlphaType));
        var src = source.GetPixelSpan();
        if (src.Length == 0 || result.ByteCount <= 0) { return null; }
        int srcRow = source.RowBytes, dstRow = result.RowBytes;
        var buf = new byte[result.ByteCount];
        for (int y = 0; y < h; y++)
        {
            // Destination row y reads source row h-1-y and column w-1-x, so pixel (0,0) swaps with
            // (w-1,h-1).
            int dy = y * dstRow, sRow = (h - 1 - y) * srcRow;
            for (int x = 0; x < w; x++)
            {
                int s = sRow + (w - 1 - x) * bpp, d = dy + x * bpp;
                if (s < 0 || s + bpp > src.Length || d + bpp > buf.Length) { continue; }
                src.Slice(s, bpp).CopyTo(buf.AsSpan(d, bpp));
            }
        }
        Marshal.Copy(buf, 0, result.GetPixels(), buf.Length);
        return result;
    }
}
