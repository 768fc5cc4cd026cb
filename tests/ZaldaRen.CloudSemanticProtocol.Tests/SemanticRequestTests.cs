/*
 * Round-trips a semantic request through canonical JSON and validates it against bounds and a
 * reader identity. It then checks each refusal code. Code is shared with other tests to assert the
 * code of a thrown protocol exception.
 */
using System.Text;
using ZaldaRen.CloudSemanticProtocol;

namespace ZaldaRen.CloudSemanticProtocol.Tests;

public class SemanticRequestTests
{
    /// <summary>
    /// One reader identity serves both the request and the default validation, so only the tests
    /// that pass another value expect a mismatch.
    /// </summary>
    private static readonly string Reader = new('a', 64);

    /// <summary>
    /// The page text "INVOICE 42\n" is 11 characters and "Total 12.50\n" is 12, which gives the 23
    /// evidence characters asserted below.
    /// </summary>
    private static CloudSemanticInput Input() => new(
        1, true, CloudEvidenceRendering.OcrText,
        [new CloudEvidencePage(1, "INVOICE 42\nTotal 12.50\n", [])],
        [new CloudDocumentType("Invoice", null, []), new CloudDocumentType("Receipt", null, [])],
        new CloudSemanticFocus(CloudSemanticReaderVariant.Classification, 1, null!, ["Invoice", "Receipt"], []));

    private static CloudSemanticRequest Request(CloudSemanticInput input) => new(
        1, "6f1c2f8e-0d4b-4c8a-9b1e-2a3c4d5e6f70", "6f1c2f8e-0d4b-4c8a-9b1e-2a3c4d5e6f71",
        CloudSemanticOperation.ClassifyAmong, new string('b', 64), new string('c', 64), Reader, input);

    /// <summary>
    /// Fails unless the action throws exactly a protocol exception, then compares its code.
    /// </summary>
    internal static void Code(string code, Action action) =>
        Assert.Equal(code, Assert.Throws<CloudProtocolException>(action).Code);

    [Fact]
    public void A_request_reads_back_from_its_canonical_json_and_validates_to_its_digest()
    {
        var request = Request(Input());
        var bytes = CloudSemanticCanonicalJson.Serialize(request);
        var read = CloudSemanticCanonicalJson.Deserialize(bytes);
        // Serializing what was read gives identical bytes, so the form is canonical.
        Assert.Equal(bytes, CloudSemanticCanonicalJson.Serialize(read));
        var validated = ProtocolValidation.Validate(read, new CloudSemanticProtocolBounds(), Reader);
        Assert.Equal(CloudSemanticCanonicalJson.Digest(request), validated.RequestDigest);
        Assert.Equal(23, validated.EvidenceCharacters);

        var json = Encoding.UTF8.GetString(bytes);
        Code("invalid_request", () => CloudSemanticCanonicalJson.Deserialize(
            Encoding.UTF8.GetBytes(json.Replace("\"attempt\":1", "\"attempt\":1,\"extra\":0"))));
        Code("invalid_request", () => CloudSemanticCanonicalJson.Deserialize(
            Encoding.UTF8.GetBytes(json.Replace("\"classification\"", "\"Classification\""))));
    }

    [Fact]
    public void Validation_refuses_another_reader_a_passed_bound_and_a_variant_the_operation_does_not_take()
    {
        var input = Input();
        Code("reader_identity_mismatch", () => ProtocolValidation.Validate(Request(input), new(), new string('d', 64)));
        // 23 evidence characters exceed a maximum of 10.
        Code("request_too_large", () => ProtocolValidation.Validate(Request(input), new(MaximumEvidenceCharacters: 10), Reader));
        Code("invalid_request", () => ProtocolValidation.Validate(Request(input) with { SchemaVersion = 2 }, new(), Reader));
        Code("invalid_request", () => ProtocolValidation.Validate(
            Request(input with { Focus = input.Focus with { RequestedFieldNames = ["Total"] } }), new(), Reader));
        Code("invalid_operation_input", () => ProtocolValidation.Validate(
            Request(input with { Focus = input.Focus with { ReaderVariant = CloudSemanticReaderVariant.Discovery } }), new(), Reader));
    }
}
