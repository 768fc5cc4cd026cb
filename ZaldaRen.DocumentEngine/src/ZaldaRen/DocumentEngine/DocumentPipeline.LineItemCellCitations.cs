/*
 * Ties each extracted semantic line item back to the OCR fragments it came from on the pages, and
 * can also correct the item from those fragments. The public entry points build a
 * LineItemGrounding and search its per-page indexes in three ways: a numeric row match ranked by
 * description score, an exact-description search that spans up to three consecutive bands, and a
 * header-proved row alignment that may rewrite the item's numbers and description. Each search
 * returns evidence only when a single best candidate remains; otherwise it returns null.
 * GroundLineItems walks every item in order and, past 5000 items, narrows each search to a window
 * around the previously cited page, reporting uncited rows as a warning.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading.Channels;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline : IDisposable
{
    /// <summary>
    /// Runs a breadth-first search from every start band: a state holds its first band, the current
    /// band, the bands used so far (at most 3), the offset into the expected text, and the evidence
    /// path. Runs of consecutive fragments in a band must spell the expected text exactly from that
    /// offset. Returns false with an empty list when the description is empty or too long, when the
    /// 65536-step or 4096-queue budget runs out, when a path repeats a source index, when there are
    /// too many matches, or when a three-band match could go on into a fourth band.
    /// </summary>
    private static bool TryFindExactDescriptionBandMatches(
        IReadOnlyList<IReadOnlyList<NormalizedDescriptionFragment>> bands,
        string expectedDescription,
        out IReadOnlyList<ExactDescriptionBandMatch> matches)
    {
        // Walks the linked path from newest to oldest and returns its source indexes in ascending
        // order. An empty result marks a path that reused a fragment, and the caller treats that
        // as failure.
        static IReadOnlyList<int> DescriptionEvidence(ExactDescriptionEvidencePath? evidence)
        {
            var sourceIndexes = new List<int>();
            for (var path = evidence; path is not null; path = path.Previous)
            {
                sourceIndexes.Add(path.SourceIndex);
            }

            sourceIndexes.Reverse();
            // Example: a path over fragments 4, 7, 4 gives three entries but only two distinct
            // ones, so it is rejected.
            if (sourceIndexes.Distinct().Count() != sourceIndexes.Count)
            {
                return new List<int>();
            }

            return sourceIndexes.Order().ToList();
        }

        // Assigned before any early return, so every false result leaves callers an empty list.
        matches = [];
        if (expectedDescription.Length > ExactDescriptionMaximumCharacters || expectedDescription.Length == 0)
        {
            return false;
        }

        var matchesByIdentity = new Dictionary<string, ExactDescriptionBandMatch>(StringComparer.Ordinal);
        // Counts every fragment comparison across all start bands and queued states, so the budget
        // bounds the whole search, not one start band.
        var states = 0;
        for (var startBand = 0; startBand < bands.Count; startBand++)
        {
            var queue = new Queue<ExactDescriptionSearchState>();
            queue.Enqueue(new ExactDescriptionSearchState(startBand, startBand, 1, 0, null));
            while (queue.Count > 0)
            {
                var state = queue.Dequeue();
                var band = bands[state.BandIndex];
                var followingBands = new HashSet<int>();
                // Each fragment offset is a possible starting point within the band; fragments
                // before it are skipped for this run.
                for (var fragmentOffset = 0; fragmentOffset < band.Count; fragmentOffset++)
                {
                    var expectedOffset = state.ExpectedOffset;
                    var evidence = state.EvidencePath;
                    var matchedCompletePath = false;
                    var completedDescriptionOnCurrentBand = false;
                    for (var index = fragmentOffset; index < band.Count; index++)
                    {
                        if (++states > 65536) return false;
                        var fragment = band[index];
                        // A fragment longer than the remaining text, or different from it, ends
                        // the run. Example: with "Blue widget" at offset 5, six characters remain,
                        // so the seven-character "widgets" breaks.
                        if (fragment.Text.Length > expectedDescription.Length - expectedOffset ||
                            !expectedDescription.AsSpan(expectedOffset, fragment.Text.Length).SequenceEqual(fragment.Text.AsSpan()))
                        {
                            break;
                        }

                        matchedCompletePath = true;
                        evidence = new ExactDescriptionEvidencePath(fragment.SourceIndex, evidence);
                        expectedOffset += fragment.Text.Length;
                        // A full match is recorded and the run stops, so later fragments in the
                        // same band are never appended after the completed text.
                        if (expectedOffset == expectedDescription.Length)
                        {
                            completedDescriptionOnCurrentBand = true;
                            var evidenceIndexes = DescriptionEvidence(evidence);
                            if (evidenceIndexes.Count == 0)
                            {
                                return false;
                            }

                            // Example key "2:3:10,11,14": first band 2, last band 3, fragments 10,
                            // 11 and 14. TryAdd keeps the first of any duplicate reached from
                            // another start offset.
                            var identity = $"{state.FirstBandIndex}:{state.BandIndex}:{string.Join(',', evidenceIndexes)}";
                            matchesByIdentity.TryAdd(identity, new ExactDescriptionBandMatch(
                                state.FirstBandIndex,
                                state.BandIndex,
                                evidenceIndexes));
                            if (matchesByIdentity.Count > ExactDescriptionMaximumMatches)
                            {
                                return false;
                            }
                            break;
                        }

                        // After every partially matched fragment, a continuation into the next
                        // band is queued, so the description may break between any two fragments
                        // across bands.
                        if (state.BandIndex + 1 < bands.Count && state.BandsUsed < 3)
                        {
                            if (queue.Count >= 4096) return false;
                            queue.Enqueue(new ExactDescriptionSearchState(
                                state.FirstBandIndex,
                                state.BandIndex + 1,
                                state.BandsUsed + 1,
                                expectedOffset,
                                evidence));
                        }
                    }

                    // A partial match on the third band cannot be queued further, so its offset is
                    // saved to test whether a fourth band would have continued it.
                    if (matchedCompletePath && !completedDescriptionOnCurrentBand &&
                        state.BandsUsed >= 3 && state.BandIndex + 1 < bands.Count)
                    {
                        followingBands.Add(expectedOffset);
                    }
                }

                // If any fragment of the band after the third one continues a saved offset, the
                // description may run past the three-band limit, and the whole search reports
                // failure instead of a shortened result.
                if (followingBands.Count > 0 && state.BandIndex + 1 < bands.Count)
                {
                    var nextBand = bands[state.BandIndex + 1];
                    foreach (var followingOffset in followingBands)
                    {
                        foreach (var fragment in nextBand)
                        {
                            if (++states > 65536) return false;
                            if (fragment.Text.Length <= expectedDescription.Length - followingOffset &&
                                expectedDescription.AsSpan(
                                    followingOffset,
                                    fragment.Text.Length).SequenceEqual(fragment.Text.AsSpan()))
                            {
                                return false;
                            }
                        }
                    }
                }
            }
        }

        matches = matchesByIdentity.Values.ToList();
        return true;
    }

    /// <summary>
    /// Two bands are treated as the same when they share a page and the same set of line indexes,
    /// ignoring order and repeats: [3,1,3] equals [1,3].
    /// </summary>
    private static bool SameExactDescriptionBand(ExactDescriptionBand left, ExactDescriptionBand right) =>
        left.PageNumber == right.PageNumber &&
        left.DescriptionLineIndexes.Distinct().Order()
            .SequenceEqual(right.DescriptionLineIndexes.Distinct().Order());

    /// <summary>
    /// Builds the shared page indexes for a one-off call before running the search.
    /// </summary>
    internal static LineItemCellEvidence? FindExactLineItemCellCitations(
        SemanticLineItem item,
        IReadOnlyList<PageResult> pages) =>
        FindExactLineItemCellCitations(item, LineItemGrounding.For(pages));

    /// <summary>
    /// Collects every numeric row whose values fit the item's values and whose description score is
    /// not zero, then keeps the single row with the highest score. Description citations are that
    /// row's fragments that do not parse as an amount, are not grid noise and have a non-negative
    /// source index. Each value cites the fragments that parse to it.
    /// </summary>
    private static LineItemCellEvidence? FindExactLineItemCellCitations(
        SemanticLineItem item,
        LineItemGrounding grounding)
    {
        var orderedPages = grounding.Pages;
        // A repeated page number is itself a reading ambiguity; matching by page number
        // could choose evidence from a page other than the value's interpreted page.
        if (orderedPages.GroupBy(page => page.Number).Any(group => group.Count() != 1))
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(item.Description))
        {
            return null;
        }

        // With no values there is no key to select numeric rows, so nothing can be cited.
        var values = LineItemValues(item.Quantity, item.UnitPrice, item.Amount);
        if (values.Count == 0)
        {
            return null;
        }

        var valuesKey = new NumericValuesKey(values);
        var matches = new List<(int PageNumber, int DescriptionScore, IReadOnlyList<PositionedOcrLine> Row)>();
        for (var pageOffset = 0; pageOffset < orderedPages.Count; pageOffset++)
        {
            grounding.ThrowIfCancelled(pageOffset);
            var indexedPage = grounding.Indexed[pageOffset];
            // Pages with invalid source indexes are skipped here, while the exact-partial search
            // gives up on the whole item.
            if (!indexedPage.SourceIndexesValid)
            {
                continue;
            }

            foreach (var indexedRow in indexedPage.NumericRows(valuesKey))
            {
                var row = indexedRow.Row;
                var rowText = indexedRow.Description;
                var descriptionScore = LineItemDescriptionScore(item.Description, rowText);
                if (descriptionScore == 0)
                {
                    continue;
                }

                matches.Add((indexedPage.Page.Number, descriptionScore, row));
            }
        }

        if (matches.Count == 0)
        {
            return null;
        }

        var bestScore = matches.Max(candidate => candidate.DescriptionScore);
        var selected = matches.Where(candidate => candidate.DescriptionScore == bestScore).ToList();
        // A tie at the best score is ambiguous. Example: two rows on different pages both scoring
        // 5 give null.
        if (selected.Count != 1)
        {
            return null;
        }

        var descriptionIndexes = selected[0].Row
            .Where(fragment => LayoutTableMapper.AsAmount(fragment.Text) is null)
            .Where(fragment => !OcrReadingProvenanceMinter.IsTableGridNoise(fragment.Text))
            .Where(fragment => fragment.SourceIndex >= 0)
            .Select(fragment => fragment.SourceIndex)
            .Distinct()
            .Order()
            .ToList();

        return new LineItemCellEvidence(
            selected[0].PageNumber,
            descriptionIndexes,
            CitedValueIndexes(item.Quantity),
            CitedValueIndexes(item.UnitPrice),
            CitedValueIndexes(item.Amount));

        // The cited fragments of one value: those of the chosen row that read as that amount.
        IReadOnlyList<int> CitedValueIndexes(decimal? value) => CitedRowValueIndexes(selected[0].Row, value);
    }

    /// <summary>
    /// A null value cites nothing. Otherwise every fragment whose parsed amount equals the value is
    /// cited, so a number printed twice in the row cites both fragments, deduplicated and in
    /// ascending order.
    /// </summary>
    private static IReadOnlyList<int> CitedRowValueIndexes(IReadOnlyList<PositionedOcrLine> row, decimal? value) =>
        value is null
            ? []
            : row.Where(fragment => fragment.SourceIndex >= 0 && LayoutTableMapper.AsAmount(fragment.Text) == value)
                .Select(fragment => fragment.SourceIndex).Distinct().Order().ToList();

    internal static LineItemCellEvidence? FindUniqueExactPartialLineItemCellCitations(
        SemanticLineItem item,
        IReadOnlyList<PageResult> pages) =>
        FindUniqueExactPartialLineItemCellCitations(item, LineItemGrounding.For(pages));

    /// <summary>
    /// Matches by exact normalized description alone, with no numeric row key. Any page problem
    /// ends the search: invalid source indexes, unexplained empty positioning, a failed band search
    /// or a band range outside the rows. After that, exactly one candidate must remain, and it must
    /// cite at least one of the item's values.
    /// </summary>
    private static LineItemCellEvidence? FindUniqueExactPartialLineItemCellCitations(
        SemanticLineItem item,
        LineItemGrounding grounding)
    {
        var orderedPages = grounding.Pages;
        if (!TryNormalizeExactDescription(item.Description, out var expected))
        {
            return null;
        }

        // Caps the number of pages before any index or band work is done.
        if (orderedPages.Count > 256)
        {
            return null;
        }

        if (orderedPages.GroupBy(page => page.Number).Any(group => group.Count() != 1))
        {
            return null;
        }

        // If the shared preflight refuses the scan, no evidence is produced.
        if (!ExactDescriptionScanPreflightAllows(grounding, _ => true, null))
        {
            return null;
        }

        var candidates = new List<(int PageNumber, IReadOnlyList<int> DescriptionIndexes, IReadOnlyList<PositionedOcrLine> Row, bool Continuation)>();
        for (var pageOffset = 0; pageOffset < orderedPages.Count; pageOffset++)
        {
            grounding.ThrowIfCancelled(pageOffset);
            var page = orderedPages[pageOffset];
            var indexedPage = grounding.Indexed[pageOffset];
            var pageNumber = indexedPage.Page.Number;
            if (!indexedPage.SourceIndexesValid)
            {
                // Unlike the numeric search, one page with invalid source indexes makes the whole
                // result untrustworthy.
                return null;
            }

            if (indexedPage.Positioned.Count == 0)
            {
                // An empty page can be an ordinary word gap, but ordered non-empty evidence
                // slots skipped without a reference are an unsupported grouping.
                if (page.Lines.Count != 0)
                {
                    return null;
                }

                continue;
            }

            var rows = indexedPage.Rows;
            var normalizedBands = indexedPage.NormalizedBands;
            if (normalizedBands is null ||
                !TryFindExactDescriptionBandMatches(normalizedBands, expected, out var matches))
            {
                return null;
            }

            foreach (var match in matches)
            {
                // Band indexes must fall inside the page's rows, because the rows between the
                // first and last band become the candidate's cells.
                if (match.FirstBandIndex < 0 ||
                    match.LastBandIndex < match.FirstBandIndex ||
                    match.LastBandIndex >= rows.Count)
                {
                    return null;
                }

                // The last element flags a match whose first band follows a printed header yet
                // does not read as a printed line item under that header.
                candidates.Add((
                    pageNumber,
                    match.DescriptionLineIndexes,
                    rows.Skip(match.FirstBandIndex).Take(match.LastBandIndex - match.FirstBandIndex + 1)
                        .SelectMany(row => row).ToList(),
                    indexedPage.PrintedHeaders.LastOrDefault(header => header.Item1 < match.FirstBandIndex).Item2 is { } repeatedHeader &&
                        ReadPrintedLineItem(rows[match.FirstBandIndex], repeatedHeader) is null));
            }
        }

        // Across several pages, only candidates whose cells contain one of the item's values are
        // kept. Example: matches on pages 1 and 3, where only page 3 shows the amount 40, leave
        // page 3. Several matches on a single page stay ambiguous.
        if (candidates.Count > 1 && orderedPages.Count > 1)
        {
            var values = new[] { item.Quantity, item.UnitPrice, item.Amount }.Where(value => value.HasValue).Select(value => value!.Value).ToList();
            candidates = candidates.Where(candidate => values.Any(value => candidate.Row.Select(fragment => LayoutTableMapper.AsAmount(fragment.Text)).Contains(value))).ToList();
        }
        if (candidates.Count != 1)
        {
            return null;
        }

        var selected = candidates[0];
        var descriptionIndexes = selected.DescriptionIndexes.ToHashSet();
        var displayedValues = new[] { item.Quantity, item.UnitPrice, item.Amount }.Where(value => value.HasValue).Select(value => value!.Value).ToList();
        var quantityIndexes = CitedValueIndexes(item.Quantity);
        var unitPriceIndexes = CitedValueIndexes(item.UnitPrice);
        var amountIndexes = CitedValueIndexes(item.Amount);
        // A description match with no cited quantity, unit price or amount is not enough to ground
        // the row.
        if (quantityIndexes.Count + unitPriceIndexes.Count + amountIndexes.Count == 0)
        {
            return null;
        }

        return new LineItemCellEvidence(
            selected.PageNumber,
            selected.DescriptionIndexes,
            quantityIndexes,
            unitPriceIndexes,
            amountIndexes);

        IReadOnlyList<int> CitedValueIndexes(decimal? value) => CitedRowValueIndexes(selected.Row, value);
    }

    internal static string LineItemReadIssueMessage => $"{EngineText.ProductName} could not reliably match every line item to the table. Check and confirm each row.";

    /// <summary>
    /// Example: with 4 printed rows and 12 extracted rows, the count passes because 12 &gt;= 12,
    /// and a retry is suggested when more than 6 rows lack an amount and also lack a quantity or
    /// unit price.
    /// </summary>
    internal static bool ShouldRetryGrosslyOffTaskLineItems(IReadOnlyList<SemanticLineItem> rows, int printedRowCount) =>
        printedRowCount >= 3 &&
        rows.Count >= printedRowCount * 3 &&
        rows.Count(row => row.Amount is null && (row.Quantity is null || row.UnitPrice is null)) > rows.Count / 2.0;

    /// <summary>
    /// Items whose index is in protectedPages keep that page without a search. Every other item is
    /// grounded through ToLineItem. Past 5000 items, each search is limited to the window around
    /// the page of the last cited row, which starts at the first page's number, or 1 when there are
    /// no pages.
    /// </summary>
    private static (List<LineItemRow> Rows, ValidationFinding? Finding) GroundLineItems(
        IReadOnlyList<SemanticLineItem> items,
        IReadOnlyDictionary<int, int> protectedPages,
        IReadOnlyList<PageResult> pages,
        CancellationToken cancellationToken)
    {
        var grounding = LineItemGrounding.For(pages, cancellationToken);
        var bounded = items.Count > 5000;
        var lastGroundedPage = pages.FirstOrDefault()?.Number ?? 1;
        var ungrounded = 0;
        var rows = new List<LineItemRow>(items.Count);
        for (var index = 0; index < items.Count; index++)
        {
            // Cancellation is checked only every 64 items, which keeps the cost low on very long
            // tables.
            if (index % 64 == 0 && cancellationToken.IsCancellationRequested)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }

            if (protectedPages.TryGetValue(index, out var pageNumber))
            {
                rows.Add(ToProtectedLineItem(items[index], index, pageNumber));
                continue;
            }

            var row = ToLineItem(
                items[index], index, grounding, bounded ? grounding.Window(lastGroundedPage) : null);
            if (bounded)
            {
                // An uncited row leaves the window where it was, so the next row is still searched
                // near the last cited one.
                if (row.EvidenceLineIndexes.Count > 0) lastGroundedPage = row.PageNumber;
                else ungrounded++;
            }
            rows.Add(row);
        }

        // Within the bound no finding is raised, even if some rows came back uncited.
        if (!bounded)
        {
            return (rows, null);
        }
        if (UnderstandingTraceEnabled) EngineLog.Write($"Long table: {items.Count} rows, past the {5000} row bound; text and exact-description citations searched only the pages around the previous cited row; {ungrounded} rows were left uncited.");
        return (
            rows,
            ungrounded == 0 ? null : new ValidationFinding(
                "line_item_read_issue",
                "warning",
                $"This table has {items.Count:N0} rows. Past {5000:N0} rows {EngineText.ProductName} looks for each row only near the rows around it, and {ungrounded:N0} rows could not be found there. Review those rows.",
                null));
    }

    /// <summary>
    /// Moves the long-table warning, if any, into the shared findings list and returns just the
    /// rows.
    /// </summary>
    private static List<LineItemRow> WithLongTableFinding(
        (List<LineItemRow> Rows, ValidationFinding? Finding) grounded,
        ICollection<ValidationFinding> findings)
    {
        if (grounded.Finding is { } finding) findings.Add(finding);
        return grounded.Rows;
    }

    /// <summary>
    /// Keeps the aligned item and discards the cell evidence.
    /// </summary>
    internal static SemanticLineItem AlignLineItemColumns(SemanticLineItem item, IReadOnlyList<PageResult> pages) =>
        AlignLineItemColumnsWithEvidence(item, pages).Item1;

    internal static (SemanticLineItem Item, LineItemCellEvidence? Evidence) AlignLineItemColumnsWithEvidence(
        SemanticLineItem item,
        IReadOnlyList<PageResult> pages) =>
        AlignLineItemColumnsWithEvidence(item, LineItemGrounding.For(pages));

    /// <summary>
    /// Gathers rows whose header proves which column is which and that match the item's values.
    /// Rows scoring zero are dropped only when the item has a description, and the single best
    /// score must be unique. The chosen row's numbers replace the item's, and when it has its own
    /// description cell, the description may be corrected as well.
    /// </summary>
    private static (SemanticLineItem Item, LineItemCellEvidence? Evidence) AlignLineItemColumnsWithEvidence(
        SemanticLineItem item,
        LineItemGrounding grounding)
    {
        var values = LineItemValues(item.Quantity, item.UnitPrice, item.Amount);
        if (values.Count == 0)
        {
            return (item, null);
        }

        // One proved row can carry several numeric triples.  Carry the score out with each
        // triple so an explicit description uses that same row's numbers instead of being
        // selected again as a separate, earlier match.
        var candidates = new List<PrintedLineItemCandidate>();
        var valuesKey = new NumericValuesKey(values);
        for (var pageOffset = 0; pageOffset < grounding.Pages.Count; pageOffset++)
        {
            grounding.ThrowIfCancelled(pageOffset);
            var indexedPage = grounding.Indexed[pageOffset];
            foreach (var candidate in indexedPage.HeaderProvedRows(valuesKey))
            {
                var descriptionScore = LineItemDescriptionScore(item.Description, candidate.Description);
                // With a blank description, every proved row is kept whatever its score.
                if (!string.IsNullOrWhiteSpace(item.Description) && descriptionScore == 0)
                {
                    continue;
                }

                candidates.Add(new PrintedLineItemCandidate(
                    candidate.Quantity,
                    candidate.UnitPrice,
                    candidate.Amount,
                    candidate.Description,
                    candidate.Item,
                    candidate.HasExplicitDescriptionCell,
                    descriptionScore,
                    indexedPage.Page.Number,
                    candidate.DescriptionLineIndexes,
                    candidate.QuantityLineIndexes,
                    candidate.UnitPriceLineIndexes,
                    candidate.AmountLineIndexes));
            }
        }

        if (candidates.Count == 0)
        {
            return (item, null);
        }

        var bestScore = candidates.Max(candidate => candidate.DescriptionScore);
        var selectedCandidates = candidates.Where(candidate => candidate.DescriptionScore == bestScore).ToList();
        if (selectedCandidates.Count != 1)
        {
            return (item, null);
        }

        var selected = selectedCandidates[0];
        var evidence = new LineItemCellEvidence(
            selected.PageNumber,
            selected.DescriptionLineIndexes,
            selected.QuantityLineIndexes,
            selected.UnitPriceLineIndexes,
            selected.AmountLineIndexes);
        var correctedDescription = item.Description;
        // Removing a printed item prefix is tried first. Restoring a leading fragment is tried
        // only when that fails, so at most one correction is applied.
        if (selected.HasExplicitDescriptionCell &&
            TryRemovePrintedItemPrefix(item.Description, selected.Item, selected.Description, out var rowDescription))
        {
            correctedDescription = rowDescription;
        }
        else if (selected.HasExplicitDescriptionCell &&
            TryRestorePrintedDescriptionLeadingFragment(item.Description, selected.Description, out var drawnRowDescription))
        {
            correctedDescription = drawnRowDescription;
        }

        // When nothing differs, the input item itself is returned with the evidence.
        if (selected.Quantity == item.Quantity && selected.UnitPrice == item.UnitPrice &&
            selected.Amount == item.Amount && string.Equals(correctedDescription, item.Description, StringComparison.Ordinal))
        {
            return (item, evidence);
        }

        // The row's quantity, unit price and amount take over even where only the description
        // changed, because all three are the chosen row's values.
        return (item with
        {
            Description = correctedDescription,
            Quantity = selected.Quantity,
            UnitPrice = selected.UnitPrice,
            Amount = selected.Amount
        }, evidence);
    }

    /// <summary>
    /// Builds the shared page indexes for a one-off call and delegates to the grounding overload.
    /// </summary>
    internal static LineItemCellEvidence? ExactNumericRecoveryEvidence(SemanticLineItem item, IReadOnlyList<PageResult> pages) =>
        ExactNumericRecoveryEvidence(item, LineItemGrounding.For(pages));
}
