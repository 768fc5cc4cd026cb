/*
 * Holds the field state and SQL text of a SQLite-backed document store that is IDisposable.
 * Constants fix limits, retry waits, thresholds and user-facing messages, while SQL constants are
 * whole queries or fragments that expect particular outer aliases (d, o, change, queued, x, t) and
 * named parameters such as $job or $jobId. Instance fields hold caches keyed mostly by job id
 * strings, lock objects, cancellation sources and counters; some are concurrent collections and
 * others plain dictionaries and sets. Fields marked ThreadStatic keep one value per thread, and
 * static fields are shared by every store in the process.
 */
using System.Collections.Concurrent;
using System.Diagnostics;

using System.IO.Compression;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    private const string BoundaryValidationScope = "$boundary-configuration";
    internal const string FieldExperimentTablesPrefix = "field-experiment-tables:";
    internal const int AcquisitionExportStateLimit = 500;
    /// <summary>
    /// SQL condition that is true when no ai_review_attempts row for the outer row's job and
    /// document has outcome 'confirmed'. It needs an outer table aliased d with job_id and
    /// document_id columns. A document with no attempts at all passes, and so does one whose
    /// attempts all have some other outcome.
    /// </summary>
    private const string AiReviewConfirmedByPeople = "NOT EXISTS (SELECT 1 FROM ai_review_attempts a\n            WHERE a.job_id = d.job_id AND a.document_id = d.document_id AND a.outcome = 'confirmed')";
    private static readonly string AiReviewTypeByPeople;
    /// <summary>
    /// Lists one job's distinct verified values for one field. It draws only on documents whose
    /// verified type, after TRIM, equals $type ignoring case; NOCASE folds ASCII letters only.
    /// GROUP BY collapses repeated values, and ORDER BY MAX(verified_at) ranks each value by its
    /// newest verification, newest first, before LIMIT $limit cuts the list. Example: 'Net 30'
    /// verified twice, the second time later than the single 'Net 60', comes back as 'Net 30' then
    /// 'Net 60'. Every operand, TypeByDocumentJoin included, is a constant, so the whole text is
    /// fixed at compile time.
    /// </summary>
    internal static readonly string AiReviewTeachingExamplesSql = "SELECT o.verified_value FROM learning_field_value_observations o\n" + TypeByDocumentJoin + "\nWHERE o.job_id = $jobId AND o.field_name = $field AND o.verified_value IS NOT NULL\n  AND TRIM(t.verified_type) = $type COLLATE NOCASE\nGROUP BY o.verified_value ORDER BY MAX(o.verified_at) DESC LIMIT $limit;";
    private const string SearchIndexBackfillKey = "page-search-backfill-v1";
    private const string BoundarySeamMarkScope = "seams:";
    private const string FieldObservationsBackfillKey = "field-observations-backfill-v1";
    internal const string FormerBackupCopyDirectoryName = "exported-documents";
    private const string RenameMarkScope = "rename:exported-documents";
    internal const string EmptyBackupCopiesAsideName = "backup-copies.giving-way";
    private const bool TuneFieldBarsAutomatically = false;
    private readonly ConcurrentDictionary<string, byte> _boundaryReplaysInFlight = new();
    internal static readonly int[] TypeConfirmationRamp = [1, 2, 5, 10];
    private bool _lastSaveWasRowTargeted;
    internal const int SessionBatchDocuments = 500;
    private const int BoundaryLearningTurns = 4;
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _boundaryLearningTimers = new();
    private readonly ConcurrentDictionary<string, DateTimeOffset> _boundaryLearningStarted = new();
    /// <summary>
    /// Maps each key to a plain inner Dictionary of string to a count, a time and raw bytes. The
    /// outer ConcurrentDictionary makes adding and looking up keys concurrent, but it gives the
    /// inner dictionaries no protection of their own.
    /// </summary>
    private readonly ConcurrentDictionary<string, Dictionary<string, (long, DateTime, byte[])>> _boundaryLearningHashes = new();
    /// <summary>
    /// Unlike the field above, the inner map here is itself a ConcurrentDictionary, so its
    /// string-to-long entries can be updated from several threads.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, long>> _boundaryLearningTried = new();
    private long _boundaryLearningTurn;
    private readonly object _boundaryLearningRunGate = new();
    /// <summary>
    /// Null when no run is recorded. The task and its cancellation source are kept as one value, so
    /// whoever reads it can both cancel the run and wait for it to end.
    /// </summary>
    private (Task Task, CancellationTokenSource Cancel)? _boundaryLearningRun;
    /// <summary>
    /// volatile makes every read see the latest write from any thread without a lock. A read
    /// followed by a write is still two separate steps, not one atomic one.
    /// </summary>
    private volatile string _boundaryLearningSessionId;
    internal const string RegroupedByLessonNotReadReason = "Waiting to be read again: a lesson this job learned about where documents start regrouped these pages.";
    internal const string JoinedByLessonReason = "Joined to the document before it by what this job learned from your joins";
    internal const string StartedByLessonReason = "Starts a document by what this job learned from the documents you confirmed";
    private const double LessonStartConfidence = 0.95;
    internal const int CalibrationRecentConfirmations = 20;
    internal const int CalibrationUnchangedNeeded = 18;
    internal const int CalibrationConfirmedPerType = 4;
    internal const string CalibrationEndedByOperator = "operator";
    internal const string CalibrationEndedByReady = "ready";
    /// <summary>
    /// Nine change kinds in quoted, comma-separated form, ready to go inside an SQL IN (...). They
    /// are the same nine kinds that the changed branch of ChangedDocuments lists inline.
    /// Verification kinds such as 'field-value-verified' are not among them, unlike
    /// ConfirmationKinds.
    /// </summary>
    private const string CalibrationChangeKinds = "'field-value-correction','document-type-correction','line-item-correction','line-item-added','line-item-deleted','boundary-split','boundary-merge','page-removed','page-turned'";
    private readonly ConcurrentDictionary<string, DateTimeOffset> _calibrationTypesShort = new();
    private static readonly TimeSpan CalibrationTypesRecount = TimeSpan.FromMinutes(1);
    /// <summary>
    /// SQL predicate over a correction_events row aliased change. It is always true for
    /// 'line-item-added' and 'line-item-deleted'. A 'line-item-correction' makes it true when
    /// either JSON is invalid or NULL (COALESCE turns json_valid's NULL into 0), when either $.row
    /// is missing or not an object, or when description, quantity, unitPrice or amount differs. IS
    /// NOT compares NULL-safely, so a field missing on both sides counts as equal. Example: a
    /// quantity going from 2 to 3 makes it true, while a correction that touches only other row
    /// properties leaves it false.
    /// </summary>
    private const string LineItemChangeDisqualifies = "(change.kind IN ('line-item-added','line-item-deleted')\n    OR (change.kind='line-item-correction' AND (\n        COALESCE(json_valid(change.before_json),0)=0 OR COALESCE(json_valid(change.after_json),0)=0\n        OR json_type(change.before_json,'$.row') IS NOT 'object'\n        OR json_type(change.after_json,'$.row') IS NOT 'object'\n        OR json_extract(change.before_json,'$.row.description') IS NOT json_extract(change.after_json,'$.row.description')\n        OR json_extract(change.before_json,'$.row.quantity') IS NOT json_extract(change.after_json,'$.row.quantity')\n        OR json_extract(change.before_json,'$.row.unitPrice') IS NOT json_extract(change.after_json,'$.row.unitPrice')\n        OR json_extract(change.before_json,'$.row.amount') IS NOT json_extract(change.after_json,'$.row.amount'))))";
    private const int WrongSavedPerRightLost = 2;
    private const int CaseWaitingCap = 2000;
    private const int CaseTrainingCap = 6000;
    private const int CaseReasonsShown = 20;
    internal const int PooledTypesAtLeast = 2;
    /// <summary>
    /// Starts with a NUL character, which sorts before every printable character under ordinal
    /// comparison. In an ordinal sort this name therefore comes ahead of any name that starts with
    /// a letter, digit or space.
    /// </summary>
    internal const string PooledType = "\0every type";
    internal const int CaseRouteMemoryPerFileByte = 5;
    private readonly Dictionary<string, HeldCaseRoute> _caseRoutes = new();
    /// <summary>
    /// Each entry pairs a long with a Lazy that produces a HeldCaseRoute. The Lazy defers building
    /// the route until its Value is first read.
    /// </summary>
    private readonly Dictionary<string, (long Forgets, Lazy<HeldCaseRoute> Load)> _caseRouteLoads = new();
    private readonly HashSet<string> _caseRoutesTraining = new();
    private readonly HashSet<string> _caseRoutesWaiting = new();
    private long _caseRouteClock;
    private long _caseRouteForgets;
    private readonly object _caseRouteFiles = new();
    internal const string EveryJobLearns = "Every job learns now: each part of the Learning Engine earns its say on the job's own answers, so there is nothing to set. case-route only reports.";
    internal static readonly TimeSpan CaseRouteExportLongestWait;
    private const int CaseDiscoveryFrom = 200;
    private const string InheritedCaseRouteFileTag = ".inherited";
    private const string InheritedCaseRouteKey = "|inherited";
    internal const string InheritedStampPrefix = "inherited:";
    private bool _choiceSchemaReady;
    private readonly ConcurrentDictionary<string, long> _choiceRewinds = new();
    private const int HistoricalTableReviewRebaseVersion = 1;
    private readonly Dictionary<string, (string Revision, IReadOnlyList<CorrectionRule> Rules)> _correctionRules = new();
    /// <summary>
    /// Join fragment that needs an outer alias o with job_id and document_id columns. INDEXED BY
    /// makes SQLite use exactly that index. If the index does not exist, preparing any statement
    /// that contains this fragment fails instead of falling back to another plan.
    /// </summary>
    internal const string TypeByDocumentJoin = "JOIN document_type_observations t INDEXED BY ix_document_type_observations_job_document ON t.job_id = o.job_id AND t.document_id = o.document_id";
    private readonly Dictionary<string, Dictionary<(string, string), (List<CorrectionRules.Pair> Pairs, List<CorrectionRule> Rules)>> _fieldRuleGroups = new();
    private readonly Dictionary<string, (string Revision, FastReaderTrackRecord Record)> _fastReaderRecords = new();
    private static readonly string[] LedgerSources = ["batch_documents", "learning_retired_observations", "field_value_observations", "correction_events"];
    internal const string StoredRevisionChangedMessage = "The document or job changed after it was read. The newer work was preserved.";
    /// <summary>
    /// Web defaults give camelCase property names, case-insensitive property matching when reading,
    /// and numbers accepted when written as JSON strings.
    /// </summary>
    private static readonly JsonSerializerOptions ReviewedValueJson = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// ThreadStatic gives each thread its own copy, and every copy starts out null. An initializer
    /// on the declaration would run only once, so each thread has to create its dictionary before
    /// its first use.
    /// </summary>
    [ThreadStatic]
    private static Dictionary<(string, string), (string, DocumentResult)> t_preread;
    internal const int PrereadLineItems = 1000;
    internal const int PrereadPages = 100;
    public const string BoundaryRevisionChanged = "boundary-revision-changed";
    private readonly StoreWriterConnection _writerConnection;
    private int _durableHandOffDepth;
    private long? _durableHandOffRestore;
    private static int _durableHandOffFailureLogged;
    /// <summary>
    /// Static, so one set is shared by every store in the process. The ordinal comparer treats
    /// names that differ only in letter case as distinct entries.
    /// </summary>
    private static readonly HashSet<string> UngatedSeen = new(StringComparer.Ordinal);
    private readonly string _snapshotReadConnectionString;
    private readonly string _credentialCleanupConnectionString;
    private readonly JsonSerializerOptions _json;
    private readonly string _dataRoot;
    private readonly object _gate = new();
    private readonly object _readGate = new();
    private readonly HashSet<string> _activeJobImports = new();
    private readonly ConcurrentDictionary<string, string> _ownedJobWorkClaims = new();
    /// <summary>
    /// Static with an ordinal comparer, so claims recorded by one store are visible to every other
    /// store in the same process, and keys must match exactly, letter case included.
    /// </summary>
    private static readonly ConcurrentDictionary<string, CompletedJobWorkClaim> CompletedJobWorkClaims = new(StringComparer.Ordinal);
    private static readonly int WorkOwnerProcessId = Environment.ProcessId;
    /// <summary>
    /// The process start time, in UTC ticks, paired with the process id, tells this process apart
    /// from a later one that happens to reuse the same id.
    /// </summary>
    private static readonly long WorkOwnerProcessStartedUtcTicks = Process.GetCurrentProcess().StartTime.ToUniversalTime().Ticks;
    private JobOperationAdmission _jobOperations;
    private readonly IReleaseLedger _releaseLedger;
    private string _writerGateOwner = "none";
    private static readonly ConcurrentDictionary<string, bool> GateOrderReported = new(StringComparer.Ordinal);
    private static readonly TimeSpan DisposeWaitBudget = TimeSpan.FromSeconds(10);
    private readonly CancellationTokenSource _closeStop = new();
    private int _disposeStarted;
    private int _connectionsDisposed;
    private Task _deferredConnectionDispose;
    private const int RepairSlice = 200;
    private bool _startupRepairsPending;
    internal const string DeletedState = "deleted";
    internal static readonly string[] RemovedTypeSources = [ReviewState.TypeFromRemovedType, ReviewState.TypeFromRemovedTypeAnswersKept, ReviewState.TypeFromRemovedTypeReread];
    /// <summary>
    /// One second per operation, with the 100 millisecond busy timeout below. A SQLite busy timeout
    /// is how long a connection keeps retrying a locked database before it reports the database as
    /// busy.
    /// </summary>
    private const int CredentialCleanupOperationTimeoutSeconds = 1;
    private const int CredentialCleanupOperationBusyTimeoutMilliseconds = 100;
    private const int MaximumCredentialCleanupHandoffClaims = 100;
    private readonly object _credentialCleanupHandoffGate = new();
    private readonly Dictionary<string, CredentialCleanupFailure> _credentialCleanupHandoff = new();
    private const int MaximumHoldReasonLength = 1000;
    /// <summary>
    /// Thirteen kinds in SQL list form: corrections, verifications, boundary splits, merges and
    /// undos, and 'document-confirmed'. The embedded newlines are only whitespace inside the IN
    /// list.
    /// </summary>
    private const string ConfirmationKinds = "'field-value-correction','field-value-verified','document-type-correction','document-type-verified',\n'line-items-verified','line-item-correction','line-item-added','line-item-deleted',\n'boundary-verified','boundary-split','boundary-merge','boundary-undo','document-confirmed'";
    private static readonly string[] DoubtedLayoutSources = ["batch_documents", "learning_retired_observations", "document_type_observations", "correction_events"];
    private readonly Dictionary<string, DoubtedLayoutMemo> _doubtedLayouts = new();
    private long _doubtedLayoutForgets;
    private readonly Dictionary<string, (int, long)> _doubtedLayoutInFlight = new();
    private int _doubtedLayoutBuilds;
    internal const string ExceptionsExportRoute = "exceptions";
    private const int MaximumAutomaticHoldMessageLength = 600;
    internal const string FullDiskHoldMessage = "The disk is full, so documents aren't being exported. Free some space, and export carries on by itself.";
    private readonly ConcurrentDictionary<string, (long Revision, ExportAutomaticHold Hold)> _automaticExportHolds = new();
    internal const string DocumentConfirmationRefusal = "This document's pages couldn't be checked, so it wasn't confirmed. Nothing was lost; try again.";
    private const int MeaningSealVersion = 2;
    private const string DeliveredArtifactsProperty = "deliveredArtifacts";
    /// <summary>
    /// Picks at most one queued row of kind $kind. The row must not be quarantined, its due and
    /// next-attempt times must both be at or before $eligibleThrough, and its lease must be empty
    /// or expired by $leaseNow. The NOT EXISTS skips a row when any other live, unquarantined lease
    /// exists on the same root path, compared ignoring ASCII case, so 'C:\Out' and 'c:\out' count
    /// as one root. Staging cleanup needs an exported, canceled or purged export; a retention purge
    /// needs an exported package with a path and a purge time already reached. Ties fall to due_at
    /// and then work_id, so the choice is deterministic.
    /// </summary>
    internal const string ReadyExportMaintenanceSql = "SELECT queued.rowid,queued.work_id,queued.kind,queued.export_id,\n       queued.attempt_count,\n       queued.root_path,queued.due_at,queued.next_attempt_at,\n       queued.lease_token,queued.lease_expires_at\nFROM export_maintenance_queue queued\nJOIN document_exports exports ON exports.export_id=queued.export_id\nWHERE queued.kind=$kind\n  AND queued.quarantined_at IS NULL\n  AND queued.due_at <= $eligibleThrough\n  AND queued.next_attempt_at <= $eligibleThrough\n  AND (queued.lease_token IS NULL OR queued.lease_expires_at <= $leaseNow)\n  AND NOT EXISTS(\n      SELECT 1\n      FROM export_maintenance_queue active_root\n      WHERE active_root.quarantined_at IS NULL\n        AND active_root.lease_token IS NOT NULL\n        AND active_root.lease_expires_at > $leaseNow\n        AND active_root.root_path COLLATE NOCASE =\n            queued.root_path COLLATE NOCASE)\n  AND (\n      ($kind='staging-cleanup' AND exports.state IN ('exported','canceled','purged'))\n      OR\n      ($kind='retention-purge' AND exports.state='exported'\n          AND exports.local_package_path IS NOT NULL\n          AND exports.purge_eligible_at IS NOT NULL\n          AND exports.purge_eligible_at <= $eligibleThrough)\n  )\nORDER BY queued.next_attempt_at,queued.due_at,queued.work_id\nLIMIT 1;";
    internal static readonly TimeSpan ExportMaintenanceHousekeepingInterval = TimeSpan.FromMinutes(5);
    private Stopwatch _exportMaintenanceHousekeeping;
    internal const int MaximumExportMaintenanceBatchRows = 1000;
    /// <summary>
    /// Same eligibility rules as ReadyExportMaintenanceSql, but limited to retention-purge rows on
    /// one given root ($root, ignoring ASCII case). It returns up to $limit rows and has no check
    /// for other live leases on that root.
    /// </summary>
    internal const string SameRootRetentionPurgesSql = "SELECT queued.rowid,queued.work_id,queued.kind,queued.export_id,\n       queued.attempt_count,\n       queued.root_path,queued.due_at,queued.next_attempt_at,\n       queued.lease_token,queued.lease_expires_at\nFROM export_maintenance_queue queued\nJOIN document_exports exports ON exports.export_id=queued.export_id\nWHERE queued.kind='retention-purge'\n  AND queued.root_path COLLATE NOCASE = $root COLLATE NOCASE\n  AND queued.quarantined_at IS NULL\n  AND queued.due_at <= $eligibleThrough\n  AND queued.next_attempt_at <= $eligibleThrough\n  AND (queued.lease_token IS NULL OR queued.lease_expires_at <= $leaseNow)\n  AND exports.state='exported'\n  AND exports.local_package_path IS NOT NULL\n  AND exports.purge_eligible_at IS NOT NULL\n  AND exports.purge_eligible_at <= $eligibleThrough\nORDER BY queued.next_attempt_at,queued.due_at,queued.work_id\nLIMIT $limit;";
    private static int _movedFromUnreadableReported;
    internal static readonly TimeSpan NothingReadyLongest = TimeSpan.FromMinutes(1);
    private readonly Dictionary<string, (NothingReadyStamp, long, LocalExportEligibility)> _nothingReady = new();
    /// <summary>
    /// Two failure codes in quoted SQL list form, for use inside IN (...).
    /// </summary>
    private const string KnownFailureCodesWithoutTimedRetry = "'invalid-export-data','unsupported-artifact-profile'";
    /// <summary>
    /// Ends with ' OR ', so it only works placed directly before another condition. COALESCE turns
    /// a NULL failure_code into '', so a NULL code never counts as a full disk.
    /// </summary>
    private const string StoppedByFullDisk = "COALESCE(failure_code,'') = 'disk-full' OR ";
    private static readonly string[] ExportSnapshotTables = ["batches", "batch_documents", "batch_pages"];
    internal const string CloudStagingDirectoryName = "cloud-staging";
    internal const string CloudRouteWaitingSentence = "Waiting to be sent to its cloud folder from this computer.";
    private readonly ConcurrentDictionary<string, (long Revision, IReadOnlyList<ExportRouteHold> Holds)> _routeHolds = new();
    internal const int ShapeMinimumPeers = 4;
    internal const int OtherBoxMinimumPeers = 3;
    internal const int FormTextMinimumPeers = 3;
    /// <summary>
    /// One or two digits for month and day and two to four for the year, separated by slashes. Only
    /// digit counts are checked, not ranges, so '13/45/999' fits.
    /// </summary>
    private const string NumericDate = "\\d{1,2}/\\d{1,2}/\\d{2,4}";
    /// <summary>
    /// Matches two numeric dates joined by a hyphen, an en dash, 'to', 'through' or 'thru', with
    /// optional whitespace around the joiner and any letter case. Only the second date is captured,
    /// as group 1. Example: '1/5/2024 - 1/31/2024' gives '1/31/2024', and '1/5/24 THRU 2/1/24'
    /// gives '2/1/24'. There are no word boundaries, so a match can start in the middle of a longer
    /// run of digits.
    /// </summary>
    private static readonly Regex PrintedDateRange = new(NumericDate + @"\s*(?:-|–|to|through|thru)\s*(" + NumericDate + ")", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// The word boundaries require whole words: 'Start' and 'beginning' match, but 'starting' and
    /// 'fromage' do not. If 'begin' is tried first on 'beginning', the boundary after it fails, and
    /// the regex backtracks to the longer alternative.
    /// </summary>
    private static readonly Regex AsksForStart = new(@"\b(start|begin|beginning|from)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private readonly Dictionary<string, Dictionary<string, DocumentAnchors>> _anchors = new();
    private static readonly HashSet<string> EntitySuffixes;
    internal const int JoinedPartMinimum = 4;
    internal const int JoinedLineMinimum = 2;
    internal const int JoinedPartMaximum = 4;
    internal const int PeerWindow = 100;
    private readonly Dictionary<string, HashSet<string>> _peerWeighed = new();
    private readonly Dictionary<string, HashSet<string>> _peerWeighedUnsaved = new();
    private const string PeerConsideredSeedKey = "2026-10-17 field peer replacement considered";
    private readonly HashSet<string> _peerConsideredRead = new();
    /// <summary>
    /// Thirteen tables whose rows are keyed by field. Nine use the Type scope and name a
    /// 'document_type' column, two use Layout, one uses Document, and one uses LookupReturn. Only
    /// the Type entries pass a column name.
    /// </summary>
    private static readonly FieldKeyedTable[] FieldKeyedTables = [
        new("field_value_observations", FieldKeyScope.Document),
        new("searched_rules", FieldKeyScope.Type, "document_type"),
        new("field_rule_search_state", FieldKeyScope.Type, "document_type"),
        new("inherited_confirmed_shapes", FieldKeyScope.Type, "document_type"),
        new("inherited_fast_reader_readings", FieldKeyScope.Type, "document_type"),
        new("inherited_reader_comparisons", FieldKeyScope.Type, "document_type"),
        new("job_own_name_tuning", FieldKeyScope.Type, "document_type"),
        new("job_list_on_page_tuning", FieldKeyScope.Type, "document_type"),
        new("job_list_agreement_tuning", FieldKeyScope.Type, "document_type"),
        new("job_type_evidence_tuning", FieldKeyScope.Type, "document_type"),
        new("layout_field_maps", FieldKeyScope.Layout),
        new("inherited_layout_field_maps", FieldKeyScope.Layout),
        new("lookup_rule_returns", FieldKeyScope.LookupReturn),
    ];
    private const string RemovedFieldNamingRepairKey = "filing-plan-removed-fields-v1";
    private const string RemovedFieldTable = "removed_field_learning";
    private readonly ConcurrentDictionary<string, (long Version, long FieldRows, HashSet<(string, string)> Removed)> _removedFieldIds = new();
    internal const int SharedGainNeeded = 1;
    internal const int NoConflictRightNeeded = 1;
    internal static readonly TimeSpan RuleTrainingTurnBudget;
    internal const string NewlyAdopted = "adopted";
    internal const string BetterSetAdopted = "a better set replaced the set in force";
    private readonly Dictionary<string, (long, DateOrder?, string, JobFilingUse)> _filingUse = new();
    private readonly IFilingUse _hostFilingUse;
    private int _hostFilingUseThrewLogged;
    private readonly Dictionary<string, long> _hostFilingUseMoves = new();
    private readonly Dictionary<string, (long, long)> _filingHoldsSettled = new();
    private const int FreshMissesShown = 8;
    private const int FreshTypeMissesShown = 40;
    private static readonly string FreshDocumentsSql;
    /// <summary>
    /// Eleven kinds in SQL list form. They include 'table-confirmed', which ConfirmationKinds
    /// lacks, and leave out 'boundary-split', 'boundary-merge' and 'boundary-undo', keeping only
    /// 'boundary-verified' among the boundary kinds.
    /// </summary>
    private const string FreshAnswerKinds = "'document-confirmed','document-type-verified','document-type-correction','field-value-correction','field-value-verified','line-item-correction','line-item-added','line-item-deleted','line-items-verified','table-confirmed','boundary-verified'";
    private readonly bool _timesWriterGate;
    private int _writerGateWaiters;
    private string _writerGateHolder;
    private long _writerGateHeldSince;
    private long _repairHeldMs;
    private long _repairWaitedMs;
    private long _repairLongestHoldMs;
    private bool _checkpointsOffGate;
    private string _checkpointConnectionString;
    private int _checkpointRunning;
    private int _checkpointRequested;
    private long _checkpointLastTicks;
    /// <summary>
    /// Created signaled, so waiting on it before anything resets it returns at once rather than
    /// blocking.
    /// </summary>
    private readonly ManualResetEventSlim _checkpointIdle = new(true);
    private readonly CancellationTokenSource _checkpointStop = new();
    private static int _checkpointFailureLogged;
    internal int CheckpointsRunForTests;
    private const int GroundTruthDocumentsAtMost = 500;
    private const int RowsMovedTogether = 300;
    internal const string ReleasedByConfirmations = "confirmations";
    internal const string PulledBack = "pulled-back";
    private readonly ConcurrentDictionary<string, (string DocumentId, DateTimeOffset SinceUtc)> _openForReview = new();
    internal static readonly TimeSpan OpenForReviewLease = TimeSpan.FromMinutes(30);
    internal const string ReleasedByLearnedTypes = "learned-types";
    internal const string ReleasedByReviewSettings = "review-settings";
    internal const string ReleasedByAiReview = "ai-review";
    private readonly HashSet<string> _reviewerMarksRepaired = new();
    private readonly HashSet<string> _heldWorkReviewSettingsMoved = new();
    private readonly Dictionary<string, string> _heldWorkJudged = new();
    private readonly Dictionary<string, string> _heldWorkRepaired = new();
    private readonly Dictionary<string, OwedResettle> _heldWorkOwed = new();
    [ThreadStatic]
    private static bool _owedFromOwnPass;
    private int _lastResettleHydrated;
    private readonly Dictionary<string, Dictionary<string, HashSet<string>>> _deferredOpen = new();
    private const string DeferredByHeldWorkRepairs = "held-work-repairs";
    private const string DeferredByFilingHolds = "filing-holds";
    private const string DeferredByTypeAgreement = "type-agreement";
    private const string DeferredByPeerEvidence = "peer-evidence";
    private int _lastHeldAmongKeys;
    private int _lastHeldKeysUnderGate;
    /// <summary>
    /// Holds two of the four deferral reasons declared above: peer-evidence and type-agreement.
    /// Held-work-repairs and filing-holds are not in it. Ordinal comparison means membership is
    /// tested on exact text.
    /// </summary>
    private static readonly HashSet<string> NotPulledBackByEvidence = new(StringComparer.Ordinal) { DeferredByPeerEvidence, DeferredByTypeAgreement };
    internal const int ResettleChunk = 40;
    internal const string BreakSheetUnreadablePrefix = "break-sheet-unreadable";
    internal const string HostHoldReason = "Not read. The values on this document's separator sheet couldn't be read.";
    private readonly ConcurrentDictionary<string, (DateOrder?, string)> _lastJobDateOrders = new();
    private readonly ConcurrentDictionary<string, string> _workRootNames = new();
    internal const int JoinLookalikeAsks = 3;
    private const int AbsorbDeltaBound = 200;
    private const int ImmediateFullReconciliationConfirmationBound = 200;
    private const int AbsorbedBeforeFullBound = 1000;
    private static readonly TimeSpan FullRebuildOwedAfter = TimeSpan.FromDays(1);
    /// <summary>
    /// Eight kinds: type corrections and verifications, document confirmation, the three boundary
    /// kinds, and page removal and turning. Field-value and line-item kinds are not among them.
    /// </summary>
    private static readonly string[] MembershipAlteringKinds = ["document-type-correction", "document-type-verified", "document-confirmed", "boundary-split", "boundary-merge", "boundary-undo", "page-removed", "page-turned"];
    /// <summary>
    /// Ten column names in one comma-separated string. A query that reads them by position gets
    /// confirmations_key at index 0 and full_confirmed_count at index 9, so reordering this list
    /// moves every index after the change.
    /// </summary>
    private const string LayoutCacheHeaderColumns = "confirmations_key, document_count, mode, base_key, full_built_at, algorithm, confirmed_json, deferred_json, membership_mark, full_confirmed_count";
    internal static Action<int> AfterLayoutRowsWrittenForTests;
    internal static Action AfterLayoutHeaderReadForTests;
    internal static int LayoutRowReadsForTests;
    private static int _storedMarksUnreadLogged;
    private static int _unreadableIndexLogged;
    private const int LayoutCorpusPieceRows = 400;
    /// <summary>
    /// Per-thread action that starts out null on every thread. A value set on one thread is never
    /// seen by another.
    /// </summary>
    [ThreadStatic]
    private static Action t_yieldBetweenPieces;
    /// <summary>
    /// Per-thread object that starts out null. Because it is ThreadStatic, whatever one thread
    /// stores here says nothing about any other thread.
    /// </summary>
    [ThreadStatic]
    private static object t_heldBuildGate;
    private const int LayoutCorpusRounds = 4;
    private static readonly string[] LayoutCorpusStoredSources = ["batch_documents", "batch_pages", "learning_retired_observations", "document_type_observations"];
    internal const int LayoutNameMaxLength = 80;
    private const int LayoutNameAnchorLimit = 2000;
    private const int ExamplePageCandidates = 6;
    private const int LayoutNameSamples = 2;
    private readonly ConcurrentDictionary<string, LayoutPublicationSignal> _layoutPublicationSignals = new();
    internal const int LayoutReplayCap = 200;
    private readonly ConcurrentDictionary<string, byte> _layoutReplaysInFlight = new();
    private readonly ConcurrentDictionary<string, LayoutReplayProgress> _layoutReplayProgress = new();
    private const int LayoutCacheGrowthBound = 400;
    private int _inkCacheHits;
    private int _inkCacheMisses;
    /// <summary>
    /// One string value that ends in a newline. The newline is part of the value, so anything
    /// compared against this string must include it to be equal.
    /// </summary>
    private const string LayoutAlgorithmVersion = "layout-algo-v5-field-span-v7-confirmed-diacritics-accounting-composite-date-tax-order-fused-table-separator-v1-partial-row-refusal-v1-column-overlap-v1-numeric-spatial-v1003-exact-headers-v1-numeric-empty-lanes-v2-scalar-role-ambiguity-v1-one-vote-per-source-v1-inherited-takeover-v1\n";
    /// <summary>
    /// Returns each verified type observation for $jobId. The LEFT JOIN keeps observations whose
    /// document has no batch_documents row, and their document_type_id comes back NULL. Rows are
    /// ordered by verified_at, with document_id breaking ties so that equal times still come out in
    /// a fixed order.
    /// </summary>
    private static readonly string ConfirmedTypesSql = "SELECT o.document_id, o.verified_type, d.document_type_id\nFROM learning_document_type_observations o\nLEFT JOIN batch_documents d ON d.batch_id = o.batch_id AND d.document_id = o.document_id\nWHERE o.job_id = $jobId AND o.verified_type IS NOT NULL AND o.verified_at IS NOT NULL\nORDER BY o.verified_at, o.document_id;";
    private const int RuntimeLayoutMemoLimit = 4;
    /// <summary>
    /// The capacity passed in is RuntimeLayoutMemoLimit, which is 4.
    /// </summary>
    private readonly RuntimeLayoutMemos<RuntimeLayoutMemoKey, (LayoutIndex Index, LayoutTuning Tuning)> _runtimeLayoutMemos = new(RuntimeLayoutMemoLimit);
    private readonly ConcurrentDictionary<string, byte> _layoutRebuildsStoppedByDeletion = new();
    private readonly SharedReadings<(LayoutIndex, IReadOnlyDictionary<string, IReadOnlyList<LayoutFieldMap>>, IReadOnlyDictionary<string, LayoutTableMapper.TableMap>, IReadOnlyDictionary<string, LayoutNumericTableMapper.NumericMap>, IReadOnlyDictionary<string, LayoutLineItemDescriptionMapper.DescriptionMap>)> _routesReadings = new();
    private readonly ConcurrentDictionary<string, (long, long, IReadOnlyList<(string, string)>)> _typeNameHistory = new();
    private readonly LearningLoop _learning = new();
    private readonly object _learningStartGate = new();
    private bool _learningAdmissionClosed;
    private readonly DeferredStatusSnapshot<LearnedLayouts> _learnedLayoutsForStatus = new();
    private readonly ConcurrentDictionary<string, byte> _teachingReplaysInFlight = new();
    private readonly Dictionary<string, (IReadOnlyList<LayoutSnapshotEntry>, HashSet<string>)> _publishedLayoutMembers = new();
    internal const string MeasuredEvidenceChangedOutcome = "evidence-changed";
    private readonly ConcurrentDictionary<string, long> _panelDocumentsLoaded = new();
    private readonly ConcurrentDictionary<string, long> _panelFullLoads = new();
    internal const double PrecisionFloor = 0.9;
    internal const double SeparationPrecisionFloor = 0.98;
    internal const double SelfApplyPrecisionFloor = 1d;
    internal const int SelfApplyRowsNeeded = 8;
    internal const int ProfileTermsNeeded = 12;
    internal const int TypeExamplesNeeded = 3;
    internal const int TypeHeldOutNeeded = 8;
    internal const int MinimumConfirmedDocumentKinds = 2;
    internal const int FieldInstructionTrialLimit = 16;
    internal const int FieldFormatValuesNeeded = 4;
    internal const int FieldFormatDistinctNeeded = 3;
    internal const int FieldFormatHeldOutNeeded = 1;
    internal const int FieldFormatTotalNeeded = 5;
    internal const int BarcodeFieldExamplesNeeded = 3;
    internal const int BarcodeFieldHeldOutNeeded = 1;
    internal const int BoundaryStartsNeeded = 3;
    internal const int BoundaryHeldOutNeeded = 1;
    internal const int RecentRatePages = 200;
    internal const int RecentRateMinimumPages = 50;
    internal const int RecentRateBatchesExamined = 200;
    internal const int EnoughToSayAnything = 10;
    internal const int EnoughForARate = 10;
    /// <summary>
    /// Six table names. One of them, cloud_learning_routes, is mapped below to two others that are
    /// also in this list.
    /// </summary>
    internal static readonly IReadOnlyList<string> LegacyCloudTables = ["batch_document_cloud_routes", "layout_learning_generation_routes", "cloud_learning_operation_receipts",
        "cloud_learning_routes", "job_cloud_learning_consents", "job_cloud_learning_enrollment"];
    /// <summary>
    /// Ordinal-keyed map from one of the listed tables to two others from the same list. Lookups
    /// must use the exact name.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> LegacyCloudTableChildren = new Dictionary<string, string[]>(StringComparer.Ordinal)
    {
        ["cloud_learning_routes"] = ["batch_document_cloud_routes", "layout_learning_generation_routes"],
    };
    private IReadOnlyList<string> _legacyCloudTablesKept = [];
    private readonly Dictionary<(string, string, string), (string, ListNames)> _listNames = new();
    /// <summary>
    /// 67108864 bytes is 64 MiB (64 × 1024 × 1024). The two limits below are 16 MiB and 4 MiB
    /// worked out the same way, and the copy share is three quarters.
    /// </summary>
    internal const long LogSizeLimitBytes = 67108864L;
    internal const long LogTrimMostBytesCopiedUnderGate = 16777216L;
    internal const long LogTrimSmallCopyBytes = 4194304L;
    internal const double LogTrimCopyShare = 0.75;
    internal const int LogTrimGateWaitMilliseconds = 2000;
    internal const int LogTrimRestAfterTrim = 19;
    internal const int LogTrimMissesBeforeReport = 5;
    internal const int LogTrimSlowRetryMultiple = 5;
    private volatile bool _trimsLog;
    private readonly CancellationTokenSource _logTrimStop = new();
    private int _logTrimMisses;
    private long _logTrimNotBefore;
    private long _logTrimLongPausesFrom;
    private bool _logTrimMissReported;
    private Timer _logTrimRetry;
    private int _logTrimFailureLogged;
    internal int LogTrimsForTests;
    internal int LogTrimMissesForTests;
    /// <summary>
    /// SQLite's primary result code SQLITE_INTERRUPT, which a statement reports when
    /// sqlite3_interrupt stops it part way.
    /// </summary>
    private const int SqliteInterrupted = 9;
    internal const int MaxPreviewRows = 500;
    internal const int MaxPreviewQueryLength = 200;
    private const int MaxRuleReturns = 24;
    private readonly object _notReadListingSync = new();
    private SqliteConnection _changeWatch;
    private readonly Dictionary<string, (long Version, object Result)> _keptListings = new();
    internal int NotReadScans;
    private const string OwnNameAdopted = "adopted";
    private const string OwnNameRetired = "retired";
    private readonly Dictionary<string, string> _ownNamesMeasured = new();
    private readonly Dictionary<(string, string, string), (string, IReadOnlyDictionary<string, string>)> _ownNameLists = new();
    internal const string PageLedgerAcknowledgedState = "acknowledged";
    internal const string PageLedgerWaivedState = "waived";
    internal const int PageLedgerMaximumBatch = 1000;
    internal static readonly TimeSpan StaleReservationAge = TimeSpan.FromHours(1);
    internal const string WaitingForPagesReason = "Waiting for pages. This plan's pages are used up; this document is read automatically after you buy pages or the allowance resets.";
    internal const string WaitingForCheckinReason = "Waiting for pages. ZaldaRen must check in with Dravobex before it reads more pages; this document is read automatically after the check-in.";
    private const string PrintedStartProfileId = "printed-start";
    private readonly Dictionary<string, (string Revision, ReaderComparison Comparison)> _readerComparisons = new();
    private readonly ReadLane[] _readLanes;
    internal const int RescoreHoldMilliseconds = 250;
    internal const int ConfirmationWaitMilliseconds = 5000;
    private readonly Dictionary<string, int> _confirmationsUnderWay = new();
    /// <summary>
    /// Per-thread counter that starts at zero on every thread, so a count kept by one thread says
    /// nothing about work on another.
    /// </summary>
    [ThreadStatic]
    private static int t_confirmingOnThisThread;
    internal const string NothingLeftToReadAgainMessage = "Every document of this batch has left active work (exported or deleted), so there is nothing in it to read again.";
    internal const string RescoreUnmeasuredCode = "rescore-unmeasured";
    private const string RescoreComponent = "type-rescoring";
    /// <summary>
    /// Three waits in rising order: one, five and thirty minutes. Read by index, they give 1 at 0,
    /// 5 at 1 and 30 at 2.
    /// </summary>
    internal static readonly TimeSpan[] RescoreRetryWaits = [TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(30)];
    private readonly ConcurrentDictionary<string, DateTimeOffset> _rescoreUnmeasured = new();
    private readonly ConcurrentDictionary<string, (int Attempts, DateTimeOffset At)> _rescoreRetries = new();
    private const string ResettleUnderWay = "resettle under way";
    private CancellationToken _deferredRepairsStopping;
    internal const int ReviewOutcomeRecentDocuments = 100;
    /// <summary>
    /// SQL condition that is false only when metadata_json is valid JSON whose confirmedBy is
    /// exactly 'ai-reviewer'. IS NOT compares NULL-safely, so invalid JSON, NULL metadata and a
    /// missing key all make the CASE yield NULL, and the row counts as kept. Example:
    /// '{"confirmedBy":"ai-reviewer"}' gives false, while 'x' gives true.
    /// </summary>
    private const string PersonsEvent = "(CASE WHEN json_valid(metadata_json) THEN json_extract(metadata_json, '$.confirmedBy') END) IS NOT 'ai-reviewer'";
    /// <summary>
    /// A CTE list that begins mid-WITH, so it must come after WITH and can be followed by more
    /// CTEs, and it needs $job. boundary_records swaps invalid JSON for '{}'. changed returns the
    /// document part of target_id for the nine change kinds, plus the ids whose (event, id, pages)
    /// triple appears only after a split or merge. Example: before
    /// [{id:A,pages:[1,2]},{id:B,pages:[3]}], after [{id:A,pages:[1,2,3]}] yields A. pages compares
    /// as JSON text, so '[1,2]' and '[1, 2]' differ. A before side that is not an array drops that
    /// record's after documents, and UNION removes repeats.
    /// </summary>
    private const string ChangedDocuments = "boundary_records AS (\n    SELECT rowid AS event,\n           CASE WHEN json_valid(after_json) THEN after_json ELSE '{}' END AS after,\n           CASE WHEN json_valid(before_json) THEN before_json ELSE '{}' END AS before\n    FROM correction_events\n    WHERE job_id=$job AND kind IN ('boundary-split','boundary-merge')\n      AND (CASE WHEN json_valid(metadata_json) THEN json_extract(metadata_json, '$.confirmedBy') END) IS NOT 'ai-reviewer'\n), changed AS (\n    -- Targets are the document, or the document then ':' and a field, row, page or boundary.\n    SELECT CASE WHEN instr(target_id, ':') > 0\n        THEN substr(target_id, 1, instr(target_id, ':') - 1) ELSE target_id END AS document_id\n    FROM correction_events\n    WHERE job_id=$job AND kind IN ('field-value-correction','document-type-correction',\n        'line-item-correction','line-item-added','line-item-deleted',\n        'boundary-split','boundary-merge','page-removed','page-turned')\n      AND (CASE WHEN json_valid(metadata_json) THEN json_extract(metadata_json, '$.confirmedBy') END) IS NOT 'ai-reviewer'\n    UNION\n    -- Each record's documents after it, less those it held before with the same pages: a set difference\n    -- per record (EXCEPT), not every document after checked against every document before. That pairwise\n    -- check made the documents list's tips take a minute on a job with hundreds of joins of a 300-document\n    -- batch, and the window asks for them every half minute (Rivermark, 2026-11-02: 53 s a call).\n    SELECT id FROM (\n        SELECT boundary.event, json_extract(a.value, '$.id') AS id, json_extract(a.value, '$.pages') AS pages\n        FROM boundary_records boundary, json_each(boundary.after, '$.documents') a\n        WHERE a.type = 'object' AND json_type(boundary.before, '$.documents') = 'array'\n        EXCEPT\n        SELECT boundary.event, json_extract(b.value, '$.id'), json_extract(b.value, '$.pages')\n        FROM boundary_records boundary, json_each(boundary.before, '$.documents') b\n        WHERE b.type = 'object' AND json_type(boundary.before, '$.documents') = 'array'\n    )\n    WHERE id IS NOT NULL\n)";
    internal const string SearchedSourcePrefix = "learned rule · searched";
    private readonly Dictionary<string, (string Version, IReadOnlyDictionary<(string, string), AdoptedFieldRules> Rules)> _searchedRules = new();
    private readonly Dictionary<string, object> _barrageGates = new();
    private readonly Dictionary<(string, string, string), long> _barrageStuck = new();
    private long _barrageStuckCount;
    private readonly Dictionary<(string, string, string), string> _barrageSeen = new();
    /// <summary>
    /// Checks only the digit pattern, four-two-two with hyphens and anchored at both ends.
    /// '2024-13-45' matches, and '2024-1-05' does not.
    /// </summary>
    private static readonly Regex CanonicalDate = new(@"^\d{4}-\d{2}-\d{2}$", RegexOptions.CultureInvariant);
    internal const string MapAgreesMarker = " · agrees with the reader";
    internal const string MapDisputesMarker = " · the reader read otherwise";
    internal const double DisputedMapConfidence = 0.45;
    private readonly Dictionary<string, (string Version, IReadOnlyList<LayoutSnapshotEntry> Entries)> _scalarFieldLayouts = new();
    private long _scalarFieldLayoutParses;
    private static readonly List<string> NoMarks = [];
    private readonly HashSet<string> _sealsInMeaningFormOrUnverifiable = new();
    internal const int ShapeCutAnswersNeeded = 5;
    private readonly Dictionary<string, (string, IReadOnlyList<ShapeCutVerdict>)> _shapeCuts = new();
    internal static readonly TimeSpan SharedLearnKeptFor = TimeSpan.FromMinutes(10);
    internal const int SharedLearnMovedLimit = 3;
    private readonly Dictionary<string, SharedLearnJob> _sharedLayoutLearns = new();
    private long _sharedLearnRuns;
    private long _sharedLearnHits;
    private long _sharedLearnWaits;
    private long _corpusPageReads;
    private readonly object _sharedLearnBudgetGate = new();
    private const string BoundaryReplayMarkScope = "replay:boundary-verifications";
    private const string UnnamedAnswer = "(unnamed)";
    private int _boundaryReplayRows;
    private bool _boundaryReplayDeferred;
    private const string StartupBatchSavepoint = "startup_batch";
    private HashSet<string> _startupSkippedBatches;
    private HashSet<(string, string)> _startupLeftToLive;
    private const int RepairReplaySlice = 200;
    internal const string StartupRepairLogic = "2026-11-26 changed-documents";
    private const string RepairOwed = "owed";
    /// <summary>
    /// Twelve tables. Five of them (the own-name, list-on-page, list-agreement and type-evidence
    /// tunings, and searched_rules) also appear in FieldKeyedTables.
    /// </summary>
    private static readonly string[] LearningOutcomeTables = ["job_type_tuning", "job_layout_tuning", "job_boundary_tuning", "job_junk_shape_tuning", "job_source_separation_tuning",
        "job_own_name_tuning", "job_list_on_page_tuning", "job_list_agreement_tuning", "job_type_evidence_tuning", "searched_rules",
        "scalar_recipe_lessons", "job_layout_reader_models"];
    private const string BatchMarkScope = "batch:";
    private const string RejudgeMarkScope = "rejudge:";
    private List<(long Start, long End)> _ownStartupWrites;
    private const string RetiredEventsSource = "learning_retired_events";
    internal const string NewTypeFieldsCause = "new-type-fields";
    internal const string TypeSuggestionSource = "type-suggestion";
    internal const int SuggestedTypeDesignDocuments = 8;
    private const int DoubtedLayoutMinMembers = 4;
    private readonly ConcurrentDictionary<string, object> _doubtedLayoutBuildGates = new();
    internal const int LayoutNamingPolicyVersion = 1;
    private const string DeletedCountPrefix = "You deleted ";
    private const string ExistingTypeMark = " - a type this job already has.";
    internal const int LineItemShiftRowsNeeded = 4;
    internal const int LineItemShiftHeldOutNeeded = 1;
    /// <summary>
    /// Leading whitespace is allowed and case is ignored, and anything may follow. ' docstart-7'
    /// matches, but 'X DOCSTART' does not, because the anchor requires DOCSTART to come first after
    /// any whitespace.
    /// </summary>
    private static readonly Regex ReservedSeparatorBarcode = new(@"^\s*DOCSTART", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Eight formats. All the slash and hyphen numeric ones put the month before the day,
    /// yyyy-MM-dd is the only year-first form, and the last two spell the month out, in full and
    /// abbreviated.
    /// </summary>
    private static readonly string[] AnchorDateFormats = ["M/d/yyyy", "MM/dd/yyyy", "M/d/yy", "MM/dd/yy", "M-d-yyyy", "yyyy-MM-dd", "MMMM d, yyyy", "MMM d, yyyy"];
    private const double OpeningClusterSimilarity = 0.5;
    private const double OpeningConflictSimilarity = 0.42;
    private const string MiningPartsName = "read:suggestion-mining";
    private static readonly OcrEngineInfo MiningStubEngine = new("mining", "", "", "", "", "cpu", false);
    /// <summary>
    /// Orders rows by VerifiedAt, then BatchId, then DocumentId, all compared ordinally. Each 'is
    /// var' binds a comparison and moves on only when it is 0. Ordinal order of the timestamps
    /// follows time only when every timestamp is written in the same fixed-width form. Example:
    /// equal VerifiedAt with batches 'b1' and 'b2' sorts 'b1' first.
    /// </summary>
    private static readonly Comparison<MiningFieldRow> ByVerificationOrder = (left, right) => string.CompareOrdinal(left.VerifiedAt, right.VerifiedAt) is var at && at != 0 ? at
        : string.CompareOrdinal(left.BatchId, right.BatchId) is var batch && batch != 0 ? batch
        : string.CompareOrdinal(left.DocumentId, right.DocumentId);
    private readonly Dictionary<string, object> _miningTurns = new();
    private readonly ConcurrentDictionary<string, object> _suggestionRefreshGates = new();
    private readonly Dictionary<string, (int Applied, int Corrections, long Signature, TypeProfileTuning Tuning)> _appliedLearning = new();
    /// <summary>
    /// Same Web defaults as ReviewedValueJson, but a separate instance, so settings made on one
    /// options object do not reach the other.
    /// </summary>
    private static readonly JsonSerializerOptions LineJson = new(JsonSerializerDefaults.Web);
    private readonly Dictionary<string, TableTruthRead> _readTableTruths = new();
    private long _tablePartDocumentsLoaded;
    private long _tablePartFullLoads;
    private const string TableObservationVersion = "table-observation-v1";
    private bool _tableRuleSchemaReady;
    private readonly ConcurrentDictionary<string, IReadOnlyList<TablePage>> _preparedTablePages = new();
    private readonly Dictionary<string, (string Evidence, TableRuleSet Rules)> _tableRuleCache = new();
    private readonly ConcurrentDictionary<string, TableRuleUseCounter> _tableRuleUse = new();
    internal const int PreparedTablePagesLimit = 2048;
    internal const string CarriedTableRulesKey = "imported";
    internal const string ThresholdsOnlyMigrationKey = "review-thresholds-only-v1";
    internal const string MachineReviewBarsClearedReason = "review-bars-machine-set-cleared";
    internal const string ReleasedByNewRulesBlocker = "Released by the new review rules and not yet exported: export it by hand once you have looked at it.";
    internal const string TrainingState = "training";
    /// <summary>
    /// Three sources: 'person', 'import' and ConfirmedCopySource. That one is a constant, so it is
    /// available here even though it is declared further down. Membership is tested on exact text.
    /// </summary>
    internal static readonly IReadOnlySet<string> TruthRowSources = new HashSet<string>(StringComparer.Ordinal) { "person", "import", ConfirmedCopySource };
    private const string TypeEvidenceAdopted = "adopted";
    private const string TypeEvidenceRetired = "retired";
    private readonly Dictionary<string, (string, TypeEvidenceLearning.Knowledge, TypeEvidenceMeasurement)> _typeEvidence = new();
    private const int TypeCueBackfillChunk = 100;
    private const string TypeRemovalLearningBusy = "Stop this job's learning session, then remove the type.";
    internal const int TypeRemovalChunk = 250;
    internal const int TypeRemovalChunkAttempts = 3;
    internal const string StoredFirstConfiguredTypeSource = "first configured type";
    internal const int RescoreSlice = 100;
    internal const int SaveWarmTries = 2;
    private readonly Dictionary<string, SaveReadingNames> _saveReadingNames = new();
    private readonly Dictionary<string, object> _saveWarmLocks = new();
    private readonly Dictionary<string, long> _keptForgets = new();
    /// <summary>
    /// Initial and maximum count of one, so at most one caller holds it at a time, and the first
    /// wait succeeds at once.
    /// </summary>
    private readonly SemaphoreSlim _backgroundWholeJobRead = new(1, 1);
    private int _operatorWarmsReading;
    private readonly Dictionary<string, OperatorWarmFirst> _warmsReading = new();
    /// <summary>
    /// 600000 milliseconds is ten minutes.
    /// </summary>
    internal const int OperatorWarmWaitMilliseconds = 600000;
    private readonly Dictionary<string, int> _operatorsWaitingForWarm = new();
    private readonly Dictionary<string, (string, string)> _ledgerContexts = new();
    private Exception _writerUnusable;
    private string _synchronousToRestore;
    private readonly Dictionary<string, (long Revision, ConfirmedTableTruthReplay Value)> _tableTruths = new();
    private readonly Dictionary<string, AnswerIndex> _answerIndexes = new();
    private static long _answerKeyVersions;
    /// <summary>
    /// Compares two answers as (layout, field, document, row) tuples through CompareDedicated.
    /// Whatever order that method defines, this comparer follows for sorting and sorted
    /// collections.
    /// </summary>
    private static readonly IComparer<DedicatedAnswer> DedicatedOrder = Comparer<DedicatedAnswer>.Create((left, right) => CompareDedicated(
        (left.Layout, left.Key.Field, left.Key.Document, left.Order.Row), (right.Layout, right.Key.Field, right.Key.Document, right.Order.Row)));
    private readonly Dictionary<string, (string Key, IReadOnlyList<LayoutSnapshotEntry> Layouts)> _teachingLayouts = new();
    private readonly Dictionary<string, (IReadOnlyList<LayoutSnapshotEntry> Layouts, IReadOnlyDictionary<string, string> Membership)> _teachingMemberships = new();
    private readonly Dictionary<string, DedicatedTeachingState> _dedicatedTeaching = new();
    private readonly Dictionary<string, (IReadOnlyList<LayoutSnapshotEntry> Layouts, IReadOnlyList<(LayoutSnapshotEntry, HashSet<string>)> Rows)> _layoutMemberSets = new();
    private readonly Dictionary<string, (long Revision, IReadOnlyList<TableSourceRow> Rows)> _tableSources = new();
    private readonly Dictionary<string, TableReadinessState> _tableReadiness = new();
    internal static readonly IReadOnlySet<string> DoneMarks = new HashSet<string>(StringComparer.Ordinal) { "held work settings moved" };
    private const string NoDocumentsCopied = "No documents were copied.";
    private const string Pending = "pending";
    private const string Done = "done";
    private const string RestoreHoldOutcome = "training-set-restore";
    private readonly ConcurrentDictionary<string, string> _junkShapeStamps = new();
    /// <summary>
    /// Lists shape-linked deletions made by $byLearned that were later restored, but only those
    /// restored after the latest adoption of the same shape in state $adopted. When a shape has no
    /// adopted row, MAX gives NULL and 'restored_at &gt; NULL' is not true, so its deletions are
    /// left out. Example: adopted at T5 and restored at T7 is listed, while a restore at T3 is not.
    /// </summary>
    internal const string RestoredAutomaticDeletesQuery = "SELECT x.shape_id, x.batch_id, x.document_id FROM document_deletions AS x\nWHERE x.job_id = $job AND x.deleted_by = $byLearned AND x.shape_id IS NOT NULL AND x.restored_at IS NOT NULL\n  AND x.restored_at > (SELECT MAX(t.adopted_at) FROM job_junk_shape_tuning AS t\n      WHERE t.job_id = x.job_id AND t.shape_id = x.shape_id AND t.state = $adopted);";
    private JsonSerializerOptions _keptJson;
    /// <summary>The options kept rows are read back with: a copy of the store's own, made once.</summary>
    private JsonSerializerOptions KeptJson => _keptJson ??= new JsonSerializerOptions(_json);
    private readonly ConcurrentDictionary<string, LearnerFailureLedger> _learnerFailures = new();
    private readonly Dictionary<string, string> _learningSessionsBegun = new();
    internal const string UpdateStopReason = "ZaldaRen is installing an update.";
    private long _ledgerJournalPrunedAt;
    /// <summary>
    /// Each tuple is a table, an SQL expression for its job id, and one for its document id, with
    /// {0} standing where a table name or alias is substituted in. batch_pages finds its job
    /// through batch_documents, and learning_retired_events finds both ids through
    /// correction_events by event_id. Correction targets give the document as the text before the
    /// first ':'.
    /// </summary>
    private static readonly (string, string, string)[] JournaledTables = [("batch_documents", "{0}.job_id", "{0}.document_id"),
        ("batch_pages", "(SELECT d.job_id FROM batch_documents d WHERE d.batch_id = {0}.batch_id AND d.document_id = {0}.document_id)", "{0}.document_id"),
        ("field_value_observations", "{0}.job_id", "{0}.document_id"), ("document_type_observations", "{0}.job_id", "{0}.document_id"),
        ("correction_events", "{0}.job_id", "CASE WHEN instr({0}.target_id, ':') > 0 THEN substr({0}.target_id, 1, instr({0}.target_id, ':') - 1) ELSE {0}.target_id END"),
        ("learning_retired_observations", "{0}.job_id", "{0}.document_id"),
        ("learning_retired_events", "(SELECT e.job_id FROM correction_events e WHERE e.event_id = {0}.event_id)",
            "(SELECT CASE WHEN instr(e.target_id, ':') > 0 THEN substr(e.target_id, 1, instr(e.target_id, ':') - 1) ELSE e.target_id END FROM correction_events e WHERE e.event_id = {0}.event_id)")];
    private const string RowMovedSource = "row-moved";
    private const string LayoutIndexJournalKey = "#layout-index";
    internal const string RowMovedSourceForTests = "row-moved";
    private const int DerivationHistory = 32;
    private const int ChangedReadUnderGate = 400;
    private readonly Dictionary<(string Job, string Name), DocumentDerivation> _documentDerivations = new();
    private readonly Dictionary<(string Job, string Name), DocumentDerivation> _otherDerivations = new();
    private readonly Dictionary<(string, string), object> _documentDerivationGates = new();
    private readonly Dictionary<(string, string), object> _otherDerivationGates = new();
    private static long _derivationRevisions;
    /// <summary>
    /// Maps a target_id to its document id: the text before the first ':' if there is one,
    /// otherwise the whole value. A target that TRIM reduces to '' (SQLite TRIM strips spaces only)
    /// becomes NULL. Examples: 'doc7:total' gives 'doc7', 'doc7' stays 'doc7', and '  ' gives NULL.
    /// </summary>
    internal const string CorrectionDocumentKey = "CASE WHEN TRIM(target_id)='' THEN NULL WHEN instr(target_id,':')>0 THEN substr(target_id,1,instr(target_id,':')-1) ELSE target_id END";
    private readonly Dictionary<string, (string Key, DateTimeOffset Queued, Task<ReviewedAccuracyEstimate> Estimate)> _reviewedAccuracy = new();
    private readonly ConcurrentDictionary<string, string> _sourceSeparationStamps = new();
    private static readonly IReadOnlyList<string> TableReadingChangeKinds = ["line-item-correction", "line-item-added", "line-item-deleted", "line-items-verified"];
    internal const string ConfirmedCopySource = "copy of a confirmed document";
    private readonly Dictionary<string, (string Signature, TeachingProof Proof)> _ledgerProofs = new();
    private readonly Dictionary<string, (string Signature, Dictionary<(string, string), (long Version, List<DedicatedAnswer> Answers, TeachingProof? Proof)> Proofs)> _fieldProofs = new();
    private readonly Dictionary<string, (string Signature, TeachingProof Proof)> _tableProofs = new();
    /// <summary>
    /// A FROM and WHERE fragment, so the caller supplies the SELECT. It keeps $job's tuning rows at
    /// the job's latest adopted_at, and only when that adoption is later than the latest
    /// 'document-type' reset; with no reset, COALESCE compares against ''. The rows must also have
    /// measured labels and raised fitness, and their six settings must equal the parameters. The
    /// times are compared as text, so they need a form that sorts in time order.
    /// </summary>
    private const string CreditedTuningAdoption = "FROM job_type_tuning t\nWHERE t.job_id=$job\n  AND t.adopted_at=(SELECT MAX(adopted_at) FROM job_type_tuning WHERE job_id=$job)\n  AND t.adopted_at > COALESCE((SELECT MAX(created_at) FROM learning_resets\n      WHERE job_id=$job AND scope='document-type' AND origin='reset'),'')\n  AND t.labels_measured>0 AND t.fitness_after>t.fitness_before\n  AND t.examples_needed=$examples AND t.stability_share=$stability\n  AND t.distinguishing_share=$distinguishing AND t.matching_cues_needed=$cues\n  AND t.coverage_floor=$coverage AND t.winning_margin=$margin";
}
