namespace ZaldaRen.DocumentEngine;

/// <summary>
/// One run of consecutive pages asked together where documents begin; Index is the window's place
/// in the batch and the slot its answer is kept in.
/// </summary>
internal sealed record BoundaryWindow(int Index, IReadOnlyList<PageResult> Pages)
{
    /// <summary>How many pages the window holds.</summary>
    public int Count => Pages.Count;
}
