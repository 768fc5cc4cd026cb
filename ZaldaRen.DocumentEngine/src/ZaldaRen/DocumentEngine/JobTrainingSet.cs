/*
 * Immutable records describing a training set: a manifest of versions, counts, byte size, slices
 * and an optional origin, plus records for pages, types and field answers.
 */
using System.Collections.Generic;

namespace ZaldaRen.DocumentEngine;

public sealed record JobTrainingSetManifest(
    int FormatVersion,
    int LearnerVersion,
    int DocumentCount,
    int PageCount,
    long Bytes,
    IReadOnlyList<JobTrainingSetSlice> Split,
    JobTrainingSetOrigin? Origin);

public sealed record JobTrainingSetPage(int Number, string? Image, string? ImageSha256, string? Ocr);

public sealed record JobTrainingSetType(
    string Name,
    string AnsweredBy,
    string Kind,
    string? VerifiedAt,
    string? Predicted,
    double? PredictedConfidence);

/// <summary>
/// Repeats the answering, verification and prediction fields of JobTrainingSetType, and adds the
/// field name, answer, canonical form, validation status and features.
/// </summary>
public sealed record JobTrainingSetAnswer(
    string Field,
    string? Answer,
    string? Canonical,
    string? ValidationStatus,
    string AnsweredBy,
    string Kind,
    string? VerifiedAt,
    string? Predicted,
    double? PredictedConfidence,
    string? Features);
