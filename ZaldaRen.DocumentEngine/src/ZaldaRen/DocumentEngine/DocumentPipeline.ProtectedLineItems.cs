using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline : IDisposable
{
    // Explains why an optional table evidence layer was refused. The primary reading is kept, so this
    // only reports and changes nothing about the answer.
    private static void LogSupplementalTableRefusal(SupplementalTableDecision decision, string context)
    {
        if (!UnderstandingTraceEnabled || decision.Recovery is not null || decision.RejectionReason is null)
        {
            return;
        }

        EngineLog.Write($"Optional table evidence gate refused {EngineLogTerm.Word(context)} with {EngineLogTerm.Word(decision.RejectionReason)}; current rows {decision.CurrentRowCount}, proposed rows {decision.ProposedRowCount}, eligible rows {decision.EligibleRowCount}, refused rows {decision.RefusedRowCount}. The primary reading was kept.");
    }

    private static IReadOnlyDictionary<int, int> ProtectedLineItemPages(LineItemRecoveryEvidence? recovery, int rowCount, IReadOnlyList<PageResult> pages)
    {
        // Without protected indexes nothing is protected, and pages is never consulted.
        if (recovery?.ProtectedPhysicalRowIndexes is not { Count: > 0 })
        {
            return new Dictionary<int, int>();
        }

        List<LineItemRecoveryPageEvidence> sources =
        [
            new(recovery.PageNumber, recovery.BodyRegion, recovery.Page, recovery.PrintedRowCount)
        ];
        if (recovery.AdditionalPages is not null)
        {
            sources.AddRange(recovery.AdditionalPages);
        }

        Dictionary<int, int> physicalPages = new();
        int offset = 0;
        bool complete = true;
        foreach (LineItemRecoveryPageEvidence source in sources)
        {
            // A page with no printed rows, or one that would run past rowCount, leaves the mapping
            // incomplete. Rows mapped before the break keep their pages.
            if (source.PrintedRowCount <= 0 || offset + source.PrintedRowCount > rowCount)
            {
                complete = false;
                break;
            }

            for (int row = 0; row < source.PrintedRowCount; row++)
            {
                physicalPages[offset + row] = source.PageNumber;
            }

            offset += source.PrintedRowCount;
        }

        // The printed rows must add up to exactly rowCount. With pages of 3 and 2 rows, rowCount
        // must be 5.
        complete = complete && offset == rowCount;
        bool unique = recovery.ProtectedPhysicalRowIndexes.Count == recovery.ProtectedPhysicalRowIndexes.Distinct().Count() &&
            recovery.ProtectedPhysicalRowIndexes.All(index => index >= 0 && index < rowCount && physicalPages.ContainsKey(index));

        if (complete && unique)
        {
            // Only a complete, in-range, duplicate-free set of protected indexes is narrowed to
            // those rows. Each keeps the page its printed position falls on, counting the primary
            // page's rows first and then each additional page's rows in order.
            return recovery.ProtectedPhysicalRowIndexes.ToDictionary(index => index, index => physicalPages[index]);
        }

        // Otherwise every row becomes protected. A row past the mapped pages takes the first
        // page's number, or the recovery page when no pages are given. With 3 printed rows mapped
        // and rowCount 5, rows 3 and 4 take this fallback page.
        int fallbackPage = pages.FirstOrDefault()?.Number ?? recovery.PageNumber;
        return Enumerable.Range(0, rowCount).ToDictionary(
            index => index,
            index => physicalPages.GetValueOrDefault(index, fallbackPage));
    }

    // Profile-protected values supply only an exact bounded region. They are never invented or repaired here;
    // the region still passes the ordinary schema validator before an originally failed table can recover.
    private static LineItemRow ToProtectedLineItem(SemanticLineItem item, int index, int pageNumber)
    {
        return new LineItemRow(
            index + 1,
            item.Description ?? string.Empty,
            item.Quantity,
            item.UnitPrice,
            item.Amount,
            item.Confidence,
            LineItemBalances(item.Quantity, item.UnitPrice, item.Amount, item.Description),
            pageNumber,
            Array.Empty<int>(),
            false,
            item.Source,
            CellEvidence: null);
    }

    // One OCR line whose visible text is part of a longer letter group: "ntment" inside "Appointment"
    // is not an independent value. True only when every occurrence in the cited lines is interior to
    // a longer letter or digit group.
    private static bool HasOnlyPartialTokenSupport(IReadOnlyList<PageResult> pages, int pageNumber, IReadOnlyList<int> lineIndexes, string value)
    {
        string needle = Regex.Replace(value.Trim(), @"\s+", " ");
        // Values shorter than two characters, and unknown pages, are never reported as partial.
        if (needle.Length < 2)
        {
            return false;
        }

        PageResult? page = pages.FirstOrDefault(item => item.Number == pageNumber);
        if (page is null)
        {
            return false;
        }

        bool found = false;
        foreach (int lineIndex in lineIndexes)
        {
            if (lineIndex < 0 || lineIndex >= page.Lines.Count)
            {
                continue;
            }

            string text = Regex.Replace(page.Lines[lineIndex].Text, @"\s+", " ");
            int position = text.IndexOf(needle, StringComparison.OrdinalIgnoreCase);
            while (position >= 0)
            {
                int end = position + needle.Length;
                // A side counts as interior only when both the needle's edge character and the
                // neighbouring text character are letters or digits. A needle that starts or ends
                // with punctuation is therefore never interior on that side.
                bool leftInterior = position > 0 && char.IsLetterOrDigit(needle[0]) && char.IsLetterOrDigit(text[position - 1]);
                bool rightInterior = end < text.Length && char.IsLetterOrDigit(needle[^1]) && char.IsLetterOrDigit(text[end]);
                // One standalone occurrence anywhere in the cited lines is enough to deny
                // partial-only support.
                if (!leftInterior && !rightInterior)
                {
                    return false;
                }

                found = true;
                // Advancing by one rather than by the needle's length also finds overlapping
                // occurrences.
                position = text.IndexOf(needle, position + 1, StringComparison.OrdinalIgnoreCase);
            }
        }

        return found;
    }

    // How well do the cited visible lines correspond to this value? A value found verbatim in the cited
    // text counts fully; one found only after dropping case, spacing and punctuation counts slightly less;
    // otherwise the longest shared run of letters and digits decides. The result is scaled by the weakest
    // cited line's OCR confidence. A value that cannot be located at all gets a low fixed score.
    internal static double GroundedConfidence(IReadOnlyList<PageResult> pages, int pageNumber, IReadOnlyList<int> lineIndexes, string value)
    {
        PageResult? page = pages.FirstOrDefault(item => item.Number == pageNumber);
        if (page is null || lineIndexes.Count == 0 || string.IsNullOrWhiteSpace(value))
        {
            return 0.35; // named but not locatable
        }

        double reading = 1.0;
        List<string> corpus = [];
        foreach (int lineIndex in lineIndexes)
        {
            if (lineIndex >= 0 && lineIndex < page.Lines.Count)
            {
                // Out-of-range indexes are skipped, so neither their text nor their confidence
                // counts.
                reading = Math.Min(reading, page.Lines[lineIndex].Confidence);
                corpus.Add(page.Lines[lineIndex].Text);
            }
        }

        if (corpus.Count == 0)
        {
            // Every cited index was out of range, so nothing is locatable.
            return 0.35; // same as unlocatable above
        }

        string visibleText = string.Join(" ", corpus);
        double correspondence;
        if (visibleText.Contains(value, StringComparison.OrdinalIgnoreCase))
        {
            correspondence = 1.0;
        }
        else
        {
            string needle = CollapseForAgreement(value);
            if (needle.Length == 0)
            {
                // A value with no letters or digits, such as "--", cannot be compared after
                // collapsing and takes the floor score.
                correspondence = 0.62;
            }
            else
            {
                // Adjacent glyphs OCR differently per call, merging words into one token and letters apart
                // into several ("Cos-tUPP" vs "Cost up pp"; "BHTSC" vs "BH TS C"), so compare the
                // letters and digits only.
                string haystack = CollapseForAgreement(visibleText);
                correspondence = haystack.Contains(needle, StringComparison.Ordinal)
                    ? 0.95
                    : 0.62 + (0.33 * (LongestCommonRun(needle, haystack) / (double)needle.Length));
            }
        }

        // The score always falls within 0.5 to 0.95. It rises above 0.5 only in proportion to
        // DoubtedValueConfidence, the weakest line's reading and the correspondence.
        return Math.Clamp(0.5 + (DoubtedValueConfidence * reading * correspondence), 0.5, 0.95);
    }

    internal static string CollapseForAgreement(string text) => new([.. text.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant)]);

    // Longest common substring, computed row by row keeping only the previous row. The evidence is capped
    // at 800 characters so the cost stays bounded.
    private static int LongestCommonRun(string value, string evidence)
    {
        if (value.Length == 0 || evidence.Length == 0)
        {
            return 0;
        }

        if (evidence.Length > 800)
        {
            // Only the first 800 characters take part. A run lying wholly after that point is
            // missed.
            evidence = evidence[..800];
        }

        int[] previous = new int[evidence.Length + 1];
        int longest = 0;
        foreach (char c in value)
        {
            // A fresh row each pass keeps unmatched cells at zero, which breaks runs.
            int[] row = new int[evidence.Length + 1];
            for (int j = 1; j <= evidence.Length; j++)
            {
                if (c == evidence[j - 1])
                {
                    // row[j] is the length of the common run ending at value's current character
                    // and evidence[j-1]. It extends the diagonal from the previous row.
                    longest = Math.Max(longest, row[j] = previous[j - 1] + 1);
                }
            }

            previous = row;
        }

        return longest;
    }

    internal static LineItemRow ToLineItem(SemanticLineItem item, int index, IReadOnlyList<PageResult> pages) =>
        ToLineItem(item, index, LineItemGrounding.For(pages, CancellationToken.None));

    private static LineItemRow ToLineItem(SemanticLineItem item, int index, LineItemGrounding grounding, LineItemGrounding? citationWindow = null)
    {
        IReadOnlyList<PageResult> pages = grounding.Pages;
        LineItemGrounding projectionWindow = citationWindow ?? grounding;
        bool protectedNumericRecovery = LayoutNumericTableMapper.IsNumericRecoverySource(item.Source);
        SemanticLineItem original = item;
        // Two independent read passes sometimes disagree about which column a number came off. Projection
        // maps element values by column header, so a row whose cells cannot be supported is realigned
        // before it is cited.
        (SemanticLineItem Item, LineItemCellEvidence? VerifiedCells) alignment = protectedNumericRecovery
            ? (item, ExactNumericRecoveryEvidence(item, grounding))
            : RemoveUnsupportedAmountOnlyExpenseCellsWithEvidence(item, grounding) ??
                AlignLineItemColumnsWithEvidence(item, grounding);
        item = alignment.Item;
        (int PageNumber, IReadOnlyList<int> LineIndexes) grounded = alignment.VerifiedCells is not null || protectedNumericRecovery
            ? (pages.FirstOrDefault()?.Number ?? 1, [])
            : FindEvidenceWithFallback(
            projectionWindow.Pages, item.EvidenceText, item.Description, item.Amount?.ToString(CultureInfo.InvariantCulture));
        if (grounded.LineIndexes.Count == 0 && citationWindow is not null)
        {
            // A semantic value can be a normalized phrase while the current page carries compact header
            // letters. Keep its page but do not select unrelated current-page lines as citations.
            grounded = (pages.FirstOrDefault()?.Number ?? 1, []);
        }

        (int PageNumber, IReadOnlyList<int> LineIndexes) textGrounded = grounded;

        // The stated evidenceText does not localize repaired values enough for the proof validator's
        // exact per-line membership check. Cite the cells' own lines instead when they can be found.
        LineItemCellEvidence? cellEvidence = alignment.VerifiedCells;
        // Header-proved partial citations are tried first, then exact ones, then uniquely exact
        // partial ones. The first one found wins.
        cellEvidence ??= protectedNumericRecovery ? null :
            FindHeaderProvedPartialLineItemCellCitations(item, projectionWindow) ??
            FindExactLineItemCellCitations(item, grounding) ??
            FindUniqueExactPartialLineItemCellCitations(item, projectionWindow);
        // A protected numeric row without verified cells must cite nothing. This drops any lines a
        // text search might have added.
        if (cellEvidence is null && protectedNumericRecovery)
        {
            grounded = (pages.FirstOrDefault()?.Number ?? 1, []);
        }
        else if (cellEvidence is not null)
        {
            grounded = (
                cellEvidence.PageNumber,
                cellEvidence.DescriptionLineIndexes
                    .Concat(cellEvidence.QuantityLineIndexes)
                    .Concat(cellEvidence.UnitPriceLineIndexes)
                    .Concat(cellEvidence.AmountLineIndexes)
                    .Distinct().Order().ToList());
        }

        // Cell citations found only by the search above keep the standing the text evidence earned.
        IReadOnlyList<int> confidenceLines = alignment.VerifiedCells is null && cellEvidence is not null && !protectedNumericRecovery
            ? textGrounded.LineIndexes
            : grounded.LineIndexes;

        bool authoritativeSource = (original.Source ?? "").StartsWith("table-rule:", StringComparison.Ordinal);
        // Because && binds tighter than ||, a table-rule row counts as balancing when alignment
        // left its numbers unchanged, whether or not the arithmetic holds.
        bool balances = authoritativeSource && (item.Quantity, item.UnitPrice, item.Amount) ==
            (original.Quantity, original.UnitPrice, original.Amount) ||
            LineItemBalances(item.Quantity, item.UnitPrice, item.Amount, item.Description);
        // Rows without any cited line are capped below one half.
        return new LineItemRow(
            index + 1,
            item.Description ?? string.Empty,
            item.Quantity,
            item.UnitPrice,
            item.Amount,
            confidenceLines.Count == 0 ? Math.Min(item.Confidence, 0.49) : item.Confidence,
            balances,
            grounded.PageNumber,
            grounded.LineIndexes,
            false,
            item.Source ?? "semantic-reader",
            cellEvidence) { LearningExperimentId = item.LearningExperimentId };
    }

    // Merges rows that are the same printed row read twice, keeping the preferred reading and renumbering
    // the rows that remain.
    internal static IReadOnlyList<LineItemRow> SuppressSamePhysicalLineItemDuplicates(IReadOnlyList<LineItemRow> rows)
    {
        return SuppressSamePhysicalLineItemDuplicates(rows, new HashSet<int>()).Rows;
    }

    private static (IReadOnlyList<LineItemRow> Rows, IReadOnlySet<int> ProtectedIndexes) SuppressSamePhysicalLineItemDuplicates(
        IReadOnlyList<LineItemRow> rows,
        IReadOnlySet<int> protectedIndexes)
    {
        if (rows.Count < 2)
        {
            return (rows, protectedIndexes);
        }

        List<(LineItemRow Row, bool Protected)> kept = new(rows.Count);
        bool changed = false;
        for (int index = 0; index < rows.Count; index++)
        {
            LineItemRow row = rows[index];
            bool isProtected = protectedIndexes.Contains(index);
            // Protected rows are never merged, either into a row already kept or as the target of
            // a later row.
            int keptIndex = isProtected
                ? -1
                : kept.FindIndex(candidate => !candidate.Protected && SamePhysicalLineItemRow(candidate.Row, row));
            if (keptIndex < 0)
            {
                kept.Add((row, isProtected));
                continue;
            }

            // A merged entry is marked unprotected. Only unprotected rows reach this point, so the
            // mark is always false here.
            kept[keptIndex] = (PreferSamePhysicalLineItemRow(kept[keptIndex].Row, row), false);
            changed = true;
        }

        // When nothing merged, the original list and set are returned as they are. Row numbers are
        // then left untouched.
        if (!changed)
        {
            return (rows, protectedIndexes);
        }

        List<LineItemRow> reindexed = kept.Select((entry, index) =>
            entry.Row.RowNumber == index + 1
                ? entry.Row
                : entry.Row with { RowNumber = index + 1 }).ToList();
        // Protected indexes are re-expressed as positions in the shortened list.
        HashSet<int> reindexedProtected = kept
            .Select((entry, index) => (entry.Protected, index))
            .Where(entry => entry.Protected)
            .Select(entry => entry.index)
            .ToHashSet();
        return (reindexed, reindexedProtected);
    }

    // Re-grounds each semantic line item of a two-page read against those pages and folds rows that are
    // the same printed row. Returns null when the read does not qualify, when more than one duplicate was
    // folded, or when nothing changed.
    internal static SemanticExtractionResult? ProjectGroundedLineItemsForFocusedRecovery(
        IReadOnlyList<PageResult> pages,
        IReadOnlyList<DocumentTypeSchema> documentTypes,
        SemanticExtractionResult first,
        out int groundedCellChanges)
    {
        groundedCellChanges = 0;
        IReadOnlyList<SemanticLineItem> rawLineItems = first.Extraction.LineItems;
        // Only reads of exactly two distinct pages qualify. They must have no recovery and no read
        // issue, and hold 4 to 95 raw rows.
        if (pages.Count != 2 ||
            pages.Select(page => page.Number).Distinct().Count() != pages.Count ||
            first.LineItemRecovery is not null ||
            first.LineItemReadIssue is not null ||
            rawLineItems.Count is < 4 or >= 96)
        {
            return null;
        }

        DocumentTypeSchema? type = documentTypes.FirstOrDefault(item =>
            item.Name.Equals(first.Extraction.DocumentType.Value, StringComparison.OrdinalIgnoreCase));
        if (type is null || !type.Fields.Any(field => field.Kind.Equals(
            "line-items",
            StringComparison.OrdinalIgnoreCase)))
        {
            return null;
        }

        List<(SemanticLineItem Item, LineItemRow Grounded)> tolerated = new(rawLineItems.Count);
        int receiptDuplicates = 0;
        for (int index = 0; index < rawLineItems.Count; index++)
        {
            SemanticLineItem candidateItem = rawLineItems[index];
            // Grounding uses both pages. Its result feeds the row that is returned, so changes
            // made by alignment come back as the semantic values.
            LineItemRow grounded = ToLineItem(candidateItem, index, pages);

            SemanticLineItem projected = candidateItem with
            {
                Description = grounded.Description,
                Quantity = grounded.Quantity,
                UnitPrice = grounded.UnitPrice,
                Amount = grounded.Amount,
                Confidence = grounded.Confidence,
                Source = grounded.Source
            };
            bool[] changes =
            [
                candidateItem.Description != projected.Description,
                candidateItem.Quantity != projected.Quantity,
                candidateItem.UnitPrice != projected.UnitPrice,
                candidateItem.Amount != projected.Amount
            ];
            // Counts changed cells before duplicate folding, so cells of a row later folded away
            // still count.
            groundedCellChanges += changes.Count(changed => changed);

            int existing = tolerated.FindIndex(candidate => SamePhysicalLineItemRow(candidate.Grounded, grounded));
            if (existing < 0)
            {
                tolerated.Add((projected, grounded));
            }
            else if (ReferenceEquals(PreferSamePhysicalLineItemRow(tolerated[existing].Grounded, grounded), grounded))
            {
                tolerated[existing] = (projected, grounded);
                receiptDuplicates++;
            }
            else
            {
                receiptDuplicates++;
            }
        }

        // More than one folded duplicate is not trusted.
        if (receiptDuplicates > 1)
        {
            return null;
        }

        // Nothing changed: leave callers and their counters as they were.
        if (receiptDuplicates == 0 && groundedCellChanges == 0)
        {
            return null;
        }

        return first with
        {
            Extraction = first.Extraction with
            {
                LineItems = tolerated.Select(candidate => candidate.Item).ToList()
            }
        };
    }

    // Same printed row only: equal quantity, unit price and amount on the same page, and both rows cite
    // the same lines for every cell.
    private static bool SamePhysicalLineItemRow(LineItemRow left, LineItemRow right)
    {
        // Rows with any missing number never match, so incomplete rows are never folded.
        if (left.Quantity is not { } leftQuantity ||
            left.UnitPrice is not { } leftUnitPrice ||
            left.Amount is not { } leftAmount ||
            right.Quantity is not { } rightQuantity ||
            right.UnitPrice is not { } rightUnitPrice ||
            right.Amount is not { } rightAmount ||
            decimal.Compare(leftQuantity, rightQuantity) != 0 ||
            decimal.Compare(leftUnitPrice, rightUnitPrice) != 0 ||
            decimal.Compare(leftAmount, rightAmount) != 0)
        {
            return false;
        }

        // Cell evidence must lie on the row's own page. Rows without cell evidence never match.
        if (left.PageNumber <= 0 ||
            left.PageNumber != right.PageNumber ||
            left.CellEvidence is not { } leftEvidence ||
            right.CellEvidence is not { } rightEvidence ||
            leftEvidence.PageNumber != left.PageNumber ||
            rightEvidence.PageNumber != right.PageNumber)
        {
            return false;
        }

        // Equal money alone is a coincidence on many invoices; the cited lines bind a row to its own place.
        return !string.IsNullOrWhiteSpace(left.Description) &&
            !string.IsNullOrWhiteSpace(right.Description) &&
            SameNonemptyCitationSet(leftEvidence.DescriptionLineIndexes, rightEvidence.DescriptionLineIndexes) &&
            SameNonemptyCitationSet(leftEvidence.QuantityLineIndexes, rightEvidence.QuantityLineIndexes) &&
            SameNonemptyCitationSet(leftEvidence.UnitPriceLineIndexes, rightEvidence.UnitPriceLineIndexes) &&
            SameNonemptyCitationSet(leftEvidence.AmountLineIndexes, rightEvidence.AmountLineIndexes);
    }

    private static bool SameNonemptyCitationSet(IReadOnlyList<int> left, IReadOnlyList<int> right)
    {
        // An empty citation on either side is treated as unequal even when both are empty.
        if (left.Count == 0 || right.Count == 0)
        {
            return false;
        }

        return left.Distinct().Order().SequenceEqual(right.Distinct().Order());
    }

    private static LineItemRow PreferSamePhysicalLineItemRow(LineItemRow left, LineItemRow right)
    {
        // A verified reading always wins. Next a description without the item code beats one with
        // it, and then higher confidence wins. Ties keep left, the earlier row.
        if (left.Verified != right.Verified)
        {
            return left.Verified ? left : right;
        }

        if (DescriptionDropsLeadingItemCode(left.Description, right.Description))
        {
            return right;
        }

        if (DescriptionDropsLeadingItemCode(right.Description, left.Description))
        {
            return left;
        }

        return right.Confidence > left.Confidence ? right : left;
    }

    // True when the longer description is the shorter one preceded by an item code: 2-4 upper-case
    // letters, a dash, then 1-3 upper-case letters or digits. The code-free label is then preferred.
    private static bool DescriptionDropsLeadingItemCode(string longer, string shorter)
    {
        longer = longer.Trim();
        shorter = shorter.Trim();
        if (longer.Length <= shorter.Length || shorter.Length == 0)
        {
            return false;
        }

        int space = longer.IndexOfAny([' ', '\t']);
        // The code must end at the first space or tab, between index 2 and 15.
        if (space is < 2 or > 15)
        {
            return false;
        }

        string[] parts = longer[..space].Split('-');
        // Exactly one dash is allowed. "AB-12 Widget" qualifies against "Widget", and "ab-12
        // Widget" does not.
        if (parts is not [{ } letters, { } numeric] ||
            letters.Length is < 2 or > 4 ||
            numeric.Length is < 1 or > 3 ||
            letters.Any(character => !char.IsUpper(character)) ||
            numeric.Any(character => !char.IsUpper(character) && !char.IsDigit(character)))
        {
            return false;
        }

        // The remainder is compared on letters and digits only, ignoring case and punctuation.
        return CollapseForAgreement(longer[(space + 1)..]).Equals(CollapseForAgreement(shorter), StringComparison.Ordinal);
    }

    // Re-points field evidence from an older page reading to a newer one.
    internal static IReadOnlyList<FieldResult> RemapFieldEvidence(
        IReadOnlyList<PageResult> olderPages,
        IReadOnlyList<PageResult> newerPages,
        IReadOnlyList<FieldResult> fields)
    {
        // An empty field list returns the same instance without building a remapper.
        if (fields.Count == 0)
        {
            return fields;
        }

        EvidenceIndexRemapper remapper = EvidenceIndexRemapper.Between(olderPages, newerPages);
        return fields.Select(remapper.Remap).ToList();
    }

    internal static LineItemCellEvidence? FindHeaderProvedPartialLineItemCellCitations(
        SemanticLineItem item,
        IReadOnlyList<PageResult> pages) => FindHeaderProvedPartialLineItemCellCitations(
            item,
            LineItemGrounding.For(pages, CancellationToken.None));
}
