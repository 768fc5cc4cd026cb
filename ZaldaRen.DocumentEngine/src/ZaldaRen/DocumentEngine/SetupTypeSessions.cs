using System.Collections.Concurrent;
using static ZaldaRen.DocumentEngine.FilingAdvisorClient;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Lazily-opened, re-usable Setup-Engine sessions. A session takes one ask at
/// a time, so this bag hands sessions out one ask at a time: a worker takes
/// an idle session or opens a fresh one, asks, and returns it. Every session
/// the bag opens is tracked so <see cref="DisposeAsync"/> closes them all.
/// </summary>
internal sealed class SetupTypeSessions : IAsyncDisposable
{
    private readonly Func<CancellationToken, Task<SetupSchemaSession>> _open;
    private readonly ConcurrentBag<SetupSchemaSession> _idle = new();
    private readonly List<SetupSchemaSession> _opened = new();
    private bool _disposed;

    internal SetupTypeSessions(SetupSchemaSession first, Func<CancellationToken, Task<SetupSchemaSession>> open)
    {
        _open = open;
        _idle.Add(first);
    }

    internal int Opened { get { lock (_opened) return _opened.Count; } }

    /// <summary>
    /// Run <paramref name="ask"/> against an idle session, opening a fresh
    /// one only when none is idle — so the number of sessions ever opened
    /// equals the pool's peak parallelism, not its task count.
    /// </summary>
    internal async Task<T> AskAsync<T>(Func<SetupSchemaSession, CancellationToken, Task<T>> ask, CancellationToken token)
    {
        if (!_idle.TryTake(out var session))
        {
            // Opening runs outside the lock, so a slow open never holds up other workers or
            // disposal.
            session = await _open(token);
            var disposedWhileOpening = false;
            lock (_opened)
            {
                // This check shares a lock with the snapshot in DisposeAsync, so a session opened
                // during disposal is either in that snapshot or closed just below, never left
                // open.
                if (_disposed) disposedWhileOpening = true;
                else _opened.Add(session);
            }
            if (disposedWhileOpening)
            {
                await session.DisposeAsync();
                throw new ObjectDisposedException(nameof(SetupTypeSessions));
            }
        }
        // The session goes back to the idle bag even when the ask throws or is cancelled, so a
        // failed ask does not shrink the pool.
        try { return await ask(session, token); }
        finally { _idle.Add(session); }
    }

    public async ValueTask DisposeAsync()
    {
        SetupSchemaSession[] toClose;
        lock (_opened)
        {
            // A second call returns here and does not close anything twice.
            if (_disposed) return;
            _disposed = true;
            // The sessions are copied out under the lock and closed after it, because awaiting
            // inside a lock is not allowed.
            toClose = _opened.ToArray();
        }
        foreach (var session in toClose)
            await session.DisposeAsync();
    }
}
