namespace ZaldaRen.DocumentEngine;

// What the reader reports about itself: the state its fields hold, read by the pipeline, the
// health check and the reader's own pieces.
internal sealed partial class SemanticExtractionClient : IDisposable
{
    /// <summary>The most scalar fields one discovery answer proposes; the shared reader's prompts say the same number.</summary>
    internal const int DiscoveryScalarFieldBound = ZaldaRen.SemanticReader.ZaldaRenSemanticReaderBuilder.DiscoveryScalarFieldBound;

    internal bool FiniteOcrExclusive => Volatile.Read(ref _finiteOcrExclusive) != 0;

    /// <summary>Null until a local runtime has started; then whether it runs on the graphics card.</summary>
    internal bool? UsesGpu => _activeRuntime?.UsesGpu;

    internal bool PlannedOnProcessor => !_gpuReaderPlanned;

    /// <summary>A reader supplied by the host that reads page images (the Granite reader).</summary>
    internal bool IsImageReader => _understanding?.RequiresPageImages ?? false;

    internal string ReaderIdentity => _understanding?.ReaderIdentity ?? ModelIdentity;

    internal string RequestedProvider => _requestedProvider;

    internal int PlannedConcurrency => Math.Max(1, _plannedInferenceConcurrency);

    /// <summary>The asks this reader serves at once: its planned width for a supplied reader, its gate's width for a local runtime.</summary>
    internal int MaxConcurrencyHere => _understanding is not null ? PlannedConcurrency : Math.Max(1, Volatile.Read(ref _inferenceConcurrency));

    /// <summary>The asks this reader and its replicas serve at once.</summary>
    internal int MaxConcurrency => MaxConcurrencyHere + _replicas.Sum(replica => replica.MaxConcurrencyHere);

    internal bool ModelInstalled => _understanding is not null || (_modelPath is not null && File.Exists(_modelPath));

    internal bool AnyRuntimeInstalled => _understanding is not null || _runtimes.Any(runtime => runtime.Executable is not null);

    internal bool ProcessorRuntimeInstalled => _runtimes.Any(runtime => !runtime.UsesGpu && runtime.Executable is not null);

    internal bool GpuRuntimeInstalled => _runtimes.Any(runtime => runtime.UsesGpu && runtime.Executable is not null);

    /// <summary>A supplied reader, or an installed model with an installed runtime the provider setting asks for.</summary>
    internal bool IsAvailable => _understanding is not null
        || (ModelInstalled && _runtimes.Any(runtime => RuntimeWasRequested(runtime) && runtime.Executable is not null));

    internal bool RuntimeResidentOrStarting => _process is { HasExited: false } || _startupGate.CurrentCount == 0;

    internal bool RuntimeIsIdle => Volatile.Read(ref _runtimeReleasedForIdle) != 0;

    internal bool RuntimeNotLoaded => _process is null && !_runtimeReady;

    internal string? ActiveRuntimeName => _runtimeReady ? _activeRuntime?.Name : null;

    internal string? ActiveRuntimePath => _runtimeReady ? _activeRuntime?.Executable : null;

    internal string? RefusedRuntimeReason => _refusedRuntimeReason;

    internal bool GpuRuntimeRepairPending => _gpuRuntimeRepairPending;

    internal string? SpeedBoostConfigurationKey => _speedBoostConfigurationKey;

    internal RuntimeStartupEvidence StartupEvidence
    {
        get { lock (_startupLogSync) return _startupEvidence; }
    }

    private bool GpuReaderIsReady() => _runtimeReady && _activeRuntime is { UsesGpu: true };

    private bool CpuRuntimeIsReady() => _runtimeReady && _activeRuntime is { UsesGpu: false };

    internal void NoteLastUse() => Volatile.Write(ref _lastAskedTicks, DateTime.UtcNow.Ticks);

    /// <summary>"cpu" when no graphics card may be used; a blank setting reads as "auto"; anything else trimmed and lower-cased.</summary>
    private static string NormalizeRequestedProvider(string? requested) =>
        GraphicsCards.NoneAllowed
            ? "cpu"
            : requested?.Trim().ToLowerInvariant() is { Length: > 0 } provider ? provider : "auto";

    /// <summary>"auto" takes every runtime, "cpu" the processor runtimes, any other word the runtime of that name.</summary>
    private bool RuntimeWasRequested(RuntimeCandidate runtime) => _requestedProvider switch
    {
        "auto" => true,
        "cpu" => !runtime.UsesGpu,
        var provider => string.Equals(runtime.Name, provider, StringComparison.OrdinalIgnoreCase),
    };

    /// <summary>The reader's state in words for the engine's health answer.</summary>
    internal string PublicDetail =>
        _understanding is not null ? $"Reading through the host's reader {ReaderIdentity}."
        : !ModelInstalled ? "The document understanding model is not installed."
        : !AnyRuntimeInstalled ? "No document understanding runtime is installed."
        : RefusedRuntimeReason is { } refused ? refused
        : ActiveRuntimeName is { } runtime ? $"Ready on the {runtime} runtime."
        : "Installed; it starts with the first document.";

    /// <summary>A process exit code as Windows prints it (0xC0000005).</summary>
    internal static string ExitCodeHex(int exitCode) => "0x" + unchecked((uint)exitCode).ToString("X8", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>What a runtime's exit code says, for the codes a native runtime dies with; null for any other.</summary>
    internal static string? ExitCodeMeaning(int exitCode) => unchecked((uint)exitCode) switch
    {
        0xC0000005 => "access violation",
        0xC0000017 or 0xC000012D => "out of memory",
        0xC000001D => "illegal instruction (the processor lacks an instruction the runtime was built for)",
        0xC00000FD => "stack overflow",
        0xC0000135 => "a library the runtime needs was not found",
        0xC0000142 => "a library failed to initialise",
        0xC0000409 => "the runtime stopped itself on a failed check",
        0xC000013A => "stopped by Ctrl+C or the console closing",
        0x80000003 => "breakpoint reached",
        _ => null,
    };
}
