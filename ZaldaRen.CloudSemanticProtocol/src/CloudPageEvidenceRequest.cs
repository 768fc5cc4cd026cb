/*
 * Defines the JSON shape of a page-evidence request and of a signed retirement result. Every wire
 * name is fixed in snake_case by JsonPropertyName, so renaming a C# property leaves the payload
 * unchanged, while editing one of the strings changes the wire format.
 */
using System.Text.Json.Serialization;

namespace ZaldaRen.CloudSemanticProtocol;

/// <summary>
/// Parameter order sets the constructor signature. Nothing in this record validates its values, so
/// a missing Regions or DocumentTypes property deserializes as null.
/// </summary>
public sealed record CloudPageEvidenceRequest(
    [property: JsonPropertyName("schema_version")] int SchemaVersion,
    [property: JsonPropertyName("privacy_contract_version")] string PrivacyContractVersion,
    [property: JsonPropertyName("request_id")] string RequestId,
    [property: JsonPropertyName("idempotency_key")] string IdempotencyKey,
    [property: JsonPropertyName("operation")] CloudPageEvidenceOperation Operation,
    [property: JsonPropertyName("evidence_digest")] string EvidenceDigest,
    [property: JsonPropertyName("evidence_revision")] string EvidenceRevision,
    [property: JsonPropertyName("configured_schema_digest")] string ConfiguredSchemaDigest,
    [property: JsonPropertyName("prepared_raster_recipe_id")] string PreparedRasterRecipeId,
    [property: JsonPropertyName("expected_reader_identity_digest")] string ExpectedReaderIdentityDigest,
    [property: JsonPropertyName("declared_page_count")] int DeclaredPageCount,
    [property: JsonPropertyName("regions")] IReadOnlyList<CloudPageEvidenceRegion> Regions,
    [property: JsonPropertyName("document_types")] IReadOnlyList<CloudDocumentType> DocumentTypes);

/// <summary>
/// Outcome and SignedEnvelope are kept as raw strings, and nothing in this record parses or checks
/// the envelope.
/// </summary>
public sealed record SignedCloudOperationRetirement(
    [property: JsonPropertyName("schema_version")] int SchemaVersion,
    [property: JsonPropertyName("outcome")] string Outcome,
    [property: JsonPropertyName("signed_envelope")] string SignedEnvelope);
