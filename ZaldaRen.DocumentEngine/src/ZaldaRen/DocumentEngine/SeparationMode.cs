namespace ZaldaRen.DocumentEngine;

/// <summary>
/// What a job's separation mode ("automatic", "automatic-barcode", "existing-barcode" with its
/// barcode text, "zaldaren-separator", "file-per-document") means for boundaries and barcodes.
/// </summary>
internal static class SeparationMode
{
    /// <summary>Each source file is one document.</summary>
    internal static bool IsFilePerDocument(string? mode) => Is(mode, "file-per-document");

    /// <summary>
    /// The mode itself decides where documents start (a file, a separator sheet or a configured
    /// start barcode), so learned boundaries have no say.
    /// </summary>
    internal static bool DecidesBoundaries(string? mode, string? barcodeText) =>
        IsFilePerDocument(mode) || Is(mode, "zaldaren-separator")
        || (Is(mode, "existing-barcode") && !string.IsNullOrWhiteSpace(barcodeText));

    /// <summary>Separation reads barcodes: separator sheets or document-start barcodes.</summary>
    internal static bool UsesBarcodes(string? mode, string? barcodeText) =>
        Is(mode, "automatic-barcode") || Is(mode, "zaldaren-separator")
        || (Is(mode, "existing-barcode") && !string.IsNullOrWhiteSpace(barcodeText));

    private static bool Is(string? mode, string name) =>
        string.Equals(mode?.Trim(), name, StringComparison.OrdinalIgnoreCase);
}
