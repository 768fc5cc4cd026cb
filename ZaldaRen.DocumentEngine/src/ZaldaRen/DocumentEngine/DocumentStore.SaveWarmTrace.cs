using System.Data;
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

// SQLite-backed document store.
internal sealed partial class DocumentStore : IDisposable
{
    // Disposing ends this warm's registration for its batch and, for an operator, restores the
    // warm thread's priority.
    private sealed partial class OperatorWarmFirst : IDisposable
    {
        public void Dispose()
        {
            lock (_store._warmsReading)
            {
                // Set under the same lock as the map, so any reader holding the lock sees the warm
                // as ended no later than its registration disappears.
                _ended = true;
                // Only our own registration: another save of the same batch may have replaced it.
                if (_store._warmsReading.TryGetValue(_jobId, out var holder) && ReferenceEquals(holder, this))
                    _store._warmsReading.Remove(_jobId);
                if (!_operator) return;
                // Only an operator warm counted itself in, so only an operator warm counts itself
                // out; a non-operator warm returns above without touching the counter.
                Interlocked.Decrement(ref _store._operatorWarmsReading);
                // Restoring priority can throw once the warm thread has stopped; that is ignored
                // because there is nothing left to restore.
                try { _thread.Priority = _priority; }
                catch (ThreadStateException) { }
            }
        }
    }

    private sealed class OperatorWaiting : IDisposable
    {
        private readonly DocumentStore _store;
        private readonly string _jobId;
        public OperatorWaiting(DocumentStore store, string jobId) { _store = store; _jobId = jobId; }

        public void Dispose()
        {
            lock (_store._warmsReading)
            {
                // A missing key reads as zero, so an unmatched dispose yields a count at or below
                // zero and just removes the entry instead of storing a negative count.
                var count = _store._operatorsWaitingForWarm.GetValueOrDefault(_jobId) - 1;
                if (count > 0) _store._operatorsWaitingForWarm[_jobId] = count;
                else _store._operatorsWaitingForWarm.Remove(_jobId);
            }
        }
    }

    // Optional diagnostic for a save's warm: times the read and the hand-over, and samples the
    // process working set and the WAL file size.
    private sealed class SaveWarmTrace : IDisposable
    {
        private const int SampleMilliseconds = 250;

        internal static SaveWarmTrace? Start(string database)
        {
            // Enabled only by the trace variable.
            if (Environment.GetEnvironmentVariable("ZALDAREN_TRACE_CALLS") != "1") return null;
            return new SaveWarmTrace(database);
        }

        private SaveWarmTrace(string database)
        {
            _wal = database + "-wal";
            _walBefore = WalBytes();
            _mostWorkingSet = _workingSetBefore = WorkingSet();
            // The Stopwatch for timing, the Timer for memory.
            _sampler = new System.Threading.Timer(_ => Sample(), null, SampleMilliseconds, SampleMilliseconds);
        }

        private long WalBytes()
        {
            // A missing WAL file reads as 0 bytes; an unreadable one reads as -1, which the trace
            // then prints as 0 MB.
            try { var info = new FileInfo(_wal); return info is { Exists: true } ? info.Length : 0; }
            catch (IOException) { return -1; }
            catch (UnauthorizedAccessException) { return -1; }
        }
        private static long WorkingSet()
        {
            using var process = Process.GetCurrentProcess();
            return process.WorkingSet64;
        }

        // Keeps the highest working set seen so far.
        private void Sample()
        {
            var now = WorkingSet();
            // Compare-and-swap loop: it retries only while the new sample is still larger, so a
            // concurrent higher sample from another timer tick is never overwritten by a lower
            // one.
            for (long seen; now > (seen = Interlocked.Read(ref _mostWorkingSet));)
                if (Interlocked.CompareExchange(ref _mostWorkingSet, now, seen) == seen) break;
        }

        /// <summary>
        /// Samples first so the peak includes memory held at the end of the read; handover_ms is
        /// later measured from this mark.
        /// </summary>
        internal void Read() { Sample(); _readMs = _clock.ElapsedMilliseconds; }

        internal void HandedOver(bool wholeJob, int batches)
        {
            Sample();
            EngineLog.Write(
                $"@@SAVE-WARM@@ whole_job={(wholeJob ? 1 : 0)} batches={batches} read_ms={(int)_readMs} handover_ms={(int)(_clock.ElapsedMilliseconds - _readMs)} " +
                $"working_set_before_mb={Mb(_workingSetBefore)} working_set_most_mb={Mb(Interlocked.Read(ref _mostWorkingSet))} " +
                $"working_set_after_mb={Mb(WorkingSet())} wal_before_mb={Mb(_walBefore)} wal_after_mb={Mb(WalBytes())}");

            // Integer division truncates: 1,572,864 bytes prints as 1 MB, and anything under 1 MiB
            // prints as 0.
            static int Mb(long bytes) => (int)(bytes / (1024 * 1024));
        }

        /// <summary>
        /// Stops the sampler timer; the Stopwatch needs no disposal.
        /// </summary>
        public void Dispose() => _sampler.Dispose();
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private readonly string _wal;
        private readonly long _walBefore;
        private readonly long _workingSetBefore;
        private readonly System.Threading.Timer _sampler;
        private long _mostWorkingSet;
        private long _readMs;
    }

    // Exposes the transaction the connection currently has attached.
    private sealed class StoreWriterConnection(string connectionString) : SqliteConnection(connectionString)
    {
        /// <summary>
        /// Transaction is protected on SqliteConnection; this exposes it so callers can reuse the
        /// writer's open transaction instead of starting a nested one.
        /// </summary>
        public SqliteTransaction AttachedTransaction => Transaction;
    }

    internal sealed record FieldReaderJudgment(IReadOnlyList<string> OriginalPages, bool Right);

    // A total order: the event's timestamp first, its row id breaking ties.
    private readonly record struct EventOrder(string At, long Row) : IComparable<EventOrder>
    {
        public int CompareTo(EventOrder other) =>
            // Ordinal: the store's timestamps are compared as plain text, independent of culture.
            string.CompareOrdinal(At, other.At) is var byAt && byAt != 0 ? byAt : Row.CompareTo(other.Row);
    }

    private sealed record TableTruthKey(
        string BatchId,
        string DocumentId,
        EventOrder First,
        EventOrder LastReset,
        bool Valid,
        IReadOnlyList<LineItemRow> Rows);

    // Table keys together with the batch invalidations read alongside them.
    private sealed record TableTruthPart(
        IReadOnlyList<TableTruthKey> Keys,
        IReadOnlyList<(string BatchId, EventOrder At)> Invalidations);

    // One resolution: its order, its (document, field) key, the example, whether it is blank,
    // its source and layout, and its features kept deflated.
    private sealed record DedicatedAnswer(
        (string At, string Generation, string Batch, long Row) Order,
        (string Document, string Field) Key,
        FieldValueExample Example,
        bool Blank,
        string Source,
        string Layout,
        byte[] Features)
    {
        // Expands the kept features back into the example.
        public FieldValueExample WithFeatures()
        {
            // Features hold raw deflate data without a zlib or gzip header, matching what Keep
            // writes.
            using var expanded = new DeflateStream(new MemoryStream(Features), CompressionMode.Decompress);
            using var text = new StreamReader(expanded, Encoding.UTF8);
            return Example with { FeaturesJson = text.ReadToEnd() };
        }

        public static byte[] Keep(string features)
        {
            // The stream is left open by the DeflateStream, and the using block must close the
            // deflater first so its final block is flushed before ToArray reads the bytes.
            var output = new MemoryStream();
            using (var squeeze = new DeflateStream(output, CompressionLevel.Fastest, true))
                squeeze.Write(Encoding.UTF8.GetBytes(features));
            return output.ToArray();
        }
    }

    private sealed class AnswerIndex
    {
        public long Revision { get; set; }
        /// <summary>
        /// Resolutions in document order.
        /// </summary>
        public List<DedicatedAnswer> Ordered { get; } = [];
        /// <summary>
        /// (document, field) → its resolutions.
        /// </summary>
        public Dictionary<(string, string), List<DedicatedAnswer>> ByKey { get; } = [];
        /// <summary>
        /// (document, field) → its version.
        /// </summary>
        public Dictionary<(string, string), long> KeyVersions { get; } = [];
        /// <summary>
        /// Document → its resolutions.
        /// </summary>
        public Dictionary<string, List<DedicatedAnswer>> ByDocument { get; } = new(StringComparer.Ordinal);
    }
}
