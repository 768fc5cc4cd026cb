namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The running re-reads of each job, as (job, token) registrations. <see cref="Register"/>
/// files a re-read's token under its job for as long as the returned lease is held; <see cref="Stop"/>
/// cancels the tokens of every registered re-read of that job, so each cuts its own back off between
/// in-flight documents. Concurrent re-reads of a job each stop independently. Registration is the only
/// state shared across a job's re-reads; the tokens themselves are per-re-read.
/// </summary>
internal sealed class RereadStops
{
    private readonly object _gate = new();
    private readonly Dictionary<string, List<CancellationTokenSource>> _running = new(StringComparer.Ordinal);

    /// <summary>
    /// Begin one re-read's cancellation under <paramref name="jobId"/>: the returned lease carries the token
    /// the re-read checks, and disposing it flips to not-running so a later <see cref="Stop"/> finds only
    /// re-reads still going. The completing re-read disposes its lease itself.
    /// </summary>
    internal Lease Register(string jobId)
    {
        // The source is created outside the lock so the gate is held only for the list update.
        var source = new CancellationTokenSource();
        lock (_gate)
        {
            // A job's list exists only while it has at least one registration; Dispose removes it
            // when the last lease goes.
            if (!_running.TryGetValue(jobId, out var sources)) _running.Add(jobId, sources = []);
            sources.Add(source);
        }
        return new Lease(this, jobId, source);
    }

    /// <summary>
    /// Note that the user has asked to stop: every running re-read of <paramref name="jobId"/> cuts its
    /// back off between in-flight documents. Registration outlives the token's cancellation — the running
    /// re-read still disposes its lease — so a second "stop" while the first is still unwinding finds it
    /// already cancelled (the cancel is a no-op) and reports acceptance again.
    /// </summary>
    internal bool Stop(string jobId)
    {
        CancellationTokenSource[] running;
        lock (_gate)
            running = _running.TryGetValue(jobId, out var sources) ? [.. sources] : [];
        foreach (var source in running)
        {
            // A source disposed between the snapshot and here concluded on its own — the stop is moot there.
            try { source.Cancel(); }
            catch (ObjectDisposedException) { }
        }
        // True when at least one re-read was registered, even if every one was already cancelled
        // or had just been disposed.
        return running.Length > 0;
    }

    /// <summary>
    /// A registered re-read: its token, and what unregisters it. Dispose it once the re-read concludes;
    /// the source is disposed then, after a stop has nothing left to cancel. Disposing twice is a no-op.
    /// </summary>
    internal sealed class Lease : IDisposable
    {
        private readonly string _jobId;
        private readonly CancellationTokenSource _source;
        /// <summary>
        /// Nulled by the first Dispose; the atomic exchange lets only one caller unregister and
        /// dispose the source.
        /// </summary>
        private RereadStops? _owner;

        internal CancellationToken Token { get; }

        internal Lease(RereadStops owner, string jobId, CancellationTokenSource source)
        {
            _owner = owner;
            _jobId = jobId;
            _source = source;
            // Captured at construction so the token stays readable after the source is disposed.
            Token = source.Token;
        }

        public void Dispose()
        {
            var owner = Interlocked.Exchange(ref _owner, null);
            if (owner is null) return;
            lock (owner._gate)
                if (owner._running.TryGetValue(_jobId, out var sources) && sources.Remove(_source) && sources.Count == 0)
                    owner._running.Remove(_jobId);
            // Disposed only after the source leaves the list, so a later Stop cannot snapshot it;
            // a Stop already holding a snapshot catches the disposal.
            _source.Dispose();
        }
    }
}
