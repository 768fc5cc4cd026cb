/*
 * These two methods start and restart a local reader runtime. ApplyFlashAttentionSettingAsync
 * restarts a card reader that is already running, at its current width, when the flash-attention
 * setting it needs differs from the one it started with. EnsureRuntimeAsync reuses a live process,
 * or walks the requested runtime candidates in order, giving each up to two attempts. After each
 * failure it records the cause and updates the GPU recovery state under _gpuRecoverySync. It then
 * decides whether to retry the same candidate, move to the next one, or finally throw with the
 * last failure.
 */
using System;
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SkiaSharp;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Owns one local structured-reader runtime and extracts a classified image.
/// </summary>
internal sealed partial class SemanticExtractionClient : IDisposable
{
    /// <summary>
    /// Restarts a ready card reader whose flash-attention setting no longer matches the one it was
    /// started with, keeping its current width. A failure is logged; the next start applies the
    /// right setting.
    /// </summary>
    private async Task ApplyFlashAttentionSettingAsync(CancellationToken cancellationToken, string reason)
    {
        try
        {
            // Nothing is restarted unless there is a generation, the card reader reports ready and
            // an active runtime exists.
            if (_runtimeGeneration is not { } generation
                || !GpuReaderIsReady()
                || _activeRuntime is not { } runtime)
            {
                return;
            }

            // The setting this runtime needs is compared with the one recorded at start; when they
            // are equal, a restart would change nothing.
            if (FlashAttentionOffFor(runtime) == Volatile.Read(ref _startedWithFlashAttentionOff))
            {
                return;
            }

            var freeVram = ResourceBudget.ProbeFreeVram().Item1;
            // A decision of Move.None with the generation's own Slots keeps the width unchanged,
            // so the change only restarts the reader with the new setting.
            await ChangeReaderWidthAsync(
                generation,
                new ReaderWidthReview.Decision(ReaderWidthReview.Move.None, generation.Slots),
                freeVram,
                cancellationToken,
                reason);
        }
        catch (OperationCanceledException) when (_lifetimeCancellation.IsCancellationRequested)
        {
        }
        catch (Exception failure) when (failure is not OperationCanceledException)
        {
            // Cancellation caused by the lifetime token is swallowed above, while any other
            // cancellation propagates; every remaining failure is only logged by its kind.
            EngineLog.Write(
                $"Reader flash-attention change could not complete: {EngineLogTerm.Kind(failure)}; the next start uses the right setting.");
        }
    }

    /// <summary>
    /// Starts the local runtime unless a running one is already reachable. Each requested candidate
    /// is tried up to twice before the next one; the last start failure is the cause when none starts.
    /// </summary>
    private async Task EnsureRuntimeAsync(CancellationToken cancellationToken)
    {
        // The idle-release flag is cleared first, so it is already cleared even if a check below
        // throws.
        Volatile.Write(ref _runtimeReleasedForIdle, 0);
        ThrowIfDeviceOwnershipUnproved();
        if (FiniteOcrExclusive)
        {
            throw new FiniteOcrBusyException();
        }

        // A process that has not exited, together with an HTTP client, counts as reachable and is
        // reused as it is.
        if (_process is { HasExited: false } && _http != null)
        {
            return;
        }

        // A half state, such as an exited process or a client left without a process, is torn down
        // before a fresh start; the GPU flag comes from the active runtime and is false when there
        // is none.
        if (_process != null || _http != null)
        {
            StopRuntime(_activeRuntime?.UsesGpu ?? false, false);
        }

        if (!AdoptDeliveredProjector())
        {
            throw new FileNotFoundException("The pinned local document reader has not been installed.");
        }

        // Becomes the inner exception at the final throw; it stays null when no candidate
        // qualifies.
        Exception lastFailure = null;
        foreach (var candidate in _runtimes.Where(candidate => RuntimeWasRequested(candidate) && candidate.Executable != null))
        {
            // Inside this loop, continue retries the same candidate and break moves on to the next
            // one.
            for (var attempt = 1; attempt <= 2; attempt++)
            {
                // GPU preparation runs before every attempt, the retry included.
                await PrepareLocalGpuStartupAsync(candidate.UsesGpu, BeforeLocalGpuStartup, cancellationToken);
                Volatile.Write(ref _startAttempt, attempt);
                try
                {
                    await StartAsync(candidate, cancellationToken);
                    if (candidate.UsesGpu)
                    {
                        // A successful card start resets the recovery state under its lock, clears
                        // the refusal reason and marks the card as held for this run.
                        lock (_gpuRecoverySync)
                        {
                            _gpuRecoveryState = default;
                        }

                        _refusedRuntimeReason = null;
                        Volatile.Write(ref _readerHeldCardThisRun, 1);
                        if (_replicaCard == null)
                        {
                            ReaderCardReclaim.NoteReaderOnCard();
                        }
                    }
                    else if (_replicaCard == null && _gpuReaderPlanned)
                    {
                        // A processor start is noted with its time only when a card reader was
                        // planned and there is no replica card.
                        ReaderCardReclaim.NoteReaderOnProcessor(DateTimeOffset.UtcNow);
                    }

                    return;
                }
                catch (Exception failure)
                {
                    lastFailure = failure;
                    // The process is captured before StopRuntime runs; its Id and StartTime are
                    // read in separate guarded blocks because reading them can throw once the
                    // process has gone.
                    var process = _process;
                    var processId = 0;
                    DateTime? processStarted = null;
                    if (process != null)
                    {
                        try
                        {
                            processId = process.Id;
                        }
                        catch
                        {
                        }

                        try
                        {
                            processStarted = process.StartTime;
                        }
                        catch
                        {
                        }
                    }

                    ComponentHealth.RecordCause("document-reader", failure, null, null);
                    if (candidate.UsesGpu)
                    {
                        _refusedRuntimeReason = candidate.Name + ": " + failure.Message;
                        GpuRecoveryState recovery;
                        lock (_gpuRecoverySync)
                        {
                            // The new recovery state is derived from the previous one, the
                            // capacity flag, the current ticks and whether the start timed out,
                            // all while the lock is held.
                            _gpuRecoveryState = recovery = AfterGpuStartFailure(
                                _gpuRecoveryState,
                                failure is GpuCapacityUnavailableException,
                                DateTime.UtcNow.Ticks,
                                ClassifyRuntimeStartFailure(failure) == RuntimeStartFailure.TimedOut);
                        }

                        if (failure is GpuCapacityUnavailableException)
                        {
                            FallbackRegister.Take("reader-busy-card", "document-reader", "busy-card");
                        }
                        else if (recovery.StandIn)
                        {
                            FallbackRegister.Take("card-start-stand-in", "document-reader", "timeout");
                        }
                    }

                    // The failed runtime is stopped before any retry decision, so the next attempt
                    // starts with no process; cancellation is checked only after this cleanup.
                    StopRuntime(candidate.UsesGpu, false);
                    if (cancellationToken.IsCancellationRequested)
                    {
                        throw new OperationCanceledException(cancellationToken);
                    }

                    // A port that never answered gets exactly one more try on the same candidate.
                    if (failure is RuntimeUnreachableException && attempt == 1)
                    {
                        EngineLog.Write(
                            $"Semantic runtime {EngineLogTerm.Word(candidate.Name)} loaded but its port never answered; starting it once more on a fresh port before falling back.");
                        continue;
                    }

                    var startFailure = ClassifyRuntimeStartFailure(failure);
                    if (RetriesProcessorStartAtOneSlot(candidate.UsesGpu, Volatile.Read(ref _lastStartSlots), attempt, startFailure))
                    {
                        // The processor keeps one slot until now plus ProcessorOneSlotFor, and
                        // this retry starts at that width.
                        Volatile.Write(ref _processorOneSlotUntilTicks, DateTime.UtcNow.Ticks + ProcessorOneSlotFor.Ticks);
                        EngineLog.Write(
                            $"Semantic runtime {EngineLogTerm.Word(candidate.Name)} could not start at {Volatile.Read(ref _lastStartSlots)} slot(s) ({ResourceBudget.AvailableCommitProbe().GetValueOrDefault(-1L)} MiB of system memory left to commit); it starts once more at 1 slot and keeps that width for {(int)ProcessorOneSlotFor.TotalMinutes} minutes.");
                        continue;
                    }

                    // The child counts as gone when there never was a process, or when its exit is
                    // proved using the captured Id and start time.
                    var childGone = process == null || ChildExitIsProved(process, processId, processStarted);
                    // A timed-out start is not retried on the card while _standInReturning is set.
                    if (!(startFailure == RuntimeStartFailure.TimedOut && Volatile.Read(ref _standInReturning) != 0)
                        && RetriesCardStartOnce(candidate.UsesGpu, startFailure, attempt, process != null, childGone))
                    {
                        EngineLog.Write(
                            $"Semantic runtime {EngineLogTerm.Word(candidate.Name)} failed to start ({EngineLogTerm.Word(RuntimeStartFailureWord(startFailure))}); its child has exited and the card reads {ResourceBudget.LastVramReading.Item1} MiB free, so it starts once more on the card before the processor is tried.");
                        continue;
                    }

                    // Logs only when a card retry would have been allowed had the child been
                    // proved gone; the second call checks exactly that case.
                    if (candidate.UsesGpu && attempt == 1 && process != null && !childGone
                        && RetriesCardStartOnce(true, startFailure, attempt, true, true))
                    {
                        EngineLog.Write(
                            $"Semantic runtime {EngineLogTerm.Word(candidate.Name)} is not started again on the card: its failed child could not be proved gone.");
                    }

                    if (candidate.UsesGpu && StandsInForCrowdedCard)
                    {
                        EngineLog.Write(
                            $"The processor reader stands in while the card is too full for the reader ({ResourceBudget.LastVramReading.Item1} MiB free); it goes back to the card once two readings fit, between requests, return {_gpuRecoveryState.ReturnsTried + 1} of {5}.");
                    }
                    else if (candidate.UsesGpu && StandsInForCard)
                    {
                        EngineLog.Write(
                            $"The processor reader stands in while the card cannot start in time on this busy computer; it goes back to the card as soon as the card fits, between requests, return {_gpuRecoveryState.ReturnsTried + 1} of {5}.");
                    }

                    break;
                }
            }
        }

        // Reached when every candidate has used up its attempts, or when none was requested with
        // an executable.
        throw new InvalidOperationException("No local semantic runtime could be started.", lastFailure);
    }
}
