using ZaldaRen.CloudSemanticProtocol;
using Pages = System.Collections.Generic.IReadOnlyList<ZaldaRen.DocumentEngine.PageResult>;
using Spans = System.Collections.Generic.IReadOnlyList<ZaldaRen.DocumentEngine.ReaderConfirmedAnswer>;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// A reader trainer refusing a request.
/// </summary>
internal sealed class LayoutReaderTrainerException : InvalidOperationException
{
    public LayoutReaderTrainerException(string message) : base(message) { }
}

/// <summary>
/// A reader span naming the same field twice with different words.
/// </summary>
internal sealed class LayoutReaderIdentityException : InvalidOperationException
{
    public LayoutReaderIdentityException(string message) : base(message) { }
}

/// <param name="Id">The page result's source identifier.</param>
/// <param name="Type">The page's content type.</param>
/// <param name="Source">Where the job's pages arrived from, when known.</param>
internal sealed record ReaderTrainingDocument(
    string Id,
    string Type,
    Pages Pages,
    Spans Answers,
    string? Source = null);

internal sealed record ReaderConfirmedAnswer(
    string Field,
    string Kind,
    string Answer);

/// <summary>
/// FirstWord and LastWord index the words on one page, so a span never crosses pages.
/// </summary>
internal sealed record ReaderSpan(
    int Page,
    int FirstWord,
    int LastWord);
