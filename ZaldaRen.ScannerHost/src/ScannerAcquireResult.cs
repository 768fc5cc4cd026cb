using System.Collections.Generic;

namespace ZaldaRen.ScannerHost;

/// The acquire outcome the host writes for the worker: on success, the published sheet files and the feed/flatbed pages
/// taken; otherwise a reason. <c>Error</c> is the short user fragment, <c>Detail</c> the operator log's detail section,
/// and <c>Outcome</c> the reason's wire name.
internal sealed record ScannerAcquireResult(
    bool Ok,
    IReadOnlyList<string> Files,
    string Error,
    string Outcome,
    int Pages,
    string Detail)
{
    /// <summary>
    /// Set when the last sheet was set aside as unfinished, so the worker knows a front page was
    /// left out of Files.
    /// </summary>
    public bool UnfinishedFrontLeft { get; init; }
}
