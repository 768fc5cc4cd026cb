namespace ZaldaRen.DocumentEngine;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Common;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Data.Sqlite;

// ENGINE DISK-FULL DETECTION. The pipeline never trusts an exception message. A full disk is an ordinary event,
// and it has to reach the user as one plain sentence rather than a bank of error codes. This class recognizes the
// storage-level failures that mean "the disk is full" (SQLITE_FULL, ENOSPC, and Windows' disk-full error numbers).
// Detection is deterministic: it checks the exception chain's runtime type and its storage error code, never its
// text, so it behaves the same on every machine.
internal static class DiskSpace
{
    private const int WindowsHandleDiskFull = 39;
    private const int WindowsDiskFull = 112;
    private const int PosixNoSpace = 28;
    private const int SqliteFull = 13;
    private const int SqliteError = 1;
    private const int SqliteIoError = 10;

    internal const string Cause = "disk-full";

    internal const int StartFailureExitCode = 71;

    // The command name on the wire is internal to the tools (@@ ... @@). The sentence after it is what the user reads.
    internal const string StartFailureReport = "@@ENGINE-START-FAILED@@ cause=" + Cause + "\nThe disk is full, so ZaldaRen could not start. Free some space, then open ZaldaRen again.";

    // The free space below which a plain I/O or store failure is taken to have been caused by the full disk.
    internal const long NearlyNoneBytes = 128L * 1024 * 1024;

    // The sentence the user reads when a pass stopped because storage had no room left. Kept free of code,
    // file names and jargon: it says what happened and what to do about it.
    internal static string SentenceFor(Exception exception)
    {
        // A DiskFullException anywhere in the chain wins, and its fixed sentence is used. Every
        // other failure gets the generic save sentence.
        return Any(exception, failure => failure is DiskFullException)
            ? DiskFullException.Sentence
            : "The disk is full, so this couldn't be saved. Free some space, then try again.";
    }

    // Seam for the guarded-write tests: when set, FreeBytes asks it instead of the operating system, so a test can
    // plant any free-space figure, including a tiny growing one, without a real full disk.
    internal static Func<string, long?>? FreeBytesForTests { get; set; }

    // The free bytes on the volume that holds the given location. On Windows the path's root names the volume;
    // elsewhere the full path is asked. An unreadable location reports nothing rather than a guess.
    internal static long? FreeBytes(string path)
    {
        // The seam is read into a local once, so a test clearing it between the check and the call
        // cannot leave a null delegate.
        var dedicatedSeam = FreeBytesForTests;
        if (dedicatedSeam is not null)
        {
            return dedicatedSeam(path);
        }

        try
        {
            var full = Path.GetFullPath(path);
            var root = OperatingSystem.IsWindows() ? Path.GetPathRoot(full) : full;
            // An empty or missing root reports no figure rather than asking DriveInfo about the
            // wrong volume.
            return root is not null && root.Length > 0 ? new DriveInfo(root).AvailableFreeSpace : null;
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    // Seam for tests: when set, Volume asks it instead of working out the location's volume.
    internal static Func<string, string>? VolumeForTests { get; set; }

    // Which volume this location is on, as one stable answer for readings taken at different times. On Windows the
    // drive root is the answer; elsewhere the full path is. The trailing separator is dropped so two readings
    // compare as strings anywhere.
    internal static string Volume(string path)
    {
        // As with FreeBytes, the seam is read once into a local.
        var dedicatedVolume = VolumeForTests;
        if (dedicatedVolume is not null)
        {
            return dedicatedVolume(path);
        }

        var full = Path.GetFullPath(path);
        var root = OperatingSystem.IsWindows() ? Path.GetPathRoot(full) : null;
        return Path.TrimEndingDirectorySeparator(root is not null && root.Length > 0 ? root : full);
    }

    // One place owns what counts as a storage failure: the SQLite store, and the pass's own disk-full exception.
    internal static bool FromStore(Exception exception)
    {
        // Any SqliteException counts here, whatever its error code.
        return Any(exception, failure => failure is SqliteException || failure is DiskFullException);
    }

    // A confirmed storage-full result (SQLITE_FULL / ENOSPC / Windows disk-full codes: on Windows,
    // 39 = ERROR_HANDLE_DISK_FULL and 112 = ERROR_DISK_FULL), found anywhere in the exception chain. Codes are
    // checked, never message text. Windows I/O failures report HRESULTs, so the low word is compared together with
    // the Win32 facility.
    internal static bool SaysFull(Exception exception)
    {
        return Any(exception, failure =>
        failure is DiskFullException ||
        (failure is SqliteException sqlite && sqlite.SqliteErrorCode is SqliteFull) ||
        (failure is IOException io &&
            (OperatingSystem.IsWindows()
                ? ((io.HResult & 0xFFFF) is WindowsHandleDiskFull or WindowsDiskFull) && io.HResult >>> 16 is 0x8007 // SEVERITY_ERROR | FACILITY_WIN32
                : io.HResult is PosixNoSpace)) ||
        (failure is Win32Exception win32 &&
            ((win32.NativeErrorCode is WindowsHandleDiskFull or WindowsDiskFull) && OperatingSystem.IsWindows())));
    }

    // SaysFull's reading, or a plain I/O or store failure while the volume is nearly out of room, tested now rather
    // than once as a prelude: a command can lose space while it runs.
    internal static bool Caused(Exception exception, string path)
    {
        return SaysFull(exception) ||
            (Any(exception, failure =>
                failure is IOException and not FileNotFoundException and not DirectoryNotFoundException ||
                (failure is ExternalException and not DbException and not Win32Exception) ||
                (failure is SqliteException sqlite && sqlite.SqliteErrorCode is SqliteError or SqliteIoError)) &&
            FreeBytes(path) is { } free && free < NearlyNoneBytes);
    }

    // Whether a failure is to be reported as the full disk: a DiskFullException, or a failure that is not a plain
    // I/O failure, when the full disk caused it.
    internal static bool Hides(Exception exception, string path)
    {
        // A bare IOException is never hidden, even when the disk caused it. DiskFullException
        // derives from IOException, so it is let through by name.
        return (exception is DiskFullException || exception is not IOException) && Caused(exception, path);
    }

    private static bool Any(Exception exception, Func<Exception, bool> matches)
    {
        // A null exception matches nothing, so every caller answers false for it.
        if (exception is null)
        {
            return false;
        }

        var pending = new Stack<Exception>();
        pending.Push(exception);
        // The walk stops after 64 popped exceptions, so a chain deeper or wider than that answers
        // false even if a match lies further in. With an AggregateException, the last inner
        // exception pushed is the first one tested.
        for (var steps = 0; pending.Count > 0 && steps < 64; steps += 1)
        {
            var current = pending.Pop();
            if (matches(current))
            {
                return true;
            }

            if (current is AggregateException aggregate)
            {
                foreach (Exception inner in aggregate.InnerExceptions)
                {
                    pending.Push(inner);
                }
            }
            else if (current.InnerException is { } inner)
            {
                pending.Push(inner);
            }
        }

        return false;
    }
}

// Raised where a write could not finish because the disk is full. An IOException so that an existing catch for
// failures of that family still answers it, while the ones that classify first answer it the way they advertise.
internal sealed class DiskFullException : IOException
{
    internal const string Sentence = "The disk is full, so these files were not read and nothing was saved for them. Free some space, then try again.";

    public DiskFullException(Exception inner)
        : base(Sentence, inner)
    {
    }
}
