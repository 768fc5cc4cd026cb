/*
 * Line-item rows and their per-cell evidence are carried as immutable records. Their JSON form
 * leaves out optional fields: flags are dropped while false, and strings or evidence while null.
 */
using System.Text.Json.Serialization;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Quantity, UnitPrice and Amount are nullable, so a missing cell stays null instead of becoming
/// zero.
/// </summary>
public sealed record LineItemRow(
    int RowNumber,
    string Description,
    decimal? Quantity,
    decimal? UnitPrice,
    decimal? Amount,
    double Confidence,
    bool ArithmeticValidated,
    int PageNumber,
    IReadOnlyList<int> EvidenceLineIndexes,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool Verified = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Source = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] LineItemCellEvidence? CellEvidence = null)
{
    /// <summary>
    /// Init-only, so it can be set only in an object initializer or a with expression.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ExportReaderIdentity { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? LearningExperimentId { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool OperatorTyped { get; init; }
}

/// <summary>
/// Captures where each cell of a line-item row came from.
/// </summary>
public sealed record LineItemCellEvidence(
    int PageNumber,
    IReadOnlyList<int> DescriptionLineIndexes,
    IReadOnlyList<int> QuantityLineIndexes,
    IReadOnlyList<int> UnitPriceLineIndexes,
    IReadOnlyList<int> AmountLineIndexes);
