using System.Diagnostics.CodeAnalysis;

namespace ZaldaRen.ScannerHost.Twain.Images;

/// <summary>
/// The information header at the start of a bitmap.
/// </summary>
/// <remarks>
/// A <c>BITMAPINFOHEADER</c> is deliberate over the v4 and v5 headers: it is
/// what the drivers send, and every viewer reads it.
/// </remarks>
[SuppressMessage("Design", "MA0051:Method is too long", Justification = "the binary layout is declared field by field; splitting it would hide the offsets")]
[SuppressMessage("Style", "MA0048:File name must match type name", Justification = "the companion reads the same format and belongs beside the type")]
public sealed record DibHeader(
    int HeaderSize,
    int Width,
    int Height,
    int BitCount,
    int Compression,
    int ImageSize,
    int ColorsUsed)
{
    /// <summary>
    /// Uncompressed rows.
    /// </summary>
    public const int BiRgb = 0;

    /// <summary>Bit-field masks following a v1 header; only 16/32-bit rows are masked.</summary>
    public const int BiBitFields = 3;

    /// <summary>Colour-table entries the rows index into.</summary>
    /// <remarks>
    /// A v1 header may name none, and a 1-, 4- or 8-bit image then implies
    /// <c>2^bits</c>. Bit-field masks after a 40-byte header add 12 bytes.
    /// </remarks>
    public int PaletteBytes =>
        (ColorsUsed != 0 ? ColorsUsed : BitCount <= 8 ? 1 << BitCount : 0) * 4
        + (Compression == BiBitFields && HeaderSize == 40 ? 12 : 0);

    /// <summary>Bytes per padded, bottom-up scan line.</summary>
    public int Stride => ((this.Width * BitCount) + 31) / 32 * 4;

    /// <summary>Bytes the pixel rows occupy.</summary>
    /// <remarks>
    /// Uncompressed images report <c>biSizeImage</c> as zero as often as not,
    /// so it cannot be the answer; compressed ones must say it, since the rows
    /// cannot be counted from the dimensions.
    /// </remarks>
    public long PixelBytes => Compression is BiRgb or BiBitFields
        ? (long)Stride * Math.Abs(Height)
        : ImageSize;

    /// <summary>The whole block: everything from the header to the end of the pixels.</summary>
    public long TotalBytes => HeaderSize + PaletteBytes + PixelBytes;
}

/// <summary>
/// Moves a <c>DIB</c> between the driver's form and the pictures the apps want.
/// </summary>
/// <remarks>
/// The driver delivers a bare <c>BITMAPINFOHEADER</c> block; viewers open a
/// file. The whole job of this type is adding the missing 14-byte
/// <c>BITMAPFILEHEADER</c> and making sure the rest of it is honest.
/// </remarks>
[SuppressMessage("Design", "MA0048:File name must match type name", Justification = "the producers of the form they read are kept together")]
public static class Dib
{
    /// <summary>The file header that precedes a bare DIB.</summary>
    public const int FileHeaderSize = 14;

    /// <summary>Reads the information header at <paramref name="offset"/>.</summary>
    public static DibHeader ReadHeader(byte[] bytes, int offset = 0)
    {
        Guard.NotNull(bytes, nameof(bytes));
        // The bounds are checked before any read so a short buffer raises a clear error rather
        // than an out-of-range exception.
        if (bytes.Length - offset < 40)
        {
            throw new InvalidDataException(
                "The scanner handed over an image too short to be a bitmap");
        }
        return new DibHeader(
            HeaderSize: BitConverter.ToInt32(bytes, offset),
            Width: BitConverter.ToInt32(bytes, offset + 4),
            Height: BitConverter.ToInt32(bytes, offset + 8),
            BitCount: BitConverter.ToInt16(bytes, offset + 14),
            Compression: BitConverter.ToInt32(bytes, offset + 16),
            ImageSize: BitConverter.ToInt32(bytes, offset + 20),
            ColorsUsed: BitConverter.ToInt32(bytes, offset + 32));
    }

    /// <summary>Builds an openable <c>BMP</c> around a bare DIB.</summary>
    public static byte[] ToBmp(byte[] dib)
    {
        var header = ReadHeader(dib);
        // The file is the bare block with the file header in front, so its size is always the
        // block's length plus 14.
        var bmp = new byte[FileHeaderSize + dib.Length];
        WriteFileHeader(
            bmp,
            fileSize: bmp.Length,
            pixelOffset: FileHeaderSize + header.HeaderSize + header.PaletteBytes);
        Buffer.BlockCopy(dib, 0, bmp, FileHeaderSize, dib.Length);
        return bmp;
    }

    /// <summary>
    /// Sets the resolution the information header otherwise reports as empty.
    /// </summary>
    /// <remarks>
    /// Drivers routinely report zero here, and the scan then reads as having no
    /// resolution at all. This is a no-op when the bitmap's figures are already there.
    /// </remarks>
    /// <param name="bitmap">A DIB whose own resolution is zero.</param>
    /// <param name="dpi">The resolution to record.</param>
    /// <param name="offset">Where the DIB starts within <paramref name="bitmap"/>.</param>
    /// <returns>Whether anything was written.</returns>
    public static bool FillResolution(byte[] bitmap, int dpi, int offset = 0) =>
        FillResolution(bitmap, dpi, dpi, offset);

    /// <summary>
    /// Sets both resolutions the information header otherwise reports as empty.
    /// </summary>
    /// <param name="bitmap">A DIB whose own resolution is zero.</param>
    /// <param name="xDpi">The horizontal resolution to record.</param>
    /// <param name="yDpi">The vertical resolution to record.</param>
    /// <param name="offset">Where the DIB starts within <paramref name="bitmap"/>.</param>
    /// <returns>Whether anything was written.</returns>
    /// <remarks>
    /// Both axes are filled independently; an axis with no figure of its own
    /// takes the other one's.
    /// </remarks>
    public static bool FillResolution(byte[] bitmap, int xDpi, int yDpi, int offset)
    {
        Guard.NotNull(bitmap, nameof(bitmap));
        // A header size below 40 means a shorter header without resolution fields, so nothing is
        // written.
        if (offset < 0 || bitmap.Length - offset < 40 || BitConverter.ToInt32(bitmap, offset) < 40)
            return false; // Empty, or too short to say anything about itself.

        var filled = false;
        foreach (var (field, dpi) in new[]
        {
            (offset + 24, xDpi > 0 ? xDpi : yDpi),
            (offset + 28, yDpi > 0 ? yDpi : xDpi),
        })
        {
            // A field that already holds a positive value is kept, so the driver's own figure
            // always wins.
            if (dpi <= 0 || BitConverter.ToInt32(bitmap, field) > 0)
                continue; // Nothing to say, or the driver already said it.

            // Resolution is recorded in pixels per metre, not DPI.
            BitConverter
                .GetBytes((int)Math.Round(dpi / 0.0254d))
                .CopyTo(bitmap, field);
            filled = true;
        }
        return filled;
    }

    /// <summary>Writes the 14-byte file header in place.</summary>
    public static void WriteFileHeader(byte[] bmp, int fileSize, int pixelOffset)
    {
        Guard.NotNull(bmp, nameof(bmp));
        bmp[0] = (byte)'B';
        bmp[1] = (byte)'M';
        BitConverter.GetBytes(fileSize).CopyTo(bmp, 2);

        // bfReserved1/2 are zero.
        BitConverter.GetBytes(0).CopyTo(bmp, 6);
        // This offset tells readers where pixel rows begin; it must count the palette, or viewers
        // read palette bytes as pixels.
        BitConverter.GetBytes(pixelOffset).CopyTo(bmp, 10);
    }
}
