/*
 * Gathers optional callbacks and settings on one object. A new instance has every callback null,
 * every nullable number unset and every flag false, so it carries no behaviour until members are
 * assigned.
 */
namespace ZaldaRen.DocumentEngine;

public sealed class StoreDiagnostics
{
    /// <summary>
    /// Builds a new instance on each read, so a member set on one result never leaks into another.
    /// </summary>
    public static StoreDiagnostics None => new();

    internal Action<string> BeforePromisedCountCheck { get; set; }

    internal Action<string> BeforeConstraintRepairWriterReservation { get; set; }
    internal Action<string, string> AfterStartupBatch { get; set; }

    internal Action<DocumentStore> CheckpointRunEnding { get; set; }

    internal Action<DocumentStore> CheckpointOpening { get; set; }

    internal Action<DocumentStore> LogTrimCopied { get; set; }
    internal Action<int> LogTrimPauseBegan { get; set; }
    internal Action<TimeSpan> LogTrimCutHeld { get; set; }
    internal Action<string> LogTrimLines { get; set; }

    /// <summary>
    /// Null means unset, which stays distinct from an explicit zero.
    /// </summary>
    internal int? RescoreSlice { get; set; }

    internal Func<bool> NeverConverges { get; set; }

    internal Action<bool> BarrageEvidenceRead { get; set; }

    internal bool StoreTypedDatesAsSent { get; set; }

    internal Action<ProcessResult> StartupBatchRead { get; set; }

    internal Action<string, int> BeforeReplaySlice { get; set; }

    internal Action<long, long> ReplayJournalRead { get; set; }

    internal string StartupRepairLogic { get; set; }

    /// <summary>
    /// This is the only public setting, so it alone can be assigned from outside the assembly.
    /// </summary>
    public int? WriterGateReportMilliseconds { get; set; }

    internal int? GatePhaseReportMilliseconds { get; set; }
    internal Action<string> GatePhaseLines { get; set; }
    internal bool StartupRepairMarksOff { get; set; }
}
