namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore
{
    /// <summary>
    /// The neighbour study: a field that several document types carry under one name, with how
    /// many of each type's confirmed examples today's reading gets right — one line per field,
    /// fields and types in name order.
    /// </summary>
    private static IReadOnlyList<string> NeighbourStudy(IReadOnlyList<CaseFieldEvidence> fields) =>
        [.. fields.GroupBy(field => field.Field, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Select(field => field.Type).Distinct(StringComparer.OrdinalIgnoreCase).Count() >= 2)
            .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
            .Select(group => $"{group.Key}: " + string.Join(", ", group.OrderBy(field => field.Type, StringComparer.OrdinalIgnoreCase)
                .Select(field => $"{field.Type} {field.Examples.Count(example => field.Same(example.Truth, example.Today))}/{field.Examples.Count} read right today")))];
}
