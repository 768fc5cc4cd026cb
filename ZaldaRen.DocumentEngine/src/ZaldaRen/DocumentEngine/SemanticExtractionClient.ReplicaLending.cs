using ZaldaRen.SemanticReader;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class SemanticExtractionClient : IDisposable
{
    /// <summary>
    /// Once the reasoner's reservation on the lent card stands, the stopped replica gives back its
    /// residency on that card; the next document after the resume starts it again.
    /// </summary>
    internal Task ReleaseStandInAfterReservationAsync()
    {
        StopRuntime(releaseReservationResidency: true, releaseResidentCache: false);
        return Task.CompletedTask;
    }

    [SuppressMessage(
        "Reliability",
        "CA2000:Dispose objects before losing scope",
        Justification = "A granted process lease is handed to its replica, whose disposal owns returning `_lentToReasoner`. Until that ownership transfer completes, every failure path disposes it in the `catch` below; once the replica holds it, the `_lentToReasoner` idle check is the lease that keeps the next document from starting that replica.")]
    public async Task<GraphicsPlacement.LentCardLanes?> LendReplicaOnCardAsync(
        string card, CancellationToken cancellationToken)
    {
        // The card's resident replica, and only it: another card's replica reads a GPU this document may not
        // claim — every replica the writer does not own serves on the processor pool.
        var replica = _replicas.FirstOrDefault(
            candidate => string.Equals(candidate.ReplicaCard, card, StringComparison.OrdinalIgnoreCase));
        // The exchange both tests and claims the lend flag in one step, so two reasoning calls
        // racing for the same card cannot both proceed; the loser gets null without waiting.
        if (replica is null ||
            Interlocked.Exchange(ref replica._lentToReasoner, 1) != 0)
        {
            return null;
        }

        var clock = Stopwatch.StartNew();
        try
        {
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var resident = replica._runtimeReady;
                var released = Volatile.Read(in replica._asksInFlight) == 0;
                IDisposable? stopped = null;
                if (released)
                {
                    // Asks can start between the in-flight read and this call, so the exclusive
                    // hold is what actually proves the replica stopped; a null result counts as
                    // not released and the loop polls again.
                    stopped = await replica.TryBeginFiniteOcrExclusiveAsync(cancellationToken);
                    released = stopped is not null;
                }
                if (released)
                {
                    GraphicsPlacement.NoteReplicaLent(card, true);
                    EngineLog.Write($"The reader replica on {EngineLogTerm.Word(card)} stops for the reasoner after {(long)clock.Elapsed.TotalMilliseconds} ms (resident={resident}); the other readers keep reading.");
                    // The lane counts give the reasoner no processor lanes and one card lane only
                    // when the runtime was resident at the start of this pass. Resume disposes the
                    // exclusive hold taken above, which is why that hold must not be disposed on
                    // this path.
                    return new GraphicsPlacement.LentCardLanes(
                        card, 0, resident ? 1 : 0,
                        resume: () => stopped!.Dispose(),
                        closeBeforeResume: false,
                        standInRelease: () => _ = Task.Run(replica.ReleaseStandInAfterReservationAsync));
                }
                // A document that needed this GPU (a background document taking the graphics card for its own read)
                // stopped the replica instead: no resume is owed, so granting the lend would reserve the GPU for a
                // reasoning call that then fails open.
                if (clock.Elapsed >= ReplicaLendWait)
                {
                    break;
                }
                // The loop polls every 100 ms until ReplicaLendWait has elapsed; cancellation
                // during the delay surfaces as OperationCanceledException and goes through the
                // catch that clears the flag.
                await Task.Delay(100, cancellationToken);
            }
            EngineLog.Write($"The reader replica on {EngineLogTerm.Word(card)} did not come free for the reasoner in {(long)ReplicaLendWait.TotalSeconds} s; it keeps reading.");
        }
        catch (OperationCanceledException)
        {
            // Cancellation clears the lend flag itself before rethrowing, because the rethrow
            // skips the shared reset at the end of the method.
            Volatile.Write(ref replica._lentToReasoner, 0);
            throw;
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // Any other failure is logged and falls through to the shared reset, so the caller
            // sees null just as it would after a timeout.
            EngineLog.Write($"The reader replica on {EngineLogTerm.Word(card)} could not be stopped for the reasoner ({EngineLogTerm.Kind(error)}).");
        }
        // Every path that does not return a lend reaches here, so the flag claimed by the exchange
        // is cleared exactly once; leaving it set would bar this replica from every later lend and
        // keep the next document from starting it.
        Volatile.Write(ref replica._lentToReasoner, 0);
        return null;
    }

    private async Task RunIdleMaintenanceDuringDocumentAsync()
    {
        if (FiniteOcrExclusive)
        {
            return;
        }

        try
        {
            var cancellationToken = _lifetimeCancellation.Token;
            cancellationToken.ThrowIfCancellationRequested();

            if (Volatile.Read(ref _setupAttentionScopes) == 0 &&
                GpuReaderIsReady() &&
                _activeRuntime is { } activeRuntime &&
                FlashAttentionOffFor(activeRuntime) != Volatile.Read(ref _startedWithFlashAttentionOff))
            {
                await EnsureReaderAttentionAsync(
                    "flash-attention-off-after-setup", cancellationToken);
                return;
            }

            var now = DateTime.UtcNow;
            var ticks = now.Ticks;
            var gate = _inferenceGate;
            var gateConcurrency = _inferenceConcurrency;
            var idleFor = TimeSpan.FromTicks(ticks - Volatile.Read(ref _lastAskedTicks));
            GpuRecoveryState gpuRecovery;
            lock (_gpuRecoverySync)
            {
                gpuRecovery = _gpuRecoveryState;
            }

            if (MayProbeForGpuRecovery(
                gpuRecovery,
                ticks,
                idleFor,
                CpuRuntimeIsReady(),
                gate.CurrentCount,
                gateConcurrency,
                Volatile.Read(ref _ungatedRuntimeUses),
                Volatile.Read(ref _gpuRecoveryRequiresDemand) != 0))
            {
                // The expensive idle probe is re-proved after its deliberately off-lock NVML call.  A document may have
                // entered between those two points; its completion timestamp remains newer than this probe and will be
                // checked again on the next idle interval.
                var (freeBytes, source) = ResourceBudget.ProbeFreeVram();
                // The clock and idle span are taken again after the probe because the probe runs
                // outside every lock and can be slow; deciding on the old timestamps could act on
                // a document that started in between.
                now = DateTime.UtcNow;
                ticks = now.Ticks;
                idleFor = TimeSpan.FromTicks(ticks - Volatile.Read(ref _lastAskedTicks));
                // A replaced inference gate means the runtime was rebuilt during the probe, so the
                // reading no longer belongs to the state it was taken against and is dropped.
                if (ReferenceEquals(gate, _inferenceGate) &&
                    MayProbeForGpuRecovery(
                        gpuRecovery,
                        ticks,
                        idleFor,
                        CpuRuntimeIsReady(),
                        gate.CurrentCount,
                        gateConcurrency,
                        Volatile.Read(ref _ungatedRuntimeUses),
                        Volatile.Read(ref _gpuRecoveryRequiresDemand) != 0))
                {
                    var observed = freeBytes;
                    lock (_gpuRecoverySync)
                    {
                        // The probe result is applied only if no other writer replaced the
                        // recovery state while the lock was released; either way the current state
                        // is read back for the decisions below.
                        if (_gpuRecoveryState == gpuRecovery)
                        {
                            _gpuRecoveryState = ObserveGpuRecoveryCapacity(
                                gpuRecovery,
                                ticks,
                                observed,
                                source);
                        }

                        gpuRecovery = _gpuRecoveryState;
                    }
                }
            }

            now = DateTime.UtcNow;
            ticks = now.Ticks;
            gate = _inferenceGate;
            gateConcurrency = _inferenceConcurrency;
            idleFor = TimeSpan.FromTicks(ticks - Volatile.Read(ref _lastAskedTicks));
            lock (_gpuRecoverySync)
            {
                gpuRecovery = _gpuRecoveryState;
            }

            var tryRecoverGpu = MayRecoverGpu(
                gpuRecovery,
                idleFor,
                CpuRuntimeIsReady(),
                gate.CurrentCount,
                gateConcurrency,
                Volatile.Read(ref _ungatedRuntimeUses),
                Volatile.Read(ref _gpuRecoveryRequiresDemand) != 0);

            // The immutable tray-placement refusal is read by document work, never by this maintenance.  A failed probe
            // proves its selected model cannot be loaded or execute once at first real material and thereafter refuses
            // exactly that candidate.  Healthy memory-only and bounded local residents remain eligible for their ordinary
            // idle reclamation while a refused light model stays behind, visibly quarantined and with no reader slot.
            var unload = MayUnload(
                idleFor,
                IdleUnloadAfter,
                runtimeResident: _process is not null,
                gate.CurrentCount,
                gateConcurrency,
                Volatile.Read(ref _ungatedRuntimeUses));
            if (!tryRecoverGpu && !unload)
            {
                return;
            }

            // A zero timeout makes this a try-acquire: idle maintenance never waits behind startup
            // or document work and leaves the gate untouched when it cannot enter.
            if (!await _startupGate.WaitAsync(0, cancellationToken))
            {
                // Startup or a document-shaped runtime task owns the share of the pool the idle read would take; the next
                // idle interval retries once that work releases. Materialization has no separate admission phase here:
                // its chat work uses the same mutually exclusive gate and runtime as ordinary document work.
                return;
            }

            var idleMaintenanceHeldLanes = 0;
            // The ownership flag is set before the finally so that every exit, including the early
            // returns below, clears it and releases the startup gate.
            Volatile.Write(ref _idleMaintenanceOwnsRuntime, 1);
            try
            {
                // An exclusive finite-OCR service call owns the same bounded read pool. A call that acquired the runtime
                // before that service began still holds its own share until its read work releases it.
                if (FiniteOcrExclusive)
                {
                    return;
                }

                if (tryRecoverGpu && gpuRecovery.StandIn)
                {
                    // Poll rather than acquire in one awaited block: the readers of a *resumed* replica return their
                    // read-step share once their turn ends, so the trim tops up the lanes this pass frees as it goes.
                    // Returning what was free and then parking inside an unbounded acquire would leave a busy replica's
                    // share held for whatever read the replica happens to be serving — gigabytes of cache memory.
                    var trimming = Stopwatch.StartNew();
                    // The freed count is stored before any check, so the finally returns exactly
                    // the lanes this pass holds even when the trim is put off.
                    var freed = await ReserveLanesAsTheyFreeAsync(
                        gate,
                        gateConcurrency,
                        ReaderWidthDrainLimit,
                        cancellationToken);
                    idleMaintenanceHeldLanes = freed;
                    while (Volatile.Read(ref _ungatedRuntimeUses) != 0 &&
                        trimming.Elapsed < ReaderWidthDrainLimit)
                    {
                        await Task.Delay(50, cancellationToken);
                    }

                    // Recovery goes ahead only with every lane reserved, no ungated use left, and
                    // the same gate that was sampled; otherwise the held lanes are released in the
                    // finally and the next idle interval tries again.
                    if (freed < gateConcurrency ||
                        Volatile.Read(ref _ungatedRuntimeUses) != 0 ||
                        !ReferenceEquals(gate, _inferenceGate))
                    {
                        // A busy reader or a renewed demand owns the card: the reservation stands (renewed at the same
                        // bound) and the replica keeps reading on a system resource — no VRAM is held, none was dropped.
                        EngineLog.Write($"The processor reader's return to the card was put off: it was still busy after {(long)trimming.Elapsed.TotalMilliseconds} ms.");
                        return;
                    }
                }
                else if (Volatile.Read(ref _ungatedRuntimeUses) != 0 ||
                    !ReferenceEquals(gate, _inferenceGate) ||
                    !TryReserveAllLanes(gate, gateConcurrency, out idleMaintenanceHeldLanes))
                {
                    return;
                }

                // Prove the GPU model is still idle immediately after reserving every read lane. No new document can start
                // its first native operation while this reservation is held. If the expensive placement diagnostic became
                // stale, release the reservation before measuring again; dropping the measurement must neither refuse nor
                // indefinitely defer the model.
                now = DateTime.UtcNow;
                ticks = now.Ticks;
                idleFor = TimeSpan.FromTicks(ticks - Volatile.Read(ref _lastAskedTicks));
                lock (_gpuRecoverySync)
                {
                    gpuRecovery = _gpuRecoveryState;
                }

                // Lane ownership cannot be a substitute for GpuIsReady: the local candidate process (and parked return
                // process, or a symbolic stand-in) is that exact GPU instance.
                tryRecoverGpu = MayRecoverGpu(
                    gpuRecovery,
                    idleFor,
                    CpuRuntimeIsReady(),
                    gateConcurrency,
                    gateConcurrency,
                    Volatile.Read(ref _ungatedRuntimeUses),
                    Volatile.Read(ref _gpuRecoveryRequiresDemand) != 0);
                if (tryRecoverGpu)
                {
                    if (gpuRecovery.StandIn)
                    {
                        lock (_gpuRecoverySync)
                        {
                            _gpuRecoveryState = AfterStandInReturnBegins(_gpuRecoveryState);
                        }
                    }

                    Volatile.Write(ref _standInReturning, gpuRecovery.StandIn ? 1 : 0);
                    // The reservation residency is kept across the restart, so stopping to move
                    // back to the card does not give up the reservation the restart depends on.
                    StopRuntime(releaseReservationResidency: false, releaseResidentCache: false);
                    try
                    {
                        await EnsureStartedAsync(cancellationToken);
                    }
                    finally
                    {
                        // The returning flag is cleared in a finally, so a failed or cancelled
                        // restart does not leave it set for later passes.
                        Volatile.Write(ref _standInReturning, 0);
                    }

                    if (UsesGpu is true)
                    {
                        // Refreshing the last-asked time after a move onto the card starts the
                        // idle-unload clock from the move, so the freshly loaded model is not
                        // unloaded on the next pass.
                        Volatile.Write(ref _lastAskedTicks, DateTime.UtcNow.Ticks);
                        EngineLog.Write($"The card fitted the reader on {GpuRecoveryFitProbesRequired} consecutive idle probes; local document understanding verified its model on the graphics card and moved back from the processor.");
                    }
                    return;
                }

                // Unloading is rechecked with all lanes held, again passing the full concurrency
                // as free, so a document that arrived after the first check keeps its runtime.
                if (!MayUnload(
                    idleFor,
                    IdleUnloadAfter,
                    runtimeResident: _process is not null,
                    gateConcurrency,
                    gateConcurrency,
                    Volatile.Read(ref _ungatedRuntimeUses)))
                {
                    return;
                }

                // Decided from the runtime's own evidence (NVML memory and bounded native copies), so a runtime whose
                // lifecycle never recorded a GPU model is still named correctly when it is released.
                var releasedGpuResidency = UsesGpu is true;
                StopRuntime(releaseReservationResidency: false, releaseResidentCache: true);
                if (releasedGpuResidency)
                {
                    EngineLog.Write($"Local document understanding released the graphics card after {IdleUnloadAfter} with nothing to read; the next document starts it again.");
                }
                else
                {
                    EngineLog.Write($"Local document understanding released its processor runtime after {IdleUnloadAfter} with nothing to read; the next document starts it again.");
                }
            }
            finally
            {
                // Only the lanes this pass counted are released; releasing by concurrency instead
                // would push the semaphore past its bound when the trim freed fewer.
                for (; idleMaintenanceHeldLanes > 0; idleMaintenanceHeldLanes--)
                {
                    gate.Release();
                }

                Volatile.Write(ref _idleMaintenanceOwnsRuntime, 0);
                _startupGate.Release();
            }
        }
        catch (OperationCanceledException) when (_lifetimeCancellation.IsCancellationRequested)
        {
        }
        catch (Exception error)
        {
            EngineLog.Write($"Idle local document understanding maintenance could not complete: {EngineLogTerm.Kind(error)}.");
        }
    }

    private static async Task TransmitReaderStepForegroundImageIfConsentedAsync(
        RuntimeGeneration generation,
        string base64Image,
        int slot,
        string key,
        CancellationToken cancellationToken)
    {
        try
        {
            // The chat-format head is cached per runtime generation, so a restarted runtime
            // resolves it again instead of reusing one from a process that no longer exists.
            var head = ReaderImageOnce.CachedHead(generation.Number);
            if (head is null)
            {
                // No ask for this image type has run yet. Resolve the chat format once — the very request
                // the ask would send, stateless and self-cleaning — then cache it for the type.
                using var template = await generation.Transport.PostAsync(
                    "apply-template",
                    new StringContent(
                        ReaderImageOnce.TemplateBody(),
                        Encoding.UTF8,
                        "application/json"),
                    cancellationToken);
                head = template.IsSuccessStatusCode
                    ? ReaderImageOnce.HeadFrom(
                        await template.Content.ReadAsStringAsync(cancellationToken))
                    : null;
                if (head is null)
                {
                    EngineLog.Write($"The reader's chat format could not be read; page images are read with each ask.");
                    return;
                }

                // The head is cached only after a successful parse; a failed template call leaves
                // nothing cached, so a later image retries the resolution.
                ReaderImageOnce.RememberHead(generation.Number, head);
            }

            using var prime = await generation.Transport.PostAsync(
                "completion",
                new StringContent(
                    ReaderImageOnce.PrimeBody(head, base64Image, slot),
                    Encoding.UTF8,
                    "application/json"),
                cancellationToken);
            if (prime.IsSuccessStatusCode)
            {
                // The slot is recorded as holding this image only after the completion call
                // succeeds, so a later ask can rely on the record to skip resending the image.
                ReaderImageOnce.Holds(generation.Number, slot, key);
            }
            else
            {
                // The image was not decoded (replica down mid-send, adoption race): never claim a holder.
                ReaderImageOnce.Forget(generation.Number, slot);
            }
        }
        catch (Exception error) when (
            error is HttpRequestException or JsonException or TaskCanceledException &&
            !cancellationToken.IsCancellationRequested)
        {
            ReaderImageOnce.Forget(generation.Number, slot);
        }
    }
}
