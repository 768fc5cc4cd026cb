namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The payload a confirmed table-reading suggestion carries when it is what put
/// that job in <c>Rules/Disagreements/</c>: the rule touches line items, a table
/// was in play, and the second engine's reading part disagreed with the model —
/// which is a reading the model may have misread and the second engine read clean.
///
/// Two decisions travel together, each independent of whether the other can apply:
///
/// <b>ShiftColumns</b> — a column in the row's sparse cells whose content fits a
/// column the model left empty, and whose OCR does not, so
/// <c>LineItemShift.TryRepair</c> gave up. Recorded where the decision was made —
/// the extraction that produced the capture — and applies to the one table.
///
/// <b>RepairQuantity</b> — a kept line item's <c>unit_quantity</c> is implausible
/// beside the other kept lines of the same table, and the full-page OCR's value
/// for that row is in that same table and plausible beside its siblings, so
/// <c>LineItemQuantityRepair.TryRepair</c> replaced it rather than dropping the
/// whole table — once for that table, an implausible value read in one table of a
/// multi-table document is not thereby proven in the others. This is the one repair
/// that is neither the model's numeric reading nor a column shift, and neither
/// precondition implies the other: the 2026-03101 row <i>read</i> one value — <c>5</c>
/// — where the line printed five, nothing was sparse, so no shift could place
/// anything, and the implausible reading here was the model's, not OCR's.
/// </summary>
public sealed record TableReadingSuggestionPayload(
    string TypeId,
    string FieldId,
    bool ShiftColumns,
    bool RepairQuantity);
