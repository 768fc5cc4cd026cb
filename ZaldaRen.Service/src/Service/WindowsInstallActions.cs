using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using ZaldaRen.ServiceHost;
using ZaldaRen.Updater;
using Microsoft.Win32;

namespace ZaldaRen.Service;

/// <summary>
/// Makes an install plan do something: &lt;c&gt;sc.exe&lt;/c&gt;, the reused installer, the settings file,
/// the support switch, the Event Log source, folders and their access, the machine
/// record. Nothing here decided what to do, and nothing here checks the result against the
/// plan.
/// </summary>
internal sealed partial class WindowsInstallActions : IInstallActions
{
    private const int Success = 0;
    private const int AliasExists = 1379;
    private const int GroupExists = 2223;
    private const int MemberInAlias = 1378;
    private const int NoSuchAlias = 1376;
    private const int GroupNotFound = 2220;
    /// <summary>
    /// 0x00020095 = 0x20000 | 0x80 | 0x10 | 0x04 | 0x01. It is one bit for reading the descriptor,
    /// plus interrogate, start, query status and query configuration. It holds no
    /// change-configuration or delete bit.
    /// </summary>
    internal const int ServiceStartRights = 0x00020095;  // query, start, interrogate and read

    private const string MachineRecordKeyPath = @"SYSTEM\CurrentControlSet\Services\ZaldaRen\Parameters";
    private const string LegacyMachineRecordKeyPath = @"SOFTWARE\Dravobex\ZaldaRen\Service";

    internal List<string> Warnings { get; } = new ();
    private string? installRoot;
    internal IReadOnlyCollection<string> AlsoTrusted { get; init; } = [];
    internal SecurityIdentifier TreeOwner { get; init; } = new (WellKnownSidType.BuiltinAdministratorsSid, null);

    internal AdoptionResult Adoption { get; private set; } = AdoptionResult.None;
    internal AdoptionAccounts? AdoptionAccounts { get; init; }

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetLocalGroupAdd(
        string? server, int level, ref LocalGroupInfo group, out int parameterError);

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetLocalGroupAddMembers(
        string? server, string group, int level, ref LocalGroupMemberSid members, int count);

    [DllImport("netapi32.dll")]
    private static extern int NetApiBufferFree(IntPtr buffer);

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetLocalGroupGetMembers(
        string? server, string group, int level, out IntPtr buffer, int preferredLength,
        out int entriesRead, out int totalEntries, ref IntPtr resume);

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetLocalGroupDel(string? server, string group);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct LocalGroupInfo
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string Name;
        [MarshalAs(UnmanagedType.LPWStr)] public string Comment;
    }

    private struct LocalGroupMemberSid
    {
        public IntPtr Sid;
    }

    public void EnsureLocalGroup(string name, string description)
    {
        var group = new LocalGroupInfo { Name = name, Comment = description };
        // Level 1 matches LocalGroupInfo: a name and a comment. A group that already exists,
        // reported under either code, counts as done, so running this again is harmless.
        var result = NetLocalGroupAdd(null, 1, ref group, out _);
        if (result is not (Success or AliasExists or GroupExists))
            throw new Win32Exception(
                result,
                $"The local group \"{name}\" could not be created: " + new Win32Exception(result).Message);
    }

    /// <summary>
    /// Adds a member by SID, so the right principals get in whatever the Administrators group
    /// is called on this computer.
    /// </summary>
    public void AddGroupMember(string group, string sid)
    {
        var binary = new byte[new SecurityIdentifier(sid).BinaryLength];
        new SecurityIdentifier(sid).GetBinaryForm(binary, 0);
        // The SID is copied into unmanaged memory for the call, and that memory is freed whatever
        // the result.
        var pointer = Marshal.AllocHGlobal(binary.Length);
        try
        {
            Marshal.Copy(binary, 0, pointer, binary.Length);
            var member = new LocalGroupMemberSid { Sid = pointer };
            var result = NetLocalGroupAddMembers(null, group, 0, ref member, 1);
            // A member that is already in the group counts as success, so running this again is
            // harmless.
            if (result is not (Success or MemberInAlias))
                throw new Win32Exception(result,
                    sid + " could not be added to \"" + group + "\": " + new Win32Exception(result).Message);
        }
        finally
        {
            Marshal.FreeHGlobal(pointer);
        }
    }

    /// <summary>The members of a local group, as SIDs — empty when it does not exist.</summary>
    internal static IReadOnlyList<string> GroupMembers(string group) => TryGroupMembers(group) ?? [];

    internal static IReadOnlyList<string>? TryGroupMembers(string group)
    {
        var resume = IntPtr.Zero;
        // A preferred length of -1 asks for every member in one buffer. The resume handle is
        // therefore never followed up. Any failure, including a group that does not exist, gives
        // null.
        if (NetLocalGroupGetMembers(null, group, 0, out var buffer, -1, out var read, out _, ref resume) != Success)
            return null;
        try
        {
            var sids = new List<string>();
            for (var index = 0; index < read; index++)
            {
                // At level 0 the buffer is an array of pointers, one per member, each pointing to
                // a SID.
                var pointer = Marshal.ReadIntPtr(buffer, index * IntPtr.Size);
                // Each SID is copied into a string before the buffer is freed below, so nothing
                // keeps pointing into freed memory.
                sids.Add(new SecurityIdentifier(pointer).Value);
            }
            return sids;
        }
        finally
        {
            NetApiBufferFree(buffer);
        }
    }

    public void RemoveLocalGroup(string name)
    {
        var result = NetLocalGroupDel(null, name);
        // A group that is already gone, reported under either code, counts as removed.
        if (result is not (Success or NoSuchAlias or GroupNotFound))
            throw new Win32Exception(
                result, "The local group \"" + name + "\" could not be removed: " + new Win32Exception(result).Message);
    }

    public void CopyPayload(string payload, string installRoot, string version)
        => PayloadCopy.Install(payload, installRoot, version, PackageVerification.ForThisBuild());

    public void GuardInstallRoot(string path)
    {
        // The root is kept even when the guard refuses it. The support handover and the support
        // service read it later, and with none recorded they skip their install-root steps.
        installRoot = path;
        var refusal = InstallRootGuard.Refusal(path, InstallRootGuard.EarlierZaldaRenLocations());
        if (refusal is not null)
            throw new InstallRefusedException(refusal);
    }

    /// <summary>Fixes the folder's channel — without one given, only while none is there yet.</summary>
    public void WriteUpdateChannel(string dataRoot, string channel) => WriteChannelFile(dataRoot, channel);

    /// <summary>Writes the update channel file into the coordinator's state folder; with no channel, keeps one already there or writes the stable one.</summary>
    internal static void WriteChannelFile(string dataRoot, string? channel)
    {
        var folder = Path.Combine(dataRoot, @"coordinator\state");
        SafeFolder.RefuseLinkOnTheWay(dataRoot, folder);
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, "update-channel.json");
        if (channel is null)
        {
            // Without a channel, an existing file is left as it is, so a re-install does not reset
            // a channel someone chose.
            if (ExistingChannel(path) is not null) return;
            channel = "stable";
        }
        WriteNew(path, JsonSerializer.Serialize(new
        {
            Channel = InstallPlan.ChannelFileValue(channel),
            WrittenAt = DateTimeOffset.UtcNow.ToString("o"),
            WrittenBy = "install",
        }));
    }

    /// <summary>
    /// Removes the program folder through the guard; what it could not remove is kept as warnings.
    /// </summary>
    public void RemoveInstallRoot(string path)
        => Warnings.AddRange(InstallRootGuard.Remove(path));

    public void SetJunction(string path, string target) => Junction.Set(path, target);

    public void WriteSettings(string folder, string dataRoot)
        => ServiceSettings.ForFolder(folder, dataRoot).Save(Path.Combine(folder, "service.json"));

    /// <summary>Arguments carry spaces, so none of them is split — they go in as entered for this command.</summary>
    public void Run(string fileName, IReadOnlyList<string> arguments, bool ignoreExitCode)
    {
        var (code, output) = Capture(fileName, arguments);
        if (code != Success && !ignoreExitCode)
            throw new InvalidOperationException(
                $"{fileName} {string.Join(' ', arguments)} failed with exit code {code}: {output.Trim()}");
    }

    /// <summary>Runs a program and captures its exit code, output and error.</summary>
    private static (int Code, string Output) Capture(string fileName, IReadOnlyList<string> arguments)
    {
        var start = new ProcessStartInfo(fileName)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        // ArgumentList quotes each argument on its own, so values with spaces stay whole.
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start) ?? throw new InvalidOperationException(fileName + " could not be started.");
        // Standard error is read in the background while standard output is read here. If both
        // were read one after the other, a child that fills the unread pipe would block, and so
        // would this wait.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // The error text is only awaited after the exit, so it is complete by then. It is appended
        // after the output, not interleaved with it.
        return (process.ExitCode, output + error.Result);
    }

    /// <summary>
    /// Gives the standard user the right to read a service's state and start it
    /// without handing it the right to change or delete it.
    /// &lt;c&gt;sc.exe&lt;/c&gt; cannot append to a DACL, but the SDDL that is read back can be
    /// extended and written again, so that is what happens.
    /// </summary>
    public void GrantServiceStart(string service, string sid)
    {
        var (code, output) = Capture("sc.exe", ["sdshow", service]);
        // The last line that starts with "D:" or "O:" is taken as the descriptor, so any lines
        // around it are skipped. When no such line is there, the null stops the write below.
        var sddl = output.Split('\n').Select(line => line.Trim())
            .LastOrDefault(line => line.StartsWith("D:", StringComparison.Ordinal) || line.StartsWith("O:", StringComparison.Ordinal));
        if (code != Success || sddl is null)
            throw new InvalidOperationException("The permissions of the service " + service + " could not be read: " + output.Trim());

        // The whole descriptor is written back, so any change made to the service between sdshow
        // and sdset is overwritten.
        Run("sc.exe", ["sdset", service, WithServiceStart(sddl, sid)], ignoreExitCode: false);
    }

    /// <summary>Adds the start and read rights to a service's DACL — once, whatever is already there.</summary>
    internal static string WithServiceStart(string sddl, string sid)
    {
        var descriptor = new RawSecurityDescriptor(sddl);
        var account = new SecurityIdentifier(sid);
        var acl = descriptor.DiscretionaryAcl;
        // With a null DACL there is nothing to extend, and the SDDL goes back unchanged.
        if (acl is null) return sddl;                 // the DACL is null: everyone already may

        // An allow entry for the same account that already holds all four rights counts as
        // present. Running this again therefore never adds a second entry. An entry with only some
        // of the rights does not count.
        var present = acl.Cast<GenericAce>().OfType<CommonAce>().Any(
            ace => ace.AceQualifier == AceQualifier.AccessAllowed && ace.SecurityIdentifier == account
                   && (ace.AccessMask & ServiceStartRights) == ServiceStartRights);
        // The new entry goes at the end, after every existing entry, so any deny entry placed
        // before it still comes first.
        if (!present) acl.InsertAce(acl.Count, new CommonAce(AceFlags.None, AceQualifier.AccessAllowed, ServiceStartRights, account, false, null));
        descriptor.DiscretionaryAcl = acl;
        return descriptor.GetSddlForm(AccessControlSections.All);
    }

    /// <summary>
    /// Registers the Event Log source in the Application log when it is not there yet.
    /// </summary>
    public void RegisterEventSource(string source)
    {
        if (!EventLog.SourceExists(source))
            EventLog.CreateEventSource(source, "Application");
    }

    public void RemoveEventSource(string source)
    {
        try { if (EventLog.SourceExists(source)) EventLog.DeleteEventSource(source); }
        catch (Exception exception) when (exception is System.Security.SecurityException
            or InvalidOperationException or ArgumentException)
        {
            Warnings.Add("The Event Log source " + source + " could not be removed: " + exception.Message);
        }
    }

    /// <summary>
    /// Creates a directory, refusing a link at it — or, with a data root, a link anywhere on
    /// the way to it from there.
    /// </summary>
    public void EnsureDirectory(string path, string? dataRoot = null)
    {
        if (dataRoot is null) SafeFolder.RefuseLink(path, "folder");
        else SafeFolder.RefuseLinkOnTheWay(dataRoot, path);
        Directory.CreateDirectory(path);
    }

    /// <summary>A folder the service must own: a link where one is wanted is refused, and so is a file.</summary>
    public void GuardFolder(string path, string what)
    {
        SafeFolder.RefuseLink(path, what);
        if (File.Exists(path))
            throw new InvalidOperationException($"The {what} {path} is a file, not a folder. Nothing was changed.");
    }

    /// <summary>Makes the root's parent an <i>Administrators</i> folder of the service's own.</summary>
    public void EnsureAdministratorsParent(string root, string what, bool usersMayCreate)
        => SafeFolder.CreateAdministratorsFolder(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)))!, usersMayCreate, AlsoTrusted);

    /// <summary>The install's job drop box, with the planned access and the tree's owner.</summary>
    public void EnsureJobsFolder(string path, IReadOnlyList<AccessEntry> entries)
        => JobsFolder.EnsureJobsFolder(path, entries, TreeOwner);

    /// <summary>
    /// Refuses, before anything in the folder is changed, a data root that is there and holds
    /// things that are not ZaldaRen's. The destination of an unfinished adoption is excused.
    /// </summary>
    public void GuardDataRootContents(string path, string installRoot, string verb = "install")
    {
        var refusal = DataRootContentsRefusal(path, new DataRootAdoption(installRoot).UnfinishedDestination, verb);
        if (refusal is not null) throw new InstallRefusedException(refusal);
    }

    /// <summary>The "holds other people's files" refusal (null when the folder may be used), shared by install and update.</summary>
    internal static string? DataRootContentsRefusal(string path, string? unfinishedDestination, string verb = "install")
    {
        if (!Directory.Exists(path)) return null;
        // Full, trimmed paths are compared without regard to case. The destination of an
        // unfinished adoption is then recognised however it was spelled.
        if (unfinishedDestination is not null && string.Equals(
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(unfinishedDestination)),
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)), StringComparison.OrdinalIgnoreCase)) return null;
        if (EmptyOrZaldaRens(path)) return null;
        var generic = $"The data root {path} already holds files, and nothing in it is ZaldaRen's (no zaldaren.db, no zaldaren-service-data.json)";
        return verb == "install"
            ? generic + ". Installing there would replace that folder's permissions and owners, so nothing was changed. Choose a new or empty folder with --data-root."
            : generic + ", so nothing was changed: the service works only in a data root that holds its store or marker, is empty, or is not there yet.";
    }

    /// <summary>null when the data-root folder may be taken away; otherwise the refusal to say.</summary>
    internal static string? DataRootRemovalRefusal(string path)
    {
        if (SafeFolder.IsLink(path))
            return "The data root " + path + " is a link, so it is not removed. Nothing was changed: name the folder it leads to, or remove the link.";
        // A missing folder, an empty one, one with the store, marker or channel file, or one that
        // still holds the service's own subfolders may all be removed.
        if (!Directory.Exists(path) || EmptyOrZaldaRens(path) || LeftByARemoval(path)) return null;
        return $"{path} holds files, and nothing in it is ZaldaRen's (no zaldaren.db, no zaldaren-service-data.json), "
            + "so it is not removed. Nothing was changed.";
    }

    /// <summary>A folder that still holds one of the service's own folders, as an earlier removal may leave it.</summary>
    private static bool LeftByARemoval(string path)
        => new[] { "coordinator", @"work\client-inbox", "protected-credentials" }
            .Any(relative => Directory.Exists(Path.Combine(path, relative)));

    /// <summary>An empty folder, or one holding the store, the marker or the channel file.</summary>
    private static bool EmptyOrZaldaRens(string path)
        => !Directory.EnumerateFileSystemEntries(path).Any()
           || new[] { "zaldaren.db", "zaldaren-service-data.json", @"coordinator\state\update-channel.json" }
               .Any(relative => File.Exists(Path.Combine(path, relative)));

    /// <summary>Leaves the marker that says this folder is the service's data root, once.</summary>
    public void MarkDataRoot(string dataRoot)
    {
        var path = Path.Combine(dataRoot, "zaldaren-service-data.json");
        // An existing marker is never rewritten, so its Created time stays that of the first
        // install.
        if (File.Exists(path)) return;
        WriteNew(path,
            JsonSerializer.Serialize(new
            {
                SchemaVersion = 1,
                Created = DateTimeOffset.UtcNow.ToString("o"),
                Meaning = "ZaldaRen's service keeps its data in this folder. Its installer made it, and sets its permissions.",
            }));
    }

    /// <summary>Writes a file whole, through a new temporary file beside it that is then moved into place.</summary>
    internal static void WriteNew(string file, string text)
    {
        // A fresh GUID per write means two writers never share a temporary file. CreateNew fails
        // rather than reuse a file that is already there.
        var temp = $"{file}.{Guid.NewGuid():N}.install";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                stream.Write(Encoding.UTF8.GetBytes(text));
            // The target is replaced in one move, so a reader sees either the old text or the
            // whole new text, never a half-written file.
            File.Move(temp, file, overwrite: true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    public void TakeOverTree(string path, IReadOnlyList<SetDirectoryAccess> planned)
    {
        Privileges.EnableTakeOver();
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        // Planned paths become relative to the root, so they match the relative paths the
        // take-over walk checks. A null plan counts as empty.
        var plannedPaths = (planned ?? []).Select(step => Path.GetRelativePath(root, step.Path)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        Warnings.AddRange(SafeFolder.TakeOver(root, TreeOwner, (Func<string, bool>)plannedPaths.Contains, PersonsOwnFolder));
    }

    /// <summary>The persons' working folders belong to the people who use them; every other folder is the service's.</summary>
    internal static bool PersonsOwnFolder(string relative)
        => relative.StartsWith(@"work\client-inbox\", StringComparison.OrdinalIgnoreCase);

    public void ClearOwnerLock(string dataRoot)
        => Warnings.AddRange(ClearOwnerLockFiles(dataRoot));

    /// <summary>
    /// Removes the owner lock and its info file from the data root; one that another process
    /// holds is left, with a warning.
    /// </summary>
    internal static IReadOnlyList<string> ClearOwnerLockFiles(string dataRoot)
    {
        var warnings = new List<string>();
        foreach (var name in new[] { "owner.lock", "owner.lock.info" })
        {
            var path = Path.Combine(dataRoot, name);
            // A lock name that is absent as both file and folder is skipped without a warning.
            if (!File.Exists(path) && !Directory.Exists(path)) continue;
            try
            {
                // A lock can be a folder. Directory.Delete without recursion removes it only when
                // it is empty.
                if (Directory.Exists(path)) Directory.Delete(path);
                else File.Delete(path);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                warnings.Add(path + " is held by another process and could not be removed (" + exception.Message
                    + "); the service cannot start ZaldaRen until that process ends.");
            }
        }
        return warnings;
    }

    public void SetDirectoryAccess(string path, bool inheritFromParent, IReadOnlyList<AccessEntry> entries)
    {
        // The folder is checked before its access is changed, so rights are never set on a link's
        // target.
        SafeFolder.RefuseLink(path, "folder");            // set on the folder itself, never through a link
        var directory = new DirectoryInfo(path);
        var security = Security(inheritFromParent, entries);
        SafeFolder.Propagate(directory, security);    // made here now, and again through anything already there
    }

    /// <summary>A folder's access the way the installer gives it, without any access that is already there.</summary>
    internal static DirectorySecurity Security(bool inheritFromParent, IReadOnlyList<AccessEntry> entries)
    {
        var security = new DirectorySecurity();
        // When protected, the inherited rules are not copied in (false). The folder then has
        // exactly the entries given, and nothing from its parent.
        security.SetAccessRuleProtection(!inheritFromParent, false);
        // The rules are built from scratch, so whatever access the folder had before is replaced,
        // not merged.
        foreach (var entry in entries) security.AddAccessRule(Rule(entry));
        return security;
    }

    public void AddDirectoryAccess(string path, IReadOnlyList<AccessEntry> entries, string dataRoot)
    {
        // A folder that does not exist is skipped, not created.
        if (!Directory.Exists(path)) return;
        SafeFolder.Grant(path, entries.Select(Rule), dataRoot);
    }

    public void RemoveDataRootHardLinks(string dataRoot)
    {
        Privileges.EnableTakeOver();
        Warnings.AddRange(SafeFolder.RemoveHardLinks(dataRoot));
    }

    internal static FileSystemAccessRule Rule(AccessEntry entry)
    {
        // Files in this folder only: object-inherit, not propagated past the children, and
        // inherit-only, so it does not apply to the folder itself. Any value not listed covers the
        // folder, its subfolders and its files.
        var (inheritance, propagation) = entry.Applies switch
        {
            AppliesTo.ThisFolderOnly => (InheritanceFlags.None, PropagationFlags.None),
            AppliesTo.FilesInThisFolderOnly => (InheritanceFlags.ObjectInherit, PropagationFlags.NoPropagateInherit | PropagationFlags.InheritOnly),
            AppliesTo.SubfoldersAndFilesOnly => (InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.InheritOnly),
            _ => (InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None),
        };
        return new FileSystemAccessRule(
            Identity(entry.Identity), entry.Rights, inheritance, propagation, AccessControlType.Allow);
    }

    /// <summary>
    /// The account stated by name when one is there, looked up in a domain only when the
    /// operator gave the domain: a bare user name here is this computer's account. An SID
    /// given as-is.
    /// </summary>
    internal static SecurityIdentifier Identity(string identity)
        => identity.StartsWith("S-1-", StringComparison.Ordinal)
            ? new SecurityIdentifier(identity)
            : (SecurityIdentifier)(identity.Contains('\\')
                ? new NTAccount(identity)
                : new NTAccount(Environment.MachineName, identity)).Translate(typeof(SecurityIdentifier));

    /// <summary>
    /// Adopts the data an earlier ZaldaRen kept; a hand-in that does not end done stops the
    /// install before the service is put in.
    /// </summary>
    public void AdoptDataRoot(string? handInId, string dataRoot, string installRoot, string userSid, int waitSeconds, bool setAside = false)
    {
        Privileges.EnableTakeOver();
        var adoption = new DataRootAdoption(installRoot, null, AdoptionAccounts);
        // The wait is given in seconds, so 30 gives a TimeSpan of 30 s.
        Adoption = adoption.Run(handInId, dataRoot, userSid, TimeSpan.FromSeconds(waitSeconds), null, setAside);
        Warnings.AddRange(adoption.Notes);
        // Only a named hand-in must end "done". Without one, the result is kept but never stops
        // the install.
        if (handInId is not null && Adoption.State != "done")
            throw new AdoptionRefusedException(
                Adoption.Message + " The service was not installed, so ZaldaRen keeps working as it was.");
    }

    /// <summary>
    /// Hands the support switch over to the service, then refreshes the support service. What
    /// could not be done is left as a warning; the install itself stays done.
    /// </summary>
    public void HandOverSupportSwitch(string dataRoot)
    {
        try
        {
            Support = SupportSwitch.HandOver(dataRoot, SupportSwitch.DefaultSupportStateDirectory,
                DateTimeOffset.UtcNow, true);

            // What the support tool followed before is kept beside the install's record.
            if (installRoot is not null && Support.LeftBehind is { } old)
                SupportHandoverRecord.Keep(installRoot, old, Support.SupportServiceReads);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or InvalidOperationException or ArgumentException or NotSupportedException
            or System.Security.SecurityException or System.Text.Json.JsonException)
        {
            Warnings.Add("Support access could not be handed over to the service (" + exception.Message + "). "
                + "Run \"ZaldaRen.Service.exe support repoint\" as an administrator to finish it.");
        }

        // The support service is refreshed even when the handover failed, and its failures become
        // warnings as well.
        ReplaceSupportService(dataRoot);
    }

    /// <summary>
    /// Refreshes the support service from this install's program. When it is not replaced, its
    /// line is kept as a warning; when it is, the handover's result says so.
    /// </summary>
    private void ReplaceSupportService(string dataRoot)
    {
        string? program;
        WindowsSupportService service;
        try
        {
            // Without a recorded install root no program is passed, so the refresh gets null for
            // it.
            program = installRoot is null ? null : SupportServiceInstall.Program(InstallPlan.Current(installRoot), null);
            service = new WindowsSupportService();
            var refreshed = SupportServiceInstall.RefreshAlone(() => SupportServiceInstall.Refresh(
                program, SupportServiceInstall.InstalledProgram, SupportSwitch.DefaultSupportStateDirectory,
                dataRoot, service, new ProcessSupportServiceInstaller(), true,
                () => GroupMembers("ZaldaRen Users")));
            var line = refreshed.Line;
            // No line means nothing to report, and Support stays as the handover left it.
            if (line is null) return;
            if (!refreshed.Replaced)
            {
                Warnings.Add(line);
                return;
            }
            // What was reported was the state from before the replacement.
            if (Support is { } support)
                Support = support with { SupportService = service.State(), RestartNeeded = false, Message = support.Message + " " + line };
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or InvalidOperationException or ArgumentException or NotSupportedException
            or System.Security.SecurityException)
        {
            Warnings.Add("The ZaldaRen support service keeps its earlier copy (" + exception.Message + ").");
        }
    }

    internal SupportSwitchResult? Support { get; private set; }

    public void WriteMachineRecord(string dataRoot, string installRoot, string version)
    {
        MachineRecordRegistry.Write(
            Registry.LocalMachine, MachineRecordKeyPath,
            new MachineRecordValues(dataRoot, installRoot, version),
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
    }

    /// <summary>Takes the install's side of it out of the computer.</summary>
    public void RemoveMachineRecord()
    {
        // The support tool's older key goes as well.
        foreach (var path in new[] { MachineRecordKeyPath, LegacyMachineRecordKeyPath })
            if (MachineRecordRegistry.Remove(Registry.LocalMachine, path) is { } warning) Warnings.Add(warning);
    }

    /// <summary>Where the data lives, from this computer — never from a folder passed in.</summary>
    internal static MachineRecordValues? MachineRecord() => MachineRecordRegistry.Read(
        Registry.LocalMachine, MachineRecordKeyPath);

    /// <summary>
    /// Moves the support tool's earlier key to this one. Returns what the move said, or why it
    /// could not be done; null when there was nothing to say.
    /// </summary>
    internal static LegacyRecordMoved? MoveLegacyMachineRecord()
    {
        try
        {
            var read = MachineRecordRegistry.MoveLegacy(
                Registry.LocalMachine, LegacyMachineRecordKeyPath, MachineRecordKeyPath,
                new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
            // Null from the move means there was no earlier key. The flag is false on success and
            // true when the move failed.
            return read is not null ? new LegacyRecordMoved(read, false) : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or System.Security.SecurityException or ArgumentException or InvalidOperationException)
        {
            return new LegacyRecordMoved(
                "The earlier machine record could not be moved (" + exception.Message + ").", true);
        }
    }

    public void RemoveDirectory(string path)
    {
        SafeFolder.RefuseLink(path, "folder");
        if (!Directory.Exists(path)) return;

        // The "current" junction is removed on its own before the folder tree is deleted.
        Junction.Remove(Path.Combine(path, "current"));
        // A failure is not thrown. It becomes a warning, with advice that depends on whether
        // access was the problem.
        var message = SafeFolder.Delete(path, out var accessProblem);
        if (message is not null)
            Warnings.Add(accessProblem
                ? path + " could not be removed completely: access was denied, or something in it is read-only ("
                    + message + "). Take over what is left (its owner and permissions) and clear any read-only "
                    + "mark, or have its owner remove it."
                : path + " could not be removed completely (" + message + "). Delete it after restarting this computer.");
    }

    public void StopService(string name, TimeSpan timeout) => WindowsServices.Stop(name, timeout);

    public void StartService(string name) => WindowsServices.Start(name);

    /// <summary>Whether the started service's coordinator said where it listens; null until it was waited for.</summary>
    internal bool? EndpointSeen { get; private set; }

    public void WaitForEndpoint(string dataRoot, TimeSpan timeout)
    {
        // The coordinator writes this file, with its process id, once it listens.
        var endpoint = Path.Combine(dataRoot, "coordinator", "endpoint.json");
        var timer = Stopwatch.StartNew();
        // Set to false before waiting, so a timeout leaves false and not null.
        EndpointSeen = false;
        while (timer.Elapsed < timeout)
        {
            // The file alone is not enough. Its process id must belong to a running process, so a
            // file left by an earlier run does not count.
            if (EndpointProcess(endpoint) is { } pid && WindowsServices.ProcessIsRunning(pid))
            {
                EndpointSeen = true;
                return;
            }
            // The file is checked again every half second until the timeout.
            Thread.Sleep(500);
        }

        // With a 60 s timeout the warning says "after 60 s".
        Warnings.Add($"The service was started, but its coordinator had not said where it listens after {timeout.TotalSeconds:0} s. "
            + $"Its output is in {ServiceState.LogFolder(dataRoot)}.");
    }

    /// <summary>The running service's process, as it said where it listens.</summary>
    private static int? EndpointProcess(string endpoint)
    {
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(File.ReadAllText(endpoint));
            // A pid that is missing or not a 32-bit integer also counts as not yet written.
            return document.RootElement.TryGetProperty("pid", out var pid) && pid.TryGetInt32(out var value)
                ? value
                : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or System.Text.Json.JsonException)
        {
            // A missing, locked or half-written file reads as "not yet", and the wait goes on.
            return null;
        }
    }
}
