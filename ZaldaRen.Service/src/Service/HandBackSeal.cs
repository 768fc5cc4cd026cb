using System.Security.Cryptography;
using System.Text.Json;

namespace ZaldaRen.Service;

/// <summary>
/// The sealed values of a data root on their way back to a person. The service's coordinator
/// opens them for a hand-back into <see cref="OpenedName"/> (the value of each sealed file, by its
/// path); the person's side seals each again for the person in her copy.
/// </summary>
internal static class HandBackSeal
{
    internal const string OpenedName = "coordinator\\state\\hand-back-opened.json";

    /// <summary>Seals or opens bytes with Windows data protection (optional entropy).</summary>
    internal delegate byte[] Protection(byte[] data, byte[]? entropy);

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>The files of the data root whose values were opened for the hand-back.</summary>
    internal static IReadOnlyList<string> OpenedPaths(string dataRoot) => [.. Opened(dataRoot).Select(item => item.Path)];

    /// <summary>
    /// Writes each opened value sealed for the person over her copy of its file, and notes its new
    /// length and hash in what was copied. The opened values are shown to <paramref name="opened"/>.
    /// </summary>
    internal static void Reseal(string from, string into, Dictionary<string, HandInFile> copied, Protection? protect,
        Action<IEnumerable<(string Path, byte[] Bytes)>>? opened)
    {
        var values = Opened(from);
        if (values.Count == 0) return;
        foreach (var (path, bytes) in values)
        {
            var relative = path.Replace('/', '\\');
            var sealedBytes = (protect ?? WindowsDataProtection.Protect)(bytes, null);
            File.WriteAllBytes(Path.Combine(into, relative), sealedBytes);
            copied[relative] = new HandInFile(sealedBytes.Length, Convert.ToHexStringLower(SHA256.HashData(sealedBytes)));
        }
        opened?.Invoke(values);
    }

    private static IReadOnlyList<(string Path, byte[] Bytes)> Opened(string dataRoot)
    {
        var path = Path.Combine(dataRoot, OpenedName);
        if (!File.Exists(path)) return [];
        var values = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path), Json) ?? [];
        return [.. values.Select(pair => (pair.Key, Convert.FromBase64String(pair.Value)))];
    }
}
