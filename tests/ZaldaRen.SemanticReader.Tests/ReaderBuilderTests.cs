/*
 * Builds model requests with the semantic reader builders and checks their prompts, response
 * schemas and answer checks without calling a model. Each test has a builder describe its identity
 * from two fixed 64-character values and wraps an input in Request with that identity's digest. It
 * then calls Build, whose plan feeds ValidateModelAnswer, SerializeModelRequest, BuildCompletion
 * or MergeCompletion. Code asserts the protocol error code that a refused request throws.
 */
using System.Text.Json;
using ZaldaRen.CloudSemanticProtocol;
using ZaldaRen.SemanticReader;

namespace ZaldaRen.SemanticReader.Tests;

public class ReaderBuilderTests
{
    /// <summary>
    /// These repeated-character strings are the container and runtime values from which every
    /// identity is described.
    /// </summary>
    private static readonly string Container = new('1', 64), Runtime = new('2', 64);

    /// <summary>
    /// The request carries the digest of whichever identity is passed, so a test decides whether
    /// request and builder agree; every other field is fixed.
    /// </summary>
    private static CloudSemanticRequest Request(CloudSemanticOperation operation, CloudSemanticInput input, CloudReaderIdentity reader) => new(
        1, "6f1c2f8e-0d4b-4c8a-9b1e-2a3c4d5e6f70", "6f1c2f8e-0d4b-4c8a-9b1e-2a3c4d5e6f71", operation,
        new string('b', 64), new string('c', 64), CloudReaderIdentityDigest.Compute(reader), input);

    /// <summary>
    /// One OCR page and the candidate types Invoice and Receipt, with the focus variant chosen by
    /// the caller.
    /// </summary>
    private static CloudSemanticInput Classification(CloudSemanticReaderVariant variant) => new(
        1, true, CloudEvidenceRendering.OcrText, [new CloudEvidencePage(1, "INVOICE 42\nTotal 12.50\n", [])],
        [new CloudDocumentType("Invoice", null, []), new CloudDocumentType("Receipt", null, [])],
        new CloudSemanticFocus(variant, 1, null!, ["Invoice", "Receipt"], []));

    /// <summary>
    /// One spatial-rows page with one item line, and an Invoice type whose line-items field Items
    /// carries its own instruction and a single Description column.
    /// </summary>
    private static CloudSemanticInput LineItems() => new(
        1, true, CloudEvidenceRendering.SpatialRows, [new CloudEvidencePage(1, "Bolt    2   1.50   3.00\n", [])],
        [new CloudDocumentType("Invoice", null, [new CloudField("Items", "line-items", false, true, false, false, null,
            "Skip the deposit row.", null, null, null, null, [new CloudTableColumn("Description", "text")])])],
        new CloudSemanticFocus(CloudSemanticReaderVariant.GraniteLineItems, 1, "Invoice", ["Invoice"], [], "Items",
            null, true, false, false, false, 2));

    /// <summary>
    /// Fails unless the action throws CloudProtocolException, then compares its Code.
    /// </summary>
    private static void Code(string code, Action action) =>
        Assert.Equal(code, Assert.Throws<CloudProtocolException>(action).Code);

    [Fact]
    public void The_text_reader_builds_a_closed_classification_for_its_own_identity_only()
    {
        var builder = new ZaldaRenSemanticReaderBuilder();
        var identity = builder.DescribeIdentity(Container, Runtime);
        var plan = builder.Build(Request(CloudSemanticOperation.ClassifyAmong, Classification(CloudSemanticReaderVariant.Classification), identity), identity);
        Assert.Contains("- Invoice\n- Receipt", plan.Prompt);
        Assert.Contains("INVOICE 42\nTotal 12.50", plan.Prompt);
        Assert.Equal(CloudReaderIdentityDigest.Compute(identity), plan.ReaderIdentityDigest);
        // The documentType enum lists the candidates in order, with "None of these" added last.
        Assert.Equal("[\"Invoice\",\"Receipt\",\"None of these\"]",
            plan.ResponseFormat.GetProperty("schema").GetProperty("properties").GetProperty("documentType").GetProperty("enum").GetRawText());

        // Request and identity agree here, both built from the changed seed, so the refusal comes
        // from the builder comparing them with its own identity.
        var other = identity with { Seed = 7 };
        Code("reader_identity_mismatch", () => builder.Build(
            Request(CloudSemanticOperation.ClassifyAmong, Classification(CloudSemanticReaderVariant.Classification), other), other));
        Code("reader_variant_not_supported", () => builder.Build(
            Request(CloudSemanticOperation.ClassifyAmong, Classification(CloudSemanticReaderVariant.GraniteConfiguredClassification), identity), identity));
    }

    [Fact]
    public void The_image_reader_reads_a_page_of_line_items_and_checks_the_answer_against_its_format()
    {
        var builder = new GraniteSemanticReaderBuilder();
        var identity = builder.DescribeIdentity(Container, Runtime);
        var plan = builder.Build(Request(CloudSemanticOperation.ExtractLineItems, LineItems(), identity), identity);
        // The prompt opens with the type's line-items instruction and ends with the field's own
        // instruction.
        Assert.StartsWith("Read the individual line items on this Invoice page", plan.Prompt);
        Assert.EndsWith("Skip the deposit row.", plan.Prompt);
        var assisted = GraniteSemanticReaderBuilder.CreateOcrAssistedTableIdentity(Container, Runtime);
        // Under the OCR-assisted table identity, the prompt ends with the page's spatial rows
        // instead.
        Assert.EndsWith("Bolt    2   1.50   3.00\n",
            builder.Build(Request(CloudSemanticOperation.ExtractLineItems, LineItems(), assisted), assisted).Prompt);

        // A fenced json block is accepted. An extra sku property, a quantity given as text, and
        // three rows with every value null are each refused.
        builder.ValidateModelAnswer("```json\n{\"lineItems\":[{\"description\":\"Bolt\",\"quantity\":2,\"unitPrice\":1.5,\"amount\":3}]}\n```", plan.ResponseFormat);
        Assert.Throws<InvalidDataException>(() => builder.ValidateModelAnswer(
            "{\"lineItems\":[{\"description\":\"Bolt\",\"quantity\":2,\"unitPrice\":1.5,\"amount\":3,\"sku\":\"B1\"}]}", plan.ResponseFormat));
        Assert.Throws<InvalidDataException>(() => builder.ValidateModelAnswer(
            "{\"lineItems\":[{\"description\":\"Bolt\",\"quantity\":\"two\",\"unitPrice\":null,\"amount\":null}]}", plan.ResponseFormat));
        var row = "{\"description\":null,\"quantity\":null,\"unitPrice\":null,\"amount\":null}";
        Assert.Throws<InvalidDataException>(() => builder.ValidateModelAnswer($"{{\"lineItems\":[{row},{row},{row}]}}", plan.ResponseFormat));

        // One PNG given as base64 becomes a data URL in the first content part of the first
        // message, followed by a text part.
        using var body = JsonDocument.Parse(builder.SerializeModelRequest(plan, [("image/png", "iVBORw0K")]));
        var content = body.RootElement.GetProperty("messages")[0].GetProperty("content");
        Assert.Equal("data:image/png;base64,iVBORw0K", content[0].GetProperty("image_url").GetProperty("url").GetString());
        Assert.Equal("text", content[1].GetProperty("type").GetString());
    }

    [Fact]
    public void The_vllm_reader_names_a_single_surveyed_document()
    {
        var builder = new VllmGraniteSemanticReaderBuilder();
        var identity = builder.DescribeIdentity(Container, Runtime);
        var input = new CloudSemanticInput(1, false, CloudEvidenceRendering.OcrText, [new CloudEvidencePage(1, "PACKING SLIP\nOrder 7", [])],
            [], new CloudSemanticFocus(CloudSemanticReaderVariant.DocumentTypeSurvey, 1, null!, [], []));
        var plan = builder.Build(Request(CloudSemanticOperation.ClassifyOpen, input, identity), identity);
        // With no candidates, the survey prompt is the naming instruction, a blank line, and then
        // the page framed by DOCUMENT 1 markers.
        Assert.Equal(VllmGraniteSemanticReaderBuilder.SurveyNamingInstruction + "\n\n--- DOCUMENT 1 ---\nPACKING SLIP\nOrder 7\n--- END DOCUMENT 1 ---", plan.Prompt);
        // The plan keeps the very identity instance it was given.
        Assert.Same(identity, plan.ReaderIdentity);
        Assert.True(plan.ResponseFormat.GetProperty("schema").GetProperty("properties").TryGetProperty("documentTypes", out _));
    }

    [Fact]
    public void Schema_discovery_adds_one_cited_outcome_and_refuses_a_repeated_field()
    {
        var builder = new VllmSchemaCompletionReaderBuilder();
        var identity = builder.DescribeIdentity(Container, Runtime);
        var input = new CloudSemanticInput(1, false, CloudEvidenceRendering.OcrText,
            [new CloudEvidencePage(1, "Invoice Number 42\nBalance Due 12.50", [])], [new CloudDocumentType("Invoice", null, [])],
            new CloudSemanticFocus(CloudSemanticReaderVariant.UsefulFieldSchema, 1, "Invoice", ["Invoice"], [], null, null, true));
        var plan = builder.Build(Request(CloudSemanticOperation.DiscoverFields, input, identity), identity);
        // The completion prompt presents the page as EXAMPLE 1.
        Assert.Contains("--- EXAMPLE 1 ---\nInvoice Number 42", builder.BuildCompletion(plan)!.Prompt);

        var primary = "{\"fields\":[{\"name\":\"Invoice Number\",\"isLineItem\":false}]}";
        // The outcome cites example 1 and quotes a line of that page; the merge appends Balance
        // Due as a non-line-item field after the primary answer's Invoice Number.
        var merged = builder.MergeCompletion(plan, primary,
            "{\"outcomes\":[{\"exampleNumber\":1,\"label\":\"Balance Due\",\"value\":\"12.50\",\"evidenceText\":\"Balance Due 12.50\"}]}");
        Assert.Equal("{\"fields\":[{\"name\":\"Invoice Number\",\"isLineItem\":false},{\"name\":\"Balance Due\",\"isLineItem\":false}]}", merged);
        // The Replace inserts a second Invoice Number before the closing "]}", and an answer
        // naming a field twice is refused.
        Assert.Throws<InvalidDataException>(() => builder.ValidateModelAnswer(primary.Replace("]}", ",{\"name\":\"Invoice Number\",\"isLineItem\":false}]}"), plan.ResponseFormat));
    }
}
