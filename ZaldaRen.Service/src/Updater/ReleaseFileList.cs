/*
 * Builds, serializes and checks a list of a release's files with their sizes and SHA-256 digests.
 * At build time FromResources walks a resources folder and maps each file to where the package
 * places it, and ToBytes writes the result as indented JSON. At update time Verify checks the
 * catalog's signature and publisher, then matches the list's bytes against the catalog's digests.
 * It then parses the list with Parse and compares the staged folder's regular files to it in both
 * directions. Both paths share RegularFiles and Describe, and paths are compared after
 * PayloadManifest normalization, ignoring case.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZaldaRen.ServiceHost;

namespace ZaldaRen.Updater;

/// <summary>The names, sizes and SHA-256 digests of a release's files, written when the release is built.</summary>
internal sealed record ReleaseFileList(int Format, string Version, IReadOnlyList<ReleaseFile> Files)
{
    /// <summary>
    /// The list and its catalog sit among the files they describe, so IsProof keeps them out of
    /// every list.
    /// </summary>
    internal const string ListName = "service-files.json";
    internal const string CatalogName = "service-files.cat";
    internal const int CurrentFormat = 1;

    /// <summary>
    /// The same Web-default options read and write, so a list written by ToBytes parses back with
    /// the same property names.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>Files the proof is made of, which no list names.</summary>
    internal static bool IsProof(string relative) =>
        relative.Equals(ListName, StringComparison.OrdinalIgnoreCase) ||
        relative.Equals(CatalogName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A newline is appended after the JSON. The catalog digests these exact bytes, so any change
    /// here changes what must be signed.
    /// </summary>
    internal byte[] ToBytes() => Encoding.UTF8.GetBytes(JsonSerializer.Serialize(this, Json) + "\n");

    /// <summary>Reads a list and checks that each of its entries is well-formed and named once.</summary>
    internal static ReleaseFileList Parse(byte[] bytes)
    {
        ReleaseFileList? list;
        try { list = JsonSerializer.Deserialize<ReleaseFileList>(bytes, Json); }
        catch (JsonException e) { throw new UpdateRefusedException($"{ListName} is not a file list: {e.Message}"); }
        // A list of any format other than CurrentFormat is refused rather than read.
        if (list is null || list.Format != CurrentFormat || string.IsNullOrWhiteSpace(list.Version) || list.Files is null)
            throw new UpdateRefusedException($"{ListName} is not a format-{CurrentFormat} file list.");

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in list.Files)
        {
            // A null entry is refused. So is a path that fails IsContained or names a proof file,
            // a negative size, or a digest that is not exactly 64 hex digits in either case.
            if (file is null || !PayloadManifest.IsContained(file.Path) || IsProof(file.Path) ||
                file.Size < 0 || file.Sha256 is not { Length: 64 } || !file.Sha256.All(Uri.IsHexDigit))
                throw new UpdateRefusedException($"{ListName} names a file it cannot: {file?.Path}");
            // Two paths that are equal after normalization, ignoring case, count as the same name.
            if (!seen.Add(Normalized(file.Path)))
                throw new UpdateRefusedException($"{ListName} names {file.Path} twice.");
        }
        return list;
    }

    /// <summary>Lists the application's files under <paramref name="resources"/>, at the places the package puts them.</summary>
    internal static ReleaseFileList FromResources(string resources)
    {
        resources = Path.GetFullPath(resources);
        // The payload manifest supplies the version that the list records.
        var payload = PayloadManifest.Load(Path.Combine(resources, "service-payload"));
        var places = PackagePayload.Places(payload);

        var files = new Dictionary<string, ReleaseFile>(StringComparer.OrdinalIgnoreCase);
        foreach (var (full, inPackage) in RegularFiles(resources))
        {
            // Each file is looked up as "lib/app/resources/" plus its forward-slashed relative
            // path. Files with no target, or whose target is a proof name, are left out.
            if (PackagePayload.Target("lib/app/resources/" + inPackage.Replace('\\', '/'), places)
                is not (var path, var place) || IsProof(path))
                continue;

            var relative = Normalized(path);
            // This is a build error rather than an update refusal, hence InvalidDataException.
            if (files.ContainsKey(relative))
                throw new InvalidDataException($"Two files of the application land at {path}.");
            files[relative] = Describe(full, relative);
        }

        // Sorting by ordinal path makes the same inputs yield the same bytes, whatever order the
        // dictionary holds.
        return new ReleaseFileList(CurrentFormat, payload.Version, [.. files.Values.OrderBy(file => file.Path, StringComparer.Ordinal)]);
    }

    /// <summary>Verifies a staged folder against its signed list before a byte of it is relied on.</summary>
    /// <remarks>
    /// The catalog signs the list, the list names the files, and the files are compared to what is
    /// on disk. A valid signature over a folder holding extra files, missing files or altered bytes
    /// refuses: the catalog does not name those files, so only the agreement of all three is proof.
    /// </remarks>
    internal static void Verify(string folder, string version, ISignatureChecker? signatures, PublisherPin publisher)
    {
        folder = Path.GetFullPath(folder);
        var catalog = Path.Combine(folder, CatalogName);
        var listPath = Path.Combine(folder, ListName);
        foreach (var required in new[] { catalog, listPath })
        {
            if (!File.Exists(required)) throw new UpdateRefusedException($"The package has no {Path.GetFileName(required)}, so its files cannot be proven.");
            // A linked catalog or list is refused before anything reads it.
            if (File.GetAttributes(required).HasFlag(FileAttributes.ReparsePoint)) throw new UpdateRefusedException($"{Path.GetFileName(required)} is a link, not a file.");
        }

        // With no checker, the signature and publisher are not examined, but the digest and file
        // comparisons below still run.
        if (signatures is not null)
        {
            var verdict = signatures.Check(catalog);
            if (!verdict.Valid) throw new UpdateRefusedException($"{CatalogName} has no valid signature ({verdict.Detail}).");
            if (publisher.Mismatch(verdict) is { } mismatch)
                throw new UpdateRefusedException($"{CatalogName} is {mismatch}.");
        }

        var members = CatalogFile.Members(catalog);
        var listBytes = File.ReadAllBytes(listPath);
        // At least one SHA-256 member is required. Without it, a catalog with only SHA-1 members
        // would pass the loop below.
        if (members.Count == 0 || !members.Any(member => member.DigestAlgorithm == "2.16.840.1.101.3.4.2.1"))
            throw new UpdateRefusedException($"{CatalogName} does not name {ListName} by its SHA-256.");
        // Every member must match the list bytes, and a member with any other algorithm refuses
        // the whole package.
        foreach (var member in members)
        {
            var digest = member.DigestAlgorithm switch
            {
                "2.16.840.1.101.3.4.2.1" => SHA256.HashData(listBytes),
                "1.3.14.3.2.26" => SHA1.HashData(listBytes),
                _ => throw new UpdateRefusedException($"{CatalogName} names a file by an algorithm the updater does not take ({member.DigestAlgorithm})."),
            };
            // FixedTimeEquals is also false when the lengths differ.
            if (!CryptographicOperations.FixedTimeEquals(member.Digest, digest))
                throw new UpdateRefusedException($"{ListName} is not the list {CatalogName} was signed for.");
        }

        // The JSON is parsed only after its bytes are known to be the ones the catalog names.
        var list = Parse(listBytes);
        if (!string.Equals(list.Version, version, StringComparison.Ordinal))
            throw new UpdateRefusedException($"{ListName} is the list of version {list.Version}, not {version}.");

        // ToDictionary cannot meet a duplicate key here, because Parse has already refused
        // repeated names.
        var expected = list.Files.ToDictionary(file => Normalized(file.Path), StringComparer.OrdinalIgnoreCase);
        var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (full, relative) in RegularFiles(folder))
        {
            var key = Normalized(relative);
            if (IsProof(key)) continue;
            if (!expected.TryGetValue(key, out var pinned)) throw new UpdateRefusedException($"The package holds {relative}, which its signed file list does not name.");
            present.Add(key);

            var actual = Describe(full, key);
            // The digest comparison ignores case because Describe writes lowercase while a list
            // may hold uppercase hex.
            if (actual.Size != pinned.Size || !actual.Sha256.Equals(pinned.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new UpdateRefusedException($"{relative} is not the file the release was signed with.");
        }

        // This catches files the list names that the folder lacks; the loop above caught the
        // reverse.
        if (expected.Keys.FirstOrDefault(key => !present.Contains(key)) is { } missing)
            throw new UpdateRefusedException($"The package does not hold {missing}, which its signed file list names.");
    }

    static string Normalized(string relative) => PayloadManifest.Normalized(relative);

    static ReleaseFile Describe(string full, string relative)
    {
        // FileShare.Read lets others read the file while it is hashed, but not write to it.
        using var stream = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read);
        return new ReleaseFile(relative, stream.Length, Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant());
    }

    /// <summary>Every regular file under the folder, with its path given both as it lies on disk and relative to the folder.</summary>
    internal static IEnumerable<(string Full, string Relative)> RegularFiles(string folder)
    {
        // The walk is depth-first with an explicit stack, so files come out in no defined order.
        var pending = new Stack<string>([folder]);
        while (pending.Count > 0)
        {
            foreach (var entry in new DirectoryInfo(pending.Pop()).EnumerateFileSystemInfos())
            {
                // Any link, whether file or folder, stops the whole walk. Because this is an
                // iterator, the exception surfaces while the caller enumerates.
                if (entry.Attributes.HasFlag(FileAttributes.ReparsePoint))
                    throw new UpdateRefusedException($"{Path.GetRelativePath(folder, entry.FullName)} is a link; a release holds files and folders only.");
                if (entry is DirectoryInfo) pending.Push(entry.FullName);
                else yield return (entry.FullName, Path.GetRelativePath(folder, entry.FullName));
            }
        }
    }
}
