using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZaldaRen.CloudExport.Desktop;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Content Central API keys kept under the data root, protected for the current user (DPAPI, through
/// the cloud token store's crypt32 code, with the reference as entropy). The desktop hands a key over
/// as <c>&lt;reference&gt;.pending</c>; adopting it protects it and binds it to the server it was given
/// for, and a key is only read back for that same server. References are <c>cred_</c> and letters or
/// digits, the form the store keeps.
/// </summary>
internal sealed class ContentCentralCredentialStore : IContentCentralCredentialStore
{
    private const string FolderName = "content-central-keys";
    private readonly string _root;

    public ContentCentralCredentialStore(string dataRoot)
        => _root = Path.Combine(Path.GetFullPath(dataRoot), FolderName);

    private sealed record StoredKey(string Origin, string ProtectedKey);

    /// <summary>Binds a handed-over key to its server and answers the reference it is read by.</summary>
    public string AdoptReference(string reference, string baseUrl)
    {
        var origin = Origin(baseUrl);
        var kept = PathOf(reference, ".key");
        if (File.Exists(kept))
            return Load(kept).Origin == origin
                ? reference
                : throw new InvalidDataException("That Content Central key was given for another server.");
        var pending = PathOf(reference, ".pending");
        if (!File.Exists(pending))
            throw new InvalidDataException("That Content Central key is no longer available. Enter it again.");
        var adopted = $"cred_{Guid.NewGuid():N}";
        var key = File.ReadAllBytes(pending);
        var json = JsonSerializer.Serialize(new StoredKey(origin,
            Convert.ToBase64String(DpapiCloudTokenStore.Transform(key, adopted, protect: true))));
        CryptographicOperations.ZeroMemory(key);
        var temporary = PathOf(adopted, ".tmp");
        File.WriteAllText(temporary, json);
        File.Move(temporary, PathOf(adopted, ".key"));
        File.Delete(pending);
        return adopted;
    }

    public string Read(string reference, string baseUrl)
    {
        var path = PathOf(reference, ".key");
        if (!File.Exists(path))
            throw new InvalidDataException("The saved Content Central key is missing. Enter it again.");
        var stored = Load(path);
        if (stored.Origin != Origin(baseUrl))
            throw new InvalidDataException("That Content Central key was given for another server.");
        return Encoding.UTF8.GetString(DpapiCloudTokenStore.Transform(
            Convert.FromBase64String(stored.ProtectedKey), reference, protect: false));
    }

    public void Delete(string reference)
    {
        File.Delete(PathOf(reference, ".key"));
        File.Delete(PathOf(reference, ".pending"));
    }

    /// <summary>Handed-over keys that were never adopted, older than the instant given.</summary>
    public IReadOnlyList<string> ListCleanupCandidates(DateTimeOffset olderThanUtc)
        => !Directory.Exists(_root)
            ? []
            : Directory.EnumerateFiles(_root, "*.pending")
                .Where(file => File.GetLastWriteTimeUtc(file) < olderThanUtc.UtcDateTime)
                .Select(file => Path.GetFileNameWithoutExtension(file))
                .Where(IsReference)
                .ToList();

    private static StoredKey Load(string path)
        => JsonSerializer.Deserialize<StoredKey>(File.ReadAllText(path))
           ?? throw new InvalidDataException("The saved Content Central key is unreadable.");

    private string PathOf(string reference, string extension)
    {
        if (!IsReference(reference))
            throw new InvalidDataException("The Content Central key reference is not valid.");
        Directory.CreateDirectory(_root);
        return Path.Combine(_root, reference + extension);
    }

    private static bool IsReference(string reference)
        => reference.Length is > 5 and <= 64 && reference.StartsWith("cred_", StringComparison.Ordinal)
           && reference[5..].All(char.IsAsciiLetterOrDigit);

    private static string Origin(string baseUrl)
        => Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri)
            ? uri.GetLeftPart(UriPartial.Authority).ToLowerInvariant()
            : throw new InvalidDataException("The Content Central address is not valid.");
}
