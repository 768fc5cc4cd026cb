namespace ZaldaRen.DocumentEngine;

/// <summary>
/// How many page images of one PDF are encoded at once while the next page is drawn. Each
/// sample of pages a millisecond moves the width one step; a step that made the pages slower is
/// turned back, so the width settles where this computer encodes fastest.
/// </summary>
internal static class PageEncodeWidth
{
    private static readonly int Most = int.Clamp(Environment.ProcessorCount / 2, 1, 8);
    private static readonly object Gate = new();
    private static int _current = Math.Min(2, Most);
    private static int _step = 1;
    private static double _lastRate;

    internal static int Current => Volatile.Read(ref _current);

    /// <summary>Takes one throughput sample: pages finished in the elapsed milliseconds.</summary>
    internal static void Report(int pages, double elapsedMilliseconds)
    {
        if (pages <= 0 || !(elapsedMilliseconds > 0)) return;
        var rate = pages / elapsedMilliseconds;
        lock (Gate)
        {
            if (rate < _lastRate) _step = -_step;
            _lastRate = rate;
            Volatile.Write(ref _current, int.Clamp(_current + _step, 1, Most));
        }
    }
}
