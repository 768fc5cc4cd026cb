/*
 * Applies one requested update in two phases, and every outcome goes to the event reporter through
 * Report. The first phase checks the request and the machine, then stages and verifies the
 * package. Any refusal or listed I/O fault there discards staging and reports Refused with nothing
 * changed. The second phase stops the service, promotes the staged folder, writes its settings,
 * switches the junction and waits for health. On success it prunes old versions and refreshes the
 * support service; on failure it restores the earlier folder and reports RolledBack.
 */
using System.ComponentModel;
using System.Diagnostics;
using ZaldaRen.ServiceHost;
using ZaldaRen.Service;

namespace ZaldaRen.Updater;

/// <summary>Applies one update. It refuses what may not be applied, then stages
/// and verifies the package and moves the service to the new version's folder.
/// When the new version does not come up, it goes back to the earlier
/// one.</summary>
internal sealed class UpdateApplier(
    VersionSwap versions,
    PackageVerification verification,
    IServiceController service,
    IEventReporter events,
    UpdateApplierOptions? options = null,
    Func<string, string, SupportServiceInstall.RefreshResult>? refreshSupportService = null)
{
    /// <summary>
    /// Callers may pass null, and the defaults then supply the stop, health and poll timings used
    /// throughout.
    /// </summary>
    private readonly UpdateApplierOptions options = options ?? new UpdateApplierOptions();

    /// <summary>Bring the support service along to the new version's folder.
    /// The result says what happened, in a line of its own.</summary>
    /// <remarks>
    /// Internal, and reached through the injectable refresh delegate, so that
    /// a test does not install a service on its agent.
    /// </remarks>
    internal static SupportServiceInstall.RefreshResult RefreshSupportService(string folder, string dataRoot) =>
        SupportServiceInstall.RefreshAlone(() => SupportServiceInstall.Refresh(
            program: SupportServiceInstall.Program(folder),
            installedProgram: SupportServiceInstall.InstalledProgram,
            supportStateDirectory: SupportSwitch.DefaultSupportStateDirectory,
            dataRoot: dataRoot,
            service: new WindowsSupportService(),
            installer: new ProcessSupportServiceInstaller(),
            applyAcl: true,
            members: () => WindowsInstallActions.GroupMembers("ZaldaRen Users")));

    internal UpdateResult Apply(UpdateRequest request)
    {
        events.Information($"ZaldaRen update: applying version {request.Version} from {request.Package}.");

        // Read before the try because Restore and Prune both need it later; null means no version
        // is in use, which is refused below.
        var previous = versions.CurrentTarget();
        string dataRoot;
        try
        {
            // Validate reports a bad request by throwing UpdateRefusedException, which the catch
            // below turns into a Refused result.
            request.Validate();
            if (!service.IsInstalled)
                throw new UpdateRefusedException("The ZaldaRen service is not installed on this computer.");
            if (previous is null)
                throw new UpdateRefusedException("No version of the ZaldaRen service is in use on this computer. Install it first.");

            var installed = versions.InstalledVersion();
            // With 3.1.0 installed, a request for 3.0.0 is refused here unless Rollback is set,
            // and then it goes on to the floor check. An equal version passes here but is refused
            // later by PrepareStaging as already installed.
            if (!request.Rollback && installed is not null && Version.Parse(request.Version) < installed)
                throw new UpdateRefusedException(
                    $"Version {request.Version} is older than the installed {installed}. An older version is applied only when the request says it is a rollback.");

            dataRoot = ServiceSettings.Load(Path.Combine(previous, "service.json")).DataRoot;

            // The floor is consulted only for a real downgrade under Rollback without
            // AcceptSettingLoss; a non-null answer is the reason for refusing.
            if (request.Rollback && !request.AcceptSettingLoss && installed is not null && Version.Parse(request.Version) < installed)
            {
                var floor = DowngradeFloor.Refusal(dataRoot, request.Version);
                if (floor is not null)
                    throw new UpdateRefusedException(floor);
            }

            if (request.FromPipe)
            {
                var outside = request.OutsideUpdates(dataRoot);
                if (outside is not null)
                    throw new UpdateRefusedException(outside);
            }

            // Staging happens before the service is stopped, so a bad package is refused while the
            // running version keeps serving.
            Stage(request);
        }
        catch (Exception fault) when (fault is UpdateRefusedException
                                           or IOException
                                           or UnauthorizedAccessException
                                           or InvalidOperationException)
        {
            // Exceptions outside the four filtered types are not caught and leave Apply.
            TryDiscard(request);
            return Report(UpdateOutcome.Refused,
                $"ZaldaRen update to {request.Version} was refused: {fault.Message} Nothing was changed.");
        }

        // Tracks whether the junction moved. If Stop or Promote fails, current still points at the
        // earlier folder and Restore must not touch it.
        var activated = false;
        string failure;
        try
        {
            service.Stop(options.StopTimeout);
            var folder = versions.Promote(request.Version);
            // The promoted folder gets a fresh service.json that points at the same data root as
            // before.
            ServiceSettings.ForFolder(folder, dataRoot).Save(Path.Combine(folder, "service.json"));
            versions.Activate(request.Version);
            activated = true;
            service.Start();

            if (WaitUntilHealthy(dataRoot, request.Version))
            {
                // Prune runs only after health is confirmed and keeps the earlier folder, so a
                // later rollback still has it.
                versions.Prune(previous);
                service.RecordVersion(request.Version);
                // A failed support refresh only adds a line to the message; the outcome stays
                // Applied.
                var support = TryRefreshSupportService(folder, dataRoot);
                return Report(UpdateOutcome.Applied,
                    "ZaldaRen was updated to version " + request.Version + "." + (support is null ? "" : " " + support));
            }

            // The seconds are rounded, so a HealthTimeout of 89.6 s reads as 90 s.
            failure = $"the service was not running as version {request.Version} with its product started within {options.HealthTimeout.TotalSeconds:0} s";
        }
        catch (Exception fault) when (fault is IOException
                                           or UnauthorizedAccessException
                                           or InvalidOperationException
                                           or Win32Exception
                                           or System.ServiceProcess.TimeoutException)
        {
            failure = fault.Message;
        }

        // Restore runs after both a failed health wait and a thrown fault. TryDiscard is harmless
        // after Promote, because the staging folder has already been moved away by then.
        var restored = Restore(previous, activated);
        TryDiscard(request);
        return Report(UpdateOutcome.RolledBack,
            $"ZaldaRen update to {request.Version} was undone: {failure}. {restored}");
    }

    /// <summary>Check the package's hash, expand it into the version's staging
    /// folder and verify what was laid down there.</summary>
    private void Stage(UpdateRequest request)
    {
        // The same read-only stream is hashed and then expanded. The hash check comes before
        // PrepareStaging, so a mismatched package never touches the staging folder.
        using var package = new FileStream(request.Package, FileMode.Open, FileAccess.Read, FileShare.Read);
        PackageVerification.VerifyHash(package, request.Sha256);
        var staging = versions.PrepareStaging(request.Version);
        var manifest = PackagePayload.Expand(package, staging);
        // The comparison is ordinal, so a manifest that says 3.1 is refused for a request of
        // 3.1.0.
        if (!string.Equals(manifest.Version, request.Version, StringComparison.Ordinal))
            throw new UpdateRefusedException(
                $"The package is version {manifest.Version}, not the {request.Version} that was asked for.");
        verification.Verify(staging, request.Version);
    }

    /// <summary>The support service's line for the report, or null when there
    /// is no refresh to run.</summary>
    private string? TryRefreshSupportService(string folder, string dataRoot)
    {
        // Without a delegate there is no refresh, and the report gets no extra line.
        if (refreshSupportService is null)
            return null;

        try
        {
            return refreshSupportService(folder, dataRoot).Line;
        }
        catch (Exception fault) when (fault is IOException
                                           or UnauthorizedAccessException
                                           or InvalidOperationException
                                           or ArgumentException
                                           or Win32Exception)
        {
            // Faults become a report line instead of propagating, which keeps a successful update
            // reported as Applied.
            return "The ZaldaRen support service keeps its earlier copy (" + fault.Message + ").";
        }
    }

    /// <summary>Whether the service is running and answers as the given
    /// version with its product started, within the health timeout.</summary>
    private bool WaitUntilHealthy(string dataRoot, string version)
    {
        var elapsed = Stopwatch.StartNew();
        while (true)
        {
            // A null answer from Answering counts as not healthy through the ?? false.
            if (service.IsRunning && (service.Answering(dataRoot)?.IsStarted(version) ?? false))
                return true;
            // The timeout is checked only after a probe, so a zero timeout still probes once. The
            // total wait can pass HealthTimeout by about one poll interval plus a probe.
            if (elapsed.Elapsed >= options.HealthTimeout)
                return false;
            Thread.Sleep(options.PollInterval);
        }
    }

    /// <summary>Put the earlier version back in use and say how that went.</summary>
    private string Restore(string? previous, bool activated)
    {
        try
        {
            service.Stop(options.StopTimeout);
            // When not activated, current already points at the earlier folder, so only a restart
            // is needed.
            if (activated)
                versions.Rollback(previous);
            service.Start();
            return "The earlier version in " + previous + " is in use again.";
        }
        catch (Exception fault) when (fault is IOException
                                           or UnauthorizedAccessException
                                           or InvalidOperationException
                                           or Win32Exception
                                           or System.ServiceProcess.TimeoutException)
        {
            // A failed restore is reported as text only; the outcome is still RolledBack.
            return "Going back to the earlier version also failed: " + fault.Message;
        }
    }

    private static bool IsVersion(UpdateRequest request)
    {
        try
        {
            request.Validate();
            return true;
        }
        catch (UpdateRefusedException)
        {
            return false;
        }
    }

    /// <summary>Remove the request's staging folder, where the request names a
    /// valid version at all.</summary>
    private void TryDiscard(UpdateRequest request)
    {
        // Only a request that passes Validate has its staging folder removed. Delete errors are
        // swallowed so that cleanup never replaces the report.
        if (!IsVersion(request))
            return;

        try
        {
            versions.DiscardStaging(request.Version);
        }
        catch (Exception fault) when (fault is IOException or UnauthorizedAccessException)
        {
        }
    }

    private UpdateResult Report(UpdateOutcome outcome, string message)
    {
        // Only Applied is logged as information; Refused and RolledBack are both logged as errors.
        if (outcome == UpdateOutcome.Applied)
            events.Information(message);
        else
            events.Error(message);
        return new UpdateResult(outcome, message);
    }
}
