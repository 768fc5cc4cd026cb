/*
 * Declares immutable record types with value equality: inputs and per-row values for line-item
 * extraction, and ground-truth data pairing documents with correction lists and batch results.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using ZaldaRen.CloudSemanticProtocol;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine
{
/// <summary>
/// Only the id, document type and OCR text are required, so callers can build a work item from text
/// alone and accept the default flags.
/// </summary>
internal sealed record LabLineItemWorkItem(
    string Id,
    string DocumentType,
    string OcrText,
    bool EvidenceIsComplete = true,
    bool EvidenceIsTableAligned = false,
    int? ExpectedRowCount = null,
    IReadOnlyList<PageResult>? Pages = null,
    string? PromptVariant = null);

internal sealed record LabParallelLineItemExtractionRequest(
    IReadOnlyList<LabLineItemWorkItem> Documents);
/// <summary>
/// Every member is nullable, so any column of a row may be absent.
/// </summary>
internal sealed record LabLineItemValue(
    string? Description,
    decimal? Quantity,
    decimal? UnitPrice,
    decimal? Amount,
    string? EvidenceText);

public sealed record DocumentCorrectionBatchEntry(
    DocumentResult Document,
    IReadOnlyList<CorrectionInput> Corrections);

public sealed record CorrectionBatchResult(
    int Applied,
    IReadOnlyList<string> MissingDocumentIds);

/// <summary>
/// Every member has a default, so an empty set can be constructed with no arguments.
/// </summary>
public sealed record GroundTruthSet(
    int? ExpectedJobSchemaVersion = null,
    IReadOnlyDictionary<string, string>? Revisions = null,
    IReadOnlyList<GroundTruthBoundaryChange>? Boundaries = null,
    IReadOnlyList<DocumentCorrectionBatchEntry>? Answers = null,
    IReadOnlyList<string>? FinishBatches = null,
    bool FieldsRead = false);
}
