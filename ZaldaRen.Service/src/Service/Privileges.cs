using System.ComponentModel;
using System.Runtime.InteropServices;

namespace ZaldaRen.Service;

/// <summary>The privileges this process turns on in its own token before it takes over folders.</summary>
internal static class Privileges
{
    private static readonly string[] TakeOver = ["SeTakeOwnershipPrivilege", "SeRestorePrivilege", "SeBackupPrivilege"];

    /// <summary>Turns on taking ownership, and restoring and backing up files past their access.</summary>
    /// <exception cref="Win32Exception">The token does not hold them (not an administrator).</exception>
    internal static void EnableTakeOver()
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Taking folders over needs a Windows administrator's token; this computer has none.");
        if (!OpenProcessToken(GetCurrentProcess(), AdjustPrivileges | Query, out var token))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        try
        {
            foreach (var name in TakeOver)
            {
                if (!LookupPrivilegeValueW(null, name, out var luid))
                    throw new Win32Exception(Marshal.GetLastWin32Error(), name);
                var state = new TokenPrivilege { Count = 1, Luid = luid, Attributes = Enabled };
                if (!AdjustTokenPrivileges(token, false, ref state, 0, IntPtr.Zero, IntPtr.Zero) || Marshal.GetLastWin32Error() != 0)
                    throw new Win32Exception(Marshal.GetLastWin32Error(), name + " could not be turned on.");
            }
        }
        finally
        {
            CloseHandle(token);
        }
    }

    private const uint AdjustPrivileges = 0x20;
    private const uint Query = 0x8;
    private const uint Enabled = 0x2;

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct TokenPrivilege
    {
        public uint Count;
        public long Luid;
        public uint Attributes;
    }

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool LookupPrivilegeValueW(string? system, string name, out long luid);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool AdjustTokenPrivileges(IntPtr token, bool disableAll, ref TokenPrivilege state, int length, IntPtr previous, IntPtr returned);
}
