/*
 * Works out where a document is filed and what it is named, from a filing plan of rules kept per
 * document type. Each rule is a list of folder expressions plus one base-name expression, and each
 * expression joins literal, document-type and field tokens. Public entry points call
 * ValidateInputBounds first, which throws InvalidDataException on a malformed or oversized plan;
 * every later problem is collected as a FilingDiagnostic or an UnsettledFilingValue. Evaluate,
 * UnsettledFilingValues and StandInsUsed run inside a JobDateOrder scope, because TryFilingDate
 * reads the active date order. The same type-to-rule lookup appears in several methods, and a type
 * with no rule falls back to StarterRule, which builds a rule from the names and kinds of the
 * type's fields.
 */
#pragma warning disable CA1062

using System.Collections.Immutable;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using ZaldaRen.CloudExport.Storage;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Evaluates deterministic folder and preferred file naming rules. This class has no provider
/// dependency and never reads document text as instructions.
/// </summary>
internal static class FilingPlanEvaluator
{
    /// <summary>
    /// A plan with any other version is still evaluated, but Evaluate and ValidatePlan each add an
    /// "unsupported-plan-schema" error for it.
    /// </summary>
    public const int CurrentSchemaVersion = 1;
    private const int MaxFolderDepth = 12;
    private const int MaxSegmentLength = 120;
    /// <summary>
    /// A longer name is still returned by Evaluate; only a "name-too-long" error marks it.
    /// </summary>
    private const int MaxBaseNameLength = 111;
    private const int MaxRules = 500;
    private const int MaxExpressionParts = 64;
    /// <summary>
    /// These two totals are summed over every expression of every rule in ValidateInputBounds, and
    /// crossing either one throws rather than adding a diagnostic.
    /// </summary>
    private const int MaxAggregateParts = 10_000;
    private const int MaxAggregateCharacters = 1_000_000;
    /// <summary>
    /// Caps each DocumentTypeId, separator and token text (literal, field id, format, fallback) in
    /// ValidateInputBounds.
    /// </summary>
    private const int MaxTokenTextLength = 2_000;

    /// <summary>
    /// The ending of a filing reason about a date that has no day.
    /// </summary>
    internal const string FiledByDayEnding = ", and this job files by the full date.";

    /// <summary>Evaluates a plan for one document type.</summary>
    public static FilingResult Evaluate(FilingPlan plan, JobDefinition job, JobDocumentTypeDefinition documentType, DocumentResult document, DateTimeOffset? received = null)
    {
        // The scope must stay open until evaluation finishes, since NotADate and TryFilingDate
        // read JobDateOrder.Active and Effective while parsing dates.
        using var _ = JobDateOrder.Use(job);
        ValidateInputBounds(plan);
        var diagnostics = new List<FilingDiagnostic>();
        if (plan.SchemaVersion != CurrentSchemaVersion)
            diagnostics.Add(new("unsupported-plan-schema", $"Filing plan schema {plan.SchemaVersion} is not supported.", "error"));
        // The first rule for the type wins. A type without a rule gets a starter rule built from
        // its schema, so every type yields a folder and name. Duplicate rules are reported only by
        // ValidatePlan.
        var rule = plan.Rules.FirstOrDefault(item => item.DocumentTypeId == documentType.Id) ?? StarterRule(documentType);
        if (rule.FolderSegments.Count > MaxFolderDepth) diagnostics.Add(new("folder-depth", $"{documentType.Name} produces more than {MaxFolderDepth} folder levels.", "error"));

        var folder = new List<string>();
        foreach (var expression in rule.FolderSegments)
        {
            // A segment that comes out empty is not added, so the returned folder can have fewer
            // levels than the rule; the error diagnostic records the gap.
            var part = NormalizeLogicalSegment(EvaluateExpression(expression, documentType, document, diagnostics));
            if (part.Length == 0) diagnostics.Add(new("empty-folder", $"{documentType.Name} produces an empty folder segment.", "error"));
            else
            {
                // An overlong segment is still added to the folder; only the diagnostic flags it.
                if (part.Length > MaxSegmentLength) diagnostics.Add(new("folder-too-long", $"Folder segment “{Bound(part)}” is longer than {MaxSegmentLength} characters.", "error"));
                folder.Add(part);
            }
        }

        var name = NormalizeLogicalSegment(EvaluateExpression(rule.PreferredBaseName, documentType, document, diagnostics));
        if (name.Length == 0)
        {
            // The name is built from the type name, the received day and the document id, and is
            // only a warning. For example, type "Invoice", id "a1-b2c3d4e5f6" and no received time
            // give "Invoice_a1b2c3d4".
            name = Unnamed(documentType.Name, document.Id, received);
            diagnostics.Add(new("empty-name", $"{documentType.Name} produced an empty name, so the file is named by its type and the day it came in.", "warning"));
        }
        // Also applies to a name built by Unnamed, whose type-name part is not shortened.
        if (name.Length > MaxBaseNameLength) diagnostics.Add(new("name-too-long", $"Document name “{Bound(name)}” is longer than {MaxBaseNameLength} characters.", "error"));
        return new(folder, name, diagnostics);
    }

    internal const string FiledByEnding = ", and this job files by it.";

    /// <summary>
    /// Every Reason that UnsettledFilingValues writes ends with one of the two endings, so this
    /// test recognizes them by suffix alone; rewording a Reason must keep its ending.
    /// </summary>
    internal static bool IsFilingReason(string message)
        => message is not null && (message.EndsWith(FiledByEnding, System.StringComparison.Ordinal) || message.EndsWith(FiledByDayEnding, System.StringComparison.Ordinal));

    /// <summary>
    /// Takes the date order from the job and defers to the overload below.
    /// </summary>
    internal static IReadOnlyList<UnsettledFilingValue> UnsettledFilingValues(FilingPlan plan, JobDefinition job, JobDocumentTypeDefinition documentType, DocumentResult document)
        => UnsettledFilingValues(plan, job.DateOrder, documentType, document);

    /// <summary>
    /// Walks every field token, folder segments first and then the base name, and reports at most
    /// one value per field name, in token order.
    /// </summary>
    internal static IReadOnlyList<UnsettledFilingValue> UnsettledFilingValues(FilingPlan plan, DateOrder? dateOrder, JobDocumentTypeDefinition documentType, DocumentResult document)
    {
        using var _ = JobDateOrder.Use(dateOrder);
        ValidateInputBounds(plan);
        var rule = plan.Rules.FirstOrDefault(item => item.DocumentTypeId == documentType.Id) ?? StarterRule(documentType);
        var unsettled = new List<UnsettledFilingValue>();
        foreach (var token in rule.FolderSegments.Append(rule.PreferredBaseName).SelectMany(expression => expression.Parts))
        {
            // Literal and document-type tokens never depend on extracted values.
            if (token.Kind != "field") continue;
            var schema = documentType.Fields.FirstOrDefault(item => item.Id == token.FieldId);
            // Tokens for fields the type does not define, and table fields, are skipped here;
            // ValidatePlan reports them as errors.
            if (schema is null || schema.Kind.Equals("line-items", System.StringComparison.OrdinalIgnoreCase)) continue;
            // Matches the default fallback that Field writes, so the message names the folder the
            // document would actually take when the token has no fallback of its own.
            var fallback = string.IsNullOrWhiteSpace(token.Fallback) ? "Unknown " + schema.Name : token.Fallback.Trim();
            // Only one reason per field.
            if (unsettled.Any(item => item.FieldName == schema.Name)) continue;
            // An extracted field matches by schema id, or by name ignoring case; the first match
            // is used.
            var field = document.Fields.FirstOrDefault(item => item.FieldId == schema.Id || item.Name.Equals(schema.Name, System.StringComparison.OrdinalIgnoreCase));
            var value = field?.CanonicalValue ?? field?.Value;
            // Checked before verification, so a value that cannot be read as a date is reported
            // even after someone has verified the field.
            if (NotADate(documentType, schema, token, field))
                unsettled.Add(new UnsettledFilingValue(
                    schema.Name,
                    $"{schema.Name} “{Bound(field!.Value)}” is not a date, and this job files documents by it. Enter the date, or confirm the document to export it under “{Bound(fallback!)}”.",
                    NotADateException(schema, field!, fallback!),
                    FieldId: schema.Id,
                    Reason: schema.Name + " is not a date, and this job files by it."));
            else if (field?.Verified != true)
            {
                // Not confirmed by anyone yet.
                if (string.IsNullOrWhiteSpace(value))
                    unsettled.Add(new UnsettledFilingValue(
                        schema.Name,
                        schema.Name + " is empty, and this job files documents by it. Fill it in, or confirm the document to export it under “" + Bound(fallback!) + "”.",
                        schema.Name + " was empty, so the document was filed under “" + Bound(fallback!) + "”.",
                        FieldId: schema.Id,
                        Reason: schema.Name + " is empty, and this job files by it."));
                else if (HasNoDay(schema, token, value!))
                    unsettled.Add(new UnsettledFilingValue(
                        schema.Name,
                        schema.Name + " “" + Bound(field!.Value) + "” has no day, and this job names documents by the full date. Enter the date, or confirm the document to export it as it is.",
                        NoDayException(schema, field),
                        FieldId: schema.Id,
                        Reason: schema.Name + " has no day, and this job files by the full date."));
            }
        }
        return unsettled;
    }

    /// <summary>
    /// The exceptions recorded for field values that a filing rule could not use as written: a value
    /// that is not a date and was filed under its fallback, or a date without a day.
    /// </summary>
    internal static IReadOnlyList<string> StandInsUsed(FilingPlan plan, DateOrder? dateOrder, JobDocumentTypeDefinition documentType, DocumentResult document)
    {
        // Differs from UnsettledFilingValues: it ignores verification, does not skip table fields,
        // and records no entry for an empty value, only the not-a-date and no-day exceptions.
        using var _ = JobDateOrder.Use(dateOrder);
        ValidateInputBounds(plan);
        var rule = plan.Rules.FirstOrDefault(item => item.DocumentTypeId == documentType.Id) ?? StarterRule(documentType);
        var exceptions = new List<string>();
        foreach (var token in rule.FolderSegments.Append(rule.PreferredBaseName).SelectMany(expression => expression.Parts))
        {
            if (token.Kind != "field") continue;
            var schema = documentType.Fields.FirstOrDefault(item => item.Id == token.FieldId);
            if (schema is null) continue;
            var field = document.Fields.FirstOrDefault(item => item.FieldId == schema.Id || item.Name.Equals(schema.Name, System.StringComparison.OrdinalIgnoreCase));
            var value = field?.CanonicalValue ?? field?.Value;
            var exception = NotADate(documentType, schema, token, field)
                ? NotADateException(schema, field!, string.IsNullOrWhiteSpace(token.Fallback) ? "Unknown " + schema.Name : token.Fallback.Trim())
                : HasNoDay(schema, token, value!) ? NoDayException(schema, field!) : null;
            // Two tokens on the same field can produce the same text, so the exact string is kept
            // only once.
            if (exception is not null && !exceptions.Contains(exception)) exceptions.Add(exception);
        }
        return exceptions;
    }

    /// <summary>
    /// The plain-language exception recorded when a “date” token stood in for a value it could not read
    /// and the document was filed under its fallback rather than its name.
    /// </summary>
    private static string NotADateException(JobFieldDefinition schema, FieldResult field, string fallback)
        => $"{schema.Name} “{Bound(field.Value)}” is not a date, so the document was filed under “{Bound(fallback)}”.";

    /// <summary>
    /// Worded for the result after export, when the document was named from the first of the month.
    /// </summary>
    private static string NoDayException(JobFieldDefinition schema, FieldResult field)
        => $"{schema.Name} “{Bound(field.Value)}” has no day, so the document was named for the first of the month.";

    /// <summary>
    /// Whether a value aimed at a date-formatted token is one the evaluator could not turn into a date,
    /// and so files as the fallback rather than under the field’s own value.
    /// </summary>
    private static bool NotADate(JobDocumentTypeDefinition type, JobFieldDefinition schema, FilingToken token, FieldResult? field)
    {
        // A missing field is handled by the empty-value path, not here.
        if (field is null) return false;
        var raw = field.CanonicalValue ?? field.Value;
        // Only fields of kind "date" whose token has a format are tested; a date-like text field
        // with a format never counts, so EvaluateExpression uses its value as written when it
        // cannot be parsed.
        if (raw is null || string.IsNullOrWhiteSpace(raw) || string.IsNullOrWhiteSpace(token.Format)
            || !schema.Kind.Equals("date", System.StringComparison.OrdinalIgnoreCase)) return false;
        // A value that parses still counts as not a date when ReviewState reports it as an unread
        // typed date.
        return !TryFilingDate(raw, out _) || ReviewState.IsUnreadTypedDate(field, type);
    }

    /// <summary>Whether a field holds dates, which the filing plan may format by year or month.</summary>
    internal static bool IsDateField(JobFieldDefinition field)
        => field.Kind.Equals("date", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Whether a date value names only a month while the token’s format asks for a day.
    /// </summary>
    private static bool HasNoDay(JobFieldDefinition schema, FilingToken token, string raw)
    {
        // Of the allowed formats, only "yyyy-MM-dd" and "dd" contain 'd', so a month-only value
        // feeding a year or year-month token is never reported.
        if (string.IsNullOrWhiteSpace(raw) || !schema.Kind.Equals("date", System.StringComparison.OrdinalIgnoreCase)
            || token.Format?.Contains('d') != true) return false;
        var interpretation = FieldValueInterpreter.Interpret("date", raw);
        // A valid canonical value seven characters long, the length of a yyyy-MM string, is
        // treated as a month without a day.
        return interpretation?.Status == "valid" && interpretation.CanonicalValue?.Length == 7;
    }

    private static bool TryFilingDate(string raw, out DateTime date)
    {
        var interpretation = FieldValueInterpreter.Interpret("date", raw);
        // With a job date order in force, FilingDates parses the interpreter's canonical reading
        // instead of the raw text.
        if (JobDateOrder.Active is not null && interpretation?.Status == "valid" && interpretation.CanonicalValue is { } canonical)
            raw = canonical;
        // Under a day-first culture a numeric day and month the interpreter could not read is refused
        // rather than guessed.
        else if (interpretation?.Status != "valid"
            && DateEvidenceReconciler.DateOrderForCulture(JobDateOrder.Effective).GetValueOrDefault() == NumericDateOrder.DayMonth
            && NumericDayMonth.IsMatch(raw))
        {
            // For example, under a day-first culture a raw "3/4" that the interpreter rejects
            // returns false here, so a date field falls back and a date-like text field is used as
            // written.
            date = default;
            return false;
        }
        // Every other case, including an invalid value with no numeric day-month pair, is left to
        // FilingDates.TryParse.
        return FilingDates.TryParse(raw, out date);
    }

    /// <summary>
    /// Matches a pair of one- or two-digit numbers joined by a slash or hyphen, such as "3/4" or
    /// "12-05". It rejects a pair preceded by a digit, slash, colon or hyphen, or followed by a
    /// digit or colon, so the parts of a four-digit-year yyyy-MM-dd string and of clock times do
    /// not match.
    /// </summary>
    private static readonly Regex NumericDayMonth = new(@"(?<![\d/:-])\d{1,2}[/-]\d{1,2}(?![\d:])", RegexOptions.CultureInvariant);

    /// <summary>Removes rules for document types that are not being filed.</summary>
    public static FilingPlan Restrict(FilingPlan plan, IEnumerable<string> documentTypeIds)
    {
        // A set passed in is used with its own comparer; any other sequence becomes an ordinal
        // set.
        var kept = documentTypeIds as IReadOnlySet<string> ?? documentTypeIds.ToHashSet(StringComparer.Ordinal);
        // The same plan instance is returned when no rule would be removed.
        return plan.Rules.All(rule => kept.Contains(rule.DocumentTypeId))
            ? plan
            : plan with { Rules = plan.Rules.Where(rule => kept.Contains(rule.DocumentTypeId)).ToList() };
    }

    /// <summary>Validates only the configured rule set, without needing an extracted document.</summary>
    public static IReadOnlyList<FilingDiagnostic> ValidatePlan(FilingPlan plan, JobDefinition job)
    {
        // Malformed or oversized plans throw before any diagnostics are gathered.
        ValidateInputBounds(plan);
        var diagnostics = new List<FilingDiagnostic>();
        if (plan.SchemaVersion != CurrentSchemaVersion)
            diagnostics.Add(new("unsupported-plan-schema", $"Filing plan schema {plan.SchemaVersion} is not supported.", "error"));
        // Enumerable.ToDictionary throws if the job lists the same type id twice.
        var types = job.DocumentTypes.ToDictionary(item => item.Id, StringComparer.Ordinal);
        foreach (var duplicate in plan.Rules.GroupBy(item => item.DocumentTypeId).Where(group => group.Count() > 1))
            diagnostics.Add(new("duplicate-rule", $"Document type {duplicate.Key} has more than one filing rule.", "error"));
        foreach (var rule in plan.Rules)
        {
            // A rule for an unknown type gets that one error and no checks on its expressions.
            if (!types.TryGetValue(rule.DocumentTypeId, out var type))
            {
                diagnostics.Add(new("unknown-document-type", $"Filing rule refers to unknown document type {rule.DocumentTypeId}.", "error"));
                continue;
            }

            if (rule.FolderSegments.Count > MaxFolderDepth) diagnostics.Add(new("folder-depth", $"{type.Name} has more than {MaxFolderDepth} configured folder levels.", "error"));
            // The base name is checked by the same rules as folder segments.
            foreach (var expression in rule.FolderSegments.Append(rule.PreferredBaseName))
                ValidateExpression(expression, type, diagnostics);
        }

        return diagnostics;
    }

    /// <summary>
    /// Preserves explicit reordering while appending any type added after a filing plan was made.
    /// </summary>
    public static FilingPlan WithSuggestedNaming(FilingPlan plan, JobDefinition job)
    {
        // Archived types get no new rule. Existing rules, including rules for archived or removed
        // types, keep their order, and new starter rules go at the end.
        var missing = job.DocumentTypes
            .Where(type => type.Status != "archived" && plan.Rules.All(rule => rule.DocumentTypeId != type.Id))
            .Select(StarterRule)
            .ToList();
        return missing.Count == 0 ? plan : plan with { Rules = [.. plan.Rules, .. missing] };
    }

    /// <summary>
    /// Keeps one document type’s filing rule consistent after its schema fields were renamed or removed.
    /// A field token whose id maps to a new id follows it; one that maps to null is removed. A folder
    /// segment left with only literals is dropped, and an emptied name falls back to the document type.
    /// </summary>
    public static FilingPlan FollowFields(FilingPlan plan, string documentTypeId, IReadOnlyDictionary<string, string> fieldIds)
    {
        // An empty map returns the same plan instance.
        if (fieldIds.Count == 0) return plan;
        var changed = false;
        var rules = new List<DocumentFilingRule>(plan.Rules.Count);
        foreach (var rule in plan.Rules)
        {
            if (rule.DocumentTypeId != documentTypeId)
            {
                rules.Add(rule);
                continue;
            }
            // A segment stays if it still has tokens and is either unchanged or still holds a
            // non-literal token. For example, [literal "FY", field X] with X mapped to null
            // becomes [literal "FY"] and is dropped, while an untouched literal-only segment is
            // kept.
            var folderSegments = rule.FolderSegments
                .Select(folder => (folder, Resolved: Resolve(folder)))
                .Where(pair => pair.Resolved.Parts.Count > 0 && (ReferenceEquals(pair.folder, pair.Resolved) || pair.Resolved.Parts.Any(token => token.Kind != "literal")))
                .Select(pair => pair.Resolved)
                .ToList();
            var preferredBaseName = Resolve(rule.PreferredBaseName);
            // An emptied name becomes a single document-type token, so the rule always names
            // something.
            if (preferredBaseName.Parts.Count == 0) preferredBaseName = preferredBaseName with { Parts = [new("document-type", null, null, null, null)] };
            rules.Add(rule with { FolderSegments = folderSegments, PreferredBaseName = preferredBaseName });
        }
        // The original instance comes back when no token matched a key, so reference equality
        // tells a caller whether anything changed.
        return changed ? plan with { Rules = rules } : plan;

        FilingExpression Resolve(FilingExpression expression)
        {
            var tokens = new List<FilingToken>(expression.Parts.Count);
            var touched = false;
            foreach (var token in expression.Parts)
            {
                // Keys are looked up with the dictionary's own comparer; a null replacement drops
                // the token.
                if (token.Kind == "field" && token.FieldId is { } id && fieldIds.TryGetValue(id, out var replacement))
                {
                    touched = true;
                    if (replacement is not null) tokens.Add(token with { FieldId = replacement });
                    continue;
                }
                tokens.Add(token);
            }
            // The enclosing method's flag is updated through the closure, and it decides whether a
            // new plan is returned.
            changed |= touched;
            return touched ? expression with { Parts = tokens } : expression;
        }
    }

    /// <summary>Rejects plans that are too large to parse safely before schema validation.</summary>
    public static void ValidateInputBounds(FilingPlan plan)
    {
        if (plan is null || plan.Rules is null || plan.Rules.Count > MaxRules)
            throw new InvalidDataException("The filing plan exceeds the supported rule limits.");

        // Running totals across the whole plan; they are checked after each expression, so the
        // throw comes as soon as a limit is crossed.
        long parts = 0;
        long characters = 0;
        foreach (var rule in plan.Rules)
        {
            if (rule is null || string.IsNullOrWhiteSpace(rule.DocumentTypeId) || rule.DocumentTypeId.Length > MaxTokenTextLength
                || rule.FolderSegments is null || rule.PreferredBaseName is null || rule.FolderSegments.Count > MaxFolderDepth)
                throw new InvalidDataException("The filing plan contains an invalid rule.");
            foreach (var expression in rule.FolderSegments.Append(rule.PreferredBaseName))
            {
                if (expression is null || expression.Parts is null || expression.Parts.Count > MaxExpressionParts
                    || expression.Separator is null || expression.Separator.Length > MaxTokenTextLength)
                    throw new InvalidDataException("The filing plan contains an invalid expression.");
                parts += expression.Parts.Count;
                characters += expression.Separator.Length;
                foreach (var token in expression.Parts)
                {
                    if (token is null || token.Kind is null || token.Kind.Length > MaxExpressionParts || TooLong(token.Literal) || TooLong(token.FieldId) || TooLong(token.Format) || TooLong(token.Fallback))
                        throw new InvalidDataException("The filing plan contains an invalid token.");
                    characters += token.Kind.Length + (token.Literal?.Length ?? 0) + (token.FieldId?.Length ?? 0)
                        + (token.Format?.Length ?? 0) + (token.Fallback?.Length ?? 0);
                }
                if (parts > MaxAggregateParts || characters > MaxAggregateCharacters)
                    throw new InvalidDataException("The filing plan exceeds the supported size limits.");
            }
        }
    }

    private static bool TooLong(string? value)
        => value?.Length > MaxTokenTextLength;

    private static void ValidateExpression(FilingExpression expression, JobDocumentTypeDefinition type, List<FilingDiagnostic> diagnostics)
    {
        // Either slash could be read as a path separator and split a segment into extra levels,
        // and control characters have no place in a path.
        if (expression.Separator.IndexOfAny(['/', '\\']) >= 0 || expression.Separator.Any(char.IsControl))
            diagnostics.Add(new("unsafe-separator", $"{type.Name} uses a path or control character as an expression separator.", "error"));

        // With no parts there is nothing else to check, and Evaluate would produce an empty
        // segment.
        if (expression.Parts.Count == 0)
        {
            diagnostics.Add(new("empty-expression", $"{type.Name} contains an empty filing expression.", "error"));
            return;
        }
        // Built fresh for each expression; Enumerable.ToDictionary throws if the type repeats a
        // field id.
        var fields = type.Fields.ToDictionary(item => item.Id, StringComparer.Ordinal);
        foreach (var token in expression.Parts)
        {
            switch (token.Kind)
            {
                case "literal":
                    if (string.IsNullOrWhiteSpace(token.Literal)) diagnostics.Add(new("empty-literal", $"{type.Name} contains an empty literal.", "error"));
                    else if (token.Literal.IndexOfAny(['/', '\\']) >= 0 || token.Literal.Any(char.IsControl)) diagnostics.Add(new("unsafe-literal", $"{type.Name} contains a path or control character in a literal.", "error"));
                    break;
                case "field":
                    if (string.IsNullOrWhiteSpace(token.FieldId) || !fields.TryGetValue(token.FieldId, out var field))
                    {
                        diagnostics.Add(new("unknown-field", $"{type.Name} contains a field token it does not own.", "error"));
                        break;
                    }
                    // A table field is an error, but the remaining checks on the token still run,
                    // so one token can add several diagnostics.
                    if (field.Kind.Equals("line-items", System.StringComparison.OrdinalIgnoreCase))
                        diagnostics.Add(new("table-in-name", $"{field.Name} is a table and cannot be used in folders or document names.", "error"));
                    if (string.IsNullOrWhiteSpace(token.Fallback))
                        diagnostics.Add(new("missing-fallback", $"{field.Name} needs a missing-value fallback.", "error"));
                    // A text field counts as date-like when its name or semantic id contains the
                    // whole word "date", "period" or "dated".
                    var dateLike = field.Kind.Equals("date", System.StringComparison.OrdinalIgnoreCase)
                        || (field.Kind.Equals("text", System.StringComparison.OrdinalIgnoreCase) && DateLike(field));
                    // The kind check and the format-list check are independent, so a bad format on
                    // a non-date field gets both errors.
                    if (!string.IsNullOrWhiteSpace(token.Format) && !dateLike) diagnostics.Add(new("format-kind", $"{field.Name} is not a date and cannot use date format {token.Format}.", "error"));
                    if (!string.IsNullOrWhiteSpace(token.Format) && !AllowedDateFormats.Contains(token.Format)) diagnostics.Add(new("date-format", $"Date format {token.Format} is not supported.", "error"));
                    // Only a warning; a sensitive field can still be used.
                    if (!IsVisibleNameSafe(field)) diagnostics.Add(new("sensitive-field", $"{field.Name} will be visible in folders or document names. Consider using a less sensitive field.", "warning"));
                    break;
                // Needs nothing: Evaluate always has the type name.
                case "document-type":
                    break;
                default: diagnostics.Add(new("unknown-token", $"{type.Name} contains unsupported token kind {token.Kind}.", "error")); break;
            }
        }
    }

    private static string EvaluateExpression(FilingExpression expression, JobDocumentTypeDefinition type, DocumentResult document, List<FilingDiagnostic> diagnostics)
    {
        var values = new List<string>(expression.Parts.Count);
        foreach (var token in expression.Parts)
        {
            switch (token.Kind)
            {
                // Any token kind not listed adds no value at all.
                case "literal": values.Add(token.Literal ?? string.Empty); break;
                case "document-type": values.Add(type.Name); break;
                case "field":
                    var schema = type.Fields.FirstOrDefault(item => item.Id == token.FieldId);
                    if (schema is null)
                    {
                        // A token whose field the type does not define still contributes its
                        // fallback, so evaluation keeps going.
                        diagnostics.Add(new("unknown-field", $"{type.Name} contains a field token it does not own.", "error"));
                        values.Add(token.Fallback ?? string.Empty);
                        break;
                    }
                    var field = document.Fields.FirstOrDefault(item => item.FieldId == schema.Id || item.Name.Equals(schema.Name, System.StringComparison.OrdinalIgnoreCase));
                    var raw = field?.CanonicalValue ?? field?.Value;
                    // Empty or whitespace values take the fallback, and a missing fallback adds an
                    // empty string, which the final join drops.
                    if (string.IsNullOrWhiteSpace(raw))
                        values.Add(token.Fallback ?? string.Empty);
                    else if (!string.IsNullOrWhiteSpace(token.Format))
                    {
                        DateTime date = default;
                        // Short-circuit order matters: date is only assigned by TryFilingDate when
                        // NotADate is false, and it stays unused whenever this branch is taken.
                        if (NotADate(type, schema, token, field) || !TryFilingDate(raw, out date))
                        {
                            // Text fields given a date format are used unchanged with a warning;
                            // only true date fields fall back.
                            if (!schema.Kind.Equals("date", System.StringComparison.OrdinalIgnoreCase))
                            {
                                diagnostics.Add(new("text-date-as-written", $"{schema.Name} “{Bound(raw)}” is not a date, so it is used as written.", "warning"));
                                values.Add(raw);
                                break;
                            }
                            diagnostics.Add(new("invalid-date", $"{schema.Name} “{Bound(raw)}” is not a date, so “{Bound(token.Fallback ?? string.Empty)}” is used.", "warning"));
                            values.Add(token.Fallback ?? string.Empty);
                        }
                        else values.Add(date.ToString(token.Format, CultureInfo.InvariantCulture));
                    }
                    else values.Add(raw);
                    break;
            }
        }
        // Each value is trimmed by Part and empties are dropped, so a missing value leaves no
        // doubled separator: "Acme", "" and "INV-7" joined by "_" give "Acme_INV-7".
        return string.Join(expression.Separator, values.Select(Part).Where(value => value.Length > 0));
    }

    // The filing name is a logical path, not prose. Unicode-normalize, drop control characters, collapse
    // whitespace and trim trailing dots so the filing name matches its displayed label.
    internal static string NormalizeLogicalSegment(string value)
    {
        var output = new StringBuilder(value.Length);
        var space = false;
        // FormKC folds compatibility forms, so fullwidth letters become their ordinary forms and
        // the "ﬁ" ligature becomes "fi" before the runes are checked.
        foreach (var rune in value.Normalize(NormalizationForm.FormKC).EnumerateRunes())
        {
            if (Rune.IsControl(rune)) continue;
            // Whitespace before any output is ignored, and a run of whitespace becomes one space
            // written only when another visible rune follows, so trailing whitespace disappears.
            if (Rune.IsWhiteSpace(rune)) { space = output.Length > 0; continue; }
            if (space) output.Append(' ');
            space = false;
            output.Append(rune.ToString());
        }
        // Trailing dots are removed, so "Report..." becomes "Report".
        return output.ToString().Trim().TrimEnd('.');
    }

    /// <summary>
    /// Also strips trailing commas and tabs: "Acme Inc.," becomes "Acme Inc".
    /// </summary>
    internal static string Part(string value) => value.Trim().TrimEnd('.', ',', ' ', '\t').TrimEnd();

    // The name of a document whose rule produced none: its type, the day it was received, then the first
    // eight letters or digits of its own id, so the name stays unique without a per-file sequence.
    internal static string Unnamed(string typeName, string documentId, DateTimeOffset? received)
    {
        // Only ASCII letters and digits are taken from the id, at most eight of them, so
        // punctuation in the id never reaches the name.
        var id = new string(documentId.Where(char.IsAsciiLetterOrDigit).Take(8).ToArray());
        // A blank type name becomes "Document", and the received time is written as a
        // year-month-day string in invariant culture, or left out when it is not known.
        var parts = new[] { Part(NormalizeLogicalSegment(string.IsNullOrWhiteSpace(typeName) ? "Document" : typeName)), received?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? string.Empty, id };
        // Empty parts are skipped, so a missing date or id leaves no doubled underscore.
        return string.Join('_', parts.Where(part => part.Length > 0));
    }

    /// <summary>Creates a conservative, common folder/name shape from the loaded schema.</summary>
    public static FilingPlan StarterPlan(JobDefinition job)
    {
        // Archived types get no rule; all other types get their starter rule in job order.
        var rules = job.DocumentTypes.Where(type => type.Status != "archived").Select(StarterRule).ToList();
        return new(CurrentSchemaVersion, 1, rules);
    }

    private static DocumentFilingRule StarterRule(JobDocumentTypeDefinition type)
    {
        // Prefers a date field that is safe to show, and otherwise a text field whose name reads
        // as a date; the same field feeds both the folder and the name.
        var date = type.Fields.FirstOrDefault(field => field.Kind.Equals("date", System.StringComparison.OrdinalIgnoreCase) && IsVisibleNameSafe(field))
            ?? type.Fields.FirstOrDefault(field => field.Kind.Equals("text", System.StringComparison.OrdinalIgnoreCase) && IsVisibleNameSafe(field) && DateLike(field));
        // Identifiers that do not name a party sort first, since a party identifier key is 1 and
        // all others 0; ties keep schema order.
        var identifier = type.Fields.Where(field => field.Kind.Equals("identifier", System.StringComparison.OrdinalIgnoreCase) && IsVisibleNameSafe(field))
            .OrderBy(field => PartyRank(field) >= 0 ? 1 : 0).FirstOrDefault();
        // A billing document is filed under its issuer; any other document under its best-ranked party.
        var textFields = type.Fields.Where(field => field.Kind.Equals("text", System.StringComparison.OrdinalIgnoreCase) && IsVisibleNameSafe(field) && field != date).ToList();
        var billing = IsBillingDocument(type);
        // For a billing type, a text field must carry an issuer word and no counterparty word, and
        // the lowest issuer rank wins, then position. For an invoice, "Vendor Name" (rank 0) beats
        // "Company" (rank 10), and "Bill To Company" is excluded by "bill".
        var party = billing
            ? textFields.Where(field => IssuerRank(field) >= 0 && !NamesCounterparty(field))
                .OrderBy(IssuerRank).ThenBy(field => field.Position).FirstOrDefault()
            : textFields.Select(field => (field, rank: PartyRank(field))).Where(item => item.rank >= 0)
                .OrderBy(item => item.rank).ThenBy(item => item.field.Position).Select(item => item.field).FirstOrDefault();
        // Only a non-billing document without an identifier falls back to its first text field.
        party ??= identifier is null && !billing ? textFields.FirstOrDefault() : null;
        // Folders are the type name, then the year and month of the chosen date when there is one.
        var folder = new List<FilingExpression> { new([new("document-type", null, null, null, null)], "") };
        if (date is not null) folder.Add(new([Field(date, "yyyy-MM")], ""));
        var parts = new List<FilingToken>();
        if (party is not null) parts.Add(Field(party));
        if (identifier is not null) parts.Add(Field(identifier));
        // The name reads party, identifier, then full date, joined by "_"; with none of them it is
        // the type name alone.
        if (date is not null) parts.Add(Field(date, "yyyy-MM-dd"));
        if (parts.Count == 0) parts.Add(new("document-type", null, null, null, null));
        return new(type.Id, folder, new(parts, "_"));
    }

    private static HashSet<string> NameWords(string name, string semanticId)
    {
        var normalized = (name + " " + semanticId).ToLowerInvariant();
        // Splits on every character that is not a letter or digit found in the string, so "Bill-To
        // Name" with semantic id "bill_to_name" gives {bill, to, name}.
        return normalized.Split(normalized.Where(character => !char.IsLetterOrDigit(character)).Distinct().ToArray(), System.StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.Ordinal);
    }

    // Billing documents, recognized by the words of their type's name; a bill of lading is not one.
    internal static bool IsBillingDocument(JobDocumentTypeDefinition type)
    {
        var words = NameWords(type.Name, type.SemanticId);
        // "Bill of Lading" has "bill" but is excluded by "lading".
        return words.Overlaps(BillingWords) && !words.Contains("lading");
    }

    private static readonly HashSet<string> BillingWords = new(StringComparer.Ordinal) { "invoice", "invoices", "bill", "credit", "debit", "memo", "statement", "receipt", "purchase", "remittance", "quote", "quotation" };

    // Ranked from most to least certain.
    private static readonly string[] IssuerWords = ["vendor", "supplier", "seller", "issuer", "merchant", "biller", "remit", "payee", "from", "letterhead", "company"];
    private static readonly HashSet<string> CounterpartyWords = new(StringComparer.Ordinal) { "bill", "billed", "ship", "shipped", "sold", "customer", "client", "buyer", "purchaser", "recipient", "consignee", "deliver", "delivery", "to" };
    private static readonly string[] PartyWords = ["vendor", "supplier", "payee", "payer", "company", "employer", "customer", "client", "patient", "employee", "applicant", "candidate", "buyer", "seller", "dealer", "insured", "member", "taxpayer", "provider", "carrier", "recipient", "name"];

    private static bool NamesCounterparty(JobFieldDefinition field)
    {
        var words = NameWords(field.Name, field.SemanticId);
        // "to" alone never marks a counterparty, so an issuer field like "Remit To" survives while
        // "Bill To" is still excluded by "bill".
        words.Remove("to");
        return words.Overlaps(CounterpartyWords);
    }

    /// <summary>
    /// Returns -1 when no issuer word is present, which StarterRule treats as "not an issuer".
    /// </summary>
    private static int IssuerRank(JobFieldDefinition field)
    {
        var words = NameWords(field.Name, field.SemanticId);
        for (var index = 0; index < IssuerWords.Length; index++)
            if (words.Contains(IssuerWords[index])) return index;
        return -1;
    }

    /// <summary>
    /// Same word split as NameWords. The generic "name" is last, so a field named only "Name" ranks
    /// below any named role.
    /// </summary>
    private static int PartyRank(JobFieldDefinition field)
    {
        var normalized = (field.Name + " " + field.SemanticId).ToLowerInvariant();
        var words = normalized.Split(normalized.Where(character => !char.IsLetterOrDigit(character)).Distinct().ToArray(), System.StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.Ordinal);
        for (var index = 0; index < PartyWords.Length; index++) if (words.Contains(PartyWords[index])) return index;
        return -1;
    }

    private static bool DateLike(JobFieldDefinition field)
    {
        var normalized = (field.Name + " " + field.SemanticId).ToLowerInvariant();
        // Whole words only: "Update Time" does not match, because its word is "update".
        return normalized.Split(normalized.Where(character => !char.IsLetterOrDigit(character)).Distinct().ToArray(), System.StringSplitOptions.RemoveEmptyEntries)
            .Any(word => word is "date" or "period" or "dated");
    }

    /// <summary>
    /// Compared case-sensitively, so "YYYY" or "yyyy-mm" is rejected by ValidatePlan.
    /// </summary>
    private static readonly HashSet<string> AllowedDateFormats = ["yyyy", "yyyy-MM", "yyyy-MM-dd", "MM", "dd"];
    internal static bool IsVisibleNameSafe(JobFieldDefinition field)
    {
        // The description is included here, unlike the ranking helpers, so a field whose
        // description mentions a sensitive phrase is excluded too.
        var normalized = $"{field.Name} {field.SemanticId} {field.Description}".ToLowerInvariant();
        var words = normalized.Split(normalized.Where(character => !char.IsLetterOrDigit(character)).Distinct().ToArray(), System.StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.Ordinal);
        // Phrases match anywhere in the joined text, while the short words must stand alone, so
        // "tin" in "settings" does not match.
        return !SensitivePhrases.Any(normalized.Contains) && !SensitiveWords.Any(words.Contains);
    }

    private static readonly string[] SensitiveWords = ["password", "secret", "ssn", "tin", "itin", "ein"];
    private static readonly string[] SensitivePhrases = ["social security", "taxpayer id", "tax id", "employer identification", "bank account", "routing number", "credit card", "card number", "protected health", "medical record number", "patient id", "driver license", "driver's license", "drivers license"];

    /// <summary>
    /// The default fallback is "Unknown " plus the field name, the same text UnsettledFilingValues
    /// assumes when a token has none.
    /// </summary>
    internal static FilingToken Field(JobFieldDefinition field, string? format = null) => new("field", null, field.Id, format, "Unknown " + field.Name);

    /// <summary>
    /// Values over 80 characters become their first 77 characters plus an ellipsis, 78 characters
    /// in all.
    /// </summary>
    private static string Bound(string value) => value.Length <= 80 ? value : value[..77] + "…";

    /// <summary>
    /// One field value that the job’s filing rules could not settle: the message that blocks export,
    /// the exception recorded if the document is confirmed anyway, and the reason in short.
    /// </summary>
    internal sealed record UnsettledFilingValue(string FieldName, string Blocker, string Exception, string? FieldId, string? Reason);
}
