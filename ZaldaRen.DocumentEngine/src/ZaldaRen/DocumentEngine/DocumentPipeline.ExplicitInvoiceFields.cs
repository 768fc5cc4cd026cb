/*
 * Recovers invoice fields whose label is printed on the page and whose value sits on the same row,
 * plus a Due Date read from a stacked Date/Terms header. It then merges them into the document's
 * field list. Each search returns a field only when page numbers are unique and exactly one label
 * and exactly one value are found across all pages. In the merge, a verified field with the same
 * semantic id blocks the recovered field. Agreeing or empty fields are replaced by it, and
 * conflicting fields are flagged for review and reported as findings. Layout tests compare OCR
 * line boxes, counting an overlap of at least half the smaller width or height as the same column
 * or band.
 */
using System.Net.Http.Json;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ZaldaRen.SemanticReader;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline : IDisposable
{
    /// <summary>
    /// Returns the input record unchanged for non-invoices or when nothing is recovered. Otherwise
    /// it returns a copy whose Fields, ValidationFindings and NeedsReview come from the merge
    /// below.
    /// </summary>
    private static DocumentResult RecoverExplicitInvoiceFields(DocumentResult document)
    {
        if (!document.DocumentType.Equals("Invoice", StringComparison.OrdinalIgnoreCase))
        {
            return document;
        }

        // Each definition is searched on its own. A search that is ambiguous or finds nothing
        // yields null, which OfType drops.
        var discovered = ExplicitInvoiceFieldDefinitions
            .Select(definition => FindUniqueExplicitInvoiceField(document.Pages, definition))
            .OfType<ExplicitInvoiceField>()
            .ToList();
        // The header due date is discovered separately because its evidence is column layout
        // rather than a label with a value beside it.
        var discoveredInvoiceHeaderDueDate = FindUniqueInvoiceHeaderDueDate(document.Pages);
        if (discoveredInvoiceHeaderDueDate is not null)
        {
            discovered.Add(discoveredInvoiceHeaderDueDate);
        }

        if (discovered.Count == 0)
        {
            return document;
        }

        // Copies are taken so entries can be replaced, removed and inserted without touching the
        // original record's collections.
        var updatedFields = document.Fields.ToList();
        var updatedFindings = document.ValidationFindings.ToList();
        var needsReview = document.NeedsReview;
        foreach (var exact in discovered)
        {
            // Indices are recomputed for every recovered field because earlier iterations may
            // already have inserted or removed entries.
            var fieldsWithExactName = updatedFields
                .Select((field, index) => (field, index))
                .Where(item => NormalizeDiscoveredFieldSemanticId(item.field.Name) == exact.SemanticId)
                .ToList();
            // A verified field with the same semantic id wins outright. The recovered value is
            // dropped and no conflict is recorded.
            if (fieldsWithExactName.Any(item => item.field.Verified))
            {
                continue;
            }

            // The two filters are exact complements, so every same-id field lands either in this
            // replacement list or in the conflict list.
            var fieldsWithAgreedValueOrNoValue = fieldsWithExactName
                .Where(item => string.IsNullOrWhiteSpace(item.field.Value) || InvoiceFieldValuesAgree(item.field.Value, exact))
                .Select(item => item.index)
                .ToList();
            var conflictingFields = fieldsWithExactName
                .Where(item => !string.IsNullOrWhiteSpace(item.field.Value) && !InvoiceFieldValuesAgree(item.field.Value, exact))
                .ToList();
            // Conflicting fields keep their own value but become warnings that quote both
            // readings.
            foreach (var conflict in conflictingFields)
            {
                updatedFields[conflict.index] = conflict.field with
                {
                    NeedsReview = true,
                    Source = "Reader conflict with exact printed field",
                    ValidationStatus = "warning",
                    ValidationMessage =
                        $"The printed {exact.Name} is \"{exact.Value}\". {EngineText.ProductName} also read \"{conflict.field.Value}\", so this document needs review."
                };
            }

            // A recovered field whose status is anything other than "valid" (for example a date
            // kept with "warning") is stored as needing review.
            var exactRequiresReview = !exact.ValidationStatus.Equals("valid", StringComparison.OrdinalIgnoreCase);
            var exactField = new FieldResult(
                exact.Name,
                exact.Value,
                exact.Confidence,
                exact.Source,
                exactRequiresReview,
                exact.PageNumber,
                exact.EvidenceLineIndexes,
                exact.CanonicalValue,
                exact.ValidationStatus,
                exact.ValidationMessage,
                FieldKind: exact.Kind);
            // The first agreeing or empty slot is overwritten, so the field keeps its position.
            // The remaining duplicates are removed from the highest index down so the earlier
            // indices do not shift. For indices [2, 5, 7], index 2 is replaced, then 7 and 5 are
            // removed.
            if (fieldsWithAgreedValueOrNoValue.Count > 0)
            {
                updatedFields[fieldsWithAgreedValueOrNoValue[0]] = exactField;
                for (var index = fieldsWithAgreedValueOrNoValue.Count - 1; index > 0; index--)
                {
                    updatedFields.RemoveAt(fieldsWithAgreedValueOrNoValue[index]);
                }
            }
            else
            {
                // With no slot to reuse, the recovered field goes just before the first line-items
                // entry, matched by name or FieldKind, or at the end. When conflicts exist, it
                // then sits alongside the flagged fields.
                var lineItemsIndex = updatedFields.FindIndex(candidate =>
                    candidate.Name.Equals("Line Items", StringComparison.OrdinalIgnoreCase)
                    || (candidate.FieldKind ?? string.Empty).Equals("line-items", StringComparison.OrdinalIgnoreCase));
                if (lineItemsIndex < 0)
                {
                    updatedFields.Add(exactField);
                }
                else
                {
                    updatedFields.Insert(lineItemsIndex, exactField);
                }
            }

            if (exactRequiresReview)
            {
                needsReview = true;
            }

            if (conflictingFields.Count > 0)
            {
                needsReview = true;
                // Every conflicting name and value is joined with "; " into one document-level
                // finding per recovered field.
                var conflicts = string.Join("; ", conflictingFields.Select(conflict => conflict.field.Name + " = \"" + conflict.field.Value + "\""));
                updatedFindings.Add(new ValidationFinding(
                    "explicit-invoice-field-conflict",
                    "warning",
                    $"The printed {exact.Name} is \"{exact.Value}\". {EngineText.ProductName} also read {conflicts}. Check this document."));
            }
        }

        return document with { Fields = updatedFields, ValidationFindings = updatedFindings, NeedsReview = needsReview };
    }

    /// <summary>
    /// Currency values agree when their canonical forms match. Dates compare canonical forms,
    /// re-interpreting the printed text when the stored canonical value is null. Anything that
    /// cannot be compared that way falls back to case-insensitive comparison of the normalized
    /// text.
    /// </summary>
    private static bool InvoiceFieldValuesAgree(string value, ExplicitInvoiceField exact)
    {
        if (exact.Kind.Equals("currency", StringComparison.OrdinalIgnoreCase))
        {
            return FieldValueInterpreter.Interpret("currency", value).CanonicalValue == exact.CanonicalValue;
        }

        if (exact.Kind.Equals("date", StringComparison.OrdinalIgnoreCase))
        {
            var readValue = FieldValueInterpreter.Interpret("date", value);
            if (readValue.CanonicalValue is not null && exact.CanonicalValue is not null)
            {
                return readValue.CanonicalValue == exact.CanonicalValue;
            }

            var printedValue = FieldValueInterpreter.Interpret("date", exact.Value);
            if (readValue.CanonicalValue is not null && printedValue.CanonicalValue is not null)
            {
                return readValue.CanonicalValue == printedValue.CanonicalValue;
            }
        }

        return NormalizeDiscoveredAliasValue(value).Equals(NormalizeDiscoveredAliasValue(exact.Value), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Accepts the stacked layout only when several checks hold. A "date" label must have a "terms"
    /// label on the next aligned row. Each label needs a single value on its row, and the two
    /// values must share a column. Exactly one date must sit one row below the terms value in that
    /// column. That date's row must hold exactly one other line, and it must read as a due label.
    /// </summary>
    private static ExplicitInvoiceField? FindUniqueInvoiceHeaderDueDate(IReadOnlyList<PageResult> pages)
    {
        // The stacked header's column geometry is explicit evidence that the
        // lower printed date is the due date. Any other layout is not promoted
        // by this missing-value recovery rule.
        if (pages.GroupBy(page => page.Number).Any(group => group.Count() != 1))
        {
            return null;
        }

        // Aligned label pairs are counted even when their values later fail. A second aligned
        // Date/Terms header anywhere therefore rejects the result at the end.
        var headerCandidateCount = 0;
        var recovered = new List<ExplicitInvoiceField>();
        foreach (var page in pages)
        {
            var lines = IndexedOcrLines(page);
            var invoiceDateLabels = lines.Where(line => NormalizePrintedFieldLabel(line.Text) == "date").ToList();
            var termsLabels = lines.Where(line => NormalizePrintedFieldLabel(line.Text) == "terms").ToList();
            foreach (var invoiceDateLabel in invoiceDateLabels)
            {
                foreach (var termsLabel in termsLabels)
                {
                    if (!IsNextAlignedInvoiceHeaderRow(invoiceDateLabel, termsLabel))
                    {
                        continue;
                    }

                    headerCandidateCount++;
                    // The invoice date must be the only date on its label's row. The terms value
                    // must be the only line on its row that is neither a known field label nor a
                    // date.
                    var invoiceDate = UniqueInvoiceHeaderValue(lines, invoiceDateLabel, candidate => PrintedInvoiceDateInterpretation(candidate.Text) is not null);
                    var terms = UniqueInvoiceHeaderValue(
                        lines,
                        termsLabel,
                        candidate => !IsOwnedInvoiceFieldLabel(candidate.Text) && PrintedInvoiceDateInterpretation(candidate.Text) is null);
                    if (invoiceDate is null || terms is null || !SamePrintedColumn(invoiceDate, terms))
                    {
                        continue;
                    }

                    var invoiceDateCenter = PrintedCenterY(invoiceDateLabel);
                    var termsCenter = PrintedCenterY(termsLabel);
                    // The label spacing sets the expected row step. With label centers at 100 and
                    // 120 the step is 20, so the due date's center must lie between 10 and 35
                    // below the terms label's center.
                    var expectedRowStep = termsCenter - invoiceDateCenter;
                    var dueDates = lines.Where(candidate =>
                        candidate.Index != invoiceDate.Index
                        && candidate.Index != terms.Index
                        && HasCompleteGeometry(candidate)
                        && SamePrintedColumn(invoiceDate, candidate)
                        && SamePrintedColumn(terms, candidate)
                        && PrintedCenterY(candidate) - termsCenter >= Math.Max(4, expectedRowStep * 0.5)
                        && PrintedCenterY(candidate) - termsCenter <= Math.Max(12, expectedRowStep * 1.75)
                        && PrintedInvoiceDateInterpretation(candidate.Text) is not null).ToList();
                    // Zero or several dates in that window leave this header pair without a
                    // result.
                    if (dueDates.Count != 1)
                    {
                        continue;
                    }

                    var dueDate = dueDates[0];
                    // The due date's row must contain exactly one other line with geometry. A
                    // second neighbour rejects the pair even if one of them is a due label.
                    var adjacentDueRowCandidates = lines.Where(candidate =>
                        candidate.Index != dueDate.Index
                        && HasCompleteGeometry(candidate)
                        && SamePrintedRowWhenKnown(candidate, dueDate)).ToList();
                    if (adjacentDueRowCandidates.Count != 1
                        || NormalizePrintedFieldLabel(adjacentDueRowCandidates[0].Text) is not ("due" or "due date" or "dut"))
                    {
                        continue;
                    }

                    var adjacentDueRow = adjacentDueRowCandidates[0];
                    // The reconciled value and interpretation, not the raw OCR text, become the
                    // recovered field's value, status and message.
                    var reconciled = DateEvidenceReconciler.Reconcile("date", dueDate.Text.Trim(), pages, page.Number, [dueDate.Index]);
                    // All six lines are kept as evidence. Confidence is their minimum, capped at
                    // 0.95, so a minimum of 0.98 is stored as 0.95.
                    recovered.Add(new ExplicitInvoiceField(
                        "Due Date",
                        "due-date",
                        "date",
                        reconciled.Value,
                        reconciled.Interpretation.CanonicalValue,
                        page.Number,
                        new[] { invoiceDateLabel.Index, invoiceDate.Index, termsLabel.Index, terms.Index, adjacentDueRow.Index, dueDate.Index },
                        Math.Clamp(new[] { invoiceDateLabel.Confidence, invoiceDate.Confidence, termsLabel.Confidence, terms.Confidence, adjacentDueRow.Confidence, dueDate.Confidence }.Min(), 0, 0.95),
                        "Exact printed Invoice header",
                        reconciled.Interpretation.Status,
                        reconciled.Interpretation.Message));
                }
            }
        }

        if (headerCandidateCount != 1 || recovered.Count != 1)
        {
            return null;
        }

        return recovered[0];
    }

    /// <summary>
    /// Returns the single line on the label's row that passes the filter, or null when the label
    /// lacks geometry or zero or several lines qualify.
    /// </summary>
    private static IndexedOcrLine? UniqueInvoiceHeaderValue(
        IReadOnlyList<IndexedOcrLine> lines,
        IndexedOcrLine label,
        Func<IndexedOcrLine, bool> accepts)
    {
        if (!HasCompleteGeometry(label))
        {
            return null;
        }

        var candidates = lines.Where(candidate =>
            candidate.Index != label.Index
            && HasCompleteGeometry(candidate)
            && SamePrintedRowWhenKnown(label, candidate)
            && accepts(candidate)).ToList();
        return candidates.Count == 1 ? candidates[0] : null;
    }

    /// <summary>
    /// The lower line must share the upper line's column and sit below it by a bounded step. The
    /// minimum is the larger of 4 and the upper height times DoubtedValueConfidence; the maximum is
    /// the larger of 12 and twice that height. A height of 10 gives a maximum step of 20. A line
    /// above gives a negative step and fails.
    /// </summary>
    private static bool IsNextAlignedInvoiceHeaderRow(IndexedOcrLine upper, IndexedOcrLine lower)
    {
        if (!HasCompleteGeometry(upper) || !HasCompleteGeometry(lower) || !SamePrintedColumn(upper, lower))
        {
            return false;
        }

        var upperHeight = upper.Bottom!.Value - upper.Top!.Value;
        var rowStep = PrintedCenterY(lower) - PrintedCenterY(upper);
        return upperHeight > 0
            && rowStep >= Math.Max(4, upperHeight * DoubtedValueConfidence)
            && rowStep <= Math.Max(12, upperHeight * 2);
    }

    /// <summary>
    /// Compares horizontal extents. Boxes spanning 0–100 and 60–120 overlap by 40, and the narrower
    /// width is 60, so the 30 needed is met. A zero-width box never matches.
    /// </summary>
    private static bool SamePrintedColumn(IndexedOcrLine first, IndexedOcrLine second)
    {
        if (!HasCompleteGeometry(first) || !HasCompleteGeometry(second))
        {
            return false;
        }

        var overlap = Math.Min(first.Right!.Value, second.Right!.Value) - Math.Max(first.Left!.Value, second.Left!.Value);
        var smallerWidth = Math.Min(first.Right.Value - first.Left.Value, second.Right.Value - second.Left.Value);
        return smallerWidth > 0 && overlap >= smallerWidth * 0.5;
    }

    /// <summary>
    /// Reads Top and Bottom without checks, so callers test geometry first.
    /// </summary>
    private static double PrintedCenterY(IndexedOcrLine line) => (line.Top!.Value + line.Bottom!.Value) / 2d;

    /// <summary>
    /// Accepts text whose valid date interpretation has a canonical yyyy-MM-dd value. Otherwise it
    /// accepts a warning-status numeric date that parses under either day/month order. "03/04/2024"
    /// passes both orders, while "2024-03-04" fails the pattern because its first group has four
    /// digits.
    /// </summary>
    private static FieldInterpretation? PrintedInvoiceDateInterpretation(string text)
    {
        var trimmed = text.Trim();
        var interpreted = FieldValueInterpreter.Interpret("date", trimmed);
        if (interpreted is not null
            && interpreted.Status == "valid"
            && interpreted.CanonicalValue is not null
            && DateOnly.TryParseExact(interpreted.CanonicalValue, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _))
        {
            return interpreted;
        }

        // Preserve an exact slash or hyphen date whose numeric day/month order
        // is ambiguous. An ISO timestamp, comma or other text is not accepted.
        string[] uncertainFormats = ["M/d/yyyy", "d/M/yyyy", "M-d-yyyy", "d-M-yyyy", "M/d/yy", "d/M/yy", "M-d-yy", "d-M-yy"];
        if (interpreted.Status == "warning"
            && Regex.IsMatch(trimmed, @"^\d{1,2}\s*[/-]\s*\d{1,2}\s*[/-]\s*\d{2,4}$", RegexOptions.CultureInvariant)
            && uncertainFormats.Any(format => DateOnly.TryParseExact(trimmed, format, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AllowWhiteSpaces, out _)))
        {
            return interpreted;
        }

        return null;
    }

    /// <summary>
    /// Counts matching labels on every page and returns a field only when exactly one label is
    /// counted and exactly one value is recovered. Skipped representative labels are not counted.
    /// </summary>
    private static ExplicitInvoiceField? FindUniqueExplicitInvoiceField(
        IReadOnlyList<PageResult> pages,
        ExplicitInvoiceFieldDefinition definition)
    {
        if (pages.GroupBy(page => page.Number).Any(group => group.Count() != 1))
        {
            return null;
        }

        var matchingLabelCount = 0;
        var recovered = new List<ExplicitInvoiceField>();
        foreach (var page in pages)
        {
            var linesOnPage = IndexedOcrLines(page);
            foreach (var line in linesOnPage.Where(line => ExplicitInvoiceLabelMatches(line.Text, definition)))
            {
                if (definition.SemanticId == "sales-representative" && !HasExplicitInvoiceRepresentativeHeaderPeer(linesOnPage, line))
                {
                    // A lone compact "Rep" is not a printed header label.
                    continue;
                }

                matchingLabelCount++;
                // The definition's Currency flag selects whether the value is searched as an
                // amount or as text.
                var recoveredField = definition.Currency
                    ? FindExplicitInvoiceCurrency(page.Number, linesOnPage, line, definition)
                    : FindExplicitInvoiceText(page.Number, linesOnPage, line, definition);
                if (recoveredField is not null)
                {
                    recovered.Add(recoveredField);
                }
            }
        }

        if (matchingLabelCount != 1 || recovered.Count != 1)
        {
            return null;
        }

        return recovered[0];
    }

    /// <summary>
    /// True when another line on the same horizontal band normalizes to one of the shipping header
    /// labels listed below.
    /// </summary>
    private static bool HasExplicitInvoiceRepresentativeHeaderPeer(IReadOnlyList<IndexedOcrLine> lines, IndexedOcrLine representativeLabel)
    {
        if (!HasCompleteGeometry(representativeLabel))
        {
            return false;
        }

        // The adjacent header row is the generic invoice precondition. It
        // prevents a lone "Rep" artifact from becoming a field.
        var headerRowPeers = new HashSet<string>(StringComparer.Ordinal) { "ship date", "ship via", "shipvia", "f o b", "fob" };
        return lines.Any(candidate =>
            candidate.Index != representativeLabel.Index
            && HasCompleteGeometry(candidate)
            && headerRowPeers.Contains(NormalizePrintedFieldLabel(candidate.Text))
            && SamePrintedBand(representativeLabel, candidate));
    }

    /// <summary>
    /// Compares vertical extents. Boxes spanning 10–20 and 14–30 overlap by 6, the shorter height
    /// is 10, and 5 is needed, so they share a band. Geometry is not checked here, so callers must
    /// check it.
    /// </summary>
    private static bool SamePrintedBand(IndexedOcrLine left, IndexedOcrLine right)
    {
        var overlap = Math.Min(left.Bottom!.Value, right.Bottom!.Value) - Math.Max(left.Top!.Value, right.Top!.Value);
        var shorterHeight = Math.Min(left.Bottom.Value - left.Top.Value, right.Bottom.Value - right.Top.Value);
        return shorterHeight > 0 && overlap >= shorterHeight * 0.5;
    }

    /// <summary>
    /// Matches the normalized text exactly against the definition's labels. If a numeric suffix is
    /// allowed, the base label may also be followed by space-separated numbers, so "x" also matches
    /// "x 1" and "x 1 2".
    /// </summary>
    private static bool ExplicitInvoiceLabelMatches(string text, ExplicitInvoiceFieldDefinition definition)
    {
        var normalized = NormalizePrintedFieldLabel(text);
        if (definition.Labels.Contains(normalized, StringComparer.Ordinal))
        {
            return true;
        }

        if (!definition.AllowNumericLabelSuffix)
        {
            return false;
        }

        // Single throws unless a definition that allows a numeric suffix has exactly one label.
        var baseLabel = definition.Labels.Single();
        return Regex.IsMatch(normalized, "^" + Regex.Escape(baseLabel) + "(?: [0-9]+)+$");
    }

    /// <summary>
    /// Lowercases the text, turns each run of characters outside a-z and 0-9 into a single space,
    /// then trims. "Invoice Date:" becomes "invoice date", and text made only of punctuation
    /// becomes empty.
    /// </summary>
    private static string NormalizePrintedFieldLabel(string text)
    {
        var withoutColonSuffix = Regex.Replace(text.Trim().ToLowerInvariant(), "[^a-z0-9]+", " ");
        return withoutColonSuffix.Trim();
    }

    /// <summary>
    /// Reports whether text is a known field label, so the terms search cannot take a neighbouring
    /// label as its value. Text that normalizes to empty is never a label unless the
    /// InvoiceHashFieldLabel pattern matches it first.
    /// </summary>
    private static bool IsOwnedInvoiceFieldLabel(string text)
    {
        if (InvoiceHashFieldLabel.IsMatch(text))
        {
            return true;
        }

        var normalized = NormalizePrintedFieldLabel(text);
        if (normalized.Length == 0)
        {
            return false;
        }

        return ExplicitInvoiceFieldDefinitions.Any(definition => ExplicitInvoiceLabelMatches(text, definition))
            || InvoiceFieldOwnershipOnlyLabels.Any(label =>
            {
                var normalizedLabel = NormalizePrintedFieldLabel(label);
                return normalized.Equals(normalizedLabel, StringComparison.Ordinal);
            });
    }

    /// <summary>
    /// First tries an amount printed at the end of the label's own line. Failing that, it needs
    /// exactly one valid amount to the right on the same row. A confidence of 0.95 is the cap in
    /// both cases.
    /// </summary>
    private static ExplicitInvoiceField? FindExplicitInvoiceCurrency(
        int pageNumber,
        IReadOnlyList<IndexedOcrLine> lines,
        IndexedOcrLine label,
        ExplicitInvoiceFieldDefinition definition)
    {
        var embeddedCurrency = TrailingCurrency(label.Text);
        // The text before the trailing match must itself match the label, so an amount after
        // unrelated words is not taken as this field.
        if (embeddedCurrency is not null
            && ExplicitInvoiceLabelMatches(label.Text[..embeddedCurrency.Index], definition))
        {
            var interpreted = FieldValueInterpreter.Interpret("currency", embeddedCurrency.Value.Trim());
            if (interpreted is not null && interpreted.Status == "valid" && interpreted.CanonicalValue is not null)
            {
                // A value on the label's own line is ambiguous when another
                // currency value is printed to its right on the same row.
                if (HasCompleteGeometry(label)
                    && ExplicitInvoiceCurrencyCandidatesRightOf(lines, label).Count > 0)
                {
                    return null;
                }

                return new ExplicitInvoiceField(
                    definition.Name,
                    definition.SemanticId,
                    definition.Kind,
                    embeddedCurrency.Value.Trim(),
                    interpreted.CanonicalValue,
                    pageNumber,
                    new[] { label.Index },
                    Math.Clamp(label.Confidence, 0, 0.95),
                    "Exact printed field label",
                    "valid");
            }
        }

        // This point is reached when there is no trailing amount, the prefix does not match, or
        // the amount does not interpret as valid.
        if (!HasCompleteGeometry(label))
        {
            return null;
        }

        var valueCandidates = ExplicitInvoiceCurrencyCandidatesRightOf(lines, label);

        // Several amounts to the right are treated as ambiguous; the nearest one is not picked.
        if (valueCandidates.Count != 1)
        {
            return null;
        }

        var value = valueCandidates[0];
        return new ExplicitInvoiceField(
            definition.Name,
            definition.SemanticId,
            definition.Kind,
            value.Item1.Text.Trim(),
            value.canonical,
            pageNumber,
            new[] { label.Index, value.Item1.Index },
            Math.Clamp(Math.Min(label.Confidence, value.Item1.Confidence), 0, 0.95),
            "Exact printed field label",
            "valid");
    }

    /// <summary>
    /// Candidates start at or right of the label's right edge minus 8, sit on the label's row and
    /// interpret as valid currency. They are ordered left to right. With a label right edge of 200,
    /// a line starting at 195 qualifies and one starting at 190 does not.
    /// </summary>
    private static List<(IndexedOcrLine, string canonical)> ExplicitInvoiceCurrencyCandidatesRightOf(
        IReadOnlyList<IndexedOcrLine> lines,
        IndexedOcrLine label)
    {
        return lines
            .Where(candidate =>
                candidate.Index != label.Index
                && HasCompleteGeometry(candidate)
                && candidate.Left!.Value >= label.Right!.Value - 8
                && SamePrintedRowWhenKnown(label, candidate))
            .Select(candidate => (
                candidate,
                interpretation: FieldValueInterpreter.Interpret("currency", candidate.Text.Trim())))
            .Where(candidate => candidate.interpretation is not null && candidate.interpretation.Status == "valid" && candidate.interpretation.CanonicalValue is not null)
            .OrderBy(candidate => candidate.candidate.Left)
            .Select(candidate => (candidate.candidate, candidate.interpretation.CanonicalValue!))
            .ToList();
    }

}
