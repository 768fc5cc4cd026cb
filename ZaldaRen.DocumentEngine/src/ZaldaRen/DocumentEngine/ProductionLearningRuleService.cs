/*
 * Immutable records that describe a rule-learning round for one field of a document type: the
 * request carries the current instruction and training examples of predicted versus confirmed
 * values, the proposal returns a new instruction, and feedback reports a value with its mistakes.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace ZaldaRen.DocumentEngine;

internal sealed record LearningRuleExample(
    string DocumentId,
    string DocumentText,
    string PredictedValue,
    string ConfirmedValue)
{
    public IReadOnlyList<string> TargetDifferences { get; init; } = [];
    public IReadOnlyList<string> TargetReviewIssues { get; init; } = [];
    /// <summary>
    /// JsonIgnore leaves page results and images out of System.Text.Json output, so these records
    /// keep them in memory only.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<PageResult> SourcePages { get; init; } = [];
    [JsonIgnore]
    public IReadOnlyList<string> SourceImages { get; init; } = [];
}

/// <summary>
/// PreviousAttempts stays null, not empty, when the caller omits it.
/// </summary>
internal sealed record LearningRuleRequest(
    string DocumentType,
    string Field,
    string Kind,
    string CurrentInstruction,
    IReadOnlyList<LearningRuleExample> Training,
    IReadOnlyList<LearningRuleAttempt>? PreviousAttempts = null)
{
    public TableReadingPlan? CurrentTableReadingPlan { get; init; }
    [JsonIgnore]
    public TrainingImageObservationMemo? TrainingImageMemo { get; init; }
}

internal sealed record LearningRuleProposal(string Instruction, string Explanation)
{
    public TableReadingPlan? TableReadingPlan { get; init; }
}

internal sealed record LearningRuleFieldMistake(string Field, string Value, string ConfirmedValue);

/// <summary>
/// Pairs a value with the mistakes it caused in other fields, each giving the wrong value and the
/// confirmed one.
/// </summary>
internal sealed record LearningRuleFeedback(
    string Value,
    IReadOnlyList<LearningRuleFieldMistake> OtherFieldMistakes)
{
    public IReadOnlyList<string> TargetReviewIssues { get; init; } = [];
}
