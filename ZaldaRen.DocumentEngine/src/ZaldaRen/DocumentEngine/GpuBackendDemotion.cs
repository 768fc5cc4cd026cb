using System.Security.Cryptography;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Remembers accelerator backends whose model generations stalled. The next
/// automatic resolution then chooses the CPU first. Records are keyed by the hash
/// of the backend library's content, so a replaced backend library (most often
/// after a driver update) invalidates the record.
/// </summary>
internal static class GpuBackendDemotion
{
    /// <summary>
    /// Stalled generations that mark a backend as demoted. One stall is a hiccup;
    /// two are a pattern.
    /// </summary>
    public const int StalledGenerationsToDemote = 2;

    /// <summary>Whether this generation's stalls are enough to remember this backend.</summary>
    public static bool ShouldDemote(bool vendorBackend, int stalledGenerations) =>
        vendorBackend && stalledGenerations >= StalledGenerationsToDemote;

    /// <summary>
    /// One record per (backend, adapter, library) triple. The library's own content
    /// carries it: a swapped file is a different candidate, whatever replaced it.
    /// </summary>
    public static string Key(string backend, string? adapter, string backendLibrary)
    {
        string library;
        try
        {
            using var stream = File.OpenRead(backendLibrary);
            // Hashing the file's content rather than its path means a replaced library yields a
            // new key, so an older record never matches it.
            library = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        }
        catch (IOException) { library = "unreadable"; }
        catch (UnauthorizedAccessException) { library = "unreadable"; }
        // The backend is lowercased and the adapter trimmed, so case or spacing differences share
        // one record; a null adapter becomes "unknown". Every unreadable library of the same
        // backend and adapter shares the one "unreadable" key.
        return $"{backend.ToLowerInvariant()}|{(adapter ?? "unknown").Trim()}|{library}";
    }

    /// <summary>Where the records live, beside the other per-user working files.</summary>
    public static string DefaultStorePath => Path.Combine(ZaldaRenPaths.DataRoot, "accelerator-demotions.json");

    public static bool IsDemoted(string key, string? storePath = null) =>
        Read(storePath ?? DefaultStorePath).ContainsKey(key);

    /// <summary>Records a demotion and keeps only the newest sixteen records.</summary>
    public static void Record(string key, string reason, string? storePath = null)
    {
        string path = storePath ?? DefaultStorePath;
        var history = Read(path);
        history[key] = new Entry(reason, DateTimeOffset.UtcNow);
        // Newest first, then sixteen: the oldest records are dropped once the store exceeds
        // sixteen entries.
        var pruned = history.OrderByDescending(entry => entry.Value.At).Take(16).ToDictionary(entry => entry.Key, entry => entry.Value);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Writing a sibling temp file and moving it over the store keeps a reader from ever
            // parsing a half-written file.
            string temp = path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(pruned));
            File.Move(temp, path, overwrite: true);
        }
        catch (IOException) { /* a concession that cannot be recorded cannot do harm */ }
        catch (UnauthorizedAccessException) { }
    }

    private static Dictionary<string, Entry> Read(string path)
    {
        try
        {
            // A file over 64 KiB is treated as empty. A missing, unreadable or malformed store
            // also reads as no records, so nothing counts as demoted.
            if (!File.Exists(path) || new FileInfo(path).Length > 65536) return [];
            return JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(path)) ?? [];
        }
        catch (IOException) { return []; }
        catch (UnauthorizedAccessException) { return []; }
        catch (JsonException) { return []; }
    }

    internal sealed record Entry(string Reason, DateTimeOffset At);
}
