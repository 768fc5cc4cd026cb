/*
 * Builds page readings for single-cell checks, rereads unread pages under a per-source-page
 * reservation, and runs the prepared-document discovery and classification steps. Discovery
 * classifies a snapshot of the pages first, then finds fields either through the semantic client
 * or, for the "faster" preference, by reading the document against fields it bootstraps. For
 * scalar field extraction, the pages are turned into token-budgeted evidence: the whole text when
 * it fits, otherwise page windows chosen by priority and split further when a window is still too
 * large. Reservation properties and lesson lookup are set from outside and read on each reread.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline : IDisposable
{
    /// <summary>
    /// Any OverflowException thrown by the strict balance check counts as not balancing, so very
    /// large printed quantities or prices give a plain false rather than an exception.
    /// </summary>
    private static bool StrictPrintedLineItemBalancesWithoutOverflow(
        decimal quantity, decimal unitPrice, decimal amount)
    {
        try { return StrictPrintedLineItemBalances(quantity, unitPrice, amount); }
        catch (OverflowException) { return false; }
    }

    // The bounding box of a line's polygon, never narrower or shorter than one pixel.
    private static OcrBox FocusedCellEvidenceRegion(OcrLine line)
    {
        var left = line.Polygon.Min(point => point.X);
        var right = line.Polygon.Max(point => point.X);
        var top = line.Polygon.Min(point => point.Y);
        var bottom = line.Polygon.Max(point => point.Y);
        // A polygon whose points all sit at x=10 gives right - left = 0, which is clamped to a
        // width of 1.
        return new OcrBox(left, top, Math.Max(1, right - left), Math.Max(1, bottom - top));
    }

    // A page reading that holds only the cell's own evidence line, as a single word over the line's box.
    private static OcrPageResult BuildFocusedCellEvidencePage(
        OcrPageResult closer, DirectPrintedCell cell, bool includeElapsed)
    {
        var line = cell.Evidence;
        // Everything except the replaced members is kept from the closer reading, and the single
        // word spans the whole evidence line at index 0.
        return closer with
        {
            Text = line.Text,
            Confidence = line.Confidence,
            Lines = [line],
            Words = [new OcrWord(line.Text, line.Confidence, 0, FocusedCellEvidenceRegion(line), null)],
            ElapsedMilliseconds = includeElapsed ? closer.ElapsedMilliseconds : 0
        };
    }

    /// <summary>
    /// Called with the page's source occurrence id and source page number before a reread; when
    /// null, rereads go ahead without any reservation.
    /// </summary>
    internal Func<string, int, PageReservation>? ReservePageBeforeReading { get; set; }

    /// <summary>
    /// Takes the same occurrence id and source page number pair that was reserved.
    /// </summary>
    internal Action<string, int>? ReleasePageReservation { get; set; }

    /// <summary>
    /// Runs read, then turn on its result, and releases the reservation only on failure paths; a
    /// successful turn returns without releasing, leaving that to the caller.
    /// </summary>
    internal static async Task<PageResult> ReadThenTurnKeepingChargeAsync(
        Func<Task<PageResult>> read,
        Func<PageResult, Task<PageResult>> turn,
        Action releaseReservation)
    {
        PageResult firstReading;
        try
        {
            firstReading = await read();
        }
        catch
        {
            // The read failed before anything was delivered, so the reservation is given back
            // before the exception propagates.
            releaseReservation();
            throw;
        }

        try
        {
            return await turn(firstReading);
        }
        catch
        {
            // Preserve the account result of a valid first read
            // when timeout or block evidence also records that page
            // turning remains incomplete. Only a failed/empty first
            // reading may release the reservation for reuse.
            if (!string.IsNullOrWhiteSpace(firstReading.NotReadReason)
                || firstReading.Blank)
            {
                releaseReservation();  // nothing delivered, nothing kept
            }

            throw;
        }
    }

    /// <summary>
    /// Wires the instance's reservation hooks into the static overload; turn lessons are looked up
    /// only for a non-empty job id and only if PageTurnLessonsFor is set.
    /// </summary>
    internal Task<PageResult> RereadUnreadPageAsync(
        PageResult page,
        string jobId,
        CancellationToken cancellationToken)
    {
        return RereadUnreadPageAsync(
            page,
            ReservePageBeforeReading,
            ReleasePageReservation,
            !string.IsNullOrEmpty(jobId) ? PageTurnLessonsFor?.Invoke(jobId) : null,
            () => RecognizeSinglePageAsync(
                    page.PreviewPath,
                    page.Number,
                    page.BarcodeReadThorough,
                    cancellationToken));
    }

    internal static async Task<PageResult> RereadUnreadPageAsync(
        PageResult page,
        Func<string, int, PageReservation> reserve,
        Action<string, int> release,
        PageTurnLessons? lessons,
        Func<Task<PageResult>> readAsync)
    {
        var reserved = false;
        // A reservation is attempted only when the hook exists and the page has both a source
        // occurrence id and a positive source page number.
        if (reserve is not null && !string.IsNullOrWhiteSpace(page.SourceOccurrenceId) && page.SourcePageNumber > 0)
        {
            var reservation = reserve(page.SourceOccurrenceId, page.SourcePageNumber);
            // When the allowance is used up or a check-in is overdue, the original page is
            // returned with a waiting reason and nothing is read.
            if (reservation is PageReservation.AllowanceUsed or PageReservation.CheckinOverdue)
            {
                return page with
                {
                    NotReadReason = reservation == PageReservation.CheckinOverdue
                        ? "Waiting for pages. ZaldaRen must check in with Dravobex before it reads more pages; this document is read automatically after the check-in."
                        : "Waiting for pages. This plan's pages are used up; this document is read automatically after you buy pages or the allowance resets."
                };
            }

            reserved = reservation == PageReservation.Reserved;
        }

        // If reading or turning throws, ReadThenTurnKeepingChargeAsync has already released where
        // it applies, and the exception skips the check below.
        var reread = await ReadThenTurnKeepingChargeAsync(readAsync,
            reread => ApplyPageTurnDefaults(page, reread, lessons),
            () => release?.Invoke(page.SourceOccurrenceId, page.SourcePageNumber));
        // A reread that finished but still came back blank or with a not-read reason delivers
        // nothing, so its reservation is given back.
        if (!string.IsNullOrWhiteSpace(reread.NotReadReason) || reread.Blank)
        {
            release?.Invoke(page.SourceOccurrenceId, page.SourcePageNumber);
        }

        return reread;

        // The new reading keeps the page's source identity, and follows the job's turn lessons,
        // reading the page again when a lesson turns it.
        Task<PageResult> ApplyPageTurnDefaults(PageResult original, PageResult read, PageTurnLessons? taught) =>
            OperatorPageTurn.ApplyLessonsAsync(
                read with
                {
                    SourcePath = original.SourcePath,
                    SourcePageNumber = original.SourcePageNumber,
                    SourceOccurrenceId = original.SourceOccurrenceId,
                    TeachingSourceHash = original.TeachingSourceHash,
                    BarcodeReadThorough = original.BarcodeReadThorough,
                },
                original.PreviewPath, taught, readAsync);
    }

    /// <summary>
    /// Maps a job id to the page-turn lessons learned for that job.
    /// </summary>
    internal Func<string, PageTurnLessons>? PageTurnLessonsFor { get; set; }

    public async Task<SemanticDiscoveryResult> DiscoverResidualPreparedDocumentAsync(
        IReadOnlyList<PageResult> pages,
        ResidualDiscoveryFocus focus,
        CancellationToken cancellationToken,
        SemanticWorkContext? semanticContext = null)
    {
        if (pages.Count == 0)
        {
            throw new InvalidDataException("At least one prepared page is required.");
        }

        // The digest and the schema built from the exclusions are discarded, so their only effect
        // here is that any exception they raise on a malformed focus stops discovery before the
        // semantic call.
        ResidualDiscovery.Validate(focus);
        _ = ResidualDiscovery.IdentityDigest(focus);
        _ = new DocumentTypeSchema(
            focus.DocumentType,
            focus.Exclusions
                .Select(exclusion => new FieldSchema(
                    exclusion.Name, "text", false, true, false, exclusion.SemanticRole, false,
                    null, null, null, null, null, null, null, 0, false, false, null))
                .ToList(),
            null, null, 0, null);
        // Without a supplied context the local-only default is used, and the context is then bound
        // to these pages.
        var context = (semanticContext ?? SemanticWorkContext.UnspecifiedLocalOnly).ForDocument(pages);
        return await _semantic.DiscoverResidualFieldsAsync(
            BuildClassificationText(pages),
            focus,
            cancellationToken,
            ClassificationEvidenceIsComplete(pages),
            context,
            pages.Select(page => page.PreviewPath).ToArray());
    }

    internal async Task<PreparedDiscoveryClassificationState> ClassifyPreparedDiscoveryAsync(
        IReadOnlyList<PageResult> pages,
        CancellationToken cancellationToken,
        SemanticWorkContext? semanticContext = null,
        string? knownDocumentType = null)
    {
        if (pages.Count == 0)
        {
            throw new InvalidDataException("At least one prepared page is required.");
        }

        // The pages are copied once so classification and the later discovery step work on the
        // same list even if the caller's list changes.
        var pageSnapshot = pages.ToArray();
        var imagePaths = pageSnapshot.Select(page => page.PreviewPath).ToArray();
        var ocrText = BuildClassificationText(pageSnapshot);
        var complete = ClassificationEvidenceIsComplete(pageSnapshot);
        var context = (semanticContext ?? SemanticWorkContext.UnspecifiedLocalOnly).ForDocument(pageSnapshot);
        var classification = await _semantic.ClassifyDiscoveryAsync(
            ocrText, cancellationToken, complete, context, knownDocumentType, imagePaths);
        // The state bundles everything DiscoverPreparedFieldsAsync needs, so that call can follow
        // without rebuilding text or context.
        return new PreparedDiscoveryClassificationState(pageSnapshot, imagePaths, ocrText, context, classification);
    }

    internal async Task<SemanticDiscoveryResult> DiscoverPreparedFieldsAsync(
        PreparedDiscoveryClassificationState classification,
        CancellationToken cancellationToken)
    {
        // The "faster" preference bootstraps fields from this document's own OCR text instead of
        // the image-based discovery below.
        if (classification.Context.ExtractionPreference == "faster")
        {
            var type = classification.Classification.Type;
            if (string.IsNullOrWhiteSpace(type))
            {
                throw new InvalidOperationException("Choose a document type before Faster extraction can discover its fields.");
            }

            var schema = await _semantic.DiscoverUsefulFieldsFromExamplesAsync(
                type, [classification.OcrText], cancellationToken, classification.Context, false);
            // The confirmation call is made only when at least two repeating columns were
            // proposed; with fewer, hasRows is false without asking.
            var hasRows = schema.RepeatingTableColumns.Count >= 2
                && await _semantic.ConfirmRepeatingBusinessRecordsAsync(
                    type, [classification.OcrText], schema.RepeatingTableColumns, cancellationToken, classification.Context);
            var fields = RetainFastBootstrapScalarCandidates(schema.DocumentFields, schema.RepeatingTableColumns, hasRows);
            return await ReadFasterDiscoveryAsync(
                classification.Pages, type, fields, hasRows, classification.Context, cancellationToken);
        }

        // Any other preference uses the image paths and the classification result directly.
        return await _semantic.DiscoverFieldsAsync(classification.ImagePaths, classification.Classification, cancellationToken);
    }

    /// <summary>
    /// Reads the pages against a single document type made from the bootstrapped fields, then
    /// reshapes that reading into a discovery result.
    /// </summary>
    private async Task<SemanticDiscoveryResult> ReadFasterDiscoveryAsync(
        IReadOnlyList<PageResult> pages,
        string type,
        IReadOnlyList<string> fields,
        bool hasRows,
        SemanticWorkContext context,
        CancellationToken cancellationToken,
        IReadOnlyList<string>? lineItemColumns = null,
        IReadOnlyDictionary<string, string>? descriptions = null,
        Func<string, string>? kindOf = null)
    {
        var definitions = FasterDiscoveryDefinitions(fields, hasRows, lineItemColumns, descriptions, kindOf);
        var read = await ReadFasterPreparedAsync(
            pages, [new DocumentTypeSchema(type, definitions, null, null, 0, null)], context, cancellationToken,
            false, null, false, false);
        return BuildFasterDiscoveryResult(type, hasRows, read, kindOf);
    }

    /// <summary>
    /// Each field name becomes one definition whose kind comes from kindOf when given, otherwise
    /// from the name; names missing from descriptions get a null description.
    /// </summary>
    internal static List<FieldSchema> FasterDiscoveryDefinitions(
        IReadOnlyList<string> fields,
        bool hasRows,
        IReadOnlyList<string>? lineItemColumns,
        IReadOnlyDictionary<string, string>? descriptions,
        Func<string, string>? kindOf = null)
    {
        var definitions = fields
            .Select(name => new FieldSchema(
                name,
                kindOf?.Invoke(name) ?? InferFastBootstrapFieldKind(name),
                false, true, false,
                descriptions?.GetValueOrDefault(name),
                false, null, null, null, null, null, null, null, 0, false, false, null))
            .ToList();
        // For fields ["Total"] with rows and columns ["Qty"], the result holds Total plus "Line
        // items" with a null description, because a column description needs at least two columns.
        if (hasRows)
        {
            definitions.Add(new FieldSchema(
                "Line items", "line-items", false, true, false,
                lineItemColumns is not null && lineItemColumns.Count >= 2
                    ? FastTableMapper.DesignedColumns.Describe(lineItemColumns)
                    : null,
                false, null, null, null, null, null, null, null, 0, false, false, null));
        }

        return definitions;
    }

    /// <summary>
    /// The type fills both of the first two result slots, and each field's read value is passed
    /// twice, once for each value slot.
    /// </summary>
    internal static SemanticDiscoveryResult BuildFasterDiscoveryResult(
        string type, bool hasRows, SemanticExtractionResult read, Func<string, string>? kindOf = null)
    {
        return new SemanticDiscoveryResult(
            type,
            type,
            read.Extraction.Fields
                .Select(field => new SemanticDiscoveryField(
                    field.Name, kindOf?.Invoke(field.Name) ?? InferFastBootstrapFieldKind(field.Name), field.Value, field.Value))
                .ToArray(),
            hasRows,
            read.ElapsedMilliseconds,
            read.Engine,
            read.Extraction.LineItems,
            null,
            null)
        {
            // With rows, read warnings are appended to the fixed prompt, joined by spaces; with no
            // warnings the prompt ends in a single trailing space.
            LineItemRecoveryIssue = hasRows
                ? "Check and confirm the initial line-item reading. " + string.Join(" ", read.Warnings ?? Array.Empty<string>())
                : null,
            LineItemRecovery = read.LineItemRecovery,
            LineItemsNotReadReason = read.ModelUnreachable
        };
    }

    /// <summary>
    /// Runs classification, field discovery and completion in that order; each step takes the
    /// previous step's output.
    /// </summary>
    public async Task<SemanticDiscoveryResult> DiscoverPreparedDocumentAsync(
        IReadOnlyList<PageResult> pages,
        CancellationToken cancellationToken,
        SemanticWorkContext? semanticContext = null)
    {
        var classification = await ClassifyPreparedDiscoveryAsync(pages, cancellationToken, semanticContext, null);
        var discovery = await DiscoverPreparedFieldsAsync(classification, cancellationToken);
        return await CompletePreparedDiscoveryAsync(classification, discovery, cancellationToken);
    }

    /// <summary>
    /// Requires at least one page and one configured type; passing !typeMayBeUnknown means the
    /// default false keeps the type required.
    /// </summary>
    public async Task<SemanticExtractionResult> ClassifyPreparedDocumentAsync(
        IReadOnlyList<PageResult> pages,
        IReadOnlyList<DocumentTypeSchema> documentTypes,
        CancellationToken cancellationToken,
        SemanticWorkContext? semanticContext = null,
        bool typeMayBeUnknown = false)
    {
        if (pages.Count == 0)
        {
            throw new InvalidDataException("At least one prepared page is required.");
        }

        if (documentTypes.Count == 0)
        {
            throw new InvalidDataException("At least one configured document type is required.");
        }

        var context = (semanticContext ?? SemanticWorkContext.UnspecifiedLocalOnly).ForDocument(pages);
        return await _semantic.ExtractAsync(
            pages.Select(page => page.PreviewPath).ToList(),
            documentTypes,
            BuildClassificationText(pages),
            cancellationToken,
            ClassificationEvidenceIsComplete(pages),
            false,
            !typeMayBeUnknown,
            null,
            false,
            null,
            null,
            null,
            null,
            context,
            pages.Select(page => EnhancedOcrEvidence.ReadingContext(page, null)).ToArray());
    }

    /// <summary>
    /// Builds the text that scalar field questions read, with coverage details on which pages it
    /// includes and whether it is complete.
    /// </summary>
    internal static async Task<ExtractionEvidence> BuildScalarEvidenceAsync(
        IReadOnlyList<PageResult> pages, IReadOnlyList<DocumentTypeSchema> documentTypes,
        SemanticExtractionClient tokenizer, CancellationToken cancellationToken,
        IReadOnlyList<string>? likelyPageAnchors = null,
        IReadOnlyList<int>? evidencePages = null)
    {
        using var stage = DocumentStageClock.Start("field-evidence");
        var numbers = pages.Select(page => page.Number).ToList();
        if (pages.Count == 0)
        {
            // With no pages the evidence is empty but marked complete, and its one region is an
            // empty string.
            return new ExtractionEvidence(
                string.Empty, true, Array.Empty<int>(), Array.Empty<int>(), new[] { string.Empty },
                "the document has no pages");
        }

        var budget = SemanticExtractionClient.ScalarEvidenceBudgetTokens(documentTypes);
        var whole = string.Join("\n", pages.Select(page => EnhancedOcrEvidence.ReadingContext(page)));
        // When the plain reading of every page fits the budget, one region holds the whole
        // document.
        if (await FitsAsync(whole, budget, tokenizer, cancellationToken))
        {
            return WithoutUnreadPages(new ExtractionEvidence(
                whole, true, numbers, numbers, new[] { whole }, "every page fits"), pages);
        }

        // Past the budget, pages are re-rendered with their spatial text and windows are chosen
        // from per-page token counts, prose pages, anchor-matched pages and any learned evidence
        // pages.
        var rendered = pages.Select(page => EnhancedOcrEvidence.ReadingContext(page, BuildSpatialText(page))).ToList();
        var windows = ExtractionBudget.SelectScalarWindows(await PageTokensAsync(rendered, tokenizer, cancellationToken), budget,
            16, ScalarEvidencePages.ProsePages(rendered),
            LikelyFieldPages(pages, likelyPageAnchors), 100, evidencePages);
        // Both the whole-document path and the windowed path pass through WithoutUnreadPages.
        return WithoutUnreadPages(await AssembleWindowsAsync(pages, rendered, windows, budget, numbers, tokenizer, cancellationToken), pages);
    }

    // For a long document whose job has learned which pages carry its fields, those pages are read first.
    internal static (IReadOnlyList<int>? EvidencePages, SemanticWorkContext Context) WithPageEvidence(
        IReadOnlyList<PageResult> pages,
        IReadOnlyList<DocumentTypeSchema> types,
        IntakeRules? rules,
        SemanticWorkContext context)
    {
        // Documents of four pages or fewer, or rules without page priors, keep the context
        // unchanged and get no evidence page order.
        if (pages.Count <= 4 || rules?.PagePriors is not { Count: > 0 } priors)
        {
            return (null, context);
        }

        // Only non-line-item fields that have a prior are counted, with names deduplicated
        // regardless of case.
        var named = types
            .SelectMany(type => type.Fields)
            .Where(field => !field.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase)
                && priors.ContainsKey(field.Name))
            .Select(field => field.Name)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (named.Count == 0)
        {
            return (null, context);
        }

        var ordered = FieldPageEvidence.Order(pages, named.Select(name => priors[name]));
        if (ordered.Count == 0)
        {
            return (null, context);
        }

        EngineLog.Write($"A {pages.Count}-page document's field question reads {ordered.Count} page(s) the job's learned field evidence supports first.");
        // Page 0 is always listed first, so ordered indexes [3, 0, 5] give the preview paths for
        // pages 0, 3 and 5 in that order.
        var evidenceContext = context with
        {
            PagesByEvidence = [.. new[] { 0 }.Concat(ordered).Distinct().Select(index => pages[index].PreviewPath)],
            FieldsWithPageEvidence = named.ToHashSet(StringComparer.OrdinalIgnoreCase)
        };
        return (ordered, evidenceContext);
    }

    internal static IReadOnlySet<int>? LikelyFieldPages(
        IReadOnlyList<PageResult> pages, IReadOnlyList<string>? anchors)
    {
        if (anchors is null || anchors.Count <= 0)
        {
            return null;
        }

        // Anchors are trimmed before the length check, so " PO " becomes "PO" and is dropped for
        // being shorter than three characters; duplicates are removed case-sensitively.
        var usable = anchors
            .Where(anchor => anchor.Trim().Length >= 3)
            .Select(anchor => anchor.Trim())
            .Distinct()
            .ToList();
        if (usable.Count == 0)
        {
            return null;
        }

        // Returns zero-based page indexes whose text contains any anchor, ignoring case; it can be
        // empty even when anchors were usable.
        return Enumerable.Range(0, pages.Count)
            .Where(index => usable.Any(anchor => pages[index].Text.Contains(anchor, StringComparison.OrdinalIgnoreCase)))
            .ToHashSet();
    }

    private static async Task<ExtractionEvidence> AssembleWindowsAsync(
        IReadOnlyList<PageResult> pages, IReadOnlyList<string> rendered,
        IReadOnlyList<ExtractionBudget.PageSelection> windows, int budgetTokens,
        IReadOnlyList<int> allNumbers, SemanticExtractionClient tokenizer, CancellationToken cancellationToken)
    {
        // A single window goes through the bounded assembly path instead of the multi-ask headers
        // built below.
        if (windows.Count == 1)
        {
            return await AssembleBoundedAsync(pages, rendered, windows[0], budgetTokens, allNumbers, tokenizer, cancellationToken);
        }

        // Coverage is the union of all windows' pages, and pages in none of them are reported as
        // not read.
        var coveredIndexes = windows.SelectMany(window => window.Indexes).Distinct().Order().ToList();
        var covered = coveredIndexes.Select(index => pages[index].Number).ToList();
        var missing = allNumbers.Where(number => !covered.Contains(number)).ToList();
        var notRead = missing.Count == 0 ? ""
            : $"Pages {ExtractionBudget.DescribePages(missing)} are past the {100}-page field budget and were not read.";
        var regions = new List<string>();
        string? firstText = null;
        foreach (var window in windows)
        {
            var shown = window.Indexes.Select(index => pages[index].Number).ToList();
            var elsewhere = covered.Where(number => !shown.Contains(number)).ToList();
            // Each header tells the model the full page count, which pages it is shown and which
            // are handled in other asks.
            var header = $"Complete document page count: {pages.Count}\n" +
                $"Pages {ExtractionBudget.DescribePages(shown)} follow, in document order. " +
                $"Pages {ExtractionBudget.DescribePages(elsewhere)} are read in separate asks; answer only from the pages shown here. " +
                (notRead.Length == 0 ? "" : notRead + " ") + "\n\n";
            var body = AssemblePages(window.Indexes);
            var text = header + body;
            // firstText keeps the first window's full text even if that window is later split.
            firstText ??= text;
            if (await FitsAsync(text, budgetTokens, tokenizer, cancellationToken))
            {
                regions.Add(text);
                continue;
            }

            var headerBudget = ExtractionBudget.CeilingTokens(header);
            // A window that is too large is split with the header's tokens subtracted, but never
            // below 256 tokens per region: a 1000-token budget with a 900-token header still gives
            // 256-token regions, and each region repeats the header.
            regions.AddRange(ExtractionBudget.SplitIntoRegions(body, Math.Max(256, budgetTokens - headerBudget))
                .Select(region => header + region));
        }

        var count = windows.Count;
        var coverage = missing.Count == 0
            ? $"every page, read in {count} asks of up to {4} pages"
            : $"the first {covered.Count} pages by priority within the {100}-page field budget, read in {count} asks";
        // The evidence counts as complete only when every page number appears in at least one
        // window.
        return new ExtractionEvidence(firstText!, missing.Count == 0, covered, allNumbers, regions, coverage);

        // A window's pages in document order, each under its page line as the bounded read shows them.
        string AssemblePages(IEnumerable<int> indexes) =>
            string.Join("\n\n", indexes.Select(index => $"--- DOCUMENT PAGE {pages[index].Number} OF {pages.Count} ---\n{rendered[index].Trim()}"));
    }
}
