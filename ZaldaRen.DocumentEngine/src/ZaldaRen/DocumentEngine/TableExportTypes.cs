/*
 * Records for boundary replay results: counts of correct and wrong start and continuation calls,
 * with precision, recall and F1. The report adds skipped labels, elapsed time and wrong cases,
 * plus optional mining and validation slices.
 */
namespace ZaldaRen.DocumentEngine;

public sealed record BoundaryReplaySlice(
    int Labels,
    int Starts,
    int Continuations,
    int CorrectStarts,
    int CorrectContinuations,
    int FalseStarts,
    int MissedStarts,
    double Precision,
    double Recall,
    double F1,
    IReadOnlyList<string> Rights)
{
    public int Right => CorrectStarts + CorrectContinuations;
    public int Wrong => FalseStarts + MissedStarts;
    /// <summary>
    /// Each wrong call costs four right ones: 10 labels, 8 right and 2 wrong give (8 − 8) / 10 = 0.
    /// Zero labels yield 0 instead of dividing by zero.
    /// </summary>
    public double Fitness => Labels == 0 ? 0 : (Right - Wrong * 4.0) / Labels;
}

public sealed record BoundaryReplayReport(
    int Labels,
    int Skipped,
    int Starts,
    int Continuations,
    int CorrectStarts,
    int CorrectContinuations,
    int FalseStarts,
    int MissedStarts,
    double Precision,
    double Recall,
    double F1,
    long Milliseconds,
    IReadOnlyList<string> Rights,
    IReadOnlyList<string> Wrongs,
    string? Note = null,
    BoundaryReplaySlice? Mining = null,
    BoundaryReplaySlice? Validation = null)
{
    public int Right => CorrectStarts + CorrectContinuations;
    public int Wrong => FalseStarts + MissedStarts;
    /// <summary>
    /// Same scoring as the slice, over the report's totals.
    /// </summary>
    public double Fitness => Labels == 0 ? 0 : (Right - Wrong * 4.0) / Labels;
}
