/*
 * Runs semantic discovery early on page groups as CPU OCR produces them, and hands a result to the
 * final pipeline only if its inputs have not changed since. Offer starts a background discovery
 * for each group, limited in concurrency and keyed by an identity hash of occurrence, source path
 * and page numbers. RetainOnly seals the overlap and cancels candidates whose groups are not among
 * the final groups. TryTakeAsync removes the candidate for a final group and returns its discovery
 * only when the schema signature and an evidence hash over OCR output and preview bytes both still
 * match. Each candidate is counted once as reused or refused, and DisposeAsync cancels and awaits
 * whatever is left.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// CPU-OCR to semantic overlap. It shadows the normal production
/// path and accepts speculative semantic output only when the schema signature,
/// OCR identity and canonical OCR evidence are unchanged.
/// </summary>
internal sealed class LabCpuOcrSemanticOverlap : IAsyncDisposable
{
    internal const string EnvironmentVariable = "ZALDAREN_LAB_STREAM_CPU_OCR_TO_SEMANTIC";
    /// <summary>
    /// Captured at construction, stamped into every receipt, and compared with the final signature
    /// in TryTakeAsync.
    /// </summary>
    private readonly string _schemaSignature;
    private readonly Func<IReadOnlyList<PageResult>, CancellationToken, Task<SemanticDiscoveryResult>> _discover;
    /// <summary>
    /// Caps concurrent discovery calls; permits are taken inside RunCandidateAsync, so Offer never
    /// waits on them.
    /// </summary>
    private readonly SemaphoreSlim _admission;
    /// <summary>
    /// Every candidate's cancellation source is linked to this token, so cancelling the owner stops
    /// all speculative runs.
    /// </summary>
    private readonly CancellationToken _ownerCancellation;
    /// <summary>
    /// Keyed by the IdentityDigest hex string, so one set of pages has at most one live candidate.
    /// </summary>
    private readonly ConcurrentDictionary<string, Candidate> _candidates = new(StringComparer.Ordinal);
    /// <summary>
    /// 0 while open, 1 once RetainOnly or DisposeAsync has run; after that Offer ignores new
    /// groups.
    /// </summary>
    private int _sealed;
    /// <summary>
    /// Offered counts candidates actually added; reused and refused rise at most once per candidate
    /// through the Settle methods.
    /// </summary>
    private int _offered;
    private int _reused;
    private int _refused;

    internal LabCpuOcrSemanticOverlap(
        string schemaSignature,
        int maxConcurrency,
        Func<IReadOnlyList<PageResult>, CancellationToken, Task<SemanticDiscoveryResult>> discover,
        CancellationToken ownerCancellation)
    {
        if (string.IsNullOrWhiteSpace(schemaSignature))
        {
            throw new ArgumentException("A schema signature is required.", nameof(schemaSignature));
        }

        // SemaphoreSlim needs a positive maximum, so zero or a negative value is rejected here.
        if (maxConcurrency <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxConcurrency));
        }

        _schemaSignature = schemaSignature;
        _discover = discover ?? throw new ArgumentNullException(nameof(discover));
        _admission = new SemaphoreSlim(maxConcurrency, maxConcurrency);
        _ownerCancellation = ownerCancellation;
    }

    internal static bool IsRequested(string value)
    {
        // Only the exact string "1" turns the overlap on; null, "true" or " 1" do not.
        return value?.Equals("1", StringComparison.Ordinal) == true;
    }

    internal static bool IsEligible(
        string? flag,
        int configuredDocumentTypeCount,
        bool isReviewedReprocess,
        int configuredHelperCount,
        string requestedOcrProvider,
        string requestedSemanticProvider,
        bool homogeneousUnderstandingIsEnabled)
    {
        // Allowed only on the plain path: flag set, no configured document types or helpers, not a
        // reviewed reprocess, OCR provider "cpu" in any letter case, a semantic provider other
        // than "cpu", and homogeneous understanding off.
        return IsRequested(flag)
            && configuredDocumentTypeCount == 0
            && !isReviewedReprocess
            && configuredHelperCount == 0
            && requestedOcrProvider.Equals("cpu", StringComparison.OrdinalIgnoreCase)
            && !requestedSemanticProvider.Equals("cpu", StringComparison.OrdinalIgnoreCase)
            && !homogeneousUnderstandingIsEnabled;
    }

    internal void Offer(IReadOnlyList<PreparedPage> preparedPages)
    {
        if (Volatile.Read(ref _sealed) != 0 || preparedPages.Count == 0)
        {
            return;
        }

        PageResult[] pages = preparedPages.Select(static page => page.Page).ToArray();
        // A group that fails CanSpeculate could never be taken by TryTakeAsync, so no work is
        // started for it.
        if (!CanSpeculate(pages))
        {
            return;
        }

        string identity = IdentityDigest(pages);
        var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_ownerCancellation);
        // RunCandidateAsync yields before its first await, so the candidate gets a live task and
        // Offer returns without waiting for hashing or discovery.
        var candidate = new Candidate(identity, cancellation, RunCandidateAsync(identity, pages, cancellation.Token));
        // Losing TryAdd means a candidate for the same pages already exists; the new run is
        // cancelled, ends with null and is not counted.
        if (!_candidates.TryAdd(identity, candidate))
        {
            cancellation.Cancel();
            cancellation.Dispose();
            return;
        }

        Interlocked.Increment(ref _offered);
    }

    internal void RetainOnly(IReadOnlyList<PageGroup> finalGroups)
    {
        // Sealing comes before the scan so later Offer calls add nothing.
        Interlocked.Exchange(ref _sealed, 1);
        HashSet<string> finalIdentities = finalGroups
            .Where(static group => CanSpeculate(group.Pages))
            .Select(static group => IdentityDigest(group.Pages))
            .ToHashSet(StringComparer.Ordinal);

        foreach (Candidate candidate in _candidates.Values)
        {
            // A candidate with no matching final group is counted as refused and cancelled; it
            // stays in the dictionary until TryTakeAsync or DisposeAsync handles it.
            if (!finalIdentities.Contains(candidate.Identity))
            {
                SettleRefused(candidate);
                candidate.Cancellation.Cancel();
            }
        }
    }

    internal async Task<SemanticDiscoveryResult?> TryTakeAsync(
        IReadOnlyList<PageResult> finalPages,
        string finalSchemaSignature,
        CancellationToken cancellationToken)
    {
        if (!CanSpeculate(finalPages))
        {
            return null;
        }

        string identity = IdentityDigest(finalPages);
        // Removing claims the candidate, so a second call for the same pages returns null.
        if (!_candidates.TryRemove(identity, out Candidate? candidate))
        {
            return null;
        }

        try
        {
            if (!finalSchemaSignature.Equals(_schemaSignature, StringComparison.Ordinal))
            {
                SettleRefused(candidate);
                return null;
            }

            // WaitAsync lets the caller's token stop the wait; the background run itself is
            // cancelled in the finally block.
            Receipt? speculative = await candidate.Work.WaitAsync(cancellationToken).ConfigureAwait(false);
            // Refused when the run produced no receipt, when its signature differs, or when the
            // evidence digest recomputed from the final pages differs. Any change in text,
            // geometry, engine data or preview bytes therefore refuses reuse. Both digests are
            // SHA-256 hex, compared as bytes in fixed time.
            if (speculative is null
                || !speculative.SchemaSignature.Equals(finalSchemaSignature, StringComparison.Ordinal)
                || !CryptographicOperations.FixedTimeEquals(
                    Convert.FromHexString(speculative.EvidenceDigest),
                    Convert.FromHexString(EvidenceDigest(finalSchemaSignature, finalPages))))
            {
                SettleRefused(candidate);
                return null;
            }

            // Settled is set here, so the SettleRefused call in finally counts nothing more.
            SettleReused(candidate);
            return speculative.Discovery;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            SettleRefused(candidate);
            return null;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Only the exception type name is logged before refusing.
            EngineLog.Write($"Lab CPU-OCR semantic overlap refused one speculative answer after {EngineLogTerm.Word(exception.GetType().Name)}.");
            SettleRefused(candidate);
            return null;
        }
        finally
        {
            // Settles every taken candidate on each exit path, including a rethrown caller
            // cancellation, then stops its run and frees its cancellation source.
            SettleRefused(candidate);
            candidate.Cancellation.Cancel();
            candidate.Cancellation.Dispose();
        }
    }

    internal (int Offered, int Reused, int Refused) Snapshot()
    {
        // Each counter is read atomically, but the three values are not read together as one set.
        return (Volatile.Read(ref _offered), Volatile.Read(ref _reused), Volatile.Read(ref _refused));
    }

    private void SettleReused(Candidate candidate)
    {
        // Exchange lets only the first settle call count; later calls on the same candidate change
        // nothing.
        if (Interlocked.Exchange(ref candidate.Settled, 1) == 0)
        {
            Interlocked.Increment(ref _reused);
        }
    }

    private void SettleRefused(Candidate candidate)
    {
        if (Interlocked.Exchange(ref candidate.Settled, 1) == 0)
        {
            Interlocked.Increment(ref _refused);
        }
    }

    private sealed class Candidate
    {
        /// <summary>
        /// A field, not a property, so Interlocked can take it by ref: 0 unsettled, 1 counted.
        /// </summary>
        internal int Settled;

        public Candidate(string identity, CancellationTokenSource cancellation, Task<Receipt> work)
        {
            Identity = identity;
            Cancellation = cancellation;
            Work = work;
        }

        internal string Identity { get; }

        internal CancellationTokenSource Cancellation { get; }

        internal Task<Receipt> Work { get; }
    }

    private async Task<Receipt?> RunCandidateAsync(string identity, IReadOnlyList<PageResult> pages, CancellationToken cancellationToken)
    {
        // Hands control back to Offer before any hashing or semaphore wait.
        await Task.Yield();
        try
        {
            // If cancelled while waiting, no permit was taken, and the inner finally that releases
            // one is never entered.
            await _admission.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Hashes the pages as discovery sees them; TryTakeAsync later hashes the final
                // pages and compares the two.
                string evidenceDigest = EvidenceDigest(_schemaSignature, pages);
                SemanticDiscoveryResult discovery = await _discover(pages, cancellationToken).ConfigureAwait(false);
                return new Receipt(identity, _schemaSignature, evidenceDigest, discovery);
            }
            finally
            {
                // Released in finally so a failing discovery still frees its permit.
                _admission.Release();
            }
        }
        catch (OperationCanceledException)
        {
            // A null receipt means no usable result; TryTakeAsync refuses it.
            return null;
        }
        catch (Exception exception)
        {
            EngineLog.Write($"Lab CPU-OCR semantic overlap discarded one speculative read after {EngineLogTerm.Word(exception.GetType().Name)}.");
            return null;
        }
    }

    internal static bool CanSpeculate(IReadOnlyList<PageResult> pages)
    {
        // Every page must be readable, not blank, carry a source path, occurrence id and positive
        // page number, and have a preview file on disk, since EvidenceDigest reads its bytes.
        if (pages.Count == 0
            || pages.Any(static page =>
                page.Blank
                || !string.IsNullOrWhiteSpace(page.NotReadReason)
                || string.IsNullOrWhiteSpace(page.SourcePath)
                || string.IsNullOrWhiteSpace(page.SourceOccurrenceId)
                || page.SourcePageNumber <= 0
                || string.IsNullOrWhiteSpace(page.PreviewPath)
                || !File.Exists(page.PreviewPath)))
        {
            return false;
        }

        // All pages must share one occurrence and be numbered 1..n in order: pages 1,2,3 pass,
        // while 2,3 or 1,3 fail.
        string occurrence = pages[0].SourceOccurrenceId;
        return pages.Select(static (page, index) => new { page, index })
            .All(item => item.page.SourceOccurrenceId.Equals(occurrence, StringComparison.Ordinal)
                && item.page.SourcePageNumber == item.index + 1);
    }

    /// <summary>
    /// Hashes the page count, then each page's occurrence id, upper-cased full source path, source
    /// page number and page number, so paths differing only in letter case give the same identity.
    /// </summary>
    internal static string IdentityDigest(IReadOnlyList<PageResult> pages)
    {
        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // A fixed label keeps identity hashes apart from evidence hashes, which use a different
        // label.
        Append(hash, "cpv6.lab.cpu-ocr-semantic.identity.v1");
        Append(hash, pages.Count.ToString(CultureInfo.InvariantCulture));
        foreach (PageResult page in pages)
        {
            Append(hash, page.SourceOccurrenceId ?? string.Empty);
            Append(hash, Path.GetFullPath(page.SourcePath ?? string.Empty).ToUpperInvariant());
            Append(hash, page.SourcePageNumber.ToString(CultureInfo.InvariantCulture));
            Append(hash, page.Number.ToString(CultureInfo.InvariantCulture));
        }

        return Convert.ToHexString(hash.GetHashAndReset());
    }

    internal static string EvidenceDigest(string schemaSignature, IReadOnlyList<PageResult> pages)
    {
        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        Append(hash, "cpv6.lab.cpu-ocr-semantic.evidence.v1");
        Append(hash, schemaSignature);
        // Includes the identity digest, so any identity change also changes the evidence digest.
        Append(hash, IdentityDigest(pages));
        foreach (PageResult page in pages)
        {
            Append(hash, page.PreviewPath);
            Append(hash, page.Text);
            // Round-trip "R" formatting gives distinct strings for distinct doubles, so tiny
            // confidence changes alter the digest.
            Append(hash, page.OcrConfidence.ToString("R", CultureInfo.InvariantCulture));
            Append(hash, page.OcrEngine.Provider);
            Append(hash, page.OcrEngine.DetectionModel);
            Append(hash, page.OcrEngine.RecognitionModel);
            Append(hash, page.OcrEngine.RuntimeVersion);
            Append(hash, page.OcrEngine.OcrVersion);
            Append(hash, page.OcrEngine.Device);
            Append(hash, page.OrientationDegrees.ToString(CultureInfo.InvariantCulture));
            Append(hash, page.OrientationConfidence.ToString("R", CultureInfo.InvariantCulture));
            Append(hash, page.DeskewDegrees.ToString("R", CultureInfo.InvariantCulture));
            Append(hash, page.RotationDegrees.ToString(CultureInfo.InvariantCulture));
            Append(hash, page.PixelWidth.ToString(CultureInfo.InvariantCulture));
            Append(hash, page.PixelHeight.ToString(CultureInfo.InvariantCulture));
            Append(hash, page.DpiX.ToString("R", CultureInfo.InvariantCulture));
            Append(hash, page.DpiY.ToString("R", CultureInfo.InvariantCulture));
            foreach (OcrLine line in page.Lines)
            {
                Append(hash, line.Text);
                Append(hash, line.Confidence.ToString("R", CultureInfo.InvariantCulture));
                foreach (OcrPoint point in line.Polygon)
                {
                    Append(hash, point.X.ToString(CultureInfo.InvariantCulture));
                    Append(hash, point.Y.ToString(CultureInfo.InvariantCulture));
                }
            }

            foreach (OcrWord word in page.Words)
            {
                Append(hash, word.Text);
                Append(hash, word.Confidence.ToString("R", CultureInfo.InvariantCulture));
                Append(hash, word.LineIndex.ToString(CultureInfo.InvariantCulture));
                Append(hash, word.Box.X.ToString(CultureInfo.InvariantCulture));
                Append(hash, word.Box.Y.ToString(CultureInfo.InvariantCulture));
                Append(hash, word.Box.Width.ToString(CultureInfo.InvariantCulture));
                Append(hash, word.Box.Height.ToString(CultureInfo.InvariantCulture));
            }

            foreach (BarcodeResult barcode in page.Barcodes)
            {
                Append(hash, barcode.Value);
                Append(hash, barcode.Symbology);
                Append(hash, barcode.Confidence);
                Append(hash, barcode.X.ToString(CultureInfo.InvariantCulture));
                Append(hash, barcode.Y.ToString(CultureInfo.InvariantCulture));
                Append(hash, barcode.Width.ToString(CultureInfo.InvariantCulture));
                Append(hash, barcode.Height.ToString(CultureInfo.InvariantCulture));
            }

            // Streams the preview file into the hash in 128 KiB chunks, adding raw bytes after the
            // page's other fields.
            using var preview = new FileStream(
                page.PreviewPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                128 * 1024,
                FileOptions.SequentialScan);
            var buffer = new byte[128 * 1024];
            int bytes;
            while ((bytes = preview.Read(buffer, 0, buffer.Length)) > 0)
            {
                hash.AppendData(buffer, 0, bytes);
            }
        }

        return Convert.ToHexString(hash.GetHashAndReset());
    }

    private static void Append(IncrementalHash hash, string value)
    {
        // Each value is hashed as a 4-byte little-endian UTF-8 length followed by its bytes, so
        // "ab","c" and "a","bc" hash differently; "ab" contributes 02 00 00 00 61 62.
        byte[] bytes = Encoding.UTF8.GetBytes(value);
        Span<byte> length = stackalloc byte[sizeof(int)];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(length, bytes.Length);
        hash.AppendData(length);
        hash.AppendData(bytes);
    }

    public async ValueTask DisposeAsync()
    {
        // Seals, then copies the current candidates before cancelling them.
        Interlocked.Exchange(ref _sealed, 1);
        Candidate[] remaining = _candidates.Values.ToArray();
        foreach (Candidate candidate in remaining)
        {
            // Counts remaining unsettled candidates as refused; ones already settled by RetainOnly
            // are left unchanged.
            SettleRefused(candidate);
            candidate.Cancellation.Cancel();
        }

        try
        {
            // Waits so that no run still holds a semaphore permit or token source when these are
            // disposed below.
            await Task.WhenAll(remaining.Select(static candidate => candidate.Work));
        }
        catch
        {
            // Cancelled speculation is not user work and must not affect the owner.
        }

        foreach (Candidate candidate in remaining)
        {
            candidate.Cancellation.Dispose();
        }

        _candidates.Clear();
        _admission.Dispose();
    }
    /// <summary>
    /// One speculative run's output, together with the signature and evidence digest it was
    /// computed against.
    /// </summary>
    private sealed record Receipt(
        string Identity,
        string SchemaSignature,
        string EvidenceDigest,
        SemanticDiscoveryResult Discovery);
}
