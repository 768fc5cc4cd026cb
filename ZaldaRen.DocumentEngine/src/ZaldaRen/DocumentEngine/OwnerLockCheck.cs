using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The check, made at startup, that this process was started by the owner holding the
/// lock file named in the environment.
///
/// The test does not trust what the lock file says alone. It first opens the file: while
/// another process holds it, the operating system refuses to share it, so an engine that
/// can open the file is not running under an owner.
/// </summary>
internal static class OwnerLockCheck
{
    /// <summary>
    /// The environment variable carrying the lock's path.
    /// </summary>
    internal const string LockVariable = "ZALDAREN_OWNER_LOCK";

    /// <summary>
    /// The environment variable carrying the owning process's identifier.
    /// </summary>
    internal const string PidVariable = "ZALDAREN_OWNER_PID";

    /// <summary>
    /// The exit code of a process that did not start because the check refused it.
    /// </summary>
    internal const int RefusedExitCode = 77;

    /// <summary>
    /// The suffix of the file beside the lock that is read for the owner's record when the
    /// lock itself cannot be read (<see cref="Verify"/>).
    /// </summary>
    internal const string InfoSuffix = ".info";

    /// <summary>
    /// The opening probe tells a held lock from a free one by these two HRESULTs.
    /// </summary>
    private const int SharingViolation = unchecked((int)0x80070020); // HRESULT_FROM_WIN32(ERROR_SHARING_VIOLATION)

    private const int LockViolation = unchecked((int)0x80070021); // HRESULT_FROM_WIN32(ERROR_LOCK_VIOLATION)

    /// <summary>
    /// Supplied in tests. The production source is <see cref="ThisComputer"/>.
    /// </summary>
    internal interface IProcesses
    {
        /// <summary>True while a process with that identifier is running.</summary>
        bool IsAlive(int processId);

        /// <summary>
        /// The identifier of the process that started this one, or <c>null</c> when that
        /// process is gone or was not running before this one.
        /// </summary>
        int? ParentOfThisProcess();
    }

    /// <summary>
    /// This computer's processes.
    /// </summary>
    internal static IProcesses ThisComputer => WindowsProcesses.Instance;

    /// <summary>
    /// Verifies against the environment. With neither variable set nothing is required and
    /// the engine runs for its own use.
    /// </summary>
    internal static Result FromEnvironment()
        => Verify(Environment.GetEnvironmentVariable(LockVariable), Environment.GetEnvironmentVariable(PidVariable), ThisComputer);

    internal static Result Verify(string? lockPath, string? ownerPid, IProcesses processes)
    {
        bool hasLock = !string.IsNullOrWhiteSpace(lockPath);
        bool hasPid = !string.IsNullOrWhiteSpace(ownerPid);
        // An engine started without an owner is not required to pass the check.
        if (!hasLock && !hasPid) { return new Result(false, null); }
        if (!hasLock || !hasPid)
        {
            return Refuse($"{LockVariable} and {PidVariable} must be given together; only {(hasLock ? LockVariable : PidVariable)} was.");
        }

        // NumberStyles.None rejects signs, spaces and separators, so only plain digits parse.
        if (!int.TryParse(ownerPid, NumberStyles.None, CultureInfo.InvariantCulture, out int processId) || processId <= 0)
        {
            return Refuse($"{PidVariable} is not a process id.");
        }

        if (!File.Exists(lockPath))
        {
            return Refuse($"the ownership lock {lockPath} does not exist.");
        }

        // The handle is closed again at once and holds no claim of its own.
        try
        {
            // FileShare.None succeeds only when no other process has the file open, which means no
            // owner holds it.
            using (File.Open(lockPath, FileMode.Open, FileAccess.Read, FileShare.None))
            { }
            // A lock that could be opened exclusively proves no owner is running.
            return Refuse($"the ownership lock {lockPath} is not held by any process.");
        }
        catch (IOException ex) when (ex.HResult == SharingViolation || ex.HResult == LockViolation)
        {
            // Opening with FileShare.None fails this way only while another process has the
            // file open or locked: the lock is held.
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Refuse($"the ownership lock {lockPath} could not be tested ({ex.GetType().Name}).");
        }

        // The later messages name the file the owner was read from, which may be the record beside
        // the lock.
        string locked = lockPath;
        (bool broken, int? heldBy) = ReadRecord(locked);
        // A held lock is often unreadable to others, so an unreadable record falls back to the
        // companion file.
        if (broken)
        {
            // A lock whose bytes cannot be read while held may have its owner's record beside it.
            locked = lockPath + InfoSuffix;
            (broken, heldBy) = ReadRecord(locked);
            if (broken)
            {
                return Refuse($"the ownership lock {lockPath} is held, but its owner's record cannot be read while it is held and there is none beside it ({Path.GetFileName(locked)}), so the owner cannot be verified.");
            }
        }

        if (heldBy is not { } held)
        {
            return Refuse($"{locked} does not record its owner's process id.");
        }

        // The pid must match the lock's record, or the environment could name any running process.
        if (held != processId)
        {
            return Refuse($"the ownership lock {locked} belongs to process {held}, not to process {processId} named in {PidVariable}.");
        }

        if (!processes.IsAlive(processId))
        {
            return Refuse($"the owner, process {processId}, is not running.");
        }

        // Being alive is not enough: the owner must also be this process's parent.
        int? parentId = processes.ParentOfThisProcess();
        if (parentId != processId)
        {
            string parentage = parentId is { } parent ? $"process {parent} did" : "its parent is gone";
            return Refuse($"the owner, process {processId}, did not start this engine ({parentage}).");
        }

        return new Result(true, null);
    }

    /// <summary>
    /// The owning pid a record holds, and whether the record could be read at all.
    /// Unparseable content is read, but records no owner.
    /// </summary>
    private static (bool Broken, int? Pid) ReadRecord(string path)
    {
        try
        {
            using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using JsonDocument document = JsonDocument.Parse(stream);
            // A pid that is missing, not an integer, or not positive counts as no owner recorded.
            if (document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("pid", out JsonElement pid)
                && pid.TryGetInt32(out int processId) && processId > 0)
            {
                return (false, processId);
            }

            return (false, null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Broken means the file could not be opened or read, as opposed to read but
            // unparsable.
            return (true, null);
        }
        catch (JsonException)
        {
            return (false, null);
        }
    }

    /// <summary>
    /// Every refusal comes from a case where an owner was required.
    /// </summary>
    private static Result Refuse(string reason)
        => new(true, "ZaldaRen document engine: refusing to serve requests: " + reason);

    internal sealed record Result(bool Required, string? Refusal)
    {
        /// <summary>Whether this process may go on to serve requests.</summary>
        internal bool Allowed => Refusal is null;
    }

    /// <summary>
    /// This computer's processes, with the parent read from the process's own basic
    /// information.
    /// </summary>
    private sealed class WindowsProcesses : IProcesses
    {
        internal static readonly WindowsProcesses Instance = new();

        public bool IsAlive(int processId)
        {
            try
            {
                using Process process = Process.GetProcessById(processId);
                // A process can keep its identifier after exiting for as long as something
                // holds a handle to it.
                try { return !process.HasExited; }
                catch (Win32Exception) { return true; } // not allowed to ask: it exists
            }
            catch (ArgumentException) { return false; } // no such process
            catch (InvalidOperationException) { return false; }
        }

        public int? ParentOfThisProcess()
        {
            using Process self = Process.GetCurrentProcess();

            ProcessBasicInformation info = default;
            // Information class 0 asks for basic information, whose field
            // InheritedFromUniqueProcessId holds the parent's pid.
            int status = NtQueryInformationProcess(self.Handle, 0, ref info, Marshal.SizeOf<ProcessBasicInformation>(), out _); // ProcessBasicInformation
            if (status != 0)
            {
                return null;
            }

            int pid = (int)info.InheritedFromUniqueProcessId;

            // A process started after this one has only reused the parent's identifier.
            try
            {
                using Process parent = Process.GetProcessById(pid);
                // A parent that started later than this process cannot have launched it, so its
                // pid has been reused.
                return parent.StartTime <= self.StartTime ? pid : null;
            }
            catch (ArgumentException) { return null; }
            catch (InvalidOperationException) { return null; }
            catch (Win32Exception) { return pid; }
        }

        [DllImport("ntdll.dll")]
        private static extern int NtQueryInformationProcess(nint process, int informationClass, ref ProcessBasicInformation information, int length, out int returnLength);

        /// <summary>
        /// Field order and nint widths must follow the native layout, or the parent pid would be
        /// read from the wrong offset.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct ProcessBasicInformation
        {
            public nint ExitStatus;
            public nint PebBaseAddress;
            public nint AffinityMask;
            public nint BasePriority;
            public nint UniqueProcessId;
            public nint InheritedFromUniqueProcessId;
        }
    }
}
