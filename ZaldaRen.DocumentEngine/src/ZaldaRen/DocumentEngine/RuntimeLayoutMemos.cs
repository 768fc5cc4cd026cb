using System.Linq;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Bounded memo that keeps exactly one entry per job: a new entry replaces
/// the job's old layout context and evicts the least recently used job once
/// the bound is full. Deliberately not thread-safe.
/// </summary>
internal sealed class RuntimeLayoutMemos<TKey, TValue>(int limit)
{
    /// <summary>
    /// The access stamp orders entries for eviction; a TryGet hit refreshes it, a miss does not.
    /// </summary>
    private readonly Dictionary<string, (TKey Key, TValue Value, long Access)> _memos = new(StringComparer.Ordinal);
    private long _access;

    public int Count => _memos.Count;

    public bool ContainsKey(string jobId) => _memos.ContainsKey(jobId);

    public bool TryGet(string jobId, TKey key, out TValue value)
    {
        // A stored job whose key differs counts as a miss, so a changed layout key never returns
        // the old value.
        if (_memos.TryGetValue(jobId, out var entry) && EqualityComparer<TKey>.Default.Equals(entry.Key, key))
        {
            _memos[jobId] = entry with { Access = ++_access };
            value = entry.Value;
            return true;
        }
        value = default!;
        return false;
    }

    public void Store(string jobId, TKey key, TValue value)
    {
        // Replacing an existing job never evicts; only a new job arriving at the bound removes the
        // entry with the smallest access stamp.
        if (!_memos.ContainsKey(jobId) && _memos.Count >= limit)
            _memos.Remove(_memos.MinBy(pair => pair.Value.Access).Key);
        _memos[jobId] = (key, value, ++_access);
    }

    public void Remove(string jobId) => _memos.Remove(jobId);

    public void Clear() => _memos.Clear();
}
