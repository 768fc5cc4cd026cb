using System.Text.Json.Serialization;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// One boundary continuation profile. Either a repeating page profile (a
/// <see cref="ContinuationTerms"/> set) or a repeating record/pagination profile
/// (a <see cref="Pair"/> or <see cref="SharedIdentifier"/>), or both.
/// </summary>
public sealed record BoundaryContinuationProfile(
    string Id,
    IReadOnlyList<string> ContinuationTerms,
    int SupportCount,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    BoundaryContinuationPair? Pair = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    BoundaryContinuationPair? SharedIdentifier = null)
{
    /// <summary>The page-repetition terms: the pair's own page vocabulary, or the continuation set.</summary>
    public IReadOnlyList<string> PageTerms() => Preceding()?.PageTerms ?? ContinuationTerms;

    /// <summary>The pair this profile carries — <see cref="Pair"/> if present, else <see cref="SharedIdentifier"/>.</summary>
    public BoundaryContinuationPair? Preceding() => Pair ?? SharedIdentifier;

    /// <summary>A stable key for grouping structurally identical profiles.</summary>
    public string ShapeKey()
    {
        // Terms are sorted ordinally so the key ignores input order and current culture; for
        // example, ["b","a"] and ["a","b"] both yield "a\nb".
        string pages = string.Join("\n", PageTerms().Order(StringComparer.Ordinal));
        // When both Pair and SharedIdentifier are set, only Pair's terms enter the key.
        BoundaryContinuationPair? precededBy = Preceding();
        if (precededBy is not null)
        {
            // The "preceded by" marker keeps a pair's label terms apart from its page terms, so
            // moving a term from one list to the other changes the key.
            pages += "\n\npreceded by\n" + string.Join("\n", precededBy.PrecededByTerms.Order(StringComparer.Ordinal));
        }

        // The suffix is added only when SharedIdentifier is set, so a profile carrying Pair alone
        // and one carrying SharedIdentifier alone with the same terms still get different keys.
        return pages + (SharedIdentifier is not null ? "\n\nsharing a number" : "");
    }
}

/// <summary>Page-repetition vocabulary plus the labels on the line above.</summary>
public sealed record BoundaryContinuationPair(
    IReadOnlyList<string> PageTerms,
    IReadOnlyList<string> PrecededByTerms);

/// <summary>
/// A lookup assignment carried by a lookup-typed document field.
/// </summary>
public sealed record FieldLookupAssignment(
    string  RuleId,
    string? SourceFieldId = null,
    string  NoMatchBehaviour = "keep");

/// <summary>
/// One document type: its identity, descriptive metadata, schema version,
/// position, and fields.
/// </summary>
public sealed partial record JobDocumentTypeDefinition(
    string                       Id,
    string                       Name,
    string                       SemanticId,
    string                       Description,
    string                       Status,
    int                          SchemaVersion,
    int                          Position,
    IReadOnlyList<JobFieldDefinition> Fields);
