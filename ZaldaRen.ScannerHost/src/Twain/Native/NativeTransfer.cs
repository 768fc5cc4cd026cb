using System.Runtime.InteropServices;
using ZaldaRen.ScannerHost.Twain.Images;
using ZaldaRen.ScannerHost.Twain.Session;

namespace ZaldaRen.ScannerHost.Twain.Native;

/// <summary>
/// Pulls an image across the native interface.
/// </summary>
/// <remarks>
/// Both transfer forms end in a bitmap file with a bottom-up <see cref="Dib"/> inside.
/// </remarks>
internal static class NativeTransfer
{
    /// <summary>
    /// Used when the driver names no preferred buffer size, or one outside the accepted range of 1
    /// byte up to just under 64 MiB.
    /// </summary>
    private const int DefaultStrip = 256 * 1024;

    /// <summary>Reads the whole image before the source is released.</summary>
    public static TwainReply Native(DsmCalls calls, out TwainImage? image)
    {
        const ushort xferDone = 6;
        image = null;
        var handle = IntPtr.Zero;
        // The driver writes the image handle through this pointer-sized cell, so the cell must
        // outlive the call and be zeroed first.
        var holder = Marshal.AllocHGlobal(IntPtr.Size);
        try
        {
            // Zeroing first means a driver that writes nothing leaves a null handle rather than
            // garbage for the finally block to free.
            Marshal.WriteIntPtr(holder, IntPtr.Zero);
            var rc = calls.Raw(calls.Source, Dg.Image, Dat.ImageNativeXfer, Msg.Get, holder);
            // The handle is read back even on failure so that anything the driver did hand over is
            // still freed below.
            handle = Marshal.ReadIntPtr(holder);

            // The bitmap's own resolution is often blank; the image information
            // block is only asked for when it is.
            if (rc == xferDone && handle != IntPtr.Zero)
                image = ReadDib(
                    calls.Memory,
                    handle,
                    () => InfoResolution(calls));
            // The reply is built before the finally block runs, so the handle is freed only after
            // the reply and image are complete.
            return calls.Reply(rc, calls.Source);
        }
        finally
        {
            // The handle is freed on every path, including when reading the bitmap throws; ReadDib
            // only unlocks it.
            calls.Memory.Free(handle);
            Marshal.FreeHGlobal(holder);
        }
    }

    /// <summary>Pulls bands into a buffer of the driver's preferred size.</summary>
    public static TwainReply Memory(DsmCalls calls, out TwainImage? image)
    {
        const ushort xferDone = 6;
        image = null;
        // The eight-entry sample array is allocated up front so the fixed-size block the driver
        // fills has room for every channel.
        var info = new TwImageInfo { BitsPerSample = new short[8] };

        // The driver states what it will send, so the width and colour type of
        // the strips need no guessing.
        var meta = calls.Call(calls.Source, Dg.Image, Dat.ImageInfo, Msg.Get, ref info);
        if (!meta.IsSuccess)
            return meta;

        var setup = default(TwSetupMemXfer);
        // A failed setup call or an out-of-range preference both fall back to the default strip
        // size, which also keeps the cast to int in range.
        var size = calls.Call(calls.Source, Dg.Control, Dat.SetupMemXfer, Msg.Get, ref setup).IsSuccess
            && setup.Preferred is > 0 and < 64 * 1024 * 1024
                ? (int)setup.Preferred
                : DefaultStrip;

        // The width and sampling come from the image information read above, so every band is
        // checked against that shape.
        var strips = new MemoryStrips(info.ImageWidth, StripPixel(info));
        var result = Strips(calls, strips, size);
        // An image is built only when the driver reports the page finished; a cancelled or failed
        // run leaves image null.
        if (result.Rc == xferDone)
            image = strips.ToImage(info.XResolution.Whole);
        return result;
    }

    /// <summary>Reads the sampling a <see cref="TwImageInfo"/> carries.</summary>
    /// <remarks>Pixel types 0, 1 and 2 are black and white, gray and RGB; compression 0 is none.</remarks>
    private static PixelKind StripPixel(TwImageInfo info) => info.PixelType switch
    {
        0 when info.BitsPerPixel == 1 && info.Compression == 0 => PixelKind.BlackWhite,
        1 when info.BitsPerPixel == 8 && info.Compression == 0 => PixelKind.Gray,
        2 when info.BitsPerPixel == 24 && info.Compression == 0 => PixelKind.Rgb,
        _ => throw new InvalidDataException(
            $"The scanner offered strips this host cannot read (pixel type " +
            $"{info.PixelType}, {info.BitsPerPixel} bits, compression " +
            $"{info.Compression})"),
    };

    /// <summary>The information block's own reading of the resolution.</summary>
    private static (int XDpi, int YDpi) InfoResolution(DsmCalls calls)
    {
        // This block is only requested lazily from ReadDib, and only when the bitmap's own
        // resolution fields are blank.
        var info = new TwImageInfo { BitsPerSample = new short[8] };
        // A failed call yields zeros, which FillResolution treats as nothing to record, leaving
        // the fields blank.
        return calls.Call(calls.Source, Dg.Image, Dat.ImageInfo, Msg.Get, ref info).IsSuccess
            ? ((int)info.XResolution.Whole, (int)info.YResolution.Whole)
            : (0, 0);
    }

    /// <summary>Pulls bands until the driver signals the page is complete.</summary>
    private static TwainReply Strips(DsmCalls calls, MemoryStrips strips, int size)
    {
        const ushort xferDone = 6;
        // One native buffer is reused for every band; the managed copy below is the same size, so
        // a full band always fits.
        var buffer = Marshal.AllocHGlobal(size);
        var bytes = new byte[size];
        try
        {
            TwainReply reply;
            do
            {
                // Every field is set to its all-ones value so the driver fills it in; the memory
                // block names a buffer this host allocated and owns.
                var band = new TwImageMemXfer
                {
                    Compression = 0xFFFF, // don't care
                    BytesPerRow = uint.MaxValue,
                    Columns = uint.MaxValue,
                    Rows = uint.MaxValue,
                    XOffset = uint.MaxValue,
                    YOffset = uint.MaxValue,
                    BytesWritten = uint.MaxValue,
                    Memory = new TwMemory
                    {
                        Flags = 0x0009, // app-owned pointer
                        Length = (uint)size,
                        TheMem = buffer,
                    },
                };
                reply = calls.Call(
                    calls.Source, Dg.Image, Dat.ImageMemXfer, Msg.Get, ref band);

                // Anything other than success or transfer-done stops the loop and is passed back
                // as is, dropping any rows gathered so far.
                if (reply.Rc is not (Cc.Success or xferDone))
                    return reply;

                // The copy is capped at the buffer size so a driver reporting more bytes than it
                // was given cannot overrun the managed array.
                Marshal.Copy(buffer, bytes, 0, (int)Math.Min(band.BytesWritten, (uint)size));
                // Rows are cut by the band's own stride, so padding the driver adds at the end of
                // each row is dropped here.
                strips.Add(bytes, 0, (int)band.BytesPerRow, (int)band.Rows);
            }
            while (reply.Rc != xferDone);
            return reply;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>Copies a driver-owned image out of its locked handle.</summary>
    /// <remarks>
    /// The handle is unlocked here; freeing it is the caller's business.
    /// </remarks>
    private static TwainImage ReadDib(DsmMemory memory, IntPtr handle, Func<(int XDpi, int YDpi)> resolution)
    {
        // The locked pointer may equal the handle itself, which is why the unlock below is skipped
        // in that case.
        var locked = memory.Lock(handle);
        try
        {
            // The header is read first so the block can be sized exactly; the
            // handle's own size caps it when that is smaller.
            var probe = new byte[40];
            Marshal.Copy(locked, probe, 0, probe.Length);
            var header = Dib.ReadHeader(probe);
            var size = header.TotalBytes;
            var reported = memory.SizeOf(handle);
            // A reported size of zero means the handle's size is unknown, so the header's own
            // figure is kept.
            if (reported > 0 && reported < size)
                size = reported;

            var span = new byte[size];
            Marshal.Copy(locked, span, 0, span.Length);

            // Pixel resolution lives in its own fields and is routinely blank in
            // what the driver reports; the image information block is the fallback.
            if (span.Length >= 40 &&
                (BitConverter.ToInt32(span, 24) <= 0 || BitConverter.ToInt32(span, 28) <= 0))
            {
                var (xDpi, yDpi) = resolution();
                Dib.FillResolution(span, xDpi, yDpi, 0);
            }

            var bmp = Dib.ToBmp(span);
            // The height is made positive because a negative height marks a top-down bitmap, not a
            // smaller one.
            return new TwainImage(bmp, header.Width, Math.Abs(header.Height), header.BitCount);
        }
        finally
        {
            // Only a handle that locked to a different pointer is unlocked; the handle is freed by
            // the caller.
            if (locked != handle)
                memory.Unlock(handle);
        }
    }
}
