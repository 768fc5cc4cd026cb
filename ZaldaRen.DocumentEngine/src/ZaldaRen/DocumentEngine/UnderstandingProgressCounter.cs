namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The documents a batch has understood so far. Reports are made under the counter's lock, so
/// the counts a progress line shows never go backwards.
/// </summary>
internal sealed class UnderstandingProgressCounter
{
    private readonly object _sync = new();
    private readonly List<DocumentResult> _documents = [];
    private int _pages;

    internal void Observe(Action<UnderstandingProgressSnapshot> report)
    {
        lock (_sync)
            report(new UnderstandingProgressSnapshot([.. _documents], _documents.Count, _pages));
    }

    internal void Complete(DocumentResult document, Action<UnderstandingProgressSnapshot> report)
    {
        lock (_sync)
        {
            _documents.Add(document);
            _pages += document.Pages.Count;
            report(new UnderstandingProgressSnapshot([.. _documents], _documents.Count, _pages));
        }
    }
}

internal sealed record UnderstandingProgressSnapshot(IReadOnlyList<DocumentResult> Documents, int Completed, int CompletedPageCount);
