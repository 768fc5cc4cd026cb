/*
 * Nested immutable records that carry the data for focused line-item retries: windows, printed
 * headers, aligned rows, chosen columns, requirement flags and per-row identity results. They hold
 * values only, with no validation or behaviour of their own.
 */
using System.Buffers;
using ZaldaRen.SemanticReader;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline : IDisposable
{
    private sealed record NumericMapFocusedPlan(
        FocusedLineItemWindow Window,
        PrintedLineItemHeader PrintedHeader,
        IReadOnlyList<LayoutNumericTableMapper.AlignedPrintedRow> AlignedRows,
        IReadOnlyList<PositionedOcrLine> OriginalHeaderRow,
        TableColumn QuantityColumn,
        TableColumn UnitPriceColumn,
        TableColumn AmountColumn);

    private sealed record NumericMapFocusedCandidate(
        FocusedOcrCandidate Candidate,
        IReadOnlyList<OcrLine> HeaderLines,
        IReadOnlyList<FocusedPrintedRow> Rows);

    /// <summary>
    /// One set of requirement flags applies to every window in the list; EvidenceOnly defaults to
    /// false when a caller omits it.
    /// </summary>
    private sealed record FocusedLineItemRetryPlan(
        IReadOnlyList<FocusedLineItemWindow> Windows,
        bool RequiresFocusedReviewAfter,
        bool RequiresArithmeticProof,
        bool RequiresCompleteAlignment,
        bool RequiresFocusedSubtotalProof,
        bool AcceptRetryWithoutConfirmation,
        bool EvidenceOnly = false);
    /// <summary>
    /// OriginalStart and MissingLocalIndex are unchecked ints, so the caller must keep them
    /// consistent with Window and AlignedOriginalRows.
    /// </summary>
    internal sealed record FocusedContinuationLineItemPlan(
        FocusedLineItemWindow Window,
        IReadOnlyList<SemanticLineItem> AlignedOriginalRows,
        int OriginalStart,
        int MissingLocalIndex);

    /// <summary>
    /// OriginalIndexes is nullable per entry, so a position can have no original row.
    /// </summary>
    internal sealed record FocusedTwoPageOneGapLineItemPlan(
        IReadOnlyList<FocusedLineItemWindow> Windows,
        IReadOnlyList<SemanticLineItem> AlignedOriginalRows,
        IReadOnlyList<int?> OriginalIndexes,
        int MissingGlobalIndex);

    /// <summary>
    /// Both descriptions and both keys may be null.
    /// </summary>
    internal sealed record FocusedTwoPageOneGapRowIdentityProof(
        int PhysicalRowNumber,
        int PageNumber,
        int PageRowNumber,
        int? OriginalIndex,
        string? SemanticDescription,
        string? PageWideDescription,
        string? SemanticKey,
        string? PageWideKey,
        bool Proved);
}
