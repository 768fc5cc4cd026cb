using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;

namespace ZaldaRen.DocumentEngine;

// The local runtime's start: a reader for a card (or the processor) is built, its runtime child
// launched on a free loopback port with this client's key, watched until it answers, and
// published as the reader's current generation. Starts hold the startup gate.
internal sealed partial class SemanticExtractionClient : IDisposable
{
    /// <summary>A reader with no host reader behind it: the local runtime serves it, on <paramref name="replicaCard"/> when given.</summary>
    internal SemanticExtractionClient(string? modelPath, string? mmprojPath, string? replicaCard, int plannedSlots)
    {
        _modelPath = modelPath;
        _mmprojPath = mmprojPath;
        _replicaCard = replicaCard;
        _requestedProvider = NormalizeRequestedProvider(null);
        // The provisioned runtimes, the card's first; one that is not installed keeps a null executable.
        _runtimes = [new("cuda", true, true, ProvisionedPacks.LlamaCuda!), new("cpu", true, false, ProvisionedPacks.LlamaCpu!)];
        _gpuReaderPlanned = replicaCard is not null;
        _plannedInferenceConcurrency = Math.Max(1, plannedSlots);
        _vocabularyTokenCounter = new VocabularyTokenCounter(null, null);
        var local = new DelegatingHeavySemanticExecutor(async (request, token) =>
        {
            var reader = await TakeReaderAsync(request, token);
            return await reader.ReadReservedHereAsync(request, _slotWait, token);
        });
        _heavySemanticExecutor = local;
        _enhancedOcrTableExecutor = local;
        _warmupTask = new Lazy<Task>(() => WarmUpAsync(null, _lifetimeCancellation.Token), LazyThreadSafetyMode.ExecutionAndPublication);
    }

    /// <summary>Run before each card start (the host frees what the card must hold); unset, nothing runs.</summary>
    internal Func<CancellationToken, Task>? BeforeLocalGpuStartup { get; init; }

    private static Task PrepareLocalGpuStartupAsync(bool usesGpu, Func<CancellationToken, Task>? beforeStartup, CancellationToken cancellationToken) =>
        usesGpu && beforeStartup is not null ? beforeStartup(cancellationToken) : Task.CompletedTask;

    /// <summary>Starts the runtime for a caller that already holds the startup gate.</summary>
    private Task EnsureStartedAsync(CancellationToken cancellationToken) => EnsureRuntimeAsync(cancellationToken);

    /// <summary>Starts the runtime under the startup gate unless a ready one runs.</summary>
    private async Task StartUnderGateAsync(CancellationToken cancellationToken)
    {
        if (_runtimeReady && _process is { HasExited: false }) return;
        await _startupGate.WaitAsync(cancellationToken);
        try
        {
            await EnsureStartedAsync(cancellationToken);
        }
        finally
        {
            _startupGate.Release();
        }
    }

    /// <summary>
    /// The model must be installed; a vision projector delivered beside it after the reader was
    /// built is taken up (looked for at most once an interval).
    /// </summary>
    internal bool AdoptDeliveredProjector()
    {
        if (_modelPath is null || !File.Exists(_modelPath)) return false;
        var now = DateTime.UtcNow.Ticks;
        if (_mmprojPath is null && now - Interlocked.Read(ref _projectorLookedAtTicks) >= ProjectorLookInterval.Ticks)
        {
            Interlocked.Exchange(ref _projectorLookedAtTicks, now);
            var delivered = Path.Combine(Path.GetDirectoryName(_modelPath) ?? ".", MmprojFileName);
            if (File.Exists(delivered)) _mmprojPath = delivered;
        }
        return true;
    }

    /// <summary>
    /// Launches <paramref name="runtime"/> on a free loopback port and waits for it to answer.
    /// A child that exits first fails the start with its exit; one that outlives the start limit
    /// without answering fails it as unreachable.
    /// </summary>
    private async Task StartAsync(RuntimeCandidate runtime, CancellationToken cancellationToken)
    {
        var slots = !runtime.UsesGpu && DateTime.UtcNow.Ticks < Volatile.Read(ref _processorOneSlotUntilTicks)
            ? 1 : Math.Max(1, _plannedInferenceConcurrency);
        Volatile.Write(ref _lastStartSlots, slots);
        var flashOff = FlashAttentionOffFor(runtime);
        var vision = runtime.UsesVision && _mmprojPath is not null;
        int port;
        using (var probe = new TcpListener(IPAddress.Loopback, 0))
        {
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
        }
        var start = new ProcessStartInfo(runtime.Executable)
        {
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            CreateNoWindow = true,
        };
        foreach (var argument in (string[])[
            "-m", _modelPath, "--host", "127.0.0.1", "--port", port.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "--parallel", slots.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "--ctx-size", (slots * 16384).ToString(System.Globalization.CultureInfo.InvariantCulture),
            "--n-gpu-layers", runtime.UsesGpu ? "999" : "0", "--flash-attn", flashOff || !runtime.UsesGpu ? "off" : "on",
            "--api-key", _apiKey])
            start.ArgumentList.Add(argument);
        if (vision)
        {
            start.ArgumentList.Add("--mmproj");
            start.ArgumentList.Add(_mmprojPath!);
        }
        var clock = Stopwatch.StartNew();
        var process = Process.Start(start) ?? throw new InvalidOperationException($"The runtime {runtime.Name} did not start.");
        _processLifetime.TryTrack(process);
        process.ErrorDataReceived += (_, line) => KeepStartupLine(line.Data);
        process.OutputDataReceived += (_, line) => KeepStartupLine(line.Data);
        process.BeginErrorReadLine();
        process.BeginOutputReadLine();
        var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/") };
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);
        lock (_runtimeSync)
        {
            _process = process;
            _http = http;
        }
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (process.HasExited)
            {
                string tail;
                lock (_startupLogSync) tail = string.Join("\n", _startupTail);
                throw new RuntimeExitedDuringLoadException(
                    $"The runtime {runtime.Name} exited while it loaded.", process.ExitCode, clock.Elapsed, false,
                    tail.Contains("out of memory", StringComparison.OrdinalIgnoreCase));
            }
            if (clock.Elapsed > UsualRuntimeStartLimit)
                throw new RuntimeUnreachableException($"The runtime {runtime.Name} did not answer within {UsualRuntimeStartLimit}.");
            try
            {
                using var health = await http.GetAsync("health", cancellationToken);
                if (health.IsSuccessStatusCode) break;
            }
            catch (HttpRequestException)
            {
                // Not listening yet.
            }
            await Task.Delay(250, cancellationToken);
        }
        lock (_runtimeSync)
        {
            _inferenceGate = new SemaphoreSlim(slots, slots);
            _inferenceConcurrency = slots;
            _activeRuntime = runtime;
            _visionActive = vision;
            _runtimeGeneration = new RuntimeGeneration(Interlocked.Increment(ref _nextRuntimeGeneration), process, http, runtime.UsesGpu, slots);
            _runtimeReady = true;
        }
        Volatile.Write(ref _startedWithFlashAttentionOff, flashOff);
        if (runtime.UsesGpu && Interlocked.Exchange(ref _countedOnCard, 1) == 0)
            ResourceBudget.ReaderResidency(true);
        EngineLog.Write($"Semantic runtime {EngineLogTerm.Word(runtime.Name)} is serving {slots} slot(s) after {clock.Elapsed} (vision={vision}, card={runtime.UsesGpu}).");
    }

    private void KeepStartupLine(string? line)
    {
        if (line is null) return;
        lock (_startupLogSync)
        {
            _startupTail.Enqueue(line);
            while (_startupTail.Count > StartupLogTailCap) _startupTail.Dequeue();
        }
    }

    /// <summary>
    /// Restarts the card reader of <paramref name="generation"/> at the decided width once its
    /// asks in hand finish (within the drain limit); a generation already replaced is left alone.
    /// </summary>
    private async Task ChangeReaderWidthAsync(
        RuntimeGeneration generation, ReaderWidthReview.Decision decision, int freeVramMegabytes,
        CancellationToken cancellationToken, string reason)
    {
        if (Interlocked.Exchange(ref _widthChangeInProgress, 1) != 0) return;
        await _startupGate.WaitAsync(cancellationToken);
        var gate = _inferenceGate;
        var held = 0;
        try
        {
            if (!ReferenceEquals(generation, _runtimeGeneration)) return;
            held = await ReserveLanesAsTheyFreeAsync(gate, _inferenceConcurrency, ReaderWidthDrainLimit, cancellationToken);
            if (held < _inferenceConcurrency || Volatile.Read(ref _ungatedRuntimeUses) != 0)
            {
                EngineLog.Write($"The reader's width change ({EngineLogTerm.Word(reason)}) was put off: its asks in hand did not finish within {ReaderWidthDrainLimit}.");
                return;
            }
            EngineLog.Write($"The reader restarts from {generation.Slots} to {decision.Slots} slot(s) ({EngineLogTerm.Word(reason)}, {freeVramMegabytes} MiB free).");
            _plannedInferenceConcurrency = Math.Max(1, decision.Slots);
            StopRuntime(releaseReservationResidency: false, releaseResidentCache: true);
            await EnsureStartedAsync(cancellationToken);
        }
        finally
        {
            for (; held > 0; held--) gate.Release();
            _startupGate.Release();
            Volatile.Write(ref _widthChangeInProgress, 0);
        }
    }
}
