/*
 * Defines the snake_case JSON records for cloud responses and maps the operation, reader-variant
 * and evidence-rendering enums to their kebab-case wire strings. It also defines the execution
 * plan, the contract that turns a plan into follow-up plans, and the fixed concurrency and context
 * shape. The WireName extensions throw ArgumentOutOfRangeException for any value they do not list,
 * so a new enum member needs its string added here.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldaRen.CloudSemanticProtocol;

/// <summary>
/// The JsonPropertyName attributes target the generated properties, so serialized keys use the
/// snake_case wire names instead of the C# property names.
/// </summary>
public sealed record SignedCloudResponse(
    [property: JsonPropertyName("schema_version")] int SchemaVersion,
    [property: JsonPropertyName("outcome")] string Outcome,
    [property: JsonPropertyName("signed_envelope")] string SignedEnvelope);

public sealed record ProcessingCloudResponse(
    [property: JsonPropertyName("schema_version")] int SchemaVersion,
    [property: JsonPropertyName("outcome")] string Outcome,
    [property: JsonPropertyName("request_id")] string RequestId,
    [property: JsonPropertyName("idempotency_key")] string IdempotencyKey,
    [property: JsonPropertyName("retry_after_seconds")] int RetryAfterSeconds);

/// <summary>
/// RequestId and RetryAfterSeconds default to null, so an error can be built from just the schema
/// version and error text.
/// </summary>
public sealed record CloudErrorResponse(
    [property: JsonPropertyName("schema_version")] int SchemaVersion,
    [property: JsonPropertyName("error")] string Error,
    [property: JsonPropertyName("request_id")] string? RequestId = null,
    [property: JsonPropertyName("retry_after_seconds")] int? RetryAfterSeconds = null);

public static class CloudSemanticOperationNames
{
    /// <summary>
    /// Example: ClassifyOpen becomes "classify-open". An unlisted value, such as an integer cast to
    /// the enum, throws instead of producing an unknown name.
    /// </summary>
    public static string WireName(this CloudSemanticOperation value) => value switch
    {
        CloudSemanticOperation.ClassifyOpen => "classify-open",
        CloudSemanticOperation.ClassifyAmong => "classify-among",
        CloudSemanticOperation.DiscoverFields => "discover-fields",
        CloudSemanticOperation.UnderstandConfiguredDocument => "understand-configured-document",
        CloudSemanticOperation.ExtractConfiguredScalars => "extract-configured-scalars",
        CloudSemanticOperation.ExtractLineItems => "extract-line-items",
        CloudSemanticOperation.RetryFocusedLineItems => "retry-focused-line-items",
        CloudSemanticOperation.ExtractLineItemDescriptions => "extract-line-item-descriptions",
        CloudSemanticOperation.SetupStep => "setup-step",
        CloudSemanticOperation.ReviewDocument => "review-document",
        _ => throw new ArgumentOutOfRangeException(nameof(value))
    };
}

public static class CloudSemanticReaderVariantNames
{
    /// <summary>
    /// The strings must match the names the other side expects. Any value without an arm throws.
    /// </summary>
    public static string WireName(this CloudSemanticReaderVariant value) => value switch
    {
        CloudSemanticReaderVariant.DocumentTypeSurvey => "document-type-survey",
        CloudSemanticReaderVariant.ConsolidateTypeVocabulary => "consolidate-type-vocabulary",
        CloudSemanticReaderVariant.UsefulFieldSchema => "useful-field-schema",
        CloudSemanticReaderVariant.RepeatingRecordCheck => "repeating-record-check",
        CloudSemanticReaderVariant.Classification => "classification",
        CloudSemanticReaderVariant.ClassificationKnownOrNew => "classification-known-or-new",
        CloudSemanticReaderVariant.Discovery => "discovery",
        CloudSemanticReaderVariant.ConfiguredDocument => "configured-document",
        CloudSemanticReaderVariant.ScalarTemplate => "scalar-template",
        CloudSemanticReaderVariant.GraniteConfiguredClassification => "granite-configured-classification",
        CloudSemanticReaderVariant.GraniteScalarTemplate => "granite-scalar-template",
        CloudSemanticReaderVariant.GraniteLineItems => "granite-line-items",
        CloudSemanticReaderVariant.CompactScalars => "compact-scalars",
        CloudSemanticReaderVariant.LineItems => "line-items",
        CloudSemanticReaderVariant.FocusedLineItems => "focused-line-items",
        CloudSemanticReaderVariant.LineItemDescriptions => "line-item-descriptions",
        CloudSemanticReaderVariant.GraniteIndexedLineItemDescriptions => "granite-indexed-line-item-descriptions",
        _ => throw new ArgumentOutOfRangeException(nameof(value))
    };
}

public static class CloudEvidenceRenderingNames
{
    /// <summary>
    /// Only OcrText and SpatialRows have wire names here. Any other value throws.
    /// </summary>
    public static string WireName(this CloudEvidenceRendering value) => value switch
    {
        CloudEvidenceRendering.OcrText => "ocr-text",
        CloudEvidenceRendering.SpatialRows => "spatial-rows",
        _ => throw new ArgumentOutOfRangeException(nameof(value))
    };
}

/// <summary>
/// Holds the inputs for one completion: prompt, response-format JSON, grammar, reader identity with
/// its digest, output token cap, seed and temperature.
/// </summary>
public sealed record CloudSemanticExecutionPlan(
    string Prompt,
    JsonElement ResponseFormat,
    string Grammar,
    CloudReaderIdentity ReaderIdentity,
    string ReaderIdentityDigest,
    int MaximumOutputTokens,
    int Seed,
    double Temperature)
{
    /// <summary>
    /// JsonIgnore keeps this out of serialized output. It is not a constructor parameter, so it can
    /// only be set through an object initializer or a with-expression.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<string> SchemaDiscoveryExamples { get; init; }
}

public interface ICloudSemanticCompletionContract
{
    CloudSemanticExecutionPlan BuildCompletion(CloudSemanticExecutionPlan original);
    /// <summary>
    /// Takes the original plan and the text of both answers, and returns one combined answer
    /// string.
    /// </summary>
    string MergeCompletion(CloudSemanticExecutionPlan original, string primaryAnswer, string completionAnswer);

    // An optional duplicate-schema retry. Returning null means "no retry".
    CloudSemanticExecutionPlan? BuildDuplicateSchemaRetry(CloudSemanticExecutionPlan original) => null;
}

public static class CloudSemanticExecutionShape
{
    /// <summary>
    /// TotalContextTokens equals ConcurrentSlots times ContextTokensPerSlot (4 × 8192 = 32768). It
    /// is not computed, so changing either factor means updating the total by hand.
    /// </summary>
    public const int ConcurrentSlots = 4;
    public const int ContextTokensPerSlot = 8192;
    public const int TotalContextTokens = 32768;

    /// <summary>
    /// In the $$ raw string, single braces are literal JSON and only {{...}} interpolates. The
    /// output is
    /// {"schema_version":1,"concurrent_sequences":4,"context_tokens_per_sequence":8192,"context_tokens_total":32768,"maximum_concurrent_requests":4}.
    /// </summary>
    public static string DescribeJson() =>
    $$"""{"schema_version":1,"concurrent_sequences":{{ConcurrentSlots}},"context_tokens_per_sequence":{{ContextTokensPerSlot}},"context_tokens_total":{{TotalContextTokens}},"maximum_concurrent_requests":{{ConcurrentSlots}}}""";
}
