using System.Runtime.InteropServices;

namespace ZaldaRen.Service;

/// <summary>
/// The parts of the window's profile the router holds against an update and has to give back when
/// the update is done: sealed as OSCrypt version ten, AES-GCM under a key kept by Windows data
/// protection, for the file shapes the window keeps on the disk.
/// </summary>
internal static class WindowValuesGiveBack
{
    private static readonly byte[] V10 = "v10"u8.ToArray();
    private static readonly byte[] DpapiPrefix = "DPAPI"u8.ToArray();
    internal const string ReportName = "window-values.json";
    private const string StatePrefix = @"coordinator\state\";
    internal static string DefaultProfile() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZaldaRen");

    /// <summary>
    /// What kind of sealed file a name under the window's folder is, by its shape, or null when it
    /// is none of them.
    /// </summary>
    internal static string? Shape(string profileRelative)
    {
        // Both separators are accepted; the patterns are matched on forward slashes and ignore
        // case.
        var relative = profileRelative.Replace('\\', '/');
        if (System.Text.RegularExpressions.Regex.IsMatch(
                relative, @"^Licensing/ZaldaRen/v6/[^/]+\.bin$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase)
            || System.Text.RegularExpressions.Regex.IsMatch(
                relative, @"^Engagement/[^/]+\.bin$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            return "sealed-file";
        if (System.Text.RegularExpressions.Regex.IsMatch(
                relative, @"^Licensing/ZaldaRen/v6/(?:development-)?authority\.json$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            return "authority-envelope";
        return null;
    }

    internal sealed record Result(
        IReadOnlyList<string> GivenBack, IReadOnlyList<string> NotGivenBack);

    internal static Result GiveBack(
        IEnumerable<(string Path, byte[] Bytes)> opened, string profile,
        HandBackSeal.Protection? unprotect = null)
    {
        var given = new List<string>();
        var notGiven = new List<string>();

        // Only entries under the coordinator state folder whose remainder has a known shape are
        // handed back; everything else in the input is ignored.
        var window = opened
            .Where(item =>
                item.Path.Replace('/', '\\').StartsWith(StatePrefix, StringComparison.OrdinalIgnoreCase)
                && Shape(item.Path.Replace('/', '\\')[StatePrefix.Length..]) is not null)
            .ToList();
        // With nothing to hand back, the profile's key is never read, so a missing Local State
        // costs nothing.
        if (window.Count == 0) return new Result(given, notGiven);

        byte[]? key = null;
        string? skip = null;
        // A key that cannot be read does not throw; every matching file is then listed as not
        // given back, with this reason.
        try { key = ProfileKey(profile, unprotect ?? WindowsDataProtection.Unprotect); }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException
                or FormatException or InvalidDataException or KeyNotFoundException
                or InvalidOperationException or System.Security.Cryptography.CryptographicException
                or System.ComponentModel.Win32Exception)
        {
            skip = $"the window's profile {profile} has no key it can use ({ex.GetType().Name}: {ex.Message})";
        }

        try
        {
            foreach (var (path, bytes) in window)
            {
                var relative = path.Replace('/', '\\')[StatePrefix.Length..];
                // The same skip reason is repeated for each file, so the caller sees every file
                // that was held.
                if (key is null) { notGiven.Add(relative.Replace('\\', '/') + ": " + skip); continue; }
                try
                {
                    // A relative path with ".." segments could resolve outside the profile; the
                    // trailing separator stops a sibling folder such as "ZaldaRen2" from passing
                    // the prefix check.
                    var sealing = Path.GetFullPath(Path.Combine(profile, relative));
                    var contained = Path.TrimEndingDirectorySeparator(Path.GetFullPath(profile)) + "\\";
                    if (!sealing.StartsWith(contained, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("it is not inside the profile");
                    var sealed_ = Seal(key, bytes);
                    // An authority file is a JSON envelope holding the sealed bytes; the other
                    // shapes are the sealed bytes themselves.
                    var value = Shape(relative) == "authority-envelope"
                        ? System.Text.Encoding.UTF8.GetBytes(
                            new System.Text.Json.Nodes.JsonObject
                            {
                                ["schemaVersion"] = 1,
                                ["protection"] = "electron-safe-storage-v1",
                                ["ciphertextBase64"] = Convert.ToBase64String(sealed_),
                            }.ToJsonString())
                        : sealed_;
                    // Write keeps the old copies, so a failed or wrong seal can be recovered from
                    // the preserved files.
                    Write(sealing, value, isAuthority: Shape(relative) == "authority-envelope");
                    given.Add(relative.Replace('\\', '/'));
                }
                catch (Exception ex) when (
                    ex is IOException or UnauthorizedAccessException or InvalidDataException
                        or System.Security.Cryptography.CryptographicException)
                {
                    // One file failing does not stop the others; each failure is recorded with its
                    // own reason.
                    notGiven.Add($"{relative.Replace('\\', '/')}: {ex.GetType().Name}: {ex.Message}");
                }
            }
        }
        finally
        {
            // The key is wiped even when writing throws an exception not caught above.
            if (key is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(key);
        }

        return new Result(given, notGiven);
    }

    /// <summary>
    /// The profile's key from its Local State, sealed by Windows data protection. Refused for a
    /// Local State that names no key or whose key is not 256 bits.
    /// </summary>
    internal static byte[] ProfileKey(string profile, HandBackSeal.Protection unprotect)
    {
        // A missing os_crypt or encrypted_key property throws KeyNotFoundException, which the
        // caller catches.
        using var state = System.Text.Json.JsonDocument.Parse(File.ReadAllBytes(Path.Combine(profile, "Local State")));
        var encrypted = Convert.FromBase64String(
            state.RootElement.GetProperty("os_crypt").GetProperty("encrypted_key").GetString()
            ?? throw new InvalidDataException("Local State names no key"));
        // The stored key is the prefix followed by the protected blob; only the blob goes to
        // unprotect.
        if (!encrypted.AsSpan().StartsWith(DpapiPrefix))
            throw new InvalidDataException("Local State's key is not sealed by Windows data protection");
        var key = unprotect(encrypted[DpapiPrefix.Length..], null);
        // AES-256 needs exactly 32 bytes; a key of the wrong size is wiped before the refusal.
        if (key.Length != 32)
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(key);
            throw new InvalidDataException("Local State's key is not 256 bits");
        }
        return key;
    }

    /// <summary>The window's own sealing, so what is put back is what the window would have sealed.</summary>
    internal static byte[] Seal(byte[] key, byte[] plaintext)
    {
        // A fresh random 12-byte nonce for every seal; reusing a nonce under the same GCM key
        // breaks its security.
        var nonce = System.Security.Cryptography.RandomNumberGenerator.GetBytes(12);
        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[16];
        using (var gcm = new System.Security.Cryptography.AesGcm(key, tagSizeInBytes: 16))
            gcm.Encrypt(nonce, plaintext, ciphertext, tag);
        // Layout is prefix, nonce, ciphertext, tag: 3 + 12 + n + 16 bytes, so a 5-byte plaintext
        // seals to 36 bytes.
        var sealed_ = new List<byte>();
        sealed_.AddRange(V10);
        sealed_.AddRange(nonce);
        sealed_.AddRange(ciphertext);
        sealed_.AddRange(tag);
        return [.. sealed_];
    }

    /// <summary>
    /// Opens a sealed value the way the window reads it: the prefix, the nonce, the ciphertext and
    /// the tag, which has to answer.
    /// </summary>
    internal static byte[] Open(byte[] key, byte[] sealedValue)
    {
        // 31 bytes is the shortest valid value, for an empty plaintext.
        if (sealedValue.Length < V10.Length + 12 + 16 || !sealedValue.AsSpan().StartsWith(V10))
            throw new System.Security.Cryptography.CryptographicException("not an OSCrypt v10 value");
        var nonce = sealedValue.AsSpan(V10.Length, 12);
        var ciphertext = sealedValue.AsSpan(V10.Length + 12, sealedValue.Length - V10.Length - 12 - 16);
        var tag = sealedValue.AsSpan(sealedValue.Length - 16);
        var plaintext = new byte[ciphertext.Length];
        using var gcm = new System.Security.Cryptography.AesGcm(key, tagSizeInBytes: 16);
        // Throws when the tag does not match, so altered or wrongly keyed input never yields
        // plaintext.
        gcm.Decrypt(nonce, ciphertext, tag, plaintext);
        return plaintext;
    }

    private static void Write(string target, byte[] bytes, bool isAuthority)
    {
        var folder = Path.GetDirectoryName(target)!;
        Directory.CreateDirectory(folder);
        var avoidedBy = Path.GetFileName(target);
        var stamp = Guid.NewGuid().ToString("N");
        // An authority file's .tmp and .previous copies beside it are moved aside, and the file
        // itself is copied aside, before the new value replaces it.
        foreach (var neighbour in Directory.EnumerateFiles(folder))
        {
            var name = Path.GetFileName(neighbour);
            // Only an authority file's neighbours named after it and ending in .tmp or .previous
            // are moved; other files stay in place.
            if (isAuthority && name.StartsWith(avoidedBy + ".", StringComparison.OrdinalIgnoreCase)
                && (name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)
                    || name.EndsWith(".previous", StringComparison.OrdinalIgnoreCase)))
                File.Move(neighbour, Path.Combine(folder, name + ".before-hand-back-" + stamp + ".preserved"));
        }
        // The target is copied rather than moved, so it stays in place until the new value
        // replaces it.
        if (File.Exists(target)) File.Copy(target, target + ".before-hand-back-" + stamp + ".preserved");
        var staging = target + ".hand-back-writing";
        File.WriteAllBytes(staging, bytes);
        // Writing to a staging file first means a failed write leaves the target as it was.
        File.Move(staging, target, overwrite: true);
    }
}
