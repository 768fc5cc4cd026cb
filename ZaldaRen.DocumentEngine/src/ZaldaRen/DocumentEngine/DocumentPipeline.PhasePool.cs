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

    /// <summary>
    /// Stops a phase pool that was never handed on, then gives back the lease that came with it. A
    /// pool that cannot be confirmed stopped is recorded against its group, as a failed handoff is:
    /// the group and the lease stay held and reading stays refused until restart.
    /// </summary>
    private async Task ReleaseAbandonedPhasePoolAsync(ILocalPageReader phasePool, IDisposable? lease, string groupId)
    {
        var failure = await RetirePhasePoolAsync(phasePool, true, null);
        if (failure is null)
        {
            lease?.Dispose();
            return;
        }
        _finiteOcrGroup = groupId;
        _finiteSemanticLease = lease;
        RefuseReadingUntilRestart(failure);
    }
}
