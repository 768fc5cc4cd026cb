using ZaldaRen.CloudExport.Egress;

namespace ZaldaRen.CloudExport.Storage;

/// <summary>One kind of cloud storage: how to sign in to it and how to open a session on a token.</summary>
public interface IStorageProvider
{
    StorageProviderInfo Info { get; }

    /// <summary>A session over an access token (or an API key); nothing is sent until it is used.</summary>
    IStorageSession Open(string accessToken);

    /// <summary>The hash the service reports for a file with this content, to tell a copy already there; null when it reports none.</summary>
    string? ContentHash(byte[] content);

    /// <summary>Tell the service to forget the sign-in. False when there is nothing it can be told.</summary>
    Task<bool> RevokeAsync(StorageTokens tokens, CancellationToken cancellationToken);

    /// <summary>Whether the revoke is sent with the access token rather than the refresh token.</summary>
    bool RevokeNeedsAccessToken => false;
}

/// <summary>One account's open session: browsing, folders and filing.</summary>
public interface IStorageSession
{
    Task<StorageAccount> AccountAsync(CancellationToken cancellationToken);

    Task<IReadOnlyList<StorageEntry>> BrowseAsync(string? parentId, string? query, CancellationToken cancellationToken);

    /// <summary>The folder a stored location names, or null when it is gone or cannot be seen.</summary>
    Task<StorageFolder?> FolderAsync(string locationId, CancellationToken cancellationToken);

    Task<StorageFolder> EnsureFolderAsync(StorageFolder parent, string name, CancellationToken cancellationToken);

    Task<StorageItem?> FindAsync(StorageFolder folder, string name, CancellationToken cancellationToken);

    /// <summary>The filed item, or null when a file of that name is in the way and Replace is off.</summary>
    Task<StorageItem?> UploadAsync(StorageUpload upload, CancellationToken cancellationToken);

    Task DeleteAsync(StorageItem item, CancellationToken cancellationToken);

    Task<MetadataOutcome> DescribeAsync(StorageItem item, IReadOnlyList<KeyValuePair<string, string>> values, CancellationToken cancellationToken);
}

/// <summary>One line of a place picker.</summary>
public sealed record StorageEntry(string Id, string Name, string Kind, bool IsFolder);

/// <summary>One file to file into a folder.</summary>
public sealed record StorageUpload(StorageFolder Folder, string Name, byte[] Content, string ContentType, bool Replace = false);

/// <summary>Which values the service took onto the file, and which it did not, with why.</summary>
public sealed record MetadataOutcome(IReadOnlyList<string> Applied, IReadOnlyList<string> Unmatched);

/// <summary>The kinds of storage, in the order they are offered.</summary>
public static class StorageKinds
{
    public const string Microsoft = "microsoft";
    public const string GoogleDrive = "google-drive";
    public const string Dropbox = "dropbox";
    public const string NucleusOne = "nucleus-one";

    public static readonly IReadOnlyList<string> All = [Microsoft, GoogleDrive, Dropbox, NucleusOne];
}
