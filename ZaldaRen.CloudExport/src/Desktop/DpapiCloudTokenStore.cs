using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZaldaRen.CloudExport.Delivery;
using ZaldaRen.CloudExport.Storage;

namespace ZaldaRen.CloudExport.Desktop;

/// <summary>
/// Keeps each account's tokens in the data folder's <c>cloud-tokens</c>, one file an account, sealed
/// with Windows data protection (DPAPI, CryptProtectData) for the current user, with the account id as
/// entropy so one account's file cannot stand in for another's.
/// </summary>
public sealed class DpapiCloudTokenStore : ICloudTokenStore
{
    public const string FolderName = "cloud-tokens";

    private const int UiForbidden = 0x1;

    private readonly string _folder;

    public DpapiCloudTokenStore(string dataRoot)
    {
        _folder = Path.Combine(dataRoot, FolderName);
    }

    public void Save(string accountId, StorageTokens tokens)
    {
        Directory.CreateDirectory(_folder);
        var path = PathOf(accountId);
        var sealedTokens = Transform(JsonSerializer.SerializeToUtf8Bytes(tokens), accountId, protect: true);
        // Written beside the old file, then moved over it, so a reader sees the old tokens or the new.
        File.WriteAllBytes(path + ".tmp", sealedTokens);
        File.Move(path + ".tmp", path, overwrite: true);
    }

    /// <summary>The account's tokens, or null when none are kept.</summary>
    public StorageTokens Read(string accountId)
    {
        var path = PathOf(accountId);
        if (!File.Exists(path))
        {
            return null!;
        }
        var plain = Transform(File.ReadAllBytes(path), accountId, protect: false);
        try
        {
            return JsonSerializer.Deserialize<StorageTokens>(plain) ?? throw new CryptographicException("The saved sign-in is empty.");
        }
        catch (JsonException ex)
        {
            throw new CryptographicException("The saved sign-in could not be read.", ex);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    public void Delete(string accountId) => File.Delete(PathOf(accountId));

    private string PathOf(string accountId) =>
        CloudIds.IsAccountId(accountId) ? Path.Combine(_folder, accountId + ".bin") : throw new ArgumentException("Not an account id.", nameof(accountId));

    /// <summary>Seals or opens bytes for the current user with the given entropy; the engine's Content Central key store shares it.</summary>
    public static byte[] Transform(byte[] data, string accountId, bool protect)
    {
        var entropy = Encoding.UTF8.GetBytes(accountId);
        var input = GCHandle.Alloc(data, GCHandleType.Pinned);
        var salt = GCHandle.Alloc(entropy, GCHandleType.Pinned);
        try
        {
            var inBlob = new DataBlob(data.Length, input.AddrOfPinnedObject());
            var saltBlob = new DataBlob(entropy.Length, salt.AddrOfPinnedObject());
            var done = protect
                ? CryptProtectData(ref inBlob, null, ref saltBlob, IntPtr.Zero, IntPtr.Zero, UiForbidden, out var output)
                : CryptUnprotectData(ref inBlob, IntPtr.Zero, ref saltBlob, IntPtr.Zero, IntPtr.Zero, UiForbidden, out output);
            if (!done)
            {
                throw new CryptographicException(Marshal.GetLastPInvokeError());
            }
            try
            {
                var result = new byte[output.Length];
                Marshal.Copy(output.Data, result, 0, output.Length);
                return result;
            }
            finally
            {
                // The output is the system's allocation: LocalFree on Windows, which FreeHGlobal is.
                Marshal.FreeHGlobal(output.Data);
            }
        }
        finally
        {
            input.Free();
            salt.Free();
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DataBlob(int length, IntPtr data)
    {
        public int Length = length;
        public IntPtr Data = data;
    }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(ref DataBlob dataIn, string? description, ref DataBlob entropy,
        IntPtr reserved, IntPtr prompt, int flags, out DataBlob dataOut);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(ref DataBlob dataIn, IntPtr description, ref DataBlob entropy,
        IntPtr reserved, IntPtr prompt, int flags, out DataBlob dataOut);
}
