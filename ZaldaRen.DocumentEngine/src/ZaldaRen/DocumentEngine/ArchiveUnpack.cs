using System.IO.Compression;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The <c>--unpack-archive</c> switch: unpacks a zip archive into a folder in a process of its own
/// and reports the outcome as one JSON object on standard output. Every entry must land inside the
/// folder (no rooted or climbing names), no existing file is overwritten, and the unpacked size is
/// bounded, so an archive can neither write outside its folder nor fill the disk.
/// </summary>
internal static class ArchiveUnpack
{
    internal const string Switch = "--unpack-archive";

    private const string Usage = "Usage: ZaldaRen.DocumentEngine.exe --unpack-archive <archive.zip> <destination folder>";

    /// <summary>At most this many bytes are unpacked from one archive.</summary>
    internal const long MaximumUnpackedBytes = 16L * 1024 * 1024 * 1024;

    /// <summary>At most this many entries are unpacked from one archive.</summary>
    internal const int MaximumEntries = 100_000;

    internal static bool IsRequested(string[] args) =>
        args.Length > 0 && args[0].Equals(Switch, StringComparison.OrdinalIgnoreCase);

    internal static int Run(string[] args) => Run(args, Console.Out, Console.Error);

    internal static int Run(string[] args, TextWriter output, TextWriter error)
    {
        if (args.Length != 3 || !IsRequested(args) || string.IsNullOrWhiteSpace(args[1]) || string.IsNullOrWhiteSpace(args[2]))
        {
            error.WriteLine(Usage);
            return 2;
        }
        string archive = Path.GetFullPath(args[1]);
        string destination = Path.GetFullPath(args[2]);
        try
        {
            var (files, bytes) = Unpack(archive, destination);
            output.WriteLine(JsonSerializer.Serialize(new { ok = true, destination, files, bytes }));
            return 0;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            output.WriteLine(JsonSerializer.Serialize(new { ok = false, destination, error = exception.GetType().Name, message = exception.Message }));
            return 1;
        }
    }

    /// <summary>Unpacks every file entry of the archive under the destination folder; returns the
    /// number of files and bytes written.</summary>
    internal static (int Files, long Bytes) Unpack(string archivePath, string destination)
    {
        using var zip = ZipFile.OpenRead(archivePath);
        if (zip.Entries.Count > MaximumEntries)
        {
            throw new InvalidDataException("The archive holds more entries than can be unpacked.");
        }
        string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(destination)) + Path.DirectorySeparatorChar;
        // Every name is checked before anything is written, so a bad archive leaves nothing behind.
        var targets = new List<(ZipArchiveEntry Entry, string Path)>();
        long declared = 0;
        foreach (var entry in zip.Entries)
        {
            string name = entry.FullName.Replace('\\', '/');
            if (name.Length == 0 || Path.IsPathRooted(name) || name.Split('/').Any(part => part == ".."))
            {
                throw new InvalidDataException("The archive names a place outside its folder.");
            }
            string target = Path.GetFullPath(Path.Combine(root, name));
            if (!target.StartsWith(root, StringComparison.Ordinal) && target + Path.DirectorySeparatorChar != root)
            {
                throw new InvalidDataException("The archive names a place outside its folder.");
            }
            if (name.EndsWith('/'))
            {
                continue;
            }
            declared += entry.Length;
            if (declared > MaximumUnpackedBytes)
            {
                throw new InvalidDataException("The archive unpacks to more than can be written.");
            }
            if (File.Exists(target))
            {
                throw new IOException("A file the archive holds already exists in the folder.");
            }
            targets.Add((entry, target));
        }
        Directory.CreateDirectory(root);
        long written = 0;
        foreach (var (entry, target) in targets)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            using var input = entry.Open();
            using var file = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            var buffer = new byte[81920];
            int read;
            long entryBytes = 0;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                entryBytes += read;
                written += read;
                // The declared length is only a claim; the bytes actually written are bounded too.
                if (entryBytes > entry.Length || written > MaximumUnpackedBytes)
                {
                    throw new InvalidDataException("The archive unpacks to more than it declares.");
                }
                file.Write(buffer, 0, read);
            }
        }
        return (targets.Count, written);
    }
}
