using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;

namespace ZaldaRen.DocumentEngine
{
    // The whole card's memory use, as Windows accounts for it: first from the kernel's graphics
    // statistics, then from the performance counter the graphics driver keeps for Task Manager.
    internal static class WholeCard
    {
        /// <summary>
        /// This asks PDH for the value as a 64-bit integer, which matches FormattedLarge.Value.
        /// </summary>
        private const uint PdhFmtLarge = 0x400u;
        private static int _kernelUnreadLogged;
        private static int _counterUnreadLogged;

        // The card's dedicated memory in use, or null when neither the kernel's statistics nor the
        // performance counter can give it.  Each fallback is logged once.
        internal static long? DedicatedUsageBytes(int luidHigh, uint luidLow, long dedicatedBytes)
        {
            if (!OperatingSystem.IsWindows())
                return null;
            // On failure the refusal names the first check that failed; it appears in the one-time
            // log line.
            var kernel = KernelStatistics.DedicatedUsageBytes(luidHigh, luidLow, dedicatedBytes, out var refusal);
            if (kernel is { } usage)
                return usage;
            // Exchange lets only the first caller log, even when several threads fail at once;
            // later failures stay silent.
            if (Interlocked.Exchange(ref _kernelUnreadLogged, 1) == 0)
            {
                var log = new EngineLogLine(143, 1);
                log.AppendLiteral("The graphics card's memory use could not be read from the kernel's graphics statistics (reason="); log.AppendFormatted(EngineLogTerm.Word(refusal)); log.AppendLiteral("); Windows' performance counter is read instead.");
                EngineLog.Write(log);
            }
            var counter = CounterUsageBytes(luidHigh, luidLow);
            if (counter is { } used)
                return used;
            if (Interlocked.Exchange(ref _counterUnreadLogged, 1) == 0)
            {
                var log = new EngineLogLine(201, 0);
                log.AppendLiteral("The graphics card's memory use could not be read from Windows' performance counter either; its free memory is DXGI's budget less this engine's own use, which leaves out every other program on the card.");
                EngineLog.Write(log);
            }
            // Unlike the log line, the fallback is recorded on every call where both sources fail.
            FallbackRegister.Take("card-memory-own-use", "ocr-worker", "card-use-unread");
            return null;
        }

        // The performance counter's instance name for the card's LUID, on its first physical adapter.
        internal static string InstanceName(int luidHigh, uint luidLow)
        {
            // The high part is printed as an unsigned value with eight hex digits. For example,
            // high 0 and low 0x1a2b give luid_0x00000000_0x00001a2b_phys_0.
            return $"luid_0x{(uint)luidHigh:x8}_0x{luidLow:x8}_phys_0";
        }

        /// <summary>
        /// Sequential layout leaves the padding between the 4-byte status and the 8-byte value, so
        /// Value lands where PDH writes it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct FormattedLarge
        {
            public uint Status;
            public long Value;
        }

        [SupportedOSPlatform("windows")]
        private static class Pdh
        {
            [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
            internal static extern int PdhOpenQuery(string? dataSource, nint userData, out nint query);

            [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
            internal static extern int PdhAddEnglishCounter(nint query, string fullCounterPath, nint userData, out nint counter);

            [DllImport("pdh.dll")]
            internal static extern int PdhCollectQueryData(nint query);

            [DllImport("pdh.dll")]
            internal static extern int PdhGetFormattedCounterValue(nint counter, uint format, out uint type, out FormattedLarge value);

            [DllImport("pdh.dll")]
            internal static extern int PdhCloseQuery(nint query);
        }

        // The driver's dedicated usage counter for the card, read through a one-off query.  A missing
        // counter, a failed read or a negative value gives null.
        internal static long? CounterUsageBytes(int luidHigh, uint luidLow)
        {
            if (!OperatingSystem.IsWindows())
                return null;
            try
            {
                if (Pdh.PdhOpenQuery(null, nint.Zero, out var query) != 0)
                    return null;
                try
                {
                    var counterPath = "\\GPU Adapter Memory(" + InstanceName(luidHigh, luidLow) + ")\\Dedicated Usage";
                    // The English counter name is used so the path resolves the same way on any
                    // Windows display language.
                    if (Pdh.PdhAddEnglishCounter(query, counterPath, nint.Zero, out var counter) != 0)
                        return null;
                    if (Pdh.PdhCollectQueryData(query) != 0)
                        return null;
                    // A nonzero status in the value means PDH produced no valid figure, even
                    // though the call itself succeeded.
                    if (Pdh.PdhGetFormattedCounterValue(counter, PdhFmtLarge, out _, out var value) != 0 || value.Status != 0)
                        return null;
                    // A negative count has no meaning as bytes, so it is treated as unread.
                    return value.Value < 0 ? null : value.Value;
                }
                finally
                {
                    // The query is closed on every path once it is open, including the early
                    // returns.
                    Pdh.PdhCloseQuery(query);
                }
            }
            catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
            {
                return null; // pdh.dll or one of its exports is not available
            }
        }
    }

    // The kernel's per-segment account of a card's memory, read through D3DKMTQueryStatistics.
    internal static class KernelStatistics
    {
        internal const uint MaximumSegments = 32;
        private const int BufferSize = 4096;
        private const int TypeOffset = 0;
        private const int LuidLowOffset = 4;
        private const int LuidHighOffset = 8;
        private const int ResultOffset = 24;
        private const int SegmentIdOffset = 800;
        private const uint TypeAdapter = 0;
        private const uint TypeSegment = 3;
        private const int CommitLimitOffset = 24, BytesResidentOffset = 40, ApertureOffset = 64;

        // How far the device-local segments' summed commit limit may stray from the dedicated bytes:
        // a tenth of the dedicated bytes.
        internal const long CommitLimitToleranceDivisor = 10L;

        // The resident bytes of the card's device-local segments.  Aperture segments are skipped.  The
        // reading is refused when a segment is incoherent, when there is no own memory, or when the
        // device-local segments' commit limits do not cover the dedicated bytes within the tolerance.
        internal static long? CardUse(IReadOnlyList<Segment> segments, long dedicatedBytes, out string refusal)
        {
            // This uses the same bounds as Read, so lists built elsewhere are held to them too.
            if (segments.Count == 0 || segments.Count > MaximumSegments)
            {
                refusal = "segments:" + segments.Count;
                return null;
            }
            ulong claimed = 0, resident = 0;
            for (int i = 0; i < segments.Count; i++)
            {
                var segment = segments[i];
                // The aperture flag must be 0 or 1; any other value makes the whole account
                // untrustworthy.
                if (segment.Aperture > 1)
                { refusal = "segment-" + i + "-aperture:" + segment.Aperture; return null; }
                // This runs before aperture segments are skipped, so every segment, skipped or
                // not, must be coherent for the reading to stand.
                if (segment.BytesResident > segment.CommitLimit)
                { refusal = "segment-" + i + "-resident-above-limit"; return null; }
                if (segment.Aperture != 0)  // aperture segments are not the card's own memory
                    continue;
                // The check comes before the addition so the sum cannot wrap. Resident bytes need
                // no such check, because each segment's resident bytes are already held at or
                // below its limit, so their sum stays at or below claimed.
                if (segment.CommitLimit > ulong.MaxValue - claimed)
                { refusal = "segment-" + i + "-limit-overflow"; return null; }
                claimed += segment.CommitLimit;
                resident += segment.BytesResident;
            }
            // A zero claimed total also covers a card whose segments are all aperture segments.
            if (dedicatedBytes <= 0 || claimed == 0)
            { refusal = "no-own-memory"; return null; }
            // Decimal keeps the difference exact even when claimed exceeds long.MaxValue. For
            // example, with 8 GiB dedicated the tolerance is about 819 MiB, so a summed limit of
            // 8.5 GiB passes and 9 GiB is refused.
            if (Math.Abs((decimal)claimed - dedicatedBytes) > dedicatedBytes / (decimal)CommitLimitToleranceDivisor)
            { refusal = "own-limit-MiB:" + (claimed >> 20) + "-dedicated-MiB:" + (dedicatedBytes >> 20); return null; }
            // An empty refusal marks success; callers read it only when null is returned.
            refusal = "";
            return (long)resident;
        }

        // The card's dedicated memory in use by the kernel's account, or null with a refusal reason when
        // the statistics cannot be read or give no coherent account.
        internal static long? DedicatedUsageBytes(int luidHigh, uint luidLow, long dedicatedBytes, out string refusal)
        {
            refusal = "not-windows";
            if (!OperatingSystem.IsWindows())
                return null;
            if (!Environment.Is64BitProcess)
            {
                // The 64-bit layout is the only one the offset constants describe.
                refusal = "32-bit-process";  // the offsets below are those of the 64-bit layout
                return null;
            }
            try
            {
                var segments = Read(luidHigh, luidLow, out refusal);
                // The refusal comes from Read when the query fails and from CardUse when the
                // account is incoherent.
                return segments is null ? null : CardUse(segments, dedicatedBytes, out refusal);
            }
            catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
            {
                refusal = exception.GetType().Name;
                return null;
            }
        }

        // One segment's commit limit, resident bytes and aperture flag.
        internal readonly record struct Segment(ulong CommitLimit, ulong BytesResident, uint Aperture);

        [SupportedOSPlatform("windows")]
        private static class Gdi
        {
            [DllImport("gdi32.dll", ExactSpelling = true)]
            internal static extern int D3DKMTQueryStatistics([In, Out] byte[] statistics);
        }

        // Queries the adapter for its segment count, then each segment for its statistics.  Null with a
        // refusal reason when a query fails or the segment count is out of range.
        [SupportedOSPlatform("windows")]
        private static List<Segment>? Read(int luidHigh, uint luidLow, out string refusal)
        {
            var statistics = new byte[BufferSize];
            int Query(uint type, uint segmentId)
            {
                // Clearing first keeps the previous query's results from lingering in the request
                // fields that are not rewritten.
                Array.Clear(statistics);
                System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(statistics.AsSpan(TypeOffset), type);
                System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(statistics.AsSpan(LuidLowOffset), luidLow);
                System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(statistics.AsSpan(LuidHighOffset), luidHigh);
                System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(statistics.AsSpan(SegmentIdOffset), segmentId);
                return Gdi.D3DKMTQueryStatistics(statistics);
            }
            var ntstatus = Query(TypeAdapter, 0);
            if (ntstatus != 0)
            { refusal = "adapter-query:0x" + ntstatus.ToString("X8"); return null; }
            // The adapter query writes its result into the same buffer. The count is checked
            // before the list is sized, so a garbage value allocates nothing.
            var segmentCount = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(statistics.AsSpan(ResultOffset));
            if (segmentCount > KernelStatistics.MaximumSegments || segmentCount == 0)
            { refusal = "segments:" + segmentCount; return null; }
            var segments = new List<Segment>((int)segmentCount);
            for (uint id = 0; id < segmentCount; id++)
            {
                ntstatus = Query(TypeSegment, id);
                if (ntstatus != 0)
                { refusal = "segment-" + id + "-query:0x" + ntstatus.ToString("X8"); return null; }
                segments.Add(new Segment(
                    System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(statistics.AsSpan(CommitLimitOffset)),
                    System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(statistics.AsSpan(BytesResidentOffset)),
                    System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(statistics.AsSpan(ApertureOffset))));
            }
            refusal = "";
            return segments;
        }
    }
}
