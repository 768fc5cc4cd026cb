/*
 * Runs either as the ZaldaRen Windows service or as a one-shot command tool for installing,
 * granting access, switching support, handing data in and out, and checking folders. Main
 * lower-cases the first argument, each verb handler parses its own options and works out its
 * result target, and every answer ends in Answer or a direct JSON write, which prints one JSON
 * line and copies it to any requested result file. Main turns thrown exceptions into exit codes:
 * usage errors give 2, refusals give 6, and expected system failures give 1 and go to the event
 * log. With no arguments under the service control manager, or with run, it builds and runs the
 * hosted service instead.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO.Pipes;
using System.Security;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.Json;
using ZaldaRen.ServiceHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging.EventLog;

namespace ZaldaRen.Service;

internal static partial class ServiceProgram
{
    // Exit codes the launcher reads: 2 is the command line itself (usage), 5 a missing
    // elevation, 6 a command that was right but declined.
    private const int Done = 0;
    /// <summary>
    /// Used for failures that are not refusals, such as a listed system exception caught in Main or
    /// a hand-out close that could not change everything.
    /// </summary>
    private const int Failed = 1;
    private const int WrongCommand = 2;
    private const int NotElevated = 5;
    private const int Refused = 6;
    /// <summary>
    /// A flag that takes no value, accepted by install; it is internal, so other code in the
    /// assembly can use the same spelling.
    /// </summary>
    internal const string SetAsideDataRootOption = "--set-aside-data-root";
    /// <summary>
    /// Printed to standard error for an unknown verb and for every ArgumentException, before the
    /// failure's own JSON line.
    /// </summary>
    private const string Usage =
        "Usage: ZaldaRen.Service.exe install --payload <folder> --version <x.y.z> [--data-root <path>] [--install-root <path>] [--user <SID or DOMAIN\\name>] [--hand-in <id> [--hand-in-wait <seconds>]] [--no-start] [--start-type delayed-auto|auto] [--channel stable|preview] | " +
        "grant --user <SID or DOMAIN\\name> | uninstall [--remove-data] | support on|off|status|repoint [--days <1-30>] [--data-root <path>] [--user <SID or DOMAIN\\name>] [--restart] | hand-in open --user <SID> [--id <id>] | hand-in cancel | hand-in fill --from <path> --into <path> [--stop-with <pid>] | hand-in finish --from <path> --moved-to <path> | hand-in abandon --from <path> | hand-out open --user <SID> [--id <id>] | hand-out copy --from <path> --into <path> --report <path> [--stop-with <pid>] | hand-out verify | hand-out close --user <SID> | where [--data-root <path>] [--install-root <path>] | folders check|grant --folder <path>[|<path>...] | status | run. " +
        "Elevated verbs also take [--result <file> | --result-id <id> --result-for <SID>].";

    // The line a relocated copy of this program writes to hand its exit code back.
    private const string ExitLine = "EXIT ";
    /// <summary>
    /// Web defaults give camelCase property names, so every result line the launcher reads uses the
    /// same naming.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Spliced into the value options of each verb that can report to a file; where and status
    /// leave them out, so they answer only on the console.
    /// </summary>
    private static readonly string[] ResultOptions = ["--result", "--result-id", "--result-for"];

    /// <summary>
    /// The exit code returned here is the process's exit code, so the launcher sees the numbers
    /// defined above.
    /// </summary>
    private static async Task<int> Main(string[] args)
    {
        // Empty when there are no arguments, which falls to the default case and prints usage. It
        // also names the command in messages from the catch blocks below.
        var verb = args.FirstOrDefault()?.ToLowerInvariant() ?? "";
        // Stays null until a verb's options have parsed and Target has succeeded, so a malformed
        // command line is answered on the console only.
        ResultTarget? resultFile = null;
        try
        {
            // Started by the service control manager with no verb: run as the service.
            if (args.Length == 0 && WindowsServiceHelpers.IsWindowsService())
            {
                // Checked before the switch, because an empty verb would otherwise reach the
                // default case and be answered as a usage error.
                return await RunAsync();
            }

            switch (verb)
            {
                case "run":
                    return await RunAsync();

                case "install":
                {
                    // The first list names options that stand alone, and the second names those
                    // that take a value; the verb itself is skipped.
                    var options = CommandOptions.Parse(
                        args.Skip(1),
                        ["--no-start", "--downgrade", "--accept-setting-loss", SetAsideDataRootOption],
                        ["--data-root", "--user", "--install-root", "--version", "--payload", "--hand-in", "--hand-in-wait", "--start-type", "--channel", .. ResultOptions]);
                    resultFile = Target(options);
                    return Install(options, resultFile);
                }

                case "grant":
                {
                    var options = CommandOptions.Parse(args.Skip(1), [], ["--user", "--data-root", .. ResultOptions]);
                    resultFile = Target(options);
                    return Grant(options, resultFile);
                }

                case "uninstall":
                {
                    var options = CommandOptions.Parse(
                        args.Skip(1),
                        ["--remove-data"],
                        ["--relocated-from", "--parent", "--data-root", .. ResultOptions]);
                    resultFile = Target(options);
                    return Uninstall(options, resultFile);
                }

                case "support":
                {
                    // Two arguments are skipped here, because args[1] is the action (on, off,
                    // status or repoint) and is passed on separately.
                    var options = CommandOptions.Parse(args.Skip(2), ["--restart"], ["--days", "--data-root", "--user", .. ResultOptions]);
                    resultFile = Target(options);
                    return Support(args.ElementAtOrDefault(1)?.ToLowerInvariant() ?? "", options, resultFile);
                }

                case "hand-out":
                {
                    var options = CommandOptions.Parse(
                        args.Skip(2),
                        [],
                        ["--user", "--id", "--data-root", "--install-root", "--from", "--into", "--report", "--stop-with", .. ResultOptions]);
                    resultFile = Target(options);
                    // The verb is widened before the handler runs, so a failure caught in Main
                    // names both words, for example "hand-out copy". A missing action leaves
                    // "hand-out " with a trailing space.
                    verb = "hand-out " + args.ElementAtOrDefault(1)?.ToLowerInvariant();
                    return HandOutVerb(args.ElementAtOrDefault(1)?.ToLowerInvariant() ?? "", options, resultFile);
                }

                case "hand-in":
                {
                    var options = CommandOptions.Parse(
                        args.Skip(2),
                        [],
                        ["--user", "--id", "--data-root", "--install-root", "--from", "--into", "--moved-to", "--stop-with", .. ResultOptions]);
                    resultFile = Target(options);
                    // Same as for hand-out: messages from Main then name the action too.
                    verb = "hand-in " + args.ElementAtOrDefault(1)?.ToLowerInvariant();
                    return HandInVerb(args.ElementAtOrDefault(1)?.ToLowerInvariant() ?? "", options, resultFile);
                }

                case "where":
                    // Where passes no result target, so its one JSON line goes only to standard
                    // output.
                    return Where(CommandOptions.Parse(args.Skip(1), [], ["--data-root", "--install-root"]));

                case "folders":
                {
                    var options = CommandOptions.Parse(args.Skip(2), [], ["--folder", .. ResultOptions]);
                    resultFile = Target(options);
                    // Widened like the hand verbs, so a thrown failure reads "folders check" or
                    // "folders grant".
                    verb = "folders " + args.ElementAtOrDefault(1)?.ToLowerInvariant();
                    return Folders(args.ElementAtOrDefault(1)?.ToLowerInvariant() ?? "", options, resultFile);
                }

                case "status":
                    // Only parsed, with no options allowed, so stray arguments are treated as on
                    // other verbs; nothing from it is used.
                    CommandOptions.Parse(args.Skip(1), []);
                    // Reads the settings beside the executable rather than any named root, and
                    // prints the status JSON without a result file.
                    Console.WriteLine(ServiceStatus.Read(ServiceSettings.BesideExecutable).ToJson());
                    return Done;

                default:
                    Console.Error.WriteLine(Usage);
                    return WrongCommand;
            }
        }
        catch (ArgumentException ex)
        {
            // Usage goes first and the failure's own message follows it, so an unelevated or
            // unattended caller still sees which option was wrong.
            Console.Error.WriteLine(Usage);
            return Answer(new CommandResult(false, verb, ex.Message), resultFile, WrongCommand);
        }
        catch (AdoptionRefusedException ex)
        {
            // An adoption refusal also carries an adoption object whose state is "refused", so the
            // launcher can tell it apart from other refusals that share exit code 6.
            return Answer(
                new CommandResult(false, verb, ex.Message, Adoption: new AdoptionResult("refused", null, null, null, ex.Message)),
                resultFile, Refused);
        }
        catch (InstallRefusedException ex)
        {
            // An install refusal is written to the event log as well as answered, unlike an
            // adoption refusal.
            new WindowsEventReporter().Error($"ZaldaRen.Service {verb}: {ex.Message}");
            return Answer(new CommandResult(false, verb, ex.Message), resultFile, Refused);
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or IOException or UnauthorizedAccessException
                                       or IdentityNotMappedException or System.ServiceProcess.TimeoutException or InvalidDataException or SecurityException)
        {
            // For these expected failures only the message is kept; the exception type is left out
            // of both the log and the answer.
            new WindowsEventReporter().Error($"ZaldaRen.Service {verb}: {ex.Message}");
            return Answer(new CommandResult(false, verb, ex.Message), resultFile, Failed);
        }
        catch (Exception ex)
        {
            // For any other exception the event log write is itself guarded, so a log that cannot
            // be written still leaves the JSON answer and exit code 1.
            try
            {
                new WindowsEventReporter().Error($"ZaldaRen.Service {verb}: {ex.GetType().Name}: {ex.Message}");
            }
            catch (Exception)
            {
            }
            // The type name is put in front of the message here, for example
            // "NullReferenceException: ..." for a fault no catch above expected.
            return Answer(new CommandResult(false, verb, ex.GetType().Name + ": " + ex.Message), resultFile, Failed);
        }
    }

    /// <summary>
    /// Runs until the host stops. Start-up work that only matters under the service control manager
    /// happens first, and then the host is built with the settings loaded here.
    /// </summary>
    private static async Task<int> RunAsync()
    {
        // Read before the host is built, so the service and the start-up work below see
        // the same settings.
        var settings = ServiceSettings.Load(ServiceSettings.BesideExecutable);

        if (WindowsServiceHelpers.IsWindowsService())
        {
            // Only under the service control manager, not for run from a console. LegacyRecordMove
            // gets the earlier key location, a way to start a service, and the event log for its
            // progress lines.
            LegacyRecordMove.AskUpdater(
                LegacyRecordMove.EarlierKeyThere,
                WindowsServices.Start,
                line => new WindowsEventReporter().Information(line));
        }

        if (WindowsServiceHelpers.IsWindowsService())
        {
            // Support hand-off folders left behind by an earlier run are swept before
            // anything else runs.
            var (swept, kept) = SupportServiceInstall.SweepStaleHandoffFolders(settings.DataRoot, DateTimeOffset.UtcNow);
            // Nothing is logged on an ordinary start; a line is written only when at least one
            // stale folder was found, deleted or not.
            if (swept + kept > 0)
            {
                new WindowsEventReporter().Information(
                    $"Support start-up folders left behind: {swept} deleted, {kept} could not be deleted.");
            }

            (string versionFolder, string installRoot) = PartsCheck.Folders(AppContext.BaseDirectory);

            // Not awaited: the service must be up and answering while this runs.
            _ = Task.Run(() =>
                PartsCheck.RunAsync(new PartsCheck.Inputs(
                    settings.DataRoot,
                    versionFolder,
                    installRoot,
                    SupportServiceInstall.InstalledProgram,
                    () => WindowsServices.State("ZaldaRenUpdater"),
                    () => WindowsServices.Start("ZaldaRenUpdater"),
                    () => UpdaterIdleEnd.SendAsync("ZaldaRen.Updater", TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(10)),
                    Information: line => new WindowsEventReporter().Information(line),
                    Warning: line => new WindowsEventReporter().Warning(line),
                    UpdaterWait: SupportServiceCatchUp.UpdaterWait,
                    Poll: SupportServiceCatchUp.Poll,
                    ReplaceWait: PartsCheck.ReplaceWait,
                    SupportMissing: () => SupportServiceInstall.MissingWhileOn(
                        settings.DataRoot, SupportServiceInstall.InstalledProgram, new WindowsSupportService(), DateTimeOffset.UtcNow)),
                    CancellationToken.None));
        }

        // The hosted service is built the same way from a console run and under the service
        // control manager; only the lifetime differs.
        var host = Host.CreateApplicationBuilder();
        // The service name here matches the name that hand-out queries with WindowsServices.State
        // before it opens.
        host.Services.AddWindowsService(options => options.ServiceName = "ZaldaRen");
        // Event log entries from the host's logging use this source name.
        host.Services.Configure<EventLogSettings>(log => log.SourceName = "ZaldaRen");

        // The host's shutdown gets the same allowance as ReadyGatedLifetime.
        host.Services.Configure<HostOptions>(host =>
            host.ShutdownTimeout = ReadyGatedLifetime.StopAllowance);

        if (WindowsServiceHelpers.IsWindowsService())
        {
            // Only under the service control manager is the default lifetime replaced; a console
            // run keeps the host's own lifetime.
            host.Services.AddSingleton<IHostLifetime, ReadyGatedLifetime>();
        }

        // The single settings instance loaded at the start is the one the worker receives,
        // matching what the start-up checks above used.
        host.Services.AddSingleton(settings);
        host.Services.AddSingleton<IEventReporter, WindowsEventReporter>();
        host.Services.AddHostedService<SupervisorWorker>();

        // Returns once the host has stopped, and the exit code is then always 0.
        await host.Build().RunAsync();
        return 0;
    }

    /// <summary>Checks whether the service account can use the named folders, or grants
    /// it access to them.</summary>
    private static int Folders(string action, CommandOptions options, ResultTarget? resultFile)
    {
        // Several folders are joined with a bar. Empty pieces and spaces around them are dropped,
        // so "C:\A| |C:\B " names two folders.
        var paths = options.Required("--folder")
            .Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        IReadOnlyList<ServiceFolderReach.Reach> reaches;
        string summary;
        switch (action)
        {
            case "check":
                reaches = ServiceFolderReach.Check(paths);
                // Check changes nothing; its summary only says whether every folder reached the
                // service.
                summary = reaches.All(r => r.Reachable)
                    ? "NT SERVICE\\ZaldaRen can use each folder."
                    : "NT SERVICE\\ZaldaRen cannot use every folder; each says why.";
                break;
            case "grant":
                using (var caller = System.Security.Principal.WindowsIdentity.GetCurrent())
                {
                    // SYSTEM counts as elevated without asking Elevation, so a service-started
                    // call takes the same path as an administrator.
                    var systemAccount = caller.IsSystem;
                    var elevated = systemAccount || Elevation.IsElevated();
                    // Folders are granted directly only when ModeFor picks the administrator mode;
                    // any other mode goes through ServiceFolderReach.Grant.
                    var directly = ServiceFolderReach.ModeFor(systemAccount, elevated)
                        == ServiceFolderReach.GrantMode.Administrator;
                    // In the administrator mode, more than one folder is refused as a whole: each
                    // gets an unreachable reach with the same reason, and nothing is granted.
                    if (directly && paths.Length != 1)
                    {
                        // As an administrator, one folder at a time; nothing is granted.
                        reaches = paths
                            .Select(folder => new ServiceFolderReach.Reach(
                                folder, false, false, "as an administrator, name one folder at a time"))
                            .ToList();
                        summary = "As an administrator, folders grant takes one folder; nothing was changed.";
                        break;
                    }

                    // The caller's own profile, unless the caller is SYSTEM.
                    var profile = systemAccount
                        ? null
                        : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) is { Length: > 0 } p
                            ? p
                            : null;

                    reaches = directly
                        ? ServiceFolderReach.GrantAsAdministrator(paths, null, null, profile)
                        : ServiceFolderReach.Grant(paths);
                    // Granted means reachable with no reason attached; reachable folders with a
                    // reason become separate sentences below.
                    var granted = reaches.Where(reach => reach is { Reachable: true, Why: null })
                        .Select(reach => reach.Path).ToList();

                    // Folders the service can use, but with a reason of their own.
                    var failures = reaches
                        .Where(reach => reach is { Reachable: true, Why: not null })
                        .Select(reach => ServiceFolderReach.Of(reach.Path, reach.Why) + ".");
                    // When all folders are reachable, the summary is the granted sentence (left
                    // out if none were plainly granted) followed by one sentence for each
                    // reachable folder that has a reason. Otherwise only the unreachable folders
                    // are described, for example "D:\In was not given to the service: access
                    // denied.".
                    summary = reaches.All(r => r.Reachable)
                        ? string.Join(" ", Enumerable.Concat<string?>(
                            [
                                granted.Count == 0 ? null :
                                    $"NT SERVICE\\ZaldaRen may now read, move and remove the files in {string.Join(" and ", granted)}, whoever puts them there" +
                                    (directly ? ". Only the folder's own permissions changed; nothing in it was touched." : "."),
                            ],
                            failures).Where(sentence => sentence != null))
                        : string.Join(" ", reaches
                            .Where(reach => !reach.Reachable)
                            .Select(reach => $"{reach.Path} was not given to the service: {reach.Why}."));
                }
                break;
            default:
                throw new ArgumentException("folders needs check or grant. Got: " + (action.Length == 0 ? "nothing" : action));
        }

        // A single unreachable folder fails the whole command.
        var ok = reaches.All(reach => reach.Reachable);
        // Written here rather than through Answer, so the line carries the per-folder reaches
        // instead of the CommandResult fields.
        var line = JsonSerializer.Serialize(new { ok, action = "folders " + action, message = summary, reaches }, Json);
        Console.WriteLine(line);
        if (!ok)
        {
            Console.Error.WriteLine(summary);
        }
        WriteResult(line, resultFile);

        // Any unreachable folder gives exit code 6 rather than 1.
        return ok ? 0 : Refused;
    }

    /// <summary>The roots the command was told, else the installed service's, else the
    /// defaults.</summary>
    private static RootChoice ChooseRoots(CommandOptions options, string verb = "install") =>
        InstallRoots.Choose(
            options.Optional("--data-root"),
            options.Optional("--install-root"),
            InstallRoots.Existing(),
            installRoot => new DataRootAdoption(installRoot).UnfinishedDestination,
            verb: verb);

    /// <summary>Opens, verifies or closes a hand-out of the data root to a person's
    /// account (elevated), or copies it back as that person (never as SYSTEM).</summary>
    private static int HandOutVerb(string action, CommandOptions options, ResultTarget? resultFile)
    {
        // A local verb, because Main's copy of the widened verb is not passed in.
        var verb = "hand-out " + action;
        try
        {
            // Rights are checked before anything else: open, close and verify need elevation, and
            // copy must run as the person. An unknown action throws, and Main turns that into a
            // usage error.
            switch (action)
            {
                case "open":
                case "close":
                case "verify":
                    if (!Elevation.IsElevated())
                    {
                        return Answer(
                            new CommandResult(false, verb,
                                "This command changes Windows services and needs an administrator. Run it from an elevated prompt."),
                            resultFile, NotElevated);
                    }
                    break;

                case "copy":
                    // Copy writes into the person's own data root, so it is refused when this
                    // process runs as SYSTEM.
                    if (WindowsIdentity.GetCurrent().IsSystem)
                    {
                        return Answer(
                            new CommandResult(false, verb, "hand-out copy runs as the person whose data it is, never as SYSTEM."),
                            resultFile, Refused);
                    }
                    break;

                default:
                    throw new ArgumentException("hand-out needs open, copy, verify or close. Got: " + (action.Length == 0 ? "nothing" : action));
            }

            if (action == "copy")
            {
                // Each path goes through LocalPath with a label used in its messages; the launcher
                // named by --stop-with ends the process if it goes away during the copy.
                var filled = HandOut.Copy(
                    InstallPlan.LocalPath(options.Required("--from"), "data root"),
                    InstallPlan.LocalPath(options.Required("--into"), "person's data root"),
                    InstallPlan.LocalPath(options.Required("--report"), "hand-in folder"),
                    out var set,
                    StopWithLauncher(options),
                    null,
                    WindowValuesGiveBack.DefaultProfile());
                // A non-null set names where Copy kept the files that were already in the target,
                // and the message says so.
                var warningsSuffix = set is null ? "" : " The window's own files that were there are kept in " + set + ".";
                return Answer(new CommandResult(true, verb,
                    $"{filled.Files} file(s), {filled.Bytes} bytes were copied back.{warningsSuffix}"), resultFile, 0);
            }

            if (action == "close")
            {
                // Close uses the guarded root choice, so it needs an installed service or a named
                // data root.
                var closeRoots = ChosenRoots(verb, options, new WindowsInstallActions());
                // The take-over privilege is enabled before Close changes permissions on things
                // the administrator may not own.
                Privileges.EnableTakeOver();
                var person = WindowsInstallActions.Identity(options.Required("--user")).Value;
                var closeWarnings = HandOut.Close(closeRoots.DataRoot, person, out var closed);
                // A partly failed close is reported as not ok with exit code 1 and its warnings,
                // not as a refusal.
                return Answer(new CommandResult(closed, verb,
                        closed
                            ? closeRoots.DataRoot + " is no longer readable by " + person + "."
                            : closeRoots.DataRoot + " may still be readable by " + person + ": something in it could not be changed (see the warnings).",
                        null, closeRoots.InstallRoot, closeRoots.DataRoot, Warnings: closeWarnings),
                    resultFile, closed ? 0 : 1);
            }

            var actions = new WindowsInstallActions();
            // Open needs guarded, existing roots; verify only reads and accepts the chosen or
            // default roots without those guards.
            var roots = action == "open" ? ChosenRoots(verb, options, actions) : ChooseRoots(options, verb);
            if (action == "open")
            {
                InstallRootGuard.GuardForAdoption(
                    actions,
                    roots.InstallRoot,
                    InstallRootGuard.EarlierZaldaRenLocations());
            }
            else
            {
                // Verify only reads, so the install root gets the weaker reading guard rather than
                // the adoption guard.
                InstallRootGuard.GuardForReading(
                    actions, roots.InstallRoot,
                    InstallRootGuard.EarlierZaldaRenLocations());
            }

            if (action == "verify")
            {
                // Verify always exits 0; whatever it found comes back as warnings, and warnings
                // are left out when there are none.
                var result = HandOut.Verify(roots.InstallRoot, AdoptionAccounts.Machine, out var issues);
                return Answer(new CommandResult(true, verb, result, null, roots.InstallRoot, roots.DataRoot,
                    Warnings: issues.Count == 0 ? null : issues), resultFile, 0);
            }

            // A null state is taken as no ZaldaRen service, and open then goes ahead. Any state
            // other than Stopped refuses, so the data does not change while it is being handed
            // out.
            var state = WindowsServices.State("ZaldaRen");
            if (state is not null and not ServiceControllerStatus.Stopped)
            {
                return Answer(new CommandResult(false, verb,
                        $"The ZaldaRen service is {state}; stop it first, so nothing changes while its data is handed out."),
                    resultFile, Refused);
            }

            // The data root's parent is checked before the take-over privilege is enabled and
            // before any folder is written.
            actions.EnsureAdministratorsParent(roots.DataRoot, "data root", true);
            Privileges.EnableTakeOver();
            var id = options.Optional("--id") ?? HandIn.NewId();
            // A given id must pass the same test as the generated ones.
            if (!HandIn.IsId(id))
            {
                throw new ArgumentException("--id needs 32 lower-case hexadecimal characters. Got: " + id);
            }

            var user = WindowsInstallActions.Identity(options.Required("--user")).Value;
            // Open adds each folder it writes to this list, so a failure part-way can still say
            // what it left behind.
            var writtenFolders = new List<string>();
            string folder;
            try
            {
                folder = HandOut.Open(roots.DataRoot, roots.InstallRoot, user, id, AdoptionAccounts.Machine, writtenFolders);
            }
            catch (Exception ex) when (writtenFolders.Count > 0)
            {
                // What was already written is reported with the failure.
                try
                {
                    new WindowsEventReporter().Error($"ZaldaRen.Service {verb}: {ex.GetType().Name}: {ex.Message}");
                }
                catch (Exception)
                {
                }
                return Answer(new CommandResult(false, verb, ex.Message,
                        null, roots.InstallRoot, roots.DataRoot, null, null, null, writtenFolders),
                    resultFile, ex is HandInRefusedException ? Refused : 1);
            }

            return Answer(new CommandResult(true, verb,
                    $"The person may now copy {roots.DataRoot}; their report goes into {folder}.", null, roots.InstallRoot, roots.DataRoot, null, null, null, writtenFolders, HandIn: folder),
                resultFile, 0);
        }
        catch (HandInRefusedException ex)
        {
            return Answer(new CommandResult(false, verb, ex.Message), resultFile, Refused);
        }
    }

    /// <summary>Opens or cancels a hand-in of a person's data (elevated), or fills,
    /// finishes or abandons one as that person (never as SYSTEM).</summary>
    private static int HandInVerb(string action, CommandOptions options, ResultTarget? resultFile)
    {
        // Abandon is done through this helper so its result reads like the other actions', a
        // sentence naming the folder that was left in place.
        string Abandoned(string from)
        {
            HandIn.Abandon(from);
            return from + " stays where it is; nothing of it was moved.";
        }

        var verb = "hand-in " + action;
        switch (action)
        {
            case "open":
            {
                // Open and cancel need elevation; the other actions run as the person.
                if (!Elevation.IsElevated())
                {
                    return Answer(new CommandResult(false, verb,
                            "This command changes Windows services and needs an administrator. Run it from an elevated prompt."),
                        resultFile, NotElevated);
                }

                // The user is resolved to a SID before any roots are chosen, so a name that cannot
                // be mapped stops the command before any folder is touched.
                var user = WindowsInstallActions.Identity(options.Required("--user")).Value;
                var id = options.Optional("--id") ?? HandIn.NewId();
                if (!HandIn.IsId(id))
                {
                    throw new ArgumentException("--id needs 32 lower-case hexadecimal characters. Got: " + id);
                }

                // ChooseRoots needs no installed service, so a hand-in can be opened before the
                // first install.
                var roots = ChooseRoots(options, "install");
                // An earlier ZaldaRen found at the data root refuses the hand-in, exit code 6,
                // before any folder is guarded or created.
                var earlierZaldaRen = InstallPlan.EarlierZaldaRenRefusal(roots.DataRoot, removing: false);
                if (earlierZaldaRen is not null)
                {
                    return Answer(
                        new CommandResult(false, verb, earlierZaldaRen, null, null, roots.DataRoot),
                        resultFile, Refused);
                }

                var actions = new WindowsInstallActions();
                // Guards run in a set order: the data root folder, then its contents, then the
                // parent, then the install root for adoption. Each one can stop the command before
                // the install root is created.
                actions.GuardFolder(roots.DataRoot, "data root");
                actions.GuardDataRootContents(roots.DataRoot, roots.InstallRoot, "install");
                actions.EnsureAdministratorsParent(roots.DataRoot, "data root", true);
                InstallRootGuard.GuardForAdoption(
                    actions,
                    roots.InstallRoot,
                    InstallRootGuard.EarlierZaldaRenLocations());

                // The install root may not exist yet on a first install; it is created before
                // DataRootAdoption is given it.
                Directory.CreateDirectory(roots.InstallRoot);
                var adoption = new DataRootAdoption(roots.InstallRoot);

                // Returns the hand-in folder, which the message tells the caller to use before
                // running install.
                var folder = adoption.Open(id, roots.DataRoot, user, false);
                return Answer(new CommandResult(true, verb,
                        "The person's data is handed in through " + folder + "; then run install to take it.", null, roots.InstallRoot, roots.DataRoot, HandIn: folder),
                    resultFile, 0);
            }

            case "cancel":
            {
                if (!Elevation.IsElevated())
                {
                    return Answer(new CommandResult(false, verb,
                            "This command changes Windows services and needs an administrator. Run it from an elevated prompt."),
                        resultFile, NotElevated);
                }

                // Cancel uses the same roots and adoption guard as open, so it finds the hand-in
                // that open made.
                var roots = ChooseRoots(options, "install");
                InstallRootGuard.GuardForAdoption(
                    new WindowsInstallActions(),
                    roots.InstallRoot,
                    InstallRootGuard.EarlierZaldaRenLocations());
                var adoption = new DataRootAdoption(roots.InstallRoot);

                // The fixed reason is recorded with the cancellation; any notes the adoption
                // gathered go back as warnings.
                var result = adoption.Cancel("the hand-in was cancelled before it was filled");
                return Answer(new CommandResult(true, verb, result.Message, null, roots.InstallRoot, roots.DataRoot, Adoption: result, Warnings: adoption.Notes), resultFile, 0);
            }

            case "fill":
            case "finish":
            case "abandon":
            {
                // fill, finish and abandon act as the person's own account, never SYSTEM.
                if (WindowsIdentity.GetCurrent().IsSystem)
                {
                    return Answer(new CommandResult(false, verb,
                            "hand-in fill, finish and abandon run as the person whose data it is, never as SYSTEM."),
                        resultFile, Refused);
                }

                // The source is checked as a local path first, so every action rejects a bad
                // --from in the same way.
                var from = InstallPlan.LocalPath(options.Required("--from"), "data to bring in");
                // Only fill stops with the launcher; see StopWithLauncher.
                var stop = action == "fill" ? StopWithLauncher(options) : CancellationToken.None;
                // Refusals from fill, finish or abandon are answered here with exit code 6; other
                // failures go on to Main.
                try
                {
                    string done;
                    switch (action)
                    {
                        case "fill":
                            // The three nulls leave Fill's optional inputs unset; the token stops
                            // the copy if the launcher named by --stop-with exits.
                            var filled = HandIn.Fill(from, InstallPlan.LocalPath(options.Required("--into"), "hand-in folder"), null, null, null, stop);
                            done = $"{filled.Files} file(s), {filled.Bytes} bytes of {filled.From} were handed in.";
                            break;
                        case "finish":
                            // Finish moves the filled data into the data root named by --moved-to
                            // and returns its own message.
                            done = HandIn.Finish(from, InstallPlan.LocalPath(options.Required("--moved-to"), "data root"));
                            break;
                        default:
                            done = Abandoned(from);
                            break;
                    }
                    return Answer(new CommandResult(true, verb, done), resultFile, 0);
                }
                catch (HandInRefusedException ex)
                {
                    return Answer(new CommandResult(false, verb, ex.Message), resultFile, Refused);
                }
            }

            default:
                throw new ArgumentException("hand-in needs open, cancel, fill, finish or abandon. Got: " + (action.Length == 0 ? "nothing" : action));
        }
    }

    /// <summary>A token tied to the launcher named by --stop-with: when that launcher
    /// goes away, this process exits. Without a launcher nothing stops.</summary>
    private static CancellationToken StopWithLauncher(CommandOptions options) =>
        LauncherWatch.Launcher(options.Optional("--stop-with")) is { } launcherPid
            ? LauncherWatch.Watch(launcherPid, () => Environment.Exit(1))
            : CancellationToken.None;

    /// <summary>Says, as the one result line the launcher reads, what both roots are for
    /// this computer.</summary>
    private static int Where(CommandOptions options)
    {
        // The roots are chosen as install would choose them, including the defaults when nothing
        // is installed or named.
        var roots = ChooseRoots(options);
        return Answer(new CommandResult(true, "where",
            $"Data: {roots.DataRoot} (from {roots.DataRootFrom}). Programs: {roots.InstallRoot} (from {roots.InstallRootFrom}).", null, roots.InstallRoot, roots.DataRoot), null, 0);
    }

    private static int Grant(CommandOptions options, ResultTarget? resultFile)
    {
        if (!Elevation.IsElevated())
        {
            // A literal 5, the same value as NotElevated.
            return Answer(new CommandResult(false, "grant",
                    "This command changes Windows services and needs an administrator. Run it from an elevated prompt."),
                resultFile, 5);
        }

        var account = options.Required("--user");
        // The account may be given as a SID or as DOMAIN\name; only the resolved SID goes into the
        // plan.
        var sid = WindowsInstallActions.Identity(account).Value;

        var actions = new WindowsInstallActions();
        // Refuses when no service is installed and no data root is named; the chosen root is
        // guarded before the plan runs.
        var dataRoot = ChosenDataRoot("grant", options.Optional("--data-root"), InstallRoots.Existing(), actions,
            installRoot => new DataRootAdoption(installRoot).UnfinishedDestination);
        InstallPlan.Run(InstallPlan.Grant(dataRoot, sid), actions);

        // The message names the account as given, not its SID; warnings the actions collected
        // while the plan ran are passed back.
        return Answer(new CommandResult(true, "grant",
            $"{account} may use ZaldaRen on this computer. The change is complete for sessions that are open now; group membership takes effect at the next sign-in.",
            DataRoot: dataRoot, Warnings: actions.Warnings), resultFile, 0);
    }

    /// <summary>The data root a command acts on: the named one or the installed
    /// service's, checked before it is used. Refuses when neither is there.</summary>
    internal static string ChosenDataRoot(
        string verb,
        string? named,
        ExistingService? existing,
        IInstallActions actions,
        Func<string, string?> unfinishedAdoption,
        Func<string, DriveType>? driveType = null)
        => ChosenRoots(verb, named, null, existing, actions, unfinishedAdoption, driveType).DataRoot;

    /// <summary>
    /// Chooses both roots and checks the data root before any command uses it; the public overload
    /// returns only DataRoot.
    /// </summary>
    internal static RootChoice ChosenRoots(
        string verb,
        string? named,
        string? namedInstall,
        ExistingService? existing,
        IInstallActions actions,
        Func<string, string?> unfinishedAdoption,
        Func<string, DriveType>? driveType = null)
    {
        // With neither a named data root nor an installed service, there is nothing to act on, and
        // the command fails with exit code 1 rather than falling back to defaults.
        if (named is null && existing is null)
        {
            throw new InvalidOperationException("ZaldaRen is not installed as a service on this computer.");
        }

        // The named install root is passed only by commands that accept one; grant and support
        // pass null.
        var roots = InstallRoots.Choose(named, namedInstall, existing, unfinishedAdoption, driveType: driveType, verb: verb);

        // The folder itself is guarded before its contents are checked against the install root.
        actions.GuardFolder(roots.DataRoot, "data root");
        actions.GuardDataRootContents(roots.DataRoot, roots.InstallRoot, verb);

        return roots;
    }

    private static RootChoice ChosenRoots(string verb, CommandOptions options, IInstallActions actions) =>
        ChosenRoots(
            verb,
            options.Optional("--data-root"),
            options.Optional("--install-root"),
            InstallRoots.Existing(),
            actions,
            installRoot => new DataRootAdoption(installRoot).UnfinishedDestination);

    /// <summary>Turns support access on or off, repoints it, or reports its status.</summary>
    private static int Support(string action, CommandOptions options, ResultTarget? resultFile)
    {
        // The action is checked before elevation, so a wrong action gives usage and exit code 2
        // even from an unelevated prompt.
        if (action is not ("on" or "off" or "status" or "repoint"))
        {
            throw new ArgumentException("support needs on, off, status or repoint. Got: " + (action.Length == 0 ? "nothing" : action));
        }

        var verb = "support " + action;
        if (!Elevation.IsElevated())
        {
            return Answer(new CommandResult(false, verb,
                    "This command changes Windows services and needs an administrator. Run it from an elevated prompt."),
                resultFile, 5);
        }

        // Support acts on the installed service's data root unless another one is named, and is
        // refused when neither exists.
        var dataRoot = ChosenDataRoot(verb, options.Optional("--data-root"), InstallRoots.Existing(), new WindowsInstallActions(),
            installRoot => new DataRootAdoption(installRoot).UnfinishedDestination);

        // Without --days the longest allowed period is used.
        var days = SupportSwitch.MaximumDays;
        var rawDays = options.Optional("--days");
        // NumberStyles.None takes digits only, so "-3", "+5" and " 7" are rejected. "0" passes the
        // parse and then fails the lower bound.
        if (rawDays is not null && (!int.TryParse(rawDays, NumberStyles.None, CultureInfo.InvariantCulture, out days) || days is < 1 || days > SupportSwitch.MaximumDays))
        {
            throw new ArgumentException($"--days must be a whole number from 1 to {SupportSwitch.MaximumDays}. Got: {rawDays}");
        }

        var provider = new WindowsSupportService();
        var stateDirectory = SupportSwitch.DefaultSupportStateDirectory;
        var now = DateTimeOffset.UtcNow;
        // Any action not matched above, which here can only be status, reads the state without
        // changing it.
        var result = action switch
        {
            "on" => SupportSwitch.SwitchOn(dataRoot, stateDirectory, now, days, true, provider),
            "off" => SupportSwitch.SwitchOff(dataRoot, stateDirectory, now, true, provider),
            "repoint" => SupportSwitch.HandOver(dataRoot, stateDirectory, now, true, provider),
            _ => SupportSwitch.Status(dataRoot, stateDirectory, now, provider),
        };

        // Only on installs or checks the support service: the user comes from --user if given,
        // else from the requester, the state directory and the group's members.
        if (action == "on")
        {
            var requester = System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value;
            var named = options.Optional("--user");
            var userSid = SupportServiceInstall.UserSid(
                named is not null ? WindowsInstallActions.Identity(named).Value : null,
                stateDirectory,
                requester,
                WindowsInstallActions.GroupMembers("ZaldaRen Users"));
            // The program path comes from this executable's folder and, when recorded, the
            // machine's install root.
            var program = SupportServiceInstall.Program(AppContext.BaseDirectory, WindowsInstallActions.MachineRecord()?.InstallRoot);
            result = SupportServiceInstall.Ensure(
                result,
                dataRoot,
                stateDirectory,
                program,
                userSid,
                provider,
                new ProcessSupportServiceInstaller(),
                true,
                SupportServiceInstall.SeedWait,
                SupportServiceInstall.VerifyWait);
        }

        // A restart is tried only when Ensure did not report an install and RestartWanted agrees,
        // taking --restart into account.
        if (result.Installed is not true && SupportSwitch.RestartWanted(action, options.Has("--restart"), result))
        {
            result = SupportSwitch.RestartSupportService(result, provider);
        }

        // After off, the message is rewritten to a fixed sentence, unless something was left
        // behind; then SwitchOff's own message stays.
        if (action == "off")
        {
            result = result with
            {
                Message = result.SupportService == "absent"
                    ? $"Support access is off in {result.Record}."
                    : result.LeftBehind is null
                        ? $"Support access is off in {result.Record}; the ZaldaRen support service reads it within seconds and removes itself."
                        : result.Message,
            };
        }

        // Only an explicit false for Installed fails the command; null counts as success.
        var ok = result.Installed is not false;
        return Answer(new CommandResult(ok, verb, result.Message, DataRoot: dataRoot, Support: result), resultFile, ok ? 0 : 1);
    }

    /// <summary>The data root an uninstall acts on: the installed service's (refusing
    /// another one named), else the named one, else the default one when its data is to
    /// be removed and it exists.</summary>
    internal static string? UninstallDataRoot(ExistingService? existing, string? named, bool removeData, Func<string, bool> exists)
    {
        // With a service installed, its own data root is always the one used; a different named
        // root is refused rather than followed.
        if (existing is not null)
        {
            if (named is not null)
            {
                InstallRoots.RefuseAnotherDataRoot(Path.GetFullPath(named), existing, "uninstall");
            }

            return existing.DataRoot;
        }

        var dataRoot = named;
        // Without a service or a name, the default root is used only when data is to be removed
        // and that folder exists; otherwise the result is null.
        if (named is null && removeData && exists(ServiceNames.DefaultDataRoot))
        {
            dataRoot = ServiceNames.DefaultDataRoot;
        }

        return dataRoot;
    }

    /// <summary>Deletes this program's own folder a few seconds after this process has
    /// ended. Best effort.</summary>
    private static void RemoveItselfSoon()
    {
        try
        {
            // ping -n 5 sends five echoes one second apart, giving about four seconds for this
            // process to exit before rd removes the folder quietly. The working directory is the
            // temp folder, so cmd does not hold the folder it removes.
            var psi = new ProcessStartInfo("cmd.exe", "/d /c ping -n 5 127.0.0.1 >nul & rd /s /q \"" + Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory) + "\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetTempPath(),
            };
            // The child is not waited for; disposing the Process object leaves it running.
            using var _ = Process.Start(psi);
        }
        catch (Win32Exception)
        {
        }
    }

    /// <summary>Runs this program from a copy of itself out in the system temp folder, so
    /// the folder being removed is never the one this process is executing from. The
    /// copy's own final exit code is the one that matters.</summary>
    private static int RunFromACopy(string here, bool removeData, string? dataRoot, ResultTarget? resultFile)
    {
        // A fresh GUID folder under temp means that an earlier copy left there cannot collide with
        // this one.
        var copy = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "zaldaren-uninstall-" + Guid.NewGuid().ToString("N"))).FullName;
        // Only the files directly in this folder are copied; subfolders are not.
        foreach (var file in Directory.EnumerateFiles(here))
        {
            File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));
        }

        var psi = new ProcessStartInfo(Path.Combine(copy, "ZaldaRen.Service.exe"))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
        };
        // The copy is told where it came from and which process started it, so it can finish the
        // uninstall of the original folder.
        psi.ArgumentList.Add("uninstall");
        psi.ArgumentList.Add("--relocated-from");
        psi.ArgumentList.Add(here);
        psi.ArgumentList.Add("--parent");
        psi.ArgumentList.Add(Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
        if (removeData)
        {
            psi.ArgumentList.Add("--remove-data");
        }

        if (dataRoot is not null)
        {
            psi.ArgumentList.Add("--data-root");
            psi.ArgumentList.Add(dataRoot);
        }

        // The result target is relayed, so the copy writes the final answer to the same place the
        // caller asked for.
        if (resultFile?.File is { } relayed)
        {
            psi.ArgumentList.Add("--result");
            psi.ArgumentList.Add(relayed);
        }

        if (resultFile is { Id: { } resultId, For: { } resultFor })
        {
            psi.ArgumentList.Add("--result-id");
            psi.ArgumentList.Add(resultId);
            psi.ArgumentList.Add("--result-for");
            psi.ArgumentList.Add(resultFor);
        }

        using var process = Process.Start(psi) ?? throw new InvalidOperationException("The uninstall could not be continued from a copy of this program.");
        // Lines from the copy are echoed until its exit line. For example, "EXIT 6" returns 6 at
        // once, without waiting for the copy to end.
        while (process.StandardOutput.ReadLine() is { } line)
        {
            if (line.StartsWith(ExitLine, StringComparison.Ordinal) && int.TryParse(line[ExitLine.Length..], out var relayedCode))
            {
                return relayedCode;
            }

            Console.WriteLine(line);
        }

        // With no exit line in its output, the copy's process exit code is used.
        process.WaitForExit();
        return process.ExitCode;
    }

    /// <summary>Whether a path is the folder itself or lies inside it.</summary>
    private static bool IsInside(string path, string folder) =>
        $"{Path.TrimEndingDirectorySeparator(Path.GetFullPath(path))}{Path.DirectorySeparatorChar}"
            .StartsWith($"{Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder))}{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase);

    private static ResultTarget? Target(CommandOptions options)
    {
        var toFile = options.Optional("--result");
        var resultId = options.Optional("--result-id");
        var resultFor = options.Optional("--result-for");
        // A result id must be well formed and must come with --result-for; --result-for alone is
        // rejected below.
        if (resultId is not null && (!HandIn.IsId(resultId) || resultFor is null))
        {
            throw new ArgumentException("--result-id needs an id of 32 lower-case hexadecimal characters and --result-for <SID>.");
        }

        if (resultFor is not null && resultId is null)
        {
            throw new ArgumentException("--result-for needs --result-id.");
        }

        // No target when neither --result nor --result-id is given. --result-for is resolved to a
        // SID, so "DOMAIN\name" and a SID name the same account.
        return toFile is null && resultId is null
            ? null
            : new ResultTarget(toFile, resultId, resultFor is null ? null : WindowsInstallActions.Identity(resultFor).Value);
    }

    private static int Answer(CommandResult result, ResultTarget? resultFile, int exitCode)
    {
        var line = JsonSerializer.Serialize(result, Json);
        // The JSON line always goes to standard output; on failure the plain message also goes to
        // standard error, ahead of it.
        if (result.Ok)
        {
            Console.WriteLine(line);
        }
        else
        {
            Console.Error.WriteLine(result.Message);
            Console.WriteLine(line);
        }

        // The result file gets the same line as the console, whatever the outcome.
        WriteResult(line, resultFile);
        return exitCode;
    }

    /// <summary>Writes the result line to the plain result file, and to the answer for
    /// the named account's request under ResultFiles.Folder. A failure to write is
    /// reported, not thrown.</summary>
    private static void WriteResult(string line, ResultTarget? resultFile)
    {
        // Nothing is written when the caller asked for no result target.
        if (resultFile is null)
        {
            return;
        }

        try
        {
            // The plain file and the per-account answer are independent; a command may write both.
            if (resultFile.File is { } plain)
            {
                ResultFiles.Write(plain, line + "\n");
            }

            if (resultFile is { Id: { } id, For: { } account })
            {
                ResultFiles.WriteFor(ResultFiles.Folder, id, account, line + "\n");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
        {
            // A failed write does not change the exit code the command returns.
            Console.Error.WriteLine("The result could not be written: " + ex.Message);
        }
    }

    /// <summary>
    /// Serialized with the web defaults, so fields appear in camelCase; fields left at their
    /// defaults are written as null.
    /// </summary>
    internal sealed record CommandResult(
        bool Ok,
        string Action,
        string Message,
        string? Version = null,
        string? InstallRoot = null,
        string? DataRoot = null,
        string? ServiceState = null,
        bool? Endpoint = null,
        AdoptionResult? Adoption = null,
        IReadOnlyList<string>? Warnings = null,
        SupportSwitchResult? Support = null,
        string? HandIn = null);

    /// <summary>Where a command's caller asked for its result: a plain file, and/or an
    /// answer identified by id for the named account.</summary>
    private sealed record ResultTarget(string? File, string? Id, string? For);
}
