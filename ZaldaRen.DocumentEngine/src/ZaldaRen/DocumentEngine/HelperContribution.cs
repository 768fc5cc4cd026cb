namespace ZaldaRen.DocumentEngine;

/// <summary>
/// What one borrowed inference backend contributed to the most recent batch.
/// </summary>
public sealed record HelperContribution(
    string Name,
    string BaseUrl,
    int Capacity,
    int CapacityUsedThisBatch,
    int UnitsCompleted,
    int PagesCompleted,
    int UnitsRequeuedLocally,
    int LateAnswersDiscarded,
    string LastRefusal = null,
    string Unavailable = null);
