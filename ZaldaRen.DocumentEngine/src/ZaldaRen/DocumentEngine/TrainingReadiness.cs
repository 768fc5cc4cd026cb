namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Builds the training checklist for a job: one item per document type and
/// one per field, each saying whether it is ready and what still needs to be
/// confirmed, based on the learning areas' eligibility.
/// </summary>
internal static class TrainingReadiness
{
    internal static IReadOnlyList<TrainingReadinessItem> ForJob(
        IReadOnlyList<JobDocumentTypeDefinition> types,
        IReadOnlyList<LearningAreaEligibility> areas,
        IReadOnlyDictionary<string, int> confirmedTypes)
    {
        var items = new List<TrainingReadinessItem>();
        var overall = areas.FirstOrDefault(area => area.Id == "types");

        foreach (var type in types)
        {
            // A type missing from the dictionary counts as zero confirmed; lookup uses the
            // dictionary's own comparer, not the ignore-case match below.
            var confirmedOfType = confirmedTypes.GetValueOrDefault(type.Name);
            // Each type wants two confirmed documents; three or more still yields zero, never
            // negative.
            var needed = Math.Max(0, 2 - confirmedOfType);

            var steps = new List<string>();
            if (needed > 0)
            {
                steps.Add($"Confirm {needed} more {type.Name} documents.");
            }

            // The job's overall document requirement, when it asks for more
            // than this type alone does.
            var common = overall?.Requirements.FirstOrDefault(
                requirement => requirement.Id == "documents")?.Remaining ?? 0;
            // Only shown when the job-wide remainder exceeds this type's own shortfall, so it adds
            // something beyond the first line.
            if (common > needed)
            {
                steps.Add($"Confirm {common} more documents across this job in total.");
            }

            // Another type needs at least two confirmed documents as well.
            if (!((from pair in confirmedTypes
                   where !pair.Key.Equals(type.Name, StringComparison.OrdinalIgnoreCase)
                         && pair.Value >= 2
                   select pair).Any()))
            {
                steps.Add("Also confirm at least two documents of another type.");
            }

            // Without a "types" area the type can never be ready, since Ready is checked through
            // it.
            if (overall is null)
            {
                steps.Add("Training requirements are unavailable.");
            }

            items.Add(new TrainingReadinessItem(
                type.Id,
                "types",
                type.Name,
                overall?.Ready == true && needed == 0,
                steps));

            foreach (var field in type.Fields.Where(field => field.Kind != "document-type"))
            {
                var isTable = field.Kind == "line-items";
                var scope = type.Name + " · " + field.Name;
                // Table fields match the type's "tables" area exactly or any "table-columns" area
                // scoped under the type; other fields need an exact scope match on a field,
                // guidance or barcode area.
                var applicable = areas.Where(area => area.Applicable && (isTable
                    ? area.Id is "tables" or "table-columns" && (area.Id == "tables" ? area.Scope == type.Name : area.Scope?.StartsWith(type.Name + " · ", StringComparison.Ordinal) == true)
                    : area.Scope == scope && area.Id is "fields" or "field-guidance" or "barcode-reading")).ToArray();
                // The field is ready once any applicable area is; otherwise
                // the area to work on next is one without a hold reason that
                // needs the fewest further confirmations.
                var ready = applicable.Any(area => area.Ready);
                // Areas with a hold reason sort last; ties go to the smallest total remaining, and
                // OrderBy keeps input order among equals.
                var next = applicable
                    .OrderBy(area => area.HoldReason is null ? 0 : 1)
                    .ThenBy(area => area.Requirements.Sum(item => item.Remaining))
                    .FirstOrDefault();
                var todo = new List<string>();
                if (!ready && next is not null)
                {
                    foreach (var requirement in next.Requirements.Where(item => !item.Ready))
                    {
                        // Only requirements not yet ready are listed; final-documents wording wins
                        // over the table and field wording.
                        todo.Add(requirement.Id == "final-documents"
                            ? $"{requirement.Remaining} more fresh confirmed documents needed for the final check."
                            : isTable && next.Id == "table-columns" ? $"Confirm line items on {requirement.Remaining} more single-page documents with this layout."
                            : isTable ? $"Confirm line items on {requirement.Remaining} more documents (at least two rows each)."
                            : $"Confirm this field and its document type on {requirement.Remaining} more documents.");
                    }
                    // The hold reason follows the counts so users see both what to confirm and why
                    // the area is held.
                    if (next.HoldReason is not null)
                    {
                        todo.Add(next.HoldReason);
                    }
                }
                else if (!ready)
                {
                    // Reached only when no area applies to this field at all.
                    todo.Add("This field has no available reading training method.");
                }

                items.Add(new TrainingReadinessItem(
                    type.Id + "/" + field.Id,
                    isTable ? "tables" : "fields",
                    scope,
                    ready,
                    todo));
            }
        }

        return items;
    }
}
