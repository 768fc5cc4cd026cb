using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// LLM understanding of a wave that is still being prepared.
///
/// The stream keeps sorted pages to itself until a contiguous prefix of at least two of them is waiting, and that
/// prefix goes away to be understood while the rest keep coming. The groups a prefix can get wrong are the ones
/// that straddle its end, so the last group of a prefix is never read early, and the wave's own pass reads those
/// once the pages beside them are there.
///
/// A read is kept only when the document is still made of exactly the same pages, so a straggler that changes an
/// answer reads for itself instead of inheriting one assembled without it. While speculating, nothing is read from
/// or written to the wave journal; the pass keeps its document readings to itself until the wave's own pass
/// settles which of them still match.
/// </summary>
internal sealed class StreamedUnderstanding : IAsyncDisposable
{
    /// <summary>Kill switch: set to 0 and the pipeline is the pre-streaming one.</summary>
    internal const string Switch = "ZALDAREN_STREAM_UNDERSTANDING";

    /// <summary>
    /// Any value other than "0", including an unset variable, leaves streaming on; surrounding
    /// whitespace is ignored, so " 0 " also turns it off.
    /// </summary>
    internal static bool On => Environment.GetEnvironmentVariable(Switch)?.Trim() != "0";

    /// <summary>
    /// Digest is the PagesDigest of the pages the reading was made from; a reading is served again
    /// only when a later sort produces the same digest for its key.
    /// </summary>
    private sealed record Answer(string Digest, DocumentResult Document);

    private readonly IWaveJournal _journal;

    private readonly Func<PreparedPageStream, IWaveJournal, Pass, CancellationToken, Task>
        _understandPrefix;

    private readonly CancellationTokenSource _stop;

    // Everything the wave's own pass starts from. Cleared once that pass has settled its groups, so nothing an
    // early pass read is handed to anything but this wave.
    private readonly ConcurrentDictionary<string, Answer> _answers = new(StringComparer.Ordinal);

    // Every page offered so far, by number; a pass takes the contiguous run that starts at page one.
    private readonly SortedDictionary<int, PreparedPage> _ready = new();
    private readonly object _sync = new();

    private Task? _running;
    /// <summary>
    /// The size of the largest prefix already started, so the same or a smaller prefix never starts
    /// a second pass.
    /// </summary>
    private int _prefixUnderstood;
    private bool _sealed;

    // Counted with Interlocked by the passes, and read by disposal only after awaiting the running pass, which
    // is the happens-before edge that makes the reads below safe.
    private int _passes, _read, _kept, _readAgain;

    /// <summary>
    /// The counts disposal logs: early passes run, documents they read, early readings the wave's own pass kept,
    /// and early readings thrown away because their pages were grouped differently.
    /// </summary>
    internal (int Passes, int Read, int Kept, int ReadAgain) Snapshot() =>
        (Volatile.Read(ref _passes), Volatile.Read(ref _read), Volatile.Read(ref _kept),
            Volatile.Read(ref _readAgain));

    internal StreamedUnderstanding(IWaveJournal journal,
                                   Func<PreparedPageStream, IWaveJournal, Pass, CancellationToken, Task> understandPrefix,
                                   CancellationToken ownerCancellation)
    {
        _journal = journal;
        _understandPrefix = understandPrefix;
        // Linked so that disposal can stop a running pass without cancelling the owner, while
        // owner cancellation still reaches the passes.
        _stop = CancellationTokenSource.CreateLinkedTokenSource(ownerCancellation);
        // Created once here, so every call to Settle and Answered on the wave's own pass shares
        // one kept set.
        Final = new Pass(this, speculative: false);
        FinalJournal = new WaveJournal(this, Final);
    }

    /// <summary>The pass the wave's own sort runs under.</summary>
    internal Pass Final { get; }

    /// <summary>The journal the wave's own sort gets: the real one, with every answer the passes already gave.</summary>
    internal IWaveJournal FinalJournal { get; }

    /// <summary>The wall clock, taken the first time a pass ran while pages were still arriving.</summary>
    internal DateTimeOffset? FirstEarlyPassAt { get; private set; }

    /// <summary>Hands over prepared pages and starts a pass if a bigger prefix is now waiting.</summary>
    internal void Offer(IReadOnlyList<PreparedPage> source)
    {
        lock (_sync)
        {
            // Once sealed, late pages are dropped here; the wave's own pass reads the whole wave
            // from its own source.
            if (_sealed) return;
            foreach (var page in source)
                _ready[page.Page.Number] = page;
            StartNextPassLocked();
        }
    }

    /// <summary>
    /// Done waiting for more pages: no pass that looks bigger is coming, and whatever is running now is
    /// exactly the work this wave needed.
    /// </summary>
    internal async Task FinishAsync()
    {
        Task? running;
        lock (_sync)
        {
            // Sealing before taking the running task means no new pass can start after it, so
            // awaiting this one task covers all early work.
            _sealed = true;
            running = _running;
        }
        if (running is not null)
            await running.ConfigureAwait(false);
    }

    /// <summary>Starts the largest finished prefix, if it is bigger than any already started and worth a pass of its own at all.</summary>
    private void StartNextPassLocked()
    {
        // Only one pass runs at a time; a bigger prefix that arrives meanwhile is picked up when
        // the running pass ends and calls back in here.
        if (_sealed || _running is not null || _stop.IsCancellationRequested) return;

        var prefix = new List<PreparedPage>();
        foreach (var (number, page) in _ready)
        {
            // With pages 1, 2, 3 and 5 ready, the prefix is 1 to 3; page 5 waits until page 4
            // arrives.
            if (number != prefix.Count + 1) break; // Only a contiguous run of pages can be a prefix.
            prefix.Add(page);
        }

        // A pass needs the prefix to get something wrong that the final sort would not, and a one-page one
        // cannot: the earliest a boundary decision can be invalidated is the second page, and the last
        // group of any prefix at all is the one the final pass throws away.
        if (prefix.Count <= _prefixUnderstood || prefix.Count < 2) return;
        // Recorded before the pass runs, so an Offer that comes in while this pass is starting
        // does not start the same prefix again.
        _prefixUnderstood = prefix.Count;
        FirstEarlyPassAt ??= DateTimeOffset.UtcNow;

        var stream = new PreparedPageStream(
            "streamed-early-pass", DateTimeOffset.UtcNow, DateTimeOffset.UtcNow,
            prefix, Array.Empty<string>());
        var pass = new Pass(this, speculative: true);
        _running = Task.Run(async () =>
        {
            // Runs first on the pooled thread so that the early pass does not write to the
            // caller's progress stream.
            ProgressStream.Detach();
            try
            {
                Interlocked.Increment(ref _passes);
                await _understandPrefix(
                    stream,
                    new WaveJournal(this, pass), pass, _stop.Token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // A failure caused by disposal or owner cancellation is expected, so only other
                // failures are logged.
                if (!_stop.IsCancellationRequested)
                    EngineLog.Write(
                        $"Streamed understanding stopped its early passes after {EngineLogTerm.Kind(ex)}; " +
                        $"the wave reads the rest itself.");
                // The pages are still being offered and the final pass still runs, so the numbers the
                // early pass did get through are what the wave starts from. A second pass that blows up
                // would be the same read again, at the same cost, on the waiting side.
                lock (_sync) _sealed = true;
            }
            finally
            {
                // Runs on success and on failure; after a failure the stream is sealed, so this
                // call starts nothing new.
                lock (_sync)
                {
                    _running = null;
                    // Started under the lock in the same step that clears _running, so no Offer
                    // can start a pass between the two.
                    StartNextPassLocked();
                }
            }
        }, CancellationToken.None);
    }

    /// <summary>
    /// A digest of a group's pages, ignoring whether a page was detected by rules only, so that two passes over
    /// the same pages compare equal.
    /// </summary>
    internal static string PagesDigest(IReadOnlyList<PageResult> pages) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(pages.Select(
            static page => page with { DetectedByRulesOnly = false })))));

    public async ValueTask DisposeAsync()
    {
        Task? running;
        lock (_sync)
        {
            _sealed = true;
        }
        // Cancelled outside the lock because cancellation callbacks can run inline and must not
        // run while _sync is held.
        _stop.Cancel();
        lock (_sync) running = _running;
        if (running is not null)
        {
            // The pass has either finished or been cancelled; its exception is not needed here,
            // since the pass logs its own failures.
            try { await running.ConfigureAwait(false); }
            catch { }
        }
        // Disposed only after awaiting the pass, because the pass still reads _stop.Token and
        // IsCancellationRequested.
        _stop.Dispose();

        var (passes, read, kept, readAgain) = Snapshot();
        // A wave where no early pass ever started logs nothing.
        if (passes <= 0) return;
        // One line per wave rather than one per prefix: what this changed, in terms the saving is made in.
        EngineLog.Write(
            $"Streamed understanding: {passes} early pass(es) read {read} document(s) before the wave's last " +
            $"page was ready; {kept} kept, {readAgain} read again because their pages were grouped differently.");
    }

    /// <summary>What a prefix's reading will serve the wave's own sort, decided by whether the pages do.</summary>
    private enum Plan { Read, Reuse, Skip }

    /// <summary>
    /// The two readings of a wave, as the engine sees them. A speculative pass reads against a prefix that may
    /// not survive the last page, so it keeps its document readings here, with the digest of their pages, for
    /// the wave's own pass to serve where the pages still match.
    /// </summary>
    internal sealed class Pass
    {
        private readonly StreamedUnderstanding owner;

        /// <summary>
        /// What each of this pass's groups is waiting on: read, serve an earlier reading of exactly these pages,
        /// or skip the last group, whose pages may still change.
        /// </summary>
        private readonly Dictionary<string, (Plan Plan, string Digest, IReadOnlyList<PageResult> Wanted)> _plan =
            new(StringComparer.Ordinal);
        private readonly ConcurrentDictionary<string, DocumentResult> _kept = new(StringComparer.Ordinal);

        public Pass(StreamedUnderstanding owner, bool speculative)
        {
            this.owner = owner;
            Speculative = speculative;
        }

        internal bool Speculative { get; }

        /// <summary>
        /// The shape of a sort, once it exists. While speculating, each group is planned; in the wave's own pass,
        /// every early reading whose pages match is kept, and the rest are counted as read again.
        /// </summary>
        internal void Settle(IReadOnlyList<PageGroup> groups, IReadOnlyList<string?> keys)
        {
            for (var index = 0; index < groups.Count; index++)
            {
                var key = keys[index];
                // A group with no key cannot be looked up or checkpointed, so it is neither
                // planned nor kept.
                if (key is null) continue;
                var digest = PagesDigest(groups[index].Pages);
                var matches = owner._answers.TryGetValue(key, out var early) && early.Digest == digest;

                if (Speculative)
                {
                    // The prefix's last group may still gain pages, so it is never read early.
                    _plan[key] = (index == groups.Count - 1 ? Plan.Skip : matches ? Plan.Reuse : Plan.Read, digest, groups[index].Pages);
                }
                else if (matches)
                {
                    _kept[key] = early.Document;
                }
            }
            if (Speculative) return;
            // Every early reading that was not kept is counted as read again. Math.Max guards the
            // count against falling below zero.
            var discarded = owner._answers.Count - _kept.Count;
            Interlocked.Add(ref owner._readAgain, Math.Max(0, discarded));
            // Whatever was not kept now is of no use to anything after this wave.
            owner._answers.Clear();
        }

        /// <summary>
        /// The reading this pass can serve for a group: in the wave's own pass, an early reading kept for it;
        /// while speculating, an earlier pass's reading of the same pages, or a stand-in for the last group.
        /// </summary>
        internal DocumentResult Answered(string key)
        {
            // The wave's own pass can hand a kept reading out once only, so a second request for
            // the same key returns null.
            if (!Speculative)
                // Handed over once, so the kept count is a measurement.
                return _kept.TryRemove(key, out var document)
                    ? (Interlocked.Increment(ref owner._kept), document).document
                    : null;
            // A key this pass never planned for gets null, and the pass reads that group itself.
            if (!_plan.TryGetValue(key, out var plan)) return null;
            return plan.Plan switch
            {
                Plan.Reuse => owner._answers.TryGetValue(key, out var early) ? early.Document : null,
                // The last group's pages may still change, so it is not read at all: an empty document stands in.
                Plan.Skip => new DocumentResult(
                    Guid.NewGuid().ToString("N"), "", "", "", 0, plan.Wanted,
                    Array.Empty<FieldResult>(), Array.Empty<LineItemRow>(), Array.Empty<ValidationFinding>(),
                    false, null, false, null, 0, null, null, null, 0, null, null, null, null, false,
                    DocumentTypeTrustLevel.Unspecified, false, false, false, false, null, null, null,
                    null, null, null, null, null, false, null),
                _ => null,
            };
        }

        /// <summary>
        /// Keeps what a speculative pass read for a group it planned to read, with the digest of its pages, so
        /// the wave's own pass can tell whether the document is still made of exactly those pages.
        /// </summary>
        internal void Record(string key, DocumentResult document)
        {
            if (!Speculative || !_plan.TryGetValue(key, out var plan) || plan.Plan != Plan.Read) return;
            // A later pass with the same key replaces the earlier answer, so the stored digest is
            // always the one from the most recent reading.
            owner._answers[key] = new Answer(plan.Digest, document);
            Interlocked.Increment(ref owner._read);
        }
    }

    /// <summary>
    /// The journal the wave knows, with this pass's bookkeeping in front of it. The wave's own sort sees exactly
    /// what it would have without this feature; a speculative pass neither reads nor records anything in it, and
    /// keeps its document readings in the pass instead.
    /// </summary>
    private sealed class WaveJournal : IWaveJournal
    {
        private readonly StreamedUnderstanding owner;
        private readonly Pass pass;

        public WaveJournal(StreamedUnderstanding owner, Pass pass)
        {
            this.owner = owner;
            this.pass = pass;
        }

        private IWaveJournal Inner => owner._journal;

        public IReadOnlyList<JournalledPage> PreparedSource(string sourcePath) =>
            pass.Speculative ? null : Inner.PreparedSource(sourcePath);

        public void RecordPreparedSource(string sourcePath, IReadOnlyList<JournalledPage> pages)
        {
            if (!pass.Speculative) Inner.RecordPreparedSource(sourcePath, pages);
        }

        public PageResult RecognizedPage(string sourcePath, int sourcePageNumber) =>
            pass.Speculative ? null : Inner.RecognizedPage(sourcePath, sourcePageNumber);

        public void RecordRecognizedPage(string sourcePath, int sourcePageNumber, PageResult page)
        {
            if (!pass.Speculative) Inner.RecordRecognizedPage(sourcePath, sourcePageNumber, page);
        }

        public IReadOnlyList<SemanticBoundaryDecision> Boundaries(string streamKey) =>
            pass.Speculative ? null : Inner.Boundaries(streamKey);

        public void RecordBoundaries(string streamKey, IReadOnlyList<SemanticBoundaryDecision> decisions)
        {
            if (!pass.Speculative) Inner.RecordBoundaries(streamKey, decisions);
        }

        public DocumentResult UnderstoodDocument(string groupKey)
        {
            // While speculating, only what the pass itself can serve.
            if (pass.Speculative) return pass.Answered(groupKey);

            // First from the wave journal, exactly as when this type did not know about early passes: a
            // checkpoint is the resume contract, and what it says settles the pages.
            if (Inner.UnderstoodDocument(groupKey) is { } recorded) return recorded;

            // Only then the answer a prefix pass already gave this group, and only when the final sort has
            // the same pages for it.
            var stored = pass.Answered(groupKey);
            if (stored is null) return null;

            // Checkpointed like any other reading, so a resumed wave does not read it again; a failed
            // checkpoint costs only that.
            try
            {
                // Checkpointing here means that a resumed wave finds this reading first, through
                // the recorded branch above.
                Inner.RecordUnderstoodDocument(groupKey, stored);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                EngineFailureLog.Handled(EngineFailureSite.WaveCheckpoint, ex);
            }
            return stored;
        }

        public void RecordUnderstoodDocument(string groupKey, DocumentResult document)
        {
            if (pass.Speculative) pass.Record(groupKey, document);
            else Inner.RecordUnderstoodDocument(groupKey, document);
        }

        /// <summary>
        /// A speculative pass sees an empty journal with nothing pending and nothing recovered, so
        /// it never acts as if it were resuming.
        /// </summary>
        public WaveJournalSummary Pending => pass.Speculative ? new WaveJournalSummary(0, 0, 0, null) : Inner.Pending;
        public WaveRecovery Recovered => pass.Speculative ? WaveRecovery.None : Inner.Recovered;
    }
}
