using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;

/// <summary>
/// Grants one identity the right to query limited information about a process it did not start,
/// and the right to read that process's program file.
/// </summary>
/// <remarks>
/// The grant on the process is a single access right ("Query limited information") for that identity alone.
/// The grant on the program file names only read-type rights. Neither grant is made again if the identity
/// already holds it by SID.
/// </remarks>
internal static class PeerQueryGrant
{
    /// <summary>The switch this class answers to.</summary>
    internal const string Switch = "--grant-peer-query";

    /// <summary>The process access right that is granted.</summary>
    internal const int QueryLimitedInformation = 0x1000; // PROCESS_QUERY_LIMITED_INFORMATION

    private const string Usage = "Usage: ZaldaRen.DocumentEngine.exe --grant-peer-query <process id> <SID>";

    /// <summary>
    /// <c>Run</c>'s answer when the process was granted but its <em>program file</em> could not be.
    /// </summary>
    internal const int ImageNotGranted = 4;

    /// <summary>The rights granted on the process's program file.</summary>
    internal const FileSystemRights ImageRights = FileSystemRights.ListDirectory | FileSystemRights.ReadExtendedAttributes
        | FileSystemRights.ExecuteFile | FileSystemRights.ReadAttributes | FileSystemRights.ReadPermissions | FileSystemRights.Synchronize;

    // READ_CONTROL and WRITE_DAC, to read and write back the process's DACL.
    private const uint ReadControl = 0x00020000;
    private const uint WriteDac = 0x00040000;

    /// <summary>
    /// Checks whether the arguments ask for this: the switch first.
    /// </summary>
    /// <param name="args">The command line.</param>
    internal static bool IsRequested(string[] args) =>
        args.Length > 0 && args[0].Equals(Switch, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Makes the grant, reporting to the console output and error, and returns the exit code:
    /// 0 granted (or already granted), 2 the arguments do not name a process and a SID, 3 the process
    /// could not be granted, 4 the process's program file could not be granted.
    /// </summary>
    /// <param name="args">The arguments, <see cref="Switch"/> first.</param>
    internal static int Run(string[] args) => Run(args, Console.Out, Console.Error);

    /// <summary>
    /// Makes the grant, reporting to <paramref name="output"/> and <paramref name="error"/>, for the test to look at.
    /// </summary>
    internal static int Run(string[] args, TextWriter output, TextWriter error)
    {
        // NumberStyles.None rejects signs, spaces and separators, so "+5" or " 5" give the usage.
        // A value past int.MaxValue fails TryParse, and 0 is rejected by the pid check.
        if (args.Length != 3 || !IsRequested(args)
            || !int.TryParse(args[1], NumberStyles.None, CultureInfo.InvariantCulture, out int pid) || pid <= 0
            || !TryParseSid(args[2], out SecurityIdentifier? sid))
        {
            error.WriteLine(Usage);
            return 2;
        }

        bool granted;
        try
        {
            granted = Grant(pid, sid!);
        }
        catch (Exception reason) when (IsGrantFailure(reason))
        {
            // The process may have exited, or its security descriptor could not be opened or written.
            error.WriteLine($"The process {pid} could not be given to {sid!.Value} to read ({reason.GetType().Name}: {reason.Message}).");
            return 3;
        }

        // This runs only after the process grant succeeded. A failure here returns 4 and leaves
        // the process grant in place.
        try
        {
            bool imageGranted = GrantImage(pid, sid!);
            // "already granted" only when neither the process nor the file got a new rule.
            output.WriteLine((granted || imageGranted) ? "granted" : "already granted");
            return 0;
        }
        catch (Exception reason) when (IsGrantFailure(reason))
        {
            error.WriteLine($"The process {pid} may be identified by {sid!.Value}, but its program file could not be given to it to read ({reason.GetType().Name}: {reason.Message}).");
            return ImageNotGranted;
        }
    }

    /// <summary>
    /// The failures <see cref="Run(string[], TextWriter, TextWriter)"/> turns into an exit code rather than
    /// letting them escape: the process, its program file or a security descriptor could not be reached.
    /// </summary>
    /// <param name="reason">What the grant threw.</param>
    private static bool IsGrantFailure(Exception reason) => reason is
        UnauthorizedAccessException or Win32Exception or InvalidOperationException or ArgumentException or IOException;

    /// <summary>
    /// Parses the argument as a SID.
    /// </summary>
    /// <param name="text">An argument off the command line.</param>
    /// <param name="sid">Where it went, if it is one.</param>
    /// <returns>Whether it is one at all.</returns>
    private static bool TryParseSid(string text, out SecurityIdentifier? sid)
    {
        // sid stays null on every false return.
        sid = null;

        // Only the SID form is accepted, not account names.
        if (!text.StartsWith("S-1-", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The prefix check does not validate the rest. "S-1-5-abc" passes it and is rejected here.
        try
        {
            sid = new SecurityIdentifier(text);
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Adds the right for the SID to the process, if the SID does not already hold it.
    /// </summary>
    /// <param name="pid">The process.</param>
    /// <param name="sid">The identity it is being given to read with.</param>
    /// <returns>True if the process's security descriptor now names it; false if it already did.</returns>
    /// <exception cref="Win32Exception">Opening the process was refused or failed.</exception>
    internal static bool Grant(int pid, SecurityIdentifier sid)
    {
        // Read the DACL and write it back; every ACE already there is kept.
        IntPtr handle = OpenProcess(ReadControl | WriteDac, false, pid);
        // OpenProcess returns zero on failure. The Win32 error is available only because the
        // import sets SetLastError.
        if (handle == IntPtr.Zero)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        // The handle is closed on leaving this method, including when reading or writing the
        // descriptor throws.
        using var process = new SafeProcessHandle((IntPtr)handle, ownsHandle: true);
        // Only the DACL is read. Save writes back only that section, so the owner and group are
        // left alone.
        var security = new ProcessSecurity(process);

        // Compared by SID: an allow rule that already carries the right makes this a no-op.
        foreach (AccessRule<ProcessRights> existing in security.GetAccessRules(true, false, typeof(SecurityIdentifier)))
        {
            // Only explicit rules are considered. A right held only by inheritance, or split
            // across rules, still gets a new explicit rule. Deny rules are not looked at.
            if (existing.AccessControlType == AccessControlType.Allow
                && sid.Equals(existing.IdentityReference)
                && (existing.Rights & ProcessRights.QueryLimitedInformation) == ProcessRights.QueryLimitedInformation)
            {
                return false;
            }
        }

        security.AddAccessRule(new AccessRule<ProcessRights>(sid, ProcessRights.QueryLimitedInformation, AccessControlType.Allow));
        security.Save(process);
        return true;
    }

    /// <summary>
    /// Adds the read rights in <see cref="ImageRights"/> to the process's own program file, for the SID.
    /// </summary>
    /// <param name="pid">The process whose program file it is.</param>
    /// <param name="sid">The identity it is being given to read with.</param>
    /// <returns>True if the file now names the SID with those rights; false if it already held them.</returns>
    /// <exception cref="InvalidOperationException">The path of the program file could not be read.</exception>
    /// <exception cref="Win32Exception">Opening the process was not allowed.</exception>
    /// <exception cref="IOException">The file's security descriptor could not be read or written.</exception>
    internal static bool GrantImage(int pid, SecurityIdentifier sid)
    {
        // ImageOf opens the process again. A refusal there throws Win32Exception, and a failed
        // path query becomes InvalidOperationException. Run turns both into exit code 4.
        FileInfo image = new(ImageOf(pid) ?? throw new InvalidOperationException($"The image of process {pid} could not be read."));

        // Only the DACL is read, so SetAccessControl writes back only the DACL.
        FileSecurity security = image.GetAccessControl(AccessControlSections.Access);

        // Compared by SID, with all the granted rights required.
        foreach (FileSystemAccessRule existing in security.GetAccessRules(true, false, typeof(SecurityIdentifier)))
        {
            // One explicit allow rule must carry every bit of ImageRights. Bits spread over
            // several rules do not count.
            if (existing.AccessControlType == AccessControlType.Allow
                && sid.Equals(existing.IdentityReference)
                && (existing.FileSystemRights & ImageRights) == ImageRights)
            {
                return false;
            }
        }

        security.AddAccessRule(new FileSystemAccessRule(sid, ImageRights, AccessControlType.Allow));
        image.SetAccessControl(security);
        return true;
    }

    /// <summary>
    /// The full path of the program file the process is running from.
    /// </summary>
    private static string? ImageOf(int pid)
    {
        IntPtr handle = OpenProcess(QueryLimitedInformation, false, pid);
        if (handle == IntPtr.Zero)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        using var process = new SafeProcessHandle((IntPtr)handle, ownsHandle: true);
        // 32768 characters holds the longest extended-length path plus its terminator.
        var buffer = new StringBuilder(32768);
        int size = buffer.Capacity;
        // size goes in as the buffer capacity in characters. It comes back as the characters
        // written, without the terminator.
        return QueryFullProcessImageNameW(process, 0, buffer, ref size) ? buffer.ToString(0, size) : null;
    }

    /// <summary>The process access rights this class grants.</summary>
    internal enum ProcessRights
    {
        /// <summary>
        /// The value is the Win32 access bit itself, so rules built from this enum write that exact
        /// mask into the ACE.
        /// </summary>
        QueryLimitedInformation = PeerQueryGrant.QueryLimitedInformation,
    }

    /// <summary>A process's security descriptor, read and written through its handle.</summary>
    private sealed class ProcessSecurity : ObjectSecurity<ProcessRights>
    {
        /// <summary>
        /// Not a container, so no inheritance flags apply. KernelObject reads the descriptor
        /// through the handle, which needs READ_CONTROL.
        /// </summary>
        internal ProcessSecurity(SafeHandle handle) : base(false, ResourceType.KernelObject, handle, AccessControlSections.Access)
        {
        }

        internal void Save(SafeHandle handle) => Persist(handle, AccessControlSections.Access);
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageNameW(
        SafeProcessHandle process, uint flags,
        StringBuilder path, ref int size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inheritHandle, int processId);
}
