/*
 * Turns OCR text that has already been transcribed into structured model answers: flat scalar
 * fields, line-item rows in several prompt shapes, and candidate field vocabularies drawn from
 * example documents. Each path builds a prompt and a JSON-schema response format, sends them
 * through CompleteExtractionResponseAsync, and maps the raw records into lab result types. The
 * batch entry points run their documents concurrently with Task.WhenAll and key results by
 * document id with an ordinal comparer, so ids must be unique or ToDictionary throws. Only the
 * scalar path attaches page images. Those images come from the Granite preparation on image
 * readers, or from page-normalized PNGs otherwise.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
namespace ZaldaRen.DocumentEngine;

internal sealed partial class SemanticExtractionClient : IDisposable
{
    /// <summary>
    /// Extracts flat scalar fields from already-transcribed OCR. This is the
    /// production contract: OCR/publication has owned the text and page-scoped
    /// evidence; semantic extraction must not attach or require a second
    /// document representation.
    /// </summary>
    internal Task<IReadOnlyDictionary<string, string?>> ExtractCompactScalarsFromOcrAsync(
        string documentId, string documentType, IReadOnlyList<string> fields, string ocrText, IReadOnlyList<string> imagePaths,
        CancellationToken cancellationToken, SemanticWorkContext? workContext = null,
        bool preferNativeGraniteSchema = false,
        IReadOnlyDictionary<string, string?>? fieldInstructions = null)
    {
        // Instructions whose key matches no requested field are dropped. The kept ones are rekeyed
        // to the field's own spelling, taken from its first case-insensitive match, under an
        // ordinal comparer. This lets the exact-name lookups in ExtractFlatScalarsFromOcrAsync
        // find them: with fields ["Total"], an instruction keyed "total" is stored under "Total".
        return ExtractFlatScalarsFromOcrAsync(new LabScalarWorkItem(
            documentId, documentType, fields, ocrText,
            fieldInstructions is null ? null : fieldInstructions
                .Where(item => fields.Contains(item.Key, StringComparer.OrdinalIgnoreCase))
                .ToDictionary(item => fields.First(field => field.Equals(item.Key, StringComparison.OrdinalIgnoreCase)),
                    item => item.Value, StringComparer.Ordinal),
            imagePaths,
            preferNativeGraniteSchema), cancellationToken, workContext);
    }

    /// <summary>
    /// Cancellation is checked before the answer is computed, and the result is wrapped in a
    /// completed task. It is true only when there is at least one image, vision is active, and both
    /// this client and the active runtime report GPU use. A null runtime yields false.
    /// </summary>
    internal Task<bool> CanUseCompactScalarImageRetryAsync(int imageCount, SemanticWorkContext? workContext, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(imageCount > 0 &&
            _visionActive &&
            UsesGpu == true &&
            _activeRuntime?.UsesGpu == true);
    }

    /// <summary>
    /// Pages are converted one after another, each on the thread pool, so the output order matches
    /// imagePaths. An empty list returns an empty result.
    /// </summary>
    internal static async Task<IReadOnlyList<HeavySemanticImageInput>> PrepareCompactScalarImagesAsync(
        IReadOnlyList<string> imagePaths, CancellationToken cancellationToken)
    {
        var images = new List<HeavySemanticImageInput>();
        foreach (var imagePath in imagePaths)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // This OCR retry path asks for the same prediction artifact as
            // the normal image path: one model-selected, page-normalized arena.
            // Never crop evidence geometry or apply source-side enhancement.
            var modelPage = await Task.Run(() => HybridVisionPolicy.PageImageForModel(imagePath), cancellationToken);
            // Each page arrives from PageImageForModel as bytes and is sent inline as base64 with
            // a PNG media type.
            images.Add(new HeavySemanticImageInput("image/png", Convert.ToBase64String(modelPage)));
        }
        return images;
    }

    /// <summary>OCR-only laboratory bridge. Production engines must not expose
    /// or reacquire a second document representation to scalar extraction.</summary>
    internal async Task<IReadOnlyDictionary<string, IReadOnlyDictionary<string, string?>>> ExtractParallelScalarsFromOcrAsync(
        LabParallelScalarExtractionRequest request, CancellationToken cancellationToken)
    {
        // Every document's scalar extraction starts at once. Each result is paired with its id so
        // the dictionary can be built after all of them complete.
        var answers = await Task.WhenAll(request.Documents.Select(async document => (document.Id,
            Fields: await ExtractFlatScalarsFromOcrAsync(document, cancellationToken))));
        return answers.ToDictionary(answer => answer.Id, answer => answer.Fields, StringComparer.Ordinal);
    }

    /// <summary>OCR-only laboratory bridge.
    /// Each document retains its own current OCR representation.</summary>
    internal async Task<IReadOnlyDictionary<string, IReadOnlyList<LabLineItemValue>>> ExtractParallelLineItemsFromOcrAsync(
        LabParallelLineItemExtractionRequest request, CancellationToken cancellationToken)
    {
        var answers = await Task.WhenAll(request.Documents.Select(async document =>
        {
            // Each document gets a one-field schema whose only field has the line-items kind,
            // which the line-item helpers take as their document type.
            var documentType = new DocumentTypeSchema(document.DocumentType,
                [new FieldSchema("Line Items", "line-items")]);
            LineItemAnswer answer;
            if (document.EvidenceIsTableAligned)
            {
                // A null, zero or negative expected row count returns an empty list for that
                // document without calling the model.
                if (document.ExpectedRowCount is not > 0)
                    return (document.Id, (IReadOnlyList<LabLineItemValue>)[]);
                // Strict benchmark evidence identifies authoritative coordinate
                // tables. The compact evidence path must not re-infer table
                // roles or widen tabular source images.
                var tableRows = (await RetryFocusedLineItemsAsync(
                    documentType,
                    document.OcrText, Math.Clamp(document.ExpectedRowCount.Value, 1, LineItemAnswerBound),
                    cancellationToken)).Select(row => new LabLineItemValue(
                        row.Description, row.Quantity, row.UnitPrice, row.Amount, row.EvidenceText));
                // The expected row count was clamped to between 1 and LineItemAnswerBound before
                // the call, so a larger expectation requests at most the bound. The focused rows
                // are projected straight to lab values, including their evidence text.
                return (document.Id, (IReadOnlyList<LabLineItemValue>)tableRows.ToArray());
            }
            // The variant is matched case-insensitively. Any other value, including null, falls
            // through to the standard ExtractLineItemsAsync prompt capped at LineItemAnswerBound.
            answer = string.Equals(document.PromptVariant, "concise", StringComparison.OrdinalIgnoreCase)
                ? await ExtractConciseLabLineItemsAsync(
                    documentType, document.OcrText, document.EvidenceIsComplete, cancellationToken)
                : string.Equals(document.PromptVariant, "short-keys", StringComparison.OrdinalIgnoreCase)
                    ? await ExtractShortKeyLabLineItemsAsync(
                        documentType, document.OcrText, document.EvidenceIsComplete, cancellationToken)
                    : string.Equals(document.PromptVariant, "array-rows", StringComparison.OrdinalIgnoreCase)
                        ? await ExtractArrayRowLabLineItemsAsync(
                            documentType, document.OcrText, document.EvidenceIsComplete, cancellationToken)
                        : await ExtractLineItemsAsync(
                            documentType, document.OcrText, document.EvidenceIsComplete, cancellationToken, null,
                            LineItemAnswerBound);
            // Rows keep the order the answer produced them in.
            var rows = answer.Rows.Select(row => new LabLineItemValue(
                row.Description, row.Quantity, row.UnitPrice, row.Amount, row.EvidenceText));
            return (document.Id, (IReadOnlyList<LabLineItemValue>)rows.ToArray());
        }));
        // Item2 is the row list from the tuple returned for each document.
        return answers.ToDictionary(answer => answer.Id, answer => answer.Item2, StringComparer.Ordinal);
    }

    private async Task<LineItemAnswer> ExtractConciseLabLineItemsAsync(
        DocumentTypeSchema documentType, string ocrText, bool evidenceIsComplete, CancellationToken cancellationToken)
    {
        // This prompt is written inline rather than built by BuildLineItemPrompt. It labels the
        // OCR as complete or bounded evidence from the flag and passes no images to the model.
        var prompt = $$"""
            Read every billable line-item row from this {{documentType.Name}}. Return only JSON with this shape:
            {"lineItems":[{"description":string|null,"quantity":number|null,"unitPrice":number|null,"amount":number|null}]}

            Keep the printed row order. Copy each value from its own printed column. Description excludes a separate item or SKU code. Exclude subtotal, tax, total, payment and balance rows. Use null when a cell is not printed; never calculate or guess it.

            PP-OCRv6 spatial transcription{{(evidenceIsComplete ? " (complete document)" : " (bounded document evidence)")}}:
            --- OCR ---
            {{ocrText}}
            --- END OCR ---
            """;
        var answer = await CompleteExtractionResponseAsync<RawLineItemExtraction>(
            HeavySemanticOperation.ExtractLineItems, [], prompt,
            LineItemResponseFormat(LineItemAnswerBound),
            cancellationToken);
        // Only this variant forwards the model's truncation flag; the short-key and array-row
        // variants always pass false.
        return ToLineItemAnswer(answer.LineItems, LineItemAnswerBound, answer.Truncated);
    }

    private async Task<LineItemAnswer> ExtractShortKeyLabLineItemsAsync(
        DocumentTypeSchema documentType, string ocrText, bool evidenceIsComplete, CancellationToken cancellationToken)
    {
        // The standard prompt is reused with its JSON shape text swapped for single-letter keys.
        // The ordinal Replace only takes effect if BuildLineItemPrompt emits that exact string;
        // otherwise the prompt keeps the long keys.
        var prompt = BuildLineItemPrompt(documentType, ocrText, evidenceIsComplete)
            .Replace(
                """{"lineItems":[{"description":string|null,"quantity":number|null,"unitPrice":number|null,"amount":number|null}]}""",
                """{"r":[{"d":string|null,"q":number|null,"p":number|null,"a":number|null}]} where d=description, q=quantity, p=unit price, and a=amount""",
                StringComparison.Ordinal);
        var answer = await CompleteExtractionResponseAsync<RawShortLineItemExtraction>(
            HeavySemanticOperation.ExtractLineItems, [], prompt,
            ShortLineItemResponseFormat(),
            cancellationToken);
        // The letters map back positionally: d to description, q to quantity, p to unit price and
        // a to amount. These rows carry no evidence text.
        var rows = answer.R.Select(row => new RawLineItem(row.D, row.Q, row.P, row.A, null)).ToArray();
        return ToLineItemAnswer(rows, LineItemAnswerBound, false);
    }

    private static object ShortLineItemResponseFormat()
    {
        // Descriptions are capped at 360 characters, and every cell may be null.
        var nullable = new { type = new[] { "string", "null" }, maxLength = 360 };
        var number = new { type = new[] { "number", "null" } };
        // Every row property is required, even when its value is null, and
        // no other properties are allowed.
        var row = new
        {
            type = "object",
            properties = new { d = nullable, q = number, p = number, a = number },
            required = new[] { "d", "q", "p", "a" },
            additionalProperties = false,
        };
        // The row array is capped at LineItemAnswerBound, the same bound later passed to
        // ToLineItemAnswer.
        var rows = new { r = new { type = "array", items = row, maxItems = LineItemAnswerBound } };
        // The top-level object must contain r and nothing else.
        return new
        {
            type = "json_object",
            schema = new
            {
                type = "object",
                properties = rows,
                required = new[] { "r" },
                additionalProperties = false,
            },
        };
    }

    private async Task<LineItemAnswer> ExtractArrayRowLabLineItemsAsync(
        DocumentTypeSchema documentType, string ocrText, bool evidenceIsComplete, CancellationToken cancellationToken)
    {
        var prompt = BuildLineItemPrompt(documentType, ocrText, evidenceIsComplete)
            .Replace(
                """{"lineItems":[{"description":string|null,"quantity":number|null,"unitPrice":number|null,"amount":number|null}]}""",
                """{"r":[[description,quantity,unitPrice,amount]]}""",
                StringComparison.Ordinal);
        var answer = await CompleteExtractionResponseAsync<RawArrayLineItemExtraction>(
            HeavySemanticOperation.ExtractLineItems, [], prompt,
            ArrayRowLineItemResponseFormat(),
            cancellationToken);
        var rows = answer.R.Select(row =>
        {
            // Each cell is read by position, and only if it exists and has the expected JSON kind.
            // A numeric value that does not fit a decimal also becomes null through TryGetDecimal.
            // For example, ["Widget","2",3.5] gives description Widget, a null quantity because
            // "2" is a string, price 3.5, and a null amount because the fourth slot is missing.
            var description = row.Length > 0 && row[0].ValueKind == JsonValueKind.String ? row[0].GetString() : null;
            decimal? quantity = row.Length > 1 && row[1].ValueKind == JsonValueKind.Number && row[1].TryGetDecimal(out var parsedQuantity) ? parsedQuantity : null;
            decimal? price = row.Length > 2 && row[2].ValueKind == JsonValueKind.Number && row[2].TryGetDecimal(out var parsedPrice) ? parsedPrice : null;
            decimal? amount = row.Length > 3 && row[3].ValueKind == JsonValueKind.Number && row[3].TryGetDecimal(out var parsedAmount) ? parsedAmount : null;
            return new RawLineItem(description, quantity, price, amount, null);
        }).ToArray();
        return ToLineItemAnswer(rows, LineItemAnswerBound, false);
    }

    private static object ArrayRowLineItemResponseFormat()
    {
        var nullable = new { type = new[] { "string", "null" }, maxLength = 360 };
        var number = new { type = new[] { "number", "null" } };
        // prefixItems fixes the type of each of the four positions: description string, then
        // quantity, unit price and amount as numbers. minItems and maxItems force exactly four
        // cells.
        var row = new { type = "array", prefixItems = new object[] { nullable, number, number, number }, minItems = 4, maxItems = 4 };
        var rows = new { r = new { type = "array", items = row, maxItems = LineItemAnswerBound } };
        return new
        {
            type = "json_object",
            schema = new
            {
                type = "object",
                properties = rows,
                required = new[] { "r" },
                additionalProperties = false,
            },
        };
    }

    /// <summary>
    /// Returns null unless there is exactly one type and it has fields. Field names must be unique
    /// when compared case-insensitively, and every field must be single-valued, read from text,
    /// named, not of the line-items kind, and without a value pattern or format example.
    /// Descriptions are allowed only when readsDescribedFields is set. The work item uses the fixed
    /// id "configured-document", no images, and no native Granite preference.
    /// </summary>
    internal static LabScalarWorkItem? BuildCompactConfiguredWorkItem(
        IReadOnlyList<DocumentTypeSchema> types, string text, bool readsDescribedFields = false)
    {
        if (types.Count != 1 || types[0].Fields.Count == 0) return null;
        var fields = types[0].Fields;
        if (fields.Select(field => field.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != fields.Count ||
            fields.Any(field => field.Multiple || !field.ReadText || string.IsNullOrWhiteSpace(field.Name) ||
                field.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase) ||
                (!readsDescribedFields && !string.IsNullOrWhiteSpace(field.Description)) ||
                !string.IsNullOrWhiteSpace(field.ValuePattern) ||
                !string.IsNullOrWhiteSpace(field.FormatExample)))
            return null;
        // Only fields that yield an instruction are included. The case-insensitive keys cannot
        // collide because the check above has already rejected duplicate names.
        var instructions = fields
            .Select(field => (field.Name, Instruction: CompactInstruction(field)))
            .Where(item => item.Instruction is not null)
            .ToDictionary(item => item.Name, item => item.Instruction!, StringComparer.OrdinalIgnoreCase);
        return new LabScalarWorkItem("configured-document", types[0].Name,
            fields.Select(field => field.Name).ToArray(), text, instructions, null, false);
    }

    /// <summary>
    /// A description and a reading instruction are trimmed and joined by a space: " Invoice total "
    /// and "Include tax" become "Invoice total Include tax". A reading instruction on its own is
    /// returned untrimmed, and blank values count as absent.
    /// </summary>
    private static string? CompactInstruction(FieldSchema field)
    {
        if (string.IsNullOrWhiteSpace(field.Description))
            return string.IsNullOrWhiteSpace(field.ReadingInstruction) ? null : field.ReadingInstruction;
        return string.IsNullOrWhiteSpace(field.ReadingInstruction)
            ? field.Description.Trim()
            : field.Description.Trim() + " " + field.ReadingInstruction.Trim();
    }

    internal async Task<LabUsefulFieldDiscoveryResult> DiscoverFieldCandidatesFromExamplesAsync(
        string documentType, IReadOnlyList<string> examples, CancellationToken cancellationToken)
    {
        // No examples means no model call, and the result reports no repeating rows and empty
        // lists.
        if (examples.Count == 0) return new LabUsefulFieldDiscoveryResult(false, [], []);
        // Examples are wrapped in delimiters numbered from 1 and separated by blank lines, so the
        // model can tell documents apart.
        var body = string.Join("\n\n", examples.Select((text, index) => $"--- DOCUMENT {index + 1} ---\n{text}\n--- END DOCUMENT {index + 1} ---"));
        var prompt = $$"""
            Review these examples of the {{documentType}} document type. Build a broad candidate vocabulary of reusable business field names visibly supported by these documents. A reusable field name describes a value that changes from document to document. Never return a company name, person name, address, identifier, date, amount, or other example value as a field name. Include plausible single-value field names that a user might index, search, route, approve, or export, but exclude decorative text, static instructions, and schema-placeholder words. Separately decide whether the examples visibly contain groups of similar records under recurring column headings. If so, list the reusable repeating column names; otherwise return no repeating columns. This is candidate gathering, not final selection, so retain useful alternatives while keeping single-value fields separate from repeating columns.

            {{body}}
            """;
        // The schema allows 1 to 20 unique single-value names and 0 to 8 unique column names, each
        // at most 80 characters.
        var format = new
        {
            type = "json_object",
            schema = new
            {
                type = "object",
                properties = new
                {
                    hasRepeatingRows = new { type = "boolean" },
                    documentFields = new
                    {
                        type = "array", minItems = 1, maxItems = 20, uniqueItems = true,
                        items = new { type = "string", maxLength = 80 },
                    },
                    repeatingTableColumns = new
                    {
                        type = "array", minItems = 0, maxItems = 8, uniqueItems = true,
                        items = new { type = "string", maxLength = 80 },
                    },
                },
                required = new[] { "hasRepeatingRows", "documentFields", "repeatingTableColumns" },
                additionalProperties = false,
            },
        };
        var answer = await CompleteExtractionResponseAsync<RawUsefulFieldVocabulary>(
            HeavySemanticOperation.DiscoverFields, [], prompt, format, cancellationToken);
        var hasRows = answer.HasRepeatingRows;
        var documentFields = NormalizeFieldNames(answer.DocumentFields);
        // Columns are discarded whenever the model reports no repeating rows, even if it listed
        // some. Both lists pass through NormalizeFieldNames.
        var repeatingColumns = !answer.HasRepeatingRows ? [] :
            NormalizeFieldNames(answer.RepeatingTableColumns);
        return new LabUsefulFieldDiscoveryResult(hasRows, documentFields, repeatingColumns);
    }

    private async Task<IReadOnlyDictionary<string, string?>> ExtractFlatScalarsFromOcrAsync(
        LabScalarWorkItem document, CancellationToken cancellationToken, SemanticWorkContext? workContext = null)
    {
        // Each field becomes one bullet line. When the instruction dictionary has an entry for
        // that exact field name under its own comparer, the instruction follows a colon.
        var fieldList = string.Join("\n", document.Fields.Select(field =>
            document.FieldInstructions?.TryGetValue(field, out var instruction) == true
                ? $"- {field}: {instruction}"
                : $"- {field}"));
        var prompt = $$"""
            Read this {{document.DocumentType}} document and extract these fields:
            {{fieldList}}

            Copy each value exactly as printed. If a printed value points elsewhere on the document, follow that reference. Use null when a field is not present.

            --- DOCUMENT ---
            {{document.OcrText}}
            --- END DOCUMENT ---
            """;
        // Duplicate field names collapse case-insensitively, and the first spelling is kept:
        // ["Total","total"] yields one property, "Total". Each property must be present and be a
        // string or null, and no other keys are allowed.
        var properties = document.Fields.Distinct(StringComparer.OrdinalIgnoreCase)
            .ToDictionary(field => field, _ => (object)new { type = new[] { "string", "null" } }, StringComparer.Ordinal);
        var format = new
        {
            type = "json_object",
            schema = new
            {
                type = "object",
                properties,
                required = properties.Keys.ToArray(),
                additionalProperties = false,
            },
        };
        // A null ImagePaths is treated as an empty list. Non-image readers pass
        // PageImages.PrepareAsync the page count, ReaderAdmissionWidth and a deferred factory
        // instead of already-prepared images.
        var images = IsImageReader
            ? await PrepareGraniteImagesAsync(document.ImagePaths ?? [], cancellationToken)
            : await PageImages.PrepareAsync((document.ImagePaths ?? []).Count, ReaderAdmissionWidth,
                () => PrepareCompactScalarImagesAsync(document.ImagePaths ?? [], cancellationToken), cancellationToken);
        // The trace reports counts only, never document text.
        if (TraceCalls)
            Console.Error.WriteLine($"@@SCALAR-INPUT@@ fields={document.Fields.Count} images={images.Count} ocr_characters={document.OcrText.Length}");
        // The declared page count is the larger of the image count and the context's page count,
        // with a minimum of 1. For example, 0 images with PageCount 3 gives 3, and 2 images with
        // no context gives 2. The payload is sent as shared text input when there are no images
        // and as shared vision input otherwise.
        var payload = IsImageReader && document.PreferNativeGraniteSchema
            ? SharedSemanticReader.GraniteScalars(
                document.Fields.Select(field => new FieldSchema(field, "text",
                    ReadingInstruction: document.FieldInstructions?.GetValueOrDefault(field))).ToArray(),
                wireNames: null, pages: Math.Max(images.Count, Math.Max(1, workContext?.PageCount ?? 1)),
                ocrText: document.OcrText)!
            : SharedSemanticReader.CompactScalars(document.OcrText, document.DocumentType,
                document.Fields, document.FieldInstructions,
                declaredPageCount: Math.Max(images.Count, Math.Max(1, workContext?.PageCount ?? 1)));
        // This helper is the redundant one-document bridge to the same batched
        // OCR-only contract. It must not preserve/revive a lazy document-image
        // callback or introduce separate provider prompt, schema, retry, or
        // response parsing.
        return await CompleteExtractionResponseAsync<Dictionary<string, string?>>(
            HeavySemanticOperation.ExtractConfiguredScalars, images, prompt, format,
            cancellationToken, workContext, sharedInput: images.Count == 0 ? payload : null,
            sharedVisionInput: images.Count > 0 ? payload : null);
    }
}
