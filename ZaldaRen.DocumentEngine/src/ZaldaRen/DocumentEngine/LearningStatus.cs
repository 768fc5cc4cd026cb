/*
 * Immutable records carrying a learning job's reported state: positional members hold the core
 * counts and candidates, and init-only properties hold optional detail.
 */
namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Positional parameters become init-only properties; Stopping defaults to false and StopReason to
/// null when a caller omits them.
/// </summary>
public sealed record LearningStatus(
    string JobId,
    string Area,
    bool NothingToImprove,
    bool Running,
    DateTimeOffset StartedAt,
    DateTimeOffset UpdatedAt,
    int Tried,
    int Refused,
    int OperationalFailureCount,
    int LabelsAvailable,
    int LabelsMeasured,
    CandidateScore Champion,
    LearningCandidate Best,
    IReadOnlyList<LearningCandidate> Recent,
    IReadOnlyList<string> LabelDisagreements,
    IReadOnlyList<FieldFault> FieldFaults,
    LearnedLayouts Layouts,
    IReadOnlyList<string> Promotions,
    IReadOnlyList<string> Refusals,
    string Narration,
    bool Stopping = false,
    string StopReason = null)
{
    /// <summary>
    /// Set only through object initializers or with-expressions; any left unset keep their default,
    /// which is null for references and zero or false for values.
    /// </summary>
    public LayoutReplayProgress LayoutReplay { get; init; }
    public IReadOnlyList<LearningCandidate> LastAppliedTypeComparison { get; init; }
    public IReadOnlyList<LearningTypeComparison> RetiredTypeComparisons { get; init; }
    public IReadOnlyList<LearningAttemptComparison> Comparisons { get; init; }
    public int LearnerFailureCount { get; init; }
    public IReadOnlyList<HeldLearner> HeldLearners { get; init; }
    public int TriedEarlier { get; init; }
    public int RefusedEarlier { get; init; }
    public bool EndedByFailure { get; init; }
    public LearningSettledEvidence SettledOn { get; init; } = null;
    public string ResumedFrom { get; init; } = null;
}

/// <summary>
/// Generated record equality compares all three integers by value.
/// </summary>
public sealed record LearningSettledEvidence(int Signature, int LayoutStamp, int BoundaryStamp);
