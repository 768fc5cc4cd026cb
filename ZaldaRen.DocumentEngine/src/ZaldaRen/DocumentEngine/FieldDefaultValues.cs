namespace ZaldaRen.DocumentEngine;

/// <summary>
/// A field's default value (<see cref="FieldSchema.DefaultValue"/>): used for the field unless the
/// document prints one itself. Tables and document types take none.
/// </summary>
internal static class FieldDefaultValues
{
    internal const string Source = "Configured default";

    /// <summary>The fields with each blank or missing schema field that has a default given its default;
    /// a value the document printed stands.</summary>
    internal static IEnumerable<FieldResult> Apply(IEnumerable<FieldResult> fields, IReadOnlyList<FieldSchema> schema)
    {
        var list = fields.ToList();
        foreach (var field in schema)
        {
            if (string.IsNullOrWhiteSpace(field.DefaultValue) || field.Kind is "line-items" or "document-type") continue;
            int index = list.FindIndex(read => field.Id is not null && read.FieldId == field.Id
                || read.FieldId is null && string.Equals(read.Name, field.Name, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
                list.Add(new FieldResult(field.Name, field.DefaultValue, 1, Source, false, FieldId: field.Id, FieldKind: field.Kind));
            else if (string.IsNullOrWhiteSpace(list[index].Value))
                list[index] = list[index] with { Value = field.DefaultValue, Confidence = 1, Source = Source, NeedsReview = false };
        }
        return list;
    }
}
