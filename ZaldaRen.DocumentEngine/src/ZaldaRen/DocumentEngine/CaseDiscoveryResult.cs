/*
 * Immutable record of counts, kept names and before/after test figures from one run.
 */
namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Positional record, so two instances are equal when every parameter value is equal.
/// </summary>
public sealed record CaseDiscoveryResult(
    int Candidates,
    int Shortlist,
    IReadOnlyList<string> Kept,
    int TestPayBefore, int TestPayAfter,
    int TestRightBefore, int TestRightAfter,
    int TestCount);
