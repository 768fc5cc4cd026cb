using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// One proven right-anchor for a labelled scalar field: "<c>Order No:</c>
/// with the number at that line's right edge." It carries NO value text - it
/// is a shape, useful on every future document of the form.
/// </summary>
/// <remarks>
/// <para>
/// <b>Strategy</b> is one of:
/// </para>
/// <list type="bullet">
/// <item><description>
/// <c>"label-right-edge"</c> - the value is the rightmost content on the
/// label's visual line.
/// </description></item>
/// <item><description>
/// <c>"label-positional"</c> - the label's own line carries nothing; the
/// value is the first text strictly below the label, within
/// <see cref="ValueLineCount"/> sub-lines. Needs <see cref="Anchor"/> to
/// locate the label itself.
/// </description></item>
/// </list>
/// <para>
/// <b>Anchor</b>: a distinctive literal from the label's own visual line
/// (for example <c>"Order No:"</c>).
/// </para>
/// <para>
/// <b>ValueLineCount</b> is a count of lines rather than a distance, which
/// keeps this record free of any pixel or "Top"-relative value.
/// </para>
/// </remarks>
public sealed record JobTemplateFieldMap(
    string LayoutId,
    string FieldName,
    string Strategy,
    string Anchor,
    int ValueLineCount,
    int BuiltFromExamples);

/// <summary>
/// The learned line table for a repeating-line table.
/// </summary>
/// <remarks>
/// Nothing is carried here except a proven "header line + footer band" for
/// one form family; it holds no value text.
/// </remarks>
public sealed record JobTemplateTableMap(
    string LayoutId,
    string HeaderAnchor,
    string FooterAnchor,
    int BuiltFromExamples,
    int RendererVersion,

    /// <summary>
    /// The character a packed description was split on, when one was seen.
    /// </summary>
    char? DescriptionSeparator = null,
    /// <summary>
    /// Every spelling of the table's column header that was seen, because
    /// the same column may be spelled differently from one document to the
    /// next. Absent for a record that learned only one spelling.
    /// </summary>
    IReadOnlyList<string>? HeaderVariants = null);

/// <summary>
/// The LEARNED column model for a row table.
/// </summary>
/// <remarks>
/// Column positions are RIGHT EDGES measured from the right, never an X, so
/// they hold on pages of differing width.
/// </remarks>
public sealed record JobTemplateNumericTableMap(
    string LayoutId,
    int QuantityFromRight,
    int UnitPriceFromRight,
    int AmountFromRight,
    /// <summary>
    /// The table's footer text, so the next print of the same form can
    /// recognise and skip the footer row. Empty for a record built before
    /// this was learned.
    /// </summary>
    string FooterAnchor,
    /// <summary>How many documents the model was built from.</summary>
    int BuiltFromDocuments,
    /// <summary>How many rows supported the learned columns, for audit.</summary>
    int SupportingRows,
    /// <summary>How many rows were refused while learning.</summary>
    int RefusedRows,
    /// <summary>The learned evidence behind each boundary, as JSON.</summary>
    string EvidenceJson,
    /// <summary>The renderer version the model was learned with.</summary>
    int RendererVersion);

/// <summary>
/// The learned opening terms of a form that states none of its own boundaries.
/// </summary>
/// <remarks>
/// <see cref="StartsOnlyOnOpenings"/> exists because a legend may be laid out
/// above its page's start line, so a start may only be AT an opening.
/// </remarks>
public sealed record JobTemplateBoundaryOpening(
    IReadOnlyList<string> OpeningTerms,
    int SupportCount,
    /// <summary>Constrain TRANSITION STARTS only, never anchor identity.</summary>
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    bool StartsOnlyOnOpenings = false,
    /// <summary>
    /// Where the printed copy key sits, when the template knows of one. This
    /// key marks copies, never distinct transactions.
    /// </summary>
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? CopyKeyLabel = null,
    /// <summary>
    /// The copy-invariant text that begins every genuine transaction page of
    /// this template.
    /// </summary>
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? PrintedStart = null);
