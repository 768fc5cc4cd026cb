/*
 * Holds one document's value read under a candidate rule, whether it matches the confirmed answer,
 * and lists of issues and mistakes, each empty by default.
 */
namespace ZaldaRen.DocumentEngine;

internal sealed record LearningRuleReading(string DocumentId, string Value, bool MatchesConfirmedAnswer)
{
    public IReadOnlyList<string> TargetReviewIssues { get; init; } = Array.Empty<string>();
    public IReadOnlyList<LearningRuleFieldMistake> OtherFieldMistakes { get; init; } = Array.Empty<LearningRuleFieldMistake>();
    public IReadOnlyList<string> TargetDifferences { get; init; } = Array.Empty<string>();
}
