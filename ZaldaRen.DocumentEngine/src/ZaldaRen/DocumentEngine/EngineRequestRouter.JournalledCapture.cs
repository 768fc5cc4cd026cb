namespace ZaldaRen.DocumentEngine;

internal sealed partial class EngineRequestRouter
{
    /// <summary>A journalled capture classifies into the request's types, else the job's live types, with
    /// no more readers at once than the router admits.</summary>
    JournalledSeparationTuning TuneJournalledSourceSeparation(EngineRequest request, int readers) => new(
        request.DocumentTypes is { Count: > 0 } types ? types : store.LayoutReaderSchemas(request.JobId!),
        Math.Clamp(readers, 1, semanticReaderSlotCount));
}
