/*
 * Defines the JSON shapes for cloud page evidence: a source identity, three reply forms (signed
 * envelope, still processing with a retry hint, and error), and an in-process record that pairs a
 * validated request with its digest and measured sizes. The attributes map each property to a
 * snake_case wire name.
 */
using System.Text.Json.Serialization;
namespace ZaldaRen.CloudSemanticProtocol;
/// <summary>
/// Identifies one region of a page by its page number, region ordinal and three digest strings.
/// </summary>
public sealed record CloudPageEvidenceSourceIdentity(
    [property:JsonPropertyName("page_number")] int PageNumber,
    [property:JsonPropertyName("region_ordinal")] int RegionOrdinal,
    [property:JsonPropertyName("image_sha256")] string ImageSha256,
    [property:JsonPropertyName("ocr_sha256")] string OcrSha256,
    [property:JsonPropertyName("geometry_sha256")] string GeometrySha256);
public sealed record SignedCloudPageEvidenceResponse(
    [property:JsonPropertyName("schema_version")] int SchemaVersion,
    [property:JsonPropertyName("outcome")] string Outcome,
    [property:JsonPropertyName("signed_envelope")] string SignedEnvelope);
public sealed record ProcessingCloudPageEvidenceResponse(
    [property:JsonPropertyName("schema_version")] int SchemaVersion,
    [property:JsonPropertyName("outcome")] string Outcome,
    [property:JsonPropertyName("request_id")] string RequestId,
    [property:JsonPropertyName("idempotency_key")] string IdempotencyKey,
    [property:JsonPropertyName("retry_after_seconds")] int RetryAfterSeconds);
/// <summary>
/// Request id and retry delay are optional here and default to null.
/// </summary>
public sealed record CloudPageEvidenceErrorResponse(
    [property:JsonPropertyName("schema_version")] int SchemaVersion,
    [property:JsonPropertyName("error")] string Error,
    [property:JsonPropertyName("request_id")] string? RequestId = null,
    [property:JsonPropertyName("retry_after_seconds")] int? RetryAfterSeconds = null);
/// <summary>
/// Has no wire-name attributes.
/// </summary>
public sealed record ValidatedCloudPageEvidenceRequest(
    CloudPageEvidenceRequest Request,string RequestDigest,int ImageBytes,long ImagePixels,
    int OcrCharacters,int WordCount,int SchemaCharacters);
