/*
 * Gathers each per-job in-memory cache of the store as a named reading, a pair of delegates that
 * counts what the cache holds for one job and drops it. JobReadings builds that list fresh on each
 * call, and the delegates do their work only when invoked. ForgetJobReadings, for a deleted job,
 * and ForgetKeptReadings, for a quiet job, walk the list after clearing save warm state; each logs
 * a forget that throws ObjectDisposedException or InvalidOperationException and goes on with the
 * rest. Each reading takes the lock its cache is kept under. The test helpers describe kept
 * derivations inside a transaction that is rolled back, rendering each part as text so two
 * descriptions compare directly.
 */
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

/// <summary>The durable job catalog. Owns its transactions; callers never hold one.</summary>
internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Every delegate captures this jobId, so a list built for one job never counts or drops
    /// another job's entries.
    /// </summary>
    private List<(string Name, Func<int> Count, Action Forget)> JobReadings(string jobId)
    {
        var readings = new List<(string Name, Func<int> Count, Action Forget)>();
        // Both derivation dictionaries are keyed by a tuple whose first item is the job id; the
        // second item of each pair only labels the reading.
        foreach (var (derivations, side) in new[] { (_documentDerivations, "writer"), (_otherDerivations, "read") })
        {
            // A foreach variable is fresh on each pass, so each closure keeps its own dictionary
            // rather than the last one.
            readings.Add(("derivations (" + side + ")", () => CountDerivations(derivations, jobId), () => ForgetDerivations(derivations, jobId)));
        }
        AddJobReading(readings, jobId, "table truths", _tableTruths, null);
        AddJobReading(readings, jobId, "table truths (read)", _readTableTruths, null);
        AddJobReading(readings, jobId, "answer indexes", _answerIndexes, null);
        AddJobReading(readings, jobId, "teaching layouts", _teachingLayouts, null);
        AddJobReading(readings, jobId, "teaching memberships", _teachingMemberships, null);
        AddJobReading(readings, jobId, "scalar field layouts", _scalarFieldLayouts, null);
        AddJobReading(readings, jobId, "dedicated teaching", _dedicatedTeaching, null);
        AddJobReading(readings, jobId, "layout members", _layoutMemberSets, null);
        AddJobReading(readings, jobId, "table sources", _tableSources, null);
        AddJobReading(readings, jobId, "table readiness", _tableReadiness, null);
        AddJobReading(readings, jobId, "ledger proofs", _ledgerProofs, null);
        // Field proofs and table proofs are locked on _ledgerProofs rather than on themselves, so
        // their delegates take that gate.
        AddJobReading(readings, jobId, "field proofs", _fieldProofs, _ledgerProofs);
        AddJobReading(readings, jobId, "table proofs", _tableProofs, _ledgerProofs);
        AddJobReading(readings, jobId, "correction rules", _correctionRules, null);
        AddJobReading(readings, jobId, "field rule groups", _fieldRuleGroups, null);
        AddJobReading(readings, jobId, "fast reader records", _fastReaderRecords, null);
        AddJobReading(readings, jobId, "peer anchors", _anchors, null);
        AddJobReading(readings, jobId, "peer weighed", _peerWeighed, null);
        AddJobReading(readings, jobId, "applied learning", _appliedLearning, null);
        AddJobReading(readings, jobId, "searched rules", _searchedRules, null);
        AddJobReading(readings, jobId, "held work judged", _heldWorkJudged, null);
        AddJobReading(readings, jobId, "held work repaired", _heldWorkRepaired, null);
        AddJobReading(readings, jobId, "held work owed", _heldWorkOwed, null);
        AddJobReading(readings, jobId, "deferred open documents", _deferredOpen, null);
        AddJobReading(readings, jobId, "save readings read ahead", _saveReadingNames, null);
        AddJobReading(readings, jobId, "published layout members", _publishedLayoutMembers, null);
        // These readings use dedicated helpers where the cache is not a plain dictionary keyed by
        // job id or is guarded differently.
        readings.Add(("doubted layouts", () => CountDoubtedLayouts(jobId), () => ForgetDoubtedLayouts(jobId)));
        readings.Add(("shared layout learns", () => SharedLayoutLearnHeld(jobId), () => ForgetSharedLayoutLearn(jobId)));
        AddJobReading(readings, jobId, "filing use", _filingUse, null);
        AddJobReading(readings, jobId, "nothing ready", _nothingReady, null);
        // Held-work settings moved is a set kept under the _heldWorkJudged lock, not under its
        // own.
        readings.Add(("held work settings moved", () => CountHeldWorkSettingsMoved(jobId), () => ForgetHeldWorkSettingsMoved(jobId)));
        string ofJob = jobId + "\u001F";
        readings.Add(("table rule cache", () => CountTableRuleCache(ofJob), () => ForgetTableRuleCache(ofJob)));
        readings.Add(("table rule use", () => CountTableRuleUse(ofJob), () => ForgetTableRuleUse(ofJob)));
        readings.Add(("runtime layout memos", () => CountRuntimeLayoutMemos(jobId), () => ForgetRuntimeLayoutMemos(jobId)));
        return readings;
    }

    /// <summary>
    /// One per-job cache as a reading: it counts 1 while it holds the job's entry. The gate is the
    /// lock the cache is kept under where that is not the cache itself.
    /// </summary>
    private static void AddJobReading<T>(List<(string Name, Func<int> Count, Action Forget)> readings, string jobId,
        string name, Dictionary<string, T> cache, object? gate)
    {
        // A null gate means the cache is its own lock.
        var held = gate ?? cache;
        // The count is 0 or 1, whether the job has an entry, not how much that entry holds.
        readings.Add((name, () => { lock (held) return cache.ContainsKey(jobId) ? 1 : 0; },
            () => { lock (held) cache.Remove(jobId); }));
    }

    private static int CountDerivations(Dictionary<(string, string), DocumentDerivation> derivations, string jobId)
    {
        // Counts every key whose first item is the job, so this reading can exceed 1.
        lock (derivations) return derivations.Keys.Count(key => key.Item1 == jobId);
    }

    /// <summary>
    /// Forgetting goes through the overload that removes by key predicate.
    /// </summary>
    private void ForgetDerivations(Dictionary<(string, string), DocumentDerivation> derivations, string jobId)
        => ForgetDerivations(derivations, key => key.Item1 == jobId);

    private int CountDoubtedLayouts(string jobId)
    {
        lock (_doubtedLayouts) return _doubtedLayouts.ContainsKey(jobId) ? 1 : 0;
    }

    private void ForgetDoubtedLayouts(string jobId)
    {
        // The removal itself is left to ForgetDoubtedLayoutsOf, which runs under this lock.
        lock (_doubtedLayouts) ForgetDoubtedLayoutsOf(jobId);
    }

    private int CountHeldWorkSettingsMoved(string jobId)
    {
        // The set is read under the _heldWorkJudged lock, the gate it shares with held-work
        // judgement.
        lock (_heldWorkJudged) return _heldWorkReviewSettingsMoved.Contains(jobId) ? 1 : 0;
    }

    private void ForgetHeldWorkSettingsMoved(string jobId)
    {
        lock (_heldWorkJudged) _heldWorkReviewSettingsMoved.Remove(jobId);
    }

    /// <summary>A key of the job: the job id itself, or one that starts with the job id and the unit separator.</summary>
    private static bool OfJob(string key, string ofJob) => (key + "\u001F").StartsWith(ofJob, StringComparison.Ordinal);

    private int CountTableRuleCache(string ofJob)
    {
        // One job can own many composite keys here, so the count can exceed 1.
        lock (_tableRuleCache) return _tableRuleCache.Keys.Count(key => OfJob(key, ofJob));
    }

    private void ForgetTableRuleCache(string ofJob)
    {
        // Matching keys are copied with ToList before removal, because removing from a Dictionary
        // while enumerating its Keys throws InvalidOperationException.
        lock (_tableRuleCache)
            foreach (var key in _tableRuleCache.Keys.Where(key => OfJob(key, ofJob)).ToList())
                _tableRuleCache.Remove(key);
    }

    /// <summary>
    /// No lock is taken for the rule-use map.
    /// </summary>
    private int CountTableRuleUse(string ofJob) => _tableRuleUse.Keys.Count(key => OfJob(key, ofJob));

    private void ForgetTableRuleUse(string ofJob)
    {
        // Keys are copied first; TryRemove skips a key that is already gone instead of failing.
        foreach (var key in _tableRuleUse.Keys.Where(key => OfJob(key, ofJob)).ToList())
            _tableRuleUse.TryRemove(key, out _);
    }

    // The memos are kept under the writer gate, as every other use of them is.
    private int CountRuntimeLayoutMemos(string jobId)
    {
        // The guard from Enter is released at the end of the method, so the check and the removal
        // below each run inside the writer gate.
        using var guard = Enter(nameof(CountRuntimeLayoutMemos));
        return _runtimeLayoutMemos.ContainsKey(jobId) ? 1 : 0;
    }

    private void ForgetRuntimeLayoutMemos(string jobId)
    {
        using var guard = Enter(nameof(ForgetRuntimeLayoutMemos));
        _runtimeLayoutMemos.Remove(jobId);
    }

    /// <summary>
    /// Unlike ForgetKeptReadings, this drops every reading, including names in DoneMarks, and
    /// returns nothing. Only the two caught exception kinds are logged and skipped; any other
    /// exception stops the loop.
    /// </summary>
    private void ForgetJobReadings(string jobId)
    {
        ForgetSaveWarmState(jobId);
        foreach (var (name, _, forget) in JobReadings(jobId))
        {
            try
            {
                forget();
            }
            catch (Exception error) when (error is ObjectDisposedException or InvalidOperationException)
            {
                // The reading's name and the error's kind are passed through EngineLogTerm before
                // being written to the log.
                EngineLog.Write($"WARN: a deleted job's kept reading was not dropped. reading={EngineLogTerm.Word(name)} error={EngineLogTerm.Kind(error)}");
            }
        }
    }

    /// <summary>
    /// Throws for a null, empty or whitespace job id. Readings whose names are in DoneMarks are
    /// neither counted nor dropped. The result maps each other name to its count taken just before
    /// its forget; an exception from a count is not caught.
    /// </summary>
    public IReadOnlyDictionary<string, int> ForgetKeptReadings(string jobId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(jobId);
        ForgetSaveWarmState(jobId);
        var kept = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var (name, count, forget) in JobReadings(jobId).Where(reading => !DoneMarks.Contains(reading.Name)))
        {
            // Taking the count before forget reports what was held, and a failed forget still
            // leaves its count in the result.
            kept[name] = count();
            try
            {
                forget();
            }
            catch (Exception error) when (error is ObjectDisposedException or InvalidOperationException)
            {
                EngineLog.Write($"WARN: a quiet job's kept reading was not let go. reading={EngineLogTerm.Word(name)} error={EngineLogTerm.Kind(error)}");
            }
        }
        return kept;
    }

    /// <summary>
    /// Counts every reading, DoneMarks included, and drops nothing; ToDictionary needs the reading
    /// names to stay distinct.
    /// </summary>
    internal IReadOnlyDictionary<string, int> KeptReadingsOfJobForTests(string jobId)
    {
        return JobReadings(jobId).ToDictionary(reading => reading.Name, reading => reading.Count(), StringComparer.Ordinal);
    }

    /// <summary>
    /// The two flags are read under separate locks one after the other, so they are not one atomic
    /// snapshot.
    /// </summary>
    internal (bool, bool) HoldsLayoutReadingsForTests(string jobId)
    {
        bool published;
        bool doubted;
        lock (_publishedLayoutMembers)
        {
            published = _publishedLayoutMembers.ContainsKey(jobId);
        }
        lock (_doubtedLayouts)
        {
            doubted = _doubtedLayouts.ContainsKey(jobId);
        }
        return (published, doubted);
    }

    internal IReadOnlyDictionary<string, string> DescribeKeptDerivationsForTests(string jobId)
    {
        // The writer gate is held around a transaction that is rolled back, so describing writes
        // nothing lasting.
        using var guard = Enter("DescribeKeptDerivationsForTests");
        using var transaction = _connection.BeginTransaction();
        var described = DescribeKeptDerivations(transaction, jobId);
        transaction.Rollback();
        return described;
    }

    /// <summary>
    /// Makes two uncommitted changes: it appends text to the job's first observation that has a
    /// verified value and sets fieldTeachingRequested on its first batch document. It then
    /// describes within the same transaction, so the reads see those changes, and discards the
    /// result. Where no row matches, the subquery yields NULL and that update changes nothing.
    /// </summary>
    internal void ReadKeptDerivationsInsideRolledBackWriteForTests(string jobId)
    {
        using var guard = Enter("ReadKeptDerivationsInsideRolledBackWriteForTests");
        using var transaction = _connection.BeginTransaction();
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText =
                "UPDATE field_value_observations SET verified_value = verified_value || ' (never committed)'\n" +
                "  WHERE rowid = (SELECT rowid FROM field_value_observations WHERE job_id=$job AND verified_value IS NOT NULL ORDER BY rowid LIMIT 1);\n" +
                "UPDATE batch_documents SET document_json = json_set(document_json, '$.fieldTeachingRequested', json('true'))\n" +
                "  WHERE rowid = (SELECT rowid FROM batch_documents WHERE job_id=$job ORDER BY rowid LIMIT 1);";
            command.Parameters.AddWithValue("$job", jobId);
            // Both UPDATE statements in the command text run through this one ExecuteNonQuery.
            command.ExecuteNonQuery();
        }
        DescribeKeptDerivations(transaction, jobId);
        transaction.Rollback();
    }

    /// <summary>
    /// Raises the job's schemaVersion, counting a missing one as 0 so it becomes 1, and marks the
    /// first batch document. It describes under that change, then runs whileOpen on another thread
    /// while the transaction and the writer gate are still held.
    /// </summary>
    internal void DeriveUnderNewSetupInOpenWriteForTests(string jobId, Action whileOpen)
    {
        using var guard = Enter("DeriveUnderNewSetupInOpenWriteForTests");
        using var transaction = _connection.BeginTransaction();
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText =
                "UPDATE jobs SET definition_json = json_set(definition_json, '$.schemaVersion',\n" +
                "  COALESCE(json_extract(definition_json, '$.schemaVersion'), 0) + 1) WHERE job_id=$job;\n" +
                "UPDATE batch_documents SET document_json = json_set(document_json, '$.fieldTeachingRequested', json('true'))\n" +
                "  WHERE rowid = (SELECT rowid FROM batch_documents WHERE job_id=$job ORDER BY rowid LIMIT 1);";
            command.Parameters.AddWithValue("$job", jobId);
            command.ExecuteNonQuery();
        }
        DescribeKeptDerivations(transaction, jobId);
        var other = new Thread(() => whileOpen());
        other.Start();
        // Join waits at most two minutes and its result is ignored, so the rollback proceeds even
        // if whileOpen is still running.
        other.Join(TimeSpan.FromMinutes(2));
        transaction.Rollback();
    }

    /// <summary>
    /// Throws InvalidDataException when the job is missing. Most parts are serialized with the
    /// store's JSON options, and keyed parts are ordered ordinally by key so equal contents give
    /// equal text.
    /// </summary>
    private Dictionary<string, string> DescribeKeptDerivations(SqliteTransaction transaction, string jobId)
    {
        JobDefinition job = ReadJob(transaction, jobId) ?? throw new InvalidDataException("That job no longer exists.");
        var described = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["correction pairs"] = AsJson(CorrectionPairs(AnswerLedgerParts(transaction, job))),
            ["table pairs"] = AsJson(TablePairs(TablePairParts(transaction, job))),
            ["fast reader record"] = AsJson(FastReaderTrackRecordFor(transaction, job)),
            ["correction rules"] = AsJson(CorrectionRulesFor(transaction, job)),
            ["table truth"] = DescribeTableTruth(this.ReadConfirmedTableTruth(jobId, transaction)),
        };
        // The true and false reads are kept side by side under the names "dedicated answers" and
        // "dedicated answers without blanks".
        described["dedicated answers"] = AsJson(ReadDedicatedFieldObservations(jobId, transaction, true)
            .Select(pair => new { DocumentType = pair.Key.Item1, Field = pair.Key.Item2, Examples = pair.Value }));
        described["dedicated answers without blanks"] = AsJson(ReadDedicatedFieldObservations(jobId, transaction, false)
            .Select(pair => new { DocumentType = pair.Key.Item1, Field = pair.Key.Item2, Examples = pair.Value }));
        described["first table predictions"] = AsJson(FirstTablePredictionParts(jobId, transaction).Parts
            .OrderBy(pair => pair.Key, StringComparer.Ordinal));
        described["scalar teaching answers"] = AsJson(ScalarTeachingAnswers(jobId, transaction)
            .OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .Select(pair => new { pair.Key, Rows = pair.Value.Select(row => new[] { row.Item1, row.Item2, row.Item3 }) }));
        described["teaching source pages"] = AsJson(TeachingSourcePages(jobId, transaction)
            .OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .Select(pair => new
            {
                pair.Key,
                Pages = pair.Value.Pages.Select(page => new object[] { page.Item1, page.Item2, page.Item3 }),
                pair.Value.Candidate,
            }));
        // When TeachingLayouts returns null, the null-conditional yields null and the part
        // serializes as the JSON null literal.
        described["teaching layouts"] = AsJson(TeachingLayouts(jobId, transaction)?
            .Select(layout => new { layout.Id, layout.DocumentType, layout.Members }));
        described["confirmed page keys"] = AsJson(ConfirmedPageKeys(jobId, transaction)
            .OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .Select(pair => new { pair.Key, Pages = pair.Value.Select(page => new object[] { page.Item1, page.Item2, page.Item3 }) }));
        described["table sources"] = AsJson(TableSourceRows(jobId, transaction)
            .Select(row => new { row.Order, row.Shape }));
        // The teaching proof is read with no table-truth replay supplied.
        described["teaching proof"] = ReadTeachingProof(job, transaction, (ConfirmedTableTruthReplay?)null).Describe();
        described["dedicated teaching basis"] = DescribeDedicatedBasis(DedicatedTeachingBasis(jobId, transaction, ReadSpentFieldTeachingDocuments(job, transaction, false)));
        described["table readiness basis"] = DescribeTableReadiness(
            TableReadinessBasis(jobId, job.DocumentTypes, TeachingLayouts(jobId, transaction), ReadSpentTableDocuments(jobId, transaction), transaction),
            job.DocumentTypes);

        // Each batch adds entries whose names end with its batch id, so entries from different
        // batches never overwrite one another.
        foreach (string batchId in BatchIdsOf(transaction, jobId))
        {
            var (skeletons, image) = KeptDocumentSkeletons(transaction, jobId, batchId);
            // The image bytes are hex-encoded so the part stays comparable as text.
            described["skeletons " + batchId] = AsJson(new { Skeletons = skeletons, Image = Convert.ToHexString(image) });
            described["teaching projections " + batchId] = AsJson(TeachingProjections(jobId, batchId, transaction)
                .OrderBy(pair => pair.Key, StringComparer.Ordinal)
                .Select(pair => new { pair.Key, pair.Value }));
            // An empty set is passed, and the flag whole decides which document ids the teaching
            // plan below receives.
            ProcessResult? batch = ReadBatchForCorrections(transaction, jobId, batchId, new HashSet<string>(StringComparer.Ordinal), out bool whole, out _);
            // Missing or empty batches get no teaching-plan entry.
            if (batch is not null && batch.Documents.Count != 0)
            {
                // A whole batch passes every document id; otherwise null is passed.
                TeachingPlan plan = EvidenceTeachingPlan(transaction, job, batch, whole ? batch.Documents.Select(document => document.Id).ToArray() : null);
                described["teaching plan " + batchId] = AsJson(plan);
            }
        }
        return described;

        // Each part is described as the store's JSON of it, so two descriptions compare as text.
        string AsJson(object? value) => JsonSerializer.Serialize(value, _json);
    }
}
