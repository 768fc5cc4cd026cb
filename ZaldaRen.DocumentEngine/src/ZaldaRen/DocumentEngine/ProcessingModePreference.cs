namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The processing mode a piece of work asks for: its extraction preference, the OCR profile that
/// preference reads pages with, and the step down from enhanced to standard reading when the
/// enhanced reader cannot be had.
/// </summary>
internal static class ProcessingModePreference
{
    /// <summary>The preference as asked, validated; "auto" when none is asked.</summary>
    internal static string Read(string? requested = null) => ExtractionProfilePolicy.ValidatePreference(requested!);

    /// <summary>The OCR profile pages are read with: enhanced only where enhanced reading is granted.</summary>
    internal static string OcrProfile(string extractionPreference, bool enhancedOcr) =>
        enhancedOcr && extractionPreference == ExtractionProfilePolicy.HigherAccuracy ? "enhanced" : "standard";

    /// <summary>
    /// Whether standard reading may stand in for an enhanced reading that failed: any failure but a
    /// cancellation or the process running out of memory.
    /// </summary>
    internal static bool CanFallBack(Exception error) =>
        error is not OperationCanceledException and not OutOfMemoryException;

    /// <summary>
    /// Reads a page with the enhanced reader; when that fails in a way standard reading may stand in
    /// for, the failure is reported and the page is read with the standard reader.
    /// </summary>
    internal static async Task<OcrPageResult> ReadOcrAsync(
        Func<CancellationToken, Task<OcrPageResult>> enhanced,
        Func<CancellationToken, Task<OcrPageResult>> standard,
        Action<Exception> fellBack,
        CancellationToken cancellationToken)
    {
        try
        {
            return await enhanced(cancellationToken);
        }
        catch (Exception error) when (CanFallBack(error) && !cancellationToken.IsCancellationRequested)
        {
            fellBack(error);
        }
        return await standard(cancellationToken);
    }
}
