using ZaldaRen.ServiceHost;
using Microsoft.Win32;

namespace ZaldaRen.Service;

/// <summary>The data root and install root an install, update, repair or uninstall acts on, and where each came from.</summary>
internal sealed record RootChoice(string DataRoot, string InstallRoot, string DataRootFrom, string InstallRootFrom);

internal static class InstallRoots
{
    /// <summary>
    /// The roots were read from the machine record.
    /// </summary>
    internal const string FromRecord = "the machine record";

    internal const string FromService = "the installed service";
    internal const string FromAdoption = "an unfinished move of a person's data";
    internal const string FromCommandLine = "the command line";
    internal const string FromDefault = "the default";

    /// <summary>
    /// The roots an update, a repair or an uninstall should act on: what the command line named, else what the
    /// installed service uses, else, for the data root, an unfinished move of someone's data, else the default.
    /// </summary>
    /// <remarks>
    /// A named install root or data root that differs from the installed service's is refused, and so is a
    /// data root other than the destination of an unfinished move.
    /// </remarks>
    internal static RootChoice Choose(
        string? namedDataRoot, string? namedInstallRoot, ExistingService? existing, Func<string, string?> unfinishedAdoption,
        string? defaultDataRoot = null, string? defaultInstallRoot = null,
        Func<string, DriveType>? driveType = null, string verb = "install")
    {
        // A named install root must be a machine path; the installed one or the default only has
        // to be local.
        var (installRoot, installRootFrom) = namedInstallRoot is not null
            ? (Path: InstallPlan.MachinePath(namedInstallRoot, "install root", driveType), From: FromCommandLine)
            : existing is not null
                ? (Path: InstallPlan.LocalPath(existing.InstallRoot, "install root"), From: existing.Source)
                : (Path: InstallPlan.LocalPath(defaultInstallRoot ?? ServiceNames.DefaultInstallRoot, "install root"),
                    From: FromDefault);

        // A repair or update may not move an installed service; only an uninstall followed by an
        // install can.
        if (namedInstallRoot is not null && existing is not null && !Same(installRoot, existing.InstallRoot))
        {
            throw new InstallRefusedException(
                "ZaldaRen's service is installed in " + existing.InstallRoot + " (" + existing.Source +
                "), not " + installRoot + ". Nothing was changed. " +
                (verb == "install"
                    ? "Run install without --install-root to repair it there, or uninstall it first to install it somewhere else."
                    : "Run " + verb + " without --install-root to use the installed service's install root."));
        }

        // The unfinished move is looked up in the chosen install root, so it is found only after
        // that root is settled.
        var adopted = unfinishedAdoption(installRoot) is { } filesAreAt
            ? InstallPlan.LocalPath(filesAreAt, "data root")
            : null;

        // The data root comes from the command line, else the installed service, else an
        // unfinished move, else the default.
        var (dataRoot, dataRootFrom) = namedDataRoot is not null
            ? (Path: InstallPlan.MachinePath(namedDataRoot, "data root", driveType), From: FromCommandLine)
            : existing is not null
                ? (Path: InstallPlan.LocalPath(existing.DataRoot, "data root"), From: existing.Source)
                : adopted is not null
                    ? (Path: adopted, From: FromAdoption)
                    : (Path: InstallPlan.LocalPath(defaultDataRoot ?? ServiceNames.DefaultDataRoot, "data root"),
                        From: FromDefault);

        if (namedDataRoot is not null && existing is not null)
            RefuseAnotherDataRoot(dataRoot, existing, verb);

        // The unfinished move's destination is the only data root it may be finished into.
        if (adopted is not null && !Same(adopted, dataRoot))
        {
            throw new InstallRefusedException("A move of a person's ZaldaRen data into " + adopted +
                                              " has not finished. Nothing was changed. Run install without --data-root to finish it there.");
        }

        return new RootChoice(dataRoot, installRoot, dataRootFrom, installRootFrom);
    }

    /// <summary>
    /// Refuses a data root that is not the one the installed service keeps its data in.
    /// </summary>
    internal static void RefuseAnotherDataRoot(string dataRoot, ExistingService existing, string verb)
    {
        if (Same(dataRoot, existing.DataRoot))
            return;

        throw new InstallRefusedException(
            "ZaldaRen's service keeps its data in " + existing.DataRoot + " (" + existing.Source +
            "), not " + dataRoot + ". Nothing was changed. " +
            (verb == "install"
                ? "Run install without --data-root to repair it, or uninstall it first (its data stays) to use another folder."
                : "Run " + verb + " without --data-root to use the installed service's data root."));
    }

    /// <summary>
    /// The installed service, however far it has got with the job of being one.
    /// </summary>
    /// <remarks>
    /// Read from the machine record first, and only then from the service's registration.
    /// </remarks>
    internal static ExistingService? Existing() => Existing(WindowsInstallActions.MachineRecord,
        () => Registry.GetValue(
            @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\ZaldaRen", "ImagePath", null) as string);

    internal static ExistingService? Existing(
        Func<MachineRecordValues?> record, Func<string?> imagePath)
    {
        try
        {
            // A record that is present wins; the registration is consulted only when there is none
            // or it cannot be read.
            if (record() is { } recorded)
                return new ExistingService(recorded.InstallRoot, recorded.DataRoot, FromRecord);
        }
        catch (Exception exception)
            when (exception is System.Security.SecurityException or
                UnauthorizedAccessException or IOException)
        {
            // A record that cannot be read: fall back to what the service registered.
        }

        string? imagePathText = null;
        try
        {
            imagePathText = imagePath();
        }
        catch (Exception exception)
            when (exception is System.Security.SecurityException or
                UnauthorizedAccessException or IOException or PlatformNotSupportedException)
        {
            // A registration that cannot be read counts as none.
        }

        return Registered(imagePathText);
    }

    /// <summary>
    /// The service's ImagePath, read apart.
    /// </summary>
    /// <remarks>
    /// Only a local, fully qualified path to the service's executable inside the current link is accepted,
    /// and the data root is taken from the settings file beside it.
    /// </remarks>
    internal static ExistingService? Registered(string? imagePath)
    {
        // ImagePath may be quoted and padded; both are stripped before the path is checked.
        var executable = imagePath?.Trim().Trim('"');
        // Network paths are refused, so the data and install roots are always on this machine.
        if (string.IsNullOrWhiteSpace(executable) || !Path.IsPathFullyQualified(executable) ||
            executable.StartsWith(@"\\", StringComparison.Ordinal) ||
            !string.Equals(
                Path.GetFileName(executable), "ZaldaRen.Service.exe", StringComparison.OrdinalIgnoreCase))
            return null;

        var folder = Path.GetDirectoryName(executable);
        // Only an executable directly inside "current" is accepted, so the install root is the
        // parent of that link.
        if (folder is null ||
            !string.Equals(Path.GetFileName(folder), "current", StringComparison.OrdinalIgnoreCase))
            return null;

        var installRoot = Path.GetDirectoryName(folder);
        if (installRoot is null)
            return null;

        try
        {
            var recorded = ServiceSettings.Load(Path.Combine(folder, "service.json"));
            return Path.IsPathFullyQualified(recorded.DataRoot) && !recorded.DataRoot.StartsWith(@"\\", StringComparison.Ordinal)
                ? new ExistingService(installRoot, recorded.DataRoot, FromService)
                : null;
        }
        catch (InvalidOperationException)
        {
            // Settings that cannot be loaded mean no installed service is recognised.
            return null;
        }
    }

    /// <summary>
    /// Comparison ignores case and a trailing separator, so "C:\A\" and "c:\a" are the same.
    /// </summary>
    private static bool Same(string left, string right) =>
        string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(left)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(right)), StringComparison.OrdinalIgnoreCase);
}
internal sealed record ExistingService(string InstallRoot, string DataRoot, string Source);
