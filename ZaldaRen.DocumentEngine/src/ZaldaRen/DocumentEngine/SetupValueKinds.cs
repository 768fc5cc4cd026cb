namespace ZaldaRen.DocumentEngine;

/// <summary>The value kind that a field's printed values agree on, read from their shapes (<see cref="SetupFieldKinds.ValueShape"/>).</summary>
internal static class SetupValueKinds
{
    /// <summary>
    /// Null when no value was printed, when the values disagree, or when the shapes alone cannot tell the role
    /// (a bare integer with neither quantity nor identifier words); the field then stays text.
    /// </summary>
    internal static string? FromValueShapes(IReadOnlyList<string> shapes, bool quantityContext, bool identifierContext)
    {
        if (shapes.Count == 0 || shapes.Distinct(StringComparer.Ordinal).Count() != 1) return null;
        return shapes[0] switch
        {
            "date" => "date",
            "percentage" => "percentage",
            "money" => quantityContext ? "number" : "currency",
            "integer" => identifierContext ? "identifier" : quantityContext ? "number" : null,
            "code" => "identifier",
            _ => null,
        };
    }
}
