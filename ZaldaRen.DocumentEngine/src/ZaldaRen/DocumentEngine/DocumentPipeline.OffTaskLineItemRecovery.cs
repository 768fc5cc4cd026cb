/*
 * Recovers line items when a first semantic extraction's rows are grossly off from the printed
 * table. A retry plan picks table windows, and each window is reread with a callback that decides
 * on a fourth scale. The resulting readings either repair numeric cells in place or become a
 * numbered printed-row text for one reader retry. The retry replaces the first rows only when the
 * plan's checks hold, including a subtotal read from the band just after the table body; each
 * rejection returns the first result, tagged with a read issue when the plan asks for review.
 * Helpers also build per-row description proofs for a two-page, one-gap plan and expose the plan's
 * windows.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline : IDisposable
{
    /// <summary>
    /// Adapts a plain window reread to the adaptive form by discarding the scale-decision callback,
    /// so no fourth-scale decision is consulted, and runs the retry without measurement.
    /// </summary>
    internal static Task<SemanticExtractionResult> RecoverGrosslyOffTaskLineItemsCoreAsync(
        IReadOnlyList<PageResult> pages,
        IReadOnlyList<DocumentTypeSchema> documentTypes,
        SemanticExtractionResult first,
        Func<FocusedLineItemWindow, CancellationToken, Task<IReadOnlyList<FocusedOcrCandidate>>> rereadWindow,
        Func<DocumentTypeSchema, string, int, CancellationToken, Task<IReadOnlyList<SemanticLineItem>>> retryLineItems,
        CancellationToken cancellationToken) =>
        RecoverGrosslyOffTaskLineItemsAdaptiveCoreAsync(
            pages,
            documentTypes,
            first,
            (window, _, token) => rereadWindow(window, token),
            retryLineItems,
            cancellationToken,
            null);

    /// <summary>
    /// The grossly-off-task line-item recovery both routes share. The printed table's windows are
    /// reread (each reread told when a fourth scale is needed), and the focused readings first repair
    /// agreed numeric cells in place; when the rows themselves are off, the reader is asked again
    /// for exactly the printed rows, and that answer replaces the first one's rows only when the
    /// plan's proofs hold. Any failure keeps the first reading (with a read issue when the plan asks
    /// for review). <paramref name="measureRetry"/>, when given, wraps the reader's retry.
    /// </summary>
    internal static async Task<SemanticExtractionResult> RecoverGrosslyOffTaskLineItemsAdaptiveCoreAsync(
        IReadOnlyList<PageResult> pages,
        IReadOnlyList<DocumentTypeSchema> documentTypes,
        SemanticExtractionResult first,
        AdaptiveFocusedWindowReread rereadWindow,
        Func<DocumentTypeSchema, string, int, CancellationToken, Task<IReadOnlyList<SemanticLineItem>>> retryLineItems,
        CancellationToken cancellationToken,
        Func<Func<CancellationToken, Task<IReadOnlyList<SemanticLineItem>>>, CancellationToken, Task<IReadOnlyList<SemanticLineItem>>>? measureRetry)
    {
        // With no plan, or a plan without windows, the first result comes back untouched, with no
        // read issue even when review might be wanted.
        var plan = SelectFocusedLineItemRetryPlan(pages, documentTypes, first);
        if (plan is null || plan.Windows.Count == 0)
            return first;
        // A plan is only drawn for a configured type that has line items, so the type is there.
        var schema = documentTypes.First(type => type.Name.Equals(first.Extraction.DocumentType.Value, StringComparison.OrdinalIgnoreCase));
        var original = first.Extraction.LineItems;
        var readings = new List<FocusedWindowReading>(plan.Windows.Count);
        // Running total of body rows across windows, so each window's rows line up with the
        // original rows from its own offset; windows of 7 and 5 body rows get starts 0 and 7 and
        // end with 12.
        var expectedRows = 0;
        foreach (var window in plan.Windows)
        {
            // A per-iteration copy pins the decision callback to this window's offset instead of
            // to the running total that grows later.
            var start = expectedRows;
            var candidates = await rereadWindow(
                window,
                firstFour => DecideFocusedScale4(window, firstFour, original, start, plan.RequiresArithmeticProof),
                cancellationToken);
            var reading = BuildFocusedWindowReading(window, candidates, original, start, plan.RequiresArithmeticProof);
            // A single window that yields no reading abandons the whole recovery; readings from
            // the other windows are not used on their own.
            if (reading is null)
                return FocusedLineItemRetryFailure(first, plan.RequiresFocusedReviewAfter);
            readings.Add(reading);
            expectedRows += window.BodyRows.Count;
        }

        // In-place numeric repair is tried before any reader retry, and when it succeeds the retry
        // is skipped entirely.
        if (TryBuildPartialFocusedNumericRecovery(first, readings, expectedRows, out var repaired))
            return repaired;
        // Rows are concatenated in window order, so numbering runs across pages; a row with cells
        // 7, Bolt, 2, 1.50, 3.00 becomes "1. 7 | Bolt | 2 | 1.50 | 3.00", and a missing cell
        // leaves an empty slot between bars.
        var printed = readings.SelectMany(reading => reading.Printed).ToList();
        if (printed.Count == 0 || printed.Count > SemanticExtractionClient.LineItemAnswerBound)
            return FocusedLineItemRetryFailure(first, plan.RequiresFocusedReviewAfter);

        // Each printed row is numbered and its cells given in column order, as the retry prompt asks.
        var printedText = string.Join("\n", printed.Select((row, index) => $"{index + 1}. " + string.Join(" | ",
            new[] { row.Item, row.Description, row.Quantity, row.UnitPrice, row.Amount }.Select(cell => cell?.Text ?? string.Empty))));
        // A local function, so measureRetry can decide when and how to invoke the retry with its
        // own token.
        Task<IReadOnlyList<SemanticLineItem>> RetryAsync(CancellationToken token) =>
            retryLineItems(schema, printedText, printed.Count, token);
        var retried = measureRetry is null
            ? await RetryAsync(cancellationToken)
            : await measureRetry(RetryAsync, cancellationToken);

        // The retry stands only with one row per printed row, each amount as printed (unless the plan
        // accepts it unconfirmed), and whatever arithmetic, alignment and subtotal proof the plan needs.
        var confirmed = retried.Count == printed.Count
            && (plan.AcceptRetryWithoutConfirmation || retried.Zip(printed).All(pair => pair.First.Amount == pair.Second.Amount.Number))
            && (!plan.RequiresCompleteAlignment || printed.All(row => row.IsComplete))
            && (!plan.RequiresArithmeticProof || retried.All(row =>
                row is { Quantity: { } quantity, UnitPrice: { } unitPrice, Amount: { } amount }
                && StrictPrintedLineItemBalances(quantity, unitPrice, amount)))
            && (!plan.RequiresFocusedSubtotalProof || (plan.Windows.Count == 1
                ? FocusedReplacementMatchesUniquePostTableSubtotal(printed, plan.Windows, expectedRows)
                : FocusedReplacementMatchesUniqueTerminalSubtotal(printed, plan.Windows, expectedRows)));
        // Retried and printed rows pair by position, and amounts compare as exact decimals against
        // the parsed printed number. With a single window the subtotal check uses the post-table
        // subtotal; otherwise the terminal check applies, and because it demands exactly two
        // windows, three or more windows always fail it.
        if (!confirmed)
            return FocusedLineItemRetryFailure(first, plan.RequiresFocusedReviewAfter);

        EngineLog.Write($"Focused table reread replaced {original.Count} off-task row(s) with the {printed.Count} printed row(s).");
        // The first reading supplies the main recovery evidence, and every later reading is listed
        // as extra page evidence carrying the total printed row count.
        var source = readings[0];
        // Even an accepted replacement keeps the read issue when the plan asks for review
        // afterwards.
        return first with
        {
            Extraction = first.Extraction with { LineItems = retried },
            LineItemRecovery = new LineItemRecoveryEvidence(
                source.Window.Page.Number, source.Window.BodyRegion, source.Selected.Page, printed.Count,
                readings.Skip(1).Select(reading => new LineItemRecoveryPageEvidence(
                    reading.Window.Page.Number, reading.Window.BodyRegion, reading.Selected.Page, printed.Count)).ToList()),
            LineItemReadIssue = plan.RequiresFocusedReviewAfter ? LineItemReadIssueMessage : null,
        };
    }

    /// <summary>
    /// Reduces the proofs to one flag per aligned row; null when the plan's shape does not allow
    /// proofs.
    /// </summary>
    internal static IReadOnlyList<bool>? BuildFocusedTwoPageOneGapExactRowIdentityMask(FocusedTwoPageOneGapLineItemPlan plan)
    {
        var proofs = BuildFocusedTwoPageOneGapExactRowIdentityProofs(plan);
        if (proofs is null)
            return null;

        return proofs.Select(proof => proof.Proved).ToList();
    }

    /// <summary>
    /// Needs exactly two windows, one original index per aligned row, and exactly one missing
    /// index, located at MissingGlobalIndex. Body rows are walked window by window, and the global
    /// index is simply the count of proofs so far. Each row is proved only when the identity key of
    /// its original description equals the key of the description read directly from the page.
    /// </summary>
    internal static IReadOnlyList<FocusedTwoPageOneGapRowIdentityProof>? BuildFocusedTwoPageOneGapExactRowIdentityProofs(FocusedTwoPageOneGapLineItemPlan plan)
    {
        if (plan.Windows.Count != 2
            || plan.AlignedOriginalRows.Count != plan.OriginalIndexes.Count
            || plan.MissingGlobalIndex < 0
            || plan.MissingGlobalIndex >= plan.OriginalIndexes.Count
            || plan.OriginalIndexes[plan.MissingGlobalIndex].HasValue
            || plan.OriginalIndexes.Count(index => !index.HasValue) != 1)
            return null;

        var proofs = new List<FocusedTwoPageOneGapRowIdentityProof>(plan.AlignedOriginalRows.Count);
        var consumedRows = 0;
        foreach (var window in plan.Windows)
        {
            // Checked before indexing, so a window whose rows overrun the aligned list yields null
            // rather than reading past it.
            if (consumedRows + window.BodyRows.Count > plan.AlignedOriginalRows.Count)
                return null;

            for (var rowIndex = 0; rowIndex < window.BodyRows.Count; rowIndex++)
            {
                var row = window.BodyRows[rowIndex];
                var globalIndex = proofs.Count;
                var originalIndex = plan.OriginalIndexes[globalIndex];
                // The gap row has no original to compare against, so it is recorded as unproved
                // with empty keys, which keeps one entry per row; global and page row numbers are
                // 1-based.
                if (!originalIndex.HasValue)
                {
                    proofs.Add(new FocusedTwoPageOneGapRowIdentityProof(
                        globalIndex + 1,
                        window.Page.Number,
                        rowIndex + 1,
                        null,
                        null,
                        null,
                        string.Empty,
                        string.Empty,
                        false));
                    continue;
                }

                // Both keys must be non-empty, so two blank descriptions never count as the same
                // row.
                var printed = DirectTextCell(row, window.Page.Lines, window.Header, FocusedColumn.Description);
                var originalDescription = plan.AlignedOriginalRows[globalIndex].Description;
                var originalKey = ExactRowIdentityKey(originalDescription ?? string.Empty);
                var printedKey = ExactRowIdentityKey(printed?.Text ?? string.Empty);
                proofs.Add(new FocusedTwoPageOneGapRowIdentityProof(
                    globalIndex + 1,
                    window.Page.Number,
                    rowIndex + 1,
                    originalIndex,
                    originalDescription,
                    printed?.Text,
                    originalKey,
                    printedKey,
                    originalKey.Length > 0 && printedKey.Length > 0 && originalKey == printedKey));
            }

            consumedRows += window.BodyRows.Count;
        }

        // The windows must cover the aligned rows exactly; a shortfall yields null instead of a
        // partial mask.
        if (consumedRows != plan.AlignedOriginalRows.Count || proofs.Count != plan.AlignedOriginalRows.Count)
            return null;

        return proofs;
    }

    /// <summary>
    /// Descriptions agree after CollapseForAgreement, while numbers need exact nullable equality,
    /// so two missing quantities agree but a missing value never matches a present one.
    /// </summary>
    private static bool SameLineItemReading(SemanticLineItem candidate, SemanticLineItem original) =>
        CollapseForAgreement(candidate.Description ?? string.Empty) == CollapseForAgreement(original.Description ?? string.Empty)
        && candidate.Quantity == original.Quantity
        && candidate.UnitPrice == original.UnitPrice
        && candidate.Amount == original.Amount;

    /// <summary>
    /// True only when the original rows were proved by the unique post-table subtotal and the
    /// focused rows lose that proof. For example, originals 10 + 20 = 30 with a printed subtotal of
    /// 30 against focused 10 + 25 = 35 gives true; with no original proof the result is false.
    /// </summary>
    internal static bool FocusedReplacementBreaksOriginalSubtotalProof(
        IReadOnlyList<SemanticLineItem> original,
        IReadOnlyList<FocusedPrintedRow> focused,
        IReadOnlyList<FocusedLineItemWindow> windows,
        int expectedRows)
    {
        if (expectedRows <= 0
            || windows.Count != 1
            || original.Count != expectedRows
            || focused.Count != expectedRows
            || !TrySumSemanticAmounts(original, out var originalSum)
            || !TryReadUniquePostTableSubtotal(windows[0], out var subtotal)
            || originalSum != subtotal)
            return false;

        return !TrySumFocusedAmounts(focused, out var focusedSum) || focusedSum != subtotal;
    }

    /// <summary>
    /// Single-window subtotal proof: all focused amounts must parse and sum exactly to the subtotal
    /// band read below that window's body.
    /// </summary>
    internal static bool FocusedReplacementMatchesUniquePostTableSubtotal(
        IReadOnlyList<FocusedPrintedRow> focused,
        IReadOnlyList<FocusedLineItemWindow> windows,
        int expectedRows) =>
        expectedRows > 0
        && windows.Count == 1
        && focused.Count == expectedRows
        && TrySumFocusedAmounts(focused, out var focusedSum)
        && TryReadUniquePostTableSubtotal(windows[0], out var subtotal)
        && focusedSum == subtotal;

    /// <summary>
    /// Two windows in page order must together hold exactly the expected rows, and the subtotal is
    /// read only below the last window's body.
    /// </summary>
    internal static bool FocusedReplacementMatchesUniqueTerminalSubtotal(
        IReadOnlyList<FocusedPrintedRow> focused,
        IReadOnlyList<FocusedLineItemWindow> windows,
        int expectedRows) =>
        expectedRows > 0
        && windows.Count == 2
        && windows[0].Page.Number < windows[1].Page.Number
        && focused.Count == expectedRows
        && windows.Sum(window => window.BodyRows.Count) == expectedRows
        && TrySumFocusedAmounts(focused, out var focusedSum)
        && TryReadUniquePostTableSubtotal(windows[windows.Count - 1], out var subtotal)
        && focusedSum == subtotal;

    /// <summary>
    /// False on the first missing amount or on decimal overflow; callers read the sum only when
    /// this returns true.
    /// </summary>
    private static bool TrySumSemanticAmounts(IReadOnlyList<SemanticLineItem> rows, out decimal sum)
    {
        sum = 0m;
        try
        {
            foreach (var row in rows)
            {
                if (row.Amount is not { } amount)
                    return false;
                sum += amount;
            }

            return true;
        }
        catch (OverflowException)
        {
            sum = 0m;
            return false;
        }
    }

    /// <summary>
    /// A row whose amount cell is absent or did not parse as a number stops the sum with false.
    /// </summary>
    private static bool TrySumFocusedAmounts(IReadOnlyList<FocusedPrintedRow> rows, out decimal sum)
    {
        sum = 0m;
        try
        {
            foreach (var row in rows)
            {
                if (row.Amount?.Number is not { } amount)
                    return false;
                sum += amount;
            }

            return true;
        }
        catch (OverflowException)
        {
            sum = 0m;
            return false;
        }
    }

    /// <summary>
    /// Source indexes of the body lines, with negative ones ignored, are matched against a fresh
    /// banding of all page lines. The band right after the last body band must be an exact subtotal
    /// band, and no later band may look like a header, table body, sparse body row or second
    /// subtotal. For example, a body in bands 3 to 6 needs the subtotal in band 7, and bands 8
    /// onward are checked.
    /// </summary>
    private static bool TryReadUniquePostTableSubtotal(FocusedLineItemWindow window, out decimal subtotal)
    {
        subtotal = 0m;
        var bodySourceIndexes = window.BodyRows
            .SelectMany(row => row)
            .Select(line => line.SourceIndex)
            .Where(index => index >= 0)
            .ToHashSet();
        if (bodySourceIndexes.Count == 0)
            return false;

        var positioned = PositionOcrLines(window.Page.Lines, null);
        if (positioned.Count == 0)
            return false;

        var bands = BandIntoPrintedRows(positioned);
        var bodyBandIndexes = bands
            .Select((band, index) => (band, index))
            .Where(entry => entry.band.Any(line => bodySourceIndexes.Contains(line.SourceIndex)))
            .Select(entry => entry.index)
            .ToList();
        if (bodyBandIndexes.Count == 0)
            return false;

        var reboundIndexes = bands
            .SelectMany(band => band)
            .Where(line => bodySourceIndexes.Contains(line.SourceIndex))
            .Select(line => line.SourceIndex)
            .ToList();
        // Each body line must land in the new bands exactly once; a lost or doubled line means the
        // banding does not match the window, so no subtotal is read.
        if (bodySourceIndexes.Any(index => reboundIndexes.Count(found => found == index) != 1))
            return false;

        var subtotalBandIndex = bodyBandIndexes.Max() + 1;
        if (subtotalBandIndex >= bands.Count
            || !TryReadExactPostTableSubtotalBand(bands[subtotalBandIndex], window.Header, out subtotal))
            return false;

        for (var bandIndex = subtotalBandIndex + 1; bandIndex < bands.Count; bandIndex++)
        {
            if (ContradictsUniquePostTableSubtotalOwnership(bands[bandIndex], window.Header))
                return false;
        }

        return true;
    }

    private static bool ContradictsUniquePostTableSubtotalOwnership(IReadOnlyList<PositionedOcrLine> row, FocusedLineItemHeader header) =>
        FindFocusedLineItemHeader(row) is not null
        || LooksLikePrintedTableBody(row, header)
        || LooksLikeSparsePostSubtotalTableBody(row, header)
        || HasExactNumericSideSubtotalEvidence(row, header);

    /// <summary>
    /// A numeric-side "subtotal" label together with a numeric-side amount in a later band would be
    /// a second subtotal.
    /// </summary>
    private static bool HasExactNumericSideSubtotalEvidence(IReadOnlyList<PositionedOcrLine> row, FocusedLineItemHeader header)
    {
        // The floor sits half the quantity-to-unit-price gap left of the quantity position: with
        // Quantity 400 and UnitPrice 500 it is 350.
        var numericFloor = header.Quantity - (header.UnitPrice - header.Quantity) / 2d;
        return row.Any(fragment => IsNumericSideSubtotalLabel(fragment, numericFloor))
            && row.Any(fragment => fragment.Left >= numericFloor && LayoutTableMapper.AsAmount(fragment.Text) is not null);
    }

    // A "Subtotal" label printed on the numeric side of the table, where the footer labels stand.
    private static bool IsNumericSideSubtotalLabel(PositionedOcrLine fragment, double numericFloor) =>
        fragment.Left >= numericFloor && ExactFooterProofKey(fragment.Text) == "subtotal";

    /// <summary>
    /// Treats a later band as a table row when it has lettered text between the item/description
    /// midpoint and the floor, plus an amount on the numeric side, but no subtotal label. Positions
    /// here use CenterX rather than Left.
    /// </summary>
    private static bool LooksLikeSparsePostSubtotalTableBody(IReadOnlyList<PositionedOcrLine> row, FocusedLineItemHeader header)
    {
        var numericFloor = header.Quantity - (header.UnitPrice - header.Quantity) / 2d;
        var hasDescription = row.Any(fragment => fragment.CenterX > (header.Item + header.Description) / 2d
            && fragment.CenterX < numericFloor && fragment.Text.Any(char.IsLetter));
        var hasNumericValue = row.Any(fragment => fragment.CenterX >= numericFloor && LayoutTableMapper.AsAmount(fragment.Text) is not null);
        if (!hasDescription || !hasNumericValue)
            return false;

        return !row.Any(fragment => IsNumericSideSubtotalLabel(fragment, numericFloor));
    }

    /// <summary>
    /// Requires a band that is not a table row, with exactly one numeric-side subtotal label and
    /// exactly one amount at or beyond the unit-price/amount midpoint, the label standing left of
    /// the amount. With UnitPrice 500 and Amount 600 the boundary is 550.
    /// </summary>
    private static bool TryReadExactPostTableSubtotalBand(IReadOnlyList<PositionedOcrLine> row, FocusedLineItemHeader header, out decimal subtotal)
    {
        subtotal = 0m;
        if (LooksLikePrintedTableBody(row, header))
            return false;

        var numericFloor = header.Quantity - (header.UnitPrice - header.Quantity) / 2d;
        var unitAmountBoundary = (header.UnitPrice + header.Amount) / 2d;
        var markers = row.Where(fragment => IsNumericSideSubtotalLabel(fragment, numericFloor)).ToList();
        var amountCells = row.Where(fragment => fragment.Left >= unitAmountBoundary && LayoutTableMapper.AsAmount(fragment.Text) is not null).ToList();
        if (markers.Count != 1
            || amountCells.Count != 1
            || markers[0].Left >= amountCells[0].Left)
            return false;

        // Everything except the chosen label and amount is checked against the two rules below.
        bool outsideMarkerAndAmount(PositionedOcrLine fragment) => !markers.Contains(fragment) && !amountCells.Contains(fragment);
        // Any other text on the numeric side is a second label or value.
        if (row.Any(fragment => outsideMarkerAndAmount(fragment) && fragment.Left >= numericFloor && !string.IsNullOrWhiteSpace(fragment.Text)))
            return false;

        if (row
            .Where(outsideMarkerAndAmount)
            .Where(fragment => !string.IsNullOrWhiteSpace(fragment.Text))
            .Any(fragment => !IsAllowedSubtotalProofMetadata(fragment.Text)))
            return false;

        // The null-forgiving access rests on this same text having passed the AsAmount filter
        // above.
        subtotal = LayoutTableMapper.AsAmount(amountCells[0].Text)!.Value;
        return true;
    }

    /// <summary>
    /// Allows a terms-and-conditions heading, a "remit to" line that carries a ref or reference
    /// value, or a "question"/"questions" line, optionally followed by contact text, so "Remit to:
    /// Main office, Ref: 12" passes.
    /// </summary>
    private static bool IsAllowedSubtotalProofMetadata(string text)
    {
        if (ExactFooterProofKey(text) == "termsconditions")
            return true;

        return Regex.IsMatch(
                   text,
                   @"^\s*remit\s+to(?:\s|:)+.+?\bref(?:erence)?(?:\s|:)+\S",
                   RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
               || Regex.IsMatch(
                   text,
                   @"^\s*questions?\s*(?:\?|:)?(?:\s+contact\b.+)?\s*$",
                   RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Builds a comparison key: decomposes to form D, drops marks, and keeps lowercased letters and
    /// digits, so "Sub-Total:" and an accented variant both yield "subtotal". Text containing
    /// enclosing marks or the listed overlay characters, or text that fails normalization, returns
    /// "\0", which never equals a letter key.
    /// </summary>
    private static string ExactFooterProofKey(string value)
    {
        string decomposed;
        try
        {
            if (value.Any(character =>
                    CharUnicodeInfo.GetUnicodeCategory(character) == UnicodeCategory.EnclosingMark
                    || IsCombiningOverlay(character)))
                return "\0";

            decomposed = value.Normalize(NormalizationForm.FormD);
        }
        catch (ArgumentException)
        {
            return "\0";
        }

        var key = new StringBuilder(decomposed.Length);
        foreach (var character in decomposed)
        {
            var category = CharUnicodeInfo.GetUnicodeCategory(character);
            var isMark = category is UnicodeCategory.NonSpacingMark
                or UnicodeCategory.SpacingCombiningMark
                or UnicodeCategory.EnclosingMark;
            if (!isMark && char.IsLetterOrDigit(character))
                key.Append(char.ToLowerInvariant(character));
        }

        return key.ToString();
    }

    private static bool IsCombiningOverlay(char character) =>
        character is >= '\u0334' and <= '\u0338'
            or '\u20D2'
            or '\u20D3'
            or '\u20E5'
            or '\u20E6';

    /// <summary>
    /// With review requested, the first result gains the shared read issue message; otherwise it is
    /// returned unchanged.
    /// </summary>
    private static SemanticExtractionResult FocusedLineItemRetryFailure(SemanticExtractionResult first, bool reviewOnFailure)
    {
        if (!reviewOnFailure)
            return first;

        return first with { LineItemReadIssue = LineItemReadIssueMessage };
    }

    /// <summary>
    /// The plan's first window, or null when there is no plan or the plan has no windows.
    /// </summary>
    internal static FocusedLineItemWindow? SelectFocusedLineItemRetryWindow(
        IReadOnlyList<PageResult> pages,
        IReadOnlyList<DocumentTypeSchema> documentTypes,
        SemanticExtractionResult first)
    {
        var plan = SelectFocusedLineItemRetryPlan(pages, documentTypes, first);
        if (plan is null)
            return null;

        return plan.Windows.FirstOrDefault();
    }

    /// <summary>
    /// Never null: a missing plan yields an empty array.
    /// </summary>
    internal static IReadOnlyList<FocusedLineItemWindow> SelectFocusedLineItemRetryWindows(
        IReadOnlyList<PageResult> pages,
        IReadOnlyList<DocumentTypeSchema> documentTypes,
        SemanticExtractionResult first) =>
        SelectFocusedLineItemRetryPlan(pages, documentTypes, first)?.Windows ?? Array.Empty<FocusedLineItemWindow>();
}
