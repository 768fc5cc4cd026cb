/*
 * Tracks cancellation for setup attempts keyed by job id and attempt GUID. Register claims an
 * attempt once and returns a Lease carrying its token, and Stop cancels that attempt's source.
 * Disposing the Lease removes the entry and disposes its source. Every dictionary access happens
 * under _gate.
 */
using System.Linq;

namespace ZaldaRen.DocumentEngine;

internal sealed class SetupAttemptCancellation
{
  readonly object _gate = new();
  readonly Dictionary<(string Job, Guid Attempt), Entry> _entries = new();

  internal Lease Register(string jobId, string attemptId)
  {
    var key = Key(jobId, attemptId);
    lock (_gate)
    {
      if (!_entries.TryGetValue(key, out var entry)) _entries.Add(key, entry = new());
      // A second Register for a key whose lease is still live throws rather than sharing the
      // source.
      if (entry.Registered)
        throw new InvalidOperationException("This setup attempt is already running.");
      entry.Registered = true;
      return new(this, key, entry.Source);
    }
  }

  internal void Stop(string jobId, string attemptId)
  {
    var key = Key(jobId, attemptId);
    CancellationTokenSource source;
    lock (_gate)
    {
      // A Stop that arrives before Register still takes effect: the entry is created here and
      // cancelled, so the later Register hands out an already-cancelled token.
      if (!_entries.TryGetValue(key, out var entry)) _entries.Add(key, entry = new());
      source = entry.Source;
    }
    // Cancel runs outside the lock, so a Lease disposed in between leaves a disposed source; that
    // exception is ignored.
    try { source.Cancel(); } catch (ObjectDisposedException) { }
  }

  static (string Job, Guid Attempt) Key(string jobId, string attemptId)
  {
    // A job id must be 1 to 100 ASCII letters, digits, underscores or hyphens, and an attempt id
    // must be a GUID in the hyphenated 36-character "D" form; anything else throws.
    if (string.IsNullOrWhiteSpace(jobId) || jobId.Length > 100 ||
      jobId.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '_' && c != '-') ||
      !Guid.TryParseExact(attemptId, "D", out var attempt))
      throw new InvalidDataException("The setup cancellation identity is invalid.");
    return (jobId, attempt);
  }

  sealed class Entry
  {
    internal bool Registered;
    internal readonly CancellationTokenSource Source = new();
  }

  internal sealed class Lease : IDisposable
  {
    SetupAttemptCancellation? _owner;
    readonly (string Job, Guid Attempt) _key;
    readonly CancellationTokenSource _source;

    internal CancellationToken Token { get; }

    internal Lease(SetupAttemptCancellation owner, (string Job, Guid Attempt) key,
      CancellationTokenSource source)
    {
      _owner = owner;
      _key = key;
      _source = source;
      Token = source.Token;
    }

    public void Dispose()
    {
      // Swapping the owner to null atomically means only the first Dispose removes the entry and
      // disposes the source.
      if (Interlocked.Exchange(ref _owner, null) is not { } owner) return;
      lock (owner._gate) owner._entries.Remove(_key);
      _source.Dispose();
    }
  }
}
