/*
 * Keeps the cloud export's SQLite records: connected accounts, each job's destination, follow-up
 * routes, a queue of deliveries, and the list of exports left unsent when a destination changed.
 * Apart from the constructor, each method that touches the database takes the one in-process lock
 * and opens a fresh connection. Opening re-applies the busy timeout and the temporary
 * all_destinations view over both destination tables, and all SQL runs as parameterised statements
 * through the Execute, Scalar and Query helpers. A delivery moves from waiting to sending in
 * ClaimNext, may be marked committing, and then becomes sent, failed, unconfirmed or waiting again
 * through the Mark methods. Switching or removing a job's destination moves its unfinished
 * deliveries into the unsent table, and SendUnsent or Enqueue queue them again from there.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using ZaldaRen.CloudExport.Desktop;
using ZaldaRen.CloudExport.Storage;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.CloudExport.Delivery;

/// <summary>
/// Schema 2. A destination and a follow-up route are one record in one of two tables with
/// one shape - <c>destination_id</c> identifies a row in either, which is what lets a
/// delivery and an unsent list refer to a destination without caring which.
/// <para>
/// The two are kept apart only where they have to be: choosing a job's destination replaces
/// one and never touches the other.
/// </para>
/// </summary>
public sealed class CloudExportStore
{
    /// <summary>Version 2 added <c>unsent</c> and <c>route_destinations</c>.</summary>
    public const int SchemaVersion = 2;

    /// <summary>
    /// Built once in the constructor and used by Open for every connection.
    /// </summary>
    private readonly string _connectionString;

    /// <summary>
    /// Creates the folder and the file if needed, then brings the schema up to SchemaVersion. Each
    /// step is written so that running it on a database already at this version changes nothing.
    /// </summary>
    public CloudExportStore(string databasePath)
    {
        // GetFullPath comes first so that a bare file name still yields a folder to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(databasePath))!);
        // With pooling off, each Open makes a new connection, so the per-connection settings
        // applied in Open run every time.
        _connectionString = new SqliteConnectionStringBuilder { DataSource = databasePath, Pooling = false }.ToString();
        using var connection = Open();
        // A new, empty file reports 0, which goes through the whole setup below.
        var version = Convert.ToInt32(Scalar(connection, "PRAGMA user_version;"), CultureInfo.InvariantCulture);
        // Only records from a newer schema are refused; version 0 and 1 files are upgraded in
        // place below.
        if (version > SchemaVersion)
        {
            throw new InvalidDataException("The cloud export records were written by a newer ZaldaRen.");
        }
        // WAL is stored in the file, so setting it once persists. The CREATE IF NOT EXISTS
        // statements leave the tables of an older file as they were, which is why the columns
        // those tables lacked are added separately next.
        Execute(connection, """
PRAGMA journal_mode = WAL;
CREATE TABLE IF NOT EXISTS accounts(
    account_id TEXT PRIMARY KEY,
    kind TEXT NOT NULL,
    name TEXT NOT NULL,
    state TEXT NOT NULL,
    connected_utc TEXT NOT NULL,
    updated_utc TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS destinations(
    job_id TEXT PRIMARY KEY,
    destination_id TEXT NOT NULL UNIQUE,
    account_id TEXT NOT NULL,
    kind TEXT NOT NULL,
    location_id TEXT NOT NULL,
    location_path TEXT NOT NULL,
    send_values INTEGER NOT NULL,
    enabled INTEGER NOT NULL,
    send_from_utc TEXT NULL,
    discovered_through_utc TEXT NULL,
    created_utc TEXT NOT NULL,
    updated_utc TEXT NOT NULL,
    field_map TEXT NULL);
CREATE TABLE IF NOT EXISTS deliveries(
    delivery_id TEXT PRIMARY KEY,
    destination_id TEXT NOT NULL,
    job_id TEXT NOT NULL,
    export_id TEXT NOT NULL,
    document_label TEXT NOT NULL,
    exported_utc TEXT NOT NULL,
    state TEXT NOT NULL,
    attempts INTEGER NOT NULL,
    next_attempt_utc TEXT NOT NULL,
    filed_path TEXT NULL,
    file_name TEXT NULL,
    web_url TEXT NULL,
    outcome TEXT NULL,
    failure TEXT NULL,
    warning TEXT NULL,
    created_utc TEXT NOT NULL,
    updated_utc TEXT NOT NULL,
    committing_utc TEXT NULL,
    UNIQUE(destination_id, export_id));
CREATE INDEX IF NOT EXISTS deliveries_due ON deliveries(state, next_attempt_utc);
CREATE INDEX IF NOT EXISTS deliveries_job ON deliveries(job_id, updated_utc);
-- Schema 2: deliveries that were waiting when the job's destination was switched or
-- removed. Kept, not dropped, so the screen can say so and offer the next destination.
CREATE TABLE IF NOT EXISTS unsent(
    job_id TEXT NOT NULL,
    export_id TEXT NOT NULL,
    document_label TEXT NOT NULL,
    exported_utc TEXT NOT NULL,
    from_kind TEXT NOT NULL,
    left_utc TEXT NOT NULL,
    PRIMARY KEY(job_id, export_id));
""");
        // Both columns already appear in the CREATE statements for a new file. These calls only
        // change tables that an older schema created without them.
        AddColumn(connection, "destinations", "field_map", "TEXT NULL");
        AddColumn(connection, "deliveries", "committing_utc", "TEXT NULL");
        // Same columns as destinations, but keyed by destination_id instead of job_id, so one job
        // can have several routes.
        Execute(connection, """
CREATE TABLE IF NOT EXISTS route_destinations(
    destination_id TEXT PRIMARY KEY,
    job_id TEXT NOT NULL,
    account_id TEXT NOT NULL,
    kind TEXT NOT NULL,
    location_id TEXT NOT NULL,
    location_path TEXT NOT NULL,
    send_values INTEGER NOT NULL,
    enabled INTEGER NOT NULL,
    send_from_utc TEXT NULL,
    discovered_through_utc TEXT NULL,
    created_utc TEXT NOT NULL,
    updated_utc TEXT NOT NULL,
    field_map TEXT NULL);
CREATE INDEX IF NOT EXISTS route_destinations_job ON route_destinations(job_id);
""");
        // Set before the version is written so that later Open calls add the all_destinations
        // view. The constructor's own connection was opened earlier, never has the view, and does
        // not use it.
        _schemaReady = true;
        // Written last. If any step above throws, the stored version is not raised and the next
        // start runs the setup again.
        Execute(connection, $"PRAGMA user_version = {SchemaVersion};");
    }

    /// <summary>Restore interrupted uploads and drop records for destinations that are gone.</summary>
    public void RecoverInterrupted()
    {
        // Every delivery still in the sending state is treated as interrupted, so a row whose
        // upload is actually in progress would be reset too.
        lock (_gate)
        {
            using var connection = Open();
            // An upload that was being committed when the process stopped may have arrived.
            // It is marked unconfirmed, and when its destination is gone the export is no
            // longer listed as unsent.
            Execute(connection, """
DELETE FROM unsent WHERE EXISTS (SELECT 1 FROM deliveries x WHERE x.job_id = unsent.job_id AND x.export_id = unsent.export_id
    AND x.state = $sending AND x.committing_utc IS NOT NULL AND x.destination_id NOT IN (SELECT destination_id FROM all_destinations));
""",
                ("$sending", "sending"));
            // Order matters: the unsent rows were deleted first, while the delivery still read
            // sending with committing_utc set. Once this UPDATE turns it into failed, that match
            // is gone.
            Execute(
                connection,
                """
UPDATE deliveries SET state = $failed, outcome = $unconfirmed, failure = $closed, committing_utc = NULL
WHERE state = $sending AND committing_utc IS NOT NULL;
""",
                ("$failed", "failed"), ("$unconfirmed", "unconfirmed"),
                ("$closed", "ZaldaRen closed while this document was being added, so it cannot tell whether it arrived. Look for it there before sending it again."),
                ("$sending", "sending"));
            // Runs after the unconfirmed marking, so only rows that never reached committing
            // remain. Those whose destination was removed or replaced are dropped, leaving any
            // unsent listing KeepUnsent made for them.
            Execute(connection, "DELETE FROM deliveries WHERE state = 'sending' AND destination_id NOT IN (SELECT destination_id FROM all_destinations);");
            // The rest are queued again. attempts is not reset, so ClaimNext's next increment
            // counts the interrupted try as well.
            Execute(connection, "UPDATE deliveries SET state = 'waiting' WHERE state = 'sending';");
        }
    }

    /// <summary>
    /// kind is written only on the first insert. The conflict branch updates name, state and times
    /// but keeps the stored kind.
    /// </summary>
    public void UpsertAccount(CloudAccount account)
    {
        lock (_gate)
        {
            using var connection = Open();
            Execute(connection, """
INSERT INTO accounts(account_id, kind, name, state, connected_utc, updated_utc)
VALUES($id, $kind, $name, $state, $connected, $now)
ON CONFLICT(account_id) DO UPDATE SET name = excluded.name, state = excluded.state,
    connected_utc = excluded.connected_utc, updated_utc = excluded.updated_utc;
""",
                ("$id", account.AccountId), ("$kind", account.Kind), ("$name", account.Name),
                ("$state", account.State), ("$connected", Text(account.ConnectedAt)), ("$now", Text(DateTimeOffset.UtcNow)));
        }
    }

    /// <summary>
    /// Ordered by kind, then name.
    /// </summary>
    public IReadOnlyList<CloudAccount> Accounts()
    {
        lock (_gate)
        {
            using var connection = Open();
            return Query(connection, "SELECT account_id, kind, name, state, connected_utc FROM accounts ORDER BY kind, name;", ReadAccount);
        }
    }

    /// <summary>
    /// Reads every account and filters in memory; null when no id matches.
    /// </summary>
    public CloudAccount? Account(string accountId) => Accounts().FirstOrDefault(a => a.AccountId == accountId);

    /// <summary>
    /// No row changes when accountId is unknown. ClaimNext only claims deliveries whose account
    /// state is exactly "connected".
    /// </summary>
    public void SetAccountState(string accountId, string state)
    {
        lock (_gate)
        {
            using var connection = Open();
            Execute(connection, "UPDATE accounts SET state = $state, updated_utc = $now WHERE account_id = $id;",
                ("$state", state), ("$now", Text(DateTimeOffset.UtcNow)), ("$id", accountId));
        }
    }

    /// <summary>
    /// The account's destinations and deliveries stay. Because ClaimNext joins accounts, their
    /// waiting deliveries are not claimed while no account row matches.
    /// </summary>
    public void RemoveAccount(string accountId)
    {
        lock (_gate)
        {
            using var connection = Open();
            Execute(connection, "DELETE FROM accounts WHERE account_id = $id;", ("$id", accountId));
        }
    }

    /// <summary>
    /// Reads only the job's own destination, never a follow-up route; null when the job has none.
    /// </summary>
    public CloudDestination? Destination(string jobId)
    {
        lock (_gate)
        {
            using var connection = Open();
            return Query(connection, DestinationColumns + " WHERE job_id = $job;", ReadDestination, ("$job", jobId)).FirstOrDefault();
        }
    }

    /// <summary>
    /// Job destinations only, ordered by job id.
    /// </summary>
    public IReadOnlyList<CloudDestination> Destinations()
    {
        lock (_gate)
        {
            using var connection = Open();
            return Query(connection, DestinationColumns + " ORDER BY job_id;", ReadDestination);
        }
    }

    /// <summary>Save a destination, keeping its identity when nothing that matters changed.</summary>
    public CloudDestination SaveDestination(CloudDestinationSettings settings, string kind, DateTimeOffset now)
    {
        lock (_gate)
        {
            using var connection = Open();
            // Read before the upsert, so the old destination's id and kind are still known when
            // KeepUnsent runs below.
            var existing = Query(connection, DestinationColumns + " WHERE job_id = $job;", ReadDestination, ("$job", settings.JobId)).FirstOrDefault();
            // Identity is kept only when both account and location are unchanged. Example:
            // changing only the path, the enabled flag or the field map keeps the id, send-from
            // point, discovery mark and creation time. Moving to another location gives a new
            // cdst_ id, starts sending from now and clears discovery.
            var keep = existing is not null && existing.AccountId == settings.AccountId && existing.LocationId == settings.LocationId;
            var id = keep ? existing!.DestinationId : CloudIds.New("cdst_");
            var from = keep ? existing!.SendFromUtc : now;
            var discovered = keep ? existing!.DiscoveredThroughUtc : null;
            var created = keep ? existing!.CreatedUtc : now;
            // Normalise before comparing: "this is what they are about to store" and "this
            // is what is there" must mean the same thing, or every save reports a move.
            var map = FieldMap.Normalise(settings.FieldMap);
            // job_id is the key, so a new destination replaces the job's row outright and the old
            // id is no longer in destinations; the all_destinations checks elsewhere use that to
            // treat its deliveries as moved. kind is rewritten on every save, and an empty map is
            // stored as NULL, the same as no map.
            Execute(connection, """
INSERT INTO destinations(job_id, destination_id, account_id, kind, location_id, location_path, send_values, enabled,
    send_from_utc, discovered_through_utc, created_utc, updated_utc, field_map)
VALUES($job, $id, $account, $kind, $location, $path, $values, $enabled, $from, $discovered, $created, $now, $map)
ON CONFLICT(job_id) DO UPDATE SET destination_id = excluded.destination_id, account_id = excluded.account_id,
    kind = excluded.kind, location_id = excluded.location_id, location_path = excluded.location_path,
    send_values = excluded.send_values, enabled = excluded.enabled, send_from_utc = excluded.send_from_utc,
    discovered_through_utc = excluded.discovered_through_utc, created_utc = excluded.created_utc,
    updated_utc = excluded.updated_utc, field_map = excluded.field_map;
""",
                ("$job", settings.JobId), ("$id", id), ("$account", settings.AccountId), ("$kind", kind),
                ("$location", settings.LocationId), ("$path", settings.LocationPath),
                ("$values", settings.SendValues ? 1 : 0), ("$enabled", settings.Enabled ? 1 : 0),
                ("$from", Text(from)), ("$discovered", Text(discovered)), ("$created", Text(created)), ("$now", Text(now)),
                ("$map", map.Count == 0 ? null : JsonSerializer.Serialize(map)));
            // A different place to file these is a different destination. What was waiting
            // for the old one is not sent to the new one - it is kept, and the screen says
            // what it was, so the person can take it to the destination it was about.
            if (!keep && existing is not null)
            {
                // Runs after the upsert but works only on the old id, so the new row has no effect
                // on what is moved to the unsent list.
                KeepUnsent(connection, existing, now);
            }
            // job_id is the primary key, so Single sees exactly the row just written.
            return Query(connection, DestinationColumns + " WHERE job_id = $job;", ReadDestination, ("$job", settings.JobId)).Single();
        }
    }

    /// <summary>Remove a job's destination. Its deliveries and unsent list are kept.</summary>
    public void RemoveDestination(string jobId)
    {
        lock (_gate)
        {
            using var connection = Open();
            // What was waiting is no longer going anywhere - keep the list before the
            // destination, and say what it was. Sent documents stay where they are.
            var existing = Query(connection, DestinationColumns + " WHERE job_id = $job;", ReadDestination, ("$job", jobId)).FirstOrDefault();
            // With no row there is nothing to keep, and the delete below changes nothing.
            if (existing is not null)
            {
                KeepUnsent(connection, existing, DateTimeOffset.UtcNow);
            }
            // Only the job's destination row goes; its follow-up routes are untouched. Any
            // delivery still sending to it is settled later by DropIfMoved, LeaveUnsentIfMoved or
            // RecoverInterrupted.
            Execute(connection, "DELETE FROM destinations WHERE job_id = $job;", ("$job", jobId));
        }
    }

    /// <summary>
    /// Forget the place sending starts from. Nothing already sent is sent again - resending
    /// a whole job is a different action.
    /// </summary>
    public void SendFromBeginning(string jobId)
    {
        lock (_gate)
        {
            using var connection = Open();
            // destination_id stays the same, so existing deliveries remain and Enqueue still
            // refuses exports already sent or unconfirmed for this job.
            Execute(connection, """
UPDATE destinations SET send_from_utc = NULL, discovered_through_utc = NULL, updated_utc = $now WHERE job_id = $job;
""", ("$now", Text(DateTimeOffset.UtcNow)), ("$job", jobId));
        }
    }

    /// <summary>Follow a location that has been moved or renamed.</summary>
    public void FollowLocation(string destinationId, string was, string locationId, string locationPath)
    {
        lock (_gate)
        {
            using var connection = Open();
            // Both tables are tried with the same id because it may name either. The location_id =
            // was condition leaves a row alone if it was pointed elsewhere after the move was
            // detected. updated_utc is not touched.
            Execute(connection, """
UPDATE destinations SET location_id = $now_id, location_path = $path WHERE destination_id = $id AND location_id = $was;
""", ("$now_id", locationId), ("$path", locationPath), ("$id", destinationId), ("$was", was));
            Execute(connection, """
UPDATE route_destinations SET location_id = $now_id, location_path = $path WHERE destination_id = $id AND location_id = $was;
""", ("$now_id", locationId), ("$path", locationPath), ("$id", destinationId), ("$was", was));
        }
    }

    public void MarkDiscovered(CloudDestination read, DateTimeOffset through)
    {
        ArgumentNullException.ThrowIfNull(read);
        lock (_gate)
        {
            // The snapshot's send_from_utc and discovered_through_utc must both still match. IS,
            // unlike =, matches NULL with NULL, and both sides go through Text, so equal instants
            // compare equal. Example: if SendFromBeginning cleared send_from_utc after the
            // snapshot was read with a value, no row changes. A destination replaced by
            // SaveDestination has a new id, so it does not match either.
            using var connection = Open();
            // Only if the settings were not changed while the folder was being read.
            Execute(connection, """
UPDATE destinations SET discovered_through_utc = $through
WHERE destination_id = $id AND send_from_utc IS $from AND discovered_through_utc IS $was;
""", ("$through", Text(through)), ("$id", read.DestinationId), ("$from", Text(read.SendFromUtc)),
                ("$was", Text(read.DiscoveredThroughUtc)));
        }
    }

    // Follow-up routes: a second destination for a job's documents, each sent independently.

    public CloudDestination? RouteDestination(string destinationId)
    {
        lock (_gate)
        {
            using var connection = Open();
            // Looks only in route_destinations, so a job's own destination id gives null here.
            return Query(connection, RouteDestinationColumns + " WHERE destination_id = $id;", ReadDestination, ("$id", destinationId)).FirstOrDefault();
        }
    }

    public IReadOnlyList<CloudDestination> RouteDestinations()
    {
        lock (_gate)
        {
            using var connection = Open();
            // Ordered by job, then id, so a job's routes sit together.
            return Query(connection, RouteDestinationColumns + " ORDER BY job_id, destination_id;", ReadDestination);
        }
    }

    /// <summary>Add a follow-up route for a job, or update the one that already sends there.</summary>
    public CloudDestination SaveRouteDestination(CloudDestinationSettings settings, string kind, DateTimeOffset now)
    {
        lock (_gate)
        {
            using var connection = Open();
            // A route is found by job, account and location together. Saving the same three again
            // updates that route, while a different location adds a further route and leaves the
            // old one in place.
            var existing = Query(connection, RouteDestinationColumns + " WHERE job_id = $job AND account_id = $account AND location_id = $location;",
                ReadDestination, ("$job", settings.JobId), ("$account", settings.AccountId), ("$location", settings.LocationId)).FirstOrDefault();
            var id = existing?.DestinationId ?? CloudIds.New("cdst_");
            // A route saves like a destination but never becomes the job's.
            var map = FieldMap.Normalise(settings.FieldMap);
            // A new route starts with no send-from point or discovery mark, and its created and
            // updated times are equal. On conflict only the path, the flags, the field map and the
            // updated time change; kind and created time stay as first saved.
            Execute(connection, """
INSERT INTO route_destinations(destination_id, job_id, account_id, kind, location_id, location_path, send_values, enabled,
    send_from_utc, discovered_through_utc, created_utc, updated_utc, field_map)
VALUES($id, $job, $account, $kind, $location, $path, $values, $enabled, NULL, NULL, $now, $now, $map)
ON CONFLICT(destination_id) DO UPDATE SET location_path = excluded.location_path, send_values = excluded.send_values,
    enabled = excluded.enabled, updated_utc = excluded.updated_utc, field_map = excluded.field_map;
""",
                ("$id", id), ("$job", settings.JobId), ("$account", settings.AccountId), ("$kind", kind),
                ("$location", settings.LocationId), ("$path", settings.LocationPath),
                ("$values", settings.SendValues ? 1 : 0), ("$enabled", settings.Enabled ? 1 : 0),
                ("$now", Text(now)), ("$map", map.Count == 0 ? null : JsonSerializer.Serialize(map)));
            return Query(connection, RouteDestinationColumns + " WHERE destination_id = $id;", ReadDestination, ("$id", id)).Single();
        }
    }

    public void MarkRouteDiscovered(CloudDestination read, DateTimeOffset through)
    {
        lock (_gate)
        {
            using var connection = Open();
            // Unlike MarkDiscovered, only discovered_through_utc is compared. A route's
            // send_from_utc is written as NULL and no method here changes it, but the check still
            // stops a stale read from overwriting a newer mark.
            Execute(connection, """
UPDATE route_destinations SET discovered_through_utc = $through WHERE destination_id = $id AND discovered_through_utc IS $was;
""", ("$through", Text(through)), ("$id", read.DestinationId), ("$was", Text(read.DiscoveredThroughUtc)));
        }
    }

    /// <summary>The newest delivery for an export on a route, whatever its state.</summary>
    public CloudDelivery? RouteDelivery(string exportId)
    {
        lock (_gate)
        {
            using var connection = Open();
            // Matches the export on any route of any job; when several routes have it, the newest
            // updated_utc wins.
            return Query(connection, DeliveryColumns + " WHERE x.export_id = $export AND x.destination_id IN (SELECT destination_id FROM route_destinations)\nORDER BY x.updated_utc DESC LIMIT 1;",
                ReadDelivery, ("$export", exportId)).FirstOrDefault();
        }
    }

    /// <summary>
    /// Copies the old destination's deliveries that are neither sent nor unconfirmed into unsent,
    /// then deletes the ones not mid-upload. INSERT OR REPLACE on the (job_id, export_id) key means
    /// a later switch overwrites from_kind and left_utc for an export already listed.
    /// </summary>
    private static void KeepUnsent(SqliteConnection connection, CloudDestination destination, DateTimeOffset now)
    {
        // Only what was not sent - delivering it again would file a duplicate at a
        // destination the job never went to. Work that is mid-upload is left as it is.
        Execute(connection, """
INSERT OR REPLACE INTO unsent(job_id, export_id, document_label, exported_utc, from_kind, left_utc)
SELECT job_id, export_id, document_label, exported_utc, $kind, $now FROM deliveries
WHERE destination_id = $old AND state <> $sent AND COALESCE(outcome, '') <> $unconfirmed;
""",
            ("$kind", destination.Kind), ("$now", Text(now)), ("$old", destination.DestinationId),
            ("$sent", "sent"), ("$unconfirmed", "unconfirmed"));
        // Rows in sending are listed above but not deleted here. If such an upload then finishes,
        // MarkSent or MarkUnconfirmed removes the listing through LeaveUnsentIfMoved. If it fails
        // or is retried, DropIfMoved deletes the delivery and the listing stays, so the export can
        // be sent again.
        Execute(connection, """
DELETE FROM deliveries WHERE destination_id = $old AND state NOT IN ($sent, $sending) AND COALESCE(outcome, '') <> $unconfirmed;
""", ("$old", destination.DestinationId), ("$sent", "sent"), ("$sending", "sending"), ("$unconfirmed", "unconfirmed"));
    }

    /// <summary>
    /// Record an export the destination has not seen, kept from this one. Only when the job
    /// has no delivery of the export yet - changing where a document is filed does not make
    /// it new again.
    /// </summary>
    public void KeepUnseen(CloudDestination left, string exportId, string label, DateTimeOffset exportedUtc, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(left);
        lock (_gate)
        {
            using var connection = Open();
            // INSERT OR IGNORE keeps an export that is already listed, with its earlier from_kind
            // and left_utc. The NOT EXISTS test covers any delivery of the export for the job, in
            // any state, to its destination or a route.
            Execute(connection, """
INSERT OR IGNORE INTO unsent(job_id, export_id, document_label, exported_utc, from_kind, left_utc)
SELECT $job, $export, $label, $exported, $kind, $now
WHERE NOT EXISTS (SELECT 1 FROM deliveries x WHERE x.job_id = $job AND x.export_id = $export);
""",
                ("$job", left.JobId), ("$export", exportId), ("$label", label),
                ("$exported", Text(exportedUtc)), ("$kind", left.Kind), ("$now", Text(now)));
        }
    }

    /// <summary>Documents this job had already been sent elsewhere, before now.</summary>
    public int DeliveredBefore(string jobId, DateTimeOffset beforeUtc)
    {
        lock (_gate)
        {
            using var connection = Open();
            // Times are compared as text, which orders correctly because Text gives every stored
            // time the same width and offset. An export counts once however many deliveries it
            // has, and unconfirmed ones count as delivered.
            return Convert.ToInt32(Scalar(connection, """
SELECT COUNT(DISTINCT export_id) FROM deliveries
WHERE job_id = $job AND exported_utc < $before AND (state = $sent OR COALESCE(outcome, '') = $unconfirmed);
""",
                ("$job", jobId), ("$before", Text(beforeUtc)), ("$sent", "sent"), ("$unconfirmed", "unconfirmed")), CultureInfo.InvariantCulture);
        }
    }

    /// <summary>What a job has waiting, and the destination it last had.</summary>
    public (int Count, string? FromKind) Unsent(string jobId)
    {
        lock (_gate)
        {
            using var connection = Open();
            // Newest left_utc first, so the first row gives the most recent previous destination
            // kind. An empty list gives (0, null).
            var rows = Query(connection, "SELECT from_kind FROM unsent WHERE job_id = $job ORDER BY left_utc DESC;", r => r.GetString(0), ("$job", jobId));
            return (rows.Count, rows.FirstOrDefault());
        }
    }

    /// <summary>
    /// Hand what was waiting to the job's current destination. The list is cleared even for
    /// what is already queued there - re-sending it would prepare a second copy of a
    /// document nobody asked to have back.
    /// </summary>
    public int SendUnsent(CloudDestination destination, DateTimeOffset now)
    {
        lock (_gate)
        {
            using var connection = Open();
            // Exports with a delivery still sending are skipped and stay listed; how that upload
            // ends decides what happens to their listing.
            var rows = Query(connection, """
SELECT u.export_id, u.document_label, u.exported_utc FROM unsent u WHERE u.job_id = $job AND NOT EXISTS
    (SELECT 1 FROM deliveries x WHERE x.job_id = u.job_id AND x.export_id = u.export_id AND x.state = $sending);
""",
                r => (Id: r.GetString(0), Label: r.GetString(1), Exported: Time(r.GetString(2))),
                ("$job", destination.JobId), ("$sending", "sending"));
            foreach (var row in rows)
            {
                // UNIQUE(destination_id, export_id) makes INSERT OR IGNORE skip exports already
                // queued at this destination. They are still removed from the list below.
                Execute(connection, """
INSERT OR IGNORE INTO deliveries(delivery_id, destination_id, job_id, export_id, document_label, exported_utc, state,
    attempts, next_attempt_utc, created_utc, updated_utc)
VALUES($id, $destination, $job, $export, $label, $exported, $state, 0, $now, $now, $now);
""",
                    ("$id", CloudIds.New("cdlv_")), ("$destination", destination.DestinationId), ("$job", destination.JobId),
                    ("$export", row.Id), ("$label", row.Label), ("$exported", Text(row.Exported)), ("$state", "waiting"), ("$now", Text(now)));
            }
            foreach (var row in rows)
            {
                Execute(connection, "DELETE FROM unsent WHERE job_id = $job AND export_id = $export;", ("$job", destination.JobId), ("$export", row.Id));
            }
            // Counts every listing handed over, including those ignored as already queued.
            // Example: E1, E2 and E3 are listed, E2 has a sending delivery and E3 is already
            // queued here. E1 is inserted, E1 and E3 are cleared, 2 is returned, and E2 stays
            // listed.
            return rows.Count;
        }
    }

    /// <summary>Deliver a document to a destination unless it has already been delivered there.</summary>
    /// <returns>True when a new delivery was queued.</returns>
    public bool Enqueue(CloudDestination destination, string exportId, string label, DateTimeOffset exportedUtc, DateTimeOffset now)
    {
        lock (_gate)
        {
            using var connection = Open();
            // Inserts only when the destination exists in either table for this job. For a job
            // destination, no delivery of the export for the job may be sent or unconfirmed. A
            // route skips that test, but (destination_id, export_id) uniqueness still stops a
            // second queueing there. Example: E was sent to an old destination, then is enqueued
            // to the new one; nothing is inserted and false is returned.
            var queued = Execute(connection, """
INSERT OR IGNORE INTO deliveries(delivery_id, destination_id, job_id, export_id, document_label, exported_utc, state,
    attempts, next_attempt_utc, created_utc, updated_utc)
SELECT $id, $destination, $job, $export, $label, $exported, $state, 0, $now, $now, $now
WHERE EXISTS (SELECT 1 FROM all_destinations WHERE destination_id = $destination AND job_id = $job)
    AND ($destination IN (SELECT destination_id FROM route_destinations)
        OR NOT EXISTS (SELECT 1 FROM deliveries p WHERE p.job_id = $job AND p.export_id = $export
        AND (p.state = $sent OR COALESCE(p.outcome, '') = $unconfirmed)));
""",
                ("$id", CloudIds.New("cdlv_")), ("$destination", destination.DestinationId), ("$job", destination.JobId),
                ("$export", exportId), ("$label", label), ("$exported", Text(exportedUtc)), ("$state", "waiting"),
                ("$now", Text(now)), ("$sent", "sent"), ("$unconfirmed", "unconfirmed")) > 0;
            // The unsent listing is cleared only when a delivery was really queued, so a refused
            // export stays listed.
            if (queued)
            {
                Execute(connection, "DELETE FROM unsent WHERE job_id = $job AND export_id = $export;", ("$job", destination.JobId), ("$export", exportId));
            }
            return queued;
        }
    }

    /// <summary>Take the oldest waiting delivery whose destination is connected.</summary>
    public CloudDelivery? ClaimNext(DateTimeOffset now)
    {
        lock (_gate)
        {
            using var connection = Open();
            // Only due, waiting deliveries whose destination, job or route, is enabled and whose
            // account is connected. Earliest next attempt comes first, then earliest export.
            var next = Query(connection, DeliveryColumns + "\n" + """
JOIN all_destinations d ON d.destination_id = x.destination_id AND d.enabled = 1
JOIN accounts a ON a.account_id = d.account_id AND a.state = $connected
WHERE x.state = $waiting AND x.next_attempt_utc <= $now
ORDER BY x.next_attempt_utc, x.exported_utc LIMIT 1;
""", ReadDelivery, ("$connected", "connected"), ("$waiting", "waiting"), ("$now", Text(now))).FirstOrDefault();
            if (next is null)
            {
                return null;
            }
            // The state = waiting condition returns null if the row changed after it was read, for
            // example through another connection to the same file. On success committing_utc is
            // cleared, and the returned copy carries the new state and attempt count.
            return Execute(connection, """
UPDATE deliveries SET state = $sending, attempts = attempts + 1, committing_utc = NULL, updated_utc = $now
WHERE delivery_id = $id AND state = $waiting;
""", ("$sending", "sending"), ("$now", Text(now)), ("$id", next.DeliveryId),
                ("$waiting", "waiting")) == 0
                ? null
                : next with { State = "sending", Attempts = next.Attempts + 1 };
        }
    }

    /// <summary>Mark a delivery sent; when its destination is gone, the export leaves the unsent list.</summary>
    public void MarkSent(string deliveryId, string? filedPath, string? fileName, string? webUrl, string? outcome, string? warning,
        DateTimeOffset now)
    {
        // The sent state and the unsent list are recorded together, so the list is only
        // cleared once the state it depends on is the final one.
        UpdateAtOnce(deliveryId, """
UPDATE deliveries SET state = $state, filed_path = $path, file_name = $file, web_url = $url, outcome = $outcome,
    failure = NULL, warning = $warning, committing_utc = NULL, updated_utc = $now WHERE delivery_id = $id;
""" + LeaveUnsentIfMoved,
            ("$state", "sent"), ("$path", filedPath), ("$file", fileName), ("$url", webUrl),
            ("$outcome", outcome), ("$warning", warning), ("$now", Text(now)));
        // Invoked outside the lock, after the transaction has committed.
        AfterSentForTests?.Invoke();
    }

    /// <summary>Called once the sent state has been committed, for a test at that exact point.</summary>
    internal Action? AfterSentForTests { get; set; }

    /// <summary>
    /// Runs as its own statement after the state update. A delivery whose destination is in neither
    /// table is deleted instead of staying waiting or failed for a destination that no longer
    /// exists.
    /// </summary>
    private void DropIfMoved(string deliveryId)
    {
        // The deliveries that were moved away are unrelated to this one - they are dropped
        // by SaveDestination - so only this one is checked here.
        Update(deliveryId, "DELETE FROM deliveries WHERE delivery_id = $id AND destination_id NOT IN (SELECT destination_id FROM all_destinations);");
    }

    public void MarkRetry(string deliveryId, string failure, DateTimeOffset nextAttempt, DateTimeOffset now)
    {
        // Back to waiting with a later next_attempt_utc. attempts is kept, since ClaimNext
        // increments it on the next claim.
        Update(deliveryId,
            "UPDATE deliveries SET state = $state, failure = $failure, next_attempt_utc = $next, committing_utc = NULL, updated_utc = $now WHERE delivery_id = $id;",
            ("$state", "waiting"), ("$failure", failure), ("$next", Text(nextAttempt)), ("$now", Text(now)));
        DropIfMoved(deliveryId);
    }

    public void MarkFailed(string deliveryId, string failure, DateTimeOffset now)
    {
        // next_attempt_utc is left as it was; RetryFailed sets it to now when the failure is
        // retried.
        Update(deliveryId,
            "UPDATE deliveries SET state = $state, failure = $failure, committing_utc = NULL, updated_utc = $now WHERE delivery_id = $id;",
            ("$state", "failed"), ("$failure", failure), ("$now", Text(now)));
        DropIfMoved(deliveryId);
    }

    public void MarkCommitting(string deliveryId, DateTimeOffset now)
    {
        // Only while still sending. RecoverInterrupted reads a set committing_utc as a sign the
        // document may already have arrived, and every other Mark method clears it.
        Update(deliveryId, "UPDATE deliveries SET committing_utc = $now WHERE delivery_id = $id AND state = $sending;",
            ("$now", Text(now)), ("$sending", "sending"));
    }

    /// <summary>An upload that errored after its document may have arrived. Never downgraded.</summary>
    public void MarkUnconfirmed(string deliveryId, string failure, DateTimeOffset now)
    {
        // Stored as failed with outcome unconfirmed. Elsewhere that outcome counts as delivered:
        // KeepUnsent does not list it, Enqueue refuses the export and DeliveredBefore counts it.
        // That is why its unsent listing is cleared here when its destination has gone.
        UpdateAtOnce(deliveryId, """
UPDATE deliveries SET state = $state, outcome = $unconfirmed, failure = $failure, committing_utc = NULL, updated_utc = $now
WHERE delivery_id = $id;
""" + LeaveUnsentIfMoved,
            ("$state", "failed"), ("$unconfirmed", "unconfirmed"), ("$failure", failure), ("$now", Text(now)));
    }

    /// <summary>Put back what had already gone some of the way - those are knowingly duplicates.</summary>
    public int ResendUnconfirmed(string jobId, DateTimeOffset now)
    {
        lock (_gate)
        {
            using var connection = Open();
            // Only deliveries to the job's current destination, not its routes or a replaced
            // destination. Clearing outcome turns them into ordinary waiting deliveries, due now.
            // The return value is the number of rows put back.
            return Execute(connection, """
UPDATE deliveries SET state = $waiting, outcome = NULL, next_attempt_utc = $now, updated_utc = $now
WHERE job_id = $job AND state = $failed AND outcome = $unconfirmed
    AND destination_id IN (SELECT destination_id FROM destinations WHERE job_id = $job);
""", ("$waiting", "waiting"), ("$now", Text(now)), ("$job", jobId),
                ("$failed", "failed"), ("$unconfirmed", "unconfirmed"));
        }
    }

    public int RetryFailed(string jobId, DateTimeOffset now)
    {
        lock (_gate)
        {
            using var connection = Open();
            // Unconfirmed failures are excluded, since only ResendUnconfirmed puts those back. Any
            // other failed delivery of the job qualifies, to its destination or a route, and
            // becomes due at once.
            return Execute(connection, """
UPDATE deliveries SET state = $waiting, next_attempt_utc = $now, updated_utc = $now
WHERE job_id = $job AND state = $failed AND COALESCE(outcome, '') <> $unconfirmed;
""", ("$waiting", "waiting"), ("$now", Text(now)), ("$job", jobId),
                ("$failed", "failed"), ("$unconfirmed", "unconfirmed"));
        }
    }

    /// <summary>Called when an account reconnects, so waiting deliveries are tried at once.</summary>
    public void WakeAccount(string accountId, DateTimeOffset now)
    {
        // Only the due time changes. ClaimNext still needs the account connected and the
        // destination enabled before it claims anything.
        lock (_gate)
        {
            using var connection = Open();
            // The account's job destinations and its follow-up routes both (union).
            Execute(connection, """
UPDATE deliveries SET next_attempt_utc = $now WHERE state = $waiting AND destination_id IN
    (SELECT destination_id FROM all_destinations WHERE account_id = $account);
""", ("$now", Text(now)), ("$waiting", "waiting"), ("$account", accountId));
        }
    }

    public CloudDeliveryCounts Counts(string destinationId)
    {
        lock (_gate)
        {
            using var connection = Open();
            // Unconfirmed are stored as failed, but they are their own line on the screen,
            // not a kind of failure.
            var counts = Query(connection, """
SELECT CASE WHEN state = $failed AND outcome = $unconfirmed THEN $unconfirmed ELSE state END, COUNT(*)
FROM deliveries WHERE destination_id = $id GROUP BY 1;
""", r => (State: r.GetString(0), Count: r.GetInt32(1)), ("$id", destinationId),
                ("$failed", "failed"), ("$unconfirmed", "unconfirmed")).ToDictionary(p => p.State, p => p.Count);
            int Of(string state) => counts.TryGetValue(state, out var value) ? value : 0;
            // Sending is counted with waiting. Example: sent 3, waiting 1, sending 1, and failed 2
            // of which 1 is unconfirmed give 3, 2, 1 and 1 in that order. A state with no rows
            // counts 0.
            return new CloudDeliveryCounts(Of("sent"), Of("waiting") + Of("sending"),
                Of("failed"), Of("unconfirmed"));
        }
    }

    /// <summary>
    /// Failed rows, including unconfirmed ones stored as failed, sort before all others. Within
    /// each group the newest update comes first, and at most limit rows are returned.
    /// </summary>
    public IReadOnlyList<CloudDelivery> Recent(string destinationId, int limit)
    {
        lock (_gate)
        {
            using var connection = Open();
            // Problems first - the things that need an answer are what the screen is for.
            return Query(connection, DeliveryColumns + """
 WHERE x.destination_id = $id ORDER BY CASE x.state WHEN $failed THEN 0 ELSE 1 END, x.updated_utc DESC LIMIT $limit;
""", ReadDelivery, ("$id", destinationId), ("$failed", "failed"), ("$limit", limit));
        }
    }

    /// <summary>
    /// Column positions follow the SELECT in Accounts.
    /// </summary>
    private static CloudAccount ReadAccount(SqliteDataReader r) => new(r.GetString(0), r.GetString(1), r.GetString(2),
        r.GetString(3), Time(r.GetString(4)));

    /// <summary>
    /// Positions follow DestinationColumns, which RouteDestinationColumns repeats, so one reader
    /// serves both tables. The 0 and 1 integers become booleans.
    /// </summary>
    private static CloudDestination ReadDestination(SqliteDataReader r) => new(r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3),
        r.GetString(4), r.GetString(5), r.GetInt32(6) != 0, r.GetInt32(7) != 0, OptionalTime(r, 8), OptionalTime(r, 9),
        Time(r.GetString(10)), Time(r.GetString(11)), ReadMap(Optional(r, 12)));

    /// <summary>
    /// A NULL column or JSON that does not parse gives null, so one bad field_map does not stop a
    /// destination list from loading.
    /// </summary>
    private static IReadOnlyList<FieldMapping>? ReadMap(string? json)
    {
        if (json is null)
        {
            return null;
        }
        try
        {
            return JsonSerializer.Deserialize<List<FieldMapping>>(json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>An existing database gains the new columns - nothing is dropped or rebuilt.</summary>
    private static void AddColumn(SqliteConnection connection, string table, string column, string definition)
    {
        // Column 1 of table_info is the column name. The comparison ignores case, as SQLite names
        // do.
        var columns = Query(connection, $"PRAGMA table_info({table});", r => r.GetString(1));
        if (!columns.Contains(column, StringComparer.OrdinalIgnoreCase))
        {
            // table and column are placed in the SQL text because identifiers cannot be bound as
            // parameters. Both callers pass constants.
            Execute(connection, $"ALTER TABLE {table} ADD COLUMN {column} {definition};");
        }
    }

    /// <summary>
    /// Positions follow DeliveryColumns. committing_utc is not selected, and the last value read is
    /// updated_utc.
    /// </summary>
    private static CloudDelivery ReadDelivery(SqliteDataReader r) => new(r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3),
        r.GetString(4), Time(r.GetString(5)), r.GetString(6), r.GetInt32(7), Time(r.GetString(8)), Optional(r, 9), Optional(r, 10),
        Optional(r, 11), Optional(r, 12), Optional(r, 13), Optional(r, 14), Time(r.GetString(15)));

    /// <summary>
    /// Runs one statement on its own connection under the lock, with deliveryId bound as $id.
    /// </summary>
    private void Update(string deliveryId, string sql, params (string Name, object? Value)[] parameters)
    {
        lock (_gate)
        {
            using var connection = Open();
            Execute(connection, sql, [.. parameters, ("$id", deliveryId)]);
        }
    }

    /// <summary>Commit a delivery update and its related records together.</summary>
    private void UpdateAtOnce(string deliveryId, string sql, params (string Name, object? Value)[] parameters)
    {
        lock (_gate)
        {
            using var connection = Open();
            // The command text can hold more than one statement, and Microsoft.Data.Sqlite runs
            // them all. The transaction makes them commit together; if one throws, Commit is
            // skipped and disposing the transaction rolls both back.
            using var transaction = connection.BeginTransaction();
            using (var command = Command(connection, sql, [.. parameters, ("$id", deliveryId)]))
            {
                command.Transaction = transaction;
                command.ExecuteNonQuery();
                transaction.Commit();
            }
        }
    }

    private SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        // Waits up to 5000 ms for a lock held by another connection before failing as busy.
        Execute(connection, "PRAGMA busy_timeout = 5000;");
        // TEMP objects belong to a single connection, and each Open makes a new one, so the view
        // is created anew each time. UNION ALL keeps every row of both tables.
        if (_schemaReady)
        {
            // A delivery's destination is a job's or a route's - the same condition everywhere.
            Execute(connection, """
CREATE TEMP VIEW IF NOT EXISTS all_destinations AS
    SELECT destination_id, job_id, account_id, kind, location_id, location_path, send_values, enabled, send_from_utc,
        discovered_through_utc, created_utc, updated_utc, field_map FROM main.destinations
    UNION ALL
    SELECT destination_id, job_id, account_id, kind, location_id, location_path, send_values, enabled, send_from_utc,
        discovered_through_utc, created_utc, updated_utc, field_map FROM main.route_destinations;
""");
        }
        return connection;
    }

    /// <summary>
    /// Returns the number of rows changed, which Enqueue, ClaimNext and the resend methods return
    /// or test.
    /// </summary>
    private static int Execute(SqliteConnection connection, string sql, params (string Name, object? Value)[] parameters)
    {
        using var command = Command(connection, sql, parameters);
        return command.ExecuteNonQuery();
    }

    private static object? Scalar(SqliteConnection connection, string sql, params (string Name, object? Value)[] parameters)
    {
        using var command = Command(connection, sql, parameters);
        return command.ExecuteScalar();
    }

    /// <summary>
    /// Reads all rows into a list before the reader and command are disposed, so callers never hold
    /// an open reader.
    /// </summary>
    private static List<T> Query<T>(SqliteConnection connection, string sql, Func<SqliteDataReader, T> read,
        params (string Name, object? Value)[] parameters)
    {
        using var command = Command(connection, sql, parameters);
        using var reader = command.ExecuteReader();
        var items = new List<T>();
        while (reader.Read())
        {
            items.Add(read(reader));
        }
        return items;
    }

    private static SqliteCommand Command(SqliteConnection connection, string sql, (string Name, object? Value)[] parameters)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            // null becomes DBNull.Value so that it binds as SQL NULL.
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }
        return command;
    }

    /// <summary>
    /// Null stays null. Every other time is converted to UTC and written in the round-trip "O"
    /// form, which has a fixed width and a +00:00 offset. So SQL text comparisons and ORDER BY
    /// follow time order, and an IS match sees equal instants as equal.
    /// </summary>
    internal static string? Text(DateTimeOffset? value) => value?.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// RoundtripKind reads back the offset that Text wrote.
    /// </summary>
    private static DateTimeOffset Time(string value) => DateTimeOffset.Parse(value, CultureInfo.InvariantCulture,
        DateTimeStyles.RoundtripKind);

    private static DateTimeOffset? OptionalTime(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : Time(r.GetString(i));

    private static string? Optional(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetString(i);

    /// <summary>
    /// Appended to the update in MarkSent and MarkUnconfirmed and run in the same transaction,
    /// using the same $id. Example: a delivery to cdst_a finishes after the job moved to cdst_b.
    /// cdst_a is in neither table, so the export's unsent listing is deleted and the export is not
    /// offered again.
    /// </summary>
    private const string LeaveUnsentIfMoved = """
DELETE FROM unsent WHERE EXISTS (SELECT 1 FROM deliveries x WHERE x.delivery_id = $id AND x.job_id = unsent.job_id
    AND x.export_id = unsent.export_id AND x.destination_id NOT IN (SELECT destination_id FROM all_destinations));
""";

    /// <summary>
    /// ReadDestination reads these columns by position, and RouteDestinationColumns keeps the same
    /// order.
    /// </summary>
    private const string DestinationColumns = """
SELECT destination_id, job_id, account_id, kind, location_id, location_path, send_values, enabled, send_from_utc,
    discovered_through_utc, created_utc, updated_utc, field_map FROM destinations
""";

    private const string RouteDestinationColumns = """
SELECT destination_id, job_id, account_id, kind, location_id, location_path, send_values, enabled, send_from_utc,
    discovered_through_utc, created_utc, updated_utc, field_map FROM route_destinations
""";

    /// <summary>
    /// Aliased x so callers can append joins, WHERE and ORDER BY clauses on x.
    /// </summary>
    private const string DeliveryColumns = """
SELECT x.delivery_id, x.destination_id, x.job_id, x.export_id, x.document_label, x.exported_utc, x.state, x.attempts,
    x.next_attempt_utc, x.filed_path, x.file_name, x.web_url, x.outcome, x.failure, x.warning, x.updated_utc FROM deliveries x
""";

    /// <summary>
    /// One lock per store serialises every database call in this process. Other processes using the
    /// same file are met only by the busy timeout and the conditional updates.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// False until the constructor has created all tables; Open adds the all_destinations view only
    /// once it is true.
    /// </summary>
    private bool _schemaReady;
}
