/*
 * Sizes prompts against a fixed 16384-token window, builds the prompt texts sent to the reader,
 * and fills in blank field values from evidence text or labeled OCR lines. Token counts come from
 * a local vocabulary counter when the reader runtime is unavailable, and from per-text counting
 * otherwise. Budget helpers subtract prompt overhead and an estimated reply size from the window,
 * and the schema partitioner packs scalar fields into chunks that pass a caller-supplied fit test.
 * Page-image selection turns a token allowance or a measured overflow into a kept-page count, and
 * every such path ranks pages through one shared helper. Field recovery first scans a field's own
 * evidence text and then searches the whole OCR text for a known label.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using ZaldaRen.CloudSemanticProtocol;
using ZaldaRen.SemanticReader;
using SkiaSharp;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class SemanticExtractionClient : IDisposable
{
    internal async Task<(IReadOnlyList<int?> Counts, bool Authoritative)> CountSetupTokensAsync(
        IReadOnlyList<string> texts, CancellationToken cancellationToken)
    {
        // The cold path is taken only when there is no understanding instance and either the
        // runtime is not ready or no HTTP client exists; its counts are always reported as
        // non-authoritative.
        if (_understanding is null &&
            (!_runtimeReady || _http is null))
        {
            // Linking the caller's token with the lifetime token lets either of them cancel the
            // local count, and the linked source is disposed only after the awaited count
            // finishes.
            using var coldCancellation =
                CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetimeCancellation.Token);
            return (await _vocabularyTokenCounter.CountAsync(texts, coldCancellation.Token), false);
        }

        // Task.WhenAll returns results in input order, so each count lines up with its text; each
        // text is counted concurrently and an individual count may be null.
        var results = await Task.WhenAll(texts.Select(text => CountOneAsync(text, cancellationToken)));
        // The result is authoritative only when every count was authoritative.
        return (results.Select(item => item.Item1).ToArray(), results.All(item => item.Item2));
    }

    // Post-overhead, post-reply token budget for the inline scalar ask.
    // Completion size scales with the number of fields.
    internal static int ScalarEvidenceBudgetTokens(IReadOnlyList<DocumentTypeSchema> documentTypes)
    {
        // Counts scalar fields across every supplied type, because the reply estimate grows with
        // the total field count and not with the number of types.
        int scalarFields = documentTypes.Sum(type => type.Fields.Count);
        // Builds the prompt with empty OCR text, so only the instructions and the serialized
        // schema are measured as overhead. The schema uses fresh web-default JSON options here
        // because this method is static.
        int estimatedOverheadTokens = ExtractionBudget.CeilingTokens(BuildPrompt(
            JsonSerializer.Serialize(documentTypes,
                new JsonSerializerOptions(JsonSerializerDefaults.Web)),
            string.Empty, usesVision: false, evidenceIsComplete: false,
            documentTypeIsKnown: false, forceConfiguredDocumentType: false));
        // For example, an overhead of 3000 tokens and 2 fields (reply 128 + 2×48 = 224) leaves
        // (16384 − 3224) × 0.9 = 11844 evidence tokens.
        return Budget(
            estimatedOverheadTokens,
            ScalarReplyTokens(scalarFields));
    }

    /// <summary>
    /// Copies each type with its field list emptied. The with-expression keeps every other
    /// property, so a serialized list carries only type-level text.
    /// </summary>
    private static IReadOnlyList<DocumentTypeSchema> Compacted(
        IReadOnlyList<DocumentTypeSchema> documentTypes) =>
        new List<DocumentTypeSchema>(documentTypes.Select(type => type with { Fields = [] }));

    // Split a scalar type into smaller complete ask schemas; the line-item
    // fields ride along with the first chunk.
    internal static IReadOnlyList<DocumentTypeSchema> PartitionScalarSchema(
        DocumentTypeSchema schema, Func<IReadOnlyList<DocumentTypeSchema>, bool> fits)
    {
        // Greedy packing, in schema order: a field joins the current chunk while the grown chunk
        // still fits, and otherwise the chunk is closed and the field starts a new one. With
        // fields A, B and C, where A+B fits but A+B+C does not, the result is [A,B] and then [C].
        List<DocumentTypeSchema> chunks = [];
        List<FieldSchema> scalarFields = [];
        foreach (var field in schema.Fields.Where(field => !field.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase)))
        {
            var tentative = schema with { Fields = [.. scalarFields, field] };
            // The fit test always receives a one-element list containing only this type.
            if (fits([tentative]))
            {
                scalarFields.Add(field);
                continue;
            }
            // Closes the chunk packed so far; it is empty only when the very first scalar field
            // failed the test.
            if (scalarFields.Count > 0)
                chunks.Add(schema with { Fields = scalarFields.ToArray() });
            scalarFields = [];
            var singleton = schema with { Fields = [field] };
            // A field that cannot fit even alone can never be sent, so the whole partition fails
            // instead of producing an oversized chunk.
            if (!fits([singleton]))
                throw new InvalidOperationException(
                    $"The instructions for field '{field.Name}' exceed one reading request. Shorten that field's instructions and try again.");
            scalarFields.Add(field);
        }
        if (scalarFields.Count > 0) chunks.Add(schema with { Fields = scalarFields.ToArray() });
        // No chunk means the schema has no scalar fields at all, which includes a schema holding
        // only line-items fields, so that case throws too.
        if (chunks.Count == 0)
            throw new InvalidOperationException(
                "The document type definition exceeds one reading request. Shorten its description and try again.");
        // Line-items fields are appended to the first chunk after packing; they took no part in
        // the fit tests above.
        chunks[0] = chunks[0] with { Fields = [.. chunks[0].Fields, .. schema.Fields.Where(field => field.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase))] };
        return chunks;
    }

    // Whether the complete selected schema fits one inline scalar ask.
    internal bool SchemaFitsOneAsk(IReadOnlyList<DocumentTypeSchema> documentTypes) =>
        Fits(WithDefaultInstructions(documentTypes.ToList()));

    /// <summary>
    /// Measures only the serialized ask schema with the instance JSON options, not the full prompt
    /// text.
    /// </summary>
    private bool Fits(IReadOnlyList<DocumentTypeSchema> askTypes)
    {
        // Unlike the static budget methods, this uses the instance serializer options.
        int schemaTokens = ExtractionBudget.CeilingTokens(JsonSerializer.Serialize(askTypes, _json));
        int replyTokens = ScalarReplyTokens(askTypes.Sum(type => type.Fields.Count));
        // The window, minus schema and reply, must leave at least 4096 tokens for evidence. For
        // example, a 2000-token schema with 3 fields (reply 272) leaves 14112, so it fits.
        return 16384 - schemaTokens - replyTokens >= 4096;
    }

    // The one line-item part's slot share for THIS type's instructions.
    internal static int LineItemEvidenceBudgetTokens(DocumentTypeSchema documentType)
    {
        // Measured with empty OCR text, so only the line-item instructions count.
        // BuildLineItemPrompt uses Single, so this throws unless the type has exactly one
        // line-items field.
        int promptTokens = ExtractionBudget.CeilingTokens(BuildLineItemPrompt(
            documentType, string.Empty, evidenceIsComplete: false));
        // Even when the prompt alone overruns the window, the slot never drops below the image
        // reply reserve.
        int slot = Math.Max(ImageAskReplyReserveTokens,
            16384 - promptTokens);
        // The evidence share of the slot is floored at 512 tokens.
        return Math.Max(512, (int)(slot * LineItemEvidenceShareOfSlot));
    }

    // Upper bound for a scalar completion: a fixed base plus a share per field.
    private static int ScalarReplyTokens(int fields) => 128 + fields * 48;

    /// <summary>
    /// Integer division rounds down, so a partial page never counts: an allowance worth 2.5 page
    /// ceilings keeps 2 pages. A negative allowance becomes zero pages.
    /// </summary>
    internal static IReadOnlyList<int> PageImagesThatFit(
        int textTokens, int imageCount, int slotTokens,
        IReadOnlyList<int?>? priority = null) =>
        // Two things must co-exist inside the slot: the pages and their reply.
        KeptPages(imageCount, Math.Max(0, (slotTokens - ImageAskReplyReserveTokens - textTokens) / PageImageTokenCeiling), priority);

    // After an overflow, drop as many pages as the measured overshoot needs,
    // or half of them when the service reported no counts; at least one goes.
    internal static IReadOnlyList<int> PageImagesAfterOverflow(
        int imageCount, int? promptTokens, int? contextTokens, int imageTokens,
        IReadOnlyList<int?>? priority = null)
    {
        // With both counts known, the overshoot is the sent prompt minus the measured window less
        // the reply reserve, divided by the per-image cost and rounded up. For example, an
        // overshoot of 1000 at 400 tokens per image drops 3 pages. Without counts, 5 images drop
        // (5+1)/2 = 3.
        var take = promptTokens is int sent && contextTokens is int measured
            ? (int)Math.Ceiling((sent - (measured - ImageAskReplyReserveTokens)) / (double)Math.Max(1, imageTokens))
            : (imageCount + 1) / 2;
        // At least one page is always dropped, even when the measured overshoot is zero or
        // negative; KeptPages clamps the result to the valid range.
        return KeptPages(imageCount, imageCount - Math.Max(1, take), priority);
    }

    // The ordering every page-keeping path uses, so they cannot diverge. No
    // priority at all keeps the positional order.
    private static IReadOnlyList<int> KeptPages(int count, int take, IReadOnlyList<int?>? priority)
    {
        // The clamp keeps the requested count between zero and the number of pages.
        take = Math.Clamp(take, 0, count);
        // Ranking applies only when there is exactly one priority per page. Pages with priority 2
        // are excluded, and the rest sort ascending by a stable sort, with null priorities ordered
        // before any number.
        List<int> ranked = priority is not null && priority.Count == count
            ? [.. Enumerable.Range(0, count)
                .Where(i => priority[i] is not 2).OrderBy(i => priority[i])]
            : [];
        return FieldPageEvidence.FirstAsk(count, ranked, take);
    }

    /// <summary>
    /// Returns null when no image carries a priority, so callers fall back to the unranked path
    /// rather than ranking a list of nulls.
    /// </summary>
    private static IReadOnlyList<int?>? PriorityOf(IReadOnlyList<HeavySemanticImageInput> images)
    {
        if (!images.Any(image => image.Priority is not null))
            return null;
        IReadOnlyList<int?> priority = [.. images.Select(image => image.Priority)];
        return priority;
    }

    // A question that reads only page images cannot be sent without them.
    private static (IReadOnlyList<HeavySemanticImageInput> Images,
        CloudSemanticInput? SharedInput,
        CloudSemanticInput? SharedVisionInput) WithPageImages(
        IReadOnlyList<HeavySemanticImageInput> images,
        CloudSemanticInput? sharedInput,
        CloudSemanticInput? sharedVisionInput,
        bool tableQuestionCarriesOcr)
    {
        // The reader variant is read from the text input when present, and otherwise from the
        // vision input.
        var reader = (sharedInput ?? sharedVisionInput) is { } shared
            ? shared.Focus.ReaderVariant : (CloudSemanticReaderVariant?)null;
        // Classification and scalar-template readers read images only, as does the line-item
        // reader when its question carries no OCR. With zero pages kept, these questions cannot be
        // asked at all.
        if (images.Count == 0 &&
            (reader is CloudSemanticReaderVariant.GraniteConfiguredClassification or CloudSemanticReaderVariant.GraniteScalarTemplate ||
                (reader == CloudSemanticReaderVariant.GraniteLineItems && !tableQuestionCarriesOcr)))
            throw new SemanticPromptExceedsContextException(
                "No page image fits the reader's slot beside this question, and the question reads only page images.", null, null);
        // With no pages, the vision input is dropped. If there is no text input, the vision input
        // moves into the shared slot so the question still has an input.
        if (images.Count == 0)
            return (images, sharedInput ?? sharedVisionInput, null);
        return (images, sharedInput, sharedVisionInput);
    }

    /// <summary>
    /// Takes 90% of what remains after overhead and reply, truncated, and floored at 512. For
    /// example, an overhead of 3000 and a reply of 272 give 13112 × 0.9 = 11800.
    /// </summary>
    private static int Budget(int overheadTokens, int replyTokens) =>
        Math.Max(512, (int)((16384 - overheadTokens - replyTokens) * 0.9));

    private static string BuildPrompt(string documentTypes, string ocrText, bool usesVision,
        bool evidenceIsComplete, bool documentTypeIsKnown, bool forceConfiguredDocumentType)
    {
        // A known document type takes precedence over forcing a configured type. Only the third
        // mode allows the answer Unknown.
        string selection = documentTypeIsKnown
            ? "The supplied document type has already been selected by the independent whole-document classifier. Preserve that configured type exactly and extract only its owned fields."
            : forceConfiguredDocumentType
                ? "Identify this complete document as exactly one of the configured document types below. Make the best supported choice from that closed list; do not return Unknown. Then extract only the fields owned by the selected type."
                : "First identify this complete document as exactly one of the configured document types below. Then extract only the fields owned by that selected type. If no configured type is supported by the document, use \"Unknown\" and return no fields or line items.";
        // The layout explanation must match the way the OCR text was formatted: gap-aligned
        // columns in one mode, and indentation with | separators in the other.
        string layout = GapAlignedLineItemText
            ? "Cells printed on the same physical row appear together on one line, separated by runs of spaces roughly proportional to the printed horizontal distance between them: a small gap means adjacent cells and a wide gap means separate columns. Every line starts at the left margin. The space runs are layout aids, not printed characters; do not copy them into values."
            : "Leading spaces preserve visual indentation and | separates OCR segments aligned in the same printed row. They are layout aids, not printed characters; do not copy them into values.";
        // The paragraph that makes the transcription authoritative over the image is added only
        // when vision is in use and the hybrid vision policy is not its default value.
        string vision = usesVision && HybridVisionPolicy.Configured != default
            ? "The page images show you where things are printed: which column a number sits in, which address block is the vendor's, which label a value belongs to. Use them for that. The transcription below is what the page actually SAYS, and it is authoritative for the characters — above all for dates and for the sign of any amount, including a figure printed in parentheses or with a trailing minus, which are negative. Where the image and the transcription disagree about a date or about whether an amount is negative, the transcription is right.\n\n"
            : "";
        // With vision, the OCR is labelled as character verification; without it, the label says
        // whether the evidence is the complete document or only selected pages.
        string evidence = usesVision
            ? " for character verification"
            : evidenceIsComplete
                ? " (complete document evidence)"
                : " (bounded representative pages from the complete document; use the declared page count and page labels)";

        // The JSON shape given here is the reply contract; the OCR text sits between fixed markers
        // so it is kept apart from the instructions.
        return selection +
            " Return only JSON with exactly this shape:\n" +
            "{\"documentType\":{\"value\":string|null},\"fields\":[{\"name\":string,\"value\":string|null}],\"lineItems\":[{\"description\":string|null,\"quantity\":number|null,\"unitPrice\":number|null,\"amount\":number|null}]}\n\n" +
            "Configured document types and their owned fields: " + documentTypes +
            "\nUse each configured description as the authoritative semantic definition. When a field carries a readingInstruction, follow it exactly: it was written from corrections a person made to this job and overrides your own judgement about where that value is and how much of it to return. Preserve the selected document type name and every selected field name exactly as configured. Include one field entry for every single-valued field belonging to the selected type except fields whose kind is line-items. When a configured field has Multiple true, return a separate field entry with the same configured name for every distinct supported value, in document order; never concatenate those values into one string. Return lineItems only when the selected type contains a line-items field; otherwise return an empty array.\n\n" +
            "Classify by the document's business purpose and complete substantive content, not by its largest printed heading alone. Generic headings such as INVOICE, STATEMENT, FORM, REPORT, or APPLICATION can appear on documents owned by a more specialized configured workflow. When a generic configured type and a specialized configured type overlap, select the specialized type only when its distinctive parties, identifiers, terminology, periods, or table columns are supported across the document. Otherwise select the generic type.\n\n" +
            "The vendor is the seller, issuer, station, service provider, or organization sending the bill. The customer is the party being billed, commonly labeled Bill To, Client, Advertiser, Agency, or Recipient. Do not reverse these roles based merely on which address block is larger. When a configured name or address asks for a complete party block, include every printed person, organization, and address line belonging to that block. Transcribe names and identifiers exactly as printed; do not silently correct spelling.\n\n" +
            "Preserve identifiers exactly. Normalize dates to YYYY-MM-DD only when unambiguous. Return monetary values without currency symbols or thousands separators. A line item is one billable product or service charge. Create a row only when the row has its own printed extended amount, or when an explicit quantity and unit price identify the charge. An indented zero-price option beneath a priced package is a modifier belonging to the priced parent row, not another billable row. Repeated schedule dates, broadcast times, service occurrences, serial numbers, legal clauses, and other subordinate detail belong to their parent charge and are not separate line items. Do not return subtotal, tax, total, amount due, or payment rows as line items. Keep wrapped descriptions and billable rows together and include every line item in document order. For line items, description contains only the product or service description; do not append SKU/ID, service period, quantity phrases, or neighboring numeric columns. Quantity may come from phrases such as \"Quantity: 1 User\". Amount is the extended line subtotal printed for that row; do not substitute the invoice total. UnitPrice is null when the document does not print enough information to identify it without calculation. Use null rather than guessing.\n\n" +
            layout + "\n\n" +
            vision +
            "PP-OCRv6 transcription" + evidence + ":\n--- OCR ---\n" +
            ocrText +
            "\n--- END OCR ---";
    }

    /// <summary>
    /// The type's single line-items field supplies its reading instruction. Single throws if there
    /// are zero such fields or more than one.
    /// </summary>
    private static string BuildLineItemPrompt(DocumentTypeSchema documentType, string ocrText, bool evidenceIsComplete) =>
        ZaldaRenSemanticReaderBuilder.BuildLineItemPromptText(
            documentType.Name, documentType.Description, ocrText, evidenceIsComplete,
            documentType.Fields.Single(field => field.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase)).ReadingInstruction);

    /// <summary>
    /// Asks for exactly one item per numbered printed row, in order, using rows that were already
    /// aligned to the table columns, and forbids calculating missing values.
    /// </summary>
    private static string BuildFocusedLineItemPrompt(DocumentTypeSchema documentType, string printedRows) =>
        $"Re-read the billable line items in this mechanically isolated {documentType.Name} table. Return only JSON with exactly this shape:\n" +
        "{\"lineItems\":[{\"description\":string|null,\"quantity\":number|null,\"unitPrice\":number|null,\"amount\":number|null}]}\n\n" +
        "The evidence below has already been aligned to the printed table's columns. Return one item for each numbered printed row, in the same order. Copy only cells explicitly printed for that row. Never calculate, infer, or repair a missing quantity, unit price, amount, or description. Do not add a row, combine rows, omit a row, or return a heading, total, tax, payment, balance, or identifier as a line item. Remove currency symbols and thousands separators from numeric JSON values; preserve the printed description.\n\n" +
        $"Focused PP-OCRv6 table rows:\n--- TABLE ROWS ---\n{printedRows}\n--- END TABLE ROWS ---";

    // A blank value is recovered from its evidence text only when that text
    // holds exactly one candidate of the field's kind.
    private static string? RecoverEvidenceValue(RawField field, FieldSchema? schema)
    {
        // A non-blank value is returned unchanged. Without a schema or any evidence text, the
        // original blank value is kept.
        if (!string.IsNullOrWhiteSpace(field.Value) || schema is null || string.IsNullOrWhiteSpace(field.EvidenceText))
            return field.Value;

        // Numeric kinds accept an optional currency symbol, grouped thousands, up to two decimals
        // and a trailing %. For example, "Total 1,234.50 USD" yields "1,234.50".
        string? pattern = schema.Kind.Trim().ToLowerInvariant() switch
        {
            "integer" or "decimal" or "number" or "currency" or "percentage" =>
                @"(?<![\p{L}\p{N}])(?:[$€£¥]\s*)?(?<value>[+-]?(?:\d{1,3}(?:[,.]\d{3})+|\d+)(?:[,.]\d{1,2})?)(?:\s*%)?(?![\p{L}\p{N}])",
            "date" => @"(?<!\d)(?<value>(?:\d{4}[-/.]\d{1,2}[-/.]\d{1,2}|\d{1,2}[-/.]\d{1,2}[-/.]\d{2,4}))(?!\d)",
            "email" => @"(?<value>[^@\s]+@[^@\s]+\.[^@\s]+)",
            "phone" => @"(?<value>\+?\d[\d\s().-]{6,}\d)",
            _ => null,
        };
        // Kinds without a pattern return null rather than the original blank value.
        if (pattern is null)
            return null;

        // Duplicates are merged case-insensitively before counting, so the same value printed
        // twice still counts as one candidate. "1,234.50 and 99" gives two candidates and
        // therefore null.
        var values = Regex.Matches(field.EvidenceText, pattern, RegexOptions.CultureInvariant)
            .Select(match => match.Groups["value"].Value.Trim())
            .Where(value => value.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        return values.Count == 1 ? values[0] : null;
    }

    private static RawField RecoverField(RawField field, FieldSchema? schema, string ocrText)
    {
        // Evidence recovery comes first; the whole-OCR label search runs only when it found
        // nothing and a schema exists.
        string? value = RecoverEvidenceValue(field, schema);
        if (!string.IsNullOrWhiteSpace(value) || schema is null)
            return field with { Value = value };
        // A labeled hit replaces both the value and the evidence text, so the evidence shows where
        // the value was found.
        if (FindLabeledValue(schema, ocrText) is { } labeled)
            return field with { Value = labeled.Value, EvidenceText = labeled.Evidence };
        return field;
    }

    // Finds a value printed beside (or on the line after) one of the field's
    // labels in the OCR text.
    internal static (string Value, string Evidence)? FindLabeledValue(FieldSchema schema, string ocrText)
    {
        // Only these eight kinds are searched; any other kind returns null at once.
        string kind = schema.Kind.Trim().ToLowerInvariant();
        if (kind is not ("integer" or "decimal" or "number" or "currency" or "percentage" or "date" or "phone" or "email"))
            return null;

        bool isTotal = schema.Name.Trim().Equals("Total", StringComparison.OrdinalIgnoreCase);
        // Aliases are tried in list order and the first hit wins, so specific labels come before
        // generic ones. "Grand Total 50.00" matches "grand total" before "total" is tried.
        string[] labels = schema.Name.Trim().ToLowerInvariant() switch
        {
            "total" => ["grand total", "total amount due", "total due", "amount due", "balance due", "total amount", "total payable", "amount payable", "total ttc", "totale", "total"],
            "subtotal" => ["subtotal", "sub total", "subttl"],
            "cash tendered" => ["cash tendered", "amount tendered", "cash"],
            "credit card amount" => ["credit card", "creditcard", "card amount", "debit card", "debit tend", "debit"],
            "item count" => ["item count", "items", "item", "pcs"],
            "service charge" => ["service charge", "svc chg", "service"],
            "transaction date" => ["transaction date", "date time", "date"],
            "transaction time" => ["transaction time", "time"],
            _ => [schema.Name],
        };
        // Blank lines are removed, so the next and previous lines below are the neighbouring
        // non-blank lines.
        var lines = ocrText.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Trim())
            .Where(line => line.Length > 0)
            .ToList();

        foreach (string label in labels)
        {
            string normalizedLabel = NormalizeLabel(label);
            // Single-word labels, and every Total label, must be followed by a number, except for
            // email and phone kinds. This stops "cash" from matching "Cashier", whose remainder
            // "ier" does not start with a digit.
            bool needsNumber = (isTotal || !label.Trim().Contains(' ')) && kind is not ("email" or "phone");
            for (int index = 0; index < lines.Count; index++)
            {
                string normalizedLine = NormalizeLabel(lines[index]);
                // A line matches when its normalized form equals the label or starts with it; text
                // after the label is the remainder passed to the number test.
                if (normalizedLine != normalizedLabel && !normalizedLine.StartsWith(normalizedLabel, StringComparison.Ordinal))
                    continue;
                if (needsNumber && !NumberFollowsLabel(normalizedLine.Substring(normalizedLabel.Length), kind))
                    continue;
                if (isTotal && (normalizedLine.StartsWith("subtotal", StringComparison.Ordinal) ||
                                normalizedLine.StartsWith("tax", StringComparison.Ordinal)))
                    continue;

                // Currency values are looked for on the label line and then the next line. Other
                // kinds also try the previous line, last.
                int[] candidates = kind == "currency" ? [index, index + 1] : [index, index + 1, index - 1];
                foreach (int candidate in candidates)
                {
                    if (candidate < 0 || candidate >= lines.Count)
                        continue;
                    // A neighbouring line containing letters is rejected for currency, so a value
                    // is not taken from another labelled row.
                    if (kind == "currency" && candidate != index && lines[candidate].Any(char.IsLetter))
                        continue;
                    string? value = ExtractSingleValue(kind, lines[candidate]);
                    if (value is not null)
                        return (value, candidate == index ? lines[index] : lines[index] + " " + lines[candidate]);
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Applies Unicode normalization, lowercases, and keeps only letters and digits, so
    /// "Sub-Total:" becomes "subtotal".
    /// </summary>
    private static string NormalizeLabel(string value) =>
        string.Concat(value.Normalize().ToLowerInvariant().Where(char.IsLetterOrDigit));

    private static bool NumberFollowsLabel(string rest, string kind)
    {
        // An empty remainder passes, because the value may sit on an adjacent line; a remainder
        // that starts with a digit also passes.
        if (rest.Length == 0 || char.IsDigit(rest[0]))
            return true;
        // Numeric kinds also accept a 3-character code from LabelCurrencyCodes, followed by the
        // end or a digit. For example, "Total USD 12.00" leaves "usd1200", which passes only if
        // that set holds "usd".
        return kind is "currency" or "decimal" or "number" or "integer" &&
            rest.Length >= 3 &&
            LabelCurrencyCodes.Contains(rest.Substring(0, 3)) &&
            (rest.Length == 3 || char.IsDigit(rest[3]));
    }
}
