using System.Security.AccessControl;
using System.Text.RegularExpressions;

using ZaldaRen.ServiceHost;

namespace ZaldaRen.Service;

/// <summary>
/// The steps that install, grant, and remove ZaldaRen, and the checks on what they are given.
/// </summary>
internal static class InstallPlan
{
    /// <summary>When the service starts after it is installed: after the computer's own services.</summary>
    internal const string DefaultStartType = "delayed-auto";

    /// <summary>The update channel a first install reads from and writes to.</summary>
    internal const string DefaultChannel = "stable";

    /// <summary>The start types the service may be registered with.</summary>
    internal static readonly string[] StartTypes = [DefaultStartType, "auto"];

    /// <summary>The update channels the installer offers.</summary>
    internal static readonly string[] Channels = ["stable", "preview"];

    /// <summary>What ZaldaRen 5 left behind at its data root.</summary>
    internal static readonly string[] EarlierZaldaRenNames = ["DataPrimary", "ConnectionInfo.xml", "ErrorLog.txt"];

    /// <summary>The folder the payload is copied to for one version.</summary>
    internal static string VersionFolder(string installRoot, string version) =>
        Path.Combine(installRoot, "app-" + version);

    /// <summary>The folder the service runs from.</summary>
    internal static string Current(string installRoot) => Path.Combine(installRoot, "current");

    /// <summary>What is written to <c>update-channel</c> from what the program names it.</summary>
    internal static string ChannelFileValue(string channel) => channel == "preview" ? "beta" : DefaultChannel;

    /// <summary>The steps that install.</summary>
    /// <param name="request">What is being installed.</param>
    /// <returns>The steps, in the order they run.</returns>
    /// <exception cref="ArgumentException">The version is not of the form x.y.z, a path is not a local folder, the start type or channel is not known, or the data root and the jobs folder overlap.</exception>
    internal static IReadOnlyList<InstallStep> Install(InstallRequest request)
    {
        // The data and install roots are read as local paths before anything else, so a bad path
        // fails first. The trailing separator is trimmed, so every later comparison and
        // Path.Combine sees one form.
        var dataRoot = LocalPath(request.DataRoot, "data root");
        var installRoot = LocalPath(request.InstallRoot, "install root");

        // Each part is one to five digits with nothing around it. For example, "6.0.12" passes,
        // while "6.0" and "v6.0.12" fail.
        if (!Regex.IsMatch(request.Version, "^\\d{1,5}\\.\\d{1,5}\\.\\d{1,5}$"))
            throw new ArgumentException($"\"{request.Version}\" is not a version (expected x.y.z).");
        // The comparison is ordinal, so "Auto" is refused.
        if (!StartTypes.Contains(request.StartType, StringComparer.Ordinal))
            throw new ArgumentException($"\"{request.StartType}\" is not a start type (expected {string.Join(" or ", StartTypes)}).");
        // A null channel passes this check and reaches WriteUpdateChannel as null.
        if (request.Channel is not null && !Channels.Contains(request.Channel, StringComparer.Ordinal))
            throw new ArgumentException($"\"{request.Channel}\" is not an update channel (expected {string.Join(" or ", Channels)}).");

        // Without a jobs folder in the request, ServiceNames.JobsRoot is used.
        var jobsRoot = LocalPath(request.JobsRoot ?? ServiceNames.JobsRoot, "jobs folder");
        // Nesting is refused in both directions: a data root inside the jobs folder, and a jobs
        // folder inside the data root.
        if (SafeFolder.IsIn(dataRoot, jobsRoot) || SafeFolder.IsIn(jobsRoot, dataRoot))
            throw new ArgumentException(
                $"The data root {dataRoot} must be outside the jobs folder {jobsRoot}, and must not hold it. " +
                "Choose another folder with --data-root.");

        // The per-service SID of ZaldaRen is the account named in every access entry and in
        // the start grant.
        var account = ServiceNames.ServiceSid("ZaldaRen").Value;
        var versionFolder = VersionFolder(installRoot, request.Version);
        var current = Current(installRoot);

        // These rights list, read and run but exclude write and delete, so neither users nor the
        // service can change the payload.
        const FileSystemRights runRead =
            FileSystemRights.ListDirectory | FileSystemRights.ReadExtendedAttributes | FileSystemRights.ExecuteFile |
            FileSystemRights.ReadAttributes | FileSystemRights.ReadPermissions | FileSystemRights.Synchronize;

        // The guards run before either service is stopped, so a refused install leaves a running
        // service alone. The updater is stopped before the service.
        var steps = new List<InstallStep>
        {
            new GuardFolder(dataRoot, "data root"),
            new GuardDataRootContents(dataRoot, installRoot),
            new GuardFolder(installRoot, "install root"),
            new GuardInstallRoot(installRoot),
            new StopService("ZaldaRenUpdater", TimeSpan.FromSeconds(30)),
            new StopService("ZaldaRen", TimeSpan.FromSeconds(90)),

            new EnsureAdministratorsParent(installRoot, "install root", UsersMayCreate: false),
            new EnsureDirectory(installRoot, DataRoot: null),
            new SetDirectoryAccess(installRoot, InheritFromParent: false,
                [
                    new AccessEntry("S-1-5-32-544", FileSystemRights.FullControl, AppliesTo.ThisFolderSubfoldersAndFiles),
                    new AccessEntry("S-1-5-18", FileSystemRights.FullControl, AppliesTo.ThisFolderSubfoldersAndFiles),
                    new AccessEntry("S-1-5-32-545", runRead, AppliesTo.ThisFolderSubfoldersAndFiles),
                    new AccessEntry(account, runRead, AppliesTo.ThisFolderSubfoldersAndFiles),
                ]),
            new CopyPayload(LocalPath(request.Payload, "payload"), installRoot, request.Version),
            new SetJunction(current, versionFolder),
            new WriteServiceSettings(versionFolder, dataRoot),
            // The group is created before any account is added to it.
            new EnsureLocalGroup("ZaldaRen Users",
                "People who may use ZaldaRen on this computer."),
        };

        // An empty installing account adds no membership.
        if (!string.IsNullOrWhiteSpace(request.InstallingUserSid))
            steps.Add(new AddGroupMember("ZaldaRen Users", request.InstallingUserSid));

        // The parent check comes before AdoptDataRoot and EnsureDirectory, so the data root is
        // created or adopted under a checked parent.
        steps.Add(new EnsureAdministratorsParent(dataRoot, "data root", UsersMayCreate: true));
        steps.Add(new AdoptDataRoot(request.HandInId, dataRoot, installRoot, request.InstallingUserSid,
            request.HandInWaitSeconds, request.SetAsideDataRoot));
        steps.Add(new EnsureDirectory(dataRoot, DataRoot: null));

        // The group comes first, then the installing account and the other members. Blank SIDs are
        // dropped, and duplicates that differ only in case are kept once. For example, one SID
        // given in upper and in lower case yields a single entry.
        var members = new[] { "ZaldaRen Users" }
            .Concat(new[] { request.InstallingUserSid }
                .Concat(request.MemberSids)
                .Where(sid => !string.IsNullOrWhiteSpace(sid))
                .Select(sid => sid!))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // The code treats access[0] as the root folder's entry and the rest as subfolders.
        // Folders(dataRoot).Skip(1) below must line up with access.Skip(1) in the same order.
        var access = DataRootAccess.Plan(dataRoot, account, members);
        steps.Add(new TakeOverTree(dataRoot, access));
        // The root's access is set right after the takeover, before the subfolders are created.
        steps.Add(access[0]);                                            // the root folder

        steps.Add(new MarkDataRoot(dataRoot));
        steps.Add(new ClearOwnerLock(dataRoot));
        // The root is skipped because it was ensured above. The data root is passed as the bound
        // for each subfolder.
        steps.AddRange(DataRootAccess.Folders(dataRoot).Skip(1)
            .Select(path => new EnsureDirectory(path, dataRoot)));
        // Subfolder access is set only after the subfolders exist.
        steps.AddRange(access.Skip(1));                                  // each subfolder

        steps.Add(new HandOverSupportSwitch(dataRoot));
        steps.Add(new WriteUpdateChannel(dataRoot, request.Channel));

        steps.Add(new EnsureAdministratorsParent(jobsRoot, "jobs folder", UsersMayCreate: true));
        steps.Add(new EnsureJobsFolder(jobsRoot, JobsFolder.Entries(account, members)));

        // sc.exe takes each value as its own argument after binPath=, start=, obj= and DisplayName=.
        steps.Add(Sc(request.ServiceIsRegistered ? "config" : "create", "ZaldaRen",
            "binPath=", "\"" + Path.Combine(current, "ZaldaRen.Service.exe") + "\"",
            "start=", request.StartType,
            "obj=", "NT SERVICE\\ZaldaRen",
            "DisplayName=", "ZaldaRen"));
        steps.Add(Sc("description", "ZaldaRen",
            "Reads and files documents for ZaldaRen. The ZaldaRen window is a client of this service."));
        // reset= is in seconds: after 600 s without failure the failure count starts again. The
        // restart delays are in milliseconds: 5 s, 15 s, then 60 s.
        steps.Add(Sc("failure", "ZaldaRen", "reset=", "600",
            "actions=", "restart/5000/restart/15000/restart/60000"));
        // Run the failure actions also when the service stops with an error.
        steps.Add(Sc("failureflag", "ZaldaRen", "1"));

        // The updater starts on demand, as LocalSystem; the service account may start it.
        steps.Add(Sc(request.UpdaterIsRegistered ? "config" : "create", "ZaldaRenUpdater",
            "binPath=", "\"" + Path.Combine(current, "ZaldaRen.Updater.exe") + "\"",
            "start=", "demand",
            "obj=", "LocalSystem",
            "DisplayName=", "ZaldaRen Updater"));
        steps.Add(Sc("description", "ZaldaRenUpdater",
            "Verifies and installs ZaldaRen updates. It runs only while an update is being applied."));
        // The start grant follows the updater's sc create/config, so the service exists when it is
        // granted.
        steps.Add(new GrantServiceStart("ZaldaRenUpdater", account));
        steps.Add(new RegisterEventSource("ZaldaRen"));

        // The machine record comes after every registration step. Because the run stops at the
        // first failure, the record is written only when those steps succeeded.
        steps.Add(new WriteMachineRecord(dataRoot, installRoot, request.Version));

        // When starting is asked for, the install waits up to 120 s for the endpoint, so a service
        // that starts but never answers fails the install.
        if (request.Start)
        {
            steps.Add(new StartService("ZaldaRen"));
            steps.Add(new WaitForEndpoint(dataRoot, TimeSpan.FromSeconds(120)));
        }

        return steps;
    }

    /// <summary>The steps that let one local account use ZaldaRen.</summary>
    internal static IReadOnlyList<InstallStep> Grant(string dataRoot, string userSid, string? jobsRoot = null)
    {
        var root = LocalPath(dataRoot, "data root");
        var jobs = LocalPath(jobsRoot ?? ServiceNames.JobsRoot, "jobs folder");

        var steps = new List<InstallStep>
        {
            new EnsureLocalGroup("ZaldaRen Users",
                "People who may use ZaldaRen on this computer."),
            new AddGroupMember("ZaldaRen Users", userSid),
            new RemoveDataRootHardLinks(root),
        };

        // Entries are grouped by folder, ignoring case, so a folder spelled two ways still gets
        // one step.
        var wrote = DataRootAccess.ClientEntries(root, userSid);
        // The entries for one folder are added in one step.
        steps.AddRange(wrote.GroupBy(pair => pair.Folder, StringComparer.OrdinalIgnoreCase).Select(folder =>
        {
            var path = folder.Key;
            var entries = new List<AccessEntry>();
            entries.AddRange(folder.Select(pair => pair.Entry));
            // The data root is passed as the bound for each folder's entries.
            return new AddDirectoryAccess(path, entries, DataRoot: root);
        }));

        // The account may create and remove jobs in the jobs folder.
        steps.Add(new AddDirectoryAccess(jobs, [new AccessEntry(
            userSid,
            FileSystemRights.ListDirectory | FileSystemRights.CreateFiles | FileSystemRights.AppendData |
            FileSystemRights.ReadExtendedAttributes | FileSystemRights.WriteExtendedAttributes |
            FileSystemRights.ExecuteFile | FileSystemRights.ReadAttributes | FileSystemRights.WriteAttributes |
            FileSystemRights.Delete | FileSystemRights.ReadPermissions | FileSystemRights.Synchronize,
            AppliesTo.ThisFolderSubfoldersAndFiles)], DataRoot: jobs));

        return steps;
    }

    /// <summary>The steps that undo an installation.</summary>
    /// <param name="serviceIsRegistered">Whether ZaldaRen is registered as a service.</param>
    /// <param name="updaterIsRegistered">Whether ZaldaRenUpdater is registered as a service.</param>
    /// <param name="installRoot">The install root.</param>
    /// <param name="removeDataRoot">The data root, or null to leave the data behind.</param>
    /// <param name="removeData">Remove the ZaldaRen Users group even when the data root stays.</param>
    internal static IReadOnlyList<InstallStep> Uninstall(
        bool serviceIsRegistered,
        bool updaterIsRegistered,
        string installRoot,
        string? removeDataRoot,
        bool removeData = false)
    {
        var steps = new List<InstallStep>();

        // Each service is stopped before it is deleted. The service is handled before the updater.
        if (serviceIsRegistered)
        {
            steps.Add(new StopService("ZaldaRen", TimeSpan.FromSeconds(90)));
            steps.Add(Sc("delete", "ZaldaRen"));
        }

        if (updaterIsRegistered)
        {
            steps.Add(new StopService("ZaldaRenUpdater", TimeSpan.FromSeconds(30)));
            steps.Add(Sc("delete", "ZaldaRenUpdater"));
        }

        steps.Add(new RemoveMachineRecord());
        steps.Add(new RemoveEventSource("ZaldaRen"));
        // The install root is removed after both services are deleted.
        steps.Add(new RemoveInstallRoot(LocalPath(installRoot, "install root")));

        if (removeDataRoot is not null)
            steps.Add(new RemoveDirectory(LocalPath(removeDataRoot, "data root")));
        // Removing the data root always removes the group too, so no group remains whose access
        // entries are gone. removeData removes the group even when the data root stays.
        if (removeData || removeDataRoot is not null)
            steps.Add(new RemoveLocalGroup("ZaldaRen Users"));

        return steps;
    }

    /// <summary>Do each step, in order, stopping at the first that fails.</summary>
    internal static void Run(IEnumerable<InstallStep> steps, IInstallActions actions)
    {
        // Steps run in list order. The first exception stops the run, and steps already done are
        // not undone.
        foreach (var step in steps)
            switch (step)
            {
                case EnsureLocalGroup s:
                    actions.EnsureLocalGroup(s.Name, s.Description);
                    break;
                case AddGroupMember s:
                    actions.AddGroupMember(s.Group, s.Sid);
                    break;
                case CopyPayload s:
                    actions.CopyPayload(s.Payload, s.InstallRoot, s.Version);
                    break;
                case SetJunction s:
                    actions.SetJunction(s.Path, s.Target);
                    break;
                case WriteServiceSettings s:
                    actions.WriteSettings(s.Folder, s.DataRoot);
                    break;
                case RunCommand s:
                    actions.Run(s.FileName, s.Arguments, s.IgnoreExitCode);
                    break;
                case GrantServiceStart s:
                    actions.GrantServiceStart(s.Service, s.Sid);
                    break;
                case RegisterEventSource s:
                    actions.RegisterEventSource(s.Source);
                    break;
                case EnsureDirectory s:
                    actions.EnsureDirectory(s.Path, s.DataRoot);
                    break;
                case GuardFolder s:
                    actions.GuardFolder(s.Path, s.What);
                    break;
                case EnsureAdministratorsParent s:
                    actions.EnsureAdministratorsParent(s.Root, s.What, s.UsersMayCreate);
                    break;
                case GuardDataRootContents s:
                    actions.GuardDataRootContents(s.Path, s.InstallRoot, "install");
                    break;
                case MarkDataRoot s:
                    actions.MarkDataRoot(s.DataRoot);
                    break;
                case WriteUpdateChannel s:
                    actions.WriteUpdateChannel(s.DataRoot, s.Channel);
                    break;
                case GuardInstallRoot s:
                    actions.GuardInstallRoot(s.Path);
                    break;
                case EnsureJobsFolder s:
                    actions.EnsureJobsFolder(s.Path, s.Entries);
                    break;
                case RemoveInstallRoot s:
                    actions.RemoveInstallRoot(s.Path);
                    break;
                case TakeOverTree s:
                    actions.TakeOverTree(s.Path, s.Planned);
                    break;
                case ClearOwnerLock s:
                    actions.ClearOwnerLock(s.DataRoot);
                    break;
                case SetDirectoryAccess s:
                    actions.SetDirectoryAccess(s.Path, s.InheritFromParent, s.Entries);
                    break;
                case RemoveDataRootHardLinks s:
                    actions.RemoveDataRootHardLinks(s.DataRoot);
                    break;
                case AddDirectoryAccess s:
                    actions.AddDirectoryAccess(s.Path, s.Entries, s.DataRoot);
                    break;
                case AdoptDataRoot s:
                    actions.AdoptDataRoot(s.HandInId, s.DataRoot, s.InstallRoot, s.UserSid, s.WaitSeconds, s.SetAside);
                    break;
                case HandOverSupportSwitch s:
                    actions.HandOverSupportSwitch(s.DataRoot);
                    break;
                case WriteMachineRecord s:
                    actions.WriteMachineRecord(s.DataRoot, s.InstallRoot, s.Version);
                    break;
                case RemoveMachineRecord:
                    actions.RemoveMachineRecord();
                    break;
                case RemoveEventSource s:
                    actions.RemoveEventSource(s.Source);
                    break;
                case RemoveDirectory s:
                    actions.RemoveDirectory(s.Path);
                    break;
                case RemoveLocalGroup s:
                    actions.RemoveLocalGroup(s.Name);
                    break;
                case StopService s:
                    actions.StopService(s.Name, s.Timeout);
                    break;
                case StartService s:
                    actions.StartService(s.Name);
                    break;
                case WaitForEndpoint s:
                    actions.WaitForEndpoint(s.DataRoot, s.Timeout);
                    break;
                // A step type without a case here throws when it is reached, after the earlier
                // steps have already run.
                default:
                    throw new InvalidOperationException("No action for " + step.GetType().Name + ".");
            }
    }

    /// <summary>A run of sc.exe whose exit code counts.</summary>
    private static RunCommand Sc(params string[] arguments) => new("sc.exe", arguments, false);

    /// <summary>
    /// Names the folder a ZaldaRen 5 install holds, if there is one, and why it must not be
    /// used.
    /// </summary>
    /// <param name="dataRoot">The folder an installation would use.</param>
    /// <param name="removing">Whether the folder is about to be removed, so the words say what is not being removed.</param>
    /// <returns>The reason the folder must not be used, or null if it does not hold ZaldaRen 5.</returns>
    internal static string? EarlierZaldaRenRefusal(string dataRoot, bool removing = false)
    {
        // A missing folder holds nothing, so it is not refused.
        if (!Directory.Exists(dataRoot)) return null;

        // Any one of EarlierZaldaRenNames is enough, as a file or a folder.
        return HoldsEarlierZaldaRen(dataRoot)
            ? removing
                ? dataRoot + " holds an earlier ZaldaRen's data (ZaldaRen 5), so it is not removed. Nothing was changed."
                : dataRoot + " holds an earlier ZaldaRen's data (ZaldaRen 5). Choose another folder with --data-root, " +
                  "for example C:\\ProgramData\\Dravobex\\ZaldaRen6."
            : null;
    }

    /// <summary>Whether a folder holds ZaldaRen 5's data at its root.</summary>
    internal static bool HoldsEarlierZaldaRen(string folder) =>
        EarlierZaldaRenNames.Any(name =>
            Directory.Exists(Path.Combine(folder, name)) || File.Exists(Path.Combine(folder, name)));

    /// <summary>
    /// Names an installation that would change the installed version to an older one, and
    /// refuses it.
    /// </summary>
    /// <param name="installRoot">The install root, whose <c>current</c> junction names the installed version.</param>
    /// <param name="version">The version being installed.</param>
    /// <returns>The reason to refuse, or null when the version is not older, or the installed one is missing or unreadable.</returns>
    internal static string? DowngradeRefusal(string installRoot, string version)
    {
        // The installed version is the name of the folder that current points to. For example,
        // ...\app-6.2.0\ trims to app-6.2.0 and then 6.2.0. Version compares part by part as
        // numbers, so 6.10.0 is newer than 6.9.0, and installing 6.1.9 over 6.2.0 is refused.
        var target = Junction.TargetOf(Current(installRoot));
        var installed = target is null ? null : Path.GetFileName(Path.TrimEndingDirectorySeparator(target));
        // If the junction is missing, the name lacks the app- prefix, or either version does not
        // parse, the result is null and the install is not refused.
        if (installed is null || !installed.StartsWith("app-", StringComparison.OrdinalIgnoreCase) ||
            !Version.TryParse(installed["app-".Length..], out var atRest) ||
            !Version.TryParse(version, out var incoming))
            return null;
        return incoming < atRest
            ? $"Version {version} is older than the installed {atRest}. Nothing was changed; " +
              "add --downgrade to install the older version on purpose."
            : null;
    }

    /// <summary>Read a path as a local folder the service can reach.</summary>
    /// <param name="path">What is asked for.</param>
    /// <param name="what">What the folder is, for the message.</param>
    /// <param name="driveType">The drive type of a drive root; the system's when omitted.</param>
    /// <returns>The folder with no end.</returns>
    /// <exception cref="ArgumentException">
    /// The path is not a full local path (<see cref="LocalPath"/>), is on a network drive or a
    /// drive this account does not see, or lies under a link to a network folder.
    /// </exception>
    internal static string MachinePath(string path, string what,
        Func<string, DriveType>? driveType = null)
    {
        // The checks run in order: network drive, unseen drive letter, then a link on the way to a
        // network folder.
        var full = LocalPath(path, what);
        var drive = NetworkDrive(full, driveType);
        if (drive is not null)
            throw new ArgumentException(
                $"The {what} must be on a drive of this computer, not a network drive: {drive} " +
                "is a network share, which the ZaldaRen service cannot reach. " +
                $"Choose a folder on a local drive, for example C:\\ProgramData\\Dravobex\\ZaldaRen6. Got: {path}");

        var unseen = UnseenDrive(full, driveType);
        if (unseen is not null)
            throw new ArgumentException(
                $"The {what} must be on a drive of this computer: {unseen.TrimEnd('\\')} is not one, as this " +
                "account sees it (perhaps a drive a person mapped to a network share, which the ZaldaRen " +
                $"service cannot reach either). Choose a folder on a local drive, for example C:\\ProgramData\\Dravobex\\ZaldaRen6. Got: {path}");

        // The drive may be a local one while a link on the way leads to a network share.
        var link = ServiceFolderReach.NetworkLinkAbove(full, driveType);
        if (link is not null)
            throw new ArgumentException(
                $"The {what} must be on a drive of this computer, not a network folder: {link.Value.Link} " +
                $"is a link to {link.Value.Target}, which the ZaldaRen service cannot reach. " +
                $"Choose a folder on a local drive, for example C:\\ProgramData\\Dravobex\\ZaldaRen6. Got: {path}");

        return full;
    }

    /// <summary>The root of a drive as this account sees it when it is a network share, or null otherwise.</summary>
    /// <param name="path">A full local path.</param>
    /// <param name="driveType">The drive type of a drive root; the system's when omitted.</param>
    /// <returns>The <c>X:\</c> root of a mapped network drive, or null for a drive of this computer, a UNC path, or no path.</returns>
    internal static string? NetworkDrive(string path, Func<string, DriveType>? driveType = null) =>
        Drive(path, driveType) is ({ } root, DriveType.Network) ? root : null;

    /// <summary>The root of a drive letter this account has no drive for, or null otherwise.</summary>
    /// <param name="path">A full local path.</param>
    /// <param name="driveType">The drive type of a drive root; the system's when omitted.</param>
    /// <returns>The <c>X:\</c> root of a drive letter with no root directory, or null for one that has one, a UNC path, or no path.</returns>
    internal static string? UnseenDrive(string path, Func<string, DriveType>? driveType = null) =>
        Drive(path, driveType) is ({ } root, DriveType.NoRootDirectory) ? root : null;

    /// <summary>The root of a full local path and the type of the drive it is on, from this account's view.</summary>
    private static (string Root, DriveType Type)? Drive(string path, Func<string, DriveType>? driveType)
    {
        // UNC paths and relative or drive-relative paths such as "C:foo" get no drive, so the
        // drive checks pass them.
        if (!Path.IsPathFullyQualified(path) || path.StartsWith("\\\\", StringComparison.Ordinal))
            return null;
        var root = Path.GetPathRoot(path);
        if (string.IsNullOrEmpty(root)) return null;

        try
        {
            // The driveType parameter lets the drive type be supplied instead of read from the
            // system. DriveInfo rejects a root it cannot read with ArgumentException, which is
            // caught below.
            return (root, (driveType ?? (drive => new DriveInfo(drive).DriveType))(root));
        }
        catch (ArgumentException)
        {
            // A path the drive API rejects is also a path no folder can be created at; the
            // validation that follows names it, so do not shadow that error here.
            return null;
        }
    }

    /// <summary>Read a path as a local folder.</summary>
    /// <param name="path">What is asked for.</param>
    /// <param name="what">What the folder is, for the message.</param>
    /// <returns>Its full path with no end.</returns>
    /// <exception cref="ArgumentException">The path is not a full local path.</exception>
    internal static string LocalPath(string path, string what)
    {
        // Blank, relative and drive-relative paths are refused, and so is anything starting with
        // two backslashes, such as \\server\share.
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path) ||
            path.StartsWith("\\\\", StringComparison.Ordinal))
            throw new ArgumentException(
                $"The {what} must be a full path on a local drive, for example C:\\ProgramData\\Dravobex\\ZaldaRen6. Got: {path}");

        // GetFullPath collapses dots, so C:\a\..\b\ becomes C:\b.
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
    }
}
