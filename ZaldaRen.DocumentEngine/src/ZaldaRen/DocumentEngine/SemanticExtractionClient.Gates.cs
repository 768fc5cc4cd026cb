using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

// The local runtime's gates: gated asks hold one inference lane of the generation they were
// taken under, ungated uses (token counts, fingerprints) only count themselves, and finite OCR
// or idle maintenance reserve every lane. Answers are published only through the generation
// they were asked of.
internal sealed partial class SemanticExtractionClient : IDisposable
{
    /// <summary>The ready generation, when <paramref name="gate"/> is still the runtime's inference gate.</summary>
    private bool TryCaptureRuntimeGeneration(SemaphoreSlim gate, out RuntimeGeneration generation)
    {
        lock (_runtimeSync)
        {
            generation = _runtimeGeneration!;
            return _runtimeReady && generation is not null && ReferenceEquals(gate, _inferenceGate);
        }
    }

    /// <summary>Starts the runtime when it is not running and takes one lane of its current generation.</summary>
    private async Task<GatedRuntimeUse> BeginGatedRuntimeUseAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            await StartUnderGateAsync(cancellationToken);
            var gate = _inferenceGate;
            await gate.WaitAsync(cancellationToken);
            if (Volatile.Read(ref _idleMaintenanceOwnsRuntime) == 0 && TryCaptureRuntimeGeneration(gate, out var generation))
                return new GatedRuntimeUse(gate, generation);
            // The runtime was replaced or stopped while this ask waited: its lane is given back
            // and the ask starts over on what runs now.
            gate.Release();
            if (FiniteOcrExclusive) throw new FiniteOcrBusyException();
        }
    }

    /// <summary>Counts an ungated use unless finite OCR or idle maintenance owns the runtime.</summary>
    private bool TryBeginUngatedRuntimeUse()
    {
        Interlocked.Increment(ref _ungatedRuntimeUses);
        if (!FiniteOcrExclusive && Volatile.Read(ref _idleMaintenanceOwnsRuntime) == 0) return true;
        Interlocked.Decrement(ref _ungatedRuntimeUses);
        return false;
    }

    private async Task BeginUngatedRuntimeUseAsync(CancellationToken cancellationToken)
    {
        await StartUnderGateAsync(cancellationToken);
        if (!TryBeginUngatedRuntimeUse()) throw new FiniteOcrBusyException();
    }

    private void EndUngatedRuntimeUse() => Interlocked.Decrement(ref _ungatedRuntimeUses);

    /// <summary>Takes every lane at once or none; <paramref name="reserved"/> is what is held.</summary>
    private static bool TryReserveAllLanes(SemaphoreSlim gate, int lanes, out int reserved)
    {
        reserved = 0;
        while (reserved < lanes && gate.Wait(0)) reserved++;
        if (reserved == lanes) return true;
        for (; reserved > 0; reserved--) gate.Release();
        return false;
    }

    /// <summary>Takes lanes as their asks finish, until all are held or the limit passes; returns how many are held.</summary>
    private static async Task<int> ReserveLanesAsTheyFreeAsync(
        SemaphoreSlim gate, int lanes, TimeSpan limit, CancellationToken cancellationToken)
    {
        var clock = Stopwatch.StartNew();
        var reserved = 0;
        try
        {
            while (reserved < lanes)
            {
                var left = limit - clock.Elapsed;
                if (left <= TimeSpan.Zero || !await gate.WaitAsync(left, cancellationToken)) break;
                reserved++;
            }
            return reserved;
        }
        catch
        {
            for (; reserved > 0; reserved--) gate.Release();
            throw;
        }
    }

    /// <summary>
    /// A child that finite OCR stopped but whose exit was never confirmed may still hold the
    /// device; no start and no exclusive hold is admitted until it has exited.
    /// </summary>
    private void ThrowIfDeviceOwnershipUnproved()
    {
        if (_finiteOcrOwnershipFailure is not { } failure) return;
        var child = _finiteOcrUnconfirmedChild;
        bool exited;
        // A borrower's failure names no child of this reader: nothing proves its device free again.
        try { exited = child is not null && child.HasExited; } catch { exited = false; }
        if (exited)
        {
            _finiteOcrUnconfirmedChild = null;
            _finiteOcrUnconfirmedChildId = 0;
            _finiteOcrUnconfirmedChildStarted = null;
            _finiteOcrOwnershipFailure = null;
            return;
        }
        throw new InvalidOperationException(
            $"The semantic reader's stopped runtime (pid {_finiteOcrUnconfirmedChildId}) has not exited; the device is not handed on until it does.", failure);
    }

    private void RefuseUntilChildExits(Process child, Exception error)
    {
        lock (_finiteOcrOwnershipSync)
        {
            _finiteOcrUnconfirmedChild = child;
            try
            {
                _finiteOcrUnconfirmedChildId = child.Id;
                _finiteOcrUnconfirmedChildStarted = child.StartTime;
            }
            catch (InvalidOperationException)
            {
                // The process object no longer answers for its id or start; the fence still holds.
                _finiteOcrUnconfirmedChildStarted = null;
            }
            _finiteOcrOwnershipFailure = error;
        }
    }

    /// <summary>
    /// A process that borrowed the reader's device (the reasoner) did not confirm it let go: the
    /// device stays fenced, as after a stopped child whose exit was never seen.
    /// </summary>
    internal void RecordDeviceBorrowerFailure(Exception failure)
    {
        EngineLog.Write($"A process that borrowed the document reader's device did not confirm its release ({EngineLogTerm.Kind(failure)}); the reader does not start on that device again in this run.");
        lock (_finiteOcrOwnershipSync)
        {
            _finiteOcrUnconfirmedChild = null;
            _finiteOcrOwnershipFailure = failure;
        }
    }

    /// <summary>An answer is used only while the generation it was asked of is still the runtime's.</summary>
    private T PublishFromRuntimeGeneration<T>(RuntimeGeneration generation, Func<T> answer)
    {
        lock (_runtimeSync)
        {
            if (!ReferenceEquals(_runtimeGeneration, generation))
                throw new RuntimeGenerationInvalidatedException(generation.Number);
        }
        return answer();
    }

    /// <summary>
    /// Sends one request to the generation's runtime, once more when the transport itself fails
    /// while that generation is still current. With <paramref name="progress"/> the reply is read as
    /// it streams, under its token limits; without it, whole, under <paramref name="timeout"/>.
    /// </summary>
    private async Task<(HttpStatusCode Status, bool Success, string Body)> SendRuntimeGenerationRequestWithTransportRetryAsync(
        RuntimeGeneration generation,
        Func<HttpRequestMessage> request,
        TimeSpan timeout,
        string timeoutMessage,
        CancellationToken cancellationToken,
        ReaderReplyProgress? progress)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                using var message = request();
                if (progress is not null)
                    return await ReadStreamedCompletionAsync(generation.Transport, message, timeout, timeoutMessage, progress, cancellationToken);
                using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                limit.CancelAfter(timeout);
                using var response = await generation.Transport.SendAsync(message, limit.Token);
                return (response.StatusCode, response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync(limit.Token));
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                throw new TimeoutException(timeoutMessage);
            }
            catch (HttpRequestException) when (attempt == 1 && ReferenceEquals(Volatile.Read(ref _runtimeGeneration), generation))
            {
                // A dropped connection is asked again once on the same generation.
            }
        }
    }

    /// <summary>A streamed reply assembled into the completion envelope a whole reply would have been.</summary>
    private static string CompletionEnvelopeJson(string content, string? finishReason, string? timings)
    {
        using var timingsDocument = timings is null ? null : JsonDocument.Parse(timings);
        return JsonSerializer.Serialize(new
        {
            choices = new[] { new { message = new { content }, finish_reason = finishReason ?? "stop" } },
            timings = timingsDocument?.RootElement,
        });
    }

    /// <summary>One heavy ask answered by the local runtime, on one lane of its current generation.</summary>
    private async Task<HeavySemanticResponse> ExecuteLocalHeavySemanticHereAsync(
        HeavySemanticRequest request, CancellationToken cancellationToken)
    {
        request.Validate();
        await _warmupTask.Value.WaitAsync(cancellationToken);
        var use = await BeginGatedRuntimeUseAsync(cancellationToken);
        try
        {
            var started = Stopwatch.GetTimestamp();
            var content = new List<object> { new { type = "text", text = request.Prompt } };
            content.AddRange(request.Images.Select(image => (object)new
            {
                type = "image_url",
                image_url = new { url = $"data:{image.MediaType};base64,{image.Base64Data}" },
            }));
            var body = JsonSerializer.Serialize(new
            {
                model = "zaldaren-local",
                messages = new[] { new { role = "user", content } },
                temperature = request.Temperature,
                seed = request.Seed,
                max_tokens = request.MaxOutputTokens,
                response_format = request.ResponseFormat,
                chat_template_kwargs = new { enable_thinking = false },
                cache_prompt = request.CachePrompt,
            }, _json);
            var (status, success, reply) = await SendRuntimeGenerationRequestWithTransportRetryAsync(use.Generation,
                () => new HttpRequestMessage(HttpMethod.Post, "v1/chat/completions") { Content = new StringContent(body, Encoding.UTF8, "application/json") },
                TimeSpan.FromMinutes(5) * (request.Context?.DeadlineScale ?? 1.0),
                "Local document understanding exceeded its bounded analysis time.", cancellationToken, null);
            if (!success)
                throw new InvalidOperationException($"Local semantic runtime returned {RuntimeFailure.Describe((int)status, reply)}.");
            var envelope = JsonSerializer.Deserialize<CompletionEnvelope>(reply, _json)
                ?? throw new InvalidDataException("The local semantic runtime returned an empty response.");
            var choice = envelope.Choices.FirstOrDefault()
                ?? throw new InvalidDataException("The local semantic runtime returned no answer.");
            var finish = choice.FinishReason switch
            {
                "stop" => HeavySemanticFinishReason.Completed,
                "length" => HeavySemanticFinishReason.Length,
                _ => HeavySemanticFinishReason.Other,
            };
            NoteAskAnswered();
            ObserveServiceSeconds(Stopwatch.GetElapsedTime(started).TotalSeconds);
            return PublishFromRuntimeGeneration(use.Generation, () => new HeavySemanticResponse(
                choice.Message.Content ?? string.Empty, finish, choice.FinishReason ?? string.Empty, LocalEngineInfo,
                Stopwatch.GetElapsedTime(started).TotalMilliseconds, reply.Length) { ReaderIdentity = ReaderIdentity });
        }
        finally
        {
            use.Gate.Release();
        }
    }
}
