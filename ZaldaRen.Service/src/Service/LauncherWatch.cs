using System.Diagnostics;
using System.Globalization;

namespace ZaldaRen.Service;

/// <summary>The window that started a person's-side verb: when it goes away, so does the verb.</summary>
internal static class LauncherWatch
{
    /// <summary>The launcher's process id from <c>--stop-with</c>, or null when none was named.</summary>
    /// <exception cref="ArgumentException">It is not a process id.</exception>
    internal static int? Launcher(string? stopWith) =>
        stopWith is null
            ? null
            : int.TryParse(stopWith, NumberStyles.None, CultureInfo.InvariantCulture, out var pid) && pid > 0
                ? pid
                : throw new ArgumentException("--stop-with needs a process id. Got: " + stopWith);

    /// <summary>A token cancelled when the launcher has ended (or is not there), after which
    /// <paramref name="gone"/> runs.</summary>
    internal static CancellationToken Watch(int pid, Action gone)
    {
        var stop = new CancellationTokenSource();
        Process? launcher = null;
        try { launcher = Process.GetProcessById(pid); }
        catch (ArgumentException) { }
        _ = Task.Run(async () =>
        {
            if (launcher is not null) await launcher.WaitForExitAsync();
            stop.Cancel();
            gone();
        });
        return stop.Token;
    }
}
