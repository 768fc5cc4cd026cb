/*
 * Renders test pages with barcodes and decodes them through the host-registered reader and through
 * a sandbox of worker processes. The second test swaps in a worker that always exits with code 3.
 * This shows one retry on a new process and then a refusal. Each test gets its own temporary
 * folder, which is deleted on dispose.
 */
using SkiaSharp;
using ZXing;
using ZXing.Common;

namespace ZaldaRen.DocumentEngine.Tests;

/// <summary>Barcodes as the engine reads them: through the reader its host registers, in worker processes.</summary>
public sealed class BarcodeSandboxTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("zaldaren-barcodes-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public async Task EngineReaderReadsEachPageOnItsOwnLane()
    {
        // Registration has to come before the defaults hand out a reader.
        DesktopEngineHost.Register();
        var reader = EngineHostDefaults.BarcodeReader(2);
        try
        {
            // Both pages are decoded at the same time through the reader built with 2.
            var pages = await Task.WhenAll(
                reader.DecodeAsync(Page("codes.png", true), false, default),
                reader.DecodeAsync(Page("blank.png", false), false, default));

            Assert.Equal(["Code128:SEP-0001", "QR:ZaldaRen batch 42"],
                pages[0].Select(code => code.Symbology + ":" + code.Value).Order());
            Assert.Empty(pages[1]);
        }
        finally
        {
            (reader as IDisposable)?.Dispose();
        }
    }

    [Fact]
    public async Task APageWhoseWorkerDiesIsTriedOnceMoreOnAFreshProcessThenRefused()
    {
        var worker = Path.Combine(_folder, "crashing-worker");
        // A shell script that exits with code 3 at once, made executable so it can be started as a
        // worker.
        File.WriteAllText(worker, "#!/bin/sh\nexit 3\n");
        File.SetUnixFileMode(worker, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        using var sandbox = new BarcodeSandbox(1, () => worker);

        var refused = await Assert.ThrowsAsync<BarcodePageUndecodableException>(
            () => sandbox.DecodeAsync(Page("codes.png", true), false, default));

        // Two attempts in all: the first process and one fresh restart.
        Assert.Contains("2 times", refused.Message);
        Assert.Contains("code 3", refused.Message);
        // One restart, not two, before the page is refused.
        Assert.Equal(1, sandbox.Restarts);
    }

    private string Page(string name, bool codes)
    {
        var path = Path.Combine(_folder, name);
        // A 1000 x 1400 white page. The QR code at (600, 900) sized 300 ends at 900 and 1200,
        // inside the page.
        using var bitmap = new SKBitmap(1000, 1400);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.White);
            if (codes)
            {
                Draw(canvas, BarcodeFormat.CODE_128, "SEP-0001", 400, 120, 60, 60);
                Draw(canvas, BarcodeFormat.QR_CODE, "ZaldaRen batch 42", 300, 300, 600, 900);
            }
        }
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        File.WriteAllBytes(path, data.ToArray());
        return path;
    }

    private static void Draw(SKCanvas canvas, BarcodeFormat format, string text, int width, int height, int x, int y)
    {
        // Draws the symbol as pixel data with a margin of 4 at the requested size.
        var symbol = new BarcodeWriterPixelData { Format = format, Options = new EncodingOptions { Width = width, Height = height, Margin = 4 } }.Write(text);
        // The writer's pixels are copied as BGRA premultiplied to match its byte layout.
        using var image = SKImage.FromPixelCopy(new SKImageInfo(symbol.Width, symbol.Height, SKColorType.Bgra8888, SKAlphaType.Premul), symbol.Pixels);
        canvas.DrawImage(image, x, y, SKSamplingOptions.Default);
    }
}
