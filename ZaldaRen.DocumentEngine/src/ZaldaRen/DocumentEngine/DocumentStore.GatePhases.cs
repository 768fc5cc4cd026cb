/*
 * Times the named phases of a section run under the store lock, per thread, and reports one
 * summary line when the section runs past a threshold. Begin opens the section, or joins the one
 * already open on this thread as a nested section. Callers then record phases and values through
 * the static helpers, and the outermost Dispose builds the report. Flush writes queued lines only
 * once the thread no longer holds the store lock.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using ZaldaRen.SemanticReader;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    internal sealed partial record LayoutCacheStamp(
        string Mode,
        string BaseKey,
        string FullBuiltAt,
        string ConfirmedJson,
        string DeferredJson,
        string MembershipMark,
        int FullConfirmedCount);

    /// <summary>
    /// Times the phases spent under the store lock and reports them on one line when the whole
    /// section ran longer than the report threshold.
    /// </summary>
    internal sealed class GatePhases : IDisposable
    {
        private const int ReportMilliseconds = 1000;

        /// <summary>
        /// Reports built on this thread that are waiting for Flush, each paired with the sink
        /// configured when it was built.
        /// </summary>
        [ThreadStatic]
        private static List<(string Line, Action<string>? Sink)>? t_pending;
        [ThreadStatic]
        private static object? t_pendingGate;
        /// <summary>
        /// The section open on this thread, which Begin and the static Mark and Note helpers act
        /// on, so nested sections share one set of phases.
        /// </summary>
        [ThreadStatic]
        private static GatePhases? t_current;

        private int _nested;
        private readonly string _site;
        private readonly object _gate;
        private readonly long _started;
        private long _last;
        private readonly StoreDiagnostics _diagnostics;

        /// <summary>
        /// If a section is already open, the time since its last mark is booked as "caller" and the
        /// same instance is returned. An inner section with site "save" then adds to the outer
        /// report and ends as "save-rest".
        /// </summary>
        internal static GatePhases Begin(DocumentStore store, string site)
        {
            GatePhases? current = t_current;
            if (current is not null)
            {
                current.Mark("caller");
                current._nestedSites.Push(site);
                current._nested++;
                return current;
            }
            return t_current = new GatePhases(site, store._gate, store.Diagnostics);
        }

        internal static void MarkCurrent(string phase)
        {
            t_current?.Mark(phase);
        }

        internal static void NoteCurrent(string name, long value)
        {
            t_current?.Note(name, value);
        }

        /// <summary>
        /// Each name=value pair is kept once, but the same name with another value adds a second
        /// entry, such as rows=3 and rows=5.
        /// </summary>
        private void Note(string name, long value)
        {
            string note = name + "=" + value.ToString(CultureInfo.InvariantCulture);
            if (!_notes.Contains(note))
            {
                _notes.Add(note);
            }
        }

        /// <summary>
        /// Nested Dispose calls pop sites in reverse order of Begin; only the outermost clears the
        /// thread slot and finishes.
        /// </summary>
        public void Dispose()
        {
            if (_nested > 0)
            {
                _nested--;
                Mark(_nestedSites.Pop() + "-rest");
                return;
            }
            if (ReferenceEquals(t_current, this))
            {
                t_current = null;
            }
            Finish();
        }

        private readonly Stack<string> _nestedSites = new();
        private readonly List<string> _notes = [];
        private readonly List<(string Phase, double Milliseconds)> _phases = [];

        private GatePhases(string site, object gate, StoreDiagnostics diagnostics)
        {
            _site = site;
            _gate = gate;
            _diagnostics = diagnostics;
            _started = _last = Stopwatch.GetTimestamp();
        }

        /// <summary>
        /// Books the time since the previous mark, or since the start, to this phase and restarts
        /// the clock. A repeated name adds up, so 5 ms and then 3 ms under "load" report load=8.
        /// </summary>
        internal void Mark(string phase)
        {
            long now = Stopwatch.GetTimestamp();
            double elapsed = Stopwatch.GetElapsedTime(_last, now).TotalMilliseconds;
            _last = now;
            for (int index = 0; index < _phases.Count; index++)
            {
                if (_phases[index].Phase == phase)
                {
                    _phases[index] = (phase, _phases[index].Milliseconds + elapsed);
                    return;
                }
            }
            _phases.Add((phase, elapsed));
        }

        private void Finish()
        {
            double total = Stopwatch.GetElapsedTime(_started).TotalMilliseconds;
            // A null setting falls back to 1000 ms, and shorter sections report nothing.
            if (total < _diagnostics.GatePhaseReportMilliseconds.GetValueOrDefault(ReportMilliseconds))
            {
                return;
            }
            // Time after the last mark is booked as "other", so the phases add up to about the
            // total.
            Mark("other");
            StringBuilder line = new StringBuilder("@@GATE-PHASES@@ site=").Append(_site)
                .Append(" total_ms=").Append((long)total);
            foreach (string note in _notes)
            {
                line.Append(' ').Append(note);
            }
            // With a positive threshold, phases under 1 ms are left out; with a threshold of 0 or
            // below, every phase is printed, even at 0 ms.
            int minimum = _diagnostics.GatePhaseReportMilliseconds.GetValueOrDefault(ReportMilliseconds) > 0 ? 1 : 0;
            foreach ((string phase, double milliseconds) in _phases)
            {
                if (milliseconds >= minimum)
                {
                    line.Append(' ').Append(phase).Append('=').Append((long)milliseconds);
                }
            }
            (t_pending ??= []).Add((line.ToString(), _diagnostics.GatePhaseLines));
            t_pendingGate = _gate;
            // While the lock is still held, the line stays queued for a later Flush.
            if (!Monitor.IsEntered(_gate))
            {
                Flush();
            }
        }

        /// <summary>
        /// Write the reports this thread collected, once it no longer holds the store lock.
        /// </summary>
        internal static void Flush()
        {
            List<(string Line, Action<string>? Sink)>? pending = t_pending;
            if (pending is null || pending.Count == 0)
            {
                return;
            }
            object? gate = t_pendingGate;
            // Nothing is written while this thread holds the lock of the last queued report, and
            // the lines stay queued.
            if (gate is not null && Monitor.IsEntered(gate))
            {
                return;
            }
            (string Line, Action<string>? Sink)[] lines = [.. pending];
            // The queue is copied and cleared before writing, so each line is written once.
            pending.Clear();
            foreach ((string line, Action<string>? sink) in lines)
            {
                sink?.Invoke(line);
                // IO and disposal errors from the error stream are swallowed, and the loop goes on
                // to the next line.
                try
                {
                    Console.Error.WriteLine(line);
                }
                catch (IOException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }
    }

    private sealed class OwedResettle
    {
        public long Growths { get; set; }

        public HashSet<(string BatchId, string DocumentId)> Ids { get; set; } = [];
    }

    internal sealed record HostHoldEntry(string JobId, string BatchId, string DocumentId, string Cause, string HeldAt);

    private sealed record JobDateOrderOnly(DateOrder? DateOrder = null, string? TimeZoneId = null);

    private sealed record AbsorbOutcome(
        int Joined,
        int Answered,
        int Deferred,
        int Layouts,
        int Confirmations,
        int Documents,
        long AbsorbMilliseconds,
        long VerifyMilliseconds);
}
