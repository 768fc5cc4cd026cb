/*
 * Confirms held documents with an on-device reviewer and answers waiting Ask AI questions, either
 * from a background loop or on request. The loop wakes on a nudge or after an idle minute and runs
 * one pass. Each pass checks whether to give way to operator work or wait out a backoff, asks Ask
 * AI questions with one shared reader, and then reviews each job's held documents. A review pass
 * spreads documents over lanes that lease readers from the pipeline. Each document's state lives
 * in a DocumentReview, which records the outcome. State shared across passes is kept under small
 * locks: the backoff streaks, the counts of held leases that GivesWay reads, and per-document
 * records of refused saves and late questions.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.ExceptionServices;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Confirms documents a person left waiting by asking the on-device reviewer, and answers
/// Ask AI questions. A background loop runs passes when nudged or when idle; it gives way
/// to operator work and backs off while the reviewer will not start or answer. Documents the
/// reviewer cannot settle are left held for a person, with the reviewer's reasons on them.
/// </summary>
internal sealed partial class AiReviewCoordinator : IDisposable
{
    /// <summary>
    /// After a failed Ask AI reader start, _askNotBefore moves this far ahead. The log line reports
    /// it in whole minutes, here 5.
    /// </summary>
    private static readonly TimeSpan AskStartWait = TimeSpan.FromMinutes(5);
    /// <summary>
    /// The loop waits this long for a nudge. A pass runs whether the wait ended by a nudge or by
    /// timing out, so passes run at least once a minute.
    /// </summary>
    private static readonly TimeSpan Idle = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Lane width used when a caller supplies its own reader; see ConcurrencyFor.
    /// </summary>
    internal const int SuppliedReaderLanes = 8;
    /// <summary>
    /// Base size of each candidate page in ReviewPassAsync. The page grows by the number of running
    /// lanes and refused saves, so documents the pass skips cannot use up the page.
    /// </summary>
    private const int CandidatePage = 20;
    /// <summary>
    /// Count of Ask AI reader starts that failed in a row, across passes. StartAsync resets it on
    /// success. From the third failure on, every failed start marks the job's waiting documents not
    /// answered.
    /// </summary>
    private int _askStartFailures;

    /// <summary>
    /// Most candidates one job gives a background Ask AI pass.
    /// </summary>
    private const int AskAiBackgroundLimit = 25;

    /// <summary>
    /// Release counts this outcome under Left, because it is not AnswerTakenOutcome.
    /// </summary>
    internal const string NotADocumentOutcome = "not-a-document";
    /// <summary>
    /// Release counts this outcome under Taken rather than Left.
    /// </summary>
    internal const string AnswerTakenOutcome = "taken";

    /// <summary>
    /// Failed tries per document for its Ask AI question. The dictionary is its own lock. An entry
    /// is removed once the question is answered, or once it reaches three failures and is marked.
    /// </summary>
    private readonly Dictionary<string, int> _askFailures = new(StringComparer.Ordinal);
    /// <summary>
    /// While AskAi.Here() is true, background Ask AI passes do nothing until this instant.
    /// </summary>
    private DateTimeOffset _askNotBefore = DateTimeOffset.MinValue;

    /// <summary>
    /// Background flag for the reader start running on this async flow. It is set just before each
    /// start, so concurrent lanes and Ask AI each pass their own flag to the default start
    /// delegate.
    /// </summary>
    private readonly AsyncLocal<bool> _backgroundStart = new();
    private readonly DocumentStore _store;
    private readonly DocumentPipeline _pipeline;
    private readonly Func<bool> _operatorWorkActive;
    private readonly Func<bool> _personHere;
    private readonly Func<bool> _reviewerOnOwnCard;
    private readonly Func<bool> _reasonerCardWanted;
    /// <summary>
    /// Reader leases held right now by review passes and Ask AI. _ownCardLeases counts the ones on
    /// the reviewer's own card. Both change only through Interlocked and are read with Volatile in
    /// GivesWay.
    /// </summary>
    private int _leasesHeld;
    private int _ownCardLeases;
    private readonly Func<bool> _gpuWorkstation;
    /// <summary>
    /// Returns a started reader and the lease whose disposal ends it.
    /// </summary>
    private readonly Func<CancellationToken, Task<(IAiReviewReader Reader, IAsyncDisposable Lease)>> _startLocalReview;
    private readonly Func<bool> _reviewerInstalled;
    private readonly Func<DateTimeOffset> _clock;
    /// <summary>
    /// Called at most once per coordinator, through the exchange on _processReplacementRequested,
    /// when a reader start failure holds a replacement failure.
    /// </summary>
    private readonly Action<Exception>? _processReplacementRequired;
    private int _processReplacementRequested;
    /// <summary>
    /// The background loop, or a completed task when the scheduling has no loop. Dispose waits on
    /// it.
    /// </summary>
    private readonly Task _worker;

    /// <summary>
    /// Each optional argument left null gets a default. Most defaults branch on whether the
    /// pipeline has a reasoner.
    /// </summary>
    internal AiReviewCoordinator(DocumentStore store, DocumentPipeline pipeline,
        Func<bool> operatorWorkActive, Func<bool>? gpuWorkstation = null,
        Func<CancellationToken, Task<(IAiReviewReader Reader, IAsyncDisposable Lease)>>? startLocalReview = null,
        Func<bool>? reviewerInstalled = null,
        Func<DateTimeOffset>? clock = null,
        Action<Exception>? processReplacementRequired = null, ReviewScheduling? scheduling = null,
        Func<bool>? personHere = null, Func<bool>? reviewerOnOwnCard = null,
        Func<bool>? reasonerCardWanted = null)
    {
        _scheduling = scheduling ?? ReviewScheduling.Workstation;
        _processReplacementRequired = processReplacementRequired;
        _store = store;
        _pipeline = pipeline;
        _operatorWorkActive = operatorWorkActive;
        _personHere = personHere ?? PersonHere;
        // By default, the reviewer counts as on its own card only when the pipeline has no
        // reasoner, the processor reviewer is not chosen, and GraphicsPlacement says the reasoner
        // has its own card.
        _reviewerOnOwnCard = reviewerOnOwnCard ??
                             (() => _pipeline?.Reasoner is null && !ProcessorReviewer.Chosen() && GraphicsPlacement.ReasonerHasItsOwnCard);
        _reasonerCardWanted = reasonerCardWanted ?? (() => GraphicsPlacement.ReasonerCardWanted);
        _gpuWorkstation = gpuWorkstation ??
                          (() => _pipeline?.Reasoner is null
                              ? AiReviewWorkstation.Capable()
                              : _pipeline.AiReviewCapable());
        // The flag is read before the await. The give-way callback given to the pipeline therefore
        // keeps the starting flow's value, and a start made with the flag false never gives way.
        _startLocalReview = startLocalReview ?? (async token =>
        {
            var background = _backgroundStart.Value;
            var lease = await _pipeline.StartAiReviewAsync(token,
                () => background && _operatorWorkActive());
            return (lease.Session, (IAsyncDisposable)lease);
        });
        _reviewerInstalled = reviewerInstalled ?? (() =>
            _pipeline?.Reasoner is null
                ? FilingAdvisorClient.AiReviewerInstalled()
                : _pipeline.AiReviewerInstalled());
        // Every backoff instant and outage duration is measured against this clock.
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        // Started last: RunAsync runs on the thread pool at once and reads the fields assigned
        // above.
        _worker = _scheduling.BackgroundLoop
            ? Task.Run(RunAsync)
            : Task.CompletedTask;
    }

    /// <summary>
    /// Guards _startBackoff, _stallBackoff, _reviewerOutSince and _reviewerOutReported.
    /// </summary>
    private readonly object _backoffGate = new();
    /// <summary>Consecutive background starts that failed, and when the next one may try.
    /// Each failure waits one <see cref="NotReadRetryCoordinator.DelayAfter" /> step; a success clears it.</summary>
    private (int Count, DateTimeOffset NotBefore, string Code) _startBackoff;
    /// <summary>
    /// Streak of background passes whose reviewer started but then stalled or refused, kept apart
    /// from start failures. While this streak is nonzero, a successful start does not end the
    /// outage.
    /// </summary>
    private (int Count, DateTimeOffset NotBefore) _stallBackoff;

    /// <summary>When the reviewer started missing, and whether that has been put on the record.
    /// A later success clears both.</summary>
    private DateTimeOffset? _reviewerOutSince;
    private bool _reviewerOutReported;
    /// <summary>
    /// Number of questions in one pass that may run past their deadline before
    /// DocumentReview.Unanswered stops the pass.
    /// </summary>
    internal const int UnansweredBeforeOutage = 3;

    internal int ConsecutiveStartFailures
    {
        get
        {
            // Read under the gate, because start failures update the tuple from lane threads.
            lock (_backoffGate)
                return _startBackoff.Count;
        }
    }

    /// <summary>
    /// Once the outage recorded in _reviewerOutSince is this old, BackgroundPassAsync releases held
    /// documents flagged instead of keeping them held.
    /// </summary>
    internal static readonly TimeSpan ReviewerOutLimit = TimeSpan.FromMinutes(21);

    /// <summary>
    /// Used as the cannotRun reason when held documents are released past the limit, and as the
    /// release reason when a type question's late window ends.
    /// </summary>
    internal const string TypeQuestionNotAnswered = "The AI check did not answer in time.";

    /// <summary>
    /// TypeQuestionRanLate reports the window ended on the third late answer for the same document.
    /// </summary>
    internal const int TypeQuestionTries = 3;

    /// <summary>
    /// The default PersonHere is true when the last input was less than this long ago.
    /// </summary>
    internal static readonly TimeSpan PersonHereWindow = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Time after a document's first late type question at which TypeQuestionRanLate ends its
    /// window, whatever the count.
    /// </summary>
    internal static readonly TimeSpan TypeQuestionWindow = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Set to 1 on first use, so the no-graphics-card line is logged once per coordinator.
    /// </summary>
    private int _refusalLogged;
    private readonly ReviewScheduling _scheduling;

    /// <summary>
    /// Called with the job id after a not-a-document release. Its exceptions are logged and
    /// swallowed.
    /// </summary>
    internal Action<string>? JunkAnswered { get; set; }

    private bool BackgroundHeldOff()
    {
        lock (_backoffGate)
        {
            var now = _clock();
            // A cleared tuple holds default(DateTimeOffset), which is MinValue, so a cleared
            // streak never holds a pass off.
            return now < _startBackoff.NotBefore || now < _stallBackoff.NotBefore;
        }
    }

    private bool ReviewerOutPastLimit()
    {
        lock (_backoffGate)
            return _reviewerOutSince is { } since && _clock() - since >= ReviewerOutLimit;
    }

    /// <summary>Past the limit, the held documents go out flagged with <see cref="TypeQuestionNotAnswered" />;
    /// the first time this happens it is put on the record.</summary>
    private async Task ReleaseHeldPastLimitAsync(CancellationToken stopping)
    {
        IReadOnlyList<JobDefinition> jobs;
        try
        {
            // A failed listing skips the release entirely. The outage flags stay as they are, so
            // the next pass tries again.
            jobs = _store.ListAiReviewJobs();
        }
        catch (Exception error)
        {
            EngineLog.Write($"AI review release declined after {EngineLogTerm.Kind(error)}; the next pass retries.");
            return;
        }

        var released = 0;
        foreach (var job in jobs)
        {
            try
            {
                // With heldPastLimit as the cannotRun reason, ReviewDocumentAsync marks each
                // document unsettled without starting a reader. This is why it can run while the
                // pass otherwise gives way. The not-installed message and the graphics-card check
                // take precedence over this reason.
                var release = await ReviewAsync(job.Id, int.MaxValue, stopping,
                    heldPastLimit: TypeQuestionNotAnswered);
                released += release.LeftForPerson;
            }
            catch (OperationCanceledException) when (stopping.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception error)
            {
                EngineLog.Write($"AI review release declined for one job after {EngineLogTerm.Kind(error)}; the next pass retries.");
            }
        }

        // No documents went out, so nothing is registered and the report flag is left unset.
        if (released == 0)
            return;
        bool firstReport;
        lock (_backoffGate)
        {
            // Test and set under the gate, so the outage is logged once until ReviewerBack clears
            // the flag.
            firstReport = !_reviewerOutReported;
            _reviewerOutReported = true;
        }

        // Registered on every pass that released something, even though the log line is written
        // only for the first.
        FallbackRegister.Take("ai-review-held-past-limit", "ai-reviewer", "not-answered");
        if (firstReport)
            EngineLog.Write($"AI reviewer unavailable past its limit of {(int)ReviewerOutLimit.TotalMinutes} minutes: {released} held document(s) went out flagged without the closer look, and any held later go the same way until it answers.");
    }

    /// <summary>A background start that failed: the next one waits a growing step, and repeats of the
    /// same failure code stop being logged after four in a row.</summary>
    private void BackgroundStartFailed(string code)
    {
        int failures;
        TimeSpan wait;
        var say = false;
        lock (_backoffGate)
        {
            // The outage clock starts at the first failure of a streak and is not moved by later
            // ones.
            _reviewerOutSince ??= _clock();
            failures = _startBackoff.Count + 1;
            wait = NotReadRetryCoordinator.DelayAfter(failures);
            // Trace: failures 1 to 4 are always logged. A fifth failure with the same code as the
            // fourth is silent. A fifth failure with a new code is logged, and that code becomes
            // the one compared next time.
            say = failures <= 4 || !string.Equals(code, _startBackoff.Code, StringComparison.Ordinal);
            // The wait runs from now, so the next background start is held off until the instant
            // stored here.
            _startBackoff = (failures, _clock() + wait, code);
        }

        if (!say)
            return;
        EngineLog.Write($"AI reviewer unavailable: {EngineLogTerm.Word(code)}; start failure {failures} in a row, the background review tries again in {(int)wait.TotalMinutes} minute(s). Held documents stay held.");
    }

    /// <summary>
    /// Called after each successful local start. It clears the start streak. It ends the outage
    /// only when no stall streak is running, because a reader that starts but does not answer still
    /// counts as out.
    /// </summary>
    private void LocalReviewStarted()
    {
        int failures;
        lock (_backoffGate)
        {
            failures = _startBackoff.Count;
            _startBackoff = default;
            if (_stallBackoff.Count == 0)
                ReviewerBack();
        }

        if (failures > 0)
            EngineLog.Write($"AI reviewer started after {failures} failed start(s).");
    }

    /// <summary>
    /// Callers hold _backoffGate.
    /// </summary>
    private void ReviewerBack()
    {
        _reviewerOutSince = null;
        _reviewerOutReported = false;
    }

    /// <summary>A background pass whose reviewer answered nothing: the next background pass waits a growing step.</summary>
    private void BackgroundPassStalled()
    {
        int failures;
        TimeSpan wait;
        lock (_backoffGate)
        {
            // The outage clock starts here too, if no start failure already started it.
            _reviewerOutSince ??= _clock();
            failures = _stallBackoff.Count + 1;
            wait = NotReadRetryCoordinator.DelayAfter(failures);
            _stallBackoff = (failures, _clock() + wait);
        }

        // Only the first four stalls in a row are logged. The wait keeps being set after that.
        if (failures <= 4)
            EngineLog.Write($"AI reviewer answered nothing for {failures} background pass(es) in a row; the background review tries again in {(int)wait.TotalMinutes} minute(s).");
    }

    /// <summary>A background pass whose reviewer started and then failed with an outage error;
    /// it feeds the same streak as <see cref="BackgroundPassStalled" />.</summary>
    private void BackgroundPassRefused(Exception error)
    {
        int failures;
        TimeSpan wait;
        lock (_backoffGate)
        {
            // Feeds _stallBackoff, not _startBackoff, because the reader did start.
            _reviewerOutSince ??= _clock();
            failures = _stallBackoff.Count + 1;
            wait = NotReadRetryCoordinator.DelayAfter(failures);
            _stallBackoff = (failures, _clock() + wait);
        }

        if (failures <= 4)
            EngineLog.Write($"AI reviewer unavailable: {EngineLogTerm.Kind(error)}; outage {failures} in a row after it started, the background review tries again in {(int)wait.TotalMinutes} minute(s). Held documents stay held.");
    }

    /// <summary>
    /// A real answer clears the stall streak and the outage. The start streak is cleared
    /// separately, by LocalReviewStarted.
    /// </summary>
    private void ReviewerAnswered()
    {
        ComponentHealth.RecordSuccess("ai-reviewer");
        lock (_backoffGate)
        {
            if (_stallBackoff.Count > 0)
                _stallBackoff = default;
            ReviewerBack();
        }
    }

    private static bool PersonHere()
    {
        var idle = WorkstationCourtesy.SinceLastInput();
        // An unknown idle time counts as nobody here.
        return idle is { } since && since < PersonHereWindow;
    }

    /// <summary>
    /// Trace: with no operator work it never gives way. With two leases held and one on its own
    /// card, 1 ≠ 2, so it gives way. With none held, it asks whether a reviewer would run on its
    /// own card. A person at the keyboard always makes it give way. betweenDocuments is false only
    /// in the in-document watcher, so a card the reasoner wants back never cancels a document
    /// midway.
    /// </summary>
    private bool GivesWay(bool betweenDocuments = true)
    {
        if (!_operatorWorkActive())
            return false;
        var held = Volatile.Read(ref _leasesHeld);
        if (!(held > 0 ? Volatile.Read(ref _ownCardLeases) == held : _reviewerOnOwnCard()) || _personHere())
            return true;
        // Between documents, a card wanted back by the reasoner is also given up.
        return betweenDocuments && held > 0 && _reasonerCardWanted();
    }

    /// <summary>
    /// A pipeline lease reports its own card. Any other lease falls back to the current placement.
    /// </summary>
    private bool LeaseOnOwnCard(IAsyncDisposable lease)
    {
        return lease is not DocumentPipeline.AiReviewLease own ? _reviewerOnOwnCard() : own.OnItsOwnCard;
    }

    /// <summary>
    /// Each Release adds one count. Several nudges during a pass therefore make the following waits
    /// return at once, one pass per nudge. The dispose check keeps Release off a disposed
    /// semaphore.
    /// </summary>
    internal void Nudge()
    {
        if (_scheduling.BackgroundLoop && Volatile.Read(ref _disposed) == 0)
            _signal.Release();
    }

    private async Task RunAsync()
    {
        var stopping = _stopping.Token;
        try
        {
            while (true)
            {
                // The bool telling a nudge from a timeout is ignored: either way a pass runs.
                await _signal.WaitAsync(Idle, stopping);
                await BackgroundPassAsync(stopping);
            }
        }
        catch (OperationCanceledException) when (stopping.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// One background pass: releases held documents once the reviewer has been out past its limit,
    /// otherwise asks the waiting Ask AI questions and reviews each job's held documents.
    /// </summary>
    internal async Task BackgroundPassAsync(CancellationToken stopping)
    {
        // Once out past the limit, a pass that would otherwise wait or give way releases the held
        // documents instead. That release starts no reader.
        if (ReviewerOutPastLimit() && (BackgroundHeldOff() || GivesWay()))
        {
            await ReleaseHeldPastLimitAsync(stopping);
            return;
        }

        // Ask AI and review both need a reader, so the whole pass is skipped.
        if (GivesWay())
            return;

        await AskAiPassAsync(stopping);

        // Checked again because the Ask AI pass can run long. The backoff applies only to review,
        // not to Ask AI.
        if (GivesWay() || BackgroundHeldOff())
            return;

        IReadOnlyList<JobDefinition> jobs;
        try
        {
            jobs = _store.ListAiReviewJobs();
        }
        catch (Exception error)
        {
            EngineLog.Write($"AI review pass declined after {EngineLogTerm.Kind(error)}; documents stay held for a person and the next pass retries.");
            return;
        }

        foreach (var job in jobs)
        {
            try
            {
                if (GivesWay() || BackgroundHeldOff())
                    break;

                // A quick look before reserving any lane. Asking for one more than the number of
                // refused saves means at least one listed document is not among the waiting ones
                // when the store has it. For example, with two refused saves waiting, three are
                // listed, and the job is reviewed if the third does not wait.
                if (!_store.ListAiReviewCandidates(job.Id, 1 + RefusedSaveCount())
                        .Any(item => !WaitsAfterRefusedSave(item.DocumentId)))
                    continue;

                // The watcher cancels this linked token when operator work starts. That
                // cancellation is swallowed below, and the next job's GivesWay check then ends the
                // loop.
                using var workLinked = CancellationTokenSource.CreateLinkedTokenSource(stopping);
                var cancelWhenBusy = CancelWhenOperatorWorkStartsAsync(workLinked, stopping);
                try
                {
                    try
                    {
                        await ReviewAsync(job.Id, int.MaxValue, workLinked.Token,
                            yieldToOperator: true, background: true);
                    }
                    catch (OperationCanceledException) when (!stopping.IsCancellationRequested)
                    {
                    }
                }
                finally
                {
                    // Cancelling ends the watcher's loop at its next check, up to 500 ms later. It
                    // is awaited before the using block disposes the source it reads.
                    workLinked.Cancel();
                    try
                    {
                        await cancelWhenBusy;
                    }
                    catch (OperationCanceledException)
                    {
                    }
                }
            }
            catch (OperationCanceledException) when (stopping.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception error)
            {
                EngineLog.Write($"AI review pass declined for one job after {EngineLogTerm.Kind(error)}; its documents stay held for a person and the next pass retries.");
            }
        }
    }

    /// <summary>
    /// Polls every half second. It cancels only the current job's work, never the coordinator's
    /// stop token.
    /// </summary>
    private async Task CancelWhenOperatorWorkStartsAsync(CancellationTokenSource work, CancellationToken stopping)
    {
        while (!work.IsCancellationRequested)
        {
            await Task.Delay(TimeSpan.FromMilliseconds(500), stopping);
            if (!GivesWay(false))
                continue;
            work.Cancel();
            return;
        }
    }

    internal static int ConcurrencyFor(IAiReviewReader? supplied)
    {
        // Supplied readers get eight lanes. Local starts here get one.
        return supplied != null ? SuppliedReaderLanes : 1;
    }

    internal async Task<Summary> ReviewAsync(string jobId, int limit, CancellationToken token, bool yieldToOperator = false,
        bool background = false, string? heldPastLimit = null)
    {
        var gate = PassGate(jobId);
        await gate.WaitAsync(token);
        try
        {
            // "Not installed" wins over heldPastLimit. ReviewPassAsync can still replace either
            // with the graphics-card reason.
            string? cannotRun =
                !_reviewerInstalled() ? "The AI reviewer is not installed on this computer." : heldPastLimit;
            return await ReviewPassAsync(jobId, limit, cannotRun, null, token, yieldToOperator, background);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// No install check runs, because the caller brings the reader. The graphics-card check in
    /// ReviewPassAsync still applies.
    /// </summary>
    internal async Task<Summary> ReviewWithReaderAsync(string jobId, int limit, IAiReviewReader reader,
        CancellationToken token, bool yieldToOperator = false)
    {
        var gate = PassGate(jobId);
        await gate.WaitAsync(token);
        try
        {
            return await ReviewPassAsync(jobId, limit, null, reader, token, yieldToOperator);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Walks the inner-exception chain. For example, a wrapper around a TimeoutException counts as
    /// a deadline.
    /// </summary>
    internal static bool RanPastItsDeadline(Exception error)
    {
        for (var current = error; current != null; current = current.InnerException)
            if (current is OperationCanceledException or TimeoutException)
                return true;
        return false;
    }

    /// <summary>
    /// A document counts as unread when it has a not-read reason or any page UnreadPageReread calls
    /// unread.
    /// </summary>
    private static bool HasUnreadPage(DocumentResult document) =>
        !string.IsNullOrWhiteSpace(document.NotReadReason) || document.Pages.Any(UnreadPageReread.IsUnread);

    private async Task ReviewDocumentOnALaneAsync(Pass pass, JobDefinition job, DocumentStore.AiReviewCandidate next,
        string? cannotRun, IAiReviewReader? supplied, CancellationToken token)
    {
        var lane = new Lane();
        try
        {
            // The finally block pushes the lane's reader back even when the review throws, so the
            // next lane reuses it instead of starting another. The lease itself stays in
            // pass.Leases until the pass ends.
            await ReviewDocumentAsync(pass, job, next, cannotRun, supplied, lane, token);
        }
        finally
        {
            var reader = lane.Reader;
            if (reader != null)
                lock (pass.Gate)
                    pass.IdleReaders.Push(reader);
        }
    }

    /// <summary>What review did with one document, and why.</summary>
    internal sealed record DocumentOutcome(string DocumentId, string Outcome, global::System.Collections.Generic.IReadOnlyList<global::System.String> Reasons, long Milliseconds);

    /// <summary>
    /// LeftForPerson is the pass's Left count. Unavailable counts documents the pass touched but
    /// could not settle.
    /// </summary>
    internal sealed record Summary(int Reviewed, int Confirmed, int LeftForPerson, int Unavailable,
        IReadOnlyList<string> Reasons, long Milliseconds,
        IReadOnlyList<DocumentOutcome> Documents, int Taken = 0);

    /// <summary>
    /// Outcome is "answered", "not-answered" or "unavailable".
    /// </summary>
    internal sealed record AskAiOutcome(string BatchId, string DocumentId, string Outcome, DocumentResult Document);

    internal sealed record AskAiSummary(int Asked, int Answered, int Marked,
        IReadOnlyList<AskAiOutcome> Documents);

    /// <summary>Background Ask AI: asks each job's waiting questions with one shared reader, giving way to
    /// operator work, and stops for now when the reader could not start.</summary>
    internal async Task AskAiPassAsync(CancellationToken stopping)
    {
        IReadOnlyList<JobDefinition> jobs;
        try
        {
            // Cancellation passes through. Any other listing failure skips this pass.
            jobs = _store.ListAskAiJobs();
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            EngineLog.Write($"Ask AI pass declined after {EngineLogTerm.Kind(error)}; the next pass retries.");
            return;
        }

        if (jobs.Count == 0)
            return;
        // Passed to the store and to AskJobAsync. When false, questions are held without asking
        // any reader.
        var here = AskAi.Here();
        if (here && _clock() < _askNotBefore)
            return;

        // One reader serves every job in this pass. It is started lazily by the first candidate
        // that needs it and stopped in the finally block.
        var reader = new AskReader();
        var summaries = new List<AskAiSummary>();
        try
        {
            foreach (var job in jobs)
            {
                if (GivesWay())
                    break;
                using var workLinked = CancellationTokenSource.CreateLinkedTokenSource(stopping);
                var cancelWhenBusy = CancelWhenOperatorWorkStartsAsync(workLinked, stopping);
                try
                {
                    try
                    {
                        summaries.Add(await AskJobAsync(job, here, AskAiBackgroundLimit, reader, true, workLinked.Token));
                    }
                    catch (OperationCanceledException) when (!stopping.IsCancellationRequested)
                    {
                    }
                }
                finally
                {
                    workLinked.Cancel();
                    try
                    {
                        await cancelWhenBusy;
                    }
                    catch (OperationCanceledException)
                    {
                    }
                }

                // The reader failed to start during this job and pushed _askNotBefore ahead, so no
                // other job is tried this pass.
                if (here && reader.Reader is null && _askNotBefore > _clock())
                    break;
            }
        }
        finally
        {
            // Stops the reader even when a job threw, so the lease counts that GivesWay reads fall
            // back.
            await StopAsync(reader);
        }

        LogSummary(summaries);
    }

    /// <summary>Asks one job's waiting Ask AI questions on the operator's request.</summary>
    internal async Task<AskAiSummary> AskAiAsync(string jobId, int limit, CancellationToken token)
    {
        // No job, or no questions in it, returns an empty summary without taking the pass gate.
        var job = _store.JobById(jobId);
        if (job is null || !AskAi.AnyIn(job))
            return new AskAiSummary(0, 0, 0,
                Array.Empty<AskAiOutcome>());

        // Shares the review pass gate, so an Ask AI request never overlaps a review pass holding
        // the same gate.
        var gate = PassGate(jobId);
        await gate.WaitAsync(token);
        var reader = new AskReader();
        try
        {
            // With background false, neither the start nor the per-candidate loop gives way to
            // operator work.
            var summary = await AskJobAsync(job, AskAi.Here(), limit, reader, false, token);
            LogSummary([summary]);
            return summary;
        }
        finally
        {
            await StopAsync(reader);
            gate.Release();
        }
    }

    private async Task<AskAiSummary> AskJobAsync(JobDefinition job, bool here, int limit, AskReader reader,
        bool background, CancellationToken token)
    {
        var asked = 0;
        var answered = 0;
        var marked = 0;
        var saved = new List<AskAiOutcome>();

        IReadOnlyList<DocumentStore.AskAiCandidate> candidates;
        try
        {
            candidates = _store.ListAskAiCandidates(job, here, limit);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            EngineLog.Write($"Ask AI pass declined for one job after {EngineLogTerm.Kind(error)}; the next pass retries.");
            return new AskAiSummary(0, 0, 0, Array.Empty<AskAiOutcome>());
        }

        // Without Here, nothing is asked. Each candidate is held with false and counted as marked,
        // while asked stays zero.
        if (!here)
        {
            foreach (var candidate in candidates)
            {
                var held = Save(job, candidate, (type, document) =>
                    AskAi.Hold(document, type, false));
                if (held != null)
                {
                    marked++;
                    saved.Add(new AskAiOutcome(candidate.BatchId, candidate.DocumentId, "unavailable", held));
                }
            }

            return new AskAiSummary(0, 0, marked, saved);
        }

        foreach (var candidate in candidates)
        {
            // Background asking gives way between questions. A question already running is
            // cancelled by the caller's watcher instead.
            if (background && GivesWay())
                break;
            _backgroundStart.Value = background;
            // A start is tried only while the shared reader is missing, which is only for a job's
            // first candidate. saved is therefore empty beforehand and holds only what StartAsync
            // marked.
            var notStarted = reader.Reader is null &&
                             !await StartAsync(job, candidates, reader, saved, token);
            if (notStarted)
            {
                marked += saved.Count;
                break;
            }

            // Counted before the turn, so a question that comes back with no outcome still counts
            // as asked.
            asked++;
            // Each question takes its own scheduler turn, so other work can come in between.
            await _scheduling.AroundDocument(new ReviewTurn(job.Id, candidate.BatchId, candidate.DocumentId),
                async () =>
                {
                    var outcome = await AskDocumentAsync(job, candidate, reader.Reader!, token);
                    // A missing, confirmed or untyped document, no waiting questions, a failure
                    // below three tries, or a failed save all return null and leave the counts
                    // unchanged.
                    if (outcome is null)
                        return;
                    saved.Add(outcome);
                    if (outcome.Outcome == "answered")
                        answered++;
                    else
                        marked++;
                }, token);
        }

        return new AskAiSummary(asked, answered, marked,
            saved);
    }

    private async Task<bool> StartAsync(JobDefinition job,
        IReadOnlyList<DocumentStore.AskAiCandidate> candidates, AskReader reader, List<AskAiOutcome> saved,
        CancellationToken token)
    {
        try
        {
            // The caller's background flag on this async flow lets the pipeline's start give way to
            // operator work only for background starts; the AsyncLocal keeps the flag to this flow.
            var lease = await _startLocalReview(token);
            // The lease counts rise here. StopAsync lowers them when the AskReader ends.
            reader.Reader = lease.Reader;
            reader.Lease = lease.Lease;
            reader.OwnCard = LeaseOnOwnCard(lease.Lease);
            Interlocked.Increment(ref _leasesHeld);
            if (reader.OwnCard)
                Interlocked.Increment(ref _ownCardLeases);

            _askStartFailures = 0;
            return true;
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // The count carries across passes. On the third failure in a row, and on every later
            // failure, this job's waiting candidates are marked not answered.
            _askStartFailures++;
            _askNotBefore = _clock() + AskStartWait;
            EngineLog.Write($"Ask AI: the reader could not start ({EngineLogTerm.Kind(error)}), pass {_askStartFailures} of {3}; tried again in {(int)AskStartWait.TotalMinutes} minutes.");
            if (_askStartFailures >= 3)
            {
                FallbackRegister.Take("ask-ai-not-answered", "ai-reviewer", "no-start");
                // From three failed starts in a row the waiting documents are marked not answered.
                foreach (var candidate in candidates)
                {
                    // Each candidate is held with true. Its waiting questions are taken from that
                    // held copy and written with no answers and the not-answered flag.
                    var marked = Save(job, candidate, (type, document) =>
                        AskAi.Write(AskAi.Hold(document, type, true),
                            AskAi.Waiting(AskAi.Hold(document, type, true), type), null, true));
                    if (marked != null)
                        saved.Add(new AskAiOutcome(candidate.BatchId, candidate.DocumentId, "not-answered", marked));
                }
            }

            return false;
        }
    }

    /// <summary>Asks one document's waiting questions in the job's date order and saves the answers.</summary>
    private async Task<AiReviewCoordinator.AskAiOutcome?> AskDocumentAsync(JobDefinition job,
        DocumentStore.AskAiCandidate candidate, IAiReviewReader reader, CancellationToken token)
    {
        DocumentResult? document;
        try
        {
            // A read failure returns null, so the question keeps waiting for a later pass.
            document = _store.GetBatchDocument(job.Id, candidate.BatchId, candidate.DocumentId);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            return null;
        }

        if (document is null || document.ConfirmedAsWhole)
            return null;
        // Matched by type id only. A document whose type id is not in the job is skipped.
        var type = job.DocumentTypes.FirstOrDefault(item => item.Id == document.DocumentTypeId);
        if (type is null)
            return null;
        var held = AskAi.Hold(document, type, true);
        var asks = AskAi.Waiting(held, type);
        if (asks.Count == 0)
            return null;
        using var orderScope = JobDateOrder.Use(job);
        IReadOnlyDictionary<string, string> answers;
        try
        {
            var raw = await reader.AskAsync(AskAi.Build(type, held, asks), token);
            answers = AskAi.Parse(raw, asks);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception error)
        {
            int tries;
            lock (_askFailures)
                tries = _askFailures[candidate.DocumentId] = _askFailures.GetValueOrDefault(candidate.DocumentId) + 1;
            EngineLog.Write($"Ask AI: a question ended in {EngineLogTerm.Kind(error)} (try {tries} of {3}).");

            // Three failures of the same question mark it not answered instead of leaving it waiting.
            if (tries < 3)
                return null;
            FallbackRegister.Take("ask-ai-not-answered", "ai-reviewer", "no-answer");
            lock (_askFailures)
                _askFailures.Remove(candidate.DocumentId);
            // The document read above is passed in, so Save writes over it without reading it
            // again.
            var marked = Save(job, candidate, (current, stored) =>
                AskAi.Write(AskAi.Hold(stored, current, true), asks, null, true), document);
            return marked == null ? null : new AskAiOutcome(candidate.BatchId, candidate.DocumentId, "not-answered", marked);
        }

        lock (_askFailures)
            _askFailures.Remove(candidate.DocumentId);
        var written = Save(job, candidate, (current, stored) =>
            AskAi.Write(AskAi.Hold(stored, current, true), asks, answers, false), document);
        return written == null ? null : new AskAiOutcome(candidate.BatchId, candidate.DocumentId, "answered", written);
    }

    private async Task StopAsync(AskReader reader)
    {
        if (reader.Lease is null)
            return;
        // Counts drop before the lease is disposed, so GivesWay stops counting it even if disposal
        // throws.
        Interlocked.Decrement(ref _leasesHeld);
        if (reader.OwnCard)
            Interlocked.Decrement(ref _ownCardLeases);
        await reader.Lease.DisposeAsync();
    }

    private static void LogSummary(IReadOnlyList<AskAiSummary> summaries)
    {
        var asked = summaries.Sum(item => item.Asked);
        var marked = summaries.Sum(item => item.Marked);
        // Nothing is logged when nothing was asked or marked.
        if (asked <= 0 && marked <= 0)
            return;
        EngineLog.Write($"Ask AI: {asked} document(s) asked, {summaries.Sum(item => item.Answered)} answered, {marked} marked (no reader that may answer, or no answer).");
    }

    private DocumentResult? Save(JobDefinition job, DocumentStore.AskAiCandidate candidate,
        Func<JobDocumentTypeDefinition, DocumentResult, DocumentResult> change,
        DocumentResult? read = null)
    {
        try
        {
            // Reads the document only when the caller did not pass one in. A missing document
            // returns null without a save.
            read ??= _store.GetBatchDocument(job.Id, candidate.BatchId, candidate.DocumentId);
            if (read is null)
                return null;
            // The store applies change to the job's type and the stored document. Its result is
            // the saved document.
            return _store.SaveAskAi(job.Id, candidate.BatchId, candidate.DocumentId, read, change);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // The question still waits; the next pass asks it again.
            EngineLog.Write($"Ask AI: a document could not be saved ({EngineLogTerm.Kind(error)}); a later pass asks it again.");
            return null;
        }
    }

    /// <summary>
    /// Counts nudges and starts empty, so the loop's first pass comes after a nudge or the idle
    /// timeout.
    /// </summary>
    private readonly SemaphoreSlim _signal = new(0);
    /// <summary>
    /// One gate per job id, or one shared gate under the empty key. Gates are created on first use
    /// and kept.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _reviewing = new(StringComparer.Ordinal);
    /// <summary>
    /// Tracks when questions were asked and when the reviewer last answered. ReviewPassAsync uses
    /// it to decide whether late questions may be released.
    /// </summary>
    private readonly ReviewerSilence _silence = new();
    /// <summary>
    /// Cancelled by Dispose. Its token ends the loop and any background pass under way.
    /// </summary>
    private readonly CancellationTokenSource _stopping = new();
    /// <summary>Documents whose questions ran past their deadline or whose save was refused; later passes
    /// take them after fresh work.</summary>
    private readonly HashSet<string> _heldUnanswered = new(StringComparer.Ordinal);
    /// <summary>Consecutive refused saves per document, with the instant the next attempt may start.</summary>
    private readonly Dictionary<string, (int Count, DateTimeOffset NotBefore)> _refusedSaves = new(StringComparer.Ordinal);
    /// <summary>
    /// Per document, the count of late type questions and the instant the first one ran late.
    /// </summary>
    private readonly Dictionary<string, (int Count, DateTimeOffset NotBefore)> _lateTypeQuestions = new(StringComparer.Ordinal);
    private int _disposed;

    /// <summary>
    /// State shared by every lane of one ReviewPassAsync call. Counters and lists are guarded by
    /// Gate, and store writes by Writes.
    /// </summary>
    private sealed class Pass
    {
        internal readonly object Gate = new();
        /// <summary>Every store write of the pass, serialised.</summary>
        internal readonly object Writes = new();
        /// <summary>
        /// One id per pass. Every RecordAiReviewRelease in the pass carries it.
        /// </summary>
        internal readonly string ReleaseId = Guid.NewGuid().ToString("N");
        internal readonly List<string> Reasons = new();
        internal readonly List<DocumentOutcome> Documents = new();
        /// <summary>
        /// Most lanes running at once. At 1, TakeLocalReaderAsync skips LaneStarts.
        /// </summary>
        internal int Width = 1;
        /// <summary>
        /// Every lease started in the pass, with its card flag. They are disposed together once
        /// every lane has finished.
        /// </summary>
        internal readonly List<(IAsyncDisposable Lease, bool OwnCard)> Leases = new();
        /// <summary>
        /// Readers of finished lanes, handed to the next lane before any new start.
        /// </summary>
        internal readonly Stack<IAiReviewReader> IdleReaders = new();
        /// <summary>
        /// Lets one lane at a time start a reader when Width is above 1.
        /// </summary>
        internal readonly SemaphoreSlim LaneStarts = new(1, 1);
        /// <summary>
        /// Documents whose question ran past its deadline, with the action that releases each once
        /// the reviewer answers again.
        /// </summary>
        internal readonly List<(string DocumentId, Action Release)> Unanswered = new();
        /// <summary>
        /// Question failures by exception type. The first exception of each type is kept for the
        /// log.
        /// </summary>
        internal readonly Dictionary<Type, (Exception Error, int Count)> Failures = new();
        internal readonly Dictionary<Type, (Exception Error, int Count)> RefusedSaves = new();
        internal int Reviewed;
        internal int Confirmed;
        internal int Left;
        internal int Taken;
        internal int Unavailable;
        /// <summary>
        /// Volatile because lanes set it without a lock while the scheduling loop reads it.
        /// </summary>
        internal volatile bool Stop;
        internal bool Background;
        /// <summary>
        /// Once set, each later late question goes straight to held instead of waiting in
        /// Unanswered.
        /// </summary>
        internal bool Stalled;

        /// <summary>
        /// Documents that count towards the pass limit. For example, 3 reviewed, 1 unavailable and
        /// 2 waiting make 6. The scheduling loop adds the running lanes on top.
        /// </summary>
        internal int Counted
        {
            get
            {
                lock (Gate)
                    return Reviewed + Unavailable + Unanswered.Count;
            }
        }
    }

    private sealed class Lane
    {
        /// <summary>
        /// The reader this document's lane took. It goes back to the idle stack when the lane ends.
        /// </summary>
        internal IAiReviewReader? Reader;
    }

    private sealed class AskReader
    {
        /// <summary>
        /// Reader and lease of one Ask AI run, with OwnCard telling StopAsync which counters to
        /// lower.
        /// </summary>
        internal IAiReviewReader? Reader;
        internal IAsyncDisposable? Lease;
        internal bool OwnCard;
    }

    /// <summary>Marks a document whose type question ran past its deadline; it stays held and is asked again later.</summary>
    private void HoldForTypeQuestion(Pass pass, string documentId)
    {
        // Counted as unavailable. Adding it to _heldUnanswered makes later passes take fresh
        // documents first.
        lock (pass.Gate) pass.Unavailable++;
        lock (_heldUnanswered) _heldUnanswered.Add(documentId);
        EngineLog.Write($"AI review: a document's type question ran past its deadline; it stays held and is asked again on a later pass.");
    }

    /// <summary>Counts a late type question; true once it ran late <see cref="TypeQuestionTries" /> times
    /// or for longer than <see cref="TypeQuestionWindow" />.</summary>
    private bool TypeQuestionRanLate(string documentId)
    {
        lock (_lateTypeQuestions)
        {
            // Cleared wholesale past 10000 entries so the map stays bounded. Cleared documents
            // start counting again.
            if (_lateTypeQuestions.Count > 10000) _lateTypeQuestions.Clear();
            var now = _clock();
            // Trace: the first late answer stores (1, now) and returns false. The second stores
            // (2, first instant) and returns false. The third returns true. Any late answer 30
            // minutes or more after the first also returns true.
            var (misses, since) = _lateTypeQuestions.TryGetValue(documentId, out var seen) ? seen : (0, now);
            _lateTypeQuestions[documentId] = (misses + 1, since);
            return misses + 1 >= TypeQuestionTries || now - since >= TypeQuestionWindow;
        }
    }

    /// <summary>
    /// Ends the late count once a type question is answered or the document's outcome is saved.
    /// </summary>
    private void TypeQuestionAnswered(string documentId) { lock (_lateTypeQuestions) _lateTypeQuestions.Remove(documentId); }

    private void SaveRefused(string documentId)
    {
        lock (_refusedSaves)
        {
            if (_refusedSaves.Count > 10000) _refusedSaves.Clear();
            var tries = _refusedSaves.TryGetValue(documentId, out var seen) ? seen.Count : 0;
            // For example, the first refusal waits DelayAfter(1) from now, and the second waits
            // DelayAfter(2). The count keeps growing until SaveAccepted removes the entry.
            _refusedSaves[documentId] = (tries + 1, _clock() + NotReadRetryCoordinator.DelayAfter(tries + 1));
        }

        // Also puts the document behind fresh work in later passes.
        lock (_heldUnanswered) _heldUnanswered.Add(documentId);
    }

    private bool WaitsAfterRefusedSave(string documentId)
    {
        lock (_refusedSaves)
            return _refusedSaves.TryGetValue(documentId, out var seen) && _clock() < seen.NotBefore;
    }

    private int RefusedSaveCount()
    {
        // Every entry counts, including those whose wait is over. Candidate pages are widened by
        // this many.
        lock (_refusedSaves)
            return _refusedSaves.Count;
    }

    private bool WasHeldUnanswered(string documentId)
    {
        lock (_heldUnanswered)
            return _heldUnanswered.Contains(documentId);
    }

    /// <summary>Clears every trace kept for a document once its outcome is saved.</summary>
    private void SaveAccepted(string documentId)
    {
        // A saved outcome resets every per-document record: late type questions, silence, refused
        // saves and held-unanswered.
        TypeQuestionAnswered(documentId);
        _silence.Forget(documentId);
        lock (_refusedSaves) _refusedSaves.Remove(documentId);
        lock (_heldUnanswered) _heldUnanswered.Remove(documentId);
    }

    /// <summary>One pass per job at a time, or one pass overall when the scheduling asks for that.</summary>
    private SemaphoreSlim PassGate(string jobId)
    {
        return _reviewing.GetOrAdd(_scheduling.OnePassPerJob ? jobId : string.Empty,
            _ => new SemaphoreSlim(1, 1));
    }

    /// <summary>Reviews a job's held documents on up to the pass's width of lanes, then releases the
    /// pass's readers and sums up what happened.</summary>
    private async Task<Summary> ReviewPassAsync(string jobId, int limit, string? cannotRun,
        IAiReviewReader? supplied, CancellationToken token, bool yieldToOperator,
        bool background = false)
    {
        var stopwatch = Stopwatch.StartNew();
        var timings = AdvisorTimings.Now();
        // No capable graphics card overrides any other reason, including "not installed".
        if (!GpuWorkstation())
            cannotRun = "This computer has no graphics card strong enough for Autopilot's closer look, so documents go out as soon as they're read.";
        // A supplied reader gets eight lanes. A pipeline without a reasoner gets one. Otherwise
        // the scheduling's local width applies, at least 1.
        var width = supplied != null
            ? ConcurrencyFor(supplied)
            : (_pipeline?.Reasoner is null
                ? 1
                : Math.Max(1, _scheduling.LocalWidth()));
        var pass = new Pass { Background = background, Width = width };
        // Ids started in this pass. A document is started once per pass even after its lane
        // finishes.
        var claimed = new HashSet<string>(StringComparer.Ordinal);
        var started = new List<Task>();
        Task? failed = null;
        try
        {
            while (true)
            {
                // Finished lanes are removed. The first one that faulted or was cancelled is kept
                // and ends the loop.
                foreach (var done in started.Where(task => task.IsCompleted).ToList())
                {
                    started.Remove(done);
                    if (!done.IsCompletedSuccessfully)
                        failed ??= done;
                }

                if (failed != null || pass.Stop || token.IsCancellationRequested)
                    break;
                // The limit counts finished documents and running lanes. For example, with limit
                // 5, 3 counted and 2 running, it waits for a lane instead of starting one.
                if (started.Count >= width || pass.Counted + started.Count >= limit)
                {
                    if (started.Count == 0)
                        break;
                    await Task.WhenAny(started);
                    continue;
                }

                if (yieldToOperator && GivesWay())
                    break;

                // Read again before each lane start, so turning Autopilot off stops the pass at
                // the next document.
                var job = _scheduling.PassReadsItsJobAlone
                    ? _store.JobById(jobId)
                    : _store.ListJobs().FirstOrDefault(item => item.Id == jobId);
                if (job?.ReviewPolicy?.OnAutopilot() != true)
                    break;

                // Fresh documents come before those held unanswered; documents still waiting after a
                // refused save are skipped by background passes.
                var page = _store.ListAiReviewCandidates(jobId, CandidatePage + started.Count + RefusedSaveCount());
                var next = page.Where(item => !WasHeldUnanswered(item.DocumentId))
                    .Concat(page.Where(item => WasHeldUnanswered(item.DocumentId)))
                    .Where(item => !background || !WaitsAfterRefusedSave(item.DocumentId))
                    .FirstOrDefault(item => claimed.Add(item.DocumentId));
                if (next is null)
                {
                    if (started.Count == 0)
                        break;
                    await Task.WhenAny(started);
                    continue;
                }

                // Task.Run with CancellationToken.None always starts the lane task, so any failure
                // shows in started. AroundDocument gives each document its scheduler turn.
                started.Add(Task.Run(() => _scheduling.AroundDocument(new ReviewTurn(jobId, next.BatchId, next.DocumentId),
                    () => ReviewDocumentOnALaneAsync(pass, job!, next, cannotRun, supplied, token), token), CancellationToken.None));
            }
        }
        finally
        {
            try
            {
                // Every lane must finish before the leases go, because lanes still use the
                // readers.
                await Task.WhenAll(started);
            }
            catch
            {
                // Observed below through the failed lane.
            }

            // Every lease is disposed even if one throws. The first failure is rethrown
            // afterwards, with its stack kept.
            ExceptionDispatchInfo? disposeFailure = null;
            foreach (var lease in pass.Leases)
            {
                Interlocked.Decrement(ref _leasesHeld);
                if (lease.OwnCard)
                    Interlocked.Decrement(ref _ownCardLeases);
                try
                {
                    await lease.Lease.DisposeAsync();
                }
                catch (Exception error)
                {
                    disposeFailure ??= ExceptionDispatchInfo.Capture(error);
                }
            }

            disposeFailure?.Throw();
        }

        // Covers lanes that failed after the loop had already stopped reaping them.
        failed ??= started.FirstOrDefault(task => !task.IsCompletedSuccessfully);
        if ((failed != null || token.IsCancellationRequested) && pass.Reviewed > 0)
            EngineLog.Write($"AI review: {pass.Reviewed} read, {pass.Confirmed} confirmed, {pass.Taken} taken unconfirmed, {pass.Left} released unsettled, {stopwatch.ElapsedMilliseconds} ms; the pass was stopped before it was done.");
        AdvisorTimings.Log(timings);
        // A lane failure is rethrown here, after the leases are gone and the partial counts are
        // logged.
        if (failed != null)
            await failed;
        token.ThrowIfCancellationRequested();

        List<(string DocumentId, Action Release)> waiting;
        lock (pass.Gate)
        {
            // Late questions still waiting below the stall count. If the pass stopped, they count
            // as unavailable and are neither released nor recorded.
            waiting = pass.Unanswered.ToList();
            pass.Unanswered.Clear();
            if (pass.Stop)
                pass.Unavailable += waiting.Count;
        }

        var released = new List<string>();
        // Without LateReleaseNeedsAnAnswerSince, every waiting release runs. Otherwise a release
        // runs only if the reviewer answered something after that document was asked. The list
        // named released collects the documents kept held.
        if (!pass.Stop)
            foreach (var (documentId, release) in waiting)
                if (!_scheduling.LateReleaseNeedsAnAnswerSince || _silence.AnsweredSince(documentId))
                    release();
                else
                    released.Add(documentId);
        if (released.Count > 0)
        {
            lock (pass.Gate)
                pass.Unavailable += released.Count;
            lock (_heldUnanswered)
                foreach (var documentId in released)
                    _heldUnanswered.Add(documentId);
            EngineLog.Write($"AI reviewer stopped answering: {released.Count} question(s) ran past their deadline and nothing has been answered since; those documents stay held, nothing is recorded or released, and each is asked again on a later pass.");
        }

        if (pass.Reviewed > 0)
            EngineLog.Write($"AI review: {pass.Reviewed} read, {pass.Confirmed} confirmed, {pass.Taken} taken unconfirmed, {pass.Left} released unsettled, {stopwatch.ElapsedMilliseconds} ms.");
        AdvisorTimings.Log(timings);

        // At most six error types, most frequent first.
        foreach (var failure in pass.Failures.Values.OrderByDescending(item => item.Count).Take(6))
            EngineLog.Write($"AI review: {failure.Count} question(s) this pass ended in {EngineLogTerm.Kind(failure.Error)}.");
        foreach (var failure in pass.RefusedSaves.Values.OrderByDescending(item => item.Count).Take(6))
            EngineLog.Write($"AI review: {failure.Count} document(s) could not be saved this pass ({EngineLogTerm.Kind(failure.Error)}); they stay held, nothing is recorded or released, and each is asked again later.");

        return new Summary(pass.Reviewed, pass.Confirmed, pass.Left, pass.Unavailable,
            pass.Reasons.Distinct().ToList(), stopwatch.ElapsedMilliseconds,
            pass.Documents, pass.Taken);
    }

    /// <summary>Reviews one held document: chooses its type when it has none, asks the reviewer, merges
    /// the answer, and either confirms the document or releases it with reasons.</summary>
    private async Task ReviewDocumentAsync(Pass pass, JobDefinition job, DocumentStore.AiReviewCandidate next,
        string? cannotRun, IAiReviewReader? supplied, Lane lane, CancellationToken token)
    {
        // ForReview's job is used for the rest of this document's review.
        job = AskAi.ForReview(job);
        var review = new DocumentReview(this, pass, next, job, supplied, token);
        using var orderScope = JobDateOrder.Use(job);

        DocumentResult? document;
        try
        {
            document = _store.GetBatchDocument(review.JobId, next.BatchId, next.DocumentId);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            review.Refused(error);
            return;
        }

        // Documents that changed since listing are skipped without counting: gone, no longer in
        // need of review, confirmed, or changed in review.
        if (document is null || !document.NeedsReview || document.ConfirmedAsWhole || document.ChangedInReview == true)
            return;

        review.Document = document;
        review.Reviewed = document;
        review.DocumentTimer = Stopwatch.StartNew();
        // Reading of the silence clock, later handed to Unanswered if the question runs late.
        review.Asked = _silence.Now();
        // With a reason not to run, the document is marked unsettled and its release recorded
        // without any reader. It counts as Left but not as Reviewed.
        if (cannotRun != null)
        {
            try
            {
                lock (pass.Writes)
                {
                    _store.MarkAiReviewUnsettled(review.JobId, next.BatchId, next.DocumentId, [cannotRun],
                        ("unsettled", new { reasons = new[] { cannotRun } }), null, null, null);
                    _store.RecordAiReviewRelease(review.JobId, pass.ReleaseId, next.BatchId, next.DocumentId);
                }
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                review.Refused(error);
                return;
            }

            lock (pass.Gate)
            {
                pass.Documents.Add(new DocumentOutcome(next.DocumentId, "unsettled", [cannotRun], 0));
                pass.Left++;
            }

            return;
        }

        // Matched by type id first, then by type name, ignoring case.
        var type = job.DocumentTypes.FirstOrDefault(item => item.Id == document.DocumentTypeId) ??
                   job.DocumentTypes.FirstOrDefault(item => item.Name.Equals(document.DocumentType, StringComparison.OrdinalIgnoreCase));
        // Release leaves the document as read, unless filled values are saved further down.
        review.LeaveAs = review.Reviewed;

        try
        {
            // False only when the pass stopped while this lane waited to start a reader.
            if (supplied == null && !await TakeLocalReaderAsync(pass, lane, token))
                return;
        }
        catch (Exception error) when (error is not OperationCanceledException || !token.IsCancellationRequested)
        {
            var replacement = EngineRestartPolicy.ReplacementFailureIn(error);
            if (replacement != null && Interlocked.Exchange(ref _processReplacementRequested, 1) == 0)
            {
                EngineFailureLog.BackgroundResourceHandoff("ai-review", replacement);
                try
                {
                    _processReplacementRequired?.Invoke(replacement);
                }
                catch (Exception failure)
                {
                    EngineLog.Write($"The engine replacement an AI review asked for was not started: {EngineLogTerm.Kind(failure)}.");
                }
            }

            // A busy device that has not stopped own-card lanes stops the pass without feeding the
            // start backoff.
            if (error is DocumentPipeline.ReasonerDeviceBusyException { OwnCardLanesStopped: false })
            {
                if (!pass.Background)
                    EngineLog.Write($"AI reviewer waiting: the document reader's device is in use; it retries on the next pass.");
                review.StopPass();
                return;
            }

            // Other start failures feed the start backoff on background passes. Foreground passes
            // only log them.
            var code = FallbackRegister.CauseOf(error);
            ComponentHealth.RecordCause("ai-reviewer", error, null, null);
            if (pass.Background)
                BackgroundStartFailed(code);
            else
                EngineLog.Write($"AI reviewer unavailable: {EngineLogTerm.Word(code)}; it retries on the next pass.");
            review.StopPass();
            return;
        }

        review.Reader = supplied ?? lane.Reader;
        review.TypeChoice = null;
        review.Retype = null;
        review.TypeAnswer = null;
        // The document before any type choice. UnsettledType builds from it.
        review.Untyped = review.Document;
        if (type is null)
        {
            try
            {
                // Only the first eight pages go to the type question.
                review.TypeAnswer = await review.Reader!.ReadTypeAnswerAsync(job,
                    review.Document with { Pages = review.Document.Pages.Take(8).ToList() }, token);
                type = review.TypeAnswer.TypeIn(job);
                review.Answered();
            }
            catch (Exception error) when (AiReviewOutage.Is(error))
            {
                review.ReviewerOut(error);
                return;
            }
            catch (Exception error) when (error is not OperationCanceledException || !token.IsCancellationRequested)
            {
                EngineLog.Write($"AI reviewer could not choose a type: {EngineLogTerm.Kind(error)}");
                review.CountFailure(error);
                if (RanPastItsDeadline(error))
                {
                    var windowEnded = TypeQuestionRanLate(next.DocumentId);
                    // windowEnded is fixed now. The action runs later, when another answer arrives
                    // or at the end of the pass.
                    review.Unanswered(error, () =>
                    {
                        if (windowEnded)
                            review.Release("unsettled", [TypeQuestionNotAnswered]);
                        else
                            HoldForTypeQuestion(pass, next.DocumentId);
                    });
                    return;
                }

                review.Answered();
            }

            TypeQuestionAnswered(next.DocumentId);
            if (type is null && review.TypeAnswer?.NotADocument == true)
            {
                var unread = HasUnreadPage(review.Document);
                // The reviewer saw at most eight pages, so a longer or partly unread document is
                // released unsettled rather than as not a document.
                if (unread || review.Document.Pages.Count > 8)
                {
                    IReadOnlyList<string> why = unread
                        ? [NotADocumentReason(review.TypeAnswer)]
                        : [NotADocumentReason(review.TypeAnswer), "Longer than 8 pages."];
                    review.Release("unsettled", why,
                        new { said = review.TypeAnswer.Said, prompt = "review-type-v2-none-of-these" });
                    return;
                }

                // Routed by the reviewer's reason, and followed by the junk-learning callback.
                review.Release(NotADocumentOutcome, [NotADocumentReason(review.TypeAnswer)],
                    new { said = review.TypeAnswer.Said, prompt = "review-type-v2-none-of-these" },
                    ExceptionReasons.Route(NotADocumentOutcome, review.TypeAnswer.Reason));
                try
                {
                    JunkAnswered?.Invoke(review.JobId);
                }
                catch (Exception error) when (error is not OperationCanceledException)
                {
                    EngineLog.Write($"Junk shape learning was not asked after an AI answer ({EngineLogTerm.Kind(error)}).");
                }

                return;
            }

            if (type is null && review.TypeAnswer?.NoneOfThese == true)
            {
                review.Release("unsettled", [NoneOfTheseReason(review.TypeAnswer)],
                    new { said = review.TypeAnswer.Said, prompt = "review-type-v2-none-of-these" });
                return;
            }

            if (type is null)
            {
                review.Release("unsettled", ["The AI reviewer could not choose a document type."]);
                return;
            }

            // A type chosen by the reviewer is refused when a value a person confirmed would have
            // no field in it.
            if (!AiReview.PersonAnswersFit(type, review.Document))
            {
                review.Release("unsettled", [AnswersHaveNoHomeReason(type)],
                    new { said = review.TypeAnswer?.Said, prompt = "review-type-v2-none-of-these" });
                return;
            }

            (review.Document, review.TypeChoice) = AiReview.TypeChoice(type, review.Document);
        }

        review.Chosen = type;
        review.Teaching = null;
        // A failed teaching read has already been recorded as refused.
        if (!review.ReadTeaching(type))
            return;
        review.View = null;
        review.Answer = null;
        review.Raw = "";
        // Pages also sets review.View, which the merge below uses.
        if (!await review.AskAsync(type, review.Pages(type)))
            return;

        // A retype is tried only when the reviewer wins merges, no type was chosen in this review,
        // the type is not verified, and the answer names a different type.
        if (AiReviewMerge.ReviewerWins && review.TypeChoice is null && !review.Document.DocumentTypeVerified &&
            !review.Answer!.DocumentType.Equals(type.Name, StringComparison.OrdinalIgnoreCase))
        {
            var retyped = job.DocumentTypes.FirstOrDefault(item =>
                item.Name.Equals(review.Answer.DocumentType, StringComparison.OrdinalIgnoreCase));
            if (retyped is not null && AiReview.PersonAnswersFit(retyped, review.Document))
            {
                var (retypedDocument, entry) = AiReview.Retype(retyped, review.Document);
                // An answer that carries over to the new type is reused. Otherwise the reviewer is
                // asked again with the new type's pages.
                var carried = AiReview.Carried(retyped, review.Answer);
                review.Chosen = retyped;
                type = retyped;
                review.Retype = entry;
                review.Document = retypedDocument;
                if (!review.ReadTeaching(type))
                    return;
                if (carried is not null)
                    review.Answer = carried;
                else if (!await review.AskAsync(type, review.Pages(type)))
                    return;
            }
        }

        AiReview.Outcome outcome;
        try
        {
            OwnNames ownNames;
            // When the scheduling asks, the own-names read waits its turn with this pass's writes.
            if (_scheduling.TeachingReadTakesTurnsWithWrites)
                lock (pass.Writes)
                    ownNames = _store.ReadOwnNames(review.JobId);
            else
                ownNames = _store.ReadOwnNames(review.JobId);
            // Teaching is set, because ReadTeaching succeeded on every path that reaches here.
            outcome = LeanReviewMerge.Merge(job, type, review.Document, review.Answer, review.Teaching!.Examples, review.View, ownNames);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            review.Refused(error);
            return;
        }

        // A retyped document is never confirmed, even when the merge agreed.
        if (outcome.Confirmed && review.Retype is not null)
        {
            EngineLog.Write($"AI review: the reviewer retyped the document, so its agreed answer is taken unconfirmed.");
            outcome = AiReview.Unconfirmed(outcome);
        }

        if (!outcome.Confirmed && review.TypeChanged())
        {
            // With a changed type, the answer is taken when the reviewer wins and nothing is left
            // for a person. Otherwise it is released unsettled, with the type note added.
            var taken = AiReviewMerge.ReviewerWins && outcome.LeftForPerson.Count == 0;
            review.Release(taken ? AnswerTakenOutcome : "unsettled",
                taken ? Array.Empty<string>() : review.WithTypeNote(outcome.LeftForPerson),
                review.TypeChoice is null
                    ? new { raw = review.Raw, type = review.Chosen.Name }
                    : (object)new { raw = review.Raw, said = review.TypeAnswer?.Said, prompt = "review-type-v2-none-of-these" },
                null, review.UnsettledType(outcome.Filled));
            return;
        }

        if (!outcome.Confirmed && AiReviewMerge.ReviewerWins)
        {
            // The reviewer's filled values stand on the released document. The outcome is "taken"
            // when nothing is left for a person.
            review.Release(outcome.LeftForPerson.Count == 0 ? AnswerTakenOutcome : "unsettled", outcome.LeftForPerson,
                new { raw = review.Raw }, null, AiReview.TakenDocument(review.Reviewed, review.Document, outcome.Filled));
            return;
        }

        if (!outcome.Confirmed)
        {
            var why = outcome.LeftForPerson;
            try
            {
                lock (pass.Writes)
                {
                    // Filled values are saved first when merges keep them, so the release leaves
                    // the document as saved. A save the store rejects as invalid data is logged,
                    // and the document is released as read.
                    if (AiReviewMerge.KeepsFilled() && outcome.Filled is { Count: > 0 } filled)
                    {
                        try
                        {
                            review.SaveCorrections(filled);
                            review.LeaveAs = _store.GetBatchDocument(review.JobId, next.BatchId, next.DocumentId) ?? review.Reviewed;
                        }
                        catch (InvalidDataException error)
                        {
                            EngineLog.Write($"AI review: the values the page backs could not be saved ({EngineLogTerm.Kind(error)}); the document is released as it was read.");
                        }
                    }
                }
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                review.Refused(error);
                return;
            }

            review.Release("unsettled", why, new { raw = review.Raw });
            return;
        }

        IReadOnlyList<DocumentCorrectionBatchEntry> entries;
        if (review.TypeChoice is not null)
            entries = [review.TypeChoice, .. outcome.Entries];
        else
            entries = outcome.Entries;

        try
        {
            lock (pass.Writes)
            {
                var saved = review.SaveCorrections(entries);
                // Anything short of every entry applied means the document moved under the review.
                // It is released unsettled by the handler below.
                if (saved.Applied != entries.Count || saved.MissingDocumentIds.Count > 0)
                    throw new InvalidDataException("The document changed while it was being reviewed.");
                _store.RecordAiReviewAttempt(review.JobId, next.BatchId, next.DocumentId, "confirmed",
                    review.TypeChoice is not null
                        ? new
                        {
                            outcome.FieldsAgreed, outcome.FieldsChanged, outcome.RowsChanged, raw = review.Raw,
                            said = review.TypeAnswer?.Said, prompt = "review-type-v2-none-of-these"
                        }
                        : (object)new { outcome.FieldsAgreed, outcome.FieldsChanged, outcome.RowsChanged, raw = review.Raw });
                try
                {
                    // The confirmation stands even if recording its release fails. That failure is
                    // only logged.
                    _store.RecordAiReviewRelease(review.JobId, pass.ReleaseId, next.BatchId, next.DocumentId);
                }
                catch (Exception error) when (error is not OperationCanceledException)
                {
                    EngineLog.Write($"AI review: a confirmed document's release could not be recorded ({EngineLogTerm.Kind(error)}).");
                }
            }
        }
        catch (InvalidDataException error)
        {
            // The outcome is turned unconfirmed, and the document is released with the store's
            // message. It keeps the unsettled type when the type changed, or the taken document
            // when the reviewer wins.
            var filled = AiReview.Unconfirmed(outcome).Filled;
            review.Release("unsettled", review.WithTypeNote([error.Message]),
                review.TypeChoice is not null
                    ? new { raw = review.Raw, said = review.TypeAnswer?.Said, prompt = "review-type-v2-none-of-these" }
                    : (object)new { raw = review.Raw },
                null,
                review.TypeChanged()
                    ? review.UnsettledType(filled)
                    : AiReviewMerge.ReviewerWins ? AiReview.TakenDocument(review.Reviewed, review.Document, filled) : null);
            return;
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            review.Refused(error);
            return;
        }

        lock (pass.Gate)
        {
            pass.Documents.Add(new DocumentOutcome(next.DocumentId, "confirmed", outcome.FieldsChanged, review.DocumentTimer.ElapsedMilliseconds));
            pass.Reviewed++;
            pass.Confirmed++;
        }

        SaveAccepted(next.DocumentId);
    }

    /// <summary>Gives the lane an idle reader of the pass, or starts a new one; lanes start one at a time.</summary>
    private async Task<bool> TakeLocalReaderAsync(Pass pass, Lane lane, CancellationToken token)
    {
        lock (pass.Gate)
        {
            if (pass.IdleReaders.TryPop(out var idle))
            {
                lane.Reader = idle;
                return true;
            }
        }

        // A single lane cannot race another start, so the gate is skipped.
        if (pass.Width == 1)
        {
            await StartLaneAsync();
            return true;
        }

        await pass.LaneStarts.WaitAsync(token);
        try
        {
            // Rechecked after the wait, so lanes queued behind a start that stopped the pass do
            // not start again.
            if (pass.Stop)
                return false;
            await StartLaneAsync();
            return true;
        }
        finally
        {
            pass.LaneStarts.Release();
        }

        async Task StartLaneAsync()
        {
            // The flag is set on this lane's flow just before the start that reads it.
            _backgroundStart.Value = pass.Background;
            var (reader, lease) = await _startLocalReview(token);
            var ownCard = LeaseOnOwnCard(lease);
            // The lease is recorded before the counters rise, so the pass's finally block disposes
            // it and lowers them.
            lock (pass.Gate)
                pass.Leases.Add((lease, ownCard));
            Interlocked.Increment(ref _leasesHeld);
            if (ownCard)
                Interlocked.Increment(ref _ownCardLeases);
            lane.Reader = reader;
            // A successful start clears the start backoff, and the outage too when no stall streak
            // is running.
            LocalReviewStarted();
        }
    }

    private bool GpuWorkstation()
    {
        bool capable;
        try
        {
            // A check that throws counts as not capable.
            capable = _gpuWorkstation();
        }
        catch
        {
            capable = false;
        }

        if (!capable && Interlocked.Exchange(ref _refusalLogged, 1) == 0)
            EngineLog.Write($"AI review is off on this computer (no graphics card that can run the reviewer); Autopilot sends documents out without the closer look.");
        return capable;
    }

    public void Dispose()
    {
        // Only the first call does anything. _disposed also stops Nudge from touching the
        // semaphore.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        _stopping.Cancel();
        try
        {
            // Waits up to ten seconds for the loop. Its exceptions are ignored before the token
            // and semaphore are disposed.
            _worker.Wait(TimeSpan.FromSeconds(10));
        }
        catch (AggregateException)
        {
        }

        _stopping.Dispose();
        _signal.Dispose();
    }

    /// <summary>
    /// For example, the reason "blank page" gives "…isn't a document: blank page", while an empty
    /// reason ends the sentence with a period.
    /// </summary>
    internal static string NotADocumentReason(AiReview.TypeAnswer answer) =>
        "The AI check found that this isn't a document" +
        (string.IsNullOrWhiteSpace(answer.Reason) ? "." : ": " + answer.Reason);

    internal static string NoneOfTheseReason(AiReview.TypeAnswer answer) =>
        "The AI check found that none of this job's document types fits" +
        (string.IsNullOrWhiteSpace(answer.Reason) ? "." : ": " + answer.Reason);

    internal static string AnswersHaveNoHomeReason(JobDocumentTypeDefinition type) =>
        "The AI reviewer read this as " + type.Name + ", but a value a person confirmed has no field there; it is left with no type.";

    /// <summary>The state of one document's review and the steps that record its outcome.</summary>
    private sealed partial class DocumentReview
    {
        /// <summary>
        /// Back-reference used to reach the store, the silence record and the coordinator's
        /// per-document records.
        /// </summary>
        internal readonly AiReviewCoordinator Coordinator;
        internal readonly Pass Pass;
        internal readonly DocumentStore.AiReviewCandidate Next;
        internal readonly JobDefinition Job;
        internal readonly string JobId;
        internal readonly IAiReviewReader? Supplied;
        internal readonly CancellationToken Token;
        /// <summary>
        /// Working copy, replaced by a type choice or retype.
        /// </summary>
        internal DocumentResult Document = null!;
        /// <summary>
        /// The document as read. SaveCorrections sends it as the expected stored state.
        /// </summary>
        internal DocumentResult Reviewed = null!;
        /// <summary>
        /// What Release leaves in the store. It is replaced only after filled values are saved.
        /// </summary>
        internal DocumentResult LeaveAs = null!;
        internal DocumentResult Untyped = null!;
        internal Stopwatch DocumentTimer = null!;
        internal long Asked;
        internal DocumentCorrectionBatchEntry? TypeChoice;
        internal DocumentCorrectionBatchEntry? Retype;
        internal JobDocumentTypeDefinition Chosen = null!;
        internal DocumentStore.AiReviewTeaching? Teaching;
        internal AiReview.PageView? View;
        internal IAiReviewReader? Reader;
        internal AiReview.Answer? Answer;
        internal string Raw = "";
        internal AiReview.TypeAnswer? TypeAnswer;

        internal DocumentReview(AiReviewCoordinator coordinator, Pass pass, DocumentStore.AiReviewCandidate next,
            JobDefinition job, IAiReviewReader? supplied, CancellationToken token)
        {
            Coordinator = coordinator;
            Pass = pass;
            Next = next;
            Job = job;
            JobId = job.Id;
            Supplied = supplied;
            Token = token;
        }

        /// <summary>A save that failed: counted by error type, and the document waits before it is tried again.</summary>
        internal void Refused(Exception error)
        {
            lock (Pass.Gate)
            {
                // The first exception of each type is kept. Later ones of that type only add to
                // its count.
                Pass.RefusedSaves[error.GetType()] = Pass.RefusedSaves.TryGetValue(error.GetType(), out var seen)
                    ? (seen.Error, seen.Count + 1)
                    : (error, 1);
                // A refused save counts as unavailable, not as reviewed, and the document waits
                // before it is tried again.
                Pass.Unavailable++;
            }

            Coordinator.SaveRefused(Next.DocumentId);
        }

        /// <summary>Releases the document unconfirmed with the reviewer's reasons.</summary>
        internal void Release(string outcome, IReadOnlyList<string> why, object? detail = null,
            DocumentExceptionRoute? route = null, DocumentResult? stands = null)
        {
            try
            {
                // A store failure here is handled like a refused save, so the document is not
                // counted as reviewed.
                lock (Pass.Writes)
                {
                    Coordinator._store.MarkAiReviewUnsettled(JobId, Next.BatchId, Next.DocumentId, why,
                        (outcome, new { reasons = why, detail }), (LeaveAs, Job.SchemaVersion), route, stands);
                    Coordinator._store.RecordAiReviewRelease(JobId, Pass.ReleaseId, Next.BatchId, Next.DocumentId);
                }
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                Refused(error);
                return;
            }

            lock (Pass.Gate)
            {
                Pass.Reasons.AddRange(why);
                Pass.Documents.Add(new DocumentOutcome(Next.DocumentId, outcome, why, DocumentTimer.ElapsedMilliseconds));
                Pass.Reviewed++;
                // Only the taken outcome counts as taken. Every other release outcome counts as
                // left.
                if (outcome == AnswerTakenOutcome)
                    Pass.Taken++;
                else
                    Pass.Left++;
            }

            Coordinator.SaveAccepted(Next.DocumentId);
        }

        internal void StopPass()
        {
            // Running lanes finish their documents. The loop starts no new ones.
            Pass.Stop = true;
            lock (Pass.Gate)
                Pass.Unavailable++;
        }

        internal void ReviewerOut(Exception error)
        {
            // Only background passes on a local reader feed the stall streak. Other passes only
            // log.
            if (Pass.Background && Supplied == null)
                Coordinator.BackgroundPassRefused(error);
            else
                EngineLog.Write($"AI reviewer unavailable: {EngineLogTerm.Kind(error)}; it retries on the next pass.");
            StopPass();
        }

        internal void CountFailure(Exception error)
        {
            lock (Pass.Gate)
            {
                Pass.Failures[error.GetType()] = Pass.Failures.TryGetValue(error.GetType(), out var seen)
                    ? (seen.Error, seen.Count + 1)
                    : (error, 1);
            }
        }

        internal CorrectionBatchResult SaveCorrections(IReadOnlyList<DocumentCorrectionBatchEntry> entries)
        {
            // Keyed by this document's id. The retry helper runs the save again when it reports a
            // confirmation race.
            return ConfirmationRaceRetry.Retrying(() => Coordinator._store.SaveDocumentCorrections(JobId, Next.BatchId, entries,
                new Dictionary<string, DocumentResult>(StringComparer.Ordinal) { [Next.DocumentId] = Reviewed },
                Job.SchemaVersion, false));
        }

        /// <summary>The reviewer answered: clears the backoff and releases the questions that waited on it.</summary>
        internal void Answered()
        {
            Coordinator.ReviewerAnswered();
            Coordinator._silence.Answered();
            List<(string DocumentId, Action Release)> waiting;
            lock (Pass.Gate)
            {
                if (Pass.Unanswered.Count == 0)
                    return;
                waiting = Pass.Unanswered.ToList();
                Pass.Unanswered.Clear();
            }

            // Run after the lock is left. Each release takes the pass's locks itself.
            foreach (var (_, release) in waiting)
                release();
        }

        /// <summary>A question that ran past its deadline. Its release waits for a later answer; after
        /// <see cref="UnansweredBeforeOutage" /> in a row the pass stops and the documents stay held.</summary>
        internal void Unanswered(Exception error, Action release)
        {
            Coordinator._silence.Unanswered(Next.DocumentId, Asked);
            lock (Pass.Gate)
            {
                // Trace: the first two late questions wait in Unanswered. The third sets Stalled
                // and Stop, counts all three as unavailable and holds them. Any later late
                // question in the pass goes straight to held.
                if (Pass.Stalled)
                {
                    Pass.Unavailable++;
                    lock (Coordinator._heldUnanswered)
                        Coordinator._heldUnanswered.Add(Next.DocumentId);
                    return;
                }

                Pass.Unanswered.Add((Next.DocumentId, release));
                if (Pass.Unanswered.Count < UnansweredBeforeOutage)
                    return;
                Pass.Stalled = true;
                Pass.Stop = true;
                Pass.Unavailable += Pass.Unanswered.Count;
                lock (Coordinator._heldUnanswered)
                {
                    // Cleared past 10000 entries so the set stays bounded.
                    if (Coordinator._heldUnanswered.Count > 10000)
                        Coordinator._heldUnanswered.Clear();
                    foreach (var (documentId, _) in Pass.Unanswered)
                        Coordinator._heldUnanswered.Add(documentId);
                }

                EngineLog.Write($"AI reviewer stopped answering: {Pass.Unanswered.Count} questions in a row ran past their deadline ({EngineLogTerm.Kind(error)}); those documents stay held, nothing is recorded or released, and it retries on a later pass.");
                Pass.Unanswered.Clear();
            }

            // Reached only when the third late question stops the pass, and only background passes
            // start a stall backoff.
            if (Pass.Background)
                Coordinator.BackgroundPassStalled();
        }

        internal bool TypeChanged() => TypeChoice is not null || Retype is not null;

        internal IReadOnlyList<string> WithTypeNote(IReadOnlyList<string> why) =>
            !TypeChanged()
                ? why
                : [.. why, "The AI reviewer read this as " + Chosen.Name + "; its type and values are left unconfirmed."];

        internal DocumentResult? UnsettledType(IReadOnlyList<DocumentCorrectionBatchEntry>? filled = null)
        {
            if (!TypeChanged())
                return null;
            // Without filled entries, an empty entry for the current document is used.
            IReadOnlyList<DocumentCorrectionBatchEntry> entries = filled is { Count: > 0 }
                ? filled
                : [new DocumentCorrectionBatchEntry(Document, Array.Empty<CorrectionInput>())];
            return AiReview.UnsettledTypeStands(Chosen, Untyped, entries);
        }

        internal void CouldNotRead(Exception error)
        {
            Release("unsettled", WithTypeNote(["The AI reviewer could not read this document."]),
                TypeChoice is not null
                    ? new { error = EngineLogTerm.Kind(error), said = TypeAnswer?.Said, prompt = "review-type-v2-none-of-these" }
                    : (object)new { error = EngineLogTerm.Kind(error) },
                null, UnsettledType());
        }

        internal bool ReadTeaching(JobDocumentTypeDefinition about)
        {
            try
            {
                // When the scheduling asks, the teaching read waits its turn with this pass's
                // writes.
                if (Coordinator._scheduling.TeachingReadTakesTurnsWithWrites)
                    lock (Pass.Writes)
                        Teaching = TeachingFor(about);
                else
                    Teaching = TeachingFor(about);
                return true;
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                Refused(error);
                return false;
            }
        }

        private DocumentStore.AiReviewTeaching TeachingFor(JobDocumentTypeDefinition about)
        {
            // Line-item fields are left out of the teaching read.
            return Coordinator._store.ReadAiReviewTeaching(JobId, about.Name,
                about.Fields.Where(field => !field.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase))
                    .Select(field => field.Name), 300);
        }

        internal DocumentResult Pages(JobDocumentTypeDefinition about)
        {
            // The view goes to the merge, and the returned pages go to the reviewer.
            var (pages, view) = AiReview.ReviewPages(about, Document);
            View = view;
            return pages;
        }
    }
}
