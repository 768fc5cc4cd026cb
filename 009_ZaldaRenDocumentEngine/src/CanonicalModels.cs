using System.Text.Json.Serialization;

namespace ZaldaRen.DocumentEngine;

public sealed class ProcessDocumentRequest
{
    public FileContent? File { get; set; }
    public string? DocumentText { get; set; }
    public string? FileName { get; set; }
    public string? ContentType { get; set; }
    public DateOnly? ObservedAt { get; set; }
    public int? ReaderMaxWords { get; set; }
    public int? ReaderMaxCommits { get; set; }
    public int? ReaderMaxSlots { get; set; }
}

public sealed class FileContent
{
    /// <summary>
    /// The JSON names carry a leading dollar sign, so this type only binds to payloads that use
    /// those exact property names.
    /// </summary>
    [JsonPropertyName("$content-type")]
    public string? ContentType { get; set; }

    [JsonPropertyName("$content")]
    public string? DataBase64 { get; set; }
}

public sealed class ProcessDocumentResult
{
    public string? Error { get; set; }
    public int DocumentCount { get; set; }
    public string SchemaSource { get; set; } = "";
    public string SchemaSourceDescription { get; set; } = "";
    public IReadOnlyList<DocumentTypeCount> DocumentsByType { get; set; } = [];
    /// <summary>
    /// Required, so every result must be built with a document list, even an empty one on error.
    /// </summary>
    public required IReadOnlyList<DocumentResult> Documents { get; set; }
}

public sealed class DocumentResult
{
    public required string FileName { get; set; }
    public required string DocumentType { get; set; }
    public bool Recognized { get; set; }
    public string Summary { get; set; } = "";
    public int PageCount { get; set; }
    public IReadOnlyList<PageResult> Pages { get; set; } = [];
    /// <summary>
    /// Defaults to an empty type rather than null so callers can read the classification without a
    /// null check.
    /// </summary>
    public DocumentClassification Classification { get; set; } = new() { Type = "" };
    public IReadOnlyList<FieldResult> Fields { get; set; } = [];
    public IReadOnlyList<string> BodyLines { get; set; } = [];
    public IReadOnlyList<IReadOnlyList<string>> HighlightLines { get; set; } = [];
    public IReadOnlyList<DocumentHighlightLine> HighlightBlocks { get; set; } = [];
    public IReadOnlyList<string> CurrencyAmounts { get; set; } = [];
    public IReadOnlyList<string> CheckNumbers { get; set; } = [];
    public IReadOnlyList<string> Dates { get; set; } = [];
    public IReadOnlyList<LineItemRow> LineItems { get; set; } = [];
    public IReadOnlyList<LineItemRow> SupplementalLineItems { get; set; } = [];
    public IReadOnlyList<ValidationFinding> ValidationFindings { get; set; } = [];
}

public sealed class DocumentClassification
{
    public required string Type { get; set; }
    public bool Recognized { get; set; }
    public decimal Confidence { get; set; }
    public string Source { get; set; } = "";
}

public sealed class DocumentTypeCount
{
    public required string Type { get; set; }
    public bool Recognized { get; set; }
    public int Count { get; set; }
}

/// <summary>
/// A record so callers can copy a reading with one flag changed through a with expression.
/// </summary>
public sealed record FieldResult
{
    public required string Name { get; set; }
    public string? Value { get; set; }
    public bool NeedsReview { get; set; }
    public string Source { get; set; } = "";
    public int? EvidencePageNumber { get; set; }
    /// <summary>
    /// Indexes refer to lines on the page given by EvidencePageNumber; null or empty means no cited
    /// evidence.
    /// </summary>
    public IReadOnlyList<int>? EvidenceLineIndexes { get; set; }
}

public sealed class LineItemRow
{
    public required string Tokens { get; set; }
    public required string RawCells { get; set; }
    public decimal? Quantity { get; set; }
    public decimal? UnitPrice { get; set; }
    public decimal? Amount { get; set; }
    public bool NeedsReview { get; set; }
}

/// <summary>
/// EvidenceLineIndexes is optional and stays null when a finding cites no specific lines.
/// </summary>
public sealed record ValidationFinding(
    string Code,
    string Severity,
    string Detail,
    IReadOnlyList<int>? EvidenceLineIndexes = null);

public sealed class DocumentHighlightLine
{
    public required string Name { get; set; }
    public IReadOnlyList<string> Fragments { get; set; } = [];
    public int BlockStartIndex { get; set; }
}

public sealed class DocumentSettings
{
    public decimal ConversionThreshold { get; set; }
    public string DefaultCurrency { get; set; } = "USD";
    public decimal? BundledSchemaMinimumConfidence { get; set; }
}

public sealed class DocumentTypeSchema
{
    public required string Name { get; set; }
    public bool Recognized { get; set; }
    public IReadOnlyList<FieldSchema> Fields { get; set; } = [];
    public IReadOnlyList<SignalSchema> Signals { get; set; } = [];
}

public sealed class FieldSchema
{
    public required string Name { get; set; }
    public required string TargetPackage { get; set; }
    public required string TargetParam { get; set; }
    public required string Kind { get; set; }
}

public sealed class SignalSchema
{
    public required string Name { get; set; }
    public required string Text { get; set; }
    public int Weight { get; set; }
}

/// <summary>
/// UncertaintyDays defaults to zero, meaning the calendar date is taken as exact.
/// </summary>
internal sealed record ObservationContext(
    DateOnly CalendarDate,
    bool ObservationIsCurrent,
    decimal UncertaintyDays = 0);
