namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The engine-wide picture of export volumes that ran out of space.
/// </summary>
/// <remarks>
/// An export stream reports a full-disk write here, keyed by the volume it could not write
/// to. A document that needs held volumes waits until they are due to be tried again, and a
/// document whose streams have let it go releases the volumes it wrote to.
/// </remarks>
internal sealed class FullDiskHolds(Func<DateTimeOffset> utcNow)
{
    /// <summary>
    /// How often a document waiting on a full disk tests whether it has recovered.
    /// </summary>
    internal static readonly TimeSpan HoldProbeInterval = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Guards both the held map and the failure counter, so a hold's failure number and the counter
    /// always move together.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Volume keys ignore case, matching the comparer Look uses to drop duplicate volumes.
    /// </summary>
    private readonly Dictionary<string, Hold> _held = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Counts every full-disk report, repeats included. Each hold keeps the count from its latest
    /// report.
    /// </summary>
    private long _failures;

    /// <summary>
    /// Whether no volume is held as full.
    /// </summary>
    internal bool IsEmpty
    {
        get
        {
            lock (_gate)
            {
                return _held.Count == 0;
            }
        }
    }

    /// <summary>
    /// The current point in the series of full-disk failures.
    /// </summary>
    internal long Mark()
    {
        lock (_gate)
        {
            return _failures;
        }
    }

    /// <summary>
    /// One export's <paramref name="kind"/> stream could not write to
    /// <paramref name="volume"/> for lack of space.
    /// </summary>
    internal void Full(string volume, string kind)
    {
        bool first;
        lock (_gate)
        {
            // Only the first report for a volume is logged. A repeat still replaces the hold with
            // a new failure number and pushes its next test one interval out.
            first = !_held.ContainsKey(volume);
            _held[volume] = new Hold(++_failures, utcNow() + HoldProbeInterval, kind);
        }
        if (first)
        {
            EngineLog.Write($"Export: the {EngineLogTerm.Word(kind)} disk is full. "
                + $"Documents that write to it wait, and one is tried each minute.");
        }
    }

    /// <summary>
    /// Releases each volume in <paramref name="written"/> whose hold came no later than
    /// <paramref name="mark"/>.
    /// </summary>
    internal void Release(IEnumerable<string> written, long mark)
    {
        List<string> recovered = [];
        lock (_gate)
        {
            foreach (string volume in written)
            {
                // A hold numbered after the mark means the volume filled again after the document
                // began, so it stays held. With mark 5, a hold at failure 6 is kept.
                if (_held.TryGetValue(volume, out Hold? held) && held.Failure <= mark)
                {
                    _held.Remove(volume);
                    recovered.Add(held.Kind);
                }
            }
        }
        foreach (string kind in recovered)
        {
            EngineLog.Write($"Export: the {EngineLogTerm.Word(kind)} disk took a document again. "
                + $"The documents waiting for it go on.");
        }
    }

    /// <summary>
    /// The held volumes among <paramref name="volumes"/>, and whether every one of them is
    /// due to be tried. A document that names no held volume is never made to wait.
    /// </summary>
    internal (IReadOnlyList<string> Needed, bool Due) Look(IEnumerable<string> volumes)
    {
        lock (_gate)
        {
            DateTimeOffset now = utcNow();
            var needed = volumes.Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(_held.ContainsKey).Order(StringComparer.OrdinalIgnoreCase).ToList();
            // All is true for an empty list, so a document needing no held volume is always due.
            return (needed, needed.All(volume => _held[volume].NextTest <= now));
        }
    }

    /// <summary>
    /// Whether a document needing <paramref name="volumes"/> may go ahead. When it may, the
    /// next test of each held volume it needs is pushed one probe interval out.
    /// </summary>
    internal bool TryAdmit(IEnumerable<string> volumes)
    {
        lock (_gate)
        {
            // The lock is re-entrant, so Look runs under the same hold and the check and the
            // update below cannot be split by another caller.
            var (needed, due) = Look(volumes);
            if (!due)
            {
                return false;
            }
            foreach (string volume in needed)
            {
                // Only the next test moves. The failure number stays, so a Release with a later
                // mark can still clear it. Pushing the test out admits one document per interval
                // while the rest wait.
                _held[volume] = _held[volume] with { NextTest = utcNow() + HoldProbeInterval };
            }
            return true;
        }
    }

    /// <summary>
    /// A held volume: the failure that put it there, when it is next tried, and which kind of
    /// stream reported it.
    /// </summary>
    private sealed record Hold(long Failure, DateTimeOffset NextTest, string Kind);
}
