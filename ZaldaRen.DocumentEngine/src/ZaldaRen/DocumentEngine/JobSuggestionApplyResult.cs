namespace ZaldaRen.DocumentEngine;

using System.Text.Json.Serialization;

/// <summary>The saved job together with the suggestion that was adopted.</summary>
public sealed record JobSuggestionApplyResult(
    JobDefinition Job,
    JobSuggestion Suggestion,
    int ClearedFromReview = 0)
{
    /// <summary>
    /// What the run opened for the human — the silent-wrong watch and the replay-
    /// short template filings — summarised by the folder, or null when there was
    /// none to show.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public BoundaryLessonOpenWork? OpenWork { get; init; }
}
