/*
 * Serves one JSON request line from start to finish and answers it once, with either a success or
 * an error response. ExecuteLineAsync first parses the line and does the bookkeeping that must
 * happen before any waiting: cancelling page turns, stopping setup attempts and rereads, and
 * beginning pauses. It then queues the request in one lane, takes whichever capacity gates the
 * command needs, and enters the job's operation admission. After that it dispatches on the command
 * string to the store, pipeline, exporter or content-central client, notifies the learners and
 * builds the response. Finally it releases the leases, writes the answer and hands gate release to
 * EngineRestartPolicy.CompleteRequestAsync. ContentCentralTruthExport turns exported descriptor
 * JSON into truth rows for read-content-central-export.
 */
using System.Diagnostics;
using ZaldaRen.CloudSemanticProtocol;
using ZaldaRen.SemanticReader;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Parses, admits and answers every engine request, one branch per <c>Command</c>.
/// </summary>
internal sealed partial class EngineRequestRouter
{
    /// <summary>Serves one request line: parse, admit, dispatch and answer.</summary>
    /// <param name="line">The request line as read off the wire.</param>
    /// <param name="requestLines">Where the request's acceptance, progress and answer lines go.</param>
    /// <param name="requestCancellation">Signalled when the caller of this request goes away.</param>
    /// <param name="requestAnswer">An optional private answer sink; when present the shared response gate is not used.</param>
    internal async Task ExecuteLineAsync(string line, TextWriter requestLines, CancellationToken requestCancellation, Func<EngineResponse, Task>? requestAnswer)
    {
        // With a private answer sink, a fresh lock object is used, so this request's answer is not
        // serialized against other requests through the router's shared gate. Without a sink,
        // every answer goes through the one shared gate.
        var responseGate = requestAnswer is not null ? new object() : this.responseGate;
        // This timestamp is the zero point for the elapsed milliseconds in Trace, for the
        // slow-request report and for the delete-job budget, which is six minutes minus the time
        // elapsed since the line was read.
        var traceStarted = Stopwatch.GetTimestamp();
        bool traceSelected = false;
        // These stage timestamps stay 0 when the request fails before reaching the stage.
        // WriteSlowRequest runs only on the success path, where the dispatch has set all three.
        long capacityAcquired = 0L;
        long processingStarted = 0L;
        long processingEnded = 0L;
        // These defaults are what the catch block reports when the line never parses. The error
        // response then carries "unknown" as its id, and the failure log carries "unparsed" as its
        // command.
        var category = "unknown";
        var traceCommand = "unparsed";
        string? traceJobId = null;
        // This is a count rather than a flag because the filing-advisor path can take every worker
        // slot and every reader slot one at a time. Release must return exactly as many as were
        // actually taken.
        int heldWorkerSlots = 0;
        bool holdsLearningApplyGate = false;
        bool holdsRollingPreparationGate = false;
        bool holdsJobSetupFileGate = false;
        int heldSemanticReaderSlots = 0;
        bool holdsAdvisorGate = false;
        // Each lease or handle below stays null unless its branch took it. The finally block and
        // the completion callback act only on the non-null ones, so a failure at any point
        // releases just what was held.
        GraphicsPlacement.ReasonerCardLease? reasonerCard = null;
        JobOperationAdmission.OperationLease? operation = null;
        SetupAttemptCancellation.Lease? setupAttempt = null;
        PageTurnOwnership.Owner? ownedPageTurn = null;
        IDisposable? maintenance = null;
        JobOperationAdmission.DeletionLease? deletion = null;
        // This becomes true only after the delete-job dispatch returns without throwing. The
        // deletion lease is then finished with that outcome.
        bool deletionCompleted = false;
        bool pauseRequested = false;
        // This is set when a pause for the job arrived between the snapshot of its pause count and
        // the end of admission. Dispatch then runs against an already-cancelled token, so scoped
        // intake stops instead of writing into a paused job.
        bool pageTurnScopeStale = false;
        JobOperationAdmission.PendingPause? pause = null;
        RereadCancellation? reread = null;
        bool stoppedRereadCompletedEarlier = false;
        // A null value means no resume was attempted, either because the command was not
        // resume-job-work or because JobId was blank. The resume-job-work branch refuses in that
        // case.
        bool? resumed = null;
        EngineResponse? response = null;
        // This is set in the catch block only when EngineRestartPolicy classifies the error as
        // needing process replacement. It is then handed to CompleteRequestAsync together with the
        // answer writer and exitProcess.
        Exception? terminateAfterResourceHandoffFailure = null;
        // The in-flight count is incremented before the outer try and decremented in the last
        // finally. Every path, including a parse failure, therefore leaves it balanced.
        Interlocked.Increment(ref activity.RequestsInFlight);
        // This stays null until requestsInFlight.Begin has run, so End is called only for requests
        // that were actually registered.
        string? inFlightId = null;
        try
        {
            // Malformed JSON throws JsonException, and the catch block logs its position. A line
            // holding just the JSON null literal deserializes to null and is refused here as
            // empty.
            EngineRequest request = JsonSerializer.Deserialize<EngineRequest>(line, json)
                ?? throw new InvalidDataException("Request is empty.");
            // These are copied immediately so that a failure in the page-turn handling or in
            // Restore is still reported under the request's own id and command.
            category = request.Id;
            traceCommand = request.Command;
            traceJobId = request.JobId;
            // A cancel for a page-turn operation acts at once, before any lane or gate wait. It
            // can therefore reach a turn that is still working. The turn is looked up by Query, or
            // "" when Query is null, within the request's scope, and nothing happens when none is
            // found.
            if (request.Command == "page-turn-operation" && request.Answer == "cancel")
                pageTurns.Find(request.Query ?? "", PageTurnOwnership.Scope.Of(request))?.Cancel();
            // Turn ownership is accepted only on turn-page. Registering it gives an owner whose
            // token takes precedence as the work token and which is finished in the outer finally.
            if (request.OwnedPageTurn)
            {
                if (request.Command != "turn-page")
                    throw new InvalidDataException("Only a page turn accepts turn ownership.");
                ownedPageTurn = pageTurns.Register(request, requestCancellation);
            }

            // Restore can return a different request. That is why the id, command and job id are
            // read again below, this time normalizing a blank JobId to null.
            request = PageOcrDetail.Restore(request, json);
            // A linked source exists only for suggest-filing-plan; it is null for every other
            // command. It bounds the advisor's gate wait, card wait, slot waits and the advisor
            // call by both the caller and a time limit.
            using var filingAdvisorAdmission = request.Command == "suggest-filing-plan"
                ? CancellationTokenSource.CreateLinkedTokenSource(requestCancellation)
                : null;
            // The time limit is computed by FilingAdvisorClient.HostLimit from its session timeout
            // and a scale derived from the pipeline's reasoner. The source cancels itself when
            // that limit passes.
            filingAdvisorAdmission?.CancelAfter(FilingAdvisorClient.HostLimit(
                FilingAdvisorClient.SessionTimeout,
                FilingAdvisorClient.HostTimeScale(pipeline.Reasoner)));
            category = request.Id;
            traceCommand = request.Command;
            traceJobId = string.IsNullOrWhiteSpace(request.JobId) ? null : request.JobId;
            // Only the commands listed here get per-stage Trace lines. Every other command leaves
            // traceSelected false, so its Trace calls write nothing.
            switch (traceCommand)
            {
                case "batch-document":
                case "prepare-pages":
                case "latest-batch":
                case "reextract-prepared-document":
                case "withdraw-field-confirmation":
                case "reclassify-prepared-document":
                case "interpret-field":
                case "save-document-correction":
                case "save-document-corrections":
                case "withdraw-row-confirmation":
                case "save-boundary-mutation":
                case "withdraw-type-confirmation":
                case "apply-learning-to-waiting-work":
                    traceSelected = true;
                    break;
                default:
                    traceSelected = false;
                    break;
            }
            Trace(request.Id, "received");
            // Cancel before the maintenance wait: the first requested stop must interrupt
            // work already in flight, not be discarded while the admission gate drains.
            if (request.Command == "stop-setup-attempt")
            {
                // The stop runs before the maintenance entry and any wait, so it interrupts an
                // attempt already working. Missing owner or attempt ids are passed as "".
                setupAttempts.Stop(request.WorkOwnerJobId ?? "", request.SetupAttemptId ?? "");
            }
            else if (request.SetupAttemptId != null)
            {
                // A job-owned setup file parse is one attempt: that revision's setup
                // reset and the import both ride this admission and die with it.
                if (request.Command is "process" or "continue-bootstrap" && request.JobId == null &&
                    request.WorkOperationId?.StartsWith("folder-analysis:", StringComparison.Ordinal) == true)
                    setupAttempt = setupAttempts.Register(request.WorkOwnerJobId ?? "", request.SetupAttemptId);
                else
                    throw new InvalidDataException("Only provisional setup analysis accepts a setup attempt identity.");
            }
            // The linked source is built only when the request's own token can be cancelled and a
            // setup attempt exists. Work then stops on either signal. When the request token
            // cannot be cancelled, the attempt's token is used directly instead.
            CancellationTokenSource? workAdmission = requestCancellation.CanBeCanceled &&
                setupAttempt != null
                ? CancellationTokenSource.CreateLinkedTokenSource(
                    setupAttempt.Token,
                    requestCancellation)
                : null;
            // This inner try exists so that the linked admission source is disposed however the
            // rest of the request ends.
            try
            {
            // The work token is chosen in precedence order. For example, an owned turn-page uses
            // the owner's token, and a folder-analysis process with a cancellable caller uses the
            // linked source. Plain requests fall back to requestCancellation.
            var workToken = ownedPageTurn?.Token ?? workAdmission?.Token ?? setupAttempt?.Token ??
                requestCancellation;
            // Scoped intake is append-to-batch, or process carrying an AcquisitionId. Only these
            // compare the job's pause count before and after admission.
            var scopedIntake = request.Command == "append-to-batch" ||
                (request.Command == "process" &&
                    !string.IsNullOrWhiteSpace(request.AcquisitionId));
            var pageTurnJobId = scopedIntake ? EngineRequestAdmission.ResolveJobId(request) : null;
            // The job's pause count is snapshotted before any wait and stays 0 when there is no
            // scoped job. After admission, ResumeWork and PausedSince compare against it to tell
            // whether a pause landed while this request was queued.
            var maintenanceScopeRevision = !string.IsNullOrWhiteSpace(pageTurnJobId)
                ? jobOperations.PauseCount(pageTurnJobId)
                : 0L;
            if (request.Command == "pause-job-work" &&
                !string.IsNullOrWhiteSpace(request.JobId))
            {
                // The pause begins before the wait, and any reread of the job is stopped, so
                // running work sees the pause even while this request queues. The pause-job-work
                // branch answers with pause.Cancel(), and the outer finally calls Cancel on it
                // again on every path.
                pause = jobOperations.BeginPause(request.JobId);
                rereadStops.Stop(request.JobId);
            }
            if (request.Command == "reprocess-reviewed" &&
                !string.IsNullOrWhiteSpace(request.JobId)) reread = rereadStops.Register(request.JobId);
            if (request.Command == "stop-reread" &&
                !string.IsNullOrWhiteSpace(request.JobId)) stoppedRereadCompletedEarlier =
                    rereadStops.Stop(request.JobId);
            if (request.Command == "resume-job-work" &&
                !string.IsNullOrWhiteSpace(request.JobId))
            {
                // Resume is attempted only when the job is paused, using its current pause count.
                // A job that is not paused yields false without calling ResumeWork.
                resumed = jobOperations.IsPaused(request.JobId) &&
                    jobOperations.ResumeWork(
                        request.JobId,
                        jobOperations.PauseCount(request.JobId));
            }
            // While folder preparation capacity is active, a command that would interrupt optional
            // background learning is refused with a busy answer. prepare-pages, begin-finite-ocr
            // and end-finite-ocr are exempt. When the capacity is not exclusive, process and
            // append-to-batch are also exempt with rolling preparation on, and tune-layout-reader
            // is exempt too. For example, with exclusive capacity, process is refused.
            if (pipeline.IsFolderPreparationCapacityActive &&
                request.Command is not "prepare-pages" and
                    not "begin-finite-ocr" and
                    not "end-finite-ocr" &&
                !(RollingPreparationOn && !pipeline.FiniteOcrExclusiveCapacity &&
                    request.Command is "process" or "append-to-batch") &&
                (pipeline.FiniteOcrExclusiveCapacity || request.Command != "tune-layout-reader") &&
                EngineRequestAdmission.InterruptsOptionalBackgroundLearning(request.Command))
            {
                // The refusal is thrown before the maintenance entry, the lane yield and in-flight
                // registration. The catch block turns it into an error answer and holds nothing.
                throw new EngineBusyRefusalException();
            }
            if (request.Command is not "prepare-update" and not "cancel-prepared-update" &&
                !EngineRequestAdmission.NeverHoldsAnUpdate(request.Command))
                maintenance = jobOperations.EnterUpdateActivity();
            // Operator writes always count as operator activity. Interactive reads count only when
            // ParallelismTuner.ReadMayBeAPerson agrees. Either case stamps the time of the last
            // operator request and cancels the parallelism tuner, when one is present.
            if (EngineInteractiveReadLane.AdmitsOperatorWrite(request.Command) ||
                EngineInteractiveReadLane.Admits(request.Command) && ParallelismTuner.ReadMayBeAPerson())
            {
                Volatile.Write(ref activity.LastOperatorRequestTicks,
                    DateTime.UtcNow.Ticks);
                parallelismTuner?.Cancel();
            }
            // Exactly one lane is awaited, checked in this order: interactive read, operator
            // write, control, then quick read. A command admitted by several checks takes the
            // first. The quick lane is used only when TryYield hands out a slot; otherwise a plain
            // Task.Yield is awaited.
            if (EngineInteractiveReadLane.Admits(request.Command))
            {
                await interactiveReads.Yield();
            }
            else if (EngineInteractiveReadLane.AdmitsOperatorWrite(request.Command))
            {
                await operatorWrites.Yield();
            }
            else if (EngineInteractiveReadLane.AdmitsControl(request.Command))
            {
                await controlCalls.Yield();
            }
            else if (EngineInteractiveReadLane.AdmitsQuickRead(request.Command) &&
                quickReads.TryYield(out var quickRead))
            {
                await quickRead;
            }
            else
            {
                await Task.Yield();
            }
            Trace(request.Id, "resumed");
            // Commands that interrupt optional background learning are counted as foreground
            // runtime operations for the rest of the request. The flag makes the outer finally
            // decrement the count exactly once.
            pauseRequested = EngineRequestAdmission.InterruptsOptionalBackgroundLearning(request.Command);
            if (pauseRequested) Interlocked.Increment(ref activity.ForegroundRuntimeOperations);
            // When the request asks for it, the accepted line is written before any capacity wait.
            // The caller therefore learns of acceptance even if the wait is long.
            if (request.AcknowledgeBeforeWork is true)
                await WriteAcceptedAsync(request.Id, requestLines);
            inFlightId = request.Id;
            // The request is registered with its id, command and job id. The Stage calls below
            // then show which wait it is in for requests-in-flight queries.
            requestsInFlight.Begin(request.Id, request.Command, request.JobId);
            // This optional callback, when set, is awaited with the request just before any
            // capacity is sought.
            if (BeforeCapacityForTests is { } capacityHook) await capacityHook(request);
            if (request.Command.Equals("suggest-filing-plan", StringComparison.Ordinal))
            {
                // The advisor gate is taken with the advisor's time-limited token. The flag is set
                // right after, so the gate is released even when taking the reasoner card fails.
                await filingAdvisorGate.WaitAsync(filingAdvisorAdmission!.Token);
                holdsAdvisorGate = true;
                reasonerCard = await pipeline.TakeReasonerCardAsync(9216, filingAdvisorAdmission.Token);
            }
            // When no reasoner card was obtained, the advisor takes every worker slot and every
            // reader slot one at a time, then unloads the semantic runtime. Each counter rises per
            // slot, so a wait cancelled after 2 of 4 worker slots releases exactly 2. When a card
            // was obtained, the command falls through to the ordinary gate checks below.
            if (request.Command.Equals("suggest-filing-plan", StringComparison.Ordinal) && reasonerCard is null &&
                filingAdvisorAdmission is not null)
            {
                for (var slot = 0; slot < workerSlotCount; slot++)
                {
                    await requestGate.WaitAsync(filingAdvisorAdmission.Token);
                    heldWorkerSlots++;
                }
                for (var slot = 0; slot < semanticReaderSlotCount; slot++)
                {
                    await semanticReaderGate.WaitAsync(filingAdvisorAdmission.Token);
                    heldSemanticReaderSlots++;
                }
                pipeline.UnloadSemanticRuntime();
            }
            else if (EngineRequestAdmission.RequiresSemanticReaderSlot(request.Command))
            {
                requestsInFlight.Stage(request.Id, "waiting-for-reader-slot");
                await semanticReaderGate.WaitAsync(workToken);
                heldSemanticReaderSlots = 1;
            }
            else if (EngineRequestAdmission.RequiresLearningApplySlot(request.Command))
            {
                requestsInFlight.Stage(request.Id, "waiting-for-learning-slot");
                await learningApplyGate.WaitAsync(workToken);
                holdsLearningApplyGate = true;
            }
            else if (RollingPreparationOn &&
                request.Command.Equals("prepare-pages", StringComparison.Ordinal))
            {
                await rollingPreparationGate.WaitAsync(workToken);
                holdsRollingPreparationGate = true;
            }
            else if (EngineRequestAdmission.RequiresJobSetupFileSlot(request.Command))
            {
                await jobSetupFileGate.WaitAsync(workToken);
                holdsJobSetupFileGate = true;
            }
            else if (EngineRequestAdmission.RequiresWorkerSlot(request.Command))
            {
                requestsInFlight.Stage(request.Id, "waiting-for-worker-slot");
                await requestGate.WaitAsync(workToken);
                heldWorkerSlots = 1;
            }
            // The stage is recorded before the capacity timestamp, and the token is checked after
            // it. A cancellation that raced the last gate wait therefore ends the request here
            // instead of entering job admission.
            requestsInFlight.Stage(request.Id, "waiting-for-job-admission");
            Trace(request.Id, "capacity-acquired");
            capacityAcquired = Stopwatch.GetTimestamp();
            workToken.ThrowIfCancellationRequested();
            if (request.Command.Equals("delete-job", StringComparison.Ordinal) &&
                !string.IsNullOrWhiteSpace(request.JobId))
            {
                // delete-job does not take the ordinary job operation. It begins a deletion and
                // waits up to five minutes, or until cancellation, for the job's existing holders
                // to finish. The lease is finished in the outer finally with deletionCompleted.
                deletion = jobOperations.BeginDelete(request.JobId);
                try
                {
                    await deletion.Ready.WaitAsync(TimeSpan.FromMinutes(5), workToken);
                }
                catch (TimeoutException)
                {
                    // Saying which holders were present turns a timeout into a diagnosis.
                    LogDeletionWaitHolders(jobOperations, request.JobId);
                    // The holders are logged first, and the timeout becomes an
                    // InvalidOperationException with an operator-facing message. The catch block
                    // answers with that message.
                    throw new InvalidOperationException(
                        "Work already running for this job did not finish, so the job was not deleted. " +
                        "Try again after that work settles.");
                }
            }
            else if (EngineRequestAdmission.RequiresJobOperation(request.Command))
            {
                // When a command's job id does not resolve and the command is one that looks up
                // its job through an export, the stored export's snapshot supplies the job id. If
                // still no id is found, the request proceeds with no job operation.
                var operationJobId = EngineRequestAdmission.ResolveJobId(request);
                if (string.IsNullOrWhiteSpace(operationJobId) &&
                    EngineRequestAdmission.RequiresExportJobLookup(request.Command) &&
                    !string.IsNullOrWhiteSpace(request.ExportId))
                {
                    operationJobId = store.GetStoredExport(request.ExportId)?.Snapshot.JobId;
                }
                if (!string.IsNullOrWhiteSpace(operationJobId))
                {
                    // Reacquiring applies only when this scoped intake is for the same job whose
                    // pause count was snapshotted. ResumeWork with the old count returns false
                    // when a pause landed in between, and the request is then marked stale.
                    var reacquireAfterPage =
                        scopedIntake && operationJobId == pageTurnJobId;
                    if (reacquireAfterPage &&
                        !jobOperations.ResumeWork(operationJobId, maintenanceScopeRevision))
                        pageTurnScopeStale = true;
                    // Admission is per job. Whether the work counts as foreground is decided by
                    // the command, and the wait honours workToken. The returned lease supplies the
                    // StopToken used for dispatch and is disposed in the outer finally.
                    var admission = jobOperations.EnterAsync(
                        operationJobId,
                        EngineRequestAdmission.CountsAsForegroundWork(request.Command),
                        workToken,
                        caller: request.Command);
                    // This is read before awaiting. True means another holder had the job, so this
                    // request actually waited.
                    bool waitingForHolder = !admission.IsCompleted;
                    operation = await admission;
                    // A pause that began during the admission wait also marks the scope stale, so
                    // dispatch gets a cancelled token instead of working on a paused job.
                    if (reacquireAfterPage &&
                        jobOperations.PausedSince(
                        operationJobId,
                        maintenanceScopeRevision))
                        pageTurnScopeStale = true;
                    // An operator write that had to wait for a holder queues again in the operator
                    // lane before dispatch.
                    if (waitingForHolder &&
                        EngineInteractiveReadLane.AdmitsOperatorWrite(request.Command))
                        await operatorWrites.Yield();
                }
            }
            workToken.ThrowIfCancellationRequested();
            // Progress from the work is sent as progress lines tagged with the request id. The
            // stream is disposed in its own finally, whether dispatch succeeds or throws.
            var progressStream = ProgressStream.Begin(progress =>
                SendProgress(request.Id, progress, json));
            try
            {
            var report = new Action<PipelineProgress>(progressStream.Report);
            Trace(request.Id, "dispatch-start");
            processingStarted = Stopwatch.GetTimestamp();
            // The request is enriched with the job's stored boundary lessons and learned shape
            // cuts before any branch reads it. Branches therefore see those values, not only what
            // the caller sent.
            request = WithStoredBoundaryLessons(request);
            request = WithLearnedShapeCuts(request);
            // A stale scope yields an already-cancelled token. Otherwise the job operation's stop
            // token is used, or None when no operation was taken.
            var ready = pageTurnScopeStale
                ? new CancellationToken(true)
                : operation?.StopToken ?? CancellationToken.None;
            // This combined token stops on the request's work token or the job's stop token.
            // append-to-batch and acquisition-scoped process use it, while most other branches
            // pass requestCancellation.
            using var work = CancellationTokenSource.CreateLinkedTokenSource(workToken, ready);
            // A stale scope throws here before any branch runs. The catch block then treats it as
            // a stopped request rather than a logged failure.
            if (pageTurnScopeStale)
                work.Token.ThrowIfCancellationRequested();
            // The job's date settings are applied for the duration of dispatch, using the job id
            // resolved from the enriched request and the job's date order and time zone when the
            // request carries a job. The using statement disposes them after dispatch.
            using var jobDates = store.JobDates(
                EngineRequestAdmission.ResolveJobId(request),
                request.Job?.DateOrder,
                request.Job?.TimeZoneId);
            requestsInFlight.Stage(request.Id, "working");
            // GuardMutation sees the final request before any branch can change stored data.
            pageTurns.GuardMutation(request);
            object? result;
                // Each branch first refuses incomplete input with an InvalidDataException, which
                // is answered as a refusal and not logged as a failure. It then assigns result,
                // the payload of the success answer.
                switch (request.Command)
                {
                    case "support-database-snapshot":
                        result = await SupportSnapshot().RunAsync(dataRoot, request.Query);
                        break;
                    case "support-database-snapshot-stop":
                        result = new { stopping = SupportSnapshot().Stop() };
                        break;
                    case "parallelism-profile":
                        result = ParallelismDiagnostics.Describe(parallelismTuner);
                        break;
                    case "retune-parallelism":
                        result = ParallelismDiagnostics.Retune(parallelismTuner);
                        break;
                    case "graphics-placement":
                        result = GraphicsPlacementDiagnostics.Describe(request.Query);
                        break;
                    case "release-cards":
                        result = await pipeline.ReleaseCardsAsync(requestCancellation);
                        break;
                    case "classify-lab-header-groups":
                        // The lab commands take a file path in Query. The file is read and
                        // deserialized into the branch's input type, and a deserialized null is
                        // refused. A blank path is refused before any file access.
                        if (string.IsNullOrWhiteSpace(request.Query)) throw new InvalidDataException("Header rows are empty.");
                        result = await pipeline.ClassifyLabHeaderGroupsAsync(
                            JsonSerializer.Deserialize<string[][]>(
                                File.ReadAllText(request.Query), json) ??
                                throw new InvalidDataException("Header groups are empty."),
                            requestCancellation);
                        break;
                    case "classify-lab-document-list":
                        if (string.IsNullOrWhiteSpace(request.Query)) throw new InvalidDataException("Header rows are empty.");
                        result = await pipeline.ClassifyLabDocumentListAsync(
                            JsonSerializer.Deserialize<string[]>(
                                File.ReadAllText(request.Query), json) ??
                                throw new InvalidDataException("Document headers are empty."),
                            requestCancellation);
                        break;
                    case "discover-lab-document-type-vocabulary":
                        if (string.IsNullOrWhiteSpace(request.Query)) throw new InvalidDataException("Header rows are empty.");
                        result = await pipeline.DiscoverLabDocumentTypeVocabularyAsync(
                            JsonSerializer.Deserialize<string[]>(
                                File.ReadAllText(request.Query), json) ??
                                throw new InvalidDataException("Document headers are empty."),
                            requestCancellation);
                        break;
                    case "classify-lab-header-groups-detailed":
                        if (string.IsNullOrWhiteSpace(request.Query)) throw new InvalidDataException("Header rows are empty.");
                        result = await pipeline.ClassifyLabHeaderGroupsDetailedAsync(
                            JsonSerializer.Deserialize<string[][]>(
                                File.ReadAllText(request.Query), json) ??
                                throw new InvalidDataException("Header groups are empty."),
                            requestCancellation);
                        break;
                    case "discover-lab-document-type-vocabulary-batches":
                        if (string.IsNullOrWhiteSpace(request.Query)) throw new InvalidDataException("Header rows are empty.");
                        result = await pipeline.DiscoverLabDocumentTypeVocabularyBatchesAsync(
                            JsonSerializer.Deserialize<string[][]>(
                                File.ReadAllText(request.Query), json) ??
                                throw new InvalidDataException("Document batches are empty."),
                            requestCancellation);
                        break;
                    case "consolidate-lab-document-type-vocabulary":
                        if (string.IsNullOrWhiteSpace(request.Query)) throw new InvalidDataException("Candidates are empty.");
                        result = await pipeline.ConsolidateLabDocumentTypeVocabularyAsync(
                            JsonSerializer.Deserialize<LabDocumentTypeCandidate[]>(
                                File.ReadAllText(request.Query), json) ??
                                throw new InvalidDataException("Document-type candidates are empty."),
                            requestCancellation);
                        break;
                    case "classify-lab-known-or-new-type":
                        if (string.IsNullOrWhiteSpace(request.Query)) throw new InvalidDataException("Classification input is empty.");
                        result = await pipeline.ClassifyLabKnownOrNewTypeAsync(
                            JsonSerializer.Deserialize<LabKnownOrNewTypeRequest>(
                                File.ReadAllText(request.Query), json) ??
                                throw new InvalidDataException("Known-or-new classification input is empty."),
                            requestCancellation);
                        break;
                    case "count-lab-tokens":
                        if (string.IsNullOrWhiteSpace(request.Query)) throw new InvalidDataException("Count input is empty.");
                        result = await pipeline.CountLabTokensAsync(
                            JsonSerializer.Deserialize<string[]>(
                                File.ReadAllText(request.Query), json) ??
                                throw new InvalidDataException("Token-counting input is empty.")
                            , requestCancellation);
                        break;
                    case "discover-lab-useful-fields":
                        if (string.IsNullOrWhiteSpace(request.Query)) throw new InvalidDataException("Useful-field input is empty.");
                        result = await pipeline.DiscoverLabUsefulFieldsAsync(
                            JsonSerializer.Deserialize<LabUsefulFieldDiscoveryRequest>(
                                File.ReadAllText(request.Query), json) ??
                                throw new InvalidDataException("Useful-field discovery input is empty.")
                            , requestCancellation);
                        break;
                    case "extract-lab-batched-scalars":
                        if (string.IsNullOrWhiteSpace(request.Query)) throw new InvalidDataException("Extraction input is empty.");
                        result = await pipeline.ExtractLabBatchedScalarsAsync(
                            JsonSerializer.Deserialize<LabBatchedScalarExtractionRequest>(
                                File.ReadAllText(request.Query), json) ??
                                throw new InvalidDataException("Batched scalar extraction input is empty.")
                            , requestCancellation);
                        break;
                    case "extract-lab-parallel-scalars":
                        if (string.IsNullOrWhiteSpace(request.Query)) throw new InvalidDataException("Extraction input is empty.");
                        result = await pipeline.ExtractLabParallelScalarsAsync(
                            JsonSerializer.Deserialize<LabParallelScalarExtractionRequest>(
                                File.ReadAllText(request.Query), json) ??
                                throw new InvalidDataException("Parallel scalar extraction input is empty.")
                            , requestCancellation);
                        break;
                    case "extract-lab-parallel-line-items":
                        if (string.IsNullOrWhiteSpace(request.Query)) throw new InvalidDataException("Extraction input is empty.");
                        result = await pipeline.ExtractLabParallelLineItemsAsync(
                            JsonSerializer.Deserialize<LabParallelLineItemExtractionRequest>(
                                File.ReadAllText(request.Query), json) ??
                                throw new InvalidDataException("Parallel line-item extraction input is empty.")
                            , requestCancellation);
                        break;
                    case "discover-lab-field-candidates":
                        if (string.IsNullOrWhiteSpace(request.Query)) throw new InvalidDataException("Useful-field input is empty.");
                        result = await pipeline.DiscoverLabFieldCandidatesAsync(
                            JsonSerializer.Deserialize<LabUsefulFieldDiscoveryRequest>(
                                File.ReadAllText(request.Query), json) ??
                                throw new InvalidDataException("Field-candidate discovery input is empty.")
                            , requestCancellation);
                        break;
                    case "curate-lab-useful-fields":
                        if (string.IsNullOrWhiteSpace(request.Query)) throw new InvalidDataException("Useful-field input is empty.");
                        result = await pipeline.CurateLabUsefulFieldsAsync(
                            JsonSerializer.Deserialize<LabUsefulFieldCurationRequest>(
                                File.ReadAllText(request.Query), json) ??
                                throw new InvalidDataException("Useful-field curation input is empty.")
                            , requestCancellation);
                        break;
                    case "reconcile-lab-useful-fields":
                        if (string.IsNullOrWhiteSpace(request.Query)) throw new InvalidDataException("Useful-field input is empty.");
                        result = await pipeline.ReconcileLabUsefulFieldsAsync(
                            JsonSerializer.Deserialize<LabUsefulFieldReconciliationRequest>(
                                File.ReadAllText(request.Query), json) ??
                                throw new InvalidDataException("Useful-field reconciliation input is empty.")
                            , requestCancellation);
                        break;
                    case "workstation-health":
                        // workstation-health, rasterize-page, tune-layout-reader and the
                        // legacy-import commands are all delegated to OperatorMachineAsync, which
                        // receives the progress reporter and the request's own cancellation.
                        result = await OperatorMachineAsync(request, report, requestCancellation);
                        break;
                    case "retry-speed-boost":
                        // The speed-boost retry counts as operator-asked unless the request only
                        // observes health.
                        result = await pipeline.RetrySpeedBoostAsync(
                            requestCancellation,
                            operatorAsked: !request.HealthObserveOnly);
                        break;
                    case "prepare-performance-test":
                        result = await pipeline.PreparePerformanceTestAsync(
                            request.ExtractionPreference,
                            requestCancellation);
                        break;
                    case "rasterize-page":
                        // Rasterizing needs at least one file and a non-blank Query. Both are
                        // checked before delegation.
                        if (request.Files is not { Length: > 0 } ||
                            string.IsNullOrWhiteSpace(request.Query))
                            throw new InvalidDataException("No input was given.");
                        result = await OperatorMachineAsync(request, report, requestCancellation);
                        break;
                    case "set-helpers":
                        // Idempotent replace: an unset field is an empty set.
                        result = pipeline.SetHelpers(
                            request.Helpers ?? [],
                            request.OwnerAppVersion);
                        break;
                    case "list-jobs":
                        result = store.ListJobs();
                        break;
                    case "save-job":
                        if (request.Job is null) throw new InvalidDataException("No job was supplied.");
                        result = SaveJobForProcessing(request.Job);
                        break;
                    case "reset-learning":
                        if (string.IsNullOrWhiteSpace(request.JobId) || request.LearningReset is null)
                            throw new InvalidDataException("No job or reset scope was supplied.");
                        result = store.ResetLearning(request.JobId, request.LearningReset);
                        break;
                    case "set-calibration":
                        // CalibrationOn is a nullable switch. Its value is taken only when
                        // present, and an absent switch is refused like an absent job.
                        if (string.IsNullOrWhiteSpace(request.JobId) || request.CalibrationOn is not { } on)
                            throw new InvalidDataException("No job or calibration switch was supplied.");
                        result = store.SetCalibration(request.JobId, on);
                        break;
                    case "document-type-removal-impact":
                        if (string.IsNullOrWhiteSpace(request.JobId) ||
                            string.IsNullOrWhiteSpace(request.DocumentTypeId))
                            throw new InvalidDataException("No job or document type was supplied.");
                        result = store.PreviewDocumentTypeRemoval(request.JobId, request.DocumentTypeId);
                        break;
                    case "remove-document-type":
                        if (string.IsNullOrWhiteSpace(request.JobId) ||
                            request.DocumentTypeRemoval is null)
                            throw new InvalidDataException("No job or removal plan was supplied.");
                        result = store.RemoveDocumentType(request.JobId, request.DocumentTypeRemoval);
                        break;
                    case "rename-layout":
                        if (string.IsNullOrWhiteSpace(request.JobId) || request.LayoutName is null)
                            throw new InvalidDataException("No job or layout was supplied.");
                        result = store.RenameLayout(request.JobId, request.LayoutName);
                        break;
                    case "withdraw-field-confirmation":
                        // A withdrawal must carry the field value the caller expects, along with
                        // the field id and schema version. The store receives all three to compare
                        // against current state.
                        if (string.IsNullOrWhiteSpace(request.JobId) || string.IsNullOrWhiteSpace(request.BatchId) ||
                            string.IsNullOrWhiteSpace(request.DocumentId) ||
                            request.FieldConfirmationWithdrawal is not { ExpectedField: not null } withdrawal)
                            throw new InvalidDataException("No field proof was supplied.");
                        result = store.WithdrawFieldConfirmation(request.JobId, request.BatchId,
                            request.DocumentId, withdrawal.FieldId, withdrawal.ExpectedField,
                            withdrawal.ExpectedSchemaVersion);
                        break;
                    case "undo-field-edit":
                        // Undoing a field edit needs the expected field value and a non-blank
                        // field name in addition to job, batch and document.
                        if (string.IsNullOrWhiteSpace(request.JobId) || string.IsNullOrWhiteSpace(request.BatchId) ||
                            string.IsNullOrWhiteSpace(request.DocumentId) ||
                            request.FieldEditUndo is not { ExpectedField: not null } undo ||
                            string.IsNullOrWhiteSpace(undo.FieldName))
                            throw new InvalidDataException("No field, expected value or field name was supplied.");
                        result = store.UndoFieldEdit(request.JobId, request.BatchId, request.DocumentId,
                            undo.FieldName, undo.ExpectedField);
                        break;
                    case "find-document-table":
                        // Exactly one document type is accepted. It is passed as the schema, with
                        // the requested table region, to FindTableCommand.RunAsync.
                        if (string.IsNullOrWhiteSpace(request.JobId) || string.IsNullOrWhiteSpace(request.BatchId) ||
                            string.IsNullOrWhiteSpace(request.DocumentId) ||
                            request.DocumentTypes is not { Count: 1 })
                            throw new InvalidDataException("No job, batch, document or one type was supplied.");
                        result = await FindTableCommand.RunAsync(store, pipeline, request.JobId, request.BatchId,
                            request.DocumentId, request.DocumentTypes[0], request.TableRegion, requestCancellation, true);
                        break;
                    case "withdraw-row-confirmation":
                        if (string.IsNullOrWhiteSpace(request.JobId) || string.IsNullOrWhiteSpace(request.BatchId) ||
                            request.RowConfirmationWithdrawal is not { ExpectedDocument: not null } rowWithdrawal)
                            throw new InvalidDataException("No row proof was supplied.");
                        result = store.WithdrawRowConfirmation(request.JobId, request.BatchId,
                            rowWithdrawal.ExpectedDocument, rowWithdrawal.RowNumber, rowWithdrawal.ExpectedSchemaVersion);
                        break;
                    case "withdraw-type-confirmation":
                        if (string.IsNullOrWhiteSpace(request.JobId) || string.IsNullOrWhiteSpace(request.BatchId) ||
                            request.TypeConfirmationWithdrawal is not { ExpectedDocument: not null } typeWithdrawal)
                            throw new InvalidDataException("No type proof was supplied.");
                        result = store.WithdrawTypeConfirmation(request.JobId, request.BatchId,
                            typeWithdrawal.ExpectedDocument, typeWithdrawal.ExpectedSchemaVersion);
                        break;
                    case "recover-moved-confirmations":
                        if (string.IsNullOrWhiteSpace(request.JobId) || request.MovedConfirmations is not { } movedPlan)
                            throw new InvalidDataException("No move proof was supplied.");
                        result = store.RecoverMovedConfirmations(request.JobId, movedPlan.OldRoot, movedPlan.Apply);
                        break;
                    case "retire-document-truth":
                        if (string.IsNullOrWhiteSpace(request.JobId) || request.DocumentTruthRetirement is null)
                            throw new InvalidDataException("No document truth proof was supplied.");
                        result = store.RetireDocumentTruth(request.JobId, request.DocumentTruthRetirement);
                        break;
                    case "delete-documents":
                        if (string.IsNullOrWhiteSpace(request.JobId) || string.IsNullOrWhiteSpace(request.BatchId) ||
                            request.DocumentIds is not { Length: > 0 })
                            throw new InvalidDataException("No documents to delete were supplied.");
                        result = store.DeleteDocuments(request.JobId, request.BatchId, request.DocumentIds);
                        break;
                    case "restore-documents":
                        if (string.IsNullOrWhiteSpace(request.JobId) || string.IsNullOrWhiteSpace(request.BatchId) ||
                            request.DocumentIds is not { Length: > 0 })
                            throw new InvalidDataException("No documents to restore were supplied.");
                        result = store.RestoreDocuments(request.JobId, request.BatchId, request.DocumentIds);
                        break;
                    case "mark-training-documents":
                        if (string.IsNullOrWhiteSpace(request.JobId) || string.IsNullOrWhiteSpace(request.BatchId) ||
                            request.Training is not { } training)
                            throw new InvalidDataException("No training document selection or decision was supplied.");
                        result = store.MarkTrainingDocuments(request.JobId, request.BatchId, request.DocumentIds, training,
                            request.TrainingSourcePaths, true);
                        break;
                    case "deleted-documents":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No deleted-documents library was named.");
                        // The deleted-documents library pages from offset 0, 50 at a time, unless
                        // the request says otherwise. It can be filtered by DeletedBy.
                        result = store.ListDeletedDocuments(request.JobId, request.Offset ?? 0,
                            request.Limit ?? 50, request.DeletedBy);
                        break;
                    case "junk-shape-scorecard":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        result = store.MeasureJunkShapes(request.JobId);
                        break;
                    case "type-evidence-scorecard":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        result = store.MeasureTypeEvidence(request.JobId);
                        break;
                    case "own-name-scorecard":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        result = store.MeasureOwnNames(request.JobId);
                        break;
                    case "list-on-page-scorecard":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        result = store.MeasureListOnPage(request.JobId);
                        break;
                    case "export-settings":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        result = store.GetExportSettings(request.JobId);
                        break;
                    case "export-capabilities":
                        // The export capability answer reports only whether PDF/A validation is
                        // available.
                        result = new { pdfaAvailable = PdfAValidator.IsAvailable };
                        break;
                    case "destination-connections":
                        result = store.ListDestinationConnections();
                        break;
                    case "connect-content-central":
                        if (request.ContentCentralConnection is null)
                            throw new InvalidDataException("No ContentCentral connection was supplied.");
                        result = await contentCentral.ConnectAsync(
                            request.ContentCentralConnection,
                            requestCancellation);
                        break;
                    case "retire-unadopted-content-central-credential":
                        if (string.IsNullOrWhiteSpace(request.CredentialReference))
                            throw new InvalidDataException("No credential was supplied.");
                        result = contentCentral.RetireUnadoptedCredential(
                            request.CredentialReference);
                        break;
                    case "recheck-content-central":
                        if (string.IsNullOrWhiteSpace(request.ConnectionId))
                            throw new InvalidDataException("No connection was named.");
                        result = await contentCentral.RecheckConnectionAsync(
                            request.ConnectionId,
                            requestCancellation);
                        break;
                    case "replace-content-central-key":
                        if (string.IsNullOrWhiteSpace(request.ConnectionId) ||
                            request.ContentCentralConnection is null)
                            throw new InvalidDataException("No key replacement was supplied.");
                        // Replacing a key passes the new credential reference and its redacted
                        // prefix from the supplied connection, for the named existing connection.
                        result = await contentCentral.ReplaceCredentialAsync(
                            request.ConnectionId,
                            request.ContentCentralConnection.CredentialReference,
                            request.ContentCentralConnection.RedactedKeyPrefix,
                            requestCancellation);
                        break;
                    case "remove-content-central":
                        if (string.IsNullOrWhiteSpace(request.ConnectionId))
                            throw new InvalidDataException("No connection was named.");
                        result = contentCentral.RemoveConnection(request.ConnectionId);
                        break;
                    case "content-central-catalogs":
                        if (string.IsNullOrWhiteSpace(request.ConnectionId))
                            throw new InvalidDataException("No connection was named.");
                        result = await contentCentral.ListCatalogsAsync(
                            request.ConnectionId,
                            request.Query,
                            request.Cursor,
                            requestCancellation);
                        break;
                    case "content-central-catalog":
                        if (string.IsNullOrWhiteSpace(request.ConnectionId) ||
                            string.IsNullOrWhiteSpace(request.CatalogId))
                            throw new InvalidDataException("No catalog was named.");
                        result = await contentCentral.GetCatalogAsync(
                            request.ConnectionId,
                            request.CatalogId,
                            requestCancellation);
                        break;
                    case "preview-content-central-filing":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        result = await contentCentral.PreviewBoundCatalogFilingAsync(
                            request.JobId,
                            requestCancellation);
                        break;
                    case "create-content-central-job":
                        if (string.IsNullOrWhiteSpace(request.ConnectionId) ||
                            string.IsNullOrWhiteSpace(request.CatalogId) ||
                            string.IsNullOrWhiteSpace(request.JobName))
                            throw new InvalidDataException("No catalog-backed job was named.");
                        // Creating a catalog-backed job also passes any acknowledged bound job id,
                        // which may be null.
                        result = await contentCentral.CreateCatalogBackedJobAsync(
                            request.ConnectionId,
                            request.CatalogId,
                            request.JobName,
                            request.AcknowledgedBoundJobId,
                            requestCancellation);
                        break;
                    case "find-content-central-job":
                        if (string.IsNullOrWhiteSpace(request.ConnectionId) ||
                            string.IsNullOrWhiteSpace(request.CatalogId))
                            throw new InvalidDataException("No remote catalog was named.");
                        result = contentCentral.FindCatalogBackedJob(
                            request.ConnectionId,
                            request.CatalogId);
                        break;
                    case "propose-content-central-binding":
                        if (string.IsNullOrWhiteSpace(request.JobId) ||
                            string.IsNullOrWhiteSpace(request.ConnectionId) ||
                            string.IsNullOrWhiteSpace(request.CatalogId) ||
                            string.IsNullOrWhiteSpace(request.ProposalIntentId))
                            throw new InvalidDataException("No local job and remote catalog were named.");
                        result = await contentCentral.ProposeExistingCatalogBindingAsync(
                            request.JobId,
                            request.ConnectionId,
                            request.CatalogId,
                            request.MappingChoices,
                            request.ProposalIntentId,
                            requestCancellation);
                        break;
                    case "job-destination-binding":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        result = store.GetJobDestinationBinding(request.JobId);
                        break;
                    case "propose-content-central-catalog":
                        if (string.IsNullOrWhiteSpace(request.JobId) ||
                            string.IsNullOrWhiteSpace(request.ConnectionId) ||
                            request.FilingPlan is null ||
                            string.IsNullOrWhiteSpace(request.ProposalIntentId))
                            throw new InvalidDataException("No plan was supplied.");
                        result = await contentCentral.ProposeCatalogForJobAsync(
                            request.JobId,
                            request.ConnectionId,
                            request.FilingPlan,
                            request.ProposalIntentId,
                            requestCancellation);
                        break;
                    case "cancel-content-central-proposal-intent":
                        if (string.IsNullOrWhiteSpace(request.JobId) ||
                            string.IsNullOrWhiteSpace(request.ConnectionId) ||
                            string.IsNullOrWhiteSpace(request.ProposalIntentId))
                            throw new InvalidDataException("No proposal intent was supplied.");
                        result = store.CancelContentCentralProposalIntent(
                            request.JobId,
                            request.ConnectionId,
                            request.ProposalIntentId);
                        break;
                    case "pending-content-central-proposal":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        result = store.GetPendingContentCentralProposal(request.JobId);
                        break;
                    case "content-central-proposal-proof":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        result = store.GetPendingContentCentralProposalProof(request.JobId);
                        break;
                    case "content-central-apply-proof":
                        if (string.IsNullOrWhiteSpace(request.JobId) || string.IsNullOrWhiteSpace(request.ConnectionId) ||
                            string.IsNullOrWhiteSpace(request.PlanId) ||
                            string.IsNullOrWhiteSpace(request.PlanFingerprint) ||
                            string.IsNullOrWhiteSpace(request.IdempotencyKey))
                            throw new InvalidDataException("No apply authority was supplied.");
                        result = store.GetCompletedContentCentralApplyProof(request.JobId,
                            request.ConnectionId, request.PlanId, request.PlanFingerprint, request.IdempotencyKey);
                        break;
                    case "discard-content-central-proposal":
                        if (request.PendingContentCentralProposalDecision is null)
                            throw new InvalidDataException("No proposal was supplied.");
                        result = store.DeletePendingContentCentralProposal(
                            request.PendingContentCentralProposalDecision);
                        break;
                    case "apply-content-central-catalog":
                        if (string.IsNullOrWhiteSpace(request.JobId) ||
                            string.IsNullOrWhiteSpace(request.ConnectionId) ||
                            string.IsNullOrWhiteSpace(request.PlanId) ||
                            string.IsNullOrWhiteSpace(request.PlanFingerprint) ||
                            string.IsNullOrWhiteSpace(request.IdempotencyKey))
                            throw new InvalidDataException("No apply authority was supplied.");
                        result = await contentCentral.ApplyCatalogForJobAsync(
                            request.JobId,
                            request.ConnectionId,
                            request.PlanId,
                            request.PlanFingerprint,
                            request.IdempotencyKey,
                            requestCancellation);
                        break;
                    case "starter-filing-plan":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        result = store.BuildStarterFilingPlan(request.JobId);
                        break;
                    case "suggest-filing-plan":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        // The job must be in the stored list exactly once; Single throws
                        // otherwise. Up to 60 filing examples are passed, and the advisor's
                        // time-limited token governs the call, not the bare request token.
                        result = await filingAdvisor.ProposeAsync(
                            store.ListJobs().Single(job => job.Id == request.JobId),
                            store.FilingAdvisorExamples(request.JobId, 60),
                            filingAdvisorAdmission!.Token,
                            pipeline.Reasoner);
                        break;
                    case "preview-filing-plan":
                        if (string.IsNullOrWhiteSpace(request.JobId) || request.FilingPlan is null)
                            throw new InvalidDataException("No job or plan was supplied.");
                        // The preview samples 12 documents by default. A blank document type id is
                        // passed as null.
                        result = store.PreviewFilingPlan(
                            request.JobId,
                            request.FilingPlan,
                            request.Limit ?? 12,
                            string.IsNullOrWhiteSpace(request.DocumentTypeId)
                                ? null
                                : request.DocumentTypeId);
                        break;
                    case "save-export-settings":
                        if (request.ExportSettings is null)
                            throw new InvalidDataException("No export settings were supplied.");
                        result = store.SaveExportSettings(request.ExportSettings);
                        break;
                    case "save-export-configuration":
                        if (request.ExportSettings is null || request.DestinationBinding is null)
                            throw new InvalidDataException("No export configuration was supplied.");
                        result = store.SaveExportConfiguration(request.ExportSettings, request.DestinationBinding);
                        break;
                    case "assign-exceptions-folder":
                        if (request.ExportSettings?.ExceptionsRoot is not { } exceptionsRoot)
                            throw new InvalidDataException("No folder was supplied.");
                        result = store.AssignDefaultExceptionsFolder(
                            request.ExportSettings.JobId, exceptionsRoot);
                        break;
                    case "preview-export":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        result = store.InspectLocalExportEligibility(request.JobId, "manual",
                            request.DocumentIds);
                        break;
                    case "run-export":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        // The exporter receives the job operation taken during admission, which is
                        // null when none was resolved. This lets the export run under the
                        // admission this request already holds.
                        result = exporter.Run(
                            request.JobId, request.TriggerMode ?? "manual", request.DocumentIds,
                            heldJobOperation: operation);
                        break;
                    case "recover-exports":
                        result = exporter.Recover();
                        break;
                    case "retry-export":
                        if (string.IsNullOrWhiteSpace(request.ExportId))
                            throw new InvalidDataException("No export was named.");
                        result = exporter.RetryExport(request.ExportId,
                            heldJobOperation: operation);
                        break;
                    case "retry-content-central-export":
                        if (string.IsNullOrWhiteSpace(request.ExportId))
                            throw new InvalidDataException("No export was named.");
                        result = exporter.RetryContentCentralExport(request.ExportId,
                            heldJobOperation: operation);
                        break;
                    case "exported-documents":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        result = exporter.ListExportedDocuments(
                            request.JobId, request.Offset ?? 0, request.Limit ?? 40, request.Query,
                            request.ExportDocumentType, request.ExportState,
                            request.ExportedFromUtc, request.ExportedToUtc);
                        break;
                    case "export-document":
                        if (string.IsNullOrWhiteSpace(request.Query))
                            throw new InvalidDataException("No export id was named.");
                        result = store.GetExportDocument(request.Query);
                        break;
                    case "return-export-to-work":
                        if (string.IsNullOrWhiteSpace(request.ExportId))
                            throw new InvalidDataException("No export was named.");
                        result = exporter.ReturnFailedExportToWork(
                            request.ExportId,
                            operation);
                        break;
                    // All cloud-export commands share one handler that receives the whole request.
                    // Which of them it serves is decided inside cloudExports.HandleAsync.
                    case "cloud-export-providers" or
                        "cloud-export-sign-in" or
                        "cloud-export-sign-in-status" or
                        "cloud-export-sign-in-cancel" or
                        "cloud-export-sign-out" or
                        "cloud-export-browse" or
                        "cloud-export-new-folder" or
                        "cloud-export-destination" or
                        "cloud-export-save-destination" or
                        "cloud-export-remove-destination" or
                        "cloud-export-test" or
                        "cloud-export-send-earlier" or
                        "cloud-export-send-unsent" or
                        "cloud-export-retry" or
                        "cloud-export-connect-key" or
                        "cloud-export-fields" or
                        "cloud-export-resend-unconfirmed" or
                        "cloud-export-delivery-paused" or
                        "cloud-export-save-route-destination" or
                        "cloud-export-route-destinations":
                        result = await cloudExports.HandleAsync(request);
                        break;
                    case "cancel-content-central-export":
                        if (string.IsNullOrWhiteSpace(request.ExportId))
                            throw new InvalidDataException("No export was named.");
                        result = exporter.CancelContentCentralExport(request.ExportId, operation);
                        break;
                    case "delete-job":
                        if (string.IsNullOrWhiteSpace(request.JobId) || request.Query is null)
                            throw new InvalidDataException("No job was named.");
                        // Deletion gets whatever remains of six minutes since the line was read.
                        // For example, if the holder wait took two and a half minutes, about three
                        // and a half remain. Query must be present, even if empty.
                        result = await DeleteJobAsync(
                            request.JobId,
                            request.Query,
                            TimeSpan.FromMinutes(6) - Stopwatch.GetElapsedTime(traceStarted));
                        break;
                    case "latest-batch":
                        if (string.IsNullOrWhiteSpace(request.JobId)) throw new InvalidDataException("No job was named.");
                        // The stored projection of the latest batch, capped at 200, is preferred.
                        // When none exists, the full latest batch is projected for the workspace
                        // instead.
                        result = store.GetLatestBatchProjection(request.JobId, 200) ??
                            ProjectForWorkspace(store.GetLatestBatch(request.JobId));
                        break;
                    case "latest-batch-overview":
                        if (string.IsNullOrWhiteSpace(request.JobId)) throw new InvalidDataException("No job was named.");
                        result = store.GetLatestBatchOverview(request.JobId);
                        break;
                    case "job-work-summary":
                        if (string.IsNullOrWhiteSpace(request.JobId)) throw new InvalidDataException("No job was named.");
                        result = store.GetJobWorkSummary(request.JobId);
                        break;
                    case "acquisition-export-state":
                        if (string.IsNullOrWhiteSpace(request.JobId)) throw new InvalidDataException("No job was named.");
                        if (request.AcquisitionIds is not { } acquisitions) throw new InvalidDataException("No acquisitions were named.");
                        result = store.GetAcquisitionExportState(request.JobId, acquisitions);
                        break;
                    case "review-outcomes":
                        if (string.IsNullOrWhiteSpace(request.JobId)) throw new InvalidDataException("No job was named.");
                        result = store.GetReviewOutcomes(request.JobId, DateTimeOffset.UtcNow);
                        break;
                    case "review-week":
                    {
                        if (string.IsNullOrWhiteSpace(request.JobId)) throw new InvalidDataException("No job was named.");
                        // Both window ends are required, the end must be after the start, and the
                        // span may not exceed eight days. For example, a seven-day window passes,
                        // while a nine-day or zero-length window is refused.
                        if (request.WindowFromUtc is not { } reviewWeekFrom || request.WindowUntilUtc is not { } reviewWeekUntil ||
                            reviewWeekUntil <= reviewWeekFrom || reviewWeekUntil - reviewWeekFrom > TimeSpan.FromDays(8))
                            throw new InvalidDataException("No review-week window was supplied.");
                        result = store.GetReviewWeek(request.JobId, reviewWeekFrom, reviewWeekUntil);
                        break;
                    }
                    case "wave-recovery":
                        if (string.IsNullOrWhiteSpace(request.JobId) ||
                            string.IsNullOrWhiteSpace(request.AcquisitionId))
                            throw new InvalidDataException("No wave was named.");
                        result = store.SummarizeWaveJournal(request.JobId, request.AcquisitionId);
                        break;
                    case "batch-document-window":
                        if (string.IsNullOrWhiteSpace(request.JobId) || string.IsNullOrWhiteSpace(request.BatchId))
                            throw new InvalidDataException("No batch was named.");
                        result = store.GetBatchDocumentWindow(request.JobId, request.BatchId, request.Offset ?? 0, request.Limit ?? 40);
                        break;
                    case "ground-truth-documents":
                        if (string.IsNullOrWhiteSpace(request.JobId) || string.IsNullOrWhiteSpace(request.BatchId))
                            throw new InvalidDataException("No batch was named.");
                        result = ReadGroundTruthDocuments(
                            request.JobId,
                            request.BatchId,
                            request.Offset ?? 0,
                            request.Limit ?? 200,
                            request.DocumentIds);
                        break;
                    case "batch-document-index":
                        if (string.IsNullOrWhiteSpace(request.JobId) || string.IsNullOrWhiteSpace(request.BatchId))
                            throw new InvalidDataException("No batch was named.");
                        result = store.GetBatchDocumentIndex(request.JobId, request.BatchId);
                        break;
                    case "batch-document":
                        if (string.IsNullOrWhiteSpace(request.JobId) || string.IsNullOrWhiteSpace(request.BatchId) ||
                            string.IsNullOrWhiteSpace(request.DocumentId))
                            throw new InvalidDataException("No batch or document was named.");
                        // With OCR detail proofs requested, the stored document is passed through
                        // PageOcrDetail.ForReview. Otherwise it is returned as stored.
                        result = request.IncludeOcrDetailProofs
                            ? PageOcrDetail.ForReview(store.GetBatchDocument(request.JobId, request.BatchId, request.DocumentId), json)
                            : store.GetBatchDocument(request.JobId, request.BatchId, request.DocumentId);
                        break;
                    // Cross-document ranked find over the latest batch.
                    case "search-pages":
                        if (string.IsNullOrWhiteSpace(request.JobId) || string.IsNullOrWhiteSpace(request.Query))
                            throw new InvalidDataException("No job or query was given.");
                        // The ranked search defaults to 30 hits over the latest batch, or over
                        // BatchId when one is named.
                        result = store.SearchLatestBatch(request.JobId, request.Query, request.Limit ?? 30,
                            batchId: request.BatchId);
                        break;
                    case "boundary-examples":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        result = store.GetBoundaryExamples(request.JobId, request.Limit ?? 200);
                        break;
                    case "boundary-scorecard":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        result = store.ReplayBoundaryRoute(request.JobId);
                        break;
                    case "document-type-examples":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        result = store.GetDocumentTypeExamples(request.JobId, request.Limit ?? 200);
                        break;
                    case "field-value-examples":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        result = store.GetFieldValueExamples(request.JobId, request.Limit ?? 200);
                        break;
                    case "suggest-document-type":
                        if (string.IsNullOrWhiteSpace(request.JobId) || string.IsNullOrWhiteSpace(request.BatchId) ||
                            string.IsNullOrWhiteSpace(request.Query))
                            throw new InvalidDataException("No correction item was given.");
                        result = store.SuggestDocumentType(request.JobId, request.BatchId, request.Query);
                        break;
                    case "apply-confirmed-type-examples":
                        if (string.IsNullOrWhiteSpace(request.JobId) || string.IsNullOrWhiteSpace(request.BatchId) ||
                            request.DocumentTypes is not { Count: > 0 })
                            throw new InvalidDataException("No confirmed type job was given.");
                        result = await ApplyConfirmedTypeExamplesToStoredBatchAsync(request, requestCancellation);
                        break;
                    case "list-job-suggestions":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        result = ListJobSuggestionsAndUpgradeNames(request.JobId);
                        break;
                    case "learning-scorecard":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        result = store.GetLearningScorecard(request.JobId);
                        break;
                    case "layout-scorecard":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        // With neither override given, the stored layout route replays with a null
                        // tuning. Otherwise the job's stored tuning is copied with each given
                        // override. For example, TableAwareLayoutMarks false selects
                        // LayoutMarks.Shipped and keeps the stored Consolidate.
                        result = store.ReplayLayoutRoute(request.JobId,
                            request.ConsolidateLayouts is null && request.TableAwareLayoutMarks is null
                                ? null
                                : store.LayoutTuningFor(request.JobId) with
                                {
                                    Consolidate = request.ConsolidateLayouts ??
                                        store.LayoutTuningFor(request.JobId).Consolidate,
                                    Marks = request.TableAwareLayoutMarks is null
                                        ? store.LayoutTuningFor(request.JobId).Marks
                                        : request.TableAwareLayoutMarks.Value
                                            ? LayoutMarks.TableAware
                                            : LayoutMarks.Shipped
                                });
                        break;
                    case "teaching-scorecard":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        result = store.ReplayTeachingCurve(request.JobId);
                        break;
                    case "learning-progress":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        result = store.GetLearningProgress(request.JobId);
                        break;
                    case "learning-acceleration":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        // The acceleration figures from the store are passed through
                        // NameNewLayoutsSoon before being answered.
                        result = NameNewLayoutsSoon(request.JobId,
                            store.GetLearningAcceleration(request.JobId));
                        break;
                    case "learning-capability":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        result = store.GetLearningCapability(request.JobId);
                        break;
                    case "wait-layout-catch-up":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        // The wait for layout catch-up is bounded at eight seconds or by the
                        // caller going away.
                        result = await store.WaitForLayoutCatchUpAsync(
                            request.JobId, TimeSpan.FromSeconds(8), requestCancellation);
                        break;
                    case "learning-effort":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        result = store.GetLearningEffort(request.JobId);
                        break;
                    // Recorded speed measurements of past runs for this job.
                    case "job-speed-history":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        result = store.GetJobSpeedHistory(request.JobId);
                        break;
                    case "measure-job-now":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        // Measuring needs at least one document type in addition to the job. The
                        // measurement streams progress through the reporter.
                        if (request.DocumentTypes is not { Count: > 0 })
                            throw new InvalidDataException("No document types were named to measure.");
                        result = await MeasureJobSpeedAsync(request, requestCancellation, report);
                        break;
                    // Accepted and declined suggestions, newest first.
                    case "list-job-suggestion-history":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        result = store.ListJobSuggestionHistory(request.JobId, request.Limit ?? 30);
                        break;
                    // The operator's manual corrections, newest first.
                    case "list-operator-corrections":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        result = store.ListOperatorCorrections(request.JobId, request.Limit ?? 100);
                        break;
                    case "document-type-names":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        result = store.DocumentTypeNames(request.JobId);
                        break;
                    case "review-impact-profile":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        result = store.GetReviewImpactProfile(request.JobId, true);
                        break;
                    case "review-release-preview":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        result = store.PreviewReviewRelease(request.JobId, request.Job,
                            pipeline.AiReviewCapable());
                        break;
                    case "auto-tune-review-bars":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        result = store.AutoTuneReviewBars(request.JobId);
                        break;
                    case "list-held-work-releases":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        result = store.ListHeldWorkReleases(request.JobId, request.Query, request.Limit ?? 20);
                        break;
                    case "note-open-document":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        result = store.NoteOpenForReview(request.JobId, request.DocumentId);
                        break;
                    // Hold a document for the host's reason, by name.
                    case "hold-document":
                        if (string.IsNullOrWhiteSpace(request.JobId) || string.IsNullOrWhiteSpace(request.BatchId) ||
                            string.IsNullOrWhiteSpace(request.DocumentId) || string.IsNullOrWhiteSpace(request.Query))
                            throw new InvalidDataException("No job, document or reason was named.");
                        result = store.HoldDocumentForHost(request.JobId, request.BatchId, request.DocumentId, request.Query);
                        break;
                    case "release-document-hold":
                        if (string.IsNullOrWhiteSpace(request.JobId) || string.IsNullOrWhiteSpace(request.BatchId) ||
                            string.IsNullOrWhiteSpace(request.DocumentId))
                            throw new InvalidDataException("No job or document was named.");
                        result = store.ReleaseHostHold(request.JobId, request.BatchId, request.DocumentId);
                        break;
                    // The named host's currently held documents.
                    case "host-holds":
                        if (string.IsNullOrWhiteSpace(request.Query))
                            throw new InvalidDataException("No host name was given.");
                        result = store.ListHostHolds(request.Query);
                        break;
                    case "reopen-held-work-release":
                        if (string.IsNullOrWhiteSpace(request.JobId) || string.IsNullOrWhiteSpace(request.Query))
                            throw new InvalidDataException("No job or release was named.");
                        result = store.ReopenHeldWorkRelease(request.JobId, request.Query);
                        break;
                    case "list-self-applied-suggestions":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        result = store.ListSelfAppliedSuggestions(request.JobId, request.Limit ?? 5);
                        break;
                    case "evaluate-type-learner":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        result = store.EvaluateTypeLearner(request.JobId);
                        break;
                    case "try-field-instruction":
                        if (string.IsNullOrWhiteSpace(request.JobId) || string.IsNullOrWhiteSpace(request.Query))
                            throw new InvalidDataException("No job, document or instruction text was given.");
                        result = await TryFieldInstructionAsync(request.JobId, request.Query,
                            request.LookupValue, requestCancellation);
                        break;
                    case "read-job-layouts":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        result = store.ReadJobLayouts(request.JobId);
                        break;
                    case "layout-recognition-report":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        result = store.ReportLayoutRecognition(request.JobId);
                        break;
                    case "forget-inherited-layout":
                        if (string.IsNullOrWhiteSpace(request.JobId) ||
                            string.IsNullOrWhiteSpace(request.Query))
                            throw new InvalidDataException("No job or layout signature was given.");
                        result = store.ForgetInheritedLayout(request.JobId, request.Query);
                        break;
                    case "rebuild-layout-index":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        // A full rebuild is requested only when Query equals "full", ignoring
                        // case. Any other Query, or none, asks for the other mode.
                        result = store.RebuildLayoutIndexNow(request.JobId,
                            string.Equals(request.Query, "full", StringComparison.OrdinalIgnoreCase));
                        break;
                    case "read-job-ink-grids":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        result = store.ReadJobInkGrids(request.JobId, request.Limit ?? 0, request.Offset ?? 0);
                        break;
                    case "learn-field-faults":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        result = store.LearnFieldFaults(request.JobId);
                        break;
                    case "learn-sender-rules":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        result = store.LearnSenderRules(request.JobId);
                        break;
                    case "read-job-table-layouts":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        result = store.ReadJobTableLayouts(request.JobId);
                        break;
                    case "read-job-tables":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        result = store.ReadJobTables(request.JobId, request.Query, request.Limit ?? 6,
                            request.DocumentId);
                        break;
                    case "job-accuracy":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        result = store.GetJobAccuracy(request.JobId);
                        break;
                    case "start-learning":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        result = StartLearning(request.JobId, request.LearningMode ?? "manual",
                            request.ExtractionPreference);
                        break;
                    case "learning-status":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        result = store.LearningStatusOf(request.JobId);
                        break;
                    case "learning-run-state":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        result = store.LearningRunStateOf(request.JobId);
                        break;
                    case "learning-confirmation-key":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        result = store.LearningConfirmationKey(request.JobId);
                        break;
                    case "learning-eligibility":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        result = store.GetLearningEligibility(request.JobId, request.BatchId);
                        break;
                    case "teaching-recommendations":
                        if (string.IsNullOrWhiteSpace(request.JobId) || string.IsNullOrWhiteSpace(request.BatchId))
                            throw new InvalidDataException("No batch was named.");
                        // Only the teaching recommendations of the eligibility result are
                        // answered, with null turned into an empty list.
                        result = store.GetLearningEligibility(request.JobId, request.BatchId,
                            recommendationsOnly: true).TeachingRecommendations ?? [];
                        break;
                    case "learning-history":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        result = store.GetLearningSessionHistory(request.JobId, request.Limit ?? 10);
                        break;
                    case "field-rule-decisions":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        result = store.ReadFieldRuleDecisions(request.JobId);
                        break;
                    case "field-page-evidence":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        result = store.ReadFieldPageEvidence(request.JobId);
                        break;
                    case "learning-field-results":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        result = store.GetLearningFieldResults(request.JobId, request.Limit ?? 50);
                        break;
                    case "learning-table-results":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        result = store.GetLearningTableResults(request.JobId, request.Limit ?? 50);
                        break;
                    case "stop-learning":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        result = store.StopLearning(request.JobId, request.Query);
                        break;
                    case "apply-learning-to-waiting-work":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        result = store.ApplyLearningToWaitingWork(request.JobId);
                        break;
                    case "learn-table-rules":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        // The rule learning is forced only when Query is exactly "force". It
                        // considers 20 by default.
                        result = store.LearnTableRules(request.JobId, request.Limit ?? 20,
                            force: request.Query == "force");
                        break;
                    case "table-rules-status":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        // Live phase and counts, plus the bank's own settled verdicts.
                        result = new
                        {
                            progress = tableRuleLearner?.Status(request.JobId),
                            teaching = store.TableRuleStatuses(request.JobId),
                            use = store.TableRuleUse(request.JobId)
                        };
                        break;
                    case "table-rule-try":
                        if (string.IsNullOrWhiteSpace(request.JobId) ||
                            string.IsNullOrWhiteSpace(request.Query))
                            throw new InvalidDataException("No job or rule steps were given.");
                        // Query carries the rule steps as JSON and is deserialized with the
                        // router's options. DocumentId defaults to "".
                        result = store.TryTableRule(request.JobId, request.DocumentId ?? "",
                            JsonSerializer.Deserialize<TableRule>(request.Query, json));
                        break;
                    case "table-rules-replay":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        result = store.ReplayTableRules(request.JobId, request.Limit ?? 25,
                            request.Offset ?? 20);
                        break;
                    case "search-rules":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        result = store.SearchRules(request.JobId, request.Limit ?? 60);
                        break;
                    case "tune-layout-reader":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        result = await OperatorMachineAsync(request, report, requestCancellation);
                        break;
                    case "layout-reader-models":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        result = store.LayoutReaderLearningState(request.JobId);
                        break;
                    case "layout-reader-progress":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        result = store.LayoutReaderProgress(request.JobId);
                        break;
                    case "shape-cuts":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was given.");
                        result = store.ShapeCutVerdicts(request.JobId);
                        break;
                    case "layout-reader-held-back":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        result = store.LayoutReaderSplit(request.JobId);
                        break;
                    case "adopt-pending-layout-reader-models":
                        result = store.AdoptPendingLayoutReaderModels(request.ReaderPacks);
                        break;
                    case "roll-back-layout-reader":
                        if (string.IsNullOrWhiteSpace(request.JobId) || string.IsNullOrWhiteSpace(request.Query))
                            throw new InvalidDataException("No job, reader or layout signature was given.");
                        result = new { rolledBack = store.RollBackLayoutReaderModel(request.JobId, request.Query) };
                        break;
                    case "replay-field-rules":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        // The first file, if any, is passed as an optional input. The fixed 25 and
                        // the default limit of 3 go to the store unchanged.
                        result = store.ReplayFieldRules(request.JobId, 25,
                            request.Query, request.Limit ?? 3, request.Files?.FirstOrDefault());
                        break;
                    case "week-one-field-rules":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        // Only the first given folder is used, with a default limit of 8.
                        if (request.Files is not { Length: > 0 } weekOneFiles)
                            throw new InvalidDataException("No folder was given.");
                        result = store.WeekOneFieldRules(request.JobId, weekOneFiles[0], request.Limit ?? 8);
                        break;
                    case "offline-replay":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        result = store.OfflineReplay(request.JobId, request.Limit ?? 10,
                            request.Offset ?? 20);
                        break;
                    case "ai-review-now":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        // AI review needs the coordinator. When it is null, the exception built by
                        // Missing is thrown and answered as an error. With no Limit, the review is
                        // unbounded at int.MaxValue.
                        var aiCoordinator = aiReviewCoordinator ??
                            throw Missing("AI review");
                        result = await aiCoordinator.ReviewAsync(
                            request.JobId,
                            request.Limit ?? int.MaxValue,
                            requestCancellation);
                        break;
                    case "ai-review-status":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        result = store.AiReviewOutcomeCounts(request.JobId);
                        break;
                    case "repair-accounting-signs":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        result = store.RepairAccountingSigns(request.JobId, true);
                        break;
                    case "revalidate-field-values":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        result = store.RevalidateStoredFieldValues(request.JobId, true);
                        break;
                    case "decide-job-suggestion":
                        if (string.IsNullOrWhiteSpace(request.JobId) ||
                            string.IsNullOrWhiteSpace(request.SuggestionId) ||
                            string.IsNullOrWhiteSpace(request.SuggestionDecision))
                            throw new InvalidDataException("No suggestion decision was given.");
                        // The decision string and any snooze time are forwarded as given. Only
                        // presence of the job, suggestion and decision is checked here.
                        result = store.DecideJobSuggestion(request.JobId, request.SuggestionId,
                            request.SuggestionDecision, request.SnoozedUntil);
                        break;
                    case "apply-job-suggestion":
                        if (string.IsNullOrWhiteSpace(request.JobId) || string.IsNullOrWhiteSpace(request.SuggestionId))
                            throw new InvalidDataException("No suggestion was given.");
                        // A blank Query is passed as null, and DocumentIds and Fields as given,
                        // possibly null.
                        result = store.ApplyJobAdjustment(request.JobId, request.SuggestionId,
                            string.IsNullOrWhiteSpace(request.Query) ? null : request.Query,
                            request.DocumentIds, request.Fields);
                        break;
                    case "undo-job-suggestion":
                        if (string.IsNullOrWhiteSpace(request.JobId) || string.IsNullOrWhiteSpace(request.SuggestionId))
                            throw new InvalidDataException("No suggestion to undo was given.");
                        result = store.UndoJobSuggestion(request.JobId, request.SuggestionId);
                        break;
                    case "batch-has-corrections":
                        if (string.IsNullOrWhiteSpace(request.JobId) || string.IsNullOrWhiteSpace(request.BatchId))
                            throw new InvalidDataException("No batch was named.");
                        result = store.BatchHasCorrections(request.JobId, request.BatchId);
                        break;
                    case "batch-reprocess-impact":
                        if (string.IsNullOrWhiteSpace(request.JobId) || string.IsNullOrWhiteSpace(request.BatchId))
                            throw new InvalidDataException("A job and batch are required.");
                        result = store.GetBatchReprocessImpact(request.JobId, request.BatchId);
                        break;
                    case "dismiss-batch-warning":
                        if (string.IsNullOrWhiteSpace(request.JobId) || string.IsNullOrWhiteSpace(request.BatchId) ||
                            string.IsNullOrWhiteSpace(request.Query))
                            throw new InvalidDataException("A job, batch and warning code are required.");
                        result = store.DismissBatchWarning(request.JobId, request.BatchId, request.Query);
                        break;
                    case "interpret-field":
                        if (request.FieldKind is null || request.Query is null)
                            throw new InvalidDataException("A field kind and a value or phrasing are required.");
                        result = FieldValueInterpreter.Interpret(request.FieldKind, request.Query);
                        break;
                    case "interpret-fields":
                        if (request.FieldValues is null)
                            throw new InvalidDataException("Field values are required.");
                        // Each asked value is interpreted on its own, and the answer is a list in
                        // the same order as the request.
                        result = request.FieldValues
                            .Select(asked => FieldValueInterpreter.Interpret(asked.Kind, asked.Value))
                            .ToList();
                        break;
                    case "same-answer":
                        if (request.Query is null || request.Answer is null)
                            throw new InvalidDataException("Two phrasings are required.");
                        // This compares Query and Answer as two phrasings, optionally for a given
                        // field kind.
                        result = AnswerComparison.SameAnswer(request.Query, request.Answer, request.FieldKind);
                        break;
                    case "import-data-table":
                        if (string.IsNullOrWhiteSpace(request.JobId) || request.Files is not { Length: > 0 } ||
                            string.IsNullOrWhiteSpace(request.DataTableName))
                            throw new InvalidDataException("No job, file or name was given.");
                        result = store.ImportDataTable(request.JobId, request.DataTableName, request.Files[0],
                            request.DataTableId, requestCancellation);
                        break;
                    case "list-data-tables":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        result = store.ListDataTables(request.JobId);
                        break;
                    case "preview-data-table":
                        if (string.IsNullOrWhiteSpace(request.JobId) || string.IsNullOrWhiteSpace(request.DataTableId))
                            throw new InvalidDataException("No job or table was named.");
                        result = store.PreviewDataTable(request.JobId, request.DataTableId,
                            request.Offset ?? 0, request.Limit ?? 50, request.Query);
                        break;
                    case "save-lookup-rule":
                        if (string.IsNullOrWhiteSpace(request.JobId) || request.LookupRule is null)
                            throw new InvalidDataException("No job or no rule was given.");
                        result = store.SaveLookupRule(request.JobId, request.LookupRule);
                        break;
                    case "test-lookup":
                        if (string.IsNullOrWhiteSpace(request.JobId) || request.LookupValue is null ||
                            request.LookupRule is null && string.IsNullOrWhiteSpace(request.LookupRuleId))
                            throw new InvalidDataException("No job, no value, or no rule/id.");
                        result = store.TestLookup(request.JobId, request.LookupRuleId, request.LookupRule,
                            request.LookupValue);
                        break;
                    case "validate-lookup-rule":
                        if (string.IsNullOrWhiteSpace(request.JobId) ||
                            request.LookupRule is null && string.IsNullOrWhiteSpace(request.LookupRuleId))
                            throw new InvalidDataException("No job, no rule, or no rule id.");
                        result = store.ValidateLookupRule(request.JobId, request.LookupRuleId,
                            request.LookupRule, request.SampleSize, request.Seed);
                        break;
                    case "field-can-match-column":
                        if (string.IsNullOrWhiteSpace(request.JobId) || string.IsNullOrWhiteSpace(request.DataTableId) ||
                            string.IsNullOrWhiteSpace(request.Query))
                            throw new InvalidDataException("No job, table or field was given.");
                        result = store.FieldCanMatchColumn(request.JobId, request.DataTableId, request.Query,
                            request.LookupSourceFieldName, request.LookupSourceValues);
                        break;
                    case "measure-recent-readings":
                        if (string.IsNullOrWhiteSpace(request.JobId) || string.IsNullOrWhiteSpace(request.LookupSourceFieldName) ||
                            request.LookupRule is null && string.IsNullOrWhiteSpace(request.LookupRuleId))
                            throw new InvalidDataException("No job, field or rule were given.");
                        result = store.MeasureRecentReadings(request.JobId, request.LookupSourceFieldName,
                            request.LookupRuleId, request.LookupRule, request.SampleSize);
                        break;
                    case "export-job-template":
                        if (string.IsNullOrWhiteSpace(request.JobId) || string.IsNullOrWhiteSpace(request.Query))
                            throw new InvalidDataException("No job or file path was given.");
                        // The answer is a receipt for the written file, not the template itself.
                        result = ExportJobTemplateTo(store, request);
                        break;
                    case "import-job-template":
                        if (request.Files is not { Length: > 0 })
                            throw new InvalidDataException("No template file was given.");
                        result = ImportJobForProcessing(
                            request.Files[0], request.ReaderPacks, request.ImportAs);
                        break;
                    case "apply-truth-rows":
                        if (string.IsNullOrWhiteSpace(request.JobId) || request.Rows is null)
                            throw new InvalidDataException("No job or truth rows were given.");
                        result = store.ApplyTruthRows(
                            request.JobId, request.Origin, request.Rows,
                            request.Training ?? false, forOperator: true);
                        break;
                    case "read-content-central-export":
                        if (string.IsNullOrWhiteSpace(request.JobId) ||
                            request.ContentCentralDescriptors is null && request.Files is not { Length: > 0 })
                            throw new InvalidDataException("No job, descriptors or folder was given.");
                        // The job must exist. When no descriptors are inline, they are read from
                        // the first given folder, which the earlier check guarantees exists in
                        // that case.
                        var contentCentralJob = store.GetJob(request.JobId) ??
                            throw new InvalidDataException("The job was not found.");
                        result = ContentCentralTruthExport.Read(contentCentralJob,
                            request.ContentCentralDescriptors ??
                                ContentCentralTruthExport.FromFolder(request.Files![0]));
                        break;
                    case "convert-legacy-setup":
                        // An inline legacy setup takes precedence. A dump is used only when no
                        // setup is given, and a request with neither is refused.
                        if (request.LegacySetup is not null)
                        {
                            result = LegacySetupConversion.ConvertToSetup(request.LegacySetup, request.OwnerAppVersion);
                            break;
                        }
                        if (request.LegacySetupDump is null)
                            throw new InvalidDataException("No legacy setup was given.");
                        result = LegacySetupConversion.ConvertDump(request.LegacySetupDump,
                            request.LegacySetupJob, request.OwnerAppVersion);
                        break;
                    case "apply-job-template":
                        if (string.IsNullOrWhiteSpace(request.JobId) || request.Files is not { Length: > 0 })
                            throw new InvalidDataException("No job or template file was given.");
                        // The template file is read once for its content, and its path is also
                        // passed to the store along with any reader packs.
                        result = store.ApplyJobTemplate(request.JobId, JobTemplates.ReadFile(request.Files[0]),
                            request.Files[0], request.ReaderPacks);
                        break;
                    case "list-legacy-jobs":
                    case "list-legacy-imports":
                        result = await OperatorMachineAsync(request, report, requestCancellation);
                        break;
                    case "import-legacy-job":
                        if (request.LegacyImport is null)
                            throw new InvalidDataException("No legacy import was given.");
                        result = await OperatorMachineAsync(request, report, requestCancellation);
                        break;
                    case "legacy-import-status":
                    case "analyze-legacy-import":
                    case "pause-legacy-import":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        result = await OperatorMachineAsync(request, report, requestCancellation);
                        break;
                    case "delete-lookup-rule":
                        if (string.IsNullOrWhiteSpace(request.JobId) || string.IsNullOrWhiteSpace(request.LookupRuleId))
                            throw new InvalidDataException("No job or rule was named.");
                        result = store.DeleteLookupRule(request.JobId, request.LookupRuleId);
                        break;
                    case "delete-data-table":
                        if (string.IsNullOrWhiteSpace(request.JobId) || string.IsNullOrWhiteSpace(request.DataTableId))
                            throw new InvalidDataException("No job or table was named.");
                        result = store.DeleteDataTable(request.JobId, request.DataTableId);
                        break;
                    case "rename-data-table":
                        if (string.IsNullOrWhiteSpace(request.JobId) || string.IsNullOrWhiteSpace(request.DataTableId) ||
                            string.IsNullOrWhiteSpace(request.DataTableName))
                            throw new InvalidDataException("No job, table or name was given.");
                        result = store.RenameDataTable(request.JobId, request.DataTableId, request.DataTableName);
                        break;
                    case "save-correction":
                        if (string.IsNullOrWhiteSpace(request.JobId) || request.Batch is null || request.Correction is null)
                            throw new InvalidDataException("No job, batch or correction was given.");
                        result = store.SaveCorrection(request.JobId, request.Batch, request.Correction);
                        break;
                    case "save-document-correction":
                        if (string.IsNullOrWhiteSpace(request.JobId) || string.IsNullOrWhiteSpace(request.BatchId) ||
                            request.Document is null || request.Correction is null)
                            throw new InvalidDataException("No job, batch, document or correction was given.");
                        // The single correction save runs inside ConfirmationRaceRetry.Retrying,
                        // which may call the save more than once.
                        result = ConfirmationRaceRetry.Retrying(() => store.SaveDocumentCorrection(
                            request.JobId, request.BatchId, request.Document, request.Correction));
                        break;
                    case "save-document-corrections":
                        if (string.IsNullOrWhiteSpace(request.JobId) || string.IsNullOrWhiteSpace(request.BatchId) ||
                            request.CorrectionEntries is not { Count: > 0 })
                            throw new InvalidDataException("No job, batch or corrections were given.");
                        result = SaveDocumentCorrectionsRetryingBatchRace(store, request.JobId, request.BatchId,
                            request.CorrectionEntries, request.ExpectedDocuments);
                        break;
                    case "apply-ground-truth-set":
                        // With a job and FinishBatches present, the set's batches are finished,
                        // and BatchId is not needed. Otherwise a single batch is required and the
                        // set is applied to it.
                        if (!string.IsNullOrWhiteSpace(request.JobId) &&
                            request.GroundTruthSet?.FinishBatches is not null)
                        {
                            result = FinishGroundTruthSet(
                                request.JobId,
                                request.GroundTruthSet.FinishBatches);
                        }
                        else
                        {
                            if (string.IsNullOrWhiteSpace(request.JobId) ||
                                string.IsNullOrWhiteSpace(request.BatchId) ||
                                request.GroundTruthSet is null)
                                throw new InvalidDataException("No job, batch or truth set was given.");
                            result = store.ApplyGroundTruthSet(
                                request.JobId,
                                request.BatchId,
                                request.GroundTruthSet);
                        }
                        break;
                    case "save-boundary-mutation":
                        // A boundary mutation needs a position, at least one removed document id,
                        // at least one replacement document and a correction. The expected
                        // documents, possibly null, go to the store for comparison.
                        if (string.IsNullOrWhiteSpace(request.JobId) || string.IsNullOrWhiteSpace(request.BatchId) ||
                            request.Position is not { } position ||
                            request.RemovedDocumentIds is not { Length: > 0 } ||
                            request.Documents is not { Count: > 0 } || request.Correction is null)
                            throw new InvalidDataException("No job, batch, position, documents or decision were given.");
                        result = store.SaveBoundaryMutation(request.JobId, request.BatchId, position,
                            request.RemovedDocumentIds, request.Documents, request.Correction,
                            request.ExpectedDocuments);
                        break;
                    case "boundary-pages-like":
                        if (string.IsNullOrWhiteSpace(request.JobId) || string.IsNullOrWhiteSpace(request.BatchId) ||
                            request.PageNumber is not { } markedPage)
                            throw new InvalidDataException("No job, batch or marked page was given.");
                        result = store.BoundaryPagesLike(request.JobId, request.BatchId, markedPage);
                        break;
                    // Remove one page from a document as one atomic publish.
                    case "remove-page":
                        if (string.IsNullOrWhiteSpace(request.JobId) || string.IsNullOrWhiteSpace(request.BatchId) ||
                            string.IsNullOrWhiteSpace(request.DocumentId) || request.Position is not { } ghostPosition ||
                            request.Correction is null)
                            throw new InvalidDataException("No job, batch, document, page or decision were given.");
                        result = store.RemovePage(request.JobId, request.BatchId, request.DocumentId,
                            ghostPosition, request.Correction);
                        break;
                    // Put one page back into a document as one atomic publish.
                    case "restore-page":
                        if (string.IsNullOrWhiteSpace(request.JobId) || string.IsNullOrWhiteSpace(request.BatchId) ||
                            string.IsNullOrWhiteSpace(request.DocumentId) || request.Pages is not [var restored] ||
                            request.Correction is null)
                            throw new InvalidDataException("No job, batch, document, page or decision were given.");
                        result = store.RestorePage(request.JobId, request.BatchId, request.DocumentId,
                            restored, request.Correction);
                        break;
                    // The operator's own page turn: orientation and identity in one trip,
                    // saved back through the same analysis as a confirmed reading.
                    case "turn-page":
                        if (string.IsNullOrWhiteSpace(request.JobId) || string.IsNullOrWhiteSpace(request.BatchId) ||
                            string.IsNullOrWhiteSpace(request.DocumentId) || request.Position is not { } turnPosition ||
                            request.QuarterTurns is not { } turns)
                            throw new InvalidDataException("No job, batch, document, page or turn were given.");
                        // The turn passes an expected type only when exactly one is given. It is
                        // handed the add-page and confirm-read steps as callbacks, and it runs
                        // under the work token and the turn owner registered at admission, so a
                        // cancel aimed at the owner stops it.
                        result = await OperatorPageTurn.RunAsync(
                            store, request.JobId, request.BatchId, request.DocumentId, turnPosition, turns,
                            request.DocumentTypes is [var expected] ? expected : null,
                            AddPageToBatchAsync,
                            (batch, turnSchema, requireVisibleSheets, turnCancel) => ConfirmReviewedBatchReadAsync(
                                batch, [], requireVisibleSheets, turnCancel, turnSchema, preserveIntendedRouting: true),
                            report, workToken, ownedPageTurn);
                        break;
                    case "source-separation-scorecard":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        result = store.MeasureSourceSeparation(request.JobId);
                        break;
                    case "case-route":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        // Any non-blank Query makes the answer carry the fixed notice text, while
                        // a blank one passes null. The route status itself only reports.
                        result = store.CaseRouteStatusOf(request.JobId,
                            string.IsNullOrWhiteSpace(request.Query) ? null :
                            "Every job learns now: each part of the Learning Engine earns its say on " +
                                "the job's own answers, so there is nothing to set. case-route only reports.");
                        break;
                    case "document-start-pattern":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        // An absent query reads; otherwise it sets the pattern, 'off' clearing it.
                        result = string.IsNullOrWhiteSpace(request.Query)
                            ? store.DocumentStartPatternOf(request.JobId)
                            : store.SetDocumentStartPattern(request.JobId,
                                request.Query == "off" ? null : request.Query);
                        break;
                    case "score-fresh-reads":
                        if (string.IsNullOrWhiteSpace(request.JobId) || string.IsNullOrWhiteSpace(request.Query))
                            throw new InvalidDataException("No job or reference key was named.");
                        result = store.ScoreFreshReads(request.JobId, request.Query);
                        break;
                    case "acceptance-scorecard":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        result = store.GetAcceptanceScorecard(request.JobId);
                        break;
                    case "export-page-text":
                        if (string.IsNullOrWhiteSpace(request.JobId) || string.IsNullOrWhiteSpace(request.Query))
                            throw new InvalidDataException("No job or path was given.");
                        result = store.ExportPageText(request.JobId, request.BatchId, request.Query);
                        break;
                    case "export-truth-disagreements":
                        if (string.IsNullOrWhiteSpace(request.JobId) || string.IsNullOrWhiteSpace(request.Query))
                            throw new InvalidDataException("No job or path was given.");
                        result = store.ExportTruthDisagreements(request.JobId, request.Query);
                        break;
                    case "job-batch-ids":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        result = store.JobBatchIds(request.JobId);
                        break;
                    case "analyze-boundaries":
                        if (request.Batch is null)
                            throw new InvalidDataException("No batch was supplied.");
                        result = await pipeline.AnalyzeBoundariesAsync(
                            request.Batch,
                            request.DocumentTypes ?? [],
                            requestCancellation);
                        break;
                    case "analyze-page-stream":
                        if (request.Pages is not { Count: > 0 })
                            throw new InvalidDataException("No pages were supplied.");
                        result = await pipeline.AnalyzeBoundariesAsync(
                            request.Pages,
                            request.DocumentTypes ?? [],
                            requestCancellation);
                        break;
                    case "recognize-page":
                        if (request.Files is not { Length: > 0 })
                            throw new InvalidDataException("No input was given.");
                        result = await pipeline.RecognizeSinglePageAsync(
                            request.Files[0], request.PageNumber ?? 1,
                            request.WantBarcodes ?? false, requestCancellation);
                        break;
                    case "extract-prepared-document":
                        // extract-prepared-document has three paths. Pages with no types plus
                        // residual discovery input take the residual discovery path. Pages with no
                        // types take discovery. Pages with types are extracted. For example, two
                        // pages with an empty type list and no residual input are discovered.
                        if (request.Pages is { Count: > 0 } &&
                            (request.DocumentTypes is null || request.DocumentTypes.Count == 0) &&
                            request.ResidualDiscovery is not null)
                        {
                            result = await pipeline.DiscoverResidualPreparedDocumentAsync(
                                request.Pages, request.ResidualDiscovery, requestCancellation,
                                SemanticContextFor(request));
                            break;
                        }
                        if (request.Pages is { Count: > 0 } &&
                            (request.DocumentTypes is null || request.DocumentTypes.Count == 0))
                        {
                            result = await pipeline.DiscoverPreparedDocumentAsync(
                                request.Pages, requestCancellation, SemanticContextFor(request));
                            break;
                        }
                        if (request.Pages is not { Count: > 0 })
                            throw new InvalidDataException("No pages were supplied.");
                        result = await pipeline.ExtractPreparedDocumentAsync(
                            request.Pages,
                            request.DocumentTypes ?? [],
                            requestCancellation,
                            SemanticContextFor(request));
                        break;
                    case "reextract-prepared-document":
                        if (request.Document is null)
                            throw new InvalidDataException("No document was supplied.");
                        // Re-extraction needs exactly one type, which becomes the schema. The
                        // store's lookups are supplied through PreparedDocumentCommands.ReadAsync.
                        if (request.DocumentTypes is not [var schema])
                            throw new InvalidDataException("Exactly one document type is required.");
                        result = await PreparedDocumentCommands.ReadAsync(
                            store, request.JobId, lookups => pipeline.ReextractPreparedDocumentAsync(
                                request.Document, schema, requestCancellation, lookups: lookups));
                        break;
                    case "reclassify-prepared-document":
                        if (request.Document is null)
                            throw new InvalidDataException("No document was supplied.");
                        if (request.DocumentTypes is not { Count: > 0 })
                            throw new InvalidDataException("At least one document type is required.");
                        result = await PreparedDocumentCommands.ReadAsync(store, request.JobId,
                            lookups => pipeline.ReclassifyPreparedDocumentAsync(
                                request.Document, request.DocumentTypes, requestCancellation, lookups));
                        break;
                    case "reclassify-boundary-documents":
                        if (string.IsNullOrWhiteSpace(request.JobId) ||
                            string.IsNullOrWhiteSpace(request.BatchId) ||
                            request.DocumentIds is not { Length: > 0 } ||
                            request.DocumentTypes is not { Count: > 0 })
                            throw new InvalidDataException("Reading queue has no selected document or type.");
                        result = await ReclassifyBoundaryDocumentsAsync(
                            request, requestCancellation, forOperator: true);
                        break;
                    case "refresh-batch-schema":
                        if (string.IsNullOrWhiteSpace(request.JobId) ||
                            string.IsNullOrWhiteSpace(request.BatchId) ||
                            request.DocumentTypes is not { Count: > 0 })
                            throw new InvalidDataException("No job, batch or document type was supplied.");
                        result = ProjectForWorkspace(await RefreshBatchSchemaAsync(
                            request, requestCancellation));
                        break;
                    case "classify-prepared-document":
                        if (request.Pages is not { Count: > 0 })
                            throw new InvalidDataException("No pages were supplied.");
                        result = await pipeline.ClassifyPreparedDocumentAsync(
                            request.Pages, request.DocumentTypes ?? [], requestCancellation,
                            SemanticContextFor(request));
                        break;
                    case "begin-finite-ocr":
                        result = await ChangeFiniteOcrCapacityAsync(request, begin: true);
                        break;
                    case "end-finite-ocr":
                        result = await ChangeFiniteOcrCapacityAsync(request, begin: false);
                        break;
                    case "cancel-finite-ocr":
                        // The preparation group id must parse as a GUID. The readiness cancelled
                        // is keyed as the job id, a colon, then that group id.
                        if (!Guid.TryParse(request.PreparationGroupId, out _) ||
                            string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No valid preparation draw was supplied.");
                        result = pipeline.CancelFiniteOcrReadiness(
                            request.JobId + ":" + request.PreparationGroupId);
                        break;
                    case "prepare-pages":
                        // Files with JournalPreparationOnly set take the journalled capture path.
                        // Otherwise files are required and pages are prepared with progress and
                        // semantic context.
                        if (request.Files is { Length: > 0 } &&
                            request.JournalPreparationOnly is true)
                        {
                            result = await PrepareJournalledCaptureAsync(request, report);
                            break;
                        }
                        if (request.Files is not { Length: > 0 })
                            throw new InvalidDataException("At least one file is required.");
                        result = await pipeline.PreparePagesAsync(
                            request.Files, requestCancellation, report,
                            semanticContext: SemanticContextFor(request));
                        break;
                    case "reprocess-reviewed":
                        if (string.IsNullOrWhiteSpace(request.JobId) ||
                            string.IsNullOrWhiteSpace(request.BatchId))
                            throw new InvalidDataException("No job or batch was named.");
                        // The reread token registered at admission lets stop-reread end this
                        // reprocess. Without a registration, None is used.
                        result = ProjectForWorkspace(await ReprocessReviewedAsync(request, requestCancellation, report,
                            reread?.Token ?? CancellationToken.None));
                        break;
                    case "stop-reread":
                        if (string.IsNullOrWhiteSpace(request.JobId))
                            throw new InvalidDataException("No job was named.");
                        result = stoppedRereadCompletedEarlier;
                        break;
                    case "append-to-batch":
                        if (string.IsNullOrWhiteSpace(request.JobId) || request.Files is not { Length: > 0 } ||
                            string.IsNullOrWhiteSpace(request.BatchId))
                            throw new InvalidDataException("No job, batch or file was given.");
                        // Appending uses the combined token, so it stops when the job's operation
                        // is told to stop or the scope went stale during admission.
                        result = await AppendToBatchAsync(
                            request,
                            work.Token, report);
                        break;
                    case "stop-setup-attempt":
                        // Handled during admission so the attempt's stop can interrupt held work.
                        result = true;
                        break;
                    case "pause-job-work":
                        // No pause exists when JobId was blank. Otherwise the answer is the result
                        // of cancelling the pause begun at admission.
                        if (pause is null) throw new InvalidDataException("No pause was requested.");
                        result = pause.Cancel();
                        break;
                    case "resume-job-work":
                        if (resumed is not { } didResume) throw new InvalidDataException("No resume was requested.");
                        result = didResume;
                        break;
                    case "continue-bootstrap":
                        if (request.Batch is null)
                            throw new InvalidDataException("No batch was supplied.");
                        if (request.Files is not { Length: > 0 })
                            throw new InvalidDataException("At least one file is required.");
                        // Continuing bootstrap uses the work token, which is the setup attempt's
                        // when one was registered, so stop-setup-attempt can end it.
                        result = await ContinueBootstrapAsync(request, workToken, report);
                        break;
                    case "process":
                        if (request.Files is not { Length: > 0 })
                            throw new InvalidDataException("At least one file is required.");
                        // One open batch per acquisition: a later wave of the same acquisition
                        // appends to the job's latest batch instead of opening a duplicate.
                        if (!string.IsNullOrWhiteSpace(request.JobId) &&
                            string.IsNullOrWhiteSpace(request.BatchId) &&
                            !string.IsNullOrWhiteSpace(request.AcquisitionId) &&
                            store.GetLatestBatchOverview(request.JobId) is { } processJob &&
                            !(parts.SessionBatches && processJob.DocumentCount >= 500))
                        {
                            result = await AppendToBatchAsync(
                                request with { BatchId = processJob.BatchId },
                                work.Token, report);
                        }
                        else if (!string.IsNullOrWhiteSpace(request.JobId) &&
                                 string.IsNullOrWhiteSpace(request.BatchId) &&
                                 string.IsNullOrWhiteSpace(request.AcquisitionId) &&
                                 store.GetLatestBatchOverview(request.JobId) is { } reviewedJob)
                        {
                            result = ProjectForWorkspace(await ReprocessReviewedAsync(
                                request with { BatchId = reviewedJob.BatchId },
                                requestCancellation, report, CancellationToken.None));
                        }
                        else
                        {
                            // Acquisition-scoped processing runs under the combined token that
                            // includes the job's stop signal. Other processing runs under the work
                            // token alone.
                            var processedResult = await ProcessAndStoreAsync(request,
                                !string.IsNullOrWhiteSpace(request.AcquisitionId)
                                    ? work.Token : workToken, report);
                            result = WorkspaceResponseProjection.ForProcess(request, processedResult);
                        }
                        break;
                    case "page-turn-protocol":
                        // The protocol answer is version 1 and lists the job-scoped writer
                        // commands, with delete-job appended.
                        result = new
                        {
                            version = 1,
                            commands = EngineRequestAdmission.JobScopedWriterCommands.Append("delete-job").ToArray()
                        };
                        break;
                    case "page-turn-operation":
                        result = PageTurnOperation(request);
                        break;
                    case "prepare-update":
                        result = new { prepared = exportScheduler.TryPrepareUpdate(UpdateSequence(request.Query)) };
                        break;
                    case "cancel-prepared-update":
                        result = CancelPreparedUpdate(request.Query);
                        break;
                    case "export-activity":
                        result = new { busy = exportScheduler.IsBusy };
                        break;
                    case "hold-background-learning":
                        var backgroundHold = parts.BackgroundLearningHold ??
                            throw Missing("background learning");
                        // The hold switch accepts only "on" or "off". Any other Query, including
                        // none, is refused after the hold part has been found.
                        result = backgroundHold.Set(request.Query switch
                        {
                            "on" => true,
                            "off" => false,
                            _ => throw new InvalidDataException("hold-background-learning takes \"on\" or \"off\".")
                        });
                        break;
                    case "hold-automatic-reading":
                        var readingHold = parts.AutomaticReadingHold ??
                            throw Missing("automatic reading");
                        result = readingHold.Set(request.Query switch
                        {
                            "on" => true,
                            "off" => false,
                            _ => throw new InvalidDataException("hold-automatic-reading takes \"on\" or \"off\".")
                        });
                        break;
                    case "resume-interrupted-learning":
                        result = new { resumed = ResumeInterruptedLearning() };
                        break;
                    case "reader-memory-plan":
                        result = ReaderMemoryPlan();
                        break;
                    case "page-ledger-pending":
                        // Pending page events are listed up to 400 by default.
                        result = store.ListPendingPageEvents(request.Limit ?? 400);
                        break;
                    case "page-ledger-settle":
                        // Settling takes the given events, or none, the Query as a settle label
                        // defaulting to "", and an optional page budget.
                        result = store.SettlePageEvents(request.PageEvents ?? [], request.Query ?? "",
                            request.PageBudget);
                        break;
                    case "page-ledger-budget":
                        if (request.PageBudget is null)
                            throw new InvalidDataException("No page budget was given.");
                        result = store.SetPageBudget(request.PageBudget);
                        break;
                    case "health":
                        result = pipeline.Health();
                        break;
                    case "requests-in-flight":
                        result = requestsInFlight.Now(request.Id);
                        break;
                    case "wait-ocr-ready":
                        result = await pipeline.WaitForOcrReadyAsync(requestCancellation);
                        break;
                    default:
                        // Any command with no branch is answered as an InvalidDataException naming
                        // it.
                        throw new InvalidDataException($"Unknown command: {request.Command}");
                }

                object? payload = result;
                Trace(request.Id, "dispatch-end");
                processingEnded = Stopwatch.GetTimestamp();
                // Learners are notified only after a successful dispatch. A thrown branch leaves
                // them untouched.
                if (request.Command is "save-document-corrections" or
                    "save-document-correction" or
                    "apply-learning-to-waiting-work" or
                    "save-boundary-mutation")
                {
                    tableRuleLearner?.Notify(request.JobId);
                    heldWorkRejudger?.Notify(request.JobId);
                }
                // Save bookkeeping is told whether the save confirmed a document. That is true
                // only for correction saves where the single correction, or any correction in any
                // entry, is a document confirmation. Boundary mutations always report false.
                if (request.Command is "save-document-corrections" or
                        "save-document-correction" or
                        "save-boundary-mutation")
                    saveBookkeeping.Notify(request.JobId,
                        request.Command is "save-document-corrections" or
                            "save-document-correction" &&
                        (IsDocumentConfirmation(request.Correction) ||
                            request.CorrectionEntries?.Any(entry => entry.Corrections.Any(
                                IsDocumentConfirmation)) == true));
                // Deleting, restoring and correction saves change what the junk-shape learner has
                // seen, so it is notified for the job.
                if (request.Command is "delete-documents"
                    or "restore-documents"
                    or "save-document-corrections"
                    or "save-document-correction")
                    junkShapeLearner.Notify(request.JobId);
                // Reaching this point means the deletion dispatch returned. The outer finally then
                // finishes the deletion lease as completed.
                if (request.Command.Equals("delete-job", StringComparison.Ordinal))
                    deletionCompleted = true;
                // The slow-request report gets all four timestamps, so it can split total time
                // into waiting for capacity, waiting for admission and working.
                WriteSlowRequest(traceCommand, traceStarted, capacityAcquired, processingStarted, processingEnded);
                response = new EngineResponse(request.Id, true, payload, null);
            }
            finally
            {
                // The progress stream is closed even when a branch throws, so no progress line is
                // sent after this point.
                progressStream.Dispose();
            }
            }
            finally
            {
                // The linked admission source is disposed here. The setup attempt lease itself is
                // disposed in the outer finally.
                workAdmission?.Dispose();
            }
        }
        catch (Exception error)
        {
            // The error, or an inner replacement failure that is a StoreWriterUnusableException,
            // marks the process for replacement once the answer and resources are handed off.
            if (EngineRestartPolicy.RequiresProcessReplacement(error))
                terminateAfterResourceHandoffFailure = error;
            else if (EngineRestartPolicy.ReplacementFailureIn(error)
                is StoreWriterUnusableException refusal)
                terminateAfterResourceHandoffFailure = refusal;
            // A disk-full cause changes both the message, to DiskSpace's sentence, and the code,
            // to "disk-full". Otherwise the message is bounded, unless that environment variable
            // is exactly "1", in which case the full exception text is sent.
            var diskFull = DiskSpace.Caused(error, store.DataRootPath);
            // The error answer carries the request id when parsing got that far, otherwise
            // "unknown". It also carries the exception's type name, any SQLite code and any
            // unread-pages detail.
            response = new EngineResponse(category, false, null, new EngineError(
                "engine_error",
                string.Equals(Environment.GetEnvironmentVariable("ZALDAREN_VERBOSE_ERRORS"),
                    "1", StringComparison.Ordinal)
                    ? error.ToString()
                    : diskFull ? DiskSpace.SentenceFor(error) : Bounded(error.Message),
                error.GetType().FullName, SqliteCodeOf(error),
                UnreadPagesStopException.In(error)?.Detail,
                diskFull ? "disk-full" : null));
            // Refusals (bad or missing input) and requests stopped because their caller,
            // their attempt or the engine closed are answered but not logged as failures.
            if (!EngineFailureLog.RequestRefused(traceCommand, error) &&
                !EngineFailureLog.RequestStopped(
                    traceCommand, error, setupAttempt?.Token ?? CancellationToken.None,
                    pageTurnScopeStale
                        ? new CancellationToken(true)
                        : operation?.StopToken ?? CancellationToken.None,
                    requestCancellation,
                    store.CloseToken))
            {
                // Only real failures reach the failure log. Refusals, and errors caused by the
                // setup attempt, the job's stop, a stale scope, the caller or the store closing,
                // are answered without being logged as failures.
                EngineFailureLog.RequestFailed(traceCommand, error);
            }
            // A parse failure logs the line's length and the position where parsing stopped, not
            // the line's content.
            if (error is System.Text.Json.JsonException parseFault &&
                parseFault.LineNumber is { } faultLine &&
                parseFault.BytePositionInLine is { } faultColumn)
            {
                EngineLog.Write($"That request was {line.Length} characters and stopped parsing at line " +
                    $"{faultLine}, position {faultColumn}.");
            }
        }
        finally
        {
            // Leases are settled in this order on every path: the turn owner, pause, setup
            // attempt, reread, job operation, deletion (finished with its outcome) and update
            // activity. The foreground count is then decremented. Capacity gates are not released
            // here.
            ownedPageTurn?.Finish();
            pause?.Cancel();
            setupAttempt?.Dispose();
            reread?.Dispose();
            operation?.Dispose();
            deletion?.Finish(deletionCompleted);
            maintenance?.Dispose();
            if (pauseRequested)
                Interlocked.Decrement(ref activity.ForegroundRuntimeOperations);
        }
        try
        {
            // The answer writer and the release of every capacity gate are handed to
            // EngineRestartPolicy.CompleteRequestAsync. It also receives any replacement-worthy
            // error and exitProcess, and decides how these are ordered and whether the process
            // ends.
            await EngineRestartPolicy.CompleteRequestAsync(
                terminateAfterResourceHandoffFailure,
                () => WriteResponseAsync(response, requestLines, requestAnswer, responseGate),
                () =>
                {
                    // Each gate is released exactly as many times as it was taken. The counters
                    // allow a partial advisor acquisition, and the flags cover single gates, the
                    // reasoner card and the advisor gate.
                    if (heldWorkerSlots > 0) requestGate.Release(heldWorkerSlots);
                    if (heldSemanticReaderSlots > 0) semanticReaderGate.Release(heldSemanticReaderSlots);
                    if (holdsLearningApplyGate) learningApplyGate.Release();
                    if (holdsRollingPreparationGate) rollingPreparationGate.Release();
                    if (holdsJobSetupFileGate) jobSetupFileGate.Release();
                    reasonerCard?.Dispose();
                    if (holdsAdvisorGate) filingAdvisorGate.Release();
                },
                exitProcess);
        }
        finally
        {
            // The request leaves the in-flight registry only if it was entered, and the in-flight
            // count drops on every path. An idle engine may then be replaced.
            if (inFlightId is not null) requestsInFlight.End(inFlightId);
            Interlocked.Decrement(ref activity.RequestsInFlight);
            // This request answered; the engine may now be idle enough to be replaced.
            backgroundReplacement?.ReplaceWhenIdle();
        }

        // A selected request's stages go to the diagnostic line with the time since it was read,
        // while call tracing is on.
        void Trace(string id, string stage)
        {
            // Each line gives the request id, the stage and whole milliseconds since the line was
            // read. It is written only for selected commands while call tracing is on and a
            // diagnostic sink is set.
            if (traceSelected && TraceCalls)
                parts.DiagnosticLine?.Invoke($"[request] {id} {stage} {Stopwatch.GetElapsedTime(traceStarted).TotalMilliseconds:0}ms");
        }
    }
}

/// <summary>
/// Reads a Content Central export back as truth rows: each descriptor is one exported document in
/// the wire shape the export sends (<see cref="ExportWireRequest"/>), its type and fields named by
/// the job's ids.
/// </summary>
internal static class ContentCentralTruthExport
{
    /// <summary>
    /// Web defaults mean descriptor property names are matched case-insensitively, in camel case.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>The descriptors a folder holds: one per JSON file, in name order.</summary>
    internal static IReadOnlyList<ContentCentralDescriptor> FromFolder(string folder) =>
        Directory.EnumerateFiles(folder, "*.json")
            .Order(StringComparer.Ordinal)
            .Select(path => new ContentCentralDescriptor(Path.GetFileName(path), File.ReadAllText(path)))
            .ToList();

    /// <summary>One truth row per readable descriptor; the others are refused with the reason, and
    /// values whose field the job's type does not hold are counted as left out.</summary>
    internal static ContentCentralExportRows Read(JobDefinition job, IReadOnlyList<ContentCentralDescriptor> descriptors)
    {
        // These are the three outputs. rows holds one row per readable descriptor, refused holds
        // each descriptor's name with a reason, and leftOut counts values by field id across all
        // descriptors.
        List<TruthRow> rows = [];
        List<ContentCentralDescriptorRefusal> refused = [];
        Dictionary<string, int> leftOut = new(StringComparer.Ordinal);
        foreach (var descriptor in descriptors)
        {
            ExportWireRequest? exported;
            try
            {
                // A descriptor that is not valid JSON for the wire shape is treated like one that
                // deserializes to null, and both are refused below.
                exported = JsonSerializer.Deserialize<ExportWireRequest>(descriptor.Content, Json);
            }
            catch (JsonException)
            {
                exported = null;
            }
            // A descriptor without a document type id cannot be matched to the job, so it is
            // refused as unreadable, with no ids attached.
            if (exported is null || string.IsNullOrWhiteSpace(exported.DocumentTypeId))
            {
                refused.Add(new ContentCentralDescriptorRefusal(descriptor.Name, "The descriptor could not be read.", []));
                continue;
            }
            // The type is matched by exact id among the job's document types. An unknown id is
            // refused, and the refusal carries that id.
            var type = job.DocumentTypes.FirstOrDefault(item => item.Id == exported.DocumentTypeId);
            if (type is null)
            {
                refused.Add(new ContentCentralDescriptorRefusal(descriptor.Name, "The job has no such document type.", [exported.DocumentTypeId]));
                continue;
            }
            // Fields are keyed by the job's field name, not by the exported id. If two values map
            // to the same field, the later one replaces the earlier.
            Dictionary<string, string> fields = new(StringComparer.Ordinal);
            List<string> empty = [];
            foreach (var value in exported.Values ?? [])
            {
                // A value whose field id the type does not hold is counted, not refused. For
                // example, two descriptors that each carry an unknown field id increase its count
                // to 2.
                var field = type.Fields.FirstOrDefault(item => item.Id == value.FieldId);
                if (field is null)
                {
                    leftOut[value.FieldId] = leftOut.GetValueOrDefault(value.FieldId) + 1;
                    continue;
                }
                // A JSON string yields its unquoted text, and a JSON null yields null. Other JSON,
                // such as a number or object, yields its raw text, so 12.5 becomes "12.5". A
                // non-JSON value uses ToString.
                var text = value.Value switch
                {
                    null => null,
                    JsonElement { ValueKind: JsonValueKind.Null } => null,
                    JsonElement { ValueKind: JsonValueKind.String } element => element.GetString(),
                    JsonElement element => element.GetRawText(),
                    var other => other.ToString()
                };
                // A null or empty text records the field name as empty. Any other text becomes the
                // field's value in the row.
                if (string.IsNullOrEmpty(text)) empty.Add(field.Name);
                else fields[field.Name] = text;
            }
            // The row is named by the exported source filename, falling back to the descriptor's
            // file name when that is blank. It is tagged with the origin "content-central".
            rows.Add(new TruthRow(
                string.IsNullOrWhiteSpace(exported.SourceFilename) ? descriptor.Name : exported.SourceFilename,
                type.Name, fields, empty, "content-central"));
        }
        // The total is the number of descriptors given, refused ones included. The caller can
        // therefore compare it against the rows and refusals.
        return new ContentCentralExportRows(descriptors.Count, rows, refused, leftOut);
    }
}
