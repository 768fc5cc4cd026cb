using System.Runtime.CompilerServices;
using System.Text.Json;
using ZaldaRen.CloudSemanticProtocol;

namespace ZaldaRen.DocumentEngine;

// One ask of the reader: its page images admitted and loaded, its request shaped (from the shared
// reader's plan when the ask has a shared question), sent, and its answer decoded, asked once more
// with the retry wording when the first answer could not be read.
internal sealed partial class SemanticExtractionClient : IDisposable
{
    /// <summary>How many asks' page images may be held at once: every slot of the readers that serve now.</summary>
    internal int ReaderAdmissionWidth =>
        Math.Max(1, MaxConcurrencyHere + _replicas.Where(replica => replica.ServesNow).Sum(replica => replica.MaxConcurrencyHere));

    /// <summary>Whether an extraction sends page images: always for an image reader, else when vision is on and the runtime has its projector.</summary>
    private bool VisionExtraction => IsImageReader || (VisionExtractionEnabled && _visionActive);

    private async Task<T?> CompleteExtractionResponseCoreAsync<T>(
        HeavySemanticOperation operation,
        IReadOnlyList<HeavySemanticImageInput> images,
        string prompt,
        object responseFormat,
        CancellationToken cancellationToken,
        SemanticWorkContext? workContext,
        CloudSemanticInput? sharedInput,
        Func<HeavySemanticResponse, T>? decode,
        CloudSemanticInput? sharedVisionInput) where T : class
    {
        var context = workContext ?? SemanticWorkContext.UnspecifiedLocalOnly;
        var legacyFormat = responseFormat as JsonElement? ?? JsonSerializer.SerializeToElement(responseFormat, _json);
        var tableQuestionCarriesOcr = (sharedInput ?? sharedVisionInput)?.Pages.Any(page => !string.IsNullOrWhiteSpace(page.OcrText)) ?? false;
        if (images.Count > 0 && IsImageReader)
            images = await FitImagesToTokenSlotAsync(operation, images, prompt, legacyFormat,
                sharedVisionInput ?? sharedInput, workContext, cancellationToken);
        (images, sharedInput, sharedVisionInput) = WithPageImages(images, sharedInput, sharedVisionInput, tableQuestionCarriesOcr);
        var startedAt = DateTimeOffset.UtcNow;
        var concurrentAtStart = Interlocked.Increment(ref _callsInFlight) - 1;
        var executions = 0;
        var truncated = false;
        try
        {
            for (var attempt = 1; ; )
            {
                // An ask with images carries its shared question as the vision question; a text
                // ask as its cloud-safe input. Either way the prompt and format are the shared plan's.
                var request = ShapeRequest(operation, context, images, prompt, legacyFormat,
                    images.Count > 0 ? sharedVisionInput ?? sharedInput : sharedInput, attempt);
                request.Validate();
                HeavySemanticResponse response;
                try
                {
                    executions++;
                    response = await ExecuteWithLocalAdmissionAsync(context,
                        token => _heavySemanticExecutor.ExecuteAsync(request, token), cancellationToken);
                }
                catch (SemanticPromptExceedsContextException overflow) when (images.Count > 0)
                {
                    // The pages did not fit beside the question: fewer are sent, as many fewer as
                    // the measured overshoot needs; the attempt is not spent.
                    var kept = PageImagesAfterOverflow(images.Count, overflow.PromptTokens, overflow.ContextTokens,
                        PageImageTokenCeiling, PriorityOf(images));
                    var fewer = kept.Select(page => images[page]).ToArray();
                    PageImages.Release(images);
                    (images, sharedInput, sharedVisionInput) = WithPageImages(fewer, sharedInput, sharedVisionInput, tableQuestionCarriesOcr);
                    continue;
                }
                truncated = response.FinishReason == HeavySemanticFinishReason.Length;
                try
                {
                    var answer = decode is not null ? decode(response) : SemanticAnswerCodec.Decode<T>(response, _json);
                    context.ObserveCompletedReader?.Invoke(ReaderIdentity);
                    return answer;
                }
                catch (Exception error) when (attempt < MaxExtractionAttempts
                    && error is JsonException or InvalidDataException && error is not SemanticAnswerTruncatedException)
                {
                    EngineLog.Write($"The reader's {EngineLogTerm.Word(operation.ToString())} answer could not be read ({EngineLogTerm.Kind(error)}); it is asked once more.");
                    attempt++;
                }
            }
        }
        finally
        {
            Interlocked.Decrement(ref _callsInFlight);
            if (TraceCalls)
                Console.Error.WriteLine(FormatHeavySemanticCallTrace(operation, startedAt, DateTimeOffset.UtcNow,
                    concurrentAtStart, executions, truncated));
        }
    }

    private HeavySemanticRequest ShapeRequest(
        HeavySemanticOperation operation,
        SemanticWorkContext context,
        IReadOnlyList<HeavySemanticImageInput> images,
        string prompt,
        JsonElement legacyFormat,
        CloudSemanticInput? question,
        int attempt)
    {
        if (question is null)
            return new HeavySemanticRequest(operation, context, attempt == 1 ? prompt : prompt + RetryWording,
                legacyFormat, images, Attempt: attempt, CachePrompt: !IsImageReader) { UseGraniteReader = IsImageReader };
        var asked = SharedSemanticReader.WithAttempt(question, attempt);
        var enhanced = IsImageReader && context.OcrProfile == "enhanced"
            && asked.Focus.ReaderVariant == CloudSemanticReaderVariant.GraniteLineItems;
        var plan = SharedSemanticReader.Build(operation, asked, IsImageReader, enhanced);
        return new HeavySemanticRequest(operation, context, plan.Prompt, plan.ResponseFormat, images,
            images.Count > 0 ? null : asked, attempt, plan.MaximumOutputTokens, plan.Seed, plan.Temperature, !IsImageReader)
        {
            UseGraniteReader = IsImageReader,
            VisionQuestion = images.Count > 0 ? asked : null,
        };
    }

    /// <summary>The page images an image reader reads, admitted beside the other asks' images.</summary>
    private Task<IReadOnlyList<HeavySemanticImageInput>> PrepareGraniteImagesAsync(
        IReadOnlyList<string> imagePaths, CancellationToken cancellationToken) =>
        PageImages.PrepareAsync(imagePaths.Count, ReaderAdmissionWidth,
            () => PrepareImagesAsync(imagePaths, cancellationToken, null), cancellationToken);

    /// <summary>Each page as PNG, ranked by where it first stands in the job's field evidence.</summary>
    private static async Task<IReadOnlyList<HeavySemanticImageInput>> PrepareImagesAsync(
        IReadOnlyList<string> imagePaths, CancellationToken cancellationToken, IReadOnlyDictionary<string, int?>? ranks)
    {
        var images = new List<HeavySemanticImageInput>(imagePaths.Count);
        foreach (var path in imagePaths)
            images.Add(new HeavySemanticImageInput("image/png",
                Convert.ToBase64String(await File.ReadAllBytesAsync(path, cancellationToken)))
            {
                Priority = ranks?.GetValueOrDefault(path),
            });
        return images;
    }

    /// <summary>
    /// Page images held for asks in flight. An ask's images are loaded only while fewer asks than
    /// the readers' admission width hold theirs, so waiting asks do not pile page images up in
    /// memory; the ask gives its admission back when it releases its images.
    /// </summary>
    private static class PageImages
    {
        private static readonly ConditionalWeakTable<object, object> Admitted = new();
        private static readonly object Sync = new();
        private static int _held;

        internal static async Task<T> PrepareAsync<T>(
            int pageCount, int admissionWidth, Func<Task<T>> load, CancellationToken cancellationToken)
            where T : class, IReadOnlyList<HeavySemanticImageInput>
        {
            if (pageCount == 0) return await load();
            while (true)
            {
                lock (Sync)
                {
                    if (_held < Math.Max(1, admissionWidth))
                    {
                        _held++;
                        break;
                    }
                }
                await Task.Delay(50, cancellationToken);
            }
            try
            {
                var images = await load();
                Admitted.Add(images, Sync);
                return images;
            }
            catch
            {
                lock (Sync) _held--;
                throw;
            }
        }

        internal static void Release(IReadOnlyList<HeavySemanticImageInput> images)
        {
            if (!Admitted.Remove(images)) return;
            lock (Sync) _held--;
        }
    }
}
