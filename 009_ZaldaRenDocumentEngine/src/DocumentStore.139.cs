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
    /// Returns a copy of the cached per-document map for (jobId, name), patched from the change
    /// ledger when a kept derivation exists; otherwise loads it whole and keeps it if the ledger
    /// did not move. Returns null only when cold is Refused and the work would need a whole or
    /// snapshot load, or the gate is busy.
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
        // With incremental derivations off nothing is cached: every call loads everything and gets
        // a fresh revision with no history.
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
        // Writer-connection and other-connection derivations are kept apart, because the two
        // connections can see different committed states.
        var writerSide = connection == _writerConnection;
        var derivations = writerSide ? _documentDerivations : _otherDerivations;
        var gates = writerSide ? _documentDerivationGates : _otherDerivationGates;
        DocumentDerivation kept = null!;
        object gate;
        // The gate object can be removed by ForgetDerivations while this call waits on it. After
        // entering, the loop checks the gate is still the one registered for the key, and retries
        // with the new gate if not. This keeps two callers from working the same key under
        // different gates.
        while (true)
        {
            lock (gates)
                if (!gates.TryGetValue((jobId, name), out gate!))
                    gates[(jobId, name)] = gate = new();
            if (cold == ColdLoad.Refused)
            {
                // Refused callers never block: a gate held by another caller means a null result.
                if (!Monitor.TryEnter(gate))
                    return null!;
            }
            else
                Monitor.Enter(gate);
            bool current;
            // The gates lock is held around the derivations lock, the same order used by every
            // other method here, so the two locks cannot deadlock.
            lock (gates)
                if (current = gates.TryGetValue((jobId, name), out var activeGate) && activeGate == gate)
                    lock (derivations)
                        derivations.TryGetValue((jobId, name), out kept!);
            if (current)
                break;
            Monitor.Exit(gate);
        }
        // Tracks whether this call still owns the gate, since one path releases it early and the
        // finally block must not exit it twice.
        var keptGate = true;
        try
        {
            // A kept map built under a different context is treated as absent and fully reloaded.
            var dictionary = kept is not null && kept.Context == context
                ? kept.ByDocument as Dictionary<string, T>
                : null;
            var changedCursor = default(LedgerCursor);
            var changedDocuments = new HashSet<string>();
            var patched = false;
            Dictionary<string, T>? loaded = null;
            if (dictionary is not null)
            {
                using (GuardWriterBackedRead())
                {
                    patched = TryLedgerChanges(connection, transaction, jobId, kept!.Cursor, out changedCursor, out changedDocuments, sources, rowMoves);
                    // Patch sets of up to 400 documents are read on the current connection. Larger
                    // sets go to a separate snapshot connection so the writer is not held by a
                    // large partial load.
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
            // A failed ledger walk (patched false) falls through to a whole reload below instead
            // of patching.
            if (patched)
            {
                if (changedDocuments.Count > 0)
                {
                    loaded ??= load(connection, transaction, changedDocuments);
                    foreach (var document in changedDocuments)
                    {
                        // A changed document missing from the partial load has been deleted, so it
                        // is dropped from the map instead of keeping a stale value.
                        if (loaded.TryGetValue(document, out var value))
                            dictionary![document] = value;
                        else
                            dictionary!.Remove(document);
                    }
                    var changedRevision = Interlocked.Increment(ref _derivationRevisions);
                    // Each history entry records (from revision, to revision, changed documents),
                    // so a consumer holding an older revision can patch forward. Only the last 32
                    // steps are kept; older consumers must reload whole.
                    kept!.History.Add((kept.Revision, changedRevision, changedDocuments));
                    if (kept.History.Count > DerivationHistory)
                        kept.History.RemoveAt(0);
                    kept.Revision = changedRevision;
                }
                // The cursor advances even when no document changed, so the same ledger rows are
                // not walked again.
                kept!.Cursor = changedCursor;
                // Callers get a copy, so the kept dictionary can be patched later without
                // disturbing maps already handed out.
                return new DocumentParts<T>(
                    new Dictionary<string, T>(dictionary!, StringComparer.Ordinal),
                    kept.Revision,
                    new ReadOnlyArray<(long, long, IReadOnlySet<string>)>(kept.History.ToArray()));
            }
            if (cold == ColdLoad.Refused)
                return null!;
            // Test hook that fires when a whole load runs on the writer while the store gate is
            // held.
            if (writerSide && Monitor.IsEntered(_gate))
                WholeReadUnderWriterGateForTests?.Invoke(jobId, name);
            if (cold == ColdLoad.OnSnapshot)
            {
                using var snapshot = OpenReadSnapshotConnection(name);
                using var snapshotTransaction = snapshot.BeginTransaction(deferred: true);
                // The cursor is read inside the same deferred transaction as the load, so the kept
                // cursor matches exactly what was loaded.
                var snapshotCursor = CurrentLedgerCursor(snapshot, snapshotTransaction);
                var loadedFromSnapshot = load(snapshot, snapshotTransaction, null);
                var snapshotRevision = Interlocked.Increment(ref _derivationRevisions);
                // If the store has moved past the snapshot's cursor, the result is returned but
                // not kept. Keeping it would let a later patch skip changes that fall between the
                // snapshot and the newer cursor.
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
                // Keeping is skipped if the gate was replaced while loading, so a forgotten key is
                // not brought back.
                KeepWhileGateIs(gates, derivations, (jobId, name), gate, replacement);
                return new DocumentParts<T>(loadedFromSnapshot, snapshotRevision, null);
            }
            LedgerCursor cursor;
            using (GuardWriterBackedRead())
                cursor = CurrentLedgerCursor(connection, transaction);
            // The ledger already moved, so nothing will be kept. The gate is released before the
            // whole load so other callers are not held up by a result that cannot be cached.
            if (StoreCursorChangedSince(cursor))
            {
                Monitor.Exit(gate);
                keptGate = false;
                return new DocumentParts<T>(load(connection, transaction, null), Interlocked.Increment(ref _derivationRevisions), null);
            }
            var loadedFromWriter = load(connection, transaction, null);
            var revision = Interlocked.Increment(ref _derivationRevisions);
            // A second check after loading catches writes that landed during the load.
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
            if (keptGate)
                Monitor.Exit(gate);
        }
    }
    private bool DerivationKept(bool writerSide, string jobId, string name)
    {
        var derivations = writerSide ? _documentDerivations : _otherDerivations;
        lock (writerSide ? _documentDerivationGates : _otherDerivationGates)
            lock (derivations) return derivations.ContainsKey((jobId, name));
    }
    private bool DerivationKeptAt(bool writerSide, string jobId, string name, long revision)
    {
        var derivations = writerSide ? _documentDerivations : _otherDerivations;
        lock (writerSide ? _documentDerivationGates : _otherDerivationGates)
            lock (derivations)
                return derivations.TryGetValue((jobId, name), out var tracked) && tracked.Revision == revision;
    }
    /// <summary>
    /// Stores the derivation only while the given gate is still the registered one for the key, and
    /// reports whether it did.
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
    /// Does not wait: if someone else holds the gate, the handed-over derivation is discarded and
    /// false is returned.
    /// </summary>
    private bool KeepHandedOverDerivation((string, string) key, object gate, DocumentDerivation derivation)
    {
        if (!Monitor.TryEnter(gate))
            return false;
        try { return KeepWhileGateIs(_documentDerivationGates, _documentDerivations, key, gate, derivation); }
        finally { Monitor.Exit(gate); }
    }
    private void DropWriterDerivationIf((string, string) key, Func<DocumentDerivation, bool> drop)
    {
        lock (_documentDerivationGates)
            lock (_documentDerivations)
                if (_documentDerivations.TryGetValue(key, out var derivation) && drop(derivation))
                    _documentDerivations.Remove(key);
    }
    /// <summary>
    /// Removes the gates together with the derivations. Callers waiting on a removed gate notice
    /// the swap and retry, and their later KeepWhileGateIs calls are refused.
    /// </summary>
    private void ForgetDerivations(Dictionary<(string Job, string Name), DocumentDerivation> derivations, Func<(string Job, string Name), bool> forget)
    {
        var gates = ReferenceEquals(derivations, _documentDerivations) ? _documentDerivationGates : _otherDerivationGates;
        lock (gates)
        {
            foreach (var key in gates.Keys.Where(forget).ToList())
                gates.Remove(key);
            lock (derivations)
                foreach (var key in derivations.Keys.Where(forget).ToList())
                    derivations.Remove(key);
        }
    }
    private static string? DocumentFilter(IReadOnlyCollection<string>? documents)
        => documents is null ? (string?)null : JsonSerializer.Serialize(documents);
    /// <summary>
    /// With no filter the clause is the constant true "1". The keyed form concatenates with '' so
    /// non-text keys compare as text against the JSON values.
    /// </summary>
    private static string OnlyDocuments(IReadOnlyCollection<string>? documents, string column, bool keyed = false)
        => documents is null ? "1" :
            keyed ? "(" + column + " || '') IN (SELECT value FROM json_each($documents))" :
            column + " IN (SELECT value FROM json_each($documents))";
    /// <summary>
    /// When filtered, json_each drives the join so each wanted document is looked up, instead of
    /// the table being scanned.
    /// </summary>
    private static string DrivenBy(IReadOnlyCollection<string>? documents)
        => documents is null ? "" : "json_each($documents) AS wanted CROSS JOIN";
    private static string DrivenJoin(IReadOnlyCollection<string>? documents) => documents is null ? "" : "CROSS ";
    private static string DrivenMatch(IReadOnlyCollection<string>? documents, string column)
        => documents is null ? "1" : "(" + column + " || '') = wanted.value";
    private static string IndexedBy(IReadOnlyCollection<string>? documents, string index)
        => documents is null ? "" : "INDEXED BY " + index;
    /// <summary>
    /// A correction target's document is the part before the first ':', or the whole id when there
    /// is no ':'. Blank targets map to NULL and never match.
    /// </summary>
    private static string OnlyCorrectionDocuments(IReadOnlyCollection<string>? documents)
        => documents is null ? "1" :
            "(CASE WHEN TRIM(target_id)='' THEN NULL WHEN instr(target_id,':')>0 THEN substr(target_id,1,instr(target_id,':')-1) ELSE target_id END) IN (SELECT value FROM json_each($documents))";
    /// <summary>
    /// Blank ids return null without touching the database. A stored payload that deserializes to
    /// null throws instead of reading as "no mode".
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
    /// With no saved mode the context is returned unchanged.
    /// </summary>
    internal SemanticWorkContext RestoreProcessingMode(SemanticWorkContext context)
        => ReadProcessingMode(context.JobId, context.AcquisitionId)?.Apply(context) ?? context;
    internal SemanticWorkContext PinProcessingMode(string jobId, string acquisitionId, SemanticWorkContext context)
    {
        using var _ = Enter();
        var mode = new AcquisitionProcessingMode(
            context.ExtractionPreference,
            context.OcrProfile,
            context.ExtractionPreferenceAutomatic);
        // The context is updated in place before it is recorded. The read-back then applies
        // whatever is actually stored, which may differ if another writer got there first.
        mode.Apply(context);
        RecordWaveEntry(jobId, acquisitionId, ProcessingModeJournalKind,
            "mode", mode, preserveExisting: false);
        return ReadProcessingMode(jobId, acquisitionId)?.Apply(context) ?? context;
    }
    /// <summary>
    /// The "-v1" kind is part of the stored key; changing it orphans modes already saved.
    /// </summary>
    private const string ProcessingModeJournalKind = "processing-mode-v1";
    /// <summary>
    /// Builds a learning pass that makes at most 4 selection rounds and retries when the reader is
    /// busy. Attempted items and failures are remembered across rounds of the same returned
    /// delegate.
    /// </summary>
    internal Func<Action<string>, CancellationToken, Task<ReadingLearningOutcome>> InstructionLearningWork(
        string sessionId,
        string jobId,
        Func<bool> busy,
        Func<IReadOnlyList<PageResult>, DocumentTypeSchema, CancellationToken, Task<ProductionLearningReading>> readProduction,
        Func<string>? readerIdentity = null,
        Func<LearningRuleRequest, CancellationToken, Task<LearningRuleProposals>>? reason = null)
    {
        var attempted = new HashSet<string>(StringComparer.Ordinal);
        var memo = new LearningRuleMemo();
        var failures = LearnerFailures(sessionId);
        var frozen = new FrozenExperiment();
        return async (report, token) =>
        {
            // Each round returns or loops. Hitting the round limit gives Retry, not Complete, so
            // work that is not finished is picked up later.
            for (var loop = 0; ; loop++)
            {
                if (loop >= 4 || busy()) return ReadingLearningOutcome.Retry("bounded");
                string? acquisitionId = null;
                DedicatedFieldPlan? plan = null;
                lock (_gate)
                {
                    using var command = _connection.CreateCommand();
                    command.CommandText = @"SELECT priorities_json,recorded_at,acquisition_id,test_set_identity,document_type_id
FROM learning_class_priorities WHERE session_id=$session ORDER BY recorded_at,acquisition_id,start_page;";
                    command.Parameters.AddWithValue("$session", sessionId);
                    using var reader = command.ExecuteReader();
                    // Priorities are taken oldest first. The first field of the first eligible
                    // item, ordered by field name, becomes the plan. Items already attempted, from
                    // another learning class, or without a page start are skipped.
                    while (acquisitionId is null && reader.Read())
                    {
                        var target = JsonSerializer.Deserialize<LearningAttempt>(reader.GetString(0), _json);
                        if (target is null || !SameLearningClass(target, _acquisitions.GetSnapshot()) ||
                            attempted.Contains(target.ItemId)) continue;
                        foreach (var field in target.Fields.OrderBy(f => f.Field, StringComparer.Ordinal))
                        {
                            var candidate = new DedicatedFieldPlan(target.DocumentType, field.Field);
                            if (LearnerHasFinishedFailure(sessionId, candidate, failures)) continue;
                            if (AcquisitionPageStart(target) is not null)
                            {
                                acquisitionId = target.AcquisitionId;
                                plan = candidate;
                                break;
                            }
                        }
                    }
                }
                // Nothing left to learn ends the pass as complete.
                if (acquisitionId is null || plan is null) return ReadingLearningOutcome.Complete();
                var collected = SavedResults(acquisitionId, jobId);
                var selectedProduction = plan.Kind == "line-items"
                    ? SavedResults(acquisitionId).Select(record => record.page).ToArray()
                    : collected.Select(record => record.page).ToArray();
                var truth = GroundTruthFieldsForPages(
                    SavedResults(acquisitionId)[0].page.CorpusRoot ?? string.Empty,
                    plan.DocumentType,
                    SavedResults(acquisitionId).Select(record => record.page.SourcePage));
                // Without labeled truth the score comes from the collected output itself. With
                // truth, the output is scored against it.
                IReadOnlyDictionary<string, string> scored = truth is not { Count: > 0 }
                    ? (plan.Kind == "line-items"
                        ? TruthFields(collected)
                        : ScorableFields(collected, plan.DocumentType))
                    : TruthScoredOutputFields(plan.DocumentType, collected, truth);
                // The experiment's truth is the retained scored fields under this acquisition. The
                // full ground truth is used only when scoring against it kept nothing.
                var experimentTruth = truth is not { Count: > 0 }
                    ? new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.Ordinal)
                    {
                        [acquisitionId] = RetainedTruthFields(scored)
                    }
                    : scored.Count > 0
                        ? new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.Ordinal)
                            { [acquisitionId] = RetainedTruthFields(scored) }
                        : truth;
                var scorable = experimentTruth.Sum(item => item.Value.Count);
                // The production read runs only when every selected page is collected and there is
                // something to score. Otherwise reading stays null and the branches below schedule
                // recovery.
                var synchronous = !busy() && collected.Count == selectedProduction.Length && scorable > 0 && loop < 4 &&
                    AttentionLearningThreshold.AdmitsScorableFields(selectedProduction, scored.Count);
                var reading = synchronous
                    ? await readProduction(selectedProduction, new DocumentTypeSchemaCatalog(_contract).ForDocumentType(plan.DocumentType), token).ConfigureAwait(false)
                    : null;
                lock (_gate)
                {
                    // The cancellation check sits inside the lock and before the transaction, so a
                    // cancelled run writes nothing.
                    token.ThrowIfCancellationRequested();
                    using var transaction = _connection.BeginTransaction();
                    RequireLearningExperimentOwner(sessionId, jobId, transaction);
                    var suppressed = SuppressFinishedLearnerFailure(
                        transaction,
                        sessionId,
                        plan,
                        failures);
                    var supported = plan.Kind == "line-items" ||
                        (plan.Kind == "attention-learning"
                            ? AttentionLearningThreshold.AdmitsScorableFields(
                                collected.Select(record => record.page).ToArray(),
                                scorable)
                            : SchemaLearningThreshold.AdmitsScorableFields(collected.Select(record => record.page).ToArray(), scorable));
                    if (!suppressed && reading is not null && collected.Count == selectedProduction.Length && scorable > 0 && supported)
                    {
                        ProductionInstructionResult? experiment = null;
                        var testSetIdentity = ScoredTruthIdentity(experimentTruth);
                        // Up to 3 tries. A frozen experiment that cannot evaluate is deleted and
                        // the next try starts a fresh search.
                        for (var attempt = 0; attempt < 3 && experiment is null; attempt++)
                        {
                            token.ThrowIfCancellationRequested();
                            frozen ??= FrozenExperiment.Load(sessionId, jobId, acquisitionId, plan, testSetIdentity);
                            experiment = frozen is null
                                ? ProductionInstructionLearning.Evaluate(
                                    plan,
                                    collected,
                                    experimentTruth,
                                    reading,
                                    null,
                                    report,
                                    readerModelId: readerIdentity?.Invoke(),
                                    learningReason: reason,
                                    testSet: acquisitionId,
                                    memo: memo)
                                : frozen.Evaluate(plan, collected, experimentTruth, reading, readerIdentity?.Invoke(), report, reason);
                            if (experiment is null)
                            {
                                frozen = null;
                                FrozenExperiment.Delete(transaction, acquisitionId, plan);
                            }
                        }
                        token.ThrowIfCancellationRequested();
                        frozen ??= FrozenExperiment.Load(sessionId, jobId, acquisitionId, plan, testSetIdentity);
                        // Only rejected or no-improvement results advance the frozen queue.
                        if (experiment?.Outcome is "rejected" or "no_observed_improvement") frozen?.Record(experiment);
                        testSetIdentity = ScoredTruthIdentity(experimentTruth);
                        FrozenExperiment.Save(transaction, sessionId, jobId, acquisitionId, plan, testSetIdentity, frozen, _json);
                        token.ThrowIfCancellationRequested();
                        if (experiment is not null)
                        {
                            using var expire = _connection.CreateCommand();
                            expire.Transaction = transaction;
                            // Earlier results for this field are marked not applied before the new
                            // one is recorded, so at most the newest result stays applied.
                            expire.CommandText = @"UPDATE learning_field_results SET applied=0
WHERE session_id=$session AND job_id=$job AND document_type=$type AND field_name LIKE '%:' || $wave";
                            expire.Parameters.AddWithValue("$session", sessionId);
                            expire.Parameters.AddWithValue("$job", jobId);
                            expire.Parameters.AddWithValue("$type", plan.DocumentType);
                            expire.Parameters.AddWithValue("$wave", plan.Field);
                            expire.ExecuteNonQuery();
                            RecordInstructionResultCore(transaction, sessionId, jobId, plan, experiment);
                            if (experiment.Outcome == "validated" && experiment.CandidateInstructions is { Count: > 0 } candidateInstructions)
                            {
                                // The candidate id is a SHA-256 of the serialized instructions, so
                                // identical instructions always register under the same id.
                                var candidateId = "attention:" + SHA256.HashData(Encoding.UTF8.GetBytes(
                                    JsonSerializer.Serialize(candidateInstructions, _json)))
                                    .Aggregate(new StringBuilder(), (b, value) => b.Append(value.ToString("x2"))).ToString();
                                LearningAttentionRevisionStore.Register(transaction, plan.DocumentType, plan.Field, plan.SchemaKey, plan.EvidenceKey, candidateId, candidateInstructions, jobId);
                            }
                            // The savepoint lets a failed head selection be undone without losing
                            // the result already recorded in this transaction.
                            transaction.Save("selected_revision_identity");
                            try
                            {
                                if (!LearningAttentionRevisionStore.TrySelectRecordedHead(
                                    transaction,
                                    plan.DocumentType,
                                    plan.Field,
                                    out var identity,
                                    out var missing))
                                    throw new InvalidOperationException("The recorded Attention Revision chain is malformed.");
                                SelectedAttentionInstructions(
                                    _writerConnection,
                                    transaction,
                                    plan.DocumentType,
                                    plan.Field,
                                    plan.SchemaKey,
                                    identity,
                                    missing);
                            }
                            catch (Exception ex) when (ex is not OperationCanceledException)
                            {
                                // Only the work after the savepoint is rolled back. The outer
                                // transaction stays open; leaving through the using block disposes
                                // it.
                                transaction.Rollback("selected_revision_identity");
                                Console2.Error($"[{jobId}] could not acknowledge accepted corrections: {ex.Message}");
                                return ReadingLearningOutcome.Retry("corrections");
                            }
                            CreateProductionRevision(
                                transaction,
                                sessionId,
                                jobId,
                                new LearningRevisionRequest(
                                    plan.DocumentType,
                                    plan.Field,
                                    plan.SchemaKey,
                                    plan.EvidenceKey,
                                    plan.Instruction,
                                    true,
                                    [],
                                    experiment.BeforeRight,
                                    experiment.Judged,
                                    acquisitionId,
                                    null,
                                    "rejected"),
                                readerIdentity?.Invoke(),
                                experiment);
                            if (experiment.Outcome == "validated")
                            {
                                transaction.Commit();
                                return ReadingLearningOutcome.Complete();
                            }
                            transaction.Commit();
                        }
                        else if (frozen?.Exhausted == true) transaction.Commit();
                        else transaction.Rollback();
                    }
                    else if (truth is not { Count: > 0 } && collected.Count == selectedProduction.Length && scorable > 0 && supported)
                        transaction.Commit();
                    else if (truth is not { Count: > 0 } && !busy() && scorable > 0 && supported
                        ? CanScheduleRecovery(transaction, LearningRecovery.UnlabeledLearning, acquisitionId, plan, "waiting")
                        : CanScheduleRecovery(
                            transaction,
                            truth is { Count: > 0 }
                                ? LearningRecovery.UnsupportedLabeledLearning
                                : busy()
                                    ? LearningRecovery.ReaderBusy
                                    : collected.Count == selectedProduction.Length
                                        ? LearningRecovery.UnlabeledLearning
                                        : LearningRecovery.PurposedReadingOutstanding,
                            acquisitionId, plan, "waiting"))
                        transaction.Commit();
                    else
                    {
                        // Past this point the item cannot proceed, so it is marked attempted and
                        // the next round picks another.
                        attempted.Add(plan.ItemId);
                        transaction.Commit();
                        if (truth is { Count: > 0 } && reading is not null)
                            RecordOutcome(sessionId, jobId, LearningRecovery.UnsupportedLabeledLearning, acquisitionId, attempted.Count);
                        else if (truth is not { Count: > 0 } && !busy() && scorable > 0 && synchronous && supported)
                        {
                            var bounded = TrainingReaderCallBudget(plan, scorable);
                            RecordMeasurement(sessionId, jobId, acquisitionId,
                                LearningMeasurement.AttentionLearningExperiment(
                                    acquisitionId, reading.Request.Reads, bounded, 0, 0, 0,
                                    reasoningMs: 0, totalMs: 0));
                            RecordOutcome(sessionId, jobId, LearningRecovery.UnlabeledLearning, acquisitionId, attempted.Count);
                        }
                    }
                }
            }
        };
    }

    /// <summary>
    /// Runs one experiment for a requested field and records the result. A schema-key mismatch or
    /// missing supplemental truth ends it early with a schema or skipped result.
    /// </summary>
    internal async Task<ProductionInstructionResult> RunInstructionLearningExperimentAsync(
        string sessionId,
        string jobId,
        DedicatedFieldPlan requested,
        Func<bool> busy,
        Action<string> report,
        CancellationToken token,
        Func<IReadOnlyList<PageResult>, DocumentTypeSchema, CancellationToken, Task<ProductionLearningReading>> readProduction,
        Func<string>? readerIdentity = null,
        Func<LearningRuleRequest, CancellationToken, Task<LearningRuleProposals>>? reason = null,
        LearningRuleMemo? memo = null,
        RetainedOriginalCoverage? coverage = null,
        FrozenExperiment? frozen = null)
    {
        var acquisitionId = AcquisitionIdentity(requested.AcquisitionId
            ?? throw new ArgumentException("Dedicated learning requires an acquisition.", nameof(requested)));
        var collected = SavedResults(acquisitionId);
        var currentAttentionSchema = SchemaKeyForCatalog(
            DocumentTypeSchema.FromContract(_settings, requested.DocumentType).AttentionKeyIdentity(),
            _settings);
        // The plan's schema key is stale, so a schema-proof result is recorded under the current
        // key and no experiment runs.
        if (currentAttentionSchema != requested.SchemaKey)
            using (Enter())
            using (var transaction = _connection.BeginTransaction())
            {
                RequireLearningExperimentOwner(sessionId, jobId, transaction);
                var schemaPlan = new DedicatedFieldPlan(
                    requested.DocumentType,
                    requested.Field,
                    requested.Kind,
                    schemaKey: currentAttentionSchema);
                var method = schemaPlan.Kind == "line-items"
                    ? "live_complete_table_schema_proof"
                    : "live_field_schema_proof";
                var result = ProductionInstructionResult.Schema(
                    schemaPlan,
                    method,
                    collected.Sum(record => record.page.Model?.ReadCalls ?? record.page.StageCalls));
                RecordInstructionResultCore(transaction, sessionId, jobId, schemaPlan, result);
                transaction.Commit();
                return result;
            }
        var plan = requested;
        var pages = collected.Select(record => record.page).ToArray();
        var schema = new DocumentTypeSchemaCatalog(_contract).ForDocumentType(requested.DocumentType);
        var supplemental = GroundTruthFieldsForCollectedPages(collected, requested.DocumentType, [acquisitionId]);
        if (pages.Length == 0 || supplemental is not { Count: > 0 })
            return ProductionInstructionResult.Skipped(new() { Attempted = true, Outcome = "unverified", Reason = "live_unlabeled_learning_requires_supplemental_truth" });
        var prior = SavedResults(acquisitionId).Take(ResolvedLearningPages(acquisitionId))
            .OrderBy(record => record.attempt).ThenBy(record => record.page.SourcePage).ToArray();
        // When earlier results already cover every page, they are reused and no new production
        // read is made.
        var reading = prior.Length == pages.Length
            ? new ProductionLearningReading(new ModelTaskRequest("complement"), new LearnedReadingResponse(), [])
            : await readProduction(pages, schema, token).ConfigureAwait(false);
        var measurement = reading.Request with
        {
            TaskName = prior.Length == pages.Length
                ? "reuse the dedicated" + (requested.Kind == "line-items" ? " table" : string.Empty) + " learning pass"
                : "hold out the" + (requested.Kind == "line-items" ? " table" : string.Empty) + " field and continue unrestricted OCR"
        };
        // A read with no revisions still has its call reservation and measurement recorded before
        // it is skipped.
        if (reading.Response.Revisions is not { Count: > 0 })
        {
            RecordCallReservation(sessionId, jobId, RemainingReaderReads(measurement), LearningCallReason.Experiment);
            RecordMeasurement(sessionId, jobId, acquisitionId, LearningMeasurement.ModelTask(measurement));
            return ProductionInstructionResult.Skipped(new() { Outcome = "unverified", Reason = reading.Response.SchemaViolation ?? "structured_open_production_read_incomplete", Measurement = measurement });
        }
        RecordMeasurement(sessionId, jobId, acquisitionId, LearningMeasurement.ModelTask(measurement));
        var observedTruth = plan.Kind == "line-items"
            ? null
            : ObservedExperimentTruthFields(plan, collected, supplemental, reading.Response);
        var truthSource = plan.Kind == "line-items" || observedTruth is not { Count: > 0 }
            ? supplemental
            : observedTruth;
        var truth = TruthScoredOutputFields(
            requested.DocumentType,
            collected,
            truthSource);
        if (truth.Count == 0)
            return ProductionInstructionResult.Skipped(new() { Outcome = "unverified", Reason = "live_unlabeled_learning_scored_no_truth_without_testing_alone", Measurement = measurement });
        // Observed truth replaces the supplemental truth only when it is non-empty.
        var experimentTruth = observedTruth is { Count: > 0 } ? truthSource : new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.Ordinal)
        {
            [acquisitionId] = truth
        };
        var truthIdentity = ScoredTruthIdentity(experimentTruth);
        var learningDocument = collected.FirstOrDefault()?.page.SourceDocument?.Trim() ?? string.Empty;
        // Evidence outside the source document is refused unless coverage was given for that same
        // document.
        if ((coverage is null || learningDocument != coverage.Document) &&
            ProductionInstructionLearning.PhysicalEvidenceDocument(schema, plan, reading.Response, learningDocument))
            return ProductionInstructionResult.Skipped(new() { Outcome = "unverified", Reason = "quit_dedicated_physical_evidence_not_scoped_to_source_document", Measurement = measurement });
        var baselineFields = RetainedModelViewFields(schema, plan, reading.Response);
        var corrections = requested.Kind == "line-items"
            ? new Dictionary<string, RetainedLearningCorrection>(StringComparer.Ordinal)
            : RetainedLearningCorrections(schema, plan, reading.Response, learningDocument, coverage);
        frozen ??= FrozenExperiment.Load(sessionId, jobId, acquisitionId, plan, truthIdentity);
        BarcodeInstructionLearning.Measure requestedBarcodeMeasure(string acquisition) => (readerPlan, measuredReading, followUpProtocol) =>
        {
            var barcodePages = SavedResults(acquisition)
                .OrderBy(record => record.page.SourcePage)
                .Select(record => record.page)
                .ToArray();
            return BarcodeInstructionLearning.MeasureFollowUp(
                sessionId,
                jobId,
                acquisition,
                barcodeHistoryPath,
                barcodePages,
                readerPlan,
                measuredReading,
                this,
                followUpProtocol,
                token,
                report);
        };
        var outcome = ProductionInstructionLearning.Evaluate(
            plan,
            collected,
            experimentTruth,
            reading,
            baselineFields,
            report,
            corrections,
            token,
            retainedSource: requestedBarcodeMeasure,
            readerModelId: readerIdentity?.Invoke(),
            learningReason: reason,
            testSet: acquisitionId,
            memo: memo,
            capabilityLearnings: collected.Select(record => record.page.CapabilityLearning!).ToArray(),
            cachedExperimentHandoff: requested.Kind == "line-items");
        token.ThrowIfCancellationRequested();
        // The schema is checked again under the lock, because the catalog may have changed during
        // the long evaluation.
        lock (_gate)
        {
            token.ThrowIfCancellationRequested();
            using var transaction = _connection.BeginTransaction();
            RequireLearningExperimentOwner(sessionId, jobId, transaction);
            var attentionIdentity = new DocumentTypeSchema(
                schema.DocumentType,
                schema.DisplayName,
                schema.VisualLabels,
                AttentionLearningDescriptors(schema.Descriptors)).AttentionKeyIdentity();
            if (SchemaKeyForCatalog(attentionIdentity, _settings) != plan.SchemaKey)
            {
                var result = ProductionInstructionResult.Schema(
                    new DedicatedFieldPlan(
                        requested.DocumentType,
                        requested.Field,
                        requested.Kind,
                        schemaKey: SchemaKeyForCatalog(attentionIdentity, _settings)),
                    plan.Kind == "line-items"
                        ? "live_complete_table_schema_proof"
                        : "live_field_schema_proof",
                    reading.Request.Reads,
                    observed: truth,
                    reading: reading.Response);
                RecordInstructionResultCore(transaction, sessionId, jobId, result.Request, result);
                transaction.Commit();
                return result;
            }
            var authority = LearningAttentionRevisionStore.EnsureComplement(
                transaction, requested.DocumentType, requested.Field, plan.SchemaKey,
                requested.EvidenceKey, schema, reading.Response);
            // Without complement authority a savepoint marks this point; the result is then turned
            // into an unverified skip and committed.
            if (!authority) transaction.Save("observable_attention_complement");
            var instructionHistory = plan.Kind == "line-items"
                ? new Dictionary<string, LearnedFieldInstructions>()
                : SelectedAttentionInstructions(_writerConnection, transaction,
                    requested.DocumentType, requested.Field, plan.SchemaKey);
            // Only instructions with this exact descriptor role may be recorded as a revision.
            var barcodeAuthority = requested.Instruction.Descriptor.Role ==
                "fixed-field local technical mark within the document";
            if (!authority || !barcodeAuthority)
            {
                outcome = ProductionInstructionResult.Skipped(new()
                {
                    Attempted = true,
                    Outcome = "unverified",
                    Reason = "nonconforming_attention_revision",
                    ReaderCalls = outcome.ReaderCalls,
                    TrainingBaselineReads = outcome.TrainingBaselineReads,
                    Tokens = outcome.Tokens,
                    BeforeRight = outcome.BeforeRight,
                    Judged = outcome.Judged,
                    Reasoning = outcome.Reasoning
                });
                if (transaction.IsActive) transaction.Commit();
                return outcome;
            }
            var attentionPlan = new DedicatedFieldPlan(
                plan.DocumentType,
                plan.Field,
                plan.Kind,
                instruction: plan.Instruction,
                instructionHistory: instructionHistory,
                schemaKey: plan.SchemaKey,
                evidenceKey: requested.EvidenceKey);
            outcome = outcome with { Request = attentionPlan };
            RecordInstructionResultCore(transaction, sessionId, jobId, attentionPlan, outcome);
            frozen?.Record(outcome);
            FrozenExperiment.Save(
                transaction,
                sessionId,
                jobId,
                acquisitionId,
                plan,
                truthIdentity,
                frozen,
                _json);
            token.ThrowIfCancellationRequested();
            if (transaction.IsActive) transaction.Commit();
        }
        if (outcome.Outcome == "validated")
        {
            report($"Verified physical pixels and read role support for {requested.Field}; queueing dedicated case-level proof.");
            ProductionLearningEvent("learning_candidate_queued", new()
            {
                ["session_id"] = sessionId,
                ["job_id"] = jobId,
                ["test_set"] = "ungraded:" + acquisitionId,
                ["acquisition_id"] = acquisitionId,
                ["document_type"] = plan.DocumentType,
                ["field"] = plan.Field,
                ["method"] = outcome.Method,
                ["physical_understood_before"] = outcome.BeforeRight,
                ["physical_understood_after"] = outcome.BeforeRight,
                ["physical_values_judged"] = outcome.Judged,
                ["attention_learning_runs"] = outcome.Proposals?.Count,
                ["role_supported"] = outcome.Coverage?.CandidateCorrectInAllSupportingRuns == true,
                ["coverage_delta"] = 0,
                ["coverage_trusted"] = false
            });
            return outcome;
        }
        report($"Rejected {requested.Field}: {outcome.Reason}.");
        ProductionLearningEvent($"reader_instruction_{outcome.Outcome}", new()
        {
            ["session_id"] = sessionId,
            ["job_id"] = jobId,
            ["test_set"] = "ungraded:" + acquisitionId,
            ["document_type"] = plan.DocumentType,
            ["field"] = plan.Field,
            ["method"] = outcome.Method,
            ["reader_calls"] = reading.Request.Reads + outcome.TrainingReaderCalls,
            ["baseline_reads"] = outcome.TrainingBaselineReads,
            ["tokens"] = outcome.Tokens,
            ["physical_understood_before"] = outcome.BeforeRight,
            ["physical_understood_after"] = outcome.AfterRight,
            ["physical_values_judged"] = outcome.Judged,
            ["regressions"] = outcome.Regressions,
            ["adjudication_reader_calls"] = outcome.Adjudication?.UnderlyingEvidence?.Request.Reads,
            ["adjudication_verdict"] = outcome.Adjudication?.Verdict,
            ["reason"] = outcome.Reason,
            ["instruction_description"] = outcome.Request.Instruction?.Descriptor.Description,
            ["hypotheses_tested"] = outcome.Hypotheses?.Count,
            ["rule_search_rounds"] = outcome.LearningReasoning?.Rounds,
            ["rule_requests"] = outcome.LearningReasoning?.RequestCalls,
            ["continuation_tokens"] = outcome.LearningReasoning?.MaximumTokens,
            ["continuation_token_budget"] = outcome.LearningReasoning?.ReservedTokens,
            ["reasoning_stop_reason"] = outcome.LearningReasoning?.StopReason,
            ["corrections_after_judgement"] = BarcodeInstructionLearning.EditDistance(
                RoutineWorkSummary(outcome.After),
                RoutineWorkSummary(outcome.Candidate))
        });
        RecordMetric("reader_instruction_experiment", FieldScore(outcome.BeforeRight, outcome.Judged),
            metadata: ProductionFieldMetricMetadata(
                requested.DocumentType,
                requested.Field,
                method: "comparative",
                outputState: "physically_seen"));
        if (frozen?.Exhausted == true) report("Exhausted the frozen bounded search queue for this field; retaining the last evidenced Instruction and continuing the run.");
        return outcome;
    }

    /// <summary>
    /// Order-independent hash of the truth: documents and answers are sorted ordinally before
    /// serialization. Example: {b:{y:1}, a:{x:2}} hashes the same as {a:{x:2}, b:{y:1}}.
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

    /// <summary>
    /// The evidence key includes the result hash, so with ON CONFLICT DO NOTHING an identical
    /// result is stored only once. Line-item plans count tables where other plans count answers.
    /// </summary>
    private void RecordInstructionResultCore(SqliteTransaction transaction, string sessionId, string jobId, DedicatedFieldPlan plan, ProductionInstructionResult result)
    {
        var validation = result.Validation;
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
        command.Parameters.AddWithValue("$key", "instruction:" + plan.EvidenceKey + ":" + resultHash);
        command.Parameters.AddWithValue("$schema", plan.SchemaKey);
        command.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("$outcome", result.Outcome);
        // Model reads add production, baseline and reasoning training calls, counting a missing
        // reasoning section as zero.
        command.Parameters.AddWithValue("$reads", result.ReaderCalls + result.TrainingBaselineReads + (result.Reasoning?.TrainingReaderCalls ?? 0));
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
        command.Parameters.AddWithValue("$applied", result.Outcome == "validated" ? 1 : 0);
        command.Parameters.AddWithValue("$plan", JsonSerializer.Serialize(plan, _json));
        command.Parameters.AddWithValue("$result", resultJson);
        command.ExecuteNonQuery();
    }
}
