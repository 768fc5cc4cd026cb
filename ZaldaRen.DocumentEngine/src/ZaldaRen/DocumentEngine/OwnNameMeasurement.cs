using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace ZaldaRen.DocumentEngine;

/// <summary>What the rule measured for one field of one document type, and what it changed once the question set is complete.</summary>
internal sealed record OwnNameVerdict(string DocumentType, string Field, bool InForce, string NextBest, int Answers, int AnswersThatAreUs,
    int ReadsOfUs, int PutRight, int LeftBlank, int Swapped, int RightBlanked, int TurnedWrong,
    int HeldBackAnswers, int HeldBackPutRight, int HeldBackLeftBlank, int HeldBackSwapped,
    int NextRight, int NextWrong, double NextConfidence, string Decision,
    OwnNameScore Before, OwnNameScore After, OwnNameScore HeldBackBefore, OwnNameScore HeldBackAfter);

/// <summary>
/// Pairs and Verdicts are read-only lists, so a measurement holds no way to add or drop entries
/// once built; Documents counts the documents measured across the whole set.
/// </summary>
internal sealed record OwnNameMeasurement(int Documents, IReadOnlyList<string> Pairs,
    IReadOnlyList<OwnNameVerdict> Verdicts, string Measures);
