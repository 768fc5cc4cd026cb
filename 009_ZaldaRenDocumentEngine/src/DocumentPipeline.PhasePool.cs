using System.Diagnostics;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline
{
    /// <summary>
    /// Waits until a retired phase pool holds no page in flight, at most <paramref name="limit"/>; a
    /// pool still busy then fails its retirement, so it is never disposed under a running page.
    /// </summary>
    private static async Task DrainPhasePoolBeforeDisposalAsync(ILocalPageReader phasePool, TimeSpan limit)
    {
        var started = Stopwatch.GetTimestamp();
        while (phasePool.HasPagesInFlight)
        {
            if (Stopwatch.GetElapsedTime(started) >= limit)
                throw new TimeoutException("The finite OCR phase pool still had pages in flight when its drain limit passed.");
            await Task.Delay(50).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Keeps reading refused until the engine restarts: every later finite OCR phase rethrows the
    /// first such failure, and the semantic reader's device stays fenced.
    /// </summary>
    private void RefuseReadingUntilRestart(Exception failure)
    {
        Interlocked.CompareExchange(ref _finiteOcrOwnershipFailure, failure, null);
        _semantic.RecordDeviceBorrowerFailure(failure);
    }
}
