/*
 * Every member returns void and takes only strings, flags, access-entry lists or timeouts, so each
 * call is fully described by its name and arguments. Removal steps such as RemoveInstallRoot,
 * RemoveMachineRecord and RemoveLocalGroup sit beside their install counterparts in the same
 * interface.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace ZaldaRen.Service;

/// <summary>
/// What installing, and removing, the service changes on this machine, behind an interface so
/// the installer can be run against a recording of those commands.
/// </summary>
internal interface IInstallActions
{
    void EnsureLocalGroup(string name, string description);
    void AddGroupMember(string group, string sid);
    void CopyPayload(string payload, string installRoot, string version);
    void SetJunction(string path, string target);
    void WriteSettings(string folder, string dataRoot);
    void Run(string fileName, IReadOnlyList<string> arguments, bool ignoreExitCode);
    void GrantServiceStart(string service, string sid);
    void RegisterEventSource(string source);

    void EnsureDirectory(string path, string? dataRoot = null);

    void GuardFolder(string path, string what);

    void EnsureAdministratorsParent(string root, string what, bool usersMayCreate);

    /// <summary>
    /// verb defaults to "install", so callers only pass it when they need other wording.
    /// </summary>
    void GuardDataRootContents(string path, string installRoot, string verb = "install");

    void MarkDataRoot(string dataRoot);

    void GuardInstallRoot(string path);

    void EnsureJobsFolder(string path, IReadOnlyList<AccessEntry> entries);

    void WriteUpdateChannel(string dataRoot, string channel);

    void RemoveInstallRoot(string path);

    /// <summary>
    /// The planned SetDirectoryAccess steps are handed over as one list in a single call, not step
    /// by step.
    /// </summary>
    void TakeOverTree(string path, IReadOnlyList<SetDirectoryAccess> planned);

    void ClearOwnerLock(string dataRoot);
    void SetDirectoryAccess(string path, bool inheritFromParent,
        IReadOnlyList<AccessEntry> entries);

    void RemoveDataRootHardLinks(string dataRoot);

    void AddDirectoryAccess(string path, IReadOnlyList<AccessEntry> entries,
        string? dataRoot);

    /// <summary>
    /// waitSeconds is an int count of seconds, unlike StopService and WaitForEndpoint, which take a
    /// TimeSpan. setAside defaults to false.
    /// </summary>
    void AdoptDataRoot(string handInId, string dataRoot, string installRoot, string userSid,
        int waitSeconds, bool setAside = false);
    void HandOverSupportSwitch(string dataRoot);

    void WriteMachineRecord(string dataRoot, string installRoot, string version);

    void RemoveMachineRecord();

    void RemoveEventSource(string source);
    void RemoveDirectory(string path);
    void RemoveLocalGroup(string name);

    /// <summary>
    /// Only stopping carries a caller-given time limit, because StartService takes no timeout.
    /// </summary>
    void StopService(string name, TimeSpan timeout);
    void StartService(string name);

    void WaitForEndpoint(string dataRoot, TimeSpan timeout);
}
