namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Every window's answer for one page, in window order. The page is disputed when the answers do
/// not all agree on whether it starts a document.
/// </summary>
internal sealed record BoundaryVote(int PageNumber, IReadOnlyList<SemanticBoundaryDecision> Answers)
{
    internal bool Disputed => Answers.Select(answer => answer.StartsNewDocument).Distinct().Count() > 1;
}
