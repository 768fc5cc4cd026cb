using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// One Job Template <c>docTypes[]</c> row. It holds a document type's identity
/// (<see cref="Id"/>, <see cref="Name"/>, <see cref="SemanticId"/>), its description,
/// status and position, and the fields it carries (<see cref="Fields"/>). It is a record
/// because it is a pure value object.
/// </summary>
public sealed record JobTemplateDocumentType(
    string Id,
    string Name,
    string SemanticId,
    string Description,
    string Status,
    int Position,
    IReadOnlyList<JobTemplateField> Fields);

/// <summary>
/// A document type's page-boundary rule: the continuation terms, how many samples
/// support them (<see cref="SupportCount"/>), and an optional <see cref="Pair"/>
/// (page-one terms plus the terms that precede a page one). The pair is omitted from
/// JSON when it is null.
/// </summary>
public sealed record JobTemplateBoundaryContinuation(
    IReadOnlyList<string> ContinuationTerms,
    int SupportCount,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    JobTemplateBoundaryPair? Pair = null);

/// <summary>
/// Pairs page-one terms with the terms that precede a page one;
/// JobTemplateBoundaryContinuation.Pair holds it. When that Pair is null it is left out of written
/// JSON, so a continuation without a pair serializes without a "Pair" member instead of writing
/// null.
/// </summary>
public sealed record JobTemplateBoundaryPair(
    IReadOnlyList<string> PageTerms,
    IReadOnlyList<string> PrecededByTerms);
