namespace ZaldaRen.DocumentEngine;

internal sealed partial class EngineRequestRouter
{
    /// <summary>The reader-memory-plan request: the card memory the semantic reader takes at each width.</summary>
    static object ReaderMemoryPlan() => new
    {
        laneMegabytes = ResourceBudget.LaneMegabytes,
        readerReserveMegabytes = ResourceBudget.ReaderReserveMegabytes,
        slots = Enumerable.Range(1, 4).Select(slots => new
        {
            slots,
            readyMegabytes = ResourceBudget.ReaderReadyMegabytesFor(slots),
            reserveMegabytes = ResourceBudget.ReaderReserveMegabytesFor(slots),
            residentFloorMegabytes = ResourceBudget.ReaderResidentFloorMegabytesFor(slots),
            replicaClaimMegabytes = ResourceBudget.ReplicaClaimMegabytesFor(slots)
        })
    };
}
