namespace ZaldaRen.DocumentEngine;

/// <summary>Records one boundary decision made for a job.</summary>
internal sealed record BoundaryLessonReceipt(
    string JobId,
    string DecisionId,
    bool StartsNewDocument);

/// <summary>
/// Stores one repeatable geometry assessment. Replaying a configuration without this
/// lesson must still reproduce Current's split; otherwise blank paper can gain force as
/// soon as repair learning is disabled again.
/// </summary>
internal sealed record BoundaryRuntimeLesson(
    string JobId,
    string DecisionId,
    BoundaryReplayConfiguration Current,
    BoundaryReplayConfiguration WithoutLesson)
{
    /// <summary>
    /// Equality goes through JSON so list contents count, not references; null profile lists
    /// compare equal to empty ones.
    /// </summary>
    internal bool Matches(string mode, string prefix, IReadOnlyList<BoundaryOpeningProfile> openings,
        IReadOnlyList<BoundaryContinuationProfile> continuations, BoundaryTuning tuning)
        => System.Text.Json.JsonSerializer.Serialize(Current) == System.Text.Json.JsonSerializer.Serialize(
            new BoundaryReplayConfiguration(
                mode,
                prefix,
                openings ?? Array.Empty<BoundaryOpeningProfile>(),
                continuations ?? Array.Empty<BoundaryContinuationProfile>(),
                tuning));
}
