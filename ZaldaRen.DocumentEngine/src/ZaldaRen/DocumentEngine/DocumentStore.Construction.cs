using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

/// <summary>The store's construction: its connections, its read lanes and the startup that boots
/// the schema, moves it forward and recovers work an earlier process left behind.</summary>
internal sealed partial class DocumentStore
{
    private DocumentStore(JsonSerializerOptions json, string? databasePath, bool openExisting,
        bool deferStartupRepairs, bool timesWriterGate, IReleaseLedger? ledger = null,
        IFilingUse? hostFilingUse = null, StoreDiagnostics? diagnostics = null,
        TimeZoneInfo? companyTimeZone = null)
    {
        _json = json;
        _releaseLedger = ledger!;
        _hostFilingUse = hostFilingUse!;
        Diagnostics = diagnostics ?? StoreDiagnostics.None;
        CompanyTimeZone = companyTimeZone ?? TimeZoneInfo.Local;
        // The store that boots the schema is the writing one: it alone renames, rebinds and moves
        // stored paths; a handle over an existing file does so only when its caller says it writes.
        _timesWriterGate = timesWriterGate || !openExisting;
        _layoutRebuilds = new LayoutRebuildSlots();
        string path = Path.GetFullPath(databasePath ?? Path.Combine(ZaldaRenPaths.DataRoot, "zaldaren.db"));
        _dataRoot = Path.GetDirectoryName(path)!;
        if (!openExisting) Directory.CreateDirectory(_dataRoot);
        string Connection(SqliteOpenMode mode, int? timeoutSeconds = null)
        {
            var builder = new SqliteConnectionStringBuilder { DataSource = path, Mode = mode, Pooling = false, ForeignKeys = true };
            if (timeoutSeconds is int seconds) builder.DefaultTimeout = seconds;
            return builder.ToString();
        }
        _snapshotReadConnectionString = Connection(SqliteOpenMode.ReadOnly);
        _credentialCleanupConnectionString = Connection(SqliteOpenMode.ReadWrite, CredentialCleanupOperationTimeoutSeconds);
        _checkpointConnectionString = Connection(SqliteOpenMode.ReadWrite);
        _writerConnection = new StoreWriterConnection(Connection(openExisting ? SqliteOpenMode.ReadWrite : SqliteOpenMode.ReadWriteCreate));
        _writerConnection.Open();
        Pragmas(_writerConnection, "PRAGMA busy_timeout = 30000; PRAGMA foreign_keys = ON;"
            + (openExisting ? "" : " PRAGMA journal_mode = WAL; PRAGMA synchronous = NORMAL;"));
        _readLanes = Enumerable.Range(0, Math.Max(1, ReadLaneCount)).Select(_ =>
        {
            var connection = new SqliteConnection(_snapshotReadConnectionString);
            connection.Open();
            Pragmas(connection, "PRAGMA busy_timeout = 30000;");
            return new ReadLane(connection);
        }).ToArray();
        // No other thread holds the store yet: each step takes the gates it needs itself.
        if (openExisting) ValidateExistingMaintenanceSchema();
        else Start(deferStartupRepairs);
    }

    /// <summary>The form the deferred repairs open their reading store in: over the existing file,
    /// which the live store has already booted and is repairing, so this one boots and repairs
    /// nothing itself.</summary>
    private DocumentStore(JsonSerializerOptions json, string? databasePath, bool repairsOnOpen, bool readOnly,
        bool deferRepairs, IFilingUse? hostFilingUse, StoreDiagnostics? diagnostics, TimeZoneInfo companyTimeZone)
        : this(json, databasePath, openExisting: true, deferStartupRepairs: deferRepairs, timesWriterGate: false,
              null, hostFilingUse, diagnostics, companyTimeZone)
    {
    }

    private static void Pragmas(SqliteConnection connection, string pragmas)
    {
        using var command = connection.CreateCommand();
        command.CommandText = pragmas;
        command.ExecuteNonQuery();
    }

    /// <summary>Boots the live schema, moves an older store forward and recovers abandoned work,
    /// in that order: each step reads what the one before it made.</summary>
    private void Start(bool deferStartupRepairs)
    {
        var clock = new StartupClock { store = this, startupTimer = System.Diagnostics.Stopwatch.StartNew() };
        EnsureBaseSchema();
        // The retired-evidence tables come before the journal, whose triggers watch them.
        EnsureLearningResetSchema();
        EnsureLedgerJournal();
        EnsureStartupRepairMarks();
        EnsureSuggestedTypeFieldsSchema();
        EnsureThresholdsOnlyReviewSchema();
        EnsureHeldWorkReleaseSchema();
        EnsureExportRouteColumn();
        EnsureExportSnapshotRevisions();
        EnsurePeerConsidered();
        // The page ledger is the host's to keep: it is made whenever the host meters pages.
        if (EngineHostDefaults.PageLedger) EnsurePageLedger();
        else DropUnusedPageLedger();
        MigrateContentCentralApplyDispatchJournal();
        MigrateLegacyContentCentralReserveJournal();
        BackfillAcceptedContentCentralIdempotencyLedger();
        RepairExportDispatchStateForeignKey();
        RepairDestinationConnectionAliasConstraint();
        RepairProvisioningHistoryIdempotencyConstraint();
        RepairExportNameReservationScopeConstraint();
        RepairTerminalContentCentralOutcomeSplits();
        MigrateFileSystemDestinationBindings();
        BackfillExportNameReservationScopes();
        BackfillExportSearchText();
        BackfillDocumentTypeSources();
        BackfillBoundaryObservations();
        BackfillProvisionalDocumentTypeTrust();
        BackfillBatchWorkspaceProjection();
        RepairNamingOfRemovedFields();
        ActivateTypesOfActiveJobs();
        DropEmptyLegacyCloudTables();
        RenameFormerBackupCopyFolder();
        clock.Phase("schema");
        RebindStoredPathsToThisDataRoot();
        RecoverAbandonedWork();
        clock.Phase("recovery");
        // The repairs wait for the host only once the thresholds-only migration is recorded;
        // until then, and whenever the host does not defer them, they run here.
        if (deferStartupRepairs && DeferStartupRepairs())
        {
            _boundaryReplayDeferred = true;
            return;
        }
        BackfillBoundaryVerifications();
        clock.Phase("boundary-verifications");
        var plan = PlanStartupRepairs(this, StoredBatchKeys());
        _startupSkippedBatches = [];
        _startupLeftToLive = [];
        try
        {
            // Type observations feed the thresholds-only migration and the settled arithmetic.
            var answers = plan.Marks ? plan.Answers : null;
            var typeObservations = BackfillDocumentTypeObservations(plan.Repair, plan.Partial);
            clock.Phase("type-observations");
            BackfillDocumentTypeVerifications(answers);
            clock.Phase("type-verifications");
            MigrateToThresholdsOnlyReview(typeObservations.Batches ?? []);
            BackfillSettledArithmetic(typeObservations, plan.Repair, plan.Partial);
            clock.Phase("settled-arithmetic");
            BackfillFieldValueObservations();
            clock.Phase("field-observations");
            BackfillFieldValueVerifications(answers);
            clock.Phase("field-verifications");
            MarkStartupRepaired(this, plan, _startupSkippedBatches);
        }
        finally { _ownStartupWrites = null; _startupSkippedBatches = null; _startupLeftToLive = null; }
    }

    /// <summary>The lane of the calling thread: a thread keeps one lane for its life.</summary>
    private int ThreadLane() => (Environment.CurrentManagedThreadId & int.MaxValue) % _readLanes.Length;

    /// <summary>Takes every read lane's gate, in lane order, within the time given; on a timeout the
    /// lanes already taken are given back and false returned.</summary>
    private bool TryEnterReadLanes(TimeSpan timeout, out int laneCount)
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        laneCount = 0;
        foreach (var lane in _readLanes ?? [])
        {
            TimeSpan left = timeout == Timeout.InfiniteTimeSpan ? timeout
                : timeout - watch.Elapsed > TimeSpan.Zero ? timeout - watch.Elapsed : TimeSpan.Zero;
            if (!Monitor.TryEnter(lane.Gate, left))
            {
                ExitReadLanes(laneCount);
                laneCount = 0;
                return false;
            }
            laneCount++;
        }
        return true;
    }

    private void ExitReadLanes(int laneCount)
    {
        for (int lane = laneCount - 1; lane >= 0; lane--) Monitor.Exit(_readLanes[lane].Gate);
    }

    private void DisposeReadLanes()
    {
        foreach (var lane in _readLanes ?? [])
        {
            try { lane.Connection.Dispose(); }
            catch (Exception error)
            {
                Console.Error.WriteLine("[document-store] read connection close failed: " + error.Message);
            }
        }
    }
}
