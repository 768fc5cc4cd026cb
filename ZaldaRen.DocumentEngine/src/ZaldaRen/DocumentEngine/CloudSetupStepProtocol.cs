/*
 * Defines the JSON shapes for one cloud setup step exchange. A request carries the step with an
 * evidence digest, revision and expected reader identity digest. A reply is either a signed
 * envelope string or a processing notice with a retry delay, and a separate payload record pairs
 * the outcome with the echoed request id, idempotency key and digests. Each property has an
 * explicit snake_case wire name, so renaming a C# property keeps the wire contract.
 */
using System.Buffers;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The property: target puts each JsonPropertyName on the generated property, which
/// System.Text.Json reads and also matches to constructor parameters.
/// </summary>
internal sealed record CloudSetupStepRequest(
    [property: JsonPropertyName("schema_version")] int SchemaVersion,
    [property: JsonPropertyName("request_id")] string RequestId,
    [property: JsonPropertyName("idempotency_key")] string IdempotencyKey,
    [property: JsonPropertyName("evidence_digest")] string EvidenceDigest,
    [property: JsonPropertyName("evidence_revision")] int EvidenceRevision,
    [property: JsonPropertyName("expected_reader_identity_digest")] string ExpectedReaderIdentityDigest,
    [property: JsonPropertyName("step")] SetupStepRequest Step);

/// <summary>
/// Answer and ElapsedMilliseconds may be null, and IssuedUtc stays a string rather than a parsed
/// time.
/// </summary>
internal sealed record CloudSetupStepSignedPayload(
    [property: JsonPropertyName("purpose")] string Purpose,
    [property: JsonPropertyName("schema_version")] int SchemaVersion,
    [property: JsonPropertyName("outcome")] string Outcome,
    [property: JsonPropertyName("response_id")] string ResponseId,
    [property: JsonPropertyName("request_id")] string RequestId,
    [property: JsonPropertyName("idempotency_key")] string IdempotencyKey,
    [property: JsonPropertyName("step")] string Step,
    [property: JsonPropertyName("evidence_digest")] string EvidenceDigest,
    [property: JsonPropertyName("request_digest")] string RequestDigest,
    [property: JsonPropertyName("reader_identity_digest")] string ReaderIdentityDigest,
    [property: JsonPropertyName("answer")] string? Answer,
    [property: JsonPropertyName("elapsed_milliseconds")] double? ElapsedMilliseconds,
    [property: JsonPropertyName("fencing_token")] long FencingToken,
    [property: JsonPropertyName("issued_utc")] string IssuedUtc);

internal sealed record SignedCloudSetupStepResponse(
    [property: JsonPropertyName("schema_version")] int SchemaVersion,
    [property: JsonPropertyName("outcome")] string Outcome,
    [property: JsonPropertyName("signed_envelope")] string SignedEnvelope);

/// <summary>
/// Without a required marker, a missing retry_after_seconds deserializes as 0.
/// </summary>
internal sealed record ProcessingCloudSetupStepResponse(
    [property: JsonPropertyName("schema_version")] int SchemaVersion,
    [property: JsonPropertyName("outcome")] string Outcome,
    [property: JsonPropertyName("request_id")] string RequestId,
    [property: JsonPropertyName("idempotency_key")] string IdempotencyKey,
    [property: JsonPropertyName("retry_after_seconds")] int RetryAfterSeconds);
