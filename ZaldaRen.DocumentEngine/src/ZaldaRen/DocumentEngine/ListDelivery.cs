namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Lays the job's lookups over a document's fields once its reading has changed, and keeps a
/// field's own reading where the list agreement adopted for it says the reading beats the list's
/// keyed value. Also tells which sources a list or a person gave.
/// </summary>
internal static class ListDelivery
{
    /// <summary>The agreement mode that keeps the field's own reading over the keyed value.</summary>
    internal const string OwnMode = "own";

    /// <summary>Whether a value came from a list: a lookup, or the list printed on the page.</summary>
    internal static bool ListSource(string? source)
        => source is not null && (source.StartsWith("lookup", StringComparison.Ordinal)
            || source.EndsWith(ListOnPage.Source, StringComparison.Ordinal));

    /// <summary>Whether a value was given by a person.</summary>
    internal static bool PersonSource(string? source)
        => (source ?? "").StartsWith("operator", StringComparison.OrdinalIgnoreCase)
            || string.Equals(source, JobTrainingSets.Person, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The fields with the lookups laid over them; the fields themselves when there is no lookup
    /// plan or nothing changed from <paramref name="before"/>.
    /// </summary>
    internal static IReadOnlyList<FieldResult> Deliver(
        LookupPlan? lookups,
        string? typeId,
        string typeName,
        IReadOnlyList<FieldResult> before,
        IReadOnlyList<FieldResult> fields,
        IReadOnlyList<PageResult> pages,
        IReadOnlyDictionary<(string Type, string Field), OwnNames.ListAgreed>? agreement)
    {
        if (lookups is null || before.Count == fields.Count && before.Zip(fields).All(pair =>
                string.Equals(pair.First.Name, pair.Second.Name, StringComparison.Ordinal)
                && string.Equals(pair.First.Value, pair.Second.Value, StringComparison.Ordinal)))
            return fields;
        IReadOnlyList<FieldResult> delivered = LookupApplication.Apply(lookups, typeId, typeName, fields);
        if (agreement is null || agreement.Count == 0 || ReferenceEquals(delivered, fields))
            return delivered;
        var own = fields.GroupBy(field => field.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        return [.. delivered.Select(field =>
            agreement.GetValueOrDefault((typeName.ToUpperInvariant(), field.Name.ToUpperInvariant())) is { Mode: OwnMode }
            && own.GetValueOrDefault(field.Name) is { } read && read.Value.Trim().Length > 0
            && !PersonSource(field.Source)
                ? read
                : field)];
    }
}
