/*
 * Carries one review step: the allowed document types, the page count, and an optional chosen type
 * and fields. When serialized, OpensOnForm is omitted while false, and the page positions and
 * document page count are omitted while null.
 */
using System.Text.Json.Serialization;

namespace ZaldaRen.DocumentEngine;

internal sealed record ReviewRequest(
    string Step,
    IReadOnlyList<ReviewDocumentType> DocumentTypes,
    int PageCount,
    string? DocumentType = null,
    IReadOnlyList<ReviewField>? Fields = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    bool OpensOnForm = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<int>? PagePositions = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    int? DocumentPageCount = null);
