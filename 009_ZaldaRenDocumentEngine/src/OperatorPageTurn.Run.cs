using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

internal static partial class OperatorPageTurn
{
    /// <summary>The operator's turn of one page of a stored document (its place among the
    /// document's pages, first is 1): the image is turned on disk, the page read again at that
    /// turn, the document carried onto the turned page and, when its type is named, read again
    /// under it with the reviewed work kept; then it is saved as a page-turned correction. A turn
    /// its owner already saved answers with that receipt.</summary>
    internal static async Task<BatchBoundaryMutationResult> RunAsync(
        DocumentStore store, string jobId, string batchId, string documentId, int position, int quarterTurns,
        DocumentTypeSchema? expectedType,
        Func<PageResult, CancellationToken, Task<PageResult>> readPageAsync,
        Func<ProcessResult, DocumentTypeSchema, bool, CancellationToken, Task<ProcessResult>> confirmReadAsync,
        Action<PipelineProgress>? progress, CancellationToken cancellationToken, PageTurnOwnership.Owner? ownership)
    {
        var stored = store.GetBatchDocument(jobId, batchId, documentId) ??
            throw new InvalidDataException("That document no longer exists. Reload the batch before trying again.");
        if (position < 1 || position > stored.Pages.Count)
            throw new InvalidDataException("That page is not in the document. Reload the document before trying again.");
        var page = stored.Pages[position - 1];
        if (ownership is not null && store.PageTurnReceipt(jobId, batchId, documentId, page.Number, ownership.Id) is { } receipt)
            return receipt;
        if (expectedType is not null && !SameType(stored, expectedType))
            throw new InvalidDataException("This document is no longer read as that type. Reopen it before turning its page.");

        progress?.Invoke(new PipelineProgress(ProgressStage, 0, 1));
        int wanted = (page.RotationDegrees + (quarterTurns % 4 + 4) % 4 * 90) % 360;
        int onDisk = SetTurn(page.PreviewPath, page.RotationDegrees, wanted);
        // Nothing on disk moved: the stored page still matches its image.
        if (onDisk == page.RotationDegrees && onDisk != wanted)
            throw new InvalidDataException(PageImageTurnNotFinished);
        try
        {
            var turned = onDisk != wanted
                ? NotReadAt(page, page.PreviewPath, onDisk)
                : Carry(page, await readPageAsync(page with { RotationDegrees = wanted }, cancellationToken), page.PreviewPath, wanted);
            int relative = ((turned.RotationDegrees - page.RotationDegrees) % 360 + 360) % 360 / 90;
            var replacement = Rebase(stored, page, turned, relative, page.PixelWidth, page.PixelHeight);
            if (expectedType is not null && string.IsNullOrWhiteSpace(turned.NotReadReason))
            {
                var now = DateTimeOffset.UtcNow;
                var read = await confirmReadAsync(new ProcessResult(batchId, now, now, [replacement], []), expectedType, true, cancellationToken);
                replacement = KeepReviewedWork(replacement,
                    read.Documents.FirstOrDefault(document => document.Id == documentId) ?? replacement,
                    store.ReadPageTurnProtection(jobId, batchId, documentId));
            }
            replacement = replacement with { ValidationFindings = WithRotationFindings(replacement.ValidationFindings, replacement.Pages) };
            var correction = new CorrectionInput("page-turned", PageTarget(documentId, page.Number),
                JsonSerializer.Serialize(new { rotationDegrees = page.RotationDegrees }, Json),
                JsonSerializer.Serialize(new { rotationDegrees = turned.RotationDegrees }, Json),
                ownership is null ? null : JsonSerializer.Serialize(new { operationId = ownership.Id }, Json));
            var saved = store.TurnPage(jobId, batchId, stored, replacement, page.Number, correction, ownership);
            progress?.Invoke(new PipelineProgress(ProgressStage, 1, 1));
            return saved;
        }
        catch
        {
            // An unsaved turn puts the image back the way the stored page holds it.
            if (ownership is null || !store.PageTurnWasSaved(jobId, batchId, documentId, page.Number, ownership.Id))
                SetTurn(page.PreviewPath, onDisk, page.RotationDegrees);
            throw;
        }
    }
}
