using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore
{
    private long KeptForgetsOf(string jobId)
    {
        lock (_keptForgets) return _keptForgets.GetValueOrDefault(jobId);
    }

    /// <summary>
    /// Forget this job's warmed save state. The count moves the warm's seal, so a derivation that was
    /// already reading retires rather than answering past what this just forgot.
    /// </summary>
    private void ForgetSaveWarmState(string jobId)
    {
        // Raising the count before dropping state means a derivation already reading sees the
        // changed seal and retires.
        lock (_keptForgets) _keptForgets[jobId] = _keptForgets.GetValueOrDefault(jobId) + 1;
        lock (_ledgerContexts) _ledgerContexts.Remove(jobId);
        lock (_saveWarmLocks)
            if (_saveWarmLocks.TryGetValue(jobId, out var warming)) DropIdleWarmLock(jobId, warming);
    }

    /// <summary>
    /// The lock is removed only when it is still the same object and no one holds it; TryEnter
    /// keeps an active warm from losing its lock.
    /// </summary>
    private void DropIdleWarmLock(string jobId, object warming)
    {
        // Monitor locks are re-entrant, so this is reached safely from inside
        // ForgetSaveWarmState's lock on the same dictionary.
        lock (_saveWarmLocks)
            if (_saveWarmLocks.TryGetValue(jobId, out var current) && current == warming
                && Monitor.TryEnter(warming))
            {
                try { _saveWarmLocks.Remove(jobId); }
                finally { Monitor.Exit(warming); }
            }
    }

    /// <summary>
    /// Instrumentation: fires at the per-page seam of every writer-lock save warm, just before the
    /// snapshot read of that page. Never set in production.
    /// </summary>
    internal Action<string>? SaveWarmPointForTests { get; set; }

    /// <summary>
    /// The snapshot store opens the snapshot file's data source read-only and without a scheduler,
    /// sharing this store's serializer, diagnostics and time zone.
    /// </summary>
    private DocumentStore OpenSnapshotStore() => new(
        _json,
        new SqliteConnectionStringBuilder(_snapshotReadConnectionString).DataSource,
        openExisting: true,
        deferStartupRepairs: false,
        timesWriterGate: false,
        ledger: null,
        hostFilingUse: _hostFilingUse,
        diagnostics: Diagnostics,
        companyTimeZone: CompanyTimeZone);

    /// <summary>Instrumentation for <c>WarmSaveReadings</c>.</summary>
    internal void WarmSaveReadingsForTests(
        string jobId, IReadOnlyCollection<string> batchIds, bool forOperator, bool everyBatch = false)
        => WarmSaveReadings(jobId, batchIds, forOperator, everyBatch);

    /// <summary>
    /// Instrumentation: fires inside a correction's writer gate just before its commit.
    /// Never set in production.
    /// </summary>
    internal Action<string>? BeforeCorrectionCommitForTests { get; set; }

    /// <summary>
    /// Instrumentation: runs the cold save-readings derivation under the writer gate and returns
    /// whether it took the cold path.
    /// </summary>
    internal bool ColdUnderGateForTests(
        string jobId, IReadOnlyCollection<string> batchIds, bool everyBatch = false)
    {
        bool cold;
        using var guard = Enter(nameof(ColdUnderGateForTests));
        cold = SaveReadingsCold(null, jobId, batchIds, everyBatch, out _, out _);
        return cold;
    }

    /// <summary>
    /// Invalidates this job's kept cursors by moving their token, without advancing the journal.
    /// </summary>
    internal void InvalidateKeptCursorsForTests(string jobId)
    {
        lock (_documentDerivations)
            foreach (var (key, value) in _documentDerivations)
                if (key.Job == jobId) value.Cursor = value.Cursor with { Token = value.Cursor.Token + 1 };
    }

    /// <summary>Derivations in hand whose cursor names a sequence past the journal's current head.</summary>
    internal int KeptCursorsPastJournalForTests(string jobId)
    {
        using var guard = Enter(nameof(KeptCursorsPastJournalForTests));
        var newest = CurrentLedgerCursor(null).Sequence;
        lock (_documentDerivations)
            return _documentDerivations.Count(pair => pair.Key.Job == jobId && pair.Value.Cursor.Sequence > newest);
    }

    /// <summary>The per-job writer derivation gate, handed out so a test can hold it from outside.</summary>
    internal object WriterDerivationGateForTests(string jobId, string name)
        => WriterDerivationGate((jobId, name));

    /// <summary>Forget one slot, cursor and all — for a test's cold arm, so what was warmed stops being in hand.</summary>
    internal void ForgetWriterDerivationForTests(string jobId, string name)
        => ForgetDerivations(_documentDerivations, key => key.Job == jobId && key.Name == name);

    /// <summary>Every slot's derivation for the job, with its sources and whether its rows moved.</summary>
    internal Dictionary<string, (object Model, string Sources, bool Moved)> WriterDerivationsForTests(string jobId)
    {
        lock (_documentDerivations)
            return _documentDerivations.Where(pair => pair.Key.Job == jobId)
                .ToDictionary(pair => pair.Key.Name, pair => (
                    Model: (object)pair.Value,
                    Sources: pair.Value.Sources is null ? "*" : string.Join(",", pair.Value.Sources.Order(StringComparer.Ordinal)),
                    Moved: pair.Value.RowMoves), StringComparer.Ordinal);
    }

    /// <summary>The recent document list's hash index, for the constant-time-lookup test.</summary>
    internal object? AnswerIndexForTests(string jobId)
    {
        lock (_answerIndexes) return _answerIndexes.GetValueOrDefault(jobId);
    }

    /// <summary>Instrumentation: fires inside a correction's publish, just before the commit, with the writer gate held.</summary>
    internal Action? HandOverPlannedForTests { get; set; }

    /// <summary>Whether the single-writer gate is free right now.</summary>
    private bool WriterGateFreeNow()
    {
        // The answer only holds for the instant it is taken; the gate can be taken again right
        // after Exit.
        if (!Monitor.TryEnter(_gate)) return false;
        Monitor.Exit(_gate);
        return true;
    }

    /// <summary>Instrumentation: grabs and immediately returns the writer gate.</summary>
    internal bool TryEnterNowForTests()
    {
        if (!TryEnterNow(out var guard, nameof(TryEnterNowForTests))) return false;
        guard.Dispose();
        return true;
    }
}
