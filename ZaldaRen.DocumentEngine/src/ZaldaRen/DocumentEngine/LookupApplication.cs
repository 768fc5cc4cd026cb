using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

/// <summary>Supplies a field's lookup assignments, quietly discarding an assignment that no longer names a rule.</summary>
internal static class LookupApplication
{
    internal const double EarnedFillErrorBound = 0.1;

    public const string BehaviourKeep = "keep";
    public const string BehaviourBlank = "blank";
    public const string BehaviourReview = "review";

    /// <summary>
    /// The lookups assigned to a field. Never <c>null</c>, and an assignment without a rule is dropped:
    /// one can be written against a rule that has since been deleted, and it must age quietly rather
    /// than turn every extraction touching the field into a fault.
    /// </summary>
    public static IReadOnlyList<FieldLookupAssignment> Assignments(JobFieldDefinition field)
    {
        IReadOnlyList<FieldLookupAssignment>? assignments = field.Lookups;
        // A null Lookups list gives an empty list rather than null, so callers can iterate without
        // a check.
        return assignments?.Where(assignment => !string.IsNullOrWhiteSpace(assignment.RuleId)).ToList() ?? [];
    }

    /// <summary>
    /// Applies every lookup assigned to a document type, after the whole document has been read, and
    /// returns the fields with what they fetch in place of what they read.
    /// </summary>
    /// <remarks>
    /// A field can feed a lookup that fills in another field, and that field can feed a lookup of
    /// its own. An application is taken only once no other pending application still fills in its
    /// key field, so the second lookup runs against the key the first one settled.
    ///
    /// When every pending application waits on another one, what is left forms a cycle. The pass then
    /// follows the chain of applications each one waits on, starting from the first pending one, until
    /// it comes back to one it has already seen, and runs that one.
    /// </remarks>
    public static IReadOnlyList<FieldResult> Apply(
        LookupPlan plan,
        string? documentTypeId,
        string? documentTypeName,
        IReadOnlyList<FieldResult> fields)
    {
        IReadOnlyList<JobFieldDefinition> definitions = plan.AssignmentsFor(documentTypeId, documentTypeName);
        if (definitions.Count == 0)
        {
            return fields;
        }

        // Work on a copy so the caller's list is never changed; each application rewrites entries
        // in place and later ones read them.
        FieldResult[] working = fields.ToArray();

        // One application per rule and key field, so that every field the same rule fills in from the
        // same key is settled by a single resolution.
        List<Application> applications =
            definitions
                .SelectMany(field => Assignments(field).Select(assignment => new Target(field, assignment)))
                .GroupBy(target => (target.Assignment.RuleId, SourceFieldId: target.SourceFieldId))
                .Select(group => new Application(
                    group.Key.RuleId,
                    group.Key.SourceFieldId,
                    Targets: [.. group])).ToList();

        List<Application> pending = [.. applications];

        // A pending application that still fills in this application's key field.
        Application? WaitingOn(Application application) =>
            pending.FirstOrDefault(other =>
                !ReferenceEquals(other, application)
                && other.Targets.Any(target => target.Field.Id.Equals(application.SourceFieldId, StringComparison.Ordinal)));

        Application ReachingBackwards(Application start)
        {
            HashSet<Application> seen = new(ReferenceEqualityComparer.Instance);
            Application current = start;
            while (seen.Add(current))
            {
                // A pending application that nothing waits on maps to itself, so the walk still
                // ends: seen.Add fails on the second visit. The one returned is the first to be
                // seen twice, which lies on the cycle the chain runs into, not necessarily on
                // pending[0] itself.
                current = WaitingOn(current) ?? current;
            }

            return current;
        }

        while (pending.Count > 0)
        {
            // Among applications with nothing pending feeding their key, the first in declaration
            // order runs, so the order is stable for a given plan.
            Application application = pending.FirstOrDefault(application => WaitingOn(application) is null)
                // A cycle leaves something waiting forever, and partial results beat a fault that takes the
                // whole document with it.
                ?? ReachingBackwards(pending[0]);

            // Removed before resolving, so an application never counts as waiting on itself and
            // each runs exactly once.
            pending.Remove(application);

            int keyIndex = IndexOfId(working, application.SourceFieldId);
            // An id that no result carries falls back to the name the plan gives it; a missing key
            // leaves source null.
            if (keyIndex < 0)
            {
                keyIndex = IndexOfName(working, plan.FieldName(application.SourceFieldId));
            }

            FieldResult? source = keyIndex < 0 ? null : working[keyIndex];

            // The key is read as the applications run before this one left it.
            LookupResolution? resolution = plan.Resolve(application.RuleId, source?.Value);
            if (resolution is null)
            {
                // A rule the plan cannot resolve leaves every target as it is, with no evidence.
                continue;
            }

            // Only a match with a key field to show for it fills the target fields in.
            bool fetched = resolution.Match.Outcome == "matched" && source is not null;

            foreach (Target target in application.Targets)
            {
                int index = IndexOf(working, target.Field);
                // A target with no result in the list is not created here; Keyed makes one up
                // instead.
                if (index < 0)
                {
                    continue;
                }

                // source is checked again only so the compiler knows it is not null past this
                // point; fetched already implies it.
                if (!fetched || source is null)
                {
                    working[index] = NoMatch(working[index], target, resolution, source?.Value ?? string.Empty);
                    continue;
                }

                LookupReturnValue? returned = Returned(resolution, target.Field);
                if (returned is null)
                {
                    // A matched row that does not return this field's column leaves the field
                    // untouched.
                    continue;
                }

                // The target is the key field itself, so the lookup rewrites the value it was
                // keyed on. That counts as a replacement unless the returned column is the one the
                // rule searched.
                bool overEdited = index == keyIndex;
                bool sameOutput = overEdited && string.Equals(
                    returned.Column,
                    resolution.Rule.FindColumn,
                    StringComparison.OrdinalIgnoreCase);

                if (returned.Value is null)
                {
                    // The row the rule settled on has nothing in this field, which is not the rule finding
                    // no row.
                    working[index] = BlankOnMatchedRow(working[index], target, resolution, returned, source.Value);
                    continue;
                }

                working[index] = Populate(
                    working[index],
                    target,
                    resolution,
                    returned,
                    source,
                    // The key field is rewritten from the very column the rule searched.
                    sameOutput,
                    // The key field is rewritten from another column of the matched row.
                    replaced: overEdited && !sameOutput,
                    // Settled where the key was matched exactly and the plan counts the value as earned.
                    earned: resolution.Match.Rung == "exact" && plan.Earned(working[index].Name, returned.Value));
            }
        }

        return working;
    }

    /// <summary>The column a rule returns for this field, if it returns it at all.</summary>
    private static LookupReturnValue? Returned(LookupResolution resolution, JobFieldDefinition definition) =>
        resolution.Match.Returns?.FirstOrDefault(entry =>
            entry.FieldName.Equals(definition.Name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Fills a field in with what a rule returned, settling the value the document read in favour of it.</summary>
    private static FieldResult Populate(
        FieldResult field,
        Target target,
        LookupResolution resolution,
        LookupReturnValue returned,
        FieldResult source,
        bool inPlace,
        bool replaced = false,
        bool earned = false)
    {
        JobFieldDefinition definition = target.Field;
        // Callers pass only a non-null Value, so the empty default does not arise from them.
        string value = returned.Value ?? string.Empty;
        FieldInterpretation interpretation = Interpret(definition, value);

        // A key that was itself doubtful makes what it fetched doubtful too. Where the field already
        // holds exactly what the rule returned in place, what the document showed for it is kept.
        bool documentRead = source.NeedsReview || source.ValidationStatus == "warning";
        // Only an in-place rewrite that leaves the value character for character the same keeps
        // the field's own confidence, source, evidence lines and barcode evidence.
        bool rendered = inPlace && string.Equals(field.Value, value, StringComparison.Ordinal);

        return field with
        {
            Value = value,
            Confidence = rendered ? field.Confidence : Math.Min(resolution.Match.Score, source.Confidence),
            Source = rendered
                ? field.Source
                : inPlace
                    ? $"approved values ({resolution.Rule.Name})"
                    : $"lookup ({resolution.Rule.Name})",

            // A value that fails its format check is always worth a look, earned or not.
            NeedsReview = (!earned && (documentRead || replaced)) || interpretation.Status == "warning",
            EvidencePageNumber = inPlace ? field.EvidencePageNumber : source.EvidencePageNumber,
            EvidenceLineIndexes = rendered ? field.EvidenceLineIndexes : [],
            CanonicalValue = interpretation.CanonicalValue,
            ValidationStatus = interpretation.Status,
            ValidationMessage = interpretation.Message,
            BarcodeEvidence = rendered ? field.BarcodeEvidence : null,

            // A value left as it was keeps the lookup evidence it already had.
            LookupEvidence = rendered && field.LookupEvidence is not null
                ? field.LookupEvidence
                : Evidence(resolution, target.SourceFieldId, source.Value, returned.Column)
        };
    }

    /// <summary>
    /// Records where a matched entry holds nothing for this field, which is not the same thing as the rule not
    /// matching; the field is blanked and the evidence says which column was empty.
    /// </summary>
    private static FieldResult BlankOnMatchedRow(
        FieldResult field,
        Target target,
        LookupResolution resolution,
        LookupReturnValue returned,
        string sourceValue) =>
        field with
        {
            Value = string.Empty,
            Confidence = 0,
            Source = $"lookup ({resolution.Rule.Name}) - \"{returned.Column}\" is empty on the matched row",

            // A required field left blank needs a person to act on it.
            NeedsReview = field.NeedsReview || target.Field.Required,

            EvidenceLineIndexes = [],
            CanonicalValue = null,
            ValidationStatus = Interpret(target.Field, string.Empty).Status,
            ValidationMessage = null,
            BarcodeEvidence = null,
            LookupEvidence = Evidence(resolution, target.SourceFieldId, sourceValue, returned.Column, blank: true)
        };

    /// <summary>
    /// A lookup that turned up nothing still has things to say about this field. An ambiguous match is flagged for
    /// review with the candidate rows as choices, so a reviewer can answer it; otherwise the assignment's no-match
    /// behaviour decides whether the field is kept, blanked or flagged.
    /// </summary>
    private static FieldResult NoMatch(FieldResult field, Target target, LookupResolution resolution, string sourceValue) =>
        resolution.Match.Outcome == "ambiguous"
            ? field with
            {
                NeedsReview = true,
                ValidationStatus = "warning",
                ValidationMessage = resolution.Match.Explanation,
                LookupEvidence = Evidence(
                    resolution,
                    target.SourceFieldId,
                    sourceValue,
                    resolution.Rule.Returns.FirstOrDefault(entry =>
                        entry.FieldName.Equals(target.Field.Name, StringComparison.OrdinalIgnoreCase))?.Column
                    ?? string.Empty) with
                {
                    Choices = [.. (resolution.Match.CandidateRows ?? []).Select(row => new LookupChoice(
                        row.RowNumber,
                        row.Returns.FirstOrDefault(entry =>
                            entry.FieldName.Equals(target.Field.Name, StringComparison.OrdinalIgnoreCase))?.Value))]
                }
            }
            : Behaviour(target.Assignment.NoMatchBehaviour) switch
            {
                // The reference data was asked and does not know this value, so the document's reading is dropped.
                BehaviourBlank => field with
                {
                    Value = string.Empty,
                    Confidence = 0,
                    Source = $"no match in {resolution.Rule.Name}",

                    // A required field left blank needs a person to act on it.
                    NeedsReview = field.NeedsReview || target.Field.Required,

                    EvidenceLineIndexes = [],
                    CanonicalValue = null,
                    ValidationStatus = Interpret(target.Field, string.Empty).Status,
                    ValidationMessage = null,
                    BarcodeEvidence = null,
                    LookupEvidence = null
                },

                BehaviourReview => field with
                {
                    NeedsReview = true,
                    ValidationStatus = "warning",
                    ValidationMessage = resolution.Match.Explanation
                },

                _ => field
            };

    private static LookupEvidence Evidence(
        LookupResolution resolution,
        string sourceFieldId,
        string sourceValue,
        string returnColumn,
        bool blank = false) =>
        new(
            RuleId: resolution.Rule.Id,
            RuleName: resolution.Rule.Name,
            DataTableId: resolution.Rule.DataTableId,
            DataTableName: resolution.DataTableName,
            SourceFieldId: sourceFieldId,
            SourceValue: sourceValue,
            Rung: resolution.Match.Rung,
            Explanation: blank
                ? $"The row this matched has nothing in \"{returnColumn}\"."
                : resolution.Match.Explanation,
            RowNumber: resolution.Match.RowNumber,
            MatchedValue: resolution.Match.MatchedValue,
            ReturnColumn: returnColumn,
            BlankOnMatchedRow: blank,
            Choices: null);

    private static FieldInterpretation Interpret(JobFieldDefinition definition, string value) =>
        DocumentPipeline.ApplyExpectedFormat(
            FieldValueInterpreter.Interpret(definition.Kind, value),
            value,
            new FieldSchema(
                definition.Name,
                definition.Kind,
                false,
                true,
                false,
                null,
                false,
                null,
                null,
                null,
                null,
                definition.ValuePattern,
                definition.FormatExample,
                null,
                0,
                false,
                false,
                null));

    /// <summary>
    /// Behaviour is matched trimmed and case-insensitively; null, empty or unknown values fall back
    /// to keep.
    /// </summary>
    private static string Behaviour(string? value) => (value?.Trim().ToLowerInvariant()) switch
    {
        BehaviourBlank => BehaviourBlank,
        BehaviourReview => BehaviourReview,
        _ => BehaviourKeep
    };

    /// <summary>
    /// Works a field out from the first of its lookups whose key field holds a value and matches a row that
    /// returns something for it. Returns <c>null</c> when none does.
    /// </summary>
    internal static FieldResult? Keyed(LookupPlan plan, JobFieldDefinition definition, IReadOnlyList<FieldResult> fields)
    {
        // Keyed takes the first assignment that yields a non-empty value; later assignments are
        // not tried once one succeeds.
        FieldResult[] arr = fields.ToArray();
        int idx = IndexOf(arr, definition);

        // The target is read back out of the results where one is there to read, and made up where one is not:
        // a field whose anchor never matched has no result yet but can still be filled in by a lookup.
        FieldResult field = idx >= 0
            ? arr[idx]
            : new FieldResult(definition.Name, "", 0, "rule", false)
            {
                FieldId = definition.Id,
                FieldKind = definition.Kind
            };

        foreach (FieldLookupAssignment assignment in Assignments(definition))
        {
            Target candidate = new(definition, assignment);
            // An assignment keyed on the field itself is skipped, since this field has no value
            // yet to key on.
            if (candidate.SourceFieldId == definition.Id)
            {
                continue;
            }

            // The id first, because the name can be reused. It falls back to the name so that a source
            // authored by hand still resolves.
            int sourceIndex = IndexOfId(arr, candidate.SourceFieldId);
            if (sourceIndex < 0)
            {
                sourceIndex = IndexOfName(arr, plan.FieldName(candidate.SourceFieldId));
            }

            // A key that is empty or only whitespace is not looked up at all, unlike Apply, which
            // still resolves it.
            if (sourceIndex < 0 || arr[sourceIndex].Value.Trim().Length == 0)
            {
                continue;
            }

            FieldResult source = arr[sourceIndex];
            LookupResolution? resolution = plan.Resolve(assignment.RuleId, source.Value);

            if (resolution is null || resolution.Match?.Outcome != "matched")
            {
                continue;
            }

            LookupReturnValue? returned = Returned(resolution, definition);
            // A matched row whose column is null or empty is passed over for the next assignment
            // rather than blanking the field.
            if (returned?.Value is not { Length: > 0 })
            {
                continue;
            }

            // Never treated as in place or earned, so a doubtful key always flags the result for
            // review.
            return Populate(field, candidate, resolution, returned, source, inPlace: false);
        }

        return null;
    }

    /// <summary>
    /// The field itself. Matched on the id before the name because the name is the thing that keeps being reused;
    /// the name is only the fallback for a reference without an id.
    /// </summary>
    private static int IndexOf(FieldResult[] fields, JobFieldDefinition definition)
    {
        int index = IndexOfId(fields, definition.Id);
        return index >= 0 ? index : IndexOfName(fields, definition.Name);
    }

    private static int IndexOfId(FieldResult[] fields, string fieldId)
    {
        // A blank id never matches, even against results whose FieldId is also blank.
        if (string.IsNullOrWhiteSpace(fieldId))
        {
            return -1;
        }

        for (int i = 0; i < fields.Length; i++)
        {
            if (fieldId.Equals(fields[i].FieldId, StringComparison.Ordinal))
            {
                return i;
            }
        }

        return -1;
    }

    private static int IndexOfName(FieldResult[] fields, string fieldName)
    {
        if (string.IsNullOrWhiteSpace(fieldName))
        {
            return -1;
        }

        for (int i = 0; i < fields.Length; i++)
        {
            // Names match case-insensitively, so two results differing only by case resolve to the
            // first.
            if (fieldName.Equals(fields[i].Name, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }

        return -1;
    }

    private sealed record Target(JobFieldDefinition Field, FieldLookupAssignment Assignment)
    {
        /// <summary>
        /// An assignment without its own source keys on the field it fills, making that field its
        /// own key.
        /// </summary>
        public string SourceFieldId =>
            string.IsNullOrWhiteSpace(Assignment.SourceFieldId) ? Field.Id : Assignment.SourceFieldId!;
    }

    private sealed record Application(string RuleId, string SourceFieldId, IReadOnlyList<Target> Targets);
}
