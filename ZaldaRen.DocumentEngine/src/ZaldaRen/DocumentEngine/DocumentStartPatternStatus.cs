namespace ZaldaRen.DocumentEngine;


/// <summary>
/// A start pattern laid down for a document type during one job (the bulk report's
/// Start pattern sheet): the observed type sequence with its separation mode, and
/// whether it was in force — adopted and applied — for that job.
/// </summary>
public sealed record DocumentStartPatternStatus(
    string JobId,
    string Pattern,
    string SeparationMode,
    bool InForce);
