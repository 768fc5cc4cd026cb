using System.Diagnostics;
using System.Globalization;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Remembers, on disk, which engine started which child process, so that children left behind by an
/// engine that ended without closing them (a crash, a kill) can be ended by the next engine that
/// serves work. An engine counts as ended when its <see cref="EngineProcessMark"/> is gone; a child
/// is ended only when its process still has the start time recorded for it, so a process id the
/// system has since handed to another program is never touched.
/// </summary>
internal static class ChildProcessRegistry
{
    internal static string Folder { get; set; } = Path.Combine(ZaldaRenPaths.DataRoot, "children");

    /// <summary>Records a child this engine started.</summary>
    internal static void Record(Process child)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(EntryPath(Environment.ProcessId, child.Id),
                child.StartTime.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            EngineLog.Write($"A child process could not be recorded ({EngineLogTerm.Kind(exception)}).");
        }
    }

    /// <summary>Ends the recorded children of engines that have ended, and forgets them; returns how
    /// many were ended.</summary>
    internal static int ReapOrphansFromEndedEngines()
    {
        if (!Directory.Exists(Folder)) return 0;
        var reaped = 0;
        foreach (var entry in Directory.EnumerateFiles(Folder, "*-*"))
        {
            var name = Path.GetFileName(entry).Split('-');
            if (name.Length != 2 || !int.TryParse(name[0], NumberStyles.None, CultureInfo.InvariantCulture, out var engine)
                || !int.TryParse(name[1], NumberStyles.None, CultureInfo.InvariantCulture, out var child))
                continue;
            if (engine == Environment.ProcessId || EngineProcessMark.IsEngine(engine)) continue;
            try
            {
                var started = long.Parse(File.ReadAllText(entry).Trim(), NumberStyles.None, CultureInfo.InvariantCulture);
                using var process = Process.GetProcessById(child);
                if (process.StartTime.ToUniversalTime().Ticks == started)
                {
                    process.Kill(entireProcessTree: true);
                    reaped++;
                }
            }
            catch (Exception exception) when (exception is ArgumentException or InvalidOperationException
                or FormatException or OverflowException or System.ComponentModel.Win32Exception)
            {
                // The child has ended already, or cannot be read: there is nothing to end.
            }
            try { File.Delete(entry); } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
        if (reaped > 0) EngineLog.Write($"Ended {reaped} child process(es) left by engines that have ended.");
        return reaped;
    }

    private static string EntryPath(int engine, int child) =>
        Path.Combine(Folder, engine.ToString(CultureInfo.InvariantCulture) + "-" + child.ToString(CultureInfo.InvariantCulture));
}
