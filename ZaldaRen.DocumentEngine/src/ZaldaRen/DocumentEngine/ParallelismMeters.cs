namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The whole tree's own processor time against the processor it is on, as percentages
/// since the previous read.
/// </summary>
internal sealed class TreeMeter
{
    private ParallelismController.CpuMeter _machine = new();

    private TimeSpan? _tree;

    private long _at;

    internal (double Tree, double Machine) Read(ICeilingJob job)
    {
        var now = Environment.TickCount64;
        var tree = job.TreeTime();
        var previousTree = _tree;
        var previousAt = _at;
        _tree = tree;
        _at = now;
        // Tree time is shared across all logical processors: 500 ms of tree time over 500 ms on 4
        // processors gives 25%.
        double percent = previousTree is { } before && tree is { } after && now > previousAt
            ? 100 * (after - before).TotalMilliseconds / ((now - previousAt) * (double)Environment.ProcessorCount)
            : 0;
        // The machine meter is replaced after each read, so each figure covers only the span since
        // the previous read.
        var machine = _machine.Percent() ?? 0;
        _machine = new();
        return (Math.Clamp(percent, 0, 100), machine);
    }
}

/// <summary>
/// Pure rate math: pages read over the timespan the observations cover, in pages per minute.
/// </summary>
internal sealed class PagesRate
{
    private readonly Queue<(TimeSpan Time, long Pages)> _seen = new();

    private TimeSpan _window;

    public PagesRate(TimeSpan window) => _window = window;

    internal double? Read(TimeSpan now, long pages)
    {
        _seen.Enqueue((now, pages));
        while (_seen.Count > 2 && now - _seen.Peek().Time > _window) _ = _seen.Dequeue();
        var (oldAt, oldPages) = _seen.Peek();
        double minutes = (now - oldAt).TotalMinutes;
        // No new pages, or no elapsed time, gives null rather than zero.
        return pages <= oldPages || minutes <= 0 ? null : (pages - oldPages) / minutes;
    }
}
