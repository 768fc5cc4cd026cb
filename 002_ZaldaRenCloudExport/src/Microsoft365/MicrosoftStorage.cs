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

    /// <summary>Microsoft 365 reports a quickXorHash, which is not computed here: a name already taken is filed under a new one.</summary>
    public string? ContentHash(byte[] content) => null;

    /// <summary>Microsoft's sign-in has no revoke for a desktop app's refresh token.</summary>
    public Task<bool> RevokeAsync(StorageTokens tokens, CancellationToken cancellationToken) => Task.FromResult(false);
}
