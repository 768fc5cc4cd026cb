/*
 * Defines snake_case JSON wire records for a vision semantic request and a reader identity, plus
 * two attribute-free records that bundle a request with its digests and derived parts.
 */
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace ZaldaRen.CloudSemanticProtocol;

/// <summary>
/// Wire names come from JsonPropertyName, so renaming a C# property keeps the format, but editing
/// an attribute string breaks existing payloads.
/// </summary>
public sealed record CloudVisionSemanticRequest(
    [property: JsonPropertyName("schema_version")] int SchemaVersion,
    [property: JsonPropertyName("privacy_contract_version")] string PrivacyContractVersion,
    [property: JsonPropertyName("expected_reader_identity_digest")] string ExpectedReaderIdentityDigest,
    [property: JsonPropertyName("prepared_raster_recipe_id")] string PreparedRasterRecipeId,
    [property: JsonPropertyName("semantic")] CloudSemanticRequest Semantic,
    [property: JsonPropertyName("regions")] IReadOnlyList<CloudPageEvidenceRegion> Regions);

public sealed record CloudVisionSemanticReaderIdentity(
    [property: JsonPropertyName("semantic_reader")] CloudReaderIdentity SemanticReader,
    [property: JsonPropertyName("projector_sha256")] string ProjectorSha256,
    [property: JsonPropertyName("image_min_tokens")] int ImageMinTokens,
    [property: JsonPropertyName("image_max_tokens")] int ImageMaxTokens);

/// <summary>
/// Keeps the original request beside its digest and the separately validated semantic and image
/// parts.
/// </summary>
public sealed record ValidatedCloudVisionSemanticRequest(
    CloudVisionSemanticRequest Request,
    string RequestDigest,
    ValidatedCloudSemanticRequest Semantic,
    ValidatedCloudImageRegions Images);

/// <summary>
/// Carries the semantic plan, regions and both digests together as one unit.
/// </summary>
public sealed record CloudVisionSemanticExecutionPlan(
    CloudSemanticExecutionPlan SemanticPlan,
    IReadOnlyList<CloudPageEvidenceRegion> Regions,
    string RequestDigest,
    string ReaderIdentityDigest);
