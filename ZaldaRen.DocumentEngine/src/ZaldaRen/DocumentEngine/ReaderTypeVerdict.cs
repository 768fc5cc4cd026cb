using ZaldaRen.SemanticReader;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// One reader type's arbitration outcome. Pure data — no JSON node is
/// referenced, so the optimiser may dispose either rule document once
/// arbitration is complete.
/// </summary>
/// <param name="Type">The reader type token.</param>
/// <param name="HeldBackDocuments">The number of held-back documents for this type.</param>
/// <param name="Incumbent">The incumbent direction's corpus-wide tally for this type.</param>
/// <param name="Candidate">The candidate direction's corpus-wide tally for this type.</param>
/// <param name="Regressions">The candidate direction's regression count for this type.</param>
/// <param name="Adopt"><see langword="true"/> when the candidate direction's document wins this type; <see langword="false"/> when the incumbent direction's document keeps the type.</param>
/// <param name="Reason">The verdict reason.</param>
internal sealed record ReaderTypeVerdict(
    string Type,
    int HeldBackDocuments,
    RuleTally Incumbent,
    RuleTally Candidate,
    int Regressions,
    bool Adopt,
    string Reason);
