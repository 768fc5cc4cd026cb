/*
 * Turns one semantic reading of a document's pages into schema-shaped results: header fields,
 * line-item rows and review findings. For each header field, a value is chosen from a printed
 * purchase order reference, a value under the field's own printed label, a barcode or the model's
 * first usable reading. That value is then grounded in page lines and given a source, a status and
 * a confidence. The whole field list is then merged with precomputed fields, verified values,
 * lookups and defaults, with the document type put first. Line items pass through a fixed chain of
 * repairs. Row indexes in the protected set are kept away from the steps that rewrite rows.
 */
#nullable enable
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline
{
    /// <summary>
    /// Only the pages, schema and semantic reading are needed. Each optional argument turns on one
    /// extra step: lookups are applied only when given, precomputed fields replace reader fields of
    /// the same name, and the supplemental table is only offered to its gate. The cancellation
    /// token reaches line-item grounding and nothing else.
    /// </summary>
    internal static SchemaExtraction BuildSchemaExtraction(
        IReadOnlyList<PageResult> pages,
        DocumentTypeSchema? selectedSchema,
        SemanticExtractionResult semantic,
        string? forcedDocumentType = null,
        LookupPlan? lookups = null,
        IReadOnlyList<FieldResult>? verifiedFields = null,
        DocumentTypeSchema? fieldContextSchema = null,
        IReadOnlyList<FieldResult>? precomputedFields = null,
        SupplementalTableResult? supplementalTable = null,
        LayoutLineItemDescriptionMapper.DescriptionMap?
            layoutLineItemDescriptionMap = null,
        ICollection<LayoutLineItemDescriptionMapper.Application>?
            layoutLineItemDescriptionApplications = null,
        CancellationToken cancellationToken = default)
    {
        // Header fields are every schema field except those of kind line-items. With no schema
        // this list is empty, so no header fields are built, and the document type field is the
        // only one added at the front.
        var expectedHeaderFields = selectedSchema?.Fields
            .Where(field => !field.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase))
            .ToList() ?? [];
        // This is an exact, case-sensitive match on the provider name, and it only decides which
        // source label a plain model reading gets.
        var providerLabel = semantic.Engine.Provider == "ZaldaRen faster extraction";
        // The context schema may differ from the selected one. It supplies the barcode candidates
        // and the competing field names, while expectedHeaderFields alone decides which fields are
        // produced.
        var schemaFieldContext = (fieldContextSchema ?? selectedSchema)?.Fields
            .Where(field => !field.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase))
            .ToList() ?? [];
        // Readings are grouped case-insensitively, so "Total" and "total" share one list in
        // reading order. The key keeps the casing seen first.
        var extractedByName = semantic.Extraction.Fields
            .GroupBy(field => field.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.ToList(), StringComparer.OrdinalIgnoreCase);
        var barcodeFields = schemaFieldContext
            .Where(field => field.ReadBarcode)
            .ToList();
        // The names of all context fields are handed to every placement helper below, so a value
        // can be judged against the labels of the other fields.
        var schemaFieldNames = schemaFieldContext.Select(field => field.Name).ToList();
        var fields = expectedHeaderFields.Select(expected =>
        {
            // A field the model never named leaves extractedValues null, and the `?? []` below
            // treats it as no readings.
            extractedByName.TryGetValue(expected.Name, out var extractedValues);

            var allExtractedValues = (extractedValues ?? [])
                .Where(item => !string.IsNullOrWhiteSpace(item.Value))
                .ToList();
            // Blank readings are already gone; SaysNothing removes readings that are not blank but
            // carry no value.
            var usableValues = allExtractedValues.Where(item => !SaysNothing(item.Value))
                .ToList();
            // True only when some non-blank readings exist and every one of them was rejected. Two
            // rejected readings give true, while zero readings give false, so "never read" and
            // "only placeholders" stay apart.
            var allPacketResultsUnreadable = usableValues.Count == 0 && allExtractedValues.Count > 0;

            // The first usable reading wins. If none is usable and the field was not all
            // placeholders, the first raw reading is kept even when blank, so its evidence text
            // can still locate the field. After all placeholders it stays null.
            var extracted = usableValues.FirstOrDefault()
                ?? (allPacketResultsUnreadable ? null : extractedValues?.FirstOrDefault());
            // A multiple field joins its distinct usable values with "; ", so "A", "a", "B"
            // becomes "A; B". A single field takes the chosen reading as is.
            var extractedValue = expected.Multiple
                ? string.Join("; ", usableValues.Select(item => item.Value).Distinct(StringComparer.OrdinalIgnoreCase))
                : extracted?.Value;
            // A printed order reference is sought only for single identifier fields. The
            // document-number form is tried first, then the identifier form, which also sees the
            // model's value.
            var order = expected.Multiple || !string.Equals(expected.Kind, "identifier", StringComparison.OrdinalIgnoreCase)
                ? null
                : FieldPlacement.FindAdmissiblePurchaseOrderDocumentNumber(
                      pages,
                      selectedSchema?.Name,
                      expected.Name,
                      expected.Kind)
                  ?? FieldPlacement.FindAdmissiblePurchaseOrderIdentifier(
                      pages,
                      selectedSchema?.Name,
                      expected.Name,
                      extractedValue,
                      schemaFieldNames);
            // When nothing was found yet, any single field, whatever its kind, may still take a
            // repeated-date order reference.
            order ??= expected.Multiple
                ? null
                : FieldPlacement.FindAdmissibleRepeatedDateOrderReference(
                    pages,
                    selectedSchema?.Name,
                    expected.Name,
                    expected.Kind,
                    extractedValue,
                    schemaFieldNames);
            // A barcode field that does not read text, or that mentions "barcode" in its name or
            // description, must be filled from a barcode. Without a barcode match its value
            // becomes empty.
            var expectsBarcodeText = expected.ReadBarcode
                                     && (!expected.ReadText
                                         || (expected.Name + " " + expected.Description)
                                             .Contains("barcode", StringComparison.OrdinalIgnoreCase));
            // The composite invoice identifier is sought only for single text-reading fields that
            // are not barcode-only. It serves as the fallback for the labelled-scalar search
            // below.
            var invoiceIdentifier = !expected.Multiple
                                    && expected.ReadText
                                    && !expectsBarcodeText
                                        ? FieldPlacement.FindUniqueCompositeInvoiceIdentifier(
                                            pages,
                                            selectedSchema?.Name,
                                            expected.Name,
                                            expected.Kind,
                                            extractedValue)
                                        : null;
            var unique = expected.Multiple || !expected.ReadText || expectsBarcodeText
                ? null
                : FieldPlacement.FindUniqueOwnedScalar(
                      pages,
                      expected.Name,
                      expected.Kind,
                      schemaFieldNames)
                  ?? invoiceIdentifier;
            // The precedence is order reference, then labelled scalar, then model reading. The
            // evidence below follows the same source, so value and lines stay paired.
            var canonicalValue = order?.Value ?? unique?.Value ?? extractedValue;
            var pageEvidence = order is not null
                ? (order.PageNumber, order.LineIndexes)
                : unique is not null
                    ? (unique.PageNumber, unique.LineIndexes)
                    : FindEvidenceWithFallback(pages, extracted?.EvidenceText, [extracted?.Value]);

            // A value found under its own label takes that label's lines as evidence.
            var located = FieldPlacement.Locate(
                pages.FirstOrDefault(page => page.Number == pageEvidence.Item1),
                expected.Name,
                canonicalValue,
                schemaFieldNames);
            // Only the line indexes change here; the page stays the one the evidence already
            // chose.
            if (located.Verdict == FieldPlacement.Placement.OwnLabel)
            {
                pageEvidence = (pageEvidence.Item1, located.LineIndexes);
            }
            // A labelled scalar blocks any barcode. An order reference or a field that does not
            // read barcodes only accepts a barcode whose value matches. A barcode-reading field
            // instead picks among the context's barcode fields. A matched barcode then supplies
            // the value itself.
            var barcodeMatch = unique is not null
                ? null
                : order is not null
                    ? MatchingBarcode(pages, canonicalValue)
                    : expected.ReadBarcode
                        ? SelectBarcodeEvidence(expected, canonicalValue, pages, barcodeFields)
                        : MatchingBarcode(pages, canonicalValue);

            // Value grounding: the value printed on the page where the schema
            // sends its label is authoritative over a model's remembered payee.
            var misplaced = located.Verdict == FieldPlacement.Placement.Misplaced
                            && barcodeMatch is null;
            // For a single field, a value in the carrier's own box can rescue a misplaced reading.
            // It clears the verdict and replaces both the value and the evidence.
            if (misplaced && !expected.Multiple)
            {
                var carrierOwn = FieldPlacement.CarrierOwnBox(
                    pages.FirstOrDefault(page => page.Number == pageEvidence.Item1),
                    expected.Name);
                if (carrierOwn is not null)
                {
                    misplaced = false;
                    canonicalValue = carrierOwn.Value;
                    pageEvidence = (carrierOwn.PageNumber, carrierOwn.LineIndexes);
                }
            }

            // A barcode value wins. Otherwise barcode-only and misplaced fields are emptied, and a
            // null canonical value becomes empty, so value is never null.
            var value = barcodeMatch?.Barcode.Value
                        ?? ((expectsBarcodeText || misplaced) ? string.Empty : canonicalValue)
                        ?? string.Empty;
            // The shape cut applies only to text-derived single values. Barcode payloads and
            // joined multiple values are kept whole.
            if (barcodeMatch is null && !expected.Multiple)
            {
                value = CutToExpectedShape(value, expected);
            }
            // The reconciler sees line evidence only when no barcode is used. Its Value replaces
            // value, and its Interpretation feeds the format step below.
            var checks = DateEvidenceReconciler.Reconcile(
                expected.Kind,
                value,
                pages,
                pageEvidence.Item1,
                barcodeMatch is null ? pageEvidence.Item2 : []);
            value = checks.Value;
            // Split-name completion is tried only on a plain model reading. Values from a barcode,
            // label, order reference or rescue, and multiple fields, are left as they are.
            if (barcodeMatch is null
                && unique is null
                && order is null
                && !misplaced
                && !expected.Multiple)
            {
                var repair = FieldPlacement.CompleteSplitName(
                    pages.FirstOrDefault(page => page.Number == pageEvidence.Item1),
                    expected.Name,
                    expected.Kind,
                    value);
                if (repair is not null)
                {
                    value = repair.Value;
                    pageEvidence = (pageEvidence.Item1, repair.LineIndexes);
                }
            }
            // True only when the first reading's evidence text equals one fixed proposal string
            // exactly. It selects the proposal source label and lets that reading keep its own
            // confidence.
            var reverseAgreesInvoice = extracted?.EvidenceText
                                       == "Selmetec Extract 3.1 proposal · not operator confirmed";
            // A labelled scalar beats every other label. Without a barcode the label depends on
            // barcode-only, proposal, provider, then local evidence. A barcode label names its
            // symbology, plus the learned count when it is above zero.
            var source = unique is not null
                ? "Exact printed field label"
                : barcodeMatch is null
                    ? expectsBarcodeText
                        ? "barcode not decoded"
                        : reverseAgreesInvoice
                            ? "Selmetec Extract 3.1 · confirm this initial reading"
                            : providerLabel
                                ? "GLiNER 2.5 Multi · confirm this initial reading"
                                : "Local document evidence"
                    : expected.LearnedFromCount > 0
                        ? $"barcode ({barcodeMatch.Barcode.Symbology}) · learned from {expected.LearnedFromCount} of your confirmations"
                        : $"barcode ({barcodeMatch.Barcode.Symbology})";
            var interpretation = ApplyExpectedFormat(checks.Interpretation, value, expected);
            // Kind is trimmed and lowercased first, so " Identifier " counts. Barcode values and
            // multiple fields are never checked for partial tokens.
            var textual = barcodeMatch is null
                          && !expected.Multiple
                          && expected.Kind.Trim().ToLowerInvariant()
                              is "text" or "identifier";
            // Each warning below rebuilds the interpretation with a new Status and Message. When
            // several apply, the last one's message is kept, and the placeholder and misplaced
            // warnings come last.
            if (textual && HasOnlyPartialTokenSupport(
                    pages,
                    pageEvidence.Item1,
                    pageEvidence.Item2,
                    value))
            {
                interpretation = interpretation with
                {
                    Status = "warning",
                    Message = "The reading matches only part of a printed word or identifier. " +
                              "Please confirm the complete value; the original reading was preserved.",
                };
            }
            // Disagreement is judged on collapsed forms, so readings that differ only in what
            // CollapseForAgreement removes do not warn.
            if (order is not null
                && !string.IsNullOrWhiteSpace(extractedValue)
                && !CollapseForAgreement(order.Value).Equals(
                    CollapseForAgreement(extractedValue),
                    StringComparison.Ordinal))
            {
                interpretation = interpretation with
                {
                    Status = "warning",
                    Message =
                        $"The value under the printed purchase order label is \"{order.Value}\", " +
                        "which differs from the first reading. Please confirm it.",
                };
            }
            // When an invoice identifier was found, the labelled value must equal the reading
            // exactly. Otherwise only the collapsed forms must agree.
            if (unique is not null
                && !string.IsNullOrWhiteSpace(extractedValue)
                && (invoiceIdentifier is not null
                    ? !string.Equals(unique.Value, extractedValue, StringComparison.Ordinal)
                    : !CollapseForAgreement(unique.Value).Equals(
                        CollapseForAgreement(extractedValue),
                        StringComparison.Ordinal)))
            {
                interpretation = interpretation with
                {
                    Status = "warning",
                    Message =
                        $"The printed {expected.Name} label points to \"{unique.Value}\", " +
                        "which differs from the first reading. Please confirm it.",
                };
            }
            if (barcodeMatch is null
                && !expected.Multiple
                && FieldPlacement.InvoiceIdentifierConflictsWithOrderReference(
                    pages,
                    selectedSchema?.Name,
                    expected.Name,
                    expected.Kind,
                    value))
            {
                interpretation = interpretation with
                {
                    Status = "warning",
                    Message =
                        "This answer is printed under the document number label, while a different " +
                        "identifier is printed under Order. Please confirm the purchase order reference; " +
                        "the original reading was preserved.",
                };
            }
            // For a single field, disagreement means the usable readings collapse to two or more
            // distinct forms. One reading, or repeats of one form, never disagree.
            var disagree = !expected.Multiple
                           && usableValues
                               .Select(item => CollapseForAgreement(item.Value ?? ""))
                               .Distinct()
                               .Count() > 1;
            // The order of cases matters. A barcode uses its own confidence, and an empty value
            // gets 0. An unchanged proposal reading keeps its confidence, capped at
            // DoubtedValueConfidence when warned. Other warned values take DoubtedValueConfidence,
            // and a disputed value is grounded but capped at 0.55. The placeholder and misplaced
            // warnings are set only after this, and by then the value is usually empty.
            var confidence = barcodeMatch is not null
                ? BarcodeConfidence(barcodeMatch.Barcode.Confidence)
                : string.IsNullOrWhiteSpace(value)
                    ? 0
                    : reverseAgreesInvoice && unique is null
                      && string.Equals(extracted!.Value, value, StringComparison.Ordinal)
                        ? interpretation.Status == "warning"
                            ? Math.Min(extracted.Confidence, DoubtedValueConfidence)
                            : extracted.Confidence
                    : interpretation.Status == "warning"
                        ? DoubtedValueConfidence
                    : disagree
                        ? Math.Min(0.55, GroundedConfidence(
                            pages, pageEvidence.Item1, pageEvidence.Item2, value))
                        : GroundedConfidence(
                            pages, pageEvidence.Item1, pageEvidence.Item2, value);

            // Asking the reader a question is not answering it: a placeholder
            // refusal is not a value, so it lands where every other failure does.
            var askedQuestion = allPacketResultsUnreadable
                                && barcodeMatch is null
                                && order is null
                                && unique is null;
            if (askedQuestion)
            {
                interpretation = interpretation with
                {
                    Status = "warning",
                    Message = "The reader answered with a placeholder instead of a value, so nothing was captured.",
                };
            }
            if (misplaced)
            {
                interpretation = interpretation with
                {
                    Status = "warning",
                    Message =
                        $"\"{canonicalValue}\" is printed on this page where a different field's label points, " +
                        "so it was not captured here.",
                };
            }

            // The source override runs misplaced first, then placeholder, then the computed label.
            // The boolean after the page flags review when a required field is empty, when a text
            // value has no evidence lines, or on any warning. Barcode results carry the barcode's
            // page and no line indexes. Retain is told whether the value came from somewhere other
            // than the plain reading.
            return new FieldResult(
                expected.Name,
                value,
                confidence,
                misplaced
                    ? MisplacedValueSource
                    : askedQuestion
                        ? NoValueReadSource
                        : source,
                expected.Required && string.IsNullOrWhiteSpace(value)
                || !string.IsNullOrWhiteSpace(value) && pageEvidence.Item2.Count == 0 && barcodeMatch is null
                || interpretation.Status == "warning",
                barcodeMatch?.PageNumber ?? pageEvidence.Item1,
                barcodeMatch is null ? pageEvidence.Item2 : [],
                interpretation.CanonicalValue,
                interpretation.Status,
                interpretation.Message,
                false,
                barcodeMatch?.Barcode,
                expected.Id,
                expected.Kind,
                null,
                null,
                FieldInstructionUse.Retain(extracted?.InstructionRead, value,
                    expected.Multiple || barcodeMatch is not null || order is not null
                    || unique is not null || misplaced || askedQuestion),
                null,
                null,
                null,
                null,
                semantic.OtherReadings?.GetValueOrDefault(expected.Name),
                null);
        }).ToList();

        // Precomputed fields replace reader fields of the same name, case-insensitively, and the
        // first precomputed one per name wins. They are appended after the remaining reader
        // fields, so the field order changes.
        if (precomputedFields is { Count: > 0 })
        {
            var precomputedByName = precomputedFields
                .GroupBy(field => field.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            // The first reader field per name supplies the cross-check value that layout-map
            // fields carry below.
            var readerValues = fields
                .GroupBy(field => field.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First().Value, StringComparer.OrdinalIgnoreCase);
            fields = fields
                .Where(field => !precomputedByName.ContainsKey(field.Name))
                .Concat(precomputedByName.Values.Select(field =>
                {
                    // Only fields whose source starts with "layout map" and whose reader value is
                    // non-empty get ReaderCheck. All others pass through untouched.
                    if (!field.Source.StartsWith("layout map", StringComparison.OrdinalIgnoreCase)
                        || !readerValues.TryGetValue(field.Name, out var readerValue)
                        || readerValue.Length == 0)
                    {
                        return field;
                    }

                    return field with
                    {
                        ReaderCheck = readerValue,
                    };
                }))
                .ToList();
        }

        // The full field list, including line-items, serves as context here, unlike the
        // header-only list above.
        var unreadableFieldContext = fieldContextSchema?.Fields ?? selectedSchema?.Fields ?? [];
        fields = UnreadFields.Withhold(fields, unreadableFieldContext)
            .ToList();
        // Verified values are restored before lookups and again after them, so the final list
        // holds them even if a lookup rewrote that field.
        fields = RestoreVerifiedValues(fields, verifiedFields);
        if (lookups is not null)
        {
            fields = LookupApplication.Apply(
                    lookups,
                    selectedSchema?.Id,
                    selectedSchema?.Name,
                    fields)
                .ToList();
        }

        fields = RestoreVerifiedValues(fields, verifiedFields);
        // Defaults come last among field steps and so see the restored and looked-up values.
        fields = FieldDefaultValues.Apply(fields, fieldContextSchema?.Fields ?? selectedSchema?.Fields ?? [])
            .ToList();

        // The precedence is operator choice, then model classification, then "Unclassified
        // document". An operator choice gets confidence 1 and its own source. The field is flagged
        // for review when no schema was selected.
        var documentType = forcedDocumentType ?? semantic.Extraction.DocumentType.Value ?? "Unclassified document";
        var documentTypeEvidence = FindEvidenceWithFallback(
            pages,
            semantic.Extraction.DocumentType.EvidenceText,
            [documentType]);
        fields.Insert(0, new FieldResult(
            "Document type",
            documentType,
            forcedDocumentType is null ? semantic.Extraction.DocumentType.Confidence : 1,
            forcedDocumentType is null ? "Local document evidence" : "operator selected type",
            selectedSchema is null,
            documentTypeEvidence.Item1,
            documentTypeEvidence.Item2,
            null,
            "unparsed",
            null,
            forcedDocumentType is not null));
        // Line items are built only when the selected schema has a line-items field. Otherwise
        // grounding is skipped and the table starts empty.
        var lineItemsField = selectedSchema?.Fields.FirstOrDefault(field =>
            field.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase));
        var printableLineItems = lineItemsField is not null;
        // Protection is keyed by row index, and these indexes mark rows that later steps must not
        // rewrite.
        var documentPageProtection = ProtectedLineItemPages(
            semantic.LineItemRecovery,
            semantic.Extraction.LineItems.Count,
            pages);
        var protectedLineItemIndexes = documentPageProtection.Keys.ToHashSet();
        var (tableLineItems, commercialIssue) = printableLineItems
            ? GroundLineItems(
                semantic.Extraction.LineItems, documentPageProtection, pages,
                cancellationToken)
            : ([], null);
        var lineItems = tableLineItems;
        // Removing duplicates shifts row positions, so the protected set is replaced by the one
        // returned with the rows.
        var deduplicated =
            SuppressSamePhysicalLineItemDuplicates(lineItems, protectedLineItemIndexes);
        lineItems = deduplicated.Item1.ToList();
        protectedLineItemIndexes = deduplicated.Item2.ToHashSet();

        // Learned table shift, learned quantity balance and printed quantity and price recovery
        // run in this order, each on the previous result.
        lineItems = ApplyLearnedTableShift(selectedSchema, lineItems, protectedLineItemIndexes).ToList();
        lineItems = ApplyLearnedQuantityBalance(
            selectedSchema,
            lineItems,
            protectedLineItemIndexes).ToList();
        lineItems = RecoverPrintedQuantityAndPrice(
            lineItems,
            pages,
            protectedLineItemIndexes).ToList();
        var supplementalDecision = SupplementalTableGate.Evaluate(
            lineItems, supplementalTable, pages);
        var supplementalRecovery = supplementalDecision.Recovery;
        // Recovered rows replace current rows position by position, except protected positions,
        // which keep their current row.
        if (supplementalRecovery is not null)
        {
            lineItems = supplementalRecovery.Rows
                .Select((row, index) => protectedLineItemIndexes.Contains(index)
                    ? lineItems[index]
                    : row)
                .ToList();
        }
        else if (supplementalTable is not null)
        {
            // A refusal is logged only when a supplemental table was actually supplied.
            LogSupplementalTableRefusal(
                supplementalDecision, "document-reading");
        }
        var appliedLayoutLineItemDescriptionRows = new HashSet<int>();
        lineItems = ApplyLearnedLineItemDescriptions(
            layoutLineItemDescriptionMap,
            lineItems,
            layoutLineItemDescriptionApplications,
            protectedLineItemIndexes,
            appliedLayoutLineItemDescriptionRows,
            pages).ToList();
        // Rows that got a learned layout description join the protected rows as description
        // witnesses. With none applied, the protected set is used directly.
        var descriptionWitnessRows =
            appliedLayoutLineItemDescriptionRows.Count == 0
                ? (IReadOnlySet<int>)protectedLineItemIndexes
                : protectedLineItemIndexes
                    .Concat(appliedLayoutLineItemDescriptionRows)
                    .ToHashSet();
        lineItems = ApplyProvedPrintedItemCodeDescriptions(
            lineItems,
            pages,
            descriptionWitnessRows).ToList();
        var amountBandRepair = ApplyUniqueSubtotalAmountBandRepair(
            lineItems,
            pages,
            protectedLineItemIndexes);
        lineItems = amountBandRepair.Rows.ToList();
        var tableName = selectedSchema is null
            ? null
            : FastTableMapper.DesignedColumns.For(selectedSchema);
        // When the schema's designed columns name no money column, prices are stripped from every
        // unprotected row.
        if (tableName is not null && !tableName.NamesMoney)
        {
            lineItems = lineItems.Select((row, index) =>
                    protectedLineItemIndexes.Contains(index) ? row : WithoutPrices(row, pages))
                .ToList();
        }
        var selectedFieldNames = expectedHeaderFields.Select(field => field.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Validation sees only the selected header fields, and no line items when the schema has
        // no table.
        var extraction = semantic.Extraction with
        {
            Fields = semantic.Extraction.Fields.Where(field => selectedFieldNames.Contains(field.Name)).ToList(),
            LineItems = printableLineItems ? semantic.Extraction.LineItems : [],
        };

        var issues = ValidateExtraction(lineItems, pages, extraction);
        if (commercialIssue is not null)
        {
            issues.Add(commercialIssue);
        }

        if (printableLineItems)
        {
            if (semantic.Extraction.LineItems.Any(row =>
                    row.Source == "fast-table-provisional"))
            {
                issues.Add(new ValidationFinding(
                    "line_item_read_issue",
                    "warning",
                    "Review and confirm these initial TableFormer line-item readings."));
            }
        }

        if (amountBandRepair.RepairedRowIndex is { } repairedRow)
        {
            issues.Add(new ValidationFinding(
                "line_item_read_issue",
                "warning",
                $"Line {repairedRow + 1}: {EngineText.ProductName} found a different amount in the " +
                "exact printed subtotal column. Confirm this row."));
        }

        // One finding for the document, naming what was withheld.
        var misplacedFields = fields.Where(field => field.Source == MisplacedValueSource)
            .Select(field => field.Name)
            .ToList();
        if (misplacedFields is { Count: > 0 })
        {
            issues.Add(new ValidationFinding(
                "misplaced_value",
                "warning",
                misplacedFields.Count == 1
                    ? $"{misplacedFields[0]}: the value read for this field is printed where a different " +
                      "field's label points, so it was not captured."
                    : $"{misplacedFields.Count} fields were given values printed where other fields' labels " +
                      $"point, so they were not captured: {string.Join(", ", misplacedFields)}."));
        }

        // Each semantic warning becomes its own finding, and a null list adds none.
        issues.AddRange(
            (semantic.Warnings ?? System.Array.Empty<string>()).Select(SemanticWarningFinding));

        if (semantic.ModelUnreachable is { Length: > 0 } otherPages)
        {
            issues.Add(PartiallyUnreachableFinding(otherPages));
        }

        if (semantic.LineItemReadIssue is { Length: > 0 } lineItemReadIssue)
        {
            issues.Add(new ValidationFinding(
                "line_item_read_issue",
                "warning",
                lineItemReadIssue));
        }

        issues.AddRange(OperatorPageTurn.RotationFindings(pages));

        var readerIdentity = semantic.CompletedReaderIdentity;
        // The export identity is computed only for a 64-character reader identity, a selected
        // schema and a printable table.
        if (readerIdentity is { Length: 64 }
            && selectedSchema is not null
            && printableLineItems)
        {
            // The line-items field is copied with LearnedFromCount set to zero, so new
            // confirmations do not change the hash.
            var tablePage = selectedSchema.Fields
                .FirstOrDefault(field => field.Kind.Equals(
                    "line-items", StringComparison.OrdinalIgnoreCase)) with
            {
                LearnedFromCount = 0,
            };
            // The hash covers a fixed prefix, the reader identity, the schema's id, name and
            // version, the line-items field, and the engine and profile pairs. The pairs are
            // deduplicated and sorted, so page order or repeats give the same uppercase hex
            // identity.
            var schemataIdentity = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                $"table-export-projection-v1|{readerIdentity}|" +
                JsonSerializer.Serialize(new
                {
                    selectedSchema.Id,
                    selectedSchema.Name,
                    selectedSchema.SchemaVersion,
                    LineItemsField = tablePage,
                }) + "|" + string.Join("|",
                    pages.Select(page => $"{page.OcrEngine}:{page.OcrProfile}")
                        .Distinct()
                        .Order()))));
            // Every row, protected or not, carries the same identity.
            lineItems = [.. lineItems.Select(row => row with
            {
                ExportReaderIdentity = schemataIdentity,
            })];
        }

        if (selectedSchema is not null)
        {
            // Reader provenance is bound only with a schema, after all field steps, so it sees the
            // final values.
            fields = FieldReaderProvenance.Bind(
                fields,
                selectedSchema,
                pages,
                semantic.CompletedReaderIdentity).ToList();
        }

        return new SchemaExtraction(fields, lineItems, issues);
    }

    /// <summary>
    /// The findings the kept rows raise on their own: a row whose amount does not equal quantity ×
    /// unit price (within the two cents a sound reading may drift).
    /// </summary>
    private static List<ValidationFinding> ValidateExtraction(
        IReadOnlyList<LineItemRow> lineItems, IReadOnlyList<PageResult> pages, SemanticExtraction extraction)
    {
        var issues = new List<ValidationFinding>();
        // Only rows with all three of quantity, unit price and amount are checked; rows missing
        // any of them are skipped. Any number of failing rows yields a single finding.
        if (lineItems.Any(row => row.Quantity is not null && row.UnitPrice is not null && row.Amount is not null
                && !LineItemBalances(row.Quantity, row.UnitPrice, row.Amount)))
            issues.Add(new ValidationFinding(FindingCode.LineItemArithmetic, "warning",
                "One or more line-item amounts do not equal quantity × unit price."));
        return issues;
    }
}
