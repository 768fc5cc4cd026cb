using System.Diagnostics;
using System.Security.Cryptography;
using ZaldaRen.ServiceHost;
using ZaldaRen.Updater;

namespace ZaldaRen.Service;

/// <summary>
/// What each part of the installed product is, and whether it belongs with the version folder's
/// signed files: the inputs to the <see cref="PartsReport"/>.
/// </summary>
internal static class ProductParts
{
    internal const string Service = "service";
    internal const string Updater = "updater";
    internal const string Coordinator = "coordinator";
    internal const string Engine = "engine";
    internal const string SupportAgent = "support agent";

    /// <summary>The version folder's files, each named by its product part.</summary>
    internal static readonly IReadOnlyList<(string Part, string RelativePath)> FolderParts =
    [
        (Service, "ZaldaRen.Service.exe"),
        (Updater, "ZaldaRen.Updater.exe"),
        (Coordinator, Path.Combine("coordinator", "coordinator.js")),
        (Engine, Path.Combine("document-engine", "ZaldaRen.DocumentEngine.exe")),
    ];

    /// <summary>The parts of the installed product, read against its current version folder.</summary>
    internal static PartsReport Read(
        string versionFolder, string installedSupportProgram, string? installRoot,
        string? fallbackVersion, DateTimeOffset now,
        IReadOnlyList<string>? repairs = null, string? supportMissing = null)
    {
        // The manifest's version wins; the fallback is used only when the folder has no readable
        // manifest.
        var product = PayloadManifest.TryLoad(versionFolder)?.Version ?? fallbackVersion;
        var signed = SignedList(versionFolder);
        var parts = new List<PartReading>();
        foreach (var (part, relative) in FolderParts)
        {
            var source = Path.Combine(versionFolder, relative);
            if (!File.Exists(source))
            {
                // A part absent from the folder is reported without hash or version and still
                // appears in the summary as missing.
                parts.Add(new PartReading(part, source, null, null, null, null, "missing", "not in the version folder"));
                continue;
            }
            var hash = Sha256Of(source);
            string? listed = signed is null ? null :
                signed.TryGetValue(PayloadManifest.Normalized(relative), out var sha)
                    ? (hash is not null && sha.Equals(hash, StringComparison.OrdinalIgnoreCase) ? "matches" : "differs")
                    : "not-listed";
            // The coordinator has no version resource of its own; it belongs to the product version.
            var version = part == Coordinator ? product : NumericVersion(ProductVersionOf(source));
            // A part counts as in step only when its version matches the product and the signed
            // list does not contradict it; with no signed list at all (listed null), the version
            // alone decides.
            var inStep = SameVersion(version, product)
                ? listed is not ("differs" or "not-listed")
                : false;
            parts.Add(new PartReading(part, source, version, hash, null, listed,
                hash is null ? "unread" : inStep ? "in-step" : "out-of-step",
                listed is "differs" ? "not the file this version was signed with" : null));
        }
        // A caller-supplied reason for a missing agent overrides reading the installed file.
        parts.Add(supportMissing is null
            ? Support(versionFolder, installedSupportProgram, installRoot, product)
            : new PartReading(SupportAgent, installedSupportProgram, null, null, null, null,
                "missing", supportMissing));
        return new PartsReport(product, now, parts, OutOfStepSentence(product, parts),
            repairs ?? [], null);
    }

    /// <summary>
    /// The support agent: off, in step (its content matching this version's copy), or out of step (with where the
    /// installed copy's version is recorded, when a folder matches it exactly).
    /// </summary>
    private static PartReading Support(string versionFolder, string installed, string? installRoot, string product)
    {
        if (!File.Exists(installed))
            return new PartReading(SupportAgent, installed, null, null, null, null, "absent", "support is off");
        var hash = Sha256Of(installed);
        var content = SupportServiceInstall.ContentOf(installed);
        if (hash is null || content is null)
            return new PartReading(SupportAgent, installed, null, hash, content, null, "unread", null);
        var fromFolder = SupportServiceInstall.ContentOf(
            Path.Combine(versionFolder, "support-agent", "ZaldaRen.SupportService.exe"));
        // Content rather than the file hash decides here, so an installed copy equal in content to
        // this version's copy is in step even if its hash differs.
        if (fromFolder is not null && fromFolder == content)
            return new PartReading(SupportAgent, installed, product, hash, content, null, "in-step", null);
        var memberwise = NumericVersion(ProductVersionOf(installed));
        // A version starting with "0." is not taken as the agent's own; the installed copy is then
        // identified by finding a version folder holding the same content.
        var version = memberwise is not null && !memberwise.StartsWith("0.", StringComparison.Ordinal)
            ? memberwise : FolderWithCopy(installRoot, content);
        // When this version ships no agent, the installed one can only be judged by version; when
        // it ships one that differs, the agent is out of step whatever its version says.
        return fromFolder is null
            ? new PartReading(SupportAgent, installed, version, hash, content, null,
                SameVersion(version, product) ? "in-step" : "out-of-step",
                "this version carries no support agent to compare with")
            : new PartReading(SupportAgent, installed, version, hash, content, null,
                "out-of-step", "differs from this version's copy");
    }

    /// <summary>A version folder whose copy of the support agent is byte-identical to a file.</summary>
    internal static string? FolderWithCopy(string? installRoot, string content)
    {
        if (installRoot is null || !Directory.Exists(installRoot))
            return null;
        try
        {
            foreach (var folder in Directory.EnumerateDirectories(installRoot, "app-*"))
            {
                if (SupportServiceInstall.ContentOf(Path.Combine(
                        folder, "support-agent", "ZaldaRen.SupportService.exe")) == content)
                    return PayloadManifest.TryLoad(folder)?.Version ?? Path.GetFileName(folder)["app-".Length..];
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
        return null;
    }

    /// <summary>The one line naming the off parts, or null when every part is in step.</summary>
    internal static string? OutOfStepSentence(string product, IEnumerable<PartReading> parts)
    {
        var names = parts
            .Where(part => part.State is "out-of-step" or "missing")
            .Select(part => part.State == "missing"
                ? part.Part + " missing"
                : part.Listed == "differs" && SameVersion(part.Version, product)
                    ? part.Part + " not the signed file"
                : part.Listed == "not-listed" && SameVersion(part.Version, product)
                    ? part.Part + " not on the signed list"
                : part.Part + " on " + (part.Version ?? "an unknown version"))
            .ToList();
        // Parts marked absent or unread are left out of the sentence, so it names only missing and
        // out-of-step parts.
        return names.Count == 0
            ? null
            : "parts out of step: " + string.Join(", ", names) + ", the rest on " + product;
    }

    /// <summary>Whether two release versions match, a four-part version ending in .0 agreeing with its three-part form.</summary>
    internal static bool SameVersion(string? a, string? b)
    {
        var left = NumericVersion(a);
        var right = NumericVersion(b);
        // Two unknown versions never match, so a part with no readable version is always out of
        // step.
        return left is not null && right is not null && Trim(left) == Trim(right);
    }

    private static string Trim(string version)
    {
        // A four-part OS version whose last field is zero agrees with its three-part product version.
        var fields = version.Split('.');
        return fields.Length == 4 && version.EndsWith(".0", StringComparison.Ordinal)
            ? version[..^2]
            : version;
    }

    /// <summary>The numeric part of a version, without any pre-release or build suffix, or null when it is not numeric.</summary>
    internal static string? NumericVersion(string? version)
    {
        if (string.IsNullOrWhiteSpace(version))
            return null;
        // For example "4.2.1-beta+7" keeps "4.2.1"; a value such as "v4.2" contains a letter and
        // yields null.
        var normal = version.Split('-', '+')[0].Trim();
        return normal.Length > 0 && normal.All(c => char.IsDigit(c) || c == '.')
            ? Trim(normal) : null;
    }

    private static string? ProductVersionOf(string path)
    {
        try
        {
            var info = FileVersionInfo.GetVersionInfo(path);
            // The file version is used when the product version is blank.
            return string.IsNullOrWhiteSpace(info.ProductVersion) ? info.FileVersion : info.ProductVersion;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    internal static string? Sha256Of(string path)
    {
        try
        {
            // Sharing read, write and delete lets a file held open by a running part still be
            // hashed.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            // Lower-case hex; comparison with the signed list ignores case anyway.
            return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A null hash marks the part as unread rather than out of step.
            return null;
        }
    }

    /// <summary>The folder's signed list, keyed by normalized relative path, or null when it has none.</summary>
    private static Dictionary<string, string>? SignedList(string versionFolder)
    {
        var listPath = Path.Combine(versionFolder, "service-files.json");
        try
        {
            return File.Exists(listPath)
                ? ReleaseFileList.Parse(File.ReadAllBytes(listPath)).Files
                    .ToDictionary(file => PayloadManifest.Normalized(file.Path), file => file.Sha256,
                        StringComparer.OrdinalIgnoreCase)
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or UpdateRefusedException)
        {
            return null;
        }
    }
}
