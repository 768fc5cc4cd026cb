// Stands in for Dravobex.Selmetec.BarVision (the maker's barcode library): its built-in codec, here
// SkiaSharp, which runs on Windows, Linux and macOS, x86-64 and Arm64.
using System.IO;
using SkiaSharp;

namespace Dravobex.Selmetec.BarVision
{
    /// <summary>
    /// PNG, JPEG, BMP, GIF (first frame) and WebP through SkiaSharp. Like the System.Drawing
    /// fallback, every page is composited onto opaque white first, so indexed, 16-bit and alpha
    /// inputs reach the engines in one layout and transparency reads as paper, not ink.
    /// </summary>
    internal sealed class SkiaImageCodec : IImageCodec
    {
        public string Name => "SkiaSharp";

        public bool CanDecode(Stream stream, string fileNameHint)
        {
            if (stream is not { CanRead: true, CanSeek: true })
            {
                return false;
            }
            var start = stream.Position;
            var header = new byte[12];
            var read = stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false);
            stream.Position = start;
            return (read >= 8 && header[0] == 0x89 && header[1] == 0x50 && header[2] == 0x4E && header[3] == 0x47)
                || (read >= 3 && header[0] == 0xFF && header[1] == 0xD8 && header[2] == 0xFF)
                || (read >= 2 && header[0] == 0x42 && header[1] == 0x4D)
                || (read >= 6 && header[0] == 0x47 && header[1] == 0x49 && header[2] == 0x46)
                || (read >= 12 && header.AsSpan(0, 4).SequenceEqual("RIFF"u8) && header.AsSpan(8, 4).SequenceEqual("WEBP"u8));
        }

        public IEnumerable<GrayImage> Decode(Stream stream, string fileNameHint)
        {
            using var data = SKData.Create(stream);
            using var decoded = data is null ? null : SKBitmap.Decode(data);
            if (decoded is null || decoded.Width <= 0 || decoded.Height <= 0)
            {
                throw new ImageDecodeException("SkiaSharp could not open the image " + Path.GetFileName(fileNameHint) + ".");
            }

            using var page = new SKBitmap(new SKImageInfo(decoded.Width, decoded.Height, SKColorType.Bgra8888, SKAlphaType.Opaque));
            using (var canvas = new SKCanvas(page))
            {
                canvas.Clear(SKColors.White);
                canvas.DrawBitmap(decoded, 0f, 0f, SKSamplingOptions.Default);
            }
            return [GrayImage.FromColor(page.Bytes, page.Width, page.Height, 4, page.RowBytes)];
        }
    }
}
