
namespace ZaldaRen.DocumentEngine;

/// <summary>The decided fields' facts, adopted from the receipt and applied to each document's own fields.</summary>
internal sealed class SetupFieldFacts
{
    /// <summary>
    /// Field names match without regard to case, so a field stored in one case is found under
    /// another.
    /// </summary>
    internal Dictionary<string, string> Roles { get; } = new(StringComparer.OrdinalIgnoreCase);

    internal Dictionary<string, string> Labels { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The family's roles the decision could not place: a field of theirs printed beside
    /// this rendering may not be treated as absent.</summary>
    internal HashSet<string> AbsentRoles { get; } = new(StringComparer.Ordinal);

    internal int DesignedWithoutFamily { get; set; }

    internal bool IsEmpty => Roles.Count == 0 && Labels.Count == 0 && AbsentRoles.Count == 0;

    /// <summary>Challenges the roles recorded as absent: a role the family does not know, a core
    /// role, a role already placed, or a role printed beside the rendering's values is not absent.</summary>
    internal void ConfirmAbsent(
        SetupSchemaLibrary.Family? family,
        IReadOnlyList<IReadOnlyList<PageResult>> documents, string? typeName)
    {
        // Copies the set first so that removing entries while iterating stays legal.
        foreach (var id in AbsentRoles.ToList())
        {
            var role = family?.Roles.FirstOrDefault(item => item.Id == id);
            // Roles.ContainsValue scans every placed field, so a role placed on any field is no
            // longer absent.
            if (role is null || SetupRoleKinds.IsCore(role) || Roles.ContainsValue(id) ||
                PrintedBeside(role, documents, typeName))
                AbsentRoles.Remove(id);
        }
    }

    private static bool PrintedBeside(SetupSchemaLibrary.Role role,
        IReadOnlyList<IReadOnlyList<PageResult>> documents, string? typeName)
    {
        // With no documents, there is no evidence that the role is printed.
        if (documents.Count == 0)
            return false;
        // The role counts as printed only if at least half the documents show values beside it;
        // with 5 documents, 3 must.
        if (SetupFieldKinds.ValuesBeside(role.Name, documents, typeName)
                .Count(values => values.Count > 0) * 2 < documents.Count)
            return false;
        var kinds = SetupFieldKinds.InferFromPrintedValues(
            [role.Name],
            documents.Select(pages => pages.Select(SetupFieldKinds.PrintedLines).ToArray()).ToArray(),
            typeName);
        // The printed values must also read as the role's own kind; a matching name with values of
        // another kind is not enough.
        return kinds.Kinds[role.Name] == SetupRoleKinds.KindOf(role);
    }

    /// <summary>The facts that belong to the opened forms' own fields, and nothing of anyone else's.</summary>
    internal (Dictionary<string, string> Roles, Dictionary<string, string> Labels) For(IReadOnlyList<string> fields)
    {
        // The filter uses the same case rule as the stored facts, so "Name" keeps a fact recorded
        // for "NAME".
        var kept = fields.ToHashSet(StringComparer.OrdinalIgnoreCase);
        return (Roles.Where(item => kept.Contains(item.Key)).ToDictionary(StringComparer.OrdinalIgnoreCase),
            Labels.Where(item => kept.Contains(item.Key)).ToDictionary(StringComparer.OrdinalIgnoreCase));
    }

    internal const string DesignedNoReference = "designed-no-reference";

    /// <summary>What the assembly adopts from the receipt: a decided entity's field roles and labels,
    /// and the roles it could not place.</summary>
    internal static SetupFieldFacts From(SetupSchemaDecisionReceipt receipt)
    {
        var facts = new SetupFieldFacts();
        // A missing map or list in the receipt adopts nothing, and a later entry for the same
        // field overwrites an earlier one.
        foreach (var (field, role) in receipt.FieldRoles ?? new Dictionary<string, string>())
            facts.Roles[field] = role;
        foreach (var (field, label) in receipt.FieldLabels ?? new Dictionary<string, string>())
            facts.Labels[field] = label;
        foreach (var role in receipt.AbsentRoles ?? [])
            facts.AbsentRoles.Add(role);
        // A designed family with no reference keeps the count of fields a discovery found on its own.
        if (receipt.Disposition == DesignedNoReference)
            facts.DesignedWithoutFamily = receipt.IndependentlyDiscoveredFields.Count;
        return facts;
    }
}
