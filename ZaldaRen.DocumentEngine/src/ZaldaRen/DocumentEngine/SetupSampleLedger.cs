namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Tracks one wave's per-document sample readings: restores readings an earlier
/// process recorded in the setup journal, records finished ones, and reports progress.
/// </summary>
internal sealed class SetupSampleLedger
{
    private readonly ISetupJournal? _journal;
    private readonly IReadOnlyList<string> _keys;
    private readonly IReadOnlyList<IReadOnlyList<PageResult>> _samples;
    private readonly SemanticDiscoveryResult?[] _restored;
    private readonly bool[] _looked;
    private readonly bool[] _finished;
    private int _done;
    private int _pagesDone;
    private int _restoredCount;

    private readonly object _gate = new();

    public SetupSampleLedger(
        ISetupJournal? journal,
        IReadOnlyList<string> keys,
        IReadOnlyList<IReadOnlyList<PageResult>> samples)
    {
        // Without one key per document, keys cannot be matched to samples by index, so the journal
        // is dropped and nothing is restored or recorded.
        _journal = keys.Count == samples.Count ? journal : null;
        _keys = keys;
        _samples = samples;
        _restored = new SemanticDiscoveryResult?[samples.Count];
        _looked = new bool[samples.Count];
        _finished = new bool[samples.Count];
    }

    /// <summary>
    /// Documents finished next to the document count, pages finished next to the
    /// page count, and the number of restored readings.
    /// </summary>
    public SetupSampleProgress Progress
    {
        // The page total is recomputed on every read and counts every document, finished or not.
        get { lock (_gate) return new(_done, _samples.Count, _pagesDone, _samples.Sum(p => p.Count), _restoredCount); }
    }

    /// <summary>
    /// The reading an earlier process recorded for the document, if any. A restored
    /// reading also marks the document finished.
    /// </summary>
    /// <remarks>
    /// `first` is true exactly once per document: only the call that actually
    /// restores the reading reports it.
    /// </remarks>
    public SemanticDiscoveryResult? Restore(
        int index, Func<string, string> readingKey, double elapsedMilliseconds, out bool first)
    {
        first = false;
        lock (_gate)
        {
            // Later calls return the cached outcome, which is null when nothing was restored, so
            // the journal is asked at most once per document.
            if (_looked[index])
                return _restored[index];
            _looked[index] = true;
            // A missing journal or null key still counts as looked up, so later calls return null
            // without retrying.
            if (_journal is not { } || _keys[index] is not { } key)
                return null;
            SetupReadingEntry? entry;
            // A journal failure is logged and treated as no reading; cancellation still propagates
            // to the caller.
            try { entry = _journal.SetupReading(readingKey(key)); }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                EngineFailureLog.Handled(EngineFailureSite.WaveCheckpoint, error);
                return null;
            }
            // The entry is resolved against the document's first sample page number, so every
            // document needs at least one sample page.
            var reading = entry?.For(_samples[index][0].Number, elapsedMilliseconds);
            if (reading is null)
                return null;
            _restored[index] = reading;
            _restoredCount++;
            FinishLocked(index);
            first = true;
            return reading;
        }
    }

    /// <summary>The reading restored for the document, if any.</summary>
    public SemanticDiscoveryResult? RestoredReading(int index)
    {
        lock (_gate) return _restored[index];
    }

    /// <remarks>
    /// The document is marked finished first; `result` is evaluated only when there
    /// is a journal and a key to record the reading under, and a reading that
    /// failed is not recorded.
    /// </remarks>
    public void Finished(int index, Func<string, string> readingKey, Func<SemanticDiscoveryResult> result)
    {
        lock (_gate)
        {
            // Marking under the lock makes only the first call per document count progress and
            // write to the journal.
            if (_finished[index]) return;
            FinishLocked(index);
        }
        // The journal work runs outside the lock, so a slow write or a slow result never blocks
        // progress reads.
        if (_journal is not { } || _keys[index] is not { } key)
            return;
        var reading = result();
        if (reading.SetupReadFailure is not null)
            return;
        try { _journal.RecordSetupReading(readingKey(key), SetupReadingEntry.From(reading, _samples[index][0].Number)); }
        catch (Exception error) when (error is not OperationCanceledException)
        { EngineFailureLog.Handled(EngineFailureSite.WaveCheckpoint, error); }
    }

    private void FinishLocked(int index)
    {
        if (_finished[index]) return;
        // The guard keeps the counters from double counting when a restored document is later
        // reported finished.
        _finished[index] = true; _done++; _pagesDone += _samples[index].Count;
    }
}
