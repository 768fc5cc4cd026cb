/*
 * Manages Content Central connections and the deletion of protected credentials that are no longer
 * needed. Public connect, replace, catalog and preview calls wrap a core method in a deadline and
 * an operator-facing failure mapping. Each core method reads the key from the credential store,
 * builds a short-lived client and checks the server's pinned identity before using it. References
 * abandoned by a failed connect or replacement, retired explicitly, or found stale at construction
 * are queued in the document store. DrainCredentialCleanup claims and deletes them under a lock,
 * keeps up to 100 claims whose release failed, and starts one background retry loop with backoff
 * while work remains.
 */
using System.Collections.Concurrent;
using System.Threading;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class ContentCentralIntegrationManager : IDisposable
{
    /// <summary>
    /// Cancelled on shutdown; its token is handed to the background retry loop so pending delays
    /// and drains stop.
    /// </summary>
    private readonly CancellationTokenSource _credentialCleanupShutdown = new();
    /// <summary>
    /// Guards the retained-failure dictionary and its order queue, and serializes whole drain
    /// batches so two drains never claim from the store at once.
    /// </summary>
    private readonly object _credentialCleanupDrainGate = new();
    /// <summary>
    /// Guards the single retry task slot so at most one background retry loop runs at a time.
    /// </summary>
    private readonly object _credentialCleanupRetryGate = new();
    /// <summary>
    /// Claims whose deletion failed and whose failure could not be recorded in the store, keyed by
    /// exact credential reference; capped at 100 by RetainCredentialCleanupClaim.
    /// </summary>
    private readonly Dictionary<string, CredentialCleanupFailure> _retainedCredentialCleanup =
        new(StringComparer.Ordinal);
    /// <summary>
    /// FIFO order of retained references, so each drain retries the oldest retained claims first
    /// and re-enqueues those that still fail at the back.
    /// </summary>
    private readonly Queue<string> _retainedCredentialCleanupOrder = new();
    /// <summary>
    /// One shared preview flight per job id; Lazy keeps the work from starting twice when GetOrAdd
    /// races.
    /// </summary>
    private readonly ConcurrentDictionary<string, Lazy<Task<ContentCentralFilingPreviewSet>>> _boundPreviewFlights =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Test hook invoked after a cleanup claim succeeds and before the credential is deleted.
    /// </summary>
    internal Action<string>? AfterCredentialCleanupClaimForTests { get; set; }

    /// <summary>
    /// Test hook invoked after the credential is deleted and before the store completes the claim.
    /// </summary>
    internal Action<string>? AfterCredentialDeleteForTests { get; set; }

    internal Action? AfterCredentialCleanupShutdownCancellationForTests { get; set; }

    internal int RetainedCredentialCleanupCountForTests
    {
        // Read under the drain gate so the count is never taken while a batch is changing the
        // dictionary.
        get { lock (_credentialCleanupDrainGate) return _retainedCredentialCleanup.Count; }
    }

    /// <summary>The engine's manager, reaching each server through its own Content Central client.</summary>
    internal ContentCentralIntegrationManager(DocumentStore store, IContentCentralCredentialStore credentials)
        : this(store, credentials, (baseUrl, apiKey, timeout) => new ContentCentralClient(baseUrl, apiKey, timeout))
    {
    }

    /// <summary>
    /// Optional values fall back to defaults and are range-checked before any state is assigned.
    /// Construction then queues stale credentials, reloads persisted failed claims and runs a first
    /// drain.
    /// </summary>
    internal ContentCentralIntegrationManager(
        DocumentStore store,
        IContentCentralCredentialStore credentials,
        Func<string, string, TimeSpan, ContentCentralClient> clientFactory,
        TimeSpan? boundPreviewDeadline = null,
        int boundPreviewParallelism = 4,
        TimeSpan? connectionDeadline = null,
        TimeSpan? proposalDeadline = null,
        TimeSpan? applyDeadline = null,
        TimeSpan? applyDispatchLease = null,
        Func<DateTimeOffset>? utcNow = null,
        TimeSpan? credentialCleanupRetryDelay = null)
    {
        var resolvedBoundPreviewDeadline = boundPreviewDeadline ??
            DefaultBoundPreviewDeadline;
        var resolvedConnectionDeadline = connectionDeadline ?? DefaultConnectionDeadline;
        var resolvedProposalDeadline = proposalDeadline ?? DefaultProposalDeadline;
        var resolvedApplyDeadline = applyDeadline ?? DefaultApplyDeadline;
        // The dispatch lease defaults to the Apply deadline plus 30 seconds; for example, a
        // 5-minute deadline gives a 5.5-minute lease, which passes the check below.
        var resolvedApplyDispatchLease = applyDispatchLease ??
            resolvedApplyDeadline + TimeSpan.FromSeconds(30);
        var resolvedCredentialCleanupRetryDelay = credentialCleanupRetryDelay ??
            DefaultCredentialCleanupRetryDelay;
        if (resolvedBoundPreviewDeadline <= TimeSpan.Zero ||
            resolvedBoundPreviewDeadline >= TimeSpan.FromSeconds(120))
        {
            throw new ArgumentOutOfRangeException(
                nameof(boundPreviewDeadline),
                "The bound filing-preview deadline must be positive and stay below the desktop request deadline.");
        }
        if (resolvedConnectionDeadline <= TimeSpan.Zero ||
            resolvedConnectionDeadline >= TimeSpan.FromSeconds(60))
        {
            throw new ArgumentOutOfRangeException(
                nameof(connectionDeadline),
                "The Content Central connection deadline must be positive and stay below the desktop request deadline.");
        }
        if (resolvedProposalDeadline <= TimeSpan.Zero ||
            resolvedProposalDeadline >= TimeSpan.FromSeconds(120))
        {
            throw new ArgumentOutOfRangeException(
                nameof(proposalDeadline),
                "The proposal deadline must be positive and stay below the desktop request deadline.");
        }
        if (resolvedApplyDeadline <= TimeSpan.Zero || resolvedApplyDeadline >= TimeSpan.FromMinutes(10))
            throw new ArgumentOutOfRangeException(nameof(applyDeadline), "The Apply deadline must be positive and stay below the desktop request deadline.");
        // The lease must be strictly longer than the Apply deadline and at most 15 minutes, so an
        // explicit lease equal to the deadline is rejected.
        if (resolvedApplyDispatchLease <= resolvedApplyDeadline ||
            resolvedApplyDispatchLease > TimeSpan.FromMinutes(15))
        {
            throw new ArgumentOutOfRangeException(
                nameof(applyDispatchLease),
                "The Apply dispatch lease must outlive the protected Apply deadline and remain bounded.");
        }
        if (boundPreviewParallelism is < 1 or > 16)
            throw new ArgumentOutOfRangeException(nameof(boundPreviewParallelism));
        if (resolvedCredentialCleanupRetryDelay < TimeSpan.FromMilliseconds(10) ||
            resolvedCredentialCleanupRetryDelay > TimeSpan.FromMinutes(1))
        {
            throw new ArgumentOutOfRangeException(
                nameof(credentialCleanupRetryDelay),
                "The protected credential cleanup retry delay must stay between 10 milliseconds and one minute.");
        }
        _store = store;
        _credentials = credentials;
        _clientFactory = clientFactory;
        _boundPreviewDeadline = resolvedBoundPreviewDeadline;
        _connectionDeadline = resolvedConnectionDeadline;
        _proposalDeadline = resolvedProposalDeadline;
        _applyDeadline = resolvedApplyDeadline;
        _applyDispatchLease = resolvedApplyDispatchLease;
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
        _boundPreviewParallelism = boundPreviewParallelism;
        _credentialCleanupRetryDelay = resolvedCredentialCleanupRetryDelay;
        // Candidates are listed with a cutoff 24 hours before now (from the system clock, not the
        // injected one) and queued for deletion by the drain below.
        foreach (var reference in _credentials.ListCleanupCandidates(DateTimeOffset.UtcNow.Subtract(TimeSpan.FromHours(24))))
        {
            _store.QueueCredentialCleanup(reference);
        }
        // Failed claims persisted by an earlier manager are taken out of the store and kept in
        // memory, so the next drain retries them first.
        var persistedFailures = _store.TakeCredentialCleanupFailuresForManager();
        try
        {
            foreach (var failure in persistedFailures)
            {
                RetainCredentialCleanupClaim(failure.Claim, failure.ErrorCode);
            }
        }
        catch
        {
            _store.RetainCredentialCleanupFailuresForNextManager(persistedFailures);
            throw;
        }
        DrainCredentialCleanup();
    }

    public Task<DestinationConnection> ConnectAsync(ContentCentralConnectionSetup setup, CancellationToken cancellationToken) =>
        WithOperatorFailureAsync(RunWithinDeadlineAsync(
            _connectionDeadline,
            cancellationToken,
            "Content Central did not answer in time. Check the server address and try again.",
            token => ConnectCoreAsync(setup, token),
            false),
            () => ContentCentralFailure.HostOf(setup.BaseUrl),
            cancellationToken);

    private string? HostOfConnection(string connectionId) =>
        ContentCentralFailure.HostOf(_store.GetDestinationConnection(connectionId)?.BaseUrl);

    public Task<DestinationConnection> ReplaceCredentialAsync(
        string connectionId,
        string credentialReference,
        string redactedKeyPrefix,
        CancellationToken cancellationToken) =>
        WithOperatorFailureAsync(RunWithinDeadlineAsync(
            _connectionDeadline,
            cancellationToken,
            "Content Central did not finish checking the replacement key in time. " +
            "The saved key was not changed.",
            token => ReplaceCredentialCoreAsync(
                connectionId,
                credentialReference,
                redactedKeyPrefix,
                token),
            false),
            () => HostOfConnection(connectionId),
            cancellationToken);

    /// <summary>
    /// Validates a replacement key against the server pinned for this connection, then swaps the
    /// stored reference. A failure queues the adopted reference for deletion unless it is the one
    /// the connection already uses.
    /// </summary>
    private async Task<DestinationConnection> ReplaceCredentialCoreAsync(
        string connectionId,
        string credentialReference,
        string redactedKeyPrefix,
        CancellationToken cancellationToken)
    {
        DestinationConnection? connection = null;
        string adopted = credentialReference;
        DestinationConnection replaced;
        try
        {
            connection = RequireConnection(connectionId);
            // Connections saved without a remote connection id first establish one, so the pinning
            // check below has an id to compare against.
            if (string.IsNullOrWhiteSpace(connection.RemoteConnectionId))
            {
                connection = await EstablishLegacyConnectionIdentityAsync(
                    connection,
                    cancellationToken);
            }
            adopted = _credentials.AdoptReference(credentialReference, connection.BaseUrl);
            var key = _credentials.Read(adopted, connection.BaseUrl);
            ContentCentralCapabilities capabilities;
            try
            {
                using var client = _clientFactory(
                    connection.BaseUrl,
                    key,
                    TimeSpan.FromSeconds(45));
                capabilities = await client.GetCapabilitiesAsync(cancellationToken);
            }
            finally
            {
                // Drops the local's hold on the key once the capabilities call finishes, whether
                // it succeeded or threw.
                key = string.Empty;
            }

            ValidatePinnedCapabilities(
                capabilities,
                connection.ServerInstanceId,
                connection.RemoteConnectionId);
            // The last cancellation check before the store write, so a cancelled request does not
            // change the saved credential.
            cancellationToken.ThrowIfCancellationRequested();
            replaced = _store.ReplaceDestinationCredential(
                connectionId,
                connection.CredentialReference,
                adopted,
                redactedKeyPrefix,
                capabilities.Connection.Id,
                capabilities.Capabilities,
                DateTimeOffset.UtcNow);
        }
        catch
        {
            // When the connection lookup failed, adopted still holds the caller's reference and is
            // cleaned up. When the new reference equals the one already saved, cleanup is skipped
            // so the working key is not deleted.
            if (connection is null ||
                !adopted.Equals(connection.CredentialReference, StringComparison.Ordinal))
            {
                _store.QueueCredentialCleanup(adopted);
                DrainCredentialCleanup();
            }
            throw;
        }
        // Runs a drain after success too, so cleanup queued by the store replacement is attempted
        // right away.
        DrainCredentialCleanup();
        return replaced;
    }

    public bool RetireUnadoptedCredential(string credentialReference)
    {
        // Accepts only "cred_" followed by 32 lowercase hex digits (5 + 32 = 37 characters). The
        // pattern reads as below '0', or between '9' and 'a', or above 'f', so uppercase hex is
        // rejected.
        if (string.IsNullOrWhiteSpace(credentialReference) ||
            credentialReference.Length != 37 ||
            !credentialReference.StartsWith("cred_", StringComparison.Ordinal) ||
            credentialReference[5..].Any(
                value => value is < '0' or > '9' and < 'a' or > 'f'))
        {
            throw new InvalidDataException("The protected credential reference is invalid.");
        }
        // Returns true whenever the reference is well formed; deletion itself happens in the drain
        // or a later retry.
        _store.QueueCredentialCleanup(credentialReference);
        DrainCredentialCleanup();
        return true;
    }

    public int RemoveConnection(string connectionId)
    {
        // Runs a drain straight after the store removal rather than waiting for the background
        // retry.
        var removed = _store.RemoveDestinationConnection(connectionId);
        DrainCredentialCleanup();
        return removed;
    }

    /// <summary>
    /// Never throws: a batch that leaves work pending, or any exception from it, only logs and
    /// ensures the background retry loop is running.
    /// </summary>
    internal void DrainCredentialCleanup()
    {
        try
        {
            if (DrainCredentialCleanupBatch(CancellationToken.None).Pending)
            {
                EnsureCredentialCleanupRetry();
            }
        }
        catch (Exception failure)
        {
            EngineLog.Write($"Protected credential cleanup was deferred after {EngineLogTerm.Word(failure.GetType().Name)}.");
            EnsureCredentialCleanupRetry();
        }
    }

    /// <summary>
    /// One bounded round under the drain gate. It releases retained claims first, then claims and
    /// deletes new references within the remaining budget. Pending reports whether anything is
    /// still retained or queued, and Progressed whether a credential was deleted.
    /// </summary>
    private CredentialCleanupDrainResult DrainCredentialCleanupBatch(
        CancellationToken cancellationToken)
    {
        lock (_credentialCleanupDrainGate)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var visibleClock = _store.JobOperations?.EnterUpdateActivity();
            // Counted before release so the budget leaves room for retained claims this round. If
            // the batch size is at least 30 and 30 are retained, of which 20 release, the budget
            // is min(100 − 30, 100 − 10) = 70.
            var retainedDrainCount = Math.Min(
                RetainedCredentialCleanupBatchSize,
                _retainedCredentialCleanupOrder.Count);
            ReleaseRetainedCredentialCleanupClaims(
                RetainedCredentialCleanupBatchSize,
                cancellationToken);
            var removedCredential = false;
            var newClaimBudget = Math.Min(
                100 - retainedDrainCount,
                100 - _retainedCredentialCleanup.Count);
            // Always asks the store for at least one reference; a zero budget then skips every
            // item in the loop.
            foreach (var reference in _store.ListCredentialCleanup(Math.Max(1, newClaimBudget)))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (newClaimBudget == 0 ||
                    _retainedCredentialCleanup.ContainsKey(reference))
                {
                    continue;
                }
                var claim = _store.TryClaimCredentialCleanup(reference);
                // A null claim means the reference could not be claimed, so it is left for a later
                // round.
                if (claim is null) continue;
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    AfterCredentialCleanupClaimForTests?.Invoke(reference);
                    _credentials.Delete(reference);
                    AfterCredentialDeleteForTests?.Invoke(reference);
                    if (!_store.CompleteCredentialCleanup(claim))
                        removedCredential = true;
                    else
                        removedCredential = true;
                }
                catch (Exception failure)
                {
                    // The exception type name becomes the error code. The store records it and
                    // releases the claim; if that write also fails, the claim is kept in memory
                    // instead.
                    var errorCode = failure.GetType().Name;
                    if (!TryReleaseCredentialCleanupClaim(claim, errorCode))
                        RetainCredentialCleanupClaim(claim, errorCode);
                }
            }
            cancellationToken.ThrowIfCancellationRequested();
            // Only when nothing is retained does the store get asked whether any reference is
            // still queued.
            var pending = _retainedCredentialCleanup.Count > 0;
            if (!pending)
            {
                cancellationToken.ThrowIfCancellationRequested();
                pending = _store.ListCredentialCleanup(1).Count > 0;
            }
            return new CredentialCleanupDrainResult(pending, removedCredential);
        }
    }

    /// <summary>
    /// Walks at most maximum entries from the front of the order queue. Each one whose failure the
    /// store now records leaves memory; the rest go to the back, so a still-failing entry is tried
    /// once per round.
    /// </summary>
    private void ReleaseRetainedCredentialCleanupClaims(
        int maximum,
        CancellationToken cancellationToken)
    {
        var remainingRetained = Math.Min(
            maximum,
            _retainedCredentialCleanupOrder.Count);
        while (remainingRetained > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var reference = _retainedCredentialCleanupOrder.Dequeue();
            remainingRetained--;
            // Entries no longer in the dictionary are dropped from the queue.
            if (!_retainedCredentialCleanup.TryGetValue(reference, out var failure)) continue;
            if (TryReleaseCredentialCleanupClaim(failure.Claim, failure.ErrorCode))
                _retainedCredentialCleanup.Remove(reference);
            else
                _retainedCredentialCleanupOrder.Enqueue(reference);
        }
    }

    /// <summary>
    /// Returns false instead of throwing, logging only the reference and exception type, so callers
    /// can decide whether to retain the claim.
    /// </summary>
    private bool TryReleaseCredentialCleanupClaim(
        CredentialCleanupClaim claim,
        string errorCode)
    {
        try
        {
            _store.RecordCredentialCleanupFailure(claim, errorCode);
            return true;
        }
        catch (Exception failure)
        {
            EngineLog.Write($"Protected credential cleanup claim release for {EngineLogTerm.Word(claim.CredentialReference)} was deferred after {EngineLogTerm.Word(failure.GetType().Name)}.");
            return false;
        }
    }

    /// <summary>
    /// Idempotent for the same claim, but throws on a conflicting claim for the same reference or
    /// at the 100-entry bound. Error codes are cut to 80 characters.
    /// </summary>
    private void RetainCredentialCleanupClaim(
        CredentialCleanupClaim claim,
        string errorCode)
    {
        if (_retainedCredentialCleanup.TryGetValue(
                claim.CredentialReference,
                out var retained))
        {
            if (retained.Claim != claim)
            {
                throw new InvalidOperationException(
                    "A different exact protected credential cleanup claim is already retained.");
            }
            return;
        }
        if (_retainedCredentialCleanup.Count >= 100)
        {
            throw new InvalidOperationException(
                "The protected credential cleanup claim retention bound was exceeded.");
        }
        var boundedErrorCode = errorCode.Length <= 80 ? errorCode : errorCode[..80];
        _retainedCredentialCleanup.Add(
            claim.CredentialReference,
            new CredentialCleanupFailure(claim, boundedErrorCode));
        _retainedCredentialCleanupOrder.Enqueue(claim.CredentialReference);
    }

    private void EnsureCredentialCleanupRetry()
    {
        lock (_credentialCleanupRetryGate)
        {
            // Reads as disposed, or a task exists and is still running; a completed or missing
            // task lets a new loop start.
            if (Volatile.Read(ref _credentialCleanupDisposed) != 0 ||
                _credentialCleanupRetry is not null &&
                !_credentialCleanupRetry.IsCompleted)
            {
                return;
            }
            _credentialCleanupRetry = RetryCredentialCleanupAsync(
                _credentialCleanupShutdown.Token);
        }
    }

    /// <summary>
    /// Waits, drains, and repeats until nothing is pending or shutdown is requested. After a round
    /// that deleted something, the delay resets to the base; otherwise it doubles up to
    /// MaximumCredentialCleanupRetryDelay, so a 100 ms base gives 200 ms, then 400 ms, and so on.
    /// </summary>
    private async Task RetryCredentialCleanupAsync(CancellationToken cancellationToken)
    {
        var delay = _credentialCleanupRetryDelay;
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                await Task.Delay(
                        delay,
                        cancellationToken)
                    .ConfigureAwait(false);
                CredentialCleanupDrainResult drained;
                try
                {
                    drained = DrainCredentialCleanupBatch(cancellationToken);
                }
                catch (OperationCanceledException)
                    when (cancellationToken.IsCancellationRequested)
                {
                    // Cancellation from shutdown ends the loop. A cancellation not caused by this
                    // token falls to the general handler and counts as a pending round with no
                    // progress.
                    throw;
                }
                catch (Exception failure)
                {
                    EngineLog.Write(
                        $"Protected credential cleanup retry was deferred after {EngineLogTerm.Word(failure.GetType().Name)}.");
                    drained = new CredentialCleanupDrainResult(
                        Pending: true,
                        Progressed: false);
                }
                if (!drained.Pending) break;
                delay = drained.Progressed
                    ? _credentialCleanupRetryDelay
                    : TimeSpan.FromTicks(Math.Min(
                        MaximumCredentialCleanupRetryDelay.Ticks,
                        Math.Max(
                            delay.Ticks,
                            _credentialCleanupRetryDelay.Ticks) * 2));
            }
        }
        catch (OperationCanceledException)
            when (cancellationToken.IsCancellationRequested)
        {
        }
        finally
        {
            // Work queued while this task was still running was turned away by
            // EnsureCredentialCleanupRetry. Clearing the slot and rechecking pending state under
            // the retry gate closes that gap, and the restart happens after the gate is released.
            var restart = false;
            lock (_credentialCleanupRetryGate)
            {
                _credentialCleanupRetry = null;
                if (Volatile.Read(ref _credentialCleanupDisposed) == 0)
                {
                    try
                    {
                        // Lock order is retry gate then drain gate. The drain path calls
                        // EnsureCredentialCleanupRetry only after leaving the drain gate, so the
                        // two paths do not deadlock.
                        lock (_credentialCleanupDrainGate)
                        {
                            restart = _retainedCredentialCleanup.Count > 0 ||
                                _store.ListCredentialCleanup(1).Count > 0;
                        }
                    }
                    catch (Exception failure)
                    {
                        EngineLog.Write(
                            $"Protected credential cleanup retry state was unavailable after {EngineLogTerm.Word(failure.GetType().Name)}.");
                    }
                }
            }
            if (restart) EnsureCredentialCleanupRetry();
        }
    }

    /// <summary>
    /// Requires a non-empty GUID id, a name of at most 50 characters, optional description and
    /// revisions within their limits, and a non-negative type count. When requireRevisions is set,
    /// both revisions must be non-blank.
    /// </summary>
    internal static void ValidateCatalogSummary(
        ContentCentralCatalogSummary? summary,
        bool requireRevisions)
    {
        if (summary is null ||
            !Guid.TryParse(summary.Id, out var catalogId) || catalogId == Guid.Empty ||
            !ContentCentralRemoteText.IsRequired(summary.Name, 50) ||
            !ContentCentralRemoteText.IsOptional(summary.Description, 128) ||
            summary.DocumentTypeCount < 0 ||
            !ContentCentralRemoteText.IsOptional(summary.SchemaRevision, 256) ||
            !ContentCentralRemoteText.IsOptional(summary.FilingRevision, 256) ||
            requireRevisions &&
            (string.IsNullOrWhiteSpace(summary.SchemaRevision) ||
             string.IsNullOrWhiteSpace(summary.FilingRevision)))
        {
            throw new InvalidDataException(
                "Content Central returned an invalid catalog summary.");
        }
    }

    /// <summary>
    /// Kind must be one of four values, and DatePart null or one of four. MaximumCharacters must be
    /// 1–255. A field item needs a non-empty GUID FieldId and a literal item needs Literal; every
    /// other kind must leave both null.
    /// </summary>
    private static void ValidateFilingItem(ContentCentralFilingItem item)
    {
        if (item is null ||
            item.Kind is not ("document-type" or "field" or "literal" or "new-folder") ||
            item.DatePart is not null and not ("none" or "year" or "month" or "day") ||
            item.MaximumCharacters is < 1 or > 255 ||
            item.Literal is not null && !ContentCentralRemoteText.IsSafe(item.Literal, 200) ||
            item.Kind == "field" && (!Guid.TryParse(item.FieldId, out var fieldId) ||
            fieldId == Guid.Empty) ||
            item.Kind != "field" && item.FieldId is not null ||
            item.Kind == "literal" && item.Literal is null ||
            item.Kind != "literal" && item.Literal is not null)
        {
            throw new InvalidDataException(
                "Content Central returned an invalid filing rule.");
        }
    }

    /// <summary>
    /// Accepts exactly one printable character (code 32 or above) that is not one of the characters
    /// Windows forbids in file names.
    /// </summary>
    private static bool ValidReplacement(string value) =>
        value is not null &&
        value.Length == 1 &&
        ContentCentralRemoteText.IsSafe(value, 1) &&
        value[0] >= 32 &&
        "<>:\"/\\|?*".IndexOf(value[0]) < 0;

    /// <summary>
    /// Adopts the caller's reference, fetches and validates capabilities, then saves a new
    /// connection with a fresh "conn_" id and the server's identity.
    /// </summary>
    private async Task<DestinationConnection> ConnectCoreAsync(
        ContentCentralConnectionSetup setup,
        CancellationToken cancellationToken)
    {
        string reference = setup.CredentialReference;
        try
        {
            reference = _credentials.AdoptReference(
                setup.CredentialReference,
                setup.BaseUrl);
            var key = _credentials.Read(reference, setup.BaseUrl);
            ContentCentralCapabilities capabilities;
            try
            {
                using var client = _clientFactory(setup.BaseUrl, key, TimeSpan.FromSeconds(45));
                capabilities = await client.GetCapabilitiesAsync(cancellationToken);
            }
            finally
            {
                key = string.Empty;
            }
            // Both checks run before the cancellation check and the save, so an invalid or
            // cancelled connect saves nothing and falls into the cleanup path below.
            ValidateCapabilities(capabilities);
            ValidatePinnedCapabilities(
                capabilities,
                capabilities.ServerInstanceId,
                capabilities.Connection.Id);
            cancellationToken.ThrowIfCancellationRequested();

            var now = DateTimeOffset.UtcNow;
            var connection = new DestinationConnection(
                $"conn_{Guid.NewGuid():N}",
                "content-central",
                setup.DisplayName.Trim(),
                setup.BaseUrl,
                capabilities.ServerInstanceId,
                capabilities.ProtocolVersion,
                reference,
                setup.RedactedKeyPrefix,
                capabilities.Capabilities,
                now,
                null,
                now,
                now,
                capabilities.Connection.Id,
                null,
                null,
                null);
            return _store.SaveDestinationConnection(connection);
        }
        catch
        {
            // Record the exact reference immediately; process exit during this async gap cannot
            // lose the only cleanup key. If the key was never created, deletion is a safe no-op.
            _store.QueueCredentialCleanup(reference);
            DrainCredentialCleanup();
            throw;
        }
    }

    public Task<ContentCentralCatalogPage> ListCatalogsAsync(
        string connectionId,
        string? query,
        string? cursor,
        CancellationToken cancellationToken) =>
        WithOperatorFailureAsync(RunWithinDeadlineAsync(
            _connectionDeadline,
            cancellationToken,
            "Content Central did not answer in time. Check the connection and try again.",
            token => ListCatalogsCoreAsync(connectionId, query, cursor, token),
            true),
            () => HostOfConnection(connectionId),
            cancellationToken);

    /// <summary>
    /// Checks that the server still matches the saved connection before listing; a missing
    /// connection surfaces as invalid data rather than null.
    /// </summary>
    private async Task<ContentCentralCatalogPage> ListCatalogsCoreAsync(
        string connectionId,
        string? query,
        string? cursor,
        CancellationToken cancellationToken)
    {
        var connection = _store.GetDestinationConnection(connectionId) ??
            throw new InvalidDataException("That Content Central connection no longer exists.");
        var key = _credentials.Read(connection.CredentialReference, connection.BaseUrl);
        try
        {
            using var client = _clientFactory(connection.BaseUrl, key, TimeSpan.FromSeconds(45));
            await RequirePinnedServerAsync(connection, client, cancellationToken);
            return await client.ListCatalogsAsync(query, cursor, cancellationToken);
        }
        finally
        {
            key = string.Empty;
        }
    }

    public Task<ContentCentralCatalogDefinition> GetCatalogAsync(
        string connectionId,
        string catalogId,
        CancellationToken cancellationToken) =>
        WithOperatorFailureAsync(ReadCatalogWithinDeadlineAsync(
            connectionId,
            catalogId,
            cancellationToken),
            () => HostOfConnection(connectionId),
            cancellationToken);

    private Task<ContentCentralCatalogDefinition> ReadCatalogWithinDeadlineAsync(
        string connectionId,
        string catalogId,
        CancellationToken cancellationToken) =>
        RunWithinDeadlineAsync(
            _connectionDeadline,
            cancellationToken,
            "Content Central did not answer in time. Check the connection and try again.",
            token => GetCatalogCoreAsync(connectionId, catalogId, token),
            true);

    /// <summary>
    /// Validates the returned catalog against the limits reported by the pinned server's
    /// capabilities before returning it.
    /// </summary>
    private async Task<ContentCentralCatalogDefinition> GetCatalogCoreAsync(
        string connectionId,
        string catalogId,
        CancellationToken cancellationToken)
    {
        var connection = _store.GetDestinationConnection(connectionId) ??
            throw new InvalidDataException("That Content Central connection no longer exists.");
        var key = _credentials.Read(connection.CredentialReference, connection.BaseUrl);
        try
        {
            using var client = _clientFactory(connection.BaseUrl, key, TimeSpan.FromSeconds(45));
            var capabilities = await RequirePinnedServerAsync(connection, client, cancellationToken);
            var catalog = await client.GetCatalogAsync(catalogId, cancellationToken);
            ValidateCatalogDefinition(catalog, capabilities.Limits);
            return catalog;
        }
        finally
        {
            key = string.Empty;
        }
    }

    /// <summary>
    /// Joins any running preview for the job or starts a new one; only this caller's wait is
    /// cancelled by its token.
    /// </summary>
    public Task<ContentCentralFilingPreviewSet> PreviewBoundCatalogFilingAsync(
        string jobId,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(jobId))
        {
            throw new InvalidDataException("A job is required to preview Content Central filing.");
        }
        cancellationToken.ThrowIfCancellationRequested();
        // Cancellation of one caller must not duplicate equivalent remote work. The protected flight
        // is still capped by its own deadline; the caller waits no longer than its own request token.
        var flight = _boundPreviewFlights.GetOrAdd(
            jobId,
            CreateBoundPreviewFlight);
        // WaitAsync stops this caller's wait when its token fires while the shared task keeps
        // running for others.
        return flight.Value.WaitAsync(cancellationToken);
    }

    /// <summary>
    /// The Lazy captures itself through the closure, so the running flight can later check that the
    /// dictionary still holds this exact instance.
    /// </summary>
    private Lazy<Task<ContentCentralFilingPreviewSet>> CreateBoundPreviewFlight(
        string jobId)
    {
        Lazy<Task<ContentCentralFilingPreviewSet>>? flight = null;
        flight = new Lazy<Task<ContentCentralFilingPreviewSet>>(
            () => RunBoundPreviewFlightAsync(jobId, flight!),
            LazyThreadSafetyMode.ExecutionAndPublication);
        return flight;
    }

    /// <summary>
    /// Runs under its own deadline and not any caller's token, so any cancellation here means the
    /// deadline expired and is reported as a timeout.
    /// </summary>
    private async Task<ContentCentralFilingPreviewSet> RunBoundPreviewFlightAsync(
        string jobId,
        Lazy<Task<ContentCentralFilingPreviewSet>> flight)
    {
        try
        {
            using var deadline = new CancellationTokenSource(_boundPreviewDeadline);
            try
            {
                return await PreviewBoundCatalogFilingCoreAsync(jobId, deadline.Token);
            }
            catch (OperationCanceledException failure)
            {
                throw new TimeoutException(
                    "Content Central did not finish the filing examples in time. Try again.",
                    failure);
            }
        }
        finally
        {
            // Removes the entry only if it is still this flight, so a newer flight for the same
            // job is not dropped; the next call then starts fresh work.
            if (_boundPreviewFlights.TryGetValue(jobId, out var current) &&
                ReferenceEquals(current, flight))
            {
                _boundPreviewFlights.TryRemove(jobId, out _);
            }
        }
    }
}
