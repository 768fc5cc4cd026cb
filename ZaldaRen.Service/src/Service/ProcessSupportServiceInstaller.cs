using System.Diagnostics;

namespace ZaldaRen.Service;

/// <summary>Installs the support service by running its program's own install with the handoff.</summary>
internal sealed class ProcessSupportServiceInstaller : ISupportServiceInstaller
{
    /// <summary>The program's exit code; -1 when it did not end within the wait (it is then ended).</summary>
    public int Install(string executable, string handoffFile, TimeSpan wait)
    {
        var start = new ProcessStartInfo(executable) { UseShellExecute = false, CreateNoWindow = true };
        foreach (var argument in new[] { "install", "--handoff", handoffFile }) start.ArgumentList.Add(argument);
        using var process = Process.Start(start) ?? throw new InvalidOperationException(executable + " could not be started.");
        if (process.WaitForExit(wait)) return process.ExitCode;
        process.Kill(entireProcessTree: true);
        return -1;
    }
}
