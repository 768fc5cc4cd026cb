/*
 * Holds three background tasks of the replica reader. The first is an advisory review that may
 * widen the reader's slot count. The second reads a completion reply, which may be streamed, under
 * three layered deadlines. The third stops the reader after it has been given back to the room.
 * The widening and stopping paths share _asksInFlight and wait for it to reach zero before they
 * act. _widening marks a widening in progress, and _roomStopping lets only one stop loop run at a
 * time. The stop loop keeps its exclusive hold in _roomStop, guarded by _roomStopSync.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using ZaldaRen.SemanticReader;

namespace ZaldaRen.DocumentEngine
{
    internal sealed partial class SemanticExtractionClient : IDisposable
    {
        /// <summary>
        /// The gentle, advisory re-opportunity to move a resident replica reader's width.
        /// It probes only when the review allows it and the reader is ready, observes the
        /// probe, and widens only when <see cref="ReaderWidthReview.Decide"/> says so, after
        /// the asks in flight have drained or the drain limit has passed.
        /// </summary>
        private async Task MaintainReaderWidthGentlyAsync()
        {
            var cancellation = _lifetimeCancellation.Token;
            try
            {
                // Any of these holds counts as idle-held, and MayProbe weighs it together with
                // readiness and the probe schedule in _widthReview.
                var heldIdle = FiniteOcrExclusive || LentToReasoner || HeldForRoom
                    || Volatile.Read(ref _idleMaintenanceOwnsRuntime) != 0;
                var nowTicks = DateTime.UtcNow.Ticks;
                if (!ReaderWidthReview.MayProbe(_widthReview, nowTicks, GpuReaderIsReady(), heldIdle))
                {
                    return;
                }

                // Snapshot of the runtime generation, compared by reference after the probe to
                // detect a runtime replaced meanwhile.
                var generation = _runtimeGeneration;
                if (generation is null || _replicaCard is not { } card)
                {
                    return;
                }

                // A planned concurrency of zero or less is treated as one slot.
                var plannedSlots = Math.Max(1, _plannedInferenceConcurrency);
                var slots = generation.Slots;
                if (slots >= plannedSlots)
                {
                    // The reader is already at or above plan, so no observation is recorded and
                    // the next probe moves out by WidestProbeInterval. For example, 4 slots
                    // against 4 planned only reschedules the probe.
                    _widthReview = _widthReview with { NextProbeTicks = nowTicks + ReaderWidthReview.WidestProbeInterval.Ticks };
                    return;
                }

                // The card probe can take time, so generation and readiness are checked again
                // before its numbers are used.
                var (freeMegabytes, keptParallelism) = ResourceBudget.CardLaneProbe(card);
                if (!ReferenceEquals(generation, _runtimeGeneration) || !GpuReaderIsReady())
                {
                    return;
                }

                var ocrPlan = ResourceBudget.CurrentShare?.OcrPlan;
                // Memory held back for GPU OCR lanes on this card is ocrLanes times LaneMegabytes
                // plus 256. With two lanes that is twice LaneMegabytes plus 256; with no GPU OCR
                // plan it is just 256.
                var ocrLanes = ocrPlan is not null && ocrPlan.UsesGpu ? ocrPlan.LanesOn(card) : 0;
                var supportedSlots = ReplicaWidthSupported(
                    keptParallelism,
                    slots,
                    plannedSlots,
                    ReplicaSlotsSupportedBy(freeMegabytes, slots, ocrLanes * ResourceBudget.LaneMegabytes + 256));
                // Observe must run before Decide, because Decide reads the review state that this
                // observation just updated.
                _widthReview = ReaderWidthReview.Observe(
                    _widthReview, nowTicks, slots, supportedSlots, plannedSlots, freeMegabytes, keptParallelism);
                var decision = ReaderWidthReview.Decide(_widthReview, nowTicks, slots,
                    _stallDetector.StalledGenerations > 0);
                if (decision.Move != ReaderWidthReview.Move.Up)
                {
                    return;
                }

                // _widening stays set through the drain and the width change, and the finally
                // block clears it even on cancellation or failure.
                Volatile.Write(ref _widening, 1);
                try
                {
                    var drain = Stopwatch.StartNew();
                    // The drain stops when no ask is in flight or ReaderWidthDrainLimit has
                    // elapsed, and widening proceeds in either case.
                    while (Volatile.Read(ref _asksInFlight) > 0 && drain.Elapsed < ReaderWidthDrainLimit)
                        await Task.Delay(StartupLogTailCap, cancellation);
                    // The generation snapshot is passed on, not the current field.
                    await ChangeReaderWidthAsync(generation, decision, freeMegabytes, cancellation, null);
                }
                finally
                {
                    Volatile.Write(ref _widening, 0);
                }
            }
            catch (OperationCanceledException) when (_lifetimeCancellation.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                // Cancellation that does not come from the lifetime token lands here and is logged
                // as a failure.
                var line = new EngineLogLine(60, 2);
                line.AppendLiteral("Reader width review of the replica on ");
                line.AppendFormatted(EngineLogTerm.Word(_replicaCard));
                line.AppendLiteral(" could not complete: ");
                line.AppendFormatted(EngineLogTerm.Kind(ex));
                line.AppendLiteral(".");
                EngineLog.Write(line);
            }
        }

        /// <summary>
        /// Sends a completion request and reads its reply. A streamed reply is assembled from
        /// its server-sent events into one completion envelope; any other reply is returned as
        /// its body. The first token, each further token and the whole reply have their own limits.
        /// </summary>
        private static async Task<(HttpStatusCode Status, bool Success, string Body)> ReadStreamedCompletionAsync(
            HttpClient http,
            HttpRequestMessage request,
            TimeSpan timeout,
            string timeoutMessage,
            ReaderReplyProgress progress,
            CancellationToken cancellationToken)
        {
            // overall bounds the whole reply and also follows the caller's token.
            using var overall = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            overall.CancelAfter(timeout);
            // quiet is linked to overall, so it fires at whichever comes first: its own deadline
            // or the overall deadline. It starts at the smaller of FirstTokenLimit and timeout.
            using var quiet = CancellationTokenSource.CreateLinkedTokenSource(overall.Token);
            quiet.CancelAfter(progress.FirstTokenLimit < timeout ? progress.FirstTokenLimit : timeout);
            try
            {
                // Only the headers are awaited here, so events can be read as they arrive, each
                // read under the quiet deadline.
                using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, quiet.Token);
                // A failed status or any media type other than text/event-stream is returned as
                // its raw body, success flag included.
                if (!response.IsSuccessStatusCode
                    || response.Content.Headers.ContentType?.MediaType?.Equals("text/event-stream", StringComparison.OrdinalIgnoreCase) != true)
                {
                    var body = await response.Content.ReadAsStringAsync(quiet.Token);
                    return (response.StatusCode, response.IsSuccessStatusCode, body);
                }

                await using var stream = await response.Content.ReadAsStreamAsync(quiet.Token);
                using var reader = new StreamReader(stream, Encoding.UTF8);
                var content = new StringBuilder();
                string? finishReason = null;
                string? timings = null;
                // The runaway predicate runs on accumulated content at most once per 1500 further
                // characters. If content first reaches 1520, it is checked then and next at 3020
                // or more.
                var nextRunawayCheck = 1500;
                while (await reader.ReadLineAsync(quiet.Token) is { } line)
                {
                    // The check happens before the current line is parsed, so it sees only content
                    // from earlier events.
                    var runaway = progress.Runaway;
                    if (runaway is not null && content.Length >= nextRunawayCheck)
                    {
                        nextRunawayCheck = content.Length + 1500;
                        if (runaway(content.ToString()))
                        {
                            progress.StoppedRunaway = true;
                            // A runaway stop is reported as finish reason "length".
                            finishReason = "length";
                            break;
                        }
                    }

                    // Lines that are not data lines are skipped without calling Observe, so they
                    // do not extend the idle deadline.
                    if (!line.StartsWith("data:", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    var payload = line.AsSpan(5).Trim();
                    if (payload.SequenceEqual("[DONE]".AsSpan()))
                    {
                        break;
                    }

                    // A payload that is not valid JSON throws JsonException, which none of the
                    // catches below handle.
                    using var document = JsonDocument.Parse(payload.ToString());
                    var root = document.RootElement;
                    if (root.TryGetProperty("error", out var error))
                    {
                        // An error object in the stream is returned as a failed 500 result with
                        // the error wrapped in a new JSON object.
                        return (HttpStatusCode.InternalServerError, false, JsonSerializer.Serialize(new { error }));
                    }

                    if (root.TryGetProperty("timings", out var timingsElement)
                        && timingsElement.ValueKind == JsonValueKind.Object)
                    {
                        // The last timings object seen wins.
                        timings = timingsElement.GetRawText();
                    }

                    if (root.TryGetProperty("choices", out var choices) && choices.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var choice in choices.EnumerateArray())
                        {
                            if (choice.TryGetProperty("delta", out var delta)
                                && delta.ValueKind == JsonValueKind.Object
                                && delta.TryGetProperty("content", out var text)
                                && text.ValueKind == JsonValueKind.String)
                            {
                                // Delta text from every choice is appended in arrival order.
                                content.Append(text.GetString());
                            }

                            if (choice.TryGetProperty("finish_reason", out var reason)
                                && reason.ValueKind == JsonValueKind.String)
                            {
                                // The last finish_reason seen wins.
                                finishReason = reason.GetString();
                            }
                        }
                    }

                    progress.Observe();
                    // Each data event replaces the quiet timer with IdleLimit from now, though
                    // overall still caps the total.
                    quiet.CancelAfter(progress.IdleLimit);
                }

                return (response.StatusCode, true, CompletionEnvelopeJson(content.ToString(), finishReason, timings));
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // If overall has not fired, the quiet timer expired (first token or idle) and
                // WentQuiet is set. Cancellation by the caller skips this catch and propagates
                // unchanged.
                progress.WentQuiet = !overall.IsCancellationRequested;
                throw new TimeoutException(timeoutMessage);
            }
            catch (HttpRequestException ex)
            {
                throw new TransientHeavySemanticTransportException(ex);
            }
            catch (IOException ex) when (!cancellationToken.IsCancellationRequested)
            {
                // I/O failures mid-stream are wrapped as an HttpRequestException inside the
                // transient transport exception, unless the caller cancelled.
                throw new TransientHeavySemanticTransportException(new HttpRequestException(ex.Message, ex));
            }
        }

        /// <summary>
        /// Stops the document reader once it has been given back: waits while it is held for the
        /// room until no ask is in flight, then takes the exclusive hold and keeps it as the stop.
        /// </summary>
        private async Task StopReaderAfterGiveBackAsync()
        {
            // The exchange admits a single stop loop, and later give-backs can start again once
            // the finally block resets the flag.
            if (Interlocked.Exchange(ref _roomStopping, 1) != 0)
            {
                return;
            }

            try
            {
                // If the room hold ends before a stop is taken, the loop exits without stopping
                // anything.
                while (HeldForRoom && !_lifetimeCancellation.IsCancellationRequested)
                {
                    lock (_roomStopSync)
                    {
                        // A stop is already held, so there is nothing left to do.
                        if (_roomStop != null)
                        {
                            return;
                        }
                    }

                    IDisposable? exclusive = null;
                    // The exclusive hold is requested only when no ask is in flight. A null hold
                    // leaves stopped false and the loop retries after the delay.
                    var stopped = Volatile.Read(ref _asksInFlight) == 0;
                    if (stopped)
                    {
                        exclusive = await TryBeginFiniteOcrExclusiveAsync(_lifetimeCancellation.Token);
                        stopped = exclusive != null;
                    }

                    if (stopped)
                    {
                        lock (_roomStopSync)
                        {
                            // The room hold may have ended, or another stop may have been stored
                            // while the hold was awaited. In either case the new hold is not kept.
                            if (HeldForRoom && _roomStop == null)
                            {
                                _roomStop = exclusive;
                                exclusive = null;
                            }
                        }

                        // A hold that was not stored is released here.
                        exclusive?.Dispose();
                        var line = new EngineLogLine(64, 1);
                        line.AppendLiteral("The document reader on ");
                        line.AppendFormatted(EngineLogTerm.Word(_replicaCard));
                        line.AppendLiteral(" stopped after its asks in hand finished.");
                        EngineLog.Write(line);
                        return;
                    }

                    // Cancellation during this wait throws and is swallowed by the catch below.
                    await Task.Delay(StartupLogTailCap, _lifetimeCancellation.Token);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                var line = new EngineLogLine(89, 2);
                line.AppendLiteral("The document reader on ");
                line.AppendFormatted(EngineLogTerm.Word(_replicaCard));
                line.AppendLiteral(" could not be stopped after its give-back (");
                line.AppendFormatted(EngineLogTerm.Kind(ex));
                line.AppendLiteral("); it takes no new ask.");
                EngineLog.Write(line);
            }
            finally
            {
                // Cleared on every exit path, including the early returns inside the loop.
                Volatile.Write(ref _roomStopping, 0);
            }
        }
    }
}
