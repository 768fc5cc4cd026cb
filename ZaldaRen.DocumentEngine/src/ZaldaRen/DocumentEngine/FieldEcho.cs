namespace ZaldaRen.DocumentEngine;

/// <summary>
/// A settled echo copy: a blank field takes the value of the field named <see cref="Source"/>
/// on the same document (see IntakeRuleStep.EchoBlanks).
/// </summary>
internal sealed record FieldEcho(string Source)
{
    /// <summary>The note added to a copied value's source, naming the field it was copied from.</summary>
    internal static string Marker(string source) => $" (copied from {source})";
}
