namespace ZaldaRen.DocumentEngine;

internal sealed partial class AiReviewCoordinator
{
    private sealed partial class DocumentReview
    {
        /// <summary>
        /// Puts the document's pages to the reviewer under a type, with the teaching read for it:
        /// true with Answer and Raw set when it answered. A reviewer that is out stops the pass; a
        /// question that ran late waits for its release; any other failure releases the document
        /// as not read.
        /// </summary>
        internal async Task<bool> AskAsync(JobDocumentTypeDefinition about, DocumentResult pages)
        {
            try
            {
                (Answer, Raw) = await Reader!.ReadAsync(Job, about, pages, Teaching!.Examples, Token);
                Answered();
                return true;
            }
            catch (Exception error) when (AiReviewOutage.Is(error))
            {
                ReviewerOut(error);
                return false;
            }
            catch (Exception error) when (error is not OperationCanceledException || !Token.IsCancellationRequested)
            {
                EngineLog.Write($"AI reviewer could not read a document: {EngineLogTerm.Kind(error)}");
                CountFailure(error);
                if (RanPastItsDeadline(error))
                {
                    Unanswered(error, () => CouldNotRead(error));
                    return false;
                }
                Answered();
                CouldNotRead(error);
                return false;
            }
        }
    }
}
