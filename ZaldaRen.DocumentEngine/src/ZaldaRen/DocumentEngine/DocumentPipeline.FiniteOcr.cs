/*
 * Prepares OCR capacity for one finite folder group and reads a document's declared fields with a
 * second reader beside the heavy reader. PrepareFiniteOcrAsync registers a linked cancellation
 * source per group so that CancelFiniteOcrReadiness can stop a preparation that is under way. The
 * core method then runs under _finiteOcrGate and chooses one of three routes: Enhanced lanes
 * beside the readers, an exclusive semantic lease with an optional phase pool, or no extra
 * capacity. It publishes the choice into shared fields that later calls for the same group only
 * recheck. ReadMeasuredAsync merges the beside read into the heavy answers through PairReaders,
 * and TryFocusedRecoveryAsync passes rereads through an admission gate.
 */
using System.Diagnostics;

namespace ZaldaRen.DocumentEngine;

// Orchestrates per-document semantic processing and finalization.
internal sealed partial class DocumentPipeline : IDisposable
{
    /// <summary>
    /// Prepares a finite OCR group under the orchestration gate: Enhanced lanes
    /// beside the readers where the card allows it, otherwise an exclusive
    /// semantic lease with a phase pool sized from the measured free memory.
    /// A group already prepared only checks that its decisions still hold.
    /// </summary>
    internal async Task PrepareFiniteOcrAsync(
        string groupId,
        bool enhanced,
        bool preferExclusive,
        bool oneDocument,
        CancellationToken cancellationToken)
    {
        // The id is checked before anything is registered, so the readiness map never holds a
        // blank key.
        ArgumentException.ThrowIfNullOrWhiteSpace(groupId);
        // The group's readiness can be called off while it is prepared (CancelFiniteOcrReadiness).
        using var readiness = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The indexer overwrites any earlier source under the same id, so a cancel for that id
        // reaches the newest preparation.
        _finiteOcrReadiness[groupId] = readiness;
        // Rebinding the parameter makes every wait in the core method observe both the caller's
        // token and a readiness cancel.
        cancellationToken = readiness.Token;
        try
        {
            await PrepareFiniteOcrCoreAsync(groupId, enhanced, preferExclusive, oneDocument, cancellationToken);
        }
        finally
        {
            // The pair overload removes the entry only while the id still maps to this exact
            // source, so a newer call's entry for the same group survives.
            _finiteOcrReadiness.TryRemove(KeyValuePair.Create(groupId, readiness));
        }
    }

    /// <summary>
    /// Keys compare ordinally, so ids that differ only in case are separate groups.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, CancellationTokenSource> _finiteOcrReadiness =
        new(StringComparer.Ordinal);

    /// <summary>Calls off a finite OCR group's preparation while it is under way; whether one was.</summary>
    internal object CancelFiniteOcrReadiness(string groupId)
    {
        var running = _finiteOcrReadiness.TryGetValue(groupId, out var readiness);
        // Cancelling the linked source makes the pending gate wait or pool warm-up in the core
        // method throw OperationCanceledException.
        if (running) readiness!.Cancel();
        // Returns cancelled false when no preparation for that id is registered, for example after
        // it has finished.
        return new { groupId, cancelled = running };
    }

    private async Task PrepareFiniteOcrCoreAsync(
        string groupId,
        bool enhanced,
        bool preferExclusive,
        bool oneDocument,
        CancellationToken cancellationToken)
    {
        // If this wait is cancelled, it throws before the try is entered, so the outer finally
        // never releases a gate that was not taken.
        await _finiteOcrGate.WaitAsync(cancellationToken);
        // The lease and the phase pool stay owned by these locals until they are published.
        // Nulling them after publication keeps the finally from disposing what the fields now
        // hold.
        IDisposable? lease = null;
        ILocalPageReader? phasePool = null;
        var besideReader = false;
        try
        {
            try
            {
                // The group fields outlive a call, so a repeat call for the owning group rebuilds
                // nothing. It only rejects a different group, a recorded handoff failure, or
                // changed decisions.
                if (_finiteOcrGroup is not null)
                {
                    if (_finiteOcrGroup != groupId)
                        throw new InvalidOperationException("Another finite folder selection owns OCR preparation.");
                    // A handoff failure recorded once is rethrown to every later call for that
                    // group.
                    if (_finiteOcrOwnershipFailure is not null)
                        throw _finiteOcrOwnershipFailure;
                    if (FiniteOcrExclusiveCapacity != preferExclusive)
                        throw new InvalidOperationException("The finite folder capacity decision changed.");
                    if (_finiteEnhancedOcr != enhanced)
                        throw new InvalidOperationException("The finite folder OCR profile changed.");
                    return;
                }

                if (enhanced && !_sharedOcr.IsAvailable)
                    throw new InvalidOperationException("The Enhanced OCR runtime is unavailable.");

                // Without local readers there are no lanes or lease to arrange, so only the three
                // decisions are recorded.
                if (!OwnsLocalReaders)
                {
                    _finiteOcrGroup = groupId;
                    _finiteEnhancedOcr = enhanced;
                    FiniteOcrExclusiveCapacity = preferExclusive;
                    return;
                }

                long quiescenceStarted = Stopwatch.GetTimestamp();
                // Lanes beside the readers are tried first; null means no plan fits without
                // stopping a reader.
                ResourceBudget.OcrLanePlan? lanes = enhanced && _sharedOcr.IsAvailable
                    ? EnhancedLanesBesideReaders(oneDocument)
                    : null;
                // This second attempt runs only for Enhanced with exclusive preference and no
                // pinned placement. The callbacks can compact or stop idle shared lanes while the
                // plan is measured, and they yield a completed zero when LocalSharedOcr is null.
                if (lanes is null && enhanced && _sharedOcr.IsAvailable && preferExclusive
                    && OwnsLocalReaders && GraphicsPlacement.PinnedPlacement is null)
                {
                    bool readerOnCard = await ReaderOnCardOnceStartedAsync(cancellationToken);
                    bool? oneCardDisplay = OneCardDisplayActive();
                    (ResourceBudget.OcrLanePlan? plan, int freeMegabytes, bool measured) =
                        await PlanEnhancedLaneBesideOneCardReaderAsync(
                            false,
                            readerOnCard,
                            _freeCardMemory,
                            () => LocalSharedOcr?.CompactIdleLanesAsync() ?? Task.FromResult(0),
                            oneCardDisplay,
                            () => LocalSharedOcr?.StopIdleLanesAsync() ?? Task.FromResult(0));
                    lanes = plan;
                    // These log lines run only when no plan was found, and they tell apart a
                    // measured shortfall, an unread card, and a reader that is not on the card.
                    if (lanes is null && readerOnCard && measured)
                        EngineLog.Write($"Enhanced read takes the card from the reader: {freeMegabytes} MiB free beside it, {ResourceBudget.EnhancedBesideOneCardReaderMegabytes(oneCardDisplay)} MiB needed.");
                    else if (lanes is null && readerOnCard)
                        EngineLog.Write($"Enhanced read takes the card from the reader: the card's free memory was not read.");
                    else if (lanes is null)
                        EngineLog.Write($"Enhanced read takes the card: the reader is not on it now.");
                }

                if (lanes is not null)
                {
                    // The beside flag is published atomically because other code reads it outside
                    // this gate.
                    besideReader = LanesOnReaderCard(lanes);
                    Interlocked.Exchange(ref _finiteBesideReaderOnItsCard, besideReader);
                    // If the semantic reader already holds the finite exclusive state, lanes on
                    // its card are dropped and the lease route is taken instead.
                    if (besideReader && _semantic.FiniteOcrExclusive)
                    {
                        Interlocked.Exchange(ref _finiteBesideReaderOnItsCard, false);
                        besideReader = false;
                        lanes = null;
                    }
                }

                // A lease is requested only with exclusive preference and no lanes; otherwise it
                // stays null.
                lease = preferExclusive && lanes is null
                    ? await _semantic.TryBeginFiniteOcrExclusiveAsync(cancellationToken)
                    : null;
                // Enhanced needs either lanes or a lease. A non-Enhanced group may continue with
                // neither and keep the shared pool.
                if (enhanced && lease is null && lanes is null)
                    throw new InvalidOperationException("Enhanced OCR is waiting for the current reading work to release the graphics card. Retry when that work finishes.");

                EngineLog.Write($"Finite OCR semantic quiescence: {(long)Stopwatch.GetElapsedTime(quiescenceStarted).TotalMilliseconds} ms; exclusive={lease is not null}.");

                // A failed or cancelled warm-up leaves phasePool set, so the finally hands it to
                // ReleaseAbandonedPhasePoolAsync.
                if (lanes is not null)
                {
                    phasePool = EngineHostDefaults.LocalPageReader(
                        ResourceBudget.Detect().ForExclusiveOcrPlan(lanes), "cuda");
                    long warmupStarted = Stopwatch.GetTimestamp();
                    await phasePool.Ready.WaitAsync(cancellationToken);
                    EngineLog.Write($"Finite OCR phase pool warmup: {(long)Stopwatch.GetElapsedTime(warmupStarted).TotalMilliseconds} ms.");
                    EngineLog.Write($"Finite OCR capacity: {lanes.Lanes} Enhanced lane(s) beside the readers on {lanes.LaneCards?.Distinct(StringComparer.OrdinalIgnoreCase).Count() ?? 1} card(s); no reader stopped.");
                }
                else if (lease is not null && _sharedOcr.IsAvailable && LocalSharedOcr is { } shared)
                {
                    long retireStarted = Stopwatch.GetTimestamp();
                    // Shared workers are retired before free memory is read, so the reading is
                    // taken after they are gone.
                    await shared.RetireAllWorkersBeforeSemanticAsync(cancellationToken, false);
                    EngineLog.Write($"Finite OCR shared pool retirement: {(long)Stopwatch.GetElapsedTime(retireStarted).TotalMilliseconds} ms.");

                    (int freeMegabytes, bool measured) = _freeCardMemory();
                    ResourceBudget budget = ResourceBudget.Detect();
                    ResourceBudget.OcrLanePlan? exclusiveLanes =
                        budget.PlanExclusiveOcrLanes(freeMegabytes, measured, enhanced);
                    // Only non-Enhanced plans are widened with lanes on other cards.
                    if (!enhanced && exclusiveLanes is not null)
                        exclusiveLanes = budget.WithOtherCardsLanes(exclusiveLanes);
                    if (enhanced && exclusiveLanes is null)
                        throw new InvalidOperationException("There is not enough free graphics memory for Enhanced OCR. Close other GPU work or choose Selmetec OCR.");

                    // Enhanced always gets its own pool. Non-Enhanced gets one only when the plan
                    // exceeds the shared concurrency: a 6-lane plan against 4 shared lanes builds
                    // a pool, and a 4-lane plan keeps the shared pool.
                    if (exclusiveLanes is not null && (enhanced || exclusiveLanes.Lanes > _sharedOcr.MaxConcurrency))
                    {
                        phasePool = EngineHostDefaults.LocalPageReader(
                            budget.ForExclusiveOcrPlan(exclusiveLanes), enhanced ? "cuda" : null);
                        long warmupStarted = Stopwatch.GetTimestamp();
                        await phasePool.Ready.WaitAsync(cancellationToken);
                        EngineLog.Write($"Finite OCR phase pool warmup: {(long)Stopwatch.GetElapsedTime(warmupStarted).TotalMilliseconds} ms.");
                        EngineLog.Write($"Finite OCR capacity: {exclusiveLanes.Lanes} lanes, {freeMegabytes} MiB measured free before pool start; shared {_sharedOcr.MaxConcurrency} lanes restored at group end.");
                    }
                }

                // All decisions are published together at the end, so an exception earlier leaves
                // the fields as they were.
                _finiteOcr = phasePool;
                _finiteSemanticLease = lease;
                _finiteOcrGroup = groupId;
                _finiteEnhancedOcr = enhanced;
                FiniteOcrExclusiveCapacity = preferExclusive;
                // Holds whatever WhileOperatorWaits returns for the group; it is null when
                // LocalOcr is null.
                _finiteOperatorWait = LocalOcr?.WhileOperatorWaits();
                phasePool = null;
                lease = null;
            }
            catch (FocusedOcrResourceHandoffException exception)
            {
                // On a handoff failure, the group is still marked as owned with the failure
                // recorded. Any lease already taken moves into the field instead of being disposed
                // here, and reading is refused until restart.
                _finiteOcrOwnershipFailure = exception;
                _finiteOcrGroup = groupId;
                _finiteSemanticLease = lease;
                lease = null;
                RefuseReadingUntilRestart(exception);
                throw;
            }
        }
        finally
        {
            try
            {
                // A pool reaches this point only when preparation failed after it started; any
                // lease is handed over with it and released together.
                if (phasePool is not null)
                {
                    ILocalPageReader abandonedPool = phasePool;
                    IDisposable? abandonedLease = lease;
                    phasePool = null;
                    lease = null;
                    await ReleaseAbandonedPhasePoolAsync(abandonedPool, abandonedLease, groupId);
                }

                // An unpublished lease on its own is disposed here.
                lease?.Dispose();
            }
            finally
            {
                // Clears the beside flag when beside lanes were chosen but no pool ended up
                // published.
                if (besideReader && _finiteOcr is null)
                    Volatile.Write(ref _finiteBesideReaderOnItsCard, false);
                _finiteOcrGate.Release();
            }
        }
    }

    /// <summary>
    /// Reads the declared fields by measured choice: Selmetec Extract beside the
    /// heavy reader when the routes choose such a read, the heavy reader alone
    /// when they do not. Selmetec Extract's own failure keeps the heavy reader's
    /// answers and says so once.
    /// </summary>
    private async Task<SemanticExtractionResult> ReadMeasuredAsync(
        FieldReadingRoutes routes,
        IReadOnlyList<PageResult> pages,
        IReadOnlyList<DocumentTypeSchema> types,
        SemanticExtractionResult semantic,
        LayoutReadAhead? ahead,
        SemanticWorkContext context,
        Func<LayoutQaRequest, CancellationToken, Task<LayoutQaResult>> readFields,
        CancellationToken cancellationToken,
        Func<bool> firstFailure)
    {
        // When no route chooses a beside read, any read-ahead is discarded and the heavy answers
        // return unchanged.
        FieldReadingRoutes.BesideHeavy? route = routes.ReadsBesideHeavy(pages, types, semantic);
        if (route is null)
        {
            ahead?.Discard();
            return semantic;
        }

        DocumentTypeSchema schema = route.Schema;
        FieldSchema[] fields = route.Fields;
        // The stage name tells joining a read-ahead apart from reading directly.
        using var stage = DocumentStageClock.Start(
            ahead is null ? "selmetec-extract" : "selmetec-extract-join");
        IReadOnlyList<LayoutFieldReader.Selection> read;
        try
        {
            var model = routes.ModelFor(context, schema.Name);
            // A read-ahead's own task is awaited when one exists; otherwise the fields are read
            // now through readFields.
            var readBesideTask = ahead?.ReadOf(pages, schema, fields, model);
            read = readBesideTask is null
                ? await LayoutReadAhead.ReadAsync(pages, fields, model, readFields, cancellationToken)
                : await readBesideTask;
        }
        catch (Exception exception) when (exception is not OperationCanceledException
            and not OutOfMemoryException)
        {
            // Cancellation and out-of-memory propagate. Any other failure keeps the heavy answers,
            // and firstFailure lets the log line be written only when it returns true.
            if (firstFailure())
                EngineLog.Write($"Selmetec Extract did not read beside the heavy reader ({EngineLogTerm.Kind(exception)}); the heavy reader's answers stand.");
            return semantic;
        }

        (SemanticExtractionResult merged, int chosenHere) = PairReaders(
            fields, semantic, read, routes.LayoutAnswersFor(context, schema.Name));
        if (chosenHere > 0)
            EngineLog.Write($"Measured reader choice: Selmetec Extract answered {chosenHere} of {fields.Length} field(s) the heavy reader also read.");
        return merged;
    }

    /// <summary>
    /// Whether the local reader runs on a card once its start has settled, waiting at most the
    /// warm-up limit; a reader not started by then counts as not on the card.
    /// </summary>
    private async Task<bool> ReaderOnCardOnceStartedAsync(CancellationToken cancellationToken) =>
        await _semantic.WaitForRuntimeAsync(OcrWarmupWaitLimit, cancellationToken) && _semantic.UsesGpu == true;

    /// <summary>
    /// The heavy reader's answers with Selmetec Extract's read in for the fields this job measured
    /// it the better reader of; a field Selmetec Extract left empty keeps the heavy reader's answer.
    /// Counts the fields whose heavy-reader answer the choice replaced.
    /// </summary>
    private static (SemanticExtractionResult Merged, int ChosenHere) PairReaders(
        FieldSchema[] fields,
        SemanticExtractionResult semantic,
        IReadOnlyList<LayoutFieldReader.Selection> read,
        IReadOnlySet<string> layoutAnswers)
    {
        // The answers are copied, so the incoming result's field list is not changed.
        var answers = semantic.Extraction.Fields.ToList();
        var chosen = 0;
        // Only fields this job measured the layout reader better at are eligible for replacement.
        foreach (var field in fields.Where(field => layoutAnswers.Contains(field.Name)))
        {
            // The first selection for the field with a non-blank value wins; a blank or missing
            // selection keeps the heavy answer.
            if (read.FirstOrDefault(selection => selection.Field == field.Name && !string.IsNullOrWhiteSpace(selection.Value)) is not { } selection)
                continue;
            var answer = new SemanticField(field.Name, selection.Value!, selection.Probability, selection.Value);
            var at = answers.FindIndex(candidate => candidate.Name == field.Name);
            // A field the heavy reader did not answer is appended but not counted as chosen.
            if (at < 0)
            {
                answers.Add(answer);
                continue;
            }
            answers[at] = answer;
            chosen++;
        }
        // The original result is returned when nothing was replaced or added. For example, if the
        // heavy reader answered 2 of 3 fields and the layout reader fills the third, chosen stays
        // 0, but the counts differ (3 vs 2), so a new result is built.
        return chosen == 0 && answers.Count == semantic.Extraction.Fields.Count
            ? (semantic, 0)
            : (semantic with { Extraction = semantic.Extraction with { Fields = answers } }, chosen);
    }

    /// <summary>
    /// Recovers the fast reading's fields through focused rereads, each taken
    /// under the admission gate. When a reread ran, the result's elapsed time
    /// covers the fast reading and the recovery together.
    /// </summary>
    private async Task<SemanticExtractionResult> TryFocusedRecoveryAsync(
        IReadOnlyList<PageResult> pages,
        DocumentTypeSchema schema,
        FastExtractionReader.Reading reading,
        Func<FastTableFocusedRecovery.Plan, CancellationToken, Task<IReadOnlyList<FocusedOcrCandidate>>> reread,
        FocusedRecoveryAdmissionGate? admission = null,
        CancellationToken cancellationToken = default)
    {
        // Without an explicit gate, the pipeline's shared FocusedRecoveryAdmission is used.
        admission ??= FocusedRecoveryAdmission;
        long started = Stopwatch.GetTimestamp();
        var attempted = false;
        SemanticExtractionResult result = await FastTableFocusedRecovery.RecoverAsync(
            pages,
            schema,
            reading,
            async (plan, waitingToken) =>
            {
                // Set only when RecoverAsync actually invokes a reread. The waiting token covers
                // the wait for admission, and the reread itself gets the turn token.
                attempted = true;
                return await admission.RunAsync(turnToken => reread(plan, turnToken), waitingToken);
            },
            cancellationToken);
        // With no reread, the recovery's own result, including its elapsed time, is returned as
        // is.
        if (!attempted)
            return result;

        // The elapsed time adds the fast reading to the recovery: 800 ms of fast reading plus 300
        // ms measured here gives 1100 ms.
        return result with
        {
            ElapsedMilliseconds = reading.Result.ElapsedMilliseconds
                + Stopwatch.GetElapsedTime(started).TotalMilliseconds,
        };
    }
}
