using ZaldaRen.CloudExport.Storage;

namespace ZaldaRen.CloudExport.Microsoft365;

/// <summary>SharePoint and OneDrive (Microsoft 365) as a storage provider, signed in with OAuth.</summary>
public sealed class MicrosoftStorage : IStorageProvider
{
    private readonly GraphClient _client;

    public MicrosoftStorage(GraphClient client, CloudEndpoints endpoints)
    {
        _client = client;
        Info = new StorageProviderInfo(
            StorageKinds.Microsoft,
            GraphClient.Product,
            new Uri(endpoints.MicrosoftLogin.TrimEnd('/') + "/common/oauth2/v2.0/authorize"),
            new Uri(endpoints.MicrosoftLogin.TrimEnd('/') + "/common/oauth2/v2.0/token"),
            ["offline_access", "User.Read", "Files.ReadWrite.All", "Sites.ReadWrite.All"],
            NameRules,
            new Dictionary<string, string> { ["prompt"] = "select_account" },
            LoopbackRedirect.AnyPortLocalhost);
    }

    /// <summary>SharePoint's rules: Windows' characters and names, its own lock and temporary names, and a 400-character path.</summary>
    public static readonly StorageNameRules NameRules = new(
        "\"*:<>?/\\|", 255, 400, [.. StorageNameRules.WindowsReserved, ".lock", "desktop.ini"], ["~$"], ["_vti_"]);

    public StorageProviderInfo Info { get; }

    public IStorageSession Open(string accessToken) => new GraphSession(_client, accessToken);

    /// <summary>The quickXorHash Microsoft 365 reports for a file: each byte XORed into a 160-bit circle 11 bits
    /// on from the one before, then the length (64-bit, little-endian) into its last 8 bytes, in Base64.</summary>
    public string? ContentHash(byte[] content)
    {
        // A byte 160 places on lands on the same bits, so each of the 160 places is folded first.
        var folded = new byte[160];
        for (var i = 0; i < content.Length; i++)
        {
            folded[i % 160] ^= content[i];
        }
        var hash = new byte[20];
        for (var i = 0; i < folded.Length; i++)
        {
            var bits = folded[i] << (i * 11 % 8);
            var at = i * 11 % 160 / 8;
            hash[at] ^= (byte)bits;
            hash[(at + 1) % 20] ^= (byte)(bits >> 8);
        }
        var length = BitConverter.GetBytes((long)content.Length);
        for (var i = 0; i < 8; i++)
        {
            hash[12 + i] ^= length[BitConverter.IsLittleEndian ? i : 7 - i];
        }
        return Convert.ToBase64String(hash);
    }

    /// <summary>Microsoft's sign-in has no revoke for a desktop app's refresh token.</summary>
    public Task<bool> RevokeAsync(StorageTokens tokens, CancellationToken cancellationToken) => Task.FromResult(false);
}
