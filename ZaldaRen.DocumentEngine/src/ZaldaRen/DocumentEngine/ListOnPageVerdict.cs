/*
 * Immutable positional record grouping one document type and field with integer tallies, a
 * confidence value, a decision string, a string list and four before/after scores.
 */
using System.Collections.Generic;
namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Record equality compares Trials with its own Equals, so equal contents in separate list
/// instances usually make two verdicts unequal.
/// </summary>
internal sealed record ListOnPageVerdict(
    string DocumentType, string Field, bool InForce,
    int Reach, bool Fuzzy, int Places,
    int Answers, int Asked, int Declined, int PutRight, int Swapped, int FilledWrong,
    int TurnedWrong, int HeldBackPutRight, int HeldBackSwapped, int Unlisted, int UnlistedChanged,
    int SpokeRight, int SpokeWrong, double Confidence, string Decision,
    System.Collections.Generic.IReadOnlyList<string> Trials,
    OwnNameScore Before, OwnNameScore After, OwnNameScore HeldBackBefore, OwnNameScore HeldBackAfter);
