/*
 * Holds the fixed set of correction-kind tokens as public string constants, grouped by subject:
 * field values, document types, document confirmation, boundaries, line items and tables, and
 * pages. Because they are public const, their text is compiled into each assembly that references
 * them, so a changed value reaches those callers only after they rebuild.
 */
namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The public correction-kind vocabulary of the retained learning surface.
/// Every token is used exactly as declared; none is rewritten or normalized.
/// </summary>
public static class CorrectionKind
{
    /// <summary>
    /// The constant name says Corrected but the token is the noun form field-value-correction, as
    /// with DocumentTypeCorrected and LineItemCorrected, so match on the token text, not on a form
    /// built from the name.
    /// </summary>
    public const string FieldValueCorrected = "field-value-correction";

    public const string FieldValueVerified = "field-value-verified";

    public const string DocumentTypeCorrected = "document-type-correction";

    public const string DocumentTypeVerified = "document-type-verified";

    public const string DocumentConfirmed = "document-confirmed";

    public const string ConfirmationWithdrawn = "confirmation-withdrawn";

    public const string BoundarySplit = "boundary-split";

    public const string BoundaryMerge = "boundary-merge";

    public const string BoundaryUndo = "boundary-undo";

    public const string BoundaryVerified = "boundary-verified";

    public const string LineItemCorrected = "line-item-correction";

    public const string LineItemAdded = "line-item-added";

    public const string LineItemDeleted = "line-item-deleted";

    public const string TableConfirmed = "table-confirmed";

    public const string LineItemsVerified = "line-items-verified";

    public const string PageRemoved = "page-removed";

    public const string PageRestored = "page-restored";

    public const string PageTurned = "page-turned";
}
