/*
 * Caches the results of three kinds of async learning work, each in its own string-keyed
 * dictionary, so a repeated key returns the earlier result without calling the supplied delegate
 * again. Entries stay until Clear empties all three dictionaries. Each method checks cancellation
 * before the lookup and again after the delegate finishes, and stores the result only when both
 * checks pass. LearningRuleProposals is the cached result for rule reasoning and carries its
 * rounds and page counts.
 */
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

internal sealed record LearningRuleProposals(string ModelIdentity, string Contract,
    IReadOnlyList<LearningRuleProposal> Candidates)
{
    public string? RefinementFailure { get; init; }
    /// <summary>
    /// Defaults to an empty list, so readers never see null when no rounds were recorded.
    /// </summary>
    public IReadOnlyList<LearningRuleRound> Rounds { get; init; } = Array.Empty<LearningRuleRound>();
    public int TrainingReaderCalls { get; init; }
    public int VisualPagesReviewed { get; init; }
    public int VisualPagesReused { get; init; }
}

internal sealed class LearningRuleMemo
{
    private readonly Dictionary<string, LearningRuleProposals> _proposals = new(StringComparer.Ordinal);
    private readonly Dictionary<string, LearningRuleFeedback> _readings = new(StringComparer.Ordinal);
    private readonly Dictionary<string, ProductionLearningReading> _searchReadings = new(StringComparer.Ordinal);

    internal void Clear()
    {
        _proposals.Clear();
        _readings.Clear();
        _searchReadings.Clear();
    }

    internal async Task<LearningRuleProposals> ReasonAsync(string context, LearningRuleRequest request,
        Func<LearningRuleRequest, CancellationToken, Task<LearningRuleProposals>> run,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // The key joins the context with the request's JSON. Two requests that serialize to the
        // same text under the same context share one cached entry. The ordinal comparer means keys
        // that differ only in letter case are kept apart.
        string key = context + JsonSerializer.Serialize(request);
        if (_proposals.TryGetValue(key, out LearningRuleProposals? cached)) return cached;
        LearningRuleProposals result = await run(request, token);
        // A result that finishes after cancellation throws here, so it is discarded rather than
        // cached.
        token.ThrowIfCancellationRequested();
        _proposals[key] = result;
        return result;
    }

    internal async Task<LearningRuleFeedback> ReadAsync(string key,
        Func<CancellationToken, Task<LearningRuleFeedback>> run,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // A cached reading is returned as it is, and run is never invoked for a key already
        // stored.
        if (_readings.TryGetValue(key, out LearningRuleFeedback? cached)) return cached;
        LearningRuleFeedback result = await run(token);
        token.ThrowIfCancellationRequested();
        _readings[key] = result;
        return result;
    }

    internal async Task<ProductionLearningReading> SearchReadAsync(string key,
        Func<CancellationToken, Task<ProductionLearningReading>> run,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (_searchReadings.TryGetValue(key, out ProductionLearningReading? cached)) return cached;
        ProductionLearningReading result = await run(token);
        token.ThrowIfCancellationRequested();
        _searchReadings[key] = result;
        return result;
    }
}
