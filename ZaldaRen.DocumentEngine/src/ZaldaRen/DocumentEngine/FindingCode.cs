namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The public per-page finding-code vocabulary of the retained corpus evidence export.
/// Each token is used exactly as declared; none is rewritten or normalized.
/// </summary>
public static class FindingCode
{
    /// <summary>
    /// Most finding codes use underscores but SemanticAliasConflict uses hyphens, and each is used
    /// exactly as declared.
    /// </summary>
    public const string LineItemArithmetic = "line_item_arithmetic";

    public const string LineItemReadIssue = "line_item_read_issue";

    public const string LineItemsPossiblyIncomplete = "line_items_possibly_incomplete";

    public const string PartialSemanticProcessing = "partial_semantic_processing";

    public const string UngroundedExtraction = "ungrounded_extraction";

    /// <summary>
    /// This hyphenated token is not a typo to fix, since codes are never rewritten.
    /// </summary>
    public const string SemanticAliasConflict = "semantic-alias-conflict";

    public const string MisplacedValue = "misplaced_value";

    public const string ModelUnreachable = "model_unreachable";

    public const string ModelPartiallyUnreachable = "model_partially_unreachable";

    public const string PageNotRead = "page_not_read";

    /// <summary>
    /// Applied and guessed rotation are separate codes, so readers can tell a measured rotation
    /// from an estimated one.
    /// </summary>
    public const string PageRotationApplied = "page_rotation_applied";

    public const string PageRotationGuessed = "page_rotation_guessed";
}
