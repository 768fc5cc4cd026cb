using System.Security.Cryptography;
using System.Text;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The engine's Content Central keys, under the data root's content-central-keys folder, each
/// protected with Windows data protection for the current user. The desktop hands a new key over
/// as a pending file named by its reference (reference.pending, the protected key); adopting it
/// binds it to the server address it was entered for and gives it a fresh reference of its own, so
/// a key is only ever read back for the address it was adopted with. Pending keys never adopted
/// are listed for cleanup once they are old.
/// </summary>
internal sealed class ContentCentralCredentialStore : IContentCentralCredentialStore
{
    private const string Pending = ".pending";
    private const string Adopted = ".key";
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ZaldaRen Content Central key");

    private readonly string _root;
    private readonly object _gate = new();

    internal ContentCentralCredentialStore(string dataRoot)
    {
        _root = Path.Combine(dataRoot, "content-central-keys");
    }

    public string AdoptReference(string reference, string baseUrl)
    {
        Require(reference);
        lock (_gate)
        {
            // A reference already adopted for this address stands as it is.
            if (File.Exists(PathOf(reference, Adopted)))
            {
                _ = Read(reference, baseUrl);
                return reference;
            }
            string pending = PathOf(reference, Pending);
            if (!File.Exists(pending))
            {
                throw new InvalidDataException("That Content Central key is no longer waiting to be saved; enter it again.");
            }
            byte[] key = Unprotect(File.ReadAllBytes(pending));
            try
            {
                string adopted = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
                byte[] bound = Encoding.UTF8.GetBytes(Normalize(baseUrl) + "\n" + Convert.ToBase64String(key));
                try
                {
                    Directory.CreateDirectory(_root);
                    string target = PathOf(adopted, Adopted);
                    string temporary = target + ".tmp";
                    File.WriteAllBytes(temporary, Protect(bound));
                    File.Move(temporary, target);
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(bound);
                }
                File.Delete(pending);
                return adopted;
            }
            finally
            {
                CryptographicOperations.ZeroMemory(key);
            }
        }
    }

    public string Read(string reference, string baseUrl)
    {
        Require(reference);
        string path = PathOf(reference, Adopted);
        if (!File.Exists(path))
        {
            throw new InvalidDataException("The saved Content Central key is missing; enter it again.");
        }
        byte[] bound = Unprotect(File.ReadAllBytes(path));
        try
        {
            string text = Encoding.UTF8.GetString(bound);
            int split = text.IndexOf('\n');
            if (split < 0 || !string.Equals(text[..split], Normalize(baseUrl), StringComparison.Ordinal))
            {
                throw new InvalidDataException("The saved Content Central key belongs to a different server address.");
            }
            return Encoding.UTF8.GetString(Convert.FromBase64String(text[(split + 1)..]));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bound);
        }
    }

    public void Delete(string reference)
    {
        Require(reference);
        lock (_gate)
        {
            File.Delete(PathOf(reference, Adopted));
            File.Delete(PathOf(reference, Pending));
        }
    }

    public IReadOnlyList<string> ListCleanupCandidates(DateTimeOffset olderThanUtc)
    {
        if (!Directory.Exists(_root))
        {
            return [];
        }
        return Directory.EnumerateFiles(_root, "*" + Pending)
            .Where(path => File.GetLastWriteTimeUtc(path) < olderThanUtc.UtcDateTime)
            .Select(path => Path.GetFileNameWithoutExtension(path))
            .Where(IsReference)
            .Order(StringComparer.Ordinal)
            .ToArray();
    }

    private string PathOf(string reference, string extension) => Path.Combine(_root, reference + extension);

    private static string Normalize(string baseUrl) => baseUrl.Trim().TrimEnd('/').ToLowerInvariant();

    /// <summary>A reference is a plain token (letters, digits, '-' and '_'), so it can never name a path outside the store.</summary>
    private static bool IsReference(string? reference) =>
        reference is { Length: > 0 and <= 128 } && reference.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '_');

    private static void Require(string reference)
    {
        if (!IsReference(reference))
        {
            throw new InvalidDataException("That is not a Content Central key reference.");
        }
    }

    private static byte[] Protect(byte[] data) =>
        ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser);

    private static byte[] Unprotect(byte[] data) =>
        ProtectedData.Unprotect(data, Entropy, DataProtectionScope.CurrentUser);
}
