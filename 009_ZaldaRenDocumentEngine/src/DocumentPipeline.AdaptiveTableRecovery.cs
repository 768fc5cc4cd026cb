namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline : IDisposable
{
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
        var plan = SelectFocusedLineItemRetryPlan(pages, documentTypes, first);
        if (plan is null || plan.Windows.Count == 0)
            return first;
        // A plan is only drawn for a configured type that has line items, so the type is there.
        var schema = documentTypes.First(type => type.Name.Equals(first.Extraction.DocumentType.Value, StringComparison.OrdinalIgnoreCase));
        var original = first.Extraction.LineItems;
        var readings = new List<FocusedWindowReading>(plan.Windows.Count);
        var expectedRows = 0;
        foreach (var window in plan.Windows)
        {
            var start = expectedRows;
            var candidates = await rereadWindow(
                window,
                firstFour => DecideFocusedScale4(window, firstFour, original, start, plan.RequiresArithmeticProof),
                cancellationToken);
            var reading = BuildFocusedWindowReading(window, candidates, original, start, plan.RequiresArithmeticProof);
            if (reading is null)
                return FocusedLineItemRetryFailure(first, plan.RequiresFocusedReviewAfter);
            readings.Add(reading);
            expectedRows += window.BodyRows.Count;
        }

        if (TryBuildPartialFocusedNumericRecovery(first, readings, expectedRows, out var repaired))
            return repaired;
        var printed = readings.SelectMany(reading => reading.Printed).ToList();
        if (printed.Count == 0 || printed.Count > SemanticExtractionClient.LineItemAnswerBound)
            return FocusedLineItemRetryFailure(first, plan.RequiresFocusedReviewAfter);

        // Each printed row is numbered and its cells given in column order, as the retry prompt asks.
        var printedText = string.Join("\n", printed.Select((row, index) => $"{index + 1}. " + string.Join(" | ",
            new[] { row.Item, row.Description, row.Quantity, row.UnitPrice, row.Amount }.Select(cell => cell?.Text ?? string.Empty))));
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
        if (!confirmed)
            return FocusedLineItemRetryFailure(first, plan.RequiresFocusedReviewAfter);

        EngineLog.Write($"Focused table reread replaced {original.Count} off-task row(s) with the {printed.Count} printed row(s).");
        var source = readings[0];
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
}
