/*
 * Finds the one line-item table on an upright page whose printed rows line up one-for-one with a
 * list of semantic line items, and returns the region to focus on. OCR lines become axis-aligned
 * boxes sorted top to bottom and are grouped into printed row bands. Each band that reads as a
 * column header is tried as the top of a window holding exactly as many body bands as there are
 * semantic rows, followed by a footer band. A window is kept only if its footer is proved, every
 * body row belongs to the table, exactly one header qualifies and the ordered descriptions agree.
 * Column boundaries are midpoints between neighbouring header anchors.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using SkiaSharp;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline : IDisposable
{
    static FocusedLineItemWindow? FindSemanticAnchoredFocusedLineItemWindow(
        PageResult page,
        IReadOnlyList<SemanticLineItem> semanticRows)
    {
        // Only 3 to 96 semantic rows are tried, and only on an unrotated page with an existing
        // preview image. Anything else yields null rather than a guess.
        var rowCount = semanticRows.Count;
        if (rowCount < 3 || rowCount > 96 || page.OrientationDegrees != 0 ||
            string.IsNullOrWhiteSpace(page.PreviewPath) || !File.Exists(page.PreviewPath))
            return null;
        var positioned = PositionFocusedTableLines(page);
        if (positioned.Count == 0) return null;
        var bands = BandIntoPrintedRows(positioned);
        // Blank semantic descriptions get a null key, so they can never match a printed or direct
        // description below.
        var semanticDescriptionKeys = semanticRows.Select(row => string.IsNullOrWhiteSpace(row.Description)
            ? null
            : CollapseForAgreement(row.Description)).ToList();
        var definitions = new List<(
            FocusedLineItemHeader Header,
            IReadOnlyList<PositionedOcrLine> Band,
            IReadOnlyList<IReadOnlyList<PositionedOcrLine>> Body,
            IReadOnlyList<string?> Descriptions,
            IReadOnlyList<bool> DirectDescriptionConstructions,
            bool MeasuredParserNullTermsConstruction)>();
        for (var bandIndex = 0; bandIndex < bands.Count; bandIndex++)
        {
            var header = FindFocusedLineItemHeader(bands[bandIndex]);
            if (header == null) continue;
            // The printed reader takes the description column as running from the item/description
            // midpoint to the description/quantity midpoint.
            var printedHeader = new PrintedLineItemHeader(
                header.Quantity,
                header.UnitPrice,
                header.Amount,
                (header.Item + header.Description) / 2d,
                (header.Description + header.Quantity) / 2d);
            var bodyStart = bandIndex + 1;
            // The footer is the band right after the last body row. With a header at band 2 and 4
            // semantic rows, the body is bands 3 to 6 and the footer is band 7, so at least 8
            // bands are needed.
            var footerStart = bodyStart + rowCount;
            if (footerStart >= bands.Count) continue;
            var body = bands.Skip(bodyStart).Take(rowCount).ToList();
            var footerProvedDirectly = IsProvedFocusedTableFooter(bands[footerStart], header, false);
            // The prelude proof is tried only when the direct proof fails, and it needs at least
            // one band after the footer.
            var footerProvedByPrinted = !footerProvedDirectly &&
                footerStart + 1 < bands.Count && IsProvedFocusedTableFooterPrelude(bands, footerStart, header);
            var printedRows = body.Select(row => ReadPrintedLineItem(row, printedHeader)).ToList();
            var directDescriptions = body.Select(row => DirectTextCell(row, page.Lines, header, FocusedColumn.Description)).ToList();
            var directDescriptionKeys = directDescriptions.Select(cell => cell is null ? null : CollapseForAgreement(cell.Text)).ToList();
            // A row counts here only when the printed parse failed and the row holds a fragment in
            // which two money cells have run together. Its directly read description must also
            // equal the semantic one, and that key must occur once among the semantic keys and
            // once among the direct keys. Such a row can then be trusted by its description alone.
            var uniqueNullPrintedDescriptions = Enumerable.Range(0, body.Count).Select(index =>
            {
                var semanticKey = semanticDescriptionKeys[index];
                if (printedRows[index] is not null || semanticKey is not { Length: > 0 } || directDescriptionKeys[index] != semanticKey ||
                    !body[index].Any(fragment => LooksLikeMeasuredFusedNumericFragment(fragment, header)))
                    return false;
                return semanticDescriptionKeys.Count(key => key == semanticKey) == 1 &&
                       directDescriptionKeys.Count(key => key == semanticKey) == 1;
            }).ToList();
            // The terms-and-subtotal construction is only a fallback: it is evaluated only when
            // neither footer proof holds.
            var measuredParserNullTermsConstruction = !footerProvedDirectly && !footerProvedByPrinted &&
                IsMeasuredParserNullTermsSubtotalConstruction(
                    bands, footerStart, header, semanticRows, printedRows, uniqueNullPrintedDescriptions);
            if (footerProvedDirectly || footerProvedByPrinted || measuredParserNullTermsConstruction)
            {
                // Each row must either parse as printed, be a trusted unparsed row, or have an
                // item cell plus a fragment overlapping the description column span. One row that
                // fits none of these drops this header.
                var rowsDescribeSameTable = body.Select((row, index) => new { Row = row, PrintedRow = printedRows[index], Index = index })
                    .All(entry => entry.PrintedRow is not null ||
                        uniqueNullPrintedDescriptions[entry.Index] ||
                        (DirectTextCell(entry.Row, page.Lines, header, FocusedColumn.Item) is not null &&
                         entry.Row.Any(fragment => fragment.Left < (header.Description + header.Quantity) / 2d &&
                                                    fragment.Left + fragment.Width > (header.Item + header.Description) / 2d)));
                if (!rowsDescribeSameTable) continue;
                definitions.Add((
                    header,
                    bands[bandIndex],
                    body,
                    printedRows.Select((row, index) => row?.HasExplicitDescriptionCell == true
                        ? row.Description
                        : uniqueNullPrintedDescriptions[index] ? directDescriptions[index]!.Text : null).ToList(),
                    printedRows.Select((row, index) => row?.HasExplicitDescriptionCell != true &&
                        !uniqueNullPrintedDescriptions[index]).ToList(),
                    measuredParserNullTermsConstruction));
                // Two qualifying headers make the table ambiguous, so the search stops at once
                // instead of picking one.
                if (definitions.Count > 1) return null;
            }
        }
        if (definitions.Count != 1) return null;
        var definition = definitions[0];
        var semanticDescriptions = semanticRows.Select(row => row.Description).ToList();
        if (!OrderedDescriptionEvidenceSupportsFocusedWindow(semanticDescriptions, definition.Descriptions))
            return null;
        var geometryLines = definition.Band.Concat(definition.Body.SelectMany(row => row)).ToList();
        var localLines = definition.Body.SelectMany(row => row).ToList();
        // With no pixel size on the page, the extent falls back to one past the farthest right or
        // bottom edge of any positioned line.
        var maxX = page.PixelWidth > 0
            ? page.PixelWidth
            : positioned.Max(line => line.Left + line.Width) + 1;
        var maxY = page.PixelHeight > 0
            ? page.PixelHeight
            : positioned.Max(line => (int)Math.Ceiling(line.CenterY + line.Height / 2d)) + 1;
        const int padding = 18;
        // The outer region spans the header band and the body with 18 pixels of padding. The inner
        // region spans only the body rows with 6 pixels.
        return new FocusedLineItemWindow(
            page,
            BoundingRegion(geometryLines, maxX, maxY, padding),
            BoundingRegion(localLines, maxX, maxY, 6),
            definition.Header,
            definition.Body,
            definition.DirectDescriptionConstructions,
            definition.MeasuredParserNullTermsConstruction);
    }

    static bool IsMeasuredParserNullTermsSubtotalConstruction(
        IReadOnlyList<IReadOnlyList<PositionedOcrLine>> bands,
        int footerIndex,
        FocusedLineItemHeader header,
        IReadOnlyList<SemanticLineItem> semanticRows,
        IReadOnlyList<PrintedLineItemCandidate?> printedRows,
        IReadOnlyList<bool> parserNullExactUniqueDescriptions)
    {
        // Exactly one trusted unparsed row is required, and the footer band itself must read as an
        // exact subtotal band.
        if (footerIndex < 0 || footerIndex >= bands.Count ||
            semanticRows.Count != printedRows.Count ||
            semanticRows.Count != parserNullExactUniqueDescriptions.Count ||
            parserNullExactUniqueDescriptions.Count(value => value) != 1 ||
            !TryReadExactPostTableSubtotalBand(
                bands[footerIndex], header, out var subtotal))
            return false;
        // The floor sits half a column gap left of the quantity anchor. With Quantity at 400 and
        // UnitPrice at 500 it is 350, and only fragments starting left of it count as footer text.
        var numericFloor = header.Quantity - (header.UnitPrice - header.Quantity) / 2d;
        var bodyFragments = bands[footerIndex].Where(fragment => fragment.Left < numericFloor).Where(fragment =>
            !string.IsNullOrWhiteSpace(fragment.Text)).ToList();
        // The only text left of the numbers must reduce to the terms-and-conditions key. Any other
        // label, or a second fragment, rejects the construction.
        if (bodyFragments.Count != 1 ||
            ExactFooterProofKey(bodyFragments[0].Text) != "termsconditions")
            return false;
        // Every band below the footer is checked, and any one that contradicts this subtotal
        // owning the table rejects the construction.
        for (var index = footerIndex + 1; index < bands.Count; index++)
        {
            if (ContradictsUniquePostTableSubtotalOwnership(bands[index], header)) return false;
        }
        var principalPairs = semanticRows.Zip(printedRows).Where(pair =>
            pair.Second is { } printed && SameExplicitRowIdentity(pair.First, printed))
            .Select(pair => (Semantic: pair.First, Printed: pair.Second!)).ToList();
        // At least two matched rows must show the semantic side defaulting quantity to one and
        // copying the unit price into the amount. Even then, one matched row must carry a printed
        // quantity equal to its semantic quantity.
        if (principalPairs.Count(pair => SemanticDefaultsOneAndCopiesUnitPriceIntoAmount(
                pair.Semantic, pair.Printed)) >= 2)
        {
            return principalPairs.Any(pair =>
                pair.Printed.Quantity is { } quantity &&
                quantity == pair.Semantic.Quantity);
        }
        return false;
    }

    static bool LooksLikeMeasuredFusedNumericFragment(
        PositionedOcrLine fragment,
        FocusedLineItemHeader header)
    {
        var descriptionEnd = (header.Description + header.Quantity) / 2d;
        var amountBoundary = (header.UnitPrice + header.Amount) / 2d;
        // The fragment must start between the description/quantity midpoint and the
        // unit-price/amount midpoint and reach past the latter. It therefore straddles the
        // unit-price and amount columns.
        if (fragment.Left < descriptionEnd || fragment.Left >= amountBoundary ||
            fragment.Left + fragment.Width <= amountBoundary)
            return false;
        var token = fragment.Text.Trim();
        if (token.Length is < 8 or > TableAnswerSplitAmountLines ||
            token.Any(char.IsWhiteSpace) || token.Any(char.IsLetter))
            return false;
        // A split qualifies when both halves are strict money cells. The loop returns false as
        // soon as a second split qualifies, so only a token with exactly one reading passes.
        var splits = 0;
        for (var split = 1; split < token.Length; split++)
        {
            if (IsStrictFusedMoneyCell(token[..split]) && IsStrictFusedMoneyCell(token[split..]) &&
                ++splits > 1)
                return false;
        }
        return splits == 1;
    }

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, a token passes either by the money pattern with
    /// balanced parentheses and a readable amount, or by the comma-thousands repair on its own.
    /// Under the pattern, "(1,250.00)" and "$99.00" match, while "1250.0" does not.
    /// </summary>
    static bool IsStrictFusedMoneyCell(string token) =>
        Regex.IsMatch(token, @"^\(?\$?\d+(?:,\d{3})*\.\d{2}\)?$", RegexOptions.CultureInvariant) &&
        token.StartsWith('(') == token.EndsWith(')') && LayoutTableMapper.AsAmount(token) is not null ||
        TryRepairCommaThousandsSeparator(token, out _);

    internal static bool OrderedDescriptionEvidenceSupportsFocusedWindow(
        IReadOnlyList<string?> semanticDescriptions,
        IReadOnlyList<string?> printedDescriptions)
    {
        // Three or more rows are required, and the two lists must pair by index.
        if (semanticDescriptions.Count != printedDescriptions.Count || semanticDescriptions.Count < 3) return false;
        var semantic = semanticDescriptions.Select(value => !string.IsNullOrWhiteSpace(value) ? CollapseForAgreement(value) : null).ToList();
        // A printed value that is whitespace still gets a key. If it collapses to empty, the next
        // check rejects the whole comparison.
        var printed = printedDescriptions.Select(value => value is not null ? CollapseForAgreement(value) : null).ToList();
        if (semantic.Any(key => key?.Length == 0) || printed.Any(key => key?.Length == 0)) return false;
        var directMatches = Enumerable.Range(0, semantic.Count)
            .Count(index => semantic[index] is { } key && printed[index] is { } printedKey && key == printedKey);
        // At least three rows, and at least 80% of all rows, must match directly. For 5 rows that
        // means 4 matches, and for 10 rows it means 8.
        if (directMatches < 3 || directMatches * 5 < semantic.Count * 4) return false;
        // A mismatched row is rejected if its semantic key appears as another row's printed key,
        // or its printed key appears as another row's semantic key. Either case points to rows
        // shifted against each other rather than misread.
        for (var index = 0; index < semantic.Count; index++)
        {
            if (semantic[index] is { } key && printed[index] is { } printedKey && key == printedKey) continue;
            for (var other = 0; other < semantic.Count; other++)
            {
                if (other == index) continue;
                if (semantic[index] is { } directKey && printed[other] is { } directPrintedKey &&
                    directKey == directPrintedKey)
                    return false;
                if (printed[index] is { } printedValue && semantic[other] is { } semanticValue &&
                    printedValue == semanticValue)
                    return false;
            }
        }
        return true;
    }

    /// <summary>An enhanced line whose readings include a number: a stamped figure may stand over the table.</summary>
    static bool LooksLikeNumeric(OcrAlternativeGroup group) =>
        group.LineIndex >= 0 && group.Readings.Any(reading => LayoutTableMapper.AsAmount(reading.Line.Text) is not null);

    /// <summary>
    /// Keeps every line but a numeric stamp standing taller than one and a half times the page's
    /// median line: such a figure is stamped over the table, not printed in a row.
    /// </summary>
    static bool ShouldKeepPositionedFocusedLine(PositionedOcrLine line, double medianHeight, IReadOnlySet<int> stampIndexes) =>
        !stampIndexes.Contains(line.SourceIndex) || line.Height <= medianHeight * 1.5;

    static List<PositionedOcrLine> PositionFocusedTableLines(PageResult page)
    {
        // No source map is passed, so each SourceIndex is the line's index in page.Lines, which is
        // what the alternative groups' LineIndex values are compared against.
        var positioned = PositionOcrLines(page.Lines, null);
        // Stamps are filtered out only for the enhanced OCR profile with alternatives and at least
        // three positioned lines. Otherwise all positioned lines are returned.
        if (page.OcrProfile != "enhanced" || page.OcrAlternatives is not { Count: > 0 } ||
            positioned.Count < 3)
            return positioned;
        var medianHeight = Median(positioned.Select(line => (double)line.Height));
        var stampIndexes = page.OcrAlternatives.Where(LooksLikeNumeric)
            .Select(group => group.LineIndex).ToHashSet();
        return positioned.Where(line => ShouldKeepPositionedFocusedLine(line, medianHeight, stampIndexes))
            .ToList();
    }

    static List<PositionedOcrLine> PositionOcrLines(
        IReadOnlyList<OcrLine> lines,
        IReadOnlyList<int>? sourceIndexes = null) =>
        lines
            .Select((line, lineIndex) =>
            {
                // Blank lines and lines without a polygon are dropped, so the result can be
                // shorter than the input.
                if (string.IsNullOrWhiteSpace(line.Text) || line.Polygon.Count == 0) return null;
                var minX = line.Polygon.Min(point => point.X);
                var maxX = line.Polygon.Max(point => point.X);
                var minY = line.Polygon.Min(point => point.Y);
                var maxY = line.Polygon.Max(point => point.Y);
                // Height is at least 1 and width at least 0. The SourceIndex is -1 when a source
                // map is given but is shorter than the line list.
                return new PositionedOcrLine(
                    line.Text.Trim(),
                    minX,
                    (minX + maxX) / 2d,
                    (minY + maxY) / 2d,
                    Math.Max(1, maxY - minY),
                    Math.Max(0, maxX - minX),
                    MeasureBoxSlope(line.Polygon),
                    sourceIndexes is null ? lineIndex :
                        lineIndex < sourceIndexes.Count ? sourceIndexes[lineIndex] : -1);
            })
            .Where(line => line is not null)
            .Select(line => line!)
            .OrderBy(line => line.CenterY)
            .ThenBy(line => line.Left)
            .ToList();
}
