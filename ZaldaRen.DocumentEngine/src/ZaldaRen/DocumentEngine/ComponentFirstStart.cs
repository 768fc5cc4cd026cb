using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Measures, on the computer being measured, how long a component takes the first time it
/// is ever started there, so the moment of trust is not measured as a fault and reported
/// as one. Only the time of the first start is separated out. A second start that is also
/// slow is held to the usual limit.
///
/// What was built is not remembered as proved; each place records the time its own first
/// start took.
/// </summary>
internal static class ComponentFirstStart
{
    /// <summary>
    /// The most time a first start of an unproven build is given.
    /// </summary>
    internal static TimeSpan FirstStartLimit { get; set; } = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Where the record is kept. The data root is per-user, which is what makes
    /// the exception per-user as well, so no account is given free defence
    /// on another account's start.
    /// </summary>
    internal static string Directory { get; set; } = ZaldaRenPaths.DataRoot;

    internal const string FileName = "component-first-starts.json";

    private static readonly object Sync = new();

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    private static string FilePath => Path.Combine(Directory, FileName);

    /// <summary>
    /// Identifies the build of a component, from the files it is made of.
    ///
    /// A component that changed since the last start has not been proved on this computer,
    /// so it earns the exception again. One that has not changed has been proved, so it
    /// does not, and a slow component not working is reported the same as before.
    /// </summary>
    internal static string Identity(params string[] files)
    {
        var builder = new StringBuilder();

        foreach (string file in files)
        {
            if (string.IsNullOrWhiteSpace(file))
            {
                continue;
            }

            // The path is made absolute and upper-cased so relative and differently cased
            // spellings of one file give the same identity.
            string full = Path.GetFullPath(file);
            builder.Append(full.ToUpperInvariant()).Append('|');

            try
            {
                var info = new FileInfo(full);

                if (info.Exists)
                {
                    // Size and write time stand in for the content, so a rebuilt file at the same
                    // path gets a new identity without reading it.
                    builder.Append(info.Length).Append('|').Append(info.LastWriteTimeUtc.Ticks);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Without a stat the build is told apart by its path alone.
            }

            builder.Append('\n');
        }

        // The hash is cut to 32 hex characters, which is 128 bits of the SHA-256.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(builder.ToString()))).Substring(0, 32);
    }

    /// <summary>
    /// Whether this computer has already gone through a first start of this build.
    /// A build that has been proved earns no exception, ever again.
    /// </summary>
    internal static bool HasStarted(string identity)
    {
        lock (Sync)
        {
            return Load().ContainsKey(identity);
        }
    }

    /// <summary>
    /// The limit to use for this start: the usual one for a build that has been
    /// proved, and the first-start allowance for one that has not.
    /// </summary>
    internal static TimeSpan Limit(string identity, TimeSpan usual)
    {
        // The allowance never shortens a limit: with a usual limit of 15 minutes and a first-start
        // limit of 10, an unproven build still gets 15.
        return !HasStarted(identity) && FirstStartLimit > usual
            ? FirstStartLimit
            : usual;
    }

    /// <summary>Records that this build has had its first start, and says so in the log.</summary>
    internal static void Started(string component, string identity, TimeSpan measured, TimeSpan usual)
    {
        Dictionary<string, Entry> entries;

        lock (Sync)
        {
            // The record is reloaded under the lock so an entry written by another start since
            // this one began is not overwritten.
            entries = Load();

            if (entries.ContainsKey(identity))
            {
                // Another start of the service or the component, or a concurrent one,
                // got there first.
                return;
            }

            entries[identity] = new Entry(component, (long)measured.TotalMilliseconds, DateTimeOffset.UtcNow);

            try
            {
                System.IO.Directory.CreateDirectory(Directory);
                // Writing to a uniquely named temporary file and then moving it over the record
                // means a reader never sees a half-written file.
                string temporary = Path.Combine(Directory, $"{FileName}.{Guid.NewGuid():N}.tmp");
                File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(entries, Json));
                File.Move(temporary, FilePath, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Being unable to remember that this build has been proved does not stop
                // the work. It only means the exception is earned once more next time.
            }
        }

        // Every first start is kept, because what the envelope costs is only believed
        // where somebody measured it.
        EngineLog.Write($"First start of {EngineLogTerm.Word(component)} on this computer took {(long)measured.TotalMilliseconds} ms (usual limit {(long)usual.TotalMilliseconds} ms, first-start limit {(long)FirstStartLimit.TotalMilliseconds} ms).");
    }

    /// <summary>
    /// Keeps a failed first start in the log.
    /// </summary>
    internal static void FirstStartFailed(string component, TimeSpan measured, string reason)
    {
        // Always written, because this is what tells the operator a first start
        // is what stopped the work, rather than the software that has been set up.
        EngineLog.Write($"First start of {EngineLogTerm.Word(component)} on this computer did not become ready after {(long)measured.TotalMilliseconds} ms ({EngineLogTerm.Word(reason)}).");
    }

    /// <summary>
    /// Waits for a named component, granting the first start of an unproven build
    /// the allowance, and reports it once when the build is proved.
    /// </summary>
    internal static async Task WaitAsync(string component, string identity, TimeSpan usual, Func<TimeSpan, Task> wait)
    {
        // Proved or not is decided once here, before the wait, so a record written meanwhile does
        // not change the limit for this start.
        bool first = !HasStarted(identity);
        TimeSpan limit = first
            ? Limit(identity, usual)
            : usual;

        var clock = Stopwatch.StartNew();

        try
        {
            await wait(limit);
        }
        catch (Exception ex) when (first && ex is not OperationCanceledException)
        {
            // Kept, not only on a timeout, because slow is not the only way the
            // first start stops: one that fails sooner was just as much a first
            // start.
            FirstStartFailed(component, clock.Elapsed, ex.GetType().Name);
            throw;
        }

        if (first)
        {
            // Only a successful first wait records the build, so a failed first start earns the
            // allowance again next time.
            Started(component, identity, clock.Elapsed, usual);
        }
    }

    /// <summary>Forgets the record, so the next start of any build is treated as a first start.</summary>
    internal static void Reset()
    {
        lock (Sync)
        {
            try
            {
                File.Delete(FilePath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    private static Dictionary<string, Entry> Load()
    {
        try
        {
            string path = FilePath;

            // An oversized record is treated as empty rather than read, which means every build
            // counts as unproven again.
            if (!File.Exists(path) || new FileInfo(path).Length > MaxBytes)
            {
                return new Dictionary<string, Entry>(StringComparer.Ordinal);
            }

            var loaded = JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(path), Json);
            return loaded is null
                ? new Dictionary<string, Entry>(StringComparer.Ordinal)
                : new Dictionary<string, Entry>(loaded, StringComparer.Ordinal);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            return new Dictionary<string, Entry>(StringComparer.Ordinal);
        }
    }

    private const int MaxBytes = 1_000_000;

    internal sealed record Entry(string Component, long FirstStartMilliseconds, DateTimeOffset At);
}
