/*
 * Picks which documents of a processed batch to offer for teaching scalar fields, and measures and
 * adopts per-source-kind policies for separating files into documents. ScalarTeachingCheckpoints
 * gathers stored answers and field results, drops fields that are already answered or proven, and
 * builds candidates and opportunities. It then either appends the opportunities to a caller's list
 * or turns the selection into batch indexes. LearnSourceSeparation fingerprints the job's boundary
 * data, measures each kind through MeasureSourceSeparation inside a transaction, and inserts
 * adopted policies as tuning rows, which ReadSourceSeparationPolicies reads back as the newest row
 * per kind. HasUnreconciledTableFinals looks for table-learning rows that still lack final pages.
 */
using ZaldaRen.SemanticReader;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore
{
    /// <summary>
    /// Returns the indexes of batch documents that have pages and were recommended for teaching.
    /// The set is empty when no teaching fields are configured, or when combined is given, in which
    /// case the opportunities go into that list instead.
    /// </summary>
    private IReadOnlySet<int> ScalarTeachingCheckpoints(
        SqliteTransaction transaction, JobDefinition job, ProcessResult batch,
        IReadOnlyCollection<string> skeletonIds = null,
        List<TeachingOpportunity> combined = null)
    {
        // Timing runs only when ZALDAREN_TRACE_CALLS is exactly "1". Each Phase call logs the
        // total elapsed time since the start, not the time spent in that phase.
        var phaseClock = Environment.GetEnvironmentVariable("ZALDAREN_TRACE_CALLS") == "1"
            ? System.Diagnostics.Stopwatch.StartNew() : null;
        void Phase(string label)
        {
            if (phaseClock is not null) EngineLog.Write($"Teaching selection {EngineLogTerm.Word(label)}: {phaseClock.Elapsed}");
        }
        // Configured keys are (document type, field name) pairs, and stored answers are matched
        // against them. With no configured fields nothing further is read.
        var configuredFields = TeachingFields(job);
        var configured = configuredFields.Keys.ToHashSet();
        if (configured.Count == 0) return new HashSet<int>();
        // For each configured key, this holds the ids of documents that already have an answer;
        // such documents are never demanded for that key.
        var answers = configured.ToDictionary(key => key, _ => new HashSet<string>(StringComparer.Ordinal));
        var foreignDocuments = batch.Documents.Select(document => document.Id).ToHashSet(StringComparer.Ordinal);
        foreach (var stored in ScalarTeachingAnswers(job.Id, transaction))
        {
            foreach (var (documentType, name, sourceBatchId) in stored.Value)
            {
                // A stored answer from this same batch, for a document still in the batch, is
                // ignored. The verified fields in hand decide it instead, in the loop below.
                if (sourceBatchId == batch.BatchId && foreignDocuments.Contains(stored.Key)) continue;
                if (answers.TryGetValue((documentType, name), out var documents))
                {
                    documents.Add(stored.Key);
                }
            }
        }
        Phase("scalar-answers");
        var loadedFields = new Dictionary<string, IReadOnlyList<FieldResult>>(StringComparer.Ordinal);
        var loadedLayouts = new Dictionary<string, string>(StringComparer.Ordinal);
        // A null skeletonIds leaves this set empty. Then no projections are read, and every
        // document uses the fields in hand.
        var unchanged = skeletonIds is not null
            ? skeletonIds.ToHashSet(StringComparer.Ordinal) : new HashSet<string>();
        var projections = unchanged.Count > 0
            ? TeachingProjections(job.Id, batch.BatchId, transaction) : null;
        if (projections is not null)
        {
            foreach (var (fileId, projection) in projections)
            {
                // Inactive projections and files not marked unchanged are ignored. An unchanged
                // file whose projection has no fields ends up with no loaded fields and
                // contributes nothing below.
                if (!projection.Active || !unchanged.Contains(fileId)) continue;
                var fields = projection.Fields;
                if (fields is not null)
                {
                    loadedFields[fileId] = fields;
                    var loadedLayout = projection.RecognisedLayoutId;
                    if (loadedLayout is not null) loadedLayouts[fileId] = loadedLayout;
                }
            }
        }
        // A changed or fresh document's fields are the ones in hand, so they win
        // over anything stored before.
        foreach (var document in batch.Documents)
        {
            if (unchanged.Contains(document.Id)) continue;
            loadedFields[document.Id] = document.Fields;
            var handLayout = document.RecognisedLayoutId;
            if (handLayout is not null) loadedLayouts[document.Id] = handLayout;
        }
        Phase("scalar-skeleton-fields");
        var proof = ReadTeachingProof(job, transaction);
        Phase("scalar-proof");
        // Documents with a verified type and at least one page count as answered for each
        // verified, non-blank field. The key uses a trimmed, upper-cased type and an upper-cased
        // name, the same form used when building demands.
        foreach (var document in batch.Documents.Where(
            d => d.DocumentTypeVerified && d.Pages.Count > 0))
        {
            foreach (var field in loadedFields.GetValueOrDefault(document.Id)
                ?? Array.Empty<FieldResult>())
            {
                if (field.Verified && !string.IsNullOrWhiteSpace(field.Value)
                    && answers.TryGetValue(
                        (TeachingProof.Upper(document.DocumentType.Trim()),
                         TeachingProof.Upper(field.Name)), out var documents))
                    documents.Add(document.Id);
            }
        }
        var candidates = new List<TeachingCandidate>();
        var demands = configured.ToDictionary(key => key, _ => new HashSet<string>(StringComparer.Ordinal));
        var mapEvidence = new Dictionary<(string Writing, string Within, string Source), (int Evidence, HashSet<string> Files)>();
        for (var index = 0; index < batch.Documents.Count; index++)
        {
            var document = batch.Documents[index];
            // A document raised as a teaching concern gets no demands, no map evidence and no
            // candidate entry.
            var raised = IsTeachingConcern(
                document, index, job, unchanged.Contains(document.Id), projections);
            if (document.Pages.Count > 0 && !raised)
            {
                foreach (var field in loadedFields.GetValueOrDefault(document.Id)
                    ?? Array.Empty<FieldResult>())
                {
                    var key = (TeachingProof.Upper(document.DocumentType.Trim()),
                               TeachingProof.Upper(field.Name));
                    // Skips blank values, fields outside the configured keys, and keys this
                    // document already answers.
                    if (string.IsNullOrWhiteSpace(field.Value)
                        || !demands.TryGetValue(key, out var missing)
                        || answers[key].Contains(document.Id)) continue;
                    var layoutId = loadedLayouts.GetValueOrDefault(document.Id);
                    // A field the stored proof already covers for this layout is not demanded.
                    if (proof.ProvesField(document.DocumentType, field, layoutId)) continue;
                    missing.Add(document.Id);
                    // Map evidence is gathered only for fields not flagged for review, with a
                    // recognised layout, and whose route key starts with "map:".
                    if (field.NeedsReview || layoutId is null) continue;
                    var routeKey = TeachingProof.FieldRouteKey(field.Source, layoutId);
                    if (routeKey is null || !routeKey.StartsWith("map:", StringComparison.Ordinal)) continue;
                    // Entries are keyed by (layout, document type, field name), and MapEvidence
                    // runs once per key. The tuple copy shares its HashSet with the stored entry,
                    // so adding a file through it updates the dictionary.
                    if (!mapEvidence.TryGetValue((layoutId, key.Item1, key.Item2), out var evidence))
                    {
                        evidence = (proof.MapEvidence(key.Item1, key.Item2, routeKey, layoutId), new HashSet<string>());
                        mapEvidence[(layoutId, key.Item1, key.Item2)] = evidence;
                    }
                    evidence.Files.Add(document.Id);
                }
                // Every document with pages that is not a concern becomes a candidate, even with
                // no demanded field, together with its pages' source path, page number and
                // teaching hash.
                candidates.Add(TeachingSelection.Candidate(document.Id, index,
                    document.Pages.Select(page => (page.SourcePath, page.SourcePageNumber, page.TeachingSourceHash))));
            }
        }
        Phase("scalar-candidates");
        var opportunities = new List<TeachingOpportunity>();
        // Runs before the generic field opportunities are built from demands and receives that
        // same dictionary.
        AddDedicatedFieldTeachingOpportunities(
            job.Id, demands, opportunities, transaction, candidates, proof);
        Phase("scalar-dedicated");
        // One opportunity per key with demanded documents, identified as "field:" plus a JSON
        // array of type and name; for example, a TOTAL field on INVOICE gives
        // field:["INVOICE","TOTAL"]. It carries the answered count and the missing documents.
        opportunities.AddRange(demands.Where(pair => pair.Value.Count > 0)
            .Select(pair => new TeachingOpportunity($"field:{JsonSerializer.Serialize(new[] { pair.Key.Item1, pair.Key.Item2 })}",
                answers[pair.Key].Count, 1, pair.Value.Count, false, false, pair.Value)));
        // The identifier holds layout, type and name, and the numeric value passed is the proof's
        // stored map evidence rather than an answer count.
        opportunities.AddRange(mapEvidence.Where(pair => pair.Value.Files.Count > 0)
            .Select(pair => new TeachingOpportunity(
                $"field-map-proof:{JsonSerializer.Serialize(new[] { pair.Key.Item1, pair.Key.Item2, pair.Key.Item3 })}",
                pair.Value.Evidence, 4, pair.Value.Files.Count, false, false, pair.Value.Files)));
        // In combined mode the caller merges these with other opportunities and makes the
        // selection itself, so nothing is chosen here.
        if (combined is not null)
        {
            combined.AddRange(opportunities);
            return new HashSet<int>();
        }
        // Selection is capped by TeachingSelection.MaximumRecommendations. The chosen ids are
        // mapped back to positions, so every document with pages that shares a chosen id is
        // included.
        var chosen = TeachingSelection.Select(candidates, opportunities, TeachingSelection.MaximumRecommendations)
            .Select(recommendation => recommendation.DocumentId).ToHashSet(StringComparer.Ordinal);
        return batch.Documents.Select((document, index) => (document, index))
            .Where(item => item.document.Pages.Count > 0 && chosen.Contains(item.document.Id))
            .Select(item => item.index).ToHashSet();
    }

    /// <summary>
    /// Returns null rather than an empty map when no valid policy exists, which the caller handles
    /// with a null-conditional lookup. If the newest row for a kind fails IsPolicy, no older row is
    /// used and that kind falls back to the default. When two rows tie on adopted_at, the one read
    /// last wins.
    /// </summary>
    private static IReadOnlyDictionary<string, string> ReadSourceSeparationPolicies(
        SqliteConnection connection, SqliteTransaction transaction, string jobId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The newest adoption per kind wins.
        command.CommandText = """
            SELECT t.source_kind, t.policy FROM job_source_separation_tuning t
            WHERE t.job_id = $job AND t.adopted_at = (SELECT MAX(n.adopted_at) FROM job_source_separation_tuning n
                WHERE n.job_id = t.job_id AND n.source_kind = t.source_kind);
            """;
        command.Parameters.AddWithValue("$job", jobId);
        using var reader = command.ExecuteReader();
        var policies = new Dictionary<string, string>(StringComparer.Ordinal);
        while (reader.Read())
        {
            if (SourceSeparationPolicy.IsPolicy(reader.GetString(1)))
            {
                policies[reader.GetString(0)] = reader.GetString(1);
            }
        }
        return policies.Count == 0 ? null : policies;
    }

    /// <summary>
    /// Ledger kinds are measured in ordinal order, each against the policy in force, which is
    /// "hint" when the kind has no valid adopted policy.
    /// </summary>
    private SourceSeparationReport MeasureSourceSeparation(
        SqliteConnection connection, SqliteTransaction transaction, string jobId)
    {
        var policies = ReadSourceSeparationPolicies(connection, transaction, jobId);
        var (ledger, skipped) = SourceSeparationLearning.ReadLedger(connection, transaction, jobId);
        return new SourceSeparationReport(jobId, ledger
            .OrderBy(entry => entry.Key, StringComparer.Ordinal)
            .Select(entry => SourceSeparationLearning.Measure(
                entry.Key, policies?.GetValueOrDefault(entry.Key) ?? "hint", entry.Value))
            .ToList(), skipped,
            "Measured on the boundary ledger: each gap's operator answer against what each policy "
            + "predicts. 'split' is the automatic detector's on-arrival answer under the job's "
            + "boundary settings at that time, not a replay under today's. Gaps saved before "
            + "source-aware separation carry no source and are counted as unattributed, never as "
            + "evidence. Gaps the detector answered without the boundary model (a wave of files all "
            + "kept whole) are left out of 'split' and counted as its excludedGaps.");
    }

    /// <summary>
    /// Measures in a read-only snapshot and writes nothing.
    /// </summary>
    internal SourceSeparationReport MeasureSourceSeparation(string jobId)
    {
        return ReadSnapshot((connection, transaction) => MeasureSourceSeparation(
            connection, transaction, jobId));
    }

    /// <summary>
    /// Returns null when nothing changed since a run that adopted nothing. Otherwise it returns the
    /// report and, when the job allows it, stores a tuning row for each adopted kind.
    /// </summary>
    internal SourceSeparationReport LearnSourceSeparation(string jobId)
    {
        // The fingerprint joins the count and latest time of verified boundary observations, the
        // count and latest adoption time, and the job's updated_at. Any new verified gap, adoption
        // or job edit changes it. It runs outside the transaction.
        string Stamp()
        {
            using var command = _connection.CreateCommand();
            command.CommandText = """
                SELECT (SELECT COUNT(*) || ':' || COALESCE(MAX(verified_at), '') FROM boundary_observations
                        WHERE job_id = $job AND verified_start IS NOT NULL)
                    || '|' || (SELECT COUNT(*) || ':' || COALESCE(MAX(adopted_at), '') FROM job_source_separation_tuning WHERE job_id = $job)
                    || '|' || COALESCE((SELECT updated_at FROM jobs WHERE job_id = $job), '');
                """;
            command.Parameters.AddWithValue("$job", jobId);
            return Convert.ToString(command.ExecuteScalar()) ?? "";
        }
        using var guard = Enter(nameof(LearnSourceSeparation));
        var stamp = Stamp();
        // The same fingerprint as the last run that adopted nothing means the same measurement
        // would result, so the work is skipped.
        if (_sourceSeparationStamps.TryGetValue(jobId, out var done) && done == stamp)
        {
            return null;
        }
        var transaction = _connection.BeginTransaction();
        try
        {
            var job = ReadJob(transaction, jobId);
            var report = MeasureSourceSeparation(_connection, transaction, jobId);
            // With a missing job, file-per-document separation or no adopted kind, nothing is
            // written. The fingerprint is cached, but the report is still returned.
            if (job == null
                || SeparationMode.IsFilePerDocument(job.SeparationMode)
                || !report.Kinds.Any(kind => kind.Adopted != null))
            {
                transaction.Rollback();
                _sourceSeparationStamps[jobId] = stamp;
                return report;
            }
            // All rows from one run share this UTC round-trip timestamp, whose text sorts in time
            // order, which the MAX(adopted_at) lookup relies on.
            var at = DateTimeOffset.UtcNow.ToString("O");
            foreach (var kind in report.Kinds.Where(kind => kind.Adopted != null))
            {
                // Single throws unless exactly one candidate carries the adopted policy. The
                // transaction is then disposed without a commit.
                var candidate = kind.Candidates.Single(
                    candidate => candidate.Policy == kind.Adopted);
                static string Describe(string policy) => policy switch
                {
                    "whole" => "each file is kept whole",
                    "split" => "documents are found inside each file",
                    _ => "each file follows its source's hint",
                };
                // A retired lesson is described by held-back results against the hint; a new
                // adoption is described by search and held-back gains over the policy it replaces.
                var summary = kind.Retired
                    ? $"Files from {kind.Kind}: the lesson \"{Describe(kind.InForce)}\" was retired; "
                        + $"{Describe(kind.Adopted)} again. "
                        + $"On the newest {candidate.HeldBack.Files} confirmed files it got "
                        + $"{kind.ChampionHeldBack.Right} of {kind.ChampionHeldBack.Gaps} gaps right, "
                        + $"the hint {candidate.HeldBack.Right}, over {kind.ConfirmedFiles} confirmed files."
                    : $"Files from {kind.Kind}: {Describe(kind.Adopted)} instead of {Describe(kind.InForce)}. "
                        + $"{candidate.Search.Right} of {candidate.Search.Gaps} search gaps right "
                        + $"(was {kind.ChampionSearch.Right}), "
                        + $"{candidate.HeldBack.Right} of {candidate.HeldBack.Gaps} held-back gaps right "
                        + $"(was {kind.ChampionHeldBack.Right}), "
                        + $"no confirmed answer lost, over {kind.ConfirmedFiles} confirmed files.";
                using var command = _connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = """
                    INSERT INTO job_source_separation_tuning(job_id, source_kind, adopted_at, policy, files_measured,
                        search_before, search_after, held_back_before, held_back_after, summary, evidence_json)
                    VALUES ($job, $kind, $at, $policy, $files, $searchBefore, $searchAfter, $heldBefore, $heldAfter, $summary, $evidence);
                    """;
                command.Parameters.AddWithValue("$job", jobId);
                command.Parameters.AddWithValue("$kind", kind.Kind);
                command.Parameters.AddWithValue("$at", at);
                command.Parameters.AddWithValue("$policy", kind.Adopted);
                command.Parameters.AddWithValue("$files", kind.ConfirmedFiles);
                command.Parameters.AddWithValue("$searchBefore", kind.ChampionSearch.Score);
                command.Parameters.AddWithValue("$searchAfter", candidate.Search.Score);
                command.Parameters.AddWithValue("$heldBefore", kind.ChampionHeldBack.Score);
                command.Parameters.AddWithValue("$heldAfter", candidate.HeldBack.Score);
                command.Parameters.AddWithValue("$summary", summary);
                // The full measured kind is kept as JSON evidence alongside the before and after
                // scores.
                command.Parameters.AddWithValue("$evidence",
                    JsonSerializer.Serialize(kind, _json));
                command.ExecuteNonQuery();
                EngineLog.Write($"Source separation {EngineLogTerm.Word(kind.Retired ? "retired-to" : "adopted")}"
                    + $" kind={EngineLogTerm.Word(kind.Kind)} policy={EngineLogTerm.Word(kind.Adopted)}"
                    + $" files={kind.ConfirmedFiles} search={kind.ChampionSearch.Score}->{candidate.Search.Score}"
                    + $" held_back={kind.ChampionHeldBack.Score}->{candidate.HeldBack.Score}");
            }
            // The inserted rows change the fingerprint anyway, and the cache entry is removed so
            // the next call measures afresh.
            transaction.Commit();
            _sourceSeparationStamps.TryRemove(jobId, out _);
            return report;
        }
        finally
        {
            transaction?.Dispose();
        }
    }

    /// <summary>
    /// True when any validation document has no final page for its experiment, or any final source
    /// of a table-repair barcode reservation has no final page for that reservation and document.
    /// LIMIT 1 stops at the first match.
    /// </summary>
    private bool HasUnreconciledTableFinals(string jobId, SqliteTransaction transaction)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT 1 FROM learning_table_validation_documents v WHERE v.job_id=$job
              AND NOT EXISTS (SELECT 1 FROM learning_table_final_pages p
                WHERE p.column_experiment_id=v.experiment_id AND p.document_id=v.document_id)
            UNION ALL
            SELECT 1 FROM learning_barcode_final_sources s JOIN learning_barcode_reservations r
              ON r.reservation_id=s.reservation_id
            WHERE r.job_id=$job AND json_extract(r.candidate_json,'$.kind')='table-repair'
              AND NOT EXISTS (SELECT 1 FROM learning_table_final_pages p
                WHERE p.repair_reservation_id=r.reservation_id AND p.document_id=s.document_id)
            LIMIT 1;
            """;
        command.Parameters.AddWithValue("$job", jobId);
        return command.ExecuteScalar() is not null;
    }
}
