namespace ZaldaRen.DocumentEngine;

internal sealed partial class EngineRequestRouter
{
    /// <summary>Reads one page of a batch again at the turn its image now holds, its page reserved
    /// like any other read; the job's turn lessons are left out, so the operator's turn stands.</summary>
    Task<PageResult> AddPageToBatchAsync(PageResult page, CancellationToken cancellationToken) =>
        pipeline.RereadUnreadPageAsync(page, "", cancellationToken);

    /// <summary>
    /// Reads a reviewed batch's documents again under one type. Documents named in
    /// <paramref name="keep"/>, and with <paramref name="requireVisibleSheets"/> those with a page
    /// that was not read, stay as they are; <paramref name="preserveIntendedRouting"/> keeps each
    /// document's type instead of checking it again.
    /// </summary>
    async Task<ProcessResult> ConfirmReviewedBatchReadAsync(ProcessResult batch, IReadOnlyCollection<string> keep,
        bool requireVisibleSheets, CancellationToken cancellationToken, DocumentTypeSchema schema, bool preserveIntendedRouting = false)
    {
        List<DocumentResult> documents = [];
        foreach (var document in batch.Documents)
            documents.Add(keep.Contains(document.Id) || requireVisibleSheets && document.Pages.Any(UnreadPageReread.IsUnread)
                ? document
                : await pipeline.ReextractPreparedDocumentAsync(document, schema, cancellationToken, verifyType: !preserveIntendedRouting));
        return batch with { Documents = documents };
    }
}
