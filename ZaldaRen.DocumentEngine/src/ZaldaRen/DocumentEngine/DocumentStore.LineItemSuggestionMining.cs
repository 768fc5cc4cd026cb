/*
 * Turns the job's line-item corrections into two kinds of suggestion candidate: reading table
 * columns one across, and repairing quantities. Each kind yields at most one candidate per
 * document type, checked against the type's first line-items field when that field doesn't already
 * have the matching option set. Both paths work the same way. They collapse corrections to one
 * first/last pair per row target and split the rows with HeldOut.Split into a profile set and a
 * held-out set. They keep a candidate only when the profile has at least four matches and the
 * held-out match rate reaches PrecisionFloor.
 */
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Corrections are filtered by DocumentTypeId before mining, so rows from one type never count
    /// toward another type's candidate. MineShiftForTable returns zero or one entry per type.
    /// </summary>
    private IReadOnlyList<SuggestionCandidateDraft> MineLineItemShiftSuggestions(
        JobDefinition job,
        IReadOnlyList<LineItemCorrectionRow> corrections)
    {
        var suggestions = new List<SuggestionCandidateDraft>();

        foreach (var type in job.DocumentTypes)
        {
            // Only the first field whose Kind equals "line-items" in any letter case is checked.
            // Later line-items fields on the same type are ignored.
            var field = type.Fields.FirstOrDefault(item => item.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase));
            if (field is null || field.ShiftLineItemColumns)
            {
                continue;
            }

            var typeCorrections = corrections.Where(item => item.DocumentTypeId == type.Id).ToList();
            suggestions.AddRange(MineShiftForTable(type, field, typeCorrections));
        }

        return suggestions;
    }

    private IReadOnlyList<SuggestionCandidateDraft> MineShiftForTable(
        JobDocumentTypeDefinition type,
        JobFieldDefinition field,
        IReadOnlyList<LineItemCorrectionRow> corrections)
    {
        // Retained state: collapse the date's corrections to one per row - the first
        // signal the row showed and the last value filled - so a row corrected twice
        // is one observation rather than two.
        var rows = new Dictionary<string, (LineItemCorrectionRow First, LineItemCorrectionRow Last)>(StringComparer.Ordinal);
        foreach (var row in corrections)
        {
            // A later correction for the same TargetId keeps the stored First and replaces Last.
            // Corrections A, B, C on one row, in input order, become (A, C).
            rows[row.TargetId] = rows.TryGetValue(row.TargetId, out var existing)
                ? (existing.First, row)
                : (row, row);
        }

        // Correction-term: hold some rows back as documents the proposal never sees.
        var split = HeldOut.Split(rows.Values.ToList(), 1);
        // A null split means the rows were not divided, and this table gets no candidate.
        if (split is null)
        {
            return [];
        }

        var (profile, applied) = split.Value;

        var profileMatches = profile.Count(IsShiftedOneColumn);
        // Fewer than four matching profile rows is too little support, whatever the held-out rows
        // show.
        if (profileMatches < 4)
        {
            return [];
        }

        var heldOutMatches = applied.Count(IsShiftedOneColumn);
        if (heldOutMatches == 0)
        {
            return [];
        }

        // heldOutMatches is above zero here, so applied.Count cannot be zero at this division.
        // With 3 of 4 held-out rows matching, precision is 0.75, and it must reach PrecisionFloor.
        var precision = (double)heldOutMatches / applied.Count;
        if (precision < PrecisionFloor)
        {
            return [];
        }

        // Counts distinct documents among matching profile rows only. Five matches from two
        // documents read "5 rows you corrected across 2 documents".
        var documents = profile.Where(IsShiftedOneColumn).Select(row => row.First.DocumentId).Distinct().Count();

        // Evidence holds at most twelve matching profile rows. Each pairs the values the row's
        // first correction read with the values its last correction fixed.
        return
        [
            new SuggestionCandidateDraft(
                Key: $"line-item-shift:{type.Id}:{field.Id}",
                Kind: "line-item-shift",
                Title: "Read the table columns one across",
                Detail: $"{profileMatches} rows you corrected across {Counted(documents, "document")} moved the unit price into the quantity and the amount into the unit price. " +
                        "The reader is taking each column from the one to its left.",
                SupportCount: profileMatches,
                EstimatedPrecision: precision,
                TargetTypeId: type.Id,
                TargetFieldId: field.Id,
                PayloadJson: JsonSerializer.Serialize(new LineItemShiftSuggestionPayload(type.Id, field.Id), _json),
                EvidenceJson: JsonSerializer.Serialize(
                    profile.Where(IsShiftedOneColumn).Take(12).Select(row => new
                    {
                        row.First.DocumentId,
                        Read = new { row.First.ReadQuantity, row.First.ReadUnitPrice, row.First.ReadAmount },
                        Fixed = new { row.Last.FixedQuantity, row.Last.FixedUnitPrice, row.Last.FixedAmount },
                    }),
                    _json)),
        ];
    }
    /// <summary>
    /// Unlike the shift path, this one filters rows before the split. Only rows whose final
    /// quantity has a value and differs from the read one, with unit price and amount unchanged,
    /// reach HeldOut.Split. Precision is therefore measured over those rows, not over every
    /// corrected row.
    /// </summary>
    private IReadOnlyList<SuggestionCandidateDraft> MineLineItemQuantityBalanceSuggestions(
        JobDefinition job,
        IReadOnlyList<LineItemCorrectionRow> corrections)
    {
        var suggestions = new List<SuggestionCandidateDraft>();

        foreach (var type in job.DocumentTypes)
        {
            var field = type.Fields.FirstOrDefault(item => item.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase));
            // Types whose field already has RepairUnbalancedQuantity set are skipped, as are types
            // with no line-items field.
            if (field is null || field.RepairUnbalancedQuantity)
            {
                continue;
            }

            var typeCorrections = corrections.Where(item => item.DocumentTypeId == type.Id).ToList();

            // Retained state: collapse per-row so a row corrected twice is one vote.
            var rows = new Dictionary<string, (LineItemCorrectionRow First, LineItemCorrectionRow Last)>(StringComparer.Ordinal);
            foreach (var row in typeCorrections)
            {
                // Same collapse as the shift path: the first correction seen for a TargetId stays
                // First, and the latest becomes Last.
                rows[row.TargetId] = rows.TryGetValue(row.TargetId, out var existing)
                    ? (existing.First, row)
                    : (row, row);
            }

            // Only rows where the operator replaced the quantity and left unit price and amount as read.
            var split = HeldOut.Split(rows.Values
                .Where(row => row.Last.FixedQuantity.HasValue
                    && row.First.ReadQuantity != row.Last.FixedQuantity
                    && row.First.ReadUnitPrice == row.Last.FixedUnitPrice
                    && row.First.ReadAmount == row.Last.FixedAmount)
                .ToList(), 1);
            if (split is null)
            {
                continue;
            }

            var (profile, heldOut) = split.Value;

            var profileMatches = profile.Count(IsQuantityInAmount);
            if (profileMatches < 4)
            {
                continue;
            }

            var heldOutMatches = heldOut.Count(IsQuantityInAmount);
            if (heldOutMatches == 0)
            {
                continue;
            }

            // A non-zero heldOutMatches guarantees heldOut is non-empty. With 2 matches out of 5
            // held-out rows, precision is 0.4.
            var precision = (double)heldOutMatches / heldOut.Count;
            if (precision < PrecisionFloor)
            {
                continue;
            }

            var documents = profile.Where(IsQuantityInAmount).Select(row => row.First.DocumentId).Distinct().Count();

            // The candidate key combines type and field ids. Because the loop continues, one job
            // can yield a candidate for each qualifying type.
            suggestions.Add(new SuggestionCandidateDraft(
                Key: $"line-item-quantity-balance:{type.Id}:{field.Id}",
                Kind: "line-item-quantity-balance",
                Title: "Repair quantities the arithmetic disowns",
                Detail: $"{profileMatches} rows you corrected across {Counted(documents, "document")} replaced a misread quantity with exactly " +
                        "the amount divided by the unit price - a whole number every time. Where a row does not balance and that division is a clean whole number, take it as the quantity.",
                SupportCount: profileMatches,
                EstimatedPrecision: precision,
                TargetTypeId: type.Id,
                TargetFieldId: field.Id,
                PayloadJson: JsonSerializer.Serialize(new LineItemQuantityBalancePayload(type.Id, field.Id), _json),
                EvidenceJson: JsonSerializer.Serialize(
                    profile.Where(IsQuantityInAmount).Take(12).Select(row => new
                    {
                        row.First.DocumentId,
                        Read = new { row.First.ReadQuantity, row.First.ReadUnitPrice, row.First.ReadAmount },
                        Fixed = new { row.Last.FixedQuantity, row.Last.FixedUnitPrice, row.Last.FixedAmount },
                    }),
                    _json)));
        }

        return suggestions;
    }

    /// <summary>
    /// Builds a count phrase by appending "s" to the singular unless the count is one. For example,
    /// 1 gives "1 document", and 0 or 3 give "0 documents" or "3 documents".
    /// </summary>
    private static string Counted(int count, string singular)
    {
        return $"{count} {(count == 1 ? singular : singular + "s")}";
    }
}
