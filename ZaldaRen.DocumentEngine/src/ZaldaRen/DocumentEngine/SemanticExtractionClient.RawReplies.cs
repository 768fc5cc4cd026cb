/*
 * Declares private immutable record shapes nested in SemanticExtractionClient, usable only by its
 * other partial parts; values stay as loose strings, nullable fields and raw JsonElement arrays
 * rather than checked types.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class SemanticExtractionClient : IDisposable
{
    private sealed record RawShortLineItemExtraction(IReadOnlyList<RawShortLineItem> R);

    /// <summary>
    /// Each line item is an untyped JSON element array, so its meaning rests on element position.
    /// </summary>
    private sealed record RawArrayLineItemExtraction(IReadOnlyList<JsonElement[]> R);

    private sealed record RawExtraction(
        RawValue? DocumentType,
        IReadOnlyList<RawField> Fields,
        IReadOnlyList<RawLineItem> LineItems);

    private sealed record RawDiscovery(
        RawValue? DocumentType,
        IReadOnlyList<RawDiscoveredField> Fields,
        bool HasLineItems);

    private sealed record RawDiscoveredField(
        string Name,
        string Kind,
        string? Value,
        string? EvidenceText);

    private sealed record RawBoundaryResult(IReadOnlyList<RawBoundaryPage> Pages);

    /// <summary>
    /// Decision is a plain string and is not checked here.
    /// </summary>
    private sealed record RawBoundaryPage(
        int Page,
        string Decision,
        string? DocumentType,
        string? Reason);
}
