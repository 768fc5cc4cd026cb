/*
 * Reconciles several focused OCR readings of one line-item table window against line items that
 * were already extracted. BuildFocusedWindowReading picks the most complete candidate as the
 * page-wide reading. It groups the other candidates by identity and merges each identity's
 * repeated readings cell by cell, keeping a number only where they agree. When numeric consensus
 * is required, each quantity, unit price and amount comes from SelectConsensusNumericCell. That
 * method accepts a value only when at least two distinct identities agree with a strict lead, and
 * otherwise falls back to a reading that witnesses the original value.
 * SelectConsensusFocusedTextCell applies the same kind of vote to item or description text.
 */
using System.Security.Cryptography;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline : IDisposable
{
    private static FocusedWindowReading? BuildFocusedWindowReading(
        FocusedLineItemWindow window,
        IReadOnlyList<FocusedOcrCandidate> candidates,
        IReadOnlyList<SemanticLineItem> original,
        int originalOffset,
        bool requiresNumericConsensus,
        IReadOnlyList<bool>? externallyProvedRowIdentities = null,
        IReadOnlyList<bool>? externallyProvedNumericChanges = null)
    {
        // Empty input returns null here, before SelectBestFocusedLineItemReading, which would
        // throw on an empty list.
        if (candidates.Count == 0)
        {
            return null;
        }

        var pageWide = SelectBestFocusedLineItemReading(window, candidates);
        var pageWideRows = BuildDirectPrintedRows(window, pageWide.Page);
        // Only materially distinct identities vote, and views sharing an identity are merged
        // first, so one identity counts once however many times it was read. Each identity gets
        // two merged row sets: direct rows with original fallback allowed, and separator-repair
        // rows.
        var candidateRows = candidates
            .Where(candidate => OcrContract.IsMateriallyDistinctFocusedCandidate(candidate.Identity))
            .GroupBy(candidate => candidate.Identity, StringComparer.Ordinal)
            .Select(group =>
            {
                var views = group.ToList();
                return new FocusedCandidateRows(
                    group.Key,
                    MergeSameIdentityCandidateRows(
                        window.BodyRows.Count,
                        views.Select(candidate => BuildDirectPrintedRows(window, candidate.Page, allowOriginalFallback: true)).ToList()),
                    MergeSameIdentityCandidateRows(
                        window.BodyRows.Count,
                        views.Select(candidate => BuildSeparatorRepairRows(window, candidate.Page)).ToList()));
            })
            .ToList();
        // Descriptions are read from the window's own page lines, not from the selected
        // candidate's page.
        var pageWideDescriptions = window.BodyRows
            .Select(row => DirectTextCell(row, window.Page.Lines, window.Header, FocusedColumn.Description))
            .ToList();
        var structuralAnchorOnlyRows = window.StructuralAnchorOnlyRows;
        // The per-row flag lists must line up with the page-wide rows index for index; a length
        // mismatch rejects the whole window rather than misaligning flags.
        if (structuralAnchorOnlyRows is not null && structuralAnchorOnlyRows.Count != pageWideRows.Count)
        {
            return null;
        }
        if (externallyProvedRowIdentities is not null && externallyProvedRowIdentities.Count != pageWideRows.Count)
        {
            return null;
        }
        if (externallyProvedNumericChanges is not null &&
            externallyProvedNumericChanges.Count != pageWideRows.Count)
        {
            return null;
        }
        // A row's identity is proved when original[originalOffset + rowIndex] exists, the row is
        // not anchor-only, and both descriptions are equal after CollapseForAgreement; with offset
        // 3, row 1 is compared with original[4]. Caller-supplied flags replace this test entirely.
        var rowIdentitiesProved = externallyProvedRowIdentities is null
            ? Enumerable.Range(0, pageWideRows.Count)
                .Select(rowIndex =>
                {
                    var originalIndex = originalOffset + rowIndex;
                    return originalIndex >= 0
                           && originalIndex < original.Count
                           && (structuralAnchorOnlyRows is null || !structuralAnchorOnlyRows[rowIndex])
                           && pageWideDescriptions[rowIndex] is { } pageWideDescription
                           && !string.IsNullOrWhiteSpace(original[originalIndex].Description)
                           && CollapseForAgreement(original[originalIndex].Description)
                           == CollapseForAgreement(pageWideDescription.Text);
                })
                .ToList()
            : externallyProvedRowIdentities.ToList();
        // Without numeric consensus, the page-wide rows are returned unchanged, with only the
        // identity flags attached.
        if (!requiresNumericConsensus)
        {
            return new FocusedWindowReading(window, pageWide, pageWideRows, candidateRows, rowIdentitiesProved);
        }

        // Consensus needs at least two identities to vote, and every body row must map to an
        // original item; for example, offset 5 with 4 body rows needs original.Count of at least
        // 9.
        if (candidateRows.Count < 2 ||
            originalOffset < 0 ||
            originalOffset + window.BodyRows.Count > original.Count)
        {
            return null;
        }

        var rows = new List<FocusedPrintedRow>(pageWideRows.Count);
        for (var rowIndex = 0; rowIndex < pageWideRows.Count; rowIndex++)
        {
            var pageWideRow = pageWideRows[rowIndex];
            var originalRow = original[originalOffset + rowIndex];
            var pageWideDescription = pageWideDescriptions[rowIndex];
            var rowIdentityProved = rowIdentitiesProved[rowIndex];
            // Caller-proved numeric changes take precedence; otherwise a number may move away from
            // the original only on rows whose identity is proved.
            var mayChange = externallyProvedNumericChanges is not null
                ? externallyProvedNumericChanges[rowIndex]
                : rowIdentityProved;
            var quantity = SelectConsensusNumericCell(
                candidateRows,
                rowIndex,
                candidate => candidate.Quantity,
                originalRow.Quantity,
                pageWideRow.Quantity,
                mayChange);
            var unitPrice = SelectConsensusNumericCell(
                candidateRows,
                rowIndex,
                candidate => candidate.UnitPrice,
                originalRow.UnitPrice,
                pageWideRow.UnitPrice,
                mayChange);
            var amount = SelectConsensusNumericCell(
                candidateRows,
                rowIndex,
                candidate => candidate.Amount,
                originalRow.Amount,
                pageWideRow.Amount,
                mayChange);
            // The window's direct description replaces the page-wide one only on proved rows;
            // every other field of the page-wide row is kept apart from the three numbers.
            rows.Add(pageWideRow with
            {
                Description = rowIdentityProved && pageWideDescription is not null
                    ? pageWideDescription
                    : pageWideRow.Description,
                Quantity = quantity,
                UnitPrice = unitPrice,
                Amount = amount
            });
        }

        return new FocusedWindowReading(window, pageWide, rows, candidateRows, rowIdentitiesProved);
    }

    /// <summary>
    /// Builds one merged row per body row from all acquisitions of a single identity; the first two
    /// row values are null, so these rows feed only the numeric voting.
    /// </summary>
    private static IReadOnlyList<FocusedPrintedRow> MergeSameIdentityCandidateRows(
        int rowCount,
        IReadOnlyList<IReadOnlyList<FocusedPrintedRow>> acquisitions)
    {
        var rows = new List<FocusedPrintedRow>(rowCount);
        for (var rowIndex = 0; rowIndex < rowCount; rowIndex++)
        {
            rows.Add(new FocusedPrintedRow(
                null,
                null,
                MergeSameIdentityNumericCell(acquisitions, rowIndex, row => row.Quantity),
                MergeSameIdentityNumericCell(acquisitions, rowIndex, row => row.UnitPrice),
                MergeSameIdentityNumericCell(acquisitions, rowIndex, row => row.Amount)));
        }

        return rows;
    }

    private static DirectPrintedCell? MergeSameIdentityNumericCell(
        IReadOnlyList<IReadOnlyList<FocusedPrintedRow>> acquisitions,
        int rowIndex,
        Func<FocusedPrintedRow, DirectPrintedCell?> select)
    {
        // An acquisition that is too short for rowIndex, or lacks the cell, is skipped rather than
        // counted as a disagreement.
        var cells = acquisitions
            .Where(rows => rowIndex < rows.Count && select(rows[rowIndex]) is not null)
            .Select(rows => select(rows[rowIndex])!)
            .ToList();
        // Zero readings and two different numbers both give null: readings 3 and 3 give the more
        // confident 3, while 3 and 8 give null.
        if (cells.Select(cell => cell.Number).Distinct().ToList().Count != 1)
        {
            return null;
        }

        // OrderByDescending is stable, so at equal confidence the earliest acquisition's cell is
        // kept.
        return cells.OrderByDescending(cell => cell.Evidence.Confidence).First();
    }

    private static DirectPrintedCell? SelectConsensusFocusedTextCell(
        FocusedLineItemWindow window,
        IReadOnlyList<FocusedOcrCandidate> candidates,
        int rowIndex,
        FocusedColumn column)
    {
        if (rowIndex < 0 || rowIndex >= window.BodyRows.Count)
        {
            return null;
        }

        // Each identity casts at most one vote; all its readable views must reduce to the same
        // non-empty ExactRowIdentityKey, otherwise it abstains.
        var groups = candidates
            .Where(candidate => OcrContract.IsMateriallyDistinctFocusedCandidate(candidate.Identity))
            .GroupBy(candidate => candidate.Identity, StringComparer.Ordinal)
            .Select(group =>
            {
                var cells = group
                    .Select(candidate => BuildDirectPrintedRows(window, candidate.Page, allowOriginalFallback: true)[rowIndex])
                    .Select(row => column == FocusedColumn.Item ? row.Item : row.Description)
                    .Where(cell => cell is not null && !string.IsNullOrWhiteSpace(cell.Text))
                    .Select(cell => cell!)
                    .ToList();
                var keys = cells
                    .Select(cell => ExactRowIdentityKey(cell.Text))
                    .Where(key => key.Length > 0)
                    .Distinct(StringComparer.Ordinal)
                    .ToList();
                if (keys.Count != 1)
                {
                    return null;
                }

                // The vote carries that identity's most confident cell whose key matches the
                // agreed key.
                return new
                {
                    Identity = group.Key,
                    Key = keys[0],
                    Cell = cells
                        .Where(cell => ExactRowIdentityKey(cell.Text) == keys[0])
                        .OrderByDescending(cell => cell.Evidence.Confidence)
                        .First()
                };
            })
            .Where(vote => vote is not null)
            .Select(vote => vote!)
            .GroupBy(vote => vote.Key, StringComparer.Ordinal)
            .Select(group => new
            {
                Count = group.Select(vote => vote.Identity).Distinct(StringComparer.Ordinal).Count(),
                Cell = group.First().Cell
            })
            .OrderByDescending(group => group.Count)
            .ToList();
        // The winner needs votes from at least two identities and a strict lead: counts 3 and 1
        // return the winner, while 2 and 2 return null. The returned cell is the first vote's cell
        // in the winning group.
        return groups.Count > 0 && groups[0].Count >= 2 && (groups.Count == 1 || groups[0].Count > groups[1].Count)
            ? groups[0].Cell
            : null;
    }

    /// <summary>
    /// A number is taken from the focused views when at least two materially
    /// different views agree on it and either the row may change or the
    /// agreed value equals the original. Otherwise the original value is kept
    /// only when a focused or whole-page reading witnesses it.
    /// </summary>
    private static DirectPrintedCell? SelectConsensusNumericCell(
        IReadOnlyList<FocusedCandidateRows> candidates,
        int rowIndex,
        Func<FocusedPrintedRow, DirectPrintedCell?> select,
        decimal? original,
        DirectPrintedCell? pageWideFallback,
        bool mayChange)
    {
        // Each identity contributes one read for this row if its merged rows reach rowIndex and
        // the selected cell is not null.
        var reads = candidates
            .Where(candidate => rowIndex < candidate.Rows.Count)
            .Select(candidate => (candidate.Identity, Cell: select(candidate.Rows[rowIndex])))
            .Where(read => read.Cell is not null)
            .Select(read => (read.Identity, Cell: read.Cell!))
            .ToList();
        // ThenBy on the value only fixes the order among equal counts; such a tie still fails the
        // strict-lead test below.
        var groups = reads
            .GroupBy(read => read.Cell.Number)
            .Select(group => new
            {
                Value = group.Key,
                Count = group.Select(read => read.Identity).Distinct(StringComparer.Ordinal).Count(),
                Cell = group.OrderByDescending(read => read.Cell.Evidence.Confidence).First().Cell
            })
            .OrderByDescending(group => group.Count)
            .ThenBy(group => group.Value)
            .ToList();
        // If identities A and B read 12 and C reads 21, then 12 wins 2 to 1. It is returned when
        // mayChange is true or the original is 12; otherwise control falls through to the witness
        // search.
        if (groups.Count > 0 &&
            groups[0].Count >= 2 &&
            (groups.Count == 1 || groups[0].Count > groups[1].Count) &&
            (mayChange || groups[0].Value == original))
        {
            return groups[0].Cell;
        }

        // A null original never equals a consensus value above, so a row that may not change and
        // has no original gets null.
        if (original is null)
        {
            return null;
        }

        // Without consensus, the original value is kept when any focused
        // reading witnesses it, preferring the most confident one; the
        // page-wide value is the last witness.
        var witnessed = reads
            .Where(read => read.Cell.Number == original)
            .OrderByDescending(read => read.Cell.Evidence.Confidence)
            .Select(read => read.Cell)
            .FirstOrDefault();
        if (witnessed is not null)
        {
            return witnessed;
        }

        // The page-wide cell is returned only when its number equals the original.
        return pageWideFallback?.Number == original ? pageWideFallback : null;
    }
    /// <summary>
    /// Scores each candidate's direct rows, built without original fallback, by complete rows
    /// first. Ties go to the candidate with more non-null description, quantity, unit price and
    /// amount cells (item is not counted), then to the earliest candidate in the list.
    /// </summary>
    internal static FocusedOcrCandidate SelectBestFocusedLineItemReading(
        FocusedLineItemWindow window,
        IReadOnlyList<FocusedOcrCandidate> candidates)
    {
        if (candidates.Count == 0)
        {
            // This method throws instead of returning null, so callers must pass at least one
            // candidate.
            throw new InvalidDataException("Focused table OCR returned no candidate readings.");
        }

        return candidates
            .Select((candidate, index) =>
            {
                var rows = BuildDirectPrintedRows(window, candidate.Page);
                var cells = rows.Sum(row => new object?[] { row.Description, row.Quantity, row.UnitPrice, row.Amount }.Count(cell => cell is not null));
                return new
                {
                    Candidate = candidate,
                    Index = index,
                    CompleteRows = rows.Count(row => row.IsComplete),
                    Cells = cells
                };
            })
            .OrderByDescending(result => result.CompleteRows)
            .ThenByDescending(result => result.Cells)
            .ThenBy(result => result.Index)
            .First()
            .Candidate;
    }
}
