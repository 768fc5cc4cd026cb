// Stands in for Dravobex.Selmetec.BarVision (the maker's barcode library): the grey page image
// every codec hands to the barcode engines.
namespace Dravobex.Selmetec.BarVision
{
    /// <summary>One page as 8-bit grey, one byte a pixel, rows packed (stride equals width).</summary>
    public sealed class GrayImage
    {
        private GrayImage(int width, int height, byte[] pixels)
        {
            Width = width;
            Height = height;
            Pixels = pixels;
        }

        public int Width { get; }
        public int Height { get; }
        public byte[] Pixels { get; }

        /// <summary>
        /// Converts colour rows to grey. The channels are in B, G, R order, as GDI+ 24bpp and
        /// Skia's Bgra8888 lay them out; a fourth byte is skipped, and one byte a pixel is taken
        /// as grey already. Row padding past width * bytesPerPixel is ignored.
        /// </summary>
        public static GrayImage FromColor(byte[] pixels, int width, int height, int bytesPerPixel, int stride)
        {
            ArgumentNullException.ThrowIfNull(pixels);
            if (width <= 0 || height <= 0 || bytesPerPixel is not (1 or 3 or 4) || stride < width * bytesPerPixel
                || pixels.Length < (long)stride * (height - 1) + width * bytesPerPixel)
            {
                throw new ArgumentException(string.Format(
                    "{0}x{1} pixels at {2} bytes a pixel do not fit {3} bytes with a stride of {4}.",
                    width, height, bytesPerPixel, pixels.Length, stride));
            }

            var gray = new byte[width * height];
            for (var y = 0; y < height; y++)
            {
                var row = y * stride;
                for (var x = 0; x < width; x++)
                {
                    var at = row + x * bytesPerPixel;
                    // ITU-R BT.601 luma in integers, rounded.
                    gray[y * width + x] = bytesPerPixel == 1
                        ? pixels[at]
                        : (byte)((114 * pixels[at] + 587 * pixels[at + 1] + 299 * pixels[at + 2] + 500) / 1000);
                }
            }
            return new GrayImage(width, height, gray);
        }
    }
}
