using System.Security.AccessControl;
using System.Security.Principal;
using ZaldaRen.ServiceHost;

namespace ZaldaRen.Service;

/// <summary>
/// Whether the service (<c>NT SERVICE\ZaldaRen</c>) can read, move and remove the files in a
/// folder people put documents into, and giving it that access.
/// </summary>
internal static class ServiceFolderReach
{
    internal const string Account = "NT SERVICE\\ZaldaRen";

    /// <summary>What the service needs on a folder and everything put into it.</summary>
    internal const FileSystemRights Needed = FileSystemRights.ReadAndExecute | FileSystemRights.Delete
        | FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.Synchronize;

    /// <summary>A folder: whether the service can use it, whether it was just granted, and why not (or why only so).</summary>
    internal sealed record Reach(string Path, bool Reachable, bool Granted, string? Why);

    /// <summary>Who grants: a person on her own folders, or an administrator on any one folder.</summary>
    internal enum GrantMode { Person, Administrator }

    internal static GrantMode ModeFor(bool systemAccount, bool elevated) =>
        systemAccount || elevated ? GrantMode.Administrator : GrantMode.Person;

    /// <summary>A folder and what there is to say of it, as one sentence's words.</summary>
    internal static string Of(string path, string? why) => why is null ? path : path + ": " + why;

    /// <summary>Says, for each folder, whether the service can use it.</summary>
    internal static IReadOnlyList<Reach> Check(IEnumerable<string> paths) =>
        [.. paths.Select(path => Refusal(path) is { } why ? new Reach(path, false, false, why) : new Reach(path, true, false, null))];

    /// <summary>Grants the service the folders, as the person who may change them.</summary>
    internal static IReadOnlyList<Reach> Grant(IEnumerable<string> paths) => [.. paths.Select(path => GrantOne(path, null, null))];

    /// <summary>
    /// Grants the service the folders as an administrator: only the folders' own permissions
    /// change. A folder in the administrator's own profile is refused (she grants it unelevated).
    /// </summary>
    internal static IReadOnlyList<Reach> GrantAsAdministrator(IEnumerable<string> paths,
        Func<string, DirectorySecurity>? read = null, Action<string, DirectorySecurity>? write = null, string? profile = null) =>
        [.. paths.Select(path => profile is not null && Path.IsPathFullyQualified(path) && SafeFolder.IsIn(path, profile)
            ? new Reach(path, false, false, "it is in your own profile; run folders grant without elevation to give it")
            : GrantOne(path, read, write))];

    private static Reach GrantOne(string path, Func<string, DirectorySecurity>? read, Action<string, DirectorySecurity>? write)
    {
        var why = Refusal(path, read);
        if (why is null)
            return new Reach(path, true, false, "the service could use it already");
        if (!Directory.Exists(path) || !OperatingSystem.IsWindows())
            return new Reach(path, false, false, why);
        try
        {
            var security = (read ?? (folder => new DirectoryInfo(folder).GetAccessControl()))(path);
            security.AddAccessRule(new FileSystemAccessRule(ServiceNames.ServiceSid("ZaldaRen"), Needed,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
            (write ?? ((folder, changed) => new DirectoryInfo(folder).SetAccessControl(changed)))(path, security);
            return new Reach(path, true, true, null);
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or IOException or InvalidOperationException)
        {
            return new Reach(path, false, false, "its permissions could not be changed (" + exception.Message + ")");
        }
    }

    /// <summary>Why the service cannot use the folder, or null when it can.</summary>
    private static string? Refusal(string path, Func<string, DirectorySecurity>? read = null)
    {
        if (!Path.IsPathFullyQualified(path))
            return "it is not a full path";
        if (File.Exists(path))
            return "it is a file, not a folder";
        if (!Directory.Exists(path))
            return "it is not there";
        if (NetworkLinkAbove(path) is { } link)
            return $"{link.Link} is a link to {link.Target}, a network folder the service cannot reach";
        if (!OperatingSystem.IsWindows())
            return $"who may use it is Windows's to say, and this computer does not run Windows, so nothing says {Account} may";
        var security = (read ?? (folder => new DirectoryInfo(folder).GetAccessControl()))(path);
        var service = ServiceNames.ServiceSid("ZaldaRen");
        // The service's own entries, and those of the groups every service is in.
        var its = new[] { service.Value, "S-1-1-0", "S-1-5-11", "S-1-5-32-545", "S-1-5-6", "S-1-5-80-0" };
        FileSystemRights allowed = 0, denied = 0;
        foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            if (!its.Contains(rule.IdentityReference.Value) || rule.PropagationFlags.HasFlag(PropagationFlags.InheritOnly)) continue;
            if (rule.AccessControlType == AccessControlType.Allow) allowed |= rule.FileSystemRights;
            else denied |= rule.FileSystemRights;
        }
        return ((allowed & ~denied) & Needed) == Needed ? null : $"{Account} may not read, move and remove the files there";
    }

    /// <summary>The first link on the way to the path that leads to a network folder, if any.</summary>
    internal static (string Link, string Target)? NetworkLinkAbove(string full, Func<string, DriveType>? driveType = null)
    {
        var at = Path.GetPathRoot(full);
        if (string.IsNullOrEmpty(at)) return null;
        foreach (var part in full[at.Length..].Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
        {
            at = Path.Combine(at, part);
            var entry = new DirectoryInfo(at);
            if (!entry.Exists) return null;
            if (entry.LinkTarget is not { } target) continue;
            target = Path.GetFullPath(target, Path.GetDirectoryName(at)!);
            if (target.StartsWith(@"\\", StringComparison.Ordinal) || InstallPlan.NetworkDrive(target, driveType) is not null)
                return (at, target);
        }
        return null;
    }
}
