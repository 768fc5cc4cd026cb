/*
 * Bundles four counts, a nullable flag and a score into one sealed value record.
 */
namespace ZaldaRen.DocumentEngine;


/// <summary>
/// As a record, two instances are equal when all six values match.
/// </summary>
public sealed record FieldConfidenceBasis(
    int Right, int Answers, int ShapeRight, int ShapeAnswers, bool? LooksConfirmed, double ReaderScore);
