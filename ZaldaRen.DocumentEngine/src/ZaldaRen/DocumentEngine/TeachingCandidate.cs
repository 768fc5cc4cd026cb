namespace ZaldaRen.DocumentEngine;

/// <summary>
/// A document that could be taught from: its id, the identity of the pages it came from (the
/// sorted source-page keys, or the document itself when it has none), its place in the batch, and
/// the path-to-content aliases of its pages. The layout group and skeleton mark are set by the
/// teaching pass that selects among candidates.
/// </summary>
internal sealed record TeachingCandidate(
    string DocumentId,
    string OriginalIdentity,
    int Position,
    IReadOnlyList<string>? SourcePages = null,
    IReadOnlyList<(string Path, string Key)>? PageAliases = null)
{
    internal string? LayoutId { get; init; }

    /// <summary>A skeleton confirmation is taught alongside the selected winners.</summary>
    internal bool Skeleton { get; init; }
}
