/*
 * Immutable result records for semantic extraction and discovery, shaped for System.Text.Json.
 * Positional parameters and init-only properties both carry data, and JsonIgnore attributes decide
 * what reaches the serialized output, so recovery evidence, alternate readings and setup state
 * stay in memory only.
 */
namespace ZaldaRen.DocumentEngine;

using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// The property: target puts JsonIgnore on the generated properties, so LineItemRecovery and
/// LineItemReadIssue are never serialized, while the other positional values have no ignore
/// condition.
/// </summary>
public sealed record SemanticExtractionResult(
    SemanticEngineInfo Engine,
    SemanticExtraction Extraction,
    double ElapsedMilliseconds,
    IReadOnlyList<string>? Warnings = null,
    string? ModelUnreachable = null,
    [property: JsonIgnore] LineItemRecoveryEvidence? LineItemRecovery = null,
    [property: JsonIgnore] string? LineItemReadIssue = null) {
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? CompletedReaderIdentity { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? NotReadCause { get; init; }
    /// <summary>
    /// WhenWritingDefault drops the flag when it is false, so it appears in JSON only when true.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool ReaderFieldsUnread { get; init; }
    [JsonIgnore]
    public IReadOnlyDictionary<string, FieldOtherReading>? OtherReadings { get; init; }
}

public sealed record SemanticDiscoveryResult(
    string DocumentType,
    string EvidenceText,
    IReadOnlyList<SemanticDiscoveryField> Fields,
    bool HasLineItems,
    double ElapsedMilliseconds,
    SemanticEngineInfo? Engine = null,
    IReadOnlyList<SemanticLineItem>? LineItems = null,
    string? LineItemsNotReadReason = null,
    string? LineItemsReadIssue = null) {
    [JsonIgnore]
    internal IChampionDiscoveryCompletion? ChampionCompletion { get; init; }
    [JsonIgnore]
    internal LineItemRecoveryEvidence? LineItemRecovery { get; init; }
    [JsonIgnore]
    internal string? LineItemRecoveryIssue { get; init; }
    [JsonIgnore]
    internal string? SetupReadFailure { get; init; }
    [JsonIgnore]
    internal string? SetupTableDeferred { get; init; }
}

/// <summary>
/// Four plain strings with no defaults, so every value must be supplied.
/// </summary>
public sealed record SemanticDiscoveryField(string Name, string Kind, string Value, string EvidenceText);
