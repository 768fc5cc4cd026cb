#pragma warning disable IDE0022 // one-line bodies in the lazy drawing pipeline
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using PDFtoImage;
using SkiaSharp;

namespace ZaldaRen.DocumentEngine;

// The desktop's IPageRaster: image sources walk their frames, and a PDF is drawn page by page in
// bounded batches rather than all at once, so it never sits fully rasterized in memory.
internal sealed class DesktopPageRaster : IPageRaster
{
    internal static DesktopPageRaster Instance { get; } = new();

    // What the scanned document says about the turn the page was captured at: a phone hands a
    // portrait page over in landscape pixels and says how to turn it back.
    private const int OrientationTag = 0x0112;

    /// <summary>
    /// Half the processor count, held between 1 and 4. For example, 16 cores give 4 and 2 cores
    /// give 1.
    /// </summary>
    public int MaxConcurrentSources { get; } = int.Clamp(Environment.ProcessorCount / 2, 1, 4);

    // Yields the path of each page image once it is on disk.
    public IEnumerable<string> Rasterize(string source, string destination)
    {
        var extension = Path.GetExtension(source);
        if (DocumentPipeline.ImageExtensions.Contains(extension))
        {
            // The file is opened and released up front.
            using (File.OpenRead(source)) { }
            using var image = OpenImage(source);
            var dimension = new FrameDimension(image.FrameDimensionsList[0]);
            // Only TIFF files are walked frame by frame. Any other image gives its first frame
            // only.
            var total = extension.Equals(".tif", StringComparison.OrdinalIgnoreCase)
                     || extension.Equals(".tiff", StringComparison.OrdinalIgnoreCase)
                ? image.GetFrameCount(dimension) : 1;
            for (var index = 0; index < total; index++)
            {
                // The active frame is selected before Width and Height are read, because each
                // frame may have its own size.
                image.SelectActiveFrame(dimension, index);
                var output = Path.Combine(destination, $"page-{index + 1:0000}.png");
                // Each frame is flattened onto white 24-bit RGB, so transparent areas become white
                // and indexed or alpha formats become plain RGB before any turn or save.
                using var bitmap = new Bitmap(image.Width, image.Height, PixelFormat.Format24bppRgb);
                using (var flattened = Graphics.FromImage(bitmap))
                {
                    flattened.Clear(Color.White);
                    flattened.DrawImage(image, new Rectangle(0, 0, image.Width, image.Height),
                        0, 0, image.Width, image.Height, GraphicsUnit.Pixel);
                }
                var turned = TurnFromOrientationTag(image);
                if (turned != RotateFlipType.RotateNoneFlipNone)
                    bitmap.RotateFlip(turned);
                WholeFile.Write(output, unfinished =>
                {
                    using var written = File.Create(unfinished);
                    bitmap.Save(written, ImageFormat.Png);
                });
                // A quarter turn swaps width and height, so the horizontal and vertical
                // resolutions swap with them.
                PageGeometry.Write(output, IsQuarterTurn(turned) ? image.VerticalResolution : image.HorizontalResolution,
                    IsQuarterTurn(turned) ? image.HorizontalResolution : image.VerticalResolution);
                yield return output;
            }
            yield break;
        }
        if (!extension.Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            throw new NotSupportedException($"{extension} files are not supported yet.");
        var page = 0;
        using var stream = File.OpenRead(source);
        UglyToad.PdfPig.PdfDocument? opened = null;
        if (PageTextLayer.Enabled)
            try { opened = UglyToad.PdfPig.PdfDocument.Open(source); }
            catch (Exception exception) when (exception is not OperationCanceledException) { opened = null; }
        using var textDocument = opened;
        var pending = new Queue<(int Index, string Output, int Resolution, Task Encoder)>();
        // The sample is how PageEncodeWidth decides how many encoders this source gets.
        var window = Stopwatch.StartNew();
        var windowPages = 0;
        try
        {
            foreach (var (bitmap, resolution) in DrawPdf(stream))
            {
                page++;
                var output = Path.Combine(destination, $"page-{page:0000}.png");
                // The bitmap is handed to the encoder task, and Encode disposes it.
                pending.Enqueue((page, output, resolution, Task.Run(() => Encode(bitmap, output))));
                // The pool is full: only now is the next page drawn.
                while (pending.Count >= PageEncodeWidth.Current)
                {
                    yield return Finish(pending.Dequeue(), textDocument);
                    // Throughput is reported every 8 finished pages, for example 8 pages in 4000
                    // ms, and then the sample starts over.
                    if (++windowPages is 8)
                    {
                        PageEncodeWidth.Report(windowPages, window.Elapsed.TotalMilliseconds);
                        windowPages = 0;
                        window.Restart();
                    }
                }
            }
            // Once drawing ends, the remaining encodes are finished in page order.
            while (pending.Count > 0)
            {
                yield return Finish(pending.Dequeue(), textDocument);
                if (++windowPages is 8)
                {
                    PageEncodeWidth.Report(windowPages, window.Elapsed.TotalMilliseconds);
                    windowPages = 0;
                    window.Restart();
                }
            }
        }
        finally
        {
            // Encoders still queued when enumeration stops early or throws are waited on here, so
            // none outlives this method. Their failures are dropped so they cannot replace the
            // exception or early exit already under way.
            foreach (var (_, _, _, encoder) in pending)
                try { encoder.Wait(); } catch (AggregateException) { }
        }
    }

    // One bounded batch at a time, each at its own resolution: only the page being drawn and the
    // encodes still in flight are in memory at once.
    private static IEnumerable<(SKBitmap Bitmap, int Resolution)> DrawPdf(Stream pdf)
    {
        var sizes = Conversion.GetPageSizes(pdf, leaveOpen: true);
        var resolutions = sizes.Select(size => PdfPageResolution.For(size.Width, size.Height)).ToList();
        for (var first = 0; first < resolutions.Count;)
        {
            var dpi = resolutions[first];
            var last = first;
            // Consecutive pages that share a resolution are drawn in one batch. For example,
            // resolutions 200, 200, 300, 200 give the batches 0–1, 2 and 3.
            while (last + 1 < resolutions.Count && resolutions[last + 1] == dpi)
                last++;
            // GetPageSizes and every earlier batch move the stream, so it is rewound before each
            // batch. leaveOpen keeps the one stream usable across all batches.
            pdf.Position = 0;
            foreach (var bitmap in Conversion.ToImages(pdf, Enumerable.Range(first, last - first + 1), leaveOpen: true,
                options: new RenderOptions(Dpi: dpi, WithAnnotations: true, WithFormFill: true, AntiAliasing: PdfAntiAliasing.All)))
                yield return (bitmap, dpi);
            first = last + 1;
        }
    }

    private static void Encode(SKBitmap bitmap, string output)
    {
        using (bitmap)
            WholeFile.Write(output, unfinished =>
            {
                using var stream = File.Create(unfinished);
                if (!bitmap.Encode(stream, SKEncodedImageFormat.Png, 92))
                    throw new IOException("The page image could not be written.");
            });
    }

    // A finished page waits for all of its bits on disk, and for its readable text to go with it.
    private static string Finish((int Index, string Output, int Resolution, Task Encoder) drawn, UglyToad.PdfPig.PdfDocument? textDocument)
    {
        // GetResult rethrows the encoder's own exception rather than an AggregateException.
        drawn.Encoder.GetAwaiter().GetResult();
        PageGeometry.Write(drawn.Output, drawn.Resolution, drawn.Resolution);
        if (textDocument is not null)
            PdfTextLayer.Write(textDocument, drawn.Index, drawn.Output, drawn.Resolution);
        return drawn.Output;
    }

    // Reads the orientation tag that says how a captured page must be turned upright.
#pragma warning disable CA1416 // System.Drawing is the Windows desktop client's capture code
    private static RotateFlipType TurnFromOrientationTag(Image image)
    {
        try
        {
            if (Array.IndexOf(image.PropertyIdList, OrientationTag) < 0)
                return RotateFlipType.RotateNoneFlipNone;
            var value = image.GetPropertyItem(OrientationTag)?.Value;
            // Two or more bytes are read as a 16-bit value, a single byte is used as it is, and no
            // value gives 0. Any value outside 2 to 8 leaves the page unturned.
            var orientation = value is { Length: >= 2 } ? BitConverter.ToUInt16(value, 0) : value is { Length: > 0 } ? value[0] : 0;
            return orientation switch
            {
                2 => RotateFlipType.RotateNoneFlipX,
                3 => RotateFlipType.Rotate180FlipNone,
                4 => RotateFlipType.Rotate180FlipX,
                5 => RotateFlipType.Rotate90FlipX,
                6 => RotateFlipType.Rotate90FlipNone,
                7 => RotateFlipType.Rotate270FlipX,
                8 => RotateFlipType.Rotate270FlipNone,
                _ => RotateFlipType.RotateNoneFlipNone
            };
        }
        // An image whose orientation tag cannot be read is left as it is.
        catch (ArgumentException) { return RotateFlipType.RotateNoneFlipNone; }
    }
#pragma warning restore CA1416

    // Rotating by 90/270 swaps the width and height the page is finally uploaded at, so whatever
    // resolution was measured has to follow the pixels.
    private static bool IsQuarterTurn(RotateFlipType turn) => turn is RotateFlipType.Rotate90FlipNone
        or RotateFlipType.Rotate270FlipNone or RotateFlipType.Rotate90FlipX or RotateFlipType.Rotate270FlipX;

    // GDI+ answers a file it cannot read as an image (empty, cut short, not an image) with
    // OutOfMemoryException; that source is refused as bad data rather than failing the batch.
    private static Image OpenImage(string source)
    {
        try { return Image.FromFile(source); }
        catch (OutOfMemoryException unreadable)
        {
            throw new InvalidDataException($"{Path.GetFileName(source)} is not an image that can be read.", unreadable);
        }
    }

    // A missing, relative, unsupported or unreadable file has no page count.
#pragma warning disable CA1416
    public int? PageCount(string file)
    {
        try
        {
            // Relative paths are rejected rather than resolved against the working directory.
            if (!Path.IsPathFullyQualified(file) || !File.Exists(file))
                return null;
            var extension = Path.GetExtension(file);
            if (extension.Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                using var stream = File.OpenRead(file);
                return Conversion.GetPageCount(stream);
            }
            if (!DocumentPipeline.ImageExtensions.Contains(extension))
                return null;
            using var image = Image.FromFile(file);
            return extension.Equals(".tif", StringComparison.OrdinalIgnoreCase)
                || extension.Equals(".tiff", StringComparison.OrdinalIgnoreCase)
                ? image.GetFrameCount(new FrameDimension(image.FrameDimensionsList[0])) : 1;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return null;
        }
    }
#pragma warning restore CA1416

    // The image is read and released before this returns.
    public byte[] Downscale(string imagePath, int longSide)
    {
#pragma warning disable CA1416
        using var source = new Bitmap(imagePath);
        var original = Math.Max(source.Width, source.Height);
        using var exact = new MemoryStream();
        // Images are never enlarged. One already within longSide is only re-encoded as PNG at its
        // own size.
        if (original <= longSide)
        {
            source.Save(exact, ImageFormat.Png);
            return exact.ToArray();
        }
        // For example, 4000×3000 with longSide 1000 gives a scale of 0.25 and a size of 1000×750.
        var scale = (double)longSide / original;
        // Math.Max keeps very thin images at least 1 pixel wide or high. For example, 5000×2
        // scaled to 1000 would otherwise round its height to 0.
        var width = Math.Max(1, (int)Math.Round(source.Width * scale));
        var height = Math.Max(1, (int)Math.Round(source.Height * scale));
        using var reduced = new Bitmap(width, height, PixelFormat.Format24bppRgb);
        using (var graphics = Graphics.FromImage(reduced))
        {
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            graphics.SmoothingMode = SmoothingMode.HighQuality;
            graphics.Clear(Color.White);
            graphics.DrawImage(source, 0, 0, width, height);
        }
        reduced.Save(exact, ImageFormat.Png);
        return exact.ToArray();
#pragma warning restore CA1416
    }
}
