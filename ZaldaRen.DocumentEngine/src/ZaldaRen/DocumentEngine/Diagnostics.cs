namespace ZaldaRen.DocumentEngine;

/// <summary>
/// One document arriving during an offline replay, and whether the answer for it was right.
/// </summary>
/// <param name="Position">Where it sits in the arrival order.</param>
/// <param name="AllRight"><see langword="true"/> when the engine's answer matches the file's.</param>
/// <param name="WrongFields">The fields, by name, that disagree.</param>
/// <param name="TableRight">Whether the table was read right.</param>
public sealed record OfflineArrival(
    int Position,
    string? Source,
    string? DocumentType,
    bool AllRight,
    IReadOnlyList<string> WrongFields,
    bool TableRight,
    string? TableDiff = null)
{
    /// <summary>Whether the kind of document was right.</summary>
    public bool TypeRight { get; init; } = true;
}

/// <summary>
/// A replay's account: how much of it was right and how much was not.
/// </summary>
public sealed record OfflineReplayReport(
    int Documents,
    int FullyRight,
    double FieldAccuracy,
    double TableAccuracy,
    double Seconds,
    IReadOnlyList<OfflineArrival> Arrivals,
    IReadOnlyList<string>? FinalRules = null)
{
    /// <summary>The variants measured during the replay.</summary>
    public IReadOnlyList<OfflineVariant> Variants { get; init; } = Array.Empty<OfflineVariant>();
}

/// <summary>
/// One variant's pass inside an offline replay, with its accuracy and release counts.
/// </summary>
public sealed record OfflineVariant(
    string Name,
    int Documents,
    int FullyRight,
    int ScoredFields,
    int WrongFields,
    double FieldAccuracy,
    int Tables,
    int RightTables,
    int Released,
    int ReleasedWrongDocuments,
    int ReleasedWrongFields)
{
    /// <summary>Documents released live that batch reanalysis then turned wrong.</summary>
    public int TurnedWrong { get; init; }

    /// <summary>
    /// Every document that was released, with its correctness at the point of release.
    /// </summary>
    public IReadOnlyList<OfflineRelease> Releases { get; init; } = Array.Empty<OfflineRelease>();

    /// <summary>
    /// Per reliability band, how many stopped right, how many stopped wrong, and how many continued.
    /// </summary>
    public IReadOnlyList<OfflineBand> Reliability { get; init; } = Array.Empty<OfflineBand>();

    /// <summary>How many releases were held for each reason.</summary>
    public IReadOnlyDictionary<string, int> HoldReasons { get; init; } = new Dictionary<string, int>();
}
