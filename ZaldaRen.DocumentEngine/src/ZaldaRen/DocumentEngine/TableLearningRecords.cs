
namespace ZaldaRen.DocumentEngine;

internal sealed record DedicatedTablePlan(
    string DocumentType,
    string LayoutId,
    string EvidenceKey,
    string SchemaKey,
    string SourceKey,
    IReadOnlyList<DedicatedTableExperiment.Example> Training,
    IReadOnlyList<DedicatedTableExperiment.Example> Search,
    IReadOnlyList<DedicatedTableExperiment.Example> Validation);

internal sealed record TableLearningOutcome(bool Applied, string Summary)
{
    /// <summary>
    /// Defaults to true, so an outcome counts as measured unless it says otherwise.
    /// </summary>
    public bool Measured { get; init; } = true;

    public bool OperationalFailure { get; init; }
}

// Paired outcome of one learning pass: how many documents were judged, how
// many were right before and after, and how many regressed.
public sealed record LearningTableMeasurement(
    string SessionId,
    string DocumentType,
    string LayoutId,
    string EvidenceKey,
    DateTimeOffset RecordedAt,
    string Outcome,
    int ReaderInvocations,
    int Judged,
    int BeforeRight,
    int AfterRight,
    int Regressions,
    bool Ready,
    // The rule that did the blocking, when one did, and the count actually
    // read — reported beside the counts the worker acted on.
    string? CheckStage = null,
    int DocumentsRead = 0,
    // Supplied per attempt; null keeps records written without attempts readable.
    IReadOnlyList<LearningAttemptMeasurement>? Attempts = null);

// A status answer computed in the background and served to readers from a
// snapshot. Readers never wait on the computation: they get the snapshot (or a
// fallback), and a missing or outdated value starts one rebuild per key.
internal sealed class DeferredStatusSnapshot<T>
{
    private readonly object _gate = new();
    private readonly Dictionary<string, (string Stamp, T Value)> _values = new(StringComparer.Ordinal);
    /// <summary>
    /// At most one rebuild per key; the stored object is the claim token, so a rebuild whose claim
    /// was removed or replaced never publishes or clears the entry.
    /// </summary>
    private readonly Dictionary<string, object> _running = new(StringComparer.Ordinal);

    // Value computed for (key, stamp), else a rebuild is started and the value
    // held at an older stamp is returned — or `fallback` when there is none, or
    // when `allowStale` is false.
    internal T Read(string key, string stamp, T fallback, Func<T> build, bool allowStale = true)
        => ReadCore(key, stamp, fallback, build, allowStale).Value;

    // The same read, never serving an older value: Summarised is true iff the
    // returned value was keyed to THIS stamp; false means the caller's fallback
    // is returned while a fresh value is being built.
    internal Answer ReadCurrent(string key, string stamp, T fallback, Func<T> build)
        => ReadCore(key, stamp, fallback, build, false);

    private Answer ReadCore(string key, string stamp, T fallback, Func<T> build, bool allowStale)
    {
        lock (_gate)
        {
            if (_values.TryGetValue(key, out var cached) && cached.Stamp.Equals(stamp, StringComparison.Ordinal))
                return new Answer(cached.Value, true);
            // When the stored stamp differs, cached still holds that older value; it is served
            // only with allowStale, otherwise the fallback.
            var current = new Answer(
                _values.ContainsKey(key) && allowStale ? cached.Value : fallback,
                false);
            // A rebuild is already in flight for this key, whatever stamp it was started for, so
            // no second one starts.
            if (_running.ContainsKey(key))
                return current;
            // A fresh object per rebuild lets the background task tell its own claim apart from
            // one started after a Remove.
            var claim = new object();
            _running[key] = claim;
            // The build runs outside the lock, so readers never wait on it and a slow or throwing
            // build blocks nobody.
            Task.Run(() =>
            {
                try
                {
                    var value = build();
                    lock (_gate)
                        if (_running.TryGetValue(key, out var owned) && owned == claim)
                            _values[key] = (stamp, value);
                }
                catch
                {
                    // The next reader retries; the snapshot keeps its last good value.
                }
                finally
                {
                    // Only the owning claim clears the running entry; clearing a newer claim would
                    // let a second concurrent rebuild start for the key.
                    lock (_gate)
                        if (_running.TryGetValue(key, out var owned) && owned == claim)
                            _running.Remove(key);
                }
            });
            return current;
        }
    }

    // The next reader rebuilds even when the stamp is unchanged; a rebuild
    // already running for the key no longer publishes its result.
    internal void Remove(string key)
    {
        lock (_gate)
        {
            _values.Remove(key);
            _running.Remove(key);
        }
    }

    // A computed value plus whether it was keyed to the requested stamp.
    internal readonly record struct Answer(T Value, bool Summarised);
}
