/*
 * Builds a plan for recovering one line-item row that the semantic reader missed on a page whose
 * table continues from an earlier page, using only positioned OCR lines from the page. The method
 * bands OCR fragments into printed rows, finds a single table header, requires exactly one
 * continuation marker above it and a footer three rows below it, and reads the two rows between as
 * cells. It then lines those rows up with the semantic rows by their collapsed descriptions. It
 * returns a crop window together with the semantic slice, where a description-only item has been
 * inserted for the missing row; if any check fails, it returns null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using ZaldaRen.CloudSemanticProtocol;
using ZaldaRen.SemanticReader;
using SkiaSharp;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline : IDisposable
{
    private static FocusedContinuationLineItemPlan? FindFocusedContinuationLineItemPlan(
        PageResult page,
        IReadOnlyList<SemanticLineItem> semanticRows)
    {
        // Only upright pages with a preview image on disk qualify, presumably because the crop
        // regions are measured against that image.
        if (page.OrientationDegrees != 0 ||
            string.IsNullOrWhiteSpace(page.PreviewPath) ||
            !File.Exists(page.PreviewPath))
            return null;
        var lines = PositionOcrLines(page.Lines);
        if (lines.Count == 0)
            return null;
        var allRows = BandIntoPrintedRows(lines);
        var headerCandidates = allRows
            .Select((row, index) => (Row: row, Index: index, Header: FindFocusedLineItemHeader(row)))
            .Where(candidate => candidate.Header is not null)
            .ToList();
        // Zero headers or several candidate headers make the table position ambiguous, so no plan
        // is made.
        if (headerCandidates.Count != 1)
            return null;

        var first = headerCandidates[0];
        // Exactly one fragment above the header must match the continuation marker; none or two or
        // more rejects the page.
        if (allRows.Take(first.Index).SelectMany(row => row)
                .Count(fragment => TableContinuationMarker.IsMatch(fragment.Text)) != 1)
            return null;
        // The footer must sit exactly three rows below the header, so the table body is the two
        // rows between them.
        var continuationIndex = first.Index + 3;
        if (continuationIndex >= allRows.Count ||
            !IsProvedFocusedTableFooter(allRows[continuationIndex], first.Header!, false))
            return null;

        var physicalRows = allRows.Skip(first.Index + 1)
            .Take(continuationIndex - first.Index - 1)
            .ToList();
        if (physicalRows.Count != 2)
            return null;

        var header = first.Header!;
        // NumericFragments counts the fragments in the quantity, unit price and amount columns, so
        // a row with no printed numbers scores zero.
        var rows = physicalRows.Select(row => (
                Item: DirectTextCell(row, page.Lines, header, FocusedColumn.Item),
                Description: DirectTextCell(row, page.Lines, header, FocusedColumn.Description),
                Quantity: DirectNumberCell(row, page.Lines, header, FocusedColumn.Quantity),
                UnitPrice: DirectNumberCell(row, page.Lines, header, FocusedColumn.UnitPrice),
                Amount: DirectNumberCell(row, page.Lines, header, FocusedColumn.Amount),
                NumericFragments: CellFragments(row, header, FocusedColumn.Quantity).Count() +
                    CellFragments(row, header, FocusedColumn.UnitPrice).Count() +
                    CellFragments(row, header, FocusedColumn.Amount).Count()))
            .ToList();
        // Each row needs a non-empty item and description, and the collapsed item texts must be
        // distinct.
        if (rows.Any(row => row.Item is null || row.Description is null ||
                CollapseForAgreement(row.Item.Text).Length == 0 ||
                CollapseForAgreement(row.Description.Text).Length == 0) ||
            rows.Select(row => CollapseForAgreement(row.Item!.Text)).Distinct(StringComparer.Ordinal).Count() != rows.Count)
            return null;
        // Exactly one row may lack every numeric fragment; that row is the one treated as missing
        // from the semantic output.
        var missingCandidates = rows
            .Select((row, index) => (Row: row, Index: index))
            .Where(candidate => candidate.Row.NumericFragments == 0)
            .ToList();
        if (missingCandidates.Count != 1)
            return null;
        var missingIndex = missingCandidates[0].Index;
        // The missing row must be the last one, and every other row must have all three numbers
        // and pass the strict quantity times unit price balance check.
        if (missingIndex != rows.Count - 1 ||
            rows.Where((_, index) => index != missingIndex).Any(row =>
                row.Quantity?.Number is not decimal quantity ||
                row.UnitPrice?.Number is not decimal unitPrice ||
                row.Amount?.Number is not decimal amount ||
                !StrictPrintedLineItemBalancesWithoutOverflow(quantity, unitPrice, amount)))
            return null;

        var physicalKeys = rows.Select(row => CollapseForAgreement(row.Description!.Text)).ToList();
        var semanticKeys = semanticRows
            .Select(row => CollapseForAgreement(row.Description ?? string.Empty))
            .ToList();
        // If the missing row's description already appears among the semantic rows, nothing is
        // missing and the plan is dropped.
        var missingKey = physicalKeys[missingIndex];
        if (semanticKeys.Contains(missingKey, StringComparer.Ordinal))
            return null;
        var knownKeys = physicalKeys.Where((_, index) => index != missingIndex).ToList();
        // Each known description must occur exactly once in the semantic keys, which keeps the
        // alignment below unambiguous.
        if (knownKeys.Any(key => semanticKeys.Count(candidate => candidate.Equals(key, StringComparison.Ordinal)) != 1) ||
            semanticKeys.Count < knownKeys.Count)
            return null;
        // Tries every offset where the known keys fit in order, e.g. semantic keys [a, b, c] with
        // known [c] test starts 0 to 2 and match only at 2.
        var matchingStarts = Enumerable.Range(0, semanticKeys.Count - knownKeys.Count + 1)
            .Where(start => knownKeys.Select((key, index) => (key, index))
                .All(candidate => semanticKeys[start + candidate.index]
                    .Equals(candidate.key, StringComparison.Ordinal)))
            .ToList();
        if (matchingStarts.Count != 1)
            return null;
        var semanticStart = matchingStarts[0];
        // The matched run must end the semantic list; in the example, 2 + 1 equals the 3 semantic
        // rows.
        if (semanticStart + knownKeys.Count != semanticRows.Count)
            return null;
        var semanticSlice = semanticRows.Skip(semanticStart).Take(knownKeys.Count).ToList();
        var missingDescription = rows[missingIndex].Description!;
        // The placeholder goes in at the physical index so that slice order follows print order,
        // and its confidence is capped, e.g. 0.99 becomes 0.95.
        semanticSlice.Insert(
            missingIndex,
            new SemanticLineItem(
                missingDescription.Text,
                Quantity: null,
                UnitPrice: null,
                Amount: null,
                Math.Min(0.95, missingDescription.Evidence.Confidence),
                missingDescription.Text));
        // Rechecks that the merged slice has one entry per physical row, with every collapsed
        // description equal to its physical counterpart.
        if (semanticSlice.Count != physicalRows.Count ||
            semanticSlice.Select(row => CollapseForAgreement(row.Description ?? string.Empty))
                .Where((key, index) => !key.Equals(physicalKeys[index], StringComparison.Ordinal))
                .Any())
            return null;

        // The outer window covers the header and both body rows, while the inner region covers
        // only the body rows.
        var ocrLines = first.Row.Concat(physicalRows.SelectMany(row => row)).ToList();
        var headerLines = physicalRows.SelectMany(row => row).ToList();
        // Without a stored width, the rightmost edge plus one is used, e.g. Left 100 and Width 50
        // give 151.
        var pixelWidth = page.PixelWidth > 0
            ? page.PixelWidth
            : lines.Max(line => line.Left + line.Width) + 1;
        // Without a stored height, the lowest edge is rounded up, e.g. CenterY 40 and Height 11
        // give ceil(45.5) + 1 = 47.
        var pixelHeight = page.PixelHeight > 0
            ? page.PixelHeight
            : lines.Max(line => (int)Math.Ceiling(line.CenterY + line.Height / 2.0)) + 1;
        // This is geometry, not a child OCR retry: the already measured source OCR bounds and
        // existing header/footer gates are the only input.
        return new FocusedContinuationLineItemPlan(
            new FocusedLineItemWindow(
                page,
                BoundingRegion(ocrLines, pixelWidth, pixelHeight, padding: 18),
                BoundingRegion(headerLines, pixelWidth, pixelHeight, padding: 6),
                header,
                physicalRows),
            semanticSlice,
            semanticStart,
            missingIndex);
    }

}
