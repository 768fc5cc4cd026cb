/*
 * Declares immutable records: FieldSchema describes one field to extract, with reading and repair
 * options that all default, and CorrectionInput carries a correction as a kind, a target id and
 * optional JSON text for before, after and metadata.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZaldaRen.DocumentEngine;

/// <summary>One field the extractor should look for.</summary>
public sealed record FieldSchema(
    string Name,
    string Kind = "text",
    bool Required = false,
    bool ReadText = true,
    bool ReadBarcode = false,
    string? Description = null,
    bool Multiple = false,
    string? Id = null,
    string? SemanticId = null,
    string? BarcodeSymbology = null,
    string? BarcodeValuePrefix = null,
    string? ValuePattern = null,
    string? FormatExample = null,
    string? ReadingInstruction = null,
    int LearnedFromCount = 0,
    bool ShiftLineItemColumns = false,
    bool RepairUnbalancedQuantity = false,
    string? DefaultValue = null)
{
    /// <summary>
    /// Omitted from serialized JSON when null. Being outside the positional constructor, it can
    /// only be set through an object initializer or a with-expression.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public TableReadingPlan? TableReadingPlan { get; init; }

    /// <summary>
    /// Omitted from serialized JSON while false, its default, so only true is ever written.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public bool CutsToShape { get; init; }
}

/// <summary>One learning correction requested by a user or service.</summary>
public sealed record CorrectionInput(
    string Kind,
    string TargetId,
    string? BeforeJson = null,
    string? AfterJson = null,
    string? MetadataJson = null);
