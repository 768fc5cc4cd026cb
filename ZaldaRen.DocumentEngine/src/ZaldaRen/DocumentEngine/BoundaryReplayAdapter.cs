/*
 * Records the inputs to a boundary replay: a stream of page results with its source starts,
 * confirmed starts and optional image fingerprints, plus candidate configurations paired with
 * their measurements.
 */
#nullable enable

namespace ZaldaRen.DocumentEngine;

internal sealed record BoundaryExperimentSource(
    BoundaryReplayStream Stream,
    IReadOnlyList<string> PageFingerprints,
    int KnownMissingContextPages = 0,
    IReadOnlySet<string>? SpentFinalSources = null);

internal sealed record BoundaryCandidateMeasurement(
    BoundaryReplayConfiguration Candidate,
    BoundaryConfigurationMeasurement Measurement);

internal sealed record BoundaryReplayStream(
    string Id,
    IReadOnlyList<PageResult> Pages,
    IReadOnlySet<int> SourceStarts,
    IReadOnlyDictionary<int, bool> ConfirmedStarts)
{
    public BoundaryImageEvidence? ImageEvidence { get; init; }
}

internal sealed record BoundaryImageEvidence(
    string ReaderIdentity,
    IReadOnlyDictionary<int, BoundaryCascade.PageFingerprint> Pages)
{
    /// <summary>
    /// ToDictionary builds a new map, so later changes to the original Pages map do not reach this
    /// copy.
    /// </summary>
    internal BoundaryImageEvidence Freeze() => new(
        ReaderIdentity,
        Pages.ToDictionary(pair => pair.Key, pair => pair.Value));
}
