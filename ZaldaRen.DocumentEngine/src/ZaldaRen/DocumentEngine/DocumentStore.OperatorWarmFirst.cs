/*
 * Declares private data holders for DocumentStore and a per-job guard that can raise a reading
 * thread's priority when an operator waits on that job. The guard's constructor registers it in
 * the store's _warmsReading map under that map's lock, and in the same locked step checks
 * _operatorsWaitingForWarm, so an operator already waiting also triggers the raise.
 * RaiseForOperator can then be called again, possibly from another thread, but it bumps the
 * store's shared counter at most once per guard. BackgroundWholeJobReadTurn releases its semaphore
 * once, however often it is disposed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    private sealed partial record RuleRowRestore
    {
    }

    private sealed class TableEvidenceEntry
    {
        public required string BatchId { get; init; }
        public string Layout { get; init; }
        public bool Candidate { get; init; }
        public string VerifiedAt { get; init; }
        public string VerifiedType { get; init; }
        public bool Parsed { get; init; }
        public bool Unreadable { get; init; }
        public bool HasPages { get; init; }
        public string TypeId { get; init; } = "";
        public string[] Paths { get; init; } = Array.Empty<string>();
        /// <summary>
        /// Unlike the other members, FieldNames has a public setter, so it can be replaced after
        /// the entry is built.
        /// </summary>
        public string[] FieldNames { get; set; } = Array.Empty<string>();
    }

    private sealed record TableEvidencePart(
      int Rows,
      IReadOnlyList<TableEvidenceEntry> Entries,
      IReadOnlyDictionary<string, int> ModelRows);

    private sealed class TableTruthRead(
      long revision,
      ConfirmedTableTruthReplay replay)
    {
        public long Revision { get; } = revision;
        public ConfirmedTableTruthReplay Replay { get; } = replay;
        /// <summary>
        /// Keys are compared ordinally, and the concurrent dictionary allows entries to be added
        /// from several threads.
        /// </summary>
        public System.Collections.Concurrent.ConcurrentDictionary<string, string> Json { get; } =
          new(StringComparer.Ordinal);
    }

    internal sealed record TablePredictionJudgment(
      string DocumentId,
      string TypeId,
      string FieldId,
      string FieldContract,
      IReadOnlyList<string> OriginalPages,
      IReadOnlyList<string> Routes,
      bool Right);

    private sealed record TruthRowDocument(
      string Id,
      string Batch,
      string State,
      string Key,
      string SourceName,
      string SourcePath,
      string Type,
      int PageCount);

    private sealed record TypeRemovalPlan(
      DocumentTypeRemovalImpact Impact,
      HashSet<string> Documents,
      IReadOnlyDictionary<string, HashSet<string>> ActiveByBatch);

    private sealed class SaveReadingNames
    {
        public string LedgerContext { get; set; }
        public Dictionary<string, string> Job { get; set; } =
          new(StringComparer.Ordinal);
        public Dictionary<
          string,
          Dictionary<string, string>> Batches { get; } =
          new(StringComparer.Ordinal);
    }

private sealed class BackgroundWholeJobReadTurn(SemaphoreSlim turn) : IDisposable
  {
    private SemaphoreSlim turn = turn;
    private int _released;
    public void Dispose()
    {
      // Only the call that changes _released from 0 to 1 releases the semaphore, so a second
      // Dispose cannot free an extra turn.
      if (Interlocked.Exchange(ref _released, 1) == 0) turn.Release();
    }
  }

  private sealed partial class OperatorWarmFirst : IDisposable
  {
    private readonly DocumentStore _store;
    private readonly string _jobId;
    /// <summary>
    /// The constructing thread is captured, so a later RaiseForOperator from another thread changes
    /// the reader's priority, not the caller's.
    /// </summary>
    private readonly Thread _thread = Thread.CurrentThread;
    private readonly ThreadPriority _priority;
    private bool _operator;
    private bool _ended;

    private OperatorWarmFirst(DocumentStore store, string jobId, bool forOperator)
    {
      _store = store;
      _jobId = jobId;
      _priority = Thread.CurrentThread.Priority;
      lock (store._warmsReading)
      {
        // A later guard for the same jobId replaces the earlier entry.
        store._warmsReading[jobId] = this;
        forOperator |= store._operatorsWaitingForWarm.ContainsKey(jobId);
      }
      // The raise runs outside the constructor's lock, and RaiseForOperator takes that lock
      // itself.
      if (forOperator) RaiseForOperator();
    }

    internal static OperatorWarmFirst Reading(
      DocumentStore store,
      string jobId,
      bool forOperator) => new(store, jobId, forOperator);

    internal void RaiseForOperator()
    {
      lock (_store._warmsReading)
      {
        // This check keeps the counter from being incremented twice by the same guard.
        if (_ended || _operator) return;
        _operator = true;
        Interlocked.Increment(ref _store._operatorWarmsReading);
        try
        {
          // Setting Priority on a thread that has ended throws ThreadStateException, which is
          // swallowed here, so _operator stays true and the counter stays raised.
          _thread.Priority = ThreadPriority.AboveNormal;
        }
        catch (ThreadStateException)
        {
        }
      }
    }
  }
}
