/*
 * Exports a job's learned state into a portable template and, on import, writes the carried
 * learning-table rows back under a job. ExportLearned reads layouts, boundary profiles, field and
 * table maps, rules, reader models and other learned data, packs them into one JobTemplateLearned,
 * and adds human-readable notes on what was left behind. ReadLearnedRowsForTemplate dumps each
 * carried table as text rows for that package, and WriteInheritedLearnedRows inserts them on the
 * receiving side. Every path shares the "Inherited from a job setup file: " summary prefix:
 * writing adds it, OwnLessonKeys treats rows without it as local evidence, and InheritedLessonKeys
 * finds keys whose newest row carries it.
 */
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Returns a null Learned part when every gathered collection is empty and no case route is
    /// declared; the notes are returned either way.
    /// </summary>
    private (JobTemplateLearned Learned, JobTemplates.ExportNotes Notes) ExportLearned(string jobId, JobDefinition job)
    {
        // The MembershipDue and MapsDue flags read here decide below whether layouts and maps are
        // exported at all.
        var learningState = ReadLayoutLearningStateUnlocked(jobId);
        // A boundary opening's copy-key label is kept only when the profile starts solely on
        // openings; otherwise null is exported in its place.
        var boundaries = (job.BoundaryOpeningProfiles ?? [])
            .Select(profile => new JobTemplateBoundaryOpening(
                profile.OpeningTerms,
                profile.SupportCount,
                profile.StartsOnlyOnOpenings,
                profile.StartsOnlyOnOpenings ? profile.CopyKeyLabel : null,
                profile.PrintedStart))
            .ToList();
        var boundaryContinuations = (job.BoundaryContinuationProfiles ?? [])
            .Select(profile => new JobTemplateBoundaryContinuation(
                profile.ContinuationTerms,
                profile.SupportCount,
                profile.Pair is null ? null : new JobTemplateBoundaryPair(profile.Pair.PageTerms, profile.Pair.PrecededByTerms))).ToList();
        // While membership is due, neither the stored nor the inherited index is read, so no
        // layouts are exported.
        var storedIndex = learningState.MembershipDue ? null : LoadLayoutIndexCache(jobId, LayoutIndexParts.Full)?.Snapshot;
        var inheritedIndex = learningState.MembershipDue ? null : InheritedLayoutsOf(jobId);
        // A stored index is combined with the inherited layouts; with only inherited layouts, a
        // snapshot is built from their entries and ink; with neither, nothing is exported.
        var learnedIndex = storedIndex is not null ? WithInherited(storedIndex, inheritedIndex)
            : inheritedIndex is not null ? new DocumentStore.LayoutIndexSnapshot(inheritedIndex.Entries, inheritedIndex.Ink) : null;
        // With no index, an empty ordinal map is used, so the map remapping below has no
        // taken-over ids to apply.
        var takenOverIds = learnedIndex?.TakenOver ?? new Dictionary<string, string>(StringComparer.Ordinal);
        var layouts = new List<JobTemplateLayout>();
        var contested = 0;
        var unnamed = 0;
        var mixedIds = new HashSet<string>(StringComparer.Ordinal);
        if (learnedIndex is not null)
        {
            foreach (var entry in learnedIndex.Layouts)
            {
                var ink = learnedIndex.Ink;
                // The kinds the library says this shape belongs to stand for the group: a doubt
                // about siblings that are already of one kind proves nothing, while two different
                // kinds confirmed on different pages prove the shape carries more than one.
                var labels = entry.Confirmed.Where(type => !string.IsNullOrEmpty(type)).ToList();
                // Layouts with no non-empty confirmed type are counted for the notes and left out
                // entirely.
                if (labels.Count == 0)
                {
                    unnamed++; // never confirmed
                    continue;
                }

                // Example: Confirmed ["Invoice"] with LostTo ["invoice"] gives one distinct label
                // case-insensitively and is not contested; Confirmed ["Invoice"] with LostTo
                // ["Receipt"] is contested.
                labels.AddRange(entry.LostTo ?? []);
                var contestedHere = labels.Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1;
                if (contestedHere)
                {
                    contested++;
                    mixedIds.Add(entry.Id);
                    // It still travels, but without its rules.
                }

                // Contested layouts are still added here; only their maps are dropped, because
                // mixedIds keeps them out of the carried set. Ink grids are looked up by layout
                // id, and an empty list is used when none exist.
                layouts.Add(new JobTemplateLayout(
                    entry.Id,
                    entry.DocumentType,
                    [.. entry.Confirmed, .. entry.LostTo ?? []],
                    [.. entry.Marks.Select(marks => marks)],
                    entry.Family,
                    entry.Separating,
                    entry.Distinguishing,
                    entry.HasContrast,
                    ink.TryGetValue(entry.Id, out var grids) ? [.. grids.Select(grid => grid)] : []));
            }
        }

        // A shape the learning has carried to another constellation is carried for real: the
        // rules that name its fields follow.
        var carried = new HashSet<string>(
            layouts.Select(layout => layout.Id).Where(id => !mixedIds.Contains(id)), StringComparer.Ordinal);
        // Maps are read only when neither flag is due. Accessors for LayoutId and for rewriting it
        // are passed along with takenOverIds. The results are then filtered to carried layouts,
        // which are the exported layouts that are not contested.
        var fieldMaps = !learningState.MembershipDue && !learningState.MapsDue
            ? TemplateMapsWithTakenOver(ReadLayoutFieldMapsForTemplate(jobId), takenOverIds, map => map.LayoutId, (map, id) => map with { LayoutId = id }, map => map.FieldName)
                .Where(map => carried.Contains(map.LayoutId)).ToList()
            : new List<JobTemplateFieldMap>();
        // Table maps pass an empty-string key where field maps pass FieldName.
        var tableMaps = !learningState.MembershipDue && !learningState.MapsDue
            ? TemplateMapsWithTakenOver(ReadLayoutTableMapsForTemplate(jobId), takenOverIds, static map => map.LayoutId, (map, id) => map with { LayoutId = id }, static _ => "")
                .Where(map => carried.Contains(map.LayoutId)).ToList()
            : new List<JobTemplateTableMap>();
        var numericTableMaps = !learningState.MembershipDue && !learningState.MapsDue
            ? TemplateMapsWithTakenOver(ReadLayoutNumericTableMapsForTemplate(jobId), takenOverIds, static map => map.LayoutId, (map, id) => map with { LayoutId = id }, static _ => "")
                .Where(map => carried.Contains(map.LayoutId)).ToList()
            : new List<JobTemplateNumericTableMap>();
        // The notes are plain sentences and are returned next to the package rather than inside
        // it.
        var notes = new List<string>();
        if (unnamed > 0)
        {
            notes.Add($"{unnamed} learned {(unnamed == 1 ? "pattern has" : "patterns have")} no confirmed document yet, so {(unnamed == 1 ? "it stays" : "they stay")} behind; the receiving workstation learns its own.");
        }

        if (contested > 0)
        {
            // The denominator is layouts.Count, which includes contested layouts but not unnamed
            // ones. Example: three confirmed layouts, one of them contested, plus two unconfirmed
            // layouts gives "1 of 3".
            notes.Add($"{contested} of {layouts.Count} learned patterns hold documents of more than one kind, so they travel without "
                + $"their rules. A pattern like that cannot say what kind a document is; it still recognises its own pages, so they are asked about rather "
                + $"than claimed by a neighbour.");
        }

        // MembershipDue takes precedence, so only one of the two pending-learning notes is ever
        // added.
        if (learningState.MembershipDue)
        {
            notes.Add("Recent confirmations are still being incorporated, so learned patterns and their rules were left out of this job setup. Export again after learning finishes.");
        }
        else if (learningState.MapsDue)
        {
            notes.Add("Recent confirmations are still being incorporated, so learned field and table rules were left out of this job setup. The learned patterns and job settings are included.");
        }

        // The adopted field and table rules have the layout references in their RulesJson passed
        // through ServedRuleLayouts against this layout set.
        var fieldRuleLayoutsCarried = RuleLayoutsCarriedFor(learnedIndex, layouts, mixedIds);
        var fieldRules = ReadAdoptedFieldRulesForTemplate(jobId, job)
            .Select(set => set with { RulesJson = ServedRuleLayouts(set.RulesJson, fieldRuleLayoutsCarried) })
            .ToList();
        var tableRules = ReadAdoptedTableRulesForTemplate(jobId, job)
            .Select(set => set with { RulesJson = ServedRuleLayouts(set.RulesJson, fieldRuleLayoutsCarried) })
            .ToList();
        var (readerModels, facts) = ReadLayoutReaderModelsForTemplate(jobId, job);
        var (fastRecords, confirmedShapes) = ReadFastReaderRecordForTemplate(job);
        // Unlike carried, servedIds includes contested layouts, so choice fields may still refer
        // to them.
        var servedIds = layouts.Select(layout => layout.Id).ToHashSet(StringComparer.Ordinal);
        var choiceFields = ReadChoiceFieldsForTemplate(jobId, job, servedIds);
        // The comparison counts are read for the job with a null first argument and copied field
        // by field into template records.
        var comparison = ReaderComparisonFor(null, job).ToCounts()
            .Select(count => new JobTemplateReaderComparison(
                count.DocumentType, count.Field, count.Documents,
                count.HeavyRight, count.HeavyWrong, count.LayoutRight, count.LayoutWrong,
                count.LayoutOnlyRight, count.HeavyOnlyRight))
            .ToList();
        var junkShapes = ReadJunkShapesForTemplate(jobId);
        var caseRouteDeclared = CaseRouteForTemplate(jobId);
        var learnedRows = ReadLearnedRowsForTemplate(jobId);
        // Optional collections that are empty are passed as null rather than as empty lists.
        var learned = layouts.Count == 0 && fieldMaps.Count == 0 && tableMaps.Count == 0
            && numericTableMaps.Count == 0 && boundaries.Count == 0 && boundaryContinuations.Count == 0 && fieldRules.Count == 0
            && tableRules.Count == 0 && readerModels.Count == 0 && fastRecords.Count == 0
            && confirmedShapes.Count == 0 && choiceFields.Count == 0 && comparison.Count == 0
            && junkShapes.Count == 0 && caseRouteDeclared is null && learnedRows.Count == 0
            ? null
            : new JobTemplateLearned(
                layouts, fieldMaps, tableMaps, boundaries, boundaryContinuations, numericTableMaps, fieldRules, tableRules,
                readerModels.Count == 0 ? null : readerModels, fastRecords.Count == 0 ? null : fastRecords,
                confirmedShapes.Count == 0 ? null : confirmedShapes, choiceFields.Count == 0 ? null : choiceFields,
                comparison.Count == 0 ? null : comparison, junkShapes.Count == 0 ? null : junkShapes,
                caseRouteDeclared?.Row, learnedRows.Count == 0 ? null : learnedRows);
        // The contested count, reader-model facts and case-route bytes are returned in the notes,
        // not in the package.
        return (learned, new JobTemplates.ExportNotes(contested, notes, facts, caseRouteDeclared?.Bytes));
    }

    /// <summary>The natural keys to treat as already present for one append-only import: a row
    /// already carrying the inherited label is a repeat of an earlier import, and that must stay
    /// skippable; rows this workstation learned itself are NOT, because they are independent
    /// evidence arriving by their natural key, and comparing only their natural key means none of
    /// them reach the table.</summary>
    internal static HashSet<(string First, string Second)> InheritedLessonKeys(
        SqliteConnection connection, SqliteTransaction? transaction,
        string table, string first, string second, string jobId)
    {
        // The transaction may be null, in which case the command runs without one.
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // A (first, second) pair is returned only when its newest adopted_at row carries the
        // inherited prefix. Example: a pair first imported with the prefix and later adopted
        // locally without it is not returned, so later local rows are not treated as repeats. The
        // table and column names are placed straight into the SQL text.
        command.CommandText = $"SELECT t.{first}, t.{second} FROM {table} t\n" +
            $"WHERE t.job_id=$job AND substr(t.summary, 1, length($prefix))=$prefix\n" +
            $"  AND t.adopted_at=(SELECT MAX(n.adopted_at) FROM {table} n WHERE n.job_id=t.job_id AND n.{first}=t.{first} AND n.{second}=t.{second});";
        command.Parameters.AddWithValue("$job", jobId);
        // This must match the exact prefix that WriteInheritedLearnedRows adds to summaries.
        command.Parameters.AddWithValue("$prefix", "Inherited from a job setup file: ");
        using var reader = command.ExecuteReader();
        var keys = new HashSet<(string First, string Second)>();
        while (reader.Read())
        {
            keys.Add((reader.GetString(0), reader.GetString(1)));
        }

        return keys;
    }

    /// <summary>Each carried learning table, read back over the job's own rows: the column names
    /// from the cursor and the values as text, preserving NULLs.</summary>
    private List<JobTemplateLearnedRows> ReadLearnedRowsForTemplate(string jobId)
    {
        var tables = new List<JobTemplateLearnedRows>();
        // Only the table name and column list of each carried entry are used here.
        foreach (var (table, columns, _) in JobTemplates.CarriedLearnedTables)
        {
            using var command = _connection.CreateCommand();
            // Ordering by rowid keeps the rows in insertion order.
            command.CommandText = $"SELECT {string.Join(", ", columns)} FROM {table} WHERE job_id=$job ORDER BY rowid;";
            command.Parameters.AddWithValue("$job", jobId);
            using var reader = command.ExecuteReader();
            var rows = new List<IReadOnlyList<string?>>();
            while (reader.Read())
            {
                // Values are converted with the invariant culture, so numbers and dates read the
                // same on any workstation; database NULLs stay null instead of becoming empty
                // strings.
                rows.Add([.. Enumerable.Range(0, columns.Length).Select(i => reader.IsDBNull(i) ? (string?)null : Convert.ToString(reader.GetValue(i), System.Globalization.CultureInfo.InvariantCulture))]);
            }

            // Tables with no rows for the job are left out of the package.
            if (rows.Count > 0)
            {
                tables.Add(new JobTemplateLearnedRows(table, columns, rows));
            }
        }

        return tables;
    }

    /// <summary>Write carried learning tables' rows under a job. An exact repeat is skipped by
    /// the insert's conflict handling, each carried summary is labelled as inherited once, and,
    /// when asked to, a natural key this machine already recorded over its own evidence is kept
    /// rather than joined by a carried row.</summary>
    private int WriteInheritedLearnedRows(SqliteTransaction transaction, string jobId, JobTemplateLearned? learned, bool keepOwn = false)
    {
        var written = 0;
        // A null package or one without learned rows writes nothing and returns 0.
        foreach (var carried in learned?.LearnedRows ?? [])
        {
            (string Table, string[] Columns, IReadOnlyDictionary<string, string> Prefix) declared =
                JobTemplates.CarriedLearnedTables.FirstOrDefault(entry => entry.Source == carried.Table);
            // A carried table that this workstation does not declare is skipped; the default tuple
            // has a null Table.
            if (declared.Table is null)
            {
                continue;
            }

            // Each column is kept with its index in the carried row, so that carried columns not
            // declared locally are dropped.
            var kept = carried.Columns.Select((column, index) => (column, index)).Where(item => declared.Columns.Contains(item.column)).ToList();
            if (kept.Count == 0)
            {
                continue;
            }

            // The column order is job_id, then the kept columns, then the fixed prefix columns.
            // The parameters $v0 onward are added in that same order, which relies on Prefix.Keys
            // and Prefix.Values enumerating in matching order.
            var columns = kept.Select(item => item.column).Concat(declared.Prefix.Keys).Prepend("job_id").ToList();
            var key = JobTemplates.CarriedLessonKeys.GetValueOrDefault(declared.Table) ?? [];
            // A key column missing from the carried row gets index -1 and contributes an empty
            // string to the natural key.
            var keyAt = key.Select(column => carried.Columns.ToList().IndexOf(column)).ToArray();
            // A lesson this machine already recorded over its own evidence is kept rather than
            // written beside a carried one.
            var own = keepOwn
                ? OwnLessonKeys(transaction, jobId, declared.Table, key)
                : null;
            foreach (var values in carried.Rows)
            {
                // Key parts are joined with the 0x1F separator, matching char(31) in
                // OwnLessonKeys. Example: key (a, b) with values "x" and null gives "x\x1f".
                var natural = string.Join("\x1f", keyAt.Select(at => at >= 0 && at < values.Count ? values[at] ?? "" : ""));
                // The set of own keys is null unless keepOwn is set, so by default every row is
                // attempted.
                if (own?.Contains(natural) == true)
                {
                    continue;
                }

                using var command = _connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText =
                    $"INSERT OR IGNORE INTO {declared.Table}({string.Join(", ", columns)}) " +
                    $"VALUES({string.Join(", ", columns.Select((_, i) => "$v" + i.ToString()))});";
                command.Parameters.AddWithValue("$v0", jobId);
                var parameter = 1;
                foreach (var (column, index) in kept)
                {
                    var value = index < values.Count ? values[index] : null;
                    if (column == "summary")
                    {
                        // One label, not one per re-application.
                        value = value?.StartsWith("Inherited from a job setup file: ", StringComparison.Ordinal) == true
                            ? value
                            : "Inherited from a job setup file: " + value;
                    }

                    command.Parameters.AddWithValue("$v" + parameter++, (object?)value ?? DBNull.Value);
                }

                foreach (var fixedValue in declared.Prefix.Values)
                {
                    command.Parameters.AddWithValue("$v" + parameter++, fixedValue);
                }

                // INSERT OR IGNORE reports 0 rows on a conflict, so written counts only rows
                // actually inserted.
                written += command.ExecuteNonQuery();
            }
        }

        return written;
    }

    /// <summary>The natural keys this machine already recorded over its own evidence for one
    /// append-only table.</summary>
    private HashSet<string> OwnLessonKeys(SqliteTransaction transaction, string jobId, string table, string[] key)
    {
        using var own = _connection.CreateCommand();
        own.Transaction = transaction;
        // With no key columns, every row yields '', and the carried side also produces "". A
        // single local row therefore skips every carried row for that table.
        var naturalKey = key.Length == 0
            ? "''"
            : string.Join(" || char(31) || ", key.Select(column => $"COALESCE({column}, '')"));
        // Rows whose summary does not start with the prefix, including those with a NULL summary
        // through COALESCE, count as this machine's own evidence.
        own.CommandText = $"SELECT DISTINCT {naturalKey} FROM {table} WHERE job_id=$job AND substr(COALESCE(summary, ''), 1, length($prefix))<>$prefix;";
        own.Parameters.AddWithValue("$job", jobId);
        own.Parameters.AddWithValue("$prefix", "Inherited from a job setup file: ");
        using var reader = own.ExecuteReader();
        // Comparison is case-insensitive, so a carried key that differs from a local one only in
        // letter case is treated as already present.
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (reader.Read())
        {
            keys.Add(reader.GetString(0));
        }

        return keys;
    }
}
