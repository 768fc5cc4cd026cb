namespace ZaldaRen.DocumentEngine;

/// <summary>Which focused pass a request asks the worker for.</summary>
internal enum OcrEntryKind
{
    /// <summary>The first pass: the given scale and the next one, each with the median kernel and unfiltered.</summary>
    Focused,
    /// <summary>The scale 4 pass, with the median kernel and unfiltered.</summary>
    FocusedScale4,
}

internal sealed partial class PaddleOcrClient
{
    private sealed record FocusedOcrWireCandidate(string Identity, OcrPageWireResult Page);

    /// <summary>A focused reply: the variants the worker ran and one reading a variant.</summary>
    private sealed record FocusedOcrResult(
        OcrWorkerHealth Engine,
        IReadOnlyList<FocusedOcrVariant> Variants,
        IReadOnlyList<FocusedOcrWireCandidate> FocusedCandidates);

    /// <summary>
    /// The variants of a pass, in the order the scale 4 decision reads them: scale before scale,
    /// the median kernel before the unfiltered reading.
    /// </summary>
    private static IReadOnlyList<FocusedOcrVariant> FocusedVariants(int scale, int medianKernel, OcrEntryKind entry)
        => (entry == OcrEntryKind.FocusedScale4 ? [scale] : new[] { scale, scale + 1 })
            .SelectMany(s => new int?[] { medianKernel, null }
                .Select(kernel => new FocusedOcrVariant($"scale-{s}-{(kernel is null ? "unfiltered" : $"median-{kernel}")}", s, kernel)))
            .ToArray();

    /// <summary>
    /// Admits a focused read. A lane that has not warmed waits its turn at the cold-start gate and
    /// has the decode working set charged to the memory admission; both are held until disposed.
    /// A warm lane needs neither (null).
    /// </summary>
    private static class WarmupConcurrency
    {
        internal static async Task<IDisposable?> EnterCompositeReadyAsync(
            PaddleOcrClient client, long decodeWorkingSetBytes, CancellationToken cancellationToken, bool requiresWarmup)
        {
            if (!requiresWarmup) return null;
            await client._coldWorkerStartGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                var memory = await OcrMemoryAdmission.Shared.EnterAsync(
                    OcrMemoryAdmission.OrdinaryPagePixels + decodeWorkingSetBytes / OcrMemoryAdmission.BytesPerPixel, cancellationToken);
                return new CompositeTicket(client._coldWorkerStartGate, memory);
            }
            catch
            {
                client._coldWorkerStartGate.Release();
                throw;
            }
        }

        private sealed class CompositeTicket(SemaphoreSlim gate, IDisposable memory) : IDisposable
        {
            private int _disposed;

            public void Dispose()
            {
                if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
                memory.Dispose();
                gate.Release();
            }
        }
    }

    private static class FocusedOcrResultInspector
    {
        /// <summary>How many variants the worker ran in the pass: the readings it owes.</summary>
        internal static int RecognizedWidth(FocusedOcrResult result) => result.Variants.Count;
    }

    private static class HttpOcrClient
    {
        /// <summary>
        /// Copies a pass's readings into the pipeline's candidates. When width is given, the pass
        /// must bring one reading a variant; an identity read before (or twice) is refused.
        /// </summary>
        internal static IReadOnlyList<FocusedOcrCandidate> CloneCandidates(
            IReadOnlyList<FocusedOcrWireCandidate> candidates, string imagePath, IReadOnlyList<FocusedOcrCandidate> earlier, int width)
        {
            if (width > 0 && candidates.Count != width)
                throw new PageNotReadException($"The focused reading of '{imagePath}' gave {candidates.Count} of its {width} readings.", 1);
            var taken = earlier.Select(candidate => candidate.Identity).ToHashSet(StringComparer.Ordinal);
            return candidates
                .Select(candidate => taken.Add(candidate.Identity)
                    ? new FocusedOcrCandidate(candidate.Identity, candidate.Page.ToPageResult())
                    : throw new InvalidDataException($"The focused reading of '{imagePath}' repeated the reading '{candidate.Identity}'."))
                .ToArray();
        }

        /// <summary>The first pass's readings, then the scale 4 pass's when it ran.</summary>
        internal static IReadOnlyList<FocusedOcrCandidate> MergeFocusedCandidates(
            string imagePath, IReadOnlyList<FocusedOcrCandidate> first, IReadOnlyList<FocusedOcrCandidate> second)
        {
            IReadOnlyList<FocusedOcrCandidate> merged = ReferenceEquals(first, second) ? first : [.. first, .. second];
            return merged.Count > 0 ? merged : throw new PageNotReadException($"The focused reading of '{imagePath}' gave no reading.", 1);
        }
    }

    private sealed partial class PaddleOcrWorker
    {
        /// <summary>Reads the region once a variant of the pass and returns every variant's reading.</summary>
        internal async Task<FocusedOcrResult> RecognizeFocusedRegionCandidatesAsync(
            string imagePath, OcrBox region, int scale, int medianKernel, CancellationToken cancellationToken,
            OcrEntryKind entry = OcrEntryKind.Focused)
        {
            UseReaderProfile("standard");
            var response = await ExecuteWithRestartAsync<FocusedOcrResult>(
                new { command = "ocr-focused", imagePath, region, variants = FocusedVariants(scale, medianKernel, entry) },
                RecognitionTimeout,
                cancellationToken,
                null,
                true,
                true);
            PublishPageRuntime(response.Engine);
            return response;
        }
    }
}
