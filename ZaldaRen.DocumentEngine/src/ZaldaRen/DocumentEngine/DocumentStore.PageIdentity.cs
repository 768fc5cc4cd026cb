namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore
{
    /// <summary>
    /// The identities of a document's source pages, as teaching candidates key them: a page read
    /// from the same file and page, or with the same content, has the same identity in any document.
    /// </summary>
    private static IReadOnlyList<string> Pages(DocumentResult document) =>
        TeachingSelection.Candidate(document.Id, 0,
            document.Pages.Select(page => (page.SourcePath, page.SourcePageNumber, page.TeachingSourceHash))).SourcePages ?? [];
}
