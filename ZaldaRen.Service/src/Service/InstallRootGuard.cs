using System.Security.AccessControl;
using System.Security.Principal;
using ZaldaRen.ServiceHost;
using Microsoft.Win32;

namespace ZaldaRen.Service;

/// <summary>
/// Keeps the service where it can safely live, and asks for another folder where it cannot.
/// </summary>
internal static class InstallRootGuard
{
    /// <summary>Where ZaldaRen keeps a move of a person's data that has not finished.</summary>
    internal const string AdoptionFolder = ".adoption";

    /// <summary>How one of this service's own unfinished installations is named.</summary>
    internal const string StagingPrefix = ".staging-";

    /// <summary>Whether a name inside the install root is one this service put there.</summary>
    internal static bool IsOurs(string name) =>
        name.StartsWith("app-", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("current", StringComparison.OrdinalIgnoreCase) ||
        name.Equals(AdoptionFolder, StringComparison.OrdinalIgnoreCase) ||
        name.StartsWith(StagingPrefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Why this root must not become ZaldaRen's, or <c>null</c> when it may.
    /// </summary>
    /// <remarks>
    /// Refused are ZaldaRen 5's own program folders and anything else that already holds
    /// files this service did not put there.
    /// </remarks>
    internal static string? Refusal(string installRoot, IEnumerable<string> earlierLocations)
    {
        // Both sides are made full and stripped of a trailing separator before comparing, so
        // "C:\X\" and "C:\X" count as the same folder.
        var root = Full(installRoot);
        // Anything that is not a usable path cannot name ZaldaRen 5's folder, so it is
        // skipped and the entries below decide.
        var earlier = earlierLocations.Where(location => !string.IsNullOrWhiteSpace(location));
        foreach (var location in earlier)
        {
            string full;
            try
            {
                // A recorded location that cannot become a full path is skipped rather than
                // failing the whole check.
                full = Full(location);
            }
            catch (Exception exception)
                when (exception is ArgumentException or NotSupportedException or System.IO.PathTooLongException)
            {
                continue;
            }

            // A match is either the same folder or one beneath it; the separator is appended so
            // that "C:\CP5" does not also match "C:\CP50".
            if (!root.Equals(full, StringComparison.OrdinalIgnoreCase) &&
                !root.StartsWith(full + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                continue;

            return installRoot + " is ZaldaRen 5's program folder (" + full + "), or inside it. " +
                   "ZaldaRen 6 never installs there; " +
                   "choose another folder with --install-root, for example " + ServiceNames.DefaultInstallRoot +
                   ". Nothing was changed.";
        }

        // A root that does not exist yet is empty, so it may be used.
        if (!Directory.Exists(root))
            return null;

        // Only the top level is listed, and four names are enough to tell three from "three and
        // more"; a root holding only this service's own names passes.
        var foreign = new DirectoryInfo(root).EnumerateFileSystemInfos()
            .Select(entry => entry.Name)
            .Where(name => !IsOurs(name))
            .Take(4)
            .ToArray();
        if (foreign.Length == 0)
            return null;

        // At most three names are shown; the fourth entry only decides whether "and more" is
        // added.
        return installRoot + " already holds " + string.Join(", ", foreign.Take(3)) +
               (foreign.Length > 3 ? " and more" : "") + ", which ZaldaRen's service did not put there. " +
               "It installs only into an empty folder or one of its own; choose another folder with --install-root. Nothing was changed.";
    }

    /// <summary>
    /// What an install or a repair checks about the folder it is about to write, before anything
    /// is written there.
    /// </summary>
    internal static void GuardForAdoption(IInstallActions actions, string installRoot,
        IEnumerable<string> earlierLocations)
    {
        // The folder checks and the refusal come before the parent's permissions are required, so
        // a refused root is never touched.
        GuardForReading(actions, installRoot, earlierLocations);
        // Standard users must not be granted rights on the parent, because whoever can rename or
        // replace a parent folder can swap the install root beneath it.
        actions.EnsureAdministratorsParent(installRoot, "install root", usersMayCreate: false);
    }

    /// <summary>
    /// Checks the install root itself and refuses it when it must not become ZaldaRen's.
    /// </summary>
    internal static void GuardForReading(IInstallActions actions, string installRoot,
        IEnumerable<string> earlierLocations)
    {
        actions.GuardFolder(installRoot, "install root");
        if (Refusal(installRoot, earlierLocations) is { } refusal)
            throw new InstallRefusedException(refusal);
    }


    /// <summary>Where an installation of ZaldaRen 5 was put, for this service to be kept away from.</summary>
    /// <remarks>
    /// The default folders, and whatever ZaldaRen 5's own registry key and its
    /// installed-programs entry name.
    /// </remarks>
    internal static IReadOnlyList<string> EarlierZaldaRenLocations()
    {
        // The default folders are always included, even when neither registry view can be read.
        var found = new List<string>(ServiceNames.EarlierZaldaRenDefaultInstallRoots);
        // Both views are read because a 32-bit installer records under the 32-bit view and a
        // 64-bit one under the 64-bit view.
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);

                // The vendor's own key...
                using var vendor = machine.OpenSubKey(@"SOFTWARE\Dravobex\ZaldaRen");
                foreach (var valueName in new[] { "InstallPath", "InstallDir", "InstallLocation" })
                {
                    if (vendor?.GetValue(valueName) is string recorded)
                        found.Add(recorded);
                }

                // ...and the installed-programs entry it was known by to Windows itself.
                using var uninstall = machine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
                foreach (var keyName in uninstall?.GetSubKeyNames() ?? [])
                {
                    using var entry = uninstall!.OpenSubKey(keyName);
                    // An entry without a string DisplayName, or whose name lacks ZaldaRen, is
                    // skipped.
                    if (entry?.GetValue("DisplayName") is not string displayName ||
                        !displayName.Contains("ZaldaRen", StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Another vendor's product may have ZaldaRen in its name.
                    if (entry.GetValue("Publisher") is not string publisher ||
                        !publisher.Contains("Dravobex", StringComparison.OrdinalIgnoreCase))
                        continue;

                    if (entry.GetValue("InstallLocation") is string location &&
                        !string.IsNullOrWhiteSpace(location))
                        found.Add(location);
                }
            }
            catch (Exception exception)
                when (exception is System.Security.SecurityException
                    or UnauthorizedAccessException or IOException)
            {
                // A view this account may not read says nothing about the other one.
            }
        }

        // Relative or empty recordings are dropped, and a folder found in both views or in several
        // values is kept once, ignoring case.
        return found
            .Where(path => Path.IsPathFullyQualified(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Removes everything this service put into the install root, and nothing else.
    /// </summary>
    internal static IReadOnlyList<string> Remove(string installRoot)
    {
        var problems = new List<string>();
        // The root is refused when it is a link, so removal never follows it into somewhere else.
        SafeFolder.RefuseLink(installRoot, "install root");
        if (!Directory.Exists(installRoot))
            return problems;

        // The current link goes first, so nothing points into a folder that is being removed.
        Junction.Remove(Path.Combine(installRoot, "current"));

        foreach (var entry in new DirectoryInfo(installRoot).EnumerateFileSystemInfos())
        {
            if (!IsOurs(entry.Name))
                continue;

            // A link or anything that is not a plain folder is removed without opening it;
            // a plain folder is emptied first.
            string? outcome;
            // Deleting a link removes only the link, so files it points to are never reached.
            if (entry.Attributes.HasFlag(FileAttributes.ReparsePoint) || entry is not DirectoryInfo)
            {
                try
                {
                    entry.Delete();
                    outcome = null;
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    outcome = exception.Message;
                }
            }
            else
            {
                // SafeFolder.Delete returns null on success and a message otherwise, matching the
                // branch above.
                outcome = SafeFolder.Delete(entry.FullName);
            }

            if (outcome is not null)
                problems.Add($"{entry.FullName} could not be removed completely ({outcome}). Delete it after restarting this computer.");
        }

        // An empty root is removed too.
        var remaining = new DirectoryInfo(installRoot).EnumerateFileSystemInfos().Select(entry => entry.Name).ToArray();
        // The root is removed only when nothing at all remains, and never recursively.
        if (remaining.Length == 0)
        {
            try
            {
                Directory.Delete(installRoot, recursive: false);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                problems.Add(installRoot + " is empty but could not be removed (" + exception.Message + ").");
            }
        }
        else if (remaining.Any(name => !IsOurs(name)))
        {
            // Foreign entries are reported once here; they were never touched by the loop above.
            problems.Add(installRoot + " was left in place: it holds " +
                         string.Join(", ", remaining.Where(name => !IsOurs(name)).Take(3)) +
                         ", which ZaldaRen's service did not put there.");
        }
        else if (problems.Count == 0)
        {
            // Only its own folders stayed, without any being reported above.
            problems.Add(installRoot + " was kept: something in it was still in use (" +
                         string.Join(", ", remaining.Take(3)) + "). Delete it after restarting this computer.");
        }

        return problems;
    }


    /// <summary>Full path without a trailing separator, so comparing one to another is stable.</summary>
    private static string Full(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
}

/// <summary>
/// The small folder ZaldaRen keeps in the install root while a person's ZaldaRen data is being
/// moved from where ZaldaRen 5 kept it to where this service keeps it.
/// </summary>
internal static class AdoptionFolder
{
    internal static string PathIn(string installRoot) => Path.Combine(installRoot, InstallRootGuard.AdoptionFolder);

    /// <summary>
    /// The folder, readable and writable only by Administrators, the system and the current account.
    /// </summary>
    internal static void Prepare(string installRoot)
    {
        var folder = new DirectoryInfo(PathIn(installRoot));
        using var identity = WindowsIdentity.GetCurrent();
        var security = new DirectorySecurity();
        // Inherited rules are dropped so that only the three accounts below can reach the folder.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        foreach (var account in new[]
                 {
                     new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                     new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                     identity.User!
                 })
        {
            security.AddAccessRule(new FileSystemAccessRule(account, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
        }

        // An existing folder is checked for being a link before its rules are rewritten, so the
        // rules are never applied through one.
        if (folder.Exists)
        {
            SafeFolder.RefuseLink(folder.FullName, "adoption folder");
            SafeFolder.Propagate(folder, security);
            return;
        }

        // The install root may not exist yet on a first move.
        Directory.CreateDirectory(installRoot);
        SafeFolder.MakeFolder(folder.FullName, security);
    }

    internal static string? Read(string installRoot, string name)
    {
        var path = Path.Combine(PathIn(installRoot), name);
        return File.Exists(path) ? File.ReadAllText(path) : null;
    }

    /// <summary>
    /// Writes through a neighbour and then moves it over the old record, so that there is never a
    /// moment when the record is gone.
    /// </summary>
    internal static void Write(string installRoot, string name, string contents, bool replace = true)
    {
        var path = Path.Combine(PathIn(installRoot), name);
        var neighbour = path + ".new";
        // The neighbour is a fixed name beside the record, so a leftover one from an earlier
        // failure is overwritten.
        File.WriteAllText(neighbour, contents);
        try
        {
            // With replace false, an existing record makes the move fail and it is left unchanged.
            File.Move(neighbour, path, replace);
        }
        catch
        {
            try
            {
                File.Delete(neighbour);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // A neighbour that cannot be removed is not the failure to report.
            }

            // The original failure is rethrown whether or not the neighbour could be removed.
            throw;
        }
    }

    internal static void Delete(string installRoot, string name) => File.Delete(Path.Combine(PathIn(installRoot), name));
}

/// <summary>
/// The support handover record, kept in the adoption folder.
/// </summary>
internal static class SupportHandoverRecord
{
    internal const string FileName = "support-handover.json";

    internal static string PathIn(string installRoot) => Path.Combine(AdoptionFolder.PathIn(installRoot), FileName);

    /// <summary>
    /// Writes the record once; an existing record is left untouched.
    /// </summary>
    internal static void Keep(string installRoot, string originallyRead, string readsNow)
    {
        // Once written, the record keeps the first source and time even if Keep is called again on
        // a later attempt.
        if (AdoptionFolder.Read(installRoot, FileName) is not null)
        {
            return;
        }

        AdoptionFolder.Prepare(installRoot);
        // The source is made absolute so the record still names it after the working folder
        // changes.
        AdoptionFolder.Write(installRoot, FileName, System.Text.Json.JsonSerializer.Serialize(new
        {
            version = 1,
            adoptedFrom = Path.GetFullPath(originallyRead),
            currentlyAt = readsNow,
            recordedAt = DateTimeOffset.UtcNow.ToString("o")
        }), replace: false);

    }
}
