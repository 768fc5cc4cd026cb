
/*
 * Finds, for one semantic line item, the printed table row whose description matches it exactly,
 * and returns the page and OCR line indexes that back each of its cells. A preflight pass caps
 * page, line and character counts and rejects nonblank lines that have no polygon. It also asks a
 * header test whether any page could carry a printed line-item header, caching that answer on the
 * indexed page. Rows under each printed header are then read, and a row is accepted only when it
 * is the single match and every exact description band found in the whole document is that same
 * band. Numeric cells are cited only where the displayed and printed values are equal.
 */
namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline : IDisposable
{
    /// <summary>
    /// Returns null whenever the match cannot be proved, for example on an over-long description, a
    /// failed limit, text without placement, or an ambiguous or missing row.
    /// </summary>
    private static LineItemCellEvidence? FindHeaderProvedPartialLineItemCellCitations(SemanticLineItem item, LineItemGrounding grounding)
    {
        var pages = grounding.Pages;
        if (!TryNormalizeExactDescription(item.Description, out var expectedDescription))
        {
            return null;
        }

        if (pages.Count > 256)
        {
            return null;
        }

        // Candidates and bands are identified by page number, so two pages sharing a number could
        // not be told apart.
        if (pages.GroupBy(page => page.Number).Any(group => group.Count() != 1))
        {
            return null;
        }

        if (!ExactDescriptionScanPreflightAllows(grounding, HasPossiblePrintedLineItemHeader, PossibleHeaderKind.PrintedLineItem))
        {
            return null;
        }

        var grounded = new List<(int PageNumber, GroundingPage Source, IReadOnlyList<IReadOnlyList<PositionedOcrLine>> Rows, IReadOnlyList<(int RowIndex, PrintedLineItemHeader Header)> Headers)>();
        // grounding.Indexed is read in step with grounding.Pages by position, so both lists are
        // assumed to have the same order and length.
        for (var pageIndex = 0; pageIndex < pages.Count; pageIndex++)
        {
            grounding.ThrowIfCancelled(pageIndex);
            var page = pages[pageIndex];
            var source = grounding.Indexed[pageIndex];
            // Text that has no row placement, or source indexes that are not valid, could hide a
            // second copy of the description, so the search gives up.
            if (source.HasUnplacedText)
            {
                return null;
            }

            if (!source.SourceIndexesValid)
            {
                return null;
            }

            // A page with no positioned lines is skipped only when it also has no OCR lines at
            // all.
            if (source.Positioned.Count == 0)
            {
                if (page.Lines.Count != 0) return null;
                continue;
            }
            grounded.Add((source.Page.Number, source, source.Rows, source.PrintedHeaders));
        }

        if (grounded.All(page => page.Headers.Count == 0))
        {
            return null;
        }

        var candidates = new List<PrintedLineItemCandidate>();
        var bands = new List<ExactDescriptionBand>();
        foreach (var page in grounded)
        {
            // Bands are gathered from every grounded page, including text outside header sections,
            // so the uniqueness check below covers the whole document and not just table rows.
            var normalizedBands = page.Source.NormalizedBands;
            if (normalizedBands is null || !TryFindExactDescriptionBands(normalizedBands, page.PageNumber, expectedDescription, out var pageBands))
            {
                return null;
            }

            bands.AddRange(pageBands);
            var rows = page.Rows;
            for (var headerIndex = 0; headerIndex < page.Headers.Count; headerIndex++)
            {
                var (headerRow, header) = page.Headers[headerIndex];
                // A header's section runs from the row after it up to the next header row, or to
                // the last row. Example: with headers at rows 2 and 7 of 10 rows, the first
                // section is rows 3 to 6 (Skip 3, Take 4) and the second is rows 8 and 9.
                var nextHeaderRow = headerIndex + 1 < page.Headers.Count ? page.Headers[headerIndex + 1].RowIndex : rows.Count;
                foreach (var row in rows.Skip(headerRow + 1).Take(nextHeaderRow - headerRow - 1))
                {
                    var candidate = ReadPrintedLineItem(row, header);
                    // The printed description is collapsed the same way as the expected key, so
                    // the two are compared in the same normalized form.
                    if (candidate is not null && CollapseForAgreement(candidate.Description) == expectedDescription)
                    {
                        candidates.Add(new PrintedLineItemCandidate(
                            candidate.Quantity,
                            candidate.UnitPrice,
                            candidate.Amount,
                            candidate.Description,
                            candidate.Item,
                            candidate.HasExplicitDescriptionCell,
                            expectedDescription.Length,
                            page.PageNumber,
                            candidate.DescriptionLineIndexes,
                            candidate.QuantityLineIndexes,
                            candidate.UnitPriceLineIndexes,
                            candidate.AmountLineIndexes));
                    }
                }
            }
        }

        // Zero candidates, or two rows printing the same description, leave the citation
        // ambiguous.
        if (candidates.Count != 1)
        {
            return null;
        }

        var printedCandidate = candidates[0];
        var description = new ExactDescriptionBand(printedCandidate.PageNumber, printedCandidate.DescriptionLineIndexes);
        // The candidate's description lines must appear among the found bands, and no other band
        // may match the description anywhere in the document.
        if (!bands.Any(band => SameExactDescriptionBand(band, description)) ||
            bands.Any(band => !SameExactDescriptionBand(band, description)))
        {
            return null;
        }

        // Returns the cell's line indexes only when both values are present and equal as decimals,
        // so 3 and 3.00 agree. Otherwise it returns an empty list, and the description is still
        // cited without that cell.
        static IReadOnlyList<int> ExactNumericEvidence(decimal? displayed, decimal? printed, IReadOnlyList<int> evidence)
        {
            if (!displayed.HasValue || !printed.HasValue || displayed.Value != printed.Value)
            {
                return Array.Empty<int>();
            }

            return evidence;
        }

        return new LineItemCellEvidence(
            printedCandidate.PageNumber,
            printedCandidate.DescriptionLineIndexes,
            ExactNumericEvidence(item.Quantity, printedCandidate.Quantity, printedCandidate.QuantityLineIndexes),
            ExactNumericEvidence(item.UnitPrice, printedCandidate.UnitPrice, printedCandidate.UnitPriceLineIndexes),
            ExactNumericEvidence(item.Amount, printedCandidate.Amount, printedCandidate.AmountLineIndexes));
    }

    /// <summary>
    /// Wraps each exact match with the page number, then drops duplicates that share the page and
    /// the same ordered line indexes. For example, two matches on lines [4,5] become one band.
    /// </summary>
    private static bool TryFindExactDescriptionBands(
        IReadOnlyList<IReadOnlyList<NormalizedDescriptionFragment>> normalizedBands,
        int pageNumber,
        string expectedDescription,
        out IReadOnlyList<ExactDescriptionBand> matches)
    {
        matches = Array.Empty<ExactDescriptionBand>();
        if (!TryFindExactDescriptionBandMatches(normalizedBands, expectedDescription, out var exactMatches))
        {
            return false;
        }

        matches = exactMatches
            .Select(match => new ExactDescriptionBand(pageNumber, match.DescriptionLineIndexes))
            .GroupBy(match => (match.PageNumber, Key: string.Join(',', match.DescriptionLineIndexes)))
            .Select(group => group.First())
            .ToList();
        return true;
    }

    /// <summary>
    /// The raw length is capped at 4096 before collapsing. The collapsed key must then be nonempty
    /// and within ExactDescriptionMaximumCharacters, so text that collapses to nothing is rejected.
    /// </summary>
    private static bool TryNormalizeExactDescription(string description, out string key)
    {
        key = string.Empty;
        if (string.IsNullOrWhiteSpace(description) || description.Length > 4096)
        {
            return false;
        }

        var collapsed = CollapseForAgreement(description);
        if (collapsed.Length > ExactDescriptionMaximumCharacters || collapsed.Length == 0) return false;
        key = collapsed;
        return true;
    }

    /// <summary>
    /// Returns true only when every limit holds on every page and some page passes the header test.
    /// Pages after the first header are still scanned so that their limits are enforced.
    /// </summary>
    private static bool ExactDescriptionScanPreflightAllows(LineItemGrounding grounding, Func<PageResult, bool> possibleHeader, PossibleHeaderKind? kind)
    {
        var pages = grounding.Pages;
        if (pages.Count > 256) return false;
        if (pages.Sum(source => source.Lines.Count) > 8192) return false;
        var ocrLines = 0;
        var sourceCharacters = 0;
        var headerPresent = false;
        for (var pageIndex = 0; pageIndex < pages.Count; pageIndex++)
        {
            grounding.ThrowIfCancelled(pageIndex);
            var page = pages[pageIndex];
            if (page.Lines.Count > 4096) return false;
            var pageLines = 0;
            var pageCharacters = 0;
            var source = grounding.Indexed[pageIndex];
            // With no kind given, nothing is read from or written to the per-page cache.
            var cached = kind.HasValue ? source.PossibleHeader(kind.GetValueOrDefault()) : null;
            // A copy of the lines is built only while no header has been seen and the page has no
            // cached answer. Otherwise the list stays null and is not filled.
            var normalized = headerPresent || cached.HasValue ? null : new List<OcrLine>(page.Lines.Count);
            foreach (var line in page.Lines)
            {
                if (++pageLines > 4096 || ++ocrLines > 8192) return false;
                if (line.Text.Length > 4096) return false;
                // The limits are written as subtraction so the running totals are checked before
                // they are added to, which keeps the sums from overflowing.
                if (pageCharacters > ExactDescriptionMaximumSourceCharactersPerPage - line.Text.Length) return false;
                if (sourceCharacters > ExactDescriptionMaximumSourceCharactersPerDocument - line.Text.Length) return false;
                pageCharacters += line.Text.Length;
                sourceCharacters += line.Text.Length;
                if (!string.IsNullOrWhiteSpace(line.Text) && line.Polygon.Count == 0)
                {
                    // No available verifier may turn geometryless nonblank source into negative evidence.
                    return false;
                }
                normalized?.Add(line);
            }
            // If enumerating Lines yields a different number of lines than Count reports, the page
            // is rejected.
            if (pageLines != page.Lines.Count) return false;
            if (!headerPresent)
            {
                if (cached.HasValue)
                {
                    headerPresent = cached.GetValueOrDefault();
                }
                else
                {
                    // The header test sees a copy of the page holding exactly the enumerated
                    // lines, and the result is stored under this header kind for later scans.
                    headerPresent = possibleHeader(page with { Lines = normalized! });
                    if (kind.HasValue) source.RememberPossibleHeader(kind.GetValueOrDefault(), headerPresent);
                }
            }
        }
        return headerPresent;
    }

    /// <summary>
    /// Looks for separate label lines reading date, category, description and amount. It returns
    /// true when all four are present and either some label has no polygon or a layout check finds
    /// them in one band from left to right.
    /// </summary>
    private static bool HasPossibleAmountOnlyExpenseHeader(PageResult source)
    {
        if (source.Lines.Count > 4096) return false;
        var labels = new List<(string Name, OcrLine Line)>();
        var sourceCharacters = 0;
        var hasDate = false;
        var hasCategory = false;
        var hasDescription = false;
        var hasAmount = false;
        foreach (var line in source.Lines)
        {
            if (line.Text.Length > 4096 || sourceCharacters > ExactDescriptionMaximumSourceCharactersPerPage - line.Text.Length) return false;
            sourceCharacters += line.Text.Length;
            var name = CollapseForAgreement(line.Text);
            switch (name)
            {
                case "date": hasDate = true; break;
                case "category": hasCategory = true; break;
                case "description": hasDescription = true; break;
                // "amountusd" is folded into "amount" so that the layout check below only has to
                // look for one name.
                case "amount": case "amountusd": name = "amount"; hasAmount = true; break;
                case "merchant": break;
                default: continue;
            }
            labels.Add((name, line));
            if (labels.Count > 64) return false;
        }
        if (!hasDate || !hasCategory || !hasDescription || !hasAmount) return false;
        // Without geometry the layout cannot be checked, so the page is kept as a possible header.
        if (labels.Any(candidate => candidate.Line.Polygon.Count == 0)) return true;
        var boxes = labels.Select(candidate =>
        {
            var points = candidate.Line.Polygon;
            var left = points.Min(point => point.X);
            var right = points.Max(point => point.X);
            var top = points.Min(point => point.Y);
            var bottom = points.Max(point => point.Y);
            // The height is clamped to at least 1, so flat polygons still get a nonzero row
            // tolerance.
            return (candidate.Name, CenterX: (left + right) / 2d, CenterY: (top + bottom) / 2d, Height: Math.Max(1d, bottom - top));
        }).ToList();
        foreach (var date in boxes.Where(candidate => candidate.Name == "date"))
        {
            // Labels share a row when their vertical centres lie within four times the taller
            // height. Example: heights 10 and 12 allow a gap of up to 48.
            var row = boxes.Where(candidate => Math.Abs(candidate.CenterY - date.CenterY) <= 4d * Math.Max(candidate.Height, date.Height)).ToList();
            var category = row.Where(candidate => candidate.Name == "category" && candidate.CenterX > date.CenterX).OrderBy(candidate => candidate.CenterX).FirstOrDefault();
            // The tuple default has a null name, so comparing with default detects that no
            // category lies right of this date.
            if (category == default) continue;
            var merchant = row.Where(candidate => candidate.Name == "merchant" && candidate.CenterX > category.CenterX).OrderBy(candidate => candidate.CenterX).FirstOrDefault();
            // Merchant is optional. When it is present, description must lie right of it, and
            // otherwise right of category.
            var header = row.Where(candidate => candidate.Name == "description" && candidate.CenterX > (merchant == default ? category.CenterX : merchant.CenterX)).OrderBy(candidate => candidate.CenterX).FirstOrDefault();
            if (header != default && row.Any(candidate => candidate.Name == "amount" && candidate.CenterX > header.CenterX)) return true;
        }
        return false;
    }

    /// <summary>
    /// Returns true when the page's lines, each collapsed, include a quantity label, a unit-price
    /// label and an amount label. Each can come from a single line or from a pair of separate
    /// words.
    /// </summary>
    private static bool HasPossiblePrintedLineItemHeader(PageResult source)
    {
        if (source.Lines.Count > 4096) return false;
        var sourceCharacters = 0;
        var qty = false;
        var unitPrice = false;
        var amount = false;
        var unit = false;
        var price = false;
        var cost = false;
        var each = false;
        var extended = false;
        var line = false;
        var priced = false;
        foreach (var candidate in source.Lines)
        {
            if (candidate.Text.Length > 4096 || sourceCharacters > ExactDescriptionMaximumSourceCharactersPerPage - candidate.Text.Length) return false;
            sourceCharacters += candidate.Text.Length;
            var name = CollapseForAgreement(candidate.Text);
            qty |= name is "qty" or "qry" or "quantity";
            unitPrice |= name is "unitprice" or "priceeach" or "unittprice" or "unitpr" or "unitcost" or "unitrate" or "rate";
            amount |= name is "amount" or "credit" or "totalamount" or "extended" or "extprice" or "extendedamount" or "extamount" or "lineamount" or "extendedprice";
            unit |= name is "unit" or "unitt";
            price |= name is "price" or "pr";
            cost |= name == "cost";
            each |= name == "each";
            extended |= name is "extended" or "ext";
            line |= name == "line";
            // "amount" counts towards the combined label as well as on its own.
            priced |= name == "amount";
        }
        // For example, separate lines reading "unit" and "cost" count as a unit price, and "line"
        // with "amount" counts as an amount.
        unitPrice |= unit && (price || cost) || price && each;
        amount |= (extended || line) && (priced || price);
        return qty && unitPrice && amount;
    }

    /// <summary>
    /// Normalizes the raw rows first and then runs the band matcher on the normalized rows. An
    /// empty or over-long key fails before any row is read.
    /// </summary>
    private static bool TryFindExactDescriptionBandMatches(IReadOnlyList<IReadOnlyList<PositionedOcrLine>> rows, string expectedDescription, out IReadOnlyList<ExactDescriptionBandMatch> matches)
    {
        matches = Array.Empty<ExactDescriptionBandMatch>();
        if (expectedDescription.Length > ExactDescriptionMaximumCharacters || expectedDescription.Length == 0)
        {
            return false;
        }

        return TryNormalizeDescriptionBands(rows, out var normalizedBands) &&
            TryFindExactDescriptionBandMatches(normalizedBands, expectedDescription, out matches);
    }

    /// <summary>
    /// Each row's fragments are ordered by their Left edge and collapsed. The whole call fails when
    /// a row holds more than 256 fragments, the total exceeds 4096 fragments, or any character cap
    /// is passed.
    /// </summary>
    private static bool TryNormalizeDescriptionBands(
        IReadOnlyList<IReadOnlyList<PositionedOcrLine>> rows,
        out IReadOnlyList<IReadOnlyList<NormalizedDescriptionFragment>> normalizedBands)
    {
        normalizedBands = Array.Empty<IReadOnlyList<NormalizedDescriptionFragment>>();
        var fragmentCount = 0;
        var rawSourceCharacters = 0;
        var normalizedCharacters = 0;
        var normalizedRows = new List<IReadOnlyList<NormalizedDescriptionFragment>>(rows.Count);
        foreach (var row in rows)
        {
            if (row.Count > 256 || fragmentCount > 4096 - row.Count) return false;
            fragmentCount += row.Count;
            var normalizedRow = new List<NormalizedDescriptionFragment>(row.Count);
            var normalizedRowCharacters = 0;
            foreach (var fragment in row.OrderBy(fragment => fragment.Left))
            {
                // A negative source index could not be cited, so the whole normalization fails.
                if (fragment.SourceIndex < 0) return false;
                if (fragment.Text.Length > 4096 ||
                    rawSourceCharacters > ExactDescriptionMaximumSourceCharactersPerPage - fragment.Text.Length) return false;
                rawSourceCharacters += fragment.Text.Length;
                var normalizedFragment = CollapseForAgreement(fragment.Text);
                // Fragments that collapse to nothing are dropped, but their raw text still counts
                // against the page character cap.
                if (normalizedFragment.Length == 0) continue;
                if (normalizedRowCharacters > 8192 - normalizedFragment.Length ||
                    normalizedCharacters > 65536 - normalizedFragment.Length) return false;
                normalizedRowCharacters += normalizedFragment.Length;
                normalizedCharacters += normalizedFragment.Length;
                normalizedRow.Add(new NormalizedDescriptionFragment(normalizedFragment, fragment.SourceIndex));
            }
            // Rows are added even when they end up empty, so each normalized row keeps the same
            // index as its input row.
            normalizedRows.Add(normalizedRow);
        }

        normalizedBands = normalizedRows;
        return true;
    }
}
