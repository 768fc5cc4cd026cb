/*
 * Builds a learning-capability report for one job by collecting per-scope evidence for four
 * weighted areas: document type, field values, line items and document breaks. The evidence comes
 * from the layout snapshot and from SQLite observation tables. For each scope the code records
 * three things: whether a mapping exists, which person-verified documents support it, and
 * right-versus-judged tallies of past predictions. When kept is set, FoldCapabilityAnswers fills
 * the support and tallies for the first three areas instead of the queries here. Boundary evidence
 * is always queried, and a route proof can add break kinds. The local Add scores each area's tasks
 * through CapabilitySkillProgress and TaskCoverage, and MeasureLearningCapability turns the areas
 * into the report.
 */
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore {
    /// <summary>
    ///     Measures learning capability per area from the layout snapshot scopes, person-confirmed answers and
    ///     boundary observations. Page breaks that a case route already earned count as seen both ways.
    /// </summary>
    private LearningCapabilityReport MeasureLearningCapabilityOf(string jobId,
        List<(string Type, string Field, string Kind)> configured, CapabilityRouteProof proof, bool pending, bool kept) {
        // A missing cache or snapshot leaves snapshot null, and every collection below then starts
        // empty.
        var snapshot = LoadLayoutIndexCacheUnlocked(jobId, LayoutIndexParts.List)?.Snapshot;
        // Scopes with a blank id are dropped, and for a repeated id only the first entry is kept.
        var scopes = (snapshot?.Layouts ?? new List<LayoutSnapshotEntry>())
            .Where(layout => !string.IsNullOrWhiteSpace(layout.Id))
            .DistinctBy(layout => layout.Id, StringComparer.Ordinal)
            .ToList();
        // Counts the raw layouts rather than the filtered scopes, so the first entry of a repeated
        // id can still be recognised; ScopeTypeOf gives every such scope the empty type.
        var duplicateScopeIds = (snapshot?.Layouts ?? new List<LayoutSnapshotEntry>())
            .GroupBy(layout => layout.Id, StringComparer.Ordinal)
            .Where(group => group.Count() > 1)
            .Select(group => group.Key)
            .ToHashSet(StringComparer.Ordinal);
        // Configured types match case-insensitively, so "Invoice" and "invoice" name the same
        // type.
        var configuredTypes = configured.Select(item => item.Type).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Every kept scope gets an entry here, possibly the empty type, so the later
        // scopeTypes[...] lookups never miss.
        var scopeTypes = scopes.ToDictionary(layout => layout.Id, layout => ScopeTypeOf(layout, configuredTypes),
            StringComparer.Ordinal);
        // Maps each member document id to its scope. If a document appears in two scopes, the
        // later scope wins.
        var byId = new Dictionary<string, LayoutSnapshotEntry>(StringComparer.Ordinal);
        foreach (var layout in scopes)
            foreach (var member in layout.Members ?? new List<string>())
                byId[member] = layout;
        var availableFields = new HashSet<(string LayoutId, string FieldName)>();
        IReadOnlyDictionary<(string Layout, string Field), AdoptedFieldRules> fieldRules =
            ReadSnapshot((_, transaction) => ReadAdoptedFieldRules(transaction, jobId));
        var ruled = fieldRules.Keys.ToHashSet();
        var ruledProved = fieldRules
            .Where(rule => rule.Value.Acts && rule.Value.HeldBack.Right > 0)
            .Select(rule => rule.Key)
            .ToHashSet();
        var availableTables = new HashSet<string>(StringComparer.Ordinal);
        // Each tally is (Right, Judged): Right counts predictions that matched the person's
        // answer, and Judged counts every answer considered.
        var checkedFields = new Dictionary<(string LayoutId, string FieldName), (int Right, int Judged)>();
        var checkedTypes = new Dictionary<string, (int Right, int Judged)>(StringComparer.Ordinal);
        var checkedTables = new HashSet<string>(StringComparer.Ordinal);
        // The bool key is the verified start flag: true for a page that starts a document, false
        // for a continuation page.
        var boundarySeen = new HashSet<bool>();
        var boundaryChecked = new Dictionary<bool, (int Right, int Judged)>();
        // Support sets hold distinct document ids (or batch:page keys for breaks), so an answer
        // seen twice counts once.
        var typeSupport = new Dictionary<string, HashSet<string>>();
        var fieldSupport = new Dictionary<(string LayoutId, string FieldName), HashSet<string>>();
        var tableSupport = new Dictionary<string, HashSet<string>>();
        var boundarySupport = new Dictionary<bool, HashSet<string>>();
        // With kept, FoldCapabilityAnswers fills type, field and table support and tallies before
        // the read guard is taken, and the matching queries below are skipped. Boundary support is
        // still read from the database in both cases.
        if (kept)
            FoldCapabilityAnswers(jobId, byId, scopeTypes, typeSupport, fieldSupport, checkedFields, checkedTypes,
                tableSupport, checkedTables);
        // All queries below share _readConnection and run inside a single read guard.
        using (var guard = EnterRead()) {
            if (!kept) {
                using var support = _readConnection.CreateCommand();
                // A document supports its scope's type only if the person-verified type equals the
                // scope's type, compared case-insensitively; scopes with the empty type can never
                // match.
                support.CommandText = "SELECT document_id,verified_type FROM document_type_observations\n" +
                                      "WHERE job_id=$j AND verified_type IS NOT NULL AND " +
                                      TeachesType("document_type_observations", "$j") + "\n" +
                                      "  AND verification_source IN ('document-type-verified','document-type-correction');";
                support.Parameters.AddWithValue("$j", jobId);
                // The type reader must be closed before the same command object is run again with
                // the field query.
                using (var typeReader = support.ExecuteReader()) {
                    while (typeReader.Read())
                        if (byId.TryGetValue(typeReader.GetString(0), out var layoutEntry)
                            && scopeTypes[layoutEntry.Id].Equals(typeReader.GetString(1), StringComparison.OrdinalIgnoreCase))
                            Associate(typeSupport, layoutEntry.Id, typeReader.GetString(0));
                }
                // Reuses the command and its $j parameter with new SQL.
                support.CommandText = "SELECT document_id,field_name FROM field_value_observations\n" +
                                      "WHERE job_id=$j AND verified_value IS NOT NULL AND " +
                                      TeachesField("field_value_observations", "$j") + "\n" +
                                      "  AND verification_source IN ('field-value-verified','field-value-correction');";
                using var fieldReader = support.ExecuteReader();
                // A field answer counts only for a document already in its scope's type support,
                // so this loop depends on the type loop having run first. Field names are
                // upper-cased to match availableFields and checkedFields.
                while (fieldReader.Read())
                    if (byId.TryGetValue(fieldReader.GetString(0), out var layoutEntry)
                        && typeSupport.TryGetValue(layoutEntry.Id, out var documents)
                        && documents.Contains(fieldReader.GetString(0)))
                        Associate(fieldSupport, (layoutEntry.Id, fieldReader.GetString(1).ToUpperInvariant()),
                            fieldReader.GetString(0));
            }
            // A layout counts as having a field only if the job has a layout_field_maps row for
            // that pair.
            using var preparations = _readConnection.CreateCommand();
            preparations.CommandText = "SELECT layout_id,field_name FROM layout_field_maps WHERE job_id=$j";
            preparations.Parameters.AddWithValue("$j", jobId);
            using var preparationReader = preparations.ExecuteReader();
            while (preparationReader.Read())
                availableFields.Add((preparationReader.GetString(0),
                    preparationReader.GetString(1).ToUpperInvariant()));
            using var sections = _readConnection.CreateCommand();
            // The expected renderer_version depends on each row: $r when description_separator is
            // NULL, otherwise $s, plus 4000 when header_variants is set. For example, a NULL
            // separator with header variants present must have version 4003.
            sections.CommandText = "SELECT layout_id FROM layout_table_maps WHERE job_id=$j\n" +
                                   "AND renderer_version=(CASE WHEN description_separator IS NULL THEN $r ELSE $s END + " +
                                   "CASE WHEN header_variants IS NULL THEN 0 ELSE 4000 END);";
            sections.Parameters.AddWithValue("$j", jobId);
            sections.Parameters.AddWithValue("$r", 3);
            sections.Parameters.AddWithValue("$s",
                LayoutTableMapper.RendererVersionFor('—', headerVariants: false));
            using var sectionReader = sections.ExecuteReader();
            while (sectionReader.Read()) availableTables.Add(sectionReader.GetString(0));
            if (!kept) {
                using var answers = _readConnection.CreateCommand();
                // The third column is NULL when predicted_value is NULL. The loop counts that case
                // as judged but not right.
                answers.CommandText = "SELECT o.document_id,o.field_name,o.predicted_value=o.verified_value\n" +
                                      "FROM field_value_observations o WHERE o.job_id=$j AND o.verified_value IS NOT NULL\n" +
                                      "AND (json_extract(o.features_json,'$.source') GLOB 'layout map*'\n    " +
                                      "OR json_extract(o.features_json,'$.source') GLOB $rule)\n" +
                                      $"AND {PersonAnsweredField("o", "$j")};";
                answers.Parameters.AddWithValue("$j", jobId);
                answers.Parameters.AddWithValue("$rule", "learned rule · searched*");
                using var sightings = answers.ExecuteReader();
                while (sightings.Read()) {
                    // Answers for documents outside every scope are ignored.
                    if (!byId.TryGetValue(sightings.GetString(0), out var layoutEntry)) continue;
                    var item = (layoutEntry.Id, sightings.GetString(1).ToUpperInvariant());
                    var checkedItem = checkedFields.GetValueOrDefault(item);
                    // Example: three person answers on one layout field, two matching, give (2,
                    // 3).
                    checkedFields[item] = (checkedItem.Right + (!sightings.IsDBNull(2) && sightings.GetBoolean(2) ? 1 : 0),
                        checkedItem.Judged + 1);
                }
                using var typeAnswers = _readConnection.CreateCommand();
                // Only documents whose type came from a layout source (document_type_source GLOB
                // 'layout *') are judged for type accuracy.
                typeAnswers.CommandText =
                    "SELECT o.document_id,o.predicted_type=o.verified_type FROM document_type_observations o\n" +
                    "JOIN batch_documents d ON d.job_id=o.job_id AND d.batch_id=o.batch_id AND d.document_id=o.document_id\n" +
                    "WHERE o.job_id=$j AND o.verified_type IS NOT NULL AND d.document_type_source GLOB 'layout *'\n" +
                    $"AND {PersonAnsweredType("o", "$j")};";
                typeAnswers.Parameters.AddWithValue("$j", jobId);
                using var typeSightings = typeAnswers.ExecuteReader();
                while (typeSightings.Read()) {
                    if (!byId.TryGetValue(typeSightings.GetString(0), out var layoutEntry)) continue;
                    var checkedType = checkedTypes.GetValueOrDefault(layoutEntry.Id);
                    // Each scope's type tally adds one judged answer and, when predicted equals
                    // verified, one right answer.
                    checkedTypes[layoutEntry.Id] = (checkedType.Right + (typeSightings.GetBoolean(1) ? 1 : 0),
                        checkedType.Judged + 1);
                }
                using var tableAnswers = _readConnection.CreateCommand();
                // by_person is 1 unless the answer's metadata names 'ai-reviewer' as confirmer. In
                // that case it takes the value of PersonConfirmedDocumentAfter for that target and
                // time. An answer is dropped when any correction in the same batch, on the
                // document or a target_id:* beneath it, adds or deletes a line item. A line-item
                // correction also drops it if its JSON is not a valid row object or it changes
                // description, quantity, unitPrice or amount. A correction that changes only other
                // row properties leaves the answer in place.
                tableAnswers.CommandText = "SELECT target_id,after_json,\n    " +
                                           "CASE WHEN json_valid(answer.metadata_json) AND json_extract(answer.metadata_json,'$.confirmedBy') IS 'ai-reviewer'\n" +
                                           $"    THEN {PersonConfirmedDocumentAfter("answer.target_id", "answer.occurred_at", "$j")} " +
                                           "ELSE 1 END AS by_person\n" +
                                           "FROM learning_correction_events AS answer\n" +
                                           "WHERE job_id=$j AND kind='line-items-verified' AND after_json IS NOT NULL\n" +
                                           "AND NOT EXISTS (\n    SELECT 1 FROM correction_events AS change\n    " +
                                           "WHERE change.job_id=answer.job_id AND change.batch_id=answer.batch_id\n    " +
                                           "AND (change.target_id=answer.target_id OR change.target_id GLOB answer.target_id||':*')\n    " +
                                           "AND (change.kind IN ('line-item-added','line-item-deleted')\n        " +
                                           "OR (change.kind='line-item-correction' AND (\n            " +
                                           "COALESCE(json_valid(change.before_json),0)=0 OR COALESCE(json_valid(change.after_json),0)=0\n            " +
                                           "OR json_type(change.before_json,'$.row') IS NOT 'object'\n            " +
                                           "OR json_type(change.after_json,'$.row') IS NOT 'object'\n            " +
                                           "OR json_extract(change.before_json,'$.row.description') IS NOT json_extract(change.after_json,'$.row.description')\n            " +
                                           "OR json_extract(change.before_json,'$.row.quantity') IS NOT json_extract(change.after_json,'$.row.quantity')\n            " +
                                           "OR json_extract(change.before_json,'$.row.unitPrice') IS NOT json_extract(change.after_json,'$.row.unitPrice')\n            " +
                                           "OR json_extract(change.before_json,'$.row.amount') IS NOT json_extract(change.after_json,'$.row.amount')))));";
                tableAnswers.Parameters.AddWithValue("$j", jobId);
                using var tableSightings = tableAnswers.ExecuteReader();
                while (tableSightings.Read()) {
                    if (!byId.TryGetValue(tableSightings.GetString(0), out var layoutEntry)) continue;
                    using var document = JsonDocument.Parse(tableSightings.GetString(1));
                    // Table support does not check by_person. Any surviving answer with at least
                    // one row, on a document that already supports its scope's type, adds that
                    // document.
                    if (document.RootElement.TryGetProperty("rows", out var tableRows) && tableRows.GetArrayLength() > 0
                        && typeSupport.TryGetValue(layoutEntry.Id, out var documents)
                        && documents.Contains(tableSightings.GetString(0)))
                        Associate(tableSupport, layoutEntry.Id, tableSightings.GetString(0));
                    // A table is checked only when by_person is true and every row's source begins
                    // with "layout-table:"; an empty rows array never qualifies.
                    if (tableSightings.GetBoolean(2) && document.RootElement.TryGetProperty("rows", out var answerRows)
                        // One extractor wrote every row only when every row said so. A human who replaces one
                        // row's provenance must remove the whole table credit, not just discount that row.
                        && answerRows.GetArrayLength() > 0
                        && answerRows.EnumerateArray().All(row => row.TryGetProperty("source", out var source)
                            && (source.GetString()?.StartsWith("layout-table:", StringComparison.Ordinal) ?? false)))
                        checkedTables.Add(layoutEntry.Id);
                }
            }
            using var boundaries = _readConnection.CreateCommand();
            // Boundary observations are read whether or not kept is set.
            boundaries.CommandText = "SELECT predicted_start,verified_start,features_json,verification_source,batch_id,right_page_number FROM boundary_observations\n" +
                                     "WHERE job_id=$j AND verified_start IS NOT NULL;";
            boundaries.Parameters.AddWithValue("$j", jobId);
            using var boundaryReader = boundaries.ExecuteReader();
            while (boundaryReader.Read()) {
                // Every verified observation marks its break kind as seen, even when it later adds
                // no support or tally.
                var verifiedStart = boundaryReader.GetBoolean(1);
                boundarySeen.Add(verifiedStart);
                // Support is keyed by batch and right page number, so repeated observations of one
                // page add one supporting page at most.
                if (!boundaryReader.IsDBNull(3) && boundaryReader.GetString(3) is "boundary-verified" or
                    "boundary-split" or "boundary-merge" or "boundary-undo" or "document-confirmed" or
                    "field-value-verified" or "field-value-correction" or "document-type-verified" or
                    "document-type-correction")
                    Associate(boundarySupport, verifiedStart,
                        $"{boundaryReader.GetString(4)}:{boundaryReader.GetInt32(5)}");
                // Only observations whose reasons name a structure match against corrected starts
                // or continuation pages in this job are judged. An observation without a reasons
                // property is skipped.
                using var document = JsonDocument.Parse(boundaryReader.GetString(2));
                if (!document.RootElement.TryGetProperty("reasons", out var reasons)) continue;
                if (!reasons.EnumerateArray().Any(reason =>
                        reason.GetString() is { } text && ((text.StartsWith("Opening structure matches ", StringComparison.Ordinal)
                            && text.EndsWith(" corrected document starts in this job", StringComparison.Ordinal)) ||
                        ((text.StartsWith("Continuation structure matches ", StringComparison.Ordinal)
                            && text.EndsWith(" corrected continuation pages in this job", StringComparison.Ordinal))))))
                    continue;
                // A judged observation is right when predicted_start equals verified_start.
                var checkedBoundary = boundaryChecked.GetValueOrDefault(verifiedStart);
                boundaryChecked[verifiedStart] = (checkedBoundary.Right + (boundaryReader.GetBoolean(0) == verifiedStart ? 1 : 0),
                    checkedBoundary.Judged + 1);
            }
        }
        var areas = new List<LearningCapabilityArea>();
        // The document-type area has one task per distinct configured type, with an empty field
        // name.
        var rows = configured.Select(item => (item.Type, Field: "")).Distinct().ToList();
        // Adds a task for the empty type when some scope resolved to it. That task's scopes can
        // never be validated, because validation needs a non-empty type.
        if (scopeTypes.Values.Any(type => type == "")) rows.Add(("", ""));
        // Ready needs at least LearningProofsPerRule judged answers and at least 80% right,
        // checked in integers. 4 right of 5 passes (40 >= 40); 3 of 5 fails (30 < 40).
        Add("Document type", 20, rows,
            (layoutEntry, _) => !string.IsNullOrEmpty(scopeTypes.GetValueOrDefault(layoutEntry.Id)),
            (layoutEntry, _) => checkedTypes.GetValueOrDefault(layoutEntry.Id).Right,
            (layoutEntry, _) => checkedTypes.TryGetValue(layoutEntry.Id, out var proof)
                && proof.Judged >= LearningProofsPerRule && proof.Right * 10 >= proof.Judged * 8,
            (_, _) => false);
        // Field tasks leave out blank fields and the line-items and document-type kinds. A field
        // is validated when its scope has a layout field map for it.
        Add("Field values", 35,
            configured
                .Where(item => item.Field != ""
                    && !item.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase)
                    && !item.Kind.Equals("document-type", StringComparison.OrdinalIgnoreCase))
                .Select(item => (item.Type, item.Field)).ToList(),
            (layoutEntry, field) => availableFields.Contains((layoutEntry.Id, field)),
            (layoutEntry, field) => checkedFields.GetValueOrDefault((layoutEntry.Id, field)).Right,
            (layoutEntry, field) => checkedFields.TryGetValue((layoutEntry.Id, field), out var proof)
                && proof.Judged >= LearningProofsPerRule && proof.Right * 10 >= proof.Judged * 8,
            (_, _) => false);
        // A line-item task is validated by a current table map. Support is 3 for a checked table,
        // which yields 0.25 progress when no map exists, and ready is never set.
        Add("Line items", 35,
            configured.Where(item => item.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase))
                .Select(item => (item.Type, item.Field)).ToList(),
            (layoutEntry, _) => availableTables.Contains(layoutEntry.Id),
            (layoutEntry, _) => checkedTables.Contains(layoutEntry.Id) ? 3 : 0, (_, _) => false, (_, _) => false);
        // A route that earned page breaks marks both break kinds as seen. Kinds added this way
        // with no judged checks raise the capability count but add nothing to the confirmed count
        // or to progress.
        if (proof.PageBreaks && !pending) {
            boundarySeen.Add(true);
            boundarySeen.Add(false);
        }
        // A break kind is confirmed only when its judged tally passes the 5-answer, 80% test and
        // it has at least BoundaryQuorum.Support distinct supporting pages. Pending gives zero.
        var breakJudged = !pending
            ? boundarySeen.Count(verifiedStart =>
            {
                var proof = boundaryChecked.GetValueOrDefault(verifiedStart);
                var supporting = boundarySupport.GetValueOrDefault(verifiedStart)?.Count ?? 0;
                return proof.Judged >= LearningProofsPerRule && proof.Right * 10 >= proof.Judged * 8 &&
                       BoundaryQuorum.Adopted(supporting);
            }) : 0;
        // Breaks form one task whose capability count is the number of seen kinds, at least 1.
        // Progress averages right/judged × support/Support over seen kinds, clamped to 1. Example:
        // 4 right of 5 with 2 supporting pages gives 0.8 × 2 / 4 = 0.4.
        areas.Add(new LearningCapabilityArea("Document breaks", 10, 1, Math.Max(1, boundarySeen.Count),
            breakJudged, boundarySeen.Count == 0 ? 0 :
                boundarySeen.Average(verifiedStart =>
                {
                    var proof = boundaryChecked.GetValueOrDefault(verifiedStart);
                    return proof.Judged == 0 ? 0
                        : Math.Clamp((double)proof.Right / proof.Judged *
                                     (double)(boundarySupport.GetValueOrDefault(verifiedStart)?.Count ?? 0) /
                                     BoundaryQuorum.Support, 0, 1);
                })));
        return MeasureLearningCapability(areas, pending ? "checking" : "settled");

        // A scope's type: its one distinct confirmed category, or its own type when it has none.
        // A repeated scope id, conflicting categories or an unconfigured type give "".
        string ScopeTypeOf(LayoutSnapshotEntry scope, HashSet<string> types)
        {
            // Checked before categories, so a repeated id gets the empty type even when its
            // categories agree.
            if (duplicateScopeIds.Contains(scope.Id)) return "";
            var categories = scope.Confirmed.Where(category => !string.IsNullOrWhiteSpace(category))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Categories differing only in case collapse into one. ["Invoice","invoice"] gives
            // "Invoice"; ["Invoice","Receipt"] gives null and then "".
            var type = categories.Count == 1 ? categories[0] : categories.Count == 0 ? scope.DocumentType : null;
            return type is null || !types.Contains(type) ? "" : type;
        }

        // One area: each distinct task counts its type's scopes (at least one), the validated
        // ones, and its progress averaged over the scopes; a route proof stands in for a type
        // that no scope has.
        void Add(string area, int weight, IEnumerable<(string Type, string Field)> tasks,
            Func<LayoutSnapshotEntry, string, bool> validated, Func<LayoutSnapshotEntry, string, int> support,
            Func<LayoutSnapshotEntry, string, bool> ready, Func<string, string, bool> routeEarned)
        {
            // Duplicate tasks are removed before counting, so each task weighs once in the
            // average.
            List<(string Type, string Field)> work = [.. tasks.Distinct()];
            // An area with no tasks is not added to the report.
            if (work.Count == 0) return;
            int capabilities = 0, confirmedCapabilities = 0;
            double measuredProgress = 0;
            foreach (var task in work)
            {
                // Scopes match a task by type case-insensitively. The empty-type task gathers
                // every scope whose type resolved to "".
                List<LayoutSnapshotEntry> selected = [.. scopes.Where(item => scopeTypes[item.Id].Equals(task.Type, StringComparison.OrdinalIgnoreCase))];
                // Pending zeroes the validated count only; the progress line below still calls
                // validated directly.
                var quality = pending ? 0 : selected.Count(item => validated(item, task.Field));
                var routeProved = selected.Count == 0 && !pending && task.Type != "" && routeEarned(task.Type, task.Field);
                // A task with no matching scope still counts as one capability, so it lowers the
                // share of confirmed ones.
                capabilities += Math.Max(1, selected.Count);
                confirmedCapabilities += quality + (routeProved ? 1 : 0);
                // Each selected scope's progress comes from CapabilitySkillProgress. With no
                // scopes, TaskCoverage gives 1 when a route earned the task and 0 otherwise.
                measuredProgress += TaskCoverage([.. selected.Select(item => CapabilitySkillProgress(
                    support(item, task.Field), ready(item, task.Field), validated(item, task.Field)))], routeProved);
            }
            // Area progress is the mean of task progress. For example, tasks scoring 1.0 and 0.25
            // give 0.625.
            areas.Add(new(area, weight, work.Count, capabilities, confirmedCapabilities, measuredProgress / work.Count));
        }
    }

    /// <summary>Judged checks a learned scope or break kind needs before it counts as proved.</summary>
    private const int LearningProofsPerRule = 5;

    /// <summary>Distinct supporting pages a kind of page break needs before it counts.</summary>
    private static class BoundaryQuorum
    {
        /// <summary>
        /// Also the divisor for break progress, so four supporting pages give a full support
        /// factor.
        /// </summary>
        internal const int Support = 4;

        internal static bool Adopted(int supporting) => supporting >= Support;
    }
    /// <summary>
    ///     Folds an earned case route into the document types, upper-cased field names and page-break flag it
    ///     proves, with a claim key built from those sets. No route proves nothing.
    /// </summary>
    internal static CapabilityRouteProof RouteProof(CaseRouteEarned? earned) {
        // A null route yields empty sets, no breaks and the fixed claim "no-route".
        if (earned == null)
            return new CapabilityRouteProof(new HashSet<string>(), new HashSet<string>(), false, "no-route");
        // Types that differ only in case collapse to the first one seen.
        var types = earned.Types.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Judge names join the field names, and all are upper-cased to match the upper-cased field
        // keys used when measuring.
        var fields = earned.Fields.Concat(earned.Judges).Select(name => name.ToUpperInvariant())
            .ToHashSet(StringComparer.Ordinal);
        // Example: types {Receipt, invoice}, field TOTAL and breaks true give
        // "types:invoice,Receipt|fields:TOTAL|breaks:True".
        return new CapabilityRouteProof(types, fields, earned.PageBreaks,
            // Sorted so that equal sets always give the same claim.
            $"types:{string.Join(',', types.Order(StringComparer.OrdinalIgnoreCase))}|fields:" +
            $"{string.Join(',', fields.Order(StringComparer.Ordinal))}" +
            $"|breaks:{earned.PageBreaks}");
    }
    /// <summary>
    ///     Averages the scope progress. With no scope counters at all, a case earned without scope counts as
    ///     complete and any other case earns zero.
    /// </summary>
    internal static double TaskCoverage(IReadOnlyList<double> scopeProgress, bool earnedWithoutScope) =>
        scopeProgress.Count > 0 ? scopeProgress.Average() : earnedWithoutScope ? 1 : 0;
    /// <summary>
    ///     A validated skill is complete; a ready skill with at least two supporting documents holds the settled
    ///     share; otherwise up to a quarter grows with the supporting documents, full at three.
    /// </summary>
    internal static double CapabilitySkillProgress(int supportingDocuments, bool ready,
        bool validated) => validated ? 1.0
        : ready && supportingDocuments >= 2 ? 0.75 : 0.25 * Math.Clamp(supportingDocuments / 3.0, 0, 1);
}
