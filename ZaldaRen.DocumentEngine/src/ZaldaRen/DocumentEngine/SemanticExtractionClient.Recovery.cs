using System.Diagnostics;

namespace ZaldaRen.DocumentEngine;

// The rules the reader's runtime lives by: when an idle reader unloads, when the processor reader
// standing in for the card probes the card and goes back to it, how a failed start is named, and
// which failed starts are tried once more.
internal sealed partial class SemanticExtractionClient : IDisposable
{
    /// <summary>A resident runtime unloads once it has been idle for the limit with every lane free and no ungated use.</summary>
    internal static bool MayUnload(
        TimeSpan idleFor, TimeSpan unloadAfter, bool runtimeResident, int freeLanes, int gateConcurrency, int ungatedUses) =>
        runtimeResident && idleFor >= unloadAfter && freeLanes >= gateConcurrency && ungatedUses == 0;

    private static bool IdleForRecovery(TimeSpan idleFor, bool cpuReady, int freeLanes, int gateConcurrency, int ungatedUses, bool requiresDemand) =>
        cpuReady && !requiresDemand && freeLanes >= gateConcurrency && ungatedUses == 0 && idleFor >= GpuRecoveryIdleAfter;

    /// <summary>The card is probed only when recovery is armed, its next probe is due, and the processor reader is idle.</summary>
    internal static bool MayProbeForGpuRecovery(
        GpuRecoveryState state, long nowTicks, TimeSpan idleFor, bool cpuReady, int freeLanes, int gateConcurrency,
        int ungatedUses, bool requiresDemand) =>
        state.Armed && nowTicks >= state.NextProbeUtcTicks
            && IdleForRecovery(idleFor, cpuReady, freeLanes, gateConcurrency, ungatedUses, requiresDemand);

    /// <summary>
    /// The reader goes back to the card once the required fit probes in a row passed, while the
    /// processor reader is idle; a stand-in goes back at most <see cref="GpuStandInReturns"/> times.
    /// </summary>
    internal static bool MayRecoverGpu(
        GpuRecoveryState state, TimeSpan idleFor, bool cpuReady, int freeLanes, int gateConcurrency,
        int ungatedUses, bool requiresDemand) =>
        state.Armed && state.ConsecutiveFitProbes >= GpuRecoveryFitProbesRequired
            && (!state.StandIn || state.ReturnsTried < GpuStandInReturns)
            && IdleForRecovery(idleFor, cpuReady, freeLanes, gateConcurrency, ungatedUses, requiresDemand);

    private static long ProbeDelayTicks(int backoffLevel) => GpuRecoveryProbeInterval.Ticks << Math.Clamp(backoffLevel, 0, GpuRecoveryMaximumBackoffLevel);

    /// <summary>
    /// A card reading that fits one reader slot counts one more fit probe; one that does not starts
    /// the count again and backs the next probe off. An unmeasured reading only sets the next probe.
    /// </summary>
    internal static GpuRecoveryState ObserveGpuRecoveryCapacity(GpuRecoveryState state, long nowTicks, int freeMegabytes, bool measured)
    {
        if (!measured) return state with { NextProbeUtcTicks = nowTicks + ProbeDelayTicks(state.BackoffLevel) };
        if (freeMegabytes >= ResourceBudget.ReaderReserveMegabytesFor(1))
            return state with { ConsecutiveFitProbes = state.ConsecutiveFitProbes + 1, NextProbeUtcTicks = nowTicks + GpuRecoveryProbeInterval.Ticks };
        var backoff = Math.Min(state.BackoffLevel + 1, GpuRecoveryMaximumBackoffLevel);
        return state with { ConsecutiveFitProbes = 0, BackoffLevel = backoff, NextProbeUtcTicks = nowTicks + ProbeDelayTicks(backoff) };
    }

    internal static GpuRecoveryState AfterStandInReturnBegins(GpuRecoveryState state) =>
        state with { ReturnsTried = state.ReturnsTried + 1, ConsecutiveFitProbes = 0 };

    /// <summary>
    /// A failed card start arms recovery with a backed-off first probe. A card too full, or a start
    /// that ran out of time, leaves the processor reader standing in (crowded when the card was full).
    /// </summary>
    internal static GpuRecoveryState AfterGpuStartFailure(GpuRecoveryState state, bool cardCapacity, long nowTicks, bool timedOut)
    {
        var backoff = state.Armed ? Math.Min(state.BackoffLevel + 1, GpuRecoveryMaximumBackoffLevel) : 0;
        return state with
        {
            Armed = true,
            ConsecutiveFitProbes = 0,
            BackoffLevel = backoff,
            NextProbeUtcTicks = nowTicks + ProbeDelayTicks(backoff),
            StandIn = state.StandIn || cardCapacity || timedOut,
            Crowded = cardCapacity || (state.StandIn && state.Crowded),
        };
    }

    internal bool StandsInForCard { get { lock (_gpuRecoverySync) return _gpuRecoveryState.StandIn; } }

    internal bool StandsInForCrowdedCard { get { lock (_gpuRecoverySync) return _gpuRecoveryState is { StandIn: true, Crowded: true }; } }

    internal static RuntimeStartFailure ClassifyRuntimeStartFailure(Exception failure) => failure switch
    {
        OperationCanceledException => RuntimeStartFailure.Cancelled,
        GpuCapacityUnavailableException => RuntimeStartFailure.CardCapacity,
        RuntimeExitedDuringLoadException { SaidOutOfMemory: true } or OutOfMemoryException or InsufficientMemoryException => RuntimeStartFailure.OutOfMemory,
        RuntimeExitedDuringLoadException => RuntimeStartFailure.ExitedDuringLoad,
        RuntimeResidencyUnprovedException => RuntimeStartFailure.ResidencyRefused,
        RuntimeGenerationChangedException => RuntimeStartFailure.GenerationChanged,
        RuntimeUnreachableException => RuntimeStartFailure.Unreachable,
        TimeoutException => RuntimeStartFailure.TimedOut,
        DllNotFoundException => RuntimeStartFailure.MissingComponent,
        FileNotFoundException or DirectoryNotFoundException => RuntimeStartFailure.MissingPack,
        InvalidDataException => RuntimeStartFailure.EvidenceIncomplete,
        _ => RuntimeStartFailure.Other,
    };

    internal static string RuntimeStartFailureWord(RuntimeStartFailure failure) => failure switch
    {
        RuntimeStartFailure.MissingPack => "missing-pack",
        RuntimeStartFailure.MissingComponent => "missing-component",
        RuntimeStartFailure.CardCapacity => "card-capacity",
        RuntimeStartFailure.OutOfMemory => "out-of-memory",
        RuntimeStartFailure.ExitedDuringLoad => "exited-during-load",
        RuntimeStartFailure.EvidenceIncomplete => "evidence-incomplete",
        RuntimeStartFailure.ResidencyRefused => "residency-refused",
        RuntimeStartFailure.GenerationChanged => "generation-changed",
        RuntimeStartFailure.Unreachable => "unreachable",
        RuntimeStartFailure.TimedOut => "timed-out",
        RuntimeStartFailure.Cancelled => "cancelled",
        _ => "other",
    };

    /// <summary>A processor start that ran out of memory or died loading at more than one slot is tried once more at one.</summary>
    internal static bool RetriesProcessorStartAtOneSlot(bool usesGpu, int lastStartSlots, int attempt, RuntimeStartFailure failure) =>
        !usesGpu && attempt == 1 && lastStartSlots > 1
            && failure is RuntimeStartFailure.OutOfMemory or RuntimeStartFailure.ExitedDuringLoad;

    /// <summary>
    /// A card start that died loading, ran out of time, or was refused residency is tried once more
    /// on the card, and only when its child is proved gone; a full card or a missing pack is not.
    /// </summary>
    internal static bool RetriesCardStartOnce(bool usesGpu, RuntimeStartFailure failure, int attempt, bool hadChild, bool childGone) =>
        usesGpu && attempt == 1 && hadChild && childGone
            && failure is RuntimeStartFailure.ExitedDuringLoad or RuntimeStartFailure.TimedOut
                or RuntimeStartFailure.ResidencyRefused or RuntimeStartFailure.OutOfMemory;

    /// <summary>
    /// The child has exited, or the id it had now names no process or a process started at
    /// another time (the id was reused).
    /// </summary>
    private static bool ChildExitIsProved(Process child, int processId, DateTime? started)
    {
        try
        {
            if (child.HasExited || child.WaitForExit(TimeSpan.FromSeconds(5))) return true;
        }
        catch (InvalidOperationException)
        {
            // The process object no longer tracks a process; the id below decides.
        }
        if (processId == 0) return false;
        try
        {
            using var current = Process.GetProcessById(processId);
            return started is { } at && current.StartTime != at;
        }
        catch (ArgumentException)
        {
            return true;
        }
        catch (InvalidOperationException)
        {
            return true;
        }
    }

    /// <summary>The widest replica the card's free memory holds beside its current width, keeping <paramref name="keptFreeMegabytes"/> for OCR.</summary>
    internal static int ReplicaSlotsSupportedBy(int freeMegabytes, int slots, int keptFreeMegabytes)
    {
        var spare = freeMegabytes - keptFreeMegabytes + ResourceBudget.ReplicaReadyMegabytesFor(slots);
        for (var width = ResourceBudget.CardReaderMaxSlots; width > 1; width--)
            if (ResourceBudget.ReplicaReadyMegabytesFor(width) <= spare) return width;
        return 1;
    }

    /// <summary>
    /// The width the replica may take: what memory holds, no wider than planned; while the card
    /// did not keep its parallelism (other work crowds it) the replica is not widened.
    /// </summary>
    internal static int ReplicaWidthSupported(bool keptParallelism, int slots, int plannedSlots, int supportedByMemory) =>
        Math.Max(1, Math.Min(supportedByMemory, keptParallelism ? plannedSlots : Math.Min(slots, plannedSlots)));

    /// <summary>
    /// The speed boost's retry: the card is measured now, on the spot. A reading that fits counts
    /// as one fit probe and brings the next probe forward, so the return still rests on two fresh
    /// readings; one that does not fit backs the probes off. An operator's ask counts as the demand
    /// recovery waits for after finite OCR.
    /// </summary>
    internal Task<SpeedBoostRetry> RetrySpeedBoostAsync(CancellationToken cancellationToken, bool operatorAsked = true)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var (free, measured) = ResourceBudget.ProbeFreeVram();
        var fits = measured && free >= ResourceBudget.ReaderReserveMegabytesFor(1);
        if (operatorAsked) Volatile.Write(ref _gpuRecoveryRequiresDemand, 0);
        string outcome;
        lock (_gpuRecoverySync)
        {
            var now = DateTime.UtcNow.Ticks;
            if (!_gpuRecoveryState.Armed)
                outcome = "not-standing-in";
            else if (!measured)
                outcome = "not-measured";
            else
            {
                _gpuRecoveryState = ObserveGpuRecoveryCapacity(_gpuRecoveryState, now, free, true);
                if (fits) _gpuRecoveryState = _gpuRecoveryState with { NextProbeUtcTicks = now };
                outcome = fits ? "fits-returns-when-idle" : "card-full";
            }
        }
        EngineLog.Write($"Speed boost retry: {EngineLogTerm.Word(outcome)} ({(measured ? free : -1)} MiB free, operator={operatorAsked}).");
        return Task.FromResult(new SpeedBoostRetry(free, measured, fits, outcome));
    }
}
