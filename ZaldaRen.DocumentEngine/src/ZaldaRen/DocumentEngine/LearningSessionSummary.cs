/*
 * Declares two immutable data records: a learning session summary with timestamps and counters,
 * and a small running-state snapshot.
 */
namespace ZaldaRen.DocumentEngine;

public sealed record LearningSessionSummary(
    string Id,
    string JobId,
    string Mode,
    string State,
    DateTimeOffset StartedAt,
    DateTimeOffset UpdatedAt,
    DateTimeOffset? EndedAt,
    int Tried,
    int Refused,
    int OperationalFailures,
    LearningStatus LastCheckpoint);

/// <summary>
/// NothingToImprove defaults to false when callers pass only the first two arguments.
/// </summary>
public sealed record LearningRunState(bool Running, DateTimeOffset StartedAt, bool NothingToImprove = false);
