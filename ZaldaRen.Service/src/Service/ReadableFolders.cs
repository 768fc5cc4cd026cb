using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using ZaldaRen.ServiceHost;

namespace ZaldaRen.Service;

/// <summary>Restores the access rules on the data root's folders that are meant to be readable
/// (see <see cref="DataRootAccess.ReadableIn"/>). Each folder is checked against the rules the
/// plan gives it; a missing folder is made with those rules, a folder whose rules differ gets
/// them applied again, and a folder that already matches is left alone.
/// </summary>
internal static class ReadableFolders
{
    /// <summary>Checks every readable folder the plan covers and restores its rules where needed.</summary>
    /// <returns>Each folder handled, with what became of it.</returns>
    /// <param name="dataRoot">The data root.</param>
    /// <param name="serviceSid">The service account's SID.</param>
    /// <param name="clients">The accounts or groups the rules give read access to.</param>
    internal static IReadOnlyList<(string Path, Change Change)> Refresh(string dataRoot, string serviceSid, IReadOnlyList<string> clients)
    {
        // Trimming the trailing separator lets the joined paths below match the plan's step paths
        // exactly, so "C:\data\" and "C:\data" give the same set.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dataRoot));
        // The set compares paths without regard to case, as Windows does, so a plan step and a
        // readable path that differ only in case still match.
        var readable = DataRootAccess.ReadableIn(root).Select(relative => Path.Combine(root, relative))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The exports folder is never made here. When it is missing it is skipped and left out of
        // the result, and when it exists its rules are checked like any other folder's.
        var exports = Path.Combine(root, "exported-documents");
        var done = new List<(string, Change)>();
        // Only the plan steps whose folder is meant to be readable are handled. All other steps in
        // the plan are left as they are.
        foreach (var step in DataRootAccess.Plan(root, serviceSid, clients).Where(step => readable.Contains(step.Path)))
        {
            // The link check runs before anything is made or changed on the path, so no step can
            // follow a link out of the data root.
            SafeFolder.RefuseLinkOnTheWay(root, step.Path);
            var security = WindowsInstallActions.Security(step.InheritFromParent, step.Entries);
            if (!Directory.Exists(step.Path))
            {
                if (!string.Equals(step.Path, exports, StringComparison.OrdinalIgnoreCase))
                {
                    SafeFolder.MakeFolder(step.Path, security);
                    done.Add((step.Path, Change.Made));
                }
            }
            else if (!HasExactly(step.Path, step.InheritFromParent, step.Entries))
            {
                // The rules are propagated rather than only set on the folder, so the contents of
                // a folder with differing rules get them too.
                SafeFolder.Propagate(new DirectoryInfo(step.Path), security);
                done.Add((step.Path, Change.Reapplied));
            }
            else
            {
                done.Add((step.Path, Change.Unchanged));
            }
        }
        return done;
    }

    /// <summary>What happened to one folder the rules cover.</summary>
    internal enum Change
    {
        /// <summary>The folder already had exactly the rules it should.</summary>
        Unchanged,
        /// <summary>The folder was missing and was made.</summary>
        Made,
        /// <summary>The folder's rules differed and were applied again.</summary>
        Reapplied,
    }

    /// <summary>Runs <see cref="Refresh"/> at startup; if the clients cannot be read, logs that and
    /// leaves the folders as they are.</summary>
    internal static IReadOnlyList<(string Path, Change Change)> RefreshAtStart(
        string dataRoot, string serviceSid, Func<IReadOnlyList<string>?> clients, Action<string> log)
    {
        // Reading the clients can fail, which gives null. Refreshing with an empty list would
        // instead strip the read access from everyone.
        var users = clients();
        if (users is null)
        {
            log("The readable folders were left as they are: the members of ZaldaRen Users could not be read.");
            return Array.Empty<(string, Change)>();
        }
        return Refresh(dataRoot, serviceSid, users);
    }

    /// <summary>The users group followed by its distinct members; <c>null</c> if the members
    /// could not be read.</summary>
    internal static IReadOnlyList<string>? InstalledClients()
    {
        // The group itself leads the list and its members follow, with duplicates dropped
        // regardless of case. A null member list stays null, so callers can tell "unreadable"
        // apart from "empty".
        var members = WindowsInstallActions.TryGroupMembers("ZaldaRen Users");
        return members is null
            ? null
            : new[] { "ZaldaRen Users" }
                .Concat(members.Distinct(StringComparer.OrdinalIgnoreCase)).ToArray();
    }

    /// <summary>Whether the folder's inheritance setting and explicit rules are exactly those given:
    /// rules are compared by SID, rights, inheritance flags, propagation flags and access type.
    /// </summary>
    internal static bool HasExactly(string path, bool inheritFromParent, IReadOnlyList<AccessEntry> entries)
    {
        // Rights are written as a number, so that two sets of flags with the same value give the
        // same key.
        static string Key(FileSystemAccessRule rule) =>
            $"{rule.IdentityReference.Value}|{(int)rule.FileSystemRights}|{rule.InheritanceFlags}|{rule.PropagationFlags}|{rule.AccessControlType}";

        var existing = new DirectoryInfo(path).GetAccessControl(AccessControlSections.Access);
        // A protected list blocks inheritance, so a protected folder that should inherit, or an
        // unprotected one that should not, is a mismatch.
        if (existing.AreAccessRulesProtected == inheritFromParent)
            return false;   // the inheritance of rules is the wrong way round
        // Only explicit rules are read, since inherited ones come from the parent and are not part
        // of the plan. Reading them as SIDs makes them comparable with the wanted rules below.
        var shown = existing.GetAccessRules(true, false, typeof(SecurityIdentifier))
            .Cast<FileSystemAccessRule>().Select(Key).OrderBy(key => key, StringComparer.Ordinal).ToList();
        // Wanted rules are translated to SIDs so that names and SIDs compare equal. Duplicates are
        // dropped because Windows merges identical rules into one entry.
        var wanted = entries.Select(WindowsInstallActions.Rule)
            .Select(rule => new FileSystemAccessRule(rule.IdentityReference.Translate(typeof(SecurityIdentifier)),
                rule.FileSystemRights, rule.InheritanceFlags, rule.PropagationFlags, rule.AccessControlType))
            .Select(Key).Distinct(StringComparer.Ordinal).OrderBy(key => key, StringComparer.Ordinal).ToList();
        // Both lists are sorted, so the order in which rules are stored does not matter.
        return shown.SequenceEqual(wanted, StringComparer.Ordinal);
    }
}
