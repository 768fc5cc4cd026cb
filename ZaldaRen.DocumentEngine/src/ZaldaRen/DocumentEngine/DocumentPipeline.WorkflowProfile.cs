namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline
{
    /// <summary>
    /// A line of business a new job may belong to: its name, how many of its cue types must appear
    /// among the inferred types, the cue types, and the types such a job is expected to meet.
    /// </summary>
    private sealed record WorkflowProfile(
        string Name,
        int MinimumCueMatches,
        IReadOnlySet<string> CueTypes,
        IReadOnlyList<string> ExpectedTypes);
}
