/*
 * Decides whether a first semantic extraction of line items should be retried with a focused read
 * over printed table windows, and how strictly that retry must be checked. The planner finds table
 * windows on the pages and compares their body rows with the semantic rows. It then either accepts
 * a retry outright, returns null, or builds a plan whose flags depend on which row-level conflicts
 * it finds. Printed rows are mapped to semantic rows by index, which is why several paths require
 * the two row counts to be equal.
 */
using System.Text.Json;
using ZaldaRen.CloudSemanticProtocol;
using ZaldaRen.SemanticReader;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline : IDisposable
{
    /// <summary>
    /// Returns null when no retry is warranted. Checks run in order, and the first branch that
    /// returns decides the plan.
    /// </summary>
    private static FocusedLineItemRetryPlan? SelectFocusedLineItemRetryPlan(
        IReadOnlyList<PageResult> pages,
        IReadOnlyList<DocumentTypeSchema> documentTypes,
        SemanticExtractionResult first)
    {
        // A result that already carries a recovery or a read issue is never planned again.
        if (first.LineItemRecovery is not null || first.LineItemReadIssue is not null)
        {
            return null;
        }
        // The document type is matched by name, ignoring case. Without a matching schema that has
        // a "line-items" field, there is nothing to retry.
        var selectedType = documentTypes.FirstOrDefault(type => type.Name.Equals(first.Extraction.DocumentType.Value, StringComparison.OrdinalIgnoreCase));
        if (selectedType is null || !selectedType.Fields.Any(field => field.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase)))
        {
            return null;
        }

        // Pages are ordered by number so that windows, and later their rows, line up with the
        // semantic row order.
        var messyWindows = pages
            .OrderBy(page => page.Number)
            .SelectMany(page => FindFocusedLineItemWindows(page))
            .ToList();
        // Example: two pages, windows holding 4 body rows and 5 semantic items, so 4 + 1 == 5 and
        // the trailing search runs.
        if (pages.Count > 1 && messyWindows.Sum(window => window.BodyRows.Count) + 1 == first.Extraction.LineItems.Count)
        {
            // When exactly one semantic row is unaccounted for, a single remaining
            // page with a table start completes the printed table.
            var trailingWindows = pages
                .Where(page => messyWindows.All(window => window.Page.Number != page.Number))
                .Select(FindSingletonFocusedLineItemWindow)
                .Where(window => window is not null)
                .Select(window => window!)
                .ToList();
            if (trailingWindows.Count == 1)
            {
                messyWindows = messyWindows.Concat(trailingWindows)
                    .OrderBy(window => window.Page.Number)
                    .ToList();
            }
        }
        // On a single page with a row-count mismatch, a window anchored on the semantic rows
        // replaces the geometric windows, but only if one is found.
        if (pages.Count == 1 && messyWindows.Sum(window => window.BodyRows.Count) != first.Extraction.LineItems.Count)
        {
            var anchored = FindSemanticAnchoredFocusedLineItemWindow(pages[0], first.Extraction.LineItems);
            if (anchored is not null)
            {
                messyWindows = [anchored];
            }
        }
        // A second scan allows rows without a description cell; it drives the
        // accept-without-confirmation path below.
        var windows = pages
            .OrderBy(page => page.Number)
            .SelectMany(page => FindFocusedLineItemWindows(page, allowMissingDescription: true))
            .ToList();
        var messyAgreements = windows
            .SelectMany(window => window.BodyRows.Select(row => new
            {
                Description = DirectTextCell(row, window.Page.Lines, window.Header, FocusedColumn.Description),
                Quantity = DirectNumberCell(row, window.Page.Lines, window.Header, FocusedColumn.Quantity),
                UnitPrice = DirectNumberCell(row, window.Page.Lines, window.Header, FocusedColumn.UnitPrice),
                Amount = DirectNumberCell(row, window.Page.Lines, window.Header, FocusedColumn.Amount)
            }))
            .ToList();
        // Counts are compared first so that Zip pairs every row instead of silently truncating.
        // Every semantic quantity, unit price and amount must be present and equal the printed
        // number. At least two printed descriptions must exist and match after collapsing, and at
        // least one must be missing.
        if (messyAgreements.Count == first.Extraction.LineItems.Count
            && messyAgreements.Count(row => row.Description is not null) >= 2
            && messyAgreements.Any(row => row.Description is null)
            && messyAgreements.Zip(first.Extraction.LineItems).All(pair =>
                pair.Second.Quantity is not null && pair.First.Quantity?.Number == pair.Second.Quantity
                && pair.Second.UnitPrice is not null && pair.First.UnitPrice?.Number == pair.Second.UnitPrice
                && pair.Second.Amount is not null && pair.First.Amount?.Number == pair.Second.Amount
                && (pair.First.Description is null || CollapseForAgreement(pair.First.Description.Text) == CollapseForAgreement(pair.Second.Description ?? string.Empty))))
        {
            // This plan uses the relaxed windows, not messyWindows, and is the only one that
            // accepts the retry without confirmation.
            return new FocusedLineItemRetryPlan(
                windows,
                RequiresFocusedReviewAfter: false,
                RequiresArithmeticProof: true,
                RequiresCompleteAlignment: false,
                RequiresFocusedSubtotalProof: false,
                AcceptRetryWithoutConfirmation: true);
        }
        // Past this point every plan is built from messyWindows, so none means no retry.
        if (messyWindows.Count == 0)
        {
            return null;
        }
        var expectedRows = messyWindows.Sum(window => window.BodyRows.Count);
        // The grossly-off-task replacement is only considered when exactly one window was found.
        var shouldReplaceGrosslyOffTask = messyWindows.Count == 1 && ShouldRetryGrosslyOffTaskLineItems(
            first.Extraction.LineItems,
            expectedRows);
        // Filling from explicit geometry needs a one-to-one row count between printed windows and
        // semantic items.
        var shouldFillExplicitGeometry = expectedRows == first.Extraction.LineItems.Count;
        if (!shouldReplaceGrosslyOffTask && !shouldFillExplicitGeometry)
        {
            return null;
        }
        var explicitRows = shouldFillExplicitGeometry
            ? MapOriginalRowsToExplicitWindows(messyWindows, first.Extraction.LineItems)
            : null;
        // A mapping failure cancels the plan even if the grossly-off-task check would have allowed
        // it.
        if (shouldFillExplicitGeometry && explicitRows is null)
        {
            return null;
        }
        // Flags a row whose printed and semantic values give equal LineItemValues sequences while
        // quantity, unit price or amount differ field by field.
        var explicitArithmeticConflict = shouldFillExplicitGeometry
            && first.Extraction.LineItems.Zip(explicitRows!).Any(pair =>
                pair.Second is { } row
                && SameExplicitRowIdentity(pair.First, row)
                && LineItemValues(row.Quantity, row.UnitPrice, row.Amount)
                    .SequenceEqual(LineItemValues(pair.First.Quantity, pair.First.UnitPrice, pair.First.Amount))
                && (row.Quantity != pair.First.Quantity || row.UnitPrice != pair.First.UnitPrice || row.Amount != pair.First.Amount));
        // The detectors below each compare only pairs with a non-null printed row that shares the
        // semantic row's identity.
        var missingCellConflict = shouldFillExplicitGeometry && first.Extraction.LineItems.Zip(explicitRows!).Any(pair =>
            pair.Second is { } row
            && SameExplicitRowIdentity(pair.First, row)
            && SemanticMissesPrintedNumericCell(pair.First, row));
        var duplicatedSemanticGeometryHole = shouldFillExplicitGeometry && first.Extraction.LineItems.Zip(explicitRows!).Any(pair =>
            pair.Second is { } row
            && SameExplicitRowIdentity(pair.First, row)
            && DuplicatedSemanticValueFillsGeometryHole(pair.First, row));
        var repeatedDescriptionCopiedAmount = shouldFillExplicitGeometry
            && RepeatedDescriptionCopiedAmountIntoMissingQuantityRow(first.Extraction.LineItems, explicitRows);
        var shiftedQuantityChain = shouldFillExplicitGeometry && first.Extraction.LineItems.Zip(explicitRows!).Any(pair =>
            pair.Second is { } row
            && SameExplicitRowIdentity(pair.First, row)
            && ShiftedSemanticChainFillsMissingPrintedQuantity(pair.First, row));
        var suspiciousContiguousAmount = shouldFillExplicitGeometry && first.Extraction.LineItems.Zip(explicitRows!).Any(pair =>
            pair.Second is { } row
            && SameExplicitRowIdentity(pair.First, row)
            && IsolatedLowConfidenceAmountNeedsFocusedRead(pair.First, row, pages));
        // These two whole-table flags stay false unless explicit geometry is filled and the
        // ordered descriptions support the window.
        var wholeTableReferenceCell = false;
        var wholeTableMismatchCell = false;
        if (shouldFillExplicitGeometry)
        {
            var descriptions = first.Extraction.LineItems.Select(row => row.Description).ToList();
            var readDescriptions = explicitRows!.Select(row => row?.Description).ToList();
            var hasOrderedDescriptionEvidence = OrderedDescriptionEvidenceSupportsFocusedWindow(
                descriptions,
                readDescriptions);
            var alignedRows = first.Extraction.LineItems
                .Zip(explicitRows!)
                .Where(pair => pair.Second is not null && SameExplicitRowIdentity(pair.First, pair.Second))
                .Select(pair => (Semantic: pair.First, Printed: pair.Second!))
                .ToList();
            // Needs at least two aligned rows with a shared null-quantity hole; the flag is then
            // set if any aligned row has matching non-null quantities.
            if (hasOrderedDescriptionEvidence
                && alignedRows.Count(pair => SharedNullQuantityGeometryHole(pair.Semantic, pair.Printed)) >= 2)
            {
                wholeTableReferenceCell = alignedRows.Any(pair =>
                    pair.Semantic.Quantity is not null && pair.Printed.Quantity == pair.Semantic.Quantity);
            }
            // Needs at least two rows where the semantic read defaults to one and copies the unit
            // price into the amount, plus a row whose printed quantity matches.
            if (hasOrderedDescriptionEvidence
                && alignedRows.Count(pair => SemanticDefaultsOneAndCopiesUnitPriceIntoAmount(pair.Semantic, pair.Printed)) >= 2)
            {
                wholeTableMismatchCell = alignedRows.Any(pair =>
                    pair.Printed.Quantity is not null && pair.Semantic.Quantity == pair.Printed.Quantity);
            }
        }
        // The printed row lacks a quantity but agrees on unit price and amount, while the semantic
        // row has a quantity that does not balance.
        var missingLiveQuantityWithAgreeingAmount = shouldFillExplicitGeometry && first.Extraction.LineItems.Zip(explicitRows!).Any(pair =>
            pair.Second is { Quantity: null, UnitPrice: not null, Amount: not null } row
            && SameExplicitRowIdentity(pair.First, row)
            && pair.First.Quantity is not null
            && pair.First.UnitPrice == row.UnitPrice
            && pair.First.Amount == row.Amount
            && !LineItemBalances(pair.First.Quantity, pair.First.UnitPrice, pair.First.Amount));
        // wholeTableMismatchCell is left out here because it affects the subtotal-proof flag
        // separately.
        var arithmeticMatchedRetryConflict = explicitArithmeticConflict
            || missingCellConflict
            || duplicatedSemanticGeometryHole
            || repeatedDescriptionCopiedAmount
            || shiftedQuantityChain
            || suspiciousContiguousAmount
            || wholeTableReferenceCell
            || missingLiveQuantityWithAgreeingAmount;
        // Without a grossly-off-task replacement, a plan is only returned when some conflict
        // demands arithmetic proof.
        var requiresArithmeticProof = arithmeticMatchedRetryConflict || wholeTableMismatchCell;
        if (!shouldReplaceGrosslyOffTask && !requiresArithmeticProof)
        {
            return null;
        }
        // A subtotal proof is required if any window demands one, or if the whole-table mismatch
        // is the only reason for arithmetic proof.
        return new FocusedLineItemRetryPlan(
            messyWindows,
            RequiresFocusedReviewAfter: true,
            RequiresArithmeticProof: requiresArithmeticProof,
            RequiresCompleteAlignment: shouldFillExplicitGeometry,
            RequiresFocusedSubtotalProof: messyWindows.Any(window => window.RequiresFocusedSubtotalProof)
                || (wholeTableMismatchCell && !arithmeticMatchedRetryConflict),
            AcceptRetryWithoutConfirmation: false);
    }

    /// <summary>
    /// Returns one entry per printed body row across all windows, in window order. A row without an
    /// explicit description cell becomes a null placeholder so that indexes stay aligned with the
    /// original rows. The method returns null when the totals differ.
    /// </summary>
    private static IReadOnlyList<PrintedLineItemCandidate>? MapOriginalRowsToExplicitWindows(
        IReadOnlyList<FocusedLineItemWindow> windows,
        IReadOnlyList<SemanticLineItem> original)
    {
        var output = new List<PrintedLineItemCandidate?>(original.Count);
        foreach (var window in windows)
        {
            // The last two header values are midpoints. For example, Item 40 and Description 120
            // give 80, and Description 120 and Quantity 400 give 260.
            var alignedHeader = new PrintedLineItemHeader(
                window.Header.Quantity,
                window.Header.UnitPrice,
                window.Header.Amount,
                (window.Header.Item + window.Header.Description) / 2,
                (window.Header.Description + window.Header.Quantity) / 2);
            foreach (var body in window.BodyRows)
            {
                var row = ReadPrintedLineItem(body, alignedHeader);
                // The page number is copied onto each kept row so later checks can trace which
                // page it came from.
                output.Add(row is { HasExplicitDescriptionCell: true }
                    ? row with { PageNumber = window.Page.Number }
                    : null);
            }
        }
        return output.Count == original.Count ? output : null;
    }

    /// <summary>
    /// Identity is judged only by the printed description; the numeric cells play no part here.
    /// </summary>
    private static bool SameExplicitRowIdentity(SemanticLineItem semantic, PrintedLineItemCandidate printed)
    {
        return SameExplicitRowIdentity(semantic, printed.Description);
    }
}
