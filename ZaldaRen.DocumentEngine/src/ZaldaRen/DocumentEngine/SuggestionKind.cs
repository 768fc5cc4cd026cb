namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The public operator-edit kind vocabulary of the retained learning surface.
/// Each token is used exactly as declared; none is rewritten or normalized.
/// </summary>
public static class SuggestionKind
{
    /// <summary>
    /// Edit-kind tokens are stored exactly as declared, so changing a value separates new edits
    /// from recorded ones.
    /// </summary>
    public const string BarcodeField = "barcode-field";

    public const string FieldFormat = "field-format";

    public const string BoundaryBarcode = "boundary-barcode";

    public const string BoundaryOpening = "boundary-opening";

    public const string BoundaryContinuation = "boundary-continuation";

    /// <summary>
    /// Separator sheets and boundary barcodes are separate kinds for boundary suggestions.
    /// </summary>
    public const string SeparatorSheet = "separator-sheet";

    public const string LineItemShift = "line-item-shift";

    public const string FieldInstruction = "field-instruction";

    public const string LineItemQuantityBalance = "line-item-quantity-balance";

    public const string TableReading = "table-reading";

    /// <summary>
    /// Document-type and new-field suggestions sit beside field and table edits in the same
    /// vocabulary.
    /// </summary>
    public const string DocumentType = "document-type";

    public const string NewField = "new-field";
}
