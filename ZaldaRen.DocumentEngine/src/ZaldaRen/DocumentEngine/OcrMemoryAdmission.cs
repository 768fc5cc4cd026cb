using System.Buffers.Binary;
using System.Drawing;
using System.IO;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Per-page memory admission for OCR. A page larger than an ordinary page is charged by
/// its pixel count, and is admitted only while the charges in flight fit above the memory
/// floor (and under the lab cap, where one is set). Waiters are served first come, first
/// served. A page that charges nothing, or one with nothing else in flight, is always
/// admitted.
/// </summary>
internal sealed class OcrMemoryAdmission
{
    /// <summary>
    /// How long an admission waits for room before re-reading the sample. Waits also wake
    /// whenever a page completes, so this is only the cadence at which a quiet spell
    /// re-reads; it does not delay admission.
    /// </summary>
    internal static readonly TimeSpan RecheckPeriod = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Bytes an OCR page is charged per pixel above the ordinary page.
    /// </summary>
    internal const long BytesPerPixel = 70;
    /// <summary>
    /// Pages at or under this pixel count are charged nothing, so ordinary scans never wait on
    /// admission.
    /// </summary>
    internal const long OrdinaryPagePixels = 5843750; // 2125 x 2750

    private readonly Func<(long Total, long Available)> _read;
    private readonly long _cap;
    private long _reserved;
    private long _baseline;
    private int _inFlight;
    private bool _waitingNoted;
    private readonly object _sync = new();

    /// <summary>
    /// Waiters in the order they asked; only the head is admitted.
    /// </summary>
    private readonly LinkedList<object> _queue = new();

    /// <summary>
    /// Replaced on every state change; a waiter parks on the snapshot it read under
    /// the lock, so a release cannot fall between the read and the park.
    /// </summary>
    private TaskCompletionSource _changed = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Without a cap, long.MaxValue makes the cap term of the charge test always hold, since a
    /// charge is at most about 1.3e12 bytes and reservedBytes + pageBytes cannot overflow at
    /// realistic sizes.
    /// </summary>
    internal OcrMemoryAdmission(Func<(long Total, long Available)> read, long? capBytes = null)
    {
        _read = read;
        _cap = capBytes ?? long.MaxValue;
    }

    internal long Reserved { get { lock (_sync) return _reserved; } }
    internal int InFlight { get { lock (_sync) return _inFlight; } }

    /// <summary>
    /// The process-wide admission: the real reading of the box, capped by
    /// <see cref="LabRoomVariable"/> where it is set.
    /// </summary>
    internal static OcrMemoryAdmission Shared { get; } = new(SystemMemory.Read, LabRoom());

    internal const string LabRoomVariable = "ZALDAREN_LAB_OCR_MEMORY_ROOM_MB";

    /// <summary>
    /// What a page of this pixel count is charged. Pages no larger than an ordinary page
    /// are charged nothing.
    /// </summary>
    internal static long PageBytes(long pixels) => Math.Max(0L, pixels - OrdinaryPagePixels) * BytesPerPixel;

    /// <summary>
    /// The part of the standing charges that the available memory has not yet dropped by
    /// since the baseline.
    /// </summary>
    internal static long StillToTake(long reservedBytes, long baselineBytes, long availableBytes) =>
        Math.Max(0L, reservedBytes - Math.Max(0L, baselineBytes - availableBytes));

    /// <summary>
    /// The charge test, pure over the reading and the standing charges. Admission of a page
    /// that charges nothing, or with nothing in flight, is unconditional, so the biggest
    /// page runs alone rather than waiting forever.
    /// </summary>
    internal static bool Admits(long pageBytes, long reservedBytes, int inFlight,
        long baselineBytes, long availableBytes, long floorBytes, long capBytes = long.MaxValue)
    {
        // Without this, a page larger than all free memory would wait forever with nothing in
        // flight to release.
        if (pageBytes == 0 || inFlight == 0) { return true; }
        // Subtracting the floor may go negative when available memory is already below it, and
        // then only the unconditional case above admits.
        return StillToTake(reservedBytes, baselineBytes, availableBytes) + pageBytes <= availableBytes - floorBytes
            && reservedBytes + pageBytes <= capBytes;
    }

    /// <summary>
    /// The lab's cap on the charges, given in MiB; none when unset or not a positive number.
    /// </summary>
    private static long? LabRoom()
        => long.TryParse(System.Environment.GetEnvironmentVariable(LabRoomVariable), out long megabytes) && megabytes > 0
            ? megabytes << 20 : null;

    /// <summary>
    /// Admit one page. The caller disposes what this returns to release the charge.
    /// Waits until the charge test holds, re-reading the sample until then.
    /// </summary>
    internal Task<IDisposable> EnterAsync(string imagePath, CancellationToken cancellationToken)
        => EnterAsync(PagePixels(imagePath), cancellationToken);

    internal async Task<IDisposable> EnterAsync(long pixels, CancellationToken cancellationToken)
    {
        long bytes = PageBytes(pixels);
        LinkedListNode<object> node;
        // Joining the queue before any test keeps a page that fits from overtaking a larger page
        // that asked earlier.
        lock (_sync) { node = _queue.AddLast(new object()); }
        try
        {
            while (true)
            {
                Task change;
                lock (_sync)
                {
                    // Only the head may be admitted, even when a later page would fit.
                    if (_queue.First == node && TryAdmitLocked(bytes, pixels))
                    {
                        _queue.Remove(node);
                        // Removing the head changes who may go next, so the new head is woken
                        // rather than left to the next recheck.
                        SignalLocked();
                        return new Ticket(this, bytes);
                    }

                    // Snapshot under the same lock that said no: a release landing between
                    // the read and this await wins the WhenAny race instead of slipping
                    // away until the next recheck.
                    change = _changed.Task;
                }

                cancellationToken.ThrowIfCancellationRequested();
                // Whichever finishes first, the loop re-reads the sample. Cancellation faults the
                // delay and is rethrown just below.
                await Task.WhenAny(change, Task.Delay(RecheckPeriod, cancellationToken)).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
            }
        }
        catch
        {
            // A waiter that gives up must leave the queue, or the waiters behind it block
            // on a place nobody holds.
            lock (_sync)
            {
                // The node is already gone when the failure came after admission removed it, and
                // removing it twice would throw.
                if (node.List != null)
                {
                    _queue.Remove(node);
                    SignalLocked();
                }
            }
            throw;
        }
    }

    /// <summary>
    /// Under the lock: rebases the baseline, applies the charge test and, when it holds,
    /// takes the charge.
    /// </summary>
    private bool TryAdmitLocked(long bytes, long pixels)
    {
        (long total, long available) = _read();
        long floor = ParallelismController.MemoryFloor(total);
        // With nothing in flight, the current reading becomes the reference for later drops.
        if (_inFlight == 0) { _baseline = available; }
        else if (_baseline - available > _reserved) { _baseline = available + _reserved; }

        if (!Admits(bytes, _reserved, _inFlight, _baseline, available, floor, _cap))
        {
            // The note is logged once per busy spell and reset only when nothing is in flight and
            // nobody waits.
            if (!_waitingNoted)
            {
                _waitingNoted = true;
                EngineLog.Write($"OCR memory admission: a page of {Math.Round(pixels / 1e6, 1)} megapixels (charged {bytes >> 20} MiB) waits for room; {_inFlight} page(s) in flight are charged {_reserved >> 20} MiB, {Math.Min(available - floor, _cap) >> 20} MiB is free above the floor (or under the lab cap).");
            }

            return false;
        }

        // A page admitted alone although it does not fit is noted once.
        if (_inFlight == 0 && bytes > 0)
        {
            if (bytes > available - floor || bytes > _cap)
            {
                if (!_waitingNoted)
                {
                    _waitingNoted = true;
                    EngineLog.Write($"OCR memory admission: a page of {Math.Round(pixels / 1e6, 1)} megapixels (charged {bytes >> 20} MiB) is read alone; "
                        + $"only {Math.Max(0L, Math.Min(available - floor, _cap)) >> 20} MiB is free above the floor (or under the lab cap).");
                }
            }
        }

        // The charge is taken under the same lock as the test, so two waiters cannot both count on
        // the same room.
        _reserved += bytes;
        _inFlight++;
        return true;
    }

    private void Release(long bytes)
    {
        lock (_sync)
        {
            // Clamping at zero keeps the count sane if releases ever outnumber admissions.
            _reserved = Math.Max(0L, _reserved - bytes);
            _inFlight = Math.Max(0, _inFlight - 1);
            if (_inFlight == 0 && _queue.Count == 0) { _waitingNoted = false; }
            SignalLocked();
        }
    }

    /// <summary>
    /// Under the lock: wake whoever is parked on the current snapshot and arm the next.
    /// </summary>
    private void SignalLocked()
    {
        TaskCompletionSource old = _changed;
        _changed = new(TaskCreationOptions.RunContinuationsAsynchronously);
        old.TrySetResult();
    }

    /// <summary>
    /// The page's pixel count, from the PNG header or, on Windows, from the image's declared
    /// size without validating its data; an ordinary page where neither can be read.
    /// </summary>
    internal static long PagePixels(string imagePath)
    {
        try
        {
            using FileStream stream = new(imagePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            Span<byte> head = stackalloc byte[24];
            // A PNG is recognised by its 8-byte signature and an IHDR chunk at offset 12, whose
            // width and height follow as big-endian 32-bit values.
            bool isPng = stream.Read(head) == head.Length && head[..8].SequenceEqual(PngSignature) && head.Slice(12, 4).SequenceEqual("IHDR"u8);
            if (isPng)
            {
                long width = BinaryPrimitives.ReadUInt32BigEndian(head.Slice(16, 4));
                long height = BinaryPrimitives.ReadUInt32BigEndian(head.Slice(20, 4));
                // Both factors fit in 32 bits unsigned, so the product cannot overflow a long.
                return width * height;
            }

            // On other systems only PNG headers are read; any other format is charged as ordinary.
            if (!OperatingSystem.IsWindows()) { return OrdinaryPagePixels; }

            stream.Position = 0;
            using Image image = Image.FromStream(stream, useEmbeddedColorManagement: false, validateImageData: false);
            return (long)image.Width * image.Height;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or OutOfMemoryException or System.Runtime.InteropServices.ExternalException)
        {
            // An unreadable header is charged as an ordinary page; the decode that follows
            // reports the file itself.
            return OrdinaryPagePixels;
        }
    }

    private static ReadOnlySpan<byte> PngSignature => [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    private sealed class Ticket(OcrMemoryAdmission owner, long bytes) : IDisposable
    {
        private int _released;
        public void Dispose()
        {
            // Disposing twice releases the charge only once.
            if (Interlocked.Exchange(ref _released, 1) != 0) { return; }
            owner.Release(bytes);
        }
    }
}
