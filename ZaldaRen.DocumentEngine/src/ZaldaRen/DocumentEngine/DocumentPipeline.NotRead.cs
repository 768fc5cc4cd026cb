namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline
{
    /// <summary>Why some of these pages hold no reading; nothing when every page was read.</summary>
    internal static string? PagesNotReadReason(IReadOnlyList<PageResult> pages)
    {
        var holes = NotReadPageNumbers(pages);
        return holes.Count == 0 ? null
            : $"{holes.Count} of {pages.Count} page{(pages.Count == 1 ? "" : "s")} {(holes.Count == 1 ? "was" : "were")} NOT READ: "
              + $"{ExtractionBudget.DescribePages(holes)}. Their missing text is a hole, not a blank page; read this document again once the recogniser is working.";
    }

    /// <summary>
    /// Why a document was not read: its pages that were not read first, else a reading model that
    /// could not be reached; nothing for a document that was read.
    /// </summary>
    internal static string? DocumentNotReadReason(string? readerModelUnreachable, IReadOnlyList<PageResult> pages) =>
        PagesNotReadReason(pages)
        ?? (string.IsNullOrWhiteSpace(readerModelUnreachable) ? null
            : "The reading model could not be reached, so this document was not read. It is read again once the model answers.");

    /// <summary>The cause a read gives for leaving its document unread; nothing when it gave none.</summary>
    internal static string? NotReadCauseOf(SemanticExtractionResult semantic) => semantic.NotReadCause;

    /// <summary>The finding that holds a document in review for its pages that were not read.</summary>
    internal static ValidationFinding PageNotReadFinding(IReadOnlyList<PageResult> notRead) =>
        new(FindingCode.PageNotRead, "error",
            $"Page{(notRead.Count == 1 ? "" : "s")} {ExtractionBudget.DescribePages([.. notRead.Select(page => page.Number)])} "
            + "could not be read. The document stays in review until they are read again.",
            NotReadPageNumbers(notRead));

    /// <summary>The finding that holds a document in review when the reading model answered for only
    /// part of it; <paramref name="unreached"/> is the reader's account of what it could not reach.</summary>
    internal static ValidationFinding PartiallyUnreachableFinding(string unreached) =>
        new(FindingCode.ModelPartiallyUnreachable, "error",
            $"The reading model could not be reached for part of this document ({unreached}). Check its fields against the page.");

    /// <summary>A reader's warning about its own reading (a fallback it took), kept on the document.</summary>
    internal static ValidationFinding SemanticWarningFinding(string warning) =>
        new(FindingCode.PartialSemanticProcessing, "warning", warning);

    private static List<int> NotReadPageNumbers(IReadOnlyList<PageResult> pages) =>
        [.. pages.Where(page => !string.IsNullOrWhiteSpace(page.NotReadReason)).Select(page => page.Number)];
}
