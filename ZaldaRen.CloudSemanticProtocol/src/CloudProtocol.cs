/*
 * Turns raw request bodies into checked cloud OCR page requests. Deserialize caps the body size
 * and parse depth, checks the root and any focused_view key sets through
 * CloudPageEvidenceCanonicalJson.Exact, and then binds the JSON. Validate then checks the header
 * fields and the reader digest, passes the image to the shared region validator, and bounds the
 * optional focused view. It returns a digest of the re-serialized request with the byte and pixel
 * totals.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldaRen.CloudSemanticProtocol;
public sealed record CloudOcrFocusedView([property: JsonPropertyName("x")] int X, [property: JsonPropertyName("y")] int Y, [property: JsonPropertyName("width")] int Width, [property: JsonPropertyName("height")] int Height, [property: JsonPropertyName("scale")] int Scale, [property: JsonPropertyName("median_kernel")] int? MedianKernel);
public sealed record ValidatedCloudOcrRequest(CloudOcrRequest Request, string RequestDigest, int ImageBytes, long ImagePixels);

public static class CloudOcrProtocol {
    /// <summary>
    /// A 4 MiB image encodes to about 5.6 MiB of base64, which fits under the 6 MiB body cap.
    /// </summary>
    public const string Operation = "recognize-page"; public const int MaximumImageBytes = 4194304; public const long MaximumPixels = 20000000L; public const int MaximumBodyBytes = 6291456;
    public static byte[] Serialize(CloudOcrRequest request) => JsonSerializer.SerializeToUtf8Bytes(request, ProtocolValidation.Json);
    public static CloudOcrRequest Deserialize(ReadOnlySpan<byte> bytes) {
        if (bytes.Length > MaximumBodyBytes) throw new CloudProtocolException("request_too_large");
        // focused_view is optional, so its key joins the allowed root list only when present. Both
        // JsonException and a null result surface as invalid_request.
        try { using var doc = JsonDocument.Parse(bytes.ToArray(), new JsonDocumentOptions { MaxDepth = 4 }); string[] keys = ["schema_version", "privacy_contract_version", "operation", "request_id", "idempotency_key", "evidence_revision", "expected_reader_identity_digest", "prepared_raster_recipe_id", "page_number", "declared_page_count", "image_base64", "image_byte_length", "pixel_width", "pixel_height", "image_sha256"]; if (doc.RootElement.TryGetProperty("focused_view", out var fv)) { CloudPageEvidenceCanonicalJson.Exact(fv, "x", "y", "width", "height", "scale", "median_kernel"); keys = [.. keys, "focused_view"]; } CloudPageEvidenceCanonicalJson.Exact(doc.RootElement, keys); return JsonSerializer.Deserialize<CloudOcrRequest>(bytes, ProtocolValidation.Json) ?? throw new CloudProtocolException("invalid_request"); } catch (JsonException) { throw new CloudProtocolException("invalid_request"); }
    }
    public static ValidatedCloudOcrRequest Validate(CloudOcrRequest? request, string expectedReader) {
        // The recipe id must be 1 to 128 characters, with no surrounding whitespace and no control
        // characters.
        if (request is null || request.SchemaVersion != 1 || request.Operation != Operation || request.PrivacyContractVersion != "zaldaren-cloud-page-evidence-v2" || !Uuid(request.RequestId) || !Uuid(request.IdempotencyKey) || !ProtocolValidation.IsLowerHexSha256(request.EvidenceRevision) || !ProtocolValidation.IsLowerHexSha256(request.ExpectedReaderIdentityDigest) || request.PreparedRasterRecipeId is not { Length: >=1 and <=128 } || request.PreparedRasterRecipeId.Trim()!=request.PreparedRasterRecipeId || request.PreparedRasterRecipeId.Any(char.IsControl)) throw new CloudProtocolException("invalid_request");
        // FixedTimeEquals returns false when the lengths differ, and the earlier hex check rejects
        // a malformed expected value.
        if (!ProtocolValidation.IsLowerHexSha256(expectedReader) || !CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(request.ExpectedReaderIdentityDigest), Encoding.ASCII.GetBytes(expectedReader))) throw new CloudProtocolException("reader_identity_mismatch");
        // The image fields are wrapped as a single PNG prepared-page region at index 0. The shared
        // validator checks them against the declared page count and these limits.
        var prepared = CloudPageEvidenceValidation.ValidateRegions([new(request.PageNumber, 0, CloudPageRegionKind.PreparedPage, CloudPageImageEncoding.Png, request.ImageBase64, request.ImageByteLength, request.PixelWidth, request.PixelHeight, 0, null, request.ImageSha256, Sha([]), Sha("[]"u8), "", [] )], request.DeclaredPageCount, new(1, MaximumImageBytes, MaximumImageBytes, MaximumPixels, MaximumPixels, 500000, 50000, 32000, 16777216));
        // A 1000×1000 view at scale 4 derives 16,000,000 pixels, which is allowed. A 1200×1100
        // view at scale 4 derives 21,120,000 pixels and is rejected. A median kernel is allowed
        // only as 3 and only with scale 2 or 3.
        long latinPixels=prepared.ImagePixels; if (request.FocusedView is {} focus) { if (focus.X<0||focus.Y<0||focus.Width<=0||focus.Height<=0||(long)focus.X+focus.Width>request.PixelWidth||(long)focus.Y+focus.Height>request.PixelHeight||focus.Scale is < 2 or > 4||focus.MedianKernel is not null and not 3||(focus.Scale==4&&focus.MedianKernel is not null)) throw new CloudProtocolException("invalid_request"); long derived=(long)focus.Width*focus.Height*focus.Scale*focus.Scale; if (derived>MaximumPixels) throw new CloudProtocolException("request_too_large"); latinPixels=Math.Max(latinPixels,derived); }
        // The digest covers the re-serialized request, not the received bytes.
        return new(request,Sha(Serialize(request)),prepared.ImageBytes,latinPixels);
    }
    /// <summary>
    /// Format D produces lowercase output, so uppercase or braced ids fail the round-trip
    /// comparison.
    /// </summary>
    private static bool Uuid(string value)=>Guid.TryParseExact(value,"D",out var g)&&g.ToString("D").Equals(value,StringComparison.Ordinal);
    private static string Sha(ReadOnlySpan<byte> bytes)=>Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
}
public sealed record CloudOcrPoint(int X, int Y);
public sealed record CloudOcrBox(int X, int Y, int Width, int Height);
public sealed record CloudOcrLine(string Text, double Confidence, IReadOnlyList<CloudOcrPoint> Polygon);
