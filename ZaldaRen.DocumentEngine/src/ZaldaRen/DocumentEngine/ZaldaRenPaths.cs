using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Marks the current process as running a diagnostic command rather than
/// the long-running document engine.
/// </summary>
internal static class EngineRun
{
    internal static bool IsDiagnosticCommand { get; private set; }

    internal static void MarkDiagnosticCommand() => IsDiagnosticCommand = true;
}

/// <summary>
/// Resolves the per‑user data root. On a normal machine this is a folder under
/// the user's local application data; a host that runs the engine elsewhere
/// points ZALDAREN_DATA_ROOT at its root, and can set
/// ZALDAREN_DATA_ROOT_REQUIRED=1 to make a missing value a hard stop.
/// </summary>
internal static class ZaldaRenPaths
{
    private static string ResolveDataRoot()
        => ConfiguredOrDesktopDataRoot(null);

    internal static string ConfiguredOrDesktopDataRoot(string? configured)
    {
        // An explicit argument wins over the environment; whitespace-only values count as unset.
        configured ??= Environment.GetEnvironmentVariable("ZALDAREN_DATA_ROOT");
        if (!string.IsNullOrWhiteSpace(configured))
            return Path.GetFullPath(configured);
        // Only the exact value "1" makes the variable mandatory; any other value falls back to the
        // local application data folder.
        if (Environment.GetEnvironmentVariable("ZALDAREN_DATA_ROOT_REQUIRED") == "1")
            throw new InvalidOperationException(
                "This host requires ZALDAREN_DATA_ROOT (ZALDAREN_DATA_ROOT_REQUIRED=1); the engine will not use the desktop's own data folder.");
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dravobex", "ZaldaRen");
    }

    /// <summary>
    /// Resolved once per process, so later environment changes are not seen.
    /// </summary>
    internal static string DataRoot { get; } = ResolveDataRoot();
    internal static string RuntimePackRoot { get; } = Path.Combine(DataRoot, "runtime");
    internal static string LogsDirectory { get; } = Path.Combine(DataRoot, "logs");
    internal static string InstallationDirectory { get; } = AppContext.BaseDirectory;

    /// <summary>
    /// True when the path lies inside the install folder, the runtime pack root or the logs folder,
    /// comparing case-insensitively.
    /// </summary>
    internal static bool IsSoftwarePath(string fullPath)
    {
        return StartsWithDirectory(fullPath, InstallationDirectory)
            || StartsWithDirectory(fullPath, RuntimePackRoot)
            || StartsWithDirectory(fullPath, LogsDirectory);
    }

    private static bool StartsWithDirectory(string fullPath, string directory)
    {
        var normalized = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
        // The separator check keeps a sibling such as "runtime2" from matching "runtime"; an exact
        // match of the folder itself also counts.
        return fullPath.StartsWith(normalized, StringComparison.OrdinalIgnoreCase)
            && (fullPath.Length == normalized.Length
                || fullPath[normalized.Length] == Path.DirectorySeparatorChar
                || fullPath[normalized.Length] == Path.AltDirectorySeparatorChar);
    }
}

/// <summary>
/// Downloaded provisioning packs under the data root's runtime folder,
/// returned only when found present and matching the installation manifest.
/// </summary>
internal static class ProvisionedPacks
{
    internal static string? SemanticModel(string modelFileName)
        => Resolve("semantic-model", modelFileName);

    /// <summary>
    /// The projector shipped beside the semantic model; also resolved when
    /// managed runtime packs are requested.
    /// </summary>
    internal static string? DeliveredSemanticProjector(string projectorFileName)
        => Resolve("semantic-model", projectorFileName, allowManaged: true);

    /// <summary>
    /// Resolved fresh on every read, so each access rereads the receipt and manifest.
    /// </summary>
    internal static string? FilingAdvisorModel
        => Resolve("filing-advisor-model", "Qwen3.5-4B-Q4_K_M.gguf", allowManaged: true);

    internal static string? LlamaCpu
        => Resolve("semantic-runtime", System.IO.Path.Combine("cpu", "llama-server.exe"));

    /// <summary>
    /// The CUDA runtime's server; its receipt and manifest entry are bound to
    /// the CPU runtime's probe of the same pack.
    /// </summary>
    internal static string? LlamaCuda
        => Resolve("semantic-runtime", System.IO.Path.Combine("cuda", "llama-server.exe"), System.IO.Path.Combine("cpu", "llama-server.exe"));

    internal static string? PaddlePython
        => Resolve("ocr-runtime", "python.exe");

    internal static string? EvidencePython
        => Resolve("extraction-runtime", "python.exe");

    internal static string? FastExtractionPython
        => Resolve("extraction-runtime", "python.exe");

    /// <summary>
    /// The local layout field reader model (int8 ONNX).
    /// </summary>
    internal static string? LayoutFieldReaderModel
        => Resolve("layout-field-reader", "model.int8.onnx");

    /// <summary>
    /// The shared continuous-learning trainer interpreter.
    /// </summary>
    internal static string? LayoutTrainerCudaPython
        => Resolve("layout-trainer-cuda", "python.exe");

    /// <summary>
    /// The Java veraPDF validator jar.
    /// </summary>
    internal static string? PdfAValidatorJar
        => Resolve("pdfa-validator", System.IO.Path.Combine("tools", "verapdf", "bin", "cli-1.30.2.jar"));

    internal static string? PdfAValidatorJava
    {
        get
        {
            if (PdfAValidatorJar == null) return null;
            // The bundled Java is only offered when the validator jar itself resolved; it has no
            // receipt of its own.
            var java = System.IO.Path.Combine(ZaldaRenPaths.RuntimePackRoot, "pdfa-validator", "jre", "bin", "java.exe");
            return IsOrdinaryFile(java) ? java : null;
        }
    }

    /// <summary>
    /// A pack's probe file is only returned when the pack's receipt (schema 1)
    /// names this pack, the probe, a version, a size and a SHA256, and the
    /// installation manifest lists the same probe, version, size and hash for
    /// the pack. When managed runtime packs are requested, only callers that
    /// allow managed resolution get a result, and those also require every
    /// manifest-listed component file to be present inside the pack. Any
    /// missing, unreadable, or malformed receipt or manifest fails exactly like
    /// a missing pack; nothing is probed or executed to decide.
    /// </summary>
    private static string? Resolve(string packId, string requestedProbe, string? receiptProbe = null, bool allowManaged = false)
    {
        // With managed packs switched on, callers that do not allow managed resolution get null
        // before anything is read from disk.
        if (!allowManaged && Environment.GetEnvironmentVariable("ZALDAREN_MANAGED_RUNTIME_PACKS") == "1")
            return null;
        var root = System.IO.Path.Combine(ZaldaRenPaths.RuntimePackRoot, packId);
        // The receipt and manifest may name a different probe than the file returned, as the CUDA
        // server does with the CPU one.
        var binding = receiptProbe ?? requestedProbe;
        var receiptPath = System.IO.Path.Combine(root, ".zaldaren-runtime-pack.json");
        var probePath = System.IO.Path.Combine(root, requestedProbe);
        // Directories and reparse points are rejected for both the receipt and the probe.
        if (!IsOrdinaryFile(receiptPath) || !IsOrdinaryFile(probePath))
            return null;
        try
        {
            // Receipts over 8 KiB are refused before parsing.
            if (new System.IO.FileInfo(receiptPath).Length > 8192)
                return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(receiptPath));
            var receipt = doc.RootElement;
            // Probe names are compared with forward slashes, so a binding of
            // "cpu\llama-server.exe" must read "cpu/llama-server.exe" in the receipt.
            if (!receipt.TryGetProperty("schemaVersion", out var schema) || !schema.TryGetInt32(out var schemaValue) || schemaValue != 1
                || !receipt.TryGetProperty("packId", out var packProp) || packProp.GetString() != packId
                || !receipt.TryGetProperty("probe", out var probeProp) || probeProp.GetString() != binding.Replace('\\', '/')
                || !receipt.TryGetProperty("version", out var versionProp) || string.IsNullOrWhiteSpace(versionProp.GetString())
                || !receipt.TryGetProperty("sizeBytes", out var sizeProp) || !sizeProp.TryGetInt64(out var sizeValue) || sizeValue <= 0
                || !receipt.TryGetProperty("sha256", out var hashProp) || !IsSha256(hashProp.GetString()))
                return null;
            // The installation manifest must list the same probe, version,
            // size, and hash for this pack as the receipt does.
            var manifestPath = System.IO.Path.Combine(AppContext.BaseDirectory, "runtime-manifest.json");
            if (!IsOrdinaryFile(manifestPath))
                return null;
            // A manifest over 1 MiB is treated like a missing one.
            if (new System.IO.FileInfo(manifestPath).Length > 1024 * 1024)
                return null;
            using var manifest = JsonDocument.Parse(File.ReadAllText(manifestPath));
            var m = manifest.RootElement;
            // Hashes compare case-insensitively; probe, version and size must match exactly.
            if (!m.TryGetProperty("packs", out var packs) || !packs.TryGetProperty(packId, out var pack)
                || !pack.TryGetProperty("probe", out var packProbe) || packProbe.GetString() != binding.Replace('\\', '/')
                || !pack.TryGetProperty("version", out var packVersion) || versionProp.GetString() != packVersion.GetString()
                || !pack.TryGetProperty("sizeBytes", out var packSize) || !packSize.TryGetInt64(out var packSizeValue) || sizeValue != packSizeValue
                || !pack.TryGetProperty("sha256", out var packHash) || !string.Equals(hashProp.GetString(), packHash.GetString(), StringComparison.OrdinalIgnoreCase))
                return null;
            // Managed packs also require every manifest-listed component file
            // to be an ordinary file inside the pack folder.
            if (allowManaged && pack.TryGetProperty("requiredFiles", out var requiredFiles))
            {
                if (requiredFiles.ValueKind != System.Text.Json.JsonValueKind.Array)
                    return null;
                var normalizedRoot = System.IO.Path.GetFullPath(root);
                foreach (var entry in requiredFiles.EnumerateArray())
                {
                    if (entry.ValueKind != System.Text.Json.JsonValueKind.String || string.IsNullOrWhiteSpace(entry.GetString()))
                        return null;
                    // Each entry is resolved to a full path so "../" segments cannot point outside
                    // the pack folder.
                    var componentPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(root, entry.GetString()!));
                    // Appending a separator keeps a sibling folder sharing the pack's name prefix
                    // from passing.
                    if (!componentPath.StartsWith(normalizedRoot + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        return null;
                    if (!IsOrdinaryFile(componentPath))
                        return null;
                }
            }
            return probePath;
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    private static bool IsOrdinaryFile(string path)
    {
        try
        {
            var attrs = File.GetAttributes(path);
            return (attrs & (System.IO.FileAttributes.Directory | System.IO.FileAttributes.ReparsePoint)) == 0;
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }

    private static bool IsSha256(string? value)
        => value is { Length: 64 } && value.All(Uri.IsHexDigit);
}
