namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The verdict reached for one learned field of one document type: how many
/// answers it gave, how many it put right, how many it turned wrong, and
/// whether it is in force.
/// </summary>
public sealed record ShapeCutVerdict(
    string DocumentType,
    string Field,
    int Answers,
    int PutRight,
    int TurnedWrong,
    bool InForce);
