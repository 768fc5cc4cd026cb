using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

// One page window asked where documents begin, and the disputed pages asked once more.
internal sealed partial class SemanticExtractionClient : IDisposable
{
    /// <summary>
    /// Asks one window and keeps each answered page of the window once, its reason made to agree
    /// with its decision. A reply that is not the boundary JSON answers nothing for the window,
    /// which the stream counts as a failed window.
    /// </summary>
    private async Task<IReadOnlyList<SemanticBoundaryDecision>> ReadBoundaryWindowAsync(
        IReadOnlyList<PageResult> window,
        IReadOnlyList<DocumentTypeSchema> documentTypes,
        Func<string, object, int, Task<string>> ask)
    {
        RawBoundaryResult? raw;
        try
        {
            raw = JsonSerializer.Deserialize<RawBoundaryResult>(
                await ask(BuildBoundaryPrompt(window, documentTypes), BoundaryResponseFormat(window.Count, documentTypes),
                    BoundaryReplyTokens(window.Count)), _json);
        }
        catch (Exception error) when (error is JsonException or InvalidDataException)
        {
            EngineLog.Write($"A boundary window of {window.Count} page(s) was answered with no usable decisions ({EngineLogTerm.Kind(error)}).");
            return [];
        }
        var inWindow = window.Select(page => page.Number).ToHashSet();
        return (raw?.Pages ?? [])
            .Where(page => inWindow.Remove(page.Page) && page.Decision is "start" or "continue")
            .Select(page => new SemanticBoundaryDecision(page.Page, page.Decision == "start",
                string.IsNullOrWhiteSpace(page.DocumentType) ? null : page.DocumentType,
                RepairContradictoryReason(page.Decision == "start", page.Reason ?? string.Empty)))
            .ToList();
    }

    /// <summary>
    /// Asks each run of consecutive disputed pages once more, with the page before the run for
    /// context; each disputed page's answer there is its tie-break ballot. A run whose ask fails
    /// casts none, so its pages keep the first window's answer.
    /// </summary>
    private static async Task<IReadOnlyDictionary<int, SemanticBoundaryDecision>> ResolveDisputedPagesAsync(
        IReadOnlyList<PageResult> pages,
        IReadOnlyList<BoundaryVote> votes,
        IReadOnlyList<DocumentTypeSchema> documentTypes,
        Func<IReadOnlyList<PageResult>, IReadOnlyList<DocumentTypeSchema>, CancellationToken,
            Task<IReadOnlyList<SemanticBoundaryDecision>>> readHere,
        CancellationToken cancellationToken)
    {
        var tieBreaks = new Dictionary<int, SemanticBoundaryDecision>();
        var disputed = votes.Where(vote => vote.Disputed).Select(vote => vote.PageNumber).Order().ToList();
        var index = pages.Select((page, at) => (page.Number, at)).ToDictionary(pair => pair.Number, pair => pair.at);
        foreach (var run in ContiguousRuns(disputed))
        {
            var first = Math.Max(0, index[run[0]] - 1);
            var window = pages.Skip(first).Take(index[run[^1]] - first + 1).ToList();
            try
            {
                foreach (var decision in await readHere(window, documentTypes, cancellationToken))
                    if (run.Contains(decision.PageNumber)) tieBreaks.TryAdd(decision.PageNumber, decision);
            }
            catch (Exception error) when (!cancellationToken.IsCancellationRequested && error is not OutOfMemoryException)
            {
                EngineLog.Write($"The tie-break ask for {run.Count} disputed page(s) failed ({EngineLogTerm.Kind(error)}); the first window's answers stand.");
            }
        }
        return tieBreaks;
    }
}
