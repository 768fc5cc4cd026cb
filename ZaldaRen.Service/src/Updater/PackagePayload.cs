using System.IO.Compression;
using ZaldaRen.ServiceHost;

namespace ZaldaRen.Updater;

/// <summary>
/// The service side of a release package, and how the Updater reads it.
/// </summary>
/// <remarks>
/// The package is the installer's payload, zipped whole
/// (<c>lib/app/resources/…</c>) with the service files at
/// <c>service-payload/</c> exactly as a standalone payload zip holds
/// them. The Updater moves only those files. Which service files a given build holds
/// is the manifest's to say (<see cref="PayloadManifest"/>) — nothing
/// here names one of them.
/// </remarks>
internal static class PackagePayload
{
    internal const string Resources = "lib/app/resources/";
    internal const string Payload = Resources + "service-payload/";

    /// <summary>Where a payload entry starts, and where it goes.</summary>
    /// <param name="From">Package entry this place begins with.</param>
    /// <param name="To">App-relative place, root-relative path.</param>
    /// <param name="Folder">False for an entry naming the file itself.</param>
    /// <param name="Include">The rule behind it, when it is one.</param>
    internal sealed record Place(
        string From,
        string To,
        bool Folder,
        PayloadInclude? Include);

    /// <summary>
    /// The places a package's entries may be written: the service's own
    /// files, plus what its manifest's additions map to.
    /// </summary>
    internal static IReadOnlyList<Place> Places(PayloadManifest manifest)
    {
        // The payload's own place comes first and Target returns the first match, so an entry
        // under service-payload/ is always mapped by it, never by a manifest addition.
        var places = new List<Place>
        {
            // its own files first, so they win on a clash: a manifest
            // addition meant elsewhere could only mean this path
            new Place(Payload, "", true, null),
        };
        foreach (var include in manifest.Include)
        {
            // Each addition gets two places: one for a folder (From plus "/") and one for a single
            // file named exactly From; whichever matches the entry decides how its ending is
            // mapped.
            var resources = Resources + PayloadManifest.Normalized(include.From);
            places.Add(new Place(
                resources + "/",
                PayloadManifest.Normalized(include.To) + "/",
                true,
                include));
            places.Add(new Place(resources, PayloadManifest.Normalized(include.To), false, include));
        }
        return places;
    }

    /// <summary>
    /// The app-relative path an entry named
    /// <c>lib/app/resources/…</c> is to be written at, its manifest
    /// ending, or nothing where that ending does not reach.
    /// </summary>
    /// <exception cref="UpdateRefusedException">On a file outside the application.</exception>
    internal static (string Relative, Place Place)? Target(string name, IReadOnlyList<Place> places)
    {
        foreach (var place in places)
        {
            if (place.Folder
                ? name.StartsWith(place.From, StringComparison.OrdinalIgnoreCase)
                : name.Equals(place.From, StringComparison.OrdinalIgnoreCase))
            {
                // For a folder place the entry's remainder is appended to To, e.g. From
                // "lib/app/resources/x/" and entry "lib/app/resources/x/a/b.dll" with To "y/" give
                // "y/a/b.dll".
                var at = place.Folder ? place.To + name[place.From.Length..] : place.To;
                // Containment is checked on the manifest-relative path here, and again on the full
                // disk path in Expand; both must pass before anything is written.
                if (!PayloadManifest.IsContained(at))
                {
                    throw new UpdateRefusedException("The package holds a file outside the application: " + name);
                }

                // Paths are turned to backslashes only after matching, since entry names and
                // places are compared with forward slashes.
                return (at.Replace('/', '\\'), place);
            }
        }

        // An entry outside every place is not an error; Expand skips it, so the installer's other
        // files in the package are left alone.
        return null;
    }

    /// <summary>Reads the manifest a package holds.</summary>
    /// <exception cref="UpdateRefusedException">It is not one to trust.</exception>
    internal static PayloadManifest ReadManifest(Stream content, string source)
    {
        using var reader = new StreamReader(content);
        try
        {
            return PayloadManifest.Parse(reader.ReadToEnd(), source);
        }
        catch (InvalidDataException error)
        {
            // Any malformed manifest becomes a refusal, so a caller sees one exception type for
            // every reason not to update.
            throw new UpdateRefusedException(error.Message);
        }
    }

    /// <summary>
    /// Lays a package's service files over <paramref name="destination"/>:
    /// the manifest decides which files those are, and the package must
    /// hold each one it names. Returns the manifest it shipped with.
    /// </summary>
    internal static PayloadManifest Expand(Stream package, string destination)
    {
        package.Position = 0;
        // The trailing separator keeps a sibling folder sharing the destination's name as a prefix
        // from passing the StartsWith check below.
        var root = Path.GetFullPath(destination) + Path.DirectorySeparatorChar;
        try
        {
            using var archive = new ZipArchive(package, ZipArchiveMode.Read, leaveOpen: true);
            // Backslashes in entry names are normalised so places built with "/" match either
            // style; folder entries ending in "/" carry no file and are dropped.
            var files = archive.Entries
                .Select(entry => (Name: entry.FullName.Replace('\\', '/'), Entry: entry))
                .Where(file => !file.Name.EndsWith('/'))
                .ToArray();
            var manifestEntry = files
                               .FirstOrDefault(file => file.Name.Equals(
                                   Payload + "payload.json",
                                   StringComparison.OrdinalIgnoreCase)).Entry
                                ?? throw new UpdateRefusedException(
                                    "The package holds no service files (nothing at " + Payload
                                    + "payload.json).");
            // The manifest must be read before any extraction, since it decides which places
            // exist.
            var manifest = ReadManifest(manifestEntry.Open(), manifestEntry.FullName);
            var places = Places(manifest);
            // a package may hold a file more than once: what is written
            // last would win, so the question of which build is being
            // installed would have no single answer
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var found = new HashSet<PayloadInclude>();
            foreach (var (name, entry) in files)
            {
                var target = Target(name, places);
                if (target is null)
                {
                    continue;
                }

                var (relative, place) = target.Value;
                // GetFullPath resolves ".." segments, so this catches escapes that the relative
                // check might miss after combination.
                var at = Path.GetFullPath(Path.Combine(root, relative));
                if (!at.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                {
                    throw new UpdateRefusedException("The package holds a file outside the application: " + entry.FullName);
                }

                // Duplicates are compared on the resolved full path, case-insensitively, so two
                // differently spelled entries landing on one file also count.
                if (!seen.Add(at))
                {
                    throw new UpdateRefusedException(
                        "The package holds " + relative + " twice.");
                }

                Directory.CreateDirectory(Path.GetDirectoryName(at)!);
                // overwrite: false makes an existing file at the target a failure rather than a
                // silent replacement.
                entry.ExtractToFile(at, overwrite: false);
                if (place.Include is { } include)
                {
                    // Only manifest additions are tracked; the payload's own place carries no
                    // include and is never required.
                    found.Add(include);
                }
            }

            // a package that does not hold what it says it holds is not
            // one to change the application with
            var missing = manifest.Include.FirstOrDefault(
                include => !include.Optional && !found.Contains(include));
            // Optional additions may be absent; every other addition must have matched at least
            // one extracted entry.
            if (missing is not null)
            {
                throw new UpdateRefusedException(
                    "The package is incomplete: its manifest names " + missing.From
                    + ", and the package does not hold it.");
            }

            return manifest;
        }
        catch (InvalidDataException error)
        {
            // A corrupt or unreadable zip surfaces as InvalidDataException and is turned into a
            // refusal like every other check.
            throw new UpdateRefusedException("The package could not be opened: " + error.Message);
        }
    }
}
