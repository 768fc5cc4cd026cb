namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The parallelism profile for THIS machine -- one the stages consult instead of re-deriving their own
/// lane mathematics. Defaults exist from the first run; a measurement replaces them per stage. The key
/// is the machine's fingerprint. A profile is retuned when the profile format, the machine, the stage
/// set or the installed runtime identity changes, or while it still holds only defaults -- never on a
/// clock.
/// </summary>
/// <param name="SchemaVersion">The profile format the profile was written in.</param>
/// <param name="FingerprintKey">The key of the machine this profile belongs to.</param>
/// <param name="Machine">The machine's fingerprint.</param>
/// <param name="RuntimeIdentity">The .NET runtime the measurements ran under.</param>
/// <param name="Source">Where the values came from: <see cref="DefaultsSource"/> or <see cref="MeasuredSource"/>.</param>
/// <param name="CreatedAt">When the profile was created.</param>
/// <param name="MeasuredAt">When the profile was measured; null for defaults.</param>
/// <param name="Stages">Per-stage tunings keyed by stage name.</param>
/// <param name="CombinedChecks">The combined-load checks recorded against this profile.</param>
/// <param name="DriftCheckedAt">When this profile's start values were last confirmed for this machine; null on defaults.</param>
/// <param name="CardScores">The graphics cards scored for this machine; null until a card measurement has run.</param>
internal sealed record ParallelismProfile(
    int SchemaVersion,
    string FingerprintKey,
    MachineFingerprint Machine,
    string RuntimeIdentity,
    string Source,
    DateTimeOffset CreatedAt,
    DateTimeOffset? MeasuredAt,
    IReadOnlyDictionary<string, StageTuning> Stages,
    IReadOnlyList<CombinedPlanCheck> CombinedChecks,
    DateTimeOffset? DriftCheckedAt = null,
    IReadOnlyList<GraphicsCardScore> CardScores = null)
{
    /// <summary>The profile format this product writes; a file in another format is retuned.</summary>
    internal const int CurrentSchema = 1;

    /// <summary>Source tags: shipped values never measured on this machine; values from a real measurement.</summary>
    internal const string DefaultsSource = "defaults", MeasuredSource = "measured";

    /// <summary>
    /// A binary gibibyte, 1,073,741,824 bytes.
    /// </summary>
    private const long GiB = 1024L * 1024 * 1024;

    /// <summary>
    /// Memory bytes one worker of each stage may need; zero for stages without a per-worker bound.
    /// </summary>
    internal static long WorkerMemoryBytes(string stage) => stage switch
    {
        "tables" => 1_288_490_189L, //                 ~1.2 GiB
        "layout-fields" => 1_503_238_553L, //          ~1.4 GiB
        "ocr" => 768L * 1024 * 1024, //                0.75 GiB
        _ => 0,
    };

    /// <summary>The measured values for a stage, or null when none are recorded.</summary>
    internal StageTuning Stage(string stage) => Stages.TryGetValue(stage, out var s) ? s : null;

    /// <summary>
    /// The defaults for a machine never measured: each stage's own defaults, then the OCR (when it runs on
    /// the processor), layout-field and table stages started at values fitted together into the
    /// unreserved threads and 60% of the available memory. Nothing is spawned by a default.
    /// </summary>
    internal static ParallelismProfile Defaults(
        MachineFingerprint machine, long availableMemoryBytes, string runtimeIdentity, DateTimeOffset now,
        bool ocrOnProcessor = true)
    {
        // This is the thread count left after the reserve, never below 1. For example, 16 logical
        // processors minus 3 reserved gives 13.
        var reservedLanes = Math.Max(1, machine.LogicalProcessors - ReservedThreads(machine.LogicalProcessors));
        var stages = new Dictionary<string, StageTuning>(StringComparer.Ordinal);
        // Every stage gets its standalone defaults first, so the stages not in the fitted group
        // keep those values.
        foreach (var stage in ParallelismStage.All) { stages[stage] = DefaultStage(stage, machine, availableMemoryBytes); }
        // The concurrent stages start at values fitted together, seeded from each stage's own best knobs.
        string[] pairStages = ocrOnProcessor
            ? ["ocr", "layout-fields", "tables"]
            : ["layout-fields", "tables"];
        // The fit works within the unreserved threads and 60% of available memory. For example, 16
        // GiB available gives about 9.6 GiB, charged per worker by WorkerMemoryBytes.
        var pairwise = ParallelismSearch.FitTogether(
            pairStages.ToDictionary(s => s, s => stages[s].Best, StringComparer.Ordinal),
            reservedLanes,
            (long)(availableMemoryBytes * 0.6),
            WorkerMemoryBytes);
        // Only Start is replaced. Best keeps each stage's standalone value, so the fitted start
        // never overwrites the single-stage optimum.
        foreach (var (stage, knobs) in pairwise) { stages[stage] = stages[stage] with { Start = knobs }; }
        return new ParallelismProfile(
            SchemaVersion: CurrentSchema,
            FingerprintKey: machine.Key,
            Machine: machine,
            RuntimeIdentity: runtimeIdentity,
            Source: DefaultsSource,
            CreatedAt: now,
            MeasuredAt: null,
            Stages: stages,
            CombinedChecks: []);
    }

    /// <summary>
    /// One stage's defaults: lanes and threads per lane derived from the machine's logical processors and
    /// available memory, used as both the start and the best knobs until a measurement names others.
    /// </summary>
    internal static StageTuning DefaultStage(string stage, MachineFingerprint machine, long availableMemoryBytes)
    {
        // A fingerprint reporting zero or fewer processors is treated as one, so the divisions and
        // clamps below stay valid.
        var logical = Math.Max(1, machine.LogicalProcessors);
        // Only half of the available memory is charged per worker. For example, 8 GiB available
        // for ocr at 0.75 GiB each gives 4096/768, which is 5 workers; the count is never below 1.
        // Stages with no bound never limit the lane count.
        int MemoryWorkers(string s) => WorkerMemoryBytes(s) > 0
            ? Math.Max(1, (int)(availableMemoryBytes / 2 / WorkerMemoryBytes(s)))
            : int.MaxValue;
        // On 32 logical processors with ample memory, layout-fields gets min(32/8, mem) = 4 lanes,
        // and ocr gets round(19.2) = 19 lanes.
        var start = stage switch
        {
            "tables" => new StageKnobs(FastTableCascade.Plan.Lanes(logical, availableMemoryBytes), 1),
            // One lane per eight threads, at most four, two threads each.
            "layout-fields" => new StageKnobs(
                Math.Clamp(Math.Min(logical / 8, MemoryWorkers(stage)), 1, 4), 2),
            // 60% of the logical processors, bounded by what half the available memory fits.
            "ocr" => new StageKnobs(
                Math.Clamp(Math.Min((int)Math.Round(logical * 0.6, MidpointRounding.AwayFromZero), MemoryWorkers(stage)), 1, logical), 1),
            // One interpreter, its threads planned over the unreserved threads.
            "setup-model" => new StageKnobs(1, ResourceBudget.PlanSemanticWorkerThreads(
                usesGpu: false, cpuBudget: Math.Max(1, logical - ReservedThreads(logical)), gpuFeederThreads: 8, explicitlyConfigured: false)),
            // One document lane, its threads from the unmeasured reader plan.
            "reader" => new StageKnobs(1, ReaderThreadPlan.Unmeasured(
                machine.PhysicalCores, Math.Max(1, logical - ReservedThreads(logical)))),
            _ => new StageKnobs(1, 1),
        };
        // RetuneAfterDocuments of 1 together with the defaults source means the first real
        // document gives a measurement a chance to replace these values.
        return new StageTuning(
            Stage: stage,
            Best: start,
            Start: start,
            RetuneAfterDocuments: 1,
            Unit: UnitOf(stage),
            PeakMemoryBytes: null,
            CpuPercent: null,
            ProcessCommitPeakBytes: null,
            Trials: [],
            Source: DefaultsSource,
            DrillDownVia: null,
            MeasuredAt: null);
    }

    /// <summary>A stage's throughput unit, by what the stage's driver counts.</summary>
    internal static string UnitOf(string stage) => stage switch
    {
        "layout-fields" => "documents",
        "setup-model" or "reader" => "tokens",
        _ => "pages",
    };

    /// <summary>
    /// The hardware threads reserved for everything else running on the machine: 1 up to 4 logical
    /// processors, 2 up to 8, 3 up to 16, 5 up to 32, above that 15% (at least 6).
    /// </summary>
    internal static int ReservedThreads(int logical) => logical switch
    {
        <= 4 => 1,
        <= 8 => 2,
        <= 16 => 3,
        <= 32 => 5,
        _ => Math.Max(6, (int)Math.Ceiling(logical * 0.15)),
    };

    /// <summary>
    /// Why this profile must not be used as-is on this machine / toolset, or null if it may be.
    /// </summary>
    internal string RetuneReason(MachineFingerprint machine, string runtimeIdentity, DateTimeOffset now)
    {
        // The checks run in this order, so the first mismatch names the reason. The format and
        // machine checks come before "never-measured", so a default profile from another machine
        // reports "machine-changed".
        if (SchemaVersion != CurrentSchema) { return "profile-format-changed"; }
        if (!string.Equals(FingerprintKey, machine.Key, StringComparison.Ordinal)) { return "machine-changed"; }
        if (string.Equals(Source, DefaultsSource, StringComparison.Ordinal)) { return "never-measured"; }
        // A stage added to ParallelismStage.All after this profile was written has no tuning and
        // forces a retune.
        if (ParallelismStage.All.Any(s => Stage(s) is null)) { return "stage-added"; }
        // The runtime identity must match exactly, using ordinal comparison; any other string
        // counts as a change.
        if (!string.Equals(RuntimeIdentity, runtimeIdentity, StringComparison.Ordinal)) { return "runtime-changed"; }
        return null;
    }

    /// <summary>A copy with one stage replaced/added.</summary>
    internal ParallelismProfile WithStage(StageTuning tuning) =>
        this with
        {
            Stages = new Dictionary<string, StageTuning>(Stages, StringComparer.Ordinal) { [tuning.Stage] = tuning },
        };
}

/// <summary>
/// One recorded combined-load check -- the knobs each stage ran at, what that cost, and whether the
/// machine was believed to fit.
/// </summary>
/// <param name="Name">The check's name.</param>
/// <param name="Knobs">The knobs each stage ran at.</param>
/// <param name="CpuPercent">The summed CPU share across the stages.</param>
/// <param name="PeakMemoryBytes">The peak memory of the combination.</param>
/// <param name="AvailableMemoryBytesBefore">The available memory before the check.</param>
/// <param name="RatesPerMinute">Stage -> units/min in this combination.</param>
/// <param name="Fits">The check's own verdict.</param>
/// <param name="Note">A free-form note.</param>
internal sealed record CombinedPlanCheck(
    string Name,
    IReadOnlyDictionary<string, StageKnobs> Knobs,
    double CpuPercent,
    long PeakMemoryBytes,
    long AvailableMemoryBytesBefore,
    IReadOnlyDictionary<string, double> RatesPerMinute,
    bool Fits,
    string Note);
