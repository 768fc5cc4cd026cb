using System.Text.RegularExpressions;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline
{
    /// <summary>Whether a decoded barcode may fill a field: the field reads barcodes, of its symbology and prefix.</summary>
    private static bool CanUseBarcodeForField(FieldSchema field, BarcodeResult barcode) =>
        field.ReadBarcode && BarcodeMatchesSchema(field, barcode);

    /// <summary>An identifier as compared: its letters and digits only, upper case ("inv-00 12" reads "INV0012").</summary>
    private static string NormalizeIdentifier(string value) =>
        string.Concat(value.Where(char.IsLetterOrDigit)).ToUpperInvariant();

    /// <summary>
    /// Evidence text as compared: every whitespace removed, non-breaking spaces included, so
    /// "12 345" and "12345" compare equal.
    /// </summary>
    private static string NormalizeEvidence(string value) =>
        Regex.Replace(value.Trim(), @"[\s\u00a0]+", "");

    /// <summary>
    /// The reader's second opinion on contested pages. When it cannot be had (any failure but the
    /// caller's own cancellation), each contested page is noted and nothing comes back, so those
    /// gaps keep the printed-evidence answer.
    /// </summary>
    private static async Task<T?> SecondOpinionOrTextAsync<T>(Func<Task<T>> read, IReadOnlySet<int> wanted,
        List<string> errors, CancellationToken cancellationToken) where T : class
    {
        try
        {
            return await read();
        }
        catch (Exception failure) when (!cancellationToken.IsCancellationRequested && failure is not OutOfMemoryException)
        {
            errors.AddRange(wanted.Order().Select(position => $"page {position} was not answered by the document reader"));
            return null;
        }
    }
}
