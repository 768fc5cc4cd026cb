using System.Runtime.InteropServices;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Reads the machine's memory from the OS -- platform-invoked, no shell-out. The parallelism defaults
/// and memory thresholds read this.
/// </summary>
internal static class SystemMemory
{
    /// <summary>
    /// Total and currently available physical memory, in bytes. Windows: the <c>GlobalMemoryStatusEx</c>
    /// platform invoke; other systems, or when the call fails: the runtime's GC memory info, with
    /// available memory approximated as total less the current load.
    /// </summary>
    internal static (long Total, long Available) Read()
    {
        // Only Windows takes the platform-invoke path; every other system, and any failure on
        // Windows, falls through to the GC figures below.
        if (OperatingSystem.IsWindows())
        {
            // The OS requires Length set to the record's marshalled size before the call, so the
            // record must keep every MEMORYSTATUSEX field in order.
            var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
            try
            {
                // A false return leaves the record unfilled, so the code falls back rather than
                // returning zeros.
                if (GlobalMemoryStatusEx(ref status))
                {
                    return ((long)status.TotalPhys, (long)status.AvailPhys);
                }
            }
            catch (EntryPointNotFoundException) { }
            catch (DllNotFoundException) { }
        }

        var info = GC.GetGCMemoryInfo();
        // The GC load can exceed the figure the GC reports as available, so the difference is
        // clamped to zero and never goes negative.
        return (info.TotalAvailableMemoryBytes, Math.Max(0, info.TotalAvailableMemoryBytes - info.MemoryLoadBytes));
    }

    /// <summary>
    /// Available commit in megabytes (physical plus page-file headroom) -- Windows only; null where the
    /// OS offers nothing directly or the call fails.
    /// </summary>
    internal static long? AvailableCommitMegabytes()
    {
        if (!OperatingSystem.IsWindows()) { return null; }
        var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
        try
        {
            if (!GlobalMemoryStatusEx(ref status)) { return null; }
            // AvailPageFile is the commit headroom, physical plus page file, not the page file
            // alone. Integer division truncates, so 1.9 MiB reports as 1.
            return (long)(status.AvailPageFile / (1024 * 1024));
        }
        catch (EntryPointNotFoundException) { return null; }
        catch (DllNotFoundException) { return null; }
    }

    /// <summary>
    /// The machine's total and available commit in megabytes -- Windows only; null where the OS offers
    /// nothing directly or the call fails.
    /// </summary>
    internal static (long TotalMb, long AvailableMb)? CommitMegabytes()
    {
        if (!OperatingSystem.IsWindows()) { return null; }
        var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
        try
        {
            if (!GlobalMemoryStatusEx(ref status)) { return null; }
            // Both figures are truncated to whole megabytes, so anything under 1 MiB reads as
            // zero.
            return ((long)(status.TotalPageFile / (1024 * 1024)), (long)(status.AvailPageFile / (1024 * 1024)));
        }
        catch (EntryPointNotFoundException) { return null; }
        catch (DllNotFoundException) { return null; }
    }

    /// <summary>
    /// The name resolves only on Windows; elsewhere the call throws one of the two exceptions the
    /// callers catch.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "GlobalMemoryStatusEx")]
    [return: MarshalAs(UnmanagedType.Bool)]
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);

    /// <summary>The MEMORYSTATUSEX argument record (all fields the platform fills).</summary>
    private struct MemoryStatusEx
    {
        /// <summary>
        /// Field order and widths must match the native layout exactly, because Length is taken
        /// from this struct's marshalled size.
        /// </summary>
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhys;
        public ulong AvailPhys;
        public ulong TotalPageFile;
        public ulong AvailPageFile;
        public ulong TotalVirtual;
        public ulong AvailVirtual;
        public ulong AvailExtendedVirtual;
    }
}
