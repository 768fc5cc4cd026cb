using System.Diagnostics;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore
{
    /// <summary>
    /// Times a fresh snapshot's first read, the schema lookup every statement on it starts with,
    /// and logs it when call tracing is on.
    /// </summary>
    private static void TimeSnapshot(SqliteConnection connection, string by)
    {
        if (Environment.GetEnvironmentVariable("ZALDAREN_TRACE_CALLS") != "1") return;
        var started = Stopwatch.GetTimestamp();
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT count(*) FROM sqlite_master;";
            command.ExecuteScalar();
        }
        try { EngineLog.Write($"Snapshot opened by={EngineLogTerm.Word(by)} ms={(long)Stopwatch.GetElapsedTime(started).TotalMilliseconds}"); }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
    }

    /// <summary>Ink grids decoded for a reviewed-accuracy estimate: before its shared transaction
    /// opened, and inside it.</summary>
    private sealed class ReviewedInkDecodes
    {
        public int Before { get; init; }
        public int Inside { get; set; }
    }

    /// <summary>
    /// One reviewed-accuracy estimate's replay: each reviewed document is replayed through the
    /// store's own scalar replay. Disposing counts the ink grids cached while it ran, and reports
    /// an index that could not be built, which the estimate ran without.
    /// </summary>
    private sealed class ReviewedAccuracyRun : IDisposable
    {
        private readonly DocumentStore _store;
        private readonly string _jobId;
        private readonly Exception? _indexCreationFailure;
        private readonly ReviewedInkDecodes _inkCounts;
        private readonly long _cachedAtStart;

        internal ReviewedAccuracyRun(DocumentStore store, SqliteTransaction transaction, string jobId,
            (LayoutIndex Index,
                IReadOnlyDictionary<string, IReadOnlyList<LayoutFieldMap>> Fields,
                IReadOnlyDictionary<string, LayoutTableMapper.TableMap> Tables,
                IReadOnlyDictionary<string, LayoutNumericTableMapper.NumericMap> NumericTables,
                IReadOnlyDictionary<string, LayoutLineItemDescriptionMapper.DescriptionMap> Descriptions) layout,
            Exception? indexCreationFailure, ReviewedInkDecodes inkCounts)
        {
            _store = store;
            _jobId = jobId;
            _indexCreationFailure = indexCreationFailure;
            _inkCounts = inkCounts;
            // Without an ink-based layout no grid can be decoded, so nothing is counted.
            _cachedAtStart = layout.Index is { UsesInk: true } ? CachedInkGrids() : -1;
        }

        internal ReviewedAccuracyReplay Replay(string batchId, string documentId,
            IReadOnlyDictionary<string, string> originalValues) =>
            _store.ReplayReviewedScalarValues(_jobId, batchId, documentId, originalValues);

        private long CachedInkGrids()
        {
            using var read = _store.OpenReadSnapshotConnection("reviewed-accuracy-ink:count");
            using var command = read.CreateCommand();
            command.CommandText = "SELECT count(*) FROM page_ink_cache;";
            return Convert.ToInt64(command.ExecuteScalar());
        }

        public void Dispose()
        {
            if (_cachedAtStart >= 0)
                _inkCounts.Inside = (int)Math.Max(0, CachedInkGrids() - _cachedAtStart);
            if (_indexCreationFailure is not null)
                EngineLog.Write($"Reviewed accuracy was estimated without a lookup index after {EngineLogTerm.Kind(_indexCreationFailure)}.");
        }
    }
}
