using System.Net.Http.Json;
using System.Text.Json;
using ZaldaRen.DocumentEngine.Core;

namespace ZaldaRen.DocumentEngine;

/// <summary>HTTP client for C# Reader-owned semantic source reading.</summary>
internal sealed partial class SemanticExtractionClient : IDisposable
{
    /// <summary>
    /// Snapshot of which extraction stages finished for one reader contract; each flag is set
    /// independently, so a caller must check all four rather than infer one from another.
    /// </summary>
    internal sealed record ChampionCompletionEvidence(string ReaderContractDigest, bool OpenClassificationCompleted, bool FieldDiscoveryCompleted, bool TableDecisionCompleted, bool SchemaComplete);
    private sealed record ClassificationCompletion(string Type, bool Completed);
    /// <summary>
    /// Ties stage completion to input, core and output digests, so the record only vouches for the
    /// exact content those digests were taken from.
    /// </summary>
    private sealed record ChampionDiscoveryCompletion(string InputDigest, string CoreDigest, string OutputDigest, string ReaderContractDigest, bool OpenClassificationCompleted, bool FieldDiscoveryCompleted, bool TableDecisionCompleted, bool SchemaComplete) : IChampionDiscoveryCompletion;

    /// <summary>
    /// Carries everything a running classification needs to resume or be judged; StartedTimestamp
    /// marks when the classification began and is a long tick value rather than a DateTime.
    /// </summary>
    internal sealed record DiscoveryClassificationState(
        string OcrText,
        bool EvidenceIsComplete,
        string Prompt,
        SemanticWorkContext WorkContext,
        string Type,
        bool Completed,
        long StartedTimestamp);

    /// <summary>Durable GPU speed-boost state, persisted beside the cadence it restores (INV30).</summary>
    internal readonly record struct GpuRecoveryState(
        bool Armed,
        int ConsecutiveFitProbes,
        int BackoffLevel,
        long NextProbeUtcTicks,
        // The Stop(2) guard-floor Hold (INV30a): the evidence it produced — returns tried and
        // whether the crowd passage rendered — so an orderly-shutdown cadence write preserves
        // it and the restoring process resumes the Hold instead of amnestying it. Additive on
        // the wire; an empty-Stop write (old holds, floor zero) keeps zeros and nothing resumes.
        bool StandIn = false,
        int ReturnsTried = 0,
        // One crowd pattern across one whole guard span (DD17): a later read's returns
        // inherit the flag from the span's durable first word instead of each re-measuring
        // its own first pass. Default false: cadences and write sites that predate the flag
        // carry nothing and nothing is lost (all-fields default — property-scoped parity rule).
        bool Crowded = false);

    /// <summary>The speed boost's eager word (NON-NEGOTIABLE 2): a blocked guard gets a
    /// point-blank re-measure while the verdict is still being made — never by deferring
    /// the verdict, never by trusting one reader's word alone across two fresh reads.</summary>
    internal sealed partial record SpeedBoostRetry(int FreeGraphicsMemoryMegabytes, bool Measured, bool ReaderFits, string Outcome);
}
