/*
 * Turns request bytes into a CloudSemanticRequest only after checking that the JSON has exactly
 * the expected property names at every nested level, and turns requests back into bytes and a
 * SHA-256 hex digest. Deserialize parses the bytes twice: first into a JsonDocument that
 * ValidateExactShape walks, then through JsonSerializer with the shared ProtocolValidation.Json
 * options, so a property the serializer might ignore is rejected before binding. Serialize and
 * Digest use those same options, so the digest is computed over the serializer's output, not over
 * the bytes received. Parse and shape failures in Deserialize surface as CloudProtocolException
 * with the code invalid_request.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace ZaldaRen.CloudSemanticProtocol;

public static class CloudSemanticCanonicalJson
{
    public static CloudSemanticRequest Deserialize(ReadOnlySpan<byte> bytes)
    {
        try
        {
            // Comments and trailing commas are refused, and the depth limit is taken from the same
            // options the second, binding pass uses.
            using var document = JsonDocument.Parse(bytes.ToArray(), new JsonDocumentOptions
            {
                MaxDepth = ProtocolValidation.Json.MaxDepth,
                CommentHandling = JsonCommentHandling.Disallow,
                AllowTrailingCommas = false
            });
            // A missing, extra or duplicated property anywhere throws CloudProtocolException here,
            // which is not a JsonException and so passes through the catch below unchanged.
            ValidateExactShape(document.RootElement);
            return JsonSerializer.Deserialize<CloudSemanticRequest>(bytes, ProtocolValidation.Json)
                ?? throw new CloudProtocolException("invalid_request");
        }
        catch (JsonException)
        {
            // Malformed JSON, over-deep nesting and converter failures such as an unknown reader
            // variant string all arrive as JsonException and are collapsed to this one code.
            throw new CloudProtocolException("invalid_request");
        }
    }

    public static byte[] Serialize(CloudSemanticRequest request) =>
        JsonSerializer.SerializeToUtf8Bytes(request, ProtocolValidation.Json);

    /// <summary>
    /// Lowercase hex of SHA-256 over the Serialize output, always 64 characters; two requests that
    /// serialize to identical bytes share a digest however their incoming JSON was spaced or
    /// ordered.
    /// </summary>
    public static string Digest(CloudSemanticRequest request) =>
        Convert.ToHexString(SHA256.HashData(Serialize(request))).ToLowerInvariant();

    /// <summary>
    /// Each GetProperty call comes after an ExactObject call that has already proven the property
    /// exists, so GetProperty never fails on a missing key.
    /// </summary>
    private static void ValidateExactShape(JsonElement root)
    {
        ExactObject(root, "schema_version", "request_id",
            "idempotency_key", "operation",
            "evidence_digest", "evidence_revision",
            "expected_reader_identity_digest", "input");
        var input = root.GetProperty("input");
        if (input.ValueKind != JsonValueKind.Object) throw new CloudProtocolException("invalid_request");
        // This check is lenient: if focus is absent, not an object, or names another variant, the
        // else branch applies, and focus itself is validated strictly further down.
        if (input.TryGetProperty("focus", out var focus) &&
            focus.ValueKind == JsonValueKind.Object &&
            focus.TryGetProperty("reader_variant", out var readerVariant) &&
            readerVariant.ValueKind == JsonValueKind.String &&
            readerVariant.GetString() == "consolidate-type-vocabulary")
        {
            // Type candidates are allowed only with the type vocabulary consolidation variant.
            ExactObject(input, "declared_page_count",
                "evidence_complete", "evidence_rendering",
                "pages", "document_types",
                "focus", "type_candidates");
            ForEachArray(input.GetProperty("type_candidates"), candidate => ExactObject(candidate,
                "document_type",
                "document_subtype"));
        }
        else
        {
            ExactObject(input, "declared_page_count",
                "evidence_complete", "evidence_rendering",
                "pages", "document_types",
                "focus");
        }
        ForEachArray(input.GetProperty("pages"), page =>
        {
            ExactObject(page, "page_number", "ocr_text",
                "lines");
            ForEachArray(page.GetProperty("lines"), line =>
                ExactObject(line, "line_number", "text",
                    "left", "top",
                    "width", "height"));
        });
        ForEachArray(input.GetProperty("document_types"), type =>
        {
            ExactObject(type, "name",
                "description", "fields");
            ForEachArray(type.GetProperty("fields"), field =>
            {
                ExactObject(field, "name", "kind",
                    "required", "read_text",
                    "read_barcode", "multiple",
                    "description",
                    "reading_instruction",
                    "barcode_symbology",
                    "barcode_value_prefix",
                    "value_pattern",
                    "format_example",
                    "table_columns");
                ForEachArray(field.GetProperty("table_columns"), column =>
                    ExactObject(column, "name", "data_type",
                        "description"));
            });
        });
        string[] commonFocusProperties =
        [
            "reader_variant", "attempt",
            "selected_document_type", "allowed_document_type_names",
            "requested_field_names", "requested_table_name",
            "retry_reason_code", "document_type_is_known",
            "force_configured_document_type",
            "suppress_fields", "suppress_line_items",
            "maximum_line_item_rows"
        ];
        // Row IDs are allowed only with the indexed line-item description variant.
        focus = input.GetProperty("focus");
        if (focus.ValueKind == JsonValueKind.Object &&
            focus.TryGetProperty("reader_variant", out readerVariant) &&
            readerVariant.ValueKind == JsonValueKind.String &&
            readerVariant.GetString() == "granite-indexed-line-item-descriptions")
        {
            // Builds a new array with one extra name; without it expected_row_ids would count as
            // an unknown key and be rejected.
            commonFocusProperties = [.. commonFocusProperties, "expected_row_ids"];
        }
        ExactObject(focus, commonFocusProperties);
    }

    private static void ForEachArray(JsonElement value, Action<JsonElement> action)
    {
        if (value.ValueKind != JsonValueKind.Array) throw new CloudProtocolException("invalid_request");
        foreach (var element in value.EnumerateArray()) action(element);
    }

    /// <summary>
    /// Requires an object whose property names equal names exactly, compared ordinally. Removing
    /// each actual name from the expected set also catches duplicates: for names {a, b} and actual
    /// [a, a], the counts match at 2, the first a is removed, the second Remove fails and the call
    /// throws. For actual [a] the count check fails first.
    /// </summary>
    private static void ExactObject(JsonElement value, params string[] names)
    {
        if (value.ValueKind != JsonValueKind.Object) throw new CloudProtocolException("invalid_request");
        var expected = new HashSet<string>(names, StringComparer.Ordinal);
        var actual = value.EnumerateObject().Select(property => property.Name).ToList();
        if (actual.Count != expected.Count || actual.Any(name => !expected.Remove(name)) || expected.Count != 0)
            throw new CloudProtocolException("invalid_request");
    }
}
