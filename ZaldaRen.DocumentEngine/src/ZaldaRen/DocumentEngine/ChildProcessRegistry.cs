using System.Diagnostics;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Finds the engine's own worker processes (the barcode and export maintenance helpers this same
/// executable runs in a worker mode) that an engine which has since ended left behind, and ends
/// them. On Windows the helpers sit in the engine's kill-on-close job
/// (<see cref="ChildProcessLifetime"/>), so Windows ends them with their engine; where there are no
/// job objects, a helper whose parent is gone has been re-parented and is found here.
/// </summary>
internal static class ChildProcessRegistry
{
    /// <summary>The command-line switches that mark a process as one of the engine's helpers.</summary>
    private static readonly string[] WorkerSwitches = ["--barcode-worker", "--export-maintenance-worker"];

    /// <summary>Ends every helper of this executable whose engine has ended; returns how many were ended.</summary>
    internal static int ReapOrphansFromEndedEngines()
    {
        if (!OperatingSystem.IsLinux())
        {
            return 0;
        }
        int own = Environment.ProcessId;
        string? executable = Environment.ProcessPath;
        if (string.IsNullOrEmpty(executable))
        {
            return 0;
        }
        int reaped = 0;
        foreach (var directory in Directory.EnumerateDirectories("/proc"))
        {
            if (!int.TryParse(Path.GetFileName(directory), out int pid) || pid == own)
            {
                continue;
            }
            try
            {
                string[] arguments = File.ReadAllText(Path.Combine(directory, "cmdline")).Split('\0', StringSplitOptions.RemoveEmptyEntries);
                if (arguments.Length == 0 || !arguments.Any(argument => WorkerSwitches.Contains(argument, StringComparer.OrdinalIgnoreCase)))
                {
                    continue;
                }
                // The helper must be this executable (or the host running this assembly).
                string image = Path.GetFullPath(File.ResolveLinkTarget(Path.Combine(directory, "exe"), true)?.FullName ?? "");
                bool ours = string.Equals(image, Path.GetFullPath(executable), StringComparison.Ordinal)
                    || arguments.Any(argument => argument.EndsWith("ZaldaRen.DocumentEngine.dll", StringComparison.OrdinalIgnoreCase));
                if (!ours || ParentIsAlive(directory))
                {
                    continue;
                }
                using var process = Process.GetProcessById(pid);
                process.Kill(entireProcessTree: true);
                reaped++;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException
                or InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                // A process that ended meanwhile, or one this user cannot see, is left alone.
            }
        }
        if (reaped > 0)
        {
            EngineLog.Write($"Ended {reaped} helper process(es) left by an engine that has ended.");
        }
        return reaped;
    }

    /// <summary>Whether the process's parent is still an engine: a helper whose engine died is
    /// re-parented to init (1) or to a subreaper that is not this executable.</summary>
    private static bool ParentIsAlive(string directory)
    {
        string stat = File.ReadAllText(Path.Combine(directory, "stat"));
        // The command name sits in parentheses and may hold spaces; the fields after it start
        // with the state and then the parent id.
        string[] fields = stat[(stat.LastIndexOf(')') + 2)..].Split(' ');
        if (fields.Length < 2 || !int.TryParse(fields[1], out int parent) || parent <= 1)
        {
            return false;
        }
        try
        {
            string[] parentArguments = File.ReadAllText($"/proc/{parent}/cmdline").Split('\0', StringSplitOptions.RemoveEmptyEntries);
            return parentArguments.Any(argument => argument.Contains("ZaldaRen.DocumentEngine", StringComparison.OrdinalIgnoreCase));
        }
        catch (IOException)
        {
            return false;
        }
    }
}
