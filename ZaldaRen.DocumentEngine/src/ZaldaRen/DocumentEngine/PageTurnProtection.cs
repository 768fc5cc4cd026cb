namespace ZaldaRen.DocumentEngine;

/// <summary>
/// O que o RECORTE promete proteger do amassamento: texto. `FieldNames` e o
/// conjunto de `composition.FieldName` da composicao; `LineItems` ja e escopado
/// pelo recorte do caller (`LineItemRows.Count > 0 && !LineItemsOmitted`).
/// </summary>
internal sealed record PageTurnProtection(
    IReadOnlySet<string> FieldNames,
    bool LineItems);
