using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline : IDisposable
{
    private static DocumentResult ProjectBootstrapDocument(DocumentResult document, JobDocumentTypeDefinition targetType, bool readBeforeTypeChanged = false)
    {
        var semanticAliases = SelectDocumentSemanticAliases(document);
        // ToDictionary throws on a repeated SemanticId, so each alias must be unique.
        var observed = semanticAliases.Fields.ToDictionary(item => item.SemanticId, item => item.Field, StringComparer.Ordinal);
        // TryAdd lets alias fields win over a loose reading that normalizes to the same id. Blank
        // loose readings never enter.
        foreach (var loose in document.UnclaimedReadings ?? Array.Empty<FieldResult>())
        {
            if (!string.IsNullOrWhiteSpace(loose.Value))
                observed.TryAdd(NormalizeDiscoveredFieldSemanticId(loose.Name), loose);
        }
        var claimed = new HashSet<string>(StringComparer.Ordinal);
        var fields = targetType.Fields.Select(field =>
        {
            var semantic = field.SemanticId ?? NormalizeDiscoveredFieldSemanticId(field.Name);
            // A reading matched by field id outranks any semantic match.
            var read = document.Fields.FirstOrDefault(value => value.FieldId == field.Id);
            if (read is not null)
            {
                claimed.Add(semantic);
                return ProjectDiscoveredField(read, field);
            }
            if (observed.TryGetValue(semantic, out var discovered))
            {
                claimed.Add(semantic);
                return ProjectDiscoveredField(discovered, field);
            }
            // This holds only when the caller says the read preceded the type change and at least
            // one reading carried a field id.
            var addedLater = readBeforeTypeChanged && document.Fields.Any(existing => existing.FieldId is not null);
            return new FieldResult(
                field.Name, string.Empty, 0, addedLater ? AddedAfterDocumentRead : HeaderObservationCount(observed.Keys) == 0 ? NoFieldsReturned : NotObservedInDocument, false,
                document.Pages[0].Number, [], null, "unparsed", null, false, null,
                field.Id, field.Kind);
        }).ToList();
        var extra = observed
            .Where(entry => !claimed.Contains(entry.Key) && !string.IsNullOrWhiteSpace(entry.Value.Value))
            .Select(entry => entry.Value)
            .ToList();
        // The type is assigned rather than matched, so source, cues, example support and trust are
        // reset.
        return document with
        {
            DocumentType = targetType.Name,
            DocumentTypeId = targetType.Id,
            DocumentTypeSchemaVersion = targetType.SchemaVersion,
            DocumentTypeSource = null,
            DocumentTypeExampleSupport = 0,
            DocumentTypeMatchingCues = null,
            DocumentTypeTrust = DocumentTypeTrustLevel.Unspecified,
            Fields = fields,
            ValidationFindings = MergeValidationFindings(
                WithStrandedReadings(document.ValidationFindings, observed, claimed, fields),
                semanticAliases.Findings),
            UnclaimedReadings = extra.Count == 0 ? null : extra
        };
    }
    internal static bool SaysNothing(string value, int minimumCharacters = 1)
    {
        if (string.IsNullOrWhiteSpace(value)) return true;
        if (ModelPlaceholders.IsScaffolding(value)) return true;
        // Letters outside a-z are stripped, so "N/A" becomes "na" and "Müller" becomes "mller".
        var normalized = Regex.Replace(value.ToLowerInvariant(), "[^a-z0-9]", "");
        return normalized.Length < minimumCharacters || PlaceholderAnswers.Contains(normalized);
    }
    internal static bool PagePrints(string pageText, string name)
    {
        // A name shorter than two words is never searched for.
        if (name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length < 2)
            return false;
        var bare = Regex.Replace(name, "[^a-zA-Z0-9]", "").ToLowerInvariant();
        // A spaced-out acronym ("O N C R D", "F O I A") keeps its letters but
        // loses its spaces, so two words can vanish to one. Too short to
        // search for then means absent, not printed.
        if (bare.Length < 8)
            return false;
        // Matching is per line, so a name wrapped across two lines counts as not printed.
        return pageText.Split('\n').Any(line =>
            Regex.Replace(line, "[^a-zA-Z0-9]", "").ToLowerInvariant().Contains(bare, StringComparison.Ordinal));
    }
    internal static string NormalizeDiscoveredType(string value, string? pageText = null)
    {
        var normalized = Regex.Replace(value.Trim(), @"\s+", " ");
        var claimBoundary = normalized.IndexOf(';');
        // The cut happens only past position zero, so a value that starts with ';' keeps its whole
        // text.
        if (claimBoundary > 0)
            normalized = normalized[..claimBoundary].Trim();
        // Splitting camel case runs before the repeat check, so "InvoiceInvoice" becomes "Invoice
        // Invoice" and then collapses to "Invoice".
        normalized = Regex.Replace(normalized, @"(?<=\p{Ll})(?=\p{Lu})", " ");
        // A model doubles a term when the question names it twice, so the
        // question leaking into the answer shows as the answer twice over.
        var repeated = Regex.Match(normalized, @"^(.+?)(?: \1)+$", RegexOptions.IgnoreCase);
        if (repeated.Success)
            normalized = repeated.Groups[1].Value;
        // Models also prefix the column label the value came from ("DATE January
        // 30, 2017", "NO 123456"), and the word is always the same kind of
        // filler. Keep what follows when the page prints it and the rest is a
        // phrase -- "PAGE 1 OF 3" never qualifies, its rest is a number.
        var labelled = Regex.Match(normalized, @"^(date|dated|no|number|page|ref|reference)\s+(.+)$", RegexOptions.IgnoreCase);
        if (labelled.Success)
        {
            var rest = labelled.Groups[2].Value.Trim();
            if (rest.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length >= 2 &&
                (pageText is null || PagePrints(pageText, rest)))
                normalized = rest;
        }
        var lower = normalized.ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(lower) || lower is "string" or "null" or "undefined" or "n/a")
            return UnclassifiedDocumentType;
        // PagePrints rejects single words, so one-word filler such as "unknown" or "document" can
        // never return here and always reaches the checks below.
        if (pageText is not null && PagePrints(pageText, normalized))
            return normalized.Length <= 64 ? normalized : normalized[..64];
        if (lower.Contains("unclassified") || lower is "unknown" or "other" or "document")
            return UnclassifiedDocumentType;
        if (SaysNothing(lower, minimumCharacters: 2))
            return UnclassifiedDocumentType;
        // A bare code with a recognised prefix is printed on the page the
        // same way and names a real document type.
        var numbered = Regex.Match(
            lower,
            @"^(form\s*)?([a-z]{0,2})[\s-]?(\d{1,4})(?:[\s-]?([a-z]{1,4}))?$");
        // A bare number qualifies only with "form", a one-letter prefix or a suffix. "w2" gives
        // "Form W-2" and "8821-a" gives "Form 8821-A", but "2017" falls through and the
        // digits-only rule below makes it unclassified.
        if (numbered.Success && (numbered.Groups[1].Success || numbered.Groups[2].Length == 1 || numbered.Groups[4].Success))
        {
            // The 1099 variant is dropped on purpose, so "1099-misc" and "form 1099" both give
            // "Form 1099".
            if (numbered.Groups[2].Length == 0 && numbered.Groups[3].Value == "1099")
                return "Form 1099";
            var prefix = numbered.Groups[2].Value.ToUpperInvariant();
            var variant = numbered.Groups[4].Success ? "-" + numbered.Groups[4].Value.ToUpperInvariant() : "";
            return $"Form {prefix}{(prefix.Length > 0 ? "-" : "")}{numbered.Groups[3].Value}{variant}";
        }
        if (Regex.IsMatch(lower, @"^[\d\s-]+$"))
            return UnclassifiedDocumentType;
        if (Regex.IsMatch(lower, @"\bform\s*1099(?:[-\s]?[a-z]{1,4})?\b"))
            return "Form 1099";
        if (Regex.IsMatch(lower, @"\b(?:form\s*)?w[\s-]?9\b"))
            return "Form W-9";
        if (Regex.IsMatch(lower, @"\b(?:form\s*)?w[\s-]?2\b"))
            return "Form W-2";
        if (lower.Contains("wage and tax statement"))
            return "Form W-2";
        // Order matters. "credit memo" is tested before "invoice", and "purchase order" is tested
        // before it too, so "purchase order invoice" yields Purchase Order.
        if (lower.Contains("credit memo") || lower.Contains("credit note")) return "Credit Memo";
        if (lower.Contains("purchase order") || lower == "order" || lower.Contains("order confirmation")) return "Purchase Order";
        if (lower.Contains("invoice") || lower == "bill" || lower == "tax bill") return "Invoice";
        if (lower.Contains("expense report") || lower.Contains("expense reimbursement")) return "Expense Report";
        if (lower.Contains("packing slip") || lower.Contains("packing list")) return "Packing Slip";
        if (lower.Contains("bill of lading") || lower == "bol") return "Bill of Lading";
        // Anchored, so only the listed qualifiers and a trailing token with a digit match.
        // "statement 2017-01" is a Vendor Statement, while "bank statement" falls through
        // unchanged.
        if (Regex.IsMatch(
            lower,
            @"^(?:(?:vendor|supplier|account|customer|monthly|billing|open item) )*statements?(?: of account)?(?: [\w#-]*\d[\w#-]*)?$"))
            return "Vendor Statement";
        if (lower.Contains("receipt")) return "Receipt";
        if (lower is "check" or "cheque" || lower.Contains("payment check")) return "Check";
        if (Regex.IsMatch(
            lower,
            @"^(?:(?:master|blanket|service|supply|vendor|supplier|purchase|sales?) )*(?:contracts?|agreements?)(?: [\w#-]*\d[\w#-]*)?$"))
            return "Contract";
        if (lower.Contains("correspondence") || lower is "letter" or "email") return "Correspondence";
        // Any unrecognised type is kept as written, cut to 64 characters.
        return normalized.Length <= 64 ? normalized : normalized[..64];
    }
    internal static bool IsDenseMultiPageTableForBoundedAnswers(IReadOnlyList<PageResult> pages)
    {
        if (pages.Count <= 1) return false;
        var amounts = pages.Sum(AmountShapedLineCount);
        // Integer division, so 3 pages with 47 amount lines average 15 and are not dense.
        return amounts >= TableAnswerSplitAmountLines && amounts / pages.Count >= 16;
    }
    internal static async Task<ExtractionEvidence> BuildTableEvidenceAsync(
        IReadOnlyList<PageResult> pages,
        IReadOnlyList<DocumentTypeSchema> documentTypes,
        SemanticExtractionClient? tokenizer,
        CancellationToken cancellationToken)
    {
        using var stageClock = DocumentStageClock.Start("table-evidence");
        var numbers = pages.Select(page => page.Number).ToList();
        // An empty document still yields one empty region, marked complete.
        if (pages.Count == 0)
            return new ExtractionEvidence(string.Empty, true, [], [], [string.Empty], "the document has no pages");
        // Only the first type with a line-items field sets the budget.
        var tableType = documentTypes.FirstOrDefault(type =>
            type.Fields.Any(field => field.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase)));
        var rendered = pages.Select(page => EnhancedOcrEvidence.ReadingContext(page, BuildLineItemText(page))).ToList();
        var whole = pages.Count == 1
            ? rendered[0]
            : string.Join("\n\n", rendered.Select((text, index) => $"--- DOCUMENT PAGE {index + 1} OF {pages.Count} ---\n{text}"));
        if (tableType is null)
            return WithoutUnreadPages(new ExtractionEvidence(whole, true, numbers, numbers, [whole], "no configured type has a table"), pages);
        var budget = SemanticExtractionClient.LineItemEvidenceBudgetTokens(tableType);
        var denseAcrossPages = IsDenseMultiPageTableForBoundedAnswers(pages);
        var fitsWhole = await FitsAsync(whole, budget, tokenizer, cancellationToken);
        // A dense multi-page table is split even when it fits whole, so each answer is bounded to
        // its region.
        if (!denseAcrossPages && fitsWhole)
            return WithoutUnreadPages(new ExtractionEvidence(whole, true, numbers, numbers, [whole], "every page fits"), pages);
        var perPage = await PageTokensAsync(rendered, tokenizer, cancellationToken);
        // When the whole text fits but the table is dense, every page is kept.
        var selection = !fitsWhole
            ? ExtractionBudget.SelectTablePages(
                [.. pages.Select(AmountShapedLineCount)],
                [.. pages.Select(CarriesTableContinuationMarker)],
                perPage,
                budget,
                PageLabelTokens)
            : new ExtractionBudget.PageSelection([.. Enumerable.Range(0, pages.Count)], true, "every page fits");
        var splitDenseTable = !fitsWhole && selection.Indexes.Count > 1
            && IsDenseMultiPageTableForBoundedAnswers([.. selection.Indexes.Select(index => pages[index])]);
        // The budget shrinks to the largest selected page plus headroom, so a region holds about
        // one page. Math.Min keeps it within the type's budget. With a budget of 12000 and a
        // largest page of 1800, the result is 1800 plus the headroom.
        var evidenceBudget = (denseAcrossPages || splitDenseTable) && selection.Indexes.Count > 0
            ? Math.Min(budget, selection.Indexes.Max(index => perPage[index]) + TableAnswerSplitRegionHeadroomTokens)
            : budget;
        return WithoutUnreadPages(await AssembleBoundedAsync(
            pages,
            rendered,
            selection,
            evidenceBudget,
            numbers,
            tokenizer,
            cancellationToken), pages);
    }
    /// <summary>
    /// A page with a NotReadReason is never counted as covered, and the evidence becomes incomplete
    /// even if the budget took every page.
    /// </summary>
    internal static ExtractionEvidence WithoutUnreadPages(ExtractionEvidence evidence, IReadOnlyList<PageResult> pages)
    {
        var holes = pages.Where(page => !string.IsNullOrWhiteSpace(page.NotReadReason)).Select(page => page.Number).ToList();
        if (holes.Count == 0)
            return evidence;
        // NotReadPageNumbers is replaced by these holes, not merged.
        var covered = evidence.CoveredPageNumbers.Where(number => !holes.Contains(number)).ToList();
        return evidence with
        {
            IsComplete = false,
            CoveredPageNumbers = covered,
            NotReadPageNumbers = holes,
            Reason = covered.Count == 0
                ? "no page of this document was read"
                : evidence.Reason + ", less " + PagesPhrase(DocumentPagePositions(holes, [.. pages.Select(page => page.Number)])) + " that nothing read"
        };
    }
    private static async Task<bool> FitsAsync(
        string text,
        int budgetTokens,
        SemanticExtractionClient? tokenizer,
        CancellationToken cancellationToken)
    {
        // The cheap estimate is tried first, and the tokenizer is asked only when it exceeds the
        // budget. A null exact count means the text does not fit.
        if (ExtractionBudget.CeilingTokens(text) <= budgetTokens)
            return true;
        if (tokenizer is null)
            return false;
        return await tokenizer.CountTokensAsync(text, cancellationToken) is int exact && exact <= budgetTokens;
    }
    private static async Task<IReadOnlyList<int>> PageTokensAsync(
        IReadOnlyList<string> texts,
        SemanticExtractionClient? tokenizer,
        CancellationToken cancellationToken)
    {
        if (tokenizer is null)
            return [.. texts.Select(ExtractionBudget.CeilingTokens)];
        var exact = await tokenizer.CountTokensAsync(texts, cancellationToken);
        // Each page falls back to the estimate on its own when its exact count is null.
        return [.. texts.Select((text, index) => exact[index] ?? ExtractionBudget.CeilingTokens(text))];
    }
    private static async Task<ExtractionEvidence> AssembleBoundedAsync(
        IReadOnlyList<PageResult> pages,
        IReadOnlyList<string> rendered,
        ExtractionBudget.PageSelection selection,
        int budgetTokens,
        IReadOnlyList<int> allNumbers,
        SemanticExtractionClient? tokenizer,
        CancellationToken cancellationToken)
    {
        var covered = selection.Indexes.Select(index => pages[index].Number).ToList();
        var missing = allNumbers.Where(number => !covered.Contains(number)).ToList();
        var header = $"Complete document page count: {pages.Count}\n"
                   + (missing.Count == 0 ? "Every page follows, in document order.\n\n"
                   : $"Pages {ExtractionBudget.DescribePages(covered)} follow, in document order. " +
                     $"Pages {ExtractionBudget.DescribePages(missing)} are not shown and were not read.\n\n");
        var body = string.Join("\n\n", selection.Indexes.Select(index =>
            $"--- DOCUMENT PAGE {pages[index].Number} OF {pages.Count} ---\n{rendered[index].Trim()}"));
        var text = header + body;
        IReadOnlyList<string> regions = [text];
        if (!await FitsAsync(text, budgetTokens, tokenizer, cancellationToken))
        {
            // Every region carries the header, so a page is never read
            // without knowing where it sits or which ones are absent.
            var regionBudget = Math.Max(256, budgetTokens - ExtractionBudget.CeilingTokens(header));
            regions = [.. ExtractionBudget.SplitIntoRegions(body, regionBudget).Select(region => header + region)];
        }
        // The evidence keeps the unsplit text while the regions carry the split one. Completeness
        // depends only on whether the selection left out pages.
        return new ExtractionEvidence(text, missing.Count == 0, covered, allNumbers, regions, selection.Reason);
    }
    internal static int AmountShapedLineCount(PageResult page)
    {
        return page.Lines.Count(line => AmountShapedLine.IsMatch(line.Text.Trim()));
    }
    internal static bool CarriesTableContinuationMarker(PageResult page)
    {
        return TableContinuationMarker.IsMatch(page.Text);
    }
    internal static DocumentPipeline.SchemaExtraction ApplyCoverageHonesty(
        DocumentPipeline.SchemaExtraction extraction,
        ExtractionEvidence scalarEvidence,
        ExtractionEvidence tableEvidence,
        DocumentTypeSchema? selectedSchema,
        bool expectsLineItems)
    {
        var findings = extraction.Findings;
        var fields = extraction.Fields;

        // A budget exclusion is not an absence on the page: the page was never
        // read, so an empty field may still be printed there.
        var unread = scalarEvidence.UnreadPageNumbers;
        if (unread.Count > 0)
        {
            var missing = DocumentPagePositions(unread, scalarEvidence.AllPageNumbers);
            var dropped = scalarEvidence.BudgetDroppedPageNumbers;
            // The field-budget warning is added only when pages were dropped for budget, not when
            // they were simply unread.
            if (dropped is { Count: > 0 })
            {
                var droppedAt = DocumentPagePositions(dropped, scalarEvidence.AllPageNumbers);
                var covered = DocumentPagePositions(scalarEvidence.CoveredPageNumbers, scalarEvidence.AllPageNumbers);
                findings = [.. findings, new(
                    "pages_not_read_for_fields",
                    "warning",
                    $"This document has {scalarEvidence.AllPageNumbers.Count} pages, more than the "
                        + $"100-page field budget, so {PagesPhrase(droppedAt)} {WasWere(droppedAt)} not read for fields"
                        + (covered.Count == 0 ? ". " : $" ({PagesPhrase(covered)} {WasWere(covered)}). ")
                        + "Any field left empty may be printed on a page that was not read.")];
            }

            var multiple = selectedSchema?.Fields.Where(field => field.Multiple).Select(field => field.Name)
                .ToHashSet(StringComparer.OrdinalIgnoreCase) ?? [];
            fields = [.. fields.Select(field => FlagUnseen(field, missing, multiple.Contains(field.Name)))];
        }
        // Rows without a positive page number are ignored. A page that produced rows is not
        // reported missing even if the evidence lists it unread.
        var placedRowPages = extraction.LineItems.Select(row => row.PageNumber).Where(number => number > 0).ToHashSet();
        var tableMissed = tableEvidence.UnreadPageNumbers.Where(number => !placedRowPages.Contains(number)).ToList();
        // The table warning is raised only when the chosen type expects line items.
        if (expectsLineItems && tableMissed.Count > 0)
        {
            var missing = DocumentPagePositions(tableMissed, tableEvidence.AllPageNumbers);
            var covered = DocumentPagePositions(tableEvidence.CoveredPageNumbers, tableEvidence.AllPageNumbers);
            findings = [.. findings, new(
                "pages_not_read_for_line_items",
                "warning",
                PagesPhrase(missing, true) + " " + WasWere(missing) + " not read for the table "
                    + (covered.Count == 0 ? $"({tableEvidence.Reason}). " : $"({PagesPhrase(covered)} {WasWere(covered)}, chosen as {tableEvidence.Reason}). ")
                    + "Rows printed there are not in this table.")];
        }
        return extraction with { Fields = fields, Findings = [.. findings] };
    }
}
