/*
 * Defines records that System.Text.Json maps to snake_case JSON names through JsonPropertyName
 * attributes. CloudModelAnswer holds the answer text, finish reasons and measurements as flat
 * fields. The two envelope records split those same fields into an answer group and a metrics
 * group. CloudSignedEnvelopePayload nests both groups next to request, evidence and reader
 * identifiers.
 */
using System.Text.Json.Serialization;

namespace ZaldaRen.CloudSemanticProtocol;

/// <summary>
/// An answer from a semantic model with its finish reasons and public
/// size/time measurements.
/// </summary>
public sealed record CloudModelAnswer(
    [property: JsonPropertyName("content")] string Content,
    [property: JsonPropertyName("finish_reason")] string FinishReason,
    [property: JsonPropertyName("provider_finish_reason")] string ProviderFinishReason,
    [property: JsonPropertyName("elapsed_milliseconds")] double ElapsedMilliseconds,
    [property: JsonPropertyName("input_characters")] int InputCharacters,
    [property: JsonPropertyName("output_characters")] int OutputCharacters);

/// <summary>
/// Holds CloudModelAnswer's text and finish reasons without its measurements, under the same JSON
/// names, and is serialized under "answer" in the payload.
/// </summary>
public sealed record CloudSemanticAnswerEnvelope(
    [property: JsonPropertyName("content")] string Content,
    [property: JsonPropertyName("finish_reason")] string FinishReason,
    [property: JsonPropertyName("provider_finish_reason")] string ProviderFinishReason);

/// <summary>
/// Holds CloudModelAnswer's three measurements under the same JSON names, and is serialized under
/// "metrics" in the payload.
/// </summary>
public sealed record CloudSemanticMetricsEnvelope(
    [property: JsonPropertyName("elapsed_milliseconds")] double ElapsedMilliseconds,
    [property: JsonPropertyName("input_characters")] int InputCharacters,
    [property: JsonPropertyName("output_characters")] int OutputCharacters);

/// <summary>
/// The attribute strings, not the C# names, fix the wire format, so renaming a property is harmless
/// but editing an attribute changes the JSON. IssuedUtc stays whatever string the producer writes.
/// </summary>
public sealed record CloudSignedEnvelopePayload(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("schema_version")] int SchemaVersion,
    [property: JsonPropertyName("outcome")] string Outcome,
    [property: JsonPropertyName("jti")] string Jti,
    [property: JsonPropertyName("request_id")] string RequestId,
    [property: JsonPropertyName("idempotency_key")] string IdempotencyKey,
    [property: JsonPropertyName("operation")] CloudSemanticOperation Operation,
    [property: JsonPropertyName("evidence_digest")] string EvidenceDigest,
    [property: JsonPropertyName("evidence_revision")] string EvidenceRevision,
    [property: JsonPropertyName("request_digest")] string RequestDigest,
    [property: JsonPropertyName("reader_identity_digest")] string ReaderIdentityDigest,
    [property: JsonPropertyName("reader_identity")] CloudReaderIdentity ReaderIdentity,
    [property: JsonPropertyName("answer")] CloudSemanticAnswerEnvelope Answer,
    [property: JsonPropertyName("metrics")] CloudSemanticMetricsEnvelope Metrics,
    [property: JsonPropertyName("fencing_token")] long FencingToken,
    [property: JsonPropertyName("issued_utc")] string IssuedUtc);
