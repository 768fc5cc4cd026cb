/*
 * Turns an advisor's filing selection into a FilingPlan, rejecting any selection that does not fit
 * the job. Compile checks the schema version and requires exactly one rule per non-archived
 * document type. It compiles each rule through CompileRule, then runs
 * FilingPlanEvaluator.ValidatePlan and fails on any error diagnostic. CompileRule limits part
 * counts and rejects repeated parts, and it checks that each referenced field belongs to the type
 * and may appear in a path. Date builds each field token and applies date-format defaults and
 * limits.
 */
namespace ZaldaRen.DocumentEngine;

internal static class FilingAdvisorCompiler
{
    public const int CurrentSchemaVersion = 2;

    public static FilingPlan Compile(FilingAdvisorSelection selection, JobDefinition job)
    {
        if (selection.SchemaVersion != CurrentSchemaVersion)
            throw new InvalidDataException($"Filing advisor selection schema {selection.SchemaVersion} is not supported.");
        // Archived types are excluded, so the advisor must not cover them. ToDictionary throws if
        // two active types share an Id.
        var types = job.DocumentTypes
            .Where(type => type.Status != "archived")
            .ToDictionary(type => type.Id, StringComparer.Ordinal);
        // Duplicates are rejected first, so the count check below cannot be satisfied by one type
        // covered twice while another is missing.
        var duplicateTypes = selection.Rules
            .GroupBy(rule => rule.DocumentTypeId, StringComparer.Ordinal)
            .Where(group => group.Count() > 1)
            .Select(group => group.Key).ToList();
        if (duplicateTypes.Count > 0) throw new InvalidDataException("The advisor selected document type " + duplicateTypes[0] + " more than once.");
        // For example, with active types A and B, the rules [A] fail on count. The rules [A, C]
        // pass the count but fail because B is never selected.
        if (selection.Rules.Count != types.Count ||
            types.Keys.Any(id => selection.Rules.All(rule => rule.DocumentTypeId != id)))
            throw new InvalidDataException("The advisor must select fields for every active document type exactly once.");

        var rules = selection.Rules.Select(rule =>
        {
            if (!types.TryGetValue(rule.DocumentTypeId, out var type))
                throw new InvalidDataException("The advisor selected unknown document type " + rule.DocumentTypeId + ".");
            return CompileRule(rule, type);
        }).ToList();
        var plan = new FilingPlan(1, 1, rules);
        var diagnostics = FilingPlanEvaluator.ValidatePlan(plan, job);
        // Only "error" severity blocks the plan, but the thrown message joins every diagnostic,
        // including non-error ones.
        if (diagnostics.Any(item => item.Severity == "error"))
            throw new InvalidDataException(string.Join(" ", diagnostics.Select(item => item.Message)));
        return plan;
    }

    static DocumentFilingRule CompileRule(FilingAdvisorTypeSelection selection, JobDocumentTypeDefinition type)
    {
        // These ranges are checked before any part is resolved, so an empty selection fails here
        // rather than in the field checks below.
        if (selection.FolderParts.Count is < 1 or > 4)
            throw new InvalidDataException(type.Name + " needs one to four useful folder parts.");
        if (selection.FileNameParts.Count is < 2 or > 4)
            throw new InvalidDataException(type.Name + " needs two to four filename parts.");
        var fields = type.Fields.ToDictionary(field => field.Id, StringComparer.Ordinal);

        // A field is rejected if another type owns it, if it is a line-items table, or if
        // IsVisibleNameSafe refuses it. Currency fields are barred from folders only and stay
        // allowed in filenames.
        JobFieldDefinition FieldFor(string id, bool folder)
        {
            if (!fields.TryGetValue(id, out var field))
                throw new InvalidDataException(type.Name + " does not own field " + id + ".");
            if (field.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(field.Name + " is a table and cannot be selected for filing.");
            if (!FilingPlanEvaluator.IsVisibleNameSafe(field))
                throw new InvalidDataException(field.Name + " is sensitive and cannot be selected for filing.");
            if (folder && field.Kind.Equals("currency", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(field.Name + " is monetary and cannot be an organizational folder.");

            return field;
        }

        FilingToken TokenFor(FilingAdvisorPart part, bool folder)
        {
            // A document-type part must carry neither a field id nor a format; with either set, it
            // matches no arm and is reported as unsupported.
            return part.Kind switch
            {
                "document-type" when part.FieldId is null && part.Format is null => new FilingToken("document-type"),
                "field" when !string.IsNullOrWhiteSpace(part.FieldId) => Date(FieldFor(part.FieldId, folder), folder, part.Format),
                "field" => throw new InvalidDataException(type.Name + " has a field filing part without a field id."),
                _ => throw new InvalidDataException(type.Name + " has unsupported filing part " + part.Kind + ".")
            };
        }

        // Each folder part becomes its own single-token expression, so each part is one folder
        // level. Filename parts are joined into a single expression with "_".
        FilingExpression Folder(FilingAdvisorPart part) => new([TokenFor(part, true)], "");
        FilingToken Name(FilingAdvisorPart part) => TokenFor(part, false);
        void RejectDuplicates(IReadOnlyList<FilingAdvisorPart> parts, string role)
        {
            // Field parts are keyed by field id, so two different fields may appear, but the same
            // field twice, or document-type twice, is rejected. Folder and filename lists are
            // checked separately, so one field may appear in both.
            var keys = parts.Select(part => part.Kind == "field" ? "field:" + part.FieldId : part.Kind).ToList();
            if (keys.Distinct(StringComparer.Ordinal).Count() != keys.Count)
                throw new InvalidDataException(type.Name + " repeats a " + role + " part.");
        }

        RejectDuplicates(selection.FolderParts, "folder");
        RejectDuplicates(selection.FileNameParts, "filename");
        if (!selection.FolderParts.Any(part => part.Kind == "field") ||
            !selection.FileNameParts.Any(part => part.Kind == "field"))
            throw new InvalidDataException(type.Name + " needs a field in both its folders and filename.");

        var folders = selection.FolderParts.Select(Folder).ToList();
        var fileName = new FilingExpression(selection.FileNameParts.Select(Name).ToList(), "_");
        return new DocumentFilingRule(type.Id, folders, fileName);
    }

    /// <summary>
    /// Builds the token for every field, not only dates. For example, a date field placed in a
    /// folder with no format gets "yyyy", so a "yyyy-MM-dd" request there is refused. In a
    /// filename, a date with no format defaults to "yyyy-MM-dd".
    /// </summary>
    internal static FilingToken Date(JobFieldDefinition field, bool folder, string? requestedFormat)
    {
        var format = requestedFormat;
        if (field.Kind.Equals("date", StringComparison.OrdinalIgnoreCase))
        {
            // A requested format is kept and only then checked against the role's allowed list.
            format ??= folder ? "yyyy" : "yyyy-MM-dd";
            var supported = folder
                ? format is "yyyy" or "yyyy-MM"
                : format is "yyyy" or "yyyy-MM" or "yyyy-MM-dd";
            if (!supported)
                throw new InvalidDataException(field.Name + " uses date format " + format + " in an unsupported filing role.");
        }
        else if (format is not null)
        {
            // Non-date fields may not carry any format, even one valid for dates.
            throw new InvalidDataException(field.Name + " is not a date and cannot use a date format.");
        }

        // The token's last argument is "Unknown " followed by the field name.
        return new FilingToken("field", null, field.Id, format, "Unknown " + field.Name);
    }
}
