/*
 * Records how a field reader worker process ended or refused, and stops it. OwnExitCode and
 * ExitedBeforeTracking read process state, turning the filtered process-access exceptions into
 * null or false. Report and ReportRefusal write at most one log line per key per RepeatInterval,
 * carrying how many repeats were held back. Stop kills the worker and disposes it on every path.
 * Both throttles share one lock and write their logs outside it.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;
using ZaldaRen.CloudSemanticProtocol;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// How GLiNER and layout readers leave their worker and how exits and
/// refusals are recorded.
/// </summary>
internal static class FieldReaderWorkerExit
{
    internal const string Gliner = "GLiNER";
    internal const string Layout = "Layout field reader";
    /// <summary>
    /// Measured from the last logged line for a key, not from the last call, so a steady stream of
    /// repeats logs about once a minute.
    /// </summary>
    internal static readonly TimeSpan RepeatInterval = TimeSpan.FromMinutes(1);
    /// <summary>
    /// One lock guards both throttle maps; log writes happen after it is released.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Per reader label and exit code: the timestamp of the last logged line and how many matching
    /// calls were skipped since.
    /// </summary>
    private static readonly Dictionary<(string Reader, int Code), (long At, int Suppressed)> Written = [];
    private static readonly Dictionary<(string Reader, string? Error, string? Type), (long At, int Suppressed)>
        Refusals = [];

    /// <summary>
    /// The worker's own exit code, when it has already exited; null while the
    /// worker is alive or its state cannot be read.
    /// </summary>
    internal static int? OwnExitCode(Process? process, Exception error)
    {
        if (process is null) return null;
        try
        {
            // A closed pipe is the worker endeavouring to leave; give it a
            // moment before asking for its exit code.
            if (error is IOException && !process.HasExited) process.WaitForExit(500);
            return process.HasExited ? process.ExitCode : null;
        }
        catch (Exception exception) when (exception is
            InvalidOperationException or NotSupportedException or Win32Exception)
        {
            // These mean the state cannot be read, so the worker is treated as live and no code is
            // returned; any other exception type propagates.
            return null;
        }
    }

    internal static bool ExitedBeforeTracking(Process process)
    {
        try
        {
            return process.HasExited;
        }
        catch (Exception exception) when (exception is
            InvalidOperationException or NotSupportedException or Win32Exception)
        {
            // No process object to stop: the start has nothing left to kill.
            return false;
        }
    }

    /// <summary>Says once per minute what the worker exited with.</summary>
    internal static void Report(string reader, Exception error, int? exitCode)
    {
        // A live or unreadable worker, shown by a null code, is not reported at all.
        if (exitCode is not { } code) return;
        var gliner = reader == Gliner;
        int suppressed;
        lock (Gate)
        {
            // Any reader name other than GLiNER is throttled and logged as the layout reader.
            var key = (gliner ? Gliner : Layout, code);
            var now = Stopwatch.GetTimestamp();
            // Example: calls at 0s, 10s and 20s log once and count two suppressed. A call at 70s
            // logs again, reporting 2 similar not logged, and resets the count.
            if (Written.TryGetValue(key, out var last) &&
                Stopwatch.GetElapsedTime(last.At, now) < RepeatInterval)
            {
                Written[key] = (last.At, last.Suppressed + 1);
                return;
            }
            // Caps the map at 64 keys by dropping all history, so every key then logs on its next
            // call with zero suppressed.
            if (Written.Count >= 64) Written.Clear();
            // For a new key, TryGetValue leaves last at its default, so the count is zero.
            suppressed = last.Suppressed;
            Written[key] = (now, 0);
        }
        // MissingRuntimeComponent.IsLoaderExit decides whether the message adds a missing runtime
        // component.
        var missing = MissingRuntimeComponent.IsLoaderExit(code);
        if (gliner && missing)
        {
            EngineLog.Write($"GLiNER worker exited on its own after {EngineLogTerm.Kind(error)}, " +
                            $"exit code {code}, missing runtime component; {suppressed} similar not logged.");
            return;
        }
        if (gliner)
        {
            EngineLog.Write($"GLiNER worker exited on its own after {EngineLogTerm.Kind(error)}, " +
                            $"exit code {code}; {suppressed} similar not logged.");
            return;
        }
        if (missing)
        {
            EngineLog.Write($"Layout field reader worker exited on its own after {EngineLogTerm.Kind(error)}, " +
                            $"exit code {code}, missing runtime component; {suppressed} similar not logged.");
            return;
        }
        EngineLog.Write($"Layout field reader worker exited on its own after {EngineLogTerm.Kind(error)}, " +
                        $"exit code {code}; {suppressed} similar not logged.");
    }

    /// <summary>
    /// Says once per minute why the worker answered without its answer.
    /// </summary>
    internal static void ReportRefusal(string reader, JsonElement response)
    {
        try
        {
            var gliner = reader == Gliner;
            // Text yields null for a non-object response or for a missing or non-string property,
            // so a malformed answer still logs.
            var error = Text(response, "error");
            var errorType = Text(response, "errorType");
            int suppressed;
            lock (Gate)
            {
                // Keyed by the EngineLogTerm.Word text of error and errorType rather than by the
                // raw strings; this map has its own 64-key cap and reset.
                var key = (gliner ? Gliner : Layout, EngineLogTerm.Word(error).Text,
                    EngineLogTerm.Word(errorType).Text);
                var now = Stopwatch.GetTimestamp();
                if (Refusals.TryGetValue(key, out var last) &&
                    Stopwatch.GetElapsedTime(last.At, now) < RepeatInterval)
                {
                    Refusals[key] = (last.At, last.Suppressed + 1);
                    return;
                }
                if (Refusals.Count >= 64) Refusals.Clear();
                suppressed = last.Suppressed;
                Refusals[key] = (now, 0);
            }
            if (gliner)
                EngineLog.Write($"GLiNER worker answered that it could not read: " +
                                $"{EngineLogTerm.Word(error)}, failure type {EngineLogTerm.Word(errorType)}; {suppressed} similar not logged.");
            else
                EngineLog.Write($"Layout field reader worker answered that it could not read: " +
                                $"{EngineLogTerm.Word(error)}, failure type {EngineLogTerm.Word(errorType)}; {suppressed} similar not logged.");
        }
        catch (Exception)
        {
            // The log is the report, not the work; a refusal must always
            // still answer.
        }
    }

    private static string? Text(JsonElement response, string name) =>
        response.ValueKind == JsonValueKind.Object &&
        response.TryGetProperty(name, out var text) && text.ValueKind == JsonValueKind.String
            ? text.GetString()
            : null;

    internal static void Stop(string reader, Process process, Func<Process, bool>? confirmExit = null)
    {
        var gliner = reader == Gliner;
        try
        {
            // An already exited worker is not killed; it is only disposed below.
            if (!process.HasExited)
            {
                // Kills the whole tree so that child processes started by the worker do not
                // outlive it.
                process.Kill(entireProcessTree: true);
                // A supplied confirmExit replaces the five-second WaitForExit. Either one
                // returning false only logs; it does not throw.
                if (!(confirmExit?.Invoke(process) ?? process.WaitForExit(5000)))
                {
                    if (gliner)
                        EngineLog.Write($"GLiNER worker stop could not confirm process exit within five seconds.");
                    else
                        EngineLog.Write($"Layout field reader worker stop could not confirm process exit within five seconds.");
                }
            }
        }
        catch (Exception error)
        {
            // Any failure from HasExited, Kill or the wait ends here with its kind logged, so Stop
            // does not throw.
            if (gliner)
                EngineLog.Write($"GLiNER worker stop could not be completed: {EngineLogTerm.Kind(error)}.");
            else
                EngineLog.Write($"Layout field reader worker stop could not be completed: {EngineLogTerm.Kind(error)}.");
        }
        finally
        {
            try
            {
                // Disposal runs on every path, so callers must not use the process after Stop
                // returns.
                process.Dispose();
            }
            catch
            {
                // Disposal cannot rescue field reading; the logs above say what happened.
            }
        }
    }
}
