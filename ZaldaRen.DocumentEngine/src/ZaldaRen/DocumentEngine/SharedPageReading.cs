namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The read of one source page may serve one file once.
/// </summary>
/// <remarks>
/// The read is taken from a result another file already recorded for the same source page, and only
/// when that result's image and this page's image are the same pixels.
/// </remarks>
internal sealed class SharedPageReading
{
    internal const string Switch = "ZALDAREN_SHARED_PAGE_READINGS";

    private readonly object _gate = new();
    private readonly bool _ownsLocalReaders;
    private readonly Func<bool>? _ocrOnProcessor;

    /// <summary>
    /// Reuses and refusals counted so far. There is no refusal without a found result.
    /// </summary>
    internal int Reused => Volatile.Read(ref _reused);
    internal int Refused => Volatile.Read(ref _refused);

    private bool? _allowed;
    private int _reused;
    private int _refused;

    public SharedPageReading(bool ownsLocalReaders = true, Func<bool>? ocrOnProcessor = null)
    {
        _ownsLocalReaders = ownsLocalReaders;
        _ocrOnProcessor = ocrOnProcessor;
    }

    /// <summary>
    /// The result another file already made of the page's rendered image, provided its bytes are it.
    ///
    /// Null when there is no journal that keeps it, the mode is off, the result is a failure, or the
    /// page's bytes are not the image the result was made of.
    /// </summary>
    internal PageResult? Find(IWaveJournal? journal, string sourcePath, int sourcePageNumber, string pagePath)
    {
        // Without its own local readers, or with a journal that cannot share readings, there is
        // nothing to reuse, and the switch is never consulted.
        if (!_ownsLocalReaders || journal is not ISharedPageReadings crosses)
        {
            return null;
        }

        if (!Allowed())
        {
            return null;
        }

        PageResult? result;
        try
        {
            result = crosses.RecognizedElsewhere(sourcePath, sourcePageNumber);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A journal that cannot be read must not fail the conversion: there is no result to find.
            return null;
        }

        // A failed read is never handed on as a result.
        if (result == null || !string.IsNullOrWhiteSpace(result.NotReadReason))
        {
            return null;
        }

        // A result whose preview differs from this page is counted as refused, so Refused only
        // ever counts found, successful results.
        if (!SameImage(result.PreviewPath, pagePath))
        {
            System.Threading.Interlocked.Increment(ref _refused);
            return null;
        }

        System.Threading.Interlocked.Increment(ref _reused);
        return result;
    }

    /// <summary>
    /// Whether reuse is allowed in this process, decided once.
    ///
    /// It needs this process to own its local readers, the switch not set to "0", and OCR running on
    /// the processor.
    /// </summary>
    private bool Allowed()
    {
        lock (_gate)
        {
            // Decided on the first call and cached, so a later change to the switch or to the
            // processor setting is not seen by this instance.
            return _allowed ??= _ownsLocalReaders
                && Environment.GetEnvironmentVariable(Switch)?.Trim() != "0"
                && (_ocrOnProcessor ?? ParallelismProfileStore.OcrOnProcessor)();
        }
    }

    /// <summary>
    /// Whether two paths are the same image, by name where the full paths match and otherwise by
    /// bytes. Never the same where the bytes cannot be read.
    /// </summary>
    internal static bool SameImage(string left, string right)
    {
        try
        {
            var a = Path.GetFullPath(left);
            var b = Path.GetFullPath(right);
            // The path comparison ignores case, so two paths differing only in case count as the
            // same file even on a case-sensitive file system.
            if (string.Equals(a, b, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            var la = new FileInfo(a);
            var lb = new FileInfo(b);
            // A missing file or a length difference settles the answer without opening either
            // stream.
            if (!la.Exists || !lb.Exists || la.Length != lb.Length)
            {
                return false;
            }

            // Both streams share read, write and delete, so another holder of the file does not
            // make the open fail.
            using var leftStream = new FileStream(a, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 65536);
            using var rightStream = new FileStream(b, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 65536);
            var bufferA = new byte[65536];
            var bufferB = new byte[65536];
            while (true)
            {
                // ReadAtLeast fills the whole buffer except at the end of the stream, so both
                // sides advance in equal steps and equal files give equal counts every round. A
                // count of 0 on both sides means every byte matched.
                int na = leftStream.ReadAtLeast(bufferA.AsSpan(), bufferA.Length, throwOnEndOfStream: false);
                int nb = rightStream.ReadAtLeast(bufferB.AsSpan(), bufferB.Length, throwOnEndOfStream: false);
                if (na != nb)
                {
                    return false;
                }
                if (na == 0)
                {
                    return true;
                }
                if (!bufferA.AsSpan(0, na).SequenceEqual(bufferB.AsSpan(0, nb)))
                {
                    return false;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }
}
