/*
 * Builds the per-job learned-layout summary that status and setup views read. ReadLearnedLayouts
 * runs all its queries inside one read transaction. A cache row yields an index key and
 * completeness flags, document and line-item sources show how often each layout was used, and the
 * field, table and numeric map tables show which maps exist. The stored summary is then fetched
 * through _learnedLayoutsForStatus under that key, overlaid with the fresh counts and per-layout
 * usage, and finished by WithLayoutNames. PublishedLayoutMembers supplies the documents that teach
 * a published layout, cached per job, and LayoutTypeOf picks a layout's type from its recorded
 * kinds.
 */
using ZaldaRen.SemanticReader;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Returns the document ids that belong to any published teaching layout for the job, as one
    /// ordinal set. The set is rebuilt only when the layouts object returned for the job differs by
    /// reference from the one cached with it, so an unchanged publication reuses the earlier set.
    /// </summary>
    private HashSet<string> PublishedLayoutMembers(string jobId)
    {
        var layouts = PublishedTeachingLayoutsUnderReadGate(jobId);
        lock (_publishedLayoutMembers)
        {
            // The lock covers only the dictionary lookup and store, and the set itself is built
            // outside it.
            if (_publishedLayoutMembers.TryGetValue(jobId, out var cached) && ReferenceEquals(cached.Item1, layouts))
                return cached.Item2;
        }
        // A null layouts list yields an empty set, and a layout with null Members contributes
        // nothing.
        var members = new HashSet<string>(layouts?.SelectMany(layout => (IEnumerable<string>?)layout.Members ?? new List<string>()) ?? Array.Empty<string>(), StringComparer.Ordinal);
        // Stores the layouts instance alongside the set so the reference check above can tell when
        // the publication has changed.
        lock (_publishedLayoutMembers) _publishedLayoutMembers[jobId] = (layouts, members);
        return members;
    }

    /// <summary>
    /// Assembles the learned-layout summary for one job, and forSetup is only passed through to
    /// WithLayoutNames. With no layout_index_cache row for the job, the status cache entry is
    /// dropped and an all-zero summary carrying only the observed use is returned.
    /// </summary>
    private LearnedLayouts ReadLearnedLayouts(string jobId, bool forSetup)
    {
        int documentsSeen = 0;
        string? indexKey = null;
        bool cacheComplete = true;
        int heldUntruthful = 0;
        var recognisedFromLayout = new Dictionary<string, int>(StringComparer.Ordinal);
        var documentTypes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var fullTableUse = new Dictionary<string, (int Documents, int Rows)>(StringComparer.Ordinal);
        var numericTableUse = new Dictionary<string, (int Documents, int Rows)>(StringComparer.Ordinal);
        var numericDescriptionUse = new Dictionary<string, (int Documents, int Rows)>(StringComparer.Ordinal);
        var currentFieldMaps = new Dictionary<string, (int Fields, int BuiltFrom)>(StringComparer.Ordinal);
        var currentTableMaps = new Dictionary<string, int>(StringComparer.Ordinal);
        // Holds state.generation when a state row exists, and without one no dedicated table
        // availability is added.
        long? membershipState = null;
        var currentNumericTableMaps = new Dictionary<string, int>(StringComparer.Ordinal);
        // Every count, map and coverage query below is read while this one read transaction is
        // held.
        using (var tx = EnterRead())
        {
            using (var cacheCommand = _readConnection.CreateCommand())
            {
                // The first column is the index key, and it changes whenever the confirmations
                // key, build time, either membership generation or the last error changes.
                // COALESCE keeps the concatenation from turning NULL when no state row joins.
                cacheCommand.CommandText =
                    @"SELECT cache.confirmations_key || ':' || cache.built_at || ':'
       || COALESCE(state.membership_requested_generation, 0) || ':'
       || COALESCE(state.membership_published_generation, 0) || ':'
       || COALESCE(state.last_error, ''),
       (SELECT COUNT(*) FROM batch_documents WHERE job_id = $jobId),
       COALESCE(state.membership_requested_generation, 0),
       COALESCE(state.membership_published_generation, 0),
       state.last_error, state.generation
FROM layout_index_cache AS cache
LEFT JOIN layout_learning_state AS state ON state.job_id = cache.job_id
WHERE cache.job_id = $jobId;";
                cacheCommand.Parameters.AddWithValue("$jobId", jobId);
                using var cacheReader = cacheCommand.ExecuteReader();
                if (cacheReader.Read())
                {
                    indexKey = cacheReader.GetString(0);
                    documentsSeen = cacheReader.GetInt32(1);
                    // The cache counts as complete only when the published membership generation
                    // has caught up with the requested one and no error is recorded. For example,
                    // requested 5 and published 4 leaves it incomplete. Without a state row both
                    // read as 0 and last_error is null, so it is complete.
                    cacheComplete = cacheReader.GetInt64(2) <= cacheReader.GetInt64(3) && cacheReader.IsDBNull(4);
                    membershipState = cacheReader.IsDBNull(5) ? null : cacheReader.GetInt64(5);
                }
            }
            using (var sourceCommand = _readConnection.CreateCommand())
            {
                // Counts documents per layout source and document type, where a source is "layout
                // " followed by a layout id. The source comes from the document_type_source
                // column, or from documentTypeSource inside valid document JSON only when that
                // column is null, so the two halves never match the same row.
                sourceCommand.CommandText =
                    @"SELECT source, document_type, COUNT(*) FROM (
    SELECT document_type_source AS source, document_type
    FROM batch_documents
    WHERE job_id = $jobId
      AND document_type_source GLOB 'layout *'
    UNION ALL
    SELECT json_extract(document_json, '$.documentTypeSource') AS source, document_type
    FROM batch_documents
    WHERE job_id = $jobId
      AND document_type_source IS NULL
      AND json_valid(document_json)
      AND json_type(document_json, '$.documentTypeSource') = 'text'
)
WHERE source GLOB 'layout *'
GROUP BY source, document_type;";
                sourceCommand.Parameters.AddWithValue("$jobId", jobId);
                using var sourceReader = sourceCommand.ExecuteReader();
                while (sourceReader.Read())
                {
                    var source = sourceReader.GetString(0);
                    var documentType = sourceReader.GetString(1);
                    var documents = sourceReader.GetInt32(2);
                    // Sums rather than assigns, since one source can appear once per document
                    // type. documentTypes ignores case, so "Invoice" and "invoice" rows merge.
                    recognisedFromLayout[source] = recognisedFromLayout.GetValueOrDefault(source) + documents;
                    documentTypes[documentType] = documentTypes.GetValueOrDefault(documentType) + documents;
                }
            }
            using (var sourceCommand = _readConnection.CreateCommand())
            {
                // Counts, for each line-item source with a layout-table, layout-numeric or
                // layout-numeric-descriptions prefix, how many distinct documents and how many
                // line items used it. Invalid document JSON is swapped for an empty lineItems
                // array so json_each yields no rows for it.
                sourceCommand.CommandText =
                    @"WITH rows AS (
    SELECT documents.document_id,
           json_extract(items.value, '$.source') AS source
    FROM batch_documents AS documents,
         json_each(
             CASE WHEN json_valid(documents.document_json)
                  THEN documents.document_json
                  ELSE '{""lineItems"":[]}' END,
             '$.lineItems') AS items
    WHERE documents.job_id = $jobId
      AND json_type(items.value, '$.source') = 'text'
)
SELECT source, COUNT(DISTINCT document_id), COUNT(*)
FROM rows
WHERE source GLOB 'layout-table:*'
   OR source GLOB 'layout-numeric:*'
   OR source GLOB 'layout-numeric-descriptions:*'
GROUP BY source;";
                sourceCommand.Parameters.AddWithValue("$jobId", jobId);
                using var sourceReader = sourceCommand.ExecuteReader();
                while (sourceReader.Read())
                {
                    var source = sourceReader.GetString(0);
                    var use = (Documents: sourceReader.GetInt32(1), Rows: sourceReader.GetInt32(2));
                    // The prefix is stripped so each dictionary is keyed by the bare layout id,
                    // which is matched against layout.Id below.
                    if (source.StartsWith("layout-table:", StringComparison.Ordinal))
                        fullTableUse[source["layout-table:".Length..]] = use;
                    else if (source.StartsWith("layout-numeric-descriptions:", StringComparison.Ordinal))
                        numericDescriptionUse[source["layout-numeric-descriptions:".Length..]] = use;
                    else if (source.StartsWith("layout-numeric:", StringComparison.Ordinal))
                        numericTableUse[source["layout-numeric:".Length..]] = use;
                }
                using var mapCommand = _readConnection.CreateCommand();
                // Counts field maps across the job's own and inherited tables together. Fields is
                // the total row count per layout, and BuiltFrom is the largest built_from among
                // those rows.
                mapCommand.CommandText =
                    @"SELECT layout_id, COUNT(*), MAX(built_from) FROM (
    SELECT layout_id, built_from FROM layout_field_maps WHERE job_id = $jobId
    UNION ALL
    SELECT layout_id, built_from FROM inherited_layout_field_maps WHERE job_id = $jobId
) GROUP BY layout_id;";
                mapCommand.Parameters.AddWithValue("$jobId", jobId);
                using (var mapReader = mapCommand.ExecuteReader())
                {
                    while (mapReader.Read())
                        currentFieldMaps[mapReader.GetString(0)] = (
                            Fields: mapReader.GetInt32(1), BuiltFrom: mapReader.GetInt32(2));
                }
                using var tableMapCommand = _readConnection.CreateCommand();
                // Only table maps whose renderer_version matches the expected value are counted.
                // The base is $renderer without a description separator or $separatorRenderer with
                // one, plus 4000 when header variants are stored. For example, a map with no
                // separator but with header variants must have version 4003 to count.
                tableMapCommand.CommandText =
                    @"SELECT layout_id, MAX(built_from) FROM (
    SELECT layout_id, built_from FROM layout_table_maps
    WHERE job_id = $jobId AND renderer_version = (CASE WHEN description_separator IS NULL THEN $renderer ELSE $separatorRenderer END + CASE WHEN header_variants IS NULL THEN 0 ELSE 4000 END)
    UNION ALL
    SELECT layout_id, built_from FROM inherited_layout_table_maps
    WHERE job_id = $jobId AND renderer_version = (CASE WHEN description_separator IS NULL THEN $renderer ELSE $separatorRenderer END + CASE WHEN header_variants IS NULL THEN 0 ELSE 4000 END)
) GROUP BY layout_id;";
                tableMapCommand.Parameters.AddWithValue("$jobId", jobId);
                tableMapCommand.Parameters.AddWithValue("$renderer", 3);
                tableMapCommand.Parameters.AddWithValue("$separatorRenderer", LayoutTableMapper.RendererVersionFor('—', false));
                using (var mapReader = tableMapCommand.ExecuteReader())
                {
                    while (mapReader.Read())
                        currentTableMaps[mapReader.GetString(0)] = mapReader.GetInt32(1);
                }
                // When a membership generation is known, AddDedicatedTableAvailability receives it
                // together with currentTableMaps before numeric maps are read.
                if (membershipState is { } dedicatedMembershipFacts)
                    AddDedicatedTableAvailability(jobId, dedicatedMembershipFacts, currentTableMaps);

                using var numericCommand = _readConnection.CreateCommand();
                // Numeric table maps count when their renderer_version is one of the three values
                // bound below. The query takes the largest built_from_documents per layout across
                // own and inherited maps.
                numericCommand.CommandText =
                    @"SELECT layout_id, MAX(built_from_documents) FROM (
    SELECT layout_id, built_from_documents FROM layout_numeric_table_maps
    WHERE job_id = $jobId AND renderer_version IN ($renderer, $spatialRenderer, $compactRenderer)
    UNION ALL
    SELECT layout_id, built_from_documents FROM inherited_layout_numeric_table_maps
    WHERE job_id = $jobId AND renderer_version IN ($renderer, $spatialRenderer, $compactRenderer)
) GROUP BY layout_id;";
                numericCommand.Parameters.AddWithValue("$jobId", jobId);
                numericCommand.Parameters.AddWithValue("$renderer", 1);
                numericCommand.Parameters.AddWithValue("$spatialRenderer", 1003);
                numericCommand.Parameters.AddWithValue("$compactRenderer", 2);
                using var numericReader = numericCommand.ExecuteReader();
                while (numericReader.Read())
                    currentNumericTableMaps[numericReader.GetString(0)] = numericReader.GetInt32(1);
            }
            // Counts confirmed documents that are in no published teaching layout, and these are
            // reported as held.
            var teaching = PublishedLayoutMembers(jobId);
            using var coverageCommand = _readConnection.CreateCommand();
            // A document qualifies when its type is verified and non-empty, it passes the
            // TeachesType condition, and it has no recorded document-type retirement.
            coverageCommand.CommandText =
                "SELECT d.document_id FROM batch_documents d\n" +
                "WHERE d.job_id = $jobId AND d.document_type_verified = 1 AND d.document_type <> ''\n" +
                "  AND " + TeachesType("d", "$jobId") + "\n" +
                "  AND NOT EXISTS (SELECT 1 FROM learning_retired_observations r\n" +
                "      WHERE r.job_id = d.job_id AND r.document_id = d.document_id AND r.scope = 'document-type');";
            coverageCommand.Parameters.AddWithValue("$jobId", jobId);
            using var coverageReader = coverageCommand.ExecuteReader();
            heldUntruthful = 0;
            while (coverageReader.Read())
                if (!teaching.Contains(coverageReader.GetString(0)))
                    heldUntruthful++;
        }

        // Uses only the total rows of full-table use here, and per-layout use is applied to each
        // layout below.
        var observedUse = new LearningLayoutObservedUse(
            1, documentTypes,
            fullTableUse.Values.Sum(use => use.Rows));
        // This empty summary is both the result when no cache row exists and the fallback handed
        // to ReadCurrent.
        var current = new LearnedLayouts(0, 0, 0, 0, Array.Empty<LearnedLayoutSummary>(), 0, null,
            observedUse, null, null, null, false);
        if (indexKey is null)
        {
            _learnedLayoutsForStatus.Remove(jobId);
            return current;
        }
        // ReadCurrent receives the index key and a callback that summarizes the stored layout
        // index. When answered is false, the result is marked SummaryPending.
        var (answer, answered) = _learnedLayoutsForStatus.ReadCurrent(
            jobId, indexKey, current, () => SummarizeStoredLayoutIndex(jobId));
        bool historyCurrent = answered;
        // Fresh counts replace those in the stored summary. Held documents are reported only while
        // the cache is complete. For example, a complete cache with 3 held documents gives
        // ConfirmedHeld 3 and the plural message, while an incomplete cache gives 0 and no reason.
        var selected = answer with
        {
            DocumentsSeen = documentsSeen,
            ObservedUse = observedUse,
            SummaryPending = !historyCurrent,
            ConfirmedHeld = cacheComplete ? heldUntruthful : 0,
            ConfirmedHoldReason = !cacheComplete || heldUntruthful == 0
                ? null
                : heldUntruthful == 1
                    ? $"1 confirmed document has no matching example yet. {EngineText.ProductName} " +
                        "will keep reading it fully until another matching example arrives."
                    : $"{heldUntruthful} confirmed documents don't have enough matching examples yet. " +
                        $"{EngineText.ProductName} will keep reading them fully for now.",
        };
        // Each top layout gets its share of all documents seen, so 12 of 48 gives 0.25, and zero
        // documents seen gives 0 instead of dividing by zero. A layout with no field map reads 0
        // fields, while missing table or numeric maps stay null so they differ from a map built
        // from 0 documents. Recognition is looked up under "layout " plus the id, the same form
        // the source query matched.
        var all = selected with
        {
            Top = selected.Top.Select(layout => layout with
            {
                Share = documentsSeen == 0 ? 0 : (double)layout.Documents / documentsSeen,
                RecognisedFromLayout = recognisedFromLayout.GetValueOrDefault("layout " + layout.Id),
                FieldMapCount = currentFieldMaps.GetValueOrDefault(layout.Id).Fields,
                FieldMapBuiltFrom = currentFieldMaps.GetValueOrDefault(layout.Id).BuiltFrom,
                TableMapBuiltFrom = currentTableMaps.TryGetValue(layout.Id, out var tableBuiltFrom)
                    ? tableBuiltFrom : null,
                NumericTableMapBuiltFrom = currentNumericTableMaps.TryGetValue(layout.Id, out var numericBuiltFrom)
                    ? numericBuiltFrom : null,
                FullTableMapUsedDocuments = fullTableUse.GetValueOrDefault(layout.Id).Documents,
                FullTableMapUsedRows = fullTableUse.GetValueOrDefault(layout.Id).Rows,
                NumericTableMapUsedDocuments = numericTableUse.GetValueOrDefault(layout.Id).Documents,
                NumericTableMapUsedRows = numericTableUse.GetValueOrDefault(layout.Id).Rows,
                NumericDescriptionRouteUsedDocuments = numericDescriptionUse.GetValueOrDefault(layout.Id).Documents,
                NumericDescriptionRouteUsedRows = numericDescriptionUse.GetValueOrDefault(layout.Id).Rows
            }).ToList()
        };
        // Names are resolved last, on the fully merged summary.
        return WithLayoutNames(jobId, all, forSetup);
    }

    /// <summary>
    /// A layout can answer a type question only when at least two kinds are recorded and all of them
    /// agree, ignoring case.
    /// </summary>
    private static bool CanAnswerType(IReadOnlyList<string> kinds) =>
        kinds.Count >= 2 && kinds.Distinct(StringComparer.OrdinalIgnoreCase).Count() == 1;

    /// <summary>
    /// Returns the single kind a layout agrees on, or its stored DocumentType otherwise. Blank
    /// confirmed kinds are dropped, but LostTo entries are kept as they are. For example, Confirmed
    /// ["Invoice"] with LostTo ["invoice"] gives "Invoice", while Confirmed ["Invoice"] alone is
    /// only one kind and falls back to DocumentType.
    /// </summary>
    private static string LayoutTypeOf(LayoutSnapshotEntry entry)
    {
        var kinds = new List<string>(); kinds.AddRange(entry.Confirmed.Where(kind => !string.IsNullOrWhiteSpace(kind))); kinds.AddRange(entry.LostTo ?? new List<string>());
        return CanAnswerType(kinds) ? kinds[0] : entry.DocumentType;
    }
}
