namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline
{
    /// <summary>The open classification of one text: the kind the reader names, or empty when it names none.</summary>
    internal async Task<string> ClassifyOpenAsync(string text, CancellationToken cancellationToken, SemanticWorkContext context)
        => await _semantic!.ClassifyAsync(text, cancellationToken, context) ?? string.Empty;

    /// <summary>The pages of one finite-folder source file; null when the file cannot be counted.</summary>
    internal static int? CountFiniteSourcePages(string file)
    {
        try { return EngineHostDefaults.PageRaster.PageCount(file); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return null;
        }
    }

    /// <summary>
    /// Replaces the helper pool with the given helpers (none clears it), told whether this
    /// workstation's own reader runs on a card and which app version owns it.
    /// </summary>
    internal HelperAdmission SetHelpers(IReadOnlyList<HelperEndpointDescriptor> helpers, string? ownerAppVersion) =>
        _helpers.Replace(helpers, _semantic.UsesGpu, ownerAppVersion);

    /// <summary>Withdraws the unreachable-model notes of documents a later re-read did read.</summary>
    internal void SettleModelReachability(IEnumerable<string> readAgain) => _reachability.Settle(readAgain);

    /// <summary>
    /// Sheds the local reader's model and its replicas' before the filing advisor takes the
    /// machine. The caller holds every reader slot, so no ask is in flight to wait for.
    /// </summary>
    internal void UnloadSemanticRuntime() =>
        _semantic.ReleaseCardsAsync(CardReleaseDrainLimit, CancellationToken.None).GetAwaiter().GetResult();

    /// <summary>
    /// Readies the readers a performance test of the given extraction preference reads with, so the
    /// test measures reading rather than start-up: the page reader always, GLiNER for the faster
    /// preference, the document reader otherwise. Answers with the engine's health.
    /// </summary>
    internal async Task<EngineHealth> PreparePerformanceTestAsync(string? extractionPreference, CancellationToken cancellationToken)
    {
        await WaitForOcrReadyAsync(cancellationToken);
        if (extractionPreference == "faster") await FastScalar.PrepareAsync(cancellationToken);
        else await _semantic.WaitForRuntimeAsync(OcrWarmupWaitLimit, cancellationToken);
        return Health();
    }

    /// <summary>How many readers classify documents at once: the reader's planned width, at least one.</summary>
    internal int ClassificationReaderCount => Math.Max(1, _semantic.PlannedConcurrency);
}
