/*
 * Runs the field-discovery passes of the semantic extraction client against a structured
 * completion backend, then seals their results with SHA-256 digests. One pass curates numbered
 * candidate fields, another reconciles fields from example texts and table evidence, and another
 * classifies a document and then discovers its indexing fields. Further passes fill in residual
 * fields or extract discovered line items. ClassifyDiscoveryAsync builds a
 * DiscoveryClassificationState that DiscoverFieldsAsync consumes. MarkPreparedDiscoveryComplete
 * refreshes the digests once line items are attached, and TryValidateChampionCompletion later
 * checks that the image paths, OCR text and result still match what was sealed.
 */
using System.Text.Json;
using ZaldaRen.SemanticReader;
using ZaldaRen.CloudSemanticProtocol;
using SkiaSharp;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class SemanticExtractionClient : IDisposable
{
    /// <summary>
    /// Trims the candidates, drops blank ones, removes case-insensitive duplicates and caps each
    /// list before numbering it. A document candidate whose CandidateIdentity matches a table
    /// candidate is removed, so the table list keeps the shared concept. The model sees only
    /// numbered candidates and returns numbers, which SelectCandidates maps back to names by
    /// position. Nothing is sent to the model when no document candidates are left.
    /// </summary>
    internal async Task<LabUsefulFieldDiscoveryResult> CurateUsefulFieldsAsync(
        LabUsefulFieldCurationRequest request,
        CancellationToken cancellationToken)
    {
        // Distinct runs before Take, so the cap of 30 counts distinct values and keeps the first
        // spelling met. For example, "Total", " total " and "" reduce to the single entry "Total".
        var documentCandidates = request.CandidateDocumentFields
            .Select(static value => value.Trim())
            .Where(static value => value.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(30)
            .ToArray();
        var tableCandidates = request.CandidateRepeatingTableColumns
            .Select(static value => value.Trim())
            .Where(static value => value.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(DefaultDiscoveryScalarFieldBound)
            .ToArray();
        // Identities are compared ordinally, so any case or spacing tolerance must come from what
        // CandidateIdentity returns.
        var tableIdentities = tableCandidates.Select(CandidateIdentity).ToHashSet(StringComparer.Ordinal);
        documentCandidates = documentCandidates
            .Where(value => !tableIdentities.Contains(CandidateIdentity(value)))
            .ToArray();
        // With no document candidates the result reports no repeating rows, even when table
        // candidates exist.
        if (documentCandidates.Length == 0)
            return new LabUsefulFieldDiscoveryResult(false, Array.Empty<string>(), Array.Empty<string>());

        // Numbering starts at 1 to match the schema minimum. For example, ["Invoice Number",
        // "Total"] becomes "1. Invoice Number\n2. Total", and an answer of 2 maps back to "Total".
        var documentOptions = string.Join("\n", documentCandidates.Select(static (value, index) => $"{index + 1}. {value}"));
        // "none" tells the model there is nothing to choose from, and the schema's maxItems of 0
        // enforces the same thing.
        var tableOptions = tableCandidates.Length == 0
            ? "none"
            : string.Join("\n", tableCandidates.Select(static (value, index) => $"{index + 1}. {value}"));
        var prompt =
            $"Curate the smallest practical schema for the {request.DocumentType} document type using only the numbered candidates below. " +
            "Select 5 to 8 essential single-value fields whose changing values are most useful for indexing, lookup, workflow, and export. " +
            "Avoid redundant concepts, operational trivia, and static text. Decide whether the table candidates represent a genuine repeating row table for this document type. " +
            "If they do, select only 3 to 6 essential columns; otherwise select none. Never select the same concept as both a document field and a table column. Return candidate numbers only." +
            "\n\nDOCUMENT FIELD CANDIDATES\n" + documentOptions +
            "\n\nREPEATING COLUMN CANDIDATES\n" + tableOptions;
        // The item bounds shrink with the candidate count so the schema can always be satisfied.
        // With 3 document candidates, minItems and maxItems are both 3 and the largest allowed
        // number is 3. The table maximum is held at 1 or more so it never falls below the minimum
        // of 1 when there are no table candidates.
        var schema = new
        {
            type = "json_object",
            schema = new
            {
                type = "object",
                properties = new
                {
                    documentFieldNumbers = new
                    {
                        type = "array",
                        minItems = Math.Min(5, documentCandidates.Length),
                        maxItems = Math.Min(8, documentCandidates.Length),
                        uniqueItems = true,
                        items = new
                        {
                            type = "integer",
                            minimum = 1,
                            maximum = documentCandidates.Length
                        }
                    },
                    useRepeatingRows = new { type = "boolean" },
                    repeatingTableColumnNumbers = new
                    {
                        type = "array",
                        minItems = 0,
                        maxItems = Math.Min(6, tableCandidates.Length),
                        uniqueItems = true,
                        items = new
                        {
                            type = "integer",
                            minimum = 1,
                            maximum = Math.Max(1, tableCandidates.Length)
                        }
                    }
                },
                required = new[]
                {
                    "documentFieldNumbers",
                    "useRepeatingRows",
                    "repeatingTableColumnNumbers"
                },
                additionalProperties = false
            }
        };
        // Curation is text-only, so no page images are passed.
        var answer = await CompleteExtractionResponseAsync<RawUsefulFieldCuration>(
            HeavySemanticOperation.DiscoverFields,
            Array.Empty<HeavySemanticImageInput>(),
            prompt,
            schema,
            cancellationToken);
        // A true answer from the model is ignored when there were no table candidates, and table
        // columns are mapped only when the flag survives.
        var useRepeatingRows = answer.UseRepeatingRows && tableCandidates.Length > 0;
        return new LabUsefulFieldDiscoveryResult(
            useRepeatingRows,
            SelectCandidates(answer.DocumentFieldNumbers, documentCandidates),
            useRepeatingRows
                ? SelectCandidates(answer.RepeatingTableColumnNumbers, tableCandidates)
                : Array.Empty<string>());
    }

    /// <summary>
    /// Asks the model for free-form field names, each at most 80 characters, from full example
    /// documents and table-reader evidence, then cleans them with CleanNames. Unlike curation, the
    /// repeating-rows flag is not a model answer here. It is true only when at least one line-item
    /// name survives cleaning.
    /// </summary>
    internal async Task<LabUsefulFieldDiscoveryResult> ReconcileUsefulFieldsAsync(
        LabUsefulFieldReconciliationRequest request,
        CancellationToken cancellationToken)
    {
        // Each example is fenced with its 1-based index, so the first one reads "--- DOCUMENT 1
        // ---" … "--- END DOCUMENT 1 ---".
        var exampleText = string.Join("\n\n", request.Examples.Select(
            (text, index) => $"--- DOCUMENT {index + 1} ---\n{text}\n--- END DOCUMENT {index + 1} ---"));
        var tableEvidence = request.TableEvidence.Count == 0
            ? "No table regions detected."
            : string.Join("\n", request.TableEvidence);
        var prompt =
            $"Determine the final schema for these examples of the {request.DocumentType} document type using the documents and table-reader evidence. Return the essential fields a typical organization would use. "
            + "Typically use fewer than seven document fields. A line-item field is a column repeated across multiple rows within one document. Ordinary form sections are document fields, not line items. The table-reader evidence may include imperfect detections."
            + $"\n\nTABLE-READER EVIDENCE\n{tableEvidence}\n\n{exampleText}";
        var schema = new
        {
            type = "json_object",
            schema = new
            {
                type = "object",
                properties = new
                {
                    documentFields = new
                    {
                        type = "array",
                        uniqueItems = true,
                        items = new
                        {
                            type = "string",
                            maxLength = 80
                        }
                    },
                    lineItemFields = new
                    {
                        type = "array",
                        uniqueItems = true,
                        items = new
                        {
                            type = "string",
                            maxLength = 80
                        }
                    }
                },
                required = new[] { "documentFields", "lineItemFields" },
                additionalProperties = false
            }
        };
        var answer = await CompleteExtractionResponseAsync<RawUsefulFieldList>(
            HeavySemanticOperation.DiscoverFields,
            Array.Empty<HeavySemanticImageInput>(),
            prompt,
            schema,
            cancellationToken);
        var lineItems = CleanNames(answer.LineItemFields);
        return new LabUsefulFieldDiscoveryResult(lineItems.Count > 0, CleanNames(answer.DocumentFields), lineItems);
    }

    /// <summary>
    /// Chains the two discovery steps with no known type, so classification runs unless
    /// LabUseDiscoveryTypeAuthority skips it.
    /// </summary>
    public async Task<SemanticDiscoveryResult> DiscoverAsync(
        IReadOnlyList<string> imagePaths,
        string ocrText,
        CancellationToken cancellationToken,
        bool evidenceIsComplete = true,
        SemanticWorkContext? workContext = null)
    {
        var classification = await ClassifyDiscoveryAsync(ocrText, cancellationToken, evidenceIsComplete, workContext, null, imagePaths);
        return await DiscoverFieldsAsync(imagePaths, classification, cancellationToken);
    }

    /// <summary>
    /// Runs the first semantic signal that can be available before rendering or
    /// after parallel rendering has claimed it: open document classification.
    /// Its prompt identifies the domain before field questions are asked.
    /// </summary>
    internal async Task<DiscoveryClassificationState> ClassifyDiscoveryAsync(
        string ocrText,
        CancellationToken cancellationToken,
        bool evidenceIsComplete = true,
        SemanticWorkContext? workContext = null,
        string? knownDocumentType = null,
        IReadOnlyList<string>? imagePaths = null)
    {
        // The timestamp is taken before classification and carried in the state, so the elapsed
        // time reported by DiscoverFieldsAsync covers both steps.
        var startedTimestamp = System.Diagnostics.Stopwatch.GetTimestamp();
        // The field prompt is built here but sent only later by DiscoverFieldsAsync.
        var prompt = BuildDiscoveryPrompt(ocrText, evidenceIsComplete);
        // Three cases apply. A non-blank known type is trimmed and counts as a completed
        // classification. When LabUseDiscoveryTypeAuthority is set, the type is left null and not
        // completed, so DiscoverFieldsAsync takes the type from the field answer. Otherwise
        // ClassifyWithCompletionAsync decides.
        var classification = string.IsNullOrWhiteSpace(knownDocumentType)
            ? LabUseDiscoveryTypeAuthority
                ? new ClassificationCompletion(null, false)
                : await ClassifyWithCompletionAsync(ocrText, cancellationToken, workContext, imagePaths)
            : new ClassificationCompletion(knownDocumentType.Trim(), true);
        return new DiscoveryClassificationState(
            ocrText,
            evidenceIsComplete,
            prompt,
            workContext,
            classification.Type,
            classification.Completed,
            startedTimestamp);
    }

    /// <summary>
    /// Requests the complete document contract after prose classification. The
    /// structured completion is a separate boundary so it cannot overwrite the prose.
    /// </summary>
    internal async Task<SemanticDiscoveryResult> DiscoverFieldsAsync(
        IReadOnlyList<string> imagePaths,
        DiscoveryClassificationState classification,
        CancellationToken cancellationToken)
    {
        // Images are prepared only for an image reader, and a text reader sends an empty image
        // list.
        var graniteImages = IsImageReader
            ? await PrepareGraniteImagesAsync(imagePaths, cancellationToken)
            : Array.Empty<HeavySemanticImageInput>();
        // The shared reader input falls back to a page count of 1 when there is no work context.
        var answerTask = CompleteExtractionResponseAsync<RawDiscovery>(
                HeavySemanticOperation.DiscoverFields,
                graniteImages,
                classification.Prompt,
                DiscoveryResponseFormat(),
                cancellationToken,
                classification.WorkContext,
                sharedInput: SharedSemanticReader.Discovery(
                    classification.OcrText,
                    classification.EvidenceIsComplete,
                    classification.WorkContext?.PageCount ?? 1));
        var answer = await answerTask;

        // A type from classification always wins. Otherwise the field answer's type is trimmed,
        // and a placeholder answer becomes "Unclassified Document".
        var documentType = classification.Type
            ?? (IsSchemaPlaceholder(answer.DocumentType.Value)
                ? "Unclassified Document"
                : answer.DocumentType.Value.Trim());
        // Fields with scaffolding or control names are dropped. A scaffolding value becomes null
        // while the field itself is kept, and the remaining list is capped at
        // DiscoveryScalarFieldBound.
        var rawFields = answer.Fields
            .Where(field => !ModelPlaceholders.IsScaffolding(field.Name) && !IsDiscoveryControlField(field.Name))
            .Select(field => new SemanticDiscoveryField(
                field.Name.Trim(),
                NormalizeDiscoveredFieldKind(field.Kind),
                ModelPlaceholders.IsScaffolding(field.Value) ? null : field.Value?.Trim(),
                field.EvidenceText));
        // Elapsed time is measured from the classification state's start timestamp.
        var result = new SemanticDiscoveryResult(
            documentType,
            answer.DocumentType.EvidenceText,
            CapDiscoveryFields(rawFields),
            answer.HasLineItems,
            System.Diagnostics.Stopwatch.GetElapsedTime(classification.StartedTimestamp).TotalMilliseconds,
            LocalEngineInfo);
        // Field discovery is marked complete here, but the table decision and schema completeness
        // start false. Only MarkPreparedDiscoveryComplete can set them, once line items are
        // attached.
        return AttachChampionCompletion(result, imagePaths, classification.OcrText, classification.Completed, true, false, false);
    }

    /// <summary>
    /// Seals a result with its input digest, a core output digest, a full output digest and the
    /// reader contract digest. All of them are computed from the result before ChampionCompletion
    /// is set, so the digests never cover the completion record itself.
    /// </summary>
    private SemanticDiscoveryResult AttachChampionCompletion(
        SemanticDiscoveryResult result,
        IReadOnlyList<string> imagePaths,
        string ocrText,
        bool openClassificationCompleted,
        bool fieldDiscoveryCompleted,
        bool tableDecisionCompleted,
        bool schemaComplete)
    {
        var coreDigest = DiscoveryOutputDigest(result, false);
        return result with
        {
            ChampionCompletion = new ChampionDiscoveryCompletion(
                DiscoveryInputDigest(imagePaths, ocrText),
                coreDigest,
                DiscoveryOutputDigest(result, true),
                ChampionReaderContractDigest(),
                openClassificationCompleted,
                fieldDiscoveryCompleted,
                tableDecisionCompleted,
                schemaComplete)
        };
    }

    /// <summary>
    /// Drops the completion record when the inputs differ or the core fields changed since sealing.
    /// Otherwise it decides the table and schema flags and re-digests the full output, which now
    /// covers the attached line items.
    /// </summary>
    internal SemanticDiscoveryResult MarkPreparedDiscoveryComplete(
        SemanticDiscoveryResult result,
        IReadOnlyList<string> imagePaths,
        string ocrText)
    {
        if (result.ChampionCompletion is not ChampionDiscoveryCompletion completion
            || !completion.InputDigest.Equals(DiscoveryInputDigest(imagePaths, ocrText), StringComparison.Ordinal)
            || !completion.CoreDigest.Equals(DiscoveryOutputDigest(result, false), StringComparison.Ordinal))
            return result with { ChampionCompletion = null };
        // A table decision counts only when line items exist, even an empty list, and no not-read
        // reason or read issue was recorded.
        var tableDecisionCompleted = result.LineItems is not null
            && string.IsNullOrWhiteSpace(result.LineItemsNotReadReason)
            && string.IsNullOrWhiteSpace(result.LineItemsReadIssue);
        // The field count must stay strictly below the bound, because CapDiscoveryFields stops at
        // the bound. With a bound of 12, a result holding exactly 12 fields may have been cut
        // short, so it is not complete.
        var schemaComplete = completion.OpenClassificationCompleted
            && completion.FieldDiscoveryCompleted
            && tableDecisionCompleted
            && result.Fields.Count < DiscoveryScalarFieldBound;
        return result with
        {
            ChampionCompletion = completion with
            {
                OutputDigest = DiscoveryOutputDigest(result, true),
                TableDecisionCompleted = tableDecisionCompleted,
                SchemaComplete = schemaComplete
            }
        };
    }

    /// <summary>
    /// Succeeds only when the input, core and full output digests all match the current result. On
    /// failure, evidence is left at its default value.
    /// </summary>
    internal static bool TryValidateChampionCompletion(
        SemanticDiscoveryResult result,
        IReadOnlyList<string> imagePaths,
        string ocrText,
        out ChampionCompletionEvidence evidence)
    {
        // Evidence is assigned first so it has a value on every return path.
        evidence = default;
        if (result.ChampionCompletion is not ChampionDiscoveryCompletion completion
            || !completion.InputDigest.Equals(DiscoveryInputDigest(imagePaths, ocrText), StringComparison.Ordinal)
            || !completion.CoreDigest.Equals(DiscoveryOutputDigest(result, false), StringComparison.Ordinal)
            || !completion.OutputDigest.Equals(DiscoveryOutputDigest(result, true), StringComparison.Ordinal))
            return false;
        // The reader contract digest is passed on, not compared, so callers must compare it
        // themselves.
        evidence = new ChampionCompletionEvidence(
            completion.ReaderContractDigest,
            completion.OpenClassificationCompleted,
            completion.FieldDiscoveryCompleted,
            completion.TableDecisionCompleted,
            completion.SchemaComplete);
        return true;
    }

    private string ChampionReaderContractDigest() => ChampionReaderContractDigestForReaderIdentity(ReaderIdentity);

    /// <summary>
    /// Combines a fixed version tag, the reader identity, the shared plan digest and the field
    /// bound. A change to any of these gives a different contract digest.
    /// </summary>
    internal static string ChampionReaderContractDigestForReaderIdentity(string readerIdentity)
    {
        var proof = new System.Text.StringBuilder();
        AddDigestPart(proof, "version", "selective-bootstrap-champion-v1");
        AddDigestPart(proof, "reader", readerIdentity);
        AddDigestPart(proof, "shared-plan", SharedSemanticReader.LocalPlanIdentityDigest);
        AddDigestPart(proof, "discovery-bound", DiscoveryScalarFieldBound.ToString(System.Globalization.CultureInfo.InvariantCulture));
        return DigestText(proof.ToString());
    }

    /// <summary>
    /// Only the path strings are hashed, in list order, not the image contents. The same files
    /// listed in another order give a different digest.
    /// </summary>
    private static string DiscoveryInputDigest(IReadOnlyList<string> imagePaths, string ocrText)
    {
        var proof = new System.Text.StringBuilder();
        foreach (var path in imagePaths)
            AddDigestPart(proof, "image", path);
        AddDigestPart(proof, "ocr", ocrText);
        return DigestText(proof.ToString());
    }

    /// <summary>
    /// With includePreparedDetails false, the digest covers the type, type evidence, line-item
    /// flag, engine and fields, which are the parts sealed as the core. With it true, it also
    /// covers the table state, read issues and each row.
    /// </summary>
    private static string DiscoveryOutputDigest(SemanticDiscoveryResult result, bool includePreparedDetails)
    {
        var proof = new System.Text.StringBuilder();
        AddDigestPart(proof, "type", result.DocumentType);
        AddDigestPart(proof, "type-evidence", result.EvidenceText ?? string.Empty);
        AddDigestPart(proof, "has-line-items", result.HasLineItems ? "1" : "0");
        AddDigestPart(proof, "engine", result.Engine is null
            ? string.Empty
            : $"{result.Engine.Provider}|{result.Engine.Model}|{result.Engine.Device}|{result.Engine.TorchVersion}");
        foreach (var field in result.Fields)
            AddDigestPart(proof, "field", string.Join('|', [field.Name, field.Kind, field.Value ?? string.Empty, field.EvidenceText ?? string.Empty]));
        if (includePreparedDetails)
        {
            AddDigestPart(proof, "table-not-read", result.LineItemsNotReadReason ?? string.Empty);
            AddDigestPart(proof, "table-issue", result.LineItemsReadIssue ?? string.Empty);
            AddDigestPart(proof, "table-state", result.LineItems is null ? "missing" : "complete");
            // Rows are formatted with the invariant culture, so numeric values hash the same on
            // any machine locale.
            foreach (var row in result.LineItems ?? [])
                AddDigestPart(proof, "row", FormattableString.Invariant($"{row.Description}|{row.Quantity}|{row.UnitPrice}|{row.Amount}|{row.EvidenceText}"));
        }
        return DigestText(proof.ToString());
    }

    /// <summary>
    /// Length prefixes keep the parts unambiguous. Name "ab" with value "c" becomes "2:ab=1:c\n",
    /// while name "a" with value "bc" becomes "1:a=2:bc\n", so the two never collide.
    /// </summary>
    private static void AddDigestPart(System.Text.StringBuilder proof, string name, string value) => proof
        .Append(name.Length).Append(':').Append(name)
        .Append('=').Append(value.Length).Append(':').Append(value)
        .Append('\n');

    /// <summary>
    /// The result is the lowercase hex form of the SHA-256 hash of the UTF-8 bytes, always 64
    /// characters.
    /// </summary>
    private static string DigestText(string text)
        => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    /// <summary>
    /// Runs one bounded pass after deterministic and type-authoritative sources
    /// have been combined. The supplied field names are evidence of what is already
    /// known, not targets to repeat. The adapter can lower its inference budget and
    /// prompt without changing the fit engine's learning contract.
    /// </summary>
    public async Task<SemanticDiscoveryResult> DiscoverResidualFieldsAsync(
        string ocrText,
        ResidualDiscoveryFocus focus,
        CancellationToken cancellationToken,
        bool evidenceIsComplete = true,
        SemanticWorkContext? workContext = null,
        IReadOnlyList<string>? imagePaths = null)
    {
        // The focus is validated before any image preparation or model call.
        ResidualDiscovery.Validate(focus);
        // This stopwatch times only the residual pass, unlike DiscoverFieldsAsync, which includes
        // classification time.
        var started = System.Diagnostics.Stopwatch.StartNew();
        var pageCount = workContext?.PageCount ?? 1;
        // The prompt comes from the reader builder's residual input, not from
        // BuildDiscoveryPrompt, so the known-field focus shapes what is asked.
        var promptInput = SharedSemanticReader.ResidualDiscoveryInput(
            ocrText,
            evidenceIsComplete,
            pageCount,
            focus);
        // Null image paths are treated as an empty list.
        var graniteImages = IsImageReader
            ? await PrepareGraniteImagesAsync(imagePaths ?? Array.Empty<string>(), cancellationToken)
            : Array.Empty<HeavySemanticImageInput>();
        var answerTask = CompleteExtractionResponseAsync<RawDiscovery>(
            HeavySemanticOperation.DiscoverFields,
            graniteImages,
            SemanticReader.ZaldaRenSemanticReaderBuilder.BuildDiscoveryPrompt(promptInput),
            DiscoveryResponseFormat(),
            cancellationToken,
            workContext,
            sharedInput: SharedSemanticReader.ResidualDiscovery(ocrText, evidenceIsComplete, pageCount, focus));
        var answer = await answerTask;
        var rawFields = answer.Fields
            .Where(field => !ModelPlaceholders.IsScaffolding(field.Name) && !IsDiscoveryControlField(field.Name))
            .Select(field => new SemanticDiscoveryField(
                field.Name,
                NormalizeDiscoveredFieldKind(field.Kind),
                ModelPlaceholders.IsScaffolding(field.Value) ? null : field.Value?.Trim(),
                field.EvidenceText));
        var engine = LocalEngineInfo;
        // The line-item list is explicitly empty rather than null. The document type may be empty
        // when the model gave only a placeholder.
        return new SemanticDiscoveryResult(
            ResidualDiscoveryReturnedDocumentType(answer.DocumentType.Value),
            answer.DocumentType.EvidenceText,
            CapDiscoveryFields(rawFields),
            answer.HasLineItems,
            started.Elapsed.TotalMilliseconds,
            engine,
            Array.Empty<SemanticLineItem>());
    }

    /// <summary>
    /// For example, a placeholder answer gives "", and " Invoice " gives "Invoice".
    /// </summary>
    internal static string ResidualDiscoveryReturnedDocumentType(string value) =>
        // The open field request is the authority for the identity of an existing
        // selected schema. An omitted or template-only request answer is therefore
        // unavailable evidence; it is not a second competing document classifier.
        IsSchemaPlaceholder(value) ? string.Empty : value.Trim();

    /// <summary>
    /// The field bound is interpolated into the prompt, so the number the model is asked for
    /// matches the cap that CapDiscoveryFields applies. The evidenceIsComplete flag switches the
    /// OCR label between complete and bounded representative evidence.
    /// </summary>
    internal static string BuildDiscoveryPrompt(string ocrText, bool evidenceIsComplete) =>
        // A field schema can only be useful after a human or later rule chooses it.
        // The reader therefore proposes reliable recurring identity/control values,
        // saving its kernel budget for a customer's line items and arbitrary layout.
        $"Identify the complete document's broad business type without a configured type list, "
        + "then propose only the most useful recurring indexing fields for documents of that type. "
        + "Return JSON exactly matching the supplied schema."
        + "\n\nUse a concise singular business type that can be reused across many issuers and layouts, such as Invoice, Purchase Order, Credit Memo, Vendor Statement, Receipt, Check, Contract, or Correspondence. Never put a vendor, customer, campaign, product, or form number in the type name. Prefer an established broad type over inventing a near-synonym."
        + $"\n\nPropose up to {DiscoveryScalarFieldBound} of the most useful recurring indexing fields. "
        + "Balance identity and context fields with stable outcome fields such as totals, balances, due amounts, and statuses; do not omit an outcome merely because identity or context fields appear first. "
        + "A field must represent a stable semantic role that would make sense on every "
        + "document assigned to this type, not one-off prose. Repeating table columns and row cells such as Item, Description, Quantity, Unit Price, and line Amount are not scalar fields; report the table through hasLineItems and do not repeat its rows in fields. "
        + "Use concise canonical names such as Invoice Number, Invoice Date, Vendor, Purchase Order Number, Total, Account Number, or Check Number. Give each field one of these kinds: text, identifier, date, currency, number, postal-address, phone, email, barcode. Use currency for a monetary amount such as Total, Amount Due, Balance Due, Tax, Price, or Subtotal even when the page omits a currency symbol; use number only for a non-monetary count or measurement. Return the exact visible value and shortest exact supporting evidence when present. Use null rather than guessing. Set hasLineItems only when the document "
        + "contains a genuine repeating item or transaction table that an operator would index."
        + "\n\nLeading spaces preserve layout and | separates OCR segments aligned in one printed row. They are layout aids, not printed characters."
        + $"\n\nPP-OCRv6 transcription{(evidenceIsComplete ? " (complete document evidence)" : " (bounded representative evidence from the complete document)")}:\n--- OCR ---\n{ocrText}\n--- END OCR ---";

    // The wide open-schema profile should discover a useful set of recurring
    // fields. The configurable lab bound can expose content beyond the normal
    // model review count without changing the compatibility façade.
    internal static IReadOnlyList<SemanticDiscoveryField> CapDiscoveryFields(IEnumerable<SemanticDiscoveryField> fields) =>
        fields.Take(DiscoveryScalarFieldBound).ToList();

    /// <summary>
    /// Extracts line items through the same kernel table contract used after a
    /// known schema has been selected.
    /// </summary>
    public async Task<IReadOnlyList<SemanticLineItem>> ExtractDiscoveredLineItemsAsync(
        string documentType,
        string ocrText,
        CancellationToken cancellationToken,
        bool evidenceIsComplete = true,
        SemanticWorkContext? workContext = null)
    {
        // This overload reads OCR text only, caps the answer at LineItemAnswerBound and reports no
        // read issues.
        var schema = DiscoveredLineItemSchema(documentType);
        var answer = await ExtractLineItemsAsync(
            schema,
            ocrText,
            evidenceIsComplete,
            cancellationToken,
            workContext,
            LineItemAnswerBound);
        return ToDiscoveredLineItems(answer);
    }

    internal async Task<IReadOnlyList<SemanticLineItem>> ExtractDiscoveredLineItemsAsync(
        string documentType,
        string ocrText,
        IReadOnlyList<string> imagePaths,
        CancellationToken cancellationToken,
        bool evidenceIsComplete = true,
        SemanticWorkContext? workContext = null,
        IReadOnlyList<string>? pageOcrTexts = null,
        Action<string>? observeReadIssue = null)
    {
        // The whole OCR text is sent as a single region, alongside the images. The callback
        // receives TableReadIssue's text, which is null when nothing went wrong.
        var schema = DiscoveredLineItemSchema(documentType);
        var answer = await ExtractLineItemsAsync(
            schema,
            [ocrText],
            imagePaths,
            evidenceIsComplete,
            cancellationToken,
            workContext,
            pageOcrTexts);
        observeReadIssue?.Invoke(TableReadIssue(answer));
        return ToDiscoveredLineItems(answer);
    }

    internal async Task<IReadOnlyList<SemanticLineItem>> ExtractDiscoveredLineItemRegionsAsync(
        string documentType,
        IReadOnlyList<string> regions,
        CancellationToken cancellationToken,
        bool evidenceIsComplete = true,
        SemanticWorkContext? workContext = null,
        IReadOnlyList<string>? imagePaths = null,
        IReadOnlyList<string>? pageOcrTexts = null,
        Action<string>? observeReadIssue = null)
    {
        // Each region string is read as separate table evidence, and null image paths become an
        // empty list.
        var schema = DiscoveredLineItemSchema(documentType);
        var answer = await ExtractLineItemsAsync(
            schema,
            regions,
            imagePaths ?? Array.Empty<string>(),
            evidenceIsComplete,
            cancellationToken,
            workContext,
            pageOcrTexts);
        observeReadIssue?.Invoke(TableReadIssue(answer));
        return ToDiscoveredLineItems(answer);
    }

    /// <summary>
    /// Adds one warning per missed page, plus the limit notice when the row bound was filled, and
    /// joins them with spaces. For example, two missed pages and a filled bound give three messages
    /// in one string, while a clean read gives null.
    /// </summary>
    internal static string? TableReadIssue(LineItemAnswer answer)
    {
        var issues = answer.MissedPages.Select(MissedTablePageWarning).ToList();
        if (answer.FilledBound)
            issues.Add(TableReadingLimitReached);
        return issues.Count == 0 ? null : string.Join(" ", issues);
    }

    /// <summary>
    /// The schema holds a single "Line Items" field, so the table kernel reads only rows under the
    /// discovered type.
    /// </summary>
    internal static DocumentTypeSchema DiscoveredLineItemSchema(string documentType) => new(
            documentType,
            new[] { new FieldSchema("Line Items", "line-items", false, true) },
            "Discovered " + documentType + " line-item table.");

    /// <summary>
    /// Each raw row is first passed through RecoverLineItem, then its description is cleaned using
    /// its quantity. Every row gets the same fixed value of 0.5 in the fifth position.
    /// </summary>
    private static IReadOnlyList<SemanticLineItem> ToDiscoveredLineItems(LineItemAnswer rawItems) => rawItems.Rows
        .Select(RecoverLineItem)
        .Select(item => new SemanticLineItem(
            CleanLineItemDescription(item.Description, item.Quantity),
            item.Quantity,
            item.UnitPrice,
            item.Amount,
            0.5,
            item.EvidenceText))
        .ToList();
}
