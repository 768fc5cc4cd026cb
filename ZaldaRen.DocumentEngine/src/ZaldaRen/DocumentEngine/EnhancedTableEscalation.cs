/*
 * Adds candidates from an enhanced reader for a table region to the ordinary focused OCR
 * candidates. One semaphore admits a single call at a time, and a shared budget starts at the
 * scalar allowance and shrinks by each call's elapsed time. Results are memoized per preview hash
 * and region, with at most two distinct keys per instance. An optional journal stores checkpoints
 * under a hash of source, page size, region and reader identity, so outcomes can be reused across
 * instances. Recovered or freshly read evidence must match the page size and region before it
 * becomes candidates. Those candidates come after the ordinary ones, and any failure or window
 * timeout returns the ordinary list.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Outcomes written here are read, failed and timed-out, and Evidence is set only for read.
/// </summary>
internal sealed record EnhancedTableCheckpoint(string Outcome, EnhancedOcrEvidence? Evidence);

internal sealed class EnhancedTableEscalation : IDisposable
{
    private readonly Func<string, OcrBox, CancellationToken, Task<EnhancedOcrEvidence?>> _read;
    private readonly IEnhancedTableJournal? _journal;
    /// <summary>
    /// Serializes calls so the memo and the remaining budget are changed by one caller at a time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// An empty list means the key was tried and yielded nothing.
    /// </summary>
    private readonly Dictionary<(string Source, OcrBox Region), IReadOnlyList<FocusedOcrCandidate>> _attempts = [];
    /// <summary>
    /// A total budget shared by every call on this instance.
    /// </summary>
    private TimeSpan _remaining =
        EnhancedScalarEscalation.ReadAllowance;

    internal EnhancedTableEscalation(
        Func<string, OcrBox, CancellationToken, Task<EnhancedOcrEvidence?>> read,
        IEnhancedTableJournal? journal = null)
    {
        _read = read;
        _journal = journal;
    }

    internal async Task<IReadOnlyList<FocusedOcrCandidate>> SupplementAsync(
        PageResult page, OcrBox region,
        IReadOnlyList<FocusedOcrCandidate> ordinary, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The region must lie inside an upright page: X 900 with Width 200 on a 1000-pixel-wide
        // page is rejected. The region may cover at most 1 million pixels. These rejections cost
        // no budget.
        if (page.NotReadReason is not null || page.OrientationDegrees != 0
            || page.PixelWidth <= 0 || page.PixelHeight <= 0
            || (long)page.PixelWidth * page.PixelHeight > 20_000_000
            || region.X < 0 || region.Y < 0 || region.Width <= 0 || region.Height <= 0
            || (long)region.X + region.Width > page.PixelWidth
            || (long)region.Y + region.Height > page.PixelHeight
            || (long)region.Width * region.Height > 1_000_000) return ordinary;
        // The wait sits before the try, so a cancelled wait never releases a gate it did not take.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            if (_remaining <= TimeSpan.Zero) return ordinary;
            // The finally below deducts the full elapsed time, including hashing and journal
            // lookups and also memo hits.
            Stopwatch watch = Stopwatch.StartNew();
            TimeSpan window = _remaining;
            using CancellationTokenSource linked =
                CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            linked.CancelAfter(window);
            string? checkpointKey = null;
            bool producerCalled = false;
            try
            {
                using FileStream preview = new(page.PreviewPath, FileMode.Open,
                    FileAccess.Read, FileShare.Read);
                string sourceSha256 = Convert.ToHexString(
                    await SHA256.HashDataAsync(preview, linked.Token));
                (string Source, OcrBox Region) key = (sourceSha256, region);
                // Unlike the memo key, this key includes the page size and reader identity, so a
                // journal entry only matches the same reader and geometry.
                checkpointKey = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                    $"{sourceSha256}|{page.PixelWidth}:{page.PixelHeight}|" +
                    $"{region.X}:{region.Y}:{region.Width}:{region.Height}|" +
                    "SelmetecEnhancedOCR/selmetec-enhanced-reader-v5/selmetec-enhanced-layers-v1")));
                // A memo hit never reads again, and a key reserved by an earlier failed attempt
                // returns only the ordinary candidates.
                if (_attempts.TryGetValue(key, out IReadOnlyList<FocusedOcrCandidate>? memoized))
                    return memoized.Count == 0 ? ordinary :
                        [.. ordinary.Concat(memoized)];
                // A third distinct source and region pair gets only the ordinary candidates.
                if (_attempts.Count >= 2) return ordinary;
                // The key is reserved before any await, so a later failure leaves an empty memo
                // and a repeat call does not read again.
                _attempts[key] = [];
                EnhancedTableCheckpoint? recoveredCheckpoint = _journal?.ReadEnhancedTable(checkpointKey);
                // A journaled failure or timeout suppresses the read entirely.
                if (recoveredCheckpoint?.Outcome is "failed" or "timed-out"
                    && recoveredCheckpoint.Evidence is null) return ordinary;
                if (recoveredCheckpoint?.Outcome == "read"
                    && recoveredCheckpoint.Evidence is { } recovered)
                {
                    try
                    {
                        IReadOnlyList<FocusedOcrCandidate> recoveredCandidates =
                            ValidatedCandidates(recovered, page, region);
                        _attempts[key] = recoveredCandidates;
                        return [.. ordinary.Concat(recoveredCandidates)];
                    }
                    catch (InvalidDataException)
                    {
                        // Stale proof; read again and replace its final checkpoint.
                    }
                }
                // Marks that the reader was invoked, so failures before this point, such as
                // hashing, write no checkpoint.
                producerCalled = true;
                EnhancedOcrEvidence? evidence = await _read(
                    page.PreviewPath, region, linked.Token);
                cancellationToken.ThrowIfCancellationRequested();
                // Null evidence leaves the memo empty and writes no checkpoint.
                if (evidence is null) return ordinary;
                IReadOnlyList<FocusedOcrCandidate> candidates =
                    ValidatedCandidates(evidence, page, region);
                _attempts[key] = candidates;
                // Written only after validation, so mismatched evidence throws first and is
                // checkpointed as failed.
                RecordCheckpoint(new EnhancedTableCheckpoint("read", evidence),
                    checkpointKey);
                EngineLog.Write(
                    $"Enhanced table region acquired {candidates.Count} source views with " +
                    $"{candidates.Sum(static candidate => candidate.Page.Lines.Count)}" +
                    $" detected lines; pending ordinary printed-cell acceptance.");
                return candidates.Count == 0 ? ordinary :
                    [.. ordinary.Concat(candidates)];
            }
            catch (OperationCanceledException)
                when (!cancellationToken.IsCancellationRequested)
            {
                // Caller cancellation is excluded by the filter above; a window that had 12 s left
                // is not checkpointed.
                if (producerCalled && EnhancedScalarEscalation.HadFullAllowance(window))
                    RecordCheckpoint(new EnhancedTableCheckpoint("timed-out", null), checkpointKey);
                return ordinary;
            }
            catch (Exception error) when (error is not OperationCanceledException
                and not FocusedOcrResourceHandoffException and not OcrChildTrackingException)
            {
                // Resource handoff and child tracking exceptions escape this handler; the finally
                // still deducts time and releases the gate.
                if (producerCalled) RecordCheckpoint(new EnhancedTableCheckpoint("failed", null), checkpointKey);
                EngineLog.Write(
                    $"Enhanced table reread retained ordinary evidence: {EngineLogTerm.Kind(error)}.");
                return ordinary;
            }
            finally { _remaining -= watch.Elapsed; }
        }
        finally { _gate.Release(); }
    }

    private IReadOnlyList<FocusedOcrCandidate> ValidatedCandidates(
        EnhancedOcrEvidence evidence, PageResult page, OcrBox region)
    {
        // Evidence that does not match the page size and search region throws
        // InvalidDataException.
        if (evidence.Width != page.PixelWidth || evidence.Height != page.PixelHeight
            || evidence.SearchRegion != region) throw new InvalidDataException("Enhanced table evidence belongs to a different page region.");
        return evidence.ToFocusedCandidates();
    }

    private void RecordCheckpoint(EnhancedTableCheckpoint checkpoint, string? checkpointKey)
    {
        // The key is null when hashing did not finish.
        if (checkpointKey is null || _journal is null) return;
        // Journal errors are logged and swallowed, so a successful read still returns its
        // candidates.
        try { _journal.RecordEnhancedTable(checkpointKey, checkpoint); }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            EngineLog.Write(
                $"Enhanced table checkpoint was not saved: {EngineLogTerm.Kind(error)}.");
        }
    }

    public void Dispose() => _gate.Dispose();
}
