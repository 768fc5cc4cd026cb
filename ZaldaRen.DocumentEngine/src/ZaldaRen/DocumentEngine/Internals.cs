using System.Runtime.InteropServices;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

internal static class OcrContract
{
    internal const string FocusedScale2Median3 = "scale-2-median-3";
    internal const string FocusedScale2Unfiltered = "scale-2-unfiltered";
    internal const string FocusedScale3Median3 = "scale-3-median-3";
    internal const string FocusedScale3Unfiltered = "scale-3-unfiltered";
    internal const string FocusedScale4Unfiltered = "scale-4-unfiltered";
    internal const string FocusedEnhancedOriginal = "enhanced-region-v2-original";
    internal const string FocusedEnhancedNormalized = "enhanced-region-v2-normalized-red";

    /// <summary>
    /// Only the seven identities above qualify; any other string, including null, gives false.
    /// Comparison is exact and case-sensitive.
    /// </summary>
    internal static bool IsMateriallyDistinctFocusedCandidate(string identity) => identity is
        FocusedScale2Median3 or FocusedScale3Median3 or FocusedScale2Unfiltered or
        FocusedScale3Unfiltered or FocusedScale4Unfiltered or FocusedEnhancedOriginal or
        FocusedEnhancedNormalized;

    /// <summary>
    /// A missing, non-numeric, zero or negative value falls back to 90 seconds; for example "30"
    /// gives 30 seconds. Read once when the type initializes, so later changes to the variable have
    /// no effect.
    /// </summary>
    public static readonly TimeSpan PageTimeout = int.TryParse(
        Environment.GetEnvironmentVariable("ZALDAREN_OCR_PAGE_TIMEOUT_SECONDS"),
        out var seconds) && seconds > 0
            ? TimeSpan.FromSeconds(seconds)
            : TimeSpan.FromSeconds(90);

    /// <summary>
    /// Re-evaluated on every access. When no graphics cards are allowed, CPU is forced regardless
    /// of the variable; otherwise a blank or whitespace value becomes "auto", and any other value
    /// is passed on trimmed and lower-cased without validation here.
    /// </summary>
    public static string RequestedProvider =>
        GraphicsCards.NoneAllowed
            ? "cpu"
            : Environment.GetEnvironmentVariable("ZALDAREN_OCR_PROVIDER")?.Trim().ToLowerInvariant()
                is { Length: > 0 } configured ? configured : "auto";

    /// <summary>
    /// A null engine yields a readable sentence instead of an identity string, so callers can
    /// display the result either way.
    /// </summary>
    internal static string ComposeRecognizerIdentity(OcrEngineInfo? engine) =>
        engine is null
            ? "the local page recogniser has not started"
            : $"{engine.Provider} · {engine.DetectionModel} · {engine.RecognitionModel} · {engine.OcrVersion}";
}

public sealed class PageNotReadException(string message, int attempts, Exception? innerException = null)
    : Exception(message, innerException)
{
    public int Attempts { get; } = attempts;
}

internal sealed class FocusedOcrResourceHandoffException(
    string message,
    int? processId,
    Exception? innerException = null) : Exception(message, innerException)
{
    internal int? ProcessId { get; } = processId;
}

internal sealed record FocusedOcrCandidate(string Identity, OcrPageResult Page);

internal sealed record FocusedOcrVariant(string Identity, int Scale, int? MedianKernel);

internal sealed record OcrWorkerHealth(
    string Provider,
    string DetectionModel,
    string RecognitionModel,
    string RuntimeVersion,
    string OcrVersion,
    string Device,
    bool Initialized,
    IReadOnlyList<string>? AvailableProviders = null,
    int? RecBatchNum = null,
    IReadOnlyList<string>? FastPaths = null,
    int? IntraOpThreads = null,
    int? DetectionSideLength = null)
{
    public OcrEngineInfo ToEngineInfo() =>
        new(Provider, DetectionModel, RecognitionModel, RuntimeVersion, OcrVersion, Device, Initialized);

    /// <summary>Whether this computer exposes any hardware provider this worker can use.</summary>
    public bool GraphicsProviderInstalled =>
        AvailableProviders?.Any(provider =>
            provider.Contains("CUDA", StringComparison.OrdinalIgnoreCase) ||
            provider.Contains("TensorRT", StringComparison.OrdinalIgnoreCase) ||
            provider.Contains("ROCm", StringComparison.OrdinalIgnoreCase) ||
            provider.Contains("MIGraphX", StringComparison.OrdinalIgnoreCase) ||
            provider.Contains("DML", StringComparison.OrdinalIgnoreCase)) == true;
}

public sealed record OcrRecentPages(int Sampled, int OnLeadingDevice, string LeadingDevice);

internal static class OcrDevices
{
    /// <summary>
    /// A null device gives false for both checks.
    /// </summary>
    public static bool IsDirectMl(string? device) =>
        string.Equals(device, "directml", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only "cuda" and "directml" count as graphics devices; any other name, including other
    /// hardware providers, is treated as non-graphics.
    /// </summary>
    public static bool IsGraphics(string? device) =>
        string.Equals(device, "cuda", StringComparison.OrdinalIgnoreCase) ||
        IsDirectMl(device);
}

internal sealed class OcrChildTrackingException(
    string message,
    int? processId,
    Exception? innerException = null) : Exception(message, innerException)
{
    internal int? ProcessId { get; } = processId;
}

// ---------------------------------------------------------------------------
// The enhanced reading profile: an optional, user-chosen, NVIDIA-only capability.
//
//   standard — the ordinary page pipeline (every reader, including the CPU).
//   enhanced — a dedicated CUDA recogniser.
// ---------------------------------------------------------------------------
internal static class OcrReadingProfile
{
    internal const string Standard = "standard";
    internal const string Enhanced = "enhanced";
    // Identity for the register-guided refinement of a parent's ordinary reading.
    internal const string EnhancedRegion = "enhanced-region";
    internal const string EnhancedReaderIdentity =
        "SelmetecEnhancedOCR/selmetec-enhanced-reader-v5/selmetec-enhanced-layers-v1";

    /// <summary>
    /// Enhanced Reading's precondition: CUDA hardware is present. An unsupported
    /// enhanced request is refused with a plain reason.
    /// </summary>
    internal static void RequireSupported(string profile, bool cudaHardwareAvailable)
    {
        // Empty or null profiles normalize to standard and pass; an unrecognized profile throws
        // ArgumentException from Normalize before the hardware check.
        if (Normalize(profile) == Enhanced && !cudaHardwareAvailable)
            throw new InvalidOperationException(
                "Selmetec Enhanced OCR requires a supported NVIDIA graphics card (CUDA). " +
                "Choose Selmetec OCR on this computer.");
    }

    /// <summary>
    /// Whether an already-successful page was produced under
    /// <paramref name="requestedProfile"/> and so may be reused rather than re-OCR'd.
    /// Empty <c>OcrProfile</c> means pre-profile rows, which were standard
    /// by definition. An enhanced page is reused only when it was read by the
    /// current enhanced reader.
    /// </summary>
    internal static bool CanReuse(PageResult page, string requestedProfile)
    {
        // A page with any non-blank not-read reason failed earlier and must be read again,
        // whatever its profile.
        if (!string.IsNullOrWhiteSpace(page.NotReadReason)) return false;
        // A register-guided refinement of a prior reading is never itself the
        // requested reading.
        if (page.OcrProfile == OcrReadingProfile.EnhancedRegion) return false;
        // Normalize throws for any profile other than empty, standard or enhanced, so a stored row
        // with an unknown profile raises rather than returning false.
        if (Normalize(page.OcrProfile) != Normalize(requestedProfile)) return false;
        // This compares the raw request, so an empty requested profile is treated as standard here
        // and reuses any matching standard or pre-profile row.
        if (requestedProfile != Enhanced) return true;
        // Enhanced is bound to the reader identity; rows without it are reprocessed.
        return page.OcrEngine?.Provider == EnhancedReaderIdentity;
    }

    internal static string Normalize(string? value) => value switch
    {
        null or "" or Standard => Standard,
        Enhanced => Enhanced,
        _ => throw new ArgumentException("The OCR reading choice is not supported.")
    };
}

/// <summary>
/// A recognition request that the reader could not serve under the enhanced
/// profile, carrying a structured reason from <see cref="EnhancedOcrUnavailability"/>.
/// </summary>
internal sealed class EnhancedOcrUnavailableException(string reason, string? workerMessage)
    : Exception(workerMessage ?? "Enhanced OCR is unavailable on this computer.")
{
    internal string Reason { get; } = reason;
}

/// <summary>
/// Translates what the worker reports into the application's vocabulary for
/// "Enhanced OCR cannot be set up". Messages that match none of the known
/// phrases stay unclassified.
/// </summary>
internal static class EnhancedOcrUnavailability
{
    internal const string ModelFileMissing = "model-file-missing";
    internal const string ModelFileUnverified = "model-file-unverified";
    internal const string NoCudaCard = "no-cuda-card";
    internal const string WorkerHasNoEnhancedReader = "worker-has-no-enhanced-reader";
    internal const string ProviderSettingInvalid = "provider-setting-invalid";
    internal const string RuntimeComponentMissing = "runtime-component-missing";
    internal const string RequestOutsideContract = "request-outside-contract";

    internal static string? Classify(string? workerMessage)
    {
        if (string.IsNullOrWhiteSpace(workerMessage)) return null;
        // Matching is ordinal and case-insensitive on substrings, so a worker message may carry
        // extra text around a known phrase and still classify.
        bool Has(string text) => workerMessage.Contains(text, StringComparison.OrdinalIgnoreCase);
        // Order matters: the first matching phrase wins, so a message containing several known
        // phrases gets the reason of the earliest check.
        if (Has("Enhanced OCR asset is unavailable")) return ModelFileMissing;
        if (Has("Enhanced OCR asset verification failed")) return ModelFileUnverified;
        if (Has("requires a supported NVIDIA graphics card with CUDA") ||
            Has("CUDA was requested but is unavailable"))
            return NoCudaCard;
        // The worker's rejection of a command it cannot interpret.
        if (Has("Unknown command")) return WorkerHasNoEnhancedReader;
        if (Has("ZALDAREN_OCR_PROVIDER must be")) return ProviderSettingInvalid;
        // A loader failure: the runtime/model dependency set is not installed.
        // Classified generally rather than by a fixed module list.
        if (MissingRuntimeComponent.IsLoaderMessage(workerMessage) ||
            Has("No module named") || Has("cannot import name"))
            return RuntimeComponentMissing;
        // Unmatched messages return null and stay unclassified rather than receiving a default
        // reason.
        if (Has("Enhanced OCR timeout must be between")) return RequestOutsideContract;
        return null;
    }

    /// <summary>The first structured reason along the exception's inner chain.</summary>
    internal static string? ReasonOf(Exception error)
    {
        // Walks the whole inner chain, so an enhanced-unavailable error wrapped by other
        // exceptions still yields its reason; the outermost typed one wins.
        for (var cursor = error; cursor is not null; cursor = cursor.InnerException)
        {
            if (cursor is EnhancedOcrUnavailableException typed) return typed.Reason;
        }
        return null;
    }
}
