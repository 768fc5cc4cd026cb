using ZaldaRen.ServiceHost;

namespace ZaldaRen.Updater;

/// <summary>Where each version of the product stays, and the switch between
/// them. Each version is kept whole in its own folder, and the
/// <c>current</c> junction (<see cref="Junction"/>) points at the one in
/// use.</summary>
/// <remarks>
/// The expected shape:
///
/// ```text
/// ZaldaRen/
/// ├── app-3.1.0/      one complete program per installed version
/// ├── app-3.0.0/      the version before it, kept for rollback
/// └── current -> app-3.1.0
/// ```
///
/// A version is assembled in its staging folder and promoted to its own
/// folder's name. Pruning keeps the version in use and the one it replaced.
/// </remarks>
internal sealed class VersionSwap(string installRoot)
{
    private readonly string installRoot = installRoot;

    private const string StagingSuffix = ".staging";
    /// <summary>
    /// Unfinished folders are named like "app-3.1.0.staging". Prune recognises both suffixes.
    /// </summary>
    private const string InstallingSuffix = ".installing";

    /// <summary>How many complete version folders besides the one in use
    /// survive a prune.</summary>
    internal const int PreviousVersionsKept = 2;

    /// <summary>Every suffix an unfinished version folder is left under.</summary>
    private static readonly string[] UnfinishedSuffixes = [StagingSuffix, InstallingSuffix];

    /// <summary>The one directory every version folder is installed into.</summary>
    internal string InstallRoot => installRoot;

    /// <summary>The <c>current</c> junction, whether or not it still exists.</summary>
    internal string Current => Path.Combine(installRoot, "current");

    /// <summary>Where a version's own folder is, whether or not it exists.</summary>
    internal string FolderOf(string version) => Path.Combine(installRoot, "app-" + version);

    /// <summary>Where a version is assembled before it is promoted.</summary>
    internal string StagingOf(string version) => FolderOf(version) + StagingSuffix;

    /// <summary>The version folder the active product comes from, or null
    /// before anything is installed.</summary>
    internal string? CurrentTarget() => Junction.TargetOf(Current);

    /// <summary>The version in use, read from the name of its folder, or null
    /// when there is none.</summary>
    internal Version? InstalledVersion() => VersionOf(CurrentTarget());

    /// <summary>The version an <c>app-</c> folder carries in its name, or null
    /// when the folder's name carries none.</summary>
    internal static Version? VersionOf(string? folder)
    {
        // Trimming the separator lets "app-3.1.0\" still yield its name.
        var name = folder is null ? null : Path.GetFileName(Path.TrimEndingDirectorySeparator(folder));
        if (name is null
            || !name.StartsWith("app-", StringComparison.OrdinalIgnoreCase)
            || !Version.TryParse(name["app-".Length..], out var version))
            return null;
        return version;
    }

    /// <summary>Prepare the staging folder for a version (empty, ready for
    /// files to be laid down). A version that is already the one in use is
    /// refused. A stale staging folder from an earlier attempt is discarded
    /// first: files that failed to transfer halfway must not be mistaken for
    /// a complete package.</summary>
    internal string PrepareStaging(string version)
    {
        // Promote deletes the version's folder, so promoting the version in use would delete what
        // current points at.
        if (SamePath(FolderOf(version), CurrentTarget()))
            throw new UpdateRefusedException("ZaldaRen " + version + " is already the installed version.");

        // Any earlier attempt is removed, then the folder is recreated empty.
        DiscardStaging(version);
        Directory.CreateDirectory(StagingOf(version));
        return StagingOf(version);
    }

    /// <summary>Delete a version's staging folder if one exists.</summary>
    internal void DiscardStaging(string version)
    {
        if (Directory.Exists(StagingOf(version)))
            Directory.Delete(StagingOf(version), true);
    }

    /// <summary>Move a version's staging folder to the version's own folder,
    /// replacing any folder of that version already there.</summary>
    internal string Promote(string version)
    {
        // Directory.Move fails when the destination exists, so an existing folder of this version,
        // which is not the one in use, is deleted first.
        if (Directory.Exists(FolderOf(version)))
            Directory.Delete(FolderOf(version), true);
        Directory.Move(StagingOf(version), FolderOf(version));
        return FolderOf(version);
    }

    /// <summary>Point <c>current</c> at a version's folder. Returns the folder
    /// it pointed at before, or null when there was none.</summary>
    internal string? Activate(string version)
    {
        // Read before Set, so it returns the earlier target.
        var previous = CurrentTarget();
        Junction.Set(Current, FolderOf(version));
        return previous;
    }

    /// <summary>Point <c>current</c> back at the earlier folder, or remove it
    /// when there was none.</summary>
    internal void Rollback(string? previous)
    {
        if (previous is null)
        {
            // With no earlier folder, removing the junction leaves no version in use.
            Junction.Remove(Current);
            return;
        }
        Junction.Set(Current, previous);
    }

    /// <summary>Remove unfinished folders of versions other than the one in
    /// use and the one kept, then every complete version folder beyond the
    /// kept one and the newest others, up to <see cref="PreviousVersionsKept"/>.
    /// A folder that cannot be deleted now is left for the next prune.</summary>
    internal void Prune(string keep)
    {
        var current = CurrentTarget();
        var currentVersion = VersionOf(current);
        var keptVersion = VersionOf(keep);

        foreach (var folder in Directory.EnumerateDirectories(installRoot, "app-*"))
        {
            var name = Path.GetFileName(folder);
            var suffix = UnfinishedSuffixes.FirstOrDefault(end => name.EndsWith(end, StringComparison.OrdinalIgnoreCase));
            if (suffix is null)
                continue;

            // "app-3.0.0.staging" minus its suffix gives "app-3.0.0", version 3.0.0.
            var version = VersionOf(folder[..^suffix.Length]);
            if (version is null || version == currentVersion || version == keptVersion)
                continue;

            try
            {
                Directory.Delete(folder, true);
            }
            catch (Exception fault) when (fault is IOException or UnauthorizedAccessException)
            {
            }
        }

        // Unfinished folders give no version here and are excluded. The kept folder sorts first,
        // then by newest creation time, not by version number. Example: current 3.2.0, keep 3.1.0,
        // others 3.0.0 then 2.9.0 by age. 3.1.0 and 3.0.0 survive, and 2.9.0 is deleted.
        var others = Directory.EnumerateDirectories(installRoot, "app-*")
            .Where(folder => VersionOf(folder) is not null && !SamePath(folder, current))
            .OrderByDescending(folder => SamePath(folder, keep))
            .ThenByDescending(Directory.GetCreationTimeUtc)
            .ToArray();

        // A folder that cannot be deleted stays until a later prune.
        foreach (var folder in others.Skip(PreviousVersionsKept))
        {
            try
            {
                Directory.Delete(folder, true);
            }
            catch (Exception fault) when (fault is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// Full paths are compared with the ending separator trimmed and case ignored, so "app-3.1.0\"
    /// and "APP-3.1.0" match.
    /// </summary>
    private static bool SamePath(string path, string? other) =>
        other is not null
        && string.Equals(
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(other)),
            StringComparison.OrdinalIgnoreCase);
}
