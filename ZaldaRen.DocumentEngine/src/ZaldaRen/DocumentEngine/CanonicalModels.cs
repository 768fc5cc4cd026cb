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
public sealed record FieldResult(
    string Name,
    string? Value,
    double Confidence,
    string Source,
    bool NeedsReview,
    int EvidencePageNumber = 0,
    // Indexes refer to lines on the page given by EvidencePageNumber; null or empty means no cited
    // evidence.
    IReadOnlyList<int>? EvidenceLineIndexes = null,
    string? CanonicalValue = null,
    string? ValidationStatus = null,
    string? ValidationMessage = null,
    bool Verified = false,
    BarcodeResult? BarcodeEvidence = null,
    string? FieldId = null,
    string? FieldKind = null,
    LookupEvidence? LookupEvidence = null,
    IReadOnlyList<int>? EvidenceWordIndexes = null,
    FieldInstructionRead? InstructionRead = null,
    FieldReaderEvidence? ReaderEvidence = null,
    FieldPeerEvidence? PeerEvidence = null,
    FieldConfidenceBasis? ConfidenceBasis = null,
    OcrBox? MarkEvidence = null,
    FieldOtherReading? OtherReading = null,
    LearnedScalarRouteUseReceipt? LearnedScalarRouteUse = null)
{
    /// <summary>The value the form reader itself wrote, when a reader verified the field.</summary>
    public string? FormRead { get; init; }

    /// <summary>The value a second reader wrote when it checked this one.</summary>
    public string? ReaderCheck { get; init; }

    /// <summary>The route that answered the value, when a learned route did.</summary>
    public string? ValueAnsweredBy { get; init; }

    /// <summary>What the route read and answered, beside the value it replaced.</summary>
    public FieldRouteAnswer? RouteAnswer { get; init; }

    /// <summary>The evidence page was cited by the reader itself, even with no line cited.</summary>
    public bool EvidencePageCited { get; init; }
}

/// <summary>The reading a later answer replaced: who read it and what it read.</summary>
public sealed record FieldOtherReading(string Source, string? Value);

/// <summary>A learned route's answer: the value it gave, what the field read before, and from where.</summary>
public sealed record FieldRouteAnswer(string Value, string? ValueRead, string SourceRead, bool BySenderMarks = false);

/// <summary>
/// How a reading stands among its peers: how many peer documents there are, how many print the
/// value and give the same answer, the reader's own confidence, and the ceilings that apply.
/// </summary>
public sealed record FieldPeerEvidence(
    int Peers,
    int PrintedOn,
    int SameAnswer,
    double ReaderConfidence,
    bool PrintedHere,
    int RecordRight,
    int RecordAnswers,
    bool OtherBox,
    string? ReplacedValue,
    string? OtherBoxLabel,
    string? LeadingWordsOf,
    string? ShapeUnlike,
    bool OwnBoxCompleted);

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
