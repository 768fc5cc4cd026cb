using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using ZaldaRen.CloudSemanticProtocol;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Clears the thread's preread state on exit, so it does not carry into later work on the same
    /// thread.
    /// </summary>
    private sealed class PrereadScope : IDisposable
    {
        public void Dispose()
        {
            // Set to null rather than to the earlier value, so nesting these scopes does not bring
            // back an outer preread.
            t_preread = null;
        }
    }

    private sealed record RemovedPageTombstone(int Version, string DocumentId, PageResult Page);

    /// <summary>
    /// Hold the connection's synchronous level at <c>FULL</c> for the lifetime of
    /// the hand-off that made an explanation or a mapping durable. Nested scopes
    /// share the outermost raise, and the outermost exit restores the level that
    /// was in force when it was entered.
    /// </summary>
    private sealed class DurableHandOffScope : IDisposable
    {
        private readonly DocumentStore _store;
        private bool _entered;

        internal DurableHandOffScope(DocumentStore store, string site)
        {
            _store = store;
            try
            {
                // The level in force is captured only on the first entry, so a nested scope never
                // records FULL as the level to go back to.
                if (store._durableHandOffDepth == 0)
                {
                    store._durableHandOffRestore = store.ReadWriterSynchronous();
                    using SqliteCommand command = store._connection.CreateCommand();
                    command.CommandText = "PRAGMA synchronous = FULL;";
                    command.ExecuteNonQuery();
                }

                store._durableHandOffDepth++;
                // Set only after the depth has been raised, so a scope whose raise threw leaves
                // the depth untouched and its Dispose does nothing.
                _entered = true;
                Action<string, long>? observer = store.DurableHandOffForTests;
                if (observer is not null)
                {
                    // A level that cannot be read is passed to the observer as -1.
                    observer(site, store.ReadWriterSynchronous() ?? -1);
                }
            }
            catch (Exception ex) when (ex is SqliteException or InvalidOperationException)
            {
                // Raising the commit to FULL is a harder barrier for later commits, not
                // an extra durability condition, so an unsupported pragma or a store
                // already being released does not fail the hand-off. It is reported once.
                if (Interlocked.Exchange(ref _durableHandOffFailureLogged, 1) == 0)
                {
                    EngineLogLine failure = new(66, 2);
                    failure.AppendLiteral("A durable store commit could not raise its sync level: kind=");
                    failure.AppendFormatted(EngineLogTerm.Kind(ex));
                    failure.AppendLiteral(" code=");
                    failure.AppendFormatted(ex is SqliteException sqliteFailure ? sqliteFailure.SqliteErrorCode : 0);
                    EngineLog.Write(failure);
                }
            }
        }

        public void Dispose()
        {
            // Dispose can run twice or after a failed entry; without this check the depth would be
            // decremented for a scope that never counted itself.
            if (!_entered)
            {
                return;
            }
            _entered = false;
            DocumentStore store = _store;
            // Only the scope that brings the depth back to zero restores the level; inner scopes
            // leave the outermost raise in force.
            if (--store._durableHandOffDepth != 0)
            {
                return;
            }
            string synchronousOff = _store._durableHandOffRestore switch
            {
                0 => "PRAGMA synchronous = OFF;",
                2 => "PRAGMA synchronous = FULL;",
                3 => "PRAGMA synchronous = EXTRA;",
                _ => "PRAGMA synchronous = NORMAL;"
            };
            try
            {
                using SqliteCommand command = _store._connection.CreateCommand();
                command.CommandText = synchronousOff;
                command.ExecuteNonQuery();
            }
            catch (Exception ex) when (ex is SqliteException or InvalidOperationException)
            {
                // The work has already been flushed; a failed restore leaves the
                // connection at FULL, which costs flushes but gives away no durability.
                // The level to restore is remembered so it can be applied later.
                _store._synchronousToRestore = synchronousOff;
            }
        }
    }

    private sealed record CompletedJobWorkClaim(string DataRoot, string JobId, string RootName, string ClaimToken);

    /// <summary>
    /// Releases the writer gate. The outermost acquisition also clears the
    /// recorded owner and reports a long wait or hold on stderr.
    /// </summary>
    private readonly struct Guard : IDisposable
    {
        private readonly object _gate;
        private readonly DocumentStore? _store;
        private readonly string? _caller;
        private readonly string? _observedOwner;
        private readonly long _acquiredAt;
        private readonly long _waitMilliseconds;
        private readonly DocumentStore? _checkpoints;
        private readonly DocumentStore? _holder;

        /// <param name="gate">The gate object that is released on exit.</param>
        /// <param name="store">
        /// The owning store, when this guard is the outermost acquisition on
        /// its thread: the exit then clears the owner and, when the wait or
        /// hold reached the report window, reports it on stderr. Null for the
        /// nested acquisitions.
        /// </param>
        public Guard(
            object gate,
            DocumentStore? store = null,
            string? caller = null,
            string? observedOwner = null,
            long acquiredAt = 0,
            long waitMilliseconds = 0,
            DocumentStore? checkpoints = null,
            DocumentStore? holder = null)
        {
            _holder   = holder;
            _gate = gate;
            _store = store;
            _caller = caller;
            _observedOwner = observedOwner;
            _acquiredAt = acquiredAt;
            _waitMilliseconds = waitMilliseconds;
            _checkpoints = checkpoints;
        }

        public void Dispose()
        {
            // Read while the gate is still held: once it is released another thread
            // can stamp a fresh hold, and this one's report must name its own.
            DocumentStore? holder = _holder;
            // Cleared only after both values are read, so the hold report gets the start time and
            // owner of this hold.
            long heldSince = holder is null ? 0 : Volatile.Read(ref holder._writerGateHeldSince);
            string? holderOwner = holder is null ? null : Volatile.Read(ref holder._writerGateHolder);
            if (holder is not null)
            {
                Volatile.Write(ref holder._writerGateHeldSince, 0L);
            }

            // A nested acquisition releases the gate without touching the owner or timing its own
            // wait and hold.
            if (_store is null)
            {
                Monitor.Exit(_gate);
                _checkpoints?.CheckpointOffGate();
                holder?.ReportLongWriterGateHold(holderOwner, heldSince);
                GatePhases.Flush();
                return;
            }

            // The hold is measured up to here, before the release and checkpoint, so neither adds
            // to the reported hold_ms.
            long heldMilliseconds = (long)Stopwatch.GetElapsedTime(_acquiredAt).TotalMilliseconds;
            // The owner is reset before the gate is released, so the next holder's own stamp is
            // not overwritten by this reset.
            Volatile.Write(ref _store._writerGateOwner, "none");
            Monitor.Exit(_gate);
            // The checkpoint runs after the gate is released, so the writer gate is not held for
            // its length.
            _checkpoints?.CheckpointOffGate();
            holder?.ReportLongWriterGateHold(holderOwner, heldSince);

            // A window of zero or less falls back to 250 ms, so a wait of 250 ms or a hold of 300
            // ms is reported.
            int window = _store.WriterGateReportMilliseconds > 0 ? _store.WriterGateReportMilliseconds : 250;
            if (_waitMilliseconds >= window || heldMilliseconds >= window)
            {
                try
                {
                    Console.Error.WriteLine(
                        $"@@STORE-WRITER-GATE@@ caller={_caller} owner_at_wait={_observedOwner} " +
                        $"wait_ms={_waitMilliseconds} hold_ms={heldMilliseconds}");
                }
                catch (IOException)
                {
                    // A closed stderr must not fail the operation it reports on.
                }
                catch (ObjectDisposedException)
                {
                    // The same, once the console has been torn down at shutdown.
                }
            }
            GatePhases.Flush();
        }
    }

    /// <summary>
    /// Records a data-root move: the old roots, the new root, the row count and the tables that
    /// were touched.
    /// </summary>
    internal sealed record DataRootRelocation(
        IReadOnlyList<string> From,
        string To,
        long Rows,
        IReadOnlyList<string> Tables);

    /// <summary>
    /// One path replacement: <paramref name="Find"/> is the path to look for and
    /// <paramref name="Replace"/> is what takes its place.
    /// </summary>
    internal sealed record PathReplacement(string Find, string Replace, bool Whole);

    /// <summary>
    /// Holds the result and features read for a type repair, along with the journal head seen when
    /// they were read.
    /// </summary>
    private sealed record TypeRepairRead(
        ProcessResult Result,
        Dictionary<string, string> Features,
        long JournalHead);

    /// <summary>
    /// Pairs a description map with the layout it was learned for and the value it starts from.
    /// </summary>
    private sealed record LearnedDescriptionMap(
        string LayoutId,
        LayoutLineItemDescriptionMapper.DescriptionMap Map,
        int From);
}
