namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The implicit run's acting on the adopted routes: the scalar route (layout
/// maps, then the document-type rules for what's left) on every document,
/// the table route (layout → rule), and the reader held back to only what
/// both routes left unanswered.
/// </summary>
internal static class AdoptedRouteStep
{
    /// <summary>
    /// The registered scalar routes' answers for a document — "scalars"
    /// because the layout-map and rule routes both answer only named output
    /// columns: ruled maps on the document's first page first, then the
    /// document-type rules for the fields those left untouched.
    /// </summary>
    internal static Scalars AnswerScalars(
        DocumentTypeSchema type,
        IReadOnlyList<PageResult> pages,
        string? ruleLayoutId,
        string? recognisedLayoutId,
        IReadOnlyDictionary<string, IReadOnlyList<LayoutFieldMap>>? layoutFieldMaps,
        IntakeRules? rules,
        IReadOnlyList<FieldResult>? settled = null,
        DocumentFacts? facts = null)
    {
        var answered = new List<FieldResult>();
        // How many examples each answering map was built from — a rule that
        // disagrees with the map must have a better record than that to win.
        var builtFrom = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var mapsWithheld = 0;
        // Map answers need both a layout whose document type matched and at least one page;
        // otherwise only the rules below can answer.
        if (ruleLayoutId is not null && pages.Count > 0
            && layoutFieldMaps is not null && layoutFieldMaps.TryGetValue(ruleLayoutId, out var maps))
        {
            foreach (var map in maps)
            {
                var schemaField = type.Fields.FirstOrDefault(field =>
                    field.Name.Equals(map.FieldName, StringComparison.OrdinalIgnoreCase)
                    && !field.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase));
                // A settled field (verified on a re-read) is never answered again by a map; a
                // match is by name ignoring case.
                if (schemaField is null || settled?.Any(item => item.Name
                    .Equals(schemaField.Name, StringComparison.OrdinalIgnoreCase)) == true)
                {
                    continue;
                }
                // Maps are read against the first page only, even on a multi-page document.
                var answer = LayoutFieldMapper.Answer(map, schemaField, pages[0]);
                if (answer is null)
                {
                    continue;
                }
                // An answer the gate refuses is dropped rather than added, so the reader still
                // asks for that field; the count feeds the Scalars record.
                if (!LayoutFieldMapper.CanReplaceReader(answer))
                {
                    mapsWithheld++;
                    continue;
                }
                answered.Add(answer);
                // Kept per field name so the rule comparison below can weigh the rule's record
                // against the map that answered this exact field.
                builtFrom[answer.Name] = map.BuiltFromExamples;
            }
        }
        IntakeFieldOutcome? ruled = null;
        if (rules is { Fields.Count: > 0 })
        {
            // Rules run after the maps and see the same settled list, so they fill what the maps
            // left and may contest what the maps answered.
            ruled = IntakeRuleStep.AnswerFields(
                rules, type, pages, recognisedLayoutId,
                settled ?? [], facts);
            foreach (var rule in ruled.Answered)
            {
                var found = answered.FindIndex(item => item.Name
                    .Equals(rule.Name, StringComparison.OrdinalIgnoreCase));
                if (found < 0)
                {
                    answered.Add(rule);
                }
                else if (PreferRuleOverMap(
                             answered[found], rule,
                             builtFrom.GetValueOrDefault(rule.Name),
                             rules.For(type.Name, rule.Name)))
                {
                    answered[found] = rule;
                }
            }
        }
        // Counted after the rule merge, so a map answer a rule replaced is no longer counted here.
        var mapped = answered.Count(item => item.Source
            .StartsWith("layout map", StringComparison.OrdinalIgnoreCase));
        return new Scalars(answered, mapped, mapsWithheld, ruled);
    }

    /// <summary>
    /// Both routes answered the same field — does the rule's answer replace
    /// the map's? Values that are the same once case and punctuation are
    /// ignored always agree; otherwise the rule wins only when its held-back
    /// record (right less wrong) exceeds the number of examples the map was
    /// built from.
    /// </summary>
    internal static bool PreferRuleOverMap(
        FieldResult map, FieldResult rule, int mapBuiltFrom, AdoptedFieldRules? set)
    {
        static string Key(string text) => new(
            text.ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());

        // Only letters and digits compared after upper-casing, so "INV-0042" and "inv 0042" count
        // as agreement and the rule's answer takes the slot.
        if (Key(map.Value) == Key(rule.Value))
        {
            return true;
        }
        // A rule with no adopted set never displaces a map. Example: a map built from 6 examples
        // loses to a rule held back at 9 right and 2 wrong (7 > 6), but not to one at 8 right and
        // 2 wrong (6 is not greater).
        return set is not null
            && set.HeldBack.Right - set.HeldBack.Wrong > mapBuiltFrom;
    }

    /// <summary>
    /// The reader's request after the scalar routes answered: the schema
    /// reduced by what they answered, with the full type kept as the
    /// unreduced ask for the rule-route gate. When nothing answered, the type
    /// comes back untouched and there is no unreduced ask.
    /// </summary>
    internal static ReaderRequest RequestAfter(
        DocumentTypeSchema type,
        IReadOnlyList<FieldResult> answered,
        bool faster)
    {
        // With nothing answered the unreduced ask stays null, which tells later steps that no
        // reduction happened.
        if (answered.Count == 0)
        {
            return new(type, null, 0, false);
        }
        var (schema, skipped) = DocumentPipeline.ReaderRequestAfterAnswers(type, answered, faster,
            LayoutFieldReader.IsEnabled);
        return new(
            schema,
            type,
            skipped,
            schema.Fields.All(field => field.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// The registered rows routes for one document before the reader runs:
    /// layout-shared table maps on a recognised layout's single page first,
    /// then the document type's table rule. Fresh
    /// <see cref="LayoutTableMapper.MappedRow.LearningExperimentId"/> values
    /// stay attached to their rows for Pass 5 commit and later withdrawal.
    /// </summary>
    internal static Table? AnswerTable(
        DocumentTypeSchema type,
        IReadOnlyList<PageResult> pages,
        string? ruleLayoutId,
        string? recognisedLayoutId,
        IReadOnlyDictionary<string, LayoutTableMapper.TableMap>? layoutTableMaps,
        IntakeRules? rules)
    {
        // Table maps apply only to a single-page document whose matched layout has a map, and only
        // when the schema still asks for line items.
        if (ruleLayoutId is not null
            && pages.Count == 1
            && layoutTableMaps is not null
            && layoutTableMaps.TryGetValue(ruleLayoutId, out var tableMap)
            && type.Fields.Any(field => field.Kind
                .Equals("line-items", StringComparison.OrdinalIgnoreCase)))
        {
            var mapped = LayoutTableMapper.Extract(
                tableMap,
                DocumentPipeline.BuildSpatialText(pages[0]));
            // A null extraction falls through to the document-type table rule rather than giving
            // up.
            if (mapped is not null)
            {
                var layoutRows = new List<SemanticLineItem>();
                layoutRows.AddRange(mapped.Select(row => new SemanticLineItem(
                    row.Description,
                    row.Quantity,
                    row.UnitPrice,
                    row.Amount,
                    0.9,
                    null,
                    "layout-table:" + ruleLayoutId)
                {
                    LearningExperimentId = row.LearningExperimentId
                }));
                return new(layoutRows, ruleLayoutId);
            }
        }
        var ruleAnswer = IntakeRuleStep.AnswerTable(rules, type, pages, recognisedLayoutId);
        // A rule answer carries no map layout, which is how callers tell the two routes apart.
        return ruleAnswer is null ? null : new(ruleAnswer.Rows, null);
    }

    /// <summary>
    /// The adopted routes' answers for the WHOLE-DOCUMENT re-read (Pass 3b):
    /// the verified fields stay settled, the first page's layout match picks
    /// the map routes, and the reader's request shrinks to what the routes
    /// left. Null when there are no routes or no pages.
    /// </summary>
    internal static Answers? ForReread(
        AdoptedRoutes? routes, DocumentTypeSchema schema,
        DocumentResult original, bool faster, TimeZoneInfo? zone)
    {
        if (routes is null || original.Pages.Count == 0)
        {
            return null;
        }
        var match = routes.Layouts?.Match(original.Pages[0]);
        // Map routes are used only when the first page's layout match belongs to this schema's
        // document type; a match for another type still supplies its layout id to the rules.
        var ruleLayoutId = string.Equals(match?.DocumentType, schema.Name, StringComparison.OrdinalIgnoreCase)
            ? match?.RuleLayoutId
            : null;
        // The verified fields, the first one per name, are settled and left alone.
        var pinned = original.Fields
            .Where(field => field.Verified
                && !field.Name.Equals("Document type", StringComparison.OrdinalIgnoreCase))
            .GroupBy(field => field.Name, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToList();
        var scalars = AnswerScalars(
            schema, original.Pages,
            ruleLayoutId,
            match?.LayoutId,
            routes.FieldMaps, routes.Rules, pinned,
            facts: DocumentFacts.Of(original, zone) ?? (routes.Rules?.CaptureFor(original.Pages) is not null
                ? DocumentFacts.ForIntake(original.Pages, DateTimeOffset.UtcNow, zone, routes.Rules)
                : null));
        var request = RequestAfter(schema, scalars.Answered, faster);
        // Given the reduced schema, so if the scalar routes took every line-item field out, the
        // table route is skipped.
        var table = AnswerTable(
            request.Schema, original.Pages, ruleLayoutId,
            match?.LayoutId,
            routes.TableMaps, routes.Rules);
        if (scalars.Answered.Count > 0 || table is not null)
        {
            EngineLog.Write($"A document read again: adopted routes answered {scalars.Answered.Count} field(s) and {table?.Rows.Count ?? 0} line-item row(s) before the reader.");
        }
        return new(scalars.Answered, request.Schema, request.Unreduced, request.ScalarsAllAnswered, table?.Rows, routes.Rules);
    }

    /// <summary>
    /// The scalar route's haul: the settled fields, what the layout maps
    /// alone supplied, how many map answers the replacement gate withheld
    /// (the reader keeps those fields), and the rule route's own outcome.
    /// </summary>
    internal sealed record Scalars(
        List<FieldResult> Answered,
        int Mapped,
        int DoubtedMapped,
        IntakeFieldOutcome? Ruled);

    /// <summary>
    /// The reader's request after the scalar routes — reduced schema,
    /// unreduced ask for the rule-route gate, how many fields the routes
    /// took out, and whether all of the scalars came from the registered
    /// routes alone.
    /// </summary>
    internal sealed record ReaderRequest(
        DocumentTypeSchema Schema,
        DocumentTypeSchema? Unreduced,
        int RuleSkipped,
        bool ScalarsAllAnswered);

    /// <summary>
    /// The row routes' haul: the canonical rows, and the layout behind a
    /// layout-map table answer (null when a rule answered).
    /// </summary>
    internal sealed record Table(
        IReadOnlyList<SemanticLineItem> Rows, string? MapLayout);

    /// <summary>
    /// The scalar and row routes' combined answers, handed intact from
    /// Pass 3b to Pass 5.
    /// </summary>
    internal sealed record Answers(
        IReadOnlyList<FieldResult> Fields,
        DocumentTypeSchema? ReaderSchema,
        DocumentTypeSchema? UnreducedSchema,
        bool ScalarsAllAnswered,
        IReadOnlyList<SemanticLineItem>? Rows,
        IntakeRules? Rules = null);
}
