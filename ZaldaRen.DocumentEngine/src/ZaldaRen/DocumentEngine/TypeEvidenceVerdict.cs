namespace ZaldaRen.DocumentEngine;

/// <summary>
/// What replaying one type signal against the confirmed documents showed: how often it answered
/// and was right, the documents it put right, turned wrong or changed otherwise, whether that
/// record licenses it, the assurance its error bound leaves, the field a sender signal reads, the
/// same counts on held-back documents, and whether the signal is in force.
/// </summary>
public sealed record TypeEvidenceVerdict(
    string Signal,
    string DocumentType,
    int Answers,
    int AnswersRight,
    int PutRight,
    int TurnedWrong,
    int OtherChanges,
    bool Licensed,
    double Assurance,
    string? Field,
    int HeldBackPutRight,
    int HeldBackTurnedWrong,
    bool InForce);
