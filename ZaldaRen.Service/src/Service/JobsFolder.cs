using System.Security.AccessControl;
using System.Security.Principal;
using ZaldaRen.ServiceHost;

namespace ZaldaRen.Service;

/// <summary>The folder people drop their jobs into, and the service takes them from.</summary>
internal static class JobsFolder
{
    /// <summary>The administrators, the system and the service have full control; each member may
    /// add jobs and read the folder, and keeps control of what it adds.</summary>
    internal static IReadOnlyList<AccessEntry> Entries(string serviceSid, IReadOnlyList<string> members) =>
    [
        new("S-1-5-32-544", FileSystemRights.FullControl),
        new("S-1-5-18", FileSystemRights.FullControl),
        new(serviceSid, FileSystemRights.FullControl),
        .. members.Select(member => new AccessEntry(member,
            FileSystemRights.ReadAndExecute | FileSystemRights.CreateFiles | FileSystemRights.AppendData | FileSystemRights.Synchronize,
            AppliesTo.ThisFolderOnly)),
        new("S-1-3-0", FileSystemRights.FullControl, AppliesTo.SubfoldersAndFilesOnly),
    ];

    /// <summary>Makes the folder (never through a link) with exactly these entries and owner.</summary>
    internal static void EnsureJobsFolder(string path, IReadOnlyList<AccessEntry> entries, SecurityIdentifier owner)
    {
        SafeFolder.RefuseLink(path, "jobs folder");
        var security = WindowsInstallActions.Security(false, entries);
        security.SetOwner(owner);
        if (Directory.Exists(path)) new DirectoryInfo(path).SetAccessControl(security);
        else SafeFolder.MakeFolder(path, security);
    }
}
