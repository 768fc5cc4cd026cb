using System.Text.Json.Serialization;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// A finished document: the reading, the trail behind it, and the review state around it.
/// The head (document type, certainty, provenance) sits in front of the body. The middle is
/// the reading itself: pages, fields, line items and validation findings.
/// Review and teaching tools read exactly this, so these are records carrying data,
/// never behaviour.
/// </summary>
public sealed partial record DocumentResult(
    string Id,
    string SourceName,
    string SourcePath,
    string DocumentType,
    double DocumentTypeConfidence,
    System.Collections.Generic.IReadOnlyList<PageResult> Pages,
    System.Collections.Generic.IReadOnlyList<FieldResult> Fields,
    System.Collections.Generic.IReadOnlyList<LineItemRow> LineItems,
    System.Collections.Generic.IReadOnlyList<ValidationFinding> ValidationFindings,
    bool NeedsReview,
    System.Collections.Generic.IReadOnlyList<string>? SourcePaths = null,
    // Type agreement: the model's kind sits here beside any type the person confirmed,
    // with where that confirmation came from.
    bool DocumentTypeVerified = false,
    string? DocumentTypeId = null,
    int DocumentTypeSchemaVersion = 0,
    string? DocumentTypeSource = null,
    string? DocumentTypeOriginalPrediction = null,
    double? DocumentTypeOriginalConfidence = null,
    int DocumentTypeExampleSupport = 0,
    System.Collections.Generic.IReadOnlyList<string>? DocumentTypeMatchingCues = null,
    // The versioned kind-and-reading pair, and the reason a read carries no reading at all.
    string? FieldContractSignature = null,
    string? NotReadReason = null,
    // The id of the named layout whose fields this reading pinned; null on a run that
    // reads by meaning alone.
    string? RecognisedLayoutId = null,
    // The whole-document human signoff is an explicit acceptance state, not a side read
    // of review data.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool ConfirmedAsWhole = false,
    // How much the type rests on, machine-read. Unspecified on a result an older pass wrote.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] DocumentTypeTrustLevel DocumentTypeTrust = DocumentTypeTrustLevel.Unspecified,
    // Teaching state, with which kinds of teaching were requested.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool NeedsTeaching = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool FieldTeachingRequested = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool TableTeachingRequested = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool BoundaryTeachingRequested = false,
    // Exceptions still outstanding at export.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] System.Collections.Generic.IReadOnlyList<string>? ExportExceptions = null,
    // Image-assisted labels that are on record but were never settled.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] System.Collections.Generic.IReadOnlyList<string>? AiReviewUnsettled = null,
    // Plain-language lines for every reason the document is waiting for review or export.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] System.Collections.Generic.IReadOnlyList<string>? WaitReasons = null,
    // Coarse grade of how the type settled.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] TypeShapeAgreement? TypeShapeAgreement = null,
    // Whether the document came back into review, and whether it changed there.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? ReopenedForReview = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? PulledBackForReview = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? ChangedInReview = null,
    // Why this document parked as not read, in one plain sentence.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? NotReadCause = null,
    // The run decoded the document's whole source. Omitted from JSON while false.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool SourceComplete = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? DocumentTypeAnsweredBy = null)
{
    // Internal, so it is not part of the public shape, and it carries no JsonIgnore condition like
    // the members below. Whether System.Text.Json writes it depends on the serializer options in
    // use, since internal properties are skipped by default.
    internal LayoutImprovementReceipt? LayoutImprovementReceipt { get; init; }

    // The stored row's workflow state lives in its own column, not in the document's JSON; a
    // document read or handed in a batch stands in the active set.
    [JsonIgnore]
    internal string WorkflowState { get; init; } = DocumentWorkflow.Active;

    // Left out of the JSON when null, so results without a capture serialize without the key, and
    // a missing key reads back as null.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DocumentCapture? Capture { get; init; }

    // Null and empty differ on the wire: null drops the key, while an empty list is still written
    // as an empty array.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public System.Collections.Generic.IReadOnlyList<string>? FlaggedAfterExport { get; init; }

    // Readings that no field took. Null leaves the key out of the JSON, so a reader of the JSON
    // cannot tell null from a result that never had this set.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public System.Collections.Generic.IReadOnlyList<FieldResult>? UnclaimedReadings { get; init; }

    // The reader that produced this reading, by full type name (System.Type.FullName).
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ReaderTypeName { get; init; }

    // Optional like the members around it. Being init-only, it is set through an object
    // initializer or a with expression, not through the positional constructor.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DocumentExceptionRoute? ExceptionRoute { get; init; }

    // Init-only and outside the positional parameters, so a with expression on this record carries
    // it over unless the expression sets it again.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DocumentHostHold? HostHold { get; init; }

    // Nullable so that no questioned page is told apart from page zero. WhenWritingNull writes a
    // value of 0, and drops only null.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? StartQuestionedPage { get; init; }

    // Written only when it has a value. Null and StartQuestionedPage are separate members, and
    // nothing here forces both to be set together.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? StartQuestionedBy { get; init; }
}
