namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The policy choices of one engine instance that do not belong to the document model:
/// what a caller accepts, which repairs and sweeps a caller runs, and the retention each
/// store is emptied to.
/// </summary>
internal sealed class EngineHostLifecycleOptions
{
    /// <summary>
    /// False for a host that serves no requests: it then starts no log trimming, no resume,
    /// no learning after answers and no journal sweep.
    /// </summary>
    public bool ServesRequests { get; init; } = true;

    /// <summary>
    /// Has no effect.
    /// </summary>
    [Obsolete("CPv6 has no cloud learning; this does nothing.")]
    public bool AbandonInterruptedCloudLearning { get; init; } = true;

    /// <summary>
    /// Largest list file parsed per refresh; null keeps the compiled-in limit.
    /// </summary>
    public long? LookupListMaxFileBytes { get; init; }

    /// <summary>
    /// Most rows parsed per refresh; null keeps the compiled-in limit.
    /// </summary>
    public int? LookupListMaxRows { get; init; }

    /// <summary>
    /// How long a wave's judgment journal is kept, swept when the host starts; null keeps
    /// entries indefinitely.
    /// </summary>
    public TimeSpan? WaveJournalRetention { get; init; } = TimeSpan.FromDays(7);

    /// <summary>
    /// How many accepted layout publications drain at once when they are resumed.
    /// </summary>
    public int LayoutPublicationsAtOnce { get; init; } = int.MaxValue;

    /// <summary>
    /// When true, re-reads recorded boundaries under the current type agreement on a
    /// background thread.
    /// </summary>
    public bool RejudgeTypeAgreementAtStart { get; init; } = true;

    /// <summary>
    /// When true, enables learning boundaries after reviewer answers.
    /// </summary>
    public bool LearnsBoundariesAfterAnswers { get; init; } = true;

    /// <summary>
    /// When false, does not stop the shared support snapshot at shutdown.
    /// </summary>
    public bool StopSupportSnapshotAtShutdown { get; init; } = true;

    /// <summary>
    /// Blocks startup resume, layout drain, and type-agreement rejudge until it returns
    /// true; for example until a finite folder OCR preparation is terminal.
    /// </summary>
    public Func<bool>? ResumeWhen { get; init; }
}

/// <summary>
/// The background parts a host may add once startup and shutdown work is clear.
/// </summary>
internal sealed class EngineHostBackgroundParts
{
    /// <summary>Rule-barrage coordinator.</summary>
    public RuleBarrageCoordinator? RuleBarrage { get; init; }

    /// <summary>Layout reader learning coordinator.</summary>
    public LayoutReaderLearningCoordinator? LayoutReaderLearning { get; init; }

    /// <summary>Layout naming coordinator.</summary>
    public LayoutNamingCoordinator? LayoutNaming { get; init; }
}

/// <summary>
/// Lifecycle policies one host set differs on.
/// </summary>
internal sealed class EngineHostLifecycle
{
    private readonly DocumentStore store;
    private readonly JobOperationAdmission jobOperations;
    private readonly EngineHostLifecycleOptions options;
    private readonly CancellationTokenSource stopping = new();

    public EngineHostLifecycle(
        DocumentStore store, JobOperationAdmission jobOperations, EngineHostLifecycleOptions? hostOptions = null)
    {
        this.store = store;
        this.jobOperations = jobOperations;
        options = hostOptions ?? new EngineHostLifecycleOptions();
    }

    /// <summary>
    /// Startup recovery and registration; the resume it ends on is the one thing this
    /// method may repeat.
    /// </summary>
    public int RecoverStore()
    {
        // Claims the process before anything here or anywhere after it begins.
        EngineProcessMark.Claim();
        // Runs ahead of every store step so that each of them already works under the changed
        // error mode.
        ProcessErrorMode.ReturnCriticalErrorsToCaller();
        store.RecoverInterruptedLearningSessions();
        store.JobOperations = jobOperations;
        store.RescoreClock = () => DateTimeOffset.UtcNow;
        CoreWorkBoot.MarkLive();
        // Learning after answers needs a host that serves requests; setting the option on a host
        // that serves none has no effect.
        store.LearnsBoundariesAfterAnswers =
            options.ServesRequests && options.LearnsBoundariesAfterAnswers;
        if (options.LookupListMaxFileBytes is {} fileBytes)
        {
            // These are static, so the last host to recover in this process sets the limit for
            // every reader.
            DelimitedTableReader.FileBytesLimit = fileBytes;
        }
        if (options.LookupListMaxRows is {} rows)
        {
            DelimitedTableReader.RowsLimit = rows;
        }
        if (options.ServesRequests)
        {
            store.StartLogTrimming();
            var resumeWhen = options.ResumeWhen;
            if (resumeWhen is null)
            {
                // The first try runs at once; later tries wait between attempts.
                if (!TryResume(attempt: 1))
                {
                    // Stays null when the first try succeeds, so a test that awaits it has to
                    // allow for null.
                    ResumeTask = ResumeLaterAsync(attempt: 2);
                }
            }
            else
            {
                // The resume step also starts the type-agreement re-read, which must not run
                // while OCR preparation owns the reader capacity.
                ResumeTask = Task.Run(async () =>
                {
                    try
                    {
                        while (!resumeWhen()) await Task.Delay(TimeSpan.FromSeconds(1), stopping.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        return; // engine shutting down
                    }
                    // Reaching this point means the gate has opened, so the first try runs at
                    // once, just as it does on the ungated path.
                    if (!TryResume(attempt: 1)) await ResumeLaterAsync(attempt: 2).ConfigureAwait(false);
                });
            }
        }
        return 0;
    }

    /// <summary>
    /// Counts the immediate try, so with the default delay the last retry begins about 60 s after
    /// the first failure.
    /// </summary>
    internal const int ResumeAttempts = 3;

    // The start of the line logged once every resume attempt has failed.
    internal const string ResumesFailedLine = "Start-up resumes failed every try";

    /// <summary>How long to wait between failed resume attempts.</summary>
    internal static TimeSpan ResumeRetryDelay { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>The delayed resume in flight, or null. Awaitable from tests.</summary>
    internal Task? ResumeTask { get; private set; }

    /// <summary>
    /// One resume attempt; logs a failure, and a success that follows a failure.
    /// </summary>
    private bool TryResume(int attempt)
    {
        try
        {
            Resume();
            // A success after a failure is worth one line: it is all that distinguishes
            // "the first attempt worked" from "an attempt that failed was retried and worked"
            // in the log when somebody reads it hours later.
            if (attempt > 1)
            {
                EngineLog.Write($"Start-up resumes succeeded on try {attempt} of {ResumeAttempts}.");
            }
            return true;
        }
        catch (OperationCanceledException) when (stopping.IsCancellationRequested)
        {
            // A resume cancelled by shutdown is not a resume that failed.
            return true;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            EngineLog.Write(
                $"Start-up resumes failed (try {attempt} of {ResumeAttempts}) after {EngineLogTerm.Kind(exception)}.");
            if (attempt >= ResumeAttempts)
            {
                EngineLog.Write(
                    $"Start-up resumes failed every try ({ResumeAttempts}); work an earlier engine left unfinished was not picked up again until the next start.");
            }
            return false;
        }
    }

    private async Task ResumeLaterAsync(int attempt)
    {
        while (attempt <= ResumeAttempts)
        {
            // The delay comes before each try, since the try just before it has already failed.
            try { await Task.Delay(ResumeRetryDelay, stopping.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; } // engine shutting down
            if (TryResume(attempt)) return;
            attempt++;
        }
    }

    /// <summary>The type-agreement re-check this start began, or null. Awaitable from tests.</summary>
    internal Task? TypeAgreementRejudge { get; private set; }

    /// <summary>
    /// Invoked at the top of <see cref="Resume"/>; a hook for tests.
    /// </summary>
    internal static Action? BeforeResumeForTests { get; set; }

    private void Resume()
    {
        BeforeResumeForTests?.Invoke();
        // The gate goes to the drain too, so it can pause while the gate is closed.
        store.ResumePendingLayoutPublications(options.LayoutPublicationsAtOnce, options.ResumeWhen, stopping.Token);
        store.ResumeDocumentTypeRemovals();
        if (options.RejudgeTypeAgreementAtStart)
        {
            // Off the starting thread.
            TypeAgreementRejudge = Task.Run(() =>
                store.RejudgeLayoutReaderTypeAgreement());
        }
    }

    /// <summary>
    /// Wires a pipeline and the background coordinators to the store. Call after
    /// <see cref="RecoverStore"/>.
    /// </summary>
    public void Start(DocumentPipeline pipeline, EngineHostBackgroundParts? parts = null)
    {
        pipeline.LayoutReaderModelFor = store.LayoutReaderModelFor;
        pipeline.LayoutReaderFieldsFor = store.LayoutReaderFieldsFor;
        pipeline.PageTurnLessonsFor = store.ReadPageTurnLessons;
        AiReviewWorkstation.UseReviewer(
            AiReviewWorkstation.KeptForAMinute(
                () => pipeline.AiReviewCapable() && pipeline.AiReviewerInstalled()),
            AiReviewWorkstation.KeptForAMinute(pipeline.AiReviewerInstalled));
        AskAi.Use(pipeline.AskAiCapable());
        // Page reservation is wired only when the ledger default is on; otherwise the pipeline's
        // own settings remain.
        if (EngineHostDefaults.PageLedger)
        {
            pipeline.ReservePageBeforeReading = store.TryReservePage;
            pipeline.ReleasePageReservation = store.ReleasePageReservation;
        }
        var ruleBarrage = parts?.RuleBarrage;
        var layoutReaderLearning = parts?.LayoutReaderLearning;
        // Replaces any handler already set, so a second Start would unhook the coordinators from
        // the first.
        store.FieldEvidenceChanged = jobId =>
        {
            ruleBarrage?.Queue(jobId);
            layoutReaderLearning?.Queue(jobId);
        };
        var layoutNaming = parts?.LayoutNaming;
        if (layoutNaming is not null)
        {
            store.LayoutMembershipPublished = layoutNaming.Queue;
        }
        if (options.ServesRequests && options.WaveJournalRetention is {} waveJournalRetention)
        {
            store.SweepWaveJournal(waveJournalRetention);
        }
    }

    /// <summary>
    /// Stops optional background work, then returns the shutdown that finishes once every
    /// given request and the learning shutdown are finished.
    /// </summary>
    public Task StopAsync(IReadOnlyCollection<Task> pendingRequests)
    {
        // Cancelled first, so a gate wait or retry delay still pending ends instead of going on to
        // start a resume during shutdown.
        stopping.Cancel();
        store.StopLogTrimming();
        if (options.StopSupportSnapshotAtShutdown)
        {
            EngineHostDefaults.SupportSnapshot?.StopForShutdown();
        }
        Task learningShutdown;
        // A synchronous throw becomes a faulted task, so the requests are still awaited and the
        // error shows through WhenAll.
        try { learningShutdown = store.StopLearningForShutdownAsync(); }
        catch (Exception exception) { learningShutdown = Task.FromException(exception); }
        return Task.WhenAll(pendingRequests.Append(learningShutdown));
    }
}
