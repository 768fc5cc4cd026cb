/*
 * Decodes an image held in a byte array and re-encodes it as PNG onto the caller's output stream.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace ZaldaRen.ScannerHost;

internal static class PageImages
{
    public static void WritePng(byte[] bmp, Stream output)
    {
        using (var source = new MemoryStream(bmp, false))
        using (var bitmap = new Bitmap(source))
        {
            bitmap.Save(output, ImageFormat.Png);
        }
    }
}
