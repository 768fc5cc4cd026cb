namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore
{
    /// <summary>
    /// One cohort per layout whose document type reads exactly one table: the layout's members
    /// with confirmed table rows (none held) and a table source of that type, in the given
    /// document order. A member whose original is shared with another document is left out, and
    /// the cohort is then held, since its tables cannot be told apart by their originals.
    /// </summary>
    private static IEnumerable<TableCohort> DedicatedTableCohorts(
        IEnumerable<LayoutSnapshotEntry> layouts,
        IReadOnlyList<JobDocumentTypeDefinition> types,
        ConfirmedTableTruthReplay truth,
        IReadOnlyDictionary<string, TableSourceShape> shapes,
        IReadOnlySet<string> duplicated,
        IReadOnlyList<string> order)
    {
        var position = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var index = 0; index < order.Count; index++) position.TryAdd(order[index], index);
        foreach (var layout in layouts)
        {
            var type = types.FirstOrDefault(item => item.Status == "active"
                && SameTypeName(item.Name, layout.DocumentType)
                && item.Fields.Count(field => field.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase)) == 1);
            if (type is null) continue;
            var members = (layout.Members ?? []).Distinct(StringComparer.Ordinal)
                .Where(id => truth.RowsByDocument.ContainsKey(id) && !truth.HeldDocumentIds.Contains(id)
                    && shapes.TryGetValue(id, out var shape) && SameTypeName(shape.Type, type.Name))
                .OrderBy(id => position.GetValueOrDefault(id, int.MaxValue))
                .ThenBy(id => id, StringComparer.Ordinal)
                .ToArray();
            var shared = members.Any(duplicated.Contains);
            yield return new TableCohort(layout, type, [.. members.Where(id => !duplicated.Contains(id))],
                shared ? "Some confirmed tables share their original with another document." : null!);
        }
    }

    /// <summary>
    /// Counts a document in or out of one owner's cohort; counting the same document twice, or
    /// out when it was never in, changes nothing.
    /// </summary>
    private static void NoteCohortCount(TableReadinessState state, string owner, string cohort, string document, int delta)
    {
        var key = owner + "\u001F" + cohort + "\u001F" + document;
        if (delta > 0 ? !state.CountedPages.TryAdd(key, []) : !state.CountedPages.Remove(key)) return;
        if (!state.PageCounts.TryGetValue(owner, out var counts))
            state.PageCounts[owner] = counts = new Dictionary<string, int>(StringComparer.Ordinal);
        counts[cohort] = counts.GetValueOrDefault(cohort) + Math.Sign(delta);
    }
}
