/*
 * Records that carry a workstation health check result, a document type's field schema, and a
 * table reading plan. Only the plan holds logic: its Validate method rejects any source other than
 * the two accepted strings, and callers must invoke it themselves because the constructor does
 * not.
 */
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Everything after Diagnostic is optional and defaults to null or false, so callers may omit them.
/// </summary>
public sealed record WorkstationHealthReport(
    DateTimeOffset CheckedAt,
    string EngineVersion,
    string Verdict,
    string Summary,
    IReadOnlyList<AcceleratorReport> Components,
    string Diagnostic,
    ModelReachabilityReport? ModelReachability = null,
    bool ProcessorOnlyByDesign = false,
    bool EnhancedOcrSupported = false,
    IReadOnlyList<string>? GraphicsCards = null,
    string? SpeedBoostHardwareKey = null,
    bool AiReviewSupported = false,
    bool AiReviewerInstalled = false,
    IReadOnlyList<ComponentNotWorking>? ComponentsNotWorking = null,
    IReadOnlyList<FallbackTaken>? FallbacksTaken = null,
    bool AskAiSupported = false);

public sealed record DocumentTypeSchema {
    public DocumentTypeSchema(
        string Name,
        IReadOnlyList<FieldSchema> Fields,
        string? Description = null,
        string? Id = null,
        int SchemaVersion = 0,
        string? SemanticId = null) {
        this.Name = Name;
        this.Fields = Fields;
        this.Description = Description;
        this.Id = Id;
        this.SchemaVersion = SchemaVersion;
        this.SemanticId = SemanticId;
    }

    public string Name { get; init; }
    public IReadOnlyList<FieldSchema> Fields { get; init; }
    public string? Description { get; init; }
    public string? Id { get; init; }
    public int SchemaVersion { get; init; }
    public string? SemanticId { get; init; }

    /// <summary>
    /// Returns all six values in constructor parameter order, so positional patterns line up with
    /// the constructor's arguments.
    /// </summary>
    public void Deconstruct(
        out string Name,
        out IReadOnlyList<FieldSchema> Fields,
        out string? Description,
        out string? Id,
        out int SchemaVersion,
        out string? SemanticId) {
        Name = this.Name;
        Fields = this.Fields;
        Description = this.Description;
        Id = this.Id;
        SchemaVersion = this.SchemaVersion;
        SemanticId = this.SemanticId;
    }
}

public sealed record TableReadingPlan {
    public TableReadingPlan(
        string Source,
        bool SeparateItemCode) {
        this.Source = Source;
        this.SeparateItemCode = SeparateItemCode;
    }

    public string Source { get; init; }              // "ocr" or "image-and-ocr" — both validated
    public bool SeparateItemCode { get; init; }

    /// <summary>
    /// Not set by the constructor, so it can only be set through an object initializer; when false,
    /// the default, it is left out of serialized JSON.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public bool PreserveRowsAndNumbers { get; init; }

    /// <summary>
    /// The comparison is ordinal and case-sensitive, so "OCR" or null throws.
    /// </summary>
    public void Validate() {
        if (Source != "ocr" && Source != "image-and-ocr") {
            throw new InvalidDataException("Unsupported table reading source.");
        }
    }

    /// <summary>
    /// Yields only the two constructor values; PreserveRowsAndNumbers is not included.
    /// </summary>
    public void Deconstruct(out string Source, out bool SeparateItemCode) {
        Source = this.Source;
        SeparateItemCode = this.SeparateItemCode;
    }
}
