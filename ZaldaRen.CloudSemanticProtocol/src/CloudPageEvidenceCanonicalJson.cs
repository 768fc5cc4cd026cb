/*
 * Produces and checks the canonical JSON form of a page-evidence request. Serialize and Digest
 * both use the ProtocolValidation.Json options, so the hashed bytes are the same bytes that get
 * serialized. Deserialize parses the raw bytes into a JsonDocument and requires every object to
 * carry exactly its expected property set. Only then does it bind to the typed request, and it
 * maps any JSON parse failure to invalid_request. The region-shape and exact-key helpers are
 * internal so other code in the assembly can reuse them.
 */
using System.Text.Json;

namespace ZaldaRen.CloudSemanticProtocol;

/// <summary>Canonical UTF-8 evidence JSON with complete public-shape validation.</summary>
public static class CloudPageEvidenceCanonicalJson
{
    public static byte[] Serialize(CloudPageEvidenceRequest request) =>
        JsonSerializer.SerializeToUtf8Bytes(request, ProtocolValidation.Json);

    /// <summary>
    /// Returns the lowercase 64-character hex SHA-256 of the Serialize output, so two requests
    /// share a digest only when their serialized bytes are identical.
    /// </summary>
    public static string Digest(CloudPageEvidenceRequest request) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Serialize(request)))
            .ToLowerInvariant();

    public static CloudPageEvidenceRequest Deserialize(ReadOnlySpan<byte> bytes)
    {
        try
        {
            // Comments and trailing commas are refused, and depth follows the serializer's own
            // limit, so the shape check and the later typed deserialization accept the same input.
            using var document = JsonDocument.Parse(
                bytes.ToArray(),
                new JsonDocumentOptions
                {
                    MaxDepth = ProtocolValidation.Json.MaxDepth,
                    CommentHandling = JsonCommentHandling.Disallow,
                    AllowTrailingCommas = false
                });
            // Runs before typed binding so that unknown, missing or duplicated keys are rejected
            // instead of being ignored or defaulted. A CloudProtocolException thrown here passes
            // through the catch below, which handles only JsonException.
            ValidateExactShape(document.RootElement);
            return JsonSerializer.Deserialize<CloudPageEvidenceRequest>(bytes, ProtocolValidation.Json)
                ?? throw new CloudProtocolException("invalid_request");
        }
        catch (JsonException)
        {
            throw new CloudProtocolException("invalid_request");
        }
    }

    private static void ValidateExactShape(JsonElement root)
    {
        Exact(root,
            "schema_version", "privacy_contract_version", "request_id", "idempotency_key",
            "operation", "evidence_digest", "evidence_revision", "configured_schema_digest",
            "prepared_raster_recipe_id", "expected_reader_identity_digest", "declared_page_count",
            "regions", "document_types");
        // GetProperty is safe on these keys only because Exact has just proven that all of them
        // exist; the same holds for the nested GetProperty calls below.
        ValidateRegionsShape(root.GetProperty("regions"));
        Each(root.GetProperty("document_types"), type =>
        {
            Exact(type, "name", "description", "fields");
            Each(type.GetProperty("fields"), field =>
            {
                Exact(field, "name", "kind", "required", "read_text", "read_barcode", "multiple", "description",
                    "reading_instruction", "barcode_symbology",
                    "barcode_value_prefix", "value_pattern", "format_example", "table_columns");
                Each(field.GetProperty("table_columns"), column => Exact(column, "name", "data_type", "description"));
            });
        });
    }

    internal static void ValidateRegionsShape(JsonElement regions)
    {
        Each(regions, region =>
        {
            Exact(region, "page_number", "region_ordinal", "region_kind", "encoding", "image_base64", "image_byte_length",
                "pixel_width", "pixel_height", "orientation_degrees", "crop", "image_sha256", "ocr_sha256",
                "geometry_sha256", "ocr_text", "words");
            var crop = region.GetProperty("crop");
            // A null crop passes the shape check; the typed validation later decides whether null
            // is allowed for the region kind.
            if (crop.ValueKind != JsonValueKind.Null)
            {
                Exact(crop, "left", "top", "width", "height");
            }

            Each(region.GetProperty("words"), word => Exact(word, "word_ordinal", "line_ordinal", "text",
                "confidence", "left", "top", "width", "height"));
        });
    }

    /// <summary>
    /// Requires a JSON array and runs the check on each element in order; an empty array passes.
    /// </summary>
    private static void Each(JsonElement value, Action<JsonElement> action)
    {
        if (value.ValueKind != JsonValueKind.Array)
        {
            throw new CloudProtocolException("invalid_request");
        }

        foreach (var element in value.EnumerateArray())
        {
            action(element);
        }
    }

    /// <summary>
    /// Fails when the value is not an object or its key set differs from names under ordinal
    /// comparison.
    /// </summary>
    internal static void Exact(JsonElement value, params string[] names)
    {
        if (value.ValueKind != JsonValueKind.Object)
        {
            throw new CloudProtocolException("invalid_request");
        }

        var expected = names.ToHashSet(StringComparer.Ordinal);
        var actual = value.EnumerateObject().Select(property => property.Name).ToList();
        // Each present key must remove one entry from the expected set, so a duplicated JSON key
        // fails on its second removal. For example, keys a,a against names a,b have equal counts,
        // but the second a finds nothing left to remove.
        if (actual.Count != expected.Count || actual.Any(name => !expected.Remove(name)) || expected.Count != 0)
        {
            throw new CloudProtocolException("invalid_request");
        }
    }
}
