using ZaldaRen.CloudSemanticProtocol;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Holds one shared layout-learning run for a key. Its waiters share a single Done latch and a
    /// single outcome, so a waiter that leaves must not dispose what the others still read.
    /// </summary>
    private sealed class SharedLearnFlight(string key)
    {
        /// <summary>
        /// The key is fixed for the flight's life. It is the value a job's LastKey holds after a
        /// finished learn, so a flight can never be moved to another key.
        /// </summary>
        internal readonly string Key = key;
        /// <summary>
        /// Cancelled only by something on THIS flight's behalf: its own last waiter leaving,
        /// or this instance stopping. A cancel that names no flight must not be able to
        /// reach someone else's learn.
        /// </summary>
        internal CancellationTokenSource? Stop;
        /// <summary>
        /// The answer, told once: notices latch on their Once and
        /// block until they are true, so polling here is not allowed.
        /// </summary>
        internal readonly ManualResetEventSlim Done = new(false);
        /// <summary>
        /// This is a plain int, not an interlocked counter. Like every other flight field, it is
        /// changed only under GuardLearn.L.
        /// </summary>
        internal int Waiters;
        /// <summary>
        /// This flight can no longer answer with what was asked: its SOLE waiter gave up
        /// when the layout learner refused to load, and cancelling an in-process layout
        /// learner is a documented no-op (CC5: they return results and cannot be
        /// interrupted). Left running, the analyzer's spawn would sit in the SHARED
        /// learn gate -- the directive that stops the process -- and stall the next
        /// Job's learn until resources are exceeded. Held under <c>GuardLearn.L</c>
        /// like every other flight field; the public failure packet fits a latch that
        /// never resolves without giving anyone a wire value to decode.
        /// </summary>
        internal bool Abandoned;
        /// <summary>
        /// Every waiter has been answered and <see cref="Done"/> disposed. Lets a waiter
        /// return its slot from INSIDE the gate, without owning the flight's disposal.
        /// </summary>
        internal bool Finished;
        /// <summary>
        /// <see cref="Abandon"/> gave this flight back its slot and will not touch it
        /// again, so disposal belongs to whoever still holds the waiter reference.
        /// </summary>
        internal bool Forgotten;
        /// <summary>
        /// These are the flight's outcome slots. Result is nullable, so a null Result alone cannot
        /// tell a failure from a decline.
        /// </summary>
        internal SharedLayoutLearnResult? Result;
        /// <summary>
        /// This holds the failure the learn ended with, kept apart from Result so that a waiter can
        /// tell a throw from an empty answer.
        /// </summary>
        internal Exception? Error;
        /// <summary>
        /// This marks a refusal that is neither a result nor an exception.
        /// </summary>
        internal bool Declined;
        /// <summary>Each waiter's own re-read corpus, when it differs by value from the extraction's; answered by the matching waiter after commit.</summary>
        internal CorpusForLearn? Reread;
    }

    /// <summary>
    /// One Job's place in them: the newest waiter count for its key, an identity for that
    /// key, and the result of its latest FINISH (done) learn -- so a waiter's second head
    /// on the same pages, and a later waiter whose corpus reads the same, both take it
    /// instead of relearning.
    /// </summary>
    private sealed class SharedLearnJob(string jobId)
    {
        /// <summary>
        /// The job id is fixed at construction, so a ledger never moves between jobs.
        /// </summary>
        internal readonly string JobId = jobId;
        /// <summary>
        /// This is null whenever no flight is running for this job. A new waiter joins the running
        /// flight instead of starting a second one.
        /// </summary>
        internal SharedLearnFlight? Running;
        /// <summary>
        /// This is the key that Last was learned under. A later waiter can reuse Last only when its
        /// own key matches this one.
        /// </summary>
        internal string? LastKey;
        /// <summary>
        /// This is the cached definition that counts against the byte budget through LastBytes. It
        /// can be dropped for budget reasons while the ledger itself stays.
        /// </summary>
        internal SharedLayoutLearnResult? Last;
        /// <summary>
        /// The serialized size of <see cref="Last"/>'s definition: what its slot costs
        /// against <see cref="SharedLayoutLearn.CacheByteBudget"/> (bytes, not entries --
        /// 64 of them is 1.3--25.9 GiB).
        /// </summary>
        internal long LastBytes;
        /// <summary>
        /// A logical counter over this ledger's own transitions; the least-recently-used
        /// result yields when an insert would pass the budget. Wall-clock is wrong twice:
        /// ticks advance by a millisecond the insert lands in, and set-then-read can go
        /// BACKWARDS under concurrent senders.
        /// </summary>
        internal long LastUsed;
        /// <summary>
        /// The Job's claim on this ledger: told whole when the last of its flights ends
        /// (<see cref="StopSharedLearnLedger"/>), so a ledger with no gate left in it
        /// releases its cached definition with no flight running to see it go.
        /// </summary>
        internal int Generation;
        /// <summary>
        /// This is null when no expiry is pending for the ledger.
        /// </summary>
        internal Timer? Expiry;
        /// <summary>
        /// Within <c>GuardLearn.L</c>: once the slot is in the registry, its fields are
        /// the map's, not this ledger's -- a deposit a scan still holds completes, and
        /// must not put a definition back under an entry the map has let go.
        /// </summary>
        internal bool Removed;
    }
    /// <summary>
    /// The replayed answers that can SHIFT REVIEW'S FACT FOR A DOCUMENT ALREADY DECIDED:
    /// the Documents that Document's BACKDATED effective-time clock applies to,
    /// to the decided page -> choice rows a Job's journal has ASSIGNED beyond the
    /// decisions replay read (time must pass before the clock moves), and the folder of
    /// every newly LISTED source PDF. Owed rows already decided this event are not owed
    /// (a barrage writes a repeated answer each time); rows an ANSWER re-point orphans
    /// stay one small entry each, a number an answer edit walks to zero when it is undone.
    /// </summary>
    private sealed record BoundaryReplayWork(
        bool Everything,
        HashSet<string> Backdated,
        Dictionary<string, HashSet<int>> Owed,
        List<string> Listed,
        string AppliedThrough);
    /// <summary>
    /// What a forced full replay touched across its whole walk, union-ed: the two
    /// caches that validate against it are discarded whole ONCE its head block has
    /// replayed, so they never lose to an unfio synchronous head read -- but an EXPLICIT
    /// request breaks the arm, whenever the head block lands.
    /// </summary>
    private sealed record ReplayTouched(
        bool Everything,
        HashSet<string> Jobs,
        HashSet<string> Keys);
    /// <summary>
    /// A budgeted replay in flight, bounded two ways, and resumable: <see cref="ReadThrough"/>
    /// is the NEXT seq to consider (a read cut short at its page becomes the new bound for
    /// the continuation); the touched sets survive the requests in between.
    /// </summary>
    private sealed class ReplayTouchedSoFar(long head)
    {
        /// <summary>
        /// Replay starts at head itself, not head + 1, because ReadThrough names the next seq still
        /// to consider. A continuation after a cut-short read resets it to where that read stopped.
        /// </summary>
        internal long ReadThrough { get; set; } = head;
        /// <summary>
        /// Once this is set, the Jobs and Keys sets no longer bound what the replay touched.
        /// </summary>
        internal bool Everything { get; set; }
        /// <summary>
        /// Ids are compared ordinally, so ids that differ only in case stay separate entries.
        /// </summary>
        internal HashSet<string> Jobs { get; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Keys use the same ordinal comparison as Jobs, so the two sets agree on what counts as
        /// the same id.
        /// </summary>
        internal HashSet<string> Keys { get; } = new(StringComparer.Ordinal);
    }
    /// <summary>
    /// A window open's whole self-heal decided before anything is applied: every missing
    /// corpus to REPAIR, every marked (partial) corpus to finish sweeping, and -- gathered
    /// BEFORE each repair is applied -- the answers that corpus is earning. Applying a repair
    /// moves its pages' idempotency to the CURRENT fingerprint, which orphans any Job still
    /// on an OLD one for that same file; the answers gathered first are what tell its next
    /// head that its corpora are gone, and that the review they settled is ended, not open
    /// (a recovery that knowingly writes answers into nobody's corpus).
    /// </summary>
    private sealed partial record StartupRepairPlan(
        List<(string JobId, string SourcePath)> Repair,
        Dictionary<string, HashSet<string>> Partial,
        Dictionary<string, HashSet<string>> Answers,
        long JournalAtStart,
        int Unchanged,
        bool Marks,
        Dictionary<string, string>? JobSettings);
}
