namespace ZaldaRen.DocumentEngine;

// What a job's semantic scope is planned with, and the boundary cascade's second opinion on the
// pages around its uncertain gaps.
internal sealed partial class SemanticExtractionClient : IDisposable
{
    /// <summary>How many of a scope's reads go at once: a job's own work takes every slot of the
    /// readers serving now; unspecified local-only work keeps to the primary reader's slots.</summary>
    internal int PlannedConcurrencyFor(SemanticWorkContext scope) =>
        scope.IsExplicit ? ReaderAdmissionWidth : PlannedConcurrency;

    /// <summary>Reads the selected pages' images by their page numbers; the list is indexed by page
    /// number - 1, and a page not selected (or not read) keeps the Empty fingerprint.</summary>
    internal Task<IReadOnlyList<BoundaryCascade.PageFingerprint>> ReadBoundaryFingerprintsAsync(
        IReadOnlyList<PageResult> pages, IReadOnlySet<int> wanted, CancellationToken cancellationToken)
    {
        var paths = new string[pages.Count == 0 ? 0 : pages.Max(page => page.Number)];
        foreach (var page in pages) paths[page.Number - 1] = page.PreviewPath;
        return FingerprintPagesAsync(paths, pages.Select(page => page.Number).ToHashSet(),
            (page, _) => EngineLog.Write($"The boundary second opinion did not read page {page} (asked for: {wanted.Contains(page)})."),
            cancellationToken);
    }
}
