/*
 * Immutable records carry document types, field names and OCR text, either batched under one
 * shared field list or as work items that each hold their own.
 */
using System.Collections.Generic;

namespace ZaldaRen.DocumentEngine;

internal sealed record LabUsefulFieldReconciliationRequest(
    string DocumentType,
    IReadOnlyList<string> Examples,
    IReadOnlyList<string> ProposedDocumentFields,
    IReadOnlyList<string> ProposedLineItemFields,
    IReadOnlyList<string> TableEvidence);

internal sealed record LabScalarDocumentInput(
    string Id,
    string OcrText);

/// <summary>
/// Fields and FieldInstructions are held once for all Documents, and FieldInstructions defaults to
/// null.
/// </summary>
internal sealed record LabBatchedScalarExtractionRequest(
    string DocumentType,
    IReadOnlyList<string> Fields,
    IReadOnlyList<LabScalarDocumentInput> Documents,
    IReadOnlyDictionary<string, string>? FieldInstructions = null);

/// <summary>
/// When omitted, the optional members default to null and PreferNativeGraniteSchema defaults to
/// false.
/// </summary>
internal sealed record LabScalarWorkItem(
    string Id,
    string DocumentType,
    IReadOnlyList<string> Fields,
    string OcrText,
    IReadOnlyDictionary<string, string>? FieldInstructions = null,
    IReadOnlyList<string>? ImagePaths = null,
    bool PreferNativeGraniteSchema = false);

internal sealed record LabParallelScalarExtractionRequest(
    IReadOnlyList<LabScalarWorkItem> Documents);
