/*
 * Immutable record counting attempted and unreachable documents for one batch.
 */
using System.Text.Json.Serialization;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// FirstReasonCode is left out of System.Text.Json output when null.
/// </summary>
public sealed record ModelReachabilityReport(
    string BatchId,
    DateTimeOffset ObservedAt,
    int DocumentsAttempted,
    int UnreachableDocuments,
    string FirstReason,
    IReadOnlyList<string> UnreachableDocumentNames,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? FirstReasonCode = null);
