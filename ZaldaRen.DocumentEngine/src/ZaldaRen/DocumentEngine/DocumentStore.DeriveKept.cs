/*
 * Keeps derived per-document dictionaries for each (job, name) key and patches them from the
 * change ledger, so a repeat call can avoid a whole reload. A per-key gate object serializes
 * derivation of a key, and a separate gate map and derivation map exist for the writer connection
 * and for other connections. The gates map is always locked before the derivations map. The rest
 * of the file supplies SQL filter fragments for the load delegates, reads and pins the
 * processing-mode checkpoint in wave_journal, builds the guidance-learning delegate, hashes scored
 * truth and records instruction results.
 */
using System.Text.Json;
using System.Security.Cryptography;
using System.Text;
using System.IO.Compression;
using Microsoft.Data.Sqlite;
using ZaldaRen.CloudSemanticProtocol;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Returns the load delegate's result for the key, either patched from the kept dictionary or
    /// loaded whole, together with a fresh or kept revision. Patched results also carry the kept
    /// change history. With ColdLoad.Refused it returns null when it would have to wait for the
    /// gate or do an expensive load.
    /// </summary>
    private DocumentParts<T> DeriveKept<T>(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        string jobId,
        string name,
        string context,
        Func<SqliteConnection, SqliteTransaction?, IReadOnlyCollection<string>?, Dictionary<string, T>> load,
        ColdLoad cold,
        IReadOnlyCollection<string>? sources,
        bool rowMoves)
    {
        // With incremental derivations off, nothing is kept. Refused gives null, Here loads on the
        // given connection, and any other mode loads on a read snapshot. Each result gets a new
        // revision and no history.
        if (!IncrementalDerivations)
        {
            if (cold == ColdLoad.Refused)
                return null!;
            if (cold == ColdLoad.Here)
                return new DocumentParts<T>(load(connection, transaction, null), Interlocked.Increment(ref _derivationRevisions), null);
            using var snapshot = OpenReadSnapshotConnection(name);
            using var snapshotTransaction = snapshot.BeginTransaction(deferred: true);
            return new DocumentParts<T>(load(snapshot, snapshotTransaction, null), Interlocked.Increment(ref _derivationRevisions), null);
        }
        // The connection is compared by reference, so only the shared writer connection uses the
        // writer-side maps.
        var writerSide = connection == _writerConnection;
        var derivations = writerSide ? _documentDerivations : _otherDerivations;
        var gates = writerSide ? _documentDerivationGates : _otherDerivationGates;
        DocumentDerivation kept = null!;
        object gate;
        // The gate is fetched or created, then locked, then rechecked. If ForgetDerivations
        // removed or replaced it while this thread waited, the thread releases it and retries with
        // the current gate, and kept is read only under a current gate.
        while (true)
        {
            lock (gates)
                if (!gates.TryGetValue((jobId, name), out gate!))
                    gates[(jobId, name)] = gate = new();
            if (cold == ColdLoad.Refused)
            {
                // Refused never blocks: if another thread is deriving this key, the call gives up
                // with null.
                if (!Monitor.TryEnter(gate))
                    return null!;
            }
            else
                Monitor.Enter(gate);
            bool current;
            lock (gates)
                if (current = gates.TryGetValue((jobId, name), out var activeGate) && activeGate == gate)
                    lock (derivations)
                        derivations.TryGetValue((jobId, name), out kept!);
            if (current)
                break;
            Monitor.Exit(gate);
        }
        // Records whether the finally block still owns the gate; the early release on the writer
        // path clears it so the gate is not exited twice.
        var keptGate = true;
        try
        {
            // The kept dictionary is reused only when the context matches and its stored type is
            // Dictionary<string, T>; otherwise the code falls through to a whole load.
            var dictionary = kept is not null && kept.Context == context
                ? kept.ByDocument as Dictionary<string, T>
                : null;
            var changedCursor = default(LedgerCursor);
            var changedDocuments = new HashSet<string>();
            var patched = false;
            Dictionary<string, T>? loaded = null;
            if (dictionary is not null)
            {
                using (GuardWriterBackedRead(connection))
                {
                    patched = TryLedgerChanges(connection, transaction, jobId, kept!.Cursor, out changedCursor, out changedDocuments, sources, rowMoves);
                    // For OnSnapshot, a small change set is reloaded on the given connection while
                    // still guarded: 12 changed documents load here, but 401 go to a snapshot
                    // below.
                    if (patched && changedDocuments.Count > 0 && cold == ColdLoad.OnSnapshot && changedDocuments.Count <= 400)
                        loaded = load(connection, transaction, changedDocuments);
                }
            }
            // On the writer-only path a large patch set is still loaded on the writer, because
            // Here never opens a snapshot.
            if (patched && changedDocuments.Count > 400 && cold != ColdLoad.Here)
            {
                if (cold == ColdLoad.Refused)
                    return null!;
                using var snapshot = OpenReadSnapshotConnection(name + ":changed");
                using var changedTransaction = snapshot.BeginTransaction(deferred: true);
                loaded = load(snapshot, changedTransaction, changedDocuments);
            }
            if (patched)
            {
                if (changedDocuments.Count > 0)
                {
                    // Covers change sets that no branch above loaded, such as Here with any count
                    // or Refused with at most 400 documents.
                    loaded ??= load(connection, transaction, changedDocuments);
                    // A changed document that the load no longer returns is removed, so deletions
                    // reach the kept dictionary as well as updates.
                    foreach (var document in changedDocuments)
                    {
                        if (loaded.TryGetValue(document, out var value))
                            dictionary![document] = value;
                        else
                            dictionary!.Remove(document);
                    }
                    // History holds (previous revision, new revision, changed set) entries in
                    // order and is trimmed from the front once it exceeds DerivationHistory.
                    var changedRevision = Interlocked.Increment(ref _derivationRevisions);
                    kept!.History.Add((kept.Revision, changedRevision, changedDocuments));
                    if (kept.History.Count > DerivationHistory)
                        kept.History.RemoveAt(0);
                    kept.Revision = changedRevision;
                }
                // The cursor advances even when no document changed, so the next call starts from
                // the new position while the revision stays the same.
                kept!.Cursor = changedCursor;
                // The caller gets an ordinal copy, so later patches to the kept dictionary do not
                // alter a result already handed out.
                return new DocumentParts<T>(
                    new Dictionary<string, T>(dictionary!, StringComparer.Ordinal),
                    kept.Revision,
                    new ReadOnlyArray<(long, long, IReadOnlySet<string>)>(kept.History.ToArray()));
            }
            // Reaching here means nothing was kept, the context differed or the ledger could not
            // patch; Refused never pays for a whole load.
            if (cold == ColdLoad.Refused)
                return null!;
            // Test hook that reports a whole read made while this thread holds the writer gate.
            if (writerSide && Monitor.IsEntered(_gate))
                WholeReadUnderWriterGateForTests?.Invoke(jobId, name);
            if (cold == ColdLoad.OnSnapshot)
            {
                using var snapshot = OpenReadSnapshotConnection(name);
                using var snapshotTransaction = snapshot.BeginTransaction(deferred: true);
                // The cursor and the load share one deferred snapshot transaction, so both
                // describe the same state.
                var snapshotCursor = CurrentLedgerCursor(snapshot, snapshotTransaction);
                var loadedFromSnapshot = load(snapshot, snapshotTransaction, null);
                var snapshotRevision = Interlocked.Increment(ref _derivationRevisions);
                // When StoreCursorChangedSince reports a change after the snapshot cursor, the
                // load is returned but not kept.
                if (StoreCursorChangedSince(snapshotCursor))
                    return new DocumentParts<T>(loadedFromSnapshot, snapshotRevision, null);
                var replacement = new DocumentDerivation
                {
                    Context = context,
                    Cursor = snapshotCursor,
                    Revision = snapshotRevision,
                    ByDocument = new Dictionary<string, T>(loadedFromSnapshot, StringComparer.Ordinal),
                    Sources = sources,
                    RowMoves = rowMoves
                };
                // The derivation is stored only if this gate is still the key's active gate, so a
                // key forgotten meanwhile is not brought back; the load is returned either way.
                KeepWhileGateIs(gates, derivations, (jobId, name), gate, replacement);
                return new DocumentParts<T>(loadedFromSnapshot, snapshotRevision, null);
            }
            LedgerCursor cursor;
            using (GuardWriterBackedRead(connection))
                cursor = CurrentLedgerCursor(connection, transaction);
            // If the cursor has already moved, the gate is released before the load and the result
            // is never kept.
            if (StoreCursorChangedSince(cursor))
            {
                Monitor.Exit(gate);
                keptGate = false;
                return new DocumentParts<T>(load(connection, transaction, null), Interlocked.Increment(ref _derivationRevisions), null);
            }
            // The second check catches changes made during the load; in that case the result is
            // returned without being kept.
            var loadedFromWriter = load(connection, transaction, null);
            var revision = Interlocked.Increment(ref _derivationRevisions);
            if (StoreCursorChangedSince(cursor))
                return new DocumentParts<T>(loadedFromWriter, revision, null);
            var replacementDerivation = new DocumentDerivation
            {
                Context = context,
                Cursor = cursor,
                Revision = revision,
                ByDocument = new Dictionary<string, T>(loadedFromWriter, StringComparer.Ordinal),
                Sources = sources,
                RowMoves = rowMoves
            };
            KeepWhileGateIs(gates, derivations, (jobId, name), gate, replacementDerivation);
            return new DocumentParts<T>(loadedFromWriter, revision, null);
        }
        finally
        {
            // Releases the gate unless the writer path already released it.
            if (keptGate)
                Monitor.Exit(gate);
        }
    }
    /// <summary>
    /// A ledger read on the shared writer connection holds the writer gate (reentrant, so the
    /// writer's own callers pass straight through); a thread's read lane or a snapshot connection
    /// needs none.
    /// </summary>
    private IDisposable? GuardWriterBackedRead(SqliteConnection connection)
        => ReferenceEquals(connection, _writerConnection) ? Enter() : null;
    /// <summary>
    /// Takes both locks in the same order as every other method here, gates first and derivations
    /// second.
    /// </summary>
    private bool DerivationKept(bool writerSide, string jobId, string name)
    {
        var derivations = writerSide ? _documentDerivations : _otherDerivations;
        lock (writerSide ? _documentDerivationGates : _otherDerivationGates)
            lock (derivations) return derivations.ContainsKey((jobId, name));
    }
    /// <summary>
    /// True only while the kept derivation still has the given revision; for example, a caller
    /// holding revision 7 learns that it is stale once a patch bumps it to 8.
    /// </summary>
    private bool DerivationKeptAt(bool writerSide, string jobId, string name, long revision)
    {
        var derivations = writerSide ? _documentDerivations : _otherDerivations;
        lock (writerSide ? _documentDerivationGates : _otherDerivationGates)
            lock (derivations)
                return derivations.TryGetValue((jobId, name), out var tracked) && tracked.Revision == revision;
    }
    /// <summary>
    /// Stores the derivation only while the gate is still active for the key; returns false when
    /// the key was forgotten or its gate replaced.
    /// </summary>
    private static bool KeepWhileGateIs(
        Dictionary<(string, string), object> gates,
        Dictionary<(string, string), DocumentDerivation> derivations,
        (string, string) key,
        object gate,
        DocumentDerivation derivation)
    {
        lock (gates)
        {
            if (!gates.TryGetValue(key, out var active) || active != gate)
                return false;
            lock (derivations)
                derivations[key] = derivation;
            return true;
        }
    }
    /// <summary>
    /// Returns the writer-side gate for a key, creating it the same way DeriveKept does, so both
    /// paths lock the same object.
    /// </summary>
    private object WriterDerivationGate((string, string) key)
    {
        lock (_documentDerivationGates)
        {
            if (!_documentDerivationGates.TryGetValue(key, out var gate))
                _documentDerivationGates[key] = gate = new object();
            return gate;
        }
    }
    /// <summary>
    /// Does not wait: if another thread holds the gate, for example during DeriveKept, the
    /// hand-over is dropped and false is returned.
    /// </summary>
    private bool KeepHandedOverDerivation((string, string) key, object gate, DocumentDerivation derivation)
    {
        if (!Monitor.TryEnter(gate))
            return false;
        try { return KeepWhileGateIs(_documentDerivationGates, _documentDerivations, key, gate, derivation); }
        finally { Monitor.Exit(gate); }
    }
    /// <summary>
    /// Removes the writer-side derivation only when the predicate accepts it, under both locks so
    /// it cannot interleave with KeepWhileGateIs.
    /// </summary>
    private void DropWriterDerivationIf((string, string) key, Func<DocumentDerivation, bool> drop)
    {
        lock (_documentDerivationGates)
            lock (_documentDerivations)
                if (_documentDerivations.TryGetValue(key, out var derivation) && drop(derivation))
                    _documentDerivations.Remove(key);
    }
    /// <summary>
    /// Removing a key's gate makes a DeriveKept thread waiting on the old gate retry, and it makes
    /// KeepWhileGateIs refuse to store under the old gate. The gate map is chosen by the identity
    /// of the derivations map.
    /// </summary>
    private void ForgetDerivations(Dictionary<(string Job, string Name), DocumentDerivation> derivations, Func<(string Job, string Name), bool> forget)
    {
        var gates = ReferenceEquals(derivations, _documentDerivations) ? _documentDerivationGates : _otherDerivationGates;
        lock (gates)
        {
            // Keys are copied with ToList before removal because a dictionary cannot be changed
            // while it is being enumerated.
            foreach (var key in gates.Keys.Where(forget).ToList())
                gates.Remove(key);
            lock (derivations)
                foreach (var key in derivations.Keys.Where(forget).ToList())
                    derivations.Remove(key);
        }
    }
    /// <summary>
    /// Null means no filter; otherwise the JSON array is bound to $documents for json_each.
    /// </summary>
    private static string? DocumentFilter(IReadOnlyCollection<string>? documents)
        => documents is null ? (string?)null : JsonSerializer.Serialize(documents);
    /// <summary>
    /// With no documents the fragment is "1", which matches every row. The keyed form appends '' so
    /// the column is compared as text; for example, column doc_id yields "(doc_id || '') IN (SELECT
    /// value FROM json_each($documents))".
    /// </summary>
    private static string OnlyDocuments(IReadOnlyCollection<string>? documents, string column, bool keyed = false)
        => documents is null ? "1" :
            keyed ? "(" + column + " || '') IN (SELECT value FROM json_each($documents))" :
            column + " IN (SELECT value FROM json_each($documents))";
    /// <summary>
    /// With a filter, the json_each rows drive a cross join and each joined row must equal
    /// wanted.value as text. Without one, this fragment and the join keyword are empty and the
    /// match is "1".
    /// </summary>
    private static string DrivenBy(IReadOnlyCollection<string>? documents)
        => documents is null ? "" : "json_each($documents) AS wanted CROSS JOIN";
    private static string DrivenJoin(IReadOnlyCollection<string>? documents) => documents is null ? "" : "CROSS ";
    private static string DrivenMatch(IReadOnlyCollection<string>? documents, string column)
        => documents is null ? "1" : "(" + column + " || '') = wanted.value";
    /// <summary>
    /// The index hint appears only in filtered queries.
    /// </summary>
    private static string IndexedBy(IReadOnlyCollection<string>? documents, string index)
        => documents is null ? "" : "INDEXED BY " + index;
    /// <summary>
    /// Takes a correction's document from target_id: a blank value becomes NULL and never matches,
    /// "inv7:3" becomes "inv7", and a value without a colon is used whole.
    /// </summary>
    private static string OnlyCorrectionDocuments(IReadOnlyCollection<string>? documents)
        => documents is null ? "1" :
            "(CASE WHEN TRIM(target_id)='' THEN NULL WHEN instr(target_id,':')>0 THEN substr(target_id,1,instr(target_id,':')-1) ELSE target_id END) IN (SELECT value FROM json_each($documents))";
    /// <summary>
    /// Blank ids return null without a query, and a missing row returns null. A stored payload that
    /// deserializes to null throws.
    /// </summary>
    internal AcquisitionProcessingMode? ReadProcessingMode(string jobId, string acquisitionId)
    {
        if (string.IsNullOrWhiteSpace(jobId) || string.IsNullOrWhiteSpace(acquisitionId))
            return null;
        using var _ = Enter();
        using var command = _connection.CreateCommand();
        command.CommandText = "SELECT payload_json FROM wave_journal WHERE job_id=$job AND acquisition_id=$acquisition AND kind=$kind AND entry_key='mode';";
        command.Parameters.AddWithValue("$job", jobId);
        command.Parameters.AddWithValue("$acquisition", acquisitionId);
        command.Parameters.AddWithValue("$kind", ProcessingModeJournalKind);
        return command.ExecuteScalar() is string payload
            ? JsonSerializer.Deserialize<AcquisitionProcessingMode>(payload, _json) ??
                throw new InvalidDataException("The acquisition Processing mode checkpoint is invalid.")
            : null;
    }
    /// <summary>
    /// A stored mode is applied through Apply; without a checkpoint, the context is returned as
    /// given.
    /// </summary>
    internal SemanticWorkContext RestoreProcessingMode(SemanticWorkContext context)
        => ReadProcessingMode(context.JobId, context.AcquisitionId)?.Apply(context) ?? context;
    /// <summary>
    /// Runs under the writer gate throughout. It captures the context's extraction preference, OCR
    /// profile and automatic flag, replaces the journal entry, then reads the entry back, so the
    /// result reflects what the journal holds.
    /// </summary>
    internal SemanticWorkContext PinProcessingMode(string jobId, string acquisitionId, SemanticWorkContext context)
    {
        using var _ = Enter();
        var mode = new AcquisitionProcessingMode(
            context.ExtractionPreference,
            context.OcrProfile,
            context.ExtractionPreferenceAutomatic);
        mode.Apply(context);
        RecordWaveEntry(jobId, acquisitionId, ProcessingModeJournalKind,
            "mode", mode, replaceExisting: true);
        return ReadProcessingMode(jobId, acquisitionId)?.Apply(context) ?? context;
    }
    /// <summary>
    /// Journal kind for the checkpoint; the entry key is always 'mode'.
    /// </summary>
    private const string ProcessingModeJournalKind = "processing-mode-v1";
    /// <summary>
    /// Builds the guidance learning pass: attempted items, failures, the rule memo and the frozen
    /// experiment are remembered across rounds of the same returned delegate.
    /// </summary>
    internal Func<Action<string>, CancellationToken, Task<ReadingLearningOutcome>> InstructionLearningWork(
        string sessionId,
        string jobId,
        Func<bool> busy,
        Func<IReadOnlyList<PageResult>, DocumentTypeSchema, CancellationToken, Task<ProductionLearningReading>> readProduction,
        Func<string>? readerIdentity = null,
        Func<LearningRuleRequest, CancellationToken, Task<LearningRuleProposals>>? reason = null)
    {
        // Each call makes a fresh scope, and the failures list comes from LearnerFailures for the
        // session.
        var learning = new GuidanceLearningScope
        {
            busy = busy,
            store = this,
            jobId = jobId,
            readerIdentity = readerIdentity!,
            attempted = new HashSet<string>(StringComparer.Ordinal),
            failures = LearnerFailures(sessionId),
            sessionId = sessionId,
            readProduction = readProduction,
            reason = reason!,
            memo = new LearningRuleMemo(),
            frozen = new FrozenExperiment()
        };
        // The method group is bound to this scope instance, so its state persists across calls to
        // the returned delegate.
        return learning.LearnNextGuidanceAsync;
    }

    /// <summary>
    /// Sorts documents and answers ordinally so dictionary order cannot change the hash.
    /// {"d1":{"total":"5"}} serializes as [["d1",[["total","5"]]]] before SHA-256 is applied and
    /// hex-encoded.
    /// </summary>
    internal static string ScoredTruthIdentity(IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> truth)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(
            truth.OrderBy(document => document.Key, StringComparer.Ordinal)
                .Select(document => new object[]
                {
                    document.Key,
                    document.Value
                        .OrderBy(answer => answer.Key, StringComparer.Ordinal)
                        .Select(answer => new[] { answer.Key, answer.Value })
                        .ToArray()
                })
                .ToArray()))));

    /// <summary>
    /// Cancellation is checked before and after the write. If the token fires after the insert, the
    /// transaction is disposed without Commit, and the owner check runs inside the same
    /// transaction.
    /// </summary>
    private void RecordInstructionResult(string sessionId, string jobId, DedicatedFieldPlan plan, ProductionInstructionResult result, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        using var _ = Enter();
        using var transaction = _connection.BeginTransaction();
        RequireLearningExperimentOwner(sessionId, jobId, transaction);
        RecordInstructionResultCore(transaction, sessionId, jobId, plan, result);
        token.ThrowIfCancellationRequested();
        transaction.Commit();
    }

    private void RecordInstructionResultCore(SqliteTransaction transaction, string sessionId, string jobId, DedicatedFieldPlan plan, ProductionInstructionResult result)
    {
        var validation = result.Validation;
        // The serialized result is both stored and hashed, so the hash always matches the stored
        // JSON.
        var resultJson = JsonSerializer.Serialize(result, _json);
        var resultHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(resultJson)));
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = @"INSERT INTO learning_field_results(session_id,job_id,document_type,field_name,evidence_key,schema_key,
    recorded_at,outcome,model_reads,judged,before_right,after_right,regressions,applied,plan_json,result_json)
VALUES($session,$job,$type,$field,$key,$schema,$at,$outcome,$reads,$judged,$before,$after,$regressions,$applied,$plan,$result)
ON CONFLICT DO NOTHING;";
        command.Parameters.AddWithValue("$session", sessionId);
        command.Parameters.AddWithValue("$job", jobId);
        command.Parameters.AddWithValue("$type", plan.DocumentType);
        command.Parameters.AddWithValue("$field", plan.Field);
        // Embedding the result hash gives different results for the same evidence different keys.
        command.Parameters.AddWithValue("$key", "instruction:" + plan.EvidenceKey + ":" + resultHash);
        command.Parameters.AddWithValue("$schema", plan.SchemaKey);
        // Uses the round-trip "O" format in UTC.
        command.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("$outcome", result.Outcome);
        // Sums reader calls, training baseline reads and reasoning training calls, where missing
        // reasoning counts as 0.
        command.Parameters.AddWithValue("$reads", result.ReaderCalls + result.TrainingBaselineReads + (result.Reasoning?.TrainingReaderCalls ?? 0));
        // For line-items plans, judged counts tables, and before/after count tables whose cells
        // were right. Other plans use answer counts, and a missing validation yields 0.
        var lineItems = plan.Kind == "line-items";
        command.Parameters.AddWithValue("$judged", lineItems
            ? validation?.Tables?.Count ?? 0
            : validation?.Answers.Count ?? 0);
        command.Parameters.AddWithValue("$before", lineItems
            ? validation?.Tables?.Count(table => table.Cells.BeforeRight) ?? 0
            : validation?.BeforeRight ?? 0);
        command.Parameters.AddWithValue("$after", lineItems
            ? validation?.Tables?.Count(table => table.Cells.AfterRight) ?? 0
            : validation?.AfterRight ?? 0);
        command.Parameters.AddWithValue("$regressions", validation?.Regressions ?? 0);
        // Marked applied only for the outcome "validated".
        command.Parameters.AddWithValue("$applied", result.Outcome == "validated" ? 1 : 0);
        command.Parameters.AddWithValue("$plan", JsonSerializer.Serialize(plan, _json));
        command.Parameters.AddWithValue("$result", resultJson);
        command.ExecuteNonQuery();
    }
}
