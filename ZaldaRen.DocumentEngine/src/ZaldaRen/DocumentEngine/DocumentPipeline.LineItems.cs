/*
 * Decides which proposed line-item values may replace a model's rows, by demanding proof from the
 * OCR text of a single page. A printed header is found by matching label text to x-centres, and
 * the bands beneath it are read into a four-column grid that records each cell's source line
 * indexes; a hash of that grid identifies learned rows. ExactNumericRecoveryEvidence is the
 * per-row proof used by the keep-methods, which copy the original rows and swap in proven ones.
 * ComposeLineItemRecoveryAndNumericMap first splices a focused re-read into the pages, so the
 * mapper and the proof see the same text. Smaller helpers repair descriptions against printed
 * text, check quantity × price arithmetic and drop prices never printed on the page.
 */
using System.Security.Cryptography;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline
{
    /// <summary>
    /// Recovers only numeric cell assignments whose exact source identifiers already
    /// reside in the semantic row. This uses neither reference data nor row topology:
    /// it compares the model's quoted cell bytes with the OCR reading of that same
    /// cell. Richer evidence, such as enclosing printed sub-rows, remains the source
    /// of the authoritative match and pair when both alternatives are evidence-backed.
    /// </summary>
    static LineItemCellEvidence? ExactNumericRecoveryEvidence(
        SemanticLineItem item, LineItemGrounding grounding)
    {
        var pages = grounding.Pages;
        // A row with learned evidence is proven only against the grid it was learned from; other
        // rows use column alignment below.
        if (item.LearnedRowEvidence is { } learned)
        {
            // Any mismatch means the page no longer yields the learned grid: more than one page,
            // another page number, a source not marked as a description read, no four-column grid
            // with cell line indexes, or a changed identity.
            if (pages.Count != 1
                || pages[0].Number != learned.Cells.PageNumber
                || !LayoutNumericTableMapper.IsDescriptionReadSource(item.Source)
                || ReadSpatialNumericGrid(pages[0]) is not { Columns.Count: 4, PhysicalCellLineIndexes: not null } grid
                || grid.PhysicalIdentity != learned.GridIdentity)
            {
                return null;
            }

            // Row ids are rebuilt from position and identity, so row index 2 must read r3-
            // followed by the identity's first 16 hex characters; the first matching row decides.
            for (var r = 0; r < grid.Rows.Count; r++)
            {
                if (learned.RowId != $"r{r + 1}-{grid.PhysicalIdentity[..16]}")
                {
                    continue;
                }
                var values = grid.Rows[r];
                var indexes = grid.PhysicalCellLineIndexes![r];
                // Each cell must cite exactly the learned source lines, none may be empty, the
                // description must agree after normalization, and each number must equal the
                // parsed grid text and balance. A failure refuses the evidence rather than trying
                // another row.
                return indexes[0].SequenceEqual(learned.Cells.DescriptionLineIndexes)
                    && indexes[1].SequenceEqual(learned.Cells.QuantityLineIndexes)
                    && indexes[2].SequenceEqual(learned.Cells.UnitPriceLineIndexes)
                    && indexes[3].SequenceEqual(learned.Cells.AmountLineIndexes)
                    && indexes.All(cell => cell.Count > 0)
                    && LayoutNumericTableMapper.NormalizeForMatching(item.Description ?? "")
                        == LayoutNumericTableMapper.NormalizeForMatching(values[0])
                    && item.Quantity == LayoutTableMapper.AsAmount(values[1])
                    && item.UnitPrice == LayoutTableMapper.AsAmount(values[2])
                    && item.Amount == LayoutTableMapper.AsAmount(values[3])
                    && LineItemBalances(item.Quantity, item.UnitPrice, item.Amount)
                        ? learned.Cells : null;
            }
            return null;
        }
        // The alignment path needs all three numbers, since each must be matched to its own column
        // evidence.
        if (item.Quantity is null || item.UnitPrice is null || item.Amount is null) return null;
        // Alignment may rewrite the item; it counts as proof only when it reproduces all three
        // numbers unchanged, with at least one source line behind each numeric cell.
        var alignment = AlignLineItemColumnsWithEvidence(item, grounding);
        var byColumn = alignment.Evidence;
        // When the aligned description differs in any character, the numeric proof stands but the
        // description line indexes are emptied.
        return byColumn is not null
                && alignment.Item.Quantity == item.Quantity
                && alignment.Item.UnitPrice == item.UnitPrice
                && alignment.Item.Amount == item.Amount
                && byColumn.QuantityLineIndexes.Count > 0
                && byColumn.UnitPriceLineIndexes.Count > 0
                && byColumn.AmountLineIndexes.Count > 0
            ? string.Equals(alignment.Item.Description, item.Description, StringComparison.Ordinal)
                ? byColumn
                : byColumn with { DescriptionLineIndexes = [] }
            : null;
    }

    internal static LayoutNumericTableMapper.Recovery? KeepEvidenceBackedNumericRecovery(
        LayoutNumericTableMapper.Recovery proposed,
        IReadOnlyList<SemanticLineItem> original, IReadOnlyList<PageResult> pages,
        IReadOnlySet<int>? protectedIndexes = null)
    {
        // Rows pair by position, so a proposal with a different row count is rejected as a whole.
        if (proposed.Rows.Count != original.Count) return null;
        var retained = original.ToArray();
        var changed = 0;
        for (var i = 0; i < proposed.Rows.Count; i++)
        {
            // Protected indexes skip every check and keep the original row.
            if (protectedIndexes is not null && protectedIndexes.Contains(i)) continue;
            var value = proposed.Rows[i];
            // A proposed row replaces the original only if its source is a numeric-recovery source
            // and it passes the per-row proof.
            if (!LayoutNumericTableMapper.IsNumericRecoverySource(value.Source)
                || ExactNumericRecoveryEvidence(value, pages) is null) continue;
            retained[i] = value;
            changed++;
        }
        // Null means nothing was proven; otherwise all rows are returned with the replaced count,
        // for example 2 of 5.
        return changed == 0 ? null : new([.. retained], changed);
    }

    /// <summary>
    /// Accepts a complete four-column structure whose model supplied only printed
    /// descriptions. Each row's typed identifier must prove its resident quantity,
    /// UNIT, unit price, and amount. No retained source value is sufficient.
    /// </summary>
    internal static LayoutNumericTableMapper.Recovery? KeepFullyEvidenceBackedDescriptionRead(
        LayoutNumericTableMapper.NumericMap map,
        LayoutNumericTableMapper.DescriptionReadPlan plan,
        IReadOnlyList<string> descriptions,
        IReadOnlyList<PageResult> pages)
    {
        // The plan must belong to this same layout id, compared ordinally, and the proof needs
        // exactly one page.
        if (pages.Count != 1 || !map.LayoutId.Equals(plan.LayoutId, StringComparison.Ordinal))
            return null;
        // Every planned row must be produced and marked changed; a partial description read is
        // refused.
        var marked = LayoutNumericTableMapper.RecoverDescriptions(map, plan, descriptions);
        if (marked is null || marked.Rows.Count != plan.ExpectedRows
                || marked.ChangedRows != plan.ExpectedRows)
            return null;

        // The baseline strips every number, so no original value can stand in for a row; each row
        // must be replaced by a proven recovered row.
        var descriptionOnly = marked.Rows.Select(row => row with
        {
            Quantity = null,
            UnitPrice = null,
            Amount = null,
            Source = "semantic-description-only",
        }).ToList();
        // ChangedRows equal to ExpectedRows means every row was proven and replaced.
        var recovery = KeepEvidenceBackedNumericRecovery(marked, descriptionOnly, pages);
        if (recovery is null || recovery.Rows.Count != plan.ExpectedRows
            || recovery.ChangedRows != plan.ExpectedRows)
            return null;
        // The general proof may empty the description cell; here every row must ground its
        // description, quantity, unit price and amount in at least one source line each.
        foreach (var row in recovery.Rows)
        {
            if (ExactNumericRecoveryEvidence(row, pages) is not { DescriptionLineIndexes.Count: > 0,
                    QuantityLineIndexes.Count: > 0, UnitPriceLineIndexes.Count: > 0,
                    AmountLineIndexes.Count: > 0 })
                return null;
        }

        var source = $"layout-numeric-descriptions:{map.LayoutId}";
        return new([.. recovery.Rows.Select(row => row with { Source = source })],
            recovery.ChangedRows);
    }

    internal static (IReadOnlyList<PageResult> Pages,
        LayoutNumericTableMapper.Recovery? Recovery) ComposeLineItemRecoveryAndNumericMap(
        LayoutNumericTableMapper.NumericMap? map, IReadOnlyList<PageResult> originalPages,
        LineItemRecoveryEvidence? focusedRecovery, IReadOnlyList<SemanticLineItem> modelRows)
    {
        // Ingest the corrected text once and derive both independent
        // projections from this page set. The numeric mapper is
        // intentionally ignorant of the focused description repair while
        // the focused side retains its exact pricing repair.
        var pages = ApplyLineItemRecoveryEvidence(originalPages,
            focusedRecovery);
        // Rows still requiring bounded description OCR are protected only
        // until the top-level pipeline has performed that corrective read.
        var protectedPrintedRows = ProtectedLineItemPages(
            focusedRecovery, modelRows.Count, pages).Keys.ToHashSet();
        // The mapper reads one page only; the corrected pages are returned in every case.
        if (map is null || pages.Count != 1) return (pages, null);
        var recovered = LayoutNumericTableMapper.Recover(map, pages[0], modelRows);
        if (recovered is null) return (pages, null);
        // Keys of the protected-page map serve as row indexes, so those rows keep their model
        // values whatever the mapper proposed.
        var accepted = KeepEvidenceBackedNumericRecovery(
            recovered, modelRows, pages, protectedPrintedRows);
        return (pages, accepted);
    }

    /// <summary>
    /// Present values in ascending order, regardless of field: 5, null, 2 gives [2, 5].
    /// </summary>
    static List<decimal> LineItemValues(
        decimal? quantity, decimal? unitPrice, decimal? amount) =>
        new[] { quantity, unitPrice, amount }.Where(value => value.HasValue)
            .Select(value => value!.Value).OrderBy(value => value).ToList();

    static PrintedLineItemHeader? FindPrintedLineItemHeader(
        IReadOnlyList<PositionedOcrLine> row)
    {
        // Sorting by left edge makes neighbouring entries adjacent fragments, which HeaderCenter's
        // multi-fragment matching relies on.
        var line = row.OrderBy(line => line.Left).ToList();
        var quantity = HeaderCenter(line, ["qty", "qry", "quantity"]);
        var unitPrice = HeaderCenter(line,
            ["unitprice", "unittprice", "unitpr", "unitcost", "priceeach", "unitrate", "rate"]);
        var amount = HeaderCenter(line,
            ["amount", "totalamount", "extended", "extendedamount",
                "extamount", "lineamount", "extendedprice", "extprice"]);
        var credit = HeaderCenter(line, ["credit"]);
        // Exactly one money label is required; a band with both amount and credit, or neither, is
        // not a header.
        if (amount.HasValue == credit.HasValue) return null;
        var money = amount ?? credit;
        // Centres must run quantity, unit price, money, each more than 20 units right of the last:
        // 300, 400, 500 pass; 300, 315, 500 fail.
        if (quantity is not { } q || unitPrice is not { } u || money is not { } m
                || q + 20 >= u || u + 20 >= m)
            return null;

        var itemLabel = HeaderCenter(line,
            ["item", "itemno", "itemnumber", "partno", "partnumber", "sku"]);
        var descriptionLabel = HeaderCenter(line,
            ["description", "descriptionofgoodsservice", "descriptionofgoodsservices",
                "descriptionofgoods"]);
        // Uniquely found item and description labels, ordered with the same gap before quantity,
        // add midpoint boundaries: item 50, description 150, quantity 300 give 100 and 225.
        if (itemLabel is { } i && descriptionLabel is { } d
            && i + 20 < d && d + 20 < q)
            return new(q, u, m, (i + d) / 2, (d + q) / 2);
        return new(q, u, m);
    }

    static double? HeaderCenter(
        IReadOnlyList<PositionedOcrLine> row, params IReadOnlyList<string> accepted)
    {
        // Runs of one to three consecutive fragments are tried, so a label split into words still
        // matches; the centre spans the first fragment's left edge to the last's right edge.
        var matches = new List<(int Start, int Length, double Center)>();
        for (var start = 0; start < row.Count; start++)
        {
            for (var length = 1; length <= 3 && start + length <= row.Count; length++)
            {
                var candidate = ExactFooterProofKey(string.Concat(row
                    .Skip(start).Take(length).Select(line => line.Text)));
                if (!accepted.Contains(candidate)) continue;
                var last = row[start + length - 1];
                matches.Add((start, length,
                    (row[start].Left + last.Left + last.Width) / 2d));
            }
        }
        // A match inside a longer match is dropped, so one label matching both alone and with its
        // neighbour counts once; two separate matches leave the column ambiguous.
        var unsubsumed = matches.Where(match =>
            !matches.Any(other => other.Length > match.Length
                && other.Start <= match.Start
                && other.Start + other.Length >= match.Start + match.Length))
            .ToList();
        return unsubsumed.Count == 1 ? unsubsumed[0].Center : null;
    }

    static PrintedLineItemCandidate? ReadPrintedLineItem(
        IReadOnlyList<PositionedOcrLine> row, PrintedLineItemHeader header)
    {
        // Boundaries are midpoints between header centres, and the floor sits half a
        // quantity-to-price gap left of quantity: centres 300, 400, 500 give 350, 450 and floor
        // 250.
        var quantityBoundary = (header.Quantity + header.UnitPrice) / 2;
        var unitPriceBoundary = (header.UnitPrice + header.Amount) / 2;
        var numericFloor = header.Quantity - (header.UnitPrice - header.Quantity) / 2;
        decimal? quantity = null, unitPrice = null, amount = null;
        IReadOnlyList<int> quantityEvidence = [], unitPriceEvidence = [], amountEvidence = [];
        // Fragments at or right of the floor that do not parse as an amount join neither a number
        // nor the description.
        foreach (var fragment in row.Where(fragment => fragment.CenterX >= numericFloor))
        {
            if (LayoutTableMapper.AsAmount(fragment.Text) is not { } value) continue;
            // A negative source index leaves its cell with no evidence.
            var sourceEvidence = fragment.SourceIndex < 0
                ? Array.Empty<int>() : [fragment.SourceIndex];
            if (fragment.CenterX < quantityBoundary)
            {
                // Two numbers in one column make the row ambiguous, so the whole row is refused.
                if (quantity.HasValue) return null;
                quantity = value; quantityEvidence = sourceEvidence;
            }
            else if (fragment.CenterX < unitPriceBoundary)
            {
                if (unitPrice.HasValue) return null;
                unitPrice = value; unitPriceEvidence = sourceEvidence;
            }
            else
            {
                if (amount.HasValue) return null;
                amount = value; amountEvidence = sourceEvidence;
            }
        }
        // Every supplied header necessarily has a cell centred beneath it.
        // A row with none is therefore not under this header, merely another
        // lightly detected source row, and its descriptions must not enter.
        if (new decimal?[] { quantity, unitPrice, amount }.All(value => !value.HasValue)) return null;

        // Everything left of the floor is description text, ordered left to right to keep print
        // order.
        var leading = row.Where(fragment => fragment.CenterX < numericFloor)
            .OrderBy(fragment => fragment.Left).ToList();
        // With explicit labels only fragments between the two boundaries are description; those
        // between the description/quantity midpoint and the floor fall in neither cell.
        var described = header.HasExplicitDescriptionCell
            ? [.. leading.Where(fragment => fragment.CenterX >= header.ItemDescriptionBoundary!.Value
                    && fragment.CenterX < header.DescriptionQuantityBoundary!.Value)]
            : leading;
        var descriptionFromExplicitCell = header.HasExplicitDescriptionCell
            && described.Count > 0;
        // An empty description cell falls back to all leading fragments, treated as no explicit
        // cell, which also leaves the item empty.
        if (described.Count == 0) described = leading;
        var description = string.Join(' ', described.Select(fragment => fragment.Text));
        var itemCells = descriptionFromExplicitCell
            ? [.. leading.Where(fragment => fragment.CenterX
                < header.ItemDescriptionBoundary!.Value)]
            : new List<PositionedOcrLine>();
        var item = itemCells.Count == 0 ? null
            : string.Join(' ', itemCells.Select(fragment => fragment.Text));
        // Each source line is cited once, even when several fragments of it fall in the cell.
        var evidence = described
            .Where(fragment => fragment.SourceIndex >= 0)
            .Select(fragment => fragment.SourceIndex)
            .Distinct().ToList();
        return new(quantity, unitPrice, amount, description, item,
            descriptionFromExplicitCell, 0, 0, evidence,
            quantityEvidence, unitPriceEvidence, amountEvidence);
    }

    static bool TryRemovePrintedItemPrefix(string semantic, string printedItem,
        string printedDescription, out string cleaned)
    {
        cleaned = semantic ?? string.Empty;
        if (string.IsNullOrWhiteSpace(semantic) || string.IsNullOrWhiteSpace(printedItem)
            || string.IsNullOrWhiteSpace(printedDescription))
            return false;
        var item = CollapseForAgreement(printedItem);
        if (item.Length == 0) return false;
        var description = CollapseForAgreement(printedDescription);
        // Semantic text already agreeing with the printed description has no prefix to remove.
        if (CollapseForAgreement(semantic).Equals(description, StringComparison.Ordinal))
            return false;
        // Prefixes are tried shortest first, up to eight characters past the printed item's
        // length; the first whose collapsed form equals the collapsed item decides.
        var maxPrefix = Math.Min(semantic.Length, printedItem.Length + 8);
        for (var length = 1; length <= maxPrefix; length++)
        {
            if (!CollapseForAgreement(semantic[..length]).Equals(item, StringComparison.Ordinal))
                continue;
            var remainder = semantic[length..].TrimStart(' ', '\t', '|', ':', '·', '•');
            // Removal is refused when nothing remains or the remainder shares no scored token with
            // the printed description.
            if (remainder.Length == 0
                || LineItemDescriptionScore(remainder, printedDescription) == 0)
                return false;
            cleaned = remainder;
            return !string.Equals(cleaned, semantic, StringComparison.Ordinal);
        }
        return false;
    }

    static bool TryRestorePrintedDescriptionLeadingFragment(string semantic,
        string printedDescription, out string restored)
    {
        restored = semantic ?? string.Empty;
        // A leading fragment can be missing only when the printed description is strictly longer.
        if (string.IsNullOrWhiteSpace(semantic) || string.IsNullOrWhiteSpace(printedDescription)
            || printedDescription.Length <= semantic.Length) return false;
        var collapsedSemantic = CollapseForAgreement(semantic);
        if (collapsedSemantic.Length == 0) return false;
        static bool IsTitlecaseWord(string value) =>
            value.Length > 0 && char.IsUpper(value[0]) && value.Skip(1).All(char.IsLower);
        // The printed description is split after one to five characters; the remainder must
        // collapse like the semantic text and the prefix must fit one of three shapes.
        for (var split = 1; split <= Math.Min(5, printedDescription.Length - 1); split++)
        {
            var prefix = printedDescription[..split];
            var remainder = printedDescription[split..];
            if (!CollapseForAgreement(remainder).Equals(collapsedSemantic,
                    StringComparison.Ordinal)) continue;
            var sameStart = remainder.Length > 0 && semantic.Length > 0
                && remainder[0] == semantic[0];
            var joinable = sameStart && !char.IsWhiteSpace(remainder[0]);
            // A three- or four-letter titlecase prefix joined to the semantic start restores a cut
            // word: Stainless steel against inless steel splits at 3.
            var truncatedWord = split is >= 3 and <= 4 && IsTitlecaseWord(prefix) && joinable;
            // Titlecase, hyphen and capital restore a hyphenated lead: Pre-Filter against ilter
            // gives Pre-Filter.
            var hyphenated = split == 5 && prefix[3] == '-'
                && IsTitlecaseWord(prefix[..3]) && char.IsUpper(prefix[4]) && joinable;
            // A four-letter titlecase word and a space restore a missing leading word: Blue widget
            // against widget gives Blue widget.
            var separated = split == 5 && prefix[^1] == ' '
                && IsTitlecaseWord(prefix[..^1]) && sameStart;
            if (!truncatedWord && !hyphenated && !separated) continue;
            restored = prefix + semantic;
            return true;
        }
        return false;
    }

    /// <summary>
    /// The pages with a focused line-item recovery read in: inside each recovered body region the
    /// recovery's lines (and their words) stand in place of the page reading's; the rest of the page
    /// and every page without a recovery come back as they were.
    /// </summary>
    internal static IReadOnlyList<PageResult> ApplyLineItemRecoveryEvidence(
        IReadOnlyList<PageResult> pages, LineItemRecoveryEvidence? recovery)
    {
        if (recovery is null) return pages;
        // The primary page and any additional pages are applied in order, each with its own body
        // region; an unknown page number is skipped.
        List<LineItemRecoveryPageEvidence> sources = [new(recovery.PageNumber, recovery.BodyRegion, recovery.Page, recovery.PrintedRowCount)];
        sources.AddRange(recovery.AdditionalPages ?? []);
        var result = pages.ToList();
        foreach (var source in sources)
        {
            var at = result.FindIndex(page => page.Number == source.PageNumber);
            if (at < 0) continue;
            var page = result[at];
            var region = source.BodyRegion;
            // A line is inside when its polygon's average point falls in the half-open region;
            // polygon-less lines are never inside, so the page keeps its own and drops the
            // recovery's.
            bool inside(OcrLine line)
            {
                if (line.Polygon.Count == 0) return false;
                var x = line.Polygon.Average(point => point.X);
                var y = line.Polygon.Average(point => point.Y);
                return x >= region.X && x < region.X + region.Width && y >= region.Y && y < region.Y + region.Height;
            }
            // Words follow their line by original index; surviving and inserted lines are sorted
            // by top edge then left edge, polygon-less lines as 0.
            var entries = page.Lines.Select((line, index) => (Line: line, Words: page.Words.Where(word => word.LineIndex == index).ToList()))
                .Where(entry => !inside(entry.Line))
                .Concat(source.Page.Lines.Select((line, index) => (Line: line, Words: source.Page.Words.Where(word => word.LineIndex == index).ToList()))
                    .Where(entry => inside(entry.Line)))
                .OrderBy(entry => entry.Line.Polygon.Count == 0 ? 0 : entry.Line.Polygon.Min(point => point.Y))
                .ThenBy(entry => entry.Line.Polygon.Count == 0 ? 0 : entry.Line.Polygon.Min(point => point.X))
                .ToList();
            // Word line indexes are renumbered to the merged order and Text rebuilt, keeping
            // Lines, Words and Text aligned.
            result[at] = page with
            {
                Lines = entries.Select(entry => entry.Line).ToList(),
                Words = entries.SelectMany((entry, index) => entry.Words.Select(word => word with { LineIndex = index })).ToList(),
                Text = string.Join('\n', entries.Select(entry => entry.Line.Text)),
            };
        }
        return result;
    }

    /// <summary>
    /// The page's printed line-item table read spatially as a four-column numeric grid
    /// (description, quantity, unit price, amount): the rows under its printed header down to the
    /// first band that does not read as a row, each cell with the source lines it was read from.
    /// Its physical identity hashes the header positions and every cell's lines, so a row that
    /// moves or is renumbered never matches a learned one. Null without a printed header or a row.
    /// </summary>
    internal static TableGrid? ReadSpatialNumericGrid(PageResult page)
    {
        var bands = BandIntoPrintedRows(PositionOcrLines(page.Lines));
        var headerIndex = bands.FindIndex(band => FindPrintedLineItemHeader(band) is not null);
        if (headerIndex < 0) return null;
        var header = FindPrintedLineItemHeader(bands[headerIndex])!;
        var rows = new List<IReadOnlyList<string>>();
        var cells = new List<IReadOnlyList<IReadOnlyList<int>>>();
        foreach (var band in bands.Skip(headerIndex + 1))
        {
            // Reading stops at the first band that is not a readable row, even if rows appear
            // further down.
            if (ReadPrintedLineItem(band, header) is not { } row) break;
            rows.Add([row.Description, Number(row.Quantity), Number(row.UnitPrice), Number(row.Amount)]);
            cells.Add([row.DescriptionLineIndexes, row.QuantityLineIndexes, row.UnitPriceLineIndexes, row.AmountLineIndexes]);
        }
        if (rows.Count == 0) return null;
        var floor = header.Quantity - (header.UnitPrice - header.Quantity) / 2;
        // Edges reuse the row reader's floor and midpoints; the last is the page width or half a
        // price-to-amount gap past amount, whichever is larger: 300, 400, 500 on a 1000-wide page
        // give 0, 250, 350, 450, 1000.
        double[] edges = [0, floor, (header.Quantity + header.UnitPrice) / 2, (header.UnitPrice + header.Amount) / 2,
            Math.Max(page.PixelWidth, header.Amount + (header.Amount - header.UnitPrice) / 2)];
        string[] headings = ["Description", "Quantity", "Unit Price", "Amount"];
        var columns = headings.Select((heading, column) =>
        {
            var values = rows.Select(row => row[column]).Where(value => value.Length > 0).ToList();
            return new TableColumn(heading, (int)edges[column], (int)edges[column + 1], column == 0 ? "text" : "number",
                values.Count, values.Take(4).ToList());
        }).ToList();
        // Header centres in round-trip format and each row's comma-joined cell indexes are joined,
        // hashed with SHA-256 and written as uppercase hex.
        var identity = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(string.Join("|",
            new[] { $"{header.Quantity:R},{header.UnitPrice:R},{header.Amount:R}" }
                .Concat(cells.Select(row => string.Join(";", row.Select(cell => string.Join(",", cell)))))))));
        return new TableGrid(page.Number, columns, rows, "spatial-numeric")
        {
            NumericRendererVersion = LayoutNumericTableMapper.SpatialRendererVersion,
            PhysicalIdentity = identity,
            PhysicalCellLineIndexes = cells,
        };

        // Invariant culture keeps grid text independent of locale; a missing value becomes empty
        // and is left out of column samples.
        static string Number(decimal? value) => value?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "";
    }

    static int LineItemDescriptionScore(string semantic, string printed)
    {
        var semanticTokens = LineTokens(semantic);
        var printedTokens = LineTokens(printed);
        // Sums the lengths of semantic tokens also in the printed tokens; repeats count each time,
        // and zero means no overlap.
        return semanticTokens.Where(printedTokens.Contains).Sum(token => token.Length);
    }

    // Two cents of arithmetic drift is still a sound source reading; larger
    // drift cannot inherit that proof.
    internal static bool LineItemBalances(decimal? quantity, decimal? unitPrice, decimal? amount)
    {
        // A missing value leaves nothing to contradict, so the row counts as balanced.
        if (!quantity.HasValue || !unitPrice.HasValue || !amount.HasValue)
            return true;
        try
        {
            var expected = quantity.Value * unitPrice.Value;
            // 3 × 4.99 = 14.97 balances with 14.98 or a stored −14.97 but not 15.00; the sign test
            // also needs a product above two cents, so near-zero values cannot balance by sign
            // alone.
            if (Math.Abs(expected - amount.Value) <= 0.02m) return true;
            // Count-side adjustments and combined plus/minus glyph noise
            // are stored as negative Amounts. This is not tolerance for a
            // mixed magnitude; the adjusted magnitude must still balance.
            return Math.Abs(expected + amount.Value) <= 0.02m
                && Math.Abs(expected) > 0.02m;
        }
        catch (OverflowException)
        {
            // An unrepresentably large value cannot form proof against any
            // grounded physical number.
            return false;
        }
    }

    internal static LineItemRow WithoutPrices(
        LineItemRow row, IReadOnlyList<PageResult> pages)
    {
        // Verified and operator-typed rows, and rows with no price, are returned untouched.
        if (row.Verified || row.OperatorTyped || (row.UnitPrice is null && row.Amount is null))
            return row;
        var fullPageText = pages.FirstOrDefault(page => page.Number == row.PageNumber)?.Text ?? "";
        var unitPrice = row.UnitPrice is { } price && PrintedAsMoney(price, fullPageText)
            ? row.UnitPrice : null;
        var amount = row.Amount is { } value && PrintedAsMoney(value, fullPageText)
            ? row.Amount : null;
        if (unitPrice == row.UnitPrice && amount == row.Amount) return row;
        // Balance is recomputed from surviving values; a dropped price becomes null, which counts
        // as balanced.
        var result = row with { UnitPrice = unitPrice, Amount = amount,
            ArithmeticValidated = LineItemBalances(row.Quantity, unitPrice, amount) };
        // Evidence is emptied for each dropped price; other cells keep theirs.
        return result with { CellEvidence = row.CellEvidence is { } cells
            ? cells with
            {
                UnitPriceLineIndexes = unitPrice is null
                    ? Array.Empty<int>() : cells.UnitPriceLineIndexes,
                AmountLineIndexes = amount is null
                    ? Array.Empty<int>() : cells.AmountLineIndexes,
            }
            : null };
    }

    /// <summary>
    /// Sign is ignored, so a stored −12.50 is found by a printed 12.50.
    /// </summary>
    internal static bool PrintedAsMoney(decimal value, string pageText) =>
        PrintedMoney.Matches(pageText).Any(match =>
            SemanticExtractionClient.ReadPrintedNumber(match.Value) is { } printed
            && Math.Abs(printed) == Math.Abs(value));
}
