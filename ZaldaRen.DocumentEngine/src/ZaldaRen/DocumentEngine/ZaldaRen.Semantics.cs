/*
 * Describes one heavy semantic request, plus a record of completion timing counts. Validate checks
 * the request's fields in order and throws InvalidDataException on the first rule broken. When
 * cloud-safe or vision input is present, it also rebuilds the plan through SharedSemanticReader
 * and rejects a request whose settings differ from that plan.
 */
#pragma warning disable CA1711
using System.Text.Json;
using ZaldaRen.CloudSemanticProtocol;

namespace ZaldaRen.DocumentEngine;

internal sealed record LlamaCompletionTimings(int CacheTokens, int PromptTokens, double PromptMilliseconds, int DecodeTokens, double DecodeMilliseconds);

internal sealed record HeavySemanticRequest(
    HeavySemanticOperation Operation,
    SemanticWorkContext Context,
    string Prompt,
    JsonElement ResponseFormat,
    IReadOnlyList<HeavySemanticImageInput> Images,
    CloudSemanticInput? CloudSafeInput = null,
    int Attempt = 1,
    int MaxOutputTokens = 8192,
    int Seed = 1337,
    double Temperature = 0,
    bool CachePrompt = true)
{
    /// <summary>
    /// Marked JsonIgnore, so System.Text.Json leaves this property out when the record is written
    /// as JSON.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    internal bool UseGraniteReader { get; init; }
    [System.Text.Json.Serialization.JsonIgnore]
    internal HeavySemanticPhaseRecorder? DiagnosticPhases { get; init; }
    [System.Text.Json.Serialization.JsonIgnore]
    internal CloudSemanticInput? VisionQuestion { get; init; }
    [System.Text.Json.Serialization.JsonIgnore]
    internal TimeSpan? DeviceLeaseWaitLimit { get; init; }
    internal bool CompactTableRows { get; init; }
    internal bool OneLineAnswer { get; init; }

    internal void Validate()
    {
        if (Context is null) throw new InvalidDataException("Heavy semantic work context is required.");
        if (string.IsNullOrWhiteSpace(Prompt)) throw new InvalidDataException("Heavy semantic prompt is empty.");
        if (ResponseFormat.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Heavy semantic response format must be a JSON object.");
        if (Images is null) throw new InvalidDataException("Heavy semantic image list is required.");
        foreach (var image in Images) image.Validate();
        // A request with images cannot also carry cloud-safe input, so those two never appear
        // together.
        if (Images.Count > 0 && CloudSafeInput is not null) throw new InvalidDataException("Image-bearing semantic work cannot be represented as phase-one cloud-safe input.");
        // A vision question needs at least one image and no cloud-safe input.
        if (VisionQuestion is not null && (Images.Count == 0 || CloudSafeInput is not null)) throw new InvalidDataException("A vision question requires images and a separate image-capable route.");
        if (Attempt < 1) throw new InvalidDataException("Heavy semantic attempt must be positive.");
        if (MaxOutputTokens is < 1) throw new InvalidDataException("Heavy semantic output bound must be positive.");
        // NaN and infinity fail double.IsFinite, while the default of 0 passes.
        if (!double.IsFinite(Temperature) || Temperature < 0) throw new InvalidDataException("Heavy semantic temperature is invalid.");
        // Once the check above passes, at most one of these two inputs is set, so either can drive
        // the plan check.
        var executionInput = CloudSafeInput ?? VisionQuestion;
        if (executionInput is not null)
        {
            // Granite mode applies only when all three conditions hold: the flag is set, the OCR
            // profile is "enhanced" and the reader variant is GraniteLineItems.
            var executionMode = UseGraniteReader && Context.OcrProfile == "enhanced" && executionInput.Focus.ReaderVariant == CloudSemanticReaderVariant.GraniteLineItems;
            CloudSemanticExecutionPlan plan = SharedSemanticReader.Build(Operation, executionInput, UseGraniteReader, executionMode);
            // Prompt and format are compared as ordinal raw text, and Temperature is compared
            // exactly. CachePrompt must be the inverse of UseGraniteReader, so a Granite request
            // with CachePrompt true fails.
            if (executionInput.Focus.Attempt != Attempt || !plan.Prompt.Equals(Prompt, StringComparison.Ordinal) ||
                !plan.ResponseFormat.GetRawText().Equals(ResponseFormat.GetRawText(), StringComparison.Ordinal) ||
                plan.MaximumOutputTokens != MaxOutputTokens || plan.Seed != Seed || plan.Temperature != Temperature || CachePrompt != !UseGraniteReader)
                throw new InvalidDataException("Heavy semantic request diverges from the shared reader plan.");
        }
    }
}
