using System.Diagnostics;
using System.Linq;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>Cuts a run of documents into slices sized by a <see cref="RescoreSliceSizer"/>, letting waiting writers and held foreground work go first between slices.</summary>
    private sealed partial class RescoreSlices
    {
        public ConfirmationWaits Waits { get; } = new();

        public RescoreSlices(DocumentStore? store = null)
        {
            _store = store;
            _sizer = new RescoreSliceSizer(RefreshOutsideWriterGate, store?.Diagnostics.RescoreSlice);
        }

        /// <summary>Gives writers waiting on the gate a short while to get in, unless this thread holds the gate itself.</summary>
        private void LetWaitingWorkIn()
        {
            // Waiting here while this thread holds the gate would only stall the writers it is
            // waiting for.
            if (_store is null || Monitor.IsEntered(_store._gate))
                return;
            var waited = Stopwatch.StartNew();
            // The wait is bounded by RescoreHoldMilliseconds, so a steady stream of writers cannot
            // stall the run.
            while (Volatile.Read(ref _store._writerGateWaiters) > 0 && waited.ElapsedMilliseconds < RescoreHoldMilliseconds)
                Thread.Sleep(1);
        }

        /// <summary>Waits while foreground work is held and the connections are still open, unless this thread holds the gate itself.</summary>
        private void SitOutATruthSet()
        {
            if (_store is null || Monitor.IsEntered(_store._gate))
                return;
            // The loop stops once the connections are disposed, so shutdown does not leave this
            // thread waiting on held work.
            while ((_store.JobOperations?.ForegroundHeld ?? false) && Volatile.Read(ref _store._connectionsDisposed) == 0)
                Thread.Sleep(50);
        }

        /// <summary>Adds time spent on the current slice's own work; when any is recorded it is measured instead of the whole slice.</summary>
        public void TurnHeld(double milliseconds) =>
            _turnHeld = _turnHeld.GetValueOrDefault() + milliseconds;

        public IDisposable Hold() => new HoldTimer(this);

        public IEnumerable<string[]> Of(IEnumerable<string> documentIds)
        {
            // The ids are materialized once so that Skip and Take never enumerate a lazy source
            // more than once.
            var all = documentIds as IReadOnlyList<string> ?? [.. documentIds];
            var at = 0;
            while (at < all.Count)
            {
                // No yield before the first slice, so a run starts at once.
                if (at > 0)
                    LetWaitingWorkIn();
                SitOutATruthSet();
                _store?.SitOutOperatorWarms(null);
                var size = _sizer.Size;
                var slice = all.Skip(at).Take(size).ToArray();
                at += slice.Length;
                // Cleared per slice so that time held via Hold or TurnHeld counts only toward the
                // slice it was spent in.
                _turnHeld = null;
                var started = Stopwatch.GetTimestamp();
                yield return slice;
                // Only full-size slices feed the sizer, because a short final slice would make its
                // time look quick. The time is measured after the caller resumes the iterator, so
                // it covers the caller's work on the slice.
                if (slice.Length == size)
                    _sizer.Held(_turnHeld ?? Stopwatch.GetElapsedTime(started).TotalMilliseconds);
            }
        }

        private sealed class HoldTimer(RescoreSlices owner) : IDisposable
        {
            private readonly long _started = Stopwatch.GetTimestamp();

            public void Dispose() =>
                owner.TurnHeld(Stopwatch.GetElapsedTime(_started).TotalMilliseconds);
        }
    }

    internal sealed class ConfirmationWaits
    {
        internal bool BoundLogged;
    }

    /// <summary>Ends one confirmation under way for a job; disposing it more than once has no further effect.</summary>
    private sealed class ConfirmationScope(DocumentStore store, string jobId) : IDisposable
    {
        private DocumentStore? _store = store;

        public void Dispose()
        {
            // The exchange makes only the first Dispose decrement the counts, even across threads.
            var owner = Interlocked.Exchange(ref _store, null);
            if (owner is null)
                return;
            t_confirmingOnThisThread--;
            lock (owner._confirmationsUnderWay)
            {
                // A missing job reads as zero, so it is removed rather than going negative.
                var remaining = owner._confirmationsUnderWay.GetValueOrDefault(jobId) - 1;
                if (remaining > 0)
                {
                    owner._confirmationsUnderWay[jobId] = remaining;
                    return;
                }
                // The entry is removed at zero, so the dictionary holds only jobs with
                // confirmations still under way.
                owner._confirmationsUnderWay.Remove(jobId);
            }
        }
    }

    /// <summary>Sizes the rescore sweep's slices: the size halves whenever a slice runs long, grows while slices stay quick, and settles back where a halving did not help.</summary>
    internal sealed class RescoreSliceSizer(bool adapts = true, int? pinned = null)
    {
        internal const int Smallest = 5;
        /// <summary>Off where the size was pinned.</summary>
        private readonly bool _adapts = adapts && pinned is null;
        private int _floor = Smallest;
        private double _first = double.NaN;
        /// <summary>Where the last halving started, with what it measured and whether it was made at once.</summary>
        private (int From, double Held, bool Stopped)? _halvedFrom;

        /// <summary>The size the next slice is built from.</summary>
        internal int Size { get; private set; } = pinned ?? (adapts ? 25 : 100);

        /// <summary>Records how long a full slice took and adjusts the size.</summary>
        internal void Held(double milliseconds)
        {
            if (!_adapts)
                return;
            // Only a slice that ran past one second is halved at once; otherwise sizing waits for
            // a pair of slices.
            if (milliseconds > 1000 && Size > _floor)
            {
                // When the previous halving was made at once and this slice still took more than
                // 70% of what triggered it, the halving did not help, so the size goes back. For
                // example, halving from 40 after 2000 ms, then 1500 ms at 20 exceeds 1400 ms and
                // restores 40.
                if (_halvedFrom is { } h
                    && h.Stopped && _first is double.NaN && milliseconds > 0.7 * h.Held)
                {
                    BackTo(h.From);
                    return;
                }
                Halve(milliseconds, atOnce: true);
                return;
            }
            // The first full slice of a pair is only recorded; the next one decides.
            if (double.IsNaN(_first))
            {
                _first = milliseconds;
                return;
            }
            // Sizing on the quicker of two slices keeps a single slow slice from halving the size.
            // For example, 300 ms and 900 ms give 300, which halves; 100 ms and 900 ms give 100,
            // which doubles.
            var firstOfSlowPair = Math.Min(_first, milliseconds);
            _first = double.NaN;
            if (firstOfSlowPair > 250)
            {
                // A halving that cut the pair's time by less than 30% is undone, and the size it
                // started from becomes the floor.
                if (_halvedFrom is { } h2 && firstOfSlowPair > 0.7 * h2.Held)
                {
                    BackTo(h2.From);
                    return;
                }
                if (Size > _floor)
                    Halve(firstOfSlowPair, atOnce: false);
            }
            else
            {
                // A quick pair ends any pending halving check, so a later slow pair halves afresh
                // instead of going back.
                _halvedFrom = null;
                if (firstOfSlowPair < 125)
                    Size = Math.Min(100, 2 * Size);
            }
        }

        private void Halve(double held, bool atOnce)
        {
            _halvedFrom = (Size, held, atOnce);
            // The size never drops below the floor, which starts at Smallest and is raised by
            // BackTo. For example, 25 halves to 12, then to 6, then stops at 5.
            Size = Math.Max(_floor, Size / 2);
            _first = double.NaN;
        }

        /// <summary>Gives back the size a halving started from and keeps it as the least size from here on.</summary>
        private void BackTo(int size)
        {
            // Raising the floor keeps later halvings from dropping below a size already shown to
            // be no slower.
            Size = _floor = size;
            _halvedFrom = null;
            _first = double.NaN;
        }
    }

    /// <summary>The job, protection, fingerprints and revision a preservation decision was made from, so the decision can be replayed.</summary>
    private sealed record ProjectedPreservationSnapshot(
        JobDefinition Job,
        BatchCorrectionProtection Protection,
        IReadOnlyDictionary<string, string> Fingerprints,
        long Revision,
        string? CorrectionStamp = null);

    /// <summary>A page of a source file.</summary>
    private readonly record struct ReprocessFrame(string SourcePath, int SourcePageNumber);

    /// <summary>A reprocessed page as stored, with the frame it came from.</summary>
    private sealed record StoredReprocessPage(
        ReprocessFrame? Frame,
        int PageNumber,
        string? SourcePath,
        string? PreviewPath,
        string? SourceOccurrenceId,
        string? DocumentId,
        ReprocessFrameState State);

    /// <summary>Raised when a batch changed while it was being preserved.</summary>
    internal sealed class BatchChangedWhilePreservingException(string message)
        : InvalidOperationException(message);

    /// <summary>The buckets a review falls into, overall and per field.</summary>
    private sealed record ReviewImpactPart(bool Counted,
        int TypeBucket, int WeakestBucket, int BoundaryBucket,
        IReadOnlyList<(string Type, string Field, string Rule, int Bucket)> Fields);

    /// <summary>The evidence a job's documents are scored from: its rules, prepared results, examples, pinned values and facts.</summary>
    internal sealed partial record BarrageEvidence
    {
        // The same evidence under the names this piece gave it; the positional record in
        // DocumentStore.Barrage.cs is the one built (Job stands there as its first member).
        internal IReadOnlyDictionary<(string Type, string Field), AdoptedFieldRules> Rules => InForce;
        internal IReadOnlyDictionary<string, DocumentResult> Prepared => Documents;
        internal IReadOnlyList<string> JobIds => Arrival;
        internal IReadOnlyDictionary<string, string> JobIdByDocumentId => VerifiedTypes;
        internal IReadOnlyList<(string Type, string Field, string Handling)> Singles => Fields;
        internal IReadOnlyDictionary<(string Type, string Field), List<SearchExample>> SearchExamples => Examples;
        internal IReadOnlyDictionary<(string Type, string Field), string> PinnedValues => Stamps;
        internal IReadOnlyDictionary<(string Type, string Field), List<(IReadOnlyList<PageResult> Pages, string Stamp)>> HotspotSources => Confirmed;
        internal IReadOnlyDictionary<string, DocumentFacts> FactsByDocument => Facts;
    }
}
