using SkiaSharp;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Bounds the memory that decoded page images take at once across the process: an eighth of the
/// machine's memory, at least 512 MiB, plus what the host adds. Each decode is admitted for its
/// image's pixel bytes times the working copies the caller makes, and waits while the others
/// already admitted would take it over the budget. An image larger than the whole budget is still
/// admitted, alone.
/// </summary>
internal static class PageImageBudget
{
    static readonly object sync = new();
    static long admitted;
    static readonly long baseBytes = Math.Max(512L << 20, SystemMemory.Read().Total / 8);
    static long budgetBytes;

    /// <summary>The bytes a host adds to the budget; none unless it sets them.</summary>
    internal static long BudgetBytes
    {
        get { lock (sync) return budgetBytes; }
        set
        {
            lock (sync)
            {
                budgetBytes = Math.Max(0, value);
                Monitor.PulseAll(sync);
            }
        }
    }

    /// <summary>Waits until the image at <paramref name="path"/> fits, then holds its share until disposed.</summary>
    internal static Lease Admit(string path, double copies = 1.0) =>
        Hold((long)Math.Ceiling(DecodedBytes(path) * Math.Max(1.0, copies)));

    /// <summary>Waits until the encoded image in <paramref name="encoded"/> fits, as a file's does.</summary>
    internal static Lease Admit(byte[] encoded, double copies = 1.0)
    {
        long decoded;
        using (var data = SKData.CreateCopy(encoded))
        using (var codec = SKCodec.Create(data))
            decoded = codec is null ? encoded.Length : (long)codec.Info.Width * codec.Info.Height * 4;
        return Hold((long)Math.Ceiling(decoded * Math.Max(1.0, copies)));
    }

    static Lease Hold(long bytes)
    {
        lock (sync)
        {
            while (admitted > 0 && admitted + bytes > baseBytes + budgetBytes)
                Monitor.Wait(sync);
            admitted += bytes;
        }
        return new Lease(bytes);
    }

    /// <summary>Four bytes a pixel as the header gives its size; the file's own length when it has none.</summary>
    static long DecodedBytes(string path)
    {
        try
        {
            using var codec = SKCodec.Create(path);
            if (codec is not null) return (long)codec.Info.Width * codec.Info.Height * 4;
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or ArgumentException)
        {
        }
        try { return new FileInfo(path).Length; }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or ArgumentException) { return 0; }
    }

    internal sealed class Lease : IDisposable
    {
        long bytes;

        internal Lease(long bytes) => this.bytes = bytes;

        public void Dispose()
        {
            var released = Interlocked.Exchange(ref bytes, 0);
            if (released == 0) return;
            lock (sync)
            {
                admitted -= released;
                Monitor.PulseAll(sync);
            }
        }
    }
}
