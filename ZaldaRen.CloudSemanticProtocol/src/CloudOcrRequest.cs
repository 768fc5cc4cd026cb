/*
 * Defines the JSON shape of one cloud OCR request for a single page image, with snake_case wire
 * names fixed by attributes and an optional focused view that is left out of the output when
 * unset.
 */
namespace ZaldaRen.CloudSemanticProtocol;

using System.Collections.Frozen;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// The property: target puts each JSON name on the generated property, so serializing the record
/// uses these snake_case names instead of the parameter names.
/// </summary>
public sealed record CloudOcrRequest(
    [property: JsonPropertyName("schema_version")] int SchemaVersion,
    [property: JsonPropertyName("privacy_contract_version")] string PrivacyContractVersion,
    [property: JsonPropertyName("operation")] string Operation,
    [property: JsonPropertyName("request_id")] string RequestId,
    [property: JsonPropertyName("idempotency_key")] string IdempotencyKey,
    [property: JsonPropertyName("evidence_revision")] string EvidenceRevision,
    [property: JsonPropertyName("expected_reader_identity_digest")] string ExpectedReaderIdentityDigest,
    [property: JsonPropertyName("prepared_raster_recipe_id")] string PreparedRasterRecipeId,
    [property: JsonPropertyName("page_number")] int PageNumber,
    [property: JsonPropertyName("declared_page_count")] int DeclaredPageCount,
    [property: JsonPropertyName("image_base64")] string ImageBase64,
    [property: JsonPropertyName("image_byte_length")] int ImageByteLength,
    [property: JsonPropertyName("pixel_width")] int PixelWidth,
    [property: JsonPropertyName("pixel_height")] int PixelHeight,
    [property: JsonPropertyName("image_sha256")] string ImageSha256)
{
    /// <summary>
    /// Set through an initializer; when null it is dropped from written JSON rather than written as
    /// null.
    /// </summary>
    [JsonPropertyName("focused_view")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CloudOcrFocusedView? FocusedView { get; init; }
}
