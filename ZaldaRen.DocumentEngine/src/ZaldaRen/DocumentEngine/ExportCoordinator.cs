/*
 * Exports a job's documents. A run picks the job's ready documents, checks each destination route
 * they need, freezes them into stored exports through the document store, and hands each one to
 * Process. Process serializes work on one export with an in-process lock stripe and a named
 * cross-process mutex. ProcessCore then loads or rebuilds the sealed package, writes the remote or
 * filesystem copy and the local recovery copy, and commits the outcome. Failures feed in-memory
 * back-off tables (exceptions sends, set-aside documents, receipt refresh schedules) and a
 * full-disk hold registry, which gates later attempts and orders the recovery page. Recover, the
 * retry methods, cancel and return-to-work go through the same gate and mutex, while purge and
 * cleanup drain run as store maintenance.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Freezes packages under the store, delivers them, and recovers interrupted exports.
/// </summary>
internal sealed class ExportCoordinator
{
    /// <summary>
    /// Used twice: it caps how many history rows one list read refreshes, and it is the lane count
    /// of the refresh semaphore. The constructor also uses it as the lowest schedule capacity it
    /// accepts.
    /// </summary>
    private const int MaximumReceiptRefreshesPerHistoryRead = 4;
    /// <summary>
    /// The default number of receipt refresh schedules kept in memory. When the table is full, the
    /// least recently touched idle schedule is evicted first.
    /// </summary>
    internal const int DefaultReceiptRefreshScheduleCapacity = 512;
    /// <summary>
    /// The trigger label written to the failure log for deliveries that Recover resumes.
    /// </summary>
    private const string RecoveryTrigger = "recovery";

    private readonly DocumentStore _store;
    private readonly string _dataRoot;
    /// <summary>
    /// Derived from the normalized data root on every read rather than cached, so it always follows
    /// _dataRoot.
    /// </summary>
    private string ExportedStoreRoot =>
        FileSystemExportAdapter.DefaultBackupCopyRoot(_dataRoot);
    /// <summary>
    /// One lock object per destination key and stripe, built by Gate. Two exports that map to the
    /// same key share a lock.
    /// </summary>
    private readonly ConcurrentDictionary<string, object> _processGates = new(StringComparer.Ordinal);
    /// <summary>
    /// Per-export cancellation state shared by Process and CancelContentCentralExport. An entry
    /// stays only while a cancel is pending or an attempt is active.
    /// </summary>
    private readonly ConcurrentDictionary<string, ExportCancellationControl> _cancellationControls =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Guards _receiptRefreshSchedules, which is a plain Dictionary, and every schedule object
    /// stored in it.
    /// </summary>
    private readonly object _receiptRefreshGate = new();
    /// <summary>
    /// Starts at 4 free lanes, so at most four receipt refreshes from one list read talk to the
    /// remote service at a time.
    /// </summary>
    private readonly SemaphoreSlim _receiptRefreshLanes = new(
        MaximumReceiptRefreshesPerHistoryRead, MaximumReceiptRefreshesPerHistoryRead);
    private readonly Dictionary<string, ReceiptRefreshSchedule> _receiptRefreshSchedules = new(StringComparer.Ordinal);
    private readonly ContentCentralExportAdapter _contentCentral;
    /// <summary>
    /// Optional callbacks run at fixed points of cancel, sealed-artifact replacement, metadata
    /// finalization, recovery verification and artifact commit. Null means nothing runs.
    /// </summary>
    private readonly Action<string>? _afterCancellationClaim;
    private readonly Action<string>? _afterSealedArtifactReplacement;
    private readonly Action<string>? _afterContentCentralMetadataFinalization;
    private readonly Action<string>? _afterLocalRecoveryVerification;
    private readonly Action<string, ExportArtifact, string>? _beforeFilesystemArtifactCommit;
    private readonly Action<string, ExportArtifact, string>? _beforeLocalRecoveryArtifactCommit;
    /// <summary>
    /// Volumes currently held as full. It gates admission of new attempts and is released when a
    /// pass commits or a probe sees room.
    /// </summary>
    private readonly FullDiskHolds _fullDisks;

    /// <summary>
    /// Returns the caller's lease only when it really holds this job in this coordinator's
    /// admission. Otherwise it returns null, and the caller must enter the job itself.
    /// </summary>
    private JobOperationAdmission.OperationLease? Lent(
        JobOperationAdmission.OperationLease? held, string jobId)
        => held is not null && _jobOperations is not null && held.Holds(_jobOperations, jobId) ? held : null;

    /// <summary>
    /// Returns null when a valid lease was lent or no admission is configured. Otherwise it blocks
    /// synchronously until a foreground entry is granted; disposing the result gives the entry
    /// back.
    /// </summary>
    private IDisposable? EnterJob(string jobId, JobOperationAdmission.OperationLease? held = null)
    {
        if (Lent(held, jobId) is not null)
            return null;
        return _jobOperations is null ? null :
            _jobOperations.EnterAsync(jobId, foreground: true).AsTask().GetAwaiter().GetResult();
    }

    // The shortest exceptions retry, doubled per consecutive failure up to the cap.
    private static readonly TimeSpan ExceptionsSendFirstWait = TimeSpan.FromSeconds(20);
    /// <summary>
    /// With the 20-second start, the wait reaches this 30-minute cap on the eighth consecutive
    /// failure.
    /// </summary>
    private static readonly TimeSpan ExceptionsSendLongestWait = TimeSpan.FromMinutes(30);
    /// <summary>
    /// One failed exceptions send: the state key it failed under, how many consecutive failures
    /// that key has had, and the earliest time it may run again.
    /// </summary>
    private sealed record FailedExceptionsSend(string Key, int Attempts, DateTimeOffset NotBefore);
    /// <summary>
    /// Marks a cancellation caused by the export's own cancel request rather than the caller's
    /// token. Send, Recover and SendStoredExceptionsRoutes swallow it, but still rethrow a caller
    /// cancellation.
    /// </summary>
    internal sealed class ExportAttemptCanceledException(OperationCanceledException inner)
        : OperationCanceledException(inner.Message, inner, inner.CancellationToken);

    // A run that found nothing left to send is not repeated until the job's
    // exception state changes. Keyed by everything SendStoredExceptionsRoutes
    // depends on, so reconfiguring the job or a newly recorded failure brings it
    // back at once.
    private readonly ConcurrentDictionary<string, string> _exceptionsSendIdle = new(StringComparer.Ordinal);

    // A run that failed before freezing anything: retried with backoff rather than
    // on every tick. Keyed to that state, so a changed job or a newly recorded
    // failure cannot inherit another state's wait.
    private readonly ConcurrentDictionary<string, FailedExceptionsSend> _exceptionsSendFailed =
        new(StringComparer.Ordinal);

    // Which volumes a queued export writes, by export id. The identity never
    // changes, so the store is asked once per export.
    private readonly ConcurrentDictionary<string, (string? Backup, string? Destination)> _queuedVolumes =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Normalizes the data root and prepares the exported-store folder. The parent is checked for
    /// reparse points before the folder is created, and the folder is checked again after, so it is
    /// not created or used through a link. The receipt budget must lie in (0, 30 s], and the
    /// schedule capacity must be at least 4.
    /// </summary>
    public ExportCoordinator(DocumentStore store, string dataRoot,
        IContentCentralCredentialStore? credentials = null,
        ContentCentralExportAdapter? contentCentral = null,
        Action<string>? afterCancellationClaim = null,
        JobOperationAdmission? jobOperations = null,
        Func<DateTimeOffset>? utcNow = null,
        TimeSpan? receiptRefreshBudget = null,
        Func<string, ExportDocumentSummary?>? receiptSummaryReader = null,
        int receiptRefreshScheduleCapacity = DefaultReceiptRefreshScheduleCapacity,
        Action<string>? afterSealedArtifactReplacement = null,
        Action<string>? afterContentCentralMetadataFinalization = null,
        Action<string>? afterLocalRecoveryVerification = null,
        Action<string, ExportArtifact, string>? beforeFilesystemArtifactCommit = null,
        Action<string, ExportArtifact, string>? beforeLocalRecoveryArtifactCommit = null)
    {
        _store = store;
        // A full path keeps IsInDataRoot's prefix comparison and the volume lookups consistent,
        // whatever relative form the caller passed.
        _dataRoot = Path.GetFullPath(dataRoot);
        var backupRoot = ExportedStoreRoot;
        FileSystemExportAdapter.RejectReparsePoints(
            Path.GetDirectoryName(Path.GetFullPath(backupRoot))
                ?? throw new InvalidDataException("The exported-document store has no trusted parent."));
        Directory.CreateDirectory(backupRoot);
        FileSystemExportAdapter.RejectReparsePoints(backupRoot);
        _contentCentral = contentCentral ?? new ContentCentralExportAdapter(store,
            credentials ?? EngineHostDefaults.ContentCentralCredentials(dataRoot));
        _afterCancellationClaim = afterCancellationClaim;
        _jobOperations = jobOperations;
        // Every back-off in this class reads time through this clock, so an injected clock
        // controls all of them.
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
        _fullDisks = new FullDiskHolds(_utcNow);
        // Four seconds by default. It limits how long one history read waits for its receipt
        // refreshes.
        _receiptRefreshBudget = receiptRefreshBudget ?? TimeSpan.FromSeconds(4);
        if (_receiptRefreshBudget <= TimeSpan.Zero || _receiptRefreshBudget > TimeSpan.FromSeconds(30)) {
            throw new ArgumentOutOfRangeException(nameof(receiptRefreshBudget));
        }
        // By default, completion rereads the export summary straight from the store.
        _receiptSummaryReader = receiptSummaryReader ?? store.GetExportDocument;
        if (receiptRefreshScheduleCapacity < MaximumReceiptRefreshesPerHistoryRead) {
            throw new ArgumentOutOfRangeException(nameof(receiptRefreshScheduleCapacity));
        }
        _receiptRefreshScheduleCapacity = receiptRefreshScheduleCapacity;
        _afterSealedArtifactReplacement = afterSealedArtifactReplacement;
        _afterContentCentralMetadataFinalization = afterContentCentralMetadataFinalization;
        _afterLocalRecoveryVerification = afterLocalRecoveryVerification;
        _beforeFilesystemArtifactCommit = beforeFilesystemArtifactCommit;
        _beforeLocalRecoveryArtifactCommit = beforeLocalRecoveryArtifactCommit;
    }

    /// <summary>
    /// Freezes and delivers a job's export eligible documents under the job's
    /// operation guard, using the saved settings.
    /// </summary>
    public ExportRunResult Run(string jobId, string trigger,
        IReadOnlyCollection<string>? requestedDocumentIds = null, CancellationToken cancellationToken = default,
        long? expectedAutomaticSettingsRevision = null,
        JobOperationAdmission.OperationLease? heldJobOperation = null)
    {
        // Measures only the wait for job admission, which is logged as its own phase before the
        // pass starts.
        var phaseClock = Stopwatch.StartNew();
        var lent = Lent(heldJobOperation, jobId);
        // Only a manual run asks for a foreground entry. A valid lent lease skips entry, so this
        // pass does not re-enter a job its caller already holds.
        var jobAdmission = lent is not null ? null : _jobOperations?.EnterAsync(
            jobId, foreground: trigger == "manual").AsTask().GetAwaiter().GetResult();
        try
        {
            var held = lent ?? jobAdmission;
            EngineLog.Write(
                $"@@EXPORT-PHASE@@ phase=job-admission duration_ms={phaseClock.ElapsedMilliseconds}");
            // Checked again after admission, because waiting for the job can take long enough for
            // the caller to give up.
            cancellationToken.ThrowIfCancellationRequested();
            return RunPass(jobId, trigger, requestedDocumentIds, cancellationToken,
                expectedAutomaticSettingsRevision, held);
        }
        finally
        {
            // Only an admission entered here is disposed. A lent lease stays with its owner.
            jobAdmission?.Dispose();
        }
    }

    /// <summary>
    /// One export pass. It validates the trigger and settings, chooses the documents, drops the
    /// ones still set aside, preflights destinations, freezes, sends and rereads the summaries.
    /// Each step logs its duration through Phase.
    /// </summary>
    private ExportRunResult RunPass(string jobId, string trigger,
        IReadOnlyCollection<string>? requestedDocumentIds, CancellationToken cancellationToken,
        long? expectedAutomaticSettingsRevision, JobOperationAdmission.OperationLease? jobOperation)
    {
        var phaseClock = Stopwatch.StartNew();
        var previousPhase = 0L;
        // Logs both the time since the previous phase and the total. For example, phases ending at
        // 40 ms and 130 ms log 40/40 and then 90/130.
        void Phase(string phase)
        {
            var elapsed = phaseClock.ElapsedMilliseconds;
            EngineLog.Write(
                $"@@EXPORT-PHASE@@ phase={EngineLogTerm.Word(phase)} duration_ms={elapsed - previousPhase} elapsed_ms={elapsed}");
            previousPhase = elapsed;
        }
        // Rejected before any store read, so an unknown trigger changes nothing.
        if (!ExportVocabulary.TriggerModes.Contains(trigger)) {
            throw new InvalidDataException("The export trigger is not supported.");
        }
        var settings = _store.GetExportSettings(jobId)
            ?? throw new InvalidDataException("Export is not configured for this job.");
        cancellationToken.ThrowIfCancellationRequested();
        // Runs before any eligibility inspection below, so the selection sees the learning already
        // applied to waiting work.
        _store.ApplyLearningToWaitingWork(jobId);
        cancellationToken.ThrowIfCancellationRequested();
        Phase("settings");
        IReadOnlyList<string> routeBlockers = [];
        LocalExportEligibility? preparedAutomaticEligibility = null;
        // A manual run that was not handed specific documents resolves the job's
        // current ready set here.
        if (trigger == "manual" && requestedDocumentIds is null) {
            // With no ready documents, a manual run returns at once. The result carries the
            // considered count and the blockers, and it froze nothing.
            var manualEligibility = _store.InspectLocalExportEligibility(
                jobId, trigger, null);
            requestedDocumentIds = manualEligibility.EligibleDocumentIds;
            routeBlockers = manualEligibility.Blockers;
            if (requestedDocumentIds.Count == 0) {
                return new ExportRunResult(
                    manualEligibility.Considered, 0, 0, manualEligibility.Blockers.Count, 0,
                    manualEligibility.Blockers, []);
            }
        }
        else if (trigger == "continuous" && requestedDocumentIds is null) {
            // The continuous trigger also applies saved destination holds. An empty result is kept
            // so the automatic branch below reuses it instead of querying again.
            var eligibility = _store.InspectLocalExportEligibility(
                jobId, trigger, null, applySavedDestinationHolds: true);
            if (eligibility.EligibleDocumentIds.Count > 0) {
                requestedDocumentIds = eligibility.EligibleDocumentIds;
                routeBlockers = eligibility.Blockers;
            }
            else {
                preparedAutomaticEligibility = eligibility;
            }
        }
        // A dispatch scheduled under one settings revision is refused when the revision or the
        // trigger mode has changed since. For example, a dispatch expecting revision 7 throws if
        // the settings are now at 8.
        if (expectedAutomaticSettingsRevision is long expectedRevision &&
            (settings.Revision != expectedRevision || !settings.TriggerMode.Equals(
                trigger, StringComparison.Ordinal))) {
            throw new InvalidOperationException(
                "The automatic export settings changed after this dispatch was scheduled. The documents remain in the workspace.");
        }
        Phase("ready-selection");
        cancellationToken.ThrowIfCancellationRequested();
        // A manual run with explicit ids attempts exactly those ids. The automatic branch below
        // may narrow the list.
        IReadOnlyList<string> attemptedDocumentIds = requestedDocumentIds?.ToList() ?? [];
        if (trigger != "manual") {
            // Uses the empty eligibility prepared for the continuous trigger, or inspects now with
            // whatever ids were requested.
            var eligibility = preparedAutomaticEligibility ?? _store.InspectLocalExportEligibility(
                jobId, trigger, requestedDocumentIds);
            if (eligibility.Eligible == 0) {
                return new ExportRunResult(
                    eligibility.Considered, 0, 0, eligibility.Blockers.Count, 0,
                    eligibility.Blockers, []);
            }
            // With no explicit ids, the eligible ids become the attempt list, so the set-aside
            // filter has concrete ids to check.
            attemptedDocumentIds = requestedDocumentIds?.ToList() ?? eligibility.EligibleDocumentIds;
            // Documents still on their set-aside wait are skipped. For example, if a, b and c are
            // ready and b's wait runs another minute, a and c are attempted and b's blocker is
            // reported; if all three are waiting, the pass returns without freezing.
            var resting = RestingSetAside(jobId, settings.Revision, attemptedDocumentIds);
            if (resting.Count > 0) {
                attemptedDocumentIds = attemptedDocumentIds.Where(id => !resting.ContainsKey(id)).ToList();
                routeBlockers = routeBlockers.Concat(resting.Values).ToList();
                if (attemptedDocumentIds.Count == 0) {
                    return new ExportRunResult(
                        eligibility.Considered,
                        0,
                        0,
                        eligibility.Blockers.Count + resting.Count,
                        0,
                        eligibility.Blockers.Concat(resting.Values).ToList(), []);
                }
                // Narrowing the requested ids makes the preflight and the freeze below ignore the
                // documents still waiting.
                requestedDocumentIds = attemptedDocumentIds;
            }
            // A pass with automatic work becomes foreground only once it knows there is something
            // to send.
            jobOperation?.MarkForeground();
        }
        ContentCentralPreflightProof? preflight = null;
        // Which routes are unusable this pass, by route key. The freeze holds back
        // only the documents bound to them.
        IReadOnlyDictionary<string, string>? unavailableRoutes = null;
        // A job with type routes preflights each route and holds back only the failing ones.
        // Otherwise the job's single destination must pass, or the whole pass stops.
        if (settings.TypeRoutes.Count > 0) {
            (preflight, unavailableRoutes) = PreflightRoutes(
                jobId, trigger, requestedDocumentIds, settings,
                expectedAutomaticSettingsRevision, cancellationToken);
        }
        else if (settings.DestinationKind == "content-central") {
            // The service preflight supplies the binding and limits that the freeze records. On
            // failure, the job's exceptions are still sent, and then the error is rethrown.
            try {
                preflight = _contentCentral.Preflight(
                    jobId, settings.PdfProfile, cancellationToken);
            }
            catch (Exception error) when (error is not OperationCanceledException
                                          || !cancellationToken.IsCancellationRequested) {
                SendStoredExceptionsRoutes(jobId, trigger, requestedDocumentIds, settings,
                    expectedAutomaticSettingsRevision, cancellationToken);
                throw;
            }
        }
        else if (settings.DestinationKind == "filesystem") {
            // Only the folder is validated here. Nothing has been frozen yet, so a failure leaves
            // every document in the workspace.
            try {
                FileSystemExportAdapter.ValidateRoot(
                    settings.DestinationRoot, "export folder");
            }
            catch (Exception error) when (error is not OperationCanceledException
                                          || !cancellationToken.IsCancellationRequested) {
                SendStoredExceptionsRoutes(jobId, trigger, requestedDocumentIds, settings,
                    expectedAutomaticSettingsRevision, cancellationToken);
                throw;
            }
        }
        Phase("destination-preflight");
        var failures = 0;
        IReadOnlyList<StoredExport> frozen;
        IReadOnlyList<string> held;
        try {
            // A batch freeze. Documents the store refuses come back through held as blocker text
            // and are not frozen.
            frozen = Freeze(requestedDocumentIds, out held);
        }
        catch (Exception whole) when (whole is not OperationCanceledException
                                      || !cancellationToken.IsCancellationRequested)
        {
            // The freeze is one transaction over every ready document, so one
            // document it cannot read holds all of them back. Freeze one document
            // at a time instead, and set each one that cannot be read aside on a
            // backoff, sending the rest.
            (frozen, held, failures) = FreezeOneByOne(
                jobId, trigger, settings, attemptedDocumentIds,
                whole, Freeze, cancellationToken);
        }
        // Frozen documents lose any set-aside record, so their next failure starts the back-off
        // again from 20 seconds.
        ForgetSetAside(jobId, frozen);
        Phase("freeze");
        // Route holds found during preflight are reported ahead of the freeze's own blockers.
        held = routeBlockers.Concat(held).ToList();
        if (settings.TypeRoutes.Count > 0) {
            // Content Central routes are uploaded concurrently; every other route
            // remains serial.
            var cloudItems = frozen.Where(item =>
                item.Snapshot.Destination?.Kind == "content-central").ToList();
            // Parallel sending is used only with two or more remote items, at most four at a time.
            // A single item is sent inline.
            if (cloudItems.Count > 1) {
                Parallel.ForEach(cloudItems, new ParallelOptions {
                    MaxDegreeOfParallelism = 4,
                    CancellationToken = cancellationToken,
                }, Send);
            }
            else {
                foreach (var item in cloudItems) {
                    cancellationToken.ThrowIfCancellationRequested();
                    Send(item);
                }
            }
            // Filesystem and other routes are sent one by one after all remote uploads have
            // finished.
            foreach (var item in frozen.Where(item =>
                         item.Snapshot.Destination?.Kind != "content-central")) {
                cancellationToken.ThrowIfCancellationRequested();
                Send(item);
            }
        }
        else if (settings.DestinationKind == "content-central"
                 && frozen.Count > 1) {
            // Without routes, only a remote destination is sent in parallel. A filesystem
            // destination always goes through the serial loop.
            Parallel.ForEach(frozen, new ParallelOptions {
                MaxDegreeOfParallelism = 4,
                CancellationToken = cancellationToken,
            }, Send);
        }
        else {
            foreach (var item in frozen) {
                cancellationToken.ThrowIfCancellationRequested();
                Send(item);
            }
        }
        // Summaries are reread after sending, so the exported count reflects committed states
        // rather than what Send assumed.
        var processed = frozen.Select(item => _store.GetExportDocument(item.Snapshot.ExportId))
            .OfType<ExportDocumentSummary>().ToList();
        // Considered is frozen plus held. Exported counts the summaries whose state is exported;
        // failures counts admission refusals, delivery errors and set-aside freezes.
        return new ExportRunResult(
            frozen.Count + held.Count, frozen.Count,
            processed.Count(item => item.State == "exported"), held.Count, failures, held,
            processed);

        // Runs the store freeze with this pass's preflight proof. The expected revision is the
        // dispatch's revision or, when a preflight ran, the current settings revision. The PDF
        // profile travels with either one, and the trigger is passed only for an automatic
        // dispatch.
        IReadOnlyList<StoredExport> Freeze(IReadOnlyCollection<string>? documentIds,
            out IReadOnlyList<string> documentsHeld)
            => _store.FreezeEligibleDocuments(jobId, trigger, documentIds, out documentsHeld,
                false, null,
                preflight?.BindingRevision,
                preflight?.BindingId,
                preflight?.MaximumUploadBytes,
                preflight?.BlockedDocumentTypes,
                expectedAutomaticSettingsRevision
                    ?? (preflight is not null ? (long?)settings.Revision : null),
                expectedAutomaticSettingsRevision is not null || preflight is not null
                    ? settings.PdfProfile : null,
                expectedAutomaticSettingsRevision is null ? null : trigger,
                false,
                unavailableRoutes);

        // Handles one item without stopping the loop. A refused admission marks the export as
        // waiting for room and counts as a failure. An export's own cancel is ignored. Any other
        // error is counted, logged and swallowed; only the caller's cancellation leaves the pass.
        void Send(StoredExport item)
        {
            try
            {
                if (!Process(item, preflight?.MaximumUploadBytes, cancellationToken)) {
                    NoteWaitingForRoom(item.Snapshot.ExportId);
                    // Interlocked because Send runs concurrently under Parallel.ForEach.
                    Interlocked.Increment(ref failures);
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
                throw;
            }
            catch (ExportAttemptCanceledException) { }
            catch (Exception error) {
                Interlocked.Increment(ref failures);
                ReportDeliveryFailure(item, error, trigger);
            }
        }
    }

    /// <summary>
    /// Optional check for routes of kind cloud that name a destination id. When it is null, such
    /// routes pass preflight without a check.
    /// </summary>
    internal Action<string, string>? CloudRouteCheck { get; set; }

    /// <summary>
    /// Distributed preflight: each route that this job's ready documents need is
    /// checked once, and a route that fails is recorded as blocked rather than
    /// aborting the pass. Throws only when every route failed.
    /// </summary>
    private (ContentCentralPreflightProof? Proof, IReadOnlyDictionary<string, string> Blocked) PreflightRoutes(
        string jobId, string trigger, IReadOnlyCollection<string>? requestedDocumentIds,
        ExportJobSettings settings, long? expectedAutomaticSettingsRevision,
        CancellationToken cancellationToken)
    {
        // Only the routes that the requested documents actually use are checked.
        var routes = _store.RoutesInPlay(jobId, requestedDocumentIds);
        var proof = (ContentCentralPreflightProof?)null;
        var blocked = new Dictionary<string, string>(StringComparer.Ordinal);
        var holds = new List<ExportRouteHold>();
        Exception? firstFailure = null;
        foreach (var route in routes)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                switch (route.Kind)
                {
                case "content-central":
                    // The service is preflighted at most once per pass. Every remote route then
                    // shares the same proof.
                    proof ??= _contentCentral.Preflight(
                        jobId, settings.PdfProfile, cancellationToken);
                    break;
                case "filesystem"
                     when string.IsNullOrWhiteSpace(route.DestinationRoot):
                    // No publish root to check; each document's own backup root is
                    // validated at send time.
                    break;
                case "filesystem":
                    FileSystemExportAdapter.ValidateRoot(route.DestinationRoot!, "export folder");
                    break;
                case "cloud"
                     when !string.IsNullOrWhiteSpace(route.CloudDestinationId) && CloudRouteCheck is not null:
                    CloudRouteCheck(jobId, route.CloudDestinationId!);
                    break;
                }
            }
            catch (Exception error) when (error is not OperationCanceledException
                                          || !cancellationToken.IsCancellationRequested) {
                // Only the first failure is kept for rethrowing. Every failing route still records
                // its own hold.
                firstFailure ??= error;
                var notice = DocumentStore.DescribeRouteHold(route, error, _store.DataRootPath);
                holds.Add(notice);
                blocked[route.Key] = notice.Message;
                EngineLog.Write(
                    $"Export: a {EngineLogTerm.Word(route.Kind)} route of {EngineLogTerm.Word(jobId)} is held after " +
                    $"{EngineLogTerm.Kind(error)}; its documents wait and the others go on.");
            }
        }

        // Called even when no route failed, with an empty list, so the store receives this pass's
        // hold set every time.
        _store.NoteRouteHolds(jobId, settings.Revision, holds);

        // Throws only when every route in play failed. With no routes in play, firstFailure stays
        // null and the pass goes on.
        if (firstFailure is not null && blocked.Count == routes.Count)
        {
            // Every route failed: the exceptions are still sent, then the first
            // failure is reported.
            SendStoredExceptionsRoutes(jobId, trigger, requestedDocumentIds, settings,
                expectedAutomaticSettingsRevision, cancellationToken);
            // Rethrows the first failure with its original stack trace after the exceptions have
            // been sent.
            ExceptionDispatchInfo.Throw(firstFailure);
        }

        return (proof, blocked);
    }

    /// <summary>
    /// Freezes the documents bound for the exceptions folder and sends them. It returns null when
    /// that freeze fails, and otherwise the number frozen, which may be 0. Delivery failures are
    /// logged per item and not counted.
    /// </summary>
    private int? SendStoredExceptionsRoutes(string jobId, string trigger,
        IReadOnlyCollection<string>? requestedDocumentIds, ExportJobSettings settings,
        long? expectedAutomaticSettingsRevision, CancellationToken cancellationToken,
        Action<Exception>? freezeFailed = null)
    {
        IReadOnlyList<StoredExport> frozen;
        try
        {
            // The true argument asks the store for exceptions-folder documents. The expected
            // revision falls back to the current settings revision, so a concurrent settings
            // change is caught by the store.
            frozen = _store.FreezeEligibleDocuments(
                jobId, trigger, requestedDocumentIds, out _, false, null, null, null, null, null,
                expectedAutomaticSettingsRevision ?? settings.Revision,
                settings.PdfProfile,
                expectedAutomaticSettingsRevision is null ? null : trigger,
                true, null);
        }
        catch (Exception error) when (error is not OperationCanceledException
                                      || !cancellationToken.IsCancellationRequested) {
            EngineLog.Write(
                $"Export: documents for the exceptions folder were not frozen while the job's destination could not be used, after {EngineLogTerm.Kind(error)}.");
            // Lets SendExceptions learn whether the freeze failed because the disk is full.
            freezeFailed?.Invoke(error);
            return null;
        }
        foreach (var item in frozen) {
            cancellationToken.ThrowIfCancellationRequested();
            try {
                // No upload limit applies to exceptions, because no preflight proof exists on this
                // path.
                if (!Process(item, maximumUploadBytes: null,
                             cancellationToken)) {
                    // Held until the disk has room again.
                    NoteWaitingForRoom(item.Snapshot.ExportId);
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
                throw;
            }
            catch (ExportAttemptCanceledException) { }
            catch (Exception error) {
                ReportDeliveryFailure(item, error, trigger);
            }
        }

        return frozen.Count;
    }

    /// <summary>
    /// Sends the job's outstanding exceptions. A run that found nothing to send is
    /// not repeated until the exception state changes, and a run that failed before
    /// freezing is retried on a doubling backoff, or at the hold-probe interval while
    /// the disk is full.
    /// </summary>
    public void SendExceptions(string jobId, ExportJobSettings settings,
        CancellationToken cancellationToken = default,
        JobOperationAdmission.OperationLease? heldJobOperation = null)
    {
        // The entry is released when the method returns, including on the early returns below.
        using var operation = Lent(heldJobOperation, jobId) is not null ? null :
            _jobOperations?.EnterAsync(jobId).AsTask().GetAwaiter().GetResult();
        cancellationToken.ThrowIfCancellationRequested();
        // Only an enabled job on the scheduled trigger sends its exceptions here.
        if (!settings.Enabled || settings.TriggerMode != "scheduled")
            return;
        // A null key means the store reports no exceptions state for the job. Both back-off tables
        // are cleared, so a later state starts fresh.
        var key = ExceptionsSendKey(jobId, settings);
        if (key is null)
        {
            _exceptionsSendIdle.TryRemove(jobId, out _);
            _exceptionsSendFailed.TryRemove(jobId, out _);
            return;
        }

        // The last run found nothing to send under this exact state, so nothing runs until the key
        // changes.
        if (_exceptionsSendIdle.TryGetValue(jobId, out var idleKey) && idleKey == key)
            return;
        // A back-off recorded under another key is dropped, and this run goes ahead. Under the
        // same key, the run waits until NotBefore has passed.
        if (_exceptionsSendFailed.TryGetValue(jobId, out var retry))
        {
            if (retry.Key != key)
                _exceptionsSendFailed.TryRemove(jobId, out _);
            else if (_utcNow() < retry.NotBefore)
                return;
        }

        _store.ApplyLearningToWaitingWork(jobId);
        cancellationToken.ThrowIfCancellationRequested();
        // Recomputed after the learning is applied, because applying it can change the exceptions
        // state. The back-off records use this settled key.
        var settled = ExceptionsSendKey(jobId, settings);
        var diskStillFull = false;
        // Sent as the continuous trigger with no expected revision. The callback records whether a
        // failed freeze was caused by a full disk.
        var sent = SendStoredExceptionsRoutes(jobId, "continuous",
            null, settings, null, cancellationToken,
            error => diskStillFull = DiskSpace.Caused(error, _store.DataRootPath));
        // Only a run that froze nothing, under a known state, is marked idle. A freeze failure
        // (null) or a non-zero count clears the idle mark.
        if (sent == 0 && settled is not null) {
            // Nothing was left to send and the state is unchanged: sending again
            // would repeat identical work.
            _exceptionsSendIdle[jobId] = settled;
        }
        else
        {
            _exceptionsSendIdle.TryRemove(jobId, out _);
        }
        // A failure before the freeze is retried, with the wait doubling per
        // consecutive failure up to the cap. A full disk waits at the flat
        // hold-probe interval instead.
        if (sent is null && settled is not null) {
            // Consecutive failures carry over only under the same key. A full disk does not add an
            // attempt, so the doubling resumes where it stopped once room returns.
            var attempts = _exceptionsSendFailed.TryGetValue(jobId, out var earlier)
                && earlier.Key == settled ? earlier.Attempts : 0;
            attempts = diskStillFull ? attempts : attempts + 1;
            // The exponent is clamped so Math.Pow stays finite before the cap applies. For
            // example, attempt 1 waits 20 s, attempt 2 waits 40 s, attempt 7 waits 1280 s, and
            // attempt 8 would be 2560 s, so it is capped at 1800 s.
            var exponent = Math.Clamp(attempts - 1, 0, 30);
            var wait = diskStillFull ? FullDiskHolds.HoldProbeInterval
                : TimeSpan.FromTicks((long)Math.Min(
                    ExceptionsSendFirstWait.Ticks * Math.Pow(2, exponent),
                    ExceptionsSendLongestWait.Ticks));
            _exceptionsSendFailed[jobId] = new FailedExceptionsSend(settled, attempts, _utcNow() + wait);
        }
        else
        {
            _exceptionsSendFailed.TryRemove(jobId, out _);
        }
    }

    /// <summary>
    /// Builds the idle and back-off key from the passed settings revision, the exceptions root read
    /// fresh from the store, and the store's state. For example, revision 7 with no root and state
    /// s gives "7||s". A null state yields a null key.
    /// </summary>
    private string? ExceptionsSendKey(string jobId, ExportJobSettings settings)
    {
        var exceptionsState = _store.ExceptionsToSendState(jobId);
        return exceptionsState is null
            ? null
            : string.Join('|', settings.Revision.ToString(CultureInfo.InvariantCulture),
                _store.GetExportSettings(jobId)?.ExceptionsRoot ?? "", exceptionsState);
    }

    /// <summary>Resumes one page of recoverable exports and returns their current
    /// summaries, oldest freeze first.</summary>
    public IReadOnlyList<ExportDocumentSummary> Recover(CancellationToken cancellationToken = default)
    {
        // A concurrent bag, because up to four items finish in any order. The result is sorted by
        // freeze time afterwards.
        var recovered = new ConcurrentBag<ExportDocumentSummary>();
        Parallel.ForEach(RecoveryPage(), new ParallelOptions {
            MaxDegreeOfParallelism = 4,
            CancellationToken = cancellationToken,
        }, item => {
            cancellationToken.ThrowIfCancellationRequested();
            try {
                // Each item enters its own job. A closed job is skipped silently, and its export
                // stays in the store for a later page.
                using (EnterJob(item.Snapshot.JobId)) {
                    Process(item, cancellationToken: cancellationToken);
                }
            }
            catch (JobOperationClosedException) { }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
                throw;
            }
            catch (ExportAttemptCanceledException) { }
            catch (Exception error) {
                ReportDeliveryFailure(item, error, RecoveryTrigger);
            }
            // The summary is read even after a failure, so the returned list shows the recorded
            // failed state too.
            var summary = _store.GetExportDocument(item.Snapshot.ExportId);
            if (summary is not null) {
                recovered.Add(summary);
            }
        });
        return recovered.OrderBy(value => value.FrozenAtUtc).ToList();
    }

    /// <summary>
    /// Logs the failure under the same code FailureRecord would store. The attempt number is the
    /// item's stored count plus one, and the destination kind defaults to filesystem.
    /// </summary>
    private void ReportDeliveryFailure(StoredExport item, Exception error, string trigger)
    {
        var (code, _) = FailureRecord(error, _store.DataRootPath);
        EngineFailureLog.ExportDeliveryFailed(
            code, error, item.Snapshot.Destination?.Kind
            ?? "filesystem", item.AttemptCount + 1, trigger);
    }

    private readonly Func<DateTimeOffset> _utcNow;
    private readonly JobOperationAdmission? _jobOperations;
    private readonly TimeSpan _receiptRefreshBudget;
    private readonly Func<string, ExportDocumentSummary?> _receiptSummaryReader;
    private readonly int _receiptRefreshScheduleCapacity;

    /// <summary>
    /// Reads one history page, refreshes the receipts of at most four remote rows within the time
    /// budget, and then rereads the page. When no row needs a refresh, the first read is returned
    /// as is.
    /// </summary>
    public ExportDocumentPage ListExportedDocuments(string jobId, int offset, int limit,
        string? query = null, string? documentType = null, string? state = null,
        DateTimeOffset? exportedFromUtc = null, DateTimeOffset? exportedToUtc = null,
        CancellationToken cancellationToken = default)
    {
        using var operation = EnterJob(jobId, null);
        var page = _store.ListExportedDocuments(jobId, offset, limit, query, documentType,
            state, exportedFromUtc, exportedToUtc);
        var now = _utcNow();
        // TryBeginReceiptRefresh marks a schedule as in flight. Take stops the lazy query after
        // four successes, so later rows are never marked and are left for another read.
        var candidates = page.Documents.Where(NeedsReceiptRefresh)
            .Where(document => TryBeginReceiptRefresh(document, now))
            .Take(MaximumReceiptRefreshesPerHistoryRead).ToList();
        if (candidates.Count == 0) {
            return page;
        }
        // The budget token links to the caller's token and expires on its own after the refresh
        // budget.
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        budget.CancelAfter(_receiptRefreshBudget);
        // Tasks start with CancellationToken.None so that every one runs its finally block. Each
        // taken schedule is then completed and leaves the in-flight state, even when the budget
        // has already expired.
        Task.WhenAll(candidates.Select(document => Task.Run(() => {
            Exception? failure = null;
            ContentCentralReceiptObservation? remoteObservation = null;
            var acquired = false;
            try {
                // Waiting for a lane observes the budget. An expired budget becomes the recorded
                // failure, and acquired stays false, so no lane is released.
                _receiptRefreshLanes.Wait(budget.Token);
                acquired = true;
                var stored = _store.GetStoredExport(document.ExportId);
                if (stored is not null) {
                    remoteObservation = _contentCentral.RefreshVerifiedReceipt(
                        stored, budget.Token);
                }
            }
            catch (Exception error) {
                failure = error;
            }
            finally {
                if (acquired) {
                    _receiptRefreshLanes.Release();
                }
                CompleteReceiptRefresh(document.ExportId, remoteObservation, failure, _utcNow());
            }
        }, CancellationToken.None))).GetAwaiter().GetResult();
        // Only the caller's cancellation is thrown here. An expired budget still returns the
        // reread page.
        cancellationToken.ThrowIfCancellationRequested();
        // Reread so the rows show whatever the refreshes committed.
        return _store.ListExportedDocuments(jobId, offset, limit, query, documentType, state,
            exportedFromUtc, exportedToUtc);
    }

    /// <summary>
    /// Remote indexing or workflow states that may still change and are worth polling again.
    /// </summary>
    private static readonly HashSet<string> PollableReceiptStates =
        new(StringComparer.Ordinal) { "pending", "retrying", "queued", "unknown" };

    /// <summary>
    /// A row is polled only when it went to the remote destination, its remote effect is verified
    /// with a known outcome, and either remote state is still pollable.
    /// </summary>
    internal static bool NeedsReceiptRefresh(ExportDocumentSummary document)
        => document.DestinationKind == "content-central"
           && document.RemoteEffectState == "verified"
           && document.RemoteOutcomeKnown == true
           && (PollableReceiptStates.Contains(document.RemoteIndexingState ?? string.Empty)
               || PollableReceiptStates.Contains(document.RemoteWorkflowState ?? string.Empty));

    /// <summary>
    /// Decides under the gate whether this row may start a refresh now, and marks it in flight if
    /// so. A changed observation resets the back-off, so a row whose remote state moved is polled
    /// at once.
    /// </summary>
    internal bool TryBeginReceiptRefresh(ExportDocumentSummary document, DateTimeOffset now)
    {
        var observation = ReceiptObservation(document);
        lock (_receiptRefreshGate) {
            if (!_receiptRefreshSchedules.TryGetValue(document.ExportId, out var schedule)) {
                // Frees one slot by evicting the least recently touched idle schedule. If every
                // schedule is in flight, nothing is evicted and the capacity check below refuses
                // the row.
                PruneReceiptRefreshSchedules(1);
                if (_receiptRefreshSchedules.Count >= _receiptRefreshScheduleCapacity) {
                    // When every retained schedule is still in flight, one more
                    // distinct document waits for a later read rather than
                    // growing engine memory without bound.
                    return false;
                }
                // A new schedule's next attempt is now, so the first read that sees the row polls
                // it.
                schedule = new ReceiptRefreshSchedule(observation, now, now);
                _receiptRefreshSchedules[document.ExportId] = schedule;
            } else {
                schedule.LastTouchedUtc = now;
                if (!schedule.Observation.Equals(observation, StringComparison.Ordinal)) {
                    schedule.Observation = observation;
                    schedule.UnchangedAttempts = 0;
                    schedule.UnknownAttempts = 0;
                    schedule.NextAttemptUtc = now;
                }
            }

            // Unknown remote states are probed on their new observation and
            // then on a back-off, and stop after a few unchanged attempts.
            if (schedule.InFlight || schedule.NextAttemptUtc > now ||
                (HasUnknownReceiptState(document) && schedule.UnknownAttempts >= 3)) {
                return false;
            }
            // Set under the gate, so two overlapping reads cannot refresh the same export at once.
            schedule.InFlight = true;
            return true;
        }
    }

    /// <summary>
    /// Records the result of one refresh and sets the next attempt time. The local summary is
    /// reread first; if it no longer needs polling, the schedule is dropped. Otherwise the delay
    /// doubles per unchanged observation: 5 s base after a full success, 15 s otherwise, capped at
    /// 300 s.
    /// </summary>
    internal void CompleteReceiptRefresh(string exportId,
        ContentCentralReceiptObservation? remoteObservation, Exception? failure,
        DateTimeOffset now)
    {
        ExportDocumentSummary? local = null;
        var localAvailable = false;
        try {
            // Read outside the gate, so a slow store read does not block other rows' scheduling.
            local = _receiptSummaryReader(exportId);
            localAvailable = true;
        }
        catch {
            // Keep the remote observation's backoff but do not treat a
            // batch-start observation as the current state.
        }

        lock (_receiptRefreshGate) {
            // The schedule may have been evicted while the refresh ran. There is then nothing to
            // update.
            if (!_receiptRefreshSchedules.TryGetValue(exportId, out var schedule)) {
                return;
            }
            try {
                // Only a confirmed read can drop the schedule. When the read failed, the row keeps
                // being scheduled.
                if (localAvailable && (local is null || !NeedsReceiptRefresh(local))) {
                    _receiptRefreshSchedules.Remove(exportId);
                    return;
                }
                // Prefers the current local states, then the remote observation's key, then the
                // previous observation.
                var observation = localAvailable && local is not null
                    ? ReceiptObservation(local)
                    : remoteObservation?.Key ?? schedule.Observation;
                var changed = !schedule.Observation.Equals(observation, StringComparison.Ordinal);
                schedule.Observation = observation;
                // UnchangedAttempts stops at 12, although the delay only uses it up to 6.
                schedule.UnchangedAttempts = changed
                    ? 0 : Math.Min(12, schedule.UnchangedAttempts + 1);
                // Unknown-state probes are counted only after a complete success. A changed
                // observation restarts the count at 1; an unchanged one adds up to 3, at which
                // point TryBeginReceiptRefresh stops probing while the unknown state lasts.
                if (localAvailable && remoteObservation is not null && failure is null) {
                    schedule.UnknownAttempts = remoteObservation.HasUnknown
                        ? changed ? 1 : Math.Min(3, schedule.UnknownAttempts + 1)
                        : 0;
                }
                else if (localAvailable && local is not null && !HasUnknownReceiptState(local)) {
                    schedule.UnknownAttempts = 0;
                }

                // For example, a success with 0, 1, 2 unchanged attempts waits 5, 10 and 20 s. A
                // failure with 5 unchanged attempts would wait 15 × 32 = 480 s and is capped at
                // 300 s.
                var baseSeconds = failure is null && remoteObservation is not null && localAvailable
                    ? 5d : 15d;
                var delaySeconds = Math.Min(300d,
                    baseSeconds * Math.Pow(2, Math.Min(6, schedule.UnchangedAttempts)));
                schedule.NextAttemptUtc = AddReceiptRefreshDelay(now, delaySeconds);
            }
            catch {
                // Any error in the bookkeeping above falls back to a flat 30-second wait.
                schedule.NextAttemptUtc = AddReceiptRefreshDelay(now, 30);
            }
            finally {
                // Always cleared, so a schedule cannot stay in flight after a refresh has ended.
                schedule.InFlight = false;
                schedule.LastTouchedUtc = now;
            }
        }
    }

    /// <summary>
    /// Read under the same gate as the writers, so the count is never taken in the middle of an
    /// update.
    /// </summary>
    internal int ReceiptRefreshScheduleCount {
        get {
            lock (_receiptRefreshGate) {
                return _receiptRefreshSchedules.Count;
            }
        }
    }

    /// <summary>
    /// Evicts only as many idle schedules as needed. For example, with capacity 512, 512 entries
    /// and one slot required, overflow is 1 and the oldest idle entry goes. Equal touch times are
    /// broken by export id.
    /// </summary>
    private void PruneReceiptRefreshSchedules(int requiredSlots)
    {
        var overflow = _receiptRefreshSchedules.Count + requiredSlots - _receiptRefreshScheduleCapacity;
        if (overflow <= 0) {
            return;
        }
        foreach (var exportId in _receiptRefreshSchedules
                     .Where(entry => !entry.Value.InFlight)
                     .OrderBy(entry => entry.Value.LastTouchedUtc)
                     .ThenBy(entry => entry.Key, StringComparer.Ordinal)
                     .Take(overflow)
                     .Select(entry => entry.Key)
                     .ToList()) {
            _receiptRefreshSchedules.Remove(exportId);
        }
    }

    /// <summary>
    /// Adding seconds near the end of the calendar range throws, so the result is clamped to the
    /// latest representable time.
    /// </summary>
    private static DateTimeOffset AddReceiptRefreshDelay(DateTimeOffset now, double seconds)
    {
        try {
            return now.AddSeconds(seconds);
        }
        catch (ArgumentOutOfRangeException) {
            return DateTimeOffset.MaxValue;
        }
    }

    private static bool HasUnknownReceiptState(ExportDocumentSummary document)
        => document.RemoteIndexingState == "unknown"
           || document.RemoteWorkflowState == "unknown";

    /// <summary>
    /// A comparable key of both remote states, with "-" for a missing state. For example, indexing
    /// pending and no workflow state give "pending\n-".
    /// </summary>
    private static string ReceiptObservation(ExportDocumentSummary document)
        => (document.RemoteIndexingState ?? "-") + "\n" + (document.RemoteWorkflowState ?? "-");

    /// <summary>
    /// Retries one recoverable export at once, ignoring its retry delay. Ignoring the delay also
    /// skips the full-disk admission in Process. An export the store does not list as recoverable
    /// throws before the job is entered.
    /// </summary>
    public ExportDocumentSummary RetryExport(string exportId,
        CancellationToken cancellationToken = default, JobOperationAdmission.OperationLease? heldJobOperation = null)
    {
        var stored = _store.ListRecoverableExports(exportId, limit: 1, ignoreRetryDelay: true)
            .SingleOrDefault()
            ?? throw new InvalidDataException("That delivery is not safely retryable.");
        using var operation = EnterJob(stored.Snapshot.JobId, heldJobOperation);
        // The Boolean result is not used. When another process holds the export's mutex, nothing
        // runs here, and the current summary is still returned.
        Process(stored, maximumUploadBytes: null,
            cancellationToken, ignoreRetryDelay: true);
        return _store.GetExportDocument(exportId)
            ?? throw new InvalidDataException("The retried delivery could not be read back.");
    }

    public ExportDocumentSummary RetryContentCentralExport(string exportId,
        CancellationToken cancellationToken = default, JobOperationAdmission.OperationLease? heldJobOperation = null)
    {
        // Read only to check the destination kind. RetryExport then looks the export up again
        // through the recoverable list.
        var stored = _store.GetStoredExport(exportId)
            ?? throw new InvalidDataException("That delivery is not safely retryable.");
        if (stored.Snapshot.Destination?.Kind != "content-central")
            throw new InvalidDataException("Only Content Central deliveries can be retried here.");
        return RetryExport(exportId, cancellationToken, heldJobOperation);
    }

    /// <summary>
    /// Cancels one remote operation. The method flags the cancel, claims it in the store, cancels a
    /// running local attempt, and then asks the service to cancel under the same lock Process uses.
    /// It returns false when the export had already finished, and true when the service confirms
    /// the cancel.
    /// </summary>
    public bool CancelContentCentralExport(string exportId, JobOperationAdmission.OperationLease? heldJobOperation = null)
    {
        var stored = _store.GetStoredExport(exportId)
            ?? throw new InvalidDataException("That export is no longer cancelable.");
        using var operation = EnterJob(stored.Snapshot.JobId, heldJobOperation);
        // The kind is checked after entering the job, so the refusal happens under the same
        // admission as the rest of the method.
        if (stored.Snapshot.Destination?.Kind != "content-central")
            throw new InvalidDataException("Only a Content Central delivery can be canceled here.");
        // Shared with Process. An attempt that starts while the flag is set cancels itself at
        // once.
        var control = _cancellationControls.GetOrAdd(
            exportId, _ => new ExportCancellationControl());
        lock (control.Sync) {
            // A second cancel of the same export is refused while the first one is still running.
            if (control.CancelRequested)
                throw new InvalidOperationException(
                    "Cancellation is already in progress for this exact Content Central operation.");
            control.CancelRequested = true;
        }
        try {
            // When the store refuses the claim, an export that is already exported or purged
            // returns false. Any other state is no longer cancelable and throws.
            if (!_store.RequestContentCentralExportCancellation(exportId)) {
                var state = _store.GetStoredExport(exportId)?.State;
                return state is "exported" or "purged"
                    ? false
                    : throw new InvalidDataException(
                        "That Content Central operation is no longer cancelable.");
            }
            // Runs after the claim is durable and before any running attempt is told to stop.
            _afterCancellationClaim?.Invoke(exportId);
            lock (control.Sync) {
                // Stops a running attempt, which Process reports as ExportAttemptCanceledException
                // instead of a delivery failure.
                control.ActiveAttempt?.Cancel();
            }
            // Gate returns the same lock object that Process holds during an attempt, so the exact
            // cancel waits until any local attempt on this export has left.
            lock (Gate(stored.Snapshot)) {
                var current = _store.GetStoredExport(exportId)
                    ?? throw new InvalidDataException("That export is no longer cancelable.");
                var state = current.State;
                if (state is "exported" or "purged")
                    return false;
                // Receipt recovery is allowed, but semantic repair is not, because a remote effect
                // may already exist.
                var staging = PrepareContentCentralStaging(current);
                var package = LoadOrRebuildSealedPackage(current, staging,
                    allowSemanticRepairBeforeFirstDelivery: false,
                    allowContentCentralReceiptRecovery: true);
                ContentCentralCancelOutcome outcome;
                try {
                    outcome = _contentCentral.CancelExact(current.Snapshot, package);
                }
                catch (ContentCentralDeliveryException exact)
                    when (exact.Code == "content-central-export-committed"
                          && exact.OutcomeKnown) {
                    // The service says the operation had already committed. The export is
                    // completed from that outcome, with no cancellation token, and cancel returns
                    // false.
                    var committed = _store.GetStoredExport(exportId)
                        ?? throw new InvalidDataException(
                            "The committed export disappeared during recovery.");
                    ProcessCore(committed, null, CancellationToken.None);
                    return false;
                }
                catch (ContentCentralDeliveryException unknown) when (!unknown.OutcomeKnown) {
                    // When the service cannot say whether the cancel happened, the export is
                    // failed as uncertain, with an attempt number of at least 1, and the error is
                    // rethrown.
                    _store.FailExport(exportId, Math.Max(1, current.AttemptCount),
                        unknown.Code,
                        "Content Central has not confirmed whether the exact operation was canceled.",
                        uncertain: true);
                    throw;
                }
                // A known failed operation is reported under the stored failure code, or a general
                // code when none is stored. It is not retryable.
                if (outcome == ContentCentralCancelOutcome.Failed)
                    throw new ContentCentralDeliveryException(
                        ContentCentralClient.SafeCode(
                            _store.GetExportEffect(exportId,
                                "contentCentralDelivery").FailureCode
                                ?? "content-central-export-failed"),
                        "Content Central reports that the exact document operation failed; it was not canceled.",
                        retryable: false, outcomeKnown: true);
                return true;
            }
        }
        finally {
            // Clears the flag. The control is removed only when no attempt is using it; removing
            // by pair drops the entry only if it is still this same instance.
            lock (control.Sync) {
                control.CancelRequested = false;
                if (control.ActiveAttempt is null) {
                    _cancellationControls.TryRemove(
                        new KeyValuePair<string, ExportCancellationControl>(exportId, control));
                }
            }
        }
    }

    /// <summary>
    /// Returns a failed export to work without waiting. The call takes the job, then the export's
    /// lock, then its mutex, and returns false when another process holds the mutex or the store
    /// refuses.
    /// </summary>
    public bool ReturnFailedExportToWork(string exportId, JobOperationAdmission.OperationLease? heldJobOperation = null)
    {
        var stored = _store.GetStoredExport(exportId)
            ?? throw new InvalidDataException("That export no longer exists.");
        using (EnterJob(stored.Snapshot.JobId, heldJobOperation)) {
        lock (Gate(stored.Snapshot)) {
        using var mutex = new Mutex(false, CrossProcessExportGateName(exportId));
        var acquired = false;
        try {
            // An abandoned mutex means the previous owner ended without releasing it. The wait
            // still grants ownership, so it counts as acquired.
            try { acquired = mutex.WaitOne(0); }
            catch (AbandonedMutexException) { acquired = true; }
            if (!acquired)
                return false;
            // Reread under both locks, so an export deleted while this call waited throws instead
            // of being returned to work.
            _ = _store.GetStoredExport(exportId)
                ?? throw new InvalidDataException("That export no longer exists.");
            if (!_store.ReturnFailedExportToWork(exportId))
                return false;
            return true;
        }
        finally {
            if (acquired) mutex.ReleaseMutex();
        }
        }
        }
    }

    public void DrainReturnedExportCleanup()
    {
        DrainReturnedExportCleanup(CancellationToken.None);
    }

    internal void DrainReturnedExportCleanup(CancellationToken cancellationToken)
    {
        // Processes the whole returned-export cleanup queue, not only one export.
        ExportMaintenanceProcess.DrainCleanupQueue(_store, _dataRoot, cancellationToken);
    }

    /// <summary>
    /// Returns true when this export has no pending cleanup. Otherwise it drains the whole queue
    /// and reports whether this export's entry is gone.
    /// </summary>
    public bool DrainReturnedExportCleanup(string exportId)
    {
        if (_store.GetPendingExportCleanup(exportId) is null)
            return true;
        DrainReturnedExportCleanup();
        return _store.GetPendingExportCleanup(exportId) is null;
    }

    public IReadOnlyList<ExportDocumentSummary> PurgeEligible(DateTimeOffset now)
        => PurgeEligible(now, CancellationToken.None);

    /// <summary>
    /// Notes up to 100 eligible ids before purging, runs the retained-package purge, and returns
    /// only the noted exports that ended up purged.
    /// </summary>
    internal IReadOnlyList<ExportDocumentSummary> PurgeEligible(
        DateTimeOffset now, CancellationToken cancellationToken)
    {
        var eligible = _store.PurgeEligibleExports(now, RecoveryPageSize)
            .Select(value => value.Snapshot.ExportId).ToHashSet(StringComparer.Ordinal);
        ExportMaintenanceProcess.PurgeRetainedPackages(
            _store, _dataRoot, now, cancellationToken);
        return eligible.Select(_store.GetExportDocument).OfType<ExportDocumentSummary>()
            .Where(value => value?.State == "purged").ToList();
    }
    public bool PurgeEligible(string exportId, DateTimeOffset now)
    {
        // An export that is not eligible now is treated as nothing to do, so the method returns
        // true.
        if (_store.GetPurgeEligibleExport(exportId, now) is null) return true;
        ExportMaintenanceProcess.PurgeRetainedPackages(
            _store, _dataRoot, now, CancellationToken.None);
        return _store.GetExportDocument(exportId)?.State == "purged";
    }

    /// <summary>
    /// Runs one attempt of an export under its in-process gate and a cross-process
    /// mutex. Returns false only when a full disk keeps the attempt from being
    /// admitted; an export another process is working on counts as handled.
    /// </summary>
    private bool Process(StoredExport item, long? maximumUploadBytes = null,
        CancellationToken cancellationToken = default, bool ignoreRetryDelay = false)
    {
        // Locks are taken in-process gate first, then the cross-process mutex, the same order
        // ReturnFailedExportToWork uses. A zero-timeout wait that fails means another process owns
        // the export, which counts as handled.
        lock (Gate(item.Snapshot)) {
            using var mutex = new Mutex(false, CrossProcessExportGateName(item.Snapshot.ExportId));
            var acquired = false;
            try {
                try { acquired = mutex.WaitOne(0); }
                catch (AbandonedMutexException) { acquired = true; }
                if (!acquired)
                    return true;
                // Registers this attempt so a concurrent cancel can reach it. A cancel already
                // requested cancels the attempt before any work starts.
                var control = _cancellationControls.GetOrAdd(
                    item.Snapshot.ExportId, _ => new ExportCancellationControl());
                using var attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                lock (control.Sync) {
                    if (control.CancelRequested)
                        attempt.Cancel();
                    control.ActiveAttempt = attempt;
                }
                try {
                    // Rereads the export under both locks. An export that vanished throws. One
                    // that exists but is not recoverable now, because it is finished or its retry
                    // delay has not passed, is skipped as handled.
                    var current = _store.ListRecoverableExports(item.Snapshot.ExportId, limit: 1,
                        ignoreRetryDelay: ignoreRetryDelay).SingleOrDefault();
                    if (current is null) {
                        if (_store.GetStoredExport(item.Snapshot.ExportId) is null)
                            throw new InvalidDataException("That export no longer exists.");
                        return true;
                    }
                    // This is the only false return. Full-disk admission failed for a volume this
                    // export writes.
                    if (!ignoreRetryDelay && !MayAttempt(current.Snapshot))
                        return false;
                    ProcessCore(current, maximumUploadBytes, attempt.Token);
                    return true;
                }
                catch (OperationCanceledException canceled)
                    when (!cancellationToken.IsCancellationRequested && attempt.IsCancellationRequested) {
                    throw new ExportAttemptCanceledException(canceled);
                }
                finally {
                    // Clears the slot only if it still holds this attempt. The control is kept
                    // while a cancel is pending, and the cancel's own cleanup removes it later.
                    lock (control.Sync) {
                        if (ReferenceEquals(control.ActiveAttempt, attempt))
                            control.ActiveAttempt = null;
                        if (!control.CancelRequested) {
                            _cancellationControls.TryRemove(
                                new KeyValuePair<string, ExportCancellationControl>(
                                    item.Snapshot.ExportId, control));
                        }
                    }
                }
            }
            finally {
                if (acquired) mutex.ReleaseMutex();
            }
        }
    }

    private static string CrossProcessExportGateName(string exportId)
        => "Local\\Dravobex.ZaldaRen.Export."
           + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(exportId)));

    /// <summary>
    /// Returns the in-process lock shared by Process, cancel and return-to-work. Its key is the
    /// destination binding, or the job for filesystem, plus a stripe of 0–3 from the export id's
    /// hash. For example, binding b1 and stripe 2 give "b1:2". Masking with int.MaxValue keeps the
    /// modulo non-negative.
    /// </summary>
    private object Gate(ExportSnapshot snapshot)
    {
        // The destination key with the export hashed into four stripes.
        var destination = snapshot.Destination?.BindingId ?? "filesystem:" + snapshot.JobId;
        var stripe = (StringComparer.Ordinal.GetHashCode(snapshot.ExportId)
                      & int.MaxValue) % 4;
        return _processGates.GetOrAdd($"{destination}:{stripe}", _ => new object());
    }

    /// <summary>
    /// One delivery attempt. It loads the frozen state and effect proofs, and may finish straight
    /// from verified proofs. Otherwise it loads or rebuilds the sealed package, delivers to the
    /// remote service or the folder, writes the local recovery copy, and commits with a retention
    /// cutoff. Any failure is recorded, with a full-disk hold where it applies, and rethrown.
    /// </summary>
    private void ProcessCore(StoredExport item, long? maximumUploadBytes,
        CancellationToken cancellationToken)
    {
        var attempt = item.AttemptCount + 1;
        // Remembered before the phase that fails, so a store that is still out of
        // room is seen as the same condition.
        var fullDiskMark = _fullDisks.Mark();
        // Tracks the folder being written, so a full-disk failure is blamed on the right volume.
        // It is set to the destination or backup root only during those writes and reset to the
        // data root after each one.
        var failedWriting = _dataRoot;
        // Becomes true once the attempt is marked as delivering. From then on, a failure that is
        // not held gives the store volume's admission back in the catch below.
        var storeHolds = false;
        try {
            cancellationToken.ThrowIfCancellationRequested();
            item = _store.AdoptInstalledPdfBuilderBeforeFirstPackage(item);
            // The returned allowance decides whether the package may be semantically repaired,
            // which the code permits only before any delivery effect exists.
            var preGenerationAllowance = _store.StartExportArtifactBuildAttempt(
                item.Snapshot.ExportId, attempt);
            // Job settings are read only for snapshots older than schema 2, which may lack a
            // frozen destination or retention.
            var settings = item.Snapshot.SchemaVersion < 2
                ? _store.GetExportSettings(item.Snapshot.JobId) : null;
            var frozenDestinationKind = item.Snapshot.Destination?.Kind
                ?? settings?.DestinationKind ?? "filesystem";
            var frozenDestinationRoot = item.Snapshot.DestinationRoot
                ?? settings?.DestinationRoot;
            // A filesystem export must carry a root, frozen or from the job's settings. Otherwise
            // it fails before any staging.
            if (frozenDestinationKind == "filesystem"
                && string.IsNullOrWhiteSpace(frozenDestinationRoot)) {
                throw new InvalidDataException(
                    "The frozen export has no filesystem destination binding.");
            }
            // The snapshot's own recovery root wins. Older snapshots use the default
            // exported-store folder.
            var backupRoot = item.Snapshot.LocalStoreRoot ?? ExportedStoreRoot;
            // Snapshots before schema 2 fall back to the job's settings for retention.
            var retentionDays = item.Snapshot.RetentionDays
                ?? (item.Snapshot.SchemaVersion >= 2 ? null : settings?.RetentionDays);

            var backupState = _store.GetExportEffect(
                item.Snapshot.ExportId, "localRecovery");
            var filesystemState = frozenDestinationKind == "filesystem"
                ? _store.GetExportEffect(
                    item.Snapshot.ExportId, "filesystemDelivery")
                : null;
            var filesystemDelivered = frozenDestinationKind
                == "filesystem"
                && filesystemState?.State == "verified";
            // A verified effect must also have a known outcome. Any other combination stops the
            // attempt, because the durable record would contradict itself.
            if (filesystemDelivered && filesystemState?.OutcomeKnown != true) {
                throw new InvalidDataException(
                    "The verified filesystem delivery has an unknown outcome.");
            }
            var backupVerified = backupState.State == "verified";
            if (backupVerified && backupState.OutcomeKnown != true) {
                throw new InvalidDataException(
                    "The verified backup copy has an unknown outcome.");
            }
            // Both effects are already verified, so the package is not read and nothing is
            // rewritten.
            if (frozenDestinationKind == "filesystem"
                && filesystemDelivered && backupVerified) {
                // Both effect proofs are durable and terminal, so the export is
                // completed without rereading or republishing the package.
                var finalFolder = RequireFrozenFilesystemRoot(item.Snapshot);
                _store.StartExportAttempt(
                    item.Snapshot.ExportId, attempt, "delivering");
                var publishedPath = FileSystemExportAdapter.DeliveryLocator(
                    item.Snapshot, finalFolder);
                var retainedPath = FileSystemExportAdapter.RetainedPackageLocator(
                    item.Snapshot, backupRoot);
                // Retention runs from the moment of completion. No retention days means no cutoff.
                var retentionCutoff = retentionDays is int days
                    ? DateTimeOffset.UtcNow.AddDays(days) : (DateTimeOffset?)null;
                _store.CompleteExport(item.Snapshot.ExportId, attempt, publishedPath,
                    retainedPath, item.Artifacts, retentionCutoff);
                ReleaseStoreIfItHasRoom(fullDiskMark);
                return;
            }
            // A remote export whose recovery copy is verified finishes from the service's verified
            // receipt if one exists. Otherwise it falls through to a full delivery or resume.
            if (frozenDestinationKind == "content-central" && backupVerified) {
                // The remote receipt and the verified local recovery copy are
                // authoritative: complete from the receipt without rebuilding.
                var verifiedReceipt = _contentCentral.GetVerifiedReceiptForMetadataRecovery(
                    item.Snapshot, item.Artifacts);
                if (verifiedReceipt is not null)
                {
                    _store.StartExportAttempt(
                        item.Snapshot.ExportId, attempt, "delivering");
                    var publishedPath = "content-central:"
                                        + verifiedReceipt.Receipt.DocumentId;
                    var retainedPath = FileSystemExportAdapter.RetainedPackageLocator(
                        item.Snapshot, backupRoot);
                    var retentionCutoff = retentionDays is int days
                        ? DateTimeOffset.UtcNow.AddDays(days) : (DateTimeOffset?)null;
                    _store.CompleteExport(item.Snapshot.ExportId, attempt, publishedPath,
                        retainedPath, item.Artifacts, retentionCutoff);
                    ReleaseStoreIfItHasRoom(fullDiskMark);
                    return;
                }
            }
            // The null-forgiving read is used only on the filesystem branch below, where the
            // earlier check guarantees a root.
            var frozenDestinationRootValue = frozenDestinationRoot!;
            // An already delivered filesystem export uses its frozen root and does not require the
            // folder to exist, because only the recovery copy remains to be written.
            var staging = frozenDestinationKind == "filesystem"
                ? PrepareFilesystemStaging(
                    item, filesystemDelivered
                        ? RequireFrozenFilesystemRoot(item.Snapshot)
                        : frozenDestinationRootValue, requireDestination: !filesystemDelivered)
                : PrepareContentCentralStaging(item);
            var package = LoadOrRebuildSealedPackage(item, staging,
                allowSemanticRepairBeforeFirstDelivery: preGenerationAllowance,
                allowContentCentralReceiptRecovery:
                    frozenDestinationKind == "content-central");
            // Marked as delivering only after the package loaded, so a package failure does not
            // set storeHolds.
            _store.StartExportAttempt(item.Snapshot.ExportId, attempt, "delivering");
            storeHolds = true;
            string publishedAt;
            if (frozenDestinationKind == "content-central") {
                // The sealed artifacts from before finalization, which the sealing callback
                // compares with the finalized ones.
                var beforeMetadataFinalization = package.Artifacts;
                // DeliverOrResume may resume an operation already started. Its receipt supplies
                // the remote document id used in the published locator.
                var receipt = _contentCentral.DeliverOrResume(
                    item.Snapshot, package, maximumUploadBytes, cancellationToken);
                package = ExportArtifactBuilder.FinalizeContentCentralMetadata(
                    item.Snapshot, package, receipt, null, null, null,
                    finalizedArtifacts => {
                        _afterContentCentralMetadataFinalization?.Invoke(
                            item.Snapshot.ExportId);
                        _contentCentral.SealFinalizedContentCentralMetadata(
                            item.Snapshot, beforeMetadataFinalization, finalizedArtifacts,
                            receipt);
                    });
                publishedAt = "content-central:" + receipt.DocumentId;
            }
            else if (filesystemDelivered) {
                publishedAt = FileSystemExportAdapter.DeliveryLocator(
                    item.Snapshot, RequireFrozenFilesystemRoot(item.Snapshot));
            } else {
                // A folder effect that already ended as canceled or failed is not written again.
                if (filesystemState!.State is "canceled" or "failed") {
                    throw new InvalidDataException(
                        "The filesystem delivery effect is already terminal.");
                }
                failedWriting = frozenDestinationRootValue;
                // Deliver skips the artifacts already recorded as delivered and records each new
                // artifact as it lands. A failed progress record is logged but does not stop the
                // delivery.
                publishedAt = FileSystemExportAdapter.Deliver(item.Snapshot, package,
                    frozenDestinationRootValue,
                    null,
                    _beforeFilesystemArtifactCommit is null ? null
                        : (artifact, final) => _beforeFilesystemArtifactCommit(
                            item.Snapshot.ExportId, artifact, final),
                    () => _store.UpdateExportEffect(item.Snapshot.ExportId,
                        "filesystemDelivery",
                        "running", null, null, false),
                    DocumentStore.FilesystemArtifactsDelivered(filesystemState),
                    artifact => {
                        try {
                            _store.RecordFilesystemArtifactDelivered(
                                item.Snapshot.ExportId, artifact.Role, artifact.Sha256);
                        }
                        catch (Exception progressError) {
                            EngineFailureLog.ExportDeliveryProgressUnrecorded(progressError, attempt);
                        }
                    });
                failedWriting = _dataRoot;
                // Verified only after Deliver returned, so an interrupted write leaves the effect
                // at running for the next attempt.
                _store.UpdateExportEffect(item.Snapshot.ExportId,
                    "filesystemDelivery",
                    "verified", null, null, true);
            }
            string retainedAt;
            if (backupVerified) {
                retainedAt = FileSystemExportAdapter.RetainedPackageLocator(item.Snapshot, backupRoot);
            } else {
                // A recovery copy whose effect is already canceled or failed is not retried.
                if (backupState.State is "canceled" or "failed") {
                    throw new InvalidDataException(
                        "The local recovery-copy effect is already terminal.");
                }
                failedWriting = backupRoot;
                retainedAt = FileSystemExportAdapter.RetainPackage(package, backupRoot,
                    item.Snapshot, null,
                    _beforeLocalRecoveryArtifactCommit is null ? null
                        : (artifact, final) => _beforeLocalRecoveryArtifactCommit(
                            item.Snapshot.ExportId, artifact, final),
                    () => _store.UpdateExportEffect(item.Snapshot.ExportId,
                        "localRecovery",
                        "running", null, null, false));
                failedWriting = _dataRoot;
                _store.UpdateExportEffect(item.Snapshot.ExportId,
                    "localRecovery",
                    "verified", null, null, true);
                // Runs after the recovery copy's verified state is stored and before the export is
                // completed.
                _afterLocalRecoveryVerification?.Invoke(item.Snapshot.ExportId);
            }
            var backupRetainedUntil = retentionDays is int retentionDays2
                ? DateTimeOffset.UtcNow.AddDays(retentionDays2) : (DateTimeOffset?)null;
            // Uses the package's current artifacts, which for remote exports include the finalized
            // metadata.
            _store.CompleteExport(item.Snapshot.ExportId, attempt, publishedAt, retainedAt,
                package.Artifacts, backupRetainedUntil);
            // Release the volumes this pass wrote once the outcome is committed.
            if (!_fullDisks.IsEmpty) {
                var writtenVolumes = new List<string> { StoreVolume };
                if (!filesystemDelivered) {
                    var publishVolume = DestinationVolume(item.Snapshot);
                    if (publishVolume is not null) writtenVolumes.Add(publishVolume);
                }
                if (!backupVerified) writtenVolumes.Add(BackupVolume(item.Snapshot));
                _fullDisks.Release(writtenVolumes, fullDiskMark);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
            throw;
        }
        catch (Exception error) {
            try {
                var (code, safe) = FailureRecord(error, _store.DataRootPath);
                // A full disk holds the document and waits for room instead of
                // failing it for an ordinary retry.
                var hold = code == "disk-full" && HoldFullDisk(error, failedWriting);
                if (storeHolds && !hold) {
                    // No outcome committed, so the pass's own release never
                    // runs: the admission is given back here.
                    _fullDisks.Release([StoreVolume], fullDiskMark);
                }
                // The failure state is derived from the durable effect records, so effects that
                // already reached their destination are taken into account.
                _store.FailExportFromDurableEffectState(
                    item.Snapshot.ExportId, attempt, code, safe);
            }
            catch (Exception recordError) {
                // If recording fails, that is logged, and the original error still propagates.
                EngineFailureLog.ExportFailureUnrecorded(
                    recordError, item.Snapshot.Destination?.Kind
                        ?? "filesystem", attempt);
            }
            throw;
        }
    }

    /// <summary>
    /// Verified legacy filesystem exports must use their frozen root. Falling back to the current
    /// settings could point at a different folder.
    /// </summary>
    private static string RequireFrozenFilesystemRoot(ExportSnapshot snapshot)
        => string.IsNullOrWhiteSpace(snapshot.DestinationRoot)
            ? throw new InvalidDataException(
                "This verified legacy filesystem export has no frozen destination root. "
                + EngineText.ProductName + " will hold it for remediation rather than inventing "
                + "a locator from changed job settings.")
            : snapshot.DestinationRoot;

    /// <summary>
    /// Fails when a required destination folder is missing, then prepares the staging folder under
    /// the exported store. A package staged in the older location inside the destination folder is
    /// adopted if it matches.
    /// </summary>
    private string PrepareFilesystemStaging(StoredExport item, string destinationRoot,
        bool requireDestination)
    {
        if (requireDestination && !Directory.Exists(destinationRoot)) {
            throw FileSystemExportAdapter.MissingOrUnreachable(
                FileSystemExportAdapter.FolderNameOf(item.Snapshot),
                Path.GetFullPath(destinationRoot));
        }
        var staging = FileSystemExportAdapter.StagingDirectory(ExportedStoreRoot, item.Snapshot.ExportId);
        AdoptStagedPackage(item, staging,
            () => FileSystemExportAdapter.LegacyStagingDirectoryLocator(
                destinationRoot, item.Snapshot.ExportId));
        return staging;
    }

    /// <summary>
    /// Remote exports stage in a private folder per export under the exported store.
    /// </summary>
    private string PrepareContentCentralStaging(StoredExport item)
        => FileSystemExportAdapter.EnsurePrivateStagingDirectory(
            Path.Combine(ExportedStoreRoot, ".content-central-staging"), item.Snapshot.ExportId);

    /// <summary>
    /// Copies an earlier staging package into the current staging folder, only when the current
    /// folder lacks a loadable package and the earlier one loads with the same artifact identities.
    /// Read errors end the adoption quietly, leaving the rebuild path to the caller.
    /// </summary>
    private static void AdoptStagedPackage(
        StoredExport item, string staging, Func<string> locateEarlierStaging)
    {
        if (item.Artifacts.Count == 0 ||
            ExportArtifactBuilder.LoadExisting(item.Snapshot, staging, item.Artifacts) is not null) {
            return;
        }

        BuiltExportPackage? earlier;
        try {
            var earlierStaging = locateEarlierStaging();
            if (!Directory.Exists(earlierStaging)) {
                return;
            }
            FileSystemExportAdapter.RejectReparsePoints(earlierStaging);
            earlier = ExportArtifactBuilder.LoadExisting(
                item.Snapshot, earlierStaging, item.Artifacts);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException) {
            return;
        }
        if (earlier is null || !SameArtifactIdentities(item.Artifacts, earlier.Artifacts)) {
            return;
        }

        ExportArtifactBuilder.InstallRebuiltPackage(item.Snapshot, earlier, staging,
            item.Artifacts);
    }

    internal static (string Code, string Message) FailureRecord(Exception error, string storePath)
    {
        // Failures not caused by a full disk keep their own code and message.
        if (!DiskSpace.Caused(error, storePath))
            return (FailureCode(error), SafeFailureMessage(error));
        // The disk's own full-volume message is kept when it says so and names
        // nothing hidden; otherwise the engine's sentence is used.
        var diskSaidWhatHappened = error is IOException && DiskSpace.SaysFull(error)
            && !DiskSpace.Hides(error, storePath);
        return (Code: "disk-full",
            Message: diskSaidWhatHappened ? SafeFailureMessage(error)
                                          : FullDiskDocumentMessage);
    }

    /// <summary>
    /// The sentence a document that could not be exported because the disk is full keeps.
    /// </summary>
    internal const string FullDiskDocumentMessage =
        "The disk is full, so this document wasn't exported. It is tried again on its own.";

    /// <summary>A stable code for the operator and the exception record, translated
    /// from the specific failure.</summary>
    private static string FailureCode(Exception error)
    {
        // The first matching arm wins, so the file-in-use case must come before the general
        // invalid-data case. Other I/O subclasses, such as a missing directory, map to the
        // destination I/O code.
        return error switch {
            ContentCentralDeliveryException deliveryError => deliveryError.Code,
            ContentCentralApiException apiError => apiError.Code,
            PdfAValidatorUnavailableException => "pdfa-validator-failed",
            NotSupportedException => "unsupported-artifact-profile",
            InvalidDataException when IsFileHeldByAnotherProgram(error) =>
                "export-file-in-use",
            InvalidDataException => "invalid-export-data",
            UnauthorizedAccessException => "destination-access-denied",
            IOException => "destination-io-failure",
            _ => "export-failed",
        };
    }

    /// <summary>
    /// Whether an InvalidDataException wraps a native access-denied, sharing or lock
    /// violation, i.e. another program holds the file.
    /// </summary>
    internal static bool IsFileHeldByAnotherProgram(Exception error)
    {
        if (error is not InvalidDataException) {
            return false;
        }
        return error.InnerException is Win32Exception { NativeErrorCode: 5 or 32 or 33 };
    }

    /// <summary>Contains only safe, non-secret failure text for the operator.</summary>
    internal static string SafeFailureMessage(Exception error)
    {
        // Remote delivery errors get an operator sentence picked by outcome: retryable with a
        // known outcome means it will be resent; an unknown outcome means it is being checked; a
        // known non-retryable failure needs attention. Technical details and any request id
        // follow. API errors get a fixed lead; all others use their own message.
        var message = error is ContentCentralDeliveryException deliveryError
            ? ((deliveryError.OperatorMessage ?? (deliveryError.Retryable && deliveryError.OutcomeKnown
                ? $"Content Central couldn't take this document just now. {EngineText.ProductName} will "
                  + "send it again on its own; nothing is lost."
                : !deliveryError.OutcomeKnown
                    ? $"{EngineText.ProductName} is checking with Content Central whether this document "
                      + "arrived. It won't be sent twice."
                    : "Content Central didn't take this document. Check its values and this "
                      + "document type's setup in Content Central, then choose Try again.")) +
               "\n\nTechnical details:\n" +
               $"{deliveryError.Message} ({deliveryError.Code})" +
               RequestIdOf(deliveryError.InnerException))
            : error is ContentCentralApiException apiError
                ? "Content Central couldn't complete the request. Try again in a moment.\n\nTechnical details:\n" +
                  apiError.Message + RequestIdOf(apiError)
            : error.Message;
        // Cut to 1000 characters, so long server detail cannot grow the stored record.
        return message.Length <= 1000 ? message : message[..1000];
    }

    /// <summary>The request identifier the server's detail carried, if any.</summary>
    private static string RequestIdOf(Exception? error)
        => error is ContentCentralApiException { RequestId: { } id }
            ? $" Request id {id}."
            : "";

    /// <summary>
    /// Two artifact lists match when they have the same count and, role by role, the same file
    /// name, media type, size, hash and profile. The hash comparison ignores case, so "ABC…" and
    /// "abc…" match.
    /// </summary>
    private static bool SameArtifactIdentities(
        IReadOnlyList<ExportArtifact> left, IReadOnlyList<ExportArtifact> right)
    {
        if (left.Count != right.Count ||
            left.ToDictionary(value => value.Role, StringComparer.Ordinal) is not { } expected) {
            return false;
        }

        return right.All(value => expected.TryGetValue(value.Role, out var current) &&
               current.FileName == value.FileName && current.MediaType == value.MediaType &&
               current.Bytes == value.Bytes && current.Sha256.Equals(value.Sha256, StringComparison.OrdinalIgnoreCase) &&
               current.Profile == value.Profile);
    }

    /// <summary>
    /// Loads a package sealed under its frozen identities. A missing or
    /// identity-changed package is restored from a durable repair, from a verified
    /// Content Central receipt, or rebuilt from its sealed originals.
    /// </summary>
    private BuiltExportPackage LoadOrRebuildSealedPackage(
        StoredExport item, string staging, bool allowSemanticRepairBeforeFirstDelivery,
        bool allowContentCentralReceiptRecovery)
    {
        // A package with no artifacts has nothing to rebuild: its frozen identity
        // is the empty artifact set itself.
        if (item.Artifacts.Count == 0) {
            return ExportArtifactBuilder.Build(
                item.Snapshot, staging,
                beforePageReserve: null,
                beforePage: null,
                contentCentralReceiptRecovery: null,
                sealArtifacts: artifacts => _store.SealExportArtifacts(
                    item.Snapshot.ExportId, artifacts));
        }

        // First tries the package already staged under the frozen identities.
        var package = ExportArtifactBuilder.LoadExisting(
            item.Snapshot, staging, item.Artifacts, allowSemanticRepairBeforeFirstDelivery);
        // A staged package missing only its manifest can have the manifest restored from the
        // sealed record and then load.
        if (package is null && ExportArtifactBuilder.TryRestoreSealedPackageManifest(
                item.Snapshot, staging, item.Artifacts)) {
            package = ExportArtifactBuilder.LoadExisting(
                item.Snapshot, staging, item.Artifacts, allowSemanticRepairBeforeFirstDelivery);
        }
        if (package is not null &&
            SameArtifactIdentities(item.Artifacts, package.Artifacts)) {
            // The staged package is usable, so any leftover repair folder beside it is removed.
            TryDeleteIsolatedRebuild(DurableRebuildDirectory(staging), item.Snapshot);
            return package;
        }

        var durableRebuild = DurableRebuildDirectory(staging);
        // A repair folder left by an earlier attempt is installed only if it loads under the
        // sealed identities. Otherwise the code goes on to the receipt or a rebuild.
        if (Directory.Exists(durableRebuild)) {
            // Complete sealed files proven before a host crash.
            FileSystemExportAdapter.RejectReparsePoints(durableRebuild);
            var durablePackage = ExportArtifactBuilder.LoadExisting(
                item.Snapshot, durableRebuild, item.Artifacts, allowSemanticRepairBeforeFirstDelivery);
            if (durablePackage is not null) {
                ExportArtifactBuilder.InstallRebuiltPackage(
                    item.Snapshot, durablePackage, staging, item.Artifacts);
                var restored = ExportArtifactBuilder.LoadExisting(
                    item.Snapshot, staging, item.Artifacts, allowSemanticRepairBeforeFirstDelivery)
                    ?? throw new InvalidDataException(
                        "The durable export repair package could not be installed with its sealed identity.");
                TryDeleteIsolatedRebuild(durableRebuild, item.Snapshot);
                return restored;
            }
        }

        // A verified remote receipt means the remote operation committed. The metadata is then
        // restored from the sealed artifacts instead of rebuilding.
        var verifiedReceipt = allowContentCentralReceiptRecovery
            ? _contentCentral.GetVerifiedReceiptForMetadataRecovery(
                item.Snapshot, item.Artifacts)
            : null;
        if (verifiedReceipt is not null) {
            // Never rebuild the PDF after a committed remote operation: restore the
            // accepted metadata from the sealed artifacts.
            var restoredPackage = ExportArtifactBuilder.FinalizeContentCentralMetadataFromSealedArtifacts(
                item.Snapshot, staging, item.Artifacts, verifiedReceipt.Receipt, null, null, null,
                finalizedArtifacts => {
                    _contentCentral.SealFinalizedContentCentralMetadata(
                        item.Snapshot, item.Artifacts, finalizedArtifacts,
                        verifiedReceipt.Receipt);
                });
            return ExportArtifactBuilder.LoadExisting(
                item.Snapshot, staging, restoredPackage.Artifacts)
                ?? throw new InvalidDataException(
                    "The verified Content Central receipt metadata could not be restored.");
        }

        var staginParent = Path.GetDirectoryName(Path.GetFullPath(staging))
            ?? throw new InvalidDataException(
                "The export staging directory has no parent.");
        // A stale repair folder must be gone before a new rebuild starts. If it cannot be removed,
        // the attempt stops.
        if (Directory.Exists(durableRebuild)) {
            TryDeleteIsolatedRebuild(durableRebuild, item.Snapshot);
            if (Directory.Exists(durableRebuild)) {
                throw new InvalidDataException(
                    "The prior export repair package could not be safely cleared.");
            }
        }
        var durableRepairDirectory = FileSystemExportAdapter.EnsurePrivateStagingDirectory(
            staginParent, Path.GetFileName(durableRebuild));

        var durableRepairReady = false;
        var installed = false;
        try {
            var sameIdentity = false;
            // Builds into the repair folder. The callback compares the rebuilt identities with the
            // sealed ones. Different identities are written to the store only while no delivery
            // effect can exist; otherwise the attempt throws.
            var rebuilt = RebuildSealedPackage(item, durableRepairDirectory,
                rebuiltArtifacts => {
                    sameIdentity = SameArtifactIdentities(item.Artifacts, rebuiltArtifacts);
                    if (sameIdentity) {
                        return;
                    }
                    if (!allowSemanticRepairBeforeFirstDelivery) {
                        throw new InvalidDataException(
                            "The sealed searchable PDF cannot be replaced because a destination effect may already exist. Restore its exact staging package so " + EngineText.ProductName + " can reconcile it.");
                    }
                    // Replacing the sealed identity is allowed only while no
                    // delivery effect exists.
                    _store.ReplaceSealedExportArtifactsBeforeFirstDelivery(
                        item.Snapshot.ExportId, item.Artifacts, rebuiltArtifacts);
                    durableRepairReady = true;
                    _afterSealedArtifactReplacement?.Invoke(item.Snapshot.ExportId);
                });
            // With the same identity, the sealed list stays authoritative. Otherwise the new list,
            // now stored, is installed.
            var artifactsToInstall = sameIdentity ? item.Artifacts : rebuilt.Artifacts;
            if (sameIdentity) {
                durableRepairReady = true;
            }
            ExportArtifactBuilder.InstallRebuiltPackage(item.Snapshot, rebuilt, staging,
                artifactsToInstall);
            var installedPackage = ExportArtifactBuilder.LoadExisting(
                item.Snapshot, staging, artifactsToInstall, allowSemanticRepairBeforeFirstDelivery)
                ?? throw new InvalidDataException(
                    "The isolated rebuild did not install a complete sealed package.");
            installed = true;
            return installedPackage;
        }
        finally {
            // A failure after the durable identity update keeps the complete
            // repaired package for the next attempt.
            if (!durableRepairReady || installed) {
                TryDeleteIsolatedRebuild(durableRepairDirectory, item.Snapshot);
            }
        }
    }

    /// <summary>
    /// The deterministic repair directory beside the staging directory, so recovery
    /// can find a repair that was committed but not yet installed.
    /// </summary>
    private static string DurableRebuildDirectory(string staging)
    {
        // For example, a staging folder …\exports\abc gives the repair folder
        // …\exports\abc-rebuild beside it.
        var full = Path.GetFullPath(staging);
        var parent = Path.GetDirectoryName(full)
            ?? throw new InvalidDataException("The export staging directory has no parent.");
        var leaf = Path.GetFileName(full);
        if (string.IsNullOrWhiteSpace(leaf))
            throw new InvalidDataException("The export staging directory has no leaf identity.");
        // Only the parent is checked for reparse points. The returned path may not exist yet.
        FileSystemExportAdapter.RejectReparsePoints(parent);
        return Path.Combine(parent, leaf + "-rebuild");
    }

    private static void TryDeleteIsolatedRebuild(string directory, ExportSnapshot snapshot)
    {
        try {
            // Remove only this sibling leaf, under its re-checked parent, with
            // exactly this export's artifact names.
            var full = Path.GetFullPath(directory).TrimEnd(
                Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var ownedParent = Path.GetDirectoryName(full)
                ?? throw new InvalidDataException(
                    "The isolated export rebuild has no owned parent.");
            var root = Path.GetDirectoryName(ownedParent)
                ?? throw new InvalidDataException(
                    "The isolated export rebuild has no trusted storage root.");
            // Only files named after this export's resolved base name, the package manifest, and
            // the builder's own temporary names are purged. Any other file makes the purge helper
            // decide what remains.
            var namingSeed = snapshot.Name.ResolvedBaseName;
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
                namingSeed + ".pdf",
                namingSeed + ".json",
                namingSeed + ".txt",
                ".zaldaren-package.json",
            };
            names.UnionWith(ExportArtifactBuilder.OwnedTemporaryFileNames(snapshot));
            FileSystemExportAdapter.PurgeOwnedStagingLeaf(full, ownedParent, root, names);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException) {
            // Cleanup errors of these kinds are logged and deferred, so a locked file does not
            // fail the export.
            EngineLog.Write(
                $"Isolated export rebuild cleanup was deferred after {EngineLogTerm.Word(error.GetType().Name)}.");
        }
    }

    /// <summary>
    /// Rebuilds a package from its sealed originals. A legacy export with sealed artifacts but no
    /// recorded generator cannot be rebuilt and throws.
    /// </summary>
    private static BuiltExportPackage RebuildSealedPackage(
        StoredExport item, string staging,
        Action<IReadOnlyList<ExportArtifact>>? sealArtifacts = null)
    {
        if (item.Artifacts.Count > 0 && item.Snapshot.Generator is null) {
            throw new InvalidDataException(
                "This legacy export's sealed staging package is missing and its original generator identity was not recorded. Restore that exact staging package before retrying.");
        }
        return ExportArtifactBuilder.Build(
            item.Snapshot, staging, beforePageReserve: null, beforePage: null,
            contentCentralReceiptRecovery: null, sealArtifacts);
    }

    private string StoreVolume => DiskSpace.Volume(_dataRoot);

    /// <summary>
    /// Checks whether a path lies inside the data root, ignoring case on Windows only. The
    /// separator is appended before the prefix test, so C:\data2\x is not treated as inside
    /// C:\data.
    /// </summary>
    private bool IsInDataRoot(string path)
    {
        var root = Path.TrimEndingDirectorySeparator(_dataRoot);
        var full = Path.GetFullPath(path);
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        return full.Equals(root, comparison)
               || full.StartsWith(root + Path.DirectorySeparatorChar, comparison);
    }

    /// <summary>
    /// Folders inside the data root report the store volume's exact string, so the hold comparisons
    /// match it.
    /// </summary>
    private string VolumeWritten(string folder) => IsInDataRoot(folder) ? StoreVolume : DiskSpace.Volume(folder);

    /// <summary>
    /// The volume the backup copy is written to: the data root's own exports folder
    /// by default, or wherever the snapshot's local store root points.
    /// </summary>
    private string BackupVolume(ExportSnapshot snapshot)
        => VolumeWritten(snapshot.LocalStoreRoot ?? ExportedStoreRoot);

    /// <summary>
    /// Only filesystem exports with a frozen root write to a destination volume. Remote exports and
    /// rootless snapshots return null.
    /// </summary>
    private string? DestinationVolume(ExportSnapshot snapshot)
    {
        var kind = snapshot.Destination?.Kind ?? "filesystem";
        return kind != "filesystem"
               || string.IsNullOrWhiteSpace(snapshot.DestinationRoot)
            ? null
            : VolumeWritten(snapshot.DestinationRoot);
    }

    private IEnumerable<string> VolumesWritten(ExportSnapshot snapshot)
        => VolumesWritten(BackupVolume(snapshot), DestinationVolume(snapshot));

    /// <summary>
    /// Yields the store, then the backup, then the destination. The same volume can appear more
    /// than once, for example when the backup sits on the store volume.
    /// </summary>
    private IEnumerable<string> VolumesWritten(string? backup, string? destination)
    {
        yield return StoreVolume;
        if (backup is not null) yield return backup;
        if (destination is not null) yield return destination;
    }

    /// <summary>Admission of one pass for the volumes a document writes.</summary>
    private bool MayAttempt(ExportSnapshot snapshot)
        => _fullDisks.IsEmpty || _fullDisks.TryAdmit(VolumesWritten(snapshot));

    /// <summary>
    /// Records which volumes a full-disk failure holds. The store's volume holds
    /// when the failed write was on it, when the store itself reported the failure,
    /// or when its free space is below the headroom floor; another volume holds when
    /// the failure was written there. Returns whether the store's volume holds.
    /// </summary>
    private bool HoldFullDisk(Exception error, string writingTo)
    {
        // For example, a failed write to a folder on another volume, not reported by the store,
        // while the data root still has 10 GB free, holds only that folder's volume and returns
        // false. A failed write inside the data root holds the store volume and returns true.
        var destinationVolume = VolumeWritten(writingTo);
        var failedOffBackupVolume = !destinationVolume.Equals(StoreVolume,
            StringComparison.OrdinalIgnoreCase);
        var fromStore = DiskSpace.FromStore(error);
        // 134,217,728 bytes is 128 MiB. A store below that is held even when the failed write was
        // elsewhere.
        var storeHolds = !failedOffBackupVolume || fromStore
                         || DiskSpace.FreeBytes(_dataRoot) is { } free
                         && free < 134_217_728L;
        if (storeHolds) {
            _fullDisks.Full(StoreVolume, "store");
        }
        // The other volume is held too when the store did not hold, when the error says the disk
        // is full, or when that volume itself is under 128 MiB.
        if (failedOffBackupVolume && !fromStore
                                  && (!storeHolds || DiskSpace.SaysFull(error)
                                      || DiskSpace.FreeBytes(writingTo) is { } destinationFree
                                      && destinationFree < 134_217_728L)) {
            _fullDisks.Full(destinationVolume, "destination");
        }
        return storeHolds;
    }

    /// <summary>
    /// Hands the store volume's admission back when the data root has room again
    /// (or its free space cannot be read).
    /// </summary>
    private void ReleaseStoreIfItHasRoom(long mark)
    {
        // An unreadable free-space value also releases the store, so an unreadable volume does not
        // stay held.
        if (DiskSpace.FreeBytes(_dataRoot) is not { } free ||
            free >= 134_217_728L) {
            _fullDisks.Release([StoreVolume], mark);
        }
    }

    /// <summary>Marks a document as waiting for room; when the disk is still full,
    /// the marker is skipped and logged.</summary>
    private void NoteWaitingForRoom(string exportId)
    {
        // A full disk while marking is only logged. Any other error propagates to the caller.
        try { _store.MarkExportWaitingForRoom(exportId, FullDiskDocumentMessage); }
        catch (Exception erred) when (DiskSpace.Caused(erred, _dataRoot))
        {
            EngineLog.Write(
                $"Export: a document waiting for room couldn't be marked, because the disk is full.");
        }
    }

    /// <summary>
    /// The page size for recovery and for the purge's eligible list.
    /// </summary>
    private const int RecoveryPageSize = 100;

    /// <summary>
    /// Chooses up to 100 exports to resume. With no held volume, this is the store's ordinary page.
    /// While volumes are held and the store volume's check allows it, one cheapest probe per set of
    /// held volumes comes first, then exports that touch no held volume.
    /// </summary>
    private IReadOnlyList<StoredExport> RecoveryPage()
    {
        // While no volume is held, recovery reads one ordinary page.
        if (_fullDisks.IsEmpty) {
            return _store.ListRecoverableExports(limit: RecoveryPageSize);
        }
        // When the store volume's check reports false, recovery waits entirely and returns an
        // empty page.
        if (!_fullDisks.Look(new [] { StoreVolume }).Item2) {
            return [];
        }

        var defaultBackupRoot = ExportedStoreRoot;
        // Only the small queue rows are read; the volumes each queued export
        // writes are cached by export id.
        var scanned = 0;
        var lead = new List<string>();
        var shortest = new Dictionary<string,
            (IReadOnlyList<string> Volumes, int Cost, int Order, string ExportId)>(
            StringComparer.OrdinalIgnoreCase);
        // Only export ids and their costs are read here. Full snapshots are loaded below only for
        // the ids chosen.
        var ordinals = _store.ListRecoverableExportQueue();
        foreach (var (exportId, cost) in ordinals) {
            // The snapshot is read at most once per export while the export stays queued. A
            // vanished snapshot caches as no backup and no destination.
            var identity = _queuedVolumes.GetOrAdd(exportId, id => {
                var frozen = _store.FindExportSnapshot(id);
                return frozen is null
                    ? (null, null)
                    : (VolumeWritten(frozen.LocalStoreRoot ?? defaultBackupRoot),
                       DestinationVolume(frozen));
            });
            var (backup, destination) = identity;
            var (volumes, full) = _fullDisks.Look(VolumesWritten(backup, destination));
            scanned++;
            // Exports that touch no held volume fill the lead list, up to one page.
            if (volumes.Count == 0) {
                // An export no held volume affects.
                if (lead.Count < RecoveryPageSize) {
                    lead.Add(exportId);
                }
                continue;
            }

            if (!full) {
                continue;
            }
            // The held volumes an export touches form its key. The lowest cost is kept per key,
            // and a tie keeps the earlier export.
            var key = string.Join('|', volumes);
            if (!shortest.TryGetValue(key, out var test) || cost < test.Cost) {
                shortest[key] = (volumes, cost, scanned, exportId);
            }
        }

        // The cache is bounded by the queue: exports that left it are forgotten.
        if (_queuedVolumes.Count > ordinals.Count) {
            var waiting = ordinals.Select(item => item.Item1).ToHashSet(StringComparer.Ordinal);
            foreach (var exportId in _queuedVolumes.Keys) {
                if (!waiting.Contains(exportId)) {
                    _queuedVolumes.TryRemove(exportId, out _);
                }
            }
        }

        // One candidate per set of held volumes, cheapest first, taking no held
        // volume twice.
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var order = new List<string>();
        foreach (var candidate in shortest.Values
                     .OrderBy(test => test.Cost).ThenBy(test => test.Volumes.Count)
                     .ThenBy(test => test.Order)) {
            if (!candidate.Volumes.Any(taken.Contains)) {
                taken.UnionWith(candidate.Volumes);
                order.Add(candidate.ExportId);
            }
        }
        // Each chosen id is reread as recoverable. Ids that stopped being recoverable since the
        // queue read add nothing.
        return order
            .Concat(lead)
            .Take(RecoveryPageSize)
            .SelectMany(exportId => _store.ListRecoverableExports(exportId, limit: 1)).ToList();
    }

    /// <summary>
    /// Freezes the eligible ready documents one transaction each, in the same
    /// order the batch query took them, so a document whose own freeze fails is
    /// set aside instead of holding back the whole pass. Returns every document
    /// that froze, the blockers to report, and how many documents were set aside.
    /// </summary>
    private (IReadOnlyList<StoredExport> Frozen, IReadOnlyList<string> Held, int Failed)
        FreezeOneByOne(string jobId, string trigger, ExportJobSettings settings,
            IReadOnlyList<string> readyIds, Exception wholeFreeze,
            FreezeDocuments freeze, CancellationToken cancellationToken)
    {
        // With no documents, or a single one that was not already set aside, there is nothing else
        // to send, so the batch error is rethrown with its stack.
        if (readyIds.Count == 0 || (readyIds.Count == 1 &&
                !_setAside.ContainsKey(new (jobId, readyIds[0])))) {
            // There is no other document to go on with, so the batch's own
            // failure is the outcome.
            ExceptionDispatchInfo.Throw(wholeFreeze);
        }
        var frozen = new List<StoredExport>();
        var held = new List<string>();
        var failures = new List<(string Id, Exception Error)>();
        foreach (var id in readyIds) {
            cancellationToken.ThrowIfCancellationRequested();
            try {
                // Each document is frozen in its own transaction. Blockers the store returns for
                // it are collected with the rest.
                frozen.AddRange(freeze([id], out var again));
                held.AddRange(again);
            }
            catch (Exception error) when (error is not OperationCanceledException
                                          || !cancellationToken.IsCancellationRequested) {
                failures.Add((id, error));
            }
        }
        // If nothing froze and a failing document is new to the set-aside table, the batch error
        // is reported. A pass where only already set-aside documents failed goes on, reporting
        // their blockers.
        if (frozen.Count == 0 && failures.Any(item => !_setAside.ContainsKey(new (jobId, item.Id)))) {
            // Nothing froze and a document not already set aside failed: the
            // batch's own failure is reported.
            ExceptionDispatchInfo.Throw(wholeFreeze);
        }

        var now = _utcNow();
        foreach (var (id, error) in failures) {
            // The blocker text names the document, falling back to a generic name, and says
            // whether the failure was caused by something other than a full disk.
            var (name, freedSpace) = SetAsideFor(
                _store.ExportDocumentSourceName(jobId, id) ?? "A document", error, _store.DataRootPath);
            // Failures count up only for errors not caused by a full disk, under the same settings
            // revision. Otherwise the count restarts at 1.
            var failureCount = freedSpace && _setAside.TryGetValue(new (jobId, id), out var before)
                && before.SettingsRevision == settings.Revision ? before.Failures + 1 : 1;
            // For example, failure counts 1, 2 and 3 wait 20, 40 and 80 s. Count 8 would be 2560 s
            // and is capped at 1800 s.
            var wait = TimeSpan.FromTicks((long)Math.Min(
                SetAsideFirstWait.Ticks * Math.Pow(2, Math.Min(failureCount - 1, 30)),
                SetAsideLongestWait.Ticks));
            if (trigger != "manual") {
                // A manual run never seeds the automatic back-off.
                _setAside[new (jobId, id)] = new (settings.Revision, failureCount, now + wait, name);
            }
            // The blocker is reported for manual runs too, even though their back-off is not
            // recorded.
            held.Add(name);
            EngineFailureLog.ExportFreezeDocumentHeld(
                error, settings.DestinationKind, "export-freeze-refused");
        }

        EngineLog.Write(
            $"Export: the freeze of {EngineLogTerm.Word(jobId)} failed as a whole after {EngineLogTerm.Kind(wholeFreeze)}; " +
            $"one at a time {frozen.Count} froze and {failures.Count} were set aside.");
        return (frozen, held, failures.Count);
    }

    /// <summary>
    /// A named delegate, because the freeze returns its held list through an out parameter, which
    /// the Func types cannot express.
    /// </summary>
    private delegate IReadOnlyList<StoredExport> FreezeDocuments(
        IReadOnlyCollection<string> documentIds, out IReadOnlyList<string> held);

    /// <summary>
    /// The blocker text for a document whose own freeze failed, and whether the
    /// failure was not caused by a full disk, which is what lets a repeated failure
    /// lengthen the wait.
    /// </summary>
    internal static (string Name, bool FreedSpace) SetAsideFor(
        string name, Exception error, string storePath)
        => (DiskSpace.Hides(error, storePath)
                ? $"{name}: The disk is full, so this document wasn't exported. It is tried again on its own."
                : $"{name}: {error.Message.Trim()} It is tried again on its own; the job's other documents go on.",
            FreedSpace: !DiskSpace.Caused(error, storePath));

    /// <summary>How long a document set aside is left alone after it could not be
    /// frozen, doubling with each consecutive failure up to the cap.</summary>
    private static readonly TimeSpan SetAsideFirstWait = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan SetAsideLongestWait = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Documents set aside, per job. The settings revision is part of the record:
    /// editing the job's settings releases the document for another try.
    /// </summary>
    private readonly ConcurrentDictionary<(string Job, string Document), SetAsideDocument>
        _setAside = new();

    /// <summary>
    /// The document ids a job's sweep must leave out this pass because they were
    /// set aside and the wait has not run out, with the blocker to report for each.
    /// Records for documents no longer ready, or for an older settings revision,
    /// are dropped.
    /// </summary>
    private IReadOnlyDictionary<string, string> RestingSetAside(
        string jobId, long settingsRevision, IReadOnlyList<string> readyIds)
    {
        // Stale records are removed while the table is enumerated, which a ConcurrentDictionary
        // allows.
        var held = new Dictionary<string, string>(StringComparer.Ordinal);
        if (_setAside.IsEmpty)
            return held;
        var ready = readyIds.ToHashSet(StringComparer.Ordinal);
        var now = _utcNow();
        foreach (var ((job, document), record) in _setAside) {
            if (!job.Equals(jobId, StringComparison.Ordinal))
                continue;
            if (!ready.Contains(document) || record.SettingsRevision != settingsRevision) {
                _setAside.TryRemove(new(job, document), out _);
                continue;
            }
            // Once the wait has run out, the record is kept rather than removed, so a repeat
            // failure can still lengthen the next wait.
            if (now < record.NotBefore) {
                held[document] = record.Blocker;
            }
        }
        return held;
    }

    /// <summary>
    /// Frozen documents are keyed by their document id, matching how FreezeOneByOne records them.
    /// </summary>
    private void ForgetSetAside(string jobId, IReadOnlyList<StoredExport> frozen)
    {
        if (_setAside.IsEmpty)
            return;
        // A document that froze is no longer set aside.
        foreach (var document in frozen) {
            _setAside.TryRemove(new(jobId, document.Snapshot.DocumentId), out _);
        }
    }

    /// <summary>
    /// A document set aside: the settings revision it was set aside under, its
    /// consecutive failures, when it may be tried again, and its blocker text.
    /// </summary>
    private sealed record SetAsideDocument(
        long SettingsRevision, int Failures, DateTimeOffset NotBefore, string Blocker);

    /// <summary>
    /// Receipt polling state for one export. Every field is read and written only under
    /// _receiptRefreshGate.
    /// </summary>
    private sealed class ReceiptRefreshSchedule
    {
        public ReceiptRefreshSchedule(string observation, DateTimeOffset nextAttemptUtc,
            DateTimeOffset lastTouchedUtc)
        {
            Observation = observation;
            NextAttemptUtc = nextAttemptUtc;
            LastTouchedUtc = lastTouchedUtc;
        }

        public string Observation { get; set; }
        public DateTimeOffset NextAttemptUtc { get; set; }
        public DateTimeOffset LastTouchedUtc { get; set; }
        public int UnchangedAttempts { get; set; }
        public int UnknownAttempts { get; set; }
        public bool InFlight { get; set; }
    }

    /// <summary>
    /// The cancel flag and the running attempt for one export, both guarded by Sync.
    /// </summary>
    private sealed class ExportCancellationControl
    {
        public CancellationTokenSource? ActiveAttempt { get; set; }
        public bool CancelRequested { get; set; }
        public object Sync { get; } = new();
    }
}
