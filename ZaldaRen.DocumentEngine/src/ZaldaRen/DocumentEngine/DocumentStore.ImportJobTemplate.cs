using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore
{
    /// <summary>
    /// The document-type parts of one template's adopted table rules, as stored — and, to
    /// carry, rewritten. Only type and rules: which layouts were studied, how many
    /// documents, where the rules proved, report — is that job's own, and the import
    /// strips it (see <see cref="JobTemplateLearned.TableRules"/>).
    /// </summary>
    private List<JobTemplateTableRules> ReadAdoptedTableRulesForTemplate(string jobId,
        JobDefinition job)
    {
        EnsureTableRuleSchema();
        var rules = new List<JobTemplateTableRules>();
        using var command = _connection.CreateCommand();
        command.CommandText = "SELECT type_id, rules_json FROM table_barrage_rules WHERE job_id = $j;";
        command.Parameters.AddWithValue("$j", jobId);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // A set over a type no longer in the schema names nothing a job file can carry;
            // skipped, never failed.
            var type = job.DocumentTypes.FirstOrDefault(item => item.Id == reader.GetString(0));
            if (type is null)
                continue;
            TableRuleSet? set;
            try
            {
                set = JsonSerializer.Deserialize<TableRuleSet>(reader.GetString(1), _json);
            }
            catch (JsonException)
            {
                // A stored row that does not deserialize is left out of the export, and the
                // remaining rows still load.
                continue;
            }
            // Only sets holding at least one rule are exported, and they are serialized again
            // rather than copied as stored text.
            if (set?.Rules is { Count: > 0 })
                rules.Add(new JobTemplateTableRules(type.Name,
                    JsonSerializer.Serialize(set, _json)));
        }
        // Sorted by type name with an ordinal comparer, so exporting the same job twice gives
        // rules in the same order.
        return [.. rules.OrderBy(item => item.DocumentType, StringComparer.Ordinal)];
    }

    private static Dictionary<string, IReadOnlyList<string>> RuleLayoutsCarriedFor(
        LayoutIndexSnapshot? served, IReadOnlyList<JobTemplateLayout> carried,
        IReadOnlySet<string> mixedIds)
    {
        // A layout taken over by another passes its rules on only when the owner is carried:
        // they then go to the owner and to every other carried, unmixed heir of the same
        // inherited layout whose confirmed document types all match the owner's.
        var carriedtoHeirs = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        var takenOver = served?.TakenOver;
        if (takenOver is not { Count: > 0 })
            return carriedtoHeirs;
        var carriedIds = carried.Select(layout => layout.Id).ToHashSet(StringComparer.Ordinal);
        // Each taken-over entry maps an owner to the layout it inherited; an owner absent from the
        // carried layouts or from the served snapshot passes nothing on, so its inherited id keeps
        // pointing at itself.
        foreach (var (owner, inheritedId) in takenOver)
            if (carriedIds.Contains(owner)
                && served!.Layouts.FirstOrDefault(entry => entry.Id == owner)
                    is { } predecessor)
            {
                var kind = predecessor.DocumentType;
                // A heir whose confirmed types include any non-empty type other than the owner's
                // is left out, and blank confirmed types are ignored. The type match ignores case.
                var otherHeirs = served!.Layouts
                    .Where(entry => entry.Id != owner && entry.Credits == inheritedId
                        && carriedIds.Contains(entry.Id)
                        && !mixedIds.Contains(entry.Id)
                        && entry.Confirmed
                            .Where(type => !string.IsNullOrEmpty(type))
                            .All(type => type.Equals(kind,
                                StringComparison.OrdinalIgnoreCase)))
                    .Select(entry => entry.Id)
                    .OrderBy(id => id, StringComparer.Ordinal)
                    .ToList();
                // The owner always comes first and the other heirs follow in ordinal order, so the
                // same snapshot always yields the same list. Example: owner "L7" with heirs "L9"
                // and "L3" gives ["L7", "L3", "L9"].
                carriedtoHeirs[inheritedId] = [owner, .. otherHeirs];
            }
        return carriedtoHeirs;
    }

    private static string RewriteRuleLayouts(string json,
        Func<string, string, IReadOnlyList<string>> rewrite)
    {
        var root = JsonNode.Parse(json);
        VisitRuleLayouts(root, rewrite);
        // If the text parses to a JSON null, there is no node to write back and the input is
        // returned unchanged. Text that is not JSON at all throws a JsonException, which the
        // callers catch to skip that rule set.
        return root?.ToJsonString() ?? json;
    }

    /// <summary>
    /// Remaps every layout id a rule set names in one pass over the parsed JSON. An id missing
    /// from the map names a layout this file does not carry: in a not-layouts list it is
    /// dropped and counted, anywhere else it becomes "layout-not-carried", since naming a
    /// layout this file has never seen as unrecognised is exactly what it must not be told to do.
    /// </summary>
    internal static string RemapRuleLayouts(string json,
        IReadOnlyDictionary<string, string> layoutIds)
        => RemapRuleLayouts(json, layoutIds, out _);

    internal static string RemapRuleLayouts(string json,
        IReadOnlyDictionary<string, string> layoutIds, out int deniedNotCarried)
    {
        var lost = new HashSet<string>(StringComparer.Ordinal);
        var remapped = RewriteRuleLayouts(json, (key, id) =>
        {
            // "unrecognised" is a marker rather than a layout id, so it passes through unmapped
            // and is never counted as lost.
            if (id is "unrecognised")
                return [id];
            if (layoutIds.TryGetValue(id, out var mapped))
                return [mapped];
            // Only a not-layouts list may shrink. Anywhere else an uncarried id is kept as a named
            // placeholder, so the entry still matches nothing instead of quietly widening to every
            // layout.
            if (key != "notLayouts")
                return ["layout-not-carried"];
            // Collected into a set, so an id repeated across several not-layouts lists is counted
            // once.
            lost.Add(id);
            return [];
        });
        deniedNotCarried = lost.Count;
        return remapped;
    }

    /// <summary>
    /// The heir projection of <see cref="RemapRuleLayouts"/>: every layout id that was taken over
    /// becomes its carried owner and heirs; any other id stays as it is.
    /// </summary>
    internal static string ServedRuleLayouts(string json,
        IReadOnlyDictionary<string, IReadOnlyList<string>> carriedFor)
        => carriedFor.Count == 0 ? json : RewriteRuleLayouts(json, (_, id) =>
            carriedFor.TryGetValue(id, out var heirs) ? heirs : [id]);

    /// <summary>
    /// Writes a job file's imported rule sets under the stamp they are answered to. Carried
    /// rules are deterministic (<see cref="JobProfileCarriage.Date"/>), so a re-import
    /// recomputes the same stamp and changes no answer.
    /// </summary>
    private (int Fields, int Tables) WriteInheritedRules(string jobId, JobDefinition saved,
        JobTemplateLearned learned, IReadOnlyDictionary<string, string> layoutIds)
    {
        if (learned is null
            || (learned.FieldRules?.Count ?? 0) == 0 && (learned.TableRules?.Count ?? 0) == 0)
            return (0, 0);
        EnsureTableRuleSchema();
        // One timestamp in round-trip ("O") format is shared by every row and by the SearchedAt of
        // every field rule written in this import.
        var now = DateTimeOffset.UtcNow.ToString("O");
        int fields = 0, tables = 0;
        // All field and table rows go into one transaction, so an exception partway through
        // commits none of them.
        using var transaction = _connection.BeginTransaction();
        foreach (var carried in learned.FieldRules ?? [])
        {
            var context = saved.DocumentTypes.FirstOrDefault(item =>
                item.Name.Equals(carried.DocumentType, StringComparison.OrdinalIgnoreCase));
            var target = context?.Fields.FirstOrDefault(item =>
                item.Name.Equals(carried.Field, StringComparison.OrdinalIgnoreCase));
            // A rule set naming a type or field this job no longer has is inert — the same
            // rule a field's own lookup follows — not a failure of the import.
            if (context is null || target is null || string.IsNullOrWhiteSpace(carried.RulesJson))
                continue;
            AdoptedFieldRules? rules;
            int lost;
            try
            {
                rules = JsonSerializer.Deserialize<AdoptedFieldRules>(
                    RemapRuleLayouts(carried.RulesJson, layoutIds, out lost), _json);
            }
            catch (JsonException)
            {
                continue;
            }
            // The count is logged before the completeness check, so drops are reported even for a
            // rule set that is then skipped.
            LogDeniedNotCarried(table: false, lost);
            // The null check comes after RuleSearch.Whole, so that call must tolerate a null
            // argument.
            if (!RuleSearch.Whole(rules) || rules is null)
                continue;
            // The remap drops not-layout entries this file does not carry and marks other
            // uncarried layouts as such; an emptied positive set simply never matches,
            // denying everywhere.
            if (rules.Rules is null || rules.Rules.Count <= 0 || !rules.Current || !rules.Wins)
                continue;
            // A rule carried out of a job file is an inherited rule — the provenance it
            // arrived with — and is never the inheriting job's to accept.
            rules = rules with { Inherited = rules.HeldBack, InheritedModel = rules.ModelOnAnswered, SearchedAt = now };
            using var insert = _connection.CreateCommand();
            insert.Transaction = transaction;
            // INSERT OR REPLACE lets a re-import overwrite the row already written for the same
            // key instead of failing on it.
            insert.CommandText = """
INSERT OR REPLACE INTO searched_rules(
    job_id, document_type, field_name, rules_json, report_json, ledger_version, searched_at
) VALUES ($j, $t, $f, $r, $p, 'imported', $at);
""";
            insert.Parameters.AddWithValue("$j", jobId);
            insert.Parameters.AddWithValue("$t", context.Name);
            insert.Parameters.AddWithValue("$f", target.Name);
            insert.Parameters.AddWithValue("$r", JsonSerializer.Serialize(rules, _json));
            insert.Parameters.AddWithValue("$p", JsonSerializer.Serialize(
                new[] { "carried in a job setup file" }, _json));
            insert.Parameters.AddWithValue("$at", now);
            insert.ExecuteNonQuery();
            fields++;
        }
        foreach (var carried in learned.TableRules ?? [])
        {
            var context = saved.DocumentTypes.FirstOrDefault(item =>
                item.Name.Equals(carried.DocumentType, StringComparison.OrdinalIgnoreCase));
            if (context is null || string.IsNullOrWhiteSpace(carried.RulesJson))
                continue;
            TableRuleSet? set;
            int lost;
            try
            {
                set = JsonSerializer.Deserialize<TableRuleSet>(
                    RemapRuleLayouts(carried.RulesJson, layoutIds, out lost), _json);
            }
            catch (JsonException)
            {
                continue;
            }
            LogDeniedNotCarried(table: true, lost);
            // A set containing a null rule is skipped whole rather than partly written.
            if (set?.Rules is not { Count: > 0 } || set.Rules.Contains(null))
                continue;
            // The set is passed through TableRuleSet.Whole before it is stored.
            set = TableRuleSet.Whole(set);
            using var insert = _connection.CreateCommand();
            insert.Transaction = transaction;
            insert.CommandText = """
INSERT OR REPLACE INTO table_barrage_rules(
    job_id, type_id, type_name, rules_json, report_json, evidence_key, learned_at
) VALUES ($j, $t, $n, $r, $p, $k, $at);
""";
            // Every carried table row shares the same evidence key, which keeps these rows apart
            // from rows learned locally.
            insert.Parameters.AddWithValue("$k", CarriedTableRulesKey);
            insert.Parameters.AddWithValue("$j", jobId);
            // Table rules are keyed by this job's own type id, found by name, so a carried type
            // binds to whatever id the type has here.
            insert.Parameters.AddWithValue("$t", context.Id);
            insert.Parameters.AddWithValue("$n", context.Name);
            insert.Parameters.AddWithValue("$r", JsonSerializer.Serialize(set, _json));
            insert.Parameters.AddWithValue("$p", JsonSerializer.Serialize(
                new[] { "carried in a job setup file" }, _json));
            insert.Parameters.AddWithValue("$at", now);
            insert.ExecuteNonQuery();
            tables++;
        }
        transaction.Commit();
        return (fields, tables);
    }

    /// <summary>
    /// Logs how many layouts this file does not carry a carried rule set declined on.
    /// </summary>
    private static void LogDeniedNotCarried(bool table, int layouts)
    {
        // Nothing is logged when no not-layouts entries were dropped.
        if (layouts <= 0)
            return;
        if (table)
        {
            EngineLog.Write($"Imported line-item table rule set declines on {layouts} layout(s) this file does not carry: "
                + $"those entries were dropped and the rules keep answering, as measured (dropping held "
                + $"Harbor Fastener Part No at 88%; an inert rule lost it to 85-86%).");
            return;
        }
        EngineLog.Write($"Imported field rule set declines on {layouts} layout(s) this file does not carry: "
            + $"those entries were dropped and the rules keep answering, as measured (dropping held "
            + $"Harbor Fastener Part No at 88%; an inert rule lost it to 85-86%).");
    }

    private List<JobTemplateFieldMap> ReadLayoutFieldMapsForTemplate(string jobId)
    {
        var rows = new List<JobTemplateFieldMap>();
        // Rows are read from the job's own maps and then from its inherited maps. Rows from both
        // tables are returned together, with no de-duplication.
        foreach (var table in new[] { "layout_field_maps", "inherited_layout_field_maps" })
        {
            using var command = _connection.CreateCommand();
            command.CommandText = $"""
SELECT layout_id, field_name, strategy, anchor, value_line_count, built_from
FROM {table}
WHERE job_id = $jobId;
""";
            command.Parameters.AddWithValue("$jobId", jobId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
                rows.Add(new(
                    reader.GetString(0), reader.GetString(1), reader.GetString(2),
                    reader.GetString(3), reader.GetInt32(4), reader.GetInt32(5)));
        }
        return rows;
    }

    private List<JobTemplateTableMap> ReadLayoutTableMapsForTemplate(string jobId)
    {
        var rules = new List<JobTemplateTableMap>();
        foreach (var table in new[] { "layout_table_maps", "inherited_layout_table_maps" })
        {
            using var command = _connection.CreateCommand();
            command.CommandText = $"""
SELECT layout_id, header_anchor, footer_anchor, built_from, renderer_version,
       description_separator, header_variants
FROM {table}
WHERE job_id = $jobId;
""";
            command.Parameters.AddWithValue("$jobId", jobId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                string[]? variants;
                try
                {
                    // A NULL variants column means no variants at all. A non-null column must
                    // decode to an array, or the row is skipped.
                    variants = reader.IsDBNull(6) ? null
                        : JsonSerializer.Deserialize<string[]>(reader.GetString(6), _json);
                }
                catch (JsonException)
                {
                    continue; // a corrupt column trains nothing
                }
                if (!reader.IsDBNull(6) && variants is null)
                    continue; // likewise: a stored value that decodes to nothing
                if (!LayoutTableMapper.ValidHeaders(reader.GetString(1), variants))
                    continue; // likewise: headers that do not validate
                rules.Add(new JobTemplateTableMap(
                    reader.GetString(0), reader.GetString(1), reader.GetString(2),
                    reader.GetInt32(3), reader.GetInt32(4),
                    reader.IsDBNull(5) ? null : reader.GetString(5)[0],
                    variants));
            }
        }
        return rules;
    }

    private List<JobTemplateNumericTableMap> ReadLayoutNumericTableMapsForTemplate(string jobId)
    {
        var maps = new List<JobTemplateNumericTableMap>();
        foreach (var table in new[] { "layout_numeric_table_maps", "inherited_layout_numeric_table_maps" })
        {
            using var command = _connection.CreateCommand();
            command.CommandText = $"""
SELECT layout_id, quantity_from_right, unit_price_from_right,
       amount_from_right, footer_anchor, built_from_documents,
       supporting_rows, refused_rows, evidence_json, renderer_version
FROM {table}
WHERE job_id = $jobId;
""";
            command.Parameters.AddWithValue("$jobId", jobId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var quantityFromRight = reader.GetInt32(1);
                var unitPriceFromRight = reader.GetInt32(2);
                var amountFromRight = reader.GetInt32(3);
                var footerAnchor = reader.GetString(4);
                var builtFromDocuments = reader.GetInt32(5);
                var supportingRows = reader.GetInt32(6);
                var refusedRows = reader.GetInt32(7);
                // The renderer version is checked first, so a map from an unsupported renderer is
                // dropped before its other columns are validated.
                if (!LayoutNumericTableMapper.SupportedRenderer(reader.GetInt32(9)))
                    continue; // a map from an unsupported renderer trains nothing
                if (!ValidNumericTableMap(quantityFromRight, unitPriceFromRight, amountFromRight,
                        footerAnchor))
                    continue; // an invalid saved triple trains nothing while siblings load
                var evidence = AnonymiseNumericMapEvidence(reader.GetString(8),
                    builtFromDocuments, supportingRows, refusedRows);
                if (evidence is null)
                    continue; // corrupt or inconsistent support trains nothing, as above
                maps.Add(new JobTemplateNumericTableMap(reader.GetString(0),
                    quantityFromRight, unitPriceFromRight, amountFromRight, footerAnchor,
                    builtFromDocuments, supportingRows, refusedRows, evidence, reader.GetInt32(9)));
            }
        }
        return maps;
    }

    private static bool ValidNumericTableMap(
        int quantityFromRight, int unitPriceFromRight, int amountFromRight,
        string footerAnchor)
    {
        // All three column positions must be positive and pairwise different. Example: 1, 2 and 3
        // pass, but 1, 1 and 3 fail.
        return quantityFromRight > 0 && unitPriceFromRight > 0 && amountFromRight > 0
               && quantityFromRight != unitPriceFromRight
               && quantityFromRight != amountFromRight
               && unitPriceFromRight != amountFromRight
               && !string.IsNullOrWhiteSpace(footerAnchor);
    }

    private string? AnonymiseNumericMapEvidence(string evidenceJson, int builtFromDocuments,
        int supportingRows, int refusedRows)
    {
        // A map must be backed by at least three documents and by non-negative row counts.
        // Anything less gives null, and the caller skips the map.
        if (string.IsNullOrWhiteSpace(evidenceJson) || builtFromDocuments < 3
            || supportingRows < 0 || refusedRows < 0)
            return null;
        List<LayoutNumericTableMapper.NumericMapEvidence>? evidence;
        try
        {
            evidence = JsonSerializer.Deserialize<List<LayoutNumericTableMapper.NumericMapEvidence>>(
                evidenceJson, _json);
        }
        catch (JsonException)
        {
            return null;
        }
        // The evidence must hold exactly one entry per document, with distinct document ids, and
        // its row sums must equal the stored totals. Example: three entries with 4, 5 and 6
        // supporting rows must match supportingRows = 15. Summing as long keeps a large total from
        // overflowing before the comparison.
        if (evidence is null || evidence.Count != builtFromDocuments
            || evidence.Any(item => string.IsNullOrWhiteSpace(item.DocumentId))
            || evidence.Select(item => item.DocumentId).Distinct(StringComparer.Ordinal).Count()
                != builtFromDocuments
            || evidence.Sum(item => (long)item.SupportingRows) != supportingRows
            || evidence.Sum(item => (long)item.RefusedRows) != refusedRows)
            return null;
        // Document ids are replaced by position, for example "doc#2", so the template keeps the
        // counts without the job's own ids. The same order gives the same labels every time.
        return JsonSerializer.Serialize(evidence.Select((item, index) => item with
        {
            DocumentId = $"doc#{index + 1}"
        }).ToList(), _json);
    }

    /// <summary>
    /// The persisted shape: the three matching steps, the minimum score, the runner-up margin
    /// and the normalisation switches.
    /// </summary>
    private static JobTemplateMatchLadder TemplateLadder(MatchLadderSettings? ladder)
    {
        // A job without a ladder is written with the default one.
        ladder ??= new MatchLadderSettings(true, false, false, 0.92, 0.05, null);
        return new(
            ladder.Exact, ladder.CharacterConfusion, ladder.Fuzzy, ladder.MinimumScore,
            ladder.RunnerUpMargin,
            ladder.Normalisation is null
                ? null
                : new Dictionary<string, bool>(ladder.Normalisation, StringComparer.Ordinal));
    }

    /// <summary>Every per-field setting a template carries — see JobTemplateField.</summary>
    private static JobTemplateField TemplateField(JobFieldDefinition field) => new(
        field.Id, field.Name, field.SemanticId, field.Kind, field.Required, field.ReadText,
        field.ReadBarcode, field.Description, field.Multiple, field.Position,
        field.BarcodeSymbology, field.BarcodeValuePrefix, field.ValuePattern,
        field.FormatExample, field.ReviewBelow,
        (field.Lookups ?? []).Select(assignment => new JobTemplateFieldLookup(
            assignment.RuleId, assignment.SourceFieldId, assignment.NoMatchBehaviour)).ToList(),
        field.ReadingInstruction, field.LearnedFromCount, field.ShiftLineItemColumns,
        field.RepairUnbalancedQuantity, field.ReviewBelowSource, field.DefaultValue,
        field.AskAi)
    { TableReadingPlan = JobTemplateTableReadingPlan.From(field.TableReadingPlan) };

    private IReadOnlyList<IReadOnlyList<string>> ReadAllDataTableRows(string dataTableId,
        int columnCount)
    {
        using var command = _connection.CreateCommand();
        command.CommandText = """
SELECT values_json FROM data_table_rows WHERE data_table_id = $id ORDER BY row_number;
""";
        command.Parameters.AddWithValue("$id", dataTableId);
        using var reader = command.ExecuteReader();
        var rows = new List<IReadOnlyList<string>>();
        while (reader.Read())
        {
            // A stored null array is read as an empty row. Each row is padded with empty strings,
            // or cut, to exactly columnCount values, and null cells become empty strings.
            var values = JsonSerializer.Deserialize<string[]>(reader.GetString(0), _json) ?? [];
            var row = new string[columnCount];
            for (var index = 0; index < row.Length; index++)
                row[index] = index < values.Length ? values[index] ?? string.Empty : string.Empty;
            rows.Add(row);
        }
        return rows;
    }

    public JobTemplateImportResult ImportJobTemplate(JobTemplateFile template,
        string? templatePath = null,
        IReadOnlyList<string>? readerPacks = null,
        JobImportIdentity? importAs = null)
    {
        var result = ImportJobTemplateCore(template, templatePath, readerPacks, importAs);
        // Learner notes are added after the core import has finished, so a version mismatch never
        // changes what was imported. An older template gets the "older" note, and a newer one gets
        // the "newer setup" note.
        var learnerLabel = LearnerContract.Of(template.LearnerVersion);
        if (learnerLabel != LearnerContract.Current)
            result = result with
            {
                Notes = [.. result.Notes, learnerLabel < LearnerContract.Current
                    ? LearnerContract.Older(learnerLabel)
                    : LearnerContract.NewerSetup(learnerLabel)]
            };
        return result;
    }
}
