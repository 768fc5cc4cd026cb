namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline
{
    /// <summary>
    /// Where the given batch pages stand in their document, counted from 1: batch pages 17 and 18
    /// of a document on pages 16 to 20 stand at 2 and 3.
    /// </summary>
    private static IReadOnlyList<int> DocumentPagePositions(IReadOnlyList<int> pageNumbers, IReadOnlyList<int> documentPageNumbers) =>
        [.. documentPageNumbers.Select((number, index) => (Number: number, Position: index + 1))
            .Where(page => pageNumbers.Contains(page.Number)).Select(page => page.Position)];

    /// <summary>"page 3" or "pages 1-3, 5"; capitalized to open a sentence.</summary>
    private static string PagesPhrase(IReadOnlyList<int> positions, bool capitalized = false) =>
        (capitalized ? "Page" : "page") + (positions.Count == 1 ? " " : "s ") + ExtractionBudget.DescribePages(positions);

    private static string WasWere(IReadOnlyList<int> positions) => positions.Count == 1 ? "was" : "were";

    /// <summary>
    /// A field that read nothing, or one that takes several values, may be printed on a page that was
    /// not read: it goes to review with a warning naming those pages. Verified fields stand.
    /// </summary>
    private static FieldResult FlagUnseen(FieldResult field, IReadOnlyList<int> unreadPositions, bool multiple)
    {
        var read = !string.IsNullOrWhiteSpace(field.Value);
        if (field.Verified || (read && !multiple)) return field;
        return field with
        {
            NeedsReview = true,
            ValidationStatus = "warning",
            ValidationMessage = (read ? "More values" : "A value") + " may be printed on " + PagesPhrase(unreadPositions)
                + ", which " + WasWere(unreadPositions) + " not read for fields.",
        };
    }
}
