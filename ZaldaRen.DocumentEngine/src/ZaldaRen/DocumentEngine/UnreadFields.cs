namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Fields the job leaves unread: neither their text nor a barcode is read from the page, so a value
/// comes only from the operator, a lookup or the field's configured default.
/// </summary>
internal static class UnreadFields
{
    internal static bool IsUnread(FieldSchema field) => !field.ReadText && !field.ReadBarcode;

    internal static bool IsUnread(JobFieldDefinition field) => !field.ReadText && !field.ReadBarcode;

    /// <summary>The fields with what a reader gave an unread field taken back out.</summary>
    internal static IEnumerable<FieldResult> Withhold(IEnumerable<FieldResult> fields, IReadOnlyList<FieldSchema> schema) =>
        fields.Select(field =>
            schema.FirstOrDefault(item => field.FieldId is null
                ? item.Name.Equals(field.Name, StringComparison.OrdinalIgnoreCase)
                : item.Id == field.FieldId) is { } defined && IsUnread(defined) && !string.IsNullOrEmpty(field.Value)
                ? field with { Value = string.Empty, CanonicalValue = null, Confidence = 0 }
                : field);
}
