namespace ZaldaRen.DocumentEngine;

/// <summary>
/// A whole-batch re-read that can be told to stop before its next document. A stop keeps what
/// the documents read so far proved; the token only ends the re-read's loop.
/// </summary>
internal sealed class RereadCancellation : IDisposable
{
    readonly Registry owner;
    readonly string jobId;
    readonly CancellationTokenSource stop = new();

    RereadCancellation(Registry owner, string jobId)
    {
        this.owner = owner;
        this.jobId = jobId;
    }

    internal CancellationToken Token => stop.Token;

    public void Dispose()
    {
        owner.Remove(jobId, this);
        stop.Dispose();
    }

    /// <summary>The re-reads running now, one a job.</summary>
    internal sealed class Registry
    {
        readonly Dictionary<string, RereadCancellation> running = new(StringComparer.Ordinal);

        internal RereadCancellation Register(string jobId)
        {
            var reread = new RereadCancellation(this, jobId);
            lock (running) running[jobId] = reread;
            return reread;
        }

        /// <summary>Tells the job's re-read to stop; false when none was running.</summary>
        internal bool Stop(string jobId)
        {
            lock (running)
            {
                if (!running.TryGetValue(jobId, out var reread)) return false;
                reread.stop.Cancel();
                return true;
            }
        }

        internal void Remove(string jobId, RereadCancellation reread)
        {
            lock (running)
                if (running.TryGetValue(jobId, out var registered) && registered == reread)
                    running.Remove(jobId);
        }
    }
}
