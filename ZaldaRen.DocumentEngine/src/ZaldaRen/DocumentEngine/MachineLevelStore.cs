/*
 * Keeps one remembered level for each bias of a single machine in a JSON file in the parallelism
 * profile directory. Load returns a level only when the file names the same machine and holds an
 * entry under the bias's name. Save reads the stored map, keeps it only for that machine, replaces
 * one bias's entry and writes the whole map back. IO, access and JSON failures are logged and
 * swallowed, so callers get null or a skipped save.
 */
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

/// <summary>The machine's learned level, one record for every discipline.</summary>
/// <remarks>
/// Stored beside the engine's other machine records. A record saved for another machine
/// is not used. Every disk failure is logged and the process proceeds without a
/// remembered level.
/// </remarks>
internal static class MachineLevelStore
{
    private const string FileName = "machine-level.json";

    internal static string FilePath => Path.Combine(ParallelismProfileStore.Directory, FileName);

    internal static RememberedLevel? Load(string machine, MachineBias bias)
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            var saved = JsonSerializer.Deserialize<Saved>(
                File.ReadAllText(FilePath),
                ParallelismProfileStore.Json);
            // A null deserialization fails the machine comparison, so Levels is only read from a
            // real record; entries are keyed by the enum's ToString, so renaming a bias member
            // leaves its stored level unfound.
            return saved?.Machine == machine && saved.Levels.TryGetValue(bias.ToString(), out var level)
                ? level
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            EngineLog.Write($"The learned machine level could not be read ({EngineLogTerm.Kind(ex)}); this computer starts from its first guess.");
            return null;
        }
    }

    internal static void Save(string machine, MachineBias bias, RememberedLevel level)
    {
        try
        {
            var existing = new Dictionary<string, RememberedLevel>();
            if (File.Exists(FilePath))
            {
                var saved = JsonSerializer.Deserialize<Saved>(
                    File.ReadAllText(FilePath),
                    ParallelismProfileStore.Json);
                // When the file names another machine, its map is dropped, so this save replaces
                // every bias's entry with just the one being written.
                if (saved?.Machine == machine) existing = saved.Levels;
            }
            existing[bias.ToString()] = level;

            Directory.CreateDirectory(ParallelismProfileStore.Directory);
            // The file is replaced only after the full text is written to a uniquely named
            // temporary file, so a failed write leaves the previous file intact.
            var temporary = $"{FilePath}.{Guid.NewGuid():N}.tmp";
            File.WriteAllText(
                temporary,
                JsonSerializer.Serialize(new Saved(machine, existing), ParallelismProfileStore.Json));
            File.Move(temporary, FilePath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            EngineLog.Write($"The learned machine level could not be saved ({EngineLogTerm.Kind(ex)}); it is learned again next time.");
        }
    }

    private sealed record Saved(string Machine, Dictionary<string, RememberedLevel> Levels);
}
