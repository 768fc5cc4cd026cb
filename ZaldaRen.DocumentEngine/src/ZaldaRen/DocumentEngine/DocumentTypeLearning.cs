/*
 * Immutable value records hold verified and agreed counts per document type and per field, plus a
 * summary of a batch's reprocessing impact.
 */
namespace ZaldaRen.DocumentEngine;

public sealed record LearningTypeScore(string TypeName, int Verified, int Agreed, double Agreement);
public sealed record LearningFieldScore(string FieldName, int Verified, int Agreed, double Agreement);
/// <summary>
/// Counts and flags are stored exactly as given, and nothing here checks them against each other.
/// </summary>
public sealed record BatchReprocessImpact(string BatchId, int TotalDocumentCount,
  int UntouchedDocumentCount, int ProtectedDocumentCount,
  int ProtectedTypeDocumentCount, int ProtectedFieldCount,
  int ProtectedLineItemDocumentCount, int BoundaryChangeCount,
  int CorrectionEventCount, bool HasProtectedWork, bool CanRefreshFields,
  bool CanReseparate);
