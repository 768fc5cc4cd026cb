using System.Collections.Concurrent;

namespace ZaldaRen.DocumentEngine;

/// <summary>A rule's match, with the name of the data table it came from.</summary>
internal sealed record LookupResolution(LookupRuleDefinition Rule, string DataTableName, LookupMatch Match);

/// <summary>
/// The lookup rules a job's fields name, with each rule's data table held open
/// across every read of the job's pages. A job with no field calling for a
/// lookup has no plan and opens no file.
///
/// The indexes and their fuzzy scans are not thread safe, so they are guarded
/// by the plan's lock.
/// </summary>
internal sealed class LookupPlan : IDisposable
{
    /// <summary>
    /// Guards every use of the indexes and cached scans, which are not thread safe; Resolve runs
    /// the fuzzy match itself outside it.
    /// </summary>
    private readonly object _gate = new();
    private readonly IReadOnlyDictionary<string, IReadOnlyList<JobFieldDefinition>> _byTypeId;
    private readonly IReadOnlyDictionary<string, IReadOnlyList<JobFieldDefinition>> _byTypeName;
    private readonly IReadOnlyDictionary<string, string> _fieldNames;
    private readonly IReadOnlyDictionary<string, LookupRuleBinding> _bindings;
    // How many times a fuzzy scan is run before its match is taken even though
    // the index's generation moved meanwhile.
    private const int FuzzyScanAttempts = 4;

    /// <summary>
    /// The stored outcomes this plan's fields had already earned, keyed by the
    /// upper-cased, trimmed (field, value).
    /// </summary>
    public IReadOnlySet<(string Field, string Value)> EarnedFills { get; private set; } = new HashSet<(string Field, string Value)>();

    private LookupPlan(
        IReadOnlyDictionary<string, IReadOnlyList<JobFieldDefinition>> byTypeId,
        IReadOnlyDictionary<string, IReadOnlyList<JobFieldDefinition>> byTypeName,
        IReadOnlyDictionary<string, string> fieldNames,
        IReadOnlyDictionary<string, LookupRuleBinding> bindings)
    {
        _byTypeId = byTypeId;
        _byTypeName = byTypeName;
        _fieldNames = fieldNames;
        _bindings = bindings;
    }

    /// <summary>Plans the job's field-lookup assignments; null where no field asks.</summary>
    public static LookupPlan? Build(
        IReadOnlyList<JobDocumentTypeDefinition> documentTypes,
        IReadOnlyList<LookupRuleDefinition> rules,
        IReadOnlyDictionary<string, string> dataTableNames,
        Func<LookupRuleDefinition, ILookupColumnIndex> openIndex)
    {
        var byTypeId = new Dictionary<string, IReadOnlyList<JobFieldDefinition>>(StringComparer.Ordinal);
        // Type ids match exactly, but type names match ignoring case.
        var byTypeName = new Dictionary<string, IReadOnlyList<JobFieldDefinition>>(StringComparer.OrdinalIgnoreCase);
        var fieldNames = new Dictionary<string, string>(StringComparer.Ordinal);
        var wanted = new HashSet<string>(StringComparer.Ordinal);
        foreach (var type in documentTypes)
        {
            foreach (var field in type.Fields)
                if (!string.IsNullOrWhiteSpace(field.Id))
                    fieldNames[field.Id] = field.Name;
            var assigned = type.Fields.Where(HasAssignment).ToList();
            if (assigned.Count == 0)
                continue;
            byTypeId[type.Id] = assigned;
            byTypeName[type.Name] = assigned;
            foreach (var definition in assigned.SelectMany(LookupApplication.Assignments))
                wanted.Add(definition.RuleId);
        }

        // No type has an assigned field, so no index is opened and the caller gets null.
        if (byTypeId.Count == 0)
            return null;

        var bindings = new Dictionary<string, LookupRuleBinding>(StringComparer.Ordinal);
        try
        {
            foreach (var rule in rules.Where(rule => wanted.Contains(rule.Id)))
                bindings[rule.Id] = new LookupRuleBinding(
                    rule,
                    dataTableNames.TryGetValue(rule.DataTableId, out var name) ? name : rule.DataTableId,
                    openIndex(rule));
        }
        catch
        {
            // If any index fails to open, those already opened are disposed before the exception
            // goes on, so a failed build leaves no file open.
            foreach (var binding in bindings.Values)
                (binding.Index as IDisposable)?.Dispose();
            throw;
        }

        return new LookupPlan(byTypeId, byTypeName, fieldNames, bindings);
    }

    /// <summary>Whether the field names a lookup rule with a column to read.</summary>
    public static bool HasAssignment(JobFieldDefinition field) => LookupApplication.Assignments(field).Count > 0;

    /// <summary>
    /// Carries the stored outcomes this pass's lookups had already earned.
    /// </summary>
    public LookupPlan WithEarnedFills(IReadOnlySet<(string Field, string Value)> earned)
    {
        EarnedFills = earned;
        return this;
    }

    /// <summary>Whether the stored outcomes earned this value for that field.</summary>
    public bool Earned(string fieldName, string value)
        => EarnedFills.Contains((fieldName.Trim().ToUpperInvariant(), value.Trim().ToUpperInvariant()));

    /// <summary>The rule with that id, when the plan bound it, else null.</summary>
    public LookupRuleDefinition? Rule(string ruleId)
        => string.IsNullOrWhiteSpace(ruleId) || !_bindings.TryGetValue(ruleId, out var binding) ? null : binding.Rule;

    /// <summary>The assignments a field is read against, bound by type id or, for documents without one, by name.</summary>
    public IReadOnlyList<JobFieldDefinition> AssignmentsFor(string? documentTypeId, string? documentTypeName)
    {
        // The id is tried first; the name is used only when the id is blank or unknown.
        if (!string.IsNullOrWhiteSpace(documentTypeId) && _byTypeId.TryGetValue(documentTypeId, out var byId))
            return byId;
        return !string.IsNullOrWhiteSpace(documentTypeName) && _byTypeName.TryGetValue(documentTypeName, out var byName)
            ? byName
            : [];
    }

    /// <summary>The name of a type's field, by its id, so its assigned results read under the right name.</summary>
    public string? FieldName(string? fieldId)
        => string.IsNullOrWhiteSpace(fieldId) || !_fieldNames.TryGetValue(fieldId, out var name) ? null : name;

    /// <summary>Every (rule, data column) the field's assignment names for the field, one per writer.</summary>
    private IEnumerable<(LookupRuleBinding Binding, int Column)> Writers(string? documentTypeId, string? documentTypeName, string fieldName)
    {
        // Only the first assigned field with this name, ignoring case, is used.
        var assignment = AssignmentsFor(documentTypeId, documentTypeName)
            .FirstOrDefault(item => item.Name.Equals(fieldName, StringComparison.OrdinalIgnoreCase));
        if (assignment is null)
            yield break;
        foreach (var definition in LookupApplication.Assignments(assignment))
        {
            // A rule the field names but the plan never bound, because it was not among the given
            // rules, is skipped.
            if (!_bindings.TryGetValue(definition.RuleId, out var binding))
                continue;
            var returns = binding.Index.Returns;
            for (var column = 0; column < returns.Count; column++)
                if (returns[column].FieldName.Equals(fieldName, StringComparison.OrdinalIgnoreCase))
                    yield return (binding, column);
        }
    }

    /// <summary>
    /// Every value a field assignment produces, each paired with its pick: the
    /// row's raw key for a name rule, the returned value otherwise.
    /// Several rules may write one field;
    /// their rows are one source.
    /// </summary>
    public IReadOnlyList<(string Pick, string Value)> ListRows(string? documentTypeId, string? documentTypeName, string fieldName)
    {
        var rows = new List<(string Pick, string Value)>();
        lock (_gate)
        {
            foreach (var (binding, column) in Writers(documentTypeId, documentTypeName, fieldName))
            {
                // For a name rule the pick is the row's raw key; for other kinds the pick is the
                // returned value itself.
                var asString = LookupKeys.NormalizeValueKind(binding.Index.ValueKind) == "name";
                foreach (var candidate in binding.Index.Stream())
                {
                    var value = binding.Index.ReturnValues(candidate.RowNumber)[column];
                    // Rows whose returned value is null or empty are left out, so they can never
                    // be picked.
                    if (value is not null and not "")
                        rows.Add((asString ? candidate.RawValue : value, value));
                }
            }
        }

        return rows;
    }

    /// <summary>
    /// The match ladder of the first rule writing the field that matches by
    /// name, else null.
    /// </summary>
    public MatchLadderSettings? NameLadder(string? documentTypeId, string? documentTypeName, string fieldName)
    {
        lock (_gate)
        {
            // Writers is lazy, so it must be enumerated inside the lock along with the index
            // reads.
            return Writers(documentTypeId, documentTypeName, fieldName)
                .Select(item => item.Binding)
                .FirstOrDefault(binding => LookupKeys.NormalizeValueKind(binding.Index.ValueKind) == "name")
                ?.Rule.MatchLadder;
        }
    }

    /// <summary>The rule's best match for the value, climbing its ladder: the first rung with a match stops the climb.</summary>
    public LookupResolution? Resolve(string ruleId, string value)
    {
        if (string.IsNullOrWhiteSpace(ruleId) || !_bindings.TryGetValue(ruleId, out var binding))
            return null;

        for (var attempt = 1; ; attempt++)
        {
            LookupLadderStep step;
            LookupFuzzyScan scan;
            lock (_gate)
            {
                // The exact rungs and the cached-scan lookup run under the lock; the costlier
                // fuzzy match runs outside it so other reads are not held up.
                step = LookupMatcher.ClimbIndexedRungs(binding.Index, value, binding.Rule.MatchLadder);
                if (step.Answer is { } winner)
                    return new LookupResolution(binding.Rule, binding.DataTableName, winner);
                scan = binding.FuzzyScan();
            }

            var match = scan.Match(step.ExactKey, step.Settings);
            // If the index moved while the scan ran, its match may be stale, so the climb is
            // repeated against a rebuilt scan, up to FuzzyScanAttempts times.
            if (scan.Generation == binding.Index.Generation || attempt >= FuzzyScanAttempts)
                return new LookupResolution(binding.Rule, binding.DataTableName, match);
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Taking the lock waits for any read in progress before the indexes are disposed.
        lock (_gate)
            foreach (var binding in _bindings.Values)
                (binding.Index as IDisposable)?.Dispose();
    }
}
