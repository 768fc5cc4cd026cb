using ZaldaRen.SemanticReader;

namespace ZaldaRen.DocumentEngine;

// One data row of a truth table: which document the row describes and the type, field values and repeated
// rows it asserts - the same flat contract the extraction output is compared against (Fact 3). Pages carries
// the exact human-corrected pages keyed by the extraction output's canonical type, field and row keys.
public sealed record TruthRow(
    string SourceKey,
    string? Type = null,
    IReadOnlyDictionary<string, string>? Fields = null,
    IReadOnlyList<string>? Empty = null,
    string? Source = null,
    IReadOnlyDictionary<string, int>? Pages = null,
    string? CapturedAt = null,
    string? CapturedAtSource = null);

/// <summary>
/// Row identifies the offending truth-table data row; Names lists the names the refusal concerns.
/// </summary>
public sealed record TruthRowRefusal(int Row, string SourceKey, string Reason, IReadOnlyList<string> Names)
{
    /// <summary>
    /// Optional readable form of the refusal, set apart from the positional values.
    /// </summary>
    public string? Sentence { get; init; }
}
