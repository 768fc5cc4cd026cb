namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Stops a wave whose reader fails page after page: six pages in a row not read, with none read in
/// between, trip it once. It counts every page not read and which cause stopped most of them.
/// </summary>
internal sealed class NotReadTripwire
{
    internal const int ConsecutiveFailuresToStop = 6;

    readonly object sync = new();
    readonly Dictionary<string, int> causes = new(StringComparer.Ordinal);
    int consecutive;
    int notRead;
    bool anyRead;
    bool tripped;

    internal bool StopsWave { get { lock (sync) return tripped; } }
    internal bool AnyRead { get { lock (sync) return anyRead; } }
    internal int NotRead { get { lock (sync) return notRead; } }

    /// <summary>The cause most pages were not read for; null while every page was read.</summary>
    internal string? DominantCause
    {
        get
        {
            lock (sync)
                return causes.Count == 0 ? null
                    : causes.OrderByDescending(pair => pair.Value).ThenBy(pair => pair.Key, StringComparer.Ordinal).First().Key;
        }
    }

    /// <summary>A page read in an earlier run counts as read.</summary>
    internal void RecordReadEarlier() => Record(true, null);

    /// <summary>Records one page; true exactly once, on the page that trips the wire.</summary>
    internal bool Record(bool read, string? cause)
    {
        lock (sync)
        {
            if (read)
            {
                anyRead = true;
                consecutive = 0;
                return false;
            }
            notRead++;
            var named = string.IsNullOrWhiteSpace(cause) ? "unknown" : cause;
            causes[named] = causes.GetValueOrDefault(named) + 1;
            if (tripped || ++consecutive < ConsecutiveFailuresToStop) return false;
            tripped = true;
            return true;
        }
    }
}
