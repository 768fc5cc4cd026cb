using System.Text.Json;

namespace ZaldaRen.ServiceHost;

/// <summary>A tree the payload carries beside its own files: <c>From</c> relative to the
/// application's resources, <c>To</c> relative to the installed folder.</summary>
internal sealed record PayloadInclude(string From, string To, bool Optional = false);

/// <summary>
/// The payload's <c>payload.json</c>: the version of the service files it holds, and the further
/// trees of the application that go with them.
/// </summary>
internal sealed record PayloadManifest(string Version, IReadOnlyList<PayloadInclude> Include)
{
    internal const string FileName = "payload.json";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Reads the manifest in a payload folder.</summary>
    /// <exception cref="InvalidDataException">There is none, or it is not one.</exception>
    internal static PayloadManifest Load(string folder)
    {
        var path = Path.Combine(folder, FileName);
        if (!File.Exists(path))
            throw new InvalidDataException($"{folder} holds no {FileName}, so it is not a payload.");
        return Parse(File.ReadAllText(path), path);
    }

    /// <summary>The manifest in a folder, or null where there is none that reads.</summary>
    internal static PayloadManifest? TryLoad(string folder)
    {
        try { return Load(folder); }
        catch (Exception exception) when (exception is InvalidDataException or IOException or UnauthorizedAccessException) { return null; }
    }

    /// <exception cref="InvalidDataException">The text is not a manifest whose paths stay inside.</exception>
    internal static PayloadManifest Parse(string text, string source)
    {
        PayloadManifest? manifest;
        try { manifest = JsonSerializer.Deserialize<PayloadManifest>(text, Json); }
        catch (JsonException error) { throw new InvalidDataException($"{source} is not a payload manifest: {error.Message}"); }
        if (manifest is null || string.IsNullOrWhiteSpace(manifest.Version))
            throw new InvalidDataException($"{source} names no version.");
        var include = manifest.Include ?? [];
        foreach (var item in include)
            if (item is null || !IsContained(item.From) || !IsContained(item.To))
                throw new InvalidDataException($"{source} names a tree outside the application: {item?.From} -> {item?.To}");
        return manifest with { Include = include };
    }

    /// <summary>A relative path with <c>/</c> separators and no separator at either end, so two
    /// spellings of one path compare equal (ignoring case).</summary>
    internal static string Normalized(string relative) =>
        string.Join('/', relative.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries));

    /// <summary>Whether a relative path stays inside the folder it is relative to.</summary>
    internal static bool IsContained(string? relative) =>
        !string.IsNullOrWhiteSpace(relative)
        && !Path.IsPathRooted(relative) && !relative.Contains(':')
        && !relative.StartsWith('\\') && !relative.StartsWith('/')
        && Normalized(relative).Split('/') is var parts && parts.Length > 0
        && parts.All(part => part is not ("." or ".."));
}
