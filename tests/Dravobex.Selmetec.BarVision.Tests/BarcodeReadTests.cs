/*
 * Drives the desktop barcode readers end to end on PNG pages drawn with SkiaSharp and encoded with
 * ZXing.Net, writing every file into a temporary folder that Dispose removes. Page draws a white
 * sheet with chosen symbols and Save writes it as PNG. A reader's Read takes the path and returns
 * a result that lists barcodes and carries Succeeded and Error. The tests check which symbologies
 * each reader returns, where a code is found, how colour and transparency become grey, and that an
 * unreadable file ends as a failed read.
 */
using Dravobex.Selmetec.BarVision;
using SkiaSharp;
using ZaldaRen.DocumentEngine;
using ZXing;
using ZXing.Common;

namespace Dravobex.Selmetec.BarVision.Tests;

public sealed class BarcodeReadTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("barvision-").FullName;

    /// <summary>
    /// Runs before each test, so every reader created below is built after the engines are
    /// registered.
    /// </summary>
    public BarcodeReadTests() => DesktopBarcodeReaders.RegisterBarcodeEngines();

    /// <summary>
    /// Removes every page written during the test, recursively.
    /// </summary>
    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void SeparatorReaderReadsCode128AndQrAndNothingOnABlankPage()
    {
        // The separator reader returns Code 128 and QR but not EAN-13, so the three-code page
        // yields only two values.
        using var reader = DesktopBarcodeReaders.CreateSeparatorBarcodeReader();

        var page = reader.Read(Page("codes.png", true), default);
        var blank = reader.Read(Page("blank.png", false), default);

        Assert.True(page.Succeeded);
        // Sorted before comparing, so the check does not depend on the order the engine reports
        // codes in.
        Assert.Equal(["Code128:SEP-0001", "QR:ZaldaRen batch 42"], page.Select(Describe).Order());
        // Both symbologies found here are listed with High confidence in the engine's format
        // table.
        Assert.All(page, barcode => Assert.Equal(BarcodeConfidence.High, barcode.Confidence));
        Assert.True(blank.Succeeded);
        // A plain white page is a successful read with no barcodes, not a failure.
        Assert.Empty(blank);
    }

    [Fact]
    public void FullReaderAlsoReadsTheSymbologiesSeparatorsDoNotUse()
    {
        using var reader = DesktopBarcodeReaders.CreateFullBarcodeReader();

        var page = reader.Read(Page("codes.png", true), default);

        // EAN-13 appears here, which is what sets the full reader apart from the separator reader
        // on the same page.
        Assert.Equal(["Code128:SEP-0001", "Ean13:4006381333931", "QR:ZaldaRen batch 42"], page.Select(Describe).Order());
        var code128 = page.Single(barcode => barcode.Symbology == BarcodeSymbology.Code128).Region;
        // The Code 128 was drawn at (60, 60) in a 400 by 120 box; a linear code's region is its
        // one-pixel-high scan line, so Y may fall anywhere in the bar height, 60 to 180, while X
        // has slack around 60 for the drawn margin.
        Assert.InRange(code128.X, 40, 120);
        Assert.InRange(code128.Y, 60, 180);
    }

    [Fact]
    public void CodecNormalisesToGreyOnWhite()
    {
        // Transparent pixels read as paper, opaque black as ink, half-covered black as mid grey.
        var path = Path.Combine(_folder, "alpha.png");
        using (var bitmap = new SKBitmap(new SKImageInfo(3, 1, SKColorType.Rgba8888, SKAlphaType.Unpremul)))
        {
            bitmap.SetPixel(0, 0, SKColors.Transparent);
            bitmap.SetPixel(1, 0, SKColors.Black);
            // Half-transparent black over white gives 255 * (1 - 128/255), about 127, hence the
            // 125 to 129 range below.
            bitmap.SetPixel(2, 0, new SKColor(0, 0, 0, 128));
            Save(bitmap, path);
        }
        // A one-row image decodes to a single grey page.
        var grey = Assert.Single(ImageCodecs.Decode(path));
        Assert.Equal(255, grey.Pixels[0]);
        Assert.Equal(0, grey.Pixels[1]);
        Assert.InRange(grey.Pixels[2], 125, 129);

        // Channels in B, G, R order; row padding past the pixels is skipped.
        var colour = GrayImage.FromColor([255, 0, 0, 0, 0, 255, 9, 9], 2, 1, 3, 8);
        // Pixel 0 is B=255, G=0, R=0, so (114*255 + 500) / 1000 = 29; pixel 1 starts at byte 3
        // with R=255, so (299*255 + 500) / 1000 = 76; bytes 6 and 7 lie past width * 3 and are
        // never read.
        Assert.Equal([29, 76], colour.Pixels);

        // A file no codec reads is a read that did not succeed, not a fault.
        var text = Path.Combine(_folder, "page.png");
        // Text saved under a .png name, so the extension alone does not make it decodable.
        File.WriteAllText(text, "not an image");
        using var reader = DesktopBarcodeReaders.CreateSeparatorBarcodeReader();
        var result = reader.Read(text, default);
        Assert.False(result.Succeeded);
        // The reader reports the decode failure through Error, naming the file, instead of
        // throwing.
        Assert.Contains("page.png", result.Error);
    }

    private static string Describe(Barcode barcode) => barcode.Symbology + ":" + barcode.Value;

    /// <summary>A 1000x1400 white page, with a Code 128 near the top, a QR code and an EAN-13 below.</summary>
    private string Page(string name, bool codes)
    {
        var path = Path.Combine(_folder, name);
        using var bitmap = new SKBitmap(1000, 1400);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.White);
            // With codes false the page stays plain white: the blank page of the first test.
            if (codes)
            {
                // Code 128 at the top left, EAN-13 at the left middle, QR at the lower right; the
                // boxes do not overlap.
                Draw(canvas, BarcodeFormat.CODE_128, "SEP-0001", 400, 120, 60, 60);
                Draw(canvas, BarcodeFormat.QR_CODE, "ZaldaRen batch 42", 300, 300, 600, 900);
                Draw(canvas, BarcodeFormat.EAN_13, "4006381333931", 300, 120, 100, 700);
            }
        }
        Save(bitmap, path);
        return path;
    }

    private static void Draw(SKCanvas canvas, BarcodeFormat format, string text, int width, int height, int x, int y)
    {
        // ZXing.Net renders the symbol as pixel data at the requested size with a margin of 4; the
        // buffer is read as BGRA below.
        var symbol = new BarcodeWriterPixelData { Format = format, Options = new EncodingOptions { Width = width, Height = height, Margin = 4 } }.Write(text);
        using var image = SKImage.FromPixelCopy(new SKImageInfo(symbol.Width, symbol.Height, SKColorType.Bgra8888, SKAlphaType.Premul), symbol.Pixels);
        canvas.DrawImage(image, x, y, SKSamplingOptions.Default);
    }

    private static void Save(SKBitmap bitmap, string path)
    {
        // PNG is lossless, so the decoded pixels match what was drawn.
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        File.WriteAllBytes(path, data.ToArray());
    }
}
