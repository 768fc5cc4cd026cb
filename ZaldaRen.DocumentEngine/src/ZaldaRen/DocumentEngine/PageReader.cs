/*
 * Contracts for turning a source document into page images and reading those images with OCR.
 * IPageRaster renders sources to pages, and its default async wrapper collects them while checking
 * cancellation between pages. IPageReader adds whole-page, region, boxed-field and candidate
 * recognition to the status contract. ILocalPageReader adds worker, lane and shutdown controls for
 * a local reader. Several members have default bodies that do nothing, so implementations may
 * leave them out.
 */
using ZaldaRen.CloudSemanticProtocol;
using ZaldaRen.SemanticReader;

namespace ZaldaRen.DocumentEngine;

internal interface ILocalPageReader : IPageReader, IPageReaderStatus, IDisposable
{
    IDisposable WhileOperatorWaits();
    bool HasPagesInFlight { get; }
    OcrWorkerHealth WorkerHealth { get; }
    int Lanes { get; }
    ResourceBudget.OcrLanePlan StartupLanePlan { get; }
    string SpeedBoostConfigurationKey { get; }
    int ProcessorRescues { get; }
    OcrRecentPages RecentPages { get; }
    int WorkerRestarts { get; }
    Task RetireAllWorkersBeforeSemanticAsync(CancellationToken cancellationToken, bool afterFailedStart = false);
    Task<OcrPageResult> RecognizeIsolatedCpuRetryAsync(string imagePath, CancellationToken cancellationToken, int detectionSideLength, int concurrentRetries = 1);
    bool DisposeAndConfirmEveryChildExited();

    int LanesThisWave => Lanes;

    /// <summary>
    /// By default no lanes are lent and the task completes at once with null, so callers must
    /// handle a null result.
    /// </summary>
    Task<GraphicsPlacement.LentCardLanes?> LendCardLanesAsync(string card, CancellationToken cancellationToken) =>
        Task.FromResult<GraphicsPlacement.LentCardLanes?>(null);

    /// <summary>
    /// These defaults do no work and report zero lanes.
    /// </summary>
    Task<int> CompactIdleLanesAsync() => Task.FromResult(0);

    Task<int> StopIdleLanesAsync() => Task.FromResult(0);
}

internal interface IPageRaster
{
    IEnumerable<string> Rasterize(string source, string destination);
    int? PageCount(string source);
    byte[] Downscale(string imagePath, int longSide);

    /// <summary>
    /// This default ignores the token, so the only cancellation checks are the ones RasterizeAsync
    /// makes between pages.
    /// </summary>
    IEnumerable<string> Rasterize(string source, string destination, CancellationToken cancellationToken) =>
        Rasterize(source, destination);

    /// <summary>
    /// Pages are pulled one at a time from the sequence. A cancel that arrives while a page is
    /// being produced drops that page and throws, and the list is returned through an already
    /// completed task.
    /// </summary>
    async Task<IReadOnlyList<string>> RasterizeAsync(string source, string destination, CancellationToken cancellationToken)
    {
        List<string> pages = [];
        foreach (string page in Rasterize(source, destination, cancellationToken))
        {
            cancellationToken.ThrowIfCancellationRequested();
            pages.Add(page);
        }
        return await Task.FromResult(pages).ConfigureAwait(false);
    }

    /// <summary>
    /// By default only one source is rasterized at a time.
    /// </summary>
    int MaxConcurrentSources => 1;
}

internal interface IPageReaderStatus
{
    string RecognizerIdentity { get; }
    bool IsAvailable { get; }
    Task Ready { get; }
    string Detail { get; }
    int MaxConcurrency { get; }

    OcrLaneState? LaneState => null;
}

internal interface IPageReader : IPageReaderStatus
{
    Task<OcrPageResult> RecognizeAsync(string imagePath, CancellationToken cancellationToken, int? detectionSideLength = null);
    Task<OcrPageResult> RecognizeFocusedRegionAsync(string imagePath, OcrBox region, CancellationToken cancellationToken);
    Task<OcrPageResult> RecognizeBoxedFieldAsync(string imagePath, OcrBox region, CancellationToken cancellationToken);
    Task<IReadOnlyList<FocusedOcrCandidate>> RecognizeFocusedRegionCandidatesAsync(string imagePath, OcrBox region, Func<IReadOnlyList<FocusedOcrCandidate>, FocusedScale4Decision>? decideScale4, CancellationToken cancellationToken);
    Task<EnhancedOcrEvidence> RecognizeEnhancedEvidenceAsync(string imagePath, CancellationToken cancellationToken, OcrBox? region = null);

    bool ReadsBoxedFields => true;
}

internal static class PageReaderCalls
{
    /// <summary>
    /// Supplies a null scale-4 decider. A call without a decider matches no interface member, so it
    /// binds to this overload.
    /// </summary>
    internal static Task<IReadOnlyList<FocusedOcrCandidate>> RecognizeFocusedRegionCandidatesAsync(this IPageReader reader, string imagePath, OcrBox region, CancellationToken cancellationToken) =>
        reader.RecognizeFocusedRegionCandidatesAsync(imagePath, region, null, cancellationToken);
}

internal readonly record struct PageReadUsage(int Pages, int Regions, double Milliseconds);
