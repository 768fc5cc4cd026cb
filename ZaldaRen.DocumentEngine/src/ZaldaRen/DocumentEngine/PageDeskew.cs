using SkiaSharp;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Straightening of crooked page images before they are read: the tilt of the printed rows is
/// measured from the ink itself (the angle at which the rows' ink lines up most sharply), and a page
/// that leans is turned back upright into a new image in the work folder, its original left as drawn.
///
/// <para>Opted in via <c>ZALDAREN_PAGE_DESKEW=on</c>.</para>
/// </summary>
public static class PageDeskew
{
    /// <summary>The smallest tilt, in degrees, that is turned back (the one <see cref="PageInkGrid"/> reads past).</summary>
    private const double MinimumDegrees = 0.25;

    /// <summary>A lean steeper than this is no scanning tilt; the page is left as it is.</summary>
    private const double MaximumDegrees = 5;

    private const double StepDegrees = 0.1;

    private const int MeasureWidth = 800;

    private const byte InkBelow = 176;

    /// <summary>True when this session straightens pages — opt-in, default off.</summary>
    public static bool Enabled =>
        Environment.GetEnvironmentVariable("ZALDAREN_PAGE_DESKEW")?.Trim().ToLowerInvariant()
            is "on" or "true" or "yes";

    /// <summary>
    /// What the look at a drawn page found: whether its ink shows the lean of a crooked page, and the
    /// barcode boxes (image pixels) whose bars are left out of the measurement.
    /// </summary>
    internal sealed record PageAnalysis(bool FingerprintMatched, double Degrees, IReadOnlyList<OcrBox> EligibleBarcodeBoxes);

    /// <summary>The lean of the page on disk; no fingerprint when the image cannot be read.</summary>
    internal static PageAnalysis Analyse(string imagePath, IReadOnlyList<OcrBox>? barcodeBoxes = null)
    {
        var boxes = barcodeBoxes ?? [];
        var degrees = Measure(imagePath, boxes);
        return new PageAnalysis(degrees is { } found && Math.Abs(found) >= MinimumDegrees, degrees ?? 0, boxes);
    }

    /// <summary>
    /// Turns the page upright when it leans: the straightened image is written to
    /// <c>deskew-&lt;page&gt;.png</c> under <paramref name="workRoot"/>, and its path and the tilt it
    /// corrected come back. A page that is straight, too steep, or cannot be read comes back as the
    /// same path with no angle.
    /// </summary>
    public static (string Path, double Degrees) Straighten(
        string imagePath, string workRoot, int pageNumber, IReadOnlyList<OcrBox> barcodeBoxes)
    {
        var degrees = Measure(imagePath, barcodeBoxes);
        if (degrees is not { } skew || Math.Abs(skew) < MinimumDegrees)
            return (imagePath, 0d);
        try
        {
            using var original = SKBitmap.Decode(imagePath);
            if (original is null || original.Width <= 0 || original.Height <= 0)
                return (imagePath, 0d);
            using var upright = new SKBitmap(new SKImageInfo(original.Width, original.Height, SKColorType.Rgba8888, SKAlphaType.Opaque));
            using (var canvas = new SKCanvas(upright))
            {
                // Corners the turn uncovers stay white, so they read as paper.
                canvas.Clear(SKColors.White);
                canvas.RotateDegrees((float)-skew, original.Width / 2f, original.Height / 2f);
                canvas.DrawBitmap(original, 0, 0);
                canvas.Flush();
            }
            using var encoded = upright.Encode(SKEncodedImageFormat.Png, 100);
            if (encoded is null)
                return (imagePath, 0d);
            Directory.CreateDirectory(workRoot);
            var path = Path.Combine(workRoot, $"deskew-{pageNumber:0000}.png");
            WholeFile.Write(path, unfinished => { using var output = File.Create(unfinished); encoded.SaveTo(output); });
            // Same pixel size as the drawn page, so its printed size carries over unchanged.
            var sidecar = PageGeometry.SidecarPath(imagePath);
            if (File.Exists(sidecar))
                File.Copy(sidecar, PageGeometry.SidecarPath(path), overwrite: true);
            return (path, skew);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return (imagePath, 0d);
        }
    }

    /// <summary>
    /// The tilt in degrees (positive: rows fall to the right) at which the ink's row profile is
    /// sharpest, searched up to <see cref="MaximumDegrees"/> either way; null when the image cannot
    /// be read or carries no ink. Ink inside a barcode box is left out.
    /// </summary>
    private static double? Measure(string imagePath, IReadOnlyList<OcrBox> barcodeBoxes)
    {
        if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath))
            return null;
        using var original = SKBitmap.Decode(imagePath);
        if (original is null || original.Width <= 0 || original.Height <= 0)
            return null;
        var scale = Math.Min(1d, (double)MeasureWidth / original.Width);
        var width = Math.Max(1, (int)(original.Width * scale));
        var height = Math.Max(1, (int)(original.Height * scale));
        using var grey = new SKBitmap(new SKImageInfo(width, height, SKColorType.Gray8, SKAlphaType.Opaque));
        using (var canvas = new SKCanvas(grey))
        {
            canvas.Clear(SKColors.White);
            canvas.DrawBitmap(original, new SKRect(0, 0, width, height));
            canvas.Flush();
        }
        var pixels = grey.GetPixelSpan();
        var ink = new List<(int X, int Y)>();
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                if (pixels[y * grey.RowBytes + x] >= InkBelow) continue;
                if (barcodeBoxes.Any(box => x >= box.X * scale && x < (box.X + box.Width) * scale
                        && y >= box.Y * scale && y < (box.Y + box.Height) * scale)) continue;
                ink.Add((x, y));
            }
        }
        if (ink.Count == 0)
            return null;
        var bins = new int[height + width + 2];
        double best = 0, bestScore = -1;
        for (var step = (int)(-MaximumDegrees / StepDegrees); step <= (int)(MaximumDegrees / StepDegrees); step++)
        {
            var angle = step * StepDegrees;
            var slope = Math.Tan(angle * Math.PI / 180);
            Array.Clear(bins);
            foreach (var (x, y) in ink)
            {
                // Along a row leaning by the angle, y - x·slope stays the same.
                var bin = (int)Math.Round(y - x * slope) + width;
                if (bin >= 0 && bin < bins.Length) bins[bin]++;
            }
            double score = 0;
            foreach (var count in bins) score += (double)count * count;
            // A tie keeps the angle nearer upright, so a page with no rows to line up is not turned.
            if (score > bestScore || (score == bestScore && Math.Abs(angle) < Math.Abs(best)))
            {
                bestScore = score;
                best = angle;
            }
        }
        return best;
    }
}
