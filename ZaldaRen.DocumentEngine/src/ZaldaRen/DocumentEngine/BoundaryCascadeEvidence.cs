/*
 * Builds the evidence used to settle uncertain page boundaries. RequestedPositions turns each
 * uncertain gap into the two page positions on either side of it. Merge combines a text-derived
 * page fingerprint with an image-derived one, field by field.
 */
#nullable enable

using static System.Linq.Enumerable;

namespace ZaldaRen.DocumentEngine;

internal static class BoundaryCascadeEvidence
{
    internal static IReadOnlySet<int> RequestedPositions(
        int pageCount,
        IReadOnlyList<int> uncertainGaps)
    {
        HashSet<int> positions = [];
        foreach (int gap in uncertainGaps)
        {
            // A gap g lies between positions g-1 and g, so only 2 through pageCount are accepted.
            // With pageCount 5, gap 3 yields positions 2 and 3, while gap 1 or 6 throws. The set
            // collapses positions shared by neighbouring gaps, and an empty gap list returns an
            // empty set.
            if (gap <= 1 || gap > pageCount)
                throw new InvalidDataException(
                    "An uncertain boundary must name two adjacent retained pages.");
            positions.Add(gap - 1);
            positions.Add(gap);
        }
        return positions;
    }

    internal static BoundaryCascade.PageFingerprint Merge(
        BoundaryCascade.PageFingerprint text,
        BoundaryCascade.PageFingerprint seen)
    {
        // The Empty sentinel is matched by reference, and in that case text passes through
        // unchanged.
        if (ReferenceEquals(seen, BoundaryCascade.PageFingerprint.Empty)) return text;
        // The image reading wins for type guess and issuer, and text wins for number and sequence.
        // First-page comes only from the image, and a continuation marking seen in text vetoes it.
        return new BoundaryCascade.PageFingerprint(
            string.IsNullOrWhiteSpace(seen.DocumentTypeGuess)
                ? text.DocumentTypeGuess : seen.DocumentTypeGuess,
            seen.Issuer ?? text.Issuer,
            text.PrimaryDocumentNumber ?? seen.PrimaryDocumentNumber,
            text.PageSequence ?? seen.PageSequence,
            !text.PrintsContinuationMarking && seen.LooksLikeFirstPage,
            text.PrintsContinuationMarking,
            text.OpeningBlockKey);
    }
}
