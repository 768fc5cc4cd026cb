using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// A way to ask a running ZaldaRen to do a named job from a command line, under the Windows
/// account that runs it: an action, then name=value pairs, answered as one JSON line.
///
/// The channel is a named pipe or a loopback TCP port, whichever the application names in its
/// channel file. Nothing is open until the application is asked to open it.
/// </summary>
internal static partial class SupportCommandLine
{
    /// <summary>
    /// The command-line switch that requests this.
    /// </summary>
    internal const string Switch = "--support";

    /// <summary>The domain the proof's HMAC is taken over.</summary>
    internal const string ProofDomain = "zaldaren-support-v1";

    static readonly TimeSpan ConnectLimit = TimeSpan.FromSeconds(5);
    static readonly TimeSpan GreetingLimit = TimeSpan.FromSeconds(10);
    static readonly TimeSpan DefaultWait = TimeSpan.FromSeconds(150);
    const int MaximumRendezvousBytes = 16 * 1024;
    const int MaximumGreetingBytes = 4096;
    const int MaximumRequestBytes = 64 * 1024;
    /// <summary>
    /// The reply line may be up to about 16 MiB. This is the only limit raised far above the
    /// greeting's 4096 bytes.
    /// </summary>
    const int MaximumResponseBytes = 16 * 1024 * 1024 + 2;

    const int MaximumTimeoutSeconds = 24 * 3600;

    /// <summary>How long the application gets to answer, beyond what a named job can take of it.</summary>
    static readonly Dictionary<string, int> ActionWaitSeconds = new(StringComparer.Ordinal)
    {
        ["status"] = 10,
        ["speed-check-status"] = 30,
        ["settings"] = 30,
        ["set-extraction"] = 30,
        ["graphics-cards"] = 30,
        ["set-graphics-cards"] = 30,
        ["release-cards"] = 180,
        ["machine-sharing"] = 30,
        ["set-machine-sharing"] = 30,
        ["open-job"] = 30,
        ["watched-folder-get"] = 30,
        ["watched-folder-status"] = 30,
        ["restart-app"] = 60,
        ["list-jobs"] = 60,
        ["review-outcomes"] = 60,
        ["start-speed-check"] = 60,
        ["processing-status"] = 60,
        ["setup-status"] = 60,
        ["rename-job"] = 60,
        ["pause-job"] = 60,
        ["resume-job"] = 60,
        ["export-settings"] = 60,
        ["export-type-routes"] = 60,
        ["export-history"] = 60,
        ["set-processing-mode"] = 60,
        ["set-document-starts"] = 60,
        ["legacy-import-status"] = 60,
        ["legacy-import-pause"] = 60,
        ["watched-folder-test"] = 60,
        ["watched-folder-check"] = 60,
        ["job-summary"] = 90,
        ["create-job-from-folder"] = 90,
        ["set-export-settings"] = 90,
        ["set-export-type-route"] = 90,
        ["watched-folder-set"] = 90,
        ["destination-status"] = 90,
        ["health"] = 120,
        ["engine-query"] = 120,
        ["search-rules"] = 180,
        ["retire-document-truth"] = 120,
        ["tune-layout-reader"] = 3600,
        ["unattended-status"] = 120,
        ["review-documents"] = 120,
        ["retire-document-truth"] = 120,
        ["confirm-document"] = 180,
        ["apply-update"] = 180,
        ["legacy-import-continue"] = 120,
        ["support-access"] = 30,
        ["service-status"] = 30,
        ["service-handoff"] = 300,
        ["service-install"] = 1200,
        ["service-uninstall"] = 1200,
        ["update-window"] = 900,
        ["legacy-list"] = 300,
        ["legacy-import"] = 300,
        ["delete-job"] = 540,
        ["split-document"] = 600,
        ["merge-document"] = 600,
        ["correct-document"] = 1800,
        ["recover-moved-confirmations"] = 1800,
        ["export-retry"] = 1800,
        ["import-job-setup"] = 600,
        ["collect-logs"] = 600,
        ["check-update"] = 600,
        ["mark-training"] = 600,
        ["export-job-setup"] = 660,
        ["process-folder"] = 900,
        ["import-ground-truth"] = 900,
        ["export-now"] = 1860,
        ["copy-database"] = 3600,
        ["reprocess-batch"] = 120,
        ["reprocess-batch-stop"] = 60,
        ["reprocess-batch-status"] = 3600,
        ["cc-connections"] = 60,
        ["job-binding"] = 60,
        ["cc-discard-proposal"] = 60,
        ["cc-recheck"] = 90,
        ["cc-catalogs"] = 90,
        ["cc-catalog"] = 90,
        ["cc-propose-binding"] = 180,
        ["cc-connect"] = 600,
        ["apply-job-setup"] = 600,
        ["cc-apply-binding"] = 900,
        ["watched-folder-details"] = 30,
        ["watched-folder-enable"] = 60,
        ["watched-folder-separation"] = 60,
        ["job-setup"] = 60,
        ["set-field"] = 60,
        ["remove-field"] = 60,
        ["add-document-type"] = 60,
        ["rename-document-type"] = 60,
        ["set-review-policy"] = 60,
        ["lookups"] = 60,
        ["lookup-rename"] = 60,
        ["lookup-delete"] = 60,
        ["lookup-rule-delete"] = 60,
        ["lookup-test"] = 60,
        ["set-learning-schedule"] = 60,
        ["held-work"] = 60,
        ["release-held"] = 60,
        ["retry-capture"] = 60,
        ["discard-capture"] = 60,
        ["reopen-release"] = 60,
        ["license-status"] = 60,
        ["export-naming"] = 90,
        ["auto-tune-review"] = 90,
        ["case-route"] = 60,
        ["learning-capability"] = 60,
        ["ai-review-teaching"] = 60,
        ["document-start-pattern"] = 60,
        ["score-fresh-reads"] = 600,
        ["lookup-rule-save"] = 90,
        ["learning"] = 90,
        ["learning-start"] = 90,
        ["learning-stop"] = 90,
        ["reset-learning"] = 120,
        ["remove-document-type"] = 300,
        ["lookup-import"] = 300,
        ["recover-scans"] = 300,
        ["decide-suggestion"] = 600,
        ["apply-learning"] = 1800,
        ["apply-truth-rows"] = 1800,
        ["withdraw-field-confirmation"] = 1800,
        ["setup-proposal"] = 60,
        ["setup-discard"] = 60,
        ["setup-stop"] = 60,
        ["setup-answer"] = 90,
        ["setup-accept"] = 120,
        ["setup-start"] = 90,
        ["setup-progress"] = 30,
        ["remove-page"] = 120,
        ["restore-page"] = 120,
        ["turn-page"] = 600,
        ["search-pages"] = 60,
        ["dismiss-batch-warning"] = 60,
        ["delete-document"] = 120,
        ["restore-document"] = 120,
        ["stop-speed-check"] = 30,
        ["speed-check-results"] = 60,
        ["export-return"] = 60,
        ["update-channel"] = 30,
        ["set-update-channel"] = 60,
        ["scanners"] = 120,
        ["stop-scan"] = 30,
        ["retry-components"] = 60,
        ["retry-speed-boost"] = 180,
        ["storage-location"] = 30,
        ["license-refresh"] = 120,
        ["cc-remove"] = 60,
        ["export-cancel"] = 420,
        ["learn-field-faults"] = 660,
        ["measure-job"] = 1860,
        ["long-work"] = 30,
        ["ground-truth-import-status"] = 60,
        ["acceptance-scorecard"] = 600,
        ["layout-reader-progress"] = 60,
        ["export-page-text"] = 600,
        ["export-truth-disagreements"] = 600,
        ["set-update-policy"] = 30,
        ["fetch-file"] = 3600,
        ["file-info"] = 600,
    };

    /// <summary>The actions only an administrator or SYSTEM may run.</summary>
    static readonly HashSet<string> AdministratorActions = new(StringComparer.Ordinal)
    {
        "set-update-channel",
    };

    internal const string OffSentence =
        "Support access is off on this computer, or ZaldaRen is not running. Ask the customer to " +
        "open ZaldaRen and switch Support access on in Settings.";

    const string UnreadableSentence =
        "This Windows account may not read the support channel. Run this as the customer's Windows " +
        "user, or as an administrator. An account added to ZaldaRen Users since it signed in to " +
        "Windows reads it after signing out and back in.";

    const string AdministratorSentence =
        "set-update-channel decides where this computer's ZaldaRen updates come from. Run it as an " +
        "administrator (an elevated command line) or as SYSTEM, which an administrator support session " +
        "does. Nothing was sent.";

    const string NoModeSentence =
        "Nothing was started. The support command line is ZaldaRen.DocumentEngine.exe --support " +
        "<action>: two hyphens, then the word support.";

    const string JsonSentence =
        "--json needs one JSON object. Write the arguments as --name value instead (--job job_1); in a " +
        "command prompt the JSON form is --json \"{\\\"job\\\":\\\"job_1\\\"}\".";

    [GeneratedRegex("^[a-z][a-z0-9-]{0,63}\\z")]
    private static partial Regex ActionPattern();
    [GeneratedRegex("^[a-z][a-z0-9_-]{0,63}\\z")]
    private static partial Regex ArgumentNamePattern();
    [GeneratedRegex(@"^[A-Za-z0-9_-]{43}\z")]
    private static partial Regex TokenPattern();
    [GeneratedRegex(@"^\\\\\.\\pipe\\(ZaldaRen\.Support\.[A-Za-z0-9_-]{32,128})\z")]
    private static partial Regex PipePattern();

    /// <summary>
    /// Whether this process was asked to answer support questions: the switch first, or a command
    /// line that names no other mode, which is then told how the switch is written.
    /// </summary>
    internal static bool IsRequested(string[] args) =>
        args.Length > 0 && (args[0].Equals(Switch, StringComparison.OrdinalIgnoreCase)
            || NamesNoMode(args));

    /// <summary>
    /// Whether a command line that does not start with the switch names none of the other modes
    /// either: a support action written without its switch.
    /// </summary>
    internal static bool NamesNoMode(string[] args) =>
        args.Length > 0 && !args[0].Equals(Switch, StringComparison.OrdinalIgnoreCase)
        && !Array.Exists(args, argument => OtherModes.Contains(argument,
            StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// The switches some other mode of this program answers to. Exactly these and no others: <c>--path</c>
    /// and <c>--file</c> name things to do, and a filename or folder argument is matched against nothing.
    /// </summary>
    static readonly string[] OtherModes =
    [
        "--barcode-worker", "--accelerators", "--accelerator-self-test", "--export-maintenance-worker",
        "--health", "--workstation-health", "--unpack-archive", "--secret", "--peer-process",
    ];

    /// <summary>
    /// Whether the person at this computer is an administrator, answered once before anything is
    /// sent: an elevated prompt, or Windows' SYSTEM account.
    /// </summary>
    static bool RunsAsAdministrator()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            // The SYSTEM account counts as administrator here even though it is not checked as a
            // member of the Administrators role.
            return identity.IsSystem
                || new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch (Exception e) when (e is System.Security.SecurityException
            or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            // Only when the identity cannot be read is the answer "not administrator"; an action
            // reserved to administrators is then refused.
            return false;
        }
    }

    internal static async Task<int> RunAsync(string[] args)
    {
        // A terminal gets the same characters a pipe does: the console encoding can be anything,
        // and a support line is JSON.
        var output = Console.IsOutputRedirected
            ? Console.OpenStandardOutput()
            : new ConsoleText();
        try
        {
            using var redirectedError = Console.IsErrorRedirected
                ? new StreamWriter(Console.OpenStandardError(), new UTF8Encoding(false))
                : null;
            return await RunAsync(args, new() { Output = output,
                Error = redirectedError ?? Console.Error,
                // A person at a terminal is told the notice; a pipe, a remote session or a log
                // reads it inside the answer.
                NoticeOnSuccess = redirectedError == null });
        }
        finally
        {
            // Disposing output calls Flush. For ConsoleText that is when the buffered answer is
            // written to the console.
            output.Dispose();
        }
    }

    /// <summary>Does the whole job and never throws, so one nonzero exit is always one printed line.</summary>
    internal static async Task<int> RunAsync(string[] args, Host host)
    {
        Outcome outcome;
        // Any exception becomes a channel_fault outcome, so the single answer line below is always
        // written.
        try { outcome = await ExecuteAsync(args, host); }
        catch (Exception e)
        {
            outcome = Outcome.Fail(ExitCode.ChannelFault, "channel_fault",
                "The support command line stopped unexpectedly (" + e.GetType().Name + ").");
        }
        try
        {
            // The answer line and its newline are written before anything goes to the error
            // stream.
            await host.Output.WriteAsync(outcome.Line);
            await host.Output.WriteAsync("\n"u8.ToArray());
            await host.Output.FlushAsync();
        }
        catch (IOException)
        {
            // A caller that stopped reading is not this program's failure and is not worth a second
            // message. The exit code still says how the call went.
        }
        catch (ObjectDisposedException)
        {
            // The caller closed the stream before the program had finished. A second attempt would
            // use a stream that no longer exists, and the exit code still states how the call went.
        }
        /*
            Said to the person running the command rather than over the pipe, and exactly once
            whatever the failure, because a caller that reads the answer as JSON must not find the
            sentence in it as well: the sentence is in "detail" and this line exists to keep it
            readable when nothing parses.
        */
        try
        {
            // A failure's sentences always go to the error stream. A success's notice goes there
            // only when NoticeOnSuccess is set.
            if (outcome.Exit != ExitCode.Ok || host.NoticeOnSuccess)
            {
                foreach (var sentence in outcome.Sentences)
                    host.Error.WriteLine(sentence);
            }
            host.Error.Flush();
        }
        catch (IOException)
        {
            // A redirected error stream that stopped being readable is not worth a second failure.
        }
        catch (ObjectDisposedException)
        {
            // The caller closed the stream before the program had finished.
        }
        return outcome.Exit;
    }

    static async Task<Outcome> ExecuteAsync(string[] args, Host host)
    {
        /*
            Said first: a caller that begins with the action word is the one mistake this program
            repeats, and the sentence ends in the only command that will work, whatever else was
            given.
        */
        if (NamesNoMode(args))
            return Usage(NoModeSentence);

        Options options;
        try { options = Parse(args); }
        catch (UsageException failure) { return Usage(failure.Message); }
        if (options.Help)
            return Usage(options.Action is null
                ? "No action was named."
                : "Nothing was sent. This is how the command line is used.");

        if (options.Action is null)
        {
            if (!options.Find) return Usage("No action was named.");
            return ListChannels(host);
        }

        // The administrator's decision, asked before any channel is found or anything is sent.
        if (AdministratorActions.Contains(options.Action!)
            && !host.IsAdministrator())
        {
            return Outcome.Fail(ExitCode.Usage, "administrator_required",
                AdministratorSentence);
        }

        var channelFile = options.ChannelFile;
        Rendezvous rendezvous;
        if (channelFile is not null)
        {
            // A folder's name never opens one pipe and ends: this must be the file itself.
            if (Directory.Exists(channelFile))
                return Usage("--channel needs the full path of a channel.json file.");
            var found = Inspect(channelFile, host);
            if (found.State != "on") return NotOn(found);
            rendezvous = found.Rendezvous!;
        }
        else
        {
            // First whichever channel came up clean. An account that can read somewhere is not stopped
            // by a channel it could not read, and where nothing reads cleanly the first answer seen
            // (one that could not be read, or one that said off or invalid) is the one that is told.
            Found? firstSeen = null;
            if (!options.Find)
            {
                IReadOnlyList<string> defaults;
                try
                {
                    defaults = DefaultChannelFiles(host);
                }
                catch (Exception e) when (e is ArgumentException or NotSupportedException or IOException)
                {
                    /*
                        LOCALAPPDATA is something a program at a desk is given, and one this command line
                        could be handed instead. Nothing found there is not a fault: the machine-wide
                        channel may still hold both files.
                    */
                    defaults = [];
                }
                foreach (var path in defaults)
                {
                    var found = Inspect(path, host);
                    // The first result seen is kept as the one to report, unless a later file is
                    // live; a live file ends the search at once.
                    firstSeen ??= found;
                    if (found.State == "on") { firstSeen = found; break; }
                }
            }
            if (firstSeen?.State == "on") rendezvous = firstSeen.Rendezvous!;
            /*
                Only what the application left behind says the program ran and stopped. Nothing at
                all, or nothing that points at this program's write location, is support switched
                off, not a named failure to report.
            */
            else
            {
                // An invalid or unreadable default file is reported as it stands. The wider search
                // below is not tried.
                if (firstSeen?.State is "unreadable" or "invalid") return NotOn(firstSeen);
                // With a pinned data root only its own channel counts, so not finding it means
                // off, without searching other profiles.
                if (!options.Find && !string.IsNullOrWhiteSpace(host.Variable("ZALDAREN_DATA_ROOT")))
                    return Outcome.Off();
                // The machine-wide channels the support session's data is written to, then the ones
                // the rest of the profiles on this computer wrote: a customer's desk has more than
                // one person's files in it, and this command line speaks for exactly one of them.
                var found = FindChannels(host);
                var live = found.Where(channel => channel.Live).ToList();
                if (live.Count > 0)
                {
                    // Two or more live channels are never picked between. The caller is sent back
                    // with the list so --channel can name one.
                    if (live.Count > 1)
                        return Outcome.Fail(ExitCode.Usage, "several_channels",
                            "Support access is on for more than one Windows user on this computer. " +
                            "Name one with --channel.", writer => WriteChannels(writer, live));
                    rendezvous = live[0].Rendezvous!;
                }
                else
                {
                    /*
                        Nothing channel shape is off. A channel file whose contents could not be read
                        is one named result: when it is the only one found, it is what this command
                        line reports, and when another channel answered cleanly the first unreadable
                        seen is reported, not turned into off.
                    */
                    if (firstSeen?.Rendezvous is not null) return Outcome.Off();
                    var unreadable = found.FirstOrDefault(channel => channel.State == "unreadable");
                    return unreadable is not null ? NotOn(unreadable) : Outcome.Off();
                }
            }
        }
        /*
            The per-action wait covers what its name promised, so a named job is never waited on less
            than it may take. An explicit --timeout overrides it; the default stays for the rest.
        */
        var wait = options.Timeout
            ?? (ActionWaitSeconds.TryGetValue(options.Action!, out var seconds)
                ? TimeSpan.FromSeconds(seconds + 30)
                : DefaultWait);
        /*
            Before watched-folder-set, the application is asked whether the folder may be granted;
            only then is the service asked to grant it, and the grant's answer is joined to the
            answer of the set itself.
        */
        // Co-located only: the service handoff channel has no loopback port, so reading the
        // folder and running the service's grant verb both need a TCP rendezvous.
        string? serviceGrant = null;
        // The grant is attempted only over TCP, and only when the folder is a non-empty, fully
        // qualified path.
        if (rendezvous.Port is not null
            && options.Action == "watched-folder-set"
            && WatchedFolderOf(options.Request!) is { } folder)
        {
            // The '|' check happens before the application or the service is asked, so such a
            // folder never reaches either of them.
            if (folder.Contains('|'))
                return Usage("--folder names one folder, and no Windows folder's name holds |. " +
                    "Nothing was changed.");
            var check = await CallAsync(rendezvous, WatchedFolderCheckRequest(options.Request!),
                TimeSpan.FromSeconds(ActionWaitSeconds["watched-folder-check"] + 30));
            // The service is run only when the check answer has ok true and result.grant true. Any
            // other answer, including one that does not parse, grants nothing.
            if (GrantAllowed(check))
                serviceGrant = host.GrantWatchedFolder(folder);
        }
        var outcome = await CallAsync(rendezvous, options.Request!, wait);
        // The set's own outcome is answered either way. The grant record is added to it only when
        // the service returned a line.
        return serviceGrant is null ? outcome : WithServiceGrant(outcome, serviceGrant);
    }

    /// <summary>
    /// The folder a watched-folder-set argument names, for granting it and for asking the application
    /// what it makes of that folder. Only ever taken from a request this program built itself.
    /// </summary>
    static string? WatchedFolderOf(byte[] request)
    {
        try
        {
            using var document = JsonDocument.Parse(request);
            return document.RootElement.TryGetProperty("arguments", out var arguments)
                && arguments.ValueKind == JsonValueKind.Object
                && arguments.TryGetProperty("folder", out var folder)
                && folder.ValueKind == JsonValueKind.String
                && folder.GetString() is { Length: > 0 } text
                && Path.IsPathFullyQualified(text)
                    ? text
                    : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// The request that asks the application whether a folder is one this install allows:
    /// already an allowed folder, inside one, able to receive a grant, and reachable by the
    /// service.
    /// </summary>
    static byte[] WatchedFolderCheckRequest(byte[] request)
    {
        using var document = JsonDocument.Parse(request);
        var arguments = document.RootElement.GetProperty("arguments");
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteNumber("schema_version", 1);
            writer.WriteString("action", "watched-folder-check");
            writer.WriteStartObject("arguments");
            foreach (var name in new[] { "job", "folder" })
            {
                if (arguments.TryGetProperty(name, out var value))
                {
                    writer.WritePropertyName(name);
                    value.WriteTo(writer);
                }
            }
            writer.WriteEndObject();
            writer.WriteEndObject();
        }
        return stream.ToArray();
    }

    static bool GrantAllowed(Outcome check)
    {
        try
        {
            using var document = JsonDocument.Parse(check.Line);
            var root = document.RootElement;
            return root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("ok", out var succeeded) && succeeded.ValueKind == JsonValueKind.True
                && root.TryGetProperty("result", out var result) && result.ValueKind == JsonValueKind.Object
                && result.TryGetProperty("grant", out var allowed) && allowed.ValueKind == JsonValueKind.True;
        }
        catch (JsonException) { return false; }
    }

    /// <summary>
    /// Joins the service's grant record into the support answer. A record that cannot be joined
    /// leaves the original outcome answering the question.
    /// </summary>
    static Outcome WithServiceGrant(Outcome outcome, string grant)
    {
        try
        {
            using var answer = JsonDocument.Parse(outcome.Line);
            using var fetched = JsonDocument.Parse(grant);
            // An answer that is not an object cannot take a service_grant property, so it is
            // returned unchanged.
            if (answer.RootElement.ValueKind != JsonValueKind.Object) return outcome;
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream))
            {
                writer.WriteStartObject();
                foreach (var property in answer.RootElement.EnumerateObject())
                    property.WriteTo(writer);
                writer.WritePropertyName("service_grant");
                fetched.RootElement.WriteTo(writer);
                writer.WriteEndObject();
            }
            // A failed grant's message becomes one extra sentence. A successful grant adds nothing
            // to the sentences.
            string? notice = fetched.RootElement.TryGetProperty("ok", out var succeeded)
                && succeeded.ValueKind == JsonValueKind.False
                && fetched.RootElement.TryGetProperty("message", out var message)
                && message.ValueKind == JsonValueKind.String
                    ? OneLine(message.GetString()!) : null;
            return outcome with
            {
                Line = AsciiOnly(stream.ToArray()) ?? outcome.Line,
                Sentences = notice is null ? outcome.Sentences : [.. outcome.Sentences, notice],
            };
        }
        catch (JsonException) { return outcome; }
    }

    /// <summary>
    /// The one per-folder grant, executed by ZaldaRen.Service in its own token. The action's
    /// answer is the last line on the service's stdout that starts an object, whatever else the
    /// launcher printed beforehand; that line is returned verbatim so its <c>service_grant.import</c>
    /// label survives the relay. Administrator and service tokens only: anyone else is granted
    /// nothing.
    /// </summary>
    static string? GrantWatchedFolderThroughService(string folder)
    {
        const string key = @"SYSTEM\CurrentControlSet\Services\ZaldaRen";
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            // Anyone but an administrator or SYSTEM gets null: no process is started.
            if (!identity.IsSystem
                && !new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
            {
                return null;
            }
            using var service = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(key);
            /*
                A registered service command can start with a quoted program path. The trust checks
                below inspect the executable that Windows would actually start; quotes are not part of
                that executable path.
            */
            var executable = (service?.GetValue("ImagePath",
                    null, Microsoft.Win32.RegistryValueOptions.DoNotExpandEnvironmentNames)
                as string)?.Trim().Trim('"');
            // The service is run only from a fully qualified local path, never a UNC path, whose
            // file name is ZaldaRen.Service.exe and which exists.
            if (executable is null || !Path.IsPathFullyQualified(executable)
                || executable.StartsWith(@"\\", StringComparison.Ordinal)
                || !string.Equals(Path.GetFileName(executable),
                    "ZaldaRen.Service.exe", StringComparison.OrdinalIgnoreCase)
                || !File.Exists(executable))
            {
                return null;
            }
            using var process = Process.Start(new ProcessStartInfo(executable)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                ArgumentList = { "folders", "grant", "--folder", folder },
            })!;
            if (process is null) return null;
            /*
                StandardError is read and discarded, so a verb that prints to it cannot fill the pipe;
                one that takes too long fails below by time and is reported rather than waited on
                forever.
            */
            _ = process.StandardError.ReadToEndAsync();
            var stdout = process.StandardOutput.ReadToEndAsync();
            // The service has 60 seconds. After that it is killed and null is returned. Kill can
            // throw if the process exited in between, which is ignored.
            if (!process.WaitForExit(TimeSpan.FromSeconds(60))) { try { process.Kill(); } catch (InvalidOperationException) { } return null; }
            // Only the last trimmed line starting with '{' is taken, so anything printed before
            // the answer is skipped.
            return stdout.Result.Split('\n').Select(text => text.Trim())
                .LastOrDefault(text => text.StartsWith('{'));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
            or System.ComponentModel.Win32Exception or System.Security.SecurityException
            or InvalidOperationException)
        {
            return null;
        }
    }

    static Outcome Usage(string sentence) => new(ExitCode.Usage,
        Outcome.Fail(ExitCode.Usage, "usage", sentence).Line,
        [
            sentence,
            "Usage: zaldaren-support <action> [--name value ...] [--json <object>] " +
                "[--timeout <seconds>] [--channel <channel.json>] [--find]",
            "       zaldaren-support --find",
            "Actions: status, health, list-jobs, job-summary, export-job-setup, import-job-setup, " +
                "process-folder, import-ground-truth, processing-status, review-outcomes, " +
                "start-speed-check, speed-check-status, collect-logs, copy-database, engine-query, " +
                "create-job-from-folder, setup-status, open-job, rename-job, pause-job, resume-job, " +
                "delete-job, export-now, export-settings, set-export-settings, export-type-routes, " +
                "set-export-type-route, destination-status, export-history, export-retry, " +
                "cc-connections, cc-recheck, cc-catalogs, cc-catalog, job-binding, cc-propose-binding, " +
                "cc-apply-binding, cc-discard-proposal, cc-connect, apply-job-setup, confirm-document, " +
                "reprocess-batch, reprocess-batch-status, reprocess-batch-stop, set-processing-mode, " +
                "set-document-starts, review-documents, correct-document, split-document, " +
                "merge-document, settings, set-extraction, graphics-cards, set-graphics-cards, " +
                "machine-sharing, set-machine-sharing, restart-app, apply-update, check-update, " +
                "legacy-list, legacy-import, legacy-import-status, legacy-import-pause, " +
                "legacy-import-continue, watched-folder-get, watched-folder-set, watched-folder-test, " +
                "watched-folder-check, watched-folder-status, watched-folder-enable, " +
                "watched-folder-separation, watched-folder-details, unattended-status, export-naming, " +
                "job-setup, set-field, remove-field, add-document-type, rename-document-type, " +
                "remove-document-type, set-review-policy, auto-tune-review, reset-learning, lookups, " +
                "lookup-import, lookup-rename, lookup-delete, lookup-rule-save, lookup-rule-delete, " +
                "lookup-test, learning, learning-start, learning-stop, set-learning-schedule, " +
                "decide-suggestion, apply-learning, held-work, release-held, retry-capture, " +
                "discard-capture, reopen-release, recover-scans, license-status, setup-proposal, " +
                "setup-answer, setup-accept, setup-discard, setup-stop, turn-page, remove-page, " +
                "restore-page, delete-document, restore-document, search-pages, dismiss-batch-warning, " +
                "stop-speed-check, speed-check-results, export-return, update-channel, " +
                "set-update-channel, scanners, stop-scan, retry-components, retry-speed-boost, " +
                "storage-location, license-refresh, cc-remove, export-cancel, learn-field-faults, " +
                "measure-job, support-access, long-work, ground-truth-import-status, " +
                "acceptance-scorecard, layout-reader-progress, export-page-text, " +
                "export-truth-disagreements, set-update-policy, fetch-file, file-info, service-status, " +
                "service-handoff, service-install, service-uninstall, update-window.",
        ]);

    /// <summary>
    /// Reads the command line behind the switch: the action, then <c>--name value</c> or
    /// <c>--name=value</c> arguments, with <c>--json</c>, <c>--timeout</c>, <c>--channel</c>,
    /// <c>--find</c> and <c>--help</c> taken by this program itself.
    /// </summary>
    static Options Parse(string[] args)
    {
        string? action = null;
        string? channel = null;
        string? json = null;
        TimeSpan? timeout = null;
        var find = false;
        var help = false;
        var named = new List<(string Name, string Value)>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // The index starts at 1: args[0] is the switch, which IsRequested has already checked.
        for (var index = 1; index < args.Length; index++)
        {
            var argument = args[index];
            if (!argument.StartsWith("--", StringComparison.Ordinal))
            {
                // An action is accepted only as args[1]. A bare word anywhere else is a usage
                // error.
                if (action is not null || index != 1)
                    throw new UsageException("The action comes first, and every argument is written --name value.");
                if (!ActionPattern().IsMatch(argument))
                    throw new UsageException("That is not an action name.");
                action = argument;
                continue;
            }

            var name = argument.Substring(2);
            string? value = null;
            var equals = name.IndexOf('=');
            if (equals >= 0)
            {
                value = name.Substring(equals + 1);
                name = name.Substring(0, equals);
            }
            if (!ArgumentNamePattern().IsMatch(name))
                throw new UsageException("An argument name is lower-case letters, digits, hyphens and underscores.");
            // Every name, --find and --help included, may appear once. A repeat is refused, not
            // overwritten.
            if (!seen.Add(name))
                throw new UsageException("--" + name + " was given twice.");

            // --find and --help are flags: they take no "=value", and the next argument is not
            // taken as theirs.
            if (name is "find" or "help")
            {
                if (value is not null)
                    throw new UsageException("--" + name + " takes no value.");
                if (name == "find") find = true;
                else help = true;
                continue;
            }

            if (value is null)
            {
                if (index + 1 >= args.Length)
                    throw new UsageException("--" + name + " needs a value.");
                value = args[++index];
            }
            // On a Windows command line a backslash before the closing quote escapes it, so
            // "C:\Folder\" leaves a quotation mark in the value. A path-like argument holding a
            // quotation mark is refused for that reason.
            if ((name is "channel" or "folder" or "path" or "file" or "truth") && value.Contains('"'))
                throw new UsageException("--" + name + " holds a quotation mark. A quoted folder must not " +
                    "end in a backslash: write \"C:\\Folder\" not \"C:\\Folder\\\".");

            switch (name)
            {
                case "channel":
                    if (value.Length == 0 || !Path.IsPathFullyQualified(value))
                        throw new UsageException("--channel needs the full path of a channel.json file.");
                    channel = value;
                    break;
                case "timeout":
                    // NumberStyles.None rejects a sign, white space and thousands separators, so
                    // only plain digits from 1 to 86400 pass.
                    if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var seconds)
                        || seconds < 1 || seconds > MaximumTimeoutSeconds)
                    {
                        throw new UsageException(
                            $"--timeout is a whole number of seconds from 1 to {MaximumTimeoutSeconds}.");
                    }
                    timeout = TimeSpan.FromSeconds(seconds);
                    break;
                case "json":
                    json = value;
                    break;
                default:
                    named.Add((name, value));
                    break;
            }
        }

        if (action is null)
        {
            if (named.Count > 0 || json is not null)
                throw new UsageException("No action was named.");
            // With no action, only --find without --help goes on to the search. Every other
            // combination gets the usage.
            return new Options(null, null, channel, find, timeout, help || !find);
        }
        // --channel and --find are refused together only when an action is named. Without one,
        // --find searches and --channel is ignored.
        if (channel is not null & find)
            throw new UsageException("Give --channel or --find, not both.");
        return new Options(action, BuildRequest(action, named, json), channel, find, timeout, help);
    }

    /// <summary>
    /// The one request line: the action and its arguments, those of <c>--json</c> first, each name
    /// at most once.
    /// </summary>
    static byte[] BuildRequest(string action, List<(string Name, string Value)> named, string? json)
    {
        JsonDocument? parsed = null;
        try
        {
            if (json is not null)
            {
                try
                {
                    parsed = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 32 });
                }
                catch (JsonException)
                {
                    throw new UsageException(JsonSentence);
                }
                if (parsed.RootElement.ValueKind != JsonValueKind.Object)
                    throw new UsageException(JsonSentence);
            }
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream))
            {
                writer.WriteStartObject();
                writer.WriteNumber("schema_version", 1);
                writer.WriteString("action", action);
                // The "arguments" object is written only when there are arguments, so a bare
                // action sends just schema_version and action.
                if (named.Count > 0 || parsed is not null)
                {
                    var seen = new HashSet<string>(StringComparer.Ordinal);
                    writer.WriteStartObject("arguments");
                    if (parsed is not null)
                    {
                        foreach (var property in parsed.RootElement.EnumerateObject())
                        {
                            // JsonDocument keeps repeated property names, so repeats inside --json
                            // are caught here, as are names given both in --json and as --name.
                            if (!seen.Add(property.Name))
                                throw new UsageException("The argument " + property.Name + " was given twice.");
                            property.WriteTo(writer);
                        }
                    }
                    foreach (var (name, value) in named)
                    {
                        if (!seen.Add(name))
                            throw new UsageException("The argument " + name + " was given twice.");
                        writer.WriteString(name, value);
                    }
                    writer.WriteEndObject();
                }
                writer.WriteEndObject();
            }
            var request = stream.ToArray();
            // The size is checked on the encoded request, so escaping is counted too, not just the
            // raw text.
            if (request.Length > MaximumRequestBytes)
                throw new UsageException("The request is larger than the channel accepts (64 KiB).");
            return request;
        }
        catch (ArgumentException)
        {
            throw new UsageException("An argument holds text that cannot be sent.");
        }
        finally
        {
            parsed?.Dispose();
        }
    }

    internal sealed class Host
    {
        internal Func<string, string?> Variable { get; init; } = Environment.GetEnvironmentVariable;

        /// <summary>
        /// This account's local application data directory: <c>LOCALAPPDATA</c> where the account
        /// carries it, otherwise the profile's own AppData\Local.
        /// </summary>
        internal Func<string> LocalApplicationData { get; init; } = () =>
        {
            var fromVariable = Environment.GetEnvironmentVariable("LOCALAPPDATA");
            return fromVariable is { Length: > 0 }
                ? fromVariable
                : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        };

        /// <summary>
        /// Every Windows profile directory on this computer: the ProfileList registry under
        /// HKEY_LOCAL_MACHINE where it can be read, plus every directory directly under
        /// %SystemDrive%\Users.
        /// </summary>
        internal Func<IReadOnlyList<string>> ProfileDirectories { get; init; } = WindowsProfileDirectories;
        /// <summary>
        /// The machine service's protected data root, read from its own HKEY_LOCAL_MACHINE
        /// parameter. Null when there is no such record.
        /// </summary>
        internal Func<string?> MachineDataRoot { get; init; } = MachineServiceDataRoot;
        /// <summary>
        /// Whether a process id from a channel file is running.
        /// </summary>
        internal Func<int, bool> ProcessIsRunning { get; init; } = IsRunning;
        internal Func<DateTimeOffset> Now { get; init; } = () => DateTimeOffset.UtcNow;
        internal Stream Output { get; init; } = Stream.Null;
        internal TextWriter Error { get; init; } = TextWriter.Null;

        /// <summary>
        /// Whether a successful answer's notice is also printed here, the way a failure's sentences
        /// are. <see langword="true"/> when the error stream is a terminal a person is watching;
        /// <see langword="false"/> when it is redirected, where a caller reads the notice inside the
        /// answer.
        /// </summary>
        internal bool NoticeOnSuccess { get; init; } = true;

        /// <summary>Grants the named Windows folder; see <see cref="GrantWatchedFolderThroughService"/>.</summary>
        internal Func<string, string?> GrantWatchedFolder { get; init; } = GrantWatchedFolderThroughService;

        internal Func<bool> IsAdministrator { get; init; } = RunsAsAdministrator;
    }

    /// <summary>
    /// <see cref="Console.Out"/> only when output is really a terminal. A redirected standard output
    /// is binary with no encoding preamble, so the answer's UTF-8 is exactly what was written and
    /// nothing is transcoded on the way out.
    /// </summary>
    private sealed class ConsoleText : MemoryStream
    {
        public override void Flush()
        {
            // GetBuffer can be longer than what was written, so only Length bytes are decoded.
            Console.Out.Write(Encoding.UTF8.GetString(GetBuffer(), 0, (int)Length));
            Console.Out.Flush();
            // The buffer is emptied after writing, so a later Flush or the Flush inside Dispose
            // does not print the answer a second time.
            SetLength(0);
        }
    }

    /// <summary>
    /// One command line's answer: the line to print, and the sentences it is told by.
    /// </summary>
    private sealed record Outcome(int Exit, byte[] Line, IReadOnlyList<string> Sentences)
    {
        internal static Outcome Fail(int exit, string code, string sentence,
            Action<Utf8JsonWriter>? more = null)
        {
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream))
            {
                writer.WriteStartObject();
                writer.WriteNumber("schema_version", 1);
                writer.WriteBoolean("ok", false);
                writer.WriteString("error", code);
                writer.WriteString("detail", sentence);
                more?.Invoke(writer);
                writer.WriteEndObject();
            }
            return new(exit, stream.ToArray(), [sentence]);
        }

        internal static Outcome Off() => Fail(ExitCode.Off, "off", OffSentence);
    }

    /// <summary>
    /// A channel's rendezvous, its contents validated.
    /// </summary>
    private sealed record Rendezvous(string File, string? PipeName, int? Port, string Secret,
        DateTimeOffset ExpiresAt, int ProcessId, string AppVersion);

    /// <param name="Timeout">
    /// How long to hold out for the application's answer, or null for the per-action default.
    /// </param>
    /// <param name="Help">
    /// <c>--help</c>: the usage, without a line being sent or a channel being read.
    /// </param>
    private sealed record Options(string? Action, byte[]? Request, string? ChannelFile,
        bool Find, TimeSpan? Timeout, bool Help);

    private sealed class UsageException(string sentence) : Exception(sentence);

    /// <param name="State">
    /// How the channel file was judged: "on" when it could be shown to be live, otherwise why not.
    /// The reason decides what is told: an unreadable channel file or one whose contents were not
    /// valid is a different failure from a channel with nothing in it that reads as live, and
    /// "support access is off" must not be what was reported in place of either.
    /// </param>
    /// <param name="Rendezvous">Present even when not live, so --find can say what it found.</param>
    private sealed record Found(string File, Rendezvous? Rendezvous, bool Live, string State);

    /// <summary>
    /// The channel files this account's LOCALAPPDATA names: the profile's own support data, unlike
    /// the machine-wide channel a service can only see as SYSTEM.
    /// </summary>
    /// <remarks>
    /// The product's location record names the active and previous write location where it exists;
    /// the default location under the account's local application data is always asked as well.
    /// </remarks>
    /// <returns>
    /// The channel file in each write location this account can name: the active one, the previous
    /// one, then the default. A location that one of the path rules rejects raises
    /// <see cref="ArgumentException"/>/<see cref="NotSupportedException"/>/<see cref="IOException"/>.
    /// </returns>
    internal static IReadOnlyList<string> DefaultChannelFiles(Host host)
    {
        // Pinned: a pinned data root names the one channel this command line may use.
        var pinned = host.Variable("ZALDAREN_DATA_ROOT");
        // A pinned data root replaces every other location: the one channel file it names is the
        // only one asked.
        if (!string.IsNullOrWhiteSpace(pinned))
            return [ChannelFileIn(Path.GetFullPath(pinned))];

        var localApplicationData = host.LocalApplicationData();
        // A local application data path that is not fully qualified gives no channel files, rather
        // than one resolved against the working directory.
        if (!Path.IsPathFullyQualified(localApplicationData))
            return [];

        var roots = new List<string>();
        roots.AddRange(DataRootsOf(localApplicationData).Select(ChannelFileIn));
        return roots;
    }

    static string ChannelFileIn(string dataRoot) =>
        Path.Combine(dataRoot, "support", "channel.json");

    /*
        One Windows profile's write locations for its support channel: the active write location
        the product's location record names, the previous one when it names one, and the default
        location. A record that cannot be read leaves the default alone.
    */
    static List<string> DataRootsOf(string localApplicationData)
    {
        var roots = new List<string>();
        try
        {
            var file = Path.Combine(localApplicationData, "Dravobex", "zaldaren-location.json");
            if (ReadBounded(file, MaximumRendezvousBytes) is { } stored)
            {
                using var location = JsonDocument.Parse(stored);
                if (location.RootElement.ValueKind == JsonValueKind.Object)
                {
                    var active = ReadPathProperty(location.RootElement, "dataRoot");
                    if (active is not null)
                    {
                        AddLocation(active);
                        try
                        {
                            if (ReadPathProperty(location.RootElement, "previousDataRoot") is { } previous)
                                AddLocation(previous);
                        }
                        catch (Exception e) when (e is ArgumentException or NotSupportedException
                            or IOException) { /* continue */ }
                    }
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException
            or ArgumentException or NotSupportedException or System.Security.SecurityException) { /* continue */ }

        // The default location is always asked, after any locations the location record named.
        AddLocation(defaultWriteLocation());
        return roots;

        // This is a local function, so it must be written after the return.
        string defaultWriteLocation() => Path.Combine(localApplicationData, "Dravobex", "ZaldaRen");

        void AddLocation(string root)
        {
            // Write locations are compared ignoring case, as Windows paths are, so one folder
            // named two ways is asked only once.
            if (!roots.Contains(root, StringComparer.OrdinalIgnoreCase)) roots.Add(root);
        }
    }

    /// <summary>
    /// A path property of the location record, made full, or null where it is missing or blank.
    /// </summary>
    internal static string? ReadPathProperty(JsonElement stored, string name) =>
        stored.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.String
        && value.GetString() is { } text
        && text.Trim().Length > 0
            ? Path.GetFullPath(text)
            : null;

    /// <summary>
    /// Reads a file only if it is small, sharing it with writers: FileShare.Delete keeps an
    /// updater's rename able to proceed while this reads, and the observed length is checked
    /// before the bytes are taken. Returns null when the file is too large to be a written record.
    /// </summary>
    static byte[]? ReadBounded(string file, int maximumBytes)
    {
        // FileShare.Delete lets the application replace the file by rename while this handle is
        // open.
        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete, 4096, FileOptions.SequentialScan);
        // The size is checked before allocating. Below the limit the cast to int cannot overflow.
        if (stream.Length > maximumBytes) return null;
        var bytes = new byte[(int)stream.Length];
        stream.ReadExactly(bytes);
        return bytes;
    }

    /// <summary>
    /// Unreadable exits as Off, like off itself, but with its own code. Invalid exits as
    /// ChannelFault.
    /// </summary>
    static Outcome NotOn(Found found) => found.State switch
    {
        "unreadable" => Outcome.Fail(ExitCode.Off, "channel_unreadable", UnreadableSentence),
        "invalid" => Outcome.Fail(ExitCode.ChannelFault, "channel_invalid",
            "The support channel file is not one this command line understands. The application " +
            "and this command line may be different versions."),
        _ => Outcome.Off(),
    };

    static Found Inspect(string file, Host host)
    {
        byte[]? bytes = null;
        // An IOException is retried four times, 100 ms apart, about 0.4 seconds in all, then the
        // channel is judged off. The other exceptions decide at once.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                bytes = ReadBounded(file, MaximumRendezvousBytes);
                // A file over 16 KiB is not read; it is judged invalid rather than off.
                if (bytes is null) return new Found(file, null, false, "invalid");
                break;
            }
            catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException
                or DriveNotFoundException)
            {
                return new Found(file, null, false, "off");
            }
            catch (Exception e) when (e is UnauthorizedAccessException
                or System.Security.SecurityException)
            {
                return new Found(file, null, false, "unreadable");
            }
            catch (Exception e) when (e is IOException or ArgumentException or NotSupportedException)
            {
                // The writer replaces the file with a rename (near-instant), so only an open
                // that catches it mid-swap fails, and only for a moment.
                if (e is IOException && attempt < 4) { Thread.Sleep(100); continue; }
                return new Found(file, null, false, "off");
            }
        }
        try
        {
            using var document = JsonDocument.Parse(bytes);
            var root = document.RootElement;
            string? pipe = null;
            if (root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("pipe", out var pipeValue))
            {
                var match = pipeValue.ValueKind == JsonValueKind.String
                    ? PipePattern().Match(pipeValue.GetString()!) : null;
                // A "pipe" that is present but malformed becomes the empty string rather than
                // null. That way "present but wrong" is kept apart from "absent", and both are
                // rejected below.
                pipe = match is { Success: true } ? match.Groups[1].Value : "";
            }
            int? port = null;
            if (root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("loopback_port", out var portValue))
            {
                port = portValue.ValueKind == JsonValueKind.Number
                    && portValue.TryGetInt32(out var number) && number is > 0 and <= 65535
                    ? number : 0;
            }
            /*
                Exactly one transport, named correctly, or the file is one this command line
                does not understand: a file naming both would leave the choice to this program, and
                that choice alone must stay the application's.
            */
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("schema_version", out var versionValue)
                || versionValue.ValueKind != JsonValueKind.Number
                || !versionValue.TryGetInt32(out var schemaVersion) || schemaVersion != 1
                || (pipe is null) == (port is null) || pipe == ""
                || port == 0
                || !root.TryGetProperty("secret", out var secretValue)
                || secretValue.ValueKind != JsonValueKind.String
                || !TokenPattern().IsMatch(secretValue.GetString()!)
                || !root.TryGetProperty("expires_at", out var expiryValue)
                || expiryValue.ValueKind != JsonValueKind.String
                || !DateTimeOffset.TryParse(expiryValue.GetString(), CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var expiry)
                || !root.TryGetProperty("pid", out var pidValue)
                || pidValue.ValueKind != JsonValueKind.Number
                || !pidValue.TryGetInt32(out var processId) || processId <= 0)
            {
                return new Found(file, null, false, "invalid");
            }
            var app = root.TryGetProperty("app_version", out var versionValue2)
                && versionValue2.ValueKind == JsonValueKind.String
                ? versionValue2.GetString()! : "";
            var rendezvous = new Rendezvous(file, pipe, port, secretValue.GetString()!, expiry,
                processId, app.Length > 64 ? app[..64] : app);
            // Off when the application has gone or run out of time; the channel stays a diagnostic.
            if (rendezvous.ExpiresAt <= host.Now() || !host.ProcessIsRunning(rendezvous.ProcessId)
                || rendezvous.PipeName is not null && !PipeIsThere(rendezvous.PipeName))
            {
                return new Found(file, rendezvous, false, "off");
            }
            return new Found(file, rendezvous, true, "on");
        }
        catch (JsonException) { return new Found(file, null, false, "invalid"); }
    }

    /// <summary>
    /// Whether the application's pipe is still there. The pipe exists only while the application is
    /// running.
    /// </summary>
    static bool PipeIsThere(string pipeName)
    {
        try
        {
            // The pipe namespace is listed like a folder, with the pipe name used as the search
            // pattern.
            return Directory.EnumerateFiles(@"\\.\pipe\", pipeName).Any();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException
            or NotSupportedException or System.Security.SecurityException)
        {
            // Unknowable counts as there: the connection itself is the authority.
            return true;
        }
    }

    static bool IsRunning(int processId)
    {
        try
        {
            // GetProcessById throws ArgumentException when no process has that id. That exception
            // alone is read as "not running".
            using var process = Process.GetProcessById(processId);
            return true;
        }
        catch (ArgumentException) { return false; }
        catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // It may be ours and merely owned by another user this process may not open: a pipe that
            // answers is the authority, which is the application's word.
            return true;
        }
    }

    /// <summary>
    /// Every channel file on this computer, in the order a sensible caller would pick them: the
    /// account the command line happens to be running as first, then any channel the machine-wide
    /// service wrote, then every other profile on the machine.
    /// </summary>
    static List<Found> FindChannels(Host host)
    {
        var files = new List<string>();
        IReadOnlyList<string> defaults = [];
        try { defaults = DefaultChannelFiles(host); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or IOException) { /* no LOCALAPPDATA to ask */ }
        foreach (var path in defaults) AddUnique(path);
        try
        {
            // The machine service's data root, when a LocalSystem process recorded one.
            if (host.MachineDataRoot() is { } serviceRoot
                && IsOnADrive(serviceRoot))
            {
                // The service's root comes first from MachineDataRoot, ahead of the other
                // profiles, matching the order the summary above describes.
                AddUnique(ChannelFileIn(Path.GetFullPath(serviceRoot)));
            }
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or IOException) { }
        foreach (var home in host.ProfileDirectories())
        {
            try
            {
                if (!IsOnADrive(home)) continue;
                foreach (var root in DataRootsOf(Path.Combine(home, "AppData", "Local")))
                {
                    if (IsOnADrive(root)) AddUnique(ChannelFileIn(root));
                }
            }
            catch (Exception e) when (e is ArgumentException or NotSupportedException or IOException) { /* one damaged profile is not the search's problem */ }
        }

        var found = new List<Found>();
        foreach (var file in files)
        {
            var inspected = Inspect(file, host);
            // A file that could not be read at all and simply was not there is left out. An
            // invalid or unreadable file is kept so it can be reported.
            if (inspected.Rendezvous is not null || inspected.State is "invalid" or "unreadable")
                found.Add(inspected);
        }
        return found;

        void AddUnique(string file)
        {
            if (!files.Contains(file, StringComparer.OrdinalIgnoreCase)) files.Add(file);
        }
    }

    /// <summary>
    /// IsOnADrive accepts only a drive-letter path such as "C:\". UNC and relative paths are left
    /// out of the search.
    /// </summary>
    static bool IsOnADrive(string path) => path.Length >= 3
        && char.IsAsciiLetter(path[0]) && path[1] == ':' && path[2] == Path.DirectorySeparatorChar;

    /// <summary>
    /// The machine service's data root, read from its own protected parameter under
    /// HKEY_LOCAL_MACHINE. Null where there is no such record, which is every interactive install.
    /// </summary>
    static string? MachineServiceDataRoot()
    {
        try
        {
            var parameter = ZaldaRen.Service.MachineRecordRegistry.Read(
                Microsoft.Win32.Registry.LocalMachine,
                @"SYSTEM\CurrentControlSet\Services\ZaldaRen\Parameters");
            return parameter?.DataRoot is { } dataRoot && Path.IsPathFullyQualified(dataRoot)
                ? dataRoot : null;
        }
        catch (Exception e) when (e is System.Security.SecurityException
            or UnauthorizedAccessException or IOException) { return null; }
    }

    static IReadOnlyList<string> WindowsProfileDirectories()
    {
        var profiles = new List<string>();
        try
        {
            using var root = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList");
            if (root is not null)
            {
                foreach (var key in root.GetSubKeyNames())
                {
                    using var profile = root.OpenSubKey(key);
                    AddProfile(profile?.GetValue("ProfileImagePath",
                        null, Microsoft.Win32.RegistryValueOptions.DoNotExpandEnvironmentNames) as string);
                }
            }
        }
        catch (Exception e) when (e is System.Security.SecurityException
            or UnauthorizedAccessException or IOException) { /* the conventional location is asked anyway */ }
        try
        {
            // A profile can be damaged, deleted or unreadable without that saying the data is someone
            // else's: the conventional location is checked too (every directory directly under
            // %SystemDrive%\Users is at least a candidate), so one damaged folder can never hide
            // another person's channel.
            var drive = Environment.GetEnvironmentVariable("SystemDrive");
            foreach (var directory in Directory.EnumerateDirectories(
                Path.Combine(drive is { Length: 2 } ? drive + @"\" : @"C:\", "Users")))
            {
                AddProfile(directory);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
            or System.Security.SecurityException) { }
        return profiles;

        void AddProfile(string? directory)
        {
            if (string.IsNullOrWhiteSpace(directory)) return;
            /* Only a fully qualified directory is a profile, so a hand-edited registry value cannot
               aim the search at a relative path. A trailing separator is trimmed so one directory
               is named one way. */
            var candidate = Environment.ExpandEnvironmentVariables(directory).TrimEnd('\\');
            if (Path.IsPathFullyQualified(candidate)
                && !profiles.Contains(candidate, StringComparer.OrdinalIgnoreCase)) profiles.Add(candidate);
        }
    }

    static Outcome ListChannels(Host host)
    {
        var found = FindChannels(host);
        if (found.Any(channel => channel.Live))
        {
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream))
            {
                writer.WriteStartObject();
                writer.WriteNumber("schema_version", 1);
                writer.WriteBoolean("ok", true);
                writer.WriteString("action", "find");
                writer.WriteStartObject("result");
                WriteChannels(writer, found);
                writer.WriteEndObject();
                writer.WriteEndObject();
            }
            return new(ExitCode.Ok, stream.ToArray(), []);
        }
        // An unreadable channel is a different failure from support being off: the person has to be
        // told their Windows account cannot see it, not that nothing is running.
        var unreadable = found.Any(channel => channel.State == "unreadable");
        // Only when nothing is live does an unreadable file turn the answer into
        // channel_unreadable instead of off.
        return unreadable
            ? Outcome.Fail(ExitCode.Off, "channel_unreadable", UnreadableSentence,
                writer => WriteChannels(writer, found))
            : Outcome.Fail(ExitCode.Off, "off", OffSentence,
                writer => WriteChannels(writer, found));
    }

    static void WriteChannels(Utf8JsonWriter writer, IEnumerable<Found> found)
    {
        writer.WriteStartArray("channels");
        foreach (var channel in found)
        {
            writer.WriteStartObject();
            writer.WriteString("channel", channel.File);
            writer.WriteString("state", channel.State);
            if (channel.Rendezvous is { } rendezvous)
            {
                // The expiry is written in UTC to the millisecond with a literal Z. The invariant
                // culture keeps the digits the same on every computer.
                writer.WriteString("expires_at", rendezvous.ExpiresAt.ToString("yyyy-MM-ddTHH:mm:ss.fffZ",
                    CultureInfo.InvariantCulture));
                writer.WriteNumber("pid", rendezvous.ProcessId);
                writer.WriteString("app_version", rendezvous.AppVersion);
            }
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
    }

    /*
        The proof a request carries: HMAC-SHA256 under the channel's secret over the domain, the
        greeting's nonce and the request, written base64url without padding.
    */
    internal static string Proof(string secret, string nonce, ReadOnlySpan<byte> request)
    {
        // Both values must match the 43-character token shape before anything is decoded, so
        // Base64UrlDecode is only ever given text it can decode.
        if (!TokenPattern().IsMatch(secret) || !TokenPattern().IsMatch(nonce))
            throw new ArgumentException("The secret and the nonce are 43 base64url characters each.");
        var key = Base64UrlDecode(secret);
        try
        {
            using var hmac = IncrementalHash.CreateHMAC(HashAlgorithmName.SHA256, key);
            // The domain, a newline, the nonce and a newline come first, then the request's exact
            // bytes. The request sent on the wire must therefore be byte-for-byte the one hashed
            // here; any rewrite after this point makes the proof fail.
            hmac.AppendData(Encoding.UTF8.GetBytes(ProofDomain + "\n" + nonce + "\n"));
            hmac.AppendData(request);
            // HMAC-SHA256 gives 32 bytes. Standard base64 writes those as 44 characters ending in
            // one '='. Trimming the '=' and swapping '+' and '/' for '-' and '_' leaves 43
            // characters, the same shape TokenPattern demands of the secret and the nonce.
            return Convert.ToBase64String(hmac.GetHashAndReset()).TrimEnd('=')
                .Replace('+', '-').Replace('/', '_');
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    static byte[] Base64UrlDecode(string text)
    {
        var base64 = text.Replace('-', '+').Replace('_', '/');
        // Base64url drops the padding, so it is put back before decoding. For the 43-character
        // token: 43 % 4 = 3, and (4 - 3) % 4 = 1, so one '=' is added to make 44 characters, which
        // decode to 32 bytes. A length already divisible by 4 gets (4 - 0) % 4 = 0 padding
        // characters.
        return Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
    }

    static async Task<Outcome> CallAsync(Rendezvous rendezvous, byte[] request, TimeSpan wait)
    {
        // Rounded up for the message, so a wait of 150.2 seconds is told as 151 seconds, never as
        // less than was waited.
        var seconds = (long)Math.Ceiling(wait.TotalSeconds);
        using var lifetime = new CancellationTokenSource();
        Outcome GiveUp() => Outcome.Fail(ExitCode.TimedOut, "timeout",
            $"No answer within {seconds} seconds. The work may still be running in the application.");
        // This limit covers the whole call: connecting, the greeting and the reply. ConnectLimit
        // and GreetingLimit only shorten their own steps within it.
        lifetime.CancelAfter(wait);  // After a rendezvous already found (see Inspect): the wait is for
                                     // the application, not for finding out how to reach it.
        using var socket = rendezvous.Port is not null ? new Socket(AddressFamily.InterNetwork,
            SocketType.Stream, ProtocolType.Tcp) : null;
        await using var pipe = rendezvous.PipeName is not null
            ? new NamedPipeClientStream(".", rendezvous.PipeName, PipeDirection.InOut,
                PipeOptions.Asynchronous, System.Security.Principal.TokenImpersonationLevel.Anonymous)
            : null;
        try
        {
            // This is null on the TCP branch until the else below replaces it with a
            // NetworkStream. The pipe branch connects the pipe object itself.
            Stream stream = pipe!;
            using var connecting = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            connecting.CancelAfter(ConnectLimit);
            try
            {
                if (pipe is not null) await pipe.ConnectAsync(connecting.Token);
                else
                {
                    // Present by construction: a port is the alternative branch of this
                    // method's earlier transport switch and was resolved there.
                    await socket!.ConnectAsync(new IPEndPoint(IPAddress.Loopback,
                        rendezvous.Port!.Value), connecting.Token);
                    // The stream does not own the socket, because the socket's own using disposes
                    // it. Owning it here as well would close it twice.
                    stream = new NetworkStream(socket, ownsSocket: false);
                }
            }
            catch (OperationCanceledException) when (!lifetime.IsCancellationRequested)
            {
                // A rendezvous can name a port its owner has already gone (the token's expiry in
                // the record is never relied on for that): the connection itself being refused is
                // support switching off, not a fault in the command line.
                return Outcome.Off();
            }
            catch (TimeoutException)
            {
                return Outcome.Off();
            }
            catch (UnauthorizedAccessException)
            {
                return Outcome.Fail(ExitCode.Off, "channel_unreadable",
                    "This Windows account may not use the support channel. Run this as the " +
                    "customer's Windows user, or as an administrator.");
            }
            catch (IOException)
            {
                return Outcome.Off();
            }
            catch (SocketException)
            {
                return Outcome.Off();
            }

            // This disposes the NetworkStream when TCP was used; for a pipe the cast gives null
            // and the pipe's own using disposes it.
            await using var network = stream as NetworkStream;

            /*
                Proven before the line is trusted: the greeting's nonce is what the producer is
                required to hash over before it will see this program's own line. A reply over the
                limit is said to be a fault and not to be off.
            */
            var lines = new LineReader(stream);
            byte[]? greeting;
            using (var reading = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token))
            {
                reading.CancelAfter(GreetingLimit);
                try
                {
                    // MaximumGreetingBytes caps the greeting at 4096 bytes. A longer greeting
                    // raises LineTooLongException and is reported as a channel fault.
                    greeting = await lines.ReadLineAsync(MaximumGreetingBytes, reading.Token);
                }
                catch (OperationCanceledException) when (!lifetime.IsCancellationRequested)
                {
                    return Outcome.Fail(ExitCode.ChannelFault, "channel_fault",
                        "The application opened the support channel and then said nothing.");
                }
            }
            // The connection closed before a full greeting line arrived. With no byte at all the
            // other end simply went away, which counts as off; with some bytes it had started to
            // speak, so it is reported as closed.
            if (greeting is null)
                return lines.SawBytes ? ChannelClosed() : Outcome.Off();
            string? nonce = null;
            try
            {
                using var document = JsonDocument.Parse(greeting);
                var root = document.RootElement;
                // A line carrying "ok" is an answer envelope, not a greeting. The application
                // refused before greeting, and its answer is passed on as it stands.
                if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("ok", out var replied))
                {
                    /*
                        An application that answers before it greets has declined, and its refusal
                        is the application's to say plainly, so it is told what happened rather than
                        that the channel was at fault.
                    */
                    return ReplyOutcome(greeting);
                }
                // Only a version-1 greeting with a token-shaped nonce is accepted. Anything else
                // leaves nonce null, and no proof or request is sent.
                if (root.ValueKind == JsonValueKind.Object
                    && root.TryGetProperty("schema_version", out var greetingVersion)
                    && greetingVersion.ValueKind == JsonValueKind.Number
                    && greetingVersion.TryGetInt32(out var version) && version == 1
                    && root.TryGetProperty("nonce", out var nonceValue)
                    && nonceValue.ValueKind == JsonValueKind.String
                    && TokenPattern().IsMatch(nonceValue.GetString()!))
                {
                    nonce = nonceValue.GetString()!;
                }
            }
            catch (JsonException) { }
            if (nonce is null)
                return Outcome.Fail(ExitCode.ChannelFault, "channel_fault",
                    "The application's answer was not one this command line understands. The " +
                    "application and this command line may be different versions.");

            var proof = Encoding.ASCII.GetBytes(Proof(rendezvous.Secret, nonce, request));
            // The wire form is the proof, a newline, the request, then a newline. Utf8JsonWriter
            // without indenting writes no raw newline and escapes control characters inside
            // strings, so the request cannot end the line early.
            var line = new byte[proof.Length + 1 + request.Length + 1];
            proof.CopyTo(line, 0);
            line[proof.Length] = (byte)'\n';
            request.CopyTo(line, proof.Length + 1);
            line[^1] = (byte)'\n';
            try
            {
                // The proof and request go out in one write, after the greeting has been read and
                // judged.
                await stream.WriteAsync(line, lifetime.Token);
                await stream.FlushAsync(lifetime.Token);
            }
            catch (IOException)
            {
                // A rendezvous answered by something that already ended, or one that declines
                // what has been sent, says so through the line below rather than here.
            }

            // The reply has no separate limit of its own. It shares the whole wait that lifetime
            // was given, less whatever connecting and greeting already used.
            var reply = await lines.ReadLineAsync(MaximumResponseBytes, lifetime.Token);
            return reply is null ? ChannelClosed() : ReplyOutcome(reply);
        }
        catch (OperationCanceledException)
        {
            return GiveUp();
        }
        catch (LineTooLongException)
        {
            return Outcome.Fail(ExitCode.ChannelFault, "channel_fault",
                "The application's answer was larger than the channel allows.");
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException
            or InvalidOperationException or SocketException)
        {
            return ChannelClosed();
        }
    }

    /// <summary>
    /// The bytes themselves when every one of them is ASCII; null otherwise, which the callers take
    /// for a fault on the channel.
    /// </summary>
    static byte[]? AsciiOnly(byte[] bytes) => Array.TrueForAll(bytes, value => value < 0x80) ? bytes : null;

    static string OneLine(string text)
    {
        // The result holds at most 400 characters, and control characters become spaces, so an
        // answer's text always prints as one line.
        var characters = new StringBuilder(Math.Min(text.Length, 400));
        foreach (var character in text)
        {
            if (characters.Length >= 400) break;
            characters.Append(char.IsControl(character) ? ' ' : character);
        }
        return characters.ToString().Trim();
    }

    sealed class LineTooLongException : Exception;

    /// <summary>
    /// Reads lines off the wire: a line can arrive split across packets, and whatever follows a line
    /// is kept for the lines after it.
    /// </summary>
    sealed class LineReader(Stream stream)
    {
        /*
            Scanning straight off the buffer finds the newline without reading one byte at a time.
        */
        byte[] _buffer = new byte[8192];
        int _start;
        int _end;
        internal bool SawBytes { get; private set; }

        /// <summary>Null when the connection closed first. A reader must not be used again after one.</summary>
        internal async Task<byte[]?> ReadLineAsync(int maximumBytes, CancellationToken cancellation)
        {
            var scanned = _start;
            while (true)
            {
                // The scan starts where the last scan stopped, so bytes already searched for a
                // newline are not searched again after each read.
                var newline = Array.IndexOf(_buffer, (byte)'\n', scanned, _end - scanned);
                if (newline >= 0)
                {
                    var length = newline - _start;
                    // A CRLF line ending is accepted: the carriage return is dropped before the
                    // length is checked against the limit.
                    if (length > 0 && _buffer[newline - 1] == (byte)'\r') length--;
                    if (length > maximumBytes) throw new LineTooLongException();
                    var line = _buffer.AsSpan(_start, length).ToArray();
                    // Bytes after the newline stay in the buffer for the next ReadLineAsync. This
                    // is how a reply that arrived in the same packet as the greeting is kept.
                    _start = newline + 1;
                    return line;
                }
                scanned = _end;
                /*
                    One newline-terminated line may come straight off the wire, so refusing only past
                    the limit plus its carriage return keeps boundary-sized lines readable.
                */
                if (_end - _start > maximumBytes + 1) throw new LineTooLongException();
                // The buffer is full. Unread bytes are first moved to the front; the buffer grows
                // only when a single line already fills all of it.
                if (_end == _buffer.Length)
                {
                    if (_start > 0)
                    {
                        Buffer.BlockCopy(_buffer, _start, _buffer, 0, _end - _start);
                        scanned -= _start;
                        _end -= _start;
                        _start = 0;
                    }
                    else
                    {
                        // The buffer doubles, but never past the limit plus 8192 bytes. For
                        // example, 8192 becomes 16384, and so on up to that cap.
                        var grown = new byte[(int)Math.Min(_buffer.Length * 2L,
                            maximumBytes + 8192L)];
                        // The cap was reached and the line still has no newline, so it cannot fit
                        // within the limit.
                        if (grown.Length <= _buffer.Length) throw new LineTooLongException();
                        Buffer.BlockCopy(_buffer, 0, grown, 0, _end);
                        _buffer = grown;
                    }
                }
                var received = await stream.ReadAsync(_buffer.AsMemory(_end), cancellation);
                // End of stream returns null and discards any partial line. SawBytes still records
                // that something arrived.
                if (received == 0) return null;
                SawBytes = true;
                _end += received;
            }
        }
    }

    static Outcome ChannelClosed() => Outcome.Fail(ExitCode.ChannelFault, "channel_closed",
        "The application closed the support channel before it answered. It may have been closed, or " +
        "support access switched off.");

    static Outcome ChannelFault() => Outcome.Fail(ExitCode.ChannelFault, "channel_fault",
        "The application's answer was not one this command line understands. The application and " +
        "this command line may be different versions.");

    /// <summary>
    /// The application's answer, not this command line's opinion: whatever it answers with is what a
    /// caller is told, matched out of the envelope by its "error" code.
    /// </summary>
    static Outcome ReplyOutcome(byte[] sent)
    {
        try
        {
            // An answer may be nested up to 256 levels, deeper than the 32 allowed in --json.
            using var document = JsonDocument.Parse(sent, new JsonDocumentOptions { MaxDepth = 256 });
            var line = AsciiOnly(sent);
            if (line is null) return ChannelFault();
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("ok", out var succeeded)
                || /* Present and boolean: anything else is not one of the two envelopes. */ succeeded.ValueKind is
                    not JsonValueKind.True and not JsonValueKind.False)
            {
                return ChannelFault();
            }
            if (succeeded.ValueKind == JsonValueKind.True)
            {
                var notice = root.TryGetProperty("result", out var result)
                    && result.ValueKind == JsonValueKind.Object
                    && result.TryGetProperty("notice", out var noticeValue)
                    && noticeValue.ValueKind == JsonValueKind.String
                        ? OneLine(noticeValue.GetString()!) : null;
                return new(ExitCode.Ok, line, notice is { Length: > 0 } ? [notice] : []);
            }
            var code = root.TryGetProperty("error", out var error)
                && error.ValueKind == JsonValueKind.String ? OneLine(error.GetString()!) : "";
            // A failure with no usable error code is not a valid envelope, so it is reported as a
            // fault rather than as the action failing.
            if (code.Length == 0) return ChannelFault();
            var detail = root.TryGetProperty("detail", out var detailValue)
                && detailValue.ValueKind == JsonValueKind.String ? OneLine(detailValue.GetString()!) : "";
            // Only unauthorized, timeout and unavailable get their own exit codes. Any other code
            // exits with ActionFailed and quotes the application's own detail.
            return code switch
            {
                "unauthorized" => new(ExitCode.ProofRefused, line,
                    ["The application refused the proof. Support access may have just been switched " +
                        "off and on; try again."]),
                "timeout" => new(ExitCode.TimedOut, line,
                    ["The application stopped waiting for this work. It may still be running; ask " +
                        "for processing-status or try again later."]),
                "unavailable" => new(ExitCode.Off, line, [OffSentence]),
                _ => new(ExitCode.ActionFailed, line,
                    [detail.Length > 0
                        ? "The application answered " + code + ": " + detail
                        : "The application answered " + code + "."]),
            };
        }
        catch (JsonException) { return ChannelFault(); }
    }

    internal static class ExitCode
    {
        internal const int Ok = 0;
        internal const int ActionFailed = 1;
        internal const int Usage = 2;
        internal const int Off = 3;
        internal const int ProofRefused = 4;
        internal const int TimedOut = 5;
        internal const int ChannelFault = 6;
    }
}
