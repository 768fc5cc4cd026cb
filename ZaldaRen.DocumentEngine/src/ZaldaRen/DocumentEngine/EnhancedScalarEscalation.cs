/*
 * Decides whether a standard-profile page with fields still needing evidence gets a second,
 * enhanced OCR read, within a window of at most the 20-second allowance or the caller's smaller
 * remaining budget. The preview file is hashed first, so a prior attempt recorded for the same
 * source hash and reader identity skips the reread. A read result must report the enhanced profile
 * and an initialized CUDA engine with the expected provider before FocusedScalarEvidenceRecovery
 * merges it. The returned page records the attempt as read, timed-out or failed. Caller
 * cancellation propagates, while expiry of the internal window is absorbed.
 */
using System.IO;
using System.Security.Cryptography;

namespace ZaldaRen.DocumentEngine;

/// <summary>Enhanced second reading for focused scalar OCR.</summary>
internal static class EnhancedScalarEscalation
{
    internal static readonly TimeSpan ReadAllowance = TimeSpan.FromSeconds(20);

    /// <summary>
    /// True when the window is within one second of the allowance: 19.5 s counts and 15 s does not.
    /// A shorter window that times out is therefore left unrecorded, and a later call may retry.
    /// </summary>
    internal static bool HadFullAllowance(TimeSpan window) =>
        window >= ReadAllowance - TimeSpan.FromSeconds(1);

    internal static async Task<PageResult> ReadAsync(
        PageResult page,
        IReadOnlyList<FieldResult> fields,
        Func<string, CancellationToken, Task<OcrPageResult>> read,
        CancellationToken cancellationToken,
        TimeSpan? remainingBudget = null)
    {
        // A budget of 8 s gives an 8 s window, while no budget or a 30 s budget gives 20 s.
        TimeSpan window = remainingBudget is { } remaining && remaining < ReadAllowance
            ? remaining
            : ReadAllowance;
        if (window <= TimeSpan.Zero) return page;
        // The pixel product is computed as a long so that very large sizes cannot overflow int;
        // more than 20 million pixels skips the reread.
        if (page.OcrProfile != "standard"
            || page.NotReadReason is not null
            || page.PixelWidth <= 0
            || page.PixelHeight <= 0
            || (long)page.PixelWidth * page.PixelHeight > 20_000_000
            || !fields.Any(FocusedScalarEvidenceRecovery.NeedsEvidence)) return page;

        using CancellationTokenSource window_ =
            CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The window bounds hashing as well as the read itself.
        window_.CancelAfter(window);
        using FileStream preview = new(page.PreviewPath, FileMode.Open,
            FileAccess.Read, FileShare.Read);
        string sourceSha256;
        try
        {
            sourceSha256 = Convert.ToHexString(
                await SHA256.HashDataAsync(preview, window_.Token));
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // If hashing outruns the window, no attempt is recorded, so the page stays eligible.
            return page;
        }
        EnhancedOcrAttempt? prior = page.EnhancedEscalation;
        // Any prior outcome, including failed or timed-out, blocks a reread while the preview
        // bytes and reader identity are unchanged.
        if (prior is not null
            && prior.SourceSha256 == sourceSha256
            && prior.ReaderIdentity == "SelmetecEnhancedOCR/selmetec-enhanced-reader-v5/selmetec-enhanced-layers-v1") return page;

        try
        {
            OcrPageResult? read_ = await read(page.PreviewPath, window_.Token);
            // A caller cancellation that lands while the read is finishing throws instead of
            // merging.
            cancellationToken.ThrowIfCancellationRequested();
            if (read_ is null) return page;
            // An incompatible reader throws here, and the general handler below records that as
            // failed.
            if (read_.OcrProfile != "enhanced"
                || !read_.Engine.Initialized
                || read_.Engine.Device != "cuda"
                || read_.Engine.Provider != "SelmetecEnhancedOCR/selmetec-enhanced-reader-v5/selmetec-enhanced-layers-v1")
                throw new InvalidDataException("Enhanced escalation returned an incompatible reader.");
            PageResult merged = FocusedScalarEvidenceRecovery.RetainRecoveryEvidence(
                page, read_, fields);
            return merged with
            {
                EnhancedEscalation = new EnhancedOcrAttempt(sourceSha256,
                    "SelmetecEnhancedOCR/selmetec-enhanced-reader-v5/selmetec-enhanced-layers-v1", "read", read_.Engine,
                    Enumerable.Range(page.Lines.Count, merged.Lines.Count - page.Lines.Count).ToArray())
            };
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // A timeout is recorded only when the read had the nearly full allowance; otherwise
            // the page returns untouched.
            return !HadFullAllowance(window) ? page : page with
            {
                EnhancedEscalation = new EnhancedOcrAttempt(sourceSha256,
                    "SelmetecEnhancedOCR/selmetec-enhanced-reader-v5/selmetec-enhanced-layers-v1", "timed-out", null, [])
            };
        }
        catch (Exception error) when (error is not OperationCanceledException
            and not FocusedOcrResourceHandoffException and not OcrChildTrackingException)
        {
            return page with
            {
                EnhancedEscalation = new EnhancedOcrAttempt(sourceSha256,
                    "SelmetecEnhancedOCR/selmetec-enhanced-reader-v5/selmetec-enhanced-layers-v1", "failed", null, [])
            };
        }
    }
}
