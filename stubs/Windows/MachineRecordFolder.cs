// Stands in for the HKEY_LOCAL_MACHINE registry key that holds ZaldaRen's machine record, where
// .NET runs without a registry: each key is a folder under the machine-record root, and its
// values are one JSON file in it. The root is ZALDAREN_MACHINE_RECORD, else a folder in the
// machine's common application data. The engine reads the earlier installation's keys from it
// too (SOFTWARE\Dravobex\ZaldaRen and its entry under ...\CurrentVersion\Uninstall).
using System.Text.Json;

namespace ZaldaRen.Stubs.Windows;

public static class MachineRecordFolder
{
    private const string ValuesFile = "values.json";

    /// <summary>The folder the keys are kept under.</summary>
    public static string Root =>
        Environment.GetEnvironmentVariable("ZALDAREN_MACHINE_RECORD") is { Length: > 0 } root
            ? root
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "zaldaren-machine-record");

    private static string FolderOf(string keyPath) =>
        Path.Combine([Root, .. keyPath.Split('\\', StringSplitOptions.RemoveEmptyEntries)]);

    /// <summary>The key's values, or null when there is no such key.</summary>
    public static Dictionary<string, string>? Read(string keyPath)
    {
        var file = Path.Combine(FolderOf(keyPath), ValuesFile);
        return File.Exists(file) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) : null;
    }

    /// <summary>The names of the keys directly beneath the key.</summary>
    public static IEnumerable<string> SubKeyNames(string keyPath) =>
        Directory.Exists(FolderOf(keyPath)) ? Directory.EnumerateDirectories(FolderOf(keyPath)).Select(Path.GetFileName).OfType<string>() : [];

    /// <summary>Sets values of the key, making it when it is not there.</summary>
    public static void Write(string keyPath, IReadOnlyDictionary<string, string> values)
    {
        var folder = Directory.CreateDirectory(FolderOf(keyPath)).FullName;
        var all = Read(keyPath) ?? new Dictionary<string, string>();
        foreach (var (name, value) in values) all[name] = value;
        File.WriteAllText(Path.Combine(folder, ValuesFile + ".new"), JsonSerializer.Serialize(all));
        File.Move(Path.Combine(folder, ValuesFile + ".new"), Path.Combine(folder, ValuesFile), overwrite: true);
    }

    /// <summary>Removes the key and every key beneath it.</summary>
    public static void Delete(string keyPath)
    {
        if (Directory.Exists(FolderOf(keyPath))) Directory.Delete(FolderOf(keyPath), recursive: true);
    }
}
