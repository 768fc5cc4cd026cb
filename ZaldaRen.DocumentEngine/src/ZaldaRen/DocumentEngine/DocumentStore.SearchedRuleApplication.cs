using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

// One connection to the operator's store file, with a separate read
// connection for reads that overlap a recording. Best-effort throughout:
// a failure here never reaches the document the operator handed in.
internal sealed partial class DocumentStore : IDisposable
{
    // The lookup route as the document handler consumes it: a resolver that
    // runs a value through the job's lookup table for one type and field,
    // or no route when there is no table, no such field, or no assignment.
    internal static Func<string, string> LookupDelivery(LookupPlan lookups,
        JobDefinition job, string type, string field)
    {
        if (lookups is null) return null;
        // Removed document types never match, even when their name is still in use.
        var schema = job.DocumentTypes.FirstOrDefault(item => item.Status != "removed" && item.Name == type);
        var configured = schema?.Fields.FirstOrDefault(item => item.Name == field);
        // Clear reconfiguration, same as every other answer source: one only
        // the old design carried vanishes from new decisions. No evidence
        // of the table is lost.
        if (schema is null || configured is null || !LookupPlan.HasAssignment(configured)) return null;
        return value =>
        {
            var resolved = LookupApplication.Apply(lookups, schema.Id, schema.Name,
                [new FieldResult(
                    Name: configured.Name,
                    Value: value,
                    Confidence: 1,
                    Source: "rule",
                    NeedsReview: false,
                    EvidencePageNumber: 1)
                {
                    FieldId = configured.Id,
                }]);
            // When the table gives no answer for the field, the value passes through as it came
            // in.
            return resolved.FirstOrDefault(item => item.Name == configured.Name)?.Value ?? value;
        };
    }

    // The examples of a type and field with their keyed value: each
    // example's document's consulted sources, read from its stored analysis,
    // resolved through the current table. Without a table, a field that
    // consults none, or a document not among those given, an example stands
    // unkeyed; so does one whose resolution comes out empty.
    internal static IReadOnlyList<SearchExample> Keyed(
        IReadOnlyList<SearchExample> examples, LookupPlan lookups,
        JobDefinition job, string type, string field,
        IReadOnlyDictionary<string, DocumentResult> documents)
    {
        var schema = job.DocumentTypes.FirstOrDefault(item => item.Status != "removed" && item.Name == type);
        var target = schema?.Fields.FirstOrDefault(item => item.Name == field);
        if (lookups is null || schema is null || target is null) return examples;
        var sources = LookupApplication.Assignments(target)
            .Select(assignment => assignment.SourceFieldId)
            .Where(id => !string.IsNullOrWhiteSpace(id) && id != target.Id)
            .Select(id => schema.Fields.FirstOrDefault(item => item.Id == id))
            .OfType<JobFieldDefinition>().ToList();
        if (sources.Count == 0) return examples;
        var delivered = new List<SearchExample>(examples.Count);
        delivered.AddRange(examples.Select(example =>
        {
            // Documents are looked up by the example's Original; an example with no matching
            // document is returned unkeyed.
            if (!documents.TryGetValue(example.Original, out var document)) return example;
            var response = sources.Select(source =>
            {
                var read = document.Fields.FirstOrDefault(item => item.Name == source.Name);
                if (read is null) return null;
                // The stored analysis carries names, not the field identity;
                // resolution is by FieldId the way every other consumer
                // assembles its own probe.
                return read with { FieldId = source.Id };
            })
            .OfType<FieldResult>()
            .Prepend(new FieldResult(
                Name: target.Name,
                Value: "",
                Confidence: 0,
                Source: "rule",
                NeedsReview: false,
                EvidencePageNumber: 1)
            {
                FieldId = target.Id,
            })
            .ToList();
            // The probe puts the target first with an empty value, so the table's answer comes
            // only from the consulted sources. An empty answer leaves the example unkeyed, the
            // same as having no table.
            var keyedRead = LookupApplication.Apply(lookups, schema.Id, schema.Name, response).First(item => item.Name == target.Name).Value;
            return keyedRead.Length > 0 ? example with { Keyed = keyedRead } : example;
        }));
        return delivered;
    }

    // The lookup table's snapshot opened in its own short read, its parse or
    // file failures folded into no route.
    private LookupPlan OpenLookupSnapshotPlanQuietly(string jobId)
    {
        // Only these exception types become no route, after being logged. Any other exception
        // still propagates to the caller.
        try { return OpenLookupSnapshotPlan(jobId); }
        catch (Exception exception) when (exception is InvalidDataException or InvalidOperationException or SqliteException or IOException)
        { EngineFailureLog.Handled(EngineFailureSite.FieldRuleSearch, exception); return null; }
    }

    // True when a reset of the field, or of its whole document type other
    // than a plain reset, landed after the field's last settled search.
    private bool FieldAnswersRetiredSinceSearch(JobDefinition job,
        string typeName, string fieldName)
    {
        var schema = job.DocumentTypes.FirstOrDefault(item => item.Status != "removed" && item.Name == typeName);
        var configured = schema?.Fields.FirstOrDefault(item => item.Name == fieldName);
        if (schema is null || configured is null) return false;
        using var guard = Enter();
        using var command = _connection.CreateCommand();
        command.CommandText = """
            SELECT EXISTS(SELECT 1 FROM learning_resets r
              WHERE r.job_id = $j AND r.type_id = $type
                AND ((r.scope = 'document-type' AND r.origin <> 'reset') OR (r.scope = 'field' AND r.field_id = $field))
                AND r.created_at > (SELECT MAX(s.searched_at) FROM searched_rules s
                    WHERE s.job_id = $j AND s.document_type = $typeName COLLATE NOCASE
                      AND s.field_name = $fieldName COLLATE NOCASE));
            """;
        command.Parameters.AddWithValue("$j", job.Id);
        command.Parameters.AddWithValue("$type", schema.Id);
        command.Parameters.AddWithValue("$field", configured.Id);
        command.Parameters.AddWithValue("$typeName", typeName);
        command.Parameters.AddWithValue("$fieldName", fieldName);
        // EXISTS yields 0 or 1.
        return Convert.ToInt64(command.ExecuteScalar()) != 0;
    }

    internal Action<string, string> BeforeFieldRuleSearchForTests { get; set; }

    internal static SavedRuleChangeKind SavedRuleChange(
        string storedRules, string storedReport, string newRules, string newReport)
    {
        // With nothing stored to compare against, only a full save will do.
        if (storedRules is null || storedReport is null) return SavedRuleChangeKind.Full;
        // Changed rules need the full save; unchanged rules with an unchanged
        // report touch only the caches. A stored text that no longer parses
        // takes the full save rather than trusting it.
        try
        {
            // searchedAt is ignored here, and seconds and candidatesTried in the report, so a new
            // search that finds the same rules is not counted as a change.
            if (!SameJsonIgnoring(storedRules, newRules,
                new[] { "searchedAt" })) return SavedRuleChangeKind.Full;
            return SameJsonIgnoring(storedReport, newReport, new[] { "seconds", "candidatesTried" })
                ? SavedRuleChangeKind.None : SavedRuleChangeKind.ReportOnly;
        }
        catch (JsonException) { return SavedRuleChangeKind.Full; }
    }

    // The settled search's training budget as a test sets it.
    internal TrainingBudget FieldRuleTrainingBudgetForTests { get; set; }

    // Test seams around saving a searched set and answering without truth.
    internal Action<string> BeforeFieldRuleSaveForTests { get; set; }
    internal Action<string, string> BeforeTruthlessAnswerForTests { get; set; }

    // -1 when the job/type/field was never attempted this process. For tests.
    internal int FieldRuleSearchSeenForTests(string jobId, string type, string field)
    {
        string seen;
        // The key is upper-cased like the keys of the adopted-rule cache. The stored text begins
        // with a count before the first ':', so "2:..." reads as 2.
        lock (_barrageSeen) seen = _barrageSeen.GetValueOrDefault((jobId, type.ToUpperInvariant(), field.ToUpperInvariant()));
        return seen is null ? -1 : int.Parse(seen.Split(':', 2)[0], CultureInfo.InvariantCulture);
    }

    // The job's intake rules: its adopted field rules and table rules, its
    // own names, and page priors and captures by source where there are any.
    internal IntakeRules ReadIntakeRules(string jobId)
    {
        var tableRules = ReadIntakeTableRules(jobId);
        var priors = ReadFieldPagePriors(jobId);
        var captureChannels = ReadSnapshot((connection, transaction) =>
            CapturesBySource(connection, transaction, jobId));
        return new IntakeRules(
            ReadSnapshot((_, transaction) => ReadAdoptedFieldRules(transaction, jobId)),
            tableRules)
        {
            OwnNames = ReadOwnNames(jobId),
            // An empty result is stored as null, so consumers have one test for "none".
            PagePriors = priors is { Count: > 0 } ? priors : null,
            CapturesBySource = captureChannels is { Count: > 0 } ? captureChannels : null,
        };
    }

    IReadOnlyDictionary<(string Type, string Field), AdoptedFieldRules> ReadAdoptedFieldRules(
        SqliteTransaction transaction, string jobId)
    {
        // Inside a snapshot the transaction's connection must be used; without one the main
        // connection is used.
        var connection = transaction?.Connection ?? _connection;
        // Count, newest search and the job's schema version key the cache:
        // an unchanged key returns the sets parsed last time.
        string version;
        using (var versionCommand = connection.CreateCommand())
        {
            versionCommand.Transaction = transaction;
            // The key changes when a row is added or removed (count), when a newer search lands
            // (max searched_at), or when the job's schema version moves. For example, three rows
            // and schema version 7 give "3:<newest searched_at>:7".
            versionCommand.CommandText = """
                SELECT COUNT(*) || ':' || IFNULL(MAX(searched_at), '')
                    || ':' || IFNULL((SELECT schema_version FROM jobs WHERE job_id = $j), 0)
                    FROM searched_rules WHERE job_id = $j;
                """;
            versionCommand.Parameters.AddWithValue("$j", jobId);
            // An aggregate without GROUP BY always returns one row, so a job with no searched
            // rules still gets a key like "0::<schema version>" and is cached too.
            version = versionCommand.ExecuteScalar() as string ?? "";
        }
        lock (_searchedRules)
            if (_searchedRules.TryGetValue(jobId, out var cached) && cached.Version == version)
                return cached.Rules;
        var parsed = new Dictionary<(string Type, string Field), AdoptedFieldRules>();
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // This order is what makes the newest row win in the loop below. Rowid settles rows
            // that share a searched_at.
            command.CommandText = "SELECT document_type, field_name, rules_json FROM searched_rules WHERE job_id = $j ORDER BY searched_at, rowid;";
            command.Parameters.AddWithValue("$j", jobId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Both parts are upper-cased, so lookups elsewhere must upper-case the type and
                // field name the same way.
                var key = (reader.GetString(0).ToUpperInvariant(),
                    reader.GetString(1).ToUpperInvariant());
                var text = reader.GetString(2).TrimStart();
                AdoptedFieldRules set = null;
                if (text.StartsWith('{'))
                {
                    try
                    {
                        var parsedSet = JsonSerializer.Deserialize<AdoptedFieldRules>(text, _json);
                        // Only a set that acts, is current, was searched
                        // whole and wins stands; any later row that does not
                        // drops the key.
                        if (parsedSet is { Acts: true, Current: true }
                            && RuleSearch.Whole(parsedSet) && parsedSet.Wins)
                            set = parsedSet;
                    }
                    catch (JsonException) { }
                }
                // Rows come oldest first, so the newest row for a type and field decides. A later
                // row that fails any test removes a set an earlier row stored, instead of leaving
                // that older set in place.
                if (set is null) parsed.Remove(key);
                else parsed[key] = set;
            }
        }
        lock (_searchedRules) _searchedRules[jobId] = (version, parsed);
        return parsed;
    }

    string AnswerLedgerVersion(SqliteTransaction transaction, string jobId)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        // Separate dimensions use separators no normalized count can imitate.
        command.CommandText = """
            SELECT
              (SELECT COUNT(*) || ':' || IFNULL(MAX(verified_at), '') FROM field_value_observations
                 WHERE job_id = $j AND verified_value IS NOT NULL) || '/' ||
              (SELECT COUNT(*) || ':' || IFNULL(MAX(verified_at), '') FROM document_type_observations
                 WHERE job_id = $j AND verified_type IS NOT NULL) || '/' ||
              (SELECT COUNT(*) || ':' || IFNULL(MAX(occurred_at), '') FROM correction_events
                 WHERE job_id = $j AND kind = $table) || '/' ||
            """ + " " + AiReviewTeachingStamp("$j") + ";";
        command.Parameters.AddWithValue("$j", jobId);
        command.Parameters.AddWithValue("$table", "line-items-verified");
        // The '/' between sources and ':' within each one keep, for example, counts of 1 and 23
        // distinct from counts of 12 and 3.
        return command.ExecuteScalar() as string ?? "";
    }

    // The standing repairs a stored document gets on every pass: closed
    // openings, typed dates, correction rules, map agreement, the fast
    // reader and the format recheck, then a hold for the AI questions its
    // type asks.
    DocumentResult StandingRepairs(DocumentResult document,
        JobDocumentTypeDefinition schema, IReadOnlyList<CorrectionRule> correctionRules,
        FastReaderTrackRecord fastReader,
        IReadOnlyList<BoundaryOpeningProfile> openingProfiles = null)
    {
        // Documents confirmed as a whole, and copies of confirmed ones, get none of the repairs
        // below.
        if (document.ConfirmedAsWhole || IsConfirmedCopy(document)) return document;
        // Above every later relocation, recount and independent evidence:
        // contested closed pages decide beyond their threshold before
        // correction rules or compatibility readings may answer over them.
        document = SourceSeparation.SettledByClosedOpenings(document, openingProfiles);
        // The order matters. Dates are retyped before the correction rules read them, and map
        // agreement is marked before the fast reader and the format recheck act on the sources it
        // stamps.
        var repaired = RecheckFormats(fastReader.ApplyTo(
            MarkMapAgreement(CorrectionRules.ApplyTo(ReadTypedDatesAsSaved(document, schema), correctionRules, schema))), schema);
        return schema is not null && AskAi.FieldsOf(schema).Count != 0
            ? AskAi.Hold(repaired, schema, AskAi.Here())
            : repaired;
    }

    // Rechecks stored field formats when the type declares a value pattern
    // or an unverified field still carries a format warning.
    static DocumentResult RecheckFormats(DocumentResult document, JobDocumentTypeDefinition schema)
    {
        if (schema is null) return document;
        // When the schema has no fields, All is true, so no pattern is declared.
        var declaresPattern = !schema.Fields.All(field => string.IsNullOrWhiteSpace(field.ValuePattern));
        var formatWarning = document.Fields.Any(field => !field.Verified
            && field.ValidationStatus == "warning"
            && (field.ValidationMessage?.StartsWith("Does not match the expected format", StringComparison.Ordinal) ?? false));
        return declaresPattern || formatWarning
            ? DocumentPipeline.RecheckStoredFieldFormats(document, ToDocumentTypeSchema(schema))
            : document;
    }

    // An operator-verified date field's typed reading, recomputed from its
    // stored value. A canonical value already in the calendar shape is left
    // alone; otherwise the field takes the interpreter's reading when that
    // reading differs from it or newly warns.
    internal static DocumentResult ReadTypedDates(
        DocumentResult document, JobDocumentTypeDefinition schema)
    {
        List<FieldResult> fields = null;
        for (var index = 0; index < document.Fields.Count; index++)
        {
            var field = document.Fields[index];
            if (!field.Verified || string.IsNullOrWhiteSpace(field.Value)) continue;
            if (!(field.Source ?? "").StartsWith(CalibrationEndedByOperator, StringComparison.OrdinalIgnoreCase)) continue;
            // The schema's declared kind decides, else the field's own.
            var declaration = (schema?.Fields.FirstOrDefault(item =>
                (field.FieldId is not null && item.Id == field.FieldId)
                || item.Name.Equals(field.Name, StringComparison.OrdinalIgnoreCase))?.Kind ?? field.FieldKind)?.Trim();
            if (!string.Equals(declaration, "date", StringComparison.OrdinalIgnoreCase)) continue;
            // A canonical value in the shape Interpret itself produces needs
            // no second reading.
            var canonical = string.IsNullOrWhiteSpace(field.CanonicalValue) ? null : field.CanonicalValue;
            if (canonical is not null && CanonicalDate.IsMatch(canonical)) continue;
            var reading = FieldValueInterpreter.Interpret("date", field.Value);
            // The field is rewritten only when the new canonical value differs, or when the
            // reading warns and the field did not warn before.
            if (reading.CanonicalValue == canonical && !(reading.Status == "warning" && field.ValidationStatus != "warning")) continue;
            // The field list is copied only at the first change; if nothing changes, the original
            // document is returned.
            fields ??= document.Fields.ToList();
            fields[index] = field with
            {
                CanonicalValue = reading.CanonicalValue,
                ValidationStatus = reading.Status,
                ValidationMessage = reading.Message,
                // A filing reason is not a review item: the checklist can
                // still finish while the date remains wrong.
                NeedsReview = field.NeedsReview && !FilingPlanEvaluator.IsFilingReason(field.ValidationMessage),
            };
        }
        return fields is null ? document : document with { Fields = fields };
    }

    // The typed date reading, unless the store's diagnostics keep dates as
    // they were sent.
    DocumentResult ReadTypedDatesAsSaved(DocumentResult document, JobDocumentTypeDefinition schema) =>
        !Diagnostics.StoreTypedDatesAsSent ? ReadTypedDates(document, schema) : document;

    // True when the result is a copy of a confirmed document rather than the
    // pipeline's own work.
    internal static bool IsConfirmedCopy(DocumentResult document) =>
        document.DocumentTypeSource == ConfirmedCopySource;

    // Reader and rule name the same value: identical, or the reader's text
    // begins with the rule's. Letter case is ignored on both sides; anything
    // but digits and letters is layout, ignored the same way.
    internal static bool ReaderAgreesWithRule(string reader, string rule)
    {
        static string Key(string text) =>
            new(text.ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
        var left = Key(reader);
        var right = Key(rule);
        // An empty rule key never agrees, even with an empty reader. "INV-001 A" agrees with rule
        // "inv001" because its key starts with the rule's key.
        return right.Length > 0 && (left == right || left.StartsWith(right, StringComparison.Ordinal));
    }

    // The source an answer through a searched rule carries: the rule and the
    // set's held-back tally.
    internal static string RuleAnswerSource(AdoptedFieldRules set, SearchedRule rule) =>
        SearchedSourcePrefix + " · " + rule.Description
        + " · right " + set.HeldBack.Right + ", wrong " + set.HeldBack.Wrong + " held back";

    // Applies the searched rules to the document's fields. Nothing runs when
    // there are no rules, no pages, or the document was confirmed as a whole.
    internal static DocumentResult ApplySearchedRules(
        DocumentResult document, IReadOnlyDictionary<(string Type, string Field), AdoptedFieldRules> rules,
        JobDocumentTypeDefinition schema)
    {
        document = MarkMapAgreement(document);
        // Map agreement is marked even when there are no rules to apply.
        if (rules.Count == 0 || document.Pages.Count == 0 || document.ConfirmedAsWhole) return document;
        var changed = false;
        var fields = document.Fields.Select(field =>
        {
            // Only unverified fields waiting for review, or fields carrying a warning, are
            // candidates. The key is upper-cased to match the cache.
            if (field is ({ Verified: false, NeedsReview: true } or { ValidationStatus: "warning" })
                && rules.TryGetValue((document.DocumentType.ToUpperInvariant(), field.Name.ToUpperInvariant()), out var set))
            {
                // The rules answer from the document's own pages; a veto, or no answer, leaves
                // the field as it stands.
                var found = RuleSearch.Answer(set, document.Pages, document.RecognisedLayoutId ?? "unrecognised", out var vetoed);
                if (vetoed || found is null || found.Value.Length == 0) return field;
                var cleared = field with { NeedsReview = false, Source = RuleAnswerSource(set, found.Rule) };
                var readerChecked = field.FormRead is { Length: > 0 };
                var kind = schema.Fields.FirstOrDefault(item => item.Id == field.FieldId
                    || item.Name.Equals(field.Name, StringComparison.OrdinalIgnoreCase))?.Kind ?? field.FieldKind ?? set.Kind;
                // The rule holds when it answers the stored value itself.
                if (ReaderAgreesWithRule(field.Value ?? "", found.Value) && ReaderAgreesWithRule(found.Value, field.Value ?? ""))
                {
                    // A reader who disputes the rule's answer keeps the
                    // dispute on the stored answer and the field in review.
                    var disputes = readerChecked && !ReaderAgreesWithRule(field.FormRead!, found.Value);
                    var verdict = FieldValueInterpreter.Interpret(kind, field.Value);
                    changed = true;
                    if (!disputes && verdict.Status != "warning")
                        return cleared with
                        {
                            Verified = true, NeedsReview = false, CanonicalValue = verdict.CanonicalValue,
                            ValidationStatus = verdict.Status, ValidationMessage = verdict.Message,
                        };
                    return cleared with
                    {
                        ValidationStatus = verdict.Status,
                        ValidationMessage = verdict.Message,
                        NeedsReview = disputes,
                    };
                }
                // Otherwise the rule's answer is routed in, the value as read kept beside it;
                // when it is not a valid value, the original field is returned and the cleared
                // copy is dropped.
                var routed = FieldValueInterpreter.Interpret(kind, found.Value);
                if (routed.Status != "valid") return field;
                changed = true;
                return cleared with
                {
                    Value = found.Value, CanonicalValue = routed.CanonicalValue,
                    ValidationStatus = routed.Status, ValidationMessage = routed.Message,
                    EvidencePageNumber = found.Page.Number, FormRead = field.FormRead ?? field.Value,
                };
            }
            return field;
        }).ToList();
        return changed ? document with { Fields = fields } : document;
    }

    // Marks each unverified layout-map answer with whether the reader agrees
    // with it; a disputed answer's confidence is capped.
    internal static DocumentResult MarkMapAgreement(DocumentResult document)
    {
        // A document confirmed as a whole is left as it is.
        if (document.ConfirmedAsWhole) return document;
        var changed = false;
        var fields = document.Fields.Select(field =>
        {
            var source = field.Source ?? "";
            // Only unverified answers whose source begins with "layout map" are looked at; every
            // other field passes through unchanged.
            var endorsed = field.Verified || !source.StartsWith("layout map", StringComparison.OrdinalIgnoreCase);
            if (endorsed) return field;
            var tail = source.EndsWith(" · written the way you correct it", StringComparison.Ordinal)
                ? " · written the way you correct it" : "";
            // With no tail this is source[..^0], the whole source.
            var core = source[..^tail.Length];
            // A marker from an earlier pass is removed before the new one is added, so running
            // this again never stacks markers.
            var marked = core.EndsWith(MapAgreesMarker, StringComparison.Ordinal) ? core[..^MapAgreesMarker.Length]
                : core.EndsWith(MapDisputesMarker, StringComparison.Ordinal) ? core[..^MapDisputesMarker.Length] : core;
            // Testing agreement in both directions needs the two keys to be equal, not just one a
            // prefix of the other. "AB-12" and "ab 12" agree; "AB-123" and "AB-12" do not.
            var agrees = field.ReaderCheck is { Length: > 0 } written && (field.FormRead ?? field.Value) is { Length: > 0 } read
                ? ReaderAgreesWithRule(written, read) && ReaderAgreesWithRule(read, written) : (bool?)null;
            var stamped = marked + (agrees switch { true => MapAgreesMarker, false => MapDisputesMarker, _ => "" });
            // The cap only lowers confidence. A disputed answer already below
            // DisputedMapConfidence keeps its own value.
            var confidence = stamped.EndsWith(MapDisputesMarker, StringComparison.Ordinal)
                ? Math.Min(field.Confidence, DisputedMapConfidence) : field.Confidence;
            // When nothing changed, the same field instance is returned, so an untouched document
            // comes back as the same object.
            if (stamped == core && confidence == field.Confidence) return field;
            changed = true;
            return field with { Source = stamped + tail, Confidence = confidence };
        }).ToList();
        return changed ? document with { Fields = fields } : document;
    }

    /// <summary>Layout-entry read count that rebuilt scalar-field parses.</summary>
    internal long ScalarFieldLayoutParsesForTests =>
        Interlocked.Read(ref _scalarFieldLayoutParses);

    IReadOnlyList<LayoutSnapshotEntry> ScalarFieldLayouts(string jobId)
    {
        // With incremental derivations off, the entries are parsed on every call and nothing is
        // cached.
        if (!IncrementalDerivations) return ParsedLayoutEntries(jobId);

        string version;
        IReadOnlyList<LayoutSnapshotEntry> entries;
        // The key is read under the read guard. The parse runs outside both the guard and the
        // lock, so two callers with a stale key may both parse, and the last one to finish is what
        // gets cached.
        using (EnterRead())
        {
            version = LayoutIndexKey(_readConnection, null, jobId);
            lock (_scalarFieldLayouts)
                if (_scalarFieldLayouts.TryGetValue(jobId, out var cached) && cached.Version == version)
                    return cached.Entries;
        }

        // This counts rebuilds only; a cache hit returns earlier and is not counted.
        Interlocked.Increment(ref _scalarFieldLayoutParses);
        entries = ParsedLayoutEntries(jobId);
        lock (_scalarFieldLayouts) _scalarFieldLayouts[jobId] = (version, entries);
        return entries;
    }

    IReadOnlyList<LayoutSnapshotEntry> ParsedLayoutEntries(string jobId)
    {
        var entries = new List<LayoutSnapshotEntry>();
        entries.AddRange(
            (LoadLayoutIndexCacheUnlocked(jobId, LayoutIndexParts.List)?.Snapshot?.Layouts ?? new())
            .Where(entry => entry.Members is not null)
            .Select(entry => new LayoutSnapshotEntry(
                entry.Id,
                entry.DocumentType,
                new List<string>(),
                Enumerable.Repeat(NoMarks, entry.Members.Count).ToList(),
                entry.Members)));
        return entries;
    }

    internal string DescribeLearningAccelerationScalarFieldsForTests(string jobId) =>
        JsonSerializer.Serialize(GetLearningAccelerationScalarFields(jobId), _json);

    bool HasColumn(string table, string column)
    {
        using var command = _connection.CreateCommand();
        command.CommandText = "SELECT name FROM pragma_table_info($table);";
        command.Parameters.AddWithValue("$table", table);
        using var reader = command.ExecuteReader();
        while (reader.Read())
            if (reader.GetString(0).Equals(column, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }
}
