using System.Collections.Generic;

namespace ZaldaRen.DocumentEngine;

/// <summary>A junk shape the search tried: its words, and how it scored searched and held back.</summary>
public sealed record JunkShapeCandidate(
    string ShapeId,
    int Members,
    int Support,
    JunkShapeSliceScore Search,
    JunkShapeSliceScore HeldBack,
    int Regressions,
    string Held,
    IReadOnlyList<string> Words);

/// <summary>A junk shape in force, with what it measured and how that came out.</summary>
public sealed record JunkShapeInForce(
    string ShapeId,
    int Members,
    JunkShapeSliceScore Measured,
    int Regressions,
    string Outcome);

/// <summary>A job's junk-shape report: its counts, the candidates tried and the shapes in force.</summary>
public sealed record JunkShapeReport(
    string JobId,
    int JunkAnswers,
    int DocumentAnswers,
    int Kinds,
    int ContrastLeftOut,
    int SparsePages,
    IReadOnlyList<JunkShapeCandidate> Candidates,
    IReadOnlyList<JunkShapeInForce> InForce,
    string Scope);
