namespace ZaldaRen.DocumentEngine;

/// <summary>How a fresh read of one job scores against what people confirmed for it.</summary>
/// <param name="Note">Why the score says what it says.</param>
/// <param name="Fields">The per-field scores for the scored documents.</param>
internal sealed record FreshReadScore(
    string JobId,
    int TruthDocuments,
    int Matched,
    int FreshDocuments,
    int TypesRight,
    int TypesOf,
    IReadOnlyList<FreshFieldScore> Fields,
    string Note,
    IReadOnlyList<string>? TypeMisses = null,
    int MachineConfirmed = 0,
    int PersonConfirmed = 0,
    int FirstTypesRight = 0);
