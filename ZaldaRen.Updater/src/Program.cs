namespace ZaldaRen.Updater;

using System.ComponentModel;
using System.Security;
using System.ServiceProcess;
using System.Text.Json;
using ZaldaRen.Service;
using ZaldaRen.ServiceHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging.EventLog;
using Microsoft.Win32;

/// <summary>
/// This project does one thing, and only one thing: ZaldaRen.Service.exe replaces itself
/// while it is running, and an .exe that is running cannot be replaced. The hand-off is done
/// instead: the Service starts this project, this project does the whole update, and the
/// Service — which has never stopped — reports the result.
/// </summary>
internal static class UpdaterProgram
{
    private const string Usage = "Usage: ZaldaRen.Updater.exe apply --package <full path of the .nupkg> --sha256 <hex> --version <x.y.z> [--rollback [--accept-setting-loss]]";

    /// <summary>
    /// The install root is read again from the machine record on every access, and falls back to
    /// the default root when there is no record.
    /// </summary>
    internal static string InstallRoot => WindowsInstallActions.MachineRecord()?.InstallRoot ?? ServiceNames.DefaultInstallRoot;

    /// <summary>
    /// The catch-up of the support service, started with the Windows service. The service does
    /// not stop before it has finished.
    /// </summary>
    private static Task supportCatchUp = Task.CompletedTask;

    private static async Task<int> Main(string[] args)
    {
        // Only a start with no arguments under the service control manager runs as the service.
        // Any argument, even when started by the service manager, takes the command-line path.
        if (args.Length == 0 && WindowsServiceHelpers.IsWindowsService())
        {
            LogLegacyRecordMove();
            // The catch-up starts before the host is built so it runs alongside the pipe.
            // PipeWorker awaits it before stopping, so the service never exits while it is still
            // running.
            supportCatchUp = Task.Run(CatchUpSupportService);
            var builder = Host.CreateApplicationBuilder();
            builder.Services.AddWindowsService(options => options.ServiceName = "ZaldaRenUpdater");
            builder.Services.Configure<EventLogSettings>(log => log.SourceName = "ZaldaRen");
            builder.Services.AddHostedService<PipeWorker>();
            await builder.Build().RunAsync();
            return 0;
        }

        var first = args.FirstOrDefault()?.ToLowerInvariant();
        if (first == "file-list")
        {
            return FileList(args.Skip(1));
        }
        if (first == "verify-package")
        {
            return VerifyPackage(args.Skip(1));
        }
        if (first is not "apply")
        {
            Console.Error.WriteLine(Usage);
            return 2;
        }
        // Elevation is checked only for apply. file-list and verify-package run above this check
        // and never need an administrator.
        if (!Elevation.IsElevated())
        {
            Console.Error.WriteLine("This command changes Windows services and needs an administrator. Run it from an elevated prompt.");
            return 5;
        }

        UpdateRequest request;
        try
        {
            var options = CommandOptions.Parse(args.Skip(1), switches: ["--rollback", "--accept-setting-loss"], values: ["--package", "--sha256", "--version"]);
            // FromPipe is always false from the command line. Only the rollback and setting-loss
            // switches come from the user.
            request = new UpdateRequest(options.Required("--package"), options.Required("--sha256"), options.Required("--version"), options.Has("--rollback"), FromPipe: false, options.Has("--accept-setting-loss"));
        }
        catch (ArgumentException ex)
        {
            Console.Error.WriteLine(ex.Message);
            Console.Error.WriteLine(Usage);
            return 2;
        }
        var result = ApplyRequest(request);
        Console.WriteLine(UpdaterPipeServer.Line(result));
        // Exit codes: 0 means the update was applied, 1 means it was rolled back, and 2 covers
        // every other outcome. Exit code 2 is also used for a usage error and 5 for a missing
        // elevation.
        return result.Outcome switch { UpdateOutcome.Applied => 0, UpdateOutcome.RolledBack => 1, _ => 2 };
    }

    /// <summary>
    /// The manifest's entire truth that the Setup publisher needs: every file that belongs to
    /// the release, written as <c>service-files.json</c> into the folder it was given. Used on
    /// the file before it is compressed, so the gate is exactly the inventory the updater will
    /// later read and enforce after the files have travelled through a package.
    /// </summary>
    private static int FileList(IEnumerable<string> arguments)
    {
        try
        {
            var resources = CommandOptions.Parse(arguments, [], ["--resources"]).Required("--resources");
            var list = ReleaseFileList.FromResources(resources);
            // The list is written inside the service-payload folder under the resources root. That
            // folder must already exist, or the write fails with an IOException and the exit code
            // is 2.
            var destination = Path.Combine(resources, "service-payload", "service-files.json");
            File.WriteAllBytes(destination, list.ToBytes());
            Console.WriteLine($"{list.Files.Count} files of version {list.Version} listed in {destination}.");
            return 0;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidDataException or IOException or UpdateRefusedException)
        {
            Console.Error.WriteLine(ex.Message);
            return 2;
        }
    }

    /// <summary>
    /// What ZaldaRen.Setup asks of the package it builds: unpacking it reproduces exactly
    /// the service files the list names, for the version given, and unless only the hashes are
    /// asked for, the files carry valid signatures. Takes the finished file by path so the
    /// compressed copy never has to exist twice in memory.
    /// </summary>
    private static int VerifyPackage(IEnumerable<string> arguments)
    {
        // Each run expands into its own GUID-named temp folder, so runs happening at the same time
        // never share files. The finally block removes the folder whether the check succeeds or
        // fails.
        var expansion = Path.Combine(Path.GetTempPath(), $"ZaldaRen.verify-{Guid.NewGuid():N}");
        try
        {
            var options = CommandOptions.Parse(arguments, switches: ["--hashes-only"], values: ["--package", "--version"]);
            var version = options.Required("--version");
            Directory.CreateDirectory(expansion);
            // The stream is closed before verification starts, so the package file is not held
            // open while the expanded files are checked.
            using (var stream = new FileStream(options.Required("--package"), FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var packaged = PackagePayload.Expand(stream, expansion);
                if (packaged.Version != version)
                {
                    throw new UpdateRefusedException($"The package is version {packaged.Version}, not {version}.");
                }
            }
            var hashesOnly = options.Has("--hashes-only");
            if (hashesOnly)
            {
                // With --hashes-only, the file list is still checked against the version and the
                // pinned publisher. Only the signatures on the individual files are skipped.
                ReleaseFileList.Verify(expansion, version, null, PublisherPin.Dravobex);
            }
            else
            {
                new PackageVerification(new AuthenticodeChecker()).Verify(expansion, version);
            }
            Console.WriteLine($"The package's service files for {version} are exactly its signed file list{(hashesOnly ? " (signatures not asked)" : "")}.");
            return 0;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException or UpdateRefusedException)
        {
            Console.Error.WriteLine(ex.Message);
            return 2;
        }
        finally
        {
            try
            {
                // A failure to clean up is swallowed, so the exit code always reflects the package
                // check and never the temp folder.
                if (Directory.Exists(expansion)) Directory.Delete(expansion, true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    /// <param name="idle">How long to wait for a connection before giving up.</param>
    private static Task ServeOnce(UpdaterPipeServer server, CancellationToken stop, TimeSpan idle)
    {
        return server.RunAsync(stop, idle);
    }

    private static UpdateResult ApplyRequest(UpdateRequest request)
    {
        // The legacy record is moved before the applier is built, because InstallRoot reads the
        // machine record.
        LogLegacyRecordMove();
        return Applier().Apply(request);
    }

    /// <summary>
    /// The same startup move the Service makes, here as well: this project is the first that
    /// runs after the Service file leaves the install folder, so an update that went through
    /// here could not have noted the version anywhere.
    /// </summary>
    private static void LogLegacyRecordMove()
    {
        var moved = WindowsInstallActions.MoveLegacyMachineRecord();
        if (moved is null) return;
        var reporter = new WindowsEventReporter();
        if (moved.Failed) reporter.Error($"ZaldaRen.Updater: {moved.Message}");
        else reporter.Information($"ZaldaRen.Updater: {moved.Message}");
    }

    /// <summary>
    /// What comes first, and on its own thread: an earlier build's files, pulled back by an
    /// installed version that never knew the name.
    /// </summary>
    private static void CatchUpSupportService()
    {
        var caughtUp = SupportServiceCatchUp.AtUpdaterStart(() => InstallPlan.Current(InstallRoot), () => WindowsInstallActions.MachineRecord()?.DataRoot, SupportServiceInstall.InstalledProgram, UpdateApplier.RefreshSupportService, root => SupportServiceInstall.MissingWhileOn(root, SupportServiceInstall.InstalledProgram, new WindowsSupportService(), DateTimeOffset.UtcNow) is not null);
        if (caughtUp is null) return;
        try
        {
            new WindowsEventReporter().Information($"ZaldaRen.Updater: {caughtUp}");
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or SecurityException)
        {
        }
    }

    private static UpdateApplier Applier()
    {
        var reporter = new WindowsEventReporter();
        var verify = new AuthenticodeChecker();
        return new UpdateApplier(new VersionSwap(InstallRoot), new PackageVerification(verify), new WindowsServiceController(), reporter, null, UpdateApplier.RefreshSupportService);
    }

    /// <summary>
    /// Serves the update pipe once, then waits for the support catch-up and stops the host.
    /// </summary>
    private sealed class PipeWorker : BackgroundService
    {
        internal static readonly TimeSpan Idle = TimeSpan.FromMinutes(5);

        private readonly IHostApplicationLifetime lifetime;

        public PipeWorker(IHostApplicationLifetime lifetime)
        {
            this.lifetime = lifetime;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            try
            {
                // The pipe is served for a single request, or until it has been idle for five
                // minutes, and then the host stops. The Service starts this updater again for each
                // update.
                await ServeOnce(new UpdaterPipeServer(ApplyRequest, "ZaldaRen.Updater", true), stoppingToken, Idle);
            }
            catch (InvalidOperationException ex)
            {
                new WindowsEventReporter().Error($"ZaldaRen.Updater: {ex.Message}");
            }
            await supportCatchUp;
            lifetime.StopApplication();
        }
    }
}

/// <summary>
/// How long the Service gets to stop itself once asked, how long a swapped version has to
/// prove itself, and how often it is looked at meanwhile.
/// </summary>
internal sealed record UpdateApplierOptions
{
    /// <summary>
    /// How long the update waits for the Service to stop before it stops waiting.
    /// </summary>
    internal TimeSpan StopTimeout { get; init; } = TimeSpan.FromSeconds(90);

    /// <summary>
    /// How long a swapped version has to prove itself by staying up before it is kept.
    /// </summary>
    internal TimeSpan HealthTimeout { get; init; } = TimeSpan.FromSeconds(300);

    internal TimeSpan PollInterval { get; init; } = TimeSpan.FromSeconds(1);
}

/// <summary>
/// What this project asks of the Windows services and the registry: whether the Service runs,
/// stopping and starting it, asking its coordinator, and noting the version in use.
/// </summary>
internal sealed class WindowsServiceController : IServiceController
{
    public bool IsInstalled => WindowsServices.State("ZaldaRen") is not null;

    public bool IsRunning => WindowsServices.State("ZaldaRen") == ServiceControllerStatus.Running;

    public void Stop(TimeSpan timeout)
    {
        WindowsServices.Stop("ZaldaRen", timeout);
    }

    public void Start()
    {
        WindowsServices.Start("ZaldaRen");
    }

    public CoordinatorAnswer? Answering(string dataRoot)
    {
        // The coordinator gets five seconds per step. A null answer means it is not answering.
        return CoordinatorGreeting.Answer(dataRoot, TimeSpan.FromSeconds(5));
    }

    public void RecordVersion(string version)
    {
        try
        {
            // The version is written under the ZaldaRen service's Parameters key in HKLM. If
            // the write fails, the failure is logged and the update itself is not failed.
            MachineRecordRegistry.SetVersion(Registry.LocalMachine, "SYSTEM\\CurrentControlSet\\Services\\ZaldaRen\\Parameters", version);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
            new WindowsEventReporter().Error($"ZaldaRen.Updater: the version in use could not be noted in the machine record ({ex.Message}).");
        }
    }
}

/// <summary>
/// A one-line greeting and answer, one message each way, naming the running version and the
/// update phase. If the coordinator is not answering, this answers null.
/// </summary>
internal static class CoordinatorGreeting
{
    private const string ProofDomain = "zaldaren-coordinator-v1";

    /// <param name="dataRoot">The machine folder whose coordinator/endpoint.json names the port and the secret.</param>
    internal static string? Version(string dataRoot, TimeSpan timeout)
    {
        return Answer(dataRoot, timeout)?.Version;
    }

    /// <param name="dataRoot">The machine folder whose coordinator/endpoint.json names the port and the secret.</param>
    internal static CoordinatorAnswer? Answer(string dataRoot, TimeSpan timeout)
    {
        try
        {
            using var endpoint = JsonDocument.Parse(File.ReadAllText(Path.Combine(dataRoot, "coordinator", "endpoint.json")));
            return Greet(endpoint.RootElement.GetProperty("port").GetInt32(), Base64Url(endpoint.RootElement.GetProperty("secret").GetString() ?? ""), endpoint.RootElement.GetProperty("protocol").GetInt32(), timeout);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or KeyNotFoundException or InvalidOperationException or FormatException
            or System.Net.Sockets.SocketException or TimeoutException or AggregateException)
        {
            return null;
        }
    }

    /// <summary>
    /// <paramref name="protocol"/> is the protocol version named in the endpoint file, sent
    /// with the greeting.
    /// </summary>
    internal static CoordinatorAnswer? Greet(int port, byte[] secret, int protocol, TimeSpan timeout)
    {
        using var client = new System.Net.Sockets.TcpClient { NoDelay = true };
        // If the connection is not made within the timeout, the answer is null and no exception is
        // thrown.
        if (!client.ConnectAsync("127.0.0.1", port).Wait(timeout)) return null;
        using var stream = client.GetStream();
        // Each read and write gets the full timeout on its own, so the whole greeting can take
        // several times the timeout in total.
        stream.ReadTimeout = stream.WriteTimeout = (int)timeout.TotalMilliseconds;
        // The client nonce is 32 random bytes written as unpadded base64url, so both nonces in the
        // proof use the same alphabet the endpoint secret uses.
        var clientNonce = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        Send(stream, new { hello = new { protocol, role = "updater", client = "ZaldaRen.Updater", clientNonce } });
        using var challenge = JsonDocument.Parse(ReadLine(stream));
        if (!challenge.RootElement.TryGetProperty("challenge", out var value)) return null;
        var serverNonce = value.GetProperty("serverNonce").GetString() ?? "";
        // The version the challenge names is the running version.
        var version = value.GetProperty("version").GetString();
        using var hmac = new System.Security.Cryptography.HMACSHA256(secret);
        // The proof is an HMAC-SHA256 over the domain, the server nonce and the client nonce
        // joined by newlines. Changing the order or the separator makes every proof fail on the
        // coordinator's side.
        var proof = Convert.ToHexStringLower(hmac.ComputeHash(System.Text.Encoding.UTF8.GetBytes($"{ProofDomain}\n{serverNonce}\n{clientNonce}")));
        Send(stream, new { proof });
        using var reply = JsonDocument.Parse(ReadLine(stream));
        // The version from the challenge is only returned after the coordinator has welcomed the
        // proof. A missing version or a refused proof both give null.
        if (version is null || !reply.RootElement.TryGetProperty("welcome", out var welcome)) return null;
        // The phase is optional. A welcome that is not an object, or that has no phase string,
        // still counts as an answer with a null phase.
        var phase = welcome.ValueKind == JsonValueKind.Object && welcome.TryGetProperty("phase", out var phaseValue) && phaseValue.ValueKind == JsonValueKind.String ? phaseValue.GetString() : null;
        return new CoordinatorAnswer(version, phase);
    }

    private static void Send(System.Net.Sockets.NetworkStream stream, object message)
    {
        stream.Write(System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(message) + "\n"));
    }

    private static string ReadLine(System.Net.Sockets.NetworkStream stream)
    {
        var buffer = new List<byte>();
        // Each message is capped at 64 KiB, so a peer that never sends a newline cannot make the
        // buffer grow without limit.
        while (buffer.Count < 64 * 1024)
        {
            var next = stream.ReadByte();
            if (next < 0) throw new IOException("The coordinator closed the connection during its greeting.");
            // The newline ends the message and is not part of the returned text. The bytes are
            // decoded only once the whole line is in, so a multi-byte character is never split.
            if (next == '\n') return System.Text.Encoding.UTF8.GetString(buffer.ToArray());
            buffer.Add((byte)next);
        }
        throw new IOException("The coordinator's greeting was too long.");
    }

    private static byte[] Base64Url(string value)
    {
        var padded = value.Replace('-', '+').Replace('_', '/');
        // Pads the base64url text back to a multiple of four with '=' before decoding, for example
        // a 43-character secret gets one '=' to make 44.
        return Convert.FromBase64String(padded.PadRight(padded.Length + (4 - padded.Length % 4) % 4, '='));
    }
}

/// <summary>
/// The coordinator's answer: the running version, with the phase it was in.
/// </summary>
internal sealed record CoordinatorAnswer(string Version, string? Phase)
{
    /// <summary>
    /// True when exactly this version answered and its phase is "started".
    /// </summary>
    internal bool IsStarted(string version) => Version == version && Phase == "started";
}
