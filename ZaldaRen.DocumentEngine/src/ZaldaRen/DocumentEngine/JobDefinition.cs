using System.Text.Json.Serialization;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Compared by value: record equality covers every positional parameter, and list-typed ones
/// compare by reference, so two definitions holding equal but separate lists are unequal.
/// </summary>
public sealed record JobDefinition(
    string Id,
    string Name,
    string Description,
    string Accent,
    string BootstrapMode,
    string Status,
    int SchemaVersion,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    IReadOnlyList<JobDocumentTypeDefinition> DocumentTypes,
    string SeparationMode = "automatic",
    string? SeparationBarcodeText = null,
    IReadOnlyList<string>? SuppressedSuggestions = null,
    DateTimeOffset? SuggestionsPausedUntil = null,
    IReadOnlyList<BoundaryOpeningProfile>? BoundaryOpeningProfiles = null,
    IReadOnlyList<BoundaryContinuationProfile>? BoundaryContinuationProfiles = null,
    ReviewPolicy? ReviewPolicy = null,
    LearningStance? LearningStance = null,
    IReadOnlyList<RemovedDocumentType>? RemovedDocumentTypes = null,
    DateOrder? DateOrder = null,
    string? TimeZoneId = null)
{
    /// <summary>
    /// Null is left out of the JSON, so a job with no removed types writes no such field.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<RemovedDocumentType>? RemovedDocumentTypes { get; init; } = RemovedDocumentTypes;

    // How the job reads a print date whose day and month are ambiguous (08/09/25, 8/2/26).
    // Null on a job that has never been told, and then left out of the JSON.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateOrder? DateOrder { get; init; } = DateOrder;

    // The time zone a job dates documents against. Null on a job that has never been told,
    // and then left out of the JSON.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? TimeZoneId { get; init; } = TimeZoneId;

    // Not serialised, and kept outside the record's equality and hash: two definitions that
    // differ only here compare equal.
    [JsonIgnore]
    internal JobFilingUse Filing { get => _filing.Value; init => _filing = new(value); }
    readonly DerivedSlot _filing;

    private readonly record struct DerivedSlot(JobFilingUse Value)
    {
        /// <summary>
        /// Every slot equals every other, so the Filing value never affects the record's generated
        /// equality.
        /// </summary>
        public bool Equals(DerivedSlot other) => true;

        /// <summary>
        /// A constant hash keeps Filing out of GetHashCode, matching the Equals above that ignores
        /// it.
        /// </summary>
        public override int GetHashCode() => 0;
    }
}
