/*
 * Runs one command against an owned OCR worker process, making at most two attempts and stopping
 * the process before any retry so the next attempt starts on a fresh worker. When every attempt
 * fails, it throws a PageNotReadException whose message is built from the worker's error output
 * tail and its exit code. Resource-handoff and child-tracking exceptions, and cancellation by the
 * caller, pass straight through. A separate re-test clears processor pinning, restarts the worker
 * through warmup to see whether it lands on a graphics device, and restores the pin or schedules
 * another re-test when it does not.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// <see cref="IPageReader"/> backed by a persistent PaddleOCR worker.
/// </summary>
internal sealed partial class PaddleOcrClient : ILocalPageReader
{
    /// <summary>
    /// The trailing parameters have defaults, so a record built without orientation confidence, the
    /// blank flag, timings or the orientation note gets 0, false, null and null.
    /// </summary>
    private sealed record OcrPageWireResult(OcrWorkerHealth Engine, int OrientationDegrees, string Text, double Confidence,
        IReadOnlyList<OcrLine> Lines, IReadOnlyList<OcrWord> Words, double ElapsedMilliseconds, double OrientationConfidence = 0, bool Blank = false,
        IReadOnlyDictionary<string, double>? TimingMilliseconds = null, string? OrientationUnchecked = null)
    {
        /// <summary>
        /// TimingMilliseconds is not carried over, the profile is always "standard" and recovery is
        /// null; the orientation note string is turned into a code.
        /// </summary>
        internal OcrPageResult ToPageResult() =>
            new(Engine.ToEngineInfo(), OrientationDegrees, Text, Confidence, Lines, Words, ElapsedMilliseconds, OrientationConfidence, Blank,
                OcrProfile: "standard", OcrRecovery: null, OrientationUnchecked: OrientationUncheckedCode(OrientationUnchecked));
    }

    /// <summary>
    /// Supervises an owned worker, restarts it after failed requests, and converts worker failures into the
    /// engine's unreadable-page outcome.
    /// </summary>
    private sealed partial class PaddleOcrWorker : IDisposable
    {
        private async Task<T> ExecuteWithRestartAsync<T>(object command, TimeSpan timeout, CancellationToken cancellationToken,
            int? maximumAttempts = null, bool refusalKeepsWorker = false, bool retryOnlyOffTheCard = false)
        {
            // A null limit gives 2, and values are clamped into 1..2: 0 or -3 gives 1, and 5 gives
            // 2.
            int attemptLimit = Math.Clamp(maximumAttempts.GetValueOrDefault(2), 1, 2);
            Exception? lastError = null;
            int attemptCount = 0;
            bool refused = false;
            for (int attempt = 1; attempt <= attemptLimit; attempt++)
            {
                attemptCount = attempt;
                cancellationToken.ThrowIfCancellationRequested();
                IDisposable? lease = null;
                try
                {
                    // The lease is disposed in the finally block after every attempt, including
                    // one that returns a result.
                    lease = EnsureStarted();
                    return await ExchangeAsync<T>(command, timeout, cancellationToken);
                }
                catch (FocusedOcrResourceHandoffException)
                {
                    // These failures propagate unchanged: the worker is not stopped, no retry
                    // happens and no PageNotReadException wraps them.
                    throw;
                }
                catch (OcrChildTrackingException)
                {
                    throw;
                }
                catch (OperationCanceledException ex) when (cancellationToken.IsCancellationRequested)
                {
                    // This catch is taken only when the caller's token is cancelled. A timeout
                    // that raises OperationCanceledException on an uncancelled token falls to the
                    // general catch and may be retried. If the stop cannot be confirmed, a handoff
                    // failure replaces the cancellation.
                    if (!StopProcess(false))
                    {
                        throw ResourceHandoffFailure("A cancelled OCR request could not confirm its worker stopped.", ex);
                    }
                    throw;
                }
                catch (OcrWorkerRefusalException ex) when (refusalKeepsWorker)
                {
                    lastError = ex;
                    // A refusal leaves the process running, skips the retry loop and the later
                    // pause, and selects the "could not read this page" message.
                    LastFailedChildMayBeGraphics = CurrentChildMayBeGraphics;
                    refused = true;
                    EngineLog.Write($"OCR worker refused {EngineLogTerm.Word(CommandName(command))} with an error reply on attempt {attempt}, device {EngineLogTerm.Word(DeviceWord())}; the worker is kept, not restarted.");
                    break;
                }
                catch (Exception ex)
                {
                    lastError = ex;
                    LastFailedChildMayBeGraphics = CurrentChildMayBeGraphics;
                    // The worker is stopped before any retry decision, so a retried attempt always
                    // goes through EnsureStarted on a new process.
                    if (!StopProcess(false))
                    {
                        throw ResourceHandoffFailure("A failed OCR request could not confirm its worker stopped before restart.", ex);
                    }
                    // This exception still stops the worker but ends the loop, since retrying does
                    // not change it.
                    if (ex is EnhancedOcrUnavailableException)
                    {
                        break;
                    }
                    // With retryOnlyOffTheCard set, attempt 1 retries only when
                    // PageAttemptsOnCurrentDevice returns 2 or more; when it returns 1, the loop
                    // gives up after one attempt.
                    if (attempt < attemptLimit
                        && (!retryOnlyOffTheCard || attempt < PageAttemptsOnCurrentDevice(LastFailedChildMayBeGraphics, false)))
                    {
                        Interlocked.Increment(ref _restarts);
                        EngineLog.Write($"OCR worker attempt {attempt} of {attemptLimit} failed on {EngineLogTerm.Word(CommandName(command))} after {EngineLogTerm.Kind(ex)}, exit code {EngineLogTerm.Word(ExitCodeWord())}, device {EngineLogTerm.Word(DeviceWord())}; retrying on a clean worker.");
                        continue;
                    }
                    break;
                }
                finally
                {
                    lease?.Dispose();
                }
            }

            // The 150 ms pause happens only after non-refusal failures. Cancellation during the
            // pause is swallowed, so the PageNotReadException is still thrown.
            if (!refused)
            {
                try
                {
                    await Task.Delay(150, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                }
            }

            string details = WorkerDiagnostics.Summarise(_standardErrorTail);
            string exitNote = _lastExitCode is int exitCode ? $" Worker exit code {exitCode}." : "";
            // The missing-component explanation is prefixed when the exit code or the message text
            // of the error output or the last exception looks like a loader failure.
            string missingComponent = MissingRuntimeComponent.IsLoaderExit(_lastExitCode)
                || MissingRuntimeComponent.IsLoaderMessage(details)
                || MissingRuntimeComponent.IsLoaderMessage(lastError?.Message)
                    ? MissingRuntimeComponent.Explain("the local page recogniser") + " "
                    : "";

            if (missingComponent.Length > 0)
            {
                EngineLog.Write($"OCR worker gave up on {EngineLogTerm.Word(CommandName(command))} after {attemptCount} attempt(s): {EngineLogTerm.Kind(lastError)}, exit code {EngineLogTerm.Word(ExitCodeWord())}, device {EngineLogTerm.Word(DeviceWord())}, missing runtime component.");
            }
            else if (lastError is EnhancedOcrUnavailableException unavailable)
            {
                EngineLog.Write($"OCR worker gave up on {EngineLogTerm.Word(CommandName(command))}: {EngineLogTerm.Kind(lastError)}, exit code {EngineLogTerm.Word(ExitCodeWord())}, device {EngineLogTerm.Word(DeviceWord())}, reason {EngineLogTerm.Word(unavailable.Reason)}; no restart changes it.");
            }
            else
            {
                EngineLog.Write($"OCR worker gave up on {EngineLogTerm.Word(CommandName(command))} after {attemptCount} attempt(s): {EngineLogTerm.Kind(lastError)}, exit code {EngineLogTerm.Word(ExitCodeWord())}, device {EngineLogTerm.Word(DeviceWord())}.");
            }

            // attemptCount is the last attempt entered, 1 or 2, and lastError becomes the inner
            // exception.
            throw new PageNotReadException(
                refused
                    ? missingComponent + "Local OCR answered that it could not read this page."
                    : missingComponent + "Local OCR did not respond after a clean worker restart." + exitNote
                        + (details.Length == 0 ? "" : " Worker details: " + details),
                attemptCount,
                lastError);
        }

        /// <summary>
        /// Clears the due time and both processor overrides before stopping the worker, so the
        /// warmup that follows may pick a graphics device.
        /// </summary>
        internal async Task RetestCardAsync(long nowTicks)
        {
            bool processorPinnedBefore = _processorPinnedAfterCudaAdmissionFailure;
            int cardFailuresBefore = _cardFailuresInRow;
            Volatile.Write(ref _cardRetestDueTicks, 0L);
            _forceProcessor = false;
            _processorPinnedAfterCudaAdmissionFailure = false;
            if (!StopProcess(false))
            {
                throw ResourceHandoffFailure("A processor OCR child could not be confirmed stopped for its card re-test.", null);
            }

            Exception? lastError = null;
            try
            {
                try
                {
                    // Warmup runs with no cancellation token. Failures other than handoff,
                    // tracking and cancellation are kept in lastError rather than thrown.
                    await WarmupAsync(default).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not FocusedOcrResourceHandoffException
                    && ex is not OcrChildTrackingException
                    && ex is not OperationCanceledException)
                {
                    lastError = ex;
                }
            }
            finally
            {
                // This runs even when warmup throws a propagating exception. A lane that was
                // pinned before and neither reached a graphics device nor was re-pinned during
                // warmup gets its pin back.
                if (!OcrDevices.IsGraphics(_childProvedDevice) && !_processorPinnedAfterCudaAdmissionFailure && processorPinnedBefore)
                {
                    _forceProcessor = true;
                    _processorPinnedAfterCudaAdmissionFailure = true;
                }
            }

            if (OcrDevices.IsGraphics(_childProvedDevice) && lastError == null)
            {
                EngineLog.Write($"An OCR lane is back on its card after {_cardFailuresInRow} failed start(s) in a row.");
                return;
            }

            // An unchanged failure count means this re-test did not record a card failure itself,
            // so another re-test is scheduled here.
            if (_cardFailuresInRow == cardFailuresBefore)
            {
                OweCardRetest(nowTicks, lastError);
            }
            EngineLog.Write($"An OCR lane's card re-test did not hold: {EngineLogTerm.Word(lastError == null ? "refused" : lastError.GetType().Name)}; the lane reads on the processor.");
            if (lastError != null)
            {
                // A second warmup runs only after the first one failed. It is not caught here, so
                // any failure from it reaches the caller.
                await WarmupAsync(default).ConfigureAwait(false);
            }
        }
    }

    internal sealed record LaneCompaction(bool Compacted);
}
