/*
 * Immutable records for review-check counts with optional histograms, job suggestions with
 * evidence and decision details, and proposed type fields.
 */
namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The four histograms default to null, so callers with only the five totals can omit them.
/// </summary>
public sealed record ReviewCheckCounts(
    int DocumentType,
    int Fields,
    int Boundary,
    int Required,
    int Arithmetic,
    IReadOnlyList<int>? TypeHistogram = null,
    IReadOnlyList<int>? FieldsHistogram = null,
    IReadOnlyList<int>? BoundaryHistogram = null,
    IReadOnlyList<int>? FieldsHeldHistogram = null);

/// <summary>
/// Unless set, a suggestion reports its precision as "measured" and requires an operator decision.
/// </summary>
public sealed record JobSuggestion(
    string Id,
    string Key,
    string Kind,
    string Status,
    string Title,
    string Detail,
    int SupportCount,
    double EstimatedPrecision,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    IReadOnlyList<string>? EvidenceDocumentIds = null,
    string? ProposedLabel = null,
    bool ProposedLabelIsGuess = false,
    string PrecisionProvenance = "measured",
    IReadOnlyList<SuggestionDecisionDetail>? DecisionDetails = null,
    bool RequiresOperatorDecision = true)
{
    /// <summary>
    /// Set only through an initializer, not the constructor; System.Text.Json omits it from output
    /// while it is null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<SuggestedTypeField>? ProposedFields { get; init; }
}

public sealed record SuggestedTypeField(string Name, string Kind, string? Description = null);

public sealed record SuggestionDecisionDetail(
    string Label,
    string Value);
