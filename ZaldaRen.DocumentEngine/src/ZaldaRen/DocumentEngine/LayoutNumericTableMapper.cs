/*
 * Learns, from at least three sample documents, which right-edge columns of a page's table grid
 * hold quantity, unit price and amount, and which repeated cell text marks the end of the table
 * body. It then uses that map on later pages to correct or seed line items. LearnPages reads every
 * page with one grid renderer at a time and hands the examples to Learn. Learn keeps a candidate
 * only when it is the single survivor across all documents and under every hold-out. Recover
 * aligns parsed rows with the printed rows just above the footer anchor and copies balancing
 * printed numbers into them. The plan methods check headings, the anchor and row balance, then
 * render the body as text whose descriptions come back to RecoverDescriptions,
 * SeedSparseQuantityRows or RecoverIndexedDescriptions, which recheck the same grid before
 * building items.
 */
using System.Globalization;

namespace ZaldaRen.DocumentEngine;

public static class LayoutNumericTableMapper
{
    /// <summary>
    /// Renderer versions tag which grid reader produced a TableGrid. A map stores one of them, and
    /// GridMatches accepts only grids carrying that same value.
    /// </summary>
    public const int RendererVersion = 1;
    public const int CompactRendererVersion = 2;
    public const int SpatialRendererVersion = 1003;
    /// <summary>
    /// Recovered items get one of these prefixes followed by the layout id as their Source.
    /// IsNumericRecoverySource and IsDescriptionReadSource test the prefixes by ordinal comparison.
    /// </summary>
    internal const string NumericRecoverySourcePrefix = "layout-numeric:";
    internal const string DescriptionReadSourcePrefix = "layout-numeric-descriptions:";
    /// <summary>
    /// Learn refuses fewer distinct documents than this. Each document must also yield at least two
    /// supporting rows under the winning candidate.
    /// </summary>
    internal const int MinimumDocuments = 3;
    internal const int MinimumSupportingRowsPerDocument = 2;


    internal static bool SupportedRenderer(int version) => version is RendererVersion or CompactRendererVersion or SpatialRendererVersion;

    /// <summary>
    /// Both sides must carry the same supported version, so a map learned on one reader never reads
    /// cells from a grid built by another.
    /// </summary>
    private static bool GridMatches(NumericMap map, TableGrid grid) =>
        SupportedRenderer(map.GridRendererVersion) && grid.NumericRendererVersion == map.GridRendererVersion;

    internal static TableGrid? ReadGrid(NumericMap map, PageResult page) =>
        ReadGrid(map.GridRendererVersion, page);

    /// <summary>
    /// The compact renderer reads the plain table and then strips its empty columns. Any other
    /// unknown version returns null, which makes LearnPages skip that renderer and Recover refuse.
    /// </summary>
    private static TableGrid? ReadGrid(int renderer, PageResult page)
    {
        return renderer switch
        {
            RendererVersion => TableStructure.Read(page),
            CompactRendererVersion => TableStructure.Read(page) is { } grid ? CompactGrid(grid) : null,
            SpatialRendererVersion => DocumentPipeline.ReadSpatialNumericGrid(page),
            _ => null,
        };
    }

    /// <summary>
    /// Accepts only a plain-renderer grid with at least one row, where every row has exactly one
    /// cell per column. Columns that have a heading or any non-blank cell are kept in their
    /// original order. Example: six columns where columns 2 and 4 are blank everywhere and have no
    /// heading keep [0, 1, 3, 5]. The result is tagged with the compact version, so it fails the
    /// version check if it is passed back in, and right-edge offsets then count only over the kept
    /// columns.
    /// </summary>
    internal static TableGrid? CompactGrid(TableGrid grid)
    {
        if (grid is null || grid.NumericRendererVersion != RendererVersion ||
            grid.Rows.Count == 0 || grid.Rows.Any(row => row.Count != grid.Columns.Count))
        {
            return null;
        }
        var retained = Enumerable.Range(0, grid.Columns.Count)
            .Where(index => !string.IsNullOrWhiteSpace(grid.Columns[index].Heading)
                || grid.Rows.Any(row => !string.IsNullOrWhiteSpace(row[index])))
            .ToList();
        // Fewer than four kept columns cannot hold a description to the left of three numeric
        // roles.
        if (retained.Count < 4) return null;
        return new(grid.PageNumber, retained.Select(index => grid.Columns[index]).ToList(),
            grid.Rows.Select(row => (IReadOnlyList<string>)retained.Select(index => row[index]).ToList()).ToList(),
            grid.Layout)
        { NumericRendererVersion = CompactRendererVersion };
    }

    internal static bool IsDescriptionHeader(IReadOnlyList<string> cells)
    {
        // A row is a physical header only when its last three cells carry
        // Qty, Unit Price and Amount headings, in exactly that order, with a
        // Description heading to their left.
        var probes = cells.Select(cell => new TableColumn(cell, 0, 0, string.Empty, 0, Array.Empty<string>())).ToList();
        // Rows shorter than four cells are refused before the heading test. With exactly four
        // cells, the Description heading must be in cell 0.
        return cells.Count >= 4 && HasMeasuredDescriptionHeaders(probes, cells.Count - 3, cells.Count - 2, cells.Count - 1);
    }


    internal static NumericMap? LearnPages(
        string layoutId,
        IReadOnlyList<(PageResult Page, IReadOnlyList<LayoutTableMapper.MappedRow> Rows, string DocumentId)> pages)
    {
        // Try the original grid, then the spatial grid, then the compact grid;
        // every page must yield a grid of the same renderer.
        foreach (var renderer in new[] { RendererVersion, SpatialRendererVersion, CompactRendererVersion })
        {
            // Examples are rebuilt from scratch for each renderer, so a partial set from a failed
            // renderer never leaks into the next attempt.
            var examples = new List<Example>();
            foreach (var (page, rows, documentId) in pages)
            {
                var grid = ReadGrid(renderer, page);
                // One page without a grid abandons this renderer. The count check below then fails
                // and the loop moves on to the next renderer.
                if (grid is null) break;
                examples.Add(new(grid, rows, documentId));
            }
            if (examples.Count == pages.Count &&
                Learn(layoutId, examples) is { } numericMap)
            {
                // The map records the renderer that produced its examples, so ReadGrid later
                // rebuilds grids with the same reader.
                return numericMap with { GridRendererVersion = renderer };
            }
        }
        return null;
    }

    internal static IndexedDescriptionReadPlan? PlanIndexedDescriptionRead(
        NumericMap map,
        TableGrid? grid,
        int maximumRows)
    {
        // Only a four-column spatial grid with a physical identity and
        // per-cell line indexes is indexed; repeated descriptions are allowed.
        var plan = map.GridRendererVersion == SpatialRendererVersion && grid is not null &&
            grid.Columns.Count == 4 &&
            !string.IsNullOrWhiteSpace(grid.PhysicalIdentity) &&
            grid.PhysicalCellLineIndexes is not null
            ? PlanDescriptionReadCore(map, grid, maximumRows, false) : null;
        if (plan is null) return null;
        // Across the whole body, every line index must be non-negative and belong to exactly one
        // cell. A row without four cell lists, a cell with no lines, or a reused index refuses the
        // entire plan.
        var allIndexes = new HashSet<int>();
        for (var row = 0; row < plan.ExpectedRows; row++)
        {
            if (row >= grid!.PhysicalCellLineIndexes!.Count || grid.PhysicalCellLineIndexes[row].Count != 4)
                return null;
            foreach (var column in grid.PhysicalCellLineIndexes[row])
                if (column.Count == 0 || column.Any(index => index < 0 || !allIndexes.Add(index)))
                    return null;
        }
        // Each id is "r", the one-based row number, a hyphen, and the first 16 characters of the
        // physical identity. For example, body row index 2 gives "r3-" followed by those
        // characters.
        var ids = Enumerable.Range(0, plan.ExpectedRows)
            .Select(index => $"r{index + 1}-{grid!.PhysicalIdentity![..16]}").ToList();
        // Renders one line per body row, as "ROW_ID id | cell | cell | …", joined by newlines. The
        // read can then return a description keyed by each id.
        return new(plan, ids, string.Join('\n', Enumerable.Range(0, plan.ExpectedRows)
            .Select(index => $"ROW_ID {ids[index]} | " + string.Join(" | ", grid!.Rows[index]))));
    }

    internal static Recovery? RecoverIndexedDescriptions(
        NumericMap map,
        IndexedDescriptionReadPlan plan,
        IReadOnlyDictionary<string, string> descriptions,
        TableGrid current)
    {
        // Refuses unless the current grid matches the map, is spatial, and has the planned
        // physical identity. Replanning it with the planned row count must produce the same row
        // ids, and the descriptions must hold exactly one entry per id. This ties the returned
        // text to the exact grid that was rendered.
        if (!GridMatches(map, current) || map.GridRendererVersion != SpatialRendererVersion ||
            !string.Equals(current.PhysicalIdentity, plan.Body.Grid.PhysicalIdentity, StringComparison.Ordinal) ||
            PlanIndexedDescriptionRead(map, current, plan.Body.ExpectedRows) is not { } currentPlan ||
            !currentPlan.RowIds.SequenceEqual(plan.RowIds) || descriptions.Count != plan.RowIds.Count ||
            plan.RowIds.Any(id => !descriptions.ContainsKey(id)))
        {
            return null;
        }
        var parents = new List<SemanticLineItem>();
        for (var index = 0; index < plan.RowIds.Count; index++)
        {
            // The returned description must equal the printed first cell after Normalize, so the
            // read can only confirm text already in the grid. For example, "Widget  A" matches a
            // printed "widget a".
            var description = descriptions[plan.RowIds[index]];
            var cells = current.Rows[index];
            if (string.IsNullOrWhiteSpace(description) || Normalize(description) != Normalize(cells[0])) return null;
            // With four columns, the role-order and description-heading checks in the replan force
            // quantity, unit price and amount onto cells 1, 2 and 3. The replan has already
            // required those cells to parse and balance, and their four line-index lists become
            // the row's evidence.
            var lines = current.PhysicalCellLineIndexes![index];
            parents.Add(new(description.Trim(), LayoutTableMapper.AsAmount(cells[1]),
                LayoutTableMapper.AsAmount(cells[2]), LayoutTableMapper.AsAmount(cells[3]), 0.5, description,
                DescriptionReadSourcePrefix + map.LayoutId)
            {
                LearnedRowEvidence = new(
                    current.PhysicalIdentity!,
                    plan.RowIds[index],
                    new(current.PageNumber, lines[0], lines[1], lines[2], lines[3]))
            });
        }
        // Every row is built fresh, so each counts as changed.
        return new(parents, parents.Count);
    }

    public static NumericMap? Learn(
        string layoutId,
        IReadOnlyList<Example> examples)
    {
        // Refuses a blank layout id, fewer than three examples, any example without parsed rows or
        // with a blank document id, and duplicate document ids under ordinal comparison. It also
        // refuses an unsupported renderer or a mix of renderers across the examples.
        if (string.IsNullOrWhiteSpace(layoutId) ||
            examples.Count < MinimumDocuments ||
            examples.Any(example => example.Rows.Count == 0 ||
            string.IsNullOrWhiteSpace(example.DocumentId)) ||
            examples.Select(example => example.DocumentId).Distinct(StringComparer.Ordinal).Count() != examples.Count ||
            !SupportedRenderer(examples[0].Grid.NumericRendererVersion) ||
            examples.Any(example => example.Grid.NumericRendererVersion !=
                examples[0].Grid.NumericRendererVersion))
        {
            return null;
        }

        // A family map is a fact about total concurrence, not about the median
        // of the examples. A candidate must win when each document is held out
        // and must explain every supporting row it attempts. Any unexplained
        // or competing row refuses the whole family and its evidence.
        var conclusive = Survivors(examples);
        // Two survivors refuse just as zero survivors do. An example is two anchors that both
        // explain every row.
        if (conclusive.Count != 1) return null;
        var winner = conclusive[0].Candidate;
        // Holding out each document in turn enlarges the set of common anchors, because fewer
        // documents are intersected, so a rival candidate may appear. Example: "total" occurs in
        // all three footers and "subtotal" only in the first two. Holding out the third adds
        // "subtotal" candidates, and if one of them survives, the family is refused.
        for (var heldOut = 0; heldOut < examples.Count; heldOut++)
        {
            var without = Survivors(examples.Where((_, index) => index != heldOut).ToList());
            if (without.Count != 1 || without[0].Candidate != winner) return null;
            var evaluation = Evaluate(winner, examples[heldOut]);
            if (evaluation.Contradictions != 0 || evaluation.SupportingRows < MinimumSupportingRowsPerDocument)
                return null;
        }

        // The map's row totals come from the all-document run, while the provenance list
        // re-evaluates the winner on each document separately.
        var evidence = conclusive[0].Evaluation;
        var provenance = examples.Select(example =>
        {
            var result = Evaluate(winner, example);
            return new NumericMapEvidence(example.DocumentId, result.SupportingRows, result.RefusedRows);
        }).ToList();
        return new NumericMap(layoutId, winner.QuantityFromRight, winner.UnitPriceFromRight,
            winner.AmountFromRight, winner.FooterAnchor, examples.Count,
            evidence.SupportingRows, evidence.RefusedRows, provenance)
        {
            GridRendererVersion = examples[0].Grid.NumericRendererVersion
        };
    }

    public static Recovery? Recover(
        NumericMap map,
        PageResult page,
        IReadOnlyList<SemanticLineItem> rows)
    {
        // Rebuilds the grid with the map's own renderer. A page that this renderer cannot read
        // yields null.
        var grid = ReadGrid(map, page);
        if (grid is null) return null;
        return Recover(map, grid, rows);
    }

    internal static Recovery? Recover(
        NumericMap map,
        TableGrid? grid,
        IReadOnlyList<SemanticLineItem> rows)
    {
        if (!GridMatches(map, grid!) ||
            TryAlignPrintedRows(map, grid!, rows) is not { } aligned)
        {
            return null;
        }

        // The copy keeps every row that cannot be corrected exactly as it was parsed.
        var corrected = rows.ToArray();
        var changed = 0;
        for (var index = 0; index < rows.Count; index++)
        {
            var entry = aligned[index];
            // A row is skipped unless all three printed role cells parse and balance. For example,
            // 3 × 4.50 = 13.50 is used, while 3 × 4.50 printed beside 13.60 is left alone.
            if (LayoutTableMapper.AsAmount(entry.Cells[entry.QuantityIndex]) is not { } quantity ||
                LayoutTableMapper.AsAmount(entry.Cells[entry.UnitPriceIndex]) is not { } unitPrice ||
                LayoutTableMapper.AsAmount(entry.Cells[entry.AmountIndex]) is not { } amount ||
                !Balances(quantity, unitPrice, amount))
            {
                continue;
            }
            // Decimal equality ignores scale, so a parsed 5 already equals a printed 5.00 and is
            // not counted as a change.
            if (rows[index].Quantity == quantity && rows[index].UnitPrice == unitPrice &&
                rows[index].Amount == amount)
            {
                continue;
            }
            // The with-expression keeps the description and every other field, replacing only the
            // three numbers and the Source tag.
            corrected[index] = rows[index] with
            {
                Quantity = quantity,
                UnitPrice = unitPrice,
                Amount = amount,
                Source = NumericRecoverySourcePrefix + map.LayoutId
            };
            changed++;
        }
        // Returns null when nothing changed, so callers see "no correction" the same way as a
        // refusal.
        return changed == 0 ? null : new(corrected, changed);
    }


    internal static DescriptionReadPlan? PlanDescriptionRead(NumericMap map, TableGrid? grid, int maximumRows) =>
        PlanDescriptionReadCore(map, grid, maximumRows, true);

    /// <summary>
    /// Shared by both public planners. The flag controls only whether a repeated body description
    /// refuses the plan.
    /// </summary>
    private static DescriptionReadPlan? PlanDescriptionReadCore(NumericMap map, TableGrid? grid, int maximumRows, bool requireUniqueDescriptions)
    {
        // The learned right-edge roles must fall in Qty, Unit Price, Amount
        // order under matching printed headings, with a Description heading
        // to their left. The description is the remainder of each row.
        if (map is null || grid is null || !GridMatches(map, grid) || maximumRows < 1 ||
            grid.Columns.Count < 4 || !TryRoleIndexes(map, grid.Columns.Count, out var quantity, out var unitPrice, out var amount) ||
            quantity >= unitPrice || unitPrice >= amount ||
            !HasMeasuredDescriptionHeaders(grid.Columns, quantity, unitPrice, amount))
        {
            return null;
        }

        // An anchor row is one where exactly one cell normalizes to the learned footer text. For
        // example, ["Total", "", "", "120.00"] matches the anchor "total".
        var anchors = grid.Rows.Select((cells, index) => (Cells: cells, Index: index))
            .Where(entry => entry.Cells.Count(cell => Normalize(cell).Equals(map.FooterAnchor, StringComparison.Ordinal)) == 1)
            .ToList();
        // Missing or multiple anchors are total refusals.
        if (anchors.Count != 1 || anchors[0].Index < 1 || anchors[0].Index > maximumRows ||
            MappedNumericCount(map, anchors[0].Cells, quantity, unitPrice, amount) >= 2)
        {
            return null;
        }

        // The body is every row above the single anchor: at least one row and at most maximumRows.
        // The anchor row itself may carry at most one amount at the role positions, otherwise it
        // reads as a body row.
        var bodyRows = grid.Rows.Take(anchors[0].Index).ToList();
        var descriptions = new HashSet<string>(StringComparer.Ordinal);
        foreach (var row in bodyRows)
        {
            // Every body row must carry printed amounts at its learned
            // right-edge roles, and they must balance; a mismatched grid
            // therefore refuses rather than manufacturing a semantic row.
            if (!TryRoleIndexes(map, row.Count, out var rowQuantity, out var rowUnitPrice, out var rowAmount) ||
                rowQuantity != quantity || rowUnitPrice != unitPrice || rowAmount != amount ||
                LayoutTableMapper.AsAmount(row[quantity]) is not { } money ||
                LayoutTableMapper.AsAmount(row[unitPrice]) is not { } rate ||
                LayoutTableMapper.AsAmount(row[amount]) is not { } total ||
                !Balances(money, rate, total))
            {
                return null;
            }
            // The description is every non-role cell joined by spaces and normalized. For example,
            // ["Blue", "Widget", "2", "3.00", "6.00"] with roles at 2, 3 and 4 gives "blue
            // widget".
            var description = Normalize(string.Join(' ', row.Where((_, index) =>
                index != quantity && index != unitPrice && index != amount)));
            // Repeated descriptions are refused only when the caller requires
            // unique descriptions.
            if (description.Length == 0 || requireUniqueDescriptions && !descriptions.Add(description)) return null;
        }
        // Rows after the anchor must not start another table body.
        foreach (var row in grid.Rows.Skip(anchors[0].Index + 1))
        {
            // A second Qty/Unit Price/Amount heading row past the footer means another table body
            // follows, which this plan cannot bound.
            if (LooksLikeMeasuredHeader(row, quantity, unitPrice, amount)) return null;
            // Any later row carrying two or more amounts at the role positions is treated as
            // unplanned body content and refuses the plan.
            if (MappedNumericCount(map, row, quantity, unitPrice, amount) >= 2) return null;
        }
        // Body rows are rendered whole and numbered for the description read.
        var rendered = string.Join('\n', bodyRows.Select((cells, index) =>
            $"ROW {index + 1} | {string.Join(" | ", cells)}"));
        // The plan keeps a copy of the map's roles and anchor, so RecoverDescriptions can refuse
        // if the map has changed since planning.
        return new(map.LayoutId, map.QuantityFromRight, map.UnitPriceFromRight,
            map.AmountFromRight, map.FooterAnchor, grid, bodyRows.Count, rendered);
    }

    internal static DescriptionReadPlan? PlanSparseQuantityDescriptionRead(
        NumericMap map,
        TableGrid? grid,
        int maximumRows)
    {
        var measuredGrid = grid;

        // This separate contract applies only to a table without a printed
        // Qty heading, with at least two balanced body rows and at least one
        // row whose quantity cell is absent.
        if (map is null || measuredGrid is null || !GridMatches(map, measuredGrid) ||
            maximumRows < 1 || measuredGrid.Columns.Count < 4 ||
            !TryRoleIndexes(map, measuredGrid.Columns.Count, out var quantity, out var unitPrice, out var amount) ||
            quantity >= unitPrice || unitPrice >= amount ||
            !HasMeasuredPartialQuantityHeaders(measuredGrid.Columns, quantity, unitPrice, amount))
        {
            return null;
        }

        var anchors = measuredGrid.Rows.Select((cells, index) => (Cells: cells, Index: index))
            .Where(entry => entry.Cells.Count(cell => Normalize(cell).Equals(map.FooterAnchor, StringComparison.Ordinal)) == 1)
            .ToList();
        // The anchor must sit at index 3 or later, which gives at least three body rows. That is
        // the minimum for two printed quantities plus one absent quantity.
        if (anchors.Count != 1 || anchors[0].Index < 3 || anchors[0].Index > maximumRows ||
            MappedNumericCount(map, anchors[0].Cells, quantity, unitPrice, amount) >= 2)
        {
            return null;
        }

        var bodyRows = measuredGrid.Rows.Take(anchors[0].Index).ToList();
        var descriptions = new HashSet<string>(StringComparer.Ordinal);
        var supportingQuantityCount = 0;
        var absentQuantityCount = 0;
        foreach (var row in bodyRows)
        {
            // Unit price and amount must always parse at the learned positions, while the quantity
            // cell may be blank.
            if (!TryRoleIndexes(map, row.Count, out var rowQuantity, out var rowUnitPrice, out var rowAmount) ||
                rowQuantity != quantity || rowUnitPrice != unitPrice || rowAmount != amount ||
                LayoutTableMapper.AsAmount(row[unitPrice]) is not { } rate ||
                LayoutTableMapper.AsAmount(row[amount]) is not { } total)
            {
                return null;
            }

            if (LayoutTableMapper.AsAmount(row[quantity]) is { } money)
            {
                // Any populated quantity must balance; mismatched quantity
                // cells refuse.
                if (!Balances(money, rate, total)) return null;
                supportingQuantityCount++;
            }
            else
            {
                // A blank quantity is only counted; nothing is calculated.
                absentQuantityCount++;
            }

            var description = Normalize(string.Join(' ', row.Where((_, index) =>
                index != quantity && index != unitPrice && index != amount)));
            // Unlike PlanDescriptionRead, this path always requires unique descriptions.
            if (description.Length == 0 || !descriptions.Add(description)) return null;
        }

        // At least two printed quantities confirm the roles, and at least one
        // absent quantity keeps this path to the partial-Qty tables.
        if (supportingQuantityCount < 2 || absentQuantityCount < 1) return null;
        // As in the full-heading plan, a later header-like row or a row with two role amounts
        // refuses the plan.
        foreach (var row in measuredGrid.Rows.Skip(anchors[0].Index + 1))
        {
            if (LooksLikeMeasuredHeader(row, quantity, unitPrice, amount) ||
                MappedNumericCount(map, row, quantity, unitPrice, amount) >= 2)
            {
                return null;
            }
        }

        var rendered = string.Join('\n', bodyRows.Select((cells, index) =>
            $"ROW {index + 1} | {string.Join(" | ", cells)}"));
        return new(map.LayoutId, map.QuantityFromRight, map.UnitPriceFromRight,
            map.AmountFromRight, map.FooterAnchor, measuredGrid, bodyRows.Count, rendered);
    }

    internal static IReadOnlyList<SemanticLineItem>? SeedSparseQuantityRows(
        NumericMap map,
        DescriptionReadPlan plan,
        IReadOnlyList<string> descriptions)
    {
        // Needs the same layout and a matching grid, plus exactly one non-blank description per
        // expected body row.
        if (map is null || plan is null || !GridMatches(map, plan.Grid) ||
            !map.LayoutId.Equals(plan.LayoutId, StringComparison.Ordinal) ||
            descriptions.Count != plan.ExpectedRows || descriptions.Any(string.IsNullOrWhiteSpace))
        {
            return null;
        }

        // Only the planned body rows are seeded. The anchor row and everything after it are
        // ignored.
        var rows = plan.Grid.Rows.Take(plan.ExpectedRows).ToList();
        var seeds = new List<SemanticLineItem>(rows.Count);
        for (var row = 0; row < rows.Count; row++)
        {
            var cells = rows[row];
            // Role indexes are recomputed from each row's own cell count. A row too short for the
            // offsets refuses the whole seed.
            if (!TryRoleIndexes(map, cells.Count, out var quantity, out var unitPrice, out var amount))
            {
                return null;
            }
            // Numbers are copied from the cells without a balance check, so an absent quantity
            // becomes whatever AsAmount returns for that cell. This Source carries no recovery
            // prefix, so both source tests report false for these seeds.
            seeds.Add(new(descriptions[row].Trim(), LayoutTableMapper.AsAmount(cells[quantity]),
                LayoutTableMapper.AsAmount(cells[unitPrice]), LayoutTableMapper.AsAmount(cells[amount]),
                0.5, descriptions[row], "semantic-description-only-sparse"));
        }
        return seeds;
    }

    internal static Recovery? RecoverDescriptions(
        NumericMap map,
        DescriptionReadPlan plan,
        IReadOnlyList<string> descriptions)
    {
        // The map must still have the plan's layout, role offsets and anchor, and the read must
        // return one non-blank description per expected row.
        if (map is null || plan is null || !GridMatches(map, plan.Grid) ||
            !map.LayoutId.Equals(plan.LayoutId, StringComparison.Ordinal) ||
            map.QuantityFromRight != plan.QuantityFromRight ||
            map.UnitPriceFromRight != plan.UnitPriceFromRight ||
            map.AmountFromRight != plan.AmountFromRight ||
            !map.FooterAnchor.Equals(plan.FooterAnchor, StringComparison.Ordinal) ||
            descriptions.Count != plan.ExpectedRows ||
            descriptions.Any(string.IsNullOrWhiteSpace))
        {
            return null;
        }

        // Placeholder items have null numbers, so every row that Recover aligns and balances
        // counts as changed.
        var rows = descriptions.Select(description => new SemanticLineItem(description.Trim(),
            null, null, null, 0.5, description, "semantic-description-only")).ToList();
        // Recover aligns these descriptions with the printed body by exact or whole-word phrase
        // match. All rows must change and all must end with three numbers, otherwise the whole
        // read is refused.
        if (Recover(map, plan.Grid, rows) is not { ChangedRows: var changed } recovery ||
            changed != plan.ExpectedRows || !recovery.Rows.All(row => row is { Quantity: not null, UnitPrice: not null, Amount: not null }))
        {
            return null;
        }
        return recovery;
    }

    internal static bool IsNumericRecoverySource(string? source) =>
        source?.StartsWith(NumericRecoverySourcePrefix, StringComparison.Ordinal) == true ||
        source?.StartsWith(DescriptionReadSourcePrefix, StringComparison.Ordinal) == true;

    internal static bool IsDescriptionReadSource(string? source) =>
        source?.StartsWith(DescriptionReadSourcePrefix, StringComparison.Ordinal) == true;

    /// <summary>
    /// Counts the role cells that parse as amounts. A row whose own role indexes differ from the
    /// table's, such as a shorter row, counts 0. For example, ["Total", "", "", "120.00"] counts 1,
    /// while a row with both unit price and amount counts 2.
    /// </summary>
    private static int MappedNumericCount(NumericMap map, IReadOnlyList<string> cells, int quantity, int unitPrice, int amount) =>
        !TryRoleIndexes(map, cells.Count, out var rowQuantity, out var rowUnitPrice, out var rowAmount) ||
        rowQuantity != quantity || rowUnitPrice != unitPrice || rowAmount != amount
            ? 0 : new[] { quantity, unitPrice, amount }.Count(index =>
                LayoutTableMapper.AsAmount(cells[index]).HasValue);

    /// <summary>
    /// Each role heading must occur exactly once and exactly at its learned index. A "credit"
    /// heading may stand in for the amount heading, but the amount and credit headings together
    /// must name a single column. Exactly one Description heading must lie left of quantity.
    /// </summary>
    private static bool HasMeasuredDescriptionHeaders(
        IReadOnlyList<TableColumn> columns,
        int quantity,
        int unitPrice,
        int amount)
    {
        var quantityHeadings = HeadingIndexes(columns, "qty", "qry", "quantity");
        var rateHeadings = HeadingIndexes(columns, "unitprice", "unittprice", "unitpr", "unitcost", "priceeach", "rate");
        var amountHeadings = HeadingIndexes(columns,
            "amount", "extended", "extendedamount", "extamount", "lineamount", "extendedprice", "extprice");
        var creditHeadings = HeadingIndexes(columns, "credit");
        var descriptionHeadings = HeadingIndexes(columns, "description");
        return quantityHeadings.SequenceEqual(new[] { quantity }) &&
            rateHeadings.SequenceEqual(new[] { unitPrice }) &&
            amountHeadings.Concat(creditHeadings).SequenceEqual(new[] { amount }) &&
            descriptionHeadings.Count == 1 && descriptionHeadings[0] < quantity;
    }

    private static bool HasMeasuredPartialQuantityHeaders(
        IReadOnlyList<TableColumn> columns,
        int quantity,
        int unitPrice,
        int amount)
    {
        // Such a table omits a Qty heading and may truncate its Amount
        // heading ("AMOUN T"). The quantity role is therefore carried by
        // learned right-edge indexes and by row balance, not by this heading.
        var quantityHeadings = HeadingIndexes(columns, "qty", "qry", "quantity");
        var rateHeadings = HeadingIndexes(columns, "unitprice", "unittprice", "unitpr", "unitcost", "priceeach", "rate");
        var amountHeadings = HeadingIndexes(columns,
            "amount", "amoun", "extended", "extendedamount", "extamount", "lineamount", "extendedprice", "extprice");
        var creditHeadings = HeadingIndexes(columns, "credit");
        var descriptionHeadings = HeadingIndexes(columns, "description");
        // No Qty heading may appear at all. A Description heading is optional, but if one exists
        // it must lie left of the quantity position.
        return quantityHeadings.Count == 0 && rateHeadings.SequenceEqual(new[] { unitPrice }) &&
            amountHeadings.Concat(creditHeadings).SequenceEqual(new[] { amount }) &&
            descriptionHeadings.Count <= 1 && (descriptionHeadings.Count == 0 || descriptionHeadings[0] < quantity);
    }

    private static List<int> HeadingIndexes(IReadOnlyList<TableColumn> columns, params string[] allowed) =>
        columns.Select((column, index) => (column, index))
            .Where(entry => IsHeading(entry.column.Heading, allowed))
            .Select(entry => entry.index)
            .ToList();

    private static bool IsHeading(string? value, params string[] allowed)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        // Keeps only letters and digits, lowercased invariantly, before an exact match. For
        // example, "Unit Price" becomes "unitprice", "Ext. Amount" becomes "extamount", and "AMOUN
        // T" becomes "amount".
        var normalized = new string(value.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
        return allowed.Any(candidate => normalized.Equals(candidate, StringComparison.Ordinal));
    }

    /// <summary>
    /// Bounds are checked first, so rows shorter than a role index read as non-headers rather than
    /// throwing.
    /// </summary>
    private static bool LooksLikeMeasuredHeader(IReadOnlyList<string> cells, int quantity, int unitPrice, int amount) =>
        quantity < cells.Count && unitPrice < cells.Count && amount < cells.Count &&
        IsHeading(cells[quantity], "qty", "qry", "quantity") &&
        IsHeading(cells[unitPrice], "unitprice", "unittprice", "unitpr", "unitcost", "priceeach", "rate") &&
        IsHeading(cells[amount], "amount", "extended", "extendedamount", "extamount", "lineamount", "extendedprice", "extprice", "credit");

    internal static IReadOnlyList<AlignedPrintedRow>? TryAlignPrintedRows(
        NumericMap map,
        TableGrid grid,
        IReadOnlyList<SemanticLineItem> rows)
    {
        if (!GridMatches(map, grid) || rows.Count == 0) return null;

        // A run can eventually contain more than one generated table (for
        // example, after a page break). Do not infer an absolute physical
        // row range by assuming that other output follows its last row.
        // Instead, identify the body that ENDS with this run's footer, then
        // require the suffix to contain exactly these parsed rows in an exact
        // one-to-one description correspondence.
        var anchors = grid.Rows
            .Select((cells, index) => (Cells: cells, Index: index))
            .Where(entry => entry.Cells.Count(
                cell => Normalize(cell).Equals(map.FooterAnchor, StringComparison.Ordinal)) == 1)
            .ToList();
        if (anchors.Count != 1) return null;

        // Example: an anchor at grid row 7 with three parsed rows compares grid rows 4, 5 and 6
        // against parsed rows 0, 1 and 2.
        var bodyStart = anchors[0].Index - rows.Count;
        if (bodyStart < 0) return null;
        var suffix = grid.Rows.Skip(bodyStart).Take(rows.Count).ToList();
        if (suffix.Count != rows.Count) return null;

        var aligned = new AlignedPrintedRow[rows.Count];
        var printed = new string[rows.Count];
        var modeled = new string[rows.Count];
        for (var row = 0; row < rows.Count; row++)
        {
            var cells = suffix[row];
            if (!TryRoleIndexes(map, cells.Count, out var quantity, out var unitPrice, out var amount)) return null;
            // The printed description is built the same way the planners build it: non-role cells
            // joined and normalized.
            printed[row] = Normalize(string.Join(' ', cells.Where((_, cell) =>
                cell != quantity && cell != unitPrice && cell != amount)));
            modeled[row] = Normalize(rows[row].Description ?? string.Empty);
            aligned[row] = new(cells, quantity, unitPrice, amount, printed[row]);
        }

        // Each row's own printed and modeled descriptions must strictly outscore every cross
        // pairing in both directions. For example, two parsed rows both reading "widget" tie at 1,
        // and the whole alignment is refused.
        for (var row = 0; row < rows.Count; row++)
        {
            var best = DescriptionAlignmentScore(printed[row], modeled[row]);
            if (best == 0) return null;
            for (var other = 0; other < rows.Count; other++)
            {
                if (other != row &&
                    (DescriptionAlignmentScore(printed[row], modeled[other]) >= best ||
                     DescriptionAlignmentScore(printed[other], modeled[row]) >= best))
                {
                    return null;
                }
            }
        }
        return aligned;
    }

    /// <summary>
    /// A candidate survives only if every example has no contradictions and at least two supporting
    /// rows. The first failing example stops its evaluation, and a survivor's sums therefore always
    /// have zero contradictions.
    /// </summary>
    private static List<(Candidate Candidate, Evaluation Evaluation)> Survivors(
        IReadOnlyList<Example> examples)
    {
        if (examples.Count == 0) return [];
        var survivors = new List<(Candidate, Evaluation)>();
        foreach (var candidate in Candidates(examples))
        {
            var supporting = 0;
            var refused = 0;
            var contradictions = 0;
            var everyDocumentSupports = true;
            foreach (var example in examples)
            {
                var evaluation = Evaluate(candidate, example);
                if (evaluation.Contradictions > 0 ||
                    evaluation.SupportingRows < MinimumSupportingRowsPerDocument)
                {
                    everyDocumentSupports = false;
                    break;
                }
                supporting += evaluation.SupportingRows;
                refused += evaluation.RefusedRows;
                contradictions += evaluation.Contradictions;
            }
            if (everyDocumentSupports)
            {
                survivors.Add((candidate, new(supporting, refused, contradictions)));
            }
        }
        return survivors;
    }

    /// <summary>
    /// Yields every ordered triple of distinct right-edge offsets from 1 to the narrowest grid's
    /// column count, for each common anchor in ordinal order. For example, five columns give 5 × 4
    /// × 3 = 60 triples per anchor.
    /// </summary>
    private static IEnumerable<Candidate> Candidates(IReadOnlyList<Example> examples)
    {
        var anchors = CommonFooterAnchors(examples);
        var columnCount = examples.Min(example => example.Grid.Columns.Count);

        foreach (var anchor in anchors.Order(StringComparer.Ordinal))
        {
            for (var q = 1; q <= columnCount; q++)
            for (var rate = 1; rate <= columnCount; rate++)
            for (var total = 1; total <= columnCount; total++)
            {
                if (q == rate || q == total || rate == total) continue;
                yield return new(q, rate, total, anchor);
            }
        }
    }

    private static HashSet<string> CommonFooterAnchors(IReadOnlyList<Example> examples)
    {
        // There is no built-in vocabulary. Any repeated non-numeric anchor,
        // including a SKU, MOQ, package note, total, tax or any other label,
        // remains only a candidate; the total contradiction test chooses.
        HashSet<string>? commonAnchors = null;
        foreach (var example in examples)
        {
            // Skips as many leading grid rows as the example has parsed rows, then collects the
            // normalized cells that qualify as anchors. Sets from successive examples are
            // intersected.
            var exampleAnchors = example.Grid.Rows.Skip(example.Rows.Count)
                .SelectMany(row => row)
                .Select(Normalize)
                .Where(IsAnchor)
                .ToHashSet(StringComparer.Ordinal);
            if (commonAnchors is null) commonAnchors = exampleAnchors;
            else commonAnchors.IntersectWith(exampleAnchors);
        }
        // With no examples the result is an empty set, so no candidates are produced.
        return commonAnchors ?? [];
    }

    private static bool IsAnchor(string value)
    {
        var length = value.Length;
        // Qualifies text of 3 to 64 characters that contains a letter and does not parse as an
        // amount. For example, "total" qualifies, but "ea" and "12.50" do not.
        return length is >= 3 and <= 64 && value.Any(char.IsLetter) &&
            LayoutTableMapper.AsAmount(value) is null;
    }

    private static Evaluation Evaluate(Candidate candidate, Example example)
    {
        // A footer anchor is selected only when it occurs in exactly one row,
        // which must follow the rows whose count the caller parsed.
        var anchors = example.Grid.Rows
            .Select((cells, index) => (Cells: cells, Index: index))
            .Where(entry => entry.Cells.Count(cell => Normalize(cell).Equals(
                candidate.FooterAnchor, StringComparison.Ordinal)) == 1)
            .ToList();
        // A missing or repeated anchor counts as one contradiction, which removes the candidate in
        // Survivors.
        if (anchors.Count != 1) return new(0, 0, 1);
        var bodyStart = anchors[0].Index - example.Rows.Count;
        if (bodyStart < 0) return new(0, 0, 1);

        var supporting = 0;
        var refused = 0;
        var contradictions = 0;
        for (var row = 0; row < example.Rows.Count; row++)
        {
            // Parsed row i pairs with the grid row at bodyStart + i, so the body is assumed to end
            // directly above the anchor.
            var cells = example.Grid.Rows[bodyStart + row];
            // A row too short for the candidate's offsets counts as a contradiction, not as a
            // refusal.
            if (!TryRoleIndexes(candidate, cells.Count, out var quantity, out var unitPrice,
                out var amount))
            {
                contradictions++;
                continue;
            }
            // Cells that do not parse or do not balance are refused. Refusals are neutral and only
            // tallied.
            if (LayoutTableMapper.AsAmount(cells[quantity]) is not { } candidateQuantity ||
                LayoutTableMapper.AsAmount(cells[unitPrice]) is not { } candidateRate ||
                LayoutTableMapper.AsAmount(cells[amount]) is not { } candidateTotal ||
                !Balances(candidateQuantity, candidateRate, candidateTotal))
            {
                refused++;
                continue;
            }

            var printed = example.Rows[row];
            // A balanced printed row must equal the parsed row in all three values to support the
            // candidate. For example, printed 2, 5.00, 10.00 against parsed 2, 5, 10 supports it.
            // Any difference is a contradiction.
            if (printed.Quantity == candidateQuantity && printed.UnitPrice == candidateRate &&
                printed.Amount == candidateTotal)
            {
                supporting++;
            }
            else
            {
                contradictions++;
            }
        }
        return new(supporting, refused, contradictions);
    }

    private static bool TryRoleIndexes(
        NumericMap map,
        int count,
        out int quantity,
        out int unitPrice,
        out int amount) =>
        TryRoleIndexes(new Candidate(map.QuantityFromRight, map.UnitPriceFromRight,
            map.AmountFromRight, map.FooterAnchor), count, out quantity, out unitPrice, out amount);

    private static bool TryRoleIndexes(
        Candidate map,
        int count,
        out int quantity,
        out int unitPrice,
        out int amount)
    {
        // Offsets count from the right edge. For example, five cells with offsets 3, 2 and 1 give
        // indexes 2, 3 and 4. An offset of 0 or one larger than the count falls out of range and
        // fails.
        quantity = count - map.QuantityFromRight;
        unitPrice = count - map.UnitPriceFromRight;
        amount = count - map.AmountFromRight;
        return quantity >= 0 && unitPrice >= 0 && amount >= 0 && quantity < count &&
            unitPrice < count && amount < count && quantity != unitPrice &&
            quantity != amount && unitPrice != amount;
    }

    private static bool Balances(decimal quantity, decimal unitPrice, decimal amount)
    {
        // Zero amounts remain valid without a vocabulary rule.
        try
        {
            // The absolute tolerance is 0.011. For example, 3 × 3.33 = 9.99 against 10.00 differs
            // by 0.01 and passes. A decimal multiplication that overflows counts as not balancing.
            return Math.Abs(quantity * unitPrice - amount) <= 0.011m;
        }
        catch (OverflowException)
        {
            return false;
        }
    }

    private static double DescriptionAlignmentScore(string printed, string model)
    {
        // An empty side scores 0, and identical text scores 1.
        if (printed.Length == 0 || model.Length == 0) return 0;
        if (printed.Equals(model, StringComparison.Ordinal)) return 1;
        // Whole-word containment scores the ratio of the shorter length to the longer. For
        // example, "widget" (6) inside "blue widget" (11) scores about 0.545. Text with no
        // containment scores 0.
        return (ContainsPhrase(printed, model) || ContainsPhrase(model, printed))
            ? Math.Min(printed.Length, model.Length) / (double)Math.Max(printed.Length, model.Length)
            : 0;
    }

    /// <summary>
    /// Padding with spaces makes the match respect word boundaries, so "widget" is not found inside
    /// "widgets".
    /// </summary>
    private static bool ContainsPhrase(string value, string phrase) =>
        (" " + value + " ").Contains(" " + phrase + " ", StringComparison.Ordinal);

    internal static string NormalizeForMatching(string value) => Normalize(value);

    private static string Normalize(string value)
    {
        // Maps the Unicode hyphen and dash variants and the minus sign to an ASCII hyphen.
        var ascii = value
            .Replace('\u2010', '-')
            .Replace('\u2011', '-')
            .Replace('\u2012', '-')
            .Replace('\u2013', '-')
            .Replace('\u2014', '-')
            .Replace('\u2212', '-');
        return string.Join(' ', ascii.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries))
            .ToLower(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Offsets count columns from the right edge: 1 is the last column. SupportingRows and
    /// RefusedRows are summed over all learning documents, and the renderer defaults to the plain
    /// reader.
    /// </summary>
    public sealed record NumericMap(
        string LayoutId,
        int QuantityFromRight,
        int UnitPriceFromRight,
        int AmountFromRight,
        string FooterAnchor,
        int BuiltFromDocuments,
        int SupportingRows,
        int RefusedRows,
        IReadOnlyList<NumericMapEvidence>? Evidence = null)
    { public int GridRendererVersion { get; init; } = RendererVersion; }
    public sealed record NumericMapEvidence(
        string DocumentId,
        int SupportingRows,
        int RefusedRows);
    public sealed record Example(
        TableGrid Grid,
        IReadOnlyList<LayoutTableMapper.MappedRow> Rows,
        string DocumentId = "");
    /// <summary>
    /// ChangedRows counts the rows whose numbers were replaced or freshly built.
    /// </summary>
    public sealed record Recovery(IReadOnlyList<SemanticLineItem> Rows, int ChangedRows);
    /// <summary>
    /// Stores a copy of the map's roles and anchor at planning time, together with the grid.
    /// ExpectedRows is the body row count that the description read must return.
    /// </summary>
    internal sealed record DescriptionReadPlan(
        string LayoutId,
        int QuantityFromRight,
        int UnitPriceFromRight,
        int AmountFromRight,
        string FooterAnchor,
        TableGrid Grid,
        int ExpectedRows,
        string RenderedRows);
    /// <summary>
    /// RowIds align index by index with the body rows. RenderedRows prefixes each row with its id
    /// instead of a row number.
    /// </summary>
    internal sealed record IndexedDescriptionReadPlan(
        DescriptionReadPlan Body,
        IReadOnlyList<string> RowIds,
        string RenderedRows);
    /// <summary>
    /// Holds a printed row with its role indexes resolved for that row's own cell count, plus the
    /// normalized non-role description.
    /// </summary>
    internal sealed record AlignedPrintedRow(
        IReadOnlyList<string> Cells,
        int QuantityIndex,
        int UnitPriceIndex,
        int AmountIndex,
        string Description);
    private sealed record Candidate(
        int QuantityFromRight,
        int UnitPriceFromRight,
        int AmountFromRight,
        string FooterAnchor);
    /// <summary>
    /// Contradictions disqualify a candidate, while refused rows are only recorded as evidence.
    /// </summary>
    private sealed record Evaluation(int SupportingRows, int RefusedRows, int Contradictions);
}
