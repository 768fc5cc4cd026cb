using System.Globalization;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// The key includes limit and exceptReason, so each combination is cached separately.
    /// </summary>
    private IReadOnlyList<NotReadCandidate> NotReadListing(
        int limit,
        string exceptReason,
        Func<IReadOnlyList<NotReadCandidate>> scan)
        => KeptUntilTheDatabaseChanges(
            $"not-read|{limit}|{exceptReason}",
            scan);

    private T KeptUntilTheDatabaseChanges<T>(string key, Func<T> scan) where T : class
    {
        long? version = null;
        // When the caller already holds _gate, version stays null, so the scan runs uncached and
        // its result is not stored.
        if (!Monitor.IsEntered(_gate))
        {
            lock (_notReadListingSync)
            {
                version = DatabaseVersion();
                if (version is { } current
                    && _keptListings.TryGetValue(key, out var kept)
                    && kept.Version == current)
                    return (T)kept.Result;
            }
        }

        Interlocked.Increment(ref NotReadScans);
        // Storing the version read before the scan means a change during the scan leaves a stale
        // version, which forces a rescan next time.
        var result = scan();
        if (version is { } serializedAt)
            lock (_notReadListingSync)
                _keptListings[key] = (serializedAt, result);
        return result;
    }

    private long? DatabaseVersion()
    {
        // Returning null after disposal turns caching off for every later call.
        if (Volatile.Read(ref _connectionsDisposed) != 0)
            return null;
        try
        {
            if (_changeWatch is null)
            {
                // The connection is kept for later reads because data_version values are only
                // comparable when read on the same connection.
                var watch = new SqliteConnection(new SqliteConnectionStringBuilder(_snapshotReadConnectionString)
                {
                    Mode = SqliteOpenMode.ReadOnly,
                    Cache = SqliteCacheMode.Private,
                    Pooling = false
                }.ConnectionString);
                watch.Open();
                _changeWatch = watch;
            }
            using var command = _changeWatch.CreateCommand();
            command.CommandText = "PRAGMA data_version;";
            return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
        }
        catch (Exception exception) when (
            exception is SqliteException or InvalidOperationException or FormatException or InvalidCastException)
        {
            // Dropping the broken connection lets the next call open a fresh one, and returning
            // null makes this call scan without caching.
            try { _changeWatch?.Dispose(); } catch { /* already broken */ }
            _changeWatch = null;
            return null;
        }
    }

    private void DisposeChangeWatch()
    {
        lock (_notReadListingSync)
        {
            try { _changeWatch?.Dispose(); } catch { /* already broken */ }
            _changeWatch = null;
            _keptListings.Clear();
        }
    }
}
