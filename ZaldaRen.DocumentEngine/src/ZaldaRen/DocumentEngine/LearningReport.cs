using System.Collections.Generic;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The agent's running scorecard against a provider.
/// </summary>
public sealed record LearningScorecard(
    string JobId,
    int VerifiedTypeCount,
    int VerifiedFieldCount,
    int VerifiedBoundaryCount,
    double TypeAgreement,
    double FieldAgreement,
    double BoundaryAgreement,
    bool EnoughToJudge,
    bool EnoughForTypeRate,
    bool EnoughForFieldRate,
    bool EnoughForBoundaryRate,
    IReadOnlyList<LearningTypeScore> Types,
    IReadOnlyList<LearningFieldScore> Fields);

/// <summary>
/// The progress surface: what still separates the agent from the next
/// step, in counts only.
/// </summary>
public sealed record LearningProgress(
    string Kind,
    string Subject,
    int Have,
    int Need,
    int Remaining,
    int Waiting,
    string Unlocks);
