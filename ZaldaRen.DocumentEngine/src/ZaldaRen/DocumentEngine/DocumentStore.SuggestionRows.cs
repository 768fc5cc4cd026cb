/*
 * Declares private immutable records inside the partial DocumentStore, shaping data such as
 * suggestion drafts, line-item corrections and page-boundary observations.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    private sealed record SuggestionCandidateDraft(string Key, string Kind, string Title, string Detail, int SupportCount, double EstimatedPrecision, string TargetTypeId, string? TargetFieldId, string PayloadJson, string EvidenceJson);
    /// <summary>
    /// Each value read from the document is paired with a fixed counterpart, and any of the six may
    /// be null.
    /// </summary>
    private sealed record LineItemCorrectionRow(string DocumentId, string DocumentTypeId, string TargetId, decimal? ReadQuantity, decimal? ReadUnitPrice, decimal? ReadAmount, decimal? FixedQuantity, decimal? FixedUnitPrice, decimal? FixedAmount);
    private sealed record VerifiedFieldValueRow(string BatchId, string DocumentId, string FieldName, string VerifiedValue);
    private sealed record BatchResultRow(string BatchId, ProcessResult Result);
    /// <summary>
    /// VerifiedStart is a nullable bool, so an observation can exist without a verified answer.
    /// </summary>
    private sealed record BoundaryObservationRow(string BatchId, int RightPageNumber, bool? VerifiedStart, string FeaturesJson);
}
