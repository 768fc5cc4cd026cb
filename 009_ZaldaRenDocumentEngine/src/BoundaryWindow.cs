namespace ZaldaRen.DocumentEngine;

/// <summary>One window of pages the reader is asked about boundaries in, numbered in plan order.</summary>
internal sealed record BoundaryWindow(int Index, IReadOnlyList<PageResult> Pages)
{
    /// <summary>How many pages the window holds.</summary>
    public int Count => Pages.Count;
}

/// <summary>Every window's answer about one page, in window order.</summary>
internal sealed record BoundaryVote(int PageNumber, IReadOnlyList<SemanticBoundaryDecision> Answers)
{
    /// <summary>The windows that read the page disagree on whether it starts a document.</summary>
    public bool Disputed => Answers.Select(answer => answer.StartsNewDocument).Distinct().Count() > 1;
}
