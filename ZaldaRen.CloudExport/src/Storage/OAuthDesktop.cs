/*
 * Immutable records for OAuth tokens, a storage provider's endpoints, scopes and options, loopback
 * redirect addresses, and folder, item and account details. StorageProviderInfo can embed a
 * LoopbackRedirect.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace ZaldaRen.CloudExport.Storage;

public sealed record StorageTokens(string AccessToken, string RefreshToken, DateTimeOffset ExpiresAt);

public sealed record StorageProviderInfo(
    string Kind,
    string Product,
    Uri AuthorizeEndpoint,
    Uri TokenEndpoint,
    IReadOnlyList<string> Scopes,
    StorageNameRules NameRules,
    IReadOnlyDictionary<string, string>? AuthorizeParameters = null,
    LoopbackRedirect? Redirect = null,
    bool ApiKey = false);
public sealed record LoopbackRedirect(string Host, IReadOnlyList<int> Ports)
{
    /// <summary>
    /// Both presets have an empty port list and differ only in host.
    /// </summary>
    public static readonly LoopbackRedirect AnyPortLocalhost = new("localhost", []);
    public static readonly LoopbackRedirect AnyPortIPv4 = new("127.0.0.1", []);

    public Uri UriFor(int port) => new($"http://{Host}:{port.ToString(System.Globalization.CultureInfo.InvariantCulture)}", UriKind.Absolute);
    public string Text(int port) => $"http://{Host}:{port.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
}

/// <summary>
/// PathLength is not a constructor parameter, so it is set with an object initializer.
/// </summary>
public sealed record StorageFolder(string Id, string Path, string? StableId = null) { public int? PathLength { get; init; } }
public sealed record StorageItem(string Id, string Name, long Size, string? ContentHash, string WebUrl);
public sealed record StorageAccount(string Name, string? Id = null);
