/*
 * Summarizes what has been learned about a job's document layouts and exposes the learning
 * session's status and stop controls. The summary starts from the cached layout index, then runs
 * several SQLite reads under one read guard: membership freshness, field-map, table-map and
 * numeric-table-map counts, confirmed line items, and confirmed document types. After the guard is
 * released, it builds detailed summaries for the largest layouts, job-wide totals and per-layout
 * membership lists. The status methods hand off to `_learning` and attach layout data. A separate
 * check inside a transaction decides whether previously measured evidence still matches the stored
 * state.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Returns an all-zero result with no summaries when the cache yields no header or no snapshot.
    /// Otherwise every layout counts toward the totals, and only the largest layouts get a detailed
    /// summary.
    /// </summary>
    private LearnedLayouts SummarizeStoredLayoutIndex(string jobId)
    {
        // The list form is tried first. If any layout in it lacks Members, the full form is loaded
        // instead, and `fullRequested` makes the marks come from the snapshot rather than from a
        // separate query.
        var cached = LoadLayoutIndexCacheUnlocked(jobId, LayoutIndexParts.List);
        var fullRequested = false;
        if (cached?.Snapshot is { } listedIndex
            && listedIndex.Layouts.Any(entry => entry.Members == null))
        {
            cached = LoadLayoutIndexCacheUnlocked(jobId, LayoutIndexParts.Full);
            fullRequested = true;
        }
        var header = cached?.Header;
        var index = cached?.Snapshot;
        if (header == null || index == null)
            return new LearnedLayouts(0, 0, 0, 0, Array.Empty<LearnedLayoutSummary>(), 0);
        // Keyed by layout id: the number of field-map rows, own and inherited together, and their
        // highest built_from value.
        var inkTotals = new Dictionary<string, (int Documents, int Versions)>(StringComparer.Ordinal);
        var observedUse = new Dictionary<string, int>(StringComparer.Ordinal);
        var inheritedUse = new Dictionary<string, int>(StringComparer.Ordinal);
        var confirmedExceptions = new HashSet<string>(StringComparer.Ordinal);
        var confirmedTypes = new HashSet<string>(StringComparer.Ordinal);
        var confirmedTypeAssignments = new Dictionary<string, string?>(StringComparer.Ordinal);
        // Stays true when the job has no learning-state row, so unready examples are still counted
        // in that case.
        var membershipCurrent = true;
        IReadOnlyList<(LayoutSnapshotEntry Entry, int Documents, List<string> Evidence, bool CanAnswer, string LayoutType)> layoutEvidence;
        List<LearnedLayoutSummary> summaries;
        IReadOnlyList<(LayoutSnapshotEntry Entry, int Documents, List<string> Evidence, bool CanAnswer, string LayoutType)> profileEvidence;
        Dictionary<string, List<List<string>>>? storedMarks;
        int unreadyExamples;
        LearnedTypeNames learnedTypeNames;
        Dictionary<string, string?> confirmedTypeAssignmentCanonical;
        // Every SQL read shares one read guard. All the in-memory work below runs after the guard
        // is released.
        using (var guard = EnterRead())
        {
            using (var command = _readConnection.CreateCommand())
            {
                command.CommandText = """
SELECT membership_requested_generation,
       membership_published_generation,
       last_error
FROM layout_learning_state WHERE job_id = $jobId;
""";
                command.Parameters.AddWithValue("$jobId", jobId);
                using var reader = command.ExecuteReader();
                // Membership is current only when the requested generation does not exceed the
                // published one and no error is recorded. For example, requested 5 and published 4
                // makes it false, and the unready count later becomes 0.
                if (reader.Read()) membershipCurrent = reader.GetInt64(0) <= reader.GetInt64(1)
                    && reader.IsDBNull(2);
            }
            using (var command = _readConnection.CreateCommand())
            {
                // UNION ALL keeps rows that appear in both tables, so COUNT(*) adds own and
                // inherited maps together rather than merging them.
                command.CommandText = """
SELECT layout_id, COUNT(*), MAX(built_from) FROM (
    SELECT layout_id, built_from FROM layout_field_maps WHERE job_id = $jobId
    UNION ALL
    SELECT layout_id, built_from FROM inherited_layout_field_maps WHERE job_id = $jobId
) GROUP BY layout_id;
""";
                command.Parameters.AddWithValue("$jobId", jobId);
                using var reader = command.ExecuteReader();
                while (reader.Read()) inkTotals[reader.GetString(0)] = (reader.GetInt32(1), reader.GetInt32(2));
            }
            using (var command = _readConnection.CreateCommand())
            {
                // A row counts only when its stored renderer_version equals the value computed
                // from that row's own separator and header_variants columns. The constant is added
                // only when header_variants is set.
                command.CommandText = """
SELECT layout_id, MAX(built_from) FROM (
    SELECT layout_id, built_from FROM layout_table_maps
    WHERE job_id = $jobId AND renderer_version = (CASE WHEN description_separator IS NULL THEN $renderer ELSE $separatorRenderer END + CASE WHEN header_variants IS NULL THEN 0 ELSE 4000 END)
    UNION ALL
    SELECT layout_id, built_from FROM inherited_layout_table_maps
    WHERE job_id = $jobId AND renderer_version = (CASE WHEN description_separator IS NULL THEN $renderer ELSE $separatorRenderer END + CASE WHEN header_variants IS NULL THEN 0 ELSE 4000 END)
) GROUP BY layout_id;
""";
                command.Parameters.AddWithValue("$jobId", jobId);
                command.Parameters.AddWithValue("$renderer", 3);
                // The renderer expected for rows that have a separator comes from
                // LayoutTableMapper for the dash character.
                command.Parameters.AddWithValue("$separatorRenderer", LayoutTableMapper.RendererVersionFor('—'));
                using var reader = command.ExecuteReader();
                while (reader.Read()) observedUse[reader.GetString(0)] = reader.GetInt32(1);
            }
            using (var command = _readConnection.CreateCommand())
            {
                // Only numeric table maps with one of the three listed renderer versions are
                // counted. The highest built_from_documents per layout feeds the `inherited`
                // figure in each summary.
                command.CommandText = """
SELECT layout_id, MAX(built_from_documents) FROM (
    SELECT layout_id, built_from_documents FROM layout_numeric_table_maps
    WHERE job_id = $jobId AND renderer_version IN ($renderer, $spatialRenderer, $compactRenderer)
    UNION ALL
    SELECT layout_id, built_from_documents FROM inherited_layout_numeric_table_maps
    WHERE job_id = $jobId AND renderer_version IN ($renderer, $spatialRenderer, $compactRenderer)
) GROUP BY layout_id;
""";
                command.Parameters.AddWithValue("$jobId", jobId);
                command.Parameters.AddWithValue("$renderer", 1);
                command.Parameters.AddWithValue("$spatialRenderer", 1003);
                command.Parameters.AddWithValue("$compactRenderer", 2);
                using var reader = command.ExecuteReader();
                while (reader.Read()) inheritedUse[reader.GetString(0)] = reader.GetInt32(1);
            }
            using (var command = _readConnection.CreateCommand())
            {
                // Confirmed line items only: an undone confirmation leaves no
                // successor value (after_json is null).
                command.CommandText = "SELECT DISTINCT target_id FROM learning_correction_events\n"
                    + "WHERE job_id = $jobId AND kind = 'line-items-verified' AND after_json IS NOT NULL\n"
                    + "  AND " + TeachesEvent("learning_correction_events", "$jobId") + ";";
                command.Parameters.AddWithValue("$jobId", jobId);
                using var reader = command.ExecuteReader();
                while (reader.Read()) confirmedExceptions.Add(reader.GetString(0));
            }
            using (var command = _readConnection.CreateCommand())
            {
                // Documents with a confirmed type that teach this job and whose
                // type observation was not retired.
                command.CommandText = "SELECT document_id FROM batch_documents d\n"
                    + "WHERE job_id = $jobId\n"
                    + "  AND document_type_verified = 1\n"
                    + "  AND document_type <> ''\n"
                    + "  AND " + TeachesType("d", "$jobId") + "\n"
                    + "  AND NOT EXISTS (SELECT 1 FROM learning_retired_observations r\n"
                    + "      WHERE r.job_id=d.job_id AND r.document_id=d.document_id AND r.scope='document-type');";
                command.Parameters.AddWithValue("$jobId", jobId);
                using var reader = command.ExecuteReader();
                while (reader.Read()) confirmedTypes.Add(reader.GetString(0));
            }
            // Legacy examples are keyed with the same "legacy:" prefix that the
            // retired-observation check uses. They are included only when the job's import
            // manifest admits type teaching.
            using (var command = _readConnection.CreateCommand())
            {
                // Job examples and admitted legacy examples both map to type
                // ids; retired observations are left out.
                command.CommandText = "SELECT document_id, document_type_id FROM batch_documents d\n"
                    + "WHERE job_id = $jobId AND document_type_verified = 1 AND document_type <> ''\n"
                    + "  AND " + TeachesType("d", "$jobId") + "\n"
                    + "  AND NOT EXISTS (SELECT 1 FROM learning_retired_observations r\n"
                    + "      WHERE r.job_id=d.job_id AND r.document_id=d.document_id AND r.scope='document-type')\n"
                    + "UNION ALL\n"
                    + "SELECT 'legacy:' || e.example_id, e.training_type_id FROM legacy_learning_examples e\n"
                    + "JOIN legacy_job_imports i ON i.job_id=e.job_id\n"
                    + "WHERE e.job_id=$jobId AND json_extract(i.manifest_json,'$.typeTeachingAdmitted')=1\n"
                    + "  AND NOT EXISTS (SELECT 1 FROM learning_retired_observations r\n"
                    + "      WHERE r.job_id=e.job_id AND r.document_id='legacy:' || e.example_id AND r.scope='document-type');";
                command.Parameters.AddWithValue("$jobId", jobId);
                using var reader = command.ExecuteReader();
                while (reader.Read()) confirmedTypeAssignments[reader.GetString(0)] = reader.IsDBNull(1) ? null : reader.GetString(1);
            }
        }
        // The document count is the number of Members when those are known, and otherwise the
        // number of mark sets. Evidence is the non-blank Confirmed kinds followed by the LostTo
        // entries, and CanAnswerType judges that list.
        layoutEvidence = index.Layouts.Select(entry =>
        {
            var documents = entry.Members?.Count ?? entry.Marks.Count;
            var evidence = new List<string>();
            evidence.AddRange(entry.Confirmed.Where(kind => !string.IsNullOrWhiteSpace(kind)));
            evidence.AddRange(entry.LostTo ?? new List<string>());
            return (entry, documents, evidence, CanAnswerType(evidence),
                LayoutTypeOf(entry));
        }).ToList();
        summaries = new List<LearnedLayoutSummary>();
        // Detailed summaries are built only for the 12 layouts with the most
        // documents. The totals further down still cover every layout.
        profileEvidence = layoutEvidence
            .OrderByDescending(item => item.Item2).Take(12).ToList();
        // When the full index was loaded, marks are already in the snapshot, so no query runs.
        // Otherwise only the profiled layout ids are read.
        storedMarks = fullRequested ? new Dictionary<string, List<List<string>>>()
            : ReadStoredLayoutMarksUnlocked(jobId,
                [.. profileEvidence.Select(item => item.Item1.Id)]);
        foreach (var item in profileEvidence)
        {
            HashSet<string>? hints = null;
            var marks = fullRequested ? item.Item1.Marks
                : storedMarks.GetValueOrDefault(item.Item1.Id) ?? new List<List<string>>();
            // The hints are the values shared by every mark set. For example, [a,b,c], [b,c] and
            // [c,d] leave {c}. The loop stops as soon as the intersection is empty.
            foreach (var value in marks)
            {
                if (hints == null) hints = new HashSet<string>(value, StringComparer.Ordinal);
                else hints.IntersectWith(value);
                if (hints.Count == 0) break;
            }
            var totals = inkTotals.GetValueOrDefault(item.Item1.Id);
            // Null means the layout has no qualifying row, which keeps it distinct from a count of
            // 0.
            int? inherited = inheritedUse.TryGetValue(item.Item1.Id, out var inheritedCount) ? inheritedCount : null;
            int? formed = observedUse.TryGetValue(item.Item1.Id, out var formedCount) ? formedCount : null;
            // Counts members that have confirmed line items. A layout without Members gets 0.
            var coverage = item.Item1.Members?.Count(confirmedExceptions.Contains) ?? 0;
            // Hints are sorted ordinally, then the text up to the first ':' is removed (a hint
            // without a colon stays whole). Duplicates are dropped after stripping, and at most 6
            // remain. For example, "k:Total" and "m:Total" give one "Total".
            IReadOnlyList<string> hintNames = [.. (hints ?? new HashSet<string>(StringComparer.Ordinal))
                .OrderBy(x => x, StringComparer.Ordinal)
                .Select(x => x[(x.IndexOf(':') + 1)..])
                .Distinct(StringComparer.Ordinal)
                .Take(6)];
            // The share is documents divided by the header's document count, or 0 when that count
            // is 0. Evidence is reported both as a raw count and as a count of distinct values
            // ignoring case.
            summaries.Add(new LearnedLayoutSummary(
                item.Item1.Id, item.Item5, item.Item2,
                header.DocumentCount == 0 ? 0 : item.Item2 / (double)header.DocumentCount,
                item.Item4,
                hintNames,
                item.Item3.Count,
                item.Item3.Distinct(StringComparer.OrdinalIgnoreCase).Count(),
                item.Item1.HasContrast,
                totals.Item1,
                totals.Item2,
                coverage,
                formed,
                0,
                inherited,
                0, 0, 0, 0, 0, 0,
                null,
                item.Item1.Members is { Count: > 0 } layoutMembers ? LayoutNameAnchor(layoutMembers) : null,
                null,
                null));
        }

        // Every document that appears as a member of any layout, not only the profiled ones.
        var published = layoutEvidence.SelectMany(layout => layout.Entry.Members ?? new List<string>())
            .ToHashSet(StringComparer.Ordinal);
        // Confirmed-type documents that no layout lists yet. The count is reported as 0 while
        // membership isn't current.
        unreadyExamples = membershipCurrent
            ? confirmedTypes.Count(documentId => !published.Contains(documentId)) : 0;
        learnedTypeNames = LearnedTypeNamesOf(jobId, _readConnection, null, () => EnterRead());
        confirmedTypeAssignmentCanonical = new Dictionary<string, string?>(
            StringComparer.OrdinalIgnoreCase);
        // Confirmed values are read by position against Members, so only layouts where the two
        // lists have the same length are used.
        foreach (var layout in index.Layouts)
        {
            if (layout.Members is not { Count: > 0 } layoutMembers
                || layout.Confirmed.Count != layoutMembers.Count) continue;
            for (var position = 0; position < layoutMembers.Count; position++)
            {
                var value = layout.Confirmed[position];
                if (!string.IsNullOrWhiteSpace(value)
                    && confirmedTypeAssignments.TryGetValue(layoutMembers[position], out var id))
                {
                    var canonical = learnedTypeNames.CurrentIdOf(
                        learnedTypeNames.For(value, id));
                    // A confirmed name that resolves to two different canonical ids becomes null.
                    // A null entry then stays null, because any later non-null id differs from it.
                    // For example, "Invoice" resolving to A, then B, then A again ends as null.
                    confirmedTypeAssignmentCanonical[value] = confirmedTypeAssignmentCanonical
                        .TryGetValue(value, out var existing) && existing != canonical
                        ? null : canonical;
                }
            }
        }

        var members = layoutEvidence.Sum(layout => layout.Documents);
        var confirmed = header.DocumentCount;
        var canAnswer = layoutEvidence.Count(layout => layout.CanAnswer);
        var layoutSummaries = summaries;
        var learningNeedsReview = unreadyExamples;
        // No message when nothing needs review. The wording changes between exactly one document
        // and several.
        var learningNextStep = learningNeedsReview == 0 ? null
            : learningNeedsReview == 1
                ? $"1 confirmed document has no matching example yet. {EngineText.ProductName} will keep reading it fully until another matching example arrives."
                : $"{learningNeedsReview} confirmed documents don't have enough matching examples yet. {EngineText.ProductName} will keep reading them fully for now.";
        // The number of layouts per layout type, with type names grouped ignoring case.
        var publishedNames = layoutEvidence
            .GroupBy(layout => layout.LayoutType, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Count(),
                StringComparer.OrdinalIgnoreCase);
        // Names whose assignments conflicted (null values) are left out of the published map.
        var publishedNamesById = confirmedTypeAssignmentCanonical
            .Where(entry => entry.Value is not null)
            .ToDictionary(entry => entry.Key, entry => entry.Value!,
                StringComparer.OrdinalIgnoreCase);
        var memberships = new List<LayoutMembership>();
        memberships.AddRange(index.Layouts
            .Where(layout => layout.Members is { Count: > 0 })
            .Select(layout =>
            {
                var layoutId = layout.Id;
                var members = layout.Members!;
                IReadOnlyList<string>? examples = null;
                // Examples are given only when Confirmed lines up with Members. They are the
                // members whose confirmed value is not blank. Otherwise examples stays null.
                if (layout.Confirmed.Count == layout.Members!.Count)
                {
                    var confirmed = new List<string>();
                    confirmed.AddRange(layout.Members.Where((_, index) => !string.IsNullOrWhiteSpace(layout.Confirmed[index])));
                    IReadOnlyList<string> value = new ReadOnlyCollection<string>(confirmed); examples = value;
                }
                return new LayoutMembership(layoutId, members, examples);
            }));
        // The layout count and the confirmed-type total cover every layout, while only the
        // profiled layouts have summaries.
        return new LearnedLayouts(layoutEvidence.Count, members, confirmed,
            canAnswer, layoutSummaries, learningNeedsReview, learningNextStep, null, publishedNames, publishedNamesById,
            new ReadOnlyCollection<LayoutMembership>(memberships), false);
    }

    /// <summary>
    /// Returns null when `_learning` has no status for the job. Otherwise it returns a copy of the
    /// status with field faults, learned layouts and any layout replay progress attached.
    /// </summary>
    public LearningStatus? LearningStatusOf(string jobId)
    {
        var status = _learning.Status(jobId);
        return status is null ? null : status with
        {
            FieldFaults = LearnFieldFaults(jobId),
            Layouts = ReadLearnedLayoutsForStatus(jobId),
            LayoutReplay = _layoutReplayProgress.GetValueOrDefault(jobId)
        };
    }

    public LearningStatus? StopLearning(string jobId, string? reason = null)
        => _learning.Stop(jobId, reason);

    /// <summary>
    /// The lock, shared with session start, covers only closing admission and issuing the stops.
    /// The returned task finishes outside it, when StopAllAsync completes.
    /// </summary>
    internal Task StopLearningForShutdownAsync()
    {
        lock (_learningStartGate)
        {
            // Refuse late admissions first, then stop every session so none
            // can hold shutdown open.
            _learningAdmissionClosed = true;
            StopBoundaryLearningSoon();
            return _learning.StopAllAsync();
        }
    }

    internal bool AnyLearningSessionWorking => _learning.AnyActiveWork();

    /// <summary>
    /// The cheap read: three fields of the run state, without the layout
    /// summary or field faults.
    /// </summary>
    public LearningRunState? LearningRunStateOf(string jobId)
    {
        var status = _learning.Status(jobId);
        return status is null ? null
            : new LearningRunState(status.Running, status.StartedAt,
                status.NothingToImprove);
    }

    /// <summary>
    /// Compares the current stored state with the keys captured at measurement time. Production
    /// context and table evidence are checked only when the measurement recorded them. Any mismatch
    /// returns false before the scored-truth comparison runs.
    /// </summary>
    private bool MeasuredEvidenceUnchanged(SqliteTransaction transaction,
        string jobId, MeasuredReadingEvidence measured)
    {
        // Any change to the job, its production context, table evidence or
        // scored truth since measurement makes the measured evidence stale.
        if (JsonSerializer.Serialize(ReadJob(transaction, jobId), _json) != measured.Job)
            return false;
        // The job is compared by serializing it with the same `_json` options and comparing the
        // resulting strings.
        if (measured.ProductionContext is not null &&
            ProductionLearningContextKey(jobId, transaction)
                != measured.ProductionContext)
            return false;
        if (measured.TableTrial is { } tableTrial &&
            ProductionTableEvidenceKey(ReadTableRepairEvidence(
                transaction, jobId, tableTrial.TypeId)) != tableTrial.EvidenceKey)
            return false;
        // The final test compares the identity of the scored truth for the measured type and
        // examples.
        return ScoredTruthIdentity(ReadProductionFieldTruth(
            jobId, measured.Type, measured.Examples, transaction))
                == measured.ScoredTruth;
    }
}
