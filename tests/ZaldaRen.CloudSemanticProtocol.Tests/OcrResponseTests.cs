/*
 * Builds one minimal image request and round-trips it through serialize, deserialize and validate.
 * Signed response payloads are then built that echo its identifiers, digest and reader identity.
 * One payload is accepted. Others, each with one thing changed, are refused with a specific error
 * code.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZaldaRen.CloudSemanticProtocol;
using static ZaldaRen.CloudSemanticProtocol.Tests.SemanticRequestTests;

namespace ZaldaRen.CloudSemanticProtocol.Tests;

public class OcrResponseTests
{
    /// <summary>
    /// A fixed clock keeps the issue time and the freshness checks deterministic.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 12, 13, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Lowercase hex SHA-256, the form the request's image digest is given in.
    /// </summary>
    private static string Sha(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    // The PNG signature and IHDR chunk of a 100 x 50 page: all the protocol reads of an image.
    private static byte[] Png()
    {
        // Bytes after the width and height stay zero.
        var png = new byte[33];
        new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82 }.CopyTo(png, 0);
        BinaryPrimitives.WriteUInt32BigEndian(png.AsSpan(16), 100);
        BinaryPrimitives.WriteUInt32BigEndian(png.AsSpan(20), 50);
        return png;
    }

    private static ValidatedCloudOcrRequest Request()
    {
        var png = Png();
        // Declares the image as 100 x 50 with its byte length and digest, matching what Png
        // writes.
        var request = new CloudOcrRequest(1, "zaldaren-cloud-page-evidence-v2", CloudOcrProtocol.Operation,
            "6f1c2f8e-0d4b-4c8a-9b1e-2a3c4d5e6f70", "6f1c2f8e-0d4b-4c8a-9b1e-2a3c4d5e6f71", new string('c', 64),
            new string('a', 64), "raster-v1", 1, 1, Convert.ToBase64String(png), png.Length, 100, 50, Sha(png));
        // The reader identity passed to Validate is the same 64-character value as the request's,
        // so validation succeeds.
        return CloudOcrProtocol.Validate(CloudOcrProtocol.Deserialize(CloudOcrProtocol.Serialize(request)), new string('a', 64));
    }

    /// <summary>
    /// The page is 100 pixels wide. With the default width of 40, the first word spans x 1 to 41. A
    /// width of 100 makes it end at 101, past the image edge.
    /// </summary>
    private static CloudOcrSignedPayload Payload(ValidatedCloudOcrRequest expected, int wordWidth = 40) => new(
        "zaldaren-v6-cloud-ocr-response", 1, "zaldaren-cloud-page-evidence-v2", expected.Request.RequestId,
        expected.Request.IdempotencyKey, expected.RequestDigest, expected.Request.ExpectedReaderIdentityDigest, 7, Now,
        new CloudOcrPage("INVOICE 42", 0.9,
            [new CloudOcrLine("INVOICE 42", 0.9, [new(1, 1), new(60, 1), new(60, 11), new(1, 11)])],
            [new CloudOcrWord("INVOICE", 0.9, 0, new(1, 1, wordWidth, 10)), new CloudOcrWord("42", 0.8, 0, new(45, 1, 10, 10))],
            0, 1, false, new CloudOcrBlankEvidence(3, 0.1, 0, 250), 12));

    private static byte[] Json(CloudOcrSignedPayload payload) => JsonSerializer.SerializeToUtf8Bytes(payload, ProtocolValidation.Json);

    [Fact]
    public void A_signed_page_for_the_request_is_accepted()
    {
        var expected = Request();
        // 100 x 50 gives 5000 pixels.
        Assert.Equal(100L * 50, expected.ImagePixels);
        var payload = CloudOcrResponseValidation.DeserializeAuthenticatedPayload(Json(Payload(expected)));
        // Validated one minute after the payload's issue time.
        CloudOcrResponseValidation.ValidateAuthenticatedPayload(payload, expected, Now.AddMinutes(1));
        Assert.Equal("42", payload.Page.Words[1].Text);
    }

    [Fact]
    public void A_page_is_refused_for_a_wrong_schema_version_an_unasked_field_a_passed_bound_or_a_stale_issue()
    {
        var expected = Request();
        // Schema version 2 is refused as an identity mismatch, not as an invalid response.
        Code("response_identity_mismatch", () => CloudOcrResponseValidation.ValidateAuthenticatedPayload(
            Payload(expected) with { SchemaVersion = 2 }, expected, Now));
        // Injects an unknown property into the page object, so the deserializer must refuse
        // unknown members.
        var extra = Encoding.UTF8.GetString(Json(Payload(expected))).Replace("\"page\":{", "\"page\":{\"Language\":\"en\",");
        Code("invalid_response", () => CloudOcrResponseValidation.DeserializeAuthenticatedPayload(Encoding.UTF8.GetBytes(extra)));
        // The word box runs past the image width.
        Code("invalid_response", () => CloudOcrResponseValidation.ValidateAuthenticatedPayload(
            Payload(expected, wordWidth: 100), expected, Now));
        // Eleven minutes after issue the payload is refused as stale.
        Code("response_identity_mismatch", () => CloudOcrResponseValidation.ValidateAuthenticatedPayload(
            Payload(expected), expected, Now.AddMinutes(11)));
    }
}
