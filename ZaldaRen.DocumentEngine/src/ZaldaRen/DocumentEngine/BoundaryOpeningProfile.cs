using System.Text.Json.Serialization;

namespace ZaldaRen.DocumentEngine;

// The boundary detector's saved opening terms. The rule stays readable,
// fixed, and fail-closed. It can be accepted by human review when a new
// stock uses other words for the same opening fields.
/// <summary>One saved starting clue and its local support.</summary>
public sealed record BoundaryOpeningProfile(
    string Id,
    IReadOnlyList<string> OpeningTerms,
    int SupportCount,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    bool StartsOnlyOnOpenings = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? CopyKeyLabel = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? PrintedStart = null)
{
}
