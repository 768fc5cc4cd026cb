using System.Globalization;
using System.Text;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Compares two readings of the same line-item table. Rows are merged where their numbers agree,
/// or where a cell one reading left empty is filled by the other and the row still computes.
/// </summary>
internal static class ReviewRowWitness
{
    private const int MinimumDescriptionCharacters = 4;

    private const int EditsPerCharacters = 5;

    internal sealed record Numbers(string Description, decimal? Quantity, decimal? UnitPrice, decimal? Amount);

    internal static Numbers Of(LineItemRow row) => new(row.Description, row.Quantity, row.UnitPrice, row.Amount);

    internal static Numbers Of(AiReview.Row row) => new(row.Description, row.Quantity, row.UnitPrice, row.Amount);

    internal static bool SameNumbers(Numbers left, Numbers right) =>
        left.Quantity == right.Quantity && left.UnitPrice == right.UnitPrice && left.Amount == right.Amount;

    /// <summary>
    /// Merges one row from each reading. Cells both readings filled must agree, except amounts that
    /// differ only in sign; a cell one reading left empty is taken from the other. A merged row whose
    /// numbers differ from this reading's must still compute (RowArithmetic.ComputesAsCredit),
    /// otherwise the rows do not merge and null is returned.
    /// </summary>
    internal static Numbers Combine(Numbers mine, Numbers theirs)
    {
        // Amounts that differ only in sign still merge, since one reading may drop the minus of a
        // credit line; the merged row keeps this reading's amount whenever this reading has one.
        if (!Cell(mine.Quantity, theirs.Quantity) || !Cell(mine.UnitPrice, theirs.UnitPrice) ||
            (!Cell(mine.Amount, theirs.Amount) && (mine.Amount is not { } my || theirs.Amount is not { } their || Math.Abs(my) != Math.Abs(their))))
        {
            return null;
        }

        var resolved = mine with
        {
            Quantity = mine.Quantity ?? theirs.Quantity,
            UnitPrice = mine.UnitPrice ?? theirs.UnitPrice,
            Amount = mine.Amount ?? theirs.Amount
        };
        // A row whose numbers did not change needs no check; a row completed from the other
        // reading is kept only if all three cells are present and compute, so a filled cell can
        // never leave a half-priced row.
        return SameNumbers(resolved, mine) ? resolved : Priced(resolved) ? resolved : null;
    }

    /// <summary>
    /// Whether the row has all three cells and they compute together (RowArithmetic.ComputesAsCredit).
    /// </summary>
    private static bool Priced(Numbers row) => row is { Quantity: { }, UnitPrice: { }, Amount: { } } &&
        RowArithmetic.ComputesAsCredit(row.Quantity, row.UnitPrice, row.Amount);

    private static bool Cell(decimal? mine, decimal? theirs) => mine is not { } m || theirs is not { } t || m == t;

    /// <summary>
    /// Readings with different row counts never merge, and a single row that fails to combine
    /// rejects the whole table rather than returning a partial list.
    /// </summary>
    internal static List<Numbers> Combine(IReadOnlyList<Numbers> mine, IReadOnlyList<Numbers> theirs) =>
        mine.Count != theirs.Count || mine.Zip(theirs, Combine).Any(row => row == null) ? null
            : mine.Zip(theirs, Combine).Select(row => row).ToList();

    internal static bool Agree(IReadOnlyList<Numbers> mine, IReadOnlyList<Numbers> theirs) =>
        Combine(mine, theirs) is not null;

    /// <summary>
    /// True only when every row has an amount, the table computes, and the rows add up to a non-zero
    /// total that the money the writing reports agrees with (ReviewWitness.Identity).
    /// </summary>
    internal static bool Reconciles(IReadOnlyList<Numbers> rows, IReadOnlyDictionary<string, decimal> money)
    {
        if (rows.Count == 0 || rows.Any(row => row.Amount is null) ||
            !RowArithmetic.TableComputes(rows.Select(row => (row.Quantity, row.UnitPrice, row.Amount)).ToList()))
        {
            return false;
        }

        var total = rows.Sum(row => row.Amount.Value);
        // A zero total is refused even when the rows compute, so an all-zero table cannot
        // reconcile against an empty or zero stated total. The final argument to
        // ReviewWitness.Identity is passed as 1.
        return total != 0 && ReviewWitness.Identity(total, money.Values.ToArray(), 1);
    }

    internal static bool SameDescription(string left, string right)
    {
        var comparableLeft = ReviewWitness.Squash(left);
        var comparableRight = ReviewWitness.Squash(right);
        if (comparableLeft.Length < MinimumDescriptionCharacters || comparableRight.Length < MinimumDescriptionCharacters)
        {
            return false;
        }

        var (shorter, longer) = comparableLeft.Length < comparableRight.Length
            ? (comparableLeft, comparableRight) : (comparableRight, comparableLeft);
        // A description that begins or ends with the other, such as one reading cutting off a
        // trailing size, counts as the same without any edit count.
        if (longer.StartsWith(shorter, StringComparison.Ordinal) || longer.EndsWith(shorter, StringComparison.Ordinal))
        {
            return true;
        }

        // One edit is allowed for each five characters of the longer squashed text, and never
        // fewer than one: 12 characters allow 2 edits and 4 characters allow 1.
        var allowed = Math.Max(1, longer.Length / EditsPerCharacters);
        var edits = Edits(comparableLeft, comparableRight, allowed);
        return edits is not null;
    }

    /// <summary>
    /// The reviewer's text is taken only when it is not blank, differs from the reader's after
    /// trimming, and matches it; a shorter reviewer text is refused when the reader's squashed text
    /// starts with it, so a cut-off reading never replaces a full one.
    /// </summary>
    internal static bool TakesDescription(string reader, string reviewer) =>
        !string.IsNullOrWhiteSpace(reviewer) && reviewer.Trim() != reader?.Trim() &&
        SameDescription(reader, reviewer) &&
        (ReviewWitness.Squash(reviewer).Length >= ReviewWitness.Squash(reader).Length ||
            !ReviewWitness.Squash(reader).StartsWith(ReviewWitness.Squash(reviewer), StringComparison.Ordinal));

    /// <summary>Whether a description the printed words also agree with may put spelling marks right.</summary>
    internal const string SpellingSwitch = "Review__PageSpelling";

    internal static bool SpellingOn => ReviewSwitches.On(SpellingSwitch, true);

    /// <summary>
    /// The description with its accents taken off, but only where the page reads it that way too;
    /// otherwise the description goes through untouched.
    /// </summary>
    internal static string PageSpelling(string description, ReviewOcrWitness.Page page)
    {
        if (string.IsNullOrWhiteSpace(description))
        {
            return description;
        }

        var fixed_ = Unaccented(description);
        // Accents are removed only when the plain spelling is also found on the page, so a correct
        // accented word stays unchanged.
        return fixed_ != description && ReviewOcrWitness.RowOnPage(fixed_, page) ? fixed_ : description;
    }

    private static string Unaccented(string value) =>
        new string(value.Normalize(NormalizationForm.FormD).Where(character =>
            CharUnicodeInfo.GetUnicodeCategory(character) != UnicodeCategory.NonSpacingMark).ToArray())
        .Normalize(NormalizationForm.FormC);

    /// <summary>
    /// The distance between two descriptions, or null the moment it passes the limit. Insertions,
    /// deletions and substitutions only.
    /// </summary>
    private static int? Edits(string left, string right, int limit)
    {
        // Once the lengths differ by more than the limit, the distance is at least that
        // difference, so the table is never built.
        if (Math.Abs(left.Length - right.Length) > limit)
        {
            return null;
        }

        var previous = Enumerable.Range(0, right.Length + 1).ToArray();
        for (var i = 1; i <= left.Length; i++)
        {
            var current = new int[right.Length + 1];
            current[0] = i;
            for (var j = 1; j <= right.Length; j++)
            {
                var substitution = previous[j - 1] + (left[i - 1] == right[j - 1] ? 0 : 1);
                current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1), substitution);
            }

            // If every cell of a row exceeds the limit, no later row can come back under it, so
            // the search stops early.
            if (current.Min() > limit)
            {
                return null;
            }

            previous = current;
        }

        return previous[right.Length] > limit ? null : previous[right.Length];
    }

    internal static List<Numbers> ReadPastEnd(IReadOnlyList<Numbers> mine, IReadOnlyList<Numbers> theirs)
    {
        // This applies only when this reading has more rows than the other and the other has at
        // least one row.
        if (theirs.Count == 0 || mine.Count <= theirs.Count)
        {
            return null;
        }

        var agreeing = mine.Take(theirs.Count).ToList();
        var combined = Combine(agreeing, theirs);
        if (combined == null || !agreeing.Zip(theirs).All(pair => SameDescription(pair.Item1.Description, pair.Item2.Description)))
        {
            return null;
        }

        // The cells every agreed row has filled; an extra row that has all of them looks like a
        // real row rather than one read past the end.
        var kept = Enumerable.Range(0, 4).Where(cell => combined.All(row => Has(row, cell))).ToList();
        // If an extra row fills every cell the agreed rows all fill, it is treated as real, and
        // the trim is refused.
        if (kept.Count <= 0 || mine.Skip(theirs.Count).Any(extra => kept.All(cell => Has(extra, cell))))
        {
            return null;
        }

        return combined;
    }

    private static bool Has(Numbers row, int cell) => cell switch
    {
        0 => !string.IsNullOrWhiteSpace(row.Description),
        1 => row.Quantity.HasValue,
        2 => row.UnitPrice.HasValue,
        _ => row.Amount.HasValue
    };

    /// <summary>
    /// Zip stops at the shorter list, so extra rows on either side are not counted.
    /// </summary>
    internal static int DescriptionsAgreeing(IReadOnlyList<Numbers> mine, IReadOnlyList<Numbers> theirs) =>
        mine.Zip(theirs).Count(pair => SameDescription(pair.Item1.Description, pair.Item2.Description));

    internal static bool IsEmpty(Numbers row) =>
        string.IsNullOrWhiteSpace(row.Description) && row is { Quantity: null, UnitPrice: null, Amount: null };
}
