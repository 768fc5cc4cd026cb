using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using ZaldaRen.ServiceHost;

namespace ZaldaRen.Service;

/// <summary>
/// What to run, and in which data root. Kept beside the service as <c>service.json</c>, so the
/// mechanism is not embedded or hard-coded: a different runtime, or a different arrangement of the
/// bundled app, is a matter of editing this file.
/// </summary>
/// <remarks>
/// <c>{dataRoot}</c> is replaced with the data root in the child's executable, arguments and working
/// directory. <c>{installDir}</c> is the bundled app this service was packaged with; usually that is
/// wherever this program sits. <c>{version}</c> is that same app's version, read from its payload
/// manifest.
/// </remarks>
internal sealed record ServiceSettings(string DataRoot, ChildCommand Child)
{
    private const string DataRootToken = "{dataRoot}";
    private const string InstallDirToken = "{installDir}";
    private const string VersionToken = "{version}";

    internal static string BesideExecutable =>
        Path.Combine(AppContext.BaseDirectory, "service.json");

    internal static ServiceSettings Default(string dataRoot) => new(
        dataRoot, new ChildCommand(
            @"{installDir}\node\node.exe",
            new[] { @"{installDir}\coordinator\coordinator.js", "--data-root", DataRootToken,
                    "--resources", InstallDirToken, "--version", VersionToken,
                    "--packaged", "--service" }));

    /// <remarks>
    /// This serializer is for THIS file only. <see cref="ServiceStatus"/> keeps its own, so a change
    /// made for one never lands on the other too.
    /// </remarks>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    /// <summary>
    /// Reads an installed settings file. ANY problem in it — unreadable, not JSON, or none of the
    /// fields — is FATAL. An unrelated file beside this binary must not start a program under the
    /// service identity.
    /// </summary>
    internal static ServiceSettings Load(string path) => Load(path, requireDataRoot: true);

    /// <summary>
    /// A READ-ONLY view of a settings file that need not name a data root. <c>service.json</c> beside
    /// the executable is also the INSTALLER'S TEMPLATE, and the template has no data root — the
    /// installer supplies it.
    ///
    /// Anything that acts on the settings uses <see cref="Load"/> and holds the full contract.
    /// </summary>
    internal static ServiceSettings LoadTemplate(string path) => Load(path, requireDataRoot: false);

    private static ServiceSettings Load(string path, bool requireDataRoot)
    {
        ServiceSettings? settings;
        // Only read, permission and JSON failures are wrapped; they become the single fatal error
        // type that callers such as the status reader catch.
        try { settings = JsonSerializer.Deserialize<ServiceSettings>(File.ReadAllText(path), Json); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            throw new InvalidOperationException($"The service settings {path} could not be read: {exception.Message}", exception);
        }
        // A template may omit the data root, but never the child or its executable; a file lacking
        // them is refused rather than run.
        if (settings is null || requireDataRoot && string.IsNullOrWhiteSpace(settings.DataRoot) || settings.Child is null || string.IsNullOrWhiteSpace(settings.Child.FileName))
            throw new InvalidOperationException($"The service settings {path} must name dataRoot and child.fileName.");
        // Missing values are filled so callers never see null: a template without a root gets an
        // empty one, and absent arguments become an empty list.
        return settings with { DataRoot = settings.DataRoot ?? "", Child = settings.Child with { Arguments = settings.Child.Arguments ?? [] } };
    }

    internal void Save(string path)
    {
        // Written beside, then moved over: an install interrupted halfway must not leave a half
        // settings file that then refuses to load.
        var temporary = path + ".new";
        // The same indented serializer writes the file that Load reads back, so the two never
        // disagree on field names.
        File.WriteAllText(temporary, JsonSerializer.Serialize(this, Json));
        // The move replaces the target in one step, so a reader sees either the old file or the
        // whole new one, never a partial write.
        File.Move(temporary, path, overwrite: true);
    }

    /// <summary>
    /// Settings for an INSTALLED copy: a <c>service.json</c> delivered in the folder is the template
    /// to use, otherwise <see cref="Default"/>; either way the supplied data root is written in.
    /// </summary>
    internal static ServiceSettings ForFolder(string folder, string dataRoot)
    {
        var delivered = Path.Combine(folder, "service.json");
        // The supplied root always wins over any root in the template; Default receives it too,
        // for its own record.
        return (File.Exists(delivered) ? LoadTemplate(delivered) : Default(dataRoot)) with { DataRoot = dataRoot };
    }

    /// <summary>
    /// The child's command, with the data root, the install directory and the bundled app's version
    /// substituted into its executable, arguments and working directory.
    /// </summary>
    internal ChildCommand ResolvedChild(string? installDir = null)
    {
        // Trimming the trailing separator keeps substitution from doubling it: a base of C:\App\
        // would otherwise give C:\App\\node\node.exe.
        installDir = Path.TrimEndingDirectorySeparator(installDir ?? AppContext.BaseDirectory);
        // With no readable manifest the child is still started, and is told version 0.0.0.
        var version = PayloadManifest.TryLoad(installDir)?.Version ?? "0.0.0";
        return Child with
        {
            FileName = Resolve(Child.FileName),
            Arguments = [.. Child.Arguments.Select(Resolve)],
            WorkingDirectory = Child.WorkingDirectory is null ? null : Resolve(Child.WorkingDirectory)
        };

        // Tokens are replaced in a fixed order, so a data root that itself contains {installDir}
        // or {version} is expanded again by the later steps.
        string Resolve(string text) => text
            .Replace(DataRootToken, DataRoot, StringComparison.Ordinal)
            .Replace(InstallDirToken, installDir, StringComparison.Ordinal)
            .Replace(VersionToken, version, StringComparison.Ordinal);
    }
}
