/*
 * Declares three immutable positional records that only carry data and have no behavior. Because
 * they are records, two instances are equal when all of their properties are equal.
 */
using System.Security.Cryptography;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// VerifiedAt is the only nullable member, so an example may exist without a verification time.
/// </summary>
public sealed record FieldValueExample(
    string BatchId,
    string DocumentId,
    string FieldName,
    string PredictedValue,
    double PredictedConfidence,
    string VerifiedValue,
    string CanonicalValue,
    string ValidationStatus,
    string VerificationSource,
    DateTimeOffset? VerifiedAt,
    string FeaturesJson);
/// <summary>
/// Confidence is held as a string, unlike the double confidence in FieldValueExample. X, Y, Width
/// and Height give the barcode's bounding box.
/// </summary>
public sealed record BarcodeResult(
    string Value,
    string Symbology,
    string Confidence,
    int X,
    int Y,
    int Width,
    int Height);
public sealed record LearnedScalarRouteUseReceipt(
    string Schema,
    string JobId,
    string DocumentId,
    string DocumentTypeKey,
    string FieldKey,
    long CorrectionGeneration,
    int ProposalVersion,
    string CandidateKind,
    string ModelRevision,
    string ModelSha256,
    string FeatureAbiSha256,
    string TokenProposalAbiSha256,
    string AvoidedOperation,
    int PageNumber,
    int Start,
    int End);
