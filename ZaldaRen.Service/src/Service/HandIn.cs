using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;

namespace ZaldaRen.Service;

/// <summary>
/// Handing a person's ZaldaRen data in to the service: the folder it is handed in through, and
/// the person's side that fills it, says it was moved, or gives up on it.
/// </summary>
/// <remarks>
/// The hand-in folder sits in the data root under <c>hand-in\&lt;id&gt;</c>; the person may write
/// in it, and <see cref="ManifestName"/>, written last, names every file with its length and hash.
/// </remarks>
internal static class HandIn
{
    internal const string Folder = "hand-in";
    internal const string ManifestName = "manifest.json";

    /// <summary>The note left in the person's folder while a hand-in of it is under way.</summary>
    internal const string UnfinishedName = ".zaldaren-hand-in-unfinished.json";

    /// <summary>The note the move leaves in the person's folder.</summary>
    internal const string MovedName = "MOVED-TO-SERVICE.json";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>How many files of whose folder, and how many bytes, were handed over.</summary>
    internal sealed record Filled(string From, int Files, long Bytes);

    /// <summary>An id: 32 lower-case hexadecimal characters.</summary>
    internal static bool IsId(string? id) =>
        id is { Length: 32 } && id.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    internal static string NewId() => Guid.NewGuid().ToString("N");

    internal static string PathFor(string dataRoot, string id) =>
        IsId(id) ? Path.Combine(dataRoot, Folder, id) : throw new ArgumentException($"\"{id}\" is not a hand-in id.");

    /// <summary>Whether a data-root path is the running program's, not the person's data: the
    /// hand-in folders and the store's journal files.</summary>
    internal static bool IsRuntime(string relative) =>
        relative.StartsWith(Folder + "\\", StringComparison.OrdinalIgnoreCase)
        || relative.StartsWith(Folder + "/", StringComparison.OrdinalIgnoreCase)
        || relative.Equals(Folder, StringComparison.OrdinalIgnoreCase)
        || new[] { "-wal", "-shm", "-journal" }.Any(end => relative.StartsWith("zaldaren.db", StringComparison.OrdinalIgnoreCase)
            && relative.EndsWith(end, StringComparison.OrdinalIgnoreCase));

    /// <summary>The access a hand-in folder keeps once the person is done with it: the owners alone.</summary>
    internal static DirectorySecurity Protected(SecurityIdentifier owner, IReadOnlyList<SecurityIdentifier> administrators)
    {
        var security = new DirectorySecurity();
        security.SetAccessRuleProtection(true, false);
        security.SetOwner(owner);
        foreach (var account in administrators)
            security.AddAccessRule(new FileSystemAccessRule(account, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        return security;
    }

    /// <summary>Makes the hand-in folder: the owners' and, to write into, the person's.</summary>
    internal static void Create(string path, SecurityIdentifier user, SecurityIdentifier owner, IReadOnlyList<SecurityIdentifier> administrators)
    {
        var security = Protected(owner, administrators);
        security.AddAccessRule(new FileSystemAccessRule(user, FileSystemRights.Modify | FileSystemRights.Synchronize,
            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        ServiceHost.SafeFolder.MakeFolder(path, security);
    }

    /// <summary>A file in the folder, when it is there, a plain file and no longer than the limit.</summary>
    internal static string? ReadFile(string folder, string name, long limit, out long length)
    {
        var path = Path.Combine(folder, name);
        length = 0;
        if (!File.Exists(path)) return null;
        if (File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
            throw new HandInRefusedException(path + " is a link, not a file.");
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        length = stream.Length;
        if (length > limit)
            throw new HandInRefusedException($"{path} is larger than {limit} bytes.");
        return new StreamReader(stream).ReadToEnd();
    }

    /// <summary>Writes a file whole: beside, then moved over.</summary>
    internal static void WriteWhole(string path, string text)
    {
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, text);
        File.Move(temporary, path, overwrite: true);
    }

    internal static void Remove(string folder)
    {
        if (ServiceHost.SafeFolder.Delete(folder) is { } problem)
            throw new IOException($"{folder} could not be removed ({problem}).");
    }

    /// <exception cref="HandInRefusedException">The launcher went away.</exception>
    internal static void Stopped(CancellationToken stop)
    {
        if (stop.IsCancellationRequested)
            throw new HandInRefusedException("The copy was stopped: the window that started it went away. Nothing is taken from a copy that did not finish.");
    }

    /// <summary>
    /// Copies the person's ZaldaRen data into the hand-in folder and names every file, with its
    /// length and hash, in the manifest written last.
    /// </summary>
    internal static Filled Fill(string from, string into, string? device = null, Func<DateTimeOffset>? utcNow = null,
        Action<string>? copied = null, CancellationToken stop = default)
    {
        from = Path.TrimEndingDirectorySeparator(Path.GetFullPath(from));
        into = Path.TrimEndingDirectorySeparator(Path.GetFullPath(into));
        if (!File.Exists(Path.Combine(from, "zaldaren.db")))
            throw new HandInRefusedException(from + " holds no ZaldaRen store, so there is nothing to hand in.");
        if (!Directory.Exists(into) || File.Exists(Path.Combine(into, ManifestName)))
            throw new HandInRefusedException(into + " is not an open hand-in folder.");

        var started = (utcNow ?? (() => DateTimeOffset.UtcNow))();
        WriteWhole(Path.Combine(from, UnfinishedName), JsonSerializer.Serialize(new { v = 1, into, started = started.ToString("o") }, Json));
        var files = new Dictionary<string, HandInFile>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        foreach (var relative in HandOut.Files(from, "").Where(file => !file.Equals(UnfinishedName, StringComparison.OrdinalIgnoreCase)))
        {
            Stopped(stop);
            var to = Path.Combine(into, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            using (var source = new FileStream(Path.Combine(from, relative), FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var target = new FileStream(to, FileMode.CreateNew, FileAccess.Write))
            using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                var buffer = new byte[1 << 20];
                int read;
                while ((read = source.Read(buffer)) > 0)
                {
                    Stopped(stop);
                    hash.AppendData(buffer, 0, read);
                    target.Write(buffer, 0, read);
                }
                files[relative] = new HandInFile(target.Length, Convert.ToHexStringLower(hash.GetHashAndReset()));
                total += target.Length;
            }
            copied?.Invoke(relative);
        }
        WriteWhole(Path.Combine(into, ManifestName), JsonSerializer.Serialize(
            new HandInManifest(1, device ?? Environment.MachineName, started.ToString("o"), files), Json));
        return new Filled(from, files.Count, total);
    }

    /// <summary>
    /// After the service took the data: the person's copy of what was handed in goes, and a note
    /// says where it went. Refused while the data root holds no store.
    /// </summary>
    internal static string Finish(string from, string movedTo)
    {
        from = Path.TrimEndingDirectorySeparator(Path.GetFullPath(from));
        if (!File.Exists(Path.Combine(movedTo, "zaldaren.db")))
            throw new HandInRefusedException($"{movedTo} holds no ZaldaRen store yet, so {from} stays as it is.");
        foreach (var relative in HandOut.Files(from, "").ToList())
            if (!HandOut.WindowFolders.Any(folder => relative.StartsWith(folder + "\\", StringComparison.OrdinalIgnoreCase)))
                File.Delete(Path.Combine(from, relative));
        WriteWhole(Path.Combine(from, MovedName), JsonSerializer.Serialize(new { v = 1, movedTo, at = DateTimeOffset.UtcNow.ToString("o") }, Json));
        File.Delete(Path.Combine(from, UnfinishedName));
        return $"{from} was moved to {movedTo}; a note there says so.";
    }

    /// <summary>Gives up on a hand-in: the person's folder stays as it was.</summary>
    internal static void Abandon(string from) => File.Delete(Path.Combine(from, UnfinishedName));
}
