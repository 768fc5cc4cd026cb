namespace ZaldaRen.DocumentEngine;

/// <summary>How often one cue was seen for a document type, and how often it was right.</summary>
public sealed record TypeCueVerdict(
    string Cue,
    string DocumentType,
    int Seen,
    int Right,
    bool Decisive);

/// <summary>How one document type moves, and what it moved to.</summary>
public sealed record TypeEvidenceTypeResult(
    string DocumentType,
    int Confirmed,
    int RightBefore,
    int RightAfter,
    int PutRight,
    int TurnedWrong,
    int RecentConfirmed = 0,
    int RecentRightBefore = 0,
    int RecentRightAfter = 0,
    IReadOnlyDictionary<string, int>? TurnedWrongTo = null);

/// <summary>What one measurement of the evidence hierarchy found.</summary>
public sealed record TypeEvidenceMeasurement(
    int ConfirmedDocuments,
    int ConfirmedKinds,
    string SenderField,
    IReadOnlyList<TypeEvidenceVerdict> Verdicts,
    IReadOnlyList<TypeCueVerdict> Cues,
    int CombinedPutRight,
    int CombinedTurnedWrong,
    int CombinedOtherChanges,
    IReadOnlyList<TypeEvidenceTypeResult> ByType,
    string Measures);
