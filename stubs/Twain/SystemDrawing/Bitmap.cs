// Stands in for GDI+'s System.Drawing.Bitmap and ImageFormat, which System.Drawing.Common offers on Windows only:
// a bitmap read from a stream and saved as PNG, done by SkiaSharp.
using SkiaSharp;

namespace System.Drawing
{
    public sealed class Bitmap : IDisposable
    {
        private readonly SKBitmap bitmap;

        public Bitmap(IO.Stream stream)
        {
            bitmap = SKBitmap.Decode(stream) ?? throw new ArgumentException("Parameter is not valid.", nameof(stream));
        }

        public int Width => bitmap.Width;

        public int Height => bitmap.Height;

        public void Save(IO.Stream stream, Imaging.ImageFormat format)
        {
            using SKData data = bitmap.Encode(format.Format, 100) ?? throw new System.Runtime.InteropServices.ExternalException("A generic error occurred in GDI+.");
            data.SaveTo(stream);
        }

        public void Dispose() => bitmap.Dispose();
    }
}

namespace System.Drawing.Imaging
{
    public sealed class ImageFormat
    {
        private ImageFormat(SKEncodedImageFormat format) => Format = format;

        public static ImageFormat Png { get; } = new(SKEncodedImageFormat.Png);

        internal SKEncodedImageFormat Format { get; }
    }
}
