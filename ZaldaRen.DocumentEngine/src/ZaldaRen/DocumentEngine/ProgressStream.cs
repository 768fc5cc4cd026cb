using System.Diagnostics;

namespace ZaldaRen.DocumentEngine;

/// <summary>A named phase of a request's progress; disposing it ends the phase.</summary>
internal interface IProgressSink : IDisposable
{
}

/// <summary>
/// One request's progress lines. The stream is current for the request's own async flow, so work
/// deep in the pipeline can name the phase it is in without a parameter; while nothing is
/// reported, a heartbeat carrying the open phase and how long it has been quiet goes out instead.
/// </summary>
internal sealed class ProgressStream : IDisposable
{
    static readonly AsyncLocal<ProgressStream?> current = new();
    internal static readonly TimeSpan HeartbeatEvery = TimeSpan.FromSeconds(5);

    readonly Action<PipelineProgress> send;
    readonly object sync = new();
    readonly Stopwatch started = Stopwatch.StartNew();
    readonly Stopwatch quiet = Stopwatch.StartNew();
    readonly Timer heartbeat;
    PipelineProgress? last;
    PhaseSink? phase;
    bool ended;

    ProgressStream(Action<PipelineProgress> send)
    {
        this.send = send;
        heartbeat = new Timer(_ => Beat(), null, HeartbeatEvery, HeartbeatEvery);
    }

    /// <summary>Starts the stream and makes it current for the calling flow.</summary>
    internal static ProgressStream Begin(Action<PipelineProgress> send)
    {
        var stream = new ProgressStream(send);
        current.Value = stream;
        return stream;
    }

    /// <summary>Opens a named phase on the current stream; with no stream it names nothing.</summary>
    internal static IProgressSink Phase(string name)
    {
        var stream = current.Value;
        if (stream is null) return new PhaseSink(null, name, null);
        lock (stream.sync)
        {
            var opened = new PhaseSink(stream, name, stream.phase);
            stream.phase = opened;
            return opened;
        }
    }

    /// <summary>Leaves the calling flow without a stream, so work it starts writes no progress.</summary>
    internal static void Detach() => current.Value = null;

    internal void Report(PipelineProgress progress)
    {
        lock (sync)
        {
            if (ended) return;
            last = progress;
            quiet.Restart();
            send(progress);
        }
    }

    void Beat()
    {
        lock (sync)
        {
            if (ended || quiet.Elapsed < HeartbeatEvery) return;
            send(new PipelineProgress(
                last?.Stage ?? "working", last?.Completed ?? 0, last?.Total ?? 0,
                ElapsedMilliseconds: started.ElapsedMilliseconds,
                Heartbeat: true,
                Phase: phase?.Name,
                PhaseElapsedMilliseconds: phase?.Elapsed.ElapsedMilliseconds ?? 0,
                QuietMilliseconds: quiet.ElapsedMilliseconds));
        }
    }

    public void Dispose()
    {
        lock (sync) ended = true;
        heartbeat.Dispose();
        if (current.Value == this) current.Value = null;
    }

    sealed class PhaseSink(ProgressStream? stream, string name, PhaseSink? outer) : IProgressSink
    {
        internal string Name { get; } = name;
        internal Stopwatch Elapsed { get; } = Stopwatch.StartNew();

        public void Dispose()
        {
            if (stream is null) return;
            lock (stream.sync)
                // Phases close inside out; a phase closed out of turn leaves the inner one named.
                if (stream.phase == this) stream.phase = outer;
        }
    }
}
