using ZaldaRen.ScannerHost.Twain.Session;

namespace ZaldaRen.ScannerHost.Twain.Images;

/// <summary>
/// Stacks the buffer transfer's horizontal bands into one bottom-up DIB.
/// </summary>
/// <remarks>
/// Rows are kept in the order they arrive from the driver and flipped once,
/// when the bitmap is built.
/// </remarks>
public sealed class MemoryStrips
{
    private readonly List<byte[]> rows = [];
    private int width;
    private PixelKind pixel;

    /// <summary>Starts a stack of bands of one negotiated shape.</summary>
    /// <param name="width">Pixels across every band.</param>
    /// <param name="pixel">How each pixel is constructed.</param>
    public MemoryStrips(int width, PixelKind pixel)
    {
        this.width = width;
        this.pixel = pixel;
        // Any pixel kind other than gray or RGB is stored as 1 bit per pixel, matching the
        // two-entry palette.
        BitsPerPixel = pixel switch
        {
            PixelKind.Gray => 8,
            PixelKind.Rgb => 24,
            _ => 1,
        };
    }

    /// <summary>Bits a pixel occupies in the finished bitmap.</summary>
    public int BitsPerPixel { get; }

    /// <summary>Rows gathered so far.</summary>
    public int Rows => this.rows.Count;

    /// <summary>Bytes one picture row occupies.</summary>
    public int RowBytes => ((this.width * BitsPerPixel) + 7) / 8;

    /// <summary>Copies one band's rows into the stack.</summary>
    /// <param name="buffer">The readout buffer as the driver left it.</param>
    /// <param name="offset">Where the first row begins.</param>
    /// <param name="bytesPerRow">The band's stride, which sources may pad.</param>
    /// <param name="count">Rows the driver reports writing.</param>
    public void Add(byte[] buffer, int offset, int bytesPerRow, int count)
    {
        Guard.NotNull(buffer, nameof(buffer));
        // The long product keeps a large stride times row count from overflowing before it is
        // compared with the buffer length.
        if (bytesPerRow < RowBytes || offset + ((long)bytesPerRow * count) > buffer.Length)
        {
            throw new InvalidDataException("The scanner sent a strip shorter than its rows");
        }

        for (var row = 0; row < count; row++)
        {
            // Each row gets its own array because the caller reuses the same buffer for every
            // band.
            var band = new byte[this.RowBytes];
            Buffer.BlockCopy(buffer, offset + (row * bytesPerRow), band, 0, this.RowBytes);
            if (this.pixel == PixelKind.Rgb)
                SwapRedBlue(band);
            this.rows.Add(band);
        }
    }

    /// <summary>Builds the finished bottom-up DIB.</summary>
    /// <param name="dpi">The scan resolution, recorded in the header.</param>
    /// <returns>Rows stored bottom-up, the orientation every viewer expects.</returns>
    public TwainImage ToImage(int dpi)
    {
        // Bitmap rows are padded to 4 bytes; a 1-bit image 100 pixels wide has 13 data bytes but a
        // stride of 16.
        var stride = (((this.width * BitsPerPixel) + 31) / 32) * 4;
        var paletteBytes = PaletteEntries() * 4;
        var headerSize = Dib.FileHeaderSize + 40;
        var pixelOffset = headerSize + paletteBytes;
        // The padding bytes in each row stay zero because the array is newly allocated.
        var bmp = new byte[pixelOffset + (stride * this.rows.Count)];

        Dib.WriteFileHeader(bmp, fileSize: bmp.Length, pixelOffset);
        WriteInfoHeader(bmp, imageSize: stride * this.rows.Count, dpi);
        WritePalette(bmp, headerSize);

        // The stack is kept in scan order; the bitmap is flipped here, once,
        // rather than per strip.
        for (var row = 0; row < this.rows.Count; row++)
        {
            Buffer.BlockCopy(
                this.rows[row],
                0,
                bmp,
                pixelOffset + ((this.rows.Count - 1 - row) * stride),
                this.RowBytes);
        }
        return new TwainImage(
            bmp,
            this.width,
            this.rows.Count,
            BitsPerPixel);
    }

    /// <summary>Two-entry black-and-white palette, 256-entry grayscale, none for colour.</summary>
    private int PaletteEntries() => this.pixel switch
    {
        PixelKind.Gray => 256,
        PixelKind.Rgb => 0,
        _ => 2,
    };

    private void WriteInfoHeader(byte[] bmp, int imageSize, int dpi)
    {
        const int at = Dib.FileHeaderSize;
        BitConverter.GetBytes(40).CopyTo(bmp, at);
        BitConverter.GetBytes(this.width).CopyTo(bmp, at + 4);
        // A positive height here declares the rows bottom-up, matching the order they are copied
        // in.
        BitConverter.GetBytes(this.rows.Count).CopyTo(bmp, at + 8);
        BitConverter.GetBytes((short)1).CopyTo(bmp, at + 12);               // Planes
        BitConverter.GetBytes((short)BitsPerPixel).CopyTo(bmp, at + 14);
        BitConverter.GetBytes(DibHeader.BiRgb).CopyTo(bmp, at + 16);
        BitConverter.GetBytes(imageSize).CopyTo(bmp, at + 20);

        // Resolution is recorded in pixels per metre, not DPI.
        var metres = (int)Math.Round(dpi / 0.0254);
        BitConverter.GetBytes(metres).CopyTo(bmp, at + 24);
        BitConverter.GetBytes(metres).CopyTo(bmp, at + 28);
        BitConverter.GetBytes(this.PaletteEntries()).CopyTo(bmp, at + 32);
    }

    private void WritePalette(byte[] bmp, int at)
    {
        // Grayscale ramps the index; black-and-white maps 0 → black, 1 → white.
        var entries = this.PaletteEntries();
        for (var entry = 0; entry < entries; entry++)
        {
            // With two entries the levels are 0 and 255; with 256 the index is its own gray level.
            var level = (byte)(entries == 2 ? entry * 255 : entry);
            bmp[at + (entry * 4)] = level;
            bmp[at + (entry * 4) + 1] = level;
            bmp[at + (entry * 4) + 2] = level;

            // The fourth byte is reserved and stays zero.
        }
    }

    /// <summary>The driver sends red first; a DIB stores blue first.</summary>
    private static void SwapRedBlue(byte[] row)
    {
        // The bound stops at the last whole pixel, so any trailing partial triple is left alone.
        for (var at = 0; at + 2 < row.Length; at += 3)
        {
            (row[at], row[at + 2]) = (row[at + 2], row[at]);
        }
    }
}
