/*
 * Parses, checks and digests vision semantic requests, which combine a semantic request, page
 * regions and a reader identity. Deserialize enforces a byte cap and the exact set of top-level
 * properties, then binds the JSON to CloudVisionSemanticRequest. Content rules are applied
 * separately in Validate. Validate checks the request and reader fields, matches the expected
 * reader digest, limits which reader variants go with which operations, and hands off to the
 * semantic and region validators. It then enforces shared character budgets and returns the result
 * with a SHA-256 digest of the re-serialized request. Failures are reported as
 * CloudProtocolException codes.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldaRen.CloudSemanticProtocol;

/// <summary>
/// JsonPropertyName fixes each wire name, so the snake_case names do not depend on the serializer's
/// naming policy.
/// </summary>
public sealed record CloudVisionSemanticSignedPayload(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("schema_version")] int SchemaVersion,
    [property: JsonPropertyName("privacy_contract_version")] string PrivacyContractVersion,
    [property: JsonPropertyName("request_digest")] string RequestDigest,
    [property: JsonPropertyName("reader_identity_digest")] string ReaderIdentityDigest,
    [property: JsonPropertyName("reader_identity")] CloudVisionSemanticReaderIdentity ReaderIdentity,
    [property: JsonPropertyName("prepared_raster_recipe_id")] string PreparedRasterRecipeId,
    [property: JsonPropertyName("source_evidence")] IReadOnlyList<CloudPageEvidenceSourceIdentity> SourceEvidence,
    [property: JsonPropertyName("semantic_response")] CloudSignedEnvelopePayload SemanticResponse);

public static class CloudVisionSemanticProtocol
{
    /// <summary>
    /// 24 MiB (25,165,824 bytes), applied both to the incoming bytes and to the re-serialized
    /// request.
    /// </summary>
    private const int MaximumRequestBytes = 24 * 1024 * 1024;

    /// <summary>
    /// The reader digest hashes the JSON produced with ProtocolValidation.Json, so any change to
    /// those options or to the identity's properties changes every digest.
    /// </summary>
    public static string ReaderDigest(CloudVisionSemanticReaderIdentity reader)
        => Digest(JsonSerializer.SerializeToUtf8Bytes(reader, ProtocolValidation.Json));

    public static byte[] Serialize(CloudVisionSemanticRequest request)
        => JsonSerializer.SerializeToUtf8Bytes(request, ProtocolValidation.Json);

    public static CloudVisionSemanticRequest Deserialize(ReadOnlySpan<byte> bytes)
    {
        // Checked before ToArray so oversized input is rejected without being copied.
        if (bytes.Length > MaximumRequestBytes) throw new CloudProtocolException("request_too_large");
        try
        {
            using var document = JsonDocument.Parse(bytes.ToArray(), new JsonDocumentOptions { MaxDepth = ProtocolValidation.Json.MaxDepth });
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) throw new CloudProtocolException("invalid_request");
            var names = new HashSet<string>(StringComparer.Ordinal)
            {
                "schema_version", "privacy_contract_version", "expected_reader_identity_digest",
                "prepared_raster_recipe_id", "semantic", "regions"
            };
            // Remove returns false for an unknown name and for a repeated one, so both extra and
            // duplicate properties are rejected.
            foreach (var property in root.EnumerateObject()) if (!names.Remove(property.Name)) throw new CloudProtocolException("invalid_request");
            // Anything left in the set is a required property that was absent; this also ensures
            // the GetProperty calls below cannot miss.
            if (names.Count != 0) throw new CloudProtocolException("invalid_request");
            CloudPageEvidenceCanonicalJson.ValidateRegionsShape(root.GetProperty("regions"));
            // The result is discarded; the call runs only for the checks it performs on the
            // semantic part.
            CloudSemanticCanonicalJson.Deserialize(Encoding.UTF8.GetBytes(root.GetProperty("semantic").GetRawText()));
            return JsonSerializer.Deserialize<CloudVisionSemanticRequest>(bytes, ProtocolValidation.Json) ?? throw new CloudProtocolException("invalid_request");
        }
        catch (JsonException) { throw new CloudProtocolException("invalid_request"); }
    }

    public static ValidatedCloudVisionSemanticRequest Validate(
        CloudVisionSemanticRequest request,
        CloudVisionSemanticReaderIdentity reader,
        CloudSemanticProtocolBounds semanticBounds,
        CloudPageEvidenceBounds imageBounds)
    {
        // The recipe id must be 1 to 128 characters, with no leading or trailing whitespace and no
        // control characters.
        if (request is null || request.SchemaVersion != 2
            || request.PrivacyContractVersion != "zaldaren-cloud-page-evidence-v2" || request.Semantic?.Input is null
            || request.Regions is null || request.PreparedRasterRecipeId is null
            || request.PreparedRasterRecipeId.Length is < 1 or > 128
            || request.PreparedRasterRecipeId.Trim() != request.PreparedRasterRecipeId
            || request.PreparedRasterRecipeId.Any(char.IsControl))
            throw new CloudProtocolException("invalid_request");
        // An ImageMaxTokens of 0 skips the range check. For example, min 256 with max 0 passes,
        // while min 256 with max 128 fails.
        if (reader is null || reader.SemanticReader is null || !ProtocolValidation.IsLowerHexSha256(reader.ProjectorSha256)
            || reader.ImageMinTokens is < 1 or > 8192
            || (reader.ImageMaxTokens != 0 && (reader.ImageMaxTokens < reader.ImageMinTokens || reader.ImageMaxTokens > 8192)))
            throw new CloudProtocolException("reader_identity_mismatch");
        if (!ProtocolValidation.IsLowerHexSha256(request.ExpectedReaderIdentityDigest)
            || request.ExpectedReaderIdentityDigest != ReaderDigest(reader))
            throw new CloudProtocolException("reader_identity_mismatch");
        // For this one model id, each of the four listed operations requires a matching
        // Focus.ReaderVariant. A null Focus gives a null variant and is rejected. Other operations
        // are not constrained here.
        if (reader.SemanticReader.ModelId == "granite-vision-4.1-4b"
                && !((request.Semantic.Operation, request.Semantic.Input.Focus?.ReaderVariant) is
                    (CloudSemanticOperation.ClassifyOpen, CloudSemanticReaderVariant.Classification or CloudSemanticReaderVariant.ClassificationKnownOrNew)
                    or (CloudSemanticOperation.ClassifyAmong, CloudSemanticReaderVariant.Classification or CloudSemanticReaderVariant.GraniteConfiguredClassification)
                    or (CloudSemanticOperation.DiscoverFields, CloudSemanticReaderVariant.Discovery)
                    or (CloudSemanticOperation.UnderstandConfiguredDocument, CloudSemanticReaderVariant.ConfiguredDocument))
            && request.Semantic.Operation is
                (CloudSemanticOperation.ClassifyOpen or CloudSemanticOperation.ClassifyAmong
                    or CloudSemanticOperation.DiscoverFields or CloudSemanticOperation.UnderstandConfiguredDocument))
            throw new CloudProtocolException("invalid_operation_input");
        // The semantic part is checked against a digest of the semantic reader alone, not the full
        // reader identity.
        var semantic = ProtocolValidation.Validate(request.Semantic, semanticBounds, CloudReaderIdentityDigest.Compute(reader.SemanticReader));
        var regions = CloudPageEvidenceValidation.ValidateRegions(request.Regions, request.Semantic.Input.DeclaredPageCount, imageBounds);
        // The long cast keeps the sum from overflowing int. Evidence and region OCR characters
        // share one MaximumOcrCharacters budget.
        if ((long)semantic.EvidenceCharacters + regions.OcrCharacters > imageBounds.MaximumOcrCharacters
            || semantic.SchemaCharacters > imageBounds.MaximumSchemaCharacters)
            throw new CloudProtocolException("request_too_large");
        // The digest covers this re-serialized form, not the received bytes. The size is checked
        // again because the two can differ in length.
        var bytes = Serialize(request);
        if (bytes.Length > MaximumRequestBytes) throw new CloudProtocolException("request_too_large");
        return new ValidatedCloudVisionSemanticRequest(request, Digest(bytes), semantic, regions);
    }

    /// <summary>
    /// Produces 64 lowercase hex characters.
    /// </summary>
    private static string Digest(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
}

public sealed record ValidatedCloudSemanticRequest(
    CloudSemanticRequest Request,
    string RequestDigest,
    int EvidenceCharacters,
    int SchemaCharacters,
    int LineCount)
{
}
