/*
 * Defines the JSON wire shape of a cloud semantic request: records map each property to a
 * snake_case name, and a custom converter turns the evidence rendering enum into and out of fixed
 * strings. A request carries identity and digest fields plus an input block with pages, document
 * types, focus and optional type candidates.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldaRen.CloudSemanticProtocol;

public sealed class CloudEvidenceRenderingJsonConverter : JsonConverter<CloudEvidenceRendering>
{
    public override CloudEvidenceRendering Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Only a string token is accepted; a number or null for the rendering fails with the same
        // error code as an unknown name.
        if (reader.TokenType != JsonTokenType.String)
            throw new JsonException("cloud_semantic_evidence_rendering_is_invalid");

        var value = reader.GetString();
        // Matching is exact and case-sensitive, so "OCR-TEXT" or "ocr_text" is rejected.
        return value switch
        {
            "ocr-text" => CloudEvidenceRendering.OcrText,
            "spatial-rows" => CloudEvidenceRendering.SpatialRows,
            _ => throw new JsonException("cloud_semantic_evidence_rendering_is_invalid")
        };
    }

    /// <summary>
    /// Output goes through CloudEvidenceRenderingNames.WireName, so Read accepts it back only if
    /// that returns one of the two strings matched above.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, CloudEvidenceRendering value, JsonSerializerOptions options)
        => writer.WriteStringValue(CloudEvidenceRenderingNames.WireName(value));
}

public sealed record CloudSemanticRequest(
    [property: JsonPropertyName("schema_version")] int SchemaVersion,
    [property: JsonPropertyName("request_id")] string RequestId,
    [property: JsonPropertyName("idempotency_key")] string IdempotencyKey,
    [property: JsonPropertyName("operation")] CloudSemanticOperation Operation,
    [property: JsonPropertyName("evidence_digest")] string EvidenceDigest,
    [property: JsonPropertyName("evidence_revision")] string EvidenceRevision,
    [property: JsonPropertyName("expected_reader_identity_digest")] string ExpectedReaderIdentityDigest,
    [property: JsonPropertyName("input")] CloudSemanticInput Input);

public sealed record CloudSemanticInput(
    [property: JsonPropertyName("declared_page_count")] int DeclaredPageCount,
    [property: JsonPropertyName("evidence_complete")] bool EvidenceComplete,
    [property: JsonPropertyName("evidence_rendering")] CloudEvidenceRendering EvidenceRendering,
    [property: JsonPropertyName("pages")] IReadOnlyList<CloudEvidencePage> Pages,
    [property: JsonPropertyName("document_types")] IReadOnlyList<CloudDocumentType> DocumentTypes,
    [property: JsonPropertyName("focus")] CloudSemanticFocus Focus)
{
    /// <summary>
    /// Set by init rather than the positional constructor; when null the property is left out of
    /// the JSON entirely instead of being written as null.
    /// </summary>
    [JsonPropertyName("type_candidates")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<CloudDocumentTypeCandidate>? TypeCandidates { get; init; }
}

public sealed record CloudDocumentTypeCandidate(
    [property: JsonPropertyName("document_type")] string DocumentType,
    [property: JsonPropertyName("document_subtype")] string DocumentSubtype);

public sealed record CloudEvidencePage(
    [property: JsonPropertyName("page_number")] int PageNumber,
    [property: JsonPropertyName("ocr_text")] string OcrText,
    [property: JsonPropertyName("lines")] IReadOnlyList<CloudEvidenceLine> Lines);
