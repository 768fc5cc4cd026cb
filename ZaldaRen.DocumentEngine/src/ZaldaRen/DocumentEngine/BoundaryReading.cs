/*
 * Declares two seams for boundary work: one reader turns a boundary question into a text answer,
 * and one dispatcher runs numbered page windows, each given its pages, document types and a
 * delegate that runs the window locally.
 */
namespace ZaldaRen.DocumentEngine;

internal interface IBoundaryReader
{
    Task<string> AnswerAsync(BoundaryQuestion question, CancellationToken cancellationToken);
}

internal interface IBoundaryWindowDispatcher
{
    Task RunWindowsAsync(int windowCount, Func<int, CancellationToken, Task> runWindow, Func<int, bool> windowHasResult, CancellationToken cancellationToken);

    Task<IReadOnlyList<SemanticBoundaryDecision>> RunWindowAsync(IReadOnlyList<PageResult> windowPages, IReadOnlyList<DocumentTypeSchema> documentTypes, Func<CancellationToken, Task<IReadOnlyList<SemanticBoundaryDecision>>> runLocally, CancellationToken cancellationToken);
}
