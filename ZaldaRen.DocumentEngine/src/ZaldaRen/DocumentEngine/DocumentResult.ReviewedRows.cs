using System.Text.Json.Serialization;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Who holds a document, the rows a person reviewed on it, and the content those rows were made
/// against. Reviewed rows stay sealed only while the processed output, the source and the
/// acquisition fingerprint are the ones they were reviewed on.
/// </summary>
public sealed partial record DocumentResult
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Owner { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool ReviewedRowsSealed { get; init; }

    // The job definition's hash the rows were sealed under; null when they are not sealed.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ReviewedRowsSealedForJobHash { get; init; }

    // Null (and left out of the JSON) on a document no one reviewed rows on.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public System.Collections.Generic.IReadOnlyList<DocumentReviewedRow>? ReviewedRows { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ProcessedSha256 { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SourceSha256 { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? AcquisitionFingerprint { get; init; }

    // Set on a reread that took over its prior read's rulings; never written.
    [JsonIgnore]
    internal bool RulingsPreserved { get; init; }
}

/// <summary>One line-item row as a person reviewed it.</summary>
public sealed record DocumentReviewedRow(int RowNumber, LineItemRow Row);
