/*
 * Wire records for two cloud control messages, whose properties map to snake_case JSON names
 * through JsonPropertyName.
 */
using System;
using System.Text.Json.Serialization;

namespace ZaldaRen.CloudSemanticProtocol;

/// <summary>
/// A signed statement that an operation was retired. It repeats the request's identity fields,
/// states whether execution started and whether a charge applied, and carries a fencing token and
/// issue time. The last five parameters default to null, so callers may leave them out.
/// </summary>
public sealed record CloudOperationRetirementPayload(
    [property: JsonPropertyName("contract")] string Contract,
    [property: JsonPropertyName("schema_version")] int SchemaVersion,
    [property: JsonPropertyName("request_id")] string RequestId,
    [property: JsonPropertyName("idempotency_key")] string IdempotencyKey,
    [property: JsonPropertyName("request_digest")] string RequestDigest,
    [property: JsonPropertyName("reader_identity_digest")] string ReaderIdentityDigest,
    [property: JsonPropertyName("outcome")] string Outcome,
    [property: JsonPropertyName("execution_started")] bool ExecutionStarted,
    [property: JsonPropertyName("charged")] bool Charged,
    [property: JsonPropertyName("fencing_token")] long FencingToken,
    [property: JsonPropertyName("issued_at")] DateTimeOffset IssuedAt,
    [property: JsonPropertyName("control_request_id")] string? ControlRequestId = null,
    [property: JsonPropertyName("install_subject")] string? InstallSubject = null,
    [property: JsonPropertyName("quota_subject")] string? QuotaSubject = null,
    [property: JsonPropertyName("allowance_class")] string? AllowanceClass = null,
    [property: JsonPropertyName("operation")] string? Operation = null);

/// <summary>
/// Asks the cloud to carry out a lifecycle operation under a control request ID and idempotency
/// key. It names the control reader identity digest the caller expects to be answering.
/// </summary>
public sealed record CloudOperationLifecycleRequest(
    [property: JsonPropertyName("schema_version")] int SchemaVersion,
    [property: JsonPropertyName("control_request_id")] string ControlRequestId,
    [property: JsonPropertyName("idempotency_key")] string IdempotencyKey,
    [property: JsonPropertyName("operation")] string Operation,
    [property: JsonPropertyName("expected_control_reader_identity_digest")] string ExpectedControlReaderIdentityDigest);
