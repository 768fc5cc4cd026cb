using System.ComponentModel;
using System.Runtime.InteropServices;

namespace ZaldaRen.Service;

/// <summary>Windows data protection (DPAPI) for the current user, through crypt32.</summary>
internal static class WindowsDataProtection
{
    internal static byte[] Protect(byte[] data, byte[]? entropy) => Run(data, entropy, true);

    internal static byte[] Unprotect(byte[] data, byte[]? entropy) => Run(data, entropy, false);

    private const int UiForbidden = 0x1;

    [StructLayout(LayoutKind.Sequential)]
    private struct Blob
    {
        public int Length;
        public IntPtr Data;
    }

    [DllImport("crypt32.dll", SetLastError = true)]
    private static extern bool CryptProtectData(ref Blob data, string? description, ref Blob entropy, IntPtr reserved, IntPtr prompt, int flags, out Blob result);

    [DllImport("crypt32.dll", SetLastError = true)]
    private static extern bool CryptUnprotectData(ref Blob data, IntPtr description, ref Blob entropy, IntPtr reserved, IntPtr prompt, int flags, out Blob result);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr memory);

    private static byte[] Run(byte[] data, byte[]? entropy, bool protect)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Windows data protection is Windows's; this computer has none.");
        var input = GCHandle.Alloc(data, GCHandleType.Pinned);
        var salt = GCHandle.Alloc(entropy ?? [], GCHandleType.Pinned);
        try
        {
            var inBlob = new Blob { Length = data.Length, Data = input.AddrOfPinnedObject() };
            var saltBlob = new Blob { Length = entropy?.Length ?? 0, Data = salt.AddrOfPinnedObject() };
            var done = protect
                ? CryptProtectData(ref inBlob, null, ref saltBlob, IntPtr.Zero, IntPtr.Zero, UiForbidden, out var result)
                : CryptUnprotectData(ref inBlob, IntPtr.Zero, ref saltBlob, IntPtr.Zero, IntPtr.Zero, UiForbidden, out result);
            if (!done)
                throw new Win32Exception(Marshal.GetLastWin32Error());
            var output = new byte[result.Length];
            Marshal.Copy(result.Data, output, 0, result.Length);
            LocalFree(result.Data);
            return output;
        }
        finally
        {
            input.Free();
            salt.Free();
        }
    }
}
