/*
 * Runs one OCR worker child process and talks to it over standard input and output, one JSON line
 * per request. It also starts, compacts, rests and stops that child. EnsureStarted launches a
 * child when none is live, choosing graphics-card or processor placement from the budget plan, the
 * requested provider and the isolated thread count, and registers the child with the
 * process-lifetime tracker before any request goes out. ExchangeAsync writes one request tagged
 * with a fresh id, skips output lines until one carries the response prefix, and turns worker
 * errors into distinct exception types. StopProcess first closes input and waits, then kills the
 * child and waits again; only TryCompleteConfirmedExit clears _process. An exit that cannot be
 * confirmed sets _shutdownUnconfirmed, and every later EnsureStarted then throws.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class PaddleOcrClient : ILocalPageReader, IPageReader, IPageReaderStatus, IDisposable
{
    private sealed partial class PaddleOcrWorker : IDisposable
    {
        private static readonly TimeSpan WarmupTimeout = TimeSpan.FromSeconds(90);
        private static readonly TimeSpan RecognitionTimeout = PageTimeout;
        /// <summary>
        /// Bounds the compaction exchange; CompactAsync stops a child that misses it instead of
        /// leaving it running.
        /// </summary>
        private static readonly TimeSpan CompactTimeout = TimeSpan.FromSeconds(15);

        /// <summary>
        /// Reads a public "command" property by reflection from the command object. For new {
        /// command = "compact" } it yields "compact"; a missing or non-string property, or any
        /// reflection failure, yields "request".
        /// </summary>
        private static string CommandName(object command)
        {
            try
            {
                return command.GetType().GetProperty("command")?.GetValue(command) as string ?? "request";
            }
            catch
            {
                return "request";
            }
        }

        /// <summary>
        /// Shows "unknown" until TryCompleteConfirmedExit has managed to read an exit code from a
        /// stopped child.
        /// </summary>
        private string ExitCodeWord() =>
            _lastExitCode is { } exitCode ? exitCode.ToString(CultureInfo.InvariantCulture) : "unknown";

        /// <summary>
        /// Prefers the device the engine reported, trimmed and lower-cased, so " CUDA " becomes
        /// "cuda". Before any report it falls back to "cpu" when the lane is forced onto the
        /// processor, otherwise to the requested provider spelled as given.
        /// </summary>
        private string DeviceWord()
        {
            var device = EngineInfo?.Device;
            if (string.IsNullOrEmpty(device))
            {
                return _forceProcessor ? "cpu" : _requestedProvider;
            }
            return device.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Sends one command and waits for its matching reply; it requires a started child. The
        /// command object is serialized to a JsonElement and copied field by field into the wire
        /// request, so only the fields named below reach the worker. Absent booleans go out as
        /// false and absent numbers or objects as null.
        /// </summary>
        private async Task<T> ExchangeAsync<T>(object command, TimeSpan timeout, CancellationToken cancellationToken)
        {
            var process = _process ?? throw new InvalidOperationException("The local OCR worker is not running.");
            // A fresh id per request lets the reply be checked against this request rather than
            // one that answered an earlier, abandoned exchange.
            var id = Guid.NewGuid().ToString("N");
            // The payload must carry a "command" property; GetProperty throws when it does not.
            var payload = JsonSerializer.SerializeToElement(command, _json);
            var request = JsonSerializer.Serialize(
                new
                {
                    id,
                    command = payload.GetProperty("command").GetString(),
                    imagePath = payload.TryGetProperty("imagePath", out var imagePathElement) ? imagePathElement.GetString() : null,
                    initialize = payload.TryGetProperty("initialize", out var initializeElement) && initializeElement.GetBoolean(),
                    boxedField = payload.TryGetProperty("boxedField", out var boxedFieldElement) && boxedFieldElement.GetBoolean(),
                    detectionSideLength = payload.TryGetProperty("detectionSideLength", out var sideLengthElement) && sideLengthElement.ValueKind == JsonValueKind.Number
                        ? sideLengthElement.GetInt32()
                        : (int?)null,
                    region = payload.TryGetProperty("region", out var regionElement) && regionElement.ValueKind == JsonValueKind.Object
                        ? JsonSerializer.Deserialize<OcrBox>(regionElement.GetRawText(), _json)
                        : null,
                    scale = payload.TryGetProperty("scale", out var scaleElement) && scaleElement.ValueKind == JsonValueKind.Number
                        ? scaleElement.GetInt32()
                        : (int?)null,
                    medianKernel = payload.TryGetProperty("medianKernel", out var kernelElement) && kernelElement.ValueKind == JsonValueKind.Number
                        ? kernelElement.GetInt32()
                        : (int?)null,
                    timeoutSeconds = payload.TryGetProperty("timeoutSeconds", out var timeoutElement) && timeoutElement.ValueKind == JsonValueKind.Number
                        ? timeoutElement.GetInt32()
                        : (int?)null,
                    // The focused passes name the variants the worker reads the region in.
                    variants = payload.TryGetProperty("variants", out var variantsElement) ? variantsElement : (JsonElement?)null
                },
                _json);
            // Linking the caller's token, the lane's lifetime token and the timeout means any of
            // the three ends both the write and the read loop.
            using var operationCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetimeCancellation.Token);
            operationCancellation.CancelAfter(timeout);
            try
            {
                await process.StandardInput.WriteLineAsync(request.AsMemory(), operationCancellation.Token);
                await process.StandardInput.FlushAsync(operationCancellation.Token);
                string line;
                // Output lines without Prefix are skipped, so other text the child prints on
                // standard output does not break the exchange.
                do
                {
                    // The read races the process exit, so a child that dies without writing a line
                    // fails at once instead of running out the deadline.
                    var readTask = process.StandardOutput.ReadLineAsync(operationCancellation.Token).AsTask();
                    var exitTask = process.WaitForExitAsync(operationCancellation.Token);
                    if (await Task.WhenAny(readTask, exitTask) == exitTask)
                    {
                        // Awaiting the exit task rethrows its cancellation if a token fired, which
                        // sends that case to the timeout mapping below rather than the
                        // end-of-stream error.
                        await exitTask;
                        throw new EndOfStreamException($"The local OCR worker exited with code {process.ExitCode} before returning a result.");
                    }
                    // A null line means standard output closed.
                    line = await readTask ?? throw new EndOfStreamException("The local OCR worker stopped before returning a result.");
                }
                while (!line.StartsWith(Prefix, StringComparison.Ordinal));

                // The prefix is cut off before parsing, so only the JSON body is deserialized.
                var response = JsonSerializer.Deserialize<WorkerResponse<T>>(line[Prefix.Length..], _json)
                    ?? throw new InvalidDataException("PP-OCRv6 returned an empty response.");
                // A reply with another id is treated as bad data rather than waited past.
                if (!response.Id.Equals(id, StringComparison.Ordinal))
                {
                    throw new InvalidDataException($"PP-OCRv6 returned response id {response.Id} while waiting for {id}.");
                }
                // Any reply, failures included, may report the lane size. Volatile.Write publishes
                // it so readers on other threads see the latest value.
                if (response.LaneMiB is { } laneMiB)
                {
                    Volatile.Write(ref _reportedSizeMiB, laneMiB);
                }
                // Only for the enhanced command, an error message that
                // EnhancedOcrUnavailability.Classify recognises becomes
                // EnhancedOcrUnavailableException. This check runs before the generic failure
                // branch, so it takes precedence.
                if (!response.Ok
                    && payload.GetProperty("command").GetString() == "ocr-enhanced"
                    && EnhancedOcrUnavailability.Classify(response.Error?.Message) is { } unavailability)
                {
                    throw new EnhancedOcrUnavailableException(unavailability, response.Error?.Message);
                }
                if (!response.Ok)
                {
                    var message = response.Error?.Message ?? "PP-OCRv6 processing failed.";
                    // An input-refused code gets a distinct exception; CompactAsync relies
                    // on it to leave an answering child running.
                    if (string.Equals(response.Error?.Code, InputRefusedCode, StringComparison.Ordinal))
                    {
                        throw new OcrWorkerRefusalException(message);
                    }
                    throw new InvalidOperationException(message);
                }
                // A reply marked Ok but carrying no result still counts as a failure.
                if (response.Result is null)
                {
                    throw new InvalidOperationException("PP-OCRv6 processing failed.");
                }
                return response.Result;
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested && !_lifetimeCancellation.IsCancellationRequested)
            {
                // The filter maps cancellation to a timeout only when neither the caller's token
                // nor the lifetime token fired, which leaves the linked deadline as the cause.
                // Caller and shutdown cancellations propagate unchanged.
                throw new TimeoutException($"The local OCR worker exceeded its {timeout.TotalSeconds:0}-second processing deadline.");
            }
            finally
            {
                // Cancelling on every exit path ends a read that is still pending, for example
                // after the exit branch won the race or an exception left the loop.
                operationCancellation.Cancel();
            }
        }

        /// <summary>Asks a running child to hand back its card memory; a child that is already down needs nothing.</summary>
        internal async Task<LaneCompaction?> CompactAsync(CancellationToken cancellationToken)
        {
            // When ChildIsGone reports true, the child is not contacted and there is nothing to
            // report.
            if (ChildIsGone)
            {
                return null;
            }
            try
            {
                // On success the worker's compaction result is returned to the caller.
                return await ExchangeAsync<LaneCompaction>(
                    new { command = "compact" }, CompactTimeout, cancellationToken);
            }
            catch (OcrWorkerRefusalException)
            {
                // A refusal is still an answer, so the child is left running and null is returned.
                return null;
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                // A child that does not answer in bounded time is stopped,
                // and starts again on its next page.
                if (!StopProcess())
                {
                    // When the stop cannot be confirmed, StopProcess has already set the
                    // quarantine flag. The handoff exception keeps the original failure as its
                    // inner exception.
                    throw ResourceHandoffFailure(
                        "An OCR lane asked to compact its card memory could not be confirmed stopped.",
                        exception);
                }
                // A stop caused by the caller's own cancellation is not logged; the child is
                // stopped either way.
                if (!cancellationToken.IsCancellationRequested)
                {
                    EngineLog.Write($"OCR lane did not answer a compaction request ({EngineLogTerm.Kind(exception)}); its child was stopped and starts again on its next page.");
                }
                return null;
            }
        }

        /// <summary>
        /// Returns null when a live child is reused or when no graphics admission lease was taken;
        /// otherwise it returns the lease, which the caller then owns and must dispose. The order
        /// matters: quarantine checks, then reuse or reaping of the existing child, then building
        /// the start info, then starting and tracking the child. Any exception after the lease is
        /// taken disposes it.
        /// </summary>
        private IDisposable? EnsureStarted()
        {
            var cardReadFlag = false;
            // Every start attempt clears the resting mark that Rest sets, even one that goes on to
            // throw.
            _resting = false;
            // Two states block a start: a previous child whose stop was never confirmed, and a
            // child the tracker rejected.
            if (_shutdownUnconfirmed)
            {
                throw ResourceHandoffFailure("This OCR lane is quarantined because its previous child process is not confirmed stopped.");
            }
            if (_trackingRejected)
            {
                // Rethrows the stored tracking failure with its original stack, so every later
                // call reports the same failure; a new exception is built only when none was
                // stored.
                ExceptionDispatchInfo.Capture(_childTrackingFailure ?? new OcrChildTrackingException(
                    "This OCR lane is quarantined because its child could not be assigned to the engine process-lifetime job.",
                    ProcessId,
                    null)).Throw();
            }
            var existing = _process;
            if (existing is not null)
            {
                // A live child is reused, and no lease is needed for it.
                if (!HasExited(existing))
                {
                    return null;
                }
                // An exited child must be reaped before a replacement starts; if that cannot be
                // confirmed, the lane refuses to start another.
                if (!TryCompleteConfirmedExit(existing))
                {
                    throw ResourceHandoffFailure("An exited OCR child could not complete its confirmed process-handle handoff.");
                }
            }

            // UTF-8 without a byte-order mark keeps the first request line free of a leading BOM.
            var encoding = new UTF8Encoding(false);
            // Quoting the worker path keeps a path with spaces as one argument. The working
            // directory is the script's folder.
            var startInfo = new ProcessStartInfo(_pythonPath, "\"" + _workerPath + "\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardInputEncoding = encoding,
                StandardOutputEncoding = encoding,
                WorkingDirectory = Path.GetDirectoryName(_workerPath)
            };
            // These Python variables turn off the user site-packages and bytecode writing;
            // removing PYTHONPATH and PYTHONHOME keeps inherited settings from redirecting the
            // interpreter.
            startInfo.Environment["PYTHONNOUSERSITE"] = "1";
            startInfo.Environment["PYTHONDONTWRITEBYTECODE"] = "1";
            startInfo.Environment.Remove("PYTHONPATH");
            startInfo.Environment.Remove("PYTHONHOME");

            IDisposable? gpuLaneLease = null;
            var graphicsStartRefused = false;
            // The "directml" provider gets no card; any other provider uses the lane's own card
            // or, failing that, the pinned reader card.
            var card = _requestedProvider.Equals("directml", StringComparison.OrdinalIgnoreCase)
                ? null
                : _card ?? GraphicsPlacement.PinnedReaderCard();
            // Admission is tried only when the plan uses the GPU and the lane is not forced, not
            // isolated, and not requesting "cpu" or "cuda"; a "cuda" request skips admission here.
            if (_budget.PlanOcrLanes().UsesGpu
                && !_forceProcessor
                && IsolatedCpuThreads is null
                && !_requestedProvider.Equals("cpu", StringComparison.OrdinalIgnoreCase)
                && !_requestedProvider.Equals("cuda", StringComparison.OrdinalIgnoreCase))
            {
                // A null lease means admission was refused, and freeMiB reports the free memory
                // that was measured.
                gpuLaneLease = ResourceBudget.TryAdmitGpuLaneStart(card, out var freeMiB);
                if (gpuLaneLease is null)
                {
                    graphicsStartRefused = true;
                    // Schedules a card retest at the current clock unless one is already owed.
                    if (!OwedCardRetest)
                    {
                        OweCardRetest(RetestClock(), null);
                    }
                    FallbackRegister.Take("ocr-busy-card", "ocr-worker", "busy-card");
                    EngineLog.Write($"OCR lane restart refused a graphics start: {freeMiB} MiB free cannot hold a {ResourceBudget.LaneMegabytes} MiB lane and keep {1280} MiB; this child reads on the processor.");
                }
            }

            _childProvedDevice = null;
            // True when forced onto the processor. For any provider other than "cuda" it is also
            // true on a refused start, with isolated threads, with a non-GPU plan, or with "cpu"
            // requested. For example, "cuda" with a CPU-only plan and no forcing gives false.
            _childPinnedToProcessor = _forceProcessor
                || (!_requestedProvider.Equals("cuda", StringComparison.OrdinalIgnoreCase)
                    && (graphicsStartRefused
                        || IsolatedCpuThreads is not null
                        || !_budget.PlanOcrLanes().UsesGpu
                        || _requestedProvider.Equals("cpu", StringComparison.OrdinalIgnoreCase)));
            try
            {
                // The processor flag passed on is set when the lane is forced or the graphics
                // start was refused.
                _budget.ApplyTo(startInfo, _forceProcessor | graphicsStartRefused);
                // Isolated threads force the "cpu" provider and write the same count to all four
                // thread variables; 4 threads sets each one to "4".
                if (IsolatedCpuThreads is { } threads)
                {
                    startInfo.Environment["ZALDAREN_OCR_PROVIDER"] = "cpu";
                    foreach (var name in new[] { "ZALDAREN_CPU_THREADS", "OMP_NUM_THREADS", "MKL_NUM_THREADS", "OPENBLAS_NUM_THREADS" })
                    {
                        startInfo.Environment[name] = threads.ToString(CultureInfo.InvariantCulture);
                    }
                }
                // This is written after the isolated-thread block, so it replaces "cpu" when both
                // apply.
                if (_requestedProvider.Equals("cuda", StringComparison.OrdinalIgnoreCase) && !_forceProcessor)
                {
                    startInfo.Environment["ZALDAREN_OCR_PROVIDER"] = "cuda";
                }
                if (_processorPinnedAfterCudaAdmissionFailure)
                {
                    startInfo.Environment["ZALDAREN_OCR_ADMISSION_FALLBACK"] = "cpu";
                }

                // A "cuda" request counts as a graphics start even when the plan does not use the
                // GPU, unless something forces the processor.
                var onGraphics = !_forceProcessor
                    && !graphicsStartRefused
                    && IsolatedCpuThreads is null
                    && (_budget.PlanOcrLanes().UsesGpu || _requestedProvider.Equals("cuda", StringComparison.OrdinalIgnoreCase))
                    && !_requestedProvider.Equals("cpu", StringComparison.OrdinalIgnoreCase);
                if (onGraphics)
                {
                    // A graphics start clears any pending retest. It records the time the lane
                    // went onto the card only the first time, keeping an earlier start time.
                    Volatile.Write(ref _cardRetestDueTicks, 0L);
                    if (_onCardSinceTicks == 0L)
                    {
                        _onCardSinceTicks = RetestClock();
                    }
                }
                var pinnedCard = onGraphics ? card : null;
                // The default device list from NoneAllowedVisibleDevices applies first, and a
                // pinned card overrides it. Removing ZALDAREN_OCR_CUDA_DEVICE leaves the pin as
                // the only device selection.
                if (GraphicsPlacement.NoneAllowedVisibleDevices() is { } noneAllowed)
                {
                    startInfo.Environment["CUDA_VISIBLE_DEVICES"] = noneAllowed;
                }
                if (pinnedCard is not null)
                {
                    startInfo.Environment["CUDA_VISIBLE_DEVICES"] = pinnedCard;
                    startInfo.Environment.Remove("ZALDAREN_OCR_CUDA_DEVICE");
                }
                if (onGraphics && !_requestedProvider.Equals("directml", StringComparison.OrdinalIgnoreCase))
                {
                    // The compaction card comes from the pinned placement, or from the card
                    // listing filtered by this engine process's own CUDA variables rather than the
                    // child's.
                    var compactionCard = pinnedCard is not null
                        ? GraphicsPlacement.PinnedPlacement?.On(pinnedCard)?.Card
                        : ResourceBudget.UnpinnedOcrCard(
                            GraphicsCards.Read(false, out cardReadFlag),
                            Environment.GetEnvironmentVariable("CUDA_VISIBLE_DEVICES"),
                            Environment.GetEnvironmentVariable("CUDA_DEVICE_ORDER"));
                    // These options are added only for graphics children whose provider is not
                    // "directml"; the last argument marks the "enhanced" reader profile.
                    foreach (var (name, value) in ResourceBudget.OcrLaneCompactionOptions(compactionCard, _readerProfile == "enhanced"))
                    {
                        startInfo.Environment[name] = value;
                    }
                }

                // _process is set straight after the start so StopProcess can reach the child if
                // tracking fails.
                var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Could not start a PP-OCRv6 worker.");
                _process = process;
                GraphicsPlacement.NoteTenant(process, pinnedCard, "ocr");
                Exception? trackingError = null;
                var tracked = false;
                try
                {
                    // When the test hook returns true, tracking is treated as failed and TryTrack
                    // is never called.
                    tracked = _refuseChildTrackingForTesting?.Invoke(process) != true && _processLifetime.TryTrack(process);
                }
                catch (Exception exception)
                {
                    trackingError = exception;
                }
                // A child that has already exited counts as tracked, since nothing is left
                // running. The next EnsureStarted reaps it through the exited-child path.
                if (!tracked && HasExited(process))
                {
                    tracked = true;
                    EngineLog.Write($"An OCR child had already exited when it was assigned to the engine lifetime job; the lane restarts it as a dead child and is not quarantined.");
                }
                // An untracked live child quarantines the lane: the failure is stored for later
                // calls and the child is stopped. If that stop is unconfirmed, the handoff
                // exception wraps the tracking failure.
                if (!tracked)
                {
                    _trackingRejected = true;
                    var trackingFailure = new OcrChildTrackingException(
                        "The local OCR child could not be assigned to the engine process-lifetime job, so no request was sent to it.",
                        ProcessId,
                        trackingError);
                    _childTrackingFailure = trackingFailure;
                    if (!StopProcess())
                    {
                        throw ResourceHandoffFailure(
                            "An untracked OCR child could not be confirmed stopped after process-job assignment failed.",
                            trackingFailure);
                    }
                    throw trackingFailure;
                }
                try
                {
                    // Lowering the priority to BelowNormal is attempted but may fail.
                    process.PriorityClass = ProcessPriorityClass.BelowNormal;
                }
                catch
                {
                    // The priority is best-effort.
                }
                // Processor children opt out of power throttling. This mirrors the non-graphics
                // case, except that a "cuda" request with a CPU-only plan still opts out here.
                if ((!_budget.PlanOcrLanes().UsesGpu || _forceProcessor)
                    || graphicsStartRefused
                    || IsolatedCpuThreads is not null
                    || _requestedProvider.Equals("cpu", StringComparison.OrdinalIgnoreCase))
                {
                    ProcessPowerThrottling.OptOut(process, "ocr");
                }
                // The standard-error pump runs unawaited for the child's lifetime. Lines that
                // LogLaneCompaction handles are consumed, and the rest go into a tail trimmed to
                // the last 40 lines. Cancellation or disposal during shutdown ends it quietly.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await WorkerDiagnostics.PumpAsync(
                            process.StandardError.BaseStream,
                            line =>
                            {
                                if (LogLaneCompaction(line))
                                {
                                    return;
                                }
                                _standardErrorTail.Enqueue(line);
                                while (_standardErrorTail.Count > 40)
                                {
                                    _standardErrorTail.TryDequeue(out _);
                                }
                            },
                            _lifetimeCancellation.Token);
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                });
                return gpuLaneLease;
            }
            catch
            {
                // The lease is released only on failure; on success it passes to the caller.
                gpuLaneLease?.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Returns false when there is no child or its stop was not confirmed; only a confirmed
        /// stop marks the lane as resting.
        /// </summary>
        internal bool Rest()
        {
            if (_process is null)
            {
                return false;
            }
            if (!StopProcess())
            {
                return false;
            }
            _resting = true;
            return true;
        }

        /// <summary>
        /// Reports true with childWasRunning false when there was no child. Unlike Rest, it leaves
        /// the resting mark untouched.
        /// </summary>
        internal bool RetireAfterFocusedUse(out bool childWasRunning)
        {
            childWasRunning = _process is not null;
            if (!childWasRunning)
            {
                return true;
            }
            return StopProcess();
        }

        /// <summary>
        /// Like RetireAfterFocusedUse, but a successful retirement also clears the resting mark.
        /// </summary>
        internal bool RetireForSemanticHandoff(out bool childWasRunning)
        {
            childWasRunning = _process is not null;
            if (childWasRunning && !StopProcess())
            {
                return false;
            }
            _resting = false;
            return true;
        }

        /// <summary>
        /// Tags the failure with the current ProcessId so the child involved can be identified.
        /// </summary>
        private FocusedOcrResourceHandoffException ResourceHandoffFailure(string message, Exception? innerException = null) =>
            new(message, ProcessId, innerException);

        /// <summary>
        /// Escalates step by step: reap a child that has already exited, close its input and wait,
        /// consult the test hook, kill the process tree, then wait again. Returns true only once
        /// the exit is confirmed and the handle released. A false return leaves _process set and
        /// _shutdownUnconfirmed true. EnhancedReaderReady is cleared whatever the outcome.
        /// </summary>
        private bool StopProcess(bool ignoreTestRefusal = false)
        {
            EnhancedReaderReady = false;
            var process = _process;
            if (process is null)
            {
                return true;
            }
            if (HasExited(process) && TryCompleteConfirmedExit(process))
            {
                return true;
            }
            try
            {
                // Closing input gives the child end-of-input as a chance to exit on its own before
                // it is killed.
                process.StandardInput.Close();
            }
            catch
            {
            }
            if (WaitForConfirmedExit(process, CooperativeStopConfirmationMilliseconds))
            {
                return TryCompleteConfirmedExit(process);
            }
            // The test hook stands for a kill that cannot be confirmed; Dispose bypasses it.
            if (!ignoreTestRefusal && _refuseForcedProcessStopForTesting?.Invoke(process) == true)
            {
                _shutdownUnconfirmed = true;
                return false;
            }
            try
            {
                // Kill(true) targets the whole process tree. Errors are ignored because the wait
                // that follows decides the result.
                process.Kill(true);
            }
            catch
            {
            }
            if (!WaitForConfirmedExit(process, ForcedStopConfirmationMilliseconds))
            {
                _shutdownUnconfirmed = true;
                return false;
            }
            return TryCompleteConfirmedExit(process);
        }

        /// <summary>
        /// A failed query counts as still running, so no caller reaps a child whose exit was never
        /// observed.
        /// </summary>
        private static bool HasExited(Process process)
        {
            try
            {
                return process.HasExited;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// If the wait itself throws, the current exit state decides the result.
        /// </summary>
        private static bool TryWaitForExit(Process process, int milliseconds)
        {
            try
            {
                return process.WaitForExit(milliseconds);
            }
            catch
            {
                return HasExited(process);
            }
        }

        /// <summary>
        /// Hands ObserveProcessExitWithin a per-slice wait, an exit check, the total budget and the
        /// slice length.
        /// </summary>
        private static bool WaitForConfirmedExit(Process process, int milliseconds) =>
            ObserveProcessExitWithin(
                slice => TryWaitForExit(process, slice),
                () => HasExited(process),
                milliseconds,
                ProcessExitObservationSliceMilliseconds);

        /// <summary>
        /// The only path that clears _process and the quarantine flag. The exit code is read before
        /// Dispose, since the handle is released afterwards. _process is cleared only when it still
        /// refers to this child, so a newer child is never dropped.
        /// </summary>
        private bool TryCompleteConfirmedExit(Process process)
        {
            if (!HasExited(process))
            {
                _shutdownUnconfirmed = true;
                return false;
            }
            try
            {
                _lastExitCode = process.ExitCode;
            }
            catch
            {
            }
            if (ReferenceEquals(_process, process))
            {
                _process = null;
            }
            _shutdownUnconfirmed = false;
            try
            {
                process.Dispose();
            }
            catch
            {
            }
            return true;
        }

        /// <summary>
        /// Cancels the lifetime token first so pending exchanges and the error pump stop. It then
        /// stops the child ignoring the test hook, disposes the lifetime tracker, stops once more
        /// and disposes the token source. The stop results are not checked.
        /// </summary>
        public void Dispose()
        {
            _lifetimeCancellation.Cancel();
            StopProcess(ignoreTestRefusal: true);
            _processLifetime.Dispose();
            StopProcess(ignoreTestRefusal: true);
            _lifetimeCancellation.Dispose();
        }
    }
}
