namespace ZaldaRen.Service;

/// <summary>Copying a payload in, and copying it out, as one program does both.</summary>
///
/// <remarks>
/// <c>PayloadCopy</c> makes a copy of one folder's contents available in another folder,
/// together with the extra trees its payload manifest names.
/// </remarks>
internal static class PayloadCopy
{
    /// <summary>
    /// Copies a payload as its manifest describes it, and reports how many files moved.
    /// </summary>
    ///
    /// <remarks>
    /// <para>
    /// A payload is not only a folder: its manifest may name other trees to carry beside it
    /// (<c>PayloadInclude</c>). A folder copied without those trees is not a complete
    /// payload, and a missing one that was <b>not</b> marked optional fails the copy: a release
    /// that names a file and does not carry it is broken.
    /// </para>
    /// </remarks>
    internal static int Copy(string payload, string destination)
    {
        var manifest = ZaldaRen.ServiceHost.PayloadManifest.Load(payload);
        // The includes resolve against the payload's parent folder, so a trailing separator is
        // trimmed first; otherwise the parent would be the payload folder itself.
        var appRoot = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(payload)))
            ?? throw new InvalidDataException($"The payload {payload} has no parent folder.");
        var copied = CopyTree(payload, destination);
        foreach (var include in manifest.Include)
        {
            // Load has already refused a From or To that is rooted or climbs out, so both land
            // under their base folder.
            var source = Path.Combine(appRoot, include.From);
            var target = Path.Combine(destination, include.To);
            if (Directory.Exists(source))
            {
                copied += CopyTree(source, target);
                continue;
            }
            if (File.Exists(source))
            {
                // A single file's parent folder may not exist yet in the destination; the file
                // copy does not create it.
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(source, target, overwrite: true);
                copied += 1;
                continue;
            }
            // A missing optional include adds nothing to the count and raises nothing.
            if (!include.Optional)
            {
                throw new InvalidDataException($"The release is incomplete: {source} is named by its payload manifest and is not there.");
            }
        }
        return copied;
    }

    /// <summary>
    /// Copies a tree, file by file, and reports each file copied as it lands.
    /// </summary>
    ///
    /// <remarks>
    /// A reparse point, folder or file, is skipped rather than followed, so neither a copy into
    /// a temporary folder nor a copy of the install can loop or walk out of the tree it was
    /// asked to copy.
    /// </remarks>
    internal static int CopyTree(string from, string to, Action<string>? copied = null)
    {
        var files = 0;
        // Created before the walk, so an empty source still yields an empty destination folder and
        // a count of zero.
        Directory.CreateDirectory(to);
        foreach (var entry in new DirectoryInfo(from).EnumerateFileSystemInfos())
        {
            // The flag is checked before the DirectoryInfo test, so a linked folder is skipped
            // rather than recursed into.
            if (entry.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                continue;
            }
            var onward = Path.Combine(to, entry.Name);
            if (entry is DirectoryInfo)
            {
                files += CopyTree(entry.FullName, onward, copied);
                continue;
            }
            File.Copy(entry.FullName, onward, overwrite: true);
            files += 1;
            // The callback fires only after the file has landed, once per file, with the
            // destination path.
            copied?.Invoke(onward);
        }
        return files;
    }

    /// <summary>
    /// Copies a payload into a version folder <b>and</b> verifies it, and reports the folder placed.
    /// </summary>
    ///
    /// <remarks>
    /// The payload is copied into a staging folder beside the version folder and verified there;
    /// a payload that fails verification is removed and nothing is installed.
    /// </remarks>
    internal static string Install(string payload, string installRoot, string version,
        ZaldaRen.Updater.PackageVerification verification)
    {
        var manifest = ZaldaRen.ServiceHost.PayloadManifest.Load(payload);
        // Ordinal, so "1.2.0" and "1.2.00" or a case difference count as different versions.
        if (!string.Equals(manifest.Version, version, StringComparison.Ordinal))
        {
            throw new InvalidDataException($"The payload is version {manifest.Version}, not the {version} that was asked for.");
        }
        var target = InstallPlan.VersionFolder(installRoot, version);
        // The staging folder sits beside the target under the same root, so the final move stays
        // on one volume.
        var staging = target + ".installing";
        Directory.CreateDirectory(installRoot);
        // Leftovers of an earlier failed run are cleared so this copy does not merge with stale
        // files.
        if (Directory.Exists(staging))
        {
            Directory.Delete(staging, recursive: true);
        }
        try
        {
            Copy(payload, staging);
            verification.Verify(staging, version);
        }
        catch (ZaldaRen.Updater.UpdateRefusedException refused)
        {
            // A refused verification becomes InvalidDataException; any other failure is rethrown
            // unchanged after cleanup.
            TryDelete(staging);
            throw new InvalidDataException($"The service's files in {payload} are not the signed release {version}: {refused.Message} Nothing was installed.");
        }
        catch
        {
            TryDelete(staging);
            throw;
        }
        // The old version folder is only removed once the new copy has passed verification,
        // because a move onto an existing folder fails.
        if (Directory.Exists(target))
        {
            Directory.Delete(target, recursive: true);
        }
        Directory.Move(staging, target);
        return target;
    }

    private static void TryDelete(string folder)
    {
        try
        {
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, recursive: true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A temporary folder the account could not remove is left behind; it is never the
            // folder the service starts from.
        }
    }
}
