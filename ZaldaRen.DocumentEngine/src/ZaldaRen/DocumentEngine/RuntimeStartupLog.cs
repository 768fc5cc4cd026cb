/*
 * Turns native runtime startup log lines into device residency evidence, loads installed reader
 * pack manifests and resolves their weight files, and runs save follow-up work on a background
 * loop. Parse sends every line through each pattern, so one line can feed several maps, and then
 * picks one compute device and reports on it. Read builds the pack map that WeightsFor looks up,
 * so it must run first. SaveBookkeeping shares a lock-guarded pending map and a semaphore between
 * Notify callers and a single loop that drains the map after each signal.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ZaldaRen.SemanticReader;
using SkiaSharp;

namespace ZaldaRen.DocumentEngine;

[System.Diagnostics.CodeAnalysis.SuppressMessage("Major Code Smell", "S3776:Cognitive Complexity of methods should not be too high", Justification = "Parser structure retained pending a broader behavior-preserving refactoring sweep.")]
[System.Diagnostics.CodeAnalysis.SuppressMessage("Critical Code Smell", "S2325:Make 'Parse' an instance method.", Justification = "Public service contract retained.")]
[System.Diagnostics.CodeAnalysis.SuppressMessage("Critical Code Smell", "S1144:Unused private types or members should be removed", Justification = "Retained for reflection, serialization, native interop, or generated-contract compatibility.")]
[System.Diagnostics.CodeAnalysis.SuppressMessage("Major Code Smell", "S3267:Loops should be simplified with 'LINQ' expressions", Justification = "Explicit loops are clearer for native process output and fallback preferences.")]
[System.Diagnostics.CodeAnalysis.SuppressMessage("Major Code Smell", "S6608:Prefer indexing instead of \"Enumerable\" methods on types implementing \"IList\"", Justification = "Defensive snapshot conversion remains clearer.")]
internal static class RuntimeStartupLog
{
    internal const double MinimumResidentMegabytesForFourBillionParameters = 1024.0;

    /// <summary>
    /// Matches enumeration rows such as "- GPU0 : Card (8192 MiB, 7000 MiB free)". The id must
    /// start with a letter, and the name stops lazily before the parenthesis. Nothing may follow
    /// the closing parenthesis except whitespace, which TrimEnd has already removed.
    /// </summary>
    private static readonly Regex DeviceEnumeration = new(
        @"-\s+(?<id>[A-Za-z][A-Za-z0-9_]*)\s*:\s*(?<name>[^:]+?)\s*\((?<total>\d+)\s*MiB,\s*(?<free>\d+)\s*MiB free\)\s*$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches "using device GPU0 (Card)". The name may be empty.
    /// </summary>
    private static readonly Regex DeviceSelection = new(
        @"using device\s+(?<id>[A-Za-z][A-Za-z0-9_]*)\s*\((?<name>[^)]*)\)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches text such as "offloaded 33/33 layers to GPU".
    /// </summary>
    private static readonly Regex LayerOffload = new(
        @"offloaded\s+(?<done>\d+)\s*/\s*(?<total>\d+)\s+layers\s+to\s+GPU",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Only the five listed kinds count. The owner is the word directly before the kind.
    /// </summary>
    private static readonly Regex BufferSize = new(
        @"(?<owner>[A-Za-z][A-Za-z0-9_]*)\s+(?<kind>model|KV|RS|compute|output)\s+buffer size\s*=\s*(?<mib>[\d.]+)\s*MiB",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// The match value runs from "system_info:" to the end of the line, and that value is what the
    /// backend search inspects.
    /// </summary>
    private static readonly Regex SystemInfo = new(
        @"system_info:.*",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex Build = new(
        @"common_params_print_info:\s*(?<build>build\s+\d+.*)$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// List order decides ties, because both lookups take the first entry that fits.
    /// </summary>
    private static readonly string[] AcceleratorBackends =
        new[] { "CUDA", "ROCm", "HIP", "Vulkan", "SYCL", "Metal", "MUSA", "CANN", "OpenCL" };

    // Weight and context allocations belong to separately named compute owners (CUDA0;
    // CUDA0_Host only for a tensor or buffer overflow). Only a host-only owner or the pinned
    // generic "Host" row represents host memory.
    private static bool IsHostOwner(string owner) =>
        owner.StartsWith("CPU", StringComparison.OrdinalIgnoreCase)
        || owner.EndsWith("_Host", StringComparison.OrdinalIgnoreCase)
        || owner.Equals("Host", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Prefix match, so "CUDA0" gives "CUDA" and "CPU" gives null.
    /// </summary>
    private static string? BackendOf(string owner) =>
        AcceleratorBackends.FirstOrDefault(name =>
            owner.StartsWith(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// After every line is read, the compute device is the owner with the largest positive model
    /// buffer, then the first selected device, then the first device seen. For example, model
    /// buffers of CUDA0 4000 and CUDA1 1200 give CUDA0 even if CUDA1 was selected first.
    /// </summary>
    public static RuntimeStartupEvidence Parse(IEnumerable<string> lines)
    {
        // Holds device ids in first-seen order, without duplicates under case-insensitive
        // comparison. The returned rows follow this order.
        var order = new List<string>();
        var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var totals = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var frees = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Assigned as (owner, kind) rows arrive. Model buffers are resident; KV and other working
        // buffers are tracked separately because llama.cpp preallocates full context before a prompt.
        var modelMib = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var workingMib = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        string? loadedId = null;
        int? done = null; int? total = null;
        // Stays null until a host model buffer appears, so a value of zero and the absence of host
        // rows remain distinct.
        double? hostMib = null;
        string? backend = null;
        bool sawAccelerator = false;
        string? build = null;
        var startupLines = new List<string>();

        void Track(string id) { if (!order.Contains(id, StringComparer.OrdinalIgnoreCase)) order.Add(id); }
        // Totals and free memory are null for a device that was never enumerated. Its buffer sizes
        // default to 0.
        RuntimeDeviceResidency Row(string id) => new(
            id,
            names.GetValueOrDefault(id),
            totals.TryGetValue(id, out var all) ? all : null,
            frees.TryGetValue(id, out var free) ? free : null,
            modelMib.GetValueOrDefault(id),
            workingMib.GetValueOrDefault(id));

        foreach (var raw in lines)
        {
            // Blank lines are skipped and never reach the 40-line excerpt.
            if (string.IsNullOrWhiteSpace(raw)) continue;
            var line = raw.TrimEnd();
            var captured = false;

            var buildMatch = Build.Match(line);
            // Only the first build line is kept.
            if (buildMatch.Success && build is null)
            {
                build = buildMatch.Groups["build"].Value.Trim();
                captured = true;
            }

            var enumerated = DeviceEnumeration.Match(line);
            if (enumerated.Success)
            {
                var id = enumerated.Groups["id"].Value;
                captured = true;
                // Host-like ids still count as captured lines but never become device rows.
                if (!IsHostOwner(id))
                {
                    Track(id);
                    names[id] = enumerated.Groups["name"].Value.Trim();
                    totals[id] = int.Parse(enumerated.Groups["total"].Value, CultureInfo.InvariantCulture);
                    frees[id] = int.Parse(enumerated.Groups["free"].Value, CultureInfo.InvariantCulture);
                }
            }

            var selected = DeviceSelection.Match(line);
            if (selected.Success)
            {
                captured = true;
                var id = selected.Groups["id"].Value;
                if (!IsHostOwner(id))
                {
                    Track(id);
                    // The first selected device wins, even if later lines select another one.
                    loadedId ??= id;
                    // A name from enumeration takes precedence over the name on a selection line.
                    if (!names.ContainsKey(id)) names[id] = selected.Groups["name"].Value.Trim();
                }
            }

            var offload = LayerOffload.Match(line);
            // Each later offload line overwrites the earlier counts.
            if (offload.Success) { done = int.Parse(offload.Groups["done"].Value, CultureInfo.InvariantCulture); total = int.Parse(offload.Groups["total"].Value, CultureInfo.InvariantCulture); captured = true; }

            var alloc = BufferSize.Match(line);
            if (alloc.Success)
            {
                var owner = alloc.Groups["owner"].Value;
                var kind = alloc.Groups["kind"].Value;
                var mib = double.Parse(alloc.Groups["mib"].Value, CultureInfo.InvariantCulture);
                captured = true;
                if (IsHostOwner(owner))
                {
                    // Host KV, compute and output buffers are dropped. For example, "CPU_Mapped
                    // model 300" and "CUDA0_Host model 20" sum to a hostMib of 320.
                    if (kind.Equals("model", StringComparison.OrdinalIgnoreCase)) hostMib = (hostMib ?? 0) + mib;
                }
                else
                {
                    Track(owner);
                    var target = kind.Equals("model", StringComparison.OrdinalIgnoreCase) ? modelMib : workingMib;
                    // Repeated rows for the same owner add up. For example, "CUDA0 KV 512" and
                    // "CUDA0 compute 256" give CUDA0 a working total of 768.
                    target[owner] = target.GetValueOrDefault(owner) + mib;
                }
            }

            var system = SystemInfo.Match(line);
            if (system.Success)
            {
                captured = true;
                // Any system_info line sets this flag, even when no listed backend appears in it.
                sawAccelerator = true;
                // The first system_info line that names a backend followed by a colon fixes the
                // backend, with or without a space before the colon.
                backend ??= AcceleratorBackends.FirstOrDefault(name =>
                    system.Value.Contains(name + " :", StringComparison.OrdinalIgnoreCase)
                    || system.Value.Contains(name + ":", StringComparison.OrdinalIgnoreCase));
            }
            // Only matched lines are kept, and at most 40 of them.
            if (captured && startupLines.Count < 40) startupLines.Add(line);
        }

        var compute = modelMib
            .Where(entry => entry.Value > 0)
            .OrderByDescending(entry => entry.Value)
            .Select(entry => entry.Key)
            .FirstOrDefault()
            ?? loadedId
            ?? order.FirstOrDefault();
        var rows = order.Select(Row).ToList();
        // Used only when no system_info line named a backend. It takes the backend prefix of the
        // earliest tracked owner that has one.
        var acceleratorName = order
            .Select(BackendOf)
            .FirstOrDefault(name => name is not null);
        var resolvedBackend = backend ?? acceleratorName;
        // Every compute-specific value is null when no device was seen. Total and free memory are
        // also null for a compute device that had buffers but never appeared in enumeration.
        return new RuntimeStartupEvidence(
            compute,
            compute is null ? null : names.GetValueOrDefault(compute),
            compute is not null && totals.TryGetValue(compute, out var ct) ? ct : null,
            compute is not null && frees.TryGetValue(compute, out var cf) ? cf : null,
            done, total,
            compute is not null && modelMib.TryGetValue(compute, out var cm) ? cm : null,
            compute is not null && workingMib.TryGetValue(compute, out var cw) ? cw : null,
            hostMib,
            resolvedBackend is not null,
            build,
            startupLines,
            resolvedBackend,
            sawAccelerator || resolvedBackend is not null,
            rows);
    }
}
/// <summary>A frozen stock-bundle fine-tune eligible for specialist selection.</summary>
[SuppressMessage("Major Code Smell", "S2094", Justification = "Compatibility wrapper around a frozen pack manifest record.")]
public sealed record SampleReaderFineTune(
    string FineTuneId,
    IReadOnlyList<string> DocumentTypes,
    string File,
    string Sha256,
    long SizeBytes);

/// <summary>Versioned contract for an installed SampleReader pack directory.</summary>
[SuppressMessage("Major Code Smell", "S2094",
    Justification = "Compatibility wrapper around a frozen pack manifest record.")]
public sealed record SampleReaderPackManifest(
    int SchemaVersion,
    string PackId,
    string Job,
    IReadOnlyList<SampleReaderFineTune> FineTunes);

/// <summary>Read-only validation of a cross-module weight selection after installation.</summary>
public static class SampleReaderPacks
{
    public const string ManifestName = "manifest.json";
    public const int SchemaVersion = 1;

    /// <summary>
    /// Web defaults read camelCase JSON property names and match them case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// A null sequence counts as empty. When two directories declare the same PackId, the later one
    /// replaces the earlier one, and its directory is stored as a full path.
    /// </summary>
    public static IReadOnlyDictionary<string, (string Directory, SampleReaderPackManifest Manifest)> Read(
        IEnumerable<string> directories)
    {
        var packs = new Dictionary<string, (string, SampleReaderPackManifest)>(StringComparer.Ordinal);
        foreach (var directory in directories ?? Array.Empty<string>())
        {
            if (string.IsNullOrWhiteSpace(directory)) continue;
            try
            {
                var manifestPath = Path.Combine(directory, ManifestName);
                // A manifest that is missing or larger than 1 MiB skips its directory.
                if (!File.Exists(manifestPath) || new FileInfo(manifestPath).Length > 1024 * 1024) continue;
                var manifest = JsonSerializer.Deserialize<SampleReaderPackManifest>(File.ReadAllText(manifestPath), Json);
                // Manifests with another schema version, an empty pack id or no fine-tune list are
                // ignored without an error.
                if (manifest is { SchemaVersion: SchemaVersion, PackId.Length: > 0, FineTunes: not null })
                    packs[manifest.PackId] = (Path.GetFullPath(directory), manifest);
            }
            catch (Exception candidate) when (
                candidate is IOException or UnauthorizedAccessException or JsonException or ArgumentException) { }
        }
        return packs;
    }

    /// <summary>Validates the quantized file and exact content identity named by a compatible specialist.</summary>
    public static string? WeightsFor(
        JobTemplateLayoutReaderModel model,
        IReadOnlyDictionary<string, (string Directory, SampleReaderPackManifest Manifest)> packs)
    {
        // Returns null when the model names no pack or when that pack was not in the map Read
        // produced.
        if (model.Pack is not { Length: > 0 } packId ||
            !packs.TryGetValue(packId, out var installed)) return null;
        // The first fine-tune whose id matches exactly is used, and null entries are passed over.
        var fineTune = installed.Manifest.FineTunes.FirstOrDefault(candidate =>
            candidate is not null && string.Equals(candidate.FineTuneId, model.FineTuneId, StringComparison.Ordinal));
        // The hash comparison is ordinal and therefore case-sensitive. The file name must also
        // equal the name JobTemplates derives from that hash.
        if (fineTune is null || fineTune.Sha256 != model.ModelSha256 ||
            fineTune.File != JobTemplates.ModelFileName(model.ModelSha256)) return null;
        var path = Path.Combine(installed.Directory, fineTune.File);
        // Only the file's existence is checked here; its content is not hashed.
        return File.Exists(path) ? path : null;
    }
}

internal sealed partial class SaveBookkeeping : IDisposable
{
    private readonly DocumentStore _store;
    private readonly Task _loop;
    /// <summary>
    /// Maps a job id to whether any notice since the last drain was a confirmation. The dictionary
    /// itself serves as the lock.
    /// </summary>
    private readonly Dictionary<string, bool> _pending = new(StringComparer.Ordinal);
    /// <summary>
    /// Starts at zero, so the loop sleeps until the first Notify.
    /// </summary>
    private readonly SemaphoreSlim _signal = new(0);
    private readonly CancellationTokenSource _stop = new();

    internal SaveBookkeeping(DocumentStore store)
    {
        _store = store;
        // The loop begins in the constructor, so notices are handled from construction on.
        _loop = Task.Run(RunAsync);
    }

    internal void Notify(string jobId, bool confirmation)
    {
        if (string.IsNullOrWhiteSpace(jobId)) return;
        // The flag is ORed in so a plain save cannot erase a pending confirmation. For example,
        // Notify(a, true) and then Notify(a, false) before a drain leaves true.
        lock (_pending) _pending[jobId] = confirmation || _pending.GetValueOrDefault(jobId);
        // Each notice releases the semaphore once, but a single wake drains every pending job, so
        // extra releases lead to empty passes.
        _signal.Release();
    }

    /// <summary>
    /// After each notice, for every pending job: a confirmation settles the waiting documents'
    /// types from what was learned, and every save stamps the wait reasons its open review pages
    /// lack. The work runs off the request that saved.
    /// </summary>
    private async Task RunAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            try { await _signal.WaitAsync(_stop.Token); }
            catch (OperationCanceledException) { break; }
            // Takes one job at a time under the lock and does the store work outside it, so Notify
            // never waits on that work.
            while (!_stop.IsCancellationRequested)
            {
                string? jobId;
                bool confirmation;
                lock (_pending)
                {
                    jobId = _pending.Keys.FirstOrDefault();
                    if (jobId is null) break;
                    confirmation = _pending[jobId];
                    // The entry is removed before its work starts, so a Notify for the same job
                    // during that work queues it again.
                    _pending.Remove(jobId);
                }
                try
                {
                    // Type settling runs before the wait-reason stamping for the same job.
                    if (confirmation) _store.SettleTypesFromLearning(jobId);
                    _store.StampMissingWaitReasons(jobId);
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    EngineLog.Write($"Save bookkeeping skipped ({EngineLogTerm.Kind(ex)}); the next save brings it again.");
                }
            }
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        // A loop still inside store work after 5 seconds does not block disposal. Any exception
        // from the loop task is swallowed here.
        try { _loop.Wait(TimeSpan.FromSeconds(5)); } catch { }
        _stop.Dispose();
        _signal.Dispose();
    }
}
