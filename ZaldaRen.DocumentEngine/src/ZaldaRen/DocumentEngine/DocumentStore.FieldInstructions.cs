/*
 * Turns a job's confirmed answers into reading guidance and learned faults, and assembles the
 * layout data used when reading. ProposeFieldInstructions reads confirmed field values with their
 * verified document types, then ProposeFieldInstructionsFor suggests a shape-based instruction per
 * type and once field-wide. PromoteFieldInstruction admits an instruction only on a measured
 * trial, stores it as a suggestion candidate and self-applies it unless a gate or a standing
 * refusal stops it. LearnFieldFaults mines field corrections and line-item corrections together.
 * The layout methods combine a memoized layout index, inherited layouts and per-layout maps,
 * queueing rebuilds when the cache falls behind, with database work inside Enter scopes on the
 * shared connection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// SQLite persistence for the sharable job database.
/// </summary>
internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Returns instruction proposals from this job's confirmed answers, with one pass per verified
    /// document type and one field-wide pass over the same rows. Rows come back oldest confirmation
    /// first, which later lets the last row per document stand for its latest answer. Rows whose
    /// verified type is blank or not a current type name are dropped. An empty list results when
    /// nothing is confirmed, when the job is not found, or when no row fits a current type.
    /// </summary>
    public IReadOnlyList<FieldInstructionProposal> ProposeFieldInstructions(string jobId)
    {
        var rows = new List<(string Document, string Field, string Predicted, string Verified, string DocumentType)>();
        using (Enter(nameof(ProposeFieldInstructions)))
        {
            using var command = _connection.CreateCommand();
            // The left join keeps observations whose document has no type observation, and their
            // type reads as an empty string. TeachesField adds a further job-scoped filter on
            // which observations may teach.
            command.CommandText = $"""
                SELECT f.document_id, f.field_name, f.predicted_value, f.verified_value,
                       COALESCE(TRIM(d.verified_type), '')
                FROM field_value_observations f
                LEFT JOIN document_type_observations d
                  ON d.job_id = f.job_id AND d.batch_id = f.batch_id AND d.document_id = f.document_id
                WHERE f.job_id = $jobId AND f.verified_value IS NOT NULL AND {TeachesField("f", "$jobId")}
                ORDER BY f.verified_at;
                """;
            command.Parameters.AddWithValue("$jobId", jobId);
            using var reader = command.ExecuteReader();
            while (reader.Read()) rows.Add((reader.GetString(0), reader.GetString(1),
                reader.GetString(2), reader.GetString(3), reader.GetString(4)));
        }
        if (rows.Count == 0) return Array.Empty<FieldInstructionProposal>();
        // The setup is read before grouping: the rows are judged against the current document types.
        JobDefinition? job;
        using (Enter(nameof(ProposeFieldInstructions))) job = ReadJob(jobId);
        if (job is null) return Array.Empty<FieldInstructionProposal>();
        // Keys are lower-cased "type|field" pairs for every field that already has a non-blank
        // reading instruction. For a type Invoice with field Total the key is "invoice|total".
        // ProposeFieldInstructionsFor uses these keys to skip covered fields.
        var instructed = job.DocumentTypes.SelectMany(type => type.Fields
            .Where(field => !string.IsNullOrWhiteSpace(field.ReadingInstruction))
            .Select(field => (type.Name, field.Name)))
            .Select(pair => (pair.Item1 + "|" + pair.Item2).ToLowerInvariant())
            .ToHashSet(StringComparer.Ordinal);
        // The set ignores case, so a verified type "INVOICE" still matches a setup type named
        // "Invoice". The group key below keeps the spelling of the first row seen.
        var currentTypeNames = job.DocumentTypes.Select(type => type.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var currentRows = rows.Where(row => currentTypeNames.Contains(row.DocumentType))
            .Select(row => (row.Document, row.Field, row.Predicted, row.Verified)).ToList();
        var proposals = new List<FieldInstructionProposal>();
        // Each type's rows keep their confirmation order, so per-type proposals see answers in the
        // same order as the field-wide pass.
        foreach (var group in rows.Where(row => currentTypeNames.Contains(row.DocumentType)).GroupBy(row => row.DocumentType, StringComparer.OrdinalIgnoreCase))
        {
            ProposeFieldInstructionsFor(job, instructed, proposals, group.Key,
                [.. group.Select(row => (row.Document, row.Field, row.Predicted, row.Verified))]);
        }
        // The field-wide pass runs last over all current rows. Its proposals follow the per-type
        // ones and may repeat a field that was also proposed for a single type.
        ProposeFieldInstructionsFor(job, instructed, proposals, null, currentRows);
        return proposals;
    }

    /// <summary>
    /// Proposes guidance for the fields of one document type (field-wide when the type is null)
    /// that the setup defines and no instruction covers yet: when the confirmed answers mostly
    /// share one written shape and some readings were wrong, the proposal tells the reader that
    /// shape. Answers counts the documents to re-read (the latest answer per document); Evidence
    /// counts every confirmed reading.
    /// </summary>
    private static void ProposeFieldInstructionsFor(JobDefinition job, HashSet<string> instructed,
        List<FieldInstructionProposal> proposals, string? documentType,
        IReadOnlyList<(string Document, string Field, string Predicted, string Verified)> rows)
    {
        // In field-wide mode every type of the setup is in scope; otherwise only the named type
        // is, matched without regard to case.
        var types = job.DocumentTypes.Where(type => documentType is null
            || type.Name.Equals(documentType, StringComparison.OrdinalIgnoreCase)).ToList();
        foreach (var field in rows.GroupBy(row => row.Field, StringComparer.OrdinalIgnoreCase))
        {
            var name = field.Key.ToLowerInvariant();
            // A field is skipped when no type in scope defines it, or when guidance already
            // exists. Field-wide, an instruction on this field in any type blocks the proposal (a
            // key ending in "|total"). For one type, only that type's own key does.
            if (!types.Any(type => type.Fields.Any(defined => defined.Name.Equals(field.Key, StringComparison.OrdinalIgnoreCase)))
                || (documentType is null
                    ? instructed.Any(key => key.EndsWith("|" + name, StringComparison.Ordinal))
                    : instructed.Contains(documentType.ToLowerInvariant() + "|" + name)))
            {
                continue;
            }
            // Rows arrive oldest first, so Last keeps each document's latest confirmed answer. A
            // document confirmed three times counts once here but three times in Evidence.
            var answers = field.GroupBy(row => row.Document, StringComparer.Ordinal).Select(group => group.Last()).ToList();
            // The most common written shape wins. OrderByDescending is stable, so on a tie the
            // shape met first among the answers is chosen.
            var shape = answers.GroupBy(row => WrittenShape(row.Verified), StringComparer.Ordinal)
                .OrderByDescending(group => group.Count()).First();
            // Only trimmed, case-sensitive mismatches count as wrong. A reading that differs only
            // in surrounding spaces counts as right.
            var wrong = answers.Count(row => !string.Equals(row.Predicted.Trim(), row.Verified.Trim(), StringComparison.Ordinal));
            // A proposal needs a non-empty shape, at least one wrong reading and a strict
            // majority. With 5 answers, 3 sharing a shape passes because 6 > 5, while 2 of 4 fails
            // because 4 <= 4.
            if (shape.Key.Length == 0 || wrong == 0 || shape.Count() * 2 <= answers.Count)
            {
                continue;
            }
            // The example value is the trimmed verified value of the last answer in the winning
            // shape group, taken in the order documents were first confirmed.
            proposals.Add(new FieldInstructionProposal(field.Key, shape.Key,
                $"Read {field.Key} exactly as printed; it is written in the form {shape.Key} (A a letter, 9 a digit), for example \"{shape.Last().Verified.Trim()}\".",
                answers.Count, field.Count(), documentType));
        }
    }

    /// <summary>
    /// Promotes one PROVEN reading instruction for a field inside one document type. The proof
    /// criteria are the ones the quality measure uses: the instruction must actually improve
    /// documents it was judged on (measured BEFORE and AFTER, never assumed) while corrupting
    /// nothing that was right — each corruption erases four improvements. An asserted claim or an
    /// unmeasured instruction is refused, which is the whole point of a mechanism that writes
    /// configuration on its own.
    /// </summary>
    public string PromoteFieldInstruction(string jobId, string fieldName, string? documentType,
        string instruction, FieldInstructionTrial trial)
    {
        var scope = string.IsNullOrWhiteSpace(documentType) ? fieldName : fieldName + " on " + documentType;
        // Refuses an interrupted trial, a trial for another field or instruction, a blank
        // instruction, and counts that are impossible or show no net gain. The last test asks that
        // the documents put right (net gain plus regressions) reach four times the regressions.
        // Before 10, After 16 and 2 regressions give 8 put right against 8 needed, so the trial
        // passes. With 3 regressions it gives 9 against 12 and fails.
        if (trial.Interrupted || !string.Equals(trial.Field, fieldName, StringComparison.Ordinal)
            || trial.Instruction != instruction || string.IsNullOrWhiteSpace(instruction)
            || trial.Judged <= 0 || trial.BeforeContent < 0 || trial.AfterContent > trial.Judged
            || trial.AfterContent <= trial.BeforeContent || trial.ContentRegressions < 0
            || trial.AfterContent - trial.BeforeContent + trial.ContentRegressions
                < 4 * trial.ContentRegressions)
            return "Reading guidance for " + scope
                + " was not adopted: the trial did not prove an improvement that pays four times for each regression.";
        // Gross documents put right: 16 - 10 + 2 = 8 in the example above.
        var fixes = trial.AfterContent - trial.BeforeContent + trial.ContentRegressions;
        // Confidence is the share of changed documents that changed for the better: 8 / (8 + 2) =
        // 0.8, and 1 with no regressions. After the checks, fixes is always positive, so the
        // division is defined.
        var confidence = Math.Round((double)fixes / (fixes + trial.ContentRegressions), 4);
        // The suggestion key is lower-cased and carries the type only for a typed scope, such as
        // "field-instruction:invoice:total". Its field-wide form is the key a typed promotion
        // checks for refusals below.
        var draft = new SuggestionCandidateDraft(
            string.IsNullOrWhiteSpace(documentType) ? "field-instruction:" + fieldName.ToLowerInvariant()
                : "field-instruction:" + documentType.ToLowerInvariant() + ":" + fieldName.ToLowerInvariant(),
            "field-instruction", "Tell the reader how to read " + scope,
            $"Re-read {trial.Judged} documents you had answered, with and without this guidance: "
            + $"right went from {trial.BeforeContent} to {trial.AfterContent}"
            + (trial.ContentRegressions == 0 ? ", and nothing that was right became wrong."
                : $"; {trial.ContentRegressions} that were right became wrong, each paid for by four put right."),
            trial.Judged, confidence, null, null,
            JsonSerializer.Serialize(new FieldInstructionSuggestionPayload(fieldName, instruction, documentType), _json),
            JsonSerializer.Serialize(trial.Samples, _json));
        // The candidate is stored and committed in its own transaction before any adoption check,
        // so a measured instruction is recorded even when it is not applied.
        using (Enter(nameof(PromoteFieldInstruction)))
        {
            using var transaction = _connection.BeginTransaction();
            UpsertSuggestionCandidate(transaction, jobId, draft);
            transaction.Commit();
        }
        // Automatic adoption must leave the user with an explicit decline that the machine never removes.
        if (!SelfApplies(draft))
            return $"Reading guidance for {scope} needs more confirmed examples before automatic adoption; {trial.Judged} answers have been tested.";
        // For a typed scope, a refusal recorded on the field-wide suggestion of the same field
        // also blocks adoption. Declining guidance for a field therefore stops typed promotions of
        // that field as well.
        if (!string.IsNullOrWhiteSpace(documentType) && HasStandingRefusal(jobId, "field-instruction:" + fieldName.ToLowerInvariant()))
            return $"Reading guidance for {scope} was not adopted: your earlier decision to decline guidance for {fieldName} is still respected.";
        // Any false result from TrySelfApply ends with the unchanged-setup message, whatever the
        // reason inside it.
        if (!TrySelfApply(jobId, draft)) return "Reading guidance for " + scope + " was not adopted. The current setup and your earlier decisions remain unchanged.";
        return $"{scope} now carries reading guidance, proven on {trial.Judged} answers ({trial.BeforeContent} right became {trial.AfterContent}).";
    }

    /// <summary>True when the job's own decision record carries a standing REFUSAL for this
    /// suggestion — the reader's explicit answer, which a later promotion must respect rather than
    /// overturn on its own measurement.</summary>
    private bool HasStandingRefusal(string jobId, string suggestionKey)
    {
        // One dismiss, undo or never decision on any candidate with this key in the job is enough.
        // The query only tests for existence, so a later decision of another kind does not cancel
        // it.
        using var _ = Enter(nameof(HasStandingRefusal));
        using var command = _connection.CreateCommand();
        command.CommandText = """
            SELECT 1
            FROM suggestion_candidates AS candidate
            JOIN suggestion_decisions AS decision ON decision.candidate_id = candidate.candidate_id
            WHERE candidate.job_id = $jobId
              AND candidate.suggestion_key = $key
              AND decision.decision IN ('dismiss', 'undo', 'never')
            LIMIT 1;
            """;
        command.Parameters.AddWithValue("$jobId", jobId);
        command.Parameters.AddWithValue("$key", suggestionKey);
        // ExecuteScalar yields null when the query returns no row, so a found row alone makes the
        // result true.
        return command.ExecuteScalar() is not null;
    }

    /// <summary>
    /// MINES every confirmed correction in the job into primitive faults (<see cref="FieldRules.Mine"/>),
    /// together with the faults of the job's confirmed line-item corrections: each line's quantity,
    /// unit price and total as first read, against its latest correction.
    /// </summary>
    public IReadOnlyList<FieldFault> LearnFieldFaults(string jobId)
    {
        var rows = new List<(string Document, string Field, string Predicted, string Verified)>();
        List<(string Id, decimal? ReadQuantity, decimal? ReadUnitPrice, decimal? ReadAmount,
            decimal? FixedQuantity, decimal? FixedUnitPrice, decimal? FixedAmount)> cells;
        // Everything below runs in this one Enter scope, including ReadJob and
        // ReadLineItemCorrections, which opens no scope of its own.
        using (Enter(nameof(LearnFieldFaults)))
        {
            using var command = _connection.CreateCommand();
            // Oldest confirmation first, with the same teaching filter the proposal query uses.
            command.CommandText = $"""
                SELECT document_id, field_name, predicted_value, verified_value
                FROM field_value_observations
                WHERE job_id = $jobId AND verified_value IS NOT NULL AND {TeachesField("field_value_observations", "$jobId")}
                ORDER BY verified_at;
                """;
            command.Parameters.AddWithValue("$jobId", jobId);
            using (var reader = command.ExecuteReader())
                while (reader.Read()) rows.Add((reader.GetString(0), reader.GetString(1),
                    reader.GetString(2), reader.GetString(3)));

            // Line-item corrections: QUANTITY, UNIT PRICE and TOTAL per line, as read at the
            // first correction and as fixed by the latest one.
            var rawCorrections = new Dictionary<string, LineItemCorrectionRow>(StringComparer.Ordinal);
            // Corrections arrive in time order. TryAdd keeps the first correction per line target,
            // while the plain assignment keeps overwriting until the last one remains.
            var firstCorrections = new Dictionary<string, LineItemCorrectionRow>(StringComparer.Ordinal);
            foreach (var correction in ReadLineItemCorrections(jobId))
            { firstCorrections.TryAdd(correction.TargetId, correction); rawCorrections[correction.TargetId] = correction; }
            // Each cell pairs what was read before the first correction with what the latest
            // correction fixed. A line first corrected from quantity 2 and later fixed to 5 yields
            // read 2 and fixed 5, with intermediate values dropped.
            cells = rawCorrections.Values
                .Select(last => (last.TargetId, firstCorrections[last.TargetId].ReadQuantity,
                    firstCorrections[last.TargetId].ReadUnitPrice, firstCorrections[last.TargetId].ReadAmount,
                    last.FixedQuantity, last.FixedUnitPrice, last.FixedAmount)).ToList();
            // Whether ANY type of the setup shifts its line-item columns: a totals dispute
            // witnessed there is a split argument.
            var job = ReadJob(jobId);
            // A job without a definition counts as having no split table.
            var hasSplitTable = job is not null && job.DocumentTypes.Any(type => type.Fields.Any(field =>
                field.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase) && field.ShiftLineItemColumns));
            var lineItemFaults = FieldRules.MineTableFaults(cells, hasSplitTable);
            // Table faults come before field faults in the returned array.
            return lineItemFaults.Concat(FieldRules.Mine(rows)).ToArray();
        }
    }

    /// <summary>Edited LINE-ITEM readings of this job in the order they were made: each line's
    /// QUANTITY, UNIT PRICE and TOTAL as read, against the operator's corrected value, with the
    /// type of the document the correction belongs to.</summary>
    private IReadOnlyList<DocumentStore.LineItemCorrectionRow> ReadLineItemCorrections(string jobId)
    {
        var corrections = new List<DocumentStore.LineItemCorrectionRow>();
        using var command = _connection.CreateCommand();
        // The document id is taken as the target id up to its first colon, for the join to
        // batch_documents. Without a matching document the type is an empty string.
        command.CommandText = $"""
            SELECT c.target_id, c.before_json, c.after_json,
                   COALESCE(d.document_type_id, '')
            FROM learning_correction_events c
            LEFT JOIN batch_documents d
              ON d.job_id = c.job_id
             AND d.document_id = substr(c.target_id, 1, instr(c.target_id, ':') - 1)
            WHERE c.job_id = $jobId AND c.kind = 'line-item-correction' AND {TeachesEvent("c", "$jobId")}
            ORDER BY c.occurred_at;
            """;
        command.Parameters.AddWithValue("$jobId", jobId);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var before = ReadCorrectedRow(reader.IsDBNull(1) ? null : reader.GetString(1));
            var after = ReadCorrectedRow(reader.IsDBNull(2) ? null : reader.GetString(2));
            // Blank or removed corrections are not numeric teachers.
            if (before is not null && after is not null)
            {
                var target = reader.GetString(0);
                // The row carries the document id, the document type, the full target id, then
                // quantity, unit price and amount before and after, in that order.
                corrections.Add(new DocumentStore.LineItemCorrectionRow(
                    target.Split(':')[0], reader.IsDBNull(3) ? "" : reader.GetString(3), target,
                    before.Value.Item1, before.Value.Item2, before.Value.Item3,
                    after.Value.Item1, after.Value.Item2, after.Value.Item3));
            }
        }
        return corrections;
    }

    /// <summary>
    /// Every page from FirstPagesWithVerdictOf goes into the grouping. A second list holds the ids
    /// of pages whose boolean is true and whose second value is non-blank, and it is passed with
    /// the job's layout tuning.
    /// </summary>
    public IReadOnlyList<DocumentLayout> ReadJobLayouts(string jobId)
    {
        using var _ = Enter(nameof(ReadJobLayouts));
        var pages = FirstPagesWithVerdictOf(jobId);
        return LayoutFingerprint.Group(
            [.. pages.Select(page => (page.Item1, page.Item2, page.Item3))],
            [.. pages.Where(page => page.Item4 && !string.IsNullOrWhiteSpace(page.Item2)).Select(page => page.Item1)],
            LayoutTuningFor(jobId));
    }

    /// <summary>
    /// Returns the job's layout index. The memoized build is preferred, with a fallback built from
    /// inherited layouts alone. Without a confirmations key the cache is deleted and only inherited
    /// layouts count, and the result is null when there are none.
    /// </summary>
    public LayoutIndex? ReadLayoutIndex(string jobId)
    {
        using var _ = Enter(nameof(ReadLayoutIndex));
        var stopwatch = Stopwatch.StartNew();
        var inherited = InheritedLayoutsOf(jobId, null);
        var (confirmationsKey, documentCount) = LayoutCacheKey(jobId);
        if (confirmationsKey is null)
        {
            DeleteLayoutIndexCache(jobId);
            return inherited is null ? null : IndexFrom(new LayoutIndexSnapshot(inherited.Entries, inherited.Ink,
                null, null, 0d, 0d, LayoutTuningFor(jobId), null, null));
        }
        var index = ReadMemoizedRuntimeLayoutIndex(jobId, inherited, out var header, out var tuning);
        // A cache hit needs a matching confirmations key, fewer than 400 documents added since the
        // build, and an index that is present. An index built at 1000 documents is a hit at 1399
        // and a miss at 1400.
        if (header is not null && string.Equals(header.ConfirmationsKey, confirmationsKey, StringComparison.Ordinal)
            && documentCount - header.DocumentCount < 400 && index is not null)
        {
            Console.Error.WriteLine($"[layout-index] {jobId}: cache hit, rebuilt in {stopwatch.ElapsedMilliseconds}ms ({documentCount - header.DocumentCount} documents newer than the build)");
            // Even on a hit a full search may be owed. In that case a rebuild is queued with its
            // first boolean set rather than done here.
            if (FullSearchIsOwed(jobId, header, tuning))
                QueueLayoutIndexRebuild(jobId, confirmationsKey, documentCount, true, false);
            return index;
        }
        // On a miss the rebuild is only queued. If a header exists, the caller gets the memoized
        // index even when it was built for other confirmations, and that index may be null.
        // Otherwise the caller gets the inherited-only index or null.
        QueueLayoutIndexRebuild(jobId, confirmationsKey, documentCount, false, false);
        return header is not null ? index
            : inherited is null ? null
            : IndexFrom(new LayoutIndexSnapshot(inherited.Entries, inherited.Ink,
                null, null, 0d, 0d, LayoutTuningFor(jobId), null, null));
    }

    /// <summary>
    /// Gathers the layout index and the field, table, numeric and description maps for reading a
    /// job. When membership work is due or the algorithm is stale, there is no index and all maps
    /// are empty. When only map work is due, the index comes back with empty maps. Catch-up and
    /// rebuilds are requested through the Queue methods.
    /// </summary>
    private (LayoutIndex?, IReadOnlyDictionary<string, IReadOnlyList<LayoutFieldMap>>,
        IReadOnlyDictionary<string, LayoutTableMapper.TableMap>,
        IReadOnlyDictionary<string, LayoutNumericTableMapper.NumericMap>,
        IReadOnlyDictionary<string, LayoutLineItemDescriptionMapper.DescriptionMap>) LayoutRuntimeRoutesUnderGate(string jobId)
    {
        using var _ = Enter("ReadLayoutRuntimeRoutes");
        var state = ReadLayoutLearningStateUnlocked(jobId, null);
        if (state.MembershipDue || state.MapsDue) QueueLayoutCatchUpForConfirmation(jobId);
        using var command = _connection.CreateCommand();
        command.CommandText = "SELECT algorithm FROM layout_index_cache WHERE job_id = $jobId;";
        command.Parameters.AddWithValue("$jobId", jobId);
        var algorithm = command.ExecuteScalar();
        // A job with no cache row is not stale. Only a stored algorithm that differs from
        // LayoutAlgorithmVersion is.
        var staleAlgorithm = algorithm is not null
            && !string.Equals(algorithm as string, LayoutAlgorithmVersion, StringComparison.Ordinal);
        if (staleAlgorithm)
        {
            var (confirmationsKey, documentCount) = LayoutCacheKey(jobId);
            // Without a confirmations key the rebuild is queued with an empty one.
            QueueLayoutIndexRebuild(jobId, confirmationsKey ?? string.Empty, documentCount, true, false);
        }
        if (state.MembershipDue || staleAlgorithm)
            return (null,
                new Dictionary<string, IReadOnlyList<LayoutFieldMap>>(StringComparer.Ordinal),
                new Dictionary<string, LayoutTableMapper.TableMap>(StringComparer.Ordinal),
                new Dictionary<string, LayoutNumericTableMapper.NumericMap>(StringComparer.Ordinal),
                new Dictionary<string, LayoutLineItemDescriptionMapper.DescriptionMap>(StringComparer.Ordinal));
        // ReadLayoutIndex may itself queue a rebuild and may return null.
        var index = ReadLayoutIndex(jobId);
        if (state.MapsDue)
            return (index,
                new Dictionary<string, IReadOnlyList<LayoutFieldMap>>(StringComparer.Ordinal),
                new Dictionary<string, LayoutTableMapper.TableMap>(StringComparer.Ordinal),
                new Dictionary<string, LayoutNumericTableMapper.NumericMap>(StringComparer.Ordinal),
                new Dictionary<string, LayoutLineItemDescriptionMapper.DescriptionMap>(StringComparer.Ordinal));
        IReadOnlyDictionary<string, IReadOnlyList<LayoutFieldMap>> fieldMaps = ReadLayoutFieldMaps(jobId);
        IReadOnlyDictionary<string, LayoutTableMapper.TableMap> tableMaps = ReadLayoutTableMaps(jobId);
        IReadOnlyDictionary<string, LayoutNumericTableMapper.NumericMap> numericMaps = ReadLayoutNumericTableMaps(jobId);
        // Layouts that took over inherited ones borrow those inherited maps under their own ids.
        IReadOnlyDictionary<string, string>? takenOver = index?.TakenOverInherited;
        if (takenOver is not null && takenOver.Count > 0)
            (fieldMaps, tableMaps, numericMaps) = WithTakenOverMaps(takenOver, fieldMaps, tableMaps, numericMaps);
        // Description maps are read as stored and get no inherited additions.
        return (index, fieldMaps, tableMaps, numericMaps, ReadLayoutLineItemDescriptionMaps(jobId));
    }

    /// <summary>
    /// The maps of each layout that took over an inherited one, with the inherited layout's maps
    /// added under the local id: field maps whose names the local layout lacks, and table maps
    /// where the local layout has none of its own.
    /// </summary>
    private static (IReadOnlyDictionary<string, IReadOnlyList<LayoutFieldMap>>,
        IReadOnlyDictionary<string, LayoutTableMapper.TableMap>,
        IReadOnlyDictionary<string, LayoutNumericTableMapper.NumericMap>) WithTakenOverMaps(
        IReadOnlyDictionary<string, string> takenOver,
        IReadOnlyDictionary<string, IReadOnlyList<LayoutFieldMap>> fieldMaps,
        IReadOnlyDictionary<string, LayoutTableMapper.TableMap> tableMaps,
        IReadOnlyDictionary<string, LayoutNumericTableMapper.NumericMap> numericMaps)
    {
        // The dictionary constructors copy, so the caller's maps stay unchanged.
        var fields = new Dictionary<string, IReadOnlyList<LayoutFieldMap>>(fieldMaps, StringComparer.Ordinal);
        var tables = new Dictionary<string, LayoutTableMapper.TableMap>(tableMaps, StringComparer.Ordinal);
        var numeric = new Dictionary<string, LayoutNumericTableMapper.NumericMap>(numericMaps, StringComparer.Ordinal);
        foreach (var (local, inheritedId) in takenOver)
        {
            // Inherited maps come from the input dictionaries, not from the copies being filled.
            // Maps added for one local layout therefore never pass on to another.
            var own = fieldMaps.GetValueOrDefault(local) ?? [];
            var ownNames = own.Select(map => map.FieldName).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Field names compare without case, so a local map for "Total" hides an inherited
            // "total". Added maps are relabeled to the local id and appended after the local ones.
            var added = (fieldMaps.GetValueOrDefault(inheritedId) ?? [])
                .Where(map => !ownNames.Contains(map.FieldName)).Select(map => map with { LayoutId = local }).ToList();
            if (added.Count > 0) fields[local] = [.. own, .. added];
            // Table and numeric maps are taken whole: the inherited one is used only when the
            // local layout has none of its own.
            if (!tables.ContainsKey(local) && tableMaps.TryGetValue(inheritedId, out var table)) tables[local] = table with { LayoutId = local };
            if (!numeric.ContainsKey(local) && numericMaps.TryGetValue(inheritedId, out var map)) numeric[local] = map with { LayoutId = local };
        }
        return (fields, tables, numeric);
    }
}
