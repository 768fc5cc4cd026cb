/*
 * Builds the requests that read a known document's scalar fields, decodes their answers and
 * supplies the fallbacks used when a reader's answer cannot be used. ExtractScalarsTemplateAsync
 * picks either an image-reader task with wire-name keys or a text prompt with a JSON schema. It
 * sends the request through CompleteExtractionResponseAsync, which releases the prepared page
 * images after every call, and maps the answers back to field names. Other helpers choose the
 * least loaded reader that is serving, undo a reserved read's in-flight counts, keep completed
 * rows from a table answer cut off at the length limit, and queue requests that share a first
 * image behind one gate so a held reader use can be handed on.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZaldaRen.CloudSemanticProtocol;

namespace ZaldaRen.DocumentEngine;

// Request shapers, the unusable-answer fallbacks, and the same-image hand-off.
internal sealed partial class SemanticExtractionClient : IDisposable
{
    private readonly object _finiteOcrOwnershipSync = new();
    private readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web);
    private readonly SemaphoreSlim _startupGate = new(1, 1);
    private readonly object _runtimeSync = new();
    private readonly ChildProcessLifetime _processLifetime = new();
    private readonly CancellationTokenSource _lifetimeCancellation = new();
    /// <summary>
    /// Hex form of a freshly generated GUID's 16 bytes, so 32 characters that differ for each
    /// client instance.
    /// </summary>
    private readonly string _apiKey = Convert.ToHexString(Guid.NewGuid().ToByteArray());
    /// <summary>
    /// Empty unless set elsewhere; OtherServingReader considers this client together with these
    /// replicas.
    /// </summary>
    private readonly SemanticExtractionClient[] _replicas = [];
    private readonly ReaderSlotWait _slotWait = new();
    private readonly ConcurrentDictionary<string, (SemanticExtractionClient Client, long Since)> _imageReaders =
        new(StringComparer.Ordinal);
    private readonly object _roomStopSync = new();
    private readonly ConcurrentQueue<long> _recentAsks = new();
    private readonly RuntimeStallDetector _stallDetector = new();
    private readonly ReaderSlotAffinity _slotAffinity = new();
    /// <summary>
    /// Not readonly, so both the gate and its recorded concurrency can be replaced after
    /// construction; they start at a single slot.
    /// </summary>
    private SemaphoreSlim _inferenceGate = new(1, 1);
    private int _inferenceConcurrency = 1;
    /// <summary>
    /// Starts at construction time, in UTC ticks.
    /// </summary>
    private long _lastAskedTicks = DateTime.UtcNow.Ticks;
    private readonly object _idleMaintenanceSync = new();
    private int _lastStartSlots = 1;
    private readonly object _gpuRecoverySync = new();
    private int _startAttempt = 1;
    private readonly List<string> _startupLog = [];
    private readonly Queue<string> _startupTail = [];
    private readonly object _startupLogSync = new();
    private RuntimeStartupEvidence _startupEvidence = RuntimeStartupEvidence.Empty;
    /// <summary>
    /// Backend library names compared without regard to case.
    /// </summary>
    private readonly HashSet<string> _demotedBackendLibraries = new(StringComparer.OrdinalIgnoreCase);
    internal IBoundaryReader? Boundaries { get; init; }
    internal IReasonerConnection? Reasoner { get; init; }
    internal SetupDesignMode SetupDesign { get; init; }
    internal bool CompactReaderReadsDescribedFields { get; init; }
    internal int SetupDesignsAtOnce { get; init; } = 1;
    internal SetupAnswerBudgets SetupBudgets { get; init; } = SetupAnswerBudgets.Default;
    internal TimeSpan SetupReaderWaitLimit { get; init; } = SetupOutageWait.DefaultLimit;
    /// <summary>
    /// With an understanding reader supplied, boundaries are read only when a boundary reader was
    /// given; otherwise this follows IsAvailable.
    /// </summary>
    internal bool ReadsBoundaries
        => _understanding is not null ? Boundaries is not null : IsAvailable;

    /// <summary>
    /// One understanding reader serves as the heavy executor and the table executor alike, with no
    /// model path and no runtimes. Planned concurrency is clamped to at least 1, so 0 becomes 1,
    /// and warm-up is an already completed task.
    /// </summary>
    internal SemanticExtractionClient(IUnderstandingReader understanding)
    {
        _understanding = understanding ?? throw new ArgumentNullException(nameof(understanding));
        _heavySemanticExecutor = understanding;
        _enhancedOcrTableExecutor = understanding;
        _requestedProvider = NormalizeRequestedProvider(null);
        _modelPath = null;
        _runtimes = [];
        _vocabularyTokenCounter = new VocabularyTokenCounter(null, null);
        _plannedInferenceConcurrency = Math.Max(1, understanding.PlannedConcurrency);
        _warmupTask = new Lazy<Task>(() => Task.CompletedTask, LazyThreadSafetyMode.ExecutionAndPublication);
    }

    // ------------------------------------------------------------------
    // Scalar extraction - reads a known document's configured scalar fields
    // in one call, from its OCR text or from its page images.
    //
    // Operates on the OCR text exactly as the caller supplies it - no
    // truncation here.
    // ------------------------------------------------------------------

    public async Task<IReadOnlyDictionary<string, string>> ExtractScalarsTemplateAsync(
        IReadOnlyList<string> imagePaths,
        IReadOnlyList<FieldSchema> fields,
        string? ocrText,
        bool useImages,
        CancellationToken cancellationToken,
        SemanticWorkContext? workContext = null)
    {
        // Images are loaded only when useImages is set: each file is read whole, base64 encoded
        // and labelled image/png whatever its content. Without images an empty array is used,
        // which CompleteExtractionResponseAsync still passes to release.
        IReadOnlyList<HeavySemanticImageInput> imageInputs = useImages
            ? await PageImages.PrepareAsync(imagePaths.Count, ReaderAdmissionWidth, async () =>
            {
                var loaded = new List<HeavySemanticImageInput>();
                foreach (var imagePath in imagePaths)
                {
                    var imageBase64 = Convert.ToBase64String(await File.ReadAllBytesAsync(imagePath, cancellationToken));
                    loaded.Add(new HeavySemanticImageInput("image/png", imageBase64));
                }

                return loaded;
            }, cancellationToken)
            : Array.Empty<HeavySemanticImageInput>();
        // The image-reader path needs both an image reader and images requested; otherwise the
        // text prompt path is used.
        var imageReading = IsImageReader && useImages;
        // The image reading names its answers by each field's semantic id (or
        // its name where it has none). When two fields would get the same
        // answer name, the reading falls back to the field names.
        var proposedKeys = fields.Select(field => (string.IsNullOrWhiteSpace(field.SemanticId) ? field.Name : field.SemanticId)
            .Replace('-', '_').Replace(' ', '_').ToLowerInvariant()).ToArray();
        var wireNames = imageReading && proposedKeys.Distinct(StringComparer.Ordinal).Count() == fields.Count
            ? fields.Select((field, index) => (field.Name, Key: proposedKeys[index])).ToDictionary(field => field.Name, field => field.Key, StringComparer.Ordinal)
            : null;
        // The image reader gets a fixed task and a schema keyed by wire names. The text path gets
        // a built prompt, which carries the OCR text only when images are not used. The shared
        // input is the image-reader form, none when images go to a non-image reader, or the
        // template form with the page count defaulting to 1.
        var answers = await CompleteExtractionResponseAsync<Dictionary<string, string>>(
            HeavySemanticOperation.ExtractConfiguredScalars,
            imageInputs,
            imageReading ? GraniteNativeScalarTask : BuildScalarTemplatePrompt(fields, useImages ? null : ocrText),
            imageReading ? GraniteScalarResponseFormat(fields, wireNames) : ScalarTemplateResponseFormat(fields),
            cancellationToken,
            workContext,
            imageReading ? SharedSemanticReader.GraniteScalars(fields, wireNames, imageInputs.Count, ocrText)
                : useImages ? null
                : SharedSemanticReader.ScalarTemplate(ocrText, fields, workContext?.PageCount ?? 1, 1)
            );
        // Counts requested fields, returned answers and answers with a non-blank value.
        if (TraceCalls && IsImageReader)
            Console.Error.WriteLine($"@@GRANITE-SCALAR-ANSWER@@ requested={fields.Count} returned={answers?.Count ?? 0} populated={answers?.Count(answer => !string.IsNullOrWhiteSpace(answer.Value)) ?? 0}");
        // Each field's value is looked up directly under its wire name, so an answer lacking one
        // of those keys throws instead of leaving a gap.
        if (answers is not null && wireNames is not null)
            return fields.ToDictionary(field => field.Name,
                field => answers[wireNames[field.Name]], StringComparer.Ordinal);
        // A missing answer becomes an empty dictionary, never null.
        return answers ?? new Dictionary<string, string>();
    }

    // No example field names in the shared prompt. Each field keeps its full
    // Description where one is given, not its Name alone, plus its reading
    // instruction.
    private static string BuildScalarTemplatePrompt(IReadOnlyList<FieldSchema> fields, string? ocrText)
    {
        // With no OCR text the prompt describes attached page images; otherwise it describes the
        // transcription and its layout markers.
        string subject = ocrText is null
            ? "Look at this scanned business document page image (one or more page images may be attached, in page order -- treat them as one document)."
            : "Read this scanned business document's OCR transcription below (leading spaces preserve indentation and | separates segments printed on the same row; they are layout aids, not printed characters).";
        string evidence = ocrText is null
            ? ""
            : $"\n\n--- OCR ---\n{ocrText}\n--- END OCR ---";
        // The $$ raw string keeps single braces literal. Each field becomes a line such as "Total:
        // Grand total (a monetary amount)" for kind " Currency ", because the kind is trimmed and
        // lowercased before matching. Unknown kinds add no label.
        return $$"""
            {{subject}} Extract exactly the following fields as printed on the page(s). Respond with ONLY the JSON object, no explanation. Use null for any field whose value is not printed anywhere on the page(s); never guess.

            {{string.Join("\n", fields.Select(field =>
            {
                var kindLabel = field.Kind.Trim().ToLowerInvariant() switch
                {
                    "currency" => " (a monetary amount)",
                    "date" => " (a date)",
                    "number" or "integer" or "decimal" => " (a number)",
                    "percentage" => " (a percentage/rate)",
                    _ => "",
                };
                var meaning = string.IsNullOrWhiteSpace(field.Description) ? field.Name : field.Description;
                var instruction = string.IsNullOrWhiteSpace(field.ReadingInstruction) ? "" : " " + field.ReadingInstruction;
                return $"{field.Name}: {meaning}{kindLabel}{instruction}";
            }))}}

            Transcribe values exactly as printed, preserving the original spelling/punctuation. For monetary fields, copy the amount EXACTLY AS PRINTED on the page, including any currency symbol (e.g. $) and thousands separators (e.g. commas), as a string -- do NOT strip formatting or convert to a bare number. For percentage fields, digits only, with or without a trailing % sign. For date fields, return the date exactly as printed; do not reformat it.{{evidence}}
            """;
    }

    // The field names come from the supplied schema, so the properties are
    // built as a dictionary; every field is a nullable string.
    private static object ScalarTemplateResponseFormat(IReadOnlyList<FieldSchema> fields)
    {
        // Every field is listed as required yet allows null, so the answer must carry each key,
        // possibly as null. Extra keys are refused, and each value is capped at 360 characters.
        var schema = new
        {
            type = "object",
            properties = fields.ToDictionary(
                field => field.Name,
                _ => (object)new { type = new[] { "string", "null" }, maxLength = 360 }),
            required = fields.Select(field => field.Name).ToArray(),
            additionalProperties = false,
        };

        // The schema is wrapped in a json_object response format.
        return new { type = "json_object", schema };
    }

    /// <summary>
    /// Matches by name without regard to case; a null selectedName matches nothing, so the result
    /// is null.
    /// </summary>
    internal static DocumentTypeSchema? SelectGraniteSchema(
        IReadOnlyList<DocumentTypeSchema> types, string? selectedName)
        => types.FirstOrDefault(type => type.Name.Equals(selectedName, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Passes every argument through unchanged, with the trailing flag fixed to false.
    /// </summary>
    public Task<SemanticExtractionResult> ExtractAsync(
        IReadOnlyList<string> imagePaths,
        IReadOnlyList<DocumentTypeSchema> documentTypes,
        string? ocrText,
        CancellationToken cancellationToken,
        bool evidenceIsComplete = true,
        bool documentTypeIsKnown = false,
        bool forceConfiguredDocumentType = false,
        string? lineItemText = null,
        bool scalarsFullyMapped = false,
        IReadOnlyList<SemanticLineItem>? presetLineItems = null,
        IReadOnlyList<string>? ocrTextRegions = null,
        IReadOnlyList<string>? lineItemTextRegions = null,
        bool? lineItemEvidenceIsComplete = null,
        SemanticWorkContext? workContext = null,
        IReadOnlyList<string>? pageOcrTexts = null)
        => ExtractCoreAsync(imagePaths, documentTypes, ocrText, cancellationToken,
            evidenceIsComplete, documentTypeIsKnown, forceConfiguredDocumentType, lineItemText,
            scalarsFullyMapped, presetLineItems, ocrTextRegions, lineItemTextRegions,
            lineItemEvidenceIsComplete, workContext, pageOcrTexts, false);

    /// <summary>
    /// An answer counts as unusable only when the call was not cancelled, the error is a JSON or
    /// invalid-data failure, and the reachability check finds no reason the model could not be
    /// reached.
    /// </summary>
    internal static bool UnusableAnswer(Exception exception, CancellationToken cancellationToken)
        => !cancellationToken.IsCancellationRequested
            && exception is JsonException or InvalidDataException
            && ModelReachability.WhyUnreachable(exception) is null;

    // The answer kept when the reader's fields answer is unusable: the type is
    // named only when it was already settled, and no fields or rows are read.
    private static RawExtraction ReaderFieldsUnreadAnswer(
        IReadOnlyList<DocumentTypeSchema> documentTypes, bool documentTypeIsKnown, bool forceConfiguredDocumentType)
        => new(new RawValue(documentTypes.Count == 1 && (documentTypeIsKnown || forceConfiguredDocumentType) ? documentTypes[0].Name : null, null),
            Array.Empty<RawField>(), Array.Empty<RawLineItem>());

    /// <summary>
    /// Logs and registers the fallback on each call but adds the warning to the list only once.
    /// </summary>
    private static void TakeUnusableAnswerRow(Exception exception, List<string> warnings)
    {
        EngineLogLine unusable = new(122, 1);
        unusable.AppendLiteral("The document reader's fields answer was unusable twice (");
        unusable.AppendFormatted(EngineLogTerm.Kind(exception));
        unusable.AppendLiteral("); the other readers answer its fields and the document is marked.");
        EngineLog.Write(unusable);
        FallbackRegister.Take("reader-answer-unusable", "document-reader", exception);
        if (!warnings.Contains(ReaderAnswerUnusable))
            warnings.Add(ReaderAnswerUnusable);
    }

    // A table answer cut off at the length limit keeps the rows it completed.
    private RawLineItemExtraction DecodeTableRows(HeavySemanticResponse response, SemanticWorkContext context)
    {
        // Only a cut-off answer is salvaged; any other finish reason is decoded whole.
        if (response.FinishReason != HeavySemanticFinishReason.Length)
            return SemanticAnswerCodec.Decode<RawLineItemExtraction>(response, _json);
        // Completed lineItems array entries are recovered from the cut-off content. If none are
        // recovered, the full decode runs and its failure reaches the caller.
        var completed = SemanticAnswerCodec.CompleteArrayItems(response.Content, "lineItems");
        var partial = completed is null ? null : JsonSerializer.Deserialize<RawLineItemExtraction>(completed, _json);
        if (partial?.LineItems is not { Count: > 0 })
            return SemanticAnswerCodec.Decode<RawLineItemExtraction>(response, _json);
        EngineLogLine keptRows = new(95, 3);
        keptRows.AppendLiteral("Reader table answer ran out of room: kept ");
        keptRows.AppendFormatted(partial.LineItems.Count);
        keptRows.AppendLiteral(" complete row(s) as read in part; pages=");
        keptRows.AppendFormatted(context.PageCount);
        keptRows.AppendLiteral(" acquisition=");
        keptRows.AppendFormatted(EngineLogTerm.Word(context.AcquisitionId ?? "unknown"));
        EngineLog.Write(keptRows);
        // Marks the kept rows as truncated so callers can tell them from a complete table.
        return partial with { Truncated = true };
    }

    private async Task<T?> CompleteExtractionResponseAsync<T>(
        HeavySemanticOperation operation,
        IReadOnlyList<HeavySemanticImageInput> images,
        string prompt,
        object responseFormat,
        CancellationToken cancellationToken,
        SemanticWorkContext? workContext = null,
        CloudSemanticInput? sharedInput = null,
        Func<HeavySemanticResponse, T>? decode = null,
        CloudSemanticInput? sharedVisionInput = null) where T : class
    {
        // The finally block releases the page images whether the core call returns, throws or is
        // cancelled.
        try
        {
            return await CompleteExtractionResponseCoreAsync(operation, images, prompt, responseFormat,
                cancellationToken, workContext, sharedInput, decode, sharedVisionInput);
        }
        finally
        {
            PageImages.Release(images);
        }
    }

    /// <summary>
    /// Runs the local execution through the context's admission delegate when one is set, otherwise
    /// calls it directly with the same token.
    /// </summary>
    internal static Task<HeavySemanticResponse> ExecuteWithLocalAdmissionAsync(
        SemanticWorkContext context,
        Func<CancellationToken, Task<HeavySemanticResponse>> localExecution,
        CancellationToken cancellationToken)
        => context.LocalExecutionAdmission is { } admission
            ? admission(localExecution, cancellationToken)
            : localExecution(cancellationToken);

    // The least loaded other reader that serves now: this one only while its
    // runtime is ready and finite OCR does not hold it exclusively.
    private SemanticExtractionClient? OtherServingReader(SemanticExtractionClient failed)
    {
        // Ranks by in-flight asks per slot: 3 of 4 gives 0.75 and 1 of 1 gives 1.0, so the first
        // wins. OrderBy is stable, so ties favour this client, then replicas in order. Returns
        // null when no reader qualifies.
        SemanticExtractionClient[] readers = [this, .. _replicas];
        return readers
            .Where(reader => !ReferenceEquals(reader, failed)
                && (ReferenceEquals(reader, this) ? !FiniteOcrExclusive && reader._runtimeReady : reader.ServesNow))
            .OrderBy(reader => (double)Volatile.Read(ref reader._asksInFlight) / Math.Max(1, reader.MaxConcurrencyHere))
            .FirstOrDefault();
    }

    private async Task<HeavySemanticResponse> ReadReservedHereAsync(
        HeavySemanticRequest request, ReaderSlotWait? slotWait, CancellationToken cancellationToken)
    {
        // Questions in flight on this reader, sampled including this one.
        int inFlight = Volatile.Read(ref _asksInFlight);
        // The elapsed time measured from here is recorded with the in-flight sample once the read
        // ends.
        long start = Stopwatch.GetTimestamp();
        try
        {
            // This method only undoes counts on completion, so the caller must already have
            // counted the ask and its context before calling.
            return await ExecuteLocalHeavySemanticHereAsync(request, cancellationToken);
        }
        finally
        {
            // We return to the reservation bookkeeping, which hands the slot on.
            Interlocked.Decrement(ref _asksInFlight);
            // Context is subtracted using the same Need calculation and page image ceiling, so it
            // must match what was added when the slot was reserved.
            Interlocked.Add(ref _contextInFlight, -ReaderSharedContext.Need(request, PageImageTokenCeiling));
            slotWait?.SlotFreed();
            // Replicas report under their card; the primary client reports as "primary".
            BatchReadingReport.RecordReaderAsk(
                _replicaCard ?? "primary", inFlight, MaxConcurrencyHere,
                Stopwatch.GetElapsedTime(start).TotalMilliseconds);
        }
    }

    /// <summary>
    /// Re-asks only timeouts or invalidated generations while a vendor backend is in play and the
    /// call is not cancelled. failedAttempts of 4 still re-asks, while 5 does not.
    /// </summary>
    internal static bool ShouldReaskAfterVendorTimeout(
        bool vendorBackendInPlay, Exception error, int failedAttempts, bool cancelled)
        => vendorBackendInPlay && !cancelled && failedAttempts <= 4 && error is TimeoutException or RuntimeGenerationInvalidatedException;

    internal bool ReasksTimeoutsOnCard => VendorBackendInPlay;

    // Whether a backend library is in play: the active runtime's, or, while no
    // runtime is active, the requested runtime's that would start.
    private bool VendorBackendInPlay =>
        _activeRuntime?.BackendLibrary is not null
            || _activeRuntime is null
                && _runtimes.FirstOrDefault(runtime => RuntimeWasRequested(runtime) && runtime.Executable is not null)
                    is { BackendLibrary: not null };

    private static async Task<SameImageTurn?> TakeSameImageTurnAsync(
        HeavySemanticRequest request, bool cachePrompt, CancellationToken cancellationToken)
    {
        // Only requests that carry images take a turn, keyed by the hash of
        // their first image.
        if (!cachePrompt || request.Images.Count == 0)
            return null;
        // The key is the SHA-256 of the first image's base64 text, giving 64 hex characters;
        // identical first images share one turn.
        var hash = Convert.ToHexString(
            SHA256.HashData(System.Text.Encoding.ASCII.GetBytes(request.Images[0].Base64Data)));
        SameImageTurn turn;
        // The user count rises under the lock before waiting, so the turn stays registered while
        // this caller queues on its gate.
        lock (SameImageTurns)
        {
            if (!SameImageTurns.TryGetValue(hash, out turn!))
                SameImageTurns[hash] = turn = new SameImageTurn(hash);
            turn.Users++;
        }
        try
        {
            await turn.Gate.WaitAsync(cancellationToken);
        }
        catch
        {
            // A cancelled or failed wait leaves the turn before rethrowing, so the user count
            // stays balanced.
            turn.Leave();
            throw;
        }
        return turn;
    }

    // The hand-off is the default; ZALDAREN_LAB_SAME_IMAGE_HANDOFF = 0
    // turns it off.
    internal static bool SameImageHandOffFor(string? lab) => lab?.Trim() != "0";

    /// <summary>
    /// The variable is read each time the property is used, so changes take effect on the next
    /// request.
    /// </summary>
    private static bool SameImageHandOffOn => SameImageHandOffFor(
        Environment.GetEnvironmentVariable(SameImageHandOffVariable));

    // A use handed on through the turn already holds the reader's gate. It is
    // taken only while the runtime generation it came from is still current;
    // otherwise its gate is released and the caller reads as usual.
    private Task<GatedRuntimeUse?> TakeHandedOnUseAsync(
        SameImageTurn? turn, CancellationToken cancellationToken)
    {
        // With no turn, or nothing handed on, the caller acquires the reader as usual.
        if (turn?.TakeHandedOn() is not { } use)
            return Task.FromResult<GatedRuntimeUse?>(null);
        // The handed-on use is kept only when the call is not cancelled, idle maintenance does not
        // own the runtime, and the captured runtime generation is the very instance the use came
        // from.
        if (!cancellationToken.IsCancellationRequested
            && Volatile.Read(ref _idleMaintenanceOwnsRuntime) == 0
            && TryCaptureRuntimeGeneration(use.Gate, out var generation)
            && ReferenceEquals(generation, use.Generation))
            return Task.FromResult<GatedRuntimeUse?>(use);
        // A stale or refused use releases its gate here so the slot it held is not lost.
        use.Gate.Release();
        return Task.FromResult<GatedRuntimeUse?>(null);
    }
}
