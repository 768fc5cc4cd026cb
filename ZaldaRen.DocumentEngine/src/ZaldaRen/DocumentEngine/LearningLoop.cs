/*
 * Runs one background learning session per job that keeps re-reading confirmed answers and
 * measuring candidate settings for field reading, line items, document breaks, page recognition
 * and document-type choice. A candidate replaces the setting in force only when it measures
 * better. Start puts a worker task on the thread pool to run Loop. Each round of Loop tries the
 * areas in a fixed order: reading, line items, dedicated fields, instruction proposals,
 * boundaries, layout and then type, and most branches end the round with continue once they have
 * done work. All sessions share _gate, which guards the session dictionary and every replacement
 * of a session's immutable status record; progress is saved through a throttled Checkpoint, and a
 * final checkpoint is retried when the loop exits.
 */
namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Learns from ordinary confirmed work, without batch jobs. The loop re-reads the confirmed
/// answers and measures candidate settings for type choice, page recognition, document breaks
/// and field reading against them. A candidate is adopted only when it measures better than
/// what is in force now without losing a right answer. The current setting is never discarded
/// unless something measures better.
/// </summary>
public sealed class LearningLoop : IDisposable
{
    /// <summary>
    /// Guards _sessions, _disposing, and each Session's Status and ResumedSettledOn. The worker
    /// thread and the callers of Status, Stop and StopAllAsync all take it before they read or
    /// replace a status, so a reader never sees a half-built record.
    /// </summary>
    private readonly object _gate = new();
    // One learning session per job id.
    private readonly Dictionary<string, Session> _sessions = new(StringComparer.Ordinal);

    /// <summary>
    /// The field-value experiments: instruction proposals with their trial and promotion, and
    /// the optional reading, line-item and dedicated-field learners.
    /// </summary>
    public sealed record FieldArea(
        Func<IReadOnlyList<FieldInstructionProposal>> ReadProposals,
        Func<string, string?, string, CancellationToken, Task<FieldInstructionTrial>> RunTrial,
        Func<string, string?, string, FieldInstructionTrial, string> Promote,
        Func<bool> Busy)
    {
        // Dedicated fields learn in their own larger experiments. Optional only because tests
        // construct the existing narrow area without a model host.
        internal DedicatedFieldArea? Dedicated { get; init; }
        /// <summary>
        /// Called with a narration sink and the loop's token. A null outcome means there is nothing
        /// to learn this round, and the loop falls through to the later areas.
        /// </summary>
        internal Func<Action<string>, CancellationToken, Task<ReadingLearningOutcome?>>? Reading { get; init; }
        /// <summary>
        /// Same contract as Reading, for line items; its narration goes through SayTable, so the
        /// status area reads "Line items".
        /// </summary>
        internal Func<Action<string>, CancellationToken, Task<TableLearningOutcome?>>? Tables { get; init; }
        /// <summary>
        /// When present, its Failures and Held values are copied into the status after every
        /// reading attempt, including attempts that yield.
        /// </summary>
        internal LearnerFailureLedger? ReadingFailures { get; init; }
    }
    /// <summary>
    /// The type-choice inputs: the profile tuning in force and the promotion of a winning
    /// candidate.
    /// </summary>
    public sealed record TypeArea(
        Func<TypeProfileTuning> InForce,
        Func<LearningCandidate, CandidateScore, string> Promote);
    /// <summary>
    /// The layout asset's inputs: the bars documents are recognised under in force, a full
    /// replay of those bars against the confirmed answers, and the swap of a winning bar, which
    /// carries its reason into its audit record. <see cref="EvidenceStamp"/> changes whenever
    /// the evidence under the bars changes, so a result under one stamp is not acted on once
    /// the stamp has moved.
    /// </summary>
    public sealed record LayoutArea(
        Func<LayoutTuning> InForce,
        Func<LayoutTuning, CancellationToken, LayoutReplayReport> Replay,
        Func<LayoutTuning, LayoutReplayReport, LayoutReplayReport, string, string> Adopt,
        Func<bool> Busy,
        Func<int> EvidenceStamp);
    /// <summary>
    /// The document boundaries' inputs: the bars that decide where one document ends and
    /// the next begins in force, a full sweep of their own settled pairs under any bars, and the
    /// swap of a winning bar carrying its reason into the ledger.
    /// </summary>
    public sealed record BoundaryArea(
        Func<BoundaryTuning> InForce,
        Func<BoundaryTuning, BoundaryReplayReport> Replay,
        Func<BoundaryTuning, BoundaryReplayReport, BoundaryReplayReport, string, int, string> Adopt,
        Func<bool> Busy,
        Func<int> EvidenceStamp);

    /// <summary>
    /// Per-job holder. Status is never changed in place: each update builds a new record with a
    /// with expression under _gate and swaps it in.
    /// </summary>
    private sealed class Session
    {
        /// <summary>
        /// Cancelled by Stop, StopAndWait and StopAllAsync. Start disposes it only when it replaces
        /// a session whose work has already completed.
        /// </summary>
        public required CancellationTokenSource Cancellation { get; init; }
        /// <summary>
        /// Starts as Task.CompletedTask and is replaced with the worker task before _gate is
        /// released, so any reader that takes the lock sees the real task.
        /// </summary>
        public required Task Work { get; set; }
        /// <summary>
        /// Null only until Start assigns the first status; Loop and its helpers rely on it being
        /// set and dereference it with the null-forgiving operator.
        /// </summary>
        public LearningStatus? Status { get; set; }
        // Saves the live status durably.
        public Action<LearningStatus>? Checkpoint { get; init; }
        // The last saved publication (ignoring volatile timestamps), so an unchanged status is
        // not written again and routine progress is written at most once per interval.
        public string? LastCheckpointContent { get; set; }
        /// <summary>
        /// JSON of only the fields that matter across a restart. When this is unchanged, a new
        /// write waits for ProgressCheckpointInterval even if counts or narration have moved.
        /// </summary>
        public string? LastCheckpointDurable { get; set; }
        /// <summary>
        /// Environment.TickCount64 at the last successful write. It is monotonic, so changes to the
        /// wall clock do not affect the throttle.
        /// </summary>
        public long LastCheckpointAt { get; set; }
        /// <summary>
        /// The settled conclusion carried over from a previous process. While it is set, Said
        /// reports the session as settled. Loop clears it once the evidence signature or either
        /// stamp differs, or once anything has been promoted.
        /// </summary>
        public LearningSettledEvidence? ResumedSettledOn { get; set; }
    }

    /// <summary>
    /// How many consecutive times the reading experiment may yield to ordinary work before a
    /// round goes on to the other areas instead of starting over.
    /// </summary>
    internal const int ReadingYieldLimit = 3;

    /// <summary>
    /// Consecutive failed rounds after which the loop stops. A failed round below that limit is
    /// reported and retried after a backoff that grows with the run of failures.
    /// </summary>
    internal const int ConsecutiveRoundFailureLimit = 3;

    // Failures spread out over time: this many within the window also stop the loop.
    internal const int WindowRoundFailureLimit = 10;
    /// <summary>
    /// One hour in milliseconds: the sliding window NoteFailure uses with WindowRoundFailureLimit.
    /// </summary>
    internal const long RoundFailureWindowMilliseconds = 3_600_000;
    /// <summary>
    /// Base pause. After a failed round the loop waits this value times the run of consecutive
    /// failures, so 2 s after the first and 4 s after the second. Yields and "already running"
    /// notes also pause for it.
    /// </summary>
    internal const int RoundFailureBackoffMilliseconds = 2_000;
    /// <summary>
    /// The final save is tried three times. The rests between tries come from
    /// FinalCheckpointRestMilliseconds by attempt number, so that array needs one entry fewer than
    /// this count.
    /// </summary>
    internal const int FinalCheckpointAttempts = 3;
    static readonly int[] FinalCheckpointRestMilliseconds = [250, 1_000];

    /// <summary>
    /// Shapes the status callers see. If a resumed settled conclusion is still held while the
    /// session is running, not stopping and not yet settled by itself, the status is reported as
    /// settled on that evidence. A restarted process therefore shows its earlier conclusion before
    /// its own rounds reach it. Otherwise the stored status, possibly null, is returned unchanged.
    /// </summary>
    static LearningStatus Said(Session session)
    {
        var settled = session.ResumedSettledOn;
        return settled is not null && session.Status is { Running: true, Stopping: false, NothingToImprove: false } status
            ? status with { NothingToImprove = true, SettledOn = settled }
            : session.Status;
    }

    /// <summary>
    /// Start learning for a job. The read callback returns confirmed examples from whatever
    /// storage backend the caller already uses.
    /// </summary>
    public LearningStatus Start(
        string jobId,
        Func<(IReadOnlyList<(string DocumentID, string TypeName, HashSet<string> Ids)> Labels,
              IReadOnlyList<DocumentTypeExample> Examples)> readEvidence,
        System.Text.Json.JsonSerializerOptions json,
        FieldArea? fieldArea = null,
        TypeArea? typeArea = null,
        LayoutArea? layoutArea = null,
        BoundaryArea? boundaryArea = null,
        Action<LearningStatus>? checkpoint = null,
        // Entered before the work starts and disposed when it ends.
        Func<IDisposable>? enterUpdateActivity = null,
        // Entered on the worker for the whole run.
        Func<IDisposable>? jobDates = null,
        // The progress a previous process left behind for this job, or null for a fresh start.
        LearningResume? resume = null)
    {
        // Entered inside the lock. Once the worker is scheduled, the worker's finally owns its
        // disposal; until then, the catch at the bottom disposes it.
        IDisposable? updateActivity;
        Session session;
        CancellationTokenSource cancellation;
        lock (_gate)
        {
            // Once StopAllAsync has begun, no new session may start, and this throws
            // ObjectDisposedException.
            ObjectDisposedException.ThrowIf(_disposing, this);
            // A second Start for a job whose work is still running returns that session's status
            // and ignores the new callbacks and resume data.
            if (_sessions.TryGetValue(jobId, out var existing) && !existing.Work.IsCompleted)
                return Said(existing);
            updateActivity = enterUpdateActivity?.Invoke();
            try
            {
                // Only a completed earlier session reaches this point, so disposing its token
                // source cannot interrupt running work.
                existing?.Cancellation.Dispose();
                cancellation = new CancellationTokenSource();
                session = new Session { Cancellation = cancellation, Work = Task.CompletedTask, Checkpoint = checkpoint };
                // The first status already has Running set. ResumedFrom records which earlier
                // session this one continues, if any.
                session.Status = Idle(jobId, true, resume is null ? "Starting…" : "Resuming after a restart…")
                    with { ResumedFrom = resume?.FromSession };
                // Set before the worker starts, so Said can report the carried conclusion from the
                // very first Status call.
                session.ResumedSettledOn = resume?.Settled;
                _sessions[jobId] = session;
                // CancellationToken.None lets the task start even if Stop is called at once, so
                // its finally always runs and releases updateActivity.
                session.Work = Task.Run(() =>
                {
                    // Disposed when the lambda ends, after the finally below, so the scope covers
                    // Loop and any final checkpoint.
                    using var _ = jobDates?.Invoke();
                    try
                {
                    // Loop handles its own round failures. Exceptions thrown before its round
                    // handling starts, such as from typeArea.InForce() during setup, land in the
                    // catch below and end the session as failed.
                    Loop(jobId, session, readEvidence, json, fieldArea, typeArea, layoutArea, boundaryArea,
                         cancellation.Token, resume?.Settled);
                }
                catch (Exception exception)
                {
                    EngineFailureLog.Handled(EngineFailureSite.LearningSessionStart, exception);
                    // Marks the session ended by failure with Running false and bumps the failure
                    // count, which saturates rather than overflowing. The final checkpoint then
                    // tries to save this status.
                    lock (_gate) session.Status = session.Status! with
                    {
                        Running = false,
                        Stopping = false,
                        OperationalFailureCount = IncrementFailureCount(session.Status.OperationalFailureCount),
                        EndedByFailure = true,
                        Narration = "Learning could not start: " + exception.Message,
                        UpdatedAt = DateTimeOffset.UtcNow
                    };
                    TryFinalCheckpoint(session);
                }
                finally
                {
                    updateActivity?.Dispose();
                }
                }, CancellationToken.None);
                // Returned through Said, so a resumed settled conclusion is visible in the very
                // first reply.
                return Said(session);
            }
            catch
            {
                // Runs only if something failed before the worker was scheduled; in that case no
                // finally will run, so the activity is released here.
                updateActivity?.Dispose();
                throw;
            }
        }
    }

    /// <summary>
    /// Returns null only for a job never started. A finished session stays in the dictionary, so
    /// its final status remains readable until Start replaces it.
    /// </summary>
    public LearningStatus? Status(string jobId)
    {
        lock (_gate) return _sessions.TryGetValue(jobId, out var session) ? Said(session) : null;
    }

    /// <summary>
    /// True while the job's worker task has not completed; a Stopping session still counts as
    /// active.
    /// </summary>
    internal bool HasActiveWork(string jobId)
    {
        lock (_gate)
            return _sessions.TryGetValue(jobId, out var session) && !session.Work.IsCompleted;
    }

    /// <summary>
    /// True while at least one session's worker task is still running, across all jobs.
    /// </summary>
    internal bool AnyActiveWork()
    {
        lock (_gate)
            return _sessions.Values.Any(session => !session.Work.IsCompleted);
    }

    /// <summary>
    /// Cancels the job's session and returns its raw status, not the Said view. It returns null for
    /// an unknown job. The reason is recorded only while the work is still running; on a finished
    /// session the call just cancels an already unused token.
    /// </summary>
    public LearningStatus? Stop(string jobId, string? reason = null)
    {
        lock (_gate)
        {
            if (!_sessions.TryGetValue(jobId, out var session)) return null;
            if (!session.Work.IsCompleted && !string.IsNullOrWhiteSpace(reason))
                session.Status = session.Status! with
                {
                    // A reason longer than 512 characters is cut to its first 512; for example,
                    // 600 characters keep characters 0 to 511.
                    StopReason = reason.Length <= 512 ? reason : reason[..512]
                };
            session.Cancellation.Cancel();
            // Running stays true with Stopping true until Loop's exit path writes Running false,
            // so callers can tell a stop is in progress from one that has finished.
            if (!session.Work.IsCompleted && session.Status?.Running == true)
                session.Status = session.Status with
                {
                    Running = true,
                    Stopping = true,
                    Narration = "Stopping learning…",
                    UpdatedAt = DateTimeOffset.UtcNow
                };
            return session.Status;
        }
    }

    /// <summary>
    /// Cancels the job's session and waits up to the timeout. It returns true when there is no
    /// session or the work has ended, and false when the work is still running at the timeout.
    /// </summary>
    internal bool StopAndWait(string jobId, TimeSpan timeout)
    {
        Task work;
        lock (_gate)
        {
            if (!_sessions.TryGetValue(jobId, out var session)) return true;
            session.Cancellation.Cancel();
            if (!session.Work.IsCompleted && session.Status?.Running == true)
                session.Status = session.Status with
                {
                    Running = true,
                    Stopping = true,
                    Narration = "Stopping learning…",
                    UpdatedAt = DateTimeOffset.UtcNow
                };
            work = session.Work;
        }

        // Task.Wait throws AggregateException when the task faulted or was cancelled; either way
        // the work has ended, so this counts as finished.
        try { return work.Wait(timeout); }
        catch (AggregateException) { return true; }
    }

    /// <summary>
    /// Runs rounds until cancellation. Each round reads the evidence and then offers the areas in
    /// order, and most branches end the round with continue, so later areas run only when earlier
    /// ones had nothing to do, were busy or were exhausted. All search state lives in locals that
    /// outlive rounds. A new evidence signature resets the type search and the layout state, while
    /// the boundary and layout flows also reset on their own evidence stamps.
    /// </summary>
    void Loop(string jobId, Session session, Func<(IReadOnlyList<(string DocumentID, string TypeName, HashSet<string> Ids)> Labels, IReadOnlyList<DocumentTypeExample> Examples)> readEvidence, System.Text.Json.JsonSerializerOptions json, FieldArea? fieldArea, TypeArea? typeArea, LayoutArea? layoutArea, BoundaryArea? boundaryArea, CancellationToken cancellation, LearningSettledEvidence? resumeSettled = null)
    {
        // Set when a resumed, still valid settled conclusion says the type search has nothing left.
        var typeExhaustedForEvidence = false;
        // Counts for the current evidence only. On a signature change they are added to
        // TriedEarlier and RefusedEarlier and then zeroed.
        var tried = 0;
        var refused = 0;
        // Measured type candidates, newest first, capped at 60.
        var candidates = new List<LearningCandidate>();
        // The promotable candidate with the highest validation fitness under the current evidence;
        // null when none was promotable.
        LearningCandidate? best = null;
        // Candidates already measured under the current evidence.
        var attempted = new HashSet<TypeProfileTuning>();
        // The evidence the current measurement studied; null forces a fresh read.
        int? signature = default;
        // StartedAt of this session's status. It stays fixed for the whole run and is passed to
        // every LearningSession.Run call.
        var start = session.Status!.StartedAt;
        // One Random seeded from the job id and the start time feeds all three generators, so the
        // order in which the areas draw from it shapes each area's random samples.
        var random = new Random(jobId.GetHashCode() ^ start.GetHashCode());
        var generator = new TuningGenerator(random);
        List<(string DocumentID, string TypeName, HashSet<string> Ids)> labels = [];
        IReadOnlyList<DocumentTypeExample> examples = Array.Empty<DocumentTypeExample>();
        // All zeros until the first evidence read replaces it with the measured in-force score.
        var champion = new CandidateScore(0, 0, 0, 0, 0, 0, 0);
        // The type setting the candidates are measured against.
        TypeProfileTuning inForceAtSample = typeArea?.InForce() ?? TypeProfileTuning.InForce;
        // At least two kinds and enough answers to adopt a winning type setting rather than hold it.
        var mixed = false;
        // The layout asset's bars: the variants already replayed, the generator, the measurement
        // of the bars in force and the evidence stamp it was taken under.
        var layoutSeen = new HashSet<LayoutTuning>();
        var layoutGenerator = new LayoutBarsGenerator(random);
        LayoutReplayReport? layoutSample = null;
        var layoutInForce = LayoutTuning.InForce;
        // Areas the caller did not supply start as exhausted, so they never keep the settled check
        // below from passing.
        var layoutExhausted = layoutArea is null;
        var layoutRound = 0;
        // A variation to retry next round instead of asking the generator for a new one.
        LayoutTuning? layoutPending = null;
        // The EvidenceStamp that the current layout sample was taken under. When it differs from
        // the area's stamp at the top of a round, the layout flow starts over.
        var layoutStamp = 0;
        string? layoutComparisonId = null;
        // The same state for the document boundaries.
        var boundarySeen = new HashSet<BoundaryTuning>();
        var boundaryGenerator = new BoundaryBarsGenerator(random);
        BoundaryReplayReport? boundarySample = null;
        var boundaryInForce = BoundaryTuning.InForce;
        var boundaryExhausted = boundaryArea is null;
        var boundaryRound = 0;
        // Groups every boundary variation measured against one sample into one comparison record.
        // A new id is issued with each new sample.
        var boundaryComparisonId = Guid.NewGuid().ToString("N");
        BoundaryTuning? boundaryPending = null;
        var boundaryStamp = 0;
        var measured = 0;
        // The label disagreements from the latest evidence measurement; Publish passes them on as
        // conflicts.
        IReadOnlyList<string> confusions = Array.Empty<string>();
        // Keys of experiments already run this session. It is never cleared when the evidence
        // changes. Dedicated keys combine the plan's evidence and schema keys; instruction keys
        // join document type, field, instruction and evidence count. A proposal with a higher
        // evidence count therefore gets a new key and is trialled again.
        var trialled = new HashSet<string>(StringComparer.Ordinal);
        // Newest first. The refusals list is trimmed back to 12 after each insert.
        var promotions = new List<string>();
        var refusals = new List<string>();
        // Consecutive yields of the reading learner. It is reset by a completed reading call and
        // by reaching ReadingYieldLimit.
        var sinceYield = 0;
        // Consecutive line-item failures. At ConsecutiveRoundFailureLimit, tablesHeld stops the
        // flow for the rest of this run; both are locals, so the next Start clears them.
        var tablesInterrupted = 0;
        var tablesHeld = false;
        // Reset to zero by any round that ends without failure; NoteFailure increments it.
        var consecutiveRoundFailures = 0;
        // Tick times of recent failures, oldest first, pruned to the last hour by NoteFailure.
        var recentRoundFailures = new Queue<long>();
        // Set while the evidence is being re-read, so a failure there forces another read.
        var refreshing = false;
        // The variation being replayed; a failed replay retries the same one.
        LayoutTuning? layoutInFlight = null;
        BoundaryTuning? boundaryInFlight = null;

        // Reports a failed round; false once the failures are too many or too frequent to go on.
        bool NoteFailure(Exception exception, EngineFailureSite site)
        {
            EngineFailureLog.Handled(site, exception);
            var now = Environment.TickCount64;
            recentRoundFailures.Enqueue(now);
            // The entry just added has age zero, so this loop stops before emptying the queue, and
            // Peek never runs on an empty queue.
            while (now - recentRoundFailures.Peek() > RoundFailureWindowMilliseconds)
                recentRoundFailures.Dequeue();
            if (++consecutiveRoundFailures >= ConsecutiveRoundFailureLimit || recentRoundFailures.Count >= WindowRoundFailureLimit)
                return false;
            // Only reached when the loop will carry on. When the limit is hit, publishing is left
            // to the outer handler, which records the ending failure instead.
            PublishOperationalFailure(session, session.Status!.Area, tried, refused, promotions, refusals,
                "Learning hit a problem and will carry on shortly. Your saved lessons are unchanged.");
            return true;
        }

        // Copies the ledger's failure count and held learners into the live status; it does
        // nothing when no ledger was supplied.
        void RecordReadingFailures()
        {
            var failures = fieldArea?.ReadingFailures;
            if (failures is null) return;
            lock (_gate)
                session.Status = session.Status! with
                {
                    LearnerFailureCount = failures.Failures,
                    HeldLearners = failures.Held
                };
        }

        // Passed to the field learners as their narration sink. Each call publishes under the
        // Field values area, clears NothingToImprove and requests a checkpoint, which the throttle
        // may skip.
        void SayField(string message)
        {
            lock (_gate) session.Status = session.Status! with
            {
                Area = "Field values",
                NothingToImprove = false,
                UpdatedAt = DateTimeOffset.UtcNow,
                Narration = message
            };
            Checkpoint(session);
        }

        // The line-item twin of SayField, publishing under the Line items area.
        void SayTable(string message)
        {
            lock (_gate) session.Status = session.Status! with
            {
                Area = "Line items",
                NothingToImprove = false,
                UpdatedAt = DateTimeOffset.UtcNow,
                Narration = message
            };
            Checkpoint(session);
        }

        try
        {
        // Cancellation is checked only between rounds; inside a round it arrives through
        // token-aware calls, ThrowIfCancellationRequested and WaitOne returning true.
        while (!cancellation.IsCancellationRequested)
        {
            // roundFailed drives the backoff in the finally. rethrown skips that finally's
            // checkpoint when the loop is giving up, so the failure goes straight to the outer
            // handler.
            var roundFailed = false;
            var rethrown = false;
            try
            {
            try
            {
                // Read every round. Only a change in the signature triggers the costly
                // re-measurement below.
                var evidence = readEvidence();
                // Hashes the label count, each document id ordinally and each type name
                // case-insensitively, in order. Changes that touch only the Ids sets, or only the
                // letter case of a type, leave it unchanged.
                var signatureNow = EvidenceSignature(evidence.Labels);
                if (signatureNow != signature)
                {
                    // Set for the duration of the re-read, so a failure part-way through clears
                    // the signature in the round's catch and forces another read.
                    refreshing = true;
                    signature = signatureNow;
                    labels = [.. evidence.Labels];
                    examples = evidence.Examples;
                    var kinds = labels.Select(label => label.TypeName).Distinct(StringComparer.OrdinalIgnoreCase).Count();
                    // Type winners are adopted only with at least two kinds and eight answers.
                    // Seven answers across three kinds stays unmixed, so a winner is held rather
                    // than promoted.
                    mixed = typeArea is not null && kinds >= 2 && labels.Count >= 8;
                    inForceAtSample = typeArea?.InForce() ?? TypeProfileTuning.InForce;
                    // Run with no candidate tunings measures only the setting in force, which
                    // yields the champion score, the measured count and the disagreements.
                    var run = LearningSession.Run(jobId, labels, examples, json, Array.Empty<TypeProfileTuning>(),
                        start, DateTimeOffset.UtcNow, inForceAtSample);
                    champion = run.Champion;
                    measured = run.LabelsMeasured;
                    confusions = run.LabelDisagreements;
                    attempted.Clear();
                    // The candidates measured against the superseded evidence are retired into the
                    // status history rather than dropped.
                    if (candidates.Count > 0)
                        lock (_gate) session.Status = session.Status! with
                        {
                            // Retired comparisons are kept newest first, at most 12.
                            RetiredTypeComparisons = new[]
                                {
                                    new LearningTypeComparison(Guid.NewGuid().ToString("N"), session.Status.UpdatedAt,
                                        LearningAttemptProjection.RetainTypeAttempts(candidates, best))
                                }
                                .Concat(session.Status.RetiredTypeComparisons ?? Array.Empty<LearningTypeComparison>())
                                .Take(12)
                                .ToArray()
                        };
                    candidates.Clear();
                    best = null;
                    lock (_gate) session.Status = session.Status! with
                    {
                        // Folds the current counts into the session-long totals before they are
                        // zeroed, so the totals survive the re-read.
                        TriedEarlier = session.Status.TriedEarlier + tried,
                        RefusedEarlier = session.Status.RefusedEarlier + refused
                    };
                    tried = 0;
                    refused = 0;
                    // New type candidates are generated around the setting now in force, with
                    // their cursors restarted.
                    generator.Anchor(inForceAtSample);
                    // Layout state is reset with the evidence, but boundary state is not: it
                    // follows only its own evidence stamp.
                    layoutSeen.Clear();
                    layoutSample = null;
                    layoutExhausted = layoutArea is null;
                    layoutRound = 0;
                    layoutPending = null;
                    // Publish rebuilds the status under the Document type area. The measured count
                    // falls short of the answer count when only the newest 120 of each type are
                    // scored.
                    Publish(session, jobId, start, tried, refused, labels.Count, measured, champion, best, candidates, confusions,
                        measured == labels.Count
                            ? $"Re-reading the evidence · {labels.Count} confirmed answers"
                            : $"Re-reading the evidence · {labels.Count} confirmed answers · scoring the newest 120 of each type");
                    refreshing = false;
                    typeExhaustedForEvidence = false;
                    // A resumed settled conclusion is honoured only on the first read, and only
                    // when the evidence it was settled on is unchanged.
                    if (resumeSettled is not null)
                    {
                        // Taken on the first read, whether or not it matches, so a later evidence
                        // change can never revive it.
                        var carried = resumeSettled;
                        resumeSettled = null;
                        // The signature and both stamps must match. If the carried layout stamp is
                        // 5 but the area now reports 6, nothing is marked exhausted and every
                        // search runs again.
                        if (carried.Signature == signatureNow &&
                            carried.LayoutStamp == (layoutArea?.EvidenceStamp() ?? 0) &&
                            carried.BoundaryStamp == (boundaryArea?.EvidenceStamp() ?? 0))
                        {
                            typeExhaustedForEvidence = true;
                            layoutExhausted = true;
                            layoutStamp = carried.LayoutStamp;
                            boundaryExhausted = true;
                            boundaryStamp = carried.BoundaryStamp;
                        }
                    }
                }

                // A resumed settled conclusion lasts only while its evidence is unchanged and
                // nothing has been promoted since.
                if (session.ResumedSettledOn is { } retainedSettled &&
                    (retainedSettled.Signature != signature ||
                     promotions.Count > 0 ||
                     retainedSettled.LayoutStamp != (layoutArea?.EvidenceStamp() ?? 0) ||
                     retainedSettled.BoundaryStamp != (boundaryArea?.EvidenceStamp() ?? 0)))
                    lock (_gate) session.ResumedSettledOn = null;

                // Field work that could not run this round keeps the loop from claiming it has settled.
                var pendingFieldWork = false;
                // Busy counts only when a reading learner exists; a busy area marks field work as
                // pending, which blocks a settled claim this round.
                var fieldBusy = fieldArea?.Reading is not null && fieldArea.Busy();
                if (fieldBusy) pendingFieldWork = true;

                var readingFunction = fieldArea?.Reading;
                if (readingFunction is not null && !fieldBusy)
                {
                    var contextualFailed = false;
                    try
                    {
                        // Blocks the worker thread until the learner finishes; the loop is
                        // synchronous from start to end.
                        var contextual = readingFunction(SayField, cancellation).GetAwaiter().GetResult();
                        // A reading call that completed clears the run of yields.
                        sinceYield = 0;
                        RecordReadingFailures();
                        if (contextual is not null)
                        {
                            // An operational failure is listed as a refusal and ends the round,
                            // but it is not counted as tried and does not feed NoteFailure's
                            // limits.
                            if (contextual.OperationalFailure)
                            {
                                refusals.Insert(0, contextual.Summary);
                                if (refusals.Count > 12) refusals.RemoveRange(12, refusals.Count - 12);
                                PublishOperationalFailure(session, "Field values", tried, refused, promotions, refusals, contextual.Summary);
                                continue;
                            }
                            // Only measured outcomes count as tried.
                            if (contextual.Measured) tried++;
                            // The measured comparison behind a measured outcome is recorded once per attempt.
                            if (contextual.Measured)
                            {
                                // A measured outcome without a comparison records nothing.
                                // RecordComparison drops attempts whose total differs from those
                                // already in the comparison.
                                var comparison = contextual.Comparison;
                                if (comparison is not null)
                                    foreach (var attempt in comparison.Attempts)
                                        RecordComparison(session, comparison.Id, comparison.Target, attempt);
                            }
                            // An unmeasured outcome that was not applied still appears among the
                            // refusals, but it is not added to the refused count.
                            if (contextual.Applied) promotions.Insert(0, contextual.Summary);
                            else { if (contextual.Measured) refused++; refusals.Insert(0, contextual.Summary); }
                            if (refusals.Count > 12) refusals.RemoveRange(12, refusals.Count - 12);
                            lock (_gate) session.Status = session.Status! with
                            {
                                Tried = tried,
                                Refused = refused,
                                Promotions = promotions.ToArray(),
                                Refusals = refusals.ToArray()
                            };
                            SayField(contextual.Summary);
                            // A reading outcome ends the round. Reading is asked again first next
                            // round, so later areas run only when it returns null, is busy or has
                            // yielded too often.
                            continue;
                        }
                    }
                    catch (DedicatedLearningYieldException)
                    {
                        RecordReadingFailures();
                        SayField("Learning will retry when current work settles. Your saved lessons are unchanged.");
                        // WaitOne returns true when the token is cancelled, which breaks the loop
                        // instead of pausing the full interval.
                        if (cancellation.WaitHandle.WaitOne(RoundFailureBackoffMilliseconds))
                            break;
                        // The first two consecutive yields restart the round at reading. The third
                        // resets the count and lets this round fall through to the later areas, so
                        // yields 1 and 2 continue and yield 3 proceeds.
                        contextualFailed = ++sinceYield < ReadingYieldLimit;
                        if (!contextualFailed) sinceYield = 0;
                        pendingFieldWork = true;
                    }
                    catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
                    {
                        break;
                    }
                    if (contextualFailed) continue;
                }

                // The line-item flow is set aside for the rest of the session once it has failed
                // three times in a row.
                var tablesBusy = fieldArea?.Tables is not null && !tablesHeld && fieldArea.Busy();
                // A busy line-item area marks field work pending, so the session cannot claim it
                // has settled.
                if (tablesBusy) pendingFieldWork = true;
                var tablesFunction = fieldArea?.Tables;
                if (tablesFunction is not null && !tablesHeld && !tablesBusy)
                {
                    try
                    {
                        var table = tablesFunction(SayTable, cancellation).GetAwaiter().GetResult();
                        // A completed call clears the run of interruptions, including a null
                        // outcome.
                        tablesInterrupted = 0;
                        if (table is not null)
                        {
                            // Handled like a reading operational failure: listed, published and
                            // ending the round, without being counted as tried.
                            if (table.OperationalFailure)
                            {
                                refusals.Insert(0, table.Summary);
                                if (refusals.Count > 12) refusals.RemoveRange(12, refusals.Count - 12);
                                PublishOperationalFailure(session, "Line items", tried, refused, promotions, refusals, table.Summary);
                                continue;
                            }
                            if (table.Measured) tried++;
                            if (table.Applied) promotions.Insert(0, table.Summary);
                            else { if (table.Measured) refused++; refusals.Insert(0, table.Summary); }
                            if (refusals.Count > 12) refusals.RemoveRange(12, refusals.Count - 12);
                            lock (_gate) session.Status = session.Status! with
                            {
                                Tried = tried,
                                Refused = refused,
                                Promotions = promotions.ToArray(),
                                Refusals = refusals.ToArray()
                            };
                            SayTable(table.Summary);
                            continue;
                        }
                    }
                    catch (DedicatedLearningYieldException)
                    {
                        // A yield pauses and restarts the round. It is not counted as an
                        // interruption, so it never leads to tablesHeld.
                        SayTable("Learning paused for processing. Your saved lessons are unchanged.");
                        if (cancellation.WaitHandle.WaitOne(RoundFailureBackoffMilliseconds))
                            break;
                        continue;
                    }
                    catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
                    {
                        break;
                    }
                    catch (Exception exception)
                    {
                        // A failed line-item experiment must not end the other flows.
                        EngineFailureLog.Handled(EngineFailureSite.LearningExperiment, exception);
                        // The third consecutive failure holds the flow for the rest of this run;
                        // below that, the work stays pending and the settled claim stays blocked.
                        tablesHeld = ++tablesInterrupted >= ConsecutiveRoundFailureLimit;
                        if (!tablesHeld) pendingFieldWork = true;
                        var message = tablesHeld ? "Line items: the experiment could not finish and is set aside until learning next starts. Your saved lessons are unchanged."
                            : "Line items: the experiment could not finish and will be tried again shortly. Your saved lessons are unchanged.";
                        // Removing the message before inserting it keeps a single copy of a
                        // repeated message at the top of the list.
                        refusals.Remove(message);
                        refusals.Insert(0, message);
                        if (refusals.Count > 12) refusals.RemoveRange(12, refusals.Count - 12);
                        PublishOperationalFailure(session, "Line items", tried, refused, promotions, refusals, message);
                    }
                }

                // Dedicated experiments run only while the field area is idle; when it is busy
                // this block is skipped without marking work pending.
                var dedicated = fieldArea?.Dedicated;
                if (dedicated is not null && !fieldArea!.Busy())
                {
                    // Takes the first plan whose evidence and schema keys have not been trialled.
                    // A plan whose evidence key changes is therefore offered again.
                    var plan = dedicated.ReadPlans().FirstOrDefault(option =>
                        !trialled.Contains("dedicated:" + option.EvidenceKey + ":" + option.SchemaKey));
                    if (plan is not null)
                    {
                        SayField($"Testing how to read {plan.Field} on {plan.DocumentType} · keeping {plan.Validation.Count} documents for the final check");
                        try
                        {
                            var result = dedicated.Run(plan, SayField, cancellation).GetAwaiter().GetResult();
                            // If cancellation arrived during Run, the result is not completed and
                            // the catch below ends the loop.
                            cancellation.ThrowIfCancellationRequested();
                            var completion = dedicated.Complete(plan, result);
                            // Marked only after Complete succeeds; a failing Complete is marked in
                            // the general catch instead, so a plan is never retried after an
                            // error.
                            trialled.Add("dedicated:" + plan.EvidenceKey + ":" + plan.SchemaKey);
                            // Every search measurement counts as tried, and each failing one as
                            // refused, plus one more when validation ran but adoption was not
                            // allowed. With 5 measurements, 2 failing, and a validation that
                            // blocked adoption, tried rises by 5 and refused by 3.
                            tried += result.Search.Count;
                            refused += result.Search.Count(measurement => !measurement.Passes);
                            if (!result.CanAdopt && result.Validation is not null) refused++;
                            if (completion.Applied) promotions.Insert(0, completion.Summary);
                            else refusals.Insert(0, completion.Summary);
                            if (refusals.Count > 12) refusals.RemoveRange(12, refusals.Count - 12);
                            lock (_gate) session.Status = session.Status! with
                            {
                                Tried = tried,
                                Refused = refused,
                                Promotions = promotions.ToArray(),
                                Refusals = refusals.ToArray()
                            };
                            SayField(completion.Summary);
                        }
                        catch (DedicatedLearningYieldException)
                        {
                            // The experiment is not marked tried: it retries once real work clears.
                            SayField("Learning paused for processing. Your saved lessons are unchanged.");
                            if (cancellation.WaitHandle.WaitOne(RoundFailureBackoffMilliseconds))
                                break;
                            continue;
                        }
                        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
                        {
                            break;
                        }
                        catch (Exception exception)
                        {
                            EngineFailureLog.Handled(EngineFailureSite.LearningExperiment, exception);
                            // A plan that threw is marked tried so it is not offered again this
                            // run; the error text becomes a refusal.
                            trialled.Add("dedicated:" + plan.EvidenceKey + ":" + plan.SchemaKey);
                            var message = $"{plan.Field} on {plan.DocumentType}: the experiment could not finish: {exception.Message}";
                            refusals.Insert(0, message);
                            if (refusals.Count > 12) refusals.RemoveRange(12, refusals.Count - 12);
                            PublishOperationalFailure(session, "Field values", tried, refused, promotions, refusals, message);
                        }
                        // Any dedicated plan attempt ends the round, so instruction proposals,
                        // boundaries, layout and type wait until no untried plan remains or the
                        // area is busy.
                        continue;
                    }
                }

                // With a dedicated learner present, instruction proposals are never read: the
                // dedicated plans take their place.
                var instructionProposals = fieldArea?.Dedicated is not null
                    ? Array.Empty<FieldInstructionProposal>()
                    : fieldArea?.ReadProposals() ?? Array.Empty<FieldInstructionProposal>();

                // A proposal needs at least four answers. Its key includes the evidence count, so
                // the same instruction with more evidence is trialled anew.
                var pending = instructionProposals
                    .Where(proposal => proposal.Answers >= 4)
                    .FirstOrDefault(proposal => !trialled.Contains($"{proposal.DocumentType}|{proposal.FieldName}|{proposal.Instruction}|{proposal.Evidence}"));
                if (pending is not null && fieldArea is not null && !fieldArea.Busy())
                {
                    // The label used in the narration: the field alone when the proposal applies
                    // to every document type.
                    var plural = pending.DocumentType is null ? pending.FieldName : $"{pending.FieldName} on {pending.DocumentType}";
                    lock (_gate)
                        session.Status = session.Status! with
                        {
                            Area = "Field values",
                            NothingToImprove = false,
                            UpdatedAt = DateTimeOffset.UtcNow,
                            Promotions = promotions.ToArray(),
                            Refusals = refusals.ToArray(),
                            Narration = pending.Evidence > pending.Answers
                                ? $"Re-reading {pending.Answers} of {pending.Evidence} answered documents for {plural}, with and without new guidance…"
                                : $"Re-reading {pending.Answers} answered documents for {plural}, with and without new guidance…"
                        };
                    FieldInstructionTrial trial;
                    try
                    {
                        trial = fieldArea.RunTrial(pending.FieldName, pending.DocumentType, pending.Instruction, cancellation).GetAwaiter().GetResult();
                    }
                    catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
                    {
                        break;
                    }
                    catch (Exception exception)
                    {
                        // A failed trial is marked tried so it is not offered again, and the
                        // other experiments carry on.
                        EngineFailureLog.Handled(EngineFailureSite.LearningExperiment, exception);
                        var message = $"{plural}: the trial failed: {exception.Message}";
                        refusals.Insert(0, message);
                        if (refusals.Count > 12) refusals.RemoveRange(12, refusals.Count - 12);
                        trialled.Add($"{pending.DocumentType}|{pending.FieldName}|{pending.Instruction}|{pending.Evidence}");
                        PublishOperationalFailure(session, "Field values", tried, refused, promotions, refusals, message);
                        continue;
                    }

                    // An interrupted trial is not marked trialled, so it is retried after the
                    // pause once the queued work has cleared.
                    if (trial.Interrupted)
                    {
                        lock (_gate) session.Status = session.Status! with
                        {
                            Area = "Field values",
                            NothingToImprove = false,
                            UpdatedAt = DateTimeOffset.UtcNow,
                            Narration = $"Field values: paused the {plural} trial when queued work arrived; it will retry when the machine is idle."
                        };
                        if (cancellation.WaitHandle.WaitOne(RoundFailureBackoffMilliseconds)) break;
                        continue;
                    }

                    trialled.Add($"{pending.DocumentType}|{pending.FieldName}|{pending.Instruction}|{pending.Evidence}");
                    tried++;
                    // Every document the guidance broke must be outweighed four times by documents it fixed.
                    var fixedCount = trial.AfterContent - trial.BeforeContent + trial.ContentRegressions;
                    string outcome;
                    // Promotion needs at least four judged documents, at least two right without
                    // the guidance, a net gain, and the four-to-one ratio of fixed to broken
                    // documents.
                    if (trial.Judged >= 4
                        && trial.BeforeContent >= 2
                        && trial.AfterContent > trial.BeforeContent && fixedCount >= 4 * trial.ContentRegressions)
                    {
                        // Promote applies the instruction and returns the text recorded as the
                        // promotion.
                        outcome = fieldArea.Promote(pending.FieldName, pending.DocumentType, pending.Instruction, trial);
                        promotions.Insert(0, outcome);
                    }
                    else
                    {
                        refused++;
                        // The refusal message names the first condition that failed, checked in
                        // the same order as the promotion test.
                        outcome = trial.Judged < 4
                            ? $"{plural}: only {trial.Judged} answered documents could be judged, and four is the floor."
                            : trial.BeforeContent < 2
                            ? $"{plural}: only {trial.BeforeContent} of the {trial.Judged} judged documents read right without the guidance: with nothing right to protect, the no-harm check cannot mean anything. Held for more confirmed answers."
                            : trial.ContentRegressions > 0 && trial.AfterContent > trial.BeforeContent
                            ? $"{plural}: the guidance broke {trial.ContentRegressions} document(s) that were right without it and fixed only {fixedCount}; each needs 4. Refused."
                            : trial.ContentRegressions > 0
                            ? $"{plural}: the guidance broke {trial.ContentRegressions} document(s) that were right without it. Refused."
                            : $"{plural}: the guidance changed nothing ({trial.BeforeContent} right before, {trial.AfterContent} after).";
                        refusals.Insert(0, outcome);
                    }
                    if (refusals.Count > 12) refusals.RemoveRange(12, refusals.Count - 12);
                    lock (_gate)
                        session.Status = session.Status! with
                        {
                            Area = "Field values",
                            NothingToImprove = false,
                            UpdatedAt = DateTimeOffset.UtcNow,
                            Tried = tried,
                            Refused = refused,
                            Promotions = promotions.ToArray(),
                            Refusals = refusals.ToArray(),
                            Narration = outcome
                        };
                    // A trial, promoted or refused, ends the round.
                    continue;
                }

                // The document-break flow restarts whenever its evidence has moved.
                if (boundaryArea is not null && boundaryArea.EvidenceStamp() != boundaryStamp)
                { boundarySample = null; boundarySeen.Clear(); boundaryPending = null; boundaryExhausted = false; boundaryRound = 0; }

                // The flow runs only while it is not exhausted and the area is idle. When the area
                // is busy, the round falls through to layout and type, and the settled check
                // cannot pass because boundaryExhausted is still false.
                if (boundaryArea is not null && !boundaryExhausted && !boundaryArea.Busy())
                {
                    // The first pass of a sweep measures the bars in force; that sample is the
                    // baseline every variation must beat.
                    if (boundarySample is null)
                    {
                        boundaryInForce = boundaryArea.InForce();
                        // Captured before the replay and checked again after it, so a replay
                        // overtaken by new evidence is thrown away.
                        boundaryStamp = boundaryArea.EvidenceStamp();
                        lock (_gate) session.Status = session.Status! with
                        {
                            Area = "Document breaks",
                            NothingToImprove = false,
                            UpdatedAt = DateTimeOffset.UtcNow,
                            Narration = "Document breaks: measuring the bars in force against settled pairs…"
                        };
                        var sample = boundaryArea.Replay(boundaryInForce);
                        // Only the sample is discarded here; next round, the stamp check at the
                        // top sees the moved stamp and resets the rest of the flow.
                        if (boundaryArea.EvidenceStamp() != boundaryStamp) { boundarySample = null; boundarySeen.Clear(); boundaryPending = null; continue; }
                        // A sweep already running elsewhere is waited out; any other note holds
                        // the flow until its evidence moves.
                        if (sample.Note is not null)
                        {
                            // Another sweep holding the store is detected by this text in the
                            // note; the loop pauses and measures again, without holding the flow.
                            if (sample.Note.Contains("already running", StringComparison.Ordinal))
                            {
                                if (cancellation.WaitHandle.WaitOne(RoundFailureBackoffMilliseconds)) break;
                                continue;
                            }
                            boundaryExhausted = true;
                            const string BoundaryHold = "Document breaks: holding the sweep: ";
                            var boundaryNote = BoundaryHold + sample.Note + ".";
                            // The same hold repeated round after round adds no further copies
                            // while it is still the newest refusal.
                            if (refusals.Count == 0 || refusals[0] != boundaryNote) refusals.Insert(0, boundaryNote);
                            if (refusals.Count > 12) refusals.RemoveRange(12, refusals.Count - 12);
                            lock (_gate) session.Status = session.Status! with
                            {
                                Area = "Document breaks",
                                NothingToImprove = false,
                                UpdatedAt = DateTimeOffset.UtcNow,
                                Refusals = refusals.ToArray(),
                                Narration = boundaryNote
                            };
                        }
                        else
                        {
                            boundarySample = sample;
                            // A fresh comparison id, so variations measured against this baseline
                            // group apart from earlier ones.
                            boundaryComparisonId = Guid.NewGuid().ToString("N");
                            boundaryGenerator.Anchor(boundaryInForce);
                            var mining = sample.Mining;
                            var validation = sample.Validation;
                            // The sweep needs enough settled pairs, and starts and continuations in
                            // both the mining and the held-back slice.
                            if (sample.Labels < 8 || sample.Starts < 2 || sample.Continuations < 2 ||
                                mining is null || mining.Starts == 0 || mining.Continuations == 0 ||
                                validation is null || validation.Starts == 0 || validation.Continuations == 0)
                            {
                                boundaryExhausted = true;
                                // The wait is named by the first shortfall in the order starts,
                                // continuations, pairs; one verified start reads "1 more verified
                                // document start(s)".
                                var what = sample.Starts < 2
                                    ? $"{2 - sample.Starts} more verified document start(s)"
                                    : sample.Continuations < 2
                                    ? $"{2 - sample.Continuations} more verified continuation(s)"
                                    : sample.Labels < 8
                                    ? $"{8 - sample.Labels} more settled page pairs"
                                    : "start/continuation contrast in both the mining and held-back slices";
                                const string WaitHold = "Document breaks: holding the sweep: waiting on ";
                                var note = WaitHold + what + ".";
                                if (refusals.Count == 0 || refusals[0] != note) refusals.Insert(0, note);
                                if (refusals.Count > 12) refusals.RemoveRange(12, refusals.Count - 12);
                                lock (_gate) session.Status = session.Status! with
                                {
                                    Area = "Document breaks",
                                    NothingToImprove = false,
                                    UpdatedAt = DateTimeOffset.UtcNow,
                                    Refusals = refusals.ToArray(),
                                    Narration = note
                                };
                            }
                        }
                        if (refusals.Count > 12) refusals.RemoveRange(12, refusals.Count - 12);
                        // The baseline pass ends the round after a 60 ms pause, so the variations
                        // begin next round.
                        if (cancellation.WaitHandle.WaitOne(60)) break;
                        continue;
                    }

                    // A variation deferred by an "already running" note is retried before the
                    // generator is asked for a new one.
                    var variation = boundaryPending ?? boundaryGenerator.Next(boundarySeen);
                    // When the generator is spent, the flow is marked exhausted. There is no
                    // continue here, so the round goes on to layout and type at once.
                    if (variation is null)
                    {
                        boundaryExhausted = true;
                        lock (_gate) session.Status = session.Status! with
                        {
                            Area = "Document breaks",
                            UpdatedAt = DateTimeOffset.UtcNow,
                            Narration = $"Document breaks: every worthwhile soft-bar variation judged ({boundaryRound}) · the bars in force stand"
                        };
                    }
                    else
                    {
                        lock (_gate) session.Status = session.Status! with
                        {
                            Area = "Document breaks",
                            NothingToImprove = false,
                            UpdatedAt = DateTimeOffset.UtcNow,
                            Narration = $"Document breaks: judging variation {boundaryRound + 1}: {variation.Describe()}…"
                        };
                        // Recorded while the replay runs, so a failed replay retries the same variation.
                        boundaryInFlight = variation;
                        // boundaryInFlight is set around this call. If the replay throws, the
                        // round's catch moves it to boundaryPending, so the same variation is
                        // judged again.
                        var result = boundaryArea.Replay(variation);
                        boundaryInFlight = null;
                        // Evidence moved during the replay: the result is discarded, and the stamp
                        // check at the top resets the flow next round.
                        if (boundaryArea.EvidenceStamp() != boundaryStamp) { boundarySample = null; boundarySeen.Clear(); boundaryPending = null; continue; }
                        if (result.Note is not null)
                        {
                            // Another sweep holds the store: retry this variation after a pause.
                            if (result.Note.Contains("already running", StringComparison.Ordinal))
                            {
                                boundaryPending = variation;
                                if (cancellation.WaitHandle.WaitOne(RoundFailureBackoffMilliseconds))
                                    break;
                                continue;
                            }
                            // Any other note holds the whole boundary flow until its evidence
                            // stamp moves.
                            boundaryExhausted = true;
                            boundaryPending = null;
                            const string Hold = "Document breaks: holding the sweep: ";
                            var held = Hold + result.Note + ".";
                            if (refusals.Count == 0 || refusals[0] != held) refusals.Insert(0, held);
                            if (refusals.Count > 12) refusals.RemoveRange(12, refusals.Count - 12);
                            lock (_gate) session.Status = session.Status! with
                            {
                                Area = "Document breaks",
                                NothingToImprove = false,
                                UpdatedAt = DateTimeOffset.UtcNow,
                                Refusals = refusals.ToArray(),
                                Narration = held
                            };
                            if (cancellation.WaitHandle.WaitOne(60)) break;
                            continue;
                        }
                        // A usable result: the variation is counted as judged and tried, and the
                        // generator moves on next time.
                        boundaryPending = null;
                        boundaryRound++;
                        tried++;
                        // A variation must keep every pair the bars in force got right.
                        var before = boundarySample.Rights ?? Array.Empty<string>();
                        var after = result.Rights ?? Array.Empty<string>();
                        // The Rights lists must match their counts, and after must contain every
                        // id in before. Before {a, b} and after {a, c, d} fails because b was
                        // lost.
                        var kept = before.Count == boundarySample.Right && after.Count == result.Right &&
                                   new HashSet<string>(after, StringComparer.Ordinal).IsSupersetOf(before);
                        // The mining slice must improve by more than 0.02 in fitness, not merely
                        // hold.
                        var minedBetter = boundarySample.Mining is { } miningBefore && result.Mining is { } miningAfter &&
                                          miningAfter.Fitness > miningBefore.Fitness + 0.02;
                        // The third figure is the number of pairs right before that the variation
                        // got wrong.
                        var boundaryMeasurement = new LearningAttemptMeasurement(boundaryRound, result.Right,
                            result.Labels, before.Except(after, StringComparer.Ordinal).Count(), false, "Confirmed page boundaries");
                        RecordComparison(session, boundaryComparisonId, "Document boundaries", boundaryMeasurement);
                        var heldOutBetter = boundarySample.Validation is { } validationBefore && result.Validation is { } validationAfter &&
                                            validationAfter.Fitness > validationBefore.Fitness + 0.02;
                        // Adoption needs no false starts, no lost pair, and a gain of more than
                        // 0.02 overall, on mining and on held-out data. An overall move from 0.80
                        // to 0.83 passes; one to 0.81 does not.
                        if (result.FalseStarts == 0 && kept && result.Fitness > boundarySample.Fitness + 0.02 && minedBetter && heldOutBetter)
                        {
                            string axis;
                            try
                            {
                                // Adopt receives the baseline, the result, the description as its
                                // reason and the stamp the baseline was taken under.
                                axis = boundaryArea.Adopt(variation, boundarySample, result,
                                    variation.Describe(), boundaryStamp);
                                // Recorded again with Adopted set; RecordComparison replaces the
                                // attempt with the same number rather than adding a second one.
                                RecordComparison(session, boundaryComparisonId, "Document boundaries", boundaryMeasurement with { Adopted = true });
                            }
                            catch (Exception exception)
                            {
                                EngineFailureLog.Handled(EngineFailureSite.LearningAdoption, exception);
                                // After a failed adoption the flow re-measures the bars in force
                                // next round instead of trusting the old baseline.
                                boundarySample = null;
                                boundarySeen.Clear();
                                boundaryPending = null;
                                var note = "Document breaks: adopting a winning setting failed: " + exception.Message;
                                refusals.Insert(0, note);
                                if (refusals.Count > 12) refusals.RemoveRange(12, refusals.Count - 12);
                                PublishOperationalFailure(session, "Document breaks", tried, refused, promotions, refusals, note);
                                continue;
                            }
                            promotions.Insert(0, axis);
                            // The adopted bars become the new baseline: the next round measures
                            // them afresh and the search starts again around them.
                            boundarySample = null;
                            boundarySeen.Clear();
                            boundaryPending = null;
                            lock (_gate) session.Status = session.Status! with
                            {
                                Area = "Document breaks",
                                NothingToImprove = false,
                                UpdatedAt = DateTimeOffset.UtcNow,
                                Tried = tried,
                                Promotions = promotions.ToArray(),
                                Refusals = refusals.ToArray(),
                                Narration = axis
                            };
                            continue;
                        }
                        // A variation that adds false starts or loses a right pair counts as refused.
                        if (result.FalseStarts > 0 || !kept) refused++;
                        // Refused is raised only for false starts or lost pairs; a variation that
                        // is merely not better counts as tried but not refused.
                        lock (_gate) session.Status = session.Status! with
                        {
                            Area = "Document breaks",
                            NothingToImprove = false,
                            UpdatedAt = DateTimeOffset.UtcNow,
                            Tried = tried,
                            Refused = refused,
                            Narration = $"Document breaks: {boundaryRound} variations judged · in force: right on {boundarySample.Right} of {boundarySample.Labels}, {boundarySample.FalseStarts} false starts"
                        };
                    }
                }

                // Document recognition's own flow, restarted whenever its evidence has moved.
                if (layoutArea is not null && layoutArea.EvidenceStamp() != layoutStamp)
                { layoutSample = null; layoutSeen.Clear(); layoutPending = null; layoutExhausted = false; layoutRound = 0; }
                // Same structure as the boundary flow, except that the layout replays take the
                // loop's token.
                if (layoutArea is not null && !layoutExhausted && !layoutArea.Busy())
                {
                    if (layoutSample is null)
                    {
                        layoutInForce = layoutArea.InForce();
                        layoutStamp = layoutArea.EvidenceStamp();
                        lock (_gate) session.Status = session.Status! with
                        {
                            Area = "Document recognition",
                            NothingToImprove = false,
                            UpdatedAt = DateTimeOffset.UtcNow,
                            Narration = "Document recognition: measuring the bars in force against confirmed answers…"
                        };
                        var sample = layoutArea.Replay(layoutInForce, cancellation);
                        // A cancellation during the replay surfaces here as
                        // OperationCanceledException, which the outer handler treats as a stop.
                        cancellation.ThrowIfCancellationRequested();
                        // Only the sample is cleared; the stamp check at the top of the next round
                        // resets the rest of the flow.
                        if (layoutArea.EvidenceStamp() != layoutStamp) { layoutSample = null; continue; }
                        // A replay that had to give up leaves the sample untaken, so the next
                        // round measures again.
                        if (sample.Note is null)
                        {
                            layoutSample = sample;
                            layoutComparisonId = Guid.NewGuid().ToString("N");
                            layoutGenerator.Anchor(layoutInForce);
                            // The sweep needs at least 8 confirmed answers and 2 kinds; missing
                            // kinds are named first in the wait note.
                            if (sample.Labels < 8 || sample.Kinds.Count < 2)
                            {
                                layoutExhausted = true;
                                var what = sample.Kinds.Count < 2
                                    ? "a second confirmed kind of document"
                                    : $"{8 - sample.Labels} more confirmed answers";
                                const string Hold1 = "Document recognition: holding the sweep: waiting on ";
                                var note = Hold1 + what + ".";
                                // The note goes into the local refusals list and reaches the
                                // status with the next write that copies that list.
                                if (refusals.Count == 0 || refusals[0] != note) refusals.Insert(0, note);
                            }
                        }
                        if (cancellation.WaitHandle.WaitOne(60)) break;
                        continue;
                    }

                    // A variation deferred after a note is retried before the generator is asked
                    // again.
                    var variation = layoutPending ?? layoutGenerator.Next(layoutSeen);
                    if (variation is null)
                    {
                        layoutExhausted = true;
                        lock (_gate) session.Status = session.Status! with
                        {
                            Area = "Document recognition",
                            UpdatedAt = DateTimeOffset.UtcNow,
                            Narration = $"Document recognition: every worthwhile variation judged ({layoutRound}) · the bars in force stand"
                        };
                        // Unlike the boundary flow, exhausting the layout search ends the round;
                        // the type search runs on the next round.
                        continue;
                    }

                    lock (_gate) session.Status = session.Status! with
                    {
                        Area = "Document recognition",
                        NothingToImprove = false,
                        UpdatedAt = DateTimeOffset.UtcNow,
                        Narration = $"Document recognition: judging variation {layoutRound + 1}: {variation.Describe()}…"
                    };
                    // The same recorded-pending discipline as the boundary replay above.
                    layoutInFlight = variation;
                    var result = layoutArea.Replay(variation, cancellation);
                    layoutInFlight = null;
                    cancellation.ThrowIfCancellationRequested();
                    // The evidence changed underneath this judgement: start the sweep again.
                    if (layoutArea.EvidenceStamp() != layoutStamp) { layoutPending = null; layoutSample = null; layoutSeen.Clear(); continue; }
                    // Any note, not only "already running", defers the same variation and pauses
                    // before retrying.
                    if (result.Note is not null)
                    {
                        // The replay could not run now: retry the same variation after a pause.
                        layoutPending = variation;
                        if (cancellation.WaitHandle.WaitOne(RoundFailureBackoffMilliseconds))
                            break;
                        continue;
                    }
                    if (layoutArea.EvidenceStamp() != layoutStamp) { layoutPending = null; layoutSample = null; layoutSeen.Clear(); continue; }
                    layoutPending = null;
                    layoutRound++;
                    tried++;
                    // The variation turns consolidation on where the bars in force have it off.
                    var merges = !layoutInForce.Consolidate && variation.Consolidate;
                    var layoutMeasurement = new LearningAttemptMeasurement(layoutRound, result.Right, result.Labels,
                        (layoutSample.Rights ?? Array.Empty<string>()).Except(result.Rights ?? Array.Empty<string>(), StringComparer.Ordinal).Count(),
                        false, "Document recognition from page appearance");
                    if (layoutComparisonId is not null) RecordComparison(session, layoutComparisonId, "Page appearance", layoutMeasurement);
                    // The reverse flip; it is judged by fitness like any other tune and changes
                    // only the reason text.
                    var unmerges = layoutInForce.Consolidate && !variation.Consolidate;
                    // A variation must keep every answer the bars in force got right.
                    var before = layoutSample.Rights ?? Array.Empty<string>();
                    var after = result.Rights ?? Array.Empty<string>();
                    var kept = before.Count == layoutSample.Right && after.Count == result.Right &&
                               new HashSet<string>(after, StringComparer.Ordinal).IsSupersetOf(before);
                    // A merge wins with no wrong answer, no lost right answer, no fewer right, and
                    // fewer local layouts. Going from 12 layouts to 8 with 40 right before and
                    // after is adopted even without a fitness gain.
                    var mergeWins = merges && result.Wrong == 0 && kept && result.Right >= layoutSample.Right &&
                                    result.LocalLayouts < layoutSample.LocalLayouts;
                    // Every non-merge variation, unmerges included, must show no wrong answer, no
                    // lost right answer, and a fitness gain of more than 0.02.
                    var tuneWins = !merges && result.Wrong == 0 && kept && result.Fitness > layoutSample.Fitness + 0.02;
                    if (mergeWins || tuneWins)
                    {
                        cancellation.ThrowIfCancellationRequested();
                        string axis;
                        try
                        {
                            // The reason is carried into the adoption record: a merge cites the
                            // layout counts, an unmerge is flagged, and other tunes use their
                            // description.
                            var reason = merges
                                ? $"merged {layoutSample.LocalLayouts} learned patterns into {result.LocalLayouts} without losing a right answer"
                                : unmerges
                                ? $"stopped merging after new answers made the separate patterns safer · {variation.Describe()}"
                                : variation.Describe();
                            axis = layoutArea.Adopt(variation, layoutSample, result, reason);
                        }
                        catch (Exception exception)
                        {
                            EngineFailureLog.Handled(EngineFailureSite.LearningAdoption, exception);
                            // After a failed adoption the flow re-measures the bars in force next
                            // round instead of trusting the old baseline.
                            layoutSample = null;
                            layoutSeen.Clear();
                            layoutPending = null;
                            var note = $"Document recognition: adopting a winning setting failed: {exception.Message}";
                            refusals.Insert(0, note);
                            if (refusals.Count > 12) refusals.RemoveRange(12, refusals.Count - 12);
                            PublishOperationalFailure(session, "Document recognition", tried, refused, promotions, refusals, note);
                            continue;
                        }
                        if (layoutComparisonId is not null) RecordComparison(session, layoutComparisonId, "Page appearance", layoutMeasurement with { Adopted = true });
                        promotions.Insert(0, axis);
                        // The adopted bars become the new baseline, measured afresh next round,
                        // and the generator is re-anchored around them then.
                        layoutSample = null;
                        layoutSeen.Clear();
                        layoutPending = null;
                        lock (_gate) session.Status = session.Status! with
                        {
                            Area = "Document recognition",
                            NothingToImprove = false,
                            UpdatedAt = DateTimeOffset.UtcNow,
                            Tried = tried,
                            Promotions = promotions.ToArray(),
                            Refusals = refusals.ToArray(),
                            Narration = axis
                        };
                        continue;
                    }
                    // A variation that answers wrongly counts as refused.
                    if (result.Wrong > 0) refused++;
                    // The narration always says "none wrong": a baseline is only accepted here
                    // after the sweep checks, and every adopted variation had zero wrong answers.
                    lock (_gate) session.Status = session.Status! with
                    {
                        Area = "Document recognition",
                        NothingToImprove = false,
                        UpdatedAt = DateTimeOffset.UtcNow,
                        Tried = tried,
                        Refused = refused,
                        Narration = $"Document recognition: {layoutRound} variations judged · in force: right on {layoutSample.Right} of {layoutSample.Labels}, none wrong"
                    };
                    if (cancellation.WaitHandle.WaitOne(60)) break;
                    continue;
                }

                // Every answer right and the other areas concluded: nothing to improve until new
                // answers arrive.
                if (champion.Wrong == 0 && champion.Declined == 0 && labels.Count >= 4 && layoutExhausted && boundaryExhausted)
                {
                    // Settled only when the type champion is all right on at least four answers,
                    // both bar searches are exhausted and no field work is pending. SettledOn
                    // stores the signature and stamps, so a restart can resume the conclusion.
                    lock (_gate) session.Status = session.Status! with
                    {
                        Area = "Document type",
                        NothingToImprove = !pendingFieldWork,
                        SettledOn = pendingFieldWork
                            ? null
                            : new LearningSettledEvidence(signature.GetValueOrDefault(), layoutStamp, boundaryStamp),
                        Running = true,
                        UpdatedAt = DateTimeOffset.UtcNow,
                        LabelsAvailable = labels.Count,
                        LabelsMeasured = measured,
                        Champion = champion,
                        LabelDisagreements = confusions,
                        Promotions = promotions.ToArray(),
                        Refusals = refusals.ToArray(),
                        Narration = measured == labels.Count
                            ? $"Right on all {measured} answers you have given · watching for new ones"
                            : $"Right on all {measured} answers measured: the newest 120 of each document type: watching for new ones"
                    };
                    // Settled rounds poll every 8 s for new answers or moved stamps.
                    if (cancellation.WaitHandle.WaitOne(8_000)) break;
                    continue;
                }

                // With fewer than four answers, none can be held back for checking, so the type
                // search waits and polls every 4 s.
                if (labels.Count < 4)
                {
                    Publish(session, jobId, start, tried, refused, labels.Count, measured, champion, best, candidates,
                        confusions, $"Waiting for evidence · {labels.Count} confirmed answers, needs at least 4 to hold any back");
                    if (cancellation.WaitHandle.WaitOne(4_000))
                        break;
                    continue;
                }

                // A single confirmed kind leaves no type choice to improve.
                if (labels.Select(label => label.TypeName).Distinct(StringComparer.OrdinalIgnoreCase).Count() < 2)
                {
                    // Settled here only when both bar searches are exhausted and no field work is
                    // pending; otherwise the status just reports that there is nothing to do on
                    // type.
                    lock (_gate) session.Status = session.Status! with
                    {
                        Area = "Document type",
                        NothingToImprove = layoutExhausted && boundaryExhausted && !pendingFieldWork,
                        SettledOn = layoutExhausted && boundaryExhausted && !pendingFieldWork
                            ? new LearningSettledEvidence(signature.GetValueOrDefault(), layoutStamp, boundaryStamp)
                            : null,
                        Running = true,
                        UpdatedAt = DateTimeOffset.UtcNow,
                        Tried = tried,
                        Refused = refused,
                        Promotions = promotions.ToArray(),
                        Refusals = refusals.ToArray(),
                        Narration = "One kind of document confirmed: no type choice to improve · watching for new answers"
                    };
                    if (cancellation.WaitHandle.WaitOne(8_000)) break;
                    continue;
                }

                // A resumed conclusion that is still valid skips the generator entirely for this
                // evidence.
                var tuning = typeExhaustedForEvidence ? null : generator.Next(attempted);
                // Null when the generator has spent both its axis sweep and its random budget, or
                // the conclusion was resumed. A best without a type area to adopt into is reported
                // as found but not adopted.
                if (tuning is null)
                {
                    lock (_gate)
                        session.Status = session.Status! with
                        {
                            Area = "Document type",
                            NothingToImprove = layoutExhausted && boundaryExhausted && !pendingFieldWork,
                            SettledOn = layoutExhausted && boundaryExhausted && !pendingFieldWork
                                ? new LearningSettledEvidence(signature.GetValueOrDefault(), layoutStamp, boundaryStamp)
                                : null,
                            Running = true,
                            UpdatedAt = DateTimeOffset.UtcNow,
                            Tried = tried,
                            Refused = refused,
                            Promotions = promotions.ToArray(),
                            Refusals = refusals.ToArray(),
                            Narration = best is null
                                ? $"Every worthwhile variation judged ({tried}) · the setting in force stands · watching for new answers"
                                : $"Every worthwhile variation judged ({tried}) · found but nowhere to adopt: {best.Summary}"
                        };
                    if (cancellation.WaitHandle.WaitOne(8_000)) break;
                    continue;
                }

                // Measures this single tuning against the same in-force baseline; the round number
                // is one past the count tried so far.
                var candidate = LearningSession.Run(jobId, labels, examples, json, [tuning], start,
                    DateTimeOffset.UtcNow, inForceAtSample).Candidates[0] with { Round = tried + 1 };
                tried++;
                // A candidate that regressed any answer is counted as refused, whatever its
                // verdict.
                if (candidate.RegressedSomething) refused++;
                candidates.Insert(0, candidate);
                if (candidates.Count > 60) candidates.RemoveAt(candidates.Count - 1);

                if (candidate.Verdict == "promotable")
                {
                    // best keeps the promotable candidate with the highest validation fitness; a
                    // tie keeps the earlier one.
                    if (best is null || candidate.Validation.Fitness > best.Validation.Fitness)
                        best = candidate;
                }

                // With a type area but too few answers or kinds, a winner is held. It is marked
                // with its hold reason and listed as a refusal, but not adopted.
                if (candidate.Verdict == "promotable" && typeArea is not null && !mixed)
                {
                    var distinctTypes = labels.Select(label => label.TypeName).Distinct(StringComparer.OrdinalIgnoreCase).Count();
                    // Six answers across two kinds gives "2 more confirmed answers"; a single kind
                    // names the missing second kind first.
                    var holdReason = distinctTypes < 2
                        ? "a second confirmed kind of document to measure against"
                        : $"{8 - labels.Count} more confirmed answers";
                    var note = $"Found a better setting and holding it: {candidate.Summary}: waiting on {holdReason}.";
                    candidate = candidate with { AdoptionHoldReason = $"Waiting for {holdReason}" };
                    candidates[0] = candidate;
                    // Keeps best pointing at the updated record when the held candidate is the
                    // best.
                    if (best?.Round == candidate.Round) best = candidate;
                    if (refusals.Count == 0 || refusals[0] != note) refusals.Insert(0, note);
                    if (refusals.Count > 12) refusals.RemoveRange(12, refusals.Count - 12);
                }
                else if (candidate.Verdict == "promotable" && typeArea is not null)
                {
                    string axis;
                    // Promote adopts the candidate against the champion and returns the text
                    // recorded as the promotion.
                    try { axis = typeArea.Promote(candidate, champion); }
                    catch (Exception exception)
                    {
                        EngineFailureLog.Handled(EngineFailureSite.LearningAdoption, exception);
                        // Clearing the signature makes the next round re-read and re-measure, so
                        // the search restarts from whatever is actually in force.
                        signature = null;
                        var note = $"Document type: adopting a winning setting failed: {exception.Message}";
                        refusals.Insert(0, note);
                        if (refusals.Count > 12) refusals.RemoveRange(12, refusals.Count - 12);
                        PublishOperationalFailure(session, "Document type", tried, refused, promotions, refusals, note);
                        continue;
                    }
                    promotions.Insert(0, axis);
                    // Only the newest entry is updated, since the adopted candidate was inserted
                    // first.
                    candidates[0] = candidate with { Adopted = true };
                    // The adopted setting is the new anchor: the evidence is re-read next round.
                    signature = null;
                    // The status records the kept attempts behind this adoption as the last
                    // applied comparison.
                    lock (_gate) session.Status = session.Status! with
                    {
                        Area = "Document type",
                        UpdatedAt = DateTimeOffset.UtcNow,
                        Tried = tried,
                        Promotions = promotions.ToArray(),
                        Refusals = refusals.ToArray(),
                        Narration = axis,
                        LastAppliedTypeComparison = LearningAttemptProjection.RetainTypeAttempts(candidates, best)
                    };
                    continue;
                }

                // No adoption this round: the status shows progress and the best so far, then a 60
                // ms pause precedes the next variation.
                Publish(session, jobId, start, tried, refused, labels.Count, measured, champion, best, candidates,
                    confusions, best is null
                        ? $"{tried} variations judged · nothing has beaten the current setting"
                        : $"{tried} variations judged · best so far: {best.Summary}");
                if (cancellation.WaitHandle.WaitOne(60)) break;
            }
            catch (Exception exception) when (!cancellation.IsCancellationRequested)
            {
                // Runs only when the loop is not cancelled; a cancellation exception passes to the
                // outer catch and ends the loop as a stop.
                roundFailed = true;
                // A failure while re-reading the evidence forces another read.
                if (refreshing) signature = null;
                refreshing = false;
                // An interrupted variation is retried, not skipped.
                if (layoutInFlight is not null) layoutPending = layoutInFlight;
                if (boundaryInFlight is not null) boundaryPending = boundaryInFlight;
                layoutInFlight = null;
                boundaryInFlight = null;
                // Past the failure limits the exception is rethrown, ending the loop through the
                // outer catch as a failure.
                if (!NoteFailure(exception, EngineFailureSite.LearningRound))
                {
                    rethrown = true;
                    throw;
                }
            }
            }
            finally
            {
                // Runs after every round, including ones ended by continue or break. A failed
                // checkpoint counts as a failed round and, past the limits, ends the loop.
                if (!rethrown)
                {
                    try { Checkpoint(session); }
                    catch (Exception exception) when (!cancellation.IsCancellationRequested)
                    {
                        roundFailed = true;
                        if (!NoteFailure(exception, EngineFailureSite.LearningCheckpoint))
                            throw;
                    }
                    // A good round clears the run of failures. A failed one waits 2 s times the
                    // run, so 2 s then 4 s; a cancellation cuts the wait short.
                    if (!roundFailed)
                        consecutiveRoundFailures = 0;
                    else
                        cancellation.WaitHandle.WaitOne(RoundFailureBackoffMilliseconds * consecutiveRoundFailures);
                }
            }
        }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // user stop, not a loop error
        }
        catch (Exception exception)
        {
            // Reached only when the failure limits were hit, or when a checkpoint failed past
            // them. The session ends marked as failed and the final save is attempted.
            EngineFailureLog.Handled(EngineFailureSite.LearningSessionEnded, exception);
            lock (_gate) session.Status = session.Status! with
            {
                Running = false,
                Stopping = false,
                UpdatedAt = DateTimeOffset.UtcNow,
                OperationalFailureCount = IncrementFailureCount(session.Status.OperationalFailureCount),
                EndedByFailure = true,
                Narration = "Stopped after an error: " + exception.Message
            };
            TryFinalCheckpoint(session);
            return;
        }
        // Normal exit after cancellation. The narration prefers the stop reason given by Stop or
        // StopAllAsync, then a summary of what was found.
        lock (_gate) session.Status = session.Status! with
        {
            Running = false,
            Stopping = false,
            UpdatedAt = DateTimeOffset.UtcNow,
            Narration = session.Status.StopReason ?? (promotions.Count > 0
                ? "Learning stopped. Your saved improvements are kept."
                : best is null
                    ? $"Stopped · {tried} variations judged, nothing beat the current setting"
                    : "Stopped · best found: " + best.Summary)
        };
        TryFinalCheckpoint(session);
    }

    /// <summary>
    /// Takes a Said snapshot under the lock, then writes outside it. A status identical apart from
    /// timestamps is never written. A status whose durable fields are unchanged is written at most
    /// once per 30 s unless final is set. A durable change, such as a new promotion, is written at
    /// once.
    /// </summary>
    void Checkpoint(Session session, bool final = false)
    {
        LearningStatus snapshot;
        lock (_gate) snapshot = Said(session);
        if (session.Checkpoint is null) return;

        // UpdatedAt is cleared so that timestamp-only changes compare equal.
        var content = System.Text.Json.JsonSerializer.Serialize(
            snapshot with { UpdatedAt = default });
        // The content check runs before the final flag is consulted, so even a final save is
        // skipped when nothing but timestamps changed.
        if (content == session.LastCheckpointContent) return;
        var durable = System.Text.Json.JsonSerializer.Serialize(new
        {
            snapshot.Running,
            snapshot.Stopping,
            snapshot.StopReason,
            snapshot.NothingToImprove,
            snapshot.Area,
            snapshot.Promotions,
            snapshot.Refusals,
            snapshot.Comparisons,
            snapshot.RetiredTypeComparisons,
            snapshot.LastAppliedTypeComparison,
            snapshot.OperationalFailureCount,
            snapshot.LearnerFailureCount,
            snapshot.HeldLearners,
            snapshot.SettledOn,
            snapshot.ResumedFrom
        });
        long now = Environment.TickCount64;
        // Progress-only changes, such as counts or narration with the durable fields unchanged,
        // wait out the interval.
        if (!final && durable == session.LastCheckpointDurable &&
            now - session.LastCheckpointAt < (long)ProgressCheckpointInterval.TotalMilliseconds)
            return;

        // If the callback throws, the Last fields keep their old values, so the next call tries
        // the same write again.
        session.Checkpoint(snapshot);
        session.LastCheckpointContent = content;
        session.LastCheckpointDurable = durable;
        session.LastCheckpointAt = now;
    }

    // The final status must be saved: retry a few times after short rests, then record the
    // failure in the live status.
    void TryFinalCheckpoint(Session session)
    {
        // The first failure rests 250 ms and the second 1 s. The third is logged and recorded in
        // the live status, which is not saved again.
        for (var attempt = 1; ; attempt++)
        {
            try { Checkpoint(session, final: true); break; }
            catch (Exception) when (attempt < FinalCheckpointAttempts)
            {
                Thread.Sleep(FinalCheckpointRestMilliseconds[attempt - 1]);
            }
            catch (Exception exception)
            {
                EngineFailureLog.Handled(EngineFailureSite.LearningFinalCheckpoint, exception);
                lock (_gate) session.Status = session.Status! with
                {
                    Running = false,
                    Stopping = false,
                    OperationalFailureCount = IncrementFailureCount(session.Status.OperationalFailureCount),
                    EndedByFailure = true,
                    Narration = "Learning stopped; its session report could not be saved: " + exception.Message
                };
                break;
            }
        }
    }

    /// <summary>
    /// Rebuilds the status as a type-search update: Document type area, Running true, not settled,
    /// and Stopping taken from the token. Field faults, layouts, lists, failure counts, comparisons
    /// and earlier totals carry over from the previous status; any other field takes the record's
    /// default.
    /// </summary>
    void Publish(Session session, string jobId, DateTimeOffset started, int tried, int refused,
        int labels, int measured, CandidateScore champion, LearningCandidate? best,
        IReadOnlyList<LearningCandidate> recent, IReadOnlyList<string> conflicts, string narration)
    {
        lock (_gate)
        {
            session.Status = new LearningStatus(jobId, "Document type", false, true, started, DateTimeOffset.UtcNow,
                tried, refused, session.Status?.OperationalFailureCount ?? 0, labels, measured, champion, best,
                recent.ToArray(), conflicts,
                session.Status?.FieldFaults ?? Array.Empty<FieldFault>(),
                session.Status?.Layouts ?? Empty,
                session.Status?.Promotions ?? Array.Empty<string>(),
                session.Status?.Refusals ?? Array.Empty<string>(),
                narration, session.Cancellation.IsCancellationRequested, session.Status?.StopReason)
            {
                LastAppliedTypeComparison = session.Status?.LastAppliedTypeComparison,
                RetiredTypeComparisons = session.Status?.RetiredTypeComparisons,
                Comparisons = session.Status?.Comparisons,
                LearnerFailureCount = session.Status?.LearnerFailureCount ?? 0,
                HeldLearners = session.Status?.HeldLearners,
                TriedEarlier = session.Status?.TriedEarlier ?? 0,
                RefusedEarlier = session.Status?.RefusedEarlier ?? 0
            };
        }
    }

    /// <summary>
    /// Adds one attempt to the comparison with this id and moves that comparison to the front.
    /// Attempts with no total are ignored. An attempt whose total differs from the comparison's
    /// existing attempts is dropped, so one comparison only holds attempts over the same number of
    /// answers. An attempt with an existing number replaces it; at most 60 attempts and 12
    /// comparisons are kept.
    /// </summary>
    void RecordComparison(Session session, string id, string target, LearningAttemptMeasurement attempt)
    {
        if (attempt.Total <= 0)
            return;

        lock (_gate)
        {
            var comparisons = (session.Status!.Comparisons ?? [])
                .ToList();
            var existingComparison = comparisons.Find(item => item.Id == id);
            if (existingComparison is not null &&
                existingComparison.Attempts.Any(item => item.Total != attempt.Total))
                return;

            var existing = existingComparison?.Attempts
                .Where(item => item.Attempt != attempt.Attempt)
                .ToList() ?? [];
            existing.Add(attempt);
            comparisons.RemoveAll(item => item.Id == id);
            comparisons.Insert(0, new LearningAttemptComparison(
                id,
                target,
                DateTimeOffset.UtcNow,
                existing.TakeLast(60).ToArray()));

            // Retain the twelve most recent comparisons; each keeps at most 60 attempts.
            session.Status = session.Status! with { Comparisons = comparisons.Take(12).ToArray() };
        }
    }

    /// <summary>
    /// Publishes a failure the loop will carry on from: it sets the area, counts and lists, raises
    /// the failure count and clears NothingToImprove.
    /// </summary>
    void PublishOperationalFailure(
        Session session,
        string area,
        int tried,
        int refused,
        IReadOnlyList<string> promotions,
        IReadOnlyList<string> refusals,
        string narration)
    {
        lock (_gate)
        {
            session.Status = session.Status! with
            {
                Area = area,
                NothingToImprove = false,
                UpdatedAt = DateTimeOffset.UtcNow,
                Tried = tried,
                Refused = refused,
                OperationalFailureCount = IncrementFailureCount(session.Status.OperationalFailureCount),
                Promotions = promotions.ToArray(),
                Refusals = refusals.ToArray(),
                Narration = narration
            };
        }
    }

    /// <summary>
    /// Saturates at int.MaxValue instead of wrapping to a negative count.
    /// </summary>
    static int IncrementFailureCount(int count) => count == int.MaxValue ? int.MaxValue : count + 1;

    /// <summary>
    /// Order-sensitive: the same labels in a different order give a different signature and trigger
    /// a re-read.
    /// </summary>
    static int EvidenceSignature(IReadOnlyList<(string DocumentID, string TypeName, HashSet<string> Ids)> labels)
    {
        var hash = new HashCode();
        hash.Add(labels.Count);
        foreach (var (documentId, type, _) in labels)
        {
            hash.Add(documentId, StringComparer.Ordinal);
            hash.Add(type, StringComparer.OrdinalIgnoreCase);
        }
        return hash.ToHashCode();
    }

    /// <summary>
    /// A zeroed status for a job with the given running flag and narration; both timestamps are set
    /// to now.
    /// </summary>
    static LearningStatus Idle(string jobId, bool running, string narration)
        => new(jobId, "Document type", false, running, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow,
        0, 0, 0, 0, 0, new CandidateScore(0, 0, 0, 0, 0, 0, 0), null,
        [], [], [], Empty, [], [], narration, false, null);

    /// <summary>
    /// Blocks new Starts, marks each unfinished session as stopping, keeping any reason already
    /// given, and cancels every session. The returned task completes when every worker, finished or
    /// not, has completed.
    /// </summary>
    internal Task StopAllAsync()
    {
        lock (_gate)
        {
            _disposing = true;
            foreach (var session in _sessions.Values)
            {
                if (!session.Work.IsCompleted)
                {
                    session.Status = session.Status! with
                    {
                        Running = true,
                        Stopping = true,
                        StopReason = session.Status.StopReason ?? (EngineText.ProductName + " is closing."),
                        Narration = "Stopping learning…",
                        UpdatedAt = DateTimeOffset.UtcNow
                    };
                }
                session.Cancellation.Cancel();
            }
            return Task.WhenAll(_sessions.Values.Select(session => session.Work));
        }
    }

    /// <summary>
    /// Read and written only under _gate; once set it is never cleared.
    /// </summary>
    bool _disposing;

    /// <summary>
    /// How often an unchanged durable projection may still be rewritten with fresh progress.
    /// </summary>
    internal static readonly TimeSpan ProgressCheckpointInterval = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Cancels all sessions and returns without waiting; callers needing the workers finished
    /// should await StopAllAsync instead.
    /// </summary>
    public void Dispose()
    {
        // Stops every session without waiting for them to finish.
        _ = StopAllAsync();
    }

    /// <summary>
    /// The layouts value used when no earlier status supplies one.
    /// </summary>
    static readonly LearnedLayouts Empty = new(0, 0, 0, 0, [], 0, null, null, null, null, null, false);

    /// <summary>Bounded variants around a stable anchor: each axis is stepped along its ladder in turn, then random combinations are sampled up to a budget.</summary>
    sealed class TuningGenerator
    {
        /// <summary>
        /// The ladders of values each axis may take; WithAxis steps through them in this order.
        /// </summary>
        static readonly int[] Examples = [1, 2, 3, 4, 5];
        static readonly double[] Stability = [0.40, 0.50, 0.60, 0.70, 0.75, 0.80, 0.85];
        static readonly double[] Distinguishing = [0.10, 0.15, 0.20, 0.25, 0.30, 0.40, 0.50];
        static readonly int[] Cues = [1, 2, 3, 4];
        static readonly double[] Coverage = [0.10, 0.15, 0.20, 0.25, 0.30, 0.35, 0.45];
        static readonly double[] Margin = [0.03, 0.06, 0.09, 0.12, 0.16, 0.20, 0.30];
        static readonly double[] Neighbour = [0, 0.15, 0.20, 0.30];
        const int AxisCount = 7;
        // The random search ends here.
        const int FarBudget = 400;
        /// <summary>
        /// Shared with the other generators, so draws here shift their random sequences.
        /// </summary>
        private Random random;
        TypeProfileTuning? _anchor;
        /// <summary>
        /// The axis being swept, the next step on its ladder, how many axes are finished, and the
        /// random draws spent.
        /// </summary>
        int _axis, _step, _axesSwept, _far;

        public TuningGenerator(Random random) { this.random = random; _anchor = TypeProfileTuning.InForce; }

        /// <summary>
        /// Resets the cursors, so the whole search starts again around the new anchor; the caller's
        /// seen set is what stops repeats.
        /// </summary>
        public void Anchor(TypeProfileTuning anchor)
        {
            _anchor = anchor;
            _axis = 0; _step = 0; _axesSwept = 0; _far = 0;
        }

        /// <summary>
        /// First sweeps each of the seven axes one step at a time, changing one field of the
        /// anchor: up to 41 variants across 5, 7, 7, 4, 7, 7 and 4 steps. Then it draws up to 400
        /// random combinations. It returns null once both are spent.
        /// </summary>
        public TypeProfileTuning? Next(HashSet<TypeProfileTuning> seen)
        {
            while (_axesSwept < AxisCount)
            {
                if (_step >= LadderLength(_axis))
                {
                    // Wraps to axis 0 after the last one; the sweep still ends because _axesSwept
                    // reaches AxisCount.
                    _axis = (_axis + 1) % AxisCount;
                    _step = 0;
                    _axesSwept++;
                    continue;
                }
                var candidate = WithAxis(_axis, _step++);
                // seen.Add both tests and records, so a variant returned once is never returned
                // again until the caller clears the set.
                if (candidate == _anchor || !seen.Add(candidate)) continue;
                return candidate;
            }
            // Every draw spends budget, even a rejected duplicate, so fewer than 400 new variants
            // may come out.
            while (_far < FarBudget)
            {
                _far++;
                var candidate = new TypeProfileTuning(
                    Examples[random.Next(Examples.Length)],
                    Stability[random.Next(Stability.Length)],
                    Distinguishing[random.Next(Distinguishing.Length)],
                    Cues[random.Next(Cues.Length)],
                    Coverage[random.Next(Coverage.Length)],
                    Margin[random.Next(Margin.Length)],
                    Neighbour[random.Next(Neighbour.Length)]);
                if (candidate == _anchor || !seen.Add(candidate)) continue;
                return candidate;
            }
            return null;
        }

        static int LadderLength(int axis) => axis switch
        {
            0 => Examples.Length, 1 => Stability.Length, 2 => Distinguishing.Length,
            3 => Cues.Length, 4 => Coverage.Length, 5 => Margin.Length, _ => Neighbour.Length
        };

        TypeProfileTuning WithAxis(int axis, int step) => axis switch
        {
            0 => _anchor! with { ExamplesNeeded = Examples[step] },
            1 => _anchor! with { StabilityShare = Stability[step] },
            2 => _anchor! with { DistinguishingShare = Distinguishing[step] },
            3 => _anchor! with { MatchingCuesNeeded = Cues[step] },
            4 => _anchor! with { CoverageFloor = Coverage[step] },
            5 => _anchor! with { WinningMargin = Margin[step] },
            _ => _anchor! with { NeighbourBar = Neighbour[step] },
        };
    }

    /// <summary>
    /// Document boundaries' variant search: each soft bar is stepped along its ladder around the
    /// anchor in turn, then random combinations are sampled up to a budget. The anchor is stable
    /// for the round, so every variant is judged against what the current bars actually do.
    /// </summary>
    sealed class BoundaryBarsGenerator
    {
        /// <summary>
        /// Ladders for the five soft bars. The single-axis sweep yields up to 24 variants (6, 4, 5,
        /// 4 and 5 steps) before up to 30 random draws.
        /// </summary>
        static readonly double[] StartSimilarity = [0.25, 0.27, 0.30, 0.35, 0.40, 0.45];
        static readonly double[] StartMargin = [0.08, 0.12, 0.16, 0.20];
        static readonly double[] ContinuationSimilarity = [0.35, 0.40, 0.45, 0.50, 0.55];
        static readonly double[] ContinuationMargin = [0.10, 0.15, 0.20, 0.25];
        static readonly double[] ProfileSimilarity = [0.40, 0.45, 0.50, 0.55, 0.60];
        const int AxisCount = 5;
        const int FarBudget = 30;
        private Random random;
        BoundaryTuning? _anchor;
        int _axis, _step, _axesSwept, _far;

        /// <summary>
        /// Anchored at the shipped bars until Loop re-anchors it on the bars in force.
        /// </summary>
        public BoundaryBarsGenerator(Random random) { this.random = random; _anchor = BoundaryTuning.InForce; }

        public void Anchor(BoundaryTuning anchor)
        {
            _anchor = anchor;
            _axis = 0; _step = 0; _axesSwept = 0; _far = 0;
        }

        /// <summary>
        /// The same two-phase search as the type generator: one bar stepped at a time around the
        /// anchor, then random combinations, and null when both are spent.
        /// </summary>
        public BoundaryTuning? Next(HashSet<BoundaryTuning> seen)
        {
            while (_axesSwept < AxisCount)
            {
                if (_step >= LadderLength(_axis))
                {
                    _axis = (_axis + 1) % AxisCount;
                    _step = 0;
                    _axesSwept++;
                    continue;
                }
                var candidate = WithAxis(_axis, _step++);
                // The anchor itself is skipped, and seen.Add records the variant so a later call
                // never repeats it.
                if (candidate == _anchor || !seen.Add(candidate)) continue;
                return candidate;
            }
            while (_far < FarBudget)
            {
                _far++;
                var candidate = new BoundaryTuning(
                    StartSimilarity[random.Next(StartSimilarity.Length)],
                    StartMargin[random.Next(StartMargin.Length)],
                    ContinuationSimilarity[random.Next(ContinuationSimilarity.Length)],
                    ContinuationMargin[random.Next(ContinuationMargin.Length)],
                    ProfileSimilarity[random.Next(ProfileSimilarity.Length)]);
                // A rejected draw still consumes one of the 30 budgeted attempts.
                if (candidate == _anchor || !seen.Add(candidate)) continue;
                return candidate;
            }
            return null;
        }

        static int LadderLength(int axis) => axis switch
        {
            0 => StartSimilarity.Length, 1 => StartMargin.Length,
            2 => ContinuationSimilarity.Length, 3 => ContinuationMargin.Length, _ => ProfileSimilarity.Length
        };

        BoundaryTuning WithAxis(int axis, int step) => axis switch
        {
            0 => _anchor! with { RecurringStartSimilarity = StartSimilarity[step] },
            1 => _anchor! with { RecurringStartMargin = StartMargin[step] },
            2 => _anchor! with { RecurringContinuationSimilarity = ContinuationSimilarity[step] },
            3 => _anchor! with { RecurringContinuationMargin = ContinuationMargin[step] },
            _ => _anchor! with { LearnedProfileSimilarity = ProfileSimilarity[step] },
        };
    }

    /// <summary>
    /// Recognition's own variant search. Flipping consolidation is tried first, then flipping
    /// the marks, then each bar along its ladder, then random combinations up to a budget.
    /// Variants whose type floor is below the score floor are skipped.
    /// </summary>
    sealed class LayoutBarsGenerator
    {
        /// <summary>
        /// Ladders for the five bars; the sweep yields up to 24 single-axis variants before up to
        /// 40 random draws.
        /// </summary>
        static readonly double[] Link = [0.20, 0.25, 0.30, 0.35];
        static readonly double[] Furniture = [0.70, 0.75, 0.80, 0.85, 0.90];
        static readonly double[] Floor = [0.30, 0.35, 0.40, 0.45, 0.50];
        static readonly double[] Kind = [0.40, 0.45, 0.50, 0.55, 0.60];
        static readonly double[] Margin = [0.06, 0.09, 0.12, 0.16, 0.20];
        const int AxisCount = 5;
        const int FarBudget = 40;
        private Random random;
        LayoutTuning? _anchor;
        int _axis, _step, _axesSwept, _far;
        /// <summary>
        /// The two flips are offered once per anchor, before the ladders, and Anchor clears these
        /// flags.
        /// </summary>
        bool _consolidationTried, _marksTried;

        public LayoutBarsGenerator(Random random) { this.random = random; _anchor = LayoutTuning.InForce; }

        public void Anchor(LayoutTuning anchor)
        {
            _anchor = anchor;
            _axis = 0; _step = 0; _axesSwept = 0; _far = 0;
            _consolidationTried = false;
            _marksTried = false;
        }

        /// <summary>
        /// Offers the consolidation flip first, then the marks flip, then one bar at a time, then
        /// random combinations keeping the anchor's Consolidate and Marks. Variants whose type
        /// floor is below the score floor are skipped. It returns null when all of these are spent.
        /// </summary>
        public LayoutTuning? Next(HashSet<LayoutTuning> seen)
        {
            if (!_consolidationTried)
            {
                _consolidationTried = true;
                var flipped = _anchor! with { Consolidate = !_anchor!.Consolidate };
                // The flip is not checked with Incoherent; if it was already seen, the marks flip
                // is tried in the same call.
                if (seen.Add(flipped)) return flipped;
            }
            if (!_marksTried)
            {
                _marksTried = true;
                // Shipped and TableAware swap; any other anchor value flips to Shipped.
                var marks = _anchor! with { Marks = _anchor!.Marks == LayoutMarks.Shipped ? LayoutMarks.TableAware : LayoutMarks.Shipped };
                if (seen.Add(marks)) return marks;
            }
            while (_axesSwept < AxisCount)
            {
                if (_step >= LadderLength(_axis))
                {
                    _axis = (_axis + 1) % AxisCount;
                    _step = 0;
                    _axesSwept++;
                    continue;
                }
                var candidate = WithAxis(_axis, _step++);
                if (candidate == _anchor || Incoherent(candidate) || !seen.Add(candidate)) continue;
                return candidate;
            }
            while (_far < FarBudget)
            {
                _far++;
                var candidate = new LayoutTuning(
                    Link[random.Next(Link.Length)],
                    Furniture[random.Next(Furniture.Length)],
                    Floor[random.Next(Floor.Length)],
                    Kind[random.Next(Kind.Length)],
                    Margin[random.Next(Margin.Length)],
                    _anchor!.Consolidate,
                    _anchor!.Marks);
                // Random combinations keep the anchor's Consolidate and Marks, so only the five
                // bars vary in this phase.
                if (candidate == _anchor || Incoherent(candidate) || !seen.Add(candidate)) continue;
                return candidate;
            }
            return null;
        }

        /// <summary>
        /// Type floor 0.40 with score floor 0.45 is skipped; equal floors are allowed.
        /// </summary>
        static bool Incoherent(LayoutTuning candidate) => candidate.TypeFloor < candidate.ScoreFloor;

        static int LadderLength(int axis) => axis switch
        {
            0 => Link.Length,
            1 => Furniture.Length,
            2 => Floor.Length,
            3 => Kind.Length,
            _ => Margin.Length
        };

        LayoutTuning WithAxis(int axis, int step) => axis switch
        {
            0 => _anchor! with { LinkBar = Link[step] },
            1 => _anchor! with { Furniture = Furniture[step] },
            2 => _anchor! with { ScoreFloor = Floor[step] },
            3 => _anchor! with { TypeFloor = Kind[step] },
            _ => _anchor! with { Margin = Margin[step] },
        };
    }
}
