namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline
{
    /// <summary>
    /// Whether two field lists read the same, field by field in order: a repair that hands back
    /// every field unchanged leaves its document as it was.
    /// </summary>
    internal static bool Equivalent(IReadOnlyList<FieldResult> left, IReadOnlyList<FieldResult> right) =>
        left.Count == right.Count && left.SequenceEqual(right);
}
