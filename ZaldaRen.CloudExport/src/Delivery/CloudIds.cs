using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using ZaldaRen.CloudExport.Storage;

namespace ZaldaRen.CloudExport.Delivery;

/// <summary>The ids this library hands out: a prefix and 32 lower-case hex digits.</summary>
public static partial class CloudIds
{
    public const string AccountPrefix = "cacc_";
    public const string SignInPrefix = "csgn_";

    public static string New(string prefix) => prefix + Guid.NewGuid().ToString("N");

    /// <summary>An account's id: the same service and account always give the same id, and the id tells neither.</summary>
    public static string Account(string kind, string who) =>
        AccountPrefix + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("zaldaren-cloud-account\n" + kind + "\n" + who)))[..32];

    public static bool IsAccountId(string? id) => id is not null && id.StartsWith(AccountPrefix, StringComparison.Ordinal) && Hex().IsMatch(id[AccountPrefix.Length..]);

    public static bool IsSignInId(string? id) => id is not null && id.StartsWith(SignInPrefix, StringComparison.Ordinal) && Hex().IsMatch(id[SignInPrefix.Length..]);

    [GeneratedRegex("^[0-9a-f]{32}$")]
    private static partial Regex Hex();
}

/// <summary>A service as the sign-in page lists it.</summary>
public sealed record CloudProviderView(string Kind, string Product, bool Available);

/// <summary>A sign-in as the desktop follows it: the address to open while waiting, then the account or why not.</summary>
public sealed record CloudSignInView(string SignInId, string Kind, string State, string? Url, CloudAccount? Account, string? Message);

/// <summary>
/// ZaldaRen's own registration with each service (its client id, and a secret where the service gives
/// one), read from the settings <c>ZALDAREN_CLOUD_CLIENT_ID_&lt;KIND&gt;</c> and
/// <c>ZALDAREN_CLOUD_CLIENT_SECRET_&lt;KIND&gt;</c>; a kind with none set has no registration.
/// </summary>
public static class CloudAppRegistrations
{
    public static StorageClient? Client(string kind) =>
        Environment.GetEnvironmentVariable("ZALDAREN_CLOUD_CLIENT_ID_" + Key(kind)) is { Length: > 0 } id
            ? new StorageClient(id, Environment.GetEnvironmentVariable("ZALDAREN_CLOUD_CLIENT_SECRET_" + Key(kind)))
            : null;

    /// <summary>Every kind this version knows is put before the person.</summary>
    public static bool Shown(string kind) => StorageKinds.All.Contains(kind);

    private static string Key(string kind) => kind.Replace('-', '_').ToUpperInvariant();
}
