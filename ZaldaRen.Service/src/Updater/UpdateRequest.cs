using System.IO;
using System.Text.RegularExpressions;

namespace ZaldaRen.Updater;

/// <summary>What the coordinator hands the local helper to stage; anything else is refused.</summary>
/// <remarks>
/// An IPC message is not trusted to name a destructive action, so the shape of the request is
/// checked before anything else.
/// </remarks>
internal sealed partial record UpdateRequest(string Package, string Sha256, string Version, bool Rollback = false, bool FromPipe = false, bool AcceptSettingLoss = false)
{
    /// <summary>A request that does not look like an update at all is refused before it sees a console or a file.</summary>
    internal void Validate()
    {
        // Each part is 1 to 5 digits, so "1.2.3" passes and "1.2" or "v1.2.3" are refused.
        if (Version is null || !VersionShape().IsMatch(Version))
            throw new UpdateRefusedException($"\"{Version}\" is not a version (expected x.y.z).");
        if (Sha256 is null || !HashShape().IsMatch(Sha256))
            throw new UpdateRefusedException("The SHA-256 must be 64 hexadecimal characters.");
        if (string.IsNullOrWhiteSpace(Package) || !Path.IsPathFullyQualified(Package))
            throw new UpdateRefusedException("The package must be given as a full path.");
        // A fully qualified path may still start with two separators, which reaches a share or a
        // device; only drive-letter paths pass.
        if (Package.StartsWith(@"\\", StringComparison.Ordinal) || Package.StartsWith("//", StringComparison.Ordinal))
            throw new UpdateRefusedException("The package must be on a local drive, not a network share or a device path.");
        if (!Package.EndsWith(".nupkg", StringComparison.OrdinalIgnoreCase))
            throw new UpdateRefusedException("Only a release package (.nupkg) can be applied. An installer is run by the person installing.");
    }

    /// <summary>Checks that the package lies where the coordinator keeps the packages it downloads.</summary>
    /// <returns>Why the package is somewhere else, or <c>null</c> when it is not and the rest may decide.</returns>
    internal string? OutsideUpdates(string dataRoot)
    {
        // Trimming the trailing separator first keeps the appended one from doubling when dataRoot
        // ends with a separator.
        var folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(Path.Combine(dataRoot, "coordinator", "updates")));
        var full = Path.GetFullPath(Package);
        // The separator is appended so a sibling such as "updates-old" does not pass as inside
        // "updates". The check runs on the resolved full path, so ".." segments cannot climb out.
        if (!full.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            return $"The package must be in {folder}, where the ZaldaRen service downloads its updates.";
        return null;
    }

    [GeneratedRegex(@"^\d{1,5}\.\d{1,5}\.\d{1,5}$")]
    private static partial Regex VersionShape();
    [GeneratedRegex("^[0-9a-fA-F]{64}$")]
    private static partial Regex HashShape();
}
