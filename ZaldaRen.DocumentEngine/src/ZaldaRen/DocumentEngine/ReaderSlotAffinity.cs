/*
 * Keeps a slot per page key so a repeated page can go back to the reader slot it used before, and
 * otherwise picks the idle slot that was used longest ago. Take reserves a slot and Release gives
 * it back, and both keep their state consistent under one lock. ReaderSlotWait makes callers wait
 * and retry their take until SlotFreed wakes every waiter at once. Pin writes the chosen slot into
 * a JSON request body.
 */
namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Sends a page back to the reader slot that finished its first answer.
/// Default off; ZALDAREN_LAB_READER_SAME_SLOT=1 or the image-once lab turns it on.
/// </summary>
internal sealed class ReaderSlotAffinity
{
    internal const string LabSwitch = "ZALDAREN_LAB_READER_SAME_SLOT";
    internal const int Remembered = 256;
    internal static bool On => Environment.GetEnvironmentVariable(LabSwitch)?.Trim() == "1"
        || ReaderImageOnce.On;
    private readonly object _sync = new();
    private readonly LinkedList<string> _recent = new();
    /// <summary>
    /// Each page key maps to its node in _recent, so it can be moved to the front cheaply, and to
    /// its slot; -1 marks a key that was seen without a slot.
    /// </summary>
    private readonly Dictionary<string, (LinkedListNode<string> Order, int Slot)> _pages = new(StringComparer.Ordinal);
    private long _generation = -1;
    private int[] _busy = Array.Empty<int>();
    private long[] _lastUsed = Array.Empty<long>();
    /// <summary>
    /// Logical clock stamped into _lastUsed on every take and release, so the scan can find the
    /// least recently used idle slot.
    /// </summary>
    private long _clock;
    internal bool SeenBefore(string key) { lock (_sync) return _pages.ContainsKey(key); }
    internal int? Take(string key, long generation, int slots)
    {
        if (slots < 1) return null;
        lock (_sync)
        {
            // A new generation or slot count drops all busy counts and remembered pages; with
            // _busy empty, the first call always resets.
            if (generation != _generation || _busy.Length != slots)
            {
                _generation = generation;
                _busy = new int[slots];
                _lastUsed = new long[slots];
                _pages.Clear();
                _recent.Clear();
            }
            int? slot = null;
            // The strict < gives ties to the lower index: busy [1,0,0] and lastUsed [5,7,2] pick
            // slot 2.
            if (_pages.TryGetValue(key, out var remembered) && remembered.Slot >= 0
                && remembered.Slot < slots && _busy[remembered.Slot] == 0) slot = remembered.Slot;
            else
                for (var index = 0; index < slots; index++)
                    if (_busy[index] == 0
                        && (slot is not { } current || _lastUsed[index] < _lastUsed[current]))
                        slot = index;
            // Every slot is busy; the caller has to wait.
            if (slot is not { } chosen) return null;
            _busy[chosen]++; _lastUsed[chosen] = ++_clock; Remember(key, chosen);
            return chosen;
        }
    }
    internal void Release(string key, int? slot)
    {
        lock (_sync)
        {
            // A slot out of range or not counted as busy after a reset is not decremented.
            if (slot is { } answered && answered < _busy.Length && _busy[answered] > 0)
            {
                _busy[answered]--; _lastUsed[answered] = ++_clock; return;
            }
            // A key is remembered with -1 only if it was not already known, and -1 never passes
            // the range check in Take.
            if (!_pages.ContainsKey(key)) Remember(key, -1);
        }
    }
    private void Remember(string key, int slot)
    {
        if (_pages.TryGetValue(key, out var previous)) _recent.Remove(previous.Order);
        _pages[key] = (_recent.AddFirst(key), slot);
        // Evicts the least recently touched keys beyond Remembered.
        while (_recent.Count > Remembered) { _pages.Remove(_recent.Last!.Value); _recent.RemoveLast(); }
    }
    /// <summary>
    /// Adds id_slot as the first property: "{}" with slot 2 gives {"id_slot":2}, and {"a":1} gives
    /// {"id_slot":2,"a":1}.
    /// </summary>
    internal static string Pin(string body, int slot) => body.Length <= 1 || body[0] != '{' ? body
        : "{\"id_slot\":" + slot.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + (body[1] == '}' ? "" : ",") + body[1..];
}

/// <summary>
/// One broadcast per release in the Select OCR model so all waiters recheck together.
/// </summary>
internal sealed class ReaderSlotWait
{
    private readonly object _sync = new();
    private TaskCompletionSource _freed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Bound on the recheck below. A release between the two locks can strand a
    /// waiter until then.
    /// </summary>
    internal static readonly TimeSpan Recheck = TimeSpan.FromMilliseconds(250);
    internal async Task<T> TakeAsync<T>(Func<T?> tryTake, CancellationToken cancellationToken) where T : class
    {
        while (true)
        {
            Task freed;
            lock (_sync)
            {
                // The task is captured under the same lock as the failed take, so a SlotFreed
                // after this point completes it.
                if (tryTake() is { } taken) return taken;
                freed = _freed.Task;
            }
            // A timeout only loops back to retry, and cancellation ends the wait with an
            // exception.
            try { await freed.WaitAsync(Recheck, cancellationToken); } catch (TimeoutException) { }
        }
    }
    internal void SlotFreed()
    {
        TaskCompletionSource released;
        lock (_sync)
        {
            released = _freed;
            _freed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        released.TrySetResult();
    }
}
