namespace ZaldaRen.DocumentEngine;

internal sealed partial class SemanticExtractionClient : IDisposable
{
    /// <summary>
    /// Once the setup reasoner has left the card, the reader restarts at the width the card's free
    /// memory now supports (never past its planned width), so the reads still running get the whole
    /// card. Nothing happens when the reader is not ready on a card or is already that wide.
    /// </summary>
    internal async Task WidenAfterSetupReasonerAsync(CancellationToken cancellationToken)
    {
        var generation = _runtimeGeneration;
        if (generation is null || _replicaCard is not { } card || !GpuReaderIsReady())
            return;
        var plannedSlots = Math.Max(1, _plannedInferenceConcurrency);
        var slots = generation.Slots;
        if (slots >= plannedSlots)
            return;
        var (freeMegabytes, keptParallelism) = ResourceBudget.CardLaneProbe(card);
        if (!ReferenceEquals(generation, _runtimeGeneration) || !GpuReaderIsReady())
            return;
        var ocrPlan = ResourceBudget.CurrentShare?.OcrPlan;
        var ocrLanes = ocrPlan is not null && ocrPlan.UsesGpu ? ocrPlan.LanesOn(card) : 0;
        var supportedSlots = ReplicaWidthSupported(
            keptParallelism,
            slots,
            plannedSlots,
            ReplicaSlotsSupportedBy(freeMegabytes, slots, ocrLanes * ResourceBudget.LaneMegabytes + 256));
        if (supportedSlots <= slots)
            return;
        await ChangeReaderWidthAsync(
            generation,
            new ReaderWidthReview.Decision(ReaderWidthReview.Move.Up, supportedSlots),
            freeMegabytes,
            cancellationToken,
            "setup-reasoner-left");
    }
}
