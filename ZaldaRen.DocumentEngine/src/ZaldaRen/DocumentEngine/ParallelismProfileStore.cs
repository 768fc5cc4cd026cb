using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The measured-tuning profile: a small file holding the worker counts and per-worker thread
/// counts measured for this machine and this runtime's build. Every decision that used to be a constant in
/// this namespace — tiling ceiling, table fan-out, scan worker threads, preview parallelism, image band
/// concurrency — reads from it instead.
///
/// <para>Identity mirrors the evidence-routing profile: the file is a cache that is always re-derivable, so
/// a new runtime build or a changed machine shape simply means one re-tune next run. No migration path, no
/// version negotiation; the file is replaced whole.</para>
///
/// <para>Without a tuned profile the search spaces in <see cref="ParallelismContract"/> are used as
/// defaults — first run before the post-load tune has finished, a corrupt file, an operator override via
/// <c>ZALDAREN_PARALLELISM_PROFILE</c>. That is the one locality of the defaults; everything else in
/// the pipeline reads this store.</para>
/// </summary>
internal static class ParallelismProfileStore
{
    internal const string FileName = "parallelism-profile.json";
    internal const string ModeVariable = "ZALDAREN_PARALLELISM_PROFILE";

    private static readonly object Sync = new();
    private static ParallelismProfile? _current;

    /// <summary>The current profile path; a test overrides the root before first access to isolate writes.</summary>
    internal static string FilePath => Path.Combine(Directory, FileName);

    /// <summary>The humane-guard override: <c>off</c> pins every stage to the defaults below.</summary>
    internal static bool Disabled =>
        string.Equals(Environment.GetEnvironmentVariable(ModeVariable)?.Trim(), "off", StringComparison.OrdinalIgnoreCase);

    /// <summary>The profiled default directory. Tests replace this after constructing an isolated app.</summary>
    internal static string Directory { get; set; } = ZaldaRenPaths.DataRoot;

    /// <summary>
    /// The active profile — the persisted one when its fingerprints match this machine and runtime, the
    /// defaults otherwise. Resolved once per process and cached; <see cref="ParallelismAutotuner"/> swaps
    /// in a measured profile when its tune completes.
    /// </summary>
    internal static ParallelismProfile Current
    {
        get
        {
            lock (Sync)
            {
                // Fast path: once resolved, the profile is reused for the process; only Reset or
                // Save changes it, and both take the same lock.
                if (_current is not null) return _current;

                var machine = MachineFingerprint.Detect();
                var memory = SystemMemory.Read().Total;
                var loaded = Load();
                // The persisted profile is kept only when its schema is 1, its fingerprint key
                // equals this machine's key and its runtime identity this build's; anything else,
                // including a file from another machine or runtime build, yields freshly built
                // defaults. The defaults are held in the cache but not written to disk.
                _current = loaded is not null
                    && loaded.SchemaVersion == 1
                    && loaded.FingerprintKey == machine.Key
                    && loaded.RuntimeIdentity == RuntimeIdentity()
                        ? loaded
                        : ParallelismProfile.Defaults(machine, memory, RuntimeIdentity(),
                            DateTimeOffset.UtcNow, OcrOnProcessor());

                // The log line reads three stages; a stage missing from the profile logs as 0 x 0
                // rather than failing.
                var tables = _current.Stage("tables")?.Best;
                var fields = _current.Stage("layout-fields")?.Best;
                var ocr = _current.Stage("ocr")?.Best;
                EngineLog.Write($"Parallelism profile ({EngineLogTerm.Word(_current.Source)}, machine {EngineLogTerm.Word(machine.Key)}, " +
                                $"{machine.LogicalProcessors} logical / {machine.PhysicalCores} physical, {machine.MemoryGiB} GiB): " +
                                $"tables {tables?.Workers ?? 0} x {tables?.Threads ?? 0}, layout fields {fields?.Workers ?? 0} x {fields?.Threads ?? 0}, " +
                                $"processor OCR {ocr?.Workers ?? 0} x {ocr?.Threads ?? 0}.");
                return _current;
            }
        }
    }

    /// <summary>
    /// The tuned knobs for one stage, or null when the profile has no winner and no default for it
    /// (unknown stage) — the caller then keeps its own compiled-in default.
    /// </summary>
    internal static StageTuning? For(string stage) => Disabled ? null : Current.Stage(stage);

    /// <summary>Reads the persisted profile; null when absent or unreadable.</summary>
    internal static ParallelismProfile? Load()
    {
        try
        {
            var path = FilePath;
            // Files over 2,000,000 bytes are treated as absent, so an oversized file never gets
            // read into memory.
            if (!File.Exists(path) || new FileInfo(path).Length > 2_000_000) return null;
            // Deserialize can return null for a JSON "null" document, which the caller handles the
            // same as a missing file.
            return JsonSerializer.Deserialize<ParallelismProfile>(File.ReadAllText(path), Json);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>Writes the profile atomically (temp file, then move) so a crash mid-write cannot corrupt it.</summary>
    internal static void Save(ParallelismProfile profile)
    {
        // Serialization happens before any file is touched, so a serializer failure leaves the
        // existing file in place.
        var json = JsonSerializer.SerializeToUtf8Bytes(profile, Json);
        System.IO.Directory.CreateDirectory(Directory);
        // The random suffix gives each writer its own temp file, so concurrent saves never write
        // into the same temp path.
        var temporaryPath = Path.Combine(Directory, $"{FileName}.{Guid.NewGuid():N}.tmp");
        File.WriteAllBytes(temporaryPath, json);
        // The overwriting move swaps the whole file at once, so a reader sees either the old
        // profile or the new one.
        File.Move(temporaryPath, FilePath, overwrite: true);
        // The cache is updated only after the move succeeds; a failed write leaves the previous
        // in-memory profile active.
        lock (Sync) _current = profile;
    }

    /// <summary>
    /// Every card score the autotuner has earned on this machine — keyed by the probe output's
    /// UUID, which stays stable across an undervolt applied outside the engine. Empty when nothing has
    /// been measured yet.
    /// </summary>
    internal static IReadOnlyList<GraphicsCardScore> GraphicsCardScores()
    {
        if (Disabled) return [];
        // Reads the cache without taking the lock, falling back to the file; it never resolves
        // defaults, so the machine fingerprint is not consulted here.
        var profile = Volatile.Read(ref _current) ?? Load();
        return profile?.CardScores ?? [];
    }

    /// <summary>
    /// Persists one card's score, replacing any earlier entry — a corrected score (another room
    /// temperature, an undervolt) measures the card again rather than contradicting the old one.
    /// </summary>
    internal static void SaveGraphicsCardScore(GraphicsCardScore score)
    {
        // Going through Current means that, without a usable file, the scores get saved onto
        // freshly built defaults, which then become the persisted profile.
        var profile = Current;
        // UUID matching ignores case, so differently cased probe output still replaces the earlier
        // entry instead of adding a duplicate.
        var scores = (profile.CardScores ?? [])
            .Where(card => !string.Equals(card.Uuid, score.Uuid, StringComparison.OrdinalIgnoreCase))
            .Append(score)
            .ToArray();
        Save(profile with { CardScores = scores });
    }

    /// <summary>Clears the resolved profile so the next access re-reads the file — for tests and the tune only.</summary>
    internal static void Reset()
    {
        lock (Sync) _current = null;
    }

    /// <summary>
    /// Whether the OCR space should include the processor engine — mirrors the provider the decoder will
    /// use: on a "native" request or when no usable card is found it is processor OCR, and on an
    /// "auto" request it is whenever no GPU pack would be loaded.
    /// </summary>
    internal static bool OcrOnProcessor()
    {
        var (freeVram, _) = ResourceBudget.ProbeFreeVram();
        return !ResourceBudget.ShouldUseGpuOcrPlan(OcrContract.RequestedProvider, freeVram);
    }

    /// <summary>
    /// The cache identity: the pipeline version plus, when the packaged files are present, a
    /// fingerprint of each worker pack's version manifest — a pack whose build markers change makes the
    /// old profile obsolete, and a test run (manifests absent) shares one stable identity.
    /// </summary>
    internal static string RuntimeIdentity()
    {
        var builder = new StringBuilder(DocumentPipeline.ProductVersion);
        try
        {
            // The app's own runtime manifest always rides along in the output folder, so its content
            // identifies the *packaged* build — unlike DocumentPipeline.ProductVersion, which is the
            // version source's literal text and does not change between builds.
            var manifestPath = Path.Combine(AppContext.BaseDirectory, "runtime-manifest.json");
            if (File.Exists(manifestPath))
            {
                // Hashing the manifest bytes means any content change, even whitespace, produces a
                // new identity.
                builder.Append('|').Append(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(manifestPath))));
            }

            // A pack whose marker is missing, over 8 KiB, or has no "version" property adds
            // nothing, so the identity then depends only on the packs that are present.
            foreach (var pack in new[] { "extraction-runtime", "evidence-runtime", "ocr-runtime", "semantic-runtime", "layout-field-reader" })
            {
                var markerPath = Path.Combine(ZaldaRenPaths.RuntimePackRoot, pack, ".zaldaren-runtime-pack.json");
                if (!File.Exists(markerPath) || new FileInfo(markerPath).Length > 8 * 1024) continue;
                using var marker = JsonDocument.Parse(File.ReadAllText(markerPath));
                if (marker.RootElement.TryGetProperty("version", out var version))
                {
                    // GetString throws InvalidOperationException on a non-string "version"; that
                    // exception is outside the catch filter.
                    builder.Append('|').Append(pack).Append('=').Append(version.GetString());
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // Fingerprinting is best effort — a read error just means this process's profile is session-only.
        }

        // Only the first 16 hex characters (64 bits) of the SHA-256 are kept, in lower case; for
        // example, a hash starting "A1B2C3D4E5F60718..." gives "a1b2c3d4e5f60718".
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(builder.ToString())))[..16].ToLowerInvariant();
    }

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; null members are omitted on
    /// write, so a profile with no card scores stores no cardScores key.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}

/// <summary>
/// One stage's search space: the worker count and per-worker thread counts a measured run may
/// use, plus the limits the autotuner falls back to when its bounded measured search finds nothing better.
/// </summary>
/// <param name="MeasuredWorkerMemory">
/// A live read of one worker's resident memory, when the stage's workers actually run and can be
/// sampled — the renderer worker process itself. Null for every other stage,
/// whose admission test uses <see cref="WorkerMemoryBytes"/> as before.
/// </param>
internal sealed record ParallelismSearchSpace(
    int MaxWorkers,
    IReadOnlyList<int> ThreadOptions,
    int MaxCores,
    long MemoryBudgetBytes,
    long WorkerMemoryBytes,
    int MaxTrials,
    Func<long>? MeasuredWorkerMemory = null)
{
    /// <summary>
    /// The per-worker memory this search space budgets with — the measured live figure when one is
    /// supplied and greater than zero, otherwise the static <see cref="WorkerMemoryBytes"/>.
    /// </summary>
    internal long PerWorkerBytes
    {
        get
        {
            // A sampler that returns zero or a negative value falls back to the static estimate,
            // so a worker that is not running yet still gets budgeted.
            var measured = MeasuredWorkerMemory?.Invoke() ?? 0L;
            return measured > 0 ? measured : WorkerMemoryBytes;
        }
    }

    /// <summary>
    /// Whether a candidate fits this search space's cap and core and memory budget (the admission test).
    /// </summary>
    internal bool Admits(StageKnobs knobs) =>
        knobs.Workers >= 1 &&
        knobs.Workers <= MaxWorkers &&
        ThreadOptions.Contains(knobs.Threads) &&
        knobs.Cores <= MaxCores &&
        (PerWorkerBytes <= 0 || knobs.Workers * PerWorkerBytes <= MemoryBudgetBytes);

    /// <summary>The most workers any admitted candidate runs at a thread count — the tuner's starting point.</summary>
    internal int WidestAt(int threads)
    {
        // Counts down from MaxWorkers, so the first admitted count is the widest. Each Admits call
        // can invoke the memory sampler again.
        for (var workers = MaxWorkers; workers >= 1; workers--)
        {
            if (Admits(new StageKnobs(workers, threads))) return workers;
        }

        // Zero means no worker count fits at this thread count, for example a thread count not in
        // ThreadOptions or a budget smaller than one worker.
        return 0;
    }
}

/// <summary>
/// The outcome of a bounded search: what the stage settled on, how that compared with the
/// fastest measured, and every trial — so the chosen value and its measured evidence travel together
/// for the console log and the browser UI (AGENTS design rule 2).
/// </summary>
/// <param name="Chosen">The knobs the measured order chose (the tolerance rule).</param>
/// <param name="ChosenTrial">The chosen knobs' own measurement.</param>
/// <param name="Fastest">The quickest measurement taken; equal to <paramref name="ChosenTrial"/> unless the
/// tolerance rule declined a faster reading (memory room, heavier fan-out, or a wide stage-four gain).</param>
/// <param name="Trials">Every measured knob, including ones declined as non-finite.</param>
internal sealed record ParallelismSearchResult(
    StageKnobs Chosen,
    StageTrial ChosenTrial,
    StageTrial Fastest,
    IReadOnlyList<StageTrial> Trials);
