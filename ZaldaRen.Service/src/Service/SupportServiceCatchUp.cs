using System.ComponentModel;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text.Json;

namespace ZaldaRen.Service;

/// <summary>
/// Bringing the installed support agent into step with this version's copy. The service may
/// not replace it itself; it starts the updater (LocalSystem), which catches the agent up as it
/// starts (<see cref="AtUpdaterStart"/>). The same copy is asked for at most three times.
/// </summary>
internal static class SupportServiceCatchUp
{
    internal enum Outcome { NotNeeded, Asked, AskedBefore, UpdaterBusy, Failed }

    /// <summary>How long the updater gets to start and run.</summary>
    internal static readonly TimeSpan UpdaterWait = TimeSpan.FromMinutes(2);

    /// <summary>How often the updater's state is looked at meanwhile.</summary>
    internal static readonly TimeSpan Poll = TimeSpan.FromSeconds(2);

    /// <summary>How long an idle updater gets to stop once asked to.</summary>
    internal static readonly TimeSpan EndIdleFor = TimeSpan.FromSeconds(15);

    internal const int MostAsks = 3;
    internal const string AskedName = "support-catch-up.json";

    private sealed record Asked(string About, int Times);

    /// <summary>
    /// Asks the updater to replace the installed agent with <paramref name="versionCopy"/>, or to
    /// install it again while <paramref name="stillMissing"/> is given. A running updater is first
    /// asked to end its idle wait (<paramref name="endIdle"/>); one that stays is busy.
    /// </summary>
    internal static async Task<Outcome> AskUpdaterAsync(
        string? versionCopy, string installedProgram, string logFolder,
        Func<ServiceControllerStatus?> updaterState, Action startUpdater, Action<string> report,
        TimeSpan updaterWait, TimeSpan poll, CancellationToken stop,
        Func<Task<bool>>? endIdle = null, TimeSpan endIdleFor = default, Func<bool>? stillMissing = null)
    {
        if (versionCopy is null || stillMissing is null && SameContent(versionCopy, installedProgram))
            return Outcome.NotNeeded;
        var about = (stillMissing is null ? "replace " : "install ") + Sha256(versionCopy);
        var asked = ReadAsked(logFolder);
        var times = asked?.About == about ? asked.Times : 0;
        if (times >= MostAsks)
            return Outcome.AskedBefore;
        try
        {
            if (updaterState() is ServiceControllerStatus.Running or ServiceControllerStatus.StartPending)
            {
                if (endIdle is null || !await endIdle()
                    || !await UntilAsync(() => updaterState() is null or ServiceControllerStatus.Stopped, endIdleFor, poll, stop))
                    return Outcome.UpdaterBusy;
            }
            WriteAsked(logFolder, new Asked(about, times + 1));
            startUpdater();
            report("The updater was started to " + (stillMissing is null ? "replace the support agent with this version's copy." : "install the missing support agent again."));
            await UntilAsync(() => updaterState() is ServiceControllerStatus.Running or ServiceControllerStatus.Stopped, updaterWait, poll, stop);
            return Outcome.Asked;
        }
        catch (Exception exception) when (exception is InvalidOperationException or Win32Exception or IOException or UnauthorizedAccessException)
        {
            report("The updater could not be asked to bring the support agent into step (" + exception.Message + ").");
            return Outcome.Failed;
        }
    }

    /// <summary>
    /// What the updater does as it starts: where the installed agent is not the copy in the
    /// version in use, or is missing while support access is on, it is refreshed. The line says
    /// what happened; null when there was nothing to do.
    /// </summary>
    internal static string? AtUpdaterStart(Func<string> current, Func<string?> dataRoot, string installedProgram,
        Func<string, string, SupportServiceInstall.RefreshResult> refresh, Func<string, bool> missing)
    {
        if (dataRoot() is not { } root)
            return null;
        var folder = current();
        var copy = SupportServiceInstall.Program(folder);
        var wanted = File.Exists(installedProgram) ? copy is not null && !SameContent(copy, installedProgram) : missing(root);
        return wanted ? refresh(folder, root).Line : null;
    }

    private static bool SameContent(string one, string other) =>
        File.Exists(one) && File.Exists(other) && Sha256(one) == Sha256(other);

    private static string Sha256(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    private static async Task<bool> UntilAsync(Func<bool> done, TimeSpan wait, TimeSpan poll, CancellationToken stop)
    {
        var deadline = DateTimeOffset.UtcNow + wait;
        while (!done())
        {
            if (DateTimeOffset.UtcNow >= deadline) return false;
            await Task.Delay(poll, stop);
        }
        return true;
    }

    private static Asked? ReadAsked(string logFolder)
    {
        try { return JsonSerializer.Deserialize<Asked>(File.ReadAllText(Path.Combine(logFolder, AskedName))); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    private static void WriteAsked(string logFolder, Asked asked)
    {
        Directory.CreateDirectory(logFolder);
        File.WriteAllText(Path.Combine(logFolder, AskedName), JsonSerializer.Serialize(asked));
    }
}
