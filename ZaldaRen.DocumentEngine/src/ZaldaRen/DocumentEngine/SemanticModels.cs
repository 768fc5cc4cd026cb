/*
 * Immutable records hold a semantic extraction result (document type, fields, line items) and the
 * per-page OCR evidence used to recover line items.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldaRen.DocumentEngine;

public sealed record SemanticLineItem(
    string Description,
    decimal? Quantity,
    decimal? UnitPrice,
    decimal? Amount,
    double Confidence,
    string EvidenceText,
    string? Source = null)
{
    /// <summary>
    /// JsonIgnore keeps this learned-row data in memory only; serialized line items omit it.
    /// </summary>
    [JsonIgnore]
    public LearnedTableRowEvidence? LearnedRowEvidence { get; init; }

    [JsonIgnore]
    public string? LearningExperimentId { get; init; }
}

public sealed record LearnedTableRowEvidence(
    string GridIdentity,
    string RowId,
    LineItemCellEvidence Cells);

public sealed record SemanticExtraction(
    SemanticValue DocumentType,
    IReadOnlyList<SemanticField> Fields,
    IReadOnlyList<SemanticLineItem> LineItems);

/// <summary>
/// Extra pages and protected row indexes default to null, so single-page callers can leave them
/// out.
/// </summary>
public sealed record LineItemRecoveryEvidence(
    int PageNumber,
    OcrBox BodyRegion,
    OcrPageResult Page,
    int PrintedRowCount,
    IReadOnlyList<LineItemRecoveryPageEvidence>? AdditionalPages = null,
    IReadOnlyList<int>? ProtectedPhysicalRowIndexes = null);

/// <summary>
/// Same page evidence as the main record, without its optional lists.
/// </summary>
public sealed record LineItemRecoveryPageEvidence(
    int PageNumber,
    OcrBox BodyRegion,
    OcrPageResult Page,
    int PrintedRowCount);
