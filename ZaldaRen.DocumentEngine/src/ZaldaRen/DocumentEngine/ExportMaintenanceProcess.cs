/*
 * Runs export maintenance in separate helper processes: a supervisor side claims due work from the
 * store and starts the engine executable in worker mode for each claimed batch, and the helper
 * side runs the leased items. RunMaintenanceQueue enqueues due items, then four tasks claim
 * batches and hand each to RunOne. They stop after 100 claims in total, when the store returns no
 * batch, on cancellation, or once any helper cannot start. RunOne releases the helper through a
 * named start event, watches a named progress event, renews the lease while the helper runs, ends
 * the helper on stall, cancellation or lost lease, and then releases unfinished work with a retry
 * time. A static flag lets only one sweep run in this process at a time.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace ZaldaRen.DocumentEngine;

internal static partial class ExportMaintenanceProcess
{
    internal const int MaximumParallelWorkers = 4;
    private const int MaximumClaimsPerSweep = 100;
    /// <summary>
    /// With a 2-minute initial lease and a 5-minute refresh threshold, RunOne extends the lease on
    /// its first poll, because 2 minutes left is under 5. After that it extends about every 5
    /// minutes, each time to 10 minutes ahead.
    /// </summary>
    private static readonly TimeSpan InitialLease = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan LeaseWindow = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan LeaseRefreshThreshold = TimeSpan.FromMinutes(5);
    /// <summary>
    /// A helper that sends no progress signal for this long is ended by RunOne.
    /// </summary>
    internal static readonly TimeSpan WorkerStallTimeout = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan ConfirmedExitWait = TimeSpan.FromSeconds(5);
    private const string WorkerMode = "--export-maintenance-worker";
    /// <summary>
    /// Gate names are one of these prefixes plus a 32-hex-digit GUID, and the worker side checks
    /// that shape exactly. The "Local\" prefix keeps the named events in the current session.
    /// </summary>
    private const string StartGatePrefix = @"Local\ZaldaRen.ExportMaintenance.";
    private const string ProgressGatePrefix = @"Local\ZaldaRen.ExportMaintenanceProgress.";
    /// <summary>
    /// Auto-reset lets the single Set in RunOne release exactly one waiter, after which the event
    /// returns to unsignaled.
    /// </summary>
    internal const EventResetMode StartGateResetMode = EventResetMode.AutoReset;
    /// <summary>
    /// 0 when idle and 1 while a sweep runs. Changed only through Interlocked and Volatile calls,
    /// because four tasks and other callers may touch it.
    /// </summary>
    private static int _sweepActive;
    /// <summary>
    /// Passed unchanged as the last argument of ClaimExportMaintenanceBatch on every claim in a
    /// sweep.
    /// </summary>
    internal const int RetentionPurgesPerHelper = 200;

    /// <summary>
    /// Sweeps with the current time as the eligibility cutoff. It returns at once if another sweep
    /// in this process is still active.
    /// </summary>
    internal static void DrainCleanupQueue(
        DocumentStore store,
        string dataRoot,
        CancellationToken cancellationToken)
    {
        RunMaintenanceQueue(
            store,
            dataRoot,
            DateTimeOffset.UtcNow,
            RetentionPurgesPerHelper,
            cancellationToken);
    }

    /// <summary>
    /// The caller's time is both the enqueue time and the cutoff handed to every helper, so no
    /// helper runs an item due after it.
    /// </summary>
    internal static void PurgeRetainedPackages(
        DocumentStore store,
        string dataRoot,
        DateTimeOffset now,
        CancellationToken cancellationToken,
        int retentionPurgesPerHelper = RetentionPurgesPerHelper)
    {
        RunMaintenanceQueue(
            store,
            dataRoot,
            now,
            retentionPurgesPerHelper,
            cancellationToken);
    }

    /// <summary>
    /// Returns false only when the worker flag appears nowhere, compared without case. Once it
    /// appears anywhere, the command must have exactly six arguments with the flag first in exact
    /// case, or it throws, so a malformed worker command can never fall through to a normal start.
    /// </summary>
    internal static bool IsWorkerRequest(
        string[] args,
        out string workId,
        out string leaseToken,
        out string startGate,
        out string progressGate,
        out DateTimeOffset eligibleThroughUtc)
    {
        // The out values are reset first so they are defined when the method returns false or
        // throws.
        workId = "";
        leaseToken = "";
        startGate = "";
        progressGate = "";
        eligibleThroughUtc = default;
        if (!args.Any(value => value.Equals(WorkerMode, StringComparison.OrdinalIgnoreCase)))
            return false;
        if (args.Length != 6 || !args[0].Equals(WorkerMode, StringComparison.Ordinal))
            throw new InvalidDataException("The export maintenance worker command is invalid.");
        ValidateWorkId(args[1]);
        ValidateLeaseToken(args[2]);
        ValidateStartGate(args[3]);
        ValidateProgressGate(args[4]);
        // All five values are checked before any out value is filled, so an invalid argument
        // leaves them at their empty defaults.
        eligibleThroughUtc = ValidateEligibilityCutoff(args[5]);
        workId = args[1];
        leaseToken = args[2];
        startGate = args[3];
        progressGate = args[4];
        return true;
    }

    /// <summary>
    /// Helper side of RunOne. Returns true only if every leased item completed. It returns false
    /// when the command's work id is not among the leased ids, or when any item was held or its
    /// lease was lost.
    /// </summary>
    internal static bool RunWorker(
        string workId,
        string leaseToken,
        string startGate,
        string progressGate,
        DateTimeOffset eligibleThroughUtc)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("The export maintenance worker runs on Windows only.");
        using (var gate = EventWaitHandle.OpenExisting(startGate))
        {
            // The supervisor sets this event only after the process has started. A helper that is
            // not released within 15 seconds throws.
            if (!gate.WaitOne(TimeSpan.FromSeconds(15)))
                throw new InvalidOperationException("The export maintenance worker was not authorized by its supervisor.");
        }
        // Opened outside a using block and disposed in the finally clause, because the local
        // ReportProgress function needs it for the whole run.
        EventWaitHandle progress = EventWaitHandle.OpenExisting(progressGate);
        void ReportProgress() => progress.Set();
        try
        {
            // Signalled before the store opens, so the supervisor's stall clock starts from
            // authorization rather than from the first item.
            ReportProgress();
            using var store = DocumentStore.OpenExistingForMaintenance(
                new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web) { WriteIndented = false });
            var leasedIds = store.ListClaimedExportMaintenance(
                workId,
                leaseToken,
                DateTimeOffset.UtcNow);
            // RunOne passes the batch's first work id. If that id is no longer leased under this
            // token, the batch is treated as not ours.
            if (!leasedIds.Contains(workId, StringComparer.Ordinal))
                return false;
            var completed = true;
            // Items run in list order. A held item does not stop the loop, but a lost lease does,
            // because the remaining items were leased under the same token.
            foreach (var id in leasedIds)
            {
                var result = RunClaimedItem(
                    store,
                    id,
                    leaseToken,
                    eligibleThroughUtc,
                    ReportProgress);
                ReportProgress();
                if (result != ItemOutcome.Completed)
                {
                    completed = false;
                    if (result == ItemOutcome.LeaseLost)
                        break;
                }
            }
            return completed;
        }
        finally
        {
            progress.Dispose();
        }
    }

    /// <summary>
    /// Works in two phases. The first reads the claimed state: null means the lease is lost, and a
    /// parse-type failure quarantines the claim. The second does the purge for the claim's kind and
    /// commits completion; an IO, access, data or operation failure schedules a retry.
    /// </summary>
    private static ItemOutcome RunClaimedItem(
        DocumentStore store,
        string workId,
        string leaseToken,
        DateTimeOffset eligibleThroughUtc,
        Action reportProgress)
    {
        ExportMaintenanceWorkItem item;
        try
        {
            var startedAt = DateTimeOffset.UtcNow;
            var stateRead = store.GetClaimedExportMaintenance(
                workId,
                leaseToken,
                startedAt);
            if (stateRead is null)
                return ItemOutcome.LeaseLost;
            item = stateRead;
            // An item due later than the supervisor's cutoff is refused. The InvalidDataException
            // matches the integrity filter below, so the claim is quarantined rather than retried.
            if (item.DueAtUtc > eligibleThroughUtc.ToUniversalTime())
                throw new InvalidDataException("The export maintenance worker was not authorized for this due time.");
        }
        catch (Exception stateFailure) when (IsClaimIntegrityFailure(stateFailure))
        {
            var heldAt = DateTimeOffset.UtcNow;
            store.QuarantineClaimedExportMaintenance(workId, leaseToken, heldAt);
            EngineLog.Write($"Export maintenance claim {EngineLogTerm.Word(workId)} needs attention after {EngineLogTerm.Word(stateFailure.GetType().Name)}.");
            return ItemOutcome.Held;
        }
        reportProgress();
        try
        {
            // Kinds are compared in exact case. An unknown kind throws inside the second try, so
            // it is retried with backoff instead of being quarantined.
            if (item.Claim.Kind == "staging-cleanup")
            {
                PurgeStaging(item, store.ExportedStoreRoot, reportProgress);
            }
            else if (item.Claim.Kind == "retention-purge")
            {
                if (String.IsNullOrWhiteSpace(item.LocalPackagePath))
                    throw new InvalidDataException("The retained export maintenance claim has no package path.");
                FileSystemExportAdapter.PurgeRetainedPackage(
                    item.LocalPackagePath,
                    item.RootPath,
                    item.Artifacts,
                    onProgress: reportProgress);
                // The export is marked purged before completion. If the commit below then fails,
                // the InvalidOperationException still schedules a retry.
                store.MarkExportPurged(item.Claim.ExportId);
                reportProgress();
            }
            else
            {
                throw new InvalidDataException("The export maintenance kind is invalid.");
            }
            // False means the lease no longer matches this token, so completion is not recorded.
            if (!store.CompleteExportMaintenance(workId, leaseToken))
                throw new InvalidOperationException("The export maintenance lease changed before completion was committed.");
            return ItemOutcome.Completed;
        }
        catch (Exception error) when (
            error is IOException ||
            error is UnauthorizedAccessException ||
            error is InvalidDataException ||
            error is InvalidOperationException)
        {
            var failedAt = DateTimeOffset.UtcNow;
            // A retry is never earlier than the latest of the failure time, the due time and the
            // cutoff. Example: failure at 10:00, due at 09:00, cutoff at 10:05 gives a floor of
            // 10:05; on attempt 3 RetryDelay adds 60 s, so the retry is at 10:06.
            var failureFloor = new[] { failedAt, item.DueAtUtc, eligibleThroughUtc }
                .Select(value => value.ToUniversalTime()).Max();
            store.FailExportMaintenance(
                workId,
                leaseToken,
                error.GetType().Name,
                failureFloor + RetryDelay(item.Claim.AttemptCount),
                failedAt);
            EngineLog.Write($"Export maintenance for {EngineLogTerm.Word(item.Claim.ExportId)} held after {EngineLogTerm.Word(error.GetType().Name)}.");
            return ItemOutcome.Held;
        }
    }

    /// <summary>
    /// Held covers both a quarantined claim and a scheduled retry. Only LeaseLost stops RunWorker's
    /// loop.
    /// </summary>
    private enum ItemOutcome
    {
        Completed,
        Held,
        LeaseLost
    }

    private static void RunMaintenanceQueue(
        DocumentStore store,
        string dataRoot,
        DateTimeOffset now,
        int retentionPurgesPerHelper,
        CancellationToken cancellationToken)
    {
        // Returns at once when a sweep is already active, instead of waiting for it.
        if (Interlocked.CompareExchange(ref _sweepActive, 1, 0) != 0)
            return;
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Enqueues at most 100 due items per sweep.
            store.EnqueueDueExportMaintenance(now, MaximumClaimsPerSweep);
            var issued = 0;
            var helperCannotStart = 0;
            var workers = Enumerable.Range(0, MaximumParallelWorkers)
                .Select(_ => Task.Run(() =>
                {
                    while (!cancellationToken.IsCancellationRequested &&
                        Volatile.Read(ref helperCannotStart) == 0)
                    {
                        // The count is shared by all four tasks and rises before each claim. No
                        // more than 100 claim calls happen per sweep, whichever task makes them.
                        if (Interlocked.Increment(ref issued) > MaximumClaimsPerSweep)
                            return;
                        var batchNow = DateTimeOffset.UtcNow;
                        // The sweep's start time is the eligibility cutoff, and batchNow is the
                        // claim time. Each batch starts on a 2-minute lease that RunOne renews.
                        var batch = store.ClaimExportMaintenanceBatch(
                            now,
                            batchNow,
                            InitialLease,
                            retentionPurgesPerHelper);
                        if (batch is null)
                            return;
                        // Blocks this task until its helper has ended. A helper that cannot start
                        // sets the shared flag, and every task stops at its next loop check.
                        RunOne(
                            store,
                            batch,
                            dataRoot,
                            now,
                            cancellationToken,
                            onHelperCannotStart: () =>
                                Volatile.Write(ref helperCannotStart, 1));
                    }
                }, cancellationToken))
                .ToArray();
            // Waits synchronously. Cancellation exceptions, including those RunOne throws after
            // releasing its work, are swallowed only when this token was canceled; any other
            // failure propagates.
            try { Task.WhenAll(workers).GetAwaiter().GetResult(); }
            catch (OperationCanceledException)
                when (cancellationToken.IsCancellationRequested) { }
        }
        finally
        {
            // Cleared in finally so that a failed sweep does not block later ones.
            Volatile.Write(ref _sweepActive, 0);
        }
    }

    /// <summary>
    /// Wraps a single claim as a one-item batch, with no cannot-start callback.
    /// </summary>
    internal static void RunOne(
        DocumentStore store,
        ExportMaintenanceClaim claim,
        string dataRoot,
        DateTimeOffset eligibleThroughUtc,
        CancellationToken cancellationToken)
    {
        RunOne(
            store,
            new ExportMaintenanceBatch([claim]),
            dataRoot,
            eligibleThroughUtc,
            cancellationToken);
    }


    /// <summary>
    /// Runs one claimed batch in a helper process: the helper is started with the batch's first
    /// work id and lease, authorized through the start gate, watched through the progress gate,
    /// its lease extended while it works, and ended when it stalls or the caller cancels. What it
    /// leaves unfinished is released: the item it was on with a retry, the rest as untried. A
    /// helper that cannot start here releases the whole batch untried and says so.
    /// </summary>
    internal static void RunOne(
        DocumentStore store,
        ExportMaintenanceBatch batch,
        string dataRoot,
        DateTimeOffset eligibleThroughUtc,
        CancellationToken cancellationToken,
        Action? onHelperCannotStart = null)
    {
        EventWaitHandle? start = null, progress = null;
        Process? process = null;
        using var lifetime = new ChildProcessLifetime();
        try
        {
            // A fresh GUID per helper keeps concurrent helpers from sharing events.
            var startGate = StartGatePrefix + Guid.NewGuid().ToString("N");
            var progressGate = ProgressGatePrefix + Guid.NewGuid().ToString("N");
            // Created unsignaled, so the helper's wait blocks until Set is called after a
            // successful start.
            start = new EventWaitHandle(false, StartGateResetMode, startGate);
            progress = new EventWaitHandle(false, EventResetMode.AutoReset, progressGate);
            var startInfo = new ProcessStartInfo(ResolveEngineExecutable())
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = dataRoot,
            };
            // The order must match IsWorkerRequest's six fixed positions. The cutoff is written in
            // "O" form in UTC, which is exactly the shape ValidateEligibilityCutoff accepts back.
            foreach (var argument in new[] { WorkerMode, batch.First.WorkId, batch.LeaseToken, startGate,
                         progressGate, eligibleThroughUtc.ToUniversalTime().ToString("O") })
                startInfo.ArgumentList.Add(argument);
            process = Process.Start(startInfo)
                ?? throw new InvalidOperationException("The export maintenance helper did not start.");
            lifetime.TryTrack(process);
        }
        catch (Exception error) when (error is PlatformNotSupportedException or FileNotFoundException
            or System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            // When the helper cannot start, the whole batch is released with no failure reason and
            // no retry-time function, and the caller is told so that its sweep stops.
            start?.Dispose();
            progress?.Dispose();
            store.ReleaseUnfinishedExportMaintenance(batch.WorkIds, batch.LeaseToken, null, null,
                hasCurrentRow: false);
            EngineLog.Write($"Export maintenance helper could not start after {EngineLogTerm.Word(error.GetType().Name)}.");
            onHelperCannotStart?.Invoke();
            return;
        }
        using (process)
        using (start)
        using (progress)
        {
            // Set only once the process exists. The auto-reset event releases the one waiting
            // helper.
            start.Set();
            var lastProgress = Stopwatch.GetTimestamp();
            var leaseExpiry = DateTimeOffset.UtcNow + InitialLease;
            string? failure = null;
            // Polls every 250 ms until the helper exits.
            while (!process.WaitForExit(250))
            {
                // The auto-reset event is consumed here, so several signals between polls count as
                // one, which is enough to refresh the timestamp.
                if (progress.WaitOne(0))
                    lastProgress = Stopwatch.GetTimestamp();
                var now = DateTimeOffset.UtcNow;
                if (leaseExpiry - now < LeaseRefreshThreshold)
                {
                    var extended = now + LeaseWindow;
                    // A lease no other holder took stays ours; one that moved on ends the helper.
                    if (store.ExtendExportMaintenanceLease(batch.WorkIds, batch.LeaseToken, now, extended) == 0)
                        failure = "LeaseLost";
                    leaseExpiry = extended;
                }
                // Cancellation, then stall, is checked after the lease; either one replaces a
                // LeaseLost reason recorded in the same poll.
                if (cancellationToken.IsCancellationRequested)
                    failure = "Canceled";
                else if (HasWorkerStalled(lastProgress, Stopwatch.GetTimestamp()))
                    failure = "WorkerStalled";
                if (failure is not null)
                {
                    // If exit cannot be confirmed, nothing is released. The lease is left to run
                    // out so no other holder starts while the helper may still be writing.
                    if (!TerminateAndConfirm(process, lifetime))
                    {
                        // A helper that may still be writing keeps its lease until it runs out.
                        EngineLog.Write($"Export maintenance helper did not confirm its exit after {EngineLogTerm.Word(failure)}.");
                        cancellationToken.ThrowIfCancellationRequested();
                        return;
                    }
                    break;
                }
            }
            // Only a helper that exits on its own with a nonzero code gets this reason; for
            // example, exit code 1 gives "HelperExit1". A zero exit leaves the reason null.
            if (failure is null && process.ExitCode != 0)
                failure = "HelperExit" + process.ExitCode.ToString(CultureInfo.InvariantCulture);
            // The store gets a function that turns each item's attempt count into a retry time,
            // which RetryAt floors at the cutoff.
            store.ReleaseUnfinishedExportMaintenance(batch.WorkIds, batch.LeaseToken, failure,
                attempt => RetryAt(attempt, eligibleThroughUtc));
            // Thrown only after the release, so canceled work is returned before the caller
            // unwinds.
            cancellationToken.ThrowIfCancellationRequested();
        }
    }

    /// <summary>
    /// Starts at 15 s and doubles per attempt: attempt 1 or lower gives 15 s, attempt 3 gives 60 s,
    /// attempt 10 gives 7680 s. The exponent is capped at 10, which gives 15360 s, and that is cut
    /// to the 4-hour cap of 14400 s from attempt 11 on.
    /// </summary>
    internal static TimeSpan RetryDelay(int attemptCount)
    {
        var exponent = Math.Clamp(attemptCount - 1, 0, 10);
        var seconds = Math.Min(
            15 * Math.Pow(2, exponent),
            TimeSpan.FromHours(4).TotalSeconds);
        return TimeSpan.FromSeconds(seconds);
    }

    /// <summary>
    /// Adds the backoff to whichever is later, the cutoff or the current time.
    /// </summary>
    private static DateTimeOffset RetryAt(int attemptCount, DateTimeOffset eligibleThroughUtc)
    {
        var now = DateTimeOffset.UtcNow;
        var retryFloor = eligibleThroughUtc.ToUniversalTime() > now
            ? eligibleThroughUtc.ToUniversalTime()
            : now;
        return retryFloor + RetryDelay(attemptCount);
    }

    /// <summary>
    /// A reading earlier than the last progress never counts as a stall. Otherwise two minutes
    /// without progress does.
    /// </summary>
    internal static bool HasWorkerStalled(long lastProgressTimestamp, long observedTimestamp)
    {
        return observedTimestamp >= lastProgressTimestamp &&
            Stopwatch.GetElapsedTime(lastProgressTimestamp, observedTimestamp) >= WorkerStallTimeout;
    }

    /// <summary>
    /// These exception types mark the claimed state as unreadable or unauthorized, which leads to
    /// quarantine rather than retry.
    /// </summary>
    private static bool IsClaimIntegrityFailure(Exception error)
    {
        return error is InvalidDataException ||
            error is System.Text.Json.JsonException ||
            error is FormatException ||
            error is InvalidCastException ||
            error is OverflowException;
    }

    /// <summary>
    /// The allowed names are matched without case: the resolved base name with .pdf, .json and
    /// .txt, the package manifest, and the builder's own temporaries. Each staging root is purged
    /// of the export id's leaf and its "-rebuild" leaf. A content-central destination purges only
    /// its own staging. Other destinations purge the exported store's staging, the local staging
    /// folder (removed when empty) and delivery temporaries.
    /// </summary>
    private static void PurgeStaging(
        ExportMaintenanceWorkItem item,
        string exportedStoreRoot,
        Action? onProgress)
    {
        var expected = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            item.Snapshot.Name.ResolvedBaseName + ".pdf",
            item.Snapshot.Name.ResolvedBaseName + ".json",
            item.Snapshot.Name.ResolvedBaseName + ".txt",
            ".zaldaren-package.json"
        };
        void PurgeLeaves(string accessibleRoot, string stagingRoot)
        {
            FileSystemExportAdapter.PurgeOwnedStagingLeaf(
                Path.Combine(stagingRoot, item.Claim.ExportId), stagingRoot, accessibleRoot, expected, onProgress);
            FileSystemExportAdapter.PurgeOwnedStagingLeaf(
                Path.Combine(stagingRoot, item.Claim.ExportId + "-rebuild"), stagingRoot, accessibleRoot, expected, onProgress);
        }
        // Runs before any PurgeLeaves call, and the local function reads the same set, so these
        // temporaries are allowed in every leaf.
        expected.UnionWith(ExportArtifactBuilder.OwnedTemporaryFileNames(item.Snapshot));
        if (item.Snapshot.Destination?.Kind == "content-central")
        {
            PurgeLeaves(item.RootPath, Path.Combine(item.RootPath, ".content-central-staging"));
            return;
        }
        PurgeLeaves(exportedStoreRoot, Path.Combine(exportedStoreRoot, ".filesystem-staging"));
        var localStagingRoot = Path.Combine(item.RootPath, "zaldaren-staging");
        PurgeLeaves(item.RootPath, localStagingRoot);
        FileSystemExportAdapter.RemoveStagingRootIfEmpty(localStagingRoot);
        FileSystemExportAdapter.PurgeOwnedDeliveryTemporaries(item.Snapshot, item.RootPath, onProgress);
    }

    /// <summary>
    /// Waits up to 5 s for the helper to exit by itself, then kills its whole process tree and
    /// waits up to 5 s more. Returns true only when exit is confirmed. An InvalidOperationException
    /// counts as exited, and a Win32Exception falls back to HasExited.
    /// </summary>
    private static bool TerminateAndConfirm(Process process, ChildProcessLifetime lifetime)
    {
        lifetime.Dispose();
        try
        {
            if (process.HasExited)
                return true;
            if (process.WaitForExit((int)ConfirmedExitWait.TotalMilliseconds))
                return true;
            process.Kill(entireProcessTree: true);
            return process.WaitForExit((int)ConfirmedExitWait.TotalMilliseconds);
        }
        catch (InvalidOperationException)
        {
            return true;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return process.HasExited;
        }
    }

    private static string ResolveEngineExecutable()
    {
        // A missing path throws FileNotFoundException, which RunOne's start catch treats as a
        // helper that cannot start.
        var executable = EngineHostDefaults.WorkerExecutable?.Invoke() ?? String.Empty;
        if (File.Exists(executable))
            return executable;
        throw new FileNotFoundException("The export maintenance helper executable is missing.", executable);
    }

    private static void ValidateWorkId(string value)
    {
        // Accepts "emw_" followed by a 32-hex-digit non-empty GUID, 36 characters in all.
        if (value.Length != 36 || !value.StartsWith("emw_", StringComparison.Ordinal) ||
            !Guid.TryParseExact(value[4..], "N", out var id) || id == Guid.Empty)
        {
            throw new InvalidDataException("The export maintenance work identity is invalid.");
        }
    }

    private static void ValidateLeaseToken(string value)
    {
        if (!Guid.TryParseExact(value, "N", out var token) || token == Guid.Empty)
            throw new InvalidDataException("The export maintenance lease token is invalid.");
    }

    private static void ValidateStartGate(string value)
    {
        // Requires the exact name shape RunOne builds: the prefix plus 32 hex digits forming a
        // non-empty GUID.
        if (!value.StartsWith(StartGatePrefix, StringComparison.Ordinal) ||
            value.Length != StartGatePrefix.Length + 32 ||
            !Guid.TryParseExact(value[StartGatePrefix.Length..], "N", out var id) ||
            id == Guid.Empty)
        {
            throw new InvalidDataException("The export maintenance start gate is invalid.");
        }
    }

    private static void ValidateProgressGate(string value)
    {
        if (!value.StartsWith(ProgressGatePrefix, StringComparison.Ordinal) ||
            value.Length != ProgressGatePrefix.Length + 32 ||
            !Guid.TryParseExact(value[ProgressGatePrefix.Length..], "N", out var id) ||
            id == Guid.Empty)
        {
            throw new InvalidDataException("The export maintenance progress gate is invalid.");
        }
    }

    private static DateTimeOffset ValidateEligibilityCutoff(string value)
    {
        // The value must parse in "O" form with a zero offset and must format back to the
        // identical string, so any other spelling of the same instant is refused.
        if (!DateTimeOffset.TryParseExact(
                value,
                "O",
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,
                out var parsed) ||
            parsed.Offset != TimeSpan.Zero ||
            !value.Equals(parsed.ToUniversalTime().ToString("O"), StringComparison.Ordinal))
        {
            throw new InvalidDataException("The export maintenance eligibility cutoff is invalid.");
        }
        return parsed.ToUniversalTime();
    }
}
