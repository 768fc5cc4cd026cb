using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldaRen.DocumentEngine;

/// <summary>A field the user wants pulled off one kind of document.</summary>
/// <remarks>
/// Holds everything about itself: the display label, what bag the value is filed under, and the
/// instructions that tell the reader what to look for.
/// </remarks>
/// <param name="Position">Manual sort order within the job's field list.</param>
/// <param name="BarcodeSymbology">Symbology a barcode field must decode to; null means any symbology qualifies.</param>
/// <param name="BarcodeValuePrefix">A decoded value must start with this to count for the field; null/empty means no prefix.</param>
/// <param name="ValuePattern">A regular expression the extracted value must match for the field to count as a reading.</param>
/// <param name="FormatExample">A single sample value, shown as hint text in empty fields.</param>
/// <param name="ReadingInstruction">Plain-English instruction appended to the field's reading.</param>
/// <param name="LearnedFromCount">How many times this field alone has been learned onto the job.</param>
/// <param name="ReviewBelow">Confidence below which the field's value is sent to review; null means no gate.</param>
/// <param name="ReviewBelowSource">Names what a <paramref name="ReviewBelow"/> gate exists for.</param>
/// <param name="DefaultValue">A value used for this field unless the document prints one itself.</param>
public sealed partial record JobFieldDefinition(
    string Id,
    string Name,
    string SemanticId,
    string Kind,
    bool Required,
    bool ReadText,
    bool ReadBarcode,
    string Description,
    bool Multiple,
    int Position,
    string? BarcodeSymbology = null,
    string? BarcodeValuePrefix = null,
    string? ValuePattern = null,
    string? FormatExample = null,
    string? ReadingInstruction = null,
    int LearnedFromCount = 0,
    bool ShiftLineItemColumns = false,
    IReadOnlyList<FieldLookupAssignment>? Lookups = null,
    bool RepairUnbalancedQuantity = false,
    double? ReviewBelow = null,
    string? ReviewBelowSource = null,
    string? DefaultValue = null,
    string? AskAi = null
)
{
    /// <summary>
    /// Declared outside the positional list, so it is set only through an object initializer or a
    /// with-expression. When it is null the property is left out of the written JSON, and reading
    /// JSON without it leaves it null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TableReadingPlan? TableReadingPlan { get; init; }
}

/// <summary>
/// Summary across a set of documents of how review affects accuracy, with one histogram per field
/// in Fields. TotalDocuments is the size of that set.
/// </summary>
public sealed record ReviewImpactProfile(
    int TotalDocuments,
    IReadOnlyList<int> DocumentType,
    IReadOnlyList<int> Boundary,
    IReadOnlyList<int> AnyField,
    IReadOnlyList<FieldImpactHistogram> Fields
)
{
    /// <summary>
    /// Not part of the positional constructor, so a profile built without an initializer holds the
    /// default of ReviewedAccuracyEstimate until a with-expression or initializer sets it.
    /// </summary>
    public ReviewedAccuracyEstimate AccuracyEstimate { get; init; }
}
