using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.Win32.SafeHandles;

namespace ZaldaRen.DocumentEngine;

internal sealed record SupportDatabaseSnapshotResult(
    string FilePath,
    long Bytes,
    long Pages,
    int PageSize,
    long DurationMilliseconds,
    SupportCloudExportsCopy CloudExports);

internal sealed record SupportCloudExportsCopy(
    bool Included,
    string? FilePath,
    long? Bytes,
    string? Reason);

// Says why a copy was refused, in a sentence the operator can act on.
internal sealed class SupportDatabaseCopyRefusedException : InvalidOperationException
{
    public SupportDatabaseCopyRefusedException(string sentence)
        : base(sentence)
    {
    }
}

// Writes a self-contained copy of the local ZaldaRen database for field support: the
// store itself, and the Cloud Exports waiting file when one exists.
internal static partial class SupportDatabaseSnapshot
{
    internal const string Command = "support-database-snapshot";
    internal const string StopCommand = "support-database-snapshot-stop";
    internal const string StoreFileName = "zaldaren.db";
    internal const string CloudExportsFileName = "cloud-exports.db";

    // 2048 pages, copied 4 pages a millisecond, is about half a second of the engine's one
    // queue before each pause.
    private const int PagesPerStep = 2048;

    // A write that would leave the drive this short of free space is refused before it starts.
    private const long FreeSpaceMargin = 16L * 1024 * 1024;

    // The same ceiling the cloud export path keeps: the engine builds without the long-path
    // manifest, so .NET's own 260-character limit applies to a destination it cannot free.
    private const int MaximumPathLength = 210;

    // Only one copy runs; manual support use never needs two.
    private static int _running;

    internal static readonly TimeSpan TimeLimit = TimeSpan.FromMinutes(55);

    // The engine is stopping: an operator copy that has not finished is cancelled. Shutdown
    // only ASKS (Cancel) — it never waits for the write.
    private static readonly CancellationTokenSource EngineStopping = new();

    // A stop asked for this close before a copy takes its turn still stops that copy; an
    // older ask is treated as stale.
    internal static readonly TimeSpan StopReach = TimeSpan.FromSeconds(2);
    private static readonly object StopGate = new();
    private static CancellationTokenSource? _copyStop;
    private static long _stopAskedAt;
    private static bool _stopAsked;

    internal static bool Stop()
    {
        // The same lock as Write's registration, so an ask can never fall between a copy starting
        // and becoming stoppable.
        lock (StopGate)
        {
            if (_copyStop is null)
            {
                // The ask can arrive before this copy has started; the copy then stops at
                // once if the ask is still within reach of its start.
                _stopAsked = true;
                _stopAskedAt = Stopwatch.GetTimestamp();
                // False tells the caller no copy was running at this moment; the ask may still
                // stop one that starts within the reach.
                return false;
            }

            // Cancel runs registered callbacks, which can throw AggregateException; the stop still
            // counts as delivered.
            try
            {
                _copyStop.Cancel();
            }
            catch (AggregateException)
            {
            }

            return true;
        }
    }

    internal static void StopForShutdown()
    {
        // Only the ask — the engine's exit does not wait for a copy to finish.
        try
        {
            EngineStopping.Cancel();
        }
        catch (AggregateException)
        {
        }
    }

    /// <summary>
    /// LongRunning gives the copy its own thread, since it blocks for up to the time limit. Only
    /// the shutdown token is passed in; operator stops go through Stop.
    /// </summary>
    internal static Task<SupportDatabaseSnapshotResult> RunAsync(string dataRoot, string target) =>
        Task.Factory.StartNew(
            () => Write(dataRoot, target, TimeLimit, EngineStopping.Token),
            CancellationToken.None,
            TaskCreationOptions.LongRunning,
            TaskScheduler.Default);

    internal static SupportDatabaseSnapshotResult Write(
        string dataRoot,
        string target,
        TimeSpan timeLimit,
        CancellationToken cancellation,
        Action<long>? afterStepForTests = null)
    {
        // The flag is taken before anything else and released only in the finally, so a refused
        // second caller never touches the first copy's state.
        if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
        {
            throw new SupportDatabaseCopyRefusedException(
                "A database copy is already being written. Try again when it has finished.");
        }

        var timer = Stopwatch.StartNew();
        // The linked source joins the caller's token with operator stops; it is disposed only
        // after the finally clears _copyStop, so Stop never cancels a disposed source.
        using var operation = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        cancellation = operation.Token;
        try
        {
            lock (StopGate)
            {
                // Registered under the lock, so Stop either sees this source and cancels it or
                // records an ask that is read just below.
                _copyStop = operation;
                // A stop that arrived while no copy was registered still applies if it is under
                // two seconds old; an older one is dropped, so a stale ask cannot cancel a later
                // copy.
                if (_stopAsked && Stopwatch.GetElapsedTime(_stopAskedAt) < StopReach)
                {
                    operation.Cancel();
                }

                // Cleared whether or not it applied, so one ask never reaches a second copy.
                _stopAsked = false;
            }

            var destination = ValidatedTarget(dataRoot, target);
            var source = Path.Combine(dataRoot, StoreFileName);
            if (!File.Exists(source))
            {
                throw new SupportDatabaseCopyRefusedException(
                    "This workstation has no ZaldaRen database to copy yet.");
            }

            var (bytes, pages, pageSize) = Copy(
                source,
                destination,
                timer,
                timeLimit,
                cancellation,
                afterStepForTests);
            var cloudExports = CopyCloudExports(
                dataRoot,
                destination,
                timer,
                timeLimit,
                cancellation);
            timer.Stop();
            EngineLog.Write(
                $"Support database copy written: {pages} pages, {bytes} bytes in {timer.ElapsedMilliseconds} ms; cloud exports {EngineLogTerm.Word(cloudExports.Included ? "included" : cloudExports.Reason)}.");
            return new SupportDatabaseSnapshotResult(
                destination,
                bytes,
                pages,
                pageSize,
                timer.ElapsedMilliseconds,
                cloudExports);
        }
        catch (Exception error) when (error is not SupportDatabaseCopyRefusedException)
        {
            EngineLog.Write(
                $"Support database copy stopped after {timer.ElapsedMilliseconds} ms: {EngineLogTerm.Kind(error)}.");
            throw error switch
            {
                TimeoutException => new InvalidOperationException(
                    "The database copy took too long and was stopped.", error),
                OperationCanceledException => new InvalidOperationException(
                    "The database copy was stopped before it finished.", error),
                SqliteException sqlite => new InvalidOperationException(
                    $"The database copy could not be written (SQLite error {sqlite.SqliteErrorCode}).",
                    error),
                UnauthorizedAccessException unauthorized => new InvalidOperationException(
                    "The database copy could not be written: that folder does not allow it.",
                    unauthorized),
                _ => new InvalidOperationException(
                    "The database copy could not be written to that folder.", error),
            };
        }
        finally
        {
            lock (StopGate)
            {
                _copyStop = null;
            }

            // Released last, after the stop registration is cleared, so the next copy never finds
            // this one's source.
            Volatile.Write(ref _running, 0);
        }
    }

    private static SupportCloudExportsCopy CopyCloudExports(
        string dataRoot,
        string storeTarget,
        Stopwatch timer,
        TimeSpan timeLimit,
        CancellationToken cancellation)
    {
        var source = Path.Combine(dataRoot, CloudExportsFileName);
        if (!File.Exists(source))
        {
            // "none", "failed" and "target-exists" are the reasons the result and the log carry
            // when the file is not included.
            return new SupportCloudExportsCopy(false, null, null, "none");
        }

        // The store target always ends in ".db", so dropping its last two characters keeps the
        // dot: "D:\Cases\ws12.db" becomes "D:\Cases\ws12.cloud-exports.db", next to the store
        // copy.
        var destination = storeTarget[..^2] + CloudExportsFileName;
        // The store target was held to the ceiling, but the added name can push the pair past it;
        // the report then says "failed" instead of throwing.
        if (destination.Length > MaximumPathLength)
        {
            return new SupportCloudExportsCopy(false, null, null, "failed");
        }

        // Like the store copy, this file never replaces anything already there, but its absence is
        // reported rather than refused.
        if (File.Exists(destination) || Directory.Exists(destination))
        {
            return new SupportCloudExportsCopy(false, null, null, "target-exists");
        }

        try
        {
            var (bytes, _, _) = Copy(source, destination, timer, timeLimit, cancellation);
            return new SupportCloudExportsCopy(true, destination, bytes, null);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // A local waiting file that cannot be copied never fails the store copy; the
            // report says why the file is absent.
            EngineLog.Write(
                $"Support database copy: cloud exports not included after {EngineLogTerm.Kind(error)}.");
            return new SupportCloudExportsCopy(false, null, null, "failed");
        }
    }

    /// <summary>
    /// Copies one SQLite file page by page through SQLite's online backup, PagesPerStep pages a
    /// step with a pause between steps, from a read snapshot of the source, into a new file that
    /// never replaces one already there. Returns the bytes written, the pages and the page size.
    /// </summary>
    private static (long Bytes, long Pages, int PageSize) Copy(
        string source,
        string destination,
        Stopwatch timer,
        TimeSpan timeLimit,
        CancellationToken cancellation,
        Action<long>? afterStepForTests = null)
    {
        if (File.Exists(destination) || Directory.Exists(destination))
        {
            throw new SupportDatabaseCopyRefusedException(
                "Something with that name is already in that folder; choose a new file name for the copy.");
        }

        using var from = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = source,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false,
        }.ToString());
        from.Open();
        using var snapshot = from.BeginTransaction(deferred: true);
        var pageSize = (int)Scalar(from, snapshot, "PRAGMA page_size");
        var pages = Scalar(from, snapshot, "PRAGMA page_count");
        RequireFreeSpace(destination, pages * pageSize);

        var written = false;
        try
        {
            using (var to = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = destination,
                Mode = SqliteOpenMode.ReadWriteCreate,
                Pooling = false,
            }.ToString()))
            {
                to.Open();
                var backup = SQLitePCL.raw.sqlite3_backup_init(to.Handle, "main", from.Handle, "main");
                try
                {
                    while (true)
                    {
                        cancellation.ThrowIfCancellationRequested();
                        if (timer.Elapsed > timeLimit)
                        {
                            throw new TimeoutException();
                        }

                        var step = SQLitePCL.raw.sqlite3_backup_step(backup, PagesPerStep);
                        afterStepForTests?.Invoke(
                            SQLitePCL.raw.sqlite3_backup_pagecount(backup) - SQLitePCL.raw.sqlite3_backup_remaining(backup));
                        if (step == SQLitePCL.raw.SQLITE_DONE)
                        {
                            break;
                        }

                        if (step is not (SQLitePCL.raw.SQLITE_OK or SQLitePCL.raw.SQLITE_BUSY or SQLitePCL.raw.SQLITE_LOCKED))
                        {
                            SqliteException.ThrowExceptionForRC(step, to.Handle);
                        }

                        // The pause lets the engine's own queue run between steps.
                        cancellation.WaitHandle.WaitOne(TimeSpan.FromMilliseconds(50));
                    }
                }
                finally
                {
                    SQLitePCL.raw.sqlite3_backup_finish(backup);
                }
            }

            written = true;
            return (new FileInfo(destination).Length, pages, pageSize);
        }
        finally
        {
            // A copy cut short leaves no half-written file behind.
            if (!written)
            {
                try { File.Delete(destination); }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
            }
        }
    }

    private static void Execute(SqliteConnection connection, SqliteTransaction transaction, string sql)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    private static long Scalar(SqliteConnection connection, SqliteTransaction transaction, string sql)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        // Invariant culture so the count is read the same whatever the workstation's locale.
        return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    // Refuses when a fixed drive's free space is known to be too short for the copy plus
    // the margin; a root that cannot be measured is not checked.
    private static void RequireFreeSpace(string target, long bytes)
    {
        long available;
        try
        {
            var root = Path.GetPathRoot(target);
            // Only a drive-letter root such as "C:\" has three characters with a colon second; UNC
            // shares are skipped rather than measured.
            if (root == null || root.Length != 3 || root[1] != ':')
            {
                return; // a UNC or relative root has no fixed drive to measure
            }

            available = new DriveInfo(root).AvailableFreeSpace;
        }
        catch (Exception error) when (
            error is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return; // the root could not be measured
        }

        // For example a 500 MB copy needs at least 516 MB free on that drive.
        if (available < bytes + FreeSpaceMargin)
        {
            throw new SupportDatabaseCopyRefusedException(
                "There is not enough free space in that folder for a copy of the database.");
        }
    }

    internal static string ValidatedTarget(string dataRoot, string target)
    {
        // Checked before any other parsing, so a long path gets the specific sentence rather than
        // the general one.
        if (target is { Length: > MaximumPathLength })
        {
            throw new SupportDatabaseCopyRefusedException(
                "That path is too long for a database copy. Use a folder with a shorter name.");
        }

        // Full paths only: a relative path would resolve against the current working
        // directory and a "/" form would normalize silently. A verbatim "\\?\" path would
        // resolve exactly, but it would be written back into the response unprefixed.
        if (string.IsNullOrWhiteSpace(target)
            || target.IndexOf('\0') >= 0
            || target.Contains('/')
            || target.StartsWith(@"\\?\", StringComparison.Ordinal)
            || target.StartsWith(@"\\.\", StringComparison.Ordinal)
            || !Path.IsPathFullyQualified(target)
            || !target.EndsWith(
                ".db",
                StringComparison.OrdinalIgnoreCase))
        {
            throw new SupportDatabaseCopyRefusedException(
                "The database copy needs the full path of a new file ending in .db.");
        }

        string full;
        try
        {
            full = Path.GetFullPath(target);
        }
        catch (Exception error) when (
            error is ArgumentException or NotSupportedException or PathTooLongException)
        {
            throw new SupportDatabaseCopyRefusedException(
                "The database copy needs the full path of a new file ending in .db.");
        }

        // GetFullPath normalizes; a differing result would write somewhere the operator did
        // not name. A file literally named after the extension has no name of its own.
        if (!full.Equals(target, StringComparison.Ordinal) || Path.GetFileName(full).Length <= 3)
        {
            throw new SupportDatabaseCopyRefusedException(
                "The database copy needs the full path of a new file ending in .db.");
        }

        var directory = Path.GetDirectoryName(full);
        if (directory is null || !Directory.Exists(directory))
        {
            throw new SupportDatabaseCopyRefusedException(
                "The folder for the database copy does not exist.");
        }

        if (File.Exists(full) || Directory.Exists(full))
        {
            throw new SupportDatabaseCopyRefusedException(
                "A file with that name already exists. The database copy never replaces a file.");
        }

        // A copy must not land inside the live data folder. The comparison also runs on the
        // resolved directories, so a directory junction or symlink that resolves inside the
        // data root is refused just like a literal path.
        var dataFull = Path.GetFullPath(dataRoot);
        // The literal check catches paths under the data root as typed; the resolved check follows
        // junctions and symlinks on both sides. ResolvedDirectory throws IOException when a folder
        // cannot be opened, and that reaches the caller as a rewrapped failure, not a refusal.
        if (IsInside(full, dataFull) || IsInside(ResolvedDirectory(directory), ResolvedDirectory(dataFull)))
        {
            throw new SupportDatabaseCopyRefusedException(
                "The database copy cannot be written inside ZaldaRen's own data folder.");
        }

        return full;
    }

    private static bool IsInside(string candidate, string root)
    {
        // Trimming the separator and then appending one means "C:\Data" matches "C:\Data\x.db" but
        // not "C:\DataOld\x.db".
        var prefix = root.TrimEnd('\\');
        return candidate.Equals(prefix, StringComparison.OrdinalIgnoreCase)
            || candidate.StartsWith(prefix + "\\", StringComparison.OrdinalIgnoreCase);
    }

    private const int FileFlagBackupSemantics = 0x0200_0000;

    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(
        string fileName,
        int desiredAccess,
        FileShare shareMode,
        IntPtr securityAttributes,
        FileMode creationDisposition,
        int flagsAndAttributes,
        IntPtr templateFile);

    [DllImport("kernel32.dll", EntryPoint = "GetFinalPathNameByHandleW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetFinalPathNameByHandle(SafeFileHandle file, StringBuilder filePath, uint filePathLength, uint flags);

    private static string ResolvedDirectory(string directory)
    {
        // Backup semantics is needed to open a directory handle at all; zero access asks only for
        // the handle, and full sharing keeps it from blocking the live engine.
        using var file = CreateFile(directory, 0, FileShare.Read | FileShare.Write | FileShare.Delete,
            IntPtr.Zero, FileMode.Open, FileFlagBackupSemantics, IntPtr.Zero);
        if (file.IsInvalid)
        {
            throw new IOException("The folder could not be opened.", new Win32Exception(Marshal.GetLastWin32Error()));
        }

        var size = 512u;
        // The first try uses 512 characters; when the result does not fit, the returned length is
        // the size needed, so the loop retries once with that plus the terminator, up to 32768.
        while (size <= 32768u)
        {
            var path = new StringBuilder((int)size);
            var length = GetFinalPathNameByHandle(file, path, size, 0);
            if (length == 0)
            {
                throw new IOException("The folder could not be resolved.", new Win32Exception(Marshal.GetLastWin32Error()));
            }

            // A returned length below the buffer size is the string length without the terminator,
            // meaning the path fit.
            if (length < size)
            {
                // The trailing separator is trimmed so a drive root compares the same way as any
                // other directory in IsInside.
                return path.ToString().TrimEnd('\\');
            }

            size = length + 1;
        }

        throw new IOException("The folder resolved to an unsupported length.");
    }
}

// The engine host's snapshot service; it hands each call to SupportDatabaseSnapshot.
internal sealed class DesktopSupportDatabaseSnapshot : ISupportDatabaseSnapshot
{
    public async Task<object> RunAsync(string dataRoot, string target) =>
        await SupportDatabaseSnapshot.RunAsync(dataRoot, target);

    public bool Stop() => SupportDatabaseSnapshot.Stop();

    public void StopForShutdown() => SupportDatabaseSnapshot.StopForShutdown();
}
