namespace ZaldaRen.DocumentEngine;

/// <summary>
/// What a stopped re-read reports having done, alongside the run it hands back: how many documents it
/// had given a fresh read and how many kept their recorded one as they were.
/// </summary>
public sealed record RereadStopped(int DocumentsReadAgain, int DocumentsKeptAsTheyWere);

/// <summary>
/// Recognises the documents a stopped re-read left unread and settles the run it hands back.
/// </summary>
internal static class RereadStop
{
    /// <summary>
    /// The reason a document left unread by a stopped re-read carries; it tells a stopped read apart
    /// from a failed one.
    /// </summary>
    internal const string NotReadReason = "The re-read was told to stop before this document.";

    /// <summary>Whether <paramref name="document"/> was left unread by a stopped re-read.</summary>
    internal static bool IsStopped(DocumentResult document)
        => string.Equals(document.NotReadReason, NotReadReason, StringComparison.Ordinal);

    /// <summary>
    /// Hands back the <paramref name="fresh"/> documents whose pages no <paramref name="stopped"/> document
    /// shares, followed by the <paramref name="opening"/> documents that stand over the stopped ones' pages.
    /// Pages are grouped across all three lists, so documents sharing any page fall in the same stretch.
    /// The counts of both parts are reported together as <see cref="RereadStopped"/>.
    /// </summary>
    internal static (List<DocumentResult> Opening, RereadStopped Report) KeepOpeningWhereStopped(
        IReadOnlyList<DocumentResult> fresh, IReadOnlyList<DocumentResult> stopped,
        IReadOnlyList<DocumentResult> opening)
    {
        // Group all documents by the pages they share: edges tie each document's first page to the rest
        // of its own, `parent` closes the chains to their roots, and the stretches holding a stopped
        // document are marked by their roots.
        var parent = new Dictionary<int, int>();
        // Union-find over page numbers with path halving; a page seen for the first time becomes
        // its own root.
        int Find(int page)
        {
            parent.TryAdd(page, page);
            while (parent[page] != page) { parent[page] = parent[parent[page]]; page = parent[page]; }
            return page;
        }
        foreach (var document in fresh.Concat(stopped).Concat(opening))
        {
            // A document without pages joins no stretch, so it is always kept as fresh and never
            // stands as opening.
            if (document.Pages.Count == 0) continue;
            var root = Find(document.Pages[0].Number);
            foreach (var page in document.Pages.Skip(1))
            {
                var other = Find(page.Number);
                // Links only the other page's root, so every page of the document ends up under
                // one root and stretches merge transitively: pages 1–2 and 2–3 make one stretch.
                if (other != root) parent[other] = root;
            }
        }
        // Computed after all unions, so the roots found here are final.
        var stoppedStretches = stopped.SelectMany(document => document.Pages).Select(page => Find(page.Number)).ToHashSet();
        // A fresh read is kept unless its stretch holds a stopped document; there the recorded one stands.
        var readAgain = fresh
            .Where(document => !(document.Pages.Count > 0 && stoppedStretches.Contains(Find(document.Pages[0].Number))))
            .ToList();
        // Opening documents outside stopped stretches are dropped, since the fresh read covers
        // them.
        var standing = opening
            .Where(document => document.Pages.Count > 0 && stoppedStretches.Contains(Find(document.Pages[0].Number)))
            .ToList();
        // Fresh documents come first, then the standing ones; each keeps its input order.
        var results = readAgain.Concat(standing).ToList();
        return (results, new RereadStopped(readAgain.Count, standing.Count));
    }
}
