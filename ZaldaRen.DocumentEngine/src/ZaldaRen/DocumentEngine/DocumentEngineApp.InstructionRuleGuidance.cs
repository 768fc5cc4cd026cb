/*
 * Undoes one reading-guidance lesson by comparing the lesson's before and applied job definitions
 * and copying the original guidance back onto the current definition. The undo is all-or-nothing:
 * every changed field is checked before anything is rebuilt, and any mismatch or an empty change
 * set throws.
 */
namespace ZaldaRen.DocumentEngine;

/// <summary>Pure undo construction for a reading-guidance lesson.</summary>
internal static class InstructionRuleUndo
{
    internal static JobDefinition Restore(JobDefinition current, JobDefinition before, JobDefinition applied)
    {
        Dictionary<(string TypeId, string FieldId), JobFieldDefinition> changes = new();
        foreach (JobDocumentTypeDefinition type in applied.DocumentTypes)
        {
            foreach (JobFieldDefinition field in type.Fields)
            {
                // SingleOrDefault throws on duplicate type or field ids, and a field missing from
                // before throws here.
                JobFieldDefinition original = before.DocumentTypes.SingleOrDefault(item => item.Id == type.Id)
                    ?.Fields.SingleOrDefault(item => item.Id == field.Id)
                    ?? throw new InvalidDataException("The guidance lesson has no recoverable original field.");
                // Fields the lesson left unchanged are skipped, neither checked nor restored.
                if (original.ReadingInstruction == field.ReadingInstruction
                    && original.LearnedFromCount == field.LearnedFromCount
                    && original.TableReadingPlan == field.TableReadingPlan) continue;
                JobFieldDefinition currentField = current.DocumentTypes.SingleOrDefault(item => item.Id == type.Id)
                    ?.Fields.SingleOrDefault(item => item.Id == field.Id);
                // A changed field must still hold exactly the applied values, so a later edit is
                // never silently overwritten.
                if (currentField is null
                    || currentField.ReadingInstruction != field.ReadingInstruction
                    || currentField.LearnedFromCount != field.LearnedFromCount
                    || currentField.TableReadingPlan != field.TableReadingPlan)
                    throw new InvalidDataException("Reading guidance changed again after this lesson. The newer settings were kept.");
                // Add throws if applied repeats a type and field pair.
                changes.Add((type.Id, field.Id), original);
            }
        }
        if (changes.Count == 0) throw new InvalidDataException("The lesson has no changed reading guidance to undo.");
        // Only the three guidance properties are restored; every other property keeps its current
        // value.
        return current with
        {
            DocumentTypes = current.DocumentTypes.Select(type => type with
            {
                Fields = type.Fields.Select(field => changes.TryGetValue((type.Id, field.Id), out JobFieldDefinition original)
                    ? field with
                    {
                        ReadingInstruction = original.ReadingInstruction,
                        LearnedFromCount = original.LearnedFromCount,
                        TableReadingPlan = original.TableReadingPlan
                    }
                    : field).ToList()
            }).ToList()
        };
    }
}
