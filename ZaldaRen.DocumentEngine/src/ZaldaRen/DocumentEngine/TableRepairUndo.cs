/*
 * Reverts a learned table-reading lesson on one line-items field by restoring the flag values it
 * held before the lesson. It refuses when the lesson changed none of the flags it covers, or when
 * the field has been edited since. Field finds the single target in each of the three job
 * snapshots, and the rebuilt job leaves other document types and fields as they are.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldaRen.DocumentEngine;

static class TableRepairUndo
{
    internal static JobDefinition Restore(JobDefinition current, JobDefinition before,
        JobDefinition applied, string kind, string typeId, string fieldId)
    {
        // The kind picks the flags: line-item-shift reverts ShiftLineItemColumns,
        // line-item-quantity-balance reverts RepairUnbalancedQuantity, and table-reading reverts
        // both.
        var shift = kind == "line-item-shift";
        var both = kind == "table-reading";
        if(!shift && !both && kind != "line-item-quantity-balance") throw new System.IO.InvalidDataException("This is not a table-reading lesson.");
        var old = Field(before,typeId,fieldId);
        var earned = Field(applied,typeId,fieldId);
        var value = Field(current,typeId,fieldId);
        // Throws if the lesson left its flags unchanged or if the current flags differ from the
        // applied ones. For example, with shift and before false, applied true, current true, the
        // undo goes ahead, but current false throws.
        var changed = both
            ? old.ShiftLineItemColumns == earned.ShiftLineItemColumns && old.RepairUnbalancedQuantity == earned.RepairUnbalancedQuantity
                || value.ShiftLineItemColumns != earned.ShiftLineItemColumns || value.RepairUnbalancedQuantity != earned.RepairUnbalancedQuantity
            : Enabled(old,shift,both) == Enabled(earned,shift,both)
                || Enabled(value,shift,both) != Enabled(earned,shift,both);
        if(changed)
            throw new System.IO.InvalidDataException("This table's reading settings changed again. Its newer settings were kept.");
        return current with { DocumentTypes = current.DocumentTypes.Select(type => type.Id != typeId ? type
            : type with { Fields = type.Fields.Select(field => field.Id != fieldId ? field : field with {
                ShiftLineItemColumns = shift || both ? old.ShiftLineItemColumns : field.ShiftLineItemColumns,
                RepairUnbalancedQuantity = !shift || both ? old.RepairUnbalancedQuantity : field.RepairUnbalancedQuantity,
                LearnedFromCount = field.LearnedFromCount == earned.LearnedFromCount
                    && field.ShiftLineItemColumns == earned.ShiftLineItemColumns
                    && field.RepairUnbalancedQuantity == earned.RepairUnbalancedQuantity
                    ? old.LearnedFromCount : field.LearnedFromCount }).ToList() }).ToList() };
    }
    static JobFieldDefinition Field(JobDefinition job, string typeId, string fieldId)
    {
        var types = job.DocumentTypes.Where(x => x.Id == typeId).ToArray();
        var hits = types.Length == 1
            ? types[0].Fields.Where(x => x.Id == fieldId).ToArray()
            : System.Array.Empty<JobFieldDefinition>();
        // Zero or several matching types, zero or several matching fields, or a field not of kind
        // line-items all throw.
        if(hits.Length != 1 || !hits[0].Kind.Equals("line-items",System.StringComparison.OrdinalIgnoreCase))
            throw new System.IO.InvalidDataException("The table lesson no longer has an unambiguous target.");
        return hits[0];
    }
    static bool Enabled(JobFieldDefinition field,bool shift,bool both) =>
        shift ? field.ShiftLineItemColumns : field.RepairUnbalancedQuantity;
}
