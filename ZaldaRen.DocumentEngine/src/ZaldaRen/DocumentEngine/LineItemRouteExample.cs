namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Captures structural line-item evidence before it is flattened back to text.
/// </summary>
internal sealed record LineItemRouteExample(
    string DocumentTypeId,
    string FieldId,
    string LayoutId,
    string SpatialText,
    IReadOnlyList<LayoutTableMapper.MappedRow> Rows);
