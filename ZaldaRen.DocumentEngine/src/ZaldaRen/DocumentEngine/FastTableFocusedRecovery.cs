namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Focused recovery of the fast reading's line items: the engine's grossly-off-task recovery runs
/// on the fast reading, each focused window reread through the caller (which holds an admission
/// turn under <see cref="CacheKey"/> for it). The fast path has no model to ask again, so a retry
/// keeps the fast reading's own rows.
/// </summary>
internal static class FastTableFocusedRecovery
{
    /// <summary>The admission key every fast-table focused reread is taken under.</summary>
    internal const string CacheKey = "fast-table-focused-recovery";

    /// <summary>One focused reread: the window of a page to read again.</summary>
    internal sealed record Plan(DocumentPipeline.FocusedLineItemWindow Window);

    internal static Task<SemanticExtractionResult> RecoverAsync(
        IReadOnlyList<PageResult> pages,
        DocumentTypeSchema schema,
        FastExtractionReader.Reading reading,
        Func<Plan, CancellationToken, Task<IReadOnlyList<FocusedOcrCandidate>>> reread,
        CancellationToken cancellationToken) =>
        DocumentPipeline.RecoverGrosslyOffTaskLineItemsCoreAsync(
            pages,
            [schema],
            reading.Result,
            (window, token) => reread(new Plan(window), token),
            (_, _, _, _) => Task.FromResult(reading.Result.Extraction.LineItems),
            cancellationToken);
}
