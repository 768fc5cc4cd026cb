/*
 * Turns a semantic reading request into an execution plan: a prompt text, a JSON-schema response
 * format, the reader identity with its digest, and the seed, token limit and temperature. Build
 * first rejects four variants, then checks the supplied identity against the constants declared
 * here and validates the request. It then picks a prompt and a matching schema, either from
 * BuildExampleQuestion or from two switches keyed on the operation. BuildVision validates the page
 * regions first and then reuses Build for the semantic part. CreateIdentity and ValidateIdentity
 * read the same constants, so an identity made here passes the check as long as its container and
 * runtime hashes are lowercase hex.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZaldaRen.CloudSemanticProtocol;

namespace ZaldaRen.SemanticReader;

/// <summary>
/// One stateless instance serves both builder interfaces. Every member reads only constants, the
/// shared static serializer options and static helpers, so one builder can be used for any number
/// of calls.
/// </summary>
public sealed class ZaldaRenSemanticReaderBuilder :
    ICloudVisionSemanticProtocolBuilder,
    ICloudSemanticProtocolBuilder
{
    /// <summary>
    /// CreateIdentity copies the model, quantization and runtime names into every identity, and
    /// ValidateIdentity compares them exactly. Changing any of them makes identities created before
    /// the change fail with reader_identity_mismatch.
    /// </summary>
    public const string ModelId = "nuextract-3-4b";
    public const string ModelSha256 = "123abacbcec47f574f5fed8640a650c2092bd7d7207d043148b11056bd5b771f";
    public const string Quantization = "Q4_K_M";
    public const string RuntimeId = "llama.cpp-b10091";
    /// <summary>
    /// The digest is taken over this fixed label string, not over the prompt text itself, so
    /// editing a prompt does not change it; the label (for example the "-v9" suffix) has to be
    /// bumped by hand for readers to see the change.
    /// </summary>
    public static readonly string PromptSha256 = Digest(
        "cpv6-semantic-reader-prompts-v9|classification|classification-known-or-new-v1|" +
        "discovery|residual-discovery-v1|configured-document|scalar-template|line-items-description-code-contrast-v2|" +
        "line-items-printed-signs-v2|focused-line-items-printed-signs-v2|line-item-descriptions-fixed-rows-v1|malformed-retry-v1|document-type-survey-v1|" +
        "useful-field-schema-v1|repeating-record-check-v1|consolidate-type-vocabulary-v1|compact-scalars-v1|table-reading-instruction-v1");
    /// <summary>
    /// Like the other digests here, this hashes only a label. Its first segment equals GrammarId,
    /// but the two are separate literals, so changing one leaves the other untouched.
    /// </summary>
    public static readonly string GrammarSha256 = Digest(
        "llama-json-schema-constrained-v1|response-format-json-schema");
    /// <summary>
    /// Like PromptSha256, this hashes a label list rather than the generated schemas, so any change
    /// to a response format must be reflected by editing the labels here.
    /// </summary>
    public static readonly string SchemaSha256 = Digest(
        "cpv6-semantic-reader-response-schemas-v4|classification|" +
        "classification-known-or-new-open-string-v1|discovery|configured-document|scalar-template|line-items|" +
        "line-item-descriptions-fixed-rows-v1|document-type-survey-v1|" +
        "useful-field-schema-v1|repeating-record-check-v1|consolidate-type-vocabulary-v1|compact-scalars-v1");
    /// <summary>
    /// The flag values listed here must agree with the constants below: attempts=2 matches the
    /// retry on Attempt == 2, max-fields=12 matches DiscoveryScalarFieldBound, and max-rows=96
    /// matches LineItemAnswerBound.
    /// </summary>
    public static readonly string AnswerShapingFlagsSha256 = Digest(
        "cpv6-semantic-answer-flags-v2|no-reasoning|cache-prompt|text-only-cloud|" +
        "attempts=2|max-fields=12|max-rows=96|fixed-description-rows=1..96");
    /// <summary>
    /// PromptId, GrammarId and SchemaId repeat the first segment of the matching digest label.
    /// ValidateIdentity checks both the ID and the digest, so a label bump that leaves the ID alone
    /// still changes the digest and still rejects older identities.
    /// </summary>
    public const string PromptId = "cpv6-semantic-reader-prompts-v9";
    public const string GrammarId = "llama-json-schema-constrained-v1";
    public const string SchemaId = "cpv6-semantic-reader-response-schemas-v4";
    /// <summary>
    /// SamplerId, Seed, MaximumOutputTokens and Temperature go into the identity and into every
    /// plan Build returns. The plan's sampling settings are therefore always the ones the identity
    /// was checked against.
    /// </summary>
    public const string SamplerId = "cpv6-nuextract-deterministic-v1";
    public const int Seed = 1337;
    public const int MaximumOutputTokens = 8192;
    /// <summary>
    /// ValidateIdentity compares Temperature with !=, so an identity must carry exactly 0.0;
    /// negative zero also compares equal.
    /// </summary>
    public const double Temperature = 0.0;
    /// <summary>
    /// The discovery prompts quote this value in their "up to N" wording, and the discovery fields
    /// array uses it as maxItems. With 12, the model is both told and constrained to return at most
    /// 12 fields.
    /// </summary>
    public const int DiscoveryScalarFieldBound = 12;
    public const int LineItemAnswerBound = 96;
    /// <summary>
    /// This is the maxLength of every nullable string built in the configured, scalar-template,
    /// line-item, description and discovery schemas, field values and evidenceText included. The
    /// compact-scalar schema sets no maxLength.
    /// </summary>
    public const int LineItemDescriptionCharacterBound = 360;
    /// <summary>
    /// The raw string starts with a line break, so when Build appends it the retry note begins on
    /// its own line after the closing evidence marker.
    /// </summary>
    public const string MalformedRetrySuffix = """

        The previous response was malformed or truncated. Return complete valid JSON and keep every evidenceText as short as possible.
        """;
    /// <summary>
    /// BuildLineItemPromptText and BuildFocusedLineItems both use this text, so both line-item
    /// prompts give the same sign rule. The matching schemas accept numbers, so a parenthesized
    /// printed amount has to come back as a negative JSON number.
    /// </summary>
    private const string PrintedNumericSigns =
        "For example, a printed amount (123.45) must be returned as -123.45, not 123.45. " +
        "Preserve each printed numeric sign: parentheses around a number or a trailing minus mean negative. " +
        "Copy each cell independently; do not recalculate its amount from quantity and unit price.";
    /// <summary>
    /// Web defaults give camelCase property names. WriteIndented false keeps the serialized types
    /// JSON on one line inside the prompt. These options serve the configured prompt and Json,
    /// which builds the response formats outside BuildExampleQuestion.
    /// </summary>
    private static readonly JsonSerializerOptions PromptJson = new(JsonSerializerDefaults.Web)
    { WriteIndented = false };

    /// <summary>
    /// The steps run in a fixed order: argument checks, variant rejection, identity check, digest,
    /// request validation, then prompt and schema selection. Each rejection throws
    /// ArgumentNullException or CloudProtocolException with a short code, and no plan is returned.
    /// </summary>
    public CloudSemanticExecutionPlan Build(
        CloudSemanticRequest request,
        CloudReaderIdentity readerIdentity)
    {
        // Nulls are checked first because every later step dereferences request.Input or the
        // identity's fields.
        if (request is null) throw new ArgumentNullException(nameof(request));
        if (readerIdentity is null) throw new ArgumentNullException(nameof(readerIdentity));

        // These variants are turned away before identity or request validation runs, so an
        // unsupported variant is reported as such even when the identity is also wrong.
        if (request.Input.Focus.ReaderVariant is CloudSemanticReaderVariant
            .GraniteConfiguredClassification or
            CloudSemanticReaderVariant.GraniteScalarTemplate or
            CloudSemanticReaderVariant.GraniteLineItems or
            CloudSemanticReaderVariant.GraniteIndexedLineItemDescriptions)
        {
            throw new CloudProtocolException("reader_variant_not_supported");
        }
        // The identity is checked against this builder's constants before its digest is computed,
        // so a plan is only ever produced for the exact model, quantization, runtime, prompt,
        // schema and sampler fixed here.
        ValidateIdentity(readerIdentity);
        // The digest is computed once and used both for request validation and in the returned
        // plan, so the two always refer to the same identity.
        var readerDigest = CloudReaderIdentityDigest.Compute(readerIdentity);
        // The four bounds are fixed literals. BuildVision passes the same four values to its own
        // validation call.
        ProtocolValidation.Validate(request,
            new CloudSemanticProtocolBounds(32, 750_000, 10_000, 128_000),
            readerDigest);
        // This runs for every request before the operation is considered. For the CompactScalars
        // variant it already calls SelectedType, so an unmatched selected type throws here.
        var exampleQuestion = BuildExampleQuestion(request.Input);
        // An example-question variant supplies both the prompt and its schema, so when it returns
        // a value the operation switch here and the response-format switch below are both
        // bypassed.
        var prompt = exampleQuestion?.Text ?? request.Operation switch
        {
            CloudSemanticOperation.ClassifyOpen =>
                request.Input.Focus.ReaderVariant == CloudSemanticReaderVariant.ClassificationKnownOrNew
                    ? BuildKnownOrNewClassification(request.Input)
                    : BuildOpenClassification(request.Input),
            CloudSemanticOperation.ClassifyAmong => BuildClosedClassification(request.Input),
            CloudSemanticOperation.DiscoverFields => BuildDiscoveryPrompt(request.Input),
            CloudSemanticOperation.UnderstandConfiguredDocument => BuildConfigured(request.Input),
            CloudSemanticOperation.ExtractConfiguredScalars => BuildScalarTemplate(request.Input),
            CloudSemanticOperation.ExtractLineItems => BuildLineItems(request.Input),
            CloudSemanticOperation.RetryFocusedLineItems =>
                BuildFocusedLineItems(request.Input),
            CloudSemanticOperation.ExtractLineItemDescriptions =>
                BuildLineItemDescriptions(request.Input),
            _ => throw new CloudProtocolException("operation_not_allowed")
        };
        // Line endings are normalized to "\n" so the same request gives byte-identical prompt text
        // whatever platform built the raw-string templates.
        var normalizedPrompt = prompt.ReplaceLineEndings("\n");
        // Only the second attempt gets the retry suffix; any other attempt number, including 3 or
        // higher, is sent with the plain prompt.
        if (request.Input.Focus.Attempt == 2) normalizedPrompt += MalformedRetrySuffix;
        // This switch must pair each operation with the schema that matches the prompt chosen
        // above. ClassifyOpen uses the same open schema whether it took the known-or-new
        // prompt or the plain open prompt.
        var responseFormat = exampleQuestion?.ResponseFormat ?? request.Operation switch
        {
            CloudSemanticOperation.ClassifyOpen => OpenClassificationResponseFormat(),
            CloudSemanticOperation.ClassifyAmong => ClosedClassificationResponseFormat(
                request.Input.Focus.AllowedDocumentTypeNames),
            CloudSemanticOperation.DiscoverFields => DiscoveryResponseFormat(),
            CloudSemanticOperation.UnderstandConfiguredDocument => ConfiguredResponseFormat(request.Input),
            CloudSemanticOperation.ExtractConfiguredScalars => ScalarTemplateResponseFormat(request.Input),
            CloudSemanticOperation.ExtractLineItems or CloudSemanticOperation.RetryFocusedLineItems =>
                LineItemResponseFormat(request.Input.Focus.MaximumLineItemRows!.Value),
            CloudSemanticOperation.ExtractLineItemDescriptions =>
                LineItemDescriptionResponseFormat(request.Input.Focus.MaximumLineItemRows!.Value),
            _ => throw new CloudProtocolException("operation_not_allowed")
        };
        // The plan carries the normalized prompt with any retry suffix, the chosen response
        // format, the identity exactly as passed in, its digest, and the fixed token limit, seed
        // and temperature. This builder always passes null as the third argument.
        return new CloudSemanticExecutionPlan(
            normalizedPrompt,
            responseFormat,
            null,
            readerIdentity,
            readerDigest,
            MaximumOutputTokens,
            Seed,
            Temperature);
    }

    /// <summary>
    /// No null checks are made here. The arguments go straight to
    /// CloudVisionSemanticProtocol.Validate, which receives the same text bounds Build uses and a
    /// second set of page-evidence bounds.
    /// </summary>
    public CloudVisionSemanticExecutionPlan BuildVision(
        CloudVisionSemanticRequest request,
        CloudVisionSemanticReaderIdentity readerIdentity)
    {
        var validated = CloudVisionSemanticProtocol.Validate(
            request,
            readerIdentity,
            new CloudSemanticProtocolBounds(32, 750_000, 10_000, 128_000),
            new CloudPageEvidenceBounds(8, 16_777_216, 4_194_304, 50_000_000L, 20_000_000L, 500_000, 50_000, 32_000, 16_777_216));
        // The semantic part is built through Build, so the vision path inherits the same variant
        // rejection, identity check and prompt selection; validation of regions and pages happens
        // first.
        var semanticPlan = Build(request.Semantic, readerIdentity.SemanticReader);
        // ToArray puts the regions into a new array held by the plan. The request digest comes
        // from the vision validation. The reader digest is computed from the whole vision
        // identity, not from the semantic identity Build used.
        return new CloudVisionSemanticExecutionPlan(
            semanticPlan,
            request.Regions.ToArray(),
            validated.RequestDigest,
            CloudVisionSemanticProtocol.ReaderDigest(readerIdentity));
    }

    /// <summary>
    /// Any change to a constant passed here must still satisfy ValidateIdentity, which compares the
    /// identity against these same constants; an identity made by an older build is rejected as a
    /// mismatch.
    /// </summary>
    public static CloudReaderIdentity CreateIdentity(
        string containerSha256,
        string runtimeSha256) =>
        new(
            containerSha256,
            ModelId,
            ModelSha256,
            Quantization,
            RuntimeId,
            runtimeSha256,
            PromptId,
            PromptSha256,
            GrammarId,
            GrammarSha256,
            SchemaId,
            SchemaSha256,
            SamplerId,
            Seed,
            MaximumOutputTokens,
            Temperature,
            AnswerShapingFlagsSha256);

    /// <summary>
    /// This instance form of CreateIdentity gives identical output. The container and runtime
    /// hashes pass through unchecked here and are only checked when Build validates the identity.
    /// </summary>
    public CloudReaderIdentity DescribeIdentity(
        string containerSha256,
        string runtimeSha256) =>
        CreateIdentity(containerSha256, runtimeSha256);

    /// <summary>
    /// Every field is compared exactly, including Temperature by floating-point equality. The
    /// container and runtime hashes are not fixed values and are only checked for being lowercase
    /// hex SHA-256.
    /// </summary>
    private static void ValidateIdentity(CloudReaderIdentity identity)
    {
        // Every comparison must pass. All failures share the reader_identity_mismatch code, so the
        // exception does not say which field differed.
        if (identity.ModelId != ModelId ||
            identity.ModelSha256 != ModelSha256 ||
            identity.Quantization != Quantization ||
            identity.RuntimeId != RuntimeId ||
            identity.PromptId != PromptId ||
            identity.PromptSha256 != PromptSha256 ||
            identity.GrammarId != GrammarId ||
            identity.GrammarSha256 != GrammarSha256 ||
            identity.SchemaId != SchemaId ||
            identity.SchemaSha256 != SchemaSha256 ||
            identity.SamplerId != SamplerId ||
            identity.Seed != Seed ||
            identity.MaxOutputTokens != MaximumOutputTokens ||
            identity.Temperature != Temperature ||
            identity.AnswerShapingFlagsSha256 != AnswerShapingFlagsSha256 ||
            !ProtocolValidation.IsLowerHexSha256(identity.ContainerSha256) ||
            !ProtocolValidation.IsLowerHexSha256(identity.RuntimeSha256))
            throw new CloudProtocolException("reader_identity_mismatch");
    }

    /// <summary>
    /// In a $$ raw string single braces are literal and {{...}} is an interpolation hole, which
    /// lets the other prompts write JSON shapes inline. Build pairs this prompt with
    /// OpenClassificationResponseFormat, whose 60-character limit is the only constraint on the
    /// answer.
    /// </summary>
    private static string BuildOpenClassification(CloudSemanticInput input) =>
       $$"""
        What kind of business document is this? Answer with the kind only, singular and in title case. Any industry's established kind is valid. When the document prints its own kind as a title, use exactly that. Never name a company, product, or form number.

        --- DOCUMENT ---
        {{Evidence(input)}}
        --- END ---
        """;

    private static string BuildClosedClassification(CloudSemanticInput input)
    {
        // Each allowed name becomes a "- name" line. The same list plus "None of these" forms the
        // enum in ClosedClassificationResponseFormat, so the model can only answer with these
        // strings. An empty list leaves "None of these" as the only choice.
        var candidates = string.Join("\n",
            input.Focus.AllowedDocumentTypeNames.Select(candidate => $"- {candidate}"));
        return $$"""
        Which of these kinds is this document? Answer with one of them exactly as written, or with "None of these" if it is genuinely none of them.

        {{candidates}}

        --- DOCUMENT ---
        {{Evidence(input)}}
        --- END ---
        """;
    }

    private static string BuildKnownOrNewClassification(CloudSemanticInput input)
    {
        // Known kinds are listed as in the closed prompt, but Build pairs this prompt with the
        // open schema. They are suggestions only, and any string of up to 60 characters is
        // accepted.
        var candidates = string.Join("\n",
            input.Focus.AllowedDocumentTypeNames.Select(candidate => $"- {candidate}"));
        return $$"""
        Decide the kind of this business document. If it is one of the known kinds below, answer with that kind exactly as written. If none matches, answer with the document's established kind, singular and in title case. When the document prints its own kind as a title, use exactly that. Never name a company, product, or form number.

        KNOWN KINDS
        {{candidates}}

        --- DOCUMENT ---
        {{Evidence(input)}}
        --- END ---
        """;
    }

    /// <summary>
    /// Only the retry reason "residual-fields-v1" switches to the residual pass; any other code, or
    /// none, gives the initial discovery prompt.
    /// </summary>
    public static string BuildDiscoveryPrompt(CloudSemanticInput input) =>
        input.Focus.RetryReasonCode == "residual-fields-v1"
            ? BuildResidualDiscovery(input)
            : BuildInitialDiscovery(input);

    /// <summary>
    /// EvidenceComplete only changes the label line before the OCR block, telling the model whether
    /// it sees the whole document or a bounded sample. Evidence supplies the text itself in both
    /// cases.
    /// </summary>
    private static string BuildInitialDiscovery(CloudSemanticInput input) =>
       $$"""
        Identify the complete document's broad business type without a configured type list, then propose only the most useful recurring indexing fields for documents of that type. Return JSON exactly matching the supplied schema.

        Use a concise singular business type that can be reused across many issuers and layouts, such as Invoice, Purchase Order, Credit Memo, Vendor Statement, Receipt, Check, Contract, or Correspondence. Never put a vendor, customer, campaign, product, or form number in the type name. Prefer an established broad type over inventing a near-synonym.

        Propose up to {{DiscoveryScalarFieldBound}} of the most useful recurring indexing fields. Balance identity and context fields with stable outcome fields such as totals, balances, due amounts, and statuses; do not omit an outcome merely because identity or context fields appear first. A field must represent a stable semantic role that would make sense on every document assigned to this type, not one-off prose. Repeating table columns and row cells such as Item, Description, Quantity, Unit Price, and line Amount are not scalar fields; report the table through hasLineItems and do not repeat its rows in fields. Use concise canonical names such as Invoice Number, Invoice Date, Vendor, Purchase Order Number, Total, Account Number, or Check Number. Give each field one of these kinds: text, identifier, date, currency, number, postal-address, phone, email, barcode. Use currency for a monetary amount such as Total, Amount Due, Balance Due, Tax, Price, or Subtotal even when the page omits a currency symbol; use number only for a non-monetary count or measurement. Return the exact visible value and shortest exact supporting evidence when present. Use null rather than guessing. Set hasLineItems only when the document contains a genuine repeating item or transaction table that an operator would index.

        Leading spaces preserve layout and | separates OCR segments aligned in one printed row. They are layout aids, not printed characters.

        PP-OCRv6 transcription{{(input.EvidenceComplete ? " (complete document evidence)" : " (bounded representative evidence from the complete document)")}}:
        --- OCR ---
        {{Evidence(input)}}
        --- END OCR ---
        """;

    private static string BuildResidualDiscovery(CloudSemanticInput input)
    {
        // Single() throws unless exactly one document type is supplied, so a residual discovery
        // pass requires the type to have been settled to one entry beforehand.
        var settled = input.DocumentTypes.Single();
        // A field named Total with no description becomes "- Total [semantic role: Total]". When a
        // description is present it replaces the name inside the brackets.
        var proposedRoles = string.Join("\n", settled.Fields.Select(field =>
            $"- {field.Name} [semantic role: {field.Description ?? field.Name}]"));
        // The settled name is JSON-serialized so that it appears quoted and escaped, keeping
        // quotes or newlines in the name from breaking the prompt text.
        return $$"""
        The document type is already settled as {{JsonSerializer.Serialize(settled.Name, PromptJson)}}. Do not classify it again. Find only additional useful recurring scalar indexing fields for this type and return JSON exactly matching the supplied schema.

        The first discovery pass already proposed every semantic role below. Do not return one of these fields again, an alternate spelling of it, or a broader/narrower alias of it:
        {{proposedRoles}}

        Propose up to {{DiscoveryScalarFieldBound}} additional stable scalar roles that would be useful across documents of this type. Prefer meaningful business outcomes and identifiers the first pass could not fit. Repeating table columns, row cells, and line-item values are not scalar fields. Return the settled document type exactly, set hasLineItems to false, and use only these kinds: text, identifier, date, currency, number, postal-address, phone, email, barcode. Return the exact visible value and shortest exact supporting evidence when present. Use null rather than guessing. Returning no fields is valid when there is no additional recurring role.

        Leading spaces preserve layout and | separates OCR segments aligned in one printed row. They are layout aids, not printed characters.

        PP-OCRv6 transcription{{(input.EvidenceComplete ? " (complete document evidence)" : " (bounded representative evidence from the complete document)")}}:
        --- OCR ---
        {{Evidence(input)}}
        --- END OCR ---
        """;
    }

    /// <summary>
    /// The opening sentence has three outcomes. A known type wins over ForceConfiguredDocumentType,
    /// a forced type forbids Unknown, and only the remaining case allows Unknown.
    /// ConfiguredResponseFormat tests the same two flags, so this sentence and the enum of allowed
    /// type names agree.
    /// </summary>
    private static string BuildConfigured(CloudSemanticInput input)
    {
        var focus = input.Focus;
        // Every configured type is embedded with all of its field settings, using the web defaults
        // (camelCase names), so the model sees the same property names the prompt text refers to,
        // such as readingInstruction.
        var types = JsonSerializer.Serialize(
            input.DocumentTypes.Select(PromptType.From).ToList(),
            PromptJson);
        // The guidance paragraph follows EvidenceRendering. SpatialRows gets the text about
        // space-separated columns starting at the left margin, and every other rendering gets the
        // text about leading indentation and | separators.
        return $$"""
        {{(focus.DocumentTypeIsKnown
            ? "The supplied document type has already been selected by the independent whole-document classifier. Preserve that configured type exactly and extract only its owned fields."
            : (focus.ForceConfiguredDocumentType
                ? "Identify this complete document as exactly one of the configured document types below. Make the best supported choice from that closed list; do not return Unknown. Then extract only the fields owned by the selected type."
                : "First identify this complete document as exactly one of the configured document types below. Then extract only the fields owned by that selected type. If no configured type is supported by the document, use \"Unknown\" and return no fields or line items."))}} Return only JSON with exactly this shape:
        {"documentType":{"value":string|null},"fields":[{"name":string,"value":string|null}],"lineItems":[{"description":string|null,"quantity":number|null,"unitPrice":number|null,"amount":number|null}]}

        Configured document types and their owned fields: {{types}}
        Use each configured description as the authoritative semantic definition. When a field carries a readingInstruction, follow it exactly: it was written from corrections a person made to this job and overrides your own judgement about where that value is and how much of it to return. Preserve the selected document type name and every selected field name exactly as configured. Include one field entry for every single-valued field belonging to the selected type except fields whose kind is line-items. When a configured field has Multiple true, return a separate field entry with the same configured name for every distinct supported value, in document order; never concatenate those values into one string. Return lineItems only when the selected type contains a line-items field; otherwise return an empty array.

        Classify by the document's business purpose and complete substantive content, not by its largest printed heading alone. Generic headings such as INVOICE, STATEMENT, FORM, REPORT, or APPLICATION can appear on documents owned by a more specialized configured workflow. When a generic configured type and a specialized configured type overlap, select the specialized type only when its distinctive parties, identifiers, terminology, periods, or table columns are supported across the document. Otherwise select the generic type.

        The vendor is the seller, issuer, station, service provider, or organization sending the bill. The customer is the party being billed, commonly labeled Bill To, Client, Advertiser, Agency, or Recipient. Do not reverse these roles based merely on which address block is larger. When a configured name or address asks for a complete party block, include every printed person, organization, and address line belonging to that block. Transcribe names and identifiers exactly as printed; do not silently correct spelling.

        Preserve identifiers exactly. Normalize dates to YYYY-MM-DD only when unambiguous. Return monetary values without currency symbols or thousands separators. A line item is one billable product or service charge. Create a row only when the row has its own printed extended amount, or when an explicit quantity and unit price identify the charge. An indented zero-price option beneath a priced package is a modifier belonging to the priced parent row, not another billable row. Repeated schedule dates, broadcast times, service occurrences, serial numbers, legal clauses, and other subordinate detail belong to their parent charge and are not separate line items. Do not return subtotal, tax, total, amount due, or payment rows as line items. Keep wrapped descriptions and billable rows together and include every line item in document order. For line items, description contains only the product or service description; do not append SKU/ID, service period, quantity phrases, or neighboring numeric columns. Quantity may come from phrases such as "Quantity: 1 User". Amount is the extended line subtotal printed for that row; do not substitute the invoice total. UnitPrice is null when the document does not print enough information to identify it without calculation. Use null rather than guessing.

        {{(input.EvidenceRendering == CloudEvidenceRendering.SpatialRows
            ? "Cells printed on the same physical row appear together on one line, separated by runs of spaces roughly proportional to the printed horizontal distance between them: a small gap means adjacent cells and a wide gap means separate columns. Every line starts at the left margin. The space runs are layout aids, not printed characters; do not copy them into values."
            : "Leading spaces preserve visual indentation and | separates OCR segments aligned in the same printed row. They are layout aids, not printed characters; do not copy them into values.")}}

        PP-OCRv6 transcription{{(input.EvidenceComplete ? " (complete document evidence)" : " (bounded representative pages from the complete document; use the declared page count and page labels)")}}:
        --- OCR ---
        {{Evidence(input)}}
        --- END OCR ---
        """;
    }

    /// <summary>
    /// This prompt is built by plain concatenation rather than a raw string. Its field lines follow
    /// the order of RequestedFieldNames, not the configured field order.
    /// </summary>
    private static string BuildScalarTemplate(CloudSemanticInput input)
    {
        // SelectedType throws unless exactly one configured type matches the selected name,
        // ignoring case.
        var type = SelectedType(input);
        // Field names match case-insensitively, but Single throws if a requested name matches no
        // field or matches more than one field differing only in case.
        var fields = input.Focus.RequestedFieldNames
            .Select(name => type.Fields.Single(field => field.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        // A field Total with description "Grand total", kind currency and reading instruction "Use
        // the last page." yields the line "Total: Grand total (a monetary amount) Use the last
        // page.".
        var fieldLines = string.Join("\n", fields.Select(field =>
        {
            // The kind is trimmed and lowercased before matching, so " Currency " still gets the
            // monetary hint; an unrecognized kind gets no hint.
            var formatHint = field.Kind.Trim().ToLowerInvariant() switch
            {
                "currency" => " (a monetary amount)",
                "date" => " (a date)",
                "number" or "integer" or "decimal" => " (a number)",
                "percentage" => " (a percentage/rate)",
                _ => ""
            };
            // A blank or whitespace description falls back to the field name, so every line still
            // states a meaning.
            var meaning = string.IsNullOrWhiteSpace(field.Description) ? field.Name : field.Description;
            var instruction = string.IsNullOrWhiteSpace(field.ReadingInstruction)
                ? ""
                : $" {field.ReadingInstruction}";
            return $"{field.Name}: {meaning}{formatHint}{instruction}";
        }));
        // The OCR block comes last with its own start and end markers, after the formatting rules,
        // so the instructions are read before the evidence.
        var evidence = Evidence(input);
        var evidenceSection = "\n\n--- OCR ---\n" + evidence + "\n--- END OCR ---";
        // Unlike the configured prompt, this one asks for monetary values exactly as printed, with
        // symbols and separators, as strings; the matching schema allows only strings or null, so
        // no numeric conversion happens at the model.
        return "Read this scanned business document's OCR transcription below " +
               "(leading spaces preserve indentation and | separates segments printed on the same row; " +
                 "they are layout aids, not printed characters). " +
               "Extract exactly the following fields as printed on the page(s). " +
               "Respond with ONLY the JSON object, no explanation. " +
               "Use null for any field whose value is not printed anywhere on the page(s); never guess.\n\n" +
               fieldLines + "\n\n" +
               "Transcribe values exactly as printed, preserving the original spelling/punctuation. " +
               "For monetary fields, copy the amount EXACTLY AS PRINTED on the page, including any currency symbol " +
               "(e.g. $) and thousands separators (e.g. commas), as a string -- do NOT strip formatting or convert to " +
               "a bare number. For percentage fields, digits only, with or without a trailing % sign. For date fields, " +
               "return the date exactly as printed; do not reformat it." + evidenceSection;
    }

    private static string BuildLineItems(CloudSemanticInput input)
    {
        // The table's reading instruction comes from the one line-items field and is passed to
        // BuildLineItemPromptText, which appends it after the type definition.
        var type = SelectedType(input);
        // Single requires exactly one field of kind "line-items" on the selected type, compared
        // case-sensitively; zero or several of them throw.
        var lineItemField = type.Fields.Single(field => field.Kind == "line-items");
        return BuildLineItemPromptText(
            type.Name,
            type.Description,
            Evidence(input),
            input.EvidenceComplete,
            lineItemField.ReadingInstruction);
    }

    /// <summary>
    /// The method takes no CloudSemanticInput, so a caller can build the same line-item prompt from
    /// raw evidence text. A null type description interpolates as empty, leaving "Document type
    /// definition: " with nothing after it. A null or blank reading instruction adds nothing.
    /// </summary>
    public static string BuildLineItemPromptText(
        string documentTypeName,
        string? documentTypeDescription,
        string evidence,
        bool evidenceComplete,
        string? readingInstruction = null)
    =>
       $$"""
        Extract every billable line item from this complete {{documentTypeName}} document. Return only JSON with exactly this shape:
        {"lineItems":[{"description":string|null,"quantity":number|null,"unitPrice":number|null,"amount":number|null}]}

        Description-only examples:
        - Printed "MAT Industrial Alloy Sheet — Assorted | 7 | 319.20 | 2234.40" means description "Industrial Alloy Sheet — Assorted"; MAT is the item code joined to the description by OCR.
        - Printed "BX3 Weighted Storage Container | 5 | 48.00 | 240.00" means description "Weighted Storage Container"; BX3 is the item code joined to the description by OCR.
        - Printed "LM5 · Overhead Safety Barrier — Bulk | 3 | 274.60 | 823.80" means description "Overhead Safety Barrier — Bulk"; LM5 and its separator are the item code cell.
        - Printed "QX-17 | Industrial Filter Cartridge | 3 | 42.50 | 127.50" means description "Industrial Filter Cartridge"; QX-17 is the separate item code cell.
        - Printed "LED Inspection Lamp | 4 | 200.00 | 800.00" means description "LED Inspection Lamp".
        - Printed "AC Adapter | 5 | 18.00 | 90.00" means description "AC Adapter".
        - Printed "USB-C Cable | 6 | 9.00 | 54.00" means description "USB-C Cable".
        - Printed "3D Printing Resin | 2 | 35.00 | 70.00" means description "3D Printing Resin".
        Use these examples only to distinguish code from description; copy every actual row from the supplied document.

        Document type definition: {{documentTypeDescription}}{{TableReadingGuidance(readingInstruction)}}
        A line item is one billable product or service charge. Create a row only when the row has its own printed extended amount, or when an explicit quantity and unit price identify the charge. An indented zero-price option beneath a priced package is a modifier belonging to the priced parent row, not another billable row. Repeated schedule dates, broadcast times, service occurrences, serial numbers, legal clauses, and other subordinate detail belong to their parent charge and are not separate line items. Do not return subtotal, tax, total, amount due, payment, tender, change, discount-summary, or balance rows as line items.

        Keep wrapped descriptions and billable rows together and include every line item in document order. Description contains only the product or service description; do not append SKU/ID, service period, quantity phrases, or neighboring numeric columns. Quantity may come from phrases such as "Quantity: 1 User". Amount is the extended line subtotal printed for that row; do not substitute the invoice total. UnitPrice is null when the document does not print enough information to identify it without calculation. Never invent a missing cell.

        Leading spaces preserve visual indentation and | separates OCR segments aligned in the same printed row. They are layout aids, not printed characters; do not copy them into values.

        {{PrintedNumericSigns}}

        PP-OCRv6 transcription{{(evidenceComplete ? " (complete document evidence)" : " (bounded representative pages from the complete document; use the declared page count and page labels)")}}:
        --- OCR ---
        {{evidence}}
        --- END OCR ---
        """;

    /// <summary>
    /// As in BuildLineItems, exactly one type must match and it must have exactly one line-items
    /// field; both lookups throw otherwise.
    /// </summary>
    private static string BuildFocusedLineItems(CloudSemanticInput input)
    {
        var type = SelectedType(input);
        // Build pairs this prompt with LineItemResponseFormat, which only caps the row count with
        // maxItems. The one-item-per-numbered-row rule is stated in the text but not enforced by a
        // minItems, unlike the description schema.
        return $$"""
        Re-read the billable line items in this mechanically isolated {{type.Name}} table. Return only JSON with exactly this shape:
        {"lineItems":[{"description":string|null,"quantity":number|null,"unitPrice":number|null,"amount":number|null}]}

        The evidence below has already been aligned to the printed table's columns. Return one item for each numbered printed row, in the same order. Copy only cells explicitly printed for that row. Never calculate, infer, or repair a missing quantity, unit price, amount, or description. Do not add a row, combine rows, omit a row, or return a heading, total, tax, payment, balance, or identifier as a line item. Remove currency symbols and thousands separators from numeric JSON values; preserve the printed description.

        {{PrintedNumericSigns}}{{TableReadingGuidance(type.Fields.Single(field => field.Kind == "line-items").ReadingInstruction)}}

        Focused PP-OCRv6 table rows:
        --- TABLE ROWS ---
        {{Evidence(input)}}
        --- END TABLE ROWS ---
        """;
    }

    // A user's configured correction for this table, appended to the line-item prompt.
    public static string TableReadingGuidance(string? instruction) =>
        string.IsNullOrWhiteSpace(instruction)
            ? ""
            : "\nConfigured table-reading guidance (apply only to the supplied document; never invent cells): "
                + instruction;

    /// <summary>
    /// MaximumLineItemRows!.Value throws InvalidOperationException when no row count is set; the !
    /// only silences the compiler's warning.
    /// </summary>
    public static string BuildLineItemDescriptions(CloudSemanticInput input)
    {
        var type = SelectedType(input);
        // The same row count drives both the "exactly N" wording here and the minItems/maxItems of
        // the description schema, so prompt and schema cannot disagree.
        var rows = input.Focus.MaximumLineItemRows!.Value;
        return $$"""
        Read only the product or service description for each of the exactly {{rows}} mechanically isolated billable line-item rows from this {{type.Name}} document. Return only JSON with exactly this shape:
        {"lineItemDescriptions":[string|null]}

        Return exactly {{rows}} array entries, one for each numbered row in the supplied order. The engine has already proved the row count, row identity, order, and numeric cells. Do not choose what counts as a row, add a row, omit a row, combine rows, reorder rows, or return any quantity, price, amount, total, tax, payment, balance, or identifier.

        Copy only the product or service description explicitly printed for that row. Keep wrapped description text with its numbered row. Exclude a separately printed item/SKU code, service period, quantity phrase, and neighboring numeric cells. Use null when that row has no printed product or service description; never invent one.

        Document type definition: {{type.Description}}
        Leading spaces preserve visual indentation and runs of spaces separate OCR segments aligned to printed columns. They are layout aids, not printed characters; do not copy them into descriptions.

        Mechanically isolated PP-OCRv6 table rows:
        --- TABLE ROWS ---
        {{Evidence(input)}}
        --- END TABLE ROWS ---
        """;
    }

    /// <summary>
    /// The answer must be an object holding one documentType string of at most 60 characters and
    /// nothing else. Every response format here shares the wrapper shape of type json_object with a
    /// nested schema.
    /// </summary>
    private static JsonElement OpenClassificationResponseFormat() => Json(new
    {
        type = "json_object",
        schema = new
        {
            type = "object",
            properties = new
            {
                documentType = new
                {
                    type = "string",
                    maxLength = 60
                }
            },
            required = new[] { "documentType" },
            additionalProperties = false
        }
    });

    private static JsonElement ClosedClassificationResponseFormat(
        IReadOnlyList<string> candidates) => Json(new
        {
            type = "json_object",
            schema = new
            {
                type = "object",
                properties = new
                {
                    documentType = new
                    {
                        type = "string",
                        @enum = candidates.Append("None of these").ToArray()
                    }
                },
                required = new[] { "documentType" },
                additionalProperties = false
            }
        });

    /// <summary>
    /// This builds the schema for UnderstandConfiguredDocument from all configured types, not only
    /// the selected one.
    /// </summary>
    private static JsonElement ConfiguredResponseFormat(CloudSemanticInput input)
    {
        // One nullable string shape serves both field values and line-item descriptions.
        var nullableString = new
        {
            type = new[] { "string", "null" },
            maxLength = LineItemDescriptionCharacterBound
        };
        // Any JSON number or null is accepted; no range or integer rule is applied to quantity,
        // unitPrice or amount.
        var nullableNumber = new { type = new[] { "number", "null" } };
        var documentTypes = input.DocumentTypes.Select(type => type.Name);
        // "Unknown" is offered only when the type is neither already known nor forced; in those
        // two cases the model may pick only a configured name.
        var registeredHints = input.Focus.DocumentTypeIsKnown || input.Focus.ForceConfiguredDocumentType
            ? Array.Empty<string>()
            : new[] { "Unknown" };
        // Distinct with ordinal comparison removes a configured type literally named "Unknown"
        // from being listed twice, because JSON-schema enums are expected to hold unique values.
        var names = documentTypes.Concat(registeredHints).Distinct(StringComparer.Ordinal).ToArray();
        // Fields are pooled across all configured types and de-duplicated by exact name, keeping
        // the first definition, so two types sharing a field name contribute one enum entry and
        // one budget slot.
        var fields = input.DocumentTypes.SelectMany(type => type.Fields)
            .Where(field => field.Kind != "line-items")
            .GroupBy(field => field.Name, StringComparer.Ordinal)
            .Select(group => group.First())
            .ToArray();
        // Each Multiple field budgets 16 entries and each single field 1. For example 3 single
        // fields and 1 multiple field give maxItems 19.
        var repeatableFieldCount = fields.Sum(field => field.Multiple ? 16 : 1);
        // Null is an allowed type value only when the classification is open, which lets the model
        // abstain; when the type is known or forced, the enum contains no null.
        var selectableNames = (input.Focus.DocumentTypeIsKnown || input.Focus.ForceConfiguredDocumentType
            ? names.Cast<object>()
            : names.Append<object?>(null));
        // With no scalar fields the name is left as an unconstrained string, because an empty enum
        // would admit no value at all; maxItems still limits the array's size.
        var fieldNames = fields.Length == 0
            ? (object)new { type = "string" }
            : new { type = "string", @enum = fields.Select(field => field.Name).ToArray() };
        // Each field entry must give a name from the pooled enum and a value. Because the enum
        // pools names from all configured types, keeping entries to the selected type is left to
        // the prompt text.
        var fieldItem = new
        {
            type = "object",
            properties = new { name = fieldNames, value = nullableString },
            required = new[] { "name", "value" },
            additionalProperties = false
        };
        // SuppressFields forces maxItems to 0, so the model must return an empty fields array
        // while still choosing a document type.
        var fieldArray = new
        {
            type = "array",
            items = fieldItem,
            maxItems = input.Focus.SuppressFields ? 0 : repeatableFieldCount
        };
        // The line-item object is built, but the lineItems array below allows 0 entries, so every
        // configured response under this schema carries an empty lineItems array.
        var lineItems = LineItemObject(nullableString, nullableNumber);
        return Json(new
        {
            type = "json_object",
            schema = new
            {
                type = "object",
                properties = new
                {
                    documentType = new
                    {
                        type = "object",
                        properties = new { value = new { type = new[] { "string", "null" }, @enum = selectableNames.ToArray() } },
                        required = new[] { "value" },
                        additionalProperties = false
                    },
                    fields = fieldArray,
                    lineItems = new
                    {
                        type = "array",
                        items = lineItems,
                        maxItems = 0
                    }
                },
                required = new[] { "documentType", "fields", "lineItems" },
                additionalProperties = false
            }
        });
    }

    /// <summary>
    /// Every requested name becomes a required property, so the model must return each one, using
    /// null when the value is absent.
    /// </summary>
    private static JsonElement ScalarTemplateResponseFormat(CloudSemanticInput input)
    {
        var nullableString = new
        {
            type = new[] { "string", "null" },
            maxLength = LineItemDescriptionCharacterBound
        };
        // ToDictionary throws on a duplicate requested name. The names become property keys
        // exactly as given, while the prompt looked the fields up case-insensitively.
        var properties = input.Focus.RequestedFieldNames.ToDictionary(name => name, _ => (object)nullableString);
        // Web defaults set no dictionary key policy, so the requested names are written as typed
        // rather than camelCased.
        return Json(new
        {
            type = "json_object",
            schema = new { type = "object", properties, required = input.Focus.RequestedFieldNames.ToArray(), additionalProperties = false }
        });
    }

    /// <summary>
    /// ExtractLineItems and RetryFocusedLineItems both use this schema. With no minItems, an empty
    /// lineItems array is valid; a limit of 40, for example, admits 0 to 40 rows.
    /// </summary>
    private static JsonElement LineItemResponseFormat(int maximumRows)
    {
        var nullableString = new
        {
            type = new[] { "string", "null" },
            maxLength = LineItemDescriptionCharacterBound
        };
        var nullableNumber = new { type = new[] { "number", "null" } };
        return Json(new
        {
            type = "json_object",
            schema = new
            {
                type = "object",
                properties = new
                {
                    lineItems = new
                    {
                        type = "array",
                        items = LineItemObject(nullableString, nullableNumber),
                        maxItems = maximumRows
                    }
                },
                required = new[] { "lineItems" },
                additionalProperties = false
            }
        });
    }

    /// <summary>
    /// minItems and maxItems are both exactRows, so with 7 rows the answer must hold exactly 7
    /// entries, each a string within the character bound or null.
    /// </summary>
    private static JsonElement LineItemDescriptionResponseFormat(int exactRows)
    {
        var nullableString = new
        {
            type = new[] { "string", "null" },
            maxLength = LineItemDescriptionCharacterBound
        };
        return Json(new
        {
            type = "json_object",
            schema = new
            {
                type = "object",
                properties = new
                {
                    lineItemDescriptions = new
                    {
                        type = "array",
                        items = nullableString,
                        minItems = exactRows,
                        maxItems = exactRows
                    }
                },
                required = new[] { "lineItemDescriptions" },
                additionalProperties = false
            }
        });
    }

    /// <summary>
    /// This matches both discovery prompts. documentType carries a value and evidenceText, fields
    /// is capped at DiscoveryScalarFieldBound, and the kind enum holds the same nine kinds the
    /// prompts list.
    /// </summary>
    private static JsonElement DiscoveryResponseFormat()
    {
        var nullableString = new
        {
            type = new[] { "string", "null" },
            maxLength = LineItemDescriptionCharacterBound
        };
        return Json(new
        {
            type = "json_object",
            schema = new
            {
                type = "object",
                properties = new
                {
                    documentType = new
                    {
                        type = "object",
                        properties = new
                        {
                            value = nullableString,
                            evidenceText = nullableString
                        },
                        required = new[] { "value", "evidenceText" },
                        additionalProperties = false
                    },
                    fields = new
                    {
                        type = "array",
                        items = new
                        {
                            type = "object",
                            properties = new
                            {
                                name = new { type = "string", maxLength = 80 },
                                kind = new
                                {
                                    type = "string",
                                    @enum = new[]
                                    {
                                    "text", "identifier", "date", "currency", "number",
                                    "postal-address", "phone", "email", "barcode"
                                    }
                                },
                                value = nullableString,
                                evidenceText = nullableString
                            },
                            required = new[] { "name", "kind", "value", "evidenceText" },
                            additionalProperties = false
                        },
                        maxItems = DiscoveryScalarFieldBound
                    },
                    hasLineItems = new { type = "boolean" }
                },
                required = new[] { "documentType", "fields", "hasLineItems" },
                additionalProperties = false
            }
        });
    }

    /// <summary>
    /// The response formats outside BuildExampleQuestion pass through here and share PromptJson.
    /// The camelCase policy leaves names such as additionalProperties and maxItems unchanged
    /// because they already start lowercase.
    /// </summary>
    private static JsonElement Json(object value) =>
        JsonSerializer.SerializeToElement(value, PromptJson);

    /// <summary>
    /// All four columns are required, so a row must state each one, with null for an absent cell
    /// rather than leaving the property out.
    /// </summary>
    private static object LineItemObject(object nullableString, object nullableNumber) => new
    {
        type = "object",
        properties = new
        {
            description = nullableString,
            quantity = nullableNumber,
            unitPrice = nullableNumber,
            amount = nullableNumber
        },
        required = new[] { "description", "quantity", "unitPrice", "amount" },
        additionalProperties = false
    };

    private static string Evidence(CloudSemanticInput input)
    {
        // Per-line text is used only for the shared-row rendering and only when at least one page
        // has lines; otherwise each page's OCR text is concatenated with no separator, so page
        // text is expected to end with its own line break.
        if (input.EvidenceRendering != CloudEvidenceRendering.SpatialRows ||
            !input.Pages.Any(page => page.Lines.Count > 0))
            return string.Concat(input.Pages.Select(page => page.OcrText));
        // The lines of all pages are joined with single line breaks, so this rendering leaves no
        // marker at page boundaries.
        return string.Join("\n",
            input.Pages.SelectMany(page => page.Lines).Select(line => line.Text));
    }

    /// <summary>
    /// The match ignores case, but Single throws when no type matches or when two type names differ
    /// only in case.
    /// </summary>
    private static CloudDocumentType SelectedType(CloudSemanticInput input) =>
        input.DocumentTypes.Single(type => type.Name.Equals(
            input.Focus.SelectedDocumentType,
            StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The label's UTF-8 bytes are hashed, so the same label gives the same digest on every
    /// platform.
    /// </summary>
    private static string Digest(string value)
    {
        // The hex digest is lowercased so it matches the lowercase form that IsLowerHexSha256
        // accepts.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
    }

    /// <summary>
    /// This copy controls what the configured prompt shows the model: only the properties listed
    /// here are serialized into the types JSON.
    /// </summary>
    private sealed record PromptType(
        string Name,
        IReadOnlyList<PromptField> Fields,
        string? Description)
    {
        /// <summary>
        /// Fields keep their configured order in this prompt copy.
        /// </summary>
        internal static PromptType From(CloudDocumentType value) =>
            new(value.Name, value.Fields.Select(PromptField.From).ToList(), value.Description);
    }

    /// <summary>
    /// The serializer writes properties in this declared order, camelCased under web defaults, such
    /// as readingInstruction and formatExample. Null values are written as null rather than
    /// dropped.
    /// </summary>
    private sealed record PromptField(
        string Name,
        string Kind,
        bool Required,
        bool ReadText,
        bool ReadBarcode,
        string? Description,
        bool Multiple,
        string? BarcodeSymbology,
        string? BarcodeValuePrefix,
        string? ValuePattern,
        string? FormatExample,
        string? ReadingInstruction)
    {
        internal static PromptField From(CloudField value) => new(
            value.Name,
            value.Kind,
            value.Required,
            value.ReadText,
            value.ReadBarcode,
            value.Description,
            value.Multiple,
            value.BarcodeSymbology,
            value.BarcodeValuePrefix,
            value.ValuePattern,
            value.FormatExample,
            value.ReadingInstruction);
    }

    /// <summary>
    /// These variants carry their own prompt and schema. Returning null falls back to the normal
    /// operation switches in Build.
    /// </summary>
    private static (string Text, JsonElement ResponseFormat)? BuildExampleQuestion(
        CloudSemanticInput input)
    {
        // Any variant not listed returns null, which lets Build's operation switches choose. The
        // four variants Build rejects earlier never reach this switch.
        switch (input.Focus.ReaderVariant)
        {
            case CloudSemanticReaderVariant.CompactScalars:
                // The field lines use the requested spelling, not the configured one, while the
                // lookup ignores case. Single throws when a name has no match or matches two
                // fields that differ only in case.
                var type = SelectedType(input);
                var fieldLines = string.Join("\n",
                    input.Focus.RequestedFieldNames.Select(name =>
                    {
                        var field = type.Fields.Single(field =>
                            field.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                        // Only a null instruction omits the colon; an empty or whitespace
                        // instruction still prints "name: ", unlike the IsNullOrWhiteSpace checks
                        // used elsewhere.
                        return field.ReadingInstruction is null
                            ? "- " + name
                            : "- " + name + ": " + field.ReadingInstruction;
                    }));
                // Unlike the other OCR prompts, this one does not explain leading spaces or |
                // separators.
                var prompt = $$"""
                    Read this {{type.Name}} document and extract these fields:
                    {{fieldLines}}

                    Copy each value exactly as printed. If a printed value points elsewhere on the document, follow that reference. Use null when a field is not present.

                    --- DOCUMENT ---
                    {{Evidence(input)}}
                    --- END DOCUMENT ---
                    """;
                // Properties here have no maxLength, unlike the other field schemas, and
                // ToDictionary throws when the same requested name appears twice.
                var properties = input.Focus.RequestedFieldNames.ToDictionary(
                    name => name, _ => (object)new { type = new[] { "string", "null" } }, StringComparer.Ordinal);
                // These serializations use default options instead of PromptJson. The anonymous
                // names are already spelled as the schema needs, so the output keys are the same.
                // required is the dictionary's key list, so every requested field must appear.
                return (
                    prompt,
                    JsonSerializer.SerializeToElement(new
                    {
                        type = "json_object", schema = new
                        {
                            type = "object",
                            properties,
                            required = properties.Keys.ToArray(),
                            additionalProperties = false
                        }
                    }));

            case CloudSemanticReaderVariant.ConsolidateTypeVocabulary:
                var candidates = input.TypeCandidates;
                // Numbering starts at 1, and a candidate with no subtype reads, for example, "1.
                // General type: Invoice; Specific subtype: none".
                var candidateLines = string.Join("\n",
                    candidates.Select((candidate, index) =>
                        $"{index + 1}. General type: {candidate.DocumentType}; Specific subtype: {candidate.DocumentSubtype ?? "none"}"));
                // maxItems is the candidate count capped at 30: 45 candidates allow at most 30
                // names and 10 candidates at most 10. uniqueItems rules out exact repeats, and
                // each name is limited to 60 characters.
                return ("Return one deduplicated list of familiar, specific business document type names from these candidates. Merge names that mean the same document type, including an abbreviation, official form name, and plain-language name. Prefer an official form number when one is present. Each answer must name the document itself, not a department, section heading, subject, or generic word such as Form or Document. Do not combine genuinely different document types.\n\n" + candidateLines,
                        JsonSerializer.SerializeToElement(new
                        {
                            type = "json_object", schema = new
                            {
                                type = "object",
                                properties = new
                                {
                                    documentTypes = new
                                    {
                                        type = "array",
                                        minItems = 1,
                                        maxItems = Math.Min(candidates.Count, 30),
                                        uniqueItems = true,
                                        items = new { type = "string", maxLength = 60 }
                                    }
                                },
                                required = new[] { "documentTypes" },
                                additionalProperties = false
                            }
                        }));
            case CloudSemanticReaderVariant.DocumentTypeSurvey:
                // Each page is presented as a separate numbered document, so here a "page" entry
                // stands for a whole example document.
                var typeExamples = string.Join("\n\n", input.Pages.Select((page, index) => $"--- DOCUMENT {index + 1} ---\n{page.OcrText}\n--- END DOCUMENT {index + 1} ---"));
                // maxItems equals the page count, so 5 example documents allow at most 5 types.
                // Each entry must carry a subtype key, whose value may be null.
                return ("Review these documents and return one deduplicated list of the document types that exist. For each, give the general document type and its most specific subtype or printed form name. Do not assign a type to every document.\n\n" + typeExamples,
                        JsonSerializer.SerializeToElement(new
                        {
                            type = "json_object", schema = new
                            {
                                type = "object",
                                properties = new
                                {
                                    documentTypes = new
                                    {
                                        type = "array",
                                        minItems = 1,
                                        maxItems = input.Pages.Count,
                                        uniqueItems = true,
                                        items = new
                                        {
                                            type = "object",
                                            properties = new
                                            {
                                                documentType = new { type = "string", maxLength = 60 },
                                                documentSubtype = new { type = new[] { "string", "null" }, maxLength = 60 }
                                            },
                                            required = new[] { "documentType", "documentSubtype" },
                                            additionalProperties = false
                                        }
                                    }
                                },
                                required = new[] { "documentTypes" },
                                additionalProperties = false
                            }
                        }));
            case CloudSemanticReaderVariant.UsefulFieldSchema:
                // Pages are framed as numbered example documents, as in the survey case, each with
                // its own start and end markers.
                var examples = string.Join("\n\n", input.Pages.Select((page, index) =>
                    $"--- DOCUMENT {index + 1} ---\n{page.OcrText}\n--- END DOCUMENT {index + 1} ---"));
                // The retry reason "sparse-schema-v1" switches to the stronger follow-up wording;
                // the schema itself is the same in both cases, so the 4-to-8 field count is
                // requested only in the text.
                var sparseSchemaRequested = input.Focus.RetryReasonCode == "sparse-schema-v1";
                var fieldInstruction = sparseSchemaRequested
                    ? "The first review found fewer than four document fields. Review the examples again and return 4 to 8 distinct essential fields when the pages support them. Choose concrete fields that identify what the document is about and capture its main variable facts, dates, results, and amounts. Do not invent a field. Include line-item fields when repeated rows exist. For each field, indicate whether it is a line-item field."
                    : "Return 4 to 8 essential document fields a typical organization would use. Choose concrete fields that identify what the document is about and capture its main variable facts, dates, results, and amounts. Balance identity fields with the document's most important business values. More is not better. Include line-item fields when the documents contain repeated rows. For each field, indicate whether it is a line-item field.";
                // The type name is taken straight from SelectedDocumentType without SelectedType,
                // so no configured type has to match it. The fields array has uniqueItems but no
                // size limit.
                return ($"Review these examples of the {input.Focus.SelectedDocumentType} document type. {fieldInstruction}\n\n{examples}",
                        JsonSerializer.SerializeToElement(new
                        {
                            type = "json_object", schema = new
                            {
                                type = "object",
                                properties = new
                                {
                                    fields = new
                                    {
                                        type = "array",
                                        uniqueItems = true,
                                        items = new
                                        {
                                            type = "object",
                                            properties = new
                                            {
                                                name = new { type = "string", maxLength = 80 },
                                                isLineItem = new { type = "boolean" }
                                            },
                                            required = new[] { "name", "isLineItem" },
                                            additionalProperties = false
                                        }
                                    }
                                },
                                required = new[] { "fields" },
                                additionalProperties = false
                            }
                        }));
            case CloudSemanticReaderVariant.RepeatingRecordCheck:
                // This reuses the examples variable declared in the previous case, which C# allows
                // because switch sections share one scope; no value carries over between cases.
                examples = string.Join("\n\n", input.Pages.Select((page, index) =>
                    $"--- DOCUMENT {index + 1} ---\n{page.OcrText}\n--- END DOCUMENT {index + 1} ---"));
                // The requested field names are listed here as proposed table columns to give the
                // model context; they do not appear in the schema, which asks only for a boolean.
                var columns = string.Join(", ", input.Focus.RequestedFieldNames);
                // With no requested names, the prompt reads "Proposed columns: " with nothing
                // before the examples.
                return ($"Do these {input.Focus.SelectedDocumentType} examples contain a table with multiple rows of the same business record, where each row is a separate item or transaction? Form questions, choices, worksheet calculations, and reference lists are not line items. Proposed columns: {columns}\n\n{examples}",
                        JsonSerializer.SerializeToElement(new
                        {
                            type = "json_object",
                            schema = new
                            {
                                type = "object",
                                properties = new
                                {
                                    hasLineItems = new { type = "boolean" }
                                },
                                required = new[] { "hasLineItems" },
                                additionalProperties = false
                            }
                        }));
            // This covers every other variant, including the known-or-new classification, which
            // Build handles in its ClassifyOpen branch.
            default:
                return null;
        }
    }
}
