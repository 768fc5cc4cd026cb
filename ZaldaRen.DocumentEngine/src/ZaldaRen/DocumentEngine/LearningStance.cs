using System.Text.Json.Serialization;

namespace ZaldaRen.DocumentEngine;

// The operator's one taught/auto-learning stance on the module Intelligence
// card. Stop timestamps for new types, new fields and a declined offer, plus
// a Calibration window with its start, end and who ended it.
/// <summary>Operator learning stance: stop signals plus a Calibration window.</summary>
public sealed record LearningStance(
    DateTimeOffset? NewTypesStoppedAt = null,
    DateTimeOffset? NewFieldsStoppedAt = null,
    DateTimeOffset? OfferDeclinedAt = null,
    DateTimeOffset? CalibrationStartedAt = null,
    DateTimeOffset? CalibrationEndedAt = null,
    string? CalibrationEndedBy = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    DateTimeOffset? AiReviewTeachingStoppedAt = null
)
{
}
