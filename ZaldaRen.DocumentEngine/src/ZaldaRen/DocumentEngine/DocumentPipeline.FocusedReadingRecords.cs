/*
 * Declares the immutable records that carry focused line-item reading results: printed cells with
 * their OCR evidence, rows built from those cells, candidate row sets grouped under an identity
 * string, and the reading selected for a window.
 */
#nullable enable
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Encodings.Web;
using Microsoft.Data.Sqlite;
using ZaldaRen.DocumentEngine.Core;
#nullable restore
namespace ZaldaRen.DocumentEngine;
sealed partial class DocumentPipeline
{
    sealed record AmountAnchoredFocusedPage(
        FocusedLineItemWindow Window,
        IReadOnlyList<DirectPrintedCell> Amounts);
    sealed record FocusedCandidateRows(
        string Identity,
        IReadOnlyList<FocusedPrintedRow> Rows,
        IReadOnlyList<FocusedPrintedRow> SeparatorRepairRows);
    sealed record FocusedWindowReading(
        FocusedLineItemWindow Window,
        FocusedOcrCandidate Selected,
        IReadOnlyList<FocusedPrintedRow> Printed,
        IReadOnlyList<FocusedCandidateRows> DirectCandidates,
        IReadOnlyList<bool> ExactOriginalRowIdentities);
    /// <summary>
    /// Number is nullable, so a cell can carry printed text without a numeric value.
    /// </summary>
    internal sealed record DirectPrintedCell(
        string Text,
        decimal? Number,
        OcrLine Evidence);
    internal sealed partial record FocusedPrintedRow(
        DirectPrintedCell? Item,
        DirectPrintedCell? Description,
        DirectPrintedCell? Quantity,
        DirectPrintedCell? UnitPrice,
        DirectPrintedCell Amount)
    {
        /// <summary>
        /// Takes the lowest confidence among the description, quantity, unit price and amount cells
        /// that are present, ignoring Item, and yields 0 when none remain; for example, 0.9,
        /// missing, 0.7 and 0.8 give 0.7.
        /// </summary>
        internal double WeakestConfidence =>
            new[] { Description?.Evidence.Confidence, Quantity?.Evidence.Confidence, UnitPrice?.Evidence.Confidence, Amount?.Evidence.Confidence }
                .Where(confidence => confidence != null)
                .Select(confidence => confidence!.Value)
                .DefaultIfEmpty(0).Min();
    }
}
