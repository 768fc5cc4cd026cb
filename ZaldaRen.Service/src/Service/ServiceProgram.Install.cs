using System.Diagnostics;
using System.Globalization;
using System.Security.Principal;
using ZaldaRen.ServiceHost;
using ZaldaRen.Updater;

namespace ZaldaRen.Service;

internal static partial class ServiceProgram
{
    private const string NeedsAdministrator =
        "This command changes Windows services and needs an administrator. Run it from an elevated prompt.";

    /// <summary>Installs, repairs or updates the service from a payload folder, and starts it
    /// unless told not to.</summary>
    private static int Install(CommandOptions options, ResultTarget? resultFile)
    {
        if (!Elevation.IsElevated())
            return Answer(new CommandResult(false, "install", NeedsAdministrator), resultFile, NotElevated);

        var version = options.Required("--version");
        var payload = InstallPlan.LocalPath(options.Required("--payload"), "payload");
        var handIn = options.Optional("--hand-in");
        if (handIn is not null && !HandIn.IsId(handIn))
            throw new ArgumentException("--hand-in needs 32 lower-case hexadecimal characters. Got: " + handIn);
        var rawWait = options.Optional("--hand-in-wait");
        var waitSeconds = 0;
        if (rawWait is not null && (handIn is null || !int.TryParse(rawWait, NumberStyles.None, CultureInfo.InvariantCulture, out waitSeconds)))
            throw new ArgumentException("--hand-in-wait needs --hand-in and a whole number of seconds. Got: " + rawWait);

        var roots = ChooseRoots(options);
        if (InstallPlan.EarlierZaldaRenRefusal(roots.DataRoot) is { } earlier)
            return Answer(new CommandResult(false, "install", earlier, version, roots.InstallRoot, roots.DataRoot), resultFile, Refused);
        if (!options.Has("--downgrade") && InstallPlan.DowngradeRefusal(roots.InstallRoot, version) is { } older)
            return Answer(new CommandResult(false, "install", older, version, roots.InstallRoot, roots.DataRoot), resultFile, Refused);
        if (options.Has("--downgrade") && !options.Has("--accept-setting-loss") && DowngradeFloor.Refusal(roots.DataRoot, version) is { } loss)
            return Answer(new CommandResult(false, "install", loss, version, roots.InstallRoot, roots.DataRoot), resultFile, Refused);

        var named = options.Optional("--user");
        using var caller = WindowsIdentity.GetCurrent();
        var userSid = named is not null ? WindowsInstallActions.Identity(named).Value : caller.User?.Value;
        var request = new InstallRequest(
            roots.DataRoot, roots.InstallRoot, version, payload, userSid,
            WindowsInstallActions.GroupMembers("ZaldaRen Users"), handIn,
            WindowsServices.State("ZaldaRen") is not null, WindowsServices.State("ZaldaRenUpdater") is not null,
            !options.Has("--no-start"), options.Optional("--start-type") ?? InstallPlan.DefaultStartType,
            options.Optional("--channel"), waitSeconds, SetAsideDataRoot: options.Has(SetAsideDataRootOption));

        var actions = new WindowsInstallActions { AdoptionAccounts = AdoptionAccounts.Machine };
        InstallPlan.Run(InstallPlan.Install(request), actions);
        var state = WindowsServices.State("ZaldaRen");
        return Answer(new CommandResult(true, "install",
                $"ZaldaRen {version} is installed in {roots.InstallRoot} and keeps its data in {roots.DataRoot}" +
                (state is null ? "." : $"; the service is {state}."),
                version, roots.InstallRoot, roots.DataRoot, state?.ToString(), actions.EndpointSeen, actions.Adoption,
                actions.Warnings.Count == 0 ? null : actions.Warnings, actions.Support),
            resultFile, Done);
    }

    /// <summary>Removes the service, its updater and its programs, and its data when asked.
    /// Run from inside the install root, it goes on from a copy of itself.</summary>
    private static int Uninstall(CommandOptions options, ResultTarget? resultFile)
    {
        if (!Elevation.IsElevated())
            return Answer(new CommandResult(false, "uninstall", NeedsAdministrator), resultFile, NotElevated);

        var existing = InstallRoots.Existing();
        var removeData = options.Has("--remove-data");
        var dataRoot = UninstallDataRoot(existing, options.Optional("--data-root"), removeData, Directory.Exists);
        var installRoot = existing?.InstallRoot ?? ServiceNames.DefaultInstallRoot;
        var relocatedFrom = options.Optional("--relocated-from");
        if (relocatedFrom is null && IsInside(AppContext.BaseDirectory, installRoot))
            return RunFromACopy(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory), removeData, dataRoot, resultFile);

        if (removeData && dataRoot is not null
            && (InstallPlan.EarlierZaldaRenRefusal(dataRoot, removing: true) ?? WindowsInstallActions.DataRootRemovalRefusal(dataRoot)) is { } kept)
            return Relayed(Answer(new CommandResult(false, "uninstall", kept, null, installRoot, dataRoot), resultFile, Refused), relocatedFrom, options);

        var actions = new WindowsInstallActions();
        InstallPlan.Run(InstallPlan.Uninstall(
            WindowsServices.State("ZaldaRen") is not null, WindowsServices.State("ZaldaRenUpdater") is not null,
            installRoot, removeData ? dataRoot : null, removeData), actions);
        var message = removeData && dataRoot is not null
            ? $"ZaldaRen was removed from this computer, with its data in {dataRoot}."
            : "ZaldaRen was removed from this computer." + (dataRoot is null ? "" : $" Its data stays in {dataRoot}.");
        return Relayed(Answer(new CommandResult(true, "uninstall", message, null, installRoot, dataRoot,
                Warnings: actions.Warnings.Count == 0 ? null : actions.Warnings), resultFile, Done), relocatedFrom, options);
    }

    /// <summary>In a relocated copy: hands the exit code to the program that started it, waits
    /// for that one to end, removes what is left of its folder, and then this copy itself.</summary>
    private static int Relayed(int exitCode, string? relocatedFrom, CommandOptions options)
    {
        if (relocatedFrom is null) return exitCode;
        Console.WriteLine(ExitLine + exitCode.ToString(CultureInfo.InvariantCulture));
        Console.Out.Flush();
        if (int.TryParse(options.Optional("--parent"), NumberStyles.None, CultureInfo.InvariantCulture, out var parent))
        {
            try
            {
                using var launcher = Process.GetProcessById(parent);
                launcher.WaitForExit(TimeSpan.FromSeconds(30));
            }
            catch (ArgumentException)
            {
            }
        }
        if (exitCode == Done && Directory.Exists(relocatedFrom))
            SafeFolder.Delete(relocatedFrom);
        RemoveItselfSoon();
        return exitCode;
    }
}
