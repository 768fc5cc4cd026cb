using System;
using System.Collections.Generic;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline : IDisposable
{
    internal sealed partial record PositionedOcrLine
    {
    }

    /// <summary>A text segment with its horizontal extent and vertical position.</summary>
    private sealed record GapAlignedSegment(
        string Text,
        double Left,
        double Right,
        double CenterY,
        double Height);

    /// <summary>Header column positions of a printed line-item table.</summary>
    private sealed record PrintedLineItemHeader(
        double Quantity,
        double UnitPrice,
        double Amount,
        double? ItemDescriptionBoundary = null,
        double? DescriptionQuantityBoundary = null)
    {
        /// <summary>
        /// True only when both boundaries are set; a header with just one of them still counts as
        /// having no explicit description cell.
        /// </summary>
        internal bool HasExplicitDescriptionCell =>
            ItemDescriptionBoundary.HasValue && DescriptionQuantityBoundary.HasValue;
    }

    /// <summary>
    /// Header column positions of an amount-only expense table. Merchant is nullable so a table
    /// without a merchant column can still match; the other four columns must always have a
    /// position.
    /// </summary>
    private sealed record AmountOnlyExpenseHeader(
        double Date,
        double Category,
        double? Merchant,
        double Description,
        double Amount);

    /// <summary>Amount-only expense row candidate on a page.</summary>
    private sealed record AmountOnlyExpenseCandidate(
        int PageNumber,
        IReadOnlyList<int> DescriptionLineIndexes,
        IReadOnlyList<int> AmountLineIndexes,
        IReadOnlyList<int>? PhysicalRowLineIndexes = null);

    /// <summary>Description lines found on a page.</summary>
    private sealed record ExactDescriptionBand(
        int PageNumber,
        IReadOnlyList<int> DescriptionLineIndexes);

    /// <summary>Contiguous band range with its description line indexes.</summary>
    private sealed partial record ExactDescriptionBandMatch(
        int FirstBandIndex,
        int LastBandIndex,
        IReadOnlyList<int> DescriptionLineIndexes);
}
