/*
 * Refines a page's baseline slope from per-row regressions, renders a page's OCR lines as
 * gap-aligned plain text, turns fast table mappings into found tables, and decides whether a
 * fourth focused OCR pass can be skipped. Slope refinement returns the measured slope unless the
 * row median clears every gate. Text rendering levels the page first, then groups segments into
 * physical rows and spaces them by the measured gaps. The scale-4 decision and its two locking
 * helpers share one voting rule: the leading reading needs at least two votes and must beat the
 * runner-up by more than one, and any failed check or exception yields Required.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline : IDisposable
{
    /// <summary>
    /// Returns either the caller's measured slope or the median of the per-row regression slopes,
    /// whichever survives the gates below; rows are lists of lines already grouped by the caller.
    /// </summary>
    private static double RefineSlopeFromRows(
        IReadOnlyList<List<PositionedOcrLine>> rows,
        double measured,
        double typicalHeight,
        IReadOnlyList<PositionedOcrLine> positioned)
    {
        var rowLines = new List<double>();
        foreach (var row in rows)
        {
            // Regress per row, skipping any row too narrow for its slope to rise above
            // the noise in the line centres.
            if (row.Count < 3 || row.Max(line => line.CenterX) - row.Min(line => line.CenterX) < 400.0)
            {
                continue;
            }
            // Ordinary least-squares slope of CenterY on CenterX. For example, centres (0,0),
            // (500,5) and (1000,10) give sums 1500, 15, 1,250,000 and 12,500, so the numerator is
            // 15,000, the denominator is 1,500,000 and the slope is 0.01.
            double sumX = 0, sumY = 0, sumXX = 0, sumXY = 0;
            foreach (var line in row)
            {
                sumX += line.CenterX;
                sumY += line.CenterY;
                sumXX += line.CenterX * line.CenterX;
                sumXY += line.CenterX * line.CenterY;
            }
            var denominator = row.Count * sumXX - sumX * sumX;
            // A zero denominator means every centre shares one X, so no slope is defined and the
            // row is dropped.
            if (denominator > 0)
            {
                rowLines.Add((row.Count * sumXY - sumX * sumY) / denominator);
            }
        }
        // Demand real rows: fewer than three regressed across the page is an estimate, not a pattern.
        if (rowLines.Count < 3)
        {
            return measured;
            }
        // The median keeps one badly matched row from pulling the estimate; a single row far off
        // the others cannot move it.
        var aggregate = Median(rowLines);
        // The rows may lean more or less than the measurement, but never the other way.
        if (Math.Sign(aggregate) != Math.Sign(measured))
        {
            return measured;
        }
        // The aggregate and the measurement must agree within a factor of two; beyond
        // that they describe different skews.
        var agreement = Math.Abs(aggregate / measured);
        if (agreement < 0.5 || agreement > 2.0)
        {
            return measured;
        }
        // An estimate steeper than the cap is not a skew, it is the matcher pairing
        // unrelated columns, so keep the measured value rather than correct far too much.
        if (Math.Abs(aggregate) > MaximumBaselineSlope)
        {
            return measured;
        }
        // A correction whose drift across the page stays under half a line height changes
        // nothing the geometry stage can notice; follow it only where the page actually leans.
        if (!WorthFollowing(aggregate, typicalHeight, positioned))
        {
            return measured;
        }
        return aggregate;
    }

    /// <summary>
    /// Drift is the slope times the horizontal spread of all positioned line centres. For example,
    /// slope 0.01 across a 1200-unit spread drifts 12, which is enough when the typical height is
    /// 20 (threshold 10) but not when it is 30 (threshold 15).
    /// </summary>
    private static bool WorthFollowing(double slope, double typicalHeight, IReadOnlyList<PositionedOcrLine> positioned)
    {
        var pageWidth = positioned.Max(line => line.CenterX) - positioned.Min(line => line.CenterX);
        var drift = Math.Abs(slope) * pageWidth;
        return drift >= typicalHeight * 0.5;
    }

    /// <summary>
    /// Copies and sorts the values, so the caller's sequence is left unchanged. For example,
    /// [3,1,2] gives 2 and [4,1,3,2] gives (2+3)/2 = 2.5; an empty input gives 0.
    /// </summary>
    private static double Median(IEnumerable<double> values)
    {
        var sorted = values.ToList();
        if (sorted.Count == 0)
        {
            return 0;
        }
        sorted.Sort();
        var middle = sorted.Count / 2;
        return sorted.Count % 2 == 1 ? sorted[middle] : (sorted[middle - 1] + sorted[middle]) / 2.0;
    }

    /// <summary>
    /// A static flag on the extraction client chooses between the gap-aligned layout and the
    /// spatial layout for the line-item text.
    /// </summary>
    private static string BuildLineItemText(PageResult page)
    {
        return SemanticExtractionClient.GapAlignedLineItemText
            ? BuildGapAlignedText(page)
            : BuildSpatialText(page);
    }

    internal static string BuildGapAlignedText(PageResult source)
    {
        // Words from the levelled page are grouped into physical rows by their vertical
        // centres, then laid out left to right with spaces in proportion to the gaps
        // between them.
        var page = PageReadingOrder.Levelled(source);
        // Each line with non-blank text and at least one polygon point becomes a segment whose box
        // is the polygon's extremes; sorting top to bottom, then left to right, lets a single pass
        // build the rows.
        var sortedSegments = page.Lines
            .Where(line => !string.IsNullOrWhiteSpace(line.Text) && line.Polygon.Count > 0)
            .Select(line =>
            {
                var left = line.Polygon.Min(point => point.X);
                var right = line.Polygon.Max(point => point.X);
                var centerY = (line.Polygon.Min(point => point.Y) + line.Polygon.Max(point => point.Y)) / 2.0;
                var height = line.Polygon.Max(point => point.Y) - line.Polygon.Min(point => point.Y);
                return new GapAlignedSegment(line.Text, left, right, centerY, height);
            })
            .OrderBy(segment => segment.CenterY)
            .ThenBy(segment => segment.Left)
            .ToList();
        // With no usable segments, the levelled page's own text is returned unchanged.
        if (sortedSegments.Count == 0)
        {
            return page.Text;
        }

        var physicalRows = new List<List<GapAlignedSegment>>();
        foreach (var segment in sortedSegments)
        {
            // A segment joins the open row when its centre is within 0.6 of the larger of its own
            // height and the row's last segment height, floored at 1. For example, heights of 20
            // allow a gap of 12, so centres 100 and 110 share a row. Because the comparison is
            // against the last segment, a row can creep downward one segment at a time.
            var current = physicalRows.Count == 0 ? null : physicalRows[^1];
            var sameRow = current != null
                && Math.Abs(segment.CenterY - current[^1].CenterY)
                    <= 0.6 * Math.Max(segment.Height, Math.Max(current[^1].Height, 1));
            if (!sameRow)
            {
                physicalRows.Add([segment]);
            }
            else
            {
                current!.Add(segment);
            }
        }

        return string.Join(
            "\n",
            physicalRows.Select(line =>
            {
                // Rows were filled in vertical order, so each row is re-sorted by its left edge
                // before it is laid out.
                var ordered = line.OrderBy(segment => segment.Left).ToList();
                var builder = new StringBuilder();
                var previousRight = 0.0;
                for (var index = 0; index < ordered.Count; index++)
                {
                    var current = ordered[index];
                    // Character width is the current segment's width per character, never below 4;
                    // "Total" spanning 50 units gives 10.
                    var characterWidth = Math.Max(
                        (current.Right - current.Left) / Math.Max(current.Text.Length, 1),
                        4.0);
                    if (index > 0)
                    {
                        // For example, a 35-unit gap at width 10 gives 3.5, which banker's
                        // rounding turns into 4 spaces; at least one space always separates
                        // segments, and at most 12 are written, so wide gaps do not flood the
                        // line.
                        var spaces = Math.Max(1, (int)Math.Round((current.Left - previousRight) / characterWidth, MidpointRounding.ToEven));
                        builder.Append(' ', Math.Min(spaces, 12));
                    }
                    builder.Append(current.Text);
                    previousRight = current.Right;
                }
                return builder.ToString();
            }));
    }

    /// <summary>
    /// For example, 1 and "row" give "1 row", while 0 or 2 give "0 rows" or "2 rows".
    /// </summary>
    private static string Plural(int count, string noun) => $"{count} {noun}{(count == 1 ? "" : "s")}";

    /// <summary>
    /// Wraps a fast mapping as a semantic result, runs it through the schema extraction, and keeps
    /// only the line items and the findings with line-item codes.
    /// </summary>
    internal static FoundTable Found(IReadOnlyList<PageResult> pages, DocumentTypeSchema schema, FastTableMapper.Mapping mapping, string route)
    {
        if (mapping.Rows.Count == 0)
        {
            // An empty mapping returns an empty table tagged with the route, without calling the
            // schema extraction.
            return new FoundTable([], [], route);
        }

        // The route decides the reported method: "thorough" is labelled as TableFormer ACCURATE,
        // and any other route as printed columns. Table arithmetic is completed on the mapped rows
        // before extraction, and the generic no-rows issue is filtered out.
        var mapped = new SemanticExtractionResult(
            new SemanticEngineInfo("ZaldaRen faster extraction", route == "thorough" ? "TableFormer ACCURATE" : "Printed columns", "cpu", "not reported"),
            new SemanticExtraction(
                new SemanticValue(schema.Name, 1, "Find the table"),
                [],
                FastTableMapper.CompleteTableArithmetic(mapping.Rows)),
            0,
            [.. mapping.Issues.Where(issue => issue != "No line-item rows were mapped from explicit table headings. Review the document.")]);
        var extraction = BuildSchemaExtraction(pages, schema, mapped, schema.Name);
        // Only findings with these three codes are passed on; all other findings from the schema
        // extraction are dropped.
        var internalCodes = new HashSet<string>(StringComparer.Ordinal)
        {
            "line_item_arithmetic",
            "line_item_read_issue",
            "line_items_possibly_incomplete"
        };
        return new FoundTable(
            extraction.LineItems,
            [.. extraction.Findings.Where(finding => internalCodes.Contains(finding.Code))],
            route);
    }

    /// <summary>
    /// Returns ProvenRedundant only when the four lower-scale readings already prove the window;
    /// every early exit returns Required.
    /// </summary>
    internal static FocusedScale4Decision DecideFocusedScale4(
        FocusedLineItemWindow window,
        IReadOnlyList<FocusedOcrCandidate> firstFour,
        IReadOnlyList<SemanticLineItem> original,
        int originalOffset,
        bool requiresNumericConsensus,
        IReadOnlyList<bool>? externallyProvedRowIdentities = null,
        IReadOnlyList<bool>? externallyProvedNumericChanges = null,
        int? consensusDescriptionRow = null,
        bool partialRecoveryRequiresEveryIdentity = false)
    {
        string[] required =
        [
            "scale-2-median-3",
            "scale-2-unfiltered",
            "scale-3-median-3",
            "scale-3-unfiltered"
        ];
        // The candidates must be exactly these four identities in this order; a missing, extra or
        // reordered candidate forces scale 4.
        if (window.BodyRows.Count == 0 || firstFour.Count != required.Length
            || !firstFour.Select(candidate => candidate.Identity).SequenceEqual(required, StringComparer.Ordinal))
        {
            return FocusedScale4Decision.Required;
        }

        try
        {
            // The best reading must produce one complete printed row per body row.
            var selected = SelectBestFocusedLineItemReading(window, firstFour);
            var selectedRows = BuildDirectPrintedRows(window, selected.Page, true);
            if (selectedRows.Count != window.BodyRows.Count
                || selectedRows.Any(row => !row.IsComplete))
            {
                return FocusedScale4Decision.Required;
            }

            var reading = BuildFocusedWindowReading(
                window,
                firstFour,
                original,
                originalOffset,
                requiresNumericConsensus,
                externallyProvedRowIdentities,
                externallyProvedNumericChanges);
            // The full focused reading must exist, be complete for every body row and pick the
            // same candidate as the direct selection.
            if (reading == null || reading.Printed.Count != window.BodyRows.Count
                || reading.Printed.Any(row => !row.IsComplete)
                || !string.Equals(reading.Selected.Identity, selected.Identity, StringComparison.Ordinal))
            {
                return FocusedScale4Decision.Required;
            }
            // When a partial recovery must hold, every identity in the window - not merely
            // some of them - has to be exact.
            if (partialRecoveryRequiresEveryIdentity
                && reading.ExactOriginalRowIdentities.Any(exact => !exact))
            {
                return FocusedScale4Decision.Required;
            }

            if (requiresNumericConsensus)
            {
                // Every candidate, not just the selected one, must split the window into the same
                // number of rows before its numbers can vote.
                var candidateRows = firstFour
                    .Select(candidate => BuildDirectPrintedRows(window, candidate.Page, false))
                    .ToList();
                if (candidateRows.Any(rows => rows.Count != window.BodyRows.Count))
                {
                    return FocusedScale4Decision.Required;
                }

                for (var row = 0; row < window.BodyRows.Count; row++)
                {
                    // Each of quantity, unit price and amount must be locked by the vote and equal
                    // the printed value; a missing printed cell compares unequal to a locked
                    // number, so it also forces scale 4.
                    if (!TryLockedFocusedNumericValue(candidateRows, row, value => value.Quantity, out var quantity)
                        || !TryLockedFocusedNumericValue(candidateRows, row, value => value.UnitPrice, out var unitPrice)
                        || !TryLockedFocusedNumericValue(candidateRows, row, value => value.Amount, out var amount)
                        || reading.Printed[row].Quantity?.Number != quantity
                        || reading.Printed[row].UnitPrice?.Number != unitPrice
                        || reading.Printed[row].Amount?.Number != amount)
                    {
                        return FocusedScale4Decision.Required;
                    }
                }
            }

            // A named consensus row must have a description locked by the candidates that
            // matches the consensus cell.
            if (consensusDescriptionRow is { } consensusRow)
            {
                if (!TryLockedFocusedTextKey(window, firstFour, consensusRow, FocusedColumn.Description, out var consensusKey)
                    || ExactRowIdentityKey(
                        SelectConsensusFocusedTextCell(window, firstFour, consensusRow, FocusedColumn.Description)!.Text)
                    != consensusKey)
                {
                    return FocusedScale4Decision.Required;
                }
            }

            // Every required proof held, so the fourth scale would add nothing.
            return FocusedScale4Decision.ProvenRedundant;
        }
        catch
        {
            // Any exception while proving is treated as a lack of proof.
            return FocusedScale4Decision.Required;
        }
    }

    /// <summary>
    /// Votes on one numeric cell of one row across all candidates; candidates with too few rows or
    /// no number in that cell cast no vote.
    /// </summary>
    private static bool TryLockedFocusedNumericValue(
        IReadOnlyList<IReadOnlyList<DocumentPipeline.FocusedPrintedRow>> candidates,
        int rowIndex,
        Func<DocumentPipeline.FocusedPrintedRow, DocumentPipeline.DirectPrintedCell?> select,
        out decimal value)
    {
        value = 0;
        var groups = candidates
            .Where(rows => rowIndex >= 0 && rowIndex < rows.Count)
            .Select(rows => select(rows[rowIndex])?.Number)
            .Where(number => number != null)
            .Select(number => number!.Value)
            .GroupBy(number => number)
            .Select(group => new { Value = group.Key, Count = group.Count() })
            .OrderByDescending(group => group.Count)
            .ThenBy(group => group.Value)
            .ToList();
        if (groups.Count == 0)
        {
            return false;
        }
        var second = groups.Count > 1 ? groups[1].Count : 0;
        // With four candidates, 3 against 1, 4 alone, or 2 with the rest unreadable lock; 2
        // against 1 or 2 against 2 do not. The ordering by value only breaks ties, and a tie never
        // locks.
        if (groups[0].Count < 2 || groups[0].Count <= second + 1)
        {
            return false;
        }
        value = groups[0].Value;
        return true;
    }

    private static bool TryLockedFocusedTextKey(
        DocumentPipeline.FocusedLineItemWindow window,
        IReadOnlyList<FocusedOcrCandidate> candidates,
        int rowIndex,
        FocusedColumn column,
        out string key)
    {
        // Votes on the row's Item text when the column is Item and on its Description text for any
        // other column, after each reading is turned into an identity key.
        key = string.Empty;
        if (rowIndex < 0 || rowIndex >= window.BodyRows.Count)
        {
            return false;
        }
        // The key is locked only when at least two candidates agree and the leading
        // reading outnumbers the runner-up by more than one.
        var selected = candidates
            .Select(candidate => BuildDirectPrintedRows(window, candidate.Page, false))
            .Where(rows => rowIndex < rows.Count)
            .Select(rows => column == FocusedColumn.Item ? rows[rowIndex].Item?.Text : rows[rowIndex].Description?.Text)
            .Select(text => ExactRowIdentityKey(text ?? string.Empty))
            .Where(value => value.Length > 0)
            .GroupBy(value => value, StringComparer.Ordinal)
            .Select(group => new { Value = group.Key, Count = group.Count() })
            .OrderByDescending(group => group.Count)
            .ThenBy(group => group.Value, StringComparer.Ordinal)
            .ToList();
        // Blank keys cast no vote, so no reading at all leaves nothing to lock.
        if (selected.Count == 0)
        {
            return false;
        }
        var second = selected.Count > 1 ? selected[1].Count : 0;
        if (selected[0].Count < 2 || selected[0].Count <= second + 1)
        {
            return false;
        }
        key = selected[0].Value;
        return true;
    }
}
