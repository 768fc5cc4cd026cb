namespace ZaldaRen.DocumentEngine;


/// <summary>
/// The graded result sweep the command centre's brain reads (Stage 3). The three
/// layout scribes run the same ritual: for each finished belt check, derive its
/// true layout, ask the identity to replay it, and set the answer against it.
/// Before this lived in the console host per scribe; the candidate scoring and
/// equal-split policy already lived in the core — this finishes the set. Report
/// vocabulary only; no choosing, writing, review, memory, or schema change.
/// </summary>
public sealed record LayoutReplayReport(
    int Labels,
    int Skipped,
    int Right,
    int Wrong,
    int Declined,
    double Precision,
    double Coverage,
    double Fitness,
    long Milliseconds,
    IReadOnlyList<LayoutReplayKind> Kinds,
    IReadOnlyList<string> Wrongs,
    int InkReadyTargets = 0,
    int InheritedEntries = 0,
    int LocalLayouts = 0,
    IReadOnlyList<string>? Rights = null,
    string? Note = null);
