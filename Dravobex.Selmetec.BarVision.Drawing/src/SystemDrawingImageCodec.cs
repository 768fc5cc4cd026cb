using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using Dravobex.Selmetec.BarVision;

namespace Dravobex.Selmetec.BarVision.Drawing
{
    /// <summary>
    /// The <b>Windows fallback</b> codec: Tiff, Bmp, Jpeg, Gif and Png decoded by GDI+.
    /// It never claims PDF.
    ///
    /// Every page is composited onto a pure white 24bpp bitmap before it reaches the engine, so
    /// indexed, 16-bit and alpha inputs are all normalised to one well understood layout.
    ///
    /// The pixel data is lifted off the LockBits buffer immediately and the Image is always disposed.
    /// </summary>
    public sealed class SystemDrawingImageCodec : IImageCodec
    {
        private static int _registered;

        /// <summary>Idempotent registration of the Windows fallback.</summary>
        public static void Register()
        {
            // Exchange makes registration happen at most once even when several threads call
            // Register at the same time.
            if (Interlocked.Exchange(ref _registered, 1) == 0)
            {
                ImageCodecs.Register(new SystemDrawingImageCodec());
            }
        }

        /// <summary>Clears the registration flag so that <see cref="Register"/> registers again.</summary>
        public static void ResetRegistration()
        {
            Interlocked.Exchange(ref _registered, 0);
        }

        public string Name
        {
            get { return "System.Drawing"; }
        }

        /// <summary>The fallback recognises only unambiguous GDI+ signatures.</summary>
        public bool CanDecode(Stream stream, string fileNameHint)
        {
            if (stream == null || !stream.CanRead)
            {
                return false;
            }

            Span<byte> header = stackalloc byte[12];
            int read = ReadHeader(stream, header);
            // Fewer than 4 bytes cannot match the TIFF check, and the shorter signatures are not
            // trusted on so little data.
            if (read < 4)
            {
                return false;
            }
            // This is the PNG signature; at least 8 bytes must be present before it is accepted.
            if (read >= 8 && header[0] == 0x89 && header[1] == 0x50 && header[2] == 0x4E && header[3] == 0x47)
            {
                return true;
            }
            if (header[0] == 0xFF && header[1] == 0xD8 && header[2] == 0xFF)
            {
                return true;
            }
            if (header[0] == 0x42 && header[1] == 0x4D)
            {
                return true;
            }
            // This is a GIF signature; at least 6 bytes are required.
            if (read >= 6 && header[0] == 0x47 && header[1] == 0x49 && header[2] == 0x46)
            {
                return true;
            }
            // These are the TIFF byte orders, little-endian "II*\0" and big-endian "MM\0*".
            if ((header[0] == 0x49 && header[1] == 0x49 && header[2] == 0x2A && header[3] == 0x00) ||
                (header[0] == 0x4D && header[1] == 0x4D && header[2] == 0x00 && header[3] == 0x2A))
            {
                return true;
            }
            return false;
        }

        public IEnumerable<GrayImage> Decode(Stream stream, string fileNameHint)
        {
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }

            Image image;
            try
            {
                image = Image.FromStream(EnsureSeekable(stream), useEmbeddedColorManagement: false,
                    validateImageData: false);
            }
            catch (Exception e)
            {
                throw new ImageDecodeException("System.Drawing could not open the image: " + e.Message, e);
            }

            // Decode opens the image eagerly, so open failures surface here, but page conversion
            // is deferred until the caller enumerates.
            return EnumeratePages(image);
        }

        private static IEnumerable<GrayImage> EnumeratePages(Image image)
        {
            // The image is disposed only when enumeration finishes or the enumerator is disposed.
            // A caller that abandons the sequence without disposing it keeps the GDI+ image alive.
            using (image)
            {
                int pageCount = 1;
                try
                {
                    // A frame count of 0 is raised to 1, so at least one page is always yielded.
                    pageCount = Math.Max(1, image.GetFrameCount(FrameDimension.Page));
                }
                catch (Exception)
                {
                    // single frame image type (Bmp, Jpeg...) - fall through with one page
                }
                for (int page = 0; page < pageCount; page++)
                {
                    if (pageCount > 1)
                    {
                        // SelectActiveFrame changes the shared Image state, so each page must be
                        // converted by ToGray before the next frame is selected.
                        image.SelectActiveFrame(FrameDimension.Page, page);
                    }
                    yield return ToGray(image);
                }
            }
        }

        /// <summary>
        /// Stops a single oversized page before it reaches the renderer. The 24bpp copy has a stride
        /// rounded up to 4 bytes and must fit in a single .NET array; the estimated total for the
        /// conversion is bounded separately, with a lower ceiling in a 32-bit process.
        /// </summary>
        private static void GuardAgainstOversizedFrame(int width, int height)
        {
            // The width and height are widened to long first, so the products cannot overflow int
            // for any page that passes the earlier size check.
            long pixels = (long)width * height;
            // Each 24bpp row is padded to a multiple of 4 bytes. For width 5 the row needs 15
            // bytes and pads to 16, so 1000 rows come to 16,000 bytes.
            long destinationBytes = ((width * 3L + 3) & ~3L) * height;
            const long MaxArrayBytes = int.MaxValue;
            if (destinationBytes > MaxArrayBytes)
            {
                throw new ImageDecodeException(
                    string.Format("Image is {0}x{1}; a 24bpp copy needs {2:N0} bytes, " +
                                  "which exceeds the maximum size of a single .NET array. " +
                                  "The page cannot be decoded at this resolution.",
                        width, height, destinationBytes));
            }
            // The estimate counts the 24bpp surface twice, once for the bitmap and once for the
            // managed copy, plus one byte per pixel for the gray result. For 10000x10000 that is
            // 300,000,000 * 2 + 100,000,000 = 700,000,000 bytes, which is over the 600 MB ceiling
            // in a 32-bit process but under 4 GB in a 64-bit one.
            long estimatedCommit = destinationBytes * 2 + pixels;
            long ceiling = IntPtr.Size == 4 ? 600L * 1024 * 1024 : 4L << 30;
            if (estimatedCommit > ceiling)
            {
                throw new ImageDecodeException(
                    string.Format("Image is {0}x{1} ({2:N0} pixels). Converting it would " +
                                  "commit about {3:N0} MB in a {4}-bit process, above the {5:N0} MB ",
                        width, height, pixels, estimatedCommit / (1024 * 1024),
                        IntPtr.Size * 8, ceiling / (1024 * 1024)) +
                    "conversion ceiling. Reduce the scan resolution or process the page in a 64-bit host.");
            }
        }

        /// <summary>
        /// Composites the frame onto a white 24bpp surface and converts the copied pixels to gray.
        /// </summary>
        private static GrayImage ToGray(Image image)
        {
            int width = image.Width;
            int height = image.Height;
            if (width <= 0 || height <= 0)
            {
                throw new ImageDecodeException(string.Format("Image has a degenerate size ({0}x{1}).", width, height));
            }
            GuardAgainstOversizedFrame(width, height);

            using (Bitmap rgb = new Bitmap(width, height, PixelFormat.Format24bppRgb))
            {
                BitmapData data;
                using (Graphics graphics = Graphics.FromImage(rgb))
                {
                    graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
                    // Half pixel offset together with nearest-neighbour interpolation makes the
                    // same-size draw map source pixels one-to-one, with no blending at the edges.
                    graphics.PixelOffsetMode = PixelOffsetMode.Half;
                    // Clearing to white first means transparent or alpha pixels composite onto
                    // white rather than black.
                    graphics.Clear(Color.White);
                    graphics.DrawImage(image, new Rectangle(0, 0, width, height));
                }

                data = rgb.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly,
                    PixelFormat.Format24bppRgb);
                try
                {
                    // The stride can be negative for bottom-up bitmaps. The absolute value is used
                    // as the row pitch of the copied buffer.
                    int stride = Math.Abs(data.Stride);
                    // This product fits in int because GuardAgainstOversizedFrame has already
                    // bounded it by int.MaxValue.
                    byte[] pixels = new byte[stride * height];
                    System.Runtime.InteropServices.Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
                    return GrayImage.FromColor(pixels, width, height, 3, stride);
                }
                finally
                {
                    rgb.UnlockBits(data);
                }
            }
        }

        private static Stream EnsureSeekable(Stream stream)
        {
            if (stream.CanSeek)
            {
                return stream;
            }
            // GDI+ needs a seekable stream, so a non-seekable input is buffered whole into memory.
            MemoryStream copy = new MemoryStream();
            stream.CopyTo(copy);
            copy.Position = 0;
            return copy;
        }

        private static int ReadHeader(Stream stream, Span<byte> header)
        {
            // A non-seekable stream cannot be rewound, so probing it consumes the header bytes.
            long start = stream.CanSeek ? stream.Position : 0;
            try
            {
                byte[] buffer = new byte[header.Length];
                int total = 0;
                // Read may return fewer bytes than requested, so the loop keeps reading until the
                // buffer is full or the stream ends.
                while (total < buffer.Length)
                {
                    int n = stream.Read(buffer, total, buffer.Length - total);
                    if (n <= 0)
                    {
                        break;
                    }
                    total += n;
                }
                for (int i = 0; i < total; i++)
                {
                    header[i] = buffer[i];
                }
                return total;
            }
            finally
            {
                if (stream.CanSeek)
                {
                    stream.Position = start;
                }
            }
        }
    }
}
