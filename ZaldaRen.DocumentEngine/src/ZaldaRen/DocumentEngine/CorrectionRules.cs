/*
 * Learns deterministic correction rules from pairs of what the reader produced and what operators
 * answered, and replays them on later results of the same document type. Field learning proposes
 * candidates per document type and field (sign, accents, restore, default, copy, map) and keeps
 * one only when no answer contradicts it and at least two distinct Original values support it;
 * Finish then merges duplicates and orders the rules by priority. Table learning does the same for
 * line-item rows: sign, misread words, trailing notes, leading item codes and no-price. ApplyTo
 * runs the table pass first (dropping echo rows, reconciling quantity × price against amount,
 * applying or withdrawing the sign rule), then the description rules, then the field rules, and
 * takes back earlier rule output or warnings the current rules no longer back. The only shared
 * mutable state is the accent-stripping cache PlainValues.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace ZaldaRen.DocumentEngine;

/// <summary>Things done this way before, turned into deterministic rules.
/// Per document type, never per file.</summary>
public static class CorrectionRules
{
    /// <summary>
    /// Support a restore rule needs before RestoreConfidence raises a field's confidence; the
    /// learning thresholds further down compare against a literal 2 of their own.
    /// </summary>
    internal const int SupportNeeded = 2;
    /// <summary>
    /// Floor applied by RestoreConfidence through Math.Max, so a reading at 0.4 becomes 0.9 while
    /// one already at 0.95 keeps 0.95.
    /// </summary>
    internal const double RestoredConfidence = 0.9;
    /// <summary>
    /// Every Source that ApplyTo writes for a field rule starts with this text, and IsRuleOutput
    /// finds earlier output by it, so changing it would leave results from earlier passes
    /// unrecognised and never reverted.
    /// </summary>
    internal const string SourcePrefix = "learned rule";

    /// <summary>
    /// Any family other than restore, or a restore rule with support below two, returns the current
    /// confidence unchanged.
    /// </summary>
    internal static double RestoreConfidence(CorrectionRule rule, double current)
        => rule.Family == "restore" && rule.Support >= SupportNeeded ? Math.Max(current, RestoredConfidence) : current;

    // What the store printed where another of this document's own labels points, if it did.
    internal static string? SetAsideValue(FieldResult field)
    {
        // Needs both the exact set-aside Source and a message of the shape ApplyTo writes when it
        // reverts a set-aside field, so a value written there can be read back on a later pass;
        // any other field gives null.
        if (field.Source != "set aside - printed where another field's label points"
            || field.ValidationMessage is not { } message || SetAsideMessage.Match(message) is not { Success: true } match)
            return null;
        // For the message "\"12 Main\" is printed on this page where a different field's label
        // points, so it was not captured here." this returns 12 Main.
        return match.Groups["value"].Value;
    }
    /// <summary>
    /// Anchored only at the start, so any text after the fixed phrase, such as the ", so it was not
    /// captured here." clause, is allowed.
    /// </summary>
    private static readonly Regex SetAsideMessage = new("^\"(?<value>.+)\" is printed on this page where a different field's label points", RegexOptions.CultureInvariant);

    /// <summary>One field's reading beside the answer the operator gave for it.</summary>
    internal sealed record Pair(string DocumentType, string Field, string Kind, string Raw, string Answer,
        string Original, IReadOnlyDictionary<string, string> DocumentAnswers, bool SetAside = false);

    /// <summary>One table's rows as the reader found them, and the rows the operator gave as a whole.</summary>
    internal sealed record TablePair(string DocumentType, IReadOnlyList<LineItemRow> Predicted,
        IReadOnlyList<LineItemRow> Answer, string Original)
    {
        public IReadOnlyList<string> Amounts { get; init; } = [];
    }

    /// <summary>
    /// Groups on the plain tuple of strings, so document type and field are matched
    /// case-sensitively here; LearnGroup gets each non-empty group as a list.
    /// </summary>
    internal static IReadOnlyList<CorrectionRule> Learn(IEnumerable<Pair> pairs)
        => Finish(pairs.GroupBy(pair => (pair.DocumentType, pair.Field))
            .SelectMany(group => LearnGroup(group.Key.DocumentType, group.Key.Field, group.ToList())));

    /// <summary>
    /// Needs a non-empty population, because the kind is read from its first pair and taken to hold
    /// for the whole group.
    /// </summary>
    internal static List<CorrectionRule> LearnGroup(string documentType, string field,
        IReadOnlyList<Pair> population)
    {
        // Candidates are only proposals; a rule moves into this list after the check against every
        // applicable pair below.
        List<CorrectionRule> rules = [];
        List<CorrectionRule> candidates = [];
        // Sign rules only for numeric kinds; accent rules only for text kinds.
        var kind = population[0].Kind;
        // Sign candidates are proposed whether or not any reading was negative; the check below
        // decides.
        if (kind is "currency" or "number" or "decimal")
            candidates.Add(new CorrectionRule(documentType, field, "sign"));
        if (kind is "text" or "identifier")
            // Letters with accents the answers never carried.
            candidates.Add(new CorrectionRule(documentType, field, "accents"));
        // A value set aside that the operator wanted kept.
        if (population.Any(pair => pair.SetAside))
            candidates.Add(new CorrectionRule(documentType, field, "restore"));
        // A blank reading the operator filled in.
        foreach (var then in population.Where(pair => !pair.SetAside && pair.Raw.Trim().Length == 0 && pair.Answer.Trim().Length > 0)
            .Select(pair => pair.Answer.Trim()).Distinct(StringComparer.OrdinalIgnoreCase))
            candidates.Add(new CorrectionRule(documentType, field, "default", Then: then));
        // Each pair whose reading the operator changed proposes a map from its normalised reading
        // to the trimmed answer, plus one copy rule per other field on the same document whose
        // answer equals this one.
        foreach (var pair in population.Where(pair => !pair.SetAside && !Same(pair.Raw, pair.Answer, kind)))
        {
            // Key trims, upper-cases and collapses inner whitespace, so "  acme   co " and "ACME
            // CO" give the same key.
            var key = Key(pair.Raw);
            // A blank reading gives no key for map or copy; blanks are covered by the default
            // candidates instead.
            if (key.Length is 0) continue;
            // DocumentAnswers hold the operator's answers for the document's other fields; the
            // same field is skipped by case-insensitive name.
            foreach (var (otherField, otherAnswer) in pair.DocumentAnswers)
                if (!otherField.Equals(pair.Field, StringComparison.OrdinalIgnoreCase) && Same(otherAnswer, pair.Answer, kind))
                    candidates.Add(new CorrectionRule(documentType, field, "copy", When: key, FromField: otherField));
            candidates.Add(new CorrectionRule(documentType, field, "map", When: key, Then: pair.Answer.Trim()));
        }
        // Pairs grouped by their normalised reading, for rules that only claim one reading.
        Dictionary<string, List<Pair>> byRaw = new(StringComparer.Ordinal);
        // Set-aside pairs are left out because only restore rules apply to them, and restore is
        // checked against the whole population.
        foreach (var pair in population.Where(pair => !pair.SetAside))
        {
            var key = Key(pair.Raw);
            if (!byRaw.TryGetValue(key, out var pairs)) byRaw[key] = pairs = [];
            pairs.Add(pair);
        }
        // CorrectionRule supports with-expressions, so it is a record and Distinct collapses
        // identical candidates, such as the same map proposed by several pairs.
        foreach (var rule in candidates.Distinct())
        {
            // Holds distinct Original values, so several pages of one source count once toward
            // support.
            HashSet<string> relevant = new(StringComparer.Ordinal);
            // ok becomes true as soon as the rule contradicts an answer, and a rule is kept only
            // while it stays false.
            var ok = false;
            // A mapping only claims to apply to the raw it was learned from; a sign or
            // default rule applies to the whole population.
            var applicable = rule.Family is "map" or "copy"
                ? byRaw.GetValueOrDefault(rule.When!) ?? []
                : population;
            // A map or copy rule is checked only against pairs sharing its key, while sign,
            // accents, restore and default rules are checked against every pair of the field.
            foreach (var pair in applicable)
            {
                // Null means the rule says nothing about this pair, which neither supports nor
                // contradicts it.
                var value = Apply(rule, pair.Raw, kind, name => pair.DocumentAnswers.GetValueOrDefault(name), pair.SetAside);
                if (value is null) continue;
                // A rule that contradicts any answer is not learned.
                if (!Same(value, pair.Answer, kind)) { ok = true; break; }
                // Only pages whose reading needed a correction count as support.
                if (pair.SetAside || !Same(pair.Raw, pair.Answer, kind)) relevant.Add(pair.Original);
            }
            // A map learned from three pages of two sources is kept with Support 2; the same map
            // seen on one source only is dropped.
            if (!ok && relevant.Count >= 2) rules.Add(rule with { Support = relevant.Count });
        }
        return rules;
    }

    /// <summary>
    /// Rules sharing type, field, family and When keep only the best-supported one, so default
    /// rules (When null) with different answers collapse to one per field; the order copy, map,
    /// sign, then the rest, and higher support first, is the priority ApplyTo uses, since it takes
    /// the first rule that yields a value.
    /// </summary>
    internal static IReadOnlyList<CorrectionRule> Finish(IEnumerable<CorrectionRule> rules) =>
        rules.GroupBy(rule => (rule.DocumentType, rule.Field, rule.Family, rule.When))
            .Select(same => same.MaxBy(rule => rule.Support)!)
            .OrderBy(rule => rule.Family is "copy" ? 0 : rule.Family is "map" ? 1 : rule.Family is "sign" ? 2 : 3)
            .ThenByDescending(rule => rule.Support)
            .ToList();

    // What one rule says about one piece of reader text, if anything.
    internal static string? Apply(CorrectionRule rule, string raw, string kind, Func<string, string?> otherField,
        bool setAside = false)
    {
        // Restore rules apply only to set-aside values, every other rule only to values that were not set aside.
        if (setAside != (rule.Family is "restore")) return null;
        // Reached only when the set-aside flag and the restore family agree, so each branch below
        // sees only the values its family is meant for.
        switch (rule.Family)
        {
            // Returns the raw text untrimmed, so spacing inside a restored value is kept.
            case "restore":
                // What the store printed where another field's label points, kept when there is something.
                return raw.Trim().Length > 0 ? raw : null;
            case "default":
                // Fills only a blank reading.
                return raw.Trim().Length == 0 ? rule.Then : null;
            // A copy rule fires only on the exact reading it was learned from, and yields nothing
            // when the other field is null or empty.
            case "copy":
                if (Key(raw) != rule.When) return null;
                var value = otherField(rule.FromField!);
                return string.IsNullOrEmpty(value) ? null : value;
            // Compares normalised keys, so "acme  co" matches a rule learned on "ACME CO" and
            // yields the operator's trimmed answer.
            case "map":
                return Key(raw) == rule.When ? rule.Then : null;
            // A reading counts as negative with brackets on both sides or a leading "-" or "$-"; a
            // trailing minus such as "5-" does not.
            case "sign":
                var text = raw.Trim();
                var negative = (text.Contains('(') && text.Contains(')')) || text.StartsWith('-') || text.StartsWith("$-", StringComparison.Ordinal);
                if (!negative) return null;
                // Everything but digits and points is dropped before parsing, so "($1,234.5)"
                // becomes 1234.5 and is returned as 1234.50, and "-12" becomes 12.00; text with no
                // digits or two points fails to parse and gives null.
                if (!decimal.TryParse(new string(text.Where(character => char.IsDigit(character) || character == '.').ToArray()),
                        NumberStyles.Number, CultureInfo.InvariantCulture, out var magnitude)) return null;
                return magnitude.ToString("0.00", CultureInfo.InvariantCulture);
            // Returns null when the text had no accents, so an accents rule applies only where
            // stripping changes something.
            case "accents":
                // Strips the accents and nothing else about the text.
                var plain = Plain(raw);
                return plain == raw ? null : plain;
            // Table families and any unknown family give null, so field rules never act on them.
            default:
                return null;
        }
    }

    // What this document means with what people have already answered for it.
    internal static DocumentResult ApplyTo(DocumentResult document, IReadOnlyList<CorrectionRule> rules,
        JobDocumentTypeDefinition? schema)
    {
        // With no rules and nothing an earlier pass wrote, only the table pass runs.
        if (rules.Count is 0
            && document.Fields.All(field => !IsRuleOutput(field))
            && document.Fields.All(field => !CarriesReplacedElsewhereWarning(field))
            && document.LineItems.All(row => row.Source != TableSignSource))
            return ApplyTableRules(document, rules);
        // The table pass runs before the description rules, and the description rules run words,
        // then notes, then item codes, so note and code matching see words already corrected.
        document = ApplyTableRules(document, rules);
        document = ApplyItemCodes(ApplyDescriptionNotes(ApplyDescriptionWords(document, rules), rules), rules);
        // A no-price rule acts where the reader priced a row a person did not write, the rows it
        // was learned from.
        if (rules.Any(rule => rule.Family == "table-no-price" && rule.DocumentType.Equals(document.DocumentType, StringComparison.OrdinalIgnoreCase))
            && document.LineItems.Any(row => !OperatorOwned(row) && !(row.Quantity is null && row.UnitPrice is null)))
            document = document with
            {
                LineItems = [.. document.LineItems.Select(row => OperatorOwned(row) ? row : row with
                {
                    Quantity = null,
                    UnitPrice = null,
                    ArithmeticValidated = true,
                    Source = row.Source ?? TableWordSource
                })]
            };
        // Rules for other document types are left out here, though ReplacedOnAnotherType below
        // still looks at the full list.
        var applicable = rules.Where(rule => rule.DocumentType.Equals(document.DocumentType, StringComparison.OrdinalIgnoreCase)).ToList();
        // Set only when a field really differs, so a document with nothing to change is returned
        // as the same instance.
        var changed = false;
        var fields = document.Fields.Select(field =>
        {
            // Verified fields and any source starting with "operator", including
            // OperatorEntrySource, are never touched.
            if (field.Verified || (field.Source ?? "").StartsWith("operator", StringComparison.OrdinalIgnoreCase)) return field;
            // Matches the schema by FieldId when the field has one, otherwise by name.
            var schemaField = schema?.Fields.Where(item => field.FieldId is null ? item.Name.Equals(field.Name, StringComparison.OrdinalIgnoreCase) : item.Id == field.FieldId).ToArray();
            // Only a single schema match marked unread skips the field; no match or several
            // matches go on.
            if (schemaField is [var exact] && UnreadFields.IsUnread(exact)) return field;
            // Intake sources also start with SourcePrefix, so IsRuleOutput is true for them; this
            // flag keeps them from being reverted as if this method had written them.
            var intakeLearning = (field.Source ?? "").StartsWith("learned rule · searched", StringComparison.Ordinal);
            if (intakeLearning && (field.ReaderEvidence is null || IntakeRuleStep.IsRuleAnswer(field))) return field;
            // A set-aside call, whether the pipeline's own or a rule's.
            var setAsideRuling = field.Source == "set aside - printed where another field's label points"
                || (IsRuleOutput(field) && (field.Source ?? "").Contains("set aside", StringComparison.Ordinal));
            // A set-aside call carries its own value in the message.
            var sourceValue = !setAsideRuling ? field.ReaderEvidence?.Value ?? (IsRuleOutput(field) ? null : field.Value)
                : SetAsideValue(field) ?? field.ReaderEvidence?.Value;
            if (sourceValue is null) return field;
            // Falls back to the schema kind by name, then to text, which selects which comparison
            // and interpretation rules apply.
            var kind = field.FieldKind ?? schema?.Fields.FirstOrDefault(item => item.Name.Equals(field.Name, StringComparison.OrdinalIgnoreCase))?.Kind ?? "text";
            // Rules arrive in Finish order, and the first one that yields a value decides the
            // field.
            foreach (var rule in applicable.Where(rule => rule.Field.Equals(field.Name, StringComparison.OrdinalIgnoreCase)))
            {
                // Copy rules read the other field's value from the document as it was passed in,
                // not from fields changed earlier in this pass.
                var value = Apply(rule, sourceValue, kind, name => document.Fields.FirstOrDefault(item => item.Name.Equals(name, StringComparison.OrdinalIgnoreCase))?.Value, setAsideRuling);
                if (value is null) continue;
                // The support count is part of the Source, so a rule relearned with more support
                // rewrites the field even when the value is the same.
                var source = $"{SourcePrefix} · {rule.Describe()} · from {rule.Support} corrections";
                var interpretation = Interpret(field, kind, value, schema);
                // When value, source, confidence and validation already match, the field is
                // returned untouched, which keeps repeated passes from reporting a change.
                if (field.Value == value && field.Source == source
                    && field.Confidence == RestoreConfidence(rule, field.Confidence)
                    && field.ValidationStatus == interpretation.Status && field.ValidationMessage == interpretation.Message) return field;
                changed = true;
                // ReaderEvidence is kept, or created holding the reading, so a later pass can
                // still find what was read and revert this output if the rule disappears.
                return field with
                {
                    Value = value,
                    Source = source,
                    CanonicalValue = interpretation.CanonicalValue,
                    ValidationStatus = interpretation.Status,
                    ValidationMessage = interpretation.Message,
                    NeedsReview = interpretation.Status != "valid",
                    Confidence = RestoreConfidence(rule, field.Confidence),
                    ReaderEvidence = field.ReaderEvidence ?? new FieldReaderEvidence("", sourceValue)
                };
            }
            // The same reading was replaced with unrelated words on another document type or field:
            // flag it for review rather than change it.
            if (!IsRuleOutput(field) && !intakeLearning && !setAsideRuling && ReplacedOnAnotherType(rules, document.DocumentType, field.Name, sourceValue) is { } replaced)
            {
                // Repeating a warning already present with the same text is not a change.
                var message = ReplacedElsewhereMessage(sourceValue, replaced);
                if (field.NeedsReview && field.ValidationMessage == message) return field;
                changed = true;
                return field with { NeedsReview = true, ValidationStatus = "warning", ValidationMessage = message };
            }
            if ((!IsRuleOutput(field) || intakeLearning) && !setAsideRuling)
            {
                // Only fields this method does not own, or intake fields, can have a stale
                // off-type warning cleared here.
                if (WithoutWithdrawnWarning(field, rules, document.DocumentType, sourceValue, kind, schema) is { } cleared)
                {
                    changed = true;
                    return cleared;
                }
            }
            // Anything reaching this line that is still this method's output had no rule yield a
            // value for it this time.
            if (!IsRuleOutput(field) || intakeLearning) return field;
            // A rule's earlier output that no rule backs any more goes back to what was read.
            changed = true;
            // A set-aside field goes back to its set-aside state with a message in the exact shape
            // SetAsideValue parses, so a restore rule learned later can still recover the value.
            if (setAsideRuling)
                return field with
                {
                    Value = "",
                    Source = "set aside - printed where another field's label points",
                    CanonicalValue = null,
                    ValidationStatus = "warning",
                    ValidationMessage = "\"" + sourceValue + "\" is printed on this page where a different field's label points, so it was not captured here.",
                    NeedsReview = true,
                    ReaderEvidence = null,
                    Confidence = 0
                };
            // The value is interpreted afresh and NeedsReview follows the result, since the
            // reading may not be valid for its kind.
            var invalidInterpretation = Interpret(field, kind, sourceValue, schema);
            return field with
            {
                Value = sourceValue,
                Source = "Local document evidence",
                CanonicalValue = invalidInterpretation.CanonicalValue,
                ValidationStatus = invalidInterpretation.Status,
                ValidationMessage = invalidInterpretation.Message,
                NeedsReview = invalidInterpretation.Status != "valid"
            };
        }).ToList();
        // Returns the input instance when no field changed, so callers can tell by reference that
        // nothing happened.
        return changed ? document with { Fields = fields } : document;
    }

    // A map rule learned for another document type or field that replaced this same reading
    // with words it shares none of.
    internal static CorrectionRule? ReplacedOnAnotherType(IReadOnlyList<CorrectionRule> rules, string documentType,
        string field, string raw)
    {
        // A blank reading can never match, because map rules are only learned from non-blank keys.
        var key = Key(raw);
        if (key.Length is 0)
            return null;
        // Takes the first map rule, in list order, for the same key on a different type or a
        // different field whose answer shares no word with the reading: "ACME" replaced with
        // "Total" elsewhere is flagged, "ACME" replaced with "ACME Ltd" is not.
        return rules.FirstOrDefault(rule => rule.Family == "map"
            && rule.When == key
            && rule.Then is { Length: > 0 }
            && (!rule.DocumentType.Equals(documentType, StringComparison.OrdinalIgnoreCase)
                || !rule.Field.Equals(field, StringComparison.OrdinalIgnoreCase))
            && !WordSet(key).Overlaps(WordSet(rule.Then)));
    }

    /// <summary>
    /// The fixed opening, ending and ", people replaced \"" piece are exactly what
    /// CarriesReplacedElsewhereWarning checks, so changing any of them stops older warnings from
    /// being recognised and withdrawn.
    /// </summary>
    internal static string ReplacedElsewhereMessage(string raw, CorrectionRule rule) =>
        $"{ReplacedElsewhereOpening}{rule.DocumentType} {rule.Field}, people replaced \"{raw.Trim()}\" with "
        + $"\"{rule.Then}\"{ReplacedElsewhereEnding}";
    private const string ReplacedElsewhereOpening = "On this job's ";
    private const string ReplacedElsewhereEnding = ": check it here.";

    // Recognises a warning written on an earlier pass over the same result, by its exact text only.
    private static bool CarriesReplacedElsewhereWarning(FieldResult field) =>
        field.ValidationStatus == "warning"
        && field.ValidationMessage is { } message
        && message.StartsWith(ReplacedElsewhereOpening, StringComparison.Ordinal)
        && message.EndsWith(ReplacedElsewhereEnding, StringComparison.Ordinal)
        && message.Contains(", people replaced \"", StringComparison.Ordinal);

    /// <summary>Returns a copy with the learned-rule off-type warning and replacement flag cleared when current evidence no longer proves either, or null when this field should be left alone.</summary>
    private static FieldResult? WithoutWithdrawnWarning(FieldResult field, IReadOnlyList<CorrectionRule> rules, string documentType,
        string? raw, string kind, JobDocumentTypeDefinition? schema)
    {
        // Returns null, leaving the field alone, when it carries no such warning or when a rule
        // still proves the replacement for this reading.
        if (!CarriesReplacedElsewhereWarning(field)
            || raw is not null && ReplacedOnAnotherType(rules, documentType, field.Name, raw) is not null)
            return null;
        // The field's current value is interpreted again, so the status and message reflect that
        // value once the off-type warning is gone.
        var interpretation = Interpret(field, kind, field.Value, schema);
        return field with { ValidationStatus = interpretation.Status, ValidationMessage = interpretation.Message, NeedsReview = false };
    }

    private static FieldInterpretation Interpret(FieldResult field, string kind, string value, JobDocumentTypeDefinition? schema)
    {
        // The kind decides the base interpretation; a schema field with its own expected format
        // then adjusts it through DocumentPipeline.
        var interpretation = FieldValueInterpreter.Interpret(kind, value);
        // The field's own expected format, when the schema has one, refines the kind's interpretation.
        var expected = ExpectedFormatOf(field, schema);
        return expected is null ? interpretation : DocumentPipeline.ApplyExpectedFormat(interpretation, value, expected);
    }

    private static FieldSchema? ExpectedFormatOf(FieldResult field, JobDocumentTypeDefinition? schema)
    {
        // The schema is converted on every call, and a match on a non-empty FieldId wins over a
        // case-insensitive name match.
        var fields = schema is null ? null : DocumentStore.ToDocumentTypeSchema(schema).Fields;
        var found = fields?.FirstOrDefault(item => field.FieldId is { Length: > 0 } id && item.Id == id);
        return found ?? fields?.FirstOrDefault(item => item.Name.Equals(field.Name, StringComparison.OrdinalIgnoreCase));
    }

    // The table's own rows against the operator's answer for the whole block: sign, word,
    // note, item-code and no-price rules, each per document type.
    internal static IReadOnlyList<CorrectionRule> LearnTables(IEnumerable<TablePair> pairs)
    {
        // Each document type yields at most one sign, one code and one no-price rule, plus any
        // number of word and note rules.
        List<CorrectionRule> rules = [];
        // Unlike Learn, document types are grouped case-insensitively here.
        foreach (var group in pairs.GroupBy(pair => pair.DocumentType, StringComparer.OrdinalIgnoreCase))
        {
            HashSet<string> matchedJobs = new(StringComparer.Ordinal);
            var contradicted = false;
            foreach (var pair in group)
            {
                // Only pairs whose reader rows had a negative number can support or contradict the
                // sign rule.
                if (!pair.Predicted.Any(HasNegative)) continue;
                // The operator wrote every row as the reader's magnitudes.
                var magnitudes = pair.Predicted.Select(Magnitude).ToList();
                // The answer must have the same row count and equal the reader's rows in absolute
                // value, row by row, in quantity, unit price and amount, with null only matching
                // null.
                if (magnitudes.Count != pair.Answer.Count || !magnitudes.Zip(pair.Answer).All(rows => rows.First.Quantity == rows.Second.Quantity
                        && rows.First.UnitPrice == rows.Second.UnitPrice && rows.First.Amount == rows.Second.Amount))
                {
                    // An answer that kept a negative contradicts the rule.
                    if (!pair.Answer.Any(HasNegative)) continue;
                    contradicted = true;
                    break;
                }
                // Support is counted per distinct Original, so two pages of one source count once.
                matchedJobs.Add(pair.Original);
            }
            // Needs no contradicting answer in the whole group and at least two supporting
            // sources.
            if (!contradicted && matchedJobs.Count >= 2) rules.Add(new CorrectionRule(group.Key, TableField, "table-sign", Support: matchedJobs.Count));
            rules.AddRange(LearnDescriptionWords(group.Key, [.. group]));
            rules.AddRange(LearnDescriptionNotes(group.Key, [.. group]));
            // A leading item code the operator dropped from the description.
            HashSet<string> codeJobs = new(StringComparer.Ordinal);
            HashSet<string> droppedCodes = new(StringComparer.Ordinal);
            HashSet<string> keptCodes = new(StringComparer.Ordinal);
            var listed = false;
            // Rows are paired by position, so only pairs with equal row counts are used.
            foreach (var pair in group.Where(pair => pair.Predicted.Count == pair.Answer.Count))
                foreach (var (predicted, answer) in pair.Predicted.Zip(pair.Answer))
                {
                    var text = Collapse(predicted.Description);
                    var answerText = Collapse(answer.Description);
                    var code = text.Split(' ', 2)[0];
                    // The first word must look like an item code, two to five capital letters with
                    // an optional hyphen part such as ABC-12, and the description must go on after
                    // it.
                    if (!ItemCode.IsMatch(code) || text.Length <= code.Length + 1) continue;
                    // When the text after the code is close to the answer, the operator dropped
                    // the code, and its base before the hyphen is recorded.
                    if (AnswerComparison.CloseDescription(text[(code.Length + 1)..], answerText))
                    {
                        codeJobs.Add(pair.Original);
                        droppedCodes.Add(CodeBase(code));
                    }
                    else if (answerText.StartsWith(code + " ", StringComparison.Ordinal))
                    {
                        keptCodes.Add(CodeBase(code));
                        if (Abbreviates(code, text[code.Length..])) listed = true;
                    }
                }
            // When is the space-joined, sorted list of bases dropped but never kept; Then is
            // "listed" or "abbreviations", the second also letting ApplyItemCodes strip any code
            // that abbreviates its description.
            if (codeJobs.Count >= 2)
                rules.Add(new CorrectionRule(group.Key, TableField, "table-code",
                    string.Join(" ", droppedCodes.Except(keptCodes).Order(StringComparer.Ordinal)), listed ? "listed" : "abbreviations", Support: codeJobs.Count));
            // Rows the reader priced that the operator always wrote without quantity or price.
            var blanked = group.Where(pair => pair.Predicted.Any(row => !(row.Quantity is null && row.UnitPrice is null)) && pair.Answer.Count > 0
                    && pair.Answer.All(row => row.Quantity is null && row.UnitPrice is null))
                .Select(pair => pair.Original).ToHashSet(StringComparer.Ordinal);
            // A single priced answer row anywhere in the group blocks the rule, however many
            // sources support it.
            if (blanked.Count >= 2 && group.SelectMany(pair => pair.Answer).All(row => row.Quantity is null && row.UnitPrice is null))
                rules.Add(new CorrectionRule(group.Key, TableField, "table-no-price", Support: blanked.Count));
        }
        return rules;
    }

    // One word misread the same way on at least two jobs, always corrected to the same word,
    // and never itself written by an operator.
    private static IEnumerable<CorrectionRule> LearnDescriptionWords(string documentType, IReadOnlyList<TablePair> pairs)
    {
        // Every word any operator wrote in this group, compared case-insensitively, so a word
        // people do write is never treated as a misreading.
        var confirmedWords = pairs.SelectMany(pair => pair.Answer).SelectMany(row => Words(row.Description)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Keyed by the upper-cased reading and the answer as written, each holding the sources
        // where that replacement was seen.
        Dictionary<(string Read, string Answer), HashSet<string>> jobs = new();
        // Collects, for each upper-cased reading, every distinct answer it was replaced with, to
        // require that the replacement is always the same.
        Dictionary<string, HashSet<string>> targets = new(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in pairs.Where(pair => pair.Predicted.Count == pair.Answer.Count))
        {
            foreach (var (predicted, answer) in pair.Predicted.Zip(pair.Answer))
            {
                var read = Words(predicted.Description);
                var written = Words(answer.Description);
                // Words are paired by position, so rows whose word counts differ are skipped.
                if (read.Length != written.Length) continue;
                for (var index = 0; index < read.Length; index++)
                {
                    // Differences in case alone are not misreadings.
                    if (read[index].Equals(written[index], StringComparison.OrdinalIgnoreCase)) continue;
                    var key = (read[index].ToUpperInvariant(), written[index]);
                    if (!jobs.TryGetValue(key, out var originals)) jobs[key] = originals = new(StringComparer.Ordinal);
                    originals.Add(pair.Original);
                    if (!targets.TryGetValue(key.Item1, out var answers)) targets[key.Item1] = answers = new(StringComparer.OrdinalIgnoreCase);
                    answers.Add(written[index]);
                }
            }
        }
        // "WIDGFT" replaced by "Widget" on two sources, never by anything else, and never written
        // by an operator, gives a rule with When WIDGFT and Then Widget.
        foreach (var ((read, written), originals) in jobs)
            if (originals.Count >= 2 && targets[read].Count == 1 && !confirmedWords.Contains(read))
                yield return new CorrectionRule(documentType, TableField, "table-word", read, written, Support: originals.Count);
    }

    // A trailing note the operator cut from the description on at least two jobs, and which
    // no answer itself ends with.
    private static IEnumerable<CorrectionRule> LearnDescriptionNotes(string documentType, IReadOnlyList<TablePair> pairs)
    {
        Dictionary<string, HashSet<string>> jobs = new(StringComparer.Ordinal);
        foreach (var pair in pairs.Where(pair => pair.Predicted.Count == pair.Answer.Count))
        {
            foreach (var (predicted, answer) in pair.Predicted.Zip(pair.Answer))
            {
                var text = Collapse(predicted.Description);
                var written = Collapse(answer.Description);
                // The reading must be the answer followed by a space and more text, compared
                // case-insensitively; an empty answer is skipped.
                if (written.Length == 0 || text.Length <= written.Length + 1 || !text.StartsWith(written + " ", StringComparison.OrdinalIgnoreCase)) continue;
                // "Widget see note 12" answered as "Widget" gives the template "see note #", so
                // the same note with another number counts toward the same rule.
                var template = NoteTemplate(text[(written.Length + 1)..]);
                if (!jobs.TryGetValue(template, out var originals)) jobs[template] = originals = new(StringComparer.Ordinal);
                originals.Add(pair.Original);
            }
        }
        // Collapsed answer descriptions, used to refuse notes that operators themselves kept at
        // the end of a description.
        var confirmed = pairs.SelectMany(pair => pair.Answer).Select(row => Collapse(row.Description)).ToList();
        foreach (var (template, originals) in jobs)
        {
            if (originals.Count < 2) continue;
            var pattern = NotePattern(template);
            // Skips any note that ends some answer's description, checked through the same pattern
            // ApplyDescriptionNotes uses.
            if (!confirmed.Any(description => pattern.IsMatch(description)))
                yield return new CorrectionRule(documentType, TableField, "table-note", template, Support: originals.Count);
        }
    }

    // Whether the code's letters are the initials of consecutive words, or appear in order
    // inside one word that starts with the code's first letter.
    internal static bool Abbreviates(string code, string rest)
    {
        // Only letters before the first hyphen count, so "BLT-2" gives BLT; fewer than two letters
        // never abbreviate.
        var letters = new string(code.TakeWhile(ch => ch != '-').Where(char.IsLetter).ToArray()).ToUpperInvariant();
        if (letters.Length < 2) return false;
        // Words are reduced to their letters and digits, upper-cased, and emptied words are
        // dropped, which lets the caller pass text that begins with a space.
        var words = rest.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Select(word => new string(word.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant())
            .Where(word => word.Length > 0).ToList();
        // First test: consecutive words whose first characters spell the letters, as "ABC" over
        // "Alpha Beta Crate".
        for (var start = 0; start + letters.Length <= words.Count; start++)
            if (Enumerable.Range(0, letters.Length).All(i => words[start + i][0] == letters[i]))
                return true;
        // Second test: a word starting with the first letter that holds all letters in order, as
        // "BLT" inside "BOLTS".
        foreach (var word in words.Where(word => word[0] == letters[0]))
        {
            var matched = 0;
            foreach (var character in word)
                if (matched < letters.Length && character == letters[matched]) matched++;
            if (matched == letters.Length) return true;
        }
        return false;
    }

    /// <summary>
    /// "ABC-12" and "ABC-7" share the base ABC, so rules work on bases rather than full codes.
    /// </summary>
    private static string CodeBase(string code) => code.Split('-', 2)[0];

    /// <summary>
    /// Case-sensitive, so a lower-case first word is never taken as a code.
    /// </summary>
    private static readonly Regex ItemCode = new("^[A-Z]{2,5}(-[A-Z0-9]{1,3})?$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Stamped on rows changed by the word, note, code and no-price rules, only when the row had no
    /// Source already.
    /// </summary>
    internal const string TableWordSource = "learned rule · words this job's pages are misread as";
    /// <summary>
    /// Rows carrying this Source are never dropped as echoes or empty rows.
    /// </summary>
    internal const string OperatorEntrySource = "operator-entry";     // the intake step's own label
    internal const string TableField = "Line Items";
    /// <summary>
    /// Marks rows the sign rule made positive, which is how ApplyTableRules finds them to make them
    /// negative again once the rule is gone.
    /// </summary>
    internal const string TableSignSource = "learned rule · a bracketed amount is the amount";
    /// <summary>
    /// Verified or operator-typed rows are left alone by every table rule here.
    /// </summary>
    private static bool OperatorOwned(LineItemRow row) => row.Verified || row.OperatorTyped;
    /// <summary>
    /// Stamped on rows changed by the arithmetic repair when they had no Source.
    /// </summary>
    internal const string ReconciledSource = "learned rule · arithmetic says one number was misread";

    // Strips a leading item code the operators never kept.
    private static DocumentResult ApplyItemCodes(DocumentResult document, IReadOnlyList<CorrectionRule> rules)
    {
        // Only the first table-code rule for the document type is used.
        var rule = rules.FirstOrDefault(rule => rule.Family == "table-code" && rule.DocumentType.Equals(document.DocumentType, StringComparison.OrdinalIgnoreCase));
        if (rule is null) return document;
        // Splitting the empty string gives an empty set, in which case only the abbreviation test
        // can strip a code.
        var codes = (rule.When ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.Ordinal);
        var abbreviations = rule.Then == "abbreviations";
        var changed = false;
        var items = document.LineItems.Select(row =>
        {
            if (OperatorOwned(row)) return row;
            var text = Collapse(row.Description);
            var code = text.Split(' ', 2)[0];
            // A code is stripped when its base is listed, or, in "abbreviations" mode, when it
            // abbreviates the rest of the description.
            if (!ItemCode.IsMatch(code) || text.Length <= code.Length + 1
                || !codes.Contains(CodeBase(code)) && !(abbreviations && Abbreviates(code, text[code.Length..])))
                return row;
            changed = true;
            // The description is also left with whitespace collapsed, since it is cut from the
            // collapsed text.
            return row with { Description = text[(code.Length + 1)..], Source = row.Source ?? TableWordSource };
        }).ToList();
        return changed ? document with { LineItems = items } : document;
    }

    /// <summary>
    /// Null becomes empty and every run of whitespace becomes one space.
    /// </summary>
    private static string Collapse(string text) => string.Join(" ", (text ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    // A trailing note with its numbers generalised, so the same note with another number matches too.
    private static string NoteTemplate(string tail) => Regex.Replace(tail.Trim(), "\\d+", "#");
    /// <summary>
    /// The template is escaped, and each "#" then matches either a literal "#" or a run of digits;
    /// the leading \S\s+ means the note must follow other text and the match starts at that text's
    /// last character.
    /// </summary>
    private static Regex NotePattern(string template) => new(@"\S\s+" + Regex.Escape(template).Replace(@"\#", "#").Replace("#", @"(?:\#|\d+)") + "$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static DocumentResult ApplyDescriptionNotes(DocumentResult document, IReadOnlyList<CorrectionRule> rules)
    {
        // Patterns are built afresh on each call from the rules for this document type.
        var notes = rules.Where(rule => rule.Family == "table-note" && rule.DocumentType.Equals(document.DocumentType, StringComparison.OrdinalIgnoreCase))
            .Select(rule => NotePattern(rule.When!)).ToList();
        if (notes.Count == 0) return document;
        var changed = false;
        var items = document.LineItems.Select(row =>
        {
            if (OperatorOwned(row)) return row;
            var text = Collapse(row.Description);
            // The first matching note wins; later notes are not tried on that row.
            foreach (var note in notes)
            {
                var match = note.Match(text);
                if (match.Success)
                {
                    changed = true;
                    // The match starts on the character before the note, so the cut keeps it:
                    // "Widget see note 7" becomes "Widget".
                    return row with { Description = text[..(match.Index + 1)].TrimEnd(), Source = row.Source ?? TableWordSource };
                }
            }
            return row;
        }).ToList();
        return changed ? document with { LineItems = items } : document;
    }

    private static string[] Words(string text) => text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);

    // Replaces each word the learned rules know to be misread, keeping the best-supported answer.
    private static DocumentResult ApplyDescriptionWords(DocumentResult document, IReadOnlyList<CorrectionRule> rules)
    {
        // Rules are grouped by reading case-insensitively; the highest support wins, and ties go
        // to the ordinally first answer.
        var words = rules.Where(rule => rule.Family == "table-word" && rule.DocumentType.Equals(document.DocumentType, StringComparison.OrdinalIgnoreCase)
                && rule.When is not null && rule.Then is not null)
            .GroupBy(rule => rule.When!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.OrderByDescending(rule => rule.Support).ThenBy(rule => rule.Then, StringComparer.Ordinal).First().Then!, StringComparer.OrdinalIgnoreCase);
        if (words.Count is 0) return document;
        var changed = false;
        var items = document.LineItems.Select(row =>
        {
            if (OperatorOwned(row)) return row;
            var words_ = Words(row.Description);
            // The lookup is case-insensitive, so "widgft" is replaced as well as "WIDGFT".
            var repaired = words_.Select(word => words.GetValueOrDefault(word) ?? word).ToArray();
            // A row with no replaced word is returned untouched, keeping its original spacing.
            if (words_.SequenceEqual(repaired)) return row;
            changed = true;
            return row with { Description = string.Join(" ", repaired), Source = row.Source ?? TableWordSource };
        }).ToList();
        return changed ? document with { LineItems = items } : document;
    }

    /// <summary>
    /// Comparisons with null give false, so an absent number never counts as negative.
    /// </summary>
    private static bool HasNegative(LineItemRow row) =>
        row.Amount < 0 || row.UnitPrice < 0 || row.Quantity < 0;

    /// <summary>
    /// Only rows whose amount is negative while quantity and unit price are not; a null quantity or
    /// price counts as not negative.
    /// </summary>
    private static bool AmountAloneNegative(LineItemRow row) =>
        row.Amount < 0 && !(row.UnitPrice < 0) && !(row.Quantity < 0);

    private static LineItemRow Magnitude(LineItemRow row) => row with
    {
        Quantity = row.Quantity is { } quantity ? Math.Abs(quantity) : null,
        UnitPrice = row.UnitPrice is { } unit ? Math.Abs(unit) : null,
        Amount = row.Amount is { } amount ? Math.Abs(amount) : null
    };

    /// <summary>A row whose amount no longer agrees with its quantity times its unit price, repaired by changing the one number that looks misread. Null when not exactly one repair closes the gap.</summary>
    internal static LineItemRow? Reconcile(LineItemRow row)
    {
        // Two or more possible repairs, or none, give null, so nothing is guessed.
        var options = ReconcileOptions(row);
        return options is { Count: 1 } ? options[0] : null;
    }

    internal static IReadOnlyList<LineItemRow> ReconcileOptions(LineItemRow row)
    {
        // Very large quantities or prices can overflow decimal; such a row is treated as having no
        // repair.
        try { return ReconcileOptionsChecked(row); }
        catch (OverflowException) { return []; }
    }

    /// <summary>
    /// Null on overflow, and a null imbalance passes neither the "&lt;= 0.01" nor the "&gt; 0.01"
    /// tests used by callers.
    /// </summary>
    private static decimal? Imbalance(decimal quantity, decimal price, decimal amount)
    {
        try { return Math.Abs(quantity * price - amount); }
        catch (OverflowException) { return null; }
    }

    /// <summary>
    /// Rows already validated, and rows whose description carries a printed discount factor, are
    /// left to their own arithmetic.
    /// </summary>
    private static bool MayReconcile(LineItemRow row) => !row.ArithmeticValidated && DocumentPipeline.PrintedDiscountFactor(row.Description) is null;

    private static IReadOnlyList<LineItemRow> ReconcileOptionsChecked(LineItemRow row)
    {
        // A row needs all three numbers, an imbalance over a cent, and non-zero price and
        // quantity, which also keeps the divisions below from dividing by zero.
        if (OperatorOwned(row) || !MayReconcile(row) || row.Quantity is not { } quantity || row.UnitPrice is not { } price
            || row.Amount is not { } amount || Math.Abs(quantity * price - amount) <= 0.01m
            || price == 0 || quantity == 0)
            return [];
        // The printed magnitudes already agree: only a sign differs, which is not repaired here.
        if (Math.Abs(Math.Abs(quantity * price) - Math.Abs(amount)) <= 0.01m)
            return [];

        List<LineItemRow> options = [];
        // Quantity 16 at 2.50 with amount 25.00 gives 10, one digit from 16, so Quantity 10 is
        // offered; quantity 7 at the same price is not, since 7 and 10 do not look alike and 7 is
        // whole.
        var divided = amount / price;
        if (Math.Abs(divided - Math.Round(divided)) < 0.0001m && Math.Round(divided) > 0 && (LooksMisread(quantity, Math.Round(divided)) || quantity != Math.Round(quantity)))
            options.Add(row with { Quantity = Math.Round(divided) });
        // Quantity 4, price 3.75, amount 13.00 gives 3.25, one digit from 3.75, so UnitPrice 3.25
        // is offered.
        var dividedCents = amount / quantity;
        if (Math.Abs(dividedCents - Math.Round(dividedCents, 2)) < 0.00001m && LooksMisread(price, Math.Round(dividedCents, 2)))
            options.Add(row with { UnitPrice = Math.Round(dividedCents, 2) });
        // In that same row 4 × 3.75 = 15.00 is also one digit from 13.00, so Amount 15.00 is
        // offered too, and Reconcile returns null for it as ambiguous.
        var repaired = Math.Round(quantity * price, 2);
        if (LooksMisread(amount, repaired))
            options.Add(row with { Amount = repaired });
        // Every option is marked validated so later passes do not repair it again.
        return [.. options.Select(option => option with { ArithmeticValidated = true, Source = row.Source ?? CorrectionRules.ReconciledSource })];
    }

    // One repair for a whole table: rows with a single repair take it, and the rest are
    // settled against the document's printed totals.
    internal static IReadOnlyList<LineItemRow> ReconcileTable(IReadOnlyList<LineItemRow> rows, IEnumerable<string> printedAmounts)
    {
        // Options are worked out for every row once, before the early return below.
        var options = rows.Select(ReconcileOptions).ToList();
        // When no row is both repairable and out of balance, the same list instance is returned,
        // which ApplyTableRules detects by reference.
        if (rows.All(row => OperatorOwned(row) || !MayReconcile(row)
                || row.Quantity is not { } quantity || row.UnitPrice is not { } price || row.Amount is not { } amount
                || Imbalance(quantity, price, amount) <= 0.01m))
            return rows;
        // Rows with exactly one repair take it straight away; the rest stay as read for the steps
        // below.
        var result = rows.Select((row, index) => options[index].Count == 1 ? options[index][0] : row).ToList();
        try
        {
            // Overflow while summing candidates keeps the single-option repairs and drops the
            // rest.
            return ReconcileAgainstPrinted(result, options, printedAmounts);
        }
        catch (OverflowException)
        {
            return result;
        }
    }

    private static IReadOnlyList<LineItemRow> ReconcileAgainstPrinted(List<LineItemRow> result, List<IReadOnlyList<LineItemRow>> options,
        IEnumerable<string> printedAmounts)
    {
        // Printed amounts lose "$", commas, brackets and spaces and are compared as absolute
        // values; zero and unparseable values are dropped.
        var printedTotals = printedAmounts
            .Select(value => decimal.TryParse((value ?? "").Replace("$", "").Replace(",", "").Trim('(', ')', ' '),
                NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed) ? Math.Abs(parsed) : (decimal?)null)
            .Where(amount => amount > 0).Select(amount => amount!.Value).ToList();
        // A row with no plausible single misread gets its amount recomputed, but only when the
        // table's sum then equals a printed total.
        for (var index = 0; index < result.Count; index++)
        {
            // Only rows with no option that stay unbalanced even in absolute value qualify; rows
            // 10 and 20 plus 3 × 5 read as 800 give a sum of 45 once repaired, and the repair is
            // kept only if 45 is printed.
            if (options[index].Count is 0 && printedTotals.Count > 0 && result[index] is { } culprit && !OperatorOwned(culprit) && !culprit.ArithmeticValidated
                && culprit.Quantity is { } count && culprit.UnitPrice is { } price && culprit.Amount is { } amount && MayReconcile(result[index])
                && Imbalance(count, price, amount) > 0.01m
                && Imbalance(Math.Abs(count), Math.Abs(price), Math.Abs(amount)) > 0.01m)
            {
                LineItemRow repaired = result[index] with { Amount = Math.Round(count * price, 2), ArithmeticValidated = true, Source = result[index].Source ?? ReconciledSource };
                var position = index;
                // Each trial sum uses rows as already changed by earlier iterations, counts absent
                // amounts as 0 and compares in absolute value.
                var sum = Math.Abs(result.Select((row, otherIndex) => otherIndex == position ? repaired.Amount ?? 0 : row.Amount ?? 0).Sum());
                if (printedTotals.Any(total => Math.Abs(total - sum) <= 0.01m))
                    result[index] = repaired;
            }
        }
        // Rows with two or more repairs, which the single-option step left as read.
        var ambiguous = Enumerable.Range(0, result.Count).Where(index => options[index].Count >= 2).ToList();
        if (ambiguous.Count is 0 || printedTotals.Count is 0) return result;
        // Rows with several repairs: every combination is tried, and one is taken only when
        // exactly one matches a printed total.
        var ambiguousCount = ambiguous.Aggregate(1L, (count, index) => count * options[index].Count);
        // Twelve rows with two options each make 4096 combinations and are still tried; a
        // thirteenth makes the table too large and it is left as is.
        if (ambiguousCount > 4096) return result;
        // Includes rows repaired above, as they now stand.
        var unambiguousSum = result.Where((_, index) => !ambiguous.Contains(index)).Sum(row => row.Amount ?? 0);
        int[]? single = null;
        var matches = 0;
        var counters = new int[ambiguous.Count];
        // Each combination number is read as a mixed-radix number: with option counts 2 and 3,
        // combination 5 picks option 1 of the first row and option 2 of the second.
        for (long combination = 0; combination < ambiguousCount; combination++)
        {
            var value = combination;
            var sum = unambiguousSum;
            for (var position = 0; position < ambiguous.Count; position++)
            {
                var count = options[ambiguous[position]].Count;
                counters[position] = (int)(value % count);
                value /= count;
                sum += options[ambiguous[position]][counters[position]].Amount ?? 0;
            }
            if (printedTotals.Any(total => Math.Abs(total - Math.Abs(sum)) <= 0.01m))
            {
                // A second match means the totals cannot tell the combinations apart, so the
                // search stops and nothing is chosen.
                if (++matches > 1) break;
                // counters is reused on the next combination, so the matching choice is copied.
                single = (int[])counters.Clone();
            }
        }
        if (matches is 1)
            for (var position = 0; position < ambiguous.Count; position++)
                result[ambiguous[position]] = options[ambiguous[position]][single![position]];
        return result;
    }

    // A misreading differs by at most two digits in place, or by one digit dropped or added.
    private static bool LooksMisread(decimal read, decimal repaired)
    {
        // Only digits of the value rounded to two places count, so 12.50 gives 125 and the sign
        // and point are ignored.
        var readText = new string(read.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture).Where(char.IsDigit).ToArray());
        var repairedText = new string(repaired.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture).Where(char.IsDigit).ToArray());
        if (Math.Abs(readText.Length - repairedText.Length) > 1) return false;
        // Equal lengths: up to two digits may differ in place, as 375 against 325.
        if (readText.Length == repairedText.Length) return readText.Zip(repairedText).Count(pair => pair.First != pair.Second) <= 2;
        var (shorter, longer) = readText.Length <= repairedText.Length ? (readText, repairedText) : (repairedText, readText);
        // Lengths one apart: some single digit removed from the longer must give the shorter, as
        // 1250 against 125.
        return Enumerable.Range(0, longer.Length).Any(skip => longer.Remove(skip, 1) == shorter);
    }

    // A row with no description that is empty, or repeats the numbers of a described neighbour.
    internal static bool IsEchoOrEmpty(IReadOnlyList<LineItemRow> rows, int index)
    {
        // A row with a description is never an echo or empty.
        var row = rows[index];
        if (!string.IsNullOrWhiteSpace(row.Description)) return false;
        if (row.Quantity is null && row.UnitPrice is null && row.Amount is null) return true;
        // Echoes only a direct neighbour with a description and the same three numbers, nulls
        // included.
        return Echoes(index - 1) || Echoes(index + 1);

        bool Echoes(int other) => other >= 0 && other < rows.Count && !string.IsNullOrWhiteSpace(rows[other].Description)
            && rows[other].Quantity == row.Quantity && rows[other].UnitPrice == row.UnitPrice && rows[other].Amount == row.Amount;
    }

    // Drops echoed and empty rows, reconciles the arithmetic, and applies or withdraws the sign rule.
    private static DocumentResult ApplyTableRules(DocumentResult document, IReadOnlyList<CorrectionRule> rules)
    {
        var items = document.LineItems;
        // Echo checks run against the list before any row is dropped, and operator-owned or
        // operator-entry rows are always kept.
        var kept = items.Where((row, index) => OperatorOwned(row) || row.Source == OperatorEntrySource || !IsEchoOrEmpty(items, index)).ToList();
        if (kept.Count != items.Count)
            document = document with { LineItems = kept };
        // With a no-price rule for this type, reconciliation is skipped, since ApplyTo clears
        // quantity and price on those rows later.
        var reconciled = rules.Any(rule => rule.Family == "table-no-price" && rule.DocumentType.Equals(document.DocumentType, StringComparison.OrdinalIgnoreCase))
            ? document.LineItems
            : ReconcileTable(document.LineItems, AnswerComparison.CurrencyValues(document));
        // Records compare by value, so a rebuilt but equal list does not replace the rows.
        if (!ReferenceEquals(reconciled, document.LineItems) && !reconciled.SequenceEqual(document.LineItems))
            document = document with { LineItems = reconciled };
        var active = rules.Any(rule => rule.Family == "table-sign" && rule.DocumentType.Equals(document.DocumentType, StringComparison.OrdinalIgnoreCase));
        var changed = false;
        var rows = document.LineItems.Select(row =>
        {
            if (OperatorOwned(row)) return row;
            var signed = row.Source == TableSignSource;
            // Only a negative amount beside non-negative quantity and price is made positive, and
            // the row's arithmetic is checked afresh.
            if (active && AmountAloneNegative(row))
            {
                changed = true;
                var magnitude = Magnitude(row);
                return magnitude with
                {
                    Source = TableSignSource,
                    ArithmeticValidated = DocumentPipeline.LineItemBalances(magnitude.Quantity, magnitude.UnitPrice, magnitude.Amount, magnitude.Description)
                };
            }
            // With the rule active, all other rows stay; without it, only rows this rule changed
            // earlier are touched.
            if (active || !signed) return row;
            // The sign rule is gone: the amount goes back to negative.
            changed = true;
            // Only the amount needs restoring, because the rule fired only when quantity and unit
            // price were not negative, so Magnitude left them as they were.
            return row with
            {
                Source = null,
                Amount = row.Amount is { } amount ? -Math.Abs(amount) : null,
                ArithmeticValidated = false
            };
        }).ToList();
        return changed ? document with { LineItems = rows } : document;
    }

    /// <summary>
    /// Intake sources beginning "learned rule · searched" count too; ApplyTo sets them apart with
    /// its own check.
    /// </summary>
    internal static bool IsRuleOutput(FieldResult field) =>
        (field.Source ?? "").StartsWith(SourcePrefix, StringComparison.Ordinal);

    private static bool Same(string left, string right, string kind) => AnswerComparison.SameAnswer(left, right, kind);

    /// <summary>
    /// Blank or whitespace-only values give the empty key, which learning and ReplacedOnAnotherType
    /// both skip.
    /// </summary>
    private static string Key(string value) =>
        string.Join(" ", value.Trim().ToUpperInvariant().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// Empties the shared accent cache so each test starts from an empty cache.
    /// </summary>
    internal static void ClearForTests() => PlainValues.Clear();

    private static string Plain(string value)
    {
        // StripDiacritics gives the same output for the same input, so two threads filling one
        // entry at once store the same value.
        if (PlainValues.TryGetValue(value, out var plain)) return plain;
        // The whole cache is dropped once it passes 200000 entries, bounding its memory at the
        // cost of recomputing.
        if (PlainValues.Count > 200000) PlainValues.Clear();
        return PlainValues[value] = StripDiacritics(value);
    }

    /// <summary>
    /// FormD splits accented letters into base plus mark, marks are removed, and FormC joins the
    /// rest, so "café" becomes "cafe".
    /// </summary>
    private static string StripDiacritics(string value) =>
        new string(value.Normalize(NormalizationForm.FormD)
            .Where(character => CharUnicodeInfo.GetUnicodeCategory(character) != UnicodeCategory.NonSpacingMark)
            .ToArray()).Normalize(NormalizationForm.FormC);

    /// <summary>
    /// Shared by every caller on every thread, hence a concurrent dictionary with ordinal keys.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> PlainValues = new(StringComparer.Ordinal);

    // The upper-cased runs of letters and digits in a value.
    internal static HashSet<string> WordSet(string value)
    {
        // "ACME Co." gives ACME and CO; punctuation and spaces only separate words.
        HashSet<string> words = [];
        foreach (var word in Regex.Matches(value.ToUpperInvariant(), "[\\p{L}\\p{N}]+").Select(match => match.Value))
            words.Add(word);
        return words;
    }
}
