using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// What the one graphics library on the machine reports for each card in one
/// reading: free memory, the card's own identity, and how busy the chip is.
/// The reading is an in-process call rather than a line of typed text from
/// nvidia-smi.
/// </summary>
internal static class CardMemoryNative
{
    /// <summary>
    /// Covers and Answer both slice the query at this prefix's length, so the prefix must be
    /// matched exactly, ordinal and case-sensitive.
    /// </summary>
    private const string QueryPrefix = "--query-gpu=";

    /// <summary>
    /// Every NVML call returns a status code, and zero means it succeeded; any other value is
    /// treated as no answer.
    /// </summary>
    private const int Success = 0;

    /// <summary>How long one reading of these figures may be used.</summary>
    /// <remarks>
    /// One in-process call answers every card's reading at once; within this
    /// window a second caller gets the same reading and the call is paid once.
    /// </remarks>
    internal static readonly TimeSpan FreshFor = TimeSpan.FromMilliseconds(750);

    /// <summary>
    /// How long one caller waits for a reading before it takes the last one or
    /// nothing, instead of waiting for the reader.
    /// </summary>
    private static readonly TimeSpan CallerWait = TimeSpan.FromMilliseconds(1500);

    /// <summary>How long a library that failed to start waits before asking again.</summary>
    private static readonly TimeSpan InitialiseAgainAfter = TimeSpan.FromMinutes(1);

    /// <summary>How long an answer that could not be made fresh is used.</summary>
    internal static readonly TimeSpan StaleFor = TimeSpan.FromSeconds(10);

    /// <summary>How long a call may stand unanswered before it is treated as not coming, abandoned, and asked again on a new thread.</summary>
    internal static readonly TimeSpan StuckAfter = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Guards the pending call, the generation count, the last reading and the slow-line time. The
    /// reader thread takes this lock too, so neither side may block on the library while holding
    /// it.
    /// </summary>
    private static readonly object Sync = new();

    /// <summary>Rang to give the reader one reading; it does not know when a caller waiting on it stopped being interested.</summary>
    private static readonly AutoResetEvent Asked = new(false);

    /// <summary>When a caller accepted the reading now awaited; zero while none is.</summary>
    private static long _pendingSince;

    /// <summary>
    /// At most one reading is awaited at a time; every caller that arrives while it stands waits on
    /// this same task. It is created to run continuations asynchronously so that completing it
    /// never runs caller code on the reader thread.
    /// </summary>
    private static TaskCompletionSource<IReadOnlyList<Card>?>? _pending;

    /// <summary>
    /// Cleared when a stalled reader is abandoned, so the next call starts a fresh thread with the
    /// new generation.
    /// </summary>
    private static Thread? _reader;

    /// <summary>
    /// Which reader is entitled to the calls it makes. One that a stall abandoned
    /// eventually finishes on its own; it must not answer a later call.
    /// </summary>
    private static int _readerGeneration;

    /// <summary>Readers abandoned while still running; bounded by <see cref="MaxReadersLeftBehind"/>.</summary>
    private static int _readersLeftBehind;

    /// <summary>
    /// Each abandoned reader is a thread that may stay blocked in the driver. After two, a stalled
    /// call is no longer replaced, and callers fall back to the last reading or nothing.
    /// </summary>
    internal const int MaxReadersLeftBehind = 2;

    /// <summary>
    /// Set once and never cleared; after that, Read returns null straight away on every call.
    /// </summary>
    private static bool _libraryAbsent;

    private static bool _initialised;

    /// <summary>When the library may be asked to start again after one that failed to.</summary>
    private static long _nextInitialiseAt;

    private static IReadOnlyList<Card>? _lastCards;

    private static long _lastAt;

    /// <summary>
    /// Starts far enough in the past that the first stall logs at once. A quarter of MinValue is
    /// used so that subtracting it from the tick count cannot overflow.
    /// </summary>
    private static long _lastSlowLineAt = long.MinValue / 4;

    /// <summary>True when the library could be used; false means the free-memory arguments apply.</summary>
    internal static bool LibraryPresent => ReadForTesting == null
        && Volatile.Read(ref _initialised) && !Volatile.Read(ref _libraryAbsent);

    /// <summary>One card's reading from the graphics library.</summary>
    internal sealed record Card(
        int Index, string Uuid, int FreeMiB, int TotalMiB, int? BusyPercent = null);

    /// <summary>A stand-in reading used instead of the library, for tests.</summary>
    internal static Func<IReadOnlyList<Card>?>? ReadForTesting { get; set; }

    /// <summary>
    /// The library is looked up only in System32, not beside the executable or on PATH.
    /// </summary>
    [DllImport("nvml.dll", SetLastError = false)]
    [SupportedOSPlatform("windows")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int nvmlInit_v2();

    [DllImport("nvml.dll", SetLastError = false)]
    [SupportedOSPlatform("windows")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int nvmlDeviceGetCount_v2(out uint count);

    [DllImport("nvml.dll", SetLastError = false)]
    [SupportedOSPlatform("windows")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int nvmlDeviceGetHandleByIndex_v2(uint index, out IntPtr device);

    /// <summary>
    /// Writes a NUL-terminated ASCII identity into the caller's buffer, up to the length given.
    /// </summary>
    [DllImport("nvml.dll", SetLastError = false)]
    [SupportedOSPlatform("windows")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int nvmlDeviceGetUUID(
        IntPtr device, byte[] uuid, uint length);

    [DllImport("nvml.dll", SetLastError = false)]
    [SupportedOSPlatform("windows")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int nvmlDeviceGetMemoryInfo(
        IntPtr device, out NvmlMemory memory);

    [DllImport("nvml.dll", SetLastError = false)]
    [SupportedOSPlatform("windows")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int nvmlDeviceGetUtilizationRates(
        IntPtr device, out NvmlUtilization utilization);

    /// <summary>Whether this query is one the library can answer, every field of it.</summary>
    /// <remarks>
    /// The interception has to cover the whole query or let it through whole:
    /// a mixed answer would be a partially fabricated reading. Free and total
    /// memory and the GPU's busyness are the fields answered here.
    /// </remarks>
    internal static bool Covers(string query) =>
        query.StartsWith(QueryPrefix, StringComparison.Ordinal)
            && query[QueryPrefix.Length..].Split(',').All(field => field
                is "index" or "uuid" or "memory.free" or "memory.total"
                   or "utilization.gpu");

    /// <summary>
    /// The answer nvidia-smi would have written for the query, in its own units
    /// and format, one line per card.
    /// </summary>
    /// <remarks>
    /// Memory is reported in MiB, truncated.
    /// RARELY: null when the library cannot answer the query, so the caller
    /// keeps asking nvidia-smi.
    /// </remarks>
    internal static string? Answer(string query)
    {
        // Callers of this overload do not need to know whether the reading was late.
        return Answer(query, out _);
    }

    /// <summary>Answer (above), and whether no reading was to be had in time while the library is present.</summary>
    internal static string? Answer(string query, out bool slow)
    {
        slow = false;
        // A query with any field outside the covered set is declined whole, so the command-line
        // tool answers it instead.
        if (!Covers(query))
        {
            return null;
        }

        var fields = query[QueryPrefix.Length..].Split(',');
        var cards = Read(out slow);
        // Both null and an empty list mean no answer; declining lets the caller fall back to
        // nvidia-smi.
        if (cards is not { Count: > 0 })
        {
            return null;
        }

        // Busyness is optional per card. If any card lacks it, a query asking for it is declined
        // rather than answered with a gap.
        if (fields.Contains("utilization.gpu")
            && cards.Any(card => card.BusyPercent is null))
        {
            return null;
        }

        var builder = new StringBuilder();
        foreach (var card in cards)
        {
            // Fields come out in the order the query listed them, joined by ", ", with invariant
            // digits. The default arm can only be memory.total, because Covers has already
            // admitted nothing else.
            builder.AppendJoin(", ", fields.Select(field => field switch
            {
                "index" => card.Index.ToString(System.Globalization.CultureInfo.InvariantCulture),
                "uuid" => card.Uuid,
                "memory.free" => card.FreeMiB.ToString(System.Globalization.CultureInfo.InvariantCulture),
                "utilization.gpu" => card.BusyPercent!.Value.ToString(
                    System.Globalization.CultureInfo.InvariantCulture),
                _ => card.TotalMiB.ToString(System.Globalization.CultureInfo.InvariantCulture),
            }));
            builder.Append('\n');
        }
        return builder.ToString();
    }

    private static IReadOnlyList<Card>? Read(out bool slow)
    {
        slow = false;
        //WHY: a supplied reader is used directly, without the reader thread.
        var forTesting = ReadForTesting;
        if (forTesting != null)
        {
            // A test reader replaces the whole path: no thread, no cache and no platform check.
            return forTesting();
        }

        if (!OperatingSystem.IsWindows() || Volatile.Read(ref _libraryAbsent))
        {
            return null;
        }

        Task<IReadOnlyList<Card>?> awaited;
        lock (Sync)
        {
            // Within 750 ms of the last reading, callers share it without asking the library
            // again.
            if (_lastCards is { } fresh && Environment.TickCount64 - _lastAt <= FreshFor.TotalMilliseconds)
            {
                return fresh;
            }

            if (_pending != null && Environment.TickCount64 - _pendingSince > StuckAfter.TotalMilliseconds
                && _readersLeftBehind < MaxReadersLeftBehind)
            {
                //WHY: a call standing longer than any answer takes waits on a reader that may never reply; it is left behind and asked again on a new thread, a bounded number of times.
                _readersLeftBehind++;
                //WHY: a reader that comes back from a stall must not answer a call made after the one it was started for.
                _readerGeneration++;
                // Callers still waiting on the abandoned call wake with null and take their own
                // fallback.
                _pending.TrySetResult(null);
                _pending = null;
                _reader = null;
                if (SlowLineDue())
                {
                    try
                    {
                        EngineLog.Write($"The graphics driver library has not answered one reading for {(Environment.TickCount64 - _pendingSince) / 1000} s; it is asked again on a new thread ({_readersLeftBehind} of {MaxReadersLeftBehind} left behind).");
                    }
                    catch
                    {
                        //WHY: a telemetry line must never fail the reading.
                    }
                }
            }

            // This call has already outlived the caller wait, so a new caller does not queue
            // behind it a second time.
            if (_pending != null && Environment.TickCount64 - _pendingSince > CallerWait.TotalMilliseconds)
            {
                //WHY: a caller that has waited this long gets the last reading rather than waiting on the reader again.
                return LastOrSlow(out slow);
            }

            if (_pending == null)
            {
                _pending = new TaskCompletionSource<IReadOnlyList<Card>?>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                _pendingSince = Environment.TickCount64;
                // The reader is reused across calls; a new thread is made only when none exists or
                // the last one was abandoned.
                _reader ??= StartReader(_readerGeneration);
                // An auto-reset event: one Set releases the reader for exactly one reading.
                Asked.Set();
            }
            awaited = _pending.Task;
        }

        // The wait runs outside the lock, so the reader can take the lock and publish its result.
        if (awaited.Wait(CallerWait))
        {
            return awaited.Result;
        }

        lock (Sync)
        {
            return LastOrSlow(out slow);
        }
    }

    /// <summary>
    /// The last reading, while it is still close enough in time to describe the
    /// cards; otherwise nothing, with slow set when the library is present.
    /// </summary>
    private static IReadOnlyList<Card>? LastOrSlow(out bool slow)
    {
        slow = false;
        if (_lastCards is { } previous
            && Environment.TickCount64 - _lastAt <= StaleFor.TotalMilliseconds)
        {
            return previous;
        }

        // Slow is reported only while the library is known to be present; a machine without it is
        // simply not NVIDIA.
        slow = LibraryPresent;
        return null;
    }

    /// <summary>True once per minute: a stall announces itself once, not once per caller it keeps waiting.</summary>
    private static bool SlowLineDue()
    {
        // 60_000 ms is one minute.
        if (Environment.TickCount64 - _lastSlowLineAt < 60_000)
        {
            return false;
        }

        _lastSlowLineAt = Environment.TickCount64;
        return true;
    }

    /// <summary>The one thread allowed to call into the library, so a driver stall can only ever cost this thread.</summary>
    private static Thread StartReader(int generation)
    {
        // Above-normal priority keeps the reading prompt when the machine is busy with document
        // work.
        var thread = new Thread(() => ReadWhenAsked(generation))
        {
            IsBackground = true,
            Name = "Card memory reader",
            Priority = ThreadPriority.AboveNormal,
        };
        thread.Start();
        return thread;
    }

    private static void ReadWhenAsked(int generation)
    {
        while (true)
        {
            // Blocks until a caller asks; repeated Sets before a wake merge into a single reading.
            Asked.WaitOne();
            IReadOnlyList<Card>? cards = null;
            var began = Environment.TickCount64;
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    cards = ReadLibrary();
                }
            }
            catch (Exception exception) when (exception is DllNotFoundException
                or EntryPointNotFoundException or BadImageFormatException)
            {
                //WHY: a machine without the library is a machine without NVIDIA; this thread must keep serving every caller of the read.
                Volatile.Write(ref _libraryAbsent, true);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                //HAZARD: an exception escaping here would end the reader with a call pending, and that call - and every placement decision behind it - would wait forever; answering nothing instead takes the nvidia-smi path and asks again on the next call.
            }

            var elapsed = Environment.TickCount64 - began;
            TaskCompletionSource<IReadOnlyList<Card>?>? pending = null;
            bool stillOurs;
            lock (Sync)
            {
                // The generation is compared under the lock, so a reader left behind can never
                // take a pending call made after it was abandoned.
                stillOurs = generation == _readerGeneration;
                if (stillOurs)
                {
                    pending = _pending;
                    _pending = null;
                }

                // A failed or empty reading leaves the previous one in place, so LastOrSlow can
                // still serve it within the stale window.
                if (cards is { Count: > 0 })
                {
                    _lastCards = cards;
                    _lastAt = Environment.TickCount64;
                }

                if (elapsed > CallerWait.TotalMilliseconds && SlowLineDue())
                {
                    try
                    {
                        EngineLog.Write($"The graphics driver library took {elapsed} ms to answer one reading of {cards?.Count ?? 0} card(s).");
                    }
                    catch
                    {
                        //WHY: a telemetry line must never stop the reader.
                    }
                }
            }

            // The task is completed after the lock is released.
            pending?.TrySetResult(cards);
            if (!stillOurs)
            {
                //RARELY: an abandoned reader ends here; a newer reader serves the calls.
                return;
            }
        }
    }

    [SupportedOSPlatform("windows")]
    private static IReadOnlyList<Card>? ReadLibrary()
    {
        // Only the reader thread reaches this method, so these fields are not locked here.
        if (!_initialised)
        {
            if (Environment.TickCount64 < _nextInitialiseAt)
            {
                return null;
            }

            if (nvmlInit_v2() != Success)
            {
                // After a failed start, the library is not asked again for one minute; until then
                // every reading is null.
                _nextInitialiseAt = Environment.TickCount64
                    + (long)InitialiseAgainAfter.TotalMilliseconds;
                return null;
            }

            _initialised = true;
        }

        if (nvmlDeviceGetCount_v2(out var count) != Success)
        {
            return null;
        }

        // The uuid buffer is reused for every card; the length found after each call bounds what
        // is read from it.
        var cards = new List<Card>((int)count);
        var uuid = new byte[96];
        for (uint index = 0; index < count; index++)
        {
            if (nvmlDeviceGetHandleByIndex_v2(index, out var device) != Success
                || nvmlDeviceGetUUID(device, uuid, (uint)uuid.Length) != Success
                || nvmlDeviceGetMemoryInfo(device, out var memory) != Success)
            {
                //RARELY: a partial reading could mix two cards' memory under one identity; all of them or nothing.
                return null;
            }

            // With no NUL in the 96 bytes, the whole buffer is taken as the identity.
            var end = Array.IndexOf(uuid, (byte)0);
            // A busyness figure above 100 is clamped to 100; a failed call leaves the card without
            // one rather than failing the reading.
            int? busy = nvmlDeviceGetUtilizationRates(device, out var rates) == Success
                ? (int)Math.Min(100U, rates.Gpu)
                : null;
            // Bytes become MiB by shifting right 20, truncating; for example, 8589934592 bytes
            // gives 8192.
            cards.Add(new Card((int)index,
                Encoding.ASCII.GetString(uuid, 0, end < 0 ? uuid.Length : end),
                (int)(memory.Free >> 20), (int)(memory.Total >> 20), busy));
        }
        return cards;
    }

    /// <summary>
    /// The field order must match the library's memory structure: total, free, used.
    /// </summary>
    private struct NvmlMemory
    {
        public ulong Total;
        public ulong Free;
        public ulong Used;
    }

    /// <summary>
    /// Matches the library's utilisation structure, with the GPU percentage first and memory
    /// second.
    /// </summary>
    private struct NvmlUtilization
    {
        public uint Gpu;
        public uint Memory;
    }
}
